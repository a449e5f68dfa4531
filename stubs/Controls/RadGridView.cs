// Stand-in for Telerik's RadGridView (not available here): a UserControl over a DataGridView, with its own columns,
// group/sort/filter descriptors applied to the bound list, and Telerik-shaped events. Row indexes in events are
// positions in the bound data source. Grouping is shown as leading sort keys.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Telerik.WinControls.Data;

namespace Telerik.WinControls.UI
{
    public enum PinnedColumnPosition { None, Left, Right }
    public enum BestFitColumnMode { None, DisplayedCells, DisplayedDataCells }

    public interface IInputEditor
    {
        object Value { get; set; }
    }

    public class GridViewColumn
    {
        internal readonly DataGridViewColumn Inner;
        string name;
        internal GridViewColumn(DataGridViewColumn inner) { Inner = inner; }
        public string Name
        {
            get => Inner != null ? Inner.Name : name;
            set { if (Inner != null) Inner.Name = value; else name = value; }
        }
    }

    public class GridViewRowHeaderColumn : GridViewColumn
    {
        public GridViewRowHeaderColumn() : base(null) { }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        internal RadGridView Owner;
        PinnedColumnPosition pin;
        FilterDescriptor filter;
        protected GridViewDataColumn(DataGridViewColumn inner) : base(inner) { inner.SortMode = DataGridViewColumnSortMode.Programmatic; }
        public string HeaderText { get => Inner.HeaderText; set => Inner.HeaderText = value; }
        public string FieldName { get => Inner.DataPropertyName; set => Inner.DataPropertyName = value; }
        public bool IsVisible { get => Inner.Visible; set => Inner.Visible = value; }
        public int Width { get => Inner.Width; set => Inner.Width = Math.Max(value, Inner.MinimumWidth); }
        public bool ReadOnly { get => Inner.ReadOnly; set => Inner.ReadOnly = value; }
        /// <summary>
        /// Right pins the same as Left here, because a frozen DataGridView column stays at the left
        /// together with every column before it; Telerik keeps a right-pinned column at the grid's
        /// right edge.
        /// </summary>
        public PinnedColumnPosition PinPosition { get => pin; set { pin = value; Inner.Frozen = value != PinnedColumnPosition.None; } }
        public bool IsPinned { get => pin != PinnedColumnPosition.None; set => PinPosition = value ? PinnedColumnPosition.Left : PinnedColumnPosition.None; }
        public bool AllowFiltering { get; set; } = true;
        public Type DataType { get; set; }
        public TypeConverter DataTypeConverter { get; set; }
        public string FormatString { get; set; }
        public BestFitColumnMode AutoSizeMode { get; set; }

        // Setting a column's filter puts it into the grid's FilterDescriptors under the column's name.
        public FilterDescriptor FilterDescriptor
        {
            get => filter;
            set
            {
                if (filter != null) Owner?.FilterDescriptors.Remove(filter);
                filter = value;
                if (value == null) return;
                value.PropertyName = Name;
                if (Owner != null && !Owner.FilterDescriptors.Contains(value)) Owner.FilterDescriptors.Add(value);
            }
        }

        public void BestFit()
        {
            if (Inner.DataGridView != null && Inner.Index >= 0)
                Inner.DataGridView.AutoResizeColumn(Inner.Index, AutoSizeMode == BestFitColumnMode.DisplayedDataCells
                    ? DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader : DataGridViewAutoSizeColumnMode.DisplayedCells);
        }

        /// <summary>
        /// Returns null here, and this grid never asks a column for an editor because the
        /// DataGridView edits cells itself; Telerik's columns return the editor the grid uses for
        /// their cells.
        /// </summary>
        public virtual IInputEditor GetDefaultEditor() => null;
        public virtual Type GetDefaultEditorType() => null;

        internal virtual string FormatValue(object value)
        {
            if (DataTypeConverter != null && DataTypeConverter.CanConvertTo(typeof(string))) return DataTypeConverter.ConvertToString(value);
            if (!string.IsNullOrEmpty(FormatString))
                return FormatString.Contains("{0") ? string.Format(FormatString, value) : string.Format("{0:" + FormatString + "}", value);
            return null;
        }

