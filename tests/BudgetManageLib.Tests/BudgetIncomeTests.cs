/*
 * Tests the income side of the budget: BudgetIncomeApply and BudgetIncomeReport move plan 100's
 * M3MoneyReal up and down, and the tests check each figure. LoadPlan builds the subject tree and
 * its ledger rows. LoadApprovedSteps marks a flow as approved. LoadApply adds one apply. Each test
 * calls these helpers in turn, then calls the flow events in order and reads the ledger through
 * db.Money. A test that books an amount also undoes it through TaskDelete(true), so both the
 * booking and the reversal are checked against the same starting figure of 60.
 */
using System;
using BudgetManageLib;
using Xunit;

namespace BudgetManageLib.Tests
{
    public class BudgetIncomeTests
    {
        // Plan 100 of 2024: 6001 > 600101 > 60010101, 60010102, each with a ledger row.
        static void LoadPlan(TestDatabase db)
        {
            // The parent rows hold M3 100, which is 60 + 40 from the two leaves. The tests start
            // from the leaf 60010101 at 60. M4 7 appears only on 60010102 and its parents.
            db.Sql(@"insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, BudgetTitle) values(100, 2024, 'D1', '2024预算')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, ParentCode, OnYear) values('6001', '主营业务收入', '', '2024')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, ParentCode, OnYear) values('600101', '服务收入', '6001', '2024')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, ParentCode, OnYear) values('60010101', '物业服务收入', '600101', '2024')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, ParentCode, OnYear) values('60010102', '停车服务收入', '600101', '2024')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyReal, M4MoneyReal) values(100, '6001', 100, 7)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyReal, M4MoneyReal) values(100, '600101', 100, 7)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyReal, M4MoneyReal) values(100, '60010101', 60, 0)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyReal, M4MoneyReal) values(100, '60010102', 40, 7)");
        }

        // A flow whose last step (结束) is Approved.
        static void LoadApprovedSteps(TestDatabase db, int taskID, string process)
        {
            // The caller picks the process name, so one helper serves both the apply flow and the
            // report flow.
            db.Sql("insert into BPMInstTasks(TaskID, ProcessName, State) values(" + taskID + ", '" + process + "', 'Approved')");
            // Step IDs come from the task ID: task 200 gives 2001 and 2002, and task 400 gives
            // 4001 and 4002.
            db.Step(taskID, taskID * 10 + 1, "提交申请", null, "Approved");
            db.Step(taskID, taskID * 10 + 2, "结束", null, "Approved");
        }

