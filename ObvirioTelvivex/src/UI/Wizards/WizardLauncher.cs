using System;
using System.Windows.Forms;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.UI.Wizard;

namespace Obvirio.Telvivex.UI.Wizards
{
    /// <summary>
    /// Starts each user-facing wizard in its own window over the Outlook window.
    /// </summary>
    internal class WizardLauncher
    {
        public void LaunchAddSource(OutlookId folderId)
        {
            Launch(new AddSourceTask.AddSourceTask(folderId));
        }

        /// <summary>
        /// From the folder property page: the folder is locked and the manipulator holds the
        /// result until the page is saved. Runs modally, then calls onClosed.
        /// </summary>
        public void LaunchAddSource(OutlookId folderId, ISourceManipulator manipulator, Action onClosed)
        {
            var form = new WizardForm();
            form.RunTask(new AddSourceTask.AddSourceTask(folderId) { SourceManipulator = manipulator, InTargetFolderLocked = true });
            form.ShowDialog();
            form.Dispose();
            onClosed();
        }

        public void LaunchShareSource(OutlookId folderId)
        {
            Launch(new SharingTask.SharingTask(folderId));
        }

        public void LaunchAssistant(OutlookId folderId)
        {
            Launch(new TaskSelectorTask.TaskSelectorTask(folderId));
        }

        /// <summary>
        /// A link that cannot be read throws here, before any window opens; the caller reports it.
        /// </summary>
        public void LaunchSharingUrlImport(Uri url)
        {
            new ProtocolUrl.SharingDataSerializer().Deserialize(url);
            Launch(new AddSourceTask.AddSourceTask(null) { InResourceString = url.ToString() });
        }

        private void Launch(IWizardTask task)
        {
            var form = new WizardForm();
            form.RunTask(task);
            form.Show(OutlookWindow());
        }

        /// <summary>
        /// The Outlook window is found through user32; without it the wizard has no owner.
        /// </summary>
        private static IWin32Window OutlookWindow()
        {
            try
            {
                return new OutlookWin32Window(AddinModule.Active.OutlookApp.ActiveWindow());
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
