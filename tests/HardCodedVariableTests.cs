/*
 * Merges one-line RTF letters whose templates each hold one family of hard-coded variables, and
 * checks the text each family produces. The constructor sets up physician D1, facility NORTH and a
 * login whose one facaccess row is NORTH, then runs a last-name filter that keeps D1. Each test
 * adds the tables its variables read. Letter stores a template and a letter row, merges them
 * through genLet and cuts the merged body back out of the stored RTF. Rows placed at other
 * facilities show that those facilities are left out.
 */
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    // The hard-coded letter variables (variables.getValue), each family through a letter whose template holds it,
    // merged for Dr. Lee (D1) by a user with access to the facility NORTH.
    public class HardCodedVariableTests : DatabaseTests
    {
        private readonly int filter, user;

        public HardCodedVariableTests()
        {
            Sql("insert into drname (dr_id, dr_lname) values ('D1', 'Lee')");
            Sql("insert into facility (fac_cd, full_name) values ('NORTH', 'North Hospital')");
            // The login's link is kept: it fills facaccess here and is passed to genLet as the
            // l_syslogin value.
            user = ss.Insert_Record("insert into syslogin (initials, levelaccss) values ('AB', '')");
            Sql("insert into facaccess (l_syslogin, fac_cd) values (" + user + ", 'NORTH')");
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            filter = NameFilter("Lee", "=", "lee");
            RunFilter(filter);
        }

        // The body of the letter made of the template for D1 (or the records of another filter).
        private string Letter(string body, int records = 0)
        {
            // Single quotes in the body are doubled so that the SQL literal holds them, as the
            // quoted checklist codes need.
            int template = ss.Insert_Record("insert into templates (title, type, code) values ('Letter', 'RTF', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd " + body.Replace("'", "''") + "}')");
            int letter = ss.Insert_Record("insert into rs_let (full_name, shortname, l_template) values ('Letter', 'LET', " + template + ")");
            // The ^name~value argument passes the login link as l_syslogin; a non-zero records
            // value replaces the default filter.
            string result = new RSList { virtualPath = "/" }.genLet(Database.Server, db, letter.ToString(), "AB", records == 0 ? filter : records, "^l_syslogin~" + user, false, false, "", 0, 0);
            // genLet answers in colon-separated parts, and the first part is the link of the
            // TemporaryRTF row that holds the merged text.
            Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
            string rtf = ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[0]).Rows[0][0].ToString();
            // Keeps what follows "\sectd " (seven characters), then trims trailing spaces and
            // braces, leaving only the merged body.
            return rtf.Substring(rtf.IndexOf("\\sectd ") + 7).TrimEnd(' ', '}');
        }

        [Fact]
        public void Audit_GivesTheOldAndNewValueAndWhatTheChangedRecordIs()
        {
            // Relates DRNAME to AUDIT by dr_id, so the audit variables reach the physician's audit
            // rows.
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'AUDIT', 'AUDIT', 'dr_id', 'dr_id', 1)");
            foreach (string name in new[] { "AUDITOLD", "AUDITNEW", "AUDITTYTXT", "AUDITINST", "AUDITPIC" }) Variable(name, "AUDIT", "audit.link");
            Sql("insert into educ_arr (cd, txt) values ('MED', 'Medical school')");
            Sql("insert into school (cd, txt) values ('HARV', 'Harvard')");
            int degree = ss.Insert_Record("insert into educate (dr_id, cd, sch_type, pict1) values ('D1', 'HARV', 'MED', 'diploma.png')");
            // The change text has three CR LF lines; AUDITOLD gives the second line and AUDITNEW
            // the third, and the row points at the EDUCATE record by its link.
            Sql("insert into audit (dbf_name, dr_id, l_fromtablelink, change) values ('EDUCATE', 'D1', " + degree + ", 'degree' + char(13) + char(10) + 'MD' + char(13) + char(10) + 'MD, PhD')");

            string letter;
            // The picture service is given diploma.png, the name held in the educate row's pict1.
            using (Database.PictureService("diploma.png")) letter = Letter("#AUDITOLD#|#AUDITNEW#|#AUDITTYTXT#|#AUDITINST#|#AUDITPIC#");

            // AUDITTYTXT turns sch_type MED into its educ_arr text and AUDITINST turns cd HARV
            // into its school text, both through the audited EDUCATE row.
            Assert.StartsWith("MD\\par |MD, PhD \\par |Medical school|Harvard|", letter);
            // AUDITPIC embeds the picture as an RTF \pict group written in hex digits.
            Assert.Matches(@"Harvard\|\{\\pict\\pngblip\\picw2\\pich1\\bin 89504E470D0A1A0A[0-9A-F]+\} \\par", letter);
        }

        [Fact]
        public void AdmitHist_ListsTheAdmissionsOfThePhysicianAtTheUsersFacilitiesWithTotals()
        {
            Variable("ADMITHIST", "DRNAME", "drname.link");
            // The heading row is built from the sysmsl adm_*_1 labels, separated by tabs.
            Sql("update sysmsl set adm_1_1 = 'Adm', adm_2_1 = 'Obs', adm_7_1 = 'LOS'");
            Sql("insert into aihis (dr_id, fac_cd, dd, ap, ao, adis, aser, acon, pt_days, alos) values ('D1', 'NORTH', '01/31/2026', 3, 1, 2, 0, 1, 12, 4.5)");
            Sql("insert into aihis (dr_id, fac_cd, dd, ap, ao, adis, aser, acon, pt_days, alos) values ('D1', 'NORTH', '02/28/2026', 2, 0, 1, 1, 0, 5, 2.5)");
            // A SOUTH row of nines would change every total; NORTH is the login's only facility,
            // so this row must be left out.
            Sql("insert into aihis (dr_id, fac_cd, dd, ap, ao, adis, aser, acon, pt_days, alos) values ('D1', 'SOUTH', '02/28/2026', 9, 9, 9, 9, 9, 9, 9)");

            string letter = Letter("#ADMITHIST#");

            Assert.StartsWith("Adm \\tab Obs \\tab ", letter);
            // Each row gives dd, then ap, ao, adis, aser, acon, pt_days and alos, in column order
            // and separated by tabs.
            Assert.Contains("\\par 01/31/2026 \\tab 3 \\tab 1 \\tab 2 \\tab 0 \\tab 1 \\tab 12 \\tab 4.5 \\par 02/28/2026 \\tab 2 ", letter);
            // The totals add the two NORTH rows: 3+2=5, 1+0=1, 2+1=3, 0+1=1, 1+0=1, 12+5=17, and
            // alos 4.5+2.5=7, so the stay column is summed as well.
            Assert.EndsWith("\\par TOTAL \\tab 5 \\tab 1 \\tab 3 \\tab 1 \\tab 1 \\tab 17 \\tab 7 \\par", letter);
        }

        [Fact]
        public void Meetings_GiveTheAttendanceOfThePhysician()
        {
            Variable("MEETRPT", "DRNAME", "drname.link");
            Variable("MEETRPTGRP", "DRNAME", "drname.link");
            Variable("MEETINGS", "DRNAME", "drname.dr_id");
            int staff = ss.Insert_Record("insert into meet_grp (txt) values ('Medical staff')");
            int meeting = ss.Insert_Record("insert into mename (me_date, l_meet_grp) values ('03/01/2026', " + staff + ")");
            // Two attendance rows for the same meeting, one P and one A, mean 1 of 2 attended.
            Sql("insert into drmeet (l_mename, dr_id, dte, mtitle, attn, fac_cd) values (" + meeting + ", 'D1', '03/01/2026', 'Staff', 'P', 'NORTH')");
            Sql("insert into drmeet (l_mename, dr_id, dte, mtitle, attn, fac_cd) values (" + meeting + ", 'D1', '04/01/2026', 'Staff', 'A', 'NORTH')");
            // MEETINGS reads these per-category counts (3 Present, 1 Absent), not the drmeet rows.
            Sql("insert into hlsmecat (dr_id, fac_cd, full_name, mtitle, txt, bc, cnt) values ('D1', 'NORTH', 'North Hospital', 'Staff', 'Present', 'Y', 3)");
            Sql("insert into hlsmecat (dr_id, fac_cd, full_name, mtitle, txt, bc, cnt) values ('D1', 'NORTH', 'North Hospital', 'Staff', 'Absent', 'Y', 1)");

            string[] letter = Letter("#MEETRPT#|#MEETRPTGRP#|#MEETINGS#").Split('|');

            // MEETRPT gives facility:title, attended/held 1/2 and 50%, then each meeting's date
            // and attendance code.
            Assert.Equal("North Hospital:Staff \\tab 1/2 \\tab  \\tab 50%03/01/2026 P\\par \\tab \\tab 04/01/2026 A \\par ", letter[0]);
            // MEETRPTGRP heads the line with the meet_grp text, reached through the meeting's
            // l_meet_grp, in place of the title.
            Assert.StartsWith("North Hospital:Medical staff \\tab 1/2 ", letter[1]);
            // MEETINGS totals 3+1=4, then gives Absent 1/4 = 25.00% and Present 3/4 = 75.00%, each
            // to two decimals.
            Assert.Equal("North Hospital\\par Staff\\tab  TOTAL = 4\\par 25.00%\\tab Absent\\tab 1\\par 75.00%\\tab Present\\tab 3\\par", letter[2]);
        }

        [Fact]
        public void CheckListDue_GivesTheDueDateOfAStepOfTheChecklist()
        {
            Variable("CHKLIST1", "DRNAME", "drname.dr_id");
            Variable("CHKLIST2", "DRNAME", "drname.dr_id");
            // For the REAPP checklist, f_start1 and due2 act as day offsets from the physician's
            // cl1 date.
            Sql("insert into chklist (cd, f_start1, due2) values ('REAPP', 10, 30)");
            Sql("insert into dr_chk (dr_id, chk_cd, fac_cd, cl1) values ('D1', 'REAPP', 'NORTH', '01/01/2026')");

            // The quoted argument after the colon picks the checklist code; without it, the
            // variable returns a missing-code message instead of a date.
            string letter = Letter("#CHKLIST1:'REAPP'#|#CHKLIST2:'REAPP'#|#CHKLIST2#");

            // CHKLIST1 is cl1 plus 10 days, and CHKLIST2 is cl1 plus 30 days.
            Assert.Equal("01/11/2026|01/31/2026|missing checklist code", letter);
        }

        [Fact]
        public void Books_GiveTheStatementAndTheAccountOfThePatient()
        {
            Variable("BOOKSSTMT", "PATIENT", "patient.link");
            Variable("BOOKSPTACT", "PATIENT", "patient.link");
            int patient = ss.Insert_Record("insert into patient (first_name, last_name) values ('Ann', 'Kim')");
            Sql("insert into patient2 (l_patient) values (" + patient + ")");
            Sql("update sysmsl2 set cycle = 30");
            // A charge of 120 five days back and a payment of -20 two days back give a running
            // balance of 120, then 100.
            Sql("insert into books (l_patient, tsn, init_, type, desc_, proc_code, amount, due, serv_date) values (" + patient + ", '20260105-00001', 'AK', 'P/M Chrg:', '92004 Eye exam', '92004', 120, 120, getdate() - 5)");
            Sql("insert into books (l_patient, tsn, init_, type, desc_, amount, due, serv_date) values (" + patient + ", '20260105-00002', 'AK', 'Payment:', 'Check', -20, -20, getdate() - 2)");
            // This PATIENT filter replaces the default physician filter for this letter.
            int records = ss.Insert_Record("insert into rs_real (descript, masterdbf) values ('Kim', 'PATIENT')");
            RunFilter(records);

            string[] letter = Letter("#BOOKSPTACT#~~#BOOKSSTMT#", records).Split(new[] { "~~" }, System.StringSplitOptions.None);

            // BOOKSPTACT gives the balance 120-20=100, right-aligned to twelve characters, and the
            // minimum payment equals it here.
            Assert.Contains("Patient Balance|*</align-right>*|      100.00\\par|*<align-right>*|Minimum Payment|*</align-right>*|      100.00\\par", letter[0]);
            // The BOOKSSTMT row drops the proc_code from desc_, so "92004 Eye exam" shows as "Eye
            // exam". The charge goes in its column, the payment column is left empty, and the
            // running balance follows.
            Assert.Contains("\\cell AK\\cell P/M Chrg:\\cell Eye exam\\cell |*<align-right>*|120.00|*</align-right>*|\\cell \\cell |*<align-right>*|120.00|*</align-right>*|", letter[1]);
            Assert.Contains("\\cell AK\\cell Payment:\\cell Check\\cell \\cell |*<align-right>*|-20.00|*</align-right>*|\\cell |*<align-right>*|100.00|*</align-right>*|", letter[1]);
            Assert.Contains("|*<b>*|Patient Balance     |*</b>*|     100.00\\par", letter[1]);
            // After the statement is merged, every books row has a billed value.
            Assert.Empty(ss.SimpleSelect("select link from books where billed is null").Rows);
        }

        [Fact]
        public void ProviderGroup_GivesTheProviderOfAReferralWithItsOfficeAndAppointment()
        {
            // RF_TICK is reached from DRNAME through drname.link = rf_tick.l_drname.
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'RF_TICK', 'RF_TICK', 'link', 'l_drname', 1)");
            Variable("CGROUP-1", "RF_TICK", "rf_tick.link");
            Variable("CGROUP-6", "RF_TICK", "rf_tick.link");
            Sql("update drname set dr_fname = 'Ann', drtitle = 'MD'");
            Sql("insert into spec_tab (cd, txt) values ('CAR', 'Cardiology')");
            // The provider number is matched by dr_id and by the referral's l_sf_ins, which is 3
            // on both rows.
            Sql("insert into sf_doci (dr_id, l_sf_ins, providerno) values ('D1', 3, 'P-77')");
            int office = ss.Insert_Record("insert into address1 (dr_id, addr, city, state, zip, phone) values ('D1', '1 Main St', 'Boston', 'MA', '02138', '555-0100')");
            // The referral carries the specialty code, l_sf_ins and the office's link in
            // l_sf_docl; app_dtet gives the appointment.
            Sql("insert into rf_tick (l_drname, specialty, l_sf_ins, l_sf_docl, app_dtet) values (1, 'CAR', 3, " + office + ", '03/02/2026 09:30')");

            string letter = Letter("#CGROUP-1#~~#CGROUP-6#");

            // CGROUP-1 joins name, title, specialty text and provider number, then gives phone,
            // street and city/state/zip. CGROUP-6 keeps only name, title and specialty; both end
            // with the appointment in 12-hour time.
            Assert.Equal("Ann Lee, MD, Cardiology, P-77\\par 555-0100\\par 1 Main St\\par Boston, MA 02138\\par Appointment on 03/02/2026 at 9:30 AM"
                + "~~Ann Lee, MD, Cardiology\\par Appointment on 03/02/2026 at 9:30 AM", letter);
        }

        [Fact]
        public void Privileges_GiveTheItemsOfThePhysiciansRequest()
        {
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'PVLEGE', 'PVLEGE', 'dr_id', 'dr_id', 1)");
            Variable("PRIV1YTXT", "PVLEGE", "pvlege.link");
            Variable("PRIVRTF", "PVLEGE", "pvlege.link");
            Variable("PRIVILEGE", "PVLEGE", "pvlege.link");
            Variable("PRIVALL", "PVLEGE", "pvlege.link");
            Sql("insert into reason (cd, txt) values ('OK', 'Reviewed')");
            // In the pvfile's form template, #Rn#, #Gn# and #Mn# are the requested, granted and
            // monitoring values of item n, and #Nn# is its note.
            int form = ss.Insert_Record("insert into templates (title, type, code) values ('Privileges', 'RTF', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd #R1#/#G1#/#M1# #N1#; #R2#/#G2#\\par }')");
            int file = ss.Insert_Record("insert into pvfile (fac_cd, l_template, p1_text, title1, title2, title3) values ('NORTH', " + form + ", 'Cardiology privileges', 'Requested', 'Granted', 'Monitoring')");
            int request = ss.Insert_Record("insert into pvlege (l_pvfile, dr_id, qq1) values (" + file + ", 'D1', 'Signed by the chair')");
            int echo = ss.Insert_Record("insert into pvitem (l_pvfile, countv, item_text, prim) values (" + file + ", 1, 'Echocardiography', 1)");
            int cath = ss.Insert_Record("insert into pvitem (l_pvfile, countv, item_text, prim) values (" + file + ", 2, 'Catheterization', 1)");
            Sql("insert into pvgrant (l_pvitem, l_pvlege, req_lne, gra_lne, mon_lne, note) values (" + echo + ", " + request + ", 'Y', 'Y', 'OK', 'Proctored')");
            Sql("insert into pvgrant (l_pvitem, l_pvlege, req_lne, gra_lne, mon_lne) values (" + cath + ", " + request + ", 'N', 'N', '')");
            // A second file at LAKE, a facility the login has no access to, for the same
            // physician.
            int lake = ss.Insert_Record("insert into pvfile (fac_cd, l_template, p1_text) values ('LAKE', " + form + ", 'Lake privileges')");
            int lakeRequest = ss.Insert_Record("insert into pvlege (l_pvfile, dr_id) values (" + lake + ", 'D1')");
            int lakeItem = ss.Insert_Record("insert into pvitem (l_pvfile, countv, item_text, prim) values (" + lake + ", 1, 'Dialysis', 1)");
            Sql("insert into pvgrant (l_pvitem, l_pvlege, req_lne, gra_lne, mon_lne) values (" + lakeItem + ", " + lakeRequest + ", 'L', 'L', '')");

            string[] letter = Letter("#PRIV1YTXT#~~#PRIVRTF#~~#PRIVILEGE#~~#PRIVALL#").Split(new[] { "~~" }, System.StringSplitOptions.None);

            Assert.Contains("\\pard\\intbl Cardiology privileges\\cell ", letter[0]);
            Assert.Contains("\\pard\\intbl \\cell Requested\\cell Granted\\cell Monitoring\\cell \\row ", letter[0]);
            // PRIV1YTXT turns mon_lne OK into its reason text and leaves out the item whose
            // requested and granted values are N.
            Assert.Contains("\\pard\\intbl Echocardiography\\cell Y\\cell Y\\cell Reviewed\\cell \\row ", letter[0]);
            Assert.Contains("\\pard\\intbl Signed by the chair\\cell ", letter[0]);
            Assert.DoesNotContain("Catheterization", letter[0]);
            // PRIVRTF merges the form template: the note follows "Note:  ", the monitoring code is
            // translated here as well, and the LAKE request is absent.
            Assert.Contains("Y/Y/Reviewed Note:  Proctored; N/N\\par", letter[1]);
            Assert.DoesNotContain("L/L", letter[1]);
            // PRIVILEGE and PRIVALL list both items with the raw monitoring code, and neither
            // shows the LAKE file.
            foreach (string items in new[] { letter[2], letter[3] })
            {
                Assert.Contains("\\pard\\intbl Echocardiography\\cell Y\\cell Y\\cell OK\\cell \\row ", items);
                Assert.Contains("\\pard\\intbl Catheterization\\cell N\\cell N\\cell \\cell \\row ", items);
                Assert.DoesNotContain("Lake", items);
            }
        }
    }
}
