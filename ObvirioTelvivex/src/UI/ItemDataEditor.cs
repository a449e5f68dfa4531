using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms.Layout;
    using System.Xml.Serialization;

    using Obvirio.Telvivex.RemoteAccess.SP;
    using Obvirio.Telvivex.Schema.SP;
    using Obvirio.Telvivex.Util;

    using DevExpress.Utils;
    using DevExpress.XtraEditors;

    /// <summary>
    /// The item data editor.
    /// </summary>
    internal class ItemDataEditor : XtraUserControl
    {
        #region Fields

        /// <summary>
        /// The log.
        /// </summary>
        private readonly ILogger log = LogManager.Create(typeof(ItemDataEditor));

        /// <summary>
        /// The actions.
        /// </summary>
        private IList<IItemAction> Actions = new List<IItemAction>();

        /// <summary>
        /// The suppress changes.
        /// </summary>
        private bool suppressChanges = true;

        /// <summary>
        /// The editor rows.
        /// </summary>
        private IList<EditRow> EditorRows = new List<EditRow>();

        /// <summary>
        /// The layout engine.
        /// </summary>
        private LayoutEngine layoutEngine;

        /// <summary>
        /// The folder info.
        /// </summary>
        private StsFolderInfo FolderInfo;

        /// <summary>
        /// The prev width.
        /// </summary>
        private int prevWidth;

        /// <summary>
        /// The label width.
        /// </summary>
        private int LabelWidth;

        /// <summary>
        /// The absolute min label width.
        /// </summary>
        private int AbsoluteMinLabelWidth = 60;

        /// <summary>
        /// The min label width.
        /// </summary>
        private int MinLabelWidth = 80;

        /// <summary>
        /// The max label width.
        /// </summary>
        private int MaxLabelWidth = 130;

        /// <summary>
        /// The min control width.
        /// </summary>
        private int MinControlWidth = 126;

        /// <summary>
        /// The components.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The look and feel.
        /// </summary>
        private DevExpress.LookAndFeel.DefaultLookAndFeel uxLaF;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the
        ///     <see cref="ItemDataEditor"/>
        ///     class.
        /// </summary>
        public ItemDataEditor()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Properties

        private ILogger Log
        {
            get
            {
                return this.log;
            }
        }

        /// <summary>
        /// Gets the atomic transaction provider.
        /// </summary>
        private IAtomicTxProvider AtxP
        {
            get
            {
                return AddinModule.Active.AtxP;
            }
        }

        #endregion

        /// <summary>The bind lookup values.</summary>
        public delegate IEnumerable<KeyValuePair<string, string>> BindLookupValuesHandler(
            string listName, string fieldname);

        /// <summary>
        /// Raised when lookup values are being requested by the ItemDataEditor.
        /// Should return a mapping of value_id => field_value for a given SharePoint list and field.
        /// These can become a choice list for item-level lookup values rendered by this Editor.
        /// </summary>
        public event BindLookupValuesHandler BindLookupValues;

        /// <summary>
        /// The item data changed event.
        /// </summary>
        /// <param name="property">
        /// The property.
        /// </param>
        public delegate void ItemDataChangedEvent(string property);

        /// <summary>
        /// Raised when any item is changed in any way- including a point-of-input change.
        /// </summary>
        public event ItemDataChangedEvent ItemDataChanged;

        #region Helper Methods

        /// <summary>The fire bind lookup values.</summary>
        /// <param name="listName">The list name.</param>
        /// <param name="fieldName">The field name.</param>
        /// <returns>The enumerable of LookupItem.</returns>
        private IEnumerable<LookupItem> FireBindLookupValues(string listName, string fieldName)
        {
            var bindlookups = this.BindLookupValues;
            // With no subscriber this returns null rather than an empty sequence, and BuildLookup
            // then disables the field. The projection is lazy, so the handler runs when the result
            // is enumerated, not when this method returns.
            return bindlookups == null
                       ? null
                       : bindlookups(listName, fieldName).Select(
                           i => new LookupItem { DisplayValue = i.Value, LookupKey = i.Key });
        }

        #endregion

        /// <summary>
        /// The i item action.
        /// </summary>
        private interface IItemAction
        {
            #region Public Methods

            /// <summary>
            /// The import.
            /// </summary>
            /// <param name="value">
            /// The value.
            /// </param>
            /// <param name="defaultValue">
            /// The default value.
            /// </param>
            void Import(object value, object defaultValue);

            /// <summary>
            /// The export.
            /// </summary>
            /// <returns>
            /// The export type.
            /// </returns>
            object Export();

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets the name.
            /// </summary>
            string Name { get; }

            #endregion
        }

        /// <summary>
        /// The item action.
        /// </summary>
        /// <typeparam name="T">
        /// </typeparam>
        private class ItemAction<T> : IItemAction
        {
            #region Fields

            /// <summary>
            /// The import value.
            /// </summary>
            internal Action<T, T> ImportValue;

            /// <summary>
            /// The export value.
            /// </summary>
            internal Func<T> ExportValue;

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            public string Name { get; internal set; }

            #endregion

            #region Implemented Interfaces

            #region IItemAction

            /// <summary>
            /// The import.
            /// </summary>
            /// <param name="value">
            /// The value.
            /// </param>
            /// <param name="defaultValue">
            /// The default value.
            /// </param>
            /// <exception cref="ArgumentException"></exception>
            public void Import(object value, object defaultValue)
            {
                // With no import delegate the values are ignored, and no cast is attempted.
                if (this.ImportValue != null)
                {
                    T converted;
                    T defaultConverted;
                    try
                    {
                        // A null reference casts to a reference type or a nullable type, so a
                        // missing value or default only fails here when T is a non-nullable value
                        // type.
                        converted = (T)value;
                        defaultConverted = (T)defaultValue;
                    }
                    catch (InvalidCastException ie)
                    {
                        // A wrongly typed stored value or default is reported as an
                        // ArgumentException that wraps the cast failure.
                        throw new ArgumentException("The data or default value is incorrectly typed", ie);
                    }

                    this.ImportValue(converted, defaultConverted);
                }
            }

            /// <summary>
            /// The export.
            /// </summary>
            /// <returns>
            /// The export type.
            /// </returns>
            public object Export()
            {
                if (this.ExportValue != null)
                {
                    return this.ExportValue();
                }

                // With no export delegate the field exports default(T), which is null for the
                // reference and nullable types used in this editor.
                return default(T);
            }

            #endregion

            #endregion

            #region Constructors and Destructors

            /// <summary>
            /// Initializes a new instance of the
            ///     <see cref="ItemAction{T}"/>
            ///     class.
            /// </summary>
            /// <param name="name">
            /// The name.
            /// </param>
            internal ItemAction(string name)
            {
                this.Name = name;
            }

            #endregion
        }

        /// <summary>
        /// The SimpleGridLayout class relies on all child controls being children in a single column layout.
        /// </summary>
        public class SimpleGridLayout : LayoutEngine
        {
            #region Fields

            /// <summary>
            /// The last layout width.
            /// </summary>
            private int lastLayoutWidth = -1;

            /// <summary>
            /// The last layout height.
            /// </summary>
            private int lastLayoutHeight = -1;

            #endregion

            #region Public Methods

            /// <summary>
            /// The layout.
            /// </summary>
            /// <param name="container">
            /// The container.
            /// </param>
            /// <param name="layoutEventArgs">
            /// The layout event args.
            /// </param>
            /// <returns>
            /// The returned layout
            /// </returns>
            public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
            {
                var parent = (Control)container;
                Rectangle bounds = parent.DisplayRectangle;
                Point point = bounds.Location;

                // A layout raised by the control itself at an unchanged width skips re-laying the
                // children and restores the last computed height. Without this the parent's own
                // resize would feed back into a new layout pass at a height below what the rows
                // need.
                if (layoutEventArgs.AffectedControl == parent && this.lastLayoutWidth == parent.Width)
                {
                    // Width did not change, so we can preserve the current height, which means we are smaller
                    // than our minimum size. Controls will inappropriately compress.
                    parent.Height = this.lastLayoutHeight;
                    return false;
                }

                // Children are stacked in one column in Controls order, which ShowForm sets as
                // label then editor for each row, so every label sits directly above its editor.
                foreach (Control child in parent.Controls)
                {
                    if (!child.Visible)
                    {
                        continue;
                    }

                    point.X = bounds.X;
                    Padding margin = child.Margin;
                    // The horizontal position restarts at the left of the display rectangle for
                    // every child, while the vertical position carries on from the previous child.
                    point.Offset(margin.Left, child.Margin.Top);
                    child.Location = point;

                    // A control's auto size is measured once and then switched off, so later
                    // passes keep its height but can stretch its width. For example a label
                    // preferring 90 pixels keeps that height but gets the full row width below.
                    if (child.AutoSize)
                    {
                        child.Size = child.GetPreferredSize(bounds.Size);
                        child.AutoSize = false;
                    }

                    // Each visible child fills the remaining width minus its right margin. With a
                    // display width of 300, a left margin of 3 and a right margin of 3, the child
                    // becomes 294 wide.
                    child.Width = bounds.Width - child.Location.X - child.Margin.Right;

                    point.Y += child.Height + child.Margin.Bottom;
                }

                // The parent's height is set to the bottom of the last visible child plus its
                // bottom margin, so the control grows and shrinks with its rows.
                parent.Height = point.Y;

                // Reports a change only when the size differs from the previous pass, and records
                // this pass's size for the early return above.
                var didChange = this.lastLayoutWidth != parent.Width || this.lastLayoutHeight != parent.Height;
                this.lastLayoutWidth = parent.Width;
                this.lastLayoutHeight = parent.Height;

                return didChange;
            }

            #endregion
        }

        /// <summary>
        /// The item options.
        /// </summary>
        private class ItemOptions
        {
            #region Fields

            /// <summary>
            /// The same row.
            /// </summary>
            public bool SameRow = true;

            /// <summary>
            /// The extra text.
            /// </summary>
            public string ExtraText = string.Empty;

            #endregion
        }

        /// <summary>
        /// The edit row.
        /// </summary>
        private class EditRow
        {
            #region Fields

            /// <summary>
            /// The label.
            /// </summary>
            public LabelControl Label;

            /// <summary>
            /// The edit.
            /// </summary>
            public Control Edit;

            /// <summary>
            /// The action.
            /// </summary>
            private IItemAction action;

            #endregion
        }

        /// <summary>
        /// The builder.
        /// </summary>
        private class Builder
        {
            #region Fields

            /// <summary>
            /// The row.
            /// </summary>
            public int Row;

            /// <summary>
            /// The actions.
            /// </summary>
            public List<IItemAction> Actions = new List<IItemAction>();

            #endregion
        }

        /// <summary>
        /// The lookup item.
        /// </summary>
        public class LookupItem
        {
            #region Public Methods

            /// <summary>
            /// The to string.
            /// </summary>
            /// <returns>
            /// The to string.
            /// </returns>
            public override string ToString()
            {
                return this.DisplayValue;
            }

            #endregion

            #region Fields

            /// <summary>
            /// The display value.
            /// </summary>
            public string DisplayValue;

            /// <summary>
            /// The lookup key.
            /// </summary>
            public string LookupKey;

            #endregion
        }

        #region Additional Public methods

        #region Layout methods

        /// <summary>
        /// Gets the layout engine.
        /// </summary>
        public override LayoutEngine LayoutEngine
        {
            get
            {
                // The engine is created on first use and then reused, so its cached last width and
                // height survive between layout passes.
                return this.layoutEngine ?? (this.layoutEngine = new SimpleGridLayout());
            }
        }

        /// <summary>
        /// The enable form.
        /// </summary>
        /// <param name="enable">
        /// The enable.
        /// </param>
        public void EnableForm(bool enable)
        {
            foreach (Control child in this.Controls)
            {
                if (!(child is Label))
                {
                    child.Enabled = enable;
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets the typed data.
        /// </summary>
        /// <returns>
        /// The typed data, keyed by field name.
        /// </returns>
        public IDictionary<string, object> GetTypedData()
        {
            var typedData = new Dictionary<string, object>();
            foreach (var action in this.Actions)
            {
                // A later action with the same field name overwrites the earlier entry.
                typedData[action.Name] = action.Export();
            }

            return typedData;
        }

        /// <summary>
        /// The set validated data.
        /// Sets a validated data into the ItemDataEditor.
        /// </summary>
        /// <param name="typedData">
        /// </param>
        /// <param name="typedDefaults">
        /// </param>
        public void SetData(IDictionary<string, object> typedData, IDictionary<string, object> typedDefaults)
        {
            // Only fields that have an editor are imported. A name missing from either dictionary
            // imports as null for that argument, and both dictionaries must be non-null.
            foreach (var action in this.Actions)
            {
                object value;
                object defaultValue;
                typedData.TryGetValue(action.Name, out value);
                typedDefaults.TryGetValue(action.Name, out defaultValue);
                action.Import(value, defaultValue);
            }
        }

        /// <summary>
        /// The on item data changed.
        /// </summary>
        /// <param name="property">
        /// </param>
        private void OnItemDataChanged(string property)
        {
            var handler = this.ItemDataChanged;
            // Changes are reported only after ShowForm has finished building and filling the form,
            // so programmatic values set during import are not reported as user edits.
            if (handler != null && !this.suppressChanges)
            {
                handler(property);
            }
        }

        #region Item Renderers

        /// <summary>
        /// Build a form, adding all relevant FormItem fields- based on the item's SPSchema defintion
        /// This also sets up data from the ItemSchema, calling all FormItem build methods
        /// </summary>
        /// <param name="info">
        /// </param>
        /// <param name="listSchema">
        /// </param>
        /// <param name="data">
        /// </param>
        /// <param name="enable">
        /// </param>
        internal void ShowForm(StsFolderInfo info, RemoteSchema listSchema, IDictionary<string, string> data, bool enable)
        {
            this.SuspendLayout();

            try
            {
                // Change events stay suppressed while the controls are rebuilt and filled, and are
                // only enabled again once everything has been added without an exception.
                this.suppressChanges = true;
                this.FolderInfo = info;

                // Removed controls are disposed.
                while (this.Controls.Count > 0)
                {
                    Control removed = this.Controls[0];
                    this.Controls.RemoveAt(0);
                    removed.Dispose();
                }

                // The flag is raised only around the data import and form build. It is not reset
                // if either of them throws.
                listSchema.FromItemEditor = true;

                IDictionary<string, object> typedData = SchemaHelper.ImportData(listSchema, data);
                // Defaults are taken as raw strings from the schema and pass through the same
                // typed import as the item data, so each editor receives its value and its default
                // in one type.
                IDictionary<string, string> defaultsData = this.GetDefaultsFromSchema(listSchema);
                IDictionary<string, object> typedDefaults = SchemaHelper.ImportData(listSchema, defaultsData);

                this.BuildForm(listSchema, typedData, typedDefaults, enable);

                listSchema.FromItemEditor = false;

                // Labels and editors are added in alternating order, label then editor, and the
                // column layout depends on that order.
                var controls = new List<Control>();
                foreach (EditRow row in this.EditorRows)
                {
                    controls.Add(row.Label);
                    controls.Add(row.Edit);
                }

                this.Controls.AddRange(controls.ToArray());
                if (!enable)
                {
                    this.EnableForm(false);
                }
                this.suppressChanges = false;
            }
            finally
            {
                // The suspended layout is resumed even on failure, and one explicit layout pass
                // then sizes the control to its new rows.
                this.ResumeLayout(false);
                this.PerformLayout();
            }
        }

        #endregion

        /// <summary>
        /// Adds a labelled editor row and its action.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="itemSchema">
        /// </param>
        /// <param name="control">
        /// </param>
        /// <param name="action">
        /// </param>
        /// <param name="opts">
        /// </param>
        private void AddItem(Builder builder, IItemSchema itemSchema, Control control, IItemAction action, ItemOptions opts)
        {
            var label = new LabelControl();
            label.Text = itemSchema.DisplayName;
            label.AutoEllipsis = true;
            // Required fields are marked with an asterisk and a red label.
            if (itemSchema.Required)
            {
                label.Text = label.Text + "*";
                label.ForeColor = Color.Red;
            }

            // The extra text goes between the name and the colon. For example a required percent
            // field named Rate reads "Rate*(%):".
            label.Text = label.Text + opts.ExtraText + ":";
            label.Size = label.PreferredSize;
            label.AutoSizeMode = LabelAutoSizeMode.Horizontal;

            this.EditorRows.Add
                (
                new EditRow { Label = label, Edit = control }
                );

            // Actions are appended in build order, which also decides the order of import in
            // SetData and of export in GetTypedData.
            this.Actions.Add(action);
        }

        /// <summary>
        /// Builds the editor for a boolean field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildBoolean(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.Boolean schema)
        {
            string name = schema.InternalName;

            var boolField = new CheckEdit();
            boolField.CheckedChanged += (sender, args) => this.OnItemDataChanged(name);

            var action = new ItemAction<bool?>(name)
                {
                    ExportValue = () => boolField.Checked,
                    ImportValue = (value, defaultValue) =>
                    {
                        // A missing value falls back to the default and then to unchecked. An
                        // unchecked box exports false, never null.
                        value = value ?? defaultValue ?? false;
                        boolField.Checked = value.Value;
                    }
                };
            this.AddItem(builder, schema, boolField, action, new ItemOptions());
        }

        /// <summary>
        /// Builds the editor for a choice field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildChoice(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.Choice schema)
        {
            string name = schema.InternalName;

            var selectField = new ComboBoxEdit();
            selectField.SelectedIndexChanged += (sender, args) => this.OnItemDataChanged(name);

            DevExpress.XtraEditors.Controls.ComboBoxItemCollection items = selectField.Properties.Items;

            // An optional choice field gets a leading blank entry so the user can clear it. A
            // blank selection still has an index of zero or more, so it exports as a one-item
            // choice holding an empty string.
            if (!schema.Required)
            {
                items.Add(string.Empty);
            }

            var choice = schema;
            
                foreach (string option in choice.Options)
            {
                items.Add(option);
            }

            var action = new ItemAction<ChoiceValue>(name)
                {
                    ExportValue = () =>
                        {
                            if (selectField.SelectedIndex >= 0)
                            {
                                string selection = (string)selectField.SelectedItem;
                                return new ChoiceValue
                                    {
                                        Choices = new[] { new ChoiceValue.ChoiceItem(selection) }
                                    };
                            }
                            
                                return new ChoiceValue();
                        },
                    ImportValue = (value, defaultValue) =>
                        {
                            if (value != null && value.Choices != null && value.Choices.Any())
                            {
                                var selection = value.Choices.First();
                                // The stored value is inserted at the top of the list even when it
                                // is already one of the options, so it can still be selected when
                                // it is no longer a valid option.
                                items.Insert(0, selection.Value);
                                selectField.SelectedItem = selection.Value;
                            }

                            // The default only applies when nothing is selected yet, that is when
                            // there was no stored value.
                            if (defaultValue != null)
                            {
                                    ChoiceValue.ChoiceItem defaultChoice = defaultValue.Choices.FirstOrDefault();

                                    // Default to one of the items, if the current value is invalid
                                    if (selectField.SelectedIndex < 0 && defaultChoice != null)
                                    {
                                        selectField.SelectedItem = defaultChoice.Value;
                                    }
                                }
                        }
                };
            this.AddItem(builder, schema, selectField, action, new ItemOptions());
        }

        /// <summary>
        /// Builds the editor for a multi-choice field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildMultiChoice(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.MultiChoice schema)
        {
            string name = schema.InternalName;

            var selectField = new CheckedComboBoxEdit();
            selectField.EditValueChanged += (sender, args) => this.OnItemDataChanged(name);

            DevExpress.XtraEditors.Controls.CheckedListBoxItemCollection items = selectField.Properties.Items;

            var choice = schema;

            
                foreach (string option in choice.Options)
            {
                items.Add(new DevExpress.XtraEditors.Controls.CheckedListBoxItem { Description = option });
            }

            var action = new ItemAction<ChoiceValue>(name)
                {
                    ExportValue = () =>
                        {
                            // Get selections
                            var selected = items.OfType<DevExpress.XtraEditors.Controls.CheckedListBoxItem>()
                                .Where(i => i.CheckState == CheckState.Checked);

                            // The selection is read lazily from the checked items when Choices is
                            // enumerated, so it shows the state at that moment and not at the time
                            // of export.
                            return new ChoiceValue { Choices = selected.Select(c => new ChoiceValue.ChoiceItem(c.Description)) };
                        },
                    ImportValue = (value, defaultValue) =>
                        {
                            // Apply selections
                            if (value != null && value.Choices != null)
                            {
                                // Stored choices that match no option are dropped without any
                                // message.
                                foreach (var choiceEntry in value.Choices)
                                {
                                    var entry = choiceEntry;
                                    var item =
                                        items.OfType<DevExpress.XtraEditors.Controls.CheckedListBoxItem>().FirstOrDefault(i => i.Description == entry.Value);
                                    if (item != null)
                                    {
                                        item.CheckState = CheckState.Checked;
                                    }
                                }
                            }

                            // Apply selections from defaults, if no selection code was already created
                            if (defaultValue != null && defaultValue.Choices.Any())
                            {
                                // Defaults are applied only when no stored choice matched an
                                // option, so a partial stored selection is never mixed with the
                                // defaults.
                                bool wasSelected = items.OfType<DevExpress.XtraEditors.Controls.CheckedListBoxItem>().Any(i => i.CheckState == CheckState.Checked);

                                if (!wasSelected)
                                {
                                    foreach (var choiceEntry in defaultValue.Choices)
                                    {
                                        var entry = choiceEntry;
                                        DevExpress.XtraEditors.Controls.CheckedListBoxItem item =
                                            items.OfType<DevExpress.XtraEditors.Controls.CheckedListBoxItem>().FirstOrDefault(i => i.Description == entry.Value);
                                        if (item != null)
                                        {
                                            item.CheckState = CheckState.Checked;
                                        }
                                    }
                                }
                            }
                        }
                };
            this.AddItem(builder, schema, selectField, action, new ItemOptions());
        }

        /// <summary>
        /// Builds the editor for a lookup field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildLookup(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.Lookup schema)
        {
            string name = schema.InternalName;

            var selectField = new ComboBoxEdit();
            selectField.SelectedIndexChanged += (sender, args) => this.OnItemDataChanged(name);

            var items = selectField.Properties.Items;

            // An optional lookup gets a leading blank item whose key is null.
            if (!schema.Required)
            {
                items.Add(new LookupItem { DisplayValue = string.Empty });
            }

            IEnumerable<LookupItem> lookupValues = this.FireBindLookupValues(schema.SourceList, schema.SourceField);
            if (lookupValues != null)
            {
                foreach (LookupItem lookupItem in lookupValues)
                {
                    items.Add(lookupItem);
                }
            }
            else
            {
                selectField.Enabled = false;
            }

            var action = new ItemAction<LookupValue>(name)
                {
                    ExportValue = () =>
                        {
                            if (selectField.SelectedIndex >= 0)
                            {
                                var selectedItem = (LookupItem)selectField.SelectedItem;
                                return new LookupValue
                                    {
                                        Selections =
                                            new[] { new LookupValue.SelectionItem(selectedItem.LookupKey, selectedItem.DisplayValue) }
                                    };
                            }
                            
                                return new LookupValue();
                        },
                    ImportValue = (value, defaultValue) =>
                        {
                            if (value != null)
                            {
                                var selection = value.Selections != null ? value.Selections.FirstOrDefault() : null;
                                if (selection != null)
                                {
                                    // The stored selection is inserted at the top so it can be
                                    // shown even when the source list no longer returns it, or
                                    // when there are no bound values at all.
                                    items.Insert(0, new LookupItem { DisplayValue = selection.DisplayValue, LookupKey = selection.Key });
                                }

                                // The item whose key matches one of the stored selections is
                                // selected. When several items match, the last one in list order
                                // wins.
                                foreach (var item in items.Cast<LookupItem>())
                                {
                                    // A value with no selections collection selects nothing.
                                    var selectionEntry = value.Selections;
                                    if (selectionEntry != null && selectionEntry.FirstOrDefault(s => s.Key == item.LookupKey) != null)
                                    {
                                        selectField.SelectedItem = item;
                                    }
                                }
                            }
                        }
                };
            this.AddItem(builder, schema, selectField, action, new ItemOptions());
        }

        /// <summary>
        /// Builds the editor for a number field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildNumber(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.Number schema)
        {
            string name = schema.InternalName;

            var numberField = new TextEdit();
            numberField.TextChanged += (sender, args) => this.OnItemDataChanged(name);

            // Parsing, formatting and the allowed decimal separator all follow the current
            // culture, which is read once when the field is built.
            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            var cultureParseUtil = new ParseUtils(cultureInfo);

            char decimalSepartor = cultureInfo.NumberFormat.NumberDecimalSeparator[0];
            numberField.KeyPress += (sender, e) =>
                {
                    char ch = e.KeyChar;
                    // Only printable characters are filtered. Control keys such as backspace are
                    // passed through.
                    if (ch >= 32 && ch != 127)
                    {
                        // digits
                        if (Char.IsDigit(ch))
                        {
                            return;
                        }

                        // decimal separator
                        if (ch == decimalSepartor && !numberField.Text.Contains(decimalSepartor)
                            && schema.DecimalPlaces != 0)
                        {
                            return;
                        }

                        e.Handled = true;
                    }
                };

            numberField.LostFocus += (sender, e) =>
                {
                    // Text that does not parse is replaced by zero when focus leaves the field,
                    // but ExportValue reads the text directly and returns null for text that does
                    // not parse.
                    decimal converted = cultureParseUtil.AsDecimal(numberField.Text) ?? 0;
                    numberField.Text = cultureParseUtil.DecimalToFixed(converted, schema.DecimalPlaces, false);
                };

            var action = new ItemAction<decimal?>(name)
                {
                    ExportValue = () =>
                        {
                            string value = numberField.Text.Trim();
                            return cultureParseUtil.AsDecimal(value);
                        },
                    ImportValue = (value, defaultValue) =>
                        {
                            // A stored value takes precedence over the schema default. When
                            // neither is present the field is left empty.
                            value = value ?? defaultValue;
                            if (value != null)
                            {
                                numberField.Text = cultureParseUtil.DecimalToFixed((decimal)value, schema.DecimalPlaces, false);
                            }
                            else
                            {
                                numberField.Text = string.Empty;
                            }
                        }
                };
            if (schema.IsPercent)
            {
                this.AddItem(builder, schema, numberField, action, new ItemOptions { ExtraText = "(%)" });
            }
            else
            {
                this.AddItem(builder, schema, numberField, action, new ItemOptions());
            }
        }

        /// <summary>
        /// Builds the editor for a date and time field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildDateTime(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.DateTime schema)
        {
            string name = schema.InternalName;

            // The short date and time patterns come from the current thread culture.
            CultureInfo cultureInfo = Thread.CurrentThread.CurrentCulture;
            var dateTimeFormatInfo = cultureInfo.DateTimeFormat;

            var dateField = new Obvirio.Telvivex.UI.Controls.DateTimeControl();

            dateField.DateTime.Value = System.DateTime.Now;
            dateField.DateTime.Format = DateTimePickerFormat.Custom;

            dateField.DateTime.CustomFormat = schema.DateOnly
                                                  ? dateTimeFormatInfo.ShortDatePattern
                                                  : dateTimeFormatInfo.ShortDatePattern + " "
                                                    + dateTimeFormatInfo.ShortTimePattern;

            dateField.DateTime.ValueChanged += (sender, args) => this.OnItemDataChanged(name);

            dateField.Required = schema.Required;
            dateField.EnableBox.CheckedChanged += (sender, args) => this.OnItemDataChanged(name);

            var action = new ItemAction<System.DateTime?>(name)
                {
                    ExportValue = () =>
                    {
                        // The date control's Enabled flag marks whether the field has a value. A
                        // disabled control exports null.
                        if (dateField.Enabled)
                        {
                            // The picked value is marked as local time whatever its kind was
                            // before.
                            var ret = System.DateTime.SpecifyKind(dateField.DateTime.Value, DateTimeKind.Local);
                            return ret;
                        }

                        return null;
                    },
                    ImportValue = (value, defaultValue) =>
                    {
                        value = value ?? defaultValue;
                        if (value != null)
                        {
                            dateField.DateTime.Value = value.Value;
                            dateField.Enabled = true;
                        }
                        else
                        {
                            // With no value and no default, the picker shows the current time but
                            // the field stays disabled, so it still exports null.
                            dateField.DateTime.Value = System.DateTime.Now;
                            dateField.Enabled = false;
                        }
                    }
                };
                this.AddItem(builder, schema, dateField, action, new ItemOptions());
            }

        /// <summary>
        /// Builds the editor for a note field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildNote(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.Note schema)
        {
            string name = schema.InternalName;

            var textBox = new YARTE.UI.HtmlEditor();

            YARTE.UI.Buttons.PredefinedButtonSets.SetupDefaultButtons(textBox);

            textBox.Height = 150;
            textBox.Document_Clicked(
                (sender, args) => { this.OnItemDataChanged(name); });

            var action = new ItemAction<string>(name)
                {
                    ExportValue = () => textBox.Html,
                    ImportValue = (value, defaultValue) =>
                        {
                            // The editor holds HTML. The value is exported as markup.
                            value = value ?? defaultValue ?? string.Empty;
                            textBox.Html = value;
                        }
                };
            this.AddItem(builder, schema, textBox, action, new ItemOptions { SameRow = false });
        }

        /// <summary>
        /// Builds the editor for a calculated field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildCalculated(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.Calculated schema)
        {
            string name = schema.InternalName;

            var textField = new TextEdit();
            // This placeholder is only shown until the field is imported. Import then always
            // overwrites it, with an empty string when there is no value or default.
            textField.Text = "(No value yet)";

            string originalValue = string.Empty;

            var action = new ItemAction<string>(name)
                {
                    ExportValue = () => originalValue,
                    ImportValue = (value, defaultValue) =>
                        {
                            // The raw stored value is kept for export, so a read-only calculated
                            // value goes back unchanged. A value that was missing exports null,
                            // even when a default was shown.
                            originalValue = value;
                            value = value ?? defaultValue ?? string.Empty;
                            // Removes everything up to and including the first ";#", so only the
                            // text after that prefix is displayed.
                            textField.Text = Regex.Replace(value, "^.*?;#", string.Empty);
                        }
                };
            this.AddItem(builder, schema, textField, action, new ItemOptions());
        }

        /// <summary>
        /// Builds the editor for a user or group field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildUserGroup(Builder builder, Obvirio.Telvivex.Schema.SP.ItemSchema.UserGroup schema)
        {
            string name = schema.InternalName;

            var picker = new Obvirio.Telvivex.UI.Controls.PeoplePickerControl();
            picker.SiteUrl = this.FolderInfo.SiteUrl;
            picker.ScopeId = 0;

            // A multi-selection field accepts at most 42 people or groups.
            picker.MaxSelection = schema.MultiSelection ? 42 : 1;
            picker.UsersChanged += (sender, args) => this.OnItemDataChanged(name);

            var action = new ItemAction<UserGroupValue>(name)
                {
                    ExportValue = () => new UserGroupValue
                        {
                            UsersAndGroups = picker.Users.Select(
                                p => new UserGroupValue.UserGroupItem { Id = p.Id, DisplayName = p.Name })
                        },
                    ImportValue = (value, defaultValue) =>
                        {
                            // The picker is left unchanged when the value is null, and schema
                            // defaults are never applied to people fields.
                            if (value != null)
                            {
                                picker.Users = value.UsersAndGroups.Select(u => new User { Id = u.Id, Name = u.DisplayName }).ToList();
                            }
                        }
                };
            this.AddItem(builder, schema, picker, action, new ItemOptions());
        }

        /// <summary>
        /// Builds a plain text editor for any other field.
        /// </summary>
        /// <param name="builder">
        /// </param>
        /// <param name="schema">
        /// </param>
        private void BuildMisc(Builder builder, IItemSchema schema)
        {
            string name = schema.InternalName;

            var textField = new TextEdit();
            textField.TextChanged += (sender, args) => this.OnItemDataChanged(name);

            var action = new ItemAction<string>(name)
                {
                    ExportValue = () => textField.Text,
                    ImportValue = (value, defaultValue) =>
                        {
                            // The stored value takes precedence over the default, and the field is
                            // left empty when neither is present.
                            value = value ?? defaultValue;
                            textField.Text = value ?? string.Empty;
                        }
                };
            this.AddItem(builder, schema, textField, action, new ItemOptions());
        }

        /// <summary>
        /// The get defaults from schema.
        /// </summary>
        /// <param name="listSchema">
        /// The list schema.
        /// </param>
        /// <returns>
        /// The defaults from schema.
        /// </returns>
        private IDictionary<string, string> GetDefaultsFromSchema(RemoteSchema listSchema)
        {
            var defaults = new Dictionary<string, string>();
            foreach (IItemSchema column in listSchema.DefaultViewFields)
            {
                var defaultValue = column.RawDefaultValue;
                // Columns without a raw default are left out, so their editors receive null as the
                // default.
                if (defaultValue != null)
                {
                    defaults.Add(column.InternalName, defaultValue);
                }
            }

            return defaults;
        }

        /// <summary>
        /// Builds the editors for all fields of the default view and applies the data.
        /// </summary>
        /// <param name="listSchema">
        /// </param>
        /// <param name="typedData">
        /// Typed data is passed in, and those are then in turn mapped into the object properties
        /// </param>
        /// <param name="typedDefaults">
        /// </param>
        /// <param name="enable">
        /// </param>
        private void BuildForm(RemoteSchema listSchema, IDictionary<string, object> typedData, IDictionary<string, object> typedDefaults, bool enable)
        {
            var stopwatch = new Stopwatch();
            var stopwatchControl = new Stopwatch();
            stopwatch.Start();
            
            
                // A fresh action list replaces the old one before the editors are rebuilt.
                this.Actions = new List<IItemAction>();
                this.EditorRows = new List<EditRow>();

            var builder = new Builder();

            // Columns are built in the order of the default view fields, and that order is also
            // the order of the rows on screen.
            foreach (var column in listSchema.DefaultViewFields)
            {
                stopwatchControl.Stop();
                stopwatchControl.Reset();
                stopwatchControl.Start();
                if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.Boolean)
                {
                    this.BuildBoolean(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.Boolean);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.MultiChoice)
                {
                    this.BuildMultiChoice(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.MultiChoice);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.Choice)
                {
                    this.BuildChoice(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.Choice);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.Lookup)
                {
                    this.BuildLookup(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.Lookup);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.Number)
                {
                    this.BuildNumber(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.Number);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.DateTime)
                {
                    this.BuildDateTime(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.DateTime);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.Note)
                {
                    this.BuildNote(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.Note);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.Calculated)
                {
                    this.BuildCalculated(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.Calculated);
                }
                else if (column is Obvirio.Telvivex.Schema.SP.ItemSchema.UserGroup)
                {
                    this.BuildUserGroup(builder, column as Obvirio.Telvivex.Schema.SP.ItemSchema.UserGroup);
                }
                else
                {
                    this.BuildMisc(builder, column);
                }

                this.Log.General("Control build took: " + stopwatchControl.ElapsedMilliseconds + " " + column.GetType().Name);
            }

             // Data is imported only after every editor exists. Change events are still suppressed
             // here, so filling in values raises no change notifications.
             this.SetData(typedData, typedDefaults);

            this.Log.General("Form build took: " + stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// The layout row.
        /// </summary>
        /// <param name="panel">
        /// </param>
        private void LayoutRow(System.Windows.Forms.FlowLayoutPanel panel)
        {

        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">The disposing.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// The initialize component.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Designer code")]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.uxLaF = new DevExpress.LookAndFeel.DefaultLookAndFeel(this.components);
            this.SuspendLayout();
            // 
            // uxLaF
            // 
            this.uxLaF.LookAndFeel.SkinName = "Office 2010 Silver";
            // 
            // ItemDataEditor
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;            
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.MinimumSize = new System.Drawing.Size(100, 0);
            this.Name = "ItemDataEditor";
            this.Size = new System.Drawing.Size(100, 0);
            this.ResumeLayout(false);
        }
    }
}
