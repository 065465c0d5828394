/*
 * Tests the loan flow from submission to deletion or reopening. Each test runs the flow's events
 * against one seeded loan: the freeze on submit, release on reject, the move to real money on
 * approval, refusal when over budget, listing and permission queries, and cancelling an approved
 * loan. Loan seeds the plan, the subject, the user and the loan at its first step. Approve closes
 * the flow and must run after the steps it updates exist. db.MarchFreezeAndReal reports two March
 * figures as "a/b". In these tests, post puts the loan in the first figure and Approved moves it
 * to the second.
 */
using System;
using System.Linq;
using COSystemLib.BPMWorkFlow;
using Xunit;

namespace BudgetManageLib.Tests
{
    /// <summary>The expense loan flow 费用借款审批流程 (BudgetLoan, BudgetLoanDao) on a fresh database.</summary>
    public class BudgetLoanTests
    {
        /// <summary>Plan 500 of department 101 with 1000 budgeted for 660101 in March; loan 900 of the money by zhang, at 提交申请.</summary>
        static void Loan(TestDatabase db, decimal money)
        {
            // The subject is inserted twice, once with an empty OnYear and once with the plan
            // year. The detail row starts with BudgetPlanID 0, which post fills in. March holds
            // 1000 both budgeted and retained, and that 1000 is the limit for the loan.
            db.Sql(@"insert into System_Users(UserID, Account, UserName) values(2, 'zhang', '张三')
insert into System_UserDepartmentRight(UserID, DepartmentID) values(2, 101)
insert into System_Department(ID, DepartmentID, KindID, TypeID) values(1, 101, 3, 0)
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, OnYear, Layer, IsLeaf) values('660101', '办公费', '', 3, 1)
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, OnYear, Layer, IsLeaf) values('660101', '办公费', '2026', 3, 1)
insert into BPMInstTasks(TaskID, ProcessName, State) values(500, '预算编制流程', 'Approved')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle) values(500, 2026, 'ObtelixOU://101-财务部', '财务部', '2026年预算')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyPre, M3RetainedMoney, MonthAllPre) values(500, '660101', '办公费', 1000, 1000, 1000)
insert into BPMInstTasks(TaskID, ProcessName, State, OwnerAccount) values(900, '费用借款审批流程', 'Running', 'zhang')
insert into Budget_Loan(TaskID, BudgetPlanID, DepartmentID, NSDepartmentID, DepartmentName, ExpenseReportNum, ReportAccount, HandleAccount, ReportDate, ReportData, TotalMoney, Payee, BankAccount, BankName, LastCommitDateTime)
 values(900, 500, 'ObtelixOU://101-财务部', 101, '财务部', 'JK001', 'zhang', 'zhang', '2026-03-15', 'SubjectCode=660101,M3ReportMoney=" + money + @"', " + money + @", '张三', '6222001', '工商银行', '2026-03-15')
