/*
 * Exercises BudgetDetail's ledger lookups, grid strings and money calculator, BudgetDetailDAO's
 * reports and procedures, the UfidaSubject chart editor and tree, and FileWriter. Load seeds the
 * Rows script: two 2024 plans in departments 5 and 6, the 2024 chart plus a 2023 copy and a
 * year-less copy of the same codes, and detail rows whose monthly figures the tests trace through.
 * Through the static using, the tests read BudgetDetail settings such as NeedApplyFirst and
 * IsCanReportQuarter directly and assign subjectPreControl. The helpers turn lists, tables,
 * '§'/'∝' grid strings and {Key:value} snapshots into arrays and dictionaries for comparison.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using static BudgetManageLib.BudgetDetail;

namespace BudgetManageLib.Tests
{
    /// <summary>The ledger's page calls, the availability calculator, the budget reports, the subject chart and the log file.</summary>
    public class BudgetDetailReportsTests
    {
        // Plan 100 (department 5, approved) and 101 (department 6, running) of 2024; the 2024 chart, a 2023 chart and the year-less chart.
        const string Rows = @"
insert into BPMInstTasks(TaskID, State) values(100, 'Approved'), (101, 'Running')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName) values(100, 2024, 'ObtelixOU://5-abc', 'Finance')
insert into Budget_BudgetPlan(TaskID, BudgetYear, DepartmentID, DepartmentName) values(101, 2024, 'ObtelixOU://6-def', 'Office')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, Direction, Layer, ParentCode, IsLeaf, OnYear, IsSonCanCall, IsPurchaseSubject, ChargeType, ReportSlidingPercent) values
 ('6601', 'Admin', 1, 1, '', 0, '2024', 0, 0, 0, 0), ('660101', 'Office', 1, 2, '6601', 1, '2024', 1, 0, 0, 10),
 ('660102', 'Travel', 1, 2, '6601', 1, '2024', 1, 1, 1, 0), ('6001', 'Sales', 0, 1, '', 1, '2024', 0, 0, 1, 0),
 ('6601', 'Admin', 1, 1, '', 0, '2023', 0, 0, 0, 0), ('660101', 'Office', 1, 2, '6601', 1, '2023', 0, 0, 0, 0),
 ('6601', 'Admin', 1, 1, '', 0, '', 0, 0, 0, 0), ('660101', 'Office', 1, 2, '6601', 1, '', 0, 0, 0, 0),
 ('660102', 'Travel', 1, 2, '6601', 1, '', 0, 0, 0, 0), ('6001', 'Sales', 0, 1, '', 1, '', 0, 0, 0, 0)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M1MoneyPre, M2MoneyPre, M3MoneyPre, M4MoneyPre, M5MoneyPre, MonthAllPre, M1RetainedMoney,
 M1MoneyReal, M2MoneyReal, M4MoneyReal, M1ReportingFreeze, M5ReportingFreeze, M1ApplyedMoney, M4ApplyedMoney, M5ApplyFreeze, M5AdjustMoney, M2CallBrotherMoney, Remark)
 values(100, '660101', 100, 100, 100, 100, 100, 500, 100, 30, 20, 40, 5, 7, 60, 50, 11, -13, 3, '备注')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M1MoneyPre, M2MoneyPre, MonthAllPre, M1MoneyReal, M3BudgetingFreeze) values(100, '660102', 200, 200, 400, 50, 1)
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M1MoneyPre, MonthAllPre, M1MoneyReal) values(100, '6601', 300, 900, 80), (100, '6001', 1000, 1000, 400), (101, '660101', 70, 70, 0)";

        /// <summary>
        /// The caller owns the returned database and disposes of it in a using block.
        /// </summary>
        static TestDatabase Load()
        {
            TestDatabase db = new TestDatabase();
            db.Sql(Rows);
            return db;
        }

        static string[] Codes(IEnumerable<BudgetDetailDTO> list)
        {
            return list.Select(d => d.SubjectCode).ToArray();
        }

        static string[] Codes(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(r => r["SubjectCode"].ToString()).ToArray();
        }

        static decimal Dec(object value)
        {
            // The invariant culture reads '.' as the decimal point whatever the machine's culture.
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        // a subject's grid row from the third column on, as numbers (-1 for text)
        static decimal[] GridRow(string grid, string code)
        {
            // Rows are split on '§' and fields on '∝'. Single throws if the code is missing or
            // appears twice.
            string[] cols = grid.Split('§').Select(r => r.Split('∝')).Single(r => r[0] == code);
            // Skips the code and name columns. Empty cells and the remark text become -1 so
            // positions stay aligned, e.g. 660101's PreMoney row gives five months of 100, seven
            // zeros, the 500 total, -1 and two zeros.
            return cols.Skip(2).Select(c => c == "" || c == "备注" ? -1M : decimal.Parse(c, CultureInfo.InvariantCulture)).ToArray();
        }

        // the snapshots' {Key:value,...}
        static Dictionary<string, decimal> Json(string text)
        {
            // Splits on ',' and ':' and drops SubjectCode, so it suits only flat snapshots whose
            // values hold no commas. Quotes around values are trimmed before parsing.
            return text.Trim('{', '}').Split(',').Select(p => p.Split(':')).Where(p => p[0] != "SubjectCode")
                .ToDictionary(p => p[0], p => decimal.Parse(p[1].Trim('\''), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void LedgerLookupsAndGridStringsKeepToThePlanAndItsYear()
        {
            using (TestDatabase db = Load())
            {
                // Plan 102 is rejected but uses 660101. CountByYearAndSubject still gives 2,
                // counting plans 100 and 101 only.
                db.Sql("insert into BPMInstTasks(TaskID, State) values(102, 'Rejected') insert into Budget_BudgetPlan(TaskID, BudgetYear) values(102, 2024) insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode) values(102, '660101')");
                BudgetDetail bd = new BudgetDetail();
                Assert.Equal(new[] { "6601", "660101", "660102", "6001" }, Codes(bd.FindByBudgetPlanID("100")));
                // The ForSum lookup leaves out 6601, the only non-leaf subject of plan 100.
                Assert.Equal(new[] { "660101", "660102", "6001" }, Codes(bd.FindByBudgetPlanIDForSum("100")));
                Assert.Equal(Codes(bd.FindByBudgetPlanID("100")), Codes(bd.FindFullInfoByPlanID("100")));
                BudgetDetailDTO office = bd.FindByCodeAndBudgetPlan(100, "660101");
                Assert.Equal(40M, office.M4MoneyReal);
                Assert.Equal(new[] { "6601", "660101" }, Codes(bd.FindListByLikeCodeAndBudgetPlan(100, "6601", 0)));
                // A comma list selects exactly the listed codes.
                Assert.Equal(new[] { "660101", "6001" }, Codes(bd.FindListByLikeCodeAndBudgetPlan(100, "660101,6001", 0)));
                Assert.Single(bd.FindListByLikeCodeAndBudgetPlan(100, "", 1));
                Assert.Equal(new[] { "6001" }, Codes(bd.FindListByLikeCodeAndBudgetPlan(100, "", 0, "1")));
                Assert.Equal(new[] { "660101", "660102" }, Codes(bd.FindByParentCodeAndBudgetPlan("100", "6601")));
                // the parent and its children of the plan's year only, not the 2023 and year-less 660101
                Assert.Equal(new[] { "6601", "660101", "660102" }, Codes(bd.FindByParentCodeAndBudgetPlanIsContailSelf("100", "6601")));
                Assert.Equal(new[] { "660101" }, Codes(bd.FindByParentCodeAndBudgetPlanIsContailSelf("100", "66", "660101", "0")));
                Assert.Equal(new[] { "660101", "660102" }, Codes(bd.FindChildSubject("100", "6601")));
                // 660102 is dropped because it is the seeded purchase subject.
                Assert.Equal(new[] { "660101" }, Codes(bd.FindChildSubjectButPurchaseSubject("100", "6601")));
                Assert.Equal(new[] { "660101" }, Codes(bd.FindChildSubjectForMarket("100", "6601")));
                Assert.Equal(2, bd.CountByYearAndSubject(2024, "660101"));

                string pre = bd.GetDetailStrByBudgetPlanID("100", BudgetManageGlobal.BudgetDetailType.PreMoney);
                Assert.Equal(new[] { 100M, 100, 100, 100, 100, 0, 0, 0, 0, 0, 0, 0, 500, -1, 0, 0 }, GridRow(pre, "660101"));
                // In the All grid, the 500 total at position 12 is followed by the monthly actuals
                // 30, 20, 0 and 40.
                Assert.Equal(new[] { 500M, 30, 20, 0, 40 }, GridRow(bd.GetDetailStrByBudgetPlanID("100", BudgetManageGlobal.BudgetDetailType.All), "660101").Skip(12).Take(5));
                // 660102's March budgeting freeze of 1 shows at the third position.
                Assert.Equal(new[] { 0M, 0, 1, 0 }, GridRow(bd.GetFreezeStrByBudgetPlanID("100"), "660102").Take(4));
                // lowest values: used + reimbursement frozen per month
                Assert.Equal(new[] { 35M, 20, 0, 40, 7, 0 }, GridRow(bd.GetCanModifyStrByBudgetPlanID("100"), "660101").Take(6));
            }
        }

        /// <summary>
        /// With no System_ParamValue rows, apply-first and quarter mode are off and both "prev"
        /// flags are true.
        /// </summary>
        [Fact]
        public void CalculatorAccumulatesTheYearByDefault()
        {
            using (TestDatabase db = Load())
            {
                BudgetDetail bd = new BudgetDetail();
                Assert.False(NeedApplyFirst.Value);
                Assert.False(IsCanReportQuarter.Value);
                Assert.True(bd.GetIsCanModifyPrev());
                Assert.True(bd.GetIsCanReportPrev());
                Assert.Equal(1, bd.GetIsCanReportPrevQuarter());
                BudgetDetailDTO office = bd.FindByCodeAndBudgetPlan(100, "660101");
                // Budget 500 plus May's adjustment of -13, less applied 60 + 50 and apply-frozen
                // 11, gives 366.
                Assert.Equal(366M, GetCanApplyMoney(5, office, true));
                Assert.Equal(5M, GetCanReportMoneyByApply(13, office, true));

                // pre 500 + sliding (500 - 13) * 10% - real 90 - reimbursement freeze 12 - adjust 13 - sisters 3
                Dictionary<string, decimal> json = Json(bd.GetMoneyDetailJsonBySubjectCode(100, "660101", 5, 0));
                Assert.Equal(430.70M, json["YearCanReport"]);
                // CurrMonthPre is May's budget alone.
                Assert.Equal(100M, json["CurrMonthPre"]);
                // a reimbursement may not use earlier months: May alone, 100 + 8.7 - 7 - 13
                Assert.Equal(88.70M, Json(bd.GetMoneyDetailJsonBySubjectCode(100, "660101", 5, 1))["PrevMonthCanReport"]);
                db.Sql("update Wygl_Charge_UfidaSubject set IsSonCanCall = 1 where SubjectCode = '6601'");
                // With the parent's IsSonCanCall set, the calculated year figure becomes 350.
                Assert.Equal(350M, Json(bd.GetMoneyDetailJsonBySubjectCode(100, "660101", 5, 0))["YearCanReportByCalc"]);

                json = Json(bd.GetSubjectExpensesMoneyJsonBySubjectCode(100, "660101", 5));
                // Each month's actuals, with the 90 total as the expenses that can be made.
                Assert.Equal(new[] { 30M, 20, 0, 40, 0, 90 }, new[] { "M1", "M2", "M3", "M4", "M5", "CanExpensesMoney" }.Select(k => json[k]));
                Assert.Equal(90M, Json(bd.GetSubjectPaymentMoneyJsonBySubjectCode(100, "660101", 5))["CanPaymentMoney"]);
                // leaf subjects: income 6001 600, expenses 660101 430.70 and 660102 350
                Assert.Equal(-180.70M, decimal.Parse(bd.GetMoneyDetailByPlanID("100"), CultureInfo.InvariantCulture));
            }
        }

        [Fact]
        public void CalculatorInQuarterModeSumsFromTheQuarterStartExceptIncomeAndExpenseSubjects()
        {
            using (TestDatabase db = Load())
            {
                // These two 3032 values switch quarter mode on and make GetIsCanReportPrevQuarter
                // return 2. Subject 6401 has budget in January to May and actuals from February.
                db.Sql(@"insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('3032', '1', '2'), ('3032', '2', '1')
insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, Direction, Layer, ParentCode, IsLeaf, OnYear) values('6401', '营业成本', 1, 1, '', 1, '2024')
insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M1MoneyPre, M2MoneyPre, M4MoneyPre, M5MoneyPre, M2MoneyReal, M4MoneyReal, M5MoneyReal) values(100, '6401', 100, 100, 100, 100, 10, 20, 5)");
                BudgetDetail bd = new BudgetDetail();
                Assert.True(IsCanReportQuarter.Value);
                Assert.Equal(2, bd.GetIsCanReportPrevQuarter());
                Assert.False(bd.GetIsCanModifyPrev());
                // The result is the number of months before the month's quarter starts: 3 gives 0,
                // 4 gives 3, 12 gives 9.
                Assert.Equal(new[] { 0, 3, 6, 9 }, new[] { 3, 4, 7, 12 }.Select(GetMonthSeqOfQuarter));
                BudgetDetailDTO cost = bd.FindByCodeAndBudgetPlan(100, "6401");
                // April and May: 200 - 25
                Assert.Equal(175M, GetCanReportMoney(5, cost, true));
                // 6601 subjects use from January
                Assert.Equal(90M, GetMonthRealMoney(5, bd.FindByCodeAndBudgetPlan(100, "660101"), true));
                // Setting 3032/1 to 1 turns both report-prev settings off.
                db.Sql("update System_ParamValue set ParamValue = '1' where ParamTypeID = '3032' and ParamValueID = '1'");
                Assert.False(bd.GetIsCanReportPrev());
                Assert.Equal(0, bd.GetIsCanReportPrevQuarter());
            }
        }

        [Fact]
        public void CalculatorSumsOneTimeSubjectsFromJanuaryForASingleMonth()
        {
            using (TestDatabase db = Load())
            {
                // 600105 is a leaf under 6001 with January and March budgets, January actuals and
                // February applications.
                db.Sql("insert into Wygl_Charge_UfidaSubject(SubjectCode, SubjectName, Layer, ParentCode, IsLeaf, OnYear) values('600105', '半年收入', 2, '6001', 1, '2024') "
                    + "insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode, M1MoneyPre, M3MoneyPre, M1MoneyReal, M2ApplyedMoney) values(100, '600105', 100, 50, 30, 20)");
                BudgetDetail bd = new BudgetDetail();
                BudgetDetailDTO half = bd.FindByCodeAndBudgetPlan(100, "600105");
                // January 100 + March 50 = 150, although the cumulative flag is false.
                Assert.Equal(150M, GetMonthPreMoney(3, half, false));
                // 150 less the 20 applied; the 30 actual is not deducted.
                Assert.Equal(130M, GetCanApplyMoney(3, half, false));
                BudgetDetailDTO office = bd.FindByCodeAndBudgetPlan(100, "660101");
                Assert.Equal(100M, GetMonthPreMoney(5, office, false, "660101"));
                subjectPreControl = "6601";
                // subjectPreControl is static, so this assignment stays in effect after the test.
                // It makes 660101 sum January to May: 5 × 100 = 500.
                Assert.Equal(500M, GetMonthPreMoney(5, office, false, "660101"));
                // Reimbursement freezes 5 in January and 7 in May add to 12.
                Assert.Equal(12M, GetMonthReportFreezeMoney(5, office, false));
            }
        }

        [Fact]
        public void CalculatorWithApplyFirstReportsOnlyWhatWasApplied()
        {
            using (TestDatabase db = Load())
            {
                // Parameter 30320005 set to 1 turns NeedApplyFirst on.
                db.Sql("insert into System_ParamValue(ParamTypeID, ParamValueID, ParamValue) values('30320005', '1', '1')");
                BudgetDetail bd = new BudgetDetail();
                Assert.True(NeedApplyFirst.Value);
                BudgetDetailDTO office = bd.FindByCodeAndBudgetPlan(100, "660101");
                // applied 110 - used 90 - reimbursement frozen 12
                Assert.Equal(8M, GetCanReportMoney(13, office, true));
                // The lower bound for May is May's apply freeze of 11.
                Assert.Equal(11M, bd.GetLowerModifyValue(5, office));
                Dictionary<string, decimal> json = Json(bd.GetMoneyDetailJsonBySubjectCode(100, "660101", 5, 0));
                Assert.Equal(1M, json["NeedApplyFirst"]);
                Assert.Equal(8M, json["YearCanReport"]);
                // The can-modify row now uses applied plus apply-frozen per month: 60, 0, 0, 50
                // and 11.
                Assert.Equal(new[] { 60M, 0, 0, 50, 11 }, GridRow(bd.GetCanModifyStrByBudgetPlanID("100"), "660101").Take(5));
                // Income 6001 is applied 0 less real 400, 660101 gives 8, and 660102 gives 0 - 50:
                // -400 - 8 + 50 = -358.
                Assert.Equal(-358M, decimal.Parse(bd.GetMoneyDetailByPlanID("100"), CultureInfo.InvariantCulture));
            }
        }

        [Fact]
        public void BudgetReportsSumThePlansOfTheYearAndDepartments()
        {
            using (TestDatabase db = Load())
            {
                // User 1 gets department 5, the department of plan 100.
                db.Sql("insert into System_UserDepartmentRight(UserID, DepartmentID) values(1, 5)");
                BudgetDetail bd = new BudgetDetail();
                DataTable dt = bd.Summary(2024, "5", 4);
                Assert.Equal(new[] { "6601", "660101", "660102", "6001" }, Codes(dt));
                // Asking for layer 1 keeps only the top subjects.
                Assert.Equal(new[] { "6601", "6001" }, Codes(bd.Summary(2024, "", 1)));
                Assert.Equal(500M, Dec(bd.Summary(2024, "", 4, "All").Rows[1]["MonthAllPre"]));
                Assert.Equal(40M, Dec(bd.Summary(100L).Rows[1]["M4MoneyReal"]));
                dt = bd.SummaryByDepartment(2024, "", "1", "2", 4, "All");
                // Months 1 to 2 per department: plan 101's January 70, then plan 100's 100 + 100 =
                // 200.
                Assert.Equal(new[] { 70M, 200M }, dt.Select("SubjectCode='660101'", "DepartmentID desc").Select(r => Dec(r["MoneyPre"])));
                // The total row named 合计 adds both departments over months 1 to 5: 500 + 70.
                Assert.Equal(570M, Dec(bd.SummaryByDepartmentV(2024, "", "1", "5", 4, "All").Select("SubjectCode='660101' and DepartmentName='合计'").Single()["MoneyPre"]));
                dt = new BudgetDetailDAO().ApplyedMoenySummary(2024, "5", 4);
                // Budget less applied per month: 100 - 60 = 40, 100, 100 and 100 - 50 = 50.
                Assert.Equal(new[] { 40M, 100M, 100M, 50M }, new[] { 1, 2, 3, 4 }.Select(m => Dec(dt.Rows[1]["M" + m + "PreApplyedDiff"])));
                Assert.Equal(40M, Dec(new BudgetDetailDAO().ApplyedMoenySummary(2024, "", 4).Rows[1]["M1PreApplyedDiff"]));

                // procedures: year totals of leaf subjects, income (6001) against expenses (Direction 1)
                BudgetDetailDAO dao = new BudgetDetailDAO();
                DataRow row = dao.GetDepartIncomeAndPay("5", 2024).Rows.Cast<DataRow>().Single();
                // Real income 400 and leaf expense budget 500 + 400 = 900. Profit pre is 1000 -
                // 900 = 100, profit real is 400 - (90 + 50) = 260, 140 / 900 = 0.1556 and 260 /
                // 100 = 2.6.
                Assert.Equal(new[] { 400M, 900, 100, 260, 0.1556M, 2.6M },
                    new[] { "TotalIncomeReal", "TotalPayPre", "TotalProfitPre", "TotalProfitReal", "PayPercent", "ProfitPercent" }.Select(c => Dec(row[c])));
                dt = dao.GetSubjectTotalDetail("", 2024);
                Assert.Equal(new[] { 500M, 90, 12, 110, 11 }, new[] { "TotalMoneyPre", "TotalMoneyReal", "TotalReportingFreeze", "TotalApplyedMoney", "TotalApplyFreeze" }.Select(c => Dec(dt.Rows[1][c])));
                // Passing plan 100 restricts the totals to that plan's four subjects.
                Assert.Equal(4, dao.GetSubjectTotalDetail("5", 2024, "100").Rows.Count);
                dt = bd.GetBudgetExpenseReport(2024, "1", "1", "5,6", 4, "");
                // January across departments 5 and 6: 100 + 70 = 170 budget, 30 used, 5 frozen,
                // and 170 - 30 - 5 = 135 left.
                Assert.Equal(new[] { 170M, 30, 5, 135 }, new[] { "MoneyPre", "MoneyReal", "ReportingFreeze", "Balance" }.Select(c => Dec(dt.Rows[1][c])));
                Assert.Equal(new[] { "6601", "6001" }, Codes(bd.GetBudgetExpenseReport(2024, "2", "4", "", 1, "Approved")));
                // Only running plan 101 holds a row, and that row is for 660101.
                Assert.Equal(new[] { "660101" }, Codes(bd.GetBudgetExpenseReport(2024, "1", "12", "", 4, "Running")));
            }
        }

        [Fact]
        public void SubjectChartIsKeptPerYearAndUsedSubjectsStay()
        {
            using (TestDatabase db = Load())
            {
                // The current year is used, and the tree below is built for the same year.
                string year = DateTime.Now.Year.ToString();
                List<UfidaSubjectDTO> chart = new List<UfidaSubjectDTO>
                {
                    new UfidaSubjectDTO { SubjectCode = "5001", SubjectName = "生产成本", Direction = 1, Layer = 1, ParentCode = "" },
                    new UfidaSubjectDTO { SubjectCode = "500101", SubjectName = "直接材料", Direction = 1, Layer = 2, ParentCode = "5001", IsLeaf = true }
                };
                Assert.True(UfidaSubject.BatchAdd(chart, false, year));
                // After both calls the year holds each code once.
                Assert.True(UfidaSubject.BatchAdd(chart, true, year));
                // a name longer than the column's 200: the year's chart stays as it was
                UfidaSubjectDTO longName = new UfidaSubjectDTO { SubjectCode = "500102", SubjectName = string.Concat(Enumerable.Repeat("直接人工", 51)), Layer = 2, ParentCode = "5001" };
                Assert.False(UfidaSubject.BatchAdd(new List<UfidaSubjectDTO> { chart[0], longName }, true, year));
                Assert.Equal(new[] { "5001", "500101" }, Codes(db.Rows("select SubjectCode from Wygl_Charge_UfidaSubject where OnYear = '" + year + "' order by ID")));
                chart[1].SubjectName = "材料";
                chart[1].Direction = 0;
                Assert.True(UfidaSubject.BatchUpdate(new List<UfidaSubjectDTO> { chart[1] }, year));
                Assert.Equal("材料|0", db.Value("select SubjectName + '|' + convert(varchar, Direction) from Wygl_Charge_UfidaSubject where SubjectCode = '500101'"));

                UfidaSubjectTree tree = new UfidaSubjectTree(int.Parse(year));
                // Only the layer-1 subject hangs from the root.
                Assert.Equal(new[] { "5001" }, tree.Root.Childs.Select(c => c.SubjectCode));
                Assert.Equal("材料", tree.findById("500101").SubjectName);
                Assert.Equal("5001", tree.findParentById("500101").SubjectCode);

                db.Sql("insert into BPMInstTasks(TaskID, State) values(200, 'Running') insert into Budget_BudgetPlan(TaskID, BudgetYear) values(200, " + year + ") insert into Budget_BudgetDetail(BudgetPlanID, SubjectCode) values(200, '500101')");
                // 500101 is in plan 200, so it refuses; deleting 5001 returns "" and leaves its
                // child in place.
                Assert.Equal("该科目不能删除!", UfidaSubject.Del("500101", year));
                Assert.Equal("", UfidaSubject.Del("5001", year));
                Assert.Equal("该科目不能删除!", UfidaSubject.Del("660101", "2024")); // in plan 100 of 2024
                Assert.Equal(new[] { "500101" }, Codes(db.Rows("select SubjectCode from Wygl_Charge_UfidaSubject where OnYear = '" + year + "'")));
                // DelAll clears the year-less chart but keeps the 2023 rows.
                Assert.True(UfidaSubject.DelAll());
                Assert.Equal(0M, Dec(db.Value("select count(*) from Wygl_Charge_UfidaSubject where OnYear = ''")));
                Assert.Equal(2M, Dec(db.Value("select count(*) from Wygl_Charge_UfidaSubject where OnYear = '2023'")));
            }
        }

        [Fact]
        public void FileWriterAppendsALineToItsLog()
        {
            string cwd = Environment.CurrentDirectory;
            // A fresh temporary directory becomes the current one, so the log is the only file
            // found there.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                FileWriter.WriterFile("first");
                FileWriter.WriterFile("second");
                string log = Directory.GetFiles(".").Single();
                Assert.EndsWith("Log.txt", log);
                // A second call appends rather than overwrites.
                Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(log));
            }
            finally
            {
                // The directory is deleted before the old current directory is restored, so the
                // deletion takes the temporary folder, not the caller's.
                Directory.Delete(Environment.CurrentDirectory, true);
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
