/*
 * Data-access object bound to the Budget_IncomeReport table through its base constructor.
 */
using COSystemLib;
using COSystemLib.Base;

namespace BudgetManageLib
{
    class BudgetIncomeReportDAO : BusinessBase
    {
        public BudgetIncomeReportDAO()
            : base("Budget_IncomeReport")
        {
        }
    }
}
