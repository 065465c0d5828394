/*
 * Checks the purchase reimbursement handlers, their signed step pushes and the tender push. Each
 * test loads report 300 into a fresh TestDatabase and points the platform URL parameter at a
 * Listener. Tests call a handler in workflow order, then read March's freeze and real money
 * through MarchFreezeAndReal and compare what the Listener received. Step(NameValueCollection)
 * both verifies a push's MD5 sign and flattens its fields, so expected strings follow the
 * platform's field order. The theories run the CG and CGNew handlers on the same data under their
 * own process names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using COSystemLib.BPMWorkFlow;
using Xunit;

namespace BudgetManageLib.Tests
{
    /// <summary>
    /// The purchase reimbursement handlers (BudgetExpenseReportForCG, ForCGNew) and their pushes to the purchase platform, the tender
    /// push (Tb_SendBPMStepInfo) and the tender handler (BudgetExpenseReportForBid); the receivers are a listener on 127.0.0.1.
    /// The reimbursement money itself moves as in BudgetExpenseReportTests.
    /// </summary>
    public class PurchaseReportPushTests
    {
        /// <summary>Plan 100 (March 1000 for 660101); zhang's running purchase report 300 (March 300, purchase 880001, order 990002)
        /// at 提交申请 3001 (done by zhang) and 部门审批 3002 (li agreed); the purchase platform at url, its key k3y.</summary>
        static void Load(TestDatabase db, string process, string url)
        {
            // The URL and key rows feed the push, and the key k3y is appended to the values before
            // hashing. ReportData freezes March 300 for 660101 on post. The users' names are what
            // the push sends as varName.
            db.Sql(@"insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30321505', '1', '0')
insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30320001', '2', '" + url + @"')
insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30320001', '3', 'k3y')
insert into System_Users(UserID, Account, UserName) values(2, 'zhang', '张三')
insert into System_Users(UserID, Account, UserName) values(3, 'li', '李四')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle) values(100, 2024, 'ObtelixOU://12-财务部', '财务部', '财务部预算')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyPre) values(100, '660101', '办公费', 1000)
insert into BPMInstTasks(TaskID, ProcessName, State, OwnerAccount) values(300, '" + process + @"', 'Running', 'zhang')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, DepartmentID, ReportAccount, ReportDate, ReportType, ReportData, CGSn, OrderSn)
 values(300, 100, 'ObtelixOU://12-财务部', 'zhang', '2024-03-05', 1, '{SubjectCode:''660101'',M3ReportMoney:300}', 880001, 990002)
insert into Budget_ExpenseReportDetail(TaskID, BudgetPlanID, SubjectCode, SubjectName, ReportMoney) values(300, 0, '660101', '办公费', 300)");
            // The tests post 3001 and process 3002; the comments and finish times set here
            // reappear in the pushed varDesc and varDate.
            Step(db, 3001, "提交申请", "zhang", "Approved", "提交", "请审批", "2024-03-05 09:10:11");
            Step(db, 3002, "部门审批", "li", "Approved", "同意", "同意 报销", "2024-03-06 10:20:30");
        }

        /// <summary>A step of report 300 with what the push sends of it: its action, comments and finish time.</summary>
        static void Step(TestDatabase db, int stepID, string node, string handler, string memo, string action, string comments, string finish)
        {
            db.Step(300, stepID, node, handler, memo);
            // The pushed action, comment and time come from SelAction, Comments and FinishAt,
            // which db.Step leaves unset.
            db.Sql(string.Format("update BPMInstProcSteps set SelAction = '{1}', Comments = '{2}', FinishAt = '{3}' where StepID = {0}", stepID, action, comments, finish));
        }

        static string Md5(string text)
        {
            // Lowercase hexadecimal of the UTF-8 hash, the form in which the sign is compared.
            return string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>A received push: its query's step fields in the platform's order, and whether its sign is the MD5 of the values and the key.</summary>
        static string Step(NameValueCollection q)
        {
            // The keys are in alphabetical order. The sign is the MD5 of their values,
            // concatenated without separators and followed by the key.
            string[] keys = { "app_id", "cgSn", "cgType", "orderSn", "service", "sucStatus", "varDate", "varDesc", "varName", "varStatus", "varStep" };
            Assert.Equal(Md5(string.Concat(keys.Select(k => q[k])) + "k3y"), q["sign"]);
            // Joining with | keeps the expected strings readable: app_id|cgSn|…|varStep.
            return string.Join("|", keys.Select(k => q[k]));
        }

        static CustomBPMHandler Handler(string type)
        {
            // Each call builds a new handler for report 300.
            return type == "CG" ? (CustomBPMHandler)new BudgetExpenseReportForCG(300) : new BudgetExpenseReportForCGNew(300);
        }

        [Theory]
        [InlineData("CG", "采购报销审批流程")]
        [InlineData("CGNew", "02.03.10 采购报销审批流程")]
        public void EachPostAndTheFinishArePushedSignedToThePurchasePlatform(string type, string process)
        {
            using (var db = new TestDatabase())
            using (var platform = new Listener())
            {
                Load(db, process, platform.Url + "cg/step");
                // The post at 3001 is pushed with sucStatus 0 and varStatus 0, and it freezes 300.
                Assert.Equal("", Handler(type).DoCustomBusiness("300", "3001", "post", "0", null, "0"));
                Assert.Equal("300/0", db.MarchFreezeAndReal());
                // Processing 3002 moves the 300 from ReportingFreeze to MoneyReal, so 300/0
                // becomes 0/300, and it is pushed with status 1.
                Assert.Equal("", Handler(type).DoCustomBusiness("300", "3002", "process", "1", null, "0"));
                Assert.Equal("0/300", db.MarchFreezeAndReal());
                // Both pushes are POSTs with an empty body and the fields in the query string,
                // with content type text/xml all the same.
                Assert.Equal(new[] { "POST /cg/step  text/xml", "POST /cg/step  text/xml" }, platform.Received.Select(r => r.Method + " " + r.Path + " " + r.Body + " " + r.ContentType));
                // The push for 3001 carries cgSn 880001 and orderSn 990002 from the report,
                // FinishAt as digits only, the comment 请审批, 张三 for zhang and the node 提交申请.
                Assert.Equal("1234|880001|1|990002|cg_order|0|20240305091011|请审批|张三|0|提交申请", Step(platform.Received[0].Query));
                Assert.Equal("1234|880001|1|990002|cg_order|1|20240306102030|同意 报销|李四|1|部门审批", Step(platform.Received[1].Query));
                var log = db.Rows("select Summary from System_OperationLog order by ID").Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToList();
                // There are four log rows; the last two hold the URL sent with its query and the
                // platform's answer, received.
                Assert.Equal(4, log.Count);
                Assert.StartsWith("步骤信息发送URL:" + platform.Url + "cg/step?app_id=1234&cgSn=880001", log[2]);
                Assert.Equal(process + "TaskID=300 步骤信息发送结果：received", log[3]);
            }
        }

        [Theory]
        [InlineData("CG", "采购报销审批流程")]
        [InlineData("CGNew", "02.03.10 采购报销审批流程")]
        public void RejectReleasesUnlessBackAtSubmitAndPushesStatus2(string type, string process)
        {
            using (var db = new TestDatabase())
            using (var platform = new Listener())
            {
                Load(db, process, platform.Url);
                // Approving 3001 freezes March 300, as the post does.
                Assert.Equal("", Handler(type).StepApproved(3001));
                // Step 3002 is marked rejected with a reason; the reject push sends sucStatus 2
                // with this comment.
                db.Sql("update BPMInstProcSteps set Memo = 'Rejected', SelAction = '驳回', Comments = '金额不对' where StepID = 3002");
                var handler = Handler(type);
                handler.StepID = 3002;
                // Rejecting at 部门审批 releases the freeze, giving 0/0.
                Assert.Equal("", handler.Reject(false));
                Assert.Equal("0/0", db.MarchFreezeAndReal());
                // A second reject, from 提交申请, moves no money but is still pushed with status 2,
                // this time for 张三.
                Step(db, 3003, "提交申请", "zhang", "Rejected", "驳回", "撤回", "2024-03-07 08:00:00");
                handler = Handler(type);
                handler.StepID = 3003;
                Assert.Equal("", handler.Reject(false));
                Assert.Equal("0/0", db.MarchFreezeAndReal());
                Assert.Equal(new[] { "1234|880001|1|990002|cg_order|2|20240306102030|金额不对|李四|0|部门审批", "1234|880001|1|990002|cg_order|2|20240307080000|撤回|张三|0|提交申请" },
                    platform.Received.Select(r => Step(r.Query)));
            }
        }

        [Theory]
        [InlineData("CG", "采购报销审批流程")]
        [InlineData("CGNew", "02.03.10 采购报销审批流程")]
        public void DeletingIsRefusedWhileTheDepartmentHasANextYearsReport(string type, string process)
        {
            using (var db = new TestDatabase())
            {
                Load(db, process, "http://127.0.0.1:9/");
                Assert.Equal("", Handler(type).StepApproved(3001));
                // Report 301 of the same department, dated in the next year, blocks deleting
                // report 300.
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(301, '" + process + @"', 'Running')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, DepartmentID, ReportDate, ReportData) values(301, 100, 'ObtelixOU://12-财务部', '2025-01-10', '')");
                // TaskDelete returns the refusal text instead of throwing, and the March freeze of
                // 300 stays.
                Assert.Equal("下年度费用报销审批流程已经存在，当前选择的流程不能被删除。", Handler(type).TaskDelete(false));
                Assert.Equal("300/0", db.MarchFreezeAndReal());
            }
        }

        [Fact]
        public void TheRestartCheckOfAReportWithoutDetailRowsPasses()
        {
            using (var db = new TestDatabase())
            {
                Load(db, "采购报销审批流程", "http://127.0.0.1:9/");
                // With no detail rows, the restart check has nothing to compare and passes.
                db.Sql("delete from Budget_ExpenseReportDetail");
                Assert.True(new BudgetExpenseReportForCG(300).BeforeJump(false, new[] { 3001 }, "部门审批"));
            }
        }

        [Fact]
        public void WhenNothingListensThePostAnswersTheErrorAndTheFlowGoesOn()
        {
            using (var db = new TestDatabase())
            {
                // This port was free a moment ago, so the pushes get a connection error instead of
                // an answer.
                string url = Listener.FreeUrl() + "cg/step";
                Load(db, "采购报销审批流程", url);
                // Calling DoHttpPost directly gives the error text the log is expected to hold.
                string error = DoPostHttp.DoHttpPost("", url);
                Assert.NotEqual("", error);
                // The failed push does not fail the post: it still returns empty and freezes 300.
                Assert.Equal("", new BudgetExpenseReportForCG(300).DoCustomBusiness("300", "3001", "post", "0", null, "0"));
                Assert.Equal("300/0", db.MarchFreezeAndReal());
                Assert.Equal("采购报销审批流程TaskID=300 步骤信息发送结果：" + error, db.Value("select Summary from System_OperationLog where ID = (select max(ID) from System_OperationLog)"));
            }
        }

        [Fact]
        public void TheTenderPushPostsTheSignedJsonOfTheFlowsSummary()
        {
            using (var db = new TestDatabase())
            using (var tender = new Listener())
            {
                // ParamValueID 9 holds the tender URL. The summary row supplies bizCode from
                // 自定义字段03_500 and flowType from TenderingType.
                db.Sql(@"insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30320001', '9', '" + tender.Url + @"tb/flow')
insert into BPM_2018_流程表单步骤汇总表(TaskID, 自定义字段03_500, TenderingType) values(500, 'ZB-2024-001', '公开招标')");
                // flowState comes from the entity, and flowInstance is task 500.
                Tb_SendBPMStepInfo.SendBPMStep(new Tb_BPMStepInfoEntity { flowState = "1" }, 500, "5001", 0);
                var r = tender.Received.Single();
                Assert.Equal("POST /tb/flow application/json", r.Method + " " + r.Path + " " + r.ContentType);
                // The sign is the MD5 of the fields as key=value pairs in key order, joined by &
                // and followed by & and a fixed suffix.
                string sign = Md5("bizCode=ZB-2024-001&flowInstance=500&flowState=1&flowType=公开招标&01234567890123456789012345678901");
                // The body is JSON of the same fields with sign last, sent as application/json.
                Assert.Equal("{\"bizCode\":\"ZB-2024-001\",\"flowInstance\":\"500\",\"flowState\":\"1\",\"flowType\":\"公开招标\",\"sign\":\"" + sign + "\"}", r.Body);
                // The push writes one log row holding the URL and the listener's answer.
                Assert.Equal(1, Convert.ToInt32(db.Value("select count(*) from System_OperationLog where Summary = '绿城招标接口:" + tender.Url + "tb/flow,received'")));
            }
        }

        [Fact]
        public void TheTenderReportHandlerAnswersNeutrallyAndMovesNothing()
        {
            using (var db = new TestDatabase())
            using (var platform = new Listener())
            {
                Load(db, "招标报销审批流程", platform.Url);
                var bid = new BudgetExpenseReportForBid(300) { StepID = 3001 };
                // Every call answers empty, so their concatenation is empty; no money moves and
                // nothing is pushed.
                Assert.Equal("", bid.DoCustomBusiness("300", "3001", "post", "0", null, "0") + bid.StepApproved(3001) + bid.Approved() + bid.Reject(false) + bid.TaskDelete(false));
                Assert.True(bid.BeforeJump(false, new[] { 3001 }, "部门审批"));
                Assert.Equal("0/0", db.MarchFreezeAndReal());
                Assert.Empty(platform.Received);
            }
        }

        /// <summary>A receiver on a free port of 127.0.0.1 that keeps each request and answers "received".</summary>
        sealed class Listener : IDisposable
        {
            /// <summary>
            /// Holds what the tests compare of each request.
            /// </summary>
            public class Request { public string Method, Path, ContentType, Body; public NameValueCollection Query; }

            readonly HttpListener listener = new HttpListener();
            readonly List<Request> received = new List<Request>();
            public readonly string Url;

            public Listener()
            {
                // HttpListener prefixes must end with /, which FreeUrl supplies.
                Url = FreeUrl();
                listener.Prefixes.Add(Url);
                listener.Start();
                // A background thread, so a GetContext call still blocked does not keep the test
                // process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            /// <summary>A URL on a free port of 127.0.0.1, where nothing listens yet.</summary>
            public static string FreeUrl()
            {
                // Port 0 lets the system pick a free port, and stopping at once leaves it free for
                // HttpListener or unused.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
                free.Stop();
                return url;
            }

            public List<Request> Received
            {
                // Returns a copy taken under the lock, so tests read a fixed list while Serve may
                // still be adding.
                get { lock (received) return received.ToList(); }
            }

            void Serve()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Splits at the first ? only, so the query part may itself contain ?.
                        string[] raw = context.Request.RawUrl.Split(new[] { '?' }, 2);
                        var request = new Request { Method = context.Request.HttpMethod, Path = raw[0], ContentType = context.Request.ContentType,
                            Query = HttpUtility.ParseQueryString(raw.Length > 1 ? raw[1] : "", Encoding.UTF8) };
                        // The body is read completely before the answer is written.
                        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request.Body = reader.ReadToEnd();
                        lock (received) received.Add(request);
                        byte[] answer = Encoding.UTF8.GetBytes("received");
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        // Closing sends the answer, so the push sees received.
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }

            public void Dispose()
            {
                // Closing makes GetContext throw, which ends Serve through its empty catch.
                listener.Close();
            }
        }
    }
}
