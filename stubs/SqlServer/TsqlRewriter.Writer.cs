// Part of the SQL Server stand-in: rewrites T-SQL into SQLite's dialect (the patching of one parsed text).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Stubs.SqlServer
{
    internal static partial class TsqlRewriter
    {
        sealed class Writer
        {
            public string s;
            public Func<string, IDictionary<string, string>> columns;
            public bool schema;
            List<NamedTableReference> scope;
            QuerySpecification query;
            readonly List<(int Start, int End, string Text)> cuts = new List<(int, int, string)>();

            string Src(TSqlFragment f) => s.Substring(f.StartOffset, f.FragmentLength);

            string R(TSqlFragment f) => f == null ? "" : Expr(f) ?? Emit(f, null);

            // The original text of f from 'from', each child replaced by over(child) or its rewrite, and cuts applied.
            string Emit(TSqlFragment f, Func<TSqlFragment, string> over, int from = -1)
            {
                int pos = from < 0 ? f.StartOffset : from, end = End(f);
                var items = Children(f).Where(c => c.StartOffset >= pos && c.FragmentLength > 0 && End(c) <= end)
                    .Select(c => (A: c.StartOffset, B: End(c), T: (Func<string>)(() => over?.Invoke(c) ?? R(c))))
                    .Concat(cuts.Where(x => x.Start >= pos && x.End <= end).Select(x => (A: x.Start, B: x.End, T: (Func<string>)(() => x.Text))))
                    .OrderBy(x => x.A).ThenByDescending(x => x.B).ToList();
                var sb = new StringBuilder();
                foreach (var (a, b, t) in items)
                {
                    if (a < pos) continue;
                    sb.Append(s, pos, a - pos).Append(t());
                    pos = b;
                }
                return sb.Append(s, pos, end - pos).ToString();
            }

            // The rewrite of an expression-level fragment, or null to keep its text (with its children rewritten).
            string Expr(TSqlFragment f)
            {
                switch (f)
                {
                    case StringLiteral x: return Quote(x.Value);
                    case BinaryLiteral x: return "X'" + x.Value.Substring(2) + "'";
                    case Identifier x:
                        return x.Value.StartsWith("#") || x.QuoteType == QuoteType.SquareBracket && x.Value.Contains("]") ? Dq(x.Value) : null;
                    case SchemaObjectName x: return Obj(x);
                    case NamedTableReference x: return Obj(x.SchemaObject) + (x.Alias == null ? "" : " " + R(x.Alias));
                    case BinaryExpression x when x.BinaryExpressionType == BinaryExpressionType.Add && !(IsNum(x.FirstExpression) && IsNum(x.SecondExpression)):
                        return "tsql_add(" + R(x.FirstExpression) + ", " + R(x.SecondExpression) + ")";
                    // A text literal compared with a number literal is converted to a number, as SQL Server does.
                    case BooleanComparisonExpression x when x.FirstExpression is StringLiteral && IsNum(x.SecondExpression) || IsNum(x.FirstExpression) && x.SecondExpression is StringLiteral:
                        return Emit(x, c => c is StringLiteral ? "CAST(" + R(c) + " AS NUMERIC)" : null);
                    case FunctionCall x: return Call(x);
                    case LeftFunctionCall x: return "substr(" + R(x.Parameters[0]) + ", 1, " + R(x.Parameters[1]) + ")";
                    case RightFunctionCall x:
                        return "substr(" + R(x.Parameters[0]) + ", max(length(" + R(x.Parameters[0]) + ") - (" + R(x.Parameters[1]) + ") + 1, 1))";
                    case ParameterlessCall x when x.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp: return "getdate()";
                    // Since SQLite's CAST does not fail on a value it cannot convert, CAST and
                    // CONVERT raise no error here where SQL Server raises one, and so they behave
                    // like TRY_CAST and TRY_CONVERT.
                    case CastCall x: return Cast(x.DataType, x.Parameter);
                    case TryCastCall x: return Cast(x.DataType, x.Parameter);
                    // The style argument of CONVERT is not passed on, so a style number has no
                    // effect here, unlike SQL Server, which formats or parses by it.
                    case ConvertCall x: return Cast(x.DataType, x.Parameter);
                    case TryConvertCall x: return Cast(x.DataType, x.Parameter);
                    case QualifiedJoin x when columns != null: return Emit(x, c => c == x.SearchCondition ? On(x) : null);
                    case QuerySpecification x when x != query:
                        var q = query;
                        query = x;
                        try { return R(x); } finally { query = q; }
                    case QuerySpecification x when scope != null:
                        var outer = scope;
                        scope = null;
                        try { return R(x); } finally { scope = outer; }
                    case ColumnReferenceExpression x when scope != null && x.ColumnType == ColumnType.Regular && x.MultiPartIdentifier?.Count == 1:
                        schema = true;
                        var owners = scope.Where(t => columns(t.SchemaObject.BaseIdentifier.Value).ContainsKey(x.MultiPartIdentifier[0].Value)).ToList();
                        return owners.Count == 1 ? (owners[0].Alias != null ? R(owners[0].Alias) : Obj(owners[0].SchemaObject)) + "." + R(x.MultiPartIdentifier[0]) : null;
                    case ColumnReferenceExpression x when x.MultiPartIdentifier?.Count > 2:
                        return string.Join(".", x.MultiPartIdentifier.Identifiers.Skip(x.MultiPartIdentifier.Count - 2).Select(R));
                    case SelectScalarExpression x when x.ColumnName != null && x.ColumnName.StartOffset < x.Expression.StartOffset:
                        return R(x.Expression) + " AS " + R(x.ColumnName);
                    case AssignmentSetClause x when x.Column != null:
                        return R(x.Column.MultiPartIdentifier.Identifiers.Last()) + " = " + R(x.NewValue);
                    case QuerySpecification x when x.TopRowFilter != null || x.OffsetClause != null: return Limit(x);
                    case QueryExpression x when x.OffsetClause != null: return Limit(x);
                    case BinaryQueryExpression x:
                        return Emit(x, c => c == x.FirstQueryExpression || c == x.SecondQueryExpression ? Member((QueryExpression)c) : null);
                    case InsertSpecification x: return "INSERT INTO " + Emit(x, null, x.Target.StartOffset);
                    case DeleteSpecification x when x.FromClause == null: return "DELETE FROM " + Emit(x, null, x.Target.StartOffset);
                }
                return null;
            }

            // SQL Server binds an unqualified column of an ON clause among that join's own tables; SQLite among all the FROM's.
            string On(QualifiedJoin j)
            {
                var outer = scope;
                scope = Tables(j.FirstTableReference).Concat(Tables(j.SecondTableReference)).ToList();
                try { return R(j.SearchCondition); } finally { scope = outer; }
            }

            // Table names: #temp in the temp schema, catalogue names to the stand-in's views, db/schema prefixes dropped.
            string Obj(SchemaObjectName n)
            {
                string b = n.BaseIdentifier.Value;
                if (b.StartsWith("#")) return "temp." + Dq(b);
                if (Eq(n.SchemaIdentifier?.Value, "sys")) return b.StartsWith("sys", StringComparison.OrdinalIgnoreCase) ? b : "sys_" + b.ToLowerInvariant();
                if (Eq(n.DatabaseIdentifier?.Value, "master") && Eq(b, "sysprocesses")) return "master_sysprocesses";
                return R(n.BaseIdentifier);
            }

            // TOP n [PERCENT] and OFFSET/FETCH become a LIMIT at the end of the query.
            string Limit(QueryExpression q)
            {
                TopRowFilter top = (q as QuerySpecification)?.TopRowFilter;
                string body = Emit(q, c => c == top || c == q.OffsetClause ? "" : null).TrimEnd();
                if (q.OffsetClause != null)
                    return body + " LIMIT " + (q.OffsetClause.FetchExpression == null ? "-1" : R(q.OffsetClause.FetchExpression)) + " OFFSET " + R(q.OffsetClause.OffsetExpression);
                if (!top.Percent) return body + " LIMIT " + R(top.Expression);
                ScalarExpression n = top.Expression;
                while (n is ParenthesisExpression p) n = p.Expression;
                if (n is Literal l && decimal.TryParse(l.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) && d >= 100) return body;
                return body + " LIMIT (SELECT CAST((count(*) * (" + R(top.Expression) + ") + 99) / 100 AS INTEGER) FROM ("
                    + Emit(q, c => c == top || c == q.OrderByClause ? "" : null) + "))";
            }

            // A UNION member SQLite would refuse (in parentheses, or with its own TOP/ORDER BY) becomes a derived table.
            string Member(QueryExpression q)
            {
                if (q is QueryParenthesisExpression) return "SELECT * FROM " + R(q);
                return q.OrderByClause != null || q.OffsetClause != null || (q as QuerySpecification)?.TopRowFilter != null ? "SELECT * FROM (" + R(q) + ")" : R(q);
            }

            string Call(FunctionCall x)
            {
                string n = x.FunctionName.Value.ToLowerInvariant();
                IList<ScalarExpression> ps = x.Parameters;
                // instr compares case-sensitively, so unlike CHARINDEX under a case-insensitive
                // SQL Server collation, 'A' is not found in 'abc'.
                if (n == "charindex" && ps.Count == 2) return "instr(" + R(ps[1]) + ", " + R(ps[0]) + ")";
                if ((n == "year" || n == "month" || n == "day") && ps.Count == 1)
                    return "CAST(strftime('" + (n == "year" ? "%Y" : n == "month" ? "%m" : "%d") + "', " + R(ps[0]) + ") AS INTEGER)";
                string name = n == "isnull" ? "ifnull" : n == "count_big" ? "count" : null;
                bool part = ps.Count > 0 && !(ps[0] is StringLiteral) && (n == "datediff" || n == "datediff_big" || n == "dateadd" || n == "datepart" || n == "datename");
                if (name == null && !part && x.CallTarget == null) return null;
                return Emit(x, c => c == x.FunctionName ? name ?? R(c) : part && c == ps[0] ? Quote(Src(c).ToLowerInvariant()) : null, x.FunctionName.StartOffset);
            }

            // CAST/CONVERT by target type; decimal rounds to its scale, and a decimal (cast(x as decimal(p,s)) or a decimal(p,s)
            // column) cast to text prints s decimals.
            string Cast(DataTypeReference t, ScalarExpression p)
            {
                var o = (t as SqlDataTypeReference)?.SqlDataTypeOption ?? SqlDataTypeOption.None;
                IList<Literal> ps = (t as ParameterizedDataTypeReference)?.Parameters ?? new List<Literal>();
                ScalarExpression inner = p;
                while (inner is ParenthesisExpression pe) inner = pe.Expression;
                if (IsText(t) && inner is CastCall ic && Scale(ic.DataType) is int sc && sc > 0)
                    return "printf('%." + sc + "f', " + R(ic.Parameter) + ")";
                if (IsText(t) && inner is ColumnReferenceExpression cr && ColumnScale(cr) is int cs)
                    return "tsql_dec(" + R(inner) + ", " + cs + ")";
                string x = R(p);
                if (IsText(t))
                    return ps.Count == 1 && ps[0] is IntegerLiteral ? "substr(CAST(" + x + " AS TEXT), 1, " + ps[0].Value + ")" : "CAST(" + x + " AS TEXT)";
                switch (o)
                {
                    case SqlDataTypeOption.Int: case SqlDataTypeOption.BigInt: case SqlDataTypeOption.SmallInt:
                    case SqlDataTypeOption.TinyInt: case SqlDataTypeOption.Bit:
                        return "CAST(" + x + " AS INTEGER)";
                    case SqlDataTypeOption.Float: case SqlDataTypeOption.Real: return "CAST(" + x + " AS REAL)";
                    case SqlDataTypeOption.Date: return "date(" + x + ")";
                    case SqlDataTypeOption.Binary: case SqlDataTypeOption.VarBinary: case SqlDataTypeOption.Image: return "CAST(" + x + " AS BLOB)";
                }
                int? scale = Scale(t);
                if (scale == null) return "CAST(" + x + " AS TEXT)";
                return scale == 0 ? "CAST(round(" + x + ") AS INTEGER)" : "round(" + x + ", " + scale + ")";
            }

            static int? Scale(DataTypeReference t)
            {
                var o = (t as SqlDataTypeReference)?.SqlDataTypeOption;
                if (o == SqlDataTypeOption.Money || o == SqlDataTypeOption.SmallMoney) return 4;
                if (o != SqlDataTypeOption.Decimal && o != SqlDataTypeOption.Numeric) return null;
                IList<Literal> ps = ((SqlDataTypeReference)t).Parameters;
                return ps.Count > 1 ? int.Parse(ps[1].Value, CultureInfo.InvariantCulture) : 0;
            }

            // The decimals SQL Server prints for a decimal/money column (declared "decimal real(p,s)", see Type) of a table in
            // the query's FROM, else null.
            int? ColumnScale(ColumnReferenceExpression c)
            {
                IList<Identifier> ids = c.MultiPartIdentifier?.Identifiers;
                if (query?.FromClause == null || columns == null || ids == null) return null;
                schema = true;
                string qual = ids.Count > 1 ? ids[ids.Count - 2].Value : null, decl = query.FromClause.TableReferences.SelectMany(Tables)
                    .Where(r => qual == null || Eq(qual, r.Alias?.Value ?? r.SchemaObject.BaseIdentifier.Value))
                    .Select(r => columns(r.SchemaObject.BaseIdentifier.Value).TryGetValue(ids.Last().Value, out string d) ? d : null).FirstOrDefault(d => d != null);
                if (decl == null || !decl.Split('(')[0].EndsWith(" real")) return null;
                return decl.Contains(',') ? int.Parse(decl.Split(',')[1].TrimEnd(')', ' ')) : decl.Contains("money") ? 2 : 0;
            }

            // A declared type as written; (max) is kept by quoting the whole type name, which SQLite reports back as is.
            // decimal/numeric/money get the word "real" (e.g. "decimal real(18,2)"): SQLite's REAL affinity keeps whole
            // values as reals, so they divide as SQL Server's decimals do, and the stand-in still reads the type as decimal.
            static string Type(DataTypeReference t)
            {
                string n = t.Name.BaseIdentifier.Value + (Scale(t) != null ? " real" : "");
                IList<Literal> ps = (t as ParameterizedDataTypeReference)?.Parameters;
                if (ps == null || ps.Count == 0) return n;
                n += "(" + string.Join(",", ps.Select(p => p is MaxLiteral ? "max" : p.Value)) + ")";
                return ps.Any(p => p is MaxLiteral) ? Dq(n) : n;
            }

            object Val(ScalarExpression v)
            {
                switch (v)
                {
                    case StringLiteral x: return x.Value;
                    case IntegerLiteral x: return int.TryParse(x.Value, out int i) ? i : (object)decimal.Parse(x.Value, CultureInfo.InvariantCulture);
                    case NumericLiteral x: return decimal.Parse(x.Value, CultureInfo.InvariantCulture);
                    case NullLiteral _: return null;
                    case VariableReference x: return new SqlStepParam(x.Name.TrimStart('@'));
                    case IdentifierLiteral x: return x.Value;
                    case UnaryExpression x when x.UnaryExpressionType == UnaryExpressionType.Negative:
                        object n = Val(x.Expression);
                        return n is int ni ? -ni : n is decimal nd ? -nd : (object)Src(v);
                }
                return Src(v);
            }

            // One statement as steps.
            public void Statement(TSqlStatement st, List<SqlStep> steps)
            {
                switch (st)
                {
                    // These produce no step at all, so SET options, isolation levels and USE have
                    // no effect, unlike SQL Server, which applies them to the session.
                    case SetOnOffStatement _: case SetCommandStatement _: case SetTransactionIsolationLevelStatement _: case UseStatement _:
                        return;
                    // None of these is turned into SQL; each gives only a "$skip" step, while SQL
                    // Server would create or drop the routine or apply the configuration.
                    case ReconfigureStatement _: case ProcedureStatementBody _: case FunctionStatementBody _:
                    case DropProcedureStatement _: case DropFunctionStatement _:
                        steps.Add(Proc("$skip"));
                        return;
                    case BeginEndBlockStatement x:
                        foreach (TSqlStatement s2 in x.StatementList.Statements) Statement(s2, steps);
                        return;
                    case ExecuteStatement x:
                        Exec(x, steps);
                        return;
                    case SelectStatement x when x.Into != null:
                        cuts.Add((TokenBefore(x, x.Into.FirstTokenIndex), End(x.Into), ""));
                        steps.Add(Sql("CREATE TABLE " + Obj(x.Into) + " AS " + R(x)));
                        return;
                    case BackupDatabaseStatement x:
                        steps.Add(Proc("$backup", "database", x.DatabaseName.Value, "disk", Val(x.Devices[0].PhysicalDevice)));
                        return;
                    case RestoreStatement x when x.Kind == RestoreStatementKind.FileListOnly:
                        steps.Add(Proc("$restore_filelistonly", "disk", Val(x.Devices[0].PhysicalDevice)));
                        return;
                    case RestoreStatement x:
                        steps.Add(Proc("$restore", "database", x.DatabaseName.Value, "disk", Val(x.Devices[0].PhysicalDevice),
                            "moves", x.Options.OfType<MoveRestoreOption>().Select(m => new KeyValuePair<string, string>(
                                Convert.ToString(Val(m.LogicalFileName)), Convert.ToString(Val(m.OSFileName)))).ToList(),
                            "replace", x.Options.Any(o => o.OptionKind == RestoreOptionKind.Replace)));
                        return;
                    case CreateDatabaseStatement x:
                        steps.Add(Proc("$create_database", "database", x.DatabaseName.Value));
                        return;
                    case DropDatabaseStatement x:
                        foreach (Identifier d in x.Databases) steps.Add(Proc("$drop_database", "database", d.Value));
                        return;
                    case KillStatement x:
                        steps.Add(Proc("$kill", "spid", Val(x.Parameter)));
                        return;
                    // The IF's condition is never evaluated: the DROP is run as DROP ... IF EXISTS
                    // whatever the test checks, unlike SQL Server, which runs the DROP only when
                    // the condition holds.
                    case IfStatement x when x.ElseStatement == null && Single(x.ThenStatement) is DropObjectsStatement d:   // IF <exists test> DROP
                        Drop(d, true, steps);
                        return;
                    case IfStatement x:
                        // Any other IF fails here, whereas SQL Server runs IF and IF ... ELSE of
                        // any form.
                        throw SqlServerConnection.Fail("IF is not supported by the SQLite stand-in: " + Src(x));
                    case DropObjectsStatement x:
                        Drop(x, x.IsIfExists, steps);
                        return;
                    case CreateTableStatement x:
                        steps.Add(Sql("CREATE TABLE " + Obj(x.SchemaObjectName) + " (" + string.Join(", ", x.Definition.ColumnDefinitions
                            .Select(c => Column(c, false)).Concat(x.Definition.TableConstraints.Select(Constraint)).Where(c => c != null)) + ")"));
                        return;
                    case AlterTableAddTableElementStatement x:
                        foreach (ColumnDefinition c in x.Definition.ColumnDefinitions)
                        {
                            ScalarExpression def = c.DefaultConstraint?.Expression;
                            // With a non-constant default the column is added with neither NOT
                            // NULL nor DEFAULT, and only rows already in the table are filled.
                            // Later inserts therefore get no default and NULLs are accepted,
                            // unlike SQL Server, which keeps both on the column.
                            bool later = def != null && !IsConst(def);   // SQLite refuses a non-constant default in ADD COLUMN
                            steps.Add(Sql("ALTER TABLE " + Obj(x.SchemaObjectName) + " ADD COLUMN " + Column(c, later)));
                            if (later) steps.Add(Sql("UPDATE " + Obj(x.SchemaObjectName) + " SET " + R(c.ColumnIdentifier) + " = " + R(def)));
                        }
                        // Table constraints added by ALTER TABLE, such as keys, checks and foreign
                        // keys, are not applied; each gives only a "$skip" step.
                        foreach (ConstraintDefinition _ in x.Definition.TableConstraints) steps.Add(Proc("$skip"));
                        return;
                    case AlterTableAlterColumnStatement x:
                        steps.Add(x.DataType == null ? Proc("$skip") : Proc("$altercolumn", "table", x.SchemaObjectName.BaseIdentifier.Value,
                            "column", x.ColumnIdentifier.Value, "type", Type(x.DataType) + (IsText(x.DataType) ? " COLLATE TSQL" : "")));
                        return;
                    case AlterTableDropTableElementStatement x:
                        foreach (AlterTableDropTableElement e in x.AlterTableDropTableElements)
                            steps.Add(e.TableElementType == TableElementType.Column
                                ? Sql("ALTER TABLE " + Obj(x.SchemaObjectName) + " DROP COLUMN " + R(e.Name)) : Proc("$skip"));
                        return;
                    case CreateIndexStatement x:
                        steps.Add(Sql("CREATE " + (x.Unique ? "UNIQUE " : "") + "INDEX " + IndexName(x.OnName.BaseIdentifier.Value, x.Name.Value)
                            + " ON " + Obj(x.OnName) + " (" + string.Join(", ", x.Columns.Select(c => R(c.Column) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")))
                            + ")" + (x.FilterPredicate == null ? "" : " WHERE " + R(x.FilterPredicate))));
                        return;
                    case DropIndexStatement x:
                        foreach (DropIndexClauseBase c in x.DropIndexClauses)
                            steps.Add(Sql("DROP INDEX " + (x.IsIfExists ? "IF EXISTS " : "") + (c is DropIndexClause dc
                                ? IndexName(dc.Object.BaseIdentifier.Value, dc.Index.Value)
                                : IndexName(((BackwardsCompatibleDropIndexClause)c).Index.BaseIdentifier.Value, ((BackwardsCompatibleDropIndexClause)c).Index.ChildIdentifier.Value))));
                        return;
                    case ViewStatementBody x when !(x is CreateViewStatement):
                        // ALTER VIEW and CREATE OR ALTER VIEW become DROP VIEW IF EXISTS followed
                        // by CREATE VIEW. An ALTER of a view that does not exist therefore
                        // succeeds here, where SQL Server raises an error.
                        steps.Add(Sql("DROP VIEW IF EXISTS " + Obj(x.SchemaObjectName)));
                        cuts.Add((x.StartOffset, x.ScriptTokenStream.First(k => k.TokenType == TSqlTokenType.View && k.Offset >= x.StartOffset).Offset, "CREATE "));
                        steps.Add(Sql(R(x)));
                        return;
                    case UpdateStatement x when Target(x.UpdateSpecification) is NamedTableReference m:
                        UpdateSpecification u = x.UpdateSpecification;
                        var sets = u.SetClauses.Cast<AssignmentSetClause>().ToList();
                        steps.Add(Sql("UPDATE " + Obj(m.SchemaObject) + " AS t__ SET "
                            + string.Join(", ", sets.Select((c, i) => R(c.Column.MultiPartIdentifier.Identifiers.Last()) + " = q__.v" + i))
                            + " FROM (SELECT " + (m.Alias != null ? R(m.Alias) : Obj(m.SchemaObject)) + "._rowid_ AS r__"
                            + string.Concat(sets.Select((c, i) => ", " + R(c.NewValue) + " AS v" + i)) + " " + R(u.FromClause)
                            + (u.WhereClause == null ? "" : " " + R(u.WhereClause)) + ") AS q__ WHERE t__._rowid_ = q__.r__"));
                        return;
                    case DeleteStatement x when Target(x.DeleteSpecification) is NamedTableReference m:
                        DeleteSpecification ds = x.DeleteSpecification;
                        steps.Add(Sql("DELETE FROM " + Obj(m.SchemaObject) + " WHERE _rowid_ IN (SELECT " + (m.Alias != null ? R(m.Alias) : Obj(m.SchemaObject))
                            + "._rowid_ " + R(ds.FromClause) + (ds.WhereClause == null ? "" : " " + R(ds.WhereClause)) + ")"));
                        return;
                    case TruncateTableStatement x:
                        // TRUNCATE TABLE becomes a plain DELETE, which leaves SQLite's
                        // AUTOINCREMENT counter where it was, whereas SQL Server's TRUNCATE resets
                        // an IDENTITY to its seed.
                        steps.Add(Sql("DELETE FROM " + Obj(x.TableName)));
                        return;
                }
                steps.Add(Sql(R(st)));
            }

            static TSqlStatement Single(TSqlStatement s) => s is BeginEndBlockStatement b && b.StatementList.Statements.Count == 1 ? b.StatementList.Statements[0] : s;

            // Offset of the token before token index i, skipping white space and comments (the INTO of SELECT ... INTO).
            static int TokenBefore(TSqlFragment f, int i)
            {
                IList<TSqlParserToken> ts = f.ScriptTokenStream;
                do i--; while (ts[i].TokenType == TSqlTokenType.WhiteSpace || ts[i].TokenType == TSqlTokenType.SingleLineComment
                    || ts[i].TokenType == TSqlTokenType.MultilineComment);
                return ts[i].Offset;
            }

            void Drop(DropObjectsStatement d, bool ifExists, List<SqlStep> steps)
            {
                string kind = d is DropViewStatement ? "VIEW" : d is DropTableStatement ? "TABLE" : null;
                // Dropped objects that are neither views nor tables are left in place with a
                // "$skip" step, unlike SQL Server, which drops them.
                if (kind == null) steps.Add(Proc("$skip"));
                else foreach (SchemaObjectName o in d.Objects) steps.Add(Sql("DROP " + kind + (ifExists ? " IF EXISTS " : " ") + Obj(o)));
            }

            void Exec(ExecuteStatement x, List<SqlStep> steps)
            {
                ExecutableEntity e = x.ExecuteSpecification.ExecutableEntity;
                if (e is ExecutableStringList l && l.Strings.All(v => v is StringLiteral))
                {
                    steps.AddRange(Rewrite(string.Concat(l.Strings.Cast<StringLiteral>().Select(v => v.Value)), columns));
                    return;
                }
                var p = (ExecutableProcedureReference)e;
                string name = p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                positional.TryGetValue(name, out string[] names);
                SqlStep step = Proc(name);
                for (int i = 0; i < p.Parameters.Count; i++)
                    step.Args[p.Parameters[i].Variable?.Name.TrimStart('@') ?? (names != null && i < names.Length ? names[i] : i.ToString())] = Val(p.Parameters[i].ParameterValue);
                steps.Add(step);
            }

            // UPDATE/DELETE ... FROM: the FROM's reference to the target (by alias, else by name), or null (then SQLite's own form fits).
            static NamedTableReference Target(UpdateDeleteSpecificationBase u)
            {
                if (u.FromClause == null || !(u.Target is NamedTableReference t)) return null;
                string n = t.SchemaObject.BaseIdentifier.Value;
                var all = u.FromClause.TableReferences.SelectMany(Tables).ToList();
                return all.FirstOrDefault(r => Eq(r.Alias?.Value, n)) ?? all.FirstOrDefault(r => Eq(r.SchemaObject.BaseIdentifier.Value, n));
            }

            static IEnumerable<NamedTableReference> Tables(TableReference r) =>
                r is NamedTableReference n ? new[] { n }
                : r is JoinTableReference j ? Tables(j.FirstTableReference).Concat(Tables(j.SecondTableReference))
                : r is JoinParenthesisTableReference p ? Tables(p.Join) : Enumerable.Empty<NamedTableReference>();

            // A column definition; text columns get COLLATE TSQL, number columns their CHECK, an int IDENTITY primary key becomes INTEGER ... AUTOINCREMENT.
            // 'plain' leaves out NOT NULL and DEFAULT (ADD COLUMN with a default filled in afterwards).
            string Column(ColumnDefinition c, bool plain)
            {
                if (c.ComputedColumnExpression != null) return R(c.ColumnIdentifier) + " AS (" + R(c.ComputedColumnExpression) + ")";
                // IDENTITY seed and increment are ignored, so numbering starts at 1 and steps by
                // 1. A column gets generated values only when its own definition also declares it
                // PRIMARY KEY; any other IDENTITY column gets no automatic value, unlike SQL
                // Server.
                bool auto = c.IdentityOptions != null && c.Constraints.Any(k => k is UniqueConstraintDefinition u && u.IsPrimaryKey);
                var sb = new StringBuilder(R(c.ColumnIdentifier)).Append(' ').Append(auto ? "INTEGER" : Type(c.DataType));
                if (IsText(c.DataType)) sb.Append(" COLLATE TSQL");
                sb.Append(Functions.NumberCheck(R(c.ColumnIdentifier), Type(c.DataType)));
                foreach (ConstraintDefinition k in c.Constraints)
                {
                    if (k is NullableConstraintDefinition n) { if (!plain || n.Nullable) sb.Append(n.Nullable ? " NULL" : " NOT NULL"); }
                    else if (k is UniqueConstraintDefinition u) sb.Append(u.IsPrimaryKey ? " PRIMARY KEY" + (auto ? " AUTOINCREMENT" : "") : " UNIQUE");
                    else sb.Append(' ').Append(R(k));
                }
                ScalarExpression def = c.DefaultConstraint?.Expression;
                if (def != null && !plain) sb.Append(" DEFAULT ").Append(def is Literal || def is ParenthesisExpression ? R(def) : "(" + R(def) + ")");
                return sb.ToString();
            }

            string Constraint(ConstraintDefinition k) => k is UniqueConstraintDefinition u
                ? (u.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", u.Columns.Select(c => R(c.Column))) + ")"
                : k is DefaultConstraintDefinition ? null : R(k);
        }
    }
}
