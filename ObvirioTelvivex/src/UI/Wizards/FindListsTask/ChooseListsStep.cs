/*
 * A wizard step that shows the found task lists in a checkable ListView split into two groups,
 * already connected and new, and returns the checked new lists through OutSelectedTaskLists.
 * InFoundTaskLists and StepController must be set before StepStarted, which subscribes to Validate
 * and builds the view. A list counts as connected when the settings manager has
 * FolderSourceSettings for the default Tasks folder and the source GUID computed from the list's
 * web URL and id; those rows start checked and are locked that way. Each check change recomputes
 * the selection and asks the controller to revalidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Obvirio.Telvivex.Config;
using static Obvirio.Telvivex.RemoteAccess.SP.SiteAccess;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;
using OutlookFolder = Microsoft.Office.Interop.Outlook.Folder;

namespace Obvirio.Telvivex.UI.Wizards.FindListsTask
{
    internal class ChooseListsStep : Wizard.InteriorWizardPage, Wizard.IWizardStep
    {
        private System.Windows.Forms.CheckBox uxSelectAll;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView uxAvailableLists;

        /// <summary>
        /// Both properties read AddinModule.Active on every access rather than caching the manager
        /// or session.
        /// </summary>
        private SharedSettingsManager SettingManager { get { return AddinModule.Active.SettingManager; } }
        private Microsoft.Office.Interop.Outlook.NameSpace Session { get { return AddinModule.Active.Session; } }

        public IEnumerable<ListInfo> InFoundTaskLists { get; set; }
        public IEnumerable<ListInfo> OutSelectedTaskLists { get; set; }
        public Wizard.IWizardStepController StepController { protected get; set; }

        private const string ExistingGroupName = "Already Connected Lists";
        private const string NewGroupName = "New Lists";

        #region Public

        public ChooseListsStep()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Validate must be hooked before Init, because Init's handlers call Revalidate on the
        /// controller.
        /// </summary>
        public void StepStarted(object state)
        {
            StepController.Validate += StepController_Validate;
            Init();
        }

        #endregion

        #region Private

        /// <summary>
        /// The step is Complete only when at least one new list is checked; connected lists never
        /// count.
        /// </summary>
        private Wizard.WizardStepStates StepController_Validate(object sender)
        {
            if (null != OutSelectedTaskLists && OutSelectedTaskLists.Any())
                return UI.Wizard.WizardStepStates.Complete;

            return UI.Wizard.WizardStepStates.Incomplete;
        }

        private IEnumerable<ListInfo> GetSelectedLists()
        {
            var result = new List<ListInfo>();

            // Only the New group is scanned, so pre-checked connected rows never reach
            // OutSelectedTaskLists.
            ListViewGroup group = uxAvailableLists.Groups[NewGroupName];
            foreach (ListViewItem item in group.Items)
            {
                if (item.Checked)
                {
                    result.Add((ListInfo)item.Tag);
                }
            }

            return result;
        }

        private void Init()
        {
            SetListViewProperties();
            
            this.uxAvailableLists.Groups.Add(new ListViewGroup(ExistingGroupName, ExistingGroupName));
            this.uxAvailableLists.Groups.Add(new ListViewGroup(NewGroupName, NewGroupName));
            // Select All is reset only after the groups are recreated, because its CheckedChanged
            // handler looks up the New group by name and would get null before that.
            // OutSelectedTaskLists is cleared afterwards so Validate reports Incomplete until a
            // row is checked.
            this.uxSelectAll.Checked = false;
            this.OutSelectedTaskLists = null;


            OutlookId folderId;
            // The using block disposes the folder wrapper once its id has been captured; folderId
            // identifies the default Tasks folder for the settings lookups below.
            using (var uiOLFolder = OutlookFX.GetDefaultTasksFolder(this.Session))
            {
                OutlookFolder folder = uiOLFolder.RCW;
                folderId = new OutlookId(folder);
            }

            IEnumerable<ListInfo> availableLists = this.InFoundTaskLists;
            if (null != availableLists)
            {
                foreach (ListInfo info in availableLists)
                {
                    var temp = new List<string>();
                    temp.Add(info.ListName);
                    // Formatting with "{0}" turns WebUrl into text, and a null URL becomes an
                    // empty string.
                    temp.Add(String.Format("{0}",info.WebUrl));
                    ListViewItem lvi = this.CreateRow(temp);
                    lvi.EnsureVisible();

                    Guid listId = new Guid(info.ListId);
                    Guid sourceId = SourceController.ComputeSourceGuid(info.WebUrl, listId);
                    FolderSourceSettings folderSource = this.SettingManager.GetFolderSourceSettings(folderId, sourceId);

                    // A stored folder-source link means the list is already connected, so the row
                    // goes in the existing group and starts checked.
                    if (null != folderSource)
                    {
                        lvi.Group = uxAvailableLists.Groups[ExistingGroupName];
                        lvi.Checked = true;
                    }
                    else
                    {
                        lvi.Group = uxAvailableLists.Groups[NewGroupName];
                    }
                    // The Tag holds the ListInfo that GetSelectedLists reads back.
                    lvi.Tag = info;
                    uxAvailableLists.Items.Add(lvi);
                }
                // The check handlers are attached after the loop, so pre-checking connected rows
                // does not trigger selection recomputes or the locking logic during the fill.
                uxAvailableLists.ItemCheck += this.uxAvailableLists_ItemCheck;
                uxAvailableLists.ItemChecked += this.uxAvailableLists_ItemChecked;
                uxContent.Controls.Add(this.uxAvailableLists);
            }
        }

        /// <summary>
        /// The first cell is left empty for the narrow checkbox column, so ("Team Tasks", url)
        /// produces the cells "", "Team Tasks" and url.
        /// </summary>
        private ListViewItem CreateRow(IEnumerable<string> columns)
        {
            var lvi = new ListViewItem(String.Empty);

            foreach(string s in columns)
            {
                lvi.SubItems.Add(s);
            }

            return lvi;
        }
        
        private void SetListViewProperties()
        {
            // Items, groups and columns are cleared so that a repeated Init rebuilds the view from
            // scratch.
            uxAvailableLists.Items.Clear();
            uxAvailableLists.Groups.Clear();
            uxAvailableLists.Columns.Clear();

            this.uxAvailableLists.View = System.Windows.Forms.View.Details;
            this.uxAvailableLists.AllowColumnReorder = true;
            this.uxAvailableLists.MultiSelect = true;
            this.uxAvailableLists.CheckBoxes = true;
            this.uxAvailableLists.FullRowSelect = true;
            this.uxAvailableLists.GridLines = true;
            this.uxAvailableLists.Sorting = SortOrder.Ascending;

            // The 20-pixel blank column is where the row checkbox appears; list names and URLs
            // follow it.
            this.uxAvailableLists.Columns.Add(" ", (int)20, HorizontalAlignment.Left);
            this.uxAvailableLists.Columns.Add("List Name", (int)100, HorizontalAlignment.Left);
            this.uxAvailableLists.Columns.Add("URL", (int)200, HorizontalAlignment.Left);

            this.uxAvailableLists.ShowGroups = true;
        }

        /// <summary>
        /// ItemCheck fires before the state changes, so forcing NewValue to Checked keeps connected
        /// rows checked whatever the user clicks.
        /// </summary>
        private void uxAvailableLists_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            ListViewItem item = uxAvailableLists.Items[e.Index];
            
            if (item.Group.Name == ExistingGroupName)
            {
                e.NewValue = CheckState.Checked;
            }
        }

        /// <summary>
        /// ItemChecked fires after the change, so GetSelectedLists already sees the new state.
        /// </summary>
        private void uxAvailableLists_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            this.OutSelectedTaskLists = this.GetSelectedLists();
            StepController.Revalidate();
        }

        /// <summary>
        /// Only rows in the New group are toggled. Each assignment also raises ItemChecked, and the
        /// selection is recomputed once more after the loop.
        /// </summary>
        private void uxSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            ListViewGroup group = uxAvailableLists.Groups[NewGroupName];
            foreach (ListViewItem item in group.Items)
            {
                item.Checked = uxSelectAll.Checked;
            }

            this.OutSelectedTaskLists = this.GetSelectedLists();
            StepController.Revalidate();
        }

        #endregion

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
            this.uxSelectAll = new System.Windows.Forms.CheckBox();
            this.uxAvailableLists = new System.Windows.Forms.ListView();
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
            this.uxContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // uxContent
            // 
            this.uxContent.Controls.Add(this.uxAvailableLists);
            this.uxContent.Controls.Add(this.uxSelectAll);
            // 
            // uxSelectAll
            // 
            this.uxSelectAll.AutoSize = true;
            this.uxSelectAll.Location = new System.Drawing.Point(5, 16);
            this.uxSelectAll.Name = "uxSelectAll";
            this.uxSelectAll.Size = new System.Drawing.Size(69, 17);
            this.uxSelectAll.TabIndex = 5;
            this.uxSelectAll.Text = "Select All";
            this.uxSelectAll.UseVisualStyleBackColor = true;
            this.uxSelectAll.CheckedChanged += new System.EventHandler(this.uxSelectAll_CheckedChanged);
            // 
            // uxAvailableLists
            // 
            this.uxAvailableLists.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.uxAvailableLists.Location = new System.Drawing.Point(3, 39);
            this.uxAvailableLists.Name = "uxAvailableLists";
            this.uxAvailableLists.Size = new System.Drawing.Size(427, 178);
            this.uxAvailableLists.TabIndex = 7;
            this.uxAvailableLists.UseCompatibleStateImageBehavior = false;
            // 
            // ChooseListsStep
            // 
            this.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.Appearance.Options.UseBackColor = true;
            this.Name = "ChooseListsStep";
            this.PageTitle = "Choose task lists";
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
            this.uxContent.ResumeLayout(false);
            this.uxContent.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
