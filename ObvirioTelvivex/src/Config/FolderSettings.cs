using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Obvirio.Telvivex.OutlookSupport;

namespace Obvirio.Telvivex.Config
{
    /// <summary>
    /// Settings of one mail folder: the sources linked to it and when reminders of new items are
    /// kept. The contract name and namespace are the stored identity of these settings.
    /// </summary>
    [DataContract(Name = "FolderSettings", Namespace = "http://configsync.example/dc/config")]
    [Serializable]
    class FolderSettings
    {
        /// <summary>
        /// Reminders of items starting longer ago than this are cleared on creation.
        /// </summary>
        public static TimeSpan DefaultReminderThreshold = TimeSpan.FromDays(5);

        [DataMember(Name = "SourceLinks", Order = 1)]
        List<SourceLink> _sourceLinks;

        /// <summary>
        /// MinValue means always keep the reminder, MaxValue never.
        /// </summary>
        [DataMember(Name = "ReminderThreshold", Order = 1)]
        public TimeSpan ReminderThreshold { get; set; }

        /// <summary>
        /// Not stored: the folder is known from where the settings are kept.
        /// </summary>
        public OutlookId FolderId { get; set; }

        public IEnumerable<SourceLink> SourceLinks
        {
            get { return _sourceLinks; }
            set { _sourceLinks = value.ToList(); }
        }

        public FolderSettings()
        {
            SetDefaults(default(StreamingContext));
        }

        /// <summary>
        /// The serializer runs no constructor, so settings stored without a member keep these.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            _sourceLinks = new List<SourceLink>();
            ReminderThreshold = DefaultReminderThreshold;
        }
    }
}
