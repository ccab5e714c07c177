/*
 * Exercises the report engine's helper classes directly. The constructor defines DR_LNAME and
 * DR_SPEC with a DRNAME-to-DR_SPEC relation. Merge replays the letter merge step by step on a
 * PublicVars: the template's variables must be read before the data shape is built, and each
 * merged letter is followed by a bar. The remaining tests cover facility rights, schema prefixing,
 * compression, string encoding, path splitting and file output, and none of them uses the seeded
 * rows.
 */
using System;
using System.IO;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    public class ReportEngineTests : DatabaseTests
    {
        public ReportEngineTests()
        {
            // Written through ExecCommand2 with server and database given explicitly, into the
            // same rs_field and rs_sprel tables.
            ss.ExecCommand2(Database.Server, db, "insert into rs_field (full_name, dbf_name, command, rec_type) values ('DR_LNAME', 'DRNAME', 'drname.dr_lname', 'C')");
            ss.ExecCommand2(Database.Server, db, "insert into rs_field (full_name, dbf_name, command, rec_type) values ('DR_SPEC', 'DR_SPEC', 'dr_spec.spec', 'C')");
            ss.ExecCommand2(Database.Server, db, "insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'DR_SPEC', 'DR_SPEC', 'dr_id', 'dr_id', 1)");
        }

        // The letter merge as the report jobs run it: variables read, data shaped, each record merged.
        private string Merge(string template, string l_syslogin, params int[] links)
        {
            PublicVars pv = new PublicVars();
            pv.setConnect(Database.Server, db);
            pv.cMaster = "DRNAME";
            pv.l_syslogin = l_syslogin;
            // levelaccss comes from the user's rights and decides the masking tested below.
            pv.levelaccss = GenFunc.GetUserRights("^l_syslogin~" + l_syslogin, pv);
            // getRepVars answers an empty string on success, having collected the template's
            // variables into pv.
            Assert.Equal("", GenFunc.getRepVars(template, pv, "", "", "", "RS_LET"));
            pv.oMergeData.SetServerName(Database.Server);
            pv.oMergeData.SetDatabaseName(db);
            // The query returns the link and DR_LNAME as c0, ordered by link so the letters come
            // out in insert order.
            pv.oMergeData.SetMasterTable("DRNAME", "select drname.link, drname.dr_lname as c0 from drname where drname.link in (" + string.Join(",", links) + ") order by drname.link");
            // 0 means the data shape was built.
            Assert.Equal(0, pv.oMergeData.RunDataShape());
            // The record set must be taken before the loop starts.
            pv.oRS = pv.oMergeData.GetRS(-1);
            string letters = "";
            while (!pv.oRS.EOF)
            {
                letters += GenFunc.eachLetter(template, pv, "", "", "", "", "RS_LET", "") + "|";
                // Without MoveNext the loop never reaches EOF.
                pv.oRS.MoveNext();
            }
            // Closes the connection opened by setConnect.
            pv.close();
            return letters;
        }

        [Fact]
        public void EachLetter_MergesTheDrivingTableAndTheRowsOfARelatedOne()
        {
            int lee = ss.Insert_Record("insert into drname (dr_id, dr_lname) values ('D1', 'Lee')");
            int ray = ss.Insert_Record("insert into drname (dr_id, dr_lname) values ('D2', 'Ray')");
            ss.Insert_Record("insert into dr_spec (dr_id, spec) values ('D1', 'Cardiology')");
            ss.Insert_Record("insert into dr_spec (dr_id, spec) values ('D1', 'Surgery')");

            string letters = Merge("Dear Dr. #DR_LNAME#: #DR_SPEC#.", "", lee, ray);

            // D1's two specialties are joined by a comma and a space; D2 has none and gets an
            // empty value.
            Assert.Equal("Dear Dr. Lee: Cardiology, Surgery.|Dear Dr. Ray: .|", letters);
        }

        [Fact]
        public void MergeVarData_MasksATableTheUserMayNotSee()
        {
            int user = ss.Insert_Record("insert into syslogin (initials, levelaccss) values ('AB', 'NY')");
            ss.ExecCommand2(Database.Server, db, "insert into rs_area (dbf_name, security) values ('DR_SPEC', 1)");
            ss.ExecCommand2(Database.Server, db, "insert into rs_area (dbf_name, security) values ('DRNAME', 2)");
            int lee = ss.Insert_Record("insert into drname (dr_id, dr_lname) values ('D1', 'Lee')");
            ss.Insert_Record("insert into dr_spec (dr_id, spec) values ('D1', 'Cardiology')");

            // With levelaccss 'NY', the DRNAME value (security 2) is merged and the DR_SPEC value
            // (security 1) is masked as six asterisks.
            Assert.Equal("Lee ******|", Merge("#DR_LNAME# #DR_SPEC#", user.ToString(), lee));
        }

        [Fact]
        public void GetFacilityRights_ListsTheFacilitiesOfTheUserAndOfItsGroups()
        {
            int user = ss.Insert_Record("insert into syslogin (initials) values ('AB')");
            ss.ExecCommand2(Database.Server, db, "insert into facaccess (l_syslogin, fac_cd) values (" + user + ", 'NORTH')");
            // Puts the user in group 900; facaccess rows keyed by a group's link grant that
            // facility to the group's users.
            ss.ExecCommand2(Database.Server, db, "insert into group_users (l_syslogin, l_groups) values (" + user + ", 900)");
            ss.ExecCommand2(Database.Server, db, "insert into facaccess (l_syslogin, fac_cd) values (900, 'EAST')");
            // Group 901 has no members here.
            ss.ExecCommand2(Database.Server, db, "insert into facaccess (l_syslogin, fac_cd) values (901, 'WEST')");
            PublicVars pv = new PublicVars();
            pv.setConnect(Database.Server, db);

            // The user's own and group facilities come back quoted, comma separated, in name
            // order.
            Assert.Equal("'EAST','NORTH'", GenFunc.GetFacilityRights(pv.oCmd2, "^l_syslogin~" + user, "", pv));
            // A facility given explicitly is returned on its own.
            Assert.Equal("'WEST'", GenFunc.GetFacilityRights(pv.oCmd2, "^l_syslogin~" + user, "WEST", pv));
            // No login gives no facilities.
            Assert.Equal("", GenFunc.GetFacilityRights(pv.oCmd2, "", "", pv));
            pv.close();
        }

        [Fact]
        public void ResolveTableNames_PutsTheTablesInTheReportSchema()
        {
            PublicVars pv = new PublicVars();
            // Without a SchemaName the text is unchanged.
            Assert.Equal("select * from drname d", GenFunc.resolveTableNames("select * from drname d", ref pv));
            pv.SchemaName = "rpt";
            // Every table after from or join, including the one in the subquery, gets the rpt.
            // prefix; aliases and column qualifiers are left as they are.
            Assert.Equal("select d.link from rpt.drname d left join rpt.dr_spec on d.dr_id = dr_spec.dr_id where d.link in (select link from rpt.temp1)",
                GenFunc.resolveTableNames("select d.link from drname d left join dr_spec on d.dr_id = dr_spec.dr_id where d.link in (select link from temp1)", ref pv));
        }

        [Fact]
        public void ZipUtil_CompressesAndRestoresText()
        {
            zipUtil zip = new zipUtil("physician directory " + new string('x', 500));
            Assert.True(zip.CompressString());
            // 520 characters, mostly repeats, fit in under 100 bytes.
            Assert.True(zip.compressedData.Length < 100);
            zipUtil back = new zipUtil(zip.compressedData);
            Assert.True(back.DecompressString());
            Assert.Equal("physician directory " + new string('x', 500), back.decompressedStr);
        }

        [Fact]
        public void MiscBack_ReadsAHiddenServerString()
        {
            string inner = Misc.Bling("bling^SERVER~db1^LOGIN~sa", 'K') + "K";
            string digits = "";
            foreach (char c in inner)
            {
                // Each character's code plus 123 is written as three digits, e.g. 'A' (65) becomes
                // 188.
                digits += ((int)c + 123).ToString("000");
            }
            Assert.Equal("^SERVER~db1^LOGIN~sa", Misc.Back(Misc.Bling(digits, 6)));
            // Input that is not all digits is rejected with a message.
            Assert.Equal("Encryption format not valid.", Misc.Back("12x"));
        }

        [Fact]
        public void UtlSplitPath_SplitsFolderNameAndExtension()
        {
            string dir, name, ext;
            // Only the last dot starts the extension, and the folder keeps its trailing backslash.
            Common.Utl.SplitPath("C:\\letters\\lee.final.rtf", out dir, out name, out ext);
            Assert.Equal("C:\\letters\\", dir);
            Assert.Equal("lee.final", name);
            Assert.Equal(".rtf", ext);
        }

        [Fact]
        public void FileOut_WritesToTheUnescapedPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            FileOut file = new FileOut();
            // Each FileOut call answers an empty string on success.
            Assert.Equal("", file.initialize(Path.Combine(dir, "export%20list.txt")));
            Assert.Equal("", file.write("a,b"));
            Assert.Equal("", file.close());
            // %20 in the given path is written as a space.
            Assert.Equal("a,b", File.ReadAllText(Path.Combine(dir, "export list.txt")));
        }
    }
}
