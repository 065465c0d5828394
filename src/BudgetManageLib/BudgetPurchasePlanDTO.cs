/*
 * Holds the main record of a purchase plan application and turns two delimited text fields into
 * structured lists. PurchasePlanDetailList splits DetailData into rows on '§' and fields on '∝',
 * builds BudgetPurchasePlanDetailDTO items from the rows once, and caches the list.
 * ApplyDataRecordList splits ApplyData on '※' and passes each piece to
 * PublicFunction.Str2HashTable on every read. ApplyMonthValue is derived from ApplyMonth on every
 * read. Because the detail list is cached, DetailData and TaskID must be set before
 * PurchasePlanDetailList is first read; later changes to either are not reflected in it.
 */
using System;
using System.Collections.Generic;
using COSystemLib.BPMWorkFlow;
using System.Collections;
using COSystemLib.Base;

namespace BudgetManageLib
{
    //采购计划申请表（主表）
    public class BudgetPurchasePlanDTO : NSBPMEntityBase
    {
        private int _budgetPlanID;             //预算计划ID
        private DateTime _lastCommitDateTime;  //最后提交时间
        private int _updateFlag;               //修改标识
        private string _applyData;
        private string _applyPerson;
        private string _applyAccount;
        private string _remark;
        private string _detailData;
        private string _applyMonth;
        private int _applyMonthValue;
        private int _departmentLevel;
        private string _departmentLevelName;
        private decimal _totalApplyMoney;

        private List<BudgetPurchasePlanDetailDTO> _purchasePlanDetailList;

        public List<BudgetPurchasePlanDetailDTO> PurchasePlanDetailList
        {
            get
            {
                // Parsing runs only on the first read; after that the cached list is returned,
                // even if DetailData has changed since.
                if (_purchasePlanDetailList == null)
                {
                    _purchasePlanDetailList = new List<BudgetPurchasePlanDetailDTO>();

                    // A null or empty DetailData yields an empty list, not null.
                    if (!string.IsNullOrEmpty(DetailData))
                    {

                        string[] dataRows = DetailData.Split('§');
                        for (int i = 0; i < dataRows.Length; i++)
                        {
                            // Empty rows, such as those left by a trailing '§', are skipped. The
                            // index i still counts them, so TermID follows the raw row position:
                            // for "A∝…§§B∝…" the two details get TermID 1 and 3.
                            if (string.IsNullOrEmpty(dataRows[i]))
                                continue;
                            string[] dataCols = dataRows[i].Split('∝');
                            BudgetPurchasePlanDetailDTO detailObj = new BudgetPurchasePlanDetailDTO();
                            // A row with fewer than ten fields is dropped without error, and
                            // fields past index 9 are ignored. Field order matches the format in
                            // the DetailData summary.
                            if (dataCols.Length >= 10)
                            {
                                detailObj.SubjectCode = dataCols[0];
                                detailObj.SubjectName = dataCols[1];
                                detailObj.CurrMonthMoneyPre = PublicFuction.CNullToDec(dataCols[2]);
                                detailObj.CanApplyMoney = PublicFuction.CNullToDec(dataCols[3]);

                                detailObj.Name = PublicFuction.CNullToStr(dataCols[4]);
                                detailObj.Unit = PublicFuction.CNullToStr(dataCols[5]);
                                detailObj.Price = PublicFuction.CNullToDec(dataCols[6]);
                                detailObj.CountNum = PublicFuction.CNullToDec(dataCols[7]);

                                detailObj.ApplyMoney = PublicFuction.CNullToDec(dataCols[8]);
                                detailObj.ApplyRemark = PublicFuction.CNullToStr(dataCols[9]);

                                // TaskID is copied from the main record at parse time, so setting
                                // TaskID after the first read does not reach the details.
                                detailObj.TaskID = this.TaskID;
                                // TermID is the one-based position of the row in DetailData.
                                detailObj.TermID = i + 1;

                                _purchasePlanDetailList.Add(detailObj);
                            }
                        }
                    }
                }

                return _purchasePlanDetailList;
            }
        }

        /// <summary>
        /// 采购计划明细格式：会计科目编号∝会计科目名称∝当月分配到的预算金额∝本月可申请金额∝名称∝计量单位∝单价∝数量∝申请金额∝备注
        /// </summary>
        public string DetailData
        {
            get { return _detailData; }
            set { _detailData = value; }
        }

        public int BudgetPlanID
        {
            get { return _budgetPlanID; }
            set { _budgetPlanID = value; }
        }

        public DateTime LastCommitDateTime
        {
            get { return _lastCommitDateTime; }
            set { _lastCommitDateTime = value; }
        }

        public int UpdateFlag
        {
            get { return _updateFlag; }
            set { _updateFlag = value; }
        }

        /// <summary>
        /// 采购计划申请列表
        /// </summary>
        public string ApplyData
        {
            get { return _applyData; }
            set { _applyData = value; }
        }

        /// <summary>
        /// 申请人
        /// </summary>
        public string ApplyPerson
        {
            get { return _applyPerson; }
            set { _applyPerson = value; }
        }

        /// <summary>
        /// 申请人账号
        /// </summary>
        public string ApplyAccount
        {
            get { return _applyAccount; }
            set { _applyAccount = value; }
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }

        /// <summary>
        /// 申请月份
        /// </summary>
        public string ApplyMonth
        {
            get { return _applyMonth; }
            set { _applyMonth = value; }
        }

        public int ApplyMonthValue
        {
            get
            {
                DateTime dt;
                // TryParse uses the current culture. When ApplyMonth parses, the result is its
                // month, 1 to 12. Null, empty or unparseable text gives 0.
                if (DateTime.TryParse(this.ApplyMonth, out dt))
                {
                    return dt.Month;
                }
                return 0;
            }
        }

        /// <summary>
        /// 申请单位级次
        /// </summary>
        public int DepartmentLevel
        {
            get { return _departmentLevel; }
            set { _departmentLevel = value; }
        }

        /// <summary>
        /// 总申请金额
        /// </summary>
        public decimal TotalApplyMoney
        {
            get { return _totalApplyMoney; }
            set { _totalApplyMoney = value; }
        }

        /// <summary>
        /// 申请单位部门等级名称
        /// </summary>
        public string DepartmentLevelName
        {
            get { return _departmentLevelName; }
            set { _departmentLevelName = value; }
        }

        public List<Hashtable> ApplyDataRecordList
        {
            get
            {
                // A new list is built on every read, so edits to the returned list or its
                // hashtables are not kept, and each read parses ApplyData again.
                List<Hashtable> returnList = new List<Hashtable>();
                if (!string.IsNullOrEmpty(ApplyData))
                {
                    string[] rowArray = ApplyData.Split('※');
                    for (int i = 0; i < rowArray.Length; i++)
                    {
                        // Empty pieces, such as the one after a trailing '※', are skipped and add
                        // no record.
                        if (!string.IsNullOrEmpty(rowArray[i]))
                        {
                            Hashtable hash = PublicFunction.Str2HashTable(rowArray[i]);
                            returnList.Add(hash);
                        }
                    }
                }

                return returnList;
            }
        }
    }
       
}
