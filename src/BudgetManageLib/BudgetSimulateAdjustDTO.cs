/*
 * Carries one budget adjustment record between BudgetSimulateAdjustDAO.RowToObj and its callers as
 * plain properties. DepartmentSName and ApplyUserSName compute a shortened display form from the
 * full names on every read. BudgetAdjustDetailList parses the DetailData string into
 * BudgetAdjustDetailDTO items on first access and caches the result. Because of that cache,
 * DetailData and TaskID must be set before the list is first read.
 */
using System;
using System.Collections.Generic;

namespace BudgetManageLib
{
	/// <summary>
	/// BudgetSimulateAdjustDTO 数据传递对象。
	/// 通用DTO版本：6.00.003.20110310
	/// </summary>
    public class BudgetSimulateAdjustDTO
	{
		//任务ID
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
        private DateTime processFinishAt;
        private string modifyData;
		#region 属性定义

        /// <summary>
        /// 任务ID
        /// </summary>
		public int TaskID
		{
			get{ return taskID;}
			set{taskID = value;}
		}

        /// <summary>
        /// 预算年份
        /// </summary>
        public int BudgetPlanID
        {
            get { return budgetPlanID; }
            set { budgetPlanID = value; }
        }

        /// <summary>
        /// 预算标题
        /// </summary>
        public string BudgetPlanTitle
        {
            get { return budgetPlanTitle; }
            set { budgetPlanTitle = value; }
        }

        /// <summary>
        /// 申请部门
        /// </summary>
        public string DepartmentName
        {
            get { return departmentName; }
            set { departmentName = value; }
        }

