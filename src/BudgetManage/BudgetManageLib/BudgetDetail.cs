/*
 * Reads the budget-detail rows of a plan, turns them into DTO lists, "∝"/"§"-delimited strings or
 * object-literal strings, and works out each subject's money figures (budget, actual spend,
 * freezes, applied amounts, adjustments, sister-subject calls, what is still reportable) from the
 * DTO's monthly arrays. Instance methods query through BudgetDetailDAO and related DAOs, map rows
 * with RowToObj, and pass the DTOs to the static GetMonth*Money helpers. Most of those helpers
 * apply one window rule: month 13 means the whole year, addPrevMonth chooses a cumulative or
 * single-month figure, and the quarter switch narrows cumulative sums to quarter-to-date. Three
 * static values read from system parameters (subjectPreControl, IsCanReportQuarter and
 * NeedApplyFirst) are kept for the whole process and steer every calculation.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using COSystemLib.Base;
using System.Web;
using BudgetManageLib.enums;
namespace BudgetManageLib
{

    /// <summary>
    /// 单个逻辑
    /// </summary>
    public class BudgetDetail
    {
        /// <summary>
        /// Read once when the class is first used, from system parameter ("30321506", "2") through
        /// CNullToStr. A subject whose code starts with this prefix is treated like the fixed
        /// prevControlSubject codes in the helpers below. It is a public static field, so assigning
        /// it changes every later calculation in the process.
        /// </summary>
        static public string subjectPreControl = PublicFuction.CNullToStr(new COSystemLib.Ado.SystemParamValue().getParamValue("30321506", "2"));
        /// <summary>
        /// Lazy caches behind the two properties below, where null means not loaded yet. Because
        /// they are static, one loaded value is shared by every BudgetDetail instance and every
        /// thread.
        /// </summary>
        private static bool? isCanReportQuarter;
        private static bool? needApplyFirst;
        /// <summary>
        /// True when parameter ("3032", "1") equals "2". The value loads on first get and is then
        /// kept. Assigning through the setter overrides it for the whole process, and assigning
        /// null makes the next get read the parameter again. When true, cumulative month sums start
        /// at the quarter's first month instead of January, except for the subjects each helper
        /// exempts.
        /// </summary>
        public static bool? IsCanReportQuarter
        {
            get
            {
                if (isCanReportQuarter == null)
                {
                    // string.Equals is an exact ordinal comparison, so only the text "2" turns the
                    // quarter window on. Any other text leaves it false.
                    isCanReportQuarter = new COSystemLib.Ado.SystemParamValue().getParamValue("3032", "1").Equals("2");
                }
                return isCanReportQuarter;
            }
            set { isCanReportQuarter = value; }
        }

        /// <summary>
        /// True when parameter ("30320005", "1") equals "1". It loads, caches and can be overridden
        /// the same way as IsCanReportQuarter. It selects the formula in GetLowerModifyValue and
        /// GetCanReportMoney. When set, committed and reportable money are measured against applied
        /// amounts rather than against the budget.
        /// </summary>
        public static bool? NeedApplyFirst
        {
            get
            {
                if (needApplyFirst == null)
                {
                    needApplyFirst = new COSystemLib.Ado.SystemParamValue().getParamValue("30320005", "1").Equals("1");
                }
                return needApplyFirst;
            }
            set { needApplyFirst = value; }
        } 
        /// <summary>
        /// Maps each row returned by the DAO's FindByLikeCodeAndBudgetPlanButPurchaseSubject into a
        /// DTO and keeps the DAO's row order. chargeType is passed through unchanged, and any
        /// filtering by it happens in the DAO. An empty table gives an empty list, not null.
        /// </summary>
        public List<BudgetDetailDTO> FindListByLikeCodeAndBudgetPlan(int budgetPlanID, String subjectCode,int topCount,string chargeType)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            DataTable dt = bgDetailDao.FindByLikeCodeAndBudgetPlanButPurchaseSubject(budgetPlanID,subjectCode, topCount, chargeType);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    BudgetDetailDTO budgetDetail = bgDetailDao.RowToObj(dt.Rows[i]);
                    // Overwrites BudgetPlanID with the argument, so every DTO carries the plan it
                    // was requested for, whatever RowToObj filled in.
                    budgetDetail.BudgetPlanID = budgetPlanID;
                    budgetDetailDtoList.Add(budgetDetail);
                }
            }
            return budgetDetailDtoList;
        }
        /// <summary>
        /// Same mapping as the overload above, but calls the DAO overload without a charge type.
        /// GetCanModifyStrByBudgetPlanID calls it with an empty code and topCount 0 to get the
        /// subjects it serializes.
        /// </summary>
        public List<BudgetDetailDTO> FindListByLikeCodeAndBudgetPlan(int budgetPlanID, String subjectCode,int topCount)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            DataTable dt = bgDetailDao.FindByLikeCodeAndBudgetPlanButPurchaseSubject(budgetPlanID, subjectCode, topCount);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    BudgetDetailDTO budgetDetail = bgDetailDao.RowToObj(dt.Rows[i]);
                    budgetDetail.BudgetPlanID = budgetPlanID;
                    budgetDetailDtoList.Add(budgetDetail);
                }
            }
            return budgetDetailDtoList;
        }
        /// <summary>
        /// Returns the matching row as a DTO only when the DAO returns exactly one row. A null
        /// table, zero rows or several rows all give a newly constructed BudgetDetailDTO instead of
        /// null, so callers get the DTO's default state and cannot detect a missing subject by a
        /// null test. Unlike the list methods, this one does not assign BudgetPlanID.
        /// </summary>
        public BudgetDetailDTO FindByCodeAndBudgetPlan(int budgetPlanID, String subjectCode)
        {
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            DataTable dt = bgDetailDao.FindByCodeAndBudgetPlan(budgetPlanID, subjectCode);
            BudgetDetailDTO bgDetail = new BudgetDetailDTO();
            if (dt != null && dt.Rows.Count == 1)
            {
                bgDetail = bgDetailDao.RowToObj(dt.Rows[0]);
            }
            return bgDetail;
        }

        /// <summary>
        /// 根据计划ID查找预算详细信息
        /// </summary>
        /// <param name="planID"></param>
        /// <returns></returns>
        public List<BudgetDetailDTO> FindByBudgetPlanID(String planID)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            // Convert.ToInt32 throws FormatException for non-numeric text and OverflowException
            // outside the int range. A null string converts to 0. The same holds wherever a string
            // plan id is converted below.
            int bgPlanId = Convert.ToInt32(planID);
            DataTable dt = bgDetailDao.FindByBudgetPlanID(bgPlanId);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    BudgetDetailDTO budgetDetail = bgDetailDao.RowToObj(dt.Rows[i]);
                    budgetDetail.BudgetPlanID = bgPlanId;
                    budgetDetailDtoList.Add(budgetDetail);
                }
            }
            return budgetDetailDtoList;
        }

        /// <summary>
        /// Runs the same DAO query as FindByBudgetPlanID, but maps only the rows whose IsLeaf
        /// column equals 1. GetMoneyDetailByPlanID totals over this list.
        /// </summary>
        public List<BudgetDetailDTO> FindByBudgetPlanIDForSum(String planID)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            int bgPlanId = Convert.ToInt32(planID);
            DataTable dt = bgDetailDao.FindByBudgetPlanID(bgPlanId);
            if (dt.Rows.Count > 0)
            {
                // The filter is evaluated by DataTable.Select on the rows already loaded, so no
                // second database query runs.
                DataRow[] drs = dt.Select("IsLeaf=1");
                for (int i = 0; i < drs.Length; i++)
                {
                    BudgetDetailDTO budgetDetail = bgDetailDao.RowToObj(drs[i]);
                    budgetDetail.BudgetPlanID = bgPlanId;
                    budgetDetailDtoList.Add(budgetDetail);
                }
            }
            return budgetDetailDtoList;
        }

        /// <summary>
        /// 根据计划ID '和科目父编码'查找预算详细信息
        /// </summary>
        /// <param name="planID"></param>
        /// <param name="parentCode"></param>
        /// <returns></returns>
        public List<BudgetDetailDTO> FindByParentCodeAndBudgetPlan(String planID, String parentCode)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            int bgPlanId = Convert.ToInt32(planID);
            DataTable dt = bgDetailDao.FindByParentCodeAndBudgetPlan(bgPlanId, parentCode);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    BudgetDetailDTO budgetDetail = bgDetailDao.RowToObj(dt.Rows[i]);
                    budgetDetail.BudgetPlanID = bgPlanId;
                    budgetDetailDtoList.Add(budgetDetail);
                }
            }
            return budgetDetailDtoList;
        }


        /// <summary>
        /// 根据计划ID '和科目父编码'查找预算详细信息(包括本身)
        /// </summary>
        /// <param name="planID"></param>
        /// <param name="parentCode"></param>
        /// <returns></returns>
        public List<BudgetDetailDTO> FindByParentCodeAndBudgetPlanIsContailSelf(String planID, String parentCode)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            int bgPlanId = Convert.ToInt32(planID);
            DataTable dt = bgDetailDao.FindByParentCodeAndBudgetPlanIsContailSelf(bgPlanId, parentCode);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    BudgetDetailDTO budgetDetail = bgDetailDao.RowToObj(dt.Rows[i]);
                    budgetDetail.BudgetPlanID = bgPlanId;
                    budgetDetailDtoList.Add(budgetDetail);
                }
            }
            return budgetDetailDtoList;
        }

        /// <summary>
        /// 根据计划ID '和科目父编码'查找预算详细信息(包括本身)
        /// </summary>
        /// <param name="planID"></param>
        /// <param name="parentCode"></param>
        /// <returns></returns>
        public List<BudgetDetailDTO> FindByParentCodeAndBudgetPlanIsContailSelf(String planID, String parentCode, String parentCode2, String parentCode3)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            int bgPlanId = Convert.ToInt32(planID);
            DataTable dt = bgDetailDao.FindByParentCodeAndBudgetPlanIsContailSelf(bgPlanId, parentCode, parentCode2, parentCode3);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    BudgetDetailDTO budgetDetail = bgDetailDao.RowToObj(dt.Rows[i]);
                    budgetDetail.BudgetPlanID = bgPlanId;
                    budgetDetailDtoList.Add(budgetDetail);
                }
            }
            return budgetDetailDtoList;
        }


        /// <summary>
        /// 根据预算ID 得到原预算数据字符串
        /// </summary>
        /// <param name="planID"></param>
        /// <returns></returns>
        public String GetDetailStrByBudgetPlanID(String planID, BudgetManageGlobal.BudgetDetailType detailType)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            int bgPlanId = Convert.ToInt32(planID);
            DataTable dt = bgDetailDao.FindByBudgetPlanID(bgPlanId);
            StringBuilder sb = new StringBuilder();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    sb.Append(dt.Rows[i]["SubjectCode"]).Append("∝");
                    sb.Append(dt.Rows[i]["SubjectCodeName"]).Append("∝");
                    //预算数
                    if (detailType == BudgetManageGlobal.BudgetDetailType.PreMoney || detailType == BudgetManageGlobal.BudgetDetailType.All)
                    {
                        sb.Append(dt.Rows[i]["M1MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M2MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M3MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M4MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M5MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M6MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M7MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M8MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M9MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M10MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M11MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["M12MoneyPre"]).Append("∝");
                        sb.Append(dt.Rows[i]["MonthAllPre"]).Append("∝");
                    }
                    //实际数
                    if (detailType == BudgetManageGlobal.BudgetDetailType.RealMoney || detailType == BudgetManageGlobal.BudgetDetailType.All)
                    {
                        sb.Append(dt.Rows[i]["M1MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M2MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M3MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M4MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M5MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M6MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M7MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M8MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M9MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M10MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M11MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["M12MoneyReal"]).Append("∝");
                        sb.Append(dt.Rows[i]["MonthAllMoneyReal"]).Append("∝");
                    }
                    sb.Append(dt.Rows[i]["Remark"]).Append("∝");
                    sb.Append(dt.Rows[i]["PrevYearValue"]).Append("∝");
                    // Each row's last field is followed by "§" instead of "∝", which is what
                    // separates rows in the output.
                    sb.Append(dt.Rows[i]["CompareToPrevYear"]).Append("§");
                }
                // Drops the final "§", so two rows come out as "A∝…§B∝…" with no trailing
                // separator. This runs only inside the row-count check, because Remove(-1, 1) on
                // an empty builder would throw. An empty plan therefore returns "".
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 根据预算ID 得到原预算冻结数据字符串
        /// </summary>
        /// <param name="planID"></param>
        /// <returns></returns>
        public String GetFreezeStrByBudgetPlanID(String planID)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            int bgPlanId = Convert.ToInt32(planID);
            DataTable dt = bgDetailDao.FindByBudgetPlanID(bgPlanId);
            StringBuilder sb = new StringBuilder();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    sb.Append(dt.Rows[i]["SubjectCode"]).Append("∝");
                    sb.Append(dt.Rows[i]["SubjectCodeName"]).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M1BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M2BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M3BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M4BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M5BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M6BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M7BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M8BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M9BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M10BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M11BudgetingFreeze"])).Append("∝");
                    sb.Append(PublicFuction.CNullToInt(dt.Rows[i]["M12BudgetingFreeze"])).Append("∝");
                    // The four zero fields keep every row at 18 fields, so this string and the
                    // PreMoney detail string split into the same columns.
                    sb.Append(0).Append("∝");
                    sb.Append(0).Append("∝");
                    sb.Append(0).Append("∝");
                    sb.Append(0).Append("§");
                }
                // Same trailing "§" removal, under the same row-count guard, as
                // GetDetailStrByBudgetPlanID.
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }


        /// <summary>
        /// 得到当前修改范围数据数组
        /// </summary>
        /// <param name="planID"></param>
        /// <returns></returns>
        public String GetCanModifyStrByBudgetPlanID(String planID)
        {
            // Produces the same 18-field "∝"/"§" layout, but each month column is
            // GetLowerModifyValue for that month and the last four fields are "0". The subject set
            // is whatever FindListByLikeCodeAndBudgetPlan returns for an empty code and topCount
            // 0.
            List<BudgetDetailDTO> budgetDetailDtoList = FindListByLikeCodeAndBudgetPlan(Convert.ToInt32(planID), "", 0);
            StringBuilder sb = new StringBuilder();
            if (budgetDetailDtoList.Count > 0)
            {
                for (int i = 0; i < budgetDetailDtoList.Count; i++)
                {
                    BudgetDetailDTO bgDetailDto = budgetDetailDtoList[i];
                    sb.Append(bgDetailDto.SubjectCode).Append("∝");
                    sb.Append(bgDetailDto.SubjectCodeName).Append("∝");
                    sb.Append(GetLowerModifyValue(1, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(2, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(3, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(4, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(5, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(6, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(7, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(8, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(9, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(10, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(11, bgDetailDto)).Append("∝");
                    sb.Append(GetLowerModifyValue(12, bgDetailDto)).Append("∝");
                    // This position holds the year total in the other layouts and is always "0"
                    // here.
                    sb.Append("0").Append("∝");
                    sb.Append("0").Append("∝");     //去年执行数 = 0
                    sb.Append("0").Append("∝");     //与去年同期比 = 0
                    sb.Append("0").Append("§");
                }
                // The trailing separator is removed only when at least one subject was written.
                // With no subjects the result is "".
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 申请OR报销能够减少的数值
        /// </summary>
        /// <param name="month"></param>
        /// <param name="budgetDetailDto"></param>
        /// <returns></returns>
        public Decimal GetLowerModifyValue(int month, BudgetDetailDTO budgetDetailDto)
        {
            // Sum of the amounts already committed in one month, as used for each month column of
            // GetCanModifyStrByBudgetPlanID. The helpers are called with addPrevMonth false, so
            // the figure is for that month alone, except that prev-controlled subjects sum January
            // through that month. Rounding uses Math.Round's default to-even rule: 120.005 becomes
            // 120.00 and 120.015 becomes 120.02.
            Decimal moneyVal;
            // The getter reloads whenever its cache is null, so .Value never sees a null here.
            if (NeedApplyFirst.Value)    //启用了冻结流程
            {
                // With the application flow, the committed amount is the month's applied amount
                // plus its application freeze.
                Decimal applyed = GetMonthApplyedMoney(month, budgetDetailDto, false);
                Decimal applyFreezed = GetMonthApplyFreezeMoney(month, budgetDetailDto, false);
                moneyVal = Math.Round(applyed + applyFreezed, 2);
            }
            else
            {
                // Without the application flow, the committed amount is the month's actual spend
                // plus its reimbursement freeze.
                Decimal real = GetMonthRealMoney(month, budgetDetailDto, false);
                Decimal reportFreezed = GetMonthReportFreezeMoney(month, budgetDetailDto, false);
                moneyVal = Math.Round(real + reportFreezed, 2);
            }
            return moneyVal;
        }

        /// <summary>
        /// Doubles every single quote, so that the value stays inside the '…' literal that the
        /// FindChildSubject* queries wrap it in. For example, ab'c becomes ab''c. A null input
        /// returns null, and string concatenation then puts nothing between the quotes.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 查询出完整的预算科目包括路径（科目名称）
        /// </summary>
        /// <param name="plan"></param>
        /// <returns></returns>
        public List<BudgetDetailDTO> FindFullInfoByPlanID(String plan)
        {
            // Builds the filter text from the plan id converted to int, so the text holds an
            // integer or the conversion throws before any query runs. The DTOs come straight from
            // RowToObj, and BudgetPlanID is not stamped on them here.
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO budgetDetailDao = new BudgetDetailDAO();
            // The plan id goes to the DAO twice: once inside the filter text and once as Query's
            // second argument.
            DataTable dt = budgetDetailDao.Query("And a.BudgetPlanID=" + Convert.ToInt32(plan), Convert.ToInt32(plan));
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    budgetDetailDtoList.Add(budgetDetailDao.RowToObj(dt.Rows[i]));
                }
            }
            return budgetDetailDtoList;

        }
        /// <summary>
        /// 查出子科目数据
        /// </summary>
        /// <param name="plan"></param>
        /// <param name="parentCode"></param>
        /// <returns></returns>
        public List<BudgetDetailDTO> FindChildSubject(String plan, String parentCode)
        {
            // Makes the same Query call as FindFullInfoByPlanID, with a WHERE on s.ParentCode
            // added after the plan condition. parentCode passes through EscapeSqlText because it
            // is placed inside quotes.
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO budgetDetailDao = new BudgetDetailDAO();   
            DataTable dt = budgetDetailDao.Query("And a.BudgetPlanID=" + Convert.ToInt32(plan) + " where s.ParentCode='" + EscapeSqlText(parentCode) + "'", Convert.ToInt32(plan));
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    budgetDetailDtoList.Add(budgetDetailDao.RowToObj(dt.Rows[i]));
                }
            }
            return budgetDetailDtoList;
        }

        /// <summary>
        /// Returns the child subjects of parentCode, leaving out rows whose s.IsPurchaseSubject is
        /// 1. hidergcb defaults to 0, and any other value also drops the six subject codes in the
        /// NOT IN list.
        /// </summary>
        public List<BudgetDetailDTO> FindChildSubjectButPurchaseSubject(String plan, String parentCode,int hidergcb=0)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO budgetDetailDao = new BudgetDetailDAO();
            // This empty table is always replaced by one of the two branches below.
            DataTable dt = new DataTable();
            if (PublicFuction.CNullToInt(hidergcb)==0)
            {
                // In SQL, NULL <> 1 is not true, so rows whose IsPurchaseSubject is NULL are left
                // out as well as rows equal to 1. The same applies in the other branch.
                dt = budgetDetailDao.Query("And a.BudgetPlanID=" + Convert.ToInt32(plan) + " where s.IsPurchaseSubject <> 1 and s.ParentCode='" + EscapeSqlText(parentCode) + "'", Convert.ToInt32(plan));
            }
            else
            {
                dt = budgetDetailDao.Query("And a.BudgetPlanID=" + Convert.ToInt32(plan) + " where s.IsPurchaseSubject <> 1 and s.SubjectCode not in('6401010101','6401020101','6401030101','6401040101','6401080101','6401090101') and s.ParentCode='" + EscapeSqlText(parentCode) + "'", Convert.ToInt32(plan));
            }
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    budgetDetailDtoList.Add(budgetDetailDao.RowToObj(dt.Rows[i]));
                }
            }
            return budgetDetailDtoList;
        }
        /// <summary>
        /// Returns the child subjects of parentCode whose s.ChargeType is not 1. Under SQL's NULL
        /// rules, rows with a NULL ChargeType are left out too.
        /// </summary>
        public List<BudgetDetailDTO> FindChildSubjectForMarket(String plan, String parentCode)
        {
            List<BudgetDetailDTO> budgetDetailDtoList = new List<BudgetDetailDTO>();
            BudgetDetailDAO budgetDetailDao = new BudgetDetailDAO();
            DataTable dt = budgetDetailDao.Query("And a.BudgetPlanID=" + Convert.ToInt32(plan) + " where s.ChargeType <> 1 and s.ParentCode='" + EscapeSqlText(parentCode) + "'", Convert.ToInt32(plan));
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    budgetDetailDtoList.Add(budgetDetailDao.RowToObj(dt.Rows[i]));
                }
            }
            return budgetDetailDtoList;
        }
        /// <summary>
        /// Passes the year and subject straight to the DAO count and returns its result unchanged.
        /// </summary>
        public int CountByYearAndSubject(int year, String subject)
        {
            BudgetDetailDAO budgetDetailDao = new BudgetDetailDAO();
            return budgetDetailDao.CountByYearAndSubject(year, subject);
        }

        /// <summary>
        /// Delegates to the DAO summary for a year, a department id and a display depth. The
        /// overload below also passes a process-status list string through unchanged.
        /// </summary>
        public DataTable Summary(int year, String deID, int displayLayer)
        {

            return new BudgetDetailDAO().Summary(year, deID, displayLayer);
        }

        public DataTable Summary(int year, String deID, int displayLayer, string ProcessStatusList)
        {

            return new BudgetDetailDAO().Summary(year, deID, displayLayer, ProcessStatusList);
        }
        /// <summary>
        /// Sums the ModifyMoney column over the rows BudgetAdjustDetailDAO.Find returns for this
        /// plan, subject and month, converting each cell with CNullToDec. A null table or a table
        /// with no rows gives 0. Rows of 100, -30 and 50 give 120.
        /// </summary>
        internal decimal GetBudgetFreezeMoney(int budgetPlanID, string subject, int month)
        {
            BudgetAdjustDetailDAO badao = new BudgetAdjustDetailDAO();
            //查找出该科目上月 最后状态是否审核(1) 或者 之前月份的状态(1)  

            DataTable dt = badao.Find(budgetPlanID, subject, month);
            decimal tmp = 0.0M;
            if (dt != null)
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    tmp += PublicFuction.CNullToDec(dt.Rows[i]["ModifyMoney"]);
                }
            return tmp;
        }
        /// <summary>
        /// 只能调整 12*(已经月份占 半年的预提不可调整 半年度份不可报销c除外。。。）
        /// 计算公式 年度预算数-（已发生费用金额+占用金额+本月剩余金额*（当前月剩余月份））/当前月份剩余未发生月份。
        /// </summary>
        /// <returns></returns>
        public bool GetIsCanModifyPrev()
        {
            //默认可以调整预算
            bool isCanModify = true;
            // Runs a fresh query on every call for the parameter row with ParamTypeID 3032 and
            // ParamValueID 2, without the caching the properties above use. It returns false only
            // when the first row's ParamValue is exactly "1". A missing row or any other value
            // keeps the default true.
            DataTable dt = new DataTable();
            string sql = "select ParamValue from System_ParamValue Where ParamTypeID='3032' And ParamValueID='2' \r\n";
            // Fills dt from a constant query that takes no parameters.
            COSystemLib.DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Only the first row is checked, and any further rows are ignored.
                if (dt.Rows[0]["ParamValue"].ToString() == "1")
                {
                    isCanModify = false;
                }
            }
            return isCanModify;
        }
        /// <summary>
        /// Maps the parameter row 3032/1 to a range code: "1" gives 0, "2" gives 2, and a missing
        /// row or any other value gives 1. The ids are the same ones IsCanReportQuarter passes to
        /// getParamValue, where "2" switches the quarter window on. This method queries on every
        /// call instead of using that cache.
        /// </summary>
        public int GetIsCanReportPrevQuarter()
        {
            int reportRange = 1;
            DataTable dt = new DataTable();
            string sql = "select ParamValue from System_ParamValue Where ParamTypeID='3032' And ParamValueID='1' \r\n";
            COSystemLib.DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["ParamValue"].ToString() == "1")
                {
                    reportRange = 0;
                }
                if (dt.Rows[0]["ParamValue"].ToString() == "2")
                {
                    reportRange = 2;
                }
            }
            return reportRange;
        }
        public bool GetIsCanReportPrev()
        {
            //默认可以调整预算
            bool isCanReport = true;
            // Reads the same parameter row as GetIsCanReportPrevQuarter and reduces it to a flag
            // that is false only for "1". GetMoneyDetailJsonBySubjectCode uses the flag as the
            // addPrevMonth argument of its month-level can-report figures, so "1" limits them to
            // the single month.
            DataTable dt = new DataTable();
            string sql = "select ParamValue from System_ParamValue Where ParamTypeID='3032' And ParamValueID='1' \r\n";
            COSystemLib.DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["ParamValue"].ToString() == "1")
                {
                    //如果不可报销那么修改以后的月份 就只有该月的
                    isCanReport = false;
                }
            }
            return isCanReport;
        }
        /// <summary>
        /// 获取一个科目的执行-预算详细报表数据
        /// </summary>
        /// <param name="budgetPlanID"></param>
        /// <param name="subjectCode"></param>
        /// <param name="month"></param>
        /// <returns></returns>
        public string GetMoneyDetailJsonBySubjectCode(int budgetPlanID, string subjectCode, int month, int IsExpenseType)
        {
            // Collects the year, cumulative-to-month and current-month figures of one subject and
            // returns them as one object-literal string. The keys are unquoted and SubjectCode is
            // in single quotes, so the text follows JavaScript literal syntax, not strict JSON,
            // and a strict JSON parser will not accept it. All figures come from the DTO returned
            // by FindByCodeAndBudgetPlan.
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            BudgetDetailDTO bgDetailDto = FindByCodeAndBudgetPlan(budgetPlanID, subjectCode);

            
            bool isCanReport = false;
            // When IsExpenseType equals EnumExpense.BudgetReport, the month-level can-report
            // figures are taken without earlier months. For any other type, GetIsCanReportPrev
            // decides.
            if (IsExpenseType == (int)EnumExpense.BudgetReport)
            {
                isCanReport = false;
            }
            else
            {
                isCanReport = GetIsCanReportPrev();    //是否可以报销以前科目的钱
            }
            // Sister-subject totals. Only when this subject's info has both IsParentCanCall and
            // IsSonCanCall equal to 1 are the subjects under the same ParentCode scanned, and only
            // those with IsSonCanCall equal to 1 are added. prtYearBrotherPre collects their
            // yearly can-report amounts, and prtYearBrotherCanReport collects their month amounts
            // under the isCanReport window. Otherwise both totals stay 0.
            Decimal prtYearBrotherPre = 0M;
            Decimal prtYearBrotherCanReport = 0M;

            //是报销单归属科目
            if (bgDetailDto.UfidaSubjectInfo.IsParentCanCall == 1 && bgDetailDto.UfidaSubjectInfo.IsSonCanCall == 1)
            {
                //找到姐妹科目
                List<BudgetDetailDTO> sisterBgrDtoList = FindByParentCodeAndBudgetPlan(budgetPlanID.ToString(), bgDetailDto.UfidaSubjectInfo.ParentCode);
                //遍历姐妹科目
                for (int i = 0; i < sisterBgrDtoList.Count; i++)
                {
                    if (sisterBgrDtoList[i].UfidaSubjectInfo.IsSonCanCall == 1)     //可以调用
                    {
                        // Month 13 with true always takes the helper's whole-year path, whatever
                        // isCanReport is.
                        prtYearBrotherPre += GetCanReportMoney(13, sisterBgrDtoList[i], true);     //年度预算 
                        prtYearBrotherCanReport += GetCanReportMoney(month, sisterBgrDtoList[i], isCanReport);
                    }
                }
            }

            ///////////////////////////////////年度总额/////////////////////////////
            Decimal yPre = GetMonthPreMoney(13, bgDetailDto, true, subjectCode);  //年度预算    
            // Every year figure passes 13 with addPrevMonth true, which is the whole-year branch
            // of each helper. The quarter switch therefore never narrows these figures.
            Decimal reportSliding = GetMonthReportSlidingMoney(13, bgDetailDto, true);  //报销可携带的钱
            Decimal yReal = GetMonthRealMoney(13, bgDetailDto, true);   //年度发生数
            Decimal yAdjustReduceF = GetMonthAdjustReduceFreezeMoney(13, bgDetailDto, true); //年度调整减少的钱
            Decimal yReportF = GetMonthReportFreezeMoney(13, bgDetailDto, true);    //年度报销冻结
            Decimal yCanR = GetCanReportMoney(13, bgDetailDto, true);   //年度可报销
            Decimal yApply = GetMonthApplyedMoney(13, bgDetailDto, true);   //年度申请领用
            Decimal yCallBro = GetMonthCallBrotherMoney(13, bgDetailDto, true);   //调用姐妹科目

            ///////////////////////////////////月度总额/////////////////////////////
            Decimal mPre = GetMonthPreMoney(month, bgDetailDto, true, subjectCode);  //预算   累计
            // The cumulative figures pass the real month with addPrevMonth true. Each one covers
            // January through month inclusive, or starts at the quarter's first month when
            // IsCanReportQuarter is on and the subject is not exempt.
            Decimal mReal = GetMonthRealMoney(month, bgDetailDto, true);    //发生数 累计
            Decimal mAdjustReduceF = GetMonthAdjustReduceFreezeMoney(month, bgDetailDto, true); //调整减少 累计
            Decimal mReportF = GetMonthReportFreezeMoney(month, bgDetailDto, true);   //报销冻结   累计
            Decimal mCanR = GetCanReportMoney(month, bgDetailDto, isCanReport);     //报销可用
            Decimal mCallBro = GetMonthCallBrotherMoney(month, bgDetailDto, true);   //调用姐妹科目

            ///////////////////////////////////当月总额/////////////////////////////
            Decimal curMPre = GetMonthPreMoney(month, bgDetailDto, false, subjectCode);    //预算     当月
            BudgetERDetailDAO bgrDetailDao = new BudgetERDetailDAO();
            DataTable dtER = bgrDetailDao.Find(subjectCode, budgetPlanID, month);
            // The current-month figures pass false. That gives one month alone, or January through
            // month for prev-controlled subjects.
            Decimal curMReal = GetMonthRealMoney(month, bgDetailDto, false);    //已用费用   当月  
            
            Decimal prevyCanR = 0;
            Decimal prevmCanR = 0;
            // Each derived figure is the sister total minus this subject's own amount, and is
            // computed only when the total is positive; otherwise it stays 0. Example: a sister
            // yearly total of 1000 and an own yearly can-report of 300 give YearCanReportByCalc
            // 700.
            if (prtYearBrotherPre > 0)
            {
                prevyCanR = prtYearBrotherPre - yCanR;
            }
            if (prtYearBrotherCanReport > 0)
            {
                prevmCanR = prtYearBrotherCanReport - mCanR;
            }
            StringBuilder sb = new StringBuilder();
            // Numbers are written bare through string concatenation, and only SubjectCode is
            // quoted. The key names are what the consumer reads, so renaming one changes the
            // contract.
            sb.Append("{BudgetPlanID:" + budgetPlanID).Append(",SubjectCode:'" + subjectCode).Append("',");
            sb.Append("NeedApplyFirst:" + (NeedApplyFirst.Value ? "1" : "0")).Append(",");
            sb.Append("Month:" + month).Append(",");
            sb.Append("YearPre:" + yPre).Append(",YearReal:" + yReal).Append(",");
            sb.Append("YearAdjustF:" + yAdjustReduceF).Append(",YearReportF:" + yReportF).Append(",");
            sb.Append("YearCanReport:" + yCanR).Append(",PrevMonthCanReport:" + mCanR).Append(",");
            sb.Append("YearCanReportByCalc:" + prevyCanR).Append(",PrevCanReportByCalc:" + prevmCanR).Append(",");
            sb.Append("YearApplyed:" + yApply).Append(",");
            sb.Append("PrevMonthPre:" + mPre).Append(",PrevMonthReal:" + mReal).Append(",");
            sb.Append("PrevMonthAdjustF:" + mAdjustReduceF).Append(",PrevMonthReportF:" + mReportF).Append(",");
            
            // ReportSlidingPercent is written as stored. ReportSliding is the amount
            // GetMonthReportSlidingMoney derives from that percentage.
            sb.Append("ReportSlidingPercent:" + bgDetailDto.UfidaSubjectInfo.ReportSlidingPercent).Append(",");
            sb.Append("ReportSliding:" + reportSliding).Append(",");
            sb.Append("YearCallBrother:" + yCallBro).Append(",PrevCallBrother:" + mCallBro).Append(",");
            sb.Append("CurrMonthPre:" + curMPre).Append(",CurrMonthReal:" + curMReal);
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the net yearly can-report amount over the plan's leaf subjects. Each leaf's
        /// GetCanReportMoney(13, …, true) is subtracted when Direction is 1 and added otherwise.
        /// Example: leaves of 500 and 120 with Direction 0, plus one of 200 with Direction 1, give
        /// 420. The total is returned through decimal.ToString.
        /// </summary>
        public string GetMoneyDetailByPlanID(string budgetPlanID)
        {
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            List<BudgetDetailDTO> budgetDetailDtoList = FindByBudgetPlanIDForSum(budgetPlanID);
            decimal sum = 0;
            for (int i = 0; i < budgetDetailDtoList.Count; i++)
            {
                BudgetDetailDTO bgDetailDto = budgetDetailDtoList[i];
                //只有报销才用得上  
                Decimal moneyVal = GetCanReportMoney(13, bgDetailDto, true);
                if (bgDetailDto.Direction == 1)
                {
                    sum -= moneyVal;
                }
                else
                {
                    sum += moneyVal;
                }
            }

            return sum.ToString();
        }

        /// <summary>
        /// Actual-spend figure taken from MonthRealMoneyArray, where index 0 is month 1. With
        /// addPrevMonth and currMonth 13, all twelve entries are summed. With addPrevMonth and a
        /// real month, the sum runs from January through currMonth inclusive, or from the quarter's
        /// first month when IsCanReportQuarter is on and the code starts with neither "6001" nor
        /// "6601"; for example, currMonth 5 gives md[3] + md[4]. Without addPrevMonth, a
        /// prev-controlled subject still sums January through currMonth, and any other subject gets
        /// md[currMonth - 1] alone.
        /// </summary>
        public static decimal GetMonthRealMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            decimal[] md = budgetDetailData.MonthRealMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            // Twelve fixed codes that, like codes starting with subjectPreControl, sum from
            // January even when addPrevMonth is false. The same list is declared again in each
            // GetMonth*Money helper that tests isPrevControl, so the helpers agree only while
            // every copy matches.
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            // This is an exact, case-sensitive match. Only the subjectPreControl check below
            // matches by prefix.
            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            // Comparing with "" first is needed because StartsWith("") is true for every string,
            // which would mark every subject as prev-controlled.
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包含前几个月份的数据
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    // The getter never hands back null, so this test only protects the .Value
                    // access. The same applies in the other helpers.
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        // Codes starting with "6001" or "6601" keep the sum from January even when
                        // the quarter window is on.
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                        else
                        {
                            // GetMonthSeqOfQuarter returns the zero-based index of the quarter's
                            // first month, which is also the count of months before the quarter.
                            // For April through June it returns 3, so the loop covers index 3 up
                            // to currMonth - 1.
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                    }       
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                    
                }
                
            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                if (isPrevControl)
                {
                    for (int i = 0; i < currMonth; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    // Single month only: currMonth 3 reads md[2]. In this branch currMonth is a
                    // 1-based index, and 13 has no whole-year meaning here.
                    monthV = md[currMonth - 1];
                }
            }
            return monthV;
        }

        /// <summary>
        /// 几月份的预算数据
        /// </summary>
        /// <param name="currMonth">当前月份</param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth">是否统计之前月份的费用（比如报销）</param>
        /// <returns></returns>
        public static decimal GetMonthPreMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Budget figure from MonthPreMoneyArray, using exactly the window rules of
            // GetMonthRealMoney, including the "6001"/"6601" exemption from the quarter window.
            // The overload that also takes subjectCode follows a different exemption rule and
            // handles errors itself.
            decimal[] md = budgetDetailData.MonthPreMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包含前几个月份的数据
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                        else
                        {
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth ; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                }
            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                if (isPrevControl)
                {
                    for (int i = 0; i < currMonth; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    monthV = md[currMonth - 1];
                }
            }
            return monthV;
        }


        /// <summary>
        /// 几月份的预算数据
        /// </summary>
        /// <param name="currMonth">当前月份</param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth">是否统计之前月份的费用（比如报销）</param>
        /// <returns></returns>
        public static decimal GetMonthPreMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth, string subjectCode)
        {
            // Budget figure whose prev-control test uses the subjectCode argument, while the
            // amounts still come from the DTO's array. In the quarter window the exemption is
            // isPrevControl rather than the "6001"/"6601" prefixes: prev-controlled subjects sum
            // from January and others from the quarter start. Any exception is written to the
            // system operation log, and the sum built so far is returned, so a failure partway
            // through a loop yields a partial total.
            decimal[] md = budgetDetailData.MonthPreMoneyArray;
            decimal monthV = 0.00M;
            try
            {
                Boolean isPrevControl = false;    //科目属性判断
                String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

                foreach (string sub in prevControlSubject)
                {
                    if (subjectCode == sub)
                    {
                        isPrevControl = true;
                    }
                }
                if (subjectPreControl != "")
                {
                    if (subjectCode.StartsWith(subjectPreControl))
                    {
                        isPrevControl = true;
                    }
                }
                if (addPrevMonth)   //包含前几个月份的数据
                {
                    if (currMonth == 13)     //年度
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            monthV += md[i];
                        }
                    }
                    else
                    {
                        if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                        {
                            if (!isPrevControl)
                            {
                                int startMonth = GetMonthSeqOfQuarter(currMonth);
                                for (int i = startMonth; i < currMonth; i++)
                                {
                                    monthV += md[i];
                                }
                            }
                            else
                            {
                                for (int i = 0; i < currMonth; i++)
                                {
                                    monthV += md[i];
                                }
                            }
                            
                        }
                        else { 
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }                         
                    }
                }
                else
                {
                    //包括之前预算，例如一次性支出的科目只包括本月的预算 
                    if (isPrevControl)
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                    else
                    {
                        monthV = md[currMonth - 1];
                    }
                }
                return monthV;
            }
            catch (Exception ex)
            {
                new COSystemLib.Ado.SystemOperationLog().add(ex.ToString());
                return monthV;
            }
        }

        /// <summary>
        /// 获取可以带入报销冲减费用的预算冻结数
        /// </summary>
        /// <param name="currMonth"></param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth"></param>
        /// <returns></returns>
        public static decimal GetMonthReportSlidingMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Computes (budget - reduced adjustments) × ReportSlidingPercent / 100, rounded to two
            // places with the same window for both terms. Example: a budget of 10000, reductions
            // of 2000 and a 5 percent setting give 8000 × 0.05 = 400.00. A zero percent always
            // gives 0.
            decimal preM = GetMonthPreMoney(currMonth, budgetDetailData, addPrevMonth, budgetDetailData.SubjectCode);
            decimal adjustM = GetMonthAdjustReduceFreezeMoney(currMonth, budgetDetailData, addPrevMonth);
            return Math.Round((preM - adjustM) * 0.01M * budgetDetailData.UfidaSubjectInfo.ReportSlidingPercent, 2);
        }

        /// <summary>
        /// 获取单一科目月预算申请领用数组
        /// </summary>
        /// <param name="currMonth">13月份=年度</param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth">是否统计之前月份</param>
        /// <returns></returns>
        public static decimal GetMonthApplyedMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Sums MonthApplyedMoneyArray under the same window rules and "6001"/"6601" exemption
            // as GetMonthRealMoney. GetCanApplyMoney subtracts it, and the application-flow branch
            // of GetCanReportMoney starts from it.
            decimal[] md = budgetDetailData.MonthApplyedMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包含前几个月份的数据
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                        else
                        {
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                }
                    
            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                if (isPrevControl)
                {
                    for (int i = 0; i < currMonth; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    monthV = md[currMonth - 1];
                }
            }
            return monthV;
        }

        /// <summary>
        /// 获取单一科目月申请冻结数组
        /// </summary>
        /// <param name="currMonth">13月份=年度</param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth">是否统计之前月份</param>
        /// <returns></returns>
        public static decimal GetMonthApplyFreezeMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Sums MonthApplyFreezeMoneyArray under the GetMonthRealMoney window rules.
            // GetLowerModifyValue and GetCanApplyMoney use it as money that is held but not yet
            // applied.
            decimal[] md = budgetDetailData.MonthApplyFreezeMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包含前几个月份的数据
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                        else
                        {
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                }
                    
            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                if (isPrevControl)
                {
                    for (int i = 0; i < currMonth; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    monthV = md[currMonth - 1];
                }
            }
            return monthV;
        }

        /// <summary>
        /// 获取月度调整 预算（负数）
        /// </summary>
        /// <param name="currMonth"></param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth"></param>
        /// <returns></returns>
        public static decimal GetMonthAdjustReduceFreezeMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Counts only the reductions in MonthAdjustMoneyArray and returns them as a positive
            // amount, ready to be subtracted from a budget. The year, quarter-window and plain
            // cumulative paths add -md[i] for each negative entry only, while the single-month
            // path follows the rule described below.
            decimal[] md = budgetDetailData.MonthAdjustMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包括上月
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        // Year path: entries of -100, 50 and -30, with zeros elsewhere, give 100 +
                        // 30 = 130, because the positive 50 is skipped.
                        if (md[i] < 0)
                            monthV += -md[i];
                    }
                }
                else
                {
                    // The quarter window and the "6001"/"6601" exemption work as in
                    // GetMonthRealMoney, and only negative entries are still counted.
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                if (md[i] < 0)
                                    monthV += -md[i];
                            }
                        }
                        else
                        {
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth; i < currMonth; i++)
                            {
                                if (md[i] < 0)
                                    monthV += -md[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            if (md[i] < 0)      //预算调整发起的 调整负数        
                                if (md[i] < 0)
                                    monthV += -md[i];
                        }
                    }
                    
                }
                    
            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                //这样可以防止 预算科目减少 流程未通过（且月份大于2月份）  半年度科目可以报销之前月份调整金额
                if (md[currMonth - 1] < 0)
                {
                    // This branch is reached only when the selected month's own adjustment is
                    // negative. A zero or positive month returns 0 even if earlier months were
                    // reduced. For a prev-controlled subject, every entry from January through
                    // currMonth is negated and added, positive ones included: -100, 50 and -30
                    // with currMonth 3 give 100 - 50 + 30 = 80. Any other subject gets 30.
                    if (isPrevControl)
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += -md[i];
                        }
                    }
                    else
                    {
                        monthV = -md[currMonth - 1];
                    }
                }
                else
                {
                    return 0.00M;
                }

            }
            return monthV;
        }
        /// <summary>
        /// 获取单一科目月报销冻结数组
        /// </summary>
        /// <param name="currMonth">13月份=年度</param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth">是否统计之前月份</param>
        /// <returns></returns>
        public static decimal GetMonthReportFreezeMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Sums MonthReportingFreezeMoneyArray with signs kept, under the GetMonthRealMoney
            // window rules. Every can-report formula subtracts this amount.
            decimal[] md = budgetDetailData.MonthReportingFreezeMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包括上月
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                        else
                        {
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                }
                    
            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                if (isPrevControl)
                {
                    for (int i = 0; i < currMonth; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    monthV = md[currMonth - 1];
                }
            }
            return monthV;
        }

        /// <summary>
        /// 获取调用姐妹科目金额
        /// </summary>
        /// <param name="currMonth"></param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth">统计之前月份</param>
        /// <returns></returns>
        public static decimal GetMonthCallBrotherMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Sums MonthCallBrotherMoneyArray under the GetMonthRealMoney window rules. The
            // budget-based branch of GetCanReportMoney and GetCanReportMoneyByApply subtract it,
            // and GetMoneyDetailJsonBySubjectCode writes it out.
            decimal[] md = budgetDetailData.MonthCallBrotherMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包括上月
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                        else
                        {
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                }

            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                if (isPrevControl)
                {
                    for (int i = 0; i < currMonth; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    monthV = md[currMonth - 1];
                }

            }
            return monthV;
        }
        /// <summary>
        /// Reads the same MonthReportingFreezeMoneyArray as GetMonthReportFreezeMoney, but mostly
        /// counts negative entries. The year and quarter-window paths sum every entry, while the
        /// plain cumulative path sums only negatives. Without addPrevMonth, 0 is returned unless
        /// the month's own entry is negative; then prev-controlled subjects sum January through
        /// currMonth. Example: entries of 40, -15 and -5 for months 1–3, with zeros elsewhere, give
        /// -20 on the plain cumulative path for month 3 and 20 on the year path.
        /// </summary>
        public static decimal GetMonthExpensesFreezeMoney(int currMonth, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            decimal[] md = budgetDetailData.MonthReportingFreezeMoneyArray;
            decimal monthV = 0.00M;
            Boolean isPrevControl = false;    //科目属性判断
            String[] prevControlSubject ={"600102","600103","600104","600105","600106","600107"
                    ,"600108","600109","600110","600111","600112","600113"
            };

            foreach (string sub in prevControlSubject)
            {
                if (budgetDetailData.SubjectCode == sub)
                {
                    isPrevControl = true;
                }
            }
            if (subjectPreControl != "")
            {
                if (budgetDetailData.SubjectCode.StartsWith(subjectPreControl))
                {
                    isPrevControl = true;
                }
            }
            if (addPrevMonth)   //包括上月
            {
                if (currMonth == 13)     //年度
                {
                    for (int i = 0; i < 12; i++)
                    {
                        monthV += md[i];
                    }
                }
                else
                {
                    if (IsCanReportQuarter != null && IsCanReportQuarter.Value)
                    {
                        if (budgetDetailData.SubjectCode.StartsWith("6001") || budgetDetailData.SubjectCode.StartsWith("6601"))
                        {
                            for (int i = 0; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                        else
                        {
                            int startMonth = GetMonthSeqOfQuarter(currMonth);
                            for (int i = startMonth; i < currMonth; i++)
                            {
                                monthV += md[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            if (md[i] < 0)
                            {
                                monthV += md[i];
                            }
                        }
                    }
                }

            }
            else
            {
                //包括之前预算，例如一次性支出的科目只包括本月的预算 
                if (md[currMonth - 1] < 0)
                {
                    if (isPrevControl)
                    {
                        for (int i = 0; i < currMonth; i++)
                        {
                            monthV += md[i];
                        }
                    }
                    else
                    {
                        monthV = md[currMonth - 1];
                    }
                }
            }
            return monthV;
        }



        /// <summary>
        /// 支付冻结
        /// </summary>
        /// <param name="budgetDetailData"></param>
        /// <returns></returns>
        public static decimal GetMonthPaymentFreezeMoney(int currMonth, BudgetDetailDTO budgetDetailData)
        {
            // Returns the given month's reimbursement-freeze entry only when it is negative, and 0
            // otherwise. There is no cumulative option, and currMonth is used directly as a
            // 1-based index.
            decimal[] md = budgetDetailData.MonthReportingFreezeMoneyArray;
            decimal monthV = 0.00M;
            if (md[currMonth - 1] < 0)
            {
                monthV = md[currMonth - 1];
            }
            return monthV;

        }

        /// <summary>
        /// 获取可申请金额
        /// </summary>
        /// <param name="month"></param>
        /// <param name="budgetDetailData"></param>
        /// <returns></returns>
        public static decimal GetCanApplyMoney(int month, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Available to apply = budget - applied - application freeze - reductions, all over
            // one window. Example: 1000 - 300 - 100 - 50 = 550. The result can be negative, and it
            // is not rounded.
            decimal monthPreM = GetMonthPreMoney(month, budgetDetailData, addPrevMonth, budgetDetailData.SubjectCode);        //月预算
            decimal monthCanMoney = GetMonthApplyedMoney(month, budgetDetailData, addPrevMonth);                //已经申请领用
            decimal moneyDend = GetMonthApplyFreezeMoney(month, budgetDetailData, addPrevMonth);                //申请冻结金额（补充资料、和过违规连续审批中）
            decimal moneyAd = GetMonthAdjustReduceFreezeMoney(month, budgetDetailData, addPrevMonth);   //调整减少的金额（如果负数）
            return monthPreM - monthCanMoney - moneyDend - moneyAd;     //仅申请的金额


        }

        /// <summary>
        /// 获取可报销金额
        /// </summary>
        /// <param name="month"></param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth"></param>
        /// <returns></returns>
        public static decimal GetCanReportMoney(int month, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // With the application flow, the result is applied - actual - reimbursement freeze;
            // for example, 800 - 500 - 100 = 200. Otherwise it is budget + sliding - actual -
            // reimbursement freeze - reductions - sister calls; for example, 1000 + 45 - 500 - 100
            // - 50 - 0 = 395. Every term uses the same month and addPrevMonth, so month 13 with
            // true gives the whole-year amount.
            Decimal moneyDend = GetMonthApplyFreezeMoney(month, budgetDetailData, addPrevMonth);                //申请冻结金额（补充资料、和过违规连续审批中）
            Decimal monthRealV = GetMonthRealMoney(month, budgetDetailData, addPrevMonth);   //当月已发生的费用（费用和报销的累计） 包括为报销的
            Decimal moneyDendReprot = GetMonthReportFreezeMoney(month, budgetDetailData, addPrevMonth);         //报销冻结金额 （报销冻结）

            if (NeedApplyFirst != null && NeedApplyFirst.Value)    //启用了冻结流程
            {
                Decimal monthCanMoney = GetMonthApplyedMoney(month, budgetDetailData, addPrevMonth);
                return monthCanMoney - monthRealV - moneyDendReprot;     //仅申请的金额
            }
            else
            {
                Decimal monthPreM = GetMonthPreMoney(month, budgetDetailData, addPrevMonth, budgetDetailData.SubjectCode);    //预算额度
                Decimal moneyAd = GetMonthAdjustReduceFreezeMoney(month, budgetDetailData, addPrevMonth); //调整减少的金额
                Decimal monthCallBrotherV = GetMonthCallBrotherMoney(month, budgetDetailData, addPrevMonth);     //已经调用的姐妹科目金额 
                Decimal moneyReportSliding = GetMonthReportSlidingMoney(month, budgetDetailData, addPrevMonth);     //报销可带入
                return (monthPreM + moneyReportSliding - monthRealV - moneyDendReprot - moneyAd - monthCallBrotherV);
            }
        }
        /// <summary>
        /// 获取可报销金额
        /// </summary>
        /// <param name="month"></param>
        /// <param name="budgetDetailData"></param>
        /// <param name="addPrevMonth"></param>
        /// <returns></returns>
        public static decimal GetCanReportMoneyByApply(int month, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {

            // Always uses the applied-amount formula, whatever NeedApplyFirst says, and also
            // subtracts sister-subject calls: applied - actual - reimbursement freeze - sister
            // calls.
            Decimal moneyDend = GetMonthApplyFreezeMoney(month, budgetDetailData, addPrevMonth);                //申请冻结金额（补充资料、和过违规连续审批中）
            Decimal monthRealV = GetMonthRealMoney(month, budgetDetailData, addPrevMonth);   //当月已发生的费用（费用和报销的累计） 包括为报销的
            Decimal moneyDendReprot = GetMonthReportFreezeMoney(month, budgetDetailData, addPrevMonth);         //报销冻结金额 （报销冻结）

            Decimal monthCallBrotherV = GetMonthCallBrotherMoney(month, budgetDetailData, addPrevMonth);     //已经调用的姐妹科目金额 
            Decimal monthCanMoney = GetMonthApplyedMoney(month, budgetDetailData, addPrevMonth);
            return monthCanMoney - monthRealV - moneyDendReprot - monthCallBrotherV;     //仅申请的金额
        }

        /// <summary>
        /// 获取可费用报销金额
        /// </summary>
        /// <param name="month"></param>
        /// <param name="budgetDetailData"></param>
        /// <returns></returns>
        public static decimal GetCanExpensesMoney(int month, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            // Actual spend plus GetMonthExpensesFreezeMoney. Since that helper mostly returns
            // negative entries, a spend of 500 and a freeze of -20 give 480.
            decimal monthRealV = GetMonthRealMoney(month, budgetDetailData, addPrevMonth);   //当月科目已经发生的可报销额度（包括报销和已经可以报销的费用）
            return monthRealV + GetMonthExpensesFreezeMoney(month, budgetDetailData, addPrevMonth);         //冻结金额
        }

        /// <summary>
        /// Actual spend over the requested window plus only the selected month's negative
        /// reimbursement freeze. The freeze term ignores addPrevMonth, so a cumulative spend is
        /// combined with a single-month freeze.
        /// </summary>
        public static decimal GetCanPaymentMoney(int month, BudgetDetailDTO budgetDetailData, Boolean addPrevMonth)
        {
            decimal monthRealV = GetMonthRealMoney(month, budgetDetailData, addPrevMonth);   //当月科目已经发生的可报销额度（包括报销和已经可以报销的费用）
            return monthRealV + GetMonthPaymentFreezeMoney(month, budgetDetailData);         //冻结金额
        }
        /// <summary>
        /// 获取单一科目可报销数
        /// </summary>
        /// <param name="month">月份</param>
        /// <param name="subjectCode">科目</param>
        /// <param name="budgetPlanID">预算id</param>
        /// <returns></returns>
        public string GetSubjectExpensesMoneyJsonBySubjectCode(int budgetPlanID, string subjectCode, int month)
        {
            // Returns an object literal with BudgetPlanID, the quoted SubjectCode, one key per
            // month from M1 to M{month}, and CanExpensesMoney. For month 2 the shape is
            // {BudgetPlanID:…,SubjectCode:'…',M1:'…',M2:'…',CanExpensesMoney:…}.
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            BudgetDetailDTO bgDetailDto = FindByCodeAndBudgetPlan(budgetPlanID, subjectCode);

            // Passes month, not 13, with true, so this is the cumulative figure through month
            // rather than the whole year.
            decimal yCanR = GetCanExpensesMoney(month, bgDetailDto, true);   //年度可报销
            StringBuilder sb = new StringBuilder();
            sb.Append("{BudgetPlanID:" + budgetPlanID).Append(",SubjectCode:'" + subjectCode).Append("',");
            for (int i = 0; i < month; i++)
            {
                int m = i + 1;
                // Each month key holds that month's single-month figure as a quoted string. A
                // month of 0 or less writes no month keys.
                sb.Append("M" + m + ":'").Append(GetCanExpensesMoney(m, bgDetailDto, false)).Append("',");
            }
            sb.Append("CanExpensesMoney:" + yCanR);
            sb.Append("}");
            return sb.ToString();
        }
        /// <summary>
        /// 获取单一科目可支付数
        /// </summary>
        /// <param name="month">月份</param>
        /// <param name="subjectCode">科目</param>
        /// <param name="budgetPlanID">预算id</param>
        /// <returns></returns>
        public string GetSubjectPaymentMoneyJsonBySubjectCode(int budgetPlanID, string subjectCode, int month)
        {
            // Same output shape as GetSubjectExpensesMoneyJsonBySubjectCode, but built from
            // GetCanPaymentMoney. The month keys are quoted strings, and CanPaymentMoney is
            // cumulative through month.
            BudgetDetailDAO bgDetailDao = new BudgetDetailDAO();
            BudgetDetailDTO bgDetailDto = FindByCodeAndBudgetPlan(budgetPlanID, subjectCode);

            decimal yCanR = GetCanPaymentMoney(month, bgDetailDto, true);   //年度可报销
            StringBuilder sb = new StringBuilder();
            sb.Append("{BudgetPlanID:" + budgetPlanID).Append(",SubjectCode:'" + subjectCode).Append("',");
            for (int i = 0; i < month; i++)
            {
                int m = i + 1;
                sb.Append("M" + m + ":'").Append(GetCanPaymentMoney(m, bgDetailDto, false)).Append("',");
            }
            sb.Append("CanPaymentMoney:" + yCanR);
            sb.Append("}");
            return sb.ToString();
        }
        /// <summary>
        /// Summary for one plan id, delegated entirely to the DAO overload that takes a long.
        /// </summary>
        public DataTable Summary(long budgetPlanID)
        {
            return new BudgetDetailDAO().Summary(budgetPlanID);
        }

        /// <summary>
        /// Runs stored procedure Budget_ExpenseReport_List_Get into a new table. Year and display
        /// depth go as Int parameters; the month bounds go as VarChar with size 8, and the
        /// department and status list as VarChar with size 0, as given to addParameter. The values
        /// travel as parameters and are not joined into SQL text.
        /// </summary>
        public DataTable GetBudgetExpenseReport(int year, string startmonth, string endmonth, string deID, int displayLayer, string ProcessStatusList)
        {
            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            param.addParameter("@Year", SqlDbType.Int, 0, year);
            param.addParameter("@BudgetStartMonth", SqlDbType.VarChar, 8, startmonth);
            param.addParameter("@BudgetEndMonth", SqlDbType.VarChar, 8, endmonth);
            param.addParameter("@DisplayLayer", SqlDbType.Int, 0, displayLayer);
            param.addParameter("@DepartmentID", SqlDbType.VarChar, 0, deID);
            param.addParameter("@ProcessStatusList", SqlDbType.VarChar, 0, ProcessStatusList);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.RunProc("Budget_ExpenseReport_List_Get", param, dt);
            return dt;
        }
        /// <summary>
        /// Department summary for a month range, passed unchanged to the DAO. The V variant below
        /// calls the DAO's SummaryByDepartmentV with the same arguments.
        /// </summary>
        public DataTable SummaryByDepartment(int year, String deID, string startmonth, string endmonth, int displayLayer, string ProcessStatusList)
        {

            return new BudgetDetailDAO().SummaryByDepartment(year, deID, startmonth, endmonth, displayLayer, ProcessStatusList);
        }
        public DataTable SummaryByDepartmentV(int year, String deID, string startmonth, string endmonth, int displayLayer, string ProcessStatusList)
        {

            return new BudgetDetailDAO().SummaryByDepartmentV(year, deID, startmonth, endmonth, displayLayer, ProcessStatusList);
        }

        /// <summary>
        /// 查出来当前月份所属季度的起始月份序号
        /// </summary>
        /// <param name="month"></param>
        /// <returns></returns>
        public static int GetMonthSeqOfQuarter(int month)
        {
            // Returns the zero-based array index of the first month of the given month's quarter:
            // months 1–3 give 0, 4–6 give 3, 7–9 give 6, and 10–12 give 9. Any value outside 4–12,
            // including 13, 0 and negatives, also gives 0. Callers sum md[start] to md[month - 1],
            // so month 8 covers July and August.
            if (month >= 4 && month < 7)
            {//第二范围
                return 3;
            }
            else if (month >= 7 && month < 10)
            {//第三范围
                return 6;
            }
            else if (month >= 10 && month < 13)
            {//第四个
                return 9;
            }
            else
            {
                return 0;
            }
        }
    }

}
