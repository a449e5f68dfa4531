/*
 * Wraps a read-only drop-down of SourceController items, named through the source settings.
 * SourceChanged is raised when the user picks a source.
 */
using System;
using System.Windows.Forms;
using Obvirio.Telvivex.SmrtSync;

namespace Obvirio.Telvivex.UI
{
    /// <summary>
    /// Drop-down of the sources an item is linked to, each shown by its source name.
    /// </summary>
    class SourceSelectorCombo : UserControl
    {
        public ComboBox comboSelectSource = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };

        public event EventHandler SourceChanged;

        public SourceSelectorCombo()
        {
            Controls.Add(comboSelectSource);
            // Items are stored as SourceController objects, and only their displayed text is
            // formatted. A source with no settings shows its Guid instead of a name.
            comboSelectSource.Format += (s, e) =>
            {
                var sc = (SourceController)e.ListItem;
                var settings = AddinModule.Active.SettingManager.GetSourceSettings(sc.SourceGuid);
                e.Value = settings != null ? settings.SourceName : sc.SourceGuid.ToString();
            };
            comboSelectSource.SelectedIndexChanged += (s, e) =>
            {
                // A change that leaves nothing selected raises nothing, so handlers always find a
                // selected source.
                if (SourceChanged != null && comboSelectSource.SelectedItem != null)
                    SourceChanged(this, EventArgs.Empty);
            };
        }

        public void ClearAllItems()
        {
            comboSelectSource.Items.Clear();
        }

        public void AddSourceItem(SourceController sc)
        {
            comboSelectSource.Items.Add(sc);
        }

        public SourceController GetSelectedSource()
        {
            // With no selection this gives null.
            return comboSelectSource.SelectedItem as SourceController;
        }
    }
}
