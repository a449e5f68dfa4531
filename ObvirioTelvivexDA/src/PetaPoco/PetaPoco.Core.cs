/*
 * Declares mapping attributes and small data holders. The attributes mark a class's table name and
 * primary key and a property's column mapping, and the classes carry a page of results, table
 * settings and a string wrapper. Nothing here does more than store the values it is given.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace PetaPoco
{
    /// <summary>
    /// Can be placed only on classes, and it carries no values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExplicitColumnsAttribute : Attribute
    {}
    
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute() { }
        public ColumnAttribute(string name) { Name = name; }
        public string Name {get;set; }
    }

    /// <summary>
    /// Derives from ColumnAttribute, so a lookup for ColumnAttribute also finds properties marked
    /// with this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ResultColumnAttribute : ColumnAttribute
    {
        public ResultColumnAttribute() { }
        public ResultColumnAttribute(string name) : base(name) { }
    }

	[AttributeUsage(AttributeTargets.Class)]
	public class TableNameAttribute : Attribute
	{
	    public TableNameAttribute(string tableName)
	    {
            Value = tableName;
	    }

        public string Value { get; private set; }
	}

    [AttributeUsage(AttributeTargets.Class)]
	public class PrimaryKeyAttribute : Attribute
	{
	    /// <summary>
	    /// Sets autoIncrement to true, so it stays true unless the attribute usage assigns
	    /// autoIncrement = false.
	    /// </summary>
	    public PrimaryKeyAttribute(string primaryKey)
	    {
            Value = primaryKey;
            autoIncrement = true;
	    }

        public string Value { get; private set; }
        public string sequenceName { get; set; }

        // Optional attributes
        public bool autoIncrement { get; set; }
    }

	[AttributeUsage(AttributeTargets.Property)]
	public class AutoJoinAttribute : Attribute
	{
	}
            
    /// <summary>
    /// Holds one page of items together with the paging totals; nothing here checks that the
    /// numbers agree with Items.
    /// </summary>
    public class Page<T>
    {
        public long CurrentPage { get; set; }
        public long TotalPages { get; set; }
        public long TotalItems { get; set; }
        public long ItemsPerPage { get; set; }
        public List<T> Items { get; set; }
        public object Context { get; set; }
    }

    /// <summary>
    /// Carries a string unchanged; only the wrapper type sets it apart from a plain string.
    /// </summary>
    public class AnsiString
    {
        public AnsiString(string str)
        {
            Value = str;
        }
        public string Value { get; private set; }
    }
	
	/// <summary>
	/// Holds a table name, key column, auto-increment flag and sequence name together as settable
	/// values.
	/// </summary>
	public class TableInfo
	{
		public string TableName { get; set; }
		public string PrimaryKey { get; set; }
		public bool AutoIncrement { get; set; }
		public string SequenceName { get; set; }
	}
}
