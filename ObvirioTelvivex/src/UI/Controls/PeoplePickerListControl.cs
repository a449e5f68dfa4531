/*
 * Keeps the picked entries in a private list and shows them as wrapping name labels, each followed
 * by a link that removes that entry. Every change, including a remove click, goes through the
 * Users setter, which rebuilds all labels and raises UsersChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Obvirio.Telvivex.UI.PeoplePicker;

namespace Obvirio.Telvivex.UI.Controls
{
    /// <summary>
    /// Shows the picked names, each with a remove button; grows as names are added.
    /// </summary>
    internal class PeoplePickerListControl : UserControl
    {
        public event EventHandler UsersChanged;

        /// <summary>
        /// Wraps only once OnSizeChanged caps its width; the height of 0 given there leaves it free
        /// to grow.
        /// </summary>
        readonly FlowLayoutPanel uxNames = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
        List<IPickerItem> users = new List<IPickerItem>();

        public PeoplePickerListControl()
        {
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Controls.Add(uxNames);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Names wrap at the control's width, so the list grows downwards.
            uxNames.MaximumSize = new System.Drawing.Size(Math.Max(ClientSize.Width, 1), 0);
            base.OnSizeChanged(e);
        }

        public IEnumerable<IPickerItem> Users
        {
            // Returns a copy, so only the setter can change the list.
            get { return users.ToList(); }
            set
            {
                users = (value ?? Enumerable.Empty<IPickerItem>()).ToList();
                Render();
                if (UsersChanged != null)
                    UsersChanged(this, EventArgs.Empty);
            }
        }

        void Render()
        {
            uxNames.SuspendLayout();
            // Copied first, because disposing a control removes it from the collection being
            // walked.
            foreach (Control c in uxNames.Controls.Cast<Control>().ToList())
                c.Dispose();
            foreach (var user in users)
            {
                var item = user;
                var name = new Label { Text = item.DisplayName, AutoSize = true, Margin = new Padding(2, 5, 0, 0) };
                var remove = new LinkLabel { Text = "\u00d7", AutoSize = true, Margin = new Padding(0, 5, 4, 0) };
                // Drops this entry by reference and resets Users, so the labels are rebuilt and
                // UsersChanged fires.
                remove.LinkClicked += (s, e) => Users = users.Where(u => u != item).ToList();
                uxNames.Controls.Add(name);
                uxNames.Controls.Add(remove);
            }
            uxNames.ResumeLayout(true);
        }
    }
}
