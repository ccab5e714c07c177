namespace RennoZa
{
    using System;
    using System.IO;
    using ADODB;
    using TelvaVan;
    using RennoZa;

    public partial class RSList
    {
        public virtual string genExport(string server, string database, string l_exports, string initials, string l_syslogin, string fac_cd, int l_rs_real)
        {
            string sql;
            string str2 = "";
            StreamWriter writer;
            bool flag = true;
            string message = "";
            string str5 = "";
            string str6 = "";
            PublicVars vars = null;
            try
            {
                DateTime time = new DateTime();
                time = DateTime.Now;
                vars = new PublicVars();
                vars.virtualPath = virtualPath;
                vars.setConnect(server, database);
                vars.oRS.CacheSize = 100;
                string str7 = "^fac_cd~" + fac_cd + "^initials~" + initials + "^l_syslogin~" + l_syslogin;
                l_exports = Convert.ToInt32(l_exports).ToString();

                sql = "SELECT * FROM exports WHERE link = " + l_exports;
                vars.oRS.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                if (vars.oRS.EOF)
                {
                    message = "EXPORTS record does not exist.";
                    flag = false;
                }
                else
                {
                    sql = "SELECT exp_fiel.*, rsf.dbf_name AS rs_dbf, rsf.imp_name FROM exp_fiel LEFT JOIN rs_field rsf ON rsf.link = exp_fiel.l_rs_field WHERE  exp_fiel.l_exports = " + l_exports + " ORDER BY ord ";
                    vars.oRS2.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS2.EOF)
                    {
                        message = "EXP_FIEL records do not exist.";
                        flag = false;
                    }
                    else
                    {
                        string[] textArray1;
                        string str4 = "";
                        str2 = "";
                        string str8 = "";
                        string s = "";
                        
                        vars.delimiter = vars.oRS.Fields["delimiter"].Value.ToString().Trim();
                        while (!vars.oRS2.EOF)
                        {
                            if (vars.oRS2.Fields["rsfield"].Value.ToString().Trim().ToLower().ToUpper().Equals("UDFTXT1"))
                            {
                                str4 = vars.oRS2.Fields["full_name"].Value.ToString().Trim();
                            }
                            else
                            {
                                str4 = "#" + vars.oRS2.Fields["rsfield"].Value.ToString().Trim();
                                if (int.Parse(vars.oRS2.Fields["RMOD"].Value.ToString()) != 0)
                                {
                                    str4 = str4 + ":R" + vars.oRS2.Fields["RMOD"].Value.ToString().Trim();
                                }
                                if (vars.oRS2.Fields["AMOD"].Value.ToString().Trim().Length > 0)
                                {
                                    str4 = str4 + ":A" + vars.oRS2.Fields["AMOD"].Value.ToString().Trim();
                                }
                                if (!vars.oRS2.Fields["vFilter"].Value.ToString().Trim().Equals(""))
                                {
                                    s = vars.oRS2.Fields["vFilter"].Value.ToString().Trim();
                                    s = s.Substring(s.IndexOf("=") + 1);
                                    if (s.Trim() != "")
                                    {
                                        str4 = str4 + ":FIL" + vars.oRS2.Fields["vFilter"].Value.ToString().Trim();
                                    }
                                }

                                str4 = str4 + ":LTM" + vars.oRS2.Fields["occurs"].Value.ToString().Trim();
                                if (bool.Parse(vars.oRS.Fields["mellavexConnect"].Value.ToString()))
                                {
                                    string str11 = vars.oRS2.Fields["rs_dbf"].Value.ToString().Trim();
                                    string str12 = vars.oRS2.Fields["imp_name"].Value.ToString().Trim();
                                    string str13 = str11 + "/" + str12;
                                    sql = "SELECT link FROM maps WHERE full_name = '" + str13.Replace("'", "''") + "' ";
                                    Recordset rs2 = new Recordset();
                                    rs2.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                                    if (!rs2.EOF)
                                    {
                                        str4 = str4 + ":CMP-" + rs2.Fields["LINK"].Value.ToString().Trim();
                                    }
                                    rs2.Close();
                                    rs2 = null; //object set to null
                                }
                                else if (vars.oRS2.Fields["l_maps"].Value.ToString() != null)
                                {
                                    str4 = str4 + ":CMP" + vars.oRS2.Fields["l_maps"].Value.ToString().Trim();
                                }
                                if (!vars.oRS2.Fields["convrt"].Value.ToString().Trim().Equals(""))
                                {
                                    str4 = str4 + ":LCH" + vars.oRS2.Fields["convrt"].Value.ToString().Trim();
                                }
                                if (vars.oRS2.Fields["f_mat"].Value.ToString().Trim() != "")
                                {
                                    str4 = str4 + ":FMT" + vars.oRS2.Fields["f_mat"].Value.ToString().Trim();
                                }
                                if (vars.oRS.Fields["type"].Value.ToString().Trim().ToUpper().Equals("1"))
                                {
                                    str4 = str4 + ":LSZ" + vars.oRS2.Fields["len"].Value.ToString().Trim();
                                }
                                if (bool.Parse(vars.oRS2.Fields["XOn"].Value.ToString()))
                                {
                                    if (bool.Parse(vars.oRS2.Fields["HOn"].Value.ToString()))
                                    {
                                        str4 = str4 + ":H";
                                    }
                                    else
                                    {
                                        str4 = str4 + ":X";
                                    }
                                    if (bool.Parse(vars.oRS2.Fields["overrideON"].Value.ToString()))
                                    {
                                        str4 = str4 + "O";
                                    }
                                    else if (vars.oRS2.Fields["osch_type"].Value.ToString().Trim() != "")
                                    {
                                        str4 = str4 + "T'" + vars.oRS2.Fields["osch_type"].Value.ToString().Trim() + "'";
                                    }
                                }
                                str4 = str4 + "#";
                            }
                            if (vars.oRS.Fields["type"].Value.ToString().Trim().ToUpper().Equals("1"))
                            {
                                str2 = str2 + str4;
                            }
                            else
                            {
                                str2 = str2 + vars.delimiter + str4;
                            }
                            vars.oRS2.MoveNext();
                        }
                        if (vars.oRS.Fields["type"].Value.ToString().Trim().ToUpper().Equals("2"))
                        {
                            str2 = str2.Substring(vars.delimiter.Length);
                            if (vars.delimiter == "\",\"")
                            {
                                str2 = '"' + str2 + '"';
                            }
                        }
                        
                        sql = "SELECT exportPath, exportHTTPPATH FROM sysmsl2";
                        Recordset set2 = new Recordset();
                        set2.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                        str8 = str2 + "~~~";
                        string str14 = set2.Fields["exportPath"].Value.ToString().Trim();
                        string str9 = set2.Fields["exportHTTPpath"].Value.ToString().Trim();
                        string str15 = vars.oRS.Fields["out_name"].Value.ToString().Trim();
                        if (str14.Length > 0)
                        {
                            string str16 = str14.Substring(str14.Length - 1);
                            if ((str16 != @"\") && (str16 != "/"))
                            {
                                str14 = str14 + Path.DirectorySeparatorChar;
                            }
                        }
                        if (str9.Length > 0)
                        {
                            string str16 = str9.Substring(str9.Length - 1);
                            if ((str16 != @"\") && (str16 != "/"))
                            {
                                str9 = str9 + "/";
                            }
                        }
                        if (str15.IndexOf(@"\") == 0 || str15.IndexOf("/") == 0)
                        {
                            str15 = str15.Substring(1);
                        }
                        str5 = str14 + str15;
                        str6 = str9 + str15;
                        str2 = Execute(server, database, l_rs_real, 8, "QEXPORTS", Convert.ToInt32(l_exports), "", str8, "", "", str7, 0);
                        DateTime time2 = new DateTime();
                        time2 = DateTime.Now;
                        string str17 = "0 records exported";
                        if (str2.Trim().Length > 0)
                        {
                            if ((str2.Substring(0, 6) != "Error:") && (str2.Substring(0, 6) != "Debug:"))
                            {
                                int num3 = 0;
                                int index = str2.IndexOf("~~~");
                                while (index > -1)
                                {
                                    num3++;
                                    index += 3;
                                    index = str2.IndexOf("~~~", index);
                                }
                                str17 = Convert.ToString(num3) + " records exported.";
                            }
                            else
                            {
                                str17 = "See export text file for details.";
                                flag = false;
                            }
                        }
                        
                        message = message + str17 + "\r\n";
                        str2 = str2.Replace("~~~", "\r\n");
                        
                        sql = "SELECT full_name, last_run, runamount FROM rs_real WHERE link = " + l_rs_real;
                        Recordset set3 = new Recordset();
                        set3.Open(sql, vars.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                        TimeSpan span = time2.Subtract(time);
                        textArray1 = new string[] { Convert.ToString(span.Hours), " Hour(s) ", Convert.ToString(span.Minutes), " Minutes ", Convert.ToString(span.Seconds), " Seconds " };
                        string str18 = string.Concat(textArray1);
                        string str3 = "Filter name    : " + set3.Fields["full_name"].Value.ToString().Trim() + "\r\nFilter Last run: " + set3.Fields["last_run"].Value.ToString().Trim() + "\r\nTotal Records  : " + set3.Fields["runamount"].Value.ToString().Trim() + "\r\nExported Time  : " + str18 + "\r\nStarted        : " + time + "\r\nEnded          : " + time2;
                        
                        sql = "UPDATE exports SET expSummary = '" + str3.Replace("'", "''") + "' WHERE link = " + l_exports;
                        vars.oCmd.CommandText = sql;
                        object obj2 = new object();
                        vars.oCmd.Execute(out obj2, ref obj2, 0);
                        if (bool.Parse(vars.oRS.Fields["addnew"].Value.ToString()))
                        {
                            writer = new StreamWriter(str5, false);
                        }
                        else
                        {
                            writer = new StreamWriter(str5, true);
                        }
                        string str19 = vars.oRS.Fields["begining"].Value.ToString().Trim();
                        string str20 = vars.oRS.Fields["ending"].Value.ToString().Trim();
                        if (str19.Length > 0)
                        {
                            str2 = str19.Trim() + "\r\n" + str2;
                        }
                        if (str20.Length > 0)
                        {
                            str2 = str2 + str20.Trim() + "\r\n";
                        }
                        writer.Write(str2);
                        writer.Close();
                        message = message + "Export File was created successfully.";
                        set2.Close();
                        set2 = null; //Set set2 Object to null
                        set3.Close();
                        set3 = null;//Set set3 Object to null
                    }
                }
            }
            catch (Exception exception)
            {
            
                flag = false;
                message = "Error Source: " + exception.Source + "\r\n Error Description: " + exception.Message + "\r\n Error Stack Trace: " + exception.StackTrace + "\r\n";
            }
            finally
            {
                if (vars != null)
                {
                    vars.close();
                }
            }
            if (!flag)
            {
                message = "An Export ERROR has occurred. \r\n" + message;
            }
            string[] textArray2 = new string[] { Convert.ToString(flag), "|", message, "|", str5, "|", str6 };
            return string.Concat(textArray2);
        }

        public virtual string Execute(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeader, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus)
        {
            string str = "";
            return this.Execute(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeader, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus, "", "", out str);
        }

        public virtual string Execute(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeader, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus, string SortOveride, string OrderByOveride, out string sqlInOrdered)
        {
            string s = "";
            int l_who = 0;
            DateTime startTime = DateTime.Now;
            sqlInOrdered = "";
            if (ReportType.Substring(0, 1).ToUpper().Equals("Q".ToUpper()))
            {
                ReportType = ReportType.Substring(1).ToUpper().Trim();
            }
            else
            {
                ReportType = ReportType.ToUpper().Trim();
            }
            l_who = CreateAudit(ref startTime, cServer, cDatabase, nFilter, ReportType, nReport, OtherData);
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
            UpdateAudit(l_who, ref startTime, ref endTime, s, cServer, cDatabase, this.inputTemplateName, this.inputTemplateSize, this.outputRTFsize);
            return s;
        }

        public int CreateAudit(ref DateTime startTime, string server, string database, int nFilter, string ReportType, int nReport, string OtherData)
        {
            int num = 0;
            string str = startTime.ToString("s");
            string str2 = GenFunc.QueryOtherData(OtherData, "l_syslogin");
            int loginLink;
            if (str2 == "" || !int.TryParse(str2, out loginLink))
            {
                str2 = "-1";
            }
            string reportTypeValue = (ReportType ?? "").Replace("'", "''");
            string sqlToBeExecuted = string.Concat(new object[] { "INSERT INTO reporter_audit (start_time, filter_link, report_type, report_link, l_syslogin) VALUES ('", str, "',", nFilter, ",'", reportTypeValue, "',", nReport, ",", str2, ")" });
            TelvaVan.SqlSelect select = new TelvaVan.SqlSelect();
            try
            {
                select.InitializeSqlAuth(server, database);
                num = select.Insert_Record(sqlToBeExecuted);
            }
            finally
            {
                select = null;
            }
            return num;
        }

        public void UpdateAudit(int auditLink, ref DateTime startTime, ref DateTime endTime, string reportResults, string server, string database, string tName, int tSize, int oSize)
        {
            if (auditLink > 0)
            {
                string str = endTime.ToString("s");
                string str2 = (endTime - startTime).Seconds.ToString();
                string str3 = "";
                if (reportResults.ToUpper().IndexOf("ERROR") > -1)
                {
                    str3 = reportResults;
                    str3 = str3.Replace("'", "''");
                }
                tName = tName.Replace("'", "''");
                ADODB.Connection connection = new ADODB.Connection();
                ADODB.Command command = new ADODB.Command();
                string str4 = string.Concat(new object[] { "UPDATE reporter_audit SET end_time='", str, "', duration_secs=", str2, ", error='", str3, "', template_name='", tName, "', template_size=", tSize, ", output_size=", oSize, " WHERE link = ", auditLink });
                try
                {
                    string strConnection = GenFunc.GetConnectString(server, database);
                    connection.Open(strConnection, "", "", 0);
                    command.ActiveConnection = connection;
                    command.CommandTimeout = 0;
                    command.CommandType = ADODB.CommandTypeEnum.adCmdText;
                    command.CommandText = str4;
                    object obj1 = new object();
                    command.Parameters.Refresh();
                    command.Execute(out obj1, ref obj1, 0);
                }
                finally
                {
                    connection.Close();
                    connection = null;
                    command = null;
                }
            }
        }

        private string RunLetter(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeaderString, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus)
        {
            return this.RunLetter(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeaderString, cBuffer, cFooter, VerSetTable, OtherData, l_vstatus, false, -1);
        }
    }
}
