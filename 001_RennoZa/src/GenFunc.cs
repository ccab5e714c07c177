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
                lcTempName = lcTempName.Replace('-', '_'); //replace all fix
                DateTime ldNow;
                ldNow = new DateTime();
                double g = SupportClass.Random.NextDouble();// Random double between 0.0 and 1.0
                string h = Convert.ToString(g);
                string temp = ldNow.ToString().Replace('/', ' ') + "X" + h.Substring(4, 4);
                temp = temp.Replace(':', ' ');
                temp = temp.Replace(' ', '_');
                temp = temp.Replace('-', '_');
                while (temp.IndexOf('_') > -1)
                {
                    temp = temp.Substring(0, temp.IndexOf('_')) + temp.Substring(temp.IndexOf('_') + 1);
                }
                return lcTempName.Trim() + "_" + temp.Trim();
            }

        }

        public static string getRoute(String lcOptions)
        {
            String routeInOptions = "";

            lcOptions = ":" + lcOptions.ToUpper();
            Regex aRX = new Regex("(?si):e\\s*'(?<route>.*?)'");
            Match aMatch = aRX.Match(lcOptions);
            if (aMatch.Success)
            {
                routeInOptions += aMatch.Groups["route"];
            }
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
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }
        public static string getOneJoin(PublicVars loPubVar, string fromTable, string toTable, string route, string joinType)
        {
            ADODB.Recordset loRsTmp1 = new Recordset();
            System.Text.StringBuilder lcReturn = new System.Text.StringBuilder(5000);
            string lcSQL;
            lcReturn.Append(" ");
            string lcTable = fromTable;
            lcSQL = "select link_from, sub_dbf, link_to,fac_cd_exists  from rs_sprel where dbf_name = '" +
                         EscapeSqlLiteral(fromTable) + "' and to_dbf = '" + EscapeSqlLiteral(toTable) + "' and route = '" + EscapeSqlLiteral(route) + "' order by ord";

            loRsTmp1.Open(lcSQL, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            while (!loRsTmp1.EOF)
            {
                lcReturn.Append(joinType + " join " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim());
                lcReturn.Append(" on " + lcTable + "." + loRsTmp1.Fields["link_from"].Value.ToString().Trim() + " = ");
                lcReturn.Append(loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + "." + loRsTmp1.Fields["link_to"].Value.ToString().Trim() + " ");

                //facility is used

                if (bool.Parse(loRsTmp1.Fields["fac_cd_exists"].Value.ToString()) && !loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim().ToUpper().Equals("DR_CHK"))
                {
                    lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in (" + loPubVar.FacilityRights + ") ");
                }
                else if (bool.Parse(loRsTmp1.Fields["fac_cd_exists"].Value.ToString()) && loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim().ToUpper().Equals("DR_CHK"))
                {
                    string lcTmp = loPubVar.levelaccss;
                    string lcTmpV = lcTmp.Substring(37, 1);
                    if (lcTmpV.CompareTo("Y") == 0)
                    {
                        if (!loPubVar.FacilityRights.Equals(""))
                            lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in (" + loPubVar.FacilityRights + ", '') ");
                        else
                            lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in ('') ");
                    }
                    else
                    {
                        lcReturn.Append(" and " + loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim() + ".fac_cd in (" + loPubVar.FacilityRights + ") ");
                    }

                }
                lcTable = loRsTmp1.Fields["sub_dbf"].Value.ToString().Trim();
                loRsTmp1.MoveNext();
            }
            loRsTmp1.Close();
            loRsTmp1 = null;
            return lcReturn.ToString();
        }
        public static void getJoins(PublicVars loPubVar, string lcOptions)
        {
            getJoins(loPubVar, lcOptions, false);
        }
        public static void getJoins(PublicVars loPubVar, string lcOptions, bool routesInOtherData)
        {
            string lSubCall = "", lTo_dbf = "";
            string lastDbf = "", lastDbfTo = "", lcLinkTo = "", lcLinkFrom = "", lcFacFrom = "";
            string fromWhichRow = "******";//this makes a buffer of spaces so that we have fromWhichRow be different for the 2nd time around.
            string route = "";
            bool lFac_cd_exists = false;
            int loIndex = 999999;
            int j = 999999;


            bool matchFound;
            ADODB.Recordset aComm = new ADODB.Recordset();
            aComm.CacheSize = 100;
            //this filters by the ChecklistLines.otherData remaining records
            //routesInOtherData indicates that we are tapping ChecklistLines.routeCode in loPubVar.otherData
            //  we are merging the text variations into one checklist type field
            string routeOption = "";
            if (loPubVar.otherData.Length > 0)
            {
                if (routesInOtherData)
                {
                    aComm.Open("Select Distinct LINK_TO, TO_DBF, LINK_FROM, SUB_DBF, ORD, FAC_CD_EXISTS, route from RS_SPREL where DBF_NAME = '" + EscapeSqlLiteral(loPubVar.cMaster) + "' AND (" + loPubVar.otherData + ") order by TO_DBF, route, ORD",
                                loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                }
                else
                {
                    /// Get Route from options or map $ for default route
                    routeOption = getRoute(lcOptions);
                    aComm.Open("Select Distinct LINK_TO, TO_DBF, LINK_FROM, SUB_DBF, ORD, FAC_CD_EXISTS, route from RS_SPREL where DBF_NAME = '" + EscapeSqlLiteral(loPubVar.cMaster) + "' AND (" + loPubVar.otherData + ") and route = '" + EscapeSqlLiteral(routeOption) + "' order by TO_DBF,ORD",
                                loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    if (routeOption.Length > 0 && aComm.BOF && aComm.EOF)
                    {
                        aComm.Close();
                        aComm.Open("Select Distinct LINK_TO, TO_DBF, LINK_FROM, SUB_DBF, ORD, FAC_CD_EXISTS, route from RS_SPREL where DBF_NAME = '" + EscapeSqlLiteral(loPubVar.cMaster) + "' AND (" + loPubVar.otherData + ") and route = '' order by TO_DBF,ORD",
                                    loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                    }
                }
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
                            route = "";
                        }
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
                        j = 999999;
                        lSubCall = aComm.Fields["SUB_DBF"].Value.ToString().Trim();

                        lcLinkTo = LookupSprelVariable(loPubVar, aComm.Fields["LINK_TO"].Value.ToString().Trim());
                        lcLinkFrom = aComm.Fields["LINK_FROM"].Value.ToString().Trim();
                        lFac_cd_exists = bool.Parse(aComm.Fields["fac_cd_exists"].Value.ToString().Trim());
                        matchFound = false;
                        if (int.Parse(aComm.Fields["ORD"].Value.ToString()) < 2)//The order will always be the same 1, 2, 3...
                        {
                            loIndex = 999999;
                            for (int i = 0; i < loPubVar.allDbfCnt; i++)
                            {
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
                            try
                            {
                                loPubVar.routeCode[j] = route;
                            }
                            catch (Exception)
                            {
                            }
                            loPubVar.allDbfCnt++;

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
            string lcOtherData = Misc.Back(OtherData);
            SERVER = QueryOtherData(lcOtherData, "SERVER");
            if (SERVER.Length == 0)
            {
                SERVER = QueryOtherData(OtherData, "SERVER");
                lcOtherData = OtherData;
            }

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
            String Return = "";
            // Index to position of token in the OtherData string
            int nIndex = OtherData.ToUpper().IndexOf("^" + token.ToUpper().Trim() + "~");
            if (nIndex > -1)
            {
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
                            cVar_name = cLetter.Substring(0, o);
                            cLetter = cLetter.Substring(o + 3);
                            n = cLetter.IndexOf("#%~");
                            try
                            {
                                cPrivateDoc.Append(mergeVarData(cVar_name, loPubVar, VerTableLink, VerSetTable, OtherData, lcLetRefNo, ReportType, FacilityRights, sumRow, whichGroup, recNo));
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
            }
            else //It's a regular form

            {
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
                            varOptList = varList.Substring(varList.IndexOf(":") + 1);
                            varList = varList.Substring(0, varList.IndexOf(":"));
                        }
                        char[] delimiter = new char[] { ':' };
                        int optionCnt = varOptList.Split(delimiter).Length;
                        bool imageInList = false;
                        if (IsChecklistLineVariable(varList) && (optionCnt == 2 || optionCnt == 3 && cVar_name.ToLower().IndexOf(":c") > 0
                         && cVar_name.ToLower().IndexOf(":c") > cVar_name.ToLower().IndexOf(":y")))
                        {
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
                            varOptList += ": ";//trick, this allows user to enter 1 less delimiter
                            cLetter = mergeImages(ProcessCheckListVariable(loPubVar, AFind(loPubVar.varList, cVar_name, 10), cVar_name, varOptList,
                                                           OtherData, ReportType, FacilityRights, " #" + cVar_name + "# " + cLetter), varOptList,
                                                           ref loPubVar);
                            if (cLetter.StartsWith("Error"))
                                cLetter = "Error in Var" + cLetter.Substring(cVar_name.Length + 9);
                            else if (cLetter.StartsWith(" #" + cVar_name + "# "))
                                cLetter = cLetter.Substring(cVar_name.Length + 4);
                            continue;
                        }

                        if (cVar_name.ToUpper().IndexOf("PRIVILEGE") > -1)
                        {

                            if (cVar_name.ToUpper().IndexOf(":IHEADER") > -1)
                            {
                                //this gets everything that went before the # and removes the last cell and row tags from cPrivateDoc.
                                cRTF = cPrivateDoc.ToString();
                                cPrivateDoc.Length = 0;
                                loPubVar.PrivRTFbetweenRows = cRTF.Substring(cRTF.LastIndexOf("\\cell }\\pard") + 7, cRTF.Length - cRTF.LastIndexOf("\\cell }\\pard") - 7);
                                loPubVar.PrivRTFRow = cLetter.Substring(0, cLetter.IndexOf("\\cell"));
                                bool moreClms = false;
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
                                loPubVar.PrivRTFHeader = cRTF.Substring(cRTF.IndexOf(@"\trowd"), (cRTF.LastIndexOf("\\cell }") + 7) - cRTF.IndexOf(@"\trowd"));
                                loPubVar.PrivRTFFooter = cLetter.Substring(cLetter.LastIndexOf("\\cell }\\pard") + 7,
                                   (cLetter.IndexOf("\\row }\\pard ") + 12) - (cLetter.LastIndexOf("\\cell }\\pard") + 7));
                                cLetter = cLetter.Substring(cLetter.IndexOf("\\row }\\pard ") + 11);
                                cRTF = cRTF.Substring(0, cRTF.IndexOf(@"\trowd"));
                                cPrivateDoc.Append(cRTF); //this is everything before \trowd
                            }
                        }
                        try
                        {
                            cLetName = mergeVarData(cVar_name, loPubVar, VerTableLink, VerSetTable, OtherData, lcLetRefNo,
                                                           ReportType, FacilityRights, sumRow, whichGroup, recNo);
                            recNo++;
                            if (cLetName.IndexOf("Error:") == 0)
                            {
                                cLetter = "#" + cLetter;
                                if (cVar_name != "")
                                    cLetName = "#" + cLetName;
                            }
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

            cPrivateDoc.Append(cLetter);
            return cPrivateDoc.ToString();

        }
        public static string eachLetter(string cLetter, PublicVars loPubVar, string VerTableLink,
              string VerSetTable, string OtherData, string lcLetRefNo, string ReportType, string FacilityRights)
        {
            return eachLetter(cLetter, loPubVar, VerTableLink, VerSetTable, OtherData, lcLetRefNo, ReportType, FacilityRights, false, 0);
        }
        private static string LookupSprelVariable(PublicVars loPubVar, string Cmd)
        {
            string strReturn = "";

            if (Cmd.ToUpper().IndexOf("#PATINSCO#") > 0)
            {
                strReturn = Cmd.ToUpper().Replace("#PATINSCO#", loPubVar.patInsCo);
                return strReturn;
            }
            return Cmd;
        }
        private static string LookupVariable(PublicVars loPubVar, int tnIndex, string OtherData)
        {
            string lcCommand2 = "", lcCommand = "", lcLookFrom = "", lcField, lcValue = "";
            int nAt, nIndex;

            lcCommand = loPubVar.varList[tnIndex][2].Trim();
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
                        return "Error in Var:" + loPubVar.varList[tnIndex][0];
                    }
                }
                else
                {
                    return "Error in Var:" + loPubVar.varList[tnIndex][0];
                }
            }

            lcCommand2 += lcCommand;
            if (loPubVar.cMaster.ToUpper().Equals("DR_CHKLIST".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("PEER_REVIEW".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("DR_ITEMS_CHKLIST".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("WORKFLOW".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("CHAIRPORTAL".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("DR_ADDR_CHKLIST".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("VORGANIZATIONS".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("ORG_ADDRESS".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("PVGRANTS".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("POP_SURVEY".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("OUTBOUND_TRACK".ToUpper()) || loPubVar.cMaster.ToUpper().Equals("PAT_SAFETY".ToUpper()))
            {
                lcCommand2 = "Select distinct " + loPubVar.cTableName + ".link as Link_Child, isnull((" + lcCommand2 + "), '') as col1  from " + loPubVar.cTableName;
            }
            else if (!loPubVar.cTableName.Equals(""))
            {
                lcCommand2 = "Select " + loPubVar.cTableName + ".link as Link_Child, isnull((" + lcCommand2 + "), '') as col1  from " +
         loPubVar.cTableName;

            }
            else
            {
                lcCommand2 = "isnull((" + lcCommand2 + "), '')";
            }

            return lcCommand2;
        }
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
        private static string getOtherFilter(string tcOptions, string cTable, bool orgvariable)
        {
            string TO_strCmd = "", lcCmd = "", lcMCmd = "";
            if (tcOptions.Length >= 3)
            {
                if (tcOptions.Substring(0, 3).ToUpper().Equals("FIL".ToUpper()))
                {
                    tcOptions = tcOptions.Trim();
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
                        if (orgvariable && (cTable.ToUpper().Equals("address".ToUpper()) || cTable.ToUpper().Equals("address2".ToUpper())) && lcCmd.ToUpper().IndexOf("SCH_TYPE") > -1)
                            lcMCmd = "dr_sch_type " + lcCmd.Substring(lcCmd.ToUpper().IndexOf("SCH_TYPE") + 8);
                        else
                            lcMCmd = cTable + "." + lcCmd;
                    }
                }
            }
            return lcMCmd;
        }


    }
}
