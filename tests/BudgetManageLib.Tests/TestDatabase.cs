using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BudgetManageLib.Tests
{
    /// <summary>A fresh database built by the start's init from db/ and stubs/, with user 1 signed in.</summary>
    public class TestDatabase : IDisposable
    {
        static string template;
        readonly string file;

        /// <summary>
        /// DataSource.ConnectionString is one static setting, which is why the assembly runs tests
        /// one at a time.
        /// </summary>
        public TestDatabase()
        {
            // Init runs once per run into a template. Each test gets its own copy, so all tests
            // start from the same rows.
            if (template == null)
            {
                template = Path.Combine(Path.GetTempPath(), "budget-template-" + Guid.NewGuid().ToString("N") + ".db");
                DataSource.ConnectionString = "Data Source=" + template;
                // Init must answer 0.
                Assert.Equal(0, Example.Program.Init());
            }
            file = Path.Combine(Path.GetTempPath(), "budget-test-" + Guid.NewGuid().ToString("N") + ".db");
            File.Copy(template, file);
            DataSource.ConnectionString = "Data Source=" + file;
            // These settings are static, so each test resets them before a value from the previous
            // test can reach it.
            BudgetDetail.NeedApplyFirst = null;
            BudgetDetail.IsCanReportQuarter = null;
            BudgetDetail.subjectPreControl = "";
            Sql("insert into System_Users(UserID, Account, UserName) values(1, 'admin', '管理员')");
            Example.Program.SignIn("1");
        }

        /// <summary>Runs T-SQL that loads the rows a test needs.</summary>
        public void Sql(string tsql)
        {
            ReturnCode rc = DataSource.Execute(tsql);
            // Any code but 100 fails the test with rc.Message.
            Assert.True(rc.Code == 100, rc.Message);
        }

        public DataTable Rows(string query)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(query, null, dt);
            Assert.True(rc.Code == 100, rc.Message);
            return dt;
        }

        public object Value(string query)
        {
            DataTable dt = Rows(query);
            // null when the query returns no rows.
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0];
        }

        /// <summary>One money column of a subject's ledger row (Budget_BudgetDetail) in a plan.</summary>
        public decimal Money(int planID, string subjectCode, string column)
        {
            return Convert.ToDecimal(Value("select " + column + " from Budget_BudgetDetail where BudgetPlanID = " + planID + " and SubjectCode = '" + subjectCode + "'"));
        }

        /// <summary>March's ReportingFreeze/MoneyReal of each ledger row, in plan order: "300/0 50/0".</summary>
        public string MarchFreezeAndReal()
        {
            // Rows come in plan order. Money is shown rounded to whole units, as in "300/0".
            return string.Join(" ", Rows("select M3ReportingFreeze, M3MoneyReal from Budget_BudgetDetail order by BudgetPlanID").Rows.Cast<DataRow>()
                .Select(r => Convert.ToDecimal(r[0]).ToString("0") + "/" + Convert.ToDecimal(r[1]).ToString("0")));
        }

        /// <summary>A step of a task, in the task's process and of its owner; 结束 is the engine's step, the others are human steps.</summary>
        public void Step(int taskID, int stepID, string node, string handler, string memo)
        {
            // The row copies ProcessName and OwnerAccount from the task, so the task must exist
            // first. Otherwise nothing is inserted and Sql still passes. A null handler is stored
            // as SQL null.
            Sql("insert into BPMInstProcSteps(StepID, TaskID, ProcessName, OwnerAccount, NodeName, HumanStep, HandlerAccount, Memo) select " + stepID
                + ", TaskID, ProcessName, OwnerAccount, '" + node + "', " + (node == "结束" ? 0 : 1) + ", " + (handler == null ? "null" : "'" + handler + "'")
                + ", '" + memo + "' from BPMInstTasks where TaskID = " + taskID);
        }

        /// <summary>The engine's form XML with one table's fields: XForm/FormData/table/fields.</summary>
        public XmlDocument Form(string table, string fields)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<XForm><FormData><" + table + ">" + fields + "</" + table + "></FormData></XForm>");
            return doc;
        }

        public void Dispose()
        {
            // Only this test's copy is deleted. The template stays for later tests.
            File.Delete(file);
        }
    }
}
