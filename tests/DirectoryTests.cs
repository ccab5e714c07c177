using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using directory;
using TelvaVan;
using Xunit;

namespace Tests
{
    // IncFunctions as the directory pages use it; App.config stands for web.config (the Directory database).
    public class DirectoryTests : DatabaseTests
    {
        private readonly IncFunctions common;

        public DirectoryTests() : base(ConfigurationManager.AppSettings["SQLDatabase"])
        {
            // html_ed and sysmsl2 are not emptied, because the tests only update rows the schema
            // already gives them.
            foreach (string table in new[] { "drname", "spec_tab", "patient", "rs_field", "rs_list", "template_list", "Mellavex_Version" })
                Sql("delete from " + table);
            // The request is built inside KeepingConfiguration so that App.config's settings stay
            // readable afterwards. Its last name holds a quote and its phone has 16 digits, which
            // SavePatient_StoresTheCallerAndReturnsItsKey relies on.
            common = new IncFunctions(Database.KeepingConfiguration(() => new HttpRequest("", "http://127.0.0.1/SearchListing.aspx", "enrFirst=Ann&enrLast=O'Neil&enrPhone=5551234567890123")));
        }

        /// <summary>
        /// The name serves as both dr_id and dr_lname; the returned key is the physician's link.
        /// </summary>
        private int Physician(string name) { return ss.Insert_Record("insert into drname (dr_id, dr_lname) values ('" + name + "', '" + name + "')"); }

        [Fact]
        public void GetReport_ListsThePhysiciansOfTheLinksInTheContainerTable()
        {
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            int lee = Physician("Lee"), abel = Physician("Abel");
            Physician("Ray");
            // The template's listing and header markers frame the rows, and #DR_LNAME# is filled
            // from the variable defined above. The expected result keeps only the listing, wrapped
            // in a container table.
            int template = ss.Insert_Record("insert into template_list (title, code) values ('Results', '<html><body><!--Start Listing--><table><!--Start Header--><tr><th>Name</th></tr><!--End Header--><tr><td>#DR_LNAME#</td></tr><!--End Listing--></body></html>')");
            int list = ss.Insert_Record("insert into rs_list (full_name, l_template, C40) values ('Results', " + template + ", 'DR_LNAME')");
            // GetReport's first argument names this html_ed column, which leads it to the list and
            // so to the template.
            Sql("update html_ed set l_searchResultsDr = " + list + " where cd = 'WEB'");
            string html = "", ordered;

            // Lee is passed first and Ray not at all, yet the output lists Abel, then Lee: only
            // the given links appear, sorted by name. ordered returns them in that order, each
            // followed by a comma.
            common.GetReport("l_searchResultsDr", "'" + lee + "','" + abel + "'", "DRNAME", lee.ToString(), "DRNAME", ref html, "", "", out ordered, false, false);

            Assert.Equal("<table id='container' class='container'><tr><td><table><tr><th>Name</th></tr><tr><td>Abel</td></tr><tr><td>Lee</td></tr></table></td></tr></table>", html);
            Assert.Equal("'" + abel + "','" + lee + "',", ordered);
        }

        [Fact]
        public void CreateDataDropDown_FillsTheListInTheOrderOfItsTexts()
        {
            Sql("insert into spec_tab (cd, txt, inettxt) values ('SUR', 'Surgery', '')");
            Sql("insert into spec_tab (cd, txt, inettxt) values ('CAR', 'Cardiology', 'Heart care')");
            Sql("insert into spec_tab (cd, txt, inettxt, inet_acces) values ('HID', 'Hidden', '', 0)");
            DropDownList list = new DropDownList();

            // HID fails the filter through inet_acces = 0. The other two rows pass with the
            // schema's defaults and are sorted by their shown text, so "Heart care" comes before
            // "Surgery".
            common.CreateDataDropDown("spec_tab", "cd", "(case when inettxt = '' then txt else inettxt end)", ref list, " inet_acces = 1 and inactive = 0 ");

            Assert.Equal(2, list.Items.Count);
            Assert.Equal("Heart care", list.Items[0].Text);
            Assert.Equal("CAR", list.Items[0].Value);
            Assert.Equal("SUR", list.Items[1].Value);
        }

