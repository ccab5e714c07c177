/*
 * Page class with an empty load handler; its output comes entirely from markup, which declares the
 * Head1 and form1 controls.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace PhysicianReferral
{
    public class PrintProfile_mobile : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
