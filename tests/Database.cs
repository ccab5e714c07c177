using System;
using System.IO;
using TelvaVan;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The SQL Server stand-in, started once in this process on the port of App.config's SQLauth with db/schema.sql;
    // each test class takes a database of its own, made fresh from the schema.
    public static class Database
    {
        private static SqlServer.Server server;
        /// <summary>
        /// This throws when no folder above the binaries holds db/schema.sql: the walk reaches the
        /// root and Path.Combine gets null.
        /// </summary>
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "db", "schema.sql"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string Server
        {
            get
            {
                // Only the first caller starts the server; later calls reuse it for the whole
                // process.
                lock (Root)
                {
                    if (server == null)
                    {
                        // A new folder each run, so no database left by an earlier run is found.
                        string data = Path.Combine(Path.GetTempPath(), "sqlserver-tests-" + Guid.NewGuid().ToString("N"));
                        string auth = System.Configuration.ConfigurationManager.AppSettings["SQLauth"];
                        int port = int.Parse(auth.Substring(auth.IndexOf(',') + 1, auth.IndexOf("^LOGIN") - auth.IndexOf(',') - 1));
                        server = new SqlServer.Server(port, data, Path.Combine(Root, "db", "schema.sql"));
                        server.Start();
                    }
                }
                return "^SERVER~127.0.0.1," + server.Port + "^LOGIN~sa^PASSWORD~test";
            }
        }

        // Outside a web server, Mono's System.Web puts a configuration system of its own in place when it starts,
        // which reads no App.config: the test's own one is put back.
        public static T KeepingConfiguration<T>(Func<T> make)
        {
            System.Reflection.FieldInfo system = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            object saved = system.GetValue(null);
            T made = make();
            system.SetValue(null, saved);
            return made;
        }

        // The first column of the rows of a query, each followed by a comma.
        public static string Links(SqlSelect ss, string sql)
        {
            string links = "";
            // A null first column adds just the comma, and rows 3 and 5 give "3,5,".
            foreach (System.Data.DataRow row in ss.SimpleSelect(sql).Rows) links += row[0] + ",";
            return links;
        }

        // The file-handling stand-in (the port of App.config's WSFileHandling) serving a folder of one 2 x 1 picture, named as given.
        public static Service PictureService(string picture)
        {
            string folder = Path.Combine(Path.GetTempPath(), "images-" + NewName());
            Directory.CreateDirectory(folder);
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(2, 1)) bitmap.Save(Path.Combine(folder, picture), System.Drawing.Imaging.ImageFormat.Png);
            // The port is fixed and must match App.config's WSFileHandling; the picture is PNG
            // whatever its name's extension.
            return new Service("FileHandling.exe", "--port 14326 --folder " + folder, 14326);
        }

        /// <summary>
        /// 13 characters: t and the first 12 hex digits of a new Guid.
        /// </summary>
        public static string NewName() { return "t" + Guid.NewGuid().ToString("N").Substring(0, 12); }

        public static SqlSelect Open(string database)
        {
            SqlSelect ss = new SqlSelect();
            ss.Initialize(Server, database);
            return ss;
        }
    }

    // A test class with a database of its own (or the one named), made from the schema.
    public abstract class DatabaseTests
    {
        protected readonly string db;
        protected readonly SqlSelect ss;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh database.
        /// </summary>
        protected DatabaseTests() : this(Database.NewName()) { }

        protected DatabaseTests(string database)
        {
            db = database;
            ss = Database.Open(db);
        }

        protected void Sql(string sql) { ss.ExecCommand2(Database.Server, db, sql); }

        // A variable (rs_field) of a table, read by its command, which is also its field.
        protected void Variable(string name, string table, string command)
        {
            // Only the command has its quotes doubled, so name and table must hold no quote.
            Sql("insert into rs_field (full_name, dbf_name, command, f_name, rec_type) values ('" + name + "', '" + table + "', '" + command.Replace("'", "''") + "', '" + command.Replace("'", "''") + "', 'C')");
        }

        // A filter (rs_real) of physicians on their last name (DR_LNAME), by the operator and value given.
        protected int NameFilter(string name, string op, string value)
        {
            int filter = ss.Insert_Record("insert into rs_real (descript, masterdbf) values ('" + name + "', 'DRNAME')");
            Sql("insert into rs_filt (l_rs_real, l_rs_field, full_name, ord, operator, dbf_name, operator2, filt_value) values (" + filter + ", 1, 'DR_LNAME', 1, '', 'DRNAME', '" + op + "', '" + value + "')");
            return filter;
        }

        // The table of a filter's records, made as the engine's callers make it.
        protected void RunFilter(int filter) { new RennoZa.RSFilt().Execute(Database.Server, db + ":FAC_CD=L_SYSLOGIN=", filter, RennoZa.RSFilt.UserRight.Log); }
    }
}
