/*
 * Runs a three-step wizard that links a SharePoint list to an Outlook folder. InputStep takes a
 * URL or sharing string, ResolveListStep turns it into list information, and AddStep picks the
 * folder and saves the link. Each step is registered with a Created handler, which pushes the
 * task's fields into the step, and an Action handler. On Advance, the Action handler copies the
 * step's outputs back into those fields and starts the next step. Setting InResourceString before
 * the wizard starts skips InputStep. The final step calls AddSource, which fetches, adjusts, shows
 * and finalizes the folder's settings, and the wizard ends only if that returns true.
 */
using System;
using System.Linq;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.ProtocolUrl;
using static Obvirio.Telvivex.RemoteAccess.SP.ItemAccess;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.RemoteAccess.SP;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.UI.Wizard.Standard;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.OutlookSupport;

using Microsoft.Office.Interop.Outlook;
using AddinExpress.MSO;
using AddinExpress.OL;

namespace Obvirio.Telvivex.UI.Wizards.AddSourceTask
{
    /// <summary>
    /// Wizard for choosing & associating a SharePoint list with an Outlook folder
    /// </summary>
    /// <remarks>
    /// Steps: (A) Input URL, (B1) choose type and list, (B2) choose folder, associate, finish
    /// As a shortcut, if the URL in question is already known, 
    /// we skip directly to step (B1)
    /// </remarks>
    internal class AddSourceTask : WizardTask
    {
        /// <summary>
        /// Folder given to the constructor; AddStep receives it as its starting target and may be
        /// null.
        /// </summary>
        private readonly OutlookId? contextFolderId;
        /// <summary>
        /// Set only by InResourceString; it makes DefaultStep return ResolveListStep.
        /// </summary>
        private bool skipInitialInputStep;
        private String rawResourceString;
        /// <summary>
        /// Parsed form of rawResourceString, or null when the string is not a URI the serializer
        /// accepts.
        /// </summary>
        private SharingData sharingData;


        // cache
        private bool? targetFolderLocked;
        /// <summary>
        /// Caches the auto-import choice across visits to AddStep. It is null until first set, then
        /// holds either the default or the user's last checkbox state.
        /// </summary>
        private bool? autoImportSettings;

        /// <summary>
        /// Output of ResolveListStep, consumed when AddStep is created.
        /// </summary>
        private TargetList listInformation;

        private NameSpace Session
        {
            get { return AddinModule.Active.Session; }
        }

        private SharedSettingsManager SettingManager
        {
            get { return AddinModule.Active.SettingManager; }
        }

        public ISourceManipulator SourceManipulator
        {
            get { return sourceManipulator; }
            set { sourceManipulator = value; }
        }

        #region Inputs

        /// <summary>
        /// Parses the string at once and sets the skip flag. To bypass InputStep, it has to be set
        /// before the wizard reads DefaultStep.
        /// </summary>
        public string InResourceString
        {
            set
            {
                rawResourceString = value;
                sharingData = ExtractSharingData(rawResourceString);
                skipInitialInputStep = true;
            }
        }

        /// <summary>
        /// Read only once, when AddStep is first created, and cached in targetFolderLocked after
        /// that.
        /// </summary>
        public bool InTargetFolderLocked { private get; set; }

        #endregion

        # region Derived inputs
        // Implementation of AddSourceTask base class

        protected override Type DefaultStep
        {
            // With a resource string given in advance, the URL step is skipped.
            get { return skipInitialInputStep ? typeof (ResolveListStep) : typeof (InputStep); }
        }


        #endregion
        /// <summary>
        /// Used by AddSource to fetch, show and finalize settings; it can be replaced through the
        /// SourceManipulator property.
        /// </summary>
        private ISourceManipulator sourceManipulator = new SourceManipulator();

        // ctor
        /// <summary>Constructor: Task initialization</summary>
        /// <param name="folderId">The folder we're coming from, or null if we don't know</param>
        public AddSourceTask(OutlookId? folderId) : base()
        {
            contextFolderId = folderId;
            // ResolveListStep advances on its own. Back from either later step returns to
            // InputStep, not to ResolveListStep.
            RegisterStep<InputStep>(new WizardStepHelper<InputStep>
                                        {
                                            Created = StepCreated,
                                            Action = StepAction
                                        });
            RegisterStep<ResolveListStep>(new WizardStepHelper<ResolveListStep>
                                              {
                                                  Created = StepCreated,
                                                  Action = StepAction,
                                                  AutoInitiateAdvance = true,
                                                  DefaultBackStep = typeof (InputStep)
                                              });
            RegisterStep<AddStep>(new WizardStepHelper<AddStep>
                                      {
                                          Created = StepCreated,
                                          Action = StepAction,
                                          DefaultBackStep = typeof (InputStep)
                                      });
        }

        
        #region Step (A): Gathering input url

        private void StepCreated(InputStep step)
        {
            // Prefilling with the current string keeps the user's URL when they return to this
            // step.
            step.InTargetSource = rawResourceString;
            ActivateStepPage(step, WizardButtons.NextCancel);
        }

