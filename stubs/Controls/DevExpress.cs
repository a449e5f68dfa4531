// Stand-in for DevExpress WinForms (XtraEditors, XtraTab, LookAndFeel, Utils; not available here): each editor is
// its Windows Forms twin, with a Properties object holding the sub-settings the add-in sets. Skins are names only.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { Default, True, False }
    public enum FormatType { None, Custom }

    public class KeyShortcut
    {
        public KeyShortcut(Keys key) { Key = key; }
        public Keys Key { get; }
    }

    public class AppearanceOptions
    {
        /// <summary>
        /// Options.UseFont and UseBackColor are neither set nor read here, so a Font or BackColor
        /// given is always applied to the owning control; in DevExpress, setting Font or BackColor
        /// turns on the matching Use flag, and a control ignores an appearance value whose flag is
        /// off.
        /// </summary>
        public bool UseFont { get; set; }
        public bool UseBackColor { get; set; }
    }

    // Font and BackColor given here are applied to the control the appearance belongs to.
    public class AppearanceObject
    {
        readonly Control owner;
        Font font; Color backColor;
        public AppearanceObject() { }
        internal AppearanceObject(Control owner) { this.owner = owner; }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public Font Font { get => font ?? owner?.Font; set { font = value; if (owner != null) owner.Font = value; } }
        public Color BackColor { get => backColor; set { backColor = value; if (owner != null) owner.BackColor = value; } }
    }

    public class SerializableAppearanceObject : AppearanceObject { }

    public class FormatInfo
    {
        readonly Action changed;
        FormatType type; string format;
        internal FormatInfo(Action changed) { this.changed = changed; }
        public FormatType FormatType { get => type; set { type = value; changed(); } }
        public string FormatString { get => format; set { format = value; changed(); } }
    }
}

namespace DevExpress.LookAndFeel
{
    public class UserLookAndFeel
    {
        /// <summary>
        /// SkinName and UseWindowsXPTheme are only stored and nothing is redrawn, whereas
        /// DevExpress paints the control with the named skin.
        /// </summary>
        public string SkinName { get; set; }
        public bool UseWindowsXPTheme { get; set; }
    }

    public class DefaultLookAndFeel : Component
    {
        public DefaultLookAndFeel(IContainer container) { container.Add(this); }
        /// <summary>
        /// This look-and-feel is never handed to any control here; in DevExpress the
        /// DefaultLookAndFeel component sets the skin for every control that keeps its default
        /// look-and-feel.
        /// </summary>
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { Default, NoBorder }
    public enum ButtonPredefines { Combo, Plus }
    public enum TextEditStyles { Standard, DisableTextEditor }

    public class EditorButton
    {
        public EditorButton() { }
        public EditorButton(ButtonPredefines kind) { Kind = kind; }
        public EditorButton(ButtonPredefines kind, string caption, int width, bool enabled, bool visible, bool isLeft,
            ImageLocation imageLocation, Image image, KeyShortcut shortcut, AppearanceObject appearance, string toolTip,
            object tag, object superTip, bool enableImageTransparency)
        {
            // Width, isLeft, image, imageLocation, shortcut, appearance, superTip and
            // enableImageTransparency are dropped here; DevExpress keeps them on the button and
            // uses them when placing, drawing and pressing it.
            Kind = kind; Caption = caption; Enabled = enabled; Visible = visible; ToolTip = toolTip; Tag = tag;
        }
        /// <summary>
        /// Changing a button's properties after it is added to Buttons changes nothing on screen,
        /// because Show copies them once into a Windows Forms button, and a button added while
        /// hidden never appears; DevExpress updates the editor whenever a button changes.
        /// </summary>
        public ButtonPredefines Kind { get; set; }
        public string Caption { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
        public object Tag { get; set; }
    }

    public class EditorButtonCollection : Collection<EditorButton>
    {
        readonly Action<EditorButton> added;
        internal EditorButtonCollection(Action<EditorButton> added) { this.added = added; }
        public void AddRange(EditorButton[] buttons) { foreach (var b in buttons) Add(b); }
        protected override void InsertItem(int index, EditorButton item) { base.InsertItem(index, item); added(item); }
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button) { Button = button; }
        public EditorButton Button { get; }
    }
    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

