/*
 * Describes one subject line of an income application, filled by BudgetIncomeApplyDTO from its
 * packed detail text: subject code and name, the current month's prior amount, the applied amount,
 * a remark and an integer flag saying whether the subject is an other subject.
 */
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;


namespace BudgetManageLib
{
    public class BudgetIncomeApplyDetailDTO : NSBPMDetailEntityBase
    {
        private string _subjectCode;
        private string _subjectName;
        private decimal _currMonthMoneyPre;
        private decimal _applyMoney;
        private int _isOtherSubject;
        private bool _bIsOtherSubject;
        private string _applyRemark;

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

        public decimal CurrMonthMoneyPre
        {
            set { _currMonthMoneyPre = value; }
            get { return _currMonthMoneyPre; }
        }

        public decimal ApplyMoney
        {
            set { _applyMoney = value; }
            get { return _applyMoney; }
        }

        public string ApplyRemark
        {
            set { _applyRemark = value; }
            get { return _applyRemark; }
        }

        /// <summary>
        /// Computed from IsOtherSubject on each read: true only for the value 1, so 0, 2 or any
        /// other number reads as false.
        /// </summary>
        public bool BIsOtherSubject
        {
            get
            {
                if (IsOtherSubject == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public int IsOtherSubject
        {
            set { _isOtherSubject = value; }
            get { return _isOtherSubject; }
        }

       
    }
}
