/*
 * Drives the monthly fund application and purchase plan handlers against a fresh TestDatabase per
 * test, then checks the money columns of plan 100's Budget_BudgetDetail rows. Plan seeds the
 * budget plan and its subjects. Task adds a running BPM task with a finished 提交申请 step and an open
 * later step. Apply and Purchase add the form row on top and return a handler for that task. Each
 * test calls the handler in workflow order (post, step approval, approval, reject, delete checks)
 * and reads the month's freeze and applied columns after each call.
 */
using System.Xml;
using COSystemLib.BPMWorkFlow;
using Xunit;

namespace BudgetManageLib.Tests
{
    /// <summary>The monthly fund application (BudgetExpenseApply) and the monthly purchase plan (BudgetPurchasePlan).</summary>
    public class MonthlyApplyTests
    {
        /// <summary>
        /// Process names written into BPMInstTasks.ProcessName; the second purchase plan inserted
        /// in a later test uses the same text as PlanProcess.
        /// </summary>
        const string ApplyProcess = "月度资金计划审批流程", PlanProcess = "月度采购计划审批流程";

        /// <summary>Plan 100 of 2024: 660101 with 1000 in March and 500 in April, 660102 with 400 in March.</summary>
        static TestDatabase Plan()
        {
            // Each call copies the template into a new file, so rows added by one test never reach
            // another.
            TestDatabase db = new TestDatabase();
            // Only planned amounts are set: March 1000 and April 500 for 660101, March 400 for
            // 660102. The freeze and applied columns the tests read are measured against these.
            db.Sql(@"insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID) values(100, 2024, 'ObtelixOU://5')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, Layer, ParentCode, IsLeaf, OnYear) values('660101', '办公费', 2, '6601', 1, '2024')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, Layer, ParentCode, IsLeaf, OnYear) values('660102', '差旅费', 2, '6601', 1, '2024')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyPre, M4MoneyPre) values(100, '660101', 1000, 500)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyPre) values(100, '660102', 400)");
            return db;
        }

        /// <summary>A running task whose first step 提交申请 is done and whose last human step is lastNode.</summary>
        static void Task(TestDatabase db, int taskID, string process, string lastNode)
        {
            // The step IDs follow taskID*10+1 and +2, so task 200 gets 2001 and 2002 and task 300
            // gets 3001 and 3002. These are the IDs the tests pass to the handlers.
            db.Sql("insert into BPMInstTasks(TaskID, ProcessName, State) values(" + taskID + ", '" + process + "', 'Running')");
            db.Step(taskID, taskID * 10 + 1, "提交申请", "zhang", "Approved");
            // Renaming this open step to 提交申请, as the reject test does, makes the flow count as
            // still being at its first step.
            db.Step(taskID, taskID * 10 + 2, lastNode, "li", "Running");
        }

