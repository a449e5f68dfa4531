/*
 * External Lookup value that displays and orders itself by the display values of its selections
 * joined with semicolons; the selection keys take no part in either.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obvirio.Telvivex.Schema.SP
{
   //----
   // An external value for a Lookup structure.
   internal class LookupValue:IInternalValue, System.IComparable<LookupValue>, System.IComparable
   {
      public int CompareTo(LookupValue other)
      {
         var me             = ToString();
         var you            = other.ToString();

         return me.CompareTo(you);   //---- Case-sensitive ordering
      }
      public int CompareTo(object _other)
      {
         var other = _other as LookupValue;
         if(other == null) {
            // A null or non-LookupValue argument compares as equal instead of throwing.
            return 0;
         }
         return CompareTo(other);
      }
      public override string ToString()
      {
         if(Selections != null) {
            var s = from c in Selections select c.DisplayValue;
            // e.g. selections shown as X and Y give "X; Y"; null Selections gives an empty string,
            // as does the default empty array.
            return string.Join("; ", s.ToArray());
         }
         return "";
      }

      public class SelectionItem
      {
         public string Key;
         public string DisplayValue;
         public SelectionItem(string key, string displayValue)
         {
            Key         = key;
            DisplayValue = displayValue;
         }
      }

      public IEnumerable<SelectionItem> Selections = new SelectionItem[0];
   }
}
