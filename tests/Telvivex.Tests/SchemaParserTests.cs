/*
 * Checks that a list's Fields XML is turned by SchemaParser.ParseListSchema into typed item
 * schemas, and then, once a server template and a default view are added, into the RemoteSchema
 * properties the sync reads. Field writes each Field element as text, so a test can join several
 * of them into one string. Parse wraps that string in a List element carrying the list's ID and
 * parses it once. The three tests cover a task list's required, default-view and base fields, the
 * mapping from each field type to its schema kind, and which fields are kept out of the custom
 * columns.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Obvirio.Telvivex.Schema.SP;
using Xunit;

namespace Telvivex.Tests
{
    // A list's field definitions, as GetList and the first change set carry them, parsed the way ItemAccess.GetListInfo
    // and DataSync.Downsync parse them, into the RemoteSchema the sync works from.
    public class SchemaParserTests
    {
        /// <summary>
        /// The tests give a list's own columns this SourceID and built-in columns the BuiltIn
        /// value. In the third test, a field with BuiltIn as its SourceID is left out of
        /// CustomItems.
        /// </summary>
        const string ListId = "{4F1AEE7D-52F9-4643-897F-C5098FEA1F5A}";
        const string BuiltIn = "http://schemas.microsoft.com/sharepoint/v3";

        /// <summary>
        /// Builds the RemoteSchema the way the sync holds it: the template number sets the base
        /// type, and ItemSchemas come from the parser in field order. A single view named All is
        /// also the default view and lists defaultViewFields in the order given.
        /// </summary>
        static RemoteSchema Parse(int template, string fields, params string[] defaultViewFields)
        {
            // The fields go in as raw markup, so a quoting slip in a test surfaces as an
            // XmlException from XElement.Parse, not as a failed assertion. The Field elements
            // inherit the List element's default namespace.
            var list = XElement.Parse("<List xmlns='http://schemas.microsoft.com/sharepoint/soap/' ID='" + ListId + "'><Fields>" + fields + "</Fields></List>");
            var schema = new RemoteSchema { ServerTemplate = template, DefaultViewName = "All" };
            // ToList keeps the parsed schemas as a list, so the tests can index them by the
            // position of each field in the markup.
            schema.ItemSchemas = SchemaParser.ParseListSchema(list, new Uri("http://server/sites/team/")).ToList();
            schema.Views.Add(new ViewSchema { InternalName = "All", DisplayName = "All Tasks", ViewFields = defaultViewFields.ToList() });
            return schema;
        }

        /// <summary>
        /// The name is also used as the DisplayName. extra is pasted in verbatim as attributes and
        /// body as child markup: Field("Number", "Done", "Percentage='TRUE'") gives &lt;Field
        /// Type='Number' Name='Done' DisplayName='Done' Percentage='TRUE'&gt;&lt;/Field&gt;.
        /// </summary>
        static string Field(string type, string name, string extra = "", string body = "")
        {
            return "<Field Type='" + type + "' Name='" + name + "' DisplayName='" + name + "' " + extra + ">" + body + "</Field>";
        }

        [Fact]
        public void ATaskListsFieldsBecomeTheSchemaTheSyncUses()
        {
            // Template 107 is a task list. Title and Effort are required, AssignedTo is a built-in
            // user field, Customer is a lookup into another list and web, and Region is a custom
            // column left out of the default view.
            var schema = Parse(107,
                Field("Text", "Title", "Required='TRUE' SourceID='" + BuiltIn + "'")
                + Field("Choice", "Status", "SourceID='" + BuiltIn + "'", "<Default>Not Started</Default><CHOICES><CHOICE>Not Started</CHOICE><CHOICE>Completed</CHOICE></CHOICES>")
                + Field("User", "AssignedTo", "List='UserInfo' UserSelectionMode='PeopleAndGroups' SourceID='" + BuiltIn + "'")
                + Field("Lookup", "Customer", "List='{DBDFE68E-7465-4272-838D-B81CD9504B29}' WebId='{897CA1EA-E302-4BBD-B6A9-ACB3B4228E92}' ShowField='Company' SourceID='" + ListId + "'")
                + Field("Number", "Effort", "Decimals='1' Required='TRUE' SourceID='" + ListId + "'")
                + Field("Text", "Region", "SourceID='" + ListId + "'"),
                "Title", "Status", "AssignedTo", "Customer", "Effort");
            Assert.Equal(RemoteSchema.RemoteBaseType.TasksList, schema.BaseType);
            // RequiredFields keeps field order: Title, which is built in, and then Effort, which
            // is custom; they are the only fields with Required='TRUE'.
            Assert.Equal(new[] { "Title", "Effort" }, schema.RequiredFields.Select(f => f.InternalName));
            // The fields offered with the default view: AssignedTo for tasks, then the view's own custom columns.
            Assert.Equal(new[] { "AssignedTo", "Customer", "Effort" }, schema.DefaultViewFieldNames);
            // DueDate is not among the parsed fields, so BaseFieldNames holds names beyond the
            // Fields element.
            Assert.Contains("DueDate", schema.BaseFieldNames);

            // The indexes follow the order of the fields given to Parse: 1 is Status, 2 is
            // AssignedTo and 3 is Customer.
            var status = Assert.IsType<ItemSchema.Choice>(schema.ItemSchemas[1]);
            Assert.Equal(new[] { "Not Started", "Completed" }, status.Options);
            Assert.Equal("Not Started", status.RawDefaultValue);
            var customer = Assert.IsType<ItemSchema.Lookup>(schema.ItemSchemas[3]);
            // SourceList, SourceWeb and SourceField are the List, WebId and ShowField attributes
            // taken as written, braces included.
            Assert.Equal(new[] { "{DBDFE68E-7465-4272-838D-B81CD9504B29}", "{897CA1EA-E302-4BBD-B6A9-ACB3B4228E92}", "Company" },
                new[] { customer.SourceList, customer.SourceWeb, customer.SourceField });
            // The attribute value PeopleAndGroups becomes SelectionModes.UsersAndGroups.
            Assert.Equal(ItemSchema.UserGroup.SelectionModes.UsersAndGroups, Assert.IsType<ItemSchema.UserGroup>(schema.ItemSchemas[2]).SelectionMode);
        }

        [Fact]
        public void EachFieldTypeMapsToItsKind()
        {
            // Template 106 is passed, but only ItemSchemas is kept; the events base type is
            // checked through BaseTypeFromTemplateId instead. Index i of s is the i-th Field
            // below.
            var s = Parse(106,
                Field("Note", "Body", "RichText='TRUE'") + Field("AllDayEvent", "fAllDayEvent", "", "<Default>1</Default>")
                + Field("Currency", "Cost", "Decimals='2'") + Field("Number", "Done", "Percentage='TRUE'")
                + Field("MultiChoice", "Tags", "", "<CHOICES><CHOICE>a</CHOICE><CHOICE>b</CHOICE></CHOICES>")
                + Field("LookupMulti", "Related", "List='{DBDFE68E-7465-4272-838D-B81CD9504B29}'")
                + Field("DateTime", "DueDate", "Format='DateOnly'") + Field("UserMulti", "Team")
                + Field("Calculated", "Total", "ResultType='Number' ReadOnly='TRUE'") + Field("Counter", "ID")).ItemSchemas;
            Assert.Equal(RemoteSchema.RemoteBaseType.EventsList, RemoteSchema.BaseTypeFromTemplateId(106));
            Assert.True(Assert.IsType<ItemSchema.Note>(s[0]).RichText);
            // An AllDayEvent field parses as a Boolean, and its Default stays the raw text "1"
            // rather than being converted.
            Assert.Equal("1", Assert.IsType<ItemSchema.Boolean>(s[1]).RawDefaultValue);
            var cost = Assert.IsType<ItemSchema.Number>(s[2]);
            // Currency becomes a Number with IsCurrency set and Decimals read into DecimalPlaces;
            // it is not a percent.
            Assert.True(cost.IsCurrency && cost.DecimalPlaces == 2 && !cost.IsPercent);
            Assert.True(Assert.IsType<ItemSchema.Number>(s[3]).IsPercent);
            Assert.Equal(new[] { "a", "b" }, Assert.IsType<ItemSchema.MultiChoice>(s[4]).Options);
            // Without a ShowField a lookup shows the target's Title.
            Assert.Equal("Title", Assert.IsType<ItemSchema.Lookup>(s[5]).SourceField);
            Assert.True(Assert.IsType<ItemSchema.DateTime>(s[6]).DateOnly);
            var team = Assert.IsType<ItemSchema.UserGroup>(s[7]);
            Assert.True(team.MultiSelection);
            // A UserMulti field with no UserSelectionMode attribute gets MultiSelection and the
            // UsersOnly mode.
            Assert.Equal(ItemSchema.UserGroup.SelectionModes.UsersOnly, team.SelectionMode);
            // A Calculated field keeps its ResultType attribute as text.
            Assert.Equal("Number", Assert.IsType<ItemSchema.Calculated>(s[8]).ResultType);
            // A type with no kind of its own, such as Counter, becomes Unknown and keeps its type
            // name.
            Assert.Equal("Counter", Assert.IsType<ItemSchema.Unknown>(s[9]).TypeName);
        }

        [Fact]
        public void HiddenBuiltInNamelessAndRepeatedFieldsAreKeptOutOfTheCustomColumns()
        {
            // Two fields share the name Mileage. Of the others, one is hidden, one is built in by
            // SourceID, one is read-only text, one is a read-only calculated field, one has no
            // Name and one has no SourceID.
            var schema = Parse(107,
                Field("Text", "Mileage", "SourceID='" + ListId + "'")
                + Field("Note", "Mileage", "SourceID='" + ListId + "'")
                + Field("Text", "Secret", "Hidden='TRUE' SourceID='" + ListId + "'")
                + Field("Text", "BillingInformation", "SourceID='" + BuiltIn + "'")
                + Field("Text", "Locked", "ReadOnly='TRUE' SourceID='" + ListId + "'")
                + Field("Calculated", "Total", "ReadOnly='TRUE' SourceID='" + ListId + "'")
                + "<Field Type='Text' DisplayName='No name' />"
                + Field("Text", "NoSource"),
                "Mileage", "Secret", "BillingInformation", "Locked", "Total", "NoSource");
            // Eight fields give six names: the nameless field is dropped, and the repeated Mileage
            // appears only once.
            Assert.Equal(new[] { "Mileage", "Secret", "BillingInformation", "Locked", "Total", "NoSource" }, schema.InternalNames);
            // The first Mileage, a Text field, is the one kept; the later Note of the same name is
            // dropped, so index 1 is Secret.
            Assert.IsType<ItemSchema.Text>(schema.ItemSchemas[0]);
            Assert.True(schema.ItemSchemas[1].Hidden);
            // CustomItems drops the hidden, built-in and read-only text fields. It keeps the
            // read-only calculated Total, and NoSource even though that field has no SourceID.
            Assert.Equal(new[] { "Mileage", "Total", "NoSource" }, schema.CustomItems.Select(f => f.InternalName));
            // The default view's own columns are filtered the same way, so Secret,
            // BillingInformation and Locked do not show although the view lists them.
            Assert.Equal(new[] { "Mileage", "Total", "NoSource" }, schema.DefaultViewFieldNames);
        }
    }
}
