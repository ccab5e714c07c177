/*
 * Builds the text for one peer-review variable in a report by parsing its option string, composing
 * a SQL query over admit, dr_chk, dr_chk_items, chklist and chklist_items for the current admit
 * row, and flattening the returned rows into delimited text. ProcessPeerVariable parses the
 * options in a fixed order: Y first, then the quoted X value, then the LTM and ~ values while the
 * query is built and read. Each parsed value narrows the query or shapes the output. It reads the
 * open connection, the current admit recordset, the filter list and the output control characters
 * from the shared PublicVars. EmbedPicture returns a constant RTF picture fragment.
 */
using System;
using System.Text;
using ADODB;

namespace RennoZa
{
    public partial class GenFunc
    {
        #region "Process Question values"
        /// <summary>
        /// Returns the formatted text for one variable, an empty string when the query finds no
        /// rows, or an "Error in Var:" message naming loPubVar.varList[lnVar][0] when the X value
        /// has no closing quote or any step of the query and read throws. An "EXPORTS" report type
        /// skips option parsing and the filters, and it returns raw text without the cleanup pass.
        /// </summary>
        static String ProcessPeerVariable(PublicVars loPubVar, int lnVar, String lcVar, String lcOptions, String OtherData, String ReportType, String FacilityRights)
        {

            StringBuilder loSb = new StringBuilder();
            String lcReturn = "";
            String lcO2 = "";
            int j = 0;

            String lcF = "", lcO = "";

            String lcWhereFac = "";
            #region "Setup facility restriction "
            // FacilityRights is placed inside the IN list as given, so a non-empty value must
            // already be a quoted, comma-separated list. A 'Y' in levelaccss at index 37 also
            // admits checklists whose fac_cd is blank.
            if (FacilityRights.Length > 0)
            {
                if (loPubVar.levelaccss.Substring(37, 1).CompareTo("Y") == 0)
                {
                    lcWhereFac = " (dr_chk.fac_cd in (" + FacilityRights + ") or len(dr_chk.fac_cd) = 0) and ";
                }
                else
                {
                    lcWhereFac = " (dr_chk.fac_cd in (" + FacilityRights + ") and len(dr_chk.fac_cd) > 0) and ";
                }
            }
            else
            {
                // With no rights, the list becomes the single literal '', so only the 'Y' branch
                // can match rows, and those are the ones with a blank fac_cd.
                if (loPubVar.levelaccss.Substring(37, 1).CompareTo("Y") == 0)
                {
                    lcWhereFac = " (dr_chk.fac_cd in ('" + FacilityRights + "') or len(dr_chk.fac_cd) = 0) and ";
                }
                else
                {
                    lcWhereFac = " (dr_chk.fac_cd in ('" + FacilityRights + "') and len(dr_chk.fac_cd) > 0) and ";

                }
            }
            #endregion "Setup facility restriction "

            String lcCd = "";
            String lcColname = "";
            String lcFilters = "";
            String lcSelectExtras = "";
            String lcItemOrder = "";
            String lcWhere = "";
            String lcJoin = "";
            String lcAppFilter = "";
            String lcMonthType = "";

            // The builder accumulates every row's output before the final line feeds and cleanup.
            loSb.EnsureCapacity(8000);
            #region "Extract Variable Option Parameters"

            String lcOption1 = "";
            String lcOptionRight = "";

            int lnPosA = -1;
            int lnPosB = -1;

            // Every option is located by a leading ':' marker, so a leading colon is added when it
            // is missing. For example, "LTM3:Y2:'ABC'" becomes ":LTM3:Y2:'ABC'".
            lcOptions = lcOptions.Trim();
            if (lcOptions.Length > 0 && !lcOptions.Substring(0, 1).Equals(":"))
            { //If no other variables then don't add a ":"
                lcOptions = ":" + lcOptions;
            }

            //Get A: value BEFORE  values
            int lnPosIndex = -1;

            //Get Y: value FIRST
            if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
            {
                // The ":Y" search is case-sensitive, unlike the ":A" search. In ":LTM3:Y2:'ABC'"
                // the marker is at 5 and the next ':' is at 8, so lcO becomes "2" and the options
                // shrink to ":LTM3:'ABC'". The item-order value is cut out so later searches do
                // not see it.
                lnPosA = lcOptions.IndexOf(":Y"); //get  Y position in string
                if (lnPosA > -1)
                {//If it is greater than -1 Pull out the x position string
                    lcOption1 = lcOptions.Substring(0, lnPosA);
                    lnPosB = lcOptions.IndexOf(":", lnPosA + 1); //get  next : position in string
                    if (lnPosB == -1)
                    {
                        lcO = lcOptions.Substring(lnPosA + 2); //Pull X out with what is left
                    }
                    else
                    {
                        lcO = lcOptions.Substring(lnPosA + 2, lnPosB - (lnPosA + 2)); //Pull Y out with what is left
                        lcOptionRight = lcOptions.Substring(lnPosB);
                    }
                    lcOptions = lcOption1.Trim() + lcOptionRight.Trim();
                    if (lcOptions.Equals(":"))
                    {
                        lcOptions = "";
                    }
                }
                else
                { //If -1 then attackment not set
                    // With no Y value, an A value supplies extra WHERE text, taken from after ":A"
                    // up to the next colon. It is used only when a later colon exists. The A text
                    // stays in lcOptions.
                    lnPosIndex = lcOptions.ToUpper().IndexOf(":A");
                    if (lnPosIndex > -1 && lcOptions.Length > lnPosIndex + 3)
                    {
                        lcO2 = lcOptions.Substring(lnPosIndex + 2);
                        lnPosIndex = lcO2.IndexOf(":");
                        if (lnPosIndex > 0)
                        {
                            lcWhere = " " + lcO2.Substring(0, lnPosIndex);
                        }
                    }
                    else
                    {
                        // With neither Y nor a usable A value, the query is limited to item_order
                        // 1.
                        lcO = "1"; //Best guess is they only want the most current
                    }
                    if (lcOptions.Equals(":"))
                    {
                        lcOptions = "";
                    }
                }
            }

            //Get X: values SECOND
            if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
            {
                // The quoted X value names a checklist code. In ":LTM3:'ABC'" the opening quote is
                // at 6 and the closing quote at 10, so lcF is "ABC" and lcOptions becomes ":LTM3".
                lnPosA = lcOptions.IndexOf(":'"); //get first quotes position in string
                if (lnPosA > -1)
                {//If it is greater than -1 Pull out the x position string
                    lcOption1 = lcOptions.Substring(0, lnPosA);
                    lnPosB = lcOptions.IndexOf("'", lnPosA + 2); //get  second quotes position in string
                    if (lnPosB == -1) { return "Error in Var:" + loPubVar.varList[lnVar][0] + " no closing quote"; }
                    lcF = lcOptions.Substring(lnPosA + 2, lnPosB - (lnPosA + 2)); //Pull x ersion # out with what is left
                    lcOptionRight = lcOptions.Substring(lnPosB + 1);
                    lcOptions = lcOption1.Trim() + lcOptionRight.Trim();

                    //see if new attackment is set
                    lnPosIndex = lcOptions.ToUpper().IndexOf(":A");
                    // An A value found after the X value is removed replaces any WHERE text set in
                    // the Y step.
                    if (lnPosIndex > -1 && lcOptions.Length > lnPosIndex + 3)
                    {
                        lcO2 = lcOptions.Substring(lnPosIndex + 2);
                        lnPosIndex = lcO2.IndexOf(":");
                        if (lnPosIndex > 0)
                        {
                            lcWhere = " " + lcO2.Substring(0, lnPosIndex);
                        }
                    }
                    //Once x and y have been extracted
                    if (lcOptions.Equals(":"))
                    {
                        lcOptions = "";
                    }
                }
            }
            #endregion
            bool lbJoinLine = false;
            bool lbEmbedPictures = false;
            #region "Build Generic Section"

            #region "Build SQL Join"

            // Left joins keep the admit row even when it has no checklist. Each row of the result
            // is one checklist item response.
            lcJoin = ""; //Genericed out
            lcJoin = lcJoin + " left join dr_chk on dr_chk.l_admit = admit.link ";
            lcJoin = lcJoin + " left join dr_chk_items on dr_chk.link = dr_chk_items.l_dr_chk ";
            lcJoin = lcJoin + " left join chklist on dr_chk.l_chklist = chklist.link ";
            lcJoin = lcJoin + " left join chklist_items on dr_chk_items.l_chklist_items = chklist_items.link";
            #endregion 
            #region "Setup Cd"
            // Only PR_LINE sets the label column and the extra response columns. It also switches
            // output to the joined-line, per-response layout used in the loop below.
            if (lcVar.Trim().ToUpper().Equals("PR_LINE".ToUpper()))
            {
                lcCd = "isnull(chklist_items.label,'')";
                #region "Check Pictures and Line"
                lcSelectExtras = ", isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate," +
                                "dr_chk_items.bool_response myBool, dr_chk_items.code_response as myComment, " +
                                "dr_chk_items.note_response as myNote, dr_chk_items.number_response as myNum ";
                
                lbJoinLine = true;
                lbEmbedPictures = true;

                #endregion //Check Pictures and Line
            }
            #endregion //"Setup Cd"
                       
            if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
            {
                  #region "Define where statement"
                // Each filter fragment ends in " and " because the fragments are concatenated
                // directly ahead of the final admit.link condition.
                if (lcF.Trim().Length > 0)
                {
                    lcFilters = "rtrim(chklist.cd) = '" + lcF.Trim() + "' and ";
                }
                if (lcO.Trim().Length > 0)
                {
                    int lnItemOrder;
                    // A numeric item order is compared unquoted. Any other text is quoted, with
                    // embedded single quotes doubled.
                    if (int.TryParse(lcO.Trim(), out lnItemOrder))
                    {
                        lcItemOrder = "chklist_items.item_order = " + lcO.Trim() + " and ";
                    }
                    else
                    {
                        lcItemOrder = "chklist_items.item_order = '" + lcO.Trim().Replace("'", "''") + "' and ";
                    }
                }

                // When application filtering is on, each filter entry whose name is in the list
                // adds its expression (element 2) in parentheses, joined by " and ". The listed
                // marker words are then stripped from the combined text.
                if (loPubVar.AppFilt == 1)
                {
                    for (j = 0; j < loPubVar.FilterVars.Length; j++)
                    {
                        if (loPubVar.FilterVars[j][0] != null)
                        {
                            if (loPubVar.FilterVars[j][0].ToString().ToUpper().Equals("DR_ITEMS_CHKLIST") ||
                                loPubVar.FilterVars[j][0].ToString().ToUpper().Equals("WORKFLOW") ||
                                loPubVar.FilterVars[j][0].ToString().ToUpper().Equals("CHAIRPORTAL") ||
                                loPubVar.FilterVars[j][0].ToString().ToUpper().Equals("DR_CHK") ||
                                loPubVar.FilterVars[j][0].ToString().ToUpper().Equals("DR_ADDR_CHKLIST") ||
                                loPubVar.FilterVars[j][0].ToString().ToUpper().Equals("PEER_REVIEW"))
                            {
                                //Combine app filtr statement with clicking other filters
                                lcAppFilter = lcAppFilter + (lcAppFilter.Length > 0 ? " and " : "") + " (" + loPubVar.FilterVars[j][2] + ") ";
                                #region "Bad filter list"
                                lcAppFilter = lcAppFilter.Replace("DR_ITEMS_CHKLIST", "");
                                lcAppFilter = lcAppFilter.Replace("WORKFLOW", "");
                                lcAppFilter = lcAppFilter.Replace("CHAIRPORTAL", "");
                                lcAppFilter = lcAppFilter.Replace("DR_ADDR_CHKLIST", "");
                                lcAppFilter = lcAppFilter.Replace("PEER_REVIEW", "");
                                #endregion  
                            }
                        }
                    }
                }
                #endregion 
                #region "Create SQL selects"
                //Setup basic SQL first many have additional where in grouping sections (1) write 
                lcColname = "select isnull(dr_chk.link, '') as dr_chklink, isnull(chklist.txt,'') as checklistname, isnull((select full_name from facility where facility.fac_cd = dr_chk.fac_cd), '') FacilityName, "
                           + lcCd + " col1 " + lcSelectExtras + " from admit " + lcJoin + " where " + lcFilters + lcWhereFac + lcItemOrder;

                // lcWhere comes from the A option and is inserted verbatim as a further condition.
                if (lcWhere.Length > 0)
                {
                    lcColname = lcColname + lcWhere + " and ";
                }
                String tableKey = "";
                // A "~" option selects the sch_type value, read up to the next colon. It defaults
                // to "PR" and has quotes doubled before it is embedded. For example, ":~QA:LTM2"
                // gives "QA".
                if (lcOptions.IndexOf(":~") > -1)
                {
                    tableKey = lcOptions.Substring(lcOptions.IndexOf(":~") + 2);
                    if (tableKey.IndexOf(":") > -1) tableKey = tableKey.Substring(0, tableKey.IndexOf(":")); 
                }
                if (tableKey == "") tableKey = "PR";
                tableKey = tableKey.Replace("'", "''");
                if (lcAppFilter.Length > 0)
                {
                    // The admit link comes from the current row of the shared admit recordset, so
                    // that recordset must be positioned on the admit being printed. The ORDER BY
                    // groups rows by checklist and then item order, which the card-break logic
                    // relies on.
                    lcColname = lcColname + "admit.link=" + ((ADODB._Recordset)loPubVar.oRS).Fields["LINK"].Value.ToString().Trim() + " and " + lcAppFilter + " and sch_type = '" + tableKey + "' order by dr_chklink, checklistname, chklist_items.item_order";
                }
                else
                {
                    lcColname = lcColname + "admit.link=" + ((ADODB._Recordset)loPubVar.oRS).Fields["LINK"].Value.ToString().Trim() + "  and sch_type = '" + tableKey + "' order by dr_chklink, checklistname, chklist_items.item_order";
                }
                #endregion "Create SQL selects"
            }
            else
            {
                //Setup basic SQL first many have additional where in grouping sections (1) write 
                lcColname = "select isnull(dr_chk.link, '') as dr_chklink, isnull(chklist.txt,'') as checklistname, isnull((select full_name from facility where facility.fac_cd = dr_chk.fac_cd), '') FacilityName, " 
                            + lcCd + " col1 " + lcSelectExtras + " from admit " + lcJoin + " where " + lcMonthType + lcWhereFac;


                if (lcWhere.Length > 0)
                {
                    lcColname = lcColname + lcWhere + " and ";
                }
                // The export query applies only the facility restriction, any A value (which is
                // empty here because parsing is skipped for exports) and the admit link.
                lcColname = lcColname + " admit.link=" + ((ADODB._Recordset)loPubVar.oRS).Fields["LINK"].Value.ToString().Trim() + " order by dr_chklink, checklistname, chklist_items.item_order";
            }
            #endregion //"Build Generic Section" 
            #region "Get Text from SQL"

            try
            {
                Recordset loRS = new ADODB.Recordset();
                loRS.CacheSize = 100;
                // A static, read-only cursor is used so that RecordCount is populated and the rows
                // can be walked forward once.
                loRS.Open(lcColname, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockReadOnly, 0);
                if (loRS.EOF || loRS.BOF)
                {
                    loRS.Close();
                    loRS = null;
                    return "";
                }
                //Get Info From SQL
                #region "Get additional parameters"
                //Check for LTM option
                String lcNumPull = "";
                int lnLnOption = 0;

                // "LTMn" fixes the output to n row slots. "LTM0" is treated as 1, and a
                // non-numeric count makes int.Parse throw, which ends in the error message. With
                // ":LTM3" the count is 3.
                if (lcOptions.ToUpper().IndexOf("LTM") > -1)
                {
                    lcNumPull = lcOptions.Substring(lcOptions.ToUpper().IndexOf("LTM") + 3);
                    if (lcNumPull.IndexOf(":") > -1) lcNumPull = lcNumPull.Substring(0, lcNumPull.IndexOf(":"));
                    if (lcNumPull.Equals("0"))
                    {
                        lcNumPull = "1";
                    }
                    lnLnOption = int.Parse(lcNumPull); //Lines to Pull if pulling more than one row
                }
                int lnXposCnt = 0;
                int lnXposMax = 0;
                #endregion //"GetrAdditional parameters" 

                lnXposMax = loRS.RecordCount; //Get max rows
                loRS.MoveFirst();
                bool lbKeepPulling = true; //keep this "true" if recordset already has x rows pulled but need more, makes recordset deal with blank posts easier
                int lnPrevLink = 0; //Get last link pulled to check xpos sibling for new card
                while (!loRS.EOF && lbKeepPulling)
                { //allow downpull to temporarily turn off
                    // A change of dr_chklink starts a new card, marked with a carriage return
                    // unless lines are joined. lnPrevLink starts at 0, so the first row also
                    // counts as a new card whenever its link is non-zero.
                    if (lnPrevLink != int.Parse(loRS.Fields["dr_chklink"].Value.ToString()))
                    {//New Card
                        lnPrevLink = int.Parse(loRS.Fields["dr_chklink"].Value.ToString());
                        if (!lbJoinLine)
                        {
                            loSb.Append(loPubVar.chr13.ToString()); //New Card - New Line
                        }
                    }
                    // Every row after the first starts on a new line in non-export output, unless
                    // lines are joined.
                    if (lnXposCnt > 0)
                    {
                        //Create Return Carrage (Genericed)
                        if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                        {
                            if (!lbJoinLine)
                            { //this will need a better solution to embedding line breaks on cells
                                loSb.Append(loPubVar.chr13.ToString()); //Mulitple Xpos - New Line
                            }
                        }
                    }
                    // With an LTM count and export target type "2", successive rows are separated
                    // by a quote-comma-quote so that each row lands in its own spreadsheet cell.
                    if (lnXposCnt > 0 && lnLnOption > 0 && loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                    {
                        loSb.Append('"' + "," + '"'); //Embed excel commas on mulitple lines
                    }
                    lnXposCnt++;
                    #region "Add Facility"
                    // The facility name is prefixed only in global print mode, only when the
                    // options contain no "F:" marker, and only when the name is non-blank.
                    if (loPubVar.PrintFacInGlobalMode && lcOptions.ToUpper().IndexOf("F:") == -1)
                    {
                        if (loRS.Fields["FacilityName"].Value.ToString().Trim().Length > 0)
                        { //If name; away we go
                            loSb.Append(loRS.Fields["FacilityName"].Value.ToString().Trim() + ": ");
                        }
                    }
                    #endregion
                    #region "Check if Picture or Line group"
                    // For PR_LINE, rows with a blank label are skipped. Otherwise the date, "Yes"
                    // for a true boolean, the note and the code response are each written with a
                    // trailing tab. The number is then written rounded, and only when its rounded
                    // value is above zero.
                    if (lbEmbedPictures)
                    {
                        if (!loRS.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            if (loRS.Fields["myDate"].Value.ToString().Trim().Length > 0)
                            {
                                loSb.Append(loRS.Fields["myDate"].Value.ToString() + loPubVar.chr9.ToString());
                            }

                            if (loRS.Fields["myBool"].Value.ToString().Trim().Length > 0 && bool.Parse(loRS.Fields["myBool"].Value.ToString()))
                            {
                                loSb.Append("Yes" + loPubVar.chr9.ToString());
                            }

                            if (loRS.Fields["myNote"].Value.ToString().Trim().Length > 0)
                            {
                                loSb.Append(loRS.Fields["myNote"].Value.ToString() + loPubVar.chr9.ToString());
                            }

                            if (loRS.Fields["myComment"].Value.ToString().Trim().Length > 0)
                            {
                                loSb.Append(loRS.Fields["myComment"].Value.ToString() + loPubVar.chr9.ToString());
                            }

                            if (loRS.Fields["myNum"].Value.ToString().Trim().Length > 0 && Math.Round(double.Parse(loRS.Fields["myNum"].Value.ToString())) > 0)
                            {
                                loSb.Append(Math.Round(double.Parse(loRS.Fields["myNum"].Value.ToString())));
                            }
                        }
                    }
                    else
                    {
                        #region "Process Check Options"


                        // All other variables pass the column text through ChkOptions, which
                        // applies the remaining options to it.
                        loSb.Append(ChkOptions(loRS.Fields["col1"].Value.ToString().Trim(), lcOptions, loPubVar, ReportType));
                        #endregion //"Process Check Options"
                    }
                    #endregion //"Check if Picture or Line group"
                    loRS.MoveNext();
                    // The loop stops once the LTM count of rows has been written. In non-export
                    // output, the following row's column text, if any, is appended before a
                    // closing carriage return.
                    if (lnLnOption > 0 && lnLnOption <= lnXposCnt)
                    { //break out of while loop all pulled if option is set and lnOption has be reached
                        lbKeepPulling = false;
                        if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                        {
                            //items selected out of order or more were pulled that xpos size in layout
                            if (!loRS.EOF) loSb.Append(loRS.Fields["col1"].Value.ToString().Trim());
                            loSb.Append(loPubVar.chr13.ToString()); //carry to next line
                        }
                    }
                } //end loRs.eof and lbkeepPulling checking revese brace does not have code on same line

                // When rows run out before the LTM count is reached, the missing slots are padded.
                // For example, LTM3 with one row adds two ChkOptions(" ") entries, each prefixed
                // with quote-comma-quote for export target type "2".
                if (lbKeepPulling && lnLnOption > 0 && lnLnOption > lnXposCnt)
                { //Old pull when limit line but fewer returned
                    //Need to pad out with empty strings
                    for (int i = lnXposCnt; i < lnLnOption; i++)
                    {
                        if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                        {
                            loSb.Append('"' + "," + '"' + ChkOptions(" ", lcOptions, loPubVar, ReportType));
                        }
                        else
                        {
                            loSb.Append(ChkOptions(" ", lcOptions, loPubVar, ReportType));
                        }
                    }
                }
                //Add Return Carrage (Genericed)
                loSb.Append(loPubVar.chr10.ToString());
                // Exports return the text ending in a single line feed. CKLSTNETLN also returns it
                // as is. Every other variable gets a second line feed and a CleanUpText pass.
                if (ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    lcReturn = loSb.ToString();
                }
                else
                {
                    #region "Check Special Cases"
                    if (lcVar.ToUpper().Equals("CKLSTNETLN".ToUpper()))
                    {
                        lcReturn = loSb.ToString();
                    }
                    else
                    {
                        loSb.Append(loPubVar.chr10.ToString());
                        lcReturn = loSb.ToString();
                        lcReturn = CleanUpText(lcReturn, loPubVar);
                    }
                    #endregion //"Check Special Cases"
                }
                loRS.Close();
                loRS = null;
                return lcReturn;
            }
            catch (Exception E_Error)
            {
                // Any failure in the query or the read, including a parse of a non-numeric link or
                // count, becomes an error string rather than an exception.
                return "Error in Var:" + loPubVar.varList[lnVar][0] + " - " + E_Error.Message;
            }
            #endregion "Get Text from SQL"
        }

        /// <summary>
        /// Returns the same fixed RTF picture-header fragment, followed by a paragraph mark, on
        /// every call.
        /// </summary>
        static String EmbedPicture(PublicVars loPubVar, int lnVar, String lcVar, String lcOptions, String OtherData, String ReportType, String FacilityRights)
        {
            String lcReturn = "";

            lcReturn = "{\\pict\\jpegblip0\\picw170\\pich77\\wbmbitspixel1\\wbmplanes1\\wbmwidthbytes22\\picwgoal505\\pichgoal221\\picscalex172\\picscaley172}}\\par ";

            return lcReturn;
        }
        #endregion
    }
}
