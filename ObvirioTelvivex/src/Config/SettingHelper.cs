/*
 * Looks up the stored settings for each source linked to a folder, through the active add-in's
 * shared settings manager. Results come one per link, in link order, so an empty link list gives
 * an empty list.
 */
namespace Obvirio.Telvivex.Config {
	using System.Collections.Generic;
	using System.Linq;
	using SmrtSync;

	class SettingHelper {
		private SharedSettingsManager SettingManager {
			get { return AddinModule.Active.SettingManager; }
		}

		public IList<SourceSettings> GetSourceSettings(FolderSettings folder) {
			return folder.SourceLinks
				.Select(sl => SettingManager.GetSourceSettings(sl.SourceGuid))
				.ToList();
		}

		public IList<FolderSourceSettings> GetFolderSourceSettings(FolderSettings folder) {
			return folder.SourceLinks
				.Select(sl => SettingManager.GetFolderSourceSettings(folder.FolderId, sl.SourceGuid))
				.ToList();
		}

		/// <summary>
		/// Only ReminderThreshold is carried over, and every other field of target keeps its value.
		/// </summary>
		public void Merge(FolderSettings target, FolderSettings settings) {
			target.ReminderThreshold = settings.ReminderThreshold;
		}
	}
}