    // The combo's own item list.
    public class ComboBoxItemCollection : IEnumerable
    {
        readonly ComboBox owner;
        internal ComboBoxItemCollection(ComboBox owner) { this.owner = owner; }
        public int Add(object item) => owner.Items.Add(item);
        public void Insert(int index, object item) => owner.Items.Insert(index, item);
        public void AddRange(object[] items) => owner.Items.AddRange(items);
        public IEnumerator GetEnumerator() => owner.Items.GetEnumerator();
    }

    public class CheckedListBoxItem
    {
        internal CheckedListBox Owner;
        internal CheckState State;
        public string Description { get; set; }
        public CheckState CheckState
        {
            get => State;
            set { State = value; var i = Owner?.Items.IndexOf(this) ?? -1; if (i >= 0) Owner.SetItemCheckState(i, value); }
        }
        public override string ToString() => Description;
    }

    public class CheckedListBoxItemCollection : IEnumerable
    {
        readonly CheckedListBox owner;
        internal CheckedListBoxItemCollection(CheckedListBox owner) { this.owner = owner; }
        public void Add(CheckedListBoxItem item) { item.Owner = owner; owner.Items.Add(item, item.State); }
        public IEnumerator GetEnumerator() => owner.Items.GetEnumerator();
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem : ISupportInitialize
    {
        internal readonly Control Owner;
        internal RepositoryItem(Control owner) { Owner = owner; Appearance = new AppearanceObject(owner); }
        public AppearanceObject Appearance { get; }
        /// <summary>
        /// BeginInit and EndInit do nothing in this stub; DevExpress uses the pair to hold back
        /// updates to the editor until initialisation ends.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        internal RepositoryItemTextEdit(TextBox owner) : base(owner) { }
        public bool ReadOnly { get => ((TextBox)Owner).ReadOnly; set => ((TextBox)Owner).ReadOnly = value; }
    }

    // Buttons other than the drop-down arrow show as small buttons at the editor's right end and raise ButtonClick.
    public class RepositoryItemButtonEdit : RepositoryItem
    {
        internal RepositoryItemButtonEdit(Control owner) : base(owner) { Buttons = new EditorButtonCollection(Show); }
        public EditorButtonCollection Buttons { get; }
        public event ButtonPressedEventHandler ButtonClick;

        internal void Raise(EditorButton b)
        {
            var e = new ButtonPressedEventArgs(b);
            ButtonClick?.Invoke(Owner, e);
            (Owner as ComboBoxEdit)?.RaiseButtonClick(e);
        }

        void Show(EditorButton b)
        {
            if (b.Kind == ButtonPredefines.Combo || !b.Visible) return;
            int shown = Owner.Controls.OfType<Button>().Count(), w = 18;
            var button = new Button
            {
                Text = string.IsNullOrEmpty(b.Caption) ? "+" : b.Caption, Enabled = b.Enabled, Size = new Size(w, Owner.Height - 2),
                Location = new Point(Owner.Width - SystemInformation.VerticalScrollBarWidth - 2 - w * (shown + 1), 1),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, TabStop = false
            };
            button.FlatAppearance.BorderSize = 0;
            if (!string.IsNullOrEmpty(b.ToolTip)) new ToolTip().SetToolTip(button, b.ToolTip);
            button.Click += (s, e) => Raise(b);
            Owner.Controls.Add(button);
        }
    }

    public class RepositoryItemComboBox : RepositoryItemButtonEdit
    {
        TextEditStyles style;
        internal RepositoryItemComboBox(ComboBox owner) : base(owner) { Items = new ComboBoxItemCollection(owner); }
        public ComboBoxItemCollection Items { get; }
        /// <summary>
        /// Stored only; in DevExpress this setting decides whether the user can clear the editor's
        /// value to null from the keyboard.
        /// </summary>
        public DefaultBoolean AllowNullInput { get; set; }
        public TextEditStyles TextEditStyle
        {
            get => style;
            set { style = value; ((ComboBox)Owner).DropDownStyle = value == TextEditStyles.DisableTextEditor ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown; }
        }
    }

