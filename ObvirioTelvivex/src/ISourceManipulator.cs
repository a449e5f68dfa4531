/*
 * Steps a source goes through against an Outlook folder: check the folder against a server
 * template id, fetch settings, show the folder source settings, then finalize adding the source.
 */
using System;
using Config = Obvirio.Telvivex.Config;
using OutlookUtil = Obvirio.Telvivex.OutlookUtil;

namespace Obvirio.Telvivex
{
    interface ISourceManipulator
    {
        bool CompatibleFolder(Microsoft.Office.Interop.Outlook.Folder folder, int serverTemplateId);
        /// <summary>
        /// Returns a SettingMask of flags and also fills settingGroup through the out parameter, so
        /// one call yields both the mask and the group.
        /// </summary>
        Config.SettingMask FetchSettings(Microsoft.Office.Interop.Outlook.Folder folder, Uri webUrl, Guid listId,
                                                 out Config.SettingGroup settingGroup);
        /// <summary>
        /// Takes settingGroup by ref, so an implementation can replace the caller's group as well
        /// as return its bool result.
        /// </summary>
        bool ShowFolderSourceSettings(Microsoft.Office.Interop.Outlook.Folder folder, ref Config.SettingGroup settingGroup);

        void FinalizeAddSource(Microsoft.Office.Interop.Outlook.Folder folder, Config.SettingGroup settingGroup);
    }
}
