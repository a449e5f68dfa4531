/*
 * Provides an Outlook property page, registered for COM under a fixed GUID and ProgId, that wraps
 * one settings pane and reports whether it holds unsaved edits. Property changes raised by the
 * pane mark the page dirty and notify the host, except while settings are being loaded. The host's
 * Dirty query reads that flag, and Apply saves the pane's settings and clears it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace Obvirio.Telvivex.UI.Settings
{
    [ComVisible(true)]
    [Guid("DCF16290-D286-47BA-B2C2-C300563EF1F3")]
    [ProgId("Obvirio.ProperSync.PropertyPage")]
    public class AddinPropertyPage : ADXOlPropertyPage
    {
        private System.ComponentModel.IContainer components = null;
        private AddinPropertyPane uxPropertyPane;
        private bool isDirty;
        /// <summary>
        /// Set only during this_Load, so that changes the pane raises while loading its settings
        /// don't mark the page dirty.
        /// </summary>
        private bool inLoad;

        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.uxPropertyPane = new AddinPropertyPane();
            this.SuspendLayout();
            // uxPropertyPane
            this.uxPropertyPane.Location = new System.Drawing.Point(0, 0);
            this.uxPropertyPane.Margin = new System.Windows.Forms.Padding(0);
            this.uxPropertyPane.MaximumSize = new System.Drawing.Size(378, 352);
            this.uxPropertyPane.MinimumSize = new System.Drawing.Size(378, 352);
            this.uxPropertyPane.Name = "uxPropertyPane";
            this.uxPropertyPane.Size = new System.Drawing.Size(378, 352);
            this.uxPropertyPane.TabIndex = 0;
            // AddinPropertyPage
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.uxPropertyPane);
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.Name = "AddinPropertyPage";
            this.Size = new System.Drawing.Size(378, 352);
            this.Dirty += new AddinExpress.MSO.ADXDirty_EventHandler(this.this_Dirty);
            this.Apply += new System.EventHandler(this.this_Apply);
            this.Load += new System.EventHandler(this.this_Load);
            this.ResumeLayout(false);
        }

        public AddinPropertyPage()
        {
            InitializeComponent();
            uxPropertyPane.PropertyChanged += new PropertyChangedEventHandler( uxPropertyPane_PropertyChanged );
        }

        private void uxPropertyPane_PropertyChanged( Object sender, PropertyChangedEventArgs e )
        {
            if ( !inLoad )
            {
                this.isDirty = true;
                OnStatusChange();
            }
        }

        private void this_Dirty( Object sender, ADXDirtyEventArgs e )
        {
            e.Dirty = this.isDirty;
        }

        private void this_Apply( Object sender, EventArgs e )
        {
            uxPropertyPane.SaveSettings();
            this.isDirty = false;
        }

        private void this_Load( Object sender, EventArgs e )
        {
            try
            {
                this.inLoad = true;
                uxPropertyPane.LoadSettings();
            }
            finally
            {
                this.inLoad = false;
            }
        }
    }
}
