/*
 * Holds the versioned, serializable state of the resident SmrtSync component: a version number
 * that starts at 1 and a set of feature bits. UsesEvidenceModel exposes one of those bits as a
 * bool, and Version exposes the version number.
 */
using System;
using System.Runtime.Serialization;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Information about the resident SmrtSync component
    /// </summary>
    [DataContract(Namespace = "http://vendor.example/dc/FolderController", Name = "State")]
    class FolderControllerState
    {
        /// <summary>
        /// Version number of this rep
        /// </summary>
        [DataMember(Name = "Version", Order = 1)]
        int version = 1;

        [DataMember(Name = "Features", Order=1)]
        Feature features;

        public int Version
        {
            get { return version; }
            set { version = value; }
        }

        public bool UsesEvidenceModel
        {
            // The bit test works because None is 0 and UsesEvidenceModel is 1. A features value of
            // 1 reads as true, and 0 reads as false.
            get { return (features & Feature.UsesEvidenceModel)!= 0; }
            set
            {
                // Only the UsesEvidenceModel bit is set or cleared; every other bit in features
                // keeps its value.
                features = value 
                    ? features |  Feature.UsesEvidenceModel 
                    : features & ~Feature.UsesEvidenceModel;
            }
        }


        /// <summary>
        /// The EnumMember values fix the names the serializer writes, so UsesEvidenceModel is
        /// stored as "UsesEvidence". Changing that string changes the stored form.
        /// </summary>
        [DataContract(Namespace = "http://vendor.example/dc/FolderController", Name = "Features")]
        public enum Feature
        {
            [EnumMember]
            None,
            /// <summary>
            /// Translate using new evidentiary logic
            /// </summary>
            [EnumMember(Value="UsesEvidence")]
            UsesEvidenceModel
        }
    }
}
