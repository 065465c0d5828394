/*
 * Carries one budget plan record as plain get/set properties over private fields: task number,
 * department, budget year, handling account and user, handling date, title, description, type,
 * state, detail text and report file text. No property checks the value it is given. Two getters,
 * DepartmentSName and HandleUserSName, work out a shortened display form from DepartmentName and
 * HandleUserName each time they are read.
 */
using System;


namespace BudgetManageLib
{
    public class BudgetPlanDTO
    {
        private int taskId;
        /// <summary>
        /// 预算管理Task
        /// </summary>
        public int TaskID
        {
            get { return taskId; }
            set { taskId = value; }
        }

        private string departmentName;
        /// <summary>
        /// 部门名称
        /// </summary>
        public string DepartmentName
        {
            get { return departmentName; }
            set { departmentName = value; }
        }
        private string departmentSName;
        /// <summary>
        /// 部门简称名称
        /// </summary>
        public string DepartmentSName
        {
            get {
                // Shortens only names longer than 30 characters that contain at least two "->"
                // separators: the first and last segments are kept and the middle is replaced with
                // "...".
                int beginIndex = 0;
                int endIndex = 0;
                if (DepartmentName != null && DepartmentName.Length > 30) {
                    // The middle part starts just past the first separator. With no separator
                    // IndexOf gives -1, so this becomes 1, endIndex below becomes -1, and the
                    // check fails.
                    beginIndex = DepartmentName.IndexOf("->") + 2;
                    endIndex = DepartmentName.LastIndexOf("->");
                    // With a single separator, beginIndex lands past endIndex, so the full name is
                    // returned unchanged.
                    if (beginIndex < endIndex) {
                        // Example: "Head Office->Finance Center->Budget Unit" (40 characters)
                        // gives beginIndex 13, endIndex 27 and the middle "Finance Center", so the
                        // result is "Head Office->...->Budget Unit". Replace swaps every
                        // occurrence of that middle text in the name.
                        return DepartmentName.Replace(DepartmentName.Substring(beginIndex, endIndex - beginIndex), "...");
                    }
                }
                // A null name, a name of 30 characters or fewer, or one with fewer than two
                // separators is returned as-is, so null stays null.
                return DepartmentName;
            }
            set { departmentSName = value; }
        }

        private int departmentID;
        /// <summary>
        /// 部门ID
        /// </summary>
        public int DepartmentID
        {
            get { return departmentID; }
            set { departmentID = value; }
        }

        private int budgetYear;
        /// <summary>
        /// 预算年度
        /// </summary>
        public int BudgetYear
        {
            get { return budgetYear; }
            set { budgetYear = value; }
        }

        private string handleAccount;
        /// <summary>
        /// 备案账号
        /// </summary>
        public string HandleAccount
        {
            get { return handleAccount; }
            set { handleAccount = value; }
        }

        private int handleUserID;
        /// <summary>
        /// 经办人ID
        /// </summary>
        public int HandleUserID
        {
            get { return handleUserID; }
            set { handleUserID = value; }
        }

        private string handleUserName;
        /// <summary>
        /// 经办人姓名
        /// </summary>
        public string HandleUserName
        {
            get { return handleUserName; }
            set { handleUserName = value; }
        }
        private string handleUserSName;
        /// <summary>
        /// 经办人简称姓名
        /// </summary>
        public string HandleUserSName
        {
            get
            {
                // Same shortening rule as DepartmentSName, applied to HandleUserName: over 30
                // characters with two or more "->" separators, the part between the first and last
                // separator becomes "...".
                int beginIndex = 0;
                int endIndex = 0;
                if (HandleUserName != null && HandleUserName.Length > 30)
                {
                    beginIndex = HandleUserName.IndexOf("->") + 2;
                    endIndex = HandleUserName.LastIndexOf("->");
                    if (beginIndex < endIndex)
                    {
                        return HandleUserName.Replace(HandleUserName.Substring(beginIndex, endIndex - beginIndex), "...");
                    }
                }
                return HandleUserName;
            }
            set { handleUserSName = value; }
        }

        /// <summary>
        /// Remains default(DateTime) until a caller sets it.
        /// </summary>
        private DateTime handleDate;
        /// <summary>
        /// 办理时间
        /// </summary>
        public DateTime HandleDate
        {
            get { return handleDate; }
            set { handleDate = value; }
        }

        private string budgetTitle;
        /// <summary>
        /// 申报预算标题
        /// </summary>
        public string BudgetTitle
        {
            get { return budgetTitle; }
            set { budgetTitle = value; }
        }

        private string description;
        /// <summary>
        /// 说明
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// BudgetType and BudgetTypeName are set separately, and nothing here keeps the name in
        /// step with the code. The same holds for ProcessState and ProcessStateName.
        /// </summary>
        private int budgetType;
        /// <summary>
        /// 申报预算类型
        /// </summary>
        public int BudgetType
        {
            get { return budgetType; }
            set { budgetType = value; }
        }
        private string budgetTypeName;
        /// <summary>
        /// 申报预算类型名称
        /// </summary>
        public string BudgetTypeName
        {
            get { return budgetTypeName; }
            set { budgetTypeName = value; }
        }

        private string processState;
        /// <summary>
        /// 办理状态
        /// </summary>
        public string ProcessState
        {
            get { return processState; }
            set { processState = value; }
        }
        private string processStateName;
        /// <summary>
        /// 办理状态名称
        /// </summary>
        public string ProcessStateName
        {
            get { return processStateName; }
            set { processStateName = value; }
        }

        /// <summary>
        /// The detail rows travel as one string, and this type neither parses nor checks its
        /// format.
        /// </summary>
        private string detailData;
        /// <summary>
        /// 表体
        /// </summary>
        public string DetailData
        {
            get { return detailData; }
            set { detailData = value; }
        }

        private string reportFileData;
        /// <summary>
        /// 备案文档内容
        /// </summary>
        public string ReportFileData
        {
            get { return reportFileData; }
            set { reportFileData = value; }
        }
    }
}
