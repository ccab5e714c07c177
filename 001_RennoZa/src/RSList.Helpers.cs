/*
 * Helpers for RSList that work on a shared PublicVars. getColsFrmloPubVarVarlist turns each
 * varList row into an aliased select column, and adds joins for tables not already in the report;
 * isJoinAlready checks that list. The rest escape single quotes, test phone-number text, and run
 * letter steps on loPubVar's connection and commands: stamping confirmation dates, inserting a
 * record, queueing faxes, building the letter-record insert SQL, and wrapping stored letter text
 * with a header.
 */
using System;
using System.Web;
using ADODB;

namespace RennoZa
{
    public partial class RSList
    {

        /// <summary>
        /// Returns a comma-separated list of "expression as zzz&lt;alias&gt;" columns, one per
        /// varList row with a non-empty alias. Joins it builds are kept in CalendarVars[2].
        /// aReportDBF is updated in place as tables are joined, so the caller's array shows them
        /// afterwards.
        /// </summary>
        private string getColsFrmloPubVarVarlist(PublicVars loPubVar, string[] aReportDBF)
        {
            int i = 0;
            string lc_qrystr = "";
            string altStmt = "";
            string extraJoins = "";
            bool dup = false;

            if (loPubVar.varList[0][0] == null)
            {
                i = 9999;
            }

            // Rows with a null or empty slot 0 add no column and no join.
            for (i = 0; i < loPubVar.varList.Length; i++)
            {
                altStmt = loPubVar.varList[i][0];
                if (altStmt != null && !altStmt.Equals(""))
                {
                    dup = false;
                    // Every aReportDBF entry must be non-null, because each one is upper-cased in
                    // isJoinAlready.
                    dup = isJoinAlready(aReportDBF, (string)loPubVar.varList[i][1]);

                    if (!dup)
                    {
                        // This filter text stays in loPubVar.otherData after the method returns.
                        loPubVar.otherData = "TO_DBF = '" + loPubVar.varList[i][1] + "'";

                        // Each parallel join array goes through GenFunc.ASize before slot 0 is
                        // filled with the link from the master table to this row's table.
                        // allDbfCnt is then set to 1 before GenFunc.getJoins.
                        loPubVar.allDbf = GenFunc.ASize(loPubVar.allDbf, 1);
                        loPubVar.lasub_dbf = GenFunc.ASize(loPubVar.lasub_dbf, 1);
                        loPubVar.linkList = GenFunc.ASize(loPubVar.linkList, 1);
                        loPubVar.linkfrom = GenFunc.ASize(loPubVar.linkfrom, 1);
                        loPubVar.FacilityExists = GenFunc.ASize(loPubVar.FacilityExists);
                        loPubVar.FromDbf = GenFunc.ASize(loPubVar.FromDbf, 1);

                        loPubVar.allDbf[0] = loPubVar.varList[i][1];
                        loPubVar.lasub_dbf[0] = loPubVar.varList[i][1];
                        loPubVar.linkList[0] = "L_" + loPubVar.cMaster;
                        loPubVar.linkfrom[0] = "LINK";
                        loPubVar.FromDbf[0] = loPubVar.cMaster;
                        loPubVar.allDbfCnt = 1;
                        //'retrieve links/joins
                        GenFunc.getJoins(loPubVar, "");

                        //' join the master files
                        for (int j = 0; j < loPubVar.allDbfCnt; j++)
                        {
                            dup = isJoinAlready(aReportDBF, loPubVar.lasub_dbf[j]);
                            if (!dup)
                            {
                                extraJoins += " jOIN " + loPubVar.lasub_dbf[j];

                                // When the joined name matches the alias (ignoring case), the
                                // table is joined by its own name. Otherwise it is aliased. For
                                // example, lasub "T", allDbf "T2", FromDbf "M", linkfrom "LINK",
                                // linkList "L_M" gives " jOIN T as T2 on M.LINK=T2.L_M".
                                if (loPubVar.lasub_dbf[j].ToUpper().Equals(loPubVar.allDbf[j].ToUpper()))
                                {
                                    extraJoins += " on " + loPubVar.FromDbf[j] + "." + loPubVar.linkfrom[j] + "=" + loPubVar.lasub_dbf[j] + "." + loPubVar.linkList[j];
                                }
                                else
                                {
                                    extraJoins += " as " + loPubVar.allDbf[j];
                                    extraJoins += " on " + loPubVar.FromDbf[j] + "." + loPubVar.linkfrom[j] + "=" + loPubVar.allDbf[j] + "." + loPubVar.linkList[j];
                                }
                                // extraJoins is never reset between varList rows, so
                                // CalendarVars[2] ends up holding every join added by this call.
                                loPubVar.CalendarVars[2] = extraJoins;
                            }
                        }

                        // A slot holding a single space counts as free. The row's table is written
                        // into the first such slot, so later rows see it as already joined; if no
                        // slot is free, the table is not recorded.
                        for (int j = 0; j < aReportDBF.Length; j++)
                        {
                            if (aReportDBF[j].ToUpper().Equals(" ".ToUpper()))
                            {
                                aReportDBF[j] = (string)loPubVar.varList[i][1];
                                break;
                            }
                        }
                    }                    
                    // Adds the separator only once a column is already present.
                    if (!lc_qrystr.ToUpper().Equals("".ToUpper()))
                    {
                        lc_qrystr += ", ";
                    }
                    // The column is added even when its table was already joined, so a duplicate
                    // table costs no join but still yields its column.
                    lc_qrystr += loPubVar.varList[i][2] + " as zzz" + altStmt;
                }
            }
            return lc_qrystr;
        }
        
