/*
 * Bundles four decimal amounts into one object whose public fields callers can read or overwrite
 * after construction.
 */
using System.Data.SqlClient;

namespace BudgetManageLib
{
    class BudgetMonthValue
    {
        public decimal preMoney;
        public decimal realMoney;
        public decimal freezeMoney;
        public decimal adjustFreezeMoney;
        /// <summary>
        /// Arguments map to fields by position, so swapping two decimals at a call site still
        /// compiles.
        /// </summary>
        public BudgetMonthValue(decimal PreMoney, decimal RealMoney, decimal FreezeMoney,decimal AdjustFreezeMoney)
        {
            preMoney = PreMoney;
            realMoney = RealMoney;
            freezeMoney = FreezeMoney;
            adjustFreezeMoney = AdjustFreezeMoney;
        }
    }
}
