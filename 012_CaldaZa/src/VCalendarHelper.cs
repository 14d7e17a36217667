/*
 * Converts an iCalendar text file into a PDF document. LoadICS cuts the file into VCALENDAR
 * blocks, and each CCalendar splits its block on "BEGIN:" markers into typed component items. Each
 * item parses its unfolded content lines into name, parameter and value features.
 * ExportCalendarToHTML renders only event items as small HTML tables, which GenerateDOC inserts
 * through Aspose.Words, one borderless wrapper table per calendar with page breaks between
 * calendars. ConvertFile runs these steps in order (license, load, build document, save as PDF),
 * and FillHelperInfo advertises the single Ics-to-Pdf conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Utils;
using Aspose.Words;

namespace CaldaZa
{
    public class VCalendarHelper : CHelperBase   
    {
        /// <summary>
        /// Applies the Aspose.Words license through a shared helper that takes the log path;
        /// ConvertFile calls it first, before any Document is built or saved.
        /// </summary>
        private void SetLicense()
        {
            LogMethodEntry();
            AsposeLicenses.SetWordsLicense(m_logFilepath);
        }

        #region my constructor
        /// <summary>
        /// Hands the runtime type name, the helper folder, the global settings and the printer
        /// abilities to the base-class initialisation.
        /// </summary>
        public VCalendarHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }
        #endregion

        //--------------dispose----------------
        public override void Dispose() 
        {
        }
        #region Class Calendar items

        #region CCalendarItemFeature
        /// <summary>
        /// One content line split into a property name, optional ";"-separated parameters and a
        /// value; for example "LOCATION;LANGUAGE=en:Room 4" gives name LOCATION, parameters
        /// ["LANGUAGE=en"] and value "Room 4".
        /// </summary>
        public class CCalendarItemFeature
        {
            public string m_sName;
            public List<string> m_saParams;
            public string m_sValue;

            public CCalendarItemFeature(string sRaw)
            {
                if (string.IsNullOrEmpty(sRaw))
                    return;
                string[] saItems = null;
                // Start and end times are split only at the last colon, so any colon inside their
                // parameters stays with the header and the value is just the text after the final
                // colon.
                if (sRaw.StartsWith("DTSTART") || sRaw.StartsWith("DTEND"))
                {
                	int nPos = sRaw.LastIndexOf(":");
                    if (nPos > 0)
                    {
                        saItems = new string[2] { sRaw.Substring(0, nPos), sRaw.Substring(nPos + 1) };
                    }
                }
                else
                    saItems = sRaw.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                //-----
                var sHeaderItem = saItems[0];
                // Puts back the colons removed by the split. When the line has no value part,
                // m_sValue stays null.
                for (int i = 1; i <= saItems.Count() - 1; i++)
                {
                    if (!string.IsNullOrEmpty(m_sValue))
                        m_sValue += ":";
                    m_sValue += saItems[i];
                }

                //-----
                var saAttrbutes = sHeaderItem.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                // The first ";" piece of the header is the property name; the remaining pieces are
                // parameters such as "TZID=..." or "CN=...".
                m_sName = saAttrbutes[0];
                // Without parameters m_saParams stays null, which GetItemValues checks before
                // copying it.
                if (saAttrbutes.Count() - 1 < 1) //exit     
                    return;
                m_saParams = new List<string>();
                for (var i = 1; i <= saAttrbutes.Count() - 1; i++)
                    m_saParams.Add(saAttrbutes[i]);
            }
        }
        #endregion

        #region CCalendarItem
        /// <summary>
        /// Base for every calendar component; holds the parsed feature lines and a link back to the
        /// owning calendar.
        /// </summary>
        public class CCalendarItem
        {
            /// <summary>
            /// Component delimiters. CCalendar, GetRawData and the event and time-zone parsers all
            /// split on or search for these prefixes.
            /// </summary>
            public static string m_sBegin = "BEGIN:";
            public static string m_sEnd = "END:";
            /// <summary>
            /// Rebuilt on each AddData call with non-empty text, so only the lines from the last
            /// such call remain.
            /// </summary>
            public List<CCalendarItemFeature> m_CalendarItemFeatures;
            public CCalendar m_myCalendar;

            public CCalendarItem(string sRaw, CCalendar myCalendar)
            {
                AddData(sRaw);
                m_myCalendar = myCalendar;
            }

            /// <summary>
            /// Parses a block of content lines into features; null or empty text leaves the feature
            /// list unchanged, which may mean null.
            /// </summary>
            public void AddData(string sRaw)
            {
                if (string.IsNullOrEmpty(sRaw))
                    return;
                // Unfolds continuation lines first by removing a line break followed by a space or
                // tab, so "SUMMARY:Long\r\n text" becomes "SUMMARY:Longtext". Bare "\n" is then
                // turned into "\r\n", which also makes an existing "\r\n" into "\r\r\n"; the split
                // therefore can leave a stray "\r" on items, which the trim below removes.
                var sItems = sRaw.Replace("\r\n ","").Replace("\r\n\t","").Replace("\n ","").Replace("\n","\r\n").Split(new string[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                m_CalendarItemFeatures = new List<CCalendarItemFeature>();
                foreach (var sSi in sItems)
                {
                    // Skips blank lines, such as one left holding only "\r".
                    if (!string.IsNullOrEmpty(sSi) && !string.IsNullOrWhiteSpace(sSi))
                    {
                        var sSii = sSi.Trim(new char[] { '\r', '\n' });
                        CCalendarItemFeature cCalendarItem = new CCalendarItemFeature(sSii);
                        m_CalendarItemFeatures.Add(cCalendarItem);
                    }
                }
            }
        }
        #endregion

        #region CVersion
        /// <summary>
        /// Built directly from the text before the first nested component; that text holds the
        /// calendar's own properties, and CCalendar recognises it only when it starts with VERSION.
        /// </summary>
        public class CVersion : CCalendarItem
        {
            public static string m_sVersionID = "VERSION";

            public CVersion(string sRaw, CCalendar myCalendar)
                : base(sRaw, myCalendar)
            {
            }         
        }
        #endregion
        #region CVTimeZone
        public class CVTimeZone : CCalendarItem
        {
            public static string m_sTimeZoneID = "VTIMEZONE";

            /// <summary>
            /// Passes null to the base so the base does not parse the raw text. Only the segment
            /// starting with VTIMEZONE is parsed, with the ID removed so it does not become a
            /// feature. Nested STANDARD and DAYLIGHT segments match nothing and are dropped. If no
            /// segment matches, the feature list stays null.
            /// </summary>
            public CVTimeZone(string sRaw, CCalendar myCalendar)
                : base(null, myCalendar)
            {
                var sItems = sRaw.Split(new string[] { m_sBegin }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i <= sItems.Count() - 1; i++)
                {
                    var sItem = sItems[i];
                    if (sItem.StartsWith(m_sTimeZoneID, StringComparison.CurrentCultureIgnoreCase))
                        AddData(sItem.Substring(m_sTimeZoneID.Length));
                }
            }
        }
        #endregion

        #region CVEvent
        public class CVEvent : CCalendarItem
        {
            public static string m_sEventID = "VEVENT";

            /// <summary>
            /// Parses the segment that starts with VEVENT, in the same way as CVTimeZone. Nested
            /// components such as VALARM land in their own segments and are dropped, so their lines
            /// are not mixed into the event's properties.
            /// </summary>
            public CVEvent(string sRaw, CCalendar myCalendar)
                : base(null, myCalendar)
            {
                var sItems = sRaw.Split(new string[] { m_sBegin }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i <= sItems.Count() - 1; i++)
                {
                    var sItem = sItems[i];
                    if (sItem.StartsWith(m_sEventID, StringComparison.CurrentCultureIgnoreCase))
                        AddData(sItem.Substring(m_sEventID.Length));
                }
            }

            /// <summary>
            /// Collects every feature whose name matches, ignoring case, in file order, so a
            /// repeated property yields several values. Returns null for an empty name or an item
            /// without features, and an empty list when nothing matches.
            /// </summary>
            public List<CCalendarItemValue> GetItemValues(string sItemName)
            {
                if (string.IsNullOrEmpty(sItemName) || m_CalendarItemFeatures == null)
                    return null;
                var siaRes = new List<CCalendarItemValue>();
                foreach (var feature in m_CalendarItemFeatures)
                {
                    if (string.Compare(feature.m_sName, sItemName, true) == 0)
                        siaRes.Add(new CCalendarItemValue(feature.m_sValue, feature.m_saParams != null ? feature.m_saParams.ToArray() : null));
                }
                return siaRes;
            }

            /// <summary>
            /// Resolves a TZID first as a system time-zone ID. If that throws, it compares the ID
            /// with each zone's ToString (its display name) after rewriting GMT to UTC, because
            /// display names take the form "(UTC+01:00) ...". Returns null when neither step
            /// matches.
            /// </summary>
            private System.TimeZoneInfo GetTimeZoneByID(string strTZ)
            {
                System.TimeZoneInfo tzi = null;
                if (string.IsNullOrEmpty(strTZ))
                    return tzi;
                try
                {
                    tzi = System.TimeZoneInfo.FindSystemTimeZoneById(strTZ);
                    return tzi;
                }
                catch (Exception)
                {
                }
                strTZ = strTZ.Replace("GMT", "UTC");
                foreach (var tziItem in System.TimeZoneInfo.GetSystemTimeZones())
                {
                    tzi = tziItem;
                    if (string.Compare(strTZ, tzi.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        return tzi;
                }
                return null;
            }

            /// <summary>
            /// Expects a date, an optional "T" and then HHmmss with an optional trailing Z. A
            /// trailing Z means UTC converted to local time; no TZID means the time is taken as
            /// local; a TZID means the time is converted from that zone when the zone resolves and
            /// kept as written when it does not. The result is the day name plus the short date,
            /// and the long time is added only when a time part exists. Both use the current
            /// culture.
            /// </summary>
            private string GetFormattedDTString(string sRawData, string sTzID)
            {
                if (string.IsNullOrEmpty(sRawData))
                    return null;
                sRawData = sRawData.Trim(new char[] { '\r', '\n' });
                var sItems = sRawData.Split(new char[] { 'T' });
                //"19700101T000000Z"
                var sYear = sItems[0];
                // Requires exactly eight digits before any "T"; a FormatException here is not
                // caught in this class and reaches ConvertFile's caller.
                var strDate = DateTime.ParseExact(sYear, new string[] { "yyyyMMdd" }, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.None);
                var sTimeData = sItems.Count() >= 2 ? sItems[1] : "";
                bool bIsGMT = sTimeData.EndsWith("z", StringComparison.CurrentCultureIgnoreCase);
                // A time part shorter than six characters becomes midnight; for "T093000" the
                // pieces are "09", "30" and "00".
                var saTime = sTimeData.Length >= 6 ? new string[] { sTimeData.Substring(0, 2), sTimeData.Substring(2, 2), sTimeData.Substring(4, 2) } : new string[] { "0", "0", "0" };
                var tm = new DateTime();
                if (bIsGMT)
                {
                    tm = new DateTime(strDate.Year, strDate.Month, strDate.Day, Convert.ToInt32(saTime[0]), Convert.ToInt32(saTime[1]), Convert.ToInt32(saTime[2]), DateTimeKind.Utc);
                    tm = TimeZoneInfo.ConvertTime(tm, TimeZoneInfo.Utc, TimeZoneInfo.Local);
                }
                else if (string.IsNullOrEmpty(sTzID))
                {
                    tm = new DateTime(strDate.Year, strDate.Month, strDate.Day, Convert.ToInt32(saTime[0]), Convert.ToInt32(saTime[1]), Convert.ToInt32(saTime[2]), DateTimeKind.Local);
                }
                else
                {
                    // If the components are out of range, tm stays the default DateTime; if the
                    // zone conversion throws, tm keeps the unconverted wall-clock value.
                    try
                    {
                        tm = new DateTime(strDate.Year, strDate.Month, strDate.Day, Convert.ToInt32(saTime[0]), Convert.ToInt32(saTime[1]), Convert.ToInt32(saTime[2]), DateTimeKind.Unspecified);
                        var tz = GetTimeZoneByID(sTzID);
                        if (tz != null)
                            tm = TimeZoneInfo.ConvertTime(tm, tz, TimeZoneInfo.Local);
                    }
                    catch (Exception)
                    {
                    }
                }
                // A date-only value has no text after "T", so no time is appended.
                return tm.DayOfWeek.ToString() + " " + tm.ToShortDateString() + (sTimeData.Any() ? " " + tm.ToLongTimeString() : "");
            }

            /// <summary>
            /// Returns the rest of the first parameter that starts with the given prefix, ignoring
            /// case, with surrounding double quotes trimmed; "CN=\"Front Desk\"" with prefix "CN="
            /// gives Front Desk. Returns null when nothing matches.
            /// </summary>
            private string GetParamValue(string sIDSign, string[] saParams)
            {
                if (saParams == null || string.IsNullOrEmpty(sIDSign))
                    return null;
                string sParamVal = null;
                if (saParams != null)
                {
                    foreach (var sParam in saParams)
                    {
                        if (!string.IsNullOrEmpty(sParam) && sParam.StartsWith(sIDSign, StringComparison.CurrentCultureIgnoreCase))
                        {
                            sParamVal = sParam.Substring(sIDSign.Length);
                            sParamVal = sParamVal.Trim('"');
                            break;
                        }
                    }
                }
                return sParamVal;
            }

            /// <summary>
            /// Row labels for the properties that can be exported. The lookup is case-sensitive, so
            /// only these exact upper-case names produce rows. DESCRIPTION has an empty label and
            /// is rendered as a full-width row without a label cell.
            /// </summary>
            private static Dictionary<string,string>  m_eventItemsDict = new Dictionary<string, string>()
            {
                {"SUMMARY","Subject"},
                {"LOCATION","Location"},
                {"DTSTART","Start"},
                {"DTEND","End"},
                {"ORGANIZER","Organizer"},
                {"CATEGORIES","Categories"},
                {"DESCRIPTION",""},
            };
            /// <summary>
            /// Builds one HTML table row per non-empty value of the property, in file order.
            /// Returns null when the event lacks the property, and "" when every value is skipped;
            /// callers treat both as nothing to add.
            /// </summary>
            public string ExportItemToHTMLString(string sItemName)
            {
                var sExpJobRes = "";
                var sItemValuesList = GetItemValues(sItemName);
                if (sItemValuesList == null || sItemValuesList.Count < 1)
                    return null;
                foreach (var sItemVal in sItemValuesList)
                {
                    var sVal = sItemVal.m_sValue;
                    string sItemNameUp;
                    if (!string.IsNullOrEmpty(sVal) && m_eventItemsDict.TryGetValue(sItemName, out sItemNameUp))
                    {
                        switch (sItemName)
                        {
                            case "DTSTART":
                            case "DTEND":
                                // The TZID parameter picks the source zone for the conversion to
                                // local time.
                                var sTzID = GetParamValue("TZID=",sItemVal.m_saParams);
                                sVal = GetFormattedDTString(sVal, sTzID);
                                break;
                            case "ORGANIZER":
                                // Shows the CN display name instead of the raw organizer value
                                // when CN is present, and otherwise keeps the raw value.
                                var sCNval = GetParamValue("CN=",sItemVal.m_saParams);
                                if (string.IsNullOrEmpty(sCNval))
                                    break;
                                sVal = sCNval;
                                break;
                            case "DESCRIPTION":
                            case "LOCATION":
                                // Turns the escaped sequence "\n" into real newlines and then
                                // strips every remaining backslash, so "a\, b\nc" becomes "a, b"
                                // and "c" on two lines.
                                sVal = sVal.Replace("\\n","\n").Replace("\\","");
                                break;
                        }
                        // Only a non-empty label gets the trailing colon, so an unlabelled
                        // property keeps "" and takes the full-width branch below.
                        if (sItemNameUp.Any())
                            sItemNameUp += ":";
                        if (!string.IsNullOrEmpty(sVal) && sVal.Any())
                        {
                            // Strips leading and trailing semicolons, for example ";x;" becomes
                            // "x".
                            sVal = sVal.Trim(';');
                            // The value is encoded before "<br>" is inserted, so the inserted tag
                            // is not escaped. Spaces become &nbsp; so that the cells keep their
                            // spacing.
                            sVal = System.Net.WebUtility.HtmlEncode(sVal).Replace("\n", "<br>");
                            // Labelled rows split the width 20/80 between label and value;
                            // unlabelled rows use one full-width cell.
                            if (sItemNameUp.Any())
                                sExpJobRes += "<tr><td width=\"20%\"><b>" + sItemNameUp.Replace(" ", "&nbsp;") + "</b></td><td width=\"80%\">" + sVal.Replace(" ", "&nbsp;") + "</td></tr>";
                            else
                                sExpJobRes += "<tr><td width=\"100%\">" + sVal.Replace(" ", "&nbsp;") + "</td></tr>";
                        }
                    }
                }
                return sExpJobRes;
            }
        }
        #endregion

        #region CVToDo
        /// <summary>
        /// The whole raw text is parsed as features, so the leading "VTODO" line becomes a feature
        /// with no value, and any nested BEGIN or END lines become features named BEGIN or END.
        /// ExportCalendarToHTML renders only events, so these features are never shown.
        /// </summary>
        public class CVToDo : CCalendarItem
        {
            public static string m_sToDoID = "VTODO";

            public CVToDo(string sRaw, CCalendar myCalendar)
                : base(sRaw, myCalendar)
            {
            }
        }
        #endregion

        #region CVJournal
        /// <summary>
        /// Parsed the same way as CVToDo and likewise never rendered.
        /// </summary>
        public class CVJournal : CCalendarItem
        {
            public static string m_sJournalID = "VJOURNAL";

            public CVJournal(string sRaw, CCalendar myCalendar)
                : base(sRaw, myCalendar)
            {
            }
        }
        #endregion

        #region CVFreeBusy
        /// <summary>
        /// Parsed the same way as CVToDo and likewise never rendered.
        /// </summary>
        public class CVFreeBusy : CCalendarItem
        {
            public static string m_sFreeBusyID = "VFREEBUSY";

            public CVFreeBusy(string sRaw, CCalendar myCalendar)
                : base(sRaw, myCalendar)
            {
            }
        }
        #endregion
        /// <summary>
        /// Holds one property occurrence for export. The parameter array is cloned, so this object
        /// has its own array; null stays null.
        /// </summary>
        public class CCalendarItemValue
        {
            public string m_sValue;
            public string[] m_saParams;
            public CCalendarItemValue(string sValue, string[] saParams)
            {
                m_sValue = sValue;
                m_saParams = saParams?.Clone() as string[];
            }
        }
        #region CCalendar
        /// <summary>
        /// One VCALENDAR body, with its components kept in the order they appear.
        /// </summary>
        public class CCalendar
        {
            public List<CCalendarItem> m_iCallendarItems;

            /// <summary>
            /// Rebuilds the text from nStartPos to the end by putting back the delimiter that Split
            /// removed. For ["VEVENT...","VALARM..."] from index 0 the result is
            /// "BEGIN:VEVENT...BEGIN:VALARM...". A start index past the end gives "".
            /// </summary>
            private string CombineStringArrayItems(string[] sa, int nStartPos, string sBegin)
            {
                //combine values from nStartPos to end of array
                if (sa.IsNullOrEmpty())
                    return null;
                if (nStartPos < 0)
                    return null;
                string sVal = "";
                for (var i = nStartPos; i <= sa.Count() - 1; i++)
                {
                    sVal += sBegin + sa[i];
                }
                return sVal;
            }

            /// <summary>
            /// Needed because nested components were split off into later segments. Rejoining from
            /// the current segment and cutting at the first matching END marker recovers the whole
            /// component, nested parts included.
            /// </summary>
            private string GetRawData(string[] saCalendarItems, int nPos, string sItemSectionID)
            {
                if (saCalendarItems == null || !saCalendarItems.Any())
                    return null;
                string sValue = CombineStringArrayItems(saCalendarItems, nPos, CCalendarItem.m_sBegin);
                // Drops "BEGIN:" and the ID, which is why every caller puts the ID back in front
                // of the result.
                sValue = sValue.Substring(CCalendarItem.m_sBegin.Length + sItemSectionID.Length);
                int nPos1 = sValue.IndexOf(CCalendarItem.m_sEnd + sItemSectionID);
                // Without a matching END marker the result is null, and the caller's concatenation
                // then leaves just the ID. For an event or time zone this gives an item with no
                // features.
                if (nPos1 > 0)
                    return sValue.Substring(0, nPos1);
                return null;
            }

            /// <summary>
            /// Classifies each "BEGIN:" segment by its leading ID. Segments for nested components
            /// such as VALARM, STANDARD or DAYLIGHT match no branch and are skipped here, because
            /// they are already included in their parent's raw text. Empty input leaves an empty
            /// list.
            /// </summary>
            public CCalendar(string siCalendar)
            {
                m_iCallendarItems = new List<CCalendarItem>();

                if (string.IsNullOrEmpty(siCalendar))
                    return;
                var sItems = siCalendar.Split(new string[] { CCalendarItem.m_sBegin }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i <= sItems.Count() - 1; i++)
                {
                    var sItem = sItems[i];
                    var siItem = sItem.Trim(new char[] { '\r', '\n' });
                    if (siItem.StartsWith(CVersion.m_sVersionID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //VERSION version prop
                        CVersion itemVersion = new CVersion(siItem, this);
                        m_iCallendarItems.Add(itemVersion);
                    }
                    else if (siItem.StartsWith(CVTimeZone.m_sTimeZoneID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The ID is put back because CVTimeZone and CVEvent look for the segment
                        // that starts with their ID, and the other item types parse the text from
                        // that leading ID line.
                        string sTimeZonelRaw = CVTimeZone.m_sTimeZoneID + GetRawData(sItems, i, CVTimeZone.m_sTimeZoneID);
                        CVTimeZone itemTimeZone = new CVTimeZone(sTimeZonelRaw, this);
                        m_iCallendarItems.Add(itemTimeZone);
                    }
                    else if (siItem.StartsWith(CVEvent.m_sEventID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        string sEventlRaw = CVEvent.m_sEventID + GetRawData(sItems, i, CVEvent.m_sEventID);
                        CVEvent itemEvent = new CVEvent(sEventlRaw, this);
                        m_iCallendarItems.Add(itemEvent);
                    }
                    else if (siItem.StartsWith(CVToDo.m_sToDoID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        string sToDolRaw = CVToDo.m_sToDoID + GetRawData(sItems, i, CVToDo.m_sToDoID);
                        CVToDo itemToDo = new CVToDo(sToDolRaw, this);
                        m_iCallendarItems.Add(itemToDo);
                    }
                    else if (siItem.StartsWith(CVJournal.m_sJournalID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        string sJournalRaw = CVJournal.m_sJournalID + GetRawData(sItems, i, CVJournal.m_sJournalID);
                        CVJournal itemJournal = new CVJournal(sJournalRaw, this);
                        m_iCallendarItems.Add(itemJournal);
                    }
                    else if (siItem.StartsWith(CVFreeBusy.m_sFreeBusyID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        string sFreeBusylRaw = CVFreeBusy.m_sFreeBusyID + GetRawData(sItems, i, CVFreeBusy.m_sFreeBusyID);
                        CVFreeBusy itemFreeBusy = new CVFreeBusy(sFreeBusylRaw, this);
                        m_iCallendarItems.Add(itemFreeBusy);
                    }
                }
            }
        }
        #endregion
    #endregion

        /// <summary>
        /// Returns null for an empty path, a missing file or an empty file. Otherwise returns one
        /// CCalendar per "BEGIN:VCALENDAR" segment that contains "END:VCALENDAR", which may be
        /// none.
        /// </summary>
        public List<CCalendar> LoadICS(string sFilePath)
        {
            if (sFilePath.IsNullOrEmpty() || !File.Exists(sFilePath))
                return null;
            var siData = File.ReadAllText(sFilePath);
            if (siData.IsNullOrEmpty())
                return null;
            var sItem = "BEGIN:VCALENDAR";
            var sItemEnd = "END:VCALENDAR";
            var sItems = siData.Split(new string[] { sItem }, StringSplitOptions.RemoveEmptyEntries);
            var sCalendars = new List<CCalendar>();
            foreach (var sItemItem in sItems)
            {
                // The last END marker in the segment bounds the calendar, so text before the first
                // BEGIN, or a segment without an END, is skipped.
                var nItemEndingIndex = sItemItem.LastIndexOf(sItemEnd);
                if (nItemEndingIndex > 0)
                    sCalendars.Add(new CCalendar(sItemItem.Substring(0, nItemEndingIndex)));
            }
            return sCalendars;
        }

        /// <summary>
        /// Produces one HTML table per event with at least one row, each followed by "&lt;br&gt;",
        /// with rows in saVarNames order. Items that are not exactly CVEvent are ignored. Returns
        /// null when no event yields a row.
        /// </summary>
        private string ExportCalendarToHTML(string[] saVarNames, CCalendar vCalendar)
        {
            if (saVarNames == null || vCalendar == null || vCalendar.m_iCallendarItems == null)
                return null;
            string sTable = null;
            foreach (var calItem in vCalendar.m_iCallendarItems)
            {
                if (calItem.GetType() == typeof(CVEvent))
                {
                    var eventItem = (CVEvent)calItem;
                    var sFormatedInfos = new List<string>();
                    foreach (var sItemName in saVarNames)
                    {
                        var sFormatedInfo = eventItem.ExportItemToHTMLString(sItemName);
                        if (!string.IsNullOrEmpty(sFormatedInfo))
                            sFormatedInfos.Add(sFormatedInfo);
                    }
                    if (sFormatedInfos.Any())
                    {
                        // sTable starts as null; C# string concatenation treats null as empty, so
                        // the first table simply starts the text.
                        sTable += @"<table width=100% style='font-family:""Segoe UI""'>";
                        foreach (var sInfo in sFormatedInfos)
                        {
                            sTable += sInfo;
                        }
                        sTable += @"</table><br>";
                    }
                }
            }
            return sTable;
        }

        /// <summary>
        /// Lays out an A4 portrait page with margins in points. Each calendar gets a borderless
        /// single-cell table holding the summary fields first and, after a break, the descriptions.
        /// The counter adds a page break after every calendar except the last: with 3 calendars,
        /// the breaks come when the counter reaches 2 and 3, and none at 4.
        /// </summary>
        public Document GenerateDOC(List<CCalendar> vCalendars)
        {
            Document oDoc = new Document();
            DocumentBuilder oDocBuilder = new DocumentBuilder(oDoc);
            PageSetup ps = oDocBuilder.PageSetup;

            ps.Orientation = Orientation.Portrait;
            ps.PaperSize = PaperSize.A4;
            ps.LeftMargin = 30;
            ps.TopMargin = 50;
            ps.RightMargin = 30;
            ps.BottomMargin = 30;

            // Hides the borders of the wrapper tables, so only the inserted HTML tables show.
            oDocBuilder.RowFormat.Borders.LineStyle = LineStyle.None;

            int nCounter = 1;
            foreach (var vCal in vCalendars)
            {
                oDocBuilder.StartTable();
                // All event tables of one calendar go into this single cell.
                oDocBuilder.InsertCell();
                var sInfo = ExportCalendarToHTML(new string[] {"SUMMARY","LOCATION","DTSTART",
                                                               "DTEND","CATEGORIES","ORGANIZER"},vCal);
                if (!string.IsNullOrEmpty(sInfo))
                    oDocBuilder.InsertHtml(sInfo);
                sInfo = ExportCalendarToHTML(new string[] { "DESCRIPTION" }, vCal);
                if (!string.IsNullOrEmpty(sInfo))
                    oDocBuilder.InsertHtml("<br>" + sInfo);
                //----
                oDocBuilder.EndRow();
                oDocBuilder.EndTable();
                nCounter++;
                if (nCounter <= vCalendars.Count)
                    oDocBuilder.InsertBreak(BreakType.PageBreak);
            }

            return oDoc;
        }

        /// <summary>
        /// Builds the document before checking the target format, and saves only when the save
        /// settings are exactly the PDF type; any other type returns eNotSupportDstFileFormat.
        /// </summary>
        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            //---license
            SetLicense();
            //---exec
            RC iRv = RC.eOK;

            //load entire file
            var vCalendars = LoadICS(dataExchange.sFile);
            // A missing or empty file, or one without a complete VCALENDAR, is reported as
            // eAccessingFileError.
            if (vCalendars == null || vCalendars.Count < 1)
                return RC.eAccessingFileError;
            var docGenerated = GenerateDOC(vCalendars);

            string curFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (curFileExt == null)
                return RC.eNotSupportDstFileFormat;

            if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
            {
                ITaskProc.CPDFSaveSettings saveSettings = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
                var generatePathInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, curFileExt,
                    0, saveSettings.sOutFolder, 0, "", "");
                string curSaveFile = null;

                var saveOptions = (Aspose.Words.Saving.PdfSaveOptions)Aspose.Words.Saving.SaveOptions.CreateSaveOptions(Aspose.Words.SaveFormat.Pdf);
                // PDF/A requests are saved as PDF/A-1b, and everything else as PDF 1.5.
                saveOptions.Compliance = Utils.FileFormat.PDF.IsPDFA(saveSettings.pdfFormat)
                   ? Aspose.Words.Saving.PdfCompliance.PdfA1b
                   : Aspose.Words.Saving.PdfCompliance.Pdf15;
                saveOptions.PreserveFormFields = true;
                // Sets only the user password; the owner password is passed as null.
                if (!string.IsNullOrEmpty(saveSettings.sDstPassword))
                    saveOptions.EncryptionDetails = new Aspose.Words.Saving.PdfEncryptionDetails(saveSettings.sDstPassword, null);
                saveOptions.PageSet = Aspose.Words.Saving.PageSet.All;
                saveOptions.UseHighQualityRendering = true;
                saveOptions.UseAntiAliasing = true;

                // When no output path can be produced, an entry with length 0 is still added to
                // the output list.
                if (Common.GenerateFilePath(generatePathInfo, m_logFilepath, dataExchange.mw, ref curSaveFile))
                {
                    docGenerated.Save(curSaveFile, saveOptions);
                    // The file length is read after saving, so the entry records the size written
                    // to disk.
                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(curSaveFile, FileTools.GetFileLength(curSaveFile), default(System.DateTime),dataExchange.mw.Clone()));
                }
                else
                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(curSaveFile, 0, default(System.DateTime), dataExchange.mw.Clone()));
            }
            else
                iRv = RC.eNotSupportDstFileFormat;

            return iRv;
        }

        /// <summary>
        /// For ConvertFile, declares Ics as the only source type and Pdf as the only target; every
        /// other procedure gets eNotSupported.
        /// </summary>
        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
        	//----switch by procedure type
            if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
            {
                dataExchange.srcFilesList = new List<ITaskProc.EFileType>(){ITaskProc.EFileType.Ics};
                dataExchange.dstFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pdf};
                return Utils.RC.eOK;
            }
            return Utils.RC.eNotSupported;
        }
    }
}