        [Fact]
        public void Paging_SplitsTheOrderedLinksIntoPagesAndLinksThem()
        {
            List<string> links = null;
            // The trailing comma adds no empty link, so all five are kept, and the first two form
            // the first page.
            Assert.Equal("'4','2'", common.CreatePagedSqlIn(ref links, "'4','2','9','7','5',", 2, 0));
            Assert.Equal(5, links.Count);
            // With two links per page, 4 yields only the fifth link, and 6 yields Error because no
            // link is left.
            Assert.Equal("'5'", common.ViewPagedSqlIn(ref links, 2, 4));
            Assert.Equal("Error", common.ViewPagedSqlIn(ref links, 2, 6));
            Assert.Equal("'4','2','9','7','5'", common.ViewCompleteSqlIn(ref links));
            // Five links at two per page make three pages. The page at 1 is shown unlinked as page
            // 2, and the others link with their page number and the alpha order.
            Assert.Equal("<div class='pager'>Pages: <a href='?page=1&alpha=ASC'>1</a> <span class='currentPage'>2</span> <a href='?page=3&alpha=ASC'>3</a></div>",
                common.CreatePagedLinks(ref links, 2, 1, "ASC", "Pages:"));
        }

        [Fact]
        public void RebuildSortOrder_DropsGoneLinksAndSortsByName()
        {
            string lee = Physician("Lee").ToString(), abel = Physician("Abel").ToString(), ray = Physician("Ray").ToString();
            List<string> links = new List<string> { ray, "0", lee, abel };
            // The "0" link has no physician and is dropped. With no order given, the result is the
            // same as DESC: Ray, Lee, Abel.
            Assert.Equal(new[] { ray, lee, abel }, common.RebuildSortOrder(ss, links).ToArray());
            Assert.Equal(new[] { ray, lee, abel }, common.RebuildSortOrder(ss, links, "DESC").ToArray());
            Assert.Equal(new[] { abel, lee, ray }, common.RebuildSortOrder(ss, links, "ASC").ToArray());
        }

        [Fact]
        public void SavePatient_StoresTheCallerAndReturnsItsKey()
        {
            // The returned link is a key used directly in the query. The phone is expected cut
            // from 16 to 15 digits, and the quote in O'Neil is stored as typed.
            string link = common.SavePatient("YYYYYY", "enr");
            DataRow patient = ss.SimpleSelect("select first_name, last_name, phone from patient where link = " + link).Rows[0];
            Assert.Equal("Ann", patient["first_name"]);
            Assert.Equal("O'Neil", patient["last_name"]);
            Assert.Equal("555123456789012", patient["phone"]);
        }

        [Fact]
        public void Cleanse_CutsAndEscapesForASqlLiteral()
        {
            // " O'Neil " is trimmed, cut to "O'Ne" and only then escaped, so the result is five
            // characters long.
            Assert.Equal("O''Ne", common.Cleanse(" O'Neil ", 4));
            Assert.Equal("a''b", common.Cleanse("a'b"));
            Assert.Equal("", common.Cleanse(null));
            // Null gives an empty string by default, but null when the third argument is false.
            Assert.Null(common.Cleanse(null, 0, false));
        }

        [Fact]
        public void CheckSystemBrand_RefusesALicenceThatIsNotBrandedForThePortal()
        {
            // With no licence row the check fails. It still fails after a licence with PhysRefL=1
            // whose brand is the hash of other text. It fails too when a PhysRefL=0 licence
            // carries the hash of its own text.
            Assert.False(common.CheckSystemBrand());
            Sql("insert into Mellavex_Version (version, license) values ('5.0', 'callChgHospL=0;PhysRefL=1;')");
            Sql("update sysmsl2 set brand = '" + AlneVia.Util.getMD5Hash("another licence") + "'");
            Assert.False(common.CheckSystemBrand());
            Sql("update Mellavex_Version set license = 'callChgHospL=0;PhysRefL=0;'");
            Sql("update sysmsl2 set brand = '" + AlneVia.Util.getMD5Hash("callChgHospL=0;PhysRefL=0;") + "'");
            Assert.False(common.CheckSystemBrand());
        }
    }
}
