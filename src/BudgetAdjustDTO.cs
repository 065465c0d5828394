/*
 * Carries a budget adjustment and its detail lines. BudgetAdjustDTO holds header fields filled by
 * BudgetAdjustDAO.RowToObj and derives shortened display names for the department and the
 * applicant. On first access of BudgetAdjustDetailList it parses its DetailData string into
 * BudgetAdjustDetailDTO items and caches them. Detail items can also be built from database rows
 * by BudgetAdjustDetailDAO.RowToObj.
 */
using System;
using System.Collections.Generic;
using COSystemLib.Base;

namespace BudgetManageLib
{
    /// <summary>
    /// One adjustment line: a subject and month with the amount before, the change and the amount
    /// after.
    /// </summary>
    public class BudgetAdjustDetailDTO
    {
        private int taskID;
        public int TaskID
        {
            get { return taskID; }
            set { taskID = value; }
        }
        /// <summary>
        /// A 1-based position when parsed from DetailData; it comes from the TermID column when
        /// read from the database.
        /// </summary>
        private int  termID;
        public int  TermID
        {
            get { return termID; }
            set { termID = value; }
        }
        private string  subjectCode;       
        public string SubjectCode
        {
            get { return subjectCode; }
            set { subjectCode = value; }
        }
        private string subjectCodeName;
        public string SubjectCodeName
        {
            get { return subjectCodeName; }
            set { subjectCodeName = value; }
        }
        private int month;
        public int Month
        {
            get { return month; }
            set { month = value; }
        }
        private decimal beforeMoney;
        public decimal BeforeMoney
        {
            get { return beforeMoney; }
            set { beforeMoney = value; }
        }
        private decimal modifyMoney;
        public decimal ModifyMoney
        {
            get { return modifyMoney; }
            set { modifyMoney = value; }
        }
        private decimal afterMoney;
        public decimal AfterMoney
        {
            get { return afterMoney; }
            set { afterMoney = value; }
        }
        private string remark;
        public string Remark
        {
            get { return remark; }
            set { remark = value; }
        }
        private int subjectDiretion;
        /// <summary>
        /// 科目方向(1 収入 -1 支出 0 计算)
        /// </summary>
        public int SubjectDiretion
        {
            get { return subjectDiretion; }
            set { subjectDiretion = value; }
        }
    }

