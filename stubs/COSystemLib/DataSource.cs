// Stand-in for COSystemLib.DataSource, the platform framework's access to SQL Server, which is not here:
// each call runs its T-SQL on SQLite through the SQL Server replacement (SqlServer/), in the one
// database file that the setting names (connection string "BudgetDB" of the host program's .config).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using COSystemLib.Base;
using COSystemLib.SqlServer;

namespace COSystemLib
{
    public class DataSource
    {
        static string connectionString;

        /// <summary>The database: "Data Source=&lt;file&gt;"; from the .config unless the host sets it.</summary>
        public static string ConnectionString
        {
            get
            {
                if (connectionString == null)
                {
                    ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["BudgetDB"];
                    connectionString = setting == null ? "" : setting.ConnectionString;
                }
                return connectionString;
            }
            set { connectionString = value; }
        }

        public static ReturnCode Query(string sql, ParameterList param, DataTable result)
        {
            return Run(ConnectionString, param, (engine, scope) => engine.RunScript(sql, scope), result, null);
        }

        public static ReturnCode Query(SqlConnection connection, string sql, ParameterList param, DataTable result)
        {
            return Run(connection.ConnectionString, param, (engine, scope) => engine.RunScript(sql, scope), result, null);
        }

        public static ReturnCode QueryDataSet(string sql, ParameterList param, DataSet result)
        {
            return Run(ConnectionString, param, (engine, scope) => engine.RunScript(sql, scope), null, result);
        }

        public static ReturnCode Execute(string sql)
        {
            return Execute(sql, null);
        }

        public static ReturnCode Execute(string sql, ParameterList param)
        {
            return Run(ConnectionString, param, (engine, scope) => engine.RunScript(sql, scope), null, null);
        }

        public static ReturnCode RunProc(string procName, ParameterList param)
        {
            return RunProc(procName, param, null, null);
        }

        public static ReturnCode RunProc(string procName, ParameterList param, DataTable result)
        {
            return RunProc(procName, param, result, null);
        }

        public static ReturnCode RunProc(string procName, ParameterList param, DataSet result)
        {
            return RunProc(procName, param, null, result);
        }

        static ReturnCode RunProc(string procName, ParameterList param, DataTable table, DataSet set)
        {
            object returned = null;
            ReturnCode rc = Run(ConnectionString, param, (engine, scope) =>
            {
                Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, Variable> v in scope.Variables) arguments[v.Key] = v.Value.Value;
                returned = engine.CallProcedure(procName.Trim(), arguments);
            }, table, set);
            if (rc.Code == 100 && returned != null) rc.Code = (int)SqlValues.ToDouble(returned);
            return rc;
        }

        static ReturnCode Run(string connection, ParameterList param, Action<TSqlEngine, Scope> work, DataTable table, DataSet set)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connection };
                object file;
                if (!builder.TryGetValue("Data Source", out file)) throw new TSqlError("No database: set the connection string BudgetDB (Data Source=<file>).");
                using (TSqlEngine engine = new TSqlEngine((string)file))
                {
                    Scope scope = new Scope();
                    if (param != null)
                        foreach (ParameterList.Parameter p in param)
                        {
                            SqlType type = TypeOf(p.Type, p.Size);
                            scope.Variables[p.Name] = new Variable { Type = type, Value = SqlValues.Convert(p.Value, type) };
                        }
                    work(engine, scope);
                    if (engine.StatementError != null) throw engine.StatementError;
                    if (table != null && engine.Results.Count > 0) Copy(engine.Results[0], table);
                    if (set != null)
                        for (int i = 0; i < engine.Results.Count; i++)
                        {
                            engine.Results[i].TableName = i == 0 ? "Table" : "Table" + i;
                            set.Tables.Add(engine.Results[i]);
                        }
                }
            }
            catch (Exception ex)
            {
                rc.Code = -1;
                rc.Summary = ex.Message;
            }
            return rc;
        }

        static void Copy(DataTable from, DataTable to)
        {
            foreach (DataColumn column in from.Columns)
                if (!to.Columns.Contains(column.ColumnName)) to.Columns.Add(column.ColumnName, column.DataType);
            foreach (DataRow row in from.Rows)
            {
                DataRow copy = to.NewRow();
                foreach (DataColumn column in from.Columns) copy[column.ColumnName] = row[column];
                to.Rows.Add(copy);
            }
        }

        static SqlType TypeOf(SqlDbType type, int size)
        {
            // SqlDbType values not listed here, such as Bit, SmallInt, Float or Money, become
            // nvarchar variables. SqlClient would send them to SQL Server as their own types.
            switch (type)
            {
                case SqlDbType.Int: return new SqlType("int");
                case SqlDbType.BigInt: return new SqlType("bigint");
                case SqlDbType.TinyInt: return new SqlType("tinyint");
                case SqlDbType.Decimal: return new SqlType("decimal");
                case SqlDbType.DateTime: return new SqlType("datetime");
                default: return new SqlType("nvarchar", size > 0 ? size : -1);
            }
        }
    }
}
