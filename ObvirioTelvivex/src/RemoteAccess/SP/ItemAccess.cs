/*
 * Wraps SharePoint SOAP web services (Lists, Views and UserGroup) for one connection through a
 * ConnAgent. Each public call builds a SoapAction and an XML request in the SharePoint SOAP
 * namespace, then hands both to agent.PostSoap together with a handler that turns the response
 * XDocument into a typed result. Private *Request methods build the request bodies. *Handler and
 * Extract* methods read responses with XPath, using the prefixes from SpXml.DeclareNamespaces.
 * Change sync runs GetChangesSinceToken over repeated GetChangesSinceTokenRaw calls and merges the
 * pages, and batch updates are split by MaxUpdateCount and matched back to their actions by batch
 * id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
    class ItemAccess
    {
        /// <summary>
        /// Options for GetListItemsRequest. DownloadOnlyMyItems adds the author/assignee Where
        /// filter, and each name in Columns becomes a FieldRef in ViewFields; with the default
        /// empty Columns the ViewFields element is sent with no children.
        /// </summary>
        public class GetListItemsOptions
        {
            public bool DownloadOnlyMyItems = false;
            public IEnumerable<string> Columns = Enumerable.Empty<string>();
        }

        /// <summary>
        /// Used both for a single response page, filled by GetChangesSinceTokenHandler, and for the
        /// merged result of GetChangesSinceToken; in the merged result Page and MoreChanges keep
        /// their defaults and NextChangeToken is null if any page reported an invalid token.
        /// </summary>
        public class ChangeResults
        {
            public string NextChangeToken = null;
            public bool InvalidTokenSupplied = false;
            public bool MoreChanges = false;
            public string Page = null;
            public IEnumerable<OwsItem> Items = null;
            public IEnumerable<int> DeletedItems = null;
            public XElement Schema = null;
        }

        public class GetChangesSinceTokenOptions
        {
            /// <summary>
            /// Read only when DownloadMyTasksOnly is true: a non-null value is sent as the text of
            /// a User-typed Value, and null falls back to JustMeCamlValue.
            /// </summary>
            public string CurrentUser = null;
            public bool DownloadMyTasksOnly = false;
        }

        private readonly ConnAgent agent;
        private Util.ParseUtils ParseUtils { get { return parseUtils; } }
        /// <summary>
        /// One helper instance per ItemAccess, reached through the ParseUtils property by the
        /// handlers that parse boolean attributes.
        /// </summary>
        private readonly Util.ParseUtils parseUtils = new Util.ParseUtils();

        public ItemAccess(ConnAgent agent)
        {
            if (agent == null) 
                throw new ArgumentNullException("agent");
            this.agent = agent;
        }

        public IEnumerable<User> GetUsersForSite(ISiteConnectionInfo info)
        {
            // Unlike the other SoapAction calls here, this one passes an explicit action URI, made
            // by appending the method name to the directory namespace name.
            var soap = new SoapAction(info, "UserGroup", "GetUserCollectionFromSite",
                SpAccess.DirectoryNamespace.NamespaceName + "GetUserCollectionFromSite");

            XNamespace d = SpAccess.DirectoryNamespace;
            var request = new XElement(d + "GetUserCollectionFromSite");

            // The handler is an iterator, so the User rows are read lazily, only when the returned
            // sequence is enumerated, and any parse error surfaces at that point.
            var users = agent.PostSoap<IEnumerable<User>>(soap, request,
                xml => GetUserCollectionFromSiteHandler(xml));

            return users;
        }

        IEnumerable<User> GetUserCollectionFromSiteHandler(XDocument xml)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            // Matches Users/User at any depth; every User element needs ID, Name and Email
            // attributes, since a missing one makes .Value throw, and ID must parse as an int.
            var userNodes = xml.XPathSelectElements("//d:Users/d:User", ns);
            foreach (var node in userNodes)
            {
                User user = new User();
                user.Id = int.Parse(node.Attribute("ID").Value);
                user.Name = node.Attribute("Name").Value;
                user.Email = node.Attribute("Email").Value;
                yield return user;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> GetLookupValues(IListConnectionInfo info, string columnName, int? limit)
        {
            var soap = new SoapAction(info, "Lists", "GetListItems");
            // Asks for only the one column and sends no Where clause, so the response rows are
            // unfiltered.
            var options = new GetListItemsOptions { Columns = new[] { columnName } };
            var request = GetListItemsRequest(info.TargetList, options);

            return agent.PostSoap<IEnumerable<KeyValuePair<string, string>>>(soap, request,
                xml => GetLookupValuesHandler(xml, columnName));
        }

        IEnumerable<KeyValuePair<string, string>> GetLookupValuesHandler(XDocument xml, string columnName)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            // Row attributes carry an "ows_" prefix before the column name, e.g. column "Title" is
            // read from attribute "ows_Title".
            var owsColumnName = "ows_" + columnName;
            var dataNodes = xml.XPathSelectElements("//rs:data/z:row", ns);
            // Rows without the column attribute are dropped; the key is the ows_ID text, or null
            // if that attribute is absent, because casting a missing XAttribute to string yields
            // null. The query is deferred until enumerated.
            return dataNodes
                .Where(row => row.Attribute(owsColumnName) != null)
                .Select(row => new KeyValuePair<string, string>(
                    (string) row.Attribute("ows_ID"),
                    (string) row.Attribute(owsColumnName)));
        }

        public bool HasItemsAssignedToMe(IListConnectionInfo info)
        {
            var soap = new SoapAction(info, "Lists", "GetListItems");
            // Reuses the my-items filter with no view columns; the answer depends only on whether
            // any z:row comes back.
            var options = new GetListItemsOptions {DownloadOnlyMyItems = true};
            var request = GetListItemsRequest(info.TargetList, options);
            return agent.PostSoap<bool>(soap, request, xml => HasItemsAssignedToMeHandler(xml));
        }

        private bool HasItemsAssignedToMeHandler(XDocument xml)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            IEnumerable<XElement> items = xml.XPathSelectElements("//rs:data/z:row", ns);
            return items.Any();
        }

        XElement GetListItemsRequest(string listName, GetListItemsOptions options)
        {
            XNamespace SP = SpAccess.SharePointSoapNamespace;
            // Deferred projection; it runs when the ViewFields element is constructed below.
            var fieldNames = from col in options.Columns
                                 select new XElement(SP + "FieldRef", new XAttribute("Name", col));
            XElement whereClause = null;
            // Filter reads: (Author equals me AND AssignedTo is empty) OR AssignedTo contains me.
            // The same valueUser element is added twice, and LINQ to XML clones an element that
            // already has a parent, so each comparison gets its own Value node.
            if (options.DownloadOnlyMyItems)
            {
                XElement valueUser = JustMeCamlValue();
                whereClause =
                    new XElement(SP + "Where",
                                 new XElement(SP + "Or",
                                              new XElement(SP + "And",
                                                           QueryCompare(SP, "Author", "Eq", valueUser),
                                                           QueryCompare(SP, "AssignedTo", "IsNull", null)
                                                  ),
                                              QueryCompare(SP, "AssignedTo", "Contains", valueUser)
                                     )
                        );
            }
            // A null whereClause leaves the Query element empty, because LINQ to XML ignores null
            // content. DateInUtc asks the server for dates in UTC.
            var request = new XElement(SP + "GetListItems",
                                       new XElement(SP + "listName", listName),
                                       new XElement(SP + "query", new XElement(SP + "Query", whereClause)),
                                       new XElement(SP + "viewFields", new XElement(SP + "ViewFields", fieldNames)),
                                       new XElement(SP + "queryOptions",
                                                    new XElement(SP + "QueryOptions",
                                                                 new XElement(SP + "DateInUtc", "TRUE")))
                              );
            return request;
        }

        /// <summary>
        /// Pulls every change since changeToken by calling GetChangesSinceTokenRaw until no paging
        /// position remains and, for a valid token, the server no longer reports MoreChanges. Items
        /// and deleted ids from all pages are concatenated in arrival order.
        /// </summary>
        public ChangeResults GetChangesSinceToken(
            IListConnectionInfo listConn, string changeToken, IEnumerable<string> columns, GetChangesSinceTokenOptions options)
        {
            var items = new List<OwsItem>();
            var deletedItems = new List<int>();
            string page = null;
            XElement schema = null;

            ChangeResults results; 
            bool invalidToken = false;
            do
            {
                // The first request of each round carries the change token; follow-up pages carry
                // only the paging position, because GetItemChangesSinceTokenRequest leaves out
                // changeToken when it is null.
                if (page == null)
                    results = GetChangesSinceTokenRaw(listConn, changeToken, null, columns, options);
                else
                    results = GetChangesSinceTokenRaw(listConn, null, page, columns, options);

                // Clearing page when the response has none makes the next loop pass, if any, go
                // back to sending the change token.
                if (results.Page != null)
                    page = results.Page;
                else
                    page = null;

                // Keeps the schema from the most recent response that had one.
                if (results.Schema != null)
                    schema = results.Schema;

                // The newest token lets a MoreChanges round start where the last one ended. Trace:
                // call 1 (token T0) returns Page "p" and T1, call 2 (page "p") returns no Page,
                // MoreChanges true and T2, so call 3 sends T2.
                if (results.NextChangeToken != null)
                    changeToken = results.NextChangeToken;

                items.AddRange(results.Items);
                deletedItems.AddRange(results.DeletedItems);
                invalidToken |= results.InvalidTokenSupplied;
                // After an invalid token the listing is complete only once its last page is read.
            } while (results.Page != null || (!results.InvalidTokenSupplied && results.MoreChanges));

            // The token is withheld when any page flagged InvalidToken, so callers cannot keep a
            // token from a listing that started from a rejected one.
            return new ChangeResults
                       {
                           NextChangeToken = !invalidToken ? changeToken : null,
                           InvalidTokenSupplied = invalidToken,
                           Schema = schema,
                           Items = items,
                           DeletedItems = deletedItems,
                       };
        }

        /// <summary>
        /// One request and one response; Page, MoreChanges and NextChangeToken are left for the
        /// caller to act on.
        /// </summary>
        public ChangeResults GetChangesSinceTokenRaw(
            IListConnectionInfo listConn, string changeToken, string page, IEnumerable<string> columns, GetChangesSinceTokenOptions options)
        {
            var soap = new SoapAction(listConn, "Lists", "GetListItemChangesSinceToken");
            var request = GetItemChangesSinceTokenRequest(listConn.TargetList, changeToken, page, columns, options);
            return agent.PostSoap<ChangeResults>(soap, request, xml =>
                                                                     {
                                                                         var results = GetChangesSinceTokenHandler(xml);
                                                                         return results;
                                                                     }
                );
        }

        /// <summary>
        /// Builds &lt;op&gt;&lt;FieldRef Name="field"/&gt;value&lt;/op&gt;; a null value yields a
        /// comparison with only the FieldRef, as IsNull needs.
        /// </summary>
        XElement QueryCompare(XNamespace sp, string fieldName, string op, XElement value)
        {
            return new XElement(
                sp + op,
                new XElement(sp + "FieldRef",
                             new XAttribute("Name", fieldName)
                             ),
                value
                );
        }

        /// <summary>
        /// Integer-typed Value whose UserID child refers to the user making the call, so the filter
        /// needs no user name on the client.
        /// </summary>
        XElement JustMeCamlValue()
        {
            XNamespace SP = SpAccess.SharePointSoapNamespace;
            return new XElement(SP+"Value",
                                new XAttribute("Type", "Integer"),
                                new XElement(SP + "UserID",
                                             new XAttribute("Type", "Integer")
                                    )
                );
        }

        XElement GetItemChangesSinceTokenRequest(string listName, string token, 
            string page, IEnumerable<string> columns, GetChangesSinceTokenOptions options)
        {
            if (listName == null) throw new ArgumentNullException("listName");

            XNamespace SP = SpAccess.SharePointSoapNamespace;

            // Deferred projection over columns; a null columns sequence would throw here when the
            // request element is built.
            var fieldNames = from col in columns
                             select new XElement(SP + "FieldRef", new XAttribute("Name", col));
            XElement whereClause = null;
            if (options.DownloadMyTasksOnly)
            {
                XElement valueUser;
                if (options.CurrentUser != null)
                    valueUser = new XElement(SP + "Value", 
                        new XAttribute("Type", "User"), 
                        options.CurrentUser);
                else
                    valueUser = JustMeCamlValue();

                whereClause =
                    new XElement(SP + "Where",
                                 new XElement(SP + "Or",
                                              new XElement(SP + "And",
                                                           QueryCompare(SP, "Author", "Eq", valueUser),
                                                           QueryCompare(SP, "AssignedTo", "IsNull", null)
                                                  ),
                                              QueryCompare(SP, "AssignedTo", "Contains", valueUser)
                                     )
                        );
            }
            // rowLimit caps each response at 100 rows; the handler picks up the next position from
            // ListItemCollectionPositionNext for the following call.
            var request =
                new XElement(SP + "GetListItemChangesSinceToken",
                                 new XElement(SP + "listName", listName),
                                 new XElement(SP + "query", new XElement(SP + "Query", whereClause)),
                                 new XElement(SP + "viewFields", new XElement(SP + "ViewFields", fieldNames)),
                                 new XElement(SP + "rowLimit", 100),
                                 new XElement(SP + "queryOptions",
                                              new XElement(SP + "QueryOptions",
                                                           new XElement(SP + "DateInUtc", "TRUE"),
                                                           new XElement(SP + "IncludeAttachmentUrls", "TRUE"),
                                                           new XElement(SP + "IncludeAttachmentVersion", "TRUE"),
                                                           new XElement(SP + "RecurrencePatternXMLVersion", "v3"),
                                                           !String.IsNullOrEmpty(page) 
                                                           ? new XElement(SP + "Paging", new XAttribute("ListItemCollectionPositionNext", page))
                                                           : null
                                                  )
                                     ),
                                 !String.IsNullOrEmpty(token) 
                                 ? new XElement(SP + "changeToken", token)
                                 : null
                        );
            return request;
        }

        ChangeResults GetChangesSinceTokenHandler(XDocument xml)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            var changesNode = xml.XPathSelectElement("//sp:listitems/sp:Changes", ns);
            string newToken = XmlUtil.AttributeValue(changesNode, "LastChangeToken");
            // A null from AsBool, for a missing or unreadable MoreChanges attribute, is treated as
            // false, which lets the caller's loop stop.
            var tmpMoreChanges = ParseUtils.AsBool(XmlUtil.AttributeValue(changesNode, "MoreChanges"));
            bool moreChanges = tmpMoreChanges.HasValue ? tmpMoreChanges.GetValueOrDefault() : false;
            var dataNode = xml.XPathSelectElement("//rs:data", ns);
            // Null or absent position means this was the last page of the current round.
            string page = XmlUtil.AttributeValue(dataNode, "ListItemCollectionPositionNext");
            var itemNodes = dataNode.XPathSelectElements("z:row", ns);

            var deletedItems = new List<int>();
            bool invalidToken = false;
            // Only Id children with ChangeType "Delete" (id text parsed as int) or "InvalidToken"
            // are acted on; other change types are skipped. Every Id needs a ChangeType attribute.
            if (changesNode != null)
            {
                var idNodes = changesNode.XPathSelectElements("sp:Id", ns);
                foreach (var idNode in idNodes)
                {
                    var changeType = idNode.Attribute("ChangeType").Value;
                    if (changeType == "Delete")
                    {
                        int id = int.Parse(idNode.Value);
                        deletedItems.Add(id);
                    }
                    else if (changeType == "InvalidToken")
                    {
                        invalidToken = true;
                    }
                }
            }

            // First List element anywhere in the response, or null when the server sent no schema.
            var schemaNode = xml.XPathSelectElement("//sp:List", ns);

            // ToList converts the rows while the response document is still at hand, rather than
            // on later enumeration.
            return new ChangeResults
                       {
                           NextChangeToken = newToken,
                           InvalidTokenSupplied = invalidToken,
                           Page = page,
                           MoreChanges = moreChanges,
                           Items = OwsItem.FromRows(itemNodes).ToList(),
                           DeletedItems = deletedItems,
                           Schema = schemaNode,
                       };

        }

        /// <summary>
        /// Returns false instead of throwing for any exception, whether from URL building, request
        /// building or the SOAP call; true means the call completed.
        /// </summary>
        public bool DeleteAttachmentByName(IListConnectionInfo listConn, string listName, string listItemID, string fileName)
        {
            try
            {
                var soap = new SoapAction(listConn, "Lists", "DeleteAttachment");
                // Path.Combine joins with the platform separator, which is then turned into '/',
                // giving <web url>/Lists/<listName>/Attachments/<listItemID>/<fileName>. The
                // listName argument only shapes this URL; the request's listName element comes
                // from listConn.TargetList.
                var fileUrl = Path.Combine(listConn.WebUrl.ToString(), "Lists");
                fileUrl = Path.Combine(fileUrl, listName);
                fileUrl = Path.Combine(fileUrl, "Attachments");
                fileUrl = Path.Combine(fileUrl, listItemID);
                fileUrl = Path.Combine(fileUrl, fileName);
                fileUrl = fileUrl.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var request = GetDeleteAttachmentRequest(listConn.TargetList, listItemID, fileUrl);
                // The response is discarded through the no-op handler; success is judged only by
                // the absence of an exception.
                agent.PostSoap(soap, request, AttachmentNoOpHandler);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        XElement GetDeleteAttachmentRequest(string listName, string listItemID, string fileUrl)
        {
            if (listName == null) throw new ArgumentNullException("listName");
            XNamespace SP = SpAccess.SharePointSoapNamespace;
            var request = new XElement(SP + "DeleteAttachment",
                                       new XElement(SP + "listName", listName),
                                       new XElement(SP + "listItemID", listItemID),
                                       new XElement(SP + "url", fileUrl)
                              );
            return request;
        }

        public bool AddAttachment(IListConnectionInfo listConn, string listItemId,
            string fileName, string fileNamePath)
        {
            try
            {
                // Reads the whole file into memory and sends it as base64 text (every 3 bytes
                // become 4 characters). Any exception, such as a missing file or a failed call,
                // returns false.
                System.IO.FileStream fStream = System.IO.File.OpenRead(fileNamePath);
                byte[] content = new byte[fStream.Length];
                fStream.Read(content, 0, Convert.ToInt32(fStream.Length));
                fStream.Close();
                string attachment = Convert.ToBase64String(content);
                AddAttachmentInternal(listConn, listItemId, fileName, attachment);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        void AddAttachmentInternal(IListConnectionInfo listConn, string listItemId, 
            string fileName, string attachment)
        {
            
            var soap = new SoapAction(listConn, "Lists", "AddAttachment");
            var request = GetAddAttachmentRequest(listConn.TargetList, listItemId, fileName, attachment);
            agent.PostSoap(soap, request, AttachmentNoOpHandler);
        }

        XElement GetAddAttachmentRequest(string listName, string listItemID, 
            string fileName, string attachment)
        {
            if (listName == null) throw new ArgumentNullException("listName");
            XNamespace SP = SpAccess.SharePointSoapNamespace;
            var request = new XElement(SP + "AddAttachment",
                                       new XElement(SP + "listName", listName),
                                       new XElement(SP + "listItemID", listItemID),
                                       new XElement(SP + "fileName", fileName),
                                       new XElement(SP + "attachment", attachment)
                              );
            return request;
        }

        /// <summary>
        /// Satisfies the handler parameter for calls whose response is ignored; it always returns
        /// null.
        /// </summary>
        ChangeResults AttachmentNoOpHandler(XDocument xml)
        {
            return null;
        }

        public class GetLookupValuesOptions
        {
            public int NumberOfValues = 100;
            public string ColumnEntitlement = null;
            public string UsesItem = null;
            public string SortColumn = null;
            public bool ReverseSort = false;

        }

        /// <summary>
        /// Upper bound on actions per UpdateListItems request: UpdateItems splits by it and
        /// UpdateItemsSingle rejects longer lists. It is a static field, so a change affects every
        /// instance.
        /// </summary>
        public static int MaxUpdateCount = 160;

        /// <summary>
        /// Create, Delete and Update are sent as the Cmd values "New", "Delete" and "Update" in
        /// UpdateListItemsRequest.
        /// </summary>
        public enum UpdateTask
        {
            Create = 1,
            Delete = 2,
            Update = 3,
        }
        /// <summary>
        /// ItemId is ignored for Create and Fields for Delete; Fields must be non-null for Create
        /// and Update. Version is sent only for Update and only when non-zero. Tag is never sent
        /// and only comes back on the result so callers can match it.
        /// </summary>
        public class UpdateAction<T>
        {
            public UpdateTask Task;
            public int ItemId;
            public int Version;
            public IDictionary<string,string> Fields;
            public T Tag;
        }

        public class UpdateStatus
        {
            /// <summary>
            /// Backed by long so that unsigned 32-bit codes such as 0x81020014 stay positive
            /// (2164392980). InternalError, -1, therefore can never equal a parsed code, which
            /// always lies in 0..4294967295.
            /// </summary>
            public enum ErrorCodes : long
            {
                Success = 0x0,
                DataConflict = 0x81020014,
                GenericError = 0x81020015,
                MissingItem = 0x81020016,

                InternalError = -0x1
            }

            public int BatchId { get; internal set; }
            public int ItemId { get; internal set; }
            public ErrorCodes ErrorCode { get; internal set; }
            public string ErrorText { get; internal set; }
            /// <summary>
            /// True for InternalError too, so unmatched or unparseable results count as failures.
            /// </summary>
            public bool HasError
            {
                get { return ErrorCode != ErrorCodes.Success; }
            }
            /// <summary>
            /// Taken from ows_owshiddenversion; it stays 0 when the result had no row or parsing
            /// failed before it.
            /// </summary>
            public long Version { get; internal set; }
        }

        /// <summary>
        /// Pairs each submitted action with its status; Version copies Status.Version.
        /// </summary>
        public class UpdateResult<T>
        {
            public UpdateAction<T> Action;
            public UpdateStatus Status;
            public long Version;
        }

        public IEnumerable<UpdateResult<T>> UpdateItems<T>(IListConnectionInfo info, IList<UpdateAction<T>> items)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (items == null) throw new ArgumentNullException("items");


            // Each group goes out as its own request, and UpdateItemsSingle throws if a group
            // exceeds MaxUpdateCount. With the limit at 160, 350 actions need at least three
            // requests. Batch ids restart at 1 in every group.
            IEnumerable<IEnumerable<UpdateAction<T>>> itemGroups = items.GroupByN(MaxUpdateCount);
            var results = new List<UpdateResult<T>>();
            foreach (var itemGroup in itemGroups)
            {
                var newResults = UpdateItemsSingle(info, itemGroup.ToList());
                results.AddRange(newResults);
               
            }
            return results;
        }

        /// <summary>
        /// Sends one UpdateListItems batch and returns one result per action, in action order,
        /// whatever the server returns.
        /// </summary>
        public IEnumerable<UpdateResult<T>> UpdateItemsSingle<T>(IListConnectionInfo info, IList<UpdateAction<T>> items)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (items == null) throw new ArgumentNullException("items");
            if (items.Count > MaxUpdateCount) throw new ArgumentOutOfRangeException("items");


            var soap = new SoapAction(info, "Lists", "UpdateListItems");
            var request = UpdateListItemsRequest(info.TargetList, items);
            // An empty list returns an empty result without posting anything.
            if (items.Count == 0)
            {
                return new List<UpdateResult<T>>();
            }
            return agent.PostSoap(soap, request, xml =>
            {
                var statuses = ExtractUpdateStatuses(xml);
                var results = new List<UpdateResult<T>>();
                // Counting from 1 mirrors the index + 1 ids in UpdateListItemsRequest, so the n-th
                // action matches the Result whose ID begins "n,". The list must not be reordered
                // between building the request and this loop.
                int batchId = 1;
                foreach (var item in items)
                {
                    // statuses is a deferred iterator, so each lookup re-runs the XPath and
                    // parsing; the first match wins on duplicate ids. No match gives InternalError
                    // with ItemId and Version 0.
                    var status = statuses.FirstOrDefault(s => s.BatchId == batchId)
                                 ?? new UpdateStatus
                                        {
                                            BatchId = batchId,
                                            ErrorCode = UpdateStatus.ErrorCodes.InternalError,
                                        };
                    results.Add(new UpdateResult<T>()
                                    {
                                        Action = item,
                                        Status = status,
                                        Version = status.Version,
                                    });
                    batchId++;
                }
                return results;
            });
        }

        /// <summary>
        /// Builds a Batch of Method elements, one per action, with ID equal to the action's
        /// position plus 1.
        /// </summary>
        XElement UpdateListItemsRequest<T>(string listName, IEnumerable<UpdateAction<T>> items)
        {
            if (listName == null) throw new ArgumentNullException("listName");

            XNamespace SP = SpAccess.SharePointSoapNamespace;

            Func<string, object, XElement> fieldValue = (name, value) => new XElement(SP + "Field", new XAttribute("Name", name), value);
            Func<UpdateAction<T>, int, XElement> batchCall = (item, index) =>
                                                                 {
                                                                     string batchId = (index + 1).ToString();
                                                                     // The hidden version field is built for every action
                                                                     // with a non-zero Version but is attached only in
                                                                     // the Update branch.
                                                                     XElement hidden = (item.Version != 0) ?
                                                                         new XElement(SP + "Field", new XAttribute("Name", "owshiddenversion"), item.Version) :
                                                                         null;
                                                                     switch (item.Task)
                                                                     {
                                                                         case UpdateTask.Create:
                                                                             // New items are sent with ID "New" plus every field;
                                                                             // item.ItemId is not used.
                                                                             return new XElement(SP + "Method",
                                                                                                 new XAttribute("ID", batchId),
                                                                                                 new XAttribute("Cmd", "New"),
                                                                                                 fieldValue("ID", "New"),
                                                                                                 item.Fields.Select(
                                                                                                     f => fieldValue(f.Key, f.Value)
                                                                                                    )
                                                                                   );
                                                                         // A delete sends only the item id; Fields and
                                                                         // Version are ignored.
                                                                         case UpdateTask.Delete:
                                                                             return new XElement(SP + "Method",
                                                                                                 new XAttribute("ID", batchId),
                                                                                                 new XAttribute("Cmd", "Delete"),
                                                                                                 fieldValue("ID", item.ItemId)
                                                                                   );
                                                                         case UpdateTask.Update:
                                                                             return new XElement(SP + "Method",
                                                                                                 new XAttribute("ID", batchId),
                                                                                                 new XAttribute("Cmd", "Update"),
                                                                                                 fieldValue("ID", item.ItemId),
                                                                                                 item.Fields.Select(
                                                                                                     f => fieldValue(f.Key, f.Value)
                                                                                                    ),
                                                                                                 hidden
                                                                                   );
                                                                     }
                                                                     // An unrecognised Task yields null, which the Batch
                                                                     // ignores, so no Method is sent for that id and its
                                                                     // action later gets the InternalError fallback.
                                                                     return null;
                                                                 };
            // OnError="Continue" asks the server to keep running the remaining Methods after one
            // fails, so each Method can report its own Result.
            var request = new XElement(SP + "UpdateListItems",
                                       new XElement(SP + "listName", listName),
                                       new XElement(SP + "updates",
                                                    new XElement(SP + "Batch",
                                                                 new XAttribute("OnError", "Continue"),
                                                                 new XAttribute("DateInUtc", "TRUE"),
                                                                 items.Select(batchCall)
                                                        )
                                           )
                              );
            return request;
        }

        IEnumerable<UpdateStatus> ExtractUpdateStatuses(XDocument xml)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());

            // Result elements at any depth, yielded lazily one status each.
            var resultNodes = xml.XPathSelectElements("//sp:Results/sp:Result", ns);
            foreach (var node in resultNodes)
            {
                yield return ExtractUpdateStatus(node, ns);
            }
        }

        UpdateStatus ExtractUpdateStatus(XElement node, XmlNamespaceManager ns)
        {
            int itemId = 0;
            var errorCode = UpdateStatus.ErrorCodes.Success;
            string errorText = null;
            long version = 0;

            // A sentinel of -1 is used if the ID cannot be parsed, so that status matches no
            // action, since action ids start at 1.
            var batchId = new KeyValuePair<int,string>(-1, "?");

            try
            {
                batchId = ParseBatchId(node.Attribute("ID").Value);

                var codeNode = node.XPathSelectElement("sp:ErrorCode", ns);
                // ErrorCode is required: a missing node or bad hex throws and is caught below.
                // Fields parsed before the failure are kept, e.g. a valid batch id still links the
                // InternalError status to its action.
                errorCode = (UpdateStatus.ErrorCodes)ParseUpdateStatus(codeNode.Value);

                var textNode = node.XPathSelectElement("sp:ErrorText", ns);
                if (textNode != null) errorText = textNode.Value;

                // The row is optional, but when present it needs both ows_ID and
                // ows_owshiddenversion as integers.
                var rowNode = node.XPathSelectElement("z:row", ns);
                if (rowNode != null)
                {
                    itemId = int.Parse(rowNode.Attribute("ows_ID").Value);
                    version = long.Parse(rowNode.Attribute("ows_owshiddenversion").Value);
                }
            }
            catch (Exception)
            {
                errorCode = UpdateStatus.ErrorCodes.InternalError;
            }
            return new UpdateStatus
                       {
                           BatchId = batchId.Key,
                           ItemId = itemId,
                           ErrorCode = errorCode,
                           ErrorText = errorText,
                           Version = version,
                       };
        }

        /// <summary>
        /// Accepts exactly "0x" plus eight hex digits, e.g. "0x81020014" becomes 2164392980.
        /// Returning through long keeps that value positive for the long-backed ErrorCodes, and any
        /// other shape throws ArgumentOutOfRangeException.
        /// </summary>
        static long ParseUpdateStatus(string statusStr)
        {
            if (!statusStr.StartsWith("0x") ||
                statusStr.Length != 10)
            {
                throw new ArgumentOutOfRangeException("statusStr", "not in correct hex format");
            }
            uint value;
            if (UInt32.TryParse(statusStr.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out value))
            {
                return value;
            }
            throw new ArgumentOutOfRangeException("statusStr", "not in correct hex format");
        }

        /// <summary>
        /// Splits at the first comma only, e.g. "3,Update" gives (3, "Update"); text without a
        /// comma, or a non-integer before it, throws.
        /// </summary>
        static KeyValuePair<int, string> ParseBatchId(string batchId)
        {
            if (string.IsNullOrEmpty(batchId)) throw new ArgumentOutOfRangeException("batchId");
            if (!batchId.Contains(",")) throw new ArgumentOutOfRangeException("batchId");
            var bits = batchId.Split(new[] { ',' }, 2);
            var id = int.Parse(bits[0]);
            return new KeyValuePair<int, string>(id, bits[1]);
        }

        public class ViewInfo
        {
            public string InternalName;
            public string DisplayName;
            public bool IsDefaultView;
        }

        /// <summary>
        /// ToList runs the lazy view parsing inside the handler, so the caller gets an already
        /// materialised list.
        /// </summary>
        public IEnumerable<ViewInfo> GetViews(IListConnectionInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            var soap = new SoapAction(info, "Views", "GetViewCollection");
            var req = GetViewCollectionRequest(info.TargetList);
            return agent.PostSoap(soap, req, xml => GetViewCollectionHandler(xml).ToList());
        }

        public XElement GetViewCollectionRequest(string listName)
        {
            if (listName == null)
            {
                throw new ArgumentNullException("listName");
            }

            XNamespace SP = SpAccess.SharePointSoapNamespace;
            return new XElement(SP + "GetViewCollection",
                                new XElement(SP + "listName", listName)
                       );
        }

        IEnumerable<ViewInfo> GetViewCollectionHandler(XDocument xml)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            // Every View needs Name and DisplayName attributes; a missing or unreadable
            // DefaultView counts as false.
            var viewNodes = xml.XPathSelectElements("//sp:Views/sp:View", ns);
            foreach (var viewNode in viewNodes)
            {
                ViewInfo info = new ViewInfo();
                info.InternalName = viewNode.Attribute("Name").Value;
                info.DisplayName = viewNode.Attribute("DisplayName").Value;
                var tmpIsDefault = ParseUtils.AsBool(XmlUtil.AttributeValue(viewNode, "DefaultView"));
                info.IsDefaultView = tmpIsDefault.HasValue ? tmpIsDefault.GetValueOrDefault() : false;
                yield return info;
            }
        }

        public class ViewDetails
        {
            public IEnumerable<string> ViewFields;
        }
        /// <summary>
        /// Returns the view's field names in the order the FieldRef elements appear.
        /// </summary>
        public ViewDetails GetViewFields(IListConnectionInfo info, string internalViewName)
        {
            var soap = new SoapAction(info, "Views", "GetView");
            var req = GetViewFieldsRequest(info.TargetList, internalViewName);
            return agent.PostSoap(soap, req, xml => new ViewDetails
            {
                ViewFields = GetViewFieldsHandler(xml).ToList()
            });
        }

        XElement GetViewFieldsRequest(string listName, string viewName)
        {
            if (listName == null) throw new ArgumentNullException("listName");
            if (viewName == null) throw new ArgumentNullException("viewName");

            XNamespace SP = SpAccess.SharePointSoapNamespace;
            return new XElement(SP + "GetView",
                                new XElement(SP + "listName", listName),
                                new XElement(SP + "viewName", viewName)
                       );
        }

        IEnumerable<String> GetViewFieldsHandler(XDocument xml)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            foreach (var field in xml.XPathSelectElements("//sp:ViewFields/sp:FieldRef", ns))
            {
                yield return field.Attribute("Name").Value;
            }
        }

        /// <summary>
        /// The two URLs are relative, as the server sent them; ItemSchemas comes from SchemaParser.
        /// </summary>
        public class ListInformation
        {
            public string Title;
            public string Description;
            public int ServerTemplate;
            public Uri RelativeWebUrl;
            public Uri DefaultViewUrl;
            public Guid ListId;
            public IEnumerable<ItemSchema> ItemSchemas;
        }

        public ListInformation GetListInfo(IListConnectionInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            var soap = new SoapAction(info, "Lists", "GetList");
            var req = GetListInfoRequest(info.TargetList);
            // The full web URL from the connection is passed through for schema parsing.
            return agent.PostSoap(soap, req, xml => GetListInfoHandler(xml, info.WebUrl));
        }

        XElement GetListInfoRequest(string listName)
        {
            XNamespace SP = SpAccess.SharePointSoapNamespace;
            return new XElement(SP + "GetList",
                                new XElement(SP + "listName", listName)
                       );
        }

        ListInformation GetListInfoHandler(XDocument xml, Uri fullWebUrl)
        {
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            // The List element must sit at this exact path and carry every attribute read below.
            // ServerTemplate must parse as an int and ID as a Guid.
            var listNode = xml.XPathSelectElement("//sp:GetListResponse/sp:GetListResult/sp:List", ns);
            string title = listNode.Attribute("Title").Value;
            string description = listNode.Attribute("Description").Value;
            int template = int.Parse(listNode.Attribute("ServerTemplate").Value);
            string webFullUrl = listNode.Attribute("WebFullUrl").Value;
            string defaultViewUrl = listNode.Attribute("DefaultViewUrl").Value;
            Guid listId = new Guid(listNode.Attribute("ID").Value);

            // Item schemas are parsed from the same List element, using the full web URL given by
            // the caller.
            var schema = SchemaParser.ParseListSchema(listNode, fullWebUrl);

            // UriKind.Relative throws UriFormatException if the server returns an absolute URL in
            // either field.
            return new ListInformation
                       {
                           Title = title,
                           Description = description,
                           ServerTemplate = template,
                           RelativeWebUrl = new Uri(webFullUrl, UriKind.Relative),
                           DefaultViewUrl = new Uri(defaultViewUrl, UriKind.Relative),
                           ListId = listId,
                           ItemSchemas = schema,
                       };
        }
    }
}
