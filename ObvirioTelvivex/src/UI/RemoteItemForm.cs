/*
 * Shows a side pane in an Outlook inspector, through Add-in Express, for viewing and editing an
 * item's fields from one or more remote list sources, and feeds the edited values into the item's
 * save. Before the pane shows, it looks up the inspector's RemoteItemContext and hides itself if
 * there is none or the context rejects the form. Setup runs once, after the show event, through
 * BeginInvoke: it subscribes to the context's events, adds licence notices, fills the source combo
 * and shows the first source's editor. Editors are built per source and cached by source GUID. On
 * save, BeforeItemSave validates each target source's data against its schema and can cancel the
 * save, and ItemSaved merges editor data with fields read from the Outlook item and passes the
 * result back through the event args.
 */
using DevExpress.XtraEditors;
using Redemption;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.OL;
using MSO = Microsoft.Office.Core;
using AddinExpress.MSO;
using Obvirio.Telvivex.UI;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex;
using Obvirio.Telvivex.Util;
using Outlook = Microsoft.Office.Interop.Outlook;
using Obvirio.Telvivex.DA;
using System.Collections;
using Obvirio.Telvivex.UI.Controls;
using SD = System.Drawing;
using System.Diagnostics;
using Obvirio.Telvivex.RemoteAccess.SP;
using Obvirio.Telvivex.Schema.SP;
using DevExpress.LookAndFeel;
using Obvirio.Telvivex.OutlookSupport;
namespace Obvirio.Telvivex.UI
{
    /// <summary>
    /// These COM attributes give the form a fixed ProgID and class id, so changing the Guid gives
    /// the form a different COM identity.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("Obvirio.ProperSync.RemoteItemForm")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("99DE5337-A692-4BCC-BAE7-587964296875")]
    internal class RemoteItemForm : ADXOlForm, IItemForm
    {
        ILogger log = LogManager.Create(typeof(RemoteItemForm));
        /// <summary>
        /// GetDataItemForSource uses this to make sure the folder and view-item records exist
        /// before it looks up stored data.
        /// </summary>
        ModelAccess ModelAccess = new ModelAccess();

        private System.Windows.Forms.TableLayoutPanel uxLayoutPane;
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.XtraScrollableControl uxScrollPanel;
        private DevExpress.LookAndFeel.DefaultLookAndFeel uxLaF;
        private DevExpress.XtraEditors.PanelControl uxControls;
        /// <summary>
        /// Holds the active ItemDataEditor in the 100% row of the layout table, so the editor gets
        /// all the height that the notices and the combo leave.
        /// </summary>
        private DevExpress.XtraEditors.XtraScrollableControl uxDataEditorContainer;
        /// <summary>
        /// Lists the context's target sources, and its SourceChanged event swaps the editor shown
        /// below it.
        /// </summary>
        private SourceSelectorCombo selectorCombo;
        /// <summary>
        /// Stacks the InformationBox notices from AddNotice in the top auto-sized row, and grows
        /// with each notice.
        /// </summary>
        private VBox uxNotices;

        public RemoteItemForm()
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