    public class BudgetAdjustDTO
    {
        private int taskID;
        private int budgetPlanID;
        private string budgetPlanTitle;
        private string departmentName;
        private string departmentSName;
        private string departmentID;
        private string budgetAdjustNum;
        private string applyUserName;
        private string applyUserSName;
        private int applyUserID;
        private string applyAccount;
        private DateTime applyDate;
        private string adjustReason;
        private int adjustType;
        private string adjustTypeName;
        private int budgetType;
        private string budgetTypeName;
        private string processStateName;
        private string processState;
        /// <summary>
        /// Stays DateTime.MinValue unless the source row had a FinishAt column.
        /// </summary>
        private DateTime processFinishAt;
        private string modifyData;
        private string _detailData;
        private List<BudgetAdjustDetailDTO> _budgetAdjustDetailDTO;
        public int TaskID
        {
            get { return taskID; }
            set { taskID = value; }
        }
        public int BudgetPlanID
        {
            get { return budgetPlanID; }
            set { budgetPlanID = value; }
        }
        public string BudgetPlanTitle
        {
            get { return budgetPlanTitle; }
            set { budgetPlanTitle = value; }
        }
        public string DepartmentName
        {
            get { return departmentName; }
            set { departmentName = value; }
        }
        /// <summary>
        /// For names over 30 characters, the text between the first "-&gt;" and the last "-&gt;"
        /// becomes "...", so a long name shaped P-&gt;Q-&gt;R-&gt;S is shown as P-&gt;...-&gt;S.
        /// With no "-&gt;", start is 1 and end is -1; with exactly one, start is two past end. In
        /// both cases start is not below end and the name is returned unchanged. Replace swaps
        /// every occurrence of that middle text.
        /// </summary>
        public string DepartmentSName
        {
            get
            {
                int start = 0;
                int end = 0;
                if (DepartmentName != null && DepartmentName.Length > 30)
                {
                    start = DepartmentName.IndexOf("->") + 2;
                    end = DepartmentName.LastIndexOf("->");
                    if (start < end)
                        return DepartmentName.Replace(DepartmentName.Substring(start, end - start), "...");
                }
                return DepartmentName;
            }
            set { departmentSName = value; }
        }
        public string DepartmentID
        {
            get { return departmentID; }
            set { departmentID = value; }
        }
        public string BudgetAdjustNum
        {
            get { return budgetAdjustNum; }
            set { budgetAdjustNum = value; }
        }
        public string ApplyUserName
        {
            get { return applyUserName; }
            set { applyUserName = value; }
        }
        /// <summary>
        /// Shortens ApplyUserName by the same 30-character, first-to-last "-&gt;" rule as
        /// DepartmentSName.
        /// </summary>
        public string ApplyUserSName
        {
            get
            {
                int start = 0;
                int end = 0;
                if (ApplyUserName != null && ApplyUserName.Length > 30)
                {
                    start = ApplyUserName.IndexOf("->") + 2;
                    end = ApplyUserName.LastIndexOf("->");
                    if (start < end)
                        return ApplyUserName.Replace(ApplyUserName.Substring(start, end - start), "...");
                }
                return ApplyUserName;
            }
            set { applyUserSName = value; }
        }
        public int ApplyUserID
        {
            get { return applyUserID; }
            set { applyUserID = value; }
        }
        public string ApplyAccount
        {
            get { return applyAccount; }
            set { applyAccount = value; }
        }
        public DateTime ApplyDate
        {
            get { return applyDate; }
            set { applyDate = value; }
        }
        public string AdjustReason
        {
            get { return adjustReason; }
            set { adjustReason = value; }
        }
        public int AdjustType
        {
            get { return adjustType; }
            set { adjustType = value; }
        }
        public string AdjustTypeName
        {
            get { return adjustTypeName; }
            set { adjustTypeName = value; }
        }
        public int BudgetType
        {
            get { return budgetType; }
            set { budgetType = value; }
        }
        public string BudgetTypeName
        {
            get { return budgetTypeName; }
            set { budgetTypeName = value; }
        }
        public string ProcessStateName
        {
            get { return processStateName; }
            set { processStateName = value; }
        }
        public string ProcessState
        {
            get { return processState; }
            set { processState = value; }
        }
        public DateTime ProcessFinishAt
        {
            get { return processFinishAt; }
            set { processFinishAt = value; }
        }
        public string ModifyData
        {
            get { return modifyData; }
            set { modifyData = value; }
        }
        public string DetailData
        {
            get { return _detailData; }
            set { _detailData = value; }
        }
        /// <summary>
        /// Built once and then cached, so changes to DetailData after the first read do not alter
        /// the list.
        /// </summary>
        public List<BudgetAdjustDetailDTO> BudgetAdjustDetailList
        {
            get
            {
                if (_budgetAdjustDetailDTO == null)
                {
                    _budgetAdjustDetailDTO = new List<BudgetAdjustDetailDTO>();
                    if (!string.IsNullOrEmpty(DetailData))
                    {
                        // Records are separated by '§' and fields by '∝'. The fields in order are
                        // subject code, subject name, month, before, modify, after, remark and an
                        // optional direction.
                        string[] detailList = DetailData.Split(new char[] { '§' });
                        for (int i = 0; i < detailList.Length; i++)
                        {
                            // Empty segments, such as one after a trailing '§', are skipped.
                            if (string.IsNullOrEmpty(detailList[i]))
                                continue;
                            string[] data = detailList[i].Split(new char[] { '∝' });
                            BudgetAdjustDetailDTO tempBAD = new BudgetAdjustDetailDTO();
                            // A record with fewer than seven fields is dropped without error.
                            if (data.Length >= 7)
                            {
                                tempBAD.SubjectCode = data[0];
                                tempBAD.SubjectCodeName = data[1];
                                tempBAD.Month = PublicFuction.CNullToInt(data[2]);
                                tempBAD.BeforeMoney = PublicFuction.CNullToDec(data[3]);
                                tempBAD.ModifyMoney = PublicFuction.CNullToDec(data[4]);
                                tempBAD.AfterMoney = PublicFuction.CNullToDec(data[5]);
                                tempBAD.Remark = data[6];
                                // When the eighth field is absent, direction defaults to 0.
                                tempBAD.SubjectDiretion = data.Length > 7 ? PublicFuction.CNullToInt(data[7]) : 0;
                                tempBAD.TaskID = TaskID;
                                // The index counts skipped segments too, so "r1§§r3" yields
                                // TermIDs 1 and 3.
                                tempBAD.TermID = i + 1;
                                _budgetAdjustDetailDTO.Add(tempBAD);
                            }
                        }
                    }
                }
                return _budgetAdjustDetailDTO;
            }
        }
    }
}
