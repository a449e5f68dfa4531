/*
 * Pairs a named source and its controller with the items linked to it. Each link records its
 * current, possible and target actions.
 */
using System;

namespace Obvirio.Telvivex.UI.SourceSelector {
    class SourceLink {
        public string SourceName;
        public Obvirio.Telvivex.SmrtSync.SourceController  Source;
        public System.Collections.Generic.IEnumerable<ItemLink > Links=new System.Collections.Generic.List<ItemLink>();

        /// <summary>
        /// Flags values combine with bitwise OR, e.g. Attach|Detach is 3. Nothing (0) means no
        /// action.
        /// </summary>
        [Flags]
        public enum LinkActions {Nothing=0, Attach=1, Detach=2, Delete=4}
        public class ItemLink {
            public LinkActions CurrentAction;
            public LinkActions PossibleActions;
            public LinkActions TargetAction;
            public object  Item;
 
         }
    }
}
