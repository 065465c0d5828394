/*
 * Models a budget expense report and its line items. The line items arrive packed into the
 * DetailData string. On first read, BudgetExpenseReportDetailList parses them into detail objects,
 * each stamped with the report's TaskID and a position-based TermID. Some display properties
 * compute their value rather than return a stored field. PayTypeName expands the stored pay-type
 * codes into enum names. The three short-name properties shorten long paths joined by "->".
 */
using System;
using System.Collections.Generic;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.CAB;
using COSystemLib.Report;
using COSystemLib.BPMWorkFlow;
using static BudgetManageLib.BudgetManageGlobal;

namespace BudgetManageLib
{
    /// <summary>
    /// One parsed record of DetailData. Its fields are filled from positions 0 to 12 of a record
    /// split on '∝', following the mapping in BudgetExpenseReportDetailList.
    /// </summary>
    public class BudgetExpenseReportDetailDTO : NSBPMDetailEntityBase
    {
        private string _subjectCode;
        private string _subjectName;
        private Int32 _budgetPlanID;
        private string _budgetTitle;
        private decimal _reportMoney;
        private string _expenseDetail;

        private string _name;
        private string _unit;
        private decimal _canPrice;
        private decimal _canReportCountNum;
        private decimal _canReportMoney;
        private decimal _reportPrice;
        private decimal _reportCountNum;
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
        public Int32 BudgetPlanID
        {
            get { return _budgetPlanID; }
            set { _budgetPlanID = value; }
        }
        public string BudgetTitle
        {
            get { return _budgetTitle; }
            set { _budgetTitle = value; }
        }
        public string ExpenseDetail
        {
            get { return _expenseDetail; }
            set { _expenseDetail = value; }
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
        public decimal CanPrice
        {
            get { return _canPrice; }
            set { _canPrice = value; }
        }
        public decimal CanReportCountNum
        {
            get { return _canReportCountNum; }
            set { _canReportCountNum = value; }
        }
        public decimal CanReportMoney
        {
            get { return _canReportMoney; }
            set { _canReportMoney = value; }
        }
        public decimal ReportPrice
        {
            get { return _reportPrice; }
            set { _reportPrice = value; }
        }
        public decimal ReportCountNum
        {
            get { return _reportCountNum; }
            set { _reportCountNum = value; }
        }
        public decimal ReportMoney
        {
            get { return _reportMoney; }
            set { _reportMoney = value; }
        }

    }


    /// <summary>
    /// 预算管理-财务费用实体
    /// </summary>
    public class BudgetExpenseReportDTO
    {

        /// <summary>
        /// Copied into every parsed detail item, so it must be set before the detail list is first
        /// read.
        /// </summary>
        private Int32 taskID;
        //流程标题
        private string sTitle;
        //预算采购计划单表ID
        private Int32 budgetPlanID;
        //费用单号
        private string expenseReportNum;
        //报账日期
        private string reportDate;
        //付款方式
        private string payType;
        private string payTypeName;
        //费用类型
        private Int32 expenseType;
        private string expenseTypeName;
        //报销人
        private Int32 reportUserID;
        private string reportUserName;
        private string reportUserSName;
        private string reportAccount;
        //经办人
        private string handlePerson;
        private string handleSPerson;
        private string handleAccount;
        //报账类型
        private Int32 reportType;
        private string reportTypeName;
        //报账事由
        private string reportReason;
        //报账金额
        private decimal totalMoney;
        //报账部门
        private string departmentID;
        private string departmentName;
        private string departmentSName;
        //状态
        private string processState;
        private string processStateName;
        //完成时间
        private DateTime processFinishAt;
        private string reportData;
        /// <summary>
        /// Packed line-item text: records are separated by '§' and fields by '∝', and it is parsed
        /// only once by BudgetExpenseReportDetailList.
        /// </summary>
        private string detailData;
        private Int32 purchasePlanID;
        private DateTime payDate;
        /// <summary>
        /// 采购申请计划表ID
        /// </summary>
        public Int32 PurchasePlanID
        {
            get { return purchasePlanID; }
            set { purchasePlanID = value; }
        }

        public DateTime PayDate
        {
            get { return payDate; }
            set { payDate = value; }
        }

        /// <summary>
        /// 流程ID
        /// </summary>
        public Int32 TaskID
        {
            get { return taskID; }
            set { taskID = value; }
        }


        /// <summary>
        /// 标题
        /// </summary>
        public string Title
        {
            get { return sTitle; }
            set { sTitle = value; }
        }

        /// <summary>
        /// 关联预算采购计划单表ID
        /// </summary>
        public Int32 BudgetPlanID
        {
            get { return budgetPlanID; }
            set { budgetPlanID = value; }
        }

        /// <summary>
        /// 费用单号
        /// </summary>
        public string ExpenseReportNum
        {
            get { return expenseReportNum; }
            set { expenseReportNum = value; }
        }

        /// <summary>
        /// 报账日期
        /// </summary>
        public string ReportDate
        {
            get { return reportDate; }
            set { reportDate = value; }
        }

