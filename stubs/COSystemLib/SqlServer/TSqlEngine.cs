// Stand-in for SQL Server (the SQL Server replacement): runs the project's T-SQL on SQLite. Each call
// parses its text with Microsoft.SqlServer.TransactSql.ScriptDom and runs it statement by statement:
// control flow, variables, transactions, procedures and functions here; queries and updates are
// rewritten into SQLite's dialect by TSqlTranslator and run by Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace COSystemLib.SqlServer
{
    /// <summary>
    /// Each TSqlEngine opens one SQLite connection and becomes the thread's current engine until
    /// Dispose restores the engine that was current before it. It walks parsed statements against a
    /// Scope that holds the variables of one batch or call. GOTO and BREAK travel as exceptions up
    /// to the statement list or loop that handles them. Procedures and functions are kept as source
    /// text in the __tsql_modules table and are parsed, through the shared cache, when called.
    /// Errors from SQLite or from a registered function come back as TSqlError, and each plain
    /// SELECT adds a typed DataTable to Results.
    /// </summary>
    internal class Variable
    {
        public SqlType Type;
        public object Value;
    }

    /// <summary>The variables of one batch, procedure or function call, and the table that a table-valued function fills.</summary>
    internal class Scope
    {
        public readonly Dictionary<string, Variable> Variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public object ReturnValue;
        public bool Returned;
    }

    internal class GotoSignal : Exception { public string Label; public GotoSignal(string label) { Label = label; } }
    internal class LoopSignal : Exception { }

    /// <summary>One DataSource call: a SQLite connection, its transaction count and the result sets it returned.</summary>
    internal class TSqlEngine : IDisposable
    {
        [ThreadStatic] static TSqlEngine current;
        [ThreadStatic] static Exception functionError;
        static readonly Dictionary<string, TSqlFragment> parsed = new Dictionary<string, TSqlFragment>();
        static readonly Dictionary<string, Dictionary<string, SqlType>> schemas = new Dictionary<string, Dictionary<string, SqlType>>();
        static bool registered;

        readonly SqliteConnection connection;
        readonly string file;
        readonly TSqlEngine outer;
        int tranCount;
        int tempCount;
        bool xactAbort;
        Dictionary<string, SqlType> columnTypes;
        public readonly List<DataTable> Results = new List<DataTable>();
        /// <summary>The first error that ended only its statement (XACT_ABORT OFF): the batch ran on, the caller gets it at the end.</summary>
        public TSqlError StatementError;

        public static TSqlEngine Current { get { return current; } }

        public TSqlEngine(string databaseFile)
        {
            lock (parsed)
            {
                if (!registered)
                {
                    foreach (Type t in typeof(TSqlEngine).Assembly.GetTypes())
                        if (t.IsSubclassOf(typeof(SqliteFunction)) && !t.IsAbstract) SqliteFunction.RegisterFunction(t);
                    registered = true;
                }
            }
            file = databaseFile;
            connection = new SqliteConnection("Data Source=" + databaseFile);
            connection.Open();
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                // With synchronous=OFF, SQLite does not wait for the disk after a commit, so an
                // operating system crash or power loss can lose committed work that SQL Server
                // would keep.
                cmd.CommandText = "PRAGMA synchronous=OFF; PRAGMA busy_timeout=10000;";
                cmd.ExecuteNonQuery();
            }
            outer = current;
            current = this;
        }

        public void Dispose()
        {
            if (tranCount > 0) RunSqlite("ROLLBACK", null);
            connection.Dispose();
            current = outer;
        }

        public static void FunctionError(Exception ex)
        {
            if (functionError == null) functionError = ex;
        }

        // ---------------------------------------------------------------- parsing

        static TSqlFragment Parse(string text)
        {
            lock (parsed)
            {
                TSqlFragment fragment;
                if (parsed.TryGetValue(text, out fragment)) return fragment;
                IList<ParseError> errors;
                fragment = new TSql160Parser(true).Parse(new StringReader(text), out errors);
                if (errors.Count > 0)
                    throw new TSqlError(string.Join("\n", errors.Select(e => "Line " + e.Line + ": " + e.Message)));
                if (parsed.Count > 2000) parsed.Clear();
                parsed[text] = fragment;
                return fragment;
            }
        }

        /// <summary>Runs a T-SQL script: its batches (split by GO) in order, each with its own variables. An error ends it,
        /// and Dispose rolls back the transaction it left open.</summary>
        public void RunScript(string text, Scope scope)
        {
            TSqlScript script = (TSqlScript)Parse(text);
            foreach (TSqlBatch batch in script.Batches)
            {
                RunList(batch.Statements, scope);
                scope = new Scope();
            }
        }

        // ---------------------------------------------------------------- statements

        void RunList(IList<TSqlStatement> statements, Scope scope)
        {
            for (int i = 0; i < statements.Count && !scope.Returned; i++)
            {
                try
                {
                    Run(statements[i], scope);
                }
                catch (TSqlError error) when (error.StatementOnly && !xactAbort)
                {
                    if (StatementError == null) StatementError = error;
                }
                catch (GotoSignal jump)
                {
                    int target = -1;
                    for (int j = 0; j < statements.Count; j++)
                    {
                        LabelStatement label = statements[j] as LabelStatement;
                        if (label != null && label.Value.TrimEnd(':').Equals(jump.Label, StringComparison.OrdinalIgnoreCase)) target = j;
                    }
                    if (target < 0) throw;
                    i = target;
                }
            }
        }

        void Run(TSqlStatement statement, Scope scope)
        {
            if (statement is SelectStatement) { RunSelect((SelectStatement)statement, scope); return; }
            if (statement is InsertStatement || statement is UpdateStatement || statement is DeleteStatement)
            {
                Execute(statement, scope);
                return;
            }
            if (statement is DeclareVariableStatement)
            {
                foreach (DeclareVariableElement e in ((DeclareVariableStatement)statement).Declarations)
                {
                    SqlType type = TypeOf(e.DataType);
                    scope.Variables[e.VariableName.Value] = new Variable { Type = type, Value = e.Value == null ? null : SqlValues.Convert(Evaluate(e.Value, scope), type) };
                }
                return;
            }
            if (statement is SetVariableStatement)
            {
                SetVariableStatement set = (SetVariableStatement)statement;
                Assign(set.Variable.Name, set.AssignmentKind, set.Expression, scope);
                return;
            }
            if (statement is IfStatement)
            {
                IfStatement s = (IfStatement)statement;
                if (Test(s.Predicate, scope)) Run(s.ThenStatement, scope);
                else if (s.ElseStatement != null) Run(s.ElseStatement, scope);
                return;
            }
            if (statement is WhileStatement)
            {
                WhileStatement s = (WhileStatement)statement;
                while (!scope.Returned && Test(s.Predicate, scope))
                {
                    try { Run(s.Statement, scope); }
                    catch (LoopSignal) { break; }
                }
                return;
            }
            if (statement is BreakStatement) throw new LoopSignal();
            if (statement is BeginEndBlockStatement) { RunList(((BeginEndBlockStatement)statement).StatementList.Statements, scope); return; }
            if (statement is GoToStatement) throw new GotoSignal(((GoToStatement)statement).LabelName.Value);
            if (statement is LabelStatement) return;
            if (statement is ReturnStatement)
            {
                ReturnStatement r = (ReturnStatement)statement;
                scope.ReturnValue = r.Expression == null ? null : Evaluate(r.Expression, scope);
                scope.Returned = true;
                return;
            }
            if (statement is ExecuteStatement) { RunExecute(((ExecuteStatement)statement).ExecuteSpecification, scope); return; }
            PredicateSetStatement option = statement as PredicateSetStatement;
            // SET NOCOUNT, SET ANSI_NULLS and every other SET option except XACT_ABORT fall
            // through to the error at the end of Run, while SQL Server accepts them.
            if (option != null && option.Options == SetOptions.XactAbort) { xactAbort = option.IsOn; return; }
            if (statement is BeginTransactionStatement)
            {
                if (tranCount++ == 0) RunSqlite("BEGIN", null);
                return;
            }
            if (statement is CommitTransactionStatement)
            {
                if (tranCount == 0) throw new TSqlError("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (--tranCount == 0) RunSqlite("COMMIT", null);
                return;
            }
            if (statement is RollbackTransactionStatement)
            {
                if (tranCount == 0) throw new TSqlError("The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                tranCount = 0;
                RunSqlite("ROLLBACK", null);
                return;
            }
            if (statement is CreateTableStatement)
            {
                CreateTableStatement s = (CreateTableStatement)statement;
                string name = s.SchemaObjectName.BaseIdentifier.Value;
                CreateTable(name, s.Definition, name.StartsWith("#"), scope);
                return;
            }
            if (statement is ProcedureStatementBody || statement is FunctionStatementBody)
            {
                SchemaObjectName name = statement is ProcedureStatementBody ? ((ProcedureStatementBody)statement).ProcedureReference.Name : ((FunctionStatementBody)statement).Name;
                string text = string.Join("", statement.ScriptTokenStream.Skip(statement.FirstTokenIndex).Take(statement.LastTokenIndex - statement.FirstTokenIndex + 1).Select(t => t.Text));
                RunSqlite("CREATE TABLE IF NOT EXISTS __tsql_modules (name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT)", null);
                // INSERT OR REPLACE lets CREATE overwrite a procedure or function that already
                // exists, where SQL Server raises an error that the object already exists. ALTER
                // of a missing module is likewise just stored here, where SQL Server fails.
                RunSqlite("INSERT OR REPLACE INTO __tsql_modules VALUES (@name, @definition)", new Dictionary<string, object> { { "@name", name.BaseIdentifier.Value }, { "@definition", text } });
                return;
            }
            if (statement is DropObjectsStatement)
            {
                DropObjectsStatement s = (DropObjectsStatement)statement;
                foreach (SchemaObjectName name in s.Objects)
                {
                    if (statement is DropTableStatement)
                        RunSqlite("DROP TABLE" + (s.IsIfExists ? " IF EXISTS " : " ") + TSqlTranslator.Quote(name.BaseIdentifier.Value), null);
                    else if (ModuleText(name.BaseIdentifier.Value) != null)
                        RunSqlite("DELETE FROM __tsql_modules WHERE name=@name", new Dictionary<string, object> { { "@name", name.BaseIdentifier.Value } });
                    else if (!s.IsIfExists) throw new TSqlError("Cannot drop '" + name.BaseIdentifier.Value + "', because it does not exist.");
                }
                columnTypes = null;
                return;
            }
            // CONTINUE, PRINT, TRY...CATCH, THROW and any other statement without a branch above
            // end here with an error, while SQL Server runs them.
            throw new TSqlError("Statement not supported by the SQL Server stand-in: " + statement.GetType().Name);
        }

        void Assign(string name, AssignmentKind kind, ScalarExpression expression, Scope scope)
        {
            Variable variable = FindVariable(name, scope);
            object value = Evaluate(expression, scope);
            if (kind != AssignmentKind.Equals && (variable.Value == null || value == null)) value = null;
            else if (kind == AssignmentKind.AddEquals)
                value = variable.Value is string || value is string ? (object)(Convert.ToString(variable.Value) + Convert.ToString(value)) : SqlValues.ToDouble(variable.Value) + SqlValues.ToDouble(value);
            else if (kind == AssignmentKind.SubtractEquals) value = SqlValues.ToDouble(variable.Value) - SqlValues.ToDouble(value);
            else if (kind != AssignmentKind.Equals) throw new TSqlError("Assignment not supported: " + kind);
            variable.Value = SqlValues.Convert(value, variable.Type);
        }

        public Variable FindVariable(string name, Scope scope)
        {
            Variable variable;
            if (!scope.Variables.TryGetValue(name, out variable)) throw new TSqlError("Must declare the scalar variable \"" + name + "\".");
            return variable;
        }

        // ---------------------------------------------------------------- select, insert, update, delete

        void RunSelect(SelectStatement select, Scope scope)
        {
            TSqlTranslator t = new TSqlTranslator(this, scope);
            QuerySpecification spec = select.QueryExpression as QuerySpecification;
            if (spec != null && spec.SelectElements.Count > 0 && spec.SelectElements[0] is SelectSetVariable)
            {
                string sql = t.Select(select, true);
                DataTable rows = Query(sql, t, null);
                if (rows.Rows.Count == 0) return;
                DataRow last = rows.Rows[rows.Rows.Count - 1];
                for (int i = 0; i < spec.SelectElements.Count; i++)
                {
                    Variable variable = FindVariable(((SelectSetVariable)spec.SelectElements[i]).Variable.Name, scope);
                    variable.Value = SqlValues.Convert(SqlValues.ToStorage(last[i]), variable.Type);
                }
                return;
            }
            if (select.Into != null) SelectInto(select.Into.BaseIdentifier.Value, select, scope);
            else Results.Add(Query(t.Select(select, false), t, t.ResultTypes(select.QueryExpression)));
        }

        /// <summary>SELECT ... INTO: a new table with the query's columns and their types, filled from it.</summary>
        void SelectInto(string name, SelectStatement select, Scope scope)
        {
            TSqlTranslator t = new TSqlTranslator(this, scope);
            string sql = t.Select(select, false);
            DataTable shape = Query("SELECT * FROM (" + sql + ") LIMIT 0", t, t.ResultTypes(select.QueryExpression));
            string columns = string.Join(", ", shape.Columns.Cast<DataColumn>().Select(c => TSqlTranslator.Quote(c.ColumnName) + " " + c.ExtendedProperties["type"]));
            RunSqlite("CREATE " + (name.StartsWith("#") ? "TEMP " : "") + "TABLE " + TSqlTranslator.Quote(name) + " (" + columns + ")", null);
            columnTypes = null;
            RunSqlite("INSERT INTO " + TSqlTranslator.Quote(name) + " " + sql, t.Parameters, t);
        }

        void Execute(TSqlStatement statement, Scope scope)
        {
            TSqlTranslator t = new TSqlTranslator(this, scope);
            string sql = t.Statement(statement);
            RunSqlite(sql, t.Parameters, t);
        }

        // ---------------------------------------------------------------- procedures and functions

        string ModuleText(string name)
        {
            if (QueryRaw("SELECT 1 FROM sqlite_master WHERE name='__tsql_modules'", null).Rows.Count == 0) return null;
            DataTable dt = QueryRaw("SELECT definition FROM __tsql_modules WHERE name=@name", new Dictionary<string, object> { { "@name", name } });
            return dt.Rows.Count == 0 ? null : (string)dt.Rows[0][0];
        }

        TSqlStatement Module(string name)
        {
            string text = ModuleText(name);
            if (text == null) throw new TSqlError("Could not find stored procedure or function '" + name + "'.");
            return ((TSqlScript)Parse(text)).Batches[0].Statements[0];
        }

        /// <summary>Runs a procedure with its arguments by name; returns its RETURN value, or null.</summary>
        public object CallProcedure(string name, IDictionary<string, object> arguments)
        {
            ProcedureStatementBody proc = Module(name) as ProcedureStatementBody;
            if (proc == null) throw new TSqlError("'" + name + "' is not a procedure.");
            Scope scope = new Scope();
            foreach (ProcedureParameter p in proc.Parameters)
            {
                SqlType type = TypeOf(p.DataType);
                object value;
                if (!arguments.TryGetValue(p.VariableName.Value, out value))
                {
                    if (p.Value == null) throw new TSqlError("Procedure or function '" + name + "' expects parameter '" + p.VariableName.Value + "', which was not supplied.");
                    value = Evaluate(p.Value, scope);
                }
                scope.Variables[p.VariableName.Value] = new Variable { Type = type, Value = SqlValues.Convert(value, type) };
            }
            foreach (string argument in arguments.Keys)
                if (!scope.Variables.ContainsKey(argument))
                    throw new TSqlError("Procedure or function " + name + " has too many arguments specified.");
            RunList(proc.StatementList.Statements, scope);
            return scope.ReturnValue;
        }

        void RunExecute(ExecuteSpecification spec, Scope scope)
        {
            ExecutableStringList strings = spec.ExecutableEntity as ExecutableStringList;
            if (strings != null)
            {
                string text = string.Concat(strings.Strings.Select(s => Convert.ToString(Evaluate(s, scope))));
                RunScript(text, new Scope());
                return;
            }
            ExecutableProcedureReference proc = (ExecutableProcedureReference)spec.ExecutableEntity;
            string name = proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
            ProcedureStatementBody body = Module(name) as ProcedureStatementBody;
            Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                ExecuteParameter p = proc.Parameters[i];
                string parameter = p.Variable != null ? p.Variable.Name : body.Parameters[i].VariableName.Value;
                arguments[parameter] = Evaluate(p.ParameterValue, scope);
            }
            object result = CallProcedure(name, arguments);
            if (spec.Variable != null) FindVariable(spec.Variable.Name, scope).Value = SqlValues.Convert(result ?? 0L, new SqlType("int"));
        }

        /// <summary>A scalar user function, called from SQLite through tsql_udf.</summary>
        public object CallScalarFunction(string name, object[] args)
        {
            FunctionStatementBody f = Module(name) as FunctionStatementBody;
            ScalarFunctionReturnType returns = f == null ? null : f.ReturnType as ScalarFunctionReturnType;
            if (returns == null) throw new TSqlError("'" + name + "' is not a scalar function.");
            Scope scope = FunctionScope(f, args);
            RunList(f.StatementList.Statements, scope);
            return SqlValues.Convert(scope.ReturnValue, TypeOf(returns.DataType));
        }

        /// <summary>A table-valued user function, run into a temporary table that the statement then reads.</summary>
        public string CallTableFunction(string name, object[] args)
        {
            FunctionStatementBody f = Module(name) as FunctionStatementBody;
            if (f == null) throw new TSqlError("'" + name + "' is not a table-valued function.");
            Scope scope = FunctionScope(f, args);
            TableValuedFunctionReturnType table = f.ReturnType as TableValuedFunctionReturnType;
            if (table != null)
            {
                string temp = CreateTable("@" + (++tempCount) + table.DeclareTableVariableBody.VariableName.Value, table.DeclareTableVariableBody.Definition, true, scope);
                scope.Tables[table.DeclareTableVariableBody.VariableName.Value] = temp;
                RunList(f.StatementList.Statements, scope);
                return temp;
            }
            string inline = "#tvf" + (++tempCount);
            SelectInto(inline, ((SelectFunctionReturnType)f.ReturnType).SelectStatement, scope);
            return inline;
        }

        Scope FunctionScope(FunctionStatementBody f, object[] args)
        {
            Scope scope = new Scope();
            for (int i = 0; i < f.Parameters.Count; i++)
            {
                SqlType type = TypeOf(f.Parameters[i].DataType);
                // A missing argument becomes NULL here and an extra one is ignored, while SQL
                // Server rejects a function call with the wrong number of arguments.
                scope.Variables[f.Parameters[i].VariableName.Value] = new Variable { Type = type, Value = SqlValues.Convert(i < args.Length ? args[i] : null, type) };
            }
            return scope;
        }

        public void DropTemp(string table)
        {
            RunSqlite("DROP TABLE IF EXISTS " + TSqlTranslator.Quote(table), null);
        }

        // ---------------------------------------------------------------- tables and types

        string CreateTable(string name, TableDefinition definition, bool temp, Scope scope)
        {
            List<string> parts = new List<string>();
            // IDENTITY seed and increment are ignored here, and the column takes SQLite's
            // AUTOINCREMENT numbering from 1 by 1, while SQL Server honours values such as
            // IDENTITY(100, 5). In a table with an identity column, a PRIMARY KEY on other columns
            // is made UNIQUE, while SQL Server keeps it as the key.
            bool identity = definition.ColumnDefinitions.Any(c => c.IdentityOptions != null);
            TSqlTranslator t = new TSqlTranslator(this, scope);
            foreach (ColumnDefinition c in definition.ColumnDefinitions)
            {
                string column = TSqlTranslator.Quote(c.ColumnIdentifier.Value);
                if (c.IdentityOptions != null) { parts.Add(column + " INTEGER PRIMARY KEY AUTOINCREMENT"); continue; }
                SqlType type = TypeOf(c.DataType);
                string part = column + " " + type.ToSqlite() + (type.IsText ? " COLLATE TSQL" : "") + (type.IsText && type.Length > 0 ? " CHECK (length(" + column + ") <= " + type.Length + ")" : "");
                foreach (ConstraintDefinition constraint in c.Constraints)
                {
                    NullableConstraintDefinition nullable = constraint as NullableConstraintDefinition;
                    UniqueConstraintDefinition unique = constraint as UniqueConstraintDefinition;
                    if (nullable != null && !nullable.Nullable) part += " NOT NULL";
                    if (unique != null) part += unique.IsPrimaryKey && !identity ? " PRIMARY KEY" : " UNIQUE";
                    DefaultConstraintDefinition def = constraint as DefaultConstraintDefinition;
                    if (def != null) part += " DEFAULT (" + t.Expression(def.Expression) + ")";
                }
                if (c.DefaultConstraint != null) part += " DEFAULT (" + t.Expression(c.DefaultConstraint.Expression) + ")";
                parts.Add(part);
            }
            foreach (ConstraintDefinition constraint in definition.TableConstraints)
            {
                UniqueConstraintDefinition unique = constraint as UniqueConstraintDefinition;
                if (unique != null)
                    parts.Add((unique.IsPrimaryKey && !identity ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", unique.Columns.Select(c => TSqlTranslator.Quote(c.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
            }
            RunSqlite("CREATE " + (temp ? "TEMP " : "") + "TABLE " + TSqlTranslator.Quote(name) + " (" + string.Join(", ", parts) + ")", null);
            columnTypes = null;
            return name;
        }

        public static SqlType TypeOf(DataTypeReference reference, bool converted = false)
        {
            SqlDataTypeReference sql = reference as SqlDataTypeReference;
            if (sql == null) return new SqlType(reference.Name.BaseIdentifier.Value == "sysname" ? "nvarchar" : reference.Name.BaseIdentifier.Value, reference.Name.BaseIdentifier.Value == "sysname" ? 128 : 0);
            int length = 0, scale = 0;
            if (sql.Parameters.Count > 0) length = sql.Parameters[0] is MaxLiteral ? -1 : int.Parse(sql.Parameters[0].Value);
            if (sql.Parameters.Count > 1) scale = int.Parse(sql.Parameters[1].Value);
            string name = sql.SqlDataTypeOption.ToString().ToLowerInvariant();
            if ((name == "decimal" || name == "numeric") && sql.Parameters.Count == 0) length = 18;
            if ((name == "char" || name == "nchar" || name == "varchar" || name == "nvarchar") && sql.Parameters.Count == 0) length = converted ? 30 : 1;
            return new SqlType(name, length, scale);
        }

        /// <summary>The T-SQL type of each column name over all tables, where the name has one type.</summary>
        public SqlType ColumnType(string name)
        {
            if (columnTypes == null)
            {
                bool temp = QueryRaw("SELECT name FROM sqlite_temp_master WHERE type='table'", null).Rows.Count > 0;
                string key = file + "|" + QueryRaw("PRAGMA schema_version", null).Rows[0][0];
                lock (schemas)
                {
                    if (temp || !schemas.TryGetValue(key, out columnTypes)) columnTypes = ReadColumnTypes(temp);
                    if (!temp) schemas[key] = columnTypes;
                }
            }
            SqlType result;
            return columnTypes.TryGetValue(name, out result) ? result : null;
        }

        Dictionary<string, SqlType> ReadColumnTypes(bool temp)
        {
            Dictionary<string, SqlType> types = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string master in temp ? new[] { "sqlite_master", "sqlite_temp_master" } : new[] { "sqlite_master" })
            {
                DataTable tables = QueryRaw("SELECT name FROM " + master + " WHERE type='table'", null);
                foreach (DataRow table in tables.Rows)
                {
                    DataTable info = QueryRaw("PRAGMA " + (master == "sqlite_temp_master" ? "temp." : "main.") + "table_info(" + TSqlTranslator.Quote((string)table[0]) + ")", null);
                    foreach (DataRow column in info.Rows)
                    {
                        SqlType type = SqlType.FromSqlite(column["type"] as string);
                        string key = (string)column["name"];
                        SqlType known;
                        if (type == null) continue;
                        if (types.TryGetValue(key, out known) && known.ClrType != type.ClrType) ambiguous.Add(key);
                        else types[key] = type;
                    }
                }
            }
            foreach (string key in ambiguous) types.Remove(key);
            return types;
        }

        // ---------------------------------------------------------------- evaluation

        public object Evaluate(ScalarExpression expression, Scope scope)
        {
            Literal literal = expression as Literal;
            if (literal is IntegerLiteral) return long.Parse(literal.Value);
            if (literal is StringLiteral) return literal.Value;
            if (literal is NullLiteral) return null;
            VariableReference variable = expression as VariableReference;
            if (variable != null) return FindVariable(variable.Name, scope).Value;
            TSqlTranslator t = new TSqlTranslator(this, scope);
            string sql = "SELECT " + t.Expression(expression);
            DataTable dt = QueryRaw(sql, t.Parameters, t);
            return dt.Rows.Count == 0 || dt.Rows[0].IsNull(0) ? null : dt.Rows[0][0];
        }

        bool Test(BooleanExpression predicate, Scope scope)
        {
            TSqlTranslator t = new TSqlTranslator(this, scope);
            string sql = "SELECT CASE WHEN " + t.Boolean(predicate) + " THEN 1 ELSE 0 END";
            DataTable dt = QueryRaw(sql, t.Parameters, t);
            return Convert.ToInt64(dt.Rows[0][0]) == 1;
        }

        // ---------------------------------------------------------------- SQLite

        SqliteCommand Command(string sql, IDictionary<string, object> parameters)
        {
            SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            if (parameters != null)
                foreach (KeyValuePair<string, object> p in parameters)
                    cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value ?? DBNull.Value));
            return cmd;
        }

        /// <summary>Runs a command: SQLite's errors, and those of the T-SQL functions it called, as T-SQL errors.</summary>
        T Sqlite<T>(string sql, IDictionary<string, object> parameters, TSqlTranslator translation, Func<SqliteCommand, T> work)
        {
            try
            {
                using (SqliteCommand cmd = Command(sql, parameters))
                {
                    T result = work(cmd);
                    Exception ex = functionError;
                    if (ex != null) throw ex as TSqlError ?? new TSqlError(ex.Message);
                    return result;
                }
            }
            catch (SqliteException ex)
            {
                string message = ex.Message.Replace("SQLite error\r\n", "").Replace("SQLite error\n", "");
                // SQL Server ends only the statement on a constraint violation; a CHECK here is a too long text
                if (ex.ErrorCode == SQLiteErrorCode.Constraint)
                    throw new TSqlError(message.Contains("CHECK") ? "String or binary data would be truncated." : message) { StatementOnly = true };
                throw new TSqlError(message);
            }
            finally
            {
                functionError = null;
                if (translation != null) translation.Cleanup();
            }
        }

        public int RunSqlite(string sql, IDictionary<string, object> parameters, TSqlTranslator translation = null)
        {
            return Sqlite(sql, parameters, translation, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>The rows as SQLite stores them: long, double, string or DBNull.</summary>
        DataTable QueryRaw(string sql, IDictionary<string, object> parameters, TSqlTranslator translation = null)
        {
            return Sqlite(sql, parameters, translation, cmd =>
            {
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++) dt.Columns.Add("c" + i, typeof(object)).Caption = reader.GetName(i);
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        dt.Rows.Add(values);
                    }
                    for (int i = 0; i < dt.Columns.Count; i++) dt.Columns[i].ColumnName = dt.Columns[i].Caption;
                    return dt;
                }
            });
        }

        /// <summary>A result set as SqlClient gives it: typed columns, duplicate names as Name1, unnamed as Column1.</summary>
        DataTable Query(string sql, TSqlTranslator translation, IList<SqlType> inferred)
        {
            return Sqlite(sql, translation.Parameters, translation, cmd =>
            {
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    int n = reader.FieldCount;
                    SqlType[] types = new SqlType[n];
                    List<object[]> rows = new List<object[]>();
                    for (int i = 0; i < n; i++)
                        types[i] = SqlType.FromSqlite(reader.GetDataTypeName(i)) ?? (inferred != null && i < inferred.Count ? inferred[i] : null);
                    string[] names = Enumerable.Range(0, n).Select(i => reader.GetName(i)).ToArray();
                    while (reader.Read())
                    {
                        object[] values = new object[n];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    DataTable dt = new DataTable();
                    for (int i = 0; i < n; i++)
                    {
                        SqlType type = types[i] ?? TypeFromValues(rows, i);
                        // Where an int column holds a value outside the int range, the column is
                        // widened to bigint here, while SQL Server raises an arithmetic overflow
                        // error when an int value goes out of range.
                        if (type.Name == "int" && rows.Any(r => r[i] is long && ((long)r[i] > int.MaxValue || (long)r[i] < int.MinValue))) type = new SqlType("bigint");
                        string name = names[i];
                        for (int k = 1; dt.Columns.Contains(name); k++) name = names[i] + k;
                        DataColumn column = dt.Columns.Add(name, type.ClrType);
                        column.ExtendedProperties["type"] = type.ToSqlite() + (type.IsText ? " COLLATE TSQL" : "");
                        column.ExtendedProperties["scale"] = type.IsReal && type.Name != "float" && type.Name != "real" ? type.Scale : 0;
                    }
                    foreach (object[] values in rows)
                    {
                        for (int i = 0; i < n; i++)
                            values[i] = SqlValues.ToClr(values[i], dt.Columns[i].DataType, (int)dt.Columns[i].ExtendedProperties["scale"]);
                        dt.Rows.Add(values);
                    }
                    return dt;
                }
            });
        }

        static SqlType TypeFromValues(List<object[]> rows, int i)
        {
            IEnumerable<object> values = rows.Select(r => r[i]).Where(v => v != null && !(v is DBNull));
            if (values.Any(v => v is double)) return new SqlType("decimal");
            if (values.Any(v => v is string)) return new SqlType("nvarchar", -1);
            if (values.Any(v => v is long)) return new SqlType("int");
            return new SqlType("nvarchar", -1);
        }
    }
}
