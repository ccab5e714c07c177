/*
 * Runs the profile e-mail page's send handler outside a web server. A hand-built worker request
 * and HttpContext give the page a request for link 7 and a session that already holds that
 * profile's HTML. The handler then runs on the posted form values, and its message is read back.
 * The context is installed before each page is made and cleared after each post, so the two posts
 * in the test do not share a request.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using Xunit;

namespace Tests
{
    // The profile e-mail page as ASP.NET calls it on a post of its form: SendEmail_Click.
    public class EmailProfileTests
    {
        private class Page : PhysicianReferral.EmailProfile
        {
            /// <summary>
            /// Assigns fresh controls before calling the handler, so it reads the HTML and address
            /// given here and writes its result into an empty Literal, whose text is returned.
            /// </summary>
            public string Post(string html, string address)
            {
                EmailHTML = new HiddenField { Value = html };
                EmailAddress = new TextBox { Text = address };
                ErrorMessage = new Literal();
                SendEmail_Click(SendEmail, EventArgs.Empty);
                return ErrorMessage.Text;
            }
        }

        // A request of the site's folder.
        private class Request : SimpleWorkerRequest
        {
            /// <summary>
            /// The query link=7 matches the session key EmailHTML7 that Post fills below; MapPath
            /// simply appends the path to Site.
            /// </summary>
            public Request() : base("/", Site, "EmailProfile.aspx", "link=7", new StringWriter()) { }
            public override string MapPath(string path) { return Site + path; }
            public override string GetKnownRequestHeader(int index) { return index == HeaderUserAgent ? "Tests" : base.GetKnownRequestHeader(index); }
        }

        private static readonly string Site = Path.Combine(Database.Root, "002_PhysicianReferral", "site");

        // A post of the visitor who was shown the profile of physician 7.
        private static string Post(string html, string address)
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = Database.KeepingConfiguration(() => new HttpContext(new Request()));
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("", new SessionStateItemCollection(), null, 20, false, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current.Session["EmailHTML7"] = "<h1>Dr. Abel</h1>";
            Page page = new Page();
            // Sets the base page's private request field by reflection, so the handler sees the
            // request built above.
            typeof(System.Web.UI.Page).GetField("_request", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(page, HttpContext.Current.Request);
            string message = page.Post(html, address);
            HttpContext.Current = null;
            return message;
        }

        [Fact]
        public void SendEmail_SendsTheProfileToTheAddressOrSaysItIsNotValid()
        {
            using (Mailbox mail = new Mailbox())
            {
                Assert.Equal("<p class='Error'>The email address entered was not a valid address.</p>", Post("&lt;h1&gt;Dr. Abel&lt;/h1&gt;", "ann@example"));
                Assert.Equal("<script>window.close();</script>", Post("&lt;h1&gt;Dr. Ray&lt;/h1&gt;", "ann@example.org"));

                // The rejected address sent nothing, so only the second post produced a message.
                // That message carries the session's Dr. Abel rather than the posted Dr. Ray,
                // which shows the body is taken from the session, not from the hidden field.
                string message = Assert.Single(mail.Messages());
                Assert.Contains("To: ann@example.org", message);
                Assert.Contains("Subject: Physician profile", message);
                Assert.Contains("<body><h1>Dr. Abel</h1>", message);
                Assert.DoesNotContain("Dr. Ray", message);
                Assert.Contains(".currentPage { font-weight: bold; }", message);
            }
        }
    }
}
