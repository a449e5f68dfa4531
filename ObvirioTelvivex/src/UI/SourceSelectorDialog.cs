/*
 * A modal dialog that lists AttachItem entries with a check box each, with OK and Cancel buttons.
 * SetAttachSources fills the list and ticks the attached items. The ItemCheck handler vetoes ticks
 * that are not allowed. GetAttachSources reads the ticks back into new AttachItem copies, taking
 * entries by position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI
{
    /// <summary>
    /// Modal check list of sources: ticked means attached. A source can be ticked only when it
    /// can be attached; an attached one can always be unticked.
    /// </summary>
    class SourceSelectorDialog : Form
    {
        /// <summary>
        /// With CheckOnClick a single click toggles the tick, so the ItemCheck veto below runs on
        /// each click.
        /// </summary>
        readonly CheckedListBox uxSources = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, FormattingEnabled = true };
        /// <summary>
        /// The items must stay in the same order as the list box entries. Both ItemCheck and
        /// GetAttachSources look items up by index.
        /// </summary>
        IList<SourceSelectorWindow.AttachItem> items = new List<SourceSelectorWindow.AttachItem>();

        public SourceSelectorDialog()
        {
            Text = "Notify Team";
            ClientSize = new System.Drawing.Size(300, 240);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(uxSources);
            Controls.Add(new Label { Text = "Link this item to:", Dock = DockStyle.Top, Height = 20 });
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            uxSources.Format += (s, e) => { e.Value = SourceName((SourceSelectorWindow.AttachItem)e.ListItem); };
            uxSources.ItemCheck += (s, e) =>
            {
                var item = items[e.Index];
                // Only a new tick is vetoed, by restoring the current state; unticking always goes
                // through. Example: CanAttach false and IsAttached false means a click leaves the
                // box unticked. With IsAttached true, the item can be ticked again after being
                // unticked.
                if (e.NewValue == CheckState.Checked && !item.CanAttach && !item.IsAttached)
                    e.NewValue = e.CurrentValue;
            };
        }

        static string SourceName(SourceSelectorWindow.AttachItem item)
        {
            // Falls back to the Guid text when the source has no settings.
            var settings = AddinModule.Active.SettingManager.GetSourceSettings(item.Source.SourceGuid);
            return settings != null ? settings.SourceName : item.Source.SourceGuid.ToString();
        }

        public void SetAttachSources(IList<SourceSelectorWindow.AttachItem> attachItems)
        {
            // items is replaced before the list is refilled, so any ItemCheck raised while adding
            // resolves e.Index against the new items.
            items = attachItems;
            uxSources.Items.Clear();
            foreach (var item in items)
                uxSources.Items.Add(item, item.IsAttached);
        }

        /// <summary>
        /// The items with IsAttached set from the ticks.
        /// </summary>
        public IEnumerable<SourceSelectorWindow.AttachItem> GetAttachSources()
        {
            // The returned items are new objects. Only IsAttached differs from the inputs, and the
            // originals passed to SetAttachSources are left unchanged.
            return items.Select((item, i) => new SourceSelectorWindow.AttachItem
            {
                Source = item.Source,
                CanAttach = item.CanAttach,
                IsAttached = uxSources.GetItemChecked(i),
            }).ToList();
        }
    }
}
