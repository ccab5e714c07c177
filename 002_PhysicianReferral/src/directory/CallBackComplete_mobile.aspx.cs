/*
 * Mobile confirmation page: it uses the same Spanish switch and disclaimer display as the desktop
 * confirmation page. It picks the html_ed row by the html_code_mobile app setting and sets no
 * DCSIMGSRC value.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using TelvaVan;

namespace directory
{
    public class CallBackComplete_mobile : System.Web.UI.Page
    {
        protected HtmlForm Form1;
        protected HtmlTableRow CallbackDisclaimerWrapper;
        protected Literal CallbackDisclaimer;

        /// <summary>
        /// These are English defaults that Page_Load replaces with Spanish text when
        /// GetLanguageSettings returns true.
        /// </summary>
        protected string infosubmitted = "Your information has been submitted";
        protected string newsearch = "New Search";
        protected void Page_Load(object sender, EventArgs e)
        {
            IncFunctions common = new IncFunctions(Request);
            SqlSelect oSqlSelect = new SqlSelect();

            common.CreateSQLObject(ref oSqlSelect);
            
                
            if (common.GetLanguageSettings())
            {
                infosubmitted = "Su información se ha presentado";
                newsearch = "nueva búsqueda";
            }

            DisplayDisclaimer(oSqlSelect);
        }

        /// <summary>
        /// Reads CallbackCompDisclaimer for the mobile code; the wrapper row is hidden when no row
        /// matches or the column is NULL.
        /// </summary>
        protected void DisplayDisclaimer(SqlSelect oSqlSelect)
        {
            // The html_code_mobile key must be configured; a missing key returns null and ToString
            // throws.
            string htmlCode = ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim();   
            System.Data.DataTable disclaimerTable = oSqlSelect.SimpleSelect("SELECT CallbackCompDisclaimer FROM html_ed WHERE cd = '" + htmlCode + "'");

            if (disclaimerTable.Rows.Count > 0 && !disclaimerTable.Rows[0].IsNull("CallbackCompDisclaimer"))
            {
                string disclaimerText = disclaimerTable.Rows[0].Field<string>("CallbackCompDisclaimer");
                // Line breaks are kept in HTML by turning each CRLF pair into <br/>.
                disclaimerText = disclaimerText.Replace("\r\n", "<br/>");
                CallbackDisclaimer.Text = disclaimerText;
            }
            else
            {
                CallbackDisclaimerWrapper.Visible = false;
            }
        }

        #region Web Form Designer generated code
        /// <summary>
        /// The empty InitializeComponent is called first, then base.OnInit so the page's Init event
        /// is still raised.
        /// </summary>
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
    }
}
