using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.BranchDocnoLib;

namespace BudgetManageLib
{
    /// <summary>
    /// One budget subject row in a budget plan. It holds twelve monthly values for each kind of
    /// amount: planned, real, budgeting freeze, reporting freeze, adjusted, applied,
    /// applied-and-frozen and called by sibling departments. Each month is its own field. The
    /// Month*Array properties expose the same values by index, where 0 is January and 11 is
    /// December.
    /// </summary>
    public class BudgetDetailDTO
    {
        /****************************************Base**************************************/

        /// <summary>
        /// 主键
        /// </summary>
        private int id;

        /// <summary>
        /// 所属预算方案ID
        /// </summary>
        private int budgetPlanID;

        /// <summary>
        /// 科目ID
        /// </summary>
        private int subjectCodeID;

        /// <summary>
        /// 科目编码
        /// </summary>
        private string subjectCode;

        /// <summary>
        /// 科目名称
        /// </summary>
        private string subjectCodeName;

        /// <summary>
        /// 1月份预算额
        /// </summary>
        private decimal m1MoneyPre;

        /// <summary>
        /// 1月份是否冻结
        /// </summary>
        private int m1BudgetingFreeze;

        /// <summary>
        /// 1月份实际预算发生数
        /// </summary>
        private decimal m1MoneyReal;

        /// <summary>
        /// 1月份是否汇报冻结
        /// </summary>
        private decimal m1ReportingFreeze;

        /// <summary>
        /// 2月份预算额
        /// </summary>
        private decimal m2MoneyPre;

        /// <summary>
        /// 2月份是否冻结
        /// </summary>
        private int m2BudgetingFreeze;

        /// <summary>
        /// 2月份实际预算发生数
        /// </summary>
        private decimal m2MoneyReal;

        /// <summary>
        /// 2月份是否汇报冻结
        /// </summary>
        private decimal m2ReportingFreeze;

        /// <summary>
        /// 3月份预算额
        /// </summary>
        private decimal m3MoneyPre;

        /// <summary>
        /// 3月份是否冻结
        /// </summary>
        private int m3BudgetingFreeze;

        /// <summary>
        /// 3月份实际预算发生数
        /// </summary>
        private decimal m3MoneyReal;

        /// <summary>
        /// 3月份是否汇报冻结
        /// </summary>
        private decimal m3ReportingFreeze;

        /// <summary>
        /// 4月份预算额
        /// </summary>
        private decimal m4MoneyPre;

        /// <summary>
        /// 4月份是否冻结
        /// </summary>
        private int m4BudgetingFreeze;

        /// <summary>
        /// 4月份实际预算发生数
        /// </summary>
        private decimal m4MoneyReal;

        /// <summary>
        /// 4月份是否汇报冻结
        /// </summary>
        private decimal m4ReportingFreeze;

        /// <summary>
        /// 5月份预算额
        /// </summary>
        private decimal m5MoneyPre;

        /// <summary>
        /// 5月份是否冻结
        /// </summary>
        private int m5BudgetingFreeze;

        /// <summary>
        /// 5月份实际预算发生数
        /// </summary>
        private decimal m5MoneyReal;

        /// <summary>
        /// 5月份是否汇报冻结
        /// </summary>
        private decimal m5ReportingFreeze;

        /// <summary>
        /// 6月份预算额
        /// </summary>
        private decimal m6MoneyPre;

        /// <summary>
        /// 6月份是否冻结
        /// </summary>
        private int m6BudgetingFreeze;

        /// <summary>
        /// 6月份实际预算发生数
        /// </summary>
        private decimal m6MoneyReal;

        /// <summary>
        /// 6月份是否汇报冻结
        /// </summary>
        private decimal m6ReportingFreeze;

        /// <summary>
        /// 7月份预算额
        /// </summary>
        private decimal m7MoneyPre;

        /// <summary>
        /// 7月份是否冻结
        /// </summary>
        private int m7BudgetingFreeze;

        /// <summary>
        /// 7月份实际预算发生数
        /// </summary>
        private decimal m7MoneyReal;

        /// <summary>
        /// 7月份是否汇报冻结
        /// </summary>
        private decimal m7ReportingFreeze;

        /// <summary>
        /// 8月份预算额
        /// </summary>
        private decimal m8MoneyPre;

        /// <summary>
        /// 8月份是否冻结
        /// </summary>
        private int m8BudgetingFreeze;

        /// <summary>
        /// 8月份实际预算发生数
        /// </summary>
        private decimal m8MoneyReal;

        /// <summary>
        /// 8月份是否汇报冻结
        /// </summary>
        private decimal m8ReportingFreeze;

        /// <summary>
        /// 9月份预算额
        /// </summary>
        private decimal m9MoneyPre;

        /// <summary>
        /// 9月份是否冻结
        /// </summary>
        private int m9BudgetingFreeze;

