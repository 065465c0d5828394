/*
 * Holds one line item of a purchase plan application as plain properties.
 * BudgetPurchasePlanDTO.PurchasePlanDetailList fills these properties from the ten '∝'-separated
 * fields of a DetailData row, in the order SubjectCode, SubjectName, CurrMonthMoneyPre,
 * CanApplyMoney, Name, Unit, Price, CountNum, ApplyMoney and ApplyRemark. It also sets the
 * inherited TaskID and TermID.
 */
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    //采购计划申请表（从表）
    public class BudgetPurchasePlanDetailDTO : NSBPMDetailEntityBase
    { 
        
        private string _subjectCode;
        private string _subjectName;
        private decimal _currMonthMoneyPre;
        private decimal _canApplyMoney;

        private decimal _applyMoney;
        private string _applyRemark;

        private string _name;
        private string _unit;
        private decimal _price;
        private decimal _countNum;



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

        //当月分配到的预算
        public decimal CurrMonthMoneyPre
        {
            get { return _currMonthMoneyPre; }
            set { _currMonthMoneyPre = value; }
        }

        //本月可申请
        public decimal CanApplyMoney
        {
            get { return _canApplyMoney; }
            set { _canApplyMoney = value; }
        }

        public string ApplyRemark
        {
            get { return _applyRemark; }
            set { _applyRemark = value; }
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

        /// <summary>
        /// Price and CountNum come from fields 6 and 7. Nothing here derives ApplyMoney from them
        /// or checks it against their product.
        /// </summary>
        public decimal Price
        {
            get { return _price; }
            set { _price = value; }
        }

        public decimal CountNum
        {
            get { return _countNum; }
            set { _countNum = value; }
        }
        /// <summary>
        /// 申请金额
        /// </summary>
        public decimal ApplyMoney
        {
            // ApplyMoney is stored exactly as given in field 8, so a row's amount need not equal
            // Price times CountNum or stay within CanApplyMoney.
            get { return _applyMoney; }
            set { _applyMoney = value; }
        }
      
    }
}