        /// <summary>
        /// 付款方式
        /// </summary>
        public string PayType
        {
            get { return payType; }
            set { payType = value; }
        }

        /// <summary>
        /// 付款方式名称
        /// </summary>
        public string PayTypeName
        {
            // Recomputed from payType on every read. For each BudgetPayType member it checks
            // whether the member's number appears as a substring of payType, and if so appends the
            // member's name plus a comma. Members are visited in value order, so with members 1,
            // 2, 3 and payType "3,1" the result is name-of-1, then name-of-3, each followed by a
            // comma. The match is on text, so "12" also matches members 1 and 2. A null payType
            // gives an empty string.
            get
            {
                // GetNames and GetValues both list members in ascending value order, which keeps
                // index pointing at the name of the current item.
                string[] payTypeNamearr = Enum.GetNames(typeof(BudgetPayType));
                string resultPayType = "";
                int index = 0;
                foreach (int item in Enum.GetValues(typeof(BudgetPayType)))
                {
                    if (payType != null && payType.IndexOf(item.ToString()) >= 0)
                    {
                        resultPayType += payTypeNamearr[index] + ",";
                    }
                    index++;
                }
                return resultPayType;
            }
            set { payTypeName = value; }
        }



        /// <summary>
        /// 费用类型预设值
        /// </summary>
        public Int32 ExpenseType
        {
            get { return expenseType; }
            set { expenseType = value; }
        }

        /// <summary>
        /// 费用类型名称
        /// </summary>
        public string ExpenseTypeName
        {
            get { return expenseTypeName; }
            set { expenseTypeName = value; }
        }

        /// <summary>
        /// 报销人ID
        /// </summary>
        public Int32 ReportUserID
        {
            get { return reportUserID; }
            set { reportUserID = value; }
        }

        /// <summary>
        /// 报销人名称
        /// </summary>
        public string ReportUserName
        {
            get { return reportUserName; }
            set { reportUserName = value; }
        }

        /// <summary>
        /// 报销人名称简称
        /// </summary>
        public string ReportUserSName
        {
            // Shortens names over 30 characters by replacing the text between the first "->" and
            // the last "->" with "...". For "Group->Region->Division->Dept->Team" (35 characters),
            // startIndex is 5+2=7 and endIndex is 29. Substring(7, 22) is
            // "Region->Division->Dept", so the result is "Group->...->Team". Null values and names
            // of 30 characters or fewer are returned unchanged.
            get
            {
                int startIndex = 0;
                int endIndex = 0;
                if (ReportUserName != null && ReportUserName.Length > 30)
                {
                    startIndex = ReportUserName.IndexOf("->") + 2;
                    endIndex = ReportUserName.LastIndexOf("->");
                    if (startIndex < endIndex)
                    {
                        // String.Replace changes every occurrence of the middle text, not only the
                        // one at startIndex.
                        return ReportUserName.Replace(ReportUserName.Substring(startIndex, endIndex - startIndex), "...");
                    }
                }
                return reportUserName;
            }
            set { reportUserSName = value; }
        }

        /// <summary>
        /// 报账账户
        /// </summary>
        public string ReportAccount
        {
            get { return reportAccount; }
            set { reportAccount = value; }
        }

        /// <summary>
        /// 经办人名称
        /// </summary>
        public string HandlePerson
        {
            get { return handlePerson; }
            set { handlePerson = value; }
        }

        /// <summary>
        /// 经办人名称简称
        /// </summary>
        public string HandleSPerson
        {
            // Uses the same shortening rule on HandlePerson. With a single "->", startIndex lands
            // two past endIndex, so the name is returned whole.
            get
            {
                int startIndex = 0;
                int endIndex = 0;
                if (HandlePerson != null && HandlePerson.Length > 30)
                {
                    startIndex = HandlePerson.IndexOf("->") + 2;
                    endIndex = HandlePerson.LastIndexOf("->");
                    if (startIndex < endIndex)
                    {
                        return HandlePerson.Replace(HandlePerson.Substring(startIndex, endIndex - startIndex), "...");
                    }
                }
                return HandlePerson;
            }
            set { handleSPerson = value; }
        }

        /// <summary>
        /// 经办人账户
        /// </summary>
        public string HandleAccount
        {
            get { return handleAccount; }
            set { handleAccount = value; }
        }

        /// <summary>
        /// 报账类型预设值
        /// </summary>
        public Int32 ReportType
        {
            get { return reportType; }
            set { reportType = value; }
        }

        /// <summary>
        /// 报账类型名称
        /// </summary>
        public string ReportTypeName
        {
            get { return reportTypeName; }
            set { reportTypeName = value; }
        }

        /// <summary>
        /// 报账原由
        /// </summary>
        public string ReportReason
        {
            get { return reportReason; }
            set { reportReason = value; }
        }

        /// <summary>
        /// 报账总额
        /// </summary>
        public decimal TotalMoney
        {
            get { return totalMoney; }
            set { totalMoney = value; }
        }

