/*
 * An Outlook folder property page, built on Add-in Express ADXOlPropertyPage, that hosts one
 * FolderPropertyPane and links its edits to the page's dirty and apply cycle. Load fills the pane
 * while isLoading is set, so change events raised during filling do not mark the page dirty. Later
 * PropertyChanged events set isDirty and call OnStatusChange. The Dirty handler reports that flag,
 * and Apply saves the pane and clears it.
 */
using System;
using System.Windows.Forms;
using AddinExpress.MSO;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Obvirio.Telvivex.UI.Settings
{
    /// <summary>
    /// The ProgId, Guid and ComVisible attributes expose the page as a COM class, so Outlook can
    /// create it by those identifiers.
    /// </summary>
    [ProgId("Obvirio.ProperSync.FolderPropertyPage")]
    [Guid("5E0DDA35-58B2-421B-9637-BBC861763EF7")]
    [ComVisible(true)]
    public class FolderPropertyPage : ADXOlPropertyPage
    {
        private bool isDirty;
        private bool isLoading;
        private FolderPropertyPane uxFolderPropertyPane;
        private System.ComponentModel.Container components;

        private Util.ILogger Log = LogManager.Create(typeof(FolderPropertyPage));
        
        public FolderPropertyPage()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();

            uxFolderPropertyPane.PropertyChanged += new PropertyChangedEventHandler(uxPropertyPane_PropertyChanged);
        }

        private void uxPropertyPane_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!isLoading)
            {
                isDirty = true;
                OnStatusChange();
            }
        }

        private void this_Dirty(object sender, ADXDirtyEventArgs e)
        {
            e.Dirty = isDirty;
        }

        private void this_Apply(object sender, EventArgs e)
        {
            try
            {
                uxFolderPropertyPane.SaveSettings();
                isDirty = false;
            }
            catch (Exception x)
            {
                // On failure isDirty stays true, so the page still reports unsaved changes.
                Log.Critical(x);
                MessageBox.Show("Settings could not be saved.");
            }
        }

        private void this_Load(object sender, EventArgs e)
        {
            try
            {
                isLoading = true;
                uxFolderPropertyPane.LoadSettings();
            }
            finally
            {
                isLoading = false;
            }
        }

        private void InitializeComponent()
        {
            this.uxFolderPropertyPane = new FolderPropertyPane();
            this.SuspendLayout();
            // 
            // uxFolderPropertyPane
            // 
            this.uxFolderPropertyPane.Location = new System.Drawing.Point(0, 0);
            this.uxFolderPropertyPane.MaximumSize = new System.Drawing.Size(378, 352);
            this.uxFolderPropertyPane.MinimumSize = new System.Drawing.Size(378, 352);
            this.uxFolderPropertyPane.Name = "uxFolderPropertyPane";
            this.uxFolderPropertyPane.Size = new System.Drawing.Size(378, 352);
            this.uxFolderPropertyPane.TabIndex = 0;
            // 
            // FolderPropertyPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.uxFolderPropertyPane);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "FolderPropertyPage";
            this.Size = new System.Drawing.Size(378, 352);
            this.Dirty += new ADXDirty_EventHandler(this.this_Dirty);
            this.Apply += new System.EventHandler(this.this_Apply);
            this.Load += new System.EventHandler(this.this_Load);
            this.ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
