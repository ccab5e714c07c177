/*
 * Finds #-delimited variables in an RTF template, gets their details from an EchoappsManager, and
 * links each variable's type code, code-conversion link or custom SQL to locally stored values in
 * providerEnrollmentMappings and providerEnrollmentCodeConvMappings. getAllMaps reads or creates
 * those mapping rows and returns them, each with the variable texts that use it. updateMapping
 * writes edited values back by link, and updateProviderEnrollmentVars rewrites the variables'
 * modifier text in the RTF from the stored mappings. mapVariables(int) reports whether every
 * mappable variable of a template already has a non-blank mapping. All database work goes through
 * one SqlSelect built from the constructor's connection string, and calls to the manager pass a
 * client id taken from the license row and encrypted to hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Text.RegularExpressions;
using System.Data.SqlClient;

namespace RennoZa
{
    /// <summary>
    /// Holds one database accessor for its whole life, so every query issued by an instance uses
    /// the connection string given to the constructor.
    /// </summary>
    public class ProviderEnrollmentHelper
    {
        /// <summary>
        /// Copied into databaseAccess only in the constructor; assigning a new string here later
        /// does not change the connection that queries use.
        /// </summary>
        public string connectionString;
        /// <summary>
        /// Shared by every lookup, insert and update below, including the license query in
        /// getEncryptedClientId.
        /// </summary>
        TelvaVan.SqlSelect databaseAccess;

        /// <summary>
        /// Backing field for echoappsManager; it stays null until set from outside or until
        /// getTemplateDetails or mapVariables creates one.
        /// </summary>
        IEchoappsManager echoappsManagerHandle;
        /// <summary>
        /// Only getTemplateDetails reads this property; getAllRepVars, getRepVars, getAllApps and
        /// getCodeConvValues each build their own EchoappsManager instead.
        /// </summary>
        public IEchoappsManager echoappsManager
        {
            get { return echoappsManagerHandle; }
            set { echoappsManagerHandle = value; }
        }

        /// <summary>
        /// The connection string is handed straight to the accessor; no connection is opened here,
        /// so a bad string only fails at the first query.
        /// </summary>
        public ProviderEnrollmentHelper(string sConnection)
        {
            connectionString = sConnection;
            databaseAccess = new TelvaVan.SqlSelect();
            databaseAccess.sConnection = connectionString;

        }

        /// <summary>
        /// A null value is bound as an empty string, so a lookup with a null key compares the
        /// column to '' rather than to NULL and matches no NULL rows.
        /// </summary>
        private static SqlParameter sqlParam(string name, string value)
        {
            return new SqlParameter(name, (object)value ?? string.Empty);
        }

        /// <summary>
        /// Brackets the name and doubles any closing bracket inside it, e.g. "a]b" becomes
        /// "[a]]b]"; null becomes "[]".
        /// </summary>
        private static string quoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Asks the server to resolve the name, so "dbo.items" comes back as "[dbo].[items]". When
        /// OBJECT_ID finds nothing the whole expression is NULL and the name is bracketed as a
        /// single identifier instead.
        /// </summary>
        private string quoteTableName(string name)
        {
            string sqlString = "SELECT QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@name))) + '.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@name))) AS name";
            DataTable dtResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@name", name) });
            if (dtResults != null && dtResults.Rows.Count > 0 && dtResults.Rows[0]["name"] != DBNull.Value)
            {
                return dtResults.Rows[0]["name"].ToString();
            }
            return quoteIdentifier(name);
        }

        /// <summary>
        /// Returns the text after the first modifier marker in a variable: ":C" then digits, ":A"
        /// then letters, digits, quote, =, &lt;, &gt;, _, . or whitespace, or ":'" then letters and
        /// digits. For example "amt:C12" with "C" gives "12", and "x:Afoo:Y1" with "A" gives "foo"
        /// because ':' ends the match. Any other modifier, or no match, gives "".
        /// </summary>
        internal static string getModifierValues(string fullVariable, string modifier)
        {
            string regexPattern = "";
            switch (modifier)
            {
                case "C":
                    regexPattern = @":C(?<ccd>[0-9]*)";
                    break;
                case "A":
                    regexPattern = @":A(?<ccd>[a-z0-9'=<>_.\s]*)";
                    break;
                case "T":
                    regexPattern = @":'(?<ccd>[a-z0-9]*)";
                    break;
            }

            if (regexPattern != "")
            {
                Regex repModifierRegex = new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var repModifier = repModifierRegex.Match(fullVariable);
                if (repModifier.Success)
                {
                    return repModifier.Groups["ccd"].ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// Rewrites the modifier text of a variable with a mapped value: "C" uses
        /// mappedCodeConvVal, while "A" and "T" use mappedVal. Regex.Replace changes every match,
        /// e.g. "amt:C12" with mappedCodeConvVal "40" becomes "amt:C40". Other modifiers return the
        /// text unchanged.
        /// </summary>
        internal static string updateModifierValues(string fullVariable, map oMap, string modifier)
        {
            string regexPattern = "";
            Regex repModifierRegex;
            switch (modifier)
            {
                case "C":
                    regexPattern = @":C(?<ccd>[0-9]*)";
                    repModifierRegex = new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    fullVariable = repModifierRegex.Replace(fullVariable, ":C" + oMap.mappedCodeConvVal);
                    break;
                case "A":
                    regexPattern = @":A(?<ccd>[a-z0-9'=<>_.\s]*)";
                    repModifierRegex = new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    fullVariable = repModifierRegex.Replace(fullVariable, ":A" + oMap.mappedVal);
                    break;
                case "T":
                    // The ":Y" check on mappedVal ignores case through ToUpper, but the IndexOf
                    // calls on fullVariable in the else branch are case-sensitive.
                    if (oMap.mappedVal.ToUpper().IndexOf(":Y") == -1)
                    {
                        // Alphanumerics stop at ':', so in "abc:'X1:Y2" only ":'X1" is replaced
                        // and ":Y2" stays in place.
                        regexPattern = @":'(?<ccd>[a-z0-9]*)";
                        repModifierRegex = new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        fullVariable = repModifierRegex.Replace(fullVariable, ":'" + oMap.mappedVal);
                    }
                    else
                    {
                        // Needs both ":'" and ":Y" in fullVariable and a ':' in echoappsVal,
                        // otherwise Substring throws. Trace: fullVariable "abc:'X1:Y2",
                        // echoappsVal "X1:Y2" gives "'X1" plus ":Y2", so sToReplace is "'X1:Y2".
                        string sToReplace = fullVariable.Substring(fullVariable.IndexOf(":'") + 1, fullVariable.IndexOf(":Y") - fullVariable.IndexOf(":'") - 1) + oMap.echoappsVal.Substring(oMap.echoappsVal.IndexOf(":"));
                        // Continuing the trace, mappedVal "Z9:Y5" gives "'Z9':Y5", so the result
                        // is "abc:'Z9':Y5".
                        string sReplacement = "'" + oMap.mappedVal.Replace(":Y", "':Y");
                        fullVariable = fullVariable.Replace(sToReplace, sReplacement);
                    }
                    break;
            }

            return fullVariable;
        }

        /// <summary>
        /// Each variable can take up to three rewrites in this order: type code (T), code
        /// conversion (C), custom SQL (A). After each rewrite the new text is stored back on the
        /// variable so that the next step's Replace finds the current text in the RTF.
        /// String.Replace changes every occurrence of the variable text, not only the one between
        /// the '#' marks.
        /// </summary>
        internal string updateProviderEnrollmentVars(string originalRTF)
        {
            if (originalRTF == null)
            {
                throw new System.ArgumentException("Null Input");
            }
            // getAllRepVars keeps duplicate variables, so allMaps serves as a cache and each
            // distinct key is looked up in the database once.
            List<MellavexAppsServiceReference.reporterVar> allVars = getAllRepVars(originalRTF);
            List<map> allMaps = new List<map>();
            foreach (MellavexAppsServiceReference.reporterVar oVariable in allVars)
            {
                if (!String.IsNullOrEmpty(oVariable.currentTypeCode))
                {
                    map tempMapTypeValues = new map { dbfName = oVariable.helpTable, colName = oVariable.helpCode, echoappsVal = oVariable.currentTypeCode, echoappsValTxt = oVariable.currentTypeText, txtColName = oVariable.helpText, schType = oVariable.schType };
                    // Equality here is decided by mapComparer, while the Find in the else branch
                    // matches on help table, help code and type code.
                    if (!allMaps.Contains(tempMapTypeValues, new mapComparer()))
                    {
                        // getDBMapping returns null when there is no non-blank stored mapping. The
                        // unmapped map is still cached, so later duplicates skip the database and
                        // leave their text unchanged.
                        tempMapTypeValues = getDBMapping(tempMapTypeValues) ?? tempMapTypeValues;
                        allMaps.Add(tempMapTypeValues);
                    }
                    else
                    {
                        tempMapTypeValues = allMaps.Find(x => x.dbfName == oVariable.helpTable && x.colName == oVariable.helpCode && x.echoappsVal == oVariable.currentTypeCode);
                    }
                    // An empty mappedVal leaves the variable as it is, and the Replace below then
                    // changes nothing.
                    string updatedVariable = string.IsNullOrEmpty(tempMapTypeValues.mappedVal) ? oVariable.variable : updateModifierValues(oVariable.variable, tempMapTypeValues, "T");
                    originalRTF = originalRTF.Replace(oVariable.variable, updatedVariable);
                    oVariable.variable = updatedVariable;
                }

                if (!String.IsNullOrEmpty(oVariable.codeConvLink))
                {
                    // Code-conversion maps are keyed by the link alone, so every variable that
                    // shares a link shares one mapping.
                    map tempMapcodeConvValues = new map { codeConvVal = oVariable.codeConvLink, codeConvValTxt = oVariable.codeConvName };
                    if (!allMaps.Contains(tempMapcodeConvValues, new mapComparer()))
                    {
                        tempMapcodeConvValues = getDBMapping(tempMapcodeConvValues) ?? tempMapcodeConvValues;
                        allMaps.Add(tempMapcodeConvValues);
                    }
                    else
                    {
                        tempMapcodeConvValues = allMaps.Find(x => x.codeConvVal == oVariable.codeConvLink);
                    }
                    // Uses mappedCodeConvVal, which getDBMapping fills only from the
                    // code-conversion table.
                    string updatedVariable = string.IsNullOrEmpty(tempMapcodeConvValues.mappedCodeConvVal) ? oVariable.variable : updateModifierValues(oVariable.variable, tempMapcodeConvValues, "C");
                    originalRTF = originalRTF.Replace(oVariable.variable, updatedVariable);
                    oVariable.variable = updatedVariable;
                }

                if (!String.IsNullOrEmpty(oVariable.customSql))
                {
                    // Custom-SQL maps are keyed by help table and the SQL text itself, with no
                    // column name.
                    map tempMapcustomSqlValue = new map { dbfName = oVariable.helpTable, echoappsVal = oVariable.customSql };
                    if (!allMaps.Contains(tempMapcustomSqlValue, new mapComparer()))
                    {
                        tempMapcustomSqlValue = getDBMapping(tempMapcustomSqlValue) ?? tempMapcustomSqlValue;
                        allMaps.Add(tempMapcustomSqlValue);
                    }
                    else
                    {
                        tempMapcustomSqlValue = allMaps.Find(x =>  x.dbfName == oVariable.helpTable &&  x.echoappsVal == oVariable.customSql);
                    }
                    // The "A" rewrite replaces the text after ":A" up to the first character
                    // outside its allowed set.
                    string updatedVariable = string.IsNullOrEmpty(tempMapcustomSqlValue.mappedVal) ? oVariable.variable : updateModifierValues(oVariable.variable, tempMapcustomSqlValue, "A");
                    originalRTF = originalRTF.Replace(oVariable.variable, updatedVariable);
                    oVariable.variable = updatedVariable;
                }
            }
            return originalRTF;
            
        }

        /// <summary>
        /// Takes the text between consecutive pairs of '#', e.g. "a #x# b #y:C1# c" gives "x" and
        /// "y:C1". Pairs do not overlap, so "#a#b#c#" gives "a" and "c", and an unmatched final '#'
        /// is ignored. Duplicates are kept, unlike in getRepVars.
        /// </summary>
        internal List<MellavexAppsServiceReference.reporterVar> getAllRepVars(string cLetter)
        {
            if (cLetter == null)
            {
                throw new System.ArgumentException("Null Input");
            }
            int startPos = cLetter.IndexOf("#");
            int endPos = 0;
            List<MellavexAppsServiceReference.reporterVar> oList = new List<MellavexAppsServiceReference.reporterVar>();
            while (startPos > -1 && endPos > -1)
            {
                endPos = cLetter.IndexOf("#", startPos + 1);
                string var = "";
                if (endPos > -1)
                {
                    var = cLetter.Substring(startPos + 1, endPos - (startPos + 1));
                    startPos = cLetter.IndexOf("#", endPos + 1);
                    MellavexAppsServiceReference.reporterVar oVariable = new MellavexAppsServiceReference.reporterVar { variable = var };
                    oList.Add(oVariable);
                }
            }
            
            {
                EchoappsManager em = new EchoappsManager();

                // The returned list replaces the local one. Fields read later, such as helpTable,
                // currentTypeCode, codeConvLink and customSql, come from this call.
                oList = em.getAllVariablesDetails(oList, this.getEncryptedClientId());

                //Remove the General Variables
                oList.RemoveAll(item => string.IsNullOrEmpty(item.codeConvName) && string.IsNullOrEmpty(item.customSql) && string.IsNullOrEmpty(item.occurrences) &&  string.IsNullOrEmpty(item.currentTypeText));
                return oList;
            }


        }

        /// <summary>
        /// Same '#' scan as getAllRepVars, but each variable text is added once, as judged by
        /// VarComparer, before details are fetched. mapVariables(int) uses it to check each
        /// distinct variable a single time.
        /// </summary>
        internal List<MellavexAppsServiceReference.reporterVar> getRepVars(string cLetter)
        {
            if (cLetter == null)
            {
                throw new System.ArgumentException("Null Input");
            }
            int startPos = cLetter.IndexOf("#");
            int endPos = 0;
            List<MellavexAppsServiceReference.reporterVar> oList = new List<MellavexAppsServiceReference.reporterVar>();
            while (startPos > -1 && endPos > -1)
            {
                endPos = cLetter.IndexOf("#", startPos + 1);
                string var = "";
                if (endPos > -1)
                {
                    var = cLetter.Substring(startPos + 1, endPos - (startPos + 1));
                    startPos = cLetter.IndexOf("#", endPos + 1);
                    MellavexAppsServiceReference.reporterVar oVariable = new MellavexAppsServiceReference.reporterVar { variable = var };
                    if (!oList.Contains(oVariable, new VarComparer()))
                        oList.Add(oVariable);
                }
            }

            {
                EchoappsManager em = new EchoappsManager();

                oList = em.getAllVariablesDetails(oList, this.getEncryptedClientId());

                //Remove the General Variables
                oList.RemoveAll(item => string.IsNullOrEmpty(item.codeConvName) && string.IsNullOrEmpty(item.customSql) && string.IsNullOrEmpty(item.occurrences)  &&  string.IsNullOrEmpty(item.currentTypeText));
                return oList;
            }
        }

        /// <summary>
        /// Returns false at the first variable whose needed mapping row is missing or has a blank
        /// mappedVal, and break leaves the remaining variables unchecked. A variable with none of
        /// the three kinds of key is not checked, and only the first returned row is tested in each
        /// query.
        /// </summary>
        internal bool mapVariables(List<MellavexAppsServiceReference.reporterVar> varList)
        {
            bool status = true;
            foreach (MellavexAppsServiceReference.reporterVar oVariable in varList)
            {
                // Type-code variables need a row that matches help table, help code and type code.
                if(!string.IsNullOrEmpty(oVariable.helpTable) && !string.IsNullOrEmpty(oVariable.helpCode) && !string.IsNullOrEmpty(oVariable.currentTypeCode))
                {
                    
                    string sqlString = "SELECT echoappsVal, mappedVal FROM [dbo].[providerEnrollmentMappings] with (nolock) WHERE dbfName = @dbfName AND colName = @colName AND echoappsVal = @echoappsVal";
                    DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@dbfName", oVariable.helpTable), sqlParam("@colName", oVariable.helpCode), sqlParam("@echoappsVal", oVariable.currentTypeCode) });
                    if (mapValResults.Rows.Count == 0 || mapValResults.Rows[0]["mappedVal"].ToString().Trim() == "")
                    {
                        status = false;
                        break;
                    }
                }
                // This branch needs only a help table and no help code. It looks the row up by
                // customSql, which is sent as '' when null.
                if (!string.IsNullOrEmpty(oVariable.helpTable) && string.IsNullOrEmpty(oVariable.helpCode))
                {
                    string sqlString = "SELECT echoappsVal, mappedVal FROM [dbo].[providerEnrollmentMappings] with (nolock) WHERE dbfName = @dbfName AND echoappsVal = @echoappsVal";
                    DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@dbfName", oVariable.helpTable), sqlParam("@echoappsVal", oVariable.customSql) });
                    if (mapValResults.Rows.Count == 0 || mapValResults.Rows[0]["mappedVal"].ToString().Trim() == "")
                    {
                        status = false;
                        break;
                    }
                }
                // A variable can pass both table checks above and still fail here if its
                // code-conversion link has no non-blank mapping.
                if (!string.IsNullOrEmpty(oVariable.codeConvLink))
                {
                    string sqlString = "SELECT echoappsVal, mappedVal FROM [dbo].[providerEnrollmentCodeConvMappings] with (nolock) WHERE echoappsVal = @echoappsVal ";
                    DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@echoappsVal", oVariable.codeConvLink) });
                    if (mapValResults.Rows.Count == 0 || mapValResults.Rows[0]["mappedVal"].ToString().Trim() == "")
                    {
                        status = false;
                        break;
                    }
                }
            }

            // Creating the manager here does not affect the result; it only means later
            // getTemplateDetails calls reuse this instance.
            if (echoappsManager == null)
            {
                echoappsManager = new EchoappsManager();
            }
            
            return status;
        }

        /// <summary>
        /// The search string and encrypted client id are passed through, and the manager's table is
        /// returned as it is.
        /// </summary>
        public DataTable getAllApps(string searchStr)
        {
            EchoappsManager em = new EchoappsManager();
            DataTable apps = em.getAllapps(searchStr, this.getEncryptedClientId());
            return apps;
        }

        /// <summary>
        /// Builds one map per distinct key, each listing in varsAssociatedWithMaps the variable
        /// texts that use it. A key with no stored row gets a new row with no mapping, and its
        /// scope_identity becomes mapLink, so that updateMapping can later write a value by link.
        /// </summary>
        public List<map> getAllMaps(System.Text.StringBuilder rtf )
        {
            List<MellavexAppsServiceReference.reporterVar> varList = getAllRepVars(rtf.ToString());
            List<map> mList = new List<map>();

            foreach (MellavexAppsServiceReference.reporterVar oVariable in varList)
            {
                if (!String.IsNullOrEmpty(oVariable.currentTypeCode))
                {
                    map tempMapTypeValues = new map { dbfName = oVariable.helpTable, colName = oVariable.helpCode, echoappsVal = oVariable.currentTypeCode, echoappsValTxt = oVariable.currentTypeText, txtColName = oVariable.helpText, schType = oVariable.schType };
                    // The variable text is recorded before the duplicate check; if the key already
                    // exists this temporary map is dropped and the text is appended to the stored
                    // map instead.
                    tempMapTypeValues.varsAssociatedWithMaps.Add(oVariable.variable);

                    if (!mList.Contains(tempMapTypeValues, new mapComparer()))
                    {
                        string sqlString = "SELECT link, mappedVal FROM providerEnrollmentMappings with (nolock) WHERE  dbfName = @dbfName AND colname = @colName AND echoappsVal = @echoappsVal";
                        DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@dbfName", tempMapTypeValues.dbfName), sqlParam("@colName", tempMapTypeValues.colName), sqlParam("@echoappsVal", tempMapTypeValues.echoappsVal) });
                        if (mapValResults.Rows.Count > 0)
                        {                            
                            tempMapTypeValues.mappedVal = mapValResults.Rows[0]["mappedVal"].ToString().Trim();
                            // Expects the link column to hold an integer; int.Parse throws on
                            // anything else.
                            tempMapTypeValues.mapLink = int.Parse(mapValResults.Rows[0]["link"].ToString().Trim());
                        }
                        else
                        {
                            sqlString = "INSERT INTO [dbo].[providerEnrollmentMappings] (dbfName, colName, echoappsVal)" +
                                   "VALUES (@dbfName, @colName, @echoappsVal);select scope_identity(); ";

                            DataTable dtResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@dbfName", oVariable.helpTable), sqlParam("@colName", oVariable.helpCode), sqlParam("@echoappsVal", oVariable.currentTypeCode) });
                            // The INSERT batch returns the new identity as the single value of its
                            // single row; any other row count leaves mapLink unset.
                            if (dtResults.Rows.Count == 1)
                            {                      
                                string key = dtResults.Rows[0][0].ToString();

                                tempMapTypeValues.mapLink = int.Parse(key);
                            }
                        }
                        mList.Add(tempMapTypeValues);
                    }
                    else
                    {
                        // Appends to the existing map so one mapping edit can be tied to every
                        // variable that shares the key.
                        mList.Find(x => x.dbfName == oVariable.helpTable && x.colName == oVariable.helpCode && x.echoappsVal == oVariable.currentTypeCode).varsAssociatedWithMaps.Add(oVariable.variable);
                    }
                }

                if (!String.IsNullOrEmpty(oVariable.codeConvLink))
                {
                    map tempMapcodeConvValues = new map { codeConvVal = oVariable.codeConvLink, codeConvValTxt = oVariable.codeConvName };
                    tempMapcodeConvValues.varsAssociatedWithMaps.Add(oVariable.variable);

                    if (!mList.Contains(tempMapcodeConvValues, new mapComparer()))
                    {
                        // Code-conversion rows are found by the link value alone, matching the key
                        // used by mapComparer callers above.
                        string sqlString = "SELECT link, mappedVal FROM providerEnrollmentCodeConvMappings with (nolock) WHERE  echoappsVal = @echoappsVal";
                        DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@echoappsVal", tempMapcodeConvValues.codeConvVal) });
                        if (mapValResults.Rows.Count > 0)
                        {                            
                            tempMapcodeConvValues.mappedCodeConvVal = mapValResults.Rows[0]["mappedVal"].ToString().Trim();   
                            tempMapcodeConvValues.mapLink = int.Parse(mapValResults.Rows[0]["link"].ToString().Trim());
                        }
                        else
                        {
                            sqlString = "INSERT INTO [dbo].[providerEnrollmentCodeConvMappings] (echoappsVal)" +
                                   "VALUES (@echoappsVal);select scope_identity(); ";

                            DataTable dtResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@echoappsVal", oVariable.codeConvLink) });
                            if (dtResults.Rows.Count == 1)
                            {
                                string key = dtResults.Rows[0][0].ToString();
                                tempMapcodeConvValues.mapLink = int.Parse(key);
                            }
                        }
                        mList.Add(tempMapcodeConvValues);
                    }
                    else
                    {
                        mList.Find(x => x.codeConvVal == oVariable.codeConvLink).varsAssociatedWithMaps.Add(oVariable.variable);
                    }
                }
                if (!String.IsNullOrEmpty(oVariable.customSql))
                {
                    // The SQL text also serves as the display text, since there is no separate
                    // description for custom SQL.
                    map tempMapcustomSqlValue = new map { dbfName = oVariable.helpTable, echoappsVal = oVariable.customSql, echoappsValTxt = oVariable.customSql };
                    tempMapcustomSqlValue.varsAssociatedWithMaps.Add(oVariable.variable);

                    if (!mList.Contains(tempMapcustomSqlValue, new mapComparer()))
                    {
                        // The lookup omits colName, matching the rows inserted below that have no
                        // column name.
                        string sqlString = "SELECT link, mappedVal FROM providerEnrollmentMappings with (nolock) WHERE  dbfName = @dbfName AND echoappsVal = @echoappsVal";
                        DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@dbfName", tempMapcustomSqlValue.dbfName), sqlParam("@echoappsVal", tempMapcustomSqlValue.echoappsVal) });
                        if (mapValResults.Rows.Count > 0)
                        {                            
                            tempMapcustomSqlValue.mappedVal = mapValResults.Rows[0]["mappedVal"].ToString().Trim();
                            tempMapcustomSqlValue.mapLink = int.Parse(mapValResults.Rows[0]["link"].ToString().Trim());
                        }
                        else
                        {
                            sqlString = "INSERT INTO [dbo].[providerEnrollmentMappings] (dbfName, echoappsVal)" +
                                   "VALUES (@dbfName, @echoappsVal);select scope_identity(); ";

                            DataTable dtResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@dbfName", oVariable.helpTable), sqlParam("@echoappsVal", oVariable.customSql) });
                            if (dtResults.Rows.Count == 1)
                            {
                                string key = dtResults.Rows[0][0].ToString();
                                tempMapcustomSqlValue.mapLink = int.Parse(key);
                            }
                        }
                        mList.Add(tempMapcustomSqlValue);
                    }
                    else
                    {
                        mList.Find(x => x.dbfName == oVariable.helpTable && x.echoappsVal == oVariable.customSql).varsAssociatedWithMaps.Add(oVariable.variable);
                    }
                }
            }
            return mList;
        }
        /// <summary>
        /// Lists every code/text pair from the map's help table, sorted by the text column, and
        /// returns an empty table when the map has no type code. Table and column names cannot be
        /// parameters, so they are bracketed by quoteIdentifier and quoteTableName.
        /// </summary>
        public DataTable getTypeValues(map oMap)
        {
            DataTable typeValues = new DataTable();
            if(string.IsNullOrEmpty(oMap.echoappsVal))
            {
                return typeValues;
            }
            string sqlString = "SELECT " + quoteIdentifier(oMap.colName) + " as code," + quoteIdentifier(oMap.txtColName) + " as text FROM " + quoteTableName(oMap.dbfName) + " with (nolock) ORDER BY " + quoteIdentifier(oMap.txtColName);
            typeValues = databaseAccess.ExecuteSql(sqlString, null);
            return typeValues;
        }

        /// <summary>
        /// Same listing as getTypeValues, but only rows whose sch_type equals the map's schType.
        /// </summary>
        public DataTable getChecklistValues(map oMap)
        {
            DataTable typeValues = new DataTable();
            if (string.IsNullOrEmpty(oMap.echoappsVal))
            {
                return typeValues;
            }
            string sqlString = "SELECT " + quoteIdentifier(oMap.colName) + " as code," + quoteIdentifier(oMap.txtColName) + " as text FROM " + quoteTableName(oMap.dbfName) + " with (nolock)  WHERE sch_type = @schType ORDER BY " + quoteIdentifier(oMap.txtColName);
            typeValues = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@schType", oMap.schType) });
            return typeValues;
        }

        /// <summary>
        /// Reads the ":Y" item numbers from mappedVal when it is set, and otherwise from
        /// echoappsVal. For example ":Y3,2" gives item_order 3 and item_col_order 2, and returns "
        /// :- " plus the label. It returns "" when there is no marker or when the query does not
        /// return exactly one row.
        /// </summary>
        public string getChecklistLineDescr(map oMap, string chklistCode)
        {

            string checklistText = "";
            string itemColOrder = "";
            string regexPattern = @":Y(?<ccd>[0-9,]*)";
            Regex variableModifierRegex = new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var variableModifier = variableModifierRegex.Match(oMap.echoappsVal);
            // A non-empty mappedVal without ":Y" replaces the echoappsVal match with a failed one,
            // so the result is "".
            if(!string.IsNullOrEmpty(oMap.mappedVal))
            {
                variableModifier = variableModifierRegex.Match(oMap.mappedVal);
            }
            
            if (variableModifier.Success)
            {
                string itemOrder = variableModifier.Groups["ccd"].ToString();
                // A trailing comma stops the split: ":Y3," keeps itemOrder "3,", and the Replace
                // below reduces it to "3" with no column filter.
                if (itemOrder.IndexOf(",") > -1 && !itemOrder.EndsWith(","))
                {
                     itemColOrder = itemOrder.Substring(itemOrder.IndexOf(",") + 1); //remove the everything left of comma
                     itemOrder = itemOrder.Substring(0, itemOrder.IndexOf(",")); //remove everything after comma
                }
                itemOrder = itemOrder.Replace(",", "");
                itemColOrder = itemColOrder.Replace(",", "");
                string sqlString = "SELECT LTRIM(RTRIM(label)) AS label FROM chklist_items with (nolock)  JOIN chklist with (nolock) on chklist.link = chklist_items.l_chklist  WHERE chklist.cd = '" + chklistCode.Replace("'", "''") + "' AND item_order = " + itemOrder + ((itemColOrder != "")? " AND item_col_order = " + itemColOrder : "");

                DataTable dtResults = databaseAccess.ExecuteSql(sqlString, null);
                if (dtResults.Rows.Count == 1)
                {
                    checklistText = " :- " + dtResults.Rows[0]["label"].ToString().Trim();
                }

            }
            return checklistText;
        }

        /// <summary>
        /// Searches the local maps table for names containing the trimmed codeConvValTxt. If none
        /// match, it copies the map from the manager: a maps row with the name, then one map_fiel
        /// row for each frm/too pair under the new link. codeConvVal must parse as an int,
        /// otherwise int.Parse throws.
        /// </summary>
        public DataTable getCodeConvValues(map oMap)
        {
            DataTable typeValues = new DataTable();
            if(string.IsNullOrEmpty(oMap.codeConvVal))
            {
                return typeValues;
            }
            string fullName = oMap.codeConvValTxt.Trim();
            string sqlString = "SELECT LTRIM(RTRIM(full_name)) AS full_name, link FROM maps with (nolock) WHERE full_name like '%" + fullName.Replace("'","''") + "%' ORDER BY full_name ";
            typeValues = databaseAccess.ExecuteSql(sqlString, null);
            if (typeValues.Rows.Count == 0)
            {
                //insert into maps and map_fiel tables
                EchoappsManager em = new EchoappsManager();
                DataTable dtMap = em.getMap(int.Parse( oMap.codeConvVal), getEncryptedClientId());
                // If the manager returns no rows, nothing is inserted and the second search below
                // also comes back empty.
                if (dtMap.Rows.Count > 0)
                {
                    sqlString = "INSERT INTO maps (full_name) VALUES ('" + oMap.codeConvValTxt.Replace("'", "''") + "'); select scope_identity();";
                    DataTable dtResults = databaseAccess.ExecuteSql(sqlString, null);
                    if (dtResults.Rows.Count > 0)
                    {
                        // The new identity is written into each map_fiel insert as a literal
                        // value.
                        object link = dtResults.Rows[0][0];
                        foreach (DataRow oRow in dtMap.Rows)
                        {
                            sqlString = "INSERT INTO map_fiel(l_maps, frm, too) VALUES  (" + link + ",'" + oRow["frm"].ToString().Replace("'", "''") + "','" + oRow["too"].ToString().Replace("'", "''") + "')";
                            databaseAccess.ExecuteSql(sqlString, null);
                        }
                    }
                }

                // Runs the search again so the result includes the row just inserted.
                sqlString = "SELECT LTRIM(RTRIM(full_name)) AS full_name, link FROM maps with (nolock) WHERE full_name like '%" + fullName.Replace("'", "''") + "%' ORDER BY full_name ";
                typeValues = databaseAccess.ExecuteSql(sqlString, null);

            }
            return typeValues;
        }


        /// <summary>
        /// Returns the template's "ERROR:" text unchanged, "" when there are no mappable variables
        /// or all are mapped, and "PROMPT" when at least one mapping is missing. The call below
        /// resolves to the list overload by argument type.
        /// </summary>
        public string mapVariables(int link)
        {
            string oReportRTF = getTemplateDetails(link);
            if(oReportRTF.StartsWith("ERROR:"))
            {
                return oReportRTF;
            }
            List<MellavexAppsServiceReference.reporterVar> varList = getRepVars(oReportRTF);
            if(varList == null ||  varList.Count == 0)
            {
                return "";
            }

            if (mapVariables(varList))
            {
                return "";
            }
            return "PROMPT";
        }

        /// <summary>
        /// Tries three lookups in turn: type code with table and column, then type code with table
        /// only, then code-conversion link. The first non-blank mapping found is written into the
        /// same map object, which is returned. LIKE makes % or _ in the value act as wildcards. The
        /// result is null when nothing matches.
        /// </summary>
        public map getDBMapping(map oMap)
        {
            // A null field is not equal to "", so it passes these tests, and sqlParam then sends
            // it as ''.
            if(oMap.echoappsVal != "" && oMap.colName != "")
            {
                string sqlString = "SELECT * FROM providerEnrollmentMappings with (nolock) WHERE mappedVal <> '' and echoappsVal LIKE @echoappsVal AND dbfName = @dbfName AND colName = @colName";
                DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@echoappsVal", oMap.echoappsVal), sqlParam("@dbfName", oMap.dbfName), sqlParam("@colName", oMap.colName) });
                // The loop returns on the first row, so only one match is ever used.
                foreach (DataRow oRow in mapValResults.Rows)
                {
                    oMap.mappedVal = oRow["mappedVal"].ToString().Trim();
                    return oMap;
                }
            }

            // Reached when the exact column lookup finds nothing or colName is "", so a type-code
            // map can still match a row on table and value alone.
            if(oMap.echoappsVal != "")
            { 
                string sqlString = "SELECT * FROM providerEnrollmentMappings with (nolock) WHERE mappedVal <> '' and echoappsVal LIKE @echoappsVal AND dbfName = @dbfName";
                DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@echoappsVal", oMap.echoappsVal), sqlParam("@dbfName", oMap.dbfName) });
                foreach (DataRow oRow in mapValResults.Rows)
                {
                    oMap.mappedVal = oRow["mappedVal"].ToString().Trim();
                    return oMap;
                }
            }

            if(oMap.codeConvVal != "")
            {
                string sqlString = "SELECT * FROM providerEnrollmentCodeConvMappings with (nolock) WHERE mappedVal <> '' and echoappsVal LIKE @echoappsVal";
                DataTable mapValResults = databaseAccess.ExecuteSql(sqlString, new SqlParameter[] { sqlParam("@echoappsVal", oMap.codeConvVal) });
                foreach (DataRow oRow in mapValResults.Rows)
                {
                    oMap.mappedCodeConvVal = oRow["mappedVal"].ToString().Trim();
                    return oMap;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes mappedVal to providerEnrollmentMappings, or else mappedCodeConvVal to the
        /// code-conversion table, using mapLink as the key. Maps with neither value set are
        /// skipped, so a mapping is never cleared here. status is never changed, so the result is
        /// always true.
        /// </summary>
        public bool updateMapping(List<map> mapList, int link)
        {
            bool status = true;            
            foreach (map oMap in mapList)
            {
                if(!string.IsNullOrEmpty(oMap.mappedVal))
                {
                    string sqlString = "UPDATE providerEnrollmentMappings SET mappedVal = '" + oMap.mappedVal.Replace("'", "''") + "'  WHERE link = " + oMap.mapLink;
                    databaseAccess.ExecuteSql(sqlString, null);
                    
                }
                else if (!string.IsNullOrEmpty(oMap.mappedCodeConvVal))
                {
                    string sqlString = "UPDATE providerEnrollmentCodeConvMappings SET mappedVal = '" + oMap.mappedCodeConvVal.Replace("'", "''") + "'  WHERE link = " + oMap.mapLink;
                    databaseAccess.ExecuteSql(sqlString, null);
                    
                }
            }
            return status;
        }

        /// <summary>
        /// Creates the manager on first use and keeps it in the property for later calls.
        /// mapVariables(int) treats a result starting with "ERROR:" as a failure.
        /// </summary>
        public string getTemplateDetails( int link)
        {
            if(echoappsManager == null)
            {
                echoappsManager = new EchoappsManager();
            }
            return echoappsManager.getTemplateDetails(link, this.getEncryptedClientId());
        }

        /// <summary>
        /// Reads the license from the first row of mellavex_version and takes the text between
        /// "clientidn=" and the next "~", ignoring case, e.g. "clientidn=ab12~" gives "ab12". That
        /// text is trimmed and AES-encrypted to hex. With no row or no match the empty id is still
        /// encrypted and returned. The license query runs again on every call.
        /// </summary>
        private string getEncryptedClientId()
        {
            string sqlString = "SELECT mellavex_version.license FROM mellavex_version with (nolock) ";
            DataTable dtLicenseResults = databaseAccess.ExecuteSql(sqlString, null);
            string sLicenseDetail = (dtLicenseResults.Rows.Count > 0) ? dtLicenseResults.Rows[0]["license"].ToString().Trim() : string.Empty;
            Match mLicenseDetail = Regex.Match(sLicenseDetail, @"clientidn=(?<id>.*?)~", RegexOptions.IgnoreCase);
            string clientId = "";
            if (mLicenseDetail.Success)
            {
                clientId = mLicenseDetail.Groups["id"].ToString().Trim();
            }
            AlneVia.AES aesCrypto = new AlneVia.AES();
            clientId = aesCrypto.encryptToHex(clientId);
            return clientId;
        }
    }
}
