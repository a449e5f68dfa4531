/*
 * A user control that pairs a check box with a date picker, where ticking the box enables the
 * picker. The control's own Enabled property stands for that tick. Required forces the tick on and
 * locks the box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI.Controls
{
    public class DateTimeControl : UserControl
    {
        private bool _required;

        private IContainer components;
        private CheckBox uxEnabled;
        private DateTimePicker uxDateTime;

        public DateTimeControl()
        {
            InitializeComponent();
        }

        public bool Required
        {
            get { return _required; }
            set
            {
                _required = value;
                // A required date cannot be switched off, so the box is disabled and then forced
                // checked.
                uxEnabled.Enabled = !_required;
                if (_required) Enabled = true;
            }
        }

        /// <summary>
        /// Hides Control.Enabled: here it means a date is chosen, while the control itself stays
        /// usable; code holding a plain Control reference still reaches the base property.
        /// </summary>
        public new bool Enabled
        {
            get { return uxEnabled.Checked; }
            set
            {
                uxEnabled.Checked = value;
                // Set directly too, because CheckedChanged does not fire when Checked is set to
                // the value it already has.
                uxDateTime.Enabled = value;
            }
        }

        [Obsolete]
        public CheckBox EnableBox
        {
            get { return uxEnabled; }
        }

        public DateTimePicker DateTime
        {
            get { return uxDateTime; }
        }

        private void uxEnabled_CheckedChanged(object sender, EventArgs e)
        {
            uxDateTime.Enabled = uxEnabled.Checked;
        }

        private void DateTimeControl_Load(object sender, EventArgs e)
        {
            // Syncs once at load, since the designer leaves the box unchecked but the picker
            // enabled.
            uxDateTime.Enabled = uxEnabled.Checked;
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
            this.uxEnabled = new CheckBox();
            this.uxDateTime = new DateTimePicker();
            this.SuspendLayout();
            // 
            // uxEnabled
            // 
            this.uxEnabled.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.uxEnabled.AutoSize = true;
            this.uxEnabled.Location = new Point(2, 2);
            this.uxEnabled.Margin = new Padding(2, 2, 2, 2);
            this.uxEnabled.Name = "uxEnabled";
            this.uxEnabled.Size = new Size(15, 14);
            this.uxEnabled.TabIndex = 0;
            this.uxEnabled.UseVisualStyleBackColor = true;
            this.uxEnabled.CheckedChanged += new EventHandler(this.uxEnabled_CheckedChanged);
            // 
            // uxDateTime
            // 
            this.uxDateTime.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.uxDateTime.Location = new Point(15, 0);
            this.uxDateTime.Margin = new Padding(2, 2, 2, 2);
            this.uxDateTime.Name = "uxDateTime";
            this.uxDateTime.Size = new Size(181, 20);
            this.uxDateTime.TabIndex = 1;
            // 
            // DateTimeControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.uxDateTime);
            this.Controls.Add(this.uxEnabled);
            this.Margin = new Padding(2, 2, 2, 2);
            this.Name = "DateTimeControl";
            this.Size = new Size(200, 22);
            this.Load += new EventHandler(this.DateTimeControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
