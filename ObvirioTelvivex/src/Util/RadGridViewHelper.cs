/*
 * Saves and restores a Telerik RadGridView's grouping, sorting, filtering and column state as a
 * serializable layout object or string. ExtractLayout copies the grid's descriptors and columns
 * into a GridViewLayout. SaveLayout serializes that through XmlUtil, and LoadLayout deserializes a
 * string and hands the result to ApplyLayout. ApplyLayout adds to the grid's current descriptors
 * rather than replacing them, so Reset is the way to clear groups, sorts and filters and show
 * every column first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Telerik.WinControls.Data;
using Telerik.WinControls.UI;

namespace Obvirio.Telvivex.Util
{
	static class RadGridViewHelper
	{

		/// <summary>
		/// Leaves the grid with no groups, sorts or filters, and makes every data column visible,
		/// unpinned and resized by BestFit to its content.
		/// </summary>
		public static void Reset(this RadGridView grid)
		{
			grid.GroupDescriptors.Clear();
			grid.SortDescriptors.Clear();
			grid.FilterDescriptors.Clear();
			foreach (GridViewDataColumn column in grid.Columns)
			{
				column.IsVisible = true;
				column.PinPosition = PinnedColumnPosition.None;
				column.BestFit();
			}
		}

		/// <summary>
		/// The Name and Namespace values fix the XML element names, so stored strings keep matching
		/// these classes as long as the names stay the same.
		/// </summary>
		[KnownType(typeof(GridViewLayout.SortDef))]
		[DataContract(Name = "GridViewLayout", Namespace = "http://schemas.vendor.example/common-ui")]
		[KnownType(typeof(GridViewLayout.ColumnDef))]
		[KnownType(typeof(GridViewLayout.GroupDef))]
		public class GridViewLayout
		{

			[DataMember(Name = "Groups")]
			public List<GroupDef> GroupDefinitions { get; set; }
			[DataMember(Name = "Sorting")]
			public List<SortDef> SortDefinitions { get; set; }
			[DataMember(Name = "Filters")]
			public List<FilterDef> FilterDefinitions { get; set; }
			[DataMember(Name = "Columns")]
			public List<ColumnDef> ColumnDefinitions { get; set; }

			public GridViewLayout()
			{
				GroupDefinitions = new List<GroupDef>();
				SortDefinitions = new List<SortDef>();
				FilterDefinitions = new List<FilterDef>();
				ColumnDefinitions = new List<ColumnDef>();
			}
			
			[DataContract(Name = "GroupDef", Namespace = "http://schemas.vendor.example/common-ui")]
			public class GroupDef
			{
				[DataMember(Name = "Expression")]
				public string Expression { get; set; }
			}
			[DataContract(Name = "SortDef", Namespace = "http://schemas.vendor.example/common-ui")]
			public class SortDef
			{
				[DataMember(Name = "PropertyName")]
				public string PropertyName { get; set; }
				/// <summary>
				/// With EmitDefaultValue false, data-contract serialization omits this member when
				/// it holds the zero enum value, Ascending, so only descending sorts are written
				/// out.
				/// </summary>
				[DataMember(Name = "Direction", EmitDefaultValue = false)]
				[DefaultValue(ListSortDirection.Ascending)]
				public ListSortDirection SortDirection { get; set; }

				public SortDef()
				{
					SortDirection = ListSortDirection.Ascending;
				}
			}
			[DataContract(Name = "ColumnDef", Namespace = "http://schemas.vendor.example/common-ui")]
			public class ColumnDef
			{
				[DataMember(Name = "ColumnName")]
				public string ColumnName { get; set; }
				/// <summary>
				/// Data-contract serialization compares against the CLR default, false, not against
				/// the DefaultValue attribute, so the omitted columns are the hidden ones.
				/// </summary>
				[DataMember(Name = "IsVisible", EmitDefaultValue = false)]
				[DefaultValue(true)]
				public bool IsVisible { get; set; }
				[DefaultValue(PinnedColumnPosition.None)]
				[DataMember(Name = "PinPosition", EmitDefaultValue = false)]
				public PinnedColumnPosition PinPosition { get; set; }
				/// <summary>
				/// Copied straight to and from the column; ApplyLayout writes it even when it is 0.
				/// </summary>
				[DataMember(Name = "Width")]
				public int Width { get; set; }

				public ColumnDef()
				{
					IsVisible = true;
					PinPosition = PinnedColumnPosition.None;
					Width = 0;
				}
			}
			[DataContract(Name = "FilterDef", Namespace = "http://schemas.vendor.example/common-ui")]
			public class FilterDef
			{
				[DataMember]
				public string Property { get; set; }
				[DataMember]
				public FilterOperator Operator { get; set; }
				[DataMember]
				public object Value { get; set; }
			}
		}

		public static GridViewLayout ExtractLayout(this RadGridView view)
		{
			if (view == null) throw new ArgumentNullException("view");
			var result = new GridViewLayout();
			foreach (var group in view.GroupDescriptors)
			{
				result.GroupDefinitions.Add(new GridViewLayout.GroupDef()
					{
						Expression = group.Expression
					});
			}
			foreach (var sort in view.SortDescriptors)
			{
				result.SortDefinitions.Add(new GridViewLayout.SortDef()
					{
						PropertyName = sort.PropertyName,
						SortDirection = sort.Direction
					});
			}
			// Only filters that name a property and use an operator other than None are kept; the
			// others are left out of the layout.
			foreach (var filter in view.FilterDescriptors)
			{
				if (filter.PropertyName != null && filter.Operator != FilterOperator.None)
				{
					result.FilterDefinitions.Add(new GridViewLayout.FilterDef()
						{
							Property = filter.PropertyName,
							Operator = filter.Operator,
							Value = filter.Value
						});
				}
			}
			// Each column is recorded by Name, which ApplyLayout uses to look it up again.
			foreach (GridViewDataColumn col in view.Columns)
			{
				result.ColumnDefinitions.Add(new GridViewLayout.ColumnDef()
					{
						ColumnName = col.Name,
						IsVisible = col.IsVisible,
						PinPosition = col.PinPosition,
						Width = col.Width
					});
			}
			return result;
		}

		public static void ApplyLayout(this RadGridView view, GridViewLayout layout)
		{
			if (view == null) throw new ArgumentNullException("view");
			if (layout == null) throw new ArgumentNullException("layout");
			// Groups and sorts are appended to whatever descriptors the grid already holds.
			foreach (var group in layout.GroupDefinitions)
			{
				view.GroupDescriptors.Add(new GroupDescriptor(group.Expression));
			}
			foreach (var sort in layout.SortDefinitions)
			{
				view.SortDescriptors.Add(new SortDescriptor(sort.PropertyName, sort.SortDirection));
			}
			// Each filter is matched to a column by property name and set on that column's own
			// FilterDescriptor, which is reused if present or created; a name with no matching
			// column is skipped.
			foreach (var filter in layout.FilterDefinitions)
			{
				var column = view.Columns[filter.Property];
				if (column != null)
				{
					if (column.FilterDescriptor == null) column.FilterDescriptor = new FilterDescriptor();
					column.FilterDescriptor.Operator = filter.Operator;
					column.FilterDescriptor.Value = filter.Value;
				}
			}
			// Layout columns missing from the grid are skipped, and grid columns the layout does
			// not name keep their current visibility, pin position and width.
			foreach (var colDef in layout.ColumnDefinitions)
			{
				var column = view.Columns[colDef.ColumnName];
				if (column != null)
				{
					column.IsVisible = colDef.IsVisible;
					column.PinPosition = colDef.PinPosition;
					column.Width = colDef.Width;
				}
			}
		}

		public static string SaveLayout(this RadGridView view)
		{
			return XmlUtil.Serialize(ExtractLayout(view));
		}

		public static void LoadLayout(this RadGridView view, string str)
		{
			var layout = XmlUtil.Deserialize<GridViewLayout>(str);
			ApplyLayout(view, layout);
		}

	}

}
