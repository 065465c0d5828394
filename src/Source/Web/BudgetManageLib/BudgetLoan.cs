/*
 * Handles the workflow callbacks of an expense-loan approval process and turns workflow events
 * into budget actions on BudgetLoanDao. Those actions are start, cancel, cancel-to-last-step and
 * complete, and the events include step approval, jump, recede, reject, abort, continue, delete
 * and final approval. The rule throughout is about the "提交申请" step: moving past it runs
 * ExpenseReportStart, and moving back to it runs ExpenseReportCancel. The handlers share the task
 * id inherited from CustomBPMHandler, which selects the loan record, its report data and its
 * detail rows. Most handlers return an empty string on success and a message otherwise, and a DAO
 * ReturnCode counts as success only when Code is 100. The Before* hooks run BeforeReStartCheck,
 * which throws NSBPMException when a subject's amount exceeds what the budget plan still allows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using System.Text;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    /// <summary>
    /// Workflow handler for the loan process; the base class supplies taskID, TaskID, processName,
    /// FromBPM, StepName and the GetStepName, GetStepNames and GetLastHumanStep helpers used below.
    /// </summary>
    public class BudgetLoan : CustomBPMHandler
    {
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public BudgetLoan()
            : base()
        {
            // The parameterless and taskid-only constructors fix processName, which
            // QueryWithPermission embeds in its handled-step filter; the two-argument constructor
            // takes the name from the caller instead.
            this.processName = "费用借款审批流程";
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public BudgetLoan(int taskid, string processName)
            : base(taskid, processName)
        {
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public BudgetLoan(int taskid)
            : base(taskid)
        {
            this.processName = "费用借款审批流程";
        }
        #endregion

        #region 流程重启业务
        /// <summary>
        /// A restart after a recede is treated like a cancel, so whatever the start stage applied
        /// is undone before the flow runs again.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            return this.ExpenseReportCancel(fromBPM);
        }
        #endregion

        #region 非自定义表单方式流程业务
        /// <summary>
        /// 流程开始处理_默认
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public string ExpenseReportStart(bool fromBPM)
        {
            // Loads the loan record for the current task, passing fromBPM through to the DAO
            // lookup.
            BudgetLoanDao dao = new BudgetLoanDao();
            BudgetLoanDto obj = dao.QueryByTaskID(taskID, fromBPM);
            // A missing record is returned as a message here, while the cancel and delete paths
            // throw NSBPMException for the same case.
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            string reportData = obj.ReportData;
            int planID = obj.BudgetPlanID;
            return ExpenseReportStart(reportData, planID, obj);
        }

        /// <summary>
        /// 流程开始处理_默认
        /// </summary>
        /// <param name="reportData">流程开始需要传递的数据</param>
        /// <param name="planID"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string ExpenseReportStart(string reportData, int planID, BudgetLoanDto obj)
        {
            // A planID of 0 means no budget plan is attached and is reported as an error. A valid
            // plan with empty reportData skips the DAO call and counts as success.
            if (planID != 0)
            {
                if (!string.IsNullOrEmpty(reportData))
                {
                    List<Hashtable> htlist = new List<Hashtable>();
                    // reportData holds entries separated by '※', and each non-empty entry is
                    // turned into one Hashtable by Str2HashTable. Empty segments, such as the one
                    // after a trailing separator, are skipped.
                    string[] items = reportData.Split('※');
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (items[i] != "" && items[i] != null)
                        {
                            Hashtable ht = PublicFunction.Str2HashTable(items[i]);
                            htlist.Add(ht);
                        }
                    }
                    // The DAO start call needs only taskID. Any Code other than 100 makes its
                    // Message the handler's result.
                    ReturnCode returnValue = new BudgetLoanDao().ExpenseReportStart(taskID);
                    if (returnValue.Code != 100)
                    {
                        return returnValue.Message;
                    }
                }
            }
            else
            {
                return "planID值未指定!";
            }
            return "";
        }
        /// <summary>
        /// 流程撤销处理_默认
        /// </summary>
        /// <returns></returns>
        public string ExpenseReportCancel(bool fromBPM)
        {
            // A zero TaskID means no task is bound, so a message is returned without querying.
            if (this.TaskID != 0)
            {
                BudgetLoanDao dao = new BudgetLoanDao();
                BudgetLoanDto obj = dao.QueryByTaskID(taskID, fromBPM);
                if (obj == null)
                {
                    // Throwing here, rather than returning a message, makes the calling workflow
                    // operation see a failure it cannot ignore.
                    throw new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID);
                }
                string reportData = obj.ReportData;
                int planID = obj.BudgetPlanID;
                return ExpenseReportCancel(reportData, planID, taskID, fromBPM, obj);

            }
            else
            {
                return "TaskID值未指定!";
            }
        }
        /// <summary>
        /// 流程撤销处理_默认
        /// </summary>
        /// <param name="reportData">流程撤销需要传递的数据</param>
        /// <returns></returns>
        public string ExpenseReportCancel(string reportData, int planID, int taskID,
            bool fromBPM, BudgetLoanDto obj)
        {
            // Reads the last step and the last human step. Only when at least two rows come back
            // is row 0's Memo taken as the state and row 1's NodeName taken as the previous node.
            DataTable dt = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, taskID);
            BudgetManageGlobal.AdjustModifyType adjustModifyFlag = BudgetManageGlobal.AdjustModifyType.DoNothing;
            if (dt.Rows.Count > 1)
            {
                string state = PublicFuction.CNullToStr(dt.Rows[0]["Memo"]).Trim();
                string lastNodeName = PublicFuction.CNullToStr(dt.Rows[1]["NodeName"]).Trim();
                switch (state)
                {
                    case "Approved":
                       adjustModifyFlag=BudgetManageGlobal.AdjustModifyType.RollbackMoney;//回退流程做负调整
                        break;
                    default:
                        break;
                }

            }

            List<Hashtable> htlist = new List<Hashtable>();
            string[] items = reportData.Split('※');
            for (int j = 0; j < items.Length; j++)
            {
                if (!string.IsNullOrEmpty(items[j]))
                {
                    if (!string.IsNullOrEmpty(items[j]))
                    {
                        Hashtable ht = PublicFunction.Str2HashTable(items[j]);
                        htlist.Add(ht);
                    }

                }
            }
            // The DAO cancel runs whatever state was read above. Code 100 gives an empty string
            // and anything else returns the DAO message.
            ReturnCode returnValue = new BudgetLoanDao().ExpenseReportCancel(taskID, fromBPM);
            if (returnValue.Code != 100)
            {
                return returnValue.Message;
            }
        

            return "";
        }

        /// <summary>
        /// 流程撤销处理_默认
        /// </summary>
        /// <returns></returns>
        public string ExpenseReportReject(bool fromBPM)
        {

            // Cancels only when the last human step is not "提交申请". A rejection made at the
            // submission step has had no start applied, so it returns success without touching the
            // DAO.
            string message = string.Empty;
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    message = "";
                }
                else
                {
                    message = ExpenseReportCancel(fromBPM);
                }
            }
            else
            {
                // No human-step rows at all is reported as a step error instead of an exception.
                message = "流程步骤有误!";
            }

            return message;
        }
        /// <summary>
        /// 流程撤销处理_默认
        /// </summary>
        /// <returns></returns>
        public string ExpenseReportDelete(bool fromBPM)
        {
            string message = string.Empty;
            BudgetLoanDao dao = new BudgetLoanDao();
            // Loads the record first so that its report date and department can gate the deletion.
            BudgetLoanDto obj = dao.QueryByTaskID(taskID, fromBPM);
            if (obj == null)
            {
                throw new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID);
            }
            string reportData = obj.ReportData;
            int planID = obj.BudgetPlanID;
            // QueryStateByFlow decides from the report date and department whether deletion may
            // proceed. When it returns false, the message about an existing next-year loan process
            // is both popped up and returned.
            if (dao.QueryStateByFlow(obj.ReportDate, obj.DepartmentID, fromBPM))
            {
                message = this.ExpenseReportDelete(reportData, planID, taskID, fromBPM, obj);
            }
            else
            {
                message = "下年度费用借款审批流程已经存在，当前选择的流程不能被删除。";
                PublicFuction.PopMsg(message);
            }
            return message;
        }
        /// <summary>
        /// 流程撤销处理_默认
        /// </summary>
        /// <param name="reportData">流程撤销需要传递的数据</param>
        /// <returns></returns>
        public string ExpenseReportDelete(string reportData,int planID,int taskID,
            bool fromBPM,BudgetLoanDto obj)
        {
            // The state of the last step decides whether frozen money must be released. Approved,
            // or Running past "提交申请", map to UnFreeze. Rejected, Aborted, Running still at "提交申请",
            // or any other state keep DoNothing.
            DataTable dt = BPMUtility.GetLastStepAndLastHumanStep(fromBPM,this.TaskID);
            BudgetManageGlobal.AdjustModifyType adjustModifyFlag = BudgetManageGlobal.AdjustModifyType.DoNothing;
            if (dt.Rows.Count > 1)
            {
                string state = PublicFuction.CNullToStr(dt.Rows[0]["Memo"]).Trim();
                string lastNodeName = PublicFuction.CNullToStr(dt.Rows[1]["NodeName"]).Trim();
                switch (state)
                {
                    case "Approved":
                        adjustModifyFlag = BudgetManageGlobal.AdjustModifyType.UnFreeze;//解冻处理
                        break;
                    case "Rejected":
                        adjustModifyFlag = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Aborted":
                        adjustModifyFlag = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Running":
                        // A running task still at the submission step has not passed through any
                        // of the start triggers, so there is nothing to release.
                        if (lastNodeName.Equals("提交申请"))
                        {
                            adjustModifyFlag = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        }
                        else
                        {
                            adjustModifyFlag = BudgetManageGlobal.AdjustModifyType.UnFreeze; //解冻处理
                        }
                        break;
                    default:
                        break;
                }

            }
            List<Hashtable> htlist = new List<Hashtable>();
            // Report data is parsed only when some adjustment was chosen, so a DoNothing delete
            // never touches reportData.
            if (adjustModifyFlag != BudgetManageGlobal.AdjustModifyType.DoNothing)
            {
                string[] items = reportData.Split('※');
                for (int j = 0; j < items.Length; j++)
                {
                    if (!string.IsNullOrEmpty(items[j]))
                    {
                        if (!string.IsNullOrEmpty(items[j]))
                        {
                            Hashtable ht = PublicFunction.Str2HashTable(items[j]);
                            htlist.Add(ht);
                        }

                    }
                }

            }
            // returnValue stays null unless UnFreeze was chosen, and both null and Code 100 count
            // as success. For example, a task with fewer than two step rows keeps DoNothing and is
            // deleted without any DAO call.
            ReturnCode returnValue = null;
            if (adjustModifyFlag == BudgetManageGlobal.AdjustModifyType.UnFreeze)
            {
                returnValue = new BudgetLoanDao().ExpenseReportCancel(taskID, fromBPM);
            }
            return returnValue == null ? "" : (returnValue.Code == 100 ? "" : returnValue.Message);
            
        }

        /// <summary>
        /// 获取报销明细表
        /// </summary>
        /// <returns></returns>
        private List<BudgetERDetailDTO> GetExpenseReportDetail()
        {
            // The filter is built from the integer TaskID, so only digits enter the condition
            // text.
            BudgetERDetailDAO dao = new BudgetERDetailDAO();
            dao.find("TaskID=" + TaskID);
            List<BudgetERDetailDTO> erdetailList = new List<BudgetERDetailDTO>();
            // A null Datatable after find yields an empty list rather than an exception.
            if (dao.Datatable != null)
            {
                for (int i = 0; i < dao.Datatable.Rows.Count; i++)
                {
                    DataRow row = dao.Datatable.Rows[i];
                    erdetailList.Add(dao.RowToObj(row));
                }
            }
            return erdetailList;
        }

        /// <summary>
        /// Final approval completes the loan through the overload that reads the record with
        /// FindByTaskID.
        /// </summary>
        public override string Approved()
        {
            return this.ExpenseReportComplete();
            
        }
        /// <summary>
        /// 流程结束处理_默认
        /// </summary>
        /// <returns></returns> 
        public string ExpenseReportComplete()
        {

            // FindByTaskID uses the DAO's findByTaskID without a fromBPM flag, and the completion
            // call below passes false for it.
            BudgetLoanDto obj = this.FindByTaskID();

            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            return this.ExpenseReportComplete(obj.ReportData, obj.BudgetPlanID, false);
        }
        
        /// <summary>
        /// 流程结束处理_默认
        /// </summary>
        /// <param name="reportData">流程完成需要传递的数据</param>
        /// <returns></returns>
        public string ExpenseReportComplete(string reportData, int planID, bool fromBPM)
        {
            // Completion needs only taskID and fromBPM. reportData and planID are accepted but not
            // passed to the DAO call.
            ReturnCode returnValue = new BudgetLoanDao().ExpenseReportComplete(taskID, fromBPM);
            return returnValue.Code == 100 ? "" : returnValue.Message;
        }
        #endregion

        #region 非biz对象处理
        /// <summary>
        /// Callers here pass fragments that begin with " and ", so Condition extends the DAO's
        /// existing WHERE clause rather than replacing it.
        /// </summary>
        public List<BudgetLoanDto> Query(string Condition)
        {
            List<BudgetLoanDto> list = new List<BudgetLoanDto>();
            BudgetLoanDao dao = new BudgetLoanDao();
            DataTable dt = dao.Query(Condition);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    list.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return list;
        }
        /// <summary>
        /// The subject filter is added first. The user's view right for right code "303215" is then
        /// passed as an int to the paged DAO query, which reports totalCount through the out
        /// parameter.
        /// </summary>
        public List<BudgetLoanDto> QueryWithPermission(int pageSize, int currPageIndex, string Condition,string subjectCode, int userID,string account, out int totalCount)
        {
            Condition = GetCondition(Condition, subjectCode);
            List<BudgetLoanDto> list = new List<BudgetLoanDto>();
            BudgetLoanDao dao = new BudgetLoanDao();
            SystemRoleRight srr = new SystemRoleRight();
            EViewRight eview = srr.GetViewRight(Convert.ToInt64(userID), "303215");
            DataTable dt = dao.Query(pageSize, currPageIndex, Condition, userID, account,(int)eview, out totalCount);
            if (dt.Rows.Count > 0)
            {
                
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    list.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return list;
        }

        /// <summary>
        /// When subjectCode is non-empty, results are narrowed to tasks that have a
        /// Budget_LoanDetail row in those subjects. subjectCode goes inside IN(...) unchanged, so
        /// it must already be a comma-separated SQL list such as 'A01','A02'.
        /// </summary>
        private string GetCondition(string Condition, string subjectCode)
        {
            if (!string.IsNullOrEmpty(subjectCode))
            {
                Condition += (" and a.TaskID in(select taskid from " + BPMDBSetting.DBName +
                    "..Budget_LoanDetail with(nolock)  where subjectCode in(" + subjectCode + "))");
            }
            return Condition;
        }

        /// <summary>
        /// 查询当前用户拥有权限的未办流程和已办流程
        /// </summary>
        /// <param name="Condition"></param>
        /// <param name="userID"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public List<BudgetLoanDto> QueryWithPermission(string Condition, int userID, string account)
        {
            // The view right is looked up with the same right code as the paged query, so both
            // overloads apply the same department rule.
            SystemRoleRight srr = new SystemRoleRight();
            EViewRight eview = srr.GetViewRight(Convert.ToInt64(userID), "303215");
            // Doubling single quotes keeps the account inside its SQL string literal. A null
            // account concatenates as an empty literal, which matches no reporter, handler or
            // admin.
            string safeAccount = account == null ? null : account.Replace("'", "''");
            //已经审批的或者是当前审批人可以看到的数据
            String rolesql = " and (a.ReportAccount='" + safeAccount + "' or 'admin'='" + safeAccount + "' or a.TaskID in (select TaskID from " + BPMDBSetting.DBName + "..BPMInstProcSteps with(nolock) where  HandlerAccount='" + safeAccount + "' and ProcessName='" + processName + "') ";
            // Department and Self view rights add rows from departments granted to the user in
            // System_UserDepartmentRight. userID is an int, so only digits enter that clause.
            if (eview == EViewRight.Department || eview == EViewRight.Self)//本部门或自己数据
            {
                rolesql += @" or a.NSDepartmentID in(
 select DepartmentID  from System_UserDepartmentRight depart with(nolock) 
 where  depart.UserID=" + userID + " ) )";
            }else
            {
                 // Any other view right closes the parenthesis opened in rolesql with no
                 // department clause. Only the reporter, admin and handler conditions then apply.
                 rolesql += ")";
            }
            return this.Query(Condition + rolesql);
            
        }

        /// <summary>
        ///  跟据费用申请单ID查询明细
        /// </summary>
        /// <returns></returns>
        public List<BudgetERDetailDTO> GetExpenseReportDetailList()
        {
            List<BudgetERDetailDTO> list = new List<BudgetERDetailDTO>();
            BudgetERDetailDAO dao = new BudgetERDetailDAO();
            // Detail rows are looked up with the current taskID as the expense-report id, and no
            // rows gives an empty list.
            DataTable dt = dao.FindByExpenseReportID(taskID);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    list.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return list;
        }
        #endregion 非biz对象处理
      

        #region 流程接口处理

        #region 流程创建、流程实例结束方法

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Only "post" and "process" methods, compared case-insensitively, trigger budget work.
            // Any other method returns success at once.
            if (!"post".Equals(Method.ToLower())
                 && !"process".Equals(Method.ToLower()))
            {
                return "";
            }
            // Nothing happens unless isSaved is "0". Within that case, a new task with no step and
            // a TaskID other than "-1" starts, an unfinished "提交申请" step starts, and a finished
            // instance completes.
            if (isSaved == "0")
            {
                if (StepID == "" && TaskID != "-1")
                {
                    return this.ExpenseReportStart(false);
                }
                else if (StepID != "" && IsFinished == "0")
                {
                    // StepID is a non-empty numeric string at this point and is converted to look
                    // up the step's name.
                    string stepName = BPMUtility.GetStepName(Convert.ToInt32(StepID));
                    if (stepName.Equals("提交申请"))
                    {
                        return this.ExpenseReportStart(false);
                    }
                }
                else if (StepID != "" && IsFinished == "1")//是否完成
                {
                    return this.ExpenseReportComplete();
                }
            }
            return "";
        }
       
       
        #endregion 流程创建、流程实例结束方法

        #region 流程实例撤销方法
        /// <summary>
        /// Rejecting an instance follows the same cancel-unless-at-submission rule as
        /// ExpenseReportReject.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            return this.ExpenseReportReject(fromBPM);
        }
        #endregion 流程实例撤销方法

        #region 流程实例删除方法
        /// <summary>
        /// Deletion is gated by QueryStateByFlow and may release frozen money depending on the last
        /// step's state.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            return this.ExpenseReportDelete(fromBPM);
        }
        #endregion 流程实例删除方法

        #region 流程步骤通过方法
        /// <summary>
        /// Approving the submission step is when the loan is started. Approvals at later steps need
        /// no budget action and return success.
        /// </summary>
        public override string StepApproved(int stepid)
        {
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals("提交申请"))
            {
                return this.ExpenseReportStart(false);
            }
            return "";
        }
        #endregion 流程步骤通过方法

        #region 撤回当前进行中的流程
        /// <summary>
        /// 是否可以撤回当前进行中的流程(当前用户是流程的撰写人、或划给自己的待办任务）
        /// </summary>
        /// <returns></returns>
        public bool CanCancel(string account)
        {
            // Exactly one row is expected. Zero or several rows deny the cancel.
            BudgetLoanDao dao = new BudgetLoanDao();
            DataTable table = dao.GetLastStepHanderAccount(TaskID);
            if(table.Rows.Count ==1)
            {
                string ownerAccount = PublicFuction.CNullToStr(table.Rows[0]["OwnerAccount"]);
                string handlerAccount = PublicFuction.CNullToStr(table.Rows[0]["HandlerAccount"]);
                // Allowed for the owner, or for the handler when an owner is recorded.
                // string.Equals compares ordinally and case-sensitively, so "User1" and "user1"
                // differ.
                if (account.Equals(ownerAccount) || (account.Equals(handlerAccount) && !"".Equals(ownerAccount)))
                {
                    return true;
                }
            }else{
                return false;
            }
            return false;
        }

        /// <summary>
        /// 撤销到上一步(先要判断此操作是否必须：撤销到上一步的结果不能与此后的业务调整产生冲突)
        /// 1、此流程的审批过程或未通过审批（此流程中有冻结的费用）。
        /// 2、撤销到最后一步,由流程发起人本人 或 审批人中本人处理过的审批流程，才可以撤销(增加管理员处理，不用此限制)，可用：CanCancel()判断
        /// </summary>
        /// <returns></returns>
        public string CancelProcessToLastStep(string account)
        {
            string message = "";
            // CanCancel must pass first, so only the owner or the current handler can move the
            // task back.
            if (CanCancel(account))//只能是自己可处理的流程
            {
                List<BudgetLoanDto> list = Query(" and t.TaskID = " + TaskID);
                BudgetLoanDao dao = new BudgetLoanDao();
                // Exactly one matching record is required; zero or several give the not-found
                // message.
                if (list.Count == 1)
                {
                    string reportData = list[0].ReportData;
                    int planID = list[0].BudgetPlanID;
                    //计算出流程对剩余额的修改项
                    List<Hashtable> htlist = new List<Hashtable>();
                    // The parsed list is empty when planID is 0 or reportData is empty. It is
                    // still handed to CancelToLastStep together with planID as a string.
                    if (planID != 0)
                    {
                        if (!string.IsNullOrEmpty(reportData))
                        {
                            string[] items = reportData.Split('※');
                            for (int j = 0; j < items.Length; j++)
                            {
                                if (!string.IsNullOrEmpty(items[j]))
                                {
                                    Hashtable ht = PublicFunction.Str2HashTable(items[j]);
                                    htlist.Add(ht);
                                }
                            }
                        }
                    }
                    // A false result from CancelToLastStep is the only failure reported after the
                    // record is found.
                    if (!dao.CancelToLastStep(TaskID, htlist, planID.ToString()))
                    {
                        message = "撤销失败:更改流程状态失败!";
                    }
                }
                else
                {
                    message = "撤销失败:找不到对应的流程!";
                }
            }
            else
            {
                message = "撤销失败:条件不满足,不能撤销!";
            }
            return message;
        }

        #endregion

        #region 跳转方法
        /// <summary>
        /// 跳转方法
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Resolves the source step ids to names. Leaving "提交申请" for another step starts the
            // loan, jumping from elsewhere into "提交申请" cancels it, and any other jump does
            // nothing.
            string[] names = this.GetStepNames(fromStepIds);
            string result = "";
            if (Array.IndexOf(names, "提交申请") > -1)
            {
                if (!"提交申请".Equals(toStepName))
                {
                    result = this.ExpenseReportStart(fromBPM);
                }
            }
            else
            {
                if ("提交申请".Equals(toStepName))
                {
                    result = this.ExpenseReportCancel(fromBPM);
                }
            }
            return result;
        }
        /// <summary>
        /// 是否允许跳转方法
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Only a jump that leaves the submission step is checked. The "中间步骤" argument just has
            // to differ from "提交申请", so BeforeReStartCheck does not return early.
            string[] names = this.GetStepNames(fromStepIds);
            bool result = true;
            if (Array.IndexOf(names, "提交申请") > -1)
            {
                if (!"提交申请".Equals(toStepName))
                {
                    return this.BeforeReStartCheck("中间步骤");
                }
            }
            return result;
        }
        /// <summary>
        /// 审批时判断是否允许跳转
        /// </summary>
        /// <param name="isBatchApproved"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool result = true;
            // Only batch approval at the submission step is checked, because that approval runs
            // ExpenseReportStart without the user seeing the amounts.
            if (isBatchApproved && "提交申请".Equals(this.StepName))
            {
                return this.BeforeReStartCheck("中间步骤");
            }
            return result;
        }

        /// <summary>
        /// 是否允许回退方法
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Receding from the submission step to targets that do not include it runs the same
            // limit check that a start would need.
            string[] names = this.GetStepNames(toStepIDs);
            string fromStepName = this.GetStepName(fromStepID);
            if ("提交申请".Equals(fromStepName))//从提交申请回退到中间步骤
            {
                if (Array.IndexOf(names, "提交申请") == -1)
                {
                    return this.BeforeReStartCheck("中间步骤");

                }
            }
            return true;
        }
        /// <summary>
        /// 回退方法
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Mirrors BeforeRecedeBack. Leaving "提交申请" for targets without it starts the loan, and
            // receding from another step to a target list containing "提交申请" cancels it.
            string[] names = this.GetStepNames(toStepIDs);
            string fromStepName = this.GetStepName(fromStepID);
            string result = "";
            if ("提交申请".Equals(fromStepName))
            {
                if (Array.IndexOf(names, "提交申请") == -1)
                {
                    result = this.ExpenseReportStart(fromBPM);
                }
            }
            else
            {
                if (Array.IndexOf(names, "提交申请") > -1)
                {
                    result = this.ExpenseReportCancel(fromBPM);
                }
            }
            return result;
        }
        /// <summary>
        /// //调单退回重走的处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Picking a task back for a fresh run undoes its start, like RecedeRestart.
            return this.ExpenseReportCancel(fromBPM);
        }
        #endregion
        public DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID)
        {
            // An empty EndDate becomes DateTime.Now.ToString(), formatted with the current
            // culture. A null EndDate does not equal "" and is passed on unchanged.
            if ("".Equals(EndDate))
            {
                EndDate = DateTime.Now.ToString();
            }
            return new BudgetLoanDao().Summary(BeginDate, EndDate, DepartmentID, code, UserID);
        }
        public DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID, string ProcessStatusList)
        {
            // Same EndDate default as the other overload; ProcessStatusList is passed straight to
            // the DAO.
            if ("".Equals(EndDate))
            {
                EndDate = DateTime.Now.ToString();
            }
            return new BudgetLoanDao().Summary(BeginDate, EndDate, DepartmentID, code, UserID, ProcessStatusList);
        }
        #endregion 流程接口处理
        /// <summary>
        /// (中断)
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            string message = string.Empty;
            // Aborting uses the same rule as rejection: nothing to undo at "提交申请", cancel
            // otherwise, and a message when there are no step rows.
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(
                    dt.Rows[0]["NodeName"])))
                {
                    message = "";
                }
                else
                {
                    message = ExpenseReportCancel(fromBPM);
                }
            }else{
                message="流程步骤有误!";
            }
            
            return message;
        }
        /// <summary>
        /// 挂起前判断是否允许，如果报销金额超出可借款金额的额度，则不允许挂起，反之则允许。
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            bool result = true;
            BudgetLoanDao dao = new BudgetLoanDao();
            // Resuming re-runs the limit check from the last human step's name. With no step rows
            // the resume is refused by throwing.
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                string lastStepName = PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]);
                result = BeforeReStartCheck(lastStepName);
            }
            else
            {
                result = false;
                throw new NSBPMException("流程步骤有误!");
            }

            return result;
        }

        /// <summary>
        /// Returns true when nothing can exceed a limit and throws NSBPMException on the first
        /// amount that does. It never returns false.
        /// </summary>
        private bool BeforeReStartCheck(string lastStepName) 
        {
            bool result = true;
            // At the submission step nothing has been started, so there is nothing to recheck.
            if ("提交申请".Equals(lastStepName))
            {
                return result;
            }
            // With no loan detail rows there is nothing to check. Otherwise only the first row's
            // BudgetPlanID selects the plan whose details give the limits.
            List<BudgetERDetailDTO> erdetailList = this.GetLoanDetailList();//借款单明细
            if (erdetailList.Count == 0) return result;
            List<BudgetDetailDTO> budgetDetaiList = new BudgetDetail().FindByBudgetPlanID(erdetailList[0].BudgetPlanID.ToString());//预算方案明细
            BudgetLoanDto erDto = new BudgetLoanDao().QueryByTaskID(taskID, base.FromBPM);
            // The amounts to check come from the record's reportData, parsed by the same '※' rule
            // as elsewhere.
            List<Hashtable> adjustDetailList = this.ReportDataToList(erDto.ReportData);//调整方案明细

            for (int j = 0; j < adjustDetailList.Count; j++)
            {
                // Entries without SubjectCode are skipped, and so are subjects that have no loan
                // detail row.
                if(adjustDetailList[j]["SubjectCode"]!=null)
                {  
                    string subjectCode = adjustDetailList[j]["SubjectCode"].ToString();
                    BudgetERDetailDTO erdetailDto = erdetailList.Find(b => b.SubjectCode == subjectCode);
                    if (erdetailDto != null)
                    {
                        BudgetDetailDTO detailDto = null;
                        // detailDto stays null when the plan has no detail row for the subject,
                        // and that null is still passed to GetCanReportMoney.
                        for (int k = 0; k < budgetDetaiList.Count; k++)
                        {
                            if (subjectCode.Equals(budgetDetaiList[k].SubjectCode))
                            {
                                detailDto = budgetDetaiList[k];
                                break;
                            }
                        }
                        Hashtable ht = adjustDetailList[j];
                        // SubjectCode is removed from the map itself, so only amount fields remain
                        // to enumerate. The entry in adjustDetailList is changed in place.
                        ht.Remove("SubjectCode");
                        IDictionaryEnumerator hte = ht.GetEnumerator();

                        while (hte.MoveNext())
                        {
                            string feildtext = hte.Key.ToString();
                            // Keys carry a number between the first character and "ReportMoney".
                            // For example, "x12ReportMoney" gives headerpos 3 and Substring(1, 2)
                            // = "12", so index 12 is checked. Keys starting with "ReportMoney" or
                            // lacking it fail headerpos > 0, and a non-numeric middle fails
                            // TryParse.
                            int headerpos = feildtext.IndexOf("ReportMoney");
                            decimal value = PublicFuction.CNullToDec(hte.Value);
                            if (!string.IsNullOrEmpty(feildtext) && headerpos > 0)
                            {
                                int index = 0;
                                string pos = feildtext.Substring(1, headerpos - 1);
                                if (Int32.TryParse(pos, out index))
                                 {
                                     decimal canReportMoney = 0;
                                     // Only a value strictly greater than the available amount
                                     // fails, so borrowing exactly the remaining amount passes.
                                     canReportMoney = BudgetDetail.GetCanReportMoney(index, detailDto, false);
                                     if (value > canReportMoney)
                                    {
                                         // The message lists later processes from FindAfterSerial,
                                         // labelled as budget adjustment when ProcessType is
                                         // "Adjust" and as loan otherwise. With no later
                                         // processes, it names the subject whose amount exceeds
                                         // the limit.
                                         DataTable dtrecord = new BudgetLoanDao().FindAfterSerial(taskID);
                                         StringBuilder strMsg = new StringBuilder();
                                         if (dtrecord != null && dtrecord.Rows.Count > 0)
                                         {
                                             strMsg.Append("有以下的后续业务流程对此流程涉及的数据进行过操作:\n");
                                             for (int i = 0; i < dtrecord.Rows.Count; i++)
                                             {
                                                 strMsg.Append("流水号为").Append(dtrecord.Rows[i]["ProcessNum"])
                                                     .Append("的").Append(PublicFuction.CNullToStr(dtrecord.Rows[i]["ProcessType"]).Equals("Adjust") ? "预算调整审批流程" : "费用借款审批流程").Append(";\n");
                                             }
                                         }
                                         else
                                         {
                                             strMsg.Append("该流程的科目:[" + erdetailDto.SubjectCode + "]" + erdetailDto.SubjectName + ",借款金额超出可借款金额。");
                                         }

                                        result = false;
                                        throw new NSBPMException(strMsg.ToString());
                                    }
                                }
                            }

                        }
                    }

                }
                else
                {
                    continue;
                }
            }
            return result;
        }

        /// <summary>
        /// 中断后挂起处理，要重新判断是否能冻结
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
            string message = "";
            // Resuming at the submission step needs no budget action and returns success.
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(
                    dt.Rows[0]["NodeName"])))
                {
                    return message;
                }else{
                    // The loan is started again so that its money is re-frozen. Any message from
                    // the start is returned as is, and the commit time is not touched.
                    message = ExpenseReportStart(fromBPM);
                    if (!string.IsNullOrEmpty(message))
                    {
                        return message;
                    }
                    else
                    {
                        //冻结成功，更新最后审批日期为当前
                        if (!new BudgetLoanDao().UpdateLastCommitDateTime(TaskID))
                        {
                            return "恢复流程失败,请联系开发商";
                        }
                    }                    
                }
            }else {
                 message="流程步骤有误!";
                 return message;
            }
           return "";
        }

        #region 方法
        private List<Hashtable> ReportDataToList(string data)
        {
            List<Hashtable> htlist = new List<Hashtable>();
            // Null or empty data gives an empty list. Otherwise each non-empty '※' segment becomes
            // one Hashtable.
            if (!String.IsNullOrEmpty(data))
            {
                string[] items = data.Split('※');
                for (int i = 0; i < items.Length; i++)
                {
                    if (!String.IsNullOrEmpty(items[i]))
                    {
                        Hashtable ht = PublicFunction.Str2HashTable(items[i]);
                        htlist.Add(ht);
                    }
                }
            }
            return htlist;
        }        
        /// <summary>
        /// 查询收款人相关信息
        /// </summary>
        /// <param name="handleAccount"></param>
        /// <param name="fieldValue"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public DataTable QueryPayeeInfo(string handleAccount,string fieldValue, string fieldName)
        {
            // The DAO takes fieldName before fieldValue, the reverse of this method's parameter
            // order.
            BudgetLoanDao dao = new BudgetLoanDao();
            return dao.QueryPayeeInfo(handleAccount, fieldName, fieldValue);
        }
        /// <summary>
        /// 检索预算方案主表
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable BudgetPlanSearch(string Condition)
        {

            DataTable dt = new DataTable();
            System.Collections.Hashtable cond = new System.Collections.Hashtable();
            // Condition is a '§'-separated list of key=value pairs with URL-encoded values. For
            // example, "A=1§B=x%20y" becomes A → "1" and B → "x y".
            cond = StringToHashTable(Condition, '§', '=', true);
            BudgetLoanDao dao = new BudgetLoanDao();
            dt = dao.BudgetPlanSearch(cond);
            return dt;
        }

        /// <summary>
        /// Splits on p_1 into pairs and on p_2 into key and value, URL-decoding the value when
        /// need_decode is set.
        /// </summary>
        protected System.Collections.Hashtable StringToHashTable(string condition_string,
            char p_1, char p_2, bool need_decode)
        {
            char[] split_p_1 = { p_1 };
            char[] split_p_2 = { p_2 };
            string[] siparate_condition = new string[0];
            System.Collections.Hashtable condition_hashtable = new Hashtable();
            siparate_condition = condition_string.Split(split_p_1);
            for (int i = 0; i < siparate_condition.Length; i++)
            {
                // A segment without p_2 is skipped. Only the first two parts are used, so "k=a=b"
                // maps k to "a".
                if (siparate_condition[i].Split(split_p_2).Length < 2)
                {
                    continue;
                }
                string keyString = siparate_condition[i].Split(split_p_2)[0];
                string valueString = siparate_condition[i].Split(split_p_2)[1];
                if (need_decode)
                    valueString = System.Web.HttpUtility.UrlDecode(valueString);
                // An empty key is skipped. A repeated key makes Hashtable.Add throw
                // ArgumentException.
                if (keyString.Length == 0)
                {
                    continue;
                }
                else
                {
                    condition_hashtable.Add(keyString, valueString);
                    continue;
                }
            }
            return condition_hashtable;
        }

        /// <summary>
        /// 根据工作TaskId查询
        /// </summary>
        /// <returns></returns>
        public BudgetLoanDto FindByTaskID()
        {
            BudgetLoanDao dao = new BudgetLoanDao();
            // Returns null when no row is found and a DTO for the first row otherwise. The DTO
            // created first is replaced by RowToObj's result.
            DataTable dt = dao.findByTaskID(this.TaskID);
            BudgetLoanDto dto = null;
            if (dt != null && dt.Rows.Count > 0)
            {
                dto = new BudgetLoanDto();
                dto = dao.RowToObj(dt.Rows[0]);
            }
            return dto;
        }

        public List<BudgetERDetailDTO> GetLoanDetailList()
        {
            List<BudgetERDetailDTO> list = new List<BudgetERDetailDTO>();
            BudgetERDetailDAO dao = new BudgetERDetailDAO();
            // Loads the loan's detail rows by taskID; BeforeReStartCheck uses them to find each
            // subject and the budget plan.
            DataTable dt = dao.FindByLoanID(taskID);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    list.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return list;
        }    
        #endregion 方法
    }
}
