/*
 * Holds per-folder view settings as a data contract: a list of named grid view definitions plus
 * the name of the view to open first. A new instance starts with one default view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
namespace Obvirio.Telvivex
{
	[Serializable]
	[DataContract(Name = "FolderViewSettings", Namespace = "http://schemas.sync.example/common")]
	[KnownType(typeof(ViewDefinition))]
	class FolderViewSettings
	{
		[DataMember(Name = "Views")]
		public List<ViewDefinition> Views { get; set; }
		[DataMember(Name = "InitialView")]
		public string InitialView { get; set; }
		public FolderViewSettings()
		{
			// DataContractSerializer does not run constructors, so on deserialization Views comes
			// only from the stream and may lack this default entry.
			Views = new List<ViewDefinition>() { DefaultView };
		}

		public ViewDefinition DefaultView
		{
			get
			{
				// Each read builds a new object, so comparing DefaultView by reference with an
				// entry in Views never matches; compare by IsDefault or Name instead.
				return new ViewDefinition()
				{
					IsDefault = true,
					Name = "Default View",
					RadGridViewDefinition = ""
				};
			}
		}

		[Serializable]
		[DataContract(Name = "ViewDefinition", Namespace = "http://schemas.sync.example/common")]
		public class ViewDefinition
		{
			[DataMember(Name = "Name")]
			public string Name { get; set; }
			[DataMember(Name = "ViewDefinition", EmitDefaultValue = false)]
			[DefaultValue("")]
			public string RadGridViewDefinition { get; set; }
			[DataMember(Name = "IsDefault", EmitDefaultValue = false)]
			[DefaultValue(false)]
			public bool IsDefault { get; set; }
		}
	}
}
