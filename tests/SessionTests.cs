/*
 * Runs ASPSessionVar against the database named in AppSettings, using a fake request whose cookie
 * gives the login nurse1. Session builds a fresh object for every call, so each read checks what
 * earlier calls stored in active_user rather than in memory. The tests cover session variables,
 * temporary values and the licence check against the version table.
 */
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;
using TelvaVan;
using Xunit;

namespace Tests
{
    // ASPSessionVar as a page uses it: the user of the MellavexLoginID cookie, in the database of App.config (web.config).
    public class SessionTests : DatabaseTests
    {
        /// <summary>
        /// The base class uses the same database that ASPSessionVar reads from configuration.
        /// </summary>
        public SessionTests() : base(ConfigurationManager.AppSettings["SQLDatabase"]) { }

        private class Request : SimpleWorkerRequest
        {
            public Request() : base("/", Path.GetTempPath(), "directory/Page.aspx", "", new StringWriter()) { }
            /// <summary>
            /// Only the cookie header is replaced; its login id nurse1 matches the active_user row
            /// the tests insert.
            /// </summary>
            public override string GetKnownRequestHeader(int index) { return index == HeaderCookie ? "MellavexLoginID=nurse1; MellavexMaster=0" : base.GetKnownRequestHeader(index); }
            public override string GetLocalAddress() { return "127.0.0.1"; }
        }

        private ASPSessionVar Session()
        {
            // The construction runs inside Database.KeepingConfiguration.
            return Database.KeepingConfiguration(() => new ASPSessionVar(new HttpContext(new Request())));
        }

        [Fact]
        public void SessionVars_AreKeptForTheUserOfTheCookie()
        {
            ss.ExecCommand2("delete from active_user");
            ss.ExecCommand2("insert into active_user (loginId) values ('nurse1')");
            // The other user's row must stay untouched by nurse1's writes.
            ss.ExecCommand2("insert into active_user (loginId, sessionVars) values ('other', 'fac<:>EAST')");

            Session().SetSessionVar("fac", "NORTH");
            Session().SetSessionVar("unit", "4B");
            Session().SetSessionVar("FAC", "SOUTH");

            ASPSessionVar session = Session();
            // Names are matched without regard to case, so FAC replaced the value of fac.
            Assert.Equal("SOUTH", session.GetSessionVar("fac"));
            Assert.Equal("4B", session.GetSessionVar("unit"));
            Assert.Equal("", session.GetSessionVar("none"));
            // Variables are stored as name<:>value.
            Assert.Equal("fac<:>EAST", ss.SimpleSelect("select sessionVars from active_user where loginId = 'other'").Rows[0][0]);
        }

        [Fact]
        public void CheckMasterBrand_AnswersFalseForALicenceOfNoMasterDatabase()
        {
            ss.ExecCommand2("delete from Mellavex_Version");
            ss.ExecCommand2("insert into Mellavex_Version (version, license) values ('8.1', 'callChgHospL=1;EyeComL=0')");

            Assert.False(Session().CheckMasterBrand());
        }

        [Fact]
        public void TempSessionVars_AreSavedReadAndDeleted()
        {
            ss.ExecCommand2("delete from active_user");
            ss.ExecCommand2("insert into active_user (loginId) values ('nurse1')");

            Session().SaveSession("report", "12");
            Session().SaveSession("page", "3");
            // Passing true deletes the value after reading it, so the next read is empty.
            Assert.Equal("12", Session().GetSession("report", true));
            Assert.Equal("", Session().GetSession("report"));
            Assert.Equal("3", Session().GetSession("page"));
            // Temporary values are kept apart from session variables.
            Assert.Equal("", Session().GetSessionVar("page"));
        }
    }
}
