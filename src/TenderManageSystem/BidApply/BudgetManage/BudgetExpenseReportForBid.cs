/*
 * Binds the bid-side budget expense report to CustomBPMHandler, passing its three constructors
 * straight through for empty, task-only, or task-and-process creation.
 */
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.CAB;
using COSystemLib.BPMWorkFlow;
using BudgetManageLib;

namespace BudgetManageLib
{
    public class BudgetExpenseReportForBid : CustomBPMHandler 
    {
        public BudgetExpenseReportForBid()
        {
        }
        public BudgetExpenseReportForBid(int taskid, string processName) 
            : base(taskid, processName)
        {
        }
        public BudgetExpenseReportForBid(int taskid)
            : base(taskid)
        { 
        }
        
    }
}
