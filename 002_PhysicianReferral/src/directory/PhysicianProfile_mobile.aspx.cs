/*
 * Serves the mobile physician profile page: it takes the "link" query value as a doctor id, logs a
 * hit, and checks that the id matches a drname row within the site's configured filter. Both
 * queries go through one SqlSelect that CreateSQLObject sets up first. AddFilter has to run before
 * the select because it extends the where clause. When a match exists and CheckSystemBrand passes,
 * the report HTML is built into returnTbl, cached in session and data-bound; otherwise the user is
 * sent back to the search page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace directory
{
    public class PhysicianProfile_mobile : System.Web.UI.Page
    {
        protected string returnTbl;
        protected string drid;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            IncFunctions oCommon = new IncFunctions(Request);
            TelvaVan.SqlSelect oSqlSelect = new TelvaVan.SqlSelect();

            oCommon.CreateSQLObject(ref oSqlSelect);
            drid = oCommon.Cleanse(Request.QueryString["link"].ToString(), 0, false);
            InsertMslHits(drid, ref oSqlSelect, ref oCommon);

            System.Data.DataTable physicians;
            // The id is compared against a trimmed dr_id, with single quotes doubled so it stays
            // inside the SQL string literal.
            string where = " where ltrim(rtrim(dr_id)) = '" + oCommon.Cleanse(Request.QueryString["link"].ToString(), 0, false).Replace("'", "''") + "'";
            // Appends "and drname.link in (...)" when html_ed has a row for htmlCode; otherwise an
            // error is written and the where clause is left unchanged.
            AddFilter(ref oSqlSelect, ref where, "l_drFilter", ref oCommon);
            physicians = oSqlSelect.SimpleSelect("select drname.link from drname " + where);
            if (physicians.Rows.Count > 0)
            { //make sure the DR_ID matches a doctor in the system.

                if (oCommon.CheckSystemBrand())
                {
                    bool useprint = false;
                    bool useemail = false;
                    // A missing session key unboxes null and throws, so both options fall back to
                    // false, even when only the second one is missing.
                    try
                    {
                        useprint = (bool)(Session["UsePrintOption"]);
                        useemail = (bool)(Session["UseEmailOption"]);
                    }
                    catch
                    {
                        useprint = false;
                        useemail = false;
                    }
                    string whereProvider = "";
                    // Quotes are stripped from this IN-list value before it is passed on and used
                    // as the session key, so a list like '12' gives the key "EmailHTML12".
                    string link = oCommon.CreateSqlIn(ref physicians);
                    oCommon.GetReport("l_drInfo", "'-1'", "DRNAME", link.Replace("'", ""), "DRNAME", ref returnTbl, "", "", out whereProvider, useprint, useemail);
                    oCommon.GetButtonText(ref returnTbl);
                    Session["EmailHTML" + link.Replace("'", "")] = returnTbl;
                    this.DataBind();
                }
                else
                {
                    Response.Redirect("PhysicianSearch_mobile.aspx");
                    return;
                }
            }
            else
            {
                Response.Redirect("PhysicianSearch_mobile.aspx");
                return;
            }
        }

        /// <summary>
        /// Writes nothing unless CheckSystemBrand passes, which is the same check that gates the
        /// report.
        /// </summary>
        protected void InsertMslHits(String drid, ref TelvaVan.SqlSelect oSqlSelect, ref IncFunctions common)
        {
            if (!common.CheckSystemBrand())
            {
                return;
            }
            string mslHitsQuery;
            // Style 101 stores the date as mm/dd/yyyy text and style 108 stores the time as
            // hh:mi:ss text.
            mslHitsQuery = "INSERT INTO msl_hits(dte, time, page, dr_id, fac_cd) values(CONVERT(varchar(10),GETDATE(),101),CONVERT(varchar(8),GETDATE(),108),'PhysicianProfile','" + drid.Trim().Replace("'", "''") + "','" + common.GetFacilitySettings() + "')";
            oSqlSelect.Insert_Record(common.GetServerString(), common.GetDatabaseString(), mslHitsQuery);
        }

        protected void AddFilter(ref TelvaVan.SqlSelect oSqlSelect, ref string where, string filtField, ref IncFunctions common)
        {
            System.Data.DataTable singleRow;
            string link = "";
            int beginPos = 0;
            string htmlCode = common.htmlCode == null ? null : common.htmlCode.Replace("'", "''");
            // filtField is a column name inserted directly into the query; that column's value
            // must parse as an int on the line that follows.
            singleRow = oSqlSelect.SimpleSelect("select " + filtField.Trim() + " as filtField, l_syslogin from html_ed where cd = '" + htmlCode + "'");

            if (singleRow.Rows.Count > 0)
            {
                RennoZa.RSFilt rs = new RennoZa.RSFilt();
                link = rs.Execute(common.GetServerString(), common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" + singleRow.Rows[0]["l_syslogin"].ToString().Trim(), int.Parse(singleRow.Rows[0]["filtField"].ToString().Trim()), 4);
                // Keeps only the text between the first and second colons of the RSFilt result, in
                // parentheses, so "a:1,2:b" becomes "(1,2)".
                beginPos = link.IndexOf(":") + 1;
                link = "(" + link.Substring(beginPos, link.IndexOf(":", beginPos) - beginPos) + ")";
                where = where + " and drname.link in " + link;
            }
            else
            {
                Response.Write("Error: Please setup the filter setting in mellavex");
                return;
            }
        }

        /// <summary>
        /// InitializeComponent runs before base.OnInit.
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
