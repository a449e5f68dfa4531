/*
 * External user-or-group value that displays and orders itself by its members' display names
 * joined with semicolons; the numeric Id is used for neither.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obvirio.Telvivex.Schema.SP
{
   //----
   // An external value for a UserGroup structure.
   internal class UserGroupValue:IInternalValue, System.IComparable<UserGroupValue>, System.IComparable
   {
      public int CompareTo(UserGroupValue other)
      {
         var me             = ToString();
         var you            = other.ToString();

         return me.CompareTo(you);   //---- Case-sensitive ordering
      }
      public int CompareTo(object _other)
      {
         var other = _other as UserGroupValue;
         if(other == null) {
            // A null or non-UserGroupValue argument compares as equal instead of throwing.
            return 0;
         }
         return CompareTo(other);
      }
      public override string ToString()
      {
         if(UsersAndGroups != null) {
            var s = from c in UsersAndGroups select c.DisplayName;
            // e.g. names P and Q give "P; Q"; null UsersAndGroups gives an empty string.
            return string.Join("; ", s.ToArray());
         }
         return "";
      }

      public class UserGroupItem
      {
         public int     Id;
         public string  DisplayName;
      }

      public IEnumerable<UserGroupItem> UsersAndGroups = new UserGroupItem[0];
   }
}
