// Stand-in for a SharePoint site collection (not available here): webs, lists, items, attachments and users
// kept in memory, seeded from the site file. Values are stored in one plain form per field type and
// rendered as the SOAP services return them (ows_ attributes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SharePointStandIn
{
    class SpError : Exception
    {
        public string Code;
        public SpError(string code, string message) : base(message) { Code = code; }
    }

    class User
    {
        public int Id;
        public string Name, LoginName, Email;
        public bool IsSiteAdmin;
    }

    class Web
    {
        public string Title, Url;
        public Guid Id;
        public Web Parent;
        public List<Web> Webs = new List<Web>();
        public List<SpList> Lists = new List<SpList>();
    }

    class View
    {
        public Guid Id;
        public string DisplayName, Page;
        public bool Default;
        public List<string> Fields;
        public int RowLimit;
    }

    class Attachment
    {
        public string Name;
        public byte[] Data;
        public Guid Id = Guid.NewGuid();
        public int Version = 1;
    }

    class Item
    {
        public int Id, Version = 1;
        public long Seq;
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        public List<Attachment> Attachments = new List<Attachment>();
    }

    class SpList
    {
        public Guid Id;
        public string Title, Description, Url;
        public int Template;
        public Web Web;
        public List<XElement> Fields = new List<XElement>();
        public List<View> Views = new List<View>();
        public List<Item> Items = new List<Item>();
        public List<KeyValuePair<int, long>> Deleted = new List<KeyValuePair<int, long>>();
        public int NextId = 1;
        public long Seq = 1, SchemaSeq = 1;

        public string FullUrl { get { return Web.Url.TrimEnd('/') + "/" + Url; } }
        public View DefaultView { get { return Views.FirstOrDefault(v => v.Default) ?? Views.FirstOrDefault(); } }
        public XElement Field(string name) { return Fields.FirstOrDefault(f => (string)f.Attribute("Name") == name); }
        public string ViewPage(View v) { return FullUrl + "/" + v.Page; }
    }

    class Site
    {
        public static readonly XNamespace Sp = "http://schemas.microsoft.com/sharepoint/soap/";
        const string BuiltIn = "http://schemas.microsoft.com/sharepoint/v3";
        // Columns every list has, added in front of the site file's own fields.
        const string SystemFields =
            "<Fields>" +
            "<Field Type='Counter' Name='ID' DisplayName='ID' ReadOnly='TRUE'/>" +
            "<Field Type='Integer' Name='owshiddenversion' DisplayName='owshiddenversion' Hidden='TRUE' ReadOnly='TRUE'/>" +
            "<Field Type='Attachments' Name='Attachments' DisplayName='Attachments'/>" +
            "<Field Type='DateTime' Name='Created' DisplayName='Created' ReadOnly='TRUE'/>" +
            "<Field Type='DateTime' Name='Modified' DisplayName='Modified' ReadOnly='TRUE'/>" +
            "<Field Type='User' Name='Author' DisplayName='Created By' List='UserInfo' ShowField='ImnName' ReadOnly='TRUE'/>" +
            "<Field Type='User' Name='Editor' DisplayName='Modified By' List='UserInfo' ShowField='ImnName' ReadOnly='TRUE'/>" +
            "</Fields>";

        public string Url;
        public Guid Id;
        public int CurrentUser;
        public List<User> Users = new List<User>();
        public Web RootWeb;

        public Site(XElement root)
        {
            Url = "/" + ((string)root.Attribute("Url")).Trim('/');
            Id = new Guid((string)root.Attribute("ID"));
            CurrentUser = (int)root.Attribute("CurrentUser");
            foreach (var u in root.Elements("Users").Elements("User"))
                Users.Add(new User
                {
                    Id = (int)u.Attribute("ID"), Name = (string)u.Attribute("Name"),
                    LoginName = (string)u.Attribute("LoginName"), Email = (string)u.Attribute("Email") ?? "",
                    IsSiteAdmin = (bool?)u.Attribute("IsSiteAdmin") ?? false
                });
            RootWeb = LoadWeb(root.Element("Web"), null);
        }

        Web LoadWeb(XElement x, Web parent)
        {
            var web = new Web
            {
                Title = (string)x.Attribute("Title"), Parent = parent,
                Id = new Guid((string)x.Attribute("ID")),
                Url = parent == null ? Url : parent.Url.TrimEnd('/') + "/" + (string)x.Attribute("Name")
            };
            foreach (var lx in x.Elements("List"))
            {
                var l = new SpList
                {
                    Id = new Guid((string)lx.Attribute("ID")), Title = (string)lx.Attribute("Title"),
                    Description = (string)lx.Attribute("Description") ?? "", Url = (string)lx.Attribute("Url"),
                    Template = (int)lx.Attribute("ServerTemplate"), Web = web
                };
                foreach (var f in XElement.Parse(SystemFields).Elements().Concat(lx.Element("Fields").Elements("Field")))
                    AddField(l, f);
                foreach (var vx in lx.Elements("Views").Elements("View"))
                {
                    var name = (string)vx.Attribute("DisplayName");
                    l.Views.Add(new View
                    {
                        Id = new Guid((string)vx.Attribute("ID")), DisplayName = name,
                        Default = (bool?)vx.Attribute("Default") ?? false,
                        Page = (string)vx.Attribute("Page") ?? name.Replace(" ", "") + ".aspx",
                        RowLimit = (int?)vx.Attribute("RowLimit") ?? 100,
                        Fields = ((string)vx.Attribute("Fields")).Split(',').Select(s => s.Trim()).ToList()
                    });
                }
                web.Lists.Add(l);
            }
            foreach (var lx in x.Elements("List"))
            {
                var l = web.Lists.First(li => li.Id == new Guid((string)lx.Attribute("ID")));
                foreach (var ix in lx.Elements("Items").Elements("Item"))
                {
                    var values = ix.Attributes().Where(a => a.Name != "ID")
                        .Concat(ix.Elements("Field").Select(f => new XAttribute((string)f.Attribute("Name"), f.Value)))
                        .ToDictionary(a => a.Name.LocalName, a => a.Value);
                    var item = new Item { Id = (int?)ix.Attribute("ID") ?? l.NextId };
                    l.NextId = Math.Max(l.NextId, item.Id + 1);
                    var author = values.ContainsKey("Author") ? values["Author"] : CurrentUser.ToString();
                    var created = values.ContainsKey("Created") ? ParseDate(values["Created"]) : DateTime.UtcNow;
                    item.Values["Author"] = item.Values["Editor"] = StoreRefs(author, true);
                    item.Values["Created"] = item.Values["Modified"] = FormatStored(created);
                    values.Remove("Author"); values.Remove("Created");
                    Apply(l, item, values, false);
                    foreach (var ax in ix.Elements("Attachment"))
                        item.Attachments.Add(new Attachment { Name = (string)ax.Attribute("Name"), Data = Encoding.UTF8.GetBytes(ax.Value) });
                    item.Seq = ++l.Seq;
                    l.Items.Add(item);
                }
            }
            foreach (var wx in x.Elements("Web"))
                web.Webs.Add(LoadWeb(wx, web));
            return web;
        }

        public void AddField(SpList l, XElement f)
        {
            f = new XElement(Sp + "Field", f.Attributes());
            var name = (string)f.Attribute("Name");
            SetDefault(f, "ID", Guid.NewGuid().ToString("B"));
            SetDefault(f, "StaticName", name);
            SetDefault(f, "DisplayName", name);
            SetDefault(f, "SourceID", BuiltIn);
            var choices = ((string)f.Attribute("Choices"))?.Split('|');
            if (choices != null)
            {
                f.Attribute("Choices").Remove();
                f.Add(new XElement(Sp + "CHOICES", choices.Select(c => new XElement(Sp + "CHOICE", c))));
            }
            var def = f.Attribute("Default");
            if (def != null) { def.Remove(); f.Add(new XElement(Sp + "Default", def.Value)); }
            l.Fields.RemoveAll(x => (string)x.Attribute("Name") == name);
            l.Fields.Add(f);
            l.SchemaSeq = ++l.Seq;
        }

        static void SetDefault(XElement e, string name, string value)
        {
            if (e.Attribute(name) == null) e.SetAttributeValue(name, value);
        }

        public IEnumerable<Web> AllWebs(Web w = null)
        {
            w = w ?? RootWeb;
            yield return w;
            foreach (var c in w.Webs)
                foreach (var d in AllWebs(c)) yield return d;
        }

        public SpList FindList(Web web, string name)
        {
            Guid g;
            var l = Guid.TryParse(name, out g) ? web.Lists.FirstOrDefault(x => x.Id == g)
                : web.Lists.FirstOrDefault(x => string.Equals(x.Title, name, StringComparison.OrdinalIgnoreCase));
            if (l == null)
                throw new SpError("0x82000006", "List does not exist. The page you selected contains a list that does not exist.");
            return l;
        }

        // ---- values ----

        static string Type(XElement f) { return (string)f.Attribute("Type"); }
        static bool IsUser(XElement f) { return Type(f) == "User" || Type(f) == "UserMulti"; }
        static bool IsLookup(XElement f) { return Type(f) == "Lookup" || Type(f) == "LookupMulti"; }
        static bool IsMulti(XElement f) { return Type(f).EndsWith("Multi") || (bool?)f.Attribute("Mult") == true; }
        static bool IsBool(XElement f) { return Type(f) == "Boolean" || Type(f) == "AllDayEvent" || Type(f) == "Recurrence"; }

        public static DateTime ParseDate(string s)
        {
            try
            {
                return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            catch (FormatException)
            {
                throw new SpError("0x80070057", "Invalid date/time value: " + s);
            }
        }

        static string FormatStored(DateTime utc) { return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); }

        // Lookup and user values are kept as ids joined with ',': accepts "5", "5;#Name", "5;#A;#7;#B", or a user's
        // name, login or e-mail.
        string StoreRefs(string value, bool users)
        {
            var parts = value.Split(new[] { ";#" }, StringSplitOptions.None);
            var ids = new List<int>();
            for (int i = 0; i < parts.Length; i++)
            {
                int id;
                if (parts[i] == "") continue;
                if (int.TryParse(parts[i], out id)) { ids.Add(id); i++; continue; }
                var u = users ? Users.FirstOrDefault(x => new[] { x.Name, x.LoginName, x.Email }.Contains(parts[i], StringComparer.OrdinalIgnoreCase)) : null;
                if (u == null) throw new SpError("0x80070057", "Invalid lookup or user value: " + value);
                ids.Add(u.Id);
            }
            return string.Join(",", ids);
        }

        static IEnumerable<int> Ids(string stored)
        {
            return (stored ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
        }

        // Writes values into the item (all or none); values from a client skip read-only columns, as the server ignores them.
        public void Apply(SpList l, Item item, IDictionary<string, string> values, bool fromClient)
        {
            var result = new Dictionary<string, string>(item.Values);
            foreach (var kv in values)
            {
                var f = l.Field(kv.Key);
                if (f == null) throw new SpError("0x80070057", "Column '" + kv.Key + "' does not exist. It may have been deleted by another user.");
                if (fromClient && ((bool?)f.Attribute("ReadOnly") == true || Type(f) == "Counter" || Type(f) == "Calculated" || Type(f) == "Attachments"))
                    continue;
                var v = kv.Value ?? "";
                if (v == "") { result.Remove(kv.Key); continue; }
                if (Type(f) == "DateTime") v = FormatStored(ParseDate(v));
                else if (IsBool(f)) v = new[] { "1", "true", "yes" }.Contains(v.ToLowerInvariant()) ? "1" : "0";
                else if (IsUser(f) || IsLookup(f)) v = StoreRefs(v, IsUser(f));
                else if (Type(f) == "Number" || Type(f) == "Currency" || Type(f) == "Integer")
                {
                    decimal d;
                    if (!decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        throw new SpError("0x80070057", "Invalid number value: " + v);
                }
                result[kv.Key] = v;
            }
            item.Values = result;
        }

        // The ows_ text of one column, or null when the item has no value.
        public string Render(SpList l, Item item, XElement f, bool utc, bool attUrls, bool attVersions, string host)
        {
            var name = (string)f.Attribute("Name");
            switch (name)
            {
                case "ID": return item.Id.ToString();
                case "owshiddenversion": return item.Version.ToString();
                case "Attachments":
                    if (!attUrls || item.Attachments.Count == 0) return item.Attachments.Count > 0 ? "1" : "0";
                    return ";#" + string.Concat(item.Attachments.Select(a => host + AttachmentUrl(l, item, a) + ";#" +
                        (attVersions ? a.Id.ToString("B").ToUpperInvariant() + "," + a.Version + ";#" : "")));
            }
            string v;
            if (!item.Values.TryGetValue(name, out v)) return null;
            if (Type(f) == "DateTime")
            {
                var d = ParseDate(v);
                // Without utc this stub prints the stored UTC clock time in the local format;
                // SharePoint converts the value to the site's regional time zone first.
                return utc ? FormatStored(d) : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (IsUser(f))
                return Join(Ids(v).Select(id => Users.FirstOrDefault(u => u.Id == id)).Where(u => u != null).Select(u => u.Id + ";#" + u.Name));
            if (IsLookup(f))
            {
                var target = LookupTarget(l, f);
                var show = target?.Field((string)f.Attribute("ShowField") ?? "Title");
                var pairs = new List<string>();
                foreach (var id in Ids(v))
                {
                    var ti = target?.Items.FirstOrDefault(x => x.Id == id);
                    if (ti != null) pairs.Add(id + ";#" + (show == null ? "" : Render(target, ti, show, utc, false, false, host)));
                }
                return Join(pairs);
            }
            return v;
        }

        static string Join(IEnumerable<string> parts)
        {
            var s = string.Join(";#", parts);
            return s == "" ? null : s;
        }

        SpList LookupTarget(SpList l, XElement f)
        {
            Guid g;
            if (!Guid.TryParse((string)f.Attribute("List"), out g)) return null;
            return AllWebs().SelectMany(w => w.Lists).FirstOrDefault(x => x.Id == g);
        }

        public string AttachmentUrl(SpList l, Item item, Attachment a)
        {
            return l.FullUrl + "/Attachments/" + item.Id + "/" + Uri.EscapeDataString(a.Name);
        }

        public XElement Row(SpList l, Item item, ICollection<string> fields, bool utc, bool attUrls, bool attVersions, string host)
        {
            XNamespace z = "#RowsetSchema";
            var row = new XElement(z + "row");
            foreach (var f in l.Fields)
            {
                var name = (string)f.Attribute("Name");
                if (fields != null && fields.Count > 0 && !fields.Contains(name) && !AlwaysReturned.Contains(name)) continue;
                var v = Render(l, item, f, utc, attUrls, attVersions, host);
                if (v != null) row.SetAttributeValue("ows_" + name, v);
            }
            return row;
        }

        static readonly string[] AlwaysReturned = { "ID", "owshiddenversion", "Attachments", "Created", "Modified", "Author", "Editor" };

        // ---- CAML Where: the operators the add-in sends (Or, And, Eq, IsNull, Contains) ----

        public bool Matches(SpList l, Item item, XElement cond)
        {
            if (cond == null) return true;
            var kids = cond.Elements().ToList();
            switch (cond.Name.LocalName)
            {
                case "Where": return kids.Count == 0 || Matches(l, item, kids[0]);
                case "And": return Matches(l, item, kids[0]) && Matches(l, item, kids[1]);
                case "Or": return Matches(l, item, kids[0]) || Matches(l, item, kids[1]);
            }
            var name = (string)kids.First(k => k.Name.LocalName == "FieldRef").Attribute("Name");
            var f = l.Field(name);
            if (f == null) throw new SpError("0x80070057", "One or more field types are not installed properly: " + name);
            var value = kids.FirstOrDefault(k => k.Name.LocalName == "Value");
            var rendered = Render(l, item, f, true, false, false, "");
            switch (cond.Name.LocalName)
            {
                case "IsNull": return rendered == null;
                case "Eq":
                case "Contains":
                    if (rendered == null) return false;
                    if (value.Elements().Any(e => e.Name.LocalName == "UserID"))
                        return Ids(item.Values[name]).Contains(CurrentUser) && (cond.Name.LocalName == "Contains" || Ids(item.Values[name]).Count() == 1);
                    var text = IsUser(f) || IsLookup(f)
                        ? rendered.Split(new[] { ";#" }, StringSplitOptions.None).Where((s, i) => i % 2 == 1).ToList()
                        : new List<string> { rendered };
                    return cond.Name.LocalName == "Eq"
                        ? text.Any(t => string.Equals(t, value.Value, StringComparison.OrdinalIgnoreCase))
                        : text.Any(t => t.IndexOf(value.Value, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // CAML also defines Neq, Gt, Lt, Geq, Leq, BeginsWith, IsNotNull, In and more; this
            // stub throws SpError for any of them, where SharePoint evaluates them.
            throw new SpError("0x80070057", "Unsupported CAML operator: " + cond.Name.LocalName);
        }
    }
}
