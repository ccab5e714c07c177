/*
 * Exercises letter generation through RSList.genLet and Execute_EAPreview against physician rows,
 * variables and templates that the constructor and each test insert. Every test builds a letter
 * with Letter, runs the engine over the stored filter that leaves out Ray, and checks the output.
 * Depending on the options set, that output lands in TemporaryRTF, ticlet, a note column,
 * letlabels or the mailbox. The genLet result is a colon-separated string: field 0 is the
 * TemporaryRTF link of the letters, field 1 the link of the labels (0 when none), field 2 the
 * success flag and field 3 the message.
 */
using System.Data;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    // Letters and notes: RSList.genLet as the engine's callers make it, on letters, templates and physicians the tests bring.
    public class LetterTests : DatabaseTests
    {
        private readonly int filter;

        public LetterTests()
        {
            // Each variable names a merge tag, the table it comes from and the column expression
            // it reads.
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            Variable("DR_TITLE", "DRNAME", "drname.drtitle");
            Variable("DR_SPEC", "DR_SPEC", "dr_spec.spec");
            Variable("DR_EMAIL", "DRNAME", "drname.email");
            // Joins DR_SPEC to DRNAME on dr_id, so #DR_SPEC# resolves through the related table.
            // Only D1 gets a specialty row, which is why Abel's letter shows an empty "()".
            Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'DR_SPEC', 'DR_SPEC', 'dr_id', 'dr_id', 1)");
            Sql("insert into rs_area (dbf_name, descript) values ('DRNAME', 'Physicians')");
            Sql("insert into drname (dr_id, dr_lname, drtitle, email) values ('D1', 'Lee', 'Cardiologist', 'lee@example.org')");
            Sql("insert into drname (dr_id, dr_lname, drtitle, email) values ('D2', 'Abel', 'Surgeon', '')");
            Sql("insert into drname (dr_id, dr_lname, drtitle, email) values ('D3', 'Ray', 'Surgeon', '')");
            Sql("insert into dr_spec (dr_id, spec) values ('D1', 'Cardiology')");
            // Only D1 and D2 pass this filter; the tests check that Ray never appears in the
            // output.
            filter = NameFilter("Not Ray", "#", "ray");
            RunFilter(filter);
        }

        /// <summary>
        /// columns and values are appended as they stand, so each must begin with ", " and list the
        /// same options in the same order. The body is wrapped in a minimal RTF header and stored
        /// as the template that the new rs_let row points at.
        /// </summary>
        private int Letter(string body, string columns = "", string values = "")
        {
            int template = ss.Insert_Record("insert into templates (title, type, code) values ('Welcome', 'RTF', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd " + body + "}')");
            return ss.Insert_Record("insert into rs_let (full_name, shortname, l_template" + columns + ") values ('Welcome letter', 'WELCOME', " + template + values + ")");
        }

        [Fact]
        public void GenLet_MergesEachFilteredRecordIntoTheTemplate()
        {
            int letter = Letter("Dear Dr. #DR_LNAME#, #DR_TITLE:L4:# (#DR_SPEC#)\\par ");

            string result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "", false, false, "", 0, 0);

            // Ends with ":0:..." because no labels were asked for, so field 1 of the result is 0.
            Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
            string rtf = ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[0]).Rows[0][0].ToString();
            // One RTF document holds every record, with \sect between them. #DR_TITLE:L4:# keeps
            // four characters: Surgeon becomes Surg and Cardiologist becomes Card.
            Assert.Matches(@"^\{\\rtf1.*Dear Dr\. Abel, Surg \(\)\\par\\sect.*Dear Dr\. Lee, Card \(Cardiology\)\\par\}\s*$", rtf);
            Assert.DoesNotContain("Ray", rtf);
        }

        [Fact]
        public void GenLet_RecordsEachLetterWithItsNumberAndPdf()
        {
            int letter = Letter("Dear Dr. #DR_LNAME#\\par ", ", saveRTFInDB, pdf_format", ", 1, 1");

            // The recordme option asks for each letter to be stored in ticlet, and the initials
            // option supplies AB.
            string result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "^recordme~T^initials~AB", false, false, "", 0, 0);

            Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
            DataTable sent = ss.SimpleSelect("select dr_id, letrefno, letter, computer, area, type, letterContents, pdfCode from ticlet order by letrefno");
            Assert.Equal(2, sent.Rows.Count);
            // Letter reference numbers run 1 and 2 in record order, and the counter in sysmsl2 is
            // left at the last number used.
            Assert.Equal(new[] { 1, 2 }, new[] { (int)sent.Rows[0]["letrefno"], (int)sent.Rows[1]["letrefno"] });
            foreach (DataRow row in sent.Rows)
            {
                Assert.Equal("Welcome letter", row["letter"]);
                Assert.Equal("AB", row["computer"]);
                Assert.Equal("VLETR", row["area"]);
                Assert.Equal("PDF", row["type"]);
                Assert.Contains("Dear Dr. " + (row["dr_id"].Equals("D1") ? "Lee" : "Abel"), row["letterContents"].ToString());
                Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString((byte[])row["pdfCode"]));
            }
            Assert.Equal(2, ss.SimpleSelect("select NextLetRefNo from sysmsl2").Rows[0][0]);
        }

        [Fact]
        public void GenLet_PrintsTheLabelsOfTheLettersInTheLabelTemplate()
        {
            int labels = ss.Insert_Record("insert into templates (title, type, code) values ('Labels', 'RTF', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd #LABEL#}')");
            int letter = Letter("Dear Dr. #DR_LNAME#\\par ", ", p_label, labelvars, l_template_lbl", ", 1, '#DR_LNAME#, #DR_TITLE#', " + labels);

            // The last argument, 7, makes the labels run too; their TemporaryRTF link comes back
            // in field 1 instead of field 0.
            string[] result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "", false, false, "", 0, 7).Split(':');

            Assert.Equal("True", result[2]);
            Assert.Equal("LETTER Reports were created successfully. LETTER Labels were created successfully. ", result[3]);
            string printed = ss.SimpleSelect("select code from TemporaryRTF where link = " + result[1]).Rows[0][0].ToString();
            // Each record's label is the labelvars text merged (Abel, Surgeon) and dropped into
            // #LABEL#, with labels separated by \par \par.
            Assert.Matches(@"^\{\\rtf1.*Abel, Surgeon\\par \\par Lee, Cardiologist\}$", printed);
            // The label rows are removed once the labels are printed.
            Assert.Empty(ss.SimpleSelect("select link from letlabels").Rows);
        }

        [Fact]
        public void GenLet_FromNotes_PutsTheMergedTextIntoTheNoteOfTheSubarea()
        {
            int letter = Letter("Called Dr. #DR_LNAME#\\par ");
            int ticket = ss.Insert_Record("insert into rf_tick (note) values ('')");

            // In notes mode the merged RTF is written into rf_tick.note of the row given by
            // ticket, here Lee before Abel.
            string result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "", true, false, "rf_tick", ticket, 0);

            Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
            Assert.Matches(@"^\{\\rtf1.*Called Dr\. Lee\\par.*Called Dr\. Abel\\par.*\}", ss.SimpleSelect("select note from rf_tick where link = " + ticket).Rows[0][0].ToString());
        }

        [Fact]
        public void GenLet_FromNotes_MergesTheNoteTemplateOfTheSubareaIntoItsNote()
        {
            int letter = Letter("Dear Dr. #DR_LNAME#\\par ");
            int note = ss.Insert_Record("insert into templates (title, type, code) values ('Consult note', 'RTF', '{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\sectd Consulted Dr. #DR_LNAME#\\par }')");
            // sysmsl3.consult names the template used for the consult table's notes; the true
            // eighth argument makes genLet merge it instead of the letter's own body.
            Sql("update sysmsl3 set consult = " + note);
            int consult = ss.Insert_Record("insert into consult (l_admit) values (1)");

            string result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "", true, true, "consult", consult, 0);

            Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
            string merged = ss.SimpleSelect("select note from consult where link = " + consult).Rows[0][0].ToString();
            Assert.Matches(@"^\{\\rtf1.*Consulted Dr\. Lee\\par.*Consulted Dr\. Abel\\par.*\}", merged);
            Assert.DoesNotContain("Dear", merged);
            // TemporaryRTF holds the same text that went into the note.
            Assert.Equal(merged, ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[0]).Rows[0][0]);
        }

        [Fact]
        public void GenLet_PrintsTheChecklistResponsesOfEachRecordUpToItsLineLimit()
        {
            Variable("PR_GRP2_XX", "DR_CHK_ITEMS", "dr_chk_items.txt");
            // Each string closes the quote around a table name and supplies the two join columns,
            // giving the chain DRNAME to DR_CHK by dr_id, to DR_CHK_ITEMS, to CHKLIST_ITEMS and to
            // CHKLIST, with ord 1 to 4.
            string[] joins = { "DR_CHK', 'dr_id', 'dr_id", "DR_CHK_ITEMS', 'link', 'l_dr_chk", "CHKLIST_ITEMS', 'l_chklist_items', 'link", "CHKLIST', 'l_chklist', 'link" };
            for (int i = 0; i < joins.Length; i++)
                Sql("insert into rs_sprel (dbf_name, to_dbf, sub_dbf, link_from, link_to, ord) values ('DRNAME', 'DR_CHK_ITEMS', '" + joins[i] + "', " + (i + 1) + ")");
            int checklist = ss.Insert_Record("insert into chklist (cd, sch_type) values ('REAPP', 'PR')");
            int item = ss.Insert_Record("insert into chklist_items (l_chklist, item_order) values (" + checklist + ", 1)");
            int profile = ss.Insert_Record("insert into dr_chk (l_chklist, dr_id, fac_cd) values (" + checklist + ", 'D1', 'NORTH')");
            Sql("insert into dr_chk_items (l_dr_chk, l_chklist_items, txt) values (" + profile + ", " + item + ", 'Board certified')");
            // The doubled quotes sit inside the SQL literal, so the stored template reads 'REAPP',
            // which matches chklist.cd.
            int letter = Letter("#DR_LNAME#: #PR_GRP2_XX:''REAPP'':LTM1:#\\par ");

            // The fac_cd option matches the NORTH value on the dr_chk row, so Lee's response is
            // selected.
            string result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "^fac_cd~NORTH", false, false, "", 0, 0);

            Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
            Assert.Matches(@"Lee: Board certified\\par", ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[0]).Rows[0][0].ToString());
        }

        [Fact]
        public void GenLet_EmbedsThePictureOfAFieldThroughTheFileHandlingService()
        {
            // The field's command builds an INCLUDEPICTURE field from the physician's id, giving
            // D1.png for Lee. Only that file is served below, so Abel's picture comes out empty.
            Sql("insert into rs_field (full_name, dbf_name, command, f_name, rec_type) values ('DR_PHOTO', 'DRNAME', '''{\\field{\\*\\fldinst INCLUDEPICTURE \"'' + rtrim(drname.dr_id) + ''.png\"}}''', '', 'C')");
            int letter = Letter("#DR_LNAME# #DR_PHOTO:M#\\par ");
            using (Database.PictureService("D1.png"))
            {
                string result = new RSList { virtualPath = "/" }.genLet(Database.Server, db, letter.ToString(), "AB", filter, "", false, false, "", 0, 0);

                Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
                string rtf = ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[0]).Rows[0][0].ToString();
                // The picture is embedded as a 2 by 1 PNG, with its bytes written as hex digits
                // after \bin.
                Assert.Matches(@"Abel \{\}\\par.*Lee \{\\pict\\pngblip\\picw2\\pich1\\bin 89504E470D0A1A0A[0-9A-F]+\}\\par", rtf);
            }
        }

        [Fact]
        public void ExecuteEAPreview_PutsTheLetterIntoTheTicletRow()
        {
            int letter = Letter("Dear Dr. #DR_LNAME#\\par ", ", pdf_format", ", 1");
            int ticlet = ss.Insert_Record("insert into ticlet (dr_id, letter) values ('D1', 'Welcome letter')");

            // The last argument is the existing ticlet row that receives the letter's RTF and PDF.
            string result = new RSList().Execute_EAPreview(Database.Server, db, filter, 4, "QRS_LET", letter, "", "", "", "", "^recordme~T^initials~AB", 0, ticlet);

            Assert.StartsWith("Success:", result);
            DataRow row = ss.SimpleSelect("select type, letterContents, pdfCode from ticlet where link = " + ticlet).Rows[0];
            Assert.Equal("PDF", row["type"]);
            Assert.Matches(@"^\{\\rtf1.*Dear Dr\. Lee\\par", row["letterContents"].ToString());
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString((byte[])row["pdfCode"]));
            // No new ticlet row is added.
            Assert.Single(ss.SimpleSelect("select link from ticlet").Rows);
        }

        [Fact]
        public void GenLet_OfALetterThatDoesNotExist_GivesTheEngineError()
        {
            string result = new RSList().genLet(Database.Server, db, "999", "AB", filter, "", false, false, "", 0, 0);

            // An unknown letter id gives zero for both links and False for the flag, followed by
            // the engine's error text.
            Assert.StartsWith("0:0:False:A Letter ERROR has occurred. \r\nError: ", result);
        }

        [Fact]
        public void GenLet_EmailsTheLetterToARecordWithAnAddressAndPrintsTheOthers()
        {
            // Records with an address in DR_EMAIL are e-mailed, and the rest go into the printed
            // RTF. Lee has an address, so only Abel is printed.
            int letter = Letter("Dear Dr. #DR_LNAME#\\par ", ", sendemail, emailvar, EmailSubj, EmailMess", ", 1, 'DR_EMAIL', 'Welcome, Dr. #DR_LNAME#', 'Your letter is attached.'");

            using (Mailbox mail = new Mailbox())
            {
                string result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "", false, false, "", 0, 0);

                Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
                string rtf = ss.SimpleSelect("select code from TemporaryRTF where link = " + result.Split(':')[0]).Rows[0][0].ToString();
                Assert.Contains("Dear Dr. Abel", rtf);
                Assert.DoesNotContain("Lee", rtf);
                string message = Assert.Single(mail.Messages());
                Assert.Contains("To: lee@example.org", message);
                // The subject is merged per record, so #DR_LNAME# becomes Lee.
                Assert.Contains("Subject: Welcome, Dr. Lee", message);
                Assert.Contains("Your letter is attached.", message);
                // The attachment is named after the drname link of the e-mailed record.
                Assert.Contains("filename=Letter" + ss.SimpleSelect("select link from drname where dr_id = 'D1'").Rows[0][0] + ".rtf", message);
            }
        }

        [Fact]
        public void GenLet_EmailsTheLetterToTheAddressOfARelatedTable()
        {
            Variable("SPEC_EMAIL", "DR_SPEC", "dr_spec.spec");
            Sql("update dr_spec set spec = 'heart@example.org'");
            // The address variable may come from a related table; here dr_spec.spec holds the
            // address through the DRNAME to DR_SPEC join.
            int letter = Letter("Dear Dr. #DR_LNAME#\\par ", ", sendemail, emailvar, EmailSubj", ", 1, 'SPEC_EMAIL', 'Welcome'");

            using (Mailbox mail = new Mailbox())
            {
                string result = new RSList().genLet(Database.Server, db, letter.ToString(), "AB", filter, "", false, false, "", 0, 0);

                Assert.EndsWith(":0:True:LETTER Reports were created successfully. ", result);
                Assert.Contains("To: heart@example.org", Assert.Single(mail.Messages()));
            }
        }
    }
}
