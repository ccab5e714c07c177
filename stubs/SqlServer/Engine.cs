// Stand-in for Microsoft SQL Server: runs the T-SQL of one session on a SQLite file a database
// (control flow, variables, procedures and dynamic SQL here; each statement rewritten by Rewriter).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Engine : IDisposable
    {
        public class Column { public string Name; public byte Tds; public int Size; public byte Scale; }
        public class Result { public List<Column> Columns; public List<object[]> Rows = new List<object[]>(); public long Count = -1; }
        public class Outcome { public List<Result> Results = new List<Result>(); public int ReturnStatus; }
        public class SqlError : Exception
        {
            public readonly int Number;
            public SqlError(int number, string message) : base(message) { Number = number; }
        }

        private class Scope
        {
            public Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Outcome Outcome;
            public bool Returned;
            public string Text;
        }

        private static readonly object schemaLock = new object();
        private readonly Server server;
        public readonly string Database;
        private SqliteConnection conn;
        private readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Engine(Server server, string database)
        {
            this.server = server;
            Database = database;
            lock (schemaLock)
            {
                bool fresh = !File.Exists(FileOf(database));
                Open();
                if (fresh)
                {
                    NonQuery("CREATE TABLE __procs (name varchar(128) COLLATE TSQL PRIMARY KEY, params text, body text)", null);
                    if (server.SchemaFile != null) LoadScript(File.ReadAllText(server.SchemaFile));
                }
            }
        }

        private string FileOf(string db) { return Path.Combine(server.DataFolder, db.ToLowerInvariant() + ".db"); }

        private void Open()
        {
            conn = new SqliteConnection("Data Source=" + FileOf(Database) + ";Default Timeout=30");
            conn.Open();
            // the catalog views that the project's SQL reads
            NonQuery("CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name COLLATE TSQL AS name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype FROM sqlite_master WHERE type IN ('table', 'view')"
                + " UNION ALL SELECT -rowid, name, 'U' FROM sqlite_temp_master WHERE type = 'table';"
                + " CREATE TEMP VIEW syscolumns AS SELECT m.rowid AS id, p.name COLLATE TSQL AS name, lower(p.type) AS xtype FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table';"
                + " CREATE TEMP VIEW systypes AS SELECT DISTINCT lower(CASE WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE p.type END) AS name, lower(p.type) AS xtype FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table';"
                + " CREATE TEMP VIEW sysindexes AS SELECT t.rowid AS id, i.name COLLATE TSQL AS name FROM sqlite_master i JOIN sqlite_master t ON t.name = i.tbl_name WHERE i.type = 'index';"
                + " CREATE TEMP VIEW information_schema_columns AS SELECT m.name COLLATE TSQL AS TABLE_NAME, p.name COLLATE TSQL AS COLUMN_NAME, lower(p.type) AS DATA_TYPE FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table';"
                + " CREATE TEMP VIEW sys_databases AS " + string.Join(" UNION ALL ", Directory.GetFiles(server.DataFolder, "*.db").OrderBy(f => f).Select((f, i) => "SELECT '" + Path.GetFileNameWithoutExtension(f).Replace("'", "''") + "' COLLATE TSQL AS name, " + (i + 1) + " AS database_id")), null);
            attached.Clear();
        }

        // A new session on a pooled connection: temporary tables and attachments go.
        public void Reset()
        {
            conn.Close();
            Open();
        }

        public void Dispose() { conn.Close(); }

        // A script of batches separated by GO lines.
        public void LoadScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (batch.Trim().Length > 0) ExecuteBatch(batch, new Dictionary<string, object>());
        }

        public Outcome ExecuteBatch(string sql, Dictionary<string, object> vars, bool asProcedure = false)
        {
            Scope sc = new Scope { Outcome = new Outcome() };
            foreach (KeyValuePair<string, object> v in vars) sc.Vars[v.Key.StartsWith("@") ? v.Key : "@" + v.Key] = v.Value;
            Run(sql, sc);
            return sc.Outcome;
        }

        public Outcome ExecuteProcedure(string name, List<KeyValuePair<string, object>> args)
        {
            Scope sc = new Scope { Outcome = new Outcome() };
            CallProcedure(name, args, sc);
            return sc.Outcome;
        }

        private void Run(string sql, Scope sc)
        {
            string saved = sc.Text;
            sc.Text = Rewriter.Prepare(sql);
            TSqlFragment script = Rewriter.Parse(sc.Text);
            foreach (TSqlBatch batch in ((TSqlScript)script).Batches)
                foreach (TSqlStatement st in batch.Statements)
                {
                    if (sc.Returned) break;
                    Exec(st, sc);
                }
            sc.Text = saved;
        }

        private void Exec(TSqlStatement st, Scope sc)
        {
            if (st is BeginEndBlockStatement)
            {
                foreach (TSqlStatement s in ((BeginEndBlockStatement)st).StatementList.Statements)
                {
                    if (sc.Returned) return;
                    Exec(s, sc);
                }
            }
            else if (st is IfStatement)
            {
                IfStatement ifs = (IfStatement)st;
                if (Convert.ToInt64(Eval("CASE WHEN " + Sql(ifs.Predicate, sc) + " THEN 1 ELSE 0 END", sc)) == 1)
                    Exec(ifs.ThenStatement, sc);
                else if (ifs.ElseStatement != null)
                    Exec(ifs.ElseStatement, sc);
            }
            else if (st is ReturnStatement)
            {
                ReturnStatement rs = (ReturnStatement)st;
                object v = rs.Expression == null ? 0 : Eval(Sql(rs.Expression, sc), sc);
                sc.Outcome.ReturnStatus = v == null || v is DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                sc.Returned = true;
            }
            else if (st is CreateFunctionStatement)
            {
                // a scalar function: kept as its RETURN expression, put in place where it is called
                CreateFunctionStatement cf = (CreateFunctionStatement)st;
                // Only the last statement of a BEGIN…END body is kept as the function, and it must
                // be a RETURN. Any DECLARE, SET or IF before it is dropped. SQL Server runs the
                // whole body.
                TSqlStatement body = cf.StatementList.Statements[0];
                if (body is BeginEndBlockStatement) body = ((BeginEndBlockStatement)body).StatementList.Statements.Last();
                string name = "fn:" + cf.Name.BaseIdentifier.Value;
                string pars = string.Join("\n", cf.Parameters.Select(pp => pp.VariableName.Value));
                NonQuery("DELETE FROM __procs WHERE name = @n", new Dictionary<string, object> { { "@n", name } });
                NonQuery("INSERT INTO __procs (name, params, body) VALUES (@n, @p, @b)", new Dictionary<string, object> { { "@n", name }, { "@p", pars }, { "@b", Text(((ReturnStatement)body).Expression, sc) } });
            }
            else if (st is ProcedureStatementBody)
            {
                ProcedureStatementBody p = (ProcedureStatementBody)st;
                string name = p.ProcedureReference.Name.BaseIdentifier.Value;
                StringBuilder pars = new StringBuilder();
                foreach (ProcedureParameter pp in p.Parameters)
                    pars.Append(pp.VariableName.Value + "\t" + (pp.Value == null ? "" : Text(pp.Value, sc)) + "\n");
                IList<TSqlStatement> body = p.StatementList.Statements;
                string text = sc.Text.Substring(body[0].StartOffset, body[body.Count - 1].StartOffset + body[body.Count - 1].FragmentLength - body[0].StartOffset);
                // ALTER PROCEDURE on a procedure that does not exist creates it here. SQL Server
                // rejects it. Only CREATE of an existing name raises 2714.
                if (!(st is CreateProcedureStatement) || Procedure(name) == null)
                {
                    NonQuery("DELETE FROM __procs WHERE name = @n", new Dictionary<string, object> { { "@n", name } });
                    NonQuery("INSERT INTO __procs (name, params, body) VALUES (@n, @p, @b)", new Dictionary<string, object> { { "@n", name }, { "@p", pars.ToString() }, { "@b", text } });
                }
                else throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            }
            else if (st is DropProcedureStatement)
            {
                foreach (SchemaObjectName n in ((DropProcedureStatement)st).Objects)
                {
                    if (Procedure(n.BaseIdentifier.Value) == null)
                    {
                        if (((DropProcedureStatement)st).IsIfExists) continue;
                        throw new SqlError(3701, "Cannot drop the procedure '" + n.BaseIdentifier.Value + "', because it does not exist or you do not have permission.");
                    }
                    NonQuery("DELETE FROM __procs WHERE name = @n", new Dictionary<string, object> { { "@n", n.BaseIdentifier.Value } });
                }
            }
            else if (st is ExecuteStatement)
            {
                ExecuteSpecification spec = ((ExecuteStatement)st).ExecuteSpecification;
                if (spec.ExecutableEntity is ExecutableStringList)
                {
                    StringBuilder dyn = new StringBuilder();
                    foreach (ValueExpression v in ((ExecutableStringList)spec.ExecutableEntity).Strings)
                        dyn.Append(Convert.ToString(Eval(Sql(v, sc), sc)));
                    Scope inner = new Scope { Outcome = sc.Outcome };
                    Run(dyn.ToString(), inner);
                }
                else
                {
                    ExecutableProcedureReference pr = (ExecutableProcedureReference)spec.ExecutableEntity;
                    List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
                    foreach (ExecuteParameter ep in pr.Parameters)
                        args.Add(new KeyValuePair<string, object>(ep.Variable == null ? "" : ep.Variable.Name, Eval(Sql(ep.ParameterValue, sc), sc)));
                    string name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                    Scope inner = new Scope { Outcome = new Outcome() };
                    CallProcedure(name, args, inner);
                    sc.Outcome.Results.AddRange(inner.Outcome.Results);
                    if (spec.Variable != null) sc.Vars[spec.Variable.Name] = inner.Outcome.ReturnStatus;
                }
            }
            else if (st is SelectStatement && ((SelectStatement)st).Into != null)
            {
                SelectStatement ss = (SelectStatement)st;
                string target = ss.Into.BaseIdentifier.Value;
                string select = Rewriter.Rewrite(st, sc.Text, this, ss.Into);
                // A ## table is created as an ordinary table in the database file, so it stays
                // after the session. SQL Server drops a global temporary table once no session
                // uses it.
                bool temp = target.StartsWith("#") && !target.StartsWith("##");
                Query("CREATE " + (temp ? "TEMP " : "") + "TABLE \"" + target + "\" AS " + select, sc, false);
                sc.Outcome.Results.Add(new Result { Count = Changes() });
            }
            else if (st is SelectStatement)
            {
                Result r = Query(Rewriter.Rewrite(st, sc.Text, this, null), sc, true, TypeHints((SelectStatement)st));
                r.Count = r.Rows.Count;
                sc.Outcome.Results.Add(r);
            }
            else if (st is PredicateSetStatement || st is SetRowCountStatement || st is UseStatement || st is PrintStatement
                || st is SetTransactionIsolationLevelStatement || st is SetIdentityInsertStatement || st is SetCommandStatement)
            {
            }
            else if (st is UpdateStatement && ((UpdateStatement)st).UpdateSpecification.OutputClause != null)
            {
                // UPDATE ... OUTPUT inserted.x: SQLite's RETURNING gives the new values as the result
                string returning = Regex.Replace(Text(((UpdateStatement)st).UpdateSpecification.OutputClause, sc).Substring(6), @"\binserted\.", "", RegexOptions.IgnoreCase);
                Result r = Query(Sql(st, sc) + " RETURNING " + returning, sc, true);
                r.Count = r.Rows.Count;
                sc.Outcome.Results.Add(r);
            }
            else if (st is TruncateTableStatement)
            {
                // TRUNCATE TABLE runs as a plain DELETE and adds no row-count result, just as SQL
                // Server returns none for TRUNCATE.
                Query("DELETE FROM " + Rewriter.Rewrite(((TruncateTableStatement)st).TableName, sc.Text, this, null), sc, false);
            }
            else
            {
                Query(Rewriter.Rewrite(st, sc.Text, this, null), sc, false);
                if (st is InsertStatement || st is UpdateStatement || st is DeleteStatement)
                    sc.Outcome.Results.Add(new Result { Count = Changes() });
            }
        }

        private void CallProcedure(string name, List<KeyValuePair<string, object>> args, Scope sc)
        {
            string[] proc = Procedure(name);
            if (proc == null) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            string[] pars = proc[0].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pars.Length; i++)
            {
                string[] p = pars[i].Split('\t');
                object v = null;
                bool given = false;
                foreach (KeyValuePair<string, object> a in args)
                    if (string.Equals(a.Key, p[0], StringComparison.OrdinalIgnoreCase)) { v = a.Value; given = true; }
                if (!given && i < args.Count && args[i].Key == "") { v = args[i].Value; given = true; }
                if (!given && p[1].Length > 0) v = Eval(Rewriter.Rewrite(Rewriter.Parse("SELECT " + p[1]), "SELECT " + p[1], this, null).Substring(7), sc);
                else if (!given) throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + p[0] + "', which was not supplied.");
                sc.Vars[p[0]] = v;
            }
            Run(proc[1], sc);
        }

        // The SQLite text of a call of a scalar function of the database, or null.
        public string InlineFunction(string name, IList<string> args)
        {
            string[] fn = Procedure("fn:" + name);
            if (fn == null) return null;
            string expr = fn[1];
            string[] pars = fn[0].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pars.Length && i < args.Count; i++)
                expr = Regex.Replace(expr, Regex.Escape(pars[i]) + @"\b", "(" + args[i].Replace("$", "$$") + ")", RegexOptions.IgnoreCase);
            string select = Rewriter.Prepare("SELECT " + expr);
            return "(" + Rewriter.Rewrite(Rewriter.Parse(select), select, this, null).Substring(7) + ")";
        }

        private string[] Procedure(string name)
        {
            using (SqliteCommand c = new SqliteCommand("SELECT params, body FROM __procs WHERE name = @n", conn))
            {
                c.Parameters.AddWithValue("@n", name);
                using (SqliteDataReader r = c.ExecuteReader())
                    return r.Read() ? new[] { r.GetString(0), r.GetString(1) } : null;
            }
        }

        private string Sql(TSqlFragment f, Scope sc) { return Rewriter.Rewrite(f, sc.Text, this, null); }
        private string Text(TSqlFragment f, Scope sc) { return sc.Text.Substring(f.StartOffset, f.FragmentLength); }

        private object Eval(string expr, Scope sc)
        {
            Result r = Query("SELECT " + expr, sc, true);
            object v = r.Rows.Count > 0 ? r.Rows[0][0] : null;
            return v is DBNull ? null : v;
        }

        // Another database named in a query, e.g. Master.dbo.table, is attached under its name.
        public void Attach(string db)
        {
            if (string.Equals(db, Database, StringComparison.OrdinalIgnoreCase) || attached.Contains(db)) return;
            // Opening an Engine creates the other database's file, loading the schema script into
            // it, when no such file exists. SQL Server instead fails with "Database does not
            // exist" for an unknown name.
            new Engine(server, db).Dispose();
            NonQuery("ATTACH DATABASE @f AS \"" + db + "\"", new Dictionary<string, object> { { "@f", FileOf(db) } });
            attached.Add(db);
        }

        private long Changes()
        {
            using (SqliteCommand c = new SqliteCommand("SELECT changes()", conn)) return Convert.ToInt64(c.ExecuteScalar());
        }

        private void NonQuery(string sql, Dictionary<string, object> pars)
        {
            using (SqliteCommand c = new SqliteCommand(sql, conn))
            {
                if (pars != null) foreach (KeyValuePair<string, object> p in pars) c.Parameters.AddWithValue(p.Key, p.Value);
                c.ExecuteNonQuery();
            }
        }

        private static object Bind(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? 1 : 0;
            // A decimal parameter is bound as a double, so values with more than about 15
            // significant digits lose precision. SQL Server keeps the exact decimal.
            if (v is decimal) return (double)(decimal)v;
            return v;
        }

        // The declared types of the select list's ISNULL(column, …) and (SELECT column …), which SQLite does not give:
        // T-SQL types them as the column.
        private List<string> TypeHints(SelectStatement st)
        {
            QuerySpecification qs = st.QueryExpression as QuerySpecification;
            if (qs == null || qs.SelectElements.Any(e => !(e is SelectScalarExpression))) return null;
            return qs.SelectElements.Select(e => TypeOf(((SelectScalarExpression)e).Expression, qs)).ToList();
        }

        private string TypeOf(ScalarExpression e, QuerySpecification qs)
        {
            FunctionCall f = e as FunctionCall;
            if (f != null && (f.FunctionName.Value.ToLowerInvariant() == "isnull" || f.FunctionName.Value.ToLowerInvariant() == "coalesce") && f.Parameters.Count > 0)
                return TypeOf(f.Parameters[0], qs);
            if (e is ParenthesisExpression) return TypeOf(((ParenthesisExpression)e).Expression, qs);
            ScalarSubquery sub = e as ScalarSubquery;
            QuerySpecification inner = sub == null ? null : sub.QueryExpression as QuerySpecification;
            if (inner != null && inner.SelectElements.Count == 1 && inner.SelectElements[0] is SelectScalarExpression)
                return TypeOf(((SelectScalarExpression)inner.SelectElements[0]).Expression, inner);
            ColumnReferenceExpression c = e as ColumnReferenceExpression;
            if (c == null || c.MultiPartIdentifier == null || qs.FromClause == null) return null;
            IList<Identifier> ids = c.MultiPartIdentifier.Identifiers;
            string qualifier = ids.Count > 1 ? ids[ids.Count - 2].Value : null;
            foreach (NamedTableReference t in qs.FromClause.TableReferences.SelectMany(Tables))
            {
                string name = t.SchemaObject.BaseIdentifier.Value;
                if (qualifier != null && !string.Equals(qualifier, name, StringComparison.OrdinalIgnoreCase) && (t.Alias == null || !string.Equals(qualifier, t.Alias.Value, StringComparison.OrdinalIgnoreCase))) continue;
                using (SqliteCommand cmd = new SqliteCommand("SELECT type FROM pragma_table_info(@t) WHERE name = @c COLLATE NOCASE", conn))
                {
                    cmd.Parameters.AddWithValue("@t", name);
                    cmd.Parameters.AddWithValue("@c", ids[ids.Count - 1].Value);
                    object type = cmd.ExecuteScalar();
                    if (type != null) return type.ToString().ToLowerInvariant();
                }
            }
            return null;
        }

        private static IEnumerable<NamedTableReference> Tables(TableReference t)
        {
            if (t is NamedTableReference) return new[] { (NamedTableReference)t };
            if (t is JoinTableReference) return Tables(((JoinTableReference)t).FirstTableReference).Concat(Tables(((JoinTableReference)t).SecondTableReference));
            return Enumerable.Empty<NamedTableReference>();
        }

        private Result Query(string sql, Scope sc, bool rows, List<string> hints = null)
        {
            using (SqliteCommand c = new SqliteCommand(sql, conn))
            {
                foreach (Match m in Regex.Matches(sql, @"(?<![\w@])@\w+"))
                    if (!c.Parameters.Contains(m.Value))
                    {
                        object v;
                        if (!sc.Vars.TryGetValue(m.Value, out v))
                            throw new SqlError(137, "Must declare the scalar variable \"" + m.Value + "\".");
                        c.Parameters.AddWithValue(m.Value, Bind(v));
                    }
                try
                {
                    if (!rows) { c.ExecuteNonQuery(); return null; }
                    using (SqliteDataReader r = c.ExecuteReader()) return Read(r, hints);
                }
                catch (SqliteException e)
                {
                    string msg = e.Message.Replace("\r\n", " ").Replace("\n", " ");
                    // Only three SQLite messages are mapped to SQL Server error numbers: missing
                    // table 208, UNIQUE violation 2627 and missing column 207. Every other
                    // failure, constraint or type errors included, is reported as 102, which SQL
                    // Server uses only for syntax errors.
                    int number = msg.Contains("no such table") ? 208 : msg.Contains("UNIQUE") ? 2627 : msg.Contains("no such column") ? 207 : 102;
                    throw new SqlError(number, msg + " (in: " + sql + ")");
                }
            }
        }

        private static Result Read(SqliteDataReader r, List<string> hints)
        {
            Result res = new Result { Columns = new List<Column>() };
            string[] decl = new string[r.FieldCount];
            for (int i = 0; i < r.FieldCount; i++)
            {
                res.Columns.Add(new Column { Name = r.GetName(i) ?? "" });
                decl[i] = (r.GetDataTypeName(i) ?? "").ToLowerInvariant();
                if (decl[i].Length == 0 && hints != null && i < hints.Count && hints[i] != null) decl[i] = hints[i];
            }
            while (r.Read())
            {
                object[] row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    try { row[i] = r.GetValue(i); }
                    catch (Exception)
                    {
                        try { row[i] = r.GetString(i); } catch (Exception) { row[i] = DBNull.Value; }
                    }
                }
                res.Rows.Add(row);
            }
            for (int i = 0; i < res.Columns.Count; i++) Type(res, i, decl[i], hints != null && i < hints.Count && hints[i] != null);
            return res;
        }

        // The TDS type of a column: from its declared type, else from its values.
        private static void Type(Result res, int i, string decl, bool hinted)
        {
            Column c = res.Columns[i];
            IEnumerable<object> values = res.Rows.Select(row => row[i]).Where(v => v != null && !(v is DBNull));
            if (decl.Length == 0)
            {
                object first = values.FirstOrDefault();
                if (first == null || first is long || first is int)
                    decl = values.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? "int" : "bigint";
                else if (first is double) decl = "float";
                else if (first is byte[]) decl = "varbinary";
                else if (first is DateTime || values.All(v => v is string && Functions.IsIsoDate((string)v))) decl = "datetime";
                else decl = "nvarchar";
            }
            if (decl == "bigint") { c.Tds = 0x26; c.Size = 8; }
            else if (decl == "smallint") { c.Tds = 0x26; c.Size = 2; }
            else if (decl == "tinyint") { c.Tds = 0x26; c.Size = 1; }
            else if (decl == "int" || decl == "integer") { c.Tds = 0x26; c.Size = 4; }
            else if (decl == "bit") { c.Tds = 0x68; c.Size = 1; }
            else if (decl.Contains("date") || decl.Contains("time")) { c.Tds = 0x6F; c.Size = 8; }
            else if (decl.Contains("money")) { c.Tds = 0x6E; c.Size = 8; }
            else if (decl.StartsWith("decimal") || decl.StartsWith("numeric"))
            {
                Match m = Regex.Match(decl, @",\s*(\d+)");
                c.Tds = 0x6A; c.Scale = (byte)(m.Success ? int.Parse(m.Groups[1].Value) : 0);
            }
            else if (decl.Contains("float") || decl.Contains("real") || decl.Contains("double")) { c.Tds = 0x6D; c.Size = 8; }
            else if (decl.Contains("binary") || decl.Contains("image") || decl.Contains("blob")) { c.Tds = 0xA5; c.Size = 0xFFFF; }
            else
            {
                c.Tds = 0xE7;
                c.Size = values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? 0xFFFF : 8000;
            }
            foreach (object[] row in res.Rows)
            {
                object v = row[i];
                if (v == null || v is DBNull) continue;
                if (c.Tds == 0x6F && !(v is DateTime)) row[i] = Functions.ToDate(v) ?? (object)DBNull.Value;
                // ISNULL(number, '') of a typed column: the text converted as T-SQL does, '' to 0
                else if (hinted && v is string && (c.Tds == 0x26 || c.Tds == 0x68 || c.Tds == 0x6A || c.Tds == 0x6D || c.Tds == 0x6E))
                    row[i] = ((string)v).Trim().Length == 0 ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                else if (c.Tds == 0xE7 && v is DateTime) row[i] = ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                else if (c.Tds == 0xA5 && !(v is byte[])) row[i] = Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }
    }
}
