/*
 * Carries the header of a budget expense or loan form, together with the raw detail text in
 * DetailData. BudgetLoanDetailList lazily parses that text into BudgetLoanDetailDto rows on first
 * read and then caches them. PayTypeName and the *SName properties are computed on every read from
 * other fields. The *SName properties shorten long "->" paths for display. All other members are
 * plain accessors over the private fields.
 */
using System;
using System.Collections.Generic;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Resources;

namespace BudgetManageLib
{

    /// <summary>
    /// 预算费用报销Dto
    /// </summary>
    public class BudgetLoanDto
    {
        #region Fields

        private int taskID;
        private int budgetPlanID;
        private string expenseReportNum;
        /// <summary>
        /// The report date is kept as a string, and this class does no date parsing or validation.
        /// </summary>
        private string reportDate;
        /// <summary>
        /// Holds one or more BudgetPayType numeric codes as text, for example "1,3". PayTypeName
        /// searches this text for each code.
        /// </summary>
        private string payType;
        private string payTypeName;
        private int expenseType;
        private string expenseTypeName;
        private int reportUserID;
        private string reportUserName;
        private string reportUserSName;
        private string reportAccount;
        private string handlePerson;
        private string handleSPerson;
        private string handleAccount;
        private int reportType;
        private string reportTypeName;
        private string reportReason;
        private decimal totalMoney;
        private string departmentID;
        private string departmentName;
        private string departmentSName;
        private string processState;
        private string processStateName;
        /// <summary>
        /// Left at DateTime.MinValue until a value is assigned.
        /// </summary>
        private DateTime processFinishAt;
        private string reportData;
        /// <summary>
        /// Raw detail text that BudgetLoanDetailList parses: rows separated by '§', columns by '∝'.
        /// </summary>
        private string detailData;
        private int purchasePlanID;
        private string description;
        private string serialNum;

        #endregion Fields

        #region 明细属性List

        /// <summary>
        /// Cache for the parsed detail rows. Once it is filled, later changes to DetailData or
        /// TaskID are not reflected.
        /// </summary>
        private List<BudgetLoanDetailDto> _budgetLoanDetailList;

        public List<BudgetLoanDetailDto> BudgetLoanDetailList
        {
            get
            {
                // Parses only on the first read. When DetailData is null or empty, the result is
                // an empty list, not null.
                if (_budgetLoanDetailList == null)
                {
                    _budgetLoanDetailList = new List<BudgetLoanDetailDto>();
                    if (!string.IsNullOrEmpty(this.DetailData))
                    {
                        // Splits the text into rows on '§'. The index i later becomes TermID, so
                        // it counts every segment, including skipped ones.
                        string[] detailArray=this.DetailData.Split(new char[]{'§'});
                        for (int i = 0; i < detailArray.Length; i++)
                        {
                            // Skips empty segments, such as the one after a trailing '§'. For
                            // "a§§b" the surviving rows get TermID 1 and 3.
                            if (string.IsNullOrEmpty(detailArray[i]))
                            {
                                continue;
                            }
                            // Splits a row into columns on '∝'.
                            string[] detailRowArray = detailArray[i].Split(new char[]{'∝'});
                            BudgetLoanDetailDto BudgetLoanDetailDto =new BudgetLoanDetailDto();
                            // Rows with fewer than twelve columns are dropped without error and
                            // still take up a TermID number.
                            if(detailRowArray.Length>=12){
                                BudgetLoanDetailDto.BudgetPlanID = PublicFuction.CNullToInt(detailRowArray[0]);//预算方案
                                BudgetLoanDetailDto.BudgetTitle = detailRowArray[1];//预算方案
                                BudgetLoanDetailDto.SubjectCode = detailRowArray[2];//科目代码
                                BudgetLoanDetailDto.SubjectName = detailRowArray[3];//科目名称
                                BudgetLoanDetailDto.Name = PublicFuction.CNullToStr(detailRowArray[4]);
                                BudgetLoanDetailDto.Unit = PublicFuction.CNullToStr(detailRowArray[5]);
                                BudgetLoanDetailDto.CanPrice = (PublicFuction.CNullToDec(detailRowArray[6]));
                                BudgetLoanDetailDto.CanReportCountNum = PublicFuction.CNullToDec(detailRowArray[7]);
                                BudgetLoanDetailDto.CanReportMoney = PublicFuction.CNullToDec(detailRowArray[8]);
                                BudgetLoanDetailDto.ReportPrice = (PublicFuction.CNullToDec(detailRowArray[9]));
                                BudgetLoanDetailDto.ReportCountNum = PublicFuction.CNullToDec(detailRowArray[10]);
                                BudgetLoanDetailDto.ReportMoney = (PublicFuction.CNullToDec(detailRowArray[11]));//实际金额
                                // The thirteenth column is optional, so rows with twelve or more
                                // columns are all accepted.
                                BudgetLoanDetailDto.ExpenseDetail = detailRowArray.Length > 12 ? PublicFuction.CNullToStr(detailRowArray[12]) : "";//费用明细
                                // Copies the owner's TaskID at the moment the list is first built.
                                BudgetLoanDetailDto.TaskID = this.TaskID;
                                // TermID is 1-based: the first '§' segment gets 1.
                                BudgetLoanDetailDto.TermID = (i + 1);
                                _budgetLoanDetailList.Add(BudgetLoanDetailDto);//添加到明细List集合中
                            }
                        }
                    }
                }
                return _budgetLoanDetailList;
            }
        }
        #endregion
        #region 兼容以前的Dto