        /// <summary>
        /// 9月份实际预算发生数
        /// </summary>
        private decimal m9MoneyReal;

        /// <summary>
        /// 9月份是否汇报冻结
        /// </summary>
        private decimal m9ReportingFreeze;

        /// <summary>
        /// 10月份预算额
        /// </summary>
        private decimal m10MoneyPre;

        /// <summary>
        /// 10月份是否冻结
        /// </summary>
        private int m10BudgetingFreeze;

        /// <summary>
        /// 10月份实际预算发生数
        /// </summary>
        private decimal m10MoneyReal;

        /// <summary>
        /// 10月份是否汇报冻结
        /// </summary>
        private decimal m10ReportingFreeze;

        /// <summary>
        /// 11月份预算额
        /// </summary>
        private decimal m11MoneyPre;

        /// <summary>
        /// 11月份是否冻结
        /// </summary>
        private int m11BudgetingFreeze;

        /// <summary>
        /// 11月份实际预算发生数
        /// </summary>
        private decimal m11MoneyReal;

        /// <summary>
        /// 11月份是否汇报冻结
        /// </summary>
        private decimal m11ReportingFreeze;

        /// <summary>
        /// 12月份预算额
        /// </summary>
        private decimal m12MoneyPre;

        /// <summary>
        /// 12月份是否冻结
        /// </summary>
        private int m12BudgetingFreeze;

        /// <summary>
        /// 12月份实际预算发生数
        /// </summary>
        private decimal m12MoneyReal;

        /// <summary>
        /// 12月份是否汇报冻结
        /// </summary>
        private decimal m12ReportingFreeze;

        /// <summary>
        /// 全年预算额
        /// </summary>
        private decimal monthAllPre;

        /// <summary>
        /// 备注
        /// </summary>
        private string remark;

        /****************************************Adjust**************************************/

        /// <summary>
        /// 1月调整发生额
        /// </summary>
        private decimal m1AdjustMoney;

        /// <summary>
        /// 2月调整发生额
        /// </summary>
        private decimal m2AdjustMoney;

        /// <summary>
        /// 3月调整发生额
        /// </summary>
        private decimal m3AdjustMoney;

        /// <summary>
        /// 4月调整发生额
        /// </summary>
        private decimal m4AdjustMoney;

        /// <summary>
        /// 5月调整发生额
        /// </summary>
        private decimal m5AdjustMoney;

        /// <summary>
        /// 6月调整发生额
        /// </summary>
        private decimal m6AdjustMoney;

        /// <summary>
        /// 7月调整发生额
        /// </summary>
        private decimal m7AdjustMoney;

        /// <summary>
        /// 8月调整发生额
        /// </summary>
        private decimal m8AdjustMoney;

        /// <summary>
        /// 9月调整发生额
        /// </summary>
        private decimal m9AdjustMoney;

        /// <summary>
        /// 10月调整发生额
        /// </summary>
        private decimal m10AdjustMoney;

        /// <summary>
        /// 11月调整发生额
        /// </summary>
        private decimal m11AdjustMoney;

        /// <summary>
        /// 12月调整发生额
        /// </summary>
        private decimal m12AdjustMoney;

        /// <summary>
        /// 1月份已申请额度
        /// </summary>
        private decimal m1ApplyedMoney;

        /// <summary>
        /// 2月份已申请额度
        /// </summary>
        private decimal m2ApplyedMoney;
        
        /// <summary>
        /// 3月份已申请额度
        /// </summary>
        private decimal m3ApplyedMoney;

        /// <summary>
        /// 4月份已申请额度
        /// </summary>
        private decimal m4ApplyedMoney;

        /// <summary>
        /// 5月份已申请额度
        /// </summary>
        private decimal m5ApplyedMoney;

        /// <summary>
        /// 6月份已申请额度
        /// </summary>
        private decimal m6ApplyedMoney;

        /// <summary>
        /// 7月份已申请额度
        /// </summary>
        private decimal m7ApplyedMoney;

        /// <summary>
        /// 8月份已申请额度
        /// </summary>
        private decimal m8ApplyedMoney;

        /// <summary>
        /// 9月份已申请额度
        /// </summary>
        private decimal m9ApplyedMoney;

        /// <summary>
        /// 10月份已申请额度
        /// </summary>
        private decimal m10ApplyedMoney;

        /// <summary>
        /// 11月份已申请额度
        /// </summary>
        private decimal m11ApplyedMoney;

        /// <summary>
        /// 12月份已申请额度
        /// </summary>
        private decimal m12ApplyedMoney;


       /// <summary>
        /// 1月份已申请的已冻结额度
        /// </summary>
        private decimal m1ApplyFreeze;

        /// <summary>
        /// 2月份已申请的已冻结额度
        /// </summary>
        private decimal m2ApplyFreeze;

        /// <summary>
        /// 3月份已申请的已冻结额度
        /// </summary>
        private decimal m3ApplyFreeze;

