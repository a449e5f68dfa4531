using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Obvirio.Telvivex.Config
{
    /// <summary>
    /// Persisted maps folder from one application to another, including visibility flags
    /// </summary>
    [Serializable]
    [DataContract( Name = "SourceLink", Namespace = "http://sync-vendor.example/dc/config" )]
    internal class SourceLink : IEquatable<SourceLink>
    {
        /// <summary>
        /// Source application GUID
        /// </summary>
        [DataMember( Name = "SourceGuid", Order = 1 )]
        public readonly Guid SourceGuid;

        /// <summary>
        /// Creates a link for the given source
        /// </summary>
        public SourceLink( Guid sourceGuid )
        {
            SourceGuid = sourceGuid;
        }
    
        /// <summary>
        /// Equality and hashing use only SourceGuid, so two links for the same source match as one
        /// key in sets and dictionaries.
        /// </summary>
        public override int GetHashCode()
        {
            return this.SourceGuid.GetHashCode();
        }

        public bool Equals(SourceLink other)
        {
            return this.SourceGuid == other.SourceGuid;
        }

        public override bool Equals( object obj )
        {
            // Null or any object that is not a SourceLink yields false.
            SourceLink other = obj as SourceLink;
            return other != null && this.Equals( other );
        }
    }
}