        /// <summary>
        /// Case-insensitive exact match against each entry; it returns on the first hit.
        /// </summary>
        private bool isJoinAlready(string[] aReportDBF, string cTable)
        {
            bool found = false;
            for (int j = 0; j < aReportDBF.Length; j++)
            {
                if (aReportDBF[j].ToUpper().Equals(cTable.ToUpper()))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Doubles every single quote so the text can sit inside a SQL string literal, for example
        /// O'Brien becomes O''Brien. input must not be null.
        /// </summary>
        public static string SingleQuoteTwice(string input)
        {
            string output = "";

            if (input.IndexOf("'") > -1)
            {
                while (input.IndexOf("'") > -1)
                {
                    output += input.Substring(0, input.IndexOf("'")) + "''";
                    // When the quote is the last character, nothing follows it, so input is
                    // emptied to end the loop; for example "ab'" gives "ab''".
                    if ((input.Length - 1) > input.IndexOf("'"))
                    {
                        input = input.Substring(input.IndexOf("'") + 1);
                    }
                    else
                    {
                        input = "";
                    }
                }
                output += input;
            }
            else
            {
                output = input;
            }
            return output;
        }
 
        /// <summary>
        /// Accepts text that has no ASCII letters and at least seven digits. Other characters such
        /// as spaces, brackets and dashes are ignored. For example, "(555) 123-4567" passes with 10
        /// digits, while "555-12" fails with 5.
        /// </summary>
        private bool PhoneNo(string cCharin)
        {
            bool lRetVal = true;
            string strippedStr = "";
            for (int i = 0; i < cCharin.Length && lRetVal; i++)
            {
                // The loop stops at the first letter, since lRetVal is in its condition.
                if ((cCharin[i] >= 'A' && cCharin[i] <= 'Z') || (cCharin[i] >= 'a' && cCharin[i] <= 'z'))
                {
                    lRetVal = false;
                }
                else
                {
                    if ((cCharin[i] >= '0' && cCharin[i] <= '9'))
                    {
                        // Takes the single character at i.
                        strippedStr += cCharin.Substring(i, (i + 1) - i);
                    }
                }
            }
            if (strippedStr.Length < 7)
            {
                lRetVal = false;
            }
            return lRetVal;
        }

        /// <summary>
        /// Finds the rs_real row for l_rs_real that filters RF_SSLOT on CONFSENTDT, then stamps
        /// date_conf_sent with the current time on every rf_sslot row whose link is in that row's
        /// table. If no such row exists, nothing is updated.
        /// </summary>
        private void handleClassConfirmation(int l_rs_real, PublicVars loPubVar)
        {
            string sql = "SELECT Ltrim(Rtrim(r.table_name)) AS table_name FROM rs_real r LEFT JOIN rs_filt f ON f.l_rs_real = r.link WHERE r.link = " + Convert.ToString(l_rs_real) + " AND f.full_name = 'CONFSENTDT' AND f.dbf_name = 'RF_SSLOT' AND r.masterdbf = 'RF_SSLOT' ";
            // Uses the shared loPubVar.oRS, so it must be closed on entry; it is closed again
            // before returning.
            loPubVar.oRS.Open(sql, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            if (!loPubVar.oRS.EOF)
            {
                String tableName = loPubVar.oRS.Fields["TABLE_NAME"].Value.ToString();
                
                // The timestamp is written as text using DateTime.ToString in the current culture.
                sql = "UPDATE rf_sslot SET date_conf_sent = '" + DateTime.Now.ToString() + "' WHERE link in (select link from " + tableName + ")";
                loPubVar.oCmd.CommandText = sql;
                Object x = new System.Object();
                loPubVar.oCmd.Execute(out x, ref x, 0);
            }
            loPubVar.oRS.Close();
        }

        /// <summary>
        /// Passes the SQL to oSQL.Insert_Record and returns its result unchanged.
        /// </summary>
        private int insertDB(string sql, PublicVars loPubVar)
        {
            int recNum = -1;
            recNum = loPubVar.oSQL.Insert_Record(sql);
            return recNum;
        }

        /// <summary>
        /// Reads skipFax from the first sysmsl3 row. Only when that stored value parses as false
        /// are faxes queued. Then every verletters row for l_vstatus with a fax number, no email
        /// and ver_elec 0 is copied into fax_pool, with the header and the sender's email.
        /// </summary>
        private void faxLetter(string header, int l_vstatus, string l_syslogin, PublicVars loPubVar)
        {
            bool skipFax = false;
            string sql = "SELECT skipFax FROM sysmsl3";
            
            ADODB.Recordset oRS = new ADODB.RecordsetClass();
            oRS.Open(sql, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            if (!oRS.EOF)
            {
                // Boolean.Parse accepts only "True" or "False" text, ignoring case. If the table
                // has no rows, the flag stays false and nothing is queued.
                skipFax = !Boolean.Parse(oRS.Fields["skipFax"].Value.ToString());
            }
            oRS.Close();
            oRS = null;

            if (skipFax)
            {
                string from = "";

                int sysloginLink = 0;
                // A non-numeric login gives link 0. If no syslogin row matches, the sender address
                // stays empty.
                int.TryParse(l_syslogin, out sysloginLink);
                sql = "SELECT email FROM syslogin WHERE link = " + sysloginLink;
                
                ADODB.Recordset oRS2 = new ADODB.RecordsetClass();
                oRS2.Open(sql, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                if (!oRS2.EOF)
                {
                    from = oRS2.Fields["EMAIL"].Value.ToString().Trim();
                }

                // header and from have their quotes doubled before being placed in the SQL. sendnm
                // is built as "Fax Number: " followed by the fax number.
                sql = "INSERT INTO fax_pool (l_rs_let,l_file_dbf,file_dbf,compress,faxno,seconds,faxdate,coverfl,sendnm,faxsent,letter,header,l_vstatus,fromaddress) SELECT l_rs_let,l_file_dbf, file_dbf, 'n' compress, fax faxno, seconds, faxdate, coverfl, 'Fax Number: ' + fax sendnm, 0 faxsent, letter, '" + header.Replace("'", "''") + "',l_vstatus, '" + from.Replace("'", "''") + "' FROM verletters WHERE len(fax) > 0 AND len(email) = 0 AND ver_elec = 0 AND l_vstatus = " + l_vstatus;
                loPubVar.oCmd.CommandText = sql;
                Object x = new System.Object();
                loPubVar.oCmd.Execute(out x, ref x, 0);
            }
        }

        /// <summary>
        /// Builds an INSERT...SELECT into applet (type "V") or ticlet (any other type), covering
        /// six detail tables joined to verletters. Each branch maps that table's own dates and text
        /// columns onto v_date1, v_date2, position and udf5.
        /// </summary>
        private string getRecordSQL(string type, int l_vstatus, int dupresend, string initials, bool saveRTF)
        {
            String dupResendLogic = "";
            String rtfPortion = "null ";
            String sql = "";
            String th = "";

            // The type check uses the raw value, so a null type falls through to ticlet.
            if (type == "V")
            {
                th = "applet";
            }
            else
            {
                th = "ticlet";
            }

            // Quotes are doubled here so both values can go inside SQL string literals below.
            initials = (initials ?? "").Replace("'", "''");
            type = (type ?? "").Replace("'", "''");

            if (dupresend > 0)
            {
                dupResendLogic = " AND (" + th + ".recv_date + " + dupresend + " > getdate() or " + th + ".recv_date IS NULL) ";
            }

            // With saveRTF set, letterContents gets v.letter; otherwise it gets null.
            if (saveRTF)
            {
                rtfPortion = "v.letter ";
            }

            // area is chosen in order: ver_elec 1 gives WWW, otherwise an email gives VLETE, a fax
            // gives VLETF, and anything else VLETR. The six branches are joined with UNION ALL, so
            // rows are not de-duplicated.
            sql = "insert into " + th + "(dr_id, file_dbf, file_cd, file_kind, file_text, computer, ver_elec, letrefno, area, fac_cd, letter, send_date, l_vstatus, l_file_dbf, v_date1, v_date2, position, udf5, letterContents) select v.dr_id, v.file_dbf, v.file_cd, v.file_kind, v.file_text,'" + initials + "', v.ver_elec, v.letrefno, case when v.ver_elec = 1 then 'WWW' when len(v.email) > 0 then 'VLETE' when len(v.fax) > 0 then 'VLETF' else 'VLETR' end area, v.fac_cd, isnull(r.full_name, '') full_name, getdate(), l_vstatus, l_file_dbf, x.fdate, x.tdate, isnull(x.degree, '') degree, '' udf5, " + rtfPortion + "from verletters v left outer join rs_let r on v.l_rs_let = r.link                " +
                "left outer join educate x on v.l_file_dbf = x.link where v.recordme = '" + type + "' and v.file_dbf = 'educate' and l_vstatus = " + l_vstatus + " " +
                "union all select v.dr_id, v.file_dbf, v.file_cd, v.file_kind, v.file_text,'" + initials + "', v.ver_elec, v.letrefno, case when v.ver_elec = 1 then 'WWW' when len(v.email) > 0 then 'VLETE' when len(v.fax) > 0 then 'VLETF' else 'VLETR' end area, v.fac_cd, isnull(r.full_name, '') full_name, getdate(), l_vstatus, l_file_dbf, x.issue_dt, x.lic_date, isnull(x.lic_num,'') lic_num, '' udf5, " + rtfPortion + "from verletters v left outer join rs_let r on v.l_rs_let = r.link                " +
                "left outer join credent x on v.l_file_dbf = x.link where v.recordme = '" + type + "' and v.file_dbf = 'credent' and l_vstatus = " + l_vstatus + " " +
                "union all select v.dr_id, v.file_dbf, v.file_cd, v.file_kind, v.file_text,'" + initials + "', v.ver_elec, v.letrefno, case when v.ver_elec = 1 then 'WWW' when len(v.email) > 0 then 'VLETE' when len(v.fax) > 0 then 'VLETF' else 'VLETR' end area, v.fac_cd, isnull(r.full_name, '') full_name, getdate(), l_vstatus, l_file_dbf, x.enroll_dt, x.expdate, isnull(x.policy_no,'') policy_no, isnull(x.cover, '') cover, " + rtfPortion + "from verletters v left outer join rs_let r on v.l_rs_let = r.link                " +
                "left outer join carry x on v.l_file_dbf = x.link where v.recordme = '" + type + "' and v.file_dbf = 'carry' and l_vstatus = " + l_vstatus + " " +
                "union all select v.dr_id, v.file_dbf, v.file_cd, v.file_kind, v.file_text,'" + initials + "', v.ver_elec, v.letrefno, case when v.ver_elec = 1 then 'WWW' when len(v.email) > 0 then 'VLETE' when len(v.fax) > 0 then 'VLETF' else 'VLETR' end area, v.fac_cd, isnull(r.full_name, '') full_name, getdate(), l_vstatus, l_file_dbf, x.fdate, x.tdate, isnull(x.position,'') position, isnull(x.udf5,'') udf5, " + rtfPortion + "from verletters v left outer join rs_let r on v.l_rs_let = r.link                " +
                "left outer join train x on v.l_file_dbf = x.link where v.recordme = '" + type + "' and v.file_dbf = 'train' and l_vstatus = " + l_vstatus + " " +
                "union all select v.dr_id, v.file_dbf, v.file_cd, v.file_kind, v.file_text,'" + initials + "', v.ver_elec, v.letrefno, case when v.ver_elec = 1 then 'WWW' when len(v.email) > 0 then 'VLETE' when len(v.fax) > 0 then 'VLETF' else 'VLETR' end area, v.fac_cd, isnull(r.full_name, '') full_name, getdate(), l_vstatus, l_file_dbf, x.from_date, x.to_date, '' position, '' udf5, " + rtfPortion + "from verletters v left outer join rs_let r on v.l_rs_let = r.link                " +
                "left outer join workhist x on v.l_file_dbf = x.link where v.recordme = '" + type + "' and v.file_dbf = 'workhist' and l_vstatus = " + l_vstatus + " " +
                "union all select v.dr_id, v.file_dbf, v.file_cd, v.file_kind, v.file_text,'" + initials + "', v.ver_elec, v.letrefno, case when v.ver_elec = 1 then 'WWW' when len(v.email) > 0 then 'VLETE' when len(v.fax) > 0 then 'VLETF' else 'VLETR' end area, v.fac_cd, isnull(r.full_name, '') full_name, getdate(), l_vstatus, l_file_dbf, null v_date1, null v_date2, '' position, '' udf5, " + rtfPortion + "from verletters v left outer join rs_let r on v.l_rs_let = r.link                " +
                "left outer join proref x on v.l_file_dbf = x.link where v.recordme = '" + type + "' and v.file_dbf = 'proref' and l_vstatus = " + l_vstatus;
            return sql;
        }

        /// <summary>
        /// For every row in table with the given l_vstatus, rewrites lettercontents as header +
        /// trimmed old contents + "}}". For example, header "H" and contents "body" become
        /// "Hbody}}". Running it twice wraps the text twice.
        /// </summary>
        private void addHeaderToLetters(string server, string database, string header, int l_vstatus, string table, PublicVars loPubVar)
        {
            string sql = "SELECT lettercontents, link FROM " + table + " WHERE l_vstatus = " + Convert.ToString(l_vstatus);
            string replacedText = "";
            header = header.Replace("'", "''");
            
            ADODB.Recordset oRS = new ADODB.RecordsetClass();
            oRS.Open(sql, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            while (!oRS.EOF)
            {
                // Both the header (already escaped above) and the stored contents have their
                // quotes doubled, so the UPDATE literal stays well-formed.
                replacedText = header + oRS.Fields["lettercontents"].Value.ToString().Trim().Replace("'", "''") + "}}";
                sql = "UPDATE " + table + " SET lettercontents = '" + replacedText + "' WHERE link = " + oRS.Fields["link"].Value.ToString().Trim();
                loPubVar.oCmd.CommandText = sql;
                Object x = new System.Object();
                loPubVar.oCmd.Execute(out x, ref x, 0);
                oRS.MoveNext();
            } 
        }

        /// <summary>
        /// Returns "s" unless num is exactly "1"; for example "2" and " 1" both give "s".
        /// </summary>
        private string plural(string num)
        {
            string ret = "";
            if (num != "1") { ret = "s"; }
            return ret;
        }
    }
}