        internal virtual object ParseText(string text)
        {
            if (DataTypeConverter != null && DataTypeConverter.CanConvertFrom(typeof(string))) return DataTypeConverter.ConvertFromString(text);
            if (DataType == typeof(decimal) || DataType == typeof(double) || DataType == typeof(int) || DataType == typeof(long))
            {
                var m = Regex.Match(text ?? "", @"[-+]?\d[\d.,]*|[-+]?[.,]\d+");
                if (!m.Success) return DBNull.Value;
                return Convert.ChangeType(decimal.Parse(m.Value, CultureInfo.CurrentCulture), DataType, CultureInfo.CurrentCulture);
            }
            return null;
        }
    }

    public class GridViewTextBoxColumn : GridViewDataColumn
    {
        public GridViewTextBoxColumn() : base(new DataGridViewTextBoxColumn()) { }
    }

    public class GridViewDecimalColumn : GridViewDataColumn
    {
        /// <summary>
        /// Edited as a plain text box here, whereas Telerik edits decimal cells with a spin editor;
        /// typed text becomes a number through ParseText only when DataType is set to a numeric
        /// type.
        /// </summary>
        public GridViewDecimalColumn() : base(new DataGridViewTextBoxColumn()) { }
    }

    public class GridViewCheckBoxColumn : GridViewDataColumn
    {
        public GridViewCheckBoxColumn() : base(new DataGridViewCheckBoxColumn()) { }
    }

    // Edited as text; the DataSource items are offered as completions.
    public class GridViewComboBoxColumn : GridViewDataColumn
    {
        public GridViewComboBoxColumn() : base(new DataGridViewTextBoxColumn()) { }
        public object DataSource { get; set; }
    }

