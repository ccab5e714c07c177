/*
 * Builds RTF text fragments for the record whose drname.link matches a passed value: an admission
 * table with a totals line, two meeting-attendance summaries, and a privilege document filled from
 * a stored template. Each report method builds a SQL string, passes it through
 * GenFunc.resolveTableNames, and opens a read-only ADODB recordset on loPubVar.oConn. It then
 * walks the rows into a StringBuilder using RTF control words such as \tab and \par. Every query
 * carries a facaccess exists clause that matches facility rows to the user's login or to groups
 * the login belongs to. PRIVRTF replaces each #token# in a template by calling mergePrivData,
 * which moves the shared static recordset to the row whose countv matches the token's digits.
 * PRIVRTF keeps its filter in the filter4/gotfilter4 fields across calls.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel.Design;
using Microsoft.Win32;
using System.ServiceModel;
using System.Data.SqlClient;


using ADODB;

namespace RennoZa
{
    #region internal classes
    public partial class variables
    {
        /// <summary>
        /// Returns an empty string when the query finds no rows. Otherwise it returns two caption
        /// lines, one tab-separated line per AIHIS row, and a closing TOTAL line, each ending in
        /// \par. FacilityRights is pasted inside an IN (...) list in global mode, so it must
        /// already be a valid comma-separated SQL list.
        /// </summary>
        private string AdmitHist(PublicVars loPubVar, string l_drname, string FacilityRights, string Options)
        {
            ADODB.Recordset loRs = new ADODB.Recordset();
            ADODB.Recordset loRs2 = new ADODB.Recordset();
            StringBuilder sb = new StringBuilder();
            sb.EnsureCapacity(16000);
            // The filter text is appended directly after the drname.link condition, so it has to
            // be empty or start with a conjunction such as " and".
            string lfilter = GetFilter(loPubVar, "AIHIS");
            string joinVar = "";
            string tmp = "";

            //Update filter
            string filterVar = " and exists (select * from facaccess where (l_syslogin = " + loPubVar.l_syslogin
                + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + loPubVar.l_syslogin
                + ")) and fac_cd = AIHIS.fac_cd) ";


            // Substring(37, 1) throws ArgumentOutOfRangeException when levelaccss is shorter than
            // 38 characters. A 'y' or 'Y' there also admits AIHIS rows whose fac_cd is empty.
            string levelaccessString = loPubVar.levelaccss;
            string lastChar = levelaccessString.Substring(37, 1);

            // The parenthesis opened here is closed at the end, so the optional empty-code OR
            // stays grouped with the facility test and cannot bypass the other AND clauses. For
            // example, non-global mode with fac_cd A1 and flag Y gives " and (AIHIS.fac_cd = 'A1'
            // or AIHIS.fac_cd = '' )".
            string facSelect = "";
            if (loPubVar.UserInGlobalMode)
            {
                facSelect = facSelect + " and (AIHIS.fac_cd in (" + FacilityRights + ") ";
            }
            else
            {
                // Quotes are doubled, so a code O'K becomes the literal 'O''K'. A null fac_cd is
                // treated as empty.
                facSelect = facSelect + " and (AIHIS.fac_cd = '" + (loPubVar.fac_cd ?? "").Replace("'", "''") + "' ";
            }
            if (lastChar.ToUpper().Equals("Y".ToUpper()))
            {
                facSelect += " or AIHIS.fac_cd = ''";
            }
            facSelect += " )";

            // The date is rendered as text by CONVERT style 101, and a null date becomes an empty
            // string. Rows are ordered by facility name and then by that date text. facSelect ends
            // in " )", which separates it from the following "order by".
            string querystring = "select ap, ao, adis, aser, acon, pt_days, alos, isnull(facility.full_name,'') as facilityName, isnull(convert(char(10),dd,101),'') as  dte from drname join AIHIS on drname.dr_id = AIHIS.dr_id "
                + joinVar
                + "left outer join facility on AIHIS.fac_cd = facility.fac_cd where drname.link = "
                + l_drname + " " + lfilter
                + filterVar
                + " "
                + facSelect
                + "order by facilityName, dte";

            // The forward-only, read-only cursor reads each row once, in query order.
            loRs.Open(GenFunc.resolveTableNames(querystring, ref loPubVar), loPubVar.oConn,
                CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            if (loRs.EOF)
            {
                return "";
            }

            // Holds the eight cells of one detail line: the date text followed by the seven
            // counts.
            string[] vals = new string[8];
            int i = 0;
            for (; i < 8; i++) { vals[i] = ""; }
            // These are running totals across all rows. ALOS is summed as a float, not averaged.
            int iAP = 0, iAO = 0, iADIS = 0, iASER = 0, iACON = 0, iPTDAY = 0;
            float iALOS = 0;
            string at_ap = "", at_ao = "", at_dis = "", at_ser = "", at_con = "", at_pt_day = "", at_los = "";
            string fAP = "", fAO = "", fADIS = "", fASER = "", fACON = "", fPTDAY = "", fLOS = "";
            string cName = "";
            string cNameV = "";


            cName = "";
            cNameV = "";
            at_ap = "";
            at_ao = "";
            at_dis = "";
            at_ser = "";
            at_con = "";
            at_pt_day = "";
            at_los = "";


            // Only the first SYSMSL row is read. Its adm_N_1 columns caption the first header line
            // and its adm_N_2 columns caption the second.
            string qs = "SELECT SYSMSL.adm_1_1, SYSMSL.adm_2_1, SYSMSL.adm_3_1, SYSMSL.adm_4_1, SYSMSL.adm_5_1, SYSMSL.adm_6_1, SYSMSL.adm_7_1, SYSMSL.adm_8_1,SYSMSL.ADM_1_2, SYSMSL.ADM_2_2, SYSMSL.ADM_3_2, SYSMSL.ADM_4_2, SYSMSL.ADM_5_2, SYSMSL.ADM_6_2, SYSMSL.ADM_7_2, SYSMSL.ADM_8_2 FROM SYSMSL ";
            loRs2.Open(GenFunc.resolveTableNames(qs, ref loPubVar), loPubVar.oConn,
                CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            // A single space is the default, so a blank or missing caption still fills its cell
            // between tabs.
            string hAP = " ";
            string hAO = " ";
            string hDIS = " ";
            string hSER = " ";
            string hCON = " ";
            string hPTDAY = " ";
            string hLOS = " ";
            string hADM8 = " ";
            string h2AP = " ";
            string h2DIS = " ";
            string h2SER = " ";
            string h2CON = " ";
            string h2PTDAY = " ";
            string h2LOS = " ";
            string h2ADM7 = " ";
            string h2ADM8 = " ";
            // When SYSMSL has no rows, every caption stays a single space.
            if (!loRs2.EOF)
            {
                if (loRs2.Fields["adm_1_1"].Value.ToString().Trim() != "") hAP = loRs2.Fields["adm_1_1"].Value.ToString().Trim();
                if (loRs2.Fields["adm_2_1"].Value.ToString().Trim() != "") hAO = loRs2.Fields["adm_2_1"].Value.ToString().Trim();
                if (loRs2.Fields["adm_3_1"].Value.ToString().Trim() != "") hDIS = loRs2.Fields["adm_3_1"].Value.ToString().Trim();
                if (loRs2.Fields["adm_4_1"].Value.ToString().Trim() != "") hSER = loRs2.Fields["adm_4_1"].Value.ToString().Trim();
                if (loRs2.Fields["adm_5_1"].Value.ToString().Trim() != "") hCON = loRs2.Fields["adm_5_1"].Value.ToString().Trim();
                if (loRs2.Fields["adm_6_1"].Value.ToString().Trim() != "") hPTDAY = loRs2.Fields["adm_6_1"].Value.ToString().Trim();
                if (loRs2.Fields["adm_7_1"].Value.ToString().Trim() != "") hLOS = loRs2.Fields["adm_7_1"].Value.ToString().Trim();
                if (loRs2.Fields["adm_8_1"].Value.ToString().Trim() != "") hADM8 = loRs2.Fields["adm_8_1"].Value.ToString().Trim();

                // The second line maps adm_1_2 to h2AP, adm_2_2 to h2DIS and so on, ending with
                // h2ADM7 and h2ADM8. It therefore has no AO caption, yet it still holds eight
                // cells like the first line.
                if (loRs2.Fields["adm_1_2"].Value.ToString().Trim() != "") h2AP = loRs2.Fields["adm_1_2"].Value.ToString().Trim();
                if (loRs2.Fields["adm_2_2"].Value.ToString().Trim() != "") h2DIS = loRs2.Fields["adm_2_2"].Value.ToString().Trim();
                if (loRs2.Fields["adm_3_2"].Value.ToString().Trim() != "") h2SER = loRs2.Fields["adm_3_2"].Value.ToString().Trim();
                if (loRs2.Fields["adm_4_2"].Value.ToString().Trim() != "") h2CON = loRs2.Fields["adm_4_2"].Value.ToString().Trim();
                if (loRs2.Fields["adm_5_2"].Value.ToString().Trim() != "") h2PTDAY = loRs2.Fields["adm_5_2"].Value.ToString().Trim();
                if (loRs2.Fields["adm_6_2"].Value.ToString().Trim() != "") h2LOS = loRs2.Fields["adm_6_2"].Value.ToString().Trim();
                if (loRs2.Fields["adm_7_2"].Value.ToString().Trim() != "") h2ADM7 = loRs2.Fields["adm_7_2"].Value.ToString().Trim();
                if (loRs2.Fields["adm_8_2"].Value.ToString().Trim() != "") h2ADM8 = loRs2.Fields["adm_8_2"].Value.ToString().Trim();
            }

            // The earlier empty-result return guarantees rows exist at this point, so both caption
            // lines are written.
            if (!loRs.EOF)
            {
                // at LEAST print out 1 row of headers!

                tmp = hAP + " \\tab " + hAO + " \\tab " + hDIS + " \\tab " + hSER + " \\tab " + hCON + " \\tab " + hPTDAY + " \\tab " + hLOS + "\\tab " + hADM8 + " \\par ";
                sb.Append(tmp);

                tmp = h2AP + " \\tab " + h2DIS + " \\tab " + h2SER + " \\tab " + h2CON + " \\tab " + h2PTDAY + " \\tab " + h2LOS + " \\tab " + h2ADM7 + "\\tab " + h2ADM8 + " \\par ";
                sb.Append(tmp);
            }

            // The raw field text goes into the cells and the parsed values go into the totals. A
            // DBNull field converts to "", and int.Parse of that, or of a decimal such as "2.5",
            // throws FormatException. float.Parse uses the current culture's decimal separator.
            while (!loRs.EOF)
            {
                cName = loRs.Fields["dte"].Value.ToString();
                at_ap = loRs.Fields["ap"].Value.ToString();
                at_ao = loRs.Fields["ao"].Value.ToString();
                at_dis = loRs.Fields["adis"].Value.ToString();
                at_ser = loRs.Fields["aser"].Value.ToString();
                at_con = loRs.Fields["acon"].Value.ToString();
                at_pt_day = loRs.Fields["pt_days"].Value.ToString();
                at_los = loRs.Fields["alos"].Value.ToString();
                iAP += int.Parse(loRs.Fields["ap"].Value.ToString());
                iAO += int.Parse(loRs.Fields["ao"].Value.ToString());
                iADIS += int.Parse(loRs.Fields["adis"].Value.ToString());
                iASER += int.Parse(loRs.Fields["aser"].Value.ToString());
                iACON += int.Parse(loRs.Fields["acon"].Value.ToString());
                iPTDAY += int.Parse(loRs.Fields["pt_days"].Value.ToString());
                iALOS += float.Parse(loRs.Fields["alos"].Value.ToString());


                vals[0] = cName;
                vals[1] = at_ap;
                vals[2] = at_ao;
                vals[3] = at_dis;
                vals[4] = at_ser;
                vals[5] = at_con;
                vals[6] = at_pt_day;
                vals[7] = at_los;

                // Cells are joined with " \tab " and the line ends with " \par ", giving one RTF
                // paragraph per row.
                tmp = vals[0] + " \\tab " + vals[1] + " \\tab " + vals[2] + " \\tab " + vals[3] + " \\tab " + vals[4] + " \\tab "
                    + vals[5] + " \\tab " + vals[6] + " \\tab " + vals[7] + " \\par ";
                cNameV = tmp;
                sb.Append(cNameV);
                loRs.MoveNext();
            }

            // Two rows with ap 3 and 4 give a TOTAL ap cell of 7. alos values 2.5 and 3 give 5.5.
            fAP = iAP.ToString();
            fAO = iAO.ToString();
            fADIS = iADIS.ToString();
            fASER = iASER.ToString();
            fACON = iACON.ToString();
            fPTDAY = iPTDAY.ToString();
            fLOS = iALOS.ToString();

            // The word TOTAL sits in the date column, and the seven sums line up beneath the count
            // columns.
            tmp = "TOTAL \\tab " + fAP + " \\tab " + fAO + " \\tab " + fADIS + " \\tab " + fASER + " \\tab " + fACON + " \\tab " + fPTDAY + " \\tab " + fLOS + " \\par ";
            sb.Append(tmp);

            string sHistory = sb.ToString();
            return sHistory;
        }


        /// <summary>
        /// Groups meeting rows by facility name plus meeting-group title, which comes from meet_grp
        /// through mename. It emits one entry per group with present/total, each meeting's date and
        /// attendance code, and a percentage. With which 1 the entries form a four-column RTF table
        /// built by RTFTable. With which 2 they are tab-separated lines, and the first meeting's
        /// date and code get their own column. Returns an empty string when no rows match.
        /// </summary>
        private string MeetRptGrp(PublicVars loPubVar, string l_drname, string FacilityRights, string Options, int which)
        {
            ADODB.Recordset loRs = new ADODB.Recordset();
            StringBuilder sb = new StringBuilder();
            sb.EnsureCapacity(16000);

            // GetFilter's text is appended only when AppFilt is 1.
            string lfilter = GetFilter(loPubVar, "DRMEET");
            string filter = "", joinVar = "", queryFacAcess;
            string tmp, sDte;
            int countMeet, countPres;
            string[] vals;
            int i;

            //Update filter
            queryFacAcess = " and exists (select * from facaccess where (l_syslogin = " + loPubVar.l_syslogin
                + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + loPubVar.l_syslogin
                + ")) and (fac_cd = drmeet.fac_cd or drmeet.fac_cd = '')) ";

            // fac_cd.Trim() throws NullReferenceException if fac_cd is null. The filter is spliced
            // in directly after "on drname.dr_id = drmeet.dr_id", so it becomes part of that inner
            // join's ON clause and keeps rows for the selected facility or with an empty code.
            if (loPubVar.fac_cd.Trim().Length > 0)
            {
                filter = " AND (drmeet.fac_cd = '" + loPubVar.fac_cd.Replace("'", "''") + "' OR drmeet.fac_cd ='' )";
            }

            // DISTINCT collapses rows that have the same attn, title, facility and date, so such
            // duplicates count once. "meet_grp.link > 0" drops rows whose left join found no
            // group, because a null link fails the comparison.
            string querystring = "select distinct attn, meet_grp.txt as mtitle, isnull(facility.full_name,'') as facilityName, isnull(convert(char(10),dte,101),'') as dte from drname join drmeet on drname.dr_id = drmeet.dr_id "
                + filter
                + joinVar
                + "left outer join facility on drmeet.fac_cd = facility.fac_cd left outer join mename on mename.link = drmeet.l_mename left outer join meet_grp on mename.l_meet_grp = meet_grp.link left join mestatus m on attn = m.cd where drname.link = "
                + l_drname + " and meet_grp.link >0";
            if (loPubVar.AppFilt == 1)
            {
                querystring += lfilter;
            }
            // Sorting by facility name and title makes each group's rows adjacent, which the
            // grouping loop below needs. The order of dates within a group is not set by the
            // query.
            querystring = querystring + queryFacAcess + " order by facilityName, mtitle";

            loRs.Open(GenFunc.resolveTableNames(querystring, ref loPubVar), loPubVar.oConn,
                CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            if (loRs.EOF)
            {
                return "";
            }

            countMeet = 0;
            countPres = 0;

            // Only indices 0 to 3 are filled below, matching the four columns passed to RTFRow.
            vals = new string[12];
            for (i = 0; i < 12; i++) { vals[i] = ""; }

            if (which == 1)
            {
                sb.Append(RTFTable.RTFHeader(4));
            }
            string cName = "";
            string meetGroup = "";
            string attn = "";
            sDte = "";
            string fNameMt = "";
            bool first = true;

            // Each pass of the outer loop consumes one whole group. The key is "facility:title",
            // trimmed. The inner loop compares keys in upper case, so "Main:Board" and
            // "MAIN:board" merge when they are adjacent.
            while (!loRs.EOF)
            {
                cName = loRs.Fields["facilityName"].Value.ToString().Trim() + ":" + loRs.Fields["mtitle"].Value.ToString().Trim();
                if (loRs.Fields["facilityName"].Value.ToString().Trim() != "")
                {
                    fNameMt = cName;
                }
                else
                {
                    fNameMt = loRs.Fields["mtitle"].Value.ToString().Trim();
                }

                meetGroup = loRs.Fields["mtitle"].Value.ToString();
                attn = "";
                countMeet = 0;
                countPres = 0;
                // The inner loop always runs at least once, because the row that set cName matches
                // itself. That keeps countMeet at 1 or more.
                while (!loRs.EOF && cName.ToUpper().Equals((loRs.Fields["facilityName"].Value.ToString().Trim() + ":" + loRs.Fields["mtitle"].Value.ToString().Trim()).ToUpper()))
                {
                    countMeet++;

                    if (loRs.Fields["attn"].Value.ToString().ToUpper().Equals("P"))
                    {
                        countPres++;
                    }
                    // A separator is added before the second and later entries. Table mode uses
                    // "\par ". Tab mode uses "\par \tab \tab " to indent the continuation lines
                    // under the attendance column.
                    if (countMeet > 1)
                    {
                        if (which == 1)
                        {
                            attn = attn + "\\par ";
                        }
                        else
                        {
                            attn = attn + "\\par \\tab \\tab ";
                        }
                    }

                    // In mode 2, with meetings 01/02/2020 P, 02/03/2020 A and 03/04/2020 P, sDte
                    // becomes "01/02/2020 P". attn becomes "\par \tab \tab 02/03/2020 A\par \tab
                    // \tab 03/04/2020 P", and the ratio is 2/3.
                    if (which == 2 && countMeet == 1)
                    {
                        sDte = loRs.Fields["dte"].Value.ToString() + " " + loRs.Fields["attn"].Value.ToString().ToUpper();
                    }
                    else
                    {
                        attn = attn + loRs.Fields["dte"].Value.ToString() + " " + loRs.Fields["attn"].Value.ToString().ToUpper();
                    }
                    loRs.MoveNext();
                }
                // The first flag keeps RTFBetweenRows from being written before the first table
                // row.
                if (!first && which == 1)
                {
                    sb.Append(RTFTable.RTFBetweenRows(4));
                }
                else
                {
                    first = false;
                }

                // With a facility selected, the first cell shows only the title. Otherwise it
                // shows "facility:title", or the bare title when the facility name is empty.
                if (loPubVar.fac_cd.Trim().Length > 0)
                {
                    vals[0] = GenFunc.CleanUpText(meetGroup, loPubVar);
                }
                else
                {
                    vals[0] = GenFunc.CleanUpText(fNameMt, loPubVar);
                }

                vals[1] = countPres.ToString().Trim() + "/" + countMeet.ToString().Trim();
                vals[2] = attn;
                // Integer division truncates, so 2 present out of 3 gives 2*100/3 = 66, shown as
                // "66%".
                vals[3] = GenFunc.CleanUpText((countPres * 100 / countMeet).ToString().Trim() + "%", loPubVar);

                if (which == 1)
                {
                    sb.Append(RTFTable.RTFRow(4, vals));
                }
                else
                {
                    // The percentage is followed directly by the remaining meeting entries
                    // (vals[3] then vals[2]), so the extra dates continue on indented lines after
                    // it.
                    tmp = vals[0] + " \\tab " + vals[1] + " \\tab " + sDte + " \\tab " + vals[3] + vals[2] + " \\par ";
                    sb.Append(tmp);
                }
            }
            if (which == 1)
            {
                sb.Append(RTFTable.RTFFooter(4) + "}");
            }

            string sMeetHist = sb.ToString();
            return sMeetHist;
        }

        /// <summary>
        /// Same grouping and output as MeetRptGrp, except that the title comes from the mtitle
        /// column directly. There is no mename/meet_grp join and no requirement that a group
        /// exists.
        /// </summary>
        private string MeetRpt(PublicVars loPubVar, string l_drname, string FacilityRights, string Options, int which)
        {
            ADODB.Recordset loRs = new ADODB.Recordset();
            StringBuilder sb = new StringBuilder();
            sb.EnsureCapacity(16000);

            string lfilter = GetFilter(loPubVar, "DRMEET");
            string filter = "", joinVar = "", queryFacAcess;
            string tmp, sDte;
            int countMeet, countPres;
            string[] vals;
            int i;

            //Update filter
            queryFacAcess = " and exists (select * from facaccess where (l_syslogin = " + loPubVar.l_syslogin
                + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + loPubVar.l_syslogin
                + ")) and (fac_cd = drmeet.fac_cd or drmeet.fac_cd = '')) ";

            if (loPubVar.fac_cd.Trim().Length > 0)
            {
                filter = " AND (drmeet.fac_cd = '" + loPubVar.fac_cd.Replace("'", "''") + "' OR drmeet.fac_cd ='' )";
            }

            // mtitle and cd are unqualified here, so the database resolves them among the joined
            // tables.
            string querystring = "select distinct attn, mtitle, isnull(facility.full_name,'') as facilityName, isnull(convert(char(10),dte,101),'') as dte from drname join drmeet on drname.dr_id = drmeet.dr_id "
                + filter
                + joinVar
                + "left outer join facility on drmeet.fac_cd = facility.fac_cd left join mestatus m on attn = cd where drname.link = "
                + l_drname + " ";
            if (loPubVar.AppFilt == 1)
            {
                querystring += lfilter;
            }
            querystring = querystring + queryFacAcess + " order by facilityName, mtitle";

            loRs.Open(GenFunc.resolveTableNames(querystring, ref loPubVar), loPubVar.oConn,
                CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            if (loRs.EOF)
            {
                return "";
            }

            countMeet = 0;
            countPres = 0;

            vals = new string[12];
            for (i = 0; i < 12; i++) { vals[i] = ""; }

            if (which == 1)
            {
                sb.Append(RTFTable.RTFHeader(4));
            }
            string cName = "";
            string meetGroup = "";
            string attn = "";
            sDte = "";
            string fNameMt = "";
            bool first = true;

            while (!loRs.EOF)
            {
                cName = loRs.Fields["facilityName"].Value.ToString().Trim() + ":" + loRs.Fields["mtitle"].Value.ToString().Trim();
                if (loRs.Fields["facilityName"].Value.ToString().Trim() != "")
                {
                    fNameMt = cName;
                }
                else
                {
                    fNameMt = loRs.Fields["mtitle"].Value.ToString().Trim();
                }

                meetGroup = loRs.Fields["mtitle"].Value.ToString();
                attn = "";
                countMeet = 0;
                countPres = 0;
                // Rows stay in one group while their case-insensitive "facility:title" key is
                // unchanged, as in MeetRptGrp.
                while (!loRs.EOF && cName.ToUpper().Equals((loRs.Fields["facilityName"].Value.ToString().Trim() + ":" + loRs.Fields["mtitle"].Value.ToString().Trim()).ToUpper()))
                {
                    countMeet++;

                    if (loRs.Fields["attn"].Value.ToString().ToUpper().Equals("P"))
                    {
                        countPres++;
                    }
                    if (countMeet > 1)
                    {
                        if (which == 1)
                        {
                            attn = attn + "\\par ";
                        }
                        else
                        {
                            attn = attn + "\\par \\tab \\tab ";
                        }
                    }

                    if (which == 2 && countMeet == 1)
                    {
                        sDte = loRs.Fields["dte"].Value.ToString() + " " + loRs.Fields["attn"].Value.ToString().ToUpper();
                    }
                    else
                    {
                        attn = attn + loRs.Fields["dte"].Value.ToString() + " " + loRs.Fields["attn"].Value.ToString().ToUpper();
                    }
                    loRs.MoveNext();
                }
                if (!first && which == 1)
                {
                    sb.Append(RTFTable.RTFBetweenRows(4));
                }
                else
                {
                    first = false;
                }

                if (loPubVar.fac_cd.Trim().Length > 0)
                {
                    vals[0] = GenFunc.CleanUpText(meetGroup, loPubVar);
                }
                else
                {
                    vals[0] = GenFunc.CleanUpText(fNameMt, loPubVar);
                }

                vals[1] = countPres.ToString().Trim() + "/" + countMeet.ToString().Trim();
                vals[2] = attn;
                // countMeet is at least 1 here, because the inner loop consumed the row that
                // started the group.
                vals[3] = GenFunc.CleanUpText((countPres * 100 / countMeet).ToString().Trim() + "%", loPubVar);

                if (which == 1)
                {
                    sb.Append(RTFTable.RTFRow(4, vals));
                }
                else
                {
                    tmp = vals[0] + " \\tab " + vals[1] + " \\tab " + sDte + " \\tab " + vals[3] + vals[2] + " \\par ";
                    sb.Append(tmp);
                }
            }
            if (which == 1)
            {
                sb.Append(RTFTable.RTFFooter(4) + "}");
            }

            string sMeetHist = sb.ToString();
            return sMeetHist;
        }


        /// <summary>
        /// Loads the grant rows for one pvlege link, then the template attached to its pvfile. It
        /// returns the template body with each #name# token replaced by mergePrivData's value.
        /// Returns an empty string when there are no grant rows, a bold notice when no template is
        /// linked, and the error text when loading the template reports one.
        /// </summary>
        private String PRIVRTF(PublicVars loPubVar, String l_pvlege, String FacilityRights, String Options)
        {
            ADODB.Recordset loRs = new ADODB.Recordset();
            String query = "";

            String filter = "";
            // The filter is computed once, on the first call with AppFilt 1, and kept in filter4.
            // Later calls reuse filter4 even if AppFilt has changed, and a call with AppFilt not 1
            // uses whatever filter4 currently holds.
            if (loPubVar.AppFilt == 1 && !gotfilter4)
            {
                filter = GetFilter(loPubVar, "PVFILE,PVLEGE");
                filter4 = filter;
                gotfilter4 = true;

            }
            else
            {
                filter = filter4;
            }
            String joinVar = "";

            // Unlike the meeting reports, this exists clause requires an exact facility match, so
            // grant rows with an empty pvfile.fac_cd are excluded.
            String queryFacAcess = " and exists (select * from facaccess where (l_syslogin = " + loPubVar.l_syslogin
                + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + loPubVar.l_syslogin +
                ")) and fac_cd = pvfile.fac_cd) ";

            String whereVar = "";
            if (loPubVar.fac_cd.Trim().Length > 0)
            {
                // whereVar is spliced in right after "on pvitem.l_pvfile = pvfile.link", so it
                // extends that inner join's ON clause.
                whereVar = " AND pvfile.fac_cd = '" + loPubVar.fac_cd.Replace("'", "''") + "' ";
            }
            //Added the fields for requirement, grant, monitoring, countv, and completed coulmns.
            query = "select completed, countv, mon_lne, isnull(reason.txt,'') as mon_txt, gra_lne, req_lne, pvgrant.note from pvgrant join pvitem on pvgrant.l_pvitem = pvitem.link join pvfile on pvitem.l_pvfile = pvfile.link"
                + whereVar + joinVar
                + " left outer join reason on mon_lne = reason.cd  join pvlege on pvlege.link = l_pvlege where l_pvlege = "
                + l_pvlege + " "
                + filter
                + queryFacAcess
                + " order by countv";

            // A static cursor is needed because mergePrivData calls MoveFirst and Find from the
            // first row, which a forward-only cursor cannot do. Ordering by countv lets a forward
            // search from the current row reach higher sequence numbers.
            loRs.CursorType = CursorTypeEnum.adOpenStatic;
            loRs.Open(GenFunc.resolveTableNames(query, ref loPubVar), loPubVar.oConn,
                CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
            if (!loRs.EOF)
            {

                String tmp = "";

                //Get Template
                tmp = "";
                // Only the first row of this lookup is read.
                tmp = "select PVFILE.l_template from PVFILE join PVLEGE on PVFILE.link = PVLEGE.l_PVFILE where PVLEGE.link = " + l_pvlege;
                ADODB.Recordset r = new ADODB.Recordset();
                r.Open(GenFunc.resolveTableNames(tmp, ref loPubVar), loPubVar.oConn,
                    CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                Int32 l_rtfdoc = 0;
                // Int32.Parse throws FormatException if l_template holds non-numeric text.
                if (!r.Fields["l_template"].Value.ToString().Trim().Equals(""))
                    l_rtfdoc = Int32.Parse(r.Fields["l_template"].Value.ToString());
                else
                {
                    StringBuilder stb = new StringBuilder();
                    stb.Append("{ \\b No template associated }");
                    r.Close();
                    return stb.ToString();
                }
                r.Close();

                // Any text containing "Error: -- " is handed back unchanged instead of a filled
                // document.
                string text = GenFunc.GetRTFfromDB(loPubVar.oCmd2, l_rtfdoc, "templates");
                if (text.IndexOf("Error: -- ") > -1)
                { return text; }
                // Tokens are replaced only in DocBody2, and only that text is returned.
                RTFDoc loRTFDoc = new RTFDoc(text);
                String docBody = loRTFDoc.DocBody2;

                //Fill the document
                int strPos = 0;
                StringBuilder sb = new StringBuilder();
                // Text up to a # is copied, and the text up to the next # is treated as a variable
                // name. For example, "Dear #G1#," becomes "Dear " + value + ",". A # with no
                // partner is dropped and the text after it is copied unchanged, so "50# off"
                // yields "50 off".
                while ((strPos = docBody.IndexOf("#")) > -1)
                {
                    sb.Append(docBody.Substring(0, strPos));
                    docBody = docBody.Substring(strPos + 1);
                    if ((strPos = docBody.IndexOf("#")) > -1)
                    {
                        String nextVar = docBody.Substring(0, strPos);
                        docBody = docBody.Substring(strPos + 1);
                        try
                        {
                            // Null-reference and COM errors become inline bold messages, so one
                            // bad token does not stop the document. Other exceptions propagate to
                            // the caller.
                            sb.Append(GenFunc.CleanUpText(mergePrivData(nextVar, loPubVar, loRs, l_pvlege), loPubVar));
                        }
                        catch (System.NullReferenceException)
                        {
                            sb.Append("{ \\b Null in Var:" + nextVar + " }");
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            sb.Append("{ \\b Error in Var:" + nextVar + " - " + ce.Message.ToString() + " }");
                        }
                    }
                }
                sb.Append(docBody);
                return sb.ToString();
            }
            else
                return "";
        }

        /// <summary>
        /// Splits a token into an optional colon suffix, its digits and its other characters. The
        /// digits select the grant row with that countv, and a letter G, R, M, N or C picks a
        /// column from that row. Other letters, or tokens with no digits, go to GetPrivVars. A
        /// colon suffix is finally applied through ChkOptions.
        /// </summary>
        private String mergePrivData(String cVar, PublicVars loPubVar, ADODB.Recordset oRS, String l_pvlege)
        {
            //Variables 
            String mergestr = "",
            merge_char = "",
            merge_num = "",
            colonStr = "";
            int strPos = 0;

            // Look for additional processing
            if ((strPos = cVar.IndexOf(":")) > -1)
            {
                // "G2:bold" gives colonStr "bold: " and cVar "G2". Only the first colon splits the
                // token.
                colonStr = cVar.Substring(strPos + 1) + ": ";
                cVar = cVar.Substring(0, strPos);
            }
           
            // Digits are collected from anywhere in the token and all other characters are kept in
            // order. "G12" gives 12 and G, and "A1B2" gives 12 and AB. A space also stays in
            // merge_char, so " G1" does not match G.
            for (int i = 0; i < cVar.Length; i++)
            {
                if (Char.IsDigit(cVar[i]))
                    merge_num += cVar[i];
                else
                    merge_char += cVar[i];
            }
            // need to set the record counter
            if (oRS.EOF)
                oRS.MoveFirst();
            // countV is the sequence number of the row the cursor is on now. int.Parse throws if
            // the field is null.
            int countV = int.Parse(oRS.Fields["countv"].Value.ToString());
            int cVvar = 0;
            try
            {
                // With no digits, the FormatException is swallowed and cVvar stays 0. Digits
                // beyond int range raise OverflowException, which is not caught.
                cVvar = int.Parse(merge_num);
            }
            catch (System.FormatException)
            {
                // no #sequence#, so do nothing
            }
            // A higher target searches forward from the current row, a lower one from the first
            // row, and an equal one leaves the cursor where it is. On row 2, "G5" searches forward
            // and "G1" restarts from the top. If no row matches, the cursor ends at EOF and the
            // result stays empty.
            if (merge_num.Length > 0)
            {
                if (cVvar > countV)
                    oRS.Find("countv = " + merge_num, 0, SearchDirectionEnum.adSearchForward, BookmarkEnum.adBookmarkCurrent);
                else if (cVvar < countV)
                    oRS.Find("countv = " + merge_num, 0, SearchDirectionEnum.adSearchForward, BookmarkEnum.adBookmarkFirst);

                if (!oRS.EOF)
                {
                    // Letters are compared case-insensitively, and the whole non-digit part must
                    // equal the letter.
                    if (merge_char.ToUpper().Equals("G".ToUpper()))
                        mergestr = oRS.Fields["gra_lne"].Value.ToString().Trim();
                    else if (merge_char.ToUpper().Equals("R".ToUpper()))
                        mergestr = oRS.Fields["req_lne"].Value.ToString().Trim();
                    else if (merge_char.ToUpper().Equals("M".ToUpper()))
                        mergestr = oRS.Fields["mon_txt"].Value.ToString().Trim();
                    else if (merge_char.ToUpper().Equals("N".ToUpper()))
                    {
                        String n = "";
                        // The "Note:  " prefix is added only for a non-blank note. The text passes
                        // through CleanUpText here and again in PRIVRTF.
                        if ((n = oRS.Fields["note"].Value.ToString()).Trim().Length > 0)
                            mergestr = GenFunc.CleanUpText("Note:  " + n, loPubVar);
                        else
                            mergestr = "";
                    }
                    else if(merge_char.ToUpper().Equals("C".ToUpper()))
                        mergestr = oRS.Fields["completed"].Value.ToString().Trim();
                    else
                        mergestr = GetPrivVars(cVar.Trim(), loPubVar, l_pvlege, colonStr);
                }
            }
            else
            {
                // Tokens without digits never move the cursor or read grant columns.
                mergestr = GetPrivVars(cVar.Trim(), loPubVar, l_pvlege, colonStr);
            }
           
            // The colon suffix from the token, such as "bold: ", is passed to ChkOptions together
            // with the merged value and "RS_LET".
            if (colonStr.Length > 0)
            {
                mergestr = GenFunc.ChkOptions(mergestr, colonStr, loPubVar, "RS_LET");
            }

            return mergestr;
        }
    }
    #endregion
}
