/*
 * Shows a modal Windows Forms prompt for a user name and password for Target, and copies what the
 * user typed back into its properties. Callers set Message, Name and SaveChecked beforehand to
 * fill in the form, call ShowDialog, and then read Name, Password and SaveChecked. Those
 * properties change only when the user confirms with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obvirio.Telvivex.Component
{
    /// <summary>
    /// Asks for a user name and password for a server, with an option to remember them.
    /// </summary>
    class CredentialsDialog
    {
        public CredentialsDialog(string target)
        {
            Target = target;
        }

        public string Target { get; private set; }
        public string Message { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public bool SaveChecked { get; set; }

        /// <summary>
        /// owner is a raw window handle, and IntPtr.Zero shows the form without an owner. The
        /// result is the DialogResult of the button that closed the form.
        /// </summary>
        public DialogResult ShowDialog(IntPtr owner)
        {
            using (var form = new Form())
            {
                // A null Message or Name becomes empty text.
                var message = new Label { Text = Message ?? "", Location = new Point(12, 12), Size = new Size(360, 32) };
                var nameLabel = new Label { Text = "User name:", Location = new Point(12, 52), AutoSize = true };
                var name = new TextBox { Text = Name ?? "", Location = new Point(110, 49), Width = 262 };
                var passwordLabel = new Label { Text = "Password:", Location = new Point(12, 82), AutoSize = true };
                // The password box always starts empty, whatever Password holds.
                var password = new TextBox { UseSystemPasswordChar = true, Location = new Point(110, 79), Width = 262 };
                var save = new CheckBox { Text = "Remember my password", Checked = SaveChecked, Location = new Point(110, 108), AutoSize = true };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(216, 140) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, 140) };
                form.Text = "Connect to " + Target;
                form.ClientSize = new Size(384, 175);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = form.MaximizeBox = false;
                // Enter presses OK and Escape presses Cancel, and each closes the form with that
                // button's DialogResult.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.Controls.AddRange(new Control[] { message, nameLabel, name, passwordLabel, password, save, ok, cancel });

                var result = owner == IntPtr.Zero ? form.ShowDialog() : form.ShowDialog(new Owner(owner));
                // On any result other than OK, the properties keep the values they had before the
                // call.
                if (result == DialogResult.OK)
                {
                    Name = name.Text;
                    Password = password.Text;
                    SaveChecked = save.Checked;
                }
                return result;
            }
        }

        /// <summary>
        /// Lets a bare window handle act as the IWin32Window owner that Form.ShowDialog expects.
        /// </summary>
        class Owner : IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }
}
