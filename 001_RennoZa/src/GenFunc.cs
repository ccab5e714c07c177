/*
 * Builds the SQL and text pieces of a report and letter merge, and sends the results by e-mail.
 * getJoins and getOneJoin turn rs_sprel routing rows into joins from the driving table
 * (PublicVars.cMaster). getRepVars reads each template variable from rs_field into
 * PublicVars.varList and registers one MergeData child query per variable. eachLetter then walks
 * the template, copying literal text and replacing each token with mergeVarData output. All state
 * travels in the PublicVars object passed in: its ADO connection oConn, the parallel table arrays
 * getJoins fills, and varList, which eachLetter and LookupVariable read by index.
 */
using System;
using System.EnterpriseServices;
using ADODB;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Drawing.Imaging;
using System.Threading;
namespace RennoZa
{
    public partial class GenFunc
    {
        static RemoteCertificateValidationCallback h;
        /// ****************************************************
        /// The main entry point for the application.
        /// ****************************************************
        [STAThread]
        public static void Main(string[] args)
        {
        }
        /// <summary>
        /// Picks a temporary table name. A non-empty cTableName wins as it is; otherwise a
        /// non-empty cTempName gets "A" appended ("T1" gives "T1A"); otherwise a name is built from
        /// the machine name and the current time. A null argument throws on .Length before any
        /// choice is made.
        /// </summary>
        public static string getTempName(string cTableName, string cTempName)
        {
            if (cTableName.Length > 0)
            {
                return cTableName;
            }
            else if (cTempName.Length > 0)
            {
                return cTempName + "A";
            }
            else
            {
                string lcTempName = "Y" + System.Environment.MachineName;
                // Only dashes in the machine name become underscores; underscores already in the
                // machine name are kept, because the removal loop below works on the time part
                // alone.
                lcTempName = lcTempName.Replace('-', '_'); //replace all fix
                DateTime ldNow;
                ldNow = DateTime.Now;
                double g = SupportClass.Random.NextDouble();// Random double between 0.0 and 1.0
                string h = Convert.ToString(g);
                // DateTime.ToString follows the current culture, so the digits and any AM/PM
                // letters here differ between machines. Slashes, colons, spaces and dashes are all
                // turned into '_' over the next lines, and then removed.
                string temp = ldNow.ToString().Replace('/', ' ') + "X" + h.Substring(4, 4);
                temp = temp.Replace(':', ' ');
                temp = temp.Replace(' ', '_');
                temp = temp.Replace('-', '_');
                // Removes one underscore per pass until none remain, which leaves only the time
                // digits, any letters, the 'X' and the random characters.
                while (temp.IndexOf('_') > -1)
                {
                    temp = temp.Substring(0, temp.IndexOf('_')) + temp.Substring(temp.IndexOf('_') + 1);
                }
                // The single "_" joins the machine part and the time part; it is the only
                // underscore added besides any already in the machine name.
                return lcTempName.Trim() + "_" + temp.Trim();
            }

        }

