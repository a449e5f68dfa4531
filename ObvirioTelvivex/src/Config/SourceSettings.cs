using System;
using System.Runtime.Serialization;

namespace Obvirio.Telvivex.Config
{
    /// <summary>
    /// Settings of one remote list, shared by every folder linked to it.
    /// </summary>
    [DataContract(Name = "SourceSettings", Namespace = "http://configsync.example/dc/config")]
    [Serializable]
    class SourceSettings
    {
        [DataMember(Name = "SourceGuid", Order = 1)]
        public Guid SourceGuid { get; set; }

        [DataMember(Name = "WebUrl", Order = 1)]
        public Uri WebUrl { get; set; }

        [DataMember(Name = "ListGuid", Order = 1)]
        public Guid ListGuid { get; set; }

        /// <summary>
        /// The name shown to the user.
        /// </summary>
        [DataMember(Name = "SourceName", Order = 1)]
        public string SourceName { get; set; }
    }
}