        /// <summary>
        /// 任务ID
        /// </summary>
        public int TaskID
        {
            get { return taskID; }
            set { taskID = value; }
        }

        /// <summary>
        /// 预算方案
        /// </summary>
        public int BudgetPlanID
        {
            get { return budgetPlanID; }
            set { budgetPlanID = value; }
        }

        /// <summary>
        /// 费用报销单号
        /// </summary>
        public string ExpenseReportNum
        {
            get { return expenseReportNum; }
            set { expenseReportNum = value; }
        }

        /// <summary>
        /// 报销日期
        /// </summary>
        public  string ReportDate
        {
            get { return reportDate; }
            set { reportDate = value; }
        }
        /// <summary>
        /// 付款方式(代码)
        /// </summary>
        public  string PayType
        {
            get { return payType; }
            set { payType = value; }
        }

        /// <summary>
        /// 付款方式(名称)
        /// </summary>
        public string PayTypeName
        {
            get 
            { 
                // GetNames and GetValues return the enum members in the same order, so index i
                // pairs each name with its value.
                string[] resourse = Enum.GetNames(typeof(BudgetManageGlobal.BudgetPayType));
                string result="";
                int i = 0;
                foreach (int code in Enum.GetValues(typeof(BudgetManageGlobal.BudgetPayType)))
                {
                    // Uses a substring match of the code's digits against payType. For payType
                    // "1,3" this appends 现金 and 网银, giving "现金,网银," with a trailing comma. A null
                    // payType yields an empty string.
                    if (payType != null && payType.IndexOf(code.ToString()) >= 0)
                    {
                        result += resourse[i] + ",";
                    }
                    i++;
                }
                return result;
            }
            set { payTypeName = value; }
        }

        /// <summary>
        /// 费用报销单类型(代码)
        /// </summary>
        public int ExpenseType
        {
            get { return expenseType; }
            set { expenseType = value; }
        }

        /// <summary>
        /// 费用报销单类型(名称)
        /// </summary>
        public string ExpenseTypeName
        {
            get { return expenseTypeName; }
            set { expenseTypeName = value; }
        }

        /// <summary>
        /// 申请人
        /// </summary>
        public int ReportUserID
        {
            get { return reportUserID; }
            set { reportUserID = value; }
        }

        /// <summary>
        /// 申请人
        /// </summary>
        public string ReportUserName
        {
            get { return reportUserName; }
            set { reportUserName = value; }
        }

        /// <summary>
        /// 申请人
        /// </summary>
        public string ReportUserSName
        {
            get
            {
                int begin = 0;
                int end = 0;
                // Only names longer than 30 characters are shortened. The text between the first
                // "->" and the last "->" becomes "...". For example, a long "A->B->C->D" becomes
                // "A->...->D".
                if (ReportUserName != null && ReportUserName.Length > 30)
                {
                    begin = ReportUserName.IndexOf("->") + 2;
                    end = ReportUserName.LastIndexOf("->");
                    // With no "->" or only one, begin is not less than end, and the full name is
                    // returned unchanged.
                    if (begin < end)
                    {
                        // Replace swaps every occurrence of the middle substring, not only the one
                        // between the markers.
                        return ReportUserName.Replace(ReportUserName.Substring(begin, end - begin), "...");
                    }
                }
                return reportUserName;
            }
            set { reportUserSName = value; }
        }

