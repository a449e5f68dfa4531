/*
 * Translates a folder-source's sync rules to and from the flag set of NativeSectionOptions.
 * ExportSectionOptions starts from empty options and adds one flag per rule it finds.
 * ImportSectionSettings maps each flag back onto the matching rule bits, setting them when the
 * flag is present and clearing them when it is absent. Rule bits with no counterpart flag pass
 * through import unchanged. For example, exporting a setting with only DeleteOwnRemote and
 * importing the result sets both DeleteOwnRemote and DeleteOtherRemote.
 */
namespace Obvirio.Telvivex.ProtocolUrl {
	using Obvirio.Telvivex.Config;
	using Obvirio.Telvivex.Util;

	internal class ImportExport {
		public NativeSectionOptions ExportSectionOptions(FolderSourceSettings fsSetting)
		{
			NativeSectionOptions sectionOptions = new NativeSectionOptions();
			// Either delete rule alone is enough to raise the single remote-delete flag.
			if ((fsSetting.LocalDeleteRule & (FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote | FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote)) != 0) {
				sectionOptions.GeneralOptions |= NativeSectionOptions.GeneralFlags.DeleteRemoteWhenLocalDeleted;
			}
			if ((fsSetting.RemoteCreateRule & FolderSourceSettings.RemoteCreateRules.AutoCreateLocal) != 0) {
				sectionOptions.GeneralOptions |= NativeSectionOptions.GeneralFlags.AutomaticallyAddNewRemote;
			}
			if ((fsSetting.LocalCreateRule & FolderSourceSettings.LocalCreateRules.AutoAttach) != 0) {
				sectionOptions.GeneralOptions |= NativeSectionOptions.GeneralFlags.AutomaticallyAttachLocal;
			}
			// AutoAttach and AllowAttach are tested independently, so a rule holding both exports
			// both flags.
			if ((fsSetting.LocalCreateRule & FolderSourceSettings.LocalCreateRules.AllowAttach) != 0) {
				sectionOptions.GeneralOptions |= NativeSectionOptions.GeneralFlags.AllowLocalAttach;
			}
			// This test requires every bit of SyncCategories to be present, where the other tests
			// accept any overlapping bit.
			if ((fsSetting.CategorySyncRule & FolderSourceSettings.CategorySyncRules.SyncCategories) == FolderSourceSettings.CategorySyncRules.SyncCategories) {
				sectionOptions.GeneralOptions |= NativeSectionOptions.GeneralFlags.SynchronizeCategories;
			}
			if ((fsSetting.TaskSyncRule & FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks) != 0) {
				sectionOptions.TaskOptions |= NativeSectionOptions.TaskFlags.DownloadAndKeepOnlyMyTasks;
			}
			return sectionOptions;
		}

		/// <summary>
		/// The imported rules are carried by the returned object, so callers must use the return
		/// value.
		/// </summary>
		public FolderSourceSettings ImportSectionSettings(NativeSectionOptions sectionOptions, FolderSourceSettings fsSetting)
		{
			Cloner cloner = new Cloner();
			// fsSetting is reassigned to Cloner's result before any bit is changed, so the writes
			// below go to the object Clone returns.
			fsSetting = cloner.Clone<FolderSourceSettings>(fsSetting);
			if ((sectionOptions.GeneralOptions & NativeSectionOptions.GeneralFlags.DeleteRemoteWhenLocalDeleted) != 0) {
				fsSetting.LocalDeleteRule |= FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote | FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote;
			}
			else {
				// Both delete bits are cleared together, so the one remote-delete flag switches
				// both rules on or off.
				fsSetting.LocalDeleteRule &= ~(FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote | FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote);
			}
			if ((sectionOptions.GeneralOptions & NativeSectionOptions.GeneralFlags.AutomaticallyAddNewRemote) != 0) {
				fsSetting.RemoteCreateRule |= FolderSourceSettings.RemoteCreateRules.AutoCreateLocal;
			}
			else {
				fsSetting.RemoteCreateRule &= ~FolderSourceSettings.RemoteCreateRules.AutoCreateLocal;
			}
			if ((sectionOptions.GeneralOptions & NativeSectionOptions.GeneralFlags.AutomaticallyAttachLocal) != 0) {
				fsSetting.LocalCreateRule |= FolderSourceSettings.LocalCreateRules.AutoAttach;
			}
			else {
				fsSetting.LocalCreateRule &= ~FolderSourceSettings.LocalCreateRules.AutoAttach;
			}
			if ((sectionOptions.GeneralOptions & NativeSectionOptions.GeneralFlags.AllowLocalAttach) != 0) {
				fsSetting.LocalCreateRule |= FolderSourceSettings.LocalCreateRules.AllowAttach;
			}
			else {
				fsSetting.LocalCreateRule &= ~FolderSourceSettings.LocalCreateRules.AllowAttach;
			}
			if ((sectionOptions.GeneralOptions & NativeSectionOptions.GeneralFlags.SynchronizeCategories) != 0) {
				fsSetting.CategorySyncRule |= FolderSourceSettings.CategorySyncRules.SyncCategories;
			}
			else {
				fsSetting.CategorySyncRule &= ~FolderSourceSettings.CategorySyncRules.SyncCategories;
			}
			if ((sectionOptions.TaskOptions & NativeSectionOptions.TaskFlags.DownloadAndKeepOnlyMyTasks) != 0) {
				fsSetting.TaskSyncRule |= FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks;
			}
			else {
				fsSetting.TaskSyncRule &= ~FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks;
			}
			return fsSetting;
		}
	}
}