        /// <summary>
        /// 4月份已申请的已冻结额度
        /// </summary>
        private decimal m4ApplyFreeze;

        /// <summary>
        /// 5月份已申请的已冻结额度
        /// </summary>
        private decimal m5ApplyFreeze;

        /// <summary>
        /// 6月份已申请的已冻结额度
        /// </summary>
        private decimal m6ApplyFreeze;

        /// <summary>
        /// 7月份已申请的已冻结额度
        /// </summary>
        private decimal m7ApplyFreeze;

        /// <summary>
        /// 8月份已申请的已冻结额度
        /// </summary>
        private decimal m8ApplyFreeze;

        /// <summary>
        /// 9月份已申请的已冻结额度
        /// </summary>
        private decimal m9ApplyFreeze;

        /// <summary>
        /// 10月份已申请的已冻结额度
        /// </summary>
        private decimal m10ApplyFreeze;

        /// <summary>
        /// 11月份已申请的已冻结额度
        /// </summary>
        private decimal m11ApplyFreeze;

        /// <summary>
        /// 12月份已申请的已冻结额度
        /// </summary>
        private decimal m12ApplyFreeze;

        /// <summary>
        /// 1月份已兄弟部门调用金额
        /// </summary>
        private decimal m1CallBrotherMoney;

        /// <summary>
        /// 2月份已兄弟部门调用金额
        /// </summary>
        private decimal m2CallBrotherMoney;

        /// <summary>
        /// 3月份已兄弟部门调用金额
        /// </summary>
        private decimal m3CallBrotherMoney;

        /// <summary>
        /// 4月份已兄弟部门调用金额
        /// </summary>
        private decimal m4CallBrotherMoney;

        /// <summary>
        /// 5月份已兄弟部门调用金额
        /// </summary>
        private decimal m5CallBrotherMoney;

        /// <summary>
        /// 6月份已兄弟部门调用金额
        /// </summary>
        private decimal m6CallBrotherMoney;

        /// <summary>
        /// 7月份已兄弟部门调用金额
        /// </summary>
        private decimal m7CallBrotherMoney;

        /// <summary>
        /// 8月份已兄弟部门调用金额
        /// </summary>
        private decimal m8CallBrotherMoney;

        /// <summary>
        /// 9月份已兄弟部门调用金额
        /// </summary>
        private decimal m9CallBrotherMoney;

        /// <summary>
        /// 10月份已兄弟部门调用金额
        /// </summary>
        private decimal m10CallBrotherMoney;

        /// <summary>
        /// 11月份已兄弟部门调用金额
        /// </summary>
        private decimal m11CallBrotherMoney;

        /// <summary>
        /// 12月份已兄弟部门调用金额
        /// </summary>
        private decimal m12CallBrotherMoney;

        /********************************Extend********************************************/

        /// <summary>
        /// 用友科目信息DTO
        /// </summary>
        private UfidaSubjectDTO ufidaSubjectInfo;

        /// <summary>
        /// 去年科目发生额
        /// </summary>
        private decimal prevYearValue;

        /// <summary>
        /// 科目发生额与去年同期比较
        /// </summary>
        private decimal compareToPrevYear;

        /// <summary>
        /// 每个月的预算额
        /// </summary>
        private decimal[] monthPreMoneyArray;

        /// <summary>
        /// 每个月的实际发生额
        /// </summary>
        private decimal[] monthRealMoneyArray;

        /// <summary>
        /// 每个月的调整发生额
        /// </summary>
        private decimal[] monthAdjustMoneyArray;

        /// <summary>
        /// 每个月的已申请额度
        /// </summary>
        private decimal[] monthApplyedMoneyArray;

        /// <summary>
        /// 每个月的已冻结发生额
        /// </summary>
        private decimal[] monthApplyFreezeMoneyArray;

        /// <summary>
        /// 每个月的已汇报冻结额度
        /// </summary>
        private decimal[] monthReportingFreezeMoneyArray;

        /// <summary>
        /// 每个月的已兄弟部门调用额度
        /// </summary>
        private decimal[] monthCallBrotherMoneyArray;

        /// <summary>
        /// 设置查询预算表时是向上走还是向下走, 1 向下, -1 向上
        /// </summary>
        private int direction; 
        /************************************Get Set***************************************/

        public int ID
        {
            set { this.id = value; }
            get { return this.id; }
        }

        /// <summary>
        /// Stays 0 until set. Nothing in this class checks that it refers to an existing budget
        /// plan.
        /// </summary>
        public int BudgetPlanID
        {
            set { this.budgetPlanID = value; }
            get { return this.budgetPlanID; }
        }

        public int SubjectCodeID
        {
            set { this.subjectCodeID = value; }
            get { return this.subjectCodeID; }
        }

