using System;
using System.Linq;

namespace Obvirio.Telvivex.OutlookSupport
{
    /// <summary>
    /// Defines a MAPI property.
    /// </summary>
    public class Prop
    {
        /// <summary>
        /// The various formats MAPI properties are identified by
        /// </summary>
        public enum PropCategories
        {
            /// <summary>
            /// The property is identified by a property tag component.
            /// </summary>
            PropTag = 1,

            /// <summary>
            /// The property is identified by an ID component (not property tag).
            /// </summary>
            Id = 2,

            /// <summary>
            /// The property is identified by a name.
            /// </summary>
            Named = 3
        }

        /// <summary>
        /// The property type.
        /// </summary>
        public enum PT : uint
        {
            /// <summary>
            /// Not type-dependent
            /// </summary>
            PT_UNSPECIFIED = 0x0000,

            /// <summary>
            /// PropTag Type: Error
            /// </summary>
            PT_ERROR = 0x000A,

            /// <summary>
            /// PropTag Type: String (Unicode)
            /// </summary>
            PT_STRING = 0x001E,

            /// <summary>
            /// PropTag Type: Binary data
            /// </summary>
            PT_BINARY = 0x0102,

            /// <summary>
            /// PropTag Type: Guid
            /// </summary>
            PT_CLSID = 0x0048,

            /// <summary>
            /// PropTag Type: 32-bit integer
            /// </summary>
            PT_LONG = 0x0003,

            /// <summary>
            /// PropTag Type: 64-bit floating poitn
            /// </summary>
            PT_DOUBLE = 0x0005,

            /// <summary>
            /// PropTag Type: Boolean
            /// </summary>
            PT_BOOLEAN = 0x000B,

            /// <summary>
            /// PropTag Type: System Time (64 bit)
            /// </summary>
            PT_SYSTIME = 0x0040
        }
#region Namespaces
        /// <summary>
        /// Standard property tag namespace
        /// </summary>
        public const String PROPTAGS = "http://schemas.microsoft.com/mapi/proptag";

        /// <summary>
        /// Camelot's string-based tag namespace
        /// </summary>
        public const string PS_PUBLIC_STRINGS = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}";

        /// <summary>
        /// Camelot's ID-based namespace
        /// </summary>
        public const string PS_PUBLIC_IDS = "http://schemas.microsoft.com/mapi/id/{00062040-0000-0000-C000-000000000046}";

        /// <summary>
        /// Named props for appointment items
        /// </summary>
        public const string PSETID_Appointment = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}";

        /// <summary>
        /// Named props for task items
        /// </summary>
        /// <remarks>
        /// Guid from MFCMAPI source
        /// </remarks>
        public const string PSETID_Task = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}";

        /// <summary>
        /// Named props for contacts
        /// </summary>
        /// <remarks>
        /// Guid from MFCMAPI source
        /// </remarks>
        public const string PSETID_Address = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}";
#endregion Namespaces


        // Properties of the name space
