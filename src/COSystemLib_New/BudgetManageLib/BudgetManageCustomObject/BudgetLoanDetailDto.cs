/*
 * Holds one detail row of a budget loan form: the budget plan, the subject code and name, the item
 * name and unit, the available price, count and money, and the reported price, count and money.
 * BudgetLoanDto.BudgetLoanDetailList builds instances from its delimited DetailData string and
 * also sets the inherited TaskID and TermID. Every property is a plain get/set with no validation
 * or computation.
 */
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    /// <summary>
    /// 预算借款Dto
    /// </summary>
    public class BudgetLoanDetailDto : NSBPMDetailEntityBase
    {
        private string _subjectCode;
        private string _subjectName;
        private int _budgetPlanID;
        private string _budgetTitle;
        private decimal _reportMoney;
        /// <summary>
        /// Filled from an optional thirteenth column of a detail row; it is set to an empty string
        /// when the row has only twelve columns.
        /// </summary>
        private string _expenseDetail;
        private string _name;
        private string _unit;
        /// <summary>
        /// Can* values come from columns 6 to 8 of a parsed detail row. They are stored as given,
        /// and nothing here checks them against the Report* values.
        /// </summary>
        private decimal _canPrice;
        private decimal _canReportCountNum;
        private decimal _canReportMoney;
        /// <summary>
        /// Report* values come from columns 9 to 11. ReportMoney is read from column 11 rather than
        /// computed from ReportPrice times ReportCountNum.
        /// </summary>
        private decimal _reportPrice;
        private decimal _reportCountNum;

        public string SubjectCode
        {
            get { return _subjectCode; }
            set { _subjectCode = value; }
        }

        public string SubjectName
        {
            get { return _subjectName; }
            set { _subjectName = value; }
        }

        public int BudgetPlanID
        {
            get { return _budgetPlanID; }
            set { _budgetPlanID = value; }
        }

        public string BudgetTitle
        {
            get { return _budgetTitle; }
            set { _budgetTitle = value; }
        }

        public string ExpenseDetail
        {
            get { return _expenseDetail; }
            set { _expenseDetail = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Unit
        {
            get { return _unit; }
            set { _unit = value; }
        }

        public decimal CanPrice
        {
            get { return _canPrice; }
            set { _canPrice = value; }
        }

        public decimal CanReportCountNum
        {
            get { return _canReportCountNum; }
            set { _canReportCountNum = value; }
        }

        public decimal CanReportMoney
        {
            get { return _canReportMoney; }
            set { _canReportMoney = value; }
        }

        public decimal ReportPrice
        {
            get { return _reportPrice; }
            set { _reportPrice = value; }
        }

        public decimal ReportCountNum
        {
            get { return _reportCountNum; }
            set { _reportCountNum = value; }
        }

        public decimal ReportMoney
        {
            get { return _reportMoney; }
            set { _reportMoney = value; }
        }
    }

}
