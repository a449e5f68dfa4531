/*
 * Small fixed dialog that reads a category name and, on OK, adds it to the Outlook session's
 * categories unless one of that name is already there. OK stays disabled while the trimmed name is
 * empty, and the form closes as OK only after the lookup and add succeed; any failure shows an
 * error and keeps the dialog open.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.UI.Settings
{
    /// <summary>
    /// Asks for a category name; OK creates the Outlook category if it does not exist yet.
    /// </summary>
    internal class AddCategory : Form
    {
        readonly TextBox uxName = new TextBox { Location = new System.Drawing.Point(12, 30), Width = 260 };

        /// <summary>
        /// Trimmed here, so the enable check, the lookup and the add all use the same name.
        /// </summary>
        public string CategoryName { get { return uxName.Text.Trim(); } }

        public AddCategory()
        {
            Text = "Add category";
            ClientSize = new System.Drawing.Size(284, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            var ok = new Button { Text = "OK", Location = new System.Drawing.Point(116, 64), Enabled = false };
            var cancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(197, 64), DialogResult = DialogResult.Cancel };
            Controls.Add(new Label { Text = "Category name:", Location = new System.Drawing.Point(12, 10), AutoSize = true });
            Controls.Add(uxName);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            uxName.TextChanged += (s, e) => ok.Enabled = CategoryName.Length > 0;
            ok.Click += (s, e) =>
            {
                try
                {
                    var categories = AddinModule.Active.Session.Categories;
                    Category existing = null;
                    // Any exception from the lookup counts as no match, leaving existing null so
                    // the name is added.
                    try { existing = categories[CategoryName]; } catch (System.Exception) { }
                    if (existing == null)
                        categories.Add(CategoryName);
                    DialogResult = DialogResult.OK;
                }
                catch (System.Exception ex)
                {
                    Util.Dialog.ShowError("Add category", "Could not create the category: {0}", ex.Message);
                }
            };
        }
    }
}
