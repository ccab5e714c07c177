/*
 * Drives the patient-merge job and the service event logger against the test database. mergePat
 * needs initialise with the server and database before either mergepatients, which merges one
 * named duplicate into a kept patient, or asyncMerge, which finds duplicates itself on a
 * background run. The merge tests check that related admit, consult, rf_tick and audit rows follow
 * the kept patient, and that same-day admissions are combined. The logger test checks which
 * GARLADORServiceLog rows are written and with which status.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;
using DatabaseLog;
using TelvaVan;
using Xunit;

namespace Tests
{
    public class TelvaVanJobsTests : DatabaseTests
    {
        [Fact]
        public void MergePatients_MovesTheRecordsOfTheDuplicateAndDeletesIt()
        {
            int keep = ss.Insert_Record("insert into patient (first_name, last_name, phone) values ('Ann', 'Lee', '')");
            // The duplicate has phone and email values that the kept patient lacks. The merge is
            // expected to copy them onto the kept row.
            int drop = ss.Insert_Record("insert into patient (first_name, last_name, phone, email) values ('Ann', 'Lee', '5551234', 'ann@example.org')");
            ss.Insert_Record("insert into admit (l_patient, fac_cd, adm_dtet) values (" + keep + ", 'NORTH', '01/05/2026')");
            int admitDrop = ss.Insert_Record("insert into admit (l_patient, fac_cd, adm_dtet) values (" + drop + ", 'NORTH', '02/07/2026')");
            int consult = ss.Insert_Record("insert into consult (l_admit) values (" + admitDrop + ")");
            int ticket = ss.Insert_Record("insert into rf_tick (l_sf_pop) values (" + drop + ")");
            // An audit row pointing at the duplicate checks that audit history is moved as well.
            int audit = ss.Insert_Record("insert into audit (dbf_name, type, l_patient, dr_id, initials, act, trueid) values ('PATIENT', 'E', '" + drop + "', '', 'AB', 'E', '1')");

            mergePat merge = new mergePat();
            merge.initialise(Database.Server, db);
            // The patient to remove is given first and the one to keep second, both as strings.
            merge.mergepatients(drop.ToString(), keep.ToString());

            Assert.Empty(ss.SimpleSelect("select link from patient where link = " + drop).Rows);
            DataRow kept = ss.SimpleSelect("select phone, email from patient where link = " + keep).Rows[0];
            Assert.Equal("5551234", kept["phone"]);
            Assert.Equal("ann@example.org", kept["email"]);
            // The two admissions fall on different days, so both stay and are moved to the kept
            // patient.
            Assert.Equal(2, ss.SimpleSelect("select link from admit where l_patient = " + keep).Rows.Count);
            // The consult keeps its l_admit because the admission itself is moved, not recreated.
            Assert.Equal(admitDrop.ToString(), ss.SimpleSelect("select l_admit from consult where link = " + consult).Rows[0][0].ToString());
            Assert.Equal(keep.ToString(), ss.SimpleSelect("select l_sf_pop from rf_tick where link = " + ticket).Rows[0][0].ToString());
            DataRow audited = ss.SimpleSelect("select l_patient, m_digest from audit where link = " + audit).Rows[0];
            Assert.Equal(keep.ToString(), audited["l_patient"]);
            // The moved audit row also gains a 20-byte m_digest value.
            Assert.Equal(20, ((byte[])audited["m_digest"]).Length);
        }

        [Fact]
        public void MergePatients_MergesTheKeptPatientsAdmissionsOfOneDayIntoTheLatest()
        {
            int keep = ss.Insert_Record("insert into patient (first_name, last_name) values ('Bo', 'Ray')");
            int drop = ss.Insert_Record("insert into patient (first_name, last_name) values ('Bo', 'Ray')");
            // Two admissions on the same day, at 08:00 and 17:00, plus one on the next day, all
            // for the kept patient.
            int first = ss.Insert_Record("insert into admit (l_patient, fac_cd, adm_dtet) values (" + keep + ", 'NORTH', '03/01/2026 08:00')");
            int second = ss.Insert_Record("insert into admit (l_patient, fac_cd, adm_dtet) values (" + keep + ", 'NORTH', '03/01/2026 17:00')");
            int other = ss.Insert_Record("insert into admit (l_patient, fac_cd, adm_dtet) values (" + keep + ", 'NORTH', '03/02/2026 08:00')");
            int consult = ss.Insert_Record("insert into consult (l_admit) values (" + first + ")");

            mergePat merge = new mergePat();
            merge.initialise(Database.Server, db);
            merge.mergepatients(drop.ToString(), keep.ToString());

            // The earlier same-day admission is removed and the later one kept, while the next-day
            // admission is untouched. Links returns the keys each followed by a comma.
            Assert.Equal(second + "," + other + ",", Database.Links(ss, "select link from admit where l_patient = " + keep + " order by link"));
            // The consult of the removed admission is moved to the surviving one.
            Assert.Equal(second.ToString(), ss.SimpleSelect("select l_admit from consult where link = " + consult).Rows[0][0].ToString());
        }

        [Fact]
        public void AsyncMerge_FindsTheDuplicatesByNameAndBirthdateAndLogs()
        {
            // The trailing slash is needed because the log file name is appended to this folder by
            // plain concatenation.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            // rptoutfolder is where the merge writes Population_Merge_Log.txt.
            Sql("update sysmsl set rptoutfolder = '" + folder + "'");
            int older = ss.Insert_Record("insert into patient (first_name, last_name, birthdate, lst_md_dt) values ('Cy', 'Orr', '04/04/1980', '01/01/2020')");
            int newer = ss.Insert_Record("insert into patient (first_name, last_name, birthdate, lst_md_dt) values ('Cy', 'Orr', '04/04/1980', '01/01/2024')");
            // Same name but another birthdate, so this patient is not a duplicate and must
            // survive.
            int other = ss.Insert_Record("insert into patient (first_name, last_name, birthdate) values ('Cy', 'Orr', '05/05/1985')");

            mergePat merge = new mergePat();
            merge.initialise(Database.Server, db);
            // asyncMerge returns at once. The loop polls at most 150 times at 100 ms, about 15
            // seconds, until the run stops or reports an error.
            merge.asyncMerge();
            for (int i = 0; i < 150 && merge.mergeRunning && !merge.hasError; i++) System.Threading.Thread.Sleep(100);

            // On failure, the assertion message shows both errorMessage and errorlog.
            Assert.False(merge.hasError || merge.mergeRunning, merge.errorMessage + merge.errorlog);
            // Of the two duplicates, the one with the older lst_md_dt is removed and the more
            // recently modified one is kept.
            Assert.Equal(newer + "," + other + ",", Database.Links(ss, "select link from patient order by link"));
            Assert.True(File.Exists(folder + "Population_Merge_Log.txt"));
        }

        [Fact]
        public void LogEvent_WritesTheServiceLog()
        {
            EventLogger logger = new EventLogger();
            // Initialise stores the connection. The call on a fresh logger below passes the
            // connection with the event instead.
            logger.Initialise(ss.sConnection);
            logger.LogEvent(new logDTO("Fax sent", StepType.SendFax, LogType.Success));
            // The test expects two rows from these three calls. Whichever untyped logDTO is
            // written is recorded with logID Failure, and the StepType becomes logSource.
            logger.LogEvent(new logDTO("", StepType.SendFax));
            new EventLogger().LogEvent(new logDTO("Filter run", StepType.OutboundFilter), ss.sConnection);

            DataTable log = ss.SimpleSelect("select logText, logID, logSource from GARLADORServiceLog order by link");
            Assert.Equal(2, log.Rows.Count);
            Assert.Equal("Fax sent", log.Rows[0]["logText"]);
            Assert.Equal("Success", log.Rows[0]["logID"]);
            Assert.Equal("SendFax", log.Rows[0]["logSource"]);
            Assert.Equal("Failure", log.Rows[1]["logID"]);
        }
    }
}
