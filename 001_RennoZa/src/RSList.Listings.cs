/*
 * Builds one merged report from a filter and a report definition. It reads the filter, the system
 * defaults, the report settings and an RTF or HTML template from the database. It then builds one
 * SELECT whose columns are the template variables and group expressions, runs it through
 * vars.oMergeData, and renders each returned row into the template with group headers, record
 * counts and optional subtotal rows. A single PublicVars instance carries the connection,
 * recordsets, group arrays, filter list and flags through each step and into the GenFunc, RSFilt,
 * RSSort and RTFDoc helpers. RTF output is appended piece by piece to a TemporaryRTF row created
 * at the start, and the method returns "Success:" plus that row's link; HTML output is returned as
 * text, and most failures return a string beginning "Error" with the debug trail.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using ADODB;

namespace RennoZa
{
    public partial class RSList
    {
        /// <summary>
        /// Renders report nReport against filter nFilter, or, when filtType is 15, against the
        /// driving table and link list passed in OtherData. OtherData is a caret-separated list of
        /// key~value pairs read through GenFunc.QueryOtherData. cHeaderString is replaced by the
        /// template loaded from the database. SortOveride replaces the report's grouping, and
        /// OrderByOveride replaces the final ORDER BY. sqlInOrdered returns the links of the output
        /// rows in output order. The return value is "Success:&lt;link of the TemporaryRTF
        /// row&gt;", the HTML text in HTML mode, "" on a few early exits, or an error string.
        /// </summary>
        private string RunList(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport,
         string cHeaderString, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus, string SortOveride,
         out string sqlInOrdered, string OrderByOveride)
        {

            // The out parameter has to be assigned before any of the early returns below; the
            // record loop later fills it with quoted links such as "'12','7'," in output order,
            // trailing comma included.
            sqlInOrdered = "";
            // debug collects a trail of step markers as the method runs; most error returns append
            // it, so the last marker shows how far the run got before it failed.
            this.debug = "0";

            StringBuilder origCommand = new StringBuilder();
            origCommand.EnsureCapacity(10000);

            StringBuilder outBuffer = new StringBuilder();
            // outBuffer holds the rendered text. In RTF mode it is written to the database and
            // cleared after each record. In HTML mode it keeps growing and is returned whole at
            // the end.
            outBuffer.EnsureCapacity(256000);

            string master = "";
            // Both values stay "0" and are passed unchanged into every GenFunc.eachLetter call
            // below.
            string cOutput = "0";
            string cStatistic = "0";
            string rights = "";
            bool PrintFac = false;
            string cWhere = "";
            string repVars = "";
            string letterPreTable = "";
            string letterTableHeader = "";
            string letterTable = "";
            string letterPostTable = "";
            string postTable = "";
            // This default instance is a placeholder; the instance actually used is built from the
            // loaded template further down.
            RTFDoc myRTF = new RTFDoc();
            string outputAdds = "";
            string cSQL_Filter = "";
            string outputRTFString = "";
            string html_format = "";
            string letterHeader = "";
            string letterFooter = "";
            // ShowHide is switched on by any non-blank showHide option. It only affects HTML
            // output, where it makes each group header clickable and starts each group's body
            // hidden.
            bool ShowHide = false;
            // Running count of characters written to the TemporaryRTF row; it is copied to
            // outputRTFsize just before the successful return.
            int rtfSize = 0;

            string emailSubject = "";
            string emailMessage = "";
            string emailSql = "";
            string emailName = "";
            string emailType = "";
            string emailColumn = "";
            string emailFile = "";
            // The e-mail step below runs at most once per call, so this counter can only reach 1
            // before it is written to vstatus.NumEmails.
            int emailed = 0;
            string sendEmail;
            int i;

            // ADODB Execute takes the same object as both the out and the ref argument, so one
            // variable serves both.
            object RecordsAffected = new Object();

            debug += ",5";

            // vars is the shared state of the whole run. It opens the connection, holds oRS, oRS2,
            // oCmd and oCmd2, the Group1-3 arrays, FilterVars and varList, and is handed to each
            // helper so the helpers see the current row and settings.
            PublicVars vars = new PublicVars();

            vars.virtualPath = virtualPath;

            // Each QueryOtherData call pulls one key out of OtherData; the recursive calls further
            // down build such strings in the same form, e.g.
            // "^l_syslogin~...^type~OFORMS^DrivingTable~...".
            vars.cType = GenFunc.QueryOtherData(OtherData, "type").Trim();
            html_format = GenFunc.QueryOtherData(OtherData, "html_format").Trim().ToUpper();
            // Only the value REAL is copied into vars.html_format. Any other html_format option
            // leaves vars.html_format as PublicVars set it, and that field, not this local,
            // decides between RTF and HTML output throughout the method.
            if (html_format.Trim().Equals("REAL"))
            {
                vars.html_format = "REAL";
            }
            if (!GenFunc.QueryOtherData(OtherData, "showHide").Trim().Equals(""))
            {
                ShowHide = true;
            }
            vars.l_syslogin = GenFunc.QueryOtherData(OtherData, "l_syslogin");
            vars.nFilter = nFilter;
            vars.ReportType = ReportType;
            string fac_cd = GenFunc.QueryOtherData(OtherData, "fac_cd");
            vars.fac_cd = fac_cd;
            // A blank facility code puts the run into global mode; the same blank check decides
            // PrintFacInGlobalMode once the sysmsl print_fac flag has been read.
            if (fac_cd.Trim().Length == 0)
            {
                vars.UserInGlobalMode = true;
            }

            // A preview of TRUE turns e-mailing off twice: it overrides the report's sendEmail
            // flag, and it stops the e-mail address columns from being added to the SELECT.
            string preview = GenFunc.QueryOtherData(OtherData, "preview").ToUpper().Trim();

            int rtfOutLink = -1;

            // The empty TemporaryRTF row created here is the single target for all output. Every
            // later UPDATE appends to it by link, and the successful return value carries that
            // link.
            string insertTempRTF = "insert into TemporaryRTF (code) values('')";
            try
            {
                vars.setConnect(cServer, cDatabase);
                // setConnect must succeed before Insert_Record can run. The value Insert_Record
                // returns is kept as the row link used in each later "WHERE link =" clause.
                rtfOutLink = vars.oSQL.Insert_Record(insertTempRTF);
            }
            catch (Exception Exc)
            {
                // This failure happens before any report data is read. Connection or insert errors
                // are returned with the trail so far, and the connection is closed.
                this.debug = "Error:\t" + Exc.Message.ToString() + " Debug: " + debug + ",Create tempRTF";
                vars.close();
                vars = null;
                return this.debug;
            }

            try
            {
                debug += ",40";
                vars.oRS.CacheSize = 100;
                ////////set up Filters
                vars.nFiltType = filtType;
                debug += ",43";
                // Filter type 15 skips the RS_REAL lookup. The master table and the table name
                // both come from OtherData's DrivingTable key, and the records to print are chosen
                // later from OtherData's SqlIn link list.
                if (filtType != 15)
                {
                    vars.l_rs_real = nFilter.ToString();
                    // RS_REAL gives the master table, the table that holds the filter's result
                    // links and the area link; nFilter is also kept in vars.l_rs_real for the
                    // helpers.
                    vars.oRS.Open("Select MASTERDBF,TABLE_NAME, isnull(L_RS_AREA,'') as L_RS_AREA from RS_REAL where LINK = " + nFilter, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    debug += ",45";
                    // An ADODB recordset that is at both BOF and EOF is empty, so the filter link
                    // does not exist.
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        this.debug = "Error: Unable to find the Filter Record you Specified, Link: " + System.Convert.ToString(nFilter) + " Debug: " + debug + ",50";
                        vars.close();
                        vars = null;
                        return this.debug;

                    }

                    // A filter with no result table ends the run with an empty string. By this
                    // point the TemporaryRTF row has already been inserted.
                    if (vars.oRS.Fields["TABLE_NAME"].Value.ToString().Length == 0)
                    {
                        vars.close();
                        vars = null;

                        return "";
                    }

                    vars.oRS.MoveFirst();


                    vars.cMaster = vars.oRS.Fields["MASTERDBF"].Value.ToString().Trim().ToUpper();
                    vars.cTableName = vars.oRS.Fields["TABLE_NAME"].Value.ToString().Trim();
                    vars.cMasterLink = vars.oRS.Fields["L_RS_AREA"].Value.ToString().Trim().ToUpper();
                    // These two master tables are read through DR_CHK instead, so their reports
                    // are built as DR_CHK reports.
                    if (vars.cMaster.ToUpper().Equals("POP_SURVEY".ToUpper()) || vars.cMaster.ToUpper().Equals("OUTBOUND_TRACK".ToUpper()))
                    {
                        vars.cMaster = "DR_CHK";
                    }

                    vars.oRS.Close();
                }
                else
                {
                    // Both values come from the same key, so in this mode the result table is the
                    // master table itself, and the SELECT later uses the plain "from master where
                    // link in (...)" form.
                    vars.cMaster = GenFunc.QueryOtherData(OtherData, "DrivingTable");
                    vars.cTableName = GenFunc.QueryOtherData(OtherData, "DrivingTable");
                }

                // The facility rights string is stored on vars and also passed to RSSort,
                // getRepVars and every eachLetter call below.
                rights = GenFunc.GetFacilityRights(vars.oCmd2, OtherData, fac_cd, vars);

                vars.FacilityRights = rights;
                vars.levelaccss = GenFunc.GetUserRights(OtherData, vars);

                debug += ",50";
                // This sysmsl recordset has to stay open on oRS until print_fac is read further
                // down. The template and e-mail work in between uses only oRS2 and oCmd2, so oRS
                // must not be reopened before that point.
                vars.oRS.Open("Select dfphone,dfcity,zip_def,dfstate,dfsal,dftitle,print_fac,rptoutfolder,rptpath,groupsp from sysmsl", vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (vars.oRS.EOF && vars.oRS.BOF)
                {
                    debug = "Error: Unable to find the System Defaults Database" + "Debug: " + debug;
                    vars.close();
                    vars = null;
                    return debug;
                }

                vars.oRS.MoveFirst();

                // groupsp is the number of blank lines put between groups. It is set to 0 below
                // when the report's own GroupSp flag is false, and the final grand-total spacing
                // uses it plus one.
                vars.GroupSp = int.Parse(vars.oRS.Fields["groupsp"].Value.ToString());
                debug += ",90";
                vars.oRS2.CacheSize = 100;
                // i holds the template link; it is passed to GetRTFandExtraFromDB, which reads the
                // template from template_list.
                vars.oRS2.Open("select l_template from rs_list where link = " + nReport, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                i = int.Parse(vars.oRS2.Fields["l_template"].Value.ToString());
                vars.oRS2.Close();

                vars.oRS2.CacheSize = 100;
                // This single read gathers the e-mail settings and the PDF flag. pdf_format only
                // changes the attachment file extension built for the e-mail column.
                vars.oRS2.Open("select sendEmail,EmailSubj, EmailMess, EmailVar, EmailRoute, Email_format, pdf_format   from rs_list where link = " + nReport, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                sendEmail = vars.oRS2.Fields["sendEmail"].Value.ToString().ToUpper().Trim();
                // sendEmail turns e-mailing on; the preview check on the next line runs after it,
                // so preview always wins.
                if (sendEmail == "TRUE") vars.EmailLetter = true;
                if (preview == "TRUE") vars.EmailLetter = false;

                emailSubject = vars.oRS2.Fields["EmailSubj"].Value.ToString().Trim();
                emailMessage = vars.oRS2.Fields["EmailMess"].Value.ToString().Trim();
                emailSql = vars.oRS2.Fields["EmailVar"].Value.ToString().Trim();
                emailName = vars.oRS2.Fields["EmailRoute"].Value.ToString().Trim();
                emailType = vars.oRS2.Fields["Email_Format"].Value.ToString().Trim();
                vars.PDF_Format = (vars.oRS2.Fields["pdf_format"].Value.ToString().ToUpper().Trim() == "TRUE");
                vars.oRS2.Close();
                // The subject and the message are each resolved in the same order: the report's
                // own text first, then the facility's (only when a facility code is given), then
                // SYSMSL2, then a literal. For example, a blank report subject with facility
                // subject "Reminder" gives "Reminder", and SYSMSL2 is not queried because
                // EmailSubject is no longer empty.
                if (vars.EmailLetter)
                {
                    if (emailSubject.Length > 0)
                    {
                        vars.EmailSubject = emailSubject;
                    }
                    else if (fac_cd.Trim().Length > 0)
                    {
                        vars.oRS2.CacheSize = 100;
                        vars.oRS2.Open("Select EmailSubj from facility where fac_cd = '" + fac_cd.Replace("'", "''") + "'", vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (vars.oRS2.Fields["EmailSubj"].Value.ToString().Trim().Length > 0)
                        {
                            vars.EmailSubject = vars.oRS2.Fields["EmailSubj"].Value.ToString().Trim();
                        }
                        vars.oRS2.Close();
                    }
                    if (vars.EmailSubject.Length == 0)
                    {
                        vars.oRS2.CacheSize = 100;
                        vars.oRS2.Open("SELECT EmailSubj FROM SYSMSL2", vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (vars.oRS2.Fields["EmailSubj"].Value.ToString().Trim().Length > 0)
                        {
                            vars.EmailSubject = vars.oRS2.Fields["EmailSubj"].Value.ToString().Trim();
                        }
                        else
                        {
                            vars.EmailSubject = "No Subject Supplied";
                        }
                        vars.oRS2.Close();
                    }
                    // For the message, a non-blank report value is used as is. Otherwise the
                    // facility and SYSMSL2 values are tried in the same order as for the subject,
                    // and the literal fallback text is the same one the subject uses.
                    if (emailMessage.Length > 0)
                    {
                        vars.EmailMessage = emailMessage;
                    }
                    else if (fac_cd.Trim().Length > 0)
                    {
                        vars.oRS2.CacheSize = 100;
                        vars.oRS2.Open("Select EmailMess from facility where fac_cd = '" + fac_cd.Replace("'", "''") + "'", vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (vars.oRS2.Fields["EmailMess"].Value.ToString().Trim().Length > 0)
                        {
                            vars.EmailMessage = vars.oRS2.Fields["EmailMess"].Value.ToString().Trim();
                        }
                        vars.oRS2.Close();
                    }
                    if (vars.EmailMessage.Length == 0)
                    {
                        vars.oRS2.CacheSize = 100;
                        vars.oRS2.Open("SELECT EmailMess FROM SYSMSL2", vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (vars.oRS2.Fields["EmailMess"].Value.ToString().Trim().Length > 0)
                        {
                            vars.EmailMessage = vars.oRS2.Fields["EmailMess"].Value.ToString().Trim();
                        }
                        else
                        {
                            vars.EmailMessage = "No Subject Supplied";
                        }
                        vars.oRS2.Close();
                    }
                }
                // letterName is handed over holding "title" and is read back after the call, where
                // its contents become inputTemplateName.
                StringBuilder letterName = new StringBuilder("title");
                cHeaderString = GenFunc.GetRTFandExtraFromDB(vars.oCmd2, i, "template_list", letterName);
                // inputTemplateSize and inputTemplateName are class fields, so callers can inspect
                // which template was used and how large it was.
                inputTemplateSize = cHeaderString.Length;
                inputTemplateName = letterName.ToString();
                // RTFDoc splits the template into the parts read below: header, format, body,
                // close, pre-table, table header, table row and post-table.
                myRTF = new RTFDoc(cHeaderString, vars.html_format, vars.linkVar);
                // RTFDoc signals a failure by starting its header text with "Error:"; that text is
                // returned as the report result.
                if (myRTF.getRTFHeader().Substring(0, 6).Equals("Error:"))
                {
                    vars.close();
                    vars = null;
                    return myRTF.getRTFHeader();
                }
                // In HTML mode the document body and the close become the wrapper printed around
                // the whole output when it is returned.
                if (!vars.html_format.Equals(""))
                {
                    letterHeader = myRTF.getDocBody().Trim();
                    letterFooter = myRTF.getDocClose().Trim();
                    // A "#%~" marker in the HTML header or footer is filled by a recursive
                    // RunOnlineForm call with filter type 15, type OFORMS and letterDrivingTable
                    // as the driving table. If letterLink is missing, int.Parse throws and the
                    // catch below returns an error.
                    if (letterHeader.IndexOf("#%~") >= 0)
                    {
                        letterHeader = RunOnlineForm(cServer, cDatabase, int.Parse(GenFunc.QueryOtherData(OtherData, "letterLink")), 15, "RS_GEN", 0, "",
                        letterHeader, "", "", "^l_syslogin~" + GenFunc.QueryOtherData(OtherData, "l_syslogin") + "^type~OFORMS^DrivingTable~" + GenFunc.QueryOtherData(OtherData, "letterDrivingTable"), 0);
                    }
                    if (letterFooter.IndexOf("#%~") >= 0)
                    {
                        letterFooter = RunOnlineForm(cServer, cDatabase, int.Parse(GenFunc.QueryOtherData(OtherData, "letterLink")), 15, "RS_GEN", 0, "",
                        letterFooter, "", "", "^l_syslogin~" + GenFunc.QueryOtherData(OtherData, "l_syslogin") + "^type~OFORMS^DrivingTable~" + GenFunc.QueryOtherData(OtherData, "letterDrivingTable"), 0);
                    }
                    // A SqlIn of '-1' returns only the filled header and footer around a marker
                    // comment, without reading any records.
                    if (GenFunc.QueryOtherData(OtherData, "SqlIn").Trim().Equals("'-1'"))
                    {
                        return letterHeader + "<br /><!--Middle Marker-->" + letterFooter;
                    }
                }
                // The RTF header and format open the document; they become the start of
                // outputRTFString and are written to the TemporaryRTF row together with the first
                // record's output, or with the final write.
                origCommand.Append(myRTF.getRTFHeader() + myRTF.getDocFormat());
                letterPreTable = myRTF.getPreTable();
                letterTableHeader = myRTF.getTableHdr();
                letterTable = myRTF.getTable();
                letterPostTable = myRTF.getPostTable();

                // The group font setting is applied only to the pre-table part, which in RTF mode
                // is printed once before the rows.
                letterPreTable = myRTF.setGroupFont(letterPreTable);

                debug += ",300";
                outputRTFString += origCommand.ToString();

                // print_fac is read from the sysmsl recordset that has stayed open on oRS since
                // the system-defaults query.
                PrintFac = bool.Parse(vars.oRS.Fields["print_fac"].Value.ToString());

                debug += ",330";
                // Facility printing in global mode needs both a blank facility code and the system
                // print_fac flag.
                if (fac_cd.Trim().Length == 0 && PrintFac)
                {
                    debug += ",335";
                    vars.PrintFacInGlobalMode = true;
                }
                vars.oRS.Close();
                vars.oRS.CacheSize = 100;

                // ReportType names the table that holds the report definition. The cross join adds
                // SYSMSL2's e-mail subject and message as extra columns on the single report row.
                string cCommand = "Select a.*, b.EmailSubj as SysEmailSubj, b.emailMess as SysEmailMess from " + ReportType.Trim() + " a cross join sysmsl2 b where a.LINK=" + nReport;
                vars.oRS.Open(cCommand, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                debug += ",365";
                if (vars.oRS.EOF && vars.oRS.BOF)
                {
                    this.debug = "Error: Unable to find the " + ReportType.Trim() + " Record you Specified, Link: " + System.Convert.ToString(nReport) + "Debug: " + debug + ",370";
                    vars.close();
                    vars = null;
                    return this.debug;
                }
                vars.oRS.MoveFirst();
                debug += ",385";
                // FILT_VAR makes AppFilt 1, and AppFilt 1 re-applies the filter conditions to
                // master-table variables when the column list is built.
                if (bool.Parse(vars.oRS.Fields["FILT_VAR"].Value.ToString()) == true)
                {
                    debug += ",387";
                    vars.AppFilt = 1;
                }
                vars.RTFName = vars.oRS.Fields["RTFNAME"].Value.ToString().Trim();
                debug += ",430";
                // Each GroupN array holds one grouping level, by how this method uses it: [0]
                // group variable name, [1] page-break flag text, [2] table of the field, [3] SQL
                // grouping expression, [4] print variable name, [5] SQL print expression. [6] is
                // appended to the table name when print expressions are re-aliased.
                vars.Group1[0] = vars.oRS.Fields["C37"].Value.ToString().Trim();
                vars.Group2[0] = vars.oRS.Fields["C38"].Value.ToString().Trim();
                debug += ",435";
                // maxlist decides what happens to rows with an empty group value. When true they
                // are kept under "Not Specified"; when false, "is not null" conditions are added
                // and their rows are not merged.
                vars.inclNotSpecified = bool.Parse(vars.oRS.Fields["maxlist"].Value.ToString());
                vars.topbottom = vars.oRS.Fields["updown"].Value.ToString().Trim();
                vars.Group3[0] = vars.oRS.Fields["C39"].Value.ToString().Trim();

                // A non-blank GSORTn names a separate print variable, so the value shown in the
                // header can differ from the value the rows are grouped by.
                vars.Group1[4] = vars.oRS.Fields["GSORT1"].Value.ToString().Trim();
                vars.Group2[4] = vars.oRS.Fields["GSORT2"].Value.ToString().Trim();
                vars.Group3[4] = vars.oRS.Fields["GSORT3"].Value.ToString().Trim();


                if (SortOveride.Trim() != "")
                {
                    //when we override the sort, we should also clear the group report var so
                    //because if the group report vars stay != empty, it will mean we will get a new break
                    //on that data, thus we will not get a group.
                    vars.Group1[0] = "";
                    vars.Group2[0] = "";
                    vars.Group3[0] = "";

                    vars.Group1[4] = "";
                    vars.Group2[4] = "";
                    vars.Group3[4] = "";
                }

                // PAGE_n is kept as text and compared with "true" later; a changed level whose
                // flag is true starts its new group on a new page instead of after blank lines.
                vars.Group1[1] = vars.oRS.Fields["PAGE_1"].Value.ToString();
                vars.Group2[1] = vars.oRS.Fields["PAGE_2"].Value.ToString();
                debug += ",445";
                vars.Group3[1] = vars.oRS.Fields["PAGE_3"].Value.ToString();
                // A false report GroupSp flag replaces the system group spacing with 0.
                if (bool.Parse(vars.oRS.Fields["GroupSp"].Value.ToString()) != true)
                {
                    vars.GroupSp = 0;
                }

                // p_subtots turns on group record counts, the grand total and the ":++" subtotal
                // rows.
                if (bool.Parse(vars.oRS.Fields["p_subtots"].Value.ToString()) == true) vars.Group_Subtotal = 1;
                // FILTERS decides whether the filter description block is printed into the report.
                vars.Disp_Filters = bool.Parse(vars.oRS.Fields["FILTERS"].Value.ToString());

            }
            catch (Exception Exc)
            {
                // This handler reports only the fixed marker 520, not the trail collected so far.
                this.debug = "Error: " + Exc.Message.ToString() + " Debug: ,520";
                vars.close();
                vars = null;
                return this.debug;
            }

            try
            {
                //******Get the variables
                debug += ",525";
                StringBuilder sbFilts = new StringBuilder();
                // letterTableHeader is concatenated into template searches and appended before
                // every row, so a null is turned into "" first.
                if (letterTableHeader == null)
                {
                    letterTableHeader = "";
                }
                //check if letter contains #REP_FILTER

                if ((letterPreTable + letterTableHeader + letterTable + letterPostTable).ToUpper().IndexOf("#REP_FILTER") > -1)
                {
                    // #REP_FILTER anywhere in the template makes the loop below keep the filter
                    // text in vars.Rep_Filter_Content.
                    vars.Rep_Filter_On = true;
                }


                // A separate recordset is used here so the shared vars recordsets are not
                // disturbed while the filter rows are walked.
                ADODB.Recordset oFilt = new ADODB.Recordset();
                oFilt.CacheSize = 100;
                // Filter rows come in Ord order, so both the printed filter text and FilterVars
                // keep the user's order. The left join leaves f_name, rec_type, hard_filt and
                // fdbfName null when no rs_field row matches.
                oFilt.Open("Select rs_filt.*, rs_field.f_name, rs_field.rec_type, rs_field.hard_filt, rs_field.dbf_name as fdbfName from rs_filt left join rs_field on rs_filt.l_rs_field = rs_field.link where rs_filt.l_rs_real=" + nFilter + " Order by Ord", vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (!oFilt.EOF && !oFilt.BOF)
                {
                    debug += ",530";

                    oFilt.MoveFirst();


                    int numFilts = 1;
                    // isNotFilt is true only for the first filter row. That row's operator can
                    // only contribute a NONE or NOT prefix; later rows print their operator as a
                    // connector in front of the text.
                    bool isNotFilt = true;
                    while (!oFilt.EOF)
                    {
                        try
                        {
                            debug = "g0" + numFilts.ToString();

                            // FilterVars starts with one empty slot. The first row fills it, and
                            // each later row first grows the array with ASize and then fills the
                            // new last slot.
                            if (vars.FilterVars[0][0] != null)
                            {
                                vars.FilterVars = GenFunc.ASize(vars.FilterVars);
                            }

                            // Slot layout: [0] DBF_NAME, [1] description, [2] SQL condition, [3]
                            // OPERATOR joining it to the previous condition, [6] route.
                            vars.FilterVars[vars.FilterVars.Length - 1][0] = oFilt.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",g10";
                            vars.FilterVars[vars.FilterVars.Length - 1][1] = oFilt.Fields["DESCRIPT"].Value.ToString().Trim();
                            // A non-blank C_ACTION is used as the condition text as it stands.
                            // Only without it is the condition built by RSFilt.MakeFilter from the
                            // field, operators and values.
                            if (oFilt.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                vars.FilterVars[vars.FilterVars.Length - 1][2] = oFilt.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                vars.FilterVars[vars.FilterVars.Length - 1][2] = RSFilt.MakeFilter(oFilt.Fields["Full_Name"].Value.ToString().Trim(), oFilt.Fields["f_name"].Value.ToString(), oFilt.Fields["rec_type"].Value.ToString(), oFilt.Fields["operator2"].Value.ToString().Trim(), oFilt.Fields["Filt_Value"].Value.ToString().Trim(), oFilt.Fields["Filt_Value2"].Value.ToString().Trim(), bool.Parse(oFilt.Fields["Hard_Filt"].Value.ToString()), oFilt.Fields["fdbfName"].Value.ToString().Trim(), oFilt.Fields["descript"].Value.ToString().Trim(), vars);
                            }
                            // Comments are stripped from the condition before it can be spliced
                            // into the generated SQL.
                            vars.FilterVars[vars.FilterVars.Length - 1][2] = GenFunc.RemoveComments(vars.FilterVars[vars.FilterVars.Length - 1][2]);
                            // The joining operator is stored separately from the condition;
                            // RSFilt.GetApplyFilter receives both when the filter is re-applied.
                            vars.FilterVars[vars.FilterVars.Length - 1][3] = oFilt.Fields["OPERATOR"].Value.ToString().Trim();
                            vars.FilterVars[vars.FilterVars.Length - 1][6] = oFilt.Fields["route"].Value.ToString().Trim();

                        }
                        catch (NullReferenceException Exc)
                        {
                            // When a NullReferenceException occurs in the block above, the row's
                            // values are written into slot 0 instead.
                            debug += ",g20";
                            vars.FilterVars[0][0] = oFilt.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",g25";
                            vars.FilterVars[0][1] = oFilt.Fields["DESCRIPT"].Value.ToString().Trim();
                            if (oFilt.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                vars.FilterVars[0][2] = oFilt.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                vars.FilterVars[0][2] = RSFilt.MakeFilter(oFilt.Fields["Full_Name"].Value.ToString().Trim(), oFilt.Fields["f_name"].Value.ToString(), oFilt.Fields["rec_type"].Value.ToString(), oFilt.Fields["operator2"].Value.ToString().Trim(), oFilt.Fields["Filt_Value"].Value.ToString().Trim(), oFilt.Fields["Filt_Value2"].Value.ToString().Trim(), bool.Parse(oFilt.Fields["Hard_Filt"].Value.ToString()), oFilt.Fields["fdbfName"].Value.ToString().Trim(), oFilt.Fields["descript"].Value.ToString().Trim(), vars);
                            }
                            vars.FilterVars[0][2] = GenFunc.RemoveComments(vars.FilterVars[0][2]);
                            vars.FilterVars[vars.FilterVars.Length - 1][3] = oFilt.Fields["OPERATOR"].Value.ToString().Trim();
                            vars.FilterVars[0][6] = oFilt.Fields["route"].Value.ToString().Trim();
                        }
                        // Filter text is built when filters are displayed or when the template
                        // asks for #REP_FILTER; FilterVars is filled for every row either way.
                        if (vars.Disp_Filters || vars.Rep_Filter_On)
                        {
                            debug += ",g35";
                            // Every row after the first is preceded by its operator and a space,
                            // e.g. "AND Status is Open".
                            if (isNotFilt == false)
                            {
                                sbFilts.Append(oFilt.Fields["OPERATOR"].Value.ToString().Trim() + " ");
                            }
                            else
                            {
                                // IndexOf(...) > 0 only matches when the word is not at the very
                                // start of the operator text. For example "AND NOT" adds "NOT",
                                // while an operator that is just "NOT" adds nothing.
                                if (oFilt.Fields["OPERATOR"].Value.ToString().ToUpper().IndexOf("NONE") > 0)
                                {
                                    sbFilts.Append("NONE");
                                }
                                else if (oFilt.Fields["OPERATOR"].Value.ToString().ToUpper().IndexOf("NOT") > 0)
                                {
                                    sbFilts.Append("NOT");
                                }
                            }
                            debug += ",g45";
                            // Each filter prints as P1, description and P2, ending in an RTF
                            // paragraph break.
                            sbFilts.Append(oFilt.Fields["P1"].Value.ToString().Trim() + " ");
                            sbFilts.Append(oFilt.Fields["DESCRIPT"].Value.ToString().Trim() + " ");
                            // The trailing " \par " is exactly 6 characters; the #REP_FILTER copy
                            // below relies on that length to drop the last break.
                            sbFilts.Append(oFilt.Fields["P2"].Value.ToString().Trim() + " \\par ");
                        }
                        isNotFilt = false;
                        oFilt.MoveNext();
                        numFilts++;
                    }
                    if (vars.Rep_Filter_On)
                    {
                        string mybufferString = sbFilts.ToString();
                        // The last 6 characters are removed to drop the final " \par ", e.g. "A
                        // \par B \par " becomes "A \par B".
                        vars.Rep_Filter_Content = mybufferString.Substring(0, mybufferString.Length - 6);
                    }
                    if (vars.Disp_Filters)
                    {
                        debug = "535";
                        // An extra paragraph break separates the filter block from the report
                        // body. The block goes into outputRTFString right after the template
                        // header and is written out with the first record.
                        sbFilts.Append(" \\par ");
                        outputRTFString += sbFilts.ToString();
                    }
                    oFilt.Close();
                    oFilt = null;
                    debug += ",540";
                }
            }
            catch (COMException Exc)
            {
                // Only COM errors are caught here; any other exception from this block leaves
                // RunList uncaught.
                debug = "Error: " + Exc.Message.ToString() + " debug: " + debug;
                vars.close();
                vars = null;
                return debug;
            }

            try
            {
                debug += ",545";
                RSSort RSS = new RSSort();
                // RSSort gives back the SQL text that follows the master table: joins, WHERE and
                // ORDER BY. It can instead return an "Error:" message or "No Sort Requested",
                // which both get special handling just below.
                cWhere = RSS.Execute(ReportType, vars, rights, SortOveride);
                RSS = null;
                // The length check keeps Substring from throwing on results shorter than 6
                // characters.
                if (cWhere.Length >= 6 && cWhere.Substring(0, 6).ToUpper().Equals("Error:".ToUpper()))
                {
                    debug = cWhere + "Debug:,550";
                    vars.close();
                    vars = null;
                    return debug;
                }
                // "No Sort Requested" is not SQL, so it is replaced by an empty tail.
                if (cWhere.ToUpper().Equals("No Sort Requested".ToUpper()))
                {
                    debug += ",555";
                    cWhere = "";
                }
                debug += ",560";

                // All four template parts plus the e-mail message and subject are scanned
                // together, so variables used only in the e-mail are resolved as well. Only an
                // "Error:" prefix in the result is acted on.
                repVars = GenFunc.getRepVars(letterPreTable + letterTableHeader + letterTable + letterPostTable +
                    vars.EmailMessage + vars.EmailSubject, vars, rights, VerSetTable, OtherData, ReportType);
                if (repVars.Length >= 6 && repVars.Substring(0, 6) == "Error:")
                {
                    debug = repVars + "Debug:" + debug + ",565";
                    vars.close();
                    vars = null;
                    return debug;
                }
                // ":~OPPE" in the template triggers an OppeCalculator pass for this filter before
                // the data is read. Failures in it are swallowed so the report still runs.
                if ((letterPreTable + letterTableHeader + letterTable + letterPostTable).ToUpper().IndexOf(":~OPPE") > -1)
                {
                    try
                    {
                        OppeCalculator oppe = new OppeCalculator(cServer, cDatabase, vars.l_syslogin, fac_cd);
                        oppe.FiltCalculate(nFilter);
                    }
                    catch
                    {
                    }
                }

                //****************GROUPING VARIABLES
                string groupSql;
                string groupDbf;
                string groupError;
                // With both a group variable and a print variable, the print variable's RS_FIELD
                // command becomes the print expression [5], and [3] is left as it is. The name is
                // cut at its first colon for the lookup, e.g. "Dept:Head" looks up "Dept".
                if (vars.Group1[0].Length > 0 && vars.Group1[4].Length > 0)
                {
                    debug += ",590";
                    // Quotes in the name are doubled because the name is placed inside a SQL
                    // string literal.
                    groupSql = "Select DBF_NAME,FULL_NAME,COMMAND from RS_FIELD where FULL_NAME = '" + (vars.Group1[4].IndexOf(":") > 0 ? vars.Group1[4].Substring(0, vars.Group1[4].IndexOf(":")) : vars.Group1[4]).Replace("'", "''") + "'";
                    vars.oRS.CacheSize = 100;
                    vars.oRS.Open(groupSql, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug += ",605";
                        groupError = "Error: Unable to find the Group Report Print Variable: " + vars.Group1[0];
                        vars.close();
                        vars = null;
                        return groupError;
                    }
                    vars.oRS.MoveFirst();
                    vars.Group1[2] = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                    debug += ",610";
                    vars.Group1[5] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim();
                    vars.Group1[5] = GenFunc.RemoveComments(vars.Group1[5]).ToLower();
                    // When topbottom is "B" and empty groups are kept, empty values are rewritten
                    // to 'zzzzz*'. That value sorts after ordinary text, so the empty group comes
                    // last, and the header code prints it as "Not Specified".
                    if (vars.topbottom.ToUpper().Equals("B".ToUpper()) && !vars.Group1[0].ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified)
                    {
                        if (vars.Group1[5].Trim().IndexOf("isnull") > -1)
                        {
                            // The replacement matches "then  ''" with two spaces; if that text is
                            // not there, the "'' end" form is tried instead.
                            vars.Group1[5] = vars.Group1[5].Trim().Replace("then  ''", "then  'zzzzz*'");
                            if (vars.Group1[5].IndexOf("zzzzz*") == -1)
                            {
                                vars.Group1[5] = vars.Group1[5].Trim().Replace("'' end", "'zzzzz*' end");
                            }
                        }
                        else if (vars.Group1[5].Trim().IndexOf("then 1 else 0") < 0)
                        {
                            // An expression without isnull is wrapped whole, e.g. "dr.dept"
                            // becomes "CASE dr.dept WHEN '' THEN 'zzzzz*' ELSE dr.dept END".
                            // Expressions containing "then 1 else 0" are left alone.
                            vars.Group1[5] = "CASE " + vars.Group1[5].Trim() + " WHEN '' THEN 'zzzzz*' ELSE " + vars.Group1[5].Trim() + " END ";
                        }
                    }
                    // For a field on a table other than the master, the table prefix is rewritten
                    // to an alias with "1" added, e.g. "facility.name" becomes "facility1.name".
                    if (!vars.Group1[2].ToUpper().Equals(vars.cMaster.ToUpper()))
                    {
                        vars.Group1[5] = vars.Group1[5].Replace(vars.Group1[2].ToLower() + ".", vars.Group1[2].ToLower() + "1.");
                    }
                    vars.oRS.Close();
                }
                else if (vars.Group1[0].Length > 0)
                {
                    // Without a print variable, the group variable's own RS_FIELD command becomes
                    // the grouping expression [3], and it is copied to [5] below so the header
                    // prints the same value the rows are grouped by.
                    groupSql = "Select DBF_NAME,FULL_NAME,COMMAND from RS_FIELD where FULL_NAME = '" + (vars.Group1[0].IndexOf(":") > 0 ? vars.Group1[0].Substring(0, vars.Group1[0].IndexOf(":")) : vars.Group1[0]).Replace("'", "''") + "'";
                    vars.oRS.CacheSize = 100;
                    vars.oRS.Open(groupSql, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug += ",605";
                        groupError = "Error: Unable to find the Group Report Variable: " + vars.Group1[0];
                        vars.close();
                        vars = null;
                        return groupError;
                    }
                    vars.oRS.MoveFirst();
                    groupDbf = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim().ToUpper();
                    // For these four tables the RS_FIELD command is not used. The Group1[3] value
                    // already in vars is kept and only wrapped, unless it is an OUTBOUND_TRACK
                    // variable whose name contains TRACK.
                    if (!groupDbf.Equals("DR_ITEMS_CHKLIST") && !groupDbf.Equals("PEER_REVIEW") && !groupDbf.Equals("WORKFLOW") && !groupDbf.Equals("OUTBOUND_TRACK"))
                    {
                        vars.Group1[2] = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                        debug += ",610";
                        vars.Group1[3] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim();
                        vars.Group1[3] = GenFunc.RemoveComments(vars.Group1[3].ToLower());
                        if (!vars.Group1[2].ToUpper().Equals(vars.cMaster.ToUpper()))
                        {
                            vars.Group1[3] = vars.Group1[3].Replace(vars.Group1[2].ToLower() + ".", vars.Group1[2].ToLower() + "1.");
                        }
                    }
                    else
                    {
                        // A DATE_RESPONSE value is turned into mm/dd/yyyy text (SQL Server convert
                        // style 101), with '' for null, so groups compare as text.
                        if (vars.Group1[3].ToUpper().IndexOf("DATE_RESPONSE") > -1)
                        {
                            // The wrapping leaves Group1[2] unchanged, so the alias rewrite for
                            // other tables does not apply to this case.
                            vars.Group1[3] = "isnull(convert(char(10), " + vars.Group1[3] + ", 101),'')";
                        }
                        else if (vars.Group1[3].ToUpper().IndexOf("BOOL_RESPONSE") > -1)
                        {
                            vars.Group1[3] = "(case when " + vars.Group1[3] + "= 1 then 'yes' else 'no' end)";
                        }
                        else if (groupDbf.Equals("OUTBOUND_TRACK") && vars.Group1[0].ToUpper().IndexOf("TRACK") > -1)
                        {
                            vars.Group1[2] = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",610";
                            vars.Group1[3] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim();
                            vars.Group1[3] = GenFunc.RemoveComments(vars.Group1[3].ToLower());
                            vars.Group1[3] = vars.Group1[3].ToUpper().Replace("CHKLIST.", "CHKLIST1.");
                        }
                    }
                    // Same 'zzzzz*' rewrite as for the print expression, except that expressions
                    // already containing "else 0 end" are not wrapped.
                    if (vars.topbottom.ToUpper().Equals("B".ToUpper()) && !vars.Group1[0].ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified)
                    {
                        if (vars.Group1[3].Trim().IndexOf("isnull") > -1)
                        {
                            vars.Group1[3] = vars.Group1[3].Trim().Replace("then  ''", "then  'zzzzz*'");
                            if (vars.Group1[3].IndexOf("zzzzz*") == -1)
                            {
                                vars.Group1[3] = vars.Group1[3].Trim().Replace("'' end", "'zzzzz*' end");
                            }
                        }
                        else if (vars.Group1[3].Trim().IndexOf("else 0 end") < 0)
                        {
                            vars.Group1[3] = "CASE " + vars.Group1[3].Trim() + " WHEN '' THEN 'zzzzz*' ELSE " + vars.Group1[3].Trim() + " END ";
                        }
                    }
                    vars.oRS.Close();
                    // Print and group expressions are identical in this branch, so the header
                    // shows the grouping value.
                    vars.Group1[5] = vars.Group1[3];
                }
                debug += ",620";
                // Level 2 follows the level 1 pattern, but the 'zzzzz*' rewrite here tests
                // Group1[0], matches "then ''" with a single space, and runs on the raw COMMAND
                // before comments are stripped and the text is lower-cased.
                if (vars.Group2[0].Length > 0 && vars.Group2[4].Length > 0)
                {
                    debug += ",625";
                    debug += ",635";
                    groupSql = "Select DBF_NAME,FULL_NAME,COMMAND from RS_FIELD where FULL_NAME = '" + (vars.Group2[4].IndexOf(":") > 0 ? vars.Group2[4].Substring(0, vars.Group2[4].IndexOf(":")) : vars.Group2[4]).Replace("'", "''") + "'";
                    vars.oRS.CacheSize = 100;
                    vars.oRS.Open(groupSql, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug = "Error: Unable to find the Group Report Print Variable: " + vars.Group2[0];
                        vars.close();
                        vars = null;
                        return debug;
                    }
                    vars.oRS.MoveFirst();
                    vars.Group2[2] = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                    debug += ",660";
                    vars.Group2[5] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim();
                    if (vars.topbottom.ToUpper().Equals("B".ToUpper()) && !vars.Group1[0].ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified)
                    {
                        vars.Group2[5] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim().Replace("then ''", "then 'zzzzz*'");
                    }
                    vars.Group2[5] = GenFunc.RemoveComments(vars.Group2[5]).ToLower();
                    if (!vars.Group2[2].ToUpper().Equals(vars.cMaster.ToUpper()))
                    {
                        // Level 2 and level 3 aliases take their suffix from GroupN[6], where
                        // level 1 uses a fixed "1".
                        vars.Group2[5] = vars.Group2[5].Replace(vars.Group2[2].ToLower() + ".", vars.Group2[2].ToLower() + vars.Group2[6] + ".");
                    }
                    vars.oRS.Close();
                }
                else if (vars.Group2[0].Length > 0)
                {
                    groupSql = "Select DBF_NAME,FULL_NAME,COMMAND from RS_FIELD where FULL_NAME = '" + (vars.Group2[0].IndexOf(":") > 0 ? vars.Group2[0].Substring(0, vars.Group2[0].IndexOf(":")) : vars.Group2[0]).Replace("'", "''") + "'";
                    vars.oRS.Open(groupSql, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug = "Error: Unable to find the Group Report Variable: " + vars.Group2[0];
                        vars.close();
                        vars = null;
                        return debug;
                    }
                    vars.oRS.MoveFirst();
                    groupDbf = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim().ToUpper();
                    // Unlike level 1, OUTBOUND_TRACK is not in this list, so its fields go through
                    // the normal RS_FIELD command path.
                    if (!groupDbf.Equals("DR_ITEMS_CHKLIST") && !groupDbf.Equals("PEER_REVIEW") && !groupDbf.Equals("WORKFLOW"))
                    {
                        vars.Group2[2] = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                        debug += ",660";
                        vars.Group2[3] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim();
                        vars.Group2[3] = GenFunc.RemoveComments(vars.Group2[3].ToLower());
                        if (!vars.Group2[2].ToUpper().Equals(vars.cMaster.ToUpper()))
                        {
                            vars.Group2[3] = vars.Group2[3].Replace(vars.Group2[2].ToLower() + ".", vars.Group2[2].ToLower() + vars.Group2[6] + ".");
                        }
                    }
                    else
                    {
                        if (vars.Group2[3].ToUpper().IndexOf("DATE_RESPONSE") > -1)
                        {
                            vars.Group2[3] = "isnull(convert(char(10), " + vars.Group2[3] + ", 101),'')";
                        }
                        else if (vars.Group2[3].ToUpper().IndexOf("BOOL_RESPONSE") > -1)
                        {
                            vars.Group2[3] = "(case when " + vars.Group2[3] + "= 1 then 'yes' else 'no' end)";
                        }
                    }
                    // The level 2 grouping expression gets only the single-space "then ''"
                    // replacement; there is no CASE wrapping at this level.
                    if (vars.topbottom.ToUpper().Equals("B".ToUpper()) && !vars.Group1[0].ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified)
                    {
                        vars.Group2[3] = vars.Group2[3].Trim().Replace("then ''", "then 'zzzzz*'");
                    }
                    vars.oRS.Close();
                    vars.Group2[5] = vars.Group2[3];
                }
                debug += ",675";
                // Level 3 has no 'zzzzz*' handling in either branch, so its empty values are not
                // moved to the end.
                if (vars.Group3[0].Length > 0 && vars.Group3[4].Length > 0)
                {
                    debug += ",680";
                    debug += ",690";
                    groupSql = "Select DBF_NAME,FULL_NAME,COMMAND from RS_FIELD where FULL_NAME = '" + (vars.Group3[4].IndexOf(":") > 0 ? vars.Group3[4].Substring(0, vars.Group3[4].IndexOf(":")) : vars.Group3[4]).Replace("'", "''") + "'";
                    vars.oRS.CacheSize = 100;
                    vars.oRS.Open(groupSql, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug = "Error: Unable to find the Group Report Print Variable: " + vars.Group3[0];
                        vars.close();
                        vars = null;
                        return debug;
                    }
                    vars.oRS.MoveFirst();
                    vars.Group3[2] = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                    debug += ",710";
                    vars.Group3[5] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim();
                    vars.Group3[5] = GenFunc.RemoveComments(vars.Group3[5]).ToLower();
                    if (!vars.Group3[2].ToUpper().Equals(vars.cMaster.ToUpper()))
                    {
                        vars.Group3[5] = vars.Group3[5].Replace(vars.Group3[2].ToLower() + ".", vars.Group3[2].ToLower() + vars.Group3[6] + ".");
                    }
                    vars.oRS.Close();
                }
                else if (vars.Group3[0].Length > 0)
                {
                    // The lookup name is cut at the first colon, as at the other levels.
                    groupSql = "Select DBF_NAME,FULL_NAME,COMMAND from RS_FIELD where FULL_NAME = '" + (vars.Group3[0].IndexOf(":") > 0 ? vars.Group3[0].Substring(0, vars.Group3[0].IndexOf(":")) : vars.Group3[0]).Replace("'", "''") + "'";
                    vars.oRS.CacheSize = 100;
                    vars.oRS.Open(groupSql, vars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug = "Error: Unable to find the Group Report Print Variable: " + vars.Group3[0];
                        vars.close();
                        vars = null;
                        return debug;
                    }
                    vars.oRS.MoveFirst();
                    groupDbf = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim().ToUpper();
                    // Level 3 excludes the same three tables as level 2; for them the existing
                    // Group3[3] is only wrapped for date or yes/no display.
                    if (!groupDbf.Equals("DR_ITEMS_CHKLIST") && !groupDbf.Equals("PEER_REVIEW") && !groupDbf.Equals("WORKFLOW"))
                    {
                        vars.Group3[2] = vars.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                        debug += ",660";
                        vars.Group3[3] = vars.oRS.Fields["COMMAND"].Value.ToString().Trim();
                        vars.Group3[3] = GenFunc.RemoveComments(vars.Group3[3].ToLower());
                        if (!vars.Group3[2].ToUpper().Equals(vars.cMaster.ToUpper()))
                        {
                            vars.Group3[3] = vars.Group3[3].Replace(vars.Group3[2].ToLower() + ".", vars.Group3[2].ToLower() + vars.Group3[6] + ".");
                        }
                    }
                    else
                    {
                        if (vars.Group3[3].ToUpper().IndexOf("DATE_RESPONSE") > -1)
                        {
                            vars.Group3[3] = "isnull(convert(char(10), " + vars.Group3[3] + ", 101),'')";
                        }
                        else if (vars.Group3[3].ToUpper().IndexOf("BOOL_RESPONSE") > -1)
                        {
                            vars.Group3[3] = "(case when " + vars.Group3[3] + "= 1 then 'yes' else 'no' end)";
                        }
                    }
                    vars.oRS.Close();
                    vars.Group3[5] = vars.Group3[3];
                }
            }
            catch (Exception Exc)
            {
                // Errors in sorting, variable resolution or group lookup are returned together
                // with the trail so far.
                debug = "Error: " + Exc.Message.ToString() + " Debug: " + debug;
                return debug;
            }

            string cMasterLink = "";
            // cMasterLink names the table whose link column leads the SELECT and against which
            // filter re-application is matched. PVGRANTS maps to PVGRANT, the checklist-style
            // tables map to DR_CHK, and any other master is used as it is.
            if (vars.cMaster.ToUpper().Equals("PVGRANTS".ToUpper()))
            {
                cMasterLink = "PVGRANT";
            }
            else if (vars.cMaster.ToUpper().Equals("DR_ITEMS_CHKLIST".ToUpper()) || vars.cMaster.ToUpper().Equals("DR_ADDR_CHKLIST".ToUpper()) || vars.cMaster.ToUpper().Equals("WORKFLOW".ToUpper()) || vars.cMaster.ToUpper().Equals("CHAIRPORTAL".ToUpper()) || vars.cMaster.ToUpper().Equals("PEER_REVIEW".ToUpper()))
            { cMasterLink = "DR_CHK"; }
            else cMasterLink = vars.cMaster;

            // The column list starts with the link column, e.g. "DR_CHK.link"; each variable and
            // group column is appended after it.
            string cConstrainedOutput = cMasterLink + ".link";

            // Setting Up Procedures
            int ll_Ptr = 0;
            int l_ctrlended = 0;
            // A null first entry means there are no report variables. Starting the index at 9999
            // means the loop below does not run unless varList holds more than 9999 entries.
            if (vars.varList[0][0] == null)
            {
                l_ctrlended = 9999;
            }
            debug += ",720";

            try
            {
                int kj = l_ctrlended;
                // varList entries are used here as [0] name or error text, [1] table, [2] SQL
                // expression and [5] subtotal expression.
                while (kj < vars.varList.Length)
                {
                    debug = "h0" + kj.ToString();
                    // Variables that failed to resolve carry "Error: " in [0] and add no column.
                    if (!(vars.varList[kj][0].Length >= 7 && vars.varList[kj][0].Substring(0, 7).Equals("Error: ")))
                    {
                        //*Appended filter validation
                        //because the filter can be applied to another db we need to verify
                        //that it belongs to this db one more time.
                        if (vars.AppFilt == 1 && vars.FilterVars[0][0] != null)
                        {
                            for (int ie = 0; ie < vars.FilterVars.Length; ie++)
                            {
                                // A condition is added only for variables on the cMasterLink
                                // table, and only when GenFunc.relatedTables relates the filter's
                                // table to it. Each distinct condition is added once: the first
                                // call passes true, and later texts are skipped if outputAdds
                                // already contains them.
                                if (vars.varList[kj][1].ToUpper().Equals(cMasterLink.ToUpper()) && GenFunc.relatedTables(vars.FilterVars[ie][0].ToString(), vars.varList[kj][1].ToString().Trim()))
                                {
                                    if (outputAdds.Trim().Length == 0)
                                    {
                                        outputAdds += RSFilt.GetApplyFilter(vars.FilterVars[ie][3], vars.FilterVars[ie][2], true);
                                    }
                                    else
                                    {
                                        String temp = RSFilt.GetApplyFilter(vars.FilterVars[ie][3], vars.FilterVars[ie][2], false);
                                        if (outputAdds.IndexOf(temp) == -1)
                                        {
                                            outputAdds += temp;
                                        }
                                    }
                                }
                            }
                        }

                        // Only variables on the master table become SELECT columns here.
                        if (vars.varList[kj][1].ToUpper().Equals(vars.cMaster.ToUpper()))
                        {
                            debug += ",h5";
                            // A stored-procedure variable contributes every fifth comma-separated
                            // argument as a column. The name is skipped with 13 characters, one
                            // more than "STORED_PROC:" itself, and the text up to the first "(" is
                            // dropped.
                            if (vars.varList[kj][2].ToUpper().IndexOf("STORED_PROC:") > -1)
                            {
                                debug += ",h10";
                                //get stored procedure name and params
                                string tmpString = vars.varList[kj][2].Substring(vars.varList[kj][2].ToUpper().IndexOf("STORED_PROC:") + 13);
                                // Worked example: "a,b,c,d,e,f,g,h,i,j)" gives "e" on the first
                                // pass and "j" on the second, so for variable 3 the columns are "e
                                // as p30" and "j as p31".
                                tmpString = tmpString.Substring(tmpString.IndexOf("(") + 1);

                                string spCName = "p" + System.Convert.ToString(kj).Trim();
                                string tmpString2 = "";

                                // Each pass walks five fields and keeps the one at jj 4. On the
                                // last group the closing parenthesis ends it, tmpString becomes
                                // empty and the loop stops.
                                while (tmpString.Length > 0 && tmpString.IndexOf(",") > -1)
                                {
                                    debug += ",h15";
                                    // Setting jj to 5 inside the loop ends this pass early once no
                                    // comma is left.
                                    for (int jj = 0; jj < 5; jj++)
                                    {

                                        debug += ",h20";
                                        if (tmpString.IndexOf(",") < 0)
                                        {
                                            debug += ",h25";
                                            if (jj == 4)
                                            {
                                                debug += ",h30";
                                                tmpString2 = tmpString.Substring(0, tmpString.IndexOf(")")).Trim();
                                            }
                                            tmpString = "";
                                            jj = 5;
                                        }
                                        else
                                        {
                                            debug += ",h35";
                                            if (jj == 4)
                                            {
                                                debug += ",h40";
                                                tmpString2 = tmpString.Substring(0, tmpString.IndexOf(",")).Trim();
                                            }
                                            tmpString = tmpString.Substring(tmpString.IndexOf(",") + 1);
                                        }
                                    }

                                    debug += ",h45";
                                    // If a pass runs out of text before jj 4, tmpString2 still
                                    // holds the previous pass's value and that value is added
                                    // again.
                                    cConstrainedOutput += "," + tmpString2.Trim();
                                    // ll_Ptr is not reset per variable, so numbering continues
                                    // across all stored-procedure variables, e.g. p30, p31 and
                                    // then p52.
                                    cConstrainedOutput += " as " + spCName + System.Convert.ToString(ll_Ptr).Trim();
                                    ll_Ptr++;
                                }
                            }
                            else
                            {
                                debug += ",h50";
                                // A plain variable becomes "expression as c<index>", e.g. variable
                                // 4 becomes "... as c4". The c-prefixed aliases follow the
                                // variable's position in varList.
                                cConstrainedOutput += "," + vars.varList[kj][2].Trim();
                                cConstrainedOutput += " as c" + System.Convert.ToString(kj).Trim();
                                // Money columns also select their subtotal expression as
                                // "g<index>" when group subtotals are on and one is defined.
                                if (vars.varList[kj][2].IndexOf("convert(money") > -1 && vars.Group_Subtotal != 0 && vars.varList[kj][5].Length > 0)
                                {
                                    debug += ",h55";
                                    cConstrainedOutput += "," + vars.varList[kj][5].Trim();
                                    cConstrainedOutput += " as g" + System.Convert.ToString(kj).Trim();
                                }
                            }
                        }
                    }
                    kj++;
                }
                // Each defined level adds both its grouping column (grpN) and its print column
                // (print_grpN). When empty groups are not kept, an "is not null" test is also
                // collected for that level.
                if (vars.Group1[0].Length > 0)
                {
                    debug = "725";
                    // The record loop compares grp1 to detect breaks and prints print_grp1 in
                    // headers; the same pattern is used for grp2 and grp3.
                    cConstrainedOutput += "," + vars.Group1[3] + " as grp1";
                    cConstrainedOutput += "," + vars.Group1[5] + " as print_grp1";
                    // The conditions are joined with "and", e.g. " ((g1) is not null )  and  ((g2)
                    // is not null ) ".
                    if (vars.inclNotSpecified == false)
                    {
                        cSQL_Filter += " ((" + vars.Group1[3] + ") is not null ) ";
                    }
                }
                debug += ",730";
                if (vars.Group2[0].Length > 0)
                {
                    debug += ",735";
                    cConstrainedOutput += "," + vars.Group2[3] + " as grp2";
                    cConstrainedOutput += "," + vars.Group2[5] + " as print_grp2";
                    if (vars.inclNotSpecified == false)
                    {
                        if (cSQL_Filter.Length > 0)
                        {
                            cSQL_Filter += " and ";
                        }
                        cSQL_Filter += " ((" + vars.Group2[3] + ") is not null ) ";
                    }
                }
                if (vars.Group3[0].Length > 0)
                {
                    debug += ",740";
                    cConstrainedOutput += "," + vars.Group3[3] + " as grp3";
                    cConstrainedOutput += "," + vars.Group3[5] + " as print_grp3";
                    if (vars.inclNotSpecified == false)
                    {
                        if (cSQL_Filter.Length > 0)
                        {
                            cSQL_Filter += " and ";
                        }
                        cSQL_Filter += " ((" + vars.Group3[3] + ") is not null ) ";
                    }
                }
                int filtIndex = 0;
                // The group conditions are placed just before " ORDER". The keyword is WHERE when
                // the text before it has no " WHERE ", and AND otherwise. If cWhere contains no "
                // ORDER", the conditions are not added.
                filtIndex = cWhere.ToUpper().IndexOf(" ORDER");
                if (filtIndex > -1)
                {

                    string tmp, tmp2;
                    tmp = cWhere.Substring(0, filtIndex);
                    tmp2 = cWhere.Substring(filtIndex);
                    filtIndex = tmp.ToUpper().IndexOf(" WHERE ");
                    if (cSQL_Filter.Length > 0)
                    {
                        if (filtIndex == -1)
                        {
                            cSQL_Filter = " WHERE " + cSQL_Filter;
                        }
                        else
                        {
                            cSQL_Filter = " AND " + cSQL_Filter;
                        }
                    }
                    // Example: " left join x on ... order by a" with filter F becomes " left join
                    // x on ...  WHERE F  order by a".
                    cWhere = tmp + " " + cSQL_Filter + " " + tmp2;
                }

                // The re-applied filter text goes in at the same place, but it is added only when
                // the text before ORDER has no " WHERE ", or has one with no " AND " after it.
                filtIndex = cWhere.ToUpper().IndexOf(" ORDER");
                if (filtIndex > -1)
                {
                    string tmp, tmp2;
                    tmp = cWhere.Substring(0, filtIndex);
                    tmp2 = cWhere.Substring(filtIndex);
                    filtIndex = tmp.ToUpper().IndexOf(" WHERE ");
                    if (outputAdds.ToString().Length > 0)
                    {
                        if (filtIndex == -1)
                        {
                            outputAdds = " WHERE " + outputAdds;
                        }
                        else
                        {
                            outputAdds = " AND " + outputAdds;
                        }
                    }
                    // filtIndex is reused here: it ends as -1 when there is no WHERE, or when the
                    // WHERE clause contains no " AND ".
                    filtIndex = tmp.ToUpper().IndexOf(" WHERE ");
                    string t2 = "";
                    if (filtIndex > -1)
                    {
                        t2 = tmp.Substring(filtIndex);
                        filtIndex = t2.ToUpper().IndexOf(" AND ");

                    }
                    // Example: " where a=1 order by b" with condition C becomes " where a=1  AND C
                    // order by b"; " where a=1 and b=2 order by c" is left as it is.
                    if (filtIndex == -1 && outputAdds.Length > 0)
                    {
                        cWhere = tmp + " " + outputAdds + " " + tmp2;
                    }

                }
            }
            catch (NullReferenceException Exc)
            {
                this.debug = "Error:\t" + Exc.Message.ToString() + " Debug: " + debug;
                vars.close();
                vars = null;
                return this.debug;
            }
            catch (Exception Exc)
            {
                this.debug = "Error:\t" + Exc.Message.ToString() + " Debug: " + debug;
                vars.close();
                vars = null;
                return this.debug;
            }
            string tmpMerge = "";
            string rowMerge = "";
            // Columns that RSSort left in vars.SortCols are appended after all variable and group
            // columns.
            cConstrainedOutput += vars.SortCols;
            // The e-mail columns are read from the first row later on, so they must be in the
            // SELECT before the data shape runs.
            string emailSelect = GenFunc.addSubSelectColumn(vars, emailSql, emailName, OtherData);
            if (!emailSelect.Equals("") && preview != "TRUE")
            {
                // Text containing "select" is used as a scalar subquery; anything else is treated
                // as a column expression with '' in place of null.
                if (emailSelect.ToLower().IndexOf("select") > -1)
                    cConstrainedOutput += ", (" + emailSelect + ") as SendLetterEmail";
                else
                    cConstrainedOutput += ", isnull(" + emailSelect + ", '') as SendLetterEmail";

                // The attachment name is built from the master link, e.g. link 123 gives
                // "Letter123.rtf", or "Letter123.pdf" when pdf_format is set.
                if (!vars.PDF_Format)
                    cConstrainedOutput += ", 'Letter' + rtrim(ltrim(cast(" + vars.cMaster + ".link as varchar(15)))) + '.rtf' as LetterNameEmail";
                else
                    cConstrainedOutput += ", 'Letter' + rtrim(ltrim(cast(" + vars.cMaster + ".link as varchar(15)))) + '.pdf' as LetterNameEmail";
            }
            else
            {
                // Without an address column, or in preview, e-mailing is turned off even if the
                // report asked for it.
                vars.EmailLetter = false;
            }

            try
            {
                debug += ",755";
                try
                {
                    debug += ",760";
                    // oRS may already be closed after the group lookups, so a failing Close is
                    // ignored.
                    vars.oRS.Close();
                }
                catch (Exception Exc1)
                {
                    debug += ",765";
                }
                debug += ",780";
                if (vars.cTableName.Trim().Length == 0)
                {
                    // A filter without a result table selects link -999, a value used to get an
                    // empty result.
                    master = "Select " + cConstrainedOutput + " from " + vars.cMaster + " where " + vars.cMaster.Trim() + ".link = -999";
                }
                else
                {
                    // Filter type 15 restricts the master to the SqlIn link list. Outside HTML
                    // mode the last, plain form is always used.
                    if (filtType == 15)
                    {
                        // When the sort text has the "(select top 1 sp.last_refer" subquery, the
                        // link list is placed in a WHERE in front of the whole sort text.
                        if (cWhere.ToLower().IndexOf("(select top 1 sp.last_refer ") > -1 && !vars.html_format.Trim().Equals(""))
                        {
                            master = "Select " + cConstrainedOutput + " from " + vars.cMaster + " where " + vars.cMaster.Trim() + ".link in (" + GenFunc.QueryOtherData(OtherData, "SqlIn") + ") " + cWhere + " ";
                        }
                        else if (cWhere.ToUpper().IndexOf("WHERE") > -1 && !vars.html_format.Trim().Equals(""))
                        {
                            // The link test goes just after "WHERE ", e.g. " where x=1 order by y"
                            // becomes " where dr_chk.link in (1,2) and x=1 order by y".
                            cWhere = cWhere.Insert(cWhere.ToUpper().IndexOf("WHERE") + 6, vars.cMaster.Trim() + ".link in (" + GenFunc.QueryOtherData(OtherData, "SqlIn") + ") and ");
                            master = "Select " + cConstrainedOutput + " from " + vars.cMaster + " " + cWhere;
                        }
                        else if (cWhere.ToUpper().IndexOf("LEFT JOIN") > -1 && !vars.html_format.Trim().Equals(""))
                        {
                            // For joins without a WHERE, the clause is inserted before the
                            // lowercase "order by"; this search is case-sensitive, unlike the
                            // others.
                            String tempCWhere = cWhere;
                            int index = cWhere.IndexOf("order by");
                            // The link list goes in as written in SqlIn, e.g. "'1','2'", inside
                            // "link in (...)".
                            cWhere = tempCWhere.Insert(index, " where " + vars.cMaster.Trim() + ".link in (" + GenFunc.QueryOtherData(OtherData, "SqlIn") + ") ");
                            master = "Select " + cConstrainedOutput + " from " + vars.cMaster.Trim() + " " + cWhere.Trim();
                        }
                        else
                        {
                            master = "Select " + cConstrainedOutput + " from " + vars.cMaster + " where " + vars.cMaster.Trim() + ".link in (" + GenFunc.QueryOtherData(OtherData, "SqlIn") + ") " + cWhere + " ";
                        }
                    }
                    else
                    {
                        // Other filter types join the result table to the master on link. DISTINCT
                        // is added for VORGANIZATIONS, or when vars.otherData exactly matches one
                        // of the listed TO_DBF conditions.
                        if (vars.cMaster.ToUpper().Equals("VORGANIZATIONS".ToUpper()) || vars.otherData.ToUpper().Equals("TO_DBF = 'PVGRANTS'".ToUpper()) || vars.otherData.ToUpper().Equals("TO_DBF = 'DR_ITEMS_CHKLIST'".ToUpper()) || vars.otherData.ToUpper().Equals("TO_DBF = 'WORKFLOW'".ToUpper()) || vars.otherData.ToUpper().Equals("TO_DBF = 'CHAIRPORTAL'".ToUpper()))
                        {
                            master = "Select distinct " + cConstrainedOutput + " from " + vars.cTableName + " join " + vars.cMaster + " on " + vars.cMaster + ".link=" + vars.cTableName + ".link " + cWhere;
                        }
                        else
                        {
                            master = "Select " + cConstrainedOutput + " from " + vars.cTableName + " join " + vars.cMaster + " on " + vars.cMaster + ".link=" + vars.cTableName + ".link " + cWhere;
                        }
                    }
                }
                debug += ",785";
                // The override replaces everything from the last "order by" onward and is appended
                // as given, so it must include its own ORDER BY. If no "order by" is found, the
                // override is ignored.
                if (OrderByOveride != "")
                {
                    if (master.ToLower().LastIndexOf("order by") > -1)
                    {
                        // LastIndexOf is used so that an "order by" inside a subquery earlier in
                        // the statement is not cut.
                        master = master.Substring(0, master.ToLower().LastIndexOf("order by"));
                        master += OrderByOveride;
                    }
                }
                try
                {
                    debug += ",790";
                    string masterTable = vars.cMaster;
                    int Statusc = 0;
                    // Each setter returns 0 on success. The && chain stops at the first failure
                    // and goes to the error branch, which lists the SQL that was generated.
                    if (vars.oMergeData.SetServerName(cServer) == 0 && vars.oMergeData.SetDatabaseName(cDatabase) == 0 && vars.oMergeData.SetMasterTable(masterTable, master) == 0)
                    {
                        // RunDataShape returning -1 ends the run with an empty string, and no
                        // error text is given.
                        Statusc = vars.oMergeData.RunDataShape();
                        if (Statusc == -1)
                        {
                            return "";
                        }
                        // From here on vars.oRS is the data shape's master recordset, so the
                        // helpers that receive vars work on the current report row.
                        vars.oRS = vars.oMergeData.GetRS(-1);
                    }
                    else
                    {
                        // The error message lists the master SQL and each child SQL, separated by
                        // HTML line breaks.
                        string childSql = "Master: " + master + "<br><br>";
                        for (int ci = 0; ci < vars.oMergeData.GetChildCount(); ci++)
                        {
                            childSql += "Child" + System.Convert.ToString(ci) + ": " + vars.oMergeData.GetChildSQL(ci) + "<br><br>";
                        }
                        string errorOut = "Error: problem generating DataShape <br><br>" + childSql + " <br> Debug: " + debug;
                        vars.close();
                        vars = null;
                        return errorOut;
                    }
                }
                catch (Exception Exc)
                {
                    debug += ",795";
                    string childSql = "Master: " + master + "<br><br>";
                    for (int ci = 0; ci < vars.oMergeData.GetChildCount(); ci++)
                    {
                        childSql += "Child" + System.Convert.ToString(ci) + ": " + vars.oMergeData.GetChildSQL(ci) + "<br><br>";
                    }
                    string errorOut = "Error:   " + Exc.Message.ToString() + "<br><br>" + childSql + " <br> Debug: " + debug;
                    vars.close();
                    vars = null;
                    return errorOut;
                }


                debug += ",800";


                // The asterisk value never matches real data. The first row therefore always
                // counts as a change, and the count lines are skipped while a level still holds
                // it, because there is no previous group to close.
                string currGroup1 = "************";
                int cCtrGroup1 = 0;
                string currGroup2 = "************";
                int cCtrGroup2 = 0;
                string currGroup3 = "************";
                int cCtrGroup3 = 0;
                bool nextRec = true;
                bool headerA = false;
                bool headerB = false;
                bool headerC = false;
                bool rowAppended = false;
                string newGroup1 = "";
                string newGroup2 = "";
                string newGroup3 = "";
                bool group1Changed = false;
                bool group2Changed = false;
                bool group3Changed = false;
                bool nextIteration = false;
                debug += ",805";
                // cRecordCount counts every row the loop visits, including the checklist rows it
                // skips, and it supplies the grand total.
                int cRecordCount = 0;
                // skipMerge suppresses the merged row for records whose group value is empty while
                // empty groups are not kept.
                bool skipMerge = false;
                int notSpecifiedCount = 0;
                // nSpecifiedSave numbers the HTML group rows and element ids (group1, div1, ...).
                // Any value above 1 means a previous group cell is open and must be closed first.
                int nSpecifiedSave = 1;

                // An empty result skips the loop. RTF output then still gets the closing blank
                // lines and the post-table text.
                if (!vars.oRS.EOF)
                {
                    // RTF mode prints the pre-table once before all rows; HTML mode prints it
                    // inside each group's cell instead.
                    if (vars.html_format.Trim().Equals(""))
                    {
                        outBuffer.Append(GenFunc.eachLetter(letterPreTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights));
                    }

                    // The post-table text is merged now, while the recordset is on its first row,
                    // and is appended only at the very end.
                    postTable = GenFunc.eachLetter(letterPostTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights);
                    if (vars.EmailLetter)
                    {
                        vars.EmailMessage = GenFunc.eachLetter(vars.EmailMessage, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights);
                        vars.EmailSubject = GenFunc.eachLetter(vars.EmailSubject, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights);
                        // The recipient address and attachment name come from the first row only,
                        // since one e-mail is sent for the whole run.
                        emailColumn = vars.oRS.Fields["SendLetterEmail"].Value.ToString().Trim();
                        emailFile = vars.oRS.Fields["LetterNameEmail"].Value.ToString().Trim();
                    }

                    if (!vars.html_format.Trim().Equals(""))
                    {
                        // All HTML groups go into one container table that is closed just before
                        // the HTML return.
                        outBuffer.Append("<table id='container' class='container'>");
                    }
                    while (!vars.oRS.EOF)
                    {
                        // Each visited row adds its quoted link to sqlInOrdered, giving the caller
                        // the output order.
                        if (vars.oRS.Fields["link"] != null) sqlInOrdered += "'" + vars.oRS.Fields["link"].Value.ToString() + "',";
                        cRecordCount++;
                        debug = "aa" + cRecordCount.ToString();
                        debug += ",ag";
                        newGroup1 = "";
                        newGroup2 = "";
                        newGroup3 = "";
                        group1Changed = false;
                        group2Changed = false;
                        group3Changed = false;
                        try
                        {
                            // Checklist sorts produce rows with drchklink -1, which are skipped.
                            // Recordsets without that column throw, and the exception is ignored.
                            if (vars.isSortChklist && vars.oRS.Fields["drchklink"].Value.ToString().Trim().Equals("-1"))
                            {
                                vars.oRS.MoveNext();
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Levels are checked from 3 to 1. Each defined level overwrites skipMerge,
                        // so the outermost defined level decides: an empty group 3 value with
                        // group 1 "A" still merges the row.
                        if (vars.Group3[0].Length > 0)
                        {
                            debug += ",ah";
                            newGroup3 = vars.oRS.Fields["grp3"].Value.ToString();
                            if (newGroup3 != null)
                            {
                                newGroup3 = newGroup3.Trim();
                            }
                            // Group values are compared case-insensitively, so "Cardiology" after
                            // "CARDIOLOGY" is not a break; the null checks cover a null on either
                            // side.
                            group3Changed = (currGroup3 != null || newGroup3 != null) && ((currGroup3 == null) != (newGroup3 == null) || !currGroup3.ToUpper().Equals(newGroup3.ToUpper()));
                            debug += ",ai";
                            // notSpecifiedCount goes up once for each level with an empty value on
                            // the row.
                            if (newGroup3.ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified != true)
                            {
                                skipMerge = true;
                                notSpecifiedCount++;
                            }
                            else
                            {
                                skipMerge = false;
                            }
                        }

                        if (vars.Group2[0].Length > 0)
                        {
                            newGroup2 = vars.oRS.Fields["grp2"].Value.ToString();
                            if (newGroup2 != null)
                            {
                                newGroup2 = newGroup2.Trim();
                            }
                            group2Changed = (currGroup2 != null || newGroup2 != null) && ((currGroup2 == null) != (newGroup2 == null) || !currGroup2.ToUpper().Equals(newGroup2.ToUpper()));
                            debug += ",aj";
                            if (newGroup2.ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified != true)
                            {
                                skipMerge = true;
                                notSpecifiedCount++;
                            }
                            else
                            {
                                skipMerge = false;
                            }
                        }

                        if (vars.Group1[0].Length > 0)
                        {
                            newGroup1 = vars.oRS.Fields["grp1"].Value.ToString();
                            if (newGroup1 != null)
                            {
                                newGroup1 = newGroup1.Trim();
                            }
                            group1Changed = (currGroup1 != null || newGroup1 != null) && ((currGroup1 == null) != (newGroup1 == null) || !currGroup1.ToUpper().Equals(newGroup1.ToUpper()));
                            if (newGroup1.ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified != true)
                            {
                                skipMerge = true;
                                notSpecifiedCount++;
                            }
                            else
                            {
                                skipMerge = false;
                            }
                            debug += ",ak";
                        }

                        debug += ",al";
                        // A change at any level triggers break processing. The previous group is
                        // closed from the innermost level outward, then the new headers are set
                        // up.
                        if (group1Changed || group2Changed || group3Changed)
                        {
                            debug += "am";
                            // nextIteration is true from the second row on, when there is a
                            // previous group to close; the first row only opens groups.
                            if (cRecordCount > 1)
                            {
                                nextIteration = true;
                            }
                            else
                            {
                                nextIteration = false;
                            }
                            // A ":++" marker in the table row template asks for subtotal rows.
                            // eachLetter is called with true and the level number to produce the
                            // row that closes that group, in RTF mode only.
                            if (letterTable.IndexOf(":++") > -1)
                            {
                                // The level 3 subtotal is printed on any change, because a change
                                // at an outer level also ends the inner group.
                                if (vars.Group3[0].Length > 0 && vars.Group_Subtotal != 0 && (currGroup3 == null || !currGroup3.ToUpper().Equals("************".ToUpper())))
                                {
                                    if (nextIteration)
                                    {
                                        if (vars.html_format.Trim().Equals(""))
                                        {
                                            rowMerge = GenFunc.eachLetter(letterTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights, true, 3);
                                            outBuffer.Append(rowMerge);
                                        }
                                    }
                                }
                                if (vars.Group2[0].Length > 0 && vars.Group_Subtotal != 0 && (currGroup2 == null || !currGroup2.ToUpper().Equals("************".ToUpper())))
                                {
                                    if (group2Changed)
                                    {
                                        if (nextIteration)
                                        {
                                            if (vars.html_format.Trim().Equals(""))
                                            {
                                                rowMerge = GenFunc.eachLetter(letterTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights, true, 2);
                                                outBuffer.Append(rowMerge);
                                            }
                                        }
                                    }
                                }
                                if (vars.Group1[0].Length > 0 && vars.Group_Subtotal != 0 && (currGroup1 == null || !currGroup1.ToUpper().Equals("************".ToUpper())))
                                {
                                    if (group1Changed)
                                    {
                                        if (nextIteration)
                                        {
                                            if (vars.html_format.Trim().Equals(""))
                                            {
                                                rowMerge = GenFunc.eachLetter(letterTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights, true, 1);
                                                outBuffer.Append(rowMerge);
                                            }
                                        }
                                    }
                                }
                            }

                            // The count line for the closing level 3 group uses the old currGroup3
                            // value, e.g. group "East" with 4 rows prints " East: 4 Records".
                            if (vars.Group3[0].Length > 0 && vars.Group_Subtotal != 0 && (currGroup3 == null || !currGroup3.ToUpper().Equals("************".ToUpper())))
                            {
                                debug += "an";
                                if (nextIteration)
                                {
                                    if (vars.html_format.Trim().Equals(""))
                                    {
                                        outBuffer.Append(RTFDoc.getBlankLines(0));
                                    }
                                    nextIteration = false;
                                }
                                // A blank previous value is labelled "Not Specified" only when
                                // empty groups are kept.
                                if ((currGroup3 == null || currGroup3.ToUpper().Equals("".ToUpper())) && vars.inclNotSpecified)
                                {
                                    debug += "ao";

                                    tmpMerge = (" Not Specified: ");
                                }
                                else
                                {
                                    debug += ",ap";

                                    tmpMerge = (" " + currGroup3.Trim() + ": ");
                                }

                                // " : " means a blank group while empty groups are not kept; such
                                // groups get no count line.
                                if (!tmpMerge.ToUpper().Equals(" : ".ToUpper()))
                                {
                                    tmpMerge += System.Convert.ToString(cCtrGroup3).Trim() + " Records";
                                    outBuffer.Append("  " + myRTF.MergeGroupFont3(tmpMerge));
                                    outBuffer.Append(" \\par ");
                                }
                                debug += ",aq";
                            }

                            debug += ",au";
                            // Level 3 restarts on any break: its counter goes back to 1 for the
                            // current row and its header is requested.
                            headerC = true;
                            cCtrGroup3 = 1;
                            currGroup3 = newGroup3;
                            // Level 2 closes and restarts only if level 2 or level 1 changed. When
                            // only level 3 changed, the outer counters just count this row.
                            if (group2Changed || group1Changed)
                            {
                                debug += ",av";
                                if (vars.Group2[0].Length > 0 && vars.Group_Subtotal != 0 && (currGroup2 == null || !currGroup2.ToUpper().Equals("************".ToUpper())))
                                {
                                    debug += ",aw";
                                    nextIteration = true;
                                    if (nextIteration == true)
                                    {
                                        if (vars.html_format.Trim().Equals(""))
                                        {
                                            outBuffer.Append(RTFDoc.getBlankLines(0));
                                        }
                                        nextIteration = false;
                                    }

                                    // The level 2 label follows the same rules as level 3, with
                                    // one leading space instead of two.
                                    if ((currGroup2 == null || currGroup2.ToUpper().Equals("".ToUpper())) && vars.inclNotSpecified)
                                    {
                                        debug += ",ax";

                                        tmpMerge = (" Not Specified: ");
                                    }
                                    else
                                    {
                                        debug += ",ay";

                                        tmpMerge = (" " + currGroup2.Trim() + ": ");
                                    }

                                    if (!tmpMerge.ToUpper().Equals(" : ".ToUpper()))
                                    {
                                        tmpMerge += System.Convert.ToString(cCtrGroup2).Trim() + " Records";
                                        outBuffer.Append(" " + myRTF.MergeGroupFont2(tmpMerge));
                                        outBuffer.Append(" \\par ");
                                    }
                                }

                                // currGroup2 is updated before the header code runs, so the header
                                // shows the group starting at this row.
                                headerB = true;
                                cCtrGroup2 = 1;
                                currGroup2 = newGroup2;

                                // Level 1 closes and restarts only on its own change; otherwise
                                // its counter counts this row.
                                if (group1Changed)
                                {
                                    debug += ",be";
                                    if (vars.Group1[0].Length > 0 && vars.Group_Subtotal != 0 && (currGroup1 == null || !currGroup1.ToUpper().Equals("************".ToUpper())))
                                    {
                                        debug += ",bf";
                                        if (nextIteration)
                                        {
                                            if (vars.html_format.Trim().Equals(""))
                                            {
                                                outBuffer.Append(RTFDoc.getBlankLines(0));
                                                nextIteration = false;
                                            }
                                        }

                                        // && binds tighter than ||, so a null value is always
                                        // labelled "Not Specified", while an empty value is
                                        // labelled that way only when empty groups are kept.
                                        if (currGroup1 == null || currGroup1.ToUpper().Equals("".ToUpper()) && vars.inclNotSpecified)
                                        {
                                            debug += ",bg";
                                            tmpMerge = ("Not Specified: ");
                                        }
                                        else
                                        {
                                            debug += ",bh";
                                            tmpMerge = (currGroup1.Trim() + ": ");
                                        }
                                        // Level 1 labels have no leading space, so the blank case
                                        // is ": "; it gets no count line.
                                        if (!tmpMerge.ToUpper().Equals(": ".ToUpper()))
                                        {
                                            tmpMerge += System.Convert.ToString(cCtrGroup1).Trim() + " Records";
                                            outBuffer.Append(myRTF.MergeGroupFont1(tmpMerge));
                                            outBuffer.Append("\\par ");
                                        }
                                    }
                                    headerA = true;
                                    cCtrGroup1 = 1;
                                    currGroup1 = newGroup1;
                                }
                                else
                                {
                                    // Level 2 changed but level 1 did not, so only level 1's count
                                    // grows.
                                    debug += ",bm";
                                    cCtrGroup1++;
                                }
                            }
                            else
                            {
                                // Only level 3 changed, so the two outer groups continue and count
                                // this row.
                                debug += ",bn";
                                cCtrGroup2++;
                                cCtrGroup1++;
                            }

                        }
                        else
                        {
                            // No break: the row belongs to the current group at every level.
                            debug += ",bo";
                            cCtrGroup3++;
                            cCtrGroup2++;
                            cCtrGroup1++;
                        }

                        //If needed a header is generated here.
                        if (headerA || headerB || headerC)
                        {
                            // RTF separates the new group with a blank line. HTML instead closes
                            // the previous group's table part with the raw post-table text, except
                            // before the first group.
                            if (vars.html_format.Trim().Equals(""))
                            {
                                outBuffer.Append(RTFDoc.getBlankLines(0));
                            }
                            else
                            {
                                if (!(nSpecifiedSave == 1))
                                {
                                    outBuffer.Append(letterPostTable);
                                }
                            }
                            if (cRecordCount > 1)
                            {
                                debug += ",br";
                                // A break on any level whose PAGE flag is "true" starts a new
                                // page. Otherwise GroupSp blank lines are added; neither happens
                                // before the first record.
                                if (headerA && vars.Group1[1].ToUpper().Equals("true".ToUpper()) || headerB && vars.Group2[1].ToUpper().Equals("true".ToUpper()) || headerC && vars.Group3[1].ToUpper().Equals("true".ToUpper()))
                                {
                                    debug += ",bs";
                                    if (vars.html_format.Trim().Equals(""))
                                    {
                                        outBuffer.Append(" \\page ");
                                    }
                                }
                                else
                                {
                                    debug += ",bt";
                                    if (vars.html_format.Trim().Equals(""))
                                    {
                                        outBuffer.Append(RTFDoc.getBlankLines(vars.GroupSp));
                                    }
                                }
                            }
                            // currGroup1 already holds this row's value, so the header names the
                            // new group.
                            if (headerA && vars.Group1[0].Length > 0)
                            {
                                debug += ",bv";
                                if (currGroup1 == null && vars.inclNotSpecified)
                                {
                                    debug += ",bw";

                                    newGroup1 = ("Not Specified");
                                    headerA = false;
                                }
                                else
                                {
                                    debug += ",bx";

                                    if (currGroup1 != null)
                                    {
                                        newGroup1 = (currGroup1);
                                    }
                                    else
                                    {
                                        newGroup1 = ("");
                                    }
                                }
                                // Null, empty, 'zzzzz*' and values starting with "12/31/9999" all
                                // print as "Not Specified", but only when empty groups are kept;
                                // otherwise the print column's value is shown.
                                if (currGroup1 == null && vars.inclNotSpecified)
                                {
                                    outBuffer.Append(myRTF.MergeGroupFont1("Not Specified \\par "));
                                }
                                else if (((currGroup1 == null || currGroup1.ToUpper().Equals("".ToUpper()) || currGroup1.ToUpper().Equals("zzzzz*".ToUpper())) && vars.inclNotSpecified))
                                {
                                    outBuffer.Append(myRTF.MergeGroupFont1("Not Specified \\par "));
                                }
                                else if ((currGroup1 == null || currGroup1.ToUpper().Equals("".ToUpper()) || currGroup1.StartsWith("12/31/9999")) && vars.inclNotSpecified)
                                {
                                    outBuffer.Append(myRTF.MergeGroupFont1("Not Specified \\par "));
                                }
                                else if (currGroup1 != null)
                                {
                                    // HTML opens one table row per level 1 group. The header cell
                                    // gets the group id and, with ShowHide, a click handler and an
                                    // image.
                                    if (!vars.html_format.Trim().Equals(""))
                                    {
                                        // Group cells after the first close the previous group's
                                        // body cell before opening a new one.
                                        if (nSpecifiedSave > 1)
                                        {
                                            outBuffer.Append("</td></tr>");
                                        }
                                        // Example for the second group: "<tr><td id='group2'><div
                                        // id='2' class='group' ...>", followed by a body cell with
                                        // id "div2", hidden at first when ShowHide is on.
                                        outBuffer.Append("<tr><td id='group" + nSpecifiedSave + "'><div id='" + nSpecifiedSave + "' class='group' ");
                                        if (ShowHide)
                                        {
                                            outBuffer.Append(" style='cursor:hand' onclick='javascript:showHide(this.id)'>&nbsp;<img id='showHideImage" + nSpecifiedSave + "' src='closed.gif'>&nbsp;");
                                        }
                                        else
                                        {
                                            outBuffer.Append(">");
                                        }
                                        // The header text comes from print_grp1, while group
                                        // breaks are detected on grp1, so the displayed label may
                                        // differ from the grouping value.
                                        outBuffer.Append(vars.oRS.Fields["print_grp1"].Value.ToString() + "</div></td></tr>" +
                                            "<tr><td id='div" + nSpecifiedSave + "'");
                                        if (ShowHide)
                                        {
                                            outBuffer.Append(" style='display:none' ");
                                        }
                                        outBuffer.Append(">");
                                        // In HTML mode each group's body starts with the pre-table
                                        // text merged against the group's first row.
                                        outBuffer.Append(GenFunc.eachLetter(letterPreTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights));
                                        nSpecifiedSave++;
                                    }
                                    else
                                    {
                                        outBuffer.Append(myRTF.MergeGroupFont1(vars.oRS.Fields["print_grp1"].Value.ToString()) + " \\par ");
                                    }
                                }

                                headerA = false;
                            }

                            debug += ",by";
                            // Level 2 headers follow the level 1 rules, using the level 2 font and
                            // a leading space.
                            if (headerB && vars.Group2[0].Length > 0)
                            {
                                debug += ",bz";
                                if (currGroup2 == null && vars.inclNotSpecified)
                                {
                                    debug += ",ca";

                                    newGroup2 = (" Not Specified");
                                    headerB = false;
                                }
                                else
                                {
                                    debug += ",cb";

                                    if (currGroup2 != null)
                                    {
                                        newGroup2 = (" " + currGroup2);
                                    }
                                    else
                                    {
                                        newGroup2 = ("");
                                    }
                                }


                                if (currGroup2 == null && vars.inclNotSpecified)
                                {
                                    outBuffer.Append(" " + myRTF.MergeGroupFont2("Not Specified \\par "));
                                }
                                else if (((currGroup2 == null || currGroup2.ToUpper().Equals("".ToUpper()) || currGroup2.ToUpper().Equals("zzzzz*".ToUpper())) && vars.inclNotSpecified))
                                {
                                    outBuffer.Append(" " + myRTF.MergeGroupFont2("Not Specified \\par "));
                                }
                                else if ((currGroup2 == null || currGroup2.ToUpper().Equals("".ToUpper()) || currGroup2.StartsWith("12/31/9999")) && vars.inclNotSpecified)
                                {
                                    outBuffer.Append(" " + myRTF.MergeGroupFont2("Not Specified \\par "));
                                }
                                else if (currGroup2 != null)
                                {
                                    // The printed value is taken from print_grp2 on the current
                                    // row.
                                    outBuffer.Append(" " + myRTF.MergeGroupFont2(vars.oRS.Fields["print_grp2"].Value.ToString()) + " \\par ");
                                }
                                headerB = false;

                            }
                            // Level 3 headers use the level 3 font for real values; the "Not
                            // Specified" branches use the level 2 font.
                            if (headerC && vars.Group3[0].Length > 0)
                            {
                                debug += ",cc";
                                if (currGroup3 == null && vars.inclNotSpecified)
                                {
                                    debug += ",cd";

                                    newGroup3 = (" Not Specified");
                                    headerC = false;
                                }
                                else
                                {
                                    debug += ",ce";

                                    if (currGroup3 != null)
                                    {
                                        newGroup3 = (" " + currGroup3);
                                    }
                                    else
                                    {
                                        newGroup3 = ("");
                                    }
                                }

                                if (currGroup3 == null && vars.inclNotSpecified)
                                {
                                    outBuffer.Append(" " + myRTF.MergeGroupFont2("Not Specified \\par "));
                                }
                                else if ((currGroup3 == null || currGroup3.ToUpper().Equals("".ToUpper()) || currGroup3.ToUpper().Equals("zzzzz*".ToUpper())) && vars.inclNotSpecified)
                                {
                                    outBuffer.Append(" " + myRTF.MergeGroupFont2("Not Specified \\par "));
                                }
                                else if ((currGroup3 == null || currGroup3.ToUpper().Equals("".ToUpper()) || currGroup3.StartsWith("12/31/9999")) && vars.inclNotSpecified)
                                {
                                    outBuffer.Append(" " + myRTF.MergeGroupFont2("Not Specified \\par "));
                                }
                                else if (currGroup3 != null)
                                {
                                    outBuffer.Append("  " + myRTF.MergeGroupFont3(vars.oRS.Fields["print_grp3"].Value.ToString()) + " \\par ");
                                }
                                headerC = false;

                            }
                            // All header flags are cleared so that the next row prints headers
                            // only on its own breaks.
                            headerA = false;
                            headerB = false;
                            headerC = false;
                        }
                        else if (vars.Group1[0].Length <= 0 && vars.Group2[0].Length <= 0 && vars.Group3[0].Length <= 0)
                        {
                            // Without any grouping, HTML opens one row and prints the pre-table
                            // once; nSpecifiedSave moves past 1 so this does not repeat.
                            if (!vars.html_format.Trim().Equals("") && nSpecifiedSave <= 1)
                            {
                                outBuffer.Append("<tr><td>");
                                outBuffer.Append(GenFunc.eachLetter(letterPreTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights));
                                nSpecifiedSave++;
                            }
                        }

                        debug += ",cp";
                        // Rows in an empty, excluded group are not merged, so the previous
                        // rowMerge is not reused either.
                        if (!skipMerge)
                        {
                            rowMerge = GenFunc.eachLetter(letterTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights);
                        }

                        rowAppended = false;
                        // The table header text is appended before every row, including rows whose
                        // merge is skipped.
                        outBuffer.Append(letterTableHeader);
                        if (!skipMerge) outBuffer.Append(rowMerge);
                        rowAppended = true;

                        // The cursor moves on before the write, so the next pass and the final
                        // totals see the following row.
                        vars.oRS.MoveNext();
                        nextRec = false;

                        debug += ",dt";
                        // Outside REAL mode the buffered text joins outputRTFString. REAL mode
                        // leaves outputRTFString without the buffer, so only text placed there
                        // earlier is written.
                        if (!vars.html_format.Trim().Equals("REAL")) outputRTFString += outBuffer.ToString();
                        rtfSize += outputRTFString.Length;
                        vars.oCmd.CommandType = CommandTypeEnum.adCmdText;
                        // code.write with offset len(code) and length 0 appends to the end of the
                        // column, so the TemporaryRTF row grows record by record. Single quotes
                        // are doubled for the SQL literal.
                        vars.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('" + outputRTFString.Replace("'", "''") + "', len(code), 0) WHERE link = " + rtfOutLink;
                        vars.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
                        // After each write the pending string is emptied, so the header and the
                        // filter block go out only once.
                        outputRTFString = "";
                        // RTF mode clears the buffer after each write; HTML mode keeps it for the
                        // final return.
                        if (vars.html_format.Trim().Equals(""))
                        {
                            outBuffer.Length = 0;
                        }
                        debug += ",dx";
                    }
                }
                // HTML mode returns here, before the totals section below.
                if (!vars.html_format.Trim().Equals(""))
                {
                    outBuffer.Append("</table>");
                    vars.close();
                    vars = null;
                    // The HTML result is the letter header, the group table, the closing of the
                    // last group cell, the raw post-table text and the footer.
                    return letterHeader + outBuffer.ToString() + "</td></tr>" + letterPostTable + letterFooter;
                }

                debug = ",855";
                // After the last row the final groups still need closing, so the ":++" subtotal
                // rows are produced for every defined level, innermost first.
                if (letterTable.IndexOf(":++") > -1)
                {
                    if (vars.Group_Subtotal != 0 && (vars.Group3[0].Length > 0 || vars.Group2[0].Length > 0 || vars.Group1[0].Length > 0))
                    {
                        if (vars.Group3[0].Length > 0)
                        {
                            rowMerge = GenFunc.eachLetter(letterTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights, true, 3);
                            outBuffer.Append(rowMerge);
                        }
                        if (vars.Group2[0].Length > 0)
                        {
                            rowMerge = GenFunc.eachLetter(letterTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights, true, 2);
                            outBuffer.Append(rowMerge);
                        }
                        if (vars.Group1[0].Length > 0)
                        {
                            rowMerge = GenFunc.eachLetter(letterTable, vars, cOutput, VerSetTable, OtherData, cStatistic, ReportType, rights, true, 1);
                            outBuffer.Append(rowMerge);
                        }
                    }
                }


                // One blank line separates the last row from the closing counts.
                outBuffer.Append(RTFDoc.getBlankLines(0));

                // The loop only closes a group when the next one starts, so the last group at each
                // level gets its count line here.
                if (vars.Group_Subtotal != 0 && (vars.Group3[0].Length > 0 || vars.Group2[0].Length > 0 || vars.Group1[0].Length > 0))
                {
                    if (vars.Group3[0].Length > 0)
                    {
                        debug += ",880";
                        // A level that never saw a row still holds the asterisk value and gets no
                        // count line.
                        if (currGroup3 == null || !currGroup3.ToUpper().Equals("************".ToUpper()))
                        {
                            debug += ",885";

                            if ((currGroup3 == null || currGroup3.ToUpper().Equals("".ToUpper()) || currGroup3.ToUpper().Equals("zzzzz*".ToUpper())) && vars.inclNotSpecified)
                            {
                                debug += ",890";

                                tmpMerge = (" Not Specified: ");
                            }
                            else if (((currGroup3 == null || currGroup3.ToUpper().Equals("".ToUpper()) || currGroup3.StartsWith("12/31/9999")) && vars.inclNotSpecified))
                            {
                                debug += ",890";

                                tmpMerge = (" Not Specified: ");
                            }
                            else
                            {
                                debug += ",895";

                                tmpMerge = (" " + currGroup3.Trim() + ": ");
                            }

                            // Example: last level 3 group "West" with 2 rows prints "  West: 2
                            // Records".
                            if (!tmpMerge.ToUpper().Equals(" : ".ToUpper()))
                            {
                                tmpMerge += System.Convert.ToString(cCtrGroup3).Trim() + " Records";
                                outBuffer.Append("  " + myRTF.MergeGroupFont3(tmpMerge) + " \\par ");
                            }
                        }

                    }

                    if (vars.Group2[0].Length > 0)
                    {
                        debug += ",915";
                        if (currGroup2 == null || !currGroup2.ToUpper().Equals("************".ToUpper()))
                        {
                            debug += ",920";

                            if ((currGroup2 == null || currGroup2.ToUpper().Equals("".ToUpper()) || currGroup2.ToUpper().Equals("zzzzz*".ToUpper())) && vars.inclNotSpecified)
                            {
                                debug += ",925";

                                tmpMerge = (" Not Specified: ");
                            }
                            else if (((currGroup2 == null || currGroup2.ToUpper().Equals("".ToUpper()) ||
                              currGroup2.StartsWith("12/31/9999")) && vars.inclNotSpecified))
                            {
                                debug += ",925";

                                tmpMerge = (" Not Specified: ");
                            }
                            else
                            {
                                debug += ",930";

                                tmpMerge = (" " + currGroup2.Trim() + ": ");
                            }

                            if (!tmpMerge.ToUpper().Equals(" : ".ToUpper()))
                            {
                                tmpMerge += System.Convert.ToString(cCtrGroup2).Trim() + " Records";
                                outBuffer.Append(" " + myRTF.MergeGroupFont2(tmpMerge) + " \\par ");
                            }
                        }
                    }
                    // The level 1 closing count has no leading space, matching the level 1 labels
                    // printed in the loop.
                    if (vars.Group1[0].Length > 0)
                    {
                        debug += ",955";
                        if (currGroup1 == null || !currGroup1.ToUpper().Equals("************".ToUpper()))
                        {
                            debug += ",960";
                            if ((currGroup1 == null || currGroup1.ToUpper().Equals("".ToUpper()) || currGroup1.ToUpper().Equals("zzzzz*".ToUpper())) && vars.inclNotSpecified)
                            {
                                debug += ",965";

                                tmpMerge = ("Not Specified: ");
                            }
                            else if (((currGroup1 == null || currGroup1.ToUpper().Equals("".ToUpper()) || currGroup1.StartsWith("12/31/9999")) && vars.inclNotSpecified))
                            {
                                debug += ",965";

                                tmpMerge = ("Not Specified: ");
                            }
                            else
                            {
                                debug += ",970";

                                tmpMerge = (currGroup1.Trim() + ": ");
                            }

                            if (!tmpMerge.ToUpper().Equals(" : ".ToUpper()))
                            {
                                tmpMerge += System.Convert.ToString(cCtrGroup1).Trim() + " Records";
                                outBuffer.Append(myRTF.MergeGroupFont1(tmpMerge) + " \\par ");
                            }
                        }
                    }

                    debug += ",1000";
                    // The grand total starts on a new page if any level has a page break set;
                    // otherwise it follows GroupSp plus one blank lines.
                    if (vars.Group1[1].ToUpper().Equals("true".ToUpper()) || vars.Group2[1].ToUpper().Equals("true".ToUpper()) || vars.Group3[1].ToUpper().Equals("true".ToUpper()))
                    {
                        outBuffer.Append(" \\page ");
                    }
                    else
                    {
                        outBuffer.Append(RTFDoc.getBlankLines(vars.GroupSp + 1));
                    }
                    // The grand total counts every visited row, e.g. 37 rows print "Grand Total:
                    // 37 Records".
                    tmpMerge = ("Grand Total:  ");
                    tmpMerge += System.Convert.ToString(cRecordCount).Trim() + " Records";

                    outBuffer.Append(myRTF.MergeGroupFont1(tmpMerge) + " \\par ");
                }
            }
            catch (COMException Exc)
            {
                // A COM error replaces the buffered output with an error message. Execution
                // continues, so that message is written into the TemporaryRTF row.
                outBuffer.Length = 0;
                outBuffer.Insert(0, "Error: Unable to Generate the Report:" + master + ":: ").Append(" " + Exc.Message.ToString() + " Debug: " + debug);
            }

            debug += ",1065";
            // The post-table text merged earlier is the last part of the body.
            outBuffer.Append(postTable);
            rtfSize += outputRTFString.Length + outBuffer.ToString().Length;

            vars.oCmd.CommandType = CommandTypeEnum.adCmdText;
            // The final write adds the closing "}" of the RTF document after any remaining text,
            // appending at the end of the column like the per-record writes.
            vars.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('" + outputRTFString.Replace("'", "''") + outBuffer.ToString().Replace("'", "''") + "}', len(code), 0) WHERE link = " + rtfOutLink;
            vars.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);

            // One e-mail is sent using the first row's address and attachment name, with the
            // TemporaryRTF link identifying the document. vstatus then records one e-mail for
            // l_vstatus.
            if (vars.EmailLetter)
            {
                GenFunc.Emailit(emailColumn, vars.EmailSubject, vars.EmailMessage, emailFile, vars, this, emailType, rtfOutLink);
                emailed++;
                // NumEmails is set to the counter rather than incremented in SQL, so it becomes 1
                // for this run.
                vars.oCmd.CommandText = "update vstatus set  NumEmails = " + emailed.ToString() + " where link = " + l_vstatus.ToString();
                vars.oCmd.Execute(out RecordsAffected, ref RecordsAffected, 0);
            }

            outputRTFString = "";
            vars.close();
            vars = null;
            outBuffer.Length = 0;
            // The success result carries the TemporaryRTF link, e.g. "Success:4521", so the caller
            // can read the finished document from that row.
            outBuffer.Append("Success:" + rtfOutLink);

            // outputRTFsize reports the characters written in this run through the class field.
            outputRTFsize = rtfSize;
            return outBuffer.ToString();
        }
    }
}
