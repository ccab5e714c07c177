/*
 * Seeds the report-engine tables for a physicians area: variables, a POSTMASTER field, a
 * DRNAME-to-EDUCATE relation on dr_id, schools and education rows. It then builds and runs a name
 * filter before each test. Each test stores an RTF template and an rs_let letter, calls genLetV
 * with the filter, and reads the colon-separated result. The first field of that result is the
 * TemporaryRTF key. The tests then inspect the generated RTF, the ticlet rows, or the error text.
 */
using System.Data;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    // Verification letters: RSList.genLetV, one letter a record of the verification set, as the engine's callers make it.
    public class VerificationLetterTests : DatabaseTests
    {
        /// <summary>
        /// Key of the filter built and run in the constructor, passed to every genLetV call.
        /// </summary>
        private readonly int filter;

        public VerificationLetterTests()
        {
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            Variable("EDU_CD", "EDUCATE", "educate.cd");
            // POSTMASTER gets an empty command. The first test expects it to print each letter's
            // reference number.
            Sql("insert into rs_field (full_name, dbf_name, command, f_name, rec_type) values ('POSTMASTER', 'DRNAME', '''''', '''''', 'C')");
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'EDUCATE', 'EDUCATE', 'dr_id', 'dr_id', 1)");
            Sql("insert into rs_area (dbf_name, descript) values ('DRNAME', 'Physicians')");
            Sql("insert into drname (dr_id, dr_lname) values ('D1', 'Lee')");
            Sql("insert into drname (dr_id, dr_lname) values ('D2', 'Abel')");
            Sql("insert into educ_arr (cd, txt) values ('MED', 'Medical school')");
            Sql("insert into school (cd, txt, addr, city, state, zip) values ('HARV', 'Harvard', '1 Yard', 'Boston', 'MA', '02138')");
            Sql("insert into school (cd, txt, addr, city, state, zip) values ('YALE', 'Yale', '2 Elm', 'New Haven', 'CT', '06510')");
            // D1 has two education records and D2 one, but the filter excludes D2.
            Sql("insert into educate (dr_id, cd, sch_type, fac_cd) values ('D1', 'HARV', 'MED', 'NORTH')");
            Sql("insert into educate (dr_id, cd, sch_type, fac_cd) values ('D1', 'YALE', 'MED', 'NORTH')");
            Sql("insert into educate (dr_id, cd, sch_type, fac_cd) values ('D2', 'YALE', 'MED', 'NORTH')");
            // The filter keeps only last name Lee, so only D1's records reach the letters.
            filter = NameFilter("Lee", "=", "lee");
            RunFilter(filter);
        }

        [Fact]
        public void GenLetV_WritesALetterForEachEducationRecordWithItsReferenceNumber()
        {
            int template = ss.Insert_Record("insert into templates (title, type, code) values ('Education', 'RTF', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd\\linex0\\endnhere {Please verify the degree of Dr. #DR_LNAME# at #EDU_CD#. Ref. #POSTMASTER#\\par }}')");
            // recordme 'T' makes each letter recorded in ticlet. The test expects nothing in
            // verletters or vstatus.
            int letter = ss.Insert_Record("insert into rs_let (full_name, shortname, l_template, verletter, ident, recordme) values ('Education check', 'EDU', " + template + ", 3, 'EDU', 'T')");

            // The last argument "MED" equals the sch_type of the seeded education rows. ":0:True:"
            // in the result marks a successful run.
            string result = new RSList().genLetV(Database.Server, db, letter.ToString(), "AB", "", "NORTH", filter, false, false, "MED");

            Assert.Contains(":0:True:", result);
            string rtf = ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[0]).Rows[0][0].ToString();
            // One RTF holds one letter per education record. EDU_CD resolves to the school code,
            // and POSTMASTER is numbered 1 and 2 in order.
            Assert.Matches(@"^\{\\rtf1.*\\endnhere ?\{Please verify the degree of Dr\. Lee at HARV\. Ref\. 1\\par.*Please verify the degree of Dr\. Lee at YALE\. Ref\. 2\\par", rtf);
            // Each letter is logged with its school code in file_cd and its reference number in
            // letrefno.
            DataTable sent = ss.SimpleSelect("select file_cd, letrefno, area, file_dbf from ticlet order by letrefno");
            Assert.Equal(2, sent.Rows.Count);
            Assert.Equal("HARV", sent.Rows[0]["file_cd"]);
            Assert.Equal(2, sent.Rows[1]["letrefno"]);
            Assert.Empty(ss.SimpleSelect("select link from verletters").Rows);
            Assert.Empty(ss.SimpleSelect("select link from vstatus").Rows);
        }

        [Fact]
        public void GenLetV_OfASetTableThatDoesNotExist_GivesTheEngineError()
        {
            int template = ss.Insert_Record("insert into templates (title, type, code) values ('Other', 'RTF', '{\\rtf1\\ansi\\sectd\\linex0\\endnhere {Dr. #DR_LNAME#\\par }}')");
            int letter = ss.Insert_Record("insert into rs_let (full_name, shortname, l_template, ident, recordme) values ('Other check', 'OTH', " + template + ", 'OTH', 'T')");
            // rs_let2 ties the letter ident to a table, NOSUCH, that does not exist.
            Sql("insert into rs_let2 (ident, letter, dbf_name, type) values ('OTH', 'Other check', 'NOSUCH', 'MED')");

            string result = new RSList().genLetV(Database.Server, db, letter.ToString(), "AB", "", "NORTH", filter, false, false, "");

            // The engine reports the failure in the returned string, with "False" in the third
            // field, rather than throwing.
            Assert.StartsWith("0:0:False:A Verification Letter ERROR has occurred. \r\nError processing RTF: Error", result);
        }
    }
}
