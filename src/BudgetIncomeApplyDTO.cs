/*
 * Holds one income application as a workflow entity and turns its two packed text fields into
 * objects on demand. DetailData carries subject lines, with '§' between records and '∝' between
 * fields; IncomeApplyDetailList parses it once into BudgetIncomeApplyDetailDTO items stamped with
 * this entity's TaskID. ApplyData carries '※'-separated records that ApplyDataRecordList turns
 * into Hashtables on every read. ApplyMonthValue derives a month number from the ApplyMonth text.
 * Set DetailData and TaskID before the detail list is first read, because that result is cached.
 */
using System;
using System.Collections.Generic;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace BudgetManageLib
{
    public class BudgetIncomeApplyDTO:NSBPMEntityBase
    {
        private int _budgetPlanID;
        private DateTime _lastCommitDateTime;
        private int _updateFlag;//0:未更新 1:已更新 标记Task提交是否为修改流程
        private string _applyData;//变更前后数据
        private string _applyPerson;
        private string _applyAccount;
        private string _remark;
        private string _detailData;
        private string _applyMonth;
        private int _applyMonthValue;
        private int _departmentLevel;
        private string _departmentLevelName;
        private decimal _totalApplyMoney;      
        private List<BudgetIncomeApplyDetailDTO> _incomeApplyDetailList;

        /// <summary>
        /// Built lazily and kept in the field, so the first read fixes the list and later changes
        /// to DetailData or TaskID do not alter it. Null or empty DetailData gives an empty list,
        /// not null.
        /// </summary>
        public List<BudgetIncomeApplyDetailDTO> IncomeApplyDetailList
        {
            get
            {
                if (_incomeApplyDetailList == null)
                {
                    _incomeApplyDetailList = new List<BudgetIncomeApplyDetailDTO>();
                    if (!string.IsNullOrEmpty(DetailData))
                    {
                        // Each '§' segment is one subject line; empty segments, such as the one
                        // after a trailing '§', are skipped.
                        string[] strs = DetailData.Split('§');
                        for (int i = 0; i < strs.Length; i++)
                        {
                            if (string.IsNullOrEmpty(strs[i]))
                            {
                                continue;
                            }
                            string[] strDetails = strs[i].Split('∝');
                            BudgetIncomeApplyDetailDTO dto = new BudgetIncomeApplyDetailDTO();
                            // Field order is code, name, current-month amount, applied amount,
                            // other-subject flag, remark; a record with fewer than six fields is
                            // dropped, and fields past the sixth are ignored.
                            if (strDetails.Length >= 6)
                            {
                                dto.ApplyRemark = PublicFuction.CNullToStr(strDetails[5]);
                                dto.IsOtherSubject = PublicFuction.CNullToInt(strDetails[4]);
                                dto.ApplyMoney = PublicFuction.CNullToDec(strDetails[3]);
                                dto.CurrMonthMoneyPre = PublicFuction.CNullToDec(strDetails[2]);
                                dto.SubjectCode = strDetails[0];
                                dto.SubjectName = strDetails[1];
                                dto.TaskID = TaskID;
                                // TermID is the segment's position in the split, counting from 1,
                                // so skipped segments leave gaps: for "r1§§r2" with two valid
                                // records the TermIDs are 1 and 3.
                                dto.TermID = i + 1;
                                _incomeApplyDetailList.Add(dto);
                            }
                        }
                    }
                }
                return _incomeApplyDetailList;
            }
        }

        public string DetailData
        {
            set { _detailData = value; }
            get { return _detailData; }
        }

        public int BudgetPlanID
        {
            set { _budgetPlanID = value; }
            get { return _budgetPlanID; }
        }

        public DateTime LastCommitDateTime
        {
            set { _lastCommitDateTime = value; }
            get { return _lastCommitDateTime; }
        }

        public int UpdateFlag
        {
            set { _updateFlag = value; }
            get { return _updateFlag; }
        }

        public string ApplyData
        {
            set { _applyData = value; }
            get { return _applyData; }
        }

        public string ApplyPerson
        {
            set { _applyPerson = value; }
            get { return _applyPerson; }
        }

        public string ApplyAccount
        {
            set { _applyAccount = value; }
            get { return _applyAccount; }
        }

        public string Remark
        {
            set { _remark = value; }
            get { return _remark; }
        }

        public string ApplyMonth
        {
            set { _applyMonth = value; }
            get { return _applyMonth; }
        }

        /// <summary>
        /// Computed on each read: when ApplyMonth parses as a date, its month from 1 to 12 is
        /// returned; null, empty or unparseable text gives 0.
        /// </summary>
        public int ApplyMonthValue
        {
            get
            {
                DateTime appmonth = new DateTime();
                if (DateTime.TryParse(this.ApplyMonth, out appmonth))
                {
                    return appmonth.Month;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int DepartmentLevel
        {
            set { _departmentLevel = value; }
            get { return _departmentLevel; }
        }

        public decimal TotalApplyMoney
        {
            set { _totalApplyMoney = value; }
            get { return _totalApplyMoney; }
        }

        public string DepartmentLevelName
        {
            set { _departmentLevelName = value; }
            get { return _departmentLevelName; }
        }

        /// <summary>
        /// Not cached: every read splits ApplyData on '※' again and builds a new list with one
        /// Hashtable per non-empty segment, made by PublicFunction.Str2HashTable; null or empty
        /// ApplyData yields an empty list.
        /// </summary>
        public List<System.Collections.Hashtable> ApplyDataRecordList
        {
            get
            {
                List<System.Collections.Hashtable> list = new List<System.Collections.Hashtable>();
                if (!string.IsNullOrEmpty(ApplyData))
                {
                    string[] strs = ApplyData.Split(new char[] { '※' });
                    for (int i = 0; i < strs.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(strs[i]))
                        {
                            System.Collections.Hashtable ht = PublicFunction.Str2HashTable(strs[i]);
                            list.Add(ht);
                        }
                    }
                } return list;
            }
        }
    }
}
