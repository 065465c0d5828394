/*
 * Carries one confirmed income line: task and budget plan ids, subject code and name, the month as
 * text and the reported amount. BudgetIncomeReport fills one from each query row, using
 * BudgetPlanID and SubjectCode to pick the budget row and CurrMonth to pick the column.
 */
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;


namespace BudgetManageLib
{
    public class BudgetIncomeReportDetailDTO : NSBPMDetailEntityBase
    {
        private int _taskID;
        private int _budgetPlanID;
        private string _subjectCode;
        private string _subjectName;
        private string _currMonth;
        private decimal _ReportMoney;

        public int TaskID
        {
            set { _taskID = value; }
            get { return _taskID; }
        }

        public int BudgetPlanID
        {
            set { _budgetPlanID = value; }
            get { return _budgetPlanID; }
        }

        public string SubjectCode
        {
            set { _subjectCode = value; }
            get { return _subjectCode; }
        }

        public string SubjectName
        {
            set { _subjectName = value; }
            get { return _subjectName; }
        }

        /// <summary>
        /// Text, not a number; BudgetIncomeReport accepts it only as an integer from 1 to 12 before
        /// inserting it into a column name such as M3MoneyReal.
        /// </summary>
        public string CurrMonth
        {
            set { _currMonth = value; }
            get { return _currMonth; }
        }

        public decimal ReportMoney
        {
            set { _ReportMoney = value; }
            get { return _ReportMoney; }
        }

       
    }
}
