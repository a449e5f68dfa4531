/*
 * A wizard page that runs a background search of a remote site for lists holding items assigned to
 * the current user, and keeps the step incomplete until the search returns. StepStarted hooks the
 * controller's Validate and Ending events and starts the search. The worker walks the site, its
 * webs, their lists and each list's items, and reports progress that the handlers show on the
 * progress bar and label. Success stores the lists in OutListsSearchResult and asks the controller
 * to revalidate. Failure, or a missing InSearchUri, puts the step in the Error state, and Ending
 * cancels a running search.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.RemoteAccess.SP;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.UI.Wizards.FindListsTask {
    partial class FindListsStep : InteriorWizardPage, IWizardStep {

        private ISyncContext OutlookContext { get { return AddinModule.Active.OutlookContext; } }
        private ConnAgent ConnectionAgent { get { return AddinModule.Active.ConnectionAgent; } }
        public Uri InSearchUri { get; set; }
        public IEnumerable<SiteAccess.ListInfo> OutListsSearchResult { get; set; }
        public IWizardStepController StepController { protected get; set; }

        public FindListsStep() {
            InitializeComponent();
        }

        public void StepStarted(object state) {
            StepController.Validate += StepController_Validate;
            StepController.Ending += StepController_Ending;
            Init();
        }

        WizardStepStates StepController_Validate(object sender) {
            // Null means the search has not succeeded yet; an empty list from a finished search
            // still counts as Complete.
            return OutListsSearchResult == null
                ? WizardStepStates.Incomplete
                : WizardStepStates.Complete;
        }

        void StepController_Ending(object sender) {
            // Cancels a running search when the step ends and drops the reference, so a second
            // Ending does nothing.
            if (activeSearchTask != null) {
                activeSearchTask.CancelTask();
                activeSearchTask = null;
            }
        }

        /// <summary>
        /// Three-second pause taken before each remote call in the search, and also passed to
        /// GetWebCollection.
        /// </summary>
        readonly TimeSpan WebserviceDelayHack = TimeSpan.FromMilliseconds(3000);

        FluentTask<SearchResult, SearchProgress> activeSearchTask;

        private void Init() {

            var searchUri = InSearchUri;
            if ( searchUri != null ) {
                // The worker runs GetListsAssignedToUser; the success, failure, progress and
                // cancel handlers are registered on a task bound to the Outlook sync context, and
                // they update controls and the step state.
                activeSearchTask = new FluentTask<SearchResult, SearchProgress>()
                    .Do(task => SearchWorker(task, searchUri))
                    .Bind(OutlookContext)
                    .Success(SearchSucceeded)
                    .Failure(SearchFailed)
                    .Progress(SearchProgressChanged)
                    .Cancel(SearchCancelled)
                    .StartTask();
            } else {
                SetErrorState(string.Format("Could not find tasks: {0}", "invalid Url"));
            }

        }

        SearchResult SearchWorker(IFluentTask task, Uri rootUrl) {
            var theTask = (FluentTask<SearchResult, SearchProgress>)task;
            return GetListsAssignedToUser(rootUrl, theTask);
        }

        void SearchSucceeded(IFluentTask task, SearchResult result) {
            OutListsSearchResult = result.Lists;
            // Revalidate makes the controller ask Validate again, which now returns Complete.
            StepController.Revalidate();
        }

        void SetErrorState(string message) {
            uxProgressBar.Style = ProgressBarStyle.Continuous;
            uxProgressBar.Value = 0;
            uxOperationText.Text = message;
            StepController.SetImmediateState(WizardStepStates.Error);
        }

        void SearchFailed(IFluentTask task, Exception ex) {
            SetErrorState(string.Format("Could not find tasks: {0}", ex.Message));
        }

        void SearchProgressChanged(IFluentTask task, SearchProgress progress) {
            // A Percent that is null or negative, such as the -1 sent while searching for webs,
            // switches to marquee; otherwise the bar shows that value, which the worker keeps
            // within 0 to 100.
            if ( progress.Percent.HasValue && progress.Percent >= 0 && progress.Percent.HasValue ) {
                uxProgressBar.Style = ProgressBarStyle.Continuous;
                uxProgressBar.Value = progress.Percent.Value;
            } else {
                uxProgressBar.Style = ProgressBarStyle.Marquee;
            }
            // A report without StatusText keeps the previous message, which is how the per-web and
            // per-list percent updates leave the phase text in place.
            if ( progress.StatusText != null ) {
                uxOperationText.Text = progress.StatusText;
            }
        }

        void SearchCancelled(IFluentTask task) {
            LogManager.Create(typeof(FindListsStep)).Warning("Search cancelled");
        }



        SearchResult GetListsAssignedToUser(Uri rootUrl, FluentTask<SearchResult, SearchProgress> task) {
            var siteAccess = new SiteAccess(ConnectionAgent);
            var itemAccess = new ItemAccess(ConnectionAgent);

            // find all the webs
            var site = siteAccess.GetSiteInfo(rootUrl);

            // Progress runs in three phases: marquee while listing webs, 20 to 40 while reading
            // each web's lists, and 40 to 100 while checking each list for items.
            task.ReportProgress(new SearchProgress {
                StatusText = "Searching for webs...",
                Percent = -1
            });
            Thread.Sleep(WebserviceDelayHack);

            var siteInfo = ConnectionInfo.WebInfo(site.SiteUrl, rootUrl);
            var webUrls = siteAccess.GetWebCollection(siteInfo, WebserviceDelayHack);
            task.PromoteCancellationException();

            task.ReportProgress(new SearchProgress {
                StatusText = "Searching for task lists...",
                Percent = 20
            });

            // find all the lists of interest in the webs
            var candidateLists = new List<SiteAccess.ListInfo>();
            int searchIndex = 0;
            foreach ( var weburl in webUrls ) {
                Thread.Sleep(WebserviceDelayHack);
                var webinfo = ConnectionInfo.WebInfo(site.SiteUrl, weburl);
                DoSomethingLame();
                task.PromoteCancellationException();
                try {
                    var taskBaseTypes = new[] {
                        SpAccess.TemplateIds.Task + "",
                        SpAccess.TemplateIds.ProjectTasks + ""
                    };
                    var lists = siteAccess.GetListCollection(webinfo,
                        new SiteAccess.GetListCollectionOptions {
                            BaseTypes = taskBaseTypes
                        }
                    );
                    candidateLists.AddRange(lists);
                } catch ( System.Net.WebException ex ) {
                    // A web whose lists cannot be read is skipped; this report carries no Percent,
                    // so the bar goes to marquee until the next percent update.
                    LogManager.Create(typeof(FindListsStep)).Warning("Failed to get lists for web: {0}", ex, webinfo.WebUrl);
                    task.ReportProgress(new SearchProgress {
                        StatusText = "Searching for task lists (some skipped)...",
                    });
                }

                searchIndex++;
                // With 3 webs, the first finished web gives 20 + 20 * 1/3 = 26.67, rounded up to
                // 27, and the last gives 40; with no webs the loop and its division never run.
                var searchPercent = (double)searchIndex / webUrls.Count;
                task.ReportProgress(new SearchProgress {
                    Percent = (int)Math.Ceiling(20 + 20 * searchPercent)
                });

            }

            task.ReportProgress(new SearchProgress {
                StatusText = "Searching for my task items...",
                Percent = 40
            });
            var matchingLists = new List<SiteAccess.ListInfo>();
            {
                int checked_index = 0;
                foreach ( var taskList in candidateLists ) {
                    Thread.Sleep(WebserviceDelayHack);
                    var listWebUrl = taskList.WebUrl;
                    // The list id is parsed outside the try, so a malformed id raises out of the
                    // worker instead of skipping the list.
                    var listGuid = new Guid(taskList.ListId);
                    var listInfo = ConnectionInfo.ListInfo(site.SiteUrl, listWebUrl, listGuid);
                    try {
                        // Any exception while checking a list drops that list only, and the search
                        // carries on.
                        if ( itemAccess.HasItemsAssignedToMe(listInfo) ) {
                            matchingLists.Add(taskList);
                        }
                    } catch ( Exception ) {
                        // ignored, e.g. PermissionDenied
                    }
                    task.PromoteCancellationException();
                    checked_index++;
                    // With 4 candidate lists, the first checked list gives 40 + 60 * 0.25 = 55 and
                    // the last gives 100.
                    var checked_percent = (double)checked_index / candidateLists.Count;
                    task.ReportProgress(new SearchProgress {
                        Percent = (int)Math.Ceiling(40 + 60 * checked_percent)
                    });

                }
                return new SearchResult {
                    Lists = matchingLists,
                };
            }
        }

        void DoSomethingLame() {
        }


        internal class SearchResult {
            public IEnumerable<SiteAccess.ListInfo> Lists;
        }

        internal class SearchProgress {
            public String StatusText;
            public int? Percent;
        }
    }
}