        /// <summary>
        /// SubjectCode and SubjectCodeName are null until assigned, not empty strings, so callers
        /// that concatenate or compare them must allow for null.
        /// </summary>
        public string SubjectCode
        {
            set { this.subjectCode = value; }
            get { return this.subjectCode; }
        }

        /// <summary>
        /// 科目名称
        /// </summary>
        public string SubjectCodeName
        {
            set { this.subjectCodeName = value; }
            get { return this.subjectCodeName; }
        }
        
        /// <summary>
        /// Each MnMoneyPre is a plain stored value. Changing one after MonthPreMoneyArray has been
        /// read does not update that array, because the array is built only once per instance.
        /// </summary>
        public decimal M1MoneyPre
        {
            set { this.m1MoneyPre = value; }
            get { return this.m1MoneyPre; }
        }

        /// <summary>
        /// The BudgetingFreeze properties are int while the ReportingFreeze ones are decimal.
        /// Copying a ReportingFreeze value into a BudgetingFreeze needs an explicit cast, and the
        /// cast drops any fraction.
        /// </summary>
        public int M1BudgetingFreeze
        {
            set { this.m1BudgetingFreeze = value; }
            get { return this.m1BudgetingFreeze; }
        }

        /// <summary>
        /// MnMoneyReal values are kept apart from MnMoneyPre. Nothing here derives one from the
        /// other or limits real spending to the planned amount.
        /// </summary>
        public decimal M1MoneyReal
        {
            set { this.m1MoneyReal = value; }
            get { return this.m1MoneyReal; }
        }

        /// <summary>
        /// ReportingFreeze values feed MonthReportingFreezeMoneyArray, not any BudgetingFreeze
        /// value.
        /// </summary>
        public decimal M1ReportingFreeze
        {
            set { this.m1ReportingFreeze = value; }
            get { return this.m1ReportingFreeze; }
        }
        public decimal M2MoneyPre
        {
            set { this.m2MoneyPre = value; }
            get { return this.m2MoneyPre; }
        }

        public int M2BudgetingFreeze
        {
            set { this.m2BudgetingFreeze = value; }
            get { return this.m2BudgetingFreeze; }
        }

        public decimal M2MoneyReal
        {
            set { this.m2MoneyReal = value; }
            get { return this.m2MoneyReal; }
        }

        public decimal M2ReportingFreeze
        {
            set { this.m2ReportingFreeze = value; }
            get { return this.m2ReportingFreeze; }
        }
        public decimal M3MoneyPre
        {
            set { this.m3MoneyPre = value; }
            get { return this.m3MoneyPre; }
        }

        public int M3BudgetingFreeze
        {
            set { this.m3BudgetingFreeze = value; }
            get { return this.m3BudgetingFreeze; }
        }

        public decimal M3MoneyReal
        {
            set { this.m3MoneyReal = value; }
            get { return this.m3MoneyReal; }
        }

        public decimal M3ReportingFreeze
        {
            set { this.m3ReportingFreeze = value; }
            get { return this.m3ReportingFreeze; }
        }
        public decimal M4MoneyPre
        {
            set { this.m4MoneyPre = value; }
            get { return this.m4MoneyPre; }
        }

        public int M4BudgetingFreeze
        {
            set { this.m4BudgetingFreeze = value; }
            get { return this.m4BudgetingFreeze; }
        }

        public decimal M4MoneyReal
        {
            set { this.m4MoneyReal = value; }
            get { return this.m4MoneyReal; }
        }

        public decimal M4ReportingFreeze
        {
            set { this.m4ReportingFreeze = value; }
            get { return this.m4ReportingFreeze; }
        }
        public decimal M5MoneyPre
        {
            set { this.m5MoneyPre = value; }
            get { return this.m5MoneyPre; }
        }

        public int M5BudgetingFreeze
        {
            set { this.m5BudgetingFreeze = value; }
            get { return this.m5BudgetingFreeze; }
        }

        public decimal M5MoneyReal
        {
            set { this.m5MoneyReal = value; }
            get { return this.m5MoneyReal; }
        }

        public decimal M5ReportingFreeze
        {
            set { this.m5ReportingFreeze = value; }
            get { return this.m5ReportingFreeze; }
        }
        public decimal M6MoneyPre
        {
            set { this.m6MoneyPre = value; }
            get { return this.m6MoneyPre; }
        }

        public int M6BudgetingFreeze
        {
            set { this.m6BudgetingFreeze = value; }
            get { return this.m6BudgetingFreeze; }
        }

        public decimal M6MoneyReal
        {
            set { this.m6MoneyReal = value; }
            get { return this.m6MoneyReal; }
        }

        public decimal M6ReportingFreeze
        {
            set { this.m6ReportingFreeze = value; }
            get { return this.m6ReportingFreeze; }
        }

        public decimal M7MoneyPre
        {
            set { this.m7MoneyPre = value; }
            get { return this.m7MoneyPre; }
        }

