/*
 * Connects the monthly fund-plan approval workflow to budget bookkeeping. Workflow hooks inspect
 * step names and call the DAO. Leaving the submit step freezes the applied amounts, and returning
 * to that step, aborting or rejecting unfreezes them. Final approval turns the freeze into applied
 * money, and deleting an approved task takes it back. Before* hooks validate the amounts against
 * the plan and throw NSBPMException to stop the workflow action. The other hooks return an empty
 * string on success or an error message. Each operation reloads the header with FindByTaskID, so
 * it works on the stored data rather than on earlier copies.
 */
using System;using System.Collections.Generic;using System.Text;using System.Xml;using System.Data;using System.Collections;using COSystemLib.BPMWorkFlow;using COSystemLib.Base;using System.Reflection;
using System.Web;
using COSystemLib;
 using COSystemLib.Ado;
namespace BudgetManageLib
{
    public class BudgetExpenseApply : CustomBPMHandler
    {
        private BudgetExpenseApplyDAO dao = new BudgetExpenseApplyDAO();
        /// <summary>
        /// Step name that marks the applicant's submit node. Every freeze and unfreeze decision
        /// compares step names against this text, so a renamed node in the workflow definition
        /// would disable them.
        /// </summary>
        private const string FIRST_NODENAME = "提交申请";
        public BudgetExpenseApply()
        {
            this.processName = "月度资金计划审批流程";
        }
        public BudgetExpenseApply(int taskid, string processName)
            : base(taskid, processName)
        {

        }
        public BudgetExpenseApply(int taskid)
            : base(taskid)
        {
            this.processName = "月度资金计划审批流程";
        }
        #region CustomBPMHandler 成员



        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // Only the post and process methods, compared case-insensitively, touch the budget;
            // any other method returns "" with no effect.
            if(!(Method.ToLower() == "post" || Method.ToLower()== "process")){return "";}
            
            BudgetExpenseApplyDTO dto = FindByTaskID();
            if (dto != null)
            {
                // The stored UpdateFlag picks the action: 1 freezes the amounts, 2 completes them,
                // and any other value does nothing and returns "".
                if (dto.UpdateFlag == 1)
                {
                    return ExpenseApplyStart();
                }
                else if (dto.UpdateFlag == 2)
                {
                    return ExpenseApplyComplete();
                }
            }
            else
            {
                return "获取流程信息失败,Task=" + base.TaskID;
            }
            return "";
        }

