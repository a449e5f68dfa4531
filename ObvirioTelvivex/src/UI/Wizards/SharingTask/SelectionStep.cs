/*
 * Lets the user pick one source to share from a tree of Outlook folders and stores the pick in
 * OutSelection for the wizard. StepStarted subscribes to the controller's validation and then
 * fills the tree. Any failure while building shows an error and puts the step straight into the
 * Error state. Two mutually recursive overloads build the tree, one per folder and one per folder
 * collection, and a folder appears only if it or some descendant has a source leaf. Choosing a
 * node sets or clears OutSelection and triggers revalidation, which reports Complete only while a
 * selection is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.Config;
using Microsoft.Office.Interop.Outlook;
using System.IO;
using Obvirio.Telvivex.UI.Wizard;
using OutlkFolder = Microsoft.Office.Interop.Outlook.Folder;
using OutlkFolders = Microsoft.Office.Interop.Outlook.Folders;

namespace Obvirio.Telvivex.UI.Wizards.SharingTask
{
    /// <summary>
    /// After folder settings are chosen, this step allows user to pick an external source to associate with a folder
    /// </summary>
    internal class SelectionStep : InteriorWizardPage, IWizardStep
    {
        /// <summary>
        /// Tree of folders whose leaf nodes hold a Selection in Tag; folder nodes leave Tag unset.
        /// </summary>
        private System.Windows.Forms.TreeView uxSelection;
        private System.ComponentModel.IContainer components = null;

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
            this.uxSelection = new System.Windows.Forms.TreeView();
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
            this.uxContent.SuspendLayout();
            this.SuspendLayout();
            // uxContent
            this.uxContent.Controls.Add(this.uxSelection);
            // uxSelection
            this.uxSelection.Location = new System.Drawing.Point(50, 29);
            this.uxSelection.Name = "uxSelection";
            this.uxSelection.Size = new System.Drawing.Size(342, 159);
            this.uxSelection.TabIndex = 0;
            this.uxSelection.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.uxSelection_AfterSelect);
            // SelectionStep
            this.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.Appearance.Options.UseBackColor = true;
            this.Name = "SelectionStep";
            this.PageTitle = "Choose source to share";
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
            this.uxContent.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Log source
        /// </summary>
        private readonly ILogger log = LogManager.Create( typeof( SelectionStep ) );

        /// <summary>
        /// Logging interface
        /// </summary>
        private ILogger Log { get { return this.log; } }

        /// <summary>
        /// Active Outlook session
        /// </summary>
        private NameSpace Session
        {
            get
            {
                return AddinModule.Active.Session;
            }
        }

        /// <summary>
        /// Shared settings manager
        /// </summary>
        private SharedSettingsManager SettingManager
        {
            get
            {
                return AddinModule.Active.SettingManager;
            }
        }
        #region IWizardStep Members

        /// <summary>
        /// Folder to which the operation applies.
        /// </summary>
        /// <remarks>
        /// Input parameter.
        /// </remarks>
        public OutlookId InFolderContextId { get; set; }


        /// <summary>
        /// The selection user has chosen
        /// </summary>
        /// <remarks>
        /// Output parameter.
        /// </remarks>
        public Selection OutSelection { get; set; }
        
        /// <summary>
        /// Wizard controller.
        /// </summary>
        public IWizardStepController StepController
        {
            protected get;
            set;
        }

        #endregion

        /// <summary>
        /// Default nullary constructor
        /// </summary>
        public SelectionStep()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Event fired when step begins
        /// </summary>
        /// <param name="state">Arbitrary persisted wizard state</param>
        /// <remarks>
        /// Don't call base
        /// </remarks>
        public void StepStarted( Object state )
        {   // Begin state
            // Initialize UI
            this.StepController.Validate += new WizardStepController.ValidateHandler( this.StepController_Validate );
             try
             {
                 TreeNode root = BuildRootChoiceTree();
                 // The node from BuildRootChoiceTree has no text and only serves as a holder. Its
                 // children are copied out so the top-level folders appear as the tree's roots.
                 uxSelection.Nodes.AddRange(root.Nodes.OfType<TreeNode>().ToArray() );
                 uxSelection.ExpandAll();
             }
             catch ( System.Exception ex )
             {
                 Util.Dialog.ShowError( "Could not share source", "Could not find sources to share: {0}", ex.Message );
                 Log.Critical( "Failed to find sources", ex );
                 // Sets the Error state directly instead of leaving the step to
                 // StepController_Validate, which would only report Incomplete.
                 this.StepController.SetImmediateState( WizardStepStates.Error );
                 return;
             }
        }

        /// <summary>
        /// Event handler for wizard controller validation.
        /// </summary>
        /// <param name="sender">Controller object</param>
        /// <returns>State to validate page.</returns>
        private WizardStepStates StepController_Validate( object sender )
        {
            // Complete only while a source leaf is selected, because uxSelection_AfterSelect
            // clears OutSelection for folder nodes.
            if ( this.OutSelection != null )
            {
                return WizardStepStates.Complete;
            }
            else
            {
                return WizardStepStates.Incomplete;
            }
        }

        /// <summary>
        /// Builds one folder's node. Children for kept subfolders come first, followed by one leaf
        /// per source that the folder's settings list and that also has folder-source settings for
        /// this folder. Each leaf's Tag is a Selection of the folder ID and the source GUID. For
        /// example, a folder with no settings and no kept subfolders returns a node with zero
        /// children, which the collection overload then drops.
        /// </summary>
        private TreeNode BuildFolderChoiceTree( OutlkFolder folder)
        {
            // Recurse into subfolders
            List<TreeNode> children = new List<TreeNode>();
            // The subfolder collection is wrapped, and its wrapper is disposed once the recursion
            // into it has finished.
            using ( ComUtil.Wrapper<OutlkFolders> subfolders = ComUtil.Transient( folder.Folders ) )
            {
                foreach ( TreeNode childNode in BuildFolderChoiceTree( folder.Name, subfolders.RCW ) )
                {
                    children.Add( childNode );
                }
            }

            OutlookId folderId = new OutlookId( folder );
            FolderSettings folderSettings = SettingManager.GetFolderSettings( folderId );
            // Without folder settings, the node keeps only its subfolder children.
            if (folderSettings != null)
            {
                // Build list of potential connections
                SettingHelper helper = new SettingHelper();
                IList<SourceSettings> sourceSettings = helper.GetSourceSettings( folderSettings );
                if ( sourceSettings != null )
                {
                    foreach ( SourceSettings sourceSetting in sourceSettings )
                    {
                        FolderSourceSettings folderSourceSettings = SettingManager.GetFolderSourceSettings( folderId, sourceSetting.SourceGuid );
                        // A source listed in the folder's settings is offered only if settings
                        // also exist for this exact folder and source pair.
                        if ( folderSourceSettings != null )
                        {
                            Selection selection = new Selection { FolderId = folderId, SourceGuid = sourceSetting.SourceGuid };
                            TreeNode node = new TreeNode( sourceSetting.SourceName );
                            node.Tag = selection;
                            children.Add( node );
                        }
                    }
                }

                return new TreeNode( folder.Name, children.ToArray() );
            }

            return new TreeNode( folder.Name, children.ToArray() );
        }
        
        /// <summary>
        /// Walks the collection by index from 1 to Count, since Outlook collections are 1-based.
        /// Only nodes that have at least one child are kept.
        /// </summary>
        private IEnumerable<TreeNode> BuildFolderChoiceTree( string parent, OutlkFolders folders )
        {
            List<TreeNode> nodes = new List<TreeNode>();

            for ( Int32 i = 1; i <= folders.Count; i++ )
            {
                try 
                {
                    using ( ComUtil.Wrapper<MAPIFolder> folderWrapper = ComUtil.Transient( folders[i] ) )
                    {
                        OutlkFolder folder = (OutlkFolder)folderWrapper.RCW;
                        TreeNode node = BuildFolderChoiceTree( folder );
                        if (node.Nodes.Count > 0)
                        {
                            nodes.Add( node );
                        }
                    }
                }
                catch ( System.Exception ex )
                {
                    // Logs the parent name and index of the folder that failed, then rethrows. One
                    // unreadable folder therefore aborts the whole tree, and StepStarted shows the
                    // error.
                    Log.Critical( "Could not access folder: parent='{0}' index={1}", ex, parent, i );
                    throw;
                }
            }

            return nodes;
        }
        
        /// <summary>
        /// Gathers the kept subfolders of the Inbox's parent folder under an unnamed holder node.
        /// Sources configured on that parent folder itself are never offered, because only its
        /// subfolders are visited.
        /// </summary>
        private TreeNode BuildRootChoiceTree()
        {
            TreeNode item = new TreeNode();
            using ( ComUtil.Wrapper<OutlkFolder> defaultFolder = OutlookFX.GetInboxParentFolder( Session ) )
            using ( ComUtil.Wrapper<OutlkFolders> subfolders = ComUtil.Transient( defaultFolder.RCW.Folders ) )
            {
                // "(root)" is only the parent label logged if a subfolder fails.
                foreach ( TreeNode childNode in BuildFolderChoiceTree( "(root)", subfolders.RCW ) )
                {
                    item.Nodes.Add(childNode);
                }
            }
            return item;
        }

        private void uxSelection_AfterSelect( object sender, TreeViewEventArgs e )
        {
            TreeNode node = uxSelection.SelectedNode;
            // Folder nodes carry no Selection in Tag, so choosing one clears the output.
            if ( node != null && node.Tag is Selection )
            {
                this.OutSelection = (Selection)node.Tag;
            }
            else
            {
                this.OutSelection = null;
            }
            // Lets the controller re-check the step after every selection change.
            this.StepController.Revalidate();
        }
    }
}
