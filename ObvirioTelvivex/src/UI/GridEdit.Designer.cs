namespace Obvirio.Telvivex.UI
{
    partial class GridEdit
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.uxLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.uxViewSelection = new Telerik.WinControls.UI.RadDropDownButton();
            this.uxViewActionSeparator = new Telerik.WinControls.UI.RadMenuSeparatorItem();
            this.uxCopyView = new Telerik.WinControls.UI.RadMenuItem();
            this.uxRenameView = new Telerik.WinControls.UI.RadMenuItem();
            this.uxResetView = new Telerik.WinControls.UI.RadMenuItem();
            this.uxDeleteView = new Telerik.WinControls.UI.RadMenuItem();
            this.uxLimitToSelection = new Telerik.WinControls.UI.RadCheckBox();
            this.uxRefreshButton = new Telerik.WinControls.UI.RadButton();
            this.uxGrid = new Telerik.WinControls.UI.RadGridView();
            ((System.ComponentModel.ISupportInitialize)(this.uxViewSelection)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxLimitToSelection)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxRefreshButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxGrid)).BeginInit();
            this.uxLayoutPanel.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // uxLayoutPanel
            // 
            this.uxLayoutPanel.ColumnCount = 1;
            this.uxLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.uxLayoutPanel.Controls.Add(this.tableLayoutPanel1, 0, 0);
            this.uxLayoutPanel.Controls.Add(this.uxGrid, 0, 1);
            this.uxLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxLayoutPanel.Name = "uxLayoutPanel";
            this.uxLayoutPanel.RowCount = 2;
            this.uxLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.uxLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.uxLayoutPanel.TabIndex = 0;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 4;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 160F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 140F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
            this.tableLayoutPanel1.Controls.Add(this.uxViewSelection, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.uxLimitToSelection, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.uxRefreshButton, 3, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // uxViewSelection
            // 
            this.uxViewSelection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxViewSelection.Items.AddRange(new Telerik.WinControls.RadItem[] {
            this.uxViewActionSeparator,
            this.uxCopyView,
            this.uxRenameView,
            this.uxResetView,
            this.uxDeleteView});
            this.uxViewSelection.Name = "uxViewSelection";
            this.uxViewSelection.TabIndex = 0;
            this.uxViewSelection.Text = "Default View";
            // 
            // uxCopyView
            // 
            this.uxCopyView.Text = "Save view as...";
            this.uxCopyView.Click += new System.EventHandler(this.uxCopyView_Click);
            // 
            // uxRenameView
            // 
            this.uxRenameView.Text = "Rename view...";
            this.uxRenameView.Click += new System.EventHandler(this.uxRenameView_Click);
            // 
            // uxResetView
            // 
            this.uxResetView.Text = "Reset view";
            this.uxResetView.Click += new System.EventHandler(this.uxResetView_Click);
            // 
            // uxDeleteView
            // 
            this.uxDeleteView.Text = "Delete view";
            this.uxDeleteView.Click += new System.EventHandler(this.uxDeleteView_Click);
            // 
            // uxLimitToSelection
            // 
            this.uxLimitToSelection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxLimitToSelection.Name = "uxLimitToSelection";
            this.uxLimitToSelection.TabIndex = 1;
            this.uxLimitToSelection.Text = "Limit to selection";
            this.uxLimitToSelection.ToggleStateChanged += new Telerik.WinControls.UI.StateChangedEventHandler(this.uxLimitToSelection_ToggleStateChanged);
            // 
            // uxRefreshButton
            // 
            this.uxRefreshButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxRefreshButton.Name = "uxRefreshButton";
            this.uxRefreshButton.TabIndex = 2;
            this.uxRefreshButton.Text = "Refresh";
            this.uxRefreshButton.Click += new System.EventHandler(this.uxRefreshButton_Click);
            // 
            // uxGrid
            // 
            this.uxGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxGrid.Margin = new System.Windows.Forms.Padding(0);
            this.uxGrid.Name = "uxGrid";
            this.uxGrid.TabIndex = 1;
            this.uxGrid.CellDoubleClick += new Telerik.WinControls.UI.GridViewCellEventHandler(this.uxGrid_CellDoubleClick);
            this.uxGrid.ContextMenuOpening += new Telerik.WinControls.UI.ContextMenuOpeningEventHandler(this.uxGrid_ContextMenuOpening);
            // 
            // GridEdit
            // 
            this.ClientSize = new System.Drawing.Size(640, 400);
            this.Controls.Add(this.uxLayoutPanel);
            this.Name = "GridEdit";
            this.Text = "ProperSync";
            this.Activated += new System.EventHandler(this.GridEdit_Activated);
            this.Deactivate += new System.EventHandler(this.GridEdit_Deactivate);
            this.ADXLeave += new AddinExpress.OL.ADXOlForm.Leave_EventHandler(this.GridEdit_ADXLeave);
            this.ADXSelectionChange += new AddinExpress.OL.ADXOlForm.SelectionChange_EventHandler(this.GridEdit_ADXSelectionChange);
            this.ADXBeforeFormShow += new AddinExpress.OL.ADXOlForm.BeforeFormShow_EventHandler(this.GridEdit_ADXBeforeFormShow);
            this.ADXAfterFormShow += new AddinExpress.OL.ADXOlForm.AfterFormShow_EventHandler(this.GridEdit_ADXAfterFormShow);
            ((System.ComponentModel.ISupportInitialize)(this.uxViewSelection)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxLimitToSelection)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxRefreshButton)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxGrid)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.uxLayoutPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
