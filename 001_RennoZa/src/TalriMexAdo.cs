/*
 * Builds one batch of merged letters from a saved filter (an RS_REAL row) and a letter, note or PV
 * template, then prints, emails or faxes each letter and can record it in a history table.
 * RunLetter first reads the filter, the system defaults and the report row into a PublicVars
 * object. That object carries the ADO connection, recordsets and settings into every GenFunc,
 * RSSort and RSFilt helper it calls. The method then assembles one master SELECT from the
 * variables found in the template, runs it through the data-shape merge object, and merges the
 * template body once per returned row. Output is either returned as RTF text or appended piece by
 * piece to a TemporaryRTF row, in which case "Success:" plus that row's link is returned. Failures
 * come back as strings beginning "Error", followed by the comma-separated checkpoint trail kept in
 * debug.
 */
using System;
using System.Data;
using ADODB;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Web;
using System.ServiceModel;
using System.Runtime.InteropServices;
using SautinSoft;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace RennoZa
{
    public partial class RSList
    {

        /// <summary>
        /// Returns either the merged RTF, "PDF Format:" plus a template link,
        /// "Success:&lt;TemporaryRTF link&gt;", an empty string, or an error string. Callers must
        /// tell these apart by prefix, because most failures are caught and reported through the
        /// returned text rather than thrown. nFilter is the RS_REAL link, nReport the link of the
        /// row in the ReportType table, l_vstatus the status row whose counters are updated at the
        /// end, and l_ticlet is -1 unless one ticlet row should receive the letter contents.
        /// </summary>
        private String RunLetter(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeaderString, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus, bool returnRTFCode, int l_ticlet)
        {

            // debug is a class field reset for each run; checkpoint codes are appended so the last
            // code in an error string shows how far the method got. A few steps assign it outright
            // instead of appending, which restarts the trail from that point.
            debug = "0";
            // cOutBytes holds the template's RTF header plus document format. It is put in front
            // of every letter that is emailed, faxed or recorded, so each of those becomes a
            // complete document.
            StringBuilder cOutBytes = new StringBuilder();
            cOutBytes.EnsureCapacity(10000);
            string cRecordMe = "";
            string cIsPreview = "";
            // Collects the printed letter bodies; when output is streamed to TemporaryRTF it is
            // flushed and emptied after every row, so it rarely reaches this capacity.
            StringBuilder returnRTFString = new StringBuilder();
            returnRTFString.EnsureCapacity(256000);
            string cLetterCmd = "";
            // Stays "0" unless a recording mode is chosen, then becomes "Compute"; the value is
            // passed to every merge call and decides whether a PMLook key column is selected.
            string cComputer = "0";
            string r = "";
            bool IsShow = false;
            string cTotal = "";
            string cTemplate = "";
            // Tracks whether a printed letter has already been written, so that section breaks go
            // only between letters and never before the first one.
            bool firstOne = true;
            string cSqlWhere = "";
            string cTotLabel = "";
            RTFDoc oRTFDoc = new RTFDoc();
            bool bEmailedIt = false;
            bool bFaxedIt = false;
            // Receives a generated "##" name in recording mode; SQL Server treats such names as
            // global temporary tables, which the later insert commands select from.
            string tblRecordMeTmpName = "";
            string recordMeItemLink = "";
            // Taken from the report row; when true, or when l_ticlet is given, the letter contents
            // are stored with each history record instead of an empty string.
            bool saveRTFInDB = false;
            string cFaxVarList = "";
            string labelvars = "";
            string labelString = "";
            bool IsLabel = false;
            int numFaxes = 0;
            int numEmails = 0;
            int numLetters = 0;
            int returnRTFSize = 0;
            string hiddenRTFString = "";
            string emailAddress = "";
            string cEmailVar = "";
            string cEmailRoute = "";
            string cEmailFormat = "";
            string cFacilityCode = "";
            string tempSaveMessage = "";
            string cTemp = "";
            string cAlias = "";

            // Out/ref placeholder required by the ADO Command.Execute signature; the affected-row
            // count placed in it is never read.
            object nRecords = new object();

            debug += ",5";
            // A fresh PublicVars per call, so connection, recordsets and filter state are never
            // shared between runs; each early return closes it and sets the reference to null.
            PublicVars oVars = new PublicVars();
            oVars.virtualPath = virtualPath;
            // QueryOtherData pulls one named value out of the OtherData string; the keys read here
            // become settings that the helper methods later read from oVars.
            oVars.l_syslogin = GenFunc.QueryOtherData(OtherData, "l_syslogin");
            oVars.nFilter = nFilter;
            cFacilityCode = GenFunc.QueryOtherData(OtherData, "fac_cd");
            oVars.fac_cd = cFacilityCode;
            oVars.stmtdate = GenFunc.QueryOtherData(OtherData, "stmtdate"); // pass in the stmtdate datetime
            oVars.patInsCo = GenFunc.QueryOtherData(OtherData, "patInsCo"); // pass in the patInsCo.link
            oVars.insLinkList = GenFunc.QueryOtherData(OtherData, "insLinkList"); // pass in the patins.link IN string
            oVars.markedBilled = GenFunc.QueryOtherData(OtherData, "markedBilled"); // pass in the claim.is_printed boolean
            oVars.fromStmt = GenFunc.QueryOtherData(OtherData, "fromStmt");
            oVars.reviewerList = GenFunc.QueryOtherData(OtherData, "reviewerList"); // pass in the reviewers.link IN string
            oVars.reviewerSYSList = GenFunc.QueryOtherData(OtherData, "reviewerSYSList"); // pass in the reviewers.link sys IN string
            oVars.CHRG1PROV = GenFunc.QueryOtherData(OtherData, "CHRG1PROV");
            // Only the exact value SIMPLEHTML, after trimming and upper-casing, switches
            // html_format; any other value leaves the PublicVars default in place.
            string cHtmlFormat = GenFunc.QueryOtherData(OtherData, "html_format").Trim().ToUpper();
            oVars.SchemaName = GenFunc.QueryOtherData(OtherData, "SchemaName");
            oVars.StoredProcName = GenFunc.QueryOtherData(OtherData, "StoredProcName");
            if (cHtmlFormat.Trim().Equals("SIMPLEHTML")) oVars.html_format = "SIMPLEHTML";
            // A blank facility code means the user is working across all facilities, which later
            // also decides whether facility details are printed.
            if (cFacilityCode.Trim().Length == 0)
            {
                oVars.UserInGlobalMode = true;
            }
            // The text "true" in any letter case marks a preview; previews skip email and fax
            // settings, so every preview letter goes to the printed output.
            cIsPreview = GenFunc.QueryOtherData(OtherData, "preview");

            // A single row of [address variable, kind]. Row 0 is filled with the fax variable when
            // faxing is configured, so the fax index computed below is always 0.
            string[][] rsAddr = new string[1][];
            for (int a = 0; a < 1; a++)
            {
                rsAddr[a] = new string[2];
            }
            string cAreaCode = "";
            string cAreaCodeAbr = "";
            string cAreaCodeSuf = "";

            // Stays -1 until the TemporaryRTF insert succeeds; the streamed writes use it as the
            // target row and the success result reports it.
            int tempSaveID = -1;
            // The connection is opened inside this branch, and every later query depends on
            // oVars.oConn, so the steps below assume it ran.
            if (!oVars.PDFTemplate)
            {
                try
                {
                    oVars.setConnect(cServer, cDatabase);
                    // The row starts with an empty code value rather than NULL, which the later
                    // code.write(..., len(code), 0) calls append to; Insert_Record's result is
                    // used as the new row's link.
                    tempSaveMessage = "insert into TemporaryRTF (code) values('')";
                    tempSaveID = oVars.oSQL.Insert_Record(tempSaveMessage);
                }
                catch (Exception e)
                {
                    debug += ",Create tempRTF";
                    return "Error:\t" + e.Message.ToString() + " Debug: " + debug;
                }
            }

            debug += ",20";

            try
            {
                debug += ",40";
                // CacheSize only controls how many rows ADO buffers locally; results are the same
                // with any value.
                oVars.oRS.CacheSize = 100;
                oVars.nFiltType = filtType;
                debug += ",43";
                oVars.l_rs_real = nFilter.ToString();
                // Looks up the filter definition by link. Its master table name drives all the
                // joins below, and TABLE_NAME names the table holding the filtered row links.
                oVars.oRS.Open("Select MASTERDBF,TABLE_NAME, isnull(L_RS_AREA,'') as l_rs_area from RS_REAL where LINK = " + nFilter, oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                debug += ",45";
                // EOF and BOF both true means the recordset has no rows, so the filter link does
                // not exist.
                if (oVars.oRS.EOF && oVars.oRS.BOF)
                {
                    debug += ",50";
                    oVars.close();
                    oVars = null;

                    return "Error: Unable to find the Filter Record you Specified, Link: " + Convert.ToString(nFilter) + " Debug: " + debug;
                }
                else
                {
                    // A filter with no result table produces no letters, so an empty string is
                    // returned before any template work.
                    if (oVars.oRS.Fields["TABLE_NAME"].Value.ToString().Length == 0) return "";
                }
                oVars.oRS.MoveFirst();

                oVars.cMaster = oVars.oRS.Fields["MASTERDBF"].Value.ToString().Trim().ToUpper();
                // POP_SURVEY and OUTBOUND_TRACK filters are handled with DR_CHK as their master
                // table for every later join and column name.
                if (oVars.cMaster.ToUpper().Equals("POP_SURVEY".ToUpper()) || oVars.cMaster.ToUpper().Equals("OUTBOUND_TRACK".ToUpper()))
                {
                    oVars.cMaster = "DR_CHK";
                }

                oVars.cTableName = oVars.oRS.Fields["TABLE_NAME"].Value.ToString().Trim();
                // L_RS_AREA is wrapped in isnull in the query, so ToString never meets a database
                // null here.
                oVars.cMasterLink = oVars.oRS.Fields["L_RS_AREA"].Value.ToString().Trim().ToUpper();
                oVars.oRS.Close();

                // The rights string r is passed on to RSSort, getRepVars and every merge call, so
                // it shapes both the WHERE clause and the merged values.
                r = GenFunc.GetFacilityRights(oVars.oCmd2, OtherData, cFacilityCode, oVars);
                oVars.FacilityRights = r;
                oVars.levelaccss = GenFunc.GetUserRights(OtherData, oVars);
                debug += ",65";
                oVars.oRS.CacheSize = 100;
                // System defaults stay open in oRS until the print_fac and dfphone values are read
                // further down, so nothing may reuse oRS between here and that close.
                oVars.oRS.Open("Select dfphone,dfcity,zip_def,dfstate,dfsal,dftitle,print_fac,rptoutfolder,rptpath,groupsp from sysmsl", oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                debug += ",75";
                if (oVars.oRS.EOF && oVars.oRS.BOF)
                {
                    debug += ",80";
                    oVars.close();
                    oVars = null;
                    return "Error: Unable to find the System Defaults DatabaseDebug: " + debug;
                }
                oVars.oRS.MoveFirst();

                debug += ",85";
                // groupsp must hold an integer; a blank or null value makes int.Parse throw, and
                // the outer catch turns that into an Error string.
                oVars.GroupSp = int.Parse(oVars.oRS.Fields["groupsp"].Value.ToString());

                debug += ",90";
                debug += ",95";
                string cCmd = "";
                // Three ways to find the template link: PVFILE reports go through PVLEGE, note
                // reports of the form "RS_NOTET:<column>" read that column from the joined system
                // tables, and anything else reads rs_let. Only rs_let also supplies PDF_Format.
                // For example "RS_NOTET:abc" yields "select abc l_template from sysmsl, sysmsl2,
                // sysmsl3".
                if (ReportType.Trim().ToUpper().Equals("PVFILE".ToUpper()))
                {
                    cCmd = "select PVFILE.l_template from PVFILE join PVLEGE on PVFILE.link = PVLEGE.l_PVFILE where PVLEGE.link = " + Convert.ToString(nReport);
                }
                else if (ReportType.Trim().IndexOf("RS_NOTET") > -1)
                {
                    int nColon = ReportType.Trim().IndexOf(":");
                    string noteField = "";
                    // Without a colon cCmd stays empty, the Open below throws, and the outer catch
                    // returns an Error string.
                    if (nColon > -1)
                    {
                        noteField = ReportType.Trim().Substring(nColon + 1);
                        cCmd = "select " + noteField + " l_template from sysmsl, sysmsl2, sysmsl3";
                    }
                }
                else
                {
                    cCmd = "select l_template, PDF_Format from rs_let where link = " + Convert.ToString(nReport);
                }
                oVars.oRS2.CacheSize = 100;
                oVars.oRS2.Open(cCmd, oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                int l_template = int.Parse(oVars.oRS2.Fields["l_template"].Value.ToString());
                // PDF_Format is parsed only when the rs_let query, the sole one that selects it,
                // was used; otherwise the PublicVars value is left as it was.
                if (cCmd.IndexOf("PDF_Format") > -1) oVars.PDF_Format = bool.Parse(oVars.oRS2.Fields["PDF_Format"].Value.ToString());
                oVars.l_template = l_template;
                oVars.oRS2.Close();

                // The template type decides the mode: anything other than PDF is loaded as RTF
                // text, while PDF templates skip merging and later copy stored PDF bytes.
                string cTempCmd = "select type from templates where link = " + l_template;
                Recordset cTempRS = new Recordset();
                cTempRS.Open(cTempCmd, oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (cTempRS.Fields["type"].Value.ToString() != "PDF")
                {
                    StringBuilder titleHolder = new StringBuilder("title");
                    // titleHolder goes in holding "title", and its content after the call is kept
                    // as inputTemplateName; the RTF length is kept in inputTemplateSize.
                    cTemplate = GenFunc.GetRTFandExtraFromDB(oVars.oCmd2, l_template, "templates", titleHolder);
                    inputTemplateSize = cTemplate.Length;
                    inputTemplateName = titleHolder.ToString();
                }
                else
                {
                    oVars.PDFTemplate = true;
                    // For PDF templates the result starts with this marker and the template link
                    // instead of RTF.
                    returnRTFString.Append("PDF Format:" + oVars.l_template);
                }
                cTempRS = null;

                // The initials value is written into the computer column of each history row.
                cTotal = GenFunc.QueryOtherData(OtherData, "initials");

                if (!cIsPreview.ToUpper().Equals("true".ToUpper()) || l_ticlet != -1)
                {
                    cRecordMe = GenFunc.QueryOtherData(OtherData, "recordme");
                }
                // cRecordMe holds the recordme value from OtherData whatever the preview flag is:
                // V, T and R turn on history recording, and anything else leaves it off.
                cRecordMe = GenFunc.QueryOtherData(OtherData, "recordme");

                // Choosing the history table: T and R start with ticlet and V with applet, but any
                // master other than DRNAME switches to pattick. So only DRNAME filters use ticlet
                // or applet, for example recordme "V" with master PATIENT writes to pattick.
                if (cRecordMe.Equals("V") || cRecordMe.Equals("T") || cRecordMe.Equals("R"))
                {
                    cComputer = "Compute";
                    recordMeItemLink = "ticlet"; // table that will be inserted in and then read from.
                    if (cRecordMe.Equals("V"))
                    {
                        recordMeItemLink = "applet";
                    }

                    if (!oVars.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                    {
                        recordMeItemLink = "pattick";
                    }

                    // Get TableName and Description to put in file_text and at the same time get the number of 
                    // letters that this filter will generate.
                    string cAreaDesc = "";
                    string cAreaName = "";
                    oVars.oRS2.CacheSize = 100;
                    // The area description becomes the "To:" text of each history row, and
                    // table_name is the filter's result table used in the row count and the
                    // temporary table.
                    oVars.oRS2.Open("select rs_area.descript, rs_real.table_name from rs_area join rs_real on rs_area.dbf_name = rs_real.masterdbf where rs_real.link = " + nFilter, oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (!oVars.oRS2.EOF)
                    {
                        cAreaDesc = oVars.oRS2.Fields["descript"].Value.ToString().Trim();
                        cAreaName = oVars.oRS2.Fields["table_name"].Value.ToString().Trim();
                    }
                    else
                    {
                        cAreaDesc = "";
                        cAreaName = "";
                    }
                    oVars.oRS2.Close();

                    int num_rows = 0;
                    oVars.oRS2.CacheSize = 100;
                    // Counts the rows the filter will produce, so that exactly that many letter
                    // reference numbers can be reserved in one call.
                    oVars.oRS2.Open("select count(*) as cnt from " + cAreaName + " join " + oVars.cMaster + " on " + cAreaName + ".link = " + oVars.cMaster + ".link", oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    num_rows = int.Parse(oVars.oRS2.Fields["cnt"].Value.ToString());
                    oVars.oRS2.Close();

                    // Begin Get Next Letter Ref number
                    string[][] inParams = new string[3][];
                    for (int b = 0; b < 3; b++)
                    {
                        inParams[b] = new string[6];
                    }
                    string[][] outParams = inParams;
                    outParams[0][0] = "RETURN_VALUE";
                    outParams[0][1] = "ADINTEGER";
                    outParams[0][2] = "ADPARAMRETURNVALUE";
                    outParams[0][3] = "10";
                    outParams[0][4] = "";
                    outParams[0][5] = "";

                    outParams[1][0] = "inFieldName";
                    outParams[1][1] = "ADVARCHAR";
                    outParams[1][2] = "ADPARAMINPUT";
                    outParams[1][3] = "12";
                    outParams[1][4] = "";
                    outParams[1][5] = "NextLetRefNo";

                    outParams[2][0] = "inQuantity";
                    outParams[2][1] = "ADINTEGER";
                    outParams[2][2] = "ADPARAMINPUT";
                    outParams[2][3] = "10";
                    outParams[2][4] = "";
                    outParams[2][5] = Convert.ToString(num_rows);

                    // The stored procedure advances the NextLetRefNo counter by num_rows, and its
                    // return value is parsed as an integer.
                    string tempLRN = GenFunc.ExecStored("NextIncrement", outParams, oVars);
                    // The arithmetic treats the returned value as the last reserved number. For
                    // example 150 returned with 10 rows gives a start of 141, so the identity
                    // column below numbers the rows 141 to 150.
                    Int32 intCursor = Int32.Parse(tempLRN) + 1 - num_rows;
                    // End Get Next Letter Ref number

                    // Create VLETTERS
                    oVars.oRS2.CacheSize = 100;
                    // newID with its dashes removed, prefixed by "##", gives a global temporary
                    // table name unique to this run.
                    oVars.oRS2.Open("select '##' + Replace(newID(),'-','') as newID", oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    tblRecordMeTmpName = oVars.oRS2.Fields["newID"].Value.ToString();
                    oVars.oRS2.Close();
                    oVars.oRS2.CacheSize = 100;
                    oVars.oRS2.Open("select full_name from rs_let where link = " + Convert.ToString(nReport), oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    string cLetName = oVars.oRS2.Fields["full_name"].Value.ToString();
                    oVars.oRS2.Close();
                    // Each branch copies one row per filtered record into the temporary table,
                    // with the person key for that master, a "To:" text, letter name, send date,
                    // initials, area code VLETR and an identity letrefno starting at intCursor.
                    // SingleQuoteTwice wraps every value placed inside a quoted SQL literal.
                    if (oVars.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                    {
                        oVars.oCmd.CommandText = "select drname.dr_id, 'To: ' + '" + SingleQuoteTwice(cAreaDesc) + "' as file_text, '" +
                            SingleQuoteTwice(cLetName) + "' as letter, getdate() as send_date, '" +
                            SingleQuoteTwice(cTotal) + "' as computer, 'VLETR' as area, " +
                            "identity(int, " + Convert.ToString(intCursor) + ", 1) as letrefno into " + tblRecordMeTmpName +
                            " from " + cAreaName + " join drname on " + cAreaName + ".link = drname.link";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
                    {
                        // For patients only the first word of the area description is used, so
                        // "Patient List" becomes "To: Patient"; a description without a space is
                        // used whole.
                        oVars.oCmd.CommandText = "select patient.link as l_patient, null as l_complaint, 'To: ' + '" + SingleQuoteTwice(cAreaDesc.IndexOf(" ") > -1 ? cAreaDesc.Substring(0, cAreaDesc.IndexOf(" ")) : cAreaDesc) + "' as file_text, '" +
                            SingleQuoteTwice(cLetName) + "' as letter, getdate() as send_date, '" +
                            SingleQuoteTwice(cTotal) + "' as computer, 'VLETR' as area, " +
                            "identity(int, " + Convert.ToString(intCursor) + ", 1) as letrefno into " + tblRecordMeTmpName +
                            " from " + cAreaName + " join patient on " + cAreaName + ".link = patient.link";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_SESS".ToUpper()))
                    {
                        // Session-based masters store the patient link as l_sf_pop plus their own
                        // link, so later inserts can find the row again by session or slot.
                        oVars.oCmd.CommandText = "select patient.link as l_sf_pop, rf_sess.link as l_rf_sess, null as l_complaint, 'To: ' + '" + SingleQuoteTwice(cAreaDesc) + "' as file_text, '" +
                            SingleQuoteTwice(cLetName) + "' as letter, getdate() as send_date, '" +
                            SingleQuoteTwice(cTotal) + "' as computer, 'VLETR' as area, " +
                            "identity(int, " + Convert.ToString(intCursor) + ", 1) as letrefno into " + tblRecordMeTmpName +
                            " from " + cAreaName + " join rf_sess on " + cAreaName + ".link = rf_sess.link join patient on patient.link = rf_sess.l_sf_pop";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_REF".ToUpper()))
                    {
                        oVars.oCmd.CommandText = "select patient.link as l_sf_pop, rf_sess.link as l_rf_sess, null as l_complaint, 'To: ' + '" + SingleQuoteTwice(cAreaDesc) + "' as file_text, '" +
                            SingleQuoteTwice(cLetName) + "' as letter, getdate() as send_date, '" +
                            SingleQuoteTwice(cTotal) + "' as computer, 'VLETR' as area, " +
                            "identity(int, " + Convert.ToString(intCursor) + ", 1) as letrefno into " + tblRecordMeTmpName +
                            " from " + cAreaName + " join rf_ref on " + cAreaName + ".link = rf_ref.link join rf_sess on rf_ref.l_rf_sess = rf_sess.link join patient on patient.link = rf_sess.l_sf_pop";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_SSLOT".ToUpper()))
                    {
                        oVars.oCmd.CommandText = "select patient.link as l_sf_pop, rf_sslot.link as l_rf_sslot, null as l_complaint, 'To: ' + '" + SingleQuoteTwice(cAreaDesc.Substring(0, cAreaDesc.IndexOf(" "))) + "' as file_text, '" +
                            SingleQuoteTwice(cLetName) + "' as letter, getdate() as send_date, '" +
                            SingleQuoteTwice(cTotal) + "' as computer, 'VLETR' as area, " +
                            "identity(int, " + Convert.ToString(intCursor) + ", 1) as letrefno into " + tblRecordMeTmpName +
                            " from " + cAreaName + " join rf_sslot on " + cAreaName + ".link = rf_sslot.link join patient on patient.link = rf_sslot.l_sf_pop";
                    }
                    else
                    {
                        // Any other master is assumed to have an l_patient column and is joined to
                        // patient through it; its own link is stored as l_complaint.
                        oVars.oCmd.CommandText = "select " + oVars.cMaster + ".l_patient, " + oVars.cMaster + ".link as l_complaint, 'To: ' + '" + SingleQuoteTwice(cAreaDesc) + "' as file_text, '" +
                            SingleQuoteTwice(cLetName) + "' as letter, getdate() as send_date, '" +
                            SingleQuoteTwice(cTotal) + "' as computer, 'VLETR' as area, " +
                            "identity(int, " + Convert.ToString(intCursor) + ", 1) as letrefno into " + tblRecordMeTmpName +
                            " from " + cAreaName + " join " + oVars.cMaster + " on " + cAreaName + ".link = " + oVars.cMaster + ".link join patient on patient.link = " + oVars.cMaster + ".l_patient";
                    }

                    // SELECT ... INTO creates and fills the temporary table in one statement;
                    // later per-letter inserts copy single rows out of it.
                    oVars.oCmd.Execute(out nRecords, ref nRecords, 0);

                    // Picks the person key column matching the master type, together with its
                    // reserved letrefno, for the recordset opened on oVars.
                    string queryCmd = "";
                    if (oVars.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                    {
                        queryCmd = "select dr_id, letrefno from " + tblRecordMeTmpName;
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_SESS".ToUpper()))
                    {
                        queryCmd = "select l_sf_pop, letrefno from " + tblRecordMeTmpName;
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_REF".ToUpper()))
                    {
                        queryCmd = "select l_sf_pop, letrefno from " + tblRecordMeTmpName;
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_SSLOT".ToUpper()))
                    {
                        queryCmd = "select l_sf_pop, letrefno from " + tblRecordMeTmpName;
                    }
                    else
                    {
                        queryCmd = "select l_patient, letrefno from " + tblRecordMeTmpName;
                    }
                    oVars.oPostMasterRS.Open(queryCmd, oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                }

                if (!oVars.PDFTemplate)
                {
                    // The SIMPLEHTML flag goes to the RTFDoc constructor so the template is split
                    // in that format.
                    if (oVars.html_format.Equals("SIMPLEHTML"))
                    {
                        oRTFDoc = new RTFDoc(cTemplate, oVars.html_format);
                    }
                    else
                    {
                        oRTFDoc = new RTFDoc(cTemplate);
                    }
                    // RTFDoc reports a bad template through a header beginning "Error:", which is
                    // returned unchanged.
                    if (oRTFDoc.getRTFHeader().Substring(0, 6).Equals("Error:"))
                    {
                        oVars.close();
                        oVars = null;
                        return oRTFDoc.getRTFHeader();
                    }
                    // The header and format go once into cOutBytes, and cBuffer is replaced by the
                    // template body, so for RTF templates the passed-in cBuffer is never merged.
                    cOutBytes.Append(oRTFDoc.getRTFHeader() + oRTFDoc.getDocFormat());
                    cBuffer = oRTFDoc.getDocBody();
                }
                debug += ",300";
                // When streaming, the header waits in hiddenRTFString for the first write; when
                // RTF is returned directly, the header minus its first six characters starts the
                // result.
                if (returnRTFCode == false) hiddenRTFString += cOutBytes.ToString();
                else if (cOutBytes.Length >= 6) returnRTFString.Append(cOutBytes.ToString().Substring(6));
                // print_fac comes from the system defaults still open in oRS.
                IsShow = bool.Parse(oVars.oRS.Fields["print_fac"].Value.ToString());
                debug += ",330";
                // Facility details are printed in global mode only when the system default allows
                // it.
                if (cFacilityCode.Trim().Length == 0 && IsShow == true)
                {
                    debug += ",335";
                    oVars.PrintFacInGlobalMode = true;
                }

                // Get the Current Area Code from sysmsl
                cAreaCode = oVars.oRS.Fields["dfphone"].Value.ToString().Trim();
                // The local area code is the three characters after the first one of dfphone, so
                // "(555)123-4567" gives "555"; a number shorter than four characters gives no area
                // code.
                if (cAreaCode.Length < 4)
                {
                    debug += ",340";
                    cAreaCode = "";
                }
                else
                {
                    debug += ",350";
                    cAreaCode = cAreaCode.Substring(1, 3);
                }


                // This closes the system defaults; the report row reopens oRS just below, but note
                // report types leave it closed.
                oVars.oRS.Close();

                oVars.oRS.CacheSize = 100;
                // For every type except RS_NOTE and RS_NOTET, ReportType is used as the table
                // name. The chosen row is cross joined with sysmsl2 so the system email subject
                // and message come back as fallbacks in the same row.
                if (!ReportType.ToUpper().Equals("RS_NOTE".ToUpper()) && ReportType.IndexOf("RS_NOTET") <= -1)
                {

                    cCmd = ReportType.Trim();
                    oVars.oRS.Open("Select a.*, b.EmailSubj as SysEmailSubj, b.emailMess as SysEmailMess from " + cCmd + " a cross join sysmsl2 b " + @"where a.LINK=" + nReport + "", oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    debug += ",365";


                    if (oVars.oRS.EOF && oVars.oRS.BOF)
                    {
                        debug += ",370";
                        oVars.close();
                        oVars = null;
                        return "Error: Unable to find the " + ReportType.Trim() + " Record you Specified, Link: " + Convert.ToString(nReport) + "Debug: " + debug;

                    }
                    oVars.oRS.MoveFirst();
                    debug += ",385";
                    // FILT_VAR on the report row sets AppFilt to 1; otherwise AppFilt keeps its
                    // PublicVars value.
                    if (bool.Parse(oVars.oRS.Fields["FILT_VAR"].Value.ToString()))
                    {
                        debug += ",387";
                        oVars.AppFilt = 1;
                    }

                    debug += ",415";

                    // Previews never email, so EmailLetter keeps its PublicVars value.
                    if (!cIsPreview.ToUpper().Equals("true".ToUpper()))
                    {
                        oVars.EmailLetter = bool.Parse(oVars.oRS.Fields["sendemail"].Value.ToString());
                    }
                    oVars.RTFName = oVars.oRS.Fields["SHORTNAME"].Value.ToString().Trim();
                    labelvars = oVars.oRS.Fields["labelvars"].Value.ToString();
                    IsLabel = bool.Parse(oVars.oRS.Fields["p_label"].Value.ToString());
                    // Reads the label switch, label variables and save flag from the report row;
                    // the field access throws if the table lacks these columns, and the outer
                    // catch handles it.
                    saveRTFInDB = bool.Parse(oVars.oRS.Fields["saveRTFInDB"].Value.ToString());

                    if (oVars.EmailLetter)
                    {
                        cEmailVar = oVars.oRS.Fields["emailvar"].Value.ToString().Trim();
                        cEmailRoute = oVars.oRS.Fields["emailroute"].Value.ToString().Trim();
                        cEmailFormat = oVars.oRS.Fields["email_format"].Value.ToString().Trim();
                        oVars.emailFormat = cEmailFormat;
                        // The subject falls back in order: the report's own subject, then the
                        // facility's (only when a facility code is set), then the system subject,
                        // then a fixed text.
                        if (oVars.oRS.Fields["EmailSubj"].Value.ToString().Trim().Length > 0)
                        {
                            oVars.EmailSubject = oVars.oRS.Fields["EmailSubj"].Value.ToString().Trim();
                        }
                        else if (cFacilityCode.Trim().Length > 0)
                        {
                            oVars.oRS2.CacheSize = 100;
                            oVars.oRS2.Open("Select EmailSubj from facility where fac_cd = '" + SingleQuoteTwice(cFacilityCode) + "'", oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                            if (oVars.oRS2.Fields["EmailSubj"].Value.ToString().Trim().Length > 0)
                            {
                                oVars.EmailSubject = oVars.oRS2.Fields["EmailSubj"].Value.ToString().Trim();
                            }
                            oVars.oRS2.Close();
                        }
                        if (oVars.EmailSubject.Length == 0)
                        {
                            if (oVars.oRS.Fields["SysEmailSubj"].Value.ToString().Trim().Length > 0)
                            {
                                oVars.EmailSubject = oVars.oRS.Fields["SysEmailSubj"].Value.ToString().Trim();
                            }
                            else
                            {
                                oVars.EmailSubject = "No Subject Supplied";
                            }
                        }

                        // The message body uses the same fallback chain as the subject: report,
                        // facility, system, then fixed text.
                        if (oVars.oRS.Fields["EmailMess"].Value.ToString().Trim().Length > 0)
                        {
                            oVars.EmailMessage = oVars.oRS.Fields["EmailMess"].Value.ToString().Trim();
                        }
                        else if (cFacilityCode.Trim().Length > 0)
                        {
                            oVars.oRS2.CacheSize = 100;
                            oVars.oRS2.Open("Select EmailMess from facility where fac_cd = '" + SingleQuoteTwice(cFacilityCode) + "'", oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                            if (oVars.oRS2.Fields["EmailMess"].Value.ToString().Trim().Length > 0)
                            {
                                oVars.EmailMessage = oVars.oRS2.Fields["EmailMess"].Value.ToString().Trim();
                            }
                            oVars.oRS2.Close();
                        }
                        if (oVars.EmailMessage.Length == 0)
                        {
                            if (oVars.oRS.Fields["SysEmailMess"].Value.ToString().Trim().Length > 0)
                            {
                                oVars.EmailMessage = oVars.oRS.Fields["SysEmailMess"].Value.ToString().Trim();
                            }
                            else
                            {
                                oVars.EmailMessage = "No Subject Supplied";
                            }
                        }
                    }


                    debug += ",460";
                    // Faxing starts off for every report and is switched on only when a fax
                    // variable is found below.
                    oVars.Faxit = 0;
                    rsAddr[0][0] = "";
                    rsAddr[0][1] = "";

                    string cFaxTypeVar = "";
                    debug += ",470";
                    if (!cIsPreview.ToUpper().Equals("true".ToUpper()))
                    {
                        // A preview leaves the fax variable empty, so Faxit stays 0 and nothing is
                        // faxed.
                        cFaxTypeVar = oVars.oRS.Fields["FAXVAR"].Value.ToString().Trim();
                    }
                    // The fax type is added as a suffix: "_OVER" becomes ":O", and any other type
                    // is quoted. For example FAXVAR "FAXNO" with type HOME becomes "FAXNO:'HOME'",
                    // and then ":R1" is added.
                    if (cFaxTypeVar.Trim().Length > 0 && oVars.oRS.Fields["fax_type"].Value.ToString().Trim().Length > 0)
                    {
                        debug += ",480";
                        if (oVars.oRS.Fields["fax_type"].Value.ToString().Trim().ToUpper().Equals("_OVER"))
                        {
                            debug += ",485";
                            cFaxTypeVar += ":O";
                        }
                        else
                        {
                            debug += ",490";
                            cFaxTypeVar += ":'" + oVars.oRS.Fields["fax_type"].Value.ToString().Trim() + "'";
                        }
                    }
                    if (cFaxTypeVar.Length > 0)
                    {
                        debug += ",495";
                        cFaxTypeVar += ":R1";
                        oVars.Faxit = 1;
                        // rsAddr has one row, so this index is 0.
                        int Faxes = rsAddr.Length - 1;
                        debug = "500";
                        rsAddr[Faxes][1] = "FAXV";
                        rsAddr[Faxes][0] = cFaxTypeVar;
                        // The fax variable, wrapped in "#" markers, is passed to getRepVars with
                        // the body, label and subject text.
                        cFaxVarList = cFaxVarList + " #" + rsAddr[Faxes][0] + "# ";
                    }

                    debug += ",510";
                }
            }
            catch (Exception exc)
            {
                // Any failure while reading setup data ends here, with ",520" marking this catch.
                debug = "Error: " + exc.Message.ToString() + " Debug: " + debug + ",520";
                oVars.close();
                oVars = null;
                return debug;
            }
            try
            {
                debug += ",525";

                StringBuilder cPrint2File = new StringBuilder();
                cPrint2File.Append("");

                // cTotLabel is still empty at this point, so only the template body is checked for
                // the #REP_FILTER marker.
                if ((cTotLabel + cBuffer).IndexOf("#REP_FILTER") > -1)
                {
                    oVars.Rep_Filter_On = true;
                }
                Recordset oRSDMC = new Recordset();
                oRSDMC.CacheSize = 100;
                // Filter lines are read in their Ord order, each with the matching field
                // definition from rs_field when one exists.
                oRSDMC.Open("Select rs_filt.*, rs_field.f_name, rs_field.rec_type, rs_field.hard_filt, rs_field.dbf_name as fdbfName from rs_filt left join rs_field on rs_filt.l_rs_field = rs_field.link where rs_filt.l_rs_real=" + nFilter + " Order by Ord", oVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (!oRSDMC.EOF && !oRSDMC.BOF)
                {
                    debug += ",530";
                    oRSDMC.MoveFirst();
                    int ftr_cnt = 1;
                    bool isFirstFilter = true;
                    while (!oRSDMC.EOF)
                    {
                        try
                        {
                            debug = "g0" + ftr_cnt;
                            // When row 0 is already used, ASize's returned array replaces
                            // FilterVars, and its last row receives this filter line; row 0 is
                            // filled directly the first time.
                            if (oVars.FilterVars[0][0] != null)
                            {
                                oVars.FilterVars = GenFunc.ASize(oVars.FilterVars);
                            }
                            // Slots used per filter line: 0 table name, 1 description, 2 SQL
                            // condition, 3 operator, 6 route.
                            oVars.FilterVars[oVars.FilterVars.Length - 1][0] = oRSDMC.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",g10";
                            oVars.FilterVars[oVars.FilterVars.Length - 1][1] = oRSDMC.Fields["DESCRIPT"].Value.ToString().Trim();
                            // A stored C_ACTION condition is used as written; otherwise MakeFilter
                            // builds the condition from the field, operators, both values and the
                            // hard-filter flag.
                            if (oRSDMC.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                oVars.FilterVars[oVars.FilterVars.Length - 1][2] = oRSDMC.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                oVars.FilterVars[oVars.FilterVars.Length - 1][2] = RSFilt.MakeFilter(oRSDMC.Fields["Full_Name"].Value.ToString().Trim(),
                                    oRSDMC.Fields["f_name"].Value.ToString(), oRSDMC.Fields["rec_type"].Value.ToString(),
                                    oRSDMC.Fields["operator2"].Value.ToString().Trim(), oRSDMC.Fields["Filt_Value"].Value.ToString().Trim(),
                                    oRSDMC.Fields["Filt_Value2"].Value.ToString().Trim(), bool.Parse(oRSDMC.Fields["Hard_Filt"].Value.ToString()), oRSDMC.Fields["fdbfName"].Value.ToString().Trim(),
                                    oRSDMC.Fields["descript"].Value.ToString().Trim(), oVars);
                            }
                            // Comments are removed from the condition before it is kept.
                            oVars.FilterVars[oVars.FilterVars.Length - 1][2] = GenFunc.RemoveComments(oVars.FilterVars[oVars.FilterVars.Length - 1][2]);
                            oVars.FilterVars[oVars.FilterVars.Length - 1][3] = oRSDMC.Fields["Operator"].Value.ToString().Trim();
                            oVars.FilterVars[oVars.FilterVars.Length - 1][6] = oRSDMC.Fields["route"].Value.ToString().Trim();
                        }
                        catch (NullReferenceException nullExc)
                        {
                            debug += ",g20";
                            oVars.FilterVars[0][0] = oRSDMC.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",g25";
                            oVars.FilterVars[0][1] = oRSDMC.Fields["DESCRIPT"].Value.ToString().Trim();
                            if (oRSDMC.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                oVars.FilterVars[0][2] = oRSDMC.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                oVars.FilterVars[0][2] = RSFilt.MakeFilter(oRSDMC.Fields["Full_Name"].Value.ToString().Trim(),
                                    oRSDMC.Fields["f_name"].Value.ToString(), oRSDMC.Fields["rec_type"].Value.ToString(),
                                    oRSDMC.Fields["operator2"].Value.ToString().Trim(), oRSDMC.Fields["Filt_Value"].Value.ToString().Trim(),
                                    oRSDMC.Fields["Filt_Value2"].Value.ToString().Trim(), bool.Parse(oRSDMC.Fields["Hard_Filt"].Value.ToString()), oRSDMC.Fields["fdbfName"].Value.ToString().Trim(),
                                    oRSDMC.Fields["descript"].Value.ToString().Trim(), oVars);
                            }
                            oVars.FilterVars[0][2] = GenFunc.RemoveComments(oVars.FilterVars[0][2]);
                            oVars.FilterVars[oVars.FilterVars.Length - 1][3] = oRSDMC.Fields["Operator"].Value.ToString().Trim();
                            oVars.FilterVars[0][6] = oRSDMC.Fields["route"].Value.ToString().Trim();
                        }
                        // Builds readable filter text. Lines after the first start with their
                        // operator; the first line only shows NONE or NOT when that word appears
                        // after position 0 of its operator, so "FILTERNONE" prints "NONE". Each
                        // line then adds P1, the description and P2, followed by an RTF paragraph
                        // mark.
                        if (oVars.Disp_Filters || oVars.Rep_Filter_On)
                        {
                            debug += ",g35";
                            if (isFirstFilter == false)
                            {
                                cPrint2File.Append(oRSDMC.Fields["OPERATOR"].Value.ToString().Trim() + " ");
                            }
                            else
                            {
                                // We were trying to find out if the operator was set to NOT EQUAL for a field, but this will also see if ALL DAYS was choosen with "FILTERNONE" which is fine
                                if (oRSDMC.Fields["OPERATOR"].Value.ToString().ToUpper().IndexOf("NONE") > 0)
                                {
                                    cPrint2File.Append("NONE");
                                } // check for NOT EQUAL TO for an ITEM
                                else if (oRSDMC.Fields["OPERATOR"].Value.ToString().ToUpper().IndexOf("NOT") > 0)
                                {
                                    cPrint2File.Append("NOT");
                                }
                            }
                            debug += ",g45";
                            cPrint2File.Append(oRSDMC.Fields["P1"].Value.ToString().Trim() + " ");
                            cPrint2File.Append(oRSDMC.Fields["DESCRIPT"].Value.ToString().Trim() + " ");
                            cPrint2File.Append(oRSDMC.Fields["P2"].Value.ToString().Trim() + " \\par ");
                        }
                        // Change varible to let system know that its past the first record
                        isFirstFilter = false;
                        oRSDMC.MoveNext();
                        ftr_cnt++;
                    }
                    if (oVars.Rep_Filter_On)
                    {
                        string tmpStr = cPrint2File.ToString();
                        // Each line ends with " \par ", which is six characters, so this strips
                        // the final paragraph mark before the text is stored for the #REP_FILTER
                        // variable.
                        oVars.Rep_Filter_Content = tmpStr.Substring(0, tmpStr.Length - 6); //take off the \par on the end
                    }
                    if (oVars.Disp_Filters)
                    {
                        debug = "535";
                        cPrint2File.Append(" \\par ");
                        // The filter listing goes before the letters only when output is streamed
                        // to TemporaryRTF.
                        if (returnRTFCode == false) hiddenRTFString += cPrint2File.ToString();
                    }
                    oRSDMC.Close();
                    oRSDMC = null;

                    debug += ",540";
                }
            }
            catch (COMException comExc)
            {
                debug = "Error: " + comExc.Message.ToString() + " debug: " + debug;
                oVars.close();
                oVars = null;
                return debug;
            }
            try
            {
                debug += ",545";
                RSSort SortClsRTF = new RSSort();
                // RSSort returns the WHERE and ORDER text, an "Error:" message, or "No Sort
                // Requested", which is treated as no clause.
                cSqlWhere = SortClsRTF.Execute(ReportType, oVars, r);
                SortClsRTF = null;

                // The length check stops Substring from throwing on results shorter than six
                // characters.
                if (cSqlWhere.Length >= 6 && cSqlWhere.Substring(0, 6).ToUpper().Equals("Error:".ToUpper()))
                {
                    debug += ",550";
                    oVars.close();
                    oVars = null;
                    return cSqlWhere + "Debug:" + debug;
                }
                else if (cSqlWhere.ToUpper().Equals("No Sort Requested".ToUpper()))
                {
                    debug += ",555";
                    cSqlWhere = "";
                }
                debug += ",560";
                // Label variables are parsed only for label reports, so a label setting left over
                // on an ordinary report adds no columns.
                if (!IsLabel)
                {
                    labelvars = "";
                }

                // Scans the body, label variables, fax variable and subject for template
                // variables; the loop below then reads oVars.varList to build the select columns.
                cTotLabel = GenFunc.getRepVars(cBuffer + labelvars + cFaxVarList + oVars.EmailSubject, oVars, r, "", OtherData, ReportType);
                if (cTotLabel.Length >= 6 && cTotLabel.Substring(0, 6) == "Error:")
                {
                    debug += ",565";
                    oVars.close();
                    oVars = null;
                    return cTotLabel + "Debug:" + debug;
                }

                // A ":~OPPE" variable in the body triggers a calculation for this filter before
                // merging; any failure of that calculation is ignored and letters are still
                // produced.
                if (cBuffer.ToUpper().IndexOf(":~OPPE") > -1)
                {
                    try
                    {
                        OppeCalculator devCalc = new OppeCalculator(cServer, cDatabase, oVars.l_syslogin, cFacilityCode);
                        devCalc.FiltCalculate(nFilter);
                        devCalc = null;
                    }
                    catch { }
                }
            }
            catch (Exception exc)
            {
                debug = "Error: " + exc.Message.ToString() + " Debug: " + debug;
                oVars.close();
                oVars = null;
                return debug;
            }

            // The master link is always the first column, and the email, variable, sort and key
            // columns are appended to it.
            string cFieldString = oVars.cMaster + ".link";
            if (oVars.EmailLetter)
            {
                // With no email variable, only DRNAME and PATIENT supply an address from their
                // email column, with an attachment named "Letter" plus the doctor or patient id
                // and ".rtf"; any other master turns emailing off.
                if (cEmailVar.Equals(""))
                {//if email variable is blank look for email address
                    if (oVars.cMaster.ToUpper().Equals("DRNAME".ToUpper()) || oVars.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
                    {
                        cFieldString += "," + oVars.cMaster + ".email as SendLetterEMail";
                        if (oVars.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                        {
                            cFieldString += ", 'Letter' + rtrim(ltrim(DRName.dr_id)) + '.rtf' as LetterNameEmail";
                        }
                        else
                        {
                            cFieldString += ", 'Letter' + rtrim(ltrim(patient.pat_id)) + '.rtf' as LetterNameEmail";
                        }
                    }
                    else
                    {
                        oVars.EmailLetter = false;
                    }
                }
                else
                {
                    // With an email variable, addSubSelectColumn builds the address expression
                    // selected as SendLetterEmail. An empty result turns emailing off.
                    string subSelectStmt = GenFunc.addSubSelectColumn(oVars, cEmailVar, cEmailRoute, OtherData);
                    if (!subSelectStmt.Equals(""))
                    {
                        if (!(subSelectStmt.ToLower().IndexOf("select") < -1)) cFieldString += ", (" + subSelectStmt + ") as SendLetterEmail";
                        else cFieldString += ", isnull(" + subSelectStmt + ", '') as SendLetterEmail";
                        // The attachment name uses the master link and ends in .pdf for PDF
                        // templates or PDF-format letters, and in .rtf otherwise; for example
                        // master link 42 gives "Letter42.pdf".
                        if (!oVars.PDFTemplate)
                        {
                            if (!oVars.PDF_Format)
                                cFieldString += ", 'Letter' + rtrim(ltrim(cast(" + oVars.cMaster + ".link as varchar(15)))) + '.rtf' as LetterNameEmail";
                            else
                                cFieldString += ", 'Letter' + rtrim(ltrim(cast(" + oVars.cMaster + ".link as varchar(15)))) + '.pdf' as LetterNameEmail";
                        }
                        else
                            cFieldString += ", 'Letter' + rtrim(ltrim(cast(" + oVars.cMaster + ".link as varchar(15)))) + '.pdf' as LetterNameEmail";
                    }
                    else
                    {
                        //no email address supplied, turn off hidden marker
                        oVars.EmailLetter = false;
                    }
                }
            }
            // Reviewer lists send each letter by email even when emailing is off, so they still
            // need an attachment name.
            if (!oVars.EmailLetter && (oVars.reviewerList.CompareTo("") != 0 || oVars.reviewerSYSList.CompareTo("") != 0))
            {
                cFieldString += ", 'Letter' + rtrim(ltrim(cast(" + oVars.cMaster + ".link as varchar(15)))) + '" + ((oVars.PDFTemplate || oVars.PDF_Format) ? ".pdf" : ".rtf") + "' as LetterNameEmail";
            }
            int nVarCount = 0;
            int nVarLoop = 0;
            // A null first entry means no variables were found; starting the index at 9999 skips
            // the loop for any shorter list.
            if (oVars.varList[0][0] == null)
            {
                nVarLoop = 9999;
            }
            debug += ",720";
            try
            {
                for (int c = nVarLoop; c < oVars.varList.Length; c++)
                {
                    debug = debug + "h0" + c;
                    // Entries whose name starts with "Error: " are skipped, and only variables
                    // belonging to the master table become columns of the master query.
                    if (!((oVars.varList[c][0].Length >= 7) && oVars.varList[c][0].Substring(0, 7).Equals("Error: ")))
                    {
                        if (oVars.varList[c][1].ToUpper().Equals(oVars.cMaster.ToUpper()))
                        {
                            debug += ",h5";
                            // For "STORED_PROC:" entries, the text after the opening parenthesis
                            // is walked in groups of five comma-separated items, and the fifth
                            // item of each group becomes a column. For example
                            // "a,b,c,d,e,f,g,h,i,j)" at c=3 adds "e as p30", then "j as p31", with
                            // j cut at the closing parenthesis.
                            if (oVars.varList[c][2].ToUpper().IndexOf("STORED_PROC:") > -1)
                            {
                                debug += ",h10";
                                // The skip of 13 characters passes the 12-character "STORED_PROC:"
                                // and one more character before the parameter list is searched.
                                cTemp = oVars.varList[c][2].Substring(oVars.varList[c][2].ToUpper().IndexOf("STORED_PROC:") + 13);
                                cTemp = cTemp.Substring(cTemp.IndexOf("(") + 1);
                                cAlias = "p" + Convert.ToString(c).Trim();
                                string pParam = "";
                                while (cTemp.Length > 0 && cTemp.IndexOf(",") > -1)
                                {
                                    debug += ",h15";
                                    for (int a = 0; a < 5; a++)
                                    {
                                        debug += ",h20";
                                        if (cTemp.IndexOf(",") < 0)
                                        {
                                            debug += ",h25";
                                            if (a == 4)
                                            {
                                                debug += ",h30";
                                                pParam = cTemp.Substring(0, cTemp.IndexOf(")")).Trim();
                                            }
                                            cTemp = "";
                                            a = 5;
                                        }
                                        else
                                        {
                                            debug += ",h35";
                                            if (a == 4)
                                            {
                                                debug += ",h40";
                                                pParam = cTemp.Substring(0, cTemp.IndexOf(",")).Trim();
                                            }
                                            cTemp = cTemp.Substring(cTemp.IndexOf(",") + 1);
                                        }
                                    }
                                    debug += ",h45";
                                    cFieldString += "," + pParam.Trim();
                                    cFieldString += " as " + cAlias + Convert.ToString(nVarCount).Trim();
                                    nVarCount++;
                                }
                            }
                            else
                            {
                                debug += ",h50";
                                // Ordinary variables become columns named "c" plus their index,
                                // for example ", patient.lname as c2". Money expressions also add
                                // their group expression from slot 5 as "g" plus the index when
                                // group subtotals are on.
                                cFieldString += "," + oVars.varList[c][2].Trim();
                                cFieldString += " as c" + Convert.ToString(c).Trim();
                                if (oVars.varList[c][2].IndexOf("convert(money") > -1 && oVars.Group_Subtotal != 0 && oVars.varList[c][5].Length > 0)
                                {
                                    debug += ",h55";
                                    cFieldString += "," + oVars.varList[c][5].Trim();
                                    cFieldString += " as g" + Convert.ToString(c).Trim();
                                }
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException nullExc)
            {
                debug = "Error: " + nullExc.Message.ToString() + " Debug: " + debug;
                oVars.close();
                oVars = null;
                return debug;
            }
            catch (Exception exc)
            {
                debug = "Error: " + exc.Message.ToString() + " Debug: " + debug;
                oVars.close();
                oVars = null;
                return debug;
            }

            string cToBeEmailed = "";
            string rsLetter = "";

            // The sort columns set by RSSort are appended last.
            cFieldString = cFieldString + oVars.SortCols;

            try
            {
                debug += ",755";
                // Retrieve List of letters to print
                try
                {
                    debug += ",760";
                    // oRS may already be closed, because note report types never reopen it, so a
                    // failure to close is ignored.
                    oVars.oRS.Close();
                }
                catch (Exception err)
                {
                    debug += ",765";
                }

                debug += ",780";

                // In recording mode PMLook carries the key used to find this row's entry in the
                // temporary table: dr_id for doctors, the own link for sessions, referrals and
                // slots, and l_patient for other masters.
                if (cComputer.Equals("Compute"))
                {
                    if (oVars.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                    {
                        cFieldString = cFieldString + ", " + oVars.cMaster.Trim() + ".dr_id as PMLook ";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
                    {
                        cFieldString += ", patient.link as PMLook ";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_SESS".ToUpper()))
                    {
                        cFieldString += ", RF_SESS.link as PMLook ";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_REF".ToUpper()))
                    {
                        cFieldString += ", RF_REF.link as PMLook ";
                    }
                    else if (oVars.cMaster.ToUpper().Equals("RF_SSLOT".ToUpper()))
                    {
                        cFieldString += ", RF_SSLOT.link as PMLook ";
                    }
                    else
                    {
                        cFieldString = cFieldString + ", " + oVars.cMaster.Trim() + ".l_patient as PMLook ";
                    }
                }
                // A whitespace-only table name produces a query restricted to master link -999
                // instead of a join.
                if (oVars.cTableName.Trim().Length == 0)
                {
                    cLetterCmd = "Select " + cFieldString + " from " + oVars.cMaster + " where " + oVars.cMaster.Trim() + ".link = -999";
                }
                else
                {
                    // The filter's result table limits the master rows, and cSqlWhere adds the
                    // sort and extra conditions.
                    cLetterCmd = "Select " + cFieldString + " from " + oVars.cTableName + " join " + oVars.cMaster + " on " + oVars.cMaster + ".link=" + oVars.cTableName + ".link " + cSqlWhere;
                }

                debug += ",785";
                // Retrieve Patient Recordset
                string cChildAlias = "";
                try
                {
                    debug += ",790";
                    cChildAlias = "";
                    cChildAlias = oVars.cMaster;

                    int dsRes = 0;
                    // Each setter returns 0 on success, and the data shape runs only when all
                    // three succeed. A result of -1 from RunDataShape ends the run with an empty
                    // string.
                    if (oVars.oMergeData.SetServerName(cServer) == 0 &&
                        oVars.oMergeData.SetDatabaseName(cDatabase) == 0 &&
                        oVars.oMergeData.SetMasterTable(cChildAlias, cLetterCmd) == 0)
                    {
                        dsRes = oVars.oMergeData.RunDataShape();
                        if (dsRes == -1)
                        {
                            oVars.close();
                            oVars = null;
                            return "";
                        }
                        // The merged recordset replaces oRS, so every merge call below reads the
                        // current row from oVars.oRS.
                        oVars.oRS = oVars.oMergeData.GetRS(-1);
                    }
                    else
                    {
                        string cDebug = "";
                        // On failure the master and child SQL are returned, separated by HTML
                        // breaks, to help trace the query.
                        cDebug = "Master: " + cLetterCmd + "<br><br>";
                        for (int g = 0; g < oVars.oMergeData.GetChildCount(); g++)
                        {
                            cDebug += "Child" + g + ": " + oVars.oMergeData.GetChildSQL(g) + "<br><br>";
                        }
                        cTemp = "Error: problem generating DataShape <br><br>" + cDebug + " <br> Debug: " + debug;
                        oVars.close();
                        oVars = null;
                        return cTemp;
                    }

                }
                catch (Exception exc)
                {
                    debug += ",795";
                    string cDebug = "";
                    cDebug = "Master: " + cLetterCmd + "<br><br>";
                    for (int g = 0; g < oVars.oMergeData.GetChildCount(); g++)
                    {
                        cDebug += "Child" + g + ": " + oVars.oMergeData.GetChildSQL(g) + "<br><br>";
                    }
                    cTemp = "Error:   " + exc.Message.ToString() + "<br><br>" + cDebug + " <br> Debug: " + debug;
                    oVars.close();
                    oVars = null;
                    return cTemp;
                }

                debug += ",800";
                // Start Loop Through The Patient's
                if (!(oVars.oRS.EOF))
                {
                    while (!(oVars.oRS.EOF))
                    {
                        bEmailedIt = false;
                        bFaxedIt = false;
                        cToBeEmailed = "";

                        // The body is merged for the current row; PDF templates skip merging, so
                        // rsLetter stays empty for them.
                        if (!oVars.PDFTemplate)
                            rsLetter = GenFunc.eachLetter(cBuffer, oVars, "0", "", OtherData, cComputer, ReportType, r);
                        string cSubject = "";
                        if (oVars.EmailLetter)
                        {
                            emailAddress = oVars.oRS.Fields["SendLetterEmail"].Value.ToString().Trim();

                            // An empty address falls back to the class's DefEmail when one is set.
                            if (!(emailAddress.Length > 0))
                            {
                                if (DefEmail.Length > 0) emailAddress = DefEmail;
                            }

                            // The subject is merged per row like the body and cut to 300
                            // characters.
                            cSubject = GenFunc.eachLetter(oVars.EmailSubject, oVars, "0", "", OtherData, cComputer, ReportType, r);
                            if (cSubject.Length > 300) cSubject = cSubject.Substring(0, 300);
                        }


                        // Emailing wins over faxing and printing. A row is emailed when it has an
                        // address or when any reviewer list is set, and the three closing braces
                        // end the RTF document opened by cOutBytes.
                        if ((oVars.EmailLetter && emailAddress.Length > 0) || oVars.reviewerList.CompareTo("") != 0 || oVars.reviewerSYSList.CompareTo("") != 0)
                        {
                            string completedRTFToEMail = cOutBytes.ToString() + rsLetter + "}}}";
                            GenFunc.Emailit(emailAddress, cSubject, oVars.EmailMessage, oVars.oRS.Fields["LetterNameEmail"].Value.ToString(), completedRTFToEMail, oVars, this, cEmailFormat);

                            numEmails++;
                            // Do not print letter since it was emailed.
                            bEmailedIt = true;
                        }
                        else if (oVars.Faxit != 0)
                        {
                            debug += ",cq";
                            for (int x = 0; x < rsAddr.Length; x++)
                            {
                                debug += ",cr";
                                if (rsAddr[x][1].ToUpper().Equals("FAXV".ToUpper()))
                                {
                                    debug += ",cs";
                                    // The fax variable is merged for this row to get its number.
                                    cToBeEmailed = GenFunc.mergeVarData(rsAddr[x][0], oVars, "0", "", OtherData, cComputer, ReportType, r);
                                }

                                if (rsAddr[x][1].ToUpper().Equals("FAXV".ToUpper()))
                                {
                                    debug += ",cu";
                                    // A valid number whose three characters after the first match
                                    // the local area code loses its first five characters, and
                                    // then its first dash. For example "(555)123-4567" with area
                                    // code 555 becomes "1234567". The prefix and suffix added
                                    // afterward are the empty strings set at the start.
                                    if (PhoneNo(cToBeEmailed) == true)
                                    {
                                        debug += ",cv";
                                        if (cToBeEmailed.Substring(1, 3).ToUpper().Equals(cAreaCode.ToUpper()))
                                        {
                                            debug += ",cw";
                                            cToBeEmailed = cToBeEmailed.Substring(5);
                                        }

                                        if (cToBeEmailed.IndexOf("-") > -1)
                                        {
                                            debug += ",cy";
                                            cToBeEmailed = cToBeEmailed.Substring(0, cToBeEmailed.IndexOf("-")) + cToBeEmailed.Substring(cToBeEmailed.IndexOf("-") + 1);
                                        }
                                        cToBeEmailed = cAreaCodeAbr.Trim() + cToBeEmailed.Trim() + cAreaCodeSuf.Trim();
                                        debug += ",da";
                                        string completedRTFToFax = cOutBytes.ToString() + rsLetter + "}}}";
                                        GenFunc.Faxit(completedRTFToFax, cToBeEmailed, oVars, this, nReport);
                                        numFaxes++;
                                        bFaxedIt = true;
                                    }
                                    else
                                    {
                                        debug += ",db";
                                        returnRTFString.Append(rsLetter);
                                        numLetters++;
                                        if (IsLabel == true)
                                        {
                                            labelString = GenFunc.eachLetter(labelvars, oVars, "0", "", OtherData, cComputer, "RS_LABEL", r);
                                            AppendLabel(oVars.oCmd2, l_vstatus, labelString);
                                        }
                                    }
                                }
                                else
                                {
                                    debug += ",de";
                                    if (cToBeEmailed.Trim().Length > 0)
                                    {
                                        debug += ",df";
                                        returnRTFString = returnRTFString.Append(rsLetter);
                                    }
                                    else
                                    {
                                        debug += ",dj";
                                        returnRTFString.Append(rsLetter);
                                    }
                                    numLetters++;
                                    if (IsLabel == true)
                                    {
                                        labelString = GenFunc.eachLetter(labelvars, oVars, "0", "", OtherData, cComputer, "RS_LABEL", r);
                                        AppendLabel(oVars.oCmd2, l_vstatus, labelString);
                                    }
                                }
                            }

                            // Every non-empty entry of the comma-separated other_fax list also
                            // receives this row's letter, so each extra number adds one fax per
                            // row; entries are not trimmed.
                            string cOtherFaxList = "";
                            cOtherFaxList = GenFunc.QueryOtherData(OtherData, "other_fax");
                            string[] otherFaxArr = cOtherFaxList.Split(',');
                            for (int f = 0; f < otherFaxArr.Length; f++)
                            {
                                if (otherFaxArr[f] != "")
                                {
                                    string completedRTFToFax = cOutBytes.ToString() + rsLetter + "}}}";
                                    GenFunc.Faxit(completedRTFToFax, otherFaxArr[f], oVars, this, nReport);
                                    numFaxes++;
                                }
                            }
                        }
                        else
                        {
                            // Rows that are neither emailed nor faxed are added to the printed
                            // output and counted, with a label when needed.
                            debug += ",dm";
                            returnRTFString.Append(rsLetter);
                            numLetters++;
                            if (IsLabel == true)
                            {
                                labelString = GenFunc.eachLetter(labelvars, oVars, "0", "", OtherData, cComputer, "RS_LABEL", r);
                                AppendLabel(oVars.oCmd2, l_vstatus, labelString);
                            }
                        }

                        string cInsertHidden = "";

                        // Only T and V keep the complete RTF for storing; R records the history
                        // row with no stored text.
                        if (cRecordMe.Equals("T") || cRecordMe.Equals("V"))
                        {
                            cInsertHidden = cOutBytes.ToString() + rsLetter + "}}}";
                        }
                        if (!bEmailedIt && !bFaxedIt)
                        {
                            // The section break goes right before the letter just appended.
                            // Because the buffer may have been flushed after earlier rows,
                            // firstOne is what stops a break before the very first printed letter.
                            if (firstOne == false)
                            {
                                returnRTFString.Insert(returnRTFString.Length - rsLetter.Length, "\\sect\\sectd\\linex0\\endnhere ");
                            }
                            else
                            {
                                firstOne = false;
                            }
                        }
                        // When streaming, the header text and this row's letter are appended to
                        // the end of the TemporaryRTF row with code.write at offset len(code),
                        // single quotes doubled. Both buffers are then emptied, so memory holds
                        // about one letter at a time.
                        if (returnRTFCode == false && !oVars.PDFTemplate)
                        {
                            returnRTFSize += hiddenRTFString.Length + returnRTFString.ToString().Length;

                            oVars.oCmd.CommandType = CommandTypeEnum.adCmdText;
                            // For SIMPLEHTML, a leading "HTML DOCUMENT" marker of 13 characters is
                            // removed before writing.
                            if (oVars.html_format.Equals("SIMPLEHTML") && hiddenRTFString.StartsWith("HTML DOCUMENT")) hiddenRTFString = hiddenRTFString.Remove(0, 13);
                            oVars.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('" + hiddenRTFString.Replace("'", "''") + returnRTFString.ToString().Replace("'", "''") + "', len(code), 0) WHERE link = " + tempSaveID;
                            oVars.oCmd.Execute(out nRecords, ref nRecords, 0);
                            hiddenRTFString = "";
                            returnRTFString.Length = 0;
                        }
                        debug += ",dx";
                        try
                        {
                            debug += ",1065";
                            // History is written in recording modes T, V and R, and also whenever
                            // one ticlet row was given.
                            if (cRecordMe.Equals("T") || cRecordMe.Equals("V") || cRecordMe.Equals("R") || l_ticlet != -1)
                            {
                                string cArea = "VLETR";
                                string cLetterType = "";
                                string cPdfSource = "";
                                bool isTiclet = false;
                                // The area code marks how the letter went out: VLETE emailed,
                                // VLETF faxed, VLETR printed.
                                if (bEmailedIt)
                                {
                                    cArea = "VLETE";
                                }
                                else if (bFaxedIt)
                                {
                                    cArea = "VLETF";
                                }
                                // Letter contents are stored only when the report asks for it or a
                                // ticlet row was given. PDF-format letters move their RTF into
                                // cPdfSource for conversion, RTF letters are stored with quotes
                                // doubled, and PDF templates store no text with type PDF.
                                if (saveRTFInDB || l_ticlet != -1)
                                {
                                    if (!oVars.PDFTemplate)
                                    {
                                        if (oVars.PDF_Format)
                                        {
                                            cLetterType = "PDF";
                                            cPdfSource = cInsertHidden;
                                            cInsertHidden = "";
                                        }
                                        else
                                        {
                                            cInsertHidden = cInsertHidden.Replace("'", "''");
                                        }
                                    }
                                    else
                                    {
                                        cInsertHidden = "";
                                        cLetterType = "PDF";
                                    }
                                }
                                else
                                {
                                    cInsertHidden = "";
                                    cLetterType = "";
                                }
                                debug += ",1067";
                                string cInsertCmd = "";
                                string cUpdateCmd = "";
                                if (l_ticlet != -1)
                                {
                                    // With a ticlet link, that single row is updated instead of
                                    // inserting a new history row.
                                    cInsertCmd = "update ticlet set letterContents= '" + cInsertHidden + "', type = '" + cLetterType + "' where link =" + l_ticlet;
                                    isTiclet = true;
                                }
                                else if (oVars.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                                {
                                    // Each branch copies the temporary-table row for the current
                                    // PMLook key into the history table with the facility, area
                                    // and type, then prepares an update of letterContents for the
                                    // newly inserted link. Doctors are matched by quoted dr_id,
                                    // sessions by their link, referrals through their session,
                                    // slots by l_rf_sslot, and other masters by l_patient.
                                    cInsertCmd = "insert into " + recordMeItemLink + "(fac_cd, dr_id, file_text, letter, send_date, computer, area, letrefno, type) select '" +
                                        SingleQuoteTwice(cFacilityCode) + "', dr_id, file_text, letter, send_date, computer, '" + cArea + "', letrefno, '" + cLetterType + "' from " +
                                        tblRecordMeTmpName + " where dr_id = '" + oVars.oRS.Fields["PMLook"].Value.ToString() + "'";
                                    cUpdateCmd = "update " + recordMeItemLink + " set letterContents= '" + cInsertHidden + "' where link=";
                                }
                                else if (oVars.cMaster.ToUpper().Equals("RF_SESS".ToUpper()))
                                {
                                    cInsertCmd = "insert into " + recordMeItemLink + "(fac_cd, l_patient, l_complaint, file_text, letter, send_date, computer, area, letrefno, type) select '" +
                                        SingleQuoteTwice(cFacilityCode) + "',  rf_sess.l_sf_pop, l_complaint, file_text, letter, send_date, computer, '" + cArea + "', letrefno, '" + cLetterType + "' from " +
                                        tblRecordMeTmpName + " join rf_Sess on rf_sess.l_sf_pop = " + tblRecordMeTmpName + ".l_sf_pop where rf_sess.link = " + oVars.oRS.Fields["PMLook"].Value.ToString();
                                    cUpdateCmd = "update " + recordMeItemLink + " set letterContents= '" + cInsertHidden + "' where link=";
                                }
                                else if (oVars.cMaster.ToUpper().Equals("RF_REF".ToUpper()))
                                {
                                    cInsertCmd = "insert into " + recordMeItemLink + "(fac_cd, l_patient, l_complaint, file_text, letter, send_date, computer, area, letrefno, type) select '" +
                                        SingleQuoteTwice(cFacilityCode) + "',  rf_sess.l_sf_pop, l_complaint, file_text, letter, send_date, computer, '" + cArea + "', letrefno, '" + cLetterType + "' from " +
                                        tblRecordMeTmpName + " join rf_Sess on rf_sess.l_sf_pop = " + tblRecordMeTmpName + ".l_sf_pop where rf_sess.link = (SELECT L_RF_SESS FROM RF_REF WHERE LINK = " +
                                        oVars.oRS.Fields["PMLook"].Value.ToString() + " )";
                                    cUpdateCmd = "update " + recordMeItemLink + " set letterContents= '" + cInsertHidden + "' where link=";
                                }
                                else if (oVars.cMaster.ToUpper().Equals("RF_SSLOT".ToUpper()))
                                {
                                    cInsertCmd = "insert into " + recordMeItemLink + "(fac_cd, l_patient, l_complaint, file_text, letter, send_date, computer, area, letrefno, type) select '" +
                                        SingleQuoteTwice(cFacilityCode) + "',  l_sf_pop, l_complaint, file_text, letter, send_date, computer, '" + cArea + "', letrefno, '" + cLetterType + "' from " +
                                        tblRecordMeTmpName + " where " + tblRecordMeTmpName + ".l_rf_sslot = " + oVars.oRS.Fields["PMLook"].Value.ToString();
                                    cUpdateCmd = "update " + recordMeItemLink + " set letterContents= '" + cInsertHidden + "' where link=";
                                }
                                else
                                {
                                    cInsertCmd = "insert into " + recordMeItemLink + "(fac_cd, l_patient, l_complaint, file_text, letter, send_date, computer, area, letrefno, type) select '" +
                                        SingleQuoteTwice(cFacilityCode) + "',  l_patient, l_complaint, file_text, letter, send_date, computer, '" + cArea + "', letrefno, '" + cLetterType + "' from " +
                                        tblRecordMeTmpName + " where l_patient = " + oVars.oRS.Fields["PMLook"].Value.ToString();
                                    cUpdateCmd = "update " + recordMeItemLink + " set letterContents= '" + cInsertHidden + "' where link=";
                                }
                                int newLink = 0;
                                string cBinaryCmd = string.Empty;
                                if (isTiclet)
                                {
                                    oVars.oSQL.SimpleSelect(cInsertCmd);
                                    cBinaryCmd = "UPDATE ticlet SET pdfCode = @BinaryAttach where link = " + l_ticlet;
                                }
                                else
                                {
                                    if (cRecordMe.ToUpper().Equals("R"))
                                    {
                                        // Recall mode R increases the patient's recall count by
                                        // one before the history row is inserted.
                                        string cRecallCmd = "update patient2 set recall_nm1 = recall_nm1+1 where l_patient = (select l_patient from " + tblRecordMeTmpName +
                                            " where l_patient = " + oVars.oRS.Fields["PMLook"].Value.ToString() + ")";
                                        oVars.oSQL.SimpleSelect(cRecallCmd);
                                    }
                                    // The new history link returned by Insert_Record is used for
                                    // the contents update and for the PDF bytes.
                                    newLink = oVars.oSQL.Insert_Record(cInsertCmd);
                                    oVars.oSQL.SimpleSelect(cUpdateCmd + newLink);
                                    cBinaryCmd = "UPDATE " + recordMeItemLink + " SET pdfCode = @BinaryAttach where link = " + newLink;
                                }
                                if (!oVars.PDFTemplate)
                                {
                                    if (oVars.PDF_Format)
                                    {
                                        if (saveRTFInDB || l_ticlet != -1)
                                        {
                                            bool pdfFailed = false;
                                            // PDF-format letters are converted: images are
                                            // embedded in the RTF, the SautinSoft converter turns
                                            // it into PDF bytes, and these are saved into pdfCode
                                            // through the @BinaryAttach parameter.
                                            PdfMetamorphosis pdfConverter = new PdfMetamorphosis();
                                            pdfConverter.SetSerial("YOUR-PDF-METAMORPHOSIS-SERIAL");
                                            RTFImage rtfImage = new RTFImage(oVars.oSQL, oVars.virtualPath);
                                            try
                                            {
                                                byte[] pdfBytes = pdfConverter.RtfToPdfConvertByte(rtfImage.EmbedImageInRTF(cPdfSource));
                                                oVars.oSQL.UpdateBinary(cBinaryCmd, "@BinaryAttach", pdfBytes);
                                            }
                                            catch (Exception)
                                            {
                                                // A failed conversion is not fatal; the record's
                                                // type is then set to NULL instead of PDF.
                                                pdfFailed = true;
                                            }
                                            string cTypeValue = "'PDF'";
                                            if (pdfFailed)
                                            {
                                                cTypeValue = "NULL";
                                            }
                                            try
                                            {
                                                // The RTF source is stored as letterContents next to
                                                // the PDF, with quotes doubled; a failure of this
                                                // update is ignored.
                                                cInsertHidden = cPdfSource;
                                                cInsertHidden = cInsertHidden.Replace("'", "''");
                                                if (isTiclet)
                                                {
                                                    cUpdateCmd = "UPDATE ticlet SET  type = " + cTypeValue + ", letterContents= '" + cInsertHidden + "' where link = " + l_ticlet;
                                                }
                                                else
                                                {
                                                    cUpdateCmd = "UPDATE " + recordMeItemLink + " SET type = " + cTypeValue + ", letterContents= '" + cInsertHidden + "' where link = " + newLink;
                                                }
                                                oVars.oSQL.SimpleSelect(cUpdateCmd);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // PDF templates copy the template's stored pdfCode bytes into
                                    // the record. Nothing is copied when the template has no PDF
                                    // bytes.
                                    if (saveRTFInDB || l_ticlet != -1)
                                    {
                                        string cPdfCmd = "select pdfCode as code from " + oVars.templateTbl + " WITH (NOLOCK) where link = " + oVars.l_template + " and pdfCode is not null";
                                        DataSet dsPdf = new DataSet();
                                        dsPdf = oVars.oSQL.SelectIntoDataSet(dsPdf, cPdfCmd, "PDF");
                                        if (dsPdf.Tables["PDF"].Rows.Count > 0)
                                        {
                                            byte[] pdfBytes = (byte[])dsPdf.Tables["PDF"].Rows[0]["code"];
                                            oVars.oSQL.UpdateBinary(cBinaryCmd, "@BinaryAttach", pdfBytes);
                                        }
                                    }
                                }
                                cInsertHidden = "";
                            }
                        }
                        catch (Exception err)
                        {
                            debug = "Error:\t" + err.Message.ToString() + " Debug: " + debug;
                            oVars.close();
                            oVars = null;
                            returnRTFString.Length = 0;
                            return debug;
                        }
                        // Advances to the next merged row; the loop ends at EOF.
                        oVars.oRS.MoveNext();
                    }
                }
            }
            catch (COMException comExc)
            {
                returnRTFString.Length = 0;
                returnRTFString.Insert(0, "Error: Unable to Generate the Letters:" + cLetterCmd + ":: ").Append(" " + comExc.Message.ToString() + " Debug: " + debug);
            }

            try
            {
                // delete table of VLETTERS
                if (cRecordMe.Equals("T") || cRecordMe.Equals("V"))
                {
                    debug += ",1068";
                    oVars.oCmd.CommandText = "drop table " + tblRecordMeTmpName;
                    oVars.oCmd.Execute(out nRecords, ref nRecords, 0);
                }

                debug += ",1070";
                //update VSTATUS

                oVars.oCmd.CommandText = "update vstatus set NumFaxes = " + numFaxes.ToString() + ", NumEmails = " + numEmails.ToString() + ", NumLetters = " + numLetters.ToString() + " where link = " + l_vstatus.ToString();
                oVars.oCmd.Execute(out nRecords, ref nRecords, 0);

                debug += ",1075";
            }
            catch (Exception err)
            {

                debug = "Error:\t" + err.Message.ToString() + " Debug: " + debug;
                oVars.close();
                oVars = null;
                return debug;
            }


            if (returnRTFCode == false && !oVars.PDFTemplate)
            {
                // A stored loop error is returned before anything more is written to TemporaryRTF.
                if (returnRTFString.ToString().StartsWith("Error: Unable to Generate the Letters:"))
                {
                    oVars.close();
                    oVars = null;
                    return returnRTFString.ToString();
                }
                // Adds the final write to the running character count reported through
                // outputRTFsize.
                returnRTFSize += hiddenRTFString.Length + returnRTFString.ToString().Length;
                try
                {
                    oVars.oCmd.CommandType = CommandTypeEnum.adCmdText;
                    string osql = "";
                    if (oVars.html_format.Equals("SIMPLEHTML") && hiddenRTFString.StartsWith("HTML DOCUMENT")) hiddenRTFString = hiddenRTFString.Remove(0, 13);
                    // The remaining header text is written first, then the remaining letters.
                    oVars.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('" + hiddenRTFString.Replace("'", "''") + "', len(code), 0) WHERE link = " + tempSaveID;
                    oVars.oCmd.Execute(out nRecords, ref nRecords, 0);
                    if (oVars.html_format.Equals("SIMPLEHTML"))
                    {
                        osql = "UPDATE temporaryRTF SET code.write('" + returnRTFString.ToString().Replace("'", "''") + "', len(code), 0) WHERE link = " + tempSaveID;
                    }
                    else
                    {
                        // Non-HTML output gets a closing brace to end the RTF document; SIMPLEHTML
                        // output does not.
                        osql = "UPDATE temporaryRTF SET code.write('" + returnRTFString.ToString().Replace("'", "''") + "}', len(code), 0) WHERE link = " + tempSaveID;
                    }
                    oVars.oCmd.CommandText = osql;
                    oVars.oCmd.Execute(out nRecords, ref nRecords, 0);
                    oVars.close();
                    oVars = null;
                    returnRTFString.Length = 0;
                    // Streamed output returns only the TemporaryRTF link, for example
                    // "Success:812", and the caller reads the content from that row.
                    returnRTFString.Append("Success:" + tempSaveID);
                    hiddenRTFString = "";
                }
                catch (Exception err)
                {
                    debug = "Error:\t" + err.Message.ToString() + " Debug: " + debug + ",Just before exit";
                    oVars.close();
                    oVars = null;
                    returnRTFString.Length = 0;
                    return debug;
                }
            }
            // outputRTFsize is a class field; it stays 0 when RTF is returned directly or the
            // template is PDF, since only streamed writes add to the total.
            outputRTFsize = returnRTFSize;
            return returnRTFString.ToString();
        }//END OF RUNLETTER
    } //END OF CLASS
}
