using System.Data;
using System.Data.SqlClient;
using TelvaVan;
using Xunit;

namespace Tests
{
    public class SqlSelectTests : DatabaseTests
    {


        [Fact]
        public void InsertRecord_ReturnsTheNewKeyAndSimpleSelectReadsTheRow()
        {
            int first = ss.Insert_Record("insert into patient (first_name, last_name) values ('Ann', 'Lee')");
            int second = ss.Insert_Record("insert into patient (first_name, last_name) values ('Bob', 'Ray')");
            Assert.Equal(first + 1, second);

            DataTable dt = ss.SimpleSelect("select first_name, last_name from patient where link = " + second);
            Assert.Equal("Bob", dt.Rows[0]["first_name"]);
        }

        [Fact]
        public void ExecCommand2AndUpdateTable_ChangeRowsThatAreReadBack()
        {
            ss.ExecCommand2(Database.Server, db, "insert into patient (first_name, last_name) values ('Cy', 'Orr')");
            ss.UpdateTable(Database.Server, db, "update patient set last_name = 'Ore' where first_name = 'CY  '");
            DataTable dt = ss.SimpleSelect("select last_name from patient");
            Assert.Equal("Ore", dt.Rows[0]["last_name"]);
        }

        [Fact]
        public void ExecuteSql_BindsItsParameters()
        {
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Di', 'Fox')");
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Ed', 'Fox')");
            DataTable dt = ss.ExecuteSql("select first_name from patient where last_name = @last and first_name <> @first",
                new[] { new SqlParameter("@last", "Fox"), new SqlParameter("@first", "Di") }, null);
            Assert.Single(dt.Rows);
            Assert.Equal("Ed", dt.Rows[0]["first_name"]);
        }

        [Fact]
        public void InsertRecordAudit_WritesTheAuditRow()
        {
            int link = ss.Insert_Record_Audit("ABC", "insert into patient (first_name, last_name) values ('Fay', 'Gil')");
            DataTable dt = ss.SimpleSelect("select dbf_name, type, initials, l_patient, dte from audit where l_fromtablelink = " + link);
            Assert.Equal("PATIENT", dt.Rows[0]["dbf_name"]);
            Assert.Equal("A", dt.Rows[0]["type"]);
            Assert.Equal("ABC", dt.Rows[0]["initials"]);
            Assert.Equal(link.ToString(), dt.Rows[0]["l_patient"]);
            Assert.IsType<System.DateTime>(dt.Rows[0]["dte"]);
        }

        [Fact]
        public void SsNo_IsStoredEncryptedAndReadBackPlainWhenEncryptionIsOn()
        {
            ss.ExecCommand2(Database.Server, db, "update sysmsl3 set encryptSSN = 1");
            int link = ss.Insert_Record("insert into patient (first_name, ss_no) values ('Gus', '123456789')");

            ADODB._Recordset raw = (ADODB._Recordset)ss.SimpleSelect(Database.Server, db, "select * from patient where link = " + link);
            string stored = raw.Fields["ss_no"].Value.ToString();
            Assert.Equal(32, stored.Length);
            Assert.Equal("123456789", new AlneVia.AES().decryptHex(stored));

            DataTable plain = ss.SimpleSelect("select first_name, ss_no from patient where ss_no = '123456789'");
            Assert.Equal("123456789", plain.Rows[0]["ss_no"]);
            Assert.Equal("Gus", plain.Rows[0]["first_name"]);
        }

        [Fact]
        public void SimpleSelectOfServerAndDatabase_ReturnsARecordsetOverTheRows()
        {
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Hal', 'Ivy')");
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Ike', 'Ivy')");
            ADODB._Recordset rs = (ADODB._Recordset)ss.SimpleSelect(Database.Server, db, "select first_name from patient where last_name = 'ivy' order by first_name desc");
            Assert.Equal("Ike", rs.Fields["first_name"].Value);
            rs.MoveNext();
            Assert.Equal("Hal", rs.Fields[0].Value);
            rs.MoveNext();
            Assert.True(rs.EOF);
        }
    }
}
