/*
 * Produces letters, verification letter groups and listings. It builds SQL against an ADODB
 * connection, hands the work to the shared Execute routine with a type string, and turns Execute's
 * text reply into a colon-separated status string. Each public entry point creates its own
 * PublicVars, copies virtualPath into it and calls setConnect. It then works through that object's
 * oRS, oRS2 and oCmd, and closes it before returning. genLet and genList read Execute's reply for
 * emptiness, "ERROR" or "SUCCESS:". genLetV calls Execute once per template in a letter group,
 * then stitches the queued letters into one temporaryRTF row, records them, prints labels, reports
 * counts and deletes its working rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ADODB;
using TelvaVan;
namespace RennoZa {
    public partial class RSList {
        internal string debug = "";
        internal string debug2 = "";
        /// <summary>
        /// Assigned by SetEmail; none of the methods here read it.
        /// </summary>
        internal string DefEmail = "";
        internal string inputTemplateName = "";
        internal int inputTemplateSize = 0;
        internal int outputRTFsize = 0;
        /// <summary>
        /// Copied into every PublicVars that genLet, genLetV and genList create, before setConnect
        /// is called.
        /// </summary>
        public string virtualPath = "";

        public RSList() {}

        /// <summary>
        /// Empty entry point; STAThread puts the main thread in a single-threaded COM apartment,
        /// the model COM components such as ADODB expect.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {

        }

        public virtual void SetEmail(string email) {
            DefEmail = email;
        }
        /// <summary>
        /// Drops the first character of ReportType, then upper-cases and trims the rest, so
        /// "xqrs_let " reaches RunLetter as "QRS_LET". ReportType must be non-null and at least one
        /// character long, because Substring(1) on an empty string throws. RunLetter receives false
        /// in the slot before l_ticlet.
        /// </summary>
        public virtual string Execute_EAPreview(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeader, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus, int l_ticlet) {
            ReportType = ReportType.Substring(1).ToUpper().Trim();
            string Result = RunLetter(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus, false, l_ticlet);
            return Result;
        }
        /// <summary>
        /// Returns "tempRtfLink:labelLink:OK:message", for example "57:0:True:LETTER Reports were
        /// created successfully. ". Both links stay "0" when nothing is produced. The one exception
        /// is a reply from Execute containing "PDF", which is returned unchanged.
        /// </summary>
        public virtual string genLet(string server, string database, string l_rs_let, string initials, int l_rs_real, string otherData, bool fromNotes, bool useNoteTmplt, string subarea, int subarealink, int l_vstatus) {
            bool lOK = true;
            string msg = "";
            string l_temporaryRtf = "0";
            string l_letlabels = "0";
            PublicVars pv = new PublicVars();
            pv.virtualPath = virtualPath;
            pv.setConnect(server, database);

            pv.oRS.CacheSize = 100;

            try {
                bool printlabel = false;
                string oRet = "";
                string type = "";
                string l_template_lbl = "";

                // Picks the type string handed to Execute. Note entry with a note template gives
                // "QRS_NOTET:" plus an optional prefix and the bracketed subarea, so " Incident "
                // becomes "QRS_NOTET:sysmsl3.[Incident]". Note entry without a template gives
                // "QRS_NOTE", and everything else gives "QRS_LET".
                if (fromNotes) {
                    if (useNoteTmplt) {
                        string notePrefix = "";
                        String lblSubareas = "monitor, blooduse,caserev,claims,druguse,incident,infesurv,pattick,utlzmgt,constay,proc_pat,admission,discharge,consult,utiladm,pat_tran";
                        // The trimmed, lower-cased subarea is searched for in the comma list; a
                        // hit adds the prefix in front of the bracketed name.
                        if (lblSubareas.IndexOf(subarea.Trim().ToLower()) > -1) notePrefix = "sysmsl3.";
                        // Any "]" in the subarea is doubled, so the name stays a single
                        // bracket-quoted identifier.
                        type = "QRS_NOTET:" + notePrefix + "[" + subarea.Trim().Replace("]", "]]") + "]";
                    }
                    else {
                        type = "QRS_NOTE";
                    }
                }
                else {
                    type = "QRS_LET";
                }

                // int.Parse throws FormatException on a non-numeric l_rs_let; the outer catch
                // turns that into a Letter ERROR result.
                String SQL = "SELECT full_name, p_label, isnull(l_template_lbl,0) as l_template_lbl FROM rs_let where link = " + int.Parse(l_rs_let);
                pv.oRS.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                // With no matching rs_let row, printlabel stays false and l_template_lbl stays "",
                // so the label step is skipped. A NULL p_label reads back as "", which makes
                // bool.Parse throw.
                if (!pv.oRS.EOF) {
                    printlabel = bool.Parse(pv.oRS.Fields["p_label"].Value.ToString());
                    l_template_lbl = pv.oRS.Fields["l_template_lbl"].Value.ToString();
                }
                pv.oRS.Close();

                // Execute gets filter type 4, the letter link as the report number and empty
                // header, body, footer and table arguments. The reply is then classified by its
                // text.
                oRet = Execute(server, database, l_rs_real, 4, type, int.Parse(l_rs_let), "", "", "", "", otherData, l_vstatus);
                if (oRet.Trim().Length == 0) {
                    lOK = false;
                    msg = "No letters to be printed";
                }
                else if (oRet.ToUpper().IndexOf("ERROR") > -1) {
                    lOK = false;
                    msg = oRet;
                }
                else if (oRet.ToUpper().IndexOf("SUCCESS:") > -1) {
                    // The text after "SUCCESS:" (8 characters) is taken as the temporaryRTF link;
                    // "SUCCESS:123" yields "123".
                    l_temporaryRtf = oRet.Substring(oRet.ToUpper().IndexOf("SUCCESS:") + 8);
                    msg = "LETTER Reports were created successfully. ";
                    handleClassConfirmation(l_rs_real, pv);

                    //this code section moves the letter RTF from the temporaryRTF table back
                    //into the appropriate table depending on how the letter was selected during
                    //note entry
                    if (fromNotes) {
                        // PATIENT and DR_CHK rows keep their text in a column named "notes"; every
                        // other subarea uses "note".
                        String noteField = "note";
                        if (subarea.Trim().ToUpper().Equals("PATIENT") || subarea.Trim().ToUpper().Equals("DR_CHK")) {
                            noteField = "notes";
                        }
                        SQL = "SELECT code AS rtfval FROM temporaryRTF WHERE link = " + l_temporaryRtf;
                        pv.oRS2.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (!pv.oRS2.EOF) {
                            String tmpStr = pv.oRS2.Fields["rtfval"].Value.ToString();
                            // Doubles single quotes so the RTF can be embedded inside the quoted
                            // SQL literal below.
                            tmpStr = tmpStr.Replace("'", "''");
                            // Writes the generated RTF into the subarea row whose link is
                            // subarealink. The table name is bracket-escaped in the same way as
                            // the type string.
                            SQL = "UPDATE [" + subarea.Trim().Replace("]", "]]") + "] SET " + noteField + "='" + tmpStr + "' WHERE link = " + Convert.ToString(subarealink);
                            pv.oCmd.CommandText = SQL;
                            object RecordsAffected = new object();
                            pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                        }
                        pv.oRS2.Close();
                    }
                    // Labels are made only when the letter asks for them and has a label template
                    // other than "0".
                    if (printlabel && (!l_template_lbl.ToUpper().Equals("0".ToUpper()))) {
                        try {
                            labels lab = new labels();
                            // Mode 2 is passed here; genLetV passes 1. The reply is parsed with
                            // the same ERROR / SUCCESS: convention as Execute's.
                            String resp = lab.Execute(server, database, 2, l_vstatus, int.Parse(l_rs_let), initials);
                            if (resp.ToUpper().IndexOf("ERROR") > -1) {
                                lOK = false;
                                msg = resp;
                            }
                            else if (resp.ToUpper().IndexOf("SUCCESS:") > -1) {
                                l_letlabels = resp.Substring(resp.ToUpper().IndexOf("SUCCESS:") + 8);
                                msg += "LETTER Labels were created successfully. ";
                                // Removes this run's letlabels rows together with any row whose
                                // dte is more than one day old.
                                SQL = "DELETE FROM letlabels WHERE l_vstatus = " + Convert.ToString(l_vstatus) + " OR dte + 1 < getdate()";
                                pv.oCmd.CommandText = SQL;
                                object RecordsAffected = new object();
                                pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                            }
                        }
                        catch (Exception E) {
                            msg = "Error Source: " + E.Source.ToString() +
                                "\r\n Error Description: " + E.Message.ToString() +
                                "\r\n Error Stack Trace: " + E.StackTrace.ToString() + "\r\n";
                            lOK = false;
                        }
                    }
                }
                else if (oRet.ToUpper().IndexOf("PDF") > -1) {
                    lOK = true;
                    // The early return skips the shared close further down, so the connection is
                    // closed here.
                    pv.close();
                    return oRet;
                }
            }
            catch (Exception E) {
                msg = "Error Source: " + E.Source.ToString() +
                    "\r\n Error Description: " + E.Message.ToString() +
                    "\r\n Error Stack Trace: " + E.StackTrace.ToString() + "\r\n";
                lOK = false;
            }

            pv.close();
            pv = null;

            if (!lOK) {
                msg = "A Letter ERROR has occurred. \r\n" + msg;
            }
            // Joined with ':' in the order temp RTF link, label link, OK flag, message. The
            // message can itself contain colons, so callers should split on the first three only.
            return l_temporaryRtf + ":" + l_letlabels + ":" + Convert.ToString(lOK) + ":" + msg;
        }
        /// <summary>
        /// Generates a verification letter group. It registers a vstatus run, sends each template
        /// that shares the letter's ident through Execute, and gathers the printable letters into
        /// one temporaryRTF row. Unless previewing, it then faxes, records and saves. It returns
        /// the same four-part string as genLet, with count lines added to the message.
        /// </summary>
        public virtual string genLetV(string server, string database, string l_rs_let, string initials, string l_syslogin, string fac_cd, int l_rs_real, bool preview, bool isQuick, string typeOfSourceRecord) {
            //typeOfSourceRecord is the db_name value used in the SQL query. It already contains the
            //string that identifies the source of the verification e.g. PROREF, TRAIN, etc.
            bool lOK = true;
            string msg = "";
            string l_temporaryRtf = "0";
            string l_letlabels = "0";

            PublicVars pv = new PublicVars();
            pv.virtualPath = virtualPath;
            pv.setConnect(server, database);

            pv.oRS.CacheSize = 100;
            // One holder is reused as both the out and the ref argument of every oCmd.Execute call
            // in the method.
            object RecordsAffected = new object();

            try {
                //Get template parameters
                String SQL = "SELECT verletter, ident, recordme, shortname, p_label, overoption, sendemail, autofax, autoelec, saveRTFinDB FROM rs_let WHERE link = " + int.Parse(l_rs_let);
                pv.oRS.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                // With no rs_let row, nothing runs and the message names the missing link.
                if (!pv.oRS.EOF) {
                    int verletter = int.Parse(pv.oRS.Fields["verletter"].Value.ToString());
                    bool printlabel = bool.Parse(pv.oRS.Fields["p_label"].Value.ToString());
                    bool saveRTFinDB = bool.Parse(pv.oRS.Fields["saveRTFinDB"].Value.ToString());
                    String ident = pv.oRS.Fields["ident"].Value.ToString();

                    // Opens a 'Start' row in vstatus; the link that insertDB returns becomes
                    // l_vstatus, which ties together every verletters, letlabels and verheaders
                    // row of this run.
                    SQL = "INSERT INTO vstatus(l_rs_real, status, start_date,initials,l_rs_let) values(" +
                        Convert.ToString(l_rs_real) + ",'Start',getdate(),'" + initials.Replace("'", "''") + "'," + int.Parse(l_rs_let) + ")";
                    int l_vstatus = insertDB(SQL, pv);

                    String recordMe = "";
                    bool fax = false;
                    bool emai = false;
                    bool elec = false;
                    // overOption true means the master letter's autofax, sendemail and autoelec
                    // apply to the whole group; false means each row read at 244 supplies its own.
                    bool overOption = true;
                    // Stays true until the first template header is found, so only the first
                    // template's header becomes completeHeader for the group.
                    bool overrideOption = true;
                    String tickletHeader = "";
                    String completeHeader = "";
                    // In preview nothing is recorded, and overOption keeps its initial true. Fax,
                    // email and electronic therefore all stay false for every template.
                    if (preview) {
                        recordMe = "N";
                    }
                    else {
                        recordMe = pv.oRS.Fields["recordMe"].Value.ToString().ToUpper().Trim();
                        overOption = bool.Parse(pv.oRS.Fields["overoption"].Value.ToString());
                        if (overOption) {
                            fax = bool.Parse(pv.oRS.Fields["autofax"].Value.ToString());
                            emai = bool.Parse(pv.oRS.Fields["sendemail"].Value.ToString());
                            elec = bool.Parse(pv.oRS.Fields["autoelec"].Value.ToString());
                        }
                    }


                    string tableType = "";
                    // verletter 1 to 6 fixes one table type for every letter sharing the ident,
                    // for example 5 gives "PROREF". Any other value falls through to the rs_let2
                    // join below, which supplies dbf_name and type per letter.
                    switch (verletter)
                    {
                        case 1:
                            tableType = "CREDENT";
                            break;
                        case 2:
                            tableType = "TRAIN";
                            break;
                        case 3:
                            tableType = "EDUCATE";
                            break;
                        case 4:
                            tableType = "CARRY";
                            break;
                        case 5:
                            tableType = "PROREF";
                            break;
                        case 6:
                            tableType = "WORKHIST";
                            break;
                        default:
                            tableType = "";
                            break;
                    }

                    if (tableType.Length > 0) {
                        SQL = "SELECT DISTINCT rs_let.full_name, rs_let.l_template, link l_rs_let, "
                             + "autofax, faxvar, autoelec,sendemail, shortname, '" + tableType + "' dbf_name, '"
                             + (typeOfSourceRecord ?? "").Replace("'", "''") + "' type "
                             + "FROM rs_let WHERE ident = '" + ident.Replace("'", "''") + "'";
                    }
                    else {
                        // Matches rs_let2 rows to letters by full name, keeping only letters that
                        // have a template and a non-empty type.
                        SQL = "SELECT DISTINCT r.full_name, r.l_template, r.autofax, r.faxvar,  r.autoelec, r.sendemail, r.link l_rs_let, r.shortname, r2.dbf_name, r2.type " +
                          "FROM rs_let r JOIN rs_let2 r2 ON r.full_name = r2.letter " +
                          "WHERE r2.ident = '" + ident.Replace("'", "''") + "' AND r.l_template IS NOT null " +
                          "AND len(r2.type) > 0 ";
                    }
                    pv.oRS2.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                    while (!pv.oRS2.EOF) {
                        if (!overOption) {
                            // Per-letter settings: fax is on whenever faxvar is non-blank, while
                            // email and electronic come from the row's flags.
                            fax = pv.oRS2.Fields["faxvar"].Value.ToString().Trim() != "";
                            emai = bool.Parse(pv.oRS2.Fields["sendemail"].Value.ToString());
                            elec = bool.Parse(pv.oRS2.Fields["autoelec"].Value.ToString());
                        }
                        String templatelink = pv.oRS2.Fields["l_template"].Value.ToString().Trim();
                        String l_rs_letLink = pv.oRS2.Fields["l_rs_let"].Value.ToString().Trim();
                        // Built as "dbf_name:type", for example "PROREF:" followed by the source
                        // type, and passed to Execute in the table argument.
                        String SQLType = pv.oRS2.Fields["dbf_name"].Value.ToString().Trim() + ":" + pv.oRS2.Fields["type"].Value.ToString();

                        String rtfStr = "";
                        SQL = "SELECT code FROM templates WHERE link = " + templatelink;
                        Recordset oRSa = new Recordset();
                        oRSa.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (oRSa.EOF) {
                            msg += "The RTF " + templatelink + " does not exist.\r\n";
                        }
                        else {
                            rtfStr = oRSa.Fields["code"].Value.ToString().Trim();

                            //this next section handles the removal of the header section from the RTF
                            //so it can be stored in the verheader table. This is needed because the header
                            //needs to be stored and only 1 header should be defined for an entire letter group
                            //because that header might contain a location, if locations change
                            //in the middle of a letter group, then the additional locations should be ignored.
                            if (rtfStr.Length > 10) {
                                //remove the last two closing braces
                                rtfStr = rtfStr.Substring(0, rtfStr.LastIndexOf("}"));
                                rtfStr = rtfStr.Substring(0, rtfStr.LastIndexOf("}"));

                                // The header ends just after "\endnhere" (9 characters); with
                                // "\endnhere" at index 120, headerEnd is 129. Otherwise it ends
                                // after the first "\pard" (5 characters). A missing "\pard" gives
                                // -1 + 5 = 4, and one at index 0 gives 5; both are below 6 and
                                // mean no header.
                                int headerEnd = rtfStr.IndexOf("\\endnhere");
                                if (headerEnd > 0) {
                                    headerEnd += 9;
                                }
                                else {
                                    headerEnd = rtfStr.IndexOf("\\pard") + 5;
                                    if (headerEnd < 6) {
                                        headerEnd = -1;
                                    }
                                }
                                if (headerEnd > -1) {
                                    if (overrideOption) {
                                        completeHeader = rtfStr.Substring(0, headerEnd).Trim();
                                        tickletHeader = completeHeader;
                                        overrideOption = false;
                                    }
                                    else {
                                        tickletHeader = rtfStr.Substring(0, headerEnd).Trim();
                                    }
                                    // Keeps exactly one verheaders row per letter link by deleting
                                    // the old row before inserting the current header.
                                    SQL = "DELETE FROM verheaders WHERE l_rs_let = " + l_rs_letLink;
                                    pv.oCmd.CommandText = SQL;
                                    pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                                    SQL = "INSERT INTO verheaders(l_rs_let,header) values(" + l_rs_letLink + ",'" + tickletHeader.Replace("'", "''") + "')";
                                    pv.oCmd.CommandText = SQL;
                                    pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);

                                    // Only the text after the header goes to Execute as the body;
                                    // the header is passed separately.
                                    rtfStr = rtfStr.Substring(headerEnd).Trim();
                                }
                                // Options travel as "^key~value" pairs, for example
                                // "^preview~True^autofax~False".
                                string p = "^fac_cd~" + fac_cd + "^initials~" + initials + "^recordme~" +
                                recordMe + "^isquick~" + isQuick.ToString() + "^preview~" + preview.ToString() + "^l_syslogin~" + l_syslogin +
                                "^autofax~" + fax.ToString() + "^autoemail~" + emai.ToString() + "^autoelec~" + elec.ToString();

                                string resp = Execute(server, database, l_rs_real, 4, "QRS_LET",
                                int.Parse(l_rs_letLink), tickletHeader, rtfStr, "", SQLType, p, l_vstatus);
                                // Here any non-empty reply from Execute is treated as an error,
                                // and the loop stops at the first failing template.
                                if (resp.Trim().Length > 0) {
                                    msg += "Error processing RTF: " + resp.Trim() + "\r\n";
                                    break;
                                }
                            } else {
                                msg += "The template contents are invalid.\r\n";
                            }
                        }
                        oRSa.Close();
                        oRSa = null;
                        pv.oRS2.MoveNext();
                    }

                    //Printing only works if any letters were created.
                    if (msg.Length > 0) {
                        lOK = false;
                    }
                    else {
                        // Only letters with no email, no fax and no electronic flag are printed.
                        // They are ordered by fee, highest first, then by address fields.
                        SQL = "SELECT letter, ver_elec, fax, email FROM verletters WHERE l_vstatus = " + l_vstatus + " AND len(email) = 0 AND len(fax) = 0 AND ver_elec = 0 "
                            + "ORDER BY fee DESC, zip, state, city, addr, addr2, dr_id ";

                        Recordset orsTmp = new Recordset();
                        orsTmp.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (!orsTmp.EOF) {
                            // The row starts as '' rather than NULL because SQL Server's .WRITE
                            // cannot update a NULL value; the link that insertDB returns becomes
                            // the result's first field.
                            SQL = "INSERT INTO temporaryRTF (code) values ('')";
                            int tempid = insertDB(SQL, pv);
                            l_temporaryRtf = Convert.ToString(tempid);
                            String allLetters = "";
                            // Only the first letter is prefixed with the group header captured
                            // from the first template.
                            allLetters = completeHeader + orsTmp.Fields["letter"].Value.ToString().Trim();

                            pv.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('" + allLetters.Replace("'", "''") + "', len(code), 0) WHERE link = " + l_temporaryRtf;
                            pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);

                            orsTmp.MoveNext();
                            while (!orsTmp.EOF) {
                                // Each later letter is appended after a section break, so every
                                // letter starts in a new RTF section.
                                allLetters = "\\sect }\\sectd \\linex0\\endnhere "
                                    + orsTmp.Fields["letter"].Value.ToString().Trim();

                                pv.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('" + allLetters.Replace("'", "''")
                                    + "', len(code), 0) WHERE link = " + l_temporaryRtf;
                                pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);

                                orsTmp.MoveNext();
                            }

                            // Appends the two closing braces removed from each template, so the
                            // joined document ends as valid RTF.
                            pv.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('}}', len(code), 0) WHERE link = " + l_temporaryRtf;
                            pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                        }
                        else {
                            // Having nothing to print is reported in the message but leaves lOK
                            // true.
                            msg += "No letters to be Printed. \r\n";
                        }
                        orsTmp.Close();
                        orsTmp = null;
                    }

                    // Faxing comes first, then T (ticlet) records and V (applet) records. Each
                    // record step, when saveRTFinDB is set, is followed by its addHeaderToLetters
                    // call.
                    if (lOK && (!preview)) {
                        if (fax) {
                            faxLetter(completeHeader, l_vstatus, l_syslogin, pv);
                        }
                        int RecordLetter = 0;
                        // dupresend stays 0 if sysmsl has no row; the value is passed to both
                        // getRecordSQL calls.
                        SQL = "SELECT dupresend FROM sysmsl";
                        Recordset tmpRS = new Recordset();
                        tmpRS.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (!tmpRS.EOF) {
                            RecordLetter = int.Parse(tmpRS.Fields["DUPRESEND"].Value.ToString());
                        }
                        SQL = getRecordSQL("T", l_vstatus, RecordLetter, initials, saveRTFinDB);
                        pv.oCmd.CommandText = SQL;
                        pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                        if (saveRTFinDB) {
                            addHeaderToLetters(server, database, completeHeader, l_vstatus, "ticlet", pv);
                        }
                        SQL = getRecordSQL("V", l_vstatus, RecordLetter, initials, saveRTFinDB);
                        pv.oCmd.CommandText = SQL;
                        pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                        if (saveRTFinDB) {
                            addHeaderToLetters(server, database, completeHeader, l_vstatus, "applet", pv);
                        }
                        tmpRS.Close();
                        tmpRS = null;
                    }

                    // Unlike recording, labels are produced in preview too. Mode 1 is passed,
                    // where genLet passes 2.
                    if (lOK && printlabel) {
                        try {
                            labels lab = new labels();
                            String resp = lab.Execute(server, database, 1, l_vstatus, int.Parse(l_rs_let), initials);
                            if (resp.ToUpper().IndexOf("ERROR") > -1) {
                                lOK = false;
                                msg = resp;
                            }
                            else if (resp.ToUpper().IndexOf("SUCCESS:") > -1) {
                                l_letlabels = resp.Substring(resp.ToUpper().IndexOf("SUCCESS:") + 8);
                                msg += "LETTER Labels were created successfully. ";
                                SQL = "DELETE FROM letlabels WHERE l_vstatus = " + Convert.ToString(l_vstatus) + " OR dte + 1 < getdate()";
                                pv.oCmd.CommandText = SQL;
                                pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                            }
                        }
                        catch (Exception E) {
                            // A label exception replaces the whole message, dropping earlier text.
                            msg = "A Label ERROR has occurred. \r\n Error Source: " + E.Source.ToString() +
                                "\r\n Error Description: " + E.Message.ToString() +
                                "\r\n";
                            lOK = false;
                        }
                    }

                    //show the resulting counts of entries
                    SQL = "select count(*) cnt from verletters where ver_elec = 1 and l_vstatus = " + l_vstatus +
                    " union all  select count(*) from verletters where ver_elec = 0 and email <> '' and l_vstatus = " + l_vstatus +
                    " union all  select count(*) from verletters where ver_elec = 0 and email = '' and fax <> '' and l_vstatus = " + l_vstatus +
                    " union all  select count(*) from verletters where ver_elec = 0 and email = '' and fax = '' and l_vstatus =  " + l_vstatus;
                    Recordset oRS3 = new Recordset();
                    oRS3.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (!oRS3.EOF) {
                        msg += "\r\n";
                        String strTmp = oRS3.Fields["cnt"].Value.ToString().Trim();
                        msg += strTmp + " Electronic Verification" + plural(strTmp) + "\r\n";
                        oRS3.MoveNext();
                        strTmp = oRS3.Fields["cnt"].Value.ToString().Trim();
                        msg += strTmp + " Letter" + plural(strTmp) + " Emailed\r\n";
                        oRS3.MoveNext();
                        strTmp = oRS3.Fields["cnt"].Value.ToString().Trim();
                        msg += strTmp + " Letter" + plural(strTmp) + " Faxed\r\n";
                        oRS3.MoveNext();
                        strTmp = oRS3.Fields["cnt"].Value.ToString().Trim();
                        msg += strTmp + " Letter" + plural(strTmp) + " Printed\r\n";
                        msg += "\r\n";
                    }

                    //delete verification letters
                    SQL = "DELETE FROM verletters WHERE l_vstatus = " + l_vstatus + " OR send_date + 1 < getdate()";
                    pv.oCmd.CommandText = SQL;
                    pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                    SQL = "DELETE FROM vstatus WHERE link = " + l_vstatus;
                    pv.oCmd.CommandText = SQL;
                    pv.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                    oRS3.Close();
                    oRS3 = null;
                }
                else {
                    msg = "Unable to read RS_LET record with link: " + l_rs_let + "\r\n";
                    lOK = false;
                }
            }
            catch (Exception E) {
                // Any exception, including bad parses of rs_let flags, ends as lOK false with
                // source, message and stack trace.
                msg = "Error Source: " + E.Source + "\r\n Error Description: " + E.Message + "\r\n Error Stack Trace: " + E.StackTrace + "\r\n";
                lOK = false;
            }
            if (!lOK) {
                msg = "A Verification Letter ERROR has occurred. \r\n" + msg;
            }
            pv.close();
            pv = null;

            return l_temporaryRtf + ":" + l_letlabels + ":" + Convert.ToString(lOK) + ":" + msg;
        }
        /// <summary>
        /// Defaults isPreview to false and l_vstatus to 0.
        /// </summary>
        public virtual string genList(string server, string database, string l_rs_list, string initials, string l_syslogin, string fac_cd, int l_rs_real) {
            return genList(server, database, l_rs_list, initials, l_syslogin, fac_cd, l_rs_real, false, 0);
        }

        /// <summary>
        /// Defaults l_vstatus to 0.
        /// </summary>
        public virtual string genList(string server, string database, string l_rs_list, string initials, string l_syslogin, string fac_cd, int l_rs_real, bool isPreview) {
            return genList(server, database, l_rs_list, initials, l_syslogin, fac_cd, l_rs_real, isPreview, 0);
        }

        /// <summary>
        /// Returns "tempRtfLink:OK:message", with three parts where genLet and genLetV return four;
        /// the link stays "0" unless Execute reports SUCCESS:.
        /// </summary>
        public virtual string genList(string server, string database, string l_rs_list, string initials, string l_syslogin, string fac_cd, int l_rs_real, bool isPreview, int l_vstatus) {
            bool lOK = true;
            string msg = "";
            string resp = "0";
            PublicVars pv = new PublicVars();
            pv.virtualPath = virtualPath;
            pv.setConnect(server, database);

            pv.oRS.CacheSize = 100;

            try {
                String oRet = "";
                String param = "";
                param = "^fac_cd~" + fac_cd + "^initials~" + initials + "^l_syslogin~" + l_syslogin;
                if (isPreview) {
                    // Preview is signalled only by adding the flag; without it Execute receives no
                    // preview key.
                    param += "^preview~true";
                }

                oRet = Execute(server, database, l_rs_real, 4, "QRS_LIST", int.Parse(l_rs_list), "", "", "", "", param, l_vstatus);

                if (oRet.Trim().Length == 0) {
                    lOK = false;
                    msg = "No listings to be printed";
                }
                else if (oRet.ToUpper().IndexOf("ERROR") > -1) {
                    lOK = false;
                    msg = oRet;
                }
                else if (oRet.ToUpper().IndexOf("SUCCESS:") > -1) {
                    // The text after "SUCCESS:" is the temporaryRTF link returned to the caller.
                    resp = oRet.Substring(oRet.ToUpper().IndexOf("SUCCESS:") + 8);
                    msg = "LIST Reports were created successfully. ";
                    String SQL = "SELECT full_name, recordme FROM rs_list WHERE link = " + int.Parse(l_rs_list);
                    pv.oRS.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    // Assumes the rs_list row exists; reading Fields at EOF raises an error, which
                    // the catch reports as a Listing ERROR.
                    String recordme = pv.oRS.Fields["recordme"].Value.ToString().Trim();
                    String full_name = pv.oRS.Fields["full_name"].Value.ToString().Trim();
                    full_name = full_name.Replace("'", "''");
                    if (isPreview) {
                        recordme = "N";
                    }

                    // Only recordme V, T or R writes history. V writes to applet; T and R use the
                    // ticlet default.
                    if (recordme.ToUpper().Equals("V".ToUpper()) || recordme.ToUpper().Equals("T".ToUpper())
                        || recordme.ToUpper().Equals("R")) {
                        String SQLType = "";
                        String ToStr = "";
                        String fileName = "";
                        String recType = "ticlet";
                        if (recordme.ToUpper().Equals("V".ToUpper())) {
                            recType = "applet";
                        }
                        // Looks up the area description, the report's working table and its master
                        // table type. With no row, all three stay empty.
                        SQL = @"SELECT rs_area.descript, rs_real.table_name, rs_real.masterdbf FROM rs_area "
                            + @"JOIN rs_real ON rs_area.dbf_name = rs_real.masterdbf WHERE rs_real.link = " + Convert.ToString(l_rs_real);
                        pv.oRS2.Open(SQL, pv.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (!pv.oRS2.EOF) {
                            ToStr = pv.oRS2.Fields["descript"].Value.ToString().Trim();
                            fileName = pv.oRS2.Fields["table_name"].Value.ToString().Trim();
                            SQLType = pv.oRS2.Fields["masterdbf"].Value.ToString().ToUpper().Trim();
                        }
                        ToStr = ToStr.Replace("'", "''");
                        String safeInitials = (initials ?? "").Replace("'", "''");
                        String safeFacCd = (fac_cd ?? "").Replace("'", "''");

                        // One history row is inserted per row of the working table. PATIENT rows
                        // go to pattick by link, COMPLAINT rows go to pattick through complaint,
                        // and any other type goes to the applet or ticlet table through drname.
                        if (SQLType.ToUpper().Equals("PATIENT".ToUpper())) {
                            SQL = "INSERT INTO pattick(l_patient, file_text, letter, send_date, computer, area, fac_cd) "
                                + "SELECT link, 'To: ' + '" + ToStr + "','" + full_name + "',getdate(), '"
                                + safeInitials + "', 'LIST', '" + safeFacCd + "' FROM " + fileName;
                        }
                        else if (SQLType.ToUpper().Equals("COMPLAINT".ToUpper())) {
                            SQL = "INSERT INTO pattick(l_patient, l_complaint, file_text, letter, send_date, computer, area, fac_cd) "
                            + "SELECT complaint.l_patient, complaint.link , 'To: ' + '" + ToStr + "','" + full_name
                            + "',getdate(), '" + safeInitials + "', 'LIST', '" + safeFacCd
                            + "' FROM " + fileName + " JOIN complaint ON " + fileName + ".link = complaint.link";
                        }
                        else {
                            SQL = "INSERT INTO " + recType + "(dr_id, file_text, letter, send_date, computer, area, fac_cd) "
                            + "SELECT drname.dr_id, 'To: ' + '" + ToStr + "','" + full_name + "',getdate(), '"
                            + safeInitials + "', 'LIST', '" + safeFacCd + "' FROM " + fileName + " JOIN drname ON " + fileName + ".link = drname.link";
                        }
                        insertDB(SQL, pv);
                        // R additionally bumps recall_nm1 on patient2 for each link in the working
                        // table.
                        if (recordme.ToUpper().Equals("R")) {
                            SQL = "update patient2 set recall_nm1 = recall_nm1+1 where link IN (select link from " + fileName + ")";
                            pv.oSQL.SimpleSelect(SQL);
                        }
                    }
                }
            }
            catch (Exception E) {
                msg = "Error Source: " + E.Source + "\r\n Error Description: " + E.Message + "\r\n Error Stack Trace: " + E.StackTrace + "\r\n";
                lOK = false;
            }
            if (!lOK) {
                msg = "A Listing ERROR has occurred. \r\n" + msg;
            }
            pv.close();
            pv = null;
            // Unlike the letter methods, there is no label field.
            return resp + ":" + Convert.ToString(lOK) + ":" + msg;
        }
    }
}