        public int M7BudgetingFreeze
        {
            set { this.m7BudgetingFreeze = value; }
            get { return this.m7BudgetingFreeze; }
        }

        public decimal M7MoneyReal
        {
            set { this.m7MoneyReal = value; }
            get { return this.m7MoneyReal; }
        }

        public decimal M7ReportingFreeze
        {
            set { this.m7ReportingFreeze = value; }
            get { return this.m7ReportingFreeze; }
        }
        public decimal M8MoneyPre
        {
            set { this.m8MoneyPre = value; }
            get { return this.m8MoneyPre; }
        }

        public int M8BudgetingFreeze
        {
            set { this.m8BudgetingFreeze = value; }
            get { return this.m8BudgetingFreeze; }
        }

        public decimal M8MoneyReal
        {
            set { this.m8MoneyReal = value; }
            get { return this.m8MoneyReal; }
        }

        public decimal M8ReportingFreeze
        {
            set { this.m8ReportingFreeze = value; }
            get { return this.m8ReportingFreeze; }
        }
        public decimal M9MoneyPre
        {
            set { this.m9MoneyPre = value; }
            get { return this.m9MoneyPre; }
        }

        public int M9BudgetingFreeze
        {
            set { this.m9BudgetingFreeze = value; }
            get { return this.m9BudgetingFreeze; }
        }

        public decimal M9MoneyReal
        {
            set { this.m9MoneyReal = value; }
            get { return this.m9MoneyReal; }
        }

        public decimal M9ReportingFreeze
        {
            set { this.m9ReportingFreeze = value; }
            get { return this.m9ReportingFreeze; }
        }

        public decimal M10MoneyPre
        {
            set { this.m10MoneyPre = value; }
            get { return this.m10MoneyPre; }
        }

        public int M10BudgetingFreeze
        {
            set { this.m10BudgetingFreeze = value; }
            get { return this.m10BudgetingFreeze; }
        }

        public decimal M10MoneyReal
        {
            set { this.m10MoneyReal = value; }
            get { return this.m10MoneyReal; }
        }

        public decimal M10ReportingFreeze
        {
            set { this.m10ReportingFreeze = value; }
            get { return this.m10ReportingFreeze; }
        }
        public decimal M11MoneyPre
        {
            set { this.m11MoneyPre = value; }
            get { return this.m11MoneyPre; }
        }

        public int M11BudgetingFreeze
        {
            set { this.m11BudgetingFreeze = value; }
            get { return this.m11BudgetingFreeze; }
        }

        public decimal M11MoneyReal
        {
            set { this.m11MoneyReal = value; }
            get { return this.m11MoneyReal; }
        }

        public decimal M11ReportingFreeze
        {
            set { this.m11ReportingFreeze = value; }
            get { return this.m11ReportingFreeze; }
        }
        public decimal M12MoneyPre
        {
            set { this.m12MoneyPre = value; }
            get { return this.m12MoneyPre; }
        }

        public int M12BudgetingFreeze
        {
            set { this.m12BudgetingFreeze = value; }
            get { return this.m12BudgetingFreeze; }
        }

        public decimal M12MoneyReal
        {
            set { this.m12MoneyReal = value; }
            get { return this.m12MoneyReal; }
        }

        public decimal M12ReportingFreeze
        {
            set { this.m12ReportingFreeze = value; }
            get { return this.m12ReportingFreeze; }
        }

        /// <summary>
        /// Stored on its own. Nothing here keeps it equal to the sum of M1MoneyPre through
        /// M12MoneyPre. For example, raising M1MoneyPre from 100 to 150 leaves MonthAllPre
        /// unchanged until a caller sets it again.
        /// </summary>
        public decimal MonthAllPre
        {
            set { this.monthAllPre = value; }
            get { return this.monthAllPre; }
        }

        /// <summary>
        /// Null until assigned.
        /// </summary>
        public string Remark
        {
            set { this.remark = value; }
            get { return this.remark; }
        }

        /// <summary>
        /// Monthly adjusted amounts are separate from MnMoneyPre. Adding an adjustment here does
        /// not change the planned amount or MonthAllPre.
        /// </summary>
        public decimal M1AdjustMoney
        {
            set { this.m1AdjustMoney = value; }
            get { return this.m1AdjustMoney; }
        }

        public decimal M2AdjustMoney
        {
            set { this.m2AdjustMoney = value; }
            get { return this.m2AdjustMoney; }
        }

        public decimal M3AdjustMoney
        {
            set { this.m3AdjustMoney = value; }
            get { return this.m3AdjustMoney; }
        }

        public decimal M4AdjustMoney
        {
            set { this.m4AdjustMoney = value; }
            get { return this.m4AdjustMoney; }
        }

        public decimal M5AdjustMoney
        {
            set { this.m5AdjustMoney = value; }
            get { return this.m5AdjustMoney; }
        }

