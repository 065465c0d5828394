/*
 * Drives the BudgetAdjust and BudgetSimulateAdjust workflow classes against a TestDatabase seeded
 * with one approved 2024 budget plan and one running adjustment task. After each workflow event
 * the tests read Budget_BudgetDetail back to see how the money moved. LoadPlanAndAdjustment runs
 * before each flow object is constructed for task 200. Form builds the XML that DoCustomBusiness
 * receives, and Ledger and Number read the results. Each test opens its own database in a using
 * block, so every test starts from the same seeded ledger.
 */
using System.Linq;
using System.Xml;
using BudgetManageLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.BPMWorkFlow.Enums;
using Xunit;

namespace BudgetManageLib.Tests
{
    /// <summary>The budget adjustment flow (BudgetAdjust) and the marketing budget plan flow (BudgetSimulateAdjust).</summary>
    public class BudgetAdjustTests
    {
        // Plan 100 (2024): 6601 and its child 660101, M3 budget 1000 each; 660101 has 300 applied and 100 apply-frozen in March.
        // Task 200 adjusts 660101 by +200 in March and +50 in April; step 201 is 提交申请, 202 the approval after it.
        static void LoadPlanAndAdjustment(TestDatabase db, string modifyData = "{SubjectCode:'660101',M3MoneyPre:200,M4MoneyPre:50,MonthAllPre:250}")
        {
            // BudgetTaskID starts at 0 on other-matter row 300. The tests can then see submission
            // write 200 into it and task deletion write -1.
            db.Sql(@"insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, Layer, ParentCode, IsLeaf, ReportSlidingPercent, OnYear) values('6601', '管理费用', 1, '', 0, 0, '2024')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, Layer, ParentCode, IsLeaf, ReportSlidingPercent, OnYear) values('660101', '办公费', 2, '6601', 1, 10, '2024')
insert into BPMInstTasks(TaskID, ProcessName, State) values(100, '预算计划审批流程', 'Approved')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentName) values(100, 2024, '财务部')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyPre, M3RetainedMoney, MonthAllPre, MonthAllRetained) values(100, '6601', 1000, 1000, 1000, 1000)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M3MoneyPre, M3RetainedMoney, MonthAllPre, MonthAllRetained, M3ApplyedMoney, M3ApplyFreeze) values(100, '660101', 1000, 1000, 1000, 1000, 300, 100)
insert into BPMInstTasks(TaskID, ProcessName, State, OwnerAccount) values(200, '预算调整审批流程', 'Running', 'zhang')
insert into BPM_OtherMatterFlow(TaskID, BudgetTaskID) values(300, 0)");
            // Step 201 is recorded as approved by the applicant and 202 as still running. The
            // first test later marks 202 approved before deleting the task.
            db.Step(200, 201, "提交申请", "zhang", "Approved");
            db.Step(200, 202, "部门审批", "li", "Running");
            // Single quotes in modifyData are doubled so the text stays inside the SQL literal.
            // DetailData holds one '§'-separated entry per month with '∝'-separated fields: code,
            // name, month, before, change, after, then two more, e.g. March 1000 + 200 = 1200 and
            // April 0 + 50 = 50.
            db.Sql("insert into Budget_BudgetAdjust(TaskID, BudgetPlanID, BudgetAdjustNum, ApplyAccount, NSDepartmentID, PrecinctID, ModifyData, DetailData, LastCommitDateTime) values(200, 100, 'TZ001', 'zhang', 5, 7, '"
                + modifyData.Replace("'", "''") + "', '660101∝办公费∝3∝1000∝200∝1200∝调增∝-1§660101∝办公费∝4∝0∝50∝50∝调增∝-1', getdate())");
        }

        /// <summary>
        /// The tests pass "300" to have the flow link that other-matter row to task 200, and
        /// NeedUpdate "1" or "0" in the marketing flow.
        /// </summary>
        static XmlDocument Form(TestDatabase db, string otherMatterTaskID, string needUpdate)
        {
            return db.Form("Budget_BudgetAdjust", "<OtherMatterTaskID>" + otherMatterTaskID + "</OtherMatterTaskID><NeedUpdate>" + needUpdate + "</NeedUpdate>");
        }

        /// <summary>M3 budget, M3 retained, M3 adjustment, M3 freeze flag, M4 adjustment and MonthAllPre of a subject of plan 100.</summary>
        static decimal[] Ledger(TestDatabase db, string subjectCode)
        {
            // The columns come back in this fixed order, so the tests compare whole arrays by
            // position. M3BudgetingFreeze reads 1 while an adjustment holds March frozen.
            var row = db.Rows("select M3MoneyPre, M3RetainedMoney, M3AdjustMoney, M3BudgetingFreeze, M4AdjustMoney, MonthAllPre from Budget_BudgetDetail where BudgetPlanID=100 and SubjectCode='" + subjectCode + "'").Rows[0];
            // Convert.ToDecimal throws on DBNull, so a NULL in any of these columns would fail the
            // read rather than give 0.
            return row.ItemArray.Select(v => System.Convert.ToDecimal(v)).ToArray();
        }

        static int Number(TestDatabase db, string query)
        {
            return System.Convert.ToInt32(db.Value(query));
        }

        /// <summary>
        /// Submission only reserves the change, rejection releases it, final approval writes it
        /// into the budget and the parent, and deletion reverses it.
        /// </summary>
        [Fact]
        public void AdjustmentFreezesAtSubmitReleasesOnRejectAndMovesIntoTheBudgetAndParentAtTheEnd()
        {
            using (var db = new TestDatabase())
            {
                LoadPlanAndAdjustment(db);
                var flow = new BudgetAdjust(200);

                // An empty string from DoCustomBusiness means success; "post" on step 201 is the
                // submission.
                Assert.Equal("", flow.DoCustomBusiness("200", "201", "post", "0", Form(db, "300", ""), "0"));
                // The budget stays 1000 while M3AdjustMoney takes 200, the March freeze flag 1 and
                // M4AdjustMoney 50.
                Assert.Equal(new[] { 1000M, 1000M, 200M, 1M, 50M, 1000M }, Ledger(db, "660101"));
                Assert.Equal(200, Number(db, "select BudgetTaskID from BPM_OtherMatterFlow where TaskID=300"));
                // FRStatus moves 2 after submit, 1 after reject and 3 after final approval.
                Assert.Equal(2, Number(db, "select FRStatus from Budget_BudgetAdjust where TaskID=200"));
                // The two '§' entries of DetailData become two detail rows.
                Assert.Equal(2, Number(db, "select count(*) from Budget_BudgetAdjustDetail where TaskID=200"));

                // Reject clears both adjustments and the freeze flag.
                Assert.Equal("", flow.Reject(false));
                Assert.Equal(new[] { 1000M, 1000M, 0M, 0M, 0M, 1000M }, Ledger(db, "660101"));
                Assert.Equal(1, Number(db, "select FRStatus from Budget_BudgetAdjust where TaskID=200"));

                // StepApproved on the submit step followed by Approved applies the change: March
                // 1000 + 200 = 1200 and MonthAllPre 1000 + 250 = 1250, while M3RetainedMoney stays
                // 1000.
                Assert.Equal("", flow.StepApproved(201));
                Assert.Equal("", flow.Approved());
                Assert.Equal(new[] { 1200M, 1000M, 0M, 0M, 0M, 1250M }, Ledger(db, "660101"));
                // Parent 6601 receives the same increments and ends equal to its child because
                // both started at 1000.
                Assert.Equal(new[] { 1200M, 1000M, 0M, 0M, 0M, 1250M }, Ledger(db, "6601"));
                Assert.Equal(3, Number(db, "select FRStatus from Budget_BudgetAdjust where TaskID=200"));

                db.Sql("update BPMInstProcSteps set Memo='Approved' where StepID=202");
                // Deleting the approved task takes the budget back to 1000 and 1000 and marks the
                // other-matter link -1.
                Assert.Equal("", flow.TaskDelete(false));
                Assert.Equal(new[] { 1000M, 1000M, 0M, 0M, 0M, 1000M }, Ledger(db, "660101"));
                Assert.Equal(-1, Number(db, "select BudgetTaskID from BPM_OtherMatterFlow where TaskID=300"));
            }
        }

        /// <summary>
        /// The listings are driven by department, view and house rights, and by a system parameter.
        /// </summary>
        [Fact]
        public void AdjustmentListsFollowTheViewRightsAndTheChecksAnswer()
        {
            using (var db = new TestDatabase())
            {
                LoadPlanAndAdjustment(db);
                // User 3 has department 5, matching the adjustment's NSDepartmentID. The extra
                // detail row gives the subject filter something to match.
                db.Sql(@"insert into System_Users(UserID, Account, UserName) values(3, 'wang', '王五')
insert into System_UserDepartmentRight(UserID, DepartmentID) values(3, 5)
insert into System_UserViewRight(UserID, FunctionCode, ViewRight) values(3, '303210', 3)
insert into Budget_BudgetAdjustDetail(TaskID, SubjectCode, SubjectName, Month, BeforeMoney, ModifyMoney, AfterMoney, Remark, SubjectDiretion) values(200, '660101', '办公费', 3, 1000, 200, 1200, '', -1)");
                var flow = new BudgetAdjust(200);

                // The condition is appended as raw SQL against the adjustment table's alias a.
                Assert.Equal("TZ001", flow.Query(" and a.BudgetPlanID=100").Single().BudgetAdjustNum);
                Assert.Equal(200, flow.QueryWithPermission("", 3, "wang").Single().TaskID);
                Assert.Equal(200, flow.QueryWithPermission("", "'660101'", 3, "wang").Single().TaskID);
                db.Sql("update Budget_BudgetAdjustDetail set SubjectCode='6601''01' where TaskID=200");
                // After the stored code is changed to contain a quote, passing the code unquoted
                // still finds the row.
                Assert.Equal(200, flow.QueryWithPermission("", "6601'01", 3, "wang").Single().TaskID);
                Assert.Empty(flow.QueryWithPermission("", 9, "nobody"));
                // The marketing listing stays empty until CRM_OperatorHouse ties house 7, the
                // adjustment's PrecinctID, to operator 3.
                Assert.Empty(flow.QueryWithPermissionForMarket("", "", 3, "wang"));
                db.Sql("insert into CRM_OperatorHouse(HouseID, OperatorCode) values(7, 3)");
                Assert.Single(flow.QueryWithPermissionForMarket("", "", 3, "wang"));

                db.Sql("insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30321510', '1', '1')");
                // Once parameter 30321510 is set to 1, user 1 sees no adjustments.
                Assert.Empty(flow.QueryWithPermission("", 1, "admin"));

                var detail = flow.GetAdjustDetailList().Single();
                Assert.Equal(3, detail.Month);
                Assert.Equal(200M, detail.ModifyMoney);
                // A return of 100 means a 600 cut in March is accepted.
                Assert.Equal(100, flow.AdjustDataCheck("100", "660101", "3", "-600"));
                flow.UpdateAdjustFRStatus("200", 3);
                Assert.Equal(3, Number(db, "select FRStatus from Budget_BudgetAdjust where TaskID=200"));
            }
        }

        [Fact]
        public void CutBelowWhatIsAppliedAndFrozenIsRefusedWithMinusFour()
        {
            using (var db = new TestDatabase())
            {
                // Only March is cut here, by 800, which leaves 200, below the 400 already applied
                // and frozen.
                LoadPlanAndAdjustment(db, "{SubjectCode:'660101',M3MoneyPre:-800,MonthAllPre:-800}");
                // Setting parameter 30320005 to 1 turns NeedApplyFirst on, as the reports tests
                // check. The detail row gives the check its -800 change.
                db.Sql(@"insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30320005', '1', '1')
insert into Budget_BudgetAdjustDetail(TaskID, SubjectCode, SubjectName, Month, BeforeMoney, ModifyMoney, AfterMoney, Remark, SubjectDiretion) values(200, '660101', '办公费', 3, 1000, -800, 200, '', -1)");
                var flow = new BudgetAdjust(200);

                // 1000 - (300 + 100) / 1.10 = 636.36 is the most March's budget may be lowered
                Assert.Equal(100, flow.AdjustDataCheck("100", "660101", "3", "-636.36"));
                // One cent beyond the limit returns -4.
                Assert.Equal(-4, flow.AdjustDataCheck("100", "660101", "3", "-636.37"));
                Assert.Equal(-4, new BudgetSimulateAdjust(200).AdjustDataCheck("100", "660101", "3", "-800"));

                // Instead of "", the refusal text carries the limit, and nothing is frozen.
                string refusal = flow.DoCustomBusiness("200", "201", "post", "0", Form(db, "", ""), "0");
                Assert.Contains("=636.36", refusal);
                Assert.Equal(new[] { 1000M, 1000M, 0M, 0M, 0M, 1000M }, Ledger(db, "660101"));
                var ex = Assert.Throws<NSBPMException>(() => new BudgetSimulateAdjust(200).BeforeContinue(false));
                // 400 / 1.10 = 363.64, so the message's 1000.00 - 363.64 is the same 636.36 limit.
                Assert.Contains("1000.00-363.64", ex.Message);
            }
        }

        /// <summary>
        /// Unlike BudgetAdjust, this flow freezes at StepApproved and writes the change into the
        /// retained money as well, without touching the parent.
        /// </summary>
        [Fact]
        public void MarketingPlanFreezesWhenStepApprovedAndCompletesIntoBudgetAndRetained()
        {
            using (var db = new TestDatabase())
            {
                LoadPlanAndAdjustment(db);
                var flow = new BudgetSimulateAdjust(200);

                // Approving step 201 produces the same reservation that BudgetAdjust makes at
                // submission.
                Assert.Equal("", flow.StepApproved(201));
                Assert.Equal(new[] { 1000M, 1000M, 200M, 1M, 50M, 1000M }, Ledger(db, "660101"));
                Assert.Equal("", flow.Abort(false));
                Assert.Equal(new[] { 1000M, 1000M, 0M, 0M, 0M, 1000M }, Ledger(db, "660101"));

                // NeedUpdate "1" on the post reserves the 200 again and writes the link 300 to
                // 200.
                Assert.Equal("", flow.DoCustomBusiness("200", "201", "post", "0", Form(db, "300", "1"), "0"));
                Assert.Equal(200M, db.Money(100, "660101", "M3AdjustMoney"));
                Assert.Equal(200, Number(db, "select BudgetTaskID from BPM_OtherMatterFlow where TaskID=300"));
                // ActionType is set to Complete before the "process" call, so that call finishes
                // the plan: March 1200 in both budget and retained, and MonthAllPre and
                // MonthAllRetained 1250.
                flow.ActionType = BPMActionType.Complete;
                Assert.Equal("", flow.DoCustomBusiness("200", "202", "process", "1", Form(db, "", "0"), "0"));
                Assert.Equal(new[] { 1200M, 1200M, 0M, 0M, 0M, 1250M }, Ledger(db, "660101"));
                Assert.Equal(1000M, db.Money(100, "6601", "M3MoneyPre"));
                Assert.Equal(1250M, db.Money(100, "660101", "MonthAllRetained"));

                Assert.Equal("TZ001", flow.QueryWithPermission("", 1, "admin").Single().BudgetAdjustNum);
                Assert.Equal(2, flow.GetAdjustDetailList().Count);
                db.Sql("update BPMInstTasks set State='Approved' where TaskID=200");
                // Once the task is approved, BeforeDelete refuses by throwing.
                Assert.Throws<NSBPMException>(() => flow.BeforeDelete(false));
            }
        }
    }
}
