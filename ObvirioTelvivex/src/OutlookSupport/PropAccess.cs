/*
 * Reads and writes Outlook item properties by their DASL name through a PropertyAccessor. Values
 * that are read are converted to the caller's requested type. Each call can release the accessor
 * COM object afterwards, even when the call fails. Get throws when the property has no value.
 * GetOrElse turns any failure into a fallback value. Set deletes the property when given null.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using System.ComponentModel;
using Obvirio.Telvivex.Util;
using System.Diagnostics;
using Exception = System.Exception;

namespace Obvirio.Telvivex.OutlookSupport
{
	class PropAccess
	{
		private static readonly ILogger log = LogManager.Create(typeof(PropAccess));

		/// <summary>
		/// Thrown by Get when the property has no value.
		/// </summary>
		internal class LoadException : Exception
		{
			public LoadException(string message) : base(message)
			{
			}

			public LoadException(string message, Exception cause) : base(message, cause)
			{
			}
		}

		private static ILogger Log { get { return log; } }

		/// <summary>
		/// Conversion order: a byte[] wanted as string goes through BinaryToString, and object or
		/// byte[] requests get the raw value. Guid goes through ParseUtils.AsGuid and falls back to
		/// an empty Guid. Any other type goes through its TypeConverter from value.ToString(), for
		/// example int 42 becomes "42" and then 42. Without a string converter the result is
		/// default(T).
		/// </summary>
		[DebuggerNonUserCode]
		public static T Get<T>(PropertyAccessor _accessor, Prop prop, bool autoRelease)
		{
			try
			{
				var value = OutlookFX.GetProperty(_accessor, prop.Dasl);

				if (value != null)
				{
					var wantedType = typeof(T);
					var actualType = value.GetType();

					if (wantedType == typeof(string) && actualType == typeof(byte[]))
					{
						return (T) (object) _accessor.BinaryToString(value);
					}
					else if (wantedType == typeof(object) || wantedType == typeof(byte[]))
					{
						return (T) value;
					}
					else if (wantedType == typeof(Guid))
					{
						var parse = new ParseUtils();
						return (T)(object)(parse.AsGuid(value) ?? default(Guid));
					}
					var converter = TypeDescriptor.GetConverter(typeof(T));
					if (converter.CanConvertFrom(typeof(string)))
					{
						return (T)converter.ConvertFrom(value.ToString());
					}
					else
					{
						return default(T);
					}					
				}
				else
				{
					throw new LoadException("Property value not set");
				}
			}
			finally
			{
				if (autoRelease)
				{
					Util.ComUtil.ComRelease(ref _accessor);
				}
			}
		}

		[DebuggerNonUserCode]
		public static T GetOrElse<T>(PropertyAccessor accessor, Prop prop, T elseValue, bool autoRelease)
		{
			if (prop == null)
			{
                throw new ArgumentNullException("prop");
			}

			try
			{
				return Get<T>(accessor, prop, autoRelease);
			}
			catch
			{
				return elseValue;
			}
		}

		/// <summary>
		/// A null value deletes the property, and a failed delete is only logged. SetProperty
		/// failures propagate after the optional release.
		/// </summary>
		public static void Set<T>(PropertyAccessor accessor, Prop prop, T value, bool release)
		{
			try
			{
				if (value == null)
				{
					try
					{
						accessor.DeleteProperty(prop.Dasl);
					}
					catch
					{
						Log.Verbose("Failed to clear/remove property: prop='{0}'", prop.Dasl);
					}
				}
				else
				{
					accessor.SetProperty(prop.Dasl, value);
				}
			}
			finally
			{
				if (release)
				{
					Util.ComUtil.ComRelease(ref accessor);
				}
			}

		}

	}
}