        public decimal M6AdjustMoney
        {
            set { this.m6AdjustMoney = value; }
            get { return this.m6AdjustMoney; }
        }

        public decimal M7AdjustMoney
        {
            set { this.m7AdjustMoney = value; }
            get { return this.m7AdjustMoney; }
        }

        public decimal M8AdjustMoney
        {
            set { this.m8AdjustMoney = value; }
            get { return this.m8AdjustMoney; }
        }

        public decimal M9AdjustMoney
        {
            set { this.m9AdjustMoney = value; }
            get { return this.m9AdjustMoney; }
        }

        public decimal M10AdjustMoney
        {
            set { this.m10AdjustMoney = value; }
            get { return this.m10AdjustMoney; }
        }

        public decimal M11AdjustMoney
        {
            set { this.m11AdjustMoney = value; }
            get { return this.m11AdjustMoney; }
        }

        public decimal M12AdjustMoney
        {
            set { this.m12AdjustMoney = value; }
            get { return this.m12AdjustMoney; }
        }

        /// <summary>
        /// Monthly applied amounts. The name is spelled Applyed, and MonthApplyedMoneyArray follows
        /// the same spelling.
        /// </summary>
        public decimal M1ApplyedMoney
        {
            set { this.m1ApplyedMoney = value; }
            get { return this.m1ApplyedMoney; }
        }

        public decimal M2ApplyedMoney
        {
            set { this.m2ApplyedMoney = value; }
            get { return this.m2ApplyedMoney; }
        }

        public decimal M3ApplyedMoney
        {
            set { this.m3ApplyedMoney = value; }
            get { return this.m3ApplyedMoney; }
        }

        public decimal M4ApplyedMoney
        {
            set { this.m4ApplyedMoney = value; }
            get { return this.m4ApplyedMoney; }
        }

        public decimal M5ApplyedMoney
        {
            set { this.m5ApplyedMoney = value; }
            get { return this.m5ApplyedMoney; }
        }

        public decimal M6ApplyedMoney
        {
            set { this.m6ApplyedMoney = value; }
            get { return this.m6ApplyedMoney; }
        }

        public decimal M7ApplyedMoney
        {
            set { this.m7ApplyedMoney = value; }
            get { return this.m7ApplyedMoney; }
        }

        public decimal M8ApplyedMoney
        {
            set { this.m8ApplyedMoney = value; }
            get { return this.m8ApplyedMoney; }
        }

        public decimal M9ApplyedMoney
        {
            set { this.m9ApplyedMoney = value; }
            get { return this.m9ApplyedMoney; }
        }

        public decimal M10ApplyedMoney
        {
            set { this.m10ApplyedMoney = value; }
            get { return this.m10ApplyedMoney; }
        }

        public decimal M11ApplyedMoney
        {
            set { this.m11ApplyedMoney = value; }
            get { return this.m11ApplyedMoney; }
        }

        public decimal M12ApplyedMoney
        {
            set { this.m12ApplyedMoney = value; }
            get { return this.m12ApplyedMoney; }
        }


        /// <summary>
        /// Applied-and-frozen amounts are held separately from MnApplyedMoney. Nothing in this
        /// class requires the frozen part to stay within the applied amount.
        /// </summary>
        public decimal M1ApplyFreeze
        {
            set { this.m1ApplyFreeze = value; }
            get { return this.m1ApplyFreeze; }
        }

        public decimal M2ApplyFreeze
        {
            set { this.m2ApplyFreeze = value; }
            get { return this.m2ApplyFreeze; }
        }

        public decimal M3ApplyFreeze
        {
            set { this.m3ApplyFreeze = value; }
            get { return this.m3ApplyFreeze; }
        }

        public decimal M4ApplyFreeze
        {
            set { this.m4ApplyFreeze = value; }
            get { return this.m4ApplyFreeze; }
        }

        public decimal M5ApplyFreeze
        {
            set { this.m5ApplyFreeze = value; }
            get { return this.m5ApplyFreeze; }
        }

        public decimal M6ApplyFreeze
        {
            set { this.m6ApplyFreeze = value; }
            get { return this.m6ApplyFreeze; }
        }

        public decimal M7ApplyFreeze
        {
            set { this.m7ApplyFreeze = value; }
            get { return this.m7ApplyFreeze; }
        }

        public decimal M8ApplyFreeze
        {
            set { this.m8ApplyFreeze = value; }
            get { return this.m8ApplyFreeze; }
        }

        public decimal M9ApplyFreeze
        {
            set { this.m9ApplyFreeze = value; }
            get { return this.m9ApplyFreeze; }
        }

        public decimal M10ApplyFreeze
        {
            set { this.m10ApplyFreeze = value; }
            get { return this.m10ApplyFreeze; }
        }

        public decimal M11ApplyFreeze
        {
            set { this.m11ApplyFreeze = value; }
            get { return this.m11ApplyFreeze; }
        }

