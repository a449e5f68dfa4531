/*
 * Describes a SharePoint list view as a data contract: its display title, internal name, the names
 * of the fields it shows, and a flag marking it as specific to this add-in.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.ComponentModel;
namespace Obvirio.Telvivex.Schema.SP
{
    /// <summary>
    /// Corresponds to SharePoint view
    /// </summary>
    [DataContract( Name = "ViewDefinition", Namespace = "http://sync-vendor.example/sharepoint" )]
    internal class ViewSchema
    {
        /// <summary>
        /// User-visible name
        /// </summary>
        [DataMember( Name = "Title" )]
        public string DisplayName;

        /// <summary>
        /// Because EmitDefaultValue is false, a false value is left out of the serialized output.
        /// </summary>
        [DefaultValue( false )]
        [DataMember( Name = "PS-Specific", EmitDefaultValue = false )]
        public bool PropersyncSpecific = false;

        [DataMember( Name = "Name" )]
        public string InternalName;


        [DataMember( Name = "ViewFields" )]
        public IList<string> ViewFields = new List<string>();
    }
}
