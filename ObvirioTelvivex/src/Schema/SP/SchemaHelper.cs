/*
 * Converts item data between string form and typed values one field at a time, and checks required
 * fields. ExportData and ImportData walk schema.DefaultViewFields and handle only fields whose
 * internal names appear in the input. Each of them hands every value to a new SharePointToNative
 * converter. The three validators filter schema.RequiredFields, each with its own idea of a
 * missing value. They return lazy LINQ queries, so the dictionary is read only when the caller
 * enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.Util;
namespace Obvirio.Telvivex.Schema.SP
{
	internal class SchemaHelper
	{
		/// <summary>
		/// Shared by all calls; used only to report values that ImportData failed to convert.
		/// </summary>
		static ILogger Log = LogManager.Create(typeof(SchemaHelper));
		#region conversion
		public static Dictionary<string, string> ExportData(RemoteSchema schema, IDictionary<string, object> typedData)
		{
			if (schema == null)
			{
				throw new ArgumentNullException("schema");
			}
			if (typedData == null)
			{
				throw new ArgumentNullException("data");
			}
			SharePointToNative converter = new SharePointToNative();
			Dictionary<string, string> rawData = new Dictionary<string, string>();
			// Keys in typedData that are not in the default view are ignored, and view fields
			// absent from typedData produce no entry.
			foreach (IItemSchema f in schema.DefaultViewFields)
			{
				string fname = f.InternalName;
				object value;
				if (typedData.TryGetValue(fname, out value))
				{
					// A null becomes "", so the output cannot tell a null value from one that
					// Export turns into an empty string.
					if (value != null)
					{
						rawData[fname] = converter.Export(value, f);
					}
					else
					{
						rawData[fname] = "";
					}
				}
			}
			return rawData;
		}
		public static IDictionary<string, object> ImportData(RemoteSchema schema, IDictionary<string, string> data)
		{
			if (schema == null)
			{
				throw new ArgumentNullException("schema");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			SharePointToNative converter = new SharePointToNative();
			Dictionary<string, object> typedData = new Dictionary<string, object>();
			foreach (IItemSchema f in schema.DefaultViewFields)
			{
				string fname = f.InternalName;
				string value;
				if (data.TryGetValue(fname, out value))
				{
					// A single bad value is logged and stored as null rather than aborting the
					// record, so the other fields still import. If that field is required,
					// ValidateData later reports it.
					try
					{
						typedData[fname] = converter.Import(value, f);
					}
					catch (Exception ex)
					{
						Log.Warning("Failed conversion: value='{0}' type={1}", ex, value, f.GetType().Name);
						typedData[fname] = null;

					}
				}
			}
			return typedData;
		}
		#endregion
		#region validate
		public static IEnumerable<ItemSchema> ValidateData(RemoteSchema schema, IDictionary<string, object> typedData)
		{
			if (schema == null)
			{
				throw new ArgumentNullException("schema");
			}
			if (typedData == null)
			{
				throw new ArgumentNullException("data");
			}
			var requiredFields = schema.RequiredFields;
			// Only required fields that are present with a null value fail; a missing key passes.
			// For example, {"Title": null} fails Title, but {} does not.
			var failures = requiredFields.Where(f => typedData.ContainsKey(f.InternalName) && typedData[f.InternalName] == null);
			return failures;
		}
		public static IEnumerable<ItemSchema> ValidateExternalData(RemoteSchema schema, IDictionary<string, string> data)
		{
			if (schema == null)
			{
				throw new ArgumentNullException("schema");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			var requiredFields = schema.RequiredFields;
			// Unlike ValidateData, a missing key also counts as a failure here, as does a null or
			// "" value. For example, {} and {"Title": ""} both fail a required Title.
			var failures = requiredFields.Where(f =>
			  {
				  if (data.ContainsKey(f.InternalName))
				  {
					  if (String.IsNullOrEmpty(data[f.InternalName]))
					  {
						  return true;
					  }
					  return false;
				  }
				  return true;
			  }
			);
			return failures;
		}
		public static IEnumerable<ItemSchema> ValidateTypedData(RemoteSchema schema, IDictionary<string, object> typedData)
		{
			if (schema == null)
			{
				throw new ArgumentNullException("schema");
			}
			if (typedData == null)
			{
				throw new ArgumentNullException("data");
			}
			var requiredFields = schema.RequiredFields;
			var failures = requiredFields.Where(f =>
			{
				// Concatenating with "" turns null into "" and any other value into its ToString
				// text. So null, "" or an object that prints as empty fails, while a missing key
				// passes.
				if (typedData.ContainsKey(f.InternalName) && String.IsNullOrEmpty("" + typedData[f.InternalName]))
				{
					return true;
				}
				return false;
			}
			);
			return failures;
		}
		#endregion
	}

}
