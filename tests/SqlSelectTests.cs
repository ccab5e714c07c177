/*
 * Runs the SQL helper methods against the database named by Database.Server, with the test class
 * inherited from DatabaseTests. Each test writes rows through one method and reads them back
 * through another. Together they check returned keys, parameter binding, the audit trail, SSN
 * encryption, mail delivery, folder access checks and the ITP password step. Results come back as
 * a DataTable from the one-argument SimpleSelect and from ExecuteSql, or as an ADODB recordset
 * from the SimpleSelect overload that also takes Database.Server.
 */
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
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
            // Two inserts in a row must give keys n and n+1. This shows Insert_Record returns the
            // new row's key, not a row count.
            Assert.Equal(first + 1, second);

            // The key returned above is concatenated into the where clause, so the row just
            // inserted is the one read back.
            DataTable dt = ss.SimpleSelect("select first_name, last_name from patient where link = " + second);
            Assert.Equal("Bob", dt.Rows[0]["first_name"]);
        }

        [Fact]
        public void ExecCommand2AndUpdateTable_ChangeRowsThatAreReadBack()
        {
            ss.ExecCommand2(Database.Server, db, "insert into patient (first_name, last_name) values ('Cy', 'Orr')");
            // The where clause compares 'CY  ' with the stored 'Cy'. The test only passes if the
            // database ignores trailing spaces and case in this comparison, and the case part
            // depends on its collation.
            ss.UpdateTable(Database.Server, db, "update patient set last_name = 'Ore' where first_name = 'CY  '");
            // The select has no where clause, so the check assumes this insert is the only patient
            // row in the table at this point.
            DataTable dt = ss.SimpleSelect("select last_name from patient");
            Assert.Equal("Ore", dt.Rows[0]["last_name"]);
        }

        [Fact]
        public void ExecuteSql_BindsItsParameters()
        {
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Di', 'Fox')");
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Ed', 'Fox')");
            // Both rows share the last name, and excluding one first name leaves exactly one row.
            // That shows both parameters were bound by name; the third argument is passed as null.
            DataTable dt = ss.ExecuteSql("select first_name from patient where last_name = @last and first_name <> @first",
                new[] { new SqlParameter("@last", "Fox"), new SqlParameter("@first", "Di") }, null);
            Assert.Single(dt.Rows);
            Assert.Equal("Ed", dt.Rows[0]["first_name"]);
        }

        [Fact]
        public void InsertRecordAudit_WritesTheAuditRow()
        {
            // The initials come first, and the returned key is what the audit row stores in
            // l_fromtablelink.
            int link = ss.Insert_Record_Audit("ABC", "insert into patient (first_name, last_name) values ('Fay', 'Gil')");
            DataTable dt = ss.SimpleSelect("select dbf_name, type, initials, l_patient, dte from audit where l_fromtablelink = " + link);
            // The table name is recorded upper-case and the add as type "A". l_patient holds the
            // key as a string, while dte is a DateTime.
            Assert.Equal("PATIENT", dt.Rows[0]["dbf_name"]);
            Assert.Equal("A", dt.Rows[0]["type"]);
            Assert.Equal("ABC", dt.Rows[0]["initials"]);
            Assert.Equal(link.ToString(), dt.Rows[0]["l_patient"]);
            Assert.IsType<System.DateTime>(dt.Rows[0]["dte"]);
        }

        [Fact]
        public void SsNo_IsStoredEncryptedAndReadBackPlainWhenEncryptionIsOn()
        {
            // With encryptSSN set in sysmsl3 before the insert, Insert_Record is expected to store
            // ss_no encrypted.
            ss.ExecCommand2(Database.Server, db, "update sysmsl3 set encryptSSN = 1");
            int link = ss.Insert_Record("insert into patient (first_name, ss_no) values ('Gus', '123456789')");

            // The recordset overload returns the stored column: 32 hex characters that AES
            // decryptHex turns back into the nine digits.
            ADODB._Recordset raw = (ADODB._Recordset)ss.SimpleSelect(Database.Server, db, "select * from patient where link = " + link);
            string stored = raw.Fields["ss_no"].Value.ToString();
            Assert.Equal(32, stored.Length);
            Assert.Equal("123456789", new AlneVia.AES().decryptHex(stored));

            // The DataTable overload finds the row by the plain SSN and returns it in plain text.
            // So with encryption on, it handles both the filter value and the returned column.
            DataTable plain = ss.SimpleSelect("select first_name, ss_no from patient where ss_no = '123456789'");
            Assert.Equal("123456789", plain.Rows[0]["ss_no"]);
            Assert.Equal("Gus", plain.Rows[0]["first_name"]);
        }

        [Fact]
        public void EncrDecr_TurnsTheStoredSsnsIntoHexAndBack()
        {
            int patient = ss.Insert_Record("insert into patient (first_name, ss_no) values ('Jo', '111223333')");
            int staff = ss.Insert_Record("insert into stfstatu (dr_id, fac_cd, ss_no) values ('D1', 'NORTH', '444556666')");
            // An empty SSN checks that blank values come through the encrypt and decrypt passes
            // still empty.
            ss.Insert_Record("insert into cme_speaker (ss_no) values ('')");

            // EncrDecr("1") rewrites the stored SSNs of patient and stfstatu as 32-character hex
            // and returns a confirmation text. EncrDecr("0") below restores the plain values.
            Assert.Equal("All SSNs are now encrypted", ss.EncrDecr("1"));
            string stored = ss.SimpleSelect("select ss_no from stfstatu where link = " + staff).Rows[0][0].ToString();
            Assert.Equal("444556666", new AlneVia.AES().decryptHex(stored));
            Assert.Equal(32, ss.SimpleSelect("select ss_no from patient where link = " + patient).Rows[0][0].ToString().Length);

            Assert.Equal("All SSNs are now decrypted", ss.EncrDecr("0"));
            Assert.Equal("111223333", ss.SimpleSelect("select ss_no from patient where link = " + patient).Rows[0][0]);
            Assert.Equal("444556666", ss.SimpleSelect("select ss_no from stfstatu where link = " + staff).Rows[0][0]);
            Assert.Equal("", ss.SimpleSelect("select ss_no from cme_speaker").Rows[0][0]);
        }

        [Fact]
        public void SendEmail_DeliversAndTellsTheSenderOfTheRecipientsThatAreNotAddresses()
        {
            using (Mailbox mail = new Mailbox())
            {
                // Recipients are split on "; ". The second one is not a full address, so only the
                // first gets the message and the sender gets an Undeliverable notice that names
                // the bad one.
                Assert.True(ss.sendEmail("127.0.0.1", "ann@example.org; bob@", "office@example.org", "Reappointment", "Your file is due.", null, false));
                // The two extra trailing arguments, an empty string and a further address, add a
                // second envelope recipient. Both recipients appear in the X-RcptTo header.
                Assert.True(ss.sendEmail("127.0.0.1", "cy@example.org", "office@example.org", "Meeting", "Friday", null, false, "", "dee@example.org"));

                // Three messages are expected, indexed in send order: the first delivery, the
                // sender's notice, then the two-recipient message.
                string[] messages = mail.Messages();
                Assert.Equal(3, messages.Length);
                Assert.Contains("To: ann@example.org", messages[0]);
                Assert.Contains("Your file is due.", messages[0]);
                Assert.Contains("To: office@example.org", messages[1]);
                Assert.Contains("Undeliverable: Reappointment", messages[1]);
                Assert.Contains("bob@", messages[1]);
                Assert.Contains("X-RcptTo: cy@example.org, dee@example.org", messages[2]);
            }
        }

        [Fact]
        public void CheckAccess_AcceptsAFolderThatIsThereAndRefusesAMissingOne()
        {
            string folder = Path.Combine(Path.GetTempPath(), Database.NewName());
            Directory.CreateDirectory(folder);
            string missing = Path.Combine(folder, "missing");

            // An empty string means the check passed, for both the "r" and "w" modes.
            Assert.Equal("", ss.checkAccess(folder, "r"));
            Assert.Equal("", ss.checkAccess(folder, "w"));
            // The write check leaves nothing behind in the folder.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            // A folder that does not exist gives a non-empty message in both modes.
            Assert.NotEqual("", ss.checkAccess(missing, "r"));
            Assert.NotEqual("", ss.checkAccess(missing, "w"));
            // checkHttpAccess first tries to create a temporary file in the folder. For a folder
            // that does not exist it fails there and gives this message, with the directory
            // separator appended to the path.
            Assert.Equal("Could not create temporary file at " + missing + Path.DirectorySeparatorChar + " for testing web path.", ss.checkHttpAccess(missing, "http://127.0.0.1/reports"));
        }

        [Fact]
        public void ChangeITPPassword_RunsEncodeAndStoresTheEncryptedPasswordOrGivesTheITPError()
        {
            string itp = Path.Combine(Path.GetTempPath(), Database.NewName());
            Directory.CreateDirectory(itp);
            // Compiles the Encode.java stub into the ITP folder, with javac found on the PATH.
            // WaitForExit makes sure the class file exists before changeITPPassword needs it.
            using (Process javac = Process.Start(new ProcessStartInfo("javac", "-d " + itp + " " + Path.Combine(Database.Root, "stubs", "NPDB", "Encode.java")) { UseShellExecute = false })) javac.WaitForExit();
            // npdbfolder points at the compiled stub, and npdbsqlfolder at the temp folder.
            ss.ExecCommand2("update sysmsl set npdbfolder = '" + itp + "'");
            ss.ExecCommand2("update sysmsl3 set npdbsqlfolder = '" + Path.GetTempPath() + "'");
            // Gives error code 1 a description so that updateITP can turn the code into text.
            ss.ExecCommand2("insert into npdb_itp_errors (code, descript) values (1, 'Encode was not found')");

            // "0" signals success. The quotes in the password must survive into password.txt and
            // the encrypted ITPPass column.
            Assert.Equal("0", ss.changeITPPassword(Database.Server, db, "new \"pass\""));

            Assert.Equal("new \"pass\"", File.ReadAllText(Path.Combine(itp, "password.txt")));
            DataRow row = ss.SimpleSelect("select ITPPass, ITPPassChanged from sysmsl2").Rows[0];
            Assert.Equal("new \"pass\"", new AlneVia.AES().decryptHex(row["ITPPass"].ToString()));
            Assert.Equal(true, row["ITPPassChanged"]);
            // updateITP reports the failure as "ITP Error: " followed by the code and the
            // description registered above.
            Assert.Equal("ITP Error: 1 Encode was not found", ss.updateITP(Database.Server, db));
        }

        [Fact]
        public void SimpleSelectOfServerAndDatabase_ReturnsARecordsetOverTheRows()
        {
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Hal', 'Ivy')");
            ss.Insert_Record("insert into patient (first_name, last_name) values ('Ike', 'Ivy')");
            // Matching 'ivy' against 'Ivy' relies on a case-insensitive collation. The descending
            // order puts the later first name first.
            ADODB._Recordset rs = (ADODB._Recordset)ss.SimpleSelect(Database.Server, db, "select first_name from patient where last_name = 'ivy' order by first_name desc");
            Assert.Equal("Ike", rs.Fields["first_name"].Value);
            rs.MoveNext();
            // Fields can be read by name or by ordinal. After the last row, MoveNext leaves EOF
            // set.
            Assert.Equal("Hal", rs.Fields[0].Value);
            rs.MoveNext();
            Assert.True(rs.EOF);
        }
    }
}
