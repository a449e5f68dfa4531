/*
 * Hosts an Outlook-docked grid that lists the items of the explorer's current folder and lets the
 * user switch between named, per-folder grid layouts. The first activation creates a folder
 * controller inside an atomic transaction and binds a FolderGridSource to the grid. Every
 * activation or refresh then rebuilds the grid around the current Outlook selection. Named layouts
 * are read from the shared settings store for the folder, changed in memory, written back in a
 * batch, and the view dropdown is rebuilt only after that transaction commits successfully.
 */
using AddinExpress.OL;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.SmrtSync;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using Telerik.WinControls;
using Telerik.WinControls.UI;
using Telerik.WinControls.Data;
using Exception = System.Exception;


namespace Obvirio.Telvivex.UI
{
    public partial class GridEdit : AddinExpress.OL.ADXOlForm
    {
        private Telerik.WinControls.UI.RadCheckBox uxLimitToSelection;
        private System.Windows.Forms.TableLayoutPanel uxLayoutPanel;
        private Telerik.WinControls.UI.RadGridView uxGrid;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private Telerik.WinControls.UI.RadDropDownButton uxViewSelection;
        private Telerik.WinControls.UI.RadMenuSeparatorItem uxViewActionSeparator;
        private Telerik.WinControls.UI.RadMenuItem uxCopyView;
        private Telerik.WinControls.UI.RadMenuItem uxResetView;
        private Telerik.WinControls.UI.RadMenuItem uxRenameView;
        private Telerik.WinControls.UI.RadMenuItem uxDeleteView;
        private System.ComponentModel.IContainer components;
        private Telerik.WinControls.UI.RadButton uxRefreshButton;

        /// <summary>
        /// Logger scoped to this form; every event handler below logs its exceptions here instead
        /// of letting them reach Outlook.
        /// </summary>
        private Obvirio.Telvivex.Util.ILogger Log = LogManager.Create(typeof(GridEdit));

        /// <summary>
        /// Settings type key under which this form stores its per-folder view list; load and save
        /// must both use it to reach the same record.
        /// </summary>
        public static string GridViewSettingType = "gridview";

        public GridEdit()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
   
        // --------------------------------------------------------------------

        private Obvirio.Telvivex.SmrtSync.SharedSettingsManager SettingManager
        {
            get { return Obvirio.Telvivex.AddinModule.Active.SettingManager; }
        }

        private Obvirio.Telvivex.SmrtSync.ControllerManager ControllerManager
        {
            get { return Obvirio.Telvivex.AddinModule.Active.ControllerManager; }
        }

        private IAtomicTxProvider AtxP
        {
            get { return Obvirio.Telvivex.AddinModule.Active.AtxP; }
        }

        private ISyncContext OutlookContext
        {
            get { return Obvirio.Telvivex.AddinModule.Active.OutlookContext; }
        }

