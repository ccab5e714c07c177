/*
 * Builds export layouts and runs report requests for RSList. genExport reads one exports row and
 * its ordered exp_fiel rows, turns each field into a #...# tag, and joins the tags into a layout
 * line. It passes that layout to Execute as "QEXPORTS", counts the "~~~"-separated records that
 * come back, saves a run summary on the exports row and writes the text to a file. Execute removes
 * a leading Q from the report type, opens a reporter_audit row through CreateAudit, and sends the
 * request to one Run* method chosen by filter type and report type. It then closes the audit row
 * through UpdateAudit with the result text.
 */
namespace RennoZa
{
    using System;
    using System.IO;
    using ADODB;
    using TelvaVan;
    using RennoZa;

    public partial class RSList
    {
        /// <summary>
        /// Returns "True|message|file|url" or "False|message|file|url". Any exception, including a
        /// non-numeric l_exports or a non-boolean flag column, is caught and turned into a False
        /// result rather than thrown.
        /// </summary>
        public virtual string genExport(string server, string database, string l_exports, string initials, string l_syslogin, string fac_cd, int l_rs_real)
        {
            string sql;
            string cExportText = "";
            StreamWriter writer;
            bool lOK = true;
            string message = "";
            string cExportFile = "";
            string cExportUrl = "";
            // Starts as null so the finally block can tell whether the connection object was ever
            // created.
            PublicVars vars = null;
            try
            {
                DateTime dStarted = DateTime.Now;
                vars = new PublicVars();
                vars.virtualPath = virtualPath;
                vars.setConnect(server, database);
                vars.oRS.CacheSize = 100;
                // Caret-separated key~value pairs. For example, fac_cd "A1", initials "AB" and
                // l_syslogin "7" give "^fac_cd~A1^initials~AB^l_syslogin~7". CreateAudit later
                // reads the l_syslogin key from this text.
                string cOtherData = "^fac_cd~" + fac_cd + "^initials~" + initials + "^l_syslogin~" + l_syslogin;
                // The value goes through int and back, so " 42" becomes "42" and the text joined
                // into the queries below is an integer literal. Non-numeric input throws here and
                // lands in the catch.
                l_exports = Convert.ToInt32(l_exports).ToString();

                sql = "SELECT * FROM exports WHERE link = " + l_exports;
                // oRS holds the export header row and stays open for the whole method. delimiter,
                // type, mellavexConnect, out_name, addnew, begining and ending are all read from
                // it further down.
                vars.oRS.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                if (vars.oRS.EOF)
                {
                    message = "EXPORTS record does not exist.";
                    lOK = false;
                }
                else
                {
                    // The left join adds rs_dbf and imp_name, which are empty when no rs_field row
                    // matches. ORDER BY ord sets the order of the entries in the layout.
                    sql = "SELECT exp_fiel.*, rsf.dbf_name AS rs_dbf, rsf.imp_name FROM exp_fiel LEFT JOIN rs_field rsf ON rsf.link = exp_fiel.l_rs_field WHERE  exp_fiel.l_exports = " + l_exports + " ORDER BY ord ";
                    vars.oRS2.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS2.EOF)
                    {
                        message = "EXP_FIEL records do not exist.";
                        lOK = false;
                    }
                    else
                    {
                        string cVarTag = "";
                        cExportText = "";
                        string cLayout = "";
                        string cFilter = "";
                        
                        vars.delimiter = vars.oRS.Fields["delimiter"].Value.ToString().Trim();
                        while (!vars.oRS2.EOF)
                        {
                            // A row whose rsfield is UDFTXT1, in any letter case, adds its
                            // full_name text as it stands instead of a tag.
                            if (vars.oRS2.Fields["rsfield"].Value.ToString().Trim().ToLower().ToUpper().Equals("UDFTXT1"))
                            {
                                cVarTag = vars.oRS2.Fields["full_name"].Value.ToString().Trim();
                            }
                            else
                            {
                                // Each modifier below is appended in a fixed order, and the tag is
                                // closed with "#". Example: rsfield LNAME, RMOD 2, blank AMOD,
                                // occurs 1, mellavexConnect false, l_maps 5, type "2" and XOn
                                // false give "#LNAME:R2:LTM1:CMP5#".
                                cVarTag = "#" + vars.oRS2.Fields["rsfield"].Value.ToString().Trim();
                                // RMOD is parsed as an int, so a zero value adds nothing and a
                                // non-numeric value throws into the catch.
                                if (int.Parse(vars.oRS2.Fields["RMOD"].Value.ToString()) != 0)
                                {
                                    cVarTag = cVarTag + ":R" + vars.oRS2.Fields["RMOD"].Value.ToString().Trim();
                                }
                                if (vars.oRS2.Fields["AMOD"].Value.ToString().Trim().Length > 0)
                                {
                                    cVarTag = cVarTag + ":A" + vars.oRS2.Fields["AMOD"].Value.ToString().Trim();
                                }
                                if (!vars.oRS2.Fields["vFilter"].Value.ToString().Trim().Equals(""))
                                {
                                    cFilter = vars.oRS2.Fields["vFilter"].Value.ToString().Trim();
                                    // Keeps the text after the first "=". With no "=" in the
                                    // value, IndexOf returns -1 and the whole value is kept.
                                    cFilter = cFilter.Substring(cFilter.IndexOf("=") + 1);
                                    if (cFilter.Trim() != "")
                                    {
                                        // The full vFilter value is appended, not just the part
                                        // after "=". "X=5" gives ":FILX=5", while "X=" adds
                                        // nothing.
                                        cVarTag = cVarTag + ":FIL" + vars.oRS2.Fields["vFilter"].Value.ToString().Trim();
                                    }
                                }

                                cVarTag = cVarTag + ":LTM" + vars.oRS2.Fields["occurs"].Value.ToString().Trim();
                                // The header's mellavexConnect flag selects the source of the CMP
                                // modifier. When true, a maps row is looked up by
                                // "rs_dbf/imp_name" and ":CMP-" plus its link is added only if one
                                // is found. Otherwise ":CMP" plus l_maps is added.
                                if (bool.Parse(vars.oRS.Fields["mellavexConnect"].Value.ToString()))
                                {
                                    string cRsDbf = vars.oRS2.Fields["rs_dbf"].Value.ToString().Trim();
                                    string cImpName = vars.oRS2.Fields["imp_name"].Value.ToString().Trim();
                                    string cMapName = cRsDbf + "/" + cImpName;
                                    // Single quotes are doubled so the map name stays inside the
                                    // SQL string literal.
                                    sql = "SELECT link FROM maps WHERE full_name = '" + cMapName.Replace("'", "''") + "' ";
                                    Recordset rs2 = new Recordset();
                                    rs2.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                                    if (!rs2.EOF)
                                    {
                                        cVarTag = cVarTag + ":CMP-" + rs2.Fields["LINK"].Value.ToString().Trim();
                                    }
                                    rs2.Close();
                                    rs2 = null; //object set to null
                                }
                                else if (vars.oRS2.Fields["l_maps"].Value.ToString() != null)
                                {
                                    cVarTag = cVarTag + ":CMP" + vars.oRS2.Fields["l_maps"].Value.ToString().Trim();
                                }
                                if (!vars.oRS2.Fields["convrt"].Value.ToString().Trim().Equals(""))
                                {
                                    cVarTag = cVarTag + ":LCH" + vars.oRS2.Fields["convrt"].Value.ToString().Trim();
                                }
                                if (vars.oRS2.Fields["f_mat"].Value.ToString().Trim() != "")
                                {
                                    cVarTag = cVarTag + ":FMT" + vars.oRS2.Fields["f_mat"].Value.ToString().Trim();
                                }
                                // Only header type "1" adds the ":LSZ" length modifier.
                                if (vars.oRS.Fields["type"].Value.ToString().Trim().ToUpper().Equals("1"))
                                {
                                    cVarTag = cVarTag + ":LSZ" + vars.oRS2.Fields["len"].Value.ToString().Trim();
                                }
                                // XOn gates a marker: ":H" when HOn is set, else ":X". That is
                                // followed by "O" when overrideON is set, else by T'<osch_type>'
                                // when osch_type is non-blank. XOn true, HOn false and osch_type
                                // "AB" give ":XT'AB'".
                                if (bool.Parse(vars.oRS2.Fields["XOn"].Value.ToString()))
                                {
                                    if (bool.Parse(vars.oRS2.Fields["HOn"].Value.ToString()))
                                    {
                                        cVarTag = cVarTag + ":H";
                                    }
                                    else
                                    {
                                        cVarTag = cVarTag + ":X";
                                    }
                                    if (bool.Parse(vars.oRS2.Fields["overrideON"].Value.ToString()))
                                    {
                                        cVarTag = cVarTag + "O";
                                    }
                                    else if (vars.oRS2.Fields["osch_type"].Value.ToString().Trim() != "")
                                    {
                                        cVarTag = cVarTag + "T'" + vars.oRS2.Fields["osch_type"].Value.ToString().Trim() + "'";
                                    }
                                }
                                cVarTag = cVarTag + "#";
                            }
                            // For type "1" the entries are joined with no separator. Every other
                            // type puts the delimiter before each entry, the first one included.
                            if (vars.oRS.Fields["type"].Value.ToString().Trim().ToUpper().Equals("1"))
                            {
                                cExportText = cExportText + cVarTag;
                            }
                            else
                            {
                                cExportText = cExportText + vars.delimiter + cVarTag;
                            }
                            vars.oRS2.MoveNext();
                        }
                        // Type "2" removes the delimiter placed before the first entry. When the
                        // delimiter is quote-comma-quote, the line is also wrapped in quotes: A
                        // and B become "A","B". Other types keep the leading delimiter.
                        if (vars.oRS.Fields["type"].Value.ToString().Trim().ToUpper().Equals("2"))
                        {
                            cExportText = cExportText.Substring(vars.delimiter.Length);
                            if (vars.delimiter == "\",\"")
                            {
                                cExportText = '"' + cExportText + '"';
                            }
                        }
                        
                        // Only the first sysmsl2 row is read, for the file system folder and the
                        // matching web path.
                        sql = "SELECT exportPath, exportHTTPPATH FROM sysmsl2";
                        Recordset rsPaths = new Recordset();
                        rsPaths.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                        // The "~~~" suffix marks the end of the layout line in the buffer handed
                        // to Execute.
                        cLayout = cExportText + "~~~";
                        string cExportPath = rsPaths.Fields["exportPath"].Value.ToString().Trim();
                        string cExportHttpPath = rsPaths.Fields["exportHTTPpath"].Value.ToString().Trim();
                        string cOutName = vars.oRS.Fields["out_name"].Value.ToString().Trim();
                        // A trailing separator is added when missing: the file path gets the
                        // platform separator and the web path gets "/". An empty path stays empty,
                        // which leaves the file name relative.
                        if (cExportPath.Length > 0)
                        {
                            string cLastChar = cExportPath.Substring(cExportPath.Length - 1);
                            if ((cLastChar != @"\") && (cLastChar != "/"))
                            {
                                cExportPath = cExportPath + Path.DirectorySeparatorChar;
                            }
                        }
                        if (cExportHttpPath.Length > 0)
                        {
                            string cLastChar = cExportHttpPath.Substring(cExportHttpPath.Length - 1);
                            if ((cLastChar != @"\") && (cLastChar != "/"))
                            {
                                cExportHttpPath = cExportHttpPath + "/";
                            }
                        }
                        // One leading slash or backslash is removed from out_name so the joined
                        // path and URL have no doubled separator.
                        if (cOutName.IndexOf(@"\") == 0 || cOutName.IndexOf("/") == 0)
                        {
                            cOutName = cOutName.Substring(1);
                        }
                        cExportFile = cExportPath + cOutName;
                        cExportUrl = cExportHttpPath + cOutName;
                        // "QEXPORTS" loses its Q inside Execute and is sent to RunExport. The
                        // reply is either records separated by "~~~" or text starting with
                        // "Error:" or "Debug:".
                        cExportText = Execute(server, database, l_rs_real, 8, "QEXPORTS", Convert.ToInt32(l_exports), "", cLayout, "", "", cOtherData, 0);
                        DateTime dEnded = DateTime.Now;
                        string cCountText = "0 records exported";
                        if (cExportText.Trim().Length > 0)
                        {
                            // The search restarts three characters past each match, so "a~~~b~~~"
                            // counts as 2 records.
                            if ((cExportText.Substring(0, 6) != "Error:") && (cExportText.Substring(0, 6) != "Debug:"))
                            {
                                int nRecords = 0;
                                int index = cExportText.IndexOf("~~~");
                                while (index > -1)
                                {
                                    nRecords++;
                                    index += 3;
                                    index = cExportText.IndexOf("~~~", index);
                                }
                                cCountText = Convert.ToString(nRecords) + " records exported.";
                            }
                            else
                            {
                                // An error or debug reply is still written to the file below, so
                                // the message points the user there.
                                cCountText = "See export text file for details.";
                                lOK = false;
                            }
                        }
                        
                        message = message + cCountText + "\r\n";
                        // Record separators become CRLF line breaks in the written file.
                        cExportText = cExportText.Replace("~~~", "\r\n");
                        
                        // The rs_real row for the filter supplies the name, last run and record
                        // total shown in the summary.
                        sql = "SELECT full_name, last_run, runamount FROM rs_real WHERE link = " + l_rs_real;
                        Recordset rsFilter = new Recordset();
                        rsFilter.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                        TimeSpan span = dEnded.Subtract(dStarted);
                        // Hours, minutes and seconds are taken from the TimeSpan components, so
                        // whole days are not shown.
                        string cElapsed = string.Concat(new string[] { Convert.ToString(span.Hours), " Hour(s) ", Convert.ToString(span.Minutes), " Minutes ", Convert.ToString(span.Seconds), " Seconds " });
                        string cSummary = "Filter name    : " + rsFilter.Fields["full_name"].Value.ToString().Trim() + "\r\nFilter Last run: " + rsFilter.Fields["last_run"].Value.ToString().Trim() + "\r\nTotal Records  : " + rsFilter.Fields["runamount"].Value.ToString().Trim() + "\r\nExported Time  : " + cElapsed + "\r\nStarted        : " + dStarted + "\r\nEnded          : " + dEnded;
                        
                        // The summary is saved on the exports row before the file is opened, so it
                        // is stored even if writing the file then fails.
                        sql = "UPDATE exports SET expSummary = '" + cSummary.Replace("'", "''") + "' WHERE link = " + l_exports;
                        vars.oCmd.CommandText = sql;
                        object oAffected = new object();
                        vars.oCmd.Execute(out oAffected, ref oAffected, 0);
                        // When addnew is true the file is overwritten; otherwise the new text is
                        // appended to any existing content.
                        if (bool.Parse(vars.oRS.Fields["addnew"].Value.ToString()))
                        {
                            writer = new StreamWriter(cExportFile, false);
                        }
                        else
                        {
                            writer = new StreamWriter(cExportFile, true);
                        }
                        string cBeginning = vars.oRS.Fields["begining"].Value.ToString().Trim();
                        string cEnding = vars.oRS.Fields["ending"].Value.ToString().Trim();
                        // Both values were trimmed when read, so this test is false for
                        // whitespace-only text. The beginning text gets its own line, and the
                        // ending text follows the last record's CRLF.
                        if (cBeginning.Length > 0)
                        {
                            cExportText = cBeginning.Trim() + "\r\n" + cExportText;
                        }
                        if (cEnding.Length > 0)
                        {
                            cExportText = cExportText + cEnding.Trim() + "\r\n";
                        }
                        writer.Write(cExportText);
                        writer.Close();
                        message = message + "Export File was created successfully.";
                        rsPaths.Close();
                        rsPaths = null; //Set rsPaths Object to null
                        rsFilter.Close();
                        rsFilter = null;//Set rsFilter Object to null
                    }
                }
            }
            catch (Exception exception)
            {
            
                // The exception details replace any earlier message instead of being added to it.
                lOK = false;
                message = "Error Source: " + exception.Source + "\r\n Error Description: " + exception.Message + "\r\n Error Stack Trace: " + exception.StackTrace + "\r\n";
            }
            finally
            {
                // Runs after both success and failure, so the connection opened by setConnect is
                // closed on every path where vars was created.
                if (vars != null)
                {
                    vars.close();
                }
            }
            if (!lOK)
            {
                message = "An Export ERROR has occurred. \r\n" + message;
            }
            // Convert.ToString on a bool gives "True" or "False". A typical success looks like
            // "True|2 records exported.\r\nExport File was created successfully.|path|url".
            return string.Concat(new string[] { Convert.ToString(lOK), "|", message, "|", cExportFile, "|", cExportUrl });
        }

        /// <summary>
        /// Shorter form with empty sort and ORDER BY overrides; the SQL returned through the out
        /// parameter is discarded.
        /// </summary>
        public virtual string Execute(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeader, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus)
        {
            string str = "";
            return this.Execute(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus, "", "", out str);
        }

        /// <summary>
        /// Returns the text of the chosen Run* method, or "" when no branch matches. Even then the
        /// request is audited.
        /// </summary>
        public virtual string Execute(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeader, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus, string SortOveride, string OrderByOveride, out string sqlInOrdered)
        {
            string s = "";
            int l_who = 0;
            DateTime startTime = DateTime.Now;
            sqlInOrdered = "";
            // A leading Q, in any case, is dropped: "QEXPORTS" becomes "EXPORTS" and "rs_list"
            // becomes "RS_LIST".
            if (ReportType.Substring(0, 1).ToUpper().Equals("Q".ToUpper()))
            {
                ReportType = ReportType.Substring(1).ToUpper().Trim();
            }
            else
            {
                ReportType = ReportType.ToUpper().Trim();
            }
            // The audit row is created before dispatch. UpdateAudit only writes to it when this
            // link is greater than 0.
            l_who = CreateAudit(ref startTime, cServer, cDatabase, nFilter, ReportType, nReport, OtherData);
            // filtType 10 takes priority over every report type.
            if (filtType == 10)
            {
                s = RunCal(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, OtherData, l_vstatus);
            }
            else if (ReportType.Equals("RS_LIST"))
            {
                s = RunList(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus, SortOveride, out sqlInOrdered, OrderByOveride);
            }
            else if (ReportType.Equals("RS_LET") && (VerSetTable.Trim().Length > 0))
            {
                s = RunLetterVerifSet(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus);
            }
            else if (ReportType.Equals("RS_LET") || ReportType.Equals("RS_NOTE") || (ReportType.IndexOf("RS_NOTET") > -1))
            {
                s = RunLetter(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus);
            }
            else if (ReportType.Equals("RS_LETSET"))
            {
                // RS_LETSET is run as "RS_LET" with true and -1 as the extra arguments.
                s = RunLetterSet(cServer, cDatabase, nFilter, filtType, "RS_LET", nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus, true, -1);
            }
            else if (ReportType.Equals("EXPORTS"))
            {
                s = RunExport(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus);
            }
            else if (ReportType.Equals("RS_GEN"))
            {
                s = RunOnlineForm(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus);
            }
            DateTime endTime = DateTime.Now;
            // The template name and the size fields are read from the instance after the Run call
            // returns, so they carry whatever values it holds at that point.
            UpdateAudit(l_who, ref startTime, ref endTime, s, cServer, cDatabase, this.inputTemplateName, this.inputTemplateSize, this.outputRTFsize);
            return s;
        }

        /// <summary>
        /// Inserts a reporter_audit row and returns what Insert_Record returns for it. The start
        /// time is written in the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss. startTime is passed by
        /// reference but never changed here.
        /// </summary>
        public int CreateAudit(ref DateTime startTime, string server, string database, int nFilter, string ReportType, int nReport, string OtherData)
        {
            int nAuditLink = 0;
            string cTime = startTime.ToString("s");
            string cLogin = GenFunc.QueryOtherData(OtherData, "l_syslogin");
            int loginLink;
            // A missing or non-integer l_syslogin is stored as -1, so "^l_syslogin~abc" records
            // login -1.
            if (cLogin == "" || !int.TryParse(cLogin, out loginLink))
            {
                cLogin = "-1";
            }
            // A null report type is stored as an empty string, with single quotes doubled for the
            // SQL literal.
            string reportTypeValue = (ReportType ?? "").Replace("'", "''");
            string sqlToBeExecuted = string.Concat(new object[] { "INSERT INTO reporter_audit (start_time, filter_link, report_type, report_link, l_syslogin) VALUES ('", cTime, "',", nFilter, ",'", reportTypeValue, "',", nReport, ",", cLogin, ")" });
            TelvaVan.SqlSelect select = new TelvaVan.SqlSelect();
            try
            {
                select.InitializeSqlAuth(server, database);
                nAuditLink = select.Insert_Record(sqlToBeExecuted);
            }
            finally
            {
                select = null;
            }
            return nAuditLink;
        }

        /// <summary>
        /// Completes the audit row created by CreateAudit. A link of zero or less skips all work,
        /// so no connection is opened.
        /// </summary>
        public void UpdateAudit(int auditLink, ref DateTime startTime, ref DateTime endTime, string reportResults, string server, string database, string tName, int tSize, int oSize)
        {
            if (auditLink > 0)
            {
                string cTime = endTime.ToString("s");
                string cDuration = (endTime - startTime).Seconds.ToString();
                string cError = "";
                // The error column is filled only when the result contains "ERROR" in any case,
                // and it then holds the whole result text.
                if (reportResults.ToUpper().IndexOf("ERROR") > -1)
                {
                    cError = reportResults;
                    cError = cError.Replace("'", "''");
                }
                tName = tName.Replace("'", "''");
                // Opens its own connection from GenFunc.GetConnectString, separate from the one
                // genExport uses.
                ADODB.Connection connection = new ADODB.Connection();
                ADODB.Command command = new ADODB.Command();
                string cSql = string.Concat(new object[] { "UPDATE reporter_audit SET end_time='", cTime, "', duration_secs=", cDuration, ", error='", cError, "', template_name='", tName, "', template_size=", tSize, ", output_size=", oSize, " WHERE link = ", auditLink });
                try
                {
                    string strConnection = GenFunc.GetConnectString(server, database);
                    connection.Open(strConnection, "", "", 0);
                    command.ActiveConnection = connection;
                    // In ADO a CommandTimeout of 0 means the command waits with no time limit.
                    command.CommandTimeout = 0;
                    command.CommandType = ADODB.CommandTypeEnum.adCmdText;
                    command.CommandText = cSql;
                    object oAffected = new object();
                    command.Parameters.Refresh();
                    command.Execute(out oAffected, ref oAffected, 0);
                }
                finally
                {
                    // Runs even when Open or Execute throws. The exception still propagates to
                    // Execute and from there to its caller.
                    connection.Close();
                    connection = null;
                    command = null;
                }
            }
        }

        /// <summary>
        /// Fixed form of RunLetter that passes false and -1 as the two extra arguments, where the
        /// RS_LETSET path passes true and -1.
        /// </summary>
        private string RunLetter(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeaderString, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus)
        {
            return this.RunLetter(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeaderString, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus, false, -1);
        }
    }
}
