/*
 * Dialog hosting the options page: its Load handler fills the page from the registry, OK saves the
 * page before closing as OK, and Cancel closes without saving.
 */
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI.Settings
{
    /// <summary>
    /// The add-in's options in a dialog; OK saves them.
    /// </summary>
    internal class AddinPropertyWindow : Form
    {
        readonly AddinPropertyPane uxPropertyPane = new AddinPropertyPane { Location = new System.Drawing.Point(0, 0) };

        public AddinPropertyWindow()
        {
            Text = "ProperSync Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(378, 392);
            // OK has no DialogResult of its own, so the click handler can save before the form
            // closes.
            var ok = new Button { Text = "OK", Location = new System.Drawing.Point(210, 360) };
            var cancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(293, 360), DialogResult = DialogResult.Cancel };
            Controls.Add(uxPropertyPane);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            ok.Click += (s, e) => { uxPropertyPane.SaveSettings(); DialogResult = DialogResult.OK; };
            // Filling waits for the form's Load event rather than the constructor, so the registry
            // is read when the dialog is first shown.
            Load += (s, e) => uxPropertyPane.LoadSettings();
        }
    }
}
