/*
 * Runs a monthly purchase-plan approval process for the BPM engine's lifecycle callbacks and keeps
 * budget-detail amounts in step with where the plan sits in that process. Each callback reloads
 * the plan row for the current task through FindByTaskID. It then checks step names against
 * FIRST_NODENAME, or reads the last human step, to tell whether the plan is leaving or re-entering
 * the first node. From that it calls one of three routines. ExpenseApplyStart freezes the
 * requested amounts, ExpenseApplyCancel unfreezes them, and ExpenseApplyComplete moves frozen
 * amounts into applied amounts. The Before* hooks refuse by throwing NSBPMException. The other
 * hooks report failure as a non-empty message, and an empty string means success. All database
 * work goes through the single dao field.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Data;
using COSystemLib;
using System.Xml;

namespace BudgetManageLib
{
    /// <summary>
    /// 月度采购计划类
    /// </summary>
    public class BudgetPurchasePlan : CustomBPMHandler
    {
        /// <summary>
        /// Name of the first step. Almost every hook compares step names against this exact string
        /// to decide whether to freeze, unfreeze or do nothing, so it must equal what GetStepName,
        /// GetStepNames and the NodeName column return for that step.
        /// </summary>
        private const string FIRST_NODENAME = "提交申请";
        /// <summary>
        /// One DAO shared by every hook on this handler instance. Each hook reads through it afresh
        /// rather than caching rows.
        /// </summary>
        private BudgetPurchasePlanDAO dao = new BudgetPurchasePlanDAO();

        /// <summary>
        /// 构造函数
        /// </summary>
        public BudgetPurchasePlan()
        {
            // The parameterless and taskid-only constructors fix the process name here. The
            // two-argument constructor passes the caller's name to the base instead.
            this.processName = "月度采购计划审批流程";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="processName"></param>
        public BudgetPurchasePlan(int taskid, string processName) : base(taskid, processName)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid"></param>
        public BudgetPurchasePlan(int taskid) : base(taskid)
        {
            this.processName = "月度采购计划审批流程";
        }

        /// <summary>
        /// 节点表单提交扩展方法。
        /// 本方法可以被覆写。
        /// 注意：不管是保存还是节点表单提交，只要是调用Post方法，都会调用本方法。
        ///       因此，可以根据参数中的isSaved值的不同，来判断是保存还是节点表单提交。
        /// </summary>
        /// <param name="TaskID">流程实例编号</param>
        /// <param name="StepID">节点编号</param>
        /// <param name="Method">方法名称。
        ///                      如果是保存，则是Save；
        ///                      如果是节点表单提交，则是Post；
        ///                      如果是流程提交，则是Process；</param>
        /// <param name="IsFinished">流程是否已经完成。（true：已完成 false：未完成）</param>
        /// <param name="doc">节点表单数据。</param>
        /// <param name="isSaved">是否保存操作。（true：保存 false：非保存操作）</param>
        /// <returns>返回节点表单提交业务是否处理成功。
        /// 返回值为空串，则流程成功执行；
        /// 返回值为非空串，则流程执行失败并将该返回值信息反馈给客户端。</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {           
            // Save calls return success without touching the budget. Only Post and Process,
            // compared case-insensitively, reach the freeze or complete logic.
            if (!Method.ToLower().Equals("post") && !Method.ToLower().Equals("process"))
                return "";

            //根据 taskid获取主表数据
             BudgetPurchasePlanDTO obj = FindByTaskID();
             // A null result means no plan row exists for this TaskID, and the task id is echoed
             // back in the error.
             if (obj != null)
             {
                 // UpdateFlag 1 freezes the amounts and 2 completes them. Any other value falls
                 // through to the empty-string return at the end, so the post succeeds with no
                 // budget change.
                 if (obj.UpdateFlag == 1)
                 {
                     return ExpenseApplyStart();
                 }
                 else if (obj.UpdateFlag == 2)
                 {
                     return ExpenseApplyComplete();
                 }
             }
             else
             {
                 return "获取流程信息失败,Task=" + this.TaskID;
             }

             return "";
        }

        /// <summary>
        /// Re-reads the plan row instead of taking one from the caller, so it always works from
        /// stored data. It needs a non-zero BudgetPlanID. When ApplyData is empty it returns
        /// success and changes nothing. Otherwise the DAO subtracts each record's amounts from the
        /// ApplyFreeze columns and adds them to the ApplyedMoney columns. It is reached from
        /// DoCustomBusiness when UpdateFlag is 2 and from Approved.
        /// </summary>
        public string ExpenseApplyComplete()
        {
            //根据 taskid获取主表数据
            BudgetPurchasePlanDTO obj = FindByTaskID();

            //Budget_PurchasePlan 预算计划表OBJ对象不为空，并且申请数据不为空
            if (obj != null)
            {
                //查找预算计划ID，如果为空或不存在则返回错误
                if (obj.BudgetPlanID == 0)
                {
                    // A BudgetPlanID of 0 is treated as "no budget plan found". This happens
                    // before any DAO call, so nothing is written.
                    return "查找预算计划失败!";
                }


                //如果存在申请数据，循环更新预算计划表，经费重新计算
                if (!string.IsNullOrEmpty(obj.ApplyData))
                {
                    List<Hashtable> recordList = obj.ApplyDataRecordList;
                    ReturnCode code = dao.ExpenseApplyComplete(recordList, obj.BudgetPlanID);

                    // ReturnCode 100 is the success code for DAO writes in this class. Any other
                    // code hands the DAO's Message straight back to the engine.
                    if (code.Code != 100)
                        return code.Message;
                }
            }
            else
            {
                return "数据出错!";
            }

            return "";
        }

        /// <summary>
        /// 流程开始,计算经费申请冻结金额
        /// </summary>
        /// <returns></returns>
        private string ExpenseApplyStart()
        {
            //根据 taskid获取主表数据
             BudgetPurchasePlanDTO obj = FindByTaskID();

            //Budget_PurchasePlan 预算计划表OBJ对象不为空，并且申请数据不为空
            if (obj != null)
            {
                //查找预算计划ID，如果为空或不存在则返回错误
                if (obj.BudgetPlanID == 0)
                {
                    // Same plan-id guard as ExpenseApplyComplete. Note the difference: when no row
                    // is found, this method falls through to an empty string, so callers see
                    // success.
                    return "查找预算计划失败!";
                }

                    //如果存在申请数据，循环更新预算计划表，经费重新计算
                    //将申请数据从xml格式化成Hashtable，便于查找
                    if (!string.IsNullOrEmpty(obj.ApplyData))
                    {
                        List<Hashtable> recordList = obj.ApplyDataRecordList;
                        //创建或修改后，申请数据变化时，清除已有的申请数据
                        ReturnCode code = dao.ExpenseApplyStart(recordList, obj, obj.BudgetPlanID);

                        if (code.Code != 100)
                            return code.Message;
                    }
            }

            return "";
        }

        /// <summary>
        /// 取消申请
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            //根据 taskid获取主表数据
            return ExpenseApplyCancel();
        }

        /// <summary>
        /// 退回取消申请
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
           
            // Both the source and target step names are resolved first. Leaving the first node for
            // targets that exclude it freezes the amounts, because the plan now counts as
            // submitted. Being sent back from any other step to targets that include the first
            // node unfreezes them. Every other combination leaves the budget untouched and returns
            // an empty string.
            string[] toStepNameArr = GetStepNames(toStepIDs);
            string errMsg = "";
            string fromStepName = GetStepName(fromStepID);

            //1.退回到制单节点,并退回人是由制单节点退回  ，重新计算经费申请
            //2.退回其它节点,并退回人不是由制单节点退回  ，则取消申请
            //当是由制单节点退回,制单节点被退回      
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                // An IndexOf result of -1 means none of the target steps is the first node.
                if (Array.IndexOf(toStepNameArr, FIRST_NODENAME) == -1)
                {
                    errMsg = ExpenseApplyStart();
                }
            }
            else
            {
                // Here the source is a later step, so reaching the first node means the earlier
                // freeze must be released.
                if (Array.IndexOf(toStepNameArr, FIRST_NODENAME) > -1)
                {
                    errMsg = ExpenseApplyCancel();
                }
            }

            return errMsg;

        }

        /// <summary>
        /// 退回前,先验证可申请金额
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
          
            // Guards the same transition that makes RecedeBack freeze amounts: leaving the first
            // node for other steps. Validation runs only then. Any negative code aborts the recede
            // with the validation summary, so amounts are never frozen past the available budget.
            string[] toStepNameArr = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);

            //1.退回到制单节点,并退回人是由制单节点退回  ，验证经费申请金额
            if (FIRST_NODENAME.Equals(fromStepName))
            {
                if (Array.IndexOf(toStepNameArr, FIRST_NODENAME) == -1)
                {
                    ReturnCode code = ApplyMoneyValidate(FindByTaskID());
                    if (code.Code < 0)
                    {
                        throw new NSBPMException(code.Summary);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 拾回取消申请
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // A pick-back always releases the frozen amounts, whatever step it comes from.
            return ExpenseApplyCancel();
        }
        /// <summary>
        /// 跳转前处理
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            
            // The condition matches Jump's freezing branch: some source step is the first node and
            // the target is not. Only that case needs the amount check, because it is the only
            // case that freezes.
            string[] fromStepNameArr = GetStepNames(fromStepIds);
            bool flag = true;

            //1.退回到制单节点,并退回人是由制单节点退回  ，验证经费申请金额
            if (Array.IndexOf(fromStepNameArr, FIRST_NODENAME) > -1)
            {
                if (!FIRST_NODENAME.Equals(toStepName))
                {
                    BudgetPurchasePlanDTO obj = FindByTaskID();
                    ReturnCode code = ApplyMoneyValidate(obj);
                    if (code.Code < 0)
                    {
                        // The flag is cleared just before the throw, so this method never returns
                        // false. It either throws or returns true.
                        flag = false;
                        throw new NSBPMException(code.Summary);
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// 通过某步骤
        /// </summary>
        /// <param name="stepid"></param>
        /// <returns></returns>
        public override string StepApproved(int stepid)
        {
          
            // Only approving the first node freezes amounts. Approvals at later steps leave the
            // budget alone until the whole process is approved. The name is resolved through
            // BPMUtility rather than the instance GetStepName.
            string currstep = BPMUtility.GetStepName(stepid);
            if (currstep.Equals(FIRST_NODENAME))
            {
                return ExpenseApplyStart();

            }
            else
                return "";
        }

        /// <summary>
        /// 跳转流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepIds"></param>
        /// <param name="toStepName"></param>
        /// <returns></returns>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {

            // Same decision table as RecedeBack, but with a single target name. Jumping out of the
            // first node freezes the amounts. Jumping from elsewhere into the first node unfreezes
            // them. Any other jump changes nothing.
            string[] fromStepNameArr = GetStepNames(fromStepIds);
            string errMsg = "";

            //1.退回到制单节点,并退回人是由制单节点退回  ，重新计算经费申请
            //2.退回到其它节点,并退回人是由制单节点退回  ，取消经费申请
            if (Array.IndexOf(fromStepNameArr, FIRST_NODENAME) > -1)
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
        /// 继续流程(恢复流程)
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
          
            // Resuming is judged by the last human step. If that step was the first node, nothing
            // was frozen (freezing happens only on leaving it), so there is nothing to do.
            // Otherwise the amounts are frozen again and LastCommitDateTime is stamped. The two
            // writes run in separate DAO calls, so if the timestamp update fails, the freeze is
            // already in place.
            string errMsg = "";
            //看流程是否由制单节点进行恢复
            DataTable dt = this.GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if (FIRST_NODENAME.Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    //通过内核调用重新开始节点方法（此方法中，不需要发送任何业务操作）
                    return errMsg;
                }
                else//1.恢复到制单节点  ，设置申请冻结金额
                {
                    string message = ExpenseApplyStart();
                    if (!string.IsNullOrEmpty(message))
                    {
                        return message;
                    }
                  
                    if (!this.dao.UpdateLastCommitDateTime(this.TaskID))
                    {
                        return "恢复流程失败,请联系开发商";
                    }
                    return "";
                }
            }
            else
            {
                // An empty step table is reported as an error, not treated as the first node.
                errMsg = "流程步骤有误!";
                return errMsg;
            }
        }

        /// <summary>
        /// 终止（中止、结束）流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            // Mirrors Continue in reverse. A process whose last human step was the first node has
            // no frozen amounts, so it returns success. Otherwise aborting releases the freeze.
            DataTable dt = this.GetLastHumanStep(fromBPM);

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
        /// 退回流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            // Same rule as Abort. Rejecting from any step past the first node unfreezes the
            // amounts, and rejecting at the first node changes nothing.
            DataTable dt = this.GetLastHumanStep(fromBPM);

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
        /// 恢复流程前,验证是否已有对应的业务数据可以继续该流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {          
            // Guards Continue with the same first-node test. When the resume would re-freeze, the
            // amounts are validated first. The resume is also refused if later flows have already
            // worked on this plan's data. Every refusal throws, so the flag never reaches false at
            // the return.
            bool flag = true;

            //用来计算报销冻结金额的OBJ对象
            BudgetExpenseReportDAO caDao = new BudgetExpenseReportDAO();

            DataTable dt = this.GetLastHumanStep(fromBPM);
            //看流程是否由制单节点进行恢复
            if (dt.Rows.Count > 0)
            {
                if (FIRST_NODENAME.Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"])))
                {
                    //不验证
                    return flag;
                }
                else//1.恢复到制单节点  ，设置申请冻结金额
                {
                    //验证申请金额是否足够
                    BudgetPurchasePlanDTO obj = FindByTaskID();
                    ReturnCode code = ApplyMoneyValidate(obj);
                    if (code.Code < 0)
                    {
                        flag = false;
                        throw new NSBPMException(code.Summary);
                    }

                    //根据TaskID和计划月份来验证是否有对应的业务数据可以用来生成当前月份的采购计划
                    DataTable dtRe = dao.FindAfterSerial(taskID);
                    if (dtRe != null && dtRe.Rows.Count > 0)
                    {
                        string msgRe = this.GetExistsAfterSerailErrorMessage(dtRe);
                        flag = false;

                        throw new NSBPMException(msgRe);
                    }
                }
            }
            else
            {
                flag = false;
                // With no step history the resume is refused outright rather than assumed safe.
                throw new NSBPMException("流程步骤有误!");
            }
            return flag;
        }

        /// <summary>
        /// 在执行删除前验证,是否允许删除,如果有对应的报销单,则不允许删除
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            bool flag = true;

            // Deletion is blocked while later flows depend on this plan. Otherwise it always
            // returns true.
            DataTable dt = dao.FindAfterSerial(base.TaskID);
            if (dt != null && dt.Rows.Count > 0)
            {
                string msg = this.GetExistsAfterSerailErrorMessage(dt);
                flag = false;
                throw new NSBPMException(msg);
            }

            flag = true;

            return flag;
        }

        #region 获取错误提示信息
            /// <summary>
            /// Builds a header line, then one line per row from the ProcessNum and ProcessName
            /// columns. For example, two dependent flows give three lines. The rows must carry both
            /// columns.
            /// </summary>
            private string GetExistsAfterSerailErrorMessage( DataTable dt)
            {
                StringBuilder re = new StringBuilder();
                re.Append("有以下的后续业务流程对此流程涉及的数据进行过操作:\n");
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    re.Append("流水号为").Append(dt.Rows[i]["ProcessNum"]).Append("的").Append(PublicFuction.CNullToStr(dt.Rows[i]["ProcessName"])).Append(";\n");
                }

                return re.ToString();
            }

        #endregion

        /// <summary>
        /// 删除流程时,解冻经费申请单冻结金额
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {            
            // The action is chosen from the step table. Row 0's Memo holds the process state and
            // row 1's NodeName the step to check. Approved rolls back applied money. Rejected and
            // Aborted do nothing, because those hooks already released the freeze. Running
            // unfreezes unless the process still sits at the first node. With fewer than two rows,
            // or an unknown Memo, nothing happens.
            BudgetPurchasePlanDTO obj = FindByTaskID();
            if (obj != null)
            {
                DataTable dt2 = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, base.TaskID);

                BudgetManageGlobal.AdjustModifyType adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                if (dt2.Rows.Count > 1)
                {
                    string memoStepA = PublicFuction.CNullToStr(dt2.Rows[0]["Memo"]).Trim(), stepName = PublicFuction.CNullToStr(dt2.Rows[1]["NodeName"]).Trim();
                    switch (memoStepA)
                    {
                        case "Approved":
                            adjustModifyType = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                            break;
                        case "Rejected":
                            adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            break;
                        case "Aborted":
                            adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            break;
                        case "Running":
                            if (stepName.Equals(FIRST_NODENAME))
                            {
                                adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            }
                            else
                            {
                                adjustModifyType = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                            }
                            break;
                    }
                }

                // For DoNothing the list stays empty and no DAO call is made. rt then stays null,
                // which maps to success at the return.
                List<Hashtable> recordList = new List<Hashtable>();
                if (adjustModifyType != BudgetManageGlobal.AdjustModifyType.DoNothing)
                {
                    recordList = obj.ApplyDataRecordList;
                }

                ReturnCode rt = null;
               
                if( adjustModifyType == BudgetManageGlobal.AdjustModifyType.UnFreeze)
                {
                    rt = dao.UnFreezeExpenseApplyData(recordList, obj.BudgetPlanID,TaskID);
                }
                else if (adjustModifyType == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
                {
                    rt = dao.UndoModifyExpenseApplyData(recordList, obj.BudgetPlanID, TaskID);
                }
               

                // A null rt means no write was needed. Otherwise 100 is success and any other code
                // returns the DAO message.
                return rt == null ? "" : (rt.Code == 100 ? "" : rt.Message);
            }
            else
            {
                return "查找业务数据失败";
            }
        }

        /// <summary>
        /// 通过流程
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            //计算经费申请冻结金额
            return ExpenseApplyComplete();
        }

        /// <summary>
        /// 取消经费申请单冻结金额
        /// </summary>
        /// <returns></returns>
        private string ExpenseApplyCancel()
        {
            //根据 taskid获取主表数据
            BudgetPurchasePlanDTO obj = FindByTaskID();
            if (obj != null)
            {
                // The overload below does the write. This one only loads the row and turns a
                // missing row into an error.
                return this.ExpenseApplyCancel(obj.ApplyDataRecordList, obj.BudgetPlanID);
            }
            else
            {
                return "数据有误!";
            }
        }

        /// <summary>
        /// 取消经费申请单冻结金额
        /// </summary>
        /// <param name="recordList">申请Hashtable[]</param>
        /// <returns></returns>
        private string ExpenseApplyCancel(List<Hashtable> recordList, int planID)
        {          
            // Subtracts each record's amounts from the ApplyFreeze columns, undoing
            // ExpenseApplyStart's additions. The detail rows are left as they are.
            ReturnCode code = dao.UnFreezeExpenseApplyData(recordList, planID,this.TaskID);

            if (code.Code != 100)
                return code.Message;

            return "";
        }

        /// <summary>
        /// 通过taskid,查找BudgetPurchasePlanDTO对象
        /// </summary>
        /// <returns>BudgetPurchasePlanDTO 对象</returns>
        public BudgetPurchasePlanDTO FindByTaskID()
        {
            // Queries by base.TaskID and maps only the first row. Returns null when nothing
            // matches, and every caller checks for that. Each call goes back to the database, so
            // hooks always see the stored values rather than the submitted form.
            DataTable dt = dao.findByTaskID(base.TaskID);
            BudgetPurchasePlanDTO obj = null;
            if (dt != null && dt.Rows.Count > 0)
            {
                obj = new BudgetPurchasePlanDTO();
                obj.FillPropertyValueAuto<BudgetPurchasePlanDTO>(dt.Rows[0], obj);
            }
            return obj;
        }
        /// <summary>
        /// 验证申请金额是否合理
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public ReturnCode ApplyMoneyValidate(BudgetPurchasePlanDTO obj)
        {
            // The code starts at 100 and is set to -1 on any failure, with Summary carrying the
            // message. Callers treat any negative code as a refusal.
            ReturnCode returnCode = new ReturnCode();
            returnCode.Code = 100;

            if (obj == null)
            {
                returnCode.Code = -1;
                returnCode.Summary = "数据有误";
                return returnCode;
            }

            //如果存在申请数据，则验证每行的申请金额之和，小于等于该预算科目下可申请金额
            if (!string.IsNullOrEmpty(obj.ApplyData))
            {
                // The month from the plan is passed to GetCanApplyMoney for each subject's
                // available amount.
                int month = obj.ApplyMonthValue;
                //预算计划表
                BudgetDetail bd = new BudgetDetail();
                //预算计划下所有预算科目
                List<BudgetDetailDTO> objList = bd.FindByBudgetPlanID(obj.BudgetPlanID.ToString());
                //如果申请科目（费用科目）和相同的申请金额之和，大于可申请金额，则提示错误
                //获取申请数据之和
                for (int i = 0; i < obj.PurchasePlanDetailList.Count; i++)
                {
                    // The loop runs once per detail line, so a subject that appears on several
                    // lines is summed as a whole and checked once per line. For example, lines
                    // A=300, A=200 and B=100 check A twice against 500 and B once against 100.
                    string subjectCode = obj.PurchasePlanDetailList[i].SubjectCode;
                    decimal money = GetSameSubjectApplyMoney(subjectCode, obj);
                    // A subject missing from the budget plan stops validation at once. The
                    // over-budget checks below do not.
                    BudgetDetailDTO item = objList.Find( d=>d.SubjectCode == subjectCode  );
                    //如果搜索不到预算计划下面的某相同申请科目,则提示错误
                    if (item == null)
                    {
                        returnCode.Code = -1;
                        returnCode.Summary = "预算计划中找不到申请科目:" + subjectCode;
                        return returnCode;
                    }
                    //获取可申请金额
                    decimal canApplyMoney = BudgetDetail.GetCanApplyMoney(month, item, true);
                    //如果申请金额之和大于可申请金额,则提示错误
                    if (canApplyMoney < money)
                    {
                        // The loop keeps running after an over-budget subject, so Summary ends up
                        // holding the last failing subject's text. For example, an available
                        // amount of 400 against a total of 500 fails here. A duplicate-plan hit
                        // below also replaces this text.
                        returnCode.Code = -1;
                        returnCode.Summary = "科目:" + subjectCode + "的实际申请金额之和(" + money + ")大于可申请金额(" + canApplyMoney + ")";
                    }
                }
                // Looks for another task, excluded through obj.TaskID, with the same budget plan
                // and ApplyMonth in the Approved or Running state. At most one such plan is
                // allowed per plan and month.
                DataTable find = dao.findByBudgetPlanAndMonth(obj.BudgetPlanID.ToString(), obj.ApplyMonth,obj.TaskID.ToString());
                if (find != null && find.Rows.Count > 0)
                {
                    returnCode.Code = -1;
                    returnCode.Summary = "当前部门的当前月份(" + obj.ApplyMonth + ")的月度采购计划已经存在，不允许重复提交";
                }

            }
            else
            {
                // A plan with no apply data never passes validation.
                returnCode.Code = -1;
                returnCode.Summary = "申请数据为空";
            }

            return returnCode;
        }

        /// <summary>
        /// 根据科目编号,计算当前费用中申请科目编号相同的申请金额之和
        /// </summary>
        /// <param name="paraSubjectCode">费用项目科目编号</param>
        /// <param name="obj">BudgetPurchasePlanDTO 对象</param>
        /// <returns></returns>
        public decimal GetSameSubjectApplyMoney(string paraSubjectCode, BudgetPurchasePlanDTO obj)
        {
            // Sums ApplyMoney over the detail lines whose SubjectCode equals the argument. The
            // string == comparison is ordinal and case-sensitive. For example, lines A=300, B=100
            // and A=200 give 500 for A.
            decimal re = 0;
            for (int i = 0; i < obj.PurchasePlanDetailList.Count; i++)
            {
                string subjectCode = obj.PurchasePlanDetailList[i].SubjectCode;

                decimal applyMoney = obj.PurchasePlanDetailList[i].ApplyMoney;

                if (subjectCode == paraSubjectCode)
                {
                    re += applyMoney;
                }
            }
            return re;
        }

        /// <summary>
        /// 在通过之前调用。
        /// 重写本方法，返回false，则不执行内核的通过过程。
        /// </summary>
        /// <param name="isBatchApproved">是否为批量审批的通过操作，true：是、false：否</param>
        /// <param name="Method">方法名称。
        ///                      如果是保存，则是Save；
        ///                      如果是节点表单提交，则是Post；
        ///                      如果是流程提交，则是Process；</param>
        /// <param name="doc">节点表单数据xml DOM对象。</param>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            // Validation runs for node posts and for any approval at the first node. A batch
            // approval has no form to read, so it validates the stored row. A single approval
            // builds the DTO from the submitted form XML under XForm/FormData/Budget_PurchasePlan,
            // so it checks values not yet saved. Missing form nodes default to an empty string or
            // 0.
            bool flag = true;
            //批量审批和节点单个审批时
            //当节点提交定制业务失败时,节点并不会提交,也就不会执行该方法
            //所以当该方法调用时,可认为节点都提交成功
            if ("Post".Equals(Method) || FIRST_NODENAME.Equals(base.StepName))
            {
                BudgetPurchasePlanDTO obj = null;
                if (isBatchApproved)
                {
                    obj = FindByTaskID();
                }
                else
                {
                    obj = new BudgetPurchasePlanDTO();

                    //从doc中取出obj对象数据
                    XmlNode xmlNode = doc.SelectSingleNode("XForm/FormData/Budget_PurchasePlan/DetailData");
                    // A missing DetailData node leaves an empty string. The detail lines that
                    // validation sums are then taken from whatever the DTO derives from this
                    // value.
                    if (xmlNode != null)
                    {
                        obj.DetailData = xmlNode.InnerText;
                    }
                    else
                    {
                        obj.DetailData = "";
                    }

                    XmlNode xmlNodeA = doc.SelectSingleNode("XForm/FormData/Budget_PurchasePlan/ApplyMonth");
                    if (xmlNodeA != null)
                    {
                        obj.ApplyMonth = xmlNodeA.InnerText;
                    }
                    else
                    {
                        obj.ApplyMonth = "";
                    }

                    // An empty ApplyData makes ApplyMoneyValidate fail with "apply data is empty".
                    XmlNode xmlNodeB = doc.SelectSingleNode("XForm/FormData/Budget_PurchasePlan/ApplyData");
                    if (xmlNodeB != null)
                    {
                        obj.ApplyData = xmlNodeB.InnerText;
                    }
                    else
                    {
                        obj.ApplyData = "";
                    }

                    XmlNode xmlNodeC = doc.SelectSingleNode("XForm/FormData/Budget_PurchasePlan/BudgetPlanID ");
                    if (xmlNodeC != null)
                    {
                        obj.BudgetPlanID = PublicFuction.CNullToInt(xmlNodeC.InnerText);
                    }
                    else
                    {
                        obj.BudgetPlanID = 0;
                    }

                    // TaskID from the form is what the duplicate-month query excludes. If it is
                    // missing it becomes 0, and no other task is then excluded.
                    XmlNode xmlNodeD = doc.SelectSingleNode("XForm/FormData/Budget_PurchasePlan/TaskID ");
                    if (xmlNodeD != null)
                    {
                        obj.TaskID = PublicFuction.CNullToInt(xmlNodeD.InnerText);
                    }
                    else
                    {
                        obj.TaskID = 0;
                    }
                }
                // Any negative code throws, so the engine's approval is stopped before it runs.
                ReturnCode returnCode = ApplyMoneyValidate(obj);
                if (returnCode.Code < 0)
                {
                    flag = false;
                    throw new NSBPMException(returnCode.Summary);
                }
            }
            return flag;
        }

        /// <summary>
        /// Fetches one page through the DAO, which also returns the total row count across all
        /// pages. Each row is mapped into a new DTO.
        /// </summary>
        public List<BudgetPurchasePlanDTO> GetListByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            DataTable dt = dao.GetByQuery(pageSize, currentPage, condition, orderby, out totalCount);
            List<BudgetPurchasePlanDTO> list = new List<BudgetPurchasePlanDTO>();
            BudgetPurchasePlanDTO bp = null;
            foreach (DataRow row in dt.Rows)
            {
                bp = new BudgetPurchasePlanDTO();
                bp.FillPropertyValueAuto<BudgetPurchasePlanDTO>(row, bp);
                list.Add(bp);
            }
            return list;
        }

        /// <summary>
        /// The argument is matched against the detail table's TaskID column.
        /// </summary>
        public DataTable BudgetPurchasePlanDetail(int PurchasePlanID)
        {
            return dao.BudgetPurchasePlanDetail(PurchasePlanID);
        }
    }            
}
