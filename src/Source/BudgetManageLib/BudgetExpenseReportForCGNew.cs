/*
 * Handles workflow events for an expense-report approval process and turns them into budget
 * operations on the report's stored line data. Each event handler loads the report record by task
 * id and splits its ReportData on '※' into one Hashtable per line. It hands that list, with the
 * budget plan id, to BudgetDetailDAO: a start call when the request leaves the "提交申请" step, an
 * unfreeze when it returns there or is cancelled, a completion call when the process finishes, and
 * an undo or unfreeze on deletion depending on the last step's outcome. Before-hooks re-check each
 * line against the remaining budget and throw NSBPMException when a line no longer fits. Handlers
 * return an empty string on success and a message otherwise; query helpers add subject and
 * permission filters to DAO queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using static BudgetManageLib.BudgetManageGlobal;
using BudgetManageLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Xml;

namespace BudgetManageLib
{
   /// <summary>
   /// Workflow handler plugged into the BPM engine through CustomBPMHandler overrides; every budget
   /// action reads the current task's report record, so TaskID must be set, via the int
   /// constructors or the base class, before any handler runs.
   /// </summary>
   public class BudgetExpenseReportForCGNew:CustomBPMHandler
    {
      

        /// <summary>
        /// The parameterless and task-only constructors fix processName, which QueryWithPermission
        /// later embeds in its step-handler filter.
        /// </summary>
        public BudgetExpenseReportForCGNew()
       {
            processName = "02.03.10 采购报销审批流程";
       }
       /// <summary>
       /// Passes both values to the base class and sets no processName of its own.
       /// </summary>
       public BudgetExpenseReportForCGNew(int taskid,string processName)
           :base(taskid,processName)
       {

       }
        public BudgetExpenseReportForCGNew(int taskid)
            : base(taskid)
        {
            this.processName = "02.03.10 采购报销审批流程";
        }
        /// <summary>
        /// 执行撤回、重启
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            return ExpenseReportCancel(fromBPM);
        }
        /// <summary>
        /// 费用报销流程-发起 写预算
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public string ExpenseReportStart(bool fromBPM)
        {
            BudgetExpenseReportDAO busiDAO = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO dto = busiDAO.QueryByTaskID(taskID, fromBPM);
            if (dto == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            string reportData = dto.ReportData;
            int planID = dto.BudgetPlanID;
            return ExpenseReportStart(reportData, planID, dto);
        }
        /// <summary>
        /// 费用报销流程-发起 写预算
        /// </summary>
        /// <param name="reportData"></param>
        /// <param name="planID"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string ExpenseReportStart(string reportData, int planID, BudgetExpenseReportDTO obj)
        {
            if (planID == 0)
            {
                return "planID值未指定!";
            }
            if (!string.IsNullOrEmpty(reportData))
            {
                List<Hashtable> list = new List<Hashtable>();
                string[] reportDataArray = reportData.Split('※');
                for (int i = 0; i < reportDataArray.Length; i++)
                {
                    if (!string.IsNullOrEmpty(reportDataArray[i]))
                    {
                        Hashtable reportDataItem = PublicFunction.Str2HashTable(reportDataArray[i]);
                        list.Add(reportDataItem);
                    }
                }
                ReturnCode code = new BudgetDetailDAO().ExpenseReportStart(list, planID, obj);
                if (code.Code != 100)
                {
                   return  code.Message;
                }
            }
            return "";
        }
        /// <summary>
        /// 费用报销流程-撤销 [冻结的钱退回来，预算不调整]
        /// </summary>
        /// <param name="fromBPM"></param>
        public string ExpenseReportCancel(bool fromBPM)
        {
            if (this.TaskID == 0)
            {
                return "TaskID值未指定!";
            }
            BudgetExpenseReportDAO busiDAO = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO dto = busiDAO.QueryByTaskID(taskID, fromBPM);
            if (dto == null)
            {
                throw new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID);
            }
            string reportData = dto.ReportData;
            int planID = dto.BudgetPlanID;
            return ExpenseReportCancel(reportData, planID, taskID, fromBPM, dto);
        }
        /// <summary>
        /// Unlike the start overload, reportData is split without a null/empty guard and planID is
        /// not checked; the parsed lines and task context go to UnFreezeExpenseReportData.
        /// </summary>
        public string ExpenseReportCancel(string reportData, int planID, int taskID, bool fromBPM, BudgetExpenseReportDTO obj)
        {
            List<Hashtable> list = new List<Hashtable>();
            string[] reportDataArray = reportData.Split('※');
            for (int i = 0; i < reportDataArray.Length; i++)
            {
                if (!string.IsNullOrEmpty(reportDataArray[i]))
                {
                    if (!string.IsNullOrEmpty(reportDataArray[i]))
                    {
                        Hashtable reportDataItem = PublicFunction.Str2HashTable(reportDataArray[i]);
                        list.Add(reportDataItem);
                    }
                }
            }
            ReturnCode code = new BudgetDetailDAO().UnFreezeExpenseReportData(list, planID, taskID, fromBPM, obj);
            if (code.Code != 100)
            {
            return code.Message;
            }
            return "";
        }

        /// <summary>
        /// 废弃
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public string ExpenseReportReject(bool fromBPM)
        {
            DataTable dt = this.GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return "";
                }
                else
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
        /// 费用报销流程-删除 修改预算
        /// </summary>
        /// <returns></returns>
        public string ExpenseReportDelete(bool fromBPM)
        {
            string reString = string.Empty;
            //先判断本条流程是不是最后一条，如果是才可以删除
            BudgetExpenseReportDAO busiDAO = new BudgetExpenseReportDAO();
            //TaskID 是主键
            BudgetExpenseReportDTO obj = busiDAO.QueryByTaskID(taskID, fromBPM);
            if (obj == null)
            {
                throw new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID);
            }
            string reportData = obj.ReportData;
            int planID = obj.BudgetPlanID;
            //预算调整流程是否存在
            if (busiDAO.QueryStateByFlow(obj.ReportDate, obj.DepartmentID, fromBPM))
            {
                reString = ExpenseReportDelete(reportData, planID, taskID, fromBPM, obj);
            }
            else
            {
                reString = "下年度费用报销审批流程已经存在，当前选择的流程不能被删除。";
                PublicFuction.PopMsg(reString);
            }
            return reString;
        }
        /// <summary>
        /// Picks the budget action from the last step and last human step. The table must hold at
        /// least two rows: row 0 carries the outcome in Memo, and row 1 the last human step's name.
        /// With fewer rows, status stays DoNothing.
        /// </summary>
        public string ExpenseReportDelete(string reportData, int planID, int taskID, bool fromBPM, BudgetExpenseReportDTO obj)
        {
            DataTable dt = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, this.TaskID);
            BudgetManageGlobal.AdjustModifyType status = BudgetManageGlobal.AdjustModifyType.DoNothing;
            if (dt.Rows.Count > 1)
            {
                string memo = PublicFuction.CNullToStr(dt.Rows[0]["Memo"]).Trim();
                string lastHumanStepName = PublicFuction.CNullToStr(dt.Rows[1]["NodeName"]).Trim();
                // Approved reports have had money booked, so it is rolled back. Rejected, Aborted
                // and unknown memos do nothing. A Running process is unfrozen unless it still sits
                // at "提交申请".
                switch (memo)
                {
                    case "Approved": status = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                        break;
                    case "Rejected": status = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Aborted": status = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Running":
                        if (lastHumanStepName.Equals("提交申请"))
                        {
                            status = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        }
                        else
                        {
                            status = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                        }
                        break;
                    default:
                        break;
                }
            }
            List<Hashtable> list = new List<Hashtable>();
            // Lines are parsed only when an action will actually run; with DoNothing the list
            // stays empty and no DAO is created.
            if (status != BudgetManageGlobal.AdjustModifyType.DoNothing)
            {
                string[] reportDataArray = reportData.Split('※');

                for (int i = 0; i < reportDataArray.Length; i++)
                {
                    if (!string.IsNullOrEmpty(reportDataArray[i]))
                    {
                        if (!string.IsNullOrEmpty(reportDataArray[i]))
                        {
                            Hashtable reportDataItem = PublicFunction.Str2HashTable(reportDataArray[i]);
                            list.Add(reportDataItem);
                        }
                    }
                }
            }
            ReturnCode code = null;
            if (status == BudgetManageGlobal.AdjustModifyType.UnFreeze)
            {
                code = new BudgetDetailDAO().UnFreezeExpenseReportData(list, planID, taskID, fromBPM, obj);
            }
            else if (status == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
            {
                code = new BudgetDetailDAO().UndoModifyExpenseReportData(list, planID, taskID, fromBPM, obj);
            }
            // A null code means no DAO call was made, which counts as success.
            return (code == null || code.Code == 100) ? "" : code.Message;
        }
        /// <summary>
        /// Builds detail DTOs from rows filtered on this task; a null result table yields an empty
        /// list rather than null.
        /// </summary>
        private List<BudgetERDetailDTO> GetExpenseReportDetail()
        {
            BudgetERDetailDAO erDetailDAO = new BudgetERDetailDAO();
            erDetailDAO.find("TaskID=" + this.TaskID);
            List<BudgetERDetailDTO> list = new List<BudgetERDetailDTO>();
            if (erDetailDAO.Datatable != null)
            {
                for (int i = 0; i < erDetailDAO.Datatable.Rows.Count; i++)
                {
                    DataRow dr = erDetailDAO.Datatable.Rows[i];
                    list.Add(erDetailDAO.RowToObj(dr));
                }
            }
            return list;
        }
        /// <summary>
        ///  流程完结 执行预算的时候执行
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            return ExpenseReportComplete();
        }
        /// <summary>
        /// 费用报销流程完成
        /// </summary>
        public string ExpenseReportComplete()
        {
            BudgetExpenseReportDTO obj = FindByTaskID();
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            string reportData = obj.ReportData;
            int planID = obj.BudgetPlanID;
            return ExpenseReportComplete(reportData, planID, false);
        }
        /// <summary>
        /// Besides the report data passed in, the record is fetched again by task id and handed to
        /// the DAO as context. A null result from that lookup is passed on unchecked; planID 0 and
        /// empty data follow the same rules as ExpenseReportStart.
        /// </summary>
        public string ExpenseReportComplete(string reportData, int planID, bool fromBPM)
        {
            if (planID == 0)
            {
                return "planID值未指定!";
            }
            BudgetExpenseReportDAO erDAO = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO dto = erDAO.QueryByTaskID(taskID, fromBPM);
            if (!string.IsNullOrEmpty(reportData))
            {
                List<Hashtable> list = new List<Hashtable>();
                string[] reportDataArray = reportData.Split('※');
                for (int i = 0; i < reportDataArray.Length; i++)
                {
                    if (!string.IsNullOrEmpty(reportDataArray[i]))
                    {
                        Hashtable reportDataItem = PublicFunction.Str2HashTable(reportDataArray[i]);
                        list.Add(reportDataItem);
                    }
                }
                ReturnCode code = new BudgetDetailDAO().ExpenseReportComplete(list, planID, fromBPM, dto);
                if (code.Code != 100)
                {
                    return code.Message;
                }
            }
            return "";
        }
        /// <summary>
        /// Condition is appended by the DAO's query; every returned row is converted to a DTO, and
        /// no rows yields an empty list.
        /// </summary>
        public List<BudgetExpenseReportDTO> Query(string Condition)
        {
            List<BudgetExpenseReportDTO> dtoList = new List<BudgetExpenseReportDTO>();
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            DataTable dt = dao.Query(Condition);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dtoList.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return dtoList;
        }
        /// <summary>
        /// Paged variant: adds the subject filter, resolves the user's view right and passes it as
        /// an int so the DAO can apply permission rules; totalCount comes back from the DAO.
        /// </summary>
        public List<BudgetExpenseReportDTO> QueryWithPermission(int pageSize, int currPageIndex, string Condition, string subjectCode, int userID, string account, out int totalCount)
        {
            Condition = GetCondition(Condition, subjectCode);
            List<BudgetExpenseReportDTO> dtoList = new List<BudgetExpenseReportDTO>();
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            SystemRoleRight rr = new SystemRoleRight();
            EViewRight right = rr.GetViewRight(Convert.ToInt64(userID), "303215");

            DataTable dt = dao.Query(pageSize, currPageIndex, Condition, userID, account, (int)right, out totalCount);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dtoList.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return dtoList;
        }
        /// <summary>
        /// When subjectCode is given it is inserted verbatim into an IN list, so it must already be
        /// a valid comma-separated list of SQL literals, e.g. "'6601','6602'", restricting results
        /// to reports with a detail line in those subjects.
        /// </summary>
        private string GetCondition(string Condition, string subjectCode)
        {
            if (!string.IsNullOrEmpty(subjectCode))
            { Condition += " and a.TaskID in(select taskid from " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail  where subjectCode in(" + subjectCode + "))"; }
            return Condition;
        }

        public List<BudgetExpenseReportDTO> QueryWithPermission(string Condition, int userID, string account)
        {
            // Single quotes in the account are doubled before it is spliced into the SQL string
            // literals below.
            SystemRoleRight rr = new SystemRoleRight();
            EViewRight right = rr.GetViewRight(Convert.ToInt64(userID), "303215");
            string safeAccount = account == null ? null : account.Replace("'", "''");
            //查看权限是权限或者相关性的话需要加以下条件
            string filterStr = " and (a.ReportAccount='" + safeAccount + "' or 'admin'='" + safeAccount + "' or a.TaskID in (select TaskID from " + BPMDBSetting.DBName + "..BPMInstProcSteps where  HandlerAccount='" + safeAccount + "' and ProcessName='" + processName + "') ";
            // For Department and None rights a further OR allows departments listed for the user
            // in System_UserDepartmentRight, and the extra ')' closes the group; other rights just
            // close it.
            if (right == EViewRight.Department || EViewRight.None == right)
            {
                filterStr += @" or a.NSDepartmentID in(
 select DepartmentID  from System_UserDepartmentRight depart
 where  depart.UserID=" + userID + " ) )";
            }
            else
            {
                filterStr += ")";
            }
            return this.Query(Condition + filterStr);
        }

        /// <summary>
        /// Same conversion as Query, but rows come from FindByExpenseReportID for the current task;
        /// BeforeReStartCheck relies on this list.
        /// </summary>
        public List<BudgetERDetailDTO> GetExpenseReportDetailList()
        {
            List<BudgetERDetailDTO> listDTO = new List<BudgetERDetailDTO>();
            BudgetERDetailDAO dao = new BudgetERDetailDAO();
            DataTable dt = dao.FindByExpenseReportID(taskID);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    listDTO.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return listDTO;
        }

        #region CustomBPMHandler interface
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // Only "post" and "process" methods, compared case-insensitively, on unsaved
            // submissions (isSaved "0") trigger work; everything else returns an empty string.
            if (!("post".Equals(Method.ToLower())) && !("process".Equals(Method.ToLower()))) return "";
            if (isSaved == "0")
            {
                //startprocess
                if (StepID != "" && IsFinished == "0")
                {
                    string stepName = BPMUtility.GetStepName(Convert.ToInt32(StepID));
                    if (stepName.Equals("提交申请"))
                    {
                        CGSendBPMStep(TaskID, StepID, IsFinished);
                        return ExpenseReportStart(false);
                    }
                    else
                    {
                        CGSendBPMStep(TaskID, StepID, IsFinished);
                    }
                }
                //processovered
                else if (StepID != "" && IsFinished == "1")
                {
                    CGSendBPMStep(TaskID, StepID, IsFinished);
                    return ExpenseReportComplete();
                }
            }
            return "";
        }
        /// <summary>
        /// IsFinished becomes the entity's sucStatus; callers pass "0" or "1" from DoCustomBusiness
        /// and "2" from Reject.
        /// </summary>
        public void CGSendBPMStep(string TaskID, string StepID, string IsFinished)
        {
            BPMStepInfoEntity entity = new BPMStepInfoEntity();
            entity.sucStatus = IsFinished;
            SendBPMStepInfoNew.SendBPMStep(entity, COSystemLib.Base.PublicFuction.CNullToInt64(TaskID), StepID, 1);
        }
        /// <summary>
        ///  流程废弃 执行预算的时候执行
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            string str = ExpenseReportReject(fromBPM);
            CGSendBPMStep(base.TaskID.ToString(), base.StepID.ToString(), "2");
            return str;
        }
        /// <summary>
        /// 流程删除 执行预算的时候执行
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            return ExpenseReportDelete(fromBPM);
        }
        /// <summary>
        /// Mirrors the start branch of DoCustomBusiness: approving the "提交申请" step triggers the
        /// budget start, other steps do nothing.
        /// </summary>
        public override string StepApproved(int stepid)
        {
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals("提交申请"))
            {
                return ExpenseReportStart(false);
            }
            return "";
        }
        /// <summary>
        /// True only when the last-step query returns exactly one row and the account is the owner,
        /// or is the handler while an owner is recorded; zero or several rows give false.
        /// </summary>
        public bool CanCancel(string account)
        {
            BudgetExpenseReportDAO budgetDAO = new BudgetExpenseReportDAO();
            DataTable dt = budgetDAO.GetLastStepHanderAccount(this.TaskID);
            if (dt.Rows.Count == 1)
            {
                string ownerAccount = PublicFuction.CNullToStr(dt.Rows[0]["OwnerAccount"]);
                string handlerAccount = PublicFuction.CNullToStr(dt.Rows[0]["HandlerAccount"]);
                if (account.Equals(ownerAccount) || (account.Equals(handlerAccount) && !"".Equals(ownerAccount)))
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
        /// Requires CanCancel and exactly one matching record. Lines are parsed only when the plan
        /// id is nonzero and data is present, so CancelToLastStep may receive an empty list. A
        /// false result from the DAO becomes a failure message.
        /// </summary>
        public string CancelProcessToLastStep(string account)
        {
            string reString = "";
            if (CanCancel(account))
            {
                List<BudgetExpenseReportDTO> erList = Query(" and t.TaskID = " + this.TaskID);
                BudgetExpenseReportDAO erDAO = new BudgetExpenseReportDAO();
                if (erList.Count == 1)
                {
                    string reportData = erList[0].ReportData;
                    int planID = erList[0].BudgetPlanID;
                    List<Hashtable> list = new List<Hashtable>();
                    if (planID != 0)
                    {
                        if (!string.IsNullOrEmpty(reportData))
                        {
                            string[] reportDataArray = reportData.Split('※');
                            for (int i = 0; i < reportDataArray.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(reportDataArray[i]))
                                {
                                    Hashtable reportDataItem = PublicFunction.Str2HashTable(reportDataArray[i]);
                                    list.Add(reportDataItem);
                                }
                            }
                        }
                    }
                    if (!erDAO.CancelToLastStep(this.TaskID, list, planID.ToString()))
                    {
                        reString = "撤销失败:更改流程状态失败!";
                    }
                }
                else
                {
                    reString = "撤销失败:找不到对应的流程!";
                }

            }
            else
            {
                reString = "撤销失败:条件不满足,不能撤销!";
            }
            return reString;
        }
        /// <summary>
        /// 强制撤单
        /// </summary>
        /// <param name="fromBPM">是否从BPM中流转过来的</param>
        /// <param name="fromStepIds">撤销流程的步骤</param>
        /// <param name="toStepName">下一步骤名称</param>
        /// <returns>错误信息</returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            /* 费用报销流程里面，强制撤单可以跳到任何的步骤，但是如果跳或发起里面的都需要做预算的重新处理 而其它都要做预算的解冻及冻结互换。
            */
            string[] fromStepNames = base.GetStepNames(fromStepIds);
            string reString = "";
            if (Array.IndexOf(fromStepNames, "提交申请") > -1)
            {
                if (!"提交申请".Equals(toStepName))
                {
                    reString = ExpenseReportStart(fromBPM);
                }
            }
            else
            {
                if ("提交申请".Equals(toStepName))
                {
                    reString = ExpenseReportCancel(fromBPM);
                }
            }
            return reString;
        }
        /// <summary>
        /// Guards the same leaving case as Jump: before the budget is started, the amounts are
        /// validated. Passing a step name other than "提交申请" forces the full check.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromStepNames = base.GetStepNames(fromStepIds);
            bool result = true;
            if (Array.IndexOf(fromStepNames, "提交申请") > -1)
            {
                if (!"提交申请".Equals(toStepName))
                {
                    return this.BeforeReStartCheck("中间步骤");
                }
            }
            return result;
        }
        /// <summary>
        /// Only batch approvals taken at the "提交申请" step are validated here; single approvals pass
        /// straight through.
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool result = true;
            if (isBatchApproved && "提交申请".Equals(base.StepName))
            {
                return this.BeforeReStartCheck("中间步骤");
            }
            return result;
        }
        #region 流程退回
        /// <summary>
        /// Sending back from "提交申请" to targets that exclude it is validated like a restart, since
        /// RecedeBack will start the budget in that case.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            string[] toStepNames = base.GetStepNames(toStepIDs);
            string fromStepName = base.GetStepName(fromStepID);
            if ("提交申请".Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, "提交申请") == -1)
                {
                    return this.BeforeReStartCheck("中间步骤");
                }
            }
            return true;
        }
        /// <summary>
        /// Same rule as Jump, keyed on a single source step: leaving "提交申请" starts the budget,
        /// returning to it from another step cancels.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] toStepNames = base.GetStepNames(toStepIDs);
            string fromStepName = base.GetStepName(fromStepID);
            string reString = "";
            if ("提交申请".Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNames, "提交申请") == -1)
                {
                    reString = ExpenseReportStart(fromBPM);
                }
            }
            else
            {
                if (Array.IndexOf(toStepNames, "提交申请") > -1)
                {
                    reString = ExpenseReportCancel(fromBPM);
                }
            }
            return reString;
        }
        #endregion
        /// <summary>
        /// Picking back a request is treated as a cancel, releasing what the report holds in the
        /// budget.
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            return ExpenseReportCancel(fromBPM);
        }
        /// <summary>
        /// An empty EndDate becomes the current time formatted by DateTime.ToString under the
        /// current culture; a null EndDate is passed on unchanged.
        /// </summary>
        public DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID)
        {
            if ("".Equals(EndDate))
            {
                EndDate = DateTime.Now.ToString();
            }
            return new BudgetExpenseReportDAO().Summary(BeginDate, EndDate, DepartmentID, code, UserID);
        }
        /// <summary>
        /// Nothing is released while the last human step is "提交申请"; later steps run the cancel
        /// path. An empty step table returns an error message.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = this.GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return "";
                }
                else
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
        /// Validates amounts against the last human step's name before a resume. A missing step
        /// table throws instead of returning false.
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            bool rstBool = true;
            DataTable dt = this.GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                string lastStepName = PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]);
                rstBool = this.BeforeReStartCheck(lastStepName);
            }
            else
            {
                rstBool = false;
                throw new NSBPMException("流程步骤有误!");
            }
            return rstBool;
        }
        /// <summary>
        /// Failure is signalled only by throwing NSBPMException; the method returns true when every
        /// line fits, when the last step is "提交申请", or when the task has no detail lines. The plan
        /// id is taken from the first detail line.
        /// </summary>
        private bool BeforeReStartCheck(string lastStepName)
        {
            bool flag = true;
            if ("提交申请".Equals(lastStepName))
            {
                return flag;
            }
            List<BudgetERDetailDTO> detailList = this.GetExpenseReportDetailList();
            if (detailList.Count == 0) return flag;
            List<BudgetDetailDTO> budgetDetailList = new BudgetDetail().FindByBudgetPlanID(detailList[0].BudgetPlanID.ToString());
            BudgetExpenseReportDAO expenseReportDAO = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO dto = expenseReportDAO.QueryByTaskID(taskID, base.FromBPM);
            // The record is read again to get the raw report lines; a null record here would fail
            // on dto.ReportData.
            List<Hashtable> reportDataList = this.ReportDataToList(dto.ReportData);
            for (int i = 0; i < reportDataList.Count; i++)
            {
                if (reportDataList[i]["SubjectCode"] != null)
                {
                    string scode = reportDataList[i]["SubjectCode"].ToString();
                    // Lines whose subject has no detail row are skipped. The matching budget
                    // detail may stay null if the plan lacks that subject, and it is passed on as
                    // null.
                    BudgetERDetailDTO detail = detailList.Find(b => b.SubjectCode == scode); if (detail != null)
                    {
                        BudgetDetailDTO bDetail = null;
                        for (int j = 0; j < budgetDetailList.Count; j++)
                        {
                            if (scode.Equals(budgetDetailList[j].SubjectCode))
                            {
                                bDetail = budgetDetailList[j];
                                break;
                            }
                        }
                        Hashtable tb = reportDataList[i];
                        // SubjectCode is removed from the line's Hashtable before enumerating, so
                        // only money keys remain; this mutates the parsed list.
                        tb.Remove("SubjectCode");
                        IDictionaryEnumerator idict = tb.GetEnumerator();
                        while(idict.MoveNext())
                        {
                            string timeStr = idict.Key.ToString();
                            // Money keys carry a period number between a one-character prefix and
                            // "ReportMoney". For example, "M3ReportMoney" gives index 2 and
                            // Substring(1, 1) "3", so timeInt is 3. Keys without that infix, or
                            // with a non-numeric middle, are ignored.
                            int index = timeStr.IndexOf("ReportMoney");
                            decimal curValue = PublicFuction.CNullToDec(idict.Value);
                            if (!string.IsNullOrEmpty(timeStr) && index > 0)
                            {
                                int timeInt = 0;
                                string timeReal = timeStr.Substring(1, index - 1);
                                if (int.TryParse(timeReal, out timeInt))
                                {
                                    decimal res = new decimal(0);
                                    // Reports of the 采购招待费报销 type that have detail lines use the
                                    // apply-based limit; all others use the plain reportable
                                    // amount for that period.
                                    if (dto.ReportType == (int)BudgetExpenseReportType.采购招待费报销 && dto.BudgetExpenseReportDetailList.Count > 0) //如果是招待费报销流程
                                    {
                                        res = BudgetDetail.GetCanReportMoneyByApply(timeInt, bDetail, false);
                                    }
                                    else
                                    {
                                        res = BudgetDetail.GetCanReportMoney(timeInt, bDetail, false);
                                    }
                                    // An over-limit line aborts the check. If later adjustment or
                                    // expense processes touched the data, they are listed by
                                    // serial number; otherwise the subject and overflow are named.
                                    if (curValue > res)
                                    {
                                        //报销的时候校验报销的金额是否受后续的业务流程影响
                                        DataTable dt = new BudgetExpenseReportDAO().FindAfterSerial(taskID);
                                        StringBuilder strBuilder = new StringBuilder();
                                        if(dt!=null && dt.Rows.Count>0)
                                        {
                                            strBuilder.Append("有以下的后续业务流程对此流程涉及的数据进行过操作:\n");
                                            for (int j = 0; j < dt.Rows.Count; j++)
                                            {
                                                strBuilder.Append("流水号为").Append(dt.Rows[j]["ProcessNum"]).Append(
                                                    "的").Append(PublicFuction.CNullToStr(dt.Rows[j]["ProcessType"]).Equals("Adjust") ? "预算调整审批流程" : "费用报销审批流程").Append(";\n");
                                            }
                                        }
                                        else
                                        {
                                            strBuilder.Append("该流程的科目:[" + detail.SubjectCode + "]" + detail.SubjectName + ",报销金额超出可报销金额。");
                                        }
                                        flag = false;
                                        throw new NSBPMException(strBuilder.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// Resuming from a step other than "提交申请" re-runs the budget start and then updates the
        /// last commit time; a start error is returned as is, and a failed update returns its own
        /// message.
        /// </summary>
        public override string Continue(bool fromBPM)
        {
            string reString = ""; DataTable dt = this.GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return reString;
                }
                else
                {
                    string restr = ExpenseReportStart(fromBPM);
                    if (!string.IsNullOrEmpty(restr))
                    {
                        return restr;
                    }
                    else {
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
            }
            else
            {
                reString = "流程步骤有误!";
                return reString;
            }
        }

        #region Methods 私有方法
        /// <summary>
        /// Same '※' splitting as the handlers, but null or empty data gives an empty list instead
        /// of throwing.
        /// </summary>
        private List<Hashtable> ReportDataToList(string data)
        {
            List<Hashtable> lst = new List<Hashtable>();
            if (!string.IsNullOrEmpty(data))
            {
                string[] reportDataArray = data.Split('※');
                for (int i = 0; i < reportDataArray.Length; i++)
                {
                    if (!string.IsNullOrEmpty(reportDataArray[i]))
                    {
                        Hashtable reportDataItem = PublicFunction.Str2HashTable(reportDataArray[i]);
                        lst.Add(reportDataItem);
                    }
                }
            }
            return lst;
        }
        #endregion

        #region 查询
        /// <summary>
        /// Note the argument order: fieldName and fieldValue are swapped when passed to the DAO,
        /// matching its parameter order.
        /// </summary>
        public DataTable QueryPayeeInfo(string handleAccount, string fieldValue, string fieldName)
        {
            BudgetExpenseReportDAO erDao = new BudgetExpenseReportDAO();
            return erDao.QueryPayeeInfo(handleAccount, fieldName, fieldValue);
        }
        #endregion
        #region 查询预算
        /// <summary>
        ///查询预算计划
        /// </summary>
        /// <param name="Condition">查询条件</param>
        public DataTable BudgetPlanSearch(string Condition)
        {
            DataTable dt = new DataTable();

            Hashtable h = new Hashtable();
            h = StringToHashTable(Condition, '§', '=', true);
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            dt = dao.BudgetPlanSearch(h);
            return dt;
        }
        /// <summary>
        /// 将条件字符串转换为Hashtable
        /// </summary>
        /// <param name="condition_string"></param>
        /// <param name="p_1">分割字符串数组的分割符</param>
        /// <param name="p_2">split p_1里的分割字符串 </param>
        /// <returns></returns>
        protected Hashtable StringToHashTable(string condition_string, char p_1, char p_2, bool need_decode)
        {
            char[] Chr_Sz = { p_1 };
            char[] Chr_Sz1 = { p_2 };
            string[] strArr = new string[] { };
            Hashtable HT = new Hashtable();
            strArr = condition_string.Split(Chr_Sz);
            for (int i = 0; i < strArr.Length; i++)
            {
                string key = strArr[i].Split(Chr_Sz1)[0];
                string value = strArr[i].Split(Chr_Sz1).Length > 1 ? strArr[i].Split(Chr_Sz1)[1] : "";
                if (need_decode) value = System.Web.HttpUtility.UrlDecode(value);
                if (key.Length == 0)
                {
                    continue;
                }
                HT.Add(key, value);
            }
            return HT;
        }
        #endregion
        /// <summary>
        /// Returns null when no row matches the task; otherwise the first row is converted, and the
        /// DTO created just before it is replaced by RowToObj's result.
        /// </summary>
        public BudgetExpenseReportDTO FindByTaskID()
        {
            BudgetExpenseReportDAO erDao = new BudgetExpenseReportDAO();
            DataTable ds = erDao.findByTaskID(base.TaskID);
            BudgetExpenseReportDTO erDto = null;
            if (ds != null && ds.Rows.Count > 0)
            {
                erDto = new BudgetExpenseReportDTO();
                erDto = erDao.RowToObj(ds.Rows[0]);
            }
            return erDto;
        }
        #endregion
    }
}
