/*
 * Groups the shared enums of the budget module: adjustment modes, detail amount kinds, payment
 * types and one expense report type.
 */
namespace BudgetManageLib
{
    public class BudgetManageGlobal
    {
        #region 公共枚举
        public enum AdjustModifyType
        {
            FreezeAndModifyMoney = 0, //冻结资金额度,修改撤销的金额
            UnFreeze = 1, //解冻资金额度
            UnFreezeAndRollbackMoney = 2, //解冻资金额度，以及前面的冻结额度，也就是把这笔记录还原到什么都没发生的样子
            RollbackMoney=3,//回滚MonthFree与AccumulativeMoneyFree字段的值（加回去就行）
            DoNothing = 4//什么都不做
        }

        public enum BudgetDetailType
        {
            PreMoney,//预算金额
            RealMoney,//实际报销金额
            All//两者相符
        }

        /// <summary>
        /// BudgetLoanDto.PayTypeName matches these numeric values as text inside payType and pairs
        /// them with names by declaration order.
        /// </summary>
        public enum BudgetPayType
        {
            现金=1,
            支票=2,
            网银=3
        }

        public enum BudgetExpenseReportType
        {
            采购招待费报销 = 6 //按月度采购计划报销
        }
        #endregion
    }
}
