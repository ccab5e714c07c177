/*
 * Produces verification letters for every record that a stored filter selects, and returns an
 * empty string on success or text starting with "Error:" on failure. A PublicVars instance (PV)
 * holds the connection, recordsets and run settings, and is passed to GenFunc, RSFilt, RSSort and
 * GetSelect. The steps run in a fixed order: read options from OtherData, load the filter, system
 * defaults and report rows, build filter clauses, sort order and merge variables, and assemble the
 * select column list. It then runs a data shape and reserves a block of letter numbers. Last, each
 * master record is merged and either emailed or stored through AppendLetter.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using ADODB;
using System.Security.Principal;
using System.Diagnostics;

using System.EnterpriseServices;
using System.Web;

namespace RennoZa
{
    //Represents a record list used for doing Letters/Labels/Verification letters and routing sheets
    public partial class RSList
    {

        // Used for doing a Verification Letter
        private string RunLetterVerifSet(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeaderString, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus)
        {

            // debug is a breadcrumb trail that goes into every error message. Most steps append a
            // marker, but some assign it outright (",25", "g0"+i, "535", "h0"+i, ",855"), so the
            // trail only shows markers since the last reset.
            debug = "0";
            System.Text.StringBuilder oStringBuild = new System.Text.StringBuilder();
            oStringBuild.EnsureCapacity(10000);
            string cOrderBy = "";
            string recordMe = "";
            // This builder holds the method's return value. It is written only in the COMException
            // handler at the end, so a run that reaches the end without that exception returns an
            // empty string.
            System.Text.StringBuilder short_sttrbuild = new System.Text.StringBuilder();
            short_sttrbuild.EnsureCapacity(256000);
            string cTested = "";
            // dup and dup_value are loaded from sysmsl.dupverify and sysmsl.dupresend and passed
            // by ref to GetSelect. When dup_value is above zero, each record first asks
            // GetLetRefNo for an existing letter number.
            int dup = 0;
            int dup_value = 0;
            String FilterName = "0";
            String coverflag = "";
            // Holds the next unused number in the block of letter reference numbers reserved from
            // NextIncrement. It is incremented each time a record takes a number from the block.
            int new_new_letter_no = 0;
            String new_letter_no = "0";
            String fac_rgts = "";
            bool emailLetter = false;
            string l_header = "";
            bool emailSent = false;
            string LabelVarSentence = "";
            String RTFName = "";
            bool PrintLabels = false;
            string email_format = "";
            debug += ",5";

            // PV is shared with every helper this method calls. The error returns close it and set
            // it to null before returning.
            PublicVars PV = new PublicVars();
            PV.virtualPath = virtualPath;
            // OtherData is a keyed string read with GenFunc.QueryOtherData. This method reads
            // l_syslogin, fac_cd, isquick, recordme, autofax, autoemail and autoelec from it.
            PV.l_syslogin = GenFunc.QueryOtherData(OtherData, "l_syslogin");
            PV.nFilter = nFilter;
            String fac_cd = GenFunc.QueryOtherData(OtherData, "fac_cd");
            PV.fac_cd = fac_cd;
            // A blank facility code puts the user in global mode. It also decides the facility
            // email fallbacks and PrintFacInGlobalMode further down.
            if (fac_cd.Trim().Length == 0)
            {
                PV.UserInGlobalMode = true;
            }
            string isquick = GenFunc.QueryOtherData(OtherData, "isquick");
            debug = ",25";
            recordMe = GenFunc.QueryOtherData(OtherData, "recordme");
            // VerSetTable arrives as "table:order" and the colon must not be the first character.
            // For example, "VERSET:lname" gives cOrderBy "lname" and VerSetTable "VERSET".
            if (VerSetTable.IndexOf(":") > 0 && VerSetTable.IndexOf(":") < VerSetTable.Trim().Length)
            {
                debug = ",30";
                cOrderBy = VerSetTable.Substring(VerSetTable.Trim().IndexOf(":") + 1);
                VerSetTable = VerSetTable.Substring(0, VerSetTable.Trim().IndexOf(":")).Trim();
            }
            else
            {
                debug = ",35";
                // Without an order part the run stops before any database work and returns an
                // error.
                PV.close();
                PV = null;
                return "Error: No type was specified for the verification letter. Debug:" + debug;
            }

            String temp = GenFunc.QueryOtherData(OtherData, "autofax");
            // Each auto flag is true only when the option, trimmed, equals "true" in any letter
            // case. Empty or any other text gives false.
            if (temp.Trim().ToUpper().Equals("true".ToUpper()))
            {
                PV.autofax = true;
            }
            else
            {
                PV.autofax = false;
            }
            temp = GenFunc.QueryOtherData(OtherData, "autoemail");
            if (temp.Trim().ToUpper().Equals("true".ToUpper()))
            {
                PV.autoemail = true;
            }
            else
            {
                PV.autoemail = false;
            }
            temp = GenFunc.QueryOtherData(OtherData, "autoelec");
            if (temp.Trim().ToUpper().Equals("true".ToUpper()))
            {
                PV.autoelec = true;
            }
            else
            {
                PV.autoelec = false;
            }
            // This block covers setup. Any exception in it, including a FormatException from
            // bool.Parse on a blank bit column, returns "Error: <message>" with the trail and
            // ",520".
            try
            {
                debug += ",40";
                PV.setConnect(cServer, cDatabase);
                PV.oRS.CacheSize = 100;
                PV.nFiltType = filtType;


                debug += ",43";

                PV.l_rs_real = nFilter.ToString();
                // RS_REAL holds the filter definition. The LINK value is an int, so only digits
                // enter this query.
                PV.oRS.Open("Select MASTERDBF,TABLE_NAME from RS_REAL where LINK = " + nFilter, PV.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                debug += ",45";
                // EOF and BOF both true means the query returned no rows.
                if (PV.oRS.EOF && PV.oRS.BOF)
                {
                    debug += ",50";
                    PV.close();
                    PV = null;
                    new System.Text.StringBuilder().ToString();
                    return "Error: Unable to find the Filter Record you Specified, Link: " + Convert.ToString(nFilter) + " Debug: " + debug;
                }
                // A filter with no TABLE_NAME ends the run with an empty string, the same value a
                // run without errors returns.
                if (PV.oRS.Fields["TABLE_NAME"].Value.ToString().Length == 0)
                {
                    PV.close();
                    PV = null;
                    return "";
                }
                PV.oRS.MoveFirst();
                // cMaster is upper-cased. Later it is compared with DRNAME and PATIENT and used as
                // the column prefix in the select list.
                PV.cMaster = PV.oRS.Fields["MASTERDBF"].Value.ToString().Trim().ToUpper();
                PV.cTableName = PV.oRS.Fields["TABLE_NAME"].Value.ToString().Trim();
                PV.oRS.Close();
                debug += ",55";
                // The facility rights string is kept both on PV and in fac_rgts. fac_rgts is
                // passed to RSSort, getRepVars and eachLetter.
                fac_rgts = GenFunc.GetFacilityRights(PV.oCmd2, OtherData, fac_cd, PV);
                PV.FacilityRights = fac_rgts;
                PV.levelaccss = GenFunc.GetUserRights(OtherData, PV);

                debug += ",65";
                PV.oRS.CacheSize = 100;
                // From the system defaults row, only rptpath and print_fac are used here.
                PV.oRS.Open("Select dfphone,dfcity,zip_def,dfstate,dfsal,dftitle,print_fac,rptoutfolder,rptpath,groupsp from sysmsl", PV.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                debug += ",75";
                if (PV.oRS.EOF && PV.oRS.BOF)
                {
                    debug += ",80";
                    PV.close();
                    PV = null;
                    return "Error: Unable to find the System Defaults DatabaseDebug: " + debug;
                }
                PV.oRS.MoveFirst();
                PV.RTFPath = PV.oRS.Fields["rptpath"].Value.ToString();
                debug += ",90";
                // bool.Parse accepts only "True" or "False" in any letter case. An ADO bit value
                // converts to one of these, but a null converts to an empty string and throws.
                bool defFac = bool.Parse(PV.oRS.Fields["print_fac"].Value.ToString());

                debug += ",330";
                // The facility is printed in global mode only when no facility code was given and
                // the system default asks for it.
                if (fac_cd.Trim().Length == 0 && defFac == true)
                {
                    debug += ",335";
                    PV.PrintFacInGlobalMode = true;
                }
                PV.oRS.Close();

                PV.oRS.CacheSize = 100;
                string reportTable = ReportType.Trim();
                // ReportType names the report table. The cross join copies the system-wide email
                // subject and message from sysmsl2 onto the report row as SysEmailSubj and
                // SysEmailMess. If sysmsl2 has no rows, the join returns none and the not-found
                // error below is returned.
                PV.oRS.Open("Select a.*, b.EmailSubj as SysEmailSubj, b.emailMess as SysEmailMess from " + reportTable + " a cross join sysmsl2 b where a.LINK=" + nReport, PV.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                debug += ",365";
                if (PV.oRS.EOF && PV.oRS.BOF)
                {
                    debug += ",370";
                    PV.close();
                    PV = null;
                    new System.Text.StringBuilder().ToString();
                    return "Error: Unable to find the " + ReportType.Trim() + " Record you Specified, Link: " + Convert.ToString(nReport) + "Debug: " + debug;
                }
                PV.oRS.MoveFirst();

                debug += ",380";
                emailLetter = PV.autoemail;
                // The label sentence is kept only when p_label is true. Otherwise it is cleared
                // before merge variables are collected.
                LabelVarSentence = PV.oRS.Fields["labelvars"].Value.ToString();
                PrintLabels = bool.Parse(PV.oRS.Fields["p_label"].Value.ToString());
                coverflag = PV.oRS.Fields["coverfl"].Value.ToString().Trim();
                debug += ",385";
                // FILT_VAR sets AppFilt to 1, which later makes GetFilters add the filter clauses
                // to the master select.
                if (bool.Parse(PV.oRS.Fields["FILT_VAR"].Value.ToString()))
                {
                    debug += ",387";
                    PV.AppFilt = 1;
                }
                debug += ",415";
                PV.EmailLetter = PV.autoemail;
                PV.RTFName = PV.oRS.Fields["SHORTNAME"].Value.ToString().Trim();
                // Email settings are read only when auto email is on.
                if (PV.EmailLetter == true || emailLetter == true)
                {
                    email_format = PV.oRS.Fields["email_format"].Value.ToString().Trim();
                    PV.PDF_Format = bool.Parse(PV.oRS.Fields["PDF_Format"].Value.ToString());

                    // The subject comes from the first non-blank source in this order: the
                    // report's EmailSubj, the facility's EmailSubj (only when a facility code is
                    // given), sysmsl2's subject, then a fixed text. For example, a blank report
                    // subject with facility subject "Verify" gives "Verify".
                    if (PV.oRS.Fields["EmailSubj"].Value.ToString().Trim().Length > 0)
                    {
                        PV.EmailSubject = PV.oRS.Fields["EmailSubj"].Value.ToString().Trim();
                    }
                    else if (fac_cd.Trim().Length > 0)
                    {

                        PV.oRS2.CacheSize = 100;
                        // The facility code is embedded with its single quotes doubled, so a code
                        // such as O'K stays inside the SQL string literal.
                        PV.oRS2.Open("Select EmailSubj from facility where fac_cd = '" + fac_cd.Replace("'", "''") + "'", PV.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (PV.oRS2.Fields["EmailSubj"].Value.ToString().Trim().Length > 0)
                        {
                            PV.EmailSubject = PV.oRS2.Fields["EmailSubj"].Value.ToString().Trim();
                        }

                        PV.oRS2.Close();
                    }

                    if (PV.EmailSubject.Length == 0)
                    {

                        if (PV.oRS.Fields["SysEmailSubj"].Value.ToString().Trim().Length > 0)
                        {
                            PV.EmailSubject = PV.oRS.Fields["SysEmailSubj"].Value.ToString().Trim();
                        }
                        else
                        {
                            PV.EmailSubject = "No Subject Supplied";
                        }
                    }

                    // The message body uses the same order of sources as the subject: report, then
                    // facility, then sysmsl2.
                    if (PV.oRS.Fields["EmailMess"].Value.ToString().Trim().Length > 0)
                    {
                        PV.EmailMessage = PV.oRS.Fields["EmailMess"].Value.ToString().Trim();
                    }
                    else if (fac_cd.Trim().Length > 0)
                    {

                        PV.oRS2.CacheSize = 100;
                        PV.oRS2.Open("Select EmailMess from facility where fac_cd = '" + fac_cd.Replace("'", "''") + "'", PV.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                        if (PV.oRS2.Fields["EmailMess"].Value.ToString().Trim().Length > 0)
                        {
                            PV.EmailMessage = PV.oRS2.Fields["EmailMess"].Value.ToString().Trim();
                        }

                        PV.oRS2.Close();
                    }


                    if (PV.EmailMessage.Length == 0)
                    {

                        if (PV.oRS.Fields["SysEmailMess"].Value.ToString().Trim().Length > 0)
                        {
                            PV.EmailMessage = PV.oRS.Fields["SysEmailMess"].Value.ToString().Trim();
                        }
                        else
                        {
                            PV.EmailMessage = "No Subject Supplied";
                        }
                    }
                }
                debug += ",460";

            }
            catch (Exception danger)
            {
                debug = "Error: " + danger.Message.ToString() + " Debug: " + debug + ",520";
                PV.close();
                PV = null;
                return debug;
            }
            // This stage builds the filter clauses and their readable descriptions. Only
            // COMException is caught here, so other exceptions leave the method.
            try
            {
                debug += ",525";
                StringBuilder sbFilters = new StringBuilder();
                // l_header is still empty at this point, so only the letter body is searched for
                // the #REP_FILTER placeholder.
                if ((l_header + cBuffer).IndexOf("#REP_FILTER") > -1)
                {
                    PV.Rep_Filter_On = true;
                }

                ADODB.Recordset oRS4 = new ADODB.Recordset();
                oRS4.CacheSize = 100;
                // The filter lines are read in Ord order and left-joined to their field
                // definitions. fdbfName is an alias for the field's own dbf_name.
                oRS4.Open("Select rs_filt.*, rs_field.f_name, rs_field.rec_type, rs_field.hard_filt, rs_field.dbf_name as fdbfName from rs_filt left join rs_field on rs_filt.l_rs_field = rs_field.link where rs_filt.l_rs_real=" + nFilter + " Order by Ord", PV.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (!oRS4.EOF && !oRS4.BOF)
                {
                    debug += ",530";
                    oRS4.MoveFirst();
                    int i = 1;
                    bool first = true;

                    while (!oRS4.EOF)
                    {
                        try
                        {
                            debug = "g0" + i;
                            // FilterVars is a jagged table. The first filter line fills slot 0 in
                            // place, and each later line grows the table with GenFunc.ASize and
                            // fills the new last slot. Columns 0, 1, 2, 3 and 6 hold the dbf name,
                            // description, SQL clause, joining operator and route.
                            if (PV.FilterVars[0][0] != null)
                            {
                                PV.FilterVars = GenFunc.ASize(PV.FilterVars);
                            }
                            PV.FilterVars[PV.FilterVars.Length - 1][0] = oRS4.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",g10";
                            PV.FilterVars[PV.FilterVars.Length - 1][1] = oRS4.Fields["DESCRIPT"].Value.ToString().Trim();

                            // A non-blank C_ACTION is used as the clause as written. Otherwise
                            // RSFilt.MakeFilter builds the clause from the field, its type,
                            // operator2, the two filter values and the hard-filter flag.
                            if (oRS4.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                PV.FilterVars[PV.FilterVars.Length - 1][2] = oRS4.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                PV.FilterVars[PV.FilterVars.Length - 1][2] = RSFilt.MakeFilter(oRS4.Fields["Full_Name"].Value.ToString().Trim(), oRS4.Fields["f_name"].Value.ToString(), oRS4.Fields["rec_type"].Value.ToString(), oRS4.Fields["operator2"].Value.ToString().Trim(), oRS4.Fields["Filt_Value"].Value.ToString().Trim(), oRS4.Fields["Filt_Value2"].Value.ToString().Trim(), bool.Parse(oRS4.Fields["Hard_Filt"].Value.ToString()), oRS4.Fields["fdbfName"].Value.ToString().Trim(), oRS4.Fields["descript"].Value.ToString().Trim(), PV);

                            }
                            // Either kind of clause passes through GenFunc.RemoveComments before
                            // it is stored.
                            PV.FilterVars[PV.FilterVars.Length - 1][2] = GenFunc.RemoveComments(PV.FilterVars[PV.FilterVars.Length - 1][2]);
                            PV.FilterVars[PV.FilterVars.Length - 1][3] = oRS4.Fields["Operator"].Value.ToString().Trim();
                            PV.FilterVars[PV.FilterVars.Length - 1][6] = oRS4.Fields["route"].Value.ToString().Trim();
                        }
                        catch (NullReferenceException nothing)
                        {
                            debug += ",g20";
                            PV.FilterVars[0][0] = oRS4.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",g25";
                            PV.FilterVars[0][1] = oRS4.Fields["DESCRIPT"].Value.ToString().Trim();

                            if (oRS4.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                PV.FilterVars[0][2] = oRS4.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                PV.FilterVars[0][2] = RSFilt.MakeFilter(oRS4.Fields["Full_Name"].Value.ToString().Trim(), oRS4.Fields["f_name"].Value.ToString(), oRS4.Fields["rec_type"].Value.ToString(), oRS4.Fields["operator2"].Value.ToString().Trim(), oRS4.Fields["Filt_Value"].Value.ToString().Trim(), oRS4.Fields["Filt_Value2"].Value.ToString().Trim(), bool.Parse(oRS4.Fields["Hard_Filt"].Value.ToString()), oRS4.Fields["fdbfName"].Value.ToString().Trim(), oRS4.Fields["descript"].Value.ToString().Trim(), PV);
                            }
                            PV.FilterVars[0][2] = GenFunc.RemoveComments(PV.FilterVars[0][2]);
                            PV.FilterVars[PV.FilterVars.Length - 1][3] = oRS4.Fields["Operator"].Value.ToString().Trim();
                            PV.FilterVars[0][6] = oRS4.Fields["route"].Value.ToString().Trim();
                        }

                        // Readable filter text is built when filters are shown or the letter
                        // contains #REP_FILTER. Each line ends in " \par ", an RTF paragraph
                        // break.
                        if (PV.Disp_Filters || PV.Rep_Filter_On)
                        {
                            debug += ",g35";
                            // Lines after the first start with their joining operator. The first
                            // line instead gets NONE or NOT when the upper-cased operator contains
                            // that word past its first character.
                            if (!first)
                            {
                                sbFilters.Append(oRS4.Fields["OPERATOR"].Value.ToString().Trim() + " ");
                            }
                            else if (oRS4.Fields["OPERATOR"].Value.ToString().ToUpper().IndexOf("NONE") > 0)
                            {
                                sbFilters.Append("NONE");
                            }
                            else if (oRS4.Fields["OPERATOR"].Value.ToString().ToUpper().IndexOf("NOT") > 0)
                            {
                                sbFilters.Append("NOT");
                            }
                            debug += ",g45";
                            sbFilters.Append(oRS4.Fields["P1"].Value.ToString().Trim() + " ");
                            sbFilters.Append(oRS4.Fields["DESCRIPT"].Value.ToString().Trim() + " ");
                            sbFilters.Append(oRS4.Fields["P2"].Value.ToString().Trim() + " \\par ");
                        }

                        first = false;

                        oRS4.MoveNext();
                        i++;
                    }//End While
                    if (PV.Rep_Filter_On)
                    {
                        string tempSbFilters = sbFilters.ToString();
                        // The last six characters, the final " \par ", are dropped. At least one
                        // line was read, so the text always ends with that separator.
                        PV.Rep_Filter_Content = tempSbFilters.Substring(0, tempSbFilters.Length - 6);
                    }
                    if (PV.Disp_Filters)
                    {
                        debug = "535";
                        sbFilters.Append(" \\par ");
                        // When filters are displayed, the block is followed by one more paragraph
                        // break.
                        oStringBuild.Append(sbFilters.ToString());
                    }
                    oRS4.Close();
                    oRS4 = null;
                    debug += ",540";
                }
            }
            catch (COMException danger)
            {
                debug = "Error: " + danger.Message.ToString() + " debug: " + debug;
                PV.close();
                PV = null;
                return debug;
            }
            string vars;
            try
            {
                debug += ",545";
                // RSSort.Execute returns text starting with "Error:" (checked without regard to
                // case) or "No Sort Requested". The sort columns are added to the select later
                // through PV.SortCols.
                RSSort ok = new RSSort();
                string Order_By;
                Order_By = ok.Execute(ReportType, PV, fac_rgts);
                ok = null;
                if (Order_By.Length >= 6 && Order_By.Substring(0, 6).ToUpper().Equals("Error:".ToUpper()))
                {
                    debug += ",550";
                    PV.close();
                    PV = null;
                    return Order_By + "Debug:" + debug;
                }
                if (Order_By.ToUpper().Equals("No Sort Requested".ToUpper()))
                {
                    debug += ",555";
                    Order_By = "";
                }
                debug += ",560";
                // Label variables are searched only when labels are printed, so an unused label
                // sentence adds no merge variables.
                if (!PrintLabels)
                {
                    LabelVarSentence = "";
                }
                // getRepVars collects the merge variables in the letter body and label sentence.
                // Its error check is case-sensitive, unlike the sort check above.
                vars = GenFunc.getRepVars(cBuffer + LabelVarSentence, PV, fac_rgts, VerSetTable, OtherData, ReportType);
                if (vars.Length >= 6 && vars.Substring(0, 6) == "Error:")
                {
                    debug += ",565";
                    PV.close();
                    PV = null;
                    return vars + "Debug:" + debug;
                }


            }
            catch (Exception danger)
            {
                debug = "Error: " + danger.Message.ToString() + " debug: " + debug;
                PV.close();
                PV = null;
                return debug;
            }
            // shape_part1 is the master column list, and it always starts with the master link.
            String shape_part1 = PV.cMaster + ".link";
            if (PV.EmailLetter)
            {
                // Email needs an address column, and only the DRNAME and PATIENT masters get one
                // here. For any other master, email is turned off for the run.
                if (PV.cMaster.ToUpper().Equals("DRNAME".ToUpper()) || PV.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
                {
                    shape_part1 += "," + PV.cMaster + ".email as SendLetterEMail";
                    String ext = ".rtf";
                    // The attachment extension is .pdf when PDFTemplate is set or, without a
                    // template, when PDF_Format is set. For example, PDFTemplate false and
                    // PDF_Format true give ".pdf"; both false give ".rtf".
                    if (PV.PDFTemplate == false)
                    {
                        if (PV.PDF_Format == false)
                            ext = ".rtf";
                        else
                            ext = ".pdf";
                    }
                    else
                        ext = ".pdf";
                    shape_part1 += ", 'Letter' + rtrim(ltrim(cast(" + PV.cMaster + ".link as varchar(15)))) + '" + ext + "' as LetterNameEmail";

                    if (PV.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
                    {
                        shape_part1 += ", 'Letter' + rtrim(ltrim(DRName.dr_id)) + '" + ext + "' as LetterNameEmail";
                    }
                    else//patient
                    {
                        shape_part1 += ", 'Letter' + rtrim(ltrim(" + PV.cMaster + ".pat_id)) + '" + ext + "' as LetterNameEmail";
                    }
                }
                else
                {
                    //cannot email
                    PV.EmailLetter = false;
                }
            }
            // start_child_at numbers the stored-procedure columns across all variables so their
            // aliases stay unique. A countchilden of 9999 makes the loop start past the end when
            // the variable list is empty.
            int start_child_at = 0;
            int countchilden = 0;
            if (PV.varList[0][0] == null)
            {
                countchilden = 9999;
            }

            debug += ",720";
            try
            {
                // Entries whose name starts with "Error: " are skipped. Only variables whose
                // column 1 names the master table add columns to the master select.
                for (int i = countchilden; i < PV.varList.Length; i++)
                {
                    debug = "h0" + i;
                    if (PV.varList[i][0].Length >= 7 && PV.varList[i][0].Substring(0, 7).Equals("Error: "))
                    {

                    }
                    else if (PV.varList[i][1].ToUpper().Equals(PV.cMaster.ToUpper()))
                    {
                        debug += ",h5";
                        if (PV.varList[i][2].ToUpper().IndexOf("STORED_PROC:") > -1)
                        {
                            debug += ",h10";
                            // The marker is 12 characters long, so adding 13 also skips the
                            // character after it. The text up to and including "(" is then
                            // removed.
                            string str_orginal = PV.varList[i][2].Substring(PV.varList[i][2].ToUpper().IndexOf("STORED_PROC:") + 13);
                            str_orginal = str_orginal.Substring(str_orginal.IndexOf("(") + 1);
                            new System.Text.StringBuilder().ToString();
                            string Int_Alias = "p" + Convert.ToString(i).Trim();
                            string str_cur = "";
                            // The parameters are read in groups of five, and the fifth parameter
                            // of each group becomes a column. For example, "a,b,c,d,e)" gives "e",
                            // and "a,b,c,d,e,v,w,x,y,z)" gives "e" then "z". When no comma is
                            // left, the text up to ")" is taken and the text is emptied so the
                            // loops end.
                            while (str_orginal.Length > 0 && str_orginal.IndexOf(",") > -1)
                            {
                                debug += ",h15";
                                for (int p_num = 0; p_num < 5; p_num++)
                                {
                                    debug += ",h20";
                                    if (str_orginal.IndexOf(",") < 0)
                                    {
                                        debug += ",h25";
                                        if (p_num == 4)
                                        {
                                            debug += ",h30";
                                            str_cur = str_orginal.Substring(0, str_orginal.IndexOf(")")).Trim();
                                        }
                                        str_orginal = "";
                                        p_num = 5;
                                    }
                                    else
                                    {
                                        debug += ",h35";
                                        if (p_num == 4)
                                        {
                                            debug += ",h40";
                                            str_cur = str_orginal.Substring(0, str_orginal.IndexOf(",")).Trim();
                                        }
                                        str_orginal = str_orginal.Substring(str_orginal.IndexOf(",") + 1);
                                    }
                                }//EndFor
                                debug += ",h45";
                                shape_part1 += "," + str_cur.Trim();
                                new System.Text.StringBuilder().ToString();
                                // The alias joins "p", the variable index and the running counter.
                                // For example, variable 3 with counter 0 gives p30.
                                shape_part1 += " as " + Int_Alias + Convert.ToString(start_child_at).Trim();
                                start_child_at++;
                            }//EndWhile
                        }
                        else
                        {
                            debug += ",h50";
                            // An ordinary variable is aliased c plus its index, such as c4.
                            shape_part1 += "," + PV.varList[i][2].Trim();
                            new System.Text.StringBuilder().ToString();
                            shape_part1 += " as c" + Convert.ToString(i).Trim();
                            // A money expression adds a g-aliased group column only when group
                            // subtotals are on and column 5 holds an expression.
                            if (PV.varList[i][2].IndexOf("convert(money") > -1 && PV.Group_Subtotal != 0 && PV.varList[i][5].Length > 0)
                            {
                                debug += ",h55";
                                shape_part1 += "," + PV.varList[i][5].Trim();
                                new System.Text.StringBuilder().ToString();
                                shape_part1 += " as g" + Convert.ToString(i).Trim();
                            }
                        }
                    } //end if PV.varList[i][1].ToUpper().Equals(PV.cMaster.ToUpper())
                }//end for
            }
            catch (NullReferenceException danger)
            {
                debug = "Error: " + danger.Message.ToString() + " debug: " + debug;
                PV.close();
                PV = null;
                return debug;
            }
            catch (Exception danger)
            {
                debug = "Error: " + danger.Message.ToString() + " debug: " + debug;
                PV.close();
                PV = null;
                return debug;
            }
            string str_one_rec = "";
            string str_all_rec = "";
            shape_part1 += PV.SortCols;
            // Only COMException is caught by this block's handler. Other exceptions, such as a
            // FormatException from Int32.Parse below, leave the method uncaught.
            try
            {
                debug += ",755";
                try
                {
                    debug += ",760";
                    // PV.oRS may already be closed, so any exception from Close is ignored.
                    PV.oRS.Close();
                }
                catch (Exception pass)
                {
                    debug += ",765";
                }
                debug += ",770";
                PV.oRS.CacheSize = 100;
                PV.oRS.Open("select dupresend, dupverify from sysmsl", PV.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (!PV.oRS.EOF && !PV.oRS.BOF)
                {
                    debug += ",775";
                    // Int32.Parse throws on a blank or non-numeric value.
                    int dupverify = Int32.Parse(PV.oRS.Fields["dupverify"].Value.ToString());
                    dup = dupverify;
                    int dupresend = Int32.Parse(PV.oRS.Fields["dupresend"].Value.ToString());
                    dup_value = dupresend;
                }
                PV.oRS.Close();

                // GetSelect builds the master SELECT. The dup values are passed by ref, so
                // GetSelect can change them before they are used per record.
                str_one_rec = GetSelect(PV, ref dup, ref dup_value, PV.cTableName, VerSetTable, shape_part1, fac_cd, cOrderBy, isquick);

                // Filter clauses are added when the report asks for them or the run is in quick
                // mode.
                if (PV.AppFilt == 1 || isquick.ToUpper().Equals("true".ToUpper()))
                {
                    str_one_rec += GetFilters(PV, VerSetTable);
                }


                debug += ",790";

                try
                {
                    string master_table = "";
                    master_table = PV.cMaster;
                    int f = 0;
                    // The three setters are joined with &&, so each must return 0, and a setter
                    // that fails skips the rest. A RunDataShape result of -1 ends the run with an
                    // empty string. Otherwise GetRS(-1) replaces PV.oRS with the shaped recordset
                    // that the letter loop walks.
                    if (PV.oMergeData.SetServerName(cServer) == 0 && PV.oMergeData.SetDatabaseName(cDatabase) == 0 && PV.oMergeData.SetMasterTable(master_table, str_one_rec) == 0)
                    {
                        f = PV.oMergeData.RunDataShape();
                        if (f == -1)
                        {
                            return "";
                        }
                        PV.oRS = PV.oMergeData.GetRS(-1);
                    }
                    else
                    {
                        // The error text lists the master SQL and each child SQL, separated by
                        // HTML breaks.
                        String str_error = "";
                        str_error = "Master: " + str_one_rec + "<br><br>";
                        for (int r = 0; r < PV.oMergeData.GetChildCount(); r++)
                        {
                            str_error += "Child" + Convert.ToString(r) + ": " + PV.oMergeData.GetChildSQL(r) + "<br><br>";
                        }
                        String down = "Error: problem generating DataShape <br><br>" + str_error + " <br> Debug: " + debug;
                        PV.close();
                        PV = null;
                        return down;
                    }
                }
                catch (Exception danger)
                {
                    debug += ",795";
                    String str_error = "";
                    str_error = "Master: " + str_one_rec + "<br><br>";
                    for (int r = 0; r < PV.oMergeData.GetChildCount(); r++)
                    {
                        str_error += "Child" + Convert.ToString(r) + ": " + PV.oMergeData.GetChildSQL(r) + "<br><br>";
                    }
                    String down = "Error:   " + danger.Message.ToString() + "<br><br>" + str_error + " <br> Debug: " + debug;
                    PV.close();
                    PV = null;
                    return down;
                }
                debug += ",800";
                bool first_rec_pass = true;
                bool email_done = false;
                // A second connection serves GetLetRefNo and AppendLetter while PV.oRS is still
                // open. CommandTimeout 0 gives ADO commands on it no time limit.
                ADODB.Connection oConn2 = new ADODB.Connection();
                ADODB.Command oCmd3 = new ADODB.Command();
                ADODB.Recordset oRSCount = new ADODB.Recordset();
                debug += ",810";
                string connected = GenFunc.GetConnectString(cServer, cDatabase);

                oConn2.Open(connected, "", "", 0);

                oCmd3.ActiveConnection = oConn2;

                oCmd3.CommandTimeout = 0;
                //artificially get the number of records

                int ii = str_one_rec.IndexOf("FrOm"); ;

                if (ii < 0)
                {
                    ii = 0;
                }
                String NotReallySQL = "select count(*) RecCount " + str_one_rec.Substring(ii);
                debug += ",815";
                oRSCount.Open(NotReallySQL, oConn2, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                //get the number of records
                debug += ",820";
                int numRecords = Int32.Parse(oRSCount.Fields["RecCount"].Value.ToString());
                oRSCount.Close();
                //Now get a range of numbers that we can increment with
                debug += ",825";
                if (numRecords > 0)
                {
                    // Each parameter row gives the name, ADO type, direction and size, with the
                    // value in index 5. The call asks NextIncrement to advance NextLetRefNo by the
                    // record count.
                    string[][] procParams = new string[3][];
                    for (int k = 0; k < 3; k++)
                    {
                        procParams[k] = new string[6];
                    }
                    procParams[0][0] = "RETURN_VALUE";
                    procParams[0][1] = "ADINTEGER";
                    procParams[0][2] = "ADPARAMRETURNVALUE";
                    procParams[0][3] = "10";
                    procParams[0][4] = "";
                    procParams[0][5] = "";
                    procParams[1][0] = "inFieldName";
                    procParams[1][1] = "ADVARCHAR";
                    procParams[1][2] = "ADPARAMINPUT";
                    procParams[1][3] = "12";
                    procParams[1][4] = "";
                    procParams[1][5] = "NextLetRefNo";
                    procParams[2][0] = "inQuantity";
                    procParams[2][1] = "ADINTEGER";
                    procParams[2][2] = "ADPARAMINPUT";
                    procParams[2][3] = "10";
                    procParams[2][4] = "";
                    procParams[2][5] = Convert.ToString(numRecords);
                    string nextNumber = GenFunc.ExecStored("NextIncrement", procParams, PV);

                    // The returned value is taken as the last number of the reserved block. For
                    // example, 1050 for 50 records gives a first number of 1001, so the letters
                    // use 1001 through 1050.
                    new_new_letter_no = Int32.Parse(nextNumber) + 1 - numRecords;
                }

                bool printit = false;

                if (!PV.oRS.EOF)
                {
                    while (!PV.oRS.EOF)
                    {
                        emailSent = false;
                        debug += ",ab";
                        // With dup_value above zero, GetLetRefNo may return an existing number for
                        // the record. A blank result falls back to the next number in the block,
                        // as every record does when dup_value is zero.
                        if (dup_value > 0)
                        {
                            debug += ",ac";
                            new_letter_no = GetLetRefNo(PV.oRS, oCmd3, ref dup_value, nReport, recordMe, VerSetTable, PV);
                            if (new_letter_no.Trim().Length == 0)
                            {
                                debug += ",ad";
                                new_letter_no = new_new_letter_no.ToString().Trim();
                                new_new_letter_no++;
                            }
                        }
                        else
                        {
                            debug += ",ae";
                            new_letter_no = new_new_letter_no.ToString().Trim();
                            new_new_letter_no++;
                        }
                        debug += "af";
                        // l_vertable from the current row is passed to eachLetter as the filter
                        // name.
                        FilterName = PV.oRS.Fields["l_vertable"].Value.ToString();
                        debug += ",ag";
                        debug += ",cp";
                        str_all_rec = "";
                        // eachLetter merges the letter body for the current row with its letter
                        // number. The email copy gets the header and three closing braces added,
                        // while AppendLetter receives the bare body.
                        cTested = GenFunc.eachLetter(cBuffer, PV, FilterName, VerSetTable, OtherData, new_letter_no, ReportType, fac_rgts);

                        if (PrintLabels)
                        {
                            // The label sentence is merged as report type RS_LABEL, and the result
                            // goes to AppendLetter in the RTFName argument.
                            RTFName = GenFunc.eachLetter(LabelVarSentence, PV, FilterName, VerSetTable, OtherData, new_letter_no, "RS_LABEL", fac_rgts);
                        }



                        email_done = false;

                        bool verElec = false;

                        // ver_elec may come back as boolean text or as "1". Any other value leaves
                        // verElec false.
                        if (!bool.TryParse(PV.oRS.Fields["ver_elec"].Value.ToString(), out verElec))
                        {
                            if (PV.oRS.Fields["ver_elec"].Value.ToString() == "1")
                                verElec = true;
                        }

                        // A record sent electronically is not emailed and always goes through
                        // AppendLetter.
                        if (PV.autoelec == true && verElec == true)
                        {
                            printit = true;
                        }
                        else
                        {
                            printit = false;
                        }



                        // Email goes out only when the record is not electronic, email is enabled
                        // for this master, and the row has a non-blank address. The address has
                        // its single quotes doubled by SingleQuoteTwice.
                        if (printit == false && PV.EmailLetter == true && PV.oRS.Fields["email"].Value.ToString().Trim().Length > 0)
                        {

                            GenFunc.Emailit(SingleQuoteTwice(PV.oRS.Fields["email"].Value.ToString().Trim()), PV.EmailSubject, PV.EmailMessage, PV.oRS.Fields["LetterNameEmail"].Value.ToString(), cHeaderString + cTested + "}}}", PV, this, email_format);
                            emailSent = true;

                            // An emailed letter is recorded only when a recordme value was
                            // supplied.
                            if (recordMe.Length > 0)
                            {
                                AppendLetter(oConn2, oCmd3, PV.oRS, cDatabase, cServer, l_vstatus, cTested, VerSetTable, fac_cd, "", "", coverflag, true, new_letter_no, recordMe, nReport, RTFName);
                            }
                        }
                        else
                        {
                            debug += ",dm";
                            // Every letter that is not emailed is stored, and emailLetter (the
                            // autoemail flag) goes with it.
                            AppendLetter(oConn2, oCmd3, PV.oRS, cDatabase, cServer, l_vstatus, cTested, VerSetTable, fac_cd, "", "", coverflag, emailLetter, new_letter_no, recordMe, nReport, RTFName);
                            email_done = true;
                        }
                        PV.oRS.MoveNext();
                        first_rec_pass = false;
                    }
                }

                debug = ",855";

                debug += ",860";

                // The second connection is closed only on the normal path.
                oConn2.Close();

            }
            catch (COMException danger)
            {
                short_sttrbuild.Length = 0;
                // A COMException anywhere in the shape, numbering or letter stage replaces the
                // result with an error that includes the master select, the message and the trail.
                short_sttrbuild.Insert(0, "Error: Unable to Generate the Report:" + str_one_rec + ":: ").Append(" " + danger.Message.ToString() + " Debug: " + debug);
            }
            // PV is closed here on both the normal path and the COMException path.
            PV.close();
            PV = null;
            return short_sttrbuild.ToString();
        }//end function
    }
}
