/*
 * Drives BudgetExpenseReport the way the workflow engine and the pages do. Each test opens a fresh
 * TestDatabase and seeds it through Load, then calls the step hooks (post, approve, reject,
 * restart, delete, cancel) or the query and picker methods, and reads the tables back. Money is
 * checked through MarchFreezeAndReal; going by the seeded amounts, its string gives freeze/real
 * for plan 100 and then for plan 101. The theories run once for each value of parameter 30321505,
 * which Load writes, to show which steps behave the same under both settings.
 */
using System;
using System.Data;
using System.Linq;
using COSystemLib.BPMWorkFlow;
using Xunit;

namespace BudgetManageLib.Tests
{
    /// <summary>Expense reimbursement (BudgetExpenseReport) as the BPM engine and the pages call it, user 1 (admin) signed in.</summary>
    public class BudgetExpenseReportTests
    {
        /// <summary>Department 12's approved 2024 plan 100 and the group plan 101 with subject 660101 (March budget 1000), and the
        /// running report 200 of zhang (March: 300 on plan 100, 50 on plan 101) with its steps 提交申请 2001 and 部门审批 2002.</summary>
        static void Load(TestDatabase db, string viaPlan)
        {
            // ReportData packs two items split by ※: 300 in March on the report's own plan 100,
            // and 50 on plan 101, which the second item names itself. The detail row starts with
            // BudgetPlanID 0, so a later read of 100 shows that posting rewrote it.
            db.Sql(@"insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30321505', '1', '" + viaPlan + @"')
insert into System_UserDepartmentRight(UserID, DepartmentID) values(1, 12)
insert into System_Department(ID, DepartmentID, KindID, TypeID) values(1, 12, 3, 0)
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, IsLeaf, OnYear) values('660101', '办公费', 1, '2024')
insert into BPMInstTasks(TaskID, ProcessName, State) values(100, '预算编制审批流程', 'Approved')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle) values(100, 2024, 'ObtelixOU://12-财务部', '财务部', '财务部预算')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle) values(101, 2024, 'ObtelixOU://1-集团', '集团', '集团预算')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyPre) values(100, '660101', '办公费', 1000)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyPre) values(101, '660101', '办公费', 1000)
insert into BPMInstTasks(TaskID, ProcessName, State, OwnerAccount, Description) values(200, '费用报销审批流程', 'Running', 'zhang', '三月办公费')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, DepartmentID, NSDepartmentID, DepartmentName, ExpenseReportNum, HandleAccount, ReportAccount, ReportDate, ReportType, ReportData, TotalMoney, Payee, BankAccount, BankName, LastCommitDateTime)
 values(200, 100, 'ObtelixOU://12-财务部', 12, '财务部', 'BX001', 'zhang', 'zhang', '2024-03-05', 1, '{SubjectCode:''660101'',M3ReportMoney:300}※{SubjectCode:''660101'',BudgetPlanID:101,M3ReportMoney:50}', 350, '王五', '6222001', '工商银行', '2024-03-05')