    public class RepositoryItemSpinEdit : RepositoryItemButtonEdit
    {
        internal RepositoryItemSpinEdit(Control owner, Action formatChanged) : base(owner) { DisplayFormat = new FormatInfo(formatChanged); }
        public FormatInfo DisplayFormat { get; }
    }

    // Caption is the check box's text; with AllowHtmlDraw it is shown without markup and reads back as set.
    public class RepositoryItemCheckEdit : RepositoryItem
    {
        string caption; DefaultBoolean html;
        internal RepositoryItemCheckEdit(CheckBox owner) : base(owner) { }
        public DefaultBoolean AllowHtmlDraw { get => html; set { html = value; Caption = caption; } }
        public string Caption
        {
            get => caption;
            set { caption = value; if (value != null) Owner.Text = html == DefaultBoolean.True ? StandIn.HtmlText.ToPlain(value) : value; }
        }
    }

    public class RepositoryItemCheckedComboBoxEdit : RepositoryItem
    {
        internal RepositoryItemCheckedComboBoxEdit(CheckedListBox owner) : base(owner) { Items = new CheckedListBoxItemCollection(owner); }
        public CheckedListBoxItemCollection Items { get; }
    }
}

namespace DevExpress.XtraEditors
{
    public enum LabelAutoSizeMode { None, Horizontal, Vertical }
    public enum ImageLocation { MiddleCenter }

    public class XtraUserControl : UserControl
    {
        public XtraUserControl() { Appearance = new AppearanceObject(this); }
        public AppearanceObject Appearance { get; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
    }

    public class XtraForm : Form
    {
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
    }

    // Horizontal grows the label to its text; Vertical keeps the width and wraps, growing in height.
    public class LabelControl : Label
    {
        LabelAutoSizeMode mode;
        public LabelControl() { Appearance = new AppearanceObject(this); AutoSizeMode = LabelAutoSizeMode.Horizontal; }
        public AppearanceObject Appearance { get; }
        public LabelAutoSizeMode AutoSizeMode
        {
            get => mode;
            set { mode = value; AutoSize = value == LabelAutoSizeMode.Horizontal; FitHeight(); }
        }
        void FitHeight()
        {
            if (mode != LabelAutoSizeMode.Vertical) return;
            int h = TextRenderer.MeasureText(Text, Font, new Size(Math.Max(1, Width - Padding.Horizontal), int.MaxValue), TextFormatFlags.WordBreak).Height + Padding.Vertical;
            if (h != Height) Height = h;
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitHeight(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitHeight(); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); FitHeight(); }
    }

    public class PanelControl : Panel, ISupportInitialize
    {
        BorderStyles border;
        public PanelControl() { Appearance = new AppearanceObject(this); base.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle; }
        public AppearanceObject Appearance { get; }
        public new BorderStyles BorderStyle
        {
            get => border;
            set { border = value; base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle; }
        }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class GroupControl : GroupBox, ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class XtraScrollableControl : Panel
    {
        public XtraScrollableControl() { AutoScroll = true; }
    }

    public class SimpleButton : Button
    {
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); StandIn.ButtonCaption.Paint(this, e); }
    }

    public class TextEdit : TextBox
    {
        public TextEdit() { Properties = new RepositoryItemTextEdit(this); }
        public RepositoryItemTextEdit Properties { get; }
    }

    public class MemoEdit : TextEdit
    {
        public MemoEdit() { Multiline = true; AcceptsReturn = true; ScrollBars = ScrollBars.Vertical; }
    }

    public class CheckEdit : CheckBox
    {
        ToolTip tip; string toolTip;
        public CheckEdit() { Properties = new RepositoryItemCheckEdit(this); }
        public RepositoryItemCheckEdit Properties { get; }
        public string ToolTip
        {
            get => toolTip;
            set { toolTip = value; (tip ?? (tip = new ToolTip())).SetToolTip(this, value); }
        }
    }

