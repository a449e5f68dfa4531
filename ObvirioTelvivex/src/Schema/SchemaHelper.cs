/*
 * Treats two remote schemas as data-compatible only when their BaseType matches and their
 * default-view field names form the same set. Order and duplicates are ignored, so {A,B} and
 * {B,A,A} match, but {A,B} and {A,B,C} do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.Schema.SP;

namespace Obvirio.Telvivex.Schema{
    class SchemaHelper {
        public static bool IsDataCompatible(RemoteSchema a,RemoteSchema b) {
            if (a.BaseType != b.BaseType) {
                 return false;

            }

            var aFields=new HashSet<string>( a.DefaultViewFieldNames);
            var bFields = new HashSet<string>(b.DefaultViewFieldNames);
            var i = aFields.Intersect(bFields);
            // Both set sizes must equal the intersection size; checking only one side would accept
            // a strict subset.
            if ( aFields.Count  != i.Count()||bFields.Count  != i.Count ()) {
                return false ;
            }

            return true ;

        }
    }
}
