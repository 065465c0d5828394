/*
 * Tests the budget plan flow, the lookups keyed by department and year, the FR import and the
 * plan-sum flow. Plan seeds a task and a plan row for a department and year. FRStatus reads the
 * 制作情况 column that many of the plan's events rewrite. Each test drives one BudgetPlan,
 * BudgetPlanDAO or BudgetPlanSum through events in a fixed order. Later assertions depend on the
 * state that earlier calls left, so the calls cannot be reordered freely.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml;
using COSystemLib.BPMWorkFlow;
using Xunit;

namespace BudgetManageLib.Tests
{
    public class BudgetPlanTests
    {
        /// <summary>
        /// The full department string. Some calls take it, and others take only the bare number,
        /// such as "12".
        /// </summary>
        const string Dept12 = "ObtelixOU://12-财务部";

        /// <summary>
        /// PrecinctID starts at 0. One test later sets it to match an operator's house.
        /// </summary>
        static void Plan(TestDatabase db, int taskID, string state, string dept, int year = 2024)
        {
            db.Sql("insert into BPMInstTasks(TaskID, ProcessName, State) values(" + taskID + ", '预算计划审批流程', '" + state + "')");
            db.Sql("insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle, PrecinctID) values("
                + taskID + ", " + year + ", '" + dept + "', '部门', '计划" + taskID + "', 0)");
        }

        static object FRStatus(TestDatabase db, int taskID)
        {
            return db.Value("select 制作情况 from BPM_FR_预算制作情况 where TaskID=" + taskID);
        }

        [Fact]
        public void PlanFlowWritesTheGridAndKeepsTheFRStatus()
        {
            using (var db = new TestDatabase())
            {
                Plan(db, 100, "Running", Dept12);
                db.Step(100, 1001, "提交申请", null, "Approved");
                db.Step(100, 1002, "部门审核", null, "Running");
                // Row 660101 has 100 in each of the twelve months, 1200 in total, a remark with a
                // space and "?", then 1000 and 20. Row 660102 fills only the first month and the
                // total, with 50.
                XmlDocument doc = db.Form("Budget_BudgetPlan", "<TaskID>100</TaskID><NeedUpdate>1</NeedUpdate><BudgetDetailData>"
                    + "660101∝办公 费∝100∝100∝100∝100∝100∝100∝100∝100∝100∝100∝100∝100∝1200∝笔?墨∝1000∝20§660102∝差旅费∝50∝∝∝∝∝∝∝∝∝∝∝∝50∝∝∝</BudgetDetailData>");
                // StepID points at the step that is still Running.
                BudgetPlan plan = new BudgetPlan(100) { StepID = 1002 };

                // Post writes one grid row per subject. "办公 费" is stored without the space, and
                // "笔?墨" is stored without the "?". The retained columns get the same amounts, 100
                // per month and 1200 in total. FRStatus becomes 2.
                Assert.Equal("", plan.DoCustomBusiness("100", "1001", "post", "0", doc, "1"));
                DataTable rows = db.Rows("select * from Budget_BudgetDetail where BudgetPlanID=100 order by SubjectCode");
                Assert.Equal(2, rows.Rows.Count);
                Assert.Equal("办公费", rows.Rows[0]["SubjectCodeName"]);
                Assert.Equal("笔墨", rows.Rows[0]["Remark"]);
                Assert.Equal(100M, rows.Rows[0]["M12RetainedMoney"]);
                Assert.Equal(1200M, rows.Rows[0]["MonthAllRetained"]);
                Assert.Equal(50M, rows.Rows[1]["M1MoneyPre"]);
                Assert.Equal(2, FRStatus(db, 100));

                // Each of the five back actions is tried after Approved has set the status to 3.
                // Each one sets it back to 1.
                foreach (Func<string> back in new Func<string>[] { () => plan.Reject(false), () => plan.Abort(false),
                    () => plan.RecedeRestart(false), () => plan.PickBackRestart(false), () => plan.RecedeBack(false, 1002, new[] { 1001 }) })
                {
                    Assert.Equal("", plan.Approved());
                    Assert.Equal(3, FRStatus(db, 100));
                    Assert.Equal("", back());
                    Assert.Equal(1, FRStatus(db, 100));
                }
                // A RecedeBack from 1001 to 1002 gives 2, not 1, so the direction of the step
                // matters.
                Assert.Equal("", plan.RecedeBack(false, 1001, new[] { 1002 }));
                Assert.Equal(2, FRStatus(db, 100));
                // A process call with "1" as its fourth argument sets the status to 3.
                Assert.Equal("", plan.DoCustomBusiness("100", "1002", "process", "1", doc, "1"));
                Assert.Equal(3, FRStatus(db, 100));
                Assert.True(plan.BeforeStepApproved(true, "process", null));

                // TaskDelete, called while step 1002's Memo is Approved, sets 4. TaskDestroy,
                // called while it is Running, deletes the plan and detail rows and sets 1.
                db.Sql("update BPMInstProcSteps set Memo='Approved' where StepID=1002");
                Assert.Equal("", plan.TaskDelete(false));
                Assert.Equal(4, FRStatus(db, 100));
                db.Sql("update BPMInstProcSteps set Memo='Running' where StepID=1002");
                Assert.Equal("", plan.TaskDestroy(false));
                Assert.Equal(0, db.Value("select count(*) from Budget_BudgetDetail where BudgetPlanID=100"));
                Assert.Equal(0, db.Value("select count(*) from Budget_BudgetPlan where TaskID=100"));
                Assert.Equal(1, FRStatus(db, 100));
            }
        }

        [Fact]
        public void BeforeDeleteRefusesWhileAnAdjustmentUsesThePlan()
        {
            using (var db = new TestDatabase())
            {
                Plan(db, 100, "Approved", Dept12);
                db.Sql("insert into BPMInstTasks(TaskID, ProcessName, State) values(200, '预算调整审批流程', 'Rejected')");
                db.Sql("insert into Budget_BudgetAdjust(TaskID, BudgetPlanID, BudgetAdjustNum) values(200, 100, 'TZ-001')");
                BudgetPlan plan = new BudgetPlan(100);
                // A Rejected adjustment does not block deletion. A Running one does, and its
                // BudgetAdjustNum appears in the message.
                Assert.True(plan.BeforeDelete(false));

                db.Sql("update BPMInstTasks set State='Running' where TaskID=200");
                NSBPMException ex = Assert.Throws<NSBPMException>(() => plan.BeforeDelete(false));
                Assert.Contains("流水号为TZ-001的预算调整审批流程", ex.Message);
            }
        }

        [Fact]
        public void LookupsAndCreateGuardsFindThePlansOfADepartmentAndYear()
        {
            using (var db = new TestDatabase())
            {
                Plan(db, 100, "Approved", Dept12);
                Plan(db, 101, "Running", "ObtelixOU://13-市场部");
                // Plan 102 is Deleted, and plan 101 is moved to precinct 5. User 1 gets a right on
                // department 12, and operator 2 on house 5.
                Plan(db, 102, "Deleted", Dept12);
                db.Sql("update Budget_BudgetPlan set PrecinctID=5 where TaskID=101");
                db.Sql("insert into BPMInstTasks(TaskID, ProcessName, State) values(300, '费用报销审批流程', 'Running')");
                db.Sql("insert into Budget_ExpenseReport(TaskID, BudgetPlanID, ReportType) values(300, 100, 7)");
                db.Sql("insert into System_Department(ID, DepartmentID) values(1, 12)");
                db.Sql("insert into System_UserDepartmentRight(UserID, DepartmentID) values(1, 12)");
                db.Sql("insert into CRM_OperatorHouse(HouseID, OperatorCode) values(5, 2)");
                BudgetPlan plan = new BudgetPlan();

                // The Deleted plan 102 is not returned.
                Assert.Equal(100, plan.FindByDepartAndYear(Dept12, "2024", true).Rows.Cast<DataRow>().Single()["TaskID"]);
                // Department 12 already has a plan for the year, so creation is refused.
                // Department 14 has none.
                Assert.False(plan.CanCreate("12", "2024", false));
                Assert.True(plan.CanCreate("14", "2024", false));
                // Plan 100's own task is Approved. The only Running task tied to a department-12
                // plan is expense flow 300.
                Assert.Equal("Running", plan.FindFlowStatusByDepartAndYear("12", "2024", false).Rows[0]["State"]);
                // Plan 102 is left out. DepartmentID comes back as the numbers 13 and 12.
                Assert.Equal(new[] { 101, 100 }, plan.Query(" and a.BudgetYear=2024").Select(p => p.TaskID));
                Assert.Equal(new[] { 13, 12 }, plan.Query(" and a.BudgetYear=2024").Select(p => p.DepartmentID));
                Assert.Equal(new[] { 100 }, plan.QueryWithPermission("", 1).Select(p => p.TaskID));
                // User 2 operates house 5, which is plan 101's PrecinctID. The result holds 101
                // and 100.
                Assert.Equal(new[] { 101, 100 }, plan.QueryWithPermissionForMarket("", 2).Select(p => p.TaskID));
                int total;
                // Page size 10, page index 0. The total is 1.
                Assert.Equal(100, new BudgetPlanDAO().QueryWithPermissionNew("", 1, 10, 0, out total).Rows[0]["TaskID"]);
                Assert.Equal(1, total);

                Assert.Equal(1, plan.FindApprovedPlanByDepartAndYear(Dept12, "2024", true).Rows.Count);
                // After DoWork on "100,101" with 1, the approved lookup for department 12 finds
                // nothing.
                new BudgetPlanDAO().DoWork("100,101", 1);
                Assert.Equal(0, plan.FindApprovedPlanByDepartAndYear("12", "2024", false).Rows.Count);

                Assert.True(plan.CanFRCreate(Dept12, "2024"));
                // Setting FR status 3 on plan 100 blocks FR creation for department 12, while
                // department 13 may still create.
                new BudgetPlanDAO().UpdateFRStatus("100", 3);
                Assert.False(plan.CanFRCreate(Dept12, "2024"));
                Assert.True(plan.CanFRCreate("13", "2024"));
            }
        }

        [Fact]
        public void FRImportReadsTheLatestEditionBesideThePlan()
        {
            using (var db = new TestDatabase())
            {
                db.Sql("insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30321508', '1', '1')");
                db.Sql("insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, IsLeaf, AncestorName, OnYear) values('6001', '主营业务收入', 1, '主营业务收入', '2024')");
                db.Sql("insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, IsLeaf, AncestorName, OnYear) values('660101', '办公费', 1, '销售费用-办公费', '2024')");
                // Department 12 has editions V1 and V2. Department 13 appears only in the
                // city-company table.
                db.Sql("insert into BPM_FR_预算明细表 values('12', 2024, 'V1', '660101', '办公费', 1,1,1,1,1,1,1,1,1,1,1,1, 12)");
                db.Sql("insert into BPM_FR_预算明细表 values('12', 2024, 'V2', '660101', '办公费', 110,100,100,100,100,100,100,100,100,100,100,100, 1210)");
                db.Sql("insert into BPM_FR_预算明细表 values('12', 2024, 'V2', '6001', '主营业务收入', 500,500,500,500,500,500,500,500,500,500,500,500, 6000)");
                db.Sql("insert into BPM_FR_城市公司预算明细表 values('13', 2024, 'V1', '660101', '办公费', 2,2,2,2,2,2,2,2,2,2,2,2, 24)");
                Plan(db, 120, "Approved", Dept12);
                // Plan 120 has 100 in M1 and in M2, 1200 in total, and no other months.
                db.Sql("insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M1MoneyPre, M2MoneyPre, MonthAllPre) values(120, '660101', 100, 100, 1200)");
                BudgetPlanDAO dao = new BudgetPlanDAO();

                Assert.Equal("V2", dao.FindFRPlanEdition(Dept12, 2024));
                // Only the V2 rows are read. Each has 15 figures followed by three empty fields,
                // with 6001 before 660101.
                Assert.Equal("6001∝主营业务收入∝500∝500∝500∝500∝500∝500∝500∝500∝500∝500∝500∝500∝6000∝∝∝§660101∝办公费∝110∝100∝100∝100∝100∝100∝100∝100∝100∝100∝100∝100∝1210∝∝∝",
                    dao.FindFRPlanByDepartAndYear(Dept12, "2024"));
                // Department 13's rows come from BPM_FR_城市公司预算明细表.
                Assert.Equal("660101∝办公费∝2∝2∝2∝2∝2∝2∝2∝2∝2∝2∝2∝2∝24∝∝∝", dao.FindFRPlanByDepartAndYear("ObtelixOU://13-城市公司", "2024"));
                // Months where plan and FR agree are skipped. Month 2 has 100 on both sides, so
                // 660101 gives 11 entries. Month 1 is plan 100, difference 10, FR 110. Month 3 is
                // plan 0, difference 100, FR 100.
                string[] adjust = dao.FindFRPlanAdjust(120, 0).Split('§');
                Assert.Equal(11, adjust.Length);
                Assert.Equal("1∝660101∝销售费用-办公费∝100.00∝10.00∝110∝", adjust[0]);
                Assert.Equal("3∝660101∝销售费用-办公费∝0.00∝100.00∝100∝", adjust[1]);
                Assert.Equal("6000§0", dao.FindFRPlanIncome(Dept12, 2024));
                // 1200 is the plan's MonthAllPre. 7210 is the V2 total, 1210 + 6000. 6010 is their
                // difference, 7210 - 1200.
                Assert.Equal("V2§12§部门§2024§计划120§1200§7210§6010", dao.FindPlanEdition("120"));
            }
        }

        [Fact]
        public void PlanSumFlowHandsEachEventToItsProcedure()
        {
            using (var db = new TestDatabase())
            {
                Plan(db, 120, "Approved", Dept12);
                Plan(db, 121, "Approved", "ObtelixOU://13-市场部");
                db.Sql("insert into BPMInstTasks(TaskID, ProcessName, State) values(400, '预算计划汇总审批流程', 'Running')");
                db.Step(400, 4001, "提交申请", null, "Approved");
                db.Step(400, 4002, "财务审核", null, "Running");
                db.Sql("insert into Budget_BudgetPlanSum(TaskID, BudgetYear, SumTitle, BudgetPlanIDs) values(400, 2024, '汇总', '120,121')");
                db.Sql("insert into BPMInstTasks(TaskID, ProcessName, State) values(401, '预算计划汇总审批流程', 'Running')");
                // Sum 401 reuses plan 120, which sum 400 also lists.
                db.Sql("insert into Budget_BudgetPlanSum(TaskID, BudgetYear, SumTitle, BudgetPlanIDs) values(401, 2024, '重复', '120')");
                BudgetPlanSum sum = new BudgetPlanSum(400) { StepID = 4002 };
                Func<object> members = () => db.Value("select count(*) from Budget_BudgetPlanSumDetail where TaskID=400 and BudgetPlanID in (120, 121)");
                Func<object> state = () => db.Value("select SumState from Budget_BudgetPlanSum where TaskID=400");

                // Post writes one detail row for each ID in BudgetPlanIDs, which gives 2.
                Assert.Equal("", sum.DoCustomBusiness("400", "4001", "post", "0", null, "1"));
                Assert.Equal(2, members());
                Assert.True(sum.BeforeStepApproved(true, "process", null));
                // StepApproved sets SumState to 1.
                Assert.Equal("", sum.StepApproved(4002));
                Assert.Equal(1, state());
                // Sum 401 cannot take plan 120 while sum 400 holds it.
                Assert.Equal("预算计划120不是本年度已审批的预算计划,或已在其他汇总中!", new BudgetPlanSum(401).RecedeRestart(false));
                // Approved sets the state to 2. For a sum that does not exist, it returns a
                // message instead.
                Assert.Equal("", sum.Approved());
                Assert.Equal(2, state());
                Assert.Equal("预算计划汇总不存在!", new BudgetPlanSum(402).Approved());
                // Deleting the approved sum is refused.
                Assert.Throws<NSBPMException>(() => sum.BeforeDelete(false));

                // Reject removes the members, so the next BeforeStepApproved throws the no-plans
                // message.
                Assert.Equal("", sum.Reject(false));
                Assert.Equal(0, members());
                Assert.Equal("预算计划汇总没有预算计划!", Assert.Throws<NSBPMException>(() => sum.BeforeStepApproved(true, "process", null)).Message);
                // RecedeRestart adds the members again and resets the state to 0.
                Assert.Equal("", sum.RecedeRestart(false));
                Assert.Equal(2, members());
                Assert.Equal(0, state());
                Assert.Equal("", sum.Abort(false));
                Assert.Equal("", sum.PickBackRestart(false));
                // TaskDelete removes the members, and BeforeContinue then throws.
                Assert.Equal("", sum.TaskDelete(false));
                Assert.Equal(0, members());
                Assert.Throws<NSBPMException>(() => sum.BeforeContinue(false));
            }
        }
    }
}