    public class GridViewDateTimeColumn : GridViewDataColumn
    {
        /// <summary>
        /// Edited as a text box here, formatted and parsed with Pattern; Telerik edits date-time
        /// cells with a date picker editor.
        /// </summary>
        public GridViewDateTimeColumn() : base(new DataGridViewTextBoxColumn()) { }
        public DateTimePickerFormat Format { get; set; } = DateTimePickerFormat.Long;
        public string CustomFormat { get; set; }
        string Pattern => Format == DateTimePickerFormat.Custom ? CustomFormat : Format == DateTimePickerFormat.Short ? "d" : Format == DateTimePickerFormat.Time ? "T" : "D";
        internal override string FormatValue(object value) => value is DateTime d ? d.ToString(Pattern) : base.FormatValue(value);
        internal override object ParseText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return DBNull.Value;
            return DateTime.TryParseExact(text, Pattern, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d) ? d : DateTime.Parse(text);
        }
    }

    public class GridViewColumnCollection : Collection<GridViewDataColumn>
    {
        readonly RadGridView owner;
        internal GridViewColumnCollection(RadGridView owner) { this.owner = owner; }
        public GridViewDataColumn this[string name] => this.FirstOrDefault(c => c.Name == name);
        internal GridViewDataColumn Find(DataGridViewColumn inner) => this.FirstOrDefault(c => c.Inner == inner);

        protected override void InsertItem(int index, GridViewDataColumn item)
        {
            base.InsertItem(index, item);
            item.Owner = owner;
            owner.Grid.Columns.Insert(index, item.Inner);
        }
        protected override void RemoveItem(int index)
        {
            this[index].Owner = null;
            owner.Grid.Columns.Remove(this[index].Inner);
            base.RemoveItem(index);
        }
        protected override void ClearItems()
        {
            foreach (var c in this) c.Owner = null;
            owner.Grid.Columns.Clear();
            base.ClearItems();
        }
        protected override void SetItem(int index, GridViewDataColumn item) { RemoveItem(index); InsertItem(index, item); }
    }

    public class GridViewRowInfo
    {
        internal GridViewRowInfo(object item) { DataBoundItem = item; }
        public object DataBoundItem { get; }
    }

    public class GridViewDataRowInfo : GridViewRowInfo
    {
        internal GridViewDataRowInfo(object item) : base(item) { }
    }

    public class GridViewRowCollection
    {
        readonly RadGridView owner;
        internal GridViewRowCollection(RadGridView owner) { this.owner = owner; }
        /// <summary>
        /// Gives the item's position in the bound data source, which does not follow the grid's
        /// sorting or filtering; Telerik gives the row's position in its Rows collection.
        /// </summary>
        public int IndexOf(GridViewRowInfo row) => row == null ? -1 : owner.SourceIndex(row.DataBoundItem);
    }

    // Cell and editor elements, for subclasses that customise them; the DataGridView draws and edits the cells.
    public class GridRowElement : RadElement { }

    public class GridCellElement : RadElement
    {
        public GridCellElement(GridViewColumn column, GridRowElement row) { ColumnInfo = column; }
        public GridViewColumn ColumnInfo { get; private set; }
        public virtual object Value { get; set; }
        /// <summary>
        /// Never called by this grid, which makes a new element for each formatting call instead;
        /// Telerik calls Attach when it binds a cell element to a column.
        /// </summary>
        public virtual void Attach(GridViewColumn data, object context) { ColumnInfo = data; }
    }

    public class GridDataCellElement : GridCellElement
    {
        public GridDataCellElement(GridViewColumn column, GridRowElement row) : base(column, row) { }
    }

    public class GridFilterCellElement : GridCellElement
    {
        public GridFilterCellElement(GridViewDataColumn column, GridRowElement row) : base(column, row) { }
    }

    public enum RadDropDownStyle { DropDown, DropDownList }
    public enum SizingMode { None, RightBottom, UpDown, UpDownAndRightBottom }

    public class RadDropDownListEditorElement : RadElement
    {
        public string Text { get; set; }
        public AutoCompleteMode AutoCompleteMode { get; set; }
    }

    public class RadDateTimeEditorElement : RadElement, IInputEditor
    {
        public object Value { get; set; }
    }

    public class RadDropDownListEditor : IInputEditor
    {
        public RadElement EditorElement { get; } = new RadDropDownListEditorElement();
        public RadElement OwnerElement { get; private set; }
        public RadDropDownStyle DropDownStyle { get; set; }
        public SizingMode DropDownSizingMode { get; set; }
        public virtual object Value { get; set; }
        public virtual void Initialize(object owner, object value) { OwnerElement = owner as RadElement; Value = value; }
        public virtual void BeginEdit() { }
        public virtual bool EndEdit() => true;
    }

    public class GridViewCellEventArgs : EventArgs
    {
        public GridViewCellEventArgs(GridViewColumn column, int rowIndex) { Column = column; RowIndex = rowIndex; }
        public GridViewColumn Column { get; }
        public int RowIndex { get; }
    }
    public delegate void GridViewCellEventHandler(object sender, GridViewCellEventArgs e);

    public class RowValidatedEventArgs : EventArgs
    {
        public RowValidatedEventArgs(GridViewRowInfo row) { Row = row; }
        public GridViewRowInfo Row { get; }
    }
    public delegate void RowValidatedEventHandler(object sender, RowValidatedEventArgs e);

    public class ContextMenuOpeningEventArgs : CancelEventArgs
    {
        public ContextMenuOpeningEventArgs(object provider, RadDropDownMenu menu) { ContextMenuProvider = provider; ContextMenu = menu; }
        public object ContextMenuProvider { get; }
        public RadDropDownMenu ContextMenu { get; }
    }
    public delegate void ContextMenuOpeningEventHandler(object sender, ContextMenuOpeningEventArgs e);

    public class GridViewCollectionChangedEventArgs : EventArgs { }
    public delegate void GridViewCollectionChangedEventHandler(object sender, GridViewCollectionChangedEventArgs e);

    // Raised for each data cell the grid formats; a CellType set here is created over the column and its Value
    // setter decides the text shown.
    public class GridViewCreateCellEventArgs : EventArgs
    {
        public GridViewCreateCellEventArgs(GridViewColumn column) { Column = column; }
        public GridViewColumn Column { get; }
        public Type CellType { get; set; }
    }
    public delegate void GridViewCreateCellEventHandler(object sender, GridViewCreateCellEventArgs e);

    // Raised per bound row when filters are applied; Handled with Visible=false hides the row.
    public class GridViewCustomFilteringEventArgs : EventArgs
    {
        public GridViewCustomFilteringEventArgs(GridViewRowInfo row) { Row = row; Visible = true; }
        public GridViewRowInfo Row { get; }
        public bool Visible { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void GridViewCustomFilteringEventHandler(object sender, GridViewCustomFilteringEventArgs e);

    public class RadGridView : UserControl, ISupportInitialize
    {
        internal readonly DataGridView Grid = new DataGridView
        {
            Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToOrderColumns = true, BackgroundColor = SystemColors.Window
        };
        readonly BindingSource binding = new BindingSource();
        readonly GridViewRowHeaderColumn rowHeader = new GridViewRowHeaderColumn();
        readonly ContextMenuStrip menuStrip = new ContextMenuStrip();
        int updateLevel;
        bool rebinding;

        public RadGridView()
        {
            RootElement = new RadElement(this);
            Columns = new GridViewColumnCollection(this);
            Rows = new GridViewRowCollection(this);
            GroupDescriptors = new DescriptorCollection<GroupDescriptor>(() => { ApplyDescriptors(); GroupByChanged?.Invoke(this, new GridViewCollectionChangedEventArgs()); });
            SortDescriptors = new DescriptorCollection<SortDescriptor>(ApplyDescriptors);
            FilterDescriptors = new DescriptorCollection<FilterDescriptor>(ApplyDescriptors);
            Controls.Add(Grid);
            Grid.DataSource = binding;
            Grid.CellDoubleClick += (s, e) => CellDoubleClick?.Invoke(this, CellArgs(e.ColumnIndex, e.RowIndex));
            // Mono raises CellDoubleClick for data cells only; a row header's is raised here with the row-header column.
            Grid.MouseDoubleClick += (s, e) =>
            {
                var hit = Grid.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.RowHeader) CellDoubleClick?.Invoke(this, CellArgs(-1, hit.RowIndex));
            };
            Grid.CellValueChanged += (s, e) => { if (!rebinding && e.RowIndex >= 0 && e.ColumnIndex >= 0) CellValueChanged?.Invoke(this, CellArgs(e.ColumnIndex, e.RowIndex)); };
            Grid.CellEndEdit += (s, e) => CellEndEdit?.Invoke(this, CellArgs(e.ColumnIndex, e.RowIndex));
            Grid.RowValidated += (s, e) =>
            {
                if (rebinding || e.RowIndex < 0 || e.RowIndex >= Grid.Rows.Count) return;
                binding.EndEdit();
                RowValidated?.Invoke(this, new RowValidatedEventArgs(new GridViewDataRowInfo(Grid.Rows[e.RowIndex].DataBoundItem)));
            };
            Grid.CellFormatting += OnCellFormatting;
            Grid.CellParsing += (s, e) =>
            {
                var col = Columns.Find(Grid.Columns[e.ColumnIndex]);
                var v = col?.ParseText(e.Value as string);
                if (v != null) { e.Value = v; e.ParsingApplied = true; }
            };
            Grid.DataError += (s, e) => { e.ThrowException = false; if (e.RowIndex >= 0) Grid.Rows[e.RowIndex].ErrorText = e.Exception?.Message; };
            Grid.CellValidated += (s, e) => { if (e.RowIndex >= 0) Grid.Rows[e.RowIndex].ErrorText = ""; };
            Grid.EditingControlShowing += (s, e) =>
            {
                if (!(e.Control is TextBox tb)) return;
                var combo = Columns.Find(Grid.CurrentCell.OwningColumn) as GridViewComboBoxColumn;
                var src = new AutoCompleteStringCollection();
                if (combo?.DataSource is IEnumerable items) foreach (var i in items) src.Add(i + "");
                tb.AutoCompleteCustomSource = src;
                tb.AutoCompleteSource = AutoCompleteSource.CustomSource;
                tb.AutoCompleteMode = combo != null ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None;
            };
            Grid.ColumnHeaderMouseClick += OnHeaderClick;
            Grid.CellMouseClick += OnCellMouseClick;
            Grid.DataBindingComplete += (s, e) => ApplyCustomFiltering();
        }

        public RadElement RootElement { get; }
        public GridViewColumnCollection Columns { get; }
        public GridViewRowCollection Rows { get; }
        public DescriptorCollection<GroupDescriptor> GroupDescriptors { get; }
        public DescriptorCollection<SortDescriptor> SortDescriptors { get; }
        public DescriptorCollection<FilterDescriptor> FilterDescriptors { get; }

        public object DataSource
        {
            get => binding.DataSource;
            set
            {
                if (binding.DataSource is DataTable old) old.ColumnChanging -= OnColumnChanging;
                binding.DataSource = value;
                if (value is DataTable table) table.ColumnChanging += OnColumnChanging;
                ApplyDescriptors();
            }
        }

        // Mono's DataGridView raises no CellParsing and stores a cell's typed text as it is: the column's parser turns
        // it into the table column's type as the table raises ColumnChanging.
        void OnColumnChanging(object sender, DataColumnChangeEventArgs e)
        {
            if (!(e.ProposedValue is string text) || e.Column.DataType == typeof(string)) return;
            var v = Columns.FirstOrDefault(c => c.FieldName == e.Column.ColumnName)?.ParseText(text);
            if (v != null) e.ProposedValue = v;
        }

        /// <summary>
        /// A new row object is made on every read, so two reads of the same row never compare equal
        /// by reference; Telerik keeps one row info per row.
        /// </summary>
        public GridViewRowInfo CurrentRow => Grid.CurrentRow == null ? null : new GridViewDataRowInfo(Grid.CurrentRow.DataBoundItem);

        /// <summary>
        /// Yields an editor only while a date-time cell is in edit mode, and then a new element
        /// whose Value is parsed from the edit text and is never written back; Telerik returns the
        /// editor in use for any column type, and setting its Value changes the edited value.
        /// </summary>
        public IInputEditor ActiveEditor
        {
            get
            {
                if (!Grid.IsCurrentCellInEditMode || !(Columns.Find(Grid.CurrentCell.OwningColumn) is GridViewDateTimeColumn col)) return null;
                var v = col.ParseText(Grid.EditingControl?.Text);
                return new RadDateTimeEditorElement { Value = v == DBNull.Value ? null : v };
            }
        }

        public event GridViewCellEventHandler CellDoubleClick;
        public event GridViewCellEventHandler CellValueChanged;
        public event GridViewCellEventHandler CellEndEdit;
        public event RowValidatedEventHandler RowValidated;
        public event ContextMenuOpeningEventHandler ContextMenuOpening;
        public event GridViewCollectionChangedEventHandler GroupByChanged;
        public event GridViewCreateCellEventHandler CreateCell;
        public event GridViewCustomFilteringEventHandler CustomFiltering;

        // While updating, the DataGridView is unbound; EndUpdate binds it again and re-applies the descriptors.
        public void BeginUpdate()
        {
            if (updateLevel++ > 0) return;
            rebinding = true;
            binding.RaiseListChangedEvents = false;
            Grid.DataSource = null;
            rebinding = false;
        }

        public void EndUpdate()
        {
            if (updateLevel == 0 || --updateLevel > 0) return;
            rebinding = true;
            binding.RaiseListChangedEvents = true;
            binding.ResetBindings(true);
            Grid.DataSource = binding;
            rebinding = false;
            ApplyDescriptors();
        }

        public void CloseEditor() => Grid.EndEdit();

        /// <summary>
        /// BeginInit and EndInit do nothing in this stub; Telerik uses the pair to defer layout and
        /// data updates until initialisation ends.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }

        internal int SourceIndex(object item)
        {
            if (item is DataRowView drv) return drv.Row.Table.Rows.IndexOf(drv.Row);
            return item == null || binding.DataSource == null ? -1 : binding.List.IndexOf(item);
        }

        GridViewCellEventArgs CellArgs(int col, int row) =>
            new GridViewCellEventArgs(col < 0 ? rowHeader : (GridViewColumn)Columns.Find(Grid.Columns[col]),
                row < 0 ? -1 : Grid.Rows[row].DataBoundItem != null ? SourceIndex(Grid.Rows[row].DataBoundItem) : row);

        string Field(string name) => Columns[name]?.FieldName ?? name;

        bool Bound(string field) => binding.DataSource != null && binding.GetItemProperties(null).Find(field, false) != null;

        void ApplyDescriptors()
        {
            foreach (var f in FilterDescriptors) f.Changed = ApplyDescriptors;
            foreach (DataGridViewColumn c in Grid.Columns) c.HeaderCell.SortGlyphDirection = SortOrder.None;
            if (updateLevel > 0 || binding.DataSource == null) return;
            rebinding = true;
            var keys = GroupDescriptors.Select(g => Tuple.Create(Field(g.Expression), ListSortDirection.Ascending))
                .Concat(SortDescriptors.Select(s => Tuple.Create(Field(s.PropertyName), s.Direction)))
                .Where(k => Bound(k.Item1)).ToList();
            var props = binding.GetItemProperties(null);
            if (binding.List is IBindingListView view)
            {
                if (keys.Count == 0) { if (view.SupportsSorting) view.RemoveSort(); }
                else if (view.SupportsAdvancedSorting)
                    view.ApplySort(new ListSortDescriptionCollection(keys.Select(k => new ListSortDescription(props.Find(k.Item1, false), k.Item2)).ToArray()));
            }
            foreach (var s in SortDescriptors)
            {
                var col = Columns[s.PropertyName];
                if (col != null) col.Inner.HeaderCell.SortGlyphDirection = s.Direction == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            }
            if (binding.List is IBindingListView filtered && filtered.SupportsFiltering)
            {
                var expr = string.Join(" AND ", FilterDescriptors.Where(f => f.PropertyName != null && f.Operator != FilterOperator.None && Bound(Field(f.PropertyName)))
                    .Select(f => "(" + FilterExpression(Field(f.PropertyName), f.Operator, f.Value) + ")"));
                try { if (expr.Length == 0) filtered.RemoveFilter(); else filtered.Filter = expr; }
                catch (Exception) { filtered.RemoveFilter(); }
            }
            rebinding = false;
            ApplyCustomFiltering();
        }

        void ApplyCustomFiltering()
        {
            if (CustomFiltering == null) return;
            var cm = Grid.BindingContext?[binding] as CurrencyManager;
            cm?.SuspendBinding();
            foreach (DataGridViewRow row in Grid.Rows)
            {
                var args = new GridViewCustomFilteringEventArgs(new GridViewDataRowInfo(row.DataBoundItem));
                CustomFiltering(this, args);
                row.Visible = !args.Handled || args.Visible;
            }
            cm?.ResumeBinding();
        }

        static string Quote(string field) => "[" + field.Replace("\\", "\\\\").Replace("]", "\\]") + "]";

        static string Literal(object v)
        {
            switch (v)
            {
                case DateTime d: return "#" + d.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#";
                case bool b: return b ? "true" : "false";
                case IConvertible c when !(v is string) && !(v is char): return c.ToString(CultureInfo.InvariantCulture);
                default: return "'" + (v + "").Replace("'", "''") + "'";
            }
        }

        static string Like(object v) => Regex.Replace((v + "").Replace("'", "''"), @"[\*%\[\]]", "[$0]");

        static string FilterExpression(string field, FilterOperator op, object value)
        {
            string f = Quote(field), s = "CONVERT(" + f + ", 'System.String')";
            switch (op)
            {
                case FilterOperator.IsNull: return f + " IS NULL";
                case FilterOperator.IsNotNull: return f + " IS NOT NULL";
                case FilterOperator.IsEqualTo: return value == null ? f + " IS NULL" : f + " = " + Literal(value);
                case FilterOperator.IsNotEqualTo: return value == null ? f + " IS NOT NULL" : f + " <> " + Literal(value);
                case FilterOperator.IsLessThan: return f + " < " + Literal(value);
                case FilterOperator.IsLessThanOrEqualTo: return f + " <= " + Literal(value);
                case FilterOperator.IsGreaterThan: return f + " > " + Literal(value);
                case FilterOperator.IsGreaterThanOrEqualTo: return f + " >= " + Literal(value);
                case FilterOperator.StartsWith: return s + " LIKE '" + Like(value) + "*'";
                case FilterOperator.EndsWith: return s + " LIKE '*" + Like(value) + "'";
                case FilterOperator.Contains: return s + " LIKE '*" + Like(value) + "*'";
                case FilterOperator.NotContains: return "ISNULL(" + s + ", '') NOT LIKE '*" + Like(value) + "*'";
                case FilterOperator.IsLike: return s + " LIKE '" + (value + "").Replace("'", "''") + "'";
                default: return "ISNULL(" + s + ", '') NOT LIKE '" + (value + "").Replace("'", "''") + "'";
            }
        }

        void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var col = Columns.Find(Grid.Columns[e.ColumnIndex]);
            // Null and DBNull cells skip CreateCell here, and header and row-header cells never
            // raise it; Telerik raises CreateCell whenever it creates a cell element, whatever the
            // cell's value.
            if (col == null || e.Value == null || e.Value == DBNull.Value) return;
            var text = col.FormatValue(e.Value);
            if (CreateCell != null)
            {
                var args = new GridViewCreateCellEventArgs(col);
                CreateCell(this, args);
                if (args.CellType != null && typeof(GridCellElement).IsAssignableFrom(args.CellType))
                {
                    // The element is made for this one formatting call and then dropped, so any
                    // state kept in it is lost; Telerik keeps its cell elements and reuses them as
                    // rows scroll.
                    var cell = (GridCellElement)Activator.CreateInstance(args.CellType, col, new GridRowElement());
                    cell.Value = text ?? e.Value;
                    text = cell.Value + "";
                }
            }
            if (text != null && !(Grid.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn)) { e.Value = text; e.FormattingApplied = true; }
        }

        // Header: left click sorts by the column; right click offers sort, group, filter, pin and hide.
        void OnHeaderClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            var col = Columns.Find(Grid.Columns[e.ColumnIndex]);
            if (col == null) return;
            if (e.Button == MouseButtons.Left)
            {
                var cur = SortDescriptors.FirstOrDefault(s => s.PropertyName == col.Name);
                Sort(col, cur != null && cur.Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending);
                return;
            }
            // The header menu is built without raising ContextMenuOpening, so handlers can neither
            // change nor cancel it; Telerik raises that event for header cells too and passes them
            // its default header menu.
            if (e.Button != MouseButtons.Right) return;
            menuStrip.Items.Clear();
            menuStrip.Items.Add("Sort Ascending", null, (s, a) => Sort(col, ListSortDirection.Ascending));
            menuStrip.Items.Add("Sort Descending", null, (s, a) => Sort(col, ListSortDirection.Descending));
            menuStrip.Items.Add("Clear Sorting", null, (s, a) => SortDescriptors.Clear());
            menuStrip.Items.Add("Group by this column", null, (s, a) => GroupDescriptors.Add(new GroupDescriptor(col.Name)));
            menuStrip.Items.Add("Clear Grouping", null, (s, a) => GroupDescriptors.Clear());
            if (col.AllowFiltering)
                menuStrip.Items.Add("Filter...", null, (s, a) =>
                {
                    var text = Prompt("Show rows whose " + col.HeaderText + " contains:", col.FilterDescriptor?.Value as string);
                    if (text == null) return;
                    col.FilterDescriptor = null;
                    if (text.Length > 0) col.FilterDescriptor = new FilterDescriptor { Operator = FilterOperator.Contains, Value = text };
                });
            menuStrip.Items.Add("Clear Filter", null, (s, a) => col.FilterDescriptor = null);
            menuStrip.Items.Add(col.IsPinned ? "Unpin Column" : "Pin Column", null, (s, a) => col.IsPinned = !col.IsPinned);
            menuStrip.Items.Add("Hide Column", null, (s, a) => col.IsVisible = false);
            menuStrip.Items.Add("Show All Columns", null, (s, a) => { foreach (var c in Columns) c.IsVisible = true; });
            menuStrip.Show(Grid, Grid.PointToClient(Cursor.Position));
        }

        void Sort(GridViewDataColumn col, ListSortDirection dir)
        {
            SortDescriptors.Clear();
            SortDescriptors.Add(new SortDescriptor(col.Name, dir));
        }

        void OnCellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            Grid.CurrentCell = Grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            var menu = new RadDropDownMenu();
            var args = new ContextMenuOpeningEventArgs(new GridDataCellElement(Columns.Find(Grid.Columns[e.ColumnIndex]), new GridRowElement()), menu);
            ContextMenuOpening?.Invoke(this, args);
            menu.Items.Fill(menuStrip);
            if (!args.Cancel && menuStrip.Items.Count > 0) menuStrip.Show(Grid, Grid.PointToClient(Cursor.Position));
        }

        static string Prompt(string question, string value)
        {
            using (var f = new Form { Text = "Filter", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 90) })
            {
                var label = new Label { Text = question, Location = new Point(8, 8), AutoSize = true };
                var box = new TextBox { Text = value ?? "", Location = new Point(8, 28), Width = 304 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(156, 58) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(237, 58) };
                f.Controls.AddRange(new Control[] { label, box, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