        /// <summary>
        /// Returns the EntryIDs of the explorer's selected items in selection order, skipping
        /// entries that OutlookItem.Take yields as null; throws on a null explorer.
        /// </summary>
        private IEnumerable<string> GetSelectedEntryIds(Explorer explorer)
        {
            if (explorer == null)
            {
                throw new ArgumentNullException("explorer");
            }

            var selectedEntryIds = new List<string>();

            try
            {
                using (var selWrap = explorer.Selection.Transient())
                {
                    var sel = selWrap.RCW;

                    // Note: Outlook selection collection is 1-based.
                    for (int i = 1; i <= sel.Count; i++)
                    {
                        using (var item = OutlookItem.Take(sel[i]))
                        {
                            if (item != null)
                            {
                                selectedEntryIds.Add(item.EntryID);
                            }
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException exc)
            {
                // Outlook can raise COMException with the re-tweaked RPC_E_SERVERFAULT
                // when an items is gone by the time we got to it.  In Outlook >2007, 
                // this manifests as a 0x80010009 exception, odd since the underlying error
                // is a string not idempotent identifier.
                //
                // At this point, we're unable to make progress.  Just log it and 
                // return what we have so far.
                const uint RPC_E_SERVERFAULT = 0x009;
                // Only the low 16 bits are compared, so any HRESULT whose low word equals 9 is
                // swallowed and the ids gathered so far are returned; every other COM error is
                // rethrown.
                uint code = (uint)exc.ErrorCode;

                if ((code & 0xFFFFu) != RPC_E_SERVERFAULT)
                {
                    // Unknown, just throw it.
                    throw;
                }
            }

            return selectedEntryIds;
        }

        /// <summary>
        /// Binds a new grid source for the folder controller and then fills the view dropdown,
        /// which also selects an initial view when the current one is missing.
        /// </summary>
        private void InitGrid(FolderController fc)
        {
            if (fc == null)
            {
                throw new ArgumentNullException("fc");
            }

            gridController = new FolderGridSource(uxGrid, fc);
            UpdateViewDropdown();
        }

        /// <summary>
        /// Rebuilds the grid for the given selection while keeping the user's layout: the layout is
        /// captured before Reset and reapplied afterwards.
        /// </summary>
        private void UpdateGrid(IEnumerable<string> selectedIds)
        {
            if (gridController == null)
            {
                Log.Warning("Invalid state: controller is null");
                return;
            }

            // HACK: Reinitialize, or we end up duplicating columns over and over.
            var layout = uxGrid.ExtractLayout();
            uxGrid.Reset();

            // With no selection the checkbox is disabled and the grid is unrestricted. One
            // selected id limits the grid only if the checkbox is already checked. For example,
            // three selected ids force the checkbox on and limit the grid to those three.
            if (selectedIds.Count() > 0)
            {

                uxLimitToSelection.Enabled = true;

                // If there are multiple items selected, all bets are off, restrict to the ids
                // selected and go with what we have.
                if (selectedIds.Count() > 1 || uxLimitToSelection.Checked)
                {
                    // Automatically restrict when multiple items selected
                    uxLimitToSelection.Checked = true;
                    gridController.LimitToItems(selectedIds);
                }
                else
                {
                    gridController.LimitToItems(null);
                }
            }
            else
            {
                uxLimitToSelection.Enabled = false;
                gridController.LimitToItems(null);
            }

            uxGrid.ApplyLayout(layout);
        }

        /// <summary>
        /// Rebuilds the view entries in the dropdown from stored settings and makes sure the active
        /// view name still refers to an existing view.
        /// </summary>
        private void UpdateViewDropdown()
        {
            // Remove first
            var existingMenuItems = (from r in uxViewSelection.Items
                                     where r.Tag != null
                                     select r).ToList();

            // Only items that carry a Tag are removed, and every view entry added below gets one,
            // so untagged menu items survive the rebuild.
            foreach (var itemToRemove in existingMenuItems)
            {
                uxViewSelection.Items.Remove(itemToRemove);
            }

            // Now recreate based on view settings.
            var fvs = LoadViewSettings();

            // Build the list of sorted names
            var viewNames = from n in fvs.Views
                            orderby n.Name
                            select n;

            // Each name is inserted at index 0, so the ascending sort ends up reversed on screen:
            // views "A" then "B" leave "B" first, then "A", and then the untagged items.
            foreach (var vn in viewNames)
            {
                // Capture
                FolderViewSettings.ViewDefinition view = vn;

                var newMenuItem = new RadMenuItem();
                newMenuItem.Text = vn.Name;

                // Use this for lookup on command
                newMenuItem.Tag = vn.Name;

                var item = newMenuItem;

                uxViewSelection.Items.Insert(0, item);

                item.Click += (object sender, EventArgs _args) => 
                {
                    try
                    {
                        // Switching from the menu persists the outgoing view's current layout
                        // before the chosen one is loaded.
                        ChangeActiveView(view.Name, allowPersist: true);
                    }
                    catch (Exception exc)
                    {
                        Log.Critical(exc);
                    }
                };
            }

            // If the active view name is viable, keep it, otherwise, 
            // default to something, the first one will do.
            if (viewNames.Count(n => n.Name == activeViewName) == 0)
            {
                // LoadViewSettings falls back to the default list when nothing is stored, so an
                // element is there to take; this switch does not persist, since the old name is no
                // longer a stored view.
                ChangeActiveView(viewNames.First().Name, allowPersist: false);
            }
        }

        /// <summary>
        /// Name of the view whose layout is on the grid; null until the first view is applied.
        /// </summary>
        private string activeViewName;

        /// <summary>
        /// Does nothing when the name is already active or not found in the stored views. Otherwise
        /// it optionally saves the outgoing layout, then resets the grid and loads the new view's
        /// layout.
        /// </summary>
        private void ChangeActiveView(string name, bool allowPersist)
        {
            if (activeViewName != name)
            {
                var fvs = LoadViewSettings();

                // Lookup this view
                var viewDef = (from v in fvs.Views
                               where v.Name == name
                               select v).FirstOrDefault();

                if (viewDef != null)
                {
                    // If the current view is valid, capture it
                    if ((activeViewName != null) && allowPersist)
                    {
                        // Saving goes through SaveViewSettings, which on commit posts another
                        // dropdown rebuild.
                        SaveView(activeViewName, uxGrid.SaveLayout());
                    }

                    // Apply the new layout
                    activeViewName = name;
                    uxViewSelection.Text = name;

                    try
                    {
                        uxGrid.Reset();
                        uxGrid.LoadLayout(viewDef.RadGridViewDefinition);
                    }
                    catch (Exception exc)
                    {
                        // A layout that fails to load is only logged; the name is already switched
                        // and the grid stays in its reset state.
                        Log.Warning("Failed to load layout: layout='{0}'", exc, name);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the Outlook item behind a grid row; the item wrapper is disposed as soon as it has
        /// been shown.
        /// </summary>
        private void OpenItemForIndex(int rowIndex)
        {
            using (var item = gridController.ItemForRow(rowIndex))
            {
                if (item != null)
                {
                    item.Display();
                }                    
            }
        }

        // --------------------------------------------------------------------

        private FolderViewSettings DefaultViewSettings()
        {
            // Fallback used when a folder has no stored views: a single view flagged as default,
            // with no layout definition set.
            return new FolderViewSettings
            {
                Views = new List<FolderViewSettings.ViewDefinition>
                {
                    // Main useful settings
                    new FolderViewSettings.ViewDefinition
                    {
                        Name = "Default View",
                        IsDefault = true
                    }
                }
            };
        }

        /// <summary>
        /// Reads the folder's view list through the settings cache. Needs fc, so it only works
        /// after the first activation has created the controller. A null or empty result yields the
        /// default list, so callers always get at least one view.
        /// </summary>
        private FolderViewSettings LoadViewSettings()
        {
            var fid = fc.FolderId;

            var viewSettings = SettingManager.GetSettingsReadthrough<FolderViewSettings>(
                folderId: fid, sourceGuid: null, type: GridViewSettingType);

            if ((viewSettings == null) ||
                (viewSettings.Views.Count() <= 0))
            {
                return DefaultViewSettings();
            }

            return viewSettings;
        }

        /// <summary>
        /// Queues the settings in a batch and applies it within an atomic transaction. The dropdown
        /// is rebuilt on the Outlook context only after a successful commit, and a failed commit
        /// leaves the menu as it was.
        /// </summary>
        private void SaveViewSettings(FolderViewSettings settings)
        {
            var fid = fc.FolderId;

            var sManBatch = SettingManager.StartBatch();
            sManBatch.SetSettings(fid, GridViewSettingType, settings);
            AtxP.AtomicTx((atx) => 
            {
                SettingManager.ApplyBatch(atx, sManBatch);

                atx.MustCommit((args) =>
                {
                    if (args.Success)
                    {
                        OutlookContext.Post(() => { UpdateViewDropdown(); });
                    }
                });
            });
        }
        // --------------------------------------------------------------------

        private void GridEdit_Activated(object sender, EventArgs e)
        {
            try
            {
                var explorer = this.ExplorerObj as Explorer;
                Action<IAtomicTx> initController = null;

                // Always process, the initializer does nothing subsequent calls
                // and the selections may have changed in subsequent invocations.
                using (var folder = ((Folder)explorer.CurrentFolder).Transient())
                {
                    // The flag is set after the controller is created, so if creating it throws, the
                    // next activation tries again.
                    if (!initialized)
                    {
                        // fc is assigned inside the transaction callback, and InitGrid below
                        // relies on it being set by the time AtomicTx returns.
                        AtxP.AtomicTx(initController =
                            (atx) =>
                            {
                                fc = ControllerManager.EnsureFolderController(atx, folder.RCW);
                            });
                        initialized = true;

                        uxGrid.ExtractLayout();

                        uxGrid.Reset();
                        InitGrid(fc);
                    }

                    // Runs on every activation, so the grid follows any selection change made
                    // while the form was inactive.
                    UpdateGrid(GetSelectedEntryIds(explorer));
                 }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        /// <summary>
        /// True once the folder controller and grid source exist; it gates the one-time setup in
        /// GridEdit_Activated.
        /// </summary>
        private bool initialized;

        private FolderController fc;

        /// <summary>
        /// Grid data source bound to the folder controller; null until the first successful
        /// activation, which is why handlers check it.
        /// </summary>
        private FolderGridSource gridController;

        /// <summary>
        /// Notifies the grid source that the view is no longer shown; GridEdit_Deactivate makes the
        /// same call.
        /// </summary>
        private void GridEdit_ADXLeave(object sender, ADXLeaveEventArgs e)
        {

            try
            {
                if (gridController != null)
                {
                    gridController.ViewDeactivated();   
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        private void GridEdit_Deactivate(object sender, EventArgs e)
        {
            // ADXLeave maybe not so dependable?  Catch more event.
            try
            {
                if (gridController != null)
                {
                    gridController.ViewDeactivated();
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        private void GridEdit_ADXSelectionChange()
        {
            Log.Verbose("ADXSelectionChange");
        }

        private void GridEdit_ADXBeforeFormShow()
        {
            Log.Verbose("ADXBeforeFormShow");
        }

        private void GridEdit_ADXAfterFormShow()
        {
            Log.Verbose("ADXAfterFormShow");
        }

        /// <summary>
        /// Applies the checkbox directly: checked limits the grid to the current Outlook selection,
        /// unchecked lifts the limit.
        /// </summary>
        private void uxLimitToSelection_ToggleStateChanged(object sender, StateChangedEventArgs args)
        {
            try
            {
                if (uxLimitToSelection.Checked)
                {
                    var explorer = this.ExplorerObj as Explorer;
                    var selectedIds = GetSelectedEntryIds(explorer);

                    gridController.LimitToItems(selectedIds);
                }
                else
                {
                    gridController.LimitToItems(null);
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        /// <summary>
        /// Stored view names in list order, not sorted; the dialogs offer them as choices.
        /// </summary>
        private IEnumerable<string> ViewNames
        {
            get
            {
                var fvs = LoadViewSettings();

                return from v in fvs.Views
                       select v.Name;
            }
        }

        /// <summary>
        /// Renames a stored view, overwriting any view that already has the new name. For example,
        /// with views A and B, renaming A to B drops B and saves a single B holding A's layout. If
        /// oldName is not found, nothing is saved, including the removal.
        /// </summary>
        private void RenameView(string oldName, string newName)
        {
            if (oldName != newName)
            {
                var fvs = LoadViewSettings();

                // Lookup this view, make sure it's not in use
                fvs.Views = fvs.Views.Where(v => v.Name != newName).ToList();

                // Lookup this view
                var viewDef = (from v in fvs.Views
                               where v.Name == oldName
                               select v).FirstOrDefault();

                if (viewDef != null)
                {
                    viewDef.Name = newName;

                    SaveViewSettings(fvs);
                }
            }
        }

        /// <summary>
        /// Replaces or adds the named view with the given layout text. The view is appended at the
        /// end of the list and the whole list is persisted.
        /// </summary>
        private void SaveView(string name, string schema)
        {
            var fvs = LoadViewSettings();

            // Lookup this view
            fvs.Views = fvs.Views.Where(v => v.Name != name).ToList();

            fvs.Views.Add(new FolderViewSettings.ViewDefinition
            {
                Name = name,
                RadGridViewDefinition = schema
            });

            SaveViewSettings(fvs);
        }

        /// <summary>
        /// Removes the named view and saves only if something was removed. Deleting the last stored
        /// view saves an empty list, which LoadViewSettings then replaces with the default view.
        /// </summary>
        private void DeleteView(string name)
        {
            var fvs = LoadViewSettings();

            var existingCount = fvs.Views.Count();

            // Delete the view, but only persist if it was successful.
            fvs.Views = fvs.Views.Where(v => v.Name != name).ToList();
            if (fvs.Views.Count() != existingCount)
            {
                SaveViewSettings(fvs);
            }
        }

        private void uxCopyView_Click(object sender, EventArgs e)
        {
            try
            {
                var inputDlg = new Obvirio.Telvivex.UI.InputDialog(new InputDialog.Options
                {
                    Title = string.Format("Save {0} as...", activeViewName),
                    Description = 
                    "<html>" +
                        "<p>Enter name to save the view as.</p>" + 
                        "<p><em>Note: Existing views will be overwritten.</em></p>" + 
                    "</html>",
                    InputMode = InputDialog.Options.InputModes.Dropdown,
                    ActionButtonLabel = "Save",
                    DefaultValue = activeViewName,
                    Selections = ViewNames
                });

                var result = inputDlg.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // Blank input becomes a placeholder name, and an existing view with that name
                    // is replaced by the current layout.
                    var name = NormalizeViewName(inputDlg.Value);

                    SaveView(name, uxGrid.SaveLayout());
                    UpdateViewDropdown();

                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        private void uxRenameView_Click(object sender, EventArgs e)
        {
            try
            {
                var inputDlg = new Obvirio.Telvivex.UI.InputDialog(new InputDialog.Options
                {
                    Title = string.Format("Rename {0} to...", activeViewName),
                    Description = 
                    "<html>" +
                        "<p>Enter name to rename the view to.</p>" + 
                        "<p><em>Note: Existing views will be overwritten.</em></p>" + 
                    "</html>",
                    InputMode = InputDialog.Options.InputModes.Dropdown,
                    ActionButtonLabel = "Rename",
                    DefaultValue = activeViewName,
                    Selections = ViewNames
                });

                var result = inputDlg.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    var name = NormalizeViewName(inputDlg.Value);

                    // Rename works on stored settings only; the grid keeps its current layout.
                    RenameView(activeViewName, name);
                    UpdateViewDropdown();
                    // Persisting is off so the old name, which no longer exists, is not written
                    // back as a new view.
                    ChangeActiveView(name, allowPersist: false);

                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        private void uxResetView_Click(object sender, EventArgs e)
        {
            try
            {
                var result = MessageBox.Show(string.Format("Reset view named {0}?", activeViewName),
                    "Reset view?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    // Only the grid control is reset; the stored layout of the active view is
                    // unchanged until it is saved again.
                    uxGrid.Reset();
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        private void uxDeleteView_Click(object sender, EventArgs e)
        {
            try
            {
                var result = MessageBox.Show(string.Format("Delete view named {0}?", activeViewName),
                    "Delete view?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    // Rebuilding the dropdown afterwards picks another view if the deleted one was
                    // active.
                    DeleteView(activeViewName);
                    UpdateViewDropdown();
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        private void uxGrid_CellDoubleClick(object sender, GridViewCellEventArgs e)
        {
            try
            {
                // Only a double-click on the row header opens the item, so double-clicks on data
                // cells stay free for editing.
                if (e.Column is GridViewRowHeaderColumn)
                {
                    OpenItemForIndex(e.RowIndex);
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        private void uxGrid_ContextMenuOpening(object sender, ContextMenuOpeningEventArgs e)
        {
            // Based on: http://www.telerik.com/community/forums/winforms/gridview/how-to-add-context-menu-to-gridview.aspx
            try
            {
                // The "Open Item" entry is added only when the menu opens over a data cell, and it
                // is placed first.
                var cell = e.ContextMenuProvider as GridDataCellElement;
                if (cell != null)
                {
                    RadItem item = new RadMenuItem("Open Item");
                    item.Click += contextOpenItem_Click;
                    e.ContextMenu.Items.Insert(0, item);
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        void contextOpenItem_Click(object sender, EventArgs args)
        {
            try
            {
                // Acts on the grid's current row, which is the row under the right-click when the
                // menu was opened from a data cell.
                var dataRowInfo = uxGrid.CurrentRow as GridViewDataRowInfo;
                var rowIndex = uxGrid.Rows.IndexOf(dataRowInfo);

                OpenItemForIndex(rowIndex);
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }

        /// <summary>
        /// Trims the name and maps null or blank input to a fixed placeholder; for example "  Tasks
        /// " becomes "Tasks" and "   " becomes "(No name)".
        /// </summary>
        private static string NormalizeViewName(string name)
        {
            name = (name ?? "").Trim();

            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            return "(No name)";
        }

        /// <summary>
        /// Rebuilds the grid for the explorer's current selection without redoing the one-time
        /// setup done on activation.
        /// </summary>
        private void uxRefreshButton_Click(object sender, EventArgs e)
        {
            try
            {
                var explorer = this.ExplorerObj as Explorer;

                using (var folder = explorer.CurrentFolder.Transient())
                {
                    UpdateGrid(GetSelectedEntryIds(explorer));
                }
            }
            catch (Exception exc)
            {
                Log.Critical(exc);
            }
        }
    }
}
