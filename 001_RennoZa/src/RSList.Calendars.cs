/*
 * Builds a month-by-month calendar report as RTF text from a T-SQL query run through ADO. RunCal
 * parses the header template to get the date range, title and a type code. It assembles the SELECT
 * from a fixed base query plus joins and conditions from getRsRealFilter, getMoreJoin and
 * GetVarFilters. It then walks the recordset, filling a 37-cell day grid. When the month changes,
 * or for grouped types the doctor or ER code changes, fillCalendarToRTF renders the grid through
 * the cell template and initialCalendar resets it. A PublicVars instance carries the connection,
 * the recordset and the CalendarVars query fragments shared by these steps.
 */
namespace RennoZa
{
    using System;
    using ADODB;

    public partial class RSList
    {
        /// <summary>
        /// Returns the whole RTF document, or a string starting with "Error:" when the variables,
        /// the query or the data fail, so callers must test that prefix. cHeader must hold a
        /// parameter section ending in "~EOP~", and the rest must contain "#DAYLIST", which splits
        /// the page header from the month sub-header template. cBuffer is the per-month grid
        /// template, repeated once per month or group, and cFooter is appended last.
        /// </summary>
        private string RunCal(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, 
            int nReport, string cHeader, string cBuffer, string cFooter, string OtherData, int l_vstatus)
        {
            string cSelect = "";
            ADODB.Connection loConn = new ADODB.ConnectionClass();
            ADODB.Command loCmd = new ADODB.CommandClass();
            // debug2 gathers progress markers (p1, p3, p4, p7) that are echoed in the error
            // strings to show how far the run got.
            this.debug2 = this.debug2 + ",p1";
            PublicVars loPubVar = new PublicVars();
            loPubVar.virtualPath = this.virtualPath;
            loPubVar.l_syslogin = GenFunc.QueryOtherData(OtherData, "l_syslogin");
            string cFacName = GenFunc.QueryOtherData(OtherData, "fac_cd");
            loPubVar.fac_cd = cFacName;
            loPubVar.setConnect(cServer, cDatabase);
            // CalendarVars slots: 0 is the FROM clause, 1 the base WHERE, 2 the extra joins
            // appended by getRsRealFilter, 3 the name of the date column, and 4 the variable
            // filters. Slot 2 must start as a string because getRsRealFilter concatenates onto it.
            loPubVar.CalendarVars[0] = " ";
            loPubVar.CalendarVars[1] = " ";
            loPubVar.CalendarVars[2] = " ";
            loPubVar.CalendarVars[3] = " ";
            loPubVar.CalendarVars[4] = " ";
            string cFrom = "";
            string cVarlist = "";
            string cWhere = "";
            string cOrder = "";
            string cSubHeader = "";
            int nSection = 0;
            // The part before "~EOP~" is a '#'-separated list. With "S#E#T#X#2#", the steps below
            // give start S, end E, title T, skip X and type "2". A missing "~EOP~" or too few '#'
            // makes Substring throw.
            cSubHeader = cHeader.Substring(0, cHeader.IndexOf("~EOP~"));
            cHeader = cHeader.Substring(cHeader.IndexOf("~EOP~") + 5);
            string cStartDate = cSubHeader.Substring(0, cSubHeader.IndexOf("#"));
            cSubHeader = cSubHeader.Substring(cSubHeader.IndexOf("#") + 1);
            string cEndDate = cSubHeader.Substring(0, cSubHeader.IndexOf("#"));
            cSubHeader = cSubHeader.Substring(cSubHeader.IndexOf("#") + 1);
            string cTitle = cSubHeader.Substring(0, cSubHeader.IndexOf("#"));
            cSubHeader = cSubHeader.Substring(cSubHeader.IndexOf("#") + 1);
            cSubHeader = cSubHeader.Substring(cSubHeader.IndexOf("#") + 1);
            string lcType = cSubHeader.Substring(0, cSubHeader.IndexOf("#"));
            string cSub = "";
            string cTemp = "";
            cHeader = this.GetTitle(cHeader, cTitle);
            string lcOrder = "Dr_id";
            // cSub keeps the "#DAYLIST" marker itself, so getSubHeader reads it as the first token
            // and turns it into a space. Without the marker, IndexOf returns -1 and Substring
            // throws.
            cSub = cHeader.Substring(cHeader.IndexOf("#DAYLIST"));
            cHeader = cHeader.Substring(0, cHeader.IndexOf("#DAYLIST"));
            // Text before "~EOV~" is the report variable list. It is split off only when the
            // marker is past position 0; otherwise cVariables stays empty and the header is left
            // whole.
            nSection = cHeader.IndexOf("~EOV~");
            string cVariables = "";
            if (nSection >= 1)
            {
                cVariables = cHeader.Substring(0, nSection);
                cHeader = cHeader.Substring(nSection + 5);
            }
            // Lists the tables already in the FROM clause. initArray fills all 20 slots with " ",
            // which getRsRealFilter treats as a free slot when it records a newly joined table.
            string[] aReportDBF = new string[20];
            this.initArray(aReportDBF);
            // The type code picks the sort order, and the loop depends on it because it only
            // notices a new group or month when adjacent rows differ. Types 1 and 3 sort by date,
            // types 2 and 4 by doctor and then date, and type 5 by ER code and then date. Type 5
            // also switches the grouping column lcOrder to ER_CD.
            if (lcType.ToUpper().Equals("1".ToUpper()))
            {
                cOrder = "DRMEET.DTE";
            }
            if (lcType.ToUpper().Equals("2".ToUpper()))
            {
                cOrder = "DRMEET.DR_ID, DRMEET.DTE";
            }
            if (lcType.ToUpper().Equals("3".ToUpper()))
            {
                cOrder = "ERSCHED.DTE";
            }
            if (lcType.ToUpper().Equals("4".ToUpper()))
            {
                cOrder = "ERSCHED.DR_ID, ERSCHED.DTE";
            }
            if (lcType.ToUpper().Equals("5".ToUpper()))
            {
                lcOrder = "ER_CD";
                cOrder = "ERSCHED.ER_CD, ERSCHED.DTE";
            }
            // MENAME reports read DRMEET joined to MENAME and filter on the meeting date. Any
            // other report type reads ERSCHED with its ER_TAB and DRNAME rows and filters on the
            // schedule date.
            if (ReportType.ToUpper().Equals("MENAME".ToUpper()))
            {
                aReportDBF[0] = "DRMEET";
                aReportDBF[1] = "MENAME";
                loPubVar.cMaster = "DRMEET";
                cFrom = " DRMEET as Drmeet join MENAME AS Mename on Mename.link = Drmeet.l_mename ";
                // A positive nReport limits the rows to one record by its LINK. Zero or below
                // keeps every record in the date range.
                if (nReport >= 1)
                {
                    cWhere = cWhere + " Mename.LINK = " + nReport + " and Mename.LINK = Drmeet.l_mename ";
                }
                if (!cWhere.ToUpper().Equals("".ToUpper()))
                {
                    cWhere = cWhere + " and ";
                }
                // Single quotes in the dates are doubled so the values stay inside the SQL string
                // literals.
                cWhere = cWhere + " Mename.ME_DATE BETWEEN '" + cStartDate.Replace("'", "''") + "' and '" + cEndDate.Replace("'", "''") + "'";
                // Both queries return the date as DTE, formatted mm/dd/yyyy by convert style 101.
                // CalendarVars[3] names this column so the loop can parse it back into a DateTime.
                cVarlist = cVarlist + "  Drmeet.dr_id, dr_name, isnull(convert(varchar(28), drmeet.dte,101), '') as dte, ";
                cVarlist = cVarlist + " mename.link, isnull(convert(varchar(28),mename.me_date,101), '') as me_date ";
                loPubVar.CalendarVars[3] = "DTE";
            }
            else
            {
                loPubVar.cMaster = "ERSCHED";
                aReportDBF[0] = "ERSCHED";
                aReportDBF[1] = "ER_TAB";
                aReportDBF[2] = "DRNAME";
                if (nReport >= 1)
                {
                    cWhere = cWhere + " ER_TAB.LINK = " + nReport + " and ER_TAB.CD = ERSCHED.ER_CD ";
                }
                if (!cWhere.ToUpper().Equals("".ToUpper()))
                {
                    cWhere = cWhere + " and ";
                }
                cFrom = " ERSCHED AS Ersched join ER_TAB AS Er_TAB on Ersched.er_cd = Er_TAB.cd";

                cFrom = cFrom + " join DRname as drname on drname.dr_id = ERsched.dr_id ";

                cWhere = cWhere + " Ersched.dte BETWEEN '" + cStartDate.Replace("'", "''") + "' and '" + cEndDate.Replace("'", "''") + "'";
                cVarlist = " rtrim( ltrim(dr_lname))+' '+rtrim(dr_iname)+' '+rtrim( dr_fname) as dr_name, ";
                cVarlist = cVarlist + " Ersched.DR_ID, isnull(convert(varchar(28),ersched.dte,101), '') AS DTE, ";
                cVarlist = cVarlist + " Ersched.ER_CD, Ersched.STTUS, Ersched.START_TM, Ersched.END_TM, Ersched.FAC_CD,";
                cVarlist = cVarlist + " Er_tab.cd, Er_tab.txt  ";
                loPubVar.CalendarVars[3] = "DTE";
            }
            loPubVar.CalendarVars[0] = cFrom;
            loPubVar.CalendarVars[1] = cWhere;
            try
            {
                // An ArgumentOutOfRangeException here, such as one from string slicing inside
                // getRepVars, becomes an error string rather than an exception for the caller.
                cTemp = GenFunc.getRepVars(cVariables, loPubVar, "", "", OtherData, ReportType);
            }
            catch (System.ArgumentOutOfRangeException)
            {
                return "Error: Unable to get report variable.";
            }
            if (cTemp.Length > 0 && cTemp.Substring(0, 6) == "Error:")
            {
                this.debug2 = this.debug2 + ",p3";
                loPubVar.close();
                loPubVar = null;
                return "Error: Unable to locate the variable.  " + this.debug2;
            }
            string cOrders = "";
            string cTable = " ";
            // Extra columns come from the loaded variables. A leading comma is added only when the
            // list is non-empty, so the SELECT list stays well-formed.
            cOrders = this.getColsFrmloPubVarVarlist(loPubVar, aReportDBF);
            if (!cOrders.ToUpper().Equals("".ToUpper()))
            {
                cOrders = ", " + cOrders;
            }
            loPubVar.CalendarVars[4] = this.GetVarFilters(cVariables, loPubVar);
            // The saved filter nFilter becomes a condition string. cTable starts as " ", which
            // getRsRealFilter reads as "no condition yet", and any tables the filter needs are
            // joined through CalendarVars[2].
            if (nFilter != 0)
            {
                cTable = this.getRsRealFilter(nFilter, cTable, aReportDBF, loPubVar);
            }
            // A blank result, or one starting with "Error", adds nothing to WHERE, so the report
            // runs without that saved filter.
            if (!cTable.Trim().Equals(""))
            {
                if (!cTable.Substring(0, 5).ToUpper().Equals("Error".ToUpper()))
                {
                    if (!cWhere.ToUpper().Equals("".ToUpper()))
                    {
                        cWhere = cWhere + " and " + cTable;
                    }
                    else
                    {
                        cWhere = cWhere + cTable;
                    }
                }
            }
            if (!loPubVar.CalendarVars[4].ToUpper().Equals("".ToUpper()))
            {
                if (!cWhere.ToUpper().Equals("".ToUpper()))
                {
                    cWhere = cWhere + " and " + loPubVar.CalendarVars[4];
                }
                else
                {
                    cWhere = cWhere + loPubVar.CalendarVars[4];
                }
            }
            // Final shape: SELECT base columns plus extra columns FROM base tables plus filter
            // joins WHERE base, saved-filter and variable conditions ORDER BY the type's sort
            // order.
            cVarlist = "SELECT " + cVarlist + cOrders + " FROM " + cFrom + loPubVar.CalendarVars[2] + " WHERE " + cWhere + " ORDER BY " + cOrder;
            cSelect = cVarlist;
            this.debug2 = this.debug2 + ",p4";
            try
            {
                // The recordset is forward-only and read-only, with 100 rows cached per fetch. If
                // opening fails, the message is returned together with the SQL text.
                loPubVar.oRS.CacheSize = 100;
                loPubVar.oRS.Open(cSelect, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            }
            catch (System.Exception x2)
            {
                loPubVar.close();
                return "Error: " + x2.Message + " Debug: " + this.debug2 + " select: " + cSelect;
            }
            loCmd = null;
            loConn = null;
            // Day grid of 37 cells, enough for six leading blanks before the first of the month
            // plus 31 days. Each cell holds [0] the tag "DDn", [1] the day number or " ", and [2]
            // the accumulated entry text.
            string[][] aBufferCalendar = new string[37][];
            for (int index1 = 0; index1 < 37; ++index1)
                aBufferCalendar[index1] = new string[3];
            string cBigStringCal = "";
            bool lFirstRepeat = false;
            // EOF and BOF both true means the query returned no rows.
            if (loPubVar.oRS.EOF && loPubVar.oRS.BOF)
            {
                loPubVar.close();
                return "Error: Unable to get report data. Check for valid filter or variables. " + this.debug2;
            }
            lFirstRepeat = true;
            int nCounter = 1;
            string lcCalDateName = loPubVar.CalendarVars[3];
            string cOtherVars;
            // Start value for the previous placed date. Its string form differs from the first
            // row's date unless that row falls on the same day, so the first row is normally
            // placed.
            string cNextMon = "01/01/1990";
            System.DateTime lclsNextMon = new System.DateTime();
            System.DateTime lclsRsMon = new System.DateTime();
            loPubVar.oRS.MoveFirst();
            lclsRsMon = System.DateTime.Parse(loPubVar.oRS.Fields[lcCalDateName].Value.ToString());
            int nDay = 0;
            int nDOW = 0;
            int curYear = lclsRsMon.Year;
            int nCurMon = lclsRsMon.Month;
            nDay = lclsRsMon.Day;
            int nextMon = lclsRsMon.Month;
            int nFirstDOW = 0;
            int nLastDOM = 0;
            cSubHeader = this.getSubHeader(cSub, nCurMon, curYear);
            // Grouped types (2, 4, 5) show the group's name above each month: the ER_TAB text for
            // type 5 and the doctor name otherwise.
            if (!lcType.ToUpper().Equals("1".ToUpper()) && !lcType.ToUpper().Equals("3".ToUpper()))
            {
                if (lcType.ToUpper().Equals("5".ToUpper()))
                {
                    cSubHeader = "\\par " + loPubVar.oRS.Fields["txt"].Value.ToString() + "\\par" + cSubHeader;
                }
                else
                {
                    cSubHeader = "\\par " + loPubVar.oRS.Fields["dr_name"].Value.ToString() + "\\par" + cSubHeader;
                }
            }
            // nFirstDOW and nLastDOM are passed by value and stay 0 here. initialCalendar computes
            // its own values from the month and year.
            this.initialCalendar(aBufferCalendar, nFirstDOW, nLastDOM, nDay, nDOW, nCurMon, curYear);
            lclsNextMon = System.DateTime.Parse(cNextMon);
            String lcNextMon = lclsNextMon.ToString();
            String lcRsMon = lclsRsMon.ToString();
            // curDoc is the group key of the current row and curCalDoc the key of the grid being
            // filled. lcDr_id remembers the doctor of the last row placed.
            String curDoc = loPubVar.oRS.Fields[lcOrder].Value.ToString();
            String lcDr_id = loPubVar.oRS.Fields["Dr_id"].Value.ToString();
            String curCalDoc = loPubVar.oRS.Fields[lcOrder].Value.ToString();
            while (!loPubVar.oRS.EOF && !loPubVar.oRS.BOF)
            {
                // For grouped types, a change of group key or of month ends the current grid.
                // Month is compared only by number, against nextMon.
                if (lcType.ToUpper().Equals("2".ToUpper()) || lcType.ToUpper().Equals("4".ToUpper()) || lcType.ToUpper().Equals("5".ToUpper()))
                {
                    if (!curDoc.ToUpper().Equals(curCalDoc.ToUpper()) || nCurMon != nextMon)
                    {
                        curCalDoc = curDoc;
                        nextMon = nCurMon;
                        // Resetting lcNextMon makes the first row of a new group be placed even
                        // when it has the same date as the last row of the previous group.
                        lcNextMon = "01/01/1900";
                        // The finished grid is rendered with its own sub-header before the grid is
                        // cleared. The new sub-header reads the current row, which already belongs
                        // to the new group.
                        cVariables = this.fillCalendarToRTF(cBuffer, aBufferCalendar);
                        cBigStringCal = cBigStringCal + cSubHeader + cVariables;
                        this.initialCalendar(aBufferCalendar, nFirstDOW, nLastDOM, nDay, nDOW, nCurMon, curYear);
                        cSubHeader = this.getSubHeader(cSub, nCurMon, curYear);
                        if (lcType.ToUpper().Equals("5".ToUpper()))
                        {
                            cSubHeader = "\\par " + loPubVar.oRS.Fields["txt"].Value.ToString() + "\\par" + cSubHeader;
                        }
                        else
                        {
                            cSubHeader = "\\par " + loPubVar.oRS.Fields["dr_name"].Value.ToString() + "\\par" + cSubHeader;
                        }
                    }
                    // Only the first row for each distinct date, compared as DateTime strings, is
                    // placed here. Later rows on the same date fall through to the doctor-change
                    // check below.
                    if (!lcNextMon.Equals(lcRsMon))
                    {
                        cOtherVars = this.getOtherVarsData(loPubVar, nCounter);
                        this.fillaBufferCalendar(aBufferCalendar, nDay, nDOW, cOtherVars);
                        lcDr_id = loPubVar.oRS.Fields["Dr_id"].Value.ToString();
                        lcNextMon = lcRsMon;
                    }
                }
                // Ungrouped types 1 and 3 start a new grid only when the month number changes.
                if (lcType.ToUpper().Equals("1".ToUpper()) || lcType.ToUpper().Equals("3".ToUpper()))
                {
                    if (nCurMon != nextMon)
                    {
                        nextMon = nCurMon;
                        cVariables = this.fillCalendarToRTF(cBuffer, aBufferCalendar);
                        cBigStringCal = cBigStringCal + cSubHeader + cVariables;
                        this.initialCalendar(aBufferCalendar, nFirstDOW, nLastDOM, nDay, nDOW, nCurMon, curYear);

                        cSubHeader = this.getSubHeader(cSub, nCurMon, curYear);
                    }
                    if (!lcNextMon.Equals(lcRsMon))
                    {
                        cOtherVars = this.getOtherVarsData(loPubVar, nCounter);
                        // Type 3 entries are prefixed with start_tm in parentheses. The "5" test
                        // cannot match inside this branch.
                        if (lcType.ToUpper().Equals("3".ToUpper()) || lcType.ToUpper().Equals("5".ToUpper()))
                        {
                            cOtherVars = "(" + loPubVar.oRS.Fields["start_tm"].Value.ToString() +  ")" + cOtherVars;
                        }
                        this.fillaBufferCalendar(aBufferCalendar, nDay, nDOW, cOtherVars);
                        lcDr_id = loPubVar.oRS.Fields["Dr_id"].Value.ToString();
                        lcNextMon = lcRsMon;
                    }
                }
                // Handles rows on an already placed date whose doctor differs from the last placed
                // row. Types 3 and 5 add them to that day with the start time. For types 1, 2 and
                // 4 the text is built but not placed.
                if (!lcDr_id.ToUpper().Equals(loPubVar.oRS.Fields["Dr_id"].Value.ToString().ToUpper()))
                {
                    lcDr_id = loPubVar.oRS.Fields["Dr_id"].Value.ToString();
                    cOtherVars = this.getOtherVarsData(loPubVar, nCounter);
                    if (lcType.ToUpper().Equals("3".ToUpper()) || lcType.ToUpper().Equals("5".ToUpper()))
                    {
                        cOtherVars = "(" + loPubVar.oRS.Fields["start_tm"].Value.ToString() + ")" + cOtherVars;
                        this.fillaBufferCalendar(aBufferCalendar, nDay, nDOW, cOtherVars);
                    }
                }
                // The cursor advances before the date parts and group key are refreshed for the
                // next pass. Breaking on EOF avoids reading fields past the last row.
                loPubVar.oRS.MoveNext();
                if (loPubVar.oRS.EOF)
                    break;
                lclsRsMon = System.DateTime.Parse(loPubVar.oRS.Fields[lcCalDateName].Value.ToString());
                lcRsMon = lclsRsMon.ToString();
                nCurMon = lclsRsMon.Month;
                nDay = lclsRsMon.Day;
                nDOW = (int)lclsRsMon.DayOfWeek;
                curYear = lclsRsMon.Year;
                curDoc = loPubVar.oRS.Fields[lcOrder].Value.ToString();
                ++nCounter;
            }
            // The last grid is never flushed inside the loop, so it is rendered here. The page
            // header goes in front and the footer after it.
            cVariables = this.fillCalendarToRTF(cBuffer, aBufferCalendar);
            cBigStringCal = cBigStringCal + cSubHeader + cVariables;
            cBigStringCal = cHeader + cBigStringCal;
            cBigStringCal = cBigStringCal + cFooter;
            loPubVar.close();
            return cBigStringCal;
        }

        /// <summary>
        /// Turns '#name:condition#' tokens in the variable list into one SQL condition. Each name
        /// is matched case-insensitively against varList[i][0], the condition is prefixed with
        /// varList[i][1] and a dot, and matches are joined with " And ". Example: "#age:age &gt;
        /// 5#" with a varList entry ("AGE", "P") gives "P.age &gt; 5". Tokens without ':' or with
        /// unknown names are skipped, and an exception returns an "Error:" string.
        /// </summary>
        private string GetVarFilters(string cVarlist, PublicVars loPubVar)
        {
            string cCalVars = "";
            string cTempVar = "";
            string varlists = "";
            try
            {
                while (cVarlist.IndexOf("#") > -1)
                {
                    // Each pass drops text up to the next '#' and then reads up to the following
                    // '#' as one token. The '#' characters therefore pair up, and text between
                    // pairs is ignored.
                    cVarlist = cVarlist.Substring(cVarlist.IndexOf("#") + 1);
                    if (cVarlist.IndexOf("#") > -1)
                    {
                        cTempVar = cVarlist.Substring(0, cVarlist.IndexOf("#"));
                        cVarlist = cVarlist.Substring(cVarlist.IndexOf("#") + 1);
                        cTempVar = cTempVar.Trim();
                        if (cTempVar.IndexOf(":") > -1)
                        {
                            varlists = cTempVar.Substring(cTempVar.IndexOf(":") + 1); // Filter
                            cTempVar = cTempVar.Substring(0, cTempVar.IndexOf(":")); // varName
                            for (int index = 0; index < loPubVar.varList.Length; ++index)
                            {
                                if (cTempVar.ToUpper().Equals(loPubVar.varList[index][0].ToString().ToUpper()))
                                {
                                    varlists = varlists.Trim();
                                    varlists = loPubVar.varList[index][1].ToString() + "." + varlists + "";
                                    if (!cCalVars.ToUpper().Equals("".ToUpper()))
                                    {
                                        cCalVars = cCalVars + " And " + varlists;
                                    }
                                    else
                                    {
                                        cCalVars = cCalVars + varlists;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                return varlists = "Error: " + x.Message + " GetVarFiters() ";
            }
            return cCalVars;
        }

        /// <summary>
        /// Builds the condition for saved filter nFilter from its rs_filt rows in Ord order, joined
        /// to their rs_field definitions. It returns the growing string that began as
        /// cRsRealFilter, or an "Error:" string. Tables the conditions need that are not yet in
        /// aReportDBF get joins from getMoreJoin, and those joins are appended to CalendarVars[2].
        /// </summary>
        private string getRsRealFilter(int nFilter, string cRsRealFilter, string [] aReportDBF, PublicVars loPubVar)
        {
            bool lFound;
            string temp;
            string tempOperator;
            tempOperator = "";
            lFound = false;
            string cWhere = " ";
            try
            {
                ADODB.Recordset loRs = new ADODB.RecordsetClass();
                loRs.CacheSize = 100;
                loRs.Open("Select rs_filt.*, rs_field.f_name, rs_field.rec_type, rs_field.hard_filt, rs_field.dbf_name as fdbfName from rs_filt join rs_field on rs_filt.l_rs_field = rs_field.link where rs_filt.l_rs_real=" + nFilter + " Order by Ord", loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (!loRs.EOF && !loRs.BOF)
                {
                    loRs.MoveFirst();
                    while (!loRs.EOF)
                    {
                        // The starting " " marks an empty filter, so the first row gets no leading
                        // Operator. Each later row is preceded by its own Operator, for example
                        // "and" or "or".
                        if (!cRsRealFilter.Equals(" "))
                        {
                            tempOperator = loRs.Fields["Operator"].Value.ToString().Trim();
                            cRsRealFilter += tempOperator + " ";
                        }
                        // A non-empty c_action supplies the condition text directly. Otherwise
                        // RSFilt.MakeFilter builds it from the field, operator and value columns.
                        if (loRs.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            tempOperator = loRs.Fields["c_action"].Value.ToString().Trim();
                        else
                            tempOperator = RSFilt.MakeFilter(loRs.Fields["Full_Name"].Value.ToString().Trim(), loRs.Fields["f_name"].Value.ToString(), loRs.Fields["rec_type"].Value.ToString(), loRs.Fields["operator2"].Value.ToString().Trim(), loRs.Fields["Filt_Value"].Value.ToString().Trim(), loRs.Fields["Filt_Value2"].Value.ToString().Trim(), bool.Parse(loRs.Fields["Hard_Filt"].Value.ToString()), loRs.Fields["fdbfName"].Value.ToString().Trim(), loRs.Fields["descript"].Value.ToString().Trim(), loPubVar);
                        cRsRealFilter += tempOperator + " ";

                        // Each table is joined once. After joining, it is written into the first "
                        // " slot of aReportDBF so later rows on the same table skip the join.
                        lFound = isJoinAlready(aReportDBF, loRs.Fields["dbf_name"].Value.ToString().Trim());
                        if (!lFound)
                        {
                            cWhere += getMoreJoin(loRs.Fields["dbf_name"].Value.ToString().Trim(), loPubVar) + " ";
                            for (int index = 0; index < aReportDBF.Length; ++index)
                            {
                                if (aReportDBF[index].ToUpper().Equals(" ".ToUpper()))
                                {
                                    aReportDBF[index] = loRs.Fields["dbf_name"].Value.ToString().Trim();
                                    break;
                                }
                            }
                        }
                        loRs.MoveNext();
                    }
                }
                loRs.Close();
            }
            catch (Exception x)
            {
                return temp = "Error: " + x.Message + " GetRsRealFilter() ";
            }
            // Despite its name, the local cWhere holds join clauses. They reach CalendarVars[2]
            // only when every row succeeded, because the exception path returns before this line.
            loPubVar.CalendarVars[2] = loPubVar.CalendarVars[2] + cWhere;
            return cRsRealFilter;
        }

        /// <summary>
        /// Returns the JOIN clauses that link the master table to cTable, taken from rs_sprel rows
        /// with an empty route in ord order. A row with dbf_name M, to_dbf X, sub_dbf Y, link_from
        /// A and link_to B gives " Join Y as X on M.A = X.B ". No matching rows gives "", and an
        /// exception returns the joins built so far.
        /// </summary>
        private string getMoreJoin(string cTable, PublicVars loPubVar) 
        {
            string relate = "";
            string temp = "";
            string cDbfName = "";
            string toDbf = "";
            String subDbf = "";
            string linkTo = "";
            String linkFrom = "";
            String masterDbf = loPubVar.cMaster;
            try
            {
                ADODB.Recordset recordset = new ADODB.RecordsetClass();
                recordset.CacheSize = 100;
                // Quotes in both names are doubled and null is treated as "", so the values stay
                // inside the SQL literals.
                String cSelect = "Select * from rs_sprel where dbf_name= '" + (masterDbf ?? "").Replace("'", "''") + "' and ";
                cSelect = cSelect + " to_dbf = '" + (cTable ?? "").Replace("'", "''") + "' and len(route) = 0 order by ord ";
                recordset.Open(cSelect, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (!recordset.EOF && !recordset.BOF)
                {
                    recordset.MoveFirst();
                    while (!recordset.EOF)
                    {
                        cDbfName = recordset.Fields["dbf_name"].Value.ToString().Trim();
                        toDbf = recordset.Fields["to_dbf"].Value.ToString().Trim();
                        subDbf = recordset.Fields["sub_dbf"].Value.ToString().Trim();
                        linkTo = recordset.Fields["link_to"].Value.ToString().Trim();
                        linkFrom = recordset.Fields["link_from"].Value.ToString().Trim();
                        relate = relate + " Join " + subDbf + " as " + toDbf + " on ";
                        relate = relate + cDbfName + "." + linkFrom + " = " + toDbf + "." + linkTo + " ";
                        recordset.MoveNext();
                    }
                }
            }
            catch (Exception exception)
            {
                temp = "Error: " + exception.Message + " getMoreJoin() ";
            }
            return relate;
        }

        /// <summary>
        /// " " is the free-slot marker that getRsRealFilter searches for, so every slot must start
        /// as " ".
        /// </summary>
        private void initArray(string[] aStr)
        {
            for (int index = 0; index < aStr.Length; ++index)
                aStr[index] = " ";
        }

        /// <summary>
        /// Returns the last day number of the month by stepping forward one day at a time from nDay
        /// until the month changes. Example: nDay 20 in a 30-day month counts 21 through 30 and
        /// stops when the date reaches the 1st of the next month, returning 30.
        /// </summary>
        private int LastDofMonth(System.DateTime lclsDate2, int thisMonth, int nDay)
        {
            int nowMon = thisMonth;
            int i1 = nDay;
            string lclsTemp = " ";
            while (thisMonth <= nowMon)
            {
                lclsDate2 = lclsDate2.AddDays(1.0);
                lclsTemp = lclsDate2.ToString();
                nowMon = lclsDate2.Month;
                if (nowMon != thisMonth)
                    break;
                ++i1;
            }
            return i1;
        }

        /// <summary>
        /// Builds a month sub-header from a '#'-token template. Text before the first '#' is kept,
        /// each token before CAL_DATE becomes a single space, and CAL_DATE becomes the month name
        /// and year from getDateDesc, followed by the rest of the template. Example:
        /// "#DAYLIST#CAL_DATE# \par" with month 3 gives a space, then "March " and the year, then "
        /// \par". The template must contain a '#', or the first Substring throws outside the try.
        /// </summary>
        private string getSubHeader(string SubHeader, int nNextMon, int nYear)
        {
            string temp1 = "";
            string temp2 = "";
            temp2 = SubHeader.Substring(0, SubHeader.IndexOf("#"));
            try
            {
                while (SubHeader.IndexOf("#") > -1)
                {
                    SubHeader = SubHeader.Substring(SubHeader.IndexOf("#") + 1);
                    if (SubHeader.IndexOf("#") > -1)
                    {
                        temp1 = SubHeader.Substring(0, SubHeader.IndexOf("#"));
                        SubHeader = SubHeader.Substring(SubHeader.IndexOf("#") + 1);
                        temp1 = temp1.Trim();
                        if (temp1.ToUpper().Equals("CAL_DATE".ToUpper()))
                        {
                            temp2 += getDateDesc(nNextMon, nYear);
                            break;
                        }
                        temp2 = temp2 + " ";
                    }
                }
                if (SubHeader.Length > 0)
                {
                    temp2 += SubHeader;
                }
            }
            catch (Exception x)
            {
                temp2 = "Error: " + x.Message;
            }
            return temp2;
        }

        /// <summary>
        /// Replaces "#TITLE" and the one character after it, for example a closing '#', with the
        /// report title. Nothing happens when the marker is absent or at position 0.
        /// </summary>
        private string GetTitle(string cHeader, string cRptTitle)
        {
            int index = 0;
            index =cHeader.IndexOf("#TITLE");
            if (index >= 1)
            {
                string cLeft = cHeader.Substring(0, index);
                string cRight = cHeader.Substring(index + 7);
                cHeader = cLeft + cRptTitle + cRight;
            }
            return cHeader;
        }

        /// <summary>
        /// Maps month numbers 1 to 12 to English names followed by the year. Any other number gives
        /// "".
        /// </summary>
        private string getDateDesc(int nNextMon, int nYear)
        {
            string cStr = "";
            string cMon = System.Convert.ToString(nNextMon);
            string cYear = System.Convert.ToString(nYear);
            if (cMon.ToUpper().Equals("1".ToUpper()))
            {
                cStr += "January " + cYear;
            }
            if (cMon.ToUpper().Equals("2".ToUpper()))
            {
                cStr += "February " + cYear;
            }
            if (cMon.ToUpper().Equals("3".ToUpper()))
            {
                cStr += "March " + cYear;
            }
            if (cMon.ToUpper().Equals("4".ToUpper()))
            {
                cStr += "April " + cYear;
            }
            if (cMon.ToUpper().Equals("5".ToUpper()))
            {
                cStr += "May " + cYear;
            }
            if (cMon.ToUpper().Equals("6".ToUpper()))
            {
                cStr += "June " + cYear;
            }
            if (cMon.ToUpper().Equals("7".ToUpper()))
            {
                cStr += "July " + cYear;
            }
            if (cMon.ToUpper().Equals("8".ToUpper()))
            {
                cStr += "August " + cYear;
            }
            if (cMon.ToUpper().Equals("9".ToUpper()))
            {
                cStr += "September " + cYear;
            }
            if (cMon.ToUpper().Equals("10".ToUpper()))
            {
                cStr += "October " + cYear;
            }
            if (cMon.ToUpper().Equals("11".ToUpper()))
            {
                cStr += "November " + cYear;
            }
            if (cMon.ToUpper().Equals("12".ToUpper()))
            {
                cStr += "December " + cYear;
            }
            return cStr;
        }

        /// <summary>
        /// Renders the grid through the template cLetter. While "#DD" remains, the text before the
        /// next '#' is kept and the token between that '#' and the following one is replaced by
        /// getDataforCell's output. Example: "A#DD1#B#DD2#C" becomes "A", cell DD1, "B", cell DD2,
        /// "C". Text after the last token is appended unchanged.
        /// </summary>
        private string fillCalendarToRTF(string cLetter, string[][] aBufferCalendar)
        {
            string cGoThru = "";
            string tempLeft = "";
            string ctemp = " ";
            string bigString = "";
            int i = 1;
            this.debug2 = this.debug2 + ", p7";
            try
            {
                while (cLetter.IndexOf("#DD") > -1)
                {
                    tempLeft = cLetter.Substring(0, cLetter.IndexOf("#"));
                    cLetter = cLetter.Substring(cLetter.IndexOf("#") + 1);
                    if (cLetter.IndexOf("#") > -1)
                    {
                        cGoThru = cLetter.Substring(0, cLetter.IndexOf("#"));
                        cLetter = cLetter.Substring(cLetter.IndexOf("#") + 1);
                        ctemp = this.getDataforCell(aBufferCalendar, cGoThru);
                        ctemp = tempLeft + ctemp + "";
                        bigString += ctemp;
                    }
                    ++i;
                }
                if (cLetter.Length > 0)
                {
                    bigString += cLetter;
                }
            }
            catch (System.NullReferenceException)
            {
                return "Error: Unable to generate the calendar. " + this.debug2 + " i = " + i;
            }
            return bigString;
        }

        /// <summary>
        /// Finds the cell whose tag matches lcVar, ignoring case. It returns the day number, an RTF
        /// "\par" and that day's entries. A blank day, or a tag with no match, yields "".
        /// </summary>
        private string getDataforCell(string[][] aBufferCalendar, string lcVar)
        {
            bool lFound = false;
            string lcResult = "";
            int i = 0;
            int endLoop = aBufferCalendar.Length;
            while (!lFound && i < endLoop)
            {
                if (aBufferCalendar[i][0].ToUpper().Equals(lcVar.ToUpper()))
                {
                    if (!aBufferCalendar[i][1].ToUpper().Equals(" ".ToUpper()))
                    {
                        lcResult += aBufferCalendar[i][1] + "\\par ";
                        lcResult += aBufferCalendar[i][2];
                    }
                    lFound = true;
                }
                ++i;
            }
            return lcResult;
        }

        /// <summary>
        /// Resets all 37 cells for the month: tags DD1 to DD37, blank entries, and day numbers
        /// starting at the index of the month's first weekday (0 for Sunday). Example: a 31-day
        /// month starting on a Wednesday leaves cells 0 to 2 blank, numbers cells 3 to 33 from 1 to
        /// 31, and leaves cells 34 to 36 blank. The last day comes from LastDofMonth, counted from
        /// nDay.
        /// </summary>
        private void initialCalendar(string[][] aBufferCalendar, int nFirstDow, int nLastDofM, int nDay,
            int nDow, int nCurMon, int nYear)
        {
            int i;
            int nextDay;
            int count;
            int count2;
            String cFirstMonDay = "DD";
            count = 1;
            count2 = 1;
            string nextMonth = "";
            nextDay = 1;
            nextMonth = System.Convert.ToString(nCurMon) + "/01/" + System.Convert.ToString(nYear);
            DateTime lclsDate = new DateTime();
            lclsDate = System.DateTime.Parse(nextMonth);
            nFirstDow = (int)lclsDate.DayOfWeek;
            string cDay = System.Convert.ToString(nDay);
            nextMonth = System.Convert.ToString(nCurMon) + "/" + cDay + "/" + System.Convert.ToString(nYear);
            lclsDate = new DateTime();
            lclsDate = System.DateTime.Parse(nextMonth);
            nLastDofM = LastDofMonth(lclsDate, nCurMon, nDay);
            for (i = 0; i < aBufferCalendar.Length; ++i)
            {
                aBufferCalendar[i][0] = (cFirstMonDay + count2 + " ").Trim();
                if (i >= nFirstDow)
                {
                    if (count <= nLastDofM)
                    {
                        aBufferCalendar[i][1] = System.Convert.ToString(count);
                        ++count;
                    }
                    else
                        aBufferCalendar[i][1] = " ";
                }
                else
                    aBufferCalendar[i][1] = " ";
                aBufferCalendar[i][2] = " ";
                ++count2;
            }
        }

        /// <summary>
        /// Appends cOtherVars to the first cell whose day number equals nDay. The loop has no upper
        /// bound, so the day must already be in the grid built for this month.
        /// </summary>
        private void fillaBufferCalendar(string[][] aBufferCalendar, int nDay, int nDow, string cOtherVars)
        {
            int i = 0;
            string cDay = System.Convert.ToString(nDay);
            bool lFound = false;
            while (!lFound)
            {
                if (aBufferCalendar[i][1].ToUpper().Equals(cDay.ToUpper()))
                {
                    aBufferCalendar[i][2] = aBufferCalendar[i][2] + cOtherVars;
                    lFound = true;
                    break;
                }
                ++i;
            }
        }

        /// <summary>
        /// Concatenates the value of every column in the current row whose name starts with "zzz",
        /// ignoring case. Each value is preceded by an RTF "\par", in field order. A row with no
        /// such columns gives "".
        /// </summary>
        private string getOtherVarsData(PublicVars loPubVar, int j)
        {
            string varName = "";
            string varValue = "";
            string replaceString = "";
            int varType;
            int forEnd = loPubVar.oRS.Fields.Count;
            for (int oneField = 0; oneField < forEnd; ++oneField)
            {
                varName = loPubVar.oRS.Fields[oneField].Name;
                varValue = loPubVar.oRS.Fields[oneField].Value.ToString();
                varType = (int)loPubVar.oRS.Fields[oneField].Type;
                if (varName.Length >= 3 && varName.Substring(0, 3).ToUpper().Equals("zzz".ToUpper()))
                    replaceString += "\\par " + varValue;
            }
            return replaceString;
        }
    }
}