    public class ComboBoxEdit : ComboBox
    {
        public ComboBoxEdit() { Properties = new RepositoryItemComboBox(this); }
        public RepositoryItemComboBox Properties { get; }
        public event ButtonPressedEventHandler ButtonClick;
        internal void RaiseButtonClick(ButtonPressedEventArgs e) => ButtonClick?.Invoke(this, e);
        public bool IsPopupOpen => DroppedDown;
        public void ShowPopup() => DroppedDown = true;
        public void ClosePopup() => DroppedDown = false;
    }

    // Shown as a list of check boxes; EditValueChanged is raised whenever an item's check changes.
    public class CheckedComboBoxEdit : CheckedListBox
    {
        public CheckedComboBoxEdit() { Properties = new RepositoryItemCheckedComboBoxEdit(this); CheckOnClick = true; IntegralHeight = false; }
        public RepositoryItemCheckedComboBoxEdit Properties { get; }
        public event EventHandler EditValueChanged;
        protected override void OnItemCheck(ItemCheckEventArgs e)
        {
            if (Items[e.Index] is CheckedListBoxItem item) item.State = e.NewValue;
            base.OnItemCheck(e);
            EditValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // EditValue is the number; a Custom display format shows the number inside its text ("{0} days old").
    public class SpinEdit : NumericUpDown
    {
        public SpinEdit()
        {
            Minimum = int.MinValue; Maximum = int.MaxValue;
            Properties = new RepositoryItemSpinEdit(this, UpdateEditText);
        }
        public RepositoryItemSpinEdit Properties { get; }
        public object EditValue { get => Value; set => Value = Convert.ToDecimal(value); }
        bool Custom => Properties?.DisplayFormat.FormatType == FormatType.Custom && !string.IsNullOrEmpty(Properties.DisplayFormat.FormatString);
        protected override void UpdateEditText()
        {
            if (!Custom) { base.UpdateEditText(); return; }
            ChangingText = true;
            Text = string.Format(Properties.DisplayFormat.FormatString, Value);
        }
        protected override void ValidateEditText()
        {
            if (Custom) { var m = Regex.Match(Text, @"-?\d+([.,]\d+)?"); ChangingText = true; Text = m.Success ? m.Value : Value.ToString(); }
            base.ValidateEditText();
        }
    }

    // SortOrder sorts the shown items, also when they come from a DataSource (ListBox cannot sort those itself).
    public class ListBoxControl : ListBox, ISupportInitialize
    {
        SortOrder order;
        public SortOrder SortOrder { get => order; set { order = value; if (base.DataSource == null) Sorted = value != SortOrder.None; } }
        public new object DataSource
        {
            get => base.DataSource;
            set
            {
                var items = (value as IEnumerable)?.Cast<object>();
                if (items != null && order != SortOrder.None)
                    value = (order == SortOrder.Ascending ? items.OrderBy(GetItemText) : items.OrderByDescending(GetItemText)).ToList();
                if (value != null) Sorted = false;
                base.DataSource = value;
            }
        }
        public void BeginInit() { }
        public void EndInit() { }
    }
}

namespace DevExpress.XtraTab
{
    public enum TabHeaderLocation { Top }
    public enum TabOrientation { Horizontal }

    public class XtraTabPage : TabPage { }

    public class XtraTabControl : TabControl, ISupportInitialize
    {
        XtraTabPage selected;
        public TabHeaderLocation HeaderLocation { get; set; }
        public TabOrientation HeaderOrientation { get; set; }
        public XtraTabPage SelectedTabPage
        {
            get => SelectedTab as XtraTabPage;
            set { selected = value; if (TabPages.Contains(value)) SelectedTab = value; }
        }
        public void BeginInit() { }
        public void EndInit() { if (selected != null && TabPages.Contains(selected)) SelectedTab = selected; }
    }
}
