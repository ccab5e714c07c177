/*
 * Holds the shared state for one report or letter run: the open ADODB connection with its commands
 * and recordsets, a SqlSelect helper, and many settings for filters, grouping, sorting, joins,
 * output and delivery. Call setConnect before anything that queries, and close once at the end;
 * close drops every connection object. loadRestrictedItems uses fac_cd, levelaccss and the
 * connection to build a sorted list of restricted tables and "table,field" keys in
 * restrictedItems.
 */
using System;
using System.Collections;
using ADODB;
using System.Web.Mail;
using System.Web;
using System.Runtime.InteropServices;
using System.Data.Sql;
using System.Data.SqlClient;
using TelvaVan;
using System.Collections.Generic;

namespace RennoZa
{
    public class PublicVars
    {
        /// <summary>
        /// Holds lower-case table names and "table,field" keys, filled by loadRestrictedItems and
        /// sorted there.
        /// </summary>
        public System.Collections.ArrayList restrictedItems;
        public bool restrictedItemsLoaded;
        
        /// <summary>
        /// oCmd and oCmd2 share this connection once setConnect has run; it is opened there, not
        /// here.
        /// </summary>
        public Connection oConn = new ConnectionClass();
        public Command oCmd = new CommandClass();
        public Recordset oRS = new RecordsetClass();
        public Command oCmd2 = new CommandClass();
        public Recordset oRS2 = new RecordsetClass();
        public Recordset oPostMasterRS = new RecordsetClass();

        public MergeData oMergeData = new MergeData();

        public int allDbfCnt = 0;
        public string cMaster = "";
        public string cMasterLink = "";
        public string sch_type = "";
        public string cTableName = "";
        public string RTFName = "";
        public bool EmailLetter;
        public string EmailSubject = "";
        public string EmailMessage = "";
        public string otherData = "";
        public string currentVar = "";
        public string ServerNm = "";
        public int BlankLines = 0;
        public int Group_Subtotal = 0;
        /// <summary>
        /// Three separate name-to-total maps, one for each group level.
        /// </summary>
        public Dictionary<string, float> groupSum1 = new Dictionary<string, float>();
        public Dictionary<string, float> groupSum2 = new Dictionary<string, float>();
        public Dictionary<string, float> groupSum3 = new Dictionary<string, float>();
        public int AppFilt = 0;
        public bool ignoreGrouping;
        public bool printed;
        public bool no_let_label;
        public string html_format = "";
        public string linkVar = "";
        public string[] Group1 = new string[6];
        public bool isSortChklist;
        public string[] Group2 = new string[7];
        public string[] Group3 = new string[7];
        public int GroupSp = 0;
        public bool Disp_Filters, Rep_Filter_On;
        public string Rep_Filter_Content = "";
        public string DatabaseNm = "";
        /// <summary>
        /// allDbf, lasub_dbf, linkList, linkfrom and FromDbf are used together as parallel arrays:
        /// one index describes one join, with its source table, joined table, alias and the link
        /// columns on each side.
        /// </summary>
        public string[] allDbf = new string[1];
        public string[] lasub_dbf = new string[1];
        public string[] linkList = new string[1];
        public string[] linkfrom = new string[1];
        //' This list includes master files that need to be accessed
        public ArrayList joinToList = new ArrayList();
        public string[] routeCode = new string[1];
        public bool[] FacilityExists = new bool[1];
        //' for computations in Worklist            
        public bool PrintFacInGlobalMode = false;
        //'Used for finding information from the l_rs_real                         
        //'table(filter, grouping and sorting information)
        public string l_rs_real = "";
        public string l_syslogin = "";
        public string FacilityRights = "";
        public variables ReVar = new variables();
        public bool autofax;
        public bool autoemail;
        public bool autoelec;
        public string cType = "";
        public string fac_cd = "";
        public string RTFPath = "";
        public string ReportType = "";
        public string FromAddress = "";
        public string[] FromDbf = new string[1];
        /// <summary>
        /// Each row has 15 slots. In RSList, slot 0 is the column alias suffix, slot 1 the table
        /// the value comes from, and slot 2 the column expression.
        /// </summary>
        public string[][] varList = new string[1][] { new string[15] };
        public string stmtdate = "";
        public string fromStmt = "";
        public string patInsCo = "";
        public string insLinkList = "";
        public string markedBilled = "";
        public string reviewerList = "";
        public string reviewerSYSList = "";
        public string CHRG1PROV = "";
        /// <summary>
        /// Quote, comma, quote, used as the separator between quoted values.
        /// </summary>
        public string delimiter = "\",\"";
        public int nFiltType = 0;
        public int nFilter = 0;
        public string[][] joins = new string[1][] { new string[2] };
        public string[][] FilterVars = new string[1][] { new string[7] };
        public string[][] SortVars = new string[1][] { new string[4] };
        public string SortCols = "";
        public string LabVars = "";
        public string FaxVar = "";
        public string EmailVar = "";
        public int Faxit = 0;
        public int Total_Column;
        public string Disp_Percent = "";
        public string[][] Var_Dates = new string[1][] { new string[2] };
        public string ExportTargetType = "";
        public string gcSrvMaster = "";
        public string gcDBMaster = "";
        public string FaxText = "";
        public string FaxDate = "";
        public string FaxTime = "";
        /// <summary>
        /// Carriage return, tab and line feed, kept as fields so they can be used in string
        /// building.
        /// </summary>
        public char chr13 = '\r';
        public char chr9 = '\t';
        public char chr10 = '\n';
        public int mergeSortCount = 0;
        //' default = false - exclude not specified records
        public bool inclNotSpecified = false;
        //' default = true - put row of totals at top of worklist
        public string topbottom = "T";
        public string[] CalendarVars = new string[5];
        public string PrivRTFbetweenRows = "";
        public string PrivRTFHeader = "";
        public string PrivRTFFooter = "";
        public string PrivRTFRow = "";
        public bool IgnoreCheckHTML;
        public bool UserInGlobalMode = false;
        public string levelaccss = "";
        public SqlSelect oSQL = new SqlSelect();
        /// <summary>
        /// -1 marks that no template has been chosen.
        /// </summary>
        public int l_template = -1;
        public bool PDFTemplate;
        public string templateTbl = "Templates";
        public bool PDF_Format;
        public string SchemaName = "";
        public string StoredProcName = "";
        public Dictionary<int, string> schemaTableList = new Dictionary<int, string>();
        public string connectionString = "";
        public string emailFormat = "";
        public string virtualPath = "";