        /// <summary>
        /// Builds a one-column table with three rows: notices and the source combo in auto-sized
        /// rows, and the editor container filling the rest. The last lines wire the before-show and
        /// closed events that drive the form's lifecycle.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.uxLayoutPane = new System.Windows.Forms.TableLayoutPanel();
            this.uxControls = new DevExpress.XtraEditors.PanelControl();
            this.uxDataEditorContainer = new DevExpress.XtraEditors.XtraScrollableControl();
            this.uxScrollPanel = new DevExpress.XtraEditors.XtraScrollableControl();
            this.uxLaF = new DevExpress.LookAndFeel.DefaultLookAndFeel(this.components);
            this.uxNotices = new VBox();
            this.selectorCombo = new SourceSelectorCombo();
            this.uxLayoutPane.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxControls)).BeginInit();
            this.uxControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // uxLayoutPane
            // 
            this.uxLayoutPane.AutoSize = true;
            this.uxLayoutPane.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.uxLayoutPane.ColumnCount = 1;
            this.uxLayoutPane.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.uxLayoutPane.Controls.Add(this.uxNotices, 0, 0);
            this.uxLayoutPane.Controls.Add(this.uxControls, 0, 1);
            this.uxLayoutPane.Controls.Add(this.uxDataEditorContainer, 0, 2);
            this.uxLayoutPane.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxLayoutPane.Location = new System.Drawing.Point(0, 0);
            this.uxLayoutPane.MinimumSize = new System.Drawing.Size(10, 10);
            this.uxLayoutPane.Name = "uxLayoutPane";
            this.uxLayoutPane.RowCount = 3;
            this.uxLayoutPane.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.uxLayoutPane.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.uxLayoutPane.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.uxLayoutPane.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.uxLayoutPane.Size = new System.Drawing.Size(340, 480);
            this.uxLayoutPane.TabIndex = 1;
            // 
            // uxControls
            // 
            this.uxControls.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxControls.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.uxControls.Appearance.Options.UseBackColor = true;
            this.uxControls.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.uxControls.Controls.Add(this.selectorCombo);
            this.uxControls.Location = new System.Drawing.Point(3, 9);
            this.uxControls.Name = "uxControls";
            this.uxControls.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.uxControls.Size = new System.Drawing.Size(334, 22);
            this.uxControls.TabIndex = 0;
            // 
            // uxDataEditorContainer
            // 
            this.uxDataEditorContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxDataEditorContainer.Location = new System.Drawing.Point(3, 37);
            this.uxDataEditorContainer.Name = "uxDataEditorContainer";
            this.uxDataEditorContainer.Size = new System.Drawing.Size(334, 440);
            this.uxDataEditorContainer.TabIndex = 1;
            // 
            // uxScrollPanel
            // 
            this.uxScrollPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uxScrollPanel.Location = new System.Drawing.Point(0, 0);
            this.uxScrollPanel.Name = "uxScrollPanel";
            this.uxScrollPanel.Size = new System.Drawing.Size(340, 480);
            this.uxScrollPanel.TabIndex = 2;
            this.uxScrollPanel.Visible = false;
            // 
            // uxLaF
            // 
            this.uxLaF.LookAndFeel.SkinName = "Office 2010 Silver";
            // 
            // uxNotices
            // 
            this.uxNotices.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.uxNotices.AutoSize = true;
            this.uxNotices.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.uxNotices.Location = new System.Drawing.Point(3, 3);
            this.uxNotices.Name = "uxNotices";
            this.uxNotices.Size = new System.Drawing.Size(334, 0);
            this.uxNotices.TabIndex = 0;
            // 
            // selectorCombo
            // 
            this.selectorCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.selectorCombo.Location = new System.Drawing.Point(3, 0);
            this.selectorCombo.MinimumSize = new System.Drawing.Size(0, 20);
            this.selectorCombo.Name = "selectorCombo";
            this.selectorCombo.Size = new System.Drawing.Size(331, 22);
            this.selectorCombo.TabIndex = 0;
            // 
            // RemoteItemForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoScroll = false;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(340, 480);
            this.Controls.Add(this.uxLayoutPane);
            this.Controls.Add(this.uxScrollPanel);
            this.Location = new System.Drawing.Point(0, 0);
            this.MinimumSize = new System.Drawing.Size(112, 0);
            this.Name = "RemoteItemForm";
            this.Text = "ProperSync Fields";
            this.ADXBeforeFormShow += new AddinExpress.OL.ADXOlForm.BeforeFormShow_EventHandler(this.this_ADXBeforeFormShow);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.this_FormClosed);
            this.uxLayoutPane.ResumeLayout(false);
            this.uxLayoutPane.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxControls)).EndInit();
            this.uxControls.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Init stuff

        /// <summary>
        /// Runs before Add-in Express shows the form for an inspector. If the context cannot be
        /// found or FormLoaded returns false, the form is hidden and Init is skipped. Exceptions
        /// are only logged, so a failure here does not hide the form.
        /// </summary>
        private void this_ADXBeforeFormShow()
        {
            try
            {
                RemoteItemContext context = Addin.GetContextSafe<RemoteItemContext>((Outlook.Inspector)this.InspectorObj);
                if (context == null || !context.FormLoaded(this))
                {
                    this.Hide();
                    return;
                }
                else
                {
                    Init(context);
                }
            }
            catch (Exception ex)
            {
                Log.Critical(ex);
            }
        }

        void this_FormClosed(object sender, FormClosedEventArgs e)
        {
            // A form hidden in ADXBeforeFormShow (no context, or no linked source) never got a context.
            if (context != null)
                RemoveHandlers();
        }

        #endregion
        #region Props
        ILogger Log
        {
            get { return log; }
        }

        /// <summary>
        /// The cast uses as, so this is null when the hosting module is not an AddinModule.
        /// </summary>
        AddinModule Addin
        {
            get { return AddinModule as AddinModule; }
        }

        /// <summary>
        /// These properties read the static active add-in module, not the module that hosts this
        /// form.
        /// </summary>
        IAtomicTxProvider AtxP
        {
            get { return Obvirio.Telvivex.AddinModule.Active.AtxP; }
        }

        Outlook.NameSpace Session
        {
            get { return Obvirio.Telvivex.AddinModule.Active.Session; }
        }

        RDOSession RDOSession
        {
            get { return Obvirio.Telvivex.AddinModule.Active.RDOSession; }
        }

        ControllerManager ControllerManager
        {
            get { return Obvirio.Telvivex.AddinModule.Active.ControllerManager; }
        }

        SharedSettingsManager SettingManager
        {
            get { return Obvirio.Telvivex.AddinModule.Active.SettingManager; }
        }
        #endregion

        /// <summary>
        /// Notices are only ever added here, so they pile up for the life of the form.
        /// PerformLayout makes the auto-sized notice row re-measure right away.
        /// </summary>
        void AddNotice(UserControl infoBox)
        {
            uxNotices.Controls.Add(infoBox);
            this.uxLayoutPane.PerformLayout();
        }
        bool remoteFormInitialized = false;

        /// <summary>
        /// Stores the context on every call, but only the first call schedules Init2. BeginInvoke
        /// posts the work to the UI message queue, so the form can finish showing before the
        /// editors and database work run. Exceptions from Init2 are logged and not rethrown.
        /// </summary>
        void Init(RemoteItemContext remoteContext)
        {
            context = remoteContext;
            if (remoteFormInitialized)
                return;
            remoteFormInitialized = true;

            // only executed once.
            this.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Init2();
                    }
                    catch (Exception ex)
                    {
                        Log.Critical("Internal error", ex);
                    }
                }));
        }

        /// <summary>
        /// Stays null until Init runs, and FormClosed relies on that to tell whether handlers were
        /// attached.
        /// </summary>
        RemoteItemContext context;



        /// <summary>
        /// Subscribes to the context's events before anything else. The licence checks follow, and
        /// if the item type is not licensed the method returns before the combo is filled, so no
        /// editor is shown. The save handlers are still attached in that case and will build
        /// editors when the item is saved.
        /// </summary>
        void Init2()
        {
            {
                // sync handlers for view updates
                AddHandlers();

                IOutlookItem OutlookItem = context.Item;
                var folderSettings = context.ItemFolderSettings;
                byte[] recordKey = OutlookItem.RecordKey;

                // Evaluation notice
                {
                    var infoBox = new InformationBox();
                    // The help link carries the source tag and this assembly's version, filled
                    // into the placeholders of the resource URL by TextReplacer.Format.
                    var registerUrl = TextReplacer.Format(Resources.HowToRegisterUrl, new Dictionary<string, object>()
                    {
                        { "source", "remote-item" },
                        { "version", this.GetType().Assembly.GetName().Version }
                    });
                    var lm = this.Addin.LicenseManager;
                    var expiresAsString = lm.ExpiresOn.ToString("dd MMM yyy");
                    // An evaluation licence gets one of two notices: an expired one, or one that
                    // shows the days left. Both link to the help page and to the licence form.
                    if (lm.IsEvaluation)
                    {
                        if (lm.Expired)
                        {
                            infoBox.Message = "This evaluation of ProperSync expired on " + expiresAsString + ". SharePoint information is no longer being updated. Click here for details or activate now.";
                            infoBox.AddLink("Click here for details", () =>
                            {
                                Process.Start(registerUrl);
                            });
                            infoBox.AddLink("activate now", () =>
                            {
                                lm.DisplayLicenseForm();
                            });
                            AddNotice(infoBox);
                        }
                        else
                        {
                            var days = lm.DaysLeft;
                            infoBox.Message = "This evaluation of ProperSync will expire in " + days + " day(s). Click here for details or activate now.";
                            infoBox.AddLink("Click here for details", () =>
                            {
                                Process.Start(registerUrl);
                            });
                            infoBox.AddLink("activate now", () =>
                            {
                                lm.DisplayLicenseForm();
                            });
                            AddNotice(infoBox);
                        }
                    }

                    // This check is made per item type, so an evaluation notice and this notice
                    // can both appear.
                    if (!lm.LicensedForType(OutlookItem.ItemType))
                    {
                        var notLicensed = new InformationBox() { Message = "This license is not approved for this item type. View license details." };
                        notLicensed.AddLink("View license details", () =>
                            {
                                lm.DisplayLicenseForm();
                            });
                        AddNotice(notLicensed);
                        return;
                    }
                }
            }
            InitSourceCombo();
        }

        /// <summary>
        /// The SourceChanged handler is attached before the combo is filled. If setting
        /// SelectedIndex raises that event, the editor cache keeps the first source's editor from
        /// being built twice.
        /// </summary>
        void InitSourceCombo()
        {
            selectorCombo.SourceChanged += selectorCombo_SourceChanged;
            selectorCombo.ClearAllItems();
            foreach (var sc in context.TargetSources)
            {
                selectorCombo.AddSourceItem(sc);
            }
            selectorCombo.comboSelectSource.SelectedIndex = 0;

            if (context.TargetSources.Any())
            {
                var sc = context.TargetSources.First();
                // The first target's controller is looked up again by GUID. DisplayEditor throws
                // if the manager returns null.
                var controller = ControllerManager.GetSourceController(sc.SourceGuid);
                DisplayEditor(controller);
            }
        }

        /// <summary>
        /// Swaps the shown editor with layout suspended, so the outgoing and incoming editors are
        /// never laid out together. The editor is docked Top inside the scrollable container, which
        /// overrides the Fill set when it was built, so its own height sets the scroll range.
        /// </summary>
        void DisplayEditor(SourceController sc)
        {
            if (sc == null)
                throw new ArgumentNullException("sc");

            var editor = EnsureItemDataEditor(sc);

            // first, remove the editor temporarily to avoid flickering from the visibility settings
            uxDataEditorContainer.SuspendLayout();
            uxDataEditorContainer.Controls.Remove(uxActiveDataEditor);
            editor.Top = 0;
            editor.Left = 0;
            editor.Dock = DockStyle.Top;
            uxDataEditorContainer.Controls.Add(editor);
            uxActiveDataEditor = editor;
            uxDataEditorContainer.ResumeLayout(true);
        }

        /// <summary>
        /// A null selection makes DisplayEditor throw inside this event handler.
        /// </summary>
        void selectorCombo_SourceChanged(object sender, EventArgs e)
        {
            var sc = selectorCombo.GetSelectedSource();

            DisplayEditor(sc);
        }

        ItemDataEditor uxActiveDataEditor;

        /// <summary>
        /// Maps each source GUID string to its editor. Editors are kept for the life of the form,
        /// so edits survive switching between sources, and the save handlers read them back.
        /// </summary>
        Dictionary<string, ItemDataEditor> sourceDataPanes = new Dictionary<string, ItemDataEditor>();

        /// <summary>
        /// Builds an editor on the first request for a source and returns the cached one after
        /// that. For example, showing A, then B, then A again builds A and B once each, and the
        /// second A request returns the same instance with its edits.
        /// </summary>
        ItemDataEditor EnsureItemDataEditor(SourceController sc)
        {
            var key = sc.SourceGuid.ToString();
            if (!sourceDataPanes.ContainsKey(key))
            {
                var panel = InitDataEditorForSource(sc);
                sourceDataPanes[key] = panel;
                return panel;
            }

            return sourceDataPanes[key];
        }

        /// <summary>
        /// Builds the editor for one source. It wires the lookup callback, loads the remote schema
        /// and any stored data, and then shows either the form or a notice about the schema's
        /// state.
        /// </summary>
        ItemDataEditor InitDataEditorForSource(SourceController sc)
        {
            var editor = CreateNewItemDataEditor();

            // Called by the editor with a list GUID string and a field name. It resolves the site
            // URL for the source's web, then reads the lookup values inside a transaction marked
            // MustAbort. Any failure, including a listName that is not a GUID, is logged and gives
            // back null.
            editor.BindLookupValues += (listName, fieldName) =>
            {
                try
                {
                    var ai = new SiteAccess(Addin.ConnectionAgent);
                    var siteInfo = ai.GetSiteInfo(sc.WebUrl);
                    var siteUri = siteInfo.SiteUrl;
                    var listGuid = new Guid(listName);

                    return AtxP.AtomicTx(atx =>
                    {
                        atx.MustAbort();
                        var cl = new LookupValueAccess();
                        // Format "B" writes the GUID in braces, such as
                        // {00000000-0000-0000-0000-000000000000}.
                        var vs = new LookupValueAccess.ValueSetId(null, null, listGuid.ToString("B"), fieldName);
                        var result = cl.GetValues(atx, siteUri, vs);

                        return result;
                    });
                }
                catch (Exception ex)
                {
                    Log.Critical(ex);
                }

                return null;
            };

            var siteInfo2 = new StsFolderInfo()
            {
                SiteUrl = sc.WebUrl.ToString(),
                ListGuid = sc.ListId,
            };

            // The schema can be null when it has never been stored, and the branch below handles
            // that case.
            var remoteSchema = AtxP.AtomicTx(atx => sc.GetRemoteSchema(atx));

            DataItem dataItem;
            // Any failure while reading stored data is treated the same as having no stored data,
            // so the editor still opens empty.
            try
            {
                dataItem = GetDataItemForSource(sc);
            }
            catch
            {
                dataItem = null;
            }

            // These notices go into the shared notice area, not the editor, so they stay visible
            // after switching to another source.
            if (remoteSchema == null || !remoteSchema.DownloadedOnce)
            {
                if (remoteSchema != null && remoteSchema.LastDownloadFailed)
                    AddNotice(new InformationBox() { Message = "The schema has not been downloaded yet. The download attempt failed." });
                else
                    AddNotice(new InformationBox() { Message = "The schema has not been downloaded yet. Re-open this item in a few minutes." });
            }
            else if (siteInfo2 != null)
            {
                // Schema exists

                if (remoteSchema.LastDownloadFailed)
                    AddNotice(new InformationBox() { Message = "The schema may not be current: the last synchronization attempt failed." });

                if (dataItem != null)
                {
                    // Stored remote and local values are combined into one string map that seeds
                    // the editor's fields.
                    var dic = DictionaryHelper.MergeLeft(
                        SourceController.DeserializeData(dataItem.RemoteData),
                        SourceController.DeserializeData(dataItem.LocalData));

                    editor.ShowForm(siteInfo2, remoteSchema, dic, true);
                }
                else
                {
                    // With no stored data, the editor shows the schema's fields with no values.
                    var dic = new Dictionary<string, string>();
                    editor.ShowForm(siteInfo2, remoteSchema, dic, true);
                }
            }
            else
            {
                var item2 = context.Item;
                AddNotice(new InformationBox() { Message = "There was an error when trying to read the folder information. Restarting Outlook may fix the problem." });
                string folderPath = null;
                using (var pf = item2.ParentFolder)
                {
                    var f = pf.RCW;
                    folderPath = f.Name;
                }
                Log.Critical("While creating: no SP info: folder={0}", null, folderPath);
            }

            return editor;
        }

        ItemDataEditor CreateNewItemDataEditor()
        {
            var editor = new ItemDataEditor();
            editor.AutoSize = false; // its layout engine sets its height; docked AutoSize (preferred height 0) fought it endlessly under Mono
            editor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            editor.Dock = DockStyle.Fill;
            editor.Location = new System.Drawing.Point(3, 3);
            editor.Size = new System.Drawing.Size(334, 0);
            editor.TabIndex = 0;
            // Each edit marks the Outlook item dirty through DataEditor_ItemDataChanged.
            editor.ItemDataChanged += DataEditor_ItemDataChanged;

            return editor;
        }

        /// <summary>
        /// Only an item that has an EntryID and a RecordKey, meaning it has been saved, can have
        /// stored data. The transaction is not aborted here because EnsureParent and EnsureViewItem
        /// may create records. The query finds the data item linked to this item's view item for
        /// the given source. The first match is used, no match gives null, and query errors are
        /// logged and give null.
        /// </summary>
        DataItem GetDataItemForSource(SourceController sc)
        {
            var item = context.Item;
            var folderSettings = context.ItemFolderSettings;

            if (!String.IsNullOrEmpty(item.EntryID) && item.RecordKey != null)
            {
                DataItem dataItem = null;
                AtxP.AtomicTx(atx =>
                {
                    using (var folder = item.ParentFolder)
                    {
                        var folderRCW = folder.RCW;
                        ModelAccess.EnsureParent(atx, folderRCW);

                        try
                        {
                            var viewItem = ModelAccess.EnsureViewItem(atx, folderRCW, item);
                            var activeSourceGuids = context.TargetSources.Select(s => s.SourceGuid);

                            var dataItems = atx.Oh
                                .Find<DataItem>(@"
SELECT DA.dataItemId AS ID
  FROM DataItems DA
  JOIN DataItems_ViewItems DV
    ON DV.dataItemId = DA.dataItemId
 WHERE DV.viewItemId = @viewItemId
   AND DA.sourceGuid = @sourceGuid", new Dictionary<string, object>()
        {
            { "viewItemId", viewItem.OID },
            { "sourceGuid", sc.SourceGuid },
        });

                            dataItem = dataItems.FirstOrDefault();
                        }
                        catch (Exception ex)
                        {
                            Log.Critical("Failed to load data", ex);
                        }
                    }
                });

                return dataItem;
            }

            return null;
        }

        /// <summary>
        /// Marks the Outlook item dirty only when it has an EntryID, so its save, and with it this
        /// form's save handlers, will run for field edits.
        /// </summary>
        void DataEditor_ItemDataChanged(string property)
        {
            var item = context.Item;

            // some sort of protection against a user error
            if (!String.IsNullOrEmpty(item.EntryID))
                item.MarkDirty();
        }

        /// <summary>
        /// Joins names with commas and puts "and" before the last one. For example, A, B, C gives
        /// Take(1) = A plus "B and C", which becomes "A, B and C". Two names give "A and B", one
        /// name is returned as it is, and an empty list gives an empty string.
        /// </summary>
        string Commaize(IEnumerable<string> list)
        {
            if (list.Count() > 1)
            {
                list = list.Take(list.Count() - 2)
                    .Concat(new string[] { list.Reverse().Take(2).Reverse().Aggregate((a, b) => a + " and " + b) });
            }

            return String.Join(", ", list.ToArray());
        }


        #region Hook-ups
        /// <summary>
        /// The subscriptions here must match RemoveHandlers exactly, which FormClosed calls so that
        /// the context does not keep this form referenced.
        /// </summary>
        void AddHandlers()
        {
            context.TargetsChanged += Context_TargetsChanged;
            context.BeforeItemSave += Context_BeforeItemSave;
            context.ItemSaved += Context_ItemSaved;
            context.ContextClosed += Context_ContextClosed;
        }

        void RemoveHandlers()
        {
            context.TargetsChanged -= Context_TargetsChanged;
            context.BeforeItemSave -= Context_BeforeItemSave;
            context.ItemSaved -= Context_ItemSaved;
            context.ContextClosed -= Context_ContextClosed;
        }

        /// <summary>
        /// Shows the first new target's editor. The combo is not refilled, and an empty target list
        /// leaves the current editor in place.
        /// </summary>
        void Context_TargetsChanged(RemoteItemContext sender)
        {
            var firstTarget = sender.TargetSources.FirstOrDefault();
            if (firstTarget == null)
                return;

            DisplayEditor(firstTarget);
        }

        void Context_ContextClosed(IInspectorContext basicContext)
        {
        }
        #endregion

        /// <summary>
        /// Checks every target source, building an editor for sources never shown so that their
        /// stored data is validated too. The schema is read in an aborted transaction. Each failing
        /// source shows its own message box, and once Cancel is set to true it stays true, which
        /// stops the save.
        /// </summary>
        private void Context_BeforeItemSave(object sender, RemoteItemContext.BeforeItemSaveEventArgs args)
        {
            var item = context.Item;

            foreach (var sc in context.TargetSources)
            {
                var temp = EnsureItemDataEditor(sc);
                RemoteSchema remoteSchema = null;

                AtxP.AtomicTx(atx =>
                {
                    atx.MustAbort();
                    remoteSchema = sc.GetRemoteSchema(atx);
                });
                
                var typedData = temp.GetTypedData();
                
                SchemaHelper.ExportData(remoteSchema, typedData);

                var invalidFields = SchemaHelper.ValidateTypedData(remoteSchema, typedData);

                if (invalidFields.Any())
                {
                    var msg = "One or more required fields are missing or some values are invalid. Valid values must be supplied before the item can be saved." +
                        "\r\n\r\nInvalid fields: " + Commaize(invalidFields.Select(f => f.DisplayName));

                    MessageBox.Show(msg, "Required field information missing", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                    args.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The source controller, transaction and view item come from the event args, and the
        /// merged field data and attachment data are written back into the args for the caller to
        /// store.
        /// </summary>
        private void Context_ItemSaved(object sender, RemoteItemContext.ItemSavedEventArgs args)
        {
            using (var folder = context.Item.ParentFolder)
            {
                Outlook.Folder folderRCW = folder.RCW;

                Dictionary<string, string> data;
                string attData;

                SaveItem(args.AtomicTx, context.Item, args.ViewItem, args.SourceController, folderRCW, out data, out attData);

                args.Data = data;
                args.AttData = attData;
            }
        }

        /// <summary>
        /// Merges the schema export of the editor's typed data with the fields extracted from the
        /// Outlook item, and always sets attData to empty. For events lists, it sets both category
        /// keys to the first schema choice option found among the item's split categories, or to
        /// empty when none match. For example, options Holiday and Meeting with categories Meeting
        /// and Holiday give Holiday, because Intersect keeps the options' order.
        /// </summary>
        private void SaveItem(IAtomicTx atx, IOutlookItem item, ViewItem vi, SourceController sc, Outlook.Folder folder, out Dictionary<string, string> data, out string attData)
        {
            var recordKey = item.RecordKey;

            var temp = EnsureItemDataEditor(sc);

            var ItemFieldPickler = new OutlookDataSupport();

            var typedData = temp.GetTypedData();

            var remoteSchema = sc.GetRemoteSchema(atx);

            var modified = SchemaHelper.ExportData(remoteSchema, typedData);

            var olddata = ItemFieldPickler.ExtractData(item);

            attData = "";

            data = DictionaryHelper.MergeLeft(modified, olddata);

            if (remoteSchema.BaseType == RemoteSchema.RemoteBaseType.EventsList)
            {
                if (data.ContainsKey(SpFieldNames.Calendar.Category) || data.ContainsKey(DataFieldNames.Common.Categories))
                {
                    var cat = remoteSchema.GetItemSchema(SpFieldNames.Calendar.Category) as ItemSchema.Choice;
                    if (cat != null)
                    {
                        var choices = OutlookFX.SplitCategories(data[SpFieldNames.Calendar.Category]);
                        var challenger = cat.Options.Intersect(choices).FirstOrDefault();
                        data[DataFieldNames.Common.Categories] = challenger ?? "";
                        data[SpFieldNames.Calendar.Category] = challenger ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Every path returns an empty string. The view-item lookup only matters in that a failed
        /// query gets logged.
        /// </summary>
        [Obsolete("???")]
        public string GetExistingAttachmentDetails(IAtomicTx atx, long parentId, byte[] recordKey)
        {
            try
            {
                var viewItem = atx.Oh.FindFirst(new ViewItem()
                {
                    ParentId = parentId,
                    RecordKey = recordKey
                });

                if (viewItem != null)
                {

                    return "";
                }
            }
            catch (Exception ex)
            {
                Log.Critical(ex);
            }

            return String.Empty;
        }
    }
}
