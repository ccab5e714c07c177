/*
 * Runs a physician search from posted form fields and renders the matching doctors as report HTML
 * in returnTbl, with optional paging. Page_Load chooses between two paths. If a page number is
 * requested and paging links are already in session, it renders that page through
 * DisplayPagedResults. Otherwise it gathers doctor links, either from a session table or from a
 * new query. BuildWhere and AddFilter supply that query's conditions, and BuildWhere also logs the
 * search into msl_hits. The first full search reads its display settings from html_ed and stores
 * the paging state in session for later page requests. Every path through Page_Load ends by wiring
 * the Back button script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Data;

using RennoZa;
using TelvaVan;
using PhysicianReferral;

namespace directory
{
    public class SearchListing_mobile : System.Web.UI.Page
    {

        /// <summary>
        /// Holds the result HTML. GetReport writes it by ref, the not-found branch writes a
        /// message, and DisplayPagedResults splices paging links into it before DataBind.
        /// </summary>
        protected string returnTbl;
        protected bool AlphaResults;
        protected HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            IncFunctions common = new IncFunctions(Request);

            try
            {
                // A value of -1 means no page was requested, which sends the request down the
                // full-search path.
                int pageID = -1;
                string pageAlphaOrder = "";

                if (Request.QueryString["page"] != null)
                {
                    // The "page" query value is 1-based and is turned into a 0-based index. For
                    // example, page=3 becomes 2. Unparsable text gives -1 and then -2, and page=0
                    // gives -1; both fall back to a full search.
                    if (!Int32.TryParse(Request.QueryString["page"], out pageID))
                    {
                        pageID = -1;
                    }
                    pageID--;

                }
                if (Request.QueryString["alpha"] != null)
                {
                    pageAlphaOrder = common.Cleanse(Request.QueryString["alpha"]);
                    // Only "ASC" or "DESC" (matched without regard to case) survive, so only those
                    // two tokens are ever appended to an ORDER BY clause. Any other value becomes
                    // "", meaning no sort.
                    switch (pageAlphaOrder.ToUpper())
                    {
                        case "ASC":
                            pageAlphaOrder = "ASC";
                            break;
                        case "DESC":
                            pageAlphaOrder = "DESC";
                            break;
                        default:
                            pageAlphaOrder = "";
                            break;
                    }
                }

                SqlSelect oSqlSelect = new SqlSelect();
                // The SqlSelect is configured here before any query runs. It is then shared by ref
                // with BuildWhere, AddFilter and GetTopLink.
                common.CreateSQLObject(ref oSqlSelect);

                // Paging needs both a valid page index and the link list saved by an earlier full
                // search. If either is missing, the search runs again.
                if (pageID > -1 && Session["PagingProviderLinks"] != null)
                {
                    DisplayPagedResults(pageID, pageAlphaOrder);

                }
                else
                {

                    DataTable searchresults = null;
                    // With no query string at all, the result table stored earlier in session is
                    // reused instead of querying.
                    if (Request.QueryString.Count == 0)
                    {
                        searchresults = (DataTable)Session["searchresults"];
                    }
                    else
                    {
                        // The LEFT JOINs make every filtered table visible to the WHERE conditions
                        // that BuildWhere appends. DISTINCT collapses the duplicate links that
                        // one-to-many joins produce.
                        StringBuilder sqlBuilderHeader = new StringBuilder();
                        sqlBuilderHeader.AppendLine("SELECT DISTINCT drname.link FROM drname");
                        sqlBuilderHeader.AppendLine("LEFT JOIN dr_spec ON drname.dr_id = dr_spec.dr_id");
                        sqlBuilderHeader.AppendLine("LEFT JOIN stfstatu ON drname.dr_id = stfstatu.dr_id");
                        sqlBuilderHeader.AppendLine("LEFT JOIN address1 ON drname.dr_id = address1.dr_id");
                        sqlBuilderHeader.AppendLine("LEFT JOIN sf_doci ON drname.dr_id = sf_doci.dr_id");
                        sqlBuilderHeader.AppendLine("LEFT JOIN train ON drname.dr_id = train.dr_id");
                        sqlBuilderHeader.AppendLine("LEFT JOIN educate ON drname.dr_id = educate.dr_id");
                        sqlBuilderHeader.AppendLine("LEFT JOIN dr_expert ON drname.dr_id = dr_expert.dr_id");
                        // dr_lan is joined only from version 4.1 on, matching BuildWhere, which
                        // filters on dr_lan.lan_cd for those versions and on drname.f_lang1 to
                        // f_lang4 otherwise.
                        sqlBuilderHeader.AppendLine(common.GetVersion() >= 4.1f ? "LEFT JOIN dr_lan ON drname.dr_id = dr_lan.dr_id" : "");

                        // Each filter appends text starting with " and ". The "WHERE 1 = 1" prefix
                        // keeps the SQL valid when no filter applies. With only a specialty
                        // chosen, the clause reads "WHERE 1 = 1  and dr_spec.specialty = '...' and
                        // dr_spec.Refer = 1".
                        string where = string.Empty;
                        BuildWhere(ref oSqlSelect, ref where, ref common);
                        // Adds the drname.link restriction configured in the html_ed column
                        // l_drFilter.
                        AddFilter(ref oSqlSelect, ref where, "l_drFilter", ref common);

                        sqlBuilderHeader.AppendLine("WHERE 1 = 1 " + where);

                        searchresults = oSqlSelect.SimpleSelect(sqlBuilderHeader.ToString());
                    }

                    // The report is built only when rows exist and CheckSystemBrand passes.
                    // Otherwise the not-found message is shown.
                    if (searchresults.Rows.Count > 0 && common.CheckSystemBrand())
                    {
                        string sqlIn = string.Empty;

                        // The html_code_mobile app setting selects which html_ed row supplies the
                        // display settings below.
                        string html_code = ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim();
                        StringBuilder sqlBuilder = new StringBuilder();

                        sqlBuilder = new StringBuilder();
                        sqlBuilder.AppendLine("SELECT PagedResults,PagedResultsSize,PagedResultsControls,UsePrintOption,UseEmailOption ");
                        sqlBuilder.AppendLine("FROM html_ed ");
                        sqlBuilder.AppendLine("WHERE cd = '" + html_code + "' ");
                        DataTable CatInfo = oSqlSelect.SimpleSelect(sqlBuilder.ToString());

                        //PAGED RESULTS 
                        Boolean bPagedResults = false;
                        Boolean bUsePrintOption = false;
                        Boolean bUseEmailOption = false;
                        // These defaults (no paging, 10 per page, no print or email) apply when no
                        // html_ed row matches.
                        Int32 iPagedResultsSize = 10;
                        String strPagedResultsControls = "";
                        List<string> PagingProviderLinks = null;
                        if (CatInfo.Rows.Count > 0)
                        {
                            // Field<bool> and Field<int> need non-null column values. A DBNull
                            // here throws, and the load ends in the catch block.
                            bPagedResults = CatInfo.Rows[0].Field<bool>("PagedResults");
                            iPagedResultsSize = CatInfo.Rows[0].Field<int>("PagedResultsSize");
                            strPagedResultsControls = CatInfo.Rows[0]["PagedResultsControls"].ToString().Trim();
                            bUsePrintOption = CatInfo.Rows[0].Field<bool>("UsePrintOption");
                            bUseEmailOption = CatInfo.Rows[0].Field<bool>("UseEmailOption");

                            // These session keys are separate from the Paged* copies stored below
                            // when paging is on.
                            Session["UsePrintOption"] = bUsePrintOption;
                            Session["UseEmailOption"] = bUseEmailOption;
                        }
                        string orderby = "";
                        if (pageAlphaOrder != "")
                        {
                            orderby = "Order by DRNAME.dr_lname " + pageAlphaOrder;
                        }

                        string temp = "";
                        // The first GetReport call renders into returnTbl and hands back through
                        // temp a new sqlIn. That value replaces the one built from searchresults
                        // and feeds the paging step.
                        sqlIn = common.CreateSqlIn(ref searchresults);

                        common.GetReport("l_searchResultsDr", sqlIn, "DRNAME", GetTopLink(ref oSqlSelect), "DRNAME", ref returnTbl, "", orderby, out temp, false, false);

                        sqlIn = temp;

                        // When paging is enabled, CreatePagedSqlIn fills PagingProviderLinks by
                        // ref using the page size and a starting offset of 0.
                        if (bPagedResults)
                        {
                            PagingProviderLinks = new List<string>();
                            sqlIn = common.CreatePagedSqlIn(ref PagingProviderLinks, sqlIn, iPagedResultsSize, 0);
                            //Store Initial Information in Session
                            Session["PagingProviderLinks"] = PagingProviderLinks;
                            // DisplayPagedResults casts these keys back from session, so they must
                            // be stored before the call below and before any later ?page= request.
                            Session["PagedResults"] = bPagedResults;
                            Session["PagedResultsSize"] = iPagedResultsSize;
                            Session["PagedResultsControls"] = strPagedResultsControls;
                            Session["PagedAlphaOrder"] = pageAlphaOrder;
                            Session["PagedUsePrintOption"] = bUsePrintOption;
                            Session["PagedUseEmailOption"] = bUseEmailOption;
                            //Set Page Selector
                            DisplayPagedResults(0, pageAlphaOrder);
                        }

                    }
                    else
                    {
                        // A true result from GetLanguageSettings selects the Spanish wording of
                        // the not-found message.
                        if (!common.GetLanguageSettings())
                        {
                            returnTbl = "<label class='notFound'>No Physicians matching your search criteria were found.</label>";
                            returnTbl = returnTbl + "<br /><br />" +
                                "<a href='PhysicianSearch_mobile.aspx'>New Search</a>";

                        }
                        else
                        {
                            returnTbl = "<label class='notFound'>No se encontraron correspondencias. Por favor busque de nuevo.</label>";
                            returnTbl = returnTbl + "<br /><br />" +
                            "<a href='PhysicianSearch_mobile.aspx'>Nueva búsqueda</a>";

                        }

                    }
                    // Evaluates the page's data-binding expressions now that returnTbl is set. The
                    // paged path calls DataBind inside DisplayPagedResults instead.
                    DataBind();

                }

            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the Back button script below is still
                // registered.
                common.logError("An Error Occurred: " + ex.Message + "<br /><br />" + ex.StackTrace);
            }

            StringBuilder sb = new StringBuilder();
            string pageSettings = common.GetPageSettings();
            // SearchAgainWithoutName (20) in the page settings decides where the Back button goes.
            bool backToSearch = common.CheckOption((int)SearchOptions.SearchAgainWithoutName, ref pageSettings);

            // The script finds the first input of type button whose value is 'Back' and replaces
            // its click handler. The return inside the loop stops after that first match.
            sb.AppendLine("window.onload = function() {");
            sb.AppendLine("    var inputs = document.getElementsByTagName('input');");
            sb.AppendLine("    for (var index = 0; index < inputs.length; index++) {");
            sb.AppendLine("        if (inputs[index].type == 'button' && inputs[index].value == 'Back') {");
            sb.AppendLine("            inputs[index].onclick = function() {");
            // When the option is set, Back goes to the mobile search page. Otherwise it steps back
            // in browser history.
            if (backToSearch)
            {
                sb.AppendLine("                window.location.href = 'physiciansearch_mobile.aspx';");
            }
            else
            {
                sb.AppendLine("                history.back();");
            }
            sb.AppendLine("            }");
            sb.AppendLine("            return;");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("}");

            // Passing true makes ASP.NET add the script tags, so the builder holds only the script
            // body. The key prevents a second registration on the same page.
            ClientScript.RegisterStartupScript(this.GetType(), "backbuttonstartupscript", sb.ToString(), true);
        }

        private string SessionCreateSqlIn(DataTable SessionSearchData)
        {
            string rtn = "";

            foreach (DataRow rSessionDataRow in SessionSearchData.Rows)
            {
                rtn += rSessionDataRow.Field<Int32>("link").ToString() + ",";
            }
            rtn = rtn.Remove(rtn.LastIndexOf(","), 1);
            return rtn;
        }

        /// <summary>
        /// Renders one page of results. PageID is 0-based. The saved link list is reordered, cut
        /// down to one page's sqlIn, turned into a report, and framed by paging links.
        /// </summary>
        private void DisplayPagedResults(int PageID, string PageAlphaOrder)
        {
            IncFunctions common = new IncFunctions(Request);

            if (!common.CheckSystemBrand())
                return;

            SqlSelect oSqlSelect = new SqlSelect();
            common.CreateSQLObject(ref oSqlSelect);

            List<String> PagingProviderLinks = (List<String>)Session["PagingProviderLinks"];

            if (PageAlphaOrder != "")
            {
                // A new sort direction restarts at the first page and is remembered. A later
                // request with the same direction then keeps the page it asks for.
                if ((string)Session["PagedAlphaOrder"] != PageAlphaOrder)
                {
                    //going to cause a change to the total number of pages to display
                    PageID = 0;
                    Session["PagedAlphaOrder"] = PageAlphaOrder;
                }
                // RebuildSortOrder returns the reordered list with or without a direction; the
                // result replaces the local list only.
                PagingProviderLinks = common.RebuildSortOrder(oSqlSelect, PagingProviderLinks, PageAlphaOrder);
            }
            else
            {
                PagingProviderLinks = common.RebuildSortOrder(oSqlSelect, PagingProviderLinks);
            }

            // These unboxing casts need the Paged* keys that Page_Load stores alongside
            // PagingProviderLinks. A missing key throws.
            Boolean PagedResults = (Boolean)Session["PagedResults"];
            Int32 PagedResultsSize = (Int32)Session["PagedResultsSize"];
            String PagedResultsControls = (String)Session["PagedResultsControls"];

            string temp = "";
            string sqlIn = "";
            string PagingString = "";

            // Checked after RebuildSortOrder, so this tests the rebuilt list. On null, nothing is
            // rendered and returnTbl stays as it was.
            if (PagingProviderLinks == null)
            {
                return;
            }

            // The page size must lie between 0 and 1000 inclusive, or the page renders nothing.
            if (PagedResultsSize < 0 || PagedResultsSize > 1000)
            {
                return;
            }

            if (!PagedResults)
            {
                // Without paging the whole list is used. With paging, the window starts at PageID
                // times the page size. For example, PageID 2 with size 10 starts at offset 20.
                sqlIn = common.ViewCompleteSqlIn(ref PagingProviderLinks);
            }
            else
            {
                sqlIn = common.ViewPagedSqlIn(ref PagingProviderLinks, PagedResultsSize, PageID * PagedResultsSize);
            }

            // "Error" is the helpers' failure value and stops rendering.
            if (sqlIn == "Error")
            {
                return;
            }

            //Pass Sort Order
            string orderbystring = "";
            if (PageAlphaOrder != "")
            {
                orderbystring = "ORDER BY DRNAME.DR_LNAME " + PageAlphaOrder;
            }

            //Create Buttons
            PagingString = common.CreatePagedLinks(ref PagingProviderLinks, PagedResultsSize, PageID, PageAlphaOrder, PagedResultsControls);

            //Pass SQLin to get the report
            common.GetReport("l_searchResultsDr", sqlIn, "DRNAME", GetTopLink(ref oSqlSelect), "DRNAME", ref returnTbl, "LastName", orderbystring, out temp, false, false);

            // Post-processes returnTbl by ref before the paging links are inserted.
            common.GetButtonText(ref returnTbl);

            //Add Paging Strings to Table
            int searchResultStringIndex = returnTbl.IndexOf("<table id='container' class='container'>");
            // The links go just before the container table and again at the end, so they appear
            // above and below the results. returnTbl must contain that table tag: IndexOf would
            // give -1, and Substring(0, -1) throws.
            returnTbl = returnTbl.Substring(0, searchResultStringIndex) + PagingString + returnTbl.Substring(searchResultStringIndex);
            returnTbl += PagingString;

            DataBind();
        }

        /// <summary>
        /// Appends one " and ..." condition to where for each non-empty form field and builds a
        /// positional INSERT into msl_hits. Blocks run in the same order as the INSERT's column
        /// list. Each one appends exactly one value, two for zip and radius, including '' when the
        /// field is absent or empty. Affiliation and the name fields have no column, so they add
        /// conditions but log nothing.
        /// </summary>
        private void BuildWhere(ref SqlSelect oSqlSelect, ref string where, ref IncFunctions common)
        {
            if (!common.CheckSystemBrand())
                return;

            // The values start with the date (SQL Server style 101) and time (style 108), the page
            // label and the facility. The trailing ", " lets the specialty value follow directly.
            string searchLog = "insert into msl_hits(dte,time,page,fac_cd,specialty,location,medgroup,insurance,educate,language,ethnic,gender, age1,age2,zip,zipradius,wends,weves,wdays,interest) values( CONVERT(varchar(10),GETDATE(),101), CONVERT(varchar(8),GETDATE(),108),'PhysicianSearch','" + common.GetFacilitySettings() + "', ";
            bool facilitySpecificSearching = false;

            string clrSqlString = "SELECT * FROM  INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'MSL_HITS' AND [COLUMN_NAME] = 'facudf1'";

            // Checks whether msl_hits has a facudf1 column. When it does, the column list below
            // adds facudf1 after specialty, and the facudf block contributes a value. This keeps
            // the value count equal to the column count.
            DataTable checkTableColumn = oSqlSelect.SimpleSelect(clrSqlString);

            if (checkTableColumn.Rows.Count > 0)
            {
                facilitySpecificSearching = true;
            }

            if (facilitySpecificSearching)
            {
                searchLog = "insert into msl_hits(dte,time,page,fac_cd,specialty,facudf1,location,medgroup,insurance,educate,language,ethnic,gender, age1,age2,zip,zipradius,wends,weves,wdays,interest) values( CONVERT(varchar(10),GETDATE(),101), CONVERT(varchar(8),GETDATE(),108),'PhysicianSearch','" + common.GetFacilitySettings() + "', ";
            }

            //Core search query
            String specSearch = "";
            if (common.GetFormAttribute(Request, "specSearch") != null)
            {
                specSearch = common.GetFormAttribute(Request, "specSearch");
                // Only a non-empty specialty filters rows, and it also requires dr_spec.Refer = 1.
                if (specSearch != "")
                {
                    where += " and dr_spec.specialty = '" + common.Cleanse(specSearch) + "' and dr_spec.Refer = 1 ";
                    searchLog = searchLog + "'" + common.Cleanse(specSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String facudfSearch = "";
            if (common.GetFormAttribute(Request, "facudfSearch") != null)
            {
                facudfSearch = common.GetFormAttribute(Request, "facudfSearch");
                // The udf1 condition is added whether or not the log has a facudf1 column; only
                // the logging depends on that column.
                if (facudfSearch != "")
                {
                    where += " and stfstatu.udf1 = '" + common.Cleanse(facudfSearch) + "' ";
                    if (facilitySpecificSearching)
                    {
                        searchLog = searchLog + "'" + common.Cleanse(facudfSearch) + "',";
                    }
                }
                else
                {
                    if (facilitySpecificSearching)
                    {
                        searchLog = searchLog + "'',";
                    }
                }
            }
            else
            {
                if (facilitySpecificSearching)
                {
                    searchLog = searchLog + "'',";
                }
            }

            //Core search query
            String locSearch = "";
            if (common.GetFormAttribute(Request, "locSearch") != null)
            {
                locSearch = common.GetFormAttribute(Request, "locSearch");
                if (locSearch != "")
                {
                    where += " and address1.loc_code = '" + common.Cleanse(locSearch) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(locSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String medGroupSearch = "";
            if (common.GetFormAttribute(Request, "medGroupSearch") != null)
            {
                medGroupSearch = common.GetFormAttribute(Request, "medGroupSearch");
                if (medGroupSearch != "")
                {
                    where += " and sf_doci.l_sf_medg = '" + common.Cleanse(medGroupSearch) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(medGroupSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String insuranceSearch = "";
            if (common.GetFormAttribute(Request, "insuranceSearch") != null)
            {
                insuranceSearch = common.GetFormAttribute(Request, "insuranceSearch");
                if (insuranceSearch != "")
                {
                    where += " and sf_doci.l_sf_ins = '" + common.Cleanse(insuranceSearch) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(insuranceSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String affiliationSearch = "";
            if (common.GetFormAttribute(Request, "Affiliation") != null)
            {
                affiliationSearch = common.GetFormAttribute(Request, "Affiliation");
                // Filters on train.cd but logs nothing, because msl_hits has no affiliation
                // column.
                if (affiliationSearch != "")
                {
                    where += " and train.cd = '" + common.Cleanse(affiliationSearch) + "' ";
                }
            }

            //Core search query
            String educationSearch = "";
            if (common.GetFormAttribute(Request, "educationSearch") != null)
            {
                educationSearch = common.GetFormAttribute(Request, "educationSearch");
                if (educationSearch != "")
                {
                    where += " and educate.cd = '" + common.Cleanse(educationSearch) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(educationSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String languageSearch = "";
            if (common.GetFormAttribute(Request, "languageList") != null)
            {
                languageSearch = common.GetFormAttribute(Request, "languageList");

                if (languageSearch != "")
                {
                    // From version 4.1 on, languages are matched through the dr_lan join; earlier
                    // versions check the four f_lang columns on drname.
                    if (common.GetVersion() >= 4.1f)
                    {
                        where += " and dr_lan.lan_cd = '" + common.Cleanse(languageSearch) + "' ";
                    }
                    else
                    {
                        where += " and (drname.f_lang1 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "' or drname.f_lang2 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "' or drname.f_lang3 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "' or drname.f_lang4 = '" + common.Cleanse(Request.Form["languageList"].ToString()) + "') ";
                    }
                    searchLog = searchLog + "'" + common.Cleanse(languageSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String ethnicSearch = "";
            if (common.GetFormAttribute(Request, "ethnicList") != null)
            {
                ethnicSearch = common.GetFormAttribute(Request, "ethnicList");
                if (ethnicSearch != "")
                {
                    where += " and drname.ethnic = '" + common.Cleanse(ethnicSearch) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(ethnicSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String fnameSearch = "";
            if (common.GetFormAttribute(Request, "fNameSearch") != null)
            {
                fnameSearch = common.GetFormAttribute(Request, "fNameSearch");
                // LIKE with % on both sides matches the text anywhere in the first name. The
                // last-name block below works the same way.
                if (fnameSearch != "")
                {
                    where += " and drname.dr_fname like '%" + common.Cleanse(fnameSearch) + "%' ";
                }
            }

            //Core search query
            String lnameSearch = "";
            if (common.GetFormAttribute(Request, "lNameSearch") != null)
            {
                lnameSearch = common.GetFormAttribute(Request, "lNameSearch");
                if (lnameSearch != "")
                {
                    where += " and drname.dr_lname like '%" + common.Cleanse(lnameSearch) + "%' ";
                }
            }

            //Core search query
            String genderSearch = "";
            if (common.GetFormAttribute(Request, "genderList") != null)
            {
                genderSearch = common.GetFormAttribute(Request, "genderList");
                if (genderSearch != "")
                {
                    where += " and drname.gender = '" + common.Cleanse(genderSearch) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(genderSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String fromRangeSearch = "";
            if (common.GetFormAttribute(Request, "fromRange") != null)
            {
                fromRangeSearch = common.GetFormAttribute(Request, "fromRange");
                // fromRange N keeps doctors born more than N years ago, and toRange M keeps those
                // born less than M years ago. From 30 and to 50 selects ages between about 30 and
                // 50. Int32.Parse throws on non-numeric text, ending the search in Page_Load's
                // catch.
                if (fromRangeSearch != "")
                {
                    where += " and drname.birthdate < DATEADD(year, -" + Int32.Parse(common.Cleanse(fromRangeSearch)).ToString() + ", GETDATE()) ";
                    searchLog = searchLog + "'" + common.Cleanse(fromRangeSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String toRangeSearch = "";
            if (common.GetFormAttribute(Request, "toRange") != null)
            {
                toRangeSearch = common.GetFormAttribute(Request, "toRange");
                if (toRangeSearch != "")
                {
                    where += " and drname.birthdate > DATEADD(year, -" + Int32.Parse(common.Cleanse(toRangeSearch)).ToString() + ", GETDATE()) ";
                    searchLog = searchLog + "'" + common.Cleanse(toRangeSearch) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String zipTextSearch = "";
            if (common.GetFormAttribute(Request, "zipText") != null)
            {
                zipTextSearch = common.GetFormAttribute(Request, "zipText");
                if (zipTextSearch != "")
                {
                    string zip = common.Cleanse(zipTextSearch);
                    string radius = common.Cleanse(common.GetFormAttribute(Request, "radiusText"));

                    // The radius filter needs both a zip and a radius, plus a zipcodes row for
                    // that zip. If the zip is not found, no condition is added, but both values
                    // are still logged.
                    if (zip != "" && radius != "")
                    {
                        DataTable LatiLongi = oSqlSelect.SimpleSelect("select lati, long from zipcodes where zip = '" + zip + "'");
                        if (LatiLongi.Rows.Count > 0)
                        {

                            DataRow LatiLongRecord = LatiLongi.Rows[0];

                            where += " and address1.zip in (select zip from zipcodes where ((60 * Sqrt(power((" + LatiLongRecord["lati"].ToString().Trim() + " - lati), 2)  + power((" + LatiLongRecord["long"].ToString().Trim() + " - long),2))) <= '" + radius + "'))";
                        }
                    }
                    searchLog = searchLog + "'" + common.Cleanse(zipTextSearch) + "',";
                    searchLog = searchLog + "'" + common.Cleanse(common.GetFormAttribute(Request, "radiusText")) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                    searchLog = searchLog + "'',";
                }

            }
            else
            {
                searchLog = searchLog + "'',";
                searchLog = searchLog + "'',";
            }

            //Core search query
            String weekendSearch = "";
            if (common.GetFormAttribute(Request, "weekendSearch") != null)
            {
                weekendSearch = common.GetFormAttribute(Request, "weekendSearch");
                if (weekendSearch != "")
                {
                    where += " and address1.weekend = '" + common.Cleanse(weekendSearch.Replace("on", "1")) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(weekendSearch.Replace("on", "1")) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String eveningSearch = "";
            if (common.GetFormAttribute(Request, "eveningSearch") != null)
            {
                eveningSearch = common.GetFormAttribute(Request, "eveningSearch");
                if (eveningSearch != "")
                {
                    where += " and address1.evenings ='" + common.Cleanse(eveningSearch.Replace("on", "1")) + "' ";
                    searchLog = searchLog + "'" + common.Cleanse(eveningSearch.Replace("on", "1")) + "',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String weekdaySearch = "";
            if (common.GetFormAttribute(Request, "weekdaySearch") != null)
            {
                weekdaySearch = common.GetFormAttribute(Request, "weekdaySearch");
                // Unlike weekend and evening, only the exact value "on" counts here. It matches
                // doctors with hours on any weekday, and '1' is logged.
                if (common.Cleanse(weekdaySearch) == "on")
                {
                    where += " and (address1.mon_hrs > 0 or address1.tues_hrs > 0 or address1.wednes_hrs > 0 or address1.thurs_hrs > 0 or address1.fri_hrs > 0) ";
                    searchLog = searchLog + "'1',";
                }
                else
                {
                    searchLog = searchLog + "'',";
                }
            }
            else
            {
                searchLog = searchLog + "'',";
            }

            //Core search query
            String interestSearch = "";
            if (common.GetFormAttribute(Request, "interestSearch") != null)
            {
                interestSearch = common.GetFormAttribute(Request, "interestSearch");
                if (interestSearch != "")
                {
                    where += " and dr_expert.expertise = '" + common.Cleanse(interestSearch) + "' ";
                    // interest is the last column, so its value closes the VALUES list with ')'.
                    searchLog = searchLog + "'" + common.Cleanse(interestSearch) + "')";
                }
                else
                {
                    searchLog = searchLog + "'')";
                }
            }
            else
            {
                searchLog = searchLog + "'')";
            }

            // Runs only after every block has added its value, so the log is written once for each
            // fresh search.
            oSqlSelect.Insert_Record(common.GetServerString(), common.GetDatabaseString(), searchLog);
        }

        /// <summary>
        /// Returns the link of the first row that drname yields, which GetReport needs as an
        /// argument. On an empty table it writes an error and ends the response, so nothing after
        /// the call runs.
        /// </summary>
        private string GetTopLink(ref SqlSelect oSqlSelect)
        {
            DataTable topLink;
            string toplinkString = "";

            topLink = oSqlSelect.SimpleSelect("select top 1 link from drname");

            if (topLink.Rows.Count > 0)
            {
                toplinkString = topLink.Rows[0]["link"].ToString().Trim();
            }
            else
            {
                Response.Write("Error: No records in the drname table");
                Response.End();
            }
            return toplinkString;
        }

        /// <summary>
        /// Reads the html_ed column named by filtField, together with l_syslogin, for the current
        /// html code. RSFilt.Execute is then called with that login appended to the database string
        /// and the column's value parsed as an integer. The text between the first two colons of
        /// its result becomes an IN list. For example, "x:12,40:y" gives startPos 2 and a second
        /// colon at 7, producing "(12,40)".
        /// </summary>
        private void AddFilter(ref SqlSelect oSqlSelect, ref string where, string filtField, ref IncFunctions common)
        {
            DataTable thisReturnTbl;
            string temp = "";
            int startPos = 0;

            thisReturnTbl = oSqlSelect.SimpleSelect("select " + filtField.Trim() + " as filtField, l_syslogin from html_ed where cd = '" + common.htmlCode + "'");
            if (thisReturnTbl.Rows.Count > 0)
            {
                RSFilt report = new RSFilt();
                temp = report.Execute(common.GetServerString(), common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" + thisReturnTbl.Rows[0]["l_syslogin"].ToString().Trim(), System.Int32.Parse(thisReturnTbl.Rows[0]["filtField"].ToString().Trim()), 4);
                startPos = temp.IndexOf(":") + 1;
                temp = "(" + temp.Substring(startPos, temp.IndexOf(":", startPos) - startPos) + ")";
            }
            else
            {
                // Without an html_ed row, a message is written and no link restriction is added.
                Response.Write("Error: Please setup the filter setting in mellavex");
                return;
            }
            where += " and drname.link in " + temp;
        }

        protected override void OnInit(EventArgs e)
        {
            // Follows the designer pattern of calling InitializeComponent before the base OnInit;
            // the method is empty.
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }

    }
}