        /// <summary>
        /// Only the first three of the four SortVars slots are set to empty strings; slot 3 stays
        /// null.
        /// </summary>
        public PublicVars()
        {
            SortVars[0][0] = "";
            SortVars[0][1] = "";
            SortVars[0][2] = "";
            restrictedItems = new System.Collections.ArrayList();
            restrictedItemsLoaded = false;
        }

        /// <summary>
        /// Both connections point at the same server and database: the SqlSelect helper builds its
        /// own connection string, copied into connectionString, while the ADODB connection uses the
        /// string from GenFunc.GetConnectString.
        /// </summary>
        public virtual void setConnect(string cServer, string cDB)
        {
            ServerNm = cServer;
            DatabaseNm = cDB;
            oSQL.InitializeSqlAuth(cServer, cDB);
            connectionString = oSQL.sConnection;

            string oConnStr = GenFunc.GetConnectString(cServer, cDB);

            oConn.ConnectionString = oConnStr;
            oConn.Open(oConnStr, "", "", 0);
            oCmd.ActiveConnection = oConn;
            //' Command and variables get set when run queries
            //' to remove possible timeout
            oCmd.CommandTimeout = 0;
            oCmd2.ActiveConnection = oConn;
            oCmd2.CommandTimeout = 0;
        }

        /// <summary>
        /// Each Close sits in its own try, so a recordset that was never opened, and so throws a
        /// COMException, does not keep the rest from being closed.
        /// </summary>
        public virtual void close()
        {
            //'..Close recordsets and connections to databases
            try
            {
                oRS.Close();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
            }
            try
            {
                oRS2.Close();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
            }
            try
            {
                oPostMasterRS.Close();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
            }

            try
            {
                oConn.Close();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
            }
            // After the references are set to null this instance cannot reconnect; setConnect
            // would fail on the null oConn, so a fresh PublicVars is needed.
            oRS = null;
            oRS2 = null;
            oPostMasterRS = null;
            oCmd = null;
            oCmd2 = null;
            oConn = null;
            oSQL = null;
        }

