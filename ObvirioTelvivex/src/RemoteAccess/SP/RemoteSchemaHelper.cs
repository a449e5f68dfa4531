/*
 * Builds a RemoteSchema snapshot of a remote list from ItemAccess calls: list info and item
 * schemas, the views, and then one GetViewFields call per view. Each view becomes a ViewSchema. A
 * bracketed tag starting with "propersync" (in any case) in a view's display name is stripped from
 * the name and flags the view as specific.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Obvirio.Telvivex.Schema.SP;
using System.Linq;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
    class RemoteSchemaHelper
    {
        public RemoteSchema GetRemoteSchema(IListConnectionInfo listConn, ItemAccess spAccess)
        {
            var remoteSchema = new RemoteSchema();
            var listInfo = spAccess.GetListInfo(listConn);
            remoteSchema.ItemSchemas = listInfo.ItemSchemas.ToList();


            var viewInfos = spAccess.GetViews(listConn);
            var allViews = viewInfos;
            var pairs = viewInfos.Select(v => new KeyValuePair<ItemAccess.ViewInfo, ItemAccess.ViewDetails>(v, spAccess.GetViewFields(listConn, v.InternalName)))
                .ToList();

            // GetViewDefinitions is lazy, so ToList forces the mapping here, while the view
            // details are already loaded.
            remoteSchema.Views = GetViewDefinitions(pairs).ToList();


            // The first view marked as default wins. If no view is marked, DefaultViewName is
            // null.
            ItemAccess.ViewInfo defaultView = allViews.FirstOrDefault(v => v.IsDefaultView);
 
            
            remoteSchema.DefaultViewName = (defaultView!=null)?defaultView.InternalName:null;
            remoteSchema.Title = listInfo.Title;
            remoteSchema.DefaultViewUrl = listInfo.DefaultViewUrl;
            remoteSchema.RelativeWebUrl = listInfo.RelativeWebUrl;
            remoteSchema.ServerTemplate = listInfo.ServerTemplate;

            // Stamped in UTC, and only after every remote call has succeeded.
            remoteSchema.LastSuccesfulDownloadTime = DateTime.UtcNow;

            return remoteSchema;
        }

        public IEnumerable<ViewSchema> GetViewDefinitions(IEnumerable<KeyValuePair<ItemAccess.ViewInfo, ItemAccess.ViewDetails>> viewData)
        {
            // Surrounding whitespace is removed along with the tag. "Tasks [PropersyncMobile] "
            // becomes "Tasks" with PropersyncSpecific true, and "Tasks" stays as it is with false.
            var customViewPattern = new Regex(@"\s*\[propersync.*?\]\s*", RegexOptions.IgnoreCase);

            Func<ItemAccess.ViewInfo, string> normalizedDisplayName = view => customViewPattern.Replace(view.DisplayName, "");
            Func<ItemAccess.ViewInfo, bool> isSpecific = view => customViewPattern.IsMatch(view.DisplayName);

            var viewInfo = viewData.Select(data => new { info = data.Key, details = data.Value });
            return viewInfo.Select(i => new ViewSchema
            {
                DisplayName = normalizedDisplayName(i.info),
                InternalName = (i.info.InternalName),
                ViewFields = i.details.ViewFields.ToList(),
                PropersyncSpecific = isSpecific(i.info)
            });
        }
        
    }
}