        public decimal M12ApplyFreeze
        {
            set { this.m12ApplyFreeze = value; }
            get { return this.m12ApplyFreeze; }
        }

        /// <summary>
        /// Monthly amounts taken by sibling departments. They are plain stored values and are not
        /// subtracted from any other amount here.
        /// </summary>
        public decimal M1CallBrotherMoney
        {
            set { this.m1CallBrotherMoney = value; }
            get { return this.m1CallBrotherMoney; }
        }

        public decimal M2CallBrotherMoney
        {
            set { this.m2CallBrotherMoney = value; }
            get { return this.m2CallBrotherMoney; }
        }

        public decimal M3CallBrotherMoney
        {
            set { this.m3CallBrotherMoney = value; }
            get { return this.m3CallBrotherMoney; }
        }

        public decimal M4CallBrotherMoney
        {
            set { this.m4CallBrotherMoney = value; }
            get { return this.m4CallBrotherMoney; }
        }

        public decimal M5CallBrotherMoney
        {
            set { this.m5CallBrotherMoney = value; }
            get { return this.m5CallBrotherMoney; }
        }

        public decimal M6CallBrotherMoney
        {
            set { this.m6CallBrotherMoney = value; }
            get { return this.m6CallBrotherMoney; }
        }

        public decimal M7CallBrotherMoney
        {
            set { this.m7CallBrotherMoney = value; }
            get { return this.m7CallBrotherMoney; }
        }

        public decimal M8CallBrotherMoney
        {
            set { this.m8CallBrotherMoney = value; }
            get { return this.m8CallBrotherMoney; }
        }

        public decimal M9CallBrotherMoney
        {
            set { this.m9CallBrotherMoney = value; }
            get { return this.m9CallBrotherMoney; }
        }

        public decimal M10CallBrotherMoney
        {
            set { this.m10CallBrotherMoney = value; }
            get { return this.m10CallBrotherMoney; }
        }

        public decimal M11CallBrotherMoney
        {
            set { this.m11CallBrotherMoney = value; }
            get { return this.m11CallBrotherMoney; }
        }

        public decimal M12CallBrotherMoney
        {
            set { this.m12CallBrotherMoney = value; }
            get { return this.m12CallBrotherMoney; }
        }

        /// <summary>
        /// Null until assigned. Callers that read subject details through this property must check
        /// for null first.
        /// </summary>
        public UfidaSubjectDTO UfidaSubjectInfo
        {
            set { this.ufidaSubjectInfo = value; }
            get { return this.ufidaSubjectInfo; }
        }

        /// <summary>
        /// Stored as given. It is not filled from any monthly field in this class.
        /// </summary>
        public decimal PrevYearValue
        {
            set { this.prevYearValue = value; }
            get { return this.prevYearValue; }
        }

        /// <summary>
        /// Stored as given. It is not computed here from PrevYearValue or the monthly amounts, so
        /// it only holds what the caller put in.
        /// </summary>
        public decimal CompareToPrevYear
        {
            set { this.compareToPrevYear = value; }
            get { return this.compareToPrevYear; }
        }
        
        /// <summary>
        /// Built on first read from M1MoneyPre..M12MoneyPre and then cached. With M3MoneyPre = 500,
        /// element [2] is 500. If M3MoneyPre is later set to 800, element [2] still reads 500 on
        /// this instance.
        /// </summary>
        public decimal[] MonthPreMoneyArray
        {
            get 
            {
                // There is no setter and nothing else resets the field. This null check therefore
                // succeeds only on the first read, and all monthly values must be set before then.
                if (monthPreMoneyArray == null)
                {
                    monthPreMoneyArray = new decimal[12] { 
                        M1MoneyPre,
                        M2MoneyPre,
                        M3MoneyPre,
                        M4MoneyPre,
                        M5MoneyPre,
                        M6MoneyPre,
                        M7MoneyPre,
                        M8MoneyPre, 
                        M9MoneyPre,
                        M10MoneyPre,
                        M11MoneyPre,
                        M12MoneyPre
                    };
                }

                // Returns the same array instance on every read. Writing an element changes what
                // later reads see, but it does not write back to M1MoneyPre..M12MoneyPre.
                return monthPreMoneyArray; 
            }
        }

        /// <summary>
        /// A snapshot of M1MoneyReal..M12MoneyReal taken on first read, with index 0 for January.
        /// Later changes to the MnMoneyReal properties are not reflected.
        /// </summary>
        public decimal[] MonthRealMoneyArray
        {
            get
            {
                if (monthRealMoneyArray == null)
                {
                    monthRealMoneyArray = new decimal[12] { 
                        M1MoneyReal,
                        M2MoneyReal,
                        M3MoneyReal,
                        M4MoneyReal,
                        M5MoneyReal,
                        M6MoneyReal,
                        M7MoneyReal,
                        M8MoneyReal, 
                        M9MoneyReal,
                        M10MoneyReal,
                        M11MoneyReal,
                        M12MoneyReal
                    };
                }

                return monthRealMoneyArray; 
            }
        }

