/*
 * Holds the add-in's general settings as a data contract: the known folder paths and the known
 * sources, kept as lists behind enumerable properties. Both lists start empty, set by the
 * constructor or by SetDefaults before deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Obvirio.Telvivex.Config
{
    /// <summary>
    /// The add-in's general settings: the folders that hold settings, and every known source.
    /// </summary>
    [DataContract(Name = "ProperSyncSettings", Namespace = "http://configsync.example/dc/config")]
    [Serializable]
    class ProperSyncSettings
    {
        [DataMember(Name = "KnownFolderPaths", Order = 1)]
        List<string> _knownFolderPaths;

        [DataMember(Name = "KnownSources", Order = 1)]
        List<SourceLink> _knownSources;

        public IEnumerable<string> KnownFolderPaths
        {
            get { return _knownFolderPaths; }
            // ToList copies the given sequence, so later changes to the caller's collection do not
            // reach the settings. A null value throws.
            set { _knownFolderPaths = value.ToList(); }
        }

        public IEnumerable<SourceLink> KnownSources
        {
            get { return _knownSources; }
            set { _knownSources = value.ToList(); }
        }

        public ProperSyncSettings()
        {
            SetDefaults(default(StreamingContext));
        }

        /// <summary>
        /// The data contract serializer creates the object without running the constructor, so this
        /// sets both lists to empty before the stored members are read. A member missing from the
        /// stored data stays an empty list.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            _knownFolderPaths = new List<string>();
            _knownSources = new List<SourceLink>();
        }
    }
}
