/*
 * Shows a message in a link label that is hidden until a non-empty message is set. Setting Message
 * clears earlier links, so AddLink must follow it. AddLink turns the first occurrence of a title
 * in the text into a clickable link that runs the given action. The label height is recomputed to
 * wrap at the parent's width on each set and on every layout panel resize.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace Obvirio.Telvivex.UI.Controls
{    
	/// <summary>
	/// Tweaked label user control that supports data link anchors
	/// </summary>
	internal class InformationBox : System.Windows.Forms.UserControl
	{
        private string message;
        private System.Windows.Forms.TableLayoutPanel layoutPanel;
        private System.Windows.Forms.LinkLabel uxLabel;
        private System.ComponentModel.IContainer components;

        public InformationBox()
        {
            InitializeComponent();

            Visible = false;
            uxLabel.Links.Clear();
        }

        public string Message
        {
            get { return message; }
            set 
            { 
                // Null is stored as an empty string, and null or empty hides the control. Links
                // are cleared because their positions referred to the previous text.
                message = value ?? "";
                if (String.IsNullOrEmpty(value)) { Visible = false; }
                else { Visible = true; }
                uxLabel.Text = message;
                uxLabel.Links.Clear();
                ResizeLabel();
            }
        }

        public void AddLink(string title, Action action)
        {
            if (!String.IsNullOrEmpty(title))
            {
                // Only the first occurrence is linked. An empty title or text that does not appear
                // adds nothing.
                var pos = uxLabel.Text.IndexOf(title);
                if (pos >= 0)
                {
                    var link = uxLabel.Links.Add(pos, title.Length);
                    link.Tag = action;
                }
            }
        }

		private void layoutPanel_Resize (object sender, System.EventArgs e)
		{
			ResizeLabel();
		}

		void ResizeLabel ()
		{
			if (Parent != null)
			{
                // Measures the wrapped height by fixing the width and briefly enabling AutoSize.
                // For example, a parent 300 wide with margins 3+3 and no label padding gives a
                // width of 294. Without a parent nothing changes.
                var centerWidth = Parent.Width - Parent.Margin.Horizontal - uxLabel.Padding.Horizontal;
				uxLabel.MinimumSize = new Size(centerWidth, 0);
				uxLabel.MaximumSize = new Size(centerWidth, 0);
				uxLabel.AutoSize = true;
				var newHeight = uxLabel.Height;
				uxLabel.AutoSize = false;
                uxLabel.Size = new Size(centerWidth, newHeight);
			}
		}

		private void uxLabel_LinkClicked (object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Tags that are not an Action are ignored.
			var action = e.Link.Tag as Action;
			if (action != null)
			{
				action();
			}
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

        #region Windows Forms Designer generated code

        private void InitializeComponent()
        {
            this.layoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.uxLabel = new System.Windows.Forms.LinkLabel();
            this.layoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // layoutPanel
            // 
            this.layoutPanel.AutoSize = true;
            this.layoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.layoutPanel.ColumnCount = 1;
            this.layoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.layoutPanel.Controls.Add(this.uxLabel, 0, 0);
            this.layoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.layoutPanel.Location = new System.Drawing.Point(0, 0);
            this.layoutPanel.Name = "layoutPanel";
            this.layoutPanel.RowCount = 1;
            this.layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.layoutPanel.Size = new System.Drawing.Size(100, 19);
            this.layoutPanel.TabIndex = 3;
            this.layoutPanel.Resize += new System.EventHandler(this.layoutPanel_Resize);
            // 
            // uxLabel
            // 
            this.uxLabel.AutoSize = true;
            this.uxLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.uxLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.uxLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.uxLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.AlwaysUnderline;
            this.uxLabel.LinkColor = System.Drawing.Color.Blue;
            this.uxLabel.Location = new System.Drawing.Point(0, 0);
            this.uxLabel.Margin = new System.Windows.Forms.Padding(0);
            this.uxLabel.Name = "uxLabel";
            this.uxLabel.Size = new System.Drawing.Size(100, 19);
            this.uxLabel.TabIndex = 1;
            this.uxLabel.TabStop = true;
            this.uxLabel.Text = "Status";
            this.uxLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.uxLabel_LinkClicked);
            // 
            // InformationBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.layoutPanel);
            this.MinimumSize = new System.Drawing.Size(100, 0);
            this.Name = "InformationBox";
            this.Size = new System.Drawing.Size(100, 19);
            this.layoutPanel.ResumeLayout(false);
            this.layoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
