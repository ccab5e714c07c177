using System;
using System.Text;
using System.IO;
using System.Net.Mail;
using System.Configuration;
using System.Text.RegularExpressions;

namespace PhysicianReferral
{
    /// <summary>
    /// Mostly the same as email-a-colleague, but doesn't have the email title on the form.
    /// </summary>
    public class EmailProfile : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.Literal ErrorMessage;
        protected System.Web.UI.WebControls.HiddenField EmailHTML;
        protected System.Web.UI.WebControls.TextBox EmailAddress;
        protected System.Web.UI.WebControls.Button SendEmail;


        protected void Page_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Build the html email body.
        /// </summary>
        /// <returns></returns>
        protected string BuildEmailBody()
        {
            StringBuilder body = new StringBuilder();

            string css_string = "";
            string css_path = Server.MapPath("~/master.css");

            if (File.Exists(css_path))
            {
                using (StreamReader file = File.OpenText(css_path))
                {
                    if (file != null)
                    {
                        css_string = file.ReadToEnd();
                        file.Close();
                    }
                }
            }

            body.Append("<html>");
            body.Append("<header>");
            if (css_string.Trim() != "")
            {
                body.Append("<style>" + css_string + "</style>");
            }
            body.Append("</header>");
            body.Append("<body>");
            body.Append(FormatBody());
            body.Append("</body>");
            body.Append("</html>");

            return body.ToString();
        }

        /// <summary>
        /// Take the html of the profile shown and format it.
        /// </summary>
        /// <returns></returns>
        protected string FormatBody()
        {
            //the profile of the link as the profile page showed it to this visitor, never html that the form posts
            string body = Convert.ToString(Session["EmailHTML" + Request.QueryString["link"]]);

            //add the app info to the end of the email for client side error detecting.
            body = body + "<p style='Emailed from client using: " + System.Web.HttpUtility.HtmlAttributeEncode(Request.ServerVariables["HTTP_USER_AGENT"].ToString()) + "'>&nbsp;</p>";
            return body;
        }

        protected void AttemptEmail()
        {
            string to = EmailAddress.Text;
                               
            try
            {
                MailAddress from = new MailAddress(to);

                //for some reason this has to use another email from the from address.  I think smtp servers are stricter about
                //passing the sender off as one of their own.
                MailAddress sendas = new MailAddress(ConfigurationSettings.AppSettings["SMTP_SendAs_Email"].ToString());

                MailMessage message = new MailMessage();
                message.To.Add(from);
                message.From = sendas;
                message.Subject = ConfigurationSettings.AppSettings["SMTP_Default_Subject"].ToString();
                message.IsBodyHtml = true;

                string emailbody = BuildEmailBody();

                //Actual Email
                message.Body = emailbody;

                SmtpClient client = new SmtpClient();
                client.Send(message);
            }
            catch (Exception ex)
            {
                ErrorMessage.Text = "<p>" + ex.Message + "</p>";
                return;
            }  
           
            ErrorMessage.Text = "<script>window.close();</script>";
        }

        /// <summary>
        /// Determine if submitted input is being submitted as a valid email.
        /// </summary>
        /// <param name="inputEmail"></param>
        /// <returns></returns>
        protected bool isEmail(string inputEmail)
        {
            string strRegex = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
                    @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\" +
                    @".)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
            Regex re = new Regex(strRegex);
            if (re.IsMatch(inputEmail))
                return true;
            else
                return false;
        }

        protected void DisplayError(string Message)
        {
            Message = "<p class='Error'>" + Message + "</p>";
            ErrorMessage.Text = Message;
        }

        protected void SendEmail_Click(object sender, EventArgs e)
        {
            if (!isEmail(EmailAddress.Text))
            {
                DisplayError("The email address entered was not a valid address.");
                return;
            }

            AttemptEmail();            
        }
    }
}
