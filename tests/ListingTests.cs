/*
 * Checks RSList's two list paths on a seeded database. genList merges filtered physicians into an
 * RTF template and stores the document in TemporaryRTF. Execute fills an HTML template for links
 * passed in otherData and returns their order through an out parameter. The constructor defines
 * report variables, a DRNAME-to-DR_SPEC relation and four physicians, two with a specialty, and
 * both tests share this data. Variable, Sql, NameFilter, RunFilter, ss and db come from
 * DatabaseTests.
 */
using System.Data;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    public class ListingTests : DatabaseTests
    {
        public ListingTests()
        {
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            Variable("DR_TITLE", "DRNAME", "drname.drtitle");
            Variable("DR_SPEC", "DR_SPEC", "dr_spec.spec");
            // NAME_LEN is a numeric variable holding each last name's length, so the template's
            // third column can be subtotalled: 3, 4, 3 and 3 for D1 to D4.
            Sql("insert into rs_field (full_name, dbf_name, command, f_name, rec_type) values ('NAME_LEN', 'DRNAME', 'len(drname.dr_lname)', 'len(drname.dr_lname)', 'N')");
            // Relates DRNAME to DR_SPEC on dr_id; D3 and D4 have no dr_spec row and so get empty
            // specialty cells.
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'DR_SPEC', 'DR_SPEC', 'dr_id', 'dr_id', 1)");
            Sql("insert into rs_area (dbf_name, descript) values ('DRNAME', 'Physicians')");
            foreach (string dr in new[] { "D1:Lee:MD", "D2:Abel:DO", "D3:Ray:MD", "D4:Kim:MD" })
            {
                // Each entry is id, last name and title separated by colons.
                string[] f = dr.Split(':');
                Sql("insert into drname (dr_id, dr_lname, drtitle) values ('" + f[0] + "', '" + f[1] + "', '" + f[2] + "')");
            }
            Sql("insert into dr_spec (dr_id, spec) values ('D1', 'Cardiology')");
            Sql("insert into dr_spec (dr_id, spec) values ('D2', 'Surgery')");
        }

        [Fact]
        public void GenList_PrintsTheFilteredRecordsGroupedSortedAndSubtotalledAndRecordsTheSending()
        {
            // The '#' operator excludes last name RAY, which leaves three physicians for the grand
            // total.
            int filter = NameFilter("Not Ray", "#", "ray");
            int template = ss.Insert_Record("insert into template_list (title, code) values ('Staff', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd Physicians\\par \\trowd \\cellx3000\\cellx6000\\cellx9000\\pard\\intbl #DR_LNAME#\\cell #DR_SPEC#\\cell #NAME_LEN:++#\\cell \\row }\\pard End\\par }')");
            // The expected document groups by the DR_TITLE set in C37 and sorts by the DR_LNAME
            // set in C40 within each group; recordme 'T' is what the ticlet checks below rely on.
            int list = ss.Insert_Record("insert into rs_list (full_name, l_template, C37, C40, recordme, p_subtots) values ('Staff list', " + template + ", 'DR_TITLE', 'DR_LNAME', 'T', 1)");
            // The filter is run before genList, which receives its link as the last argument.
            RunFilter(filter);

            // genList answers "link:flag", where the link is the TemporaryRTF row.
            string[] result = new RSList().genList(Database.Server, db, list.ToString(), "AB", "", "", filter).Split(':');

            Assert.Equal("True", result[1]);
            string rtf = ss.SimpleSelect("select code from TemporaryRTF where link = " + result[0]).Rows[0][0].ToString();
            // Traced: DO holds D2 alone, so its subtotal is 4; MD holds D4 then D1, giving 3 + 3 =
            // 6; the text after the table row survives as End.
            Assert.Matches(@"^\{\\rtf1.*Physicians.*DO .*Abel\\cell Surgery\\cell 4\\cell .*\\b 4\\cell .*DO: 1 Records.*MD .*Kim\\cell \\cell 3\\cell .*Lee\\cell Cardiology\\cell 3\\cell .*\\b 6\\cell .*MD: 2 Records.*Grand Total:  3 Records.*End\\par \}$", rtf);
            Assert.DoesNotContain("Ray", rtf);
            // One ticlet row is written per listed physician, carrying the list's full_name and
            // area LIST.
            DataTable sent = ss.SimpleSelect("select dr_id, letter, computer, area from ticlet order by dr_id");
            Assert.Equal(3, sent.Rows.Count);
            Assert.Equal("D1", sent.Rows[0]["dr_id"]);
            Assert.Equal("Staff list", sent.Rows[0]["letter"]);
            Assert.Equal("LIST", sent.Rows[0]["area"]);
        }

        [Fact]
        public void Execute_ListsTheGivenLinksAsHtmlAndGivesThemBackInOrder()
        {
            int template = ss.Insert_Record("insert into template_list (title, code) values ('Web', '<html><body>Top<!--Start Listing--><table><!--Start Header--><tr><th>Name</th></tr><!--End Header--><tr><td>#DR_LNAME#</td><td>#DR_SPEC#</td></tr><!--End Listing-->Bottom</body></html>')");
            int list = ss.Insert_Record("insert into rs_list (full_name, l_template, C40) values ('Web list', " + template + ", 'DR_LNAME')");
            string ordered;

            // filtType 15 with SqlIn in otherData passes links 1, 2 and 4 directly; DrivingTable
            // names the master table.
            string html = new RSList().Execute(Database.Server, db, 0, 15, "QRS_LIST", list, "", "", "", "", "^html_format~REAL^DrivingTable~DRNAME^SqlIn~'1','2','4'", 0, "", "", out ordered);

            // The listing section is wrapped in a container table, the header appears once, and
            // the marker comments are removed.
            Assert.Equal("Top<table id='container' class='container'><tr><td><table><tr><th>Name</th></tr><tr><td>Abel</td><td>Surgery</td></tr><tr><td>Kim</td><td></td></tr><tr><td>Lee</td><td>Cardiology</td></tr></table></td></tr></table>Bottom", html);
            // The links come back quoted, each followed by a comma, in last-name order: 2, 4, 1.
            Assert.Equal("'2','4','1',", ordered);
            // The audit row stores RS_LIST although QRS_LIST was requested.
            Assert.Equal("RS_LIST", ss.SimpleSelect("select report_type from reporter_audit where report_link = " + list).Rows[0][0]);
        }
    }
}
