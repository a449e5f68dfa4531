/*
 * Holds a FolderSettings, a SourceSettings and a FolderSourceSettings together so the three can be
 * passed around as one object. The constructor stores its arguments through the public properties,
 * and each property only reads or writes its backing field, with no checks or side effects.
 */
namespace Obvirio.Telvivex.Config
{
    internal class SettingGroup
    {
        private FolderSettings folderSettings;
        private SourceSettings sourceSettings;
        private FolderSourceSettings folderSourceSettings;

        /// <summary>
        /// Arguments are stored as given; passing null simply leaves that property null until it is
        /// set later.
        /// </summary>
        public SettingGroup(FolderSettings fSetting, SourceSettings sSetting, FolderSourceSettings fsSetting)
        {
            this.FolderSettings = fSetting;
            this.SourceSettings = sSetting;
            this.FolderSourceSettings = fsSetting;
        }

        /// <summary>
        /// FolderSettings
        /// </summary>
        public FolderSettings FolderSettings
        {
            get
            {
                return this.folderSettings;
            }
            set
            {
                this.folderSettings = value;
            }
        }

        /// <summary>
        /// SourceSettings
        /// </summary>
        public SourceSettings SourceSettings
        {
            get
            {
                return this.sourceSettings;
            }
            set
            {
                this.sourceSettings = value;
            }
        }

        /// <summary>
        /// FolderSourceSettings
        /// </summary>
        public FolderSourceSettings FolderSourceSettings
        {
            get
            {
                return this.folderSourceSettings;
            }
            set
            {
                this.folderSourceSettings = value;
            }
        }
    }
}