        /// <summary>
        /// 报账部门ID
        /// </summary>
        public string DepartmentID
        {
            get { return departmentID; }
            set { departmentID = value; }
        }

        /// <summary>
        /// 报账部门名称
        /// </summary>
        public string DepartmentName
        {
            get { return departmentName; }
            set { departmentName = value; }
        }

        /// <summary>
        /// 报账部门名称简称
        /// </summary>
        public string DepartmentSName
        {
            // Uses the same rule on DepartmentName. With no "->", IndexOf gives -1, so startIndex
            // is 1 and endIndex is -1, and the name is returned unchanged.
            get
            {
                int startIndex = 0;
                int endIndex = 0;
                if (DepartmentName != null && DepartmentName.Length > 30)
                {
                    startIndex = DepartmentName.IndexOf("->") + 2;
                    endIndex = DepartmentName.LastIndexOf("->");
                    if (startIndex < endIndex)
                    {
                        return DepartmentName.Replace(DepartmentName.Substring(startIndex, endIndex - startIndex), "...");
                    }
                }
                return DepartmentName;
            }
            set { departmentSName = value; }
        }

        /// <summary>
        /// 流程状态
        /// </summary>
        public string ProcessState
        {
            get { return processState; }
            set { processState = value; }
        }

        /// <summary>
        /// 流程状态
        /// </summary>
        public string ProcessStateName
        {
            get { return processStateName; }
            set { processStateName = value; }
        }

        /// <summary>
        /// 流程结束时间
        /// </summary>
        public DateTime ProcessFinishAt
        {
            get { return processFinishAt; }
            set { processFinishAt = value; }
        }

        /// <summary>
        /// 报账表单数据
        /// </summary>
        public string ReportData
        {
            get { return reportData; }
            set { reportData = value; }
        }

        /// <summary>
        /// 报账明细数据
        /// </summary>
        public string DetailData
        {
            get { return detailData; }
            set { detailData = value; }
        }

        /// <summary>
        /// Cache for the parsed items. Once built it is never rebuilt, so later changes to
        /// DetailData or TaskID do not reach it.
        /// </summary>
        private List<BudgetExpenseReportDetailDTO> _budgetExpenseReportDetailList;

        public List<BudgetExpenseReportDetailDTO> BudgetExpenseReportDetailList
        {
            get
            {
                if (_budgetExpenseReportDetailList == null)
                {
                    _budgetExpenseReportDetailList = new List<BudgetExpenseReportDetailDTO>();
                    if (!string.IsNullOrEmpty(this.DetailData))
                    {
                        // Splits records on '§' and fields on '∝'. Empty records, such as the one
                        // after a trailing '§', are skipped.
                        string[] detailList = this.DetailData.Split('§');
                        for (int index = 0; index < detailList.Length; index++)
                        {
                            if (string.IsNullOrEmpty(detailList[index]))
                            {
                                continue;
                            }
                            string[] detailItem = detailList[index].Split('∝');
                            BudgetExpenseReportDetailDTO item = new BudgetExpenseReportDetailDTO();
                            // Records with fewer than 12 fields are dropped silently. A 13th
                            // field, if present, becomes ExpenseDetail, and any fields past it are
                            // ignored.
                            if (detailItem.Length >= 12)
                            {
                                // Fields 0 to 3 hold the plan ID, the plan title, and the subject
                                // code and name. Fields 4 to 11 hold the name, the unit, and the
                                // Can and Report price, count and money values in that order.
                                item.BudgetPlanID = PublicFuction.CNullToInt(detailItem[0]);
                                item.BudgetTitle = detailItem[1];
                                item.SubjectCode = detailItem[2];
                                item.SubjectName = detailItem[3];

                                item.Name = PublicFuction.CNullToStr(detailItem[4]);
                                item.Unit = PublicFuction.CNullToStr(detailItem[5]);
                                item.CanPrice = PublicFuction.CNullToDec(detailItem[6]);
                                item.CanReportCountNum = PublicFuction.CNullToDec(detailItem[7]);
                                item.CanReportMoney = PublicFuction.CNullToDec(detailItem[8]);
                                item.ReportPrice = PublicFuction.CNullToDec(detailItem[9]);
                                item.ReportCountNum = PublicFuction.CNullToDec(detailItem[10]);
                                item.ReportMoney = PublicFuction.CNullToDec(detailItem[11]);
                                item.ExpenseDetail = detailItem.Length > 12 ? PublicFuction.CNullToStr(detailItem[12]) : string.Empty;

                                item.TaskID = this.TaskID;
                                // TermID is the record's 1-based position in the split array,
                                // counting skipped records. For "a§§b" with valid records a and b,
                                // the items get 1 and 3.
                                item.TermID = index + 1;
                                _budgetExpenseReportDetailList.Add(item);
                            }
                        }
                    }
                }
                return _budgetExpenseReportDetailList;
            }
        }
    }
}
