namespace Obvirio.Telvivex.UI.Settings
{
    partial class SettingsWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            DevExpress.Utils.SerializableAppearanceObject serializableAppearanceObject1 = new DevExpress.Utils.SerializableAppearanceObject();
            DevExpress.Utils.SerializableAppearanceObject serializableAppearanceObject2 = new DevExpress.Utils.SerializableAppearanceObject();
            this.uxFolderTitle = new DevExpress.XtraEditors.LabelControl();
            this.uxSourceTitle = new DevExpress.XtraEditors.LabelControl();
            this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.uxCancel = new DevExpress.XtraEditors.SimpleButton();
            this.uxOK = new DevExpress.XtraEditors.SimpleButton();
            this.uxPages = new DevExpress.XtraTab.XtraTabControl();
            this.uxFolderSourcePage = new DevExpress.XtraTab.XtraTabPage();
            this.uxTaskPanel = new DevExpress.XtraEditors.GroupControl();
            this.uxDefaultView = new DevExpress.XtraEditors.ComboBoxEdit();
            this.labelControl6 = new DevExpress.XtraEditors.LabelControl();
            this.uxMyTaskCategoryName = new DevExpress.XtraEditors.ComboBoxEdit();
            this.labelControl5 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
            this.uxDownloadOnlyMyTasks = new DevExpress.XtraEditors.CheckEdit();
            this.groupControl1 = new DevExpress.XtraEditors.GroupControl();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.uxCategoryName = new DevExpress.XtraEditors.ComboBoxEdit();
            this.uxSyncSpCategories = new DevExpress.XtraEditors.CheckEdit();
            this.uxAutoAttach = new DevExpress.XtraEditors.CheckEdit();
            this.uxAllowAttach = new DevExpress.XtraEditors.CheckEdit();
            this.uxAddNewRemote = new DevExpress.XtraEditors.CheckEdit();
            this.uxDeleteRemoteOnLocalDelete = new DevExpress.XtraEditors.CheckEdit();
            this.uxSourcePage = new DevExpress.XtraTab.XtraTabPage();
            this.uxListGuid = new DevExpress.XtraEditors.TextEdit();
            this.uxWebUrl = new DevExpress.XtraEditors.TextEdit();
            this.uxSourceName = new DevExpress.XtraEditors.TextEdit();
            this.uxResetSource = new DevExpress.XtraEditors.SimpleButton();
            this.uxUpdateSchema = new DevExpress.XtraEditors.SimpleButton();
            this.uxSchemaUpdatedAt = new DevExpress.XtraEditors.LabelControl();
            this.labelControl10 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl9 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl8 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl7 = new DevExpress.XtraEditors.LabelControl();
            this.uxFolderPage = new DevExpress.XtraTab.XtraTabPage();
            this.groupControl2 = new DevExpress.XtraEditors.GroupControl();
            this.labelControl11 = new DevExpress.XtraEditors.LabelControl();
            this.uxReminderMode = new DevExpress.XtraEditors.ComboBoxEdit();
            this.uxReminderThreshold = new DevExpress.XtraEditors.SpinEdit();
            ((System.ComponentModel.ISupportInitialize)(this.uxPages)).BeginInit();
            this.uxPages.SuspendLayout();
            this.uxFolderSourcePage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxTaskPanel)).BeginInit();
            this.uxTaskPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxDefaultView.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxMyTaskCategoryName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxDownloadOnlyMyTasks.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl1)).BeginInit();
            this.groupControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxCategoryName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxSyncSpCategories.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAutoAttach.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAllowAttach.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAddNewRemote.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxDeleteRemoteOnLocalDelete.Properties)).BeginInit();
            this.uxSourcePage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxListGuid.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxWebUrl.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxSourceName.Properties)).BeginInit();
            this.uxFolderPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl2)).BeginInit();
            this.groupControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxReminderMode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxReminderThreshold.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // uxFolderTitle
            // 
            this.uxFolderTitle.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxFolderTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.uxFolderTitle.Location = new System.Drawing.Point(110, 34);
            this.uxFolderTitle.Margin = new System.Windows.Forms.Padding(2);
            this.uxFolderTitle.Name = "uxFolderTitle";
            this.uxFolderTitle.Size = new System.Drawing.Size(338, 25);
            this.uxFolderTitle.TabIndex = 39;
            this.uxFolderTitle.Text = "(folder)";
            // 
            // uxSourceTitle
            // 
            this.uxSourceTitle.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uxSourceTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.uxSourceTitle.Location = new System.Drawing.Point(110, 11);
            this.uxSourceTitle.Margin = new System.Windows.Forms.Padding(2);
            this.uxSourceTitle.Name = "uxSourceTitle";
            this.uxSourceTitle.Size = new System.Drawing.Size(337, 25);
            this.uxSourceTitle.TabIndex = 38;
            this.uxSourceTitle.Text = "(source)";
            // 
            // labelControl3
            // 
            this.labelControl3.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelControl3.Location = new System.Drawing.Point(54, 37);
            this.labelControl3.Margin = new System.Windows.Forms.Padding(2);
            this.labelControl3.Name = "labelControl3";
            this.labelControl3.Size = new System.Drawing.Size(50, 19);
            this.labelControl3.TabIndex = 37;
            this.labelControl3.Text = "Folder:";
            // 
            // labelControl2
            // 
            this.labelControl2.Appearance.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelControl2.Location = new System.Drawing.Point(50, 14);
            this.labelControl2.Margin = new System.Windows.Forms.Padding(2);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size(54, 19);
            this.labelControl2.TabIndex = 36;
            this.labelControl2.Text = "Source:";
            // 
            // uxCancel
            // 
            this.uxCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.uxCancel.Location = new System.Drawing.Point(367, 442);
            this.uxCancel.Name = "uxCancel";
            this.uxCancel.Size = new System.Drawing.Size(75, 21);
            this.uxCancel.TabIndex = 35;
            this.uxCancel.Text = "&Cancel";
            // 
            // uxOK
            // 
            this.uxOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.uxOK.Location = new System.Drawing.Point(286, 442);
            this.uxOK.Name = "uxOK";
            this.uxOK.Size = new System.Drawing.Size(75, 21);
            this.uxOK.TabIndex = 34;
            this.uxOK.Text = "&OK";
            // 
            // uxPages
            // 
            this.uxPages.HeaderLocation = DevExpress.XtraTab.TabHeaderLocation.Top;
            this.uxPages.HeaderOrientation = DevExpress.XtraTab.TabOrientation.Horizontal;
            this.uxPages.Location = new System.Drawing.Point(12, 63);
            this.uxPages.Name = "uxPages";
            this.uxPages.SelectedTabPage = this.uxFolderSourcePage;
            this.uxPages.Size = new System.Drawing.Size(435, 373);
            this.uxPages.TabIndex = 33;
            this.uxPages.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this.uxSourcePage,
            this.uxFolderSourcePage,
            this.uxFolderPage});
            // 
            // uxFolderSourcePage
            // 
            this.uxFolderSourcePage.Controls.Add(this.uxTaskPanel);
            this.uxFolderSourcePage.Controls.Add(this.groupControl1);
            this.uxFolderSourcePage.Name = "uxFolderSourcePage";
            this.uxFolderSourcePage.Size = new System.Drawing.Size(407, 365);
            this.uxFolderSourcePage.Text = "Folder/Source";
            // 
            // uxTaskPanel
            // 
            this.uxTaskPanel.Controls.Add(this.uxDefaultView);
            this.uxTaskPanel.Controls.Add(this.labelControl6);
            this.uxTaskPanel.Controls.Add(this.uxMyTaskCategoryName);
            this.uxTaskPanel.Controls.Add(this.labelControl5);
            this.uxTaskPanel.Controls.Add(this.labelControl4);
            this.uxTaskPanel.Controls.Add(this.uxDownloadOnlyMyTasks);
            this.uxTaskPanel.Location = new System.Drawing.Point(9, 202);
            this.uxTaskPanel.Name = "uxTaskPanel";
            this.uxTaskPanel.Size = new System.Drawing.Size(388, 157);
            this.uxTaskPanel.TabIndex = 1;
            this.uxTaskPanel.Text = "Task-specific settings";
            // 
            // uxDefaultView
            // 
            this.uxDefaultView.Location = new System.Drawing.Point(25, 85);
            this.uxDefaultView.Margin = new System.Windows.Forms.Padding(2);
            this.uxDefaultView.Name = "uxDefaultView";
            this.uxDefaultView.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            this.uxDefaultView.Properties.Appearance.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.uxDefaultView.Properties.Appearance.Options.UseFont = true;
            this.uxDefaultView.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.uxDefaultView.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.uxDefaultView.Size = new System.Drawing.Size(131, 20);
            this.uxDefaultView.TabIndex = 11;
            // 
            // labelControl6
            // 
            this.labelControl6.Location = new System.Drawing.Point(5, 67);
            this.labelControl6.Name = "labelControl6";
            this.labelControl6.Size = new System.Drawing.Size(93, 13);
            this.labelControl6.TabIndex = 10;
            this.labelControl6.Text = "Apply default view:";
            // 
            // uxMyTaskCategoryName
            // 
            this.uxMyTaskCategoryName.Location = new System.Drawing.Point(25, 128);
            this.uxMyTaskCategoryName.Margin = new System.Windows.Forms.Padding(2);
            this.uxMyTaskCategoryName.Name = "uxMyTaskCategoryName";
            this.uxMyTaskCategoryName.Properties.Appearance.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.uxMyTaskCategoryName.Properties.Appearance.Options.UseFont = true;
            this.uxMyTaskCategoryName.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Plus, "", -1, true, true, false, DevExpress.XtraEditors.ImageLocation.MiddleCenter, null, new DevExpress.Utils.KeyShortcut(System.Windows.Forms.Keys.None), serializableAppearanceObject1, "", "addButton", null, true),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.uxMyTaskCategoryName.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.uxMyTaskCategoryName.Properties.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.uxMyTaskCategoryName_Properties_ButtonClick);
            this.uxMyTaskCategoryName.Size = new System.Drawing.Size(289, 20);
            this.uxMyTaskCategoryName.TabIndex = 9;
            // 
            // labelControl5
            // 
            this.labelControl5.Location = new System.Drawing.Point(5, 110);
            this.labelControl5.Name = "labelControl5";
            this.labelControl5.Size = new System.Drawing.Size(135, 13);
            this.labelControl5.TabIndex = 8;
            this.labelControl5.Text = "Apply category to my tasks:";
            // 
            // labelControl4
            // 
            this.labelControl4.Location = new System.Drawing.Point(25, 48);
            this.labelControl4.Name = "labelControl4";
            this.labelControl4.Size = new System.Drawing.Size(325, 13);
            this.labelControl4.TabIndex = 2;
            this.labelControl4.Text = "(Tasks that are assigned to others will be removed from the folder.)";
            // 
            // uxDownloadOnlyMyTasks
            // 
            this.uxDownloadOnlyMyTasks.Location = new System.Drawing.Point(4, 24);
            this.uxDownloadOnlyMyTasks.Margin = new System.Windows.Forms.Padding(2);
            this.uxDownloadOnlyMyTasks.Name = "uxDownloadOnlyMyTasks";
            this.uxDownloadOnlyMyTasks.Properties.AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.True;
            this.uxDownloadOnlyMyTasks.Properties.Caption = "Download and Keep <b>only</b> My Tasks";
            this.uxDownloadOnlyMyTasks.Size = new System.Drawing.Size(379, 17);
            this.uxDownloadOnlyMyTasks.TabIndex = 1;
            this.uxDownloadOnlyMyTasks.ToolTip = "Delete stuff";
            // 
            // groupControl1
            // 
            this.groupControl1.Controls.Add(this.labelControl1);
            this.groupControl1.Controls.Add(this.uxCategoryName);
            this.groupControl1.Controls.Add(this.uxSyncSpCategories);
            this.groupControl1.Controls.Add(this.uxAutoAttach);
            this.groupControl1.Controls.Add(this.uxAllowAttach);
            this.groupControl1.Controls.Add(this.uxAddNewRemote);
            this.groupControl1.Controls.Add(this.uxDeleteRemoteOnLocalDelete);
            this.groupControl1.Location = new System.Drawing.Point(9, 10);
            this.groupControl1.Name = "groupControl1";
            this.groupControl1.Size = new System.Drawing.Size(388, 186);
            this.groupControl1.TabIndex = 0;
            this.groupControl1.Text = "General settings";
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(6, 140);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(164, 13);
            this.labelControl1.TabIndex = 7;
            this.labelControl1.Text = "Apply category to items in source:";
            // 
            // uxCategoryName
            // 
            this.uxCategoryName.Location = new System.Drawing.Point(25, 158);
            this.uxCategoryName.Margin = new System.Windows.Forms.Padding(2);
            this.uxCategoryName.Name = "uxCategoryName";
            this.uxCategoryName.Properties.Appearance.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.uxCategoryName.Properties.Appearance.Options.UseFont = true;
            this.uxCategoryName.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Plus, "", -1, true, true, false, DevExpress.XtraEditors.ImageLocation.MiddleCenter, null, new DevExpress.Utils.KeyShortcut(System.Windows.Forms.Keys.None), serializableAppearanceObject2, "", "addButton", null, true),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.uxCategoryName.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.uxCategoryName.Size = new System.Drawing.Size(289, 20);
            this.uxCategoryName.TabIndex = 5;
            this.uxCategoryName.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.uxCategoryName_ButtonClick);
            // 
            // uxSyncSpCategories
            // 
            this.uxSyncSpCategories.Location = new System.Drawing.Point(5, 116);
            this.uxSyncSpCategories.Margin = new System.Windows.Forms.Padding(2);
            this.uxSyncSpCategories.Name = "uxSyncSpCategories";
            this.uxSyncSpCategories.Properties.Caption = "Synchronize SharePoint Categories";
            this.uxSyncSpCategories.Size = new System.Drawing.Size(354, 18);
            this.uxSyncSpCategories.TabIndex = 4;
            // 
            // uxAutoAttach
            // 
            this.uxAutoAttach.Location = new System.Drawing.Point(23, 93);
            this.uxAutoAttach.Margin = new System.Windows.Forms.Padding(2);
            this.uxAutoAttach.Name = "uxAutoAttach";
            this.uxAutoAttach.Properties.Caption = "Automatically publish new items";
            this.uxAutoAttach.Size = new System.Drawing.Size(354, 18);
            this.uxAutoAttach.TabIndex = 3;
            // 
            // uxAllowAttach
            // 
            this.uxAllowAttach.Location = new System.Drawing.Point(5, 70);
            this.uxAllowAttach.Margin = new System.Windows.Forms.Padding(2);
            this.uxAllowAttach.Name = "uxAllowAttach";
            this.uxAllowAttach.Properties.Caption = "Allow publishing local items";
            this.uxAllowAttach.Size = new System.Drawing.Size(379, 18);
            this.uxAllowAttach.TabIndex = 2;
            // 
            // uxAddNewRemote
            // 
            this.uxAddNewRemote.Location = new System.Drawing.Point(5, 47);
            this.uxAddNewRemote.Margin = new System.Windows.Forms.Padding(2);
            this.uxAddNewRemote.Name = "uxAddNewRemote";
            this.uxAddNewRemote.Properties.Caption = "Automatically add new remote items";
            this.uxAddNewRemote.Size = new System.Drawing.Size(379, 18);
            this.uxAddNewRemote.TabIndex = 1;
            // 
            // uxDeleteRemoteOnLocalDelete
            // 
            this.uxDeleteRemoteOnLocalDelete.Location = new System.Drawing.Point(5, 24);
            this.uxDeleteRemoteOnLocalDelete.Margin = new System.Windows.Forms.Padding(2);
            this.uxDeleteRemoteOnLocalDelete.Name = "uxDeleteRemoteOnLocalDelete";
            this.uxDeleteRemoteOnLocalDelete.Properties.Caption = "Delete remote item when local item is deleted";
            this.uxDeleteRemoteOnLocalDelete.Size = new System.Drawing.Size(379, 18);
            this.uxDeleteRemoteOnLocalDelete.TabIndex = 0;
            this.uxDeleteRemoteOnLocalDelete.ToolTip = "Delete stuff";
            // 
            // uxSourcePage
            // 
            this.uxSourcePage.Controls.Add(this.uxListGuid);
            this.uxSourcePage.Controls.Add(this.uxWebUrl);
            this.uxSourcePage.Controls.Add(this.uxSourceName);
            this.uxSourcePage.Controls.Add(this.uxResetSource);
            this.uxSourcePage.Controls.Add(this.uxUpdateSchema);
            this.uxSourcePage.Controls.Add(this.uxSchemaUpdatedAt);
            this.uxSourcePage.Controls.Add(this.labelControl10);
            this.uxSourcePage.Controls.Add(this.labelControl9);
            this.uxSourcePage.Controls.Add(this.labelControl8);
            this.uxSourcePage.Controls.Add(this.labelControl7);
            this.uxSourcePage.Name = "uxSourcePage";
            this.uxSourcePage.Size = new System.Drawing.Size(407, 365);
            this.uxSourcePage.Text = "Source";
            // 
            // uxListGuid
            // 
            this.uxListGuid.Location = new System.Drawing.Point(118, 58);
            this.uxListGuid.Margin = new System.Windows.Forms.Padding(2);
            this.uxListGuid.Name = "uxListGuid";
            this.uxListGuid.Properties.ReadOnly = true;
            this.uxListGuid.Size = new System.Drawing.Size(274, 20);
            this.uxListGuid.TabIndex = 34;
            // 
            // uxWebUrl
            // 
            this.uxWebUrl.Location = new System.Drawing.Point(118, 34);
            this.uxWebUrl.Margin = new System.Windows.Forms.Padding(2);
            this.uxWebUrl.Name = "uxWebUrl";
            this.uxWebUrl.Properties.ReadOnly = true;
            this.uxWebUrl.Size = new System.Drawing.Size(274, 20);
            this.uxWebUrl.TabIndex = 33;
            // 
            // uxSourceName
            // 
            this.uxSourceName.Location = new System.Drawing.Point(118, 10);
            this.uxSourceName.Margin = new System.Windows.Forms.Padding(2);
            this.uxSourceName.Name = "uxSourceName";
            this.uxSourceName.Size = new System.Drawing.Size(274, 20);
            this.uxSourceName.TabIndex = 32;
            // 
            // uxResetSource
            // 
            this.uxResetSource.Location = new System.Drawing.Point(269, 149);
            this.uxResetSource.Name = "uxResetSource";
            this.uxResetSource.Size = new System.Drawing.Size(123, 21);
            this.uxResetSource.TabIndex = 31;
            this.uxResetSource.Text = "Reset Token";
            this.uxResetSource.Click += new System.EventHandler(this.uxResetSource_Click);
            // 
            // uxUpdateSchema
            // 
            this.uxUpdateSchema.Location = new System.Drawing.Point(269, 122);
            this.uxUpdateSchema.Name = "uxUpdateSchema";
            this.uxUpdateSchema.Size = new System.Drawing.Size(123, 21);
            this.uxUpdateSchema.TabIndex = 30;
            this.uxUpdateSchema.Text = "Update Schema";
            this.uxUpdateSchema.Click += new System.EventHandler(this.uxUpdateSchema_Click);
            // 
            // uxSchemaUpdatedAt
            // 
            this.uxSchemaUpdatedAt.Location = new System.Drawing.Point(118, 83);
            this.uxSchemaUpdatedAt.Name = "uxSchemaUpdatedAt";
            this.uxSchemaUpdatedAt.Size = new System.Drawing.Size(61, 13);
            this.uxSchemaUpdatedAt.TabIndex = 29;
            this.uxSchemaUpdatedAt.Text = "[updated at]";
            // 
            // labelControl10
            // 
            this.labelControl10.Location = new System.Drawing.Point(11, 84);
            this.labelControl10.Name = "labelControl10";
            this.labelControl10.Size = new System.Drawing.Size(102, 13);
            this.labelControl10.TabIndex = 28;
            this.labelControl10.Text = "Schema downloaded:";
            // 
            // labelControl9
            // 
            this.labelControl9.Location = new System.Drawing.Point(65, 61);
            this.labelControl9.Name = "labelControl9";
            this.labelControl9.Size = new System.Drawing.Size(48, 13);
            this.labelControl9.TabIndex = 27;
            this.labelControl9.Text = "List GUID:";
            // 
            // labelControl8
            // 
            this.labelControl8.Location = new System.Drawing.Point(65, 37);
            this.labelControl8.Name = "labelControl8";
            this.labelControl8.Size = new System.Drawing.Size(48, 13);
            this.labelControl8.TabIndex = 26;
            this.labelControl8.Text = "Web URL:";
            // 
            // labelControl7
            // 
            this.labelControl7.Location = new System.Drawing.Point(55, 13);
            this.labelControl7.Name = "labelControl7";
            this.labelControl7.Size = new System.Drawing.Size(58, 13);
            this.labelControl7.TabIndex = 25;
            this.labelControl7.Text = "Source title:";
            // 
            // uxFolderPage
            // 
            this.uxFolderPage.Controls.Add(this.groupControl2);
            this.uxFolderPage.Name = "uxFolderPage";
            this.uxFolderPage.Size = new System.Drawing.Size(407, 365);
            this.uxFolderPage.Text = "Folder";
            // 
            // groupControl2
            // 
            this.groupControl2.Controls.Add(this.labelControl11);
            this.groupControl2.Controls.Add(this.uxReminderMode);
            this.groupControl2.Controls.Add(this.uxReminderThreshold);
            this.groupControl2.Location = new System.Drawing.Point(14, 13);
            this.groupControl2.Name = "groupControl2";
            this.groupControl2.Size = new System.Drawing.Size(378, 93);
            this.groupControl2.TabIndex = 2;
            this.groupControl2.Text = "Reminders";
            // 
            // labelControl11
            // 
            this.labelControl11.Location = new System.Drawing.Point(7, 34);
            this.labelControl11.Name = "labelControl11";
            this.labelControl11.Size = new System.Drawing.Size(94, 13);
            this.labelControl11.TabIndex = 5;
            this.labelControl11.Text = "Set reminder when:";
            // 
            // uxReminderMode
            // 
            this.uxReminderMode.Location = new System.Drawing.Point(107, 31);
            this.uxReminderMode.Name = "uxReminderMode";
            this.uxReminderMode.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.uxReminderMode.Properties.Items.AddRange(new object[] {
            Always,
            Never,
            NewerThan});
            this.uxReminderMode.Size = new System.Drawing.Size(100, 20);
            this.uxReminderMode.TabIndex = 4;
            this.uxReminderMode.SelectedIndexChanged += new System.EventHandler(this.uxReminderMode_SelectedIndexChanged);
            // 
            // uxReminderThreshold
            // 
            this.uxReminderThreshold.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.uxReminderThreshold.Location = new System.Drawing.Point(213, 31);
            this.uxReminderThreshold.Name = "uxReminderThreshold";
            this.uxReminderThreshold.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.uxReminderThreshold.Properties.DisplayFormat.FormatString = "{0} days old";
            this.uxReminderThreshold.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            this.uxReminderThreshold.Size = new System.Drawing.Size(100, 20);
            this.uxReminderThreshold.TabIndex = 3;
            // 
            // SettingsWindow
            // 
            this.AcceptButton = this.uxOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.uxCancel;
            this.ClientSize = new System.Drawing.Size(458, 473);
            this.Controls.Add(this.uxFolderTitle);
            this.Controls.Add(this.uxSourceTitle);
            this.Controls.Add(this.labelControl3);
            this.Controls.Add(this.labelControl2);
            this.Controls.Add(this.uxCancel);
            this.Controls.Add(this.uxOK);
            this.Controls.Add(this.uxPages);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.LookAndFeel.SkinName = "Metropolis";
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SourceSettings";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Synchronization Settings";
            ((System.ComponentModel.ISupportInitialize)(this.uxPages)).EndInit();
            this.uxPages.ResumeLayout(false);
            this.uxFolderSourcePage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.uxTaskPanel)).EndInit();
            this.uxTaskPanel.ResumeLayout(false);
            this.uxTaskPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxDefaultView.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxMyTaskCategoryName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxDownloadOnlyMyTasks.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl1)).EndInit();
            this.groupControl1.ResumeLayout(false);
            this.groupControl1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxCategoryName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxSyncSpCategories.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAutoAttach.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAllowAttach.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAddNewRemote.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxDeleteRemoteOnLocalDelete.Properties)).EndInit();
            this.uxSourcePage.ResumeLayout(false);
            this.uxSourcePage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxListGuid.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxWebUrl.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxSourceName.Properties)).EndInit();
            this.uxFolderPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.groupControl2)).EndInit();
            this.groupControl2.ResumeLayout(false);
            this.groupControl2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxReminderMode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxReminderThreshold.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private DevExpress.XtraEditors.LabelControl uxFolderTitle;
        private DevExpress.XtraEditors.LabelControl uxSourceTitle;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.SimpleButton uxCancel;
        private DevExpress.XtraEditors.SimpleButton uxOK;
        private DevExpress.XtraTab.XtraTabControl uxPages;
        private DevExpress.XtraTab.XtraTabPage uxFolderSourcePage;
        private DevExpress.XtraEditors.GroupControl groupControl1;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.ComboBoxEdit uxCategoryName;
        private DevExpress.XtraEditors.CheckEdit uxSyncSpCategories;
        private DevExpress.XtraEditors.CheckEdit uxAutoAttach;
        private DevExpress.XtraEditors.CheckEdit uxAllowAttach;
        private DevExpress.XtraEditors.CheckEdit uxAddNewRemote;
        private DevExpress.XtraEditors.CheckEdit uxDeleteRemoteOnLocalDelete;
        private DevExpress.XtraTab.XtraTabPage uxSourcePage;
        private DevExpress.XtraEditors.GroupControl uxTaskPanel;
        private DevExpress.XtraEditors.ComboBoxEdit uxDefaultView;
        private DevExpress.XtraEditors.LabelControl labelControl6;
        private DevExpress.XtraEditors.ComboBoxEdit uxMyTaskCategoryName;
        private DevExpress.XtraEditors.LabelControl labelControl5;
        private DevExpress.XtraEditors.LabelControl labelControl4;
        private DevExpress.XtraEditors.CheckEdit uxDownloadOnlyMyTasks;
        private DevExpress.XtraEditors.LabelControl labelControl10;
        private DevExpress.XtraEditors.LabelControl labelControl9;
        private DevExpress.XtraEditors.LabelControl labelControl8;
        private DevExpress.XtraEditors.LabelControl labelControl7;
        private DevExpress.XtraEditors.TextEdit uxListGuid;
        private DevExpress.XtraEditors.TextEdit uxWebUrl;
        private DevExpress.XtraEditors.TextEdit uxSourceName;
        private DevExpress.XtraEditors.SimpleButton uxResetSource;
        private DevExpress.XtraEditors.SimpleButton uxUpdateSchema;
        private DevExpress.XtraEditors.LabelControl uxSchemaUpdatedAt;
        private DevExpress.XtraTab.XtraTabPage uxFolderPage;
        private DevExpress.XtraEditors.GroupControl groupControl2;
        private DevExpress.XtraEditors.LabelControl labelControl11;
        private DevExpress.XtraEditors.ComboBoxEdit uxReminderMode;
        private DevExpress.XtraEditors.SpinEdit uxReminderThreshold;
    }
}
