// Stand-in for Outlook with Add-in Express (not available here): the inspector window of an opened item. It raises
// ADXNewInspector, loads the inspector ribbon of the item's type, creates the add-in's inspector forms (unless cancelled
// in ADXBeforeFormInstanceCreate) in a bottom pane, edits the item's standard fields, saves (the item raises Write)
// and closes (the inspector raises Close).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.OL;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    class InspectorWindow : Form
    {
        static readonly List<InspectorWindow> open = new List<InspectorWindow>();
        readonly Outlook.Inspector inspector;
        readonly Outlook.ItemBase item;
        readonly Outlook.OlItemType type;
        /// <summary>
        /// Every add-in form goes into this one bottom pane, whatever the collection item's
        /// inspector layout, whereas Add-in Express places each form in the inspector region that
        /// its layout names.
        /// </summary>
        readonly Panel formPane = new Panel { Dock = DockStyle.Bottom, Visible = false };
        readonly Splitter formSplitter = new Splitter { Dock = DockStyle.Bottom, Visible = false };
        readonly List<Action> loaders = new List<Action>();
        bool loading, closed, closing;

        /// <summary>
        /// Only these fields are shown and edited for each item type, whereas an Outlook inspector
        /// shows far more of the item.
        /// </summary>
        static readonly Dictionary<Outlook.OlItemType, string[]> Fields = new Dictionary<Outlook.OlItemType, string[]>
        {
            [Outlook.OlItemType.olAppointmentItem] = new[] { "Subject", "Location", "Start", "End", "AllDayEvent", "Body" },
            [Outlook.OlItemType.olTaskItem] = new[] { "Subject", "StartDate", "DueDate", "Status", "Body" },
            [Outlook.OlItemType.olContactItem] = new[] { "FirstName", "MiddleName", "LastName", "CompanyName", "Email1Address", "Body" },
            [Outlook.OlItemType.olMailItem] = new[] { "Subject", "HTMLBody", "Body" },
            [Outlook.OlItemType.olPostItem] = new[] { "Subject", "Body" },
        };

        /// <summary>
        /// A mail item always gets the read ribbon here, even when it is unsent, whereas Outlook
        /// loads Microsoft.Outlook.Mail.Compose for a mail that is being composed.
        /// </summary>
        static readonly Dictionary<Outlook.OlItemType, string> RibbonIds = new Dictionary<Outlook.OlItemType, string>
        {
            [Outlook.OlItemType.olAppointmentItem] = "Microsoft.Outlook.Appointment",
            [Outlook.OlItemType.olTaskItem] = "Microsoft.Outlook.Task",
            [Outlook.OlItemType.olContactItem] = "Microsoft.Outlook.Contact",
            [Outlook.OlItemType.olMailItem] = "Microsoft.Outlook.Mail.Read",
            [Outlook.OlItemType.olPostItem] = "Microsoft.Outlook.Post.Read",
        };

        public static InspectorWindow Of(object inspector) => open.FirstOrDefault(w => w.inspector == inspector);

        public InspectorWindow(Outlook.Inspector inspector)
        {
            this.inspector = inspector;
            item = (Outlook.ItemBase)inspector.CurrentItem;
            type = Host.ItemType(item);
            open.Add(this);
            foreach (var fm in Host.FormsManagers) Host.Guard("ADXNewInspector", () => fm.RaiseNewInspector(inspector));
            // Hooked after ADXNewInspector: the add-in's own Close handlers run before its forms close with the window.
            ((Outlook.InspectorEvents_10_Event)inspector).Close += OnInspectorClose;

            Size = new Size(760, 640);
            var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            toolbar.Items.Add(new ToolStripButton("Save", null, (s, e) => Save()));
            toolbar.Items.Add(new ToolStripButton("Save && Close", null, (s, e) => { if (Save()) Close(); }));
            toolbar.Items.Add(new ToolStripButton("Close", null, (s, e) => Close()));
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(6) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var name in Fields[type])
            {
                var p = item.GetType().GetProperty(name);
                table.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = name.EndsWith("Body") ? AnchorStyles.Left | AnchorStyles.Top : AnchorStyles.Left });
                table.Controls.Add(Editor(p));
                table.RowStyles.Add(name.EndsWith("Body") ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            }
            Controls.AddRange(new Control[] { table, formSplitter, formPane, toolbar });
            LoadFields();
            if (RibbonIds.TryGetValue(type, out var ribbonId)) Ribbon.Get(ribbonId)?.Attach(toolbar, inspector);
            Shown += (s, e) =>
            {
                // Only appointment, contact and task inspectors get a nonzero bit, so mail and
                // post inspectors never get add-in forms here, although Add-in Express can embed
                // forms in those inspectors too.
                int bit = Host.InspectorType(type);
                foreach (var fi in Host.FormsManagers.SelectMany(m => m.Items).Where(i => ((int)i.InspectorItemTypes & bit) != 0)) AddForm(fi);
            };
            Activated += (s, e) => { Host.App.Inspectors.Active = inspector; LoadFields(); };
        }

        // One editor per standard field; every edit goes straight into the item, as in an Outlook inspector.
        Control Editor(PropertyInfo p)
        {
            Control c;
            Action load;
            Action store;
            if (p.PropertyType == typeof(DateTime))
            {
                var d = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", ShowCheckBox = p.Name.EndsWith("Date"), Width = 200 };
                load = () => { var v = (DateTime)p.GetValue(item); d.Checked = v.Year <= 4500; d.Value = v.Year <= 4500 ? v : DateTime.Now; };
                store = () => p.SetValue(item, !d.ShowCheckBox || d.Checked ? d.Value : new DateTime(4501, 1, 1));
                d.ValueChanged += (s, e) => Store(store);
                c = d;
            }
            else if (p.PropertyType == typeof(bool))
            {
                var b = new CheckBox { AutoSize = true };
                load = () => b.Checked = (bool)p.GetValue(item);
                store = () => p.SetValue(item, b.Checked);
                b.CheckedChanged += (s, e) => Store(store);
                c = b;
            }
            else if (p.PropertyType.IsEnum)
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
                cb.Items.AddRange(Enum.GetValues(p.PropertyType).Cast<object>().ToArray());
                load = () => cb.SelectedItem = p.GetValue(item);
                store = () => p.SetValue(item, cb.SelectedItem);
                cb.SelectedIndexChanged += (s, e) => Store(store);
                c = cb;
            }
            else
            {
                var t = new TextBox { Dock = DockStyle.Fill, Multiline = p.Name.EndsWith("Body"), ScrollBars = p.Name.EndsWith("Body") ? ScrollBars.Vertical : ScrollBars.None };
                load = () => { var v = (string)p.GetValue(item) ?? ""; if (t.Text != v) t.Text = v; };
                store = () => p.SetValue(item, t.Text);
                t.TextChanged += (s, e) => Store(store);
                c = t;
            }
            loaders.Add(load);
            return c;
        }

        void Store(Action store)
        {
            if (!loading) Host.Guard("editing the item", store);
        }

        void LoadFields()
        {
            loading = true;
            foreach (var l in loaders) Host.Guard("reading the item", l);
            loading = false;
            Text = inspector.Caption + " - " + type.ToString().Substring(2).Replace("Item", "");
        }

        bool Save()
        {
            bool ok = Host.Guard("saving the item", item.Save);
            LoadFields();
            return ok && item.Saved;
        }

        // Add-in Express creates the collection item's form unless ADXBeforeFormInstanceCreate cancels it; a form of
        // this inspector that hid itself is shown again (ADXBeforeFormShow anew).
        public void AddForm(ADXOlFormsCollectionItem fi)
        {
            if (closed) return;
            var form = fi.Forms.FirstOrDefault(f => f.InspectorObj == inspector && !f.IsDisposed);
            if (form != null)
            {
                if (!form.Visible) ShowInPane(form);
                return;
            }
            form = Host.CreateForm(fi, inspector, null);
            if (form == null) return;
            form.Dock = DockStyle.Fill;
            form.Enter += (s, e) => Host.Activate(form, true);
            form.Leave += (s, e) => { Host.Guard("ADXLeave", form.RaiseLeave); Host.Activate(form, false); };
            form.FormClosed += (s, e) => { formPane.Controls.Remove(form); formPane.Visible = formSplitter.Visible = formPane.Controls.OfType<Form>().Any(f => f.Visible); };
            formPane.Height = Math.Max(160, Math.Min(form.Height, ClientSize.Height / 2));
            formPane.Controls.Add(form);
            ShowInPane(form);
        }

        void ShowInPane(ADXOlForm form)
        {
            formPane.Visible = formSplitter.Visible = true;
            if (!Host.ShowForm(form)) formPane.Visible = formSplitter.Visible = formPane.Controls.OfType<Form>().Any(f => f != form && f.Visible);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!closed)
            {
                var mode = Outlook.OlInspectorClose.olDiscard;
                if (!item.Saved)
                {
                    var answer = MessageBox.Show(this, "Do you want to save changes?", "Outlook", MessageBoxButtons.YesNoCancel);
                    if (answer == DialogResult.Cancel) { e.Cancel = true; return; }
                    if (answer == DialogResult.Yes) mode = Outlook.OlInspectorClose.olSave;
                }
                closing = true;
                Host.Guard("closing the inspector", () => inspector.Close(mode));
                closing = false;
            }
            base.OnFormClosing(e);
        }

        // The inspector's Close event (raised when it leaves Inspectors): the forms close, then the window.
        void OnInspectorClose()
        {
            if (closed) return;
            closed = true;
            ((Outlook.InspectorEvents_10_Event)inspector).Close -= OnInspectorClose;
            open.Remove(this);
            foreach (var f in formPane.Controls.OfType<ADXOlForm>().ToList()) Host.Guard("closing " + f.GetType().Name, f.Close);
            if (!closing) Close();
        }
    }
}
