/*
 * Shows one physician's profile page. Page_Load takes the physician id from the "link" query
 * value, logs a hit, and narrows the lookup with a filter read from html_ed. It redirects to the
 * search page if no row matches or the brand check fails. Otherwise it builds the report HTML into
 * returnTbl, caches it in session and data-binds so the markup can render returnTbl and DCSIMGSRC.
 * Both helpers share the SqlSelect and IncFunctions that Page_Load creates.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using System.Data.SqlTypes;

using RennoZa;


using System.Web.SessionState;
using System.Web.Mail;
using System.Security.Cryptography.X509Certificates;

using System.Net.Security;

using TelvaVan;

using System.Security.Principal;

namespace directory
{
	public class PhysicianProfile : System.Web.UI.Page
	{

        protected string returnTbl;
        protected string drid;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        protected string DCSIMGSRC = "";
      
        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

        }
        #endregion


		protected void Page_Load(object sender, System.EventArgs e)
		{
            IncFunctions common = new IncFunctions(Request);

            SqlSelect oSqlSelect = new SqlSelect();
            common.CreateSQLObject(ref oSqlSelect);

            // A request without a "link" value fails here, because ToString is called on null.
            drid = common.Cleanse(Request.QueryString["link"].ToString(), 0, false);

            InsertMslHits(drid, ref oSqlSelect, ref common);
            
            //Adding  filter code.
            //=============================================================
            DataTable hasValue;
            // The trim on dr_id lets stored ids with padding match the cleansed query value.
            string where = " where ltrim(rtrim(dr_id)) = '" + common.Cleanse(Request.QueryString["link"].ToString(), 0, false) + "'";
            AddFilter(ref oSqlSelect, ref where, "l_drFilter", ref common);

            hasValue = oSqlSelect.SimpleSelect("select drname.link from drname " + where);
            //=============================================================

            if ((hasValue.Rows.Count <= 0) || (!common.CheckSystemBrand()))
            {
                // Response.Redirect ends the response by default, so the report code below runs
                // only for a matching, brand-approved physician.
                Response.Redirect("PhysicianSearch.aspx");
            }

            bool PrintFlag = false;
            bool EmailFlag = false;
            try { 
                // Unboxing a missing session value throws, and the catch turns both options off.
                // If only the email flag is missing, print is also reset to false.
                PrintFlag = (Boolean)Session["UsePrintOption"];
                EmailFlag = (Boolean)Session["UseEmailOption"];
            } catch { 
                PrintFlag = false;
                EmailFlag = false;
            }
                
            string path = "";
            string new_where;
            new_where = common.CreateSqlIn(ref hasValue);
            new_where = new_where.Replace("'", "");

            common.GetReport("l_drInfo", "'-1'", "DRNAME", new_where, "DRNAME", ref returnTbl, "", "", out path, PrintFlag, EmailFlag);
            common.GetButtonText(ref returnTbl);
            Session["EmailHTML" + new_where] = returnTbl;

            DCSIMGSRC = common.GetDCSIMGSRC();

            this.DataBind();
        }

        protected void InsertMslHits(string drid, ref SqlSelect oSqlSelect, ref IncFunctions common)
        {
            // Hits are not logged when the brand check fails. Page_Load then redirects anyway.
            if (!common.CheckSystemBrand())
                return;

            string sql;

            // SQL Server convert styles 101 and 108 store the date as mm/dd/yyyy and the time as
            // hh:mm:ss.
            sql = "INSERT INTO msl_hits(dte, time, page, dr_id, fac_cd) " +
                "values(CONVERT(varchar(10),GETDATE(),101),CONVERT(varchar(8),GETDATE(),108),'PhysicianProfile','" +
                drid.Trim() + "','" + common.GetFacilitySettings() + "')";
            
            oSqlSelect.Insert_Record(common.GetServerString(), common.GetDatabaseString(), sql);
        }

        protected void AddFilter(ref SqlSelect oSqlSelect, ref string where, string filtField, ref IncFunctions common)
        {
            DataTable returnTable;
            string filterString = "";
            int start = 0;


            returnTable = oSqlSelect.SimpleSelect("select " + filtField.Trim() + " as filtField, l_syslogin from html_ed where cd = '" + common.htmlCode + "'");
            if (returnTable.Rows.Count > 0)
            {
                RSFilt oRSFilt = new RSFilt();
                // The filtField column must hold an integer, or int.Parse throws. The login value
                // is appended to the database string after ":FAC_CD=L_SYSLOGIN=".
                filterString = oRSFilt.Execute(common.GetServerString(), common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" + returnTable.Rows[0]["l_syslogin"].ToString().Trim(), int.Parse(returnTable.Rows[0]["filtField"].ToString().Trim()), 4);
                start = (filterString.IndexOf(":") + 1);
                // Keeps the text between the first and second colons. For example, "x:'A1','B2':y"
                // becomes "('A1','B2')". Without a second colon the length is negative and
                // Substring throws.
                filterString = "(" + filterString.Substring(start, filterString.IndexOf(":", start) - start) + ")";

                where = where + " and drname.link in " + filterString;
            }
            else
            {
                // In this branch the where clause is left unchanged, so the profile lookup runs
                // without the filter.
                Response.Write("Error: Please setup the filter setting in mellavex");
            }
        }
    }
}