insert into Budget_ExpenseReportDetail(TaskID, BudgetPlanID, SubjectCode, SubjectName, ReportMoney, ExpenseDetail) values(200, 0, '660101', '办公费', 350, '纸张')");
            // Step 2001 is the approved submit step and 2002 the running department step; the
            // step-based calls and step-state checks below work on these two rows.
            db.Step(200, 2001, "提交申请", "zhang", "Approved");
            db.Step(200, 2002, "部门审批", "li", "Running");
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void TheFlowFreezesPostsAndReleasesTheReportedMoney(string viaPlan)
        {
            using (var db = new TestDatabase())
            {
                Load(db, viaPlan);
                // Posting at the submit step freezes each item on its own plan: 300 on plan 100
                // and 50 on plan 101, with nothing real yet.
                Assert.Equal("", new BudgetExpenseReport(200).DoCustomBusiness("200", "2001", "post", "0", null, "0"));
                Assert.Equal("300/0 50/0", db.MarchFreezeAndReal());
                Assert.Equal(100, Convert.ToInt32(db.Value("select BudgetPlanID from Budget_ExpenseReportDetail")));
                db.Sql("update Budget_ExpenseReport set ReportData = '{SubjectCode:''660101'',M3ReportMoney:250}' where TaskID = 200");
                // With ReportData cut to 250 on plan 100, a post at the department step re-freezes
                // only when the parameter is 1. That gives 250 and releases plan 101's 50; with 0,
                // the earlier 300 and 50 stay frozen.
                new BudgetExpenseReport(200).DoCustomBusiness("200", "2002", "post", "0", null, "0");
                Assert.Equal(viaPlan == "1" ? "250/0 0/0" : "300/0 50/0", db.MarchFreezeAndReal());
                db.Sql("update Budget_ExpenseReport set ReportData = '{SubjectCode:''660101'',M3ReportMoney:300}※{SubjectCode:''660101'',BudgetPlanID:101,M3ReportMoney:50}' where TaskID = 200");
                // Restoring the original data and posting again brings both settings back to 300
                // and 50.
                new BudgetExpenseReport(200).DoCustomBusiness("200", "2002", "post", "0", null, "0");
                Assert.Equal("300/0 50/0", db.MarchFreezeAndReal());
                // Final approval moves each frozen amount into real money.
                Assert.Equal("", new BudgetExpenseReport(200).Approved());
                Assert.Equal("0/300 0/50", db.MarchFreezeAndReal());
                // With step 2002 marked approved, restarting the flow clears both the real and the
                // frozen money.
                db.Sql("update BPMInstProcSteps set Memo = 'Approved' where StepID = 2002");
                Assert.Equal("", new BudgetExpenseReport(200).RecedeRestart(false));
                Assert.Equal("0/0 0/0", db.MarchFreezeAndReal());

                db.Sql("update BPMInstProcSteps set Memo = 'Running' where StepID = 2002");
                Assert.Equal("", new BudgetExpenseReport(200).StepApproved(2001));
                Assert.Equal("300/0 50/0", db.MarchFreezeAndReal());
                // Reject releases the freeze. The second Reject, after a rejected submit step is
                // added, still leaves every figure at zero.
                Assert.Equal("", new BudgetExpenseReport(200).Reject(false));
                Assert.Equal("0/0 0/0", db.MarchFreezeAndReal());
                db.Step(200, 2003, "提交申请", "zhang", "Rejected");
                Assert.Equal("", new BudgetExpenseReport(200).Reject(false));
                Assert.Equal("0/0 0/0", db.MarchFreezeAndReal());
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void APurchaseReportMovesThePurchasePlansReportedMoney(string viaPlan)
        {
            using (var db = new TestDatabase())
            {
                Load(db, viaPlan);
                // Report type 6 ties the report to purchase plan 400. In DetailData the eleventh
                // and twelfth ∝ fields, 2 and 200, are the count and money taken from the plan
                // line, and the last field, A4, becomes the detail note.
                db.Sql(@"update Budget_ExpenseReport set ReportType = 6, PurchasePlanID = 400, ReportData = '{SubjectCode:''660101'',M3ReportMoney:200}',
 DetailData = '100∝财务部预算∝660101∝办公费∝打印纸∝箱∝100∝5∝500∝100∝2∝200∝A4' where TaskID = 200
insert into Budget_PurchasePlanDetail(TaskID, SubjectCode, Name, CountNum, ApplyMoney) values(400, '660101', '打印纸', 5, 500)");
                // Reads the purchase plan line as
                // ReportFreezeMoney/ReportFreezeCountNum/ReportMoney/ReportCountNum.
                Func<string> plan = () => string.Join("/", db.Rows("select ReportFreezeMoney, ReportFreezeCountNum, ReportMoney, ReportCountNum from Budget_PurchasePlanDetail")
                    .Rows[0].ItemArray.Select(v => Convert.ToDecimal(v).ToString("0")));
                // Approving the submit step freezes 200 and 2 on the plan line, and the report's
                // single detail row is rebuilt from DetailData in place of the seeded one.
                Assert.Equal("", new BudgetExpenseReport(200).StepApproved(2001));
                Assert.Equal("200/2/0/0", plan());
                Assert.Equal("打印纸|2|A4", db.Rows("select Name, ReportCountNum, ExpenseDetail from Budget_ExpenseReportDetail").Rows.Cast<DataRow>()
                    .Select(r => r[0] + "|" + Convert.ToDecimal(r[1]).ToString("0") + "|" + r[2]).Single());
                // The process action at the department step turns the plan line's freeze into
                // reported 200 and 2 and books 200 as real money on plan 100. Plan 101 stays empty
                // because ReportData no longer names it.
                Assert.Equal("", new BudgetExpenseReport(200).DoCustomBusiness("200", "2002", "process", "1", null, "0"));
                Assert.Equal("0/0/200/2", plan());
                Assert.Equal("0/200 0/0", db.MarchFreezeAndReal());
                db.Sql("update BPMInstProcSteps set Memo = 'Approved' where StepID = 2002");
                // Deleting the task afterwards returns both the plan line and the budget to zero.
                Assert.Equal("", new BudgetExpenseReport(200).TaskDelete(false));
                Assert.Equal("0/0/0/0", plan());
                Assert.Equal("0/0 0/0", db.MarchFreezeAndReal());
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void APurchaseReportWhoseItemCannotBeSavedIsRefusedAndFreezesNothing(string viaPlan)
        {
            using (var db = new TestDatabase())
            {
                Load(db, viaPlan);
                // The item name is 201 characters long; approval must fail and leave the budget
                // and the seeded detail row as they were.
                db.Sql(@"update Budget_ExpenseReport set ReportType = 6, PurchasePlanID = 400, ReportData = '{SubjectCode:''660101'',M3ReportMoney:200}',
 DetailData = '100∝财务部预算∝660101∝办公费∝" + new string('纸', 201) + "∝箱∝100∝5∝500∝100∝2∝200∝A4' where TaskID = 200");
                Assert.NotEqual("", new BudgetExpenseReport(200).StepApproved(2001));
                Assert.Equal("0/0 0/0", db.MarchFreezeAndReal());
                Assert.Equal("纸张", db.Value("select ExpenseDetail from Budget_ExpenseReportDetail"));
            }
        }

        [Fact]
        public void DeletingIsRefusedWhileTheDepartmentHasANextYearsReport()
        {
            using (var db = new TestDatabase())
            {
                Load(db, "0");
                new BudgetExpenseReport(200).StepApproved(2001);
                // Report 201 has the same department and plan, is dated in the next year and is
                // still running; this is what blocks deleting report 200.
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(201, '费用报销审批流程', 'Running')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, DepartmentID, ReportDate, ReportData) values(201, 100, 'ObtelixOU://12-财务部', '2025-01-10', '')");
                Assert.Equal("下年度费用报销审批流程已经存在，当前选择的流程不能被删除。", new BudgetExpenseReport(200).TaskDelete(false));
                Assert.Equal("300/0 50/0", db.MarchFreezeAndReal());
                // Once report 201 is marked deleted it no longer blocks, so deletion goes through
                // and releases the freeze.
                db.Sql("update BPMInstTasks set State = 'Deleted' where TaskID = 201");
                Assert.Equal("", new BudgetExpenseReport(200).TaskDelete(false));
                Assert.Equal("0/0 0/0", db.MarchFreezeAndReal());
            }
        }

        [Fact]
        public void AnAmountOverWhatMayBeReportedIsRefusedNamingTheLaterFlows()
        {
            using (var db = new TestDatabase())
            {
                Load(db, "0");
                Assert.True(new BudgetExpenseReport(200).BeforeJump(false, new[] { 2001 }, "部门审批"));
                // 1200 exceeds the March budget of 1000, so the recede check throws and names the
                // subject.
                db.Sql("update Budget_ExpenseReport set ReportData = '{SubjectCode:''660101'',M3ReportMoney:1200}' where TaskID = 200");
                var error = Assert.Throws<NSBPMException>(() => new BudgetExpenseReport(200).BeforeRecedeBack(2001, new[] { 2002 }));
                Assert.Equal("该流程的科目:[660101]办公费,报销金额超出可报销金额。", error.Message);
                // Report 202 on the same plan is dated after report 200, so the refusal lists it
                // by its number.
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(202, '费用报销审批流程', 'Running')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, ExpenseReportNum, ReportDate, LastCommitDateTime) values(202, 100, 'BX002', '2024-03-20', '2024-03-20')
insert into Budget_ExpenseReportDetail(TaskID, BudgetPlanID, SubjectCode, ReportMoney) values(202, 100, '660101', 50)");
                // BeforeStepApproved reads the current step from StepID, which is set here through
                // the initializer.
                error = Assert.Throws<NSBPMException>(() => new BudgetExpenseReport(200) { StepID = 2001 }.BeforeStepApproved(true, "post", null));
                Assert.Contains("流水号为BX002的费用报销审批流程", error.Message);
                // With report 200's own detail rows gone, the check passes again, although
                // ReportData still asks for 1200.
                db.Sql("delete from Budget_ExpenseReportDetail where TaskID = 200");
                Assert.True(new BudgetExpenseReport(200).BeforeJump(false, new[] { 2001 }, "部门审批"));
            }
        }

        [Fact]
        public void ListsFindTheReportsTheUserMaySee()
        {
            using (var db = new TestDatabase())
            {
                Load(db, "0");
                // Report 221 is approved, in department 13 and dated April. User 2 gets view right
                // 2 on function 303215 and a right on department 13.
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(221, '费用报销审批流程', 'Approved')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, DepartmentID, NSDepartmentID, ExpenseReportNum, ReportAccount, ReportDate) values(221, 100, 'ObtelixOU://13-人事部', 13, 'BX003', 'li', '2024-04-01')
insert into System_Users(UserID, Account, UserName) values(2, 'zhang', '张三')
insert into System_UserViewRight(UserID, FunctionCode, ViewRight) values(2, '303215', 2)
insert into System_UserDepartmentRight(UserID, DepartmentID) values(2, 13)");
                var er = new BudgetExpenseReport(200);
                Assert.Equal(new[] { "BX003" }, er.Query(" and a.ReportAccount = 'li'").Select(r => r.ExpenseReportNum));
                Assert.Equal(new[] { "BX003", "BX001" }, er.QueryWithPermission("", 3, "li").Select(r => r.ExpenseReportNum));
                int total;
                // With one row per page, only one report comes back while total still counts both
                // matches.
                Assert.Equal(new[] { "BX001" }, er.QueryWithPermission(1, 1, "", "", 1, "admin", out total).Select(r => r.ExpenseReportNum));
                Assert.Equal(2, total);
                // User 2 sees both reports through the department 13 right. The subject filter
                // keeps only the report with a 660101 detail row, since report 221 has none.
                Assert.Equal(new[] { "BX003", "BX001" }, er.QueryWithPermission(10, 0, "", "", 2, "zhang", out total).Select(r => r.ExpenseReportNum));
                Assert.Equal(new[] { "BX001" }, er.QueryWithPermission(10, 0, "", "'660101'", 2, "zhang", out total).Select(r => r.ExpenseReportNum));
                Assert.Equal("BX001|处理中", er.FindByTaskID().ExpenseReportNum + "|" + er.FindByTaskID().ProcessStateName);
                // The stored detail row has BudgetPlanID 0, yet the list shows 100 and the
                // department name, the values held on the report itself.
                Assert.Equal("660101|100|财务部|350", er.GetExpenseReportDetailList().Select(d => d.SubjectCode + "|" + d.BudgetPlanID + "|" + d.DepartmentName + "|" + d.ReportMoney.ToString("0")).Single());
                Assert.Equal("660101|办公费", er.GetSubjectList(200).Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]).Single());
            }
        }

        [Fact]
        public void SummariesListTheApprovedOrChosenReportsLines()
        {
            using (var db = new TestDatabase())
            {
                Load(db, "0");
                db.Sql("update BPMInstTasks set State = 'Approved', FinishAt = '2024-03-10' where TaskID = 200 update Budget_ExpenseReport set PayType = '1', PayDate = '2024-03-12' where TaskID = 200");
                var er = new BudgetExpenseReport(200);
                // The department filter is the bare ID 12 and the subject list is quoted SQL
                // literals. The line carries the detail amount 350, the report number and the task
                // description.
                Assert.Equal("660101|350|BX001|三月办公费", er.Summary("2024-01-01", "2024-12-31", "12", "'660101'", 1).Rows.Cast<DataRow>()
                    .Select(r => r["SubjectCode"] + "|" + Convert.ToDecimal(r["ReportMoney"]).ToString("0") + "|" + r["ExpenseReportNum"] + "|" + r["Description"]).Single());
                // This overload also filters on state and on finish and pay date ranges; pay type
                // 1 comes back as its display label.
                Assert.Equal("转账|王五", er.Summary("2024-01-01", "", "", "", 1, "Approved", "2024-03-01", "2024-03-10", "2024-03-01", "2024-03-12").Rows.Cast<DataRow>()
                    .Select(r => r["PayType"] + "|" + r["Payee"]).Single());
            }
        }

        [Fact]
        public void AnApprovedReportIsReopenedAtItsLastStep()
        {
            using (var db = new TestDatabase())
            {
                Load(db, "0");
                // An end step, plus approved step 2002 and an approved task with 300 already real
                // on plan 100, make up a finished report.
                db.Step(200, 2003, "结束", null, "Approved");
                db.Sql(@"update BPMInstProcSteps set Memo = 'Approved', FinishAt = '2024-03-10', Comments = '同意' where StepID = 2002 update BPMInstTasks set State = 'Approved', FinishAt = '2024-03-10' where TaskID = 200
update Budget_BudgetDetail set M3MoneyReal = 300 where BudgetPlanID = 100 update Budget_ExpenseReport set ReportData = '{SubjectCode:''660101'',M3ReportMoney:300}'");
                var er = new BudgetExpenseReport(200);
                // The report's owner and the handler of the last approval step may cancel; an
                // unrelated account may not.
                Assert.Equal("True True False", string.Join(" ", new[] { "zhang", "li", "wang" }.Select(a => er.CanCancel(a))));
                Assert.Equal("撤销失败:条件不满足,不能撤销!", er.CancelProcessToLastStep("wang"));
                // Cancelling moves the 300 back from real to frozen, reopens the task, drops the
                // end step and leaves step 2002 without a handler.
                Assert.Equal("", er.CancelProcessToLastStep("li"));
                Assert.Equal("300/0 0/0", db.MarchFreezeAndReal());
                Assert.Equal("Running", db.Value("select State from BPMInstTasks where TaskID = 200").ToString().Trim());
                Assert.Equal("2001 提交申请 zhang|2002 部门审批 ", string.Join("|", db.Rows("select StepID, NodeName, HandlerAccount from BPMInstProcSteps order by StepID").Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1] + " " + r[2])));
            }
        }

        [Fact]
        public void PickersAndTheGroupFreeze()
        {
            using (var db = new TestDatabase())
            {
                Load(db, "0");
                var er = new BudgetExpenseReport(200);
                Assert.Equal("6222001|工商银行|王五", er.QueryPayeeInfo("zhang", "王", "Payee").Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1] + "|" + r[2]).Single());
                // Search terms are §-separated key=value pairs and the title arrives
                // percent-encoded; only plan 100 matches.
                Assert.Equal("100|1", er.BudgetPlanSearch("BudgetYear=2024§BudgetTitle=%E8%B4%A2%E5%8A%A1§ReportType=1§NSDepartmentID=12").Rows.Cast<DataRow>()
                    .Select(r => r["TaskID"] + "|" + r["DepartmentKind"]).Single());
                // The group freeze is set to the amount given, not added to it: 120 and then 100
                // leave 100 frozen on plan 101.
                Assert.Equal("", er.UpdateJtReportingFreeze(200, "{SubjectCode:'660101',BudgetPlanID:101,M3ReportMoney:120}"));
                Assert.Equal("0/0 120/0", db.MarchFreezeAndReal());
                Assert.Equal("", er.UpdateJtReportingFreeze(200, "{SubjectCode:'660101',BudgetPlanID:101,M3ReportMoney:100}"));
                Assert.Equal("0/0 100/0", db.MarchFreezeAndReal());
                // An unknown task ID comes back as an error string that carries the ID.
                Assert.Equal("费用报销单不存在,taskid=999", er.UpdateJtReportingFreeze(999, ""));
            }
        }
    }
}
