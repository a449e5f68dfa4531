/*
 * Dialog that, when loaded, reads the users of a site or of one group, lists them sorted by name
 * and allows several to be picked; the caller reads SelectedUsers after OK. A failed read shows an
 * error and leaves the list empty but the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Obvirio.Telvivex.RemoteAccess.SP;

namespace Obvirio.Telvivex.UI.PeoplePicker
{
    /// <summary>
    /// Lists the users of a site (or of one group when scopeId is not 0) for a multiple pick.
    /// </summary>
    internal class UserGroupSelector : Form
    {
        readonly string siteUrl;
        readonly int scopeId;
        readonly ListBox uxUsers = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, FormattingEnabled = true };

        public UserGroupSelector(string siteUrl, int scopeId)
        {
            this.siteUrl = siteUrl;
            this.scopeId = scopeId;
            Text = "Select people";
            ClientSize = new System.Drawing.Size(300, 320);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            // In a right-to-left flow the first control goes rightmost, so Cancel sits at the
            // right edge with OK to its left.
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(uxUsers);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            // Items are User objects; Format only changes the shown text, so SelectedItems still
            // yields the User objects.
            uxUsers.Format += (s, e) => { e.Value = ((User)e.ListItem).Name; };
            // A double-click closes the dialog as OK with whatever is selected.
            uxUsers.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };
        }

        public IEnumerable<User> SelectedUsers
        {
            get { return uxUsers.SelectedItems.Cast<User>().ToList(); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // The read runs on the UI thread, so the wait cursor is the only sign of progress;
                // finally restores it even when the read fails.
                Cursor = Cursors.WaitCursor;
#pragma warning disable 618
                var users = AddinModule.Active.Shadow.GetSiteUsers(siteUrl, scopeId);
#pragma warning restore 618
                uxUsers.Items.AddRange(users.OrderBy(u => u.Name).Cast<object>().ToArray());
            }
            catch (Exception ex)
            {
                Util.Dialog.ShowError("Select people", "Could not read the site's users: {0}", ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}