        /// <summary>
        /// 申请部门-简化显示
        /// </summary>
        public string DepartmentSName
        {
            get
            {
                // Names longer than 30 characters lose the text between the first and last "->",
                // which is replaced with "..."; for a long name of the form X->Y->Z->W the result
                // is X->...->W. Replace substitutes every occurrence of that middle text, not only
                // the one at sidx.
                int sidx = 0;
                int eidx = 0;
                if (DepartmentName != null && DepartmentName.Length > 30)
                {
                    sidx = DepartmentName.IndexOf("->") + 2;
                    eidx = DepartmentName.LastIndexOf("->");
                    // With no "->" sidx becomes 1 and eidx -1, and with a single "->" sidx lands
                    // past eidx; in both cases, and for null or short names, the full name is
                    // returned.
                    if (sidx < eidx)
                    {
                        return DepartmentName.Replace(DepartmentName.Substring(sidx, eidx - sidx), "...");
                    }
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

        /// <summary>
        /// 预算调整单号
        /// </summary>
        public string BudgetAdjustNum
        {
            get { return budgetAdjustNum; }
            set { budgetAdjustNum = value; }
        }

        /// <summary>
        /// 申请人姓名
        /// </summary>
        public string ApplyUserName
        {
            get { return applyUserName; }
            set { applyUserName = value; }
        }

        /// <summary>
        /// 申请人-简化显示
        /// </summary>
        public string ApplyUserSName
        {
            get
            {
                // Applies the same shortening rule as DepartmentSName, this time to ApplyUserName.
                int sidx = 0;
                int eidx = 0;
                if (ApplyUserName != null && ApplyUserName.Length > 30)
                {
                    sidx = ApplyUserName.IndexOf("->") + 2;
                    eidx = ApplyUserName.LastIndexOf("->");
                    if (sidx < eidx)
                    {
                        return ApplyUserName.Replace(ApplyUserName.Substring(sidx, eidx - sidx), "...");
                    }
                }
                return ApplyUserName;
            }
            set { applyUserSName = value; }
        }

        /// <summary>
        /// 申请人ID
        /// </summary>
        public int ApplyUserID
        {
            get { return applyUserID; }
            set { applyUserID = value; }
        }

        /// <summary>
        /// 申请人账户
        /// </summary>
        public string ApplyAccount
        {
            get { return applyAccount; }
            set { applyAccount = value; }
        }

        /// <summary>
        /// 申请时间
        /// </summary>
        public DateTime ApplyDate
        {
            get { return applyDate; }
            set { applyDate = value; }
        }

        /// <summary>
        /// 预算调整原因
        /// </summary>
        public string AdjustReason
        {
            get { return adjustReason; }
            set { adjustReason = value; }
        }

        /// <summary>
        /// 预算调整方式编号
        /// </summary>
        public int AdjustType
        {
            get { return adjustType; }
            set { adjustType = value; }
        }

        /// <summary>
        /// 预算调整方式名称
        /// </summary>
        public string AdjustTypeName
        {
            get { return adjustTypeName; }
            set { adjustTypeName = value; }
        }

        /// <summary>
        /// 调整类型编号
        /// </summary>
        public int BudgetType
        {
            get { return budgetType; }
            set { budgetType = value; }
        }

        /// <summary>
        /// 调整类型名称
        /// </summary>
        public string BudgetTypeName
        {
            get { return budgetTypeName; }
            set { budgetTypeName = value; }
        }


        /// <summary>
        /// 流程状态描述
        /// </summary>
        public string ProcessStateName
        {
            get { return processStateName; }
            set { processStateName = value; }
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
        /// 调整单结束时间
        /// </summary>
        public DateTime ProcessFinishAt
        {
            get { return processFinishAt; }
            set { processFinishAt = value; }
        }

        /// <summary>
        /// 用户输入的计划明细数据
        /// </summary>
        public string ModifyData
        {
            get { return modifyData; }
            set { modifyData = value; }
        }

        private string _detailData;
        public string DetailData
        {
            get { return _detailData; }
            set { _detailData = value; }
        }

        private List<BudgetAdjustDetailDTO> _budgetAdjustDetailDTO;

        /// <summary>
        /// 序列化然后转成list
        /// </summary>
        public List<BudgetAdjustDetailDTO> BudgetAdjustDetailList
        {
            get
            { 
                // The list is built only on the first read; later reads return the cached list
                // even if DetailData or TaskID has changed since.
                if (_budgetAdjustDetailDTO == null)
                {
                    _budgetAdjustDetailDTO = new List<BudgetAdjustDetailDTO>();
                    if (!String.IsNullOrEmpty(DetailData))
                    {
                        // DetailData holds rows separated by the character with code 167 and
                        // fields separated by the character with code 8733; empty rows, such as
                        // one after a trailing separator, are skipped.
                        string[] detailArray = DetailData.Split((char)167);
                        for(int i=0; i<detailArray.Length; i++)
                        {
                            if(String.IsNullOrEmpty(detailArray[i])){
                                continue;
                            }
                            string[] detailRowArray = detailArray[i].Split((char)8733);
                            BudgetAdjustDetailDTO item = new BudgetAdjustDetailDTO();

                            // Rows with fewer than seven fields are dropped without notice; an
                            // eighth field, when present, supplies SubjectDiretion.
                            if(detailRowArray.Length >= 7)
                            {
                                item.SubjectCode = detailRowArray[0];
                                item.SubjectCodeName = detailRowArray[1];
                                item.Month = COSystemLib.Base.PublicFuction.CNullToInt(detailRowArray[2]);
                                item.BeforeMoney = COSystemLib.Base.PublicFuction.CNullToDec(detailRowArray[3]);
                                item.ModifyMoney = COSystemLib.Base.PublicFuction.CNullToDec(detailRowArray[4]);
                                item.AfterMoney = COSystemLib.Base.PublicFuction.CNullToDec(detailRowArray[5]);
                                item.Remark = detailRowArray[6];
                                if (detailRowArray.Length > 7)
                                {
                                    item.SubjectDiretion = COSystemLib.Base.PublicFuction.CNullToInt(detailRowArray[7]);
                                }
                                item.TaskID = this.TaskID;
                                // TermID is the row's 1-based position in the split array, and
                                // skipped or dropped rows are counted too, so numbers can have
                                // gaps; an empty first row makes the next item TermID 2.
                                item.TermID = i + 1;
                                _budgetAdjustDetailDTO.Add(item);
                            }
                        }
                    }                
                }
                return _budgetAdjustDetailDTO;
            }
        }



        
		#endregion
	}
}
