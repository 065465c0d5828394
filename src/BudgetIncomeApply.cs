/*
 * Handles BPM workflow events for an apply form linked to a budget plan. On post or process,
 * DoCustomBusiness reads the UpdateFlag in the form XML. Flag 1 checks that every subject exists
 * in the plan and then rewrites the stored detail lines. Flag 2 adds the applied amounts into the
 * plan's MoneyReal columns. Approval runs the same adding step, and deleting an approved task
 * subtracts the amounts again. Every step loads the form row by TaskID through
 * BudgetIncomeApplyDAO and reports errors as a returned string, with "" meaning success.
 */
using System;
using System.Collections.Generic;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Data;
using System.Collections;
using System.Xml;
using COSystemLib.Log;

namespace BudgetManageLib
{
    /// <summary>
    /// 挂靠于BPM流程
    /// 费用申请到预算科目的处理的逻辑代码
    /// 付款申请中的预算费用科目金额计算时，也调用了这里的业务逻辑
    /// </summary>
    public class BudgetIncomeApply : CustomBPMHandler
    {
        private const string FIRST_NODENAME = "提交申请";
        BudgetIncomeApplyDAO dao = new BudgetIncomeApplyDAO();
        /// <summary>
        /// The parameterless and taskid-only constructors set processName to the same fixed text,
        /// while the two-argument constructor keeps the name passed to the base.
        /// </summary>
        public BudgetIncomeApply():base()
        {
            this.processName = "非预算控制科目审批流程";
        }
        public BudgetIncomeApply(int taskid, string processName) : base(taskid,processName)
        {
        }
        public BudgetIncomeApply(int taskid) : base(taskid)
        {
            this.processName = "非预算控制科目审批流程";
        }
        /// <summary>
        /// 自定义流程业务处理虚方法 本类override
        /// </summary>
        /// <param name="TaskID">流程任务号</param>
        /// <param name="StepID">步骤号</param>
        /// <param name="Method">方法</param>
        /// <param name="IsFinished">完成标识</param>
        /// <param name="doc">业务参数的XML对象</param>
        /// <param name="isSaved">数据库保存标识</param>
        /// <returns>可为空值,非空值表示出错信息</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            // Only post and process, in any letter case, trigger budget work; other methods return
            // "" at once. Exactly one UpdateFlag element is needed. No flag, several flags, or a
            // value other than 1 or 2 also do nothing and return "".
            if (!Method.ToLower().Equals("post")&&!Method.ToLower().Equals("process"))return "";
            XmlNodeList flags = doc.GetElementsByTagName("UpdateFlag");
            if (flags != null && flags.Count == 1)
            {
                if ("1".Equals(flags[0].InnerText))
                {
                    return IncomeApplyStart();
                }
                else if ("2".Equals(flags[0].InnerText))
                {
                    return IncomeApplyComplete();
                }
            }
            return "";
        }
        /// <summary>
        /// 计算应付金额，更新到预算
        /// </summary>
        /// <returns></returns>
        public string IncomeApplyComplete()
        {
            // A missing form row or a BudgetPlanID of 0 is an error. An empty ApplyData counts as
            // success with nothing written. Failures return rc.Message, whereas a validation
            // failure in IncomeApplyStart returns rc.Summary.
            BudgetIncomeApplyDTO obj = FindByTaskID();
            if (null != obj)
            {
                if (obj.BudgetPlanID == 0)
                {
                    return "查找预算计划失败!";
                }
                if (!string.IsNullOrEmpty(obj.ApplyData))
                {
                    List<Hashtable> recordList = obj.ApplyDataRecordList;
                    ReturnCode rc = dao.IncomeApplyComplete(recordList, obj.BudgetPlanID);
                    if (rc.Code != 100)
                    {
                        return rc.Message;
                    }
                }
            }
            else
            {
                return "数据出错,找不到对应的申请数据!";
            }
            return "";
        }

