/*
 * Drives three RSList.Execute branches, each chosen by report type and otherData, and checks the
 * text each returns. RS_LETSET merges a letter template for every class slot listed in a named
 * table, returns Success with a TemporaryRTF link, and flags the slots as sent. RS_GEN with type
 * OFORMS fills the #%~name~%# fields of a buffer from one record. MENAME lays a month's meetings
 * into the day cells of a calendar buffer. Each test also checks the error text for an empty or
 * unknown input.
 */
using System.Data;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    // The other reports of RSList.Execute (ReportCall's report call): letter sets, online forms and calendars.
    public class ReportBranchTests : DatabaseTests
    {
        /// <summary>
        /// Fixes the trailing arguments as two empty strings and 0.
        /// </summary>
        private string Execute(int nFilter, int filtType, string reportType, int nReport, string header, string buffer, string otherData)
        {
            return new RSList().Execute(Database.Server, db, nFilter, filtType, reportType, nReport, header, buffer, "", "", otherData, 0);
        }

        [Fact]
        public void LetterSet_WritesTheLetterOfEachSlotOfTheClassAndMarksItSent()
        {
            Variable("PAT_LNAME", "PATIENT", "patient.last_name");
            // Links slots to patients through l_sf_pop, so #PAT_LNAME# resolves for each slot.
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('RF_SSLOT', 'PATIENT', 'PATIENT', 'l_sf_pop', 'link', 1)");
            int template = ss.Insert_Record("insert into templates (title, type, code) values ('Reminder', 'RTF', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd Dear #PAT_LNAME#, your class starts soon.\\par }')");
            int letter = ss.Insert_Record("insert into rs_let (full_name, shortname, l_template) values ('Class reminder', 'REMIND', " + template + ")");
            int cpr = ss.Insert_Record("insert into rf_class (classtitle) values ('CPR')");
            // The section carries the letter its slots receive.
            int section = ss.Insert_Record("insert into rf_sectn (l_rf_class, sec_title, l_sf_let) values (" + cpr + ", 'Evening', " + letter + ")");
            Sql("create table letset_slots (link int)");
            Sql("create table letset_one (link int)");
            foreach (string name in new[] { "Lee", "Ray" })
            {
                int patient = ss.Insert_Record("insert into patient (first_name, last_name) values ('Ann', '" + name + "')");
                // Each patient gets a slot in the section, and the slot's link goes into
                // letset_slots, the table that otherData names.
                Sql("insert into letset_slots (link) values (" + ss.Insert_Record("insert into rf_sslot (l_rf_sectn, l_sf_pop) values (" + section + ", " + patient + ")") + ")");
            }
            int filter = ss.Insert_Record("insert into rs_real (descript, masterdbf, table_name) values ('One slot', 'RF_SSLOT', 'letset_one')");

            // otherData is a list of ^key~value pairs; record~true is what the lettersent check
            // expects.
            string result = Execute(filter, 4, "RS_LETSET", 0, "", "", "^type~RM^table_name~letset_slots^filterTable~letset_one^record~true^initials~AB");

            // The middle field is the TemporaryRTF link, and 0 ends the answer.
            Assert.Matches("^Success:[0-9]+:0$", result);
            string rtf = ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[1]).Rows[0][0].ToString();
            // Both letters are in one document, separated by a page break.
            Assert.Matches(@"^\{\\rtf1.*Dear Lee, your class starts soon\.\\par.*\\page.*Dear Ray, your class starts soon\.\\par.*\}\}$", rtf);
            Assert.Equal(2, ss.SimpleSelect("select count(*) from rf_sslot where lettersent = 1").Rows[0][0]);

            Sql("delete from letset_slots");
            // An emptied slot table yields a message instead of a link.
            Assert.Equal("There are no letters to generate", Execute(filter, 4, "RS_LETSET", 0, "", "", "^type~RM^table_name~letset_slots^filterTable~letset_one"));
        }

        [Fact]
        public void OnlineForm_MergesTheVariablesOfOneRecord()
        {
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            Variable("DR_TITLE", "DRNAME", "drname.drtitle");
            Sql("insert into drname (dr_id, dr_lname, drtitle) values ('D1', 'Abel', 'md')");
            int lee = ss.Insert_Record("insert into drname (dr_id, dr_lname, drtitle) values ('D2', 'Lee', 'do')");

            // filtType 15 merges the single DRNAME record whose link is given as nFilter; here :UU
            // turns 'do' into 'DO'.
            string form = Execute(lee, 15, "RS_GEN", 0, "", "<p>#%~DR_LNAME~%#, #%~DR_TITLE:UU~%#</p>", "^type~OFORMS^DrivingTable~DRNAME");

            Assert.Equal("<p>Lee, DO</p>", form);
            // No rs_real row has link 999.
            Assert.StartsWith("Error: Unable to find the Filter Record you Specified, Link: 999", Execute(999, 4, "RS_GEN", 0, "", "<p>#%~DR_LNAME~%#</p>", "^type~OFORMS"));
        }

        [Fact]
        public void Calendar_PutsTheMeetingsOfTheMonthIntoTheirDays()
        {
            Variable("MTG_DR", "DRMEET", "drmeet.dr_name");
            int meeting = ss.Insert_Record("insert into mename (me_date) values ('12/01/2026')");
            Sql("insert into drmeet (l_mename, dr_id, dr_name, dte) values (" + meeting + ", 'D2', 'Dr. Abel', '12/17/2026')");
            Sql("insert into drmeet (l_mename, dr_id, dr_name, dte) values (" + meeting + ", 'D1', 'Dr. Lee', '12/03/2026')");
            string days = "|";
            // 37 cells cover a month that starts in the last column of a week: 6 blanks plus 31
            // days.
            for (int day = 1; day <= 37; day++) days += "#DD" + day + "#|";
            // The part between ~EOP~ and ~EOV~ names the variable printed under each meeting's day
            // and is left out of the output.
            string header = "~EOP~#MTG_DR#~EOV~{\\rtf1\\ansi #TITLE# \\par #DAYLIST##CAL_DATE#\\par ";

            // The header argument carries start date, end date and title separated by #.
            string calendar = Execute(0, 10, "MENAME", 0, "12/01/2026#12/31/2026#Staff meetings#x#1#" + header, days, "");

            // December 1, 2026 is a Tuesday, so the first two cells are blank and day 1 falls in
            // the third; the D1 meeting follows day 3's number.
            Assert.StartsWith("{\\rtf1\\ansi Staff meetings \\par  December 2026\\par |||1\\par  |2\\par  |3\\par  \\par Dr. Lee|4\\par  |", calendar);
            Assert.Contains("|16\\par  |17\\par  \\par Dr. Abel|18\\par  |", calendar);
            // Day 31 lands in cell 33, so four blank cells follow.
            Assert.EndsWith("|31\\par  |||||", calendar);
            // January 2027 has no meetings.
            Assert.StartsWith("Error: Unable to get report data.", Execute(0, 10, "MENAME", 0, "01/01/2027#01/31/2027#Staff meetings#x#1#" + header, days, ""));
        }
    }
}
