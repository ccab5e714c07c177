/*
 * Turns a stored report filter into SQL, runs it and records the result. Execute2 reads one
 * RS_REAL row and its RS_FILT rows in Ord order, and builds a WHERE fragment for each row through
 * MakeFilter or the checklist helpers. It appends joins that GenFunc.getJoins leaves on the shared
 * PublicVars, adds facility restrictions and UNIONs for "or none" tables, then stores the matching
 * links and writes the count back to RS_REAL. GetApplyFilter builds one parenthesized clause for a
 * single table, and MakeDateFilter, ExpressDateAsSQL and ParseDateFilter turn user date phrases
 * into SQL datetime ranges. One PublicVars object carries the connection, recordsets, commands and
 * join arrays through all of these calls, so setConnect has to run before the first query and
 * close after the last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using TelvaVan;

namespace RennoZa
{
    /// <summary>
    /// Holds no per-call state apart from the version string; every filter run creates its own
    /// PublicVars, and the static helpers below take that object as a parameter whenever they need
    /// database access or facility data.
    /// </summary>
    public class RSFilt
    {
        /// <summary>
        /// Instance field rather than a constant, read only by getVersion; it is reported verbatim
        /// as the "Version=" entry.
        /// </summary>
        private String ECHOVERSION = "4.51"; 

        /// <summary>
        /// The filter types a caller runs a filter for; Log keeps the filtered links in a table of the database (filtType > 3).
        /// </summary>
        public class UserRight
        {
            /// <summary>
            /// Execute2 compares filtType against 3, so this value is the lowest that takes the
            /// server-side table branch; any value of 3 or below instead persists the result
            /// recordset to a local file in ADTG format.
            /// </summary>
            public const int Log = 4;
        }
        #region ".NET Support"


        /// <summary>
        /// Builds a single comma-separated list of key=value pairs: the version string, the path of
        /// the running assembly, its size in whole kilobytes, its last write time and the current
        /// Windows account name. No field is quoted, so a path containing a comma would split
        /// ambiguously for a caller that parses on commas.
        /// </summary>
        public String getVersion()
        {
            String strReturn = "";
            
            String fileLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // file stuff
            FileInfo fileInfo = new FileInfo(fileLocation);
            // Integer division truncates, so a 52,300 byte assembly reports "51 KB" and anything
            // under 1024 bytes reports "0 KB".
            String fileSize = Convert.ToString((fileInfo.Length / 1024)) + " KB";
            // Only drops the local reference; FileInfo holds no open handle, so nothing has to be
            // released here.
            fileInfo = null;


            strReturn = strReturn + "Version=" + ECHOVERSION;
            strReturn = strReturn + ",File Location=" + fileLocation;
            strReturn = strReturn + ",File Size=" + fileSize;
            // GetLastWriteTime returns local time, and ToString() formats it with the current
            // culture, so the text differs between machines with different regional settings.
            strReturn = strReturn + ",File Last Modified=" + System.IO.File.GetLastWriteTime(fileLocation).ToString();   
 
            // User Name
            strReturn = strReturn + ",User=" + System.Security.Principal.WindowsIdentity.GetCurrent().Name;            


            return strReturn;
        }

        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {

        }
        /// <summary>
        ///
        /// </summary>
        /// <param name="cServer">The SQL 2000 server name</param>
        /// <param name="cDatabase">The ECH database name</param>
        /// <param name="nFilter">The "pk" link value to rs_real table</param>
        /// <param name="filtType"></param>
        /// <returns>String delimited with "~".  When parsed with "~":
        /// [0] - is expected to be count
        /// [1] - is filter </returns>
        public virtual String Execute(String cServer, String cDatabase, int nFilter, int filtType)
        {
            // Passes maxRet = -1, which Execute2 reads as "return the whole result string without
            // truncation".
            return Execute2(cServer, cDatabase, nFilter, filtType, -1);
        } //Execute - String cServer, String cDatabase, Int32 nFilter, Int32 filtType

        /// <summary>
        /// Supplies empty schema and stored procedure names, which are trimmed and stored on
        /// PublicVars in the full overload.
        /// </summary>
        public virtual String Execute2(String cServer, String cDatabase, int nFilter, int filtType, int maxRet)
        {
            return Execute2(cServer, cDatabase, nFilter, filtType, maxRet, "", "");
        } //Execute - String cServer, String cDatabase, Int32 nFilter, Int32 filtType

        /// <summary>
        /// Runs filter nFilter end to end. On success it returns "&lt;count&gt;:&lt;SQL&gt;"
        /// followed by ":&lt;temp name&gt;" when a temp name exists, with the "~" split markers
        /// removed from the SQL; on failure it returns a message beginning "Error". cDatabase may
        /// carry a facility code and login after a colon. A positive maxRet limits the length of
        /// the returned text, and filtType selects a server table (above 3) or a local file for the
        /// link list.
        /// </summary>
        public virtual string Execute2(string cServer, string cDatabase, int nFilter, int filtType, int maxRet, string schemaName, string StoredProcName)
        {
            // Together with the Substring at the end this caps the reply at maxRet-1 characters:
            // maxRet 10 becomes 9 and at most 9 characters come back. A reply shorter than that is
            // cut to its length minus one, so "0:" with maxRet 10 returns "0". maxRet 0 is left
            // alone and yields an empty string.
            if ((maxRet > 0))
            {
                maxRet--;
            } //If maxRet > 0 Then
            // sampleSize comes from RS_REAL; zero means no sampling, and any other value caps the
            // result through randomizeTempTable once the count exceeds it.
            int sampleSize = 0;
            // Set once a STFSTATU join carries the facility; it decides whether the WHERE text is
            // wrapped in parentheses and followed by the facaccess pair check.
            bool useFacCd = false;
            // Number of entries used in facilitys; the UNION loop near the end runs exactly this
            // many times.
            int sizefac = 0;
            // Collects the dbf_name of each RS_FILT row whose operator contains "OR NONE"; it has
            // 60 slots, and a 61st such row would throw IndexOutOfRangeException.
            string[] facilitys = new string[60];


            StringBuilder filtSQL = new StringBuilder();
            // Pre-sizes the builder because join, WHERE and UNION text can grow long; the builder
            // still expands past this size if it has to.
            filtSQL.EnsureCapacity(10000);
            // Default reply for a filter whose RS_REAL row is missing: zero matches and no SQL.
            String retURL = "0:";
            String Facs = "";
            String syslogin = "";

            // Every query, command and join list in this method goes through this one object, so
            // it must be closed on each return path that reaches setConnect.
            PublicVars loPubVar = new RennoZa.PublicVars();
            loPubVar.SchemaName = schemaName.Trim();
            loPubVar.StoredProcName = StoredProcName.Trim();
            bool isFromForm = false;
            string facCode = "";
            // The database argument may look like "MAINDB:FAC_CD=A1L_SYSLOGIN=u7"; the parsing
            // below extracts facCode "A1" and syslogin "u7", then cuts cDatabase back to "MAINDB"
            // before connecting.
            cDatabase = cDatabase.Trim();
            //get the fac_cd and l_syslogin from the cDatabase string
            if (cDatabase.IndexOf(":") < cDatabase.Trim().Length)
            {
                // With the example above start is 7 and end is 16, so the facility code is
                // Substring(14, 2) = "A1"; the +7 and +11 offsets are the lengths of the two
                // markers.
                int start = cDatabase.IndexOf("FAC_CD=");
                int end = cDatabase.IndexOf("L_SYSLOGIN=");
                // The facility code is read only when FAC_CD= comes before L_SYSLOGIN= with at
                // least one character between them; a missing L_SYSLOGIN= gives end = -1 and so an
                // empty code.
                if (start > -1 && (start + 7) < end)
                {
                    facCode = cDatabase.Substring(start + 7, end - (start + 7)); // plus 7 TO SKIP THE "FAC_CD="
                }
                else
                {
                    facCode = "";
                }
                // The login is taken only when at least one character follows the marker;
                // otherwise syslogin stays empty and PublicVars.l_syslogin is left unset here.
                if (end > -1 && (end + 11) < cDatabase.Length)
                {
                    syslogin = cDatabase.Substring(end + 11);
                    loPubVar.l_syslogin = syslogin;
                }
            }
            else
            {
                facCode = "";
            }
            // Cuts at the first colon of the trimmed text; a name without a colon is passed
            // through unchanged.
            if (cDatabase.IndexOf(":") > -1)
                cDatabase = cDatabase.Substring(0, cDatabase.Trim().IndexOf(":"));
            //end get fac_cd and l_syslogin#
            string facCodeSql = facCode.Replace("'", "''");
            // Doubling single quotes keeps a login containing an apostrophe inside one SQL string
            // literal; the surrounding quotes are included, so this value is dropped into SQL
            // as-is.
            string sysloginSql = "'" + syslogin.Replace("'", "''") + "'";

            // Opens the connection that the oCmd, oCmd2 and oRS objects used below rely on;
            // nothing before this line touches the database.
            loPubVar.setConnect(cServer, cDatabase);
            //set up command to update facility on the rs_real record
            loPubVar.fac_cd = facCode;
            loPubVar.oCmd2.CommandType = ADODB.CommandTypeEnum.adCmdText;
            // Stamps the facility code (empty when none was passed) onto the RS_REAL row before
            // the filter runs, so the stored definition records which facility it was last run
            // for.
            loPubVar.oCmd2.CommandText = "update rs_real set fac_cd = '" + facCodeSql + "' where link = " + nFilter.ToString();
            try
            {
                object recordsAffected = new object();
                // ADODB Command.Execute takes RecordsAffected as out and Parameters as ref; one
                // dummy object fills both because neither value is read.
                loPubVar.oCmd2.Execute(out (recordsAffected), ref (recordsAffected), 0);
            }
            catch (Exception ex)
            {
                // A failure here stops the run before the filter definition is read, returning the
                // provider message prefixed with a fixed text.
                return "Error updating facility code in RS_REAL " + ex.Message;
            }

            // Lets the forward-only recordset fetch 100 rows per round trip; the same setting is
            // repeated before later opens on oRS.
            loPubVar.oRS.CacheSize = 100;
            // Reads the driving table, the previous result table name, the sample size and the
            // area link; ISNULL turns a NULL area into '' so ToString gives an empty string rather
            // than failing on Trim.
            loPubVar.oRS.Open("Select MASTERDBF,TABLE_NAME, sampleSize, ISNULL(l_rs_area,'') AS l_rs_area from RS_REAL where LINK = " + nFilter, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            // EOF and BOF both true means the query returned no rows, that is, no RS_REAL row with
            // this LINK.
            if (loPubVar.oRS.EOF && loPubVar.oRS.BOF)
            {
                loPubVar.close();
                loPubVar = null;
                if (maxRet < 0)
                {
                    return retURL;
                }
                else
                {
                    // Same truncation rule as the final return: a reply shorter than maxRet+1
                    // characters is cut to its length minus one.
                    if ((retURL.Length - 1) < maxRet)
                    {
                        maxRet = retURL.Length - 1;
                    }
                    return retURL.Substring(0, maxRet);
                }
            }

            // Copies the RS_REAL values into PublicVars, where the join builders and the
            // MakeFilter helpers read them.
            loPubVar.oRS.MoveFirst();
            loPubVar.cMaster = loPubVar.oRS.Fields["MASTERDBF"].Value.ToString().Trim();
            loPubVar.cMasterLink = loPubVar.oRS.Fields["l_rs_area"].Value.ToString().Trim();
            loPubVar.cTableName = loPubVar.oRS.Fields["TABLE_NAME"].Value.ToString().Trim();
            // A NULL sampleSize reaches int.Parse as an empty string and throws FormatException,
            // ending the run without a reply string.
            sampleSize = int.Parse(loPubVar.oRS.Fields["sampleSize"].Value.ToString());
            
            // oRS is reused for every later query, so it has to be closed before the next Open.
            loPubVar.oRS.Close();
            //rights
            Facs = GenFunc.GetFacilityRights(loPubVar.oCmd2, "^l_syslogin~" + syslogin, facCode, loPubVar);
            //get the users level access
            loPubVar.levelaccss = GenFunc.GetUserRights("^l_syslogin~" + syslogin, loPubVar);
            // One character at offset 37 of the access string; "Y" lets joined rows with an empty
            // fac_cd through, any other value requires a listed facility. A string shorter than 38
            // characters makes Substring throw.
            String active123 = loPubVar.levelaccss.Substring(37, 1);

            // For a DR_CHK driving table the area link selects a checklist schedule type; near the
            // end this adds a DR_CHK.l_chklist restriction to chklist rows of that sch_type. Area
            // links not listed leave sch_type unchanged.
            if (loPubVar.cMaster.ToUpper().Equals("DR_CHK".ToUpper()))
            {
                //filtering dr_chk (live filter), so check the facaccess for ALL checklists to apply filter
                //So only need to return one checklist type...could use SCH_TYPE="ALL" if wanted...decided to do this
                if (loPubVar.cMasterLink.Equals("216"))
                { //credentialing
                    loPubVar.sch_type = "PR";
                }
                else if (loPubVar.cMasterLink.Equals("145"))
                {
                    //standard
                    loPubVar.sch_type = "SURV";
                }
                else if (loPubVar.cMasterLink.Equals("196"))
                {
                    //drmonitoring
                    loPubVar.sch_type = "DR";
                }
                else if (loPubVar.cMasterLink.Equals("227"))
                {
                    //pop
                    loPubVar.sch_type = "POP";
                }
                else if (loPubVar.cMasterLink.Equals("219"))
                {
                    //track
                    loPubVar.sch_type = "TRACK";
                }
                else if (loPubVar.cMasterLink.Equals("231"))
                {
                    //oppe
                    loPubVar.sch_type = "OPPE";
                }
                else if (loPubVar.cMasterLink.Equals("233"))
                {
                    //practsafety
                    loPubVar.sch_type = "PSURV";
                }
            }

            ///##################
            /// since the drnames, stfstatus, and organizations have been fused together.  POP_SURVEY AND OUTBOUND_TRACK has been changed to
            /// to DR_CHK. in order for filtered queries that reference the drname table to work correctly.
            /// left join drname on dr_chk.dr_id = drname.dr_id causes weird problems for pop_survey queries
            /// as well as outbound_track queries
            ///##################
            if (loPubVar.cMaster.ToUpper().Equals("POP_SURVEY".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("OUTBOUND_TRACK".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("PAT_SAFETY".ToUpper()))
            {
                // Runs after the DR_CHK sch_type block, so these three driving tables never get a
                // sch_type restriction. From here on the query is built against DR_CHK, and
                // isFromForm forces the FAC_CD restriction added further down.
                loPubVar.cMaster = "DR_CHK";
                // Marks the run as facility-restricted: it later adds either a STFSTATU join or a
                // "<master>.FAC_CD in (...)" condition.
                isFromForm = true;

            }
            else if (facCode.Length > 0 || syslogin.Length > 0)
            {
                // Fetches one row only to inspect the driving table's column list; the table name
                // goes through GenFunc.resolveTableNames first.
                loPubVar.oRS.Open(GenFunc.resolveTableNames("SELECT top 1 * from " + loPubVar.cMaster, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0); //get driving tables fields if fac_cd not null
                // isFromForm becomes true when the driving table has a fac_cd column or is DRNAME,
                // ADMIT or VORGANIZATIONS.
                isFromForm = CheckForFac_cd(loPubVar.oRS, loPubVar.cMaster); // returns a bool value to see if fac_cd exists in drivingtable
                //close the driving table
                loPubVar.oRS.Close();
            }

            //open the rs_filt records associated with the current rs_real record ordered by Ord
            loPubVar.oRS.CacheSize = 100;
            // Filter rows with an empty full_name are skipped. The Ord order matters because the
            // first kept row loses its conjunction and the leading AND or OR of the combined WHERE
            // text is stripped.
            String SQLrs_filt = "select a.full_name, a.descript, a.ord, a.operator, a.dbf_name, a.dbf_name2, a.link, a.p1, a.c_action, a.p2, a.operator2, a.filt_value, a.filt_value2, b.f_name, b.rec_type, b.hard_filt, a.route from RS_FILT a left join rs_field b on b.link = a.l_rs_field where a.L_RS_REAL = " + nFilter + " and len(a.full_name) > 0 Order by a.Ord";
            loPubVar.oRS.Open(SQLrs_filt, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            // Starts the statement as SELECT DISTINCT master.link; the loop below adds joins after
            // this text and the WHERE part after the joins.
            filtSQL.Append("Select Distinct " + loPubVar.cMaster + ".link from " + loPubVar.cMaster);

            String outWhere;
            string[] whereClauses, dbfs, nonHardFilts;
            string dbf, routeCode;
            // The condition holds whenever the query returned at least one row; the else branch
            // handles a definition with no filter rows.
            if (!loPubVar.oRS.EOF || !loPubVar.oRS.BOF)
            {
                loPubVar.oRS.MoveFirst();
                int cnt = 0;
                int nonHardFiltCnt = 0;
                bool addToDbfString;
                // These arrays have 60 slots, filled in step with cnt, which counts only rows that
                // produce a clause.
                whereClauses = new String[60];
                dbfs = new String[60];
                nonHardFilts = new String[60];
                while (!loPubVar.oRS.EOF)
                {
                    // dbfs holds each row's operator text, not a table name; the tests below read
                    // it as the conjunction.
                    dbfs[cnt] = loPubVar.oRS.Fields["OPERATOR"].Value.ToString();
                    // An "OR NONE" row also needs a UNION branch in which its table has no joined
                    // row, so its table name is saved for createUnion.
                    if (dbfs[cnt].ToUpper().IndexOf("OR NONE") > -1)
                    {
                        facilitys[sizefac++] = loPubVar.oRS.Fields["dbf_name"].Value.ToString();
                    } //If dbfs(cnt).ToUpper().IndexOf("OR NONE") > -1 Then
                    // A SYSMSL driving table turns every row into output-only, so no row adds a
                    // WHERE condition for that table.
                    if (loPubVar.cMaster.ToUpper() == "SYSMSL")
                        dbfs[cnt] = "O";
                    else if (cnt == 0 && !dbfs[cnt].Trim().ToUpper().Equals("NONE".ToUpper()))
                    {
                        // The first row's conjunction is blanked unless it is exactly NONE;
                        // addOneLine then prefixes " AND ", which the strip step below removes.
                        dbfs[cnt] = "";
                    } //If loPubVar.cMaster.ToUpper() = "SYSMSL" Then
                    // Output-only rows ("O" or "OUTPUT ONLY") produce no clause and do not advance
                    // cnt, so the next kept row overwrites the same slot.
                    if (!dbfs[cnt].ToUpper().Equals("O".ToUpper()) && !dbfs[cnt].ToUpper().Equals("OUTPUT ONLY".ToUpper()))
                    {
                        if (loPubVar.oRS.Fields["C_ACTION"].Value.ToString().Trim().Length > 0)
                        {
                            // A stored c_action is used verbatim as the condition, with the p1 and
                            // p2 texts from the row placed before and after it.
                            whereClauses[cnt] = loPubVar.oRS.Fields["p1"].Value.ToString() + loPubVar.oRS.Fields["C_ACTION"].Value.ToString().Trim() + loPubVar.oRS.Fields["p2"].Value.ToString();
                        }
                        else
                        {
                            // Otherwise MakeFilter builds the condition from the field, operator
                            // and values. Hard_Filt must read "True" or "False", since bool.Parse
                            // throws on a NULL that arrives as an empty string.
                            whereClauses[cnt] = loPubVar.oRS.Fields["p1"].Value.ToString() + MakeFilter(loPubVar.oRS.Fields["full_name"].Value.ToString().Trim(), loPubVar.oRS.Fields["f_name"].Value.ToString(), loPubVar.oRS.Fields["rec_type"].Value.ToString(), loPubVar.oRS.Fields["operator2"].Value.ToString().Trim(), loPubVar.oRS.Fields["Filt_Value"].Value.ToString(), loPubVar.oRS.Fields["Filt_Value2"].Value.ToString(), bool.Parse(loPubVar.oRS.Fields["Hard_Filt"].Value.ToString()), loPubVar.oRS.Fields["dbf_name"].Value.ToString().Trim(), loPubVar.oRS.Fields["descript"].Value.ToString().Trim(), loPubVar, loPubVar.oRS.Fields["route"].Value.ToString().Trim()) + loPubVar.oRS.Fields["p2"].Value.ToString();
                        }
                        // A clause starting with "*" goes to nonHardFilts and does not advance
                        // cnt, so it never reaches the WHERE text built below. An empty clause
                        // makes Substring(0, 1) throw ArgumentOutOfRangeException.
                        if (String.CompareOrdinal(whereClauses[cnt].Substring(0, 1), "*") == 0)
                        {
                            nonHardFilts[nonHardFiltCnt] = whereClauses[cnt];
                            nonHardFiltCnt++;
                        }
                        else
                        {
                            // The table and route of a kept row decide which related tables must
                            // be joined for its condition to resolve.
                            dbf = loPubVar.oRS.Fields["DBF_NAME"].Value.ToString().Trim();
                            routeCode = loPubVar.oRS.Fields["route"].Value.ToString().Trim();
                            // Rows on the driving table itself need no join entry; rows on other
                            // tables add a "(TO_DBF = 'X' and route = 'R')" pair to
                            // loPubVar.otherData, which stays on PublicVars for GenFunc.getJoins.
                            if (!dbf.ToUpper().Equals(loPubVar.cMaster.ToUpper()))
                            {
                                addToDbfString = true;
                                if (loPubVar.allDbfCnt > 0)
                                {
                                    for (int i = 0; i < loPubVar.allDbfCnt; i++)
                                    {
                                        if (String.CompareOrdinal(loPubVar.lasub_dbf[i], dbf) == 0)
                                        {
                                            // if the dbf is already in the collection then don't add it to the otherdata dbfs
                                            // since there will already be a join on the dbf (may or may not have the same route code - this will
                                            // still take care of that issue...may need to refine this at a later time
                                            addToDbfString = false;
                                            i = cnt; // so we don't check in the middle of the if in for loop
                                        }
                                    }
                                } //If loPubVar.allDbfCnt > 0 Then
                                // Pairs are joined with " OR ", for example "(TO_DBF = 'ADDRESS'
                                // and route = '') OR (TO_DBF = 'ADMIT' and route = 'H')".
                                if (addToDbfString)
                                {
                                    if (loPubVar.otherData.Length > 0) loPubVar.otherData += " OR ";
                                    loPubVar.otherData += "(TO_DBF = '" + dbf + "' and route = '" + routeCode + "')";
                                }
                                // For a NONE operator the clause is rewritten into a negated form
                                // by GetNoneWhereClause; the same call is made in the
                                // driving-table branch below.
                                if (dbfs[cnt].ToUpper().IndexOf("NONE") > -1)
                                {
                                    ///filter on None
                                    whereClauses[cnt] = GetNoneWhereClause(loPubVar.oCmd, loPubVar.cMaster, dbf, whereClauses[cnt], dbfs[cnt]);
                                }
                            }
                            else
                            {
                                if (dbfs[cnt].ToUpper().IndexOf("NONE") > -1)
                                {
                                    ///filter on None
                                    whereClauses[cnt] = GetNoneWhereClause(loPubVar.oCmd, loPubVar.cMaster, dbf, whereClauses[cnt], dbfs[cnt]);
                                }
                            }
                            // Only rows that reach this point occupy a slot in whereClauses and
                            // dbfs.
                            cnt++;
                        }
                    }
                    loPubVar.oRS.MoveNext();
                }
                //hard_filt

                loPubVar.oRS.Close();

                // The loop below reads allDbfCnt and the parallel arrays lasub_dbf, routeCode,
                // FromDbf, linkfrom, linkList and FacilityExists from loPubVar after this call.
                GenFunc.getJoins(loPubVar, "", true);

                outWhere = "";
                String fromdbf = "";
                // Builds one join per related table and route pair, reading the same index i from
                // every parallel array.
                for (int i = 0; i < loPubVar.allDbfCnt; i++)
                {
                    // The key is table plus route in uppercase, for example "ADDRESS" + "H" =
                    // "ADDRESSH", so the same table can be joined more than once under different
                    // routes.
                    bool exists = loPubVar.joinToList.Contains(loPubVar.lasub_dbf[i].ToUpper() + loPubVar.routeCode[i].ToUpper());
                    if (!exists)
                    {
                        loPubVar.joinToList.Add(loPubVar.lasub_dbf[i].ToUpper() + loPubVar.routeCode[i].ToUpper());

                        // With a facility code, STFSTATU becomes an inner join so that doctors
                        // without a status row for that facility drop out; every other table is
                        // left-joined.
                        if (facCode.Length > 0 && loPubVar.lasub_dbf[i].ToUpper().Equals("STFSTATU".ToUpper()))
                        {
                            filtSQL.Append(" join " + loPubVar.lasub_dbf[i]);
                        }
                        else
                        {
                            filtSQL.Append(" left join " + loPubVar.lasub_dbf[i]);
                        }
                        string tempDbfName; // added for dbffile field indexing for cir's sake
                        // The alias is the table name without its schema prefix plus the route:
                        // "dbo.address" with route "H" gives "addressH", and "ADMIT" with an empty
                        // route stays "ADMIT".
                        if (loPubVar.lasub_dbf[i].IndexOf(".") > -1)
                            tempDbfName = loPubVar.lasub_dbf[i].Substring(loPubVar.lasub_dbf[i].IndexOf(".") + 1) + loPubVar.routeCode[i];
                        else
                            tempDbfName = loPubVar.lasub_dbf[i] + loPubVar.routeCode[i];
                        // The source side of the ON clause carries the route suffix too, unless it
                        // is the unaliased driving table. In the join condition, uppercase
                        // references to the joined table are then swapped for its alias before the
                        // text is appended.
                        fromdbf = loPubVar.FromDbf[i];
                        if (!fromdbf.ToUpper().Equals(loPubVar.cMaster.ToUpper()))
                        {
                            fromdbf += loPubVar.routeCode[i];
                        }
                        // added for drproc/drdev rename
                        loPubVar.linkList[i] = loPubVar.linkList[i].Replace(loPubVar.lasub_dbf[i].ToUpper().Trim() + ".", tempDbfName + ".");
                        // Area 227 reuses the DR monitoring join definitions, so the stored
                        // sch_type test is switched from DR to POP.
                        if (loPubVar.cMasterLink.Equals("227"))
                        {
                            //	for physiciant populations, chairportal is used, it is the same as POP, so REPLACE
                            loPubVar.linkList[i] = loPubVar.linkList[i].Replace(".sch_type='DR'", ".sch_type='POP'");
                        }
                        // Produces text such as " left join dbo.address addressH on
                        // DRNAME.dr_id=addressH.<link column>".
                        filtSQL.Append(" " + tempDbfName + " on " + fromdbf + "." + loPubVar.linkfrom[i] + "=" + tempDbfName + "." + loPubVar.linkList[i]);
                        // Tables flagged as holding a facility get an extra condition in the ON
                        // clause rather than in WHERE, so a left join still keeps driving rows
                        // that have no match.
                        if (loPubVar.FacilityExists[i])
                        {
                            if (loPubVar.lasub_dbf[i].Trim().ToUpper().Equals("STFSTATU".ToUpper()))
                            {
                                if (facCode.Length > 0)
                                {
                                    filtSQL.Append(" and stfstatu.fac_cd = '" + facCodeSql + "' ");
                                }
                                // Marks that stfstatu is joined; the WHERE builder then wraps the
                                // user conditions and adds the facaccess pair check, which names
                                // stfstatu columns.
                                useFacCd = true;
                            }
                            else
                            {
                                if (active123.CompareTo("Y") == 0)
                                {
                                    // With "Y" access a joined row may also have an empty fac_cd;
                                    // otherwise its fac_cd must be non-empty and in the user's
                                    // facility list.
                                    filtSQL.Append(" and (" + tempDbfName + ".fac_cd in (" + Facs + ") or len(" + tempDbfName + ".fac_cd) = 0) ");
                                }
                                else
                                {
                                    // filter where the active123 criteria is null (these filters are for practsafety)
                                    filtSQL.Append(" and (" + tempDbfName + ".fac_cd in (" + Facs + ") and len(" + tempDbfName + ".fac_cd) > 0) ");
                                }
                            }
                        }

                    }
                }
                //add drname table if not previously added for drname forms so that we can filter based on stfstatu.fac_cd
                if (isFromForm && loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()) && filtSQL.ToString().ToLower().IndexOf("stfstatu") == -1)
                {
                    // For facility-restricted DRNAME forms the facility check needs stfstatu; the
                    // test searches the whole SQL text, so any earlier mention of "stfstatu"
                    // suppresses this join.
                    filtSQL.Append(" join stfstatu on drname.dr_id = stfstatu.dr_id");
                    if (facCode.Length > 0)
                    {
                        filtSQL.Append(" and stfstatu.fac_cd = '" + facCodeSql + "' ");
                    }
                    useFacCd = true;
                }
                if (isFromForm && loPubVar.cMaster.ToUpper().Equals("VORGANIZATIONS".ToUpper()))
                {
                    // VORGANIZATIONS gets the same join, but the facility condition and useFacCd
                    // below are applied even when stfstatu was already present.
                    if(filtSQL.ToString().ToLower().IndexOf("stfstatu") == -1){
                        filtSQL.Append(" join stfstatu on vorganizations.dr_id = stfstatu.dr_id");
                    }
                    if (facCode.Length > 0)
                    {
                        filtSQL.Append(" and stfstatu.fac_cd = '" + facCodeSql + "' ");
                    }
                    useFacCd = true;
                }
                // Each WHERE piece gets its conjunction from addOneLine and a trailing "~", the
                // marker createUnion later splits on.
                String lcWhereClauses = "";
                int lnWhereIndex;
                for (lnWhereIndex = 0; lnWhereIndex < cnt; lnWhereIndex++)
                {
                    lcWhereClauses = addOneLine(whereClauses[lnWhereIndex], dbfs[lnWhereIndex], loPubVar.cMaster);
                    // These four checks turn "= ''" on the RF_SECTN* l_sf_let columns into "is
                    // null", since an empty filter value on these columns is matched as NULL.
                    if (lcWhereClauses.IndexOf("RF_SECTNN.l_sf_let = ''") > -1)
                    {
                        lcWhereClauses = lcWhereClauses.Replace("RF_SECTNN.l_sf_let = ''", "RF_SECTNN.l_sf_let is null");
                    }
                    if (lcWhereClauses.IndexOf("RF_SECTNAD.l_sf_let = ''") > -1)
                    {
                        lcWhereClauses = lcWhereClauses.Replace("RF_SECTNAD.l_sf_let = ''", "RF_SECTNAD.l_sf_let is null");
                    }
                    if (lcWhereClauses.IndexOf("RF_SECTNAB.l_sf_let = ''") > -1)
                    {
                        lcWhereClauses = lcWhereClauses.Replace("RF_SECTNAB.l_sf_let = ''", "RF_SECTNAB.l_sf_let is null");
                    }
                    if (lcWhereClauses.IndexOf("RF_SECTNAC.l_sf_let = ''") > -1)
                    {
                        lcWhereClauses = lcWhereClauses.Replace("RF_SECTNAC.l_sf_let = ''", "RF_SECTNAC.l_sf_let is null");
                    }
                    outWhere = outWhere + lcWhereClauses + "~";
                }
                // Only the first piece's conjunction is removed; the longer forms are tested first
                // so " AND NOT " is taken whole instead of leaving a stray "NOT " after " AND " is
                // stripped.
                if (outWhere.Length > 0)
                {
                    //strip off the leading and operators
                    if (outWhere.Length > 9 && outWhere.Substring(0, 9).Equals(" AND NOT "))
                    {
                        outWhere = outWhere.Substring(9);
                    }
                    else if (outWhere.Length > 5 && outWhere.Substring(0, 5).Equals(" AND "))
                    {
                        outWhere = outWhere.Substring(5);
                    }
                    else if (outWhere.Length > 8 && outWhere.Substring(0, 8).Equals(" OR NOT "))
                    {
                        outWhere = outWhere.Substring(8);
                    }
                    else if (outWhere.Length > 4 && outWhere.Substring(0, 4).Equals(" OR "))
                    {
                        outWhere = outWhere.Substring(4);
                    }
                    // The "~" after Where separates the select-and-join text from the clauses;
                    // createUnion copies the part before it and filters the pieces after it.
                    filtSQL.Append(" Where ~ ");
                    // The user conditions are put in parentheses so that an OR among them cannot
                    // bypass the facility check appended after them.
                    if (useFacCd)
                    {
                        filtSQL.Append(" ( ");
                    }
                    filtSQL.Append(" " + outWhere);
                    if (useFacCd)
                    { //general filter paradigm to ensure users can only access the separate facilities
                        // The concatenated stfstatu fac_cd and active123 value must match a
                        // facaccess pair granted to the login directly or to one of the login's
                        // groups.
                        filtSQL.Append(" ) and stfstatu.fac_cd+stfstatu.active123 in (select facaccess.fac_cd+facaccess.active123 from facaccess where facaccess.l_syslogin = " + sysloginSql + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + sysloginSql + "))");
                    }
                }
                // Other facility-restricted forms get "<master>.FAC_CD in (Facs)"; whether AND or
                // WHERE is used depends on a plain search for "where" anywhere in the lowercased
                // SQL text.
                if (isFromForm && !loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()) && !loPubVar.cMaster.ToUpper().Equals("VORGANIZATIONS".ToUpper()))
                {
                    // need to check for fac_cd (happens for outbound, pop, and practicesafety filters)
                    if (filtSQL.ToString().ToLower().IndexOf("where") > -1)
                    {
                        filtSQL.Append(" AND " + loPubVar.cMaster.Trim() + ".FAC_CD in (" + Facs + ")");
                    }
                    else
                    {
                        filtSQL.Append(" WHERE " + loPubVar.cMaster.Trim() + ".FAC_CD in (" + Facs + ")");
                    }
                }
            }
            else
            {
                /// Need this if the outbound_tracks or pop_surveys don't have any filters attached to the monitor record
                /// To enforce the facility limitatins to these DR_CHKs.
                if (isFromForm)
                {
                    // With no filter rows, facility rules still apply: DRNAME and VORGANIZATIONS
                    // join stfstatu, and other facility-restricted masters get a FAC_CD test in a
                    // new WHERE.
                    if (loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("VORGANIZATIONS".ToUpper()))
                    {
                        filtSQL.Append(" join stfstatu on " + loPubVar.cMaster + ".dr_id = stfstatu.dr_id");
                        if (facCode.Length > 0)
                        {
                            filtSQL.Append(" and stfstatu.fac_cd = '" + facCodeSql + "' ");
                        }
                        useFacCd = true;
                    }
                    else
                    {
                        filtSQL.Append(" WHERE ");
                        if (useFacCd)
                        {
                            filtSQL.Append(" ( ");
                        }
                        // Example: with Facs "'A1','B2'" and master DR_CHK the SQL ends with "
                        // WHERE  DR_CHK.FAC_CD in ('A1','B2')".
                        filtSQL.Append(" " + loPubVar.cMaster.Trim() + ".FAC_CD in (" + Facs + ")");
                        if (useFacCd)
                        {
                            //general filter paradigm to ensure users can only access the separate facilities
                            //ok to use active123...since checklist table is at the level of active fac numbers
                            filtSQL.Append(" ) and stfstatu.fac_cd+stfstatu.active123 in (select facaccess.fac_cd+facaccess.active123 from facaccess where facaccess.l_syslogin = " + sysloginSql + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + sysloginSql + "))");
                        }
                    }
                }
                // Closes the recordset that was opened for the filter rows and returned none.
                loPubVar.oRS.Close();
            }
            //verify that the whole Provider Roster cannot even be pulled even with no filters applied
            if (loPubVar.cMaster.ToUpper().Equals("RS_FIELD".ToUpper()))
            {
                // An RS_FIELD result is limited to the lowest-link row of each help_table outside
                // the listed tables, so even an unfiltered run cannot list every RS_FIELD row.
                String filtAdd = "RS_FIELD.LINK in (SELECT min(link) FROM rs_field WHERE help_table <> '' AND help_table <> 'DRNAME' AND help_table <> 'PATIENT' AND help_table <> 'SYSLOGIN' AND help_table <> 'RS_LET' AND help_table <> 'RS_LIST' AND help_table <> 'RS_REAL' GROUP BY help_table)";
                if (filtSQL.ToString().ToLower().IndexOf("where") > -1)
                {
                    filtSQL.Append(" AND " + filtAdd);
                }
                else
                {
                    filtSQL.Append(" WHERE ");
                    if (useFacCd)
                    {
                        filtSQL.Append(" ( ");
                    }
                    filtSQL.Append(" " + filtAdd);
                    if (useFacCd)
                    {
                        //general filter paradigm to ensure users can only access the separate facilities
                        //ok to use active123...since checklist table is at the level of active fac numbers
                        filtSQL.Append(" ) and stfstatu.fac_cd+stfstatu.active123 in (select facaccess.fac_cd+facaccess.active123 from facaccess where facaccess.l_syslogin = " + sysloginSql + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + sysloginSql + "))");
                    }
                }
            }
            //add the unions for the "or none" filters
            string unionStr = "";
            // The base statement is copied before any UNION is added, so each "or none" branch
            // repeats the base query and not earlier branches.
            unionStr = filtSQL.ToString();
            // Adds one UNION per "OR NONE" table; createUnion needs a "~" in the text, and without
            // one Substring receives -1 and throws.
            for (int i = 0; i < sizefac; i++)
            {
                filtSQL.Append(createUnion(facilitys[i], unionStr));
            }
            if (!loPubVar.sch_type.Trim().Equals(""))
            {
                // Appended after any UNION text, so in SQL this condition belongs to the last
                // SELECT of the statement.
                filtSQL.Append((filtSQL.ToString().ToLower().IndexOf("where") > -1 ? " and" : " where") + " DR_CHK.l_chklist in (select link from chklist where sch_type='" + loPubVar.sch_type + "')");
            }
            // Number of links the filter produced; sampling can lower it, and it is written to
            // RUNAMOUNT and returned at the front of the reply.
            int generatedCount = 0;
            //sample size implementation
            string tempResultTable = GenFunc.getTempName(loPubVar.cTableName, "");
            string tempSelectProcedure = GenFunc.getTempName("", tempResultTable);
            // Server branch: the links go into a new table through a temporary stored procedure;
            // any earlier table or procedure with these names is dropped first.
            if (filtType > 3)
            {
                try
                {
                    // The drop fails when no table of that name exists, so the COMException is
                    // discarded.
                    loPubVar.oCmd.CommandText = "DROP TABLE " + tempResultTable.Trim();
                    loPubVar.oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                    object recordsAffected = new object();
                    loPubVar.oCmd.Execute(out (recordsAffected), ref (recordsAffected), 0);
                }
                catch (System.Runtime.InteropServices.COMException anyExcep)
                {
                    //don't care what happens here...
                    COMException err = anyExcep;
                }
                try
                {
                    /// drop proc given by tempSelectProcedure name
                    loPubVar.oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                    loPubVar.oCmd.CommandText = "drop procedure " + tempSelectProcedure;
                    object recordsAffected = new object();
                    loPubVar.oCmd.Execute(out (recordsAffected), ref (recordsAffected), 0);
                }
                catch (COMException anyExcep)
                {
                    COMException err = anyExcep;
                }
                try
                {
                    filtSQL = new StringBuilder(GenFunc.resolveTableNames(filtSQL.ToString(), ref loPubVar));
                    // CREATE PROCEDURE must stand alone in its batch, so the table creation and
                    // INSERT are wrapped in a procedure and then executed on a separate call.
                    loPubVar.oSQL.ExecCommand2("CREATE PROCEDURE " + tempSelectProcedure.Trim() + " AS CREATE TABLE " + tempResultTable.Trim() + " (link int) INSERT INTO " + tempResultTable.Trim() + " " + filtSQL.ToString().Trim().Replace("~", ""));
                    loPubVar.oSQL.ExecCommand2("EXEC " + tempSelectProcedure);
                    loPubVar.oRS.CacheSize = 100;
                    // count(*) returns one row, so the loop below leaves generatedCount holding
                    // that single value.
                    loPubVar.oRS.Open("select count(*) from " + tempResultTable.Trim(), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    if (!loPubVar.oRS.EOF || !loPubVar.oRS.BOF)
                    {
                        loPubVar.oRS.MoveFirst();
                        while (!loPubVar.oRS.EOF)
                        {
                            generatedCount = int.Parse(loPubVar.oRS.Fields[0].Value.ToString());
                            loPubVar.oRS.MoveNext();
                        }
                    }
                    loPubVar.oRS.Close();
                }
                catch (COMException anyExcep)
                {
                    // A failure while creating or filling the table ends the run with a reply that
                    // begins "Error running filter".
                    loPubVar.close();
                    return "Error running filter " + anyExcep.Message;
                }
                try
                {
                    /// drop proc given by tempSelectProcedure name
                    loPubVar.oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                    // The procedure was only a vehicle for the INSERT; dropping it leaves the
                    // result table in place for the caller.
                    loPubVar.oCmd.CommandText = "drop procedure " + tempSelectProcedure;
                    object recordsAffected = new object();
                    loPubVar.oCmd.Execute(out (recordsAffected), ref (recordsAffected), 0);
                }
                catch (COMException anyExcep)
                {
                    //don't actually care if this errors
                    COMException err = anyExcep;
                }
            }
            else
            {
                ///Save the result locally to a file
                try
                {
                    // File branch: File.Delete raises no error for a missing file, so the catch
                    // only absorbs errors such as a file still in use.
                    if (loPubVar.cTableName.Length > 0)
                    {
                        //erase the existing temp table before saving
                        try
                        {
                            System.IO.File.Delete(tempResultTable.Trim());
                        }
                        catch (System.IO.IOException)
                        {
                            //don't worry if the file to be erased is not there...
                        }
                    }
                    loPubVar.oRS.CacheSize = 100;
                    // Runs the finished SQL directly, with "~" markers removed, and counts rows by
                    // walking the forward-only cursor to the end.
                    loPubVar.oRS.Open(GenFunc.resolveTableNames(filtSQL.ToString().Replace("~", ""), ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    if (!loPubVar.oRS.EOF || !loPubVar.oRS.BOF)
                    {
                        loPubVar.oRS.MoveFirst();
                        while (!loPubVar.oRS.EOF)
                        {
                            generatedCount++;
                            loPubVar.oRS.MoveNext();
                        }
                    }
                    // Persists the recordset to the temp path in ADTG format, which ADO can reopen
                    // from a file.
                    loPubVar.oRS.Save(tempResultTable.Trim(), ADODB.PersistFormatEnum.adPersistADTG);
                    loPubVar.oRS.Close();
                }
                catch (COMException anyExcep)
                {
                    loPubVar.close();
                    return "Error running filter " + anyExcep.Message;
                }
            }
            /// SAMPLE SIZE IMPLEMENTATION
            if (sampleSize != 0 && generatedCount > sampleSize)
            {
                generatedCount = randomizeTempTable(loPubVar, tempResultTable.Trim(), sampleSize);
            }

            StringBuilder tempRunAmt = new StringBuilder();
            tempRunAmt.ToString();
            // With 42 links the reply starts "42:" followed by the SQL without "~" and then ":"
            // plus the temp name.
            string lcAmount = Convert.ToString(generatedCount);
            retURL = lcAmount.Trim() + ":";
            retURL = retURL + filtSQL.ToString().Replace("~", "");
            if (tempResultTable.Length > 0)
            {
                retURL = retURL + ":" + tempResultTable.Trim();
            }
            //Update the RS_real table with the table name used
            try
            {
                // A non-empty result records the temp name, the count and getdate() on RS_REAL; an
                // empty result clears the name, sets RUNAMOUNT to 0 and removes the table or file.
                if (generatedCount > 0)
                {
                    loPubVar.oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                    loPubVar.oCmd.CommandText = "Update RS_REAL set TABLE_NAME='" + tempResultTable.Trim() + "',RUNAMOUNT=" + lcAmount.Trim() + ",LAST_RUN=getdate() where LINK = " + nFilter;
                    object recordsAffected = new object();
                    loPubVar.oCmd.Execute(out (recordsAffected), ref (recordsAffected), 0);
                }
                else
                {
                    loPubVar.oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                    loPubVar.oCmd.CommandText = "Update RS_REAL set TABLE_NAME='',RUNAMOUNT=0,LAST_RUN=getdate() where LINK = " + nFilter;
                    object recordsAffected = new object();
                    loPubVar.oCmd.Execute(out (recordsAffected), ref (recordsAffected), 0);
                    // The same filtType test as above picks how the empty result is removed: a
                    // DROP TABLE on the server or a file delete locally.
                    if (filtType > 3)
                    {
                        try
                        {
                            loPubVar.oCmd.CommandText = "DROP TABLE " + tempResultTable.Trim();
                            loPubVar.oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                            object recordsAffected2 = new object();
                            loPubVar.oCmd.Execute(out (recordsAffected2), ref (recordsAffected2), 0);
                        }
                        catch (System.Runtime.InteropServices.COMException anyExcep)
                        {
                            //don't care what happens here...
                            COMException err = anyExcep;
                        }
                    }
                    else
                    {
                        ///erase the temp table
                        try
                        {
                            System.IO.File.Delete(tempResultTable.Trim());
                        }
                        catch (System.IO.IOException)
                        {
                            //don't worry if the file to be erased is not there...
                        }
                    }
                }
            }
            catch (COMException anyExcep)
            {
                COMException err = anyExcep;
            }
            // Closing releases the connection and recordsets used throughout; on success the reply
            // goes through the same maxRet truncation as the early return.
            loPubVar.close();
            loPubVar = null;
            if (maxRet < 0)
            {
                return retURL;
            }
            else
            {
                if ((retURL.Length - 1) < maxRet)
                {
                    maxRet = retURL.Length - 1;
                }
                return retURL.Substring(0, maxRet);
            }
        } //Execute2 - String cServer, String cDatabase, Int32 nFilter, Int32 filtType
        /// <summary>
        /// Keeps a random sampleSize rows in the server table and returns the count of rows left.
        /// Errors from either statement are swallowed, so a failed count query returns 0. Example:
        /// 500 links with sampleSize 50 leave 50, and 50 is returned.
        /// </summary>
        private int randomizeTempTable(PublicVars loPubVar, String filterTable, int sampleSize)
        {
            int retCount = 0;
            new StringBuilder().ToString();
            String sampleSizeCnt = Convert.ToString(sampleSize);
            // One batch: ORDER BY newid() randomizes the TOP n pick into #temp, the table is
            // emptied and refilled from #temp, and #temp is dropped.
            String cProcName = "select top " + sampleSizeCnt + " link into #temp "
            + " from " + filterTable
            + " order by newid();  "
                + "truncate table " + filterTable + "; "
                + "insert into " + filterTable + "(link) select link from #temp; "
                + "drop table #temp";
            object recordsAffected;
            COMException err;
            try
            {
                loPubVar.oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                loPubVar.oCmd.CommandText = cProcName;
                recordsAffected = new object();
                loPubVar.oCmd.Execute(out (recordsAffected), ref (recordsAffected), 0);
            }
            catch (COMException anyExcep)
            {
                err = anyExcep;
            } //Try
            try
            {
                ADODB.Recordset oRS_loc = new ADODB.RecordsetClass();
                oRS_loc.Open("select count(*) from " + filterTable, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                // A count(*) query always returns one row, so this test only guards against an
                // unexpected empty result.
                if (!oRS_loc.EOF && !oRS_loc.BOF)
                {
                    retCount = int.Parse(oRS_loc.Fields[0].Value.ToString());
                }
                oRS_loc.Close();
                oRS_loc = null;
            }
            catch (COMException anyExcep)
            {
                err = anyExcep;
            } //Try
            return retCount;
        }
        /// <summary>
        /// Builds one UNION branch that repeats the base query without any WHERE piece mentioning
        /// the given table and requires that table to have no joined row, so driving rows lacking
        /// it are also returned.
        /// </summary>
        private String createUnion(String dbfname, String theFilter)
        {
            int ind1 = theFilter.IndexOf("~");

            // Everything before the first "~" (the select, joins and " Where ") is copied and
            // uppercased; uppercasing also changes any string literals in that text.
            String outUnion = " union " + theFilter.Substring(0, ind1).ToUpper();

            dbfname = dbfname.ToUpper();
            theFilter = theFilter.Substring(ind1 + 1).ToUpper();
            // Example: for table ADDRESS, pieces "  A=1", " AND ADDRESS.CITY='X'" and "" keep "
            // A=1" and "", dropping the ADDRESS condition.
            String[] wheres = theFilter.Split(new Char[] { '~' });
            for (int i = 0; i < wheres.Length; i++)
            {
                // Matching is on "TABLE." in uppercase text, so a route alias such as "ADDRESSH."
                // is not matched and its pieces are kept.
                if (wheres[i].IndexOf(dbfname + ".") == -1)
                {
                    outUnion = outUnion + wheres[i];
                } //If wheres(i).IndexOf(dbfname & ".") = -1 Then
            } //For i = 0 To wheres.GetUpperBound(0)
            // Dropping pieces can leave unbalanced parentheses, so closing ones are counted
            // against opening ones.
            int open = System.Text.RegularExpressions.Regex.Matches(outUnion, @"(?s)\(").Count;
            int close = System.Text.RegularExpressions.Regex.Matches(outUnion, @"(?s)\)").Count;
            // Appends one ")" per unmatched "(": with 3 opening and 2 closing it appends exactly
            // one. Extra closing parentheses are not corrected.
            while (open > close++)
            {
                outUnion = outUnion + ")";
            } //while open > close++
            // A left-joined table with no matching row has a NULL link, which is the "none" case
            // this branch returns.
            outUnion = outUnion + " AND " + dbfname + ".LINK is null ";
            return outUnion;
        } //createUnion
        /// <summary>
        /// Returns true for DRNAME, ADMIT and VORGANIZATIONS whatever their columns; for any other
        /// table, true only when a column named fac_cd (case-insensitive) is present.
        /// </summary>
        private bool CheckForFac_cd(ADODB.Recordset oRS, String DrivingTable)
        {
            bool retVar = false;
            if (DrivingTable.Trim().ToUpper().Equals("DRNAME".ToUpper()) || DrivingTable.Trim().ToUpper().Equals("ADMIT".ToUpper()) || DrivingTable.Trim().ToUpper().Equals("VORGANIZATIONS".ToUpper()))
            {
                retVar = true;
            }
            else
            {
                // oRS must already be open on the driving table; only field names are read, not
                // values.
                for (int i = 0; i < oRS.Fields.Count; i++)
                {
                    if (oRS.Fields[i].Name.Trim().ToLower().Equals("fac_cd"))
                    {
                        retVar = true;
                        break;
                    }
                }
            }
            return retVar;
        } //CheckForFac_cd
        /// <summary>
        /// Turns a clause into a "has none of these" condition. On the driving table it wraps the
        /// clause in not(...). On another table it looks up the join pair in rs_sprel with an empty
        /// route and emits "&lt;master&gt;.&lt;link_from&gt; not in (select distinct
        /// &lt;link_to&gt; from &lt;table&gt; where &lt;clause&gt;)". If no rs_sprel row is found
        /// it returns a single space.
        /// </summary>
        private string GetNoneWhereClause(ADODB.Command oCmd, String dbf_name, String sub_dbf, String whereclause, String operator_Renamed)
        {
            string retVar = " ";
            ADODB.Recordset oRS = new ADODB.RecordsetClass();
            String sSQL = "";
            // The conjunction depends only on whether the operator contains AND or OR; a bare NONE
            // gets no conjunction, and addOneLine adds none for NONE operators either.
            if (dbf_name.Trim().ToUpper().Equals(sub_dbf.Trim().ToUpper()))
            {
                if (operator_Renamed.ToUpper().IndexOf("AND") > -1)
                {
                    retVar = " and ";
                }
                else if (operator_Renamed.ToUpper().IndexOf("OR") > -1)
                {
                    retVar = " or ";
                } //If operator_Renamed IndexOf "AND"
                retVar = retVar + " not(" + whereclause + ")";
            }
            else
            {
                if (sub_dbf.ToUpper().Trim() == "DR_ITEMS_CHKLIST")
                {
                    // DR_ITEMS_CHKLIST is looked up by sub_dbf, the other tables by TO_DBF.
                    sSQL = "select * from rs_sprel where dbf_name = '" + dbf_name.Trim() + "' and sub_dbf = '" + sub_dbf.Trim() + "' and len(route) = 0 ";
                    oRS.Open(sSQL, oCmd.ActiveConnection, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    if (!oRS.EOF)
                    {
                        if (operator_Renamed.ToUpper().IndexOf("AND") > -1)
                        {
                            retVar = " and ";
                        }
                        else if (operator_Renamed.ToUpper().IndexOf("OR") > -1)
                        {
                            retVar = " or ";
                        } //If operator_Renamed IndexOf "AND"   'The following subquery finds the drcheck records
                        retVar = retVar + dbf_name.Trim() + "." + oRS.Fields["link_from"].Value.ToString().Trim() + " not in " + "(" + "select distinct " + oRS.Fields["link_to"].Value.ToString().Trim() + " from " + sub_dbf + " where " + whereclause + ")";
                    }
                }
                else
                {
                    // Up to two rows, highest ord first; a second row means the exclusion has to
                    // be stated through another table's column, as the comments below describe.
                    sSQL = "select top 2 * from rs_sprel where dbf_name = '" + dbf_name.Trim() + "' and TO_DBF = '" + sub_dbf.Trim() + "' and len(route) = 0 order by ord desc ";
                    oRS.Open(sSQL, oCmd.ActiveConnection, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    if (!oRS.EOF)
                    {
                        if (operator_Renamed.ToUpper().IndexOf("AND") > -1)
                        {
                            retVar = " and ";
                        }
                        else if (operator_Renamed.ToUpper().IndexOf("OR") > -1)
                        {
                            retVar = " or ";
                        } //If operator_Renamed IndexOf "AND"    'The following subquery finds the drcheck records
                        // "PLACEHOLDER" stands in for the left side of "not in" until it is known
                        // whether rs_sprel returned one row or two.
                        retVar = retVar + "PLACEHOLDER" + "(" + "select distinct " + oRS.Fields["link_to"].Value.ToString().Trim() + " from " + sub_dbf + " where " + whereclause + ")";
                        string detailedMessage;
                        detailedMessage = dbf_name.Trim() + "." + oRS.Fields["link_from"].Value.ToString().Trim() + " not in ";
                        oRS.MoveNext();
                        // With one row the left side is "<master>.<link_from>"; with two it
                        // becomes "<second row SUB_DBF>.<second row link_to>", while the subquery
                        // still uses the first row's link_to.
                        if (oRS.EOF)
                            retVar = retVar.Replace("PLACEHOLDER", detailedMessage);
                        else
                        {
                            // in this case, the extra line queries the phone dbf
                            //dbf of the rs_sprel is 'addphone', there are two records 
                            detailedMessage = oRS.Fields["SUB_DBF"].Value.ToString().Trim() + "." + oRS.Fields["link_to"].Value.ToString().Trim() + " not in ";
                            retVar = retVar.Replace("PLACEHOLDER", detailedMessage);
                        }
                    }
                }
                oRS.Close();
            } //If dbf_name.Trim.ToUpper = sub_dbf.Trim.ToUpper Then ' drcheck links

            return retVar;
        }

        private String addOneLine(String cFilt, String cOper, String lcMaster)
        {
            String retVar = "";
            // A NONE operator gets no prefix here because GetNoneWhereClause has already put " and
            // " or " or " in front of the clause.
            if (cOper.ToUpper().IndexOf("NONE") > -1)
            {
                //filter on none
            }
            else if (cOper.Length == 0)
            {
                // A blank operator means AND; the first filter row is blanked on purpose, and
                // Execute2 strips this prefix again.
                retVar = " AND ";
            }
            else
            {
                cOper = cOper.Trim().ToUpper();
                // Single-letter codes: A is AND, R is OR, N is AND NOT, T is OR NOT, and any other
                // letter falls back to AND.
                if (cOper.Length == 1)
                {
                    switch (cOper[0])
                    {
                        case 'A':
                            retVar = " AND ";
                            break;
                        case 'R':
                            retVar = " OR ";
                            break;
                        case 'N':
                            retVar = " AND NOT ";
                            break;
                        case 'T':
                            retVar = " OR NOT ";
                            break;
                        default:
                            retVar = " AND ";
                            break;
                    } //if cOper = "A" Or cOper = "AND" Then
                }
                else
                {
                    // Longer operator text such as "OR NOT" is used as written, in uppercase.
                    retVar = " " + cOper + " ";
                }
            } //If cOper.ToUpper().IndexOf("NONE") > -1 Then
            String dateAdd;
            String cFilt2 = cFilt.ToUpper();
            // Rewrites "@TODAY" plus a four-character offset into "getDate()+offset": "d >=
            // @TODAY-030" becomes "d >=getDate()+-030". The character before "@" is dropped, and
            // fewer than four characters after "@TODAY" make Substring throw.
            if (cFilt2.IndexOf("@TODAY") > -1)
            {
                dateAdd = cFilt.Substring(cFilt2.IndexOf("@TODAY") + 6);
                cFilt = cFilt.Substring(0, cFilt2.IndexOf("@TODAY") - 1) + "getDate()+" + dateAdd.Substring(0, 4).Trim() + cFilt.Substring(cFilt2.IndexOf("@TODAY") + 10);
                cFilt2 = cFilt.ToUpper();
            } //If cFilt2.IndexOf("@TODAY") > -1 Then
            // Rewrites each "->" into "." one at a time until none remain, so "drname->name"
            // becomes "drname.name".
            for (;
                cFilt.IndexOf("->") > -1;
                cFilt = cFilt.Substring(0, cFilt.IndexOf("->")) + "." + cFilt.Substring(cFilt.IndexOf("->") + 2))
            {
            } //For indRCheck = 0 To cFilt2.IndexOf("->")
            // Replaces each ".T." with 1 and each ".F." (below) with 0, found case-insensitively
            // through the uppercase copy; the copy is refreshed after every replacement because
            // the text shrinks by two characters.
            for (;
                cFilt2.IndexOf(".T.") > -1;
                cFilt2 = cFilt.ToUpper())
            {
                cFilt = cFilt.Substring(0, cFilt2.IndexOf(".T.")) + "1" + cFilt.Substring(cFilt2.IndexOf(".T.") + 3);
            } //For indRCheck = 0 To cFilt2.IndexOf(".T.")
            for (;
                cFilt2.IndexOf(".F.") > -1;
                cFilt2 = cFilt.ToUpper())
            {
                cFilt = cFilt.Substring(0, cFilt2.IndexOf(".F.")) + "0" + cFilt.Substring(cFilt2.IndexOf(".F.") + 3);
            } //For indRCheck = 0 To cFilt2.IndexOf(".F.")
            retVar = retVar + cFilt;
            return retVar;
        }
        /// <summary>
        /// Builds a parenthesized condition from one filter's rows that belong to the given table
        /// only, joining them with each row's conjunction through the static overload. It returns
        /// "" when no row matches, and appends "Error: ... }" instead of throwing when a COM call
        /// fails.
        /// </summary>
        public virtual string GetApplyFilter(String cServer, String cDatabase, int nFilter, String cTable)
        {
            StringBuilder retVar = new StringBuilder();
            retVar.EnsureCapacity(1000);
            PublicVars loPubVar = new PublicVars();
            bool firsttime = true;
            bool convertPVLEGEToADDRESS = false;
            bool convertPVLEGEToVORGANIZATIONS = false;
            string clause = "";
            loPubVar.setConnect(cServer, cDatabase);

            loPubVar.oRS.CacheSize = 100;
            String exceptionDbf = "(";
            // Some tables accept rows stored under related tables: pvlege also takes pvfile,
            // pvgrant takes pvlege and pvfile, address1 takes address, and vorganizations takes
            // address and address1. Any other name is matched alone.
            if (cTable.Trim().ToUpper().Equals("pvlege".ToUpper()))
            {
                exceptionDbf = exceptionDbf + "'pvlege','pvfile'"; //pvfile is a link table ... rsFilt caused problems without it
            }
            else if (cTable.Trim().ToUpper().Equals("pvgrant".ToUpper()))
            {
                exceptionDbf = exceptionDbf + "'pvlege','pvfile','pvgrant'";
            }
            else if (cTable.Trim().ToUpper().Equals("address1".ToUpper()))
            {
                exceptionDbf = exceptionDbf + "'address'";
                convertPVLEGEToADDRESS = true;
            }
            else if (cTable.Trim().ToUpper().Equals("vorganizations".ToUpper()))
            {
                exceptionDbf = exceptionDbf + "'address','address1'";
                convertPVLEGEToVORGANIZATIONS = true;
            }
            else
            {
                // Quotes are doubled so that a table name containing an apostrophe stays one SQL
                // literal.
                exceptionDbf = exceptionDbf + "'" + cTable.Trim().Replace("'", "''") + "'";
            }
            exceptionDbf = exceptionDbf + ")";

            // c_action is cast to varchar(1000) and right-trimmed in SQL; rows whose operator
            // contains " none" are excluded because they have no single-table form.
            String lcSQL = "select a.full_name, a.descript, a.ord, a.operator, a.dbf_name, a.dbf_name2," +
                       "a.p1, a.p2, rtrim(cast(a.c_action as varchar(1000))) as c_action," +
                       " a.operator2, a.filt_value, a.filt_value2, b.f_name, b.rec_type, b.hard_filt, b.command " +
                       "from RS_FILT a left join rs_field b on b.link = a.l_rs_field where a.l_rs_real = " +
                       nFilter + " and len(a.full_name) > 0 and a.dbf_name in " + exceptionDbf + " and charindex(' none', a.operator) = 0  " +
                       "Order by a.Ord";

            try
            {
                loPubVar.oRS.Open(lcSQL, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                if (loPubVar.oRS.EOF)
                {
                }
                else
                {
                    retVar.Append("(");
                    while (!loPubVar.oRS.EOF)
                    {
                        // A stored c_action wins over the generated clause, as in Execute2, but
                        // here p1 and p2 are not added around it.
                        if (loPubVar.oRS.Fields["c_action"].Value.ToString().Trim().Length > 0)
                        {
                            clause = loPubVar.oRS.Fields["c_action"].Value.ToString().Trim();
                        }
                        else
                        {
                            clause = MakeFilter(loPubVar.oRS.Fields["full_name"].Value.ToString().Trim(),
                                                loPubVar.oRS.Fields["f_name"].Value.ToString(),
                                                loPubVar.oRS.Fields["rec_type"].Value.ToString(),
                                                loPubVar.oRS.Fields["operator2"].Value.ToString().Trim(),
                                                loPubVar.oRS.Fields["Filt_Value"].Value.ToString(),
                                                loPubVar.oRS.Fields["Filt_Value2"].Value.ToString(),
                                                System.Boolean.Parse(loPubVar.oRS.Fields["Hard_Filt"].Value.ToString()),
                                                loPubVar.oRS.Fields["dbf_name"].Value.ToString().Trim(),
                                                loPubVar.oRS.Fields["descript"].Value.ToString().Trim(),
                                                loPubVar);
                        }
                        // The replacements are case-sensitive and match only uppercase "ADDRESS",
                        // so clauses built from ADDRESS rows are pointed at the table actually
                        // queried.
                        if (convertPVLEGEToADDRESS && loPubVar.oRS.Fields["dbf_name"].Value.ToString().Trim().ToUpper().Equals("ADDRESS"))
                        {
                            clause = clause.Replace("ADDRESS", "ADDRESS1");
                        }
                        if (convertPVLEGEToVORGANIZATIONS /*from address*/ && loPubVar.oRS.Fields["dbf_name"].Value.ToString().Trim().ToUpper().Equals("ADDRESS"))
                        {
                            clause = clause.Replace("ADDRESS", "VORGANIZATIONS");
                        }
                        // firsttime is true only for the first row, so its conjunction is dropped
                        // except for a NOT.
                        retVar.Append(GetApplyFilter(loPubVar.oRS.Fields["operator"].Value.ToString(),
                                                     clause, firsttime));
                        firsttime = false;
                        loPubVar.oRS.MoveNext();
                    }
                    retVar.Append(")");
                }
            }
            catch (System.Runtime.InteropServices.COMException anyExcep)
            {
                retVar.Append("Error: " + anyExcep.Message.ToString() + " }");
            }
            loPubVar.close();
            loPubVar = null;
            return retVar.ToString();

        }
        /// <summary>
        /// Joins one clause to the ones before it. The first clause gets only " not " when the
        /// conjunction contains " NOT". Later clauses get their trimmed conjunction, and "OUTPUT
        /// ONLY" becomes " and ". Example: "AND" then "OR NOT" gives "a OR NOT b".
        /// </summary>
        public static String GetApplyFilter(String tcConjunction, String tcMainClause, bool tbFirstRec)
        {
            StringBuilder retVar = new StringBuilder();
            retVar.EnsureCapacity(500);
            if (!tbFirstRec)
            {
                if (tcConjunction.ToUpper().IndexOf("OUTPUT ONLY") > -1)
                {
                    retVar.Append(" and ");
                }
                else
                {
                    retVar.Append(" " + tcConjunction.Trim() + " ");
                }
            }
            else
            {
                if (tcConjunction.ToUpper().IndexOf(" NOT") > -1)
                {
                    retVar.Append(" not ");
                }
            }
            retVar.Append(tcMainClause);
            return retVar.ToString();
        }
        /// <summary>
        /// Same as the full overload with an empty route code, so table names in the clause are not
        /// aliased.
        /// </summary>
        public static String MakeFilter(String cFull_Name, String cFilt, String cDataType, String cOperator, String cVal1, String cVal2, bool bHardFilt, String dbfName, String filterDesc, PublicVars loPubVar)
        {
            return MakeFilter(cFull_Name, cFilt, cDataType, cOperator, cVal1, cVal2, bHardFilt, dbfName, filterDesc, loPubVar, "");
        }
        /// <summary>
        /// Returns the SQL condition for one filter row. Checklist-style full names are handed to
        /// the checklist helpers, hard filters have their placeholders substituted,
        /// multiple-response fields become OR'ed IN tests, and other rows are built by data type.
        /// Afterwards each "IS NULL" gets a companion "link IS NOT NULL" so that missing joined
        /// rows do not match, and ADDRESS can get one extra facility condition.
        /// </summary>
        public static String MakeFilter(String cFull_Name, String cFilt, String cDataType, String cOperator, String cVal1, String cVal2, bool bHardFilt, String dbfName, String filterDesc, PublicVars loPubVar, String routeCode)
        {
            //the route code (for the Route column on the rs_sprel table) parameter passed in to the function needs api search and replaced with dbfname+routecode
            //for forms where they used the same tables over and over for different purposes
            //this accounts for the fact that the filter 'column names' don't account for dbf columns with the same name (ie dr_chk.link)
            //General precedence set is first to route code then second there is no route code 
            //There is no fall back (ie. an sql error will be generated if the appropriate route code no there)
            // need to replace dbf name first, as this may add additional dots to the text line!
            cFilt = System.Text.RegularExpressions.Regex.Replace(cFilt, dbfName.Trim() + "\\.", dbfName.Trim() + routeCode + ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Route aliasing: with routeCode "H" the text "ADDRESS.city" becomes "ADDRESSH.city";
            // the case-insensitive match also rewrites the table name in dbfName's own case.
            if (dbfName.ToUpper().Equals("OUTBOUND_TRACK".ToUpper()) || dbfName.ToUpper().Equals("PAT_SAFETY".ToUpper()))
            {
                cFilt = System.Text.RegularExpressions.Regex.Replace(cFilt, "DR_CHK\\.", "DR_CHK" + routeCode + ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            // changed 10/06/08 because of the combination of pop and practicesafety
            if (dbfName.ToUpper() == "PAT_SAFETY" || dbfName.ToUpper().Equals("POP_SURVEY".ToUpper()))
            {
                // POP_SURVEY and PAT_SAFETY rows also reference DR_CHK and CHKLIST columns, which
                // carry the same route suffix.
                cFilt = System.Text.RegularExpressions.Regex.Replace(cFilt, "DR_CHK\\.", "DR_CHK" + routeCode + ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                cFilt = System.Text.RegularExpressions.Regex.Replace(cFilt, "CHKLIST\\.", "CHKLIST" + routeCode + ".", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            cDataType = cDataType.ToUpper();
            cOperator = cOperator.ToUpper();

            AlneVia.AES aes;
            // Social security number filters compare against stored ciphertext, so a non-empty
            // value is hex-encrypted when PublicVars says encryption is on; the next lines then
            // uppercase the hex text.
            if ((cFilt.ToUpper().IndexOf(" SS_NO") > -1) | (cFilt.ToUpper().IndexOf(".SS_NO") > -1))
            {
                aes = new AlneVia.AES();
                if (loPubVar.ReVar.ifEncrypt(loPubVar) && cVal1.Trim().Length > 0)
                    cVal1 = aes.encryptToHex(cVal1);
            }
            // Values are uppercased and right-trimmed, so literal comparisons use uppercase text,
            // and a value of only spaces becomes empty.
            cVal1 = cVal1.ToUpper().TrimEnd();
            cVal2 = cVal2.ToUpper().TrimEnd();
            StringBuilder retVar = new StringBuilder();
            retVar.EnsureCapacity(500);
            //Special Case for CheckList Items
            int indLineSpecial = cFull_Name.ToUpper().IndexOf("#");
            // A "#" suffix on the full name, such as a checklist line number, is ignored when
            // choosing the branch below.
            if (indLineSpecial > -1)
            {
                //For a Check List Special filter remove the line number from the DBF_NAME
                cFull_Name = cFull_Name.Substring(0, indLineSpecial);
            } //If indLineSpecial > -1 Then
            // The first match in this chain wins. The checklist branches read filterDesc (the
            // row's descript) rather than cFilt, and the flags passed to CklstLineSQL pick the
            // address, PR, CK or patient-safety forms.
            if (cFull_Name.ToUpper().IndexOf("CKLST_LINE") > -1)
            {
                retVar.Append(CklstLineSQL(filterDesc, false, false, true, loPubVar, routeCode));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKADR_LINE") > -1)
            {
                retVar.Append(CklstLineSQL(filterDesc, true, false, true, loPubVar, routeCode));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKDUEDATE") > -1)
            {
                retVar.Append(CkDueDateSQL(filterDesc, false));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKADRDUEDT") > -1)
            {
                retVar.Append(CkDueDateSQL(filterDesc, true));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKONTIME") > -1)
            {
                retVar.Append(CkOnTimeSQL(filterDesc, false));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKADR_ONTM") > -1)
            {
                retVar.Append(CkOnTimeSQL(filterDesc, true));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKLATEITEM") > -1)
            {
                retVar.Append(CkLateItemSQL(filterDesc, false, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKADRLATEI") > -1)
            {
                retVar.Append(CkLateItemSQL(filterDesc, true, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKADRDAYSL") > -1)
            {
                retVar.Append(CkDaysLateSQL(filterDesc, true, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("CKDAYSLATE") > -1)
            {
                retVar.Append(CkDaysLateSQL(filterDesc, false, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("PR_LINE") > -1)
            {
                retVar.Append(CklstLineSQL(filterDesc, false, true, false, loPubVar, routeCode));
            }
            else if (cFull_Name.ToUpper().IndexOf("PSAF_LINE") > -1)
            {
                retVar.Append(CklstLineSQL(filterDesc, false, false, false, loPubVar, routeCode, true));
            }
            else if (cFull_Name.ToUpper().IndexOf("PM_ITEMS") > -1)
            {
                retVar.Append(PMItemSQL(filterDesc, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("SURVEY RSP") > -1)
            {
                retVar.Append(CklstLineSQL(filterDesc, false, false, false, loPubVar, routeCode, true));
            }
            else if (cFull_Name.ToUpper().IndexOf("WKLST_LINE") > -1)
            {
                retVar.Append(CklstLineSQL(filterDesc, false, false, false, loPubVar, routeCode));
            }
            else if (cFull_Name.ToUpper().IndexOf("WKDUEDATE") > -1)
            {
                retVar.Append(CkDueDateSQL(filterDesc, false));
            }
            else if (cFull_Name.ToUpper().IndexOf("WKONTIME") > -1)
            {
                retVar.Append(CkOnTimeSQL(filterDesc, false));
            }
            else if (cFull_Name.ToUpper().IndexOf("WKLATEITEM") > -1)
            {
                retVar.Append(CkLateItemSQL(filterDesc, false, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("WKDAYSLATE") > -1)
            {
                retVar.Append(CkDaysLateSQL(filterDesc, false, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("CPLST_LINE") > -1)
            {
                retVar.Append(CklstLineSQL(filterDesc, false, false, false, loPubVar, routeCode));
            }
            else if (cFull_Name.ToUpper().IndexOf("CPDUEDATE") > -1)
            {
                retVar.Append(CkDueDateSQL(filterDesc, false));
            }
            else if (cFull_Name.ToUpper().IndexOf("CPONTIME") > -1)
            {
                retVar.Append(CkOnTimeSQL(filterDesc, false));
            }
            else if (cFull_Name.ToUpper().IndexOf("CPLATEITEM") > -1)
            {
                retVar.Append(CkLateItemSQL(filterDesc, false, loPubVar));
            }
            else if (cFull_Name.ToUpper().IndexOf("CPDAYSLATE") > -1)
            {
                retVar.Append(CkDaysLateSQL(filterDesc, false, loPubVar));
            }
            else if (bHardFilt)
            {
                // Replace facility code
                // look for a parameter
                if (cFilt.IndexOf("#fac_cd#") > -1)
                {
                    // "#fac_cd#" becomes the quoted facility code, or '%' when no facility is set.
                    if (loPubVar.fac_cd.Trim().Length == 0)
                    {
                        cFilt = cFilt.Replace("#fac_cd#", "'%'");
                    }
                    else
                    {
                        cFilt = cFilt.Replace("#fac_cd#", "'" + RSList.SingleQuoteTwice(loPubVar.fac_cd) + "'");
                    }
                }
                //look for replaceable paramters
                int indexToFacCd = cFilt.ToUpper().IndexOf("#FILT_VALUE#");
                // Only the first "#FILT_VALUE#" (found case-insensitively) is replaced; 12 is the
                // marker's length, so the text after it is appended unchanged.
                if (indexToFacCd > -1)
                {
                    String replacement = "";
                    if (cVal1.IndexOf("\u0001") > -1)
                    {
                        replacement = ConvertList("", cVal1);
                    }
                    else
                    {
                        replacement = "'" + RSList.SingleQuoteTwice(cVal1) + "'";
                    }
                    retVar.Append(cFilt.Substring(0, indexToFacCd) + replacement);
                    if (indexToFacCd + 12 < cFilt.Length)
                    {
                        retVar.Append(cFilt.Substring(indexToFacCd + 12));
                    }
                }
                else
                {
                    retVar.Append(cFilt);
                }
            } //If hardFilt Then  hard filter condition
            else if (cFull_Name.IndexOf("-*") > 0)
            {
                //multiple responce 
                String listVar = "(" + cFilt + ")";
                // Each selected response is tested with its own IN against the field text: values
                // A and B on cFilt "x" give "('A' in (x) or 'B' in (x))".
                SupportClass.Tokenizer lcList = new SupportClass.Tokenizer(cVal1, "\u0001");
                String token = "";

                retVar.Append("(");
                // With no tokens the test becomes '' in (field), so rows whose response list is
                // empty are the ones that match.
                if (lcList.Count == 0)
                {
                    retVar.Append("'' in " + listVar + ")"); //sql 2000 addition...need to convert blank string to an integer. Done to produce all checklists with no items checked.
                }
                else
                {
                    while (lcList.HasMoreTokens())
                    {
                        token = lcList.NextToken();
                        retVar.Append("'" + RSList.SingleQuoteTwice(token) + "' in " + listVar + " or ");
                    }
                    // Removes the last " or " (four characters) left after the loop.
                    retVar.Length -= 4;
                    retVar.Append(")");
                }
            } //If listVar.IndexOf("-*") > 0
            else
            {
                if (cDataType.Equals("C") || cDataType.Equals("M"))
                {
                    // Character or Memo Type
                    retVar.Append(cFilt);
                    if (cVal1.IndexOf("\u0001") > -1)
                    {
                        //List Filter
                        if (cOperator.Equals("="))
                        {
                            cOperator = " in ";
                        }
                        else
                        {
                            cOperator = " not in ";
                        }
                        retVar.Append(ConvertList(cOperator, cVal1));
                    }
                    else
                    {
                        cVal1 = RSList.SingleQuoteTwice(cVal1);
                        // BW yields a string BETWEEN, "#" becomes "<>", and other operators are
                        // used as given, for example "address.city > 'M'".
                        if (cOperator.Equals("BW"))
                        {
                            cVal2 = RSList.SingleQuoteTwice(cVal2);
                            retVar.Append(" between '" + cVal1 + "' and '" + cVal2 + "'");
                        }
                        else
                        {
                            if (cOperator.Equals("#"))
                            {
                                cOperator = "<>";
                            }
                            retVar.Append(" " + cOperator + " '" + cVal1 + "'");
                        }
                    }
                } //If cDataType = "C" or cDataType = "M" Then
                else if (cDataType.Equals("N"))
                {
                    retVar.Append(cFilt);
                    // Blank numeric inputs become 0 so the SQL stays valid: BW with "5" and ""
                    // gives "between 5 and 0".
                    if (cVal1.Length == 0)
                    { //sql 2000 addition... we only get blank strings in if the user left them blank, and so no numeric can be made
                        cVal1 = "0";
                    }
                    if (cOperator.Equals("BW"))
                    {
                        if (cVal2.Length == 0)
                        {
                            cVal2 = "0";
                        }
                        retVar.Append(" between " + cVal1 + " and " + cVal2);
                    }
                    else
                    {
                        if (cOperator.Equals("#"))
                        {
                            cOperator = "<>";
                        }
                        retVar.Append(" " + cOperator + " " + cVal1);
                    }
                } //Else If cDataType.Equals("N") Then
                else if (cDataType.Equals("L"))
                {
                    // Logical fields always compare with "=", whatever operator the row holds, and
                    // a blank value becomes 0.
                    retVar.Append(cFilt);
                    if (cVal1.Length == 0)
                    { //sql 2000 addition... we only get blank strings in if the user left them blank, and so no logical value can be made
                        cVal1 = "0";
                    }
                    retVar.Append(" = " + cVal1);
                    cVal1 = cVal1.ToUpper();
                    cVal2 = cVal2.ToUpper();
                }
                else if (cDataType.Equals("D"))
                {
                    // Date fields go through MakeDateFilter. A data type outside C, M, N, L and D
                    // leaves the condition empty.
                    retVar.Append(MakeDateFilter(cFilt, cOperator, cVal1, cVal2));
                }
            }/// If bHardFilt Then 'hard filter
            /// FACILITY REPORTING CHANGE
            /// cirs that are not meant to have an address but have filters on them need to be limited to the facility of that user
            /// for cirs we couldn't possibly get this query to not return duplicates - doesn't affect sql performance
            /// either since we cut all duplicates anyway...
            String lcBuilder = retVar.ToString();
            // Each "IS NULL" gets " AND <table><route>.link IS NOT NULL " after it, so a NULL only
            // counts when the joined row exists: "address.city IS NULL" becomes "address.city IS
            // NULL AND address.link IS NOT NULL ".
            int indRCheck = lcBuilder.ToUpper().IndexOf("IS NULL");
            while (indRCheck > -1)
            {
                // These checklist-based tables are joined through DR_CHK, so the existence check
                // names DR_CHK instead.
                if (dbfName.ToUpper().Equals("DR_ITEMS_CHKLIST".ToUpper()) ||
                    dbfName.ToUpper().Equals("PEER_REVIEW".ToUpper()) ||
                    dbfName.ToUpper().Equals("POP_SURVEY".ToUpper()) ||
                    dbfName.ToUpper().Equals("WORKFLOW".ToUpper()) ||
                    dbfName.ToUpper().Equals("CHAIRPORTAL".ToUpper()) || //not a view
                    dbfName.ToUpper().Equals("OUTBOUND_TRACK".ToUpper()) || dbfName.ToUpper().Equals("PAT_SAFETY".ToUpper()))
                {
                    dbfName = "DR_CHK";
                }
                String finalVal = " AND " + dbfName + routeCode + ".link IS NOT NULL ";
                String pkName;
                // A schema-qualified table without a link column uses the primary key name from
                // GenFunc.hasLink and drops the schema from the alias.
                if (dbfName.IndexOf(".") > -1 && !GenFunc.hasLink(ref loPubVar, dbfName, out pkName))
                {
                    finalVal = " AND " + dbfName.Substring(dbfName.IndexOf(".") + 1) + routeCode + "." + pkName + " IS NOT NULL ";
                }
                String cFirst = lcBuilder.Substring(0, indRCheck + 7);
                String cLast = lcBuilder.Substring(indRCheck + 7);
                lcBuilder = cFirst + finalVal + cLast;
                // The search resumes one past the last match; the inserted text holds only "IS NOT
                // NULL", which never matches, so each original "IS NULL" is handled once.
                indRCheck = lcBuilder.ToUpper().IndexOf("IS NULL", indRCheck + 1);
            } //While indRCheck > -1
            // For ADDRESS rows, when the access character at offset 37 is not "Y" and a facility
            // is set, addresses without a facility type code are excluded.
            if (loPubVar.levelaccss != "" && !loPubVar.levelaccss.Substring(37, 1).ToUpper().Equals("Y") && !loPubVar.fac_cd.Equals("") && dbfName.ToUpper().Equals("ADDRESS".ToUpper()))
            {
                lcBuilder += " AND address.AddrFacTyp_fac_cd <> '' ";
            }
            return lcBuilder;
        }
        private static String ConvertList(String cOperator, String cVal1)
        {
            cVal1 = RSList.SingleQuoteTwice(cVal1);
            StringBuilder retVar = new StringBuilder();
            retVar.EnsureCapacity(400);
            if (cOperator.Length > 0)
            {
                retVar.Append(cOperator + " (");
            }
            int lastIndex = 0;
            int indexChar = cVal1.IndexOf("\u0001", lastIndex);
            while (!(indexChar == -1))
            {
                //this loop processes the list - parameters seperated by commas
                if (lastIndex != 0)
                {
                    retVar.Append(",");
                }
                // Each item runs from lastIndex up to the next separator; the comma is written
                // only after the first item.
                retVar.Append("'" + cVal1.Substring(lastIndex, indexChar - lastIndex) + "'");
                if (indexChar == cVal1.Length)
                {
                    indexChar = -1;
                }
                else
                {
                    lastIndex = indexChar + 1;
                    indexChar = cVal1.IndexOf("\u0001", lastIndex);
                }
            }
            // Adds the text after the last separator; a trailing separator leaves lastIndex equal
            // to the length, so no empty item is added.
            if ((lastIndex > 0) && (lastIndex < cVal1.Length))
            {
                retVar.Append(",'" + cVal1.Substring(lastIndex) + "'");
            }
            if (cOperator.Length > 0)
            {
                retVar.Append(")");
            }
            return retVar.ToString();
        }
        /// <summary>
        /// Builds a parenthesized range test on a date column. For "=" the value's day is expanded
        /// from 00:00:00.000 to 23:59:59.997, and a value that ExpressDateAsSQL turns into "null"
        /// becomes an is null, is not null, 1=0 or 1=1 test, depending on the operator.
        /// </summary>
        internal static String MakeDateFilter(String cDateVariable, String cOperator, String cDate, String cEndDate)
        {
            //makes SQL date range expressions from specialized date expressions
            //	Parameter cDateVariable	&& the name of the DATE SQL database query variable, e.g. "CONSTRAINT.DATELAST"
            //	Parameter cOperator		&& = > < >= <= # bw - tells how to interpret and combine cDate and cEndDate
            //	Parameter cDate			&& readable date/time expression or something like 'today'
            //	Parameter cEndDate		&& string similar to cDate, but for when cOperator = 'bw'
            String lcBuildSQL;
            //start time of date range in SQL expression
            String lcEndSQL;
            //end time of date range in SQL expresion
            String lcTrimmedDateVar;
            String compOne = "";
            String compValue = "";
            String joinOperator = "";
            String compTwo = "";
            String compTwoValue = "";
            // The start of the range comes from cDate; the end comes from cEndDate for "bw" in any
            // letter case and otherwise from the same cDate.
            lcBuildSQL = ExpressDateAsSQL(cDate, "EarliestDateTime");
            // 'earliest' time is the start time
            if (cOperator.ToUpper().Equals("bw".ToUpper()))
                lcEndSQL = ExpressDateAsSQL(cEndDate, "LatestDateTime");
            else
                lcEndSQL = ExpressDateAsSQL(cDate, "LatestDateTime");

            lcTrimmedDateVar = cDateVariable.Trim();
            // ExpressDateAsSQL returns "null" for an empty or CONSTANT date.
            bool buildIsNull = lcBuildSQL.ToUpper().Equals("null".ToUpper());
            bool endIsNull = lcEndSQL.ToUpper().Equals("null".ToUpper());
            // every operator takes two places in the list, an unknown operator is treated like "="
            int index = "= > < >=<=# bw".IndexOf(cOperator);
            // The position in the operator list, halved plus one, selects the case: "=" 0 gives 1,
            // ">" 2 gives 2, "<" 4 gives 3, ">=" 6 gives 4, "<=" 8 gives 5, "#" 10 gives 6 and
            // "bw" 13 gives 7. A missing operator gives -1/2 = 0, that is case 1, and uppercase
            // "BW" from MakeFilter is found nowhere, so it also lands in case 1 with the cEndDate
            // end.
            switch (index / 2 + 1)
            {
                case 1: // =
                    if (buildIsNull)
                    {
                        //if filter expression was for a 0 length string
                        compOne = "is null";
                    }
                    else
                    {
                        compOne = ">=";
                        compValue = lcBuildSQL;
                        joinOperator = "AND";
                        compTwo = "<=";
                        compTwoValue = lcEndSQL;
                    }
                    break;
                case 2: // >
                    if (buildIsNull)
                    {
                        compOne = "is not null";
                    }
                    else
                    {
                        compOne = ">";
                        compValue = lcEndSQL;
                    }
                    break;
                case 3: // <
                    if (buildIsNull)
                    {
                        // 1=0 and 1=1 stand alone, so the column name is cleared and the result
                        // reads "( 1=0   )".
                        compOne = "1=0";
                        lcTrimmedDateVar = "";
                    }
                    else
                    {
                        compOne = "<";
                        compValue = lcBuildSQL;
                        joinOperator = "OR";
                        compTwo = "is null";
                    }
                    break;
                case 4: // >=
                    if (buildIsNull)
                    {
                        compOne = "1=1";
                        lcTrimmedDateVar = "";
                    }
                    else
                    {
                        compOne = ">=";
                        compValue = lcBuildSQL;
                    }
                    break;
                case 5: // <=
                    if (buildIsNull)
                    {
                        compOne = "is null";
                    }
                    else
                    {
                        compOne = "<=";
                        compValue = lcEndSQL;
                        joinOperator = "OR";
                        compTwo = "is null";
                    }
                    break;
                case 6: // #
                    if (buildIsNull)
                    {
                        compOne = "is not null";
                    }
                    else
                    {
                        compOne = "<";
                        compValue = lcBuildSQL;
                        joinOperator = "OR";
                        // Makes "not equal" mean "outside the day or NULL": "(d < start OR d is
                        // null OR d > end)".
                        joinOperator = joinOperator + " " + lcTrimmedDateVar + " is null OR";
                        compTwo = ">";
                        compTwoValue = lcEndSQL;
                    }
                    break;
                // Only lowercase "bw" reaches this case; with one side empty it becomes an open
                // range, and with a start but no end it matches nothing.
                case 7: // bw, if one or both of the dates is 0-length
                    if (buildIsNull && endIsNull)
                    {
                        compOne = "is null";
                    }
                    else if (buildIsNull && !endIsNull)
                    {
                        compOne = "<=";
                        compValue = lcEndSQL;
                    }
                    else if (!buildIsNull && endIsNull)
                    {
                        compOne = "1=0";
                        lcTrimmedDateVar = "";
                    }
                    else
                    {
                        compOne = ">=";
                        compValue = lcBuildSQL;
                        joinOperator = "AND";
                        compTwo = "<=";
                        compTwoValue = lcEndSQL;
                    }
                    break;
            }
            // Example: column d, ">" and "TODAY" give "(d > <end of today> )", where the end comes
            // from ExpressDateAsSQL with LatestDateTime.
            return "(" + lcTrimmedDateVar + " " + compOne + " " + compValue + " " + joinOperator + " " + (joinOperator.Length == 0 ? "" : lcTrimmedDateVar + " " + compTwo + " " + compTwoValue) + ")"; //return the final SQL expression to the SQL creator
        }

        /// <summary>
        /// Returns SQL that yields a datetime. A literal date is quoted and cast at midnight or at
        /// 23:59:59.997. "TODAY", "THIS WEEK", "THIS MONTH" or "THIS YEAR", followed by an optional
        /// whole-number offset, become the start of that period moved by that many periods. An
        /// empty or CONSTANT input returns the string "null".
        /// </summary>
        internal static String ExpressDateAsSQL(/*a readable MM/dd/yy hh:mm:ss date expression by the user, not a variable name*/String cDate, String cDateTimeAdjust)
        {
            //Function to convert a date expression (or dummy) into an SQL datetime (or dummy) expression
            //Parameter cDate:  date to convert or dummy to use (empty or special Constant string).
            //Returns: SQL expression string for a datetime, or "null" for an empty date
            //DatePart options	SQL Server 7.0, 2000:
            //date_part	 Abbreviation
            //day             dd, d
            //week            wk, ww
            //month           mm, m
            //year	yy, yyyy

            String cSQL = "";
            String offSet = ""; //offset duration
            String datepart = "";
            String dayTimeExpression = "";
            int vernaculardatelength = 0;

            // Matching is on the trimmed, uppercased text, so "this month 2" and "THIS MONTH 2"
            // are read alike.
            cDate = cDate.Trim().ToUpper();
            //Null date gives null SQL datetime
            if (cDate.Length == 0 || cDate.StartsWith("CONSTANT"))
            {
                return "null"; // only a dummy date value was passed in
            }
            // For each phrase, the length skips the phrase to reach the offset, datepart is the
            // DATEADD unit, and dayTimeExpression is how many days to subtract from today to reach
            // the period's first day.
            if (cDate.StartsWith("TODAY"))
            {
                vernaculardatelength = 5;
                datepart = "dd"; //long desc, day
                dayTimeExpression = "0";
            }
            else if (cDate.StartsWith("THIS WEEK"))
            {
                // datepart(dw, ...) depends on the server's DATEFIRST setting, so the week starts
                // on the day that setting numbers 1.
                vernaculardatelength = 9;
                datepart = "ww"; //long day, week
                dayTimeExpression = "(datepart(dw,getdate())-1)";
            }
            else if (cDate.StartsWith("THIS MONTH"))
            {
                vernaculardatelength = 10;
                datepart = "mm"; //long day, month
                dayTimeExpression = "(day(getdate())-1)";
            }
            else if (cDate.StartsWith("THIS YEAR"))
            {
                vernaculardatelength = 9;
                datepart = "yy";
                dayTimeExpression = "(datepart(dy,getdate())-1)";
            }
            else
            {
                vernaculardatelength = 0;
                cSQL = "'" + cDate + "'"; // a constant date value
            }
            //turn a vernacular date like 'This Week' into the start of that period plus the number of periods mentioned
            if (vernaculardatelength > 0)
            {
                // The text after the phrase is the period offset, so "THIS MONTH 1" means next
                // month; no offset means 0.
                offSet = cDate.Substring(vernaculardatelength).Trim();
                if (offSet.Equals(""))
                    offSet = "0"; //for detecting vernacular dates w/o a following number to offset to
                cSQL = "(getdate()-" + dayTimeExpression + ")";
                // Style 20 begins with yyyy-mm-dd, and varchar(10) keeps just that date part, so
                // the time of day is dropped before the fixed time is added.
                cSQL = "convert(varchar(10)," + cSQL + ",20)";
            }
            //Stating the opposite ends of the range is very important with DATETIME precision
            if (cDateTimeAdjust.ToUpper().Equals("LatestDateTime".ToUpper()))
                cSQL += " + ' 23:59:59.997'"; //maximum allowed time accuracy - latest time in that 24 hour period
            else
                cSQL += " + ' 00:00:00.000'"; //for when we need to seek first dates, no later dates in that 24 hour period
            // The literal or date text plus the fixed time string is cast to datetime, for example
            // cast('...' + ' 00:00:00.000' as datetime).
            cSQL = ("cast(" + cSQL + " as datetime)");

            if (vernaculardatelength > 0)
            {
                if (cDateTimeAdjust.ToUpper().Equals("LatestDateTime".ToUpper()))
                    offSet += "+1";
                // For the end of a range the offset gets "+1" and the result has one day
                // subtracted, which lands on the last day of the target period: "TODAY" ends today
                // at 23:59:59.997, and "THIS MONTH 1" ends on the last day of next month.
                cSQL = "DATEADD(" + datepart + "," + offSet + "," + cSQL + ")";

                if (cDateTimeAdjust.ToUpper().Equals("LatestDateTime".ToUpper()))
                    cSQL = ("(" + cSQL + "-1)");
            }

            return cSQL;
        }


        //Special Case Check List Item Filter Functions
        //For Doing a Filter on Pharmacy Monitor Items, e.g.:
        //PM_ITEMS#PM_ICU:ACI#XX
        //PM_ITEMS#PM_ICU:ACI#=Y
        //etc

        internal static String PMItemSQL(String filterDesc, PublicVars loPubVar)
        {
            String cSQL = "";
            int nFindHash;
            String cCodeName;
            String cSeq = "";
            String cAnswer = "";
            // Parses text like "PM_ITEMS#PM_ICU:ACI=Y": the care code is the text between "#" and
            // ":", the sequence runs from ":" to "=", and the answer follows "=". A "#" at
            // position 0 makes Substring(0, -1) throw.
            nFindHash = filterDesc.IndexOf("#");
            if (nFindHash > -1)
            {
                cCodeName = filterDesc.Substring(0, nFindHash - 1);
                filterDesc = filterDesc.Substring(nFindHash + 1);
                //Need to get rid of the first part of the string right now just to find the =
                nFindHash = filterDesc.IndexOf(":"); //Find the : which separates code name from seq
                if (nFindHash > -1)
                {
                    cCodeName = filterDesc.Substring(0, nFindHash).Trim(); //Code Name
                    filterDesc = filterDesc.Substring(nFindHash + 1);
                    //Need to get rid of this part of the string too
                    nFindHash = filterDesc.IndexOf("="); //Find the = which separates seq from answer
                    // Without "=", sequence and answer stay empty but the condition is still
                    // produced, with seq='' and answer=''.
                    if (nFindHash > -1)
                    {
                        cSeq = filterDesc.Substring(0, nFindHash).Trim(); //Sequence
                        cAnswer = filterDesc.Substring(nFindHash + 1).Trim(); //Answer
                    }
                    cSQL =
                            " monitor.link in (" +
                            "select monitor.link from answerline join monitor on monitor.link = answerline.l_monitor " +
                            "where l_carecode = (select link from carecode where cd ='" + cCodeName + "' and seq='" +
                            cSeq + "') and answer='" + cAnswer + "' )";
                }
            }
            return cSQL;
        }

        internal static String CklstLineSQL(String filterDesc, bool isAddrType, bool isPRType, bool isCKType, PublicVars loPubVar, String routeCode)
        {
            // Same as the full overload with isPatSafety false, so comment criteria use
            // code_response instead of the multiresp table.
            return CklstLineSQL(filterDesc, isAddrType, isPRType, isCKType, loPubVar, routeCode, false);
        }
        //For Doing Checklist Item criteria
        internal static String CklstLineSQL(String filterDesc, bool isAddrType, bool isPRType, bool isCKType, PublicVars loPubVar, String routeCode, bool isPatSafety)
        {
            // Builds a subquery condition on checklist responses. It reads the checklist link and
            // item position from the text before the criteria, then each ";"-separated criterion:
            // "&" for a response date, "~" for a yes/no answer, or CMT:, NOTE:, CODE:, SUBTYPE: or
            // "^" for comment, note, code, subtype or number tests. The result chooses driving
            // rows that have a matching response line, restricted to the user's facilities.
            String retVar = "";
            String cChkListCD = "";
            String item_order = "0";
            String item_col_order = "0";
            String cResponse = "";
            string cDash = ";";
            char[] delimiter = cDash.ToCharArray();
            String[] ChecklistCriteria = null;
            String cNewCrit = "";
            int indHashCh;
            int indCrit;
            String cCMT_Oper = ""; // operator
            String cCMT_Acronym = "";
            String cCMT_Resp = "";
            String cCODE_Oper = ""; // operator
            String cCODE_Acronym = "";
            String cCODE_Resp = "";
            String cNOTE_Oper = ""; // operator
            String cNOTE_Acronym = "";
            String cNOTE_Text = "";
            String cNUMB_Oper = ""; // operator
            String cNUMB_Acronym = "";
            String cNUMB_Resp1 = "";
            String cNUMB_Resp2 = "";
            String cBOOL_Acronym = "";
            String cBOOL_Resp = "";
            String cDATE_Filter = "";
            String cSUBTYPE_Oper = ""; // operator
            String cSUBTYPE_Acronym = "";
            String cSUBTYPE_Resp = "";
            bool secCritDate = false;
            bool secCritNumb = false;
            bool secCritCmt = false;
            bool secCritBool = false;
            bool secCritNote = false;
            bool secCritCode = false;
            bool bwBoolean = false;
            bool secCritSubtype = false;
            // PR and CK descriptions look like "<prefix>#<chklist>,<order>,<col>#..."; the order
            // and column numbers are read only when the part before the second "#" holds a comma,
            // and otherwise item_order is reset to "0".
            if (isPRType || isCKType)
            {
                if (filterDesc.IndexOf("#") > -1)
                {
                    indHashCh = filterDesc.IndexOf("#");
                    // Remove the CKLT_LINE
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf(",");
                    if (indHashCh > -1)
                    {
                        cChkListCD = filterDesc.Substring(0, indHashCh);
                        filterDesc = filterDesc.Substring(indHashCh + 1);
                        indHashCh = filterDesc.IndexOf("#");
                        if (indHashCh > -1)
                        {
                            item_order = filterDesc.Substring(0, indHashCh).Trim();
                            indCrit = item_order.IndexOf(",");
                            if (indCrit > -1)
                            {
                                item_col_order = item_order.Substring(indCrit + 1).Trim();
                                item_order = item_order.Substring(0, indCrit).Trim();
                            }
                            else
                            {
                                item_order = "0";
                            }
                        }
                    }
                }
            }
            else
            {

                // Other descriptions give only the item order between the comma and the second
                // "#"; the column order stays "0".
                if (filterDesc.IndexOf("#") > -1)
                {
                    indHashCh = filterDesc.IndexOf("#");
                    // Remove the CKLT_LINE
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf(",");
                    if (indHashCh > -1)
                    {
                        cChkListCD = filterDesc.Substring(0, indHashCh);
                        // Remove the CheckList Line Acronom
                        filterDesc = filterDesc.Substring(indHashCh + 1);
                        indHashCh = filterDesc.IndexOf("#");
                        if (indHashCh > -1)
                        {
                            item_order = filterDesc.Substring(0, indHashCh).Trim();

                        }
                    }
                }
            }
            // The filter description could be: ELELSE~=Y;NOTE:NESP='A'
            // This means that Item ELELSE and the Note Condition
            ChecklistCriteria = filterDesc.Split(delimiter);
            // Each criterion sets its own flag, so when the same kind appears twice, the last one
            // wins, and an IGNORE criterion clears its flag.
            for (int i = 0; i < ChecklistCriteria.Length; i++)
            {
                // This should assign: ELELSE~=Y and the second time: NOTE:NESP='A
                cNewCrit = ChecklistCriteria[i].ToString();
                // "&" marks a date criteria on the response date
                if (cNewCrit.IndexOf("&") > -1)
                {
                    // "&" criteria become a MakeDateFilter test on date_response, with the
                    // operator and values split out by ParseDateFilter.
                    if (cNewCrit.ToUpper().IndexOf("IGNORE") > -1)
                    {
                        secCritDate = false;
                    }
                    else
                    {
                        indHashCh = cNewCrit.IndexOf("&");
                        cResponse = cNewCrit.Substring(indHashCh + 1).Trim();
                        // assigns " = 01/01/2004"
                        String dateOperator;
                        String dateValue1;
                        String dateValue2;
                        ParseDateFilter(cResponse, out (dateOperator), out (dateValue1), out (dateValue2));
                        cDATE_Filter = " " + MakeDateFilter("date_response", dateOperator, dateValue1, dateValue2);
                        secCritDate = true;
                    }
                }
                else if (cNewCrit.IndexOf("~") > -1)
                {
                    if (cNewCrit.ToUpper().IndexOf("IGNORE") > -1)
                    {
                        secCritBool = false;
                    }
                    else
                    {
                        indHashCh = cNewCrit.IndexOf("~");
                        //The "~" signifies a boolean field
                        cBOOL_Acronym = cNewCrit.Substring(0, indHashCh - 1);
                        // Everything before the marker except its last character is kept as a
                        // prefix and placed directly in front of the generated condition in the
                        // WHERE text; the same rule applies to the CMT, NOTE, CODE, SUBTYPE and
                        // "^" criteria below.
                        cBOOL_Resp = cNewCrit.Substring(indHashCh + 1); //Y or N
                        secCritBool = true;
                    }
                }
                else
                {
                    if (cNewCrit.IndexOf("CMT:") > -1)
                    {
                        if (cNewCrit.ToUpper().IndexOf("IGNORE") > -1)
                        {
                            secCritCmt = false;
                        }
                        else
                        {
                            indHashCh = cNewCrit.IndexOf("CMT:");
                            // After "CMT:" the first word is the operator and the rest is the
                            // response list; a criterion with no space there makes Substring
                            // throw.
                            cCMT_Acronym = cNewCrit.Substring(0, indHashCh - 1);
                            cNewCrit = cNewCrit.Substring(indHashCh + 4).Trim();

                            indHashCh = cNewCrit.IndexOf(" ");
                            cCMT_Oper = cNewCrit.Substring(0, indHashCh).Trim();
                            cCMT_Resp = cNewCrit.Substring(indHashCh + 1).Trim();
                            secCritCmt = true;
                        }
                    }
                    else if (cNewCrit.IndexOf("NOTE:") > -1)
                    {
                        if (cNewCrit.ToUpper().IndexOf("IGNORE") > -1)
                        {
                            secCritNote = false;
                        }
                        else
                        {
                            indHashCh = cNewCrit.IndexOf("NOTE:");
                            cNOTE_Acronym = cNewCrit.Substring(0, indHashCh - 1);
                            cNewCrit = cNewCrit.Substring(indHashCh + 5).Trim();

                            indHashCh = cNewCrit.IndexOf(" ");
                            //NOT LIKE has two words, so skip to the second space
                            if (cNewCrit.ToUpper().IndexOf("NOT LIKE") > -1)
                            {
                                // For "NOT LIKE" the operator runs to the second space, so
                                // "NOTE:NOT LIKE abc" gives operator "NOT LIKE" and text "abc".
                                indHashCh = cNewCrit.IndexOf(" ", cNewCrit.IndexOf(" ") + 1);
                            }
                            cNOTE_Oper = cNewCrit.Substring(0, indHashCh).Trim();
                            cNOTE_Text = cNewCrit.Substring(indHashCh + 1).Trim();
                            secCritNote = true;
                        }
                    }

                    else if (cNewCrit.IndexOf("CODE:") > -1)
                    {
                        if (cNewCrit.ToUpper().IndexOf("IGNORE") > -1)
                        {
                            secCritCode = false;
                        }
                        else
                        {
                            indHashCh = cNewCrit.IndexOf("CODE:");
                            cCODE_Acronym = cNewCrit.Substring(0, indHashCh - 1);
                            cNewCrit = cNewCrit.Substring(indHashCh + 5).Trim();

                            indHashCh = cNewCrit.IndexOf(" ");
                            cCODE_Oper = cNewCrit.Substring(0, indHashCh).Trim();
                            cCODE_Resp = cNewCrit.Substring(indHashCh + 1).Trim();
                            secCritCode = true;
                        }
                    }
                    else if (cNewCrit.IndexOf("SUBTYPE:") > -1)
                    {
                        if (cNewCrit.ToUpper().IndexOf("IGNORE") > -1)
                        {
                            secCritSubtype = false;
                        }
                        else
                        {
                            indHashCh = cNewCrit.IndexOf("SUBTYPE:");
                            cSUBTYPE_Acronym = cNewCrit.Substring(0, indHashCh - 1);
                            cNewCrit = cNewCrit.Substring(indHashCh + 8).Trim();

                            indHashCh = cNewCrit.IndexOf(" ");
                            cSUBTYPE_Oper = cNewCrit.Substring(0, indHashCh).Trim();
                            cSUBTYPE_Resp = cNewCrit.Substring(indHashCh + 1).Trim();
                            secCritSubtype = true;
                        }
                    }
                    else if (cNewCrit.ToUpper().IndexOf("^") > -1)
                    {
                        if (cNewCrit.IndexOf("IGNORE") > -1)
                        {
                            secCritNumb = false;
                        }
                        else
                        {
                            // Example "X ^bw 5 and 9": the operator is "bw", the first value " 5 "
                            // keeps its spaces, and the second is "9", read from four characters
                            // after "and".
                            if (cNewCrit.IndexOf("bw") > -1)
                            {
                                indHashCh = cNewCrit.IndexOf("^");
                                cNUMB_Acronym = cNewCrit.Substring(0, indHashCh - 1);
                                //remove column acronym from string
                                cNewCrit = cNewCrit.Substring(indHashCh + 1).Trim();

                                indHashCh = cNewCrit.IndexOf(" ");
                                cNUMB_Oper = cNewCrit.Substring(0, indHashCh);
                                cNewCrit = cNewCrit.Substring(indHashCh);

                                //trim cNewCrit to find first value
                                indHashCh = cNewCrit.IndexOf("and");
                                cNUMB_Resp1 = cNewCrit.Substring(0, indHashCh); //a bw number
                                cNUMB_Resp2 = cNewCrit.Substring(indHashCh + 4); //other half
                                bwBoolean = true;
                            }
                            else
                            {
                                indHashCh = cNewCrit.IndexOf("^");
                                cNUMB_Acronym = cNewCrit.Substring(0, indHashCh - 1);
                                //remove column acronym from string
                                cNewCrit = cNewCrit.Substring(indHashCh + 1).Trim();
                                indHashCh = cNewCrit.IndexOf(" ");
                                // Outside "bw" the operator is the first word after "^" and the
                                // value is the rest, so "^> 3" gives operator ">" and value "3".
                                cNUMB_Oper = cNewCrit.Substring(0, indHashCh);
                                //trims the operator out of cNewCrit
                                cNUMB_Resp1 = cNewCrit.Substring(indHashCh + 1).Trim();
                                bwBoolean = false;
                            }
                            secCritNumb = true;
                        }
                    } //Else
                } //Check if Number
            } //For each critera
            // The user's facility list becomes part of the dr_chk join condition, so only
            // checklists from permitted facilities are searched.
            string facilityExpression = GenFunc.GetFacilityRights(loPubVar.oCmd2, ("^l_syslogin~" + loPubVar.l_syslogin), loPubVar.fac_cd, loPubVar);
            if (facilityExpression.Trim() != "")
                facilityExpression = " and dr_chk.fac_cd in (" + facilityExpression + ") ";
            // Address-type lines also join address1 on drname.dr_id, which refers to the outer
            // query's drname.
            if (isAddrType)
            {
                if (loPubVar.cMaster.ToUpper() == "DRNAME")
                    retVar = "drname.dr_id in (select dr_chk.dr_id from chklist ";
                else
                    retVar = "DR_CHK.link in (select dr_chk.link from chklist ";
                retVar = retVar
                + "join dr_chk on chklist.link = dr_chk.l_chklist " + facilityExpression;
                retVar += " join dr_chk_items on dr_chk.link = dr_chk_items.l_dr_chk ";
                retVar += " join chklist_items on dr_chk_items.l_chklist_items = chklist_items.link and dr_chk.link = dr_chk_items.l_dr_Chk ";
                retVar += " join address1 on drname.dr_id = address1.dr_id ";
            }
            else
            {

                // The subquery's outer side depends on the driving table: doctor id for DRNAME,
                // event id for patient-safety lines on PATIENT or ADMIT, patient or admit links,
                // and otherwise the DR_CHK link with the route alias.
                if (loPubVar.cMaster.ToUpper() == "DRNAME")
                    retVar = "drname.dr_id in (select dr_chk.dr_id from chklist ";
                else if (isPatSafety && loPubVar.cMaster.ToUpper() == "PATIENT")
                {
                    if (routeCode.Trim() == "")
                        retVar = "dr_chk.eventID in (select dr_chk.eventID from chklist ";
                    else if (routeCode.Trim() == "SA")
                        retVar = "CAST(admitSA.link AS varchar(8)) +':'+ CAST(dr_chkSA.eventID AS varchar(8)) in (select CAST(dr_chk.l_admit AS varchar(8)) +':'+ CAST(dr_chk.eventID AS varchar(8)) from chklist  ";
                }
                //for drsurvey reviews, that store the checklist as patient, add all drnames associated with that patient to the resulting
                //rs_resp records
                else if (loPubVar.cMaster.ToUpper() == "PATIENT")
                {
                    // Route "H" opens two nested subqueries through admit; the extra ")" near the
                    // end closes the outer one.
                    if (routeCode.Trim() == "")
                        retVar = "patient.link in (select dr_chk.l_patient from chklist ";
                    else if (routeCode.Trim() == "H")
                        retVar = "patient.link in (select l_patient from admit where l_admit in (select dr_chk.l_admit from chklist  ";
                }
                else if (isPatSafety && loPubVar.cMaster.ToUpper() == "ADMIT")
                    retVar = "dr_chk.eventID in (select dr_chk.eventID from chklist ";
                else if (loPubVar.cMaster.ToUpper() == "ADMIT")
                    retVar = "admit.link in (select dr_chk.l_admit from chklist ";
                else
                    retVar = "DR_CHK" + routeCode.Trim() + ".link in (select dr_chk.link from chklist ";
                retVar = retVar
             + " join dr_chk on chklist.link = dr_chk.l_chklist " + facilityExpression;
                retVar += " join dr_chk_items on dr_chk.link = dr_chk_items.l_dr_chk ";
                retVar += " join chklist_items on dr_chk_items.l_chklist_items = chklist_items.link and dr_chk.link = dr_chk_items.l_dr_Chk ";
            }
            String lcWhere = "";
            // The checklist link and item position form the first condition; any later criterion
            // is appended after it using its prefix text.
            if (cChkListCD.Length > 0)
            {
                lcWhere += " (chklist.link = '" + cChkListCD.Trim() + "' AND chklist_items.item_order =" + item_order + " AND chklist_items.item_col_order = " + item_col_order + ")";
            }
            if (secCritDate)
            {
                lcWhere += " AND (" + cDATE_Filter + ") ";
            }
            if (secCritBool)
            {
                // "Y" in any case becomes 1 and any other answer 0.
                if (cBOOL_Resp.Trim().ToUpper().Equals("Y".ToUpper()))
                {
                    cBOOL_Resp = "1";
                }
                else
                {
                    cBOOL_Resp = "0";
                }
                lcWhere += cBOOL_Acronym + " ( bool_response = " + cBOOL_Resp + " )";
            }
            if (secCritCmt)
            {

                // The operator tests run in order, so an operator containing "=" such as ">=" or
                // "<=" is handled as the list-membership case.
                if (cCMT_Oper.IndexOf("=") > -1)
                {
                    if (isPatSafety)
                    {
                        // Patient-safety responses are link numbers in multiresp; stray commas at
                        // either end are removed so the IN list stays valid, and the count must be
                        // above 0.
                        if (cCMT_Resp.StartsWith(","))
                            cCMT_Resp = cCMT_Resp.Substring(1);
                        if (cCMT_Resp.EndsWith(","))
                            cCMT_Resp = cCMT_Resp.Substring(0, cCMT_Resp.Length - 1);
                        lcWhere += cCMT_Acronym + " (select count(*) from multiresp where l_dr_chk_items = dr_chk_items.link and l_resptable in ("
                            + cCMT_Resp + ") ) > 0";


                    }
                    else
                    {
                        /// since min size is 1 character, but empty string passed in here, could get syntax error...this is the condition we take care of
                        if (cCMT_Resp.EndsWith(","))
                            cCMT_Resp = cCMT_Resp.Substring(0, cCMT_Resp.LastIndexOf(","));
                        // Other checklists match code_response against quoted values: "A,B," is
                        // trimmed to "A,B" and becomes ('A','B').
                        lcWhere += cCMT_Acronym + " ( code_response in ('"
                            + cCMT_Resp.Replace(",", "','") + "') )";

                    }
                }
                else if (cCMT_Oper.IndexOf("#") > -1)
                {
                    if (isPatSafety)
                    {
                        if (cCMT_Resp.StartsWith(","))
                            cCMT_Resp = cCMT_Resp.Substring(1);
                        if (cCMT_Resp.EndsWith(","))
                            cCMT_Resp = cCMT_Resp.Substring(0, cCMT_Resp.Length - 1);
                        lcWhere += cCMT_Acronym + " (select count(*) from multiresp where l_dr_chk_items = dr_chk_items.link and l_resptable in ("
                            + cCMT_Resp + ") ) = 0";
                    }
                    else
                    {
                        if (cCMT_Resp.EndsWith(","))
                            cCMT_Resp = cCMT_Resp.Substring(0, cCMT_Resp.LastIndexOf(","));
                        lcWhere += cCMT_Acronym + " ( code_response not in ('"
                            + cCMT_Resp.Replace(",", "','") + "') )";
                    }

                }
                else if (cCMT_Oper.ToUpper().IndexOf("NOT_LIKE") > -1)
                {
                    // NOT_LIKE becomes a "not like '%text%'" test on code_response.
                    if (cCMT_Resp.EndsWith(","))
                        cCMT_Resp = cCMT_Resp.Substring(0, cCMT_Resp.LastIndexOf(","));
                    lcWhere += cCMT_Acronym + " ( code_response not like '%"
                        + cCMT_Resp + "%' )";
                }
                else if (cCMT_Oper.IndexOf(">") > -1 || cCMT_Oper.IndexOf("<") > -1)
                {
                    if (cCMT_Resp.EndsWith(","))
                        cCMT_Resp = cCMT_Resp.Substring(0, cCMT_Resp.LastIndexOf(","));
                    lcWhere += cCMT_Acronym + " ( code_response " + cCMT_Oper + " '"
                        + cCMT_Resp + "' )";
                }
                else
                {
                    // Any other operator, such as LIKE, is applied with "%" on both sides of the
                    // text.
                    if (cCMT_Resp.EndsWith(","))
                        cCMT_Resp = cCMT_Resp.Substring(0, cCMT_Resp.LastIndexOf(","));
                    lcWhere += cCMT_Acronym + " ( code_response " + cCMT_Oper + " '%"
                        + cCMT_Resp + "%' )";
                }
            }
            if (secCritNote)
            {
                // Note and code criteria use their operator and text as given, quoted but without
                // doubling quotes.
                lcWhere += cNOTE_Acronym + " ( note_response " + cNOTE_Oper + " '"
                    + cNOTE_Text + "' )";
            }
            if (secCritCode)
            {
                lcWhere += cCODE_Acronym + " ( code_response " + cCODE_Oper + " '"
                    + cCODE_Resp + "' )";
            }
            if (secCritNumb)
            {
                if (bwBoolean)
                {
                    lcWhere += cNUMB_Acronym + " (number_response between " + cNUMB_Resp1 + " and " + cNUMB_Resp2 + " ) ";
                }
                else
                {
                    // "#" means not equal for numbers too.
                    if (cNUMB_Oper.ToUpper().Equals("#".ToUpper()))
                    {
                        lcWhere += cNUMB_Acronym + " (number_response <> " + cNUMB_Resp1 + " ) ";
                    }
                    else
                    {
                        lcWhere += cNUMB_Acronym + " (number_response " + cNUMB_Oper + " " + cNUMB_Resp1 + " ) ";
                    }
                }
            }
            if (secCritSubtype)
            {
                //make sure that criteria got included
                cSUBTYPE_Resp = "'" + cSUBTYPE_Resp + "'";
                // Example: "A,B," becomes "'A,B,'", then "'A','B',''", and removing ",''" leaves
                // "'A','B'".
                cSUBTYPE_Resp = cSUBTYPE_Resp.Replace(",", "','");
                cSUBTYPE_Resp = cSUBTYPE_Resp.Replace(",''", ""); // the list can end with a comma, which leaves an empty value to remove
                if (cSUBTYPE_Oper == "#")
                {
                    lcWhere += cSUBTYPE_Acronym + " ( sub_type not in (" + cSUBTYPE_Resp + ") )";
                }
                else
                {
                    lcWhere += cSUBTYPE_Acronym + " ( sub_type in (" + cSUBTYPE_Resp + ") )";
                }
            }
            // Without any condition the subquery is closed with "where link = -1", which selects
            // only rows whose link is -1.
            if (lcWhere.Length > 0)
            {
                retVar += " where " + lcWhere + ")";
            }
            else
            {
                retVar += " where link = -1)";
            }
           
            if (loPubVar.cMaster.ToUpper() == "PATIENT")
            { // link tables with the same name
                if (routeCode.Trim() == "H")
                retVar += ")";
            }

            return retVar;
        }

        /// <summary>
        /// Builds a due-date test for a checklist line. With
        /// "&lt;prefix&gt;#&lt;chklist&gt;,&lt;order[,col]&gt;#...&amp;&lt;date filter&gt;;" it
        /// requires dbo.checkduedate for that line to be non-null and within the date range.
        /// Without the comma it matches the dbo.checkduedateall text for the whole checklist with
        /// LIKE.
        /// </summary>
        internal static String CkDueDateSQL(String filterDesc, bool isAddrType)
        {
            int indHashCh;
            String retVar = "";
            String columnName = "CKDUEDATE";
            indHashCh = filterDesc.IndexOf("#");
            if (indHashCh > -1)
            {
                String dbName = filterDesc.Substring(0, indHashCh - 1);
                filterDesc = filterDesc.Substring(indHashCh + 1);
                indHashCh = filterDesc.IndexOf(",");

                String cChkListCD;
                String from = "DR_CHK";
                // The part between "#" and "," is the checklist code; the part after it up to the
                // next "#" is "order" or "order,col".
                if (indHashCh > -1)
                {
                    //Form Name was given '<Form name> # <CKDueDate # <list form> , < Code seq > # >...
                    cChkListCD = filterDesc.Substring(0, indHashCh);
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf("#");
                    if (indHashCh > -1)
                    {
                        columnName = filterDesc.Substring(0, indHashCh);
                        dbName = filterDesc.Substring(0, indHashCh - 1);
                        // A missing column number defaults to 0: "3" becomes "3,0", passed as the
                        // function's two position arguments.
                        if (columnName.IndexOf(",") < 0)
                            columnName = columnName + ",0";
                        retVar = "chklist.cd = '" + cChkListCD.Trim()
                            + "' and item_order = " + columnName.Substring(0, columnName.IndexOf(",")) + " ";
                        retVar = retVar + " and item_col_order = " + columnName.Substring(columnName.IndexOf(",") + 1) + " ";

                        //Get the two filter items (value and filter)
                        indHashCh = filterDesc.IndexOf("&");
                        // The date filter sits between "&" and ";", minus the character just
                        // before ";". Without "&" or ";" the result holds only the checklist and
                        // item-order conditions.
                        if (indHashCh > -1)
                        {
                            filterDesc = filterDesc.Substring(indHashCh + 1);
                            indHashCh = filterDesc.IndexOf(";");
                            if (indHashCh > -1)
                            {
                                filterDesc = filterDesc.Substring(0, indHashCh - 1).Trim();
                                //now it's Const date val & oper = >= <= > <
                                String cDateOperator;
                                String cDateValue1;
                                String cDateValue2;
                                ParseDateFilter(filterDesc, out (cDateOperator), out (cDateValue1), out (cDateValue2));
                                String actionType = "";
                                // The address and non-address forms build the same function call
                                // on DR_CHK.link.
                                if (isAddrType)
                                {
                                    actionType = "dbo.checkduedate(";
                                    actionType += from + ".link";
                                    actionType += ",'" + cChkListCD.Trim() + "',";
                                    actionType += columnName;
                                    actionType += ")";
                                }
                                else
                                {
                                    actionType = "dbo.checkduedate(";
                                    actionType += from + ".link";
                                    actionType += ",'" + cChkListCD.Trim() + "',";
                                    actionType += columnName;
                                    actionType += ")";
                                }

                                //make sure that the line has a due date before trying to see if something is/is not within the due date range
                                retVar = retVar + " and dbo.checkduedate(";
                                retVar += from + ".link";
                                retVar += ",'" + cChkListCD.Trim() + "',";
                                retVar += columnName;
                                retVar += ") IS NOT NULL ";
                                // Example: operator ">=" and value "TODAY" give "... IS NOT NULL
                                // AND (dbo.checkduedate(DR_CHK.link,'CL1',3,0) >= <start of today>
                                // )".
                                retVar = retVar + " AND " + MakeDateFilter(actionType,
                                                                           cDateOperator,
                                                                          cDateValue1,
                                                                          cDateValue2);
                            }
                        }
                    }
                }
                else
                {
                    indHashCh = filterDesc.IndexOf("#");
                    cChkListCD = filterDesc.Substring(0, indHashCh);
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    // The whole-checklist form takes the text after "=" up to ";", minus the
                    // character before ";", and searches for it inside the checkduedateall result
                    // with LIKE.
                    indHashCh = filterDesc.IndexOf("=");
                    if (indHashCh > -1)
                    {
                        String cDateOperator2;
                        String cDateValue12;
                        String cDateValue22;
                        dbName = filterDesc.Substring(indHashCh + 1);
                        indHashCh = dbName.IndexOf(";");
                        if (indHashCh > -1)
                        {
                            dbName = dbName.Substring(0, indHashCh - 1).Trim();

                            ParseDateFilter(dbName, out (cDateOperator2), out (cDateValue12), out (cDateValue22));
                            String actionType = "";
                            if (isAddrType)
                            {
                                actionType = "dbo.checkduedateall(";
                                actionType += from + ".link";
                                actionType += ",'" + cChkListCD.Trim() + "')";
                            }
                            else
                            {
                                actionType = "dbo.checkduedateall(";
                                actionType += from + ".link";
                                actionType += ",'" + cChkListCD.Trim() + "')";
                            }
                            retVar = retVar + "(";
                            retVar += actionType;
                            retVar += ") like '%";
                            retVar += dbName;
                            retVar += "%'";
                        }
                    }
                }
            }
            return retVar;
        } //CkDueDateSQL


        /// <summary>
        /// Builds an on-time test for one checklist line or for whatever line the outer query is
        /// on: any "Y" in the answer compares the function result with 1, otherwise with 0.
        /// </summary>
        internal static String CkOnTimeSQL(String filterDesc, bool isAddrType)
        {
            int indHashCh;
            String retVar = "";
            indHashCh = filterDesc.IndexOf("#");
            if (indHashCh > -1)
            {
                String aName = filterDesc.Substring(0, indHashCh - 1);
                filterDesc = filterDesc.Substring(indHashCh + 1);
                indHashCh = filterDesc.IndexOf(",");
                if (indHashCh > -1)
                {
                    // The code is the text before the comma minus one character: "CKONTIME#CL1
                    // ,3,2#=Y" gives code "CL1", position "3,2" and answer "Y", producing
                    // "chklist.cd = 'CL1' and  (dbo.checkontime(DR_CHK.link,3,2,'CL1') = 1) ".
                    String cChkListCD = filterDesc.Substring(0, indHashCh - 1);
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf("#");
                    if (indHashCh > -1)
                    {
                        // A position without a column number gets ",0" so the function always
                        // receives line and column.
                        String cOptionItem = filterDesc.Substring(0, indHashCh);
                        if (cOptionItem.IndexOf(",") < 0)
                            cOptionItem = cOptionItem + ",0";
                        indHashCh = filterDesc.IndexOf("=");
                        if (indHashCh > -1)
                        {
                            filterDesc = filterDesc.Substring(indHashCh + 1);
                            String cOpt;
                            String cResp;
                            if (indHashCh > -1)
                            {
                                cResp = filterDesc.Trim();
                                if (cResp.IndexOf("Y") > -1)
                                {
                                    cOpt = "1";
                                }
                                else
                                {
                                    cOpt = "0";
                                }
                                if (isAddrType)
                                {
                                    retVar = "chklist.cd = '" + (cChkListCD.Trim() + "' and  (" + "dbo.CheckAddrOnTime(DR_CHK.link," + cOptionItem + ",'" + cChkListCD.Trim() + "') = " + cOpt + ") ");
                                }
                                else
                                {
                                    retVar = "chklist.cd = '" + (cChkListCD.Trim() + "' and  (" + "dbo.checkontime(DR_CHK.link," + cOptionItem + ",'" + cChkListCD.Trim() + "') = " + cOpt + ") ");
                                }
                            }
                        }
                    }
                }
                else
                {
                    //Verify only the options clause
                    indHashCh = filterDesc.IndexOf("#");
                    // Without a comma there is no line number; the code runs up to the character
                    // before "#", and the condition is evaluated for each row's own chklist_items
                    // position.
                    String cChkListCD = filterDesc.Substring(0, indHashCh - 1);
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf("=");
                    if (indHashCh > -1)
                    {
                        String cOptionItem = filterDesc.Substring(0, indHashCh - 1);
                        filterDesc = filterDesc.Substring(indHashCh + 1);
                        String cOpt;
                        String cResp;
                        if (indHashCh > -1)
                        {
                            cResp = filterDesc.Trim();
                            if (cResp.IndexOf("Y") > -1)
                            {
                                cOpt = "1";
                            }
                            else
                            {
                                cOpt = "0";
                            }
                            if (isAddrType)
                            {
                                // The address form names columns through the alias
                                // DR_ADDR_CHKLISTDR_CHKchklist_items, so the outer query must join
                                // chklist_items under that alias.
                                retVar = "chklist.cd = '" + (cChkListCD.Trim() + "' and (" + "dbo.CheckAddrOnTime(DR_CHK.link, DR_ADDR_CHKLISTDR_CHKchklist_items.item_order,DR_ADDR_CHKLISTDR_CHKchklist_items.item_col_order,'" + cChkListCD.Trim() + "') = " + cOpt + ") ");
                            }
                            else
                            {
                                retVar = "chklist.cd = '" + (cChkListCD.Trim() + "' and (" + "dbo.checkontime(DR_CHK.link, chklist_items.item_order, chklist_items.item_col_order,'" + cChkListCD.Trim() + "') = " + cOpt + ") ");
                            }
                        }
                    }
                }
            }
            return retVar;
        } //CkOnTimeSQL


        /// <summary>
        /// Builds a late-item test: any "Y" in the answer compares the on-time functions with 0,
        /// otherwise with 1. With a line position it tests that line; without one it ORs
        /// dbo.CheckLateItemAll over every DR_CHK record of the checklist read from the database.
        /// </summary>
        internal static String CkLateItemSQL(String filterDesc, bool isAddrType, PublicVars loPubVar)
        {
            int indHashCh;
            //Form Name was given '<Form name> # <CKDueDate # <list form> , < Code seq > # >...
            String retVar = "";
            indHashCh = filterDesc.IndexOf("#");
            if (indHashCh > -1)
            {
                String aName = filterDesc.Substring(0, indHashCh - 1);
                filterDesc = filterDesc.Substring(indHashCh + 1);
                indHashCh = filterDesc.IndexOf(",");
                if (indHashCh > -1)
                {
                    String cChkListCD = filterDesc.Substring(0, indHashCh - 1);
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf("#");
                    if (indHashCh > -1)
                    {
                        String cOptionItem = filterDesc.Substring(0, indHashCh);
                        indHashCh = filterDesc.IndexOf("=");
                        if (cOptionItem.IndexOf(",") < 0)
                            cOptionItem = cOptionItem + ",0";
                        if (indHashCh > -1)
                        {
                            //Get the two filter items (value and filter)
                            String cResp;
                            String cOpt;
                            cResp = filterDesc.Trim();
                            // cResp is all remaining text, including the position part, so a "Y"
                            // anywhere in it counts as yes.
                            if (cResp.IndexOf("Y") > -1)
                            {
                                cOpt = "0";
                            }
                            else
                            {
                                cOpt = "1";
                            }
                            //' The optionItem consists of  two comma delimited arguments, the number or the line
                            //' and the number of the item on that line
                            if (isAddrType)
                            {
                                retVar = (" (dbo.checkaddrontime(DR_CHK.link," + cOptionItem + ",'" + cChkListCD.Trim() + "') = " + cOpt + ") ");
                            }
                            else
                            {
                                retVar = (" (dbo.checkontime(DR_CHK.link," + cOptionItem + ",'" + cChkListCD.Trim() + "') = " + cOpt + ") ");
                            }
                            // The text closes one parenthesis before the checklist test and opens
                            // another after it, so it only forms valid SQL inside an enclosing
                            // pair of parentheses.
                            retVar = retVar + ") AND (chklist.cd = '" + cChkListCD.Trim() + "' ";
                        }
                    } //indHashch,
                }
                else
                {
                    //Verfify Only the Options Clause
                    indHashCh = filterDesc.IndexOf("#");
                    String cChkListCD = filterDesc.Substring(0, indHashCh - 1);
                    // Looks up every DR_CHK link of the checklist now, so the condition is fixed
                    // to the records that exist when the filter runs.
                    String getLinks = "select distinct dr_chk.link from dr_chk join chklist on dr_chk.l_chklist = chklist.link where chklist.cd = '" + cChkListCD + "'";
                    ADODB.Recordset oRS = new ADODB.RecordsetClass();
                    oRS.CacheSize = 100;
                    oRS.Open(getLinks, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    // With no such records the condition is empty, and Execute2 then sees only the
                    // row's p1 and p2 text.
                    if (oRS.EOF || oRS.BOF)
                    {
                        oRS.Close();
                        oRS = null;
                        return ""; // there are no checklists of this type to return to the reports
                    }
                    oRS.MoveFirst();
                    String newRetVar = "";
                    int count = 0;
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf("=");
                    if (indHashCh > -1)
                    {
                        String cOptionItem = filterDesc.Substring(0, indHashCh - 1);
                        filterDesc = filterDesc.Substring(indHashCh + 1);

                        String cResp;
                        String cOpt;
                        if (indHashCh > -1)
                        {
                            cResp = filterDesc.Trim();
                            if (cResp.IndexOf("Y") > -1)
                            {
                                cOpt = "0";
                            }
                            else
                            {
                                cOpt = "1";
                            }
                            if (isAddrType)
                            {
                                while (!oRS.EOF)
                                {
                                    if (count == 0)
                                    {
                                        // Example with links 10 and 11: "
                                        // (dbo.CheckLateItemAll(10, 'CL1',getdate()) = 0)  OR
                                        // (dbo.CheckLateItemAll(11, 'CL1',getdate()) = 0) ",
                                        // followed by the chklist.cd tail.
                                        newRetVar = " (dbo.CheckLateItemAll("
                                            + int.Parse(oRS.Fields["link"].Value.ToString())
                                            + ", '" + cChkListCD.Trim() + "'"
                                            + ",getdate()) = " + cOpt + ") ";
                                    }
                                    else
                                    {
                                        newRetVar = newRetVar + " OR"
                                            + " (dbo.CheckLateItemAll("
                                            + int.Parse(oRS.Fields["link"].Value.ToString())
                                            + ", '" + cChkListCD.Trim() + "'"
                                            + ",getdate()) = " + cOpt + ") ";
                                    }
                                    count++;
                                    oRS.MoveNext();
                                }
                            }
                            else
                            {
                                while (!oRS.EOF)
                                {
                                    if (count == 0)
                                    {
                                        newRetVar = " (dbo.CheckLateItemAll("
                                            + int.Parse(oRS.Fields["link"].Value.ToString())
                                            + ", '" + cChkListCD.Trim() + "'"
                                            + ",getdate()) = " + cOpt + ") ";
                                    }
                                    else
                                    {
                                        newRetVar = newRetVar + " OR"
                                            + " (dbo.CheckLateItemAll("
                                            + int.Parse(oRS.Fields["link"].Value.ToString())
                                            + ", '" + cChkListCD.Trim() + "'"
                                            + ",getdate()) = " + cOpt + ") ";
                                    }
                                    count++;
                                    oRS.MoveNext();
                                }
                            }
                            newRetVar = newRetVar + ") AND (chklist.cd = '" + cChkListCD.Trim() + "' ";
                            retVar = newRetVar;
                        }
                    }
                }
            }
            return retVar;
        } //CkLateItemSQL


        /// <summary>
        /// Builds a days-late comparison. The text after the position is appended as-is after the
        /// function call, so it must be an operator and number such as "&gt; 30". Without a line
        /// position it ORs one call per distinct item order of the checklist, read from the
        /// database.
        /// </summary>
        internal static String CkDaysLateSQL(String filterDesc, bool isAddrType, PublicVars loPubVar)
        {
            int indHashCh;
            //Form Name was given '<Form name> # <CKDueDate # <list form> , < Code seq > # >...
            String retVar = "";
            indHashCh = filterDesc.IndexOf("#");
            if (indHashCh > -1)
            {
                String aName = filterDesc.Substring(0, indHashCh - 1);
                filterDesc = filterDesc.Substring(indHashCh + 1);
                indHashCh = filterDesc.IndexOf(",");
                if (indHashCh > -1)
                {
                    String cChkListCD = filterDesc.Substring(0, indHashCh - 1);
                    String cOptionItem;
                    String cLineItem;
                    String from = "DR_CHK";
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    indHashCh = filterDesc.IndexOf("#");
                    if (indHashCh > -1)
                    {
                        cOptionItem = filterDesc;
                        cLineItem = filterDesc.Substring(0, indHashCh);
                        // Example "CKDAYSLATE#CL1 ,3#> 30": the code is "CL1", the line "3"
                        // becomes "3,0", and the result is "
                        // (dbo.CheckDaysLate(DR_CHK.link,'CL1',3,0, getdate())> 30) ".
                        if (cLineItem.IndexOf(",") < 0)
                            cLineItem = cLineItem + ",0";
                        filterDesc = filterDesc.Substring(indHashCh + 1);
                        if (indHashCh > -1)
                        {
                            //Get the two filter items (value and filter)
                            String cResp = filterDesc.Trim();
                            //' The optionItem consists of  two comma delimited arguments, the number or the line
                            //' and the number of the item on that line
                            if (isAddrType)
                            {
                                retVar = " (dbo.CheckDaysLate(" + from + ".link,'" + cChkListCD.Trim() + "'," + cLineItem + ", getdate()) " + cResp + ") ";
                            }
                            else
                            {
                                retVar = " (dbo.CheckDaysLate(" + from + ".link,'" + cChkListCD.Trim() + "'," + cLineItem + ", getdate())" + cResp + ") ";
                            }
                        }
                    } //indHashch,
                }
                else
                {
                    //Verfify Only the Filter Clause
                    indHashCh = filterDesc.IndexOf("#");
                    String cChkListCD = filterDesc.Substring(0, indHashCh - 1);
                    filterDesc = filterDesc.Substring(indHashCh + 1);
                    // Item orders are read when the filter runs; unlike the late-item lookup, this
                    // query goes through GenFunc.resolveTableNames.
                    String getLinks = "select distinct chklist_items.item_order from chklist_items join chklist on chklist_items.l_chklist = chklist.link where chklist.cd = '" + cChkListCD + "'";
                    ADODB.Recordset oRS = new ADODB.RecordsetClass();
                    oRS.CacheSize = 100;
                    oRS.Open(GenFunc.resolveTableNames(getLinks, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    if (oRS.EOF || oRS.BOF)
                    {
                        oRS.Close();
                        oRS = null;
                        return ""; // there are no checklists of this type to return to the reports
                    }
                    oRS.MoveFirst();
                    String newRetVar = "";
                    int count = 0;
                    String cResp = filterDesc.Trim();
                    if (isAddrType)
                    {
                        while (!oRS.EOF)
                        {
                            if (count == 0)
                            {
                                // The address form uses the DR_ADDR_CHKLISTDR_CHK alias for the
                                // checklist record, which the outer query must provide.
                                newRetVar = " (dbo.CheckDaysLate(DR_ADDR_CHKLISTDR_CHK.link,'" + cChkListCD.Trim()
                                    + "'," + int.Parse(oRS.Fields["item_order"].Value.ToString())
                                    + ", getdate()) " + cResp + ") ";
                            }
                            else
                            {
                                newRetVar = newRetVar + " OR"
                                    + " (dbo.CheckDaysLate(DR_ADDR_CHKLISTDR_CHK.link,'" + cChkListCD.Trim()
                                    + "'," + int.Parse(oRS.Fields["item_order"].Value.ToString())
                                    + ", getdate()) " + cResp + ") ";
                            }
                            count++;
                            oRS.MoveNext();
                        }
                    }
                    else
                    {
                        while (!oRS.EOF)
                        {
                            if (count == 0)
                            {
                                newRetVar = " (dbo.CheckDaysLate(DR_CHK.link,'" + cChkListCD.Trim()
                                    + "'," + int.Parse(oRS.Fields["item_order"].Value.ToString())
                                    + ", getdate()) " + cResp + ") ";
                            }
                            else
                            {
                                newRetVar = newRetVar + " OR"
                                    + " (dbo.CheckDaysLate(DR_CHK.link,'" + cChkListCD.Trim()
                                    + "'," + int.Parse(oRS.Fields["item_order"].Value.ToString())
                                    + ", getdate()) " + cResp + ") ";
                            }
                            count++;
                            oRS.MoveNext();
                        }
                    }
                    retVar = newRetVar;
                }
            }
            return retVar;
        } //CkDaysLateSQL

        //Function to parse out date filter operators
        internal static void ParseDateFilter(String dateFilter, out String oDateOperator, out String oDateValue1, out String oDateValue2)
        {
            // Splits "<op> <value>" into parts for MakeDateFilter; the outputs stay empty when no
            // operator is found. Examples: "= TODAY" gives "=" and "TODAY", and "bw TODAY and
            // TODAY 7" gives "bw", "TODAY" and "TODAY 7".
            oDateOperator = oDateValue1 = oDateValue2 = "";
            int operatorPos; // position of operator within dateFilter
            //Test for ">= "
            if ((operatorPos = dateFilter.IndexOf(">= ")) > -1)
            {
                // Two-character operators are tested before "= ", "> " and "< ", because ">= "
                // contains "= ", and the earliest matching test in this order wins.
                oDateValue1 = dateFilter.Substring(operatorPos + 3);
                oDateOperator = ">=";
            } //(operatorPos = InStr(dateFilter, DATE_FILTER_GT_OPER_EQ)) > 0  ">="
            else if ((operatorPos = dateFilter.IndexOf("<= ")) > -1)
            {
                oDateValue1 = dateFilter.Substring(operatorPos + 3);
                oDateOperator = "<=";
            } //(operatorPos = InStr(dateFilter, DATE_FILTER_LT_OPER_EQ)) > 0
            else if ((operatorPos = dateFilter.IndexOf("= ")) > -1)
            {
                oDateValue1 = dateFilter.Substring(operatorPos + 2);
                oDateOperator = "=";
            } //(operatorPos = InStr(dateFilter, DATE_FILTER_EQUALS)) > 0
            else if ((operatorPos = dateFilter.IndexOf("> ")) > -1)
            {
                oDateValue1 = dateFilter.Substring(operatorPos + 2);
                oDateOperator = ">";
            } //(operatorPos = InStr(dateFilter, DATE_FILTER_GREATER_THAN)) > 0
            else if ((operatorPos = dateFilter.IndexOf("< ")) > -1)
            {
                oDateValue1 = dateFilter.Substring(operatorPos + 2);
                oDateOperator = "<";
            } //(operatorPos = InStr(dateFilter, DATE_FILTER_LESS_THAN)) > 0
            else if ((operatorPos = dateFilter.IndexOf("# ")) > -1)
            {
                oDateValue1 = dateFilter.Substring(operatorPos + 2);
                oDateOperator = "#";
            } //(operatorPos = InStr(dateFilter, DATE_FILTER_NOT_EQUAL)) > 0
            else
            {
                // "bw " is taken only when " and " also appears; the first value ends at " and "
                // and the second starts five characters later.
                if ((operatorPos = dateFilter.IndexOf("bw ")) > -1 && (dateFilter.IndexOf(" and ") > -1))
                {
                    int andRec;
                    oDateValue1 = (dateFilter.Substring(operatorPos + 3));
                    andRec = oDateValue1.IndexOf(" and ");
                    oDateValue2 = oDateValue1.Substring(andRec + 5); /* operator, Value before 'AND' */
                    oDateValue1 = (oDateValue1.Substring(0, andRec));
                    oDateOperator = "bw";
                } // (operatorPos = InStr(dateFilter, DATE_FILTER_BW)) > 0
            }
        }
    }
}
