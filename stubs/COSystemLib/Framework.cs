// Stand-in for the COSystemLib namespace of the BPM platform's framework (COSystemLib), which is not here:
// the table gateway base of the DAOs, the message helper and the decoder of stored connection strings.
using System;
using System.Data;
using System.Text;
using COSystemLib.BPMWorkFlow;

namespace COSystemLib
{
    /// <summary>A table gateway: the DAO's table, and the rows that find() read from it.</summary>
    public class BusinessBase
    {
        private readonly string tableName;

        public BusinessBase() { }

        public BusinessBase(string tableName)
        {
            this.tableName = tableName;
        }

        protected string TableName
        {
            get { return tableName; }
        }

        public DataTable Datatable { get; private set; }

        public void find(string condition)
        {
            DataTable dt = new DataTable();
            string sql = "select * from " + BPMDBSetting.DBName + ".." + tableName;
            Base.ReturnCode rc = DataSource.Query(string.IsNullOrEmpty(condition) ? sql : sql + " where " + condition, null, dt);
            Datatable = rc.Code == 100 ? dt : null;
        }
    }

    public class PublicFrame
    {
        /// <summary>An error text made fit to show on a page: one line, no quotes.</summary>
        public string GetReplacedMessage(string message)
        {
            return (message ?? "").Replace("\r", "").Replace("\n", " ").Replace("'", "\"");
        }
    }

    public class Util
    {
        /// <summary>System_ParamValue keeps connection strings Base64-encoded (UTF-8).</summary>
        public static string Decode(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? ""));
        }
    }
}

namespace COSystemLib.Log { internal class NamespaceMarker { } }
namespace COSystemLib.BranchDocnoLib { internal class NamespaceMarker { } }
namespace COSystemLib.WebBaseForm { internal class NamespaceMarker { } }
namespace COSystemLib.CAB { internal class NamespaceMarker { } }
namespace COSystemLib.Utility { internal class NamespaceMarker { } }
namespace COSystemLib.Report { internal class NamespaceMarker { } }
namespace COSystemLib.Netpost { internal class NamespaceMarker { } }
