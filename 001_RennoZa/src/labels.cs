/*
 * Builds one RTF document of mailing labels for a letter run and stores it as a new TemporaryRTF
 * row. It first reads the letter's label template id, fetches that template's RTF through
 * GenFunc.GetRTFfromDB and has RTFDoc split it into header and document format. It then appends
 * each label text of the run in link order. One PublicVars connection serves every query and is
 * closed in the finally block whatever the outcome. Failures come back as strings beginning
 * "Error:" rather than as exceptions.
 */
using System;
using System.Text;
using ADODB;

namespace RennoZa
{
    /// <summary>
    /// Mailing labels of a letter run: the labels kept in letlabels for the run (l_vstatus) are printed
    /// in the label template of the letter (rs_let.l_template_lbl) into TemporaryRTF.
    /// </summary>
    public class labels
    {
        /// <summary>
        /// Returns "Success:" and the TemporaryRTF link of the labels, or "Error: ...".
        /// mode 1 prints each label on a page of its own, any other mode one after another.
        /// </summary>
        public virtual string Execute(string server, string db, int mode, int l_vstatus, int l_rs_let, string initials)
        {
            PublicVars loPubVar = new PublicVars();
            try
            {
                loPubVar.setConnect(server, db);
                Recordset loRS = new Recordset();
                loRS.Open("select l_template_lbl from rs_let where link = " + l_rs_let, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (loRS.EOF)
                {
                    loRS.Close();
                    return "Error: no letter " + l_rs_let;
                }
                int lnTemplate = int.Parse(loRS.Fields["l_template_lbl"].Value.ToString());
                loRS.Close();

                string lcTemplate = GenFunc.GetRTFfromDB(loPubVar.oCmd, lnTemplate, "templates");
                if (lcTemplate.StartsWith("Error:"))
                {
                    return lcTemplate;
                }
                RTFDoc loDoc = new RTFDoc(lcTemplate);
                if (loDoc.getRTFHeader().StartsWith("Error:"))
                {
                    return loDoc.getRTFHeader();
                }
                // The labels replace the template's body: only its header and format are reused,
                // and the brace added after the loop ends the document.
                StringBuilder lcLabels = new StringBuilder(loDoc.getRTFHeader() + loDoc.getDocFormat());
                int lnCount = 0;
                loRS.Open("select label from letlabels where l_vstatus = " + l_vstatus + " order by link", loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                while (!loRS.EOF)
                {
                    // The separator goes between labels, never before the first. With three labels
                    // and mode 1 the text is label1 \page label2 \page label3.
                    if (lnCount > 0)
                    {
                        lcLabels.Append(mode == 1 ? "\\page " : "\\par \\par ");
                    }
                    lcLabels.Append(loRS.Fields["label"].Value.ToString().Trim());
                    lnCount++;
                    loRS.MoveNext();
                }
                loRS.Close();
                if (lnCount == 0)
                {
                    return "Error: no labels for run " + l_vstatus;
                }
                lcLabels.Append("}");

                // The row is inserted empty to obtain its link, then filled by an UPDATE with
                // single quotes doubled so the RTF can sit inside the SQL literal.
                int lnLink = loPubVar.oSQL.Insert_Record("insert into TemporaryRTF (code) values('')");
                loPubVar.oCmd.CommandType = CommandTypeEnum.adCmdText;
                loPubVar.oCmd.CommandText = "UPDATE TemporaryRTF SET code = '" + lcLabels.ToString().Replace("'", "''") + "' WHERE link = " + lnLink;
                object RecordsAffected = new object();
                loPubVar.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                return "Success:" + lnLink;
            }
            catch (Exception e)
            {
                return "Error: " + e.Message;
            }
            finally
            {
                loPubVar.close();
            }
        }
    }
}
