/*
 * Defines an expense enum whose single member, BudgetReport, has the value 1.
 */
namespace BudgetManageLib.enums
{
    public enum EnumExpense
    {
        BudgetReport = 1 //费用报销:不可报销以前月份的钱
    }
}
