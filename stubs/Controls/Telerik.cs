// Stand-in for Telerik WinControls (not available here): the simple Rad controls over their Windows Forms twins,
// menu items, ShapedForm and the data descriptors. The grid is in RadGridView.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace StandIn
{
    static class HtmlText
    {
        // Markup shown as plain text: paragraph ends and <br> become line breaks, other tags go, entities are decoded.
        public static string ToPlain(string html)
        {
            if (string.IsNullOrEmpty(html) || !Regex.IsMatch(html, "<[a-zA-Z/!]")) return html;
            var s = Regex.Replace(Regex.Replace(html, @"\s+", " "), @"\s*(</p>|</div>|<br\s*/?>)\s*", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", "")).Trim();
        }

        public static string FromPlain(string text) =>
            WebUtility.HtmlEncode(text ?? "").Replace("\r\n", "\n").Replace("\n", "<br>");
    }

    // Mono's button draws no caption when the height inside its 4-pixel inset and its padding is less than a line of
    // text (Windows draws it clipped); the stand-in buttons then draw it over the whole button.
    static class ButtonCaption
    {
        internal static void Paint(ButtonBase button, PaintEventArgs e)
        {
            if (button.ClientSize.Height - button.Padding.Vertical - 8 >= button.Font.Height) return;
            TextRenderer.DrawText(e.Graphics, button.Text, button.Font, button.ClientRectangle, button.Enabled ? button.ForeColor : SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}

namespace Telerik.WinControls
{
    // The element tree of a Rad control; the root element's sizes and padding go to the control itself.
    public class RadElement
    {
        readonly Control owner;
        Padding padding; Size minSize, maxSize;
        public RadElement() { }
        internal RadElement(Control owner) { this.owner = owner; }
        public Padding Padding { get => padding; set { padding = value; if (owner != null) owner.Padding = value; } }
        public Size MinSize { get => minSize; set { minSize = value; if (owner != null) owner.MinimumSize = value; } }
        public Size MaxSize { get => maxSize; set { maxSize = value; if (owner != null) owner.MaximumSize = value; } }
        public bool Enabled { get; set; } = true;
    }

    public class RadItem
    {
        public string Text { get; set; }
        public object Tag { get; set; }
        public event EventHandler Click;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }
}

namespace Telerik.WinControls.Data
{
    public class GroupDescriptor
    {
        public GroupDescriptor(string expression) { Expression = expression; }
        public string Expression { get; set; }
    }

    public class SortDescriptor
    {
        public SortDescriptor(string propertyName, ListSortDirection direction) { PropertyName = propertyName; Direction = direction; }
        public string PropertyName { get; set; }
        public ListSortDirection Direction { get; set; }
    }

    public enum FilterOperator
    {
        None, IsLike, IsNotLike, IsLessThan, IsLessThanOrEqualTo, IsEqualTo, IsNotEqualTo, IsGreaterThanOrEqualTo,
        IsGreaterThan, StartsWith, EndsWith, Contains, NotContains, IsNull, IsNotNull
    }

    public class FilterDescriptor
    {
        internal Action Changed;
        string propertyName; FilterOperator op; object value;
        public string PropertyName { get => propertyName; set { propertyName = value; Changed?.Invoke(); } }
        public FilterOperator Operator { get => op; set { op = value; Changed?.Invoke(); } }
        public object Value { get => value; set { this.value = value; Changed?.Invoke(); } }
    }

    // The grid's group, sort and filter lists; every change re-applies them to the grid.
    public class DescriptorCollection<T> : Collection<T>
    {
        readonly Action changed;
        internal DescriptorCollection(Action changed) { this.changed = changed; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); changed(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); changed(); }
        protected override void ClearItems() { base.ClearItems(); changed(); }
    }
}

namespace Telerik.WinControls.UI
{
    public class RadButton : Button, ISupportInitialize
    {
        public RadButton() { RootElement = new RadElement(this); }
        public RadElement RootElement { get; }
        public void BeginInit() { }
        public void EndInit() { }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); StandIn.ButtonCaption.Paint(this, e); }
    }

    public class RadTextBox : TextBox, ISupportInitialize
    {
        public RadTextBox() { RootElement = new RadElement(this); }
        public RadElement RootElement { get; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class RadPanel : Panel, ISupportInitialize
    {
        public RadPanel() { RootElement = new RadElement(this); }
        public RadElement RootElement { get; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    // Text starting with <html> is drawn without its markup; Text reads back what was set.
    public class RadLabel : Label, ISupportInitialize
    {
        string plain;
        public RadLabel() { RootElement = new RadElement(this); AutoSize = true; }
        public RadElement RootElement { get; }
        protected override void OnTextChanged(EventArgs e)
        {
            var t = Text;
            // Only the tags are removed here, so formatting markup such as bold or colour tags has
            // no visible effect; Telerik's label renders its HTML-like text with that formatting.
            plain = t != null && t.TrimStart().StartsWith("<html>", StringComparison.OrdinalIgnoreCase) ? StandIn.HtmlText.ToPlain(t) : null;
            base.OnTextChanged(e);
        }
        public override Size GetPreferredSize(Size proposed)
        {
            if (plain == null) return base.GetPreferredSize(proposed);
            int w = MaximumSize.Width > 0 ? MaximumSize.Width - Padding.Horizontal : int.MaxValue;
            return TextRenderer.MeasureText(plain, Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak) + Padding.Size;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (plain == null) { base.OnPaint(e); return; }
            var r = new Rectangle(Padding.Left, Padding.Top, ClientSize.Width - Padding.Horizontal, ClientSize.Height - Padding.Vertical);
            TextRenderer.DrawText(e.Graphics, plain, Font, r, Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.WordBreak);
        }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class RadListDataItemCollection
    {
        readonly ComboBox owner;
        internal RadListDataItemCollection(ComboBox owner) { this.owner = owner; }
        public void AddRange(IEnumerable<string> items) => owner.Items.AddRange(items.Cast<object>().ToArray());
    }

    public class RadDropDownList : ComboBox, ISupportInitialize
    {
        public RadDropDownList() { RootElement = new RadElement(this); Items = new RadListDataItemCollection(this); }
        public RadElement RootElement { get; }
        public new RadListDataItemCollection Items { get; }
        /// <summary>
        /// Only stored in this stub, and no image is ever drawn in the editor area.
        /// </summary>
        public bool ShowImageInEditorArea { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>
    /// This stub's args carry no state, unlike Telerik's StateChangedEventArgs, which report the
    /// new ToggleState to the handler.
    /// </summary>
    public class StateChangedEventArgs : EventArgs { }
    public delegate void StateChangedEventHandler(object sender, StateChangedEventArgs args);

    public class RadCheckBox : CheckBox, ISupportInitialize
    {
        public RadCheckBox() { RootElement = new RadElement(this); }
        public RadElement RootElement { get; }
        public event StateChangedEventHandler ToggleStateChanged;
        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            ToggleStateChanged?.Invoke(this, new StateChangedEventArgs());
        }
        public void BeginInit() { }
        public void EndInit() { }
    }

    // A Panel whose children go into PanelContainer, which scrolls.
    public class RadScrollablePanel : Panel, ISupportInitialize
    {
        public RadScrollablePanel()
        {
            RootElement = new RadElement(this);
            PanelContainer = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
            Controls.Add(PanelContainer);
        }
        public RadElement RootElement { get; }
        public Panel PanelContainer { get; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class RadMenuItem : RadItem
    {
        public RadMenuItem() { }
        public RadMenuItem(string text) { Text = text; }
    }

    public class RadMenuSeparatorItem : RadItem { }

    public class RadItemCollection : Collection<RadItem>
    {
        public void AddRange(params RadItem[] items) { foreach (var i in items) Add(i); }

        internal void Fill(ContextMenuStrip strip)
        {
            strip.Items.Clear();
            foreach (var item in this)
            {
                var it = item;
                strip.Items.Add(it is RadMenuSeparatorItem ? (ToolStripItem)new ToolStripSeparator()
                    : new ToolStripMenuItem(it.Text, null, (s, e) => it.PerformClick()));
            }
        }
    }

    public class RadDropDownMenu
    {
        public RadItemCollection Items { get; } = new RadItemCollection();
    }

    // A button that drops its Items down as a menu when clicked.
    public class RadDropDownButton : Button, ISupportInitialize
    {
        readonly ContextMenuStrip strip = new ContextMenuStrip();
        public RadDropDownButton() { RootElement = new RadElement(this); }
        public RadElement RootElement { get; }
        public RadItemCollection Items { get; } = new RadItemCollection();
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Items.Fill(strip);
            if (strip.Items.Count > 0) strip.Show(this, new Point(0, Height));
        }
        public void BeginInit() { }
        public void EndInit() { }
    }

    // A borderless form with a painted one-pixel border.
    public class ShapedForm : Form
    {
        Color borderColor = SystemColors.ActiveBorder;
        public ShapedForm() { FormBorderStyle = FormBorderStyle.None; }
        public Color BorderColor { get => borderColor; set { borderColor = value; Invalidate(); } }
        /// <summary>
        /// Only stored in this stub, so no theme is applied; Telerik controls restyle themselves
        /// with the named theme.
        /// </summary>
        public string ThemeName { get; set; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(borderColor))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
