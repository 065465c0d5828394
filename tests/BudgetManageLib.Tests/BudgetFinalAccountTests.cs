/*
 * Exercises BudgetFinalAccount's monthly closing batches against a fresh TestDatabase. A batch is
 * added from a §-separated form and plans are attached to it as detail rows; each detail row is
 * then validated, closed, checked, unchecked and undone in that order. Most calls answer a
 * ReturnCode, where 100 means success and -100 a refusal with its message in Summary. A closed
 * detail row locks its plan against removal and locks the batch against deletion. Closing gathers
 * the plan's budget together with the real money of its precincts' approved plans.
 */
using System.Data;
using System.Linq;
using COSystemLib.Base;
using Xunit;

namespace BudgetManageLib.Tests
{
    /// <summary>Monthly closing (BudgetFinalAccount) as the platform's pages call it, user 1 signed in.</summary>
    public class BudgetFinalAccountTests
    {
        /// <summary>Department 12 with precincts 501 and 502, its approved plan 1001 (2015) and the precincts' plans
        /// 2001 and 2002 (approved) and 2003 (running), with ledger rows for March.</summary>
        static void Load(TestDatabase db)
        {
            // Task states are padded with trailing spaces. In the closing checks, plans 2001 and
            // 2002 still count, while the running plan 2003's 999 is left out.
            db.Sql(@"insert into System_Department(ID, DepartmentID, AncestorName) values(12, 12, '集团/物业一部')
insert into CRM_HouseInfo(ID, HouseName, DepartmentID, ResKind) values(501, '绿园小区', 12, 1)
insert into CRM_HouseInfo(ID, HouseName, DepartmentID, ResKind) values(502, '翠湖花园', 12, 1)
insert into CRM_HouseInfo(ID, HouseName, DepartmentID, ResKind) values(503, '商铺A', 12, 2)
insert into BPMInstTasks(TaskID, State) values(1001, 'Approved  ')
insert into BPMInstTasks(TaskID, State) values(2001, 'Approved  ')
insert into BPMInstTasks(TaskID, State) values(2002, 'Approved  ')
insert into BPMInstTasks(TaskID, State) values(2003, 'Running  ')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle, PrecinctID) values(1001, 2015, 'ObtelixOU://12-物业一部', '物业一部', '物业一部预算', 0)
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle, PrecinctID) values(2001, 2015, 'ObtelixOU://12-物业一部', '物业一部', '绿园小区预算', 501)
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle, PrecinctID) values(2002, 2015, 'ObtelixOU://12-物业一部', '物业一部', '翠湖花园预算', 502)
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName, BudgetTitle, PrecinctID) values(2003, 2015, 'ObtelixOU://12-物业一部', '物业一部', '翠湖花园追加', 502)
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, ChargeItemIDList, ChargeInYear, IsPreChargeSubject, OnYear) values('600101', '物业费收入', '1,2', '2015', 1, '2015')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyPre, M3MoneyReal) values(1001, '600101', '物业费收入', 1000, 800)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyPre, M3MoneyReal) values(1001, '6601', '管理费用', 300, 120)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyReal, M2MoneyReal) values(2001, '600101', '物业费收入', 550, 77)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyReal) values(2002, '600101', '物业费收入', 300)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, SubjectCodeName, M3MoneyReal) values(2003, '600101', '物业费收入', 999)");
        }

        /// <summary>A March 2015 batch with the given plans; answers its id.</summary>
        static int AddBatch(BudgetFinalAccount fa, string planIDs)
        {
            // The form is §-separated key=value pairs; BudgetPlanIDs lists the plans to attach as
            // detail rows.
            ReturnCode rc = fa.AddFinalAccount("Title=2015年3月月结§FinalAccountMonth=2015-03§FinalAccountUserName=张三§FinalAccountUserID=2§Remark=备注§BudgetPlanIDs=" + planIDs);
            Assert.Equal(100, rc.Code);
            // The fresh database holds only this batch, so it is the first row of an unfiltered
            // query.
            return fa.Query("").First().ID;
        }

        static void Expect(int code, string summary, ReturnCode rc)
        {
            // Code and summary are compared as one string so that a failure shows both.
            Assert.Equal(code + "|" + summary, rc.Code + "|" + rc.Summary);
        }

        [Fact]
        public void AddEditAndReadABatch()
        {
            using (var db = new TestDatabase())
            {
                Load(db);
                BudgetFinalAccount fa = new BudgetFinalAccount();
                int id = AddBatch(fa, "1001");
                BudgetFinalAccountDTO batch = fa.QueryWithPermission(" and a.FinalAccountMonth = '2015-03'", 1, "admin").Single();
                // OpUserId and OpUserName come from the signed-in user 1, not from the form, which
                // named user 2.
                Assert.Equal(new object[] { "2015年3月月结", "2015-03", 2, "张三", 1, "管理员", "备注" },
                    new object[] { batch.Title, batch.FinalAccountMonth, batch.FinalAccountUserID, batch.FinalAccountUserName, batch.OpUserId, batch.OpUserName, batch.Remark });
                DataRow plan = fa.FinalAccountBudgetSearch(id).Rows.Cast<DataRow>().Single();
                Assert.Equal("1001|2015-03|12|管理员", plan["BudgetPlanID"] + "|" + plan["FinalAccountMonth"] + "|" + plan["NSDepartmentID"] + "|" + plan["OpUserName"]);

                // Editing the month also rewrites it on the batch's detail rows, as the last
                // assert reads back.
                Expect(100, "修改成功", fa.EditFinalAccount("ID=" + id + "§Title=四月§FinalAccountMonth=2015-04§FinalAccountUserName=李四§FinalAccountUserID=3§Remark=改"));
                DataRow row = fa.GetFinalAccountOne(id).Rows[0];
                Assert.Equal("四月|2015-04|李四|3|改", row["Title"] + "|" + row["FinalAccountMonth"] + "|" + row["FinalAccountUserName"] + "|" + row["FinalAccountUserID"] + "|" + row["Remark"]);
                Assert.Equal("2015-04", db.Value("select FinalAccountMonth from Budget_FinalAccountDetail"));
            }
        }

        [Fact]
        public void ChooseThePlansOfABatch()
        {
            using (var db = new TestDatabase())
            {
                Load(db);
                BudgetFinalAccount fa = new BudgetFinalAccount();
                int id = AddBatch(fa, "1001");
                // The department-name filter matches part of the name; precinct 503 is not
                // returned.
                Assert.Equal(new[] { "501", "502" }, fa.PrecinctSearch("DepartmentName=一部").Rows.Cast<DataRow>().Select(r => r["PrecinctID"].ToString()));
                // BudgetYear takes the batch month here. FinalAccountDetailID is non-zero only for
                // plan 1001, which is already in the batch, and plan 2003 is not offered.
                Assert.Equal(new[] { "1001:1", "2001:0", "2002:0" }, fa.BudgetPlanSearch("BudgetYear=2015-03§BudgetTitle=预算").Rows.Cast<DataRow>()
                    .Select(r => r["TaskID"] + ":" + r["FinalAccountDetailID"]));

                // The ID list may mix quoted and bare IDs and repeat a plan already attached. Plan
                // 1001 still ends up once, and each row gets department 12.
                Assert.Equal(100, fa.BudgetPlanInsert(id, "2001,'2002',1001").Code);
                Assert.Equal(new[] { "1001:12", "2001:12", "2002:12" }, fa.FinalAccountBudgetSearch(id).Rows.Cast<DataRow>()
                    .Select(r => r["BudgetPlanID"] + ":" + r["NSDepartmentID"]));

                Expect(100, "删除成功", fa.BudgetPlanDelete(id, "2001,2002"));
                Assert.Equal(1, db.Value("select count(*) from Budget_FinalAccountDetail"));
                db.Sql("update Budget_FinalAccountDetail set IsClosing = 1");
                // A closed detail row blocks removing its plan, and the row stays.
                Expect(-100, "存在已月结的预算计划，不允许删除", fa.BudgetPlanDelete(id, "1001"));
                Assert.Equal(1, db.Value("select count(*) from Budget_FinalAccountDetail"));
            }
        }

        [Fact]
        public void DeleteRefusesABatchWithAClosedPlan()
        {
            using (var db = new TestDatabase())
            {
                Load(db);
                BudgetFinalAccount fa = new BudgetFinalAccount();
                int id = AddBatch(fa, "1001,2001");
                db.Sql("update Budget_FinalAccountDetail set IsClosing = 1 where BudgetPlanID = 2001");
                // One closed plan is enough to refuse deleting the whole batch.
                Expect(-100, "存在已月结的预算计划，不允许删除", fa.Delete(id));
                Assert.Equal(1, db.Value("select count(*) from Budget_FinalAccount"));

                db.Sql("update Budget_FinalAccountDetail set IsClosing = 0");
                Expect(100, "删除成功", fa.Delete(id));
                // A successful delete removes the batch and all its detail rows.
                Assert.Equal(0, db.Value("select (select count(*) from Budget_FinalAccount) + (select count(*) from Budget_FinalAccountDetail)"));
            }
        }

        [Fact]
        public void CloseAPlan()
        {
            using (var db = new TestDatabase())
            {
                Load(db);
                BudgetFinalAccount fa = new BudgetFinalAccount();
                AddBatch(fa, "1001");
                string detail = db.Value("select ID from Budget_FinalAccountDetail").ToString();
                Expect(100, "验证通过", fa.FinalAccountSendValidate(detail));

                Expect(100, "月结成功", fa.RealFinalAccount(detail));
                // the plan's budget, and the month's real money of its precincts' approved plans
                Assert.Equal(new[] { "600101|物业费收入|1|1000.00|850.00|0.00|1,2|1", "6601|管理费用|0|300.00|0.00|0.00||0" }, fa.GetFinalAccountCalcDetail(long.Parse(detail)).Rows.Cast<DataRow>()
                    .Select(r => string.Join("|", r["SubjectCode"], r["SubjectName"], r["IsOnMonth"], (decimal)r["M3PreMoney"], (decimal)r["M3RealMoney"], (decimal)r["M2RealMoney"], r["ChargeItemIDList"], r["IsPreChargeSubject"])));
                // Closing records precincts 501 and 502 against the detail row.
                Assert.Equal("501,502", string.Join(",", db.Rows("select PrecinctID from Budget_FinalAccountDetailPrecinct order by PrecinctID").Rows.Cast<DataRow>().Select(r => r[0])));
                Assert.Equal(1, db.Value("select IsClosing from Budget_FinalAccountDetail"));
                // Once closed, both validation and a second close are refused.
                Expect(-100, "此预算计划已月结", fa.FinalAccountSendValidate(detail));
                Expect(-100, "此预算计划已月结", fa.RealFinalAccount(detail));
            }
        }

        [Fact]
        public void CheckAndUndoAClose()
        {
            using (var db = new TestDatabase())
            {
                Load(db);
                BudgetFinalAccount fa = new BudgetFinalAccount();
                AddBatch(fa, "1001");
                string detail = db.Value("select ID from Budget_FinalAccountDetail").ToString();
                // Checking is refused until the row is closed.
                Expect(-100, "此预算计划未月结", fa.CheckFinalAccountCalc(detail, 1));
                Assert.Equal(100, fa.RealFinalAccount(detail).Code);

                Expect(100, "审核成功", fa.CheckFinalAccountCalc(detail, 1));
                // A checked row cannot be undone until it is unchecked with flag 0.
                Expect(-100, "此预算计划已审核", fa.UnDoFinalAccountCalc(detail));
                Expect(100, "取消审核成功", fa.CheckFinalAccountCalc(detail, 0));
                Expect(100, "撤销成功", fa.UnDoFinalAccountCalc(detail));
                // Undo clears the closing and check flags and removes the subject and precinct
                // rows that the close wrote.
                Assert.Equal("0|0|0|0", db.Value("select convert(varchar, IsClosing) + '|' + convert(varchar, IsCheck) + '|' + convert(varchar, (select count(*) from Budget_FinalAccountDetailSubject))"
                    + " + '|' + convert(varchar, (select count(*) from Budget_FinalAccountDetailPrecinct)) from Budget_FinalAccountDetail"));
            }
        }
    }
}
