/*
 * Holds the header values of a budget expense application and turns two delimited strings into
 * structured records. DetailData is parsed into BudgetExpenseApplyDetailDTO objects on the first
 * read of ExpenseApplyDetailList, and that list is cached, so DetailData and TaskID must be set
 * before that read. ApplyData is split into a fresh list of Hashtables on every read of
 * ApplyDataRecordList. ApplyMonthValue gives a month number taken from the ApplyMonth text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    /// <summary>
    /// TaskID, which is read below, is not declared in this class, so it is inherited from
    /// NSBPMEntityBase or one of its bases.
    /// </summary>
    public class BudgetExpenseApplyDTO : NSBPMEntityBase
    {
        private int _budgetPlanID;
        private DateTime _lastCommitDateTime;
        private int _updateFlag;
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
        private List<BudgetExpenseApplyDetailDTO> _expenseApplyDetailList;

        public List<BudgetExpenseApplyDetailDTO> ExpenseApplyDetailList
        {
            get
            {
                // The list is built only while the field is null. After that, later changes to
                // DetailData or TaskID are not reflected until the field is cleared.
                if (_expenseApplyDetailList == null)
                {
                    _expenseApplyDetailList = new List<BudgetExpenseApplyDetailDTO>();

                    if (!string.IsNullOrEmpty(DetailData))
                    {
                        string[] dataRows = DetailData.Split('§');

                        // TermID uses the index in the split array, so skipped rows still use up a
                        // number. For example, "A§§B" gives the rows "A", "" and "B", and their
                        // TermIDs are 1 and 3.
                        for (int i = 0; i < dataRows.Length; i++)
                        {
                            if (string.IsNullOrEmpty(dataRows[i]))
                                continue;

                            // Each row needs at least seven '∝'-separated columns in this order:
                            // subject code, subject name, current-month amount, amount that can be
                            // applied, applied amount, other-subject flag, remark. Shorter rows
                            // are dropped without an error, and any columns after the seventh are
                            // ignored.
                            string[] dataCols = dataRows[i].Split('∝');
                            BudgetExpenseApplyDetailDTO detailObj = new BudgetExpenseApplyDetailDTO();

                            // 拆分单条数据
                            if (dataCols.Length >= 7)
                            {
                                detailObj.ApplyRemark = PublicFuction.CNullToStr(dataCols[6]);
                                detailObj.IsOtherSubject = PublicFuction.CNullToInt(dataCols[5]);
                                detailObj.ApplyMoney = PublicFuction.CNullToDec(dataCols[4]);
                                detailObj.CanApplyMoney = PublicFuction.CNullToDec(dataCols[3]);
                                detailObj.CurrMonthMoneyPre = PublicFuction.CNullToDec(dataCols[2]);
                                detailObj.SubjectCode = dataCols[0];
                                detailObj.SubjectName = dataCols[1];
                                // The parent's TaskID is copied at parse time, which is why it
                                // must be set before the first read.
                                detailObj.TaskID = this.TaskID;
                                detailObj.TermID = i + 1;

                                _expenseApplyDetailList.Add(detailObj);
                            }
                        }
                    }
                }

                return _expenseApplyDetailList;
            }
        }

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

        public string ApplyData
        {
            get { return _applyData; }
            set { _applyData = value; }
        }

        public string ApplyPerson
        {
            get { return _applyPerson; }
            set { _applyPerson = value; }
        }

        public string ApplyAccount
        {
            get { return _applyAccount; }
            set { _applyAccount = value; }
        }

        public string Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }

        public string ApplyMonth
        {
            get { return _applyMonth; }
            set { _applyMonth = value; }
        }

        public int ApplyMonthValue
        {
            get
            {
                DateTime applyMonthValue;
                // TryParse follows the current culture's date rules. Any text that parses to a day
                // in March returns 3. Null, empty or unparseable text returns 0.
                if (DateTime.TryParse(ApplyMonth, out applyMonthValue))
                {
                    return applyMonthValue.Month;
                }
                else
                {
                    return 0;
                }

            }
        }

        public int DepartmentLevel
        {
            get { return _departmentLevel; }
            set { _departmentLevel = value; }
        }

        /// <summary>
        /// This is a stored value, not a sum of ExpenseApplyDetailList, so the caller keeps the two
        /// consistent.
        /// </summary>
        public decimal TotalApplyMoney
        {
            get { return _totalApplyMoney; }
            set { _totalApplyMoney = value; }
        }

        public string DepartmentLevelName
        {
            get { return _departmentLevelName; }
            set { _departmentLevelName = value; }
        }

        /// <summary>
        /// 分解动态申报数据后的集合列表
        /// </summary>
        public List<Hashtable> ApplyDataRecordList
        {
            get
            {
                // A new list is built on every read. Changes made to the returned list are not
                // kept, and a null or empty ApplyData gives an empty list.
                List<Hashtable> dataList = new List<Hashtable>();
                if (!string.IsNullOrEmpty(ApplyData))
                {
                    // 多条记录用“※”分割
                    string[] rowArray = ApplyData.Split('※');
                    // 拆分单条数据为HashTable
                    for (int i = 0; i < rowArray.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(rowArray[i]))
                        {
                            // Empty segments, such as the one left by a trailing '※', are skipped,
                            // so each Hashtable comes from a non-empty segment.
                            Hashtable hashdata = PublicFunction.Str2HashTable(rowArray[i]);
                            dataList.Add(hashdata);
                        }
                    }
                }
                return dataList;
            }
        }
    }
}