        /// <summary>
        /// 根据提交的预算科目明细表中的数据，计算预算数额，修改预算计划中的费用数额
        /// 
        /// </summary>
        /// <returns></returns>
        private string IncomeApplyStart()
        {
            // Unlike IncomeApplyComplete, this step returns "" when no form row is found, so flag
            // 1 on an unknown task succeeds without writing anything. A plan ID of 0 is still an
            // error.
            BudgetIncomeApplyDTO obj = FindByTaskID();
            if (null != obj)
            {
                if (obj.BudgetPlanID != 0)
                {
                    if (!string.IsNullOrEmpty(obj.ApplyData))
                    {
                        // Validation runs before any write. A negative code stops the step and
                        // returns its Summary, such as the code of a subject missing from the
                        // plan.
                        ReturnCode rc = ApplyMoneyValidate(obj);
                        if (rc.Code < 0)
                        {
                            return rc.Summary;
                        }
                        List<Hashtable> recordList = obj.ApplyDataRecordList;
                        // The DAO replaces this task's stored detail lines with
                        // obj.IncomeApplyDetailList.
                        rc = dao.IncomeApplyStart(recordList, obj, obj.BudgetPlanID);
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
        /// 撤销时还原金额
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            BudgetIncomeApplyDTO obj = FindByTaskID();
            if (null != obj)
            {
                DataTable dt_LastStep = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, this.TaskID);
                BudgetManageGlobal.AdjustModifyType doWhat = BudgetManageGlobal.AdjustModifyType.DoNothing;

                string currTaskState, currStepName;
                // The table is read only when it has at least two rows, and Memo in row 0 gives
                // the task state. Only Approved leads to a rollback. Running, Aborted, Rejected,
                // any other value, or fewer than two rows leave doWhat at DoNothing.
                if (dt_LastStep.Rows.Count > 1)
                {
                    currTaskState = PublicFuction.CNullToStr(dt_LastStep.Rows[0]["Memo"]).Trim();
                    currStepName = PublicFuction.CNullToStr(dt_LastStep.Rows[1]["NodeName"]).Trim();
                    switch (currTaskState)
                    {
                        case "Approved":
                            doWhat = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                            break;
                        case "Running":
                            doWhat = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            break;
                        case "Aborted":
                            doWhat = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            break;
                        case "Rejected":
                            doWhat = BudgetManageGlobal.AdjustModifyType.DoNothing;
                            break;
                    }
                }
                // The amount rows are loaded only when a rollback will follow.
                List<Hashtable> recordList = new List<Hashtable>();
                if (doWhat != BudgetManageGlobal.AdjustModifyType.DoNothing)
                {
                    recordList = obj.ApplyDataRecordList;
                }
                ReturnCode rc = null;
                if (doWhat == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
                {
                    rc = dao.UndoModifyIncomeApplyData(recordList, obj.BudgetPlanID, this.TaskID);
                }
                // Returns "" when no rollback was needed or the rollback returned Code 100;
                // otherwise it returns the DAO message.
                return null == rc ? "" : rc.Code == 100 ? "" : rc.Message;
            }
            else
            {
                return "查找申请数据失败";
            }
        }

        /// <summary>
        /// 根据任务号取当前业务数据 返回的记录(一般都应该是1条，查询与任务号相关业务的业务表)
        /// </summary>
        /// <returns></returns>
        public BudgetIncomeApplyDTO FindByTaskID()
        {
            // Only the first row found is used. An empty or null table gives null, which
            // IncomeApplyComplete and TaskDelete report as an error and IncomeApplyStart skips.
            DataTable table = dao.findByTaskID(this.TaskID);
            BudgetIncomeApplyDTO obj = null;
            if (table != null && table.Rows.Count > 0)
            {
                obj = new BudgetIncomeApplyDTO();
                obj.FillPropertyValueAuto(table.Rows[0], obj);
            }
            return obj;
        }
        /// <summary>
        /// 验证明细表中预算费用科目是否超过预算总额
        /// </summary>
        /// <returns></returns>
        public ReturnCode ApplyMoneyValidate(BudgetManageLib.BudgetIncomeApplyDTO obj)
        {
            // Starts at Code 100 and checks membership only. Each detail line not flagged
            // BIsOtherSubject must have its SubjectCode among the plan's BudgetDetail rows, and
            // amounts are not compared. The first missing code returns -1 with that code in
            // Summary. For lines A (in the plan), B (other subject) and C (not in the plan), the
            // result is -1 naming C.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            if (null == obj)
            {
                rc.Code = -1;
                rc.Summary = "数据有误";
                return rc;
            }
            int month = obj.ApplyMonthValue;
            BudgetDetail budgetDetail = new BudgetDetail();
            List<BudgetDetailDTO> budgetDetaiList = budgetDetail.FindByBudgetPlanID(obj.BudgetPlanID.ToString());
            for (int i = 0; i < obj.IncomeApplyDetailList.Count; i++)
            {
                if(obj.IncomeApplyDetailList[i].BIsOtherSubject)
                {
                    continue;
                }
                string subjectCode = obj.IncomeApplyDetailList[i].SubjectCode;
                decimal applyMoney = obj.IncomeApplyDetailList[i].ApplyMoney;
                BudgetDetailDTO _m_dto = budgetDetaiList.Find(b => b.SubjectCode == subjectCode);
                if (null == _m_dto)
                {
                    rc.Code = -1;
                    rc.Summary = "预算计划中找不到申请科目:" + subjectCode;
                    return rc;
                }
            }
            return rc;
        }
        /// <summary>
        /// 总报销金额年月日计算流程专用
        /// </summary>
        /// <returns></returns>
        override public string Approved()
        {
          // Final approval runs the same step as UpdateFlag 2, adding the amounts into the budget
          // plan.
          return IncomeApplyComplete();
        }
        /// <summary>
        /// 根据条件分页查询
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public NSList<BudgetIncomeApplyDTO> GetListByQuery(int pageSize, int currentPage, string condition)
        {
            // The DAO fills recordCount from the stored procedure's second result set, and the
            // NSList carries it in RecodeCount alongside the page rows.
            int recordCount;
            DataTable dt = dao.GetByQuery(pageSize, currentPage, condition, out recordCount);
            NSList<BudgetIncomeApplyDTO> nslist = new NSList<BudgetIncomeApplyDTO>(dt);
            nslist.RecodeCount = recordCount;
            return nslist;
        }
    }
}
