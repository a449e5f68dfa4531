/*
 * Three TypeConverter subclasses turn string or DBNull input into ChoiceValue, LookupValue and
 * UserGroupValue, and turn those values back into strings. Each accepts exactly string and DBNull
 * as source types and only string as a target, and each maps DBNull to a value object built
 * without setting its items. From a string, a choice keeps the text as one choice, a lookup gets
 * no selections, and a user/group gets one entry with Id 0. To a string, the converters give the
 * first choice's Value, the first selection's DisplayValue, or all user/group display names joined
 * with ";".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.Schema;
namespace Obvirio.Telvivex.TypeInterop
{
	internal class ChoiceValueConverter : TypeConverter
	{
		/// <summary>
		/// CanConvertFrom and CanConvertTo match against these lists by exact Type.
		/// </summary>
		IList<Type> sourceTypes = new Type[] { typeof(string), typeof(DBNull) };
		IList<Type> targetTypes = new Type[] { typeof(string), };
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceTypes.Contains(sourceType);
		}
		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object _value)
		{
			// DBNull yields a ChoiceValue from its parameterless constructor; Choices is not
			// assigned here.
			if (_value is DBNull)
			{
				return new ChoiceValue();
			}
			// A null _value is not caught before this call, so GetType throws
			// NullReferenceException.
			Type t = _value.GetType();
			if (t == typeof(string))
			{
				string s = (string)_value;
				// For example, "Red" becomes a ChoiceValue holding one ChoiceItem("Red").
				return new ChoiceValue() { Choices = new ChoiceValue.ChoiceItem[] { new ChoiceValue.ChoiceItem(s)} };
			}
			else
			{
				// Any other input type yields an empty Choices array.
				return new ChoiceValue() { Choices = new ChoiceValue.ChoiceItem[0] };
			}
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return targetTypes.Contains(destinationType);
		}
		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object _value, Type destinationType)
		{
			if (_value is ChoiceValue)
			{
				ChoiceValue cv = (ChoiceValue)_value;
				if (destinationType == typeof(string))
				{
					// Only the first choice is used, so a value holding "A" and "B" converts to
					// "A", and an empty list converts to "".
					ChoiceValue.ChoiceItem ci = cv.Choices.FirstOrDefault();
					if (ci == null)
					{
						return "";
					}
					else
					{
						return ci.Value;
					}
				}
			}
			// Other values and targets fall back to TypeConverter.ConvertTo. That returns
			// ToString() for a string target and throws NotSupportedException otherwise.
			return base.ConvertTo(context, culture, _value, destinationType);
		}
	}
	internal class LookupValueConverter : TypeConverter
	{
		IList<Type> sourceTypes = new Type[] { typeof(string), typeof(DBNull) };
		IList<Type> targetTypes = new Type[] { typeof(string), };
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceTypes.Contains(sourceType);
		}
		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object _value)
		{
			if (_value is DBNull)
			{
				return new LookupValue();
			}
			Type t = _value.GetType();
			if (t == typeof(string))
			{
				string s = (string)_value;
				// Both branches give an empty Selections array, so the text of the input string
				// does not reach the result.
				return new LookupValue() { Selections = new LookupValue.SelectionItem[0] };
			}
			else
			{
				return new LookupValue() { Selections = new LookupValue.SelectionItem[0] };
			}
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return targetTypes.Contains(destinationType);
		}
		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object _value, Type destinationType)
		{
			if (_value is LookupValue)
			{
				LookupValue lv = (LookupValue)_value;
				if (destinationType == typeof(string))
				{
					// Only the first selection is used; its DisplayValue becomes the string, and
					// no selections gives "".
					LookupValue.SelectionItem si = lv.Selections.FirstOrDefault();
					if (si == null)
					{
						return "";
					}
					else
					{
						return si.DisplayValue;
					}
				}
			}
			return base.ConvertTo(context, culture, _value, destinationType);
		}
	}
	internal class UserGroupValueConverter : TypeConverter
	{
		IList<Type> sourceTypes = new Type[] { typeof(string), typeof(DBNull) };
		IList<Type> targetTypes = new Type[] { typeof(string), };
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceTypes.Contains(sourceType);
		}
		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object _value)
		{
			if (_value is DBNull)
			{
				return new UserGroupValue();
			}
			Type t = _value.GetType();
			if (t == typeof(string))
			{
				string s = (string)_value;
				return new UserGroupValue()
				{
					UsersAndGroups = new UserGroupValue.UserGroupItem[] { 
						new UserGroupValue.UserGroupItem() { 
							// The string becomes one entry's DisplayName with Id 0; no Id is
							// looked up here.
							Id = 0, 
							DisplayName = s,
						},
					}
				};
			}
			else
			{
				// A non-string input yields a UserGroupValue whose items are not assigned here.
				return new UserGroupValue();
			}
			
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return targetTypes.Contains(destinationType);
		}
		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object _value, Type destinationType)
		{
 			// destinationType is not checked in this branch, and every entry is included. For
 			// example, entries "A" and "B" give "A;B", and an empty list gives "".
 			if (_value is UserGroupValue)
			{
				UserGroupValue ugv = (UserGroupValue)_value;
				return string.Join(";", ugv.UsersAndGroups.Select(g => g.DisplayName).ToArray());
			}
			else
			{
				// Values that are not UserGroupValue fall back to TypeConverter.ConvertTo.
				return base.ConvertTo(context, culture, _value, destinationType);
			}
		}
	}
}
