/*
 * Checks the flat-file export engine against a fresh temp folder and three physician rows. The
 * constructor points the system export path and URL at that folder, defines three variables and
 * runs a filter over all DRNAME rows. Each test then adds an export row with its ordered field
 * rows, calls genExport with that filter, and reads back the pipe-separated result and the written
 * file.
 */
using System.IO;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    // Flat-file exports: RSList.genExport as the engine's callers make it, into the export folder of sysmsl2.
    public class ExportTests : DatabaseTests
    {
        private readonly int filter;
        /// <summary>
        /// Each test instance gets a new folder, so the files of one test never meet those of
        /// another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "exports-" + Database.NewName());

        public ExportTests()
        {
            Directory.CreateDirectory(folder);
            Sql("update sysmsl2 set exportPath = '" + folder + "', exportHTTPPath = 'http://127.0.0.1/exports'");
            Variable("DR_ID", "DRNAME", "drname.dr_id");
            Variable("DR_LNAME", "DRNAME", "drname.dr_lname");
            Variable("DR_TITLE", "DRNAME", "drname.drtitle");
            foreach (string dr in new[] { "D1:Lee:MD", "D2:Abel:DO", "D3:Ray:MD" })
            {
                string[] f = dr.Split(':');
                Sql("insert into drname (dr_id, dr_lname, drtitle) values ('" + f[0] + "', '" + f[1] + "', '" + f[2] + "')");
            }
            // The filter's link is kept because genExport receives it to pick the records.
            filter = ss.Insert_Record("insert into rs_real (full_name, descript, masterdbf) values ('All', 'All', 'DRNAME')");
            RunFilter(filter);
        }

        private int Export(string type, string delimiter, string outName, params string[] fields)
        {
            // The begining value becomes the file's first line, as both file assertions show.
            int export = ss.Insert_Record("insert into exports (full_name, type, delimiter, out_name, begining) values ('Staff', '" + type + "', '" + delimiter + "', '" + outName + "', 'STAFF')");
            for (int i = 0; i < fields.Length; i++)
            {
                // Each spec is NAME:length[:format]; for example, "DR_LNAME:0:UPPER" gives rsfield
                // DR_LNAME, len 0 and f_mat UPPER, and ord is the spec's position.
                string[] f = fields[i].Split(':');
                Sql("insert into exp_fiel (l_exports, ord, rsfield, len, f_mat) values (" + export + ", " + i + ", '" + f[0] + "', " + f[1] + ", '" + (f.Length > 2 ? f[2] : "") + "')");
            }
            return export;
        }

        [Fact]
        public void GenExport_WritesTheDelimitedFile()
        {
            int export = Export("2", ",", "staff.csv", "DR_ID:0", "DR_LNAME:0:UPPER", "DR_TITLE:0");

            string result = new RSList().genExport(Database.Server, db, export.ToString(), "AB", "", "", filter);

            string file = Path.Combine(folder, "staff.csv");
            // The result reads success flag|message|file path|URL, and the URL is exportHTTPPath
            // joined with the out name.
            Assert.Equal("True|3 records exported.\r\nExport File was created successfully.|" + file + "|http://127.0.0.1/exports/staff.csv", result);
            Assert.Equal("STAFF\r\nD1,LEE,MD\r\nD2,ABEL,DO\r\nD3,RAY,MD\r\n", File.ReadAllText(file));
            Assert.Contains("Filter name    : All", ss.SimpleSelect("select expSummary from exports where link = " + export).Rows[0][0].ToString());
        }

        [Fact]
        public void GenExport_WritesTheFixedWidthFileFieldByField()
        {
            // Type 1 pads or cuts each field to its length: DR_ID at 4 gives "D1" plus two spaces,
            // DR_LNAME at 3 cuts a four-letter name to three letters, and DR_TITLE at 3 lowers MD
            // and pads it to "md ".
            int export = Export("1", "", "/staff.txt", "DR_ID:4", "DR_LNAME:3", "DR_TITLE:3:LOWER");

            string result = new RSList().genExport(Database.Server, db, export.ToString(), "AB", "", "", filter);

            Assert.StartsWith("True|3 records exported.", result);
            // The last element is empty because the file ends with a line break; the leading slash
            // of the out name still puts the file in the export folder.
            Assert.Equal(new[] { "STAFF", "D1  Leemd ", "D2  Abedo ", "D3  Raymd ", "" }, File.ReadAllText(Path.Combine(folder, "staff.txt")).Split(new[] { "\r\n" }, System.StringSplitOptions.None));
        }

        [Fact]
        public void GenExport_OfAnExportThatDoesNotExist_SaysSo()
        {
            // A missing export gives False, with empty path and URL fields.
            Assert.Equal("False|An Export ERROR has occurred. \r\nEXPORTS record does not exist.||", new RSList().genExport(Database.Server, db, "999", "AB", "", "", filter));
        }
    }
}
