// Stand-in for Microsoft SQL Server: turns one T-SQL statement into SQLite's dialect
// (TOP, CONVERT/CAST, string +, ISNULL, date parts, temp tables, dbo. and other databases, FOR XML PATH, IDENTITY).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    internal static class Rewriter
    {
        // Token rewrites outside quoted text, before parsing.
        public static string Prepare(string sql)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Match m in Regex.Matches(sql, @"'(?:[^']|'')*'|[^']+|'"))
            {
                string part = m.Value;
                if (!part.StartsWith("'"))
                {
                    // Table hints are simply removed, so NOLOCK, UPDLOCK and the others change
                    // nothing here, whereas SQL Server applies them to its locking.
                    part = Regex.Replace(part, @"\bWITH\s*\(\s*(NOLOCK|ROWLOCK|UPDLOCK|READPAST|HOLDLOCK|READUNCOMMITTED)(\s*,\s*\w+)*\s*\)", " ", RegexOptions.IgnoreCase);
                    part = Regex.Replace(part, @"\(\s*NOLOCK\s*\)", " ", RegexOptions.IgnoreCase);
                    part = Regex.Replace(part, @"(?<!\b(AS|CONVERT\s*\()\s*n?varchar\s*)\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
                    part = Regex.Replace(part, @"\b(NON)?CLUSTERED\b", "", RegexOptions.IgnoreCase);
                    part = Regex.Replace(part, @"\bON\s*\[PRIMARY\]", "", RegexOptions.IgnoreCase);
                    part = Regex.Replace(part, @"(?<![\w.@#$])(\d+)(?=[A-DF-WYZa-df-wyz_])", "$1 ");
                }
                sb.Append(part);
            }
            return sb.ToString();
        }

        public static TSqlFragment Parse(string sql)
        {
            IList<ParseError> errors;
            TSqlFragment f = new TSql160Parser(true).Parse(new StringReader(sql), out errors);
            if (errors.Count > 0)
                throw new Engine.SqlError(102, "Incorrect syntax: " + errors[0].Message + " (line " + errors[0].Line + ")");
            return f;
        }

        private struct Edit { public int At, Length, Seq; public string Text; }

        public static string Rewrite(TSqlFragment f, string text, Engine engine, TSqlFragment drop)
        {
            Visitor v = new Visitor { Text = text, Engine = engine, Start = f.StartOffset };
            f.Accept(v);
            if (drop != null)
            {
                int start = text.LastIndexOf("INTO", drop.StartOffset, StringComparison.OrdinalIgnoreCase);
                v.Replace(start, drop.StartOffset + drop.FragmentLength - start, " ");
            }
            int end = f.StartOffset + f.FragmentLength;
            StringBuilder sb = new StringBuilder();
            int at = f.StartOffset;
            foreach (Edit e in v.Edits.OrderBy(e => e.At).ThenBy(e => e.Length).ThenBy(e => e.Seq))
            {
                if (e.At < at) continue;
                sb.Append(text, at, e.At - at).Append(e.Text);
                at = e.At + e.Length;
            }
            if (at < end) sb.Append(text, at, end - at);
            return sb.ToString();
        }

        private class Visitor : TSqlFragmentVisitor
        {
            public string Text;
            public Engine Engine;
            public int Start;
            public List<Edit> Edits = new List<Edit>();

            public void Replace(int at, int length, string text) { Edits.Add(new Edit { At = at, Length = length, Text = text, Seq = Edits.Count }); }
            private void Replace(TSqlFragment f, string text) { Replace(f.StartOffset, f.FragmentLength, text); }
            private static int End(TSqlFragment f) { return f.StartOffset + f.FragmentLength; }
            private string Of(TSqlFragment f) { return Text.Substring(f.StartOffset, f.FragmentLength); }

            public override void Visit(FunctionCall node)
            {
                string name = node.FunctionName.Value.ToLowerInvariant();
                if (name == "write" && node.CallTarget is MultiPartIdentifierCallTarget) return;
                if (node.CallTarget != null)
                {
                    string inline = Engine.InlineFunction(node.FunctionName.Value, node.Parameters.Select(Of).ToList());
                    if (inline != null) { Replace(node, inline); return; }
                    Replace(node.StartOffset, node.FunctionName.StartOffset - node.StartOffset, "");
                }
                if (name == "isnull") Replace(node.FunctionName, "ifnull");
                else if (name == "scope_identity" || name == "ident_current") Replace(node, "last_insert_rowid()");
                else if (name == "object_id" && node.Parameters.Count > 0 && node.Parameters[0] is StringLiteral)
                {
                    string obj = ((StringLiteral)node.Parameters[0]).Value.Replace("[", "").Replace("]", "");
                    // Only the last part of the name is kept and looked up in sysobjects by name
                    // alone, so schema and database parts are ignored, unlike SQL Server's
                    // OBJECT_ID.
                    Replace(node, "(SELECT id FROM sysobjects WHERE name = '" + obj.Substring(obj.LastIndexOf('.') + 1).Replace("'", "''") + "')");
                }
                else if ((name == "datediff" || name == "dateadd" || name == "datepart" || name == "datename") && node.Parameters.Count > 0 && (node.Parameters[0] is ColumnReferenceExpression || node.Parameters[0] is IdentifierLiteral))
                    Replace(node.Parameters[0], "'" + Of(node.Parameters[0]) + "'");
            }

            // column.write(text, offset, length) of a (max) column: a function of the column's value
            public override void Visit(FunctionCallSetClause node)
            {
                FunctionCall f = node.MutatorFunction;
                if (f.FunctionName.Value.ToLowerInvariant() != "write" || f.CallTarget == null) return;
                string column = Of(f.CallTarget).TrimEnd('.');
                Replace(node, column + " = tsql_write(" + column + ", " + string.Join(", ", f.Parameters.Select(p => Rewrite(p, Text, Engine, null))) + ")");
            }

            public override void Visit(ConvertCall node)
            {
                Replace(node.StartOffset, node.Parameter.StartOffset - node.StartOffset, "tsql_convert('" + Of(node.DataType) + "', ");
            }

            // OUTPUT of an UPDATE becomes RETURNING at its end (Engine)
            public override void Visit(OutputClause node) { Replace(node, " "); }

            public override void Visit(CastCall node)
            {
                Replace(node.StartOffset, node.Parameter.StartOffset - node.StartOffset, "tsql_convert('" + Of(node.DataType) + "', ");
                Replace(End(node.Parameter), End(node) - End(node.Parameter), ")");
            }

            public override void Visit(BinaryExpression node)
            {
                if (node.BinaryExpressionType != BinaryExpressionType.Add && node.BinaryExpressionType != BinaryExpressionType.Subtract) return;
                bool add = node.BinaryExpressionType == BinaryExpressionType.Add;
                Replace(node.StartOffset, 0, add ? "tsql_add(" : "tsql_sub(");
                int plus = Text.IndexOf(add ? '+' : '-', End(node.FirstExpression));
                Replace(plus, 1, ",");
                Replace(End(node), 0, ")");
            }

            // a name that T-SQL allows and SQLite keeps for itself
            public override void Visit(Identifier node)
            {
                if (node.QuoteType == QuoteType.NotQuoted && (node.Value.ToUpperInvariant() == "LIMIT" || node.Value.ToUpperInvariant() == "OFFSET"))
                    Replace(node, "\"" + node.Value + "\"");
            }

            // SELECT identity(type, seed, step) AS c INTO t: the row's number
            public override void Visit(IdentityFunctionCall node)
            {
                Replace(node, "(" + (node.Seed == null ? "1" : Of(node.Seed)) + " + (row_number() OVER () - 1) * " + (node.Increment == null ? "1" : Of(node.Increment)) + ")");
            }

            public override void Visit(StringLiteral node)
            {
                if (node.IsNational && char.ToUpperInvariant(Text[node.StartOffset]) == 'N') Replace(node.StartOffset, 1, "");
            }

            public override void Visit(GlobalVariableExpression node)
            {
                string name = node.Name.ToUpperInvariant();
                if (name == "@@IDENTITY") Replace(node, "last_insert_rowid()");
            }

            public override void Visit(SchemaObjectName node)
            {
                if (node.BaseIdentifier == null) return;
                string name = node.BaseIdentifier.Value;
                if (node.DatabaseIdentifier != null && !name.StartsWith("#"))
                {
                    string db = node.DatabaseIdentifier.Value;
                    string prefix = "";
                    if (!string.Equals(db, Engine.Database, StringComparison.OrdinalIgnoreCase) && !string.Equals(db, "tempdb", StringComparison.OrdinalIgnoreCase))
                    {
                        Engine.Attach(db);
                        prefix = "\"" + db + "\".";
                    }
                    Replace(node.StartOffset, node.BaseIdentifier.StartOffset - node.StartOffset, prefix);
                }
                else if (node.SchemaIdentifier != null && (node.SchemaIdentifier.Value.ToUpperInvariant() == "INFORMATION_SCHEMA" || node.SchemaIdentifier.Value.ToUpperInvariant() == "SYS"))
                {
                    Replace(node, node.SchemaIdentifier.Value.ToLowerInvariant() + "_" + name);
                    return;
                }
                else if (node.SchemaIdentifier != null)
                    Replace(node.StartOffset, node.BaseIdentifier.StartOffset - node.StartOffset, "");
                if (name.StartsWith("#")) Replace(node.BaseIdentifier, "\"" + name + "\"");
            }

            public override void Visit(QuerySpecification node)
            {
                if (node.TopRowFilter != null)
                {
                    Replace(node.TopRowFilter, " ");
                    // Only TOP's number is kept: TOP 10 PERCENT becomes LIMIT 10 and WITH TIES is
                    // dropped. SQL Server would return ten percent of the rows, or the tied rows
                    // as well.
                    Replace(End(node), 0, " LIMIT " + Of(node.TopRowFilter.Expression));
                }
                if (node.ForClause is XmlForClause && node.SelectElements.Count == 1 && node.SelectElements[0] is SelectScalarExpression)
                {
                    ScalarExpression e = ((SelectScalarExpression)node.SelectElements[0]).Expression;
                    // The values are joined by group_concat with an empty separator and left as
                    // they are. SQL Server's FOR XML escapes characters such as & and < in the
                    // text it builds.
                    Replace(e.StartOffset, 0, "group_concat(");
                    // closed after the closings of the expression's own rewrites
                    Edits.Add(new Edit { At = End(e), Text = ", '')", Seq = int.MaxValue });
                    int start = Text.LastIndexOf("FOR", node.ForClause.StartOffset, StringComparison.OrdinalIgnoreCase);
                    Replace(start, End(node.ForClause) - start, " ");
                }
            }

            // text compared with a number is converted to the number, as SQL Server does
            public override void Visit(BooleanComparisonExpression node)
            {
                foreach (ScalarExpression e in new[] { node.FirstExpression, node.SecondExpression })
                    if ((e is IntegerLiteral || e is NumericLiteral) && !(node.FirstExpression is ColumnReferenceExpression || node.SecondExpression is ColumnReferenceExpression))
                        Replace(e, "CAST(" + Of(e) + " AS NUMERIC)");
            }

            // ScriptDom's EXISTS predicate may start at its subquery
            public override void Visit(ExistsPredicate node)
            {
                string before = Text.Substring(0, node.StartOffset).TrimEnd();
                if (string.Compare(Text, node.StartOffset, "EXISTS", 0, 6, StringComparison.OrdinalIgnoreCase) != 0
                    && !(before.EndsWith("EXISTS", StringComparison.OrdinalIgnoreCase) && before.Length - 6 >= Start))
                    Replace(node.StartOffset, 0, "EXISTS ");
            }

            public override void Visit(DropIndexStatement node)
            {
                List<string> names = new List<string>();
                foreach (DropIndexClauseBase c in node.DropIndexClauses)
                    if (c is BackwardsCompatibleDropIndexClause) names.Add("\"" + (((BackwardsCompatibleDropIndexClause)c).Index.ChildIdentifier ?? ((BackwardsCompatibleDropIndexClause)c).Index.BaseIdentifier).Value + "\"");
                    else if (c is DropIndexClause) names.Add("\"" + ((DropIndexClause)c).Index.Value + "\"");
                Replace(node, string.Join("; ", names.Select(n => "DROP INDEX " + (node.IsIfExists ? "IF EXISTS " : "") + n)));
            }

            // UPDATE t SET ... FROM t a WHERE ...: SQLite names the alias on the target
            public override void Visit(UpdateSpecification node)
            {
                NamedTableReference target = node.Target as NamedTableReference;
                if (node.FromClause == null || target == null || node.FromClause.TableReferences.Count != 1) return;
                NamedTableReference from = node.FromClause.TableReferences[0] as NamedTableReference;
                if (from == null || !string.Equals(from.SchemaObject.BaseIdentifier.Value, target.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase)) return;
                if (from.Alias != null) Replace(End(target), 0, " AS " + from.Alias.Value);
                int start = Text.LastIndexOf("FROM", node.FromClause.StartOffset + 4, StringComparison.OrdinalIgnoreCase);
                Replace(start, End(node.FromClause) - start, " ");
            }

            public override void Visit(CreateTableStatement node)
            {
                string name = node.SchemaObjectName.BaseIdentifier.Value;
                if (name.StartsWith("#") && !name.StartsWith("##"))
                {
                    int table = Text.IndexOf("TABLE", node.StartOffset, StringComparison.OrdinalIgnoreCase);
                    // Only #local tables become TEMP. A ##global table is made as an ordinary
                    // table that stays, whereas SQL Server drops it once no session uses it.
                    Replace(table, 0, "TEMP ");
                }
            }

            public override void Visit(ColumnDefinition node)
            {
                if (node.IdentityOptions != null)
                {
                    // An IDENTITY column always becomes the table's autoincrement primary key. Its
                    // seed and step are dropped, so IDENTITY(100, 5) counts from 1 by 1, and a
                    // column SQL Server would leave unkeyed gets a key here.
                    Replace(node.DataType.StartOffset, End(node.IdentityOptions) - node.DataType.StartOffset, "INTEGER PRIMARY KEY AUTOINCREMENT");
                    foreach (ConstraintDefinition c in node.Constraints)
                        if (c is UniqueConstraintDefinition && ((UniqueConstraintDefinition)c).IsPrimaryKey) Replace(c, "");
                }
                else if (node.DataType is SqlDataTypeReference && node.Collation == null)
                {
                    SqlDataTypeOption t = ((SqlDataTypeReference)node.DataType).SqlDataTypeOption;
                    if (t == SqlDataTypeOption.Char || t == SqlDataTypeOption.VarChar || t == SqlDataTypeOption.NChar || t == SqlDataTypeOption.NVarChar
                        || t == SqlDataTypeOption.Text || t == SqlDataTypeOption.NText || t == SqlDataTypeOption.DateTime || t == SqlDataTypeOption.SmallDateTime
                        || t == SqlDataTypeOption.Date)
                        Replace(End(node.DataType), 0, " COLLATE TSQL");
                }
            }
        }
    }
}
