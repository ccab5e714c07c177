/*
 * Runs the physician directory search and renders the matches as HTML in returnTbl. On a request
 * with query parameters it builds a SELECT of distinct drname links joined to related tables;
 * BuildWhere adds conditions from the posted form fields and records the search in msl_hits, and
 * AddFilter adds a link filter configured for the html code. A request with no query parameters
 * reuses a result table kept in session. The matched links go to IncFunctions.GetReport for
 * rendering. When the html_ed settings turn paging on, the link list and paging settings are
 * stored in session, and later requests that carry a page number go straight to
 * DisplayPagedResults, which renders one slice with navigation controls. Every request, even a
 * failed one, ends by registering a script that rewires a Back button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using TelvaVan;
using System.Configuration;

namespace directory
{
    public class SearchListing : System.Web.UI.Page
    {
        /// <summary>
        /// HTML for the results area or the no-match message; GetReport fills it through ref,
        /// DisplayPagedResults splices paging controls into it, and it is protected so the markup
        /// can show it after DataBind.
        /// </summary>
        protected string returnTbl;
        protected bool AlphaResults;
        /// <summary>
        /// Set from IncFunctions.GetDCSIMGSRC before either branch runs; it stays empty only if the
        /// code before that call throws.
        /// </summary>
        protected string DCSIMGSRC = "";
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // One IncFunctions per request, built from the current Request; BuildWhere and
            // AddFilter receive it by ref, and it is used again after the try block for the
            // back-button script.
            IncFunctions common = new IncFunctions(Request);

            try
            {
                // PagedLinks ends up as a zero-based page index: absent gives -1, page=1 gives 0,
                // page=3 gives 2, and an unparsable value becomes -1 then -2, which, like page=0
                // (giving -1), falls through to a fresh search.
                int PagedLinks = -1;
                string PagedAlphaOrder = "";

                if (Request.QueryString["page"] != null)
                {
                    if (!int.TryParse(Request.QueryString["page"], out PagedLinks))
                    {
                        PagedLinks = -1;

                    }
                    PagedLinks--;
                }

                if (Request.QueryString["alpha"] != null)
                {
                    PagedAlphaOrder = common.Cleanse(Request.QueryString["alpha"]);

                    // Only ASC or DESC survive, in upper case, because the value is later
                    // concatenated into an ORDER BY clause; anything else, such as 'up', becomes
                    // empty, meaning no explicit order.
                    switch (PagedAlphaOrder.ToUpper())
                    {
                        case "ASC":
                            PagedAlphaOrder = "ASC";
                            break;
                        case "DESC":
                            PagedAlphaOrder = "DESC";
                            break;
                        default:
                            PagedAlphaOrder = "";
                            break;
                    }
                }

                SqlSelect oSqlSelect = new SqlSelect();
                // CreateSQLObject prepares oSqlSelect by ref before any query; every SimpleSelect
                // below, including those in BuildWhere, AddFilter and GetTopLink, uses this
                // instance.
                common.CreateSQLObject(ref oSqlSelect);
                DCSIMGSRC = common.GetDCSIMGSRC();

                // A page request is served from the link list stored by an earlier search; without
                // that session entry, for example after the session expires, the code runs a new
                // search instead.
                if (PagedLinks > -1 && Session["PagingProviderLinks"] != null)
                {
                    DisplayPagedResults(PagedLinks, PagedAlphaOrder);
                }
                else
                {
                    DataTable SearchData = null;
                    // With no query parameters at all, a result table kept in session under
                    // searchresults is reused; if that entry is absent, SearchData is null and the
                    // Rows access below throws, which the catch logs.
                    if (Request.QueryString.Count == 0)
                    {
                        SearchData = (DataTable)Session["searchresults"];
                    }
                    else
                    {
                        StringBuilder sbSQL = new StringBuilder();
                        // DISTINCT collapses the duplicate rows that the one-to-many left joins
                        // produce, so each physician link appears once.
                        sbSQL.AppendLine("SELECT DISTINCT drname.link FROM drname");
                        sbSQL.AppendLine("LEFT JOIN dr_spec ON drname.dr_id = dr_spec.dr_id");
                        sbSQL.AppendLine("LEFT JOIN stfstatu ON drname.dr_id = stfstatu.dr_id");
                        sbSQL.AppendLine("LEFT JOIN address1 ON drname.dr_id = address1.dr_id");
                        sbSQL.AppendLine("LEFT JOIN sf_doci ON drname.dr_id = sf_doci.dr_id");
                        sbSQL.AppendLine("LEFT JOIN train ON drname.dr_id = train.dr_id");
                        sbSQL.AppendLine("LEFT JOIN educate ON drname.dr_id = educate.dr_id");
                        sbSQL.AppendLine("LEFT JOIN dr_expert ON drname.dr_id = dr_expert.dr_id");
                        // The dr_lan join is added only for version 4.1 or later, matching the
                        // same version test in BuildWhere's language filter; otherwise an empty
                        // line is appended.
                        sbSQL.AppendLine(common.GetVersion() >= 4.1f ? "LEFT JOIN dr_lan ON drname.dr_id = dr_lan.dr_id" : "");
                        string where = string.Empty;
                        // BuildWhere and AddFilter append to the same where string, each condition
                        // starting with ' and '; BuildWhere also writes the msl_hits record before
                        // the select runs.
                        BuildWhere(ref oSqlSelect, ref where, ref common);
                        AddFilter(ref oSqlSelect, ref where, "l_drFilter", ref common);
                        // WHERE 1 = 1 lets the appended ' and ...' conditions attach unchanged;
                        // with an empty where string every physician link is returned.
                        sbSQL.AppendLine("WHERE 1 = 1 " + where);
                        SearchData = oSqlSelect.SimpleSelect(sbSQL.ToString());
                    }
                    // Results render only when rows exist and the brand check passes; rows with a
                    // failed brand check fall through to the not-found messages below.
                    if (SearchData.Rows.Count > 0 && common.CheckSystemBrand())
                    {
                        string sqlIN = string.Empty;
                        // The html_code app setting selects the html_ed row; if the setting is
                        // missing, ToString throws and the catch logs it.
                        string eCode = ConfigurationSettings.AppSettings["html_code"].ToString().Trim();

                        // Get HTML EDIT SETTINGS FOR THIS CODE
                        StringBuilder sbHtmlED = new StringBuilder();
                        sbHtmlED = new StringBuilder();
                        sbHtmlED.AppendLine("SELECT PagedResults,PagedResultsSize,PagedResultsControls,UsePrintOption,UseEmailOption ");
                        sbHtmlED.AppendLine("FROM html_ed ");
                        sbHtmlED.AppendLine("WHERE cd = '" + eCode + "' ");

                        // Query the editor table for the HTML template info.
                        DataTable Eml = oSqlSelect.SimpleSelect(sbHtmlED.ToString());

                        // Set Defaults
                        bool PagedResults = false, UsePrintOption = false, UseEmailOption = false;
                        // Defaults apply when html_ed has no row for the code: unpaged, page size
                        // 10, no control markup, and the print and email session flags left as
                        // they were.
                        int PagedResultsSize = 10;
                        String PagedResultsControls = "";


                        List<string> PagingProviderLinks = null;
                        if (Eml.Rows.Count > 0)
                        {
                            // Field<bool> and Field<int> throw if these columns hold NULL, and the
                            // catch then logs the error.
                            PagedResults = Eml.Rows[0].Field<bool>("PagedResults");
                            PagedResultsSize = Eml.Rows[0].Field<int>("PagedResultsSize");
                            PagedResultsControls = Eml.Rows[0]["PagedResultsControls"].ToString().Trim();
                            UsePrintOption = Eml.Rows[0].Field<bool>("UsePrintOption");
                            UseEmailOption = Eml.Rows[0].Field<bool>("UseEmailOption");

                            // Print and email flags are stored in session under these names here,
                            // and again under Paged-prefixed names when paging is on.
                            Session["UsePrintOption"] = UsePrintOption;
                            Session["UseEmailOption"] = UseEmailOption;
                        }

                        string order_str = "";
                        if (PagedAlphaOrder != "")
                        {
                            // Sorts by last name; at this point PagedAlphaOrder can only be ASC,
                            // DESC or empty.
                            order_str = "Order by DRNAME.dr_lname " + PagedAlphaOrder;
                        }
                        string pagedLinks_tmp = "";

                        // CreateSqlIn turns the matched links into the IN list for GetReport;
                        // GetReport renders returnTbl and puts a value in pagedLinks_tmp, which
                        // replaces sqlIN as the input to CreatePagedSqlIn.
                        sqlIN = common.CreateSqlIn(ref SearchData);
                        common.GetReport("l_searchResultsDr", sqlIN, "DRNAME", GetTopLink(ref oSqlSelect), "DRNAME", ref returnTbl, "", order_str, out pagedLinks_tmp, false, false);
                        sqlIN = pagedLinks_tmp;

                        // With paging on, DisplayPagedResults(0, ...) re-renders returnTbl as the
                        // first page unless it returns early; without paging, the full output of
                        // the GetReport call above is what the page shows.
                        if (PagedResults)
                        {
                            PagingProviderLinks = new List<string>();
                            // CreatePagedSqlIn fills PagingProviderLinks by ref from the GetReport
                            // output, using the page size and a start of 0; later page requests
                            // read this list, not sqlIN.
                            sqlIN = common.CreatePagedSqlIn(ref PagingProviderLinks, sqlIN, PagedResultsSize, 0);

                            // All paging state is kept in session, so a later request with only
                            // page and alpha in its query string can rebuild the view in
                            // DisplayPagedResults.
                            Session["PagingProviderLinks"] = PagingProviderLinks;
                            Session["PagedResults"] = PagedResults;
                            Session["PagedResultsSize"] = PagedResultsSize;
                            Session["PagedResultsControls"] = PagedResultsControls;
                            Session["PagedAlphaOrder"] = PagedAlphaOrder;
                            Session["PagedUsePrintOption"] = UsePrintOption;
                            Session["PagedUseEmailOption"] = UseEmailOption;
                            DisplayPagedResults(0, PagedAlphaOrder);
                        }
                    }
                    else if (!common.GetLanguageSettings())
                    {
                        returnTbl = "<label class='notFound'>No Physicians matching your search criteria were found.</label>";
                        returnTbl += "<br /><br /><input type='button' value='New Search' onclick='javascript:document.location.href=\"PhysicianSearch.aspx\"' />";
                    }
                    else
                    {
                        returnTbl = "<label class='notFound'>No se encontraron correspondencias. Por favor busque de nuevo.</label>";
                        returnTbl += "<br /><br /><input type='button' value='Nueva búsqueda' onclick='javascript:document.location.href=\"PhysicianSearch.aspx\"' />";
                    }
                    // DataBind runs here for every request that does not use the page branch,
                    // including after DisplayPagedResults(0, ...) has already bound once; the page
                    // branch binds only inside DisplayPagedResults.
                    DataBind();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the search is logged with its message and stack trace joined by
                // HTML breaks, and the request carries on, so the back-button script below is
                // still registered.
                common.logError("An Error Occurred: " + ex.Message + "<br /><br />" + ex.StackTrace);
            }
            StringBuilder string1 = new StringBuilder();
            String settings = common.GetPageSettings();
            // The result of CheckOption for page setting 20 decides what the Back button does.
            bool option27 = common.CheckOption(20, ref settings);

            // The script runs on window load, scans every input element and rewires the first
            // button whose value is exactly 'Back'; the return after that assignment ends the
            // scan, so any later Back buttons keep their own handlers.
            string1.AppendLine("window.onload = function() {");
            string1.AppendLine("    var inputs = document.getElementsByTagName('input');");
            string1.AppendLine("    for (var index = 0; index < inputs.length; index++) {");
            string1.AppendLine("        if (inputs[index].type == 'button' && inputs[index].value == 'Back') {");
            string1.AppendLine("            inputs[index].onclick = function() {");

            // With the option set, Back goes straight to physiciansearch.aspx; otherwise it steps
            // back in the browser history.
            if (option27)
            {
                string1.AppendLine("                window.location.href = 'physiciansearch.aspx';");
            }
            else
            {
                string1.AppendLine("                history.back();");
            }

            string1.AppendLine("            }");
            string1.AppendLine("            return;");
            string1.AppendLine("        }");
            string1.AppendLine("    }");
            string1.AppendLine("}");
            // The true argument makes ASP.NET wrap the text in script tags, and the fixed key
            // means the script is registered only once per page type.
            ClientScript.RegisterStartupScript(this.GetType(), "backbuttonstartupscript", string1.ToString(), true);
        }

        /// <summary>
        /// Builds a comma-separated list from the int link column; for example, links 5 and 9 give
        /// '5,9' once the trailing comma is removed. With an empty table there is no comma, so
        /// Remove(-1, 1) throws ArgumentOutOfRangeException, and a NULL link makes Field&lt;int&gt;
        /// throw.
        /// </summary>
        private string SessionCreateSqlIn(DataTable SessionSearchData)
        {
            string retString = "";
            foreach (DataRow rowData in SessionSearchData.Rows)
            {
                retString += rowData.Field<int>("link").ToString() + ",";
            }
            retString = retString.Remove(retString.LastIndexOf(","), 1);
            return retString;
        }

        /// <summary>
        /// Renders one page of a stored search: it rebuilds the link order kept in session, slices
        /// it by page, renders the slice through GetReport and wraps it in paging controls. It
        /// relies on the session keys Page_Load writes, and PageID is zero-based.
        /// </summary>
        private void DisplayPagedResults(int PageID, String PageAlphaOrder)
        {
            IncFunctions common = new IncFunctions(Request);

            // Every early return leaves returnTbl as it was, so the page shows whatever it already
            // held.
            if (!common.CheckSystemBrand())
            {
                return;
            }

            SqlSelect oSqlSelect = new SqlSelect();
            common.CreateSQLObject(ref oSqlSelect);

            List<string> PagingProviderLinks = (List<string>)Session["PagingProviderLinks"];
            // Choosing a sort different from the stored one resets to the first page and stores
            // the new sort; an empty order rebuilds the list without a sort argument and leaves
            // the stored sort untouched.
            if (PageAlphaOrder != "")
            {
                if ((string)Session["PagedAlphaOrder"] != PageAlphaOrder)
                {
                    PageID = 0;
                    Session["PagedAlphaOrder"] = PageAlphaOrder;
                }
                PagingProviderLinks = common.RebuildSortOrder(oSqlSelect, PagingProviderLinks, PageAlphaOrder);
            }
            else
            {
                PagingProviderLinks = common.RebuildSortOrder(oSqlSelect, PagingProviderLinks);
            }

            // These unboxing casts assume the session entries Page_Load stores together with
            // PagingProviderLinks; if an entry is missing, the cast throws.
            bool PagedResults = (bool)Session["PagedResults"];
            int PagedResultsSize = (int)Session["PagedResultsSize"];
            string PagedResultsControls = (string)Session["PagedResultsControls"];

            string sqlIN = "";
            string pagedControlLinks = "";

            // This null check comes after RebuildSortOrder, so that method is given the list even
            // when it is null.
            if (PagingProviderLinks == null)
            {
                return;
            }
            // Page sizes outside 0 to 1000 stop rendering; a size of 0 passes this check and gives
            // an offset of 0 for every page.
            if (PagedResultsSize < 0 || PagedResultsSize > 1000)
            {
                return;
            }

            if (!PagedResults)
            {
                sqlIN = common.ViewCompleteSqlIn(ref PagingProviderLinks);
            }
            else
            {
                // The slice starts at PageID * PagedResultsSize: with size 10, page=3 in the query
                // gives PageID 2 and an offset of 20.
                sqlIN = common.ViewPagedSqlIn(ref PagingProviderLinks, PagedResultsSize, PageID * PagedResultsSize);
            }

            // 'Error' is treated as a failure marker from the IN-list builders; rendering stops
            // and returnTbl is left unchanged.
            if (sqlIN == "Error")
            {
                return;
            }

            string order_str = "";

            if (PageAlphaOrder != "")
            {
                order_str = "ORDER BY DRNAME.DR_LNAME " + PageAlphaOrder;
            }

            // CreatePagedLinks receives the current page, size and sort plus the control setting
            // from html_ed, and its output is inserted twice below.
            pagedControlLinks = common.CreatePagedLinks(ref PagingProviderLinks, PagedResultsSize, PageID, PageAlphaOrder, PagedResultsControls);
            string pagedLinks_tmp = "";

            // Unlike the first render in Page_Load, this call passes 'LastName' and ignores the
            // pagedLinks_tmp output.
            common.GetReport("l_searchResultsDr", sqlIN, "DRNAME", GetTopLink(ref oSqlSelect), "DRNAME", ref returnTbl, "LastName", order_str, out pagedLinks_tmp, false, false);
            common.GetButtonText(ref returnTbl);

            // The controls go just before the first container table and again at the end, so they
            // appear above and below the results; if GetReport's HTML lacks that exact tag, pos is
            // -1 and Substring throws.
            int pos = returnTbl.IndexOf("<table id='container' class='container'>");
            returnTbl = returnTbl.Substring(0, pos) + pagedControlLinks + returnTbl.Substring(pos);
            returnTbl += pagedControlLinks;

            DataBind();
        }

        /// <summary>
        /// Accepts digits with an optional decimal point in the invariant culture: '30' and '12.5'
        /// pass, while '-3', ' 5', '1,000' and '' fail because no sign, whitespace or group
        /// separator is allowed. Values that pass are concatenated into BuildWhere's SQL without
        /// quotes.
        /// </summary>
        private static bool IsNumeric(string text)
        {
            double number;
            return double.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Appends conditions from the posted form fields to where and, in the same pass, builds
        /// and runs an insert of the search terms into msl_hits. The value list must line up with
        /// the column list: each logged field adds exactly one value with a trailing comma, zip
        /// adds two, and interest closes the list with ')'.
        /// </summary>
        private void BuildWhere(ref SqlSelect oSqlSelect, ref string where, ref IncFunctions common)
        {
            if (!common.CheckSystemBrand())
            {
                return;
            }

            DataTable rData;
            DataRow rowData;
            // Four fixed values (date, time, page name and facility) start the list; sixteen more
            // follow from the fields below, or seventeen when facudf1 exists.
            string httplinked = "insert into msl_hits(dte,time,page,fac_cd,specialty,location,medgroup,insurance,educate,language,ethnic,gender, age1,age2,zip,zipradius,wends,weves,wdays,interest) values( CONVERT(varchar(10),GETDATE(),101), CONVERT(varchar(8),GETDATE(),108),'PhysicianSearch','" + common.GetFacilitySettings() + "', ";

            bool facudf = false;
            // The facudf1 column is looked up in INFORMATION_SCHEMA so that the insert names it,
            // and logs a value for it, only where the table has it.
            String sql = "SELECT * FROM  INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'MSL_HITS' AND [COLUMN_NAME] = 'facudf1'";
            DataTable data = oSqlSelect.SimpleSelect(sql);

            if (data.Rows.Count > 0)
            {
                facudf = true;
            }

            if (facudf)
            {
                httplinked = "insert into msl_hits(dte,time,page,fac_cd,specialty,facudf1,location,medgroup,insurance,educate,language,ethnic,gender, age1,age2,zip,zipradius,wends,weves,wdays,interest) values( CONVERT(varchar(10),GETDATE(),101), CONVERT(varchar(8),GETDATE(),108),'PhysicianSearch','" + common.GetFacilitySettings() + "', ";
            }

            string value = "";
            if (common.GetFormAttribute(Request, "specSearch") != null)
            {
                value = common.GetFormAttribute(Request, "specSearch");
                // The specialty filter also requires dr_spec.Refer = 1, so only specialty rows
                // with that flag match.
                if (value != "")
                {
                    where += " and dr_spec.specialty = '" + common.Cleanse(value) + "' and dr_spec.Refer = 1 ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            // The facility field always filters when it is filled in, but is logged only when
            // facudf1 exists, which keeps the value count equal to the column count.
            if (common.GetFormAttribute(Request, "facudfSearch") != null)
            {
                value = common.GetFormAttribute(Request, "facudfSearch");
                if (value != "")
                {
                    where += " and stfstatu.udf1 = '" + common.Cleanse(value) + "' ";
                    if (facudf)
                        httplinked += "'" + common.Cleanse(value) + "',";
                }
                else if (facudf)
                    httplinked += "'',";
            }
            else if (facudf)
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "locSearch") != null)
            {
                value = common.GetFormAttribute(Request, "locSearch");
                if (value != "")
                {
                    where += " and address1.loc_code = '" + common.Cleanse(value) + "' ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "medGroupSearch") != null)
            {
                value = common.GetFormAttribute(Request, "medGroupSearch");
                if (value != "")
                {
                    where += " and sf_doci.l_sf_medg = '" + common.Cleanse(value) + "' ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "insuranceSearch") != null)
            {
                value = common.GetFormAttribute(Request, "insuranceSearch");
                if (value != "")
                {
                    // Insurance filters only when the value is numeric, because it is compared
                    // without quotes; a non-numeric value is still logged but adds no condition.
                    if (IsNumeric(common.Cleanse(value)))
                        where += " and sf_doci.l_sf_ins = " + common.Cleanse(value) + " ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            // Affiliation filters on train.cd but writes no msl_hits value, since the insert has
            // no column for it.
            if (common.GetFormAttribute(Request, "Affiliation") != null)
            {
                value = common.GetFormAttribute(Request, "Affiliation");
                if (value != "")
                {
                    where += " and train.cd = '" + common.Cleanse(value) + "' ";
                }
            }

            if (common.GetFormAttribute(Request, "educationSearch") != null)
            {
                value = common.GetFormAttribute(Request, "educationSearch");
                if (value != "")
                {
                    where += " and educate.cd = '" + common.Cleanse(value) + "' ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "languageList") != null)
            {
                value = common.GetFormAttribute(Request, "languageList");
                if (value != "")
                {
                    // Version 4.1 and later match dr_lan.lan_cd through the join Page_Load adds
                    // for the same version; older versions compare the Request.Form value against
                    // the four f_lang columns.
                    if (common.GetVersion() >= 4.1f)
                    {
                        where += " and dr_lan.lan_cd = '" + common.Cleanse(value) + "' ";
                    }
                    else
                    {
                        where += " and (drname.f_lang1 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "' or drname.f_lang2 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "'";
                        where += " or drname.f_lang3 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "' or drname.f_lang4 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "') ";
                    }
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "ethnicList") != null)
            {
                value = common.GetFormAttribute(Request, "ethnicList");
                if (value != "")
                {
                    where += " and drname.ethnic = '" + common.Cleanse(value) + "' ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            // First and last names match as substrings through LIKE '%value%', and neither is
            // logged.
            if (common.GetFormAttribute(Request, "fNameSearch") != null)
            {
                value = common.GetFormAttribute(Request, "fNameSearch");
                if (value != "")
                {
                    where += " and drname.dr_fname like '%" + common.Cleanse(value) + "%' ";
                }
            }

            if (common.GetFormAttribute(Request, "lNameSearch") != null)
            {
                value = common.GetFormAttribute(Request, "lNameSearch");
                if (value != "")
                {
                    where += " and drname.dr_lname like '%" + common.Cleanse(value) + "%' ";
                }
            }

            if (common.GetFormAttribute(Request, "genderList") != null)
            {
                value = common.GetFormAttribute(Request, "genderList");
                if (value != "")
                {
                    where += " and drname.gender = '" + common.Cleanse(value) + "' ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            // Both range fields are ages in years: fromRange 30 keeps birthdates earlier than 30
            // years ago and toRange 50 keeps those later than 50 years ago, so together they
            // select ages 30 to 50.
            if (common.GetFormAttribute(Request, "fromRange") != null)
            {
                value = common.GetFormAttribute(Request, "fromRange");
                if (value != "")
                {
                    if (IsNumeric(common.Cleanse(value)))
                        where += " and drname.birthdate < DATEADD(year, -" + common.Cleanse(value) + ", GETDATE()) ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "toRange") != null)
            {
                value = common.GetFormAttribute(Request, "toRange");
                if (value != "")
                {
                    if (IsNumeric(common.Cleanse(value)))
                        where += " and drname.birthdate > DATEADD(year, -" + common.Cleanse(value) + ", GETDATE()) ";
                    httplinked += "'" + common.Cleanse(value) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            // Zip filtering needs a numeric radius and a zip that exists in zipcodes; otherwise no
            // condition is added, but zip and radius are still logged so the zip and zipradius
            // columns each get a value.
            if (common.GetFormAttribute(Request, "zipText") != null)
            {
                value = common.GetFormAttribute(Request, "zipText");
                if (value != "")
                {
                    string zip_val = common.Cleanse(value);
                    string radius_val = common.Cleanse(common.GetFormAttribute(Request, "radiusText"));

                    if (zip_val != "" && radius_val != "" && IsNumeric(radius_val))
                    {
                        rData = oSqlSelect.SimpleSelect("select lati, long from zipcodes where zip = '" + zip_val + "'");
                        if (rData.Rows.Count > 0)
                        {
                            // Keeps address zips where 60 times the square root of the summed
                            // squared latitude and longitude differences from the entered zip is
                            // at most the radius.
                            rowData = rData.Rows[0];
                            where += " and address1.zip in (select zip from zipcodes where ((60 * Sqrt(power((" + rowData["lati"].ToString().Trim() + " - lati), 2)  + power((" + rowData["long"].ToString().Trim() + " - long),2))) <= " + radius_val + "))";
                        }
                    }
                    httplinked += "'" + common.Cleanse(value) + "',";
                    httplinked += "'" + common.Cleanse(common.GetFormAttribute(Request, "radiusText")) + "',";
                }
                else
                {
                    httplinked += "'',";
                    httplinked += "'',";
                }
            }
            else
            {
                httplinked += "'',";
                httplinked += "'',";
            }

            if (common.GetFormAttribute(Request, "weekendSearch") != null)
            {
                // A checked box posts 'on'; Replace turns it into '1', so the filter becomes
                // address1.weekend = 1 and '1' is logged. Replace changes every 'on' in the value,
                // and a result that is not numeric is logged without filtering.
                string wends = common.GetFormAttribute(Request, "weekendSearch");
                if (wends != "")
                {
                    if (IsNumeric(common.Cleanse(wends.Replace("on", "1"))))
                        where += " and address1.weekend = " + common.Cleanse(wends.Replace("on", "1")) + " ";
                    httplinked += "'" + common.Cleanse(wends.Replace("on", "1")) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "eveningSearch") != null)
            {
                // Evenings use the same 'on' to '1' mapping as the weekend field.
                string evens = common.GetFormAttribute(Request, "eveningSearch");
                if (evens != "")
                {
                    if (IsNumeric(common.Cleanse(evens.Replace("on", "1"))))
                        where += " and address1.evenings =" + common.Cleanse(evens.Replace("on", "1")) + " ";
                    httplinked += "'" + common.Cleanse(evens.Replace("on", "1")) + "',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "weekdaySearch") != null)
            {
                string wkdays = common.GetFormAttribute(Request, "weekdaySearch");
                // Only a value of exactly 'on' counts: it keeps physicians with hours on any
                // weekday from Monday to Friday and logs '1', while any other value logs an empty
                // string.
                if (common.Cleanse(wkdays) == "on")
                {
                    where += " and (address1.mon_hrs > 0 or address1.tues_hrs > 0 or address1.wednes_hrs > 0 or address1.thurs_hrs > 0 or address1.fri_hrs > 0) ";
                    httplinked += "'1',";
                }
                else
                    httplinked += "'',";
            }
            else
                httplinked += "'',";

            if (common.GetFormAttribute(Request, "interestSearch") != null)
            {
                value = common.GetFormAttribute(Request, "interestSearch");
                if (value != "")
                {
                    where += " and dr_expert.expertise = '" + common.Cleanse(value) + "' ";
                    // Interest is the last column, so each branch ends the values list with ')'.
                    httplinked += "'" + common.Cleanse(value) + "')";
                }
                else
                    httplinked += "'')";
            }
            else
                httplinked += "'')";

            // The insert runs on every call that passes the brand check and before the search
            // itself, so searches with no matches are logged too.
            oSqlSelect.Insert_Record(common.GetServerString(), common.GetDatabaseString(), httplinked);
        }

        /// <summary>
        /// Returns the link of whichever drname row SELECT TOP 1 yields, for use as an argument to
        /// GetReport; with an empty table it writes an error and ends the response.
        /// </summary>
        private string GetTopLink(ref SqlSelect oSqlSelect)
        {
            DataTable rData;
            string linkVal = "";
            rData = oSqlSelect.SimpleSelect("select top 1 link from drname");
            if (rData.Rows.Count > 0)
            { linkVal = rData.Rows[0]["link"].ToString().Trim(); }
            else
            {
                Response.Write("Error: No records in the drname table");
                Response.End();
            }
            return linkVal;
        }

        /// <summary>
        /// Adds a link filter configured for the html code. The column named by filtField in
        /// html_ed holds a filter number, which RSFilt.Execute runs with the connection details
        /// plus the row's l_syslogin. The text between the first and second colon of its result
        /// becomes the IN list: for 'a:12,15:b' the condition is ' and drname.link in (12,15)'.
        /// </summary>
        private void AddFilter(ref SqlSelect oSqlSelect, ref string where, string filtField, ref IncFunctions common)
        {
            DataTable rData;
            string filtStr = "";
            int pl_pos = 0;

            rData = oSqlSelect.SimpleSelect("select " + filtField.Trim() + " as filtField, l_syslogin from html_ed where cd = '" + common.htmlCode + "'");
            if (rData.Rows.Count > 0)
            {
                RennoZa.RSFilt oRSFilt = new RennoZa.RSFilt();
                filtStr = oRSFilt.Execute(common.GetServerString(), common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" + rData.Rows[0]["l_syslogin"].ToString().Trim(), int.Parse(rData.Rows[0]["filtField"].ToString().Trim()), 4);
                pl_pos = filtStr.IndexOf(":") + 1;
                // A result with fewer than two colons gives a negative length, and Substring
                // throws; a non-numeric filter number makes int.Parse throw before this point.
                filtStr = "(" + filtStr.Substring(pl_pos, filtStr.IndexOf(":", pl_pos) - pl_pos) + ")";
                where += " and drname.link in " + filtStr;
            }
            else
            {
                // With no html_ed row the message is written, but the search continues without
                // this filter.
                Response.Write("Error: Please setup the filter setting in mellavex");
            }
        }

        /// <summary>
        /// InitializeComponent runs before base.OnInit, so anything it sets up is in place before
        /// the base page's Init processing; here it is empty.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }
    }
}
