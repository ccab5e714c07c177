/*
 * Runs SQL Server work for callers that hold one SqlSelect instance. The instance keeps the
 * server, database, connection string and timeouts, and its methods run queries, non-queries,
 * stored procedures and image updates through SqlClient or, in the older overloads, through ADODB
 * recordsets. Before most statements run, their text is rewritten by string parsing: ss_no,
 * password, ccno, creditcard and ccowtoken literals become AES hex, and getdate() calls become a
 * quoted local time shifted by an offset cached per server and database in static arrays. Values
 * read back are decrypted in the returned DataTable or recordset. The _Audit wrappers read the
 * affected rows before an UPDATE or DELETE, run the statement, then insert audit rows built from
 * those old values and the statement text, mostly swallowing audit errors. Initialize, or a method
 * that takes a server and database and initializes lazily, has to run before the overloads that
 * use only the stored settings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using ADODB;
using AlneVia;
using System.Reflection;
using System.Security;
using System.Security.Principal;

namespace TelvaVan
{
    /// <summary>
    /// SqlSelect is the class that is used to access SQL data from Borland
    /// applications.  This class exposes three fields, sDatabase,
    /// sServer, and sConnection.
    /// 
    /// The sConnection field can also be used as the connection string
    /// of an OleDB connection.  For example:
    /// 
    /// ADOConnection1.ConnectionString:=SqlSelect1.sConnection;
    /// ADOConnection1.LoginPrompt:=false;
    /// ADOConnection1.KeepConnection:=true;
    /// ADOConnection1.Open;
    /// 
    /// After this code, ADOQuery objects connected to ADOConnection1 can
    /// be initialized.
    /// 
    /// </summary>

    [Serializable()]
    public class SqlSelect : System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Server name written into the SQL-login connection string, or the raw value given to
        /// InitializeSqlAuth for integrated security. Joined with sDatabase it is the cache key in
        /// useTimeZone, and many methods call Initialize when it is null or blank.
        /// </summary>
        public string sServer;
        /// <summary>
        /// Database name used as the Initial Catalog; together with sServer it keys the time zone
        /// cache.
        /// </summary>
        public string sDatabase;
        /// <summary>
        /// An empty string marks the connection string as not yet built. ExecCommand2,
        /// SimpleSelect, UpdateTable, Insert_Record and the audit writers test for "" and fill it
        /// from GetConnectString with type 1, which leaves out the OLE DB Provider keyword that
        /// SqlConnection does not accept.
        /// </summary>
        public string sConnection = "";
        /// <summary>
        /// Seconds; used only by the integrated-security branch of InitializeSqlAuth, where it
        /// becomes the Connection Timeout.
        /// </summary>
        public int iConnectTimeout = 30;
        /// <summary>
        /// Seconds. The SQL-login branch of InitializeSqlAuth also writes this value as the
        /// Connection Timeout. ExecuteSql, SimpleSelect(string), SelectIntoDataSet and useTimeZone
        /// apply it to their commands, while ExecCommand2, UpdateTable, UpdateBinary and
        /// Insert_Record use a fixed 360.
        /// </summary>
        public int iCommandTimeout = 300;

        // These class variables allow the time zone offset value
        // to be cached across web pages on the Mellavex Server.
        // The arrays are never cleared but will almost certainly never
        // contain more than a handful of items.
        public static int[] glTimeZoneOffset = new int[1000];
        /// <summary>
        /// Parallel to glTimeZoneOffset by index: slot n holds sServer + sDatabase and
        /// glTimeZoneOffset[n] the hours added to local time for that pair. Both arrays are static,
        /// so every SqlSelect in the AppDomain shares one cache, and useTimeZone finds a pair with
        /// Array.IndexOf on this array.
        /// </summary>
        public static string[] gsTimeZoneServerDB = new string[1000];
        /// <summary>
        /// Next free slot in the two cache arrays; useTimeZone takes it for a new pair and
        /// increments it, and nothing in this class resets it.
        /// </summary>
        public static int giTimeZoneIndex = 0;

        /// <summary>
        /// Reported as the Version entry by GetVersion.
        /// </summary>
        private const String ECHOVERSION = "5.0";
        /// <summary>
        /// Table name to the column whose value labels each change in the set-based audit SQL.
        /// Built on first use by LoadUpdateAuditDescriptions and not serialized. StringDictionary
        /// treats keys case-insensitively, so lookups ignore case.
        /// </summary>
        private StringDictionary UpdateAuditDescriptions;
        /// <summary>
        /// Table name to a SQL expression yielding dr_id for the audit row. The expressions refer
        /// to the UpdatedLink and RoutingColumn aliases produced by BuildAuditInsertForUpdate, so
        /// they only make sense inside that generated statement.
        /// </summary>
        private StringDictionary UpdateAuditDrIdLocations;
        /// <summary>
        /// Table name to a SQL expression yielding the patient link, used when the table has no
        /// l_patient column of its own; the expressions use the UpdatedLink alias.
        /// </summary>
        private StringDictionary UpdateAuditPatLinkLocations;

        /// <summary>
        /// Leaves every field at its initializer: sConnection is empty and sServer and sDatabase
        /// are null until Initialize or InitializeSqlAuth runs, or until a method taking a server
        /// and database initializes lazily.
        /// </summary>
        public SqlSelect()
        {
        }

        // Implement ISerializable, so we can pass the SqlSelect class between App Domains.
        public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                                          System.Runtime.Serialization.StreamingContext context)
        {
            // Only the five connection settings cross AppDomain boundaries; the audit dictionaries
            // are left out and rebuilt lazily by the Load methods on the receiving side.
            if (info == null)
                throw new System.ArgumentNullException("info");

            // These names are the keys the deserialization constructor reads back; renaming one
            // side alone makes GetValue throw when the object is deserialized.
            info.AddValue("sServer", sServer);
            info.AddValue("sDatabase", sDatabase);
            info.AddValue("sConnection", sConnection);
            info.AddValue("iConnectTimeout", iConnectTimeout);
            info.AddValue("iCommandTimeout", iCommandTimeout);

        }

        // Implement ISerializable, so we can pass the SqlSelect class between App Domains.
        protected SqlSelect(System.Runtime.Serialization.SerializationInfo info,
                            System.Runtime.Serialization.StreamingContext context)
        {

            if (info == null)
                throw new System.ArgumentNullException("info");

            // Restores the same five values by name and type; the audit dictionaries start null
            // and load on demand.
            sServer = (string)info.GetValue("sServer", typeof(string));
            sDatabase = (string)info.GetValue("sDatabase", typeof(string));
            sConnection = (string)info.GetValue("sConnection", typeof(string));
            iConnectTimeout = (int)info.GetValue("iConnectTimeout", typeof(int));
            iCommandTimeout = (int)info.GetValue("iCommandTimeout", typeof(int));

        }

        /// <summary>
        /// A server value starting with "/" is treated as a virtual path: SQLAuthHelper turns it
        /// and sDatabase into an authentication string and a database string, which then go to
        /// InitializeSqlAuth. Any other value is passed through unchanged. Either way sServer,
        /// sDatabase and sConnection are overwritten. The "/" test calls StartsWith on the
        /// argument, so a null server throws.
        /// </summary>
        public void Initialize(string sServer, string sDatabase)
        {

            // Determine whether this is using SQL based authentication or regular authentication
            // Because this is very deep in the code, there is a high liklihood it won't work everywhere in Mellavex
            // In particular it will not work using a UNC file path
            if (sServer.StartsWith("/"))
            {
                string sSQLauth = SQLAuthHelper.GetSQLauthString(sDatabase, sServer);
                string sSQLDB = SQLAuthHelper.GetDatabaseString(sDatabase, sServer);
                InitializeSqlAuth(sSQLauth, sSQLDB);

            }
            else
            {
                InitializeSqlAuth(sServer, sDatabase);
            }

        }

        /// <summary>
        /// The timeouts are stored before Initialize runs because InitializeSqlAuth writes them
        /// into the connection string; setting them afterwards would leave the old values inside
        /// sConnection.
        /// </summary>
        public void Initialize(string sServer, string sDatabase, int iConnectionTimeout, int iCommandTimeout)
        {
            this.iConnectTimeout = iConnectionTimeout;
            this.iCommandTimeout = iCommandTimeout;

            Initialize(sServer, sDatabase);
        }

        // Sets sServer, sDatabase, and sConnection
        // based on the data obtained in OtherData.
        // ODBC Names are not allowed.
        // OtherData may be in the form:
        //	Sybase SQL Anywhere 5.0
        //	APPL1850
        //	LOGIN=<login>
        //	PASSWORD=<password>
        public void InitializeSqlAuth(string sServer, string sDatabase)
        {
            // The server argument may be an encoded token. Back decodes it, and when the decoded
            // text holds no ^SERVER= entry the raw argument is searched instead and also supplies
            // the login fields. When Back cannot decode, it returns an error sentence with no
            // caret tokens, so again the raw text is used. Example: raw
            // "x^Login=u^Password=p^Server=host" yields lcSrv "host".
            string sNewOtherData = Back(sServer);
            string lcSrv = QueryOtherData(sNewOtherData, "SERVER");
            if (lcSrv.Trim().Length <= 0)
            {
                lcSrv = QueryOtherData(sServer, "SERVER");
                sNewOtherData = sServer;
            }
            string lcConStr = "";
            // A server token was found, so a SQL-login string is built. User and password come
            // from the LOGIN and PASSWORD tokens of whichever text supplied the server, the
            // catalog is the trimmed database, and the Connection Timeout is taken from
            // iCommandTimeout rather than iConnectTimeout.
            if (lcSrv.Trim().Length > 0)
            {
                this.sServer = lcSrv.Trim();
                this.sDatabase = sDatabase;
                string lcInitCat = "Initial Catalog=" + this.sDatabase.Trim() + ";";
                string lcSrc = "Data Source=" + this.sServer.Trim() + ";";
                string lcUid = "User ID=" + QueryOtherData(sNewOtherData, "LOGIN") + ";";
                string lcPwd = "Password=" + QueryOtherData(sNewOtherData, "PASSWORD") + ";";
                lcConStr = "Persist Security Info=True;" + lcUid;
                lcConStr = lcConStr + lcPwd;
                lcConStr = lcConStr + lcInitCat;
                lcConStr = lcConStr + lcSrc;
                lcConStr = lcConStr + "Connection Timeout=" + iCommandTimeout.ToString() + ";";
                // Connection Lifetime=0 lets pooled connections live without an age limit.
                lcConStr = lcConStr + "Connection Lifetime=0";
                sConnection = lcConStr;
            }
            else if (sServer.StartsWith("/"))
            {
                this.Initialize(sServer, sDatabase);
            }
            else
            {
                // A plain server name: Windows integrated security with iConnectTimeout, and the
                // arguments are stored untrimmed.
                this.sServer = sServer;
                this.sDatabase = sDatabase;
                sConnection = "Data Source=" + sServer + ";Initial Catalog=" + sDatabase + ";Integrated Security=SSPI; Connection Timeout=" + iConnectTimeout.ToString() + "; Connection Lifetime=0";
            }
        }

        /// <summary>
        /// Runs a non-query for the given server and database after encrypting sensitive literals
        /// and replacing getdate(). sConnection is filled from GetConnectString only when empty,
        /// and Initialize then rebuilds it when sServer or sDatabase are blank, so once those are
        /// set the stored settings win over later lcSrv and lcDB values. The method returns "1" in
        /// every case that reaches the end; failures surface as exceptions from Open or
        /// ExecuteNonQuery.
        /// </summary>
        public string ExecCommand2(string lcSrv,
                                  string lcDB,
                                  string lcSQL)
        {
            string result = "1";

            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);

            if (sServer == null || sDatabase == null || sServer.Trim().Length == 0 || sDatabase.Trim().Length == 0)
                Initialize(lcSrv, lcDB);

            using (SqlConnection lo_cn = new SqlConnection(sConnection))
            {
                lo_cn.Open();
                // Each keyword test uses IndexOf > 0, so a keyword at the very start is ignored;
                // column names follow the verb in these statements. SSN rewriting needs the
                // encryptSSN flag, which ifEncrypt reads with its own database round trip, whereas
                // password, card and token literals are encrypted whatever that flag holds.
                if (lcSQL.ToLower().IndexOf("ss_no") > 0)
                {
                    // encrypt/decrypt ss_no in where statment if encryption is on
                    if (ifEncrypt(lcSrv, lcDB))
                        if (lcSQL.Trim().ToLower().StartsWith("update"))
                            lcSQL = processSSN_forupdate(lcSQL);
                        else if (lcSQL.Trim().ToLower().StartsWith("insert"))
                            lcSQL = processSSN_forinsert(lcSQL);
                }

                // Only statements that begin, after trimming, with one of these exact lower-case
                // prefixes are rewritten; a prefix with two spaces between the words is left
                // alone.
                if (lcSQL.ToLower().IndexOf("password") > 0)
                {
                    // we need to encrypt the password in the login table
                    if (lcSQL.Trim().ToLower().StartsWith("update syslogin") || lcSQL.Trim().ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                        lcSQL = processPW_forupdate(lcSQL);
                    else if (lcSQL.Trim().ToLower().StartsWith("insert into syslogin") || lcSQL.Trim().ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                        lcSQL = processPW_forinsert(lcSQL);
                }
                // The token is encrypted only in UPDATE statements on sysmsl3.
                if (lcSQL.ToLower().IndexOf("ccowtoken") > 0)
                {
                    if (lcSQL.Trim().ToLower().StartsWith("update sysmsl3"))
                        lcSQL = processToken_forupdate(lcSQL);
                }
                // ccno belongs to the facility table and creditcard to rf_sslot; both go through
                // the same processCC helpers, which pick the column by name.
                if (lcSQL.ToLower().IndexOf("ccno") > 0)
                {
                    if (lcSQL.Trim().ToLower().StartsWith("update facility"))
                        lcSQL = processCC_forupdate(lcSQL);
                    else if (lcSQL.Trim().ToLower().StartsWith("insert into facility"))
                        lcSQL = processCC_forinsert(lcSQL);
                }
                if (lcSQL.ToLower().IndexOf("creditcard") > 0)
                {
                    if (lcSQL.Trim().ToLower().StartsWith("update rf_sslot"))
                        lcSQL = processCC_forupdate(lcSQL);
                    else if (lcSQL.Trim().ToLower().StartsWith("insert into rf_sslot"))
                        lcSQL = processCC_forinsert(lcSQL);
                }

                // Runs after the encryption rewrites and puts the cached-offset local time from
                // useTimeZone in place of getdate(); useTimeZone reads sConnection, which is set
                // earlier in this method.
                lcSQL = ProcessGetDate(lcSQL);

                using (SqlCommand lo_com = new SqlCommand(lcSQL, lo_cn))
                {
                    // Fixed at 360 seconds here; iCommandTimeout is not applied.
                    lo_com.CommandTimeout = 360;
                    lo_com.ExecuteNonQuery();
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps ExecCommand2 with auditing. preActionAudit reads the rows an UPDATE or DELETE will
        /// touch; if that read throws, flag becomes false and no post audit is written, but the
        /// statement still runs. After a successful run postActionAudit writes the audit rows, and
        /// its errors are swallowed.
        /// </summary>
        public string ExecCommand2_Audit(string user_init,
                                        string lcSrv,
                                        string lcDB,
                                        string lcSQL)
        {
            _Recordset loRecordset = null;
            string retVal = "";
            bool flag = true;

            try { loRecordset = (ADODB._Recordset)preActionAudit(lcSQL.Trim(), lcSrv, lcDB); }
            catch { flag = false; }

            try { retVal = ExecCommand2(lcSrv, lcDB, lcSQL); }
            catch (Exception e)
            {
                // An execution failure is rethrown at once unless its message is exactly the
                // checklist reminder text; in that case the audit rows are written first and the
                // same exception is thrown afterwards. On that path postActionAudit is not
                // wrapped, so an exception it raises would propagate in place of the reminder.
                if (e.Message.ToString().Trim() != "Be sure that the missing piece of information is recorded in Checklists.")
                    throw e;
                //The checklist reminder is still audited before it is passed on.
                postActionAudit(lcSQL.Trim(), lcSrv, lcDB, user_init, "0", loRecordset);
                throw e;
            }

            // Post-audit errors are swallowed so the caller sees the statement's outcome only.
            if (flag) { try { postActionAudit(lcSQL.Trim(), lcSrv, lcDB, user_init, "0", loRecordset); } catch { } }

            return retVal;
        }

        /// <summary>
        /// Uses the stored sServer, sDatabase and sConnection, so Initialize must have run; unlike
        /// the overload that takes a server, nothing here builds the connection string. The verb
        /// prefixes are tested on the untrimmed text, so leading whitespace stops the rewrites.
        /// </summary>
        public void ExecCommand2(string sNonQuery)
        {
            // Encrypts the ss_no, password and cc no values
            // that are going to the database
            if (sNonQuery.ToLower().IndexOf("ss_no") > 0)
            {
                // encrypt/decrypt ss_no in where statment if encryption is on
                if (ifEncrypt(sServer, sDatabase))
                    if (sNonQuery.ToLower().StartsWith("update"))
                        sNonQuery = processSSN_forupdate(sNonQuery);
                    else if (sNonQuery.ToLower().StartsWith("insert"))
                        sNonQuery = processSSN_forinsert(sNonQuery);
            }

            // Password literals in login-table inserts and updates are encrypted regardless of the
            // encryptSSN flag.
            if (sNonQuery.ToLower().IndexOf("password") > 0)
            {
                // we need to encrypt the password in the login table
                if (sNonQuery.ToLower().StartsWith("update syslogin") || sNonQuery.ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                    sNonQuery = processPW_forupdate(sNonQuery);
                else if (sNonQuery.ToLower().StartsWith("insert into syslogin") || sNonQuery.ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                    sNonQuery = processPW_forinsert(sNonQuery);
            }

            if (sNonQuery.ToLower().IndexOf("ccno") > 0)
            {
                if (sNonQuery.ToLower().StartsWith("update facility"))
                    sNonQuery = processCC_forupdate(sNonQuery);
                else if (sNonQuery.ToLower().StartsWith("insert into facility"))
                    sNonQuery = processCC_forinsert(sNonQuery);
            }

            if (sNonQuery.ToLower().IndexOf("creditcard") > 0)
            {
                if (sNonQuery.ToLower().StartsWith("update rf_sslot"))
                    sNonQuery = processCC_forupdate(sNonQuery);
                else if (sNonQuery.ToLower().StartsWith("insert into rf_sslot"))
                    sNonQuery = processCC_forinsert(sNonQuery);
            }

            if (sNonQuery.ToLower().IndexOf("ccowtoken") > 0)
            {
                if (sNonQuery.Trim().ToLower().StartsWith("update sysmsl3"))
                    sNonQuery = processToken_forupdate(sNonQuery);
            }

            // getdate() replacement uses the stored settings, whose time zone offset is looked up
            // once per server and database.
            sNonQuery = ProcessGetDate(sNonQuery);

            using (SqlConnection lo_cn = new SqlConnection(sConnection))
            {
                using (SqlCommand lo_com = new SqlCommand(sNonQuery, lo_cn))
                {
                    // Same fixed 360-second timeout; the connection is opened through the command
                    // after both exist.
                    lo_com.CommandTimeout = 360;
                    lo_com.Connection.Open();
                    lo_com.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Audit wrapper for the stored-settings overload: a failed before-read disables the post
        /// audit, an exception from ExecCommand2 propagates with no audit written, and errors from
        /// postActionAudit are swallowed.
        /// </summary>
        public void ExecCommand2_Audit(string user_init,
                                        string sNonQuery)
        {
            _Recordset loRecordset = null;
            bool flag = true;

            try
            {
                loRecordset = (ADODB._Recordset)preActionAudit(sNonQuery.Trim(), sServer, sDatabase);
            }
            catch { flag = false; }

            ExecCommand2(sNonQuery);

            if (flag)
            {
                try { postActionAudit(sNonQuery.Trim(), sServer, sDatabase, user_init, "0", loRecordset); }
                catch { }
            }
        }

        // Executes a stored procedure
        public DataTable ExecuteSproc(string sprocName, SqlParameter[] sqlParams)
        {
            // Runs the named stored procedure with the caller's parameters and loads the rows it
            // returns into a new DataTable. No encryption rewrite, getdate() replacement or
            // decryption happens here, and the command keeps the SqlCommand default timeout. A
            // null sqlParams runs the procedure with no parameters.
            DataTable dt = new DataTable();

            using (SqlConnection connection = new SqlConnection(this.sConnection))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = sprocName;

                    if (sqlParams != null)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }

                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {
                        dt.Load(dataReader);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// return recorset
        /// </summary>
        /// <param name="sqlStatement">T-SQL</param>
        /// <param name="sqlParams">array of sql parameter</param>
        /// <param name="sysloginInitials">initials used for the audit of updates; no audit when empty</param>
        /// <returns></returns>

        public DataTable ExecuteSql(string sqlStatement, SqlParameter[] sqlParams, string sysloginInitials)
        {
            // Runs a statement with optional parameters and returns its result set. Unlike the
            // other entry points, getdate() is replaced before the encryption rewrites, and the
            // keyword checks use upper case. When sysloginInitials is given and the statement is
            // an UPDATE, the old rows are read and audit rows are written before the UPDATE itself
            // runs, since the new values are taken from the statement text rather than read back.
            // Only ss_no is decrypted in the result.
            DataTable dt = new DataTable();

            // replace getdate()
            sqlStatement = ProcessGetDate(sqlStatement);

            // SSN handling depends on the encryptSSN flag; SELECT statements get their WHERE
            // literals encrypted so they compare equal to stored hex.
            if (sqlStatement.ToUpper().IndexOf("SS_NO") > 0)
            {
                if (ifEncrypt(sServer, sDatabase))
                {
                    if (sqlStatement.ToUpper().StartsWith("SELECT"))
                    {
                        sqlStatement = processSSN_forselect(sqlStatement);
                    }
                    else if (sqlStatement.ToUpper().StartsWith("UPDATE"))
                    {
                        sqlStatement = processSSN_forupdate(sqlStatement);
                    }
                    else if (sqlStatement.ToUpper().StartsWith("INSERT"))
                    {
                        sqlStatement = processSSN_forinsert(sqlStatement);
                    }
                }
            }

            // Password literals in login-table inserts and updates are encrypted whatever the
            // encryptSSN flag says.
            if (sqlStatement.ToUpper().IndexOf("PASSWORD") > 0)
            {
                if (sqlStatement.ToUpper().StartsWith("UPDATE SYSLOGIN") || sqlStatement.ToUpper().StartsWith("UPDATE ECHOMASTER.DBO.SYSLOGIN_MASTER"))
                {
                    sqlStatement = processPW_forupdate(sqlStatement);
                }
                else if (sqlStatement.ToUpper().StartsWith("INSERT INTO SYSLOGIN") || sqlStatement.ToUpper().StartsWith("INSERT INTO ECHOMASTER.DBO.SYSLOGIN_MASTER"))
                {
                    sqlStatement = processPW_forinsert(sqlStatement);
                }
            }

            // ccno is rewritten only for the facility table and creditcard only for rf_sslot.
            if (sqlStatement.ToUpper().IndexOf("CCNO") > 0)
            {
                if (sqlStatement.ToUpper().StartsWith("UPDATE FACILITY"))
                {
                    sqlStatement = processCC_forupdate(sqlStatement);
                }
                else if (sqlStatement.ToUpper().StartsWith("INSERT INTO FACILITY"))
                {
                    sqlStatement = processCC_forinsert(sqlStatement);
                }
            }

            if (sqlStatement.ToUpper().IndexOf("CREDITCARD") > 0)
            {
                if (sqlStatement.ToUpper().StartsWith("UPDATE RF_SSLOT"))
                {
                    sqlStatement = processCC_forupdate(sqlStatement);
                }
                else if (sqlStatement.ToUpper().StartsWith("INSERT INTO RF_SSLOT"))
                {
                    sqlStatement = processCC_forinsert(sqlStatement);
                }
            }

            // Errors anywhere in the audit block are caught below, so the statement itself still
            // runs.
            try
            {
                //Audit requested, try to get our fromtable so we can audit
                //Only updates are audited here
                if (!String.IsNullOrEmpty(sysloginInitials))
                {
                    string upperSql = sqlStatement.Trim().ToUpper();
                    string audTable = string.Empty;
                    string audWhereStatement = string.Empty;
                    if (sqlStatement.ToUpper().StartsWith("UPDATE"))
                    {
                        // The table name lies between the six letters of UPDATE and the first SET,
                        // and the WHERE clause is everything after the last " WHERE ". Example:
                        // "UPDATE drname SET a = 1 WHERE link = 5" gives audTable "DRNAME" and
                        // audWhereStatement "LINK = 5". A statement without a usable WHERE
                        // produces an invalid select, whose error is caught below and only cancels
                        // the audit.
                        int updatePosition = upperSql.IndexOf("SET");
                        int wherePosition = upperSql.LastIndexOf(" WHERE ");
                        audTable = upperSql.Substring(6, updatePosition - 6).Trim();
                        audWhereStatement = upperSql.Substring(wherePosition + 7).Trim();

                        //Select the old values
                        DataTable old_dt = ExecuteSql("SELECT * FROM " + audTable + " WHERE " + audWhereStatement, sqlParams, null);

                        //Do the after value lookups and audit datatable insert
                        PostUpdateAudit(sqlStatement, sqlParams, old_dt, sysloginInitials);
                    }
                }
            }
            catch (Exception)
            {
                //Audit failed, we are swallowing the error though. Because we don't want audit errors
                //To be front and center in the way of people actually completing their tasks.
            }


            using (SqlConnection connection = new SqlConnection(this.sConnection))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(sqlStatement, connection))
                {
                    // The stored iCommandTimeout applies here, unlike the fixed 360 used by
                    // ExecCommand2.
                    command.CommandTimeout = this.iCommandTimeout;
                    // add parameter to sql statement
                    if (sqlParams != null)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }

                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {
                        dt.Load(dataReader);
                    }

                    // A SqlParameter can belong to only one command's collection at a time;
                    // clearing lets the caller, or the outer ExecuteSql when this call is the
                    // audit lookup, add the same objects to another command.
                    command.Parameters.Clear();
                }
            }

            // decrypt SSNs if encryption is on
            if (dt.Columns.Contains("ss_no"))
            {
                if (ifEncrypt(sServer, sDatabase))
                {
                    // The column is made writable for the assignments and set read-only
                    // afterwards, whatever its state after Load.
                    dt.Columns["ss_no"].ReadOnly = false;
                    AlneVia.AES aes = new AlneVia.AES();
                    foreach (DataRow row in dt.Rows)
                    {
                        if (row["ss_no"].ToString().Trim() != string.Empty && row["ss_no"].ToString().Length == 32)
                        {
                            row["ss_no"] = aes.decryptHex(row["ss_no"].ToString().Trim());
                        }
                    }
                    dt.Columns["ss_no"].ReadOnly = true;
                }
            }

            return dt;
        }

        // Converts a System.Data.DataTable object to an ADODB.Recordset object
        // http://www.codeproject.com/Articles/5220/A-C-implementation-of-DataTable-to-Recordset-conv

        public static ADODB.Recordset ConvertToRecordset(DataTable inTable)
        {
            // Builds a client-side ADODB recordset with one field per DataColumn, opens it with no
            // source so it has no connection, then adds each DataRow and copies its values by
            // column index. Column order in the table sets the field order, and columns that allow
            // DBNull get adFldIsNullable.
            ADODB.Recordset result = new ADODB.RecordsetClass();
            result.CursorLocation = ADODB.CursorLocationEnum.adUseClient;

            ADODB.Fields resultFields = result.Fields;
            DataColumnCollection inColumns = inTable.Columns;

            foreach (DataColumn inColumn in inColumns)
            {
                // MaxLength becomes the field's defined size; DataColumn reports -1 for columns
                // whose length it does not track.
                resultFields.Append(inColumn.ColumnName
                    , TranslateType(inColumn.DataType)
                    , inColumn.MaxLength
                    , inColumn.AllowDBNull ? FieldAttributeEnum.adFldIsNullable :
                        FieldAttributeEnum.adFldUnspecified
                    , null);
            }

            // Missing.Value stands in for the source and connection arguments, so Open creates an
            // empty in-memory recordset with the appended fields.
            result.Open(System.Reflection.Missing.Value
                , System.Reflection.Missing.Value
                , CursorTypeEnum.adOpenStatic
                , LockTypeEnum.adLockOptimistic, 0);

            foreach (DataRow dr in inTable.Rows)
            {
                result.AddNew(System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                for (int columnIndex = 0; columnIndex < inColumns.Count; columnIndex++)
                {
                    // Values go into the row opened by AddNew; the next AddNew moves on to a new
                    // row.
                    resultFields[columnIndex].Value = dr[columnIndex];
                }
            }

            return result;
        }

        private static DataTypeEnum TranslateType(Type columnType)
        {
            // Type names are matched as full names. Anything not listed, including String, Guid
            // and TimeSpan, falls to adVarChar, and Decimal maps to adCurrency.
            switch (columnType.UnderlyingSystemType.ToString())
            {
                case "System.Boolean":
                    return DataTypeEnum.adBoolean;

                case "System.Byte":
                    return DataTypeEnum.adUnsignedTinyInt;

                case "System.Byte[]":
                    return DataTypeEnum.adVarBinary;

                case "System.Char":
                    return DataTypeEnum.adChar;

                case "System.DateTime":
                    return DataTypeEnum.adDate;

                case "System.Decimal":
                    return DataTypeEnum.adCurrency;

                case "System.Double":
                    return DataTypeEnum.adDouble;

                case "System.Int16":
                    return DataTypeEnum.adSmallInt;

                case "System.Int32":
                    return DataTypeEnum.adInteger;

                case "System.Int64":
                    return DataTypeEnum.adBigInt;

                case "System.SByte":
                    return DataTypeEnum.adTinyInt;

                case "System.Single":
                    return DataTypeEnum.adSingle;

                case "System.UInt16":
                    return DataTypeEnum.adUnsignedSmallInt;

                case "System.UInt32":
                    return DataTypeEnum.adUnsignedInt;

                case "System.UInt64":
                    return DataTypeEnum.adUnsignedBigInt;

                case "System.String":
                default:
                    return DataTypeEnum.adVarChar;
            }
        }

        private void BuildAfterInsert(StringBuilder batchStatement, DataTable dataStructure, string tableName, string whereClause)
        {
            // Appends "INSERT INTO #AfterInfo (c1, c2) SELECT c1, c2 FROM table WHERE where" and a
            // line break, taking the names from the ColumnName field of each schema row. The temp
            // table must already exist earlier in the same batch.
            batchStatement.Append("INSERT INTO #AfterInfo (");
            foreach (DataRow column in dataStructure.Rows)
            {
                batchStatement.Append(column["ColumnName"].ToString());
                batchStatement.Append(", ");
            }
            // Removes the trailing ", " left by the loop; with no schema rows this would cut into
            // the fixed text instead, so dataStructure needs at least one row.
            batchStatement.Remove(batchStatement.Length - 2, 2);
            batchStatement.Append(") SELECT ");
            foreach (DataRow column in dataStructure.Rows)
            {
                batchStatement.Append(column["ColumnName"].ToString());
                batchStatement.Append(", ");
            }
            batchStatement.Remove(batchStatement.Length - 2, 2);
            batchStatement.Append(" FROM ");
            batchStatement.Append(tableName);
            batchStatement.Append(" WHERE ");
            // AppendLine ends the statement so the next one in the batch starts on a new line.
            batchStatement.AppendLine(whereClause);
        }

        private void LoadUpdateAuditDrIdLocations()
        {
            // Built once per instance; later calls return immediately because the field is no
            // longer null.
            if (UpdateAuditDrIdLocations == null)
            {
                UpdateAuditDrIdLocations = new StringDictionary();
                // Each value is a subquery placed in the dr_id column of the generated audit
                // SELECT. UpdatedLink and RoutingColumn are aliases defined by
                // BuildAuditInsertForUpdate in the inner query, so the subqueries are correlated
                // to each changed row; for the address tables RoutingColumn is the l_address1
                // column named by GetAdditionalRoutingColumn.
                UpdateAuditDrIdLocations.Add("DR_CHK_ITEMS", "(SELECT dr_id FROM dr_chk WHERE dr_chk.link = (SELECT l_dr_chk FROM dr_chk_items WHERE link = UpdatedLink))");
                UpdateAuditDrIdLocations.Add("CONTACTS", "(SELECT dr_id FROM address1 WHERE link = RoutingColumn)");
                UpdateAuditDrIdLocations.Add("ADDRSERVICES", "(SELECT dr_id FROM address1 WHERE link = RoutingColumn)");
                UpdateAuditDrIdLocations.Add("ADDRESS2", "(SELECT dr_id FROM address1 WHERE link = RoutingColumn)");
                UpdateAuditDrIdLocations.Add("GME_RES_PROG_REV", "(SELECT dr_id FROM stfstatu WHERE link = RoutingColumn)");
                UpdateAuditDrIdLocations.Add("GME_RES_SUBPROG_REV", "(SELECT dr_id FROM gme_schedule_block WHERE link = RoutingColumn)");
                UpdateAuditDrIdLocations.Add("ANSWERLINE", "(SELECT m.dr_id FROM answerline z JOIN monitor m on z.l_monitor = m.link WHERE z.link = UpdatedLink)");
            }
        }

        private void LoadUpdateAuditPatLinkLocations()
        {
            if (UpdateAuditPatLinkLocations == null)
            {
                UpdateAuditPatLinkLocations = new StringDictionary();
                // A patient row is its own patient, so the changed row's link is used directly.
                UpdateAuditPatLinkLocations.Add("PATIENT", "UpdatedLink");
                // dr_chk rows reach a patient either through an admission or directly; the CASE
                // takes the admission's patient when l_admit is positive.
                UpdateAuditPatLinkLocations.Add("DR_CHK_ITEMS", "(SELECT CASE WHEN ISNULL(l_admit,0) > 0 THEN (SELECT l_patient FROM admit WHERE link = dr_chk.l_admit) ELSE l_patient end as l_patient FROM DR_CHK WHERE dr_chk.link = (SELECT l_dr_chk FROM dr_chk_items WHERE link =  UpdatedLink))");
                UpdateAuditPatLinkLocations.Add("UTLZMGT", "(SELECT a.l_patient FROM utlzmgt AS u JOIN admit a ON u.l_admit = a.link WHERE u.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("PAY_HIST", "(SELECT a.l_patient FROM pay_hist AS p JOIN admit a ON p.l_admit = a.link WHERE p.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("BLOODUSE", "(SELECT a.l_patient FROM blooduse z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink) ");
                UpdateAuditPatLinkLocations.Add("CASEREV", "(SELECT a.l_patient FROM caserev z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("CLAIMS", "(SELECT a.l_patient FROM claims z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("CONSTAY", "(SELECT a.l_patient FROM constay z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("DRUGUSE", "(SELECT a.l_patient FROM druguse z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("INCIDENT", "(SELECT a.l_patient FROM incident z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("INFESURV", "(SELECT a.l_patient FROM infesurv z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("MONITOR", "(SELECT a.l_patient FROM monitor z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("PROC_PAT", "(SELECT a.l_patient FROM proc_pat z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("UTILADM", "(SELECT a.l_patient FROM utiladm z JOIN admit a on z.l_admit = a.link WHERE z.link = UpdatedLink)");
                UpdateAuditPatLinkLocations.Add("ANSWERLINE", "(SELECT a.l_patient FROM answerline z JOIN monitor m ON z.l_monitor = m.link JOIN admit a ON m.l_admit = a.link WHERE z.link = UpdatedLink)");
                // rf_sslot keeps the value in l_sf_pop, which the other audit paths also treat as
                // the patient link.
                UpdateAuditPatLinkLocations.Add("RF_SSLOT", "(SELECT z.l_sf_pop FROM rf_sslot z WHERE z.link = UpdatedLink)");
            }
        }

        private string GetAdditionalRoutingColumn(string tableName)
        {
            // Names the foreign-key column that the DrId subqueries refer to as RoutingColumn. The
            // match is exact and upper case, and other tables get an empty string, meaning no
            // extra column is exposed.
            string routingColumn = string.Empty;
            switch (tableName)
            {
                case "CONTACTS":
                case "ADDRSERVICES":
                case "ADDRESS2":
                    routingColumn = "l_address1";
                    break;
                case "GME_RES_PROG_REV":
                    routingColumn = "l_stfstatu";
                    break;
                case "GME_RES_SUBPROG_REV":
                    routingColumn = "l_gme_schedule_block";
                    break;
            }
            return routingColumn;
        }

        private void LoadUpdateAuditDescriptions()
        {
            if (UpdateAuditDescriptions == null)
            {
                // Maps a table to the column whose value labels the audit text. DR_CHK_ITEMS maps
                // to an empty string, which BuildAuditInsertForUpdate treats the same as having no
                // entry.
                UpdateAuditDescriptions = new StringDictionary();
                UpdateAuditDescriptions.Add("TRAIN", "cd");
                UpdateAuditDescriptions.Add("EDUCATE", "cd");
                UpdateAuditDescriptions.Add("ADDRESS1", "addr");
                UpdateAuditDescriptions.Add("APPASS", "full_name");
                UpdateAuditDescriptions.Add("IMAGETRA", "area");
                UpdateAuditDescriptions.Add("CHKLIST", "cd");
                UpdateAuditDescriptions.Add("CMEINF", "cd");
                UpdateAuditDescriptions.Add("COMTE", "cte_cd");
                UpdateAuditDescriptions.Add("COVERING", "last_name");
                UpdateAuditDescriptions.Add("CREDENT", "sch_type");
                UpdateAuditDescriptions.Add("STFSTATU", "fac_cd");
                UpdateAuditDescriptions.Add("HRECST", "hcd_code");
                UpdateAuditDescriptions.Add("DR_PLAN1", "plan_cd");
                UpdateAuditDescriptions.Add("INSREV", "qua1");
                UpdateAuditDescriptions.Add("CARRY", "cd");
                UpdateAuditDescriptions.Add("MALJUDGE", "proc_code");
                UpdateAuditDescriptions.Add("MRECST", "item_text");
                UpdateAuditDescriptions.Add("DRMEET", "mtitle");
                UpdateAuditDescriptions.Add("ER_GROUP", "er_cd");
                UpdateAuditDescriptions.Add("ERSCHED", "er_cd");
                UpdateAuditDescriptions.Add("PARTNER", "last_name");
                UpdateAuditDescriptions.Add("SUPPROC", "proc_code");
                UpdateAuditDescriptions.Add("PROREF", "lname");
                UpdateAuditDescriptions.Add("QUAHIS", "fac_cd");
                UpdateAuditDescriptions.Add("SOCIETY", "soc_code");
                UpdateAuditDescriptions.Add("STAFFS", "fac_cd");
                UpdateAuditDescriptions.Add("TICLET", "letter");
                UpdateAuditDescriptions.Add("AIHIS", "dd");
                UpdateAuditDescriptions.Add("APPLET", "letter");
                UpdateAuditDescriptions.Add("WORKHIST", "sch_type");
                UpdateAuditDescriptions.Add("COMPLAINT", "link");
                UpdateAuditDescriptions.Add("DR_EXPERT", "expertise");
                UpdateAuditDescriptions.Add("DR_SPEC", "speciality");
                UpdateAuditDescriptions.Add("PATTICK", "letter");
                UpdateAuditDescriptions.Add("DR_CHK_ITEMS", "");
            }
        }

        private void BuildAuditInsertForUpdate(StringBuilder batchStatement, string sqlStatement, DataTable dataStructure, string tableName, string sysloginInitials)
        {
            // Appends one set-based statement that turns #BeforeInfo and #AfterInfo into audit
            // rows. Both temp tables are unpivoted into (key, ColumnName, ColumnValue) rows,
            // joined on key and column name, and each column whose value differs, except
            // lst_md_dt, becomes one AUDIT row of type 'E'. The sqlStatement argument is not read.
            // The temp tables must already hold the before and after copies of the rows earlier in
            // the same batch.
            string primaryKeyName = string.Empty;
            List<string> nonKeyColumns = new List<string>();
            List<string> allColumns = new List<string>();

            foreach (DataRow column in dataStructure.Rows)
            {
                // Schema rows flag key columns with isKey; when several are flagged the last one
                // becomes primaryKeyName. allColumns is kept in upper case while nonKeyColumns
                // keeps the schema's spelling.
                if (column["isKey"].ToString() == "True")
                {
                    primaryKeyName = column["ColumnName"].ToString().ToUpper();
                }
                else
                {
                    nonKeyColumns.Add(column["ColumnName"].ToString());
                }
                allColumns.Add(column["ColumnName"].ToString().ToUpper());
            }

            // The three lookup tables load lazily here so the dictionaries read below are not
            // null.
            LoadUpdateAuditDescriptions();
            LoadUpdateAuditPatLinkLocations();
            LoadUpdateAuditDrIdLocations();

            string descriptionColumn = string.Empty;
            if (UpdateAuditDescriptions.ContainsKey(tableName))
            {
                descriptionColumn = UpdateAuditDescriptions[tableName];
            }
            string routingColumn = GetAdditionalRoutingColumn(tableName);

            // The text appended after each BuildUpdateAuditCTEs call closes the IN list, the
            // UNPIVOT, the derived table alias and the CTE body that the helper leaves open.
            // UNPIVOT drops NULL values, so a column changing to or from NULL has no pair in the
            // join and writes no audit row.
            batchStatement.Append(";WITH BeforeValues AS ( SELECT ");
            BuildUpdateAuditCTEs("BeforeInfo", batchStatement, allColumns, nonKeyColumns, primaryKeyName, descriptionColumn, routingColumn, tableName);
            batchStatement.Append(") ) AS u ), ");
            batchStatement.Append("AfterValues AS ( SELECT ");
            BuildUpdateAuditCTEs("AfterInfo", batchStatement, allColumns, nonKeyColumns, primaryKeyName, descriptionColumn, routingColumn, tableName);
            batchStatement.AppendLine(") ) AS u ) ");
            batchStatement.Append("INSERT INTO AUDIT ");
            batchStatement.Append("(dbf_name, dte, l_fromtablelink, field_name, type,change, l_patient, dr_id, initials) ");
            batchStatement.Append("SELECT ");
            batchStatement.Append("'");
            batchStatement.Append(tableName);
            batchStatement.Append("'");
            batchStatement.Append(", getdate(), ");
            // l_fromtablelink gets the changed row's link when the table has a LINK column,
            // otherwise NULL.
            batchStatement.Append(allColumns.Contains("LINK") ? "UpdatedLink" : "NULL");
            batchStatement.Append(", ");
            batchStatement.Append("ColumnName, ");
            batchStatement.Append("'E', ");

            // Example with description "RN", old "A" and new "B": "RN:<br>A RN:<br>B"; without a
            // description column the text is "A B".
            if (descriptionColumn != string.Empty)
                batchStatement.Append("RTRIM(Description) + ':<br>' + RTRIM(OldValue) + ' ' + RTRIM(Description) +  ':<br>' + RTRIM(NewValue), ");
            else
                batchStatement.Append(" RTRIM(OldValue) + ' ' + RTRIM(NewValue), ");

            string patientLink;
            // The patient comes from the table's own l_patient first (aliased PatLink), then from
            // a mapped subquery, and otherwise is an empty string literal.
            if (allColumns.Contains("L_PATIENT"))
                patientLink = "PatLink";
            else if (UpdateAuditPatLinkLocations.ContainsKey(tableName))
                patientLink = UpdateAuditPatLinkLocations[tableName];
            else
                patientLink = "''";
            batchStatement.Append(patientLink);
            batchStatement.Append(", ");

            string doctorId;
            // DR_CHK_ITEMS uses the mapped subquery through its parent dr_chk even when it has a
            // DR_ID column; other tables with DR_ID use their own value through the Drid alias.
            if (allColumns.Contains("DR_ID"))
                doctorId = tableName == "DR_CHK_ITEMS" ? UpdateAuditDrIdLocations["DR_CHK_ITEMS"] : "Drid";
            else if (UpdateAuditDrIdLocations.ContainsKey(tableName))
                doctorId = UpdateAuditDrIdLocations[tableName];
            else
                doctorId = "''";
            batchStatement.Append(doctorId);
            batchStatement.Append(", '");
            // The initials go into the text as a literal, so single quotes are doubled; null
            // becomes an empty string.
            batchStatement.Append((sysloginInitials ?? "").Replace("'", "''"));
            batchStatement.Append("' ");

            batchStatement.Append("FROM (");
            batchStatement.Append("SELECT bv.");
            batchStatement.Append(primaryKeyName);
            // primaryKeyName is already upper case from the schema loop, so this test and the ones
            // below agree.
            if (primaryKeyName.ToUpper() == "LINK")
                batchStatement.Append(" AS UpdatedLink");
            if (allColumns.Contains("LINK") && primaryKeyName != "LINK")
                batchStatement.Append(", bv.link AS UpdatedLink");
            if (allColumns.Contains("L_PATIENT"))
                batchStatement.Append(", bv.l_patient AS PatLink");
            if (allColumns.Contains("DR_ID"))
                batchStatement.Append(", bv.dr_id AS Drid");
            if (descriptionColumn != string.Empty)
            {
                batchStatement.Append(", bv.");
                batchStatement.Append(descriptionColumn);
                batchStatement.Append(" AS Description");
            }
            if (routingColumn != string.Empty)
            {
                batchStatement.Append(", bv.");
                batchStatement.Append(routingColumn);
                batchStatement.Append(" AS RoutingColumn");
            }
            // OldValue and NewValue are the varchar forms of the same column before and after the
            // change.
            batchStatement.Append(", bv.ColumnName AS ColumnName, bv.ColumnValue AS OldValue, av.ColumnValue AS NewValue ");
            batchStatement.Append("FROM BeforeValues AS bv ");
            batchStatement.Append("INNER JOIN AfterValues AS av ON bv.");
            batchStatement.Append(primaryKeyName);
            batchStatement.Append(" = av.");
            batchStatement.Append(primaryKeyName);
            // Rows are paired per key and column; only pairs whose string values differ survive,
            // and the last-modified column is ignored.
            batchStatement.Append(" AND bv.ColumnName = av.ColumnName ");
            batchStatement.Append("WHERE bv.ColumnValue <> av.ColumnValue");
            batchStatement.Append(" AND bv.ColumnName <> 'lst_md_dt'");
            batchStatement.Append(") as ctesJoined");
        }

        private bool HasSpecialRoute(string tableName)
        {
            // Matches lower-case table names only; the switch is case-sensitive, so an upper-case
            // name returns false.
            switch (tableName)
            {
                case "contacts":
                case "addrservices":
                case "address2":
                case "gme_res_prog_rev":
                case "gme_res_subprog_rev":
                    return true;
                default:
                    return false;
            }
        }

        private void BuildUpdateAuditCTEs(string cteName, StringBuilder batchStatement, List<string> allColumns, List<string> nonKeyColumns, string primaryKeyName, string tableDescription, string additionalColumnToExpose, string tableName)
        {
            // Select list of the CTE: the key, then link, l_patient and dr_id when present,
            // l_admit for DR_CHK, the description and routing columns, and finally the unpivoted
            // ColumnName and ColumnValue pair.
            batchStatement.Append(primaryKeyName);
            if (allColumns.Contains("LINK") && primaryKeyName != "LINK")
                batchStatement.Append(", link");
            if (allColumns.Contains("L_PATIENT"))
                batchStatement.Append(", l_patient");
            if (allColumns.Contains("DR_ID") && primaryKeyName != "DR_ID")
                batchStatement.Append(", dr_id");
            if (tableName.ToUpper() == "DR_CHK")
                batchStatement.Append(", l_admit");
            if (tableDescription != string.Empty)
            {
                batchStatement.Append(", ");
                batchStatement.Append(tableDescription);
            }
            if (additionalColumnToExpose != string.Empty)
            {
                batchStatement.Append(", ");
                batchStatement.Append(additionalColumnToExpose);
            }
            batchStatement.Append(", ColumnName, ColumnValue ");
            batchStatement.Append("FROM ( SELECT ");
            // Every column is cast to varchar(max) because UNPIVOT needs all listed columns to
            // share one type, and the before and after values are compared in that form.
            foreach (string column in allColumns)
            {
                batchStatement.Append("CAST(");
                batchStatement.Append(column);
                batchStatement.Append(" AS varchar(max)) AS ");
                batchStatement.Append(column);
                batchStatement.Append(", ");
            }
            batchStatement.Remove(batchStatement.Length - 2, 2);
            // Reads from #BeforeInfo or #AfterInfo, matching cteName.
            batchStatement.Append(" FROM #");
            batchStatement.Append(cteName);
            batchStatement.Append(" ) AS source ");
            batchStatement.Append("UNPIVOT ( ColumnValue FOR ColumnName IN (");
            foreach (string column in nonKeyColumns)
            {
                // Columns exposed in the select list are kept out of the UNPIVOT list. link, dr_id
                // and l_patient are compared exactly as spelled in the schema, while the
                // description and routing columns are compared ignoring case.
                if (column != "link" && column != "dr_id" && column != "l_patient"
                    && column.ToUpper() != tableDescription.ToUpper() && column.ToUpper() != additionalColumnToExpose.ToUpper())
                {
                    batchStatement.Append(column);
                    batchStatement.Append(", ");
                }
            }
            // Strips the last ", "; at least one column must remain for the generated SQL to be
            // valid, and the caller closes the parentheses.
            batchStatement.Remove(batchStatement.Length - 2, 2);
        }

        private void BuildOutputClause(StringBuilder batchStatement, string sqlStatement, DataTable dataStructure)
        {
            // Splits the UPDATE at the first upper-case "WHERE" and inserts "OUTPUT deleted.col,
            // ... INTO #BeforeInfo" there, so the pre-update values of the touched rows land in
            // the temp table as the UPDATE runs. Without that word IndexOf returns -1 and
            // Substring throws.
            int wherePosition = sqlStatement.IndexOf("WHERE");
            batchStatement.Append(sqlStatement.Substring(0, wherePosition));
            batchStatement.Append(" OUTPUT ");
            foreach (DataRow column in dataStructure.Rows)
            {
                batchStatement.Append("deleted.");
                batchStatement.Append(column["ColumnName"].ToString());
                batchStatement.Append(", ");
            }
            batchStatement.Remove(batchStatement.Length - 2, 2);
            // The column list comes from dataStructure, so #BeforeInfo must have matching columns
            // in the same order.
            batchStatement.Append(" INTO #BeforeInfo ");
            batchStatement.AppendLine(sqlStatement.Substring(wherePosition));
        }

        private void BuildColumnList(StringBuilder batchStatement, DataTable dataStructure)
        {
            // Emits "name type, " per schema row, to follow the opening parenthesis of a temp
            // table definition. ColumnSize 2147483647 becomes varchar(max), decimals keep
            // precision and scale, and a type outside the switch writes placeholder text that SQL
            // Server rejects. The closing ")" and a line break end the list.
            foreach (DataRow column in dataStructure.Rows)
            {
                batchStatement.Append(column["ColumnName"].ToString());
                batchStatement.Append(" ");
                switch (column["DataType"].ToString())
                {
                    case "System.String":
                        batchStatement.Append("varchar(");
                        if (column["ColumnSize"].ToString() == "2147483647")
                            batchStatement.Append("max");
                        else
                            batchStatement.Append(column["ColumnSize"].ToString());
                        batchStatement.Append("), ");
                        break;
                    case "System.Byte":
                        batchStatement.Append("tinyint");
                        batchStatement.Append(", ");
                        break;
                    case "System.Boolean":
                        batchStatement.Append("bit");
                        batchStatement.Append(", ");
                        break;
                    case "System.Int32":
                        batchStatement.Append("int");
                        batchStatement.Append(", ");
                        break;
                    case "System.Int16":
                        batchStatement.Append("smallint");
                        batchStatement.Append(", ");
                        break;
                    case "System.DateTime":
                        batchStatement.Append("datetime");
                        batchStatement.Append(", ");
                        break;
                    case "System.Decimal":
                        batchStatement.Append("decimal(");
                        batchStatement.Append(column["NumericPrecision"].ToString());
                        batchStatement.Append(",");
                        batchStatement.Append(column["NumericScale"].ToString());
                        batchStatement.Append("), ");
                        break;
                    default:
                        batchStatement.Append("ERROR DETERMINING DATA TYPE, ");
                        break;
                }
            }
            batchStatement.Remove(batchStatement.Length - 2, 2);
            batchStatement.AppendLine(")");
        }

        public Object SimpleSelect(string lcSrv, string lcDB, string lcSelectString) //for export app
        {
            // Uses a static cursor, since only 1 selects forward-only, and locking 1, which is
            // read-only unless the text mentions ss_no.
            return SimpleSelect(lcSrv, lcDB, lcSelectString, 2, 1);
        }

        public Object SimpleSelect(string lcSrv,
            string lcDB,
            string lcSelectString,
            int liCursorType,
            int liLocking)
        {
            // ADO path: the connection uses the OLE DB form of the connection string (type 0) and
            // a 120-second command timeout, and the recordset uses a client cursor so it still
            // holds its rows after the connection closes in the finally block.
            _Recordset loRecordset = new RecordsetClass();
            var lo_cn = new ConnectionClass();
            try
            {
                lo_cn.CommandTimeout = 120;
                lo_cn.Open(GetConnectString(lcSrv, lcDB, 0), "", "", 0);

                loRecordset.CursorLocation = CursorLocationEnum.adUseClient;

                // Use a static cursor by default.
                CursorTypeEnum vType = CursorTypeEnum.adOpenStatic;
                // Use forward cursors when requested
                if (liCursorType == 1) vType = CursorTypeEnum.adOpenForwardOnly;

                LockTypeEnum vLocking = LockTypeEnum.adLockBatchOptimistic;
                // Selected SSNs are decrypted in the recordset afterwards, so it must stay updatable
                if (liLocking == 1 && lcSelectString.ToLower().IndexOf("ss_no") <= 0) vLocking = LockTypeEnum.adLockReadOnly;

                // The rewrites mirror ExecCommand2, plus SELECT statements whose quoted ss_no
                // values in the WHERE clause are encrypted to match stored hex.
                if (lcSelectString.ToLower().IndexOf("ss_no") > 0)
                {
                    // encrypt/decrypt ss_no in where statment if encryption is on
                    if (ifEncrypt(lcSrv, lcDB))
                        if (lcSelectString.ToLower().StartsWith("select"))
                            lcSelectString = processSSN_forselect(lcSelectString);
                        else if (lcSelectString.ToLower().StartsWith("update"))
                            lcSelectString = processSSN_forupdate(lcSelectString);
                        else if (lcSelectString.ToLower().StartsWith("insert"))
                            lcSelectString = processSSN_forinsert(lcSelectString);
                }
                if (lcSelectString.ToLower().IndexOf("password") > 0)
                {
                    // we need to encrypt the password in the login table
                    if (lcSelectString.ToLower().StartsWith("update syslogin") || lcSelectString.ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                        lcSelectString = processPW_forupdate(lcSelectString);
                    else if (lcSelectString.ToLower().StartsWith("insert into syslogin") || lcSelectString.ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                        lcSelectString = processPW_forinsert(lcSelectString);
                }
                if (lcSelectString.ToLower().IndexOf("ccno") > 0)
                {
                    if (lcSelectString.ToLower().StartsWith("update facility"))
                        lcSelectString = processCC_forupdate(lcSelectString);
                    else if (lcSelectString.ToLower().StartsWith("insert into facility"))
                        lcSelectString = processCC_forinsert(lcSelectString);
                }
                if (lcSelectString.ToLower().IndexOf("creditcard") > 0)
                {
                    if (lcSelectString.ToLower().StartsWith("update rf_sslot"))
                        lcSelectString = processCC_forupdate(lcSelectString);
                    else if (lcSelectString.ToLower().StartsWith("insert into rf_sslot"))
                        lcSelectString = processCC_forinsert(lcSelectString);
                }
                if (lcSelectString.ToLower().IndexOf("ccowtoken") > 0)
                {
                    if (lcSelectString.Trim().ToLower().StartsWith("update sysmsl3"))
                        lcSelectString = processToken_forupdate(lcSelectString);
                }
                // The SqlClient settings are filled lazily here because ProcessGetDate below reads
                // sConnection through useTimeZone, and the time zone cache keys on sServer and
                // sDatabase.
                if (sConnection == "")
                    sConnection = GetConnectString(lcSrv, lcDB, 1);

                if (sServer == null || sDatabase == null || sServer.Trim().Length == 0 || sDatabase.Trim().Length == 0)
                    Initialize(lcSrv, lcDB);

                lcSelectString = ProcessGetDate(lcSelectString);

                // Runs the rewritten text on the ADO connection with the cursor type and locking
                // chosen above.
                loRecordset.Open(lcSelectString, lo_cn, vType, vLocking, 0);

            }
            finally
            {
                // Clearing ActiveConnection disconnects the client-side recordset before its
                // connection closes, so it can be returned and read afterwards.
                loRecordset.ActiveConnection = null;
                lo_cn.Close();
            }
            // decrypt SSNs if encryption is on
            try
            {
                // Decryption runs only when ss_no appears before "where" in the text, that is in
                // the select list; text with no "where" makes IndexOf return -1 and the values
                // stay as read. Each 32-character value is replaced in the recordset, and
                // MoveFirst returns the cursor to the start for the caller.
                if (lcSelectString.ToLower().IndexOf("ss_no") > 0 && lcSelectString.ToLower().IndexOf("ss_no") < lcSelectString.ToLower().IndexOf("where") && !loRecordset.EOF)
#pragma warning disable 618
                    if (ifEncrypt(lcSrv, lcDB))
                    {

                        var aes = new AES();
                        while (!loRecordset.EOF)
                        {
                            if (loRecordset.Fields["ss_no"].Value.ToString().Trim() != "" && loRecordset.Fields["ss_no"].Value.ToString().Length == 32)
                            {
                                var ss_no_1 = aes.decryptHex(loRecordset.Fields["ss_no"].Value.ToString().Trim());
                                // Update with a field name and value changes the current row in
                                // the local copy; the recordset is disconnected by now, so nothing
                                // is sent to the database.
                                loRecordset.Update("ss_no", ss_no_1);
                            }
                            loRecordset.MoveNext();
                        }
                        loRecordset.MoveFirst();
                    }
            }
            catch (ArgumentException)
            {
                // bad ss_no? do nothing
            }
            catch (System.Exception e)
            {
                var t = e.Message;
            }
            // decrypt cc numbers if encryption is on
            try
            {
                // Card numbers are decrypted only for text that selects from facility or rf_sslot
                // and names the column before "where". Values of 32 characters or more are treated
                // as hex, and unlike SSNs no ifEncrypt check applies.
                if (lcSelectString.ToLower().IndexOf("from facility") > 0 && lcSelectString.ToLower().IndexOf("ccno") > 0 && lcSelectString.ToLower().IndexOf("ccno") < lcSelectString.ToLower().IndexOf("where") && !loRecordset.EOF)
                {
                    var aes = new AES();
                    while (!loRecordset.EOF)
                    {
                        if (loRecordset.Fields["ccno"].Value.ToString().Trim() != "" && loRecordset.Fields["ccno"].Value.ToString().Length >= 32)
                        {
                            var s_temp = aes.decryptHex(loRecordset.Fields["ccno"].Value.ToString().Trim());
                            loRecordset.Update("ccno", s_temp);
                        }
                        loRecordset.MoveNext();
                    }
                    // Rewinds so the caller starts at the first row.
                    loRecordset.MoveFirst();
                }
                if (lcSelectString.ToLower().IndexOf("from rf_sslot") > 0 && lcSelectString.ToLower().IndexOf("creditcard") > 0 && lcSelectString.ToLower().IndexOf("creditcard") < lcSelectString.ToLower().IndexOf("where") && !loRecordset.EOF)
                {
                    var aes = new AES();
                    while (!loRecordset.EOF)
                    {
                        if (loRecordset.Fields["creditcard"].Value.ToString().Trim() != "" && loRecordset.Fields["creditcard"].Value.ToString().Length >= 32)
                        {
                            var s_temp = aes.decryptHex(loRecordset.Fields["creditcard"].Value.ToString().Trim());
                            loRecordset.Update("creditcard", s_temp);
                        }
                        loRecordset.MoveNext();
                    }
                    loRecordset.MoveFirst();
                }
            }
            catch (ArgumentException)
            {
                // bad credit card? do nothing
            }
            catch (System.Exception e)
            {
                var t = e.Message;
            }
#pragma warning restore 618
            // Returned as Object; callers in this class cast it to _Recordset.
            return loRecordset;
        }

        public DataTable SimpleSelect(string sSqlSelect)
        {
            // DataTable path on the stored settings. The text gets the same rewrites as
            // ExecCommand2 plus SELECT-side SSN encryption and runs through SqlDataAdapter with
            // iCommandTimeout; the result has ss_no decrypted when the flag is on, and ccno or
            // creditcard decrypted whenever those columns are present.
            DataTable dt = new DataTable();
            if (sSqlSelect.ToLower().IndexOf("ss_no") > 0)
            {
                if (ifEncrypt(sServer, sDatabase))
                    if (sSqlSelect.ToLower().StartsWith("select"))
                        sSqlSelect = processSSN_forselect(sSqlSelect);
                    else if (sSqlSelect.ToLower().StartsWith("update"))
                        sSqlSelect = processSSN_forupdate(sSqlSelect);
                    else if (sSqlSelect.ToLower().StartsWith("insert"))
                        sSqlSelect = processSSN_forinsert(sSqlSelect);
            }

            if (sSqlSelect.ToLower().IndexOf("password") > 0)
            {
                // we need to encrypt the password in the login table
                if (sSqlSelect.ToLower().StartsWith("update syslogin") || sSqlSelect.ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                    sSqlSelect = processPW_forupdate(sSqlSelect);
                else if (sSqlSelect.ToLower().StartsWith("insert into syslogin") || sSqlSelect.ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                    sSqlSelect = processPW_forinsert(sSqlSelect);
            }

            if (sSqlSelect.ToLower().IndexOf("ccno") > 0)
            {
                if (sSqlSelect.ToLower().StartsWith("update facility"))
                    sSqlSelect = processCC_forupdate(sSqlSelect);
                else if (sSqlSelect.ToLower().StartsWith("insert into facility"))
                    sSqlSelect = processCC_forinsert(sSqlSelect);
            }

            if (sSqlSelect.ToLower().IndexOf("creditcard") > 0)
            {
                if (sSqlSelect.ToLower().StartsWith("update rf_sslot"))
                    sSqlSelect = processCC_forupdate(sSqlSelect);
                else if (sSqlSelect.ToLower().StartsWith("insert into rf_sslot"))
                    sSqlSelect = processCC_forinsert(sSqlSelect);
            }

            if (sSqlSelect.ToLower().IndexOf("ccowtoken") > 0)
            {
                if (sSqlSelect.Trim().ToLower().StartsWith("update sysmsl3"))
                    sSqlSelect = processToken_forupdate(sSqlSelect);
            }

            sSqlSelect = ProcessGetDate(sSqlSelect);

            // The adapter opens and closes its own connection from sConnection.
            using (SqlDataAdapter SqlDA = new SqlDataAdapter(sSqlSelect, sConnection))
            {

                SqlDA.SelectCommand.CommandTimeout = iCommandTimeout;

                SqlDA.Fill(dt);
            }

            // decrypt SSNs if encryption is on
            if (dt.Columns.Contains("ss_no"))
            {
                // An SSN that fails to decrypt throws out of the method, since this loop has no
                // try, while the card loops below skip values that fail.
                if (ifEncrypt(sServer, sDatabase))
                {
                    AES aes = new AES();
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        if (dt.Rows[j]["ss_no"].ToString().Trim() != "" && (dt.Rows[j]["ss_no"].ToString().Length == 32))
                        {
                            string s_temp = aes.decryptHex(dt.Rows[j]["ss_no"].ToString().Trim());
                            dt.Rows[j]["ss_no"] = s_temp;

                        }
                    }
                }
            }

            // decrypt cc numbers if encryption is on

            if (dt.Columns.Contains("ccno"))
            {
                AES aes = new AES();
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    if (dt.Rows[j]["ccno"].ToString().Trim() != "" && dt.Rows[j]["ccno"].ToString().Length >= 32)
                    {
                        try
                        {
                            string s_temp = aes.decryptHex(dt.Rows[j]["ccno"].ToString().Trim());
                            dt.Rows[j]["ccno"] = s_temp;
                            // When the query returns an isencrypted column, it is set to "1" for
                            // each row whose card value decrypted, marking which rows held hex.
                            if (dt.Columns.Contains("isencrypted"))
                            {
                                dt.Rows[j]["isencrypted"] = "1";
                            }
                        }
                        catch (System.Exception)
                        {

                        }
                    }
                }

            }
            // decrypt cc numbers if encryption is on
            if (dt.Columns.Contains("creditcard"))
            {
                AES aes = new AES();
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    if (dt.Rows[j]["creditcard"].ToString().Trim() != "" && dt.Rows[j]["creditcard"].ToString().Length >= 32)
                    {
                        try
                        {
                            string s_temp = aes.decryptHex(dt.Rows[j]["creditcard"].ToString().Trim());
                            dt.Rows[j]["creditcard"] = s_temp;
                            if (dt.Columns.Contains("isencrypted"))
                            {
                                dt.Rows[j]["isencrypted"] = "1";
                            }
                        }
                        catch (System.Exception)
                        {

                        }
                    }
                }
            }
            return dt;
        }

        public DataTable SimpleSelect_Audit(string user_init, string sSqlSelect) //for Update, Insert and Delete and export app
        {
            // Dispatches on the leading verb. UPDATE, INSERT and DELETE go to the audited writers
            // with the stored server and database and return an empty table; SELECT returns
            // SimpleSelect's result; any other text does nothing and returns an empty table.
            DataTable dt = new System.Data.DataTable();

            if (sSqlSelect.Trim().ToUpper().StartsWith("UPDATE"))
                UpdateTable_Audit(user_init, sServer, sDatabase, sSqlSelect);
            else if (sSqlSelect.Trim().ToUpper().StartsWith("INSERT"))
                Insert_Record_Audit(user_init, sServer, sDatabase, sSqlSelect);
            else if (sSqlSelect.Trim().ToUpper().StartsWith("DELETE"))
                ExecCommand2_Audit(user_init, sServer, sDatabase, sSqlSelect);
            else if (sSqlSelect.Trim().ToUpper().StartsWith("SELECT"))
            {
                dt = SimpleSelect(sSqlSelect);
            }

            return dt;
        }

        public DataSet SelectIntoDataSet(DataSet ds, string sSqlSelect, string sTableName)
        {
            // Fills ds with the query result under sTableName through the "Table" mapping,
            // creating that table or adding rows to an existing one. No rewrite or getdate()
            // replacement is applied. Card columns are then decrypted with no ifEncrypt check and
            // no try, so a value of 32 or more characters that does not decrypt throws.
            using (SqlConnection SqlCon = new SqlConnection(sConnection))
            {
                using (SqlCommand SqlCmd = new SqlCommand(sSqlSelect, SqlCon))
                {
                    SqlCmd.CommandTimeout = iCommandTimeout;
                    using (SqlDataAdapter SqlDA = new SqlDataAdapter(SqlCmd))
                    {
                        // Without this mapping Fill would name the table "Table".
                        SqlDA.TableMappings.Add("Table", sTableName);
                        SqlDA.Fill(ds);
                    }
                }
            }
            // decrypt cc numbers if encryption is on
            if (ds.Tables[sTableName].Columns.Contains("ccno"))
            {
                AES aes = new AES();
                foreach (DataRow dr in ds.Tables[sTableName].Rows)
                {
                    if (dr["ccno"].ToString().Trim() != "" && dr["ccno"].ToString().Length >= 32)
                    {
                        string s_temp = aes.decryptHex(dr["ccno"].ToString().Trim());
                        dr["ccno"] = s_temp;
                    }
                }
            }
            // decrypt cc numbers if encryption is on
            if (ds.Tables[sTableName].Columns.Contains("creditcard"))
            {
                AES aes = new AES();
                foreach (DataRow dr in ds.Tables[sTableName].Rows)
                {
                    if (dr["creditcard"].ToString().Trim() != "" && dr["creditcard"].ToString().Length >= 32)
                    {
                        string s_temp = aes.decryptHex(dr["creditcard"].ToString().Trim());
                        dr["creditcard"] = s_temp;
                    }
                }
            }
            return ds;
        }

        public string SelectCurrentDate(string lcSrv, string lcDB)
        {
            // Builds the settings lazily like the other methods so useTimeZone has sConnection,
            // then returns either a quoted local time or the text "getdate()".
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);

            if (sServer == null || sDatabase == null || sServer.Trim().Length == 0 || sDatabase.Trim().Length == 0)
                Initialize(lcSrv, lcDB);

            return this.useTimeZone();
        }

        public string SelectCurrentDate()
        {
            // Uses the stored settings as they are; the first call per server and database runs
            // the offset query.
            return this.useTimeZone();
        }

        public void UpdateTable_Audit(string user_init, string lcSrv, string lcDB, string lcSelectString)
        {
            // Same pattern as ExecCommand2_Audit without the checklist case: a failed before-read
            // disables the post audit, an UpdateTable failure propagates unaudited, and post-audit
            // errors are swallowed.
            _Recordset loRecordset = null;
            bool flag = true;

            try
            {
                loRecordset = (ADODB._Recordset)preActionAudit(lcSelectString.Trim(), lcSrv, lcDB);
            }
            catch
            {
                flag = false;
            }

            UpdateTable(lcSrv, lcDB, lcSelectString);

            if (flag)
            {
                try
                {
                    postActionAudit(lcSelectString.Trim(), lcSrv, lcDB, user_init, "0", loRecordset);
                    /*
                     * Because we are only doing auditing, we catch the exception without rethrowing and allowing the process to take down the web page.
                     * So that at the very least the user gets back to a page they can use.
                     */
                }
                catch { }
            }
        }

        public DataTable UpdateTable_Audit(string user_init,
            string sSqlSelectView,
            DataTable dtAddsAndChanges,
            string sIdentityFieldName)
        {
            // Audits around the DataTable-based UpdateTable; preActionAudit and postActionAudit
            // choose their work from the verb at the start of sSqlSelectView.
            _Recordset loRecordset = null;
            DataTable result;
            bool flag = true;

            //An Exception can arise in preActionAudit.
            try
            {
                loRecordset = (ADODB._Recordset)preActionAudit(sSqlSelectView.Trim(), sServer, sDatabase);
            }
            catch { flag = false; }

            result = UpdateTable(sSqlSelectView, dtAddsAndChanges, sIdentityFieldName);


            if (flag)
            {
                try { postActionAudit(sSqlSelectView.Trim(), sServer, sDatabase, user_init, "0", loRecordset); }
                catch { }
            }


            return result;
        }

        public void UpdateTable(string lcSrv, string lcDB, string lcSelectString)
        {
            // Runs a text UPDATE with the same lazy setup, rewrites and getdate() replacement as
            // ExecCommand2, except that only the UPDATE form of each rewrite is applied.
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);

            if (sServer == null || sDatabase == null || sServer.Trim().Length == 0 || sDatabase.Trim().Length == 0)
                Initialize(lcSrv, lcDB);

            if (lcSelectString.ToLower().IndexOf("ss_no") > 0)
            {
                if (ifEncrypt(lcSrv, lcDB))
                    if (lcSelectString.Trim().ToLower().StartsWith("update"))
                        lcSelectString = processSSN_forupdate(lcSelectString);
            }

            if (lcSelectString.ToLower().IndexOf("password") > 0)
            {
                // we need to encrypt the password in the login table
                if (lcSelectString.Trim().ToLower().StartsWith("update syslogin") || lcSelectString.Trim().ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                    lcSelectString = processPW_forupdate(lcSelectString);
            }

            if (lcSelectString.ToLower().IndexOf("ccno") > 0)
            {
                if (lcSelectString.Trim().ToLower().StartsWith("update facility"))
                    lcSelectString = processCC_forupdate(lcSelectString);
            }

            if (lcSelectString.ToLower().IndexOf("creditcard") > 0)
            {
                if (lcSelectString.Trim().ToLower().StartsWith("update rf_sslot"))
                    lcSelectString = processCC_forupdate(lcSelectString);
            }

            if (lcSelectString.ToLower().IndexOf("ccowtoken") > 0)
            {
                if (lcSelectString.Trim().ToLower().StartsWith("update sysmsl3"))
                    lcSelectString = processToken_forupdate(lcSelectString);
            }

            lcSelectString = ProcessGetDate(lcSelectString);

            using (SqlConnection lo_cn = new SqlConnection(sConnection))
            {
                lo_cn.Open();
                using (SqlCommand lo_com = new SqlCommand(lcSelectString, lo_cn))
                {
                    lo_com.CommandTimeout = 360;
                    lo_com.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// For Updates, Inserts, and Deletes from regular row grids
        /// </summary>
        /// <param name="sSqlSelectView">The SQL used to get the original data. <b>Must</b> contain the
        /// PK and cannot contain the "where" clause passed to the app. Case (upper vs lower) and
        /// line breaks don't matter.</param>
        /// <param name="dtAddsAndChanges">The table that holds added (the keyfield will be negative)
        /// and changed rows from the GUI (not deleted rows)</param>
        public DataTable UpdateTable(string sSqlSelectView,
            DataTable dtAddsAndChanges,
            string sIdentityFieldName)
        {
            // Loads the rows of sSqlSelectView with their schema, lets SqlCommandBuilder derive
            // INSERT, UPDATE and DELETE commands from that SELECT, passes the loaded table and
            // dtAddsAndChanges to Utility.MergeDataTableChanges, and then writes every pending row
            // change back with one Update call. No encryption rewrite or getdate() replacement
            // applies on this path. The returned table is the one that was saved.
            DataTable result = null;

            using (DataSet ds = new DataSet())
            {
                // AnyNameWorks, used below, is necessary to setup the DataAdapter.
                using (SqlDataAdapter sda = new SqlDataAdapter(sSqlSelectView, sConnection))
                {
                    // FillSchema brings the key and column information SqlCommandBuilder needs to
                    // build WHERE clauses for updates and deletes; without a primary key in the
                    // SELECT it cannot generate them.
                    sda.FillSchema(ds, SchemaType.Mapped, "AnyNameWorks");
                    sda.Fill(ds, "AnyNameWorks");

                    // Sets up the UpdateCommand, InsertCommand, and DeleteCommand properties
                    // based on the original SQL string
                    using (SqlCommandBuilder scb = new SqlCommandBuilder(sda))
                    {
                        // The builder must still exist when Update runs, because it supplies the
                        // commands at that time; that is why Update sits inside its using block.
                        result = ds.Tables["AnyNameWorks"];

                        Utility.MergeDataTableChanges(result, dtAddsAndChanges, sIdentityFieldName);
                        sda.Update(ds, "AnyNameWorks");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This method is designed to accept a String as a byte array and call 
        /// a SQL function to update data in a column defined as IMAGE.  This
        /// method executes immediately and does not require a DataView
        /// 
        /// </summary>
        /// <param name="lcSelectString">SQL Select statement type string</param>
        /// <param name="sIdentifier">field name to identify the image field: eg @phto.obby</param>
        /// <param name="bFileContents">Byte array to store into the image field</param>
        public void UpdateBinary(string lcSrv,
            string lcDB,
            string lcSelectString,
            string sIdentifier,
            byte[] bFileContents)
        {
            // Sends bFileContents as the value of the named parameter in the caller's statement.
            // The statement runs only when sIdentifier starts with "@" and occurs in the text;
            // otherwise the connection opens and closes with nothing executed and no error.
            // sConnection is built when empty, but Initialize is not called.
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);

            using (SqlConnection lo_cn = new SqlConnection(sConnection))
            {
                lo_cn.Open();

                if (sIdentifier.StartsWith("@") && lcSelectString.IndexOf(sIdentifier) > -1)
                {
                    using (SqlCommand lo_com = new SqlCommand())
                    {
                        lo_com.Connection = lo_cn;
                        lo_com.CommandText = lcSelectString;               //  just use the string passed in
                        // AddWithValue infers a binary SQL type from the byte array.
                        lo_com.Parameters.AddWithValue(sIdentifier, bFileContents);
                        lo_com.CommandTimeout = 360;
                        lo_com.ExecuteNonQuery();
                    }
                }
            }
        }

        // Overloaded UpdateBinary to use sServer and sDatabase.
        public void UpdateBinary(string lcSelectString,
            string sIdentifier,
            byte[] bFileContents)
        {
            // Relies on the stored settings; GetConnectString is reached only if sConnection is
            // still empty.
            UpdateBinary(sServer, sDatabase, lcSelectString, sIdentifier, bFileContents);
        }

        private void UpdateAudit(string lcSrv,
            string lcDB,
            string lcSelectString,
            params SqlParameter[] sqlParams)
        {
            // Runs a parameterized non-query for the delete-audit code; the params array lets
            // callers pass SqlParameter objects inline, and a null array is allowed.
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);

            using (SqlConnection lo_cn = new SqlConnection(sConnection))
            {
                lo_cn.Open();
                using (SqlCommand lo_com = new SqlCommand())
                {
                    lo_com.Connection = lo_cn;
                    lo_com.CommandText = lcSelectString;
                    if (sqlParams != null)
                        lo_com.Parameters.AddRange(sqlParams);
                    lo_com.CommandTimeout = 360;
                    lo_com.ExecuteNonQuery();
                }
            }
        }

        public int Insert_Record(string lcSrv,
            string lcDB,
            string InsertSQLString)
        {
            // Sends an INSERT text to the Insert_record stored procedure as @inSQLString and
            // returns the procedure's return value, which the audit path treats as the link of the
            // new row. The initial -1 is replaced whenever the method returns, since any failure
            // throws before the return.
            int result = -1;
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);

            if (sServer == null || sDatabase == null || sServer.Trim().Length == 0 || sDatabase.Trim().Length == 0)
                Initialize(lcSrv, lcDB);

            // SSN encryption here checks only for the column name, not the verb, so the text is
            // expected in the INSERT form processSSN_forinsert parses.
            if (InsertSQLString.ToLower().IndexOf("ss_no") > 0)
            {
                // encrypt/decrypt ss_no in where statment if encryption is on
                if (ifEncrypt(lcSrv, lcDB))
                {
                    InsertSQLString = processSSN_forinsert(InsertSQLString);
                }
            }
            if (InsertSQLString.ToLower().IndexOf("password") > 0)
            {
                // we need to encrypt the password in the login table
                if (InsertSQLString.Trim().ToLower().StartsWith("insert into syslogin")
                    || InsertSQLString.Trim().ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                    InsertSQLString = processPW_forinsert(InsertSQLString);
            }
            if (InsertSQLString.ToLower().IndexOf("ccno") > 0)
            {
                if (InsertSQLString.Trim().ToLower().StartsWith("insert into facility"))
                    InsertSQLString = processCC_forinsert(InsertSQLString);
            }
            if (InsertSQLString.ToLower().IndexOf("creditcard") > 0)
            {
                if (InsertSQLString.Trim().ToLower().StartsWith("insert into rf_sslot"))
                    InsertSQLString = processCC_forinsert(InsertSQLString);
            }

            InsertSQLString = ProcessGetDate(InsertSQLString);

            using (SqlConnection lo_cn = new SqlConnection(sConnection))
            {
                lo_cn.Open();

                using (SqlCommand lo_com = new SqlCommand("Insert_record", lo_cn))
                {
                    lo_com.CommandType = CommandType.StoredProcedure;
                    lo_com.CommandTimeout = 360;
                    // The whole statement is sent as varchar with size 8000.
                    SqlParameter sqlParam1 = new SqlParameter("@inSQLString", SqlDbType.VarChar, 8000);
                    sqlParam1.Direction = ParameterDirection.Input;
                    sqlParam1.Value = InsertSQLString;
                    lo_com.Parameters.Add(sqlParam1);

                    // A ReturnValue parameter's name does not reach the procedure; it only serves
                    // to read the value back after execution.
                    SqlParameter sqlParamKeyValue = new SqlParameter("ReturnValue", SqlDbType.Int);
                    sqlParamKeyValue.Direction = ParameterDirection.ReturnValue;
                    lo_com.Parameters.Add(sqlParamKeyValue);

                    lo_com.ExecuteNonQuery();
                    result = Convert.ToInt32(lo_com.Parameters["ReturnValue"].Value.ToString());

                }
            }
            return result;
        }

        public int Insert_Record_Audit(string user_init, string lcSrv,
            string lcDB,
            string InsertSQLString)
        {
            // Inserts first and then audits with the returned link; there is no before-read for
            // inserts, audit failures are swallowed, and insert failures propagate unaudited.
            var result = Insert_Record(lcSrv, lcDB, InsertSQLString);
            try
            {
                postActionAudit(InsertSQLString.Trim(), lcSrv, lcDB, user_init, result.ToString(), null);
            }
            catch { }

            return result;
        }

        // Overloaded Insert_Record to use sServer and sDatabase.
        public int Insert_Record(string InsertSQLString)
        {
            // Uses the stored settings; Insert_Record calls Initialize only if they are blank.
            return Insert_Record(sServer, sDatabase, InsertSQLString);
        }

        public int Insert_Record_Audit(string user_init, string InsertSQLString)
        {
            return Insert_Record_Audit(user_init, sServer, sDatabase, InsertSQLString);
        }

        public string ExecSTORED(string tcSrv,
                                   string tcDB,
                                   string tcStoredName,
                                   int tnTimeout,
                                   string tsParameters)
        {
            // Calls a stored procedure whose parameters arrive as one '|'-delimited string of five
            // fields each: name, ADO type name, ADO direction name, size and value. Example:
            // "@id|adInteger|adParamInput|0|42|@msg|adVarChar|adParamOutput|50|" makes @id an Int
            // input of 42 and @msg a VarChar(50) output. The result starts with "0" and gets
            // "name|value|" for each output, input-output or return parameter, so this example
            // could return "0@msg|done|".
            string lcRetVal = "0";
            string lcReturnParams = "";

            // Only the connection string is built lazily; sServer and sDatabase are not
            // initialized here.
            if (sConnection == "")
                sConnection = GetConnectString(tcSrv, tcDB, 1);

            using (SqlConnection lo_cn = new SqlConnection(sConnection))
            {

                lo_cn.Open();

                using (SqlCommand lo_com = new SqlCommand(tcStoredName, lo_cn))
                {
                    lo_com.CommandType = System.Data.CommandType.StoredProcedure;

                    // -1 leaves the SqlCommand default timeout; any other value is applied, and 0
                    // means SqlClient waits without limit.
                    if (tnTimeout > -1)
                    {
                        lo_com.CommandTimeout = tnTimeout;
                    }

                    //********************************************************************
                    //** Parameterize the Command
                    //********************************************************************
                    string lcParamName = "";
                    string lcParamValue = "";
                    string lcPassValue = "";
                    SqlDbType liParamType = SqlDbType.VarChar;
                    ParameterDirection ldParamDir = ParameterDirection.Input;
                    int liParamLen = 0;

                    if (tsParameters.Trim().Length > 0)
                    {
                        //************************************************
                        //** Element 1 : ParameterName();
                        //************************************************
                        while (tsParameters.Trim().Length > 0)
                        {
                            // Each field is cut at the next '|'; a group missing a delimiter
                            // before its value makes IndexOf return -1 and Substring throw.
                            lcPassValue = tsParameters.Substring(0, tsParameters.IndexOf("|"));
                            tsParameters = tsParameters.Substring(tsParameters.IndexOf("|") + 1);

                            //************************************************
                            //** Element 2 : ADO Type
                            //************************************************
                            liParamType = GetSqlDataType(tsParameters.Substring(0, tsParameters.IndexOf("|")));
                            tsParameters = tsParameters.Substring(tsParameters.IndexOf("|") + 1);


                            //************************************************
                            //** Element 3 : Direction
                            //************************************************
                            ldParamDir = GetParameterType(tsParameters.Substring(0, tsParameters.IndexOf("|")));
                            tsParameters = tsParameters.Substring(tsParameters.IndexOf("|") + 1);


                            //************************************************
                            //** Element 4 : Size
                            //************************************************
                            lcParamValue = tsParameters.Substring(0, tsParameters.IndexOf("|"));
                            // A blank or zero size leaves liParamLen unchanged; a non-numeric size
                            // makes Convert.ToInt32 throw.
                            if (lcParamValue.Trim().Length > 0 && Convert.ToInt32(lcParamValue) > 0)
                            {
                                liParamLen = Convert.ToInt32(lcParamValue);
                            }
                            tsParameters = tsParameters.Substring(tsParameters.IndexOf("|") + 1);


                            //************************************************
                            //** Element 5 : Value
                            //************************************************
                            if (tsParameters.IndexOf("|") > -1)
                            {
                                lcParamValue = tsParameters.Substring(0, tsParameters.IndexOf("|"));
                                tsParameters = tsParameters.Substring(tsParameters.IndexOf("|") + 1);
                            }
                            else
                            {
                                lcParamValue = tsParameters;
                                tsParameters = "";
                            }

                            // A positive size is passed to the constructor; otherwise the type's
                            // default size applies.
                            SqlParameter Param;
                            if (liParamLen > 0)
                                Param = new SqlParameter(lcPassValue, liParamType, liParamLen);
                            else
                                Param = new SqlParameter(lcPassValue, liParamType);

                            Param.Direction = ldParamDir;

                            // Values are set as strings, and SqlClient converts them to the
                            // declared SqlDbType when the command runs; output and return
                            // parameters get no value.
                            if (ldParamDir == ParameterDirection.Input || ldParamDir == ParameterDirection.InputOutput)
                                Param.Value = lcParamValue;

                            // Remember the parameters whose values are returned after the command has run
                            switch (ldParamDir)
                            {
                                case ParameterDirection.Output:
                                case ParameterDirection.InputOutput:
                                case ParameterDirection.ReturnValue:
                                    // Names are queued with a trailing '|' so the loop after
                                    // execution can cut them off one at a time.
                                    lcReturnParams += lcPassValue + "|";
                                    break;
                            }
                            lo_com.Parameters.Add(Param);
                        }
                    }

                    lo_com.ExecuteNonQuery();


                    // Output values exist only after ExecuteNonQuery, which is why the names were
                    // queued and are read back here.
                    while (lcReturnParams.Trim().Length > 0)
                    {
                        lcParamName = lcReturnParams.Substring(0, lcReturnParams.IndexOf("|"));
                        lcReturnParams = lcReturnParams.Substring(lcReturnParams.IndexOf("|") + 1);
                        // Each queued parameter is read by name; a NULL output value prints as an
                        // empty string.
                        lcRetVal = lcRetVal + lcParamName + "|" + lo_com.Parameters[lcParamName].Value.ToString() + "|";
                    }
                }
            }
            return lcRetVal;
        }

        private DbType GetDataType(string tcType)
        {
            // Maps an ADO DataTypeEnum name to a DbType; the name is trimmed and upper-cased
            // first, so matching ignores case, and an unknown name gives String.
            DbType loType = System.Data.DbType.String;

            tcType = tcType.Trim().ToUpper();

            if (tcType.Equals("ADCHAR"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADINTEGER"))
            {
                loType = System.Data.DbType.Int32;
            }
            else if (tcType.Equals("ADNUMERIC"))
            {
                loType = System.Data.DbType.VarNumeric;
            }
            else if (tcType.Equals("ADBOOLEAN"))
            {
                loType = System.Data.DbType.Boolean;
            }
            else if (tcType.Equals("ADDATE"))
            {
                loType = System.Data.DbType.Date;
            }
            else if (tcType.Equals("ADDECIMAL"))
            {
                loType = System.Data.DbType.Decimal;
            }
            else if (tcType.Equals("ADDOUBLE"))
            {
                loType = System.Data.DbType.Double;
            }
            else if (tcType.Equals("ADBIGINT"))
            {
                loType = System.Data.DbType.Int64;
            }
            else if (tcType.Equals("ADBINARY"))
            {
                loType = System.Data.DbType.Binary;
            }
            else if (tcType.Equals("ADBSTR"))
            {
                loType = System.Data.DbType.AnsiString;
            }
            else if (tcType.Equals("ADCHAPTER"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADCURRENCY"))
            {
                loType = System.Data.DbType.Currency;
            }
            else if (tcType.Equals("ADDBDATE"))
            {
                loType = System.Data.DbType.DateTime;
            }
            else if (tcType.Equals("ADDBFILETIME"))
            {
                loType = System.Data.DbType.Time;
            }
            else if (tcType.Equals("ADDBTIME"))
            {
                loType = System.Data.DbType.Time;
            }
            else if (tcType.Equals("ADDBTIMESTAMP"))
            {
                loType = System.Data.DbType.Time;
            }
            else if (tcType.Equals("ADEMPTY"))
            {
                loType = System.Data.DbType.AnsiString;
            }
            else if (tcType.Equals("ADERROR"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADFILETIME"))
            {
                loType = System.Data.DbType.Time;
            }
            else if (tcType.Equals("ADGUID"))
            {
                loType = System.Data.DbType.Guid;
            }
            else if (tcType.Equals("ADLONGVARBINARY"))
            {
                loType = System.Data.DbType.Binary;
            }
            else if (tcType.Equals("ADLONGVARCHAR"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADLONGVARWCHAR"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADPROPVARIANT"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADSINGLE"))
            {
                loType = System.Data.DbType.Single;
            }
            else if (tcType.Equals("ADSMALLINT"))
            {
                loType = System.Data.DbType.Int16;
            }
            else if (tcType.Equals("ADTINYINT"))
            {
                loType = System.Data.DbType.Int16;
            }
            else if (tcType.Equals("ADUNSIGNEDBIGINT"))
            {
                loType = System.Data.DbType.UInt64;
            }
            else if (tcType.Equals("ADUNSIGNEDINT"))
            {
                loType = System.Data.DbType.UInt32;
            }
            else if (tcType.Equals("ADUNSIGNEDSMALLINT"))
            {
                loType = System.Data.DbType.UInt16;
            }
            else if (tcType.Equals("ADUNSIGNEDTINYINT"))
            {
                loType = System.Data.DbType.UInt16;
            }
            else if (tcType.Equals("ADUSERDEFINED"))
            {
                loType = System.Data.DbType.Object;
            }
            else if (tcType.Equals("ADVARBINARY"))
            {
                loType = System.Data.DbType.Binary;
            }
            else if (tcType.Equals("ADVARCHAR"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADVARIANT"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADVARNUMERIC"))
            {
                loType = System.Data.DbType.Int32;
            }
            else if (tcType.Equals("ADVARWCHAR"))
            {
                loType = System.Data.DbType.String;
            }
            else if (tcType.Equals("ADWCHAR"))
            {
                loType = System.Data.DbType.String;
            }

            return loType;
        }

        private SqlDbType GetSqlDataType(string tcType)
        {
            // Maps an ADO type name to the SqlDbType that ExecSTORED gives a parameter; the name
            // is trimmed and upper-cased, and an unknown name gives VarChar. Several ADO names
            // share one SQL type, for example adChar, adWChar and adVarWChar all give VarChar.
            SqlDbType loType = System.Data.SqlDbType.VarChar;

            tcType = tcType.Trim().ToUpper();

            if (tcType.Equals("ADCHAR"))
            {
                loType = System.Data.SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADINTEGER"))
            {
                loType = System.Data.SqlDbType.Int;
            }
            else if (tcType.Equals("ADNUMERIC"))
            {
                loType = System.Data.SqlDbType.Int;
            }
            else if (tcType.Equals("ADBOOLEAN"))
            {
                loType = System.Data.SqlDbType.Bit;
            }
            else if (tcType.Equals("ADDATE"))
            {
                loType = System.Data.SqlDbType.DateTime;
            }
            else if (tcType.Equals("ADDECIMAL"))
            {
                loType = System.Data.SqlDbType.Decimal;
            }
            else if (tcType.Equals("ADDOUBLE"))
            {
                loType = System.Data.SqlDbType.Float;
            }
            else if (tcType.Equals("ADBIGINT"))
            {
                loType = System.Data.SqlDbType.BigInt;
            }
            else if (tcType.Equals("ADBINARY"))
            {
                loType = System.Data.SqlDbType.Binary;
            }
            else if (tcType.Equals("ADBSTR"))
            {
                loType = System.Data.SqlDbType.VarBinary;
            }
            else if (tcType.Equals("ADCHAPTER"))
            {
                loType = System.Data.SqlDbType.NText;
            }
            else if (tcType.Equals("ADCURRENCY"))
            {
                loType = System.Data.SqlDbType.Money;
            }
            else if (tcType.Equals("ADDBDATE"))
            {
                loType = System.Data.SqlDbType.DateTime;
            }
            else if (tcType.Equals("ADDBFILETIME"))
            {
                loType = System.Data.SqlDbType.Timestamp;
            }
            else if (tcType.Equals("ADDBTIME"))
            {
                loType = System.Data.SqlDbType.DateTime;
            }
            else if (tcType.Equals("ADDBTIMESTAMP"))
            {
                loType = System.Data.SqlDbType.DateTime;
            }
            else if (tcType.Equals("ADEMPTY"))
            {
                loType = System.Data.SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADERROR"))
            {
                loType = System.Data.SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADFILETIME"))
            {
                loType = System.Data.SqlDbType.Timestamp;
            }
            else if (tcType.Equals("ADGUID"))
            {
                loType = System.Data.SqlDbType.UniqueIdentifier;
            }
            else if (tcType.Equals("ADLONGVARBINARY"))
            {
                loType = System.Data.SqlDbType.VarBinary;
            }
            else if (tcType.Equals("ADLONGVARCHAR"))
            {
                loType = System.Data.SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADLONGVARWCHAR"))
            {
                loType = System.Data.SqlDbType.Text;
            }
            else if (tcType.Equals("ADPROPVARIANT"))
            {
                loType = System.Data.SqlDbType.Variant;
            }
            else if (tcType.Equals("ADSINGLE"))
            {
                loType = System.Data.SqlDbType.SmallInt;
            }
            else if (tcType.Equals("ADSMALLINT"))
            {
                loType = System.Data.SqlDbType.SmallInt;
            }
            else if (tcType.Equals("ADTINYINT"))
            {
                loType = System.Data.SqlDbType.TinyInt;
            }
            else if (tcType.Equals("ADUNSIGNEDBIGINT"))
            {
                loType = System.Data.SqlDbType.BigInt;
            }
            else if (tcType.Equals("ADUNSIGNEDINT"))
            {
                loType = System.Data.SqlDbType.Int;
            }
            else if (tcType.Equals("ADUNSIGNEDSMALLINT"))
            {
                loType = System.Data.SqlDbType.SmallInt;
            }
            else if (tcType.Equals("ADUNSIGNEDTINYINT"))
            {
                loType = System.Data.SqlDbType.TinyInt;
            }
            else if (tcType.Equals("ADUSERDEFINED"))
            {
                loType = System.Data.SqlDbType.Variant;
            }
            else if (tcType.Equals("ADVARBINARY"))
            {
                loType = System.Data.SqlDbType.Binary;
            }
            else if (tcType.Equals("ADVARCHAR"))
            {
                loType = System.Data.SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADVARIANT"))
            {
                loType = System.Data.SqlDbType.Variant;
            }
            else if (tcType.Equals("ADVARNUMERIC"))
            {
                loType = System.Data.SqlDbType.Int;
            }
            else if (tcType.Equals("ADVARWCHAR"))
            {
                loType = System.Data.SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADWCHAR"))
            {
                loType = System.Data.SqlDbType.VarChar;
            }

            return loType;
        }

        private ParameterDirection GetParameterType(string tcType)
        {
            // Maps ADO direction names to ParameterDirection, ignoring case; unknown names give
            // Input and adParamUnknown gives InputOutput.
            ParameterDirection loType = ParameterDirection.Input;

            tcType = tcType.Trim().ToUpper();

            if (tcType.Equals("ADPARAMINPUT"))
            {
                loType = ParameterDirection.Input;
            }
            else if (tcType.Equals("ADPARAMINPUTOUTPUT"))
            {
                loType = ParameterDirection.InputOutput;
            }
            else if (tcType.Equals("ADPARAMOUTPUT"))
            {
                loType = ParameterDirection.Output;
            }
            else if (tcType.Equals("ADPARAMRETURNVALUE"))
            {
                loType = ParameterDirection.ReturnValue;
            }
            else if (tcType.Equals("ADPARAMUNKNOWN"))
            {
                loType = ParameterDirection.InputOutput;
            }
            return loType;
        }

        /// <summary>
        /// Returns a quoted time literal built from this machine's clock plus the hours stored for
        /// this server and database, formatted MM/dd/yyyy HH:mm:ss, or the text "getdate()" if
        /// building it fails. Example: a local time of 14:05:00 with an offset of -2 gives a
        /// literal ending in 12:05:00, which ProcessGetDate puts where getdate() was.
        /// </summary>
        private string useTimeZone()
        {
            // Set the default value for returning the server time.
            string result = "getdate()";

            // The key is sServer and sDatabase concatenated without a separator.
            int iArrayIndex = Array.IndexOf(gsTimeZoneServerDB, this.sServer + this.sDatabase);

            // Look up and cache the offset the first time this server and database are used
            if (iArrayIndex == -1)
            {
                DataTable dtTimeZoneOffset = new DataTable();

                // The offset query runs only on the first use of a pair; if it throws, the
                // exception leaves the method before a slot is taken, so the next call tries
                // again.
                using (SqlDataAdapter SqlDA = new SqlDataAdapter("SELECT offsetFromServer FROM TimeZoneList join sysmsl3 on TimeZoneID = serverTimeZone", sConnection))
                {
                    SqlDA.SelectCommand.CommandTimeout = iCommandTimeout;
                    SqlDA.Fill(dtTimeZoneOffset);
                }
                
                // A new pair claims the next slot with offset 0, which remains when the query
                // returns no row or a value TryParse rejects, since TryParse writes 0 on failure.
                iArrayIndex = giTimeZoneIndex;
                giTimeZoneIndex++;
                glTimeZoneOffset[iArrayIndex] = 0;
                gsTimeZoneServerDB[iArrayIndex] = sServer + sDatabase;
                if (dtTimeZoneOffset.Rows.Count > 0)
                {
                    // Only the first row's offsetFromServer is used; it is trimmed and parsed as a
                    // whole number that is later added as hours.
                    Int32.TryParse(dtTimeZoneOffset.Rows[0]["offsetFromServer"].ToString().Trim(), out glTimeZoneOffset[iArrayIndex]); 
                }

                dtTimeZoneOffset = null;
            }
            // True at this point in every case, since a pair that was missing has just been given
            // a slot.
            if (iArrayIndex > -1)
            {
                try
                {
                    string sDateTimeDelimiter = "'";
                    // Add a tick onto the start of the date and time and another onto the end
                    DateTime dtServerDateTime = System.DateTime.Now;
                    // Apply the cached time zone offset of this server and database
                    dtServerDateTime = dtServerDateTime.AddHours(Convert.ToDouble(glTimeZoneOffset[iArrayIndex]));
                    // The single quotes let the value stand in a SQL statement where getdate()
                    // was.
                    result = sDateTimeDelimiter + dtServerDateTime.ToString("MM/dd/yyyy HH:mm:ss") + sDateTimeDelimiter;

                }
                catch
                {
                    result = "getdate()";
                }
            }
            return result;
        }

        //	QueryOtherData():
        //		Returns the value of a token in OtherData.
        //
        //		Example:
        //		OtherData = 'db^Login=user^Password=...^Server=sqlhost'
        //		token = 'SERVER'
        //		Result:
        //		'sqlhost'
        private string QueryOtherData(string OtherData, string token)
        {
            // Looks for "^TOKEN" in an upper-cased copy, so matching ignores case, then cuts the
            // value from the original text so its case is kept; the +1 skips the "=" after the
            // token name. The value ends at the next "^" or at the end. Example:
            // "x^Login=Bob^Password=pw" with token "LOGIN" returns "Bob". A token in the first
            // segment, which has no leading "^", is not found, and a missing token returns "".
            string result = "";
            string tempOtherData = "";
            string lcSav = OtherData;
            int liPos;

            OtherData = OtherData.Trim().ToUpper();
            token = "^" + token.Trim().ToUpper();
            liPos = OtherData.IndexOf(token);
            if (liPos >= 0)
            {
                if (((int)liPos + token.Length) < OtherData.Length)
                {
                    result = lcSav.Substring(liPos + token.Length + 1);
                    liPos = result.IndexOf("^");
                    if (liPos > 0)
                    {
                        tempOtherData = result.Substring(0, liPos);
                    }
                    else
                    {
                        tempOtherData = result;
                    }
                }
            }
            return tempOtherData;
        }

        /// <summary>
        /// Builds a connection string from a server value and a database without touching the
        /// instance fields. Type 1 leaves out "Provider=SQLOLEDB.1;" for SqlClient; any other type
        /// keeps it for ADO. A virtualPath starting with "/" is resolved through SQLAuthHelper;
        /// otherwise it is a server name or encoded token. A SERVER token gives a SQL-login string,
        /// no token gives integrated security with the raw value as Data Source, and every branch
        /// uses a fixed 10-second Connect Timeout.
        /// </summary>
        public string GetConnectString(string virtualPath, string physPath, int type)
        {
            var connectString = String.Empty;
            var providerString = "Provider=SQLOLEDB.1;";

            if (type == 1) providerString = "";//	if not used with an optimizer
            
            if (virtualPath.StartsWith("/")) //SQL-Auth case.
            {
                var databaseToken = SQLAuthHelper.GetSQLauthString(physPath, virtualPath);
                var instanceToken = SQLAuthHelper.GetDatabaseString(physPath, virtualPath);
                // The helper's string may itself be encoded: Back is tried first, and the raw
                // string is used when the decoded text has no SERVER token.
                var initialTokenToCompleteConnectionString = Back(databaseToken);
                var instanceName = QueryOtherData(initialTokenToCompleteConnectionString, "SERVER");
                if (instanceName.Length == 0)
                {
                    instanceName = QueryOtherData(databaseToken, "SERVER");
                    initialTokenToCompleteConnectionString = databaseToken;
                }
                if (instanceName.Length > 0)
                {
                    var uid = QueryOtherData(initialTokenToCompleteConnectionString, "LOGIN");
                    var pwd = QueryOtherData(initialTokenToCompleteConnectionString, "PASSWORD");

                    connectString = providerString +
                                    "Persist Security Info=True;User ID=" + uid + ";";
                    connectString += "Password=" + pwd + ";";
                    connectString += ("Initial Catalog=" + instanceToken.Trim() + ";");
                    connectString += ("Data Source=" + instanceName.Trim() + ";");
                    // A fixed 10 seconds here, unlike the timeouts InitializeSqlAuth writes.
                    connectString += "Connect Timeout=10";
                }
                else // Integrated security SQL-Auth case.
                {
                    /*
                     * If we're in this case, SQL-Auth is on, but we're using a windows-login instead of a sql-login.
                     * These logins only require the database name, which we are running through the original method 
                     * in the else case below.
                     */
                    connectString = providerString + "Integrated Security=SSPI;" +
                                    "Persist Security Info=False;" +
                                    "Initial Catalog=" + instanceToken.Trim() + ";";
                    // Here the helper's first string serves as the Data Source and the database
                    // comes from its second string.
                    connectString += "Data Source=" + databaseToken.Trim() + ";Connect Timeout=10";
                }
            }
            else //Regular Case.
            {
                // physPath is the database name, virtualPath the server name or connection token.
                var tempOtherData = Back(virtualPath); // The decrypted authentication/connection token. Definitely gets the Server.
                var instanceName = QueryOtherData(tempOtherData, "SERVER"); // The Server (instance) name. Sometimes is empty.
                if (instanceName.Length == 0)
                {
                    instanceName = QueryOtherData(virtualPath, "SERVER");
                    tempOtherData = virtualPath;
                }
                if (type == 1)
                {
                    providerString = "";
                }
                if (instanceName.Length > 0)
                {
                    var uid = QueryOtherData(tempOtherData, "LOGIN");// The login name.
                    var pwd = QueryOtherData(tempOtherData, "PASSWORD"); // The login password.

                    connectString = providerString +
                                    "Persist Security Info=True;User ID=" + uid + ";";
                    connectString += "Password=" + pwd + ";";
                    connectString += ("Initial Catalog=" + physPath.Trim() + ";");
                    connectString += ("Data Source=" + instanceName.Trim() + ";");
                    connectString += "Connect Timeout=10";
                }
                else
                {
                    connectString = providerString + "Integrated Security=SSPI;" +
                                    "Persist Security Info=False;" +
                                    "Initial Catalog=" + physPath.Trim() + ";";
                    connectString += "Data Source=" + virtualPath.Trim() + ";Connect Timeout=10";
                }
            }
            return connectString;
        }

        // Overloaded GetConnectString that includes the OLE DB provider.
        public string GetConnectString(string OtherData, string Database)
        {
            // Type 0 keeps the OLE DB provider keyword, for ADO connections.
            return GetConnectString(OtherData, Database, 0);
        }

        //************************************************************************
        //** This technique is not new.  There are a number of
        //** example on the web that show how to encrypt and
        //** decrypt strings using C#
        //************************************************************************

        private string Front(string lcstr)
        {
            // Encoding routine built on Bling: a random key character from Random.Next(33, 93) is
            // used as the Bling offset and appended to the result, which is then regrouped three
            // characters per input character and passed through Bling again with offset 6.
            string lcRetval;
            string lcWork1 = "";
            string lcSeed;
            int lnRand = 0;
            char lcVal = ' ';
            int i = 0;
            lcSeed = lcstr + "WtX5h";
            Random RandObj = new Random();
            // Random.Next(33, 93) returns a value from 33 to 92.
            lnRand = RandObj.Next(33, 93);
            lcVal = (char)lnRand;
            lcSeed = lcSeed.Substring(0, 5);
            lcRetval = Bling(lcSeed + lcstr, lnRand) + (char)lcVal;
            string lcWork2 = "";
            for (i = 1; i < lcRetval.Length; i++)
            {
                lcWork2 = "00" + (lcRetval.Substring(i, 1) + "123").Trim();
                lcWork1 += lcWork2.Substring(lcWork2.Length - 3);
            }
            return Bling(lcWork1, 6);
        }

        private string Back(string lcstr)
        {
            // Decodes a token: Bling with offset 6, then three-digit groups read from the second
            // character on, each minus 123, joined as decimal text; the last digit is the offset
            // for a second Bling, whose first six characters are dropped. Any parse or index
            // failure returns the sentence "Encryption format not valid.", which holds no "^"
            // tokens, so callers that search it with QueryOtherData fall back to the raw text.
            string lcRetVal = "";
            int liLen = 0;
            string lcVal = " ";
            int i = 0;
            String lcIntStr = "";
            lcstr = Bling(lcstr, 6);
            try
            {
                i = 1;
                // Reads three characters at a time starting from the second character.
                for (i = 1; i < lcstr.Length; i = i + 3)
                {
                    lcIntStr += Convert.ToString(Convert.ToInt32(lcstr.Substring(i, 3)) - 123);
                }

                liLen = lcIntStr.Length;
                if (liLen > 1)
                {
                    lcVal = lcIntStr.Substring(lcIntStr.Length - 1, 1);
                    lcIntStr = lcIntStr.Substring(0, liLen - 1);
                }

                // Five characters or fewer decode to an empty string.
                if (lcIntStr.Length > 5)
                {
                    lcRetVal = Bling(lcIntStr, Convert.ToInt32(lcVal));
                    lcRetVal = lcRetVal.Substring(6);
                }
                else
                    lcRetVal = "";
            }
            catch
            {
                return "Encryption format not valid.";
            }
            return lcRetVal;
        }

        //	Bling(string,integer) gives back cleartext from an encrypted string
        //		using the given integer
        private string Bling(string lcstr, int Offset)
        {
            // Rebuilds the string from its second character on, so the result is one character
            // shorter; each character is XORed with 64 plus 49 modulo a divisor chosen by
            // position. Example: position 1 with offset 6 gives lnMod 7, none of the rules for 5,
            // 3 or 2 applies, the divisor is 26, 49 % 26 is 23, and the character is XORed with
            // 87. The rules are tested in the order 5, 3, 2, so position 15 uses the rule for 5.
            String lcRetVal = "";
            int lnChr = 0;
            int lnDummy = 0;
            int lnSeed = 0;
            int lnMod = 0;
            int i = 0;

            i = 1;
            for (i = 1; i < lcstr.Length; i++)
            {
                // Once i + Offset exceeds 29 only Offset is reduced modulo 29, so lnMod still
                // grows with i.
                if ((i + Offset) > 29)
                {
                    lnMod = i + (Offset % 29);
                }
                else
                {
                    lnMod = i + Offset;
                }

                lnChr = Convert.ToChar(lcstr.Substring(i, 1));

                if ((i % 5) == 0)
                {
                    lnSeed = 49 % (lnMod + 11);
                }
                else if ((i % 3) == 0)
                {
                    lnSeed = 49 % (lnMod + 13);
                }
                else if ((i % 2) == 0)
                {
                    lnSeed = 49 % (lnMod + 17);
                }
                else
                {
                    lnSeed = 49 % (lnMod + 19);
                }

                lnChr ^= (lnSeed + 64);

                lcRetVal += Convert.ToString((char)lnChr);
            }
            return lcRetVal;
        }

        // preActionAudit, postActionAudit, preUpdateRecordAudit & postUpdateRecordAudit
        // connect to Mellavex using the given server and database.

        private _Recordset preActionAudit(string SQL, string server, string database)
        {
            // Reads the rows an UPDATE or DELETE will change through the ADO SimpleSelect so the
            // post audit can compare old values; INSERT and any other verb return null. The verb
            // test ignores case but not leading spaces, which is why callers pass trimmed text.
            if (SQL.ToUpper().StartsWith("UPDATE"))
                return preUpdateRecordAudit(SQL, server, database);
            else if (SQL.ToUpper().StartsWith("INSERT"))
                return null;
            else if (SQL.ToUpper().StartsWith("DELETE"))
                return preDeleteRecordAudit(SQL, server, database);
            else
                return null;
        }

        private void postActionAudit(string SQL, string server, string database, string user_init, string llRet, _Recordset loRecordset)
        {
            // Sends UPDATE and DELETE to the recordset-based writers with the snapshot, and INSERT
            // to the insert writer with llRet as the new row's link; other verbs write nothing.
            if (SQL.ToUpper().StartsWith("UPDATE"))
                postUpdateRecordAudit(SQL, server, database, user_init, loRecordset);
            else if (SQL.ToUpper().StartsWith("INSERT"))
                postInsertRecordAudit(SQL, server, database, user_init, llRet);
            else if (SQL.ToUpper().StartsWith("DELETE"))
                postDeleteRecordAudit(SQL, server, database, user_init, loRecordset);
        }

        private _Recordset preUpdateRecordAudit(string SQL, string server, string database)
        {
            // Example: "UPDATE drname SET a='x' WHERE link=5" is upper-cased, the table "DRNAME"
            // is cut between the verb and the first " SET ", and the condition "LINK=5" is taken
            // after the last " WHERE ". String literals in the condition are upper-cased too.
            SQL = SQL.ToUpper();
            int pos1 = SQL.IndexOf(" SET ");
            int pos2 = SQL.LastIndexOf(" WHERE ");
            string rtable = SQL.Substring(6, pos1 - 6).Trim();
            string rwhere = SQL.Substring(pos2 + 7).Trim();
            // SimpleSelect returns a disconnected client-side recordset, so this snapshot of the
            // old rows outlives the connection and stays readable after the UPDATE.
            return (_Recordset)SimpleSelect(server, database, "SELECT * FROM " + rtable + " WHERE " + rwhere);
        }

        private void PostUpdateAudit(string sqlStatement, SqlParameter[] sqlParams, DataTable auditTable, string sysloginInitials)
        {
            // DataTable version of postUpdateRecordAudit, used by ExecuteSql. For each old row it
            // finds the doctor id, patient link and category, splits the SET list into
            // column=value pairs, and inserts one audit row of type 'E' for each column whose new
            // value differs from the old one. New values come from the statement text, or from
            // sqlParams when that is given.
            int flag;
            string sLink;
            //Holds the original mixed sql for reuse eg original SQL may be
            //UPDATE tbl SET @param=@param WHERE @param=@param
            string originalSql = sqlStatement;
            //Upper for parsing
            string strSql = sqlStatement.ToUpper();

            int pos1 = strSql.IndexOf(" SET ");
            //Retrieve the table
            string rtable = strSql.Substring(6, pos1 - 6).Trim();
            //Retrieve the parameter value update list
            int pos2 = strSql.LastIndexOf(" WHERE ");
            // The SET list is cut from the original text so its values keep their case.
            string rfields = originalSql.Substring(pos1 + 5, pos2 - pos1 - 5).Trim();


            // Splitting on every comma breaks values that contain commas; the loop below joins
            // those pieces back together.
            var fields = rfields.Split(',');
            var length = fields.Length;

            try
            {
                //For each row who's columns need audit, we determine
                //It's parent primary key and do a query based off that formatStr
                foreach (DataRow auditRow in auditTable.Rows)
                {
                    //get the link field of this row
                    try { sLink = auditRow["link"].ToString().Trim(); }
                    catch { sLink = ""; }

                    // Defaults when the table has no rule or the lookup finds nothing: empty
                    // doctor id, patient and category.
                    string drid = "";
                    string lPatient = "";
                    string sSchtype = "";

                    // Case labels are upper case because rtable was cut from the upper-cased
                    // statement.
                    switch (rtable)
                    {
                        case "DRNAME":
                            //dr_id field exists in the table
                            drid = auditRow["dr_id"].ToString();
                            break;
                        case "PATIENT":
                            //Only doing a patient audit trace when Patient data has been edited.
                            lPatient = sLink;
                            break;
                        case "DR_CHK_ITEMS":
                            // DR_CHK_ITEMS rows are audited only when the SET text contains "= "
                            // followed by this row's link, as in a CASE ... WHEN link = n form;
                            // other rows are skipped with continue.
                            var check = ("= " + sLink);
                            if (rfields.IndexOf(check) < 0) continue;

                            // The patient comes from the admission when l_admit is positive,
                            // otherwise from dr_chk itself, and sch_type becomes the category.
                            string querystring = "select DR_ID,case when isnull(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else l_patient end as l_patient, chklist.sch_type" +
                            " from DR_CHK,chklist where chklist.link=dr_chk.l_chklist and dr_chk.link = (SELECT l_dr_chk FROM dr_chk_items WHERE link = " + sLink + ")";
                            DataTable result = ExecuteSql(querystring, null, null);

                            if (result.Rows.Count != 0)
                            {
                                drid = result.Rows[0]["dr_id"].ToString();
                                lPatient = result.Rows[0]["l_patient"].ToString();
                                sSchtype = result.Rows[0]["sch_type"].ToString();//Looks up the "Check List Category"
                            }
                            break;

                        case "CHKLIST_ITEMS":
                            // CHKLIST_ITEMS changes carry their checklist's sch_type as a category
                            // prefix.
                            var r2 = ExecuteSql("SELECT chklist.sch_type FROM ChkList_Items join chklist on ChkList_Items.l_chklist = chklist.link WHERE ChkList_Items.link = " + sLink + " ", null, null);

                            if (r2.Rows.Count != 0)
                            {
                                sSchtype = r2.Rows[0]["sch_type"].ToString().Trim() + ":<br>";
                            }
                            break;
                        case "CONTACTS":
                        case "ADDRSERVICES":
                            //Gets the dr_id from the address this belongs to.
                            var addr1Link = auditRow["l_address1"].ToString().Trim();
                            result = ExecuteSql("select dr_id from address1 where link=" + addr1Link, null, null);
                            if (result.Rows.Count != 0)
                                drid = result.Rows[0]["dr_id"].ToString();
                            break;
                        case "ADDRESS2":
                            //Gets the dr_id from the address this belongs to.
                            var addr2Link = auditRow["l_address"].ToString().Trim();
                            result = ExecuteSql("select dr_id from address1 where link=" + addr2Link, null, null);
                            if (result.Rows.Count != 0)
                                drid = result.Rows[0]["dr_id"].ToString();
                            break;
                        case "GME_RES_PROG_REV":
                            //Gets the dr_id from the staff status this belongs to.
                            var stfstatuLink = auditRow["l_stfstatu"].ToString().Trim();
                            result = ExecuteSql("select dr_id from stfstatu where link=" + stfstatuLink, null, null);
                            if (result.Rows.Count != 0)
                                drid = result.Rows[0]["dr_id"].ToString();
                            break;
                        case "GME_RES_SUBPROG_REV":
                            //Gets the dr_id from the schedule block this belongs to.
                            var gmescbLink = auditRow["l_gme_schedule_block"].ToString().Trim();
                            result = ExecuteSql("select dr_id from gme_schedule_block where link=" + gmescbLink, null, null);
                            if (result.Rows.Count != 0)
                                drid = result.Rows[0]["dr_id"].ToString();
                            break;

                        case "DR_CHK":
                            //DR_CHK has two foreign keys . . .

                            result = ExecuteSql("select case when ISNULL(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else dr_chk.l_patient end as l_patient, dr_chk.dr_id from dr_chk where link = " + sLink, null, null);
                            if (result.Rows.Count != 0)
                            {
                                try { drid = result.Rows[0]["dr_id"].ToString(); }
                                catch { }

                                try { lPatient = result.Rows[0]["l_patient"].ToString().Trim(); }
                                catch { }
                            }

                            break;

                        // Audit rule for tables utlzmgt and pay_hist.
                        case "UTLZMGT":
                        case "PAY_HIST":
                            // The table name comes from rtable, which matched this case label, and
                            // the row link is bound as @link.
                            string queryTest = "select a.l_patient from " + rtable + " z join admit a on z.l_admit = a.link where z.link = @link";

                            SqlParameter[] lookupParams = new SqlParameter[2];
                            lookupParams[0] = new SqlParameter("@tablename", SqlDbType.VarChar) { Value = rtable };
                            lookupParams[1] = new SqlParameter("@link", SqlDbType.Int) { Value = sLink };

                            DataTable orghost = ExecuteSql(queryTest, lookupParams, null);

                            if (orghost.Rows.Count != 0)
                            {
                                try { drid = auditRow["dr_id"].ToString(); }
                                catch { }

                                try { lPatient = orghost.Rows[0]["l_patient"].ToString().Trim(); }
                                catch { }
                            }

                            break;
                        case "BLOODUSE":
                        case "CASEREV":
                        case "CLAIMS":
                        case "CONSTAY":
                        case "DRUGUSE":
                        case "INCIDENT":
                        case "INFESURV":
                        case "MONITOR":
                        case "PROC_PAT":
                        case "UTILADM":
                            // Same lookup for tables that carry dr_id and reach the patient
                            // through admit.
                            string extendedQuery = "select z.dr_id, a.l_patient from " + rtable + " z join admit a on z.l_admit = a.link where z.link = @link";

                            SqlParameter[] extendedQueryParams = new SqlParameter[2];
                            extendedQueryParams[0] = new SqlParameter("@tablename", SqlDbType.VarChar) { Value = rtable };
                            extendedQueryParams[1] = new SqlParameter("@link", SqlDbType.Int) { Value = sLink };

                            DataTable extendedQueryResult = ExecuteSql(extendedQuery, extendedQueryParams, null);

                            if (extendedQueryResult.Rows.Count != 0)
                            {
                                try { drid = extendedQueryResult.Rows[0]["dr_id"].ToString(); }
                                catch { }

                                try { lPatient = extendedQueryResult.Rows[0]["l_patient"].ToString().Trim(); }
                                catch { }
                            }

                            break;

                        // Audit rule for ANSWERLINE
                        case "ANSWERLINE":
                            string answerLineAuditQuery = "select m.dr_id, a.l_patient from " + rtable + " z join monitor m on z.l_monitor = m.link join admit a on m.l_admit = a.link where z.link = @link";

                            SqlParameter[] answerLineAuditQueryParams = new SqlParameter[2];
                            answerLineAuditQueryParams[0] = new SqlParameter("@tablename", SqlDbType.VarChar) { Value = rtable };
                            answerLineAuditQueryParams[1] = new SqlParameter("@link", SqlDbType.Int) { Value = sLink };

                            DataTable answerLineAuditQueryResult = ExecuteSql(answerLineAuditQuery, answerLineAuditQueryParams, null);

                            if (answerLineAuditQueryResult.Rows.Count != 0)
                            {
                                try { drid = answerLineAuditQueryResult.Rows[0]["dr_id"].ToString(); }
                                catch { }

                                try { lPatient = answerLineAuditQueryResult.Rows[0]["l_patient"].ToString().Trim(); }
                                catch { }
                            }

                            break;

                        // rf_sslot keeps the patient in l_sf_pop; when the lookup's value is
                        // empty, the old row's own l_sf_pop is used.
                        case "RF_SSLOT":
                            var rfSslotQuery = "select z.l_sf_pop from " + rtable + " z where z.link = @link";
                            var rfSslotQueryParams = new SqlParameter[2];
                            rfSslotQueryParams[0] = new SqlParameter("@tablename", SqlDbType.VarChar) { Value = rtable };
                            rfSslotQueryParams[1] = new SqlParameter("@link", SqlDbType.Int) { Value = sLink };

                            DataTable rfSslot = ExecuteSql(rfSslotQuery, rfSslotQueryParams, null);

                            if (rfSslot.Rows.Count != 0)
                            {
                                try { drid = auditRow["dr_id"].ToString(); }
                                catch { }

                                try
                                {
                                    lPatient = rfSslot.Rows[0]["l_sf_pop"].ToString();

                                    if (lPatient == String.Empty)
                                    {
                                        lPatient = auditRow["l_sf_pop"].ToString();
                                    }
                                }
                                catch { }
                            }

                            break;
                        // l_sf_pop is read last, so when both columns exist it replaces l_patient.
                        default:
                            // Prevent issues, but still audit what the user did update.
                            if (auditRow.Table.Columns.Contains("dr_id"))
                            {
                                drid = auditRow["dr_id"].ToString();
                            }
                            if (auditRow.Table.Columns.Contains("l_patient"))
                            {
                                lPatient = auditRow["l_patient"].ToString();
                            }
                            if (auditRow.Table.Columns.Contains("l_sf_pop"))
                            {
                                lPatient = auditRow["l_sf_pop"].ToString();
                            }
                            break;
                    }

                    //Updates can have multiple fields in a single update statement
                    //we create one audit for each field
                    for (var i = 0; i < length; i++)
                    {
                        // Example: "a='1,2', b='x'" splits into "a='1", "2'" and "b='x'". The
                        // piece "2'" has no "=", so Substring throws and the catch joins it to
                        // give "a='1,2'"; "b" is a column of the row, so the loop stops there.
                        var temp = fields[i].Trim();

                        /*
                         * This handles values that contain a comma.
                         * When the next token doesn't start with a column name of the row,
                         * it is joined back onto the current token with the comma,
                         * until the next token starts with a column name again.
                         */
                        while (i < length - 1)
                        {
                            string nextTemp = fields[i + 1].Trim();
                            try
                            {
                                int nextTempIndex = nextTemp.IndexOf("=");
                                string nextFieldName = nextTemp.Substring(0, nextTempIndex).Trim();
                                // Indexing a DataRow by a name that is not a column throws, which
                                // signals that the piece still belongs to the previous value.
                                auditRow[nextFieldName].ToString(); //Throws exception when "prefix" isn't a table column name.
                                break;
                            }
                            catch
                            {
                                //We carry over the prefix when it doesn't exist, 
                                //and build a prefix that contains all of the previous tokens.
                                temp = temp + "," + nextTemp;
                                i++;
                            }
                        }

                        var pos = temp.IndexOf("=");
                        var tname = temp.Substring(0, pos).Trim();

                        // Compared with the text as written, so only the upper-case spelling
                        // LST_MD_DT is skipped.
                        if (tname == "LST_MD_DT")
                        {
                            //Ignore this one, as it's just an update of the last modified data and user
                            continue;
                        }

                        //We look for a value between the single quotes.
                        var tCon = string.Empty;
                        // Surrounding single quotes are stripped from the new value; with
                        // sqlParams the remaining text is looked up as a parameter name, and a
                        // name that is not found yields an empty string.
                        char[] cArr = { '\'' };
                        tCon = temp.Substring(pos + 1).Trim();
                        tCon = tCon.TrimStart(cArr).TrimEnd(cArr);
                        if (sqlParams != null)
                        {
                            tCon = GetParameterValue(tCon, sqlParams);
                        }

                        // Old values get their quotes doubled, and DBNull becomes the word NULL so
                        // it can equal a new value written as NULL.
                        var valBeforeUpdate = auditRow[tname] != System.DBNull.Value ? auditRow[tname].ToString().Trim().Replace("'", "''") : "NULL";
                        var lc_cdchklist = "";

                        // For a CASE value the part for this row is cut out: after the first "=
                        // link" match, the text between "THEN " and the next WHEN or ELSE.
                        // Example: "... WHEN LINK = 5 THEN 'X' WHEN LINK = 6 ..." gives str7 "THEN
                        // 'X' WHEN ...", WHEN at 9, a length of 4, Substring(5, 4) "'X' ", and "X"
                        // after trimming. The value comes out upper-cased.
                        if (rtable == "DR_CHK_ITEMS" && tCon.IndexOf("CASE") > -1)
                        {
                            //Skip the value when the CASE statement doesn't refer to this row
                            flag = tCon.IndexOf("= " + sLink);
                            if (flag < 0) continue;

                            var str6 = tCon.ToUpper();
                            var str7 = str6.Substring(str6.IndexOf("THEN", flag));

                            if (str7.IndexOf("WHEN") > 0)
                                flag = str7.IndexOf("WHEN") - 5;
                            else
                                flag = str7.IndexOf("ELSE") - 5;

                            tCon = str7.Substring(5, flag).Trim();
                            tCon = tCon.TrimStart(cArr).TrimEnd(cArr);
                            valBeforeUpdate = auditRow[tname].ToString().Trim().Replace("'", "''");

                            var r6 = ExecuteSql("SELECT chklist_items.label, chklist_items.quest_txt FROM dr_chk_items,chklist_items WHERE chklist_items.link=dr_chk_items.l_chklist_items and dr_chk_items.link=" + sLink, null, null);
                            if (r6.Rows.Count != 0)
                            {
                                lc_cdchklist = r6.Rows[0]["label"].ToString().Trim() + ":<br>";
                            }
                        }

                        // Booleans print as True or False from the row but are written as 1 or 0
                        // in SQL, and date-only values print with a midnight time; these
                        // adjustments keep unchanged values from counting as changes.
                        if (valBeforeUpdate == "False") valBeforeUpdate = "0";
                        if (valBeforeUpdate == "True") valBeforeUpdate = "1";
                        valBeforeUpdate = valBeforeUpdate.Replace(" 12:00:00 AM", "");

                        if (tCon.ToUpper().Trim() == "NULL")
                        {
                            tCon = "NULL";
                        }
                        //Dates are compared in the same format, so that equal dates don't create an audit record.
                        try
                        {
                            // If only the new value parses as a date, it keeps the long "F" format
                            // while the old value does not, and the pair is audited as changed.
                            tCon = DateTime.Parse(tCon).ToString("F");

                            valBeforeUpdate = DateTime.Parse(valBeforeUpdate).ToString("F");

                        }
                        catch (Exception)
                        {
                        }

                        // Only changed values produce an audit row.
                        if (!(valBeforeUpdate.Equals(tCon)))
                        {
                            // Chooses a label prefix from a descriptive column of the old row,
                            // such as CD for TRAIN; DR_CHK and SF_DOCI look theirs up in chklist
                            // and sf_ins, and DR_CHK_ITEMS keeps the checklist label found above.
                            switch (rtable)
                            {
                                case "TRAIN":
                                    lc_cdchklist = auditRow["CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "EDUCATE":
                                    lc_cdchklist = auditRow["CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "ADDRESS1":
                                    lc_cdchklist = auditRow["ADDR"].ToString().Trim() + ":<br>";
                                    break;

                                case "APPASS":
                                    lc_cdchklist = auditRow["FULL_NAME"].ToString().Trim() + ":<br>";
                                    break;

                                case "IMAGETRA":
                                    lc_cdchklist = auditRow["AREA"].ToString().Trim() + ":<br>";
                                    break;

                                case "DR_CHK":
                                    var lc_compare = ExecuteSql("select cd from chklist where link=" + auditRow["l_chklist"].ToString(), null, null);
                                    if (lc_compare.Rows.Count != 0)
                                    {
                                        lc_cdchklist = lc_compare.Rows[0]["CD"].ToString().Trim() + ":<br>";
                                    }
                                    break;

                                case "CHKLIST":
                                    lc_cdchklist = auditRow["CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "CMEINF":
                                    lc_cdchklist = auditRow["CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "COMTE":
                                    lc_cdchklist = auditRow["CTE_CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "COVERING":
                                    lc_cdchklist = auditRow["LAST_NAME"].ToString().Trim() + ":<br>";
                                    break;

                                case "CREDENT":
                                    lc_cdchklist = auditRow["SCH_TYPE"].ToString().Trim() + ":<br>";
                                    break;

                                case "STFSTATU":
                                    lc_cdchklist = auditRow["FAC_CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "HRECST":
                                    lc_cdchklist = auditRow["HCD_CODE"].ToString().Trim() + ":<br>";
                                    break;

                                case "SF_DOCI":
                                    var lc_insName = ExecuteSql("select code from sf_ins where link = " + auditRow["L_SF_INS"].ToString().Trim(), null, null);
                                    if (lc_insName.Rows.Count != 0)
                                    {
                                        lc_cdchklist = lc_insName.Rows[0]["CODE"].ToString().Trim() + ":<br>";
                                    }
                                    break;

                                case "DR_PLAN1":
                                    lc_cdchklist = auditRow["PLAN_CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "INSREV":
                                    lc_cdchklist = auditRow["QUA1"].ToString().Trim() + ":<br>";
                                    break;

                                case "CARRY":
                                    lc_cdchklist = auditRow["CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "MALJUDGE":
                                    lc_cdchklist = auditRow["PROC_CODE"].ToString().Trim() + ":<br>";
                                    break;

                                case "MRECST":
                                    lc_cdchklist = auditRow["ITEM_TEXT"].ToString().Trim() + ":<br>";
                                    break;

                                case "DRMEET":
                                    lc_cdchklist = auditRow["MTITLE"].ToString().Trim() + ":<br>";
                                    break;

                                case "ER_GROUP":
                                    lc_cdchklist = auditRow["ER_CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "ERSCHED":
                                    lc_cdchklist = auditRow["ER_CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "PARTNER":
                                    lc_cdchklist = auditRow["LAST_NAME"].ToString().Trim() + ":<br>";
                                    break;

                                case "SUPPROC":
                                    lc_cdchklist = auditRow["PROC_CODE"].ToString().Trim() + ":<br>";
                                    break;

                                case "PROREF":
                                    lc_cdchklist = auditRow["LNAME"].ToString().Trim() + ":<br>";
                                    break;

                                case "QUAHIS":
                                    lc_cdchklist = auditRow["FAC_CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "SOCIETY":
                                    lc_cdchklist = auditRow["SOC_CODE"].ToString().Trim() + ":<br>";
                                    break;

                                case "STAFFS":
                                    lc_cdchklist = auditRow["FAC_CD"].ToString().Trim() + ":<br>";
                                    break;

                                case "TICLET":
                                    lc_cdchklist = auditRow["LETTER"].ToString().Trim() + ":<br>";
                                    break;

                                case "AIHIS":
                                    lc_cdchklist = auditRow["DD"].ToString().Trim() + ":<br>";
                                    break;

                                case "APPLET":
                                    lc_cdchklist = auditRow["LETTER"].ToString().Trim() + ":<br>";
                                    break;

                                case "WORKHIST":
                                    lc_cdchklist = auditRow["SCH_TYPE"].ToString().Trim() + ":<br>";
                                    break;

                                case "COMPLAINT":
                                    lc_cdchklist = auditRow["LINK"].ToString().Trim() + ":<br>";
                                    break;

                                case "DR_EXPERT":
                                    lc_cdchklist = auditRow["EXPERTISE"].ToString().Trim() + ":<br>";
                                    break;

                                case "DR_SPEC":
                                    lc_cdchklist = auditRow["SPECIALTY"].ToString().Trim() + ":<br>";
                                    break;

                                case "PATTICK":
                                    lc_cdchklist = auditRow["LETTER"].ToString().Trim() + ":<br>";
                                    break;

                                case "DR_CHK_ITEMS":
                                    break;

                                default:
                                    lc_cdchklist = "";
                                    break;
                            }

                            //A new SSN is stored encrypted in the audit when encryption is on
                            if (tname.ToLower().Trim() == "ss_no" && ifEncrypt(null, null) && tCon.Trim() != "" && tCon.Length < 32)
                            {
                                // ifEncrypt is called with nulls, so this relies on sConnection
                                // already being set; a plain SSN shorter than 32 characters is
                                // stored in the audit as hex.
                                tCon = encryptToHex(tCon);
                            }
                            
                            // Quotes in the label are doubled like the old value.
                            lc_cdchklist = lc_cdchklist.Replace("'", "''");

                            // Change text layout: a carriage return, category, label and old
                            // value, then another carriage return, category, label and new value.
                            // Example for TRAIN with CD "RN", old "A" and new "B":
                            // "\rRN:<br>A\rRN:<br>B".
                            valBeforeUpdate = "\r" + sSchtype + lc_cdchklist +
                                              valBeforeUpdate + "\r" + sSchtype + lc_cdchklist + tCon;

                            //Do the record insert, as param
                            var insertQuery = new StringBuilder();
                            insertQuery.Append("INSERT INTO audit ");
                            insertQuery.Append("(dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) ");
                            insertQuery.Append("VALUES ");
                            insertQuery.Append("(@tablename, getdate(), @linknum, @name, 'E', @oldVal, @l_patient, @dr_id, @initials) ");

                            SqlParameter[] insertQueryParams = new SqlParameter[7];
                            insertQueryParams[0] = new SqlParameter("@tablename", SqlDbType.VarChar) { Value = rtable };
                            // Link and patient are bound as int parameters, so SqlClient converts
                            // the string values when the command runs.
                            insertQueryParams[1] = new SqlParameter("@linknum", SqlDbType.Int) { Value = sLink };
                            insertQueryParams[2] = new SqlParameter("@name", SqlDbType.Char, 20) { Value = tname };
                            insertQueryParams[3] = new SqlParameter("@oldVal", SqlDbType.VarChar, -1) { Value = valBeforeUpdate };
                            insertQueryParams[4] = new SqlParameter("@l_patient", SqlDbType.Int) { Value = lPatient };
                            insertQueryParams[5] = new SqlParameter("@dr_id", SqlDbType.Char, 12) { Value = drid };
                            insertQueryParams[6] = new SqlParameter("@initials", SqlDbType.Char, 40) { Value = sysloginInitials };

                            // Written through ExecuteSql with null initials, so the audit insert
                            // is not audited again, and its getdate() is replaced there by the
                            // adjusted local time.
                            ExecuteSql(insertQuery.ToString(), insertQueryParams, null);
                        }
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Recordset version used by the _Audit wrappers: it parses the same SET list, walks the
        /// snapshot rows from preUpdateRecordAudit, and inserts audit rows over one SqlConnection
        /// opened for the whole walk. Doctor and patient lookups go through the ADO SimpleSelect
        /// with the row link in the text. The recordset is left at EOF.
        /// </summary>
        private void postUpdateRecordAudit(string SQL, string server, string database, string user_init, _Recordset loRecordset)
        {
            int flag;
            string sLink;
            //Holds the original mixed sql for reuse eg original SQL may be
            //UPDATE tbl SET @param=@param WHERE @param=@param
            string SQLOriginal = SQL;
            //Upper for parsing
            SQL = SQL.ToUpper();
            // Same parsing as PostUpdateAudit: the table from the upper-cased text, the SET list
            // from the original.
            int pos1 = SQL.IndexOf(" SET ");
            //Retrieve the table
            string rtable = SQL.Substring(6, pos1 - 6).Trim();
            //Retrieve the parameter value update list
            int pos2 = SQL.LastIndexOf(" WHERE ");
            string rfields = SQLOriginal.Substring(pos1 + 5, pos2 - pos1 - 5).Trim();


            var fields = rfields.Split(',');
            var length = fields.Length;

            // sConnection is built lazily for the audit connection if the caller has not set it.
            if (sConnection == "")
                sConnection = GetConnectString(server, database, 1);

            // Opened once and disposed in the finally block, so every audit insert for this
            // statement shares it.
            var connection = new SqlConnection(sConnection);

            try
            {
                connection.Open();

                //For each row who's columns need audit, we determine
                //It's parent primary key and do a query based off that formatStr
                while (!loRecordset.EOF)
                {
                    //get the link field of this row
                    try { sLink = loRecordset.Fields["link"].Value.ToString().Trim(); }
                    catch { sLink = ""; }

                    string drid = "";
                    string lPatient = "";
                    string sSchtype = "";

                    switch (rtable)
                    {
                        // DRNAME rows carry their own dr_id.
                        case "DRNAME":
                            //dr_id field exists in the table
                            drid = loRecordset.Fields["dr_id"].Value.ToString();
                            break;
                        case "PATIENT":
                            //Only doing a patient audit trace when Patient data has been edited.
                            lPatient = (sLink);
                            break;
                        case "DR_CHK_ITEMS":
                            var check = ("= " + sLink);
                            var pos = rfields.IndexOf(check);

                            if ((pos) < 0)
                            {
                                // The loop advances only at its end, so a skipped row must call
                                // MoveNext before continue or the while loop would handle the same
                                // row again.
                                loRecordset.MoveNext();
                                continue;
                            }
                            else
                            {
                                var r = (_Recordset)SimpleSelect(server, database, "select DR_ID,case when isnull(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else l_patient end as l_patient, chklist.sch_type" +
                                     " from DR_CHK,chklist where chklist.link=dr_chk.l_chklist and dr_chk.link = (SELECT l_dr_chk FROM dr_chk_items WHERE link = " + sLink + ")");
                                // sch_type gets ":<br>" here so it reads as a prefix in the change
                                // text.
                                if (!r.EOF)
                                {
                                    drid = r.Fields["dr_id"].Value.ToString();
                                    lPatient = r.Fields["l_patient"].Value.ToString().Trim();
                                    sSchtype = r.Fields["sch_type"].Value.ToString().Trim() + ":<br>";//Looks up the "Check List Category"
                                }
                                break;
                            }

                        case "CHKLIST_ITEMS":
                            var r2 = (_Recordset)SimpleSelect(server, database, "SELECT chklist.sch_type FROM ChkList_Items join chklist on ChkList_Items.l_chklist = chklist.link WHERE ChkList_Items.link = " + sLink + " ");

                            if (!r2.EOF)
                            {
                                sSchtype = (r2.Fields["sch_type"].Value.ToString().Trim() + ":<br>");
                            }
                            break;
                        case "CONTACTS":
                        case "ADDRSERVICES":
                            //Gets the dr_id from the address this belongs to.
                            var l_address1 = loRecordset.Fields["l_address1"].Value.ToString().Trim();
                            var temprec =
                                ((_Recordset)
                                 SimpleSelect(server, database, 
                                              "select dr_id from address1 where link=" + l_address1));
                            if (!temprec.EOF)
                                drid = (temprec.Fields["dr_id"].Value.ToString());
                            break;
                        case "ADDRESS2":
                            //Gets the dr_id from the address this belongs to.
                            var l_address2 = loRecordset.Fields["l_address"].Value.ToString().Trim();
                            var temprec4 = ((_Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_address2));
                            if (!temprec4.EOF)
                                drid = (temprec4.Fields["dr_id"].Value.ToString());
                            break;
                        case "GME_RES_PROG_REV":
                            //Gets the dr_id from the staff status this belongs to.
                            var temprec6 = ((_Recordset)SimpleSelect(server, database, "select dr_id from stfstatu where link=" + loRecordset.Fields["l_stfstatu"].Value.ToString().Trim()));
                            if (!temprec6.EOF)
                                drid = (temprec6.Fields["dr_id"].Value.ToString());
                            break;
                        case "GME_RES_SUBPROG_REV":
                            //Gets the dr_id from the schedule block this belongs to.
                            var temprec7 = ((_Recordset)SimpleSelect(server, database, "select dr_id from gme_schedule_block where link=" + loRecordset.Fields["l_gme_schedule_block"].Value.ToString().Trim()));
                            if (!temprec7.EOF)
                                drid = (temprec7.Fields["dr_id"].Value.ToString());
                            break;

                        case "DR_CHK":
                            //DR_CHK has two foreign keys . . .

                            var r3 = (_Recordset)SimpleSelect(server, database, "select case when ISNULL(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else dr_chk.l_patient end as l_patient, dr_chk.dr_id from dr_chk where link = " + sLink);
                            if (!r3.EOF)
                            {
                                try { drid = r3.Fields["dr_id"].Value.ToString(); }
                                catch { }

                                try { lPatient = r3.Fields["l_patient"].Value.ToString().Trim(); }
                                catch { }
                            }

                            break;

                        // Audit rule for tables utlzmgt and pay_hist.
                        case "UTLZMGT":
                        case "PAY_HIST":
                            {
                                _Recordset orghost = (_Recordset)SimpleSelect(server, database, "select a.l_patient from " + rtable + " z join admit a on z.l_admit = a.link where z.link = " + sLink);
                                if (!orghost.EOF)
                                {
                                    try { drid = loRecordset.Fields["dr_id"].Value.ToString(); }
                                    catch { }

                                    try { lPatient = orghost.Fields["l_patient"].Value.ToString().Trim(); }
                                    catch { }
                                }

                                break;
                            }
                        case "BLOODUSE":
                        case "CASEREV":
                        case "CLAIMS":
                        case "CONSTAY":
                        case "DRUGUSE":
                        case "INCIDENT":
                        case "INFESURV":
                        case "MONITOR":
                        case "PROC_PAT":
                        case "UTILADM":
                            {
                                _Recordset orghost = (_Recordset)SimpleSelect(server, database, "select z.dr_id, a.l_patient from " + rtable + " z join admit a on z.l_admit = a.link where z.link = " + sLink);
                                if (!orghost.EOF)
                                {
                                    try { drid = orghost.Fields["dr_id"].Value.ToString(); }
                                    catch { }

                                    try { lPatient = orghost.Fields["l_patient"].Value.ToString().Trim(); }
                                    catch { }
                                }

                                break;
                            }

                        // Audit rule for ANSWERLINE
                        case "ANSWERLINE":
                            {
                                _Recordset orghost = (_Recordset)SimpleSelect(server, database, "select m.dr_id, a.l_patient from " + rtable + " z join monitor m on z.l_monitor = m.link join admit a on m.l_admit = a.link where z.link = " + sLink);

                                if (!orghost.EOF)
                                {
                                    try { drid = orghost.Fields["dr_id"].Value.ToString(); }
                                    catch { }

                                    try { lPatient = orghost.Fields["l_patient"].Value.ToString().Trim(); }
                                    catch { }
                                }

                                break;
                            }

                        case "RF_SSLOT":
                            {
                                var rfSlot = (_Recordset)SimpleSelect(server, database, "select z.l_sf_pop from " + rtable + " z where z.link = " + sLink);

                                if (!rfSlot.EOF)
                                {
                                    try { drid = loRecordset.Fields["dr_id"].Value.ToString(); }
                                    catch { }

                                    try
                                    {
                                        lPatient = rfSlot.Fields["l_sf_pop"].Value.ToString().Trim();

                                        if (lPatient == "")
                                        {
                                            lPatient = loRecordset.Fields["l_sf_pop"].Value.ToString().Trim();
                                        }
                                    }
                                    catch { }
                                }

                                break;
                            }

                        default:

                            // Prevent issues, but still audit what the user did update.
                            try { drid = loRecordset.Fields["dr_id"].Value.ToString(); }
                            catch { }

                            try { lPatient = loRecordset.Fields["l_patient"].Value.ToString().Trim(); }
                            catch { }

                            try { lPatient = loRecordset.Fields["l_sf_pop"].Value.ToString().Trim(); }
                            catch { }
                            break;
                    }

                    //Updates can have multiple fields in a single update statement
                    //we create one audit for each field
                    for (var i = 0; i < length; i++)
                    {
                        var temp = fields[i].Trim();

                        /*
                         * This handles values that contain a comma.
                         * When the next token doesn't start with a column name of the row,
                         * it is joined back onto the current token with the comma,
                         * until the next token starts with a column name again.
                         */
                        while (i < length - 1)
                        {
                            var nextTemp = fields[i + 1].Trim();
                            try
                            {
                                var pos3 = nextTemp.IndexOf("=");
                                var tname2 = nextTemp.Substring(0, pos3).Trim();
                                // Fields[name] throws for a name that is not a field of the
                                // recordset, which marks the piece as part of the previous value.
                                Object o_val = loRecordset.Fields[tname2];
                                break;
                            }
                            catch
                            {
                                //We carry over the prefix when it doesn't exist, 
                                //and build a prefix that contains all of the previous tokens.
                                temp = (temp + "," + nextTemp);
                                i++;
                            }
                        }

                        var pos = temp.IndexOf("=");
                        var tname = temp.Substring(0, pos).Trim();

                        if (tname == "LST_MD_DT")
                        {
                            //Ignore this one, as it's just an update of the last modified data and user
                            continue;
                        }

                        var tCon = temp.Substring(pos + 1).Trim();
                        char[] cArr = { '\'' };
                        //We look for a value between the single quotes.
                        tCon = tCon.TrimStart(cArr).TrimEnd(cArr);

                        // A NULL old value becomes the word NULL so it can equal a new value
                        // written as NULL.
                        var valBeforeUpdate = loRecordset.Fields[tname].Value != DBNull.Value ?
                                              loRecordset.Fields[tname].Value.ToString().Trim().Replace("'", "''")
                                              : "NULL";
                        var lc_cdchklist = "";

                        if (rtable == "DR_CHK_ITEMS" && tCon.IndexOf("CASE") > -1)
                        {
                            //Skip the value when the CASE statement doesn't refer to this row
                            flag = tCon.IndexOf("= " + sLink);
                            // This continue leaves only the inner for loop, so the recordset still
                            // advances at the end of the row.
                            if (flag < 0) continue;

                            var str6 = tCon.ToUpper();
                            var str7 = str6.Substring(str6.IndexOf("THEN", flag));

                            if (str7.IndexOf("WHEN") > 0)
                                flag = str7.IndexOf("WHEN") - 5;
                            else
                                flag = str7.IndexOf("ELSE") - 5;

                            tCon = str7.Substring(5, flag).Trim();
                            tCon = tCon.TrimStart(cArr).TrimEnd(cArr);
                            valBeforeUpdate = (loRecordset.Fields[tname].Value.ToString().Trim().Replace("'", "''"));

                            var r6 = (_Recordset)SimpleSelect(server, database, "SELECT chklist_items.label, chklist_items.quest_txt FROM dr_chk_items,chklist_items WHERE chklist_items.link=dr_chk_items.l_chklist_items and dr_chk_items.link=" + sLink);
                            lc_cdchklist = (r6.Fields["label"].Value.ToString().Trim() + ":<br>");
                        }

                        if (valBeforeUpdate == "False") valBeforeUpdate = "0";
                        if (valBeforeUpdate == "True") valBeforeUpdate = "1";
                        valBeforeUpdate = valBeforeUpdate.Replace(" 12:00:00 AM", "");

                        if (tCon.ToUpper().Trim() == "NULL")
                        {
                            tCon = "NULL";
                        }
                        //Dates are compared in the same format, so that equal dates don't create an audit record.
                        try
                        {
                            tCon = DateTime.Parse(tCon).ToString("F");

                            valBeforeUpdate = DateTime.Parse(valBeforeUpdate).ToString("F");

                        }
                        catch (Exception)
                        {
                        }

                        if (!(valBeforeUpdate.Equals(tCon)))
                        {
                            switch (rtable)
                            {
                                case "TRAIN":
                                    lc_cdchklist = (loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "EDUCATE":
                                    lc_cdchklist = (loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "ADDRESS1":
                                    lc_cdchklist = (loRecordset.Fields["ADDR"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "APPASS":
                                    lc_cdchklist = (loRecordset.Fields["FULL_NAME"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "IMAGETRA":
                                    lc_cdchklist = (loRecordset.Fields["AREA"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "DR_CHK":
                                    // DR_CHK labels come from the chklist row the old row points
                                    // to.
                                    var lc_compare = ((_Recordset)SimpleSelect(server, database, "select cd from chklist where link=" + loRecordset.Fields["L_CHKLIST"].Value.ToString().Trim()));
                                    lc_cdchklist = (lc_compare.Fields["CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "CHKLIST":
                                    lc_cdchklist = (loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "CMEINF":
                                    lc_cdchklist = (loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "COMTE":
                                    lc_cdchklist = (loRecordset.Fields["CTE_CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "COVERING":
                                    lc_cdchklist = (loRecordset.Fields["LAST_NAME"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "CREDENT":
                                    lc_cdchklist = (loRecordset.Fields["SCH_TYPE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "STFSTATU":
                                    lc_cdchklist = (loRecordset.Fields["FAC_CD"].Value.ToString().Trim() + ":<br>");
                                    break;
                                case "HRECST":
                                    lc_cdchklist = (loRecordset.Fields["HCD_CODE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "SF_DOCI":
                                    var lc_insName = ((_Recordset)SimpleSelect(server, database, "select code from sf_ins where link=" + loRecordset.Fields["L_SF_INS"].Value.ToString().Trim()));
                                    lc_cdchklist = (lc_insName.Fields["CODE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "DR_PLAN1":
                                    lc_cdchklist = (loRecordset.Fields["PLAN_CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "INSREV":
                                    lc_cdchklist = (loRecordset.Fields["QUA1"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "CARRY":
                                    lc_cdchklist = (loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "MALJUDGE":
                                    lc_cdchklist = (loRecordset.Fields["PROC_CODE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "MRECST":
                                    lc_cdchklist = (loRecordset.Fields["ITEM_TEXT"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "DRMEET":
                                    lc_cdchklist = (loRecordset.Fields["MTITLE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "ER_GROUP":
                                    lc_cdchklist = (loRecordset.Fields["ER_CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "ERSCHED":
                                    lc_cdchklist = (loRecordset.Fields["ER_CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "PARTNER":
                                    lc_cdchklist = (loRecordset.Fields["LAST_NAME"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "SUPPROC":
                                    lc_cdchklist = (loRecordset.Fields["PROC_CODE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "PROREF":
                                    lc_cdchklist = (loRecordset.Fields["LNAME"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "QUAHIS":
                                    lc_cdchklist = (loRecordset.Fields["FAC_CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "SOCIETY":
                                    lc_cdchklist = (loRecordset.Fields["SOC_CODE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "STAFFS":
                                    lc_cdchklist = (loRecordset.Fields["FAC_CD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "TICLET":
                                    lc_cdchklist = (loRecordset.Fields["LETTER"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "AIHIS":
                                    lc_cdchklist = (loRecordset.Fields["DD"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "APPLET":
                                    lc_cdchklist = (loRecordset.Fields["LETTER"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "WORKHIST":
                                    lc_cdchklist = (loRecordset.Fields["SCH_TYPE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "COMPLAINT":
                                    lc_cdchklist = (loRecordset.Fields["LINK"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "DR_EXPERT":
                                    lc_cdchklist = (loRecordset.Fields["EXPERTISE"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "DR_SPEC":
                                    lc_cdchklist = (loRecordset.Fields["SPECIALTY"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "PATTICK":
                                    lc_cdchklist = (loRecordset.Fields["LETTER"].Value.ToString().Trim() + ":<br>");
                                    break;

                                case "DR_CHK_ITEMS":
                                    break;

                                default:
                                    lc_cdchklist = "";
                                    break;
                            }

                            //A new SSN is stored encrypted in the audit when encryption is on
                            if (tname.ToLower().Trim() == "ss_no" && ifEncrypt(server, database) && tCon.Trim() != "" && tCon.Length < 32)
                            {
                                // Here the encryption flag is read with the given server and
                                // database, unlike the DataTable path.
                                tCon = encryptToHex(tCon);
                            }
                            
                            lc_cdchklist = lc_cdchklist.Replace("'", "''");

                            //Do the audit record insert, as param
                            valBeforeUpdate = "\r" + sSchtype + lc_cdchklist +
                                              valBeforeUpdate + "\r" + sSchtype + lc_cdchklist + tCon;
                          
                            // The date comes from dbo.GetTimeZoneDate() in SQL Server, since this
                            // text does not pass through ProcessGetDate.
                            var sqlInsert = "Insert into Audit (dbf_name,dte," +
                                                    "l_fromtablelink,field_name,type,change,l_patient,dr_id,initials)" +
                                        " values (@tablename,dbo.GetTimeZoneDate(),@linknum,@name,'E',@change,@l_patient,@dr_id,@initials)";
                            var command = new SqlCommand(sqlInsert, connection);

                            try
                            {
                                command.CommandTimeout = 360;
                                command.Parameters.Add(new SqlParameter("@tablename", SqlDbType.VarChar) { Value = rtable });
                                command.Parameters.Add(new SqlParameter("@linknum", SqlDbType.VarChar) { Value = sLink });
                                command.Parameters.Add(new SqlParameter("@name", SqlDbType.VarChar) { Value = tname });
                                // The quotes doubled when the old value was read are undone here,
                                // because the value goes in as a parameter.
                                command.Parameters.Add(new SqlParameter("@change", SqlDbType.VarChar, -1) { Value = valBeforeUpdate.Replace("''", "'") });
                                command.Parameters.Add(new SqlParameter("@l_patient", SqlDbType.VarChar) { Value = lPatient });
                                command.Parameters.Add(new SqlParameter("@dr_id", SqlDbType.VarChar) { Value = drid });
                                command.Parameters.Add(new SqlParameter("@initials", SqlDbType.VarChar) { Value = user_init ?? "" });
                                command.ExecuteNonQuery();
                            }
                            finally
                            {
                                command.Dispose();
                            }
                        }
                    }
                    // Moves to the next snapshot row after every field of this one is handled.
                    loRecordset.MoveNext();
                }
            }
            finally
            {
                connection.Dispose();
            }
        }

        private string GetParameterValue(string newParamName, SqlParameter[] sqlParams)
        {
            // Exact, case-sensitive match on ParameterName; the first match's value is returned
            // trimmed, and no match returns an empty string.
            foreach (SqlParameter param in sqlParams)
            {
                if (param.ParameterName.Equals(newParamName))
                    return param.Value.ToString().Trim();
            }
            return string.Empty;
        }

        private _Recordset preDeleteRecordAudit(string SQL, string server, string database)
        {
            // Example: "DELETE FROM contacts WHERE link=7" gives the table "CONTACTS" between the
            // first FROM and the first WHERE, and the condition "LINK=7". A DELETE with no WHERE
            // makes the Substring length negative and throw, which the _Audit callers catch, so
            // the statement still runs without an audit.
            SQL = SQL.ToUpper();
            int pos1 = SQL.IndexOf("FROM");
            int pos2 = SQL.IndexOf("WHERE");
            string rtable = SQL.Substring(pos1 + 4, pos2 - pos1 - 4).Trim();
            string rwhere = SQL.Substring(pos2 + 5).Trim();
            return (_Recordset)SimpleSelect(server, database, "SELECT * FROM " + rtable + " WHERE " + rwhere);
        }

        private void postDeleteRecordAudit(string SQL, string server, string database, string user_init, _Recordset loRecordset)
        {
            // Writes one audit row of type 'D' per deleted row, listing every non-empty field as
            // "name=value," after a carriage return, except LETTERCONTENTS. Doctor id and patient
            // come from the row's own dr_id, l_patient or l_sf_pop, or from parent tables for the
            // routed tables. For DR_CHK and CHKLIST it also stamps recent child audit rows with
            // the user's initials and a new digest.
            SQL = SQL.ToUpper();
            int pos1 = SQL.IndexOf("FROM");
            int pos2 = SQL.IndexOf("WHERE");
            string rtable = SQL.Substring(pos1 + 4, pos2 - pos1 - 4).Trim();

            string sLink;
            string drid = "";
            string lPatient = "";
            // Once l_patient has been read, l_sf_pop is no longer copied into lPatient.
            bool gotpatient = false;
            // The field count is taken once; every row of the recordset has the same fields.
            int numFields = loRecordset.Fields.Count;

            if (sConnection == "")
                sConnection = GetConnectString(server, database, 1);

            // One connection serves all delete audit rows and is disposed at the end.
            SqlConnection connection = new SqlConnection(sConnection);
            try
            {
                connection.Open();

                for (; !loRecordset.EOF; loRecordset.MoveNext())
                {
                    // Each row's change text starts with a carriage return and grows by
                    // "name=value," pairs.
                    string lcTCon = "\r";

                    //get the link field of this row
                    try { sLink = loRecordset.Fields["link"].Value.ToString().Trim(); }
                    catch { sLink = ""; }

                    for (int i = 0; i < numFields; i++)
                    {
                        // Empty and NULL values are left out of the change text; NULL prints as an
                        // empty string.
                        if (loRecordset.Fields[i].Value.ToString().Trim().Length > 0)
                        {
                            string tname = loRecordset.Fields[i].Name.ToString().Trim();

                            if (tname.ToUpper() == "LETTERCONTENTS") continue;

                            string valBeforeUpdate = loRecordset.Fields[i].Value.ToString().Trim().Replace("'", "''");

                            //The SSN is stored encrypted in the audit when encryption is on
                            if (tname.ToLower().Trim() == "ss_no" && ifEncrypt(server, database) && valBeforeUpdate.Trim() != "" && valBeforeUpdate.Length < 32)
                            {
                                // A plain SSN shorter than 32 characters is stored in the audit as
                                // hex when encryption is on.
                                valBeforeUpdate = encryptToHex(valBeforeUpdate);
                            }

                            lcTCon += tname;
                            lcTCon += "=";
                            lcTCon += valBeforeUpdate;
                            lcTCon += ",";

                        }
                        // These checks run for empty values too, so an empty dr_id still
                        // overwrites drid.
                        if (loRecordset.Fields[i].Name.ToString().ToUpper().Trim() == "DR_ID")
                            drid = loRecordset.Fields[i].Value.ToString();
                        if (loRecordset.Fields[i].Name.ToString().ToUpper().Trim() == "L_PATIENT")
                        {
                            lPatient = loRecordset.Fields[i].Value.ToString().Trim();
                            gotpatient = true;
                        }
                        if (loRecordset.Fields[i].Name.ToString().ToUpper().Trim() == "L_SF_POP" && !gotpatient)
                        {
                            lPatient = loRecordset.Fields[i].Value.ToString().Trim();
                        }
                    }

                    // For the routed tables the doctor id comes from the parent address, staff
                    // status or schedule block row, replacing any dr_id read above.
                    if (rtable == "CONTACTS" || rtable == "ADDRSERVICES")
                    {
                        var l_address1 = loRecordset.Fields["l_address1"].Value.ToString().Trim();
                        var temprec = ((_Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_address1));
                        if (!temprec.EOF) drid = temprec.Fields["dr_id"].Value.ToString();
                    }
                    else if (rtable == "ADDRESS2")
                    {
                        var l_address2 = loRecordset.Fields["l_address"].Value.ToString().Trim();
                        var temprec4 = ((_Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_address2));
                        if (!temprec4.EOF) drid = temprec4.Fields["dr_id"].Value.ToString();
                    }
                    else if (rtable == "GME_RES_PROG_REV")
                    {
                        var temprec6 = ((_Recordset)SimpleSelect(server, database, "select dr_id from stfstatu where link=" + loRecordset.Fields["l_stfstatu"].Value.ToString().Trim()));
                        if (!temprec6.EOF) drid = temprec6.Fields["dr_id"].Value.ToString();
                    }
                    else if (rtable == "GME_RES_SUBPROG_REV")
                    {
                        var temprec7 = ((_Recordset)SimpleSelect(server, database, "select dr_id from gme_schedule_block where link=" + loRecordset.Fields["l_gme_schedule_block"].Value.ToString().Trim()));
                        if (!temprec7.EOF) drid = temprec7.Fields["dr_id"].Value.ToString().Trim();
                    }
                    else if (rtable == "DR_CHK")
                    {
                        int l_admit;
                        // For an admission-linked checklist the patient is the admission's; the
                        // CASE query returns 0 when admit has no matching row.
                        if (loRecordset.Fields["l_admit"].Value != DBNull.Value)
                        {
                            if (Int32.TryParse(loRecordset.Fields["l_admit"].Value.ToString().Trim(), out l_admit) && l_admit > 0)
                            {
                                String q3 = "select case when ISNULL(" + l_admit.ToString() + ",0) > 0 then isnull((select l_patient from admit where link = " + l_admit.ToString() + " ),0) else 0 end as l_patient2";
                                var r3 = (_Recordset)SimpleSelect(server, database, q3);
                                int npat;
                                if (!r3.EOF && Int32.TryParse(r3.Fields["l_patient2"].Value.ToString().Trim(), out npat))
                                {
                                    try { lPatient = (string)npat.ToString(); }
                                    catch { }
                                }
                            }
                        }

                        //Update the audit records the DR_CHK trigger has created to set the initials to the user's not the login's
                        string updt = "update audit set initials = @initials" +
                        ", m_digest = dbo.Sha1ExtendedHash(REPLACE((CAST(a.link as varchar(max))" +
                        "+ a.dbf_name" +
                        "+ ISNULL(CAST(a.dte as varchar(max)), '')" +
                        "+ ISNULL(CAST(a.L_FromTableLink as varchar(max)), '')" +
                        "+ ISNULL(a.field_name, '')" +
                        "+ a.[type]" +
                        "+ ISNULL(a.change, '')" +
                        "+ ISNULL(CAST(a.l_patient as varchar(max)), '')" +
                        "+ a.dr_id" +
                        "+ @initials" +
                        "+ ISNULL(CAST(a.InstitutionLink as varchar(max)), '')" +
                        "+ ISNULL(CAST(a.l_syslogin as varchar(max)), '')" +
                        "+ a.act" +
                        "+ a.trueid), ' ', ''))" +
                        " from audit a where link in (select link from audit where dbf_name = 'dr_chk_items' and type = 'D' and change like '%l_dr_chk= ' + @link + ',%' and DATEDIFF(SECOND, dte, dbo.GetTimeZoneDate()) < 30)";
                        // Audit rows for dr_chk_items deleted within the last 30 seconds whose
                        // change text contains "l_dr_chk= " followed by this link and a comma get
                        // the user's initials, and their m_digest is recomputed from the row's
                        // columns with those initials and all spaces removed.
                        UpdateAudit(server, database, updt,
                            new SqlParameter("@initials", SqlDbType.VarChar) { Value = user_init ?? "" },
                            new SqlParameter("@link", SqlDbType.VarChar) { Value = sLink });
                    }
                    else if (rtable == "CHKLIST")
                    {
                        string updt = "update audit set initials = @initials"
                        + ", m_digest = dbo.Sha1ExtendedHash(REPLACE((CAST(a.link as varchar(max))"
                        + "+ a.dbf_name"
                        + "+ ISNULL(CAST(a.dte as varchar(max)), '')"
                        + "+ ISNULL(CAST(a.L_FromTableLink as varchar(max)), '')"
                        + "+ ISNULL(a.field_name, '')"
                        + "+ a.[type]"
                        + "+ ISNULL(a.change, '')"
                        + "+ ISNULL(CAST(a.l_patient as varchar(max)), '')"
                        + "+ a.dr_id"
                        + "+ @initials"
                        + "+ ISNULL(CAST(a.InstitutionLink as varchar(max)), '')"
                        + "+ ISNULL(CAST(a.l_syslogin as varchar(max)), '')"
                        + "+ a.act"
                        + "+ a.trueid), ' ', ''))"
                        + " from audit a where link in (select link from audit where dbf_name = 'chklist_items'"
                        + " and type = 'D' and change like '%l_chklist= ' + @link + ',%' and DATEDIFF(SECOND, dte, dbo.GetTimeZoneDate()) < 30); ";

                        // Same for chklist_items rows of a deleted checklist, matched on
                        // "l_chklist= " plus the link.
                        UpdateAudit(server, database, updt,
                            new SqlParameter("@initials", SqlDbType.VarChar) { Value = user_init ?? "" },
                            new SqlParameter("@link", SqlDbType.VarChar) { Value = sLink });
                    }

                    // The date comes from dbo.GetTimeZoneDate() in SQL Server.
                    string sqlInsert = "Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials)" +
                    " values (@tablename,dbo.GetTimeZoneDate(),@linknum,'','D',@change,@l_patient,@dr_id,@initials)";

                    var command = new SqlCommand(sqlInsert, connection);
                    try
                    {
                        command.CommandTimeout = 360;
                        command.Parameters.Add(new SqlParameter("@tablename", SqlDbType.VarChar) { Value = rtable });
                        command.Parameters.Add(new SqlParameter("@linknum", SqlDbType.VarChar) { Value = sLink });
                        // Quotes doubled while reading the fields are undone, since the value is a
                        // parameter.
                        command.Parameters.Add(new SqlParameter("@change", SqlDbType.VarChar, -1) { Value = lcTCon.Replace("''", "'") });
                        command.Parameters.Add(new SqlParameter("@l_patient", SqlDbType.VarChar) { Value = lPatient });
                        command.Parameters.Add(new SqlParameter("@dr_id", SqlDbType.VarChar) { Value = drid });
                        command.Parameters.Add(new SqlParameter("@initials", SqlDbType.VarChar) { Value = user_init ?? "" });
                        command.ExecuteNonQuery();
                    }
                    finally
                    {
                        command.Dispose();
                    }
                }
            }
            finally
            {
                connection.Dispose();
            }
        }

        private void postInsertRecordAudit(string SQL, string server, string database, string user_init, string llRet)
        {
            // Example: "INSERT INTO DRNAME (A, DR_ID) VALUES ('X', 'D1')" leaves "DRNAME (A,
            // DR_ID) " before VALUES and the table "DRNAME" before the first "(". Without VALUES,
            // as in INSERT ... SELECT, the name ends at the first "(" and is empty when there is
            // none.
            SQL = SQL.ToUpper();
            int pos1 = SQL.Length;
            int pos2 = SQL.IndexOf("INTO ");
            string rtable = SQL.Substring(pos2 + 5, pos1 - pos2 - 5).Trim();
            int pos3 = rtable.IndexOf("VALUES");
            string Table_to_Audit = "";
            if (pos3 < 0)
            {
                pos3 = rtable.IndexOf("(");
                if (pos3 > -1)
                    Table_to_Audit = rtable.Substring(0, pos3).Trim();
            }
            else
            {
                rtable = rtable.Substring(0, pos3);
                pos3 = rtable.IndexOf("(");
                if (pos3 > -1)
                    Table_to_Audit = rtable.Substring(0, pos3).Trim();
                else
                    Table_to_Audit = rtable.Substring(0, pos3).Trim();
            }

            if (sConnection == "")
                sConnection = GetConnectString(server, database, 1);

            using (var connection = new SqlConnection(sConnection))
            {
                connection.Open();
                // Inserts into AUDIT itself are not audited.
                if (!Table_to_Audit.Equals("AUDIT"))
                {
                    // The new row is read back by llRet, the link the insert procedure returned;
                    // the doctor id is looked up only if the statement text names DR_ID, and the
                    // patient from l_patient, or else l_sf_pop, only if one of them appears.
                    int pos4 = SQL.IndexOf("DR_ID");
                    string drid = "";
                    if (pos4 > -1)
                    {
                        var r = (_Recordset)SimpleSelect(server, database, "select dr_id from " + Table_to_Audit + " where link=" + llRet);
                        if (!r.EOF)
                            drid = r.Fields["dr_id"].Value.ToString();
                    }

                    string lPatient = "";
                    pos4 = SQL.IndexOf("L_PATIENT");
                    string patCol = "l_patient";

                    if (pos4 > -1)
                    {
                        pos4 = SQL.IndexOf("L_PATIENT");
                    }
                    else if (SQL.IndexOf("L_SF_POP") > -1)
                    {
                        pos4 = SQL.IndexOf("L_SF_POP");
                        patCol = "l_sf_pop";
                    }

                    if (pos4 > -1)
                    {
                        // l_sf_pop is aliased as l_patient so one field name serves both cases.
                        var r5 = (_Recordset)SimpleSelect(server, database, "select " + patCol + " as l_patient from " + Table_to_Audit + " where link=" + llRet);
                        if (!r5.EOF) lPatient = r5.Fields["l_patient"].Value.ToString().Trim();
                    }

                    // A new patient row is its own patient.
                    if (Table_to_Audit.Equals("PATIENT"))
                        lPatient = (llRet);

                    // Contacts and address services read their address link from the new row, then
                    // the doctor id from address1.
                    if (Table_to_Audit.Equals("CONTACTS") || Table_to_Audit.Equals("ADDRSERVICES"))
                    {
                        var temprec = (_Recordset)SimpleSelect(server, database, "select l_address1 from " + Table_to_Audit + " where link=" + llRet);

                        if (!temprec.EOF)
                        {
                            var l_address1 = temprec.Fields["l_address1"].Value.ToString().Trim();
                            temprec = (_Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_address1);
                            if (!temprec.EOF) drid = temprec.Fields["dr_id"].Value.ToString();
                        }
                    }
                    else if (Table_to_Audit.Equals("ADDRESS2"))
                    {
                        //Gets the dr_id from the address this belongs to.
                        var temprec = (_Recordset)SimpleSelect(server, database, "select l_address from " + Table_to_Audit + " where link=" + llRet);

                        if (!temprec.EOF)
                        {
                            var l_address2 = temprec.Fields["l_address"].Value.ToString().Trim();
                            temprec = (_Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_address2);
                            if (!temprec.EOF) drid = temprec.Fields["dr_id"].Value.ToString();
                        }
                    }
                    else if (Table_to_Audit == "DR_CHK_ITEMS")
                    {
                        var r4 = (_Recordset)SimpleSelect(server, database, "select DR_ID,case when isnull(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else l_patient end as l_patient" +
                                  " from DR_CHK,chklist where chklist.link=dr_chk.l_chklist and dr_chk.link = (SELECT l_dr_chk FROM dr_chk_items WHERE link = " + llRet + ")");
                        if (!r4.EOF)
                        {
                            try { drid = r4.Fields["dr_id"].Value.ToString(); }
                            catch { }

                            try { lPatient = r4.Fields["l_patient"].Value.ToString().Trim(); }
                            catch { }
                        }

                    }
                    else if (Table_to_Audit == "DR_CHK")
                    {
                        var r4 = (_Recordset)SimpleSelect(server, database, "select case when ISNULL(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else dr_chk.l_patient end as l_patient, dr_chk.dr_id from dr_chk where link = " + llRet);
                        if (!r4.EOF)
                        {
                            try { drid = r4.Fields["dr_id"].Value.ToString(); }
                            catch { }

                            try { lPatient = r4.Fields["l_patient"].Value.ToString().Trim(); }
                            catch { }
                        }
                    }

                    // Audit rule for tables utlzmgt and pay_hist.
                    else if (Table_to_Audit == "UTLZMGT" || Table_to_Audit == "PAY_HIST")
                    {
                        var r4 = (_Recordset)SimpleSelect(server, database, "select a.l_patient from " + Table_to_Audit + " z join admit a on z.l_admit = a.link where z.link = " + llRet);
                        if (!r4.EOF)
                        {
                            try { drid = r4.Fields["dr_id"].Value.ToString(); }
                            catch { }

                            try { lPatient = r4.Fields["l_patient"].Value.ToString().Trim(); }
                            catch { }
                        }

                    }
                    else if (Table_to_Audit == "BLOODUSE" || Table_to_Audit == "CASEREV" || Table_to_Audit == "CLAIMS" ||
                             Table_to_Audit == "CONSTAY" || Table_to_Audit == "DRUGUSE" || Table_to_Audit == "INCIDENT" ||
                             Table_to_Audit == "INFESURV" || Table_to_Audit == "MONITOR" || Table_to_Audit == "PROC_PAT" ||
                             Table_to_Audit == "UTILADM")
                    {
                        var r4 = (_Recordset)SimpleSelect(server, database, "select z.dr_id, a.l_patient from " + Table_to_Audit + " z join admit a on z.l_admit = a.link where z.link = " + llRet);
                        if (!r4.EOF)
                        {
                            try { drid = r4.Fields["dr_id"].Value.ToString(); }
                            catch { }

                            try { lPatient = r4.Fields["l_patient"].Value.ToString().Trim(); }
                            catch { }
                        }
                    }
                    else if (Table_to_Audit == "ANSWERLINE")
                    {
                        var r4 = (_Recordset)SimpleSelect(server, database, "select m.dr_id, a.l_patient from " + Table_to_Audit + " z join monitor m on z.l_monitor = m.link join admit a on m.l_admit = a.link where z.link = " + llRet);
                        if (!r4.EOF)
                        {
                            try { drid = r4.Fields["dr_id"].Value.ToString(); }
                            catch { }

                            try { lPatient = r4.Fields["l_patient"].Value.ToString().Trim(); }
                            catch { }
                        }
                    }

                    string sqlInsert = string.Empty;

                    // When DR_CHK_ITEMS rows are inserted from a SELECT, every item sharing the
                    // new item's l_dr_chk is audited, since one statement can create several rows;
                    // CHKLIST_ITEMS copied from another checklist is handled the same way.
                    if (Table_to_Audit == "DR_CHK_ITEMS" && SQL.IndexOf("SELECT ") > 0)
                    {
                        sqlInsert = "Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) " +
                                    " SELECT 'DR_CHK_ITEMS' AS dbf_name, dbo.GetTimeZoneDate() AS dte, dci.link AS l_fromtablelink, '' AS field_name, 'A' AS [type], '' AS change, "
                                    + "@l_patient AS l_patient, @dr_id AS dr_id, @initials AS Initials"
                                    + " FROM dr_chk_items AS dci WHERE dci.l_dr_chk in (SELECT l_dr_chk from dr_chk_items where link = @linknum)";
                    }
                    else if (Table_to_Audit == "CHKLIST_ITEMS" && SQL.IndexOf("SELECT ") > 0 && SQL.IndexOf("FROM CHKLIST_ITEMS WHERE L_CHKLIST") > 0)
                    {
                        sqlInsert = "Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) " +
                                    " SELECT 'CHKLIST_ITEMS' AS dbf_name, dbo.GetTimeZoneDate() AS dte, dci.link AS l_fromtablelink, '' AS field_name, 'A' AS [type], '' AS change, '' AS l_patient, '' AS dr_id, @initials AS Initials"
                                    + " FROM chklist_items AS dci WHERE dci.l_chklist in (SELECT l_chklist from chklist_items where link = @linknum)";
                    }
                    else
                    {
                        // A single insert: one 'A' row with an empty field name and change text.
                        sqlInsert = "Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials)" +
                                       " values (@tablename,dbo.GetTimeZoneDate(),@linknum,'','A','',"
                                       + "@l_patient,@dr_id,@initials)";
                    }

                    var command = new SqlCommand(sqlInsert, connection);
                    try
                    {
                        command.CommandTimeout = 360;
                        command.Parameters.Add(new SqlParameter("@tablename", SqlDbType.VarChar) { Value = Table_to_Audit });
                        // A null llRet becomes an empty string.
                        command.Parameters.Add(new SqlParameter("@linknum", SqlDbType.VarChar) { Value = llRet ?? "" });
                        command.Parameters.Add(new SqlParameter("@l_patient", SqlDbType.VarChar) { Value = lPatient ?? "" });
                        command.Parameters.Add(new SqlParameter("@dr_id", SqlDbType.VarChar) { Value = drid });
                        command.Parameters.Add(new SqlParameter("@initials", SqlDbType.VarChar) { Value = user_init ?? "" });
                        command.ExecuteNonQuery();
                    }
                    finally
                    {
                        command.Dispose();
                    }
                }
            }
        }

        public string checkHttpAccess(string path,
                                       string httpPath)
        {
            //first test access from HTTP

            string retVal = "";

            // Appends the platform directory separator so the file name can be joined to the path.
            if (!path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) { path += System.IO.Path.DirectorySeparatorChar; }

            // Random is seeded from the current millisecond, so the name varies between calls.
            string testFile = "Echo" + new Random(DateTime.Now.Millisecond).Next(1000000000).ToString() + ".htm";
            System.IO.StreamWriter sw; // the test file name is not hardcoded for additional security

            try
            {
                // The file is created empty on disk and then requested through httpPath. A
                // successful response returns "", any failure returns the exception message, with
                // a hint added for 404 responses, and the test file is deleted afterwards with
                // errors ignored.
                sw = System.IO.File.CreateText(path + testFile);
                sw.Close();
            }
            catch
            {
                retVal = "Could not create temporary file at " + path + " for testing web path.";
            }

            if (retVal == "")
            {
                try
                {
                    System.Net.HttpWebRequest rq = null;
                    System.Net.HttpWebResponse rp = null;
                    // A trailing "/" is added so the file name joins the web path.
                    if (!httpPath.EndsWith("/")) { httpPath += "/"; }
                    rq = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(httpPath + testFile);
                    rp = (System.Net.HttpWebResponse)rq.GetResponse();
                }
                catch (Exception ex)
                {
                    retVal = ex.Message;
                    // The {1} and {2} placeholders stay in the text as written.
                    if (ex.Message.IndexOf("404") > -1) { retVal += "<br style='display:block;'>This is most likely caused by a UNC or physical path in {1} and a web address in {2} that do not refer to the same location."; }
                }

                try { System.IO.File.Delete(path + testFile); }
                catch { }
            }
            return retVal;
        }

        public string checkAccess(string path, string mode)
        {
            // first test Read access
            mode = mode.ToLower();
            // "r" tests reading by listing the folder's files and "w" tests writing by creating
            // and deleting a temporary file. A passing test returns "", and any other mode returns
            // "" without a test.
            string retVal = "";
            if (!path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) { path += System.IO.Path.DirectorySeparatorChar; }
            if (mode == "r")
            {
                try
                {
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
                    // GetFiles throws when the folder cannot be listed, and that exception is the
                    // test result.
                    System.IO.FileInfo[] rgFiles = di.GetFiles();

                }
                catch (Exception ex) { retVal = ex.Message; }
            }
            else if (mode == "w")
            {
                try
                {
                    // On failure the catch removes a temporary-file-name pattern from the message
                    // with a case-insensitive regex before returning it.
                    string testFile = path + "Echo" + new Random(DateTime.Now.Millisecond).Next(1000000000).ToString() + ".tmp";
                    System.IO.StreamWriter sw = System.IO.File.CreateText(testFile);
                    sw.Close();
                    System.IO.File.Delete(testFile);
                }
                catch (Exception ex) { retVal = ex.Message; retVal = System.Text.RegularExpressions.Regex.Replace(retVal, @"mellavex\d+.tmp", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase); }

            }
            return retVal;
        }

        public string GetVersion()
        {
            string result = "";

            // Path and location of this DLL.
            string myUNCLocation = "";

            // Location of the running assembly; file size and last-write time are read from that
            // path.
            myUNCLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // try to find out the size and last date written of the file
            System.IO.FileInfo fInfo = new System.IO.FileInfo(myUNCLocation);
            // Integer division, so 150,000 bytes reports "146 KB".
            string fileSize = Convert.ToString((fInfo.Length) / 1024) + " KB";

            // Add all info to the result string.
            result = "Version=" + ECHOVERSION;
            // Entries are comma-separated key=value pairs, ending with the Windows account name of
            // the running process.
            result = result + ",File Location=" + myUNCLocation;
            result = result + ",File Size=" + fileSize;
            result = result + ",File Last Modified=" + System.IO.File.GetLastWriteTime(myUNCLocation);
            // Find the logged in user
            result = result + ",User=" + System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            return result;
        }

        public string ChkBrand(string brand, string license)
        {
            //Brand is the MD5 string in sysmsl2, license is the username.
            string result;

            // The license string is hashed with getMD5Hash and compared with brand by exact,
            // case-sensitive equality; one fixed code is returned on a match and the other
            // otherwise.
            string enclicense = AlneVia.Util.getMD5Hash(license);

            if (enclicense.Equals(brand))
                result = "I4G8O1O5D2Y4A7Y9A9"; //Classic
            else
                result = "N3O6N9O7T9G50302D6"; //Difference.
            return result;

        }

        // Method for changes in Mellavex's ITP password
        public string changeITPPassword(string server, string db, string newPass)
        {
            // Runs the ITP encode step with the plain new password, reading the tool folder from
            // sysmsl, and only when it returns "0" stores the AES hex of the password in sysmsl2
            // with ITPPassChanged set to 1. Any other result is returned as text and the database
            // is left unchanged.
            string result = "";
            AES aes = new AES();

            string newPassEncrypt = aes.encryptToHex(newPass);

            // Try changing ITP password
            result = updateITP(newPass, server, db, true);

            // "0" is the exit code text from updateITP; anything else is an error message.
            if (result == "0")
            {
                // Change the password in the Mellavex database as well
                try
                {
                    using (SqlConnection lo_con = new SqlConnection(GetConnectString(server, db, 1)))
                    {
                        lo_con.Open();
                        // The stored value is the hex from encryptToHex, concatenated into the
                        // statement.
                        using (SqlCommand lo_cmd = new SqlCommand("update sysmsl2 set ITPPass = '" + newPassEncrypt + "', ITPPassChanged = 1", lo_con))
                        {
                            lo_cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    result = "Error updating password in Mellavex database: " + ex.Message;
                }
            }
            return result;
        }

        // Method to be called when ITP app's are run from Mellavex.
        // If the "ITPPassChanged" flag is set we update the
        // ITP password for the databases and reset the flag.
        // This prevents us from fighting upgrade ITP databases.
        public string updateITP(string server, string db)
        {
            // Reads ITPPassChanged and the stored hex password from sysmsl2, which must hold
            // exactly one row. When the flag is set it decrypts the password, reruns the encode
            // step against the folder from sysmsl3, and clears the flag on success. Returns ""
            // when nothing had to change, "0" after a successful change, or an error message.
            string result = "";
            bool changedPass = false;
            string ITPPass = "";
            using (SqlConnection lo_con = new SqlConnection(GetConnectString(server, db, 1)))
            {
                // Get the ITPPass
                try
                {
                    lo_con.Open();
                    using (SqlDataAdapter sda = new SqlDataAdapter("select ITPPassChanged, ITPPass from sysmsl2", lo_con))
                    {
                        DataTable dt = new DataTable();
                        sda.Fill(dt);
                        if (dt.Rows.Count == 1)
                        {
                            // A NULL flag fails the cast and lands in the catch, which reports it
                            // as an access error.
                            changedPass = (Boolean)dt.Rows[0]["ITPPassChanged"];
                            ITPPass = dt.Rows[0]["ITPPass"].ToString();
                        }
                        dt = null;
                    }
                }
                catch (System.Exception ex)
                {
                    result = "Error accessing Mellavex database: " + ex.Message;
                }

                if (changedPass)
                {
                    // Decrypt the ITPPass
                    AES aes = new AES();
                    // The decrypted password goes to the sysmsl3 variant of the encode step
                    // (webserv false).
                    result = updateITP(aes.decryptHex(ITPPass), server, db, false);
                    if (result == "0")
                    {
                        // Update Mellavex database to flip the flag
                        try
                        {
                            // Clears the flag on the same connection, so the change is not
                            // repeated on the next run.
                            using (SqlCommand lo_cmd = new SqlCommand("update sysmsl2 set ITPPassChanged = 0", lo_con))
                            {
                                lo_cmd.ExecuteNonQuery();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            result = "Error updating Mellavex database: " + ex.Message;
                        }
                    }
                }
            }
            return result;
        }
        // Private method to update the ITP passwords
        private string updateITP(string newPass, string server, string db, bool webserv)
        {
            // Reads the folder of the ITP tool (npdbfolder from sysmsl when webserv is true,
            // npdbsqlfolder from sysmsl3 otherwise), runs "java Encode" there with the password as
            // one quoted argument, waits for it, and returns its exit code as text. A non-zero
            // code is described from npdb_itp_errors when a row exists.
            string result = "";
            string NPDBPath = "";

            // Get NPDB Folder
            string npdbSQL = "";
            if (webserv)
            {
                npdbSQL = "npdbfolder from sysmsl";
            }
            else
            {
                npdbSQL = "npdbsqlfolder from sysmsl3";
            }
            using (SqlConnection lo_con = new SqlConnection(GetConnectString(server, db, 1)))
            {
                try
                {
                    lo_con.Open();
                    using (SqlCommand lo_cmd = new SqlCommand("select " + npdbSQL, lo_con))
                    {
                        NPDBPath = (string)lo_cmd.ExecuteScalar();
                    }
                }
                catch (System.Exception ex)
                {
                    result = "Error retrieving NPDB path from Mellavex database: " + ex.Message;
                }
                // If the path query failed, NPDBPath stays "" and the error message is returned
                // without starting the process.
                if (NPDBPath != "")
                {
                    // The quoting follows the Windows command-line rules: backslashes before a
                    // quote are doubled and the quote escaped, and trailing backslashes are
                    // doubled so they do not escape the closing quote. Example: a"b becomes "a\"b"
                    // and ab\ becomes "ab\\".
                    if (newPass == "")
                    {
                        // An empty password is passed as a pair of quotes so the tool still
                        // receives one empty argument.
                        newPass = @"""""";
                    }
                    else
                    {
                        // Pass the password as one quoted argument
                        newPass = "\"" + Regex.Replace(Regex.Replace(newPass, @"(\\*)""", "$1$1\\\""), @"(\\+)$", "$1$1") + "\"";
                    }
                    System.Diagnostics.Process proc = new System.Diagnostics.Process();
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                    startInfo.WorkingDirectory = NPDBPath;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    startInfo.FileName = "java";
                    // The tool runs as "java Encode" in NPDBPath without a shell or window.
                    startInfo.Arguments = "Encode " + newPass;
                    proc.StartInfo = startInfo;
                    proc.Start();

                    // WaitForExit blocks the calling thread with no time limit.
                    proc.WaitForExit();

                    // The exit code becomes the result text; callers treat "0" as success.
                    result = proc.ExitCode.ToString();
                    if (result != "0")
                    {
                        // Look up exit code
                        try
                        {
                            string resultText = "";
                            using (SqlCommand lo_cmd = new SqlCommand("select descript from npdb_itp_errors where code = " + result, lo_con))
                            {
                                // When the code has no row, ExecuteScalar returns null, Trim
                                // throws, and the catch reports the code as unknown.
                                resultText = (string)lo_cmd.ExecuteScalar();
                            }
                            if (resultText.Trim() != "")
                            {
                                result = "ITP Error: " + result + " " + resultText;
                            }
                            else
                            {
                                result = "Unknown ITP Error Code: " + result;
                            }
                        }
                        catch
                        {
                            result = "Unknown ITP Error Code: " + result;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rewrites WHERE-side SSN literals written exactly as ss_no = '...', with one space on
        /// each side of "=", to their AES hex so the comparison matches stored encrypted values.
        /// </summary>
        protected string processSSN_forselect(string lcSelectString)
        {
            // encrypt ss_no in WHERE statment
            if (lcSelectString.ToLower().IndexOf("ss_no = ") > -1)
            {
                AES aes = new AES();
                string newSelect = "";
                string tempSelect = lcSelectString;
                // We do it more than once in case two ss_nos are
                // referenced in the statment.
                for (;
                      tempSelect.ToLower().IndexOf("ss_no = ") > -1;
                      tempSelect = tempSelect.Substring(tempSelect.ToLower().IndexOf(@"'") + 1))
                {
                    newSelect += tempSelect.Substring(0, (lcSelectString.ToLower().IndexOf("ss_no = '") + 9));
                    tempSelect = tempSelect.Substring(lcSelectString.ToLower().IndexOf("ss_no = '") + 9);
                    string ss_no = tempSelect.Substring(0, tempSelect.ToLower().IndexOf(@"'"));
                    newSelect = newSelect + aes.encryptToHex(ss_no) + @"'";
                }
                lcSelectString = newSelect + tempSelect;
            }
            return lcSelectString;
        }

        /// <summary>
        /// Replaces the first ss_no='...' literal that comes before "where" with its hex. Example:
        /// "update patient set ss_no='123' where link=1" splits into "update patient set ss_no="
        /// and "123' where link=1", giving "update patient set ss_no='&lt;hex&gt;' where link=1".
        /// An empty value is written back as '' without encryption, and the pattern must have no
        /// spaces around "=".
        /// </summary>
        protected string processSSN_forupdate(string lcSQL)
        {
            if (lcSQL.ToLower().IndexOf("ss_no=") > -1 && lcSQL.ToLower().IndexOf("ss_no=") < lcSQL.ToLower().IndexOf("where"))
            {
                AES aes = new AES();
                int i = lcSQL.ToLower().IndexOf("ss_no='");
                string temp1 = lcSQL.Substring(0, i + 6);
                string temp2 = lcSQL.Substring(i + 7);
                string ss_no = temp2.Substring(0, temp2.IndexOf(@"'"));
                if (ss_no.Trim() != "") temp1 = temp1 + @"'" + aes.encryptToHex(ss_no) + @"'";
                else temp1 = temp1 + @"'" + ss_no + @"'";
                temp2 = temp2.Substring(temp2.IndexOf(@"'") + 1);
                temp1 += temp2;
                lcSQL = temp1;
            }
            return lcSQL;
        }

        /// <summary>
        /// Pairs the column list and the value list by position after splitting both on every
        /// comma, so values must not contain commas. Example: "INSERT INTO patient (a, ss_no)
        /// VALUES (1, '123')" keeps "INSERT INTO patient (a, ss_no) VALUES " and rebuilds the
        /// values as "(1,'&lt;hex&gt;')". Empty values and values of 32 or more characters are kept
        /// as they are.
        /// </summary>
        protected string processSSN_forinsert(string InsertSQLString)
        {
            string columns, temp1;
            string[] ColumnArr, ValueArr;
            AES aes;
            string plain_ss_no;
            temp1 = InsertSQLString.Substring(0, (InsertSQLString.IndexOf(")") + 1));
            columns = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, ((InsertSQLString.IndexOf(")") - InsertSQLString.IndexOf("(")) - 1));
            InsertSQLString = InsertSQLString.Substring(InsertSQLString.IndexOf(")") + 1);
            temp1 = temp1 + InsertSQLString.Substring(0, InsertSQLString.IndexOf("("));
            InsertSQLString = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, ((InsertSQLString.LastIndexOf(")") - InsertSQLString.IndexOf("(")) - 1));
            char[] value = { ',' };
            ColumnArr = columns.Split(value);
            ValueArr = InsertSQLString.Split(value);
            InsertSQLString = "(";
            for (int i = 0; i < ColumnArr.Length; i++)
                if (ColumnArr[i].ToLower().Trim() == "ss_no")
                {
                    aes = new AES();
                    // The quoted text starts just after the first quote with length LastIndexOf
                    // minus one, which is the inner text when the trimmed value begins with its
                    // quote.
                    plain_ss_no = ValueArr[i].Trim().Substring(ValueArr[i].Trim().IndexOf(@"'") + 1, (ValueArr[i].Trim().LastIndexOf(@"'") - 1));
                    if (plain_ss_no.Trim() != "" && plain_ss_no.Trim().Length < 32) InsertSQLString = InsertSQLString + @"'" + aes.encryptToHex(plain_ss_no) + @"',"; else InsertSQLString = InsertSQLString + @"'" + plain_ss_no + @"',";
                }
                else
                    InsertSQLString = InsertSQLString + ValueArr[i] + ",";
            value[0] = ',';
            // TrimEnd removes the comma after the last value before the closing parenthesis.
            InsertSQLString = InsertSQLString.TrimEnd(value) + ")";
            InsertSQLString = temp1 + InsertSQLString;
            return InsertSQLString;
        }

        /// <summary>
        /// Same as processSSN_forupdate for password='...', except that an empty password is
        /// encrypted too.
        /// </summary>
        protected string processPW_forupdate(string lcSQL)
        {
            if (lcSQL.ToLower().IndexOf("password=") > -1 && lcSQL.ToLower().IndexOf("password=") < lcSQL.ToLower().IndexOf("where"))
            {
                AES aes = new AES();
                int i = lcSQL.ToLower().IndexOf("password='");
                string temp1 = lcSQL.Substring(0, i + 9);
                string temp2 = lcSQL.Substring(i + 10);
                string plain_password = temp2.Substring(0, temp2.IndexOf(@"'"));
                temp1 = temp1 + @"'" + aes.encryptToHex(plain_password) + @"'";
                temp2 = temp2.Substring(temp2.IndexOf(@"'") + 1);
                temp1 += temp2;
                lcSQL = temp1;
            }
            return lcSQL;
        }

        //column,column,column
        protected string processPW_forinsert(string InsertSQLString)
        {
            // Same positional parsing as processSSN_forinsert for the password column; every
            // password value is encrypted, with no length check.
            string columns, temp1;
            string[] ColumnArr, ValueArr;
            AES aes;
            string plain_password;
            temp1 = InsertSQLString.Substring(0, (InsertSQLString.IndexOf(")") + 1));
            columns = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, ((InsertSQLString.IndexOf(")") - InsertSQLString.IndexOf("(")) - 1));

            InsertSQLString = InsertSQLString.Substring(InsertSQLString.IndexOf(")") + 1);
            temp1 = temp1 + InsertSQLString.Substring(0, InsertSQLString.IndexOf("("));
            InsertSQLString = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, ((InsertSQLString.LastIndexOf(")") - InsertSQLString.IndexOf("(")) - 1));

            char[] value = { ',' };
            ColumnArr = columns.Split(value);
            ValueArr = InsertSQLString.Split(value);
            InsertSQLString = "(";
            for (int i = 0; i < ColumnArr.Length; i++)
                if (ColumnArr[i].ToLower().Trim() == "password")
                {
                    aes = new AES();
                    plain_password = ValueArr[i].Trim().Substring(ValueArr[i].Trim().IndexOf(@"'") + 1, (ValueArr[i].Trim().LastIndexOf(@"'") - 1));
                    InsertSQLString = InsertSQLString + @"'" + aes.encryptToHex(plain_password) + @"',";
                }
                else
                    InsertSQLString = InsertSQLString + ValueArr[i] + ",";
            value[0] = ',';
            InsertSQLString = InsertSQLString.TrimEnd(value) + ")";
            InsertSQLString = temp1 + InsertSQLString;
            return InsertSQLString;
        }

        /// <summary>
        /// Encrypts quoted values after ccno = ' or, only when no such ccno literal exists, after
        /// creditcard = '; the spacing must match exactly.
        /// </summary>
        protected string processCC_forselect(string lcSelectString)
        {
            if (lcSelectString.ToLower().IndexOf("ccno = ") > -1)
            {
                AES aes = new AES();
                string newSelect = "";
                string tempSelect = lcSelectString;
                // We do it more than once in case two card numbers are
                // referenced in the statment.
                for (;
                      tempSelect.ToLower().IndexOf("ccno = ") > -1;
                      tempSelect = tempSelect.Substring(tempSelect.ToLower().IndexOf(@"'") + 1))
                {
                    newSelect += tempSelect.Substring(0, (lcSelectString.ToLower().IndexOf("ccno = '") + 8));
                    tempSelect = tempSelect.Substring(lcSelectString.ToLower().IndexOf("ccno = '") + 8);
                    string ss_no = tempSelect.Substring(0, tempSelect.ToLower().IndexOf(@"'"));
                    newSelect = newSelect + aes.encryptToHex(ss_no) + @"'";
                }
                lcSelectString = newSelect + tempSelect;
            }
            else if (lcSelectString.ToLower().IndexOf("creditcard = ") > -1)
            {
                AES aes = new AES();
                string newSelect = "";
                string tempSelect = lcSelectString;
                // We do it more than once in case two card numbers are
                // referenced in the statment.
                for (;
                      tempSelect.ToLower().IndexOf("creditcard = ") > -1;
                      tempSelect = tempSelect.Substring(tempSelect.ToLower().IndexOf(@"'") + 1))
                {
                    newSelect += tempSelect.Substring(0, (lcSelectString.ToLower().IndexOf("creditcard = '") + 14));
                    tempSelect = tempSelect.Substring(lcSelectString.ToLower().IndexOf("creditcard = '") + 14);
                    string ss_no = tempSelect.Substring(0, tempSelect.ToLower().IndexOf(@"'"));
                    newSelect = newSelect + aes.encryptToHex(ss_no) + @"'";
                }
                lcSelectString = newSelect + tempSelect;
            }

            return lcSelectString;
        }

        /// <summary>
        /// Encrypts the first ccowtoken='...' literal anywhere in the text; unlike the other update
        /// helpers it does not require the literal to come before "where".
        /// </summary>
        protected string processToken_forupdate(string lcSQL)
        {
            if (lcSQL.ToLower().IndexOf("ccowtoken=") > -1)
            {
                AES aes = new AES();
                int i = lcSQL.ToLower().IndexOf("ccowtoken='");
                string temp1 = lcSQL.Substring(0, i + 10);
                string temp2 = lcSQL.Substring(i + 11);
                string ss_no = temp2.Substring(0, temp2.IndexOf(@"'"));
                temp1 = temp1 + @"'" + aes.encryptToHex(ss_no) + @"'";
                temp2 = temp2.Substring(temp2.IndexOf(@"'") + 1);
                temp1 += temp2;
                lcSQL = temp1;
            }
            return lcSQL;
        }

        /// <summary>
        /// Encrypts the first ccno='...' literal before "where", or when there is none the first
        /// creditcard='...' literal before it; empty values are encrypted too.
        /// </summary>
        protected string processCC_forupdate(string lcSQL)
        {
            if (lcSQL.ToLower().IndexOf("ccno=") > -1 && lcSQL.ToLower().IndexOf("ccno=") < lcSQL.ToLower().IndexOf("where"))
            {
                AES aes = new AES();
                int i = lcSQL.ToLower().IndexOf("ccno='");
                string temp1 = lcSQL.Substring(0, i + 5);
                string temp2 = lcSQL.Substring(i + 6);
                string ss_no = temp2.Substring(0, temp2.IndexOf(@"'"));
                temp1 = temp1 + @"'" + aes.encryptToHex(ss_no) + @"'";
                temp2 = temp2.Substring(temp2.IndexOf(@"'") + 1);
                temp1 += temp2;
                lcSQL = temp1;
            }
            else if (lcSQL.ToLower().IndexOf("creditcard=") > -1 && lcSQL.ToLower().IndexOf("creditcard=") < lcSQL.ToLower().IndexOf("where"))
            {
                AES aes = new AES();
                int i = lcSQL.ToLower().IndexOf("creditcard='");
                string temp1 = lcSQL.Substring(0, i + 11);
                string temp2 = lcSQL.Substring(i + 12);
                string ss_no = temp2.Substring(0, temp2.IndexOf(@"'"));
                temp1 = temp1 + @"'" + aes.encryptToHex(ss_no) + @"'";
                temp2 = temp2.Substring(temp2.IndexOf(@"'") + 1);
                temp1 += temp2;
                lcSQL = temp1;
            }
            return lcSQL;
        }

        /// <summary>
        /// Positional INSERT parsing as in processSSN_forinsert, handling both card columns; empty
        /// values and values of 32 or more characters are kept unchanged.
        /// </summary>
        protected string processCC_forinsert(string InsertSQLString)
        {
            string columns, temp1;
            string[] ColumnArr, ValueArr;
            AES aes;
            string plain_ss_no;
            temp1 = InsertSQLString.Substring(0, (InsertSQLString.IndexOf(")") + 1));
            columns = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, ((InsertSQLString.IndexOf(")") - InsertSQLString.IndexOf("(")) - 1));
            InsertSQLString = InsertSQLString.Substring(InsertSQLString.IndexOf(")") + 1);
            temp1 = temp1 + InsertSQLString.Substring(0, InsertSQLString.IndexOf("("));
            InsertSQLString = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, ((InsertSQLString.LastIndexOf(")") - InsertSQLString.IndexOf("(")) - 1));
            char[] value = { ',' };
            ColumnArr = columns.Split(value);
            ValueArr = InsertSQLString.Split(value);
            InsertSQLString = "(";
            for (int i = 0; i < ColumnArr.Length; i++)
                if (ColumnArr[i].ToLower().Trim() == "ccno")
                {
                    aes = new AES();
                    plain_ss_no = ValueArr[i].Trim().Substring(ValueArr[i].Trim().IndexOf(@"'") + 1, (ValueArr[i].Trim().LastIndexOf(@"'") - 1));
                    if (plain_ss_no.Trim() != "" && plain_ss_no.Trim().Length < 32) InsertSQLString = InsertSQLString + @"'" + aes.encryptToHex(plain_ss_no) + @"',"; else InsertSQLString = InsertSQLString + @"'" + plain_ss_no + @"',";
                }
                else if (ColumnArr[i].ToLower().Trim() == "creditcard")
                {
                    aes = new AES();
                    string plainCC = ValueArr[i].Trim().Substring(ValueArr[i].Trim().IndexOf(@"'") + 1, (ValueArr[i].Trim().LastIndexOf(@"'") - 1));
                    if (plainCC.Trim() != "" && plainCC.Trim().Length < 32) InsertSQLString = InsertSQLString + @"'" + aes.encryptToHex(plainCC) + @"',"; else InsertSQLString = InsertSQLString + @"'" + plainCC + @"',";
                }
                else
                    InsertSQLString = InsertSQLString + ValueArr[i] + ",";
            value[0] = ',';
            InsertSQLString = InsertSQLString.TrimEnd(value) + ")";
            InsertSQLString = temp1 + InsertSQLString;
            return InsertSQLString;
        }

        /// <summary>
        /// Added for centralized debugging around getdate() time
        /// zone adjustments required for getting consistent 
        /// results against varying server vs local datetime
        /// </summary>
        /// <param name="lcSQL">expects query text, insert only</param>
        /// <param name="mode">expects "PRE" or "POST" regarding
        /// the getdate() replacement status of the string.  "PRE"
        /// is the default whereas "POST" must be specified</param>
        private string DebugProcessGetDate(string lcSQL, string mode)
        {
            // setup
            string timeZone = this.useTimeZone();
            // Builds, without running it, an audit INSERT with dbf_name 'debug', the adjusted time
            // as dte, mode in field_name and the quote-escaped statement as change, so text before
            // and after getdate() replacement can be compared in the audit table.
            string escapeQuotes = lcSQL.Replace("'", "''");
            string insertSql = "Insert into Audit (dbf_name,dte," +
                                                    "l_fromtablelink,field_name,type,change,l_patient,dr_id,initials)" +
                                    " values ('debug'," + timeZone +
                                            "," +
                                            "0," +
                                            "'" + mode + "'" +
                                            ",'E'," +
                                            "'" + escapeQuotes + "'," +
                                            "0," +
                                            "''," +
                                            "''" + ")";

            return insertSql;
        }

        protected void DebugProcessGetDate(string lcSQL, string mode, bool insert)
        {
            // Runs that INSERT on the stored connection; the bool argument only selects this
            // overload.
            string result = this.DebugProcessGetDate(lcSQL, mode);
            using (var connection = new SqlConnection(this.sConnection))
            {
                connection.Open();
                using (var command = new SqlCommand(result, connection))
                {
                    command.CommandTimeout = 360;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// With debug false this does the same as ProcessGetDate(lcSQL). With debug true, text
        /// containing a lower-case "getdate()" after its first character is logged to the audit
        /// table before and after replacement and the replaced text is returned; other text comes
        /// back unchanged.
        /// </summary>
        protected string ProcessGetDate(string lcSQL, bool debug)
        {
            if (!debug)
            {
                string newdate_value = this.useTimeZone();

                // In MSSQL the Cast and Convert methods always pull system time, need to override with our local timezone

                if (newdate_value.Equals("getdate()") == false)
                {
                    lcSQL = lcSQL.Replace("convert(char(8), getdate(), 8)", "'" + newdate_value.Substring(newdate_value.IndexOf(' ') + 1, 8) + "'").Replace("CONVERT(char(8),getdate(),8)", "'" + newdate_value.Substring(newdate_value.IndexOf(' ') + 1, 8) + "'");
                    // Replacement happens only where the next non-space character is not "+" or
                    // "-".
                    return Regex.Replace(Regex.Replace(lcSQL, @"getdate\(\)(?!(\s*[+-]))", newdate_value, RegexOptions.IgnoreCase), @"dbo.getTimeZoneDate\(\)(?!(\s*[+-]))", newdate_value, RegexOptions.IgnoreCase);
                }

                return lcSQL;
            }
            else // pre process for debugging
            {
                String sql_statement = lcSQL;
                var connection = new SqlConnection(this.sConnection);

                try
                {
                    connection.Open();

                    if (lcSQL.ToLower().IndexOf("getdate()") > 0)
                    {
                        // audit record with pre-process values
                        // for comparison to insert record.
                        var preinsert = this.DebugProcessGetDate(lcSQL, "PRE");

                        var command1 = new SqlCommand(preinsert, connection);
                        try
                        {
                            command1.CommandTimeout = 360;
                            command1.ExecuteNonQuery();
                        }
                        finally
                        {
                            command1.Dispose();
                        }

                        var newdate_value = this.useTimeZone();

                        if (newdate_value.Equals("getdate()") == false)
                        {
                            lcSQL = lcSQL.Replace("convert(char(8), getdate(), 8)", "'" + newdate_value.Substring(newdate_value.IndexOf(' ') + 1, 8) + "'").Replace("CONVERT(char(8),getdate(),8)", "'" + newdate_value.Substring(newdate_value.IndexOf(' ') + 1, 8) + "'");
                        }

                        sql_statement = Regex.Replace(Regex.Replace(lcSQL, @"getdate\(\)(?!(\s*[+-]))", newdate_value, RegexOptions.IgnoreCase), @"dbo.getTimeZoneDate\(\)(?!(\s*[+-]))", newdate_value, RegexOptions.IgnoreCase);

                        // audit record with post-process values
                        // for comparison to returned time.
                        var postinsert = this.DebugProcessGetDate(sql_statement, "POST");

                        var command2 = new SqlCommand(postinsert, connection);
                        try
                        {
                            command2.CommandTimeout = 360;
                            command2.ExecuteNonQuery();
                        }
                        finally
                        {
                            command2.Dispose();
                        }
                    }
                }
                finally
                {
                    connection.Dispose();
                }

                return sql_statement;
            }
        }

        /// <summary>
        /// Replaces getdate() and dbo.getTimeZoneDate(), in any case, with the quoted time from
        /// useTimeZone, except where "+" or "-" follows, so date arithmetic keeps the server call.
        /// The two exact spellings of convert(char(8), getdate(), 8) are first replaced with the
        /// quoted HH:mm:ss part. Example: "dte &lt; getdate()" gets the quoted local time, while
        /// "getdate() - 30" is left alone. When useTimeZone returns "getdate()" the text comes back
        /// unchanged.
        /// </summary>
        protected string ProcessGetDate(string lcSQL)
        {
            string newdate_value = this.useTimeZone();

            // In MSSQL the Cast and Convert methods always pull system time, need to override with our local timezone
            if (newdate_value.Equals("getdate()") == false)
            {
                // IndexOf(' ') + 1 skips the quote, the date and the space, and the next eight
                // characters are HH:mm:ss.
                lcSQL = lcSQL.Replace("convert(char(8), getdate(), 8)", "'" + newdate_value.Substring(newdate_value.IndexOf(' ') + 1, 8) + "'").Replace("CONVERT(char(8),getdate(),8)", "'" + newdate_value.Substring(newdate_value.IndexOf(' ') + 1, 8) + "'");
                return Regex.Replace(Regex.Replace(lcSQL, @"getdate\(\)(?!(\s*[+-]))", newdate_value, RegexOptions.IgnoreCase), @"dbo.getTimeZoneDate\(\)(?!(\s*[+-]))", newdate_value, RegexOptions.IgnoreCase);
            }

            return lcSQL;
        }

        /// <summary>
        /// Reads the encryptSSN flag from sysmsl3 with a fresh connection on every call, using
        /// sConnection when set and otherwise a type-1 string for the given server and database. A
        /// NULL flag or an empty table makes the bool cast throw.
        /// </summary>
        public bool ifEncrypt(string lcSrv, string lcDB)
        {
            // Connection to the database to get info
            bool ifencr;
            string lcConn = string.Empty;
            if (sConnection != string.Empty)
            {
                lcConn = sConnection;
            }
            else
            {
                lcConn = GetConnectString(lcSrv, lcDB, 1);
            }

            using (SqlConnection lo_cn = new SqlConnection(lcConn))
            {
                lo_cn.Open();
                using (SqlCommand lo_com = new SqlCommand("SELECT encryptSSN FROM sysmsl3"))
                {
                    lo_com.Connection = lo_cn;
                    ifencr = (bool)lo_com.ExecuteScalar();
                }
            }
            return ifencr;
        }

        public string encryptToHex(string inStr)
        {
            // Each call creates a new AES instance.
            AES aes = new AES();
            string temp = aes.encryptToHex(inStr);
            return temp;
        }

        public string decryptHex(string hexString)
        {
            AES aes = new AES();
            return aes.decryptHex(hexString);
        }

        //Method receives "1" if it should encrypt, and "0" if it should decrypt. 
        public string EncrDecr(string ifencrdecr)
        {
            // With "1", every ss_no shorter than 32 characters in patient, drname, stfstatu and
            // cme_speaker is replaced with its hex; with "0", every 32-character value is
            // decrypted. All rows are read first and then updated one at a time by link with no
            // transaction, so a failure leaves earlier updates in place and returns the progress
            // text with the error appended. Any other argument updates nothing and returns the
            // progress lines.
            var lc_message = string.Empty;
            try
            {
                var aes = new AES();

                // Rows with an empty ss_no are left out by the query.
                var queryString = "select ss_no, link from patient where ss_no <> ''";
                var p_dt = new DataTable();
                using (var sda = new SqlDataAdapter(queryString, sConnection))
                {
                    sda.SelectCommand.CommandTimeout = 300;
                    sda.Fill(p_dt);
                }

                queryString = "select ss_no, link from drname where ss_no <> ''";
                var d_dt = new DataTable();
                using (var sda = new SqlDataAdapter(queryString, sConnection))
                {
                    sda.SelectCommand.CommandTimeout = 300;
                    sda.Fill(d_dt);
                }

                queryString = "select ss_no, link from stfstatu where ss_no <> ''";
                var s_dt = new DataTable();
                using (var sda = new SqlDataAdapter(queryString, sConnection))
                {
                    sda.SelectCommand.CommandTimeout = 300;
                    sda.Fill(s_dt);
                }

                queryString = "select ss_no, link from cme_speaker where ss_no <> ''";
                var c_dt = new DataTable();
                using (var sda = new SqlDataAdapter(queryString, sConnection))
                {
                    sda.SelectCommand.CommandTimeout = 300;
                    sda.Fill(c_dt);
                }

                // All four tables are updated through one connection and one reused command.
                using (SqlConnection lo_con = new SqlConnection(sConnection))
                {
                    lo_con.Open();
                    using (SqlCommand lo_com = new SqlCommand())
                    {
                        lo_com.Connection = lo_con;

                        for (int i = 0; i < p_dt.Rows.Count; i++)
                        {
                            var value = string.Empty;

                            // Values of 32 or more characters are taken as already encrypted and
                            // skipped.
                            if (ifencrdecr == "1" && p_dt.Rows[i]["ss_no"].ToString().Trim().Length < 32)
                            {
                                value = String.Format(@"update patient set ss_no = '{0}'" +
                                    @" where link = {1}", aes.encryptToHex(p_dt.Rows[i]["ss_no"].ToString().Trim()),
                                    p_dt.Rows[i]["link"].ToString().Trim());
                            }
                            else if (ifencrdecr == "0")
                            {
                                // Decrypted text may contain quotes, so they are doubled before it
                                // goes into the literal.
                                if (p_dt.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                                    value = String.Format(@"update patient set ss_no = '{0}'" +
                                        @" where link = {1}",
                                        aes.decryptHex(p_dt.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''"),
                                        p_dt.Rows[i]["link"].ToString().Trim());
                            }

                            if (value != "")
                            {
                                lo_com.CommandText = value;
                                lo_com.CommandTimeout = 360;
                                lo_com.ExecuteNonQuery();
                            }
                        }

                        // record status to display for batch encryption/decryption
                        lc_message += "Done with Patient encryption.<br>";

                        for (int i = 0; i < d_dt.Rows.Count; i++)
                        {
                            var value = string.Empty;

                            if (ifencrdecr == "1" && d_dt.Rows[i]["ss_no"].ToString().Trim().Length < 32)
                            {
                                value = String.Format(@"update drname set ss_no = '{0}'" +
                                    @" where link = {1}", aes.encryptToHex(d_dt.Rows[i]["ss_no"].ToString().Trim()),
                                    d_dt.Rows[i]["link"].ToString().Trim());
                            }
                            else if (ifencrdecr == "0")
                            {
                                if (d_dt.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                                    value = String.Format(@"update drname set ss_no = '{0}'" +
                                        @" where link = {1}",
                                        aes.decryptHex(d_dt.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''"),
                                        d_dt.Rows[i]["link"].ToString().Trim());
                            }

                            if (value != "")
                            {
                                lo_com.CommandText = value;
                                lo_com.CommandTimeout = 360;
                                lo_com.ExecuteNonQuery();
                            }
                        }

                        lc_message += "Done with drname encryption.<br>";

                        for (int i = 0; i < s_dt.Rows.Count; i++)
                        {
                            var value = string.Empty;
                            if (ifencrdecr == "1" && s_dt.Rows[i]["ss_no"].ToString().Trim().Length < 32)
                            {
                                value = String.Format(@"update stfstatu set ss_no = '{0}'" +
                                    @" where link = {1}", aes.encryptToHex(s_dt.Rows[i]["ss_no"].ToString().Trim()),
                                    s_dt.Rows[i]["link"].ToString().Trim());
                            }
                            else if (ifencrdecr == "0")
                            {
                                if (s_dt.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                                    value = String.Format(@"update stfstatu set ss_no = '{0}'" +
                                        @" where link = {1}",
                                        aes.decryptHex(s_dt.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''"),
                                        s_dt.Rows[i]["link"].ToString().Trim());
                            }

                            if (value != "")
                            {
                                lo_com.CommandText = value;
                                lo_com.CommandTimeout = 360;
                                lo_com.ExecuteNonQuery();
                            }
                        }

                        lc_message += "Done with stfstatu encryption.<br>";

                        for (int i = 0; i < c_dt.Rows.Count; i++)
                        {
                            var value = string.Empty;
                            if (ifencrdecr == "1" && c_dt.Rows[i]["ss_no"].ToString().Trim().Length < 32)
                            {
                                value = String.Format(@"update cme_speaker set ss_no = '{0}'" +
                                    @" where link = {1}", aes.encryptToHex(c_dt.Rows[i]["ss_no"].ToString().Trim()),
                                    c_dt.Rows[i]["link"].ToString().Trim());
                            }
                            else if (ifencrdecr == "0")
                            {
                                if (c_dt.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                                    value = String.Format(@"update cme_speaker set ss_no = '{0}'" +
                                        @" where link = {1}",
                                        aes.decryptHex(c_dt.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''"),
                                        c_dt.Rows[i]["link"].ToString().Trim());
                            }

                            if (value != "")
                            {
                                lo_com.CommandText = value;
                                lo_com.CommandTimeout = 360;
                                lo_com.ExecuteNonQuery();
                            }
                        }

                        // On success the progress lines are replaced by one summary message.
                        if (ifencrdecr == "1") lc_message = "All SSNs are now encrypted";
                        if (ifencrdecr == "0") lc_message = "All SSNs are now decrypted";
                    }
                }
            }
            catch (Exception e)
            {
                //We just swallow the error and keep the server from possible failure.
                lc_message = (lc_message + "Error occured..." +
                              e.Message + " <br> while trying to run<br>");
            }
            return lc_message;
        }

        // send email from a .NET server
        public bool sendEmail(string SMTPserver, string toAddress, string fromAddress, string subject, string body, string[] attArr, bool ifHTML)
        {
            // Sends one message to every valid address in toAddress, where commas and semicolons
            // both separate addresses, attaching each listed file that exists. Addresses
            // MailAddress rejects are collected and reported to the sender in a second message,
            // whose failure is ignored. Any other failure writes the message and stack trace to
            // the Windows event log under a fixed source and returns false.
            bool success = true;
            try
            {
                // setup the smtp
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(SMTPserver);
                // Default credentials are used unless the Mono runtime type is present.
                smtp.UseDefaultCredentials = Type.GetType("Mono.Runtime") == null;

                // parse multiple recipient addresses separated by semicolon
                toAddress = toAddress.Replace(",", ";");
                char[] semicolon = { ';' };
                string[] mmto = toAddress.Split(semicolon);
                string invalid_recipients = "";


                // setup from, to, subject and body
                System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage();
                try
                {
                    email.From = new System.Net.Mail.MailAddress(fromAddress);
                    email.Subject = subject;
                    email.Body = body;

                    // parse toAddress.    
                    foreach (string address in mmto)
                    {
                        if (address.Trim() != "")
                        {
                            try
                            {
                                System.Net.Mail.MailAddress recipient = new System.Net.Mail.MailAddress(address.Trim());
                                email.To.Add(recipient);
                            }
                            catch
                            {
                                // Each rejected address goes on its own line of the notice.
                                invalid_recipients = invalid_recipients + address.Trim() + " \n";
                            }
                        }
                    }
                    // With no valid recipient nothing is sent and the method still returns true,
                    // after sending the notice if any address was rejected.
                    if (email.To.Count > 0)
                    {
                        // setup the attachment
                        if (attArr != null)
                        {
                            foreach (string attach in attArr)
                            {
                                // Empty or missing attachment paths are skipped without error.
                                if (attach != "" && System.IO.File.Exists(attach))
                                {
                                    System.Net.Mail.Attachment att = new System.Net.Mail.Attachment(attach);
                                    email.Attachments.Add(att);
                                }
                            }
                        }

                        email.IsBodyHtml = ifHTML;
                        // Sending inside the try lets the finally dispose the message either way.
                        smtp.Send(email);
                    }
                }
                finally
                {
                    // Disposing the message also disposes its attachments and releases the files.
                    email.Dispose();
                }

                // The following code will contact the sender if an invalid recipient 
                // was found in the same email send.
                if (invalid_recipients.Length > 0)
                {
                    try
                    {
                        System.Net.Mail.MailMessage undeliverable = new System.Net.Mail.MailMessage();
                        try
                        {
                            undeliverable.Subject = "Error sending this email from Mellavex:" + subject;
                            undeliverable.From = new System.Net.Mail.MailAddress(fromAddress);
                            undeliverable.To.Add(new System.Net.Mail.MailAddress(fromAddress));
                            undeliverable.Body = "Undeliverable: " + subject + "\n"
                                + " Delivery has failed to these recipients or groups:\n"
                                + invalid_recipients;
                            // The notice goes from the sender's address back to itself.
                            smtp.Send(undeliverable);
                        }
                        finally
                        {
                            undeliverable.Dispose();
                        }
                    }
                    catch (System.Exception)
                    {

                    }
                }

            }
            catch (System.Exception ex)
            {
                success = false;
                // The event log source name is fixed, and the stack trace is written with the
                // message.
                System.Diagnostics.EventLog m_loEvtLog = new System.Diagnostics.EventLog();
                m_loEvtLog.Source = "Mellavex";
                m_loEvtLog.WriteEntry(ex.Message + "\n" + ex.StackTrace, System.Diagnostics.EventLogEntryType.Information);
                m_loEvtLog.Close();
                m_loEvtLog = null;
            }
            return success;
        }

        /// <summary>
        /// Same flow as the other sendEmail, with cc and bcc each added as one string, which
        /// MailAddressCollection.Add parses as a comma-separated list; an empty string adds
        /// nothing. Failures return false without an event log entry.
        /// </summary>
        public bool sendEmail(string SMTPserver, string toAddress, string fromAddress, string subject, string body, string[] attArr, bool ifHTML, string cc, string bcc)
        {
            bool success = true;
            try
            {
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(SMTPserver);
                smtp.UseDefaultCredentials = Type.GetType("Mono.Runtime") == null;
                // parse multiple emails separated by semicolon
                toAddress = toAddress.Replace(",", ";");
                char[] semicolon = { ';' };
                string[] mmto = toAddress.Split(semicolon);
                string invalid_recipients = "";

                System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage();
                try
                {
                    email.From = new System.Net.Mail.MailAddress(fromAddress);
                    email.Subject = subject;
                    email.Body = body;

                    // parse toAddress.    
                    foreach (string address in mmto)
                    {
                        if (address.Trim() != "")
                        {
                            try
                            {
                                System.Net.Mail.MailAddress recipient = new System.Net.Mail.MailAddress(address.Trim());
                                email.To.Add(recipient);
                            }
                            catch
                            {
                                invalid_recipients = invalid_recipients + address.Trim() + " \n";
                            }
                        }
                    }

                    if (email.To.Count > 0)
                    {
                        // setup the attachment
                        if (attArr != null)
                        {
                            foreach (string attach in attArr)
                            {
                                if (attach != "" && System.IO.File.Exists(attach))
                                {
                                    System.Net.Mail.Attachment att = new System.Net.Mail.Attachment(attach);
                                    email.Attachments.Add(att);
                                }
                            }
                        }

                        email.IsBodyHtml = ifHTML;
                        // Bcc and CC are added just before sending, so they are skipped when no To
                        // address was valid.
                        if (bcc != "") email.Bcc.Add(bcc);
                        if (cc != "") email.CC.Add(cc);
                        smtp.Send(email);
                    }
                }
                finally
                {
                    email.Dispose();
                }

                if (invalid_recipients.Length > 0)
                {
                    try
                    {
                        System.Net.Mail.MailMessage undeliverable = new System.Net.Mail.MailMessage();
                        try
                        {
                            undeliverable.Subject = "Error sending this email from Mellavex:" + subject;
                            undeliverable.From = new System.Net.Mail.MailAddress(fromAddress);
                            undeliverable.To.Add(new System.Net.Mail.MailAddress(fromAddress));
                            undeliverable.Body = "Undeliverable: " + subject + "\n"
                                           + " Delivery has failed to these recipients or groups:\n"
                                           + invalid_recipients;
                            smtp.Send(undeliverable);
                        }
                        finally
                        {
                            undeliverable.Dispose();
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }

            }
            catch (System.Exception)
            {
                success = false;
            }

            return success;
        }


    }
}