        /// <summary>
        /// Uses the login link already stored in l_syslogin.
        /// </summary>
        public virtual void loadRestrictedItems()
        {
            loadRestrictedItems(l_syslogin);
        }

        /// <summary>
        /// Builds the list in two parts: field-level keys for the user at the current facility,
        /// then whole tables whose security position in levelaccss is "N". The flag is set first
        /// and the list is replaced, so reloading discards earlier entries. This local oRS hides
        /// the oRS field, so the shared recordset is left alone.
        /// </summary>
        public virtual void loadRestrictedItems(string userLink)
        {
            restrictedItemsLoaded = true;
            Recordset oRS = new Recordset();
            restrictedItems = new System.Collections.ArrayList();    
            string sql = "";
            // A null or empty link skips the field query, and only table-level items can be added.
            if (userLink != null && !userLink.Equals(""))
            {
                int userLinkNum = 0;
                // A link that does not parse as a number leaves userLinkNum at 0, so the query
                // still runs with 0.
                int.TryParse(userLink, out userLinkNum);
                sql = "select dbf_name, field_name from syslogin_fields where l_syslogin = " + userLinkNum + " and r = 0 and fac_cd = '" + (fac_cd ?? "").Replace("'", "''") + "'";
                oRS.Open(sql, oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                while (!oRS.EOF)
                {
                    // Keys are trimmed and lower-cased, for example "RF_DOC " and "Name" become
                    // "rf_doc,name".
                    string key = oRS.Fields["dbf_name"].Value.ToString().Trim().ToLower() + "," + oRS.Fields["field_name"].Value.ToString().Trim().ToLower();
                    restrictedItems.Add(key);
                    oRS.MoveNext();
                }
                oRS.Close();
            }

            // levelaccss is read as one character per security position, so its length caps which
            // rs_area rows are read.
            if (levelaccss != null && !levelaccss.Equals(""))
            {
                //Fixed changing order of database to get proper field result on conditional statement
                sql = "select dbf_name, security from rs_area where security > 0 and security <= " + System.Convert.ToString(levelaccss.Length) + "order by dbf_name";
                // oCmd.ActiveConnection was set to oConn in setConnect, so this runs on the same
                // connection as the field query.
                oRS.Open(sql, (Connection)oCmd.ActiveConnection, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);

                while (!oRS.EOF)
                {
                    // security is 1-based, so security 1 reads the first character of levelaccss;
                    // for example levelaccss "YNY" with security 2 gives "N".
                    int i = int.Parse(oRS.Fields["security"].Value.ToString()) - 1;
                    // The match ignores case, so "n" also restricts. Position 38 is never treated
                    // as restricted.
                    if (levelaccss.Substring(i, 1).ToUpper().Equals("N") && i != 38)
                    {
                        restrictedItems.Add(oRS.Fields["dbf_name"].Value.ToString().Trim().ToLower());
                    }
                    oRS.MoveNext();
                }

                // The second pass walks the same rows again and, for each row whose position is
                // not "N", removes one matching table entry. This lets a table stay open when one
                // of its positions grants access.
                oRS.MoveFirst();
                //*** Fix for nested dbfs.
                //*** Removes DBFS from the restricted item array that have a nested section that 
                //*** has been granted access.
                //*** Example: RF_SGRPT, RF_SACT
                while (!oRS.EOF)
                {
                    int i = int.Parse(oRS.Fields["security"].Value.ToString()) - 1;
                    if (levelaccss.Substring(i, 1).ToUpper().Equals("N") && i != 38)
                    {
                        
                    }
                    else
                    {
                        // ArrayList.Remove takes out only the first equal entry and does nothing
                        // if none is present.
                        restrictedItems.Remove(oRS.Fields["dbf_name"].Value.ToString().Trim().ToLower());
                    }
                    
                    oRS.MoveNext();
                }

                oRS.Close();
            }

            oRS = null;
            // Sorts the whole list, field keys and table names together, in ascending order.
            restrictedItems.Sort();
        }
    }
}
