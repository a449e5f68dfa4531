/*
 * Converts recurrence rules between an XML text form and Redemption recurrence patterns, in both
 * directions. ParseRecurrenceIntoPattern lowercases the rule and reads it with regular expressions
 * and substring tests rather than an XML parser. It sets type, interval, days, month, instance and
 * end fields on a pattern the caller supplies. GetRecurrencePatternXmlAndEndDate builds the XML
 * with XmlDocument from an appointment's pattern and also returns the pattern's end as a UTC time.
 * The parser's patterns rely on the export's attribute names and order, such as the monthly day
 * attribute coming after the frequency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Redemption;
using System.Xml;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.SmrtSync
{
    class RecurrenceParser
    {
        /// <summary>
        /// Maps a frequency word to a Redemption type without regard to case; an unrecognised word
        /// becomes daily.
        /// </summary>
        private rdoRecurrenceType GetRecurrenceType(string recType)
        {
            switch (recType.ToUpper())
            {
                case "DAILY":
                    return rdoRecurrenceType.rdoRecursDaily;
                case "WEEKLY":
                    return rdoRecurrenceType.rdoRecursWeekly;
                case "MONTHLY":
                    return rdoRecurrenceType.rdoRecursMonthly;
                case "YEARLY":
                    return rdoRecurrenceType.rdoRecursYearly;
                case "MONTHNTH":
                    return rdoRecurrenceType.rdoRecursMonthNth;
                case "YEARNTH":
                    return rdoRecurrenceType.rdoRecursYearNth;
                default:
                    return rdoRecurrenceType.rdoRecursDaily;
            }
        }

        /// <summary>
        /// A null argument throws, but an unknown abbreviation returns 0, which leaves a combined
        /// mask unchanged when ORed in.
        /// </summary>
        private rdoDaysOfWeek GetDayOfWeekFromString(string dayAbbrev)
        {
            if (dayAbbrev == null)
                throw new ArgumentNullException("dayAbbrev");

            switch (dayAbbrev.ToUpper())
            {
                case "SU":
                    return rdoDaysOfWeek.olSunday;
                case "MO":
                    return rdoDaysOfWeek.olMonday;
                case "TU":
                    return rdoDaysOfWeek.olTuesday;
                case "WE":
                    return rdoDaysOfWeek.olWednesday;
                case "TH":
                    return rdoDaysOfWeek.olThursday;
                case "FR":
                    return rdoDaysOfWeek.olFriday;
                case "SA":
                    return rdoDaysOfWeek.olSaturday;
                default:
                    return 0;
            }
        }

        private rdoDaysOfWeek GetDaysOfWeek(string days)
        {

            // Empty entries are dropped, so an empty string yields no days and a mask of 0; a null
            // string throws from Split.
            var daysSplitted = days.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            return GetDaysOfWeek(daysSplitted);
        }

        private rdoDaysOfWeek GetDaysOfWeek(IEnumerable<string> days)
        {
            if (days == null)
                throw new ArgumentNullException("days");

            rdoDaysOfWeek retVal = 0;

            foreach (string strDay in days)
            {
                // Days are combined with bitwise OR, so a repeated day counts once: MO,WE,MO gives
                // the same mask as MO,WE.
                retVal = retVal | this.GetDayOfWeekFromString(strDay);
            }
            return retVal;
        }

        /// <summary>
        /// Returns false without touching the pattern when no repeat element is found. Otherwise it
        /// sets fields and returns true, and any absent attribute leaves its pattern field as it
        /// was. recurrence must not be null.
        /// </summary>
        public bool ParseRecurrenceIntoPattern(string recurrence, RDORecurrencePattern rPattern)
        {
            // Lowercasing makes every later tag and attribute test case-insensitive, so all
            // literals below are written in lowercase.
            recurrence = recurrence.ToLower();

            // The element name becomes FREQ; everything after its first whitespace, up to the '/>'
            // directly before '</repeat>', becomes OPTIONS.
            Regex r = new Regex(@"<repeat><(?<FREQ>\w+)\s(?<OPTIONS>.*)/></repeat>");

            Match m = r.Match(recurrence);

            if (!m.Success) return false;

            string FREQ = m.Groups["FREQ"].ToString().ToUpper();

            string OPTIONS = m.Groups["OPTIONS"].ToString().ToLower();

            string byDayInDaily = null;

            // weekday="true" in a daily rule means Monday to Friday and skips the per-day
            // attributes read below; single and double quotes are both accepted here.
            if (FREQ.Equals(@"DAILY"))
            {
                if (OPTIONS.Contains(@"weekday=""true""") || OPTIONS.Contains(@"weekday='true'"))
                {
                    byDayInDaily = "MO,TU,WE,TH,FR"; ;
                }
            }

            // The by-day frequencies are mapped by hand because GetRecurrenceType has no case for
            // them and would return daily.
            if (FREQ.Equals("MONTHLYBYDAY"))
            {
                rPattern.RecurrenceType = this.GetRecurrenceType("MONTHNTH");
            }
            else if (FREQ.Equals("YEARLYBYDAY"))
            {
                rPattern.RecurrenceType = this.GetRecurrenceType("YEARNTH");
            }
            else
            {
                rPattern.RecurrenceType = this.GetRecurrenceType(FREQ);
            }


            //INTERVAL
            r = new Regex(@"(day|week|month|year)frequency=""(?<INTERVAL>\d+)""");

            // Matches dayfrequency, weekfrequency, monthfrequency or yearfrequency with a
            // double-quoted number, taking the first match. With no match or an unparsable number,
            // Interval keeps its old value.
            m = r.Match(OPTIONS);

            string Interval = m.Groups["INTERVAL"].ToString();
            if (!Interval.Equals(""))
            {
                int intInterval = -1;
                if (Int32.TryParse(Interval, out intInterval))
                {
                    rPattern.Interval = intInterval;
                }
            }

            // BYDAY or DAYSOFWEEKMASK
            if (FREQ.Equals("WEEKLY") || FREQ.Equals("DAILY"))
            {
                // Days are collected only when the daily weekday flag has not already set them.
                // For example, su="true" and fr="true" build "SU,FR"; no day attributes give an
                // empty list and a mask of 0.
                if (byDayInDaily == null)
                {
                    byDayInDaily = "";
                    string[] days = new string[] { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
                    foreach (var day in days)
                    {
                        if (OPTIONS.Contains(day.ToLower() + @"=""true""") || OPTIONS.Contains(day.ToLower() + @"='true'"))
                        {
                            if (!byDayInDaily.Equals(""))
                            {
                                byDayInDaily += ",";
                            }
                            byDayInDaily += day;
                        }
                    }
                }

                // MO,TU,WE,TH,FR gives 2+4+8+16+32 = 62 under the Outlook day values, which run
                // from Sunday 1 to Saturday 64.
                rPattern.DayOfWeekMask = (int)this.GetDaysOfWeek(byDayInDaily);
            }

            if (FREQ.Equals("MONTHLY") || FREQ.Equals("YEARLY"))
            {
                // The leading whitespace keeps names ending in day, such as weekday, from
                // matching. It also means day must not be the first attribute in OPTIONS; the
                // export writes it after the frequency attribute.
                r = new Regex(@"\sday=""(?<BYDAY>\d+)""");

                m = r.Match(OPTIONS);

                string BYDAY = m.Groups["BYDAY"].ToString().ToUpper();

                int byDay = -1;
                // A missing or non-numeric day leaves DayOfMonth and the start date unchanged.
                if (Int32.TryParse(BYDAY, out byDay))
                {
                    rPattern.DayOfMonth = byDay;
                    // Moves the start date within its month so it falls on the rule's day. For
                    // example, a start on the 10th with day="3" gives AddDays(-7), landing on the
                    // 3rd. A day past the month's end, such as 31 in February, lands on its last day.
                    var start = rPattern.PatternStartDate;
                    rPattern.PatternStartDate = start.AddDays(Math.Min(byDay, DateTime.DaysInMonth(start.Year, start.Month)) - start.Day);
                }

                if (FREQ.Equals("YEARLY"))
                {

                    r = new Regex(@"\smonth=""(?<BYMONTH>\d+)""");

                    m = r.Match(OPTIONS);

                    string BYMONTH = m.Groups["BYMONTH"].ToString().ToUpper();

                    int byMonth = -1;
                    if (Int32.TryParse(BYMONTH, out byMonth))
                    {
                        rPattern.MonthOfYear = byMonth;
                        // Shifts the start by whole months to the rule's month, so a March start
                        // with month="7" moves 4 months forward. AddMonths clamps a day that lies
                        // past the target month's end.
                        rPattern.PatternStartDate = rPattern.PatternStartDate.AddMonths(byMonth - rPattern.PatternStartDate.Month);
                    }
                }
            }

            if (FREQ.Equals("MONTHLYBYDAY") || FREQ.Equals("YEARLYBYDAY"))
            {
                // Read before the branch below decides whether this number is a day of the month
                // or an instance.
                var weekdayOfMonthValue = GetWeekdayOfMonthValue(OPTIONS);

                if (FREQ.Equals("YEARLYBYDAY"))
                {
                    r = new Regex(@"\smonth=""(?<MONTH>\d+)""");
                    m = r.Match(OPTIONS);
                    string month = m.Groups["MONTH"].ToString();
                    int byMonth = -1;
                    if (Int32.TryParse(month, out byMonth))
                    {
                        rPattern.MonthOfYear = byMonth;
                        rPattern.PatternStartDate = rPattern.PatternStartDate.AddMonths(byMonth - rPattern.PatternStartDate.Month);
                    }
                }

                // The attribute tests are ordered: day="true" at the very start of OPTIONS wins,
                // then weekday, then weekend_day, then single days. weekday="true" does not occur
                // inside weekend_day="true", so those two tests do not collide.
                if (OPTIONS.StartsWith(@"day=""true"""))
                {
                    rPattern.DayOfMonth = weekdayOfMonthValue;    // the day of the month
                }
                else if (OPTIONS.Contains(@"weekday=""true"""))
                {
                    // 62 is Monday to Friday (2+4+8+16+32); 65 below is Sunday plus Saturday
                    // (1+64).
                    rPattern.DayOfWeekMask = 62;
                    rPattern.Instance = weekdayOfMonthValue;
                }
                else if (OPTIONS.Contains(@"weekend_day=""true"""))
                {
                    rPattern.DayOfWeekMask = 65;
                    rPattern.Instance = weekdayOfMonthValue;
                }
                else
                {
                    string[] days = new[] { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
                    // Every listed day goes into the mask, as the export writes them all.
                    var listedDays = days.Where(day => OPTIONS.Contains(day.ToLower() + @"=""true""")).ToList();
                    // With no day attributes at all, neither the mask nor Instance is changed.
                    if (listedDays.Any())
                    {
                        rPattern.DayOfWeekMask = (int)this.GetDaysOfWeek(listedDays);
                        rPattern.Instance = weekdayOfMonthValue;    // forth (4), first (1), and so on
                    }
                }
            }

            // NUMBER OCCURENCES
            r = new Regex(@"<repeatinstances>(?<REPEAT>\d+)</repeatinstances>");

            m = r.Match(recurrence);

            string repeatInstances = m.Groups["REPEAT"].ToString();

            // The end kind defaults to no end date, becomes a count when repeatinstances holds a
            // number, and becomes a date when windowend is present. A window end therefore wins
            // over a count.
            rPattern.PatternEndKind = rdoRecurrenceEndKind.rdoEndAfterNoDate;

            int instances = -1;
            if (Int32.TryParse(repeatInstances, out instances))
            {
                rPattern.Occurrences = instances;
                rPattern.PatternEndKind = rdoRecurrenceEndKind.rdoEndAfterOccurrences;
            }

            //OCCUR UNTIL DATE
            r = new Regex(@"<windowend>(?<ENDDATE>.+)</windowend>");
            m = r.Match(recurrence);
            string occurTil = m.Groups["ENDDATE"].ToString();

            if (!occurTil.Equals(""))
            {
                // Convert.ToDateTime uses the current culture and throws on text it cannot parse,
                // and that exception leaves this method. Text with Z or an offset is already
                // converted to local time by parsing; text without one is treated as UTC by
                // ToLocalTime.
                DateTime endDate = Convert.ToDateTime(occurTil).ToLocalTime();
                rPattern.PatternEndKind = rdoRecurrenceEndKind.rdoEndAfterDate;
                rPattern.PatternEndDate = endDate;
                rPattern.EndTime = endDate;
            }

            return true;
        }

        /// <summary>
        /// Maps the lowercase weekdayofmonth word to an instance number: last becomes 5, and a
        /// missing or unknown word gives 0. GetWeekdayOfMonthString is its inverse for 1 to 5.
        /// </summary>
        private int GetWeekdayOfMonthValue(string options)
        {
            // fourth (4), first (1), and so on
            if (options.Contains(@"weekdayofmonth=""first"""))
            {
                return 1;
            }
            if (options.Contains(@"weekdayofmonth=""second"""))
            {
                return 2;
            }
            if (options.Contains(@"weekdayofmonth=""third"""))
            {
                return 3;
            }
            if (options.Contains(@"weekdayofmonth=""fourth"""))
            {
                return 4;
            }
            if (options.Contains(@"weekdayofmonth=""last"""))
            {
                return 5;
            }
            return 0;
        }

        /// <summary>
        /// Throws for a null or non-recurring item; dtEndDate gets a placeholder here and the
        /// helper then replaces it.
        /// </summary>
        public string GetRecurrencePatternXmlAndEndDate(RDOAppointmentItem item, out DateTime dtEndDate)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (! item.IsRecurring)
                throw new ArgumentException("Not a recurring appointment");            

            dtEndDate = DateTime.MaxValue;

            // The transient wrapper is disposed when this block ends, after the helper has
            // finished reading the pattern.
            using (var rPattern = ComUtil.Transient(item.GetRecurrencePattern()))
            {
                RDORecurrencePattern recPattern = rPattern.RCW;

                return GetRecurrencePatternAndEndDate(recPattern, item.End, out dtEndDate);
            }            
        }

        /// <summary>
        /// Builds a recurrence element holding a rule with firstDayOfWeek su, a repeat element with
        /// one pattern element, and one end element. The document is returned as markup without an
        /// XML declaration.
        /// </summary>
        private string GetRecurrencePatternAndEndDate(RDORecurrencePattern recPattern, DateTime lEnd, out DateTime dtEndDate)
        {
            // <recurrence><rule><firstDayOfWeek>su</firstDayOfWeek><repeat><weekly weekendDay="true" weekFrequency="1"/></repeat><repeatInstances>48</repeatInstances></rule></recurrence>
            // <recurrence><rule><firstDayOfWeek>su</firstDayOfWeek><repeat><monthly day="3" monthFrequency="1"/></repeat><repeatForever>FALSE</repeatForever></rule></recurrence>
            // <recurrence><rule><firstDayOfWeek>su</firstDayOfWeek><repeat><weekly mo="True" we="True" weekFrequency="1"/></repeat><repeatInstances>48</repeatInstances></rule></recurrence>
            // <recurrence><rule><firstDayOfWeek>su</firstDayOfWeek><repeat><monthly day="1" monthFrequency="1"/></repeat><repeatForever>FALSE</repeatForever></rule></recurrence>

            XmlDocument xDoc = new XmlDocument();
            XmlNode xRoot = xDoc.CreateElement("recurrence");
            XmlNode xRule = xDoc.CreateElement("rule");
            XmlNode xfirstDayOfWeek = xDoc.CreateElement("firstDayOfWeek");
            xfirstDayOfWeek.InnerText = "su";
            xRule.AppendChild(xfirstDayOfWeek);

            XmlNode xRepeat = xDoc.CreateElement("repeat");
            XmlNode xPattern = null;

            switch (recPattern.RecurrenceType)
            {
                case rdoRecurrenceType.rdoRecursDaily:
                    // A daily pattern whose mask is exactly 62 is written as weekday="TRUE" with
                    // no dayFrequency, which the parser turns back into the same five days; any
                    // other daily pattern writes only its interval.
                    if (recPattern.DayOfWeekMask == 62)
                    {
                        xPattern = xDoc.CreateElement("daily");
                        xPattern.Attributes.Append(CreateAttribute("weekday", "TRUE", xDoc));
                    }
                    else
                    {
                        xPattern = xDoc.CreateElement("daily");
                        xPattern.Attributes.Append(CreateAttribute("dayFrequency", Convert.ToString(recPattern.Interval), xDoc));
                    }
                    break;

                case rdoRecurrenceType.rdoRecursWeekly:
                    xPattern = xDoc.CreateElement("weekly");
                    xPattern = GetWeekdaysAttributeString(recPattern, xPattern, xDoc);
                    xPattern.Attributes.Append(CreateAttribute("weekFrequency", Convert.ToString(recPattern.Interval), xDoc));
                    break;

                case rdoRecurrenceType.rdoRecursMonthly:
                    xPattern = xDoc.CreateElement("monthly");
                    xPattern.Attributes.Append(CreateAttribute("monthFrequency", Convert.ToString(recPattern.Interval), xDoc));
                    xPattern.Attributes.Append(CreateAttribute("day", Convert.ToString(recPattern.DayOfMonth), xDoc));
                    break;

                case rdoRecurrenceType.rdoRecursMonthNth:
                    xPattern = xDoc.CreateElement("monthlyByDay");
                    // The by-day forms write one attribute per set day bit, then the instance
                    // word; an Instance outside 1 to 5 gives a null word.
                    xPattern = GetWeekdaysAttributeString(recPattern, xPattern, xDoc);
                    xPattern.Attributes.Append(CreateAttribute("weekdayOfMonth", GetWeekdayOfMonthString(recPattern.Instance), xDoc));
                    xPattern.Attributes.Append(CreateAttribute("monthFrequency", Convert.ToString(recPattern.Interval), xDoc));
                    break;

                case rdoRecurrenceType.rdoRecursYearly:
                    xPattern = xDoc.CreateElement("yearly");
                    xPattern.Attributes.Append(CreateAttribute("yearFrequency", Convert.ToString(recPattern.Interval), xDoc));
                    xPattern.Attributes.Append(CreateAttribute("month", Convert.ToString(recPattern.MonthOfYear), xDoc));
                    xPattern.Attributes.Append(CreateAttribute("day", Convert.ToString(recPattern.DayOfMonth), xDoc));
                    break;
                case rdoRecurrenceType.rdoRecursYearNth:
                    xPattern = xDoc.CreateElement("yearlyByDay");
                    xPattern = GetWeekdaysAttributeString(recPattern, xPattern, xDoc);
                    xPattern.Attributes.Append(CreateAttribute("weekdayOfMonth", GetWeekdayOfMonthString(recPattern.Instance), xDoc));
                    xPattern.Attributes.Append(CreateAttribute("month", Convert.ToString(recPattern.MonthOfYear), xDoc));
                    xPattern.Attributes.Append(CreateAttribute("yearFrequency", Convert.ToString(recPattern.Interval), xDoc));
                    break;
            }

            // Combines the pattern's end day with the item's end time of day, replacing a year
            // above 4000 with 2031. The result is treated as local time and converted to UTC
            // below.
            dtEndDate = new DateTime(recPattern.PatternEndDate.Year > 4000 ? 2031 : recPattern.PatternEndDate.Year,
                                        recPattern.PatternEndDate.Month,
                                        recPattern.PatternEndDate.Day,
                                        lEnd.Hour,
                                        lEnd.Minute,
                                        lEnd.Second);

            dtEndDate = dtEndDate.ToUniversalTime();

            // A recurrence type not handled above leaves the repeat element empty.
            if (xPattern != null)
            {
                xRepeat.AppendChild(xPattern);
            }

            XmlNode xEnd = null;

            // No end date is written as repeatForever with the text FALSE and a count as
            // repeatInstances; any other end kind becomes windowEnd.
            if (recPattern.PatternEndKind == rdoRecurrenceEndKind.rdoEndAfterNoDate)
            {
                xEnd = xDoc.CreateElement("repeatForever");
                xEnd.InnerText = "FALSE";
            }
            else if (recPattern.PatternEndKind == rdoRecurrenceEndKind.rdoEndAfterOccurrences)
            {
                xEnd = xDoc.CreateElement("repeatInstances");
                xEnd.InnerText = Convert.ToString(recPattern.Occurrences);
            }
            else
            {
                xEnd = xDoc.CreateElement("windowEnd");
                // Intentionally do not use Google's format for this date, since it rounds up by a day.
                xEnd.InnerText = dtEndDate.ToString("O"); // ISO 8601 format
            }

            xRule.AppendChild(xRepeat);
            xRule.AppendChild(xEnd);
            xRoot.AppendChild(xRule);
            xDoc.AppendChild(xRoot);

            return xDoc.InnerXml;
        }

        private XmlAttribute CreateAttribute(string attName, string attValue, XmlDocument doc)
        {
            XmlAttribute xAttribute = doc.CreateAttribute(attName);
            xAttribute.Value = attValue;
            return xAttribute;
        }

        /// <summary>
        /// Adds an attribute with the value True for each day bit set in the mask, Sunday through
        /// Saturday, and returns the same node. The parser matches these attributes after
        /// lowercasing.
        /// </summary>
        private XmlNode GetWeekdaysAttributeString(RDORecurrencePattern pattern, XmlNode xNode, XmlDocument xDoc)
        {
            if ((pattern.DayOfWeekMask & (int)rdoDaysOfWeek.olSunday) == 1)
            {
                xNode.Attributes.Append(CreateAttribute("su", "True", xDoc));
            }
            if ((pattern.DayOfWeekMask & (int)rdoDaysOfWeek.olMonday) == 2)
            {
                xNode.Attributes.Append(CreateAttribute("mo", "True", xDoc));
            }
            if ((pattern.DayOfWeekMask & (int)rdoDaysOfWeek.olTuesday) == 4)
            {
                xNode.Attributes.Append(CreateAttribute("tu", "True", xDoc));
            }
            if ((pattern.DayOfWeekMask & (int)rdoDaysOfWeek.olWednesday) == 8)
            {
                xNode.Attributes.Append(CreateAttribute("we", "True", xDoc));
            }
            if ((pattern.DayOfWeekMask & (int)rdoDaysOfWeek.olThursday) == 16)
            {
                xNode.Attributes.Append(CreateAttribute("th", "True", xDoc));
            }
            if ((pattern.DayOfWeekMask & (int)rdoDaysOfWeek.olFriday) == 32)
            {
                xNode.Attributes.Append(CreateAttribute("fr", "True", xDoc));
            }
            if ((pattern.DayOfWeekMask & (int)rdoDaysOfWeek.olSaturday) == 64)
            {
                xNode.Attributes.Append(CreateAttribute("sa", "True", xDoc));
            }
            return xNode;
        }

        private string GetWeekdayOfMonthString(int options)
        {
            // fourth (4), first (1), and so on
            int value = options;
            switch (value)
            {
                case 1:
                    return "first";
                case 2:
                    return "second";
                case 3:
                    return "third";
                case 4:
                    return "fourth";
                case 5:
                    return "last";
                default:
                    return null;
            }
        }
    }
}