        private bool StepAction(InputStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                // The string is parsed again on every advance, because the user may have edited
                // it.
                rawResourceString = step.OutTargetSource;
                sharingData = ExtractSharingData(rawResourceString);
                StartStep<ResolveListStep>();
                return true;
            }
            return false;
        }

        #endregion

        #region Step (B1): resolve the type of resource

        private void StepCreated(ResolveListStep step)
        {
            step.InTargetSource = rawResourceString;
            if (sharingData != null)
            {
                // Only the first section is used. No sections, or a section that is not a
                // NativeSection, leaves the step with null.
                var section = sharingData.Sections.FirstOrDefault() as NativeSection;
                step.InSharingSection = section;
            }
            ActivateStepPage(step, WizardButtons.BackNextCancel);
        }

        private bool StepAction(ResolveListStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                listInformation = step.OutListInformation;
                StartStep<AddStep>();
                return true;
            }
            return false;
        }

        #endregion

        #region Step (B2): finalize association

        private void StepCreated(AddStep step)
        {
            step.InTargetFolder = contextFolderId;
            step.InListInformation = listInformation;
            if (sharingData != null)
            {
                var section = sharingData.Sections.FirstOrDefault() as NativeSection;
                step.InSharingSection = section;
            }
         
            // The ?? operator evaluates InTargetFolderLocked only the first time. Later visits
            // reuse the cached value.
            targetFolderLocked = targetFolderLocked ?? InTargetFolderLocked;
            step.InTargetFolderLocked = (targetFolderLocked.Value);

            // Auto-import starts on only when sharing data was parsed. After the user goes back,
            // the choice saved in StepAction is restored instead.
            autoImportSettings = autoImportSettings ?? (sharingData != null);
            step.InAutoImportSettings = autoImportSettings.Value;

            ActivateStepPage(step, WizardButtons.BackFinishCancel);
        }

        private bool StepAction(AddStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                // Value assumes a folder was chosen. AddStep only reports itself complete once
                // OutTargetFolder is set.
                var folderId = step.OutTargetFolder.Value;
                AddSourceTask.TargetList info = step.OutListInformation;

                NativeSection section = step.OutSharingSection;
                bool autoImport = step.OutAutoImportSettings;

                using( var mapiFolder = OutlookFX.GetFolder(Session, folderId) )
                {
                    var folder = mapiFolder.RCW;
                    // If AddSource is cancelled, the wizard stays open on this page.
                    if( AddSource(folder, info, section, autoImport) )
                    {
                        Wizard.EndWizard();
                    }
                }
                return true;
            }
            // Any action other than Advance, such as going back, records the checkbox so the next
            // visit shows it again.
            autoImportSettings = step.OutAutoImportSettings;
            return false;
        }

        #endregion

        /// <summary>
        /// Any failure, including a null or malformed string that the Uri constructor rejects,
        /// gives null instead of an exception.
        /// </summary>
        private SharingData ExtractSharingData( string rawSharingUri)
        {
            SharingDataSerializer serializer = new SharingDataSerializer();
            try
            {
                Uri uri = new Uri( rawSharingUri );
                SharingData data = serializer.Deserialize( uri );
                return data;
            }
            catch
            {
                return null;
            }
        }

        #region Utility methods

        /// <summary>
        /// Re-/associate a folder with a SP list
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="info"></param>
        /// <returns>True if operation succeeded; false if it was cancelled</returns>
        private bool AddSource( Folder folder, TargetList info, NativeSection section, bool autoImport )
        {
            var webUrl = info.ConnectionInfo.WebUrl;
            var listId = info.ListInformation.ListId;

            SettingGroup settings;
            // The returned mask decides below whether this association needs a source name.
            SettingMask mask = SourceManipulator.FetchSettings(folder, webUrl, listId, out settings);

            // Default to list title as the name of this list

            if( (mask & SettingMask.Source) != SettingMask.None )
            {
                // The list title is the default name. With auto-import, the sharing section's
                // resource name replaces it. AddStep keeps auto-import off whenever it has no
                // sharing section, so section is set in that case.
                settings.SourceSettings.SourceName = info.ListInformation.Title;
                if( autoImport )
                {
                    settings.SourceSettings.SourceName = section.ResourceName;
                }
            }

            if( autoImport )
            {
                ImportExport importExport = new ImportExport();
                // Section options are merged onto the existing folder source settings, and the
                // result replaces them.
                settings.FolderSourceSettings = importExport.ImportSectionSettings( section.SectionOptions, settings.FolderSourceSettings);
            }


            // The settings dialog may edit settings through ref. Nothing is finalized when it
            // returns false, and AddSource then reports false.
            if( SourceManipulator.ShowFolderSourceSettings(folder, ref settings ))
            {
                SourceManipulator.FinalizeAddSource( folder, settings );
                return true;
            }

            return false;
        }


        #endregion

        /// <summary>
        /// Naming-convenience for a property bag capturing the result of step (B) 
        /// which helps us finish this wizard
        /// </summary>
        public class TargetList
        {
            /// <summary>WebURL of the SharePoint Web we connected to</summary>
            public IListConnectionInfo ConnectionInfo;

            /// <summary>Serializable information about a List and Type</summary>
            public ListInformation ListInformation;

        }
    }
}
