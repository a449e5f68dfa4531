// Stand-in for Outlook with Add-in Express (not available here): the Office ribbon. Per ribbon id the add-in's customUI
// XML is asked for once (OnRibbonBeforeLoad); its callbacks are called by name on the add-in object, as Office calls
// them through IDispatch, and its buttons are shown on the toolbars of the windows using that ribbon id.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Core = Microsoft.Office.Core;

namespace OutlookHost
{
    class Ribbon : Core.IRibbonUI, AddinExpress.MSO.IRibbonUI
    {
        static readonly Dictionary<string, Ribbon> loaded = new Dictionary<string, Ribbon>();
        readonly XElement root;
        readonly List<View> views = new List<View>();

        class View { public ToolStrip Strip; public object Context; public List<ToolStripItem> Items = new List<ToolStripItem>(); }

        Ribbon(XElement root) { this.root = root; }

        // The ribbon of an id, loaded on first use; null when the add-in gives no markup for it.
        public static Ribbon Get(string ribbonId)
        {
            if (Host.Module == null) return null;
            if (loaded.TryGetValue(ribbonId, out var r)) return r;
            string xml = null;
            Host.Guard("OnRibbonBeforeLoad " + ribbonId, () => xml = Host.Module.RaiseRibbonBeforeLoad(ribbonId));
            if (!string.IsNullOrWhiteSpace(xml) && Host.Guard("parsing the customUI of " + ribbonId, () => r = new Ribbon(XElement.Parse(xml))))
            {
                r.Call(r.root, "onLoad", r);
                Host.Guard("OnRibbonLoaded", () => Host.Module.RaiseRibbonLoaded(r));
            }
            return loaded[ribbonId] = r;
        }

        public void Attach(ToolStrip strip, object context)
        {
            var v = new View { Strip = strip, Context = context };
            views.Add(v);
            strip.Disposed += (s, e) => views.Remove(v);
            Render(v);
        }

        public void Invalidate() => Refresh();
        /// <summary>
        /// The control id is ignored and every view is rebuilt in full, whereas Office refreshes
        /// only the named control.
        /// </summary>
        public void InvalidateControl(string controlId) => Refresh();

        void Refresh()
        {
            foreach (var v in views.ToList())
                if (v.Strip.InvokeRequired) v.Strip.BeginInvoke((Action)(() => Render(v))); else Render(v);
        }

        static IEnumerable<XElement> Children(XElement e, string name) => e.Elements().Where(x => x.Name.LocalName == name);

        void Render(View v)
        {
            if (v.Strip.IsDisposed) return;
            foreach (var i in v.Items) { v.Strip.Items.Remove(i); i.Dispose(); }
            v.Items.Clear();
            // Only tabs, groups and plain buttons are rendered, and other customUI controls such
            // as menus, toggle buttons, galleries and backstage markup are dropped, whereas Office
            // shows them.
            foreach (var tab in Children(root, "ribbon").SelectMany(x => Children(x, "tabs")).SelectMany(x => Children(x, "tab")))
            {
                if (!Visible(tab, v)) continue;
                v.Items.Add(new ToolStripSeparator());
                v.Items.Add(new ToolStripLabel(Text(tab, "label", v) + ":") { Font = new Font(v.Strip.Font, FontStyle.Bold) });
                foreach (var group in Children(tab, "group").Where(g => Visible(g, v)))
                    foreach (var b in Children(group, "button").Where(b => Visible(b, v)))
                    {
                        var ctl = Control(b, v);
                        var img = Picture(b, v);
                        var button = new ToolStripButton(Text(b, "label", v), img)
                        {
                            Name = (string)b.Attribute("id"),
                            Enabled = Flag(b, "enabled", v),
                            ToolTipText = Text(b, "screentip", v),
                            DisplayStyle = img == null ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.ImageAndText,
                            TextImageRelation = (string)b.Attribute("size") == "large" ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText,
                            ImageScaling = ToolStripItemImageScaling.None,
                        };
                        button.Click += (s, e) => Call(b, "onAction", ctl);
                        v.Items.Add(button);
                    }
            }
            v.Strip.Items.AddRange(v.Items.ToArray());
        }

        static Core.IRibbonControl Control(XElement e, View v) => new Core.RibbonControl { Id = (string)e.Attribute("id"), Tag = (string)e.Attribute("tag"), Context = v.Context };

        // A callback attribute (onLoad, getVisible, ...) names a public method of the add-in object.
        object Call(XElement e, string attr, object arg)
        {
            var name = (string)e.Attribute(attr);
            if (name == null) return null;
            object result = null;
            Host.Guard(attr + " " + name, () =>
            {
                var m = Host.Module.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    ?? throw new MissingMethodException(Host.Module.GetType().FullName, name);
                result = m.Invoke(Host.Module, new[] { arg });
            });
            return result;
        }

        bool Flag(XElement e, string what, View v)
        {
            var getter = "get" + char.ToUpper(what[0]) + what.Substring(1);
            if (e.Attribute(getter) != null) return Call(e, getter, Control(e, v)) as bool? ?? false;
            return (string)e.Attribute(what) != "false";
        }

        bool Visible(XElement e, View v) => Flag(e, "visible", v);

        string Text(XElement e, string what, View v)
        {
            var getter = "get" + char.ToUpper(what[0]) + what.Substring(1);
            return e.Attribute(getter) != null ? Call(e, getter, Control(e, v)) as string ?? "" : (string)e.Attribute(what) ?? "";
        }

        // getImage returns an stdole.IPictureDisp; the picture is shown when it is, or holds, a System.Drawing.Image.
        Image Picture(XElement e, View v)
        {
            var p = e.Attribute("getImage") != null ? Call(e, "getImage", Control(e, v)) : null;
            return p as Image ?? p?.GetType().GetProperties().Where(x => typeof(Image).IsAssignableFrom(x.PropertyType) && x.GetIndexParameters().Length == 0)
                .Select(x => x.GetValue(p) as Image).FirstOrDefault(i => i != null);
        }
    }
}
