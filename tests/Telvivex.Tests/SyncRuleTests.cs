/*
 * Builds an Outlook calendar folder in a temp store file and opens it through Redemption, so each
 * test can create fresh one-hour appointments. Recurrence tests parse server rule XML into an
 * appointment's pattern with ParseRecurrenceIntoPattern. They write that pattern back with
 * GetRecurrencePatternXmlAndEndDate, parse the output onto a second appointment, and compare both
 * patterns through Shape. Normaliser tests build a RemoteSchema from list field XML with
 * SchemaParser, then check DataNormalizer's values coming from the server and going up for upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.SmrtSync;
using Redemption;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Telvivex.Tests
{
    // The rules the sync rests on: recurrence rules read into an Outlook pattern and written back
    // (RecurrenceParser), and item data normalised from the server and for upload (DataNormalizer).
    public class SyncRuleTests : IDisposable
    {
        readonly string store = Path.Combine(Path.GetTempPath(), "telvivex-rules-" + Guid.NewGuid().ToString("N") + ".xml");
        readonly RDOSession rdo;
        readonly RDOItems calendar;

        public SyncRuleTests()
        {
            var app = new Outlook.Application(store);
            // The RDOSession shares the Outlook session's MAPI object, so a folder created through
            // Outlook can be opened in Redemption by its EntryID.
            rdo = new RDOSession { MAPIOBJECT = app.Session.MAPIOBJECT };
            var root = (Outlook.Folder)app.Session.Folders[1];
            // A "Rules" folder for appointment items is added under the first top-level folder,
            // and its items collection is kept for Appointment.
            calendar = rdo.GetFolderFromID(root.Folders.Add("Rules", Outlook.OlItemType.olAppointmentItem).EntryID).Items;
        }

        public void Dispose() { File.Delete(store); }

        /// <summary>
        /// Every appointment runs 09:00 to 10:00 UTC on 2024-03-04. The 10:00 end reappears in the
        /// expected end date of the several-weekdays test.
        /// </summary>
        RDOAppointmentItem Appointment()
        {
            var item = (RDOAppointmentItem)calendar.Add();
            item.StartUTC = new DateTime(2024, 3, 4, 9, 0, 0);
            item.EndUTC = new DateTime(2024, 3, 4, 10, 0, 0);
            return item;
        }

        /// <summary>
        /// These fields are compared after a round trip. PatternEndDate is not among them, so end
        /// dates are asserted separately.
        /// </summary>
        static object[] Shape(RDORecurrencePattern p)
        {
            return new object[] { p.RecurrenceType, p.Interval, p.DayOfWeekMask, p.DayOfMonth, p.MonthOfYear, p.Instance, p.PatternEndKind, p.Occurrences };
        }

        /// <summary>
        /// mask is the expected DayOfWeekMask in Outlook's day bits (Sunday 1, Monday 2, Tuesday 4,
        /// Wednesday 8, Thursday 16). So mo plus we gives 2 + 8 = 10. A value of -1 skips the mask
        /// check for rules that fall on a date.
        /// </summary>
        [Theory]
        [InlineData("<weekly mo='TRUE' we='TRUE' weekFrequency='2' />", rdoRecurrenceType.rdoRecursWeekly, 2, 10)]
        [InlineData("<monthly day='15' monthFrequency='1' />", rdoRecurrenceType.rdoRecursMonthly, 1, -1)]
        [InlineData("<yearly yearFrequency='1' month='3' day='20' />", rdoRecurrenceType.rdoRecursYearly, 1, -1)]
        [InlineData("<monthlyByDay tu='TRUE' weekdayOfMonth='second' monthFrequency='1' />", rdoRecurrenceType.rdoRecursMonthNth, 1, 4)]
        [InlineData("<yearlyByDay th='TRUE' weekdayOfMonth='last' month='11' yearFrequency='1' />", rdoRecurrenceType.rdoRecursYearNth, 1, 16)]
        public void ServerRuleIsReadIntoThePatternAndWrittenBackToTheSamePattern(string repeat, rdoRecurrenceType type, int interval, int mask)
        {
            // Single quotes in the inline data become double quotes. The repeat element is wrapped
            // in a full rule with Sunday as first day and six instances.
            var rule = "<recurrence><rule><firstDayOfWeek>su</firstDayOfWeek><repeat>" + repeat.Replace('\'', '"') + "</repeat><repeatInstances>6</repeatInstances></rule></recurrence>";
            var parser = new RecurrenceParser();
            var first = Appointment();
            // The parser writes into the pattern object passed in; the pattern is then fetched
            // again to read what was stored.
            Assert.True(parser.ParseRecurrenceIntoPattern(rule, first.GetRecurrencePattern()));
            var pattern = first.GetRecurrencePattern();
            Assert.Equal(type, pattern.RecurrenceType);
            Assert.Equal(interval, pattern.Interval);
            if (mask >= 0) Assert.Equal(mask, pattern.DayOfWeekMask);
            // repeatInstances of 6 must come through as Occurrences.
            Assert.Equal(6, pattern.Occurrences);

            DateTime end;
            var written = parser.GetRecurrencePatternXmlAndEndDate(first, out end);
            var again = Appointment();
            Assert.True(parser.ParseRecurrenceIntoPattern(written, again.GetRecurrencePattern()));
            // Parsing the written XML onto a new appointment must give the same pattern fields as
            // the first parse.
            Assert.Equal(Shape(pattern), Shape(again.GetRecurrencePattern()));
        }

        [Fact]
        public void OutlookPatternOnSeveralWeekdaysOfTheMonthKeepsAllDaysAndAnEndDate()
        {
            var parser = new RecurrenceParser();
            var first = Appointment();
            var pattern = first.GetRecurrencePattern();
            // A month-nth pattern with two weekdays, first instance, ending on a date, is set
            // directly on the Outlook side.
            pattern.RecurrenceType = rdoRecurrenceType.rdoRecursMonthNth;
            pattern.DayOfWeekMask = (int)(rdoDaysOfWeek.olMonday | rdoDaysOfWeek.olWednesday);
            pattern.Instance = 1;
            pattern.Interval = 1;
            pattern.PatternEndKind = rdoRecurrenceEndKind.rdoEndAfterDate;
            pattern.PatternEndDate = new DateTime(2024, 12, 31);

            DateTime end;
            var written = parser.GetRecurrencePatternXmlAndEndDate(first, out end);
            // The end date out of the writer is expected to be the pattern's last day at 10:00
            // local time.
            Assert.Equal(new DateTime(2024, 12, 31, 10, 0, 0), end.ToLocalTime());
            var again = Appointment();
            Assert.True(parser.ParseRecurrenceIntoPattern(written, again.GetRecurrencePattern()));
            Assert.Equal(Shape(pattern), Shape(again.GetRecurrencePattern()));
            // Only the date part of PatternEndDate is compared.
            Assert.Equal(new DateTime(2024, 12, 31), again.GetRecurrencePattern().PatternEndDate.Date);
            // Something that is not a rule leaves the pattern as it was.
            Assert.False(parser.ParseRecurrenceIntoPattern("<recurrence><rule><repeat/></rule></recurrence>", again.GetRecurrencePattern()));
        }

        [Fact]
        public void WeekdayOrdinalsAndDaysPastTheMonthEndKeepTheirWeekAndMonth()
        {
            // Each rule gets repeatForever FALSE and no instance count.
            Func<string, string> rule = repeat => "<recurrence><rule><repeat>" + repeat.Replace('\'', '"') + "</repeat><repeatForever>FALSE</repeatForever></rule></recurrence>";
            var parser = new RecurrenceParser();
            // The ordinals "second" and "third" must land in Instance as 2 and 3, for both the
            // weekday and the weekend_day flags.
            foreach (var (repeat, instance) in new[] { ("<yearlyByDay weekday='TRUE' weekdayOfMonth='second' month='3' yearFrequency='1' />", 2),
                ("<monthlyByDay weekend_day='TRUE' weekdayOfMonth='third' monthFrequency='1' />", 3) })
            {
                var item = Appointment();
                Assert.True(parser.ParseRecurrenceIntoPattern(rule(repeat), item.GetRecurrencePattern()));
                Assert.Equal(instance, item.GetRecurrencePattern().Instance);
            }
            // Day 31 of each month on an appointment in February starts on February's last day.
            var monthly = Appointment();
            // The appointment is moved to February 2024, which, being a leap year, has 29 days.
            monthly.StartUTC = new DateTime(2024, 2, 10, 9, 0, 0);
            monthly.EndUTC = new DateTime(2024, 2, 10, 10, 0, 0);
            Assert.True(parser.ParseRecurrenceIntoPattern(rule("<monthly monthFrequency='1' day='31' />"), monthly.GetRecurrencePattern()));
            // Day 31 has no February counterpart, so the start is expected on the 29th.
            Assert.Equal(new DateTime(2024, 2, 29), monthly.GetRecurrencePattern().PatternStartDate);
        }

        const string BuiltIn = "http://schemas.microsoft.com/sharepoint/v3";

        /// <summary>
        /// The fields are wrapped in a List element in the SharePoint SOAP namespace and parsed
        /// against a site URI. template becomes the schema's ServerTemplate.
        /// </summary>
        static RemoteSchema Schema(int template, string fields)
        {
            var list = XElement.Parse("<List xmlns='http://schemas.microsoft.com/sharepoint/soap/' ID='{4F1AEE7D-52F9-4643-897F-C5098FEA1F5A}'><Fields>" + fields + "</Fields></List>");
            return new RemoteSchema { ServerTemplate = template, ItemSchemas = SchemaParser.ParseListSchema(list, new Uri("http://server/sites/team/")).ToList() };
        }

        /// <summary>
        /// The order of options matters, because the task test maps Outlook values to choices by
        /// position.
        /// </summary>
        static string Choice(string name, params string[] options)
        {
            return "<Field Type='Choice' Name='" + name + "' DisplayName='" + name + "' SourceID='" + BuiltIn + "'><CHOICES>" + string.Concat(options.Select(o => "<CHOICE>" + o + "</CHOICE>")) + "</CHOICES></Field>";
        }

        static string Field(string type, string name)
        {
            return "<Field Type='" + type + "' Name='" + name + "' DisplayName='" + name + "' SourceID='" + BuiltIn + "' />";
        }

        /// <summary>
        /// Fields the normaliser leaves out are absent from the dictionary, which is how the test
        /// checks that system fields are not uploaded.
        /// </summary>
        static Dictionary<string, string> Upload(RemoteSchema schema, Dictionary<string, string> data)
        {
            return new DataNormalizer().NormalizeForUpload(schema, data).ToDictionary(f => f.FieldName, f => f.Remote);
        }

        [Fact]
        public void TaskChoicesMapByPositionBothWaysAndSystemFieldsStayBehind()
        {
            // Status has five choices and Priority three; PercentComplete and Billable are plain
            // fields.
            var schema = Schema(107, Choice("Status", "Not Started", "In Progress", "Completed", "Deferred", "Waiting on someone else")
                + Choice("Priority", "(1) High", "(2) Normal", "(3) Low") + Field("Number", "PercentComplete") + Field("Boolean", "Billable"));
            var normalizer = new DataNormalizer();
            // "Deferred" is the fourth Status choice and must come down as olTaskDeferred. "(1)
            // High" is the first Priority choice and becomes olImportanceHigh, and "TRUE" becomes
            // "1". PercentComplete, not sent, comes down as an empty string.
            var down = normalizer.NormalizeFromServer(schema, new Dictionary<string, string> {
                { "Status", "Deferred" }, { "Priority", "(1) High" }, { "Billable", "TRUE" }, { "owshiddenversion", "4" } });
            Assert.Equal("olTaskDeferred", down["Status"]);
            Assert.Equal("olImportanceHigh", down["Priority"]);
            Assert.Equal("1", down["Billable"]);
            Assert.Equal("", down["PercentComplete"]);

            // Going up, olTaskWaiting maps to the fifth choice and olImportanceLow to the third,
            // while "False" becomes "0". ID and owshiddenversion must not appear in the output.
            var up = Upload(schema, new Dictionary<string, string> {
                { "Status", "olTaskWaiting" }, { "Priority", "olImportanceLow" }, { "Billable", "False" }, { "ID", "3" }, { "owshiddenversion", "4" } });
            Assert.Equal("Waiting on someone else", up["Status"]);
            Assert.Equal("(3) Low", up["Priority"]);
            Assert.Equal("0", up["Billable"]);
            Assert.False(up.ContainsKey("ID") || up.ContainsKey("owshiddenversion"));
            // A status the list does not offer goes up as the first choice.
            Assert.Equal("Not Started", Upload(schema, new Dictionary<string, string> { { "Status", "bogus" } })["Status"]);
        }

        [Fact]
        public void AllDayEventDatesAndDurationComeDownAsLocalDaysAndGoBackAsTheServerWritesThem()
        {
            // An event schema with start, end, all-day flag and duration fields.
            var schema = Schema(106, Field("DateTime", "EventDate") + Field("DateTime", "EndDate") + Field("AllDayEvent", "fAllDayEvent") + Field("Integer", "Duration"));
            // The server sends an all-day event as midnight to 23:59 UTC, with a duration of 86340
            // seconds (23 h 59 min).
            var server = new Dictionary<string, string> {
                { "fAllDayEvent", "1" }, { "EventDate", "2024-05-01T00:00:00Z" }, { "EndDate", "2024-05-01T23:59:00Z" }, { "Duration", "86340" } };
            var down = new DataNormalizer().NormalizeFromServer(schema, server);
            // Coming down, the start is midnight on May 1 local and the end moves to midnight May
            // 2. The duration becomes a full 86400 seconds.
            Assert.Equal(new DateTime(2024, 5, 1), DateTime.Parse(down["EventDate"]).ToLocalTime());
            Assert.Equal(new DateTime(2024, 5, 2), DateTime.Parse(down["EndDate"]).ToLocalTime());
            Assert.Equal("86400", down["Duration"]);

            // Uploading the normalised values must restore the server's form: times without a Z,
            // an end at 23:59, duration 86340 and the all-day flag "1".
            var up = Upload(schema, new Dictionary<string, string>(down));
            Assert.Equal("2024-05-01T00:00:00", up["EventDate"]);
            Assert.Equal("2024-05-01T23:59:00", up["EndDate"]);
            Assert.Equal("86340", up["Duration"]);
            Assert.Equal("1", up["fAllDayEvent"]);
        }
    }
}