        /// <summary>
        /// Reads the join route from a variable's option text. The route is the quoted value after
        /// an E option, plus "O" when any option begins with X, or else "T" when any option begins
        /// with H. For example, "rsz2:e'ab':x" becomes ":RSZ2:E'AB':X" and yields "ABO".
        /// </summary>
        public static string getRoute(String lcOptions)
        {
            String routeInOptions = "";

            // The leading ':' lets the first option match the same ":E" and ":X" patterns as later
            // ones. Uppercasing also uppercases the captured route value.
            lcOptions = ":" + lcOptions.ToUpper();
            // Case-insensitive and single-line. The lazy .*? stops the capture at the first
            // closing quote, so a route cannot contain a quote.
            Regex aRX = new Regex("(?si):e\\s*'(?<route>.*?)'");
            Match aMatch = aRX.Match(lcOptions);
            if (aMatch.Success)
            {
                routeInOptions += aMatch.Groups["route"];
            }
            // IndexOf matches any option that starts with X (":XYZ" counts too). The X test is
            // checked first, so "O" wins when both X and H appear.
            if (lcOptions.IndexOf(":X") > -1)
            {
                routeInOptions += "O";
            }
            else if (lcOptions.IndexOf(":H") > -1)
            {
                routeInOptions += "T";
            }

            return routeInOptions;
        }
        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; "O'Neil"
        /// becomes "O''Neil". A null value is returned unchanged, and string concatenation then
        /// adds nothing for it.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }
        /// <summary>
        /// Builds the join chain from one table to another along a route. It takes one rs_sprel row
        /// per hop, in ord order, and each hop joins its sub_dbf on the previous table's link_from
        /// = sub_dbf.link_to. For example, hops (a, T1, b) and (c, T2, d) from M with joinType "
        /// left" give " left join T1 on M.a = T1.b  left join T2 on T1.c = T2.d". If no rows match,
        /// a single space is returned.
        /// </summary>
        public static string getOneJoin(PublicVars loPubVar, string fromTable, string toTable, string route, string joinType)
        {
            ADODB.Recordset loRsTmp1 = new Recordset();
            System.Text.StringBuilder lcReturn = new System.Text.StringBuilder(5000);
            string lcSQL;
            // The leading space lets callers append the result straight after a table name or
            // alias.
            lcReturn.Append(" ");
            string lcTable = fromTable;
            lcSQL = "select link_from, sub_dbf, link_to,fac_cd_exists  from rs_sprel where dbf_name = '" +
                         EscapeSqlLiteral(fromTable) + "' and to_dbf = '" + EscapeSqlLiteral(toTable) + "' and route = '" + EscapeSqlLiteral(route) + "' order by ord";

            // A forward-only, read-only cursor is enough because the rows are read once, in order.
            loRsTmp1.Open(lcSQL, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            while (!loRsTmp1.EOF)
            {
                lcReturn.Append(joinType + " join " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim());
                lcReturn.Append(" on " + lcTable + "." + loRsTmp1.Fields["link_from"].Value.ToString().Trim() + " = ");
                lcReturn.Append(loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + "." + loRsTmp1.Fields["link_to"].Value.ToString().Trim() + " ");

                //facility is used

                if (bool.Parse(loRsTmp1.Fields["fac_cd_exists"].Value.ToString()) && !loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim().ToUpper().Equals("DR_CHK"))
                {
                    // For a hop table with a facility column, other than DR_CHK, rows are limited
                    // to the facility list. An empty list becomes '' so the clause stays valid SQL
                    // and matches only a blank fac_cd.
                    lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in (" + (loPubVar.FacilityRights.Equals("") ? "''" : loPubVar.FacilityRights) + ") ");
                }
                else if (bool.Parse(loRsTmp1.Fields["fac_cd_exists"].Value.ToString()) && loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim().ToUpper().Equals("DR_CHK"))
                {
                    // For DR_CHK, one rights flag decides whether rows with a blank facility also
                    // pass. Substring(37, 1) needs levelaccss to hold at least 38 characters or it
                    // throws.
                    string lcTmp = loPubVar.levelaccss;
                    string lcTmpV = lcTmp.Substring(37, 1);
                    // With 'Y' at that position, '' is added to the list, so checklist rows
                    // without a facility are shown beside those of the user's facilities.
                    if (lcTmpV.CompareTo("Y") == 0)
                    {
                        if (!loPubVar.FacilityRights.Equals(""))
                            lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in (" + loPubVar.FacilityRights + ", '') ");
                        else
                            lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in ('') ");
                    }
                    else
                    {
                        lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in (" + (loPubVar.FacilityRights.Equals("") ? "''" : loPubVar.FacilityRights) + ") ");
                    }

                }
                // The next hop joins from this sub table, which is how the chain moves forward one
                // table per row.
                lcTable = loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim();
                loRsTmp1.MoveNext();
            }
            loRsTmp1.Close();
            loRsTmp1 = null;
            return lcReturn.ToString();
        }
        /// <summary>
        /// Same as the three-argument overload with a single route taken from the options
        /// (routesInOtherData false).
        /// </summary>
        public static void getJoins(PublicVars loPubVar, string lcOptions)
        {
            getJoins(loPubVar, lcOptions, false);
        }
        /// <summary>
        /// Fills the parallel arrays of loPubVar with every table reachable from cMaster through
        /// the rs_sprel rows that the otherData condition selects. For each entry, allDbf holds the
        /// target table, lasub_dbf the table joined, linkList and linkfrom the join columns,
        /// FacilityExists the facility flag, FromDbf the table it joins from and routeCode its
        /// route; allDbfCnt counts the entries. Nothing happens when otherData is empty.
        /// </summary>
        public static void getJoins(PublicVars loPubVar, string lcOptions, bool routesInOtherData)
        {
            string lSubCall = "", lTo_dbf = "";
            string lastDbf = "", lastDbfTo = "", lcLinkTo = "", lcLinkFrom = "", lcFacFrom = "";
            // "******" cannot equal the first row's TO_DBF plus route unless a table has that very
            // name, so the first row always starts a new chain from cMaster.
            string fromWhichRow = "******";//this makes a buffer of spaces so that we have fromWhichRow be different for the 2nd time around.
            string route = "";
            bool lFac_cd_exists = false;
            // 999999 marks "no index" for both loIndex and j; the tests below compare against it.
            int loIndex = 999999;
            int j = 999999;


            bool matchFound;
            ADODB.Recordset aComm = new ADODB.Recordset();
            // ADO fetches 100 rows per round trip from the server.
            aComm.CacheSize = 100;
            //this filters by the ChecklistLines.otherData remaining records
            //routesInOtherData indicates that we are tapping ChecklistLines.routeCode in loPubVar.otherData
            //  we are merging the text variations into one checklist type field
            string routeOption = "";
            // otherData goes into the WHERE clause as raw SQL inside parentheses, so it must be a
            // complete condition on RS_SPREL columns.
            if (loPubVar.otherData.Length > 0)
            {
                if (routesInOtherData)
                {
                    // All routes are read here. Ordering by TO_DBF, route, ORD keeps each
                    // target-and-route chain together with its hops in sequence, which the
                    // fromWhichRow comparison below depends on.
                    aComm.Open("Select Distinct LINK_TO, TO_DBF, LINK_FROM, SUB_DBF, ORD, FAC_CD_EXISTS, route from RS_SPREL where DBF_NAME = '" + EscapeSqlLiteral(loPubVar.cMaster) + "' AND (" + loPubVar.otherData + ") order by TO_DBF, route, ORD",
                                loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                }
                else
                {
                    /// Get Route from options or map $ for default route
                    routeOption = getRoute(lcOptions);
                    // One route only, taken from the options, so TO_DBF and ORD are enough to keep
                    // each chain together.
                    aComm.Open("Select Distinct LINK_TO, TO_DBF, LINK_FROM, SUB_DBF, ORD, FAC_CD_EXISTS, route from RS_SPREL where DBF_NAME = '" + EscapeSqlLiteral(loPubVar.cMaster) + "' AND (" + loPubVar.otherData + ") and route = '" + EscapeSqlLiteral(routeOption) + "' order by TO_DBF,ORD",
                                loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    // BOF and EOF both true means the named route has no rows, so the query is run
                    // again for the default blank route.
                    if (routeOption.Length > 0 && aComm.BOF && aComm.EOF)
                    {
                        aComm.Close();
                        aComm.Open("Select Distinct LINK_TO, TO_DBF, LINK_FROM, SUB_DBF, ORD, FAC_CD_EXISTS, route from RS_SPREL where DBF_NAME = '" + EscapeSqlLiteral(loPubVar.cMaster) + "' AND (" + loPubVar.otherData + ") and route = '' order by TO_DBF,ORD",
                                    loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    }
                }
                // Rows exist unless BOF and EOF are both true.
                if (!aComm.EOF || !aComm.BOF)
                {
                    aComm.MoveFirst();
                    while (!aComm.EOF)
                    {
                        lTo_dbf = aComm.Fields["TO_DBF"].Value.ToString().Trim();
                        if (routesInOtherData)
                        {
                            route = aComm.Fields["route"].Value.ToString().Trim();
                        }
                        else
                        {
                            // Without routes in otherData the chain key is the table name alone,
                            // because route stays empty.
                            route = "";
                        }
                        // Same target and route as the previous row means this row is a later hop.
                        // It then joins from the sub table that the previous row recorded at index
                        // j; a new key restarts the chain from cMaster.
                        if ((lTo_dbf + route).ToUpper().Equals(fromWhichRow.ToUpper()))
                        {
                            if (j < 999999)
                            {
                                lastDbf = loPubVar.lasub_dbf[j];
                            }
                        }
                        else
                        {
                            lastDbf = loPubVar.cMaster;
                            fromWhichRow = lTo_dbf + route;
                        }
                        // j is cleared only after it has been read above, so it carries into the
                        // next row just the index that this row writes.
                        j = 999999;
                        lSubCall = aComm.Fields["SUB_DBF"].Value.ToString().Trim();

                        // A #PATINSCO# marker in LINK_TO is replaced with the patient's insurance
                        // company value (see LookupSprelVariable).
                        lcLinkTo = LookupSprelVariable(loPubVar, aComm.Fields["LINK_TO"].Value.ToString().Trim());
                        lcLinkFrom = aComm.Fields["LINK_FROM"].Value.ToString().Trim();
                        // bool.Parse accepts only "True" or "False" in any case; any other text in
                        // fac_cd_exists throws FormatException.
                        lFac_cd_exists = bool.Parse(aComm.Fields["fac_cd_exists"].Value.ToString().Trim());
                        matchFound = false;
                        // Only a first hop (ORD below 2) may overwrite an existing entry for the
                        // same table, and for the same route code when routes come from otherData.
                        // Later hops always append.
                        if (int.Parse(aComm.Fields["ORD"].Value.ToString()) < 2)//The order will always be the same 1, 2, 3...
                        {
                            loIndex = 999999;
                            for (int i = 0; i < loPubVar.allDbfCnt; i++)
                            {
                                // matchFound stops later equal entries from being overwritten,
                                // even though the loop runs on to allDbfCnt.
                                if (!matchFound && loPubVar.allDbf[i].Trim().ToUpper().Equals(lTo_dbf.Trim().ToUpper()) &&
                                    (!routesInOtherData || route.ToUpper().Equals(((string)loPubVar.routeCode[i]).ToUpper())))
                                //only if next db table is an optional table - sort of cool hack//
                                {
                                    loPubVar.lasub_dbf[i] = lSubCall;
                                    loPubVar.linkList[i] = lcLinkTo;
                                    loPubVar.linkfrom[i] = lcLinkFrom;
                                    loPubVar.FacilityExists[i] = lFac_cd_exists;
                                    j = i;
                                    loIndex = i;
                                    matchFound = true;
                                }
                            }
                        }

                        // No existing entry matched, so a new one is appended at index allDbfCnt.
                        // Each of the seven parallel arrays goes through ASize first so that all
                        // of them can be written at the same index.
                        if (!matchFound)
                        {
                            loPubVar.allDbf = ASize(loPubVar.allDbf);
                            loPubVar.lasub_dbf = ASize(loPubVar.lasub_dbf);
                            loPubVar.linkList = ASize(loPubVar.linkList);
                            loPubVar.linkfrom = ASize(loPubVar.linkfrom);
                            loPubVar.FacilityExists = ASize(loPubVar.FacilityExists);
                            loPubVar.FromDbf = ASize(loPubVar.FromDbf);
                            loPubVar.routeCode = ASize(loPubVar.routeCode);
                            j = loPubVar.allDbfCnt;
                            loPubVar.allDbf[j] = lTo_dbf;
                            loPubVar.lasub_dbf[j] = lSubCall;
                            loPubVar.linkList[j] = lcLinkTo;
                            loPubVar.linkfrom[j] = lcLinkFrom;
                            loPubVar.FacilityExists[j] = lFac_cd_exists;
                            loPubVar.FromDbf[j] = lastDbf;
                            // Any exception from writing routeCode is caught and ignored, and the
                            // entry is still counted below.
                            try
                            {
                                loPubVar.routeCode[j] = route;
                            }
                            catch (Exception)
                            {
                            }
                            loPubVar.allDbfCnt++;

                            // This runs only when the chain's first hop updated an existing entry
                            // (loIndex set). The new slot takes the target name and the earlier
                            // slot is renamed to its own sub table, so the target stays at the
                            // last hop. Trace: slot 0 is T via S1; hop 2 via S2 appends slot n as
                            // T, renames slot 0 to S1, sets FromDbf[n] to S1, and moves loIndex to
                            // n.
                            if (int.Parse(aComm.Fields["ORD"].Value.ToString()) > 1 && loIndex < 999999)
                            {
                                loPubVar.allDbf[j] = loPubVar.allDbf[loIndex];
                                loPubVar.allDbf[loIndex] = loPubVar.lasub_dbf[loIndex].Trim();
                                loPubVar.FromDbf[j] = loPubVar.allDbf[loIndex];
                                loIndex = j;
                            }
                        }
                        aComm.MoveNext();
                    }

                }

                // Close is called only here, because the recordset is opened only inside this
                // branch.
                aComm.Close();
            }
            aComm = null;
        }

        ///<summary>
        ///GetConnectString - returns a complete connection string given the OtherData (server clause)
        ///    and Database you want to connect to. Which is defined here by the Org Var setting.
        ///</summary>
        public static String GetConnectString(String OtherData, String Database)
        {
            string ConnectString = "";
            string SERVER = "";
            string LOGIN = "";
            string PASSWORD = "";
            // SERVER is looked up first in the text that Misc.Back returns for OtherData. If it is
            // not there, OtherData itself is searched, and that text also supplies LOGIN and
            // PASSWORD below.
            string lcOtherData = Misc.Back(OtherData);
            SERVER = QueryOtherData(lcOtherData, "SERVER");
            if (SERVER.Length == 0)
            {
                SERVER = QueryOtherData(OtherData, "SERVER");
                lcOtherData = OtherData;
            }

            // With a SERVER token a SQL login is used; without one, Windows integrated security is
            // used and the whole OtherData is taken as the data source name. For example,
            // "^SERVER~host1^" gives Data Source=host1. Both strings allow 10 seconds to connect.
            if (SERVER.Length > 0)
            {
                LOGIN = QueryOtherData(lcOtherData, "LOGIN");
                PASSWORD = QueryOtherData(lcOtherData, "PASSWORD");
                // SQLOLEDB for SQL Server
                ConnectString = "Provider=SQLOLEDB.1;" +
                                "Persist Security Info=True;" +
                                "User ID=" + LOGIN + ";" +
                                "Password=" + PASSWORD + ";" +
                                "Initial Catalog=" + Database.Trim() +
                                ";Data Source=" +
                                SERVER.Trim() + ";Connect Timeout=10";
            }
            else
            {

                // SQLOLEDB.1 for SQL Server
                ConnectString = "Provider=SQLOLEDB.1;" +
                                "Integrated Security=SSPI;" +
                                "Persist Security Info=False;" +
                                "Initial Catalog=" + Database.Trim() +
                                ";Data Source=" +
                                OtherData.Trim() + ";Connect Timeout=10";
            }

            return ConnectString;

        }
        ///<summary>
        ///QueryOtherData - returns a section of the OtherData clause delimited by the carot -
        ///  Token is in the form: "^<Token>~<contents>^"
        ///</summary>
        public static string QueryOtherData(string OtherData, string token)
        {
            // The token is found case-insensitively, but the value keeps its case. For example,
            // with "^SERVER~host1^^LOGIN~abc^" the token "login" returns "abc". The leading '^' in
            // the search keeps "LOGIN" from matching inside "XLOGIN~". A missing token returns "".
            String Return = "";
            // Index to position of token in the OtherData string
            int nIndex = OtherData.ToUpper().IndexOf("^" + token.ToUpper().Trim() + "~");
            if (nIndex > -1)
            {
                // The value starts token length + 2 characters past the marker, past the '^' and
                // the '~'. A marker at the very end of the text leaves nothing to read and returns
                // "".
                if (nIndex + token.Trim().Length + 2 < OtherData.Length)
                {
                    //temporarily elminate from the token onward
                    string cOtherData = OtherData.Substring(nIndex + token.Trim().Length + 2);
                    // Find the index of the terminating carot
                    nIndex = cOtherData.IndexOf("^");
                    // If there is a terminating carot the return everything up to it
                    if (nIndex > -1)
                    {
                        Return = cOtherData.Substring(0, nIndex);
                    }
                    // Return the rest of the OtherData
                    else
                    {
                        Return = cOtherData;
                    }
                }
            }
            return Return;
        }
        /// ****************************************************
        /// eachLetter - parses through a qrw letter
        /// ****************************************************
        public static string eachLetter(string cLetter, PublicVars loPubVar, string VerTableLink,
              string VerSetTable, string OtherData, string lcLetRefNo, string ReportType, string FacilityRights, bool sumRow, int whichGroup)
        {
            // recNo counts the variables merged in this letter and is passed to every mergeVarData
            // call. Literal text accumulates in cPrivateDoc, and cLetter shrinks as tokens are
            // consumed.
            int recNo = 1;
            System.Text.StringBuilder cPrivateDoc = new System.Text.StringBuilder();
            cPrivateDoc.EnsureCapacity(16000);//This gets bigger if needed
            string cVar_name, privHeader, cPrivFooter, cRTF, cLetName, imgPerRow, firstChar;
            int n = 0;
            int o = 0;
            int firstOccur, firstBack;
            // ******* FOR LONG OFORMS PARSING - new flag
            if (loPubVar.cType.Trim().ToUpper().Equals(("OFORMS").ToUpper()))
            {
                // Online forms (cType OFORMS) mark variables as #%~name~%#, so the three-character
                // markers are skipped with +3.
                n = cLetter.IndexOf("#%~");
                while (n > -1)
                {
                    cPrivateDoc.Append(cLetter.Substring(0, n));
                    cLetter = cLetter.Substring(n + 3);
                    n = cLetter.IndexOf("#%~");
                    o = cLetter.IndexOf("~%#");
                    if (o > -1)
                    {
                        if (n > -1 && o > n)
                        {
                            cPrivateDoc.Append(cLetter.Substring(0, n));
                        }
                        else
                        {
                            // The name runs up to the closer. The letter is cut past the closer,
                            // and n is found again so the loop continues at the next opener.
                            cVar_name = cLetter.Substring(0, o);
                            cLetter = cLetter.Substring(o + 3);
                            n = cLetter.IndexOf("#%~");
                            try
                            {
                                cPrivateDoc.Append(mergeVarData(cVar_name, loPubVar, VerTableLink, VerSetTable, OtherData, lcLetRefNo, ReportType, FacilityRights, sumRow, whichGroup, recNo));
                            }
                            catch (NullReferenceException)
                            {
                                // A null inside a variable's merge does not stop the letter; a
                                // bold RTF note naming the variable takes its place. COM errors
                                // from ADO are handled the same way, with their message. Other
                                // exceptions propagate to the caller.
                                cPrivateDoc.Append("{ \\b Null in Var:" + cVar_name + " }");
                            }
                            catch (COMException ex)
                            {
                                cPrivateDoc.Append("{ \\b Error in Var:" + cVar_name + " - " + ex.Message.ToString() + " }");
                            }
                        }
                    }
                }
            }
            else //It's a regular form

            {
                // Regular templates use #name#. A '#' with no partner ends the loop, because the
                // remaining text has no '#'; that text is then appended at the end, with the lone
                // '#' dropped.
                while (cLetter.IndexOf("#") > -1)
                {
                    cPrivateDoc.Append(cLetter.Substring(0, cLetter.IndexOf("#")));
                    cLetter = cLetter.Substring(cLetter.IndexOf("#") + 1);
                    if (cLetter.IndexOf("#") > -1)
                    {
                        cVar_name = cLetter.Substring(0, cLetter.IndexOf("#"));
                        cLetter = cLetter.Substring(cLetter.IndexOf("#") + 1);
                        string varList = cVar_name; //cVar_name is the # var #, there are situations where
                        string varOptList = "";     //the options are being passed, we're going to split varlist
                        if (varList.IndexOf(":") > -1)//~~ off the options parts here and we'll put back
                        {                           //the options with the necessary delimiters and spaces at the end.
                            // Name and options are split at the first ':'. For example,
                            // "CL_CMT_XX:Y2:C" gives varList "CL_CMT_XX" and varOptList "Y2:C".
                            varOptList = varList.Substring(varList.IndexOf(":") + 1);
                            varList = varList.Substring(0, varList.IndexOf(":"));
                        }
                        char[] delimiter = new char[] { ':' };
                        // Splitting an empty option list still yields one piece, so a variable
                        // without options has optionCnt 1, and "Y2:C" has 2.
                        int optionCnt = varOptList.Split(delimiter).Length;
                        bool imageInList = false;
                        // && binds tighter than ||. A line variable qualifies with exactly two
                        // options, or with three when a ":c" option comes after the ":y" one.
                        if (IsChecklistLineVariable(varList) && (optionCnt == 2 || optionCnt == 3 && cVar_name.ToLower().IndexOf(":c") > 0
                         && cVar_name.ToLower().IndexOf(":c") > cVar_name.ToLower().IndexOf(":y")))
                        {
                            // Inside this test the check always succeeds, because
                            // IsChecklistLineVariable already requires one of these endings after
                            // an underscore. The exclusions that follow decide the outcome.
                            if (varList.ToLower().IndexOf("cmt_xx") > 0 ||
                             varList.ToLower().IndexOf("dt_xx") > 0 ||
                             varList.ToLower().IndexOf("trfa_xx") > 0 ||
                             varList.ToLower().IndexOf("nt_xx") > 0 ||
                             varList.ToLower().IndexOf("nm_xx") > 0 ||
                             varList.ToLower().IndexOf("tx_xx") > 0 ||
                             varList.ToLower().IndexOf("img_xx") > 0)
                                imageInList = true;
                            if (varList.ToLower().IndexOf("sa_cmt_xx") == 0)
                                imageInList = false;
                            if (varList.ToLower().IndexOf("sv_cmt_xx") == 0)
                                imageInList = false;
                            if (varList.ToLower().IndexOf("img_xx") > 0 && optionCnt == 2 && cVar_name.ToLower().IndexOf(":rsz") > 0)
                                imageInList = false;
                        }

                        if (imageInList)

                        {
                            // The extra ": " adds one option slot, so "Y2:C" becomes "Y2:C: " with
                            // three pieces.
                            varOptList += ": ";//trick, this allows user to enter 1 less delimiter
                            // The token and the whole rest of the letter go to
                            // ProcessCheckListVariable, and its output, with images embedded by
                            // mergeImages, becomes the new rest of the letter. The loop then scans
                            // that output for further tokens. AFind searches varList column 10,
                            // the token text.
                            cLetter = mergeImages(ProcessCheckListVariable(loPubVar, AFind(loPubVar.varList, cVar_name, 10), cVar_name, varOptList,
                                                           OtherData, ReportType, FacilityRights, " #" + cVar_name + "# " + cLetter), varOptList,
                                                           ref loPubVar);
                            // A leading " #name# " left in the output is cut by name length + 4
                            // characters: two spaces and two '#'. For "CL_CMT_XX" that is 13
                            // characters.
                            if (cLetter.StartsWith("Error"))
                                cLetter = "Error in Var" + cLetter.Substring(cVar_name.Length + 9);
                            else if (cLetter.StartsWith(" #" + cVar_name + "# "))
                                cLetter = cLetter.Substring(cVar_name.Length + 4);
                            // Line variables are fully handled above, so mergeVarData is skipped
                            // for them.
                            continue;
                        }

                        if (cVar_name.ToUpper().IndexOf("PRIVILEGE") > -1)
                        {

                            // A PRIVILEGE variable with :IHEADER marks an RTF table row as the row
                            // template. The output so far is taken back out so its last table row
                            // can be split into header, between-rows and footer parts kept in
                            // loPubVar for later rows.
                            if (cVar_name.ToUpper().IndexOf(":IHEADER") > -1)
                            {
                                //this gets everything that went before the # and removes the last cell and row tags from cPrivateDoc.
                                cRTF = cPrivateDoc.ToString();
                                cPrivateDoc.Length = 0;
                                // The 7 skips the "\cell }" itself, so the between-rows text
                                // starts at "\pard" after the last cell of the output.
                                loPubVar.PrivRTFbetweenRows = cRTF.Substring(cRTF.LastIndexOf("\\cell }\\pard") + 7, cRTF.Length - cRTF.LastIndexOf("\\cell }\\pard") - 7);
                                loPubVar.PrivRTFRow = cLetter.Substring(0, cLetter.IndexOf("\\cell"));
                                bool moreClms = false;
                                // moreClms is true when the output holds at least two "\row
                                // }\pard" markers. A failing Substring, when the text is too
                                // short, leaves it false.
                                try
                                {
                                    if (cRTF.Substring(cRTF.IndexOf("\\row }\\pard") + 11).IndexOf("\\row }\\pard") > -1)
                                    {
                                        moreClms = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    //                                ignore
                                }
                                // Complete rows are copied back one at a time until one row marker
                                // remains ahead, whether it is "\row }\pard" or "\row
                                // \ltrrow}\pard". The remaining row becomes the header.
                                if (moreClms)
                                    while (cRTF.IndexOf("\\row }\\pard") > -1)
                                    {
                                        cPrivateDoc.Append(cRTF.Substring(0, cRTF.IndexOf("\\row }\\pard") + 11));//add up each row, even though
                                        //we'll only use the first row.

                                        cRTF = cRTF.Substring(cRTF.IndexOf("\\row }\\pard") + 11);
                                        if (cRTF.Substring(cRTF.IndexOf("\\row }\\pard") + 11).IndexOf("\\row }\\pard") < 0 &&
         cRTF.Substring(cRTF.IndexOf("\\row }\\pard") + 11).IndexOf("\\row \\ltrrow}\\pard") < 0)
                                        {
                                            break;
                                        }
                                    }
                                // The header runs from the first \trowd through the last "\cell }"
                                // (7 characters) of what is left.
                                loPubVar.PrivRTFHeader = cRTF.Substring(cRTF.IndexOf(@"\trowd"), (cRTF.LastIndexOf("\\cell }") + 7) - cRTF.IndexOf(@"\trowd"));
                                // The footer runs from after the letter's last "\cell }\pard" to
                                // the end of the first "\row }\pard " (12 characters, trailing
                                // space included).
                                loPubVar.PrivRTFFooter = cLetter.Substring(cLetter.LastIndexOf("\\cell }\\pard") + 7,
                                   (cLetter.IndexOf("\\row }\\pard ") + 12) - (cLetter.LastIndexOf("\\cell }\\pard") + 7));
                                // +11 keeps the trailing space after "\pard" at the start of the
                                // letter, while the footer above already ended after it.
                                cLetter = cLetter.Substring(cLetter.IndexOf("\\row }\\pard ") + 11);
                                cRTF = cRTF.Substring(0, cRTF.IndexOf(@"\trowd"));
                                cPrivateDoc.Append(cRTF); //this is everything before \trowd
                            }
                        }
                        try
                        {
                            // recNo increases only after mergeVarData returns. A call that throws
                            // leaves the count unchanged.
                            cLetName = mergeVarData(cVar_name, loPubVar, VerTableLink, VerSetTable, OtherData, lcLetRefNo,
                                                           ReportType, FacilityRights, sumRow, whichGroup, recNo);
                            recNo++;
                            // For an output starting with "Error:", '#' is put back at the head of
                            // the remaining letter and, for a named variable, in front of the
                            // output, so the error text appears between '#' signs.
                            if (cLetName.IndexOf("Error:") == 0)
                            {
                                cLetter = "#" + cLetter;
                                if (cVar_name != "")
                                    cLetName = "#" + cLetName;
                            }
                            // Every "Error: " is removed, not only the leading one.
                            cLetName = cLetName.Replace("Error: ", "");
                            cPrivateDoc.Append(cLetName);
                        }
                        catch (NullReferenceException)
                        {
                            cPrivateDoc.Append("{ \\b Null in Var:" + cVar_name + " }");
                        }
                        catch (COMException ex)
                        {
                            cPrivateDoc.Append("{ \\b Error in Var:" + cVar_name + " - " + ex.Message.ToString() + " }");
                        }
                    }
                }
            }

            // Whatever follows the last token, or the whole template when it has none, is copied
            // unchanged.
            cPrivateDoc.Append(cLetter);
            return cPrivateDoc.ToString();

        }
        public static string eachLetter(string cLetter, PublicVars loPubVar, string VerTableLink,
              string VerSetTable, string OtherData, string lcLetRefNo, string ReportType, string FacilityRights)
        {
            // Same as the full overload with sumRow false and whichGroup 0.
            return eachLetter(cLetter, loPubVar, VerTableLink, VerSetTable, OtherData, lcLetRefNo, ReportType, FacilityRights, false, 0);
        }
        private static string LookupSprelVariable(PublicVars loPubVar, string Cmd)
        {
            string strReturn = "";

            // Only a marker after position 0 is replaced. When it is, the whole command is
            // uppercased: "x#patinsco#" becomes "X" followed by patInsCo.
            if (Cmd.ToUpper().IndexOf("#PATINSCO#") > 0)
            {
                strReturn = Cmd.ToUpper().Replace("#PATINSCO#", loPubVar.patInsCo);
                return strReturn;
            }
            return Cmd;
        }
        /// <summary>
        /// Turns the lookup: command of varList row tnIndex into a query. Each #field# is replaced
        /// from OtherData, or with Rep_Filter_Content for #Rep_Filter#. For example, "select n from
        /// t where id = #l_syslogin#" with "^L_SYSLOGIN~42^" gives "... id = 42".
        /// </summary>
        private static string LookupVariable(PublicVars loPubVar, int tnIndex, string OtherData)
        {
            string lcCommand2 = "", lcCommand = "", lcLookFrom = "", lcField, lcValue = "";
            int nAt, nIndex;

            lcCommand = loPubVar.varList[tnIndex][2].Trim();
            nIndex = lcCommand.ToLower().IndexOf("lookup:");
            // getRepVars calls this only after checking that the command starts with lookup:, so
            // nIndex is 0 there and the seven characters of "lookup:" are dropped.
            if (nIndex + 7 < lcCommand.Length)
            {
                lcCommand = lcCommand.Substring(nIndex + 7);
            }
            // The loop stops at a '#' in position 0, so such a '#' and everything after it stay
            // literal.
            while (lcCommand.IndexOf("#") > 0)
            {
                nAt = lcCommand.IndexOf("#");
                lcCommand2 += lcCommand.Substring(0, nAt);
                if (nAt < lcCommand.Length)
                {
                    lcCommand = lcCommand.Substring(nAt + 1);
                    nAt = lcCommand.IndexOf("#");
                    // An unpaired '#', or an empty name as in "##", makes the whole result an
                    // error text naming the variable instead of a query.
                    if (nAt > 0)
                    {
                        lcField = lcCommand.Substring(0, nAt);
                        if (lcField.ToUpper().Equals("Rep_Filter".ToUpper()))
                        {
                            lcValue = loPubVar.Rep_Filter_Content;
                        }
                        else
                        {
                            lcValue = QueryOtherData(OtherData, lcField);
                        }
                        lcCommand2 += lcValue;
                        nAt = lcCommand.IndexOf("#");
                        if (nAt < lcCommand.Length)
                        {
                            lcCommand = lcCommand.Substring(nAt + 1);
                        }
                        else
                        {
                            lcCommand = "";
                        }
                    }
                    else
                    {
                        return "Error in Var:" + loPubVar.varList[tnIndex][0];
                    }
                }
                else
                {
                    return "Error in Var:" + loPubVar.varList[tnIndex][0];
                }
            }

            // Text after the last field is kept as it is.
            lcCommand2 += lcCommand;
            // For these driving tables the lookup rows are made distinct; otherwise one row per
            // link of cTableName is returned. Either way the result has the Link_Child and col1
            // columns that the MergeData child relation expects.
            if (loPubVar.cMaster.ToUpper().Equals("DR_CHKLIST".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("PEER_REVIEW".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("DR_ITEMS_CHKLIST".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("WORKFLOW".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("CHAIRPORTAL".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("DR_ADDR_CHKLIST".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("VORGANIZATIONS".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("ORG_ADDRESS".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("PVGRANTS".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("POP_SURVEY".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("OUTBOUND_TRACK".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("PAT_SAFETY".ToUpper()))
            {
                lcCommand2 = "Select distinct " + loPubVar.cTableName + ".link as Link_Child, isnull((" + lcCommand2 + "), '') as col1  from " + loPubVar.cTableName;
            }
            else if (!loPubVar.cTableName.Equals(""))
            {
                // For example, with cTableName "TMP1" and expression "select x from y", the result
                // is "Select TMP1.link as Link_Child, isnull((select x from y), '') as col1  from
                // TMP1".
                lcCommand2 = "Select " + loPubVar.cTableName + ".link as Link_Child, isnull((" + lcCommand2 + "), '') as col1  from " +
         loPubVar.cTableName;

            }
            else
            {
                // Without a table name the expression alone comes back, with '' in place of NULL.
                lcCommand2 = "isnull((" + lcCommand2 + "), '')";
            }

            return lcCommand2;
        }
        /// <summary>
        /// Same #field# substitution as the overload above, for a command passed in directly
        /// (addSubSelectColumn uses it). A malformed command returns "" instead of an error, and
        /// the result is not wrapped in a query.
        /// </summary>
        private static string LookupVariable(PublicVars loPubVar, string lcCommand, string OtherData)
        {
            string lcCommand2 = "", lcLookFrom = "", lcField, lcValue = "";
            int nAt, nIndex;
            nIndex = lcCommand.ToLower().IndexOf("lookup:");
            if (nIndex + 7 < lcCommand.Length)
            {
                lcCommand = lcCommand.Substring(nIndex + 7);
            }
            while (lcCommand.IndexOf("#") > 0)
            {
                nAt = lcCommand.IndexOf("#");
                lcCommand2 += lcCommand.Substring(0, nAt);
                if (nAt < lcCommand.Length)
                {
                    lcCommand = lcCommand.Substring(nAt + 1);
                    nAt = lcCommand.IndexOf("#");
                    if (nAt > 0)
                    {
                        lcField = lcCommand.Substring(0, nAt);
                        if (lcField.ToUpper().Equals("Rep_Filter".ToUpper()))
                        {
                            lcValue = loPubVar.Rep_Filter_Content;
                        }
                        else
                        {
                            lcValue = QueryOtherData(OtherData, lcField);
                        }
                        lcCommand2 += lcValue;
                        nAt = lcCommand.IndexOf("#");
                        if (nAt < lcCommand.Length)
                        {
                            lcCommand = lcCommand.Substring(nAt + 1);
                        }
                        else
                        {
                            lcCommand = "";
                        }
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
            lcCommand2 += lcCommand;
            return lcCommand2;
        }
        /// <summary>
        /// Turns a FIL option into a WHERE condition qualified with the variable's table. For
        /// example, "FILstatus='A'" on table orders gives "orders.status='A'". Options not starting
        /// with FIL, and those shorter than 3 characters, give "".
        /// </summary>
        private static string getOtherFilter(string tcOptions, string cTable, bool orgvariable)
        {
            string TO_strCmd = "", lcCmd = "", lcMCmd = "";
            if (tcOptions.Length >= 3)
            {
                // The FIL test runs before Trim, so a leading space stops a match;
                // GetOptionsFilter trims each option before calling.
                if (tcOptions.Substring(0, 3).ToUpper().Equals("FIL".ToUpper()))
                {
                    tcOptions = tcOptions.Trim();
                    // Only text before the first ':' counts. GetOptionsFilter splits on ':'
                    // beforehand, so there each option reaches here without one.
                    if (tcOptions.IndexOf(":") > -1)
                    {
                        TO_strCmd = tcOptions.Substring(0, tcOptions.IndexOf(":"));
                        lcCmd = TO_strCmd.Substring(3);
                    }//then it's the last option coming through
                    else
                    {
                        TO_strCmd = tcOptions;
                        lcCmd = TO_strCmd.Substring(3);
                    }
                    // orgvariable get their filter based on their checklist dbf, so to filter based on dr_addr_checklist.sch_type the user uses address.sch_type.  This will change the filter to use address2 instead of address.
                    if (cTable.ToUpper().Equals("ADDRESS2".ToUpper()) && lcCmd.ToUpper().IndexOf("SCH_TYPE") > -1 && !orgvariable)
                        lcMCmd = lcCmd;
                    else
                    {
                        // For an org variable on address or address2, the text after the first
                        // SCH_TYPE is attached to dr_sch_type unqualified. For example, "sch_type
                        // = 'X'" gives "dr_sch_type  = 'X'".
                        if (orgvariable && (cTable.ToUpper().Equals("address".ToUpper()) || cTable.ToUpper().Equals("address2".ToUpper())) && lcCmd.ToUpper().IndexOf("SCH_TYPE") > -1)
                            lcMCmd = "dr_sch_type " + lcCmd.Substring(lcCmd.ToUpper().IndexOf("SCH_TYPE") + 8);
                        else
                            lcMCmd = cTable + "." + lcCmd;
                    }
                }
            }
            return lcMCmd;
        }


        ///<summary>
        ///resolveTableNames - qualifies the tables a query names with the schema the report runs in
        ///  (PublicVars.SchemaName); without a schema the query is returned as it is.
        ///</summary>
        public static string resolveTableNames(string lcSQL, ref PublicVars loPubVar)
        {
            // A null or blank SchemaName leaves the query untouched, and schemaTableList is not
            // updated.
            if (loPubVar.SchemaName == null || loPubVar.SchemaName.Trim().Length == 0)
            {
                return lcSQL;
            }
            string lcSchema = loPubVar.SchemaName.Trim();
            // C# lambdas cannot capture a ref parameter, so the lambda below uses this local copy
            // of the reference.
            PublicVars loVars = loPubVar;
            // The identifier after from, join, into or update gets the schema prefix unless a '.'
            // or '(' follows it, as with "dbo.t" or "fn(". With schema "s1", "from t1 join t2"
            // becomes "from s1.t1 join s1.t2".
            return Regex.Replace(lcSQL, @"(?i)\b(from|join|into|update)(\s+)([A-Za-z_][A-Za-z0-9_]*)\b(?!\s*\.|\s*\()", m =>
            {
                string lcTable = m.Groups[3].Value;
                if (Regex.IsMatch(lcTable, "^(select|set|where|on|as)$", RegexOptions.IgnoreCase))
                {
                    return m.Value;
                }
                // Each newly seen table is recorded once, lowercased, under the next count as key.
                if (!loVars.schemaTableList.ContainsValue(lcTable.ToLower()))
                {
                    loVars.schemaTableList.Add(loVars.schemaTableList.Count, lcTable.ToLower());
                }
                return m.Groups[1].Value + m.Groups[2].Value + lcSchema + "." + lcTable;
            });
        }

        ///<summary>
        ///CleanUpText - makes data text safe to merge into the report: RTF escapes and \par for
        ///  line breaks, or HTML entities and <br /> when the report is HTML.
        ///</summary>
        public static string CleanUpText(string cText, PublicVars loPubVar)
        {
            if (cText == null)
            {
                return "";
            }
            // "\r\n" must become '\r' before lone '\n' does, or each Windows line break would turn
            // into two.
            cText = cText.Replace("\r\n", "\r").Replace("\n", "\r");
            // HTML output, and every online form, gets HTML encoding; everything else is escaped
            // for RTF below.
            if (!loPubVar.html_format.Equals("") || loPubVar.cType.Trim().ToUpper().Equals("OFORMS"))
            {
                cText = System.Net.WebUtility.HtmlEncode(cText);
                return cText.Replace("\r", "<br />");
            }
            StringBuilder lcOut = new StringBuilder(cText.Length + 16);
            foreach (char c in cText)
            {
                if (c == '\r')
                {
                    lcOut.Append("\\par ");
                }
                else if (c == '\t')
                {
                    lcOut.Append("\\tab ");
                }
                else if (c > 127 && c < 256)
                {
                    // Characters 128 to 255 become RTF hex escapes: 'é' (233) becomes \'e9.
                    lcOut.Append("\\'" + ((int)c).ToString("x2"));
                }
                else if (c >= 256)
                {
                    lcOut.Append("\\u" + ((int)c).ToString() + "?");
                }
                else
                {
                    lcOut.Append(c);
                }
            }
            return lcOut.ToString();
        }

        ///<summary>
        ///CleanUpHTMLText - text of an online form (HTML): RTF escapes and line breaks made HTML.
        ///</summary>
        public static string CleanUpHTMLText(string cText, PublicVars loPubVar)
        {
            if (cText == null)
            {
                return "";
            }
            // The \b stops \pard and similar words from matching, and the optional space eats the
            // delimiter that ends the control word.
            cText = Regex.Replace(cText, @"\\par\b ?", "<br />");
            cText = Regex.Replace(cText, @"\\tab\b ?", "&nbsp;&nbsp;&nbsp;&nbsp;");
            // \'hh hex escapes become the character of that code: \'e9 becomes 'é'.
            cText = Regex.Replace(cText, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            // Brace and backslash escapes are undone only after the control words above are gone.
            cText = cText.Replace("\\{", "{").Replace("\\}", "}").Replace("\\\\", "\\");
            return cText.Replace("\r\n", "<br />").Replace("\r", "<br />").Replace("\n", "<br />");
        }

        ///<summary>
        ///ECHONETRESULTCleanUpText - verification result text: kept as its lines, each line cleaned up.
        ///</summary>
        public static string ECHONETRESULTCleanUpText(string cText, PublicVars loPubVar)
        {
            // A null text is treated as empty. Every <br>, <br/> or <br /> becomes a line break
            // and any other tag is dropped.
            cText = Regex.Replace(cText ?? "", "<br */?>", "\r", RegexOptions.IgnoreCase);
            cText = Regex.Replace(cText, "<[^>]+>", "");
            // Entities are decoded, then CleanUpText encodes the text again for this report's
            // format, so "a<br/>b &amp; c" in an RTF report ends as "a\par b & c".
            return CleanUpText(System.Net.WebUtility.HtmlDecode(cText), loPubVar);
        }

        ///<summary>
        ///GetDateDiff - the number of boundaries of the interval crossed from dFrom to dTo
        ///  ('y' years, 'm' months, 'd' days, 'h' hours, 'n' minutes, 's' seconds, 'w' weeks).
        ///</summary>
        public static long GetDateDiff(char cInterval, DateTime dFrom, DateTime dTo)
        {
            // Each interval counts crossed boundaries, not elapsed whole units. From 23:59 to
            // 00:01 of the next day, 'd' gives 1, 'h' 1 and 'n' 2, while 's' gives 120. From the
            // last day of a month to the first of the next, 'm' gives 1.
            switch (char.ToLower(cInterval))
            {
                case 'y':
                    return dTo.Year - dFrom.Year;
                case 'm':
                    return (dTo.Year - dFrom.Year) * 12 + dTo.Month - dFrom.Month;
                case 'w':
                    // Flooring makes a negative span round down: one day backwards gives -1 week.
                    return (long)Math.Floor((dTo.Date - dFrom.Date).TotalDays / 7);
                case 'h':
                    return (long)(new DateTime(dTo.Year, dTo.Month, dTo.Day, dTo.Hour, 0, 0) - new DateTime(dFrom.Year, dFrom.Month, dFrom.Day, dFrom.Hour, 0, 0)).TotalHours;
                case 'n':
                    return (long)(new DateTime(dTo.Year, dTo.Month, dTo.Day, dTo.Hour, dTo.Minute, 0) - new DateTime(dFrom.Year, dFrom.Month, dFrom.Day, dFrom.Hour, dFrom.Minute, 0)).TotalMinutes;
                case 's':
                    // Seconds are total elapsed time cast to long, which truncates toward zero.
                    return (long)(dTo - dFrom).TotalSeconds;
                default:
                    // 'd' and any letter not listed count calendar-day boundaries.
                    return (long)(dTo.Date - dFrom.Date).TotalDays;
            }
        }

        /// <summary>
        /// Same result as GetDateDiff.
        /// </summary>
        public static long DateDiff(char cInterval, DateTime dFrom, DateTime dTo)
        {
            return GetDateDiff(cInterval, dFrom, dTo);
        }

        ///<summary>
        ///GetUserRights - the rights string (syslogin.levelaccss) of the user in OtherData's l_syslogin;
        ///  position n is 'Y' when the user may see the area of security n+1. No user, no rights.
        ///</summary>
        public static string GetUserRights(string OtherData, PublicVars loPubVar)
        {
            string lcRights = "";
            // int.TryParse lets only a number into the query below; an absent or non-numeric login
            // skips the query.
            string lcLogin = QueryOtherData(OtherData, "l_syslogin").Trim();
            int lnLogin;
            if (int.TryParse(lcLogin, out lnLogin))
            {
                Recordset loRS = new Recordset();
                loRS.Open("select isnull(levelaccss,'') as levelaccss from syslogin where link = " + lnLogin, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (!loRS.EOF)
                {
                    lcRights = loRS.Fields["levelaccss"].Value.ToString().Trim().ToUpper();
                }
                loRS.Close();
            }
            // Padding with 'N' to 40 characters means a missing position denies that area. A
            // longer rights string is returned at its full length.
            return lcRights.PadRight(40, 'N');
        }

        ///<summary>
        ///GetFacilityRights - the facilities the report may read, as a quoted list for "fac_cd in (...)":
        ///  the facility asked for, else every facility the user (or one of the user's groups) has access to.
        ///</summary>
        public static string GetFacilityRights(Command oCmd, string OtherData, string fac_cd, PublicVars loPubVar)
        {
            // An explicit facility code wins, quoted and with its quotes doubled, so "A'1" gives
            // 'A''1'.
            if (fac_cd != null && fac_cd.Trim().Length > 0)
            {
                return "'" + fac_cd.Trim().Replace("'", "''") + "'";
            }
            string lcLogin = QueryOtherData(OtherData, "l_syslogin").Trim();
            int lnLogin;
            // Without a numeric login there is no list. An empty list is what getOneJoin turns
            // into fac_cd in ('').
            if (!int.TryParse(lcLogin, out lnLogin))
            {
                return "";
            }
            StringBuilder lcFacs = new StringBuilder();
            Recordset loRS = new Recordset();
            // Facilities granted to the user directly and to any group the user belongs to are
            // both included. The command's connection is used when it has one, else
            // loPubVar.oConn.
            loRS.Open("select distinct fac_cd from facaccess where l_syslogin = " + lnLogin + " or l_syslogin in (select l_groups from group_users where l_syslogin = " + lnLogin + ") order by fac_cd",
                oCmd.ActiveConnection ?? loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            while (!loRS.EOF)
            {
                // Builds a comma-separated quoted list ready for "fac_cd in (...)", such as
                // 'A','B'.
                if (lcFacs.Length > 0)
                {
                    lcFacs.Append(",");
                }
                lcFacs.Append("'" + loRS.Fields["fac_cd"].Value.ToString().Trim().Replace("'", "''") + "'");
                loRS.MoveNext();
            }
            loRS.Close();
            return lcFacs.ToString();
        }

        ///<summary>
        ///ExecStored - runs a stored procedure; each parameter row is name, ADO type, direction, size, (unused), value.
        ///  Returns the first value of its result set, else its return value or last output parameter.
        ///</summary>
        public static string ExecStored(string cProcName, string[][] aParams, PublicVars loPubVar)
        {
            string lcResult = "";
            // This runs on its own ADO.NET connection built from oSQL.sConnection, not on the ADO
            // connection oConn.
            using (System.Data.SqlClient.SqlConnection loCn = new System.Data.SqlClient.SqlConnection(loPubVar.oSQL.sConnection))
            {
                loCn.Open();
                using (System.Data.SqlClient.SqlCommand loCmd = new System.Data.SqlClient.SqlCommand(cProcName.Trim(), loCn))
                {
                    loCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    System.Data.SqlClient.SqlParameter loOut = null;
                    foreach (string[] laParam in aParams)
                    {
                        // Rows with no name are skipped, so unused slots in the parameter array do
                        // no harm.
                        if (laParam == null || laParam[0] == null || laParam[0].Trim().Length == 0)
                        {
                            continue;
                        }
                        string lcDir = (laParam[2] ?? "").Trim().ToUpper();
                        string lcType = (laParam[1] ?? "").Trim().ToUpper();
                        // The '@' is added once whether or not the name already has it.
                        // "adInteger" maps to Int and every other type to VarChar.
                        System.Data.SqlClient.SqlParameter loParam = new System.Data.SqlClient.SqlParameter("@" + laParam[0].Trim().TrimStart('@'),
                            lcType.Equals("ADINTEGER") ? System.Data.SqlDbType.Int : System.Data.SqlDbType.VarChar);
                        int lnSize;
                        // A size is set only for VarChar, and only when slot 3 holds a positive
                        // number.
                        if (!lcType.Equals("ADINTEGER") && int.TryParse(laParam[3], out lnSize) && lnSize > 0)
                        {
                            loParam.Size = lnSize;
                        }
                        if (lcDir.Equals("ADPARAMRETURNVALUE"))
                        {
                            loParam.Direction = System.Data.ParameterDirection.ReturnValue;
                        }
                        else if (lcDir.Equals("ADPARAMOUTPUT"))
                        {
                            loParam.Direction = System.Data.ParameterDirection.Output;
                        }
                        else if (lcDir.Equals("ADPARAMINPUTOUTPUT"))
                        {
                            loParam.Direction = System.Data.ParameterDirection.InputOutput;
                        }
                        // The last non-input parameter in the array is the fallback result;
                        // earlier ones are not read back.
                        if (loParam.Direction != System.Data.ParameterDirection.Input)
                        {
                            loOut = loParam;
                        }
                        // Return and output parameters get no value; input ones get slot 5, with
                        // null sent as "".
                        if (loParam.Direction != System.Data.ParameterDirection.ReturnValue && loParam.Direction != System.Data.ParameterDirection.Output)
                        {
                            loParam.Value = laParam[5] ?? "";
                        }
                        loCmd.Parameters.Add(loParam);
                    }
                    bool lbRow = false;
                    using (System.Data.SqlClient.SqlDataReader loRd = loCmd.ExecuteReader())
                    {
                        // The first column of the first row is the result whenever the procedure
                        // returns a row.
                        if (loRd.FieldCount > 0 && loRd.Read())
                        {
                            lcResult = loRd[0].ToString();
                            lbRow = true;
                        }
                    }
                    // Output and return values are filled only after the reader is closed, which
                    // is why they are read here, after its using block.
                    if (!lbRow && loOut != null)
                    {
                        lcResult = loOut.Value.ToString();
                    }
                }
            }
            return lcResult;
        }

        ///<summary>
        ///GetNextTSN - the sequence part of a transaction number (tsn): three digits at least.
        ///</summary>
        public static string GetNextTSN(int lnNext)
        {
            // For example, 7 gives "007", 1234 gives "1234" and -5 gives "-005".
            return lnNext.ToString("000");
        }

        ///<summary>
        ///GetOptionsFilter - the WHERE clause that a variable's options ask for (:FILcolumn op value).
        ///</summary>
        public static string GetOptionsFilter(string cVar, string cOptions, string cTable, string VerSetTable, string ReportType)
        {
            StringBuilder lcWhere = new StringBuilder();
            // Variables named ORG/... are org variables, and getOtherFilter treats their SCH_TYPE
            // filters differently.
            bool lbOrg = cVar.ToUpper().StartsWith("ORG/");
            foreach (string lcOption in (cOptions ?? "").Split(':'))
            {
                string lcFilter = getOtherFilter(lcOption.Trim(), cTable, lbOrg);
                if (lcFilter.Length > 0)
                {
                    // For example, "FILa=1:Y2:FILb=2" on table t gives " where (t.a=1) and
                    // (t.b=2)"; options that are not filters add nothing.
                    lcWhere.Append(lcWhere.Length == 0 ? " where " : " and ");
                    lcWhere.Append("(" + lcFilter + ")");
                }
            }
            return lcWhere.ToString();
        }

        ///<summary>
        ///GetRTFfromDB - the template text (column code) of a row of the table.
        ///</summary>
        public static string GetRTFfromDB(Command oCmd, int nLink, string cTable)
        {
            // Reads no extra column.
            return GetRTFandExtraFromDB(oCmd, nLink, cTable, null);
        }

        ///<summary>
        ///GetRTFandExtraFromDB - the template text (column code) of a row of the table; cExtra names
        ///  another column of the row on the way in and holds its value on the way out.
        ///</summary>
        public static string GetRTFandExtraFromDB(Command oCmd, int nLink, string cTable, StringBuilder cExtra)
        {
            // cExtra names the extra column on the way in and receives its trimmed value on the
            // way out; null or blank means code only.
            string lcExtra = cExtra == null ? "" : cExtra.ToString().Trim();
            Recordset loRS = new Recordset();
            try
            {
                loRS.Open("select code" + (lcExtra.Length > 0 ? ", " + lcExtra : "") + " from " + cTable + " where link = " + nLink, oCmd.ActiveConnection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (loRS.EOF)
                {
                    // A missing row and a COM error both come back as "Error: --" text instead of
                    // an exception.
                    return "Error: -- no " + cTable + " record " + nLink;
                }
                if (lcExtra.Length > 0)
                {
                    cExtra.Length = 0;
                    cExtra.Append(loRS.Fields[lcExtra].Value.ToString().Trim());
                }
                return loRS.Fields["code"].Value.ToString();
            }
            catch (COMException e)
            {
                return "Error: -- " + e.Message;
            }
            finally
            {
                // finally also runs after the returns above, so an open recordset is always
                // closed.
                if (loRS.State != (int)ObjectStateEnum.adStateClosed)
                    loRS.Close();
            }
        }

        ///<summary>
        ///addSubSelectColumn - the e-mail address column of a report: the variable named by EmailVar
        ///  (an rs_field), read from the driving table along the route EmailRoute; "" when there is none.
        ///</summary>
        public static string addSubSelectColumn(PublicVars loPubVar, string cEmailVar, string cEmailRoute, string OtherData)
        {
            // No e-mail variable, or one not found in rs_field, yields "", meaning no e-mail
            // column.
            if (cEmailVar == null || cEmailVar.Trim().Length == 0)
            {
                return "";
            }
            Recordset loRS = new Recordset();
            loRS.Open("select dbf_name, command from rs_field where full_name = '" + EscapeSqlLiteral(cEmailVar.Trim()) + "'", loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            if (loRS.EOF)
            {
                loRS.Close();
                return "";
            }
            string lcTable = loRS.Fields["dbf_name"].Value.ToString().Trim();
            string lcCommand = RemoveComments(loRS.Fields["command"].Value.ToString().Trim());
            loRS.Close();
            if (lcCommand.ToLower().StartsWith("lookup:"))
            {
                return LookupVariable(loPubVar, lcCommand, OtherData);
            }
            // A field on the driving table is its own SQL expression and needs no subquery.
            if (lcTable.ToUpper().Equals(loPubVar.cMaster.ToUpper()))
            {
                return lcCommand;
            }
            // Builds a correlated subquery. The driving table is aliased cMaster_e, the first
            // hop's " on cMaster." is rewritten to that alias, and the final "cMaster_e.link =
            // cMaster.link" ties it to the outer row. An empty joinType makes the joins inner.
            // "top 1" keeps the result to one value per row.
            return "select top 1 " + lcCommand + " from " + loPubVar.cMaster + " " + loPubVar.cMaster + "_e"
                + getOneJoin(loPubVar, loPubVar.cMaster, lcTable, (cEmailRoute ?? "").Trim(), "").Replace(" on " + loPubVar.cMaster + ".", " on " + loPubVar.cMaster + "_e.")
                + " where " + loPubVar.cMaster + "_e.link = " + loPubVar.cMaster + ".link";
        }

        ///<summary>
        ///relatedTables - whether a filter on one table applies to data of another (the same table, or one of its numbered copies).
        ///</summary>
        public static bool relatedTables(string cFilterTable, string cTable)
        {
            // Only the table part before a '.' counts, compared without regard to case.
            string lcA = (cFilterTable ?? "").Trim().ToUpper(), lcB = (cTable ?? "").Trim().ToUpper();
            if (lcA.IndexOf('.') > -1)
            {
                lcA = lcA.Substring(0, lcA.IndexOf('.'));
            }
            // TrimEnd removes all trailing 1, 2 and 3 characters, so "ADDRESS2.city" and
            // "ADDRESS12" both relate to "address". An empty filter table relates to nothing.
            return lcA.Length > 0 && (lcA.Equals(lcB) || lcA.TrimEnd('1', '2', '3').Equals(lcB));
        }

        ///<summary>
        ///hasLink - whether the table of a "table.column" has a link column of its own; pkName is the key column to use.
        ///</summary>
        public static bool hasLink(ref PublicVars loPubVar, string dbfName, out string pkName)
        {
            // dbfName must contain a '.'; without one, Substring(0, -1) throws.
            string lcTable = dbfName.Substring(0, dbfName.IndexOf(".")).Trim();
            pkName = "link";
            Recordset loRS = new Recordset();
            try
            {
                // "top 1 *" is enough because only the column list is read, and it is available
                // even when the table has no rows. resolveTableNames also records the table in
                // schemaTableList.
                loRS.Open(resolveTableNames("select top 1 * from " + lcTable, ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                for (int i = 0; i < loRS.Fields.Count; i++)
                {
                    if (loRS.Fields[i].Name.Trim().ToLower().Equals("link"))
                    {
                        return true;
                    }
                }
                // Without a link column, the first column is taken as the key.
                pkName = loRS.Fields.Count > 0 ? loRS.Fields[0].Name : "link";
                return false;
            }
            finally
            {
                loRS.Close();
            }
        }

        ///<summary>
        ///mergeImages - the pictures a merged value links to (INCLUDEPICTURE) embedded in the RTF; HTML output is left as it is.
        ///</summary>
        public static string mergeImages(string cText, string cOptions, ref PublicVars loPubVar)
        {
            // HTML output and online forms keep their picture links as they are; only RTF
            // containing INCLUDEPICTURE is changed.
            if (cText == null || cText.ToUpper().IndexOf("INCLUDEPICTURE") < 0 || !loPubVar.html_format.Equals("") || loPubVar.cType.Trim().ToUpper().Equals("OFORMS"))
            {
                return cText;
            }
            RTFImage loImage = new RTFImage(loPubVar.oSQL, loPubVar.virtualPath);
            // The ':' prefix lets RSZ match as the first option too. "Y2:RSZ150" passes 150, with
            // 96, to EmbedImageInRTF.
            Match loSize = Regex.Match(":" + (cOptions ?? ""), @":RSZ(\d+)", RegexOptions.IgnoreCase);
            if (loSize.Success)
            {
                return loImage.EmbedImageInRTF(cText, int.Parse(loSize.Groups[1].Value), 96);
            }
            return loImage.EmbedImageInRTF(cText);
        }

        ///<summary>
        ///includeTiff - a TIFF picture (which RTF readers do not show) linked by INCLUDEPICTURE is saved as PNG beside it and linked instead.
        ///</summary>
        public static string includeTiff(PublicVars loPubVar, string cVal)
        {
            // Matches a path ending in .tif or .tiff after INCLUDEPICTURE, allowing an escaped
            // quote. The PNG is written beside the TIFF with the same name, for example a.tif
            // becomes a.png.
            return Regex.Replace(cVal, "(?i)(INCLUDEPICTURE\\s+\\\\?\"?)([^\"\\\\]*?\\.tiff?)", m =>
            {
                string lcTiff = m.Groups[2].Value;
                string lcPng = System.IO.Path.ChangeExtension(lcTiff, ".png");
                try
                {
                    using (System.Drawing.Image loImg = System.Drawing.Image.FromFile(lcTiff))
                    {
                        loImg.Save(lcPng, ImageFormat.Png);
                    }
                    return m.Groups[1].Value + lcPng;
                }
                catch (Exception)
                {
                    return m.Value;
                }
            });
        }

        // The variables whose value variables.getValue makes.
        private static readonly string[] HardCodedVariables = { "AUDITOLD", "AUDITNEW", "AUDITTYTXT", "AUDITINST", "AUDITPIC", "ADMITHIST",
            "MEETRPT", "MEETRPTTBL", "MEETRPTGRP", "MEETTBLGRP", "PRIVRTF", "BOOKSSTMT", "INSSTMT", "BOOKSPTACT", "MEETINGS",
            "PRIVILEGE", "PRIV1YTXT", "PRIV2YTXT", "PRIV1YMEM", "PRIV2YMEM", "PRIV_ITEMS", "PVITEMSMEM", "PRIV_ITENT",
            "PRIVALL", "PRIVANOLEV", "PRIV_NAMEH", "PRIV_1_Y", "PRIV_1_N", "PRIV_2_Y", "PRIV_2_N", "PRIV_3_Y", "PRIV_3_N", "PRIV_2_Y_3", "PRIV_2_Y3T",
            "CGROUP-1", "CGROUP-2", "CGROUP-3", "CGROUP-4", "CGROUP-5", "CGROUP-6", "SS_NO", "PAT_SS_NO" };

        /// <summary>
        /// Matching ignores case and surrounding spaces. For example, "chklist12" qualifies, while
        /// "CHKLIST" without digits does not.
        /// </summary>
        public static bool IsHardCodedVariable(string cVar)
        {
            // CHKLISTn: the due date of step n of a checklist
            return Array.IndexOf(HardCodedVariables, (cVar ?? "").Trim().ToUpper()) > -1 || Regex.IsMatch((cVar ?? "").Trim(), @"^CHKLIST\d+$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Only these two names count, after trimming and ignoring case.
        /// </summary>
        public static bool IsSSN(string cVar)
        {
            string lcVar = (cVar ?? "").Trim().ToUpper();
            return lcVar.Equals("SS_NO") || lcVar.Equals("PAT_SS_NO");
        }

        ///<summary>
        ///IsChecklistVariable - checklist item variables (CL_, PR_, DR_ ... prefixed and _XX suffixed), merged by ProcessCheckListVariable.
        ///</summary>
        public static bool IsChecklistVariable(string cVar)
        {
            // The test is the _XX ending alone, after trimming and ignoring case.
            string lcVar = (cVar ?? "").Trim().ToUpper();
            return lcVar.EndsWith("_XX");
        }

        ///<summary>
        ///IsChecklistLineVariable - checklist item variables that print one line an item (comment, date, note, number, text, picture).
        ///</summary>
        public static bool IsChecklistLineVariable(string cVar)
        {
            // The ending must be one of the seven kinds after an underscore. "cl_dt_xx" qualifies,
            // while "cl_xx" does not.
            string lcVar = (cVar ?? "").Trim().ToLower();
            return lcVar.EndsWith("_xx") && Regex.IsMatch(lcVar, "_(cmt|dt|trfa|nt|nm|tx|img)_xx$");
        }

        ///<summary>
        ///checkFieldTableRights - false when the user may not see the variable's table or field (PublicVars.restrictedItems).
        ///</summary>
        public static bool checkFieldTableRights(PublicVars loPubVar, string[] aVar)
        {
            // Restricted items are loaded at most once per PublicVars, on first use, as the flag
            // records.
            if (!loPubVar.restrictedItemsLoaded)
            {
                loPubVar.loadRestrictedItems();
            }
            // With no restrictions loaded, or no table for the variable, everything is allowed.
            if (loPubVar.restrictedItems == null || loPubVar.restrictedItems.Count == 0 || aVar[1] == null)
            {
                return true;
            }
            string lcTable = aVar[1].Trim().ToLower();
            // The field is the token in slot 13, else the name in slot 0, cut at its first ':'.
            // For example, table "Address" and token "City:U" are checked as "address" and
            // "address,city".
            string lcField = (aVar[13] ?? aVar[0] ?? "").Trim().ToLower();
            if (lcField.IndexOf(":") > -1)
            {
                lcField = lcField.Substring(0, lcField.IndexOf(":"));
            }
            return !loPubVar.restrictedItems.Contains(lcTable) && !loPubVar.restrictedItems.Contains(lcTable + "," + lcField);
        }

        // An OPPE threshold holds up to three target groups separated by '|', each colorcode~low~high~description.
        private static string[] ThresholdGroup(string cThreshold, int nGroup)
        {
            // Groups are numbered from 1; any other number yields four empty strings.
            string[] laGroups = (cThreshold ?? "").Split('|');
            if (nGroup < 1 || nGroup > laGroups.Length)
            {
                return new string[] { "", "", "", "" };
            }
            // The appended "~~~" guarantees at least four parts. For example, group 2 of
            // "R~0~10~Low|G~10.01~~High" gives G, 10.01, "" and High.
            string[] laParts = (laGroups[nGroup - 1] + "~~~").Split('~');
            return new string[] { laParts[0].Trim(), laParts[1].Trim(), laParts[2].Trim(), laParts[3].Trim() };
        }

        private static int ThresholdGroupOfVar(string cVar)
        {
            // Only one digit is read, and the match is case-sensitive. A name without PR_TG gives
            // 0, which ThresholdGroup answers with empty parts.
            Match loMatch = Regex.Match(cVar ?? "", @"PR_TG(\d)");
            return loMatch.Success ? int.Parse(loMatch.Groups[1].Value) : 0;
        }

        ///<summary>
        ///applyThreshold - the color code of the target group whose range holds the number.
        ///</summary>
        public static string applyThreshold(string cNumber, string cThreshold)
        {
            double lnValue;
            // NumberStyles.Any with the invariant culture accepts '.' as the decimal point and
            // also allows signs, thousands separators and currency symbols. Text that is not a
            // number yields "".
            if (!double.TryParse(cNumber, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lnValue))
            {
                return "";
            }
            for (int i = 1; i <= 3; i++)
            {
                string[] laGroup = ThresholdGroup(cThreshold, i);
                double lnLow, lnHigh;
                bool lbLow = double.TryParse(laGroup[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lnLow);
                bool lbHigh = double.TryParse(laGroup[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out lnHigh);
                // A group needs a color and at least one parsable bound, and both bounds are
                // inclusive. Groups are tried 1 to 3 and the first fit wins: with "R~0~10|G~10~~",
                // 10 gives R and 50 gives G.
                if (laGroup[0].Length > 0 && (lbLow || lbHigh) && (!lbLow || lnValue >= lnLow) && (!lbHigh || lnValue <= lnHigh))
                {
                    return laGroup[0];
                }
            }
            return "";
        }

        public static string applyThresholdDescription(string cVar, string cThreshold)
        {
            // The description is the fourth part of the group that the PR_TGn in the variable name
            // picks.
            return ThresholdGroup(cThreshold, ThresholdGroupOfVar(cVar))[3];
        }

        public static string applyThresholdRange(string cVar, string cThreshold)
        {
            string[] laGroup = ThresholdGroup(cThreshold, ThresholdGroupOfVar(cVar));
            // The bounds are shown as written, not as parsed. For example, low 10 with no high
            // gives ">= 10", and both bounds give "0 - 10".
            if (laGroup[1].Length == 0 && laGroup[2].Length == 0)
            {
                return "";
            }
            if (laGroup[2].Length == 0)
            {
                return ">= " + laGroup[1];
            }
            if (laGroup[1].Length == 0)
            {
                return "<= " + laGroup[2];
            }
            return laGroup[1] + " - " + laGroup[2];
        }

        ///<summary>
        ///applyItemType - the name of an OPPE item's type ('U' an umbrella of other items, else an indicator).
        ///</summary>
        public static string applyItemType(string cVar, string cItemType)
        {
            // Only "U", ignoring case and spaces, is an umbrella; anything else, null included, is
            // an indicator.
            return (cItemType ?? "").Trim().ToUpper().Equals("U") ? "Umbrella" : "Indicator";
        }

        ///<summary>
        ///getRepVars - reads the variables (#name:options#, or #%~name:options~%# in online forms) of a
        ///  template into PublicVars.varList: 0 name (or "Error: ..."), 1 table, 2 SQL expression, 3 mask length,
        ///  4 data type, 5 subtotal expression, 8 the variable's own query, 9 its child in MergeData, 10 and 13 the
        ///  token, 11 "Y" to print the facility, 12 and 14 text around the value. A variable of another table than
        ///  the driving one is read through a MergeData child related to the driving table's link.
        ///</summary>
        public static string getRepVars(string cBuffer, PublicVars loPubVar, string FacilityRights, string VerSetTable, string OtherData, string ReportType)
        {
            System.Collections.Generic.List<string> laTokens = new System.Collections.Generic.List<string>();
            // Regular tokens cannot span lines or contain '#', and each match uses up both of its
            // '#', so "#a#b#c#" yields a and c, never b.
            string lcPattern = loPubVar.cType.Trim().ToUpper().Equals("OFORMS") ? "#%~(.*?)~%#" : "#([^#\\r\\n]*)#";
            foreach (Match loMatch in Regex.Matches(cBuffer ?? "", lcPattern))
            {
                string lcToken = loMatch.Groups[1].Value;
                // Tokens that differ only in case are merged, keeping the first spelling; blank
                // tokens are skipped.
                if (lcToken.Trim().Length > 0 && !laTokens.Exists(t => t.Equals(lcToken, StringComparison.OrdinalIgnoreCase)))
                {
                    laTokens.Add(lcToken);
                }
            }
            if (laTokens.Count == 0)
            {
                // A template without variables still gets one empty row, so callers can index
                // varList[0].
                loPubVar.varList = new string[1][] { new string[15] };
                return "";
            }
            loPubVar.varList = new string[laTokens.Count][];
            string lcMaster = loPubVar.cMaster.Trim();
            // When a work table other than the driving table is set, each child query reads only
            // the driving rows linked to it, through an inner join on link.
            string lcFrom = loPubVar.cTableName.Trim().Length == 0 || loPubVar.cTableName.Trim().ToUpper().Equals(lcMaster.ToUpper())
                ? lcMaster
                : loPubVar.cTableName.Trim() + " join " + lcMaster + " on " + lcMaster + ".link = " + loPubVar.cTableName.Trim() + ".link";
            Recordset loRS = new Recordset();
            for (int i = 0; i < laTokens.Count; i++)
            {
                string lcToken = laTokens[i];
                string lcName = lcToken.IndexOf(":") > -1 ? lcToken.Substring(0, lcToken.IndexOf(":")) : lcToken;
                string lcOptions = lcToken.IndexOf(":") > -1 ? lcToken.Substring(lcToken.IndexOf(":") + 1) : "";
                // Defaults: mask length "0", child index "-1" meaning no MergeData child, facility
                // flag "N", and the token in slots 10 and 13.
                string[] laVar = new string[15] { lcName.Trim(), "", "", "0", "", "", "", "", "", "-1", lcToken, "N", "", lcToken, "" };
                loPubVar.varList[i] = laVar;

                // The one recordset is reused for every variable, so every path closes it before
                // the next Open.
                loRS.Open("select dbf_name, command, rec_type from rs_field where full_name = '" + EscapeSqlLiteral(lcName.Trim()) + "'", loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                if (loRS.EOF)
                {
                    loRS.Close();
                    laVar[0] = "Error: " + lcToken;
                    continue;
                }
                laVar[1] = loRS.Fields["dbf_name"].Value.ToString().Trim();
                laVar[2] = RemoveComments(loRS.Fields["command"].Value.ToString().Trim());
                laVar[4] = loRS.Fields["rec_type"].Value.ToString().Trim().ToUpper();
                loRS.Close();
                // Slot 5 gets a float version of a money expression, and only when the command has
                // the lowercase text "convert(money".
                if (laVar[2].IndexOf("convert(money") > -1)
                {
                    laVar[5] = laVar[2].Replace("convert(money", "convert(float");
                }
                // Lookup variables fall through to AddChildTable below, so they get a MergeData
                // child like joined variables do.
                if (laVar[2].ToLower().StartsWith("lookup:"))
                {
                    laVar[8] = LookupVariable(loPubVar, i, OtherData);
                    laVar[1] = "LOOKUP";
                }
                else if (laVar[1].ToUpper().Equals(lcMaster.ToUpper()) || laVar[2].ToUpper().IndexOf("STORED_PROC:") > -1 || IsChecklistVariable(lcName))
                {
                    continue;
                }
                else
                {
                    // The joins are left joins along the route named in the options, so driving
                    // rows without related data still appear.
                    string lcJoins = getOneJoin(loPubVar, lcMaster, laVar[1], getRoute(lcOptions), " left");
                    string lcFilter = GetOptionsFilter(lcName, lcOptions, laVar[1], VerSetTable, ReportType);
                    // Variables of the version-set table also return that table's link as
                    // Link_Sub.
                    string lcSub = VerSetTable.Length > 0 && laVar[1].ToUpper().Equals(VerSetTable.ToUpper()) ? ", " + laVar[1] + ".link as Link_Sub" : "";
                    // Ordering by the driving link and then the table link keeps each driving
                    // row's related values together and in a fixed order.
                    laVar[8] = "Select " + lcMaster + ".link as Link_Child, " + laVar[2] + " as col1, " + laVar[1] + ".link as link" + lcSub
                        + " from " + lcFrom + lcJoins + lcFilter + " Order by " + lcMaster + ".link, " + laVar[1] + ".link";
                }
                // The children are named V0, V1 and so on by varList position and related by link.
                // On failure the error is returned at once, and later varList rows stay null.
                if (loPubVar.oMergeData.AddChildTable("V" + i, resolveTableNames(laVar[8], ref loPubVar), "link TO Link_Child") != 0)
                {
                    return "Error: " + loPubVar.oMergeData.GetErrorMessage();
                }
                // The new child's index is one less than the child count after adding it.
                laVar[9] = (loPubVar.oMergeData.GetChildCount() - 1).ToString();
            }
            return "";
        }

        ///<summary>
        ///Emailit - e-mails a letter to one address, with the letter (RTF, or PDF when the report asks for it) attached
        ///  as cFileName, or as the message itself when the format is HTML. Mail goes out as the configuration's mailSettings say.
        ///</summary>
        public static void Emailit(string cTo, string cSubject, string cMessage, string cFileName, string cRTF, PublicVars loPubVar, RSList oList, string cFormat)
        {
            // A blank recipient list sends nothing.
            if (cTo == null || cTo.Trim().Length == 0)
            {
                return;
            }
            using (System.Net.Mail.MailMessage loMail = new System.Net.Mail.MailMessage())
            {
                if (loPubVar.FromAddress.Trim().Length > 0)
                {
                    loMail.From = new System.Net.Mail.MailAddress(loPubVar.FromAddress.Trim());
                }
                // ';' and ',' both separate recipients, and empty pieces are skipped.
                foreach (string lcTo in cTo.Replace(";", ",").Split(','))
                {
                    if (lcTo.Trim().Length > 0)
                    {
                        loMail.To.Add(lcTo.Trim());
                    }
                }
                loMail.Subject = cSubject ?? "";
                if ((cFormat ?? "").Trim().ToUpper().StartsWith("HTML"))
                {
                    loMail.IsBodyHtml = true;
                    // RTF text is converted to HTML for the body; other text is taken as HTML
                    // already.
                    loMail.Body = cRTF.TrimStart().StartsWith("{\\rtf") ? new RTFDoc().RTFtoHTML(cRTF) : cRTF;
                }
                else
                {
                    loMail.Body = cMessage ?? "";
                    // The RTF goes out as bytes in the system's default ANSI code page.
                    byte[] laFile = System.Text.Encoding.Default.GetBytes(cRTF);
                    // PDF is used when the report asks for it or the file name ends in .pdf. The
                    // RTF is converted, and a missing name becomes "Letter.pdf".
                    if (loPubVar.PDF_Format || (cFileName ?? "").ToLower().EndsWith(".pdf"))
                    {
                        laFile = new SautinSoft.PdfMetamorphosis().RtfToPdfConvertByte(cRTF);
                        cFileName = System.IO.Path.ChangeExtension(cFileName ?? "Letter", ".pdf");
                    }
                    // A blank file name falls back to "Letter.rtf".
                    loMail.Attachments.Add(new System.Net.Mail.Attachment(new System.IO.MemoryStream(laFile), (cFileName ?? "").Trim().Length > 0 ? cFileName.Trim() : "Letter.rtf"));
                }
                new System.Net.Mail.SmtpClient().Send(loMail);
            }
        }

        ///<summary>
        ///Emailit - e-mails the report kept in TemporaryRTF (nLink) to the address of the e-mail column.
        ///</summary>
        public static void Emailit(string cTo, string cSubject, string cMessage, string cFileName, PublicVars loPubVar, RSList oList, string cFormat, int nLink)
        {
            string lcReport = "";
            Recordset loRS = new Recordset();
            // A missing TemporaryRTF row leaves the report empty, and the mail is still sent with
            // an empty letter.
            loRS.Open("select code from TemporaryRTF where link = " + nLink, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            if (!loRS.EOF)
            {
                lcReport = loRS.Fields["code"].Value.ToString();
            }
            loRS.Close();
            Emailit(cTo, cSubject, cMessage, cFileName, lcReport, loPubVar, oList, cFormat);
        }

    }
}
