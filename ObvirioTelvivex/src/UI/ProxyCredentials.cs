/*
 * A dialog asking for the user, domain and password for an HTTP proxy. OK and Cancel set
 * DialogResult, and Enter and Escape map to them. The caller reads the three text properties after
 * it closes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI
{
    public class ProxyCredentials : Form
    {
        private IContainer components;
        private Button uxOkay;
        private Button uxCancel;
        private Panel _panel1;
        private TextBox uxUser;
        private TextBox uxDomain;
        private TextBox uxPassword;
        private Label _label3;
        private Label _label2;
        private Label _label1;
        private TextBox uxMessage;

        public ProxyCredentials()
        {
            InitializeComponent();
        }

        public string User
        {
            get { return uxUser.Text; }
        }

        public string Domain
        {
            get { return uxDomain.Text; }
        }

        /// <summary>
        /// Returns the typed text as a plain string; the box only masks it on screen with '*'.
        /// </summary>
        public string Password
        {
            get { return uxPassword.Text; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.uxOkay = new Button();
            this.uxCancel = new Button();
            this._panel1 = new Panel();
            this.uxUser = new TextBox();
            this.uxDomain = new TextBox();
            this.uxPassword = new TextBox();
            this._label3 = new Label();
            this._label2 = new Label();
            this._label1 = new Label();
            this.uxMessage = new TextBox();
            this._panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // uxOkay
            // 
            this.uxOkay.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.uxOkay.DialogResult = DialogResult.OK;
            this.uxOkay.Location = new Point(225, 197);
            this.uxOkay.Name = "uxOkay";
            this.uxOkay.Size = new Size(100, 30);
            this.uxOkay.TabIndex = 3;
            this.uxOkay.Text = "&OK";
            this.uxOkay.UseVisualStyleBackColor = true;
            // 
            // uxCancel
            // 
            this.uxCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.uxCancel.DialogResult = DialogResult.Cancel;
            this.uxCancel.Location = new Point(12, 197);
            this.uxCancel.Name = "uxCancel";
            this.uxCancel.Size = new Size(100, 30);
            this.uxCancel.TabIndex = 4;
            this.uxCancel.Text = "&Cancel";
            this.uxCancel.UseVisualStyleBackColor = true;
            // 
            // _panel1
            // 
            this._panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this._panel1.Controls.Add(this.uxUser);
            this._panel1.Controls.Add(this.uxDomain);
            this._panel1.Controls.Add(this.uxPassword);
            this._panel1.Controls.Add(this._label3);
            this._panel1.Controls.Add(this._label2);
            this._panel1.Controls.Add(this._label1);
            this._panel1.Location = new Point(12, 90);
            this._panel1.Name = "_panel1";
            this._panel1.Size = new Size(313, 96);
            this._panel1.TabIndex = 8;
            // 
            // uxUser
            // 
            this.uxUser.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.uxUser.Location = new Point(90, 7);
            this.uxUser.Name = "uxUser";
            this.uxUser.Size = new Size(220, 22);
            this.uxUser.TabIndex = 13;
            // 
            // uxDomain
            // 
            this.uxDomain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.uxDomain.Location = new Point(90, 35);
            this.uxDomain.Name = "uxDomain";
            this.uxDomain.Size = new Size(220, 22);
            this.uxDomain.TabIndex = 12;
            // 
            // uxPassword
            // 
            this.uxPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.uxPassword.Location = new Point(90, 64);
            this.uxPassword.Name = "uxPassword";
            this.uxPassword.PasswordChar = '*';
            this.uxPassword.Size = new Size(220, 22);
            this.uxPassword.TabIndex = 11;
            // 
            // _label3
            // 
            this._label3.Location = new Point(3, 67);
            this._label3.Name = "_label3";
            this._label3.Size = new Size(81, 23);
            this._label3.TabIndex = 10;
            this._label3.Text = "Password:";
            // 
            // _label2
            // 
            this._label2.Location = new Point(3, 38);
            this._label2.Name = "_label2";
            this._label2.Size = new Size(81, 23);
            this._label2.TabIndex = 9;
            this._label2.Text = "Domain:";
            // 
            // _label1
            // 
            this._label1.Location = new Point(3, 10);
            this._label1.Name = "_label1";
            this._label1.Size = new Size(81, 23);
            this._label1.TabIndex = 8;
            this._label1.Text = "User:";
            // 
            // uxMessage
            // 
            this.uxMessage.Location = new Point(12, 13);
            this.uxMessage.Multiline = true;
            this.uxMessage.Name = "uxMessage";
            this.uxMessage.Size = new Size(313, 71);
            this.uxMessage.TabIndex = 9;
            this.uxMessage.Text = "The HTTP proxy used to connect to the ProperSync Licensing Server requires additional information for authentication.";
            // 
            // ProxyCredentials
            // 
            this.AcceptButton = this.uxOkay;
            this.AutoScaleDimensions = new SizeF(120F, 120F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this.uxCancel;
            this.ClientSize = new Size(337, 239);
            this.Controls.Add(this.uxMessage);
            this.Controls.Add(this._panel1);
            this.Controls.Add(this.uxCancel);
            this.Controls.Add(this.uxOkay);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProxyCredentials";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "Proxy Authentication";
            this.TopMost = true;
            this._panel1.ResumeLayout(false);
            this._panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
   }
}
