/*
 * Produces text output for a report definition. It loads filter and template metadata from the
 * database, builds one SELECT over a master table, runs it through vars.oMergeData, and renders
 * the cBuffer template once for each returned row. RunExport and RunOnlineForm follow the same
 * sequence: read keys from OtherData, find the master table from RS_REAL or from a DrivingTable
 * key for filter type 15, call GenFunc.getRepVars on the template, turn each varList entry bound
 * to the master table into an aliased select column, then shape and walk the data. RunExport also
 * loads the report row named by ReportType and the rs_filt rows into vars.FilterVars.
 * RunOnlineForm instead reads the print_fac default and limits the query to one master link.
 * Failures come back as returned strings beginning with "Error", carrying the step markers
 * collected in the shared debug field.
 */
using System;
using System.Diagnostics;
using System.Linq;
using AlneVia;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Runtime.InteropServices;
using ADODB;

namespace RennoZa
{
    public partial class RSList
    {
        /// <summary>
        /// Builds an export as one concatenated string, with one rendering of the cBuffer template
        /// for each row returned for the master table. Returns "" when the filter's TABLE_NAME is
        /// empty or RunDataShape reports -1, and a string starting with "Error" when a lookup or
        /// query fails in a caught way. cHeaderString, cFooter, VerSetTable and l_vstatus are not
        /// read in this method.
        /// </summary>
        private String RunExport(String cServer, String cDatabase, int nFilter, int filtType, String ReportType, int nReport, String cHeaderString, String cBuffer, String cFooter, String VerSetTable, String OtherData, int l_vstatus)
        {
            // Set later from the report row's ftpencrypt column.
            bool ftpEncrypt = false;
            // Resets the shared trace. Each later step appends a marker such as ",40", so an error
            // string shows the last step reached.
            debug = "0";
            System.Text.StringBuilder cRetVal = new System.Text.StringBuilder();
            // Preallocated because every data row appends a full template rendering to this
            // builder.
            cRetVal.EnsureCapacity(256000);

            String cStmt = "";
            String fac_Filt = "";


            debug += ",5";
            PublicVars vars = new PublicVars();
            vars.virtualPath = this.virtualPath;

            // setConnect must run before any recordset is opened, since every query below uses
            // vars.oConn.
            vars.setConnect(cServer, cDatabase);

            // Lets ADO fetch 100 rows at a time from the server for this recordset.
            vars.oRS.CacheSize = 100;

            // QueryOtherData pulls single keyed values such as l_syslogin, fac_cd and DrivingTable
            // out of the OtherData string.
            vars.l_syslogin = GenFunc.QueryOtherData(OtherData, "l_syslogin");

            vars.nFilter = nFilter;

            String fac_cd = GenFunc.QueryOtherData(OtherData, "fac_cd");
            vars.fac_cd = fac_cd;

            // An empty or blank facility code puts the user in global mode; the flag travels with
            // vars into the GenFunc calls below.
            if (fac_cd.Trim().Length == 0)
            {
                vars.UserInGlobalMode = true;
            }


            ADODB.Recordset rFac = new ADODB.Recordset();
            rFac.CacheSize = 100;
            // Reads the export's delimiter before the main try block. If no exports row matches
            // nReport, vars.delimiter keeps whatever value PublicVars gave it.
            rFac.Open("SELECT delimiter FROM exports WHERE link = " + nReport, vars.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            if (!rFac.EOF && !rFac.BOF)
            {
                vars.delimiter = rFac.Fields["delimiter"].Value.ToString().Trim();
            }
            rFac.Close();
            rFac = null;
            debug += ",20";


            try
            {
                debug += ",40";

                vars.nFiltType = filtType;

                if (filtType != 15) //general filters dont have a record in rs_real, so we dont open that thus faster readtime		
                {
                    debug += ",43";
                    // The filter link is also kept as text on vars for later use by helpers that
                    // receive vars.
                    vars.l_rs_real = nFilter.ToString();
                    vars.oRS.Open("Select MASTERDBF,TABLE_NAME from RS_REAL where LINK = " + nFilter, vars.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    debug += ",45";
                    // EOF and BOF both true means the query returned no rows.
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug += ",50";
                        vars.close();
                        vars = null;
                        StringBuilder run3 = new System.Text.StringBuilder();
                        run3.Length = 0;
                        run3.Insert(0, "Error: Unable to find the Filter Record you Specified, Link: " + Convert.ToString(nFilter) + " Debug: " + debug);
                        return run3.ToString();
                    }
                    else
                    {
                        // An empty TABLE_NAME ends the run with an empty result before the master
                        // name is read.
                        if (vars.oRS.Fields["TABLE_NAME"].Value.ToString().Length == 0)
                        {
                            return "";
                        }
                        vars.oRS.MoveFirst();
                        // cMaster serves both as the FROM table and as the prefix of the first
                        // select column, MASTER.link.
                        vars.cMaster = vars.oRS.Fields["MASTERDBF"].Value.ToString().Trim().ToUpper();
                        vars.cTableName = vars.oRS.Fields["TABLE_NAME"].Value.ToString().Trim();
                        vars.oRS.Close();
                    }
                }
                else //is general filter
                {
                    debug += ",53";
                    //for General filters grab the driving table from Othr data
                    vars.cMaster = GenFunc.QueryOtherData(OtherData, "DrivingTable").ToUpper();
                }

                debug += ",60";
                // Facility rights are computed once here, stored on vars, and also passed as
                // fac_Filt into getRepVars and eachLetter.
                fac_Filt = GenFunc.GetFacilityRights(vars.oCmd2, OtherData, fac_cd, vars);
                vars.FacilityRights = fac_Filt;
                vars.levelaccss = GenFunc.GetUserRights(OtherData, vars);

                debug += ",65";

                vars.oRS.CacheSize = 100;
                // ReportType names the table that holds the report definition. The matching row
                // must supply the ftpencrypt, FILT_VAR and TYPE columns read below.
                vars.oRS.Open("Select a.* from " + ReportType + " a where a.LINK=" + nReport, vars.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);

                debug += ",365";

                if (vars.oRS.EOF && vars.oRS.BOF)
                {
                    debug += ",370";
                    vars.close();
                    vars = null;
                    StringBuilder run3 = new System.Text.StringBuilder();
                    run3.Length = 0;
                    run3.Insert(0, "Error: Unable to find the " + ReportType.Trim() + " Record you Specified, Link: " + Convert.ToString(nReport) + "Debug: " + debug);
                    return run3.ToString();
                }
                else
                {
                    vars.oRS.MoveFirst();

                    debug += ",385";

                    // Convert.ToBoolean and bool.Parse accept only True or False text in any case.
                    // Any other value, including an empty one, throws and is returned as an Error
                    // string by the catch below.
                    ftpEncrypt = Convert.ToBoolean(vars.oRS.Fields["ftpencrypt"].Value.ToString());
                    if (bool.Parse(vars.oRS.Fields["FILT_VAR"].Value.ToString()))
                    {
                        debug += ",387";
                        // AppFilt keeps its PublicVars value unless FILT_VAR is true.
                        vars.AppFilt = 1;
                    }

                    debug += ",395";

                    vars.ExportTargetType = vars.oRS.Fields["TYPE"].Value.ToString().Trim();

                    debug += ",460";
                }

            }
            catch (Exception objError)
            {
                // A failure in the filter or report lookup returns the exception message together
                // with the trace so far.
                debug += ",520";
                return "Error: " + objError.Message.ToString() + " Debug: " + debug;
            }


            try
            {
                debug += ",525";
                ADODB.Recordset fRs = new ADODB.Recordset();
                fRs.CacheSize = 100;
                // Loads this filter's saved lines in Ord order together with the linked rs_field
                // attributes. Because of the left join, a line with no matching field still
                // appears, with null f_name, rec_type, hard_filt and fdbfName.
                fRs.Open("Select rs_filt.*, rs_field.f_name, rs_field.rec_type, rs_field.hard_filt, rs_field.dbf_name as fdbfName from rs_filt left join rs_field on rs_filt.l_rs_field = rs_field.link where rs_filt.l_rs_real=" + nFilter + " Order by Ord", vars.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                if (!fRs.EOF && !fRs.BOF)
                {
                    debug += ",530";
                    fRs.MoveFirst();
                    while (!fRs.EOF)
                    {

                        try
                        {
                            // A filled first slot means a row is already stored, so ASize is
                            // called to resize the array and the row is written into its last
                            // slot. An empty first slot is written in place instead.
                            if ((System.Object)(vars.FilterVars[0][0]) != null)
                            {
                                vars.FilterVars = (string[][])GenFunc.ASize(vars.FilterVars);
                            }
                            // Slot layout: 0 DBF_NAME, 1 DESCRIPT, 2 the condition text, 3
                            // Operator, 6 route. Indexes 4 and 5 are not written here.
                            vars.FilterVars[vars.FilterVars.Length - 1][0] = (fRs.Fields["DBF_NAME"].Value.ToString().Trim());
                            debug += ",g10";
                            vars.FilterVars[vars.FilterVars.Length - 1][1] = (fRs.Fields["DESCRIPT"].Value.ToString().Trim());
                            // A non-empty C_ACTION is used as the condition text as is. Otherwise
                            // MakeFilter builds it from the field, the operator and the one or two
                            // filter values.
                            if (fRs.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                vars.FilterVars[vars.FilterVars.Length - 1][2] = fRs.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                vars.FilterVars[vars.FilterVars.Length - 1][2] = RSFilt.MakeFilter(
                                    fRs.Fields["Full_Name"].Value.ToString().Trim(),
                                    fRs.Fields["f_name"].Value.ToString(),
                                    fRs.Fields["rec_type"].Value.ToString(),
                                    fRs.Fields["operator2"].Value.ToString().Trim(),
                                    fRs.Fields["Filt_Value"].Value.ToString().Trim(),
                                    fRs.Fields["Filt_Value2"].Value.ToString().Trim(),
                                    bool.Parse(fRs.Fields["Hard_Filt"].Value.ToString()),
                                    fRs.Fields["fdbfName"].Value.ToString().Trim(),
                                    fRs.Fields["descript"].Value.ToString().Trim(),
                                    vars
                                    );
                            }

                            // Comments are stripped from the condition however it was produced.
                            vars.FilterVars[vars.FilterVars.Length - 1][2] = GenFunc.RemoveComments(vars.FilterVars[vars.FilterVars.Length - 1][2]);
                            vars.FilterVars[vars.FilterVars.Length - 1][3] = fRs.Fields["Operator"].Value.ToString().Trim();
                            vars.FilterVars[vars.FilterVars.Length - 1][6] = fRs.Fields["route"].Value.ToString().Trim();

                        }
                        catch (System.NullReferenceException objError) //expect to see this error on the first fVar
                        {
                            // Fills the first filter slot from the current row, using the same
                            // choice between C_ACTION and MakeFilter.
                            debug += ",g20";
                            vars.FilterVars[0][0] = fRs.Fields["DBF_NAME"].Value.ToString().Trim();
                            debug += ",g25";
                            vars.FilterVars[0][1] = fRs.Fields["DESCRIPT"].Value.ToString().Trim();
                            if (fRs.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                            {
                                vars.FilterVars[0][2] = fRs.Fields["C_ACTION"].Value.ToString().Trim();
                            }
                            else
                            {
                                vars.FilterVars[0][2] = RSFilt.MakeFilter(
                                fRs.Fields["Full_Name"].Value.ToString().Trim(),
                                fRs.Fields["f_name"].Value.ToString(),
                                fRs.Fields["rec_type"].Value.ToString(),
                                fRs.Fields["operator2"].Value.ToString().Trim(),
                                fRs.Fields["Filt_Value"].Value.ToString().Trim(),
                                fRs.Fields["Filt_Value2"].Value.ToString().Trim(),
                                bool.Parse(fRs.Fields["Hard_Filt"].Value.ToString()),
                                fRs.Fields["fdbfName"].Value.ToString().Trim(),
                                fRs.Fields["descript"].Value.ToString().Trim(),
                                vars
                                );
                            }

                            vars.FilterVars[0][2] = GenFunc.RemoveComments(vars.FilterVars[0][2]);
                            vars.FilterVars[vars.FilterVars.Length - 1][3] = fRs.Fields["Operator"].Value.ToString().Trim();
                            vars.FilterVars[0][6] = fRs.Fields["route"].Value.ToString().Trim();


                        }
                        // The cursor advances after either path, so each rs_filt row is consumed
                        // once.
                        fRs.MoveNext();
                    }
                    fRs.Close();
                    fRs = null;
                    debug += ",540";
                }


            }
            catch (COMException objError)
            {
                // Only COM errors from the filter load become an Error string here; other
                // exception types propagate to the caller.
                return "Error: " + objError.Message.ToString() + " debug: " + debug;
            }

            //now fix the formatting of the values inserted

            try
            {
                debug += ",560";
                // getRepVars processes the cBuffer template with the facility filter and OtherData
                // context. Its result is only checked for an Error prefix, since cStmt is rebuilt
                // later.
                cStmt = GenFunc.getRepVars(cBuffer, vars, fac_Filt, "", OtherData, ReportType);
                // The length test stops Substring from throwing on results shorter than six
                // characters.
                if (cStmt.Length >= 6)
                {
                    if (cStmt.Substring(0, 6) == "Error:")
                    {
                        debug += ",565";
                        vars.close();
                        vars = null;
                        return cStmt + "Debug:" + debug;
                    }
                }

            }
            catch (Exception objError)
            {
                debug = "Error: " + objError.Message.ToString() + " Debug: " + debug;
                vars.close();
                vars = null;
                return debug;
            }



            Int32 startnum;
            // Every select list starts with MASTER.link, so each shaped row carries its master
            // key.
            String sel_String = vars.cMaster + ".link";
            // fieldNum numbers stored-procedure columns and is never reset between variables, so
            // aliases keep counting across all STORED_PROC entries.
            Int32 fieldNum = 0;

            int startingVar = 0;

            // When the first variable slot is empty, starting at 9999 makes the loop condition
            // false unless varList has more than 9999 rows, so only the link column is selected.
            if ((System.Object)(vars.varList[0][0]) == null)
            {
                startingVar = 9999;
            }

            debug += ",720";
            try
            {
                startnum = startingVar;
                // Uses each varList row as follows: column 0 is checked for an Error prefix,
                // column 1 is compared with the master table, and column 2 is appended as the
                // select expression.
                while (startnum < vars.varList.GetUpperBound(0) + 1)
                {
                    // This is an assignment, not an append, so the trace restarts for each
                    // variable and an error reports the index reached.
                    debug = "h0" + startnum.ToString();
                    // Entries whose text starts with "Error: " are skipped. The length check keeps
                    // Substring from throwing on short entries.
                    if (vars.varList[startnum][0].Length >= 7)
                    {
                        if (vars.varList[startnum][0].Substring(0, 7).Equals("Error: "))
                        {
                            startnum++; continue;
                        }
                    }

                    // Only variables bound to the master table add columns, and the comparison
                    // ignores case.
                    if (vars.varList[startnum][1].ToUpper().Equals(vars.cMaster.ToUpper()))
                    {
                        debug += ",h5";
                        if (vars.varList[startnum][2].ToUpper().IndexOf("STORED_PROC:") > -1)
                        {
                            debug += ",h10";

                            // The offset is one more than the length of "STORED_PROC:", so one
                            // character after the marker is also skipped before the search for the
                            // opening parenthesis.
                            String cParseArr = vars.varList[startnum][2].Substring(vars.varList[startnum][2].ToUpper().IndexOf("STORED_PROC:") + 13);

                            cParseArr = cParseArr.Substring(cParseArr.IndexOf("(") + 1);

                            new StringBuilder().ToString();
                            String prefix = "p" + Convert.ToString(startnum).Trim();

                            String sTempHolder = "";

                            // Takes every fifth argument of the procedure call. For example, with
                            // cParseArr "a,b,c,d,e,f,g,h,i,j)", the first pass keeps e and leaves
                            // "f,g,h,i,j)". The second pass keeps j, taken up to the closing
                            // parenthesis, and empties the text, so two columns are added.
                            while (cParseArr.Length > 0 && cParseArr.IndexOf(",") > -1)
                            {
                                debug += ",h15";

                                // Each pass consumes up to five comma-separated arguments and
                                // keeps only the fifth in sTempHolder. When no comma is left, the
                                // remainder up to ")" is kept if it is the fifth, and the text is
                                // cleared to end both loops.
                                for (Int32 fieldsFound = 0; fieldsFound < 5; ++fieldsFound)
                                {
                                    debug += ",h20";
                                    if (cParseArr.IndexOf(",") < 0)
                                    {
                                        debug += ",h25";
                                        if (fieldsFound == 4)
                                        {
                                            debug += ",h30";
                                            sTempHolder = cParseArr.Substring(0, cParseArr.IndexOf(")")).Trim();
                                        }
                                        cParseArr = "";
                                        fieldsFound = 5;
                                    }
                                    else
                                    {
                                        debug += ",h35";
                                        if (fieldsFound == 4)
                                        {
                                            debug += ",h40";
                                            sTempHolder = cParseArr.Substring(0, cParseArr.IndexOf(",")).Trim();
                                        }
                                        cParseArr = cParseArr.Substring(cParseArr.IndexOf(",") + 1);
                                    }
                                }
                                debug += ",h45";
                                // If fewer than five arguments remained, sTempHolder still holds
                                // the previous pass's value (empty on the first pass), and that
                                // value is what gets appended.
                                sel_String += "," + sTempHolder.Trim();
                                new StringBuilder().ToString();
                                // With startnum 3 and fieldNum starting at 0, the aliases read
                                // p30, p31 and so on.
                                sel_String += " as " + prefix + Convert.ToString(fieldNum).Trim();
                                fieldNum++;
                            }

                        }
                        else
                        {
                            debug += ",h50";
                            // Ordinary variables add their expression aliased as c plus the
                            // varList index; for example, index 7 becomes c7.
                            sel_String += "," + vars.varList[startnum][2].Trim();
                            new StringBuilder().ToString();
                            sel_String += " as c" + Convert.ToString(startnum).Trim();
                        }
                    }


                    startnum++;
                }
            }
            catch (System.NullReferenceException objError)
            {
                // Both catch blocks turn the failure into an Error string carrying the
                // per-variable trace, and close vars before returning.
                debug = "Error: " + objError.Message.ToString() + " Debug: " + debug;

                vars.close();
                vars = null;
                return debug;
            }
            catch (Exception objError)
            {
                debug = "Error: " + objError.Message.ToString() + " Debug: " + debug;

                vars.close();
                vars = null;
                return debug;
            }

            try
            {
                debug += ",755";
            

                try
                {
                    debug += ",760";
                    // Closes the report-definition recordset left open by the lookup above. If it
                    // is already closed, the error is ignored and only marked in the trace.
                    vars.oRS.Close();
                }
                catch (Exception oErr)
                {
                    debug += ",765";
                }


                debug += ",780";
                Int32 count = 0;


                // cTableName is only assigned in the RS_REAL branch, which returns early on an
                // empty TABLE_NAME. The empty case here therefore arises for general filters, and
                // the query then asks for a master row with link -999.
                if (vars.cTableName.Trim().Length == 0)
                {
                    cStmt = "Select " + sel_String + " from " + vars.cMaster + " where " + vars.cMaster.Trim() + ".link = -999";
                }
                else
                {
                    // Otherwise the filter's table supplies the rows and is joined to the master
                    // on equal link values.
                    cStmt = "Select " + sel_String + " from " + vars.cTableName + " join " + vars.cMaster + " on " + vars.cMaster + ".link=" + vars.cTableName + ".link ";
                }
                debug += ",785";

                try
                {
                    debug += ",790";
                    String pTableName = "";
                    pTableName = vars.cMaster;

                    count = 0;

                    // Each setter must return 0. They run left to right with short-circuiting, so
                    // the first failure skips the rest and falls to the error listing below.
                    if (vars.oMergeData.SetServerName(cServer) == 0 && vars.oMergeData.SetDatabaseName(cDatabase) == 0 && vars.oMergeData.SetMasterTable(pTableName, cStmt) == 0)
                    {
                        // A count of -1 from RunDataShape ends the run with an empty string.
                        count = (System.Int32)vars.oMergeData.RunDataShape();
                        if (count == -1)
                        { return ""; }

                        // GetRS(-1) replaces vars.oRS with the shaped result, which the render
                        // loop below and eachLetter, through vars, then read.
                        vars.oRS = (ADODB.Recordset)vars.oMergeData.GetRS(-1);


                    }
                    else
                    {
                        String val_ = "";
                        // The error text lists the master SQL and every child SQL known to
                        // oMergeData, separated by HTML line breaks, so it shows as separate lines
                        // in a browser.
                        val_ = "Master: " + cStmt + "<br><br>";

                        for (Int32 count_ = 0; count_ < vars.oMergeData.GetChildCount(); count_++)
                        {
                            val_ = val_ + "Child" + Convert.ToString(count_) + ": " + vars.oMergeData.GetChildSQL(count_) + "<br><br>";
                        }

                        String val_2 = "Error: problem generating DataShape " + "<br><br>" + val_ + " <br> Debug: " + debug;
                        vars.close();
                        vars = null;
                        return val_2;
                    }

                }
                catch (Exception objError)
                {
                    // An exception while configuring or running the shape produces the same SQL
                    // listing, headed by the exception message.
                    debug += ",795";
                    String val_ = "";
                    val_ = "Master: " + cStmt + "<br><br>";

                    for (Int32 count_ = 0; count_ < vars.oMergeData.GetChildCount(); count_++)
                    {
                        val_ = val_ + "Child" + Convert.ToString(count_) + ": " + vars.oMergeData.GetChildSQL(count_) + "<br><br>";
                    }

                    String val_2 = "Error:   " + objError.Message.ToString() + "<br><br>" + val_ + " <br> Debug: " + debug;
                    vars.close();
                    vars = null;
                    return val_2;
                }

                debug += ",800";

                if (((ADODB._Recordset)vars.oRS).EOF == false)
                {
                    // Each record is rendered by eachLetter from the cBuffer template while
                    // vars.oRS sits on that record. The results are appended with no separator
                    // added here.
                    while (vars.oRS.EOF == false)
                    {
                        debug += ",cp";
                        AlneVia.AES cs_enc = new AlneVia.AES();
                        String ftpString = "";

                        if (ftpEncrypt)
                        {
                            ftpString = GenFunc.eachLetter(cBuffer, vars, "0", "", OtherData, "0", ReportType, fac_Filt);
                            cRetVal.Append(ftpString);
                        }
                        else
                        {
                            cRetVal.Append(GenFunc.eachLetter(cBuffer, vars, "0", "", OtherData, "0", ReportType, fac_Filt));
                        }

                        vars.oRS.MoveNext();
                        debug += ",ds";


                    }
                }
                // This is an assignment, so the trace is reset once the loop finishes.
                debug = ",855";
            }
            catch (COMException err)
            {
                // On a COM error, any partial output is discarded and replaced by one Error line
                // that includes the SQL statement.
                cRetVal.Length = 0;
                cRetVal.Insert(0, "Error: Unable to Generate the Report:" + cStmt + ":: ").Append(" " + err.Message.ToString() + " Debug: " + debug);
            }



            // vars is closed both on the normal path and after a caught COM error.
            vars.close();
            vars = null;


            return cRetVal.ToString();

        }

        /// <summary>
        /// Renders the cBuffer template for the master rows whose link equals nFilter and returns
        /// the concatenated output. It follows the export sequence, but takes the facility from
        /// OFac_cd, checks the system print_fac default and passes VerSetTable to eachLetter.
        /// cHeaderString, cFooter, nReport and l_vstatus are not read.
        /// </summary>
        private String RunOnlineForm(String cServer, String cDatabase, int nFilter, int filtType, String ReportType, int nReport, String cHeaderString, String cBuffer, String cFooter, String VerSetTable, String OtherData, int l_vstatus)
        {

            debug = "0";
            System.Text.StringBuilder cRetVal = new System.Text.StringBuilder();
            cRetVal.EnsureCapacity(256000);

            String cStmt = "";
            String cFac = "";
            bool printfacYN = false;

            debug += ",15";
            PublicVars vars = new PublicVars();
            vars.virtualPath = this.virtualPath;
            vars.l_syslogin = GenFunc.QueryOtherData(OtherData, "l_syslogin");

            vars.nFilter = nFilter;

            // Online forms read the OFac_cd key rather than fac_cd; an empty value still means
            // global mode.
            String fac_cd = GenFunc.QueryOtherData(OtherData, "OFac_cd");
            vars.fac_cd = fac_cd;
            if (fac_cd.Trim().Length == 0)
            {
                vars.UserInGlobalMode = true;
            }
            debug += ",17";

            // type, SchemaName and StoredProcName are copied onto vars without further checks
            // here.
            vars.cType = GenFunc.QueryOtherData(OtherData, "type").Trim();
            vars.SchemaName = GenFunc.QueryOtherData(OtherData, "SchemaName");
            vars.StoredProcName = GenFunc.QueryOtherData(OtherData, "StoredProcName");





            try
            {
                debug += ",40";

                // Unlike in RunExport, the connection is opened inside the try, so a connection
                // failure comes back as an Error string.
                vars.setConnect(cServer, cDatabase);
                vars.oRS.CacheSize = 100;

                vars.nFiltType = filtType;

                if (filtType != 15) //general filters dont have a record in rs_real, so we dont open that thus faster readtime		
                {
                    debug += ",43";
                    vars.l_rs_real = nFilter.ToString();
                    vars.oRS.Open("Select MASTERDBF,TABLE_NAME from RS_REAL where LINK = " + nFilter, vars.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    debug += ",45";
                    if (vars.oRS.EOF && vars.oRS.BOF)
                    {
                        debug += ",50";
                        vars.close();
                        vars = null;
                        StringBuilder run3 = new System.Text.StringBuilder();
                        run3.Length = 0;
                        run3.Insert(0, "Error: Unable to find the Filter Record you Specified, Link: " + Convert.ToString(nFilter) + " Debug: " + debug);
                        return run3.ToString();
                    }
                    else
                    {
                        // As in RunExport, an empty TABLE_NAME ends the run with an empty result.
                        if (vars.oRS.Fields["TABLE_NAME"].Value.ToString().Length == 0)
                        {
                            return "";
                        }
                        vars.oRS.MoveFirst();
                        vars.cMaster = vars.oRS.Fields["MASTERDBF"].Value.ToString().Trim().ToUpper();
                        vars.cTableName = vars.oRS.Fields["TABLE_NAME"].Value.ToString().Trim();
                        vars.oRS.Close();
                    }
                }
                else //is general filter
                {
                    debug += ",53";
                    //for General filters grab the driving table from Othr data
                    vars.cMaster = GenFunc.QueryOtherData(OtherData, "DrivingTable").ToUpper();
                }


                debug += ",60";
                // The facility filter is simply the upper-cased OFac_Cd value, not the result of
                // GetFacilityRights.
                cFac = GenFunc.QueryOtherData(OtherData, "OFac_Cd").ToUpper().Trim();
                vars.FacilityRights = cFac;
                vars.levelaccss = GenFunc.GetUserRights(OtherData, vars);





                debug += ",65";
                vars.oRS.CacheSize = 100;
                // Only the first sysmsl row's print_fac is used. No rows at all is reported as a
                // missing system defaults error.
                vars.oRS.Open("Select print_fac from sysmsl", vars.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                debug += ",75";
                if (vars.oRS.EOF && vars.oRS.BOF)
                {
                    debug += ",80";
                    vars.close();
                    vars = null;
                    return "Error: Unable to find the System Defaults DatabaseDebug: " + debug;
                }
                else
                {
                    vars.oRS.MoveFirst();
                    debug += ",90";
                    printfacYN = bool.Parse(vars.oRS.Fields["print_fac"].Value.ToString());

                    debug += ",330";
                    // Facility printing in global mode needs both an empty facility code and
                    // print_fac set to true.
                    if (fac_cd.Trim().Length == 0 && printfacYN == true)
                    {
                        debug += ",335";
                        vars.PrintFacInGlobalMode = true;
                    }
                    vars.oRS.Close();

                }



            }
            catch (Exception objError)
            {
                // debug here is the instance field, so the Error text assigned here is what the
                // return statement sends back.
                this.debug = "Error: " + objError.Message.ToString() + " Debug: " + debug + ",520";
                vars.close();
                vars = null;
                return debug;
            }

            // getRepVars runs outside any try block, and its return value is overwritten below
            // before it is read.
            cStmt = GenFunc.getRepVars(cBuffer, vars, cFac, "", OtherData, ReportType);

            String sel_String = vars.cMaster + ".link";
            Int32 fieldNum = 0;

            int startingVar = 0;


            // As in RunExport, an empty first variable slot skips the select-list loop by starting
            // at 9999.
            if ((System.Object)(vars.varList[0][0]) == null)
            {
                startingVar = 9999;
            }

            debug += ",720";
            try
            {
                int fVarCounter = startingVar;
                // Same select-list construction as in RunExport, with fVarCounter as the variable
                // index used in the c and p aliases.
                while (fVarCounter < vars.varList.GetUpperBound(0) + 1)
                {
                    debug = "h0" + fVarCounter.ToString();
                    if (vars.varList[fVarCounter][0].Length >= 7)
                    {
                        if (vars.varList[fVarCounter][0].Substring(0, 7).Equals("Error: "))
                        {
                            fVarCounter++; continue;
                        }
                    }

                    if (vars.varList[fVarCounter][1].ToUpper().Equals(vars.cMaster.ToUpper()))
                    {
                        debug += ",h5";
                        if (vars.varList[fVarCounter][2].ToUpper().IndexOf("STORED_PROC:") > -1)
                        {
                            debug += ",h10";

                            String cParseArr = vars.varList[fVarCounter][2].Substring(vars.varList[fVarCounter][2].ToUpper().IndexOf("STORED_PROC:") + 13);

                            cParseArr = cParseArr.Substring(cParseArr.IndexOf("(") + 1);

                            new StringBuilder().ToString();
                            String prefix = "p" + Convert.ToString(fVarCounter).Trim();

                            String sTempHolder = "";

                            while (cParseArr.Length > 0 && cParseArr.IndexOf(",") > -1)
                            {
                                debug += ",h15";

                                for (Int32 fieldsFound = 0; fieldsFound < 5; ++fieldsFound)
                                {
                                    debug += ",h20";
                                    if (cParseArr.IndexOf(",") < 0)
                                    {
                                        debug += ",h25";
                                        if (fieldsFound == 4)
                                        {
                                            debug += ",h30";
                                            sTempHolder = cParseArr.Substring(0, cParseArr.IndexOf(")")).Trim();
                                        }
                                        cParseArr = "";
                                        fieldsFound = 5;
                                    }
                                    else
                                    {
                                        debug += ",h35";
                                        if (fieldsFound == 4)
                                        {
                                            debug += ",h40";
                                            sTempHolder = cParseArr.Substring(0, cParseArr.IndexOf(",")).Trim();
                                        }
                                        cParseArr = cParseArr.Substring(cParseArr.IndexOf(",") + 1);
                                    }
                                }
                                debug += ",h45";
                                sel_String += "," + sTempHolder.Trim();
                                new StringBuilder().ToString();
                                sel_String += " as " + prefix + Convert.ToString(fieldNum).Trim();
                                fieldNum++;
                            }

                        }
                        else
                        {
                            debug += ",h50";

                            sel_String += "," + vars.varList[fVarCounter][2].Trim();
                            new StringBuilder().ToString();
                            sel_String += " as c" + Convert.ToString(fVarCounter).Trim();
                        }
                    }


                    fVarCounter++;
                }
            }
            catch (System.NullReferenceException objError)
            {
                // this.debug and debug name the same field, so the tab-separated Error text is
                // what gets returned.
                this.debug = "Error:\t" + objError.Message.ToString() + " Debug: " + debug;

                vars.close();
                vars = null;
                return debug;
            }
            catch (Exception objError)
            {
                this.debug = "Error:\t" + objError.Message.ToString() + " Debug: " + debug;

                vars.close();
                vars = null;
                return debug;
            }

            try
            {
                debug += ",755";


                try
                {
                    debug += ",760";

                    // Closes the sysmsl recordset or whatever is still open on vars.oRS; a failure
                    // is only marked in the trace.
                    vars.oRS.Close();
                }
                catch (Exception oErr)
                {
                    debug += ",765";
                }


                debug += ",780";
                Int32 count = 0;
                // The master query is limited to rows whose link equals nFilter, so nFilter serves
                // both as the RS_REAL link above and as the record key here.
                cStmt = "Select " + sel_String + " from " + vars.cMaster + " where link = " + nFilter.ToString();
                debug += ",785";

                try
                {

                    debug += ",790";
                    string pTableName = "";
                    // pTableName prefers the filter's table name when one was read, and falls back
                    // to the master table.
                    if (vars.cTableName.Trim().Length > 0)
                    {
                        pTableName = vars.cTableName;
                    }
                    else
                    {
                        pTableName = vars.cMaster;
                    }
                    count = 0;

                    // resolveTableNames may rewrite the statement, and because it takes vars by
                    // reference it can also replace the vars object used from here on.
                    cStmt = GenFunc.resolveTableNames(cStmt, ref vars);

                    // The same short-circuit setter chain as in RunExport; any non-zero result
                    // leads to the SQL listing below.
                    if (vars.oMergeData.SetServerName(cServer) == 0 && vars.oMergeData.SetDatabaseName(cDatabase) == 0 && vars.oMergeData.SetMasterTable(pTableName, cStmt) == 0)
                    {
                        count = (System.Int32)vars.oMergeData.RunDataShape();
                        if (count == -1)
                        { return ""; }

                        vars.oRS = (ADODB.Recordset)vars.oMergeData.GetRS(-1);


                    }
                    else
                    {
                        String val_ = "";
                        val_ = "Master: " + cStmt + "<br><br>";

                        for (Int32 count_ = 0; count_ < vars.oMergeData.GetChildCount(); count_++)
                        {
                            val_ = val_ + "Child" + Convert.ToString(count_) + ": " + vars.oMergeData.GetChildSQL(count_) + "<br><br>";
                        }

                        String val_2 = "Error: problem generating DataShape " + "<br><br>" + val_ + " <br> Debug: " + debug;
                        vars.close();
                        vars = null;
                        return val_2;
                    }

                }
                catch (Exception objError)
                {
                    debug += ",795";
                    String val_ = "";
                    val_ = "Master: " + cStmt + "<br><br>";

                    for (Int32 count_ = 0; count_ < vars.oMergeData.GetChildCount(); count_++)
                    {
                        val_ = val_ + "Child" + Convert.ToString(count_) + ": " + vars.oMergeData.GetChildSQL(count_) + "<br><br>";
                    }

                    String val_2 = "Error:   " + objError.Message.ToString() + "<br><br>" + val_ + " <br> Debug: " + debug;
                    vars.close();
                    vars = null;
                    return val_2;
                }

                debug += ",800";

                if (((ADODB._Recordset)vars.oRS).EOF == false)
                {
                    while (vars.oRS.EOF == false)
                    {
                        debug += ",cp";
                        // Passes VerSetTable and cFac where RunExport passes an empty string and
                        // fac_Filt.
                        cRetVal.Append(GenFunc.eachLetter(cBuffer, vars, "0", VerSetTable, OtherData, "0", ReportType, cFac));

                        debug += ",dp";
                        vars.oRS.MoveNext();
                    }
                }
                // This is an assignment, so the trace resets after a complete render loop.
                debug = ",855";
            }
            catch (COMException err)
            {
                cRetVal.Length = 0;
                // A COM error discards any partial output and returns one Error line that includes
                // the statement.
                cRetVal.Insert(0, "Error: Unable to Generate the Report:" + cStmt + ":: ").Append(" " + err.Message.ToString() + " Debug: " + debug);
            }

            // vars is closed on the normal path and after a caught COM error.
            vars.close();
            vars = null;


            return cRetVal.ToString();
        }


    }
}