        /// <summary>
        /// A snapshot of M1AdjustMoney..M12AdjustMoney taken on first read. Changes made afterwards
        /// through the MnAdjustMoney setters do not reach this array.
        /// </summary>
        public decimal[] MonthAdjustMoneyArray
        {
            get
            {
                if (monthAdjustMoneyArray == null)
                {
                    monthAdjustMoneyArray = new decimal[12] { 
                        M1AdjustMoney,
                        M2AdjustMoney,
                        M3AdjustMoney,
                        M4AdjustMoney,
                        M5AdjustMoney,
                        M6AdjustMoney,
                        M7AdjustMoney,
                        M8AdjustMoney, 
                        M9AdjustMoney,
                        M10AdjustMoney,
                        M11AdjustMoney,
                        M12AdjustMoney
                    };
                }

                return monthAdjustMoneyArray; 
            }
        }

        /// <summary>
        /// A snapshot of M1ApplyedMoney..M12ApplyedMoney taken on first read. Element [11] is
        /// December's applied amount.
        /// </summary>
        public decimal[] MonthApplyedMoneyArray
        {
            get
            {
                if (monthApplyedMoneyArray == null)
                {
                    monthApplyedMoneyArray = new decimal[12] { 
                        M1ApplyedMoney,
                        M2ApplyedMoney,
                        M3ApplyedMoney,
                        M4ApplyedMoney,
                        M5ApplyedMoney,
                        M6ApplyedMoney,
                        M7ApplyedMoney,
                        M8ApplyedMoney, 
                        M9ApplyedMoney,
                        M10ApplyedMoney,
                        M11ApplyedMoney,
                        M12ApplyedMoney
                    };
                }

                return monthApplyedMoneyArray;
            }
        }

        /// <summary>
        /// A snapshot of M1ApplyFreeze..M12ApplyFreeze taken on first read. Writes into the
        /// returned array stay in the array only.
        /// </summary>
        public decimal[] MonthApplyFreezeMoneyArray
        {
            get
            {
                if (monthApplyFreezeMoneyArray == null)
                {
                    monthApplyFreezeMoneyArray = new decimal[12] { 
                        M1ApplyFreeze,
                        M2ApplyFreeze,
                        M3ApplyFreeze,
                        M4ApplyFreeze,
                        M5ApplyFreeze,
                        M6ApplyFreeze,
                        M7ApplyFreeze,
                        M8ApplyFreeze, 
                        M9ApplyFreeze,
                        M10ApplyFreeze,
                        M11ApplyFreeze,
                        M12ApplyFreeze
                    };
                }

                return monthApplyFreezeMoneyArray;
            }
        }

        /// <summary>
        /// Built from the decimal ReportingFreeze values. No array is offered for the int
        /// BudgetingFreeze values, so those must be read month by month.
        /// </summary>
        public decimal[] MonthReportingFreezeMoneyArray
        {
            get
            {
                if (monthReportingFreezeMoneyArray == null)
                {
                    monthReportingFreezeMoneyArray = new decimal[12] { 
                        M1ReportingFreeze,
                        M2ReportingFreeze,
                        M3ReportingFreeze,
                        M4ReportingFreeze,
                        M5ReportingFreeze,
                        M6ReportingFreeze,
                        M7ReportingFreeze,
                        M8ReportingFreeze, 
                        M9ReportingFreeze,
                        M10ReportingFreeze,
                        M11ReportingFreeze,
                        M12ReportingFreeze
                    };
                }

                return monthReportingFreezeMoneyArray;
            }
        }

        /// <summary>
        /// A snapshot of M1CallBrotherMoney..M12CallBrotherMoney taken on first read, with index 0
        /// for January.
        /// </summary>
        public decimal[] MonthCallBrotherMoneyArray
        {
            get
            {
                if (monthCallBrotherMoneyArray == null)
                {
                    monthCallBrotherMoneyArray = new decimal[12] { 
                        M1CallBrotherMoney,
                        M2CallBrotherMoney,
                        M3CallBrotherMoney,
                        M4CallBrotherMoney,
                        M5CallBrotherMoney,
                        M6CallBrotherMoney,
                        M7CallBrotherMoney,
                        M8CallBrotherMoney, 
                        M9CallBrotherMoney,
                        M10CallBrotherMoney,
                        M11CallBrotherMoney,
                        M12CallBrotherMoney
                    };
                }

                return monthCallBrotherMoneyArray;
            }
        }

        /// <summary>
        /// Stored without any check. Values other than 1 or -1 are accepted here.
        /// </summary>
        public int Direction
        {
            get { return direction; }
            set { direction = value; }
        }
    }
}
