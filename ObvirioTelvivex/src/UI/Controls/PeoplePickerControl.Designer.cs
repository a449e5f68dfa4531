namespace Obvirio.Telvivex.UI.Controls
{
	partial class PeoplePickerControl
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.uxPick = new System.Windows.Forms.Button();
			this.uxLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.uxPickerList = new PeoplePickerListControl();
			this.uxLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// uxPick
			// 
			this.uxPick.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.uxPick.Location = new System.Drawing.Point(116, 2);
			this.uxPick.Margin = new System.Windows.Forms.Padding(2);
			this.uxPick.Name = "uxPick";
			this.uxPick.Size = new System.Drawing.Size(32, 24);
			this.uxPick.TabIndex = 0;
			this.uxPick.Text = "++";
			this.uxPick.Click += new System.EventHandler(this.uxPick_Click);
			// 
			// uxLayoutPanel1
			// 
			this.uxLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.uxLayoutPanel1.AutoSize = true;
			this.uxLayoutPanel1.ColumnCount = 2;
			this.uxLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.uxLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.uxLayoutPanel1.Controls.Add(this.uxPickerList, 0, 0);
			this.uxLayoutPanel1.Controls.Add(this.uxPick, 1, 0);
			this.uxLayoutPanel1.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.AddColumns;
			this.uxLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.uxLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
			this.uxLayoutPanel1.MinimumSize = new System.Drawing.Size(0, 28);
			this.uxLayoutPanel1.Name = "uxLayoutPanel1";
			this.uxLayoutPanel1.RowCount = 1;
			this.uxLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.uxLayoutPanel1.Size = new System.Drawing.Size(150, 28);
			this.uxLayoutPanel1.TabIndex = 2;
			// 
			// uxPickerList
			// 
			this.uxPickerList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.uxPickerList.AutoSize = true;
			this.uxPickerList.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.uxPickerList.Location = new System.Drawing.Point(0, 3);
			this.uxPickerList.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
			this.uxPickerList.MinimumSize = new System.Drawing.Size(10, 22);
			this.uxPickerList.Name = "uxPickerList";
			this.uxPickerList.Size = new System.Drawing.Size(114, 22);
			this.uxPickerList.TabIndex = 1;
			// 
			// PeoplePickerControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.Controls.Add(this.uxLayoutPanel1);
			this.Name = "PeoplePickerControl";
			this.Size = new System.Drawing.Size(150, 28);
			this.uxLayoutPanel1.ResumeLayout(false);
			this.uxLayoutPanel1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button uxPick;
		private System.Windows.Forms.TableLayoutPanel uxLayoutPanel1;
		private PeoplePickerListControl uxPickerList;
	}
}
