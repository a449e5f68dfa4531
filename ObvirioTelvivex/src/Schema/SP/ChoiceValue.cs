/*
 * External Choice value whose string form joins the chosen values with semicolons, and which
 * orders itself by that string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obvirio.Telvivex.Schema.SP
{
   //----
   // An external value for a Choice structure.
   internal class ChoiceValue:IInternalValue, System.IComparable<ChoiceValue>, System.IComparable
   {
      public int CompareTo(ChoiceValue other)
      {
         var me             = ToString();
         var you            = other.ToString();

         return me.CompareTo(you);   //---- Case-sensitive ordering
      }
      public int CompareTo(object _other)
      {
         var other = _other as ChoiceValue;
         if(other == null) {
            // A null or non-ChoiceValue argument compares as equal instead of throwing.
            return 0;
         }
         return CompareTo(other);
      }
      public override string ToString()
      {
         if(Choices != null) {
            var s = from c in Choices select c.Value;
            // e.g. choices A and B give "A; B"; a null Choices field gives an empty string, as
            // does the default empty array.
            return string.Join("; ", s.ToArray());
         }
         return "";
      }

      public class ChoiceItem
      {
         public string Value;
         public ChoiceItem(string choice)
         {
            Value    = choice;
         }
      }

      public IEnumerable<ChoiceItem> Choices = new ChoiceItem[0];
   }
}
