/*
 * Builds the text of report variables from data read over an ADO connection. GetPrivVars looks up
 * a variable's source table and select expression in rs_field. It joins that table to the
 * privilege record named by l_pvlege, limits rows to facilities the login may access, and joins
 * the values with chr13. getValue sends hard-coded variable names to dedicated routines, decrypts
 * SSN values and handles the CHKLIST, CGROUP- and PRIV prefixes. PrivilegeRTF runs Privilege in
 * online-form mode, then parses the HTML table it returns into an RTF table through RTFTable.
 */
using System;
using System.Linq;
using System.Globalization;
using ADODB;

namespace RennoZa
{
    public partial class variables
    {
        /// <summary>
        /// Return a list of appropriate values for the Interactive Control
        /// </summary>
        /// <param name="cVar">The name of the variable for which we're seeking choices</param>
        /// <param name="loPubVar">The public variables</param>
        /// <param name="l_pvlege">The point value file that we're dealing with</param>
        /// <param name="lcOptions">The Options.xml string</param>
        /// <returns>A set of options, separated by Chr(13)</returns>
        private string GetPrivVars(string cVar, PublicVars loPubVar, string l_pvlege, string lcOptions)
        {
            // Stays empty, and is returned as is, when rs_field has no row for the variable or its
            // table has no join path below.
            string lcValue = "";
            string lcDBF_name;
            string lcSQL_cmd;
            string lcCursorCmd = "";
            string lcPrivCond;
            string lcOptFilter = "";
            // One recordset serves twice: first for the rs_field lookup, then closed and reopened
            // for the generated query.
            ADODB.Recordset rsFields = new ADODB.Recordset();

            // Apostrophes are doubled so the name stays one SQL literal; a null cVar is looked up
            // as an empty name.
            rsFields.Open("select dbf_name, command from rs_field where full_name = '" + (cVar ?? "").Replace("'", "''") + "'", loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            if (!rsFields.EOF)
            {
                string fac_filter = "";
                // Keeps only rows whose pvfile facility has a facaccess entry for the login or for
                // any group the login belongs to. Every join path below includes pvfile, so this
                // reference always resolves.
                lcPrivCond = " and exists (select * from facaccess where (l_syslogin = " + loPubVar.l_syslogin + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + loPubVar.l_syslogin + ")) and fac_cd = pvfile.fac_cd) ";
                // The facility filter is added only when the current facility code is not blank.
                if (loPubVar.fac_cd.Trim().Length > 0)
                {
                    fac_filter = " AND pvfile.fac_cd = '" + loPubVar.fac_cd.Replace("'", "''") + "' ";
                }
                lcDBF_name = rsFields.Fields["dbf_name"].Value.ToString().Trim();
                long lnPvlege;
                // Parses with the invariant culture. On failure lnPvlege is 0, so lcPvlege becomes
                // "0" and llPvlegeOk records the failure. For example, " 42 " gives "42" and "abc"
                // gives "0" with llPvlegeOk false.
                bool llPvlegeOk = long.TryParse((l_pvlege ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lnPvlege);
                string lcPvlege = lnPvlege.ToString(CultureInfo.InvariantCulture);
                // Each branch picks the join path from the source table to pvlege and pvfile. Both
                // sides are upper-cased, so the match ignores case; any unlisted table leaves
                // lcCursorCmd empty.
                if (lcDBF_name.ToUpper().Equals("DRNAME".ToUpper()))
                {
                    lcCursorCmd = "from drname join pvlege on drname.dr_id = pvlege.dr_id join pvfile on pvlege.l_pvfile = pvfile.link " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("STFSTATU".ToUpper()))
                {
                    // stfstatu and dr_spec are joined on both facility and doctor, so only rows
                    // for the privilege file's own facility come back.
                    lcCursorCmd = "from stfstatu join pvfile on stfstatu.fac_cd = pvfile.fac_cd join pvlege on pvlege.dr_id=stfstatu.dr_id and pvfile.link = pvlege.l_pvfile " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("DR_SPEC".ToUpper()))
                {
                    lcCursorCmd = "from dr_spec join pvfile on dr_spec.fac_cd = pvfile.fac_cd join pvlege on pvlege.dr_id=dr_spec.dr_id and pvfile.link = pvlege.l_pvfile " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("PVFILE".ToUpper()))
                {
                    lcCursorCmd = "from pvfile join pvlege on pvfile.link = pvlege.l_pvfile " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("PVITEM".ToUpper()))
                {
                    // pvitem is reached through pvgrant, giving one row per item granted under the
                    // privilege.
                    lcCursorCmd = "from pvitem join pvgrant on pvitem.link = pvgrant.l_pvitem join pvlege on pvgrant.l_pvlege = pvlege.link join pvfile on pvlege.l_pvfile = pvfile.link " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("ADDRESS".ToUpper()))
                {
                    lcCursorCmd = "from address join pvlege on address.dr_id = pvlege.dr_id join pvfile on pvlege.l_pvfile = pvfile.link " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                // The link is checked only when a join was built; an "@" source uses no link. The
                // recordset is closed before the bold RTF error group is returned.
                if ((lcCursorCmd.Length > 0) && !llPvlegeOk)
                {
                    rsFields.Close();
                    return "{ \\b Error in Var:" + cVar + " - invalid privilege link }";
                }
                // An "@" source gets no options filter, so its query is just the bare expression.
                if (!lcDBF_name.ToUpper().Equals("@".ToUpper()))
                {
                    lcOptFilter = GenFunc.GetOptionsFilter(cVar, lcOptions, lcDBF_name, "", "RS_LET");
                }
                if ((lcCursorCmd.Length > 0) || (lcDBF_name.ToUpper().Equals("@".ToUpper())))
                {
                    // The stored command is the select expression, aliased as value so the loop
                    // can read it by that name. For example, a command drname.last_name gives
                    // "select drname.last_name value from drname join ...".
                    lcSQL_cmd = "select " + rsFields.Fields["command"].Value.ToString() + " value " + lcCursorCmd + " " + lcOptFilter;
                    // Must be closed before the same object can be reopened with the new query.
                    rsFields.Close();
                    try
                    {
                        // resolveTableNames rewrites the table names in the query, with loPubVar
                        // passed by reference, before it runs.
                        rsFields.Open(GenFunc.resolveTableNames(lcSQL_cmd, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        // Errors are not thrown further; they come back as bold RTF text naming
                        // the variable, so the report shows which variable failed.
                        return "{ \\b Error in Var:" + cVar + " - " + e.Message.ToString() + " }";
                    }
                    catch (System.Exception er)
                    {
                        return "{ \\b Error in Var:" + cVar + " - " + er.Message.ToString() + " }";
                    }

                    // i counts rows so chr13 goes only between values. Rows A, B and C give A
                    // chr13 B chr13 C, with no separator at the end.
                    int i = 1;
                    while (!rsFields.EOF)
                    {
                        if (i > 1)
                        {
                            lcValue = lcValue + loPubVar.chr13.ToString();
                        }
                        lcValue = lcValue + rsFields.Fields["value"].Value.ToString();
                        i++;
                        rsFields.MoveNext();
                    }

                }

            }

            return lcValue;
        }

        public string ReportType = "";
        // table markup of the online-form (HTML) variables
        public int nColumnCnt = 0;
        public int nLastCol = 0;
        public string cColOn = "<td>";
        public string cColOff = "</td>";
        public string cRowOn = "<tr>";
        public string cRowOff = "</tr>";
        public string cNBSpace = "&nbsp;";
        public string cEmptyCol = "&nbsp;</td><td>";
        public string cTemp01 = "";
        /// <summary>
        /// Holds 64 slots; any index above 63 throws.
        /// </summary>
        public string[] cColFillAfter = new string[64];
        public bool bOForms = false;
        // the applied filters, worked out once a run
        public bool gotfilter1, gotfilter2, gotfilter3, gotfilter4;
        public string filter1 = "", filter2 = "", filter3 = "", filter4 = "";

        /// <summary>
        /// getValue - the value of a hard-coded variable (GenFunc.IsHardCodedVariable) for the record whose key is value.
        /// </summary>
        public string getValue(string var, PublicVars loPubVar, string value, string FacilityRights, string options)
        {
            // Trimming and upper-casing make the match ignore case. Exact names are tried in the
            // switch first, then the prefixes in order CHKLIST, CGROUP- and PRIV; any other name
            // returns value unchanged.
            string lcVar = var.Trim().ToUpper();
            switch (lcVar)
            {
                case "AUDITOLD": return AuditOld(loPubVar, value, FacilityRights, options);
                case "AUDITNEW": return AuditNew(loPubVar, value, FacilityRights, options);
                case "AUDITTYTXT": return AuditTyTxt(loPubVar, value, FacilityRights, options);
                case "AUDITINST": return AuditInst(loPubVar, value, FacilityRights, options);
                case "AUDITPIC": return AuditPic(loPubVar, value, FacilityRights, options);
                case "ADMITHIST": return AdmitHist(loPubVar, value, FacilityRights, options);
                // The table and non-table variants share one routine and differ only in the final
                // argument.
                case "MEETRPT": return MeetRpt(loPubVar, value, FacilityRights, options, 0);
                case "MEETRPTTBL": return MeetRpt(loPubVar, value, FacilityRights, options, 1);
                case "MEETRPTGRP": return MeetRptGrp(loPubVar, value, FacilityRights, options, 0);
                case "MEETTBLGRP": return MeetRptGrp(loPubVar, value, FacilityRights, options, 1);
                case "PRIVRTF": return PRIVRTF(loPubVar, value, FacilityRights, options);
                case "BOOKSSTMT":
                case "INSSTMT": return BooksStatement(loPubVar, value, FacilityRights, options);
                case "BOOKSPTACT": return BooksPatientAccount(loPubVar, value, FacilityRights, options);
                case "MEETINGS": return Meetings(loPubVar, value, FacilityRights, options);
                case "SS_NO":
                case "PAT_SS_NO":
                    // Decrypts only when encryption is on and the trimmed value is 32 characters
                    // long; any other value is returned exactly as stored.
                    if (ifEncrypt(loPubVar) && value.Trim().Length == 32)
                    {
                        return loPubVar.oSQL.decryptHex(value.Trim());
                    }
                    return value;
            }
            if (lcVar.StartsWith("CHKLIST"))
            {
                return CheckListDue(loPubVar, value, FacilityRights, options, lcVar);
            }
            if (lcVar.StartsWith("CGROUP-"))
            {
                // a referral's provider group: the referral (rf_tick) and its provider
                ADODB.Recordset loRefRS = new ADODB.Recordset();
                // LinkCommand supplies value for the ? parameter. With Type.Missing as the
                // connection, ADO takes the connection from the command.
                loRefRS.Open(LinkCommand(loPubVar, "select * from rf_tick where link = ?", value), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
                string lcResult = "";
                if (!loRefRS.EOF)
                {
                    // Substring(7) drops the seven characters of "CGROUP-", so "CGROUP-NAME"
                    // passes "NAME". A blank provider link becomes "0", and the untrimmed original
                    // name is passed along as well.
                    lcResult = GroupVarPhysRef(loPubVar, loRefRS, lcVar.Substring(7), var, zeroIfNull(loRefRS.Fields["l_drname"].Value.ToString()));
                }
                loRefRS.Close();
                return lcResult;
            }
            // PRIVRTF is caught by the switch above, so it never reaches this prefix branch.
            if (lcVar.StartsWith("PRIV"))
            {
                return Privilege(loPubVar, value, FacilityRights, options, lcVar);
            }
            return value;
        }

        /// <summary>
        /// ifEncrypt - whether SSNs are stored encrypted (sysmsl3.encryptSSN).
        /// </summary>
        public bool ifEncrypt(PublicVars loPubVar)
        {
            return loPubVar.oSQL.ifEncrypt(loPubVar.oSQL.sServer, loPubVar.oSQL.sDatabase);
        }

        public string zeroIfNull(string cValue)
        {
            // null or blank gives "0"; " 12 " gives "12".
            return cValue == null || cValue.Trim().Length == 0 ? "0" : cValue.Trim();
        }

        /// <summary>
        /// PrivilegeNew - the privileges (PRIVILEGE variables) of a report that is not an online form, as an RTF table.
        /// </summary>
        private string PrivilegeNew(PublicVars loPubVar, string l_pvlege, string FacilityRights, string Options, string cWhich)
        {
            // cWhich is ignored; "PRIV_ITEMS" is always passed on.
            return PrivilegeRTF(loPubVar, l_pvlege, FacilityRights, Options, "PRIV_ITEMS");
        }

        /// <summary>
        /// PrivilegeRTF - the privilege table that Privilege makes for online forms, made an RTF table.
        /// </summary>
        private string PrivilegeRTF(PublicVars loPubVar, string l_pvlege, string FacilityRights, string Options, string cWhich)
        {
            // cType is saved and forced to OFORMS so Privilege returns an HTML table. The finally
            // block restores cType even if Privilege throws, and always clears IgnoreCheckHTML.
            string lcType = loPubVar.cType;
            string lcHtml;
            loPubVar.cType = "OFORMS";
            try
            {
                lcHtml = Privilege(loPubVar, l_pvlege, FacilityRights, Options, cWhich);
            }
            finally
            {
                loPubVar.cType = lcType;
                loPubVar.IgnoreCheckHTML = false;
            }
            // an item's indent and text stand in a table of their own inside the item's cell
            lcHtml = System.Text.RegularExpressions.Regex.Replace(lcHtml, "<table border=0><tr><td>(.*?)</td><td>(.*?)</td></tr></table>", "$1$2", System.Text.RegularExpressions.RegexOptions.Singleline);
            System.Collections.Generic.List<string[]> laRows = new System.Collections.Generic.List<string[]>();
            int lnCols = 1;
            // The non-greedy row and cell patterns only split correctly once the nested tables are
            // flattened, which is why that step runs first. Tag attributes and letter case are
            // allowed.
            foreach (System.Text.RegularExpressions.Match loRow in System.Text.RegularExpressions.Regex.Matches(lcHtml, "<tr[^>]*>(.*?)</tr>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                System.Collections.Generic.List<string> laCells = new System.Collections.Generic.List<string>();
                foreach (System.Text.RegularExpressions.Match loCell in System.Text.RegularExpressions.Regex.Matches(loRow.Groups[1].Value, "<td[^>]*>(.*?)</td>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // br tags become \r before all other tags are stripped. Entities are then
                    // decoded, and the text is trimmed and passed through CleanUpText. For
                    // example, "A&amp;B<br/>C" becomes "A&B", \r, "C".
                    string lcCell = System.Text.RegularExpressions.Regex.Replace(loCell.Groups[1].Value, "<br */?>", "\r", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    lcCell = System.Text.RegularExpressions.Regex.Replace(lcCell, "<[^>]+>", "");
                    laCells.Add(GenFunc.CleanUpText(System.Net.WebUtility.HtmlDecode(lcCell).Trim(), loPubVar));
                }
                // Every row is laid out with the widest row's cell count, at least 1; a shorter
                // row is passed as a shorter array.
                lnCols = Math.Max(lnCols, laCells.Count);
                laRows.Add(laCells.ToArray());
            }
            // With no rows, the result is an empty string rather than an empty table.
            if (laRows.Count == 0)
            {
                return "";
            }
            // The RTF is the header, then the rows with RTFBetweenRows between each pair, then the
            // footer and a closing brace.
            System.Text.StringBuilder lcRTF = new System.Text.StringBuilder(RTFTable.RTFHeader(lnCols));
            for (int i = 0; i < laRows.Count; i++)
            {
                if (i > 0)
                {
                    lcRTF.Append(RTFTable.RTFBetweenRows(lnCols));
                }
                lcRTF.Append(RTFTable.RTFRow(lnCols, laRows[i]));
            }
            return lcRTF.Append(RTFTable.RTFFooter(lnCols) + "}").ToString();
        }

    }
}
