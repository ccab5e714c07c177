/*
 * Runs RSFilt on the four physicians seeded by the constructor, three of whom share one last name.
 * D1 and D2 have specialties, and their staff status is at NORTH and SOUTH respectively. Execute
 * returns "count:clause:table" and, depending on the rights level, either stores the results in a
 * table recorded on rs_real or writes them to an XML file. The Filter helper pairs the name
 * condition with a DR_SPEC condition joined by a chosen operator. GetApplyFilter and MakeFilter
 * are checked on single clauses.
 */
using System;
using System.Data;
using System.IO;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    public class RecordFilterTests : DatabaseTests
    {
        public RecordFilterTests()
        {
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            Variable("DR_SPEC", "DR_SPEC", "dr_spec.spec");
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'DR_SPEC', 'DR_SPEC', 'dr_id', 'dr_id', 1)");
            foreach (string dr in new[] { "D1:Lee", "D2:Lee", "D3:Ray", "D4:Lee" })
                Sql("insert into drname (dr_id, dr_lname) values ('" + dr.Split(':')[0] + "', '" + dr.Split(':')[1] + "')");
            Sql("insert into dr_spec (dr_id, spec) values ('D1', 'Cardiology')");
            Sql("insert into dr_spec (dr_id, spec) values ('D2', 'Surgery')");
            Sql("insert into stfstatu (dr_id, fac_cd, active123) values ('D1', 'NORTH', '1')");
            Sql("insert into stfstatu (dr_id, fac_cd, active123) values ('D2', 'SOUTH', '1')");
        }

        /// <summary>
        /// rs_field link 2 is the DR_SPEC variable, the second one the constructor defines; the
        /// condition is spec = Cardiology, joined to the name row by specOperator.
        /// </summary>
        private int Filter(string specOperator)
        {
            int filter = NameFilter("Lees", "=", "lee");
            Sql("insert into rs_filt (l_rs_real, l_rs_field, full_name, ord, operator, dbf_name, operator2, filt_value) values (" + filter + ", 2, 'DR_SPEC', 2, '" + specOperator + "', 'DR_SPEC', '=', 'Cardiology')");
            return filter;
        }

        [Fact]
        public void Execute_MakesTheFilteredTableAndRecordsTheRun()
        {
            // This is the third variable, so its rs_field link is 3.
            Variable("DR_ID", "DRNAME", "drname.dr_id");
            int filter = NameFilter("Lees D1 to D2", "=", "lee");
            // BW takes filt_value and filt_value2 as bounds, uppercased in the clause; 'A' joins
            // this row to the name condition with AND.
            Sql("insert into rs_filt (l_rs_real, l_rs_field, full_name, ord, operator, dbf_name, operator2, filt_value, filt_value2) values (" + filter + ", 3, 'DR_ID', 2, 'A', 'DRNAME', 'BW', 'd1', 'd2')");
            // The connection string carries FAC_CD and L_SYSLOGIN after the database name, both
            // empty here.
            string[] result = new RSFilt().Execute(Database.Server, db + ":FAC_CD=L_SYSLOGIN=", filter, RSFilt.UserRight.Log).Split(':');

            // Only D1 and D2 are Lees between D1 and D2, giving links 1 and 2.
            Assert.Equal("2", result[0]);
            Assert.Contains("DRNAME.dr_lname = 'LEE' AND DRNAME.dr_id between 'D1' and 'D2'", result[1]);
            Assert.Equal("1,2,", Database.Links(ss, "select link from " + result[2] + " order by link"));
            DataRow run = ss.SimpleSelect("select table_name, runamount, last_run from rs_real where link = " + filter).Rows[0];
            Assert.Equal(result[2], run["table_name"]);
            // runamount holds the count of the latest run.
            Assert.Equal(2, run["runamount"]);
            Assert.IsType<DateTime>(run["last_run"]);
        }

        [Fact]
        public void Execute_OrNoneAddsTheRecordsWithoutRelatedRows()
        {
            // OR NONE keeps D3, which is not a Lee but has no dr_spec row, so all four links come
            // back.
            string[] result = new RSFilt().Execute(Database.Server, db + ":FAC_CD=L_SYSLOGIN=", Filter("OR NONE"), 4).Split(':');
            Assert.Equal("4", result[0]);
            Assert.Equal("1,2,3,4,", Database.Links(ss, "select link from " + result[2] + " order by link"));
        }

        [Fact]
        public void Execute_KeepsToTheFacilityAskedFor()
        {
            int user = ss.Insert_Record("insert into syslogin (initials) values ('AB')");
            Sql("insert into facaccess (l_syslogin, fac_cd, active123) values (" + user + ", 'SOUTH', '1')");
            int filter = NameFilter("Lees", "=", "lee");

            // The facility code runs straight into L_SYSLOGIN; with SOUTH requested, only D2,
            // whose staff status is at SOUTH, remains.
            string[] result = new RSFilt().Execute(Database.Server, db + ":FAC_CD=SOUTHL_SYSLOGIN=" + user, filter, 4).Split(':');

            Assert.Equal("1", result[0]);
            Assert.Equal("2,", Database.Links(ss, "select link from " + result[2]));
            // The facility of the run is stored on the filter.
            Assert.Equal("SOUTH", ss.SimpleSelect("select fac_cd from rs_real where link = " + filter).Rows[0][0]);
        }

        [Fact]
        public void Execute_BelowLogSavesTheRowsToAFile()
        {
            // With 'A', only D1 is both a Lee and in Cardiology; at rights level 1 the third field
            // is an XML file path rather than a table name.
            string[] result = new RSFilt().Execute(Database.Server, db + ":FAC_CD=L_SYSLOGIN=", Filter("A"), 1).Split(':');
            Assert.Equal("1", result[0]);
            DataSet saved = new DataSet();
            saved.ReadXml(result[2]);
            Assert.Equal("1", saved.Tables[0].Rows[0][0].ToString());
            // The file is left behind for the caller, so the test removes it.
            File.Delete(result[2]);
        }

        [Fact]
        public void GetApplyFilter_GivesTheClauseOfOneTable()
        {
            int filter = Filter("R");
            // Only the clause on the given table comes back, uppercased and parenthesised; no
            // condition is on PATIENT, hence the empty string.
            Assert.Equal("(DR_SPEC.spec = 'CARDIOLOGY')", new RSFilt().GetApplyFilter(Database.Server, db, filter, "DR_SPEC"));
            Assert.Equal("", new RSFilt().GetApplyFilter(Database.Server, db, filter, "PATIENT"));
        }

        [Fact]
        public void MakeFilter_BuildsTheClauseOfEachOperatorAndType()
        {
            PublicVars pv = new PublicVars();
            pv.setConnect(Database.Server, db);
            // '#' becomes <>, the value is uppercased with its quote doubled, and the field's
            // table prefix takes the case of the dbf name.
            Assert.Equal("DRNAME.dr_lname <> 'O''HARA'", RSFilt.MakeFilter("DR_LNAME", "drname.dr_lname", "C", "#", "o'hara", "", false, "DRNAME", "", pv));
            Assert.Equal("DRNAME.dr_lname between 'A' and 'L'", RSFilt.MakeFilter("DR_LNAME", "drname.dr_lname", "C", "BW", "a", "l", false, "DRNAME", "", pv));
            Assert.Equal("DRNAME.dr_lname in  ('LEE','RAY')", RSFilt.MakeFilter("DR_LNAME", "drname.dr_lname", "C", "=", "lee\u0001ray", "", false, "DRNAME", "", pv));
            // Type N leaves numbers unquoted, and an empty lower bound becomes 0.
            Assert.Equal("X.n between 0 and 5", RSFilt.MakeFilter("N", "x.n", "N", "BW", "", "5", false, "X", "", pv));
            // Logical type L compares with a bare 1.
            Assert.Equal("X.b = 1", RSFilt.MakeFilter("B", "x.b", "L", "=", "1", "", false, "X", "", pv));
            // With the flag true, the command acts as a template: #fac_cd# becomes '%' when no
            // facility is set, and #FILT_VALUE# becomes the quoted, uppercased value.
            Assert.Equal("X.f in ('%') and X.c = 'A'", RSFilt.MakeFilter("H", "x.f in (#fac_cd#) and x.c = #FILT_VALUE#", "C", "=", "a", "", true, "X", "", pv));
            // A name ending in M-* tests each value against the field's list and ORs the tests
            // together.
            Assert.Equal("('A' in (X.m) or 'B' in (X.m))", RSFilt.MakeFilter("M-*", "x.m", "C", "=", "a\u0001b", "", false, "X", "", pv));
            pv.close();
        }

        [Fact]
        public void MakeFilter_EncryptsTheSsnWhenSsnsAreEncrypted()
        {
            Sql("update sysmsl3 set encryptSSN = 1");
            PublicVars pv = new PublicVars();
            pv.setConnect(Database.Server, db);
            string clause = RSFilt.MakeFilter("SSN", "drname.ss_no", "C", "=", "123456789", "", false, "DRNAME", "", pv);
            // The clause compares the stored field with the uppercase hex of the AES-encrypted
            // number.
            Assert.Equal("DRNAME.ss_no = '" + new AlneVia.AES().encryptToHex("123456789").ToUpper() + "'", clause);
            pv.close();
        }
    }
}