        /// <summary>Fund application 200 for March: 300 on 660101, 100 on 660102.</summary>
        static BudgetExpenseApply Apply(TestDatabase db, string lastNode = "部门审批")
        {
            Task(db, 200, ApplyProcess, lastNode);
            // ApplyData holds one object per subject, joined by ※, with the month key M3.
            // DetailData holds ∝-separated fields per subject, joined by §. The 300 and 100 agree
            // in both, and the freeze tests expect 300 on 660101 from them.
            db.Sql(@"insert into Budget_ExpenseApply(TaskID, BudgetPlanID, DepartmentID, ApplyAccount, ApplyMonth, ApplyData, DetailData, UpdateFlag, LastCommitDateTime)
 values(200, 100, '5', 'zhang', '2024-03-01', '{SubjectCode:''660101'',M3:300}※{SubjectCode:''660102'',M3:100}', '660101∝办公费∝1000∝1000∝300∝0∝笔§660102∝差旅费∝400∝400∝100∝0∝§', 1, '2024-03-02')");
            return new BudgetExpenseApply(200);
        }

        /// <summary>Purchase plan 300 for April: two items on 660101 (250 + 200).</summary>
        static BudgetPurchasePlan Purchase(TestDatabase db)
        {
            Task(db, 300, PlanProcess, "部门审批");
            db.Sql(@"insert into Budget_PurchasePlan(TaskID, BudgetPlanID, ApplyAccount, ApplyMonth, ApplyData, DetailData, UpdateFlag)
 values(300, 100, 'zhang', '2024-04-01', '{SubjectCode:''660101'',M4:450}', '660101∝办公费∝500∝500∝打印纸∝箱∝50∝5∝250∝A4§660101∝办公费∝500∝500∝墨盒∝个∝100∝2∝200∝§', 1)");
            return new BudgetPurchasePlan(300);
        }

        [Fact]
        public void ExpenseApplyFreezesOnPostAndIsAppliedOnApproval()
        {
            using (TestDatabase db = Plan())
            {
                BudgetExpenseApply flow = Apply(db);
                // Posting from step 2001 writes one detail row per § entry (two here) and freezes
                // March 300 on 660101; an empty string means success.
                Assert.Equal("", flow.DoCustomBusiness("200", "2001", "Post", "0", null, "false"));
                Assert.Equal(2, System.Convert.ToInt32(db.Value("select count(*) from Budget_ExpenseApplyDetail where TaskID=200")));
                Assert.Equal(300M, db.Money(100, "660101", "M3ApplyFreeze"));

                // Approval moves the 300 from M3ApplyFreeze to M3ApplyedMoney, leaving the freeze
                // at 0.
                Assert.Equal("", flow.Approved());
                Assert.Equal(0M, db.Money(100, "660101", "M3ApplyFreeze"));
                Assert.Equal(300M, db.Money(100, "660101", "M3ApplyedMoney"));
            }
        }

        [Fact]
        public void ExpenseApplyWithAMonthLeftEmptyIsFrozenAndApplied()
        {
            using (TestDatabase db = Plan())
            {
                Apply(db);
                // An M4 key with no value must not break parsing: March 300 is still frozen and
                // later applied.
                db.Sql("update Budget_ExpenseApply set ApplyData = '{SubjectCode:''660101'',M3:300,M4:}' where TaskID=200");
                Assert.Equal("", new BudgetExpenseApply(200).DoCustomBusiness("200", "2001", "Post", "0", null, "false"));
                Assert.Equal(300M, db.Money(100, "660101", "M3ApplyFreeze"));
                Assert.Equal("", new BudgetExpenseApply(200).Approved());
                Assert.Equal(300M, db.Money(100, "660101", "M3ApplyedMoney"));
            }
        }

        [Fact]
        public void ExpenseApplyWhoseDetailCannotBeSavedIsRefusedAndFreezesNothing()
        {
            using (TestDatabase db = Plan())
            {
                Apply(db);
                // A subject name of 201 characters makes saving the detail rows fail. The post
                // must then return a message, and no freeze may remain on the valid 660101 line.
                db.Sql("update Budget_ExpenseApply set DetailData = '660101∝办公费∝1000∝1000∝300∝0∝笔§660102∝" + new string('差', 201) + "∝400∝400∝100∝0∝§' where TaskID=200");
                Assert.NotEqual("", new BudgetExpenseApply(200).DoCustomBusiness("200", "2001", "Post", "0", null, "false"));
                Assert.Equal(0M, db.Money(100, "660101", "M3ApplyFreeze"));
            }
        }

        [Fact]
        public void ExpenseApplyRejectReleasesTheFreezeUnlessStillAtTheFirstStep()
        {
            using (TestDatabase db = Plan())
            {
                BudgetExpenseApply flow = Apply(db);
                // Approving the first step freezes the 300, as Post does.
                Assert.Equal("", flow.StepApproved(2001));
                Assert.Equal(300M, db.Money(100, "660101", "M3ApplyFreeze"));
                // Rejecting while the open step is 部门审批 releases the freeze to 0.
                Assert.Equal("", flow.Reject(true));
                Assert.Equal(0M, db.Money(100, "660101", "M3ApplyFreeze"));

                // The freeze is restored by hand and the open step renamed to 提交申请; a reject from
                // there is expected to leave the 300 frozen.
                db.Sql("update Budget_BudgetDetail set M3ApplyFreeze=300 where SubjectCode='660101'");
                db.Sql("update BPMInstProcSteps set NodeName='提交申请' where StepID=2002");
                Assert.Equal("", flow.Reject(true));
                Assert.Equal(300M, db.Money(100, "660101", "M3ApplyFreeze"));
            }
        }

        [Fact]
        public void ExpenseApplyRefusesAnAmountOverWhatMayBeApplied()
        {
            using (TestDatabase db = Plan())
            {
                BudgetExpenseApply flow = Apply(db);
                flow.StepID = 2001;
                // This form asks 1200 on 660101 for March against 1000 planned and nothing
                // applied, so the refusal reports 可申请金额:1000.
                XmlDocument over = db.Form("Budget_ExpenseApply", "<BudgetPlanID>100</BudgetPlanID><ApplyMonth>2024-03-01</ApplyMonth>"
                    + "<ApplyData>{SubjectCode:'660101',M3:1200}</ApplyData><DetailData>660101∝办公费∝1000∝1000∝1200∝0∝笔§</DetailData>");
                NSBPMException ex = Assert.Throws<NSBPMException>(() => flow.BeforeStepApproved(false, "Post", over));
                Assert.Contains("可申请金额:1000", ex.Message);
                // With true and no form, the test expects the stored application of 300 to pass.
                Assert.True(flow.BeforeStepApproved(true, "Post", null));

                // With 800 already applied, 800 + 300 = 1100 exceeds the 1000 planned, so jumping
                // back to 部门审批 is refused.
                db.Sql("update Budget_BudgetDetail set M3ApplyedMoney=800 where SubjectCode='660101'");
                Assert.Throws<NSBPMException>(() => flow.BeforeJump(true, new[] { 2001 }, "部门审批"));
            }
        }

        [Fact]
        public void ExpenseApplyIsNotDeletedOrContinuedAfterALaterReportUsedIt()
        {
            using (TestDatabase db = Plan())
            {
                BudgetExpenseApply flow = Apply(db);
                // Before any report exists, deleting is allowed.
                Assert.True(flow.BeforeDelete(true));
                // Report 400 is committed after the application's LastCommitDateTime and uses
                // 660101, the subject of the detail row inserted for 200. Together these make the
                // application count as used.
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(400, '费用报销审批流程', 'Running')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, ExpenseReportNum, LastCommitDateTime) values(400, 100, 'BX001', '2024-03-10')
insert into Budget_ExpenseApplyDetail values(200, '660101', '办公费', 1000, 1000, 300, 0)
insert into Budget_ExpenseReportDetail(TaskID, SubjectCode, ReportMoney) values(400, '660101', 100)");
                NSBPMException ex = Assert.Throws<NSBPMException>(() => flow.BeforeDelete(true));
                // The refusal names the report by its ExpenseReportNum and its process name.
                Assert.Contains("流水号为BX001的费用报销审批流程", ex.Message);
                Assert.Throws<NSBPMException>(() => flow.BeforeContinue(true));
            }
        }

        [Fact]
        public void ExpenseApplyListShowsTheUsersOwnAndHandledApplications()
        {
            using (TestDatabase db = Plan())
            {
                Apply(db);
                BudgetExpenseApply pages = new BudgetExpenseApply();
                int total;
                // admin, zhang as applicant and li as handler of step 2002 each see task 200;
                // wang, tied to nothing, sees none and gets a total of 0.
                Assert.Equal(200, pages.GetListByQuery(1, "admin", 10, 0, "", "a.TaskID desc", out total)[0].TaskID);
                Assert.Equal(1, total);
                // The fifth argument is an extra SQL condition on alias a, here a month filter.
                Assert.Single(pages.GetListByQuery(2, "zhang", 10, 0, " and a.ApplyMonth='2024-03-01'", "a.TaskID desc", out total));
                Assert.Single(pages.GetListByQuery(3, "li", 10, 0, "", "a.TaskID desc", out total));
                Assert.Empty(pages.GetListByQuery(9, "wang", 10, 0, "", "a.TaskID desc", out total));
                Assert.Equal(0, total);
            }
        }

        [Fact]
        public void PurchasePlanFreezesItsItemsOnPostAndIsAppliedOnApproval()
        {
            using (TestDatabase db = Plan())
            {
                BudgetPurchasePlan flow = Purchase(db);
                // Post writes one Budget_PurchasePlanDetail row per item and freezes their April
                // sum on 660101: 250 + 200 = 450.
                Assert.Equal("", flow.DoCustomBusiness("300", "3001", "Post", "0", null, "false"));
                Assert.Equal(2, System.Convert.ToInt32(db.Value("select count(*) from Budget_PurchasePlanDetail where TaskID=300")));
                Assert.Equal(450M, db.Money(100, "660101", "M4ApplyFreeze"));

                // Approval moves the 450 from M4ApplyFreeze to M4ApplyedMoney.
                Assert.Equal("", flow.Approved());
                Assert.Equal(0M, db.Money(100, "660101", "M4ApplyFreeze"));
                Assert.Equal(450M, db.Money(100, "660101", "M4ApplyedMoney"));
            }
        }

        [Fact]
        public void PurchasePlanWithAUnitLongerThanItsColumnFreezesNothing()
        {
            using (TestDatabase db = Plan())
            {
                BudgetPurchasePlan flow = Purchase(db);
                // Replacing the unit 个 with a long text makes inserting the detail rows fail.
                db.Sql("update Budget_PurchasePlan set DetailData = replace(DetailData, '∝个∝', '∝个（黑色原装墨盒，适用于财务部、人事部、行政部、工程部、客服部及各项目部的激光打印机和复印机，每月按各部门的用量统一配送）∝') where TaskID=300");
                // The post returns the database's truncation message as it is, and the April
                // freeze stays 0, so no part of the post is kept.
                Assert.Equal("String or binary data would be truncated.", flow.DoCustomBusiness("300", "3001", "Post", "0", null, "false"));
                Assert.Equal(0M, db.Money(100, "660101", "M4ApplyFreeze"));
            }
        }

        [Fact]
        public void PurchasePlanRefusesASubjectSumOverWhatMayBeAppliedASecondPlanAndDeletionAfterAReport()
        {
            using (TestDatabase db = Plan())
            {
                BudgetPurchasePlan flow = Purchase(db);
                flow.StepID = 3001;
                // The form's items come to 50 × 18 = 900 and 350 × 2 = 700, which is 1600 on
                // 660101 against 500 planned for April.
                XmlDocument over = db.Form("Budget_PurchasePlan", "<TaskID>300</TaskID><BudgetPlanID>100</BudgetPlanID><ApplyMonth>2024-04-01</ApplyMonth>"
                    + "<ApplyData>{SubjectCode:'660101',M4:1600}</ApplyData><DetailData>660101∝办公费∝500∝500∝纸∝箱∝50∝18∝900∝§660101∝办公费∝500∝500∝墨盒∝个∝350∝2∝700∝§</DetailData>");
                // The stored items of plan 300 on 660101 add up to 250 + 200 = 450.
                Assert.Equal(450M, flow.GetSameSubjectApplyMoney("660101", flow.FindByTaskID()));
                NSBPMException ex = Assert.Throws<NSBPMException>(() => flow.BeforeStepApproved(false, "Post", over));
                // The refusal carries the form's sum in brackets.
                Assert.Contains("(1600)", ex.Message);
                Assert.True(flow.BeforeStepApproved(true, "Post", null));

                // An approved plan 301 for the same budget plan and month makes a second
                // submission of plan 300 refused.
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(301, '月度采购计划审批流程', 'Approved')
insert into Budget_PurchasePlan(TaskID, BudgetPlanID, ApplyMonth) values(301, 100, '2024-04-01')");
                ex = Assert.Throws<NSBPMException>(() => flow.BeforeStepApproved(true, "Post", null));
                Assert.Contains("不允许重复提交", ex.Message);

                // Deleting passes until report 400, with ReportType 6, names 300 as its
                // PurchasePlanID; the refusal then gives that report's number.
                Assert.True(flow.BeforeDelete(true));
                db.Sql(@"insert into BPMInstTasks(TaskID, ProcessName, State) values(400, '费用报销审批流程', 'Approved')
insert into Budget_ExpenseReport(TaskID, BudgetPlanID, ExpenseReportNum, ReportType, PurchasePlanID) values(400, 100, 'BX002', 6, 300)");
                ex = Assert.Throws<NSBPMException>(() => flow.BeforeDelete(true));
                Assert.Contains("流水号为BX002", ex.Message);
            }
        }

        [Fact]
        public void PurchasePlanListAndDetail()
        {
            using (TestDatabase db = Plan())
            {
                BudgetPurchasePlan flow = Purchase(db);
                // Post fills Budget_PurchasePlanDetail, which the detail query below reads.
                flow.DoCustomBusiness("300", "3001", "Post", "0", null, "false");
                int total;
                // The condition on a.BudgetPlanID leaves one plan, and ApplyMonth comes back
                // formatted as yyyy-MM-dd.
                var page = new BudgetPurchasePlan().GetListByQuery(10, 0, " and a.BudgetPlanID=100", "a.TaskID desc", out total);
                Assert.Equal(1, total);
                Assert.Equal(300, page[0].TaskID);
                Assert.Equal("2024-04-01", page[0].ApplyMonth);
                // The same query with 1 in place of 0 is empty, since the single row sits on the
                // page requested with 0.
                Assert.Empty(new BudgetPurchasePlan().GetListByQuery(10, 1, "", "a.TaskID desc", out total));

                // Rows come in DetailData order: 打印纸 first, with 50 × 5 = 250.
                var items = new BudgetPurchasePlan().BudgetPurchasePlanDetail(300);
                Assert.Equal(2, items.Rows.Count);
                Assert.Equal("打印纸", items.Rows[0]["Name"]);
                Assert.Equal(250M, System.Convert.ToDecimal(items.Rows[0]["ApplyMoney"]));
            }
        }
    }
}