insert into Budget_LoanDetail(TaskID, TermID, BudgetPlanID, SubjectCode, SubjectName, ReportMoney, ExpenseDetail) values(900, 1, 0, '660101', '办公费', " + money + @", '差旅')");
            // Only this first step exists. Tests add step 9002 when they need the flow past it.
            db.Step(900, 9001, "提交申请", "zhang", "Approved");
        }

        static void Approve(TestDatabase db)
        {
            // The Memo update matches only when a test has already added step 9002.
            db.Sql(@"update BPMInstTasks set State='Approved' where TaskID=900
update BPMInstProcSteps set Memo='Approved' where StepID=9002");
            db.Step(900, 9003, "结束", null, "Approved");
        }

        [Fact]
        public void LoanFlowFreezesTakesAndReleasesItsAmounts()
        {
            using (var db = new TestDatabase())
            {
                Loan(db, 300);
                var loan = new BudgetLoan(900);
                // Post freezes the 300, sets the detail's plan ID to 500 and writes a month row
                // naming M3ReportMoney, taken from ReportData.
                Assert.Equal("", loan.DoCustomBusiness("900", "", "post", "0", null, "0"));
                Assert.Equal("300/0", db.MarchFreezeAndReal());
                Assert.Equal(500, Convert.ToInt32(db.Value("select BudgetPlanID from Budget_LoanDetail where TaskID=900")));
                Assert.Equal("M3ReportMoney", db.Value("select ReportMonth from Budget_LoanMonthDetail where TaskID=900"));

                Assert.Equal("", loan.Reject(false)); // back at 提交申请: the freeze stays
                Assert.Equal("300/0", db.MarchFreezeAndReal());
                // Once a second step exists, Reject releases the freeze to 0/0, and StepApproved
                // of the first step freezes it again.
                db.Step(900, 9002, "部门审批", "admin", "Running");
                Assert.Equal("", loan.Reject(false));
                Assert.Equal("0/0", db.MarchFreezeAndReal());
                Assert.Equal("", loan.StepApproved(9001));
                Assert.Equal("300/0", db.MarchFreezeAndReal());

                Approve(db);
                // Approved moves the 300 from the first figure to the second.
                Assert.Equal("", new BudgetLoan(900).Approved());
                Assert.Equal("0/300", db.MarchFreezeAndReal());
                // QueryLoanMoney returns text with two decimals. Month 3 and month 0 both give
                // 300.00 here.
                Assert.Equal("300.00", new BudgetLoanDao().QueryLoanMoney("660101", 900, 3));
                Assert.Equal("300.00", new BudgetLoanDao().QueryLoanMoney("660101", 900, 0));

                // a loan of the department in the next year keeps this one from being deleted
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(901, '费用借款审批流程', 'Running')
insert into Budget_Loan(TaskID, BudgetPlanID, DepartmentID, ReportDate) values(901, 500, 'ObtelixOU://101-财务部', '2027-01-10')");
                // The refusal is returned as a string, and the figures stay unchanged.
                Assert.Equal("下年度费用借款审批流程已经存在，当前选择的流程不能被删除。", loan.TaskDelete(false));
                Assert.Equal("0/300", db.MarchFreezeAndReal());
                db.Sql("delete from Budget_Loan where TaskID=901");
                // With the next-year loan gone, TaskDelete releases the booked 300 and removes the
                // month rows.
                Assert.Equal("", loan.TaskDelete(false));
                Assert.Equal("0/0", db.MarchFreezeAndReal());
                Assert.Equal(0, Convert.ToInt32(db.Value("select count(*) from Budget_LoanMonthDetail")));
            }
        }

        [Fact]
        public void LoanOverWhatMayBeBorrowedIsRefused()
        {
            using (var db = new TestDatabase())
            {
                // 1200 is more than the 1000 in March.
                Loan(db, 1200);
                var loan = new BudgetLoan(900);
                // BeforeJump throws an NSBPMException that names the subject. Once step 9002
                // exists, BeforeContinue throws as well.
                var ex = Assert.Throws<NSBPMException>(() => loan.BeforeJump(false, new[] { 9001 }, "部门审批"));
                Assert.Equal("该流程的科目:[660101]办公费,借款金额超出可借款金额。", ex.Message);
                db.Step(900, 9002, "部门审批", "admin", "Running");
                Assert.Throws<NSBPMException>(() => loan.BeforeContinue(false));
                // 1000 equals the budget and passes, so the limit includes the budget itself.
                db.Sql("update Budget_LoanDetail set ReportMoney=1000 update Budget_Loan set ReportData='SubjectCode=660101,M3ReportMoney=1000'");
                Assert.True(loan.BeforeJump(false, new[] { 9001 }, "部门审批"));
                // With no detail rows there is nothing to check, and the jump passes.
                db.Sql("delete from Budget_LoanDetail");
                Assert.True(loan.BeforeJump(false, new[] { 9001 }, "部门审批"));
            }
        }

        [Fact]
        public void ListsReportsAndPickersFindTheLoan()
        {
            using (var db = new TestDatabase())
            {
                Loan(db, 300);
                // The second loan, 901, belongs to department 102 with subject 660102. User 2 gets
                // a view right of 2, and user 1 gets a department right on 101.
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(901, '费用借款审批流程', 'Running')
insert into Budget_Loan(TaskID, BudgetPlanID, DepartmentID, NSDepartmentID, ReportDate, ReportAccount) values(901, 500, 'ObtelixOU://102-人事部', 102, '2026-04-10', 'wang')
insert into Budget_LoanDetail(TaskID, SubjectCode, ReportMoney) values(901, '660102', 20)
insert into System_UserViewRight(UserID, FunctionCode, ViewRight) values(2, '303215', 2)
insert into System_UserDepartmentRight(UserID, DepartmentID) values(1, 101)");
                var loan = new BudgetLoan(900);
                // Query("") returns both loans, 901 first.
                Assert.Equal(new[] { 901, 900 }, loan.Query("").Select(l => l.TaskID));
                // User 2, with view level 2, sees only the loan of their own department.
                Assert.Equal(new[] { 900 }, loan.QueryWithPermission("", 2, "zhang").Select(l => l.TaskID));
                int total;
                // Page index 1 of size 1 is the second row, 900, and total still counts both
                // loans. The quoted subject list then narrows the result to 901.
                Assert.Equal(new[] { 900 }, loan.QueryWithPermission(1, 1, "", "", 1, "admin", out total).Select(l => l.TaskID));
                Assert.Equal(2, total);
                Assert.Equal(new[] { 901 }, loan.QueryWithPermission(10, 0, "", "'660102'", 1, "admin", out total).Select(l => l.TaskID));
                Assert.Equal(new[] { 900 }, loan.QueryWithPermission(10, 0, "", "", 2, "zhang", out total).Select(l => l.TaskID));
                Assert.Equal("JK001", loan.FindByTaskID().ExpenseReportNum);
                Assert.Equal(300M, loan.GetLoanDetailList().Single().ReportMoney);

                // Summary returns nothing while the task is Running and 300 once it is Approved.
                // Department, subject and state can narrow it further.
                Assert.Empty(loan.Summary("2026-01-01", "2026-12-31", "", "", 2).Rows);
                db.Sql("update BPMInstTasks set State='Approved' where TaskID=900");
                Assert.Equal(300M, Convert.ToDecimal(loan.Summary("2026-01-01", "2026-12-31", "", "", 2).Rows[0]["ReportMoney"]));
                Assert.Equal("JK001", loan.Summary("2026-01-01", "2026-12-31", "101", "'660101'", 2, "Approved").Rows[0]["ExpenseReportNum"]);

                // Looks up the payee by account and bank-account prefix. BudgetPlanSearch takes
                // its conditions separated by §.
                Assert.Equal("6222001", loan.QueryPayeeInfo("zhang", "622", "BankAccount").Rows[0]["BankAccount"]);
                Assert.Equal(500, Convert.ToInt32(loan.BudgetPlanSearch("BudgetYear=2026§NSDepartmentID=101").Rows[0]["TaskID"]));
            }
        }

        [Fact]
        public void ApprovedLoanIsReopened()
        {
            using (var db = new TestDatabase())
            {
                Loan(db, 300);
                // Step 9002 is added before post, so Approve's Memo update finds it.
                db.Step(900, 9002, "部门审批", "admin", "Running");
                var loan = new BudgetLoan(900);
                loan.DoCustomBusiness("900", "", "post", "0", null, "0");
                Approve(db);
                loan.Approved();
                // An account other than the loan's owner cannot cancel, and it gets the failure
                // message.
                Assert.False(loan.CanCancel("wang"));
                Assert.Equal("撤销失败:条件不满足,不能撤销!", loan.CancelProcessToLastStep("wang"));
                Assert.True(loan.CanCancel("zhang"));
                // The owner's cancel freezes 300 again, sets the task back to Running, deletes the
                // 结束 step and clears HandlerAccount on step 9002.
                Assert.Equal("", loan.CancelProcessToLastStep("zhang"));
                Assert.Equal("300/0", db.MarchFreezeAndReal());
                Assert.Equal("Running", db.Value("select State from BPMInstTasks where TaskID=900").ToString().Trim());
                Assert.Equal(0, Convert.ToInt32(db.Value("select count(*) from BPMInstProcSteps where NodeName='结束'")));
                Assert.Equal(DBNull.Value, db.Value("select HandlerAccount from BPMInstProcSteps where StepID=9002"));
            }
        }
    }
}
