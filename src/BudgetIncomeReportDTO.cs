/*
 * Holds one income report as a workflow entity and turns its packed text fields into objects on
 * demand. DetailData carries report lines, with '§' between records and '∝' between fields;
 * IncomeReportDetailList parses it once into BudgetIncomeReportDetailDTO items stamped with this
 * entity's TaskID. ReportData carries '※'-separated records that ReportDataRecordList turns into
 * Hashtables on every read, and ReportMonthValue derives a month number from ReportMonth.
 * DetailData and TaskID must be set before the detail list is first read, because that result is
 * cached.
 */
using System;
using System.Collections.Generic;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;

namespace BudgetManageLib
{
    public class BudgetIncomeReportDTO : NSBPMEntityBase
    {
        private int _budgetPlanID;
        private DateTime _lastCommitDateTime;
        private int _updateFlag;//0:未更新 1:已更新 标记Task提交是否为修改流程
        private string _ReportData;//变更前后数据
        private string _ReportPerson;
        private string _ReportAccount;
        private string _remark;
        private string _detailData;
        private string _ReportMonth;
        private int _ReportMonthValue;
        private int _departmentLevel;
        private string _departmentLevelName;
        private decimal _totalReportMoney;      
        private List<BudgetIncomeReportDetailDTO> _incomeReportDetailList;

        /// <summary>
        /// Built lazily and kept in the field, so later changes to DetailData or TaskID do not
        /// rebuild it; null or empty DetailData gives an empty list, not null.
        /// </summary>
        public List<BudgetIncomeReportDetailDTO> IncomeReportDetailList
        {
            get
            {
                if (_incomeReportDetailList == null)
                {
                    _incomeReportDetailList = new List<BudgetIncomeReportDetailDTO>();
                    if (!string.IsNullOrEmpty(DetailData))
                    {
                        // Each '§' segment is one report line; empty segments, such as one after a
                        // trailing '§', are skipped.
                        string[] strs = DetailData.Split('§');
                        for (int i = 0; i < strs.Length; i++)
                        {
                            if (string.IsNullOrEmpty(strs[i]))
                            {
                                continue;
                            }
                            string[] strDetails = strs[i].Split('∝');
                            BudgetIncomeReportDetailDTO dto = new BudgetIncomeReportDetailDTO();
                            // Field order is subject code, subject name, month, amount; a record
                            // with fewer than four fields is dropped, and fields past the fourth
                            // are ignored.
                            if (strDetails.Length >= 4)
                            {
                                dto.ReportMoney = PublicFuction.CNullToDec(strDetails[3]);
                                // The month is kept as raw text here, with no parsing or range
                                // check.
                                dto.CurrMonth = strDetails[2];
                                dto.SubjectCode = strDetails[0];
                                dto.SubjectName = strDetails[1];
                                dto.TaskID = TaskID;
                                // TermID is the segment's position in the split, counting from 1,
                                // so skipped segments leave gaps: "r1§§r2" with two valid records
                                // gives 1 and 3.
                                dto.TermID = i + 1;
                                _incomeReportDetailList.Add(dto);
                            }
                        }
                    }
                }
                return _incomeReportDetailList;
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

        public string ReportData
        {
            set { _ReportData = value; }
            get { return _ReportData; }
        }

        public string ReportPerson
        {
            set { _ReportPerson = value; }
            get { return _ReportPerson; }
        }

        public string ReportAccount
        {
            set { _ReportAccount = value; }
            get { return _ReportAccount; }
        }

        public string Remark
        {
            set { _remark = value; }
            get { return _remark; }
        }

        public string ReportMonth
        {
            set { _ReportMonth = value; }
            get { return _ReportMonth; }
        }

        /// <summary>
        /// Computed on each read: text that parses as a date returns its month from 1 to 12, while
        /// null, empty or unparseable text returns 0.
        /// </summary>
        public int ReportMonthValue
        {
            get
            {
                DateTime Reportmonth = new DateTime();
                if (DateTime.TryParse(this.ReportMonth, out Reportmonth))
                {
                    return Reportmonth.Month;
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

        public decimal TotalReportMoney
        {
            set { _totalReportMoney = value; }
            get { return _totalReportMoney; }
        }

        public string DepartmentLevelName
        {
            set { _departmentLevelName = value; }
            get { return _departmentLevelName; }
        }

        /// <summary>
        /// Not cached: each read splits ReportData on '※' again and returns a new list with one
        /// Hashtable per non-empty segment; null or empty ReportData yields an empty list.
        /// </summary>
        public List<System.Collections.Hashtable> ReportDataRecordList
        {
            get
            {
                List<System.Collections.Hashtable> list = new List<System.Collections.Hashtable>();
                if (!string.IsNullOrEmpty(ReportData))
                {
                    string[] strs = ReportData.Split(new char[] { '※' });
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
