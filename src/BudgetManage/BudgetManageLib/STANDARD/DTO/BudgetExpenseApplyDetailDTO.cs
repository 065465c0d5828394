/*
 * Holds one subject line of an expense application: the subject code and name, the month's planned
 * reserve, the amount that can be applied for, the amount applied for, a remark, and a
 * custom-subject flag. BudgetExpenseApplyDAO writes the amounts and the flag into
 * Budget_ExpenseApplyDetail in that order, and ApplyMoneyValidate uses SubjectCode, ApplyMoney and
 * the flag.
 */
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib;
namespace BudgetManageLib
{
    public class BudgetExpenseApplyDetailDTO : NSBPMDetailEntityBase
    {
        #region Public DTO added code block by auto generator at 2007-11-19 11:23:20

        /// <summary>
        /// 科目编号
        /// </summary>
        private string _subjectCode;
        /// <summary>
        /// 科目名称
        /// </summary>
        private string _subjectName;
        /// <summary>
        /// 月计划备付金
        /// </summary>
        private decimal _currMonthMoneyPre;
        /// <summary>
        /// 可申请金额
        /// </summary>
        private decimal _canApplyMoney;
        /// <summary>
        /// 申请金额
        /// </summary>
        private decimal _applyMoney;
        /// <summary>
        /// 是否是自定义科目
        /// </summary>
        private int _isOtherSubject=0;
        private bool _bIsOtherSubject = false;
        /// <summary>
        /// 申请备注
        /// </summary>
        private string _applyRemark;
        /// <summary>
        /// 科目编号
        /// </summary>
        public string SubjectCode
        {
            set { _subjectCode = value; }
            get { return _subjectCode; }

        }
        /// <summary>
        /// 科目名称
        /// </summary>
        public string SubjectName
        {
            set { _subjectName = value; }
            get { return _subjectName; }

        }
        /// <summary>
        /// 月计划备付金
        /// </summary>
        public decimal CurrMonthMoneyPre
        {
            set { _currMonthMoneyPre = value; }
            get { return _currMonthMoneyPre; }

        }
        /// <summary>
        /// 可申请金额
        /// </summary>
        public decimal CanApplyMoney
        {
            set { _canApplyMoney = value; }
            get { return _canApplyMoney; }

        }
        /// <summary>
        /// 申请金额
        /// </summary>
        public decimal ApplyMoney
        {
            set { _applyMoney = value; }
            get { return _applyMoney; }

        }
        /// <summary>
        /// 申请备注
        /// </summary>
        public string ApplyRemark
        {
            set { _applyRemark = value; }
            get { return _applyRemark; }

        }
        /// <summary>
        /// 是否是自定义科目
        /// </summary>
        public bool BIsOtherSubject
        {
            // Read-only view of IsOtherSubject. Only the value 1 counts as custom, so 0, 2 or -1
            // all give false, and ApplyMoneyValidate checks only lines where this is false.
            get { return IsOtherSubject == 1; }
            
        }
        /// <summary>
        /// 是否是自定义科目
        /// </summary>
        public int IsOtherSubject
        {
            // Stored as an int because the DAO appends it directly into the insert statement as a
            // number; the default is 0, meaning not custom.
            set { _isOtherSubject = value; }
            get { return _isOtherSubject; }

        }
        #endregion
    }
}
