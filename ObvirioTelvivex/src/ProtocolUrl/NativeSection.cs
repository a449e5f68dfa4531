/*
 * A protobuf-serialized record describing a shared native resource. It holds provider and path
 * strings, raw identifier bytes, display names, a resource type, a suggested folder and nested
 * options. It also carries an optional version, kept on the wire as one integer. Equality compares
 * the version, identity strings and identifier bytes; type, folder and options take no part.
 */
using System;
using ProtoBuf;
using System.Linq;

namespace Obvirio.Telvivex.ProtocolUrl
{
	[ProtoContract(Name="ProtocolNativeSection")]
	class NativeSection : ISharingSection
	{
		/// <summary>
		/// Stored as major * 100 + minor, so only two decimal places of a version survive; null
		/// means no version.
		/// </summary>
		[ProtoMember(20)]
		private int? version;

		private float? Version
		{
			get
			{
				if (version == null)
					return null;
				else
				{

					// v1.21 becomes 121, v0.41 becomes 41
					// we break it into f = 1.21 and decompose it using integer manipulation

					int versionVal = version.GetValueOrDefault();
					int versionMajor = versionVal / 100;
					int versionMinor = versionVal % 100;

					// Example: 121 gives major 1 and minor 21, and 1 + 21/100 yields 1.21f.
					float versionOut = versionMajor + ((float)versionMinor / 100);
					return versionOut;
				}
			}
			set {
				if (value != null) {
					float versionF = value.GetValueOrDefault();

					if (versionF < 0)
						throw new ArgumentException("Must be positive");

					int versionF_major = (int)versionF;
					// Rounding absorbs float error: 1.21f minus 1 is slightly above 0.21, times
					// 100 rounds to 21, so 121 is stored.
					int versionF_minor = (int)Math.Round(((versionF - versionF_major) * 100));

					version = (versionF_major * 100) + versionF_minor;
				}
				else {
					version = null;
				}
			}
		}

		[ProtoMember(1)]
		public string ResourceProvider;

		[ProtoMember(2)]
		public string ResourcePath;

		[ProtoMember(3)]
		public byte[] ResourceIdentifier;

		[ProtoMember(4)]
		public string ProviderName;

		[ProtoMember(5)]
		public string ResourceName;

		[ProtoMember(6)]
		public ResourceTypes ResourceType;

		[ProtoMember(7)]
		public string SuggestedFolder;

		[ProtoMember(15)]
		private NativeSectionOptions sectionOptions;

		public NativeSectionOptions SectionOptions
		{
			get
			{
				// A missing options object reads as a fresh default instance that is not stored,
				// so changes made to it are lost unless assigned back through the setter.
				return sectionOptions ?? new NativeSectionOptions();
			}
			set
			{
				sectionOptions = value;
			}
		}


		[Flags]
		public enum ResourceTypes
		{
			TypeMask = 0xf,

			Unknown = 0,
			Contact = 1,
			Task = 2,
			Event = 3,
		}

		public bool Equals(NativeSection other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return
				other.version.Equals(version) &&
				other.ResourceProvider == ResourceProvider &&
				other.ResourcePath == ResourcePath &&
				(ReferenceEquals(other.ResourceIdentifier, ResourceIdentifier) || (other.ResourceIdentifier != null && ResourceIdentifier != null && other.ResourceIdentifier.SequenceEqual(ResourceIdentifier))) &&
				other.ProviderName == ProviderName &&
				other.ResourceName == ResourceName;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Only the exact type matches, so an instance of a derived class never equals a
			// NativeSection.
			return obj.GetType() == typeof(NativeSection) && Equals((NativeSection) obj);
		}

		public override int GetHashCode()
		{
			return 0; //don't worry about it.
		}
	}
}