        #region
        /// <summary>
        /// Moves frozen amounts into applied money. A plan ID of 0 or a missing header is an error.
        /// Empty ApplyData returns "" without touching the budget, and a DAO failure returns its
        /// message.
        /// </summary>
        public string ExpenseApplyComplete()
        {
            BudgetExpenseApplyDTO dto = FindByTaskID();

            if (dto != null)
            {
                if (dto.BudgetPlanID == 0)
                {
                    return "查找预算计划失败!";
                }
                if (!string.IsNullOrEmpty(dto.ApplyData))
                {
                    List<Hashtable> recordList = dto.ApplyDataRecordList;
                    //调整申请金额
                    ReturnCode rc = dao.ExpenseApplyComplete(recordList, dto.BudgetPlanID);
                    if (rc.Code != 100)
                    {
                        return rc.Message;
                    }

                }
            }
            else
            {
                return "数据出错!";
            }
            return "";

        }
        /// <summary>
        /// 资金申请开始
        /// </summary>
        /// <returns></returns>
        private string ExpenseApplyStart()
        {
            // A missing header returns "" and is treated as success here. A plan ID of 0 returns
            // an error, and empty ApplyData skips the freeze.
            BudgetExpenseApplyDTO dto = FindByTaskID();
            if (dto != null)
            {
                if (dto.BudgetPlanID != 0)
                {
                    if (!string.IsNullOrEmpty(dto.ApplyData))
                    {
                        //冻结申请金额
                        List<Hashtable> recordList = dto.ApplyDataRecordList;
                        ReturnCode rc = dao.ExpenseApplyStart(recordList, dto, dto.BudgetPlanID);
                        if (rc.Code != 100)
                        {
                            return rc.Message;
                        }
                    }


                }
                else
                {
                    return "查找预算计划失败!";
                }
            }
            return "";
        }
        /// <summary>
        /// 流程退回重走:解冻申请金额
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            // Restarting after a send-back releases the freeze.
            return ExpenseApplyCancel();
        }
        #endregion
        /// <summary>
        /// 流程退回:如果从提交申请节点退回到其他节点则冻结申请金额,如果从其他节点退回到包含提交申请的节点则解冻
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Moving from the submit step to steps that exclude it freezes the amounts, and moving
            // from any other step to a set that includes it unfreezes them. For example, going
            // back from step X to steps {Y, submit} unfreezes, while going from Y to Z does
            // nothing.
            string[] strToStepNames = GetStepNames(toStepIDs);
            string strErrmsg = "";
            string strFromStepName = GetStepName(fromStepID);
            if (FIRST_NODENAME.Equals(strFromStepName))
            {
                if (Array.IndexOf(strToStepNames, FIRST_NODENAME) == -1)
                {
                    strErrmsg = this.ExpenseApplyStart();
                }
            }
            else
            {
                if (Array.IndexOf(strToStepNames, FIRST_NODENAME) > -1)
                {
                    strErrmsg = ExpenseApplyCancel();
                }
            }
            return strErrmsg;
        }
        /// <summary>
        /// 退回之前的数据有效性校验
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            string[] strToStepNames = GetStepNames(toStepIDs);
            string strFromStepName = GetStepName(fromStepID);
            // Validation runs only on the path that will freeze money in RecedeBack, so the freeze
            // cannot be applied to amounts above the plan.
            if (FIRST_NODENAME.Equals(strFromStepName))
            {
                if (Array.IndexOf(strToStepNames, FIRST_NODENAME) == -1)
                {
                    BudgetExpenseApplyDTO dto = FindByTaskID();
                    ReturnCode rc = ApplyMoneyValidate(dto);
                    // Only a negative code blocks. The summary becomes the exception message, and
                    // the method never returns false.
                    if (rc.Code < 0)
                    {
                        throw new NSBPMException(rc.Summary);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 拒回重走:解冻申请金额
        /// </summary>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Restart after a pick-back releases the freeze, as in RecedeRestart.
            return ExpenseApplyCancel();
        }
        /// <summary>
        /// 越过之前检查业务数据是否有效
        /// </summary>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] strFromStepNames = GetStepNames(fromStepIds);
            bool result = true;
            //如果从提交申请节点跳转出来就要检查业务有效性
            if (Array.IndexOf(strFromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    BudgetExpenseApplyDTO dto = FindByTaskID();
                    ReturnCode rc = ApplyMoneyValidate(dto);
                    if (rc.Code < 0)
                    {
                        result = false;
                        throw new NSBPMException(rc.Summary);
                    }
                }
            }
            return result;
        }
        public override string StepApproved(int stepid)
        {
            // Approving the submit step itself is where the freeze normally happens; approving any
            // other step does nothing here.
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals(FIRST_NODENAME))
            {
                return ExpenseApplyStart();
            }

            return "";
        }
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] strFromStepNames = GetStepNames(fromStepIds);
            string errMsg = "";
            // Same rule as RecedeBack but with one named target: leaving submit freezes, and
            // arriving at submit from elsewhere unfreezes. From submit to submit, or between two
            // other steps, nothing changes.
            if (Array.IndexOf(strFromStepNames, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    errMsg = ExpenseApplyStart();
                }
            }
            else
            {
                if (FIRST_NODENAME.Equals(toStepName))
                {
                    errMsg = ExpenseApplyCancel();
                }
            }


            return errMsg;
        }
        /// <summary>
        /// 流程恢复：如果恢复到的节点是最后属于提交申请的节点,则申请金额和计划不变,否则,需要重新冻结申请金额
        /// </summary>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
            string errMsg = "";
            // The latest human step decides the action. If it is the submit step, nothing was
            // frozen and the task resumes unchanged. Otherwise the amounts are frozen again and
            // LastCommitDateTime is restamped; an empty step table is an error.
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if (FIRST_NODENAME.Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return errMsg;
                }
                else
                {
                    errMsg = ExpenseApplyStart();
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        return errMsg;
                    }
                    else
                    {
                        // The timestamp is written only after a successful freeze, so a failed
                        // freeze leaves the previous commit time in place.
                        if (!dao.UpdateLastCommitDateTime(base.TaskID))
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
                errMsg = "流程步骤有误!";
                return errMsg;

            }



        }
        /// <summary>
        /// 流程终止:如果终止状态不包含在提交申请节点,表明申请已经被冻结,故,只要求将业务数据进行解冻
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // Abort and Reject share the same rule: when the last human step is the submit step
            // there is nothing to release; otherwise the freeze is released.
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if (FIRST_NODENAME.Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return "";
                }
                else
                {
                    return ExpenseApplyCancel();
                }
            }
            else
            {
                return "流程步骤有误!";
            }
        }
        /// <summary>
        /// 拒绝:如果最后的人工步骤不是提交申请节点则解冻申请金额
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {

            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if (FIRST_NODENAME.Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return "";
                }
                else
                {
                    return ExpenseApplyCancel();
                }
            }
            else
            {
                return "流程步骤有误!";
            }
        }
        /// <summary>
        ///流程继续之前如果恢复到的节点是非提交申请节点则检查业务数据是否都有效
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            bool result = true;
            BudgetExpenseReportDAO reportDAO = new BudgetExpenseReportDAO();
            //如果是从申请节点恢复则不检查是否业务数据已经被后续业务流程引用
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                // Resuming at the submit step needs no checks. Any other resume point must pass
                // the amount validation and must not have later processes using this task's data,
                // or an exception stops the resume.
                if (FIRST_NODENAME.Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    return result;
                }
                BudgetExpenseApplyDTO dto = FindByTaskID();
                ReturnCode rc = ApplyMoneyValidate(dto);
                if (rc.Code < 0)
                {
                    result = false;
                    throw new NSBPMException(rc.Summary);
                }
                DataTable dtafter = dao.FindAfterSerial(taskID);
                if (dtafter != null && !(dtafter.Rows.Count == 0))
                {
                    string msg = GetExistsAfterSerailErrorMessage(dtafter);
                    result = false;
                    throw new NSBPMException(msg);
                }

            }
            else
            {
                result = false;
                throw new NSBPMException("流程步骤有误!");


            }
            return result;
        }
        /// <summary>
        /// 删除流程之前:检查是否有后续业务流程操作过此流程涉及的数据
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            bool result = true;
            // Deletion is blocked by an exception whenever any later process has used this task's
            // data; the listed processes are included in the message.
            DataTable dtafter = dao.FindAfterSerial(base.TaskID);
            if (dtafter != null && !(dtafter.Rows.Count == 0))
            {
                string msg = GetExistsAfterSerailErrorMessage(dtafter);
                result = false;
                throw new NSBPMException(msg);
            }
            else
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// 返回关联错误消息
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private string GetExistsAfterSerailErrorMessage(DataTable dt)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("有以下的后续业务流程对此流程涉及的数据进行过操作:\n");
            // Adds one line per row with the process number and process name, each ending with a
            // semicolon and newline.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                builder.Append("流水号为").Append(dt.Rows[i]["ProcessNum"]).Append("的").Append(PublicFuction.CNullToStr(dt.Rows[i]["ProcessName"])).Append(";\n");
            }
            return builder.ToString();
        }
        /// <summary>
        /// 删除流程
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            //调整申请金额


            BudgetExpenseApplyDTO dto = this.FindByTaskID();
            if (dto != null)
            {
                //取流程最后一步和最后一个人工步骤
                DataTable dt = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, base.TaskID);

                string lastMemo;
                string secondNodeName;
                BudgetManageGlobal.AdjustModifyType modify = BudgetManageGlobal.AdjustModifyType.DoNothing;
                if (dt.Rows.Count > 1)
                {
                    //取最后一步的处理标志
                    lastMemo = PublicFuction.CNullToStr(dt.Rows[0]["Memo"]).Trim();
                    secondNodeName = PublicFuction.CNullToStr(dt.Rows[1]["NodeName"]).Trim();
                    switch (lastMemo)
                    {
                        // Approved means the money was already moved to applied, so it is
                        // subtracted again. Rejected and Aborted change nothing here; the Reject
                        // and Abort hooks handle freezes on those paths. Running releases the
                        // freeze unless the last human step is still submit. Any other memo value
                        // falls through to DoNothing.
                        case "Approved":

                            modify = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                            break;
                        case "Rejected":
                            modify = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            break;
                        case "Aborted":
                            modify = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            break;
                        case "Running":
                            if (secondNodeName.Equals(FIRST_NODENAME))
                            {
                                modify = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            }
                            else
                            {
                                modify = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                            }
                            break;
                    }

                }
                List<Hashtable> recordList = new List<Hashtable>();
                if (modify != BudgetManageGlobal.AdjustModifyType.DoNothing)
                {
                    recordList = dto.ApplyDataRecordList;
                }

                ReturnCode rc = null;
                if (modify == BudgetManageGlobal.AdjustModifyType.UnFreeze)
                {
                    rc = dao.UnFreezeExpenseApplyData(recordList, dto.BudgetPlanID, base.TaskID);
                }
                else if (modify == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
                {
                    rc = dao.UndoModifyExpenseApplyData(recordList, dto.BudgetPlanID, base.TaskID);
                }

                // No DAO call counts as success, and otherwise code 100 is success and any other
                // code returns its message.
                return rc == null ? "" : rc.Code == 100 ? "" : rc.Message;

            }

            else
            {
                return "查找业务数据失败";
            }
        }
        /// <summary>
        /// 数据调整(流程最终批准)
        /// </summary>
        public override string Approved()
        {
            // Final approval of the whole process completes the application.
            return ExpenseApplyComplete();
        }

        #endregion
        /// <summary>
        /// 资金申请取消,解冻申请金额
        /// </summary>
        /// <returns></returns>
        private string ExpenseApplyCancel()
        {
            BudgetExpenseApplyDTO dto = FindByTaskID();
            if (dto != null)
            {

                // Releases exactly the amounts recorded in the stored ApplyData of the current
                // plan.
                return ExpenseApplyCancel(dto.ApplyDataRecordList, dto.BudgetPlanID);

            }
            else
            {
                return "数据有误!";
            }

        }
        private string ExpenseApplyCancel(List<Hashtable> recordList, int planID)
        {
            ReturnCode rc = dao.UnFreezeExpenseApplyData(recordList, planID, base.TaskID);
            if (rc.Code != 100)
            {
                return rc.Message;

            }
            return "";
        }
        public BudgetExpenseApplyDTO FindByTaskID()
        {
            DataTable dt = dao.findByTaskID(base.TaskID);
            BudgetExpenseApplyDTO dto = null;
            // Only the first matching row is mapped, and null means no header exists for the task.
            if (dt != null && dt.Rows.Count > 0)
            {
                dto = new BudgetExpenseApplyDTO();
                dto.FillPropertyValueAuto(dt.Rows[0], dto);
            }
            return dto;

        }
        /// <summary>
        /// 验证资金申请是否有超出
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public ReturnCode ApplyMoneyValidate(BudgetExpenseApplyDTO obj)
        {
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;

            // Code 100 means valid and -1 means invalid. A null header, empty ApplyData or a
            // subject missing from the plan fails.
            if (obj == null)
            {
                rc.Code = -1;

                rc.Summary = "数据有误";
                return rc;
            }
            if (!string.IsNullOrEmpty(obj.ApplyData))
            {
                int month = obj.ApplyMonthValue;
                BudgetDetail dtl = new BudgetDetail();

                List<BudgetDetailDTO> detailList = dtl.FindByBudgetPlanID(obj.BudgetPlanID.ToString());
                for (int i = 0; i < obj.ExpenseApplyDetailList.Count; i++)
                {



                    // Custom subjects are not in the plan and are skipped, so only plan subjects
                    // are checked against their limits.
                    if (obj.ExpenseApplyDetailList[i].BIsOtherSubject) continue;
                    string subjectCode = obj.ExpenseApplyDetailList[i].SubjectCode;
                    decimal realApplyMoney = obj.ExpenseApplyDetailList[i].ApplyMoney;
                    BudgetDetailDTO detailDTO = detailList.Find(
                        delegate(BudgetDetailDTO dtoTamp)
                        {
                            return dtoTamp.SubjectCode == subjectCode;
                        }
                       );
                    // A subject absent from the plan's details returns at once without checking
                    // the remaining lines.
                    if (detailDTO == null)
                    {
                        rc.Code = -1;
                        rc.Summary = "预算计划中找不到申请科目:" + subjectCode;
                        return rc;
                    }
                    //可申请备付
                    decimal realCanApplyMoney = BudgetDetail.GetCanApplyMoney(month, detailDTO, true);
                    // An over-limit line does not stop the loop. Each later over-limit line
                    // overwrites the summary, so the message names the last failing subject.
                    if (realCanApplyMoney < realApplyMoney)
                    {
                        rc.Code = -1;
                        rc.Summary = "实际申请金额大于可申请金额,科目:" + subjectCode + ",可申请金额:" + realCanApplyMoney + ",实际申请金额:" + realApplyMoney;


                    }
                }
            }
            else
            {
                rc.Code = -1;
                rc.Summary = "申请数据为空";
            }
            return rc;
        }
        /// <summary>
        /// 对XForm数据进行有效性校验,当从提交申请中Post时和步骤完成时
        /// </summary>
        /// <param name="isBatchApproved"></param>
        /// <param name="Method"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool result = true;
            // Runs for the exact, case-sensitive method Post, or whenever the current step is the
            // submit step.
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(base.StepName))
            {
                BudgetExpenseApplyDTO dto = null;
                // For batch approval the stored header is validated; otherwise the values come
                // from the submitted XForm. A missing node becomes "" or 0, and an empty ApplyData
                // then fails validation.
                if (isBatchApproved)
                {
                    dto = this.FindByTaskID();
                }
                else
                {
                    dto = new BudgetExpenseApplyDTO();
                    XmlNode detailData = doc.SelectSingleNode("XForm/FormData/Budget_ExpenseApply/DetailData");
                    if (detailData != null)
                    {
                        dto.DetailData = detailData.InnerText;
                    }
                    else
                    {
                        dto.DetailData = "";
                    }
                    XmlNode applyMonth = doc.SelectSingleNode("XForm/FormData/Budget_ExpenseApply/ApplyMonth");
                    if (applyMonth != null)
                    {
                        dto.ApplyMonth = applyMonth.InnerText;
                    }
                    else
                    {
                        dto.ApplyMonth = "";
                    }
                    XmlNode applyData = doc.SelectSingleNode("XForm/FormData/Budget_ExpenseApply/ApplyData");
                    if (applyData != null)
                    {
                        dto.ApplyData = applyData.InnerText;
                    }
                    else
                    {
                        dto.ApplyData = "";
                    }
                    XmlNode budgetPlanID = doc.SelectSingleNode("XForm/FormData/Budget_ExpenseApply/BudgetPlanID ");
                    if (budgetPlanID != null)
                    {
                        dto.BudgetPlanID = PublicFuction.CNullToInt(budgetPlanID.InnerText);
                    }
                    else
                    {
                        dto.BudgetPlanID = 0;
                    }
                }
                ReturnCode rc = ApplyMoneyValidate(dto);
                if (rc.Code < 0)
                {
                    result = false;
                    throw new NSBPMException(rc.Summary);
                }
            }
            return result;
        }
        /// <summary>
        /// 根据查询条件得数据实体集合
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="account"></param>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="condition"></param>
        /// <param name="orderby"></param>
        /// <param name="totalCount"></param>
        /// <returns></returns>
        public List<BudgetExpenseApplyDTO> GetListByQuery(long userID,string account, int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {

            //添加数据权限
            SystemRoleRight systemRoleRight = new SystemRoleRight();
            // Fetches the user's view right for the given right code; the result decides whether
            // department rows are added.
            EViewRight viewRight = systemRoleRight.GetViewRight(userID, "303217");
            string safeAccount = BudgetExpenseApplyDAO.EscapeSql(account);
            // Wraps the access filter in one parenthesised OR group: rows the account applied for,
            // every row when the account is admin, and tasks of this process where the account
            // handled a step. The account is escaped before being placed in quotes.
            condition = condition + " and (a.ApplyAccount='"+safeAccount+"' or 'admin'='"+safeAccount+"' or a.TaskID in (select TaskID from "+BPMDBSetting.DBName+"..BPMInstProcSteps where  HandlerAccount='" + safeAccount + "' and ProcessName='" + BudgetExpenseApplyDAO.EscapeSql(this.processName) + "') ";
            if (viewRight == EViewRight.OnlyPersonal || EViewRight.NoView == viewRight)
            {

                // For OnlyPersonal or NoView rights the group also admits the user's permitted
                // departments, and both branches close the parenthesis opened above.
                condition += @" or a.DepartmentID in(
 select convert(varchar,DepartmentID)  from System_UserDepartmentRight depart
 where  depart.UserID=" + userID + " ) )";
            }
            else
            {
                condition += ")";
            }



            DataTable dt = dao.GetByQuery(pageSize, currentPage, condition, orderby, out totalCount);
            List<BudgetExpenseApplyDTO> list = new List<BudgetExpenseApplyDTO>();

            BudgetExpenseApplyDTO budgetExpenseApplyDTO = null;
            // Maps each row of the page into a new DTO; totalCount comes from the DAO and covers
            // all matching rows, not just this page.
            foreach (DataRow dr in dt.Rows)
            {
                budgetExpenseApplyDTO = new BudgetExpenseApplyDTO();
                budgetExpenseApplyDTO.FillPropertyValueAuto(dr, budgetExpenseApplyDTO);
                list.Add(budgetExpenseApplyDTO);
            }
            return list;
        }
    }
}