#region Properties
        /// <summary>
        /// Namespace.
        /// </summary>
        public String Namespace { get; private set;}

        /// <summary>
        /// Base matching name part.
        /// </summary>
        private String BaseDasl
        {
            get
            {
                // Only named properties put the name in the path; tag and ID forms use the
                // namespace alone.
                if ( PropCategory != PropCategories.Named)
                {
                    return Namespace;
                }
                else
                {
                    return Namespace + "/" + this.Name;
                }
            }
        }
        
        /// <summary>
        /// DASL for the prop type, but not data type
        /// </summary>
        public String UntypedDasl
        {
            get
            {
                switch ( PropCategory )
                {
                    case PropCategories.PropTag:
                        // The mask keeps the high 16-bit ID and zeroes the type, e.g. tag
                        // 0x0037001E gives PROPTAGS + "/0x00370000".
                        return BaseDasl + "/0x" + ( this.PropTag & 0xFFFF0000 ).ToString( "X8" );
                    case PropCategories.Id:
                        // Same masking as the tag form, written without the 0x prefix.
                        return BaseDasl + "/" + ( this.PropTag & 0xFFFF0000 ).ToString( "X8" );
                    default:
                        // Named properties end at the name here; the type held in PropTag is
                        // ignored.
                        return BaseDasl;
                }
            }
        }

        /// <summary>
        /// Description.
        /// </summary>
        /// <remarks>
        /// For named properties, should search namespace.
        /// For ID properties, may result in malformed DASL tag.
        /// </remarks>
        public String Dasl
        {
            get
            {
                switch ( PropCategory )
                {
                    case PropCategories.PropTag:
                        // Full tag including type, e.g. Tag("x", 0x0037001E) gives PROPTAGS +
                        // "/0x0037001E".
                        return BaseDasl + "/0x" + this.PropTag.ToString( "X8" );
                    case PropCategories.Id:
                        return BaseDasl + "/" + this.PropTag.ToString( "X8" );
                    default:
                        // For named properties PropTag holds only the type; a nonzero type is
                        // appended, e.g. PS("Foo", PT_STRING) gives PS_PUBLIC_STRINGS +
                        // "/Foo/0x0000001E".
                        if ( PropTag != 0 )
                        {
                            return BaseDasl + "/0x" + this.PropTag.ToString( "X8" );
                        }
                        else
                        {
                            return BaseDasl;
                        }
                }
            }
        }
        
        /// <summary>
        /// Category
        /// </summary>
        public PropCategories PropCategory { get; private set; }

        /// <summary>
        /// Property tag
        /// First two bytes are ID. Second two or Id are actually type.
        /// </summary>
        public UInt32 PropTag { get; private set; }
        
        /// <summary>
        /// Named property name
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// Convenience for DASL names for typed PS_PUBLIC_STRINGS 
        /// </summary>
        /// <param name="type">Property type</param>
        /// <returns>Dasl name.</returns>
        public String TypedDasl(PT type)
        {
            // Keeps the ID half of PropTag and substitutes the given type, e.g. ID 0x8501 with
            // PT_LONG gives "/0x85010003"; the 0x prefix is used for every category.
            Int64 tag = (Int64) ( this.PropTag & 0xFFFF0000 ) | (UInt32)((UInt32)type & 0xFFFFL);
            return BaseDasl + "/0x" + tag.ToString( "X8" ) ;
        }
#endregion Properties

#region Static convenience constructors
        /// <summary>
        /// Convenience constructor
        /// </summary>
        public static Prop Tag( String name, UInt32 tag )
        {
            // Tag DASL is built from the namespace and tag alone; the name does not appear in it.
            return new Prop() { 
                Name = name, 
                PropCategory = PropCategories.PropTag, 
                Namespace = PROPTAGS,
                PropTag = tag
            };
        }

        /// <summary>
        /// Convenience constructor for public string properties
        /// </summary>
        public static Prop PS( String name )
        {
            return PS( name, PT.PT_UNSPECIFIED );
        }

        /// <summary>
        /// Convenience constructor for public string properties
        /// </summary>
        public static Prop PS( String name, PT type )
        {
            return Named( name, PS_PUBLIC_STRINGS, type );
        }

        /// <summary>
        /// Convenience constructor for a named property
        /// </summary>
        public static Prop Named( String name, String daslNamespace )
        {
            return Named( name, daslNamespace, PT.PT_UNSPECIFIED );
        }

        /// <summary>
        /// Convenience constructor for a named property
        /// </summary>
        public static Prop Named( String name, String daslNamespace, PT type )
        {
            // Named properties store only the type in PropTag, so its upper 16 bits stay zero.
            return new Prop { 
                Name = name, 
                PropCategory = PropCategories.Named, 
                Namespace = daslNamespace, 
                PropTag = (uint)type 
            };
        }

        /// <summary>
        /// Convenience constructor for an id'd prop
        /// </summary>
        public static Prop ID( String ns, UInt32 id, PT type )
        {
            // Name is not part of the DASL for ID properties, so the placeholder "MissingName"
            // does not change the DASL.
            return ID( ns, id, type, "MissingName" );
        }

        /// <summary>
        /// Convenience constructor for an id'd prop
        /// </summary>
        public static Prop ID( String ns, UInt32 id, PT type, String name )
        {
            // Packs id into the high 16 bits and type into the low 16, e.g. id 0x8503 with
            // PT_BOOLEAN gives 0x8503000B; an id above 0xFFFF loses its upper bits.
            return new Prop { 
                Name = name, 
                PropCategory = PropCategories.Id, 
                Namespace = ns, 
                PropTag = id << 16 | (UInt32)type 
            };
        }
#endregion Static convenience constructors
    }
}
