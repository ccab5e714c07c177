/*
 * Keeps per-login key/value strings in two columns of the login's active_user row, sessionVars and
 * tempSessionVars, and finds that row through the login-ID cookie. GetSessionVar and SetSessionVar
 * work on sessionVars, while GetSession, SaveSession and DeleteSession work on tempSessionVars.
 * Each column is read once per instance into a cached field, parsed as entries "key<:>value"
 * joined by "{:}", and compared by key without regard to case. Every write rebuilds the whole
 * string and stores it back with an UPDATE, and a master cookie of "1" sends reads and writes to
 * the active_user table in a separate master database. Apart from this, CheckSessionVar can query
 * a SessionVar.ASP page over HTTP, and CheckMasterBrand reads license flags.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

using System.Data;
using System.Data.SqlClient;
using ADODB;
using System.Data.OleDb;
using Microsoft.Win32;
using System.Web;
namespace TelvaVan
{
    public class ASPSessionVar
    {
        /// <summary>
        /// Request context whose cookies identify the login and the ASP session; every database and
        /// HTTP helper here reads from it.
        /// </summary>
        private HttpContext oContext;
        /// <summary>
        /// Absolute URL of the SessionVar.ASP page, built by the constructor and read only by
        /// CheckSessionVar.
        /// </summary>
        private string ASPSessionVarASP;
        /// <summary>
        /// Cache of the sessionVars column. "" means not loaded, so a login whose stored value is
        /// empty is queried again on each call.
        /// </summary>
        private string data = "";
        /// <summary>
        /// Cache of the tempSessionVars column, with the same "" means not loaded rule as data.
        /// </summary>
        private string tempData = string.Empty;
        /// <summary>
        /// Login ID from the cookie with single quotes doubled for use inside a SQL string literal;
        /// getSessData and UpdateSession overwrite it on each call.
        /// </summary>
        private string loginID = "";

        #region "Constructor"
        /// <summary>
        /// Creates a new instance of the ASPSessionVar component. 
        /// </summary>
        public ASPSessionVar(HttpContext oInContext)
        {
            oContext = oInContext;

            ASPSessionVarASP = "SessionVar.asp";

            Uri url = oContext.Request.Url;
            HttpResponse response = oContext.Response;
            HttpRequest request = oContext.Request;

            string loginPage = "";
            // The scheme copies the incoming request's, so the internal request uses the same
            // protocol.
            if (request.IsSecureConnection)
                loginPage = "https://";
            else
                loginPage = "http://";

            ASPSessionVarASP = loginPage + request.ServerVariables["LOCAL_ADDR"] + request.ServerVariables["PATH_INFO"].Substring(0, request.ServerVariables["PATH_INFO"].LastIndexOf("/") + 1) + "SessionVar.ASP";
        }
        #endregion

        #region "Common functions"

        /// <summary>
        /// Scans every request cookie for a name starting with "ASPSESSION". The loop doesn't
        /// break, so if several match, the last in AllKeys order wins. With no match both outputs
        /// stay "" and it returns false.
        /// </summary>
        private bool GetSessionCookie(out string ASPCookieName, out string ASPCookieValue)
        {
            /// Sets the Cookie Name and Value to the saved ASP Session Cookie
            ASPCookieName = "";
            ASPCookieValue = "";

            int i;
            HttpCookie oCookie;
            string[] sKeys = oContext.Request.Cookies.AllKeys;
            bool returnval = false;

            for (i = 0; i < sKeys.Length; i++)
            {
                oCookie = oContext.Request.Cookies[sKeys[i]];
                if (oCookie.Name.StartsWith("ASPSESSION"))
                {
                    ASPCookieName = oCookie.Name;
                    ASPCookieValue = oCookie.Value;
                    returnval = true;
                }
            }
            return returnval;
        }
        #endregion

        #region "Public Functions"

        /// <summary>
        /// Returns "" when the key is absent, when there is no login cookie, or when no row exists.
        /// </summary>
        public String GetSessionVar(string ASPSessionVar)
        {
            return GetSessionVar2(ASPSessionVar);
        }

        public void SetSessionVar(string ASPSessionVar, string newSessionVal)
        {
            UpdateSessionVar(ASPSessionVar, newSessionVal);
        }

        /// <summary>
        /// Splits the cached string on "{:}" and each non-empty entry on "&lt;:&gt;", then returns
        /// the second part of the first entry whose key matches. Entries without "&lt;:&gt;" are
        /// skipped. Example: "a&lt;:&gt;1{:}b&lt;:&gt;2" with key "B" gives "2".
        /// </summary>
        private string GetSessionVar2(string key)
        {
            if (data == "")
            {
                // Loads the column lazily on first use; later calls reuse the cached string.
                data = getSessData("sessionVars");
            }
            string ss = data;
            string[] vars = Regex.Split(ss, "{:}");
            if (vars != null && vars.Length > 0)
            {
                string[] pair;
                for (int i = 0; i < vars.Length; i++)
                {
                    if (vars[i] != "")
                    {
                        pair = Regex.Split(vars[i], "<:>");
                        if (pair.Length > 1 && pair[0].ToUpper() == key.ToUpper())
                        {
                            return pair[1];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Load, merge and persist must run in this order: getData needs the current string, and
        /// UpdateSession writes the whole merged result.
        /// </summary>
        private void UpdateSessionVar(string key, string value)
        {
            if (data == "")
            {
                data = getSessData("sessionVars");
            }
            data = getData(key, value, ref data);
            UpdateSession("sessionVars", ref data);
        }
        /// <summary>
        /// Rebuilds the string entry by entry and gives every entry whose key matches the new
        /// value, so duplicate keys all change. Entries lacking "&lt;:&gt;" are dropped. If nothing
        /// matched, "key&lt;:&gt;value" is appended. The ref argument itself is left unchanged.
        /// Example: "a&lt;:&gt;1{:}b&lt;:&gt;2", key "B", value "9" gives
        /// "a&lt;:&gt;1{:}b&lt;:&gt;9".
        /// </summary>
        private string getData(string key, string value, ref string dataStr)
        {
            string ss = dataStr;
            string[] vars = Regex.Split(ss, "{:}");
            string[] pair;
            string returnString = "";
            bool replaced = false;

            if (vars != null && vars.Length > 0)
            {
                for (int i = 0; i < vars.Length; i++)
                {
                    if (vars[i] != "")
                    {
                        pair = Regex.Split(vars[i], "<:>");
                        if (pair.Length > 1 && pair[0].ToUpper() == key.ToUpper())
                        {
                            pair[1] = value;
                            replaced = true;
                        }
                        returnString = returnString + pair[0] + "<:>" + pair[1] + "{:}";
                    }
                }
            }
            if (!replaced)
            {
                returnString = returnString + key + "<:>" + value + "{:}";
            }

            // Either a replaced entry or the appended one always ends in "{:}", so LastIndexOf is
            // never -1. Cutting there removes the trailing separator: empty input with "x" and "5"
            // becomes "x<:>5".
            return returnString.Substring(0, returnString.LastIndexOf("{:}"));
        }

        /// <summary>
        /// Returns "" when the login cookie is missing or no row matches; otherwise it reads the
        /// named column for that login. The field name is placed into the SQL as text, and callers
        /// here pass only the fixed names sessionVars and tempSessionVars.
        /// </summary>
        private string getSessData(string field)
        {
            string returnStr = string.Empty;

            HttpCookie loginCookie = oContext.Request.Cookies["MellavexLoginID"];
            if (loginCookie == null)
                return returnStr;
            HttpCookie masterCookie = oContext.Request.Cookies["MellavexMaster"];
            loginID = loginCookie.Value.ToString().Trim().Replace("'", "''");
            string GARLADORMaster = masterCookie == null ? "" : masterCookie.Value.ToString().Trim();

            string sql = " SELECT " + field + " FROM active_user WITH (NOLOCK) WHERE loginId = '" + loginID + "'";
            // Only a trimmed value of exactly "1" selects the master database table.
            if (GARLADORMaster == "1")
            {
                sql = " SELECT " + field + " FROM MellavexMaster.dbo.active_user WITH (NOLOCK) WHERE loginId = '" + loginID + "' ";
            }

            SqlSelect ss = new SqlSelect();
            string sqlAuth = SQLAuthHelper.GetSQLauthString();
            ss.InitializeSqlAuth(sqlAuth, SQLAuthHelper.GetDatabaseString());
            DataTable dt = ss.SimpleSelect(sql);
            // Only the first row is read; a database null turns into "" through ToString.
            if (dt.Rows.Count > 0)
                returnStr = dt.Rows[0][field].ToString();

            return returnStr;
        }

        /// <summary>
        /// Without a login cookie nothing is written, yet the caller's cached field already holds
        /// the new string, so later reads in this instance see it.
        /// </summary>
        private void UpdateSession(string field, ref string dataStr)
        {
            HttpCookie loginCookie = oContext.Request.Cookies["MellavexLoginID"];
            if (loginCookie == null)
                return;
            HttpCookie masterCookie = oContext.Request.Cookies["MellavexMaster"];
            loginID = loginCookie.Value.ToString().Trim().Replace("'", "''");
            string GARLADORMaster = masterCookie == null ? "" : masterCookie.Value.ToString().Trim();

            // Single quotes in the stored string are doubled so it stays inside the quoted
            // literal.
            string sql = " UPDATE dbo.active_user WITH (ROWLOCK) SET " + field + " = '" + dataStr.Replace("'", "''") + "' WHERE loginid = '" + loginID + "' ";
            if (GARLADORMaster == "1")
            {
                sql = " UPDATE MellavexMaster.dbo.active_user WITH (ROWLOCK) SET " + field + " = '" + dataStr.Replace("'", "''") + "' WHERE loginid = '" + loginID + "' ";
            }
            SqlSelect ss = new SqlSelect();
            string sqlAuth = SQLAuthHelper.GetSQLauthString();
            ss.InitializeSqlAuth(sqlAuth, SQLAuthHelper.GetDatabaseString());
            // The UPDATE goes through SimpleSelect, and its returned table is ignored.
            ss.SimpleSelect(sql);
        }

        /// <summary>
        /// Returns "" when no ASP session cookie exists. Otherwise it sends a GET to SessionVar.ASP
        /// with the name, type and value in the query string and returns the body read as UTF-8.
        /// </summary>
        private string CheckSessionVar(string ASPSessionVar, string type, string newSessionVal)
        {

            string ASPCookieName;
            string ASPCookieValue;

            //Get the values of the ASP session cookie
            if (!GetSessionCookie(out ASPCookieName, out ASPCookieValue))
            {
                return "";
            }

            HttpWebRequest request;

            string url = ASPSessionVarASP + "?SessionVar=" + ASPSessionVar + "&type=" + type + "&value=" + newSessionVal;
            request = (HttpWebRequest)WebRequest.Create(url);
            //Add the Cookie to the HTTP header
            request.Headers.Add("Cookie: " + ASPCookieName + "=" + ASPCookieValue);

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream resStream = response.GetResponseStream();

            Encoding ec = System.Text.Encoding.GetEncoding("utf-8");
            StreamReader reader = new StreamReader(resStream, ec);
            string strResponse = reader.ReadToEnd();

            response.Close();
            reader.Close();
            return strResponse;
        }

        public string GetSession(string ASPTempSessionVar)
        {
            return GetSession(ASPTempSessionVar, false);
        }

        /// <summary>
        /// Reads the value before any delete, so a caller asking for removal still receives the old
        /// value.
        /// </summary>
        public string GetSession(string ASPTempSessionVar, bool DeleteSessionAfter)
        {
            string RtnSession = string.Empty;
            RtnSession = this.GetTempSessionVar2(ASPTempSessionVar);
            //Get the temp session var.
            if (DeleteSessionAfter)
            {
                //Remove the var
                this.DeleteSession(ASPTempSessionVar);
            }

            return RtnSession;
        }

        public void SaveSession(string ASPSessionVar, string newSessionVal)
        {
            UpdateTempSessionVar(ASPSessionVar, newSessionVal);
        }

        /// <summary>
        /// Keeps only entries whose key differs from the given key (ignoring case), so every
        /// duplicate is removed, and always writes back, even when nothing matched. The trailing
        /// "{:}" is kept: "a&lt;:&gt;1{:}b&lt;:&gt;2" with key "A" becomes "b&lt;:&gt;2{:}".
        /// Readers skip the empty piece this leaves.
        /// </summary>
        public void DeleteSession(string key)
        {
            if (tempData == "")
            {
                tempData = getSessData("tempSessionVars");
            }
            string ss = tempData;
            string[] vars = Regex.Split(ss, "{:}");
            string[] pair;
            string returnString = "";

            if (vars != null && vars.Length > 0)
            {
                for (int i = 0; i < vars.Length; i++)
                {
                    if (vars[i] != "")
                    {
                        pair = Regex.Split(vars[i], "<:>");
                        if (pair.Length > 1 && pair[0].ToUpper() != key.ToUpper())
                        {
                            returnString = returnString + pair[0] + "<:>" + pair[1] + "{:}";
                        }
                    }
                }
            }
            tempData = returnString;
            UpdateSession("tempSessionVars", ref tempData);
        }

        /// <summary>
        /// Same lookup as GetSessionVar2, but against the tempSessionVars cache.
        /// </summary>
        private string GetTempSessionVar2(string key)
        {
            if (tempData == "")
            {
                tempData = getSessData("tempSessionVars");
            }
            string ss = tempData;
            string[] vars = Regex.Split(ss, "{:}");
            if (vars != null && vars.Length > 0)
            {
                string[] pair;
                for (int i = 0; i < vars.Length; i++)
                {
                    if (vars[i] != "")
                    {
                        pair = Regex.Split(vars[i], "<:>");
                        if (pair.Length > 1 && pair[0].ToUpper() == key.ToUpper())
                        {
                            return pair[1];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Same load, merge and persist order as UpdateSessionVar, applied to tempSessionVars.
        /// </summary>
        private void UpdateTempSessionVar(string key, string value)
        {
            if (tempData == "")
            {
                tempData = getSessData("tempSessionVars");
            }
            tempData = getData(key, value, ref tempData);
            UpdateSession("tempSessionVars", ref tempData);
        }

        /// <summary>
        /// One SQL batch returns '1' only when: the callChgHospL license marker exists and the
        /// character at a fixed offset after it is 1, the master database is listed in
        /// sys.databases, and both other markers are absent or have 0 at their offsets. It doesn't
        /// depend on the request's cookies.
        /// </summary>
        public bool CheckMasterBrand()
        {
            SqlSelect ss = new SqlSelect();
            string sqlAuth = SQLAuthHelper.GetSQLauthString();
            ss.InitializeSqlAuth(sqlAuth, SQLAuthHelper.GetDatabaseString());
            string sql = "IF (SELECT CAST(charindex('callChgHospL', license) as int) as test FROM Mellavex_Version) > 0 "
               + " AND (SELECT substring(license,  charindex('callChgHospL', license) + 13, 1) FROM Mellavex_Version) = 1 "
               + " AND EXISTS (SELECT database_id FROM sys.databases WHERE name = 'MellavexMaster') "
               + " AND 0 = (SELECT CASE WHEN charindex('EyeComL', license) < 1 THEN 0 ELSE substring(license, charindex('EyeComL', license) + 8, 1) END FROM Mellavex_Version ) "
               + " AND 0 = (SELECT CASE WHEN charindex('aspmodL', license) < 1 THEN 0 ELSE substring(license, charindex('aspmodL', license) + 8, 1) END FROM Mellavex_Version ) "
               + " BEGIN SELECT '1' as isMaster END ELSE BEGIN SELECT '0' as isMaster END";
            DataTable dt = ss.SimpleSelect(sql);
            // No row or a non-numeric value gives false, because parseInt turns it into 0.
            if (dt.Rows.Count > 0 && parseInt(dt.Rows[0]["isMaster"].ToString()) == 1)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns 0 for unparsable input, so "abc" and "0" can't be told apart.
        /// </summary>
        protected int parseInt(string num)
        {
            int rtnInt = 0;
            if (Int32.TryParse(num, out rtnInt))
            {
                return rtnInt;
            }
            else
            {
                return 0;
            }
        }
        #endregion
    }
}
