/*
 * Turns report variables into formatted text by querying the database through ADO recordsets,
 * keyed to the record the caller has positioned in loPubVar.oRS. One method lists
 * performance-measure monitor rows with their care-code indicator answers, another lists
 * organization address, phone, fax, network or office-hours details, and small helpers map
 * indicator answers and pad dates. The connection, the current record, the master or child table
 * names and the separator characters chr9, chr10 and chr13 all come from the shared PublicVars
 * object. Both query methods run the same way: build SQL, open a forward-only read-only recordset,
 * append one block per row, add two chr10 and pass the text through CleanUpText.
 */
using System;
using System.Text;
using ADODB;

namespace RennoZa
{
	public partial class GenFunc
	{
        /// <summary>
        /// Builds the text for a PM_ variable from the monitor rows tied to the current master
        /// record. PM_ALLINFO adds a header per monitor and every indicator. PM_INDALL lists every
        /// indicator, PM_INDMET only answers of Y, and PM_INDNOT only answers of N. Any other lcVar
        /// still runs both queries but adds only separators. The result is an empty string when the
        /// current record is at EOF or no monitor row matches.
        /// </summary>
        private static String ProcessPMVariable(PublicVars loPubVar, Int32 lnVar, String lcVar, String lcOptions, String OtherData, String ReportType, String FacilityRights)
        {
            StringBuilder sb = new StringBuilder();
            String returnStr = "";
            // Reserves room up front because a patient or provider can have many monitor rows,
            // each with several indicator lines.
            sb.EnsureCapacity(8000);
            string secLevel = loPubVar.levelaccss;
            // Takes the single character at index 37 of the access-level string. Substring throws
            // if levelaccss is shorter than 38 characters, so callers must supply a full-length
            // string.
            string pmRule = secLevel.Substring(37, 1);

            string masterqry = "";
            string genqry2 = "";

            // Facility filter
            string facFilterString = "";
            // With "Y", monitor rows that have an empty fac_cd pass the filter; otherwise they are
            // excluded. FacilityRights goes into the IN list exactly as given, so it must already
            // be a non-empty, comma-separated SQL list, because SQL Server rejects "in ()".
            if (pmRule.CompareTo("Y") == 0)
            {
                facFilterString = " and (monitor.fac_cd in (" + FacilityRights + ") or len(monitor.fac_cd) = 0) ";
            }
            else
            {
                facFilterString = " and (monitor.fac_cd in (" + FacilityRights + ") and len(monitor.fac_cd) > 0) ";
            }

            // Chooses how monitor rows reach the current master record: DRNAME through
            // drname.link, PATIENT through admit.l_patient, MONITOR by its own link, and any other
            // table through a column named l_ plus the master name. For example, cMaster "ADMIT"
            // with link 123 gives "where l_ADMIT = 123" plus the facility filter.
            if (loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
            {
                masterqry = "select * from monitor join drname on drname.dr_id = monitor.dr_id where drname.link = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
            }
            else if (loPubVar.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
            {
                masterqry = "select * from monitor join admit on monitor.l_admit = admit.link where admit.l_patient = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
            }
            else if (loPubVar.cMaster.ToUpper().Equals("MONITOR".ToUpper())) {
                masterqry = "select * from monitor where link = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
            }
            else
            {
                masterqry = "select * from monitor where l_" + loPubVar.cMaster.Trim() + " = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
            }
            // PM_ALLINFO discards the query above and selects named columns instead, resolving
            // provider, department, location and care-code text through left joins. A missing
            // lookup therefore yields '' through isnull rather than dropping the monitor row.
            if (lcVar.ToUpper().Equals("PM_ALLINFO".ToUpper()))
            {

                // Asks for a provider-name SQL expression for each of the two drname joins,
                // passing the alias each join uses below.
                string drname1 = drname_format("drname1");
                string drname2 = drname_format("drname2");

                // Style 101 in convert formats the event date as mm/dd/yyyy. Each isnull turns a
                // missing lookup into an empty string, so the header lines below never print a
                // NULL.
                masterqry = "SELECT monitor.link, monitor.dr_id, monitor.l_secfile_dept, monitor.secnum, " +
                " monitor.location, monitor.sec_dr_id, monitor.l_secfile_dept2, monitor.secnum2, " +
                " monitor.cd, monitor.dte,  isnull(convert(char(26),monitor.dte,101), '') dte, " +
                " isnull(" + drname1 + ",'') providername, " +
                " isnull(secfile1.otext,'') l_secfile_dept_txt, " +
                " isnull(secfile2.otext,'') l_secfile_dept2_txt, " +
                " isnull(location.txt,'') location_txt, " +
                " isnull(" + drname2 + ",'') providername2, " +
                " isnull(asptcare.txt,'') asptcare_txt, " +
                " admit.fac_cd as fac_cd " +
                " FROM MONITOR " +
                " left outer join drname drname1 on monitor.dr_id = drname1.dr_id " +
                " left outer join secfile secfile1 on monitor.l_secfile_dept = secfile1.link " +
                " left outer join secfile secfile2 on monitor.l_secfile_dept2 = secfile2.link " +
                " left outer join drname drname2 on monitor.sec_dr_id = drname2.dr_id " +
                " left outer join location on monitor.location = location.cd " +
                " left outer join asptcare on monitor.cd = asptcare.cd " +
                " left outer join admit on monitor.l_admit = admit.link ";


                // The WHERE clause is appended after all the joins and reuses the same facility
                // filter, following the same master-table choice as the simpler query above.
                if (loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                {
                    masterqry = masterqry + "where drname.link = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
                }
                else if (loPubVar.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
                {
                    masterqry = masterqry + "where admit.l_patient = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
                }
                else if (loPubVar.cMaster.ToUpper().Equals("MONITOR".ToUpper()))
                {
                    masterqry = masterqry + "where monitor.link = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
                }
                else
                {
                    masterqry = masterqry + "where l_" + loPubVar.cMaster.Trim() + " = " + loPubVar.oRS.Fields["link"].Value.ToString().Trim() + facFilterString;
                }
            }
            // Returns an empty string without querying when the caller's record set has no current
            // row.
            if (loPubVar.oRS.EOF)
            {
                returnStr = "";
            }
            else
            {
                Recordset master = new Recordset();
                master.CacheSize = 100;
                // Opens a forward-only, read-only cursor, so the monitor rows are read in a single
                // pass from top to bottom.
                master.Open(masterqry, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                // No matching monitor rows means nothing to report, so the recordset is closed and
                // an empty string is returned.
                if (master.EOF || master.BOF)
                {
                    master.Close();
                    master = null;
                    return "";
                }
                master.MoveFirst();
                // For each monitor row, a second query lists the care codes for that monitor's cd
                // in seq order. Two correlated subqueries pick one answer and one answerline link
                // per care code for this monitor, and both are NULL when nothing was answered.
                while (!master.EOF) {
                    // Get the Answer Line Record and the Link of the Carecode for the specific
                    // Monitor Record of the Associated Carecode
                    genqry2 = "SELECT carecode.link, carecode.cd, carecode.txt, carecode.question, carecode.thresnum, carecode.thresper, " +
                        " carecode.whyrevcode, carecode.seq, "
                        + " (select top 1 answer from answerline where carecode.link = answerline.l_carecode "
                        + " and l_monitor = " + master.Fields["link"].Value.ToString()
                        + ") as answer, (select top 1 link from answerline where carecode.link = answerline.l_carecode "
                        + " and l_monitor = " + master.Fields["link"].Value.ToString()
                        + ") as l_answerline"
                        + " FROM monitor join carecode "
                        + " on monitor.cd = carecode.cd where monitor.link = " + master.Fields["link"].Value.ToString();

                    genqry2 = genqry2 + " order by seq ASC";
                    Recordset perms = new Recordset();
                    perms.CacheSize = 100;
                    perms.Open(genqry2, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    // If a monitor's code has no care codes, the whole call returns an empty
                    // string, and any text already built for earlier monitor rows is dropped.
                    if (perms.EOF || perms.BOF)
                    {
                        perms.Close();
                        perms = null;
                        return "";
                    }
                    perms.MoveFirst();

                    //Stepping into specified process
                    if (lcVar.ToUpper().Equals("PM_ALLINFO".ToUpper()))
                    {
                        // Header block for PM_ALLINFO: one label per line, separated by chr13,
                        // with an extra chr13 leaving a blank line before the indicators.
                        sb.Append("Reference Number: " + master.Fields["link"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append("Performance Measure: " + master.Fields["cd"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append("Provider: " + master.Fields["providername"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append("Department: " + master.Fields["l_secfile_dept_txt"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append("Sec. Provider: " + master.Fields["providername2"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append("Sec. Department: " + master.Fields["l_secfile_dept2_txt"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append("Location: " + master.Fields["location_txt"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append("Event Date: " + master.Fields["dte"].Value.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                    }

                    // Each indicator line has the form "txt<chr9>Met". For example, with PM_INDMET
                    // and answers Y, N and NULL, only the first care code is written. A NULL
                    // answer reads as an empty string here, because DBNull.ToString() returns "",
                    // so it maps to N/A under PM_INDALL.
                    while (!perms.EOF) {
                        if (lcVar.ToUpper().Equals("PM_INDALL".ToUpper()) ||
                            lcVar.ToUpper().Equals("PM_ALLINFO".ToUpper()))
                        {
                            sb.Append(perms.Fields["txt"].Value.ToString());
                            sb.Append(loPubVar.chr9.ToString());
                            sb.Append(TranslateIndicatorAns(perms.Fields["answer"].Value.ToString()));
                            sb.Append(loPubVar.chr13.ToString());
                        }
                        else if (lcVar.ToUpper().Equals("PM_INDMET".ToUpper()))
                        {
                            // The answer is upper-cased first, so a stored "y" also counts as met.
                            if (perms.Fields["answer"].Value.ToString().ToUpper().Equals("Y"))
                            {
                                sb.Append(perms.Fields["txt"].Value.ToString());
                                sb.Append(loPubVar.chr9.ToString());
                                sb.Append(TranslateIndicatorAns(perms.Fields["answer"].Value.ToString()));
                                sb.Append(loPubVar.chr13.ToString());
                            }
                        }
                        else if (lcVar.ToUpper().Equals("PM_INDNOT".ToUpper()))
                        {
                            // Same filter as the PM_INDMET branch, but it keeps only answers of N,
                            // which always print as "Not Met".
                            if (perms.Fields["answer"].Value.ToString().ToUpper().Equals("N"))
                            {
                                sb.Append(perms.Fields["txt"].Value.ToString());
                                sb.Append(loPubVar.chr9.ToString());
                                sb.Append(TranslateIndicatorAns(perms.Fields["answer"].Value.ToString()));
                                sb.Append(loPubVar.chr13.ToString());
                            }
                        }
                        else
                        {
                            // Unrecognised variable names add no text here, but each monitor row
                            // still gets its trailing chr13 below.
                            sb.Append("");
                        }
                        perms.MoveNext();
                    }
                    // A blank line separates one monitor's block from the next.
                    sb.Append(loPubVar.chr13.ToString());
                    master.MoveNext();
                }
                // Two chr10 end the text before CleanUpText runs on the whole result.
                sb.Append(loPubVar.chr10.ToString());
                sb.Append(loPubVar.chr10.ToString());
                returnStr = sb.ToString();
                returnStr = CleanUpText(returnStr, loPubVar);
                master.Close();
                master = null;
            }
            return returnStr;
        }

        /// <summary>
        /// Compares without regard to case: Y gives "Met", N gives "Not Met", and anything else,
        /// including "", gives "N/A". A null argument would throw at ToUpper, so callers pass field
        /// text rather than raw values.
        /// </summary>
        private static String TranslateIndicatorAns(String answer)
        {
            String ans = "";
            if (answer.ToUpper().Equals("Y".ToUpper()))
            {
                ans = "Met";
            }
            else if (answer.ToUpper().Equals("N".ToUpper()))
            {
                ans = "Not Met";
            }
            else
            {
                ans = "N/A";
            }
            return ans;
        }

        /// <summary>
        /// Builds the text for an ORG/ variable about the organization in the current record. The
        /// query is assembled from five parts in a fixed order: a select head, computed columns for
        /// the chosen variable, the FROM and WHERE clause, an optional organization filter, and the
        /// ORDER BY. Every computed-column string must end in a comma, because appendSql starts
        /// with the verfac column.
        /// </summary>
        private static String ProcessOrgVariable(PublicVars loPubVar, Int32 lnVar, String lcVar, String lcOptions, String OtherData, String ReportType)
        {

            StringBuilder sb = new StringBuilder();
            String returnStr = "";
            sb.EnsureCapacity(8000);
            String qryStr = "";
            String extraStr = "";
            String joinSql = "";
            String orderSql = "";

            // Link_Child is the first column, so "Order by 1" groups rows by child link, then by
            // address link.
            joinSql = "Select distinct " + loPubVar.cTableName + ".link as Link_Child, VORGANIZATIONS.orglink, ORG_ADDRESS.link as Link, " ;

            String appendSql= "";
            // Joins the organization view to its ADDRESS1 rows through ORGID and to the child
            // table through link, limited to the LINK of the current record.
            appendSql = " VORGANIZATIONS.verfac from VORGANIZATIONS join ADDRESS1 as ORG_ADDRESS on VORGANIZATIONS.ORGID=ORG_ADDRESS.DR_ID  join " + loPubVar.cTableName + " on VORGANIZATIONS.link = " + loPubVar.cTableName + ".link " +
                              " where VORGANIZATIONS.link = " + loPubVar.oRS.Fields["LINK"].Value.ToString().Trim();

            orderSql = " Order by 1, ORG_ADDRESS.link ";
            if (loPubVar.oRS.EOF)
            {
                returnStr = "";
            }
            else
            {
                // When a second grouping is set, rows are limited to the organization named in the
                // current grp2 field. Single quotes are doubled so the value stays one SQL
                // literal. Group2 must contain at least one element.
                if (loPubVar.Group2[0].Length > 0)
                {
                    qryStr = " and VORGANIZATIONS.organization = '" + loPubVar.oRS.Fields["grp2"].Value.ToString().Trim().Replace("'", "''") + "'";
                }
                // ORG/SADRF builds two address blocks: orgaddy from the address row and soloaddy
                // from the organization view. ADDR2 gets its own line only when it is not blank,
                // and the "CITY, STATE  ZIP" line appears only when ZIP is not blank. For example,
                // a blank ADDR2 with a ZIP gives two lines joined by CR LF. Each block ends with
                // the literal marker '--%$-^'.
                if (lcVar.ToUpper().Equals("ORG/SADRF".ToUpper()))
                {
                    extraStr = " ORG_ADDRESS.ADDR + case when rtrim(ORG_ADDRESS.ADDR2) = '' then '' else " +
                                 " + char(13) + char(10) + rtrim(ORG_ADDRESS.ADDR2) end + case when rtrim(ORG_ADDRESS.ZIP) > '' then " +
                                 " + char(13) + char(10) + rTRIM(ORG_ADDRESS.CITY) + ', ' + ORG_ADDRESS.STATE + '  ' + ORG_ADDRESS.ZIP " +
                                 " else '' end + '--%$-^' as orgaddy , VORGANIZATIONS.ADDR + case when rtrim(VORGANIZATIONS.ADDR2) = '' then '' else " +
                                 " + char(13) + char(10) + rtrim(VORGANIZATIONS.ADDR2) end + case when rtrim(VORGANIZATIONS.ZIP) > '' then " +
                                 " + char(13) + char(10) + rTRIM(VORGANIZATIONS.CITY) + ', ' + VORGANIZATIONS.STATE + '  ' + VORGANIZATIONS.ZIP " +
                                 " else '' end + '--%$-^' as soloaddy , ";
                }
                else if (lcVar.ToUpper().Equals("ORG/SAPHFX".ToUpper()))
                {
                    // ORG/SAPHFX needs both address blocks plus the phone and fax columns, which
                    // use the same rules as the ORG/SADPH1 and ORG/SADFAX branches.
                    extraStr = " ORG_ADDRESS.ADDR + case when rtrim(ORG_ADDRESS.ADDR2) = '' then '' else " +
                                 " + char(13) + char(10) + rtrim(ORG_ADDRESS.ADDR2) end + case when rtrim(ORG_ADDRESS.ZIP) > '' then " +
                                 " + char(13) + char(10) + rTRIM(ORG_ADDRESS.CITY) + ', ' + ORG_ADDRESS.STATE + '  ' + ORG_ADDRESS.ZIP " +
                                 " else '' end + '--%$-^' as orgaddy , VORGANIZATIONS.ADDR + case when rtrim(VORGANIZATIONS.ADDR2) = '' then '' else " +
                                 " + char(13) + char(10) + rtrim(VORGANIZATIONS.ADDR2) end + case when rtrim(VORGANIZATIONS.ZIP) > '' then " +
                                 " + char(13) + char(10) + rTRIM(VORGANIZATIONS.CITY) + ', ' + VORGANIZATIONS.STATE + '  ' + VORGANIZATIONS.ZIP " +
                                 " else '' end + '--%$-^' as soloaddy , ORG_ADDRESS.phone + " +
                                 "  case " +
                                 " when ORG_ADDRESS.extension > space(5) then ' Ext. ' + rtrim(ORG_ADDRESS.extension) " +
                                 " else '' " +
                                 " end as phone, " +
                                 "case when substring(ORG_ADDRESS.fax, 7, 3) <> space(30) " +
                                 " then ltrim(rtrim(ORG_ADDRESS.fax)) else '' " +
                                 " end as fax, ";
                }
                else if (lcVar.ToUpper().Equals("ORG/SADPH1".ToUpper()))
                {
                    // " Ext. " and the trimmed extension are added only when the extension
                    // compares greater than five spaces, that is, when it holds something other
                    // than blanks.
                    extraStr = "ORG_ADDRESS.phone + " +
                                 "  case " +
                                 " when ORG_ADDRESS.extension > space(5) then ' Ext. ' + rtrim(ORG_ADDRESS.extension) " +
                                 " else '' " +
                                 " end as phone, ";
                }
                else if (lcVar.ToUpper().Equals("ORG/SADFAX".ToUpper()))
                {
                    // The fax is kept only when characters 7 to 9 are not all blanks. SQL Server
                    // pads the shorter string with spaces before comparing, so space(30) acts as
                    // an all-blank value of any length. Otherwise the column is ''.
                    extraStr = "case when substring(ORG_ADDRESS.fax, 7, 3) <> space(30) " +
                                 " then ltrim(rtrim(ORG_ADDRESS.fax)) else '' " +
                                 " end as fax, ";
                }
                else if (lcVar.ToUpper().Equals("ORG/SNETNM".ToUpper()))
                {
                    // ORG/SNETNM replaces the head, the FROM clause and the ordering, so its rows
                    // come from DR_PLAN1, aliased ORG_PLAN1, instead of from addresses.
                    joinSql = "Select distinct " + loPubVar.cTableName + ".link as Link_Child, VORGANIZATIONS.orglink, ORG_PLAN1.link as Link, ";

                    appendSql = " VORGANIZATIONS.verfac from VORGANIZATIONS join DR_PLAN1 as ORG_PLAN1 on ORG_PLAN1.DR_ID = VORGANIZATIONS.ORGID join " + loPubVar.cTableName + " on VORGANIZATIONS.link = " + loPubVar.cTableName + ".link " +
                            " where VORGANIZATIONS.link = " + loPubVar.oRS.Fields["LINK"].Value.ToString().Trim();
                    orderSql = " Order by 1, ORG_PLAN1.link ";
                    // An empty PLAN_CD prints as " **None_Specified ". Otherwise the plan text is
                    // looked up in INS_PLAN, and the raw code is used when no row matches. The
                    // tabs inside the literal are only whitespace to SQL.
                    extraStr = " CASE WHEN ORG_PLAN1.PLAN_CD = '' THEN ' **None_Specified '\t\t\t\t  ELSE\t\t\t  ISNULL((SELECT INS_PLAN.TXT FROM INS_PLAN WHERE INS_PLAN.CD = ORG_PLAN1.PLAN_CD), ORG_PLAN1.PLAN_CD) END as netnm, ";
                }
                else if (lcVar.ToUpper().Equals("ORG/SADHRS".ToUpper()))
                {
                    // A weekday line appears only when either start field is non-blank. Blank
                    // fields are replaced by tabs so the columns stay aligned. For example, Monday
                    // with s1 "8:00", e1 "12:00" and no second shift gives "Monday:
                    // \t8:00\tto\t12:00\t\t\tto\t\t" followed by CR LF. Sunday gets no CR LF, and
                    // the whole column ends with the marker.
                    extraStr = " case when rtrim(ORG_ADDRESS.mon_s1) = '' and rtrim(ORG_ADDRESS.mon_s2) = '' then '' " +
                                " else 'Monday: ' + char(9) " +
                                "   + case when rtrim(ORG_ADDRESS.mon_s1) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.mon_s1) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.mon_e1) = '' then char(9) + char(9) else rtrim(ORG_ADDRESS.mon_e1) + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.mon_s2) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.mon_s2) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.mon_e2) = '' then char(9) else rtrim(ORG_ADDRESS.mon_e2) end " +
                                "	+ char(13) + char(10) " +
                                "	end " +
                                "	+ case when rtrim(ORG_ADDRESS.tues_s1) = '' and rtrim(ORG_ADDRESS.tues_s2) = '' then '' " +
                                "	else 'Tuesday: ' + char(9) " +
                                "	  + case when rtrim(ORG_ADDRESS.tues_s1) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.tues_s1) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.tues_e1) = '' then char(9) + char(9) else rtrim(ORG_ADDRESS.tues_e1) + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.tues_s2) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.tues_s2) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.tues_e2) = '' then char(9) else rtrim(ORG_ADDRESS.tues_e2) end " +
                                "	+ char(13) + char(10) " +
                                "	end " +
                                "	+ case when rtrim(ORG_ADDRESS.wednes_s1) = '' and rtrim(ORG_ADDRESS.wednes_s2) = '' then '' " +
                                "	else 'Wednesday: ' + char(9) " +
                                "   + case when rtrim(ORG_ADDRESS.wednes_s1) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.wednes_s1) + char(9) + 'to' + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.wednes_e1) = '' then char(9) + char(9) else rtrim(ORG_ADDRESS.wednes_e1) + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.wednes_s2) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.wednes_s2) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.wednes_e2) = '' then char(9) else rtrim(ORG_ADDRESS.wednes_e2) end " +
                                "	+ char(13) + char(10) " +
                                "	end " +
                                "	+ case when rtrim(ORG_ADDRESS.thurs_s1) = '' and rtrim(ORG_ADDRESS.thurs_s2) = '' then '' " +
                                "	else 'Thursday: ' + char(9) " +
                                "			+ case when rtrim(ORG_ADDRESS.thurs_s1) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.thurs_s1) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.thurs_e1) = '' then char(9) + char(9) else rtrim(ORG_ADDRESS.thurs_e1) + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.thurs_s2) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.thurs_s2) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.thurs_e2) = '' then char(9) else rtrim(ORG_ADDRESS.thurs_e2) end " +
                                "	+ char(13) + char(10) " +
                                "	end " +
                                "	+ case when rtrim(ORG_ADDRESS.fri_s1) = '' and rtrim(ORG_ADDRESS.fri_s2) = '' then '' " +
                                "	else 'Friday: ' + char(9) " +
                                "		  + case when rtrim(ORG_ADDRESS.fri_s1) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.fri_s1) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.fri_e1) = '' then char(9) + char(9) else rtrim(ORG_ADDRESS.fri_e1) + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.fri_s2) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.fri_s2) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.fri_e2) = '' then char(9) else rtrim(ORG_ADDRESS.fri_e2) end " +
                                "	+ char(13) + char(10) " +
                                "	end " +
                                "	+ case when rtrim(ORG_ADDRESS.satur_s1) = '' and rtrim(ORG_ADDRESS.satur_s2) = '' then '' " +
                                "	else 'Saturday: ' + char(9) " +
                                "			+ case when rtrim(ORG_ADDRESS.satur_s1) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.satur_s1) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.satur_e1) = '' then char(9) + char(9) else rtrim(ORG_ADDRESS.satur_e1) + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.satur_s2) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.satur_s2) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.satur_e2) = '' then char(9) else rtrim(ORG_ADDRESS.satur_e2) end " +
                                "	+ char(13) + char(10) " +
                                "	end " +
                                "	+ case when rtrim(ORG_ADDRESS.sun_s1) = '' and rtrim(ORG_ADDRESS.sun_s2) = '' then '' " +
                                "	else 'Sunday: ' + char(9) " +
                                "		  + case when rtrim(ORG_ADDRESS.sun_s1) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.sun_s1) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.sun_e1) = '' then char(9) + char(9) else rtrim(ORG_ADDRESS.sun_e1) + char(9) end " +
                                "   + case when rtrim(ORG_ADDRESS.sun_s2) = '' then char(9) + char(9) + 'to' + char(9) else rtrim(ORG_ADDRESS.sun_s2) + char(9) + 'to' + char(9) end " +
                                "	+ case when rtrim(ORG_ADDRESS.sun_e2) = '' then char(9) else rtrim(ORG_ADDRESS.sun_e2) end " +
                                "	end " +
                                "	+ '--%$-^' as hours , ";
                }
                // Joins the parts in the required order. The grp2 filter must follow the WHERE
                // clause in appendSql and come before ORDER BY.
                qryStr = joinSql + extraStr + appendSql + qryStr + orderSql;
                Recordset master = new Recordset();
                master.CacheSize = 100;
                // Opens a forward-only, read-only cursor, as the performance-measure query does,
                // so the rows are read in one pass.
                master.Open(qryStr, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                // No matching rows means an empty string.
                if (master.EOF || master.BOF)
                {
                    master.Close();
                    master = null;
                    return "";
                }
                master.MoveFirst();
                while (!master.EOF)
                {
                    //Stepping into specified process
                    if (lcVar.ToUpper().Equals("ORG/SADRF".ToUpper()))
                    {
                        // verfac chooses between the address-row block and the organization's own
                        // block. Boolean.Parse accepts only "True" or "False" in any case, so a
                        // NULL value, which reads as "", throws FormatException.
                        if (Boolean.Parse(master.Fields["verfac"].Value.ToString()))
                        {
                            sb.Append(master.Fields["orgaddy"].Value.ToString().Trim());
                        }
                        else
                        {
                            sb.Append(master.Fields["soloaddy"].Value.ToString().Trim());
                        }
                    }
                    else if (lcVar.ToUpper().Equals("ORG/SAPHFX".ToUpper()))
                    {
                        // Layout for ORG/SAPHFX: a "Phone : " line and a "Fax : " entry, each only
                        // when present, then two chr13, then the chosen address block.
                        if (master.Fields["phone"].Value.ToString().Trim() != "")
                        {
                            sb.Append("Phone : " + master.Fields["phone"].Value.ToString().Trim());
                            sb.Append(loPubVar.chr13.ToString());
                        }
                        if (master.Fields["fax"].Value.ToString().Trim() != "")
                        {
                            sb.Append("Fax : " + master.Fields["fax"].Value.ToString().Trim());
                        }
                        
                        sb.Append(loPubVar.chr13.ToString());
                        sb.Append(loPubVar.chr13.ToString());
                        if (Boolean.Parse(master.Fields["verfac"].Value.ToString()))
                        {
                            sb.Append(master.Fields["orgaddy"].Value.ToString().Trim());
                        }
                        else
                        {
                            sb.Append(master.Fields["soloaddy"].Value.ToString().Trim());
                        }
                    }
                    else if (lcVar.ToUpper().Equals("ORG/SADPH1".ToUpper()))
                    {
                        // Only a non-blank phone is written, so a row without one adds just the
                        // chr13 below.
                        if (master.Fields["phone"].Value.ToString().Trim() != "")
                        {
                            sb.Append("Phone : " + master.Fields["phone"].Value.ToString().Trim());
                        }
                    }
                    else if (lcVar.ToUpper().Equals("ORG/SADFAX".ToUpper()))
                    {
                        if (master.Fields["fax"].Value.ToString().Trim() != "")
                        {
                            sb.Append("Fax : " + master.Fields["fax"].Value.ToString().Trim());
                        }
                    }
                    else if (lcVar.ToUpper().Equals("ORG/SNETNM".ToUpper()))
                    {
                        // Writes one network name per plan row. Rows are ordered by plan link
                        // within each child link.
                        sb.Append(master.Fields["netnm"].Value.ToString().Trim());
                    }
                    else if (lcVar.ToUpper().Equals("ORG/SADHRS".ToUpper()))
                    {
                        // The hours column already carries its own tabs and line breaks from the
                        // query, so it is written as one trimmed value.
                        sb.Append(master.Fields["hours"].Value.ToString().Trim());
                    }
                    else
                    {
                        sb.Append("");
                    }
                    // Every row ends with chr13, including rows for unrecognised variable names
                    // that add no text.
                    sb.Append(loPubVar.chr13.ToString());
                    master.MoveNext();
                }
                // As in the PM text, two chr10 close the text before CleanUpText.
                sb.Append(loPubVar.chr10.ToString());
                sb.Append(loPubVar.chr10.ToString());
                returnStr = sb.ToString();
                returnStr = CleanUpText(returnStr, loPubVar);
                master.Close();
                master = null;
            }
            return returnStr;
        }

        // **********************************************
        // Pad the Date Month and Day accordingly
        // **********************************************
        private static String padDate(DateTime theDate)
        {
            // Produces month/day/year with a two-digit month and day, but the year is written
            // without padding. For example, day 3 of month 11 gives "11/03/" followed by the year.
            String returnStr = "";
            String dayStr = "";
            String monthStr = "";

            if (theDate.Day > 9)
            {
                dayStr = theDate.Day.ToString();
            }
            else
            {
                // Adding the int to "0" joins it as text, so day 5 becomes "05".
                dayStr = "0" + theDate.Day;
            }
            if (theDate.Month > 9)
            {
                monthStr = theDate.Month.ToString();
            }
            else
            {
                // Same padding for the month, so month 9 becomes "09".
                monthStr = "0" + theDate.Month;
            }
            returnStr = monthStr + "/" + dayStr + "/" + Convert.ToString(theDate.Year);
            return returnStr;
        }

    }
}
