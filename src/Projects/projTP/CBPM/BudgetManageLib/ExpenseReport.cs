/*
 * Budget bookkeeping hooks for a purchase expense-report workflow. BudgetExpenseReportForCG
 * overrides the CustomBPMHandler callbacks (approve, reject, abort, delete, jump, recede back,
 * restart, continue) and turns each workflow event into a BudgetDetailDAO call that starts,
 * completes, unfreezes or rolls back the report's budget amounts. Those paths load the report for
 * the current taskID and split its ReportData on '※' into one Hashtable per non-empty entry, which
 * is passed on with the budget plan ID. Most callbacks choose their action by comparing step names
 * with the application step "提交申请". The Before* callbacks use BeforeReStartCheck to block a
 * restart by throwing NSBPMException, and BPMStepInfoEntity is the payload sent to SendBPMStep.
 */
using System;
using System.Collections;
using System.Xml;
using System.Data;
using System.Collections.Generic;

using System.Text;
using System.Web;

using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{

    /// <summary>
    /// Workflow handler for one expense-report task. The string-returning business methods use an
    /// empty string for success and a message for failure, and callers rely on that convention.
    /// </summary>
    public class BudgetExpenseReportForCG : CustomBPMHandler
    {
        /// <summary>
        /// The process name is fixed here and in the taskid-only constructor. QueryWithPermission
        /// later embeds it in a SQL filter on ProcessName.
        /// </summary>
        public BudgetExpenseReportForCG()
        {
            processName = "采购报销审批流程";
        }

        /// <summary>
        /// Lets the caller supply a different process name, which the base constructor receives
        /// unchanged.
        /// </summary>
        public BudgetExpenseReportForCG(int taskid, string processName)
            : base(taskid, processName)
        { 
        }

        public BudgetExpenseReportForCG(int taskid):base(taskid)
        {
            processName = "采购报销审批流程";
        }
        

        #region 撤销重启

        /// <summary>
        /// Undoing a restart is handled as a cancel, so the report's budget details go through
        /// UnFreezeExpenseReportData.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            return ExpenseReportCancel(fromBPM);
        }
          
        /// <summary>
        /// Loads the report for this task and forwards its ReportData and BudgetPlanID. A missing
        /// report returns a message here, whereas the cancel and delete paths throw NSBPMException
        /// in the same case.
        /// </summary>
        public string ExpenseReportStart(bool fromBPM)
        {
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO expObj = dao.QueryByTaskID(taskID, fromBPM);
            if (expObj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            string reportData = expObj.ReportData;
            int planID = expObj.BudgetPlanID;
            return ExpenseReportStart(reportData, planID, expObj);
        }

        /// <summary>
        /// Checks run in this order: a planID of 0 fails before anything else. Empty reportData
        /// then returns "" without touching the DAO. For example, "A※※B" splits into three
        /// segments; the empty middle one is skipped, so two Hashtables reach ExpenseReportStart.
        /// </summary>
        public string ExpenseReportStart(string reportData,int planID,BudgetExpenseReportDTO obj)
        {
            if (planID == 0)
            {
                return "planID值未指定!";
            }			

            if (!string.IsNullOrEmpty(reportData))
            {
                List<Hashtable> li = new List<Hashtable>();
                string[] dataList = reportData.Split('※');
                for (int i = 0; i < dataList.Length; i++)
                {
                    if (!string.IsNullOrEmpty(dataList[i]))
                    {
                        Hashtable ht = PublicFunction.Str2HashTable(dataList[i]);
                        li.Add(ht);
                    }
                }
                ReturnCode result = new BudgetDetailDAO().ExpenseReportStart(li, planID, obj);
                // Any code other than 100 counts as failure, and the DAO's Message becomes this
                // method's result.
                if (result.Code != 100)
                {
                    return result.Message;
                }
            }

            return "";
        }

        /// <summary>
        /// Unlike the start path, a missing report throws instead of returning a message. The
        /// exception stops the workflow operation that triggered the cancel.
        /// </summary>
        public string ExpenseReportCancel(bool fromBPM)
        {
            if (TaskID == 0)
            {
                return "TaskID值未指定!";
            }

            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO expObj = dao.QueryByTaskID(taskID, fromBPM);
            if (expObj == null)
            {
                throw new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID);
            }
            string reportData = expObj.ReportData;
            int planID = expObj.BudgetPlanID;
            return ExpenseReportCancel(reportData, planID, taskID, fromBPM, expObj);
        }

        /// <summary>
        /// Has no planID or empty-data guard, so UnFreezeExpenseReportData is called even when the
        /// entry list is empty. The explicit taskID parameter is forwarded as given rather than
        /// read from the instance.
        /// </summary>
        public string ExpenseReportCancel(string reportData, int planID, int taskID, bool fromBPM, BudgetExpenseReportDTO obj)
        {
            List<Hashtable> li = new List<Hashtable>();
            string[] dataList = reportData.Split('※');
            for (int i = 0; i < dataList.Length; i++)
            {
                if (!string.IsNullOrEmpty(dataList[i]))
                {
                    if (!string.IsNullOrEmpty(dataList[i]))
                    {
                        Hashtable ht = PublicFunction.Str2HashTable(dataList[i]);
                        li.Add(ht);
                    }
                }
            }
            ReturnCode result = new BudgetDetailDAO().UnFreezeExpenseReportData(li, planID, taskID, fromBPM, obj);
            if (result.Code != 100)
            {
                return result.Message;
            }
            return "";

        }

        /// <summary>
        /// Reject and Abort share this rule. If the last human step was the application step,
        /// nothing has to be undone; otherwise the details are unfreezed through
        /// ExpenseReportCancel. An empty step table means the process history is inconsistent, so a
        /// message is returned.
        /// </summary>
        public string ExpenseReportReject(bool fromBPM)
        {
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                //如果是申请步骤，则不执行任何操作
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return "";
                }
                else//否则，把明细解冻
                {
                    return ExpenseReportCancel(fromBPM);
                }
            }
            else
            {
                return "流程步骤有误!";
            }
        }

        /// <summary>
        /// Deletion is only allowed while QueryStateByFlow, keyed on the report date and
        /// department, returns true. Otherwise the same message is popped up to the user with
        /// PopMsg and also returned, so callers see a non-empty result.
        /// </summary>
        public string ExpenseReportDelete(bool fromBPM)
        {
            string result = string.Empty;
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO expObj = dao.QueryByTaskID(taskID, fromBPM);
            if (expObj == null)
            {
                throw new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID);
            }
            
            string reportData = expObj.ReportData;
            int planID = expObj.BudgetPlanID;
            if (dao.QueryStateByFlow(expObj.ReportDate, expObj.DepartmentID,fromBPM))
            {
                result = ExpenseReportDelete(reportData, planID, taskID, fromBPM, expObj);
            }
            else
            {
                result = "下年度费用报销审批流程已经存在，当前选择的流程不能被删除。";
                PublicFuction.PopMsg(result);
            }
            return result;
        }

        /// <summary>
        /// The first two rows of the step table decide the action. Row 0's Memo gives the state of
        /// the latest step, and row 1's NodeName gives the preceding human step. With fewer than
        /// two rows, or a memo not listed in the switch, the action stays DoNothing.
        /// </summary>
        public string ExpenseReportDelete(string reportData, int planID, int taskID, bool fromBPM, BudgetExpenseReportDTO obj)
        {
            DataTable dtLastStepLastHumanStep = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, this.TaskID);

            BudgetManageGlobal.AdjustModifyType amt = BudgetManageGlobal.AdjustModifyType.DoNothing;
            //如果最近步骤是结束步骤，并且步骤状态是已通过
            //那么从后往前推，一直到最近步骤状态是进行中，
            //如果该步骤不是第一个步骤，则减去冻结金额
            //否则，什么都不做
            if (dtLastStepLastHumanStep.Rows.Count > 1)
            {
                string memo = PublicFuction.CNullToStr(dtLastStepLastHumanStep.Rows[0]["Memo"]).Trim();
                string preStepName = PublicFuction.CNullToStr(dtLastStepLastHumanStep.Rows[1]["NodeName"]).Trim();
                // Example: Memo "Approved" rolls the money back. "Running" after the application
                // step does nothing. "Running" after any other step unfreezes. "Rejected" and
                // "Aborted" leave amounts unchanged.
                switch (memo)
                {
                    case "Approved":
                        amt = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                        break;
                    case "Rejected":
                        amt = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Aborted":
                        amt = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Running":
                        if (preStepName.Equals("提交申请"))
                        {
                            amt = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        }
                        else
                        {
                            amt = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                        }
                        break;
                }
            }
            #region 填充数据
            List<Hashtable> li = new List<Hashtable>();
            // The report data is parsed only when an adjustment will follow, so a DoNothing delete
            // never reads ReportData.
            if (amt != BudgetManageGlobal.AdjustModifyType.DoNothing)
            {
                string[] dataList = reportData.Split('※');
                for (int i = 0; i < dataList.Length; i++)
                {
                    if (!string.IsNullOrEmpty(dataList[i]))
                    {
                        if (!string.IsNullOrEmpty(dataList[i]))
                        {
                            Hashtable ht = PublicFunction.Str2HashTable(dataList[i]);
                            li.Add(ht);
                        }
                    }
                }
            }
            #endregion

            ReturnCode result = null;
            if (amt == BudgetManageGlobal.AdjustModifyType.UnFreeze)
            {
                result = new BudgetDetailDAO().UnFreezeExpenseReportData(li, planID, taskID, fromBPM, obj);
            }
            else if (amt == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
            {
                result = new BudgetDetailDAO().UndoModifyExpenseReportData(li, planID, taskID, fromBPM, obj);
            }
            // result stays null for DoNothing, and that case maps to success ("") like a DAO code
            // of 100.
            return result == null ? "" : result.Code == 100 ? "" : result.Message;
        }

        /// <summary>
        /// Builds detail DTOs from rows found with a raw "TaskID=&lt;id&gt;" filter. A null
        /// Datatable yields an empty list rather than null.
        /// </summary>
        private List<BudgetERDetailDTO> GetExpenseReportDetail()
        {
            BudgetERDetailDAO detailDAO = new BudgetERDetailDAO();
            detailDAO.find("TaskID=" + this.TaskID);
            List<BudgetERDetailDTO> ary = new List<BudgetERDetailDTO>();
            if (detailDAO.Datatable != null)
            {
                for (int i = 0; i < detailDAO.Datatable.Rows.Count; i++)
                {
                    DataRow row = detailDAO.Datatable.Rows[i];
                    ary.Add(detailDAO.RowToObj(row));
                }
            }
            return ary;
        }

        #endregion

        #region 审批

        /// <summary>
        /// Final approval completes the report. This path always passes fromBPM as false.
        /// </summary>
        public override string Approved()
        {
            return ExpenseReportComplete();
        }
        /// <summary>
        /// FindByTaskID returns null when no row exists, and that case becomes a message instead of
        /// an exception.
        /// </summary>
        public string ExpenseReportComplete()
        {
            BudgetExpenseReportDTO  obj = FindByTaskID();
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            return ExpenseReportComplete(obj.ReportData, obj.BudgetPlanID, false);
        }

        /// <summary>
        /// Checks planID before parsing, like the start path. The report is reloaded with
        /// QueryByTaskID so the DAO receives the full DTO next to the parsed entries, and empty
        /// reportData skips the DAO call entirely.
        /// </summary>
        public string ExpenseReportComplete(string reportData, int planID, bool fromBPM)
        {
            if (planID == 0)
            {
                return "planID值未指定!";
            }		

            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO expObj = dao.QueryByTaskID(taskID, fromBPM);
            if (!string.IsNullOrEmpty(reportData))
            {
                List<Hashtable> li = new List<Hashtable>();
                string[] dataList = reportData.Split('※');
                for (int i = 0; i < dataList.Length; i++)
                {
                    if (!string.IsNullOrEmpty(dataList[i]))
                    {
                        Hashtable ht = PublicFunction.Str2HashTable(dataList[i]);
                        li.Add(ht);
                    }
                }
                ReturnCode result = new BudgetDetailDAO().ExpenseReportComplete(li, planID, fromBPM, expObj);
                if (result.Code != 100)
                {
                    return result.Message;
                }
            }
            
            return "";
        }

        #endregion
        #region Query

        /// <summary>
        /// Condition is passed to the DAO as-is. Callers in this class begin it with " and ...", so
        /// it is appended to an existing WHERE clause.
        /// </summary>
        public List<BudgetExpenseReportDTO> Query(string Condition)
        {
            List<BudgetExpenseReportDTO> list = new List<BudgetExpenseReportDTO>();
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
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
        /// Paged variant. It first extends Condition with the subject filter, then passes the
        /// user's view right as an int to the DAO, and totalCount comes back from the DAO.
        /// </summary>
        public List<BudgetExpenseReportDTO> QueryWithPermission(int pageSize, int currPageIndex, string Condition,string subjectCode,
            int userID, string account, out int totalCount)
        {
            Condition = GetCondition(Condition, subjectCode);
            List<BudgetExpenseReportDTO> list = new List<BudgetExpenseReportDTO>();
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            #region 安全判断
            SystemRoleRight role = new SystemRoleRight();
            EViewRight viewRight = role.GetViewRight(Convert.ToInt64(userID), "303215");
            #endregion
            DataTable dt = dao.Query(pageSize, currPageIndex, Condition, userID, account, (int)viewRight, out totalCount);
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
        /// subjectCode is spliced verbatim into an IN (...) list, so it must already be a
        /// comma-separated list in SQL form. An empty or null value leaves Condition unchanged.
        /// </summary>
        private string GetCondition(string Condition,string subjectCode)
        {
            #region 添加科目查询条件
            if (!string.IsNullOrEmpty(subjectCode))
            {
                Condition += " and a.TaskID in(select taskid from "+BPMDBSetting.DBName+"..Budget_ExpenseReportDetail " +
				" where subjectCode in(" + subjectCode + "))";
            }
            #endregion
            return Condition;
        }

        /// <summary>
        /// Apostrophes in the account and process name are doubled before they go into the SQL
        /// text.
        /// </summary>
        public List<BudgetExpenseReportDTO> QueryWithPermission(string Condition, int userID, string account)
        {
            #region 安全判断
            SystemRoleRight role = new SystemRoleRight();
            EViewRight viewRight = role.GetViewRight(Convert.ToInt64(userID), "303215");
            string safeAccount = (account ?? "").Replace("'", "''");
            string safeProcessName = (processName ?? "").Replace("'", "''");
            // Visible rows are those the user reported, or those in which the user handled a step
            // of this process. The literal comparison with 'admin' is true for an account named
            // admin, which makes the whole OR group true for that account. The opening parenthesis
            // is closed in either branch below.
            string condition = " and (a.ReportAccount='" + safeAccount + "' or 'admin'='" + safeAccount + "' or a.TaskID in (select TaskID from " + BPMDBSetting.DBName + "..BPMInstProcSteps where  HandlerAccount='" + safeAccount + "' and ProcessName='" + safeProcessName + "') ";
            if (EViewRight.Dept == viewRight || EViewRight.ALL == viewRight)
            {
                // With Dept or ALL view rights, reports of departments granted to the user in
                // System_UserDepartmentRight are added before the closing parentheses.
                condition += " or a.NSDepartmentID in(\n" +
                              " select DepartmentID  from System_UserDepartmentRight depart\n" +
							  " where  depart.UserID="+userID+" ) )";
            }
            else
            {
                condition += ")";
            }
            #endregion

            return Query(Condition + condition);
        }

        /// <summary>
        /// Reads the stored expense-report detail rows for this task. BeforeReStartCheck uses them
        /// to find subjects and the budget plan ID.
        /// </summary>
        public List<BudgetERDetailDTO> GetExpenseReportDetailList()
        {
            List<BudgetERDetailDTO> list = new List<BudgetERDetailDTO>();
            BudgetERDetailDAO dao = new BudgetERDetailDAO();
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

        /// <summary>
        /// Only "post" and "process" methods, compared case-insensitively, on unsaved submissions
        /// (isSaved "0") do any work. The step is reported with CGSendBPMStep before the budget
        /// call in each branch.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            if (!"post".Equals(Method.ToLower()) && !"process".Equals(Method.ToLower()))
                return "";
            if (isSaved == "0")
            {
                // An unfinished post at the application step starts the report; at any other step
                // only the step status is sent. A finished one (IsFinished "1") completes the
                // report.
                if (StepID != "" && IsFinished == "0")
                {
                    string stepname = BPMUtility.GetStepName(System.Convert.ToInt32(StepID));
                    if (stepname.Equals("提交申请"))
                    { 
                        CGSendBPMStep(TaskID,StepID,IsFinished);
                        return ExpenseReportStart(false);
                    }
                    CGSendBPMStep(TaskID, StepID, IsFinished);
                }
                else if (StepID != "" && IsFinished == "1")
                {
                    CGSendBPMStep(TaskID, StepID, IsFinished);
                    return ExpenseReportComplete();
                }
            }
            return "";
        }



        /// <summary>
        /// Only sucStatus is filled in; the other fields of the entity stay at their defaults. The
        /// task ID string is converted with CNullToInt64, and the constant 1 is passed through
        /// unchanged.
        /// </summary>
        public void CGSendBPMStep(string TaskID,string StepID,string IsFinished)
        {
            BPMStepInfoEntity bpmStepInfo = new BPMStepInfoEntity();
            bpmStepInfo.sucStatus = IsFinished;
            SendBPMStepInfo.SendBPMStep(bpmStepInfo, PublicFuction.CNullToInt64(TaskID), StepID, 1);
        }

        /// <summary>
        /// The step status "2" is sent after the reject logic and regardless of its message, so the
        /// caller still receives any failure text.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            string retMsg = ExpenseReportReject(fromBPM);
            CGSendBPMStep(this.TaskID.ToString(), this.StepID.ToString(), "2");
            return retMsg;
        }

        public override string TaskDelete(bool fromBPM)
        {
            return ExpenseReportDelete(fromBPM);
        }

        #region 创建报销申请完成

        /// <summary>
        /// Approval of the application step starts the report. Approval of any other step returns
        /// "" without budget changes.
        /// </summary>
        public override string StepApproved(int stepid)
       {
            string stepname = BPMUtility.GetStepName(stepid);
            if (stepname.Equals("提交申请"))
            {
                return ExpenseReportStart(false);
            }
            return "";
        }
        #endregion

        #endregion

        #region 撤销
        /// <summary>
        /// 是否登录的操作人是否有权限撤销流程
        /// </summary>
        public bool CanCancel(string account)
        {
            // Permission requires exactly one last-step row. The user may cancel as that step's
            // owner, or as its handler when the owner account is not empty.
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            DataTable dt = dao.GetLastStepHanderAccount(this.TaskID);
            if (dt.Rows.Count == 1)
            {
                string btnOwnerAccount = PublicFuction.CNullToStr(dt.Rows[0]["OwnerAccount"]);
                string btnhandlerAccount = PublicFuction.CNullToStr(dt.Rows[0]["HandlerAccount"]);
                if (account.Equals(btnOwnerAccount) || (account.Equals(btnhandlerAccount) && !"".Equals(btnOwnerAccount)))
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns "" on success and an error message otherwise. When planID is 0 or ReportData is
        /// empty, an empty entry list is still passed to CancelToLastStep, with planID as a string.
        /// </summary>
        public string CancelProcessToLastStep(string account)
        {
            string errormsg = "";
            if (CanCancel(account))
            {
                // The lookup must match exactly one report; zero or several both produce the "not
                // found" message.
                List<BudgetExpenseReportDTO> list = Query(" and t.TaskID = " + this.TaskID);
                BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
                if (list.Count == 1)
                {
                    string reportData = list[0].ReportData;
                    int planID = list[0].BudgetPlanID;
                    List<Hashtable> li = new List<Hashtable>();
                    if (planID != 0)
                    {
                        if (!string.IsNullOrEmpty(reportData))
                        {
                            string[] dataList = reportData.Split('※');
                            for (int i = 0; i < dataList.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(dataList[i]))
                                {
                                    Hashtable ht = PublicFunction.Str2HashTable(dataList[i]);
                                    li.Add(ht);
                                }
                            }
                        }
                    }
                    if (!dao.CancelToLastStep(this.TaskID, li, planID.ToString()))
                    {
                        errormsg = "撤销失败:更改流程状态失败!";
                    }
                }
                else
                {
                    errormsg = "撤销失败:找不到对应的流程!";
                }
            }
            else
            {
                errormsg = "撤销失败:条件不满足,不能撤销!";
            }

            return errormsg;
        }
        #endregion

        #region 跳跃

        /// <summary>
        /// The direction of the jump decides the budget action. Leaving the application step for
        /// another step starts the report, and jumping from other steps to the application step
        /// cancels it. A jump whose source steps and target both include the application step does
        /// nothing.
        /// </summary>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] stepnames = GetStepNames(fromStepIds);
            string result = "";
            if (Array.IndexOf(stepnames, "提交申请") > -1)//中间步骤跳到提交申请步骤
            {
                if (!"提交申请".Equals(toStepName))
                {
                    result = ExpenseReportStart(fromBPM);
                }
            }
            else//提交申请步骤跳到中间步骤
            {
                if ("提交申请".Equals(toStepName))
                {
                    result = ExpenseReportCancel(fromBPM);
                }
            }
            return result;
        }

        /// <summary>
        /// Only the start direction is checked in advance. Passing a name other than the
        /// application step makes BeforeReStartCheck run its amount check instead of returning
        /// early.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] stepnames = GetStepNames(fromStepIds);
            bool result = true;

            if (Array.IndexOf(stepnames, "提交申请") > -1)//中间步骤跳到提交申请步骤
            {
                if (!"提交申请".Equals(toStepName))
                {
                    return BeforeReStartCheck("中间步骤");
                }
            }
            return result;
        }

        #endregion

        #region 批量审批
        /// <summary>
        /// The check runs only for batch approval at the application step, because that approval
        /// starts the report.
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool result = true;
            //审批通过操作时（包括 审批中 和 已传阅）
            if (isBatchApproved && "提交申请".Equals(StepName))
            {
                return BeforeReStartCheck("中间步骤");
            }
            return result;
        }
        #endregion
        #region 回退（审批完成之后）
        /// <summary>
        /// Mirrors RecedeBack: going back from the application step to other steps starts the
        /// report, so it is checked first; the other direction needs no check.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            string[] stepnames = GetStepNames(toStepIDs);
            string from = GetStepName(fromStepID);
            if ("提交申请".Equals(from))
            {
                if (Array.IndexOf(stepnames, "提交申请") == -1)
                {
                    return BeforeReStartCheck("中间步骤");
                }
            }
            return true;
        }

        /// <summary>
        /// Going back from the application step to other steps starts the report. Going back from
        /// another step to a set that includes the application step cancels it.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] stepnames = GetStepNames(toStepIDs);
            string from = GetStepName(fromStepID);
            string result = "";
            if ("提交申请".Equals(from))//提交申请步骤回退到中间步骤
            {
                if (Array.IndexOf(stepnames, "提交申请") == -1)
                {
                    result = ExpenseReportStart(fromBPM);
                }
            }
            else//中间步骤回退到提交申请步骤
            {
                if (Array.IndexOf(stepnames, "提交申请") > -1)
                {
                    result = ExpenseReportCancel(fromBPM);
                }
            }
            return result;
        }
        #endregion

        #region 重启（审批完成之后）

        /// <summary>
        /// A restart after completion is treated as a cancel and unfreezes the report's details.
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            return ExpenseReportCancel(fromBPM);
        }
        #endregion

        #region 报表
        /// <summary>
        /// Only an empty EndDate is replaced with the current time, in the culture-dependent
        /// DateTime.ToString() format; a null EndDate is passed through unchanged.
        /// </summary>
        public DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID)
        {
            if ("".Equals(EndDate))
            {
                EndDate = DateTime.Now.ToString();
            }
            return new BudgetExpenseReportDAO().Summary(BeginDate, EndDate, DepartmentID, code, UserID);
        }
        #endregion

        #region 中止

        /// <summary>
        /// Same rule as ExpenseReportReject: aborting at the application step changes nothing,
        /// while aborting later unfreezes the details.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                //如果是申请步骤，则不执行任何操作
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return "";
                }
                else//否则，把明细解冻
                {
                    return ExpenseReportCancel(fromBPM);
                }
            }
            else
            {
                return "流程步骤有误!";
            }
        }


        #endregion

        #region 继续
        /// <summary>
        /// Continuing is checked against the last human step's name, so continuing from the
        /// application step always passes. An empty step table throws instead of returning false.
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            bool result = true;
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                string LastNodeName = PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]);
                result = BeforeReStartCheck(LastNodeName);
            }
            else
            {
                result = false;
                throw new NSBPMException("流程步骤有误!");
            }
            return result;
        }

        /// <summary>
        /// Blocks a restart when any month amount in the report exceeds what can still be reported.
        /// Failure is signalled by throwing NSBPMException; the method returns true on every normal
        /// exit. It returns early for the application step and for a task without stored detail
        /// rows.
        /// </summary>
        private bool BeforeReStartCheck(string lastStepName)
        {
            bool result = true;
            //如果是申请步骤，不执行操作
            if ("提交申请".Equals(lastStepName))
            {
                return result;
            }
            
            List<BudgetERDetailDTO> list = GetExpenseReportDetailList();
            if (list.Count == 0) return result;
            // The budget plan is taken from the first stored detail row, and all of its budget
            // details are loaded once for the subject lookups below.
            List<BudgetDetailDTO> listBudgetDetail = new BudgetDetail().FindByBudgetPlanID(list[0].BudgetPlanID.ToString());
            BudgetExpenseReportDTO expObj = new BudgetExpenseReportDAO().QueryByTaskID(taskID, this.FromBPM);
            List<Hashtable> hsList = ReportDataToList(expObj.ReportData);
            for (int i = 0; i < hsList.Count; i++)
            {
                if (hsList[i]["SubjectCode"] != null)
                {
                    string sc = hsList[i]["SubjectCode"].ToString();
                    // Entries whose SubjectCode has no stored detail row are skipped without a
                    // check. bdD stays null when the plan has no detail for the subject.
                    BudgetERDetailDTO erD = list.Find(b => b.SubjectCode == sc);

                    if (erD != null)
                    {
                        BudgetDetailDTO bdD = null;
                        for (int j = 0; j < listBudgetDetail.Count; j++)
                        {
                            if (sc.Equals(listBudgetDetail[j].SubjectCode))
                            {
                                bdD = listBudgetDetail[j];
                                break;
                            }
                        }
                        Hashtable hs = hsList[i];
                        // SubjectCode is removed so the enumeration sees only amount keys. These
                        // Hashtables come from a freshly parsed list, so the report itself is not
                        // changed.
                        hs.Remove("SubjectCode");
                        IDictionaryEnumerator enumerator = hs.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            string key = enumerator.Key.ToString();
                            // Amount keys carry the month between their first character and
                            // "ReportMoney". For "X12ReportMoney", indexOf is 3 and Substring(1,
                            // 2) gives "12". Keys with "ReportMoney" at position 0 or missing are
                            // ignored, as are non-numeric month parts.
                            int indexOf = key.IndexOf("ReportMoney");
                            decimal value = PublicFuction.CNullToDec(enumerator.Value);
                            if (!string.IsNullOrEmpty(key) && indexOf > 0)
                            {
                                int month = 0;
                                string monthStr = key.Substring(1, indexOf - 1);
                                if (int.TryParse(monthStr, out month))
                                {
                                    decimal money = 0;
                                    // Reports of the type 采购招待费报销 that have detail rows measure
                                    // the limit with GetCanReportMoneyByApply; all others use
                                    // GetCanReportMoney.
                                    if (expObj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && expObj.BudgetExpenseReportDetailList.Count > 0)
                                    {
                                        money = BudgetDetail.GetCanReportMoneyByApply(month, bdD, false);
                                    }
                                    else
                                    {
                                        money = BudgetDetail.GetCanReportMoney(month, bdD, false);
                                    }
                                    if (value > money)
                                    {
                                        // When later processes recorded by FindAfterSerial touched
                                        // the same data, the error lists each one by ProcessNum
                                        // and by whether its type is "Adjust". Otherwise it names
                                        // the subject whose amount is over the limit.
                                        DataTable dt = new BudgetExpenseReportDAO().FindAfterSerial(taskID);
                                        StringBuilder sb = new StringBuilder();

                                        if (dt != null && dt.Rows.Count > 0)
                                        {
                                            sb.Append("有以下的后续业务流程对此流程涉及的数据进行过操作:\n");
                                            for (int m = 0; m < dt.Rows.Count; m++)
                                            {
                                                sb.Append("流水号为").Append(dt.Rows[m]["ProcessNum"]).Append("的").
                                                    Append(PublicFuction.CNullToStr(dt.Rows[m]["ProcessType"]).Equals("Adjust") ? "预算调整审批流程" : "费用报销审批流程").
                                                    Append(";\n");
                                            }
                                        }
                                        else
                                        {
                                            sb.Append("该流程的科目:[" + erD.SubjectCode + "]" + erD.SubjectName + ",报销金额超出可报销金额。");
                                        }
                                        result = false;
                                        throw new NSBPMException(sb.ToString());
                                    }
                                }
                            }

                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Resumes a process. Nothing is done when the last human step was the application step.
        /// Otherwise the report is started again, and only on success is its last commit time
        /// updated; a failed update returns a message.
        /// </summary>
        public override string Continue(bool fromBPM)
        {
            string result = "";
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return result;
                }
                string message = ExpenseReportStart(fromBPM);
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
                else
                {
                    if (!new BudgetExpenseReportDAO().UpdateLastCommitDateTime(this.TaskID))
                    {
                        return "恢复流程失败,请联系开发商";
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            else
            {
                result = "流程步骤有误!";
                return result;
            }
        }

        /// <summary>
        /// Same parsing as the other paths: split on '※', skip empty segments, and convert each
        /// remaining segment with Str2HashTable. Null or empty input gives an empty list.
        /// </summary>
        private List<Hashtable> ReportDataToList(string data)
        {
            List<Hashtable> li = new List<Hashtable>();
            if (!string.IsNullOrEmpty(data))
            {
                string[] dataList = data.Split('※');
                for (int i = 0; i < dataList.Length; i++)
                {
                    if (!string.IsNullOrEmpty(dataList[i]))
                    {
                        Hashtable ht = PublicFunction.Str2HashTable(dataList[i]);
                        li.Add(ht);
                    }
                }
            }
            return li;
        }
        #endregion
        #region 查询信息
        /// <summary>
        /// The DAO expects fieldName before fieldValue, so the two are swapped relative to this
        /// method's parameter order.
        /// </summary>
        public DataTable QueryPayeeInfo(string handleAccount, string fieldValue, string fieldName)
        {
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            return dao.QueryPayeeInfo(handleAccount, fieldName, fieldValue);
        }
        #region 预算方案查询
        /// <summary>
        /// The condition string holds '§'-separated key=value pairs with URL-encoded values, and
        /// the parsed table is handed to the DAO.
        /// </summary>
        public DataTable BudgetPlanSearch(string Condition)
        {
            DataTable dt = new DataTable();
            Hashtable hash = new Hashtable();
            hash = StringToHashTable(Condition, '§', '=', true);
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            dt = dao.BudgetPlanSearch(hash);
            return dt;
        }
        /// <summary>
        /// 字符转HashTable
        /// </summary>
        protected Hashtable StringToHashTable(string condition_string, char p_1, char p_2, bool need_decode)
        {
            char[] plit_1 = { p_1 };
            char[] plit_2 = { p_2 };
            string[] c_list = new string[0]; ;
            Hashtable ht = new Hashtable();
            c_list = condition_string.Split(plit_1);
            for (int i = 0; i < c_list.Length; i++)
            {
                string[] pair = c_list[i].Split(plit_2);
                string key = pair[0];
                string value = pair.Length > 1 ? pair[1] : "";
                if (need_decode) value = HttpUtility.UrlDecode(value);
                if (key.Length == 0) { continue; }
                ht.Add(key, value);
            }

            return ht;
        }
        #endregion
        #endregion
        /// <summary>
        /// 获取对应的实体类
        /// </summary>
        public BudgetExpenseReportDTO FindByTaskID()
        {
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            DataTable dt = dao.findByTaskID(this.TaskID);
            BudgetExpenseReportDTO dto = null;
            if (dt != null && dt.Rows.Count > 0)
            {
                dto = new BudgetExpenseReportDTO();
                dto = dao.RowToObj(dt.Rows[0]);
            }
            return dto;
        }
    }

    /// <summary>
    /// Property bag sent through SendBPMStep. In this file only sucStatus is set, and it carries
    /// the IsFinished flag or "2" for a reject.
    /// </summary>
    public class BPMStepInfoEntity
    {
        private string _service;
        public string service {
            get { return _service; }
            set { _service = value; }
        }

        private string _app_id;
        public string app_id
        {
            get { return _app_id; }
            set { _app_id = value; }
        }

        private string _sign;
        public string sign
        {
            get { return _sign; }
            set { _sign = value; }
        }

        private string _cgType;
        public string cgType
        {
            get { return _cgType; }
            set { _cgType = value; }
        }

        private long _cgSn;
        public long cgSn
        {
            get { return _cgSn; }
            set { _cgSn = value; }
        }

        private long _orderSn;
        public long orderSn
        {
            get { return _orderSn; }
            set { _orderSn = value; }
        }

        private string _varStep;
        public string varStep
        {
            get { return _varStep; }
            set { _varStep = value; }
        }

        private string _varName;
        public string varName
        {
            get { return _varName; }
            set { _varName = value; }
        }

        private string _varStatus;
        public string varStatus
        {
            get { return _varStatus; }
            set { _varStatus = value; }
        }

        private string _varDesc;
        public string varDesc
        {
            get { return _varDesc; }
            set { _varDesc = value; }
        }

        private string _varDate;
        public string varDate
        {
            get { return _varDate; }
            set { _varDate = value; }
        }

        private string _sucStatus;
        public string sucStatus
        {
            get { return _sucStatus; }
            set { _sucStatus = value; }
        }
    }
}
