/*
 * Shows and edits the sync settings for one Outlook folder and its remote source. The constructor
 * stores the folder, then Init must be called with a SettingGroup to fill the controls from the
 * folder, source and folder-source settings, which are kept as the originals. After the dialog
 * closes, the Get methods build new settings objects from the controls; the folder and
 * folder-source ones start from a clone of the originals so that fields this window does not show
 * carry over. Saving a chosen category may create a "[PS] - " copy of it in Outlook. Reminders are
 * stored as a TimeSpan, where MinValue means always, MaxValue means never and any other value is
 * an age in days.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.UI;
using Obvirio.Telvivex.Schema;
using Obvirio.Telvivex.Schema.SP;

namespace Obvirio.Telvivex.UI.Settings
{
    internal partial class SettingsWindow : XtraForm
    {
        /// <summary>
        /// Respresents the tuple of category name and category itself. If the category is null, we just use 'none'.
        /// </summary>
        private class CategoryItem
        {
            /// <summary>
            /// Text shown in the combo; the first entry, "(None)", is the only one built without a
            /// Category.
            /// </summary>
            public string CategoryName;
            /// <summary>
            /// A null Category is read by GetFolderSourceSettings as "no category", so that setting
            /// is saved as null.
            /// </summary>
            public Category Category;

            public override string ToString()
            {
                return CategoryName;
            }
        }

        /// <summary>
        /// One entry of the default-view combo: Title is shown, Value is stored in
        /// DefaultOutlookView, and a null Value means keep the current view.
        /// </summary>
        private class GenericItem
        {
            public string Title;
            public string Value;

            public override string ToString()
            {
                return Title;
            }
        }

        /// <summary>
        /// These three strings are also the items of uxReminderMode in InitializeComponent.
        /// ReminderModeChanged selects by them and ReminderModeFromText parses them back, so a
        /// change here changes both the display and the matching.
        /// </summary>
        private const string Never = "never";
        private const string Always = "always";
        private const string NewerThan = "less than";
        private ILogger Log = LogManager.Create(typeof(SettingsWindow));
        /// <summary>
        /// All three are set by Init and only read afterwards; the Get methods build from them
        /// instead of changing them in place.
        /// </summary>
        private FolderSettings fSetting; // original
        private SourceSettings sSetting; // original
        private FolderSourceSettings fsSetting; // original
        private Microsoft.Office.Interop.Outlook.Folder folderContext; // the MAPIFolder that we are viewing the settings for

        /// <summary>
        /// Read from AddinModule.Active on each access rather than cached in this window, as are
        /// the properties below.
        /// </summary>
        private NameSpace Session
        {
            get { return AddinModule.Active.Session; }
        }

        private ControllerManager ControllerManager
        {
            get { return AddinModule.Active.ControllerManager; }
        }

        private IAtomicTxProvider AtxP
        {
            get { return AddinModule.Active.AtxP; }
        }

        /// <summary>
        /// Used only by uxUpdateSchema_Click.
        /// </summary>
        [Obsolete]
        private ShadowAccess Shadow
        {
            get { return AddinModule.Active.Shadow; }
        }

        /// <summary>
        /// Only stores the folder; the controls keep their InitializeComponent defaults until Init
        /// runs.
        /// </summary>
        public SettingsWindow(Microsoft.Office.Interop.Outlook.Folder folder)
        {
            InitializeComponent();
            this.folderContext = folder;
        }

        /// <summary>
        /// Must run before any Get method, because those read the fields set here. Each call
        /// appends items to the combos.
        /// </summary>
        public void Init(SettingGroup settingGroup, RemoteSchema schema)
        {
            // Only the group itself is checked; a null FolderSettings, SourceSettings or
            // FolderSourceSettings inside it fails at its first use below.
            if (settingGroup == null)
                throw new ArgumentNullException("settingGroup");

            this.fSetting = settingGroup.FolderSettings;
            this.sSetting = settingGroup.SourceSettings;
            this.fsSetting = settingGroup.FolderSourceSettings;

            // Header titles
            uxSourceTitle.Text = sSetting.SourceName;
            uxFolderTitle.Text = this.folderContext.Name;

            // Folder/source page
            uxSourceName.Text = sSetting.SourceName;
            uxWebUrl.Text = sSetting.WebUrl.ToString();
            // "B" formats the GUID as 32 hex digits in hyphenated groups inside braces.
            uxListGuid.Text = sSetting.ListGuid.ToString("B"); // brackets
            
            // populate the category thingy
            InitSourceCategoryCombo();

            // allow task-specific options
            if (folderContext.DefaultItemType != OlItemType.olTaskItem)
            {
                // For non-task folders the my-task combo is never filled, so it has no items to
                // select when GetFolderSourceSettings reads it.
                uxTaskPanel.Enabled = false;
            }
            else
            {
                InitMyTaskCategoryCombo();
            }

            // sync rules...
            var allowAttachFlag = FolderSourceSettings.LocalCreateRules.AllowAttach;
            // The box is checked only when every bit of the flag is set; for a single-bit flag
            // this is the same as testing that bit.
            uxAllowAttach.Checked = (fsSetting.LocalCreateRule & allowAttachFlag) == allowAttachFlag;

            var autoAttachFlag = FolderSourceSettings.LocalCreateRules.AutoAttach;
            uxAutoAttach.Checked = (fsSetting.LocalCreateRule & autoAttachFlag) == autoAttachFlag;

            var deleteFlags = FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote
                | FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote;
            // Uses != 0, so either delete flag alone checks the box. Saving while checked then
            // sets both flags: a rule holding only DeleteOwnRemote comes back with
            // DeleteOtherRemote added too.
            uxDeleteRemoteOnLocalDelete.Checked = (fsSetting.LocalDeleteRule & deleteFlags) != 0;

            var addNewRemoteFlag = FolderSourceSettings.RemoteCreateRules.AutoCreateLocal;
            uxAddNewRemote.Checked = (fsSetting.RemoteCreateRule & addNewRemoteFlag) == addNewRemoteFlag;

            var syncCatFlag = FolderSourceSettings.CategorySyncRules.SyncCategories;
            uxSyncSpCategories.Checked = (fsSetting.CategorySyncRule & syncCatFlag) == syncCatFlag;

            // Setup the taskFolderOptions

            var defaultViewItems = uxDefaultView.Properties.Items;
            // The null Value also matches a null DefaultOutlookView in the lookup below, so a
            // folder with no stored view shows "(Use current)".
            defaultViewItems.Add(new GenericItem { Title = "(Use current)", Value = null });
            defaultViewItems.Add(new GenericItem { Title = "My Tasks", Value = "myTasks" });
            defaultViewItems.Add(new GenericItem { Title = "All Tasks", Value = "allTasks" });

            // select current item
            GenericItem currentItem = uxDefaultView.Properties.Items
                .OfType<GenericItem>()
                .Where(i => i.Value == this.fsSetting.DefaultOutlookView)
                .FirstOrDefault();

            // A stored view other than null, "myTasks" or "allTasks" selects nothing, and
            // GetFolderSourceSettings then saves the view as null.
            if (currentItem != null)
            {
                uxDefaultView.SelectedItem = currentItem;
            }

            var downloadMyTaskFlag = FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks;
            uxDownloadOnlyMyTasks.Checked = (fsSetting.TaskSyncRule & downloadMyTaskFlag) == downloadMyTaskFlag;

            // Source schema
            if (schema != null)
            {
                // With a null schema the label keeps its "[updated at]" placeholder text.
                if (schema.LastSuccesfulDownloadTime != null)
                {
                    DateTime schemaLastDownloaded = schema.LastSuccesfulDownloadTime.Value.ToLocalTime();
                    uxSchemaUpdatedAt.Text = schemaLastDownloaded.ToString();
                }
                else
                {
                    uxSchemaUpdatedAt.Text = "Never";
                }
            }

            // Runs last, so the reminder combo and spin edit reflect the folder setting when the
            // dialog opens.
            InitReminderThreshold(fSetting.ReminderThreshold);
        }

        /// <summary>
        /// Converts the stored TimeSpan back into a combo mode. For the two sentinels the spin edit
        /// gets the default threshold, so switching to the days mode starts from that value.
        /// Example: 7 days gives the days mode with the spin edit showing 7.
        /// </summary>
        private void InitReminderThreshold(TimeSpan threshold)
        {
            if (threshold == TimeSpan.MinValue)
            {
                ReminderModeChanged(ReminderModes.Always, FolderSettings.DefaultReminderThreshold);
            }
            else if (threshold == TimeSpan.MaxValue)
            {
                ReminderModeChanged(ReminderModes.Never, FolderSettings.DefaultReminderThreshold);
            }
            else
            {
                ReminderModeChanged(ReminderModes.NewerThan, threshold);
            }
        }

        // fill the category combo and select the appropriate item
        private void InitSourceCategoryCombo()
        {
            InitCategoryCombo(uxCategoryName, fsSetting.MappedCategory);
        }

        private void InitMyTaskCategoryCombo()
        {
            InitCategoryCombo(uxMyTaskCategoryName, fsSetting.MyTaskCategory);
        }

        /// <summary>
        /// Index 0 is always "(None)", followed by the session's categories in their enumeration
        /// order. The current value is matched by exact name; a null or unknown name selects
        /// "(None)". Saved names carry the "[PS] - " prefix, so they match here because
        /// AddOutlookCategory created that category in the session.
        /// </summary>
        private void InitCategoryCombo(ComboBoxEdit combo, string currentValue)
        {
            ComboBoxItemCollection items = combo.Properties.Items;

            // first add the no category item
            items.Add(new CategoryItem { CategoryName = "(None)" });

            foreach (Category category in this.Session.Categories)
            {
                items.Add(new CategoryItem { CategoryName = category.Name, Category = category });
            }

            // now select the current category
            CategoryItem blunt = items.OfType<CategoryItem>()
                .Where(item => item.CategoryName == currentValue)
                .FirstOrDefault();

            if (blunt != null)
            {
                combo.SelectedItem = blunt;
            }
            else
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Only the title is editable; the GUIDs and URL are copied from the original.
        /// </summary>
        public SourceSettings GetSourceSettings()
        {
            return new SourceSettings()
            {
                SourceGuid = sSetting.SourceGuid,   // Not editable
                SourceName = uxSourceName.Text,
                WebUrl = sSetting.WebUrl,           // Not editable
                ListGuid = sSetting.ListGuid        // Not editable
            };
        }

        /// <summary>
        /// Applies an Outlook view to folderContext, not to a folder taken from the argument.
        /// "myTasks" applies the view named "My Tasks" and "allTasks" applies the one named "Simple
        /// List". Any other value, including null, changes nothing. The loops do not stop at the
        /// first match, so every view with that name is applied.
        /// </summary>
        [Obsolete("This just feels bad here")]
        public void ApplyTaskFolderViewSettings(FolderSourceSettings fsSetting)
        {
            if (fsSetting == null)
                throw new ArgumentNullException("fsSetting");

            string view = fsSetting.DefaultOutlookView;

            if (view == "myTasks")
            {
                // Apply the My Tasks view
                foreach (Microsoft.Office.Interop.Outlook.View v in folderContext.Views)
                {
                    if (v != null && v.Name.Equals("My Tasks"))
                    {
                        v.Apply();
                    }
                }
            }
            else if (view == "allTasks")
            {
                // Apply the All tasks view
                foreach (Microsoft.Office.Interop.Outlook.View v in folderContext.Views)
                {
                    if (v != null && v.Name.Equals("Simple List"))
                    {
                        v.Apply();
                    }
                }
            }
        }

        /// <summary>
        /// Based on the settings in the UI, returns the FolderSettings
        /// that should be used to save returned values to.
        /// </summary>
        public FolderSettings GetFolderSettings()
        {
            // Only ReminderThreshold is changed on the clone; all other folder fields come from
            // the original.
            var fSetting = new Cloner().Clone(this.fSetting);
            
            // Always overwritten, because ReminderModeFromText returns one of the three modes and
            // each has a branch below.
            TimeSpan threshold = TimeSpan.FromDays(0);
            var reminderMode = ReminderModeFromText(uxReminderMode.Text);

            if (reminderMode == ReminderModes.Always)
            {
                threshold = TimeSpan.MinValue;
            }
            else if (reminderMode == ReminderModes.Never)
            {
                threshold = TimeSpan.MaxValue;
            }
            else if (reminderMode == ReminderModes.NewerThan)
            {
                // A spin value of 14 gives TimeSpan.FromDays(14). When EditValue is a decimal,
                // Convert.ToInt32 rounds it to the nearest whole number, with ties going to the
                // even one.
                int days = Convert.ToInt32(uxReminderThreshold.EditValue);
                threshold = TimeSpan.FromDays(days);
            }

            fSetting.ReminderThreshold = threshold;

            return fSetting;
        }

        public FolderSourceSettings GetFolderSourceSettings()
        {
            // Each rule below sets or clears only its own bits, so any other bits in the cloned
            // rules survive.
            FolderSourceSettings retVal = new Cloner().Clone(this.fsSetting);

            if (uxAllowAttach.Checked)
            {
                retVal.LocalCreateRule |= FolderSourceSettings.LocalCreateRules.AllowAttach;
            }
            else
            {
                retVal.LocalCreateRule &= ~FolderSourceSettings.LocalCreateRules.AllowAttach;
            }

            if (uxAutoAttach.Checked)
            {
                retVal.LocalCreateRule |= FolderSourceSettings.LocalCreateRules.AutoAttach;
            }
            else
            {
                retVal.LocalCreateRule &= ~FolderSourceSettings.LocalCreateRules.AutoAttach;
            }

            if (uxDeleteRemoteOnLocalDelete.Checked)
            {
                retVal.LocalDeleteRule |= FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote
                    | FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote;
            }
            else
            {
                // Clearing both bits at once: ~A & ~B equals ~(A | B).
                retVal.LocalDeleteRule &= ~FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote
                    & ~FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote;
            }

            if (uxAddNewRemote.Checked)
            {
                retVal.RemoteCreateRule |= FolderSourceSettings.RemoteCreateRules.AutoCreateLocal;
            }
            else
            {
                retVal.RemoteCreateRule &= ~FolderSourceSettings.RemoteCreateRules.AutoCreateLocal;
            }

            // Categories - step 1: Get the SOURCE category name
            CategoryItem sourceCatItem = (CategoryItem)uxCategoryName.SelectedItem;
            // A null item or a null Category ("(None)") means no mapping.
            if (sourceCatItem != null && sourceCatItem.Category != null)
            {
                string catName = sourceCatItem.CategoryName;

                // Categories - step 2: Make sure the category begins with [PS]
                if (!catName.StartsWith("[PS] - "))
                {
                    catName = "[PS] - " + catName;

                    AddOutlookCategory(catName, sourceCatItem.Category);
                }

                retVal.MappedCategory = catName;
            }
            else
            {
                // No category means no mapping
                retVal.MappedCategory = null;
            }

            // Categories - step 1: Get the MY TASK category name
            CategoryItem myCatItem = (CategoryItem)uxMyTaskCategoryName.SelectedItem;
            if (myCatItem != null && myCatItem.Category != null)
            {
                // Falls back to "Default" when the item has no name.
                string catName = myCatItem.CategoryName ?? "Default";

                // Categories - step 2: Make sure the category begins with [PS]
                if (!catName.StartsWith("[PS] - "))
                {
                    catName = "[PS] - " + catName;

                    AddOutlookCategory(catName, myCatItem.Category);
                }

                retVal.MyTaskCategory = catName;
            }
            else
            {
                // No category means nothing set
                retVal.MyTaskCategory = null;
            }

            // Category sync...
            if (uxSyncSpCategories.Enabled && uxSyncSpCategories.Checked)
            {
                retVal.CategorySyncRule = FolderSourceSettings.CategorySyncRules.SyncCategories;
            }
            else
            {
                retVal.CategorySyncRule &= ~FolderSourceSettings.CategorySyncRules.SyncCategories;
            }

            // Rebuilt from zero, so DownloadOnlyMyTasks is the only task rule bit that can come
            // back set.
            retVal.TaskSyncRule = 0x0;
            if (uxDownloadOnlyMyTasks.Checked)
            {
                retVal.TaskSyncRule |= FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks;
            }

            // No selection is saved as null, the same as "(Use current)".
            if (uxDefaultView.SelectedItem != null)
            {
                retVal.DefaultOutlookView = ((GenericItem)uxDefaultView.SelectedItem).Value;
            }
            else
            {
                retVal.DefaultOutlookView = null;
            }

            return retVal;
        }

        /// <summary>
        /// Any failure, such as a COM error, is logged as a warning and swallowed. The caller still
        /// saves the prefixed name, even if the category was not created. Both callers pass a
        /// non-null existingCategory.
        /// </summary>
        private void AddOutlookCategory(string categoryName, Category existingCategory)
        {
            // NOTE: I'm sorry, I hate it too.
            try
            {
                var categories = Session.Categories;

                // Add a new category with the same color and shortcut as existing category
                if (!OutlookCategoryExists(categoryName))
                {
                    categories.Add(categoryName, existingCategory.Color, existingCategory.ShortcutKey);
                }
            }
            catch (System.Exception e)
            {
                Log.Warning("Internal error", e);
            }
        }

        /// <summary>
        /// Any exception from the indexer, as well as a null result, counts as "does not exist".
        /// </summary>
        private bool OutlookCategoryExists(string categoryName)
        {
            try
            {
                var cat = Session.Categories[categoryName];
                return !(cat == null);
            }
            catch
            {
                return false;
            }
        }

        #region UI

        /// <summary>
        /// Finds the controller by web URL and list GUID. Without a controller it only shows a
        /// message. Exceptions are logged as critical and never shown to the user.
        /// </summary>
        private void uxUpdateSchema_Click(object sender, EventArgs e)
        {
            try
            {
                SourceController sourceController = ControllerManager.GetSourceController(sSetting.WebUrl, sSetting.ListGuid);

                if (sourceController != null)
                {
                    Shadow.ForceUpdateSchema(sourceController);
                }
                else
                {
                    MessageBox.Show("Operation not valid at this time.");
                }
            }
            catch (System.Exception ex)
            {
                Log.Critical("Internal error", ex);
            }
        }

        /// <summary>
        /// Sets the source's last change token to null inside an AtxP atomic transaction.
        /// </summary>
        private void uxResetSource_Click(object sender, EventArgs e)
        {
            try
            {
                var sourceController = ControllerManager.GetSourceController(sSetting.WebUrl, sSetting.ListGuid);
                if (sourceController != null)
                {
                    AtxP.AtomicTx(atx =>
                    {
                        sourceController.SetLastChangeToken(atx, null);
                    });
                }
                else
                {
                    MessageBox.Show("Operation not valid at this time.");
                }
            }
            catch (System.Exception ex)
            {
                Log.Critical("Internal error", ex);
            }
        }

        #endregion

        /// <summary>
        /// The Plus button gets Tag "addButton" in InitializeComponent. The dropdown button has no
        /// tag, so the cast gives null and the click toggles the popup instead.
        /// </summary>
        private void uxCategoryName_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            ComboBoxEdit combo = (ComboBoxEdit)sender;

            if ((string)e.Button.Tag == "addButton")
            {
                // need to add the category
                // bring up new dialog here
                AddCategory dialog = new AddCategory();
                dialog.StartPosition = FormStartPosition.CenterParent;
                // The combo changes only when the add dialog returns OK.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    AddCategoryToCombo(combo, dialog.CategoryName);
                }
            }
            else
            {
                ToggleComboPopup(combo);
            }
        }

        /// <summary>
        /// Same logic as uxCategoryName_ButtonClick, wired through Properties.ButtonClick for the
        /// my-task combo.
        /// </summary>
        private void uxMyTaskCategoryName_Properties_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            ComboBoxEdit combo = (ComboBoxEdit)sender;

            if ((string)e.Button.Tag == "addButton")
            {
                // need to add the category
                // bring up new dialog here
                AddCategory dialog = new AddCategory();
                dialog.StartPosition = FormStartPosition.CenterParent;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    AddCategoryToCombo(combo, dialog.CategoryName);
                }
            }
            else
            {
                ToggleComboPopup(combo);
            }
        }

        /// <summary>
        /// The new item is appended and selected without checking for an existing entry, so a name
        /// already in the list shows up twice.
        /// </summary>
        private void AddCategoryToCombo(ComboBoxEdit combo, string categoryName)
        {
            ComboBoxItemCollection items = combo.Properties.Items;

            // new category!
            Category newCategory = Session.Categories[categoryName];

            CategoryItem newCategoryItem = new CategoryItem()
            {
                CategoryName = categoryName,
                Category = newCategory,
            };

            items.Add(newCategoryItem);
            combo.SelectedItem = newCategoryItem;
        }

        private void ToggleComboPopup(ComboBoxEdit combo)
        {
            if (combo.IsPopupOpen)
            {
                combo.ClosePopup();
            }
            else
            {
                combo.ShowPopup();
            }
        }

        #region Reminders

        /// <summary>
        /// Used only in memory; GetFolderSettings turns each mode into the TimeSpan form that is
        /// stored.
        /// </summary>
        private enum ReminderModes
        {
            Never = 0x1,
            Always = 0x2,
            NewerThan = 0x3,
        }

        // sets the reminders provided to the edits
        // a null value indicates no change
        private void ReminderModeChanged(ReminderModes mode, TimeSpan? threshold)
        {
            string targetItem;

            // show/hide the threshold edit
            if (mode == ReminderModes.Never)
            {
                uxReminderThreshold.Enabled = false;
                targetItem = Never;
            }
            else if (mode == ReminderModes.Always)
            {
                uxReminderThreshold.Enabled = false;
                targetItem = Always;
            }
            else // (otherwise)
            {
                uxReminderThreshold.Enabled = true;
                targetItem = NewerThan;
            }

            // Select the item in the combobox
            if (threshold != null)
            {
                // set the threshold text?
                uxReminderThreshold.EditValue = (int)threshold.Value.TotalDays;
            }

            string setItem = uxReminderMode.Properties.Items
                .OfType<string>()
                .Where(i => i == targetItem)
                .FirstOrDefault();

            if (setItem != null)
            {
                uxReminderMode.SelectedItem = setItem;
            }
        }

        /// <summary>
        /// Anything other than the exact never or always text, including empty text, is read as the
        /// days mode.
        /// </summary>
        private ReminderModes ReminderModeFromText(string mode)
        {
            if (mode == Never)
            {
                return ReminderModes.Never;
            }
            else if (mode == Always)
            {
                return ReminderModes.Always;
            }
            else // alway there is a default
            {
                return ReminderModes.NewerThan;
            }
        }

        /// <summary>
        /// Keeps the spin edit's value and only enables or disables it to match the chosen mode.
        /// </summary>
        private void uxReminderMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            var mode = ReminderModeFromText(uxReminderMode.Text);
            ReminderModeChanged(mode, null);
        }

        #endregion
    }
}
