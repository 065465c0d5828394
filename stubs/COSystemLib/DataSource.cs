// Stand-in for COSystemLib.DataSource, the platform framework's access to SQL Server, which is not here.
using System;
using System.Data;
using System.Data.SqlClient;
using COSystemLib.Base;

namespace COSystemLib
{
    public class DataSource
    {
        public static string ConnectionString { get; set; }

        public static ReturnCode Query(string sql, ParameterList param, DataTable result) { throw new NotImplementedException(); }
        public static ReturnCode Query(SqlConnection connection, string sql, ParameterList param, DataTable result) { throw new NotImplementedException(); }
        public static ReturnCode QueryDataSet(string sql, ParameterList param, DataSet result) { throw new NotImplementedException(); }
        public static ReturnCode Execute(string sql) { throw new NotImplementedException(); }
        public static ReturnCode Execute(string sql, ParameterList param) { throw new NotImplementedException(); }
        public static ReturnCode RunProc(string procName, ParameterList param) { throw new NotImplementedException(); }
        public static ReturnCode RunProc(string procName, ParameterList param, DataTable result) { throw new NotImplementedException(); }
        public static ReturnCode RunProc(string procName, ParameterList param, DataSet result) { throw new NotImplementedException(); }
    }
}