        /// <summary>
        /// 报销银行账号
        /// </summary>
        public string ReportAccount
        {
            get { return reportAccount; }
            set { reportAccount = value; }
        }
        /// <summary>
        /// 报销人
        /// </summary>
        public string HandlePerson
        {
            get { return handlePerson; }
            set { handlePerson = value; }
        }

        /// <summary>
        /// 报销人
        /// </summary>
        public string HandleSPerson
        {
            get
            {
                int begin = 0;
                int end = 0;
                // Uses the same 30-character and first/last "->" shortening as ReportUserSName,
                // applied to HandlePerson.
                if (HandlePerson != null && HandlePerson.Length > 30)
                {
                    begin = HandlePerson.IndexOf("->") + 2;
                    end = HandlePerson.LastIndexOf("->");
                    if (begin < end)
                    {
                        return HandlePerson.Replace(HandlePerson.Substring(begin, end - begin), "...");
                    }
                }
                return HandlePerson;
            }
            set { handleSPerson = value; }
        }

        /// <summary>
        /// 报销人银行账号
        /// </summary>
        public string HandleAccount
        {
            get { return handleAccount; }
            set { handleAccount = value; }
        }

        /// <summary>
        /// 报销类型(代码)
        /// </summary>
        public int ReportType
        {
            get { return reportType; }
            set { reportType = value; }
        }

        /// <summary>
        /// 报销类型(名称)
        /// </summary>
        public string ReportTypeName
        {
            get { return reportTypeName; }
            set { reportTypeName = value; }
        }

        /// <summary>
        /// 报销事由
        /// </summary>
        public string ReportReason
        {
            get { return reportReason; }
            set { reportReason = value; }
        }

        /// <summary>
        /// 合计金额
        /// </summary>
        public decimal TotalMoney
        {
            get { return totalMoney; }
            set { totalMoney = value; }
        }

        /// <summary>
        /// 经办部门(编号)
        /// </summary>
        public  string DepartmentID
        {
            get { return departmentID; }
            set { departmentID = value; }
        }

        /// <summary>
        /// 经办部门
        /// </summary>
        public  string DepartmentName
        {
            get { return departmentName; }
            set { departmentName = value; }
        }

        /// <summary>
        /// 经办部门
        /// </summary>
        public  string DepartmentSName
        {
            get 
            {
                int begin = 0;
                int end = 0;
                // Uses the same shortening rule applied to DepartmentName. Names of 30 characters
                // or fewer, or with fewer than two "->" markers, are returned as stored.
                if (DepartmentName != null && DepartmentName.Length > 30)
                {
                    begin = DepartmentName.IndexOf("->") + 2;
                    end = DepartmentName.LastIndexOf("->");
                    if (begin < end)
                    {
                        return DepartmentName.Replace(DepartmentName.Substring(begin, end - begin), "...");
                    }
                }
                return departmentName; 
            }
            set { departmentSName = value; }
        }

        /// <summary>
        /// 状态代码
        /// </summary>
        public  string ProcessState
        {
            get { return processState; }
            set { processState = value; }
        }

        /// <summary>
        /// 状态名称
        /// </summary>
        public  string ProcessStateName
        {
            get { return processStateName; }
            set { processStateName = value; }
        }

        /// <summary>
        /// 审批完成时间
        /// </summary>
        public System.DateTime ProcessFinishAt
        {
            get { return processFinishAt; }
            set { processFinishAt = value; }
        }

        /// <summary>
        /// 单据表头数据
        /// </summary>
        public  string ReportData
        {
            get { return reportData; }
            set { reportData = value; }
        }

        /// <summary>
        /// 单据明细数据
        /// </summary>
        public  string DetailData
        {
            get { return detailData; }
            set { detailData = value; }
        }
        
        /// <summary>
        /// 预算采购申请单的ID，根据此字段判断是由哪个申请生成的，并据此打开其预算采购申请单
        /// </summary>
        public int PurchasePlanID
        {
            get { return purchasePlanID; }
            set { purchasePlanID = value; }
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }        
        }

        /// <summary>
        /// 三方对接专用
        /// 业务关联ID
        /// </summary>
        public string SerialNum
        {
            get { return serialNum; }
            set { serialNum = value; }
        }

        #endregion
    }
}
