/*
 * Reads and maintains budget adjustment requests that run as workflow tasks. Queries join
 * Budget_BudgetAdjust to BPMInstTasks on TaskID, so each adjustment row carries its workflow
 * state, and RowToObj turns such a row into a BudgetAdjustDTO with a display name for that state.
 * Several methods take a fromBPM flag that runs the same SQL on BPMDataSource instead of
 * DataSource. Writes go through a stored procedure or parameterized updates that return a
 * ReturnCode. FindAfterSerial relies on the LastCommitDateTime that UpdateLastCommitDateTime
 * stamps to find later tasks touching the same subjects and months.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using COSystemLib.BPMWorkFlow;
using COSystemLib;
using COSystemLib.Base;
using System.Data;
using COSystemLib.WebBaseForm;

namespace BudgetManageLib
{
    /// <summary>
    /// The base constructor receives the table name Budget_BudgetAdjust, and table references are
    /// written as database..table using DbName.
    /// </summary>
    public class BudgetAdjustDAO : BusinessBase
    {
        #region Properties

        private string _dbName;
        public string DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }
        #endregion

        public BudgetAdjustDAO()
            : base("Budget_BudgetAdjust")
        {
            // Resolved once per instance and used by every method here except Query, which
            // prefixes its tables with BPMDBSetting.DBName instead.
            _dbName = BPMUtility.GetDbName(false);
        }

        /// <summary>
        /// Condition is appended verbatim after the join clause, so it must be empty or start with
        /// a space and "and ..." to keep the WHERE valid. Rows come back newest TaskID first and
        /// include FinishAt, so RowToObj fills ProcessFinishAt.
        /// </summary>
        internal DataTable Query(string Condition)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("select a.*,t.State,t.FinishAt from " + BPMDBSetting.DBName + "..Budget_BudgetAdjust a with(nolock)," + BPMDBSetting.DBName + "..BPMInstTasks t with(nolock)");
            sb.Append("where a.TaskID = t.TaskID ");
            sb.Append(Condition);
            sb.Append(" order by a.TaskID desc");
            DataTable dt = new DataTable();
            DataSource.Query(sb.ToString(), null, dt);
            return dt;
        }
        /// <summary>
        /// When no row matches, this returns a fresh BudgetAdjustDTO (TaskID 0, null strings)
        /// rather than null, so callers must test a field such as TaskID.
        /// </summary>
        internal BudgetAdjustDTO QueryByTaskID(int taskID, bool fromBPM)
        {
            BudgetAdjustDTO budgetAdjustDTO = new BudgetAdjustDTO();
            StringBuilder sb = new StringBuilder();
            // FinishAt is not selected here, so the DTO keeps the default ProcessFinishAt.
            sb.Append("select a.*,t.State from " + DbName + "..Budget_BudgetAdjust a with(nolock)," + DbName + "..BPMInstTasks t with(nolock)");
            sb.Append("where a.TaskID = t.TaskID");
            // taskID is an int, so the concatenation yields a plain number literal such as "And
            // a.TaskID=42".
            sb.Append(" And a.TaskID=" + taskID);
            sb.Append(" order by a.TaskID desc");
            DataTable dt = new DataTable();
            if (fromBPM)
            {
                BPMDataSource.Query(sb.ToString(), null, dt);
            }
            else
            {
                DataSource.Query(sb.ToString(), null, dt);
            }
            // Only the first row is mapped; TaskID is the join key, so one row per task is
            // expected.
            if (dt.Rows.Count > 0)
            {
                budgetAdjustDTO = RowToObj(dt.Rows[0]);
            }
            return budgetAdjustDTO;
        }
        /// <summary>
        /// The row must contain every Budget_BudgetAdjust column read below plus State from
        /// BPMInstTasks; a missing column makes the DataRow indexer throw. FinishAt is the only
        /// optional column.
        /// </summary>
        public BudgetAdjustDTO RowToObj(DataRow row)
        {

            BudgetAdjustDTO DTO = new BudgetAdjustDTO();
            DTO.AdjustReason = PublicFuction.CNullToStr(row["AdjustReason"]);
            DTO.AdjustType = PublicFuction.CNullToInt(row["AdjustType"]);
            DTO.AdjustTypeName = PublicFuction.CNullToStr(row["AdjustTypeName"]);
            DTO.ApplyAccount = PublicFuction.CNullToStr(row["ApplyAccount"]);
            DTO.ApplyUserName = PublicFuction.CNullToStr(row["ApplyUserName"]);
            DTO.ApplyDate = PublicFuction.CNullToDate(row["ApplyDate"]);
            DTO.ApplyUserID = PublicFuction.CNullToInt(row["ApplyUserID"]);
            DTO.BudgetAdjustNum = PublicFuction.CNullToStr(row["BudgetAdjustNum"]);
            DTO.BudgetPlanID = PublicFuction.CNullToInt(row["BudgetPlanID"]);
            DTO.BudgetPlanTitle = PublicFuction.CNullToStr(row["BudgetPlanTitle"]);
            DTO.BudgetType = PublicFuction.CNullToInt(row["BudgetType"]);
            DTO.BudgetTypeName = PublicFuction.CNullToStr(row["BudgetTypeName"]);
            // Trimmed so that a padded value such as "Running " still matches the cases below; a
            // null State becomes an empty string first.
            DTO.ProcessState = PublicFuction.CNullToStr(row["State"]).Trim();
            switch (DTO.ProcessState)
            {
                case "Approved":
                    DTO.ProcessStateName = "已批准";
                    break;
                case "Running":
                    DTO.ProcessStateName = "处理中";
                    break;
                case "Rejected":
                    DTO.ProcessStateName = "已拒绝";
                    break;
                case "Deleted":
                    DTO.ProcessStateName = "已删除";
                    break;
                case "Aborted":
                    DTO.ProcessStateName = "已撤销";
                    break;
                // Any unlisted state, including an empty one, gets an empty display name.
                default:
                    DTO.ProcessStateName = "";
                    break;
            }
            //如果完成的任务，取完成日期
            if (row.Table.Columns.Contains("FinishAt"))
            {
                // Only rows produced by Query carry FinishAt; otherwise ProcessFinishAt stays
                // DateTime.MinValue.
                DTO.ProcessFinishAt = PublicFuction.CNullToDate(row["FinishAt"]);
            }
            DTO.DepartmentID = PublicFuction.CNullToStr(row["DepartmentID"]);
            DTO.DepartmentName = PublicFuction.CNullToStr(row["DepartmentName"]);
            DTO.TaskID = PublicFuction.CNullToInt(row["TaskID"]);

            DTO.ModifyData = PublicFuction.CNullToStr(row["ModifyData"]);
            // DetailData is kept as the raw delimited string;
            // BudgetAdjustDTO.BudgetAdjustDetailList parses it on first use.
            DTO.DetailData = PublicFuction.CNullToStr(row["DetailData"]);

            return DTO;
        }

        internal ReturnCode Delete(int taskID, bool fromBPM)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@process_type", SqlDbType.Int, 0, 1);
            param.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            if (fromBPM)
            {
                return BPMDataSource.RunProc("BPM_BudgetProcess_Delete", param);
            }
            else
            {
                return DataSource.RunProc("BPM_BudgetProcess_Delete", param);
            }
        }

        /// <summary>
        /// 调整数据检查
        /// </summary>
        /// <param name="budgetPlanID"></param>
        /// <param name="subjectCode"></param>
        /// <param name="month"></param>
        /// <param name="modifyValue"></param>
        /// <returns></returns>
        internal ReturnCode AdjustDataCheck(string budgetPlanID, string subjectCode, string month, string modifyValue)
        {
            ParameterList param = new ParameterList();
            // The VarChar size is the code length plus one, so subjectCode must not be null or
            // Length throws. month, budgetPlanID and modifyValue arrive as strings, and the
            // parameter layer converts them to Int and Decimal.
            param.addParameter("@SubjectCode", SqlDbType.VarChar, subjectCode.Length + 1, subjectCode);
            param.addParameter("@Month", SqlDbType.Int, 0, month);
            param.addParameter("@BudgetPlanID", SqlDbType.Int, 0, budgetPlanID);
            param.addParameter("@ModifyValue", SqlDbType.Decimal, 0, modifyValue);
            return DataSource.RunProc("Budget_AdjustDataCheck", param);
        }

        /// <summary>
        /// Returns at most two BPMInstProcSteps rows, highest StepID first. Row 0 is the latest
        /// step and row 1 the one before it; a task with one step yields a single row.
        /// </summary>
        public DataTable GetLast2Step(bool fromBPM, int taskID)
        {
            string sqlWhere = "select top 2 * from " + DbName + "..BPMInstProcSteps with(nolock) where TaskID =  " + taskID + " order by StepID desc";
            DataTable dt = new DataTable();
            if (fromBPM)
            {
                BPMDataSource.Query(sqlWhere, null, dt);
            }
            else
            {
                DataSource.Query(sqlWhere, null, dt);
            }
            return dt;
        }

        /// <summary>
        /// 查出所有此任务已申请,但数据处理在此任务之后的任务信息
        /// </summary>
        /// <param name="taskid"></param>
        /// <returns></returns>
        internal DataTable FindAfterSerial(int taskid)
        {
            ParameterList param;
            DataTable dt;
            StringBuilder sql = new StringBuilder();

            // First branch: other adjustment tasks with a detail on the same subject, month and
            // plan as any detail of @TaskID, committed later and not Deleted, Rejected or Aborted.
            // Each such task gives one row with its smallest matching SubjectCode. For example, if
            // @TaskID changes subject S in month 3 of plan 12, the key "S|3|12" picks out later
            // adjustments of that same key.
            sql.Append("select   b.TaskID,min(b.SubjectCode) as SubjectCode,c.BudgetAdjustNum as ProcessNum,'Adjust' as ProcessType from " + DbName + "..Budget_BudgetAdjustDetail b with(nolock), " + DbName + "..Budget_BudgetAdjust c with(nolock)," + DbName + "..BPMInstTasks t with(nolock) \n");
            // Joining the three values with '|' into one string lets a single IN test compare the
            // subject, month and plan together.
            sql.Append("where  b.SubjectCode + '|' + convert(varchar,b.Month) + '|' + convert(varchar,c.BudgetPlanID) in (\n");
            sql.Append("select  d.SubjectCode + '|' + convert(varchar,d.Month) + '|' + convert(varchar,e.BudgetPlanID) \n");
            sql.Append("from " + DbName + "..Budget_BudgetAdjustDetail d with(nolock), " + DbName + "..Budget_BudgetAdjust e with(nolock) \n");
            sql.Append("where d.TaskID = @TaskID and d.TaskID = e.TaskID\n");
            sql.Append(")\n");
            sql.Append("and b.TaskID = c.TaskID\n");
            // Only strictly later commits match. If @TaskID has no row, the subquery returns NULL
            // and the comparison excludes everything.
            sql.Append("and c.LastCommitDateTime >(select LastCommitDateTime from " + DbName + "..Budget_BudgetAdjust with(nolock) where TaskID = @TaskID)\n");
            sql.Append("and t.TaskID = b.TaskID \n");
            sql.Append("and t.State not in ('Deleted','Rejected','Aborted') group by b.TaskID,c.BudgetAdjustNum\n");
            sql.Append("union all \n");
            sql.Append("\n");
            // Second branch: later expense reports that are still live and use a subject and plan
            // adjusted by @TaskID, grouped per report with its ExpenseReportNum.
            sql.Append("select b.TaskID,min(b.SubjectCode),c.ExpenseReportNum as ProcessNum,'Report' as ProcessType from " + DbName + "..Budget_ExpenseReportDetail b with(nolock), " + DbName + "..Budget_ExpenseReport c with(nolock)," + DbName + "..BPMInstTasks t with(nolock) \n");
            sql.Append("where  b.SubjectCode  + '|' + convert(varchar,c.BudgetPlanID) in (\n");
            sql.Append("select  d.SubjectCode + '|' + convert(varchar,e.BudgetPlanID) \n");
            sql.Append("from " + DbName + "..Budget_BudgetAdjustDetail d with(nolock), " + DbName + "..Budget_BudgetAdjust e with(nolock)," + DbName + "..Budget_BudgetPlan p with(nolock) \n");
            sql.Append("where d.TaskID = @TaskID and d.TaskID = e.TaskID\n");
            // Refers to the outer report row c, so the subquery is evaluated per report and uses
            // the BudgetYear of that report's plan.
            sql.Append("and p.TaskID =c.BudgetPlanID\n");
            // DATEDIFF counts months from ReportDate to the adjusted month, and <= 0 keeps reports
            // dated in the adjusted month or later. With adjusted month 3, a report in month 5 of
            // the same year gives -2 and is kept, while a report in month 2 gives 1 and is
            // dropped.
            sql.Append("and DATEDIFF( MM, c.ReportDate,convert(varchar,p.BudgetYear)+'-' + convert(varchar,d.Month) + '-01')<=0 \n");
            sql.Append(")\n");
            sql.Append("and b.TaskID = c.TaskID\n");
            sql.Append("and c.LastCommitDateTime >(select LastCommitDateTime from " + DbName + "..Budget_BudgetAdjust  with(nolock) where TaskID = @TaskID)\n");
            sql.Append("and t.TaskID = b.TaskID\n");
            sql.Append("and t.State not in ('Deleted','Rejected','Aborted') group by b.TaskID,c.ExpenseReportNum\n");
            param = new ParameterList();
            // One parameter serves both branches and every subquery that names @TaskID.
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskid);
            dt = new DataTable();
            // There is no fromBPM switch here; this always queries DataSource.
            DataSource.Query(sql.ToString(), param, dt);

            return dt;
        }

        /// <summary>
        /// 更新最后的提交时间
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        internal bool UpdateLastCommitDateTime(int TaskID)
        {
            // getdate() stamps database server time, the same clock that FindAfterSerial compares.
            string sql = "update " + DbName + "..Budget_BudgetAdjust set LastCommitDateTime=getdate() where TaskID=@TaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Execute(sql, param);
            // Returns true only when the ReturnCode from Execute is 100; any other code yields
            // false.
            if (rc.Code == 100)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 更新其他事项的预算流程号
        /// </summary>
        /// <param name="omTaskID"></param>
        /// <param name="budgetTaskID"></param>
        /// <returns></returns>
        public ReturnCode UpdateOtherMatterTaskID(int omTaskID, int budgetTaskID)
        {
            // Points the BPM_OtherMatterFlow row whose TaskID is omTaskID at budgetTaskID and
            // returns the raw ReturnCode.
            string sql = "update " + DbName + "..BPM_OtherMatterFlow set BudgetTaskID=@BudgetTaskID where TaskID=@OtherMatterTaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@BudgetTaskID", SqlDbType.Int, 0, budgetTaskID);
            param.addParameter("@OtherMatterTaskID", SqlDbType.Int, 0, omTaskID);
            return DataSource.Execute(sql, param);
        }

        /// <summary>
        /// 修改其他事项的预算流程任务编号
        /// </summary>
        /// <param name="budgetTaskID"></param>
        /// <returns></returns>
        internal ReturnCode ClearOtherMatterTaskID(int budgetTaskID)
        {
            // Sets BudgetTaskID to -1 on every BPM_OtherMatterFlow row linked to budgetTaskID,
            // which reverses UpdateOtherMatterTaskID. It affects all matching rows, or none if
            // there are none.
            string sql = "update " + DbName + "..BPM_OtherMatterFlow set BudgetTaskID=-1 where BudgetTaskID=@BudgetTaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@BudgetTaskID", SqlDbType.Int, 0, budgetTaskID);
            return DataSource.Execute(sql, param);
        }
    }
}
