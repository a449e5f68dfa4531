/*
 * A protobuf-serializable container that holds an ordered list of sections, with value equality
 * defined over that list's contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace Obvirio.Telvivex.ProtocolUrl
{
    [ProtoContract(Name = "ProtocolNativeData")]
    class NativeData
    {
        public bool Equals(NativeData other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Sections match when both fields hold the same reference, which includes both null,
            // or when both are non-null with equal entries in the same order.
            return ReferenceEquals(other.Sections, Sections) || (other.Sections != null && Sections != null && other.Sections.SequenceEqual(Sections));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == typeof(NativeData) && Equals((NativeData)obj);
        }

        public override int GetHashCode()
        {
            return 0;
        }

        [ProtoMember(1)]
        public IList<NativeSection> Sections;
    }
}
