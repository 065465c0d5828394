using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.BranchDocnoLib;

namespace BudgetManageLib
{
    /// <summary>
    /// One expense report detail line as mapped by BudgetERDetailDAO.RowToObj. TaskID is the key
    /// that joins it to its report header.
    /// </summary>
    public class BudgetERDetailDTO
    {
        /********************************Base*******************************************/

        /// <summary>
        /// 任务编码
        /// </summary>
        private int taskID;


        /// <summary>
        /// 账期ID
        /// </summary>
        private int termID;

        /// <summary>
        /// 月份
        /// </summary>
        private int month;

        /// <summary>
        /// 科目编码
        /// </summary>
        private string subjectCode;

        /// <summary>
        /// 部门名称
        /// </summary>
        private string departmentName;

        /// <summary>
        /// 科目名称
        /// </summary>
        private string subjectName;

        /// <summary>
        /// 费用说明
        /// </summary>
        private string expenseDetail;

        /// <summary>
        /// 报销金额
        /// </summary>
        private decimal reportMoney;

        /// <summary>
        /// 预算方案编号
        /// </summary>
        private int budgetPlanID;


        /*********************************Get Set***************************************/

        public int TaskID
        {
            set { this.taskID = value; }
            get { return this.taskID; }
        }
        /// <summary>
        /// Filled from the TermID column by RowToObj. It is 0 when that column is null, as long as
        /// CNullToInt returns 0 for null.
        /// </summary>
        public int TermID
        {
            set { this.termID = value; }
            get { return this.termID; }
        }

        /// <summary>
        /// RowToObj never sets this, so it stays 0 unless a caller assigns it.
        /// </summary>
        public int Month
        {
            set { this.month = value; }
            get { return this.month; }
        }

        /// <summary>
        /// 科目编码
        /// </summary>
        public string SubjectCode
        {
            set { this.subjectCode = value; }
            get { return this.subjectCode; }
        }

        /// <summary>
        /// 部门
        /// </summary>
        public string DepartmentName
        {
            set { this.departmentName = value; }
            get { return this.departmentName; }
        }

        /// <summary>
        /// 科目名称
        /// </summary>
        public string SubjectName
        {
            set { this.subjectName = value; }
            get { return this.subjectName; }
        }

        /// <summary>
        /// 费用说明
        /// </summary>
        public string ExpenseDetail
        {
            set { this.expenseDetail = value; }
            get { return this.expenseDetail; }
        }

        /// <summary>
        /// 报销金额
        /// </summary>
        public decimal ReportMoney
        {
            set { this.reportMoney = value; }
            get { return this.reportMoney; }
        }

        /// <summary>
        /// 预算方案ID
        /// </summary>
        public int BudgetPlanID
        {
            // Filled by RowToObj from the row's BudgetPlanID column. In FindByExpenseReportID that
            // column can be the header's or the detail's plan, depending on the system setting.
            set { this.budgetPlanID = value; }
            get { return this.budgetPlanID; }
        }
    }
}
