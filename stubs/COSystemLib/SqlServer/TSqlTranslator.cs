// Stand-in for SQL Server (part of the SQL Server replacement): rewrites a parsed T-SQL query, insert,
// update or delete into SQLite's dialect, with the statement's variables as parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace COSystemLib.SqlServer
{
    internal class TSqlTranslator
    {
        readonly TSqlEngine engine;
        readonly Scope scope;
        readonly Dictionary<string, string> parameterNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> temporary = new List<string>();
        public readonly Dictionary<string, object> Parameters = new Dictionary<string, object>();

        public TSqlTranslator(TSqlEngine engine, Scope scope)
        {
            this.engine = engine;
            this.scope = scope;
        }

        public static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        static string Literal(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>Drops the temporary tables that table-valued functions filled for this statement.</summary>
        public void Cleanup()
        {
            foreach (string table in temporary) engine.DropTemp(table);
            temporary.Clear();
        }

        // ---------------------------------------------------------------- statements

        public string Select(SelectStatement select, bool assign)
        {
            string with = "";
            if (select.WithCtesAndXmlNamespaces != null)
                with = "WITH " + string.Join(", ", select.WithCtesAndXmlNamespaces.CommonTableExpressions.Select(c =>
                    Quote(c.ExpressionName.Value) + (c.Columns.Count > 0 ? " (" + string.Join(", ", c.Columns.Select(i => Quote(i.Value))) + ")" : "")
                    + " AS (" + Select(c.QueryExpression, false) + ")")) + " ";
            return with + Select(select.QueryExpression, assign);
        }

        public string Select(QueryExpression query, bool assign)
        {
            QueryParenthesisExpression parenthesis = query as QueryParenthesisExpression;
            if (parenthesis != null)
            {
                string inner = Select(parenthesis.QueryExpression, assign);
                return query.OrderByClause == null ? inner : "SELECT * FROM (" + inner + ")" + OrderAndLimit(query, null, true);
            }
            BinaryQueryExpression binary = query as BinaryQueryExpression;
            if (binary != null)
            {
                string op = binary.BinaryQueryExpressionType == BinaryQueryExpressionType.Union ? "UNION" : binary.BinaryQueryExpressionType == BinaryQueryExpressionType.Except ? "EXCEPT" : "INTERSECT";
                string text = Member(binary.FirstQueryExpression) + " " + op + (binary.All ? " ALL " : " ") + Member(binary.SecondQueryExpression);
                return query.OrderByClause == null ? text : "SELECT * FROM (" + text + ")" + OrderAndLimit(query, null, true);
            }
            QuerySpecification spec = (QuerySpecification)query;
            StringBuilder sb = new StringBuilder("SELECT ");
            if (spec.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            int unnamed = 0;
            List<string> elements = new List<string>();
            for (int i = 0; i < spec.SelectElements.Count; i++)
            {
                SelectElement element = spec.SelectElements[i];
                SelectStarExpression star = element as SelectStarExpression;
                SelectScalarExpression scalar = element as SelectScalarExpression;
                SelectSetVariable set = element as SelectSetVariable;
                if (star != null) elements.Add(star.Qualifier == null ? "*" : Quote(star.Qualifier.Identifiers.Last().Value) + ".*");
                else if (set != null) elements.Add(Expression(set.Expression) + " AS " + Quote("v" + i));
                else if (scalar.ColumnName != null) elements.Add(Expression(scalar.Expression) + " AS " + Quote(scalar.ColumnName.Value));
                else if (Bare(scalar.Expression) is ColumnReferenceExpression && ((ColumnReferenceExpression)Bare(scalar.Expression)).ColumnType == ColumnType.Regular)
                    elements.Add(Expression(scalar.Expression) + " AS " + Quote(((ColumnReferenceExpression)Bare(scalar.Expression)).MultiPartIdentifier.Identifiers.Last().Value));
                else elements.Add(Expression(scalar.Expression) + " AS " + Quote("Column" + (++unnamed)));
            }
            sb.Append(string.Join(", ", elements));
            if (spec.FromClause != null) sb.Append(" FROM ").Append(string.Join(", ", spec.FromClause.TableReferences.Select(Table)));
            if (spec.WhereClause != null) sb.Append(" WHERE ").Append(Boolean(spec.WhereClause.SearchCondition));
            if (spec.GroupByClause != null)
                sb.Append(" GROUP BY ").Append(string.Join(", ", spec.GroupByClause.GroupingSpecifications.Select(g => Expression(((ExpressionGroupingSpecification)g).Expression))));
            if (spec.HavingClause != null) sb.Append(" HAVING ").Append(Boolean(spec.HavingClause.SearchCondition));
            sb.Append(OrderAndLimit(query, spec.TopRowFilter, false));
            return sb.ToString();
        }

        /// <summary>A column in parentheses, as in distinct(t.State), keeps the column's name.</summary>
        static ScalarExpression Bare(ScalarExpression e)
        {
            while (e is ParenthesisExpression) e = ((ParenthesisExpression)e).Expression;
            return e;
        }

        string Member(QueryExpression query)
        {
            string text = Select(query, false);
            QuerySpecification spec = query as QuerySpecification;
            bool limited = query.OrderByClause != null || spec != null && spec.TopRowFilter != null;
            return limited || query is BinaryQueryExpression ? "SELECT * FROM (" + text + ")" : text;
        }

        string OrderAndLimit(QueryExpression query, TopRowFilter top, bool outer)
        {
            StringBuilder sb = new StringBuilder();
            if (query.OrderByClause != null)
                sb.Append(" ORDER BY ").Append(string.Join(", ", query.OrderByClause.OrderByElements.Select(o =>
                    (outer && o.Expression is ColumnReferenceExpression ? Quote(((ColumnReferenceExpression)o.Expression).MultiPartIdentifier.Identifiers.Last().Value) : Expression(o.Expression))
                    + (o.SortOrder == SortOrder.Descending ? " DESC" : ""))));
            // TOP PERCENT and WITH TIES are not read, so TOP 10 PERCENT becomes LIMIT 10, whereas
            // SQL Server returns a tenth of the rows or adds tied rows.
            if (top != null) sb.Append(" LIMIT ").Append(Expression(top.Expression));
            return sb.ToString();
        }

        /// <summary>The T-SQL type of each output column, where the select list tells it.</summary>
        public IList<SqlType> ResultTypes(QueryExpression query)
        {
            while (!(query is QuerySpecification))
            {
                if (query is QueryParenthesisExpression) query = ((QueryParenthesisExpression)query).QueryExpression;
                else if (query is BinaryQueryExpression) query = ((BinaryQueryExpression)query).FirstQueryExpression;
                else return null;
            }
            QuerySpecification spec = (QuerySpecification)query;
            if (spec.SelectElements.Any(e => e is SelectStarExpression)) return null;
            return spec.SelectElements.Select(e => e is SelectScalarExpression ? TypeOf(((SelectScalarExpression)e).Expression) : null).ToList();
        }

        public string Statement(TSqlStatement statement)
        {
            InsertStatement insert = statement as InsertStatement;
            // OUTPUT clauses of INSERT, UPDATE and DELETE are not read, so here these statements
            // return no rows, where SQL Server returns the affected values.
            if (insert != null) return Insert(insert.InsertSpecification);
            UpdateStatement update = statement as UpdateStatement;
            if (update != null) return Update(update.UpdateSpecification);
            return Delete(((DeleteStatement)statement).DeleteSpecification);
        }

        public string TargetName(TableReference target)
        {
            VariableTableReference variable = target as VariableTableReference;
            if (variable != null) return Quote(TableVariable(variable.Variable.Name));
            // Only the base name is kept, so dbo.T and other.T both name table T, where SQL Server
            // tells the schemas apart.
            return Quote(((NamedTableReference)target).SchemaObject.BaseIdentifier.Value);
        }

        string TableVariable(string name)
        {
            string table;
            if (!scope.Tables.TryGetValue(name, out table)) throw new TSqlError("Must declare the table variable \"" + name + "\".");
            return table;
        }

        string Insert(InsertSpecification spec)
        {
            string target = TargetName(spec.Target);
            StringBuilder sb = new StringBuilder("INSERT INTO ").Append(target).Append(" ");
            if (spec.Columns.Count > 0)
                sb.Append("(").Append(string.Join(", ", spec.Columns.Select(c => Quote(c.MultiPartIdentifier.Identifiers.Last().Value)))).Append(") ");
            ValuesInsertSource values = spec.InsertSource as ValuesInsertSource;
            if (values != null && values.IsDefaultValues) return sb.Append("DEFAULT VALUES").ToString();
            if (values != null)
                return sb.Append("VALUES ").Append(string.Join(", ", values.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(Expression)) + ")"))).ToString();
            // INSERT ... EXEC is not a SelectInsertSource, so the cast throws InvalidCastException
            // here, while SQL Server runs the procedure and inserts its rows.
            return sb.Append(Select(((SelectInsertSource)spec.InsertSource).Select, false)).ToString();
        }

        string SetValue(AssignmentSetClause set, string qualifier)
        {
            string column = (qualifier == null ? "" : qualifier + ".") + Quote(set.Column.MultiPartIdentifier.Identifiers.Last().Value);
            switch (set.AssignmentKind)
            {
                case AssignmentKind.Equals: return Expression(set.NewValue);
                case AssignmentKind.AddEquals: return Add(column, Expression(set.NewValue), TypeOf(set.Column), TypeOf(set.NewValue));
                case AssignmentKind.SubtractEquals: return column + " - (" + Expression(set.NewValue) + ")";
                case AssignmentKind.MultiplyEquals: return column + " * (" + Expression(set.NewValue) + ")";
                case AssignmentKind.DivideEquals: return column + " / (" + Expression(set.NewValue) + ")";
                default: throw new TSqlError("Assignment not supported: " + set.AssignmentKind);
            }
        }

        /// <summary>The table of the FROM clause that an update's or delete's target names, by alias or by name; null without a FROM clause.</summary>
        static NamedTableReference InFrom(TableReference target, FromClause from)
        {
            if (from == null) return null;
            string name = ((NamedTableReference)target).SchemaObject.BaseIdentifier.Value;
            NamedTableReference table = Tables(from.TableReferences).FirstOrDefault(t => name.Equals(t.Alias != null ? t.Alias.Value : t.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase));
            if (table == null) throw new TSqlError("The target of an UPDATE or DELETE with FROM must be one of its tables: " + name);
            return table;
        }

        static IEnumerable<NamedTableReference> Tables(IEnumerable<TableReference> references)
        {
            foreach (TableReference reference in references)
            {
                if (reference is NamedTableReference) yield return (NamedTableReference)reference;
                JoinTableReference join = reference as JoinTableReference;
                if (join != null) foreach (NamedTableReference t in Tables(new[] { join.FirstTableReference, join.SecondTableReference })) yield return t;
                JoinParenthesisTableReference parenthesis = reference as JoinParenthesisTableReference;
                if (parenthesis != null) foreach (NamedTableReference t in Tables(new[] { parenthesis.Join })) yield return t;
            }
        }

        string Update(UpdateSpecification spec)
        {
            // UPDATE TOP (n) is not read, nor is DELETE TOP (n) below, so every matching row
            // changes, where SQL Server changes at most n.
            NamedTableReference source = InFrom(spec.Target, spec.FromClause);
            string table = source == null ? TargetName(spec.Target) : Quote(source.SchemaObject.BaseIdentifier.Value);
            StringBuilder sb = new StringBuilder("UPDATE ").Append(table).Append(" SET ");
            List<AssignmentSetClause> sets = spec.SetClauses.Cast<AssignmentSetClause>().ToList();
            if (sets.Any(s => s.Variable != null)) throw new TSqlError("UPDATE ... SET @variable is not supported by the SQL Server stand-in.");
            if (source == null)
            {
                sb.Append(string.Join(", ", sets.Select(s => Quote(s.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + SetValue(s, null))));
                if (spec.WhereClause != null) sb.Append(" WHERE ").Append(Boolean(spec.WhereClause.SearchCondition));
                return sb.ToString();
            }
            // UPDATE a SET ... FROM T a JOIN ...: the new values are worked out over the FROM clause, row by row of the target
            string alias = Quote(source.Alias != null ? source.Alias.Value : source.SchemaObject.BaseIdentifier.Value);
            List<string> values = new List<string>();
            for (int i = 0; i < sets.Count; i++) values.Add(SetValue(sets[i], alias) + " AS " + Quote("__v" + i));
            sb.Append(string.Join(", ", sets.Select((s, i) => Quote(s.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = __u." + Quote("__v" + i))));
            sb.Append(" FROM (SELECT ").Append(alias).Append(".rowid AS __rid, ").Append(string.Join(", ", values));
            sb.Append(" FROM ").Append(string.Join(", ", spec.FromClause.TableReferences.Select(Table)));
            if (spec.WhereClause != null) sb.Append(" WHERE ").Append(Boolean(spec.WhereClause.SearchCondition));
            sb.Append(") AS __u WHERE ").Append(table).Append(".rowid = __u.__rid");
            return sb.ToString();
        }

        string Delete(DeleteSpecification spec)
        {
            NamedTableReference source = InFrom(spec.Target, spec.FromClause);
            if (source == null)
                return "DELETE FROM " + TargetName(spec.Target) + (spec.WhereClause == null ? "" : " WHERE " + Boolean(spec.WhereClause.SearchCondition));
            return "DELETE FROM " + Quote(source.SchemaObject.BaseIdentifier.Value) + " WHERE rowid IN (SELECT "
                + Quote(source.Alias != null ? source.Alias.Value : source.SchemaObject.BaseIdentifier.Value) + ".rowid FROM "
                + string.Join(", ", spec.FromClause.TableReferences.Select(Table)) + (spec.WhereClause == null ? "" : " WHERE " + Boolean(spec.WhereClause.SearchCondition)) + ")";
        }

        // ---------------------------------------------------------------- tables

        string Table(TableReference reference)
        {
            NamedTableReference named = reference as NamedTableReference;
            if (named != null)
                return Quote(named.SchemaObject.BaseIdentifier.Value) + (named.Alias != null ? " AS " + Quote(named.Alias.Value) : "");
            // CROSS JOIN and CROSS or OUTER APPLY are not qualified joins; here they end in the
            // error at the bottom, though SQL Server runs them.
            QualifiedJoin join = reference as QualifiedJoin;
            if (join != null)
            {
                string type = join.QualifiedJoinType == QualifiedJoinType.Inner ? " JOIN " : join.QualifiedJoinType == QualifiedJoinType.LeftOuter ? " LEFT JOIN "
                    : join.QualifiedJoinType == QualifiedJoinType.RightOuter ? " RIGHT JOIN " : " FULL JOIN ";
                return Table(join.FirstTableReference) + type + Table(join.SecondTableReference) + " ON " + Boolean(join.SearchCondition);
            }
            QueryDerivedTable derived = reference as QueryDerivedTable;
            if (derived != null) return "(" + Select(derived.QueryExpression, false) + ") AS " + Quote(derived.Alias.Value);
            JoinParenthesisTableReference parenthesis = reference as JoinParenthesisTableReference;
            if (parenthesis != null) return "(" + Table(parenthesis.Join) + ")";
            VariableTableReference variable = reference as VariableTableReference;
            if (variable != null)
                return Quote(TableVariable(variable.Variable.Name)) + " AS " + Quote(variable.Alias != null ? variable.Alias.Value : variable.Variable.Name);
            SchemaObjectFunctionTableReference function = reference as SchemaObjectFunctionTableReference;
            if (function != null)
            {
                object[] args = function.Parameters.Select(p => engine.Evaluate(p, scope)).ToArray();
                string table = engine.CallTableFunction(function.SchemaObject.BaseIdentifier.Value, args);
                temporary.Add(table);
                return Quote(table) + " AS " + Quote(function.Alias != null ? function.Alias.Value : function.SchemaObject.BaseIdentifier.Value);
            }
            throw new TSqlError("Table reference not supported by the SQL Server stand-in: " + reference.GetType().Name);
        }

        // ---------------------------------------------------------------- expressions

        string Parameter(string variable)
        {
            string name;
            if (!parameterNames.TryGetValue(variable, out name))
            {
                Variable v = engine.FindVariable(variable, scope);
                name = "@p" + parameterNames.Count;
                parameterNames[variable] = name;
                Parameters[name] = v.Value;
            }
            return name;
        }

        public string Expression(ScalarExpression e)
        {
            ColumnReferenceExpression column = e as ColumnReferenceExpression;
            if (column != null)
            {
                if (column.ColumnType == ColumnType.Wildcard) return "*";
                IList<Identifier> ids = column.MultiPartIdentifier.Identifiers;
                return string.Join(".", ids.Skip(Math.Max(0, ids.Count - 2)).Select(i => Quote(i.Value)));
            }
            if (e is StringLiteral) return Literal(((StringLiteral)e).Value);
            if (e is NullLiteral) return "NULL";
            if (e is Literal) return ((Literal)e).Value;
            VariableReference variable = e as VariableReference;
            if (variable != null) return Parameter(variable.Name);
            ParenthesisExpression parenthesis = e as ParenthesisExpression;
            if (parenthesis != null) return "(" + Expression(parenthesis.Expression) + ")";
            UnaryExpression unary = e as UnaryExpression;
            if (unary != null) return (unary.UnaryExpressionType == UnaryExpressionType.Negative ? "-" : "+") + "(" + Expression(unary.Expression) + ")";
            BinaryExpression binary = e as BinaryExpression;
            if (binary != null)
            {
                string a = Expression(binary.FirstExpression), b = Expression(binary.SecondExpression);
                switch (binary.BinaryExpressionType)
                {
                    case BinaryExpressionType.Add: return Add(a, b, TypeOf(binary.FirstExpression), TypeOf(binary.SecondExpression));
                    case BinaryExpressionType.Subtract: return "(" + a + " - " + b + ")";
                    case BinaryExpressionType.Multiply: return "(" + a + " * " + b + ")";
                    case BinaryExpressionType.Divide: return "(" + a + " / " + b + ")";
                    // The modulo operator % and the bitwise operators &, | and ^ end here with an
                    // error, though SQL Server supports them.
                    default: throw new TSqlError("Operator not supported by the SQL Server stand-in: " + binary.BinaryExpressionType);
                }
            }
            FunctionCall call = e as FunctionCall;
            if (call != null) return Function(call);
            LeftFunctionCall left = e as LeftFunctionCall;
            if (left != null) return "tsql_substring(" + Expression(left.Parameters[0]) + ", 1, " + Expression(left.Parameters[1]) + ")";
            RightFunctionCall right = e as RightFunctionCall;
            if (right != null) return "tsql_substring(" + Expression(right.Parameters[0]) + ", -(" + Expression(right.Parameters[1]) + "))";
            ConvertCall convert = e as ConvertCall;
            if (convert != null)
                return "tsql_convert(" + Literal(TSqlEngine.TypeOf(convert.DataType, true).ToSqlite()) + ", " + Expression(convert.Parameter) + (convert.Style != null ? ", " + Expression(convert.Style) : "") + ")";
            CastCall cast = e as CastCall;
            if (cast != null) return "tsql_convert(" + Literal(TSqlEngine.TypeOf(cast.DataType, true).ToSqlite()) + ", " + Expression(cast.Parameter) + ")";
            SearchedCaseExpression searched = e as SearchedCaseExpression;
            if (searched != null)
                return "CASE" + string.Concat(searched.WhenClauses.Select(w => " WHEN " + Boolean(w.WhenExpression) + " THEN " + Expression(w.ThenExpression)))
                    + (searched.ElseExpression != null ? " ELSE " + Expression(searched.ElseExpression) : "") + " END";
            SimpleCaseExpression simple = e as SimpleCaseExpression;
            if (simple != null)
                return "CASE " + Expression(simple.InputExpression) + string.Concat(simple.WhenClauses.Select(w => " WHEN " + Expression(w.WhenExpression) + " THEN " + Expression(w.ThenExpression)))
                    + (simple.ElseExpression != null ? " ELSE " + Expression(simple.ElseExpression) : "") + " END";
            NullIfExpression nullif = e as NullIfExpression;
            if (nullif != null) return "nullif(" + Expression(nullif.FirstExpression) + ", " + Expression(nullif.SecondExpression) + ")";
            ScalarSubquery subquery = e as ScalarSubquery;
            if (subquery != null) return "(" + Select(subquery.QueryExpression, false) + ")";
            throw new TSqlError("Expression not supported by the SQL Server stand-in: " + e.GetType().Name);
        }

        const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        /// <summary>T-SQL's +: text joined to text, numbers added; decided by the operands' types, or at run time.</summary>
        string Add(string a, string b, SqlType ta, SqlType tb)
        {
            if (ta != null && tb != null && ta.IsNumber && tb.IsNumber) return "(" + a + " + " + b + ")";
            if (ta != null && tb != null && ta.IsText && tb.IsText) return "(" + a + " || " + b + ")";
            return "tsql_add(" + a + ", " + b + ")";
        }

        string Function(FunctionCall call)
        {
            string name = call.FunctionName.Value.ToLowerInvariant();
            List<string> args = call.Parameters.Select(Expression).ToList();
            if (call.CallTarget != null)
                return "tsql_udf(" + Literal(call.FunctionName.Value) + (args.Count > 0 ? ", " + string.Join(", ", args) : "") + ")";
            string distinct = call.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
            string over = "";
            if (call.OverClause != null)
            {
                List<string> parts = new List<string>();
                if (call.OverClause.Partitions.Count > 0) parts.Add("PARTITION BY " + string.Join(", ", call.OverClause.Partitions.Select(Expression)));
                if (call.OverClause.OrderByClause != null)
                    parts.Add("ORDER BY " + string.Join(", ", call.OverClause.OrderByClause.OrderByElements.Select(o => Expression(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC" : ""))));
                over = " OVER (" + string.Join(" ", parts) + ")";
            }
            switch (name)
            {
                case "isnull": return "ifnull(" + args[0] + ", " + args[1] + ")";
                // GETDATE gives the local time as text, year-month-day and then hours, minutes and
                // seconds with a fraction, where SQL Server returns a datetime value.
                case "getdate": return Now;
                case "len": return "length(rtrim(" + args[0] + "))";
                case "charindex": return "tsql_charindex(" + string.Join(", ", args) + ")";
                case "substring": return "tsql_substring(" + string.Join(", ", args) + ")";
                case "year": case "month": case "day": return "tsql_datepart(" + Literal(name) + ", " + args[0] + ")";
                case "datediff": return "tsql_datediff(" + Literal(Part(call.Parameters[0])) + ", " + args[1] + ", " + args[2] + ")";
                case "dateadd": return "tsql_dateadd(" + Literal(Part(call.Parameters[0])) + ", " + args[1] + ", " + args[2] + ")";
                // A third argument is dropped: in SQL Server, ROUND(x, 1, 1) truncates, while here
                // it rounds.
                case "round": return "round(" + args[0] + ", " + args[1] + ")";
                // With no insert on the connection, last_insert_rowid() gives 0 where
                // SCOPE_IDENTITY gives NULL; an insert into a table without an identity column
                // changes it here but not in SQL Server.
                case "scope_identity": return "last_insert_rowid()";
            }
            return name + "(" + distinct + string.Join(", ", args) + ")" + over;
        }

        static string Part(ScalarExpression part)
        {
            ColumnReferenceExpression column = part as ColumnReferenceExpression;
            return column != null ? column.MultiPartIdentifier.Identifiers.Last().Value : ((Literal)part).Value;
        }

        // ---------------------------------------------------------------- conditions

        public string Boolean(BooleanExpression e)
        {
            BooleanComparisonExpression compare = e as BooleanComparisonExpression;
            if (compare != null)
            {
                string op;
                switch (compare.ComparisonType)
                {
                    case BooleanComparisonType.Equals: op = "="; break;
                    case BooleanComparisonType.GreaterThan: op = ">"; break;
                    case BooleanComparisonType.LessThan: op = "<"; break;
                    case BooleanComparisonType.GreaterThanOrEqualTo: case BooleanComparisonType.NotLessThan: op = ">="; break;
                    case BooleanComparisonType.LessThanOrEqualTo: case BooleanComparisonType.NotGreaterThan: op = "<="; break;
                    default: op = "<>"; break;
                }
                return Compare(compare.FirstExpression, compare.SecondExpression, op);
            }
            BooleanBinaryExpression binary = e as BooleanBinaryExpression;
            if (binary != null)
                return Boolean(binary.FirstExpression) + (binary.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Boolean(binary.SecondExpression);
            BooleanNotExpression not = e as BooleanNotExpression;
            if (not != null) return "NOT (" + Boolean(not.Expression) + ")";
            BooleanParenthesisExpression parenthesis = e as BooleanParenthesisExpression;
            if (parenthesis != null) return "(" + Boolean(parenthesis.Expression) + ")";
            BooleanIsNullExpression isNull = e as BooleanIsNullExpression;
            if (isNull != null) return Expression(isNull.Expression) + (isNull.IsNot ? " IS NOT NULL" : " IS NULL");
            InPredicate inPredicate = e as InPredicate;
            if (inPredicate != null)
            {
                string list = inPredicate.Subquery != null ? Select(inPredicate.Subquery.QueryExpression, false) : string.Join(", ", inPredicate.Values.Select(Expression));
                string x = Expression(inPredicate.Expression);
                if (!(inPredicate.Expression is ColumnReferenceExpression)) x = "(" + x + " COLLATE TSQL)";
                return x + (inPredicate.NotDefined ? " NOT IN (" : " IN (") + list + ")";
            }
            LikePredicate like = e as LikePredicate;
            if (like != null)
                return Expression(like.FirstExpression) + (like.NotDefined ? " NOT LIKE " : " LIKE ") + Expression(like.SecondExpression)
                    + (like.EscapeExpression != null ? " ESCAPE " + Expression(like.EscapeExpression) : "");
            BooleanTernaryExpression between = e as BooleanTernaryExpression;
            if (between != null)
                return Expression(between.FirstExpression) + (between.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT BETWEEN " : " BETWEEN ")
                    + Expression(between.SecondExpression) + " AND " + Expression(between.ThirdExpression);
            ExistsPredicate exists = e as ExistsPredicate;
            if (exists != null) return "EXISTS (" + Select(exists.Subquery.QueryExpression, false) + ")";
            throw new TSqlError("Condition not supported by the SQL Server stand-in: " + e.GetType().Name);
        }

        /// <summary>A comparison as SQL Server makes it: text against a number is converted, text compares by TSQL collation.</summary>
        string Compare(ScalarExpression first, ScalarExpression second, string op)
        {
            string a = Expression(first), b = Expression(second);
            bool columnA = first is ColumnReferenceExpression, columnB = second is ColumnReferenceExpression;
            if (columnA || columnB) return a + " " + op + " " + b;
            SqlType ta = TypeOf(first), tb = TypeOf(second);
            if (ta != null && ta.IsNumber && (tb == null || tb.IsText)) b = "CAST(" + b + " AS NUMERIC)";
            else if (tb != null && tb.IsNumber && (ta == null || ta.IsText)) a = "CAST(" + a + " AS NUMERIC)";
            return a + " " + op + " " + b + " COLLATE TSQL";
        }

        // ---------------------------------------------------------------- types

        /// <summary>The T-SQL type of an expression where it can be told without running it; null where it cannot.</summary>
        public SqlType TypeOf(ScalarExpression e)
        {
            // Every integer literal is typed int here, while SQL Server types one beyond the int
            // range, such as 3000000000, as decimal.
            if (e is IntegerLiteral) return new SqlType("int");
            if (e is NumericLiteral || e is RealLiteral) return new SqlType("decimal");
            // N'...' literals are typed varchar here as well, while SQL Server types them
            // nvarchar.
            if (e is StringLiteral) return new SqlType("varchar", -1);
            ColumnReferenceExpression column = e as ColumnReferenceExpression;
            if (column != null) return column.ColumnType == ColumnType.Regular ? engine.ColumnType(column.MultiPartIdentifier.Identifiers.Last().Value) : null;
            VariableReference variable = e as VariableReference;
            if (variable != null)
            {
                Variable v;
                return scope.Variables.TryGetValue(variable.Name, out v) ? v.Type : null;
            }
            if (e is ParenthesisExpression) return TypeOf(((ParenthesisExpression)e).Expression);
            if (e is UnaryExpression) return TypeOf(((UnaryExpression)e).Expression);
            if (e is ConvertCall) return TSqlEngine.TypeOf(((ConvertCall)e).DataType, true);
            if (e is CastCall) return TSqlEngine.TypeOf(((CastCall)e).DataType, true);
            if (e is LeftFunctionCall || e is RightFunctionCall) return new SqlType("nvarchar", -1);
            BinaryExpression binary = e as BinaryExpression;
            if (binary != null)
            {
                SqlType a = TypeOf(binary.FirstExpression), b = TypeOf(binary.SecondExpression);
                if (a == null || b == null) return null;
                if (binary.BinaryExpressionType == BinaryExpressionType.Add && a.IsText && b.IsText) return new SqlType("nvarchar", -1);
                if (!a.IsNumber && !a.IsText || !b.IsNumber && !b.IsText) return null;
                if (a.IsReal || a.IsText) return a.IsText ? b : a;
                return b.IsReal || b.Name == "bigint" ? b : a;
            }
            SearchedCaseExpression searched = e as SearchedCaseExpression;
            if (searched != null) return searched.WhenClauses.Select(w => TypeOf(w.ThenExpression)).FirstOrDefault(t => t != null);
            SimpleCaseExpression simple = e as SimpleCaseExpression;
            if (simple != null) return simple.WhenClauses.Select(w => TypeOf(w.ThenExpression)).FirstOrDefault(t => t != null);
            ScalarSubquery subquery = e as ScalarSubquery;
            if (subquery != null)
            {
                IList<SqlType> types = ResultTypes(subquery.QueryExpression);
                return types != null && types.Count > 0 ? types[0] : null;
            }
            FunctionCall call = e as FunctionCall;
            if (call == null) return null;
            switch (call.FunctionName.Value.ToLowerInvariant())
            {
                case "count": case "len": case "charindex": case "datediff": case "year": case "month": case "day":
                    return new SqlType("int");
                case "row_number": return new SqlType("bigint");
                case "getdate": case "dateadd": return new SqlType("datetime");
                case "substring": case "replace": case "ltrim": case "rtrim": case "upper": case "lower":
                    return new SqlType("nvarchar", -1);
                case "sum": case "min": case "max": case "isnull": case "abs": case "round": case "avg":
                    return call.Parameters.Count > 0 ? TypeOf(call.Parameters[0]) : null;
                default: return null;
            }
        }
    }
}
