/*
 * Implements the workflow callbacks for the budget plan summary approval process by overriding
 * CustomBPMHandler hooks. Most hooks follow one pattern: they build a parameter list with the task
 * or step ID and the session's UserID, run a stored procedure through DataSource.RunProc, and then
 * read an optional "code|message" string from the first cell of the result table, which overrides
 * the returned code and message. Code 100 means success: string hooks then return an empty string
 * and otherwise return the message, while bool hooks that run a procedure return true or throw
 * NSBPMException. Reject, TaskDelete and Abort share one delete procedure. The hooks for continue,
 * recede back and jump always throw.
 */
using System;
using System.Xml;
using System.Data;
using System.Web;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    public class BudgetPlanSum : CustomBPMHandler
    {
        /// <summary>
        /// Sets the fixed process name for this handler without giving a task ID.
        /// </summary>
        public BudgetPlanSum()
        {
            this.processName = "预算计划汇总审批流程";
        }

        /// <summary>
        /// Passes the task ID to the base constructor, then sets the same fixed process name as the
        /// parameterless constructor.
        /// </summary>
        public BudgetPlanSum(int taskid): base(taskid)
        {
            this.processName = "预算计划汇总审批流程";
        }
        /// <summary>
        /// Lets the caller supply the process name, which goes to the base constructor in place of
        /// the fixed name the other two constructors assign.
        /// </summary>
        public BudgetPlanSum(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// 拖回后再办业务【补已删除的业务数据】
        /// 执行过E_Process.Restart后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // Receives any rows the procedure returns; only the first cell of the first row is
            // read below.
            DataTable dt = new DataTable();
            // Starts as a fresh ReturnCode and is replaced by whatever RunProc returns. If an
            // exception is thrown before that, the catch fills in code -999.
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                cmdParameter.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
                // Passes the session's UserID as text and falls back to "1" when the session has
                // none. This lookup sits inside the try, so an exception from it also ends in the
                // -999 branch.
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Uses the same restart procedure as RecedeRestart, so both hooks make the same
                // database call for this task.
                string sqlString = "Budget_BudgetPlanSum_BPM_RecedeRestart";
                // RunProc's return becomes the default outcome, and the parsed first cell, when
                // present, overrides it below.
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    // A cell such as "100|OK" sets Code to 100 and Summary to "OK". A cell with no
                    // pipe, or one that starts with a pipe (IndexOf 0), leaves RunProc's result
                    // untouched. Only the text between the first and second pipe becomes the
                    // summary, so "-1|a|b" yields "a".
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                // The exception message is passed through PublicFrame.GetReplacedMessage and
                // stored as the summary. Because -999 is not 100, that message is what the hook
                // returns.
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            // An empty string tells the caller the hook succeeded; any other code returns Summary
            // as the message.
            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// 退回重办业务【补已删除的业务数据】
        /// 执行过E_Process.Restart后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                cmdParameter.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Same procedure and result handling as PickBackRestart; a code other than 100
                // returns the summary as the message.
                string sqlString = "Budget_BudgetPlanSum_BPM_RecedeRestart";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// 驳回【清除业务数据】
        /// 执行过E_Process.Reject后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string Reject(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                cmdParameter.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Runs the delete procedure that TaskDelete and Abort also use, keyed by TaskID
                // and the session user.
                string sqlString = "Budget_BudgetPlanSum_BPM_Delete";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// 允许办理前【检查业务数据是否已被删除】 , fromBPM=true表示[前台调用方法]，fromBPM=false表示[后台调用方法]
        /// 执行过E_Process.ViewResult后本方法由系统自动调用
        /// 执行过E_Process.Approve后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                cmdParameter.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Runs the before-delete check procedure for this task with the same session-user
                // fallback.
                string sqlString = "Budget_BudgetPlanSum_BPM_BeforeDelete";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            // Unlike the string hooks, failure is never reported as false. Any code other than
            // 100, including -999 from the catch, is raised as NSBPMException carrying the
            // summary, so the method can only return true.
            if (result.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(result.Summary);
            }
        }

        /// <summary>
        /// 办结【清除业务数据】
        /// 执行过E_Process.Finish后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                cmdParameter.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Same delete procedure as Reject and Abort, so finishing the task makes the
                // identical database call.
                string sqlString = "Budget_BudgetPlanSum_BPM_Delete";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// 终止【清除业务数据】
        /// 执行过E_Process.ProcessAbort后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                cmdParameter.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Shares the delete procedure with Reject and TaskDelete; only the workflow event
                // that triggers it differs.
                string sqlString = "Budget_BudgetPlanSum_BPM_Delete";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// 继续办理前【检查业务数据是否已被删除】
        /// 执行过E_Process.Continue前本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // Throws on every call, so continuing is refused for this process whatever the task's
            // data.
            throw new NSBPMException("流程对应的业务已删除或已撤销");
        }

        /// <summary>
        /// 审批步完成【修改业务数据】
        /// 执行E_Process.Approve后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string StepApproved(int stepid)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                // Keyed by the stepid argument rather than this.TaskID, unlike the task-level
                // hooks around it.
                cmdParameter.addParameter("@StepID", SqlDbType.Int, 0, stepid);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // The procedure's "code|message" cell, when present, decides the outcome exactly
                // as in the other string hooks.
                string sqlString = "Budget_BudgetPlanSum_BPM_StepApproved";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            if (result.Code == 100)
            {
                return "";
            }
            else
            {
                return result.Summary;
            }
        }

        /// <summary>
        /// 流程办理完成【修改业务数据】
        /// 执行完StepApproved后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                cmdParameter.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Runs the approved procedure for the whole task using TaskID.
                string sqlString = "Budget_BudgetPlanSum_BPM_Approved";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            // Applies the same rule as the if/else blocks in the other string hooks: 100 gives an
            // empty string, any other code gives the summary.
            return result.Code == 100 ? "" : result.Summary;
        }

        /// <summary>
        /// 调用CustomBusiness后调用
        /// 执行完CustomBusiness后本方法由系统自动调用
        /// </summary>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList cmdParameter = new ParameterList();
                // The identifiers arrive as strings and are passed as VarChar parameters of size
                // 50 rather than being converted to numbers here.
                cmdParameter.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID);
                cmdParameter.addParameter("@StepID", SqlDbType.VarChar, 50, StepID);
                cmdParameter.addParameter("@IsSaved", SqlDbType.VarChar, 50, isSaved);
                cmdParameter.addParameter("@IsFinished", SqlDbType.VarChar, 50, IsFinished);
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                // Returns through the same 100-means-success rule, so an empty string tells the
                // caller the custom step succeeded.
                string sqlString = "Budget_BudgetPlanSum_BPM_CustomBusiness";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            return result.Code == 100 ? "" : result.Summary;
        }

        /// <summary>
        /// 调用E_Process.Approve前调用
        /// </summary>
        /// <returns></returns>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            DataTable dt = new DataTable();
            ReturnCode result = new ReturnCode();
            // A single approval returns true at once without touching the database; only a batch
            // approval runs the check procedure.
            if (!isBatchApproved) return true;
            try
            {
                ParameterList cmdParameter = new ParameterList();
                // Reads the handler's current StepID rather than a parameter. If Convert.ToInt32
                // fails, the catch sets -999 and the method then throws with that message.
                cmdParameter.addParameter("@StepID", SqlDbType.Int, 0, Convert.ToInt32(this.StepID));
                cmdParameter.addParameter("@UserID", SqlDbType.BigInt, 0, (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "1"));
                string sqlString = "Budget_BudgetPlanSum_BPM_BeforeStepApproved";
                result = DataSource.RunProc(sqlString, cmdParameter, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string strInfo = dt.Rows[0][0].ToString();
                    if (strInfo.IndexOf("|") > 0)
                    {
                        result.Code = COSystemLib.Base.PublicFuction.CNullToInt(strInfo.Split('|')[0]);
                        result.Summary = strInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception e)
            {
                result.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                result.Code = -999;
            }

            // As in BeforeDelete, failure surfaces as NSBPMException rather than false, so a batch
            // approval stops at the first step that fails the check.
            if (result.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(result.Summary);
            }
        }

        /// <summary>
        /// 允许退回前调用
        /// 调用【Recede前】
        /// @ToStepIDS[数组]：退回步骤Id，多步骤以逗号分隔
        /// @FromStepID：当前步骤ID，E_Process.FromStepID的数据
        /// </summary>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Throws on every call, so sending back is refused for this process whatever steps are
            // given.
            throw new NSBPMException("该业务流程不支持此功能");
        }

        /// <summary>
        /// 本方法由E_Process.MoveTo调用
        /// 调用【前】
        /// @FromStepIDS[数组]：当前步骤ID，，多步骤以逗号分隔（DEFAULT=NULL）
        /// @ToStepName：目标步骤名，{@__UPLEVEL__[上级]/@__USERUPLEVEL__[有权限的直接上级]/@__ORIGIN__[原录入人][不指定角色的添加人]/@__ALL__[所有人]/[指定步骤名]}（DEFAULT=NULL）
        /// @fromBPM：bit参数，1表示是用于BPM返回时调用，0表示其他程序直接调用
        /// </summary>
        /// <returns></returns>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // Throws on every call, so jumps are refused for this process whatever the source
            // steps or target step name.
            throw new NSBPMException("该业务流程不支持此功能");
        }
    }
}
