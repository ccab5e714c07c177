/*
 * Recomputes the calculated items of one checklist record (a dr_chk row) and writes each result
 * back to that item's dr_chk_items row. Calculate reads the record's items in item order and gets
 * each item's filter SQL from getSql, which caches it per filter link. It cuts that SQL down to
 * its FROM clause and lets applyMeasureType narrow it by measure type and append a date range. It
 * then adds link exclusions and a count, sum, grouped count or ratio select list, plus a
 * comma-joined list of the matching links. FiltCalculate finds the dr_chk records behind a stored
 * filter and runs Calculate on each. Every query and update goes through one TelvaVan.SqlSelect
 * instance, which only the four-argument constructor initialises.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace RennoZa
{
    /// <summary>
    /// Calculate overwrites fac_cd, FiltdbInfo and oFilt as it runs, so overlapping calls on one
    /// instance would share and change the same fields.
    /// </summary>
    public class OppeCalculator
    {
        /// <summary>
        /// Passed to InitializeSqlAuth with database, and to RSFilt.Execute with FiltdbInfo
        /// whenever getSql misses its cache.
        /// </summary>
        private string server;
        /// <summary>
        /// Kept so Calculate can rebuild FiltdbInfo after it reads the record's own facility code.
        /// </summary>
        private string database;
        /// <summary>
        /// Starts as the constructor argument and is replaced by the fac_cd of the record each time
        /// Calculate reads one.
        /// </summary>
        private string fac_cd;
        /// <summary>
        /// Appended to FiltdbInfo on each rebuild; nothing else reads it.
        /// </summary>
        private string l_syslogin;
        /// <summary>
        /// Context string handed to RSFilt.Execute, in the form database + ":FAC_CD=" + fac_cd +
        /// "L_SYSLOGIN=" + login. For example, database Main, facility 01 and login 7 give
        /// "Main:FAC_CD=01L_SYSLOGIN=7".
        /// </summary>
        private string FiltdbInfo;
        /// <summary>
        /// Replaced with a new RSFilt for every calculated item before getSql runs; getSql uses it
        /// only when a filter link is not yet cached.
        /// </summary>
        private RSFilt oFilt;
        /// <summary>
        /// Runs every select and every update in this class through SimpleSelect.
        /// </summary>
        private TelvaVan.SqlSelect oSQL = new TelvaVan.SqlSelect();
        /// <summary>
        /// Maps an int filter link to the uppercased SQL text getSql produced. Entries are never
        /// removed, so each filter link is executed through RSFilt at most once per instance,
        /// whatever FiltdbInfo holds later.
        /// </summary>
        private Hashtable filterSet = new Hashtable();
        
        /// <summary>
        /// Leaves server, database, login and facility null and never calls InitializeSqlAuth on
        /// oSQL.
        /// </summary>
        public OppeCalculator()
        {
        }
        /// <summary>
        /// Stores the connection and login details, prepares oSQL for SQL authentication and builds
        /// the first FiltdbInfo from the constructor's facility code.
        /// </summary>
        public OppeCalculator(string sServer, string sDatabase, string sl_syslogin, string sfac_cd)
        {
            server = sServer;
            database = sDatabase;
            // Runs before any SimpleSelect call so that every later query uses this server and
            // database.
            oSQL.InitializeSqlAuth(server, database);
            l_syslogin = sl_syslogin;
            fac_cd = sfac_cd;

            // Same layout Calculate uses when it rebuilds FiltdbInfo with the record's facility
            // code.
            FiltdbInfo = sDatabase +":FAC_CD=" + fac_cd + "L_SYSLOGIN=" + l_syslogin;
        }
        /// <summary>
        /// With service set, first stamps dr_chk.serviceCalculate with the database server's
        /// current time, then runs the normal calculation. The stamp is written even if the
        /// calculation that follows returns an error string.
        /// </summary>
        public string Calculate(int link, bool service)
        {
            if (service)
            {
                string sql = "update dr_chk set serviceCalculate = getdate() where link = " + link;
                oSQL.SimpleSelect(sql);
                
            }
            return Calculate(link);
        }
        /// <summary>
        /// Returns "Done updating OPPE calculations" on success, or a not-found message if no rows
        /// come back. On any exception it returns text holding the failing dr_chk_items link, the
        /// exception message, the accumulated debug SQL and the stack trace, joined with
        /// &lt;br&gt;. Items written before an exception keep their new values; items after it are
        /// left as they were.
        /// </summary>
        public string Calculate(int link)
        {
            // The result text; success and failure messages are appended to it.
            string result = "";
            // Declared outside the try so the catch can report the SQL built for the item that
            // failed.
            string err_debug= "";
            // Declared outside the try so the catch can name the dr_chk_items row that was being
            // computed.
            string dr_chk_items_link = "";
            try
            {
                // Returns one row per calculated item of the record, with the dr_chk header
                // columns repeated on every row. The order by item_order, item_col_order matters:
                // a grouped top-N item fills the rows that directly follow it in this order.
                string sql = "select dr_chk.fac_cd, isnull(dr_chk.l_Secfile_dept,'') as l_secfile, dr_chk.secnum, isnull(dr_chk.specialty,'') as specialty, " +
                                "dr_chk.fdate, dr_chk.tdate, dr_chk.dr_id, " +
                                " chklist_items.calculate, chklist_items.output_type, chklist_items.l_rs_real_num, chklist_items.l_rs_real_denom, chklist_items.num_date_field, chklist_items.denom_date_field, " +
                                " chklist_items.variable, chklist_items.topnum, chklist_items.variable_desc, chklist_items.measure_type,  " +
                                "dr_chk_items.link as l_dr_chk_items, dr_chk_items.added_list, dr_chk_items.removed_list, dr_chk_items.removed_list_denom,  " +
                                "cast(chklist_items.sum_num as int) as sum_num, cast(chklist_items.sum_denom as int) as sum_denom, chklist_items.variable_denom " +
                                " from dr_chk " +
                                "  join chklist on chklist.link = dr_chk.l_chklist " +
                                "  join chklist_items on chklist_items.l_chklist = dr_chk.l_chklist " +
                                "  join dr_chk_items on dr_chk_items.l_chklist_items = chklist_items.link and dr_chk_items.l_dr_chk = dr_chk.link " +
                                "  where chklist_items.calculate = 1 and " +
                                " dr_chk.link = " + link + 
                                " order by chklist_items.item_order, chklist_items.item_col_order ";
                // Loads every calculated item of the record in one result set.
                DataTable opDs = oSQL.SimpleSelect(sql);
                // No rows means either the record does not exist or none of its checklist items
                // has calculate = 1 with a matching dr_chk_items row.
                if (opDs.Rows.Count == 0)
                {
                    // This text is returned to the caller as-is; no dr_chk row is stamped in this
                    // case.
                    result = "Error Checklist record not found!";
                    return result;
                }

                // The record's own facility code replaces the one given to the constructor, and
                // FiltdbInfo is rebuilt from it. This way every filter for this record is executed
                // with the record's facility.
                string fac_cd = opDs.Rows[0]["fac_Cd"].ToString().Trim();
                FiltdbInfo = database + ":FAC_CD=" + fac_cd + "L_SYSLOGIN=" + l_syslogin;
                this.fac_cd = fac_cd;
                // The header values are the same on every row, so they are read once from the
                // first row and trimmed.
                string l_secfile = opDs.Rows[0]["l_secfile"].ToString().Trim();
                string secnum = opDs.Rows[0]["secnum"].ToString().Trim();
                string specialty = opDs.Rows[0]["specialty"].ToString().Trim();
                // fdate and tdate are kept as the text that ToString() gives for the stored
                // values; they are later quoted straight into the date conditions.
                string fdate = opDs.Rows[0]["fdate"].ToString().Trim();
                string tdate = opDs.Rows[0]["tdate"].ToString().Trim();

                // last_calc is stamped before any item is processed, so it is set even if a later
                // item throws.
                sql = "update DR_CHK SET last_calc = getdate() where link =" + link;
                oSQL.SimpleSelect(sql);
                // Besides this loop's own step, i is also advanced inside the grouped output_type
                // 1 branch, which consumes several item rows at once.
                for (int i = 0; i < opDs.Rows.Count; i++)
                {
                    // Cleared for each item; the update for that item stores it in the debug
                    // column.
                    err_debug = "";
                    // The query already keeps only calculate = 1; a bit column turns into "True",
                    // so this check passes for every returned row.
                    if (opDs.Rows[i]["calculate"].ToString().ToUpper() != "TRUE")
                        continue;

                    // Each item gets a fresh RSFilt before getSql can call Execute on it.
                    oFilt = new RSFilt();
                    // Holds the value written to number_response for count and sum items.
                    string number_response = "0";
                    // Items of output_type 0 are skipped. Types 1 to 4 are computed below. Any
                    // other value still looks up its filter and date fields but matches no branch,
                    // so nothing is written for it.
                    if (opDs.Rows[i]["output_type"].ToString().ToUpper() == "0")
                        continue;
                    else
                    {
                        int l_rs_real_filter_1;
                        l_rs_real_filter_1 = -1;
                        // A NULL l_rs_real_num reads as "", which makes Convert.ToInt32 throw a
                        // FormatException. That exception ends the whole calculation in the catch.
                        l_rs_real_filter_1 = Convert.ToInt32(opDs.Rows[i]["l_rs_real_num"].ToString().ToUpper());

                        // Reads the stored filter definition, mainly to learn which table it
                        // selects from.
                        sql = "select * from rs_real where link = " + l_rs_real_filter_1;
                        DataTable oFilterRealDs = oSQL.SimpleSelect(sql);
                        // If no filter definition exists, the item is skipped and its dr_chk_items
                        // row keeps its old values.
                        if (oFilterRealDs.Rows.Count == 0)
                            continue;
                        // Uppercased so that "FROM " + masterDbf can be found in the uppercased
                        // SQL that getSql returns; the IndexOf calls below are case-sensitive.
                        string masterDbf = oFilterRealDs.Rows[0]["masterdbf"].ToString().ToUpper();
                        string exprval = "";
                        // Either comes from the filterSet cache or is produced by running the
                        // filter through RSFilt.
                        exprval = getSql(l_rs_real_filter_1);
                        // Wrapping the DR_CHK filter guarantees the text holds "FROM DR_CHK"
                        // followed by a WHERE. The " and ..." conditions appended later therefore
                        // attach to a valid WHERE clause.
                        if (masterDbf == "DR_CHK")
                            exprval = "select dr_chk.link FROM DR_CHK where dr_chk.link in (" + exprval + ")";

                        // The record's doctor id; applyMeasureType uses it for measure types other
                        // than DEP, FAC, SEC and SPE.
                        string oppelink = opDs.Rows[0]["dr_id"].ToString();
                        // Set before any item query runs, so the catch names this item if
                        // something fails.
                        dr_chk_items_link = opDs.Rows[i]["l_dr_chk_items"].ToString().ToUpper();
                        // Passed to applyMeasureType unchanged; uppercasing matters because that
                        // method compares it to uppercase codes.
                        string measure_type = opDs.Rows[i]["measure_type"].ToString().ToUpper();
                        string num_date_field = opDs.Rows[i]["num_date_field"].ToString().ToUpper();
                        // getVariableSql turns the configured date field into a column expression,
                        // or "" when nothing matches.
                        string num_date_field_fname = getVariableSql(num_date_field);
                        string dateSql = "";
                        // When the date field resolves, dateSql requires the column to be non-null
                        // and to lie inside the record's range. For column X, fdate F and tdate T
                        // it becomes " and X is not null  and X <='T' and X >='F'". An empty fdate
                        // or tdate drops that bound.
                        if (num_date_field_fname != "")
                        {
                            dateSql = " and " + num_date_field_fname + " is not null ";
                            if (tdate != "")
                            {
                                dateSql = dateSql + " and " + num_date_field_fname + " <='" + escapeSqlText(tdate) + "'";
                            }

                            if (fdate != "")
                            {
                                dateSql = dateSql + " and " + num_date_field_fname + " >='" + escapeSqlText(fdate) + "'";
                            }
                        }
                        // DT_XX and CKDUEDATE expressions refer to the aliases dci, c and ci.
                        // Those aliases exist only inside the EXISTS subquery built below, so the
                        // date condition is moved into it.
                        if (num_date_field.ToUpper().IndexOf("DT_XX") > -1 || num_date_field.ToUpper().IndexOf("CKDUEDATE") > -1)
                        {
                            string section = "0";
                            string column = "0";
                            // Parses the checklist cell from the field name. "#DT_XX:Y3,2" gives
                            // section 3 and column 2. "DT_XX:Y3,2:N" also gives column 2, because
                            // the column ends at the next colon. "DT_XX:Y5" gives section 5 and
                            // column 0. Without ":Y", both stay 0.
                            string orgnum_date_field = num_date_field.ToUpper().Replace("#", "");
                            if (orgnum_date_field.IndexOf(":Y") > -1)
                            {
                                orgnum_date_field = orgnum_date_field.Substring(orgnum_date_field.IndexOf(":Y") + 2);
                                if (orgnum_date_field.IndexOf(",") > -1)
                                {
                                    section = orgnum_date_field.Substring(0, orgnum_date_field.IndexOf(","));
                                    if (orgnum_date_field.IndexOf(":") == -1)
                                        column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1);
                                    else
                                        column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1, orgnum_date_field.IndexOf(":") - orgnum_date_field.IndexOf(",") - 1);
                                }
                                else
                                {
                                    section = orgnum_date_field;
                                    column = "0";
                                }
                            }
                            // The EXISTS requires that this record has an item at that item_order
                            // and item_col_order whose value passes the date conditions. It
                            // correlates on dr_chk.link, so dr_chk must be in scope in the outer
                            // query.
                            dateSql = " and exists (select dci.link from dr_chk_items dci join chklist_items ci on ci.link = dci.l_chklist_items " +
                                " and item_order=" + section + " and item_col_order = " + column +
                                " join chklist c on c.link = ci.l_chklist " +
                                " where  dci.l_dr_Chk = dr_chk.link " + dateSql + ")";
                        }

                        // Same derivation as the numerator date filter. The result, dateSql_denom,
                        // is used only by the denominator query of output types 2 and 4.
                        string denom_date_field = opDs.Rows[i]["denom_date_field"].ToString().ToUpper();
                        string denom_date_field_fname = getVariableSql(denom_date_field);
                        string dateSql_denom = "";
                        if (denom_date_field_fname != "")
                        {
                            dateSql_denom = " and " + denom_date_field_fname + " is not null ";
                            if (tdate != "")
                            {
                                dateSql_denom = dateSql_denom + " and " + denom_date_field_fname + " <='" + escapeSqlText(tdate) + "'";
                            }

                            if (fdate != "")
                            {
                                dateSql_denom = dateSql_denom + " and " + denom_date_field_fname + " >='" + escapeSqlText(fdate) + "'";
                            }
                        }
                        // Same cell parsing and EXISTS wrapping as the numerator, applied to the
                        // denominator date field.
                        if (denom_date_field.ToUpper().IndexOf("DT_XX") > -1 || denom_date_field.ToUpper().IndexOf("CKDUEDATE") > -1)
                        {
                            string section = "0";
                            string column = "0";
                            string orgnum_date_field = denom_date_field.ToUpper().Replace("#", "");
                            if (orgnum_date_field.IndexOf(":Y") > -1)
                            {
                                orgnum_date_field = orgnum_date_field.Substring(orgnum_date_field.IndexOf(":Y") + 2);
                                if (orgnum_date_field.IndexOf(",") > -1)
                                {
                                    section = orgnum_date_field.Substring(0, orgnum_date_field.IndexOf(","));
                                    if (orgnum_date_field.IndexOf(":") == -1)
                                        column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1);
                                    else
                                        column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1, orgnum_date_field.IndexOf(":") - orgnum_date_field.IndexOf(",") - 1);
                                }
                                else
                                {
                                    section = orgnum_date_field;
                                    column = "0";
                                }
                            }
                            dateSql_denom = " and exists (select dci.link from dr_chk_items dci join chklist_items ci on ci.link = dci.l_chklist_items " +
                                " and item_order=" + section + " and item_col_order = " + column +
                                " join chklist c on c.link = ci.l_chklist " +
                                " where  dci.l_dr_Chk = dr_chk.link " + dateSql_denom + ")";
                        }

                        // output_type 1 gives a plain count when variable or topnum is empty.
                        // Otherwise it gives a top-N count grouped by the variable's field.
                        if (opDs.Rows[i]["output_type"].ToString().ToUpper() == "1")
                        {
                            // Both variable and topnum must be filled for the grouped form; if
                            // either is missing, this branch writes one count for the item.
                            if (opDs.Rows[i]["variable"].ToString().ToUpper() == "" ||
                                opDs.Rows[i]["topnum"].ToString().ToUpper() == "")
                            {
                                // Keeps the SQL from "FROM masterDbf" onward so a new select list
                                // can be put in front. If that text is not found, IndexOf returns
                                // -1 and Substring throws, which ends the calculation in the
                                // catch.
                                exprval = exprval.Substring(exprval.IndexOf("FROM " + masterDbf));
                                // Measure-type rewriting and the date conditions are applied
                                // before the exclusions, so all conditions land in the same WHERE
                                // clause.
                                exprval = applyMeasureType(exprval, measure_type, masterDbf, l_secfile, secnum, specialty, oppelink,
                                                                        dateSql, fac_cd);
                                if (exprval == "")
                                    continue;

                                // Links listed in removed_list are excluded. linkList throws if an
                                // entry is not a whole number.
                                if(opDs.Rows[i]["removed_list"].ToString() != "")
                                    exprval = exprval + " and " + masterDbf + ".link not in (" + linkList(opDs.Rows[i]["removed_list"].ToString()) + ")";

                              
                                // The select list returns the count together with a comma-joined
                                // list of the matched links built by STUFF over FOR XML PATH. For
                                // links 5 and 9 the inner select yields ",5,9", and STUFF drops
                                // the first character to give "5,9"; with no matches, isnull gives
                                // ''. The DR_CHK variant counts and lists each link once.
                                if (masterDbf.ToUpper() != "DR_CHK")
                                    exprval = "SELECT count(*) as NUM, (SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf + ".link)) " + exprval + " for XML PATH('')),1,1,''),'') as link) as linklist " + exprval;
                                else
                                    exprval = "SELECT count(distinct DR_CHK.LINK) as NUM, (SELECT DISTINCT isnull(STUFF((select distinct ',' + LTRIM(RTRIM(" + masterDbf + ".link)) " + exprval + " for XML PATH('')),1,1,''),'') as link) as linklist " + exprval;

                                // The final SQL is kept so it can be stored in the item's debug
                                // column.
                                err_debug += "numerator Sql=" + exprval;
                                DataTable total_info = oSQL.SimpleSelect(exprval);
                                // An aggregate select without group by returns exactly one row, so
                                // Rows[0] is present.
                                number_response = total_info.Rows[0]["NUM"].ToString();
                                // Writes the count, the debug SQL and the matched link list to
                                // this item's dr_chk_items row.
                                string sql_update = "update dr_chk_items set number_response = " + number_response +
                                    ",debug ='" + err_debug.Replace("'", "''") + "' , added_list = '" + total_info.Rows[0]["linklist"].ToString() + "' where link = " +
                                                    dr_chk_items_link;
                                oSQL.SimpleSelect(sql_update);

                            }
                            else
                            {
                                string vname = opDs.Rows[i]["variable"].ToString().ToUpper();
                                // A non-numeric topnum throws a FormatException here, which ends
                                // the calculation in the catch.
                                int topnum = Convert.ToInt32(opDs.Rows[i]["topnum"].ToString().ToUpper());
                                // Resolves the variable's display name to its column expression in
                                // rs_Field.
                                string sql_getfname = "select f_name from rs_Field where full_name ='" + escapeSqlText(vname) + "'";
                                DataTable ds_getfname = oSQL.SimpleSelect(sql_getfname);
                                string f_name = "";
                                if (ds_getfname.Rows.Count > 0)
                                {
                                    f_name = ds_getfname.Rows[0]["f_name"].ToString().Trim();
                                }
                                // If the variable does not resolve, only this row is skipped. The
                                // outer loop then treats the following rows as ordinary items.
                                if (f_name == "")
                                    continue;
                                
                                exprval = exprval.Substring(exprval.IndexOf("FROM " + masterDbf));
                                // Each result row holds one value of the field (grpTxt) and how
                                // many matching rows have it (grpCnt).
                                exprval = "SELECT top " + topnum + " " + f_name + " as grpTxt, count(*) as grpCnt " + exprval;
                                
                                // Applied before the exclusions and the group by are added, so the
                                // measure and date conditions stay inside the WHERE clause.
                                exprval = applyMeasureType(exprval, measure_type, masterDbf, l_secfile, secnum, specialty, oppelink,
                                                                        dateSql, fac_cd);
                                if (exprval == "")
                                    continue;

                                // Gathers the removed_list entries of all rows this grouped item
                                // will fill.
                                string removedLinkLists = "";
                                // Reads rows i to i + topnum - 1. If the checklist has fewer
                                // calculated rows than that after this one, indexing throws and
                                // the catch ends the calculation.
                                for (int rlist = 0; rlist < topnum; rlist++)
                                {
                                    // For example, rows holding "4,5", "" and "9" build "4,5,9,".
                                    if (opDs.Rows[i + rlist]["removed_list"].ToString() != "")
                                        removedLinkLists += linkList(opDs.Rows[i + rlist]["removed_list"].ToString()) + ",";
                                }
                                if(removedLinkLists.Length > 0)
                                {
                                    // Cuts everything from the last comma, so "4,5,9," becomes
                                    // "4,5,9".
                                    removedLinkLists = removedLinkLists.Substring(0, removedLinkLists.LastIndexOf(","));
                                    removedLinkLists = " and " + masterDbf + ".link not in (" + removedLinkLists + ")";
                                }
                                // Grouping and ordering are both by the field value, so TOP N
                                // keeps the first N values in that field's sort order, not the N
                                // largest counts. Group k is later written to item row i + k.
                                exprval = exprval + removedLinkLists + " group by " + f_name + " order by " + f_name ;
                                

                                err_debug += "numerator Sql=" + exprval;
                                // Each row of this result feeds one dr_chk_items row below.
                                DataTable total_info = oSQL.SimpleSelect(exprval);

                                //Get Description for group by function
                                DataTable opDs_des = null;
                                // An optional description for each group comes from a second query
                                // that reuses the grouped SQL with one extra column.
                                string sql_des = "";
                                string variable_desc = opDs.Rows[i]["variable_desc"].ToString().ToUpper();
                                if (exprval.Trim().Length > 0)
                                {
                                    try
                                    {
                                        // The rs_field command for variable_desc supplies the
                                        // expression for that extra groupbytext column.
                                        string sql_getcommand = "select command from rs_field where full_name = '" + escapeSqlText(variable_desc) + "'";
                                        DataTable opDs_commn = oSQL.SimpleSelect(sql_getcommand);
                                        if (opDs_commn.Rows.Count > 0)
                                        {
                                            // The command column is inserted between the grouped
                                            // select list and its FROM clause.
                                            sql_des = exprval.Substring(0, exprval.IndexOf("FROM " + masterDbf));
                                            sql_des = sql_des + " , " + opDs_commn.Rows[0]["command"].ToString().Trim() + " as groupbytext " + exprval.Substring(exprval.IndexOf("FROM " + masterDbf));
                                            // Its rows are later matched to the group rows by
                                            // position, since both queries share the same group by
                                            // and order by.
                                            opDs_des = oSQL.SimpleSelect(sql_des);
                                        }
                                    }
                                    catch (Exception ex_groupby)
                                    {
                                    }
                                }         
                                //Get Description for group by function

                                i--;

                                // The unnumbered i-- just before this loop lets the first
                                // increment land back on the current row. As a result, group k
                                // updates row i + k, and afterwards i points at the last row used,
                                // where the outer loop's i++ moves past it.
                                for (int loopIndex = 0; loopIndex < total_info.Rows.Count; loopIndex++)
                                {
                                    i++;

                                    // Each group writes to its own dr_chk_items row, taken from
                                    // the consecutive item rows.
                                    dr_chk_items_link = opDs.Rows[i]["l_dr_chk_items"].ToString().ToUpper();
                                    number_response = total_info.Rows[loopIndex]["grpCnt"].ToString();

                                    // The trimmed value is stored as grpCD and also used to select
                                    // this group's links.
                                    string txt = total_info.Rows[loopIndex]["grpTxt"].ToString().Trim();

                                    string desTxt = "";
                                    string linkLists = "";
                                    // Starts the link query from the FROM clause of the grouped
                                    // SQL.
                                    string linkListExprval = exprval.Substring(exprval.IndexOf("FROM " + masterDbf));
                                    
                                    if (opDs_des != null && opDs_des.Rows.Count > 0)
                                    {
                                        try
                                        {
                                            // desTxt becomes "value - description". If there are
                                            // fewer description rows than groups, the index throws
                                            // inside this try and desTxt stays empty.
                                            desTxt = txt + " - " + opDs_des.Rows[loopIndex]["groupbytext"].ToString().Trim();
                                            err_debug += " groupbyText Sql " + desTxt;
                                        }
                                        catch (Exception ex_groupby)
                                        {
                                        }
                                    }

                                    // If this row has its own removed_list, only that list is
                                    // excluded from its link query; otherwise the clause combining
                                    // all rows is kept.
                                    if (opDs.Rows[i]["removed_list"].ToString() != "")
                                        removedLinkLists = " and " + masterDbf + ".link not in (" + linkList(opDs.Rows[i]["removed_list"].ToString()) + ")";

                                    // Cuts the SQL at the appended group by and keeps only rows
                                    // with this group's value. The lowercase "group by" cannot
                                    // match inside the uppercased filter text, so it finds the
                                    // appended clause.
                                    linkListExprval = linkListExprval.Substring(0, linkListExprval.IndexOf("group by")) + " and " + f_name + "='" + escapeSqlText(txt) + "'";

                                    // Builds the comma-joined link list for this one group with
                                    // the same STUFF and FOR XML PATH pattern.
                                    linkListExprval = "SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf + ".link)) " + linkListExprval + removedLinkLists + " for XML PATH('')),1,1,''),'') as linklist";
                                    DataTable ds_getlinklist = oSQL.SimpleSelect(linkListExprval);
                                    if (ds_getlinklist.Rows.Count > 0)
                                    {
                                        linkLists = ds_getlinklist.Rows[0]["linklist"].ToString();
                                    }

                                    // Writes the group's count, description, value, accumulated
                                    // debug text and link list to its item row.
                                    string sql_update = "update dr_chk_items set number_response = " + number_response + ", txt = '"+escapeSqlText(desTxt)+"', grpCD = '" + escapeSqlText(txt) +
                                        "',debug ='" + err_debug.Replace("'", "''") + "' , added_list = '" + escapeSqlText(linkLists) + "' where link = " +
                                                        dr_chk_items_link;
                                    oSQL.SimpleSelect(sql_update);

                                }
                                // Fills the rows that received no group. With topnum 3 and one
                                // group, row i is written by the loop above, and this loop zeroes
                                // rows i+1 and i+2. With no groups it zeroes all three rows,
                                // starting from the row i-- stepped back to.
                                while (total_info.Rows.Count < topnum)
                                {
                                    i++;
                                    // Decrementing topnum is what makes the loop stop once every
                                    // remaining row has been cleared.
                                    topnum--;
                                    dr_chk_items_link = opDs.Rows[i]["l_dr_chk_items"].ToString().ToUpper();
                                    // Cleared rows get a zero count, empty text and an empty link
                                    // list, plus the debug text gathered so far.
                                    string sql_update = "update dr_chk_items set number_response = '0', txt = '',debug ='" + err_debug.Replace("'", "''") +
                                        "' , added_list = '' where link = " + dr_chk_items_link;
                                    oSQL.SimpleSelect(sql_update);
                                }
                            }
                        }
                        else if (opDs.Rows[i]["output_type"].ToString().ToUpper() == "3")
                        {
                            // output_type 3 writes the sum of the variable over the filtered rows.
                            string f_name = this.getFname(opDs.Rows[i]["variable"].ToString().ToUpper());
                            string subSelectNm = "";
                            if (f_name == "")
                                continue;

                            // getFieldSql trims exprval to its FROM clause through the ref
                            // parameter and returns the SUM select list. It returns "" on failure,
                            // in which case the item is skipped.
                            subSelectNm = this.getFieldSql(ref exprval, f_name, masterDbf);
                            if (subSelectNm == "")
                                continue;

                            exprval = applyMeasureType(exprval, measure_type, masterDbf, l_secfile, secnum, specialty, oppelink,
                                                                        dateSql, fac_cd);
                            if (exprval == "")
                                continue;

                            // Excludes the removed links; both forms filter on the master table's
                            // link column.
                            if (opDs.Rows[i]["removed_list"].ToString() != "")
                            {
                                if (masterDbf.ToUpper() != "DR_CHK")
                                    exprval = exprval + " and " + masterDbf + ".link not in (" + linkList(opDs.Rows[i]["removed_list"].ToString()) + ")";
                                else
                                    exprval = exprval + " and dr_chk.link not in (" + linkList(opDs.Rows[i]["removed_list"].ToString()) + ")";
                            }

                            // An NM_XX variable sums dci.number_response, so the query must join
                            // the record's checklist items.
                            if (opDs.Rows[i]["variable"].ToString().ToUpper().IndexOf("NM_XX") > -1)
                            {
                                // Same ":Ysection,column" parsing as the date fields, read from
                                // the variable name.
                                string section = "0";
                                string column = "0";
                                string orgnum_date_field = opDs.Rows[i]["variable"].ToString().ToUpper().Replace("#", "");
                                if (orgnum_date_field.IndexOf(":Y") > -1)
                                {
                                    orgnum_date_field = orgnum_date_field.Substring(orgnum_date_field.IndexOf(":Y") + 2);
                                    if (orgnum_date_field.IndexOf(",") > -1)
                                    {
                                        section = orgnum_date_field.Substring(0, orgnum_date_field.IndexOf(","));
                                        if (orgnum_date_field.IndexOf(":") == -1)
                                            column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1);
                                        else
                                            column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1, orgnum_date_field.IndexOf(":") - orgnum_date_field.IndexOf(",") - 1);
                                    }
                                    else
                                    {
                                        section = orgnum_date_field;
                                        column = "0";
                                    }
                                }
                                // The link list is built from the query before the join is
                                // inserted, so it lists each matching master row rather than
                                // joined item rows.
                                string linklistSql = subSelectNm + ", (SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf + ".link)) " + exprval + " for XML PATH('')),1,1,''),'') as link) as linklist ";
                                // Replace is ordinal and case-sensitive and acts on every "FROM
                                // DR_CHK" in the text. The join keeps only the item at the parsed
                                // item_order and item_col_order, so the summed number_response
                                // comes from that one cell.
                                exprval = exprval.Replace(
                                    "FROM DR_CHK",
                                    "FROM DR_CHK JOIN Dr_Chk_Items dci on dci.l_dr_chk = dr_chk.link join ChkList_Items ci on ci.link = dci.l_chklist_items and item_col_order="+column+" and item_order="+section+" ");
                                exprval = linklistSql + exprval;

                            }
                            else
                            {
                                // Without NM_XX, the sum and link list are put in front of the
                                // filtered FROM clause as they stand.
                                exprval = subSelectNm + ", (SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf + ".link)) " + exprval + " for XML PATH('')),1,1,''),'') as link) as linklist " + exprval;
                            }

                            // Assigned rather than appended, so the debug column holds only this
                            // query.
                            err_debug = "numerator Sql=" + exprval;
                            DataTable total_info = oSQL.SimpleSelect(exprval);
                            // Reads the total column aliased by getFieldSql; DataTable column
                            // lookup falls back to a case-insensitive match.
                            number_response = total_info.Rows[0]["total"].ToString().Trim();
                            // Writes the sum, debug SQL and link list to this item's row.
                            string sql_update = "update dr_chk_items set number_response = " + number_response +
                                        ",debug ='" + err_debug.Replace("'", "''") + "' ,added_list = '" + total_info.Rows[0]["linklist"].ToString() + "' where link = " +
                                                        dr_chk_items_link;
                            oSQL.SimpleSelect(sql_update);
                        }
                        else if (opDs.Rows[i]["output_type"].ToString().ToUpper() == "2" || opDs.Rows[i]["output_type"].ToString().ToUpper() == "4")
                        {
                            // Types 2 and 4 divide a numerator query by a denominator query built
                            // from a second filter.
                            double num = 0;
                            string num_linklist = "";
                            string denom_linklist = "";
                            string subSelectNm = "";
                            // When sum_num is 1 the numerator sums the variable's field; otherwise
                            // it counts rows. A NULL sum_num reads as "" and throws.
                            if (Convert.ToInt32(opDs.Rows[i]["sum_num"].ToString().ToUpper()) == 1)
                            {
                                string f_name = this.getFname(opDs.Rows[i]["variable"].ToString().ToUpper());
                                if (f_name == "")
                                    continue;

                                subSelectNm = this.getFieldSql(ref exprval, f_name, masterDbf);
                                if (subSelectNm == "")
                                    continue;
                            }
                            else
                            {
                                // The alias TOTAL matches the "total" alias from getFieldSql, so
                                // both forms are read the same way below.
                                subSelectNm = "SELECT count(*) as TOTAL ";
                                exprval = exprval.Substring(exprval.IndexOf("FROM " + masterDbf));
                            }

                            // Uses the numerator date conditions; the denominator below uses
                            // dateSql_denom with the same measure type.
                            exprval = applyMeasureType(exprval, measure_type, masterDbf, l_secfile, secnum, specialty, oppelink,
                                                                        dateSql, fac_cd);
                            if (exprval == "")
                                continue;

                            if (opDs.Rows[i]["removed_list"].ToString() != "")
                            {
                                if (masterDbf.ToUpper() != "DR_CHK")
                                    exprval = exprval + " and " + masterDbf + ".link not in (" + linkList(opDs.Rows[i]["removed_list"].ToString()) + ")";
                                else
                                    exprval = exprval + " and dr_chk.link not in (" + linkList(opDs.Rows[i]["removed_list"].ToString()) + ")";
                            }

                            //#NM_XX:m,n:Y
                            if (opDs.Rows[i]["variable"].ToString().ToUpper().IndexOf("NM_XX") > -1)
                            {
                                string section = "0";
                                string column = "0";
                                string orgnum_date_field = opDs.Rows[i]["variable"].ToString().ToUpper().Replace("#", "");
                                if (orgnum_date_field.IndexOf(":Y") > -1)
                                {
                                    orgnum_date_field = orgnum_date_field.Substring(orgnum_date_field.IndexOf(":Y") + 2);
                                    if (orgnum_date_field.IndexOf(",") > -1)
                                    {
                                        section = orgnum_date_field.Substring(0, orgnum_date_field.IndexOf(","));
                                        if (orgnum_date_field.IndexOf(":") == -1)
                                            column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1);
                                        else
                                            column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1, orgnum_date_field.IndexOf(":") - orgnum_date_field.IndexOf(",") - 1);
                                    }
                                    else
                                    {
                                        section = orgnum_date_field;
                                        column = "0";
                                    }
                                }
                                string linklistSql = subSelectNm + ", (SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf + ".link)) " + exprval + " for XML PATH('')),1,1,''),'') as link) as linklist ";
                                exprval = exprval.Replace(
                                    "FROM DR_CHK",
                                    "FROM DR_CHK JOIN Dr_Chk_Items dci on dci.l_dr_chk = dr_chk.link join ChkList_Items ci on ci.link = dci.l_chklist_items and item_col_order=" + column + " and item_order=" + section + " ");
                                exprval = linklistSql + exprval;
                                
                            }
                            else
                            {
                                exprval = subSelectNm + ", (SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf + ".link)) " + exprval + " for XML PATH('')),1,1,''),'') as link) as linklist " + exprval;
                            }
                            
                            int l_rs_real_filter_2;
                            l_rs_real_filter_2 = -1;
                            // A NULL l_rs_real_denom throws a FormatException here, just as the
                            // numerator filter link does.
                            l_rs_real_filter_2 = Convert.ToInt32(opDs.Rows[i]["l_rs_real_denom"].ToString().ToUpper());

                            sql = "select * from rs_real where link = " + l_rs_real_filter_2;
                            DataTable oFilterRealDs2 = oSQL.SimpleSelect(sql);
                            // If the denominator filter definition is missing, the item is skipped
                            // and nothing is written for it.
                            if (oFilterRealDs2.Rows.Count == 0)
                                continue;

                            string masterDbf2 = oFilterRealDs2.Rows[0]["masterdbf"].ToString().ToUpper();
                            string exprval2 = "";

                            exprval2 = getSql(l_rs_real_filter_2);
                            // Wrapped for the same reason as the numerator, so "FROM DR_CHK" and a
                            // WHERE are present.
                            if (masterDbf2 == "DR_CHK")
                                exprval2 = "select dr_chk.link FROM DR_CHK where dr_chk.link in (" + exprval2 + ")";
                            // sum_denom and variable_denom choose between sum and count for the
                            // denominator, as sum_num and variable do for the numerator.
                            if (Convert.ToInt32(opDs.Rows[i]["sum_denom"].ToString().ToUpper()) == 1)
                            {
                                string f_name = this.getFname(opDs.Rows[i]["variable_denom"].ToString().ToUpper());
                                if (f_name == "")
                                    continue;

                                subSelectNm = this.getFieldSql(ref exprval2, f_name, masterDbf2);
                                if (subSelectNm == "")
                                    continue;
                            }
                            else
                            {
                                subSelectNm = "SELECT count(*) as TOTAL ";
                                exprval2 = exprval2.Substring(exprval2.IndexOf("FROM " + masterDbf2));
                            }

                            // The denominator gets the same measure-type rewriting but its own
                            // date range.
                            exprval2 = applyMeasureType(exprval2, measure_type, masterDbf2, l_secfile, secnum, specialty, oppelink, dateSql_denom, fac_cd);
                            if (exprval2 == "")
                                continue;

                            // removed_list_denom excludes links from the denominator only.
                            if (opDs.Rows[i]["removed_list_denom"].ToString() != "")
                            {
                                if (masterDbf2.ToUpper() != "DR_CHK")
                                    exprval2 = exprval2 + " and " + masterDbf2 + ".link not in (" + linkList(opDs.Rows[i]["removed_list_denom"].ToString()) + ")";
                                else
                                    exprval2 = exprval2 + " and dr_chk.link not in (" + linkList(opDs.Rows[i]["removed_list_denom"].ToString()) + ")";
                            }

                            // NM_XX handling for the denominator matches the numerator: the link
                            // list is built first, then the cell join is inserted.
                            if (opDs.Rows[i]["variable_denom"].ToString().ToUpper().IndexOf("NM_XX") > -1)
                            {
                                string section = "0";
                                string column = "0";
                                string orgnum_date_field = opDs.Rows[i]["variable_denom"].ToString().ToUpper().Replace("#", "");
                                if (orgnum_date_field.IndexOf(":Y") > -1)
                                {
                                    orgnum_date_field = orgnum_date_field.Substring(orgnum_date_field.IndexOf(":Y") + 2);
                                    if (orgnum_date_field.IndexOf(",") > -1)
                                    {
                                        section = orgnum_date_field.Substring(0, orgnum_date_field.IndexOf(","));
                                        if (orgnum_date_field.IndexOf(":") == -1)
                                            column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1);
                                        else
                                            column = orgnum_date_field.Substring(orgnum_date_field.IndexOf(",") + 1, orgnum_date_field.IndexOf(":") - orgnum_date_field.IndexOf(",") - 1);
                                    }
                                    else
                                    {
                                        section = orgnum_date_field;
                                        column = "0";
                                    }
                                }
                                string linklistSql = subSelectNm + ", (SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf2 + ".link)) " + exprval2 + " for XML PATH('')),1,1,''),'') as link) as linklist ";
                                exprval2 = exprval2.Replace(
                                    "FROM DR_CHK",
                                    "FROM DR_CHK JOIN Dr_Chk_Items dci on dci.l_dr_chk = dr_chk.link join ChkList_Items ci on ci.link = dci.l_chklist_items and item_col_order=" + column + " and item_order=" + section + " ");
                                exprval2 = linklistSql + exprval2;

                            }
                            else
                                exprval2 = subSelectNm + ", (SELECT DISTINCT isnull(STUFF((select ',' + LTRIM(RTRIM(" + masterDbf2 + ".link)) " + exprval2 + " for XML PATH('')),1,1,''),'') as link) as linklist " + exprval2;



                            // Both SQL texts go into the item's debug column.
                            err_debug += "numerator=" + exprval;
                            err_debug += "denominator=" + exprval2;

                            DataTable total_num = oSQL.SimpleSelect(exprval);
                            DataTable total_denom = oSQL.SimpleSelect(exprval2);
                            double result_temp = 0;
                            // With no numerator row, num stays 0 and the numerator link list stays
                            // empty.
                            if (total_num.Rows.Count > 0)
                            {
                                num = Convert.ToDouble(total_num.Rows[0]["TOTAL"].ToString());
                                num_linklist = total_num.Rows[0]["linklist"].ToString();
                            }

                            // A missing or zero denominator leaves the result at 0 and the
                            // denominator link list empty; the numerator link list is still
                            // written.
                            if (total_denom.Rows.Count > 0 && Convert.ToDouble(total_denom.Rows[0]["TOTAL"].ToString()) != 0)
                            {
                                // Type 2 gives a percentage and type 4 a plain ratio. With
                                // numerator 3 and denominator 12 these are 25 and 0.25.
                                if (opDs.Rows[i]["output_type"].ToString().ToUpper() == "2")
                                    result_temp = num * 100 / Convert.ToDouble(total_denom.Rows[0]["TOTAL"].ToString());
                                else
                                    result_temp = num / Convert.ToDouble(total_denom.Rows[0]["TOTAL"].ToString());
                                denom_linklist = total_denom.Rows[0]["linklist"].ToString();
                            }


                            // Writes the ratio, debug SQL and both link lists to this item's row.
                            string sql_update = "update dr_chk_items set number_response = " + result_temp +
                                        ",debug ='" + err_debug.Replace("'", "''") + "' ,added_list = '" + num_linklist + "',added_list_denom = '" + denom_linklist + "' where link = " +
                                                        dr_chk_items_link;
                            oSQL.SimpleSelect(sql_update);
                        }
                    }
                }
                // Reached only when every item has been processed without an exception.
                result = result + "Done updating OPPE calculations";

            }
            catch (Exception ex)
            {
                // The message names the dr_chk_items link set last, which is the item being
                // computed when the exception occurred.
                result = result + "Error at dr_chk_items.link = " + dr_chk_items_link + "<br>" + ex.Message;
                result = result + "debug =" + err_debug;
                result = result + "<br>" + ex.Source + ex.StackTrace;

            }
            return result;
        }
        /// <summary>
        /// Rewrites each doctor-number comparison against an empty literal into a condition chosen
        /// by measure_type, then appends dateSql to the end. The caller must pass text that ends
        /// inside a WHERE clause, since both the rewrite and the appended " and ..." conditions
        /// rely on it.
        /// </summary>
        private string applyMeasureType(string numeratorSql, string measure_type, string masterDbf, string l_secfile, string secnum, string specialty, string dr_id, string dateSql, string oppefac_cd)
        {
            string debug="";

            // The text values are quote-doubled before being placed inside quoted literals;
            // l_secfile is inserted unquoted.
            secnum = escapeSqlText(secnum);
            specialty = escapeSqlText(specialty);
            dr_id = escapeSqlText(dr_id);
            oppefac_cd = escapeSqlText(oppefac_cd);

            // For CONSTAY filters, the pattern below looks for ADMIT.<column> references.
            if (masterDbf.ToUpper() == "CONSTAY")
                masterDbf = "ADMIT";

            // Matches, ignoring case and allowing flexible spacing, "(select drname.dr_no_ext from
            // drname where drname.dr_id = TABLE.col) = ''". Here col is one of dr_id, sec_dr_id,
            // adm_phys, att_phys, dsc_dr_id or anes_phys.
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"\(select drname.dr_no_ext from drname where drname.dr_id\s*=\s*" + masterDbf + @"\.(dr_id|sec_dr_id|adm_phys|att_phys|dsc_dr_id|anes_phys)\)\s*=\s*'\s*'", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

            System.Text.RegularExpressions.MatchCollection matches = rgx.Matches(numeratorSql);
            System.Text.RegularExpressions.Group group;
            bool aggregator_exists = false;
            string from;
            string to;
            string regex_drname;

            for (int i = 0; i < matches.Count; i++)
            {
                group = matches[i];
                aggregator_exists = false;
                from = "";
                to = "";
                regex_drname = "";
                // Matches returns only successful matches, so this branch runs for every match.
                if (group.Success)
                {
                    aggregator_exists = true;
                    // DEP, FAC, SEC and SPE each drop the "= ''" and test the doctor number with
                    // "in" against a set of doctors. DEP uses stfstatu rows with this l_secfile
                    // and facility. FAC uses every stfstatu doctor of the facility. SEC also
                    // requires the secnum. SPE uses primary-specialty rows in dr_spec.
                    if (measure_type == "DEP")
                    {
                        from = System.Text.RegularExpressions.Regex.Replace(matches[i].Value, @"=\s*'\s*'", "");
                        to = from + " in (select drname.dr_no_ext from drname where drname.dr_id in (select distinct dr_id from stfstatu where l_secfile = " + l_secfile + " and fac_cd = '" + oppefac_cd + "'))";
                    }
                    else if (measure_type == "FAC")
                    {
                        from = System.Text.RegularExpressions.Regex.Replace(matches[i].Value, @"=\s*'\s*'", "");
                        to = from + " in (select drname.dr_no_ext from drname where drname.dr_id in (select distinct dr_id from stfstatu where  fac_cd = '" + oppefac_cd + "'))";
                    }
                    else if (measure_type == "SEC")
                    {
                        from = System.Text.RegularExpressions.Regex.Replace(matches[i].Value, @"=\s*'\s*'", "");
                        to = from + " in (select drname.dr_no_ext from drname where drname.dr_id in (select distinct dr_id from stfstatu where secnum = '" + secnum + "' and l_secfile = " + l_secfile + " and fac_cd = '" + oppefac_cd + "'))";
                    }
                    else if (measure_type == "SPE")
                    {
                        from = System.Text.RegularExpressions.Regex.Replace(matches[i].Value, @"=\s*'\s*'", "");
                        to = from + " in (select drname.dr_no_ext from drname where drname.dr_id in (select distinct dr_id from dr_spec where primspec = 1 and specialty = '" + specialty + "' and fac_cd = '" + oppefac_cd + "' ))";
                    }
                    else
                    {
                        // Any other measure type, including an empty one, keeps the comparison.
                        // Removing the quotes leaves "(select ...) = ", which is then compared
                        // with the dr_no_ext of the record's own doctor; for dr_id 12 the
                        // condition ends "= (select drname.dr_no_ext from drname where dr_id =
                        // '12')".
                        from = matches[i].Value.ToString().Replace("'", "");
                        to = from + " (select drname.dr_no_ext from drname where dr_id = '" + dr_id + "') ";
                    }
                    // Escaping makes the parentheses and dots of the matched text literal.
                    // Regex.Replace rewrites every identical occurrence at once, so later matches
                    // with the same text find nothing left to change.
                    regex_drname = System.Text.RegularExpressions.Regex.Escape(matches[i].Value.Trim());
                    numeratorSql = System.Text.RegularExpressions.Regex.Replace(numeratorSql, regex_drname, to.Trim(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                }
            }

            // The date conditions always go on the end, after the rewritten filter.
            return numeratorSql + dateSql;
        }
        /// <summary>
        /// Maps a variable name to the column expression it sums. NM_XX and DT_XX names map to the
        /// joined checklist item's columns; any other name is looked up in rs_Field.
        /// </summary>
        protected string getFname(string vname)
        {
            try
            {
                if (vname.ToUpper().IndexOf("NM_XX") > -1)
                {
                    return " dci.number_response ";
                }
                else if(vname.ToUpper().IndexOf("DT_XX") > -1)
                {
                    return " dci.date_response ";
                }
                string sql = "select f_name from rs_Field where full_name ='" + escapeSqlText(vname) + "'";
                DataTable ds = oSQL.SimpleSelect(sql);
                if (ds.Rows.Count > 0)
                {
                    return ds.Rows[0]["f_name"].ToString().Trim();
                }
                return "";
            }
            catch (Exception Ex)
            {
                // Any exception, including a failed lookup, yields "", which makes the callers
                // skip the item.
                return "";
            }
        }
        /// <summary>
        /// Trims Sql to its FROM clause and returns a select list that yields one column, total. It
        /// returns "" when the field text cannot be parsed.
        /// </summary>
        protected string getFieldSql(ref string Sql, string f_name, string masterDbf)
        {
            try
            {
                string newSql = "";
                // A name without colons is summed directly; ISNULL turns an empty set into 0
                // instead of NULL.
                if (f_name.IndexOf(":") < 0)
                {
                    Sql = Sql.Substring(Sql.IndexOf("FROM " + masterDbf));
                    newSql = "SELECT ISNULL(SUM(" + f_name + "),0) as total  ";
                }
                else
                {
                    // Parses "#CK_NM_XX:'AB':Y2,3" into checklist code AB, item_order 2 and
                    // item_col_order 3. Any other number of colon-separated parts, or a different
                    // first part, returns "".
                    string[] Sp = f_name.Replace("#", "").Split(':');
                    //Sp[0] = CK_NM_XX, Sp[1] = Checklist Cd, Sp[2] = 1,2 
                    if (Sp.Length != 3 || Sp[0].ToUpper().Trim() != "CK_NM_XX")
                        return "";

                    Sp[1] = Sp[1].Replace("'", "");
                    Sp[2] = Sp[2].ToUpper().Replace("Y", "");

                    // If the last part has no comma, IndexOf returns -1 and Substring throws. The
                    // catch then returns "".
                    string vRow = Sp[2].Substring(0, Sp[2].IndexOf(","));
                    string vCol = Sp[2].Substring(Sp[2].IndexOf(",") + 1);

                    Sql = Sql.Substring(Sql.IndexOf("FROM " + masterDbf));

                    // Selects the number_response of the item at that row and column on a
                    // checklist with code AB.
                    string subSel = "select number_response from dr_Chk_items  "
                                     + "join dr_chk on dr_chk.link = dr_chk_items.l_dr_Chk  "
                                     + "join chklist on chklist.link = dr_chk.l_chklist and chklist.cd = '" + Sp[1] + "' "
                                     + "join chklist_items on chklist_items.l_chklist = chklist.link and chklist_items.link = dr_chk_items.l_chklist_items "
                                     + "and chklist_items.item_order = " + vRow + " and chklist_items.item_col_order = " + vCol;

                    // The double parentheses make SUM operate on the scalar subquery's value.
                    newSql = "SELECT SUM((" + subSel + ")) as total  ";
                }
                return newSql;
            }
            catch (Exception Ex)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the uppercased SQL of a stored filter. Only on the first request for a link does
        /// it call RSFilt.Execute, which needs oFilt to have been assigned by Calculate.
        /// </summary>
        public string getSql(int filterLink)
        {
            if (!filterSet.ContainsKey(filterLink))
            {
                string returnVal = oFilt.Execute(server, FiltdbInfo, filterLink, 4);
                // Drops the first and last colon-separated parts of the uppercased result and
                // rejoins the rest with ':'. "P:Q:R:S" gives "Q:R" and "P:Q:R" gives "Q". A
                // two-part "P:Q" keeps "Q", and a result with no colon makes Sp[1] throw.
                string[] Sp = returnVal.ToUpper().Split(':');
                string val = Sp[1];
                for (int i = 2; i < Sp.Length - 1; i++)
                {
                    val = val + ":" + Sp[i];
                }
                // The uppercased text is cached; Calculate's case-sensitive searches for "FROM " +
                // masterDbf depend on it.
                filterSet.Add(filterLink, val.ToString());
                return val.ToString();
            }
            else
                return filterSet[filterLink].ToString();
        }
        /// <summary>
        /// Like getFname, but it also knows CKDUEDATE and lets lookup errors propagate to the
        /// caller. It returns "" when rs_Field has no match.
        /// </summary>
        public string getVariableSql(string varName)
        {
            string retval = "";
            if (varName.ToUpper().IndexOf("NM_XX") > -1)
            {
                retval = " dci.number_response ";
                return retval;
            }else if (varName.ToUpper().IndexOf("DT_XX") > -1)
            {
                retval = " dci.date_response ";
                return retval;
            }
            else if (varName.ToUpper().IndexOf("CKDUEDATE") > -1)
            {
                // The aliases dci, c and ci exist only inside the EXISTS subquery Calculate wraps
                // around DT_XX and CKDUEDATE conditions.
                retval = " dbo.checkduedate(dci.l_dr_chk, c.cd, ci.item_order, ci.item_col_order) ";
                return retval;
            }
            string sql = "select f_name from rs_Field where full_name ='" + escapeSqlText(varName) + "'";
            DataTable ds = oSQL.SimpleSelect(sql);
            if (ds.Rows.Count > 0)
            {
                retval = ds.Rows[0]["f_name"].ToString().Trim();
            }
            return retval;


        }
        /// <summary>
        /// Recalculates every OPPE record reached by a stored filter whose master table is DRNAME
        /// or DR_CHK; for any other master table, or no rs_real row, it does nothing. Error stays
        /// true unless an exception escapes, and each Calculate result string is discarded, so
        /// per-record failures do not change the return value.
        /// </summary>
        public bool FiltCalculate(int link)
        {
            bool Error = true;
            try
            {
                string sql = "select masterDbf, table_name from rs_real where link = " + link;
                DataTable ds = oSQL.SimpleSelect(sql);
                if (ds.Rows.Count > 0)
                {
                    string table_name = ds.Rows[0]["table_name"].ToString().Trim();
                    string masterDbf = ds.Rows[0]["masterDbf"].ToString().Trim();
                    if (masterDbf.ToUpper() == "DRNAME")
                    {
                        // For DRNAME filters, the filter table's rows are doctors; every dr_chk of
                        // those doctors on an OPPE checklist is recalculated.
                        string cmdText = "select dr_chk.link from drname " +
                                 " join dr_chk on dr_chk.dr_id = drname.dr_id " +
                                 " join chklist on chklist.link = dr_chk.l_chklist and chklist.sch_type = 'OPPE' " +
                                 " where drname.link in (select link from " + table_name + ")";

                        DataTable opDs = oSQL.SimpleSelect(cmdText);
                        foreach (DataRow row in opDs.Rows)
                        {
                            Calculate(int.Parse(row["link"].ToString()));
                        }
                    }
                    else if (masterDbf.ToUpper() == "DR_CHK")
                    {
                        // For DR_CHK filters, the filter table's links are dr_chk records, limited
                        // to those on OPPE checklists.
                        string cmdText = "select dr_chk.link from  dr_chk  join chklist on chklist.link = dr_chk.l_chklist and chklist.sch_type = 'OPPE'  where dr_chk.link in (select link from " + table_name + ")";
                        DataTable opDs = oSQL.SimpleSelect(cmdText);
                        foreach (DataRow row in opDs.Rows)
                        {
                            Calculate(int.Parse(row["link"].ToString()));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Only a failure outside Calculate, such as in the lookup query or in int.Parse,
                // sets the result to false.
                Error = false;
            }

            return Error;
        }
        /// <summary>
        /// Doubles single quotes for use inside a T-SQL string literal, so O'Neil becomes O''Neil.
        /// Null becomes "".
        /// </summary>
        private static string escapeSqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// Normalises a comma-separated link list: empty entries are dropped and each entry is
        /// parsed as a long, so " 12, ,7" becomes "12,7". A non-numeric entry throws a
        /// FormatException, and an empty input gives "".
        /// </summary>
        private static string linkList(string value)
        {
            return string.Join(",", value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => long.Parse(s.Trim()).ToString()));
        }
        private double getStandardDeviation(List<double> doubleList)
        {
            if (doubleList.Count == 0)
                return 0;
            else
            {
                try
                {
                    double avg, sumOfDerivation = 0, result;
                    avg = doubleList.Average();
                    doubleList.ForEach(v => sumOfDerivation += Math.Pow(v, 2));
                    result = sumOfDerivation / doubleList.Count;
                    return Math.Sqrt(result - Math.Pow(avg, 2));
                }
                catch (Exception Ex)
                {
                    return 0;
                }
            }
        }
    }
}