        static void LoadApply(TestDatabase db, int taskID, string detailData, string lastCommit)
        {
            // ApplyData has two entries separated by ※: 250.5 for M3 of 60010101, and 10 for
            // 699901, which has no plan row. The braces and quotes are doubled because of
            // string.Format and SQL.
            db.Sql(string.Format(@"insert into Budget_IncomeApply(TaskID, BudgetPlanID, ApplyMonth, ApplyData, DetailData, LastCommitDateTime)
values({0}, 100, '2024-03', '{{SubjectCode:''60010101'',M3:250.5}}※{{SubjectCode:''699901'',M3:10}}', '{1}', '{2}')", taskID, detailData, lastCommit));
        }

        [Fact]
        public void IncomeApplyRewritesDetailAddsMoneyRealAndTaskDeleteTakesItBack()
        {
            using (var db = new TestDatabase())
            {
                LoadPlan(db);
                LoadApprovedSteps(db, 200, "非预算控制科目审批流程");
                // Detail rows are separated by § and fields by ∝. The second row, for 699901,
                // carries the flag that ends up as IsOtherSubject = 1.
                LoadApply(db, 200, "60010101∝物业服务收入∝1000∝250.5∝0∝§699901∝自定义∝0∝10∝1∝", "2024-03-02");
                var apply = new BudgetIncomeApply(200);

                // A post with UpdateFlag 1 only rewrites Budget_IncomeApplyDetail. The ledger
                // stays at 60.
                Assert.Equal("", apply.DoCustomBusiness("200", "2001", "post", "0", db.Form("Budget_IncomeApply", "<UpdateFlag>1</UpdateFlag>"), "1"));
                var detail = db.Rows("select SubjectCode, ApplyMoney, IsOtherSubject from Budget_IncomeApplyDetail where TaskID=200 order by SubjectCode");
                Assert.Equal(2, detail.Rows.Count);
                Assert.Equal(250.5M, Convert.ToDecimal(detail.Rows[0]["ApplyMoney"]));
                Assert.Equal(1, Convert.ToInt32(detail.Rows[1]["IsOtherSubject"]));
                Assert.Equal(60M, db.Money(100, "60010101", "M3MoneyReal"));

                // A process with UpdateFlag 2 books the ApplyData: 60 + 250.5 = 310.5. The 10 for
                // 699901 reaches no plan row.
                Assert.Equal("", apply.DoCustomBusiness("200", "2001", "process", "0", db.Form("Budget_IncomeApply", "<UpdateFlag>2</UpdateFlag>"), "1"));
                Assert.Equal(310.5M, db.Money(100, "60010101", "M3MoneyReal"));
                // Approved adds the 250.5 again: 310.5 + 250.5 = 561.
                Assert.Equal("", new BudgetIncomeApply(200).Approved());
                Assert.Equal(561M, db.Money(100, "60010101", "M3MoneyReal"));

                // TaskDelete subtracts one 250.5: 561 - 250.5 = 310.5.
                Assert.Equal("", new BudgetIncomeApply(200).TaskDelete(true));
                Assert.Equal(310.5M, db.Money(100, "60010101", "M3MoneyReal"));
            }
        }

        [Fact]
        public void IncomeApplyWithAMonthLeftEmptyIsBookedAndTakenBack()
        {
            using (var db = new TestDatabase())
            {
                LoadPlan(db);
                LoadApprovedSteps(db, 200, "非预算控制科目审批流程");
                LoadApply(db, 200, "", "2024-03-02");
                // M4 has no value after its colon. The entry is still read.
                db.Sql("update Budget_IncomeApply set ApplyData='{SubjectCode:''60010101'',M3:250.5,M4:}' where TaskID=200");

                // The empty M4 raises no error and adds nothing: 60 + 250.5 = 310.5. TaskDelete
                // brings the figure back to 60.
                Assert.Equal("", new BudgetIncomeApply(200).Approved());
                Assert.Equal(310.5M, db.Money(100, "60010101", "M3MoneyReal"));
                Assert.Equal("", new BudgetIncomeApply(200).TaskDelete(true));
                Assert.Equal(60M, db.Money(100, "60010101", "M3MoneyReal"));
            }
        }

        [Fact]
        public void IncomeApplyRefusesSubjectNotInPlan()
        {
            using (var db = new TestDatabase())
            {
                LoadPlan(db);
                // 600199 exists only as a subject of another year, and plan 100 has no ledger row
                // for it.
                db.Sql("insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, ParentCode, OnYear) values('600199', '旧科目', '6001', '2023')");
                LoadApply(db, 200, "600199∝旧科目∝0∝5∝0∝", "2024-03-02");

                // The refusal comes back as the returned string. The count below covers the whole
                // table, so no detail row was written before the check.
                Assert.Equal("预算计划中找不到申请科目:600199",
                    new BudgetIncomeApply(200).DoCustomBusiness("200", "2001", "post", "0", db.Form("Budget_IncomeApply", "<UpdateFlag>1</UpdateFlag>"), "1"));
                Assert.Equal(0L, Convert.ToInt64(db.Value("select count(*) from Budget_IncomeApplyDetail")));
            }
        }

        [Fact]
        public void IncomeApplyListIsPagedNewestFirst()
        {
            using (var db = new TestDatabase())
            {
                LoadPlan(db);
                LoadApply(db, 200, "", "2024-03-02");
                LoadApply(db, 201, "", "2024-05-02");
                LoadApply(db, 202, "", "2024-04-02");
                // Moving 201 to plan 101 leaves only 200 and 202 for the plan-100 filter below.
                db.Sql("update Budget_IncomeApply set BudgetPlanID=101 where TaskID=201");

                // Latest LastCommitDateTime comes first, giving 201, 202, 200. Page index 0 of
                // size 2 is 201 and 202, and RecodeCount still counts all three rows.
                var page = new BudgetIncomeApply().GetListByQuery(2, 0, "");
                Assert.Equal(new[] { 201, 202 }, page.ConvertAll(a => a.TaskID));
                Assert.Equal(3, page.RecodeCount);
                // The filter text is appended as " and ..." on alias a. Of 202 and 200, page index
                // 1 of size 1 is 200, and the count is 2.
                var filtered = new BudgetIncomeApply().GetListByQuery(1, 1, " and a.BudgetPlanID=100");
                Assert.Equal(200, Assert.Single(filtered).TaskID);
                Assert.Equal(2, filtered.RecodeCount);
                Assert.Equal(201, new BudgetIncomeApply(201).FindByTaskID().TaskID);
            }
        }

        [Fact]
        public void IncomeReportBooksIncomeUpToParentsLogsAndTaskDeleteReverses()
        {
            using (var db = new TestDatabase())
            {
                LoadPlan(db);
                LoadApprovedSteps(db, 400, "服务收入确认流程");
                // Report rows: 1200 for month 3 on 60010101, and 300.5 for month 4 on 60010102.
                db.Sql(@"insert into BPM_服务收入确认流程(TaskID, BudgetPlanID) values(400, 100)
insert into BPM_服务收入流程子表(TaskID, 科目编码, 科目名称, 收入金额, 月份) values(400, '60010101', '物业服务收入', 1200, 3)
insert into BPM_服务收入流程子表(TaskID, 科目编码, 科目名称, 收入金额, 月份) values(400, '60010102', '停车服务收入', 300.5, 4)");
                var report = new BudgetIncomeReport(400);
                Assert.Equal(2, report.findByTaskID(400).Rows.Count);
                Assert.Equal(2, report.findByCondition("a.BudgetPlanID=100", null).Rows.Count);

                // Approved adds each amount to its month column on the leaf and on every ancestor.
                // That gives 60 + 1200 = 1260 on the leaf, and 100 + 1200 = 1300 on both 600101
                // and 6001. The month-4 amount leaves M3 unchanged. A log row for user 1 is
                // written as well.
                Assert.Equal("", report.Approved());
                Assert.Equal(1260M, db.Money(100, "60010101", "M3MoneyReal"));
                Assert.Equal(1300M, db.Money(100, "600101", "M3MoneyReal"));
                Assert.Equal(1300M, db.Money(100, "6001", "M3MoneyReal"));
                Assert.NotNull(db.Value("select ID from System_OperationLog where UserID=1 and Summary like '进入服务收入确认流程400%'"));

                // TaskDelete subtracts the same amounts up the tree, so the figures return to 60
                // and 100.
                Assert.Equal("", new BudgetIncomeReport(400).TaskDelete(true));
                Assert.Equal(60M, db.Money(100, "60010101", "M3MoneyReal"));
                Assert.Equal(100M, db.Money(100, "6001", "M3MoneyReal"));
            }
        }

        [Fact]
        public void IncomeReportWithAnInvalidMonthIsRefused()
        {
            using (var db = new TestDatabase())
            {
                LoadPlan(db);
                LoadApprovedSteps(db, 400, "服务收入确认流程");
                // Month 13 is outside 1 to 12.
                db.Sql(@"insert into BPM_服务收入确认流程(TaskID, BudgetPlanID) values(400, 100)
insert into BPM_服务收入流程子表(TaskID, 科目编码, 科目名称, 收入金额, 月份) values(400, '60010101', '物业服务收入', 1200, 13)");

                // Approved and TaskDelete both answer with the same message.
                Assert.Equal("月份数据无效", new BudgetIncomeReport(400).Approved());
                Assert.Equal("月份数据无效", new BudgetIncomeReport(400).TaskDelete(true));
            }
        }
    }
}
