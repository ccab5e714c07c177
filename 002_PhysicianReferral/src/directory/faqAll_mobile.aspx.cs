using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using TelvaVan;

namespace directory
{
	/// <summary>
	/// Summary description for faqAll_mobile.
	/// </summary>
	public class FAQ_mobile : System.Web.UI.Page
	{

		/// <summary>
		/// The class holds no server-side logic of its own.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
		}

		#region Web Form Designer Generated Code
		/// <summary>
		/// Raise the Init event.
		/// </summary>
		/// <param name="e"></param>
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs before base.OnInit so designer-wired handlers would exist
			// when Init is raised. Here it wires none.
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
		}
		#endregion
	}
}
