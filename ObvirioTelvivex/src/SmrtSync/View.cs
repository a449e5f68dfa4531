using System;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.Schema.SP;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Identifies a stored view by web URL, list ID and view ID, together with the ID of the source
    /// it belongs to.
    /// </summary>
    public class View
    {
        // URL of web this view is stored ins
        public string WebUrl;

        // ID of list this view is stored in
        public Guid ListId;

        // ID of view
        public Guid ViewId;

        // Source ID
        public long ViewSourceId;
    }

}
