/*
 * Reads and writes budget adjustment records and their workflow task data through the data sources
 * inherited from BusinessBase. The read queries join Budget_BudgetAdjust with BPMInstTasks on
 * TaskID, so each row carries the workflow State. RowToObj turns such a row into a
 * BudgetSimulateAdjustDTO. Methods taking fromBPM run the same SQL against either BPMDataSource or
 * DataSource. The other members run stored procedures for deletion and adjustment checks, list
 * later adjustment and expense report forms that touch the same subjects, and stamp or clear task
 * links used by the simulation flow.
 */
using System.Text;
using System.Data;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
	/// <summary>
	/// 预算调整数据访问层
	/// </summary>
	public class BudgetSimulateAdjustDAO:BusinessBase
	{
        private string _dbName;
        public string DbName
        {
            get
            {
                return _dbName;
            }
            set
            {
                _dbName = value;
            }
        }

        /// <summary>
        /// Passes the table name to BusinessBase and fills _dbName before any method builds SQL
        /// with the DbName..Table prefix; assigning DbName afterwards changes the prefix for all
        /// methods except Query.
        /// </summary>
        public BudgetSimulateAdjustDAO()
            : base("Budget_BudgetSimulateAdjust")
        {
            _dbName = BPMUtility.GetDbName(false);
        }

        /// <summary>
        /// 我的申请查询
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        internal DataTable Query(string Condition)
        {
            StringBuilder strSql = new StringBuilder();
            // Prefixes tables with BPMDBSetting.DBName rather than DbName, so changing DbName does
            // not affect this query; FinishAt is selected here so RowToObj can fill
            // ProcessFinishAt.
            strSql.Append("select a.*,t.State,t.FinishAt from " + BPMDBSetting.DBName + "..Budget_BudgetAdjust a,"
                + BPMDBSetting.DBName + "..BPMInstTasks t ");
            strSql.Append("where a.TaskID = t.TaskID ");
            // Condition is appended as it stands right after the join clause, so it must begin
            // with a connector such as "and"; an empty string returns every joined row.
            strSql.Append(Condition);
            strSql.Append(" order by a.TaskID desc");

            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// 根据taskID获得整条记录的DTO
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        internal BudgetSimulateAdjustDTO QueryByTaskID(int taskID, bool fromBPM)
        {
            BudgetSimulateAdjustDTO dto = new BudgetSimulateAdjustDTO();

            StringBuilder strSql = new StringBuilder();
            // Unlike Query, this selects no FinishAt column, so RowToObj leaves ProcessFinishAt at
            // DateTime's default for DTOs read here.
            strSql.Append("select a.*,t.State from " + DbName + "..Budget_BudgetAdjust a,"
                + DbName + "..BPMInstTasks t ");
            strSql.Append("where a.TaskID = t.TaskID");
            strSql.Append(" And a.TaskID=" + taskID);
            strSql.Append(" order by a.TaskID desc");

            DataTable dt = new DataTable();

            // fromBPM only picks the data source; the SQL text is identical either way.
            if (fromBPM)
            {
                BPMDataSource.Query(strSql.ToString(), null, dt);
            }
            else
            {
                DataSource.Query(strSql.ToString(), null, dt);
            }

            // When no row matches, the DTO created above is returned rather than null, so callers
            // see TaskID 0 and null strings.
            if (dt.Rows.Count > 0)
            {
                dto = RowToObj(dt.Rows[0]);
            }

            return dto;
        }

        /// <summary>
        /// 根据DataRow类型获得预算调整DTO
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public BudgetSimulateAdjustDTO RowToObj(DataRow row)
        {
            // Every column read here except FinishAt must exist in the row's table, because the
            // DataRow indexer throws on an unknown column; rows from Query and QueryByTaskID
            // satisfy this through a.* plus t.State.
            BudgetSimulateAdjustDTO dto = new BudgetSimulateAdjustDTO();

            dto.AdjustReason = PublicFuction.CNullToStr(row["AdjustReason"]);
            dto.AdjustType = PublicFuction.CNullToInt(row["AdjustType"]);
            dto.AdjustTypeName = PublicFuction.CNullToStr(row["AdjustTypeName"]);
            dto.ApplyAccount = PublicFuction.CNullToStr(row["ApplyAccount"]);
            dto.ApplyUserName = PublicFuction.CNullToStr(row["ApplyUserName"]);
            dto.ApplyDate = PublicFuction.CNullToDate(row["ApplyDate"]);
            dto.ApplyUserID = PublicFuction.CNullToInt(row["ApplyUserID"]);
            dto.BudgetAdjustNum = PublicFuction.CNullToStr(row["BudgetAdjustNum"]);

            dto.BudgetPlanID = PublicFuction.CNullToInt(row["BudgetPlanID"]);
            dto.BudgetPlanTitle = PublicFuction.CNullToStr(row["BudgetPlanTitle"]);
            dto.BudgetType = PublicFuction.CNullToInt(row["BudgetType"]);
            dto.BudgetTypeName = PublicFuction.CNullToStr(row["BudgetTypeName"]);
            // State is trimmed before matching, so a padded value such as "Running   " still maps;
            // any value not listed below gets an empty display name.
            dto.ProcessState = PublicFuction.CNullToStr(row["State"]).Trim();
            switch (dto.ProcessState)
            {
                case "Approved":
                    dto.ProcessStateName = "已批准";
                    break;
                case "Running":
                    dto.ProcessStateName = "处理中";
                    break;
                case "Rejected":
                    dto.ProcessStateName = "已拒绝";
                    break;
                case "Deleted":
                    dto.ProcessStateName = "已删除";
                    break;
                case "Aborted":
                    dto.ProcessStateName = "已撤销";
                    break;
                default:
                    dto.ProcessStateName = "";
                    break;
            }

            // Only rows from Query carry FinishAt; for other rows ProcessFinishAt keeps DateTime's
            // default.
            if (row.Table.Columns.Contains("FinishAt"))
            {
                dto.ProcessFinishAt = PublicFuction.CNullToDate(row["FinishAt"]);
            }

            dto.DepartmentID = PublicFuction.CNullToStr(row["DepartmentID"]);
            dto.DepartmentName = PublicFuction.CNullToStr(row["DepartmentName"]);
            dto.TaskID = PublicFuction.CNullToInt(row["TaskID"]);
            dto.ModifyData = PublicFuction.CNullToStr(row["ModifyData"]);
            dto.DetailData = PublicFuction.CNullToStr(row["DetailData"]);
            return dto;
        }

        /// <summary>
        /// 删除流程实例
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        internal ReturnCode Delete(int taskID, bool fromBPM)
        {
            // Calls BPM_BudgetProcess_Delete with process type 1 on whichever data source fromBPM
            // selects, and returns the procedure's ReturnCode unchanged.
            ParameterList pl = new ParameterList();
            //处理类型：1仅基本信息，2仅明细，3全部
            pl.addParameter("@process_type", SqlDbType.Int, 0, 1);
            pl.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            if (fromBPM)
            {
                return BPMDataSource.RunProc("BPM_BudgetProcess_Delete", pl);
            }
            else
            {
                return DataSource.RunProc("BPM_BudgetProcess_Delete", pl);
            }
        }

        /// <summary>
        /// SP 模拟调整检查
        /// </summary>
        /// <param name="budgetPlanID">预算年份ID，无控制则传入null</param>
        /// <param name="subjectCode">科目代码</param>
        /// <param name="month">预算月份</param>
        /// <param name="modifyValue">调整金额</param>
        /// <returns></returns>
        internal ReturnCode AdjustDataCheck(string budgetPlanID, string subjectCode, string month, string modifyValue)
        {
            // subjectCode is dereferenced for its length, so it must not be null even though an
            // empty code is allowed; the other values arrive as strings but are declared Int and
            // Decimal for Budget_AdjustDataCheck. This check always runs on DataSource.
            ParameterList pl = new ParameterList();
            //科目代码：可为空，为空则忽略
            pl.addParameter("@SubjectCode", SqlDbType.VarChar, subjectCode.Length + 1, subjectCode);
            //预算月份
            pl.addParameter("@Month", SqlDbType.Int, 0, month);
            //预算计划ID
            pl.addParameter("@BudgetPlanID", SqlDbType.Int, 0, budgetPlanID);
            //调整金额
            pl.addParameter("@ModifyValue", SqlDbType.Decimal, 0, modifyValue);
            return DataSource.RunProc("Budget_AdjustDataCheck", pl);
        }

        /// <summary>
        /// 获取实例结束时间前2步审批信息
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="taskID"></param>
        /// <returns></returns>
        public DataTable GetLast2Step(bool fromBPM, int taskID)
        {
            // Ordering by StepID descending with top 2 returns the two most recent steps, newest
            // first, or fewer rows if the task has fewer steps.
            string strSql = "select top 2 * from " + DbName + "..BPMInstProcSteps where TaskID =  " + taskID + " order by StepID desc";
            DataTable dt = new DataTable();
            if (fromBPM)
            {
                BPMDataSource.Query(strSql, null, dt);
            }
            else
            {
                DataSource.Query(strSql, null, dt);
            }
            return dt;
        }

        /// <summary>
        /// 获取当前流程实例的后续调整单，如果已调整的科目月份上
        /// 之前月份还有正在调整的则算入将来调整的一系，否则忽略
        /// </summary>
        /// <param name="taskid">任务实例ID</param>
        /// <returns></returns>
        internal DataTable FindAfterSerial(int taskid)
        {
            // Returns one row per later form that overlaps this adjustment: adjustment tasks
            // sharing a subject, month and plan, and expense reports sharing a subject and plan in
            // or after the adjusted month. Both halves keep only forms committed after this task
            // and still alive in the workflow.
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("select   b.TaskID,min(b.SubjectCode) as SubjectCode,c.BudgetAdjustNum as ProcessNum,'Adjust'" +
            " as ProcessType from " + DbName + "..Budget_BudgetAdjustDetail b, " + DbName + "..Budget_BudgetAdjust c," + DbName + "..BPMInstTasks t \n");
            // Keys are compared as joined strings; subject 6601, month 3, plan 12 becomes
            // "6601|3|12", so a detail row matches only when all three parts equal one of this
            // task's detail keys.
            sbSql.Append("where  b.SubjectCode + '|' + convert(varchar,b.Month) + '|' + convert(varchar,c.BudgetPlanID) in (\n");
            sbSql.Append("select  d.SubjectCode + '|' + convert(varchar,d.Month) + '|' + convert(varchar,e.BudgetPlanID) \n");
            sbSql.Append("from " + DbName + "..Budget_BudgetAdjustDetail d, " + DbName + "..Budget_BudgetAdjust e \n");
            sbSql.Append("where d.TaskID = @TaskID and d.TaskID = e.TaskID\n");
            sbSql.Append(")\n");
            sbSql.Append("and b.TaskID = c.TaskID\n");
            // Only forms whose LastCommitDateTime is later than this task's count; if @TaskID has
            // no Budget_BudgetAdjust row, the comparison is against NULL and no row qualifies.
            sbSql.Append("and c.LastCommitDateTime >(select LastCommitDateTime from " + DbName + "..Budget_BudgetAdjust where TaskID = @TaskID)\n");
            sbSql.Append("and t.TaskID = b.TaskID\n");
            // Grouping by task and form number collapses several detail rows into one row per
            // form, reporting the smallest subject code.
            sbSql.Append("and t.State not in ('Deleted','Rejected','Aborted') group by b.TaskID,c.BudgetAdjustNum\n");
            // union all keeps both result sets as they are; the ProcessType literal tells
            // adjustment rows ('Adjust') from expense report rows ('Report').
            sbSql.Append("union all \n");
            sbSql.Append("\n");
            sbSql.Append("select b.TaskID,min(b.SubjectCode),c.ExpenseReportNum as" +
            " ProcessNum,'Report' as ProcessType from " + DbName + "..Budget_ExpenseReportDetail b, " + DbName + "..Budget_ExpenseReport c," + DbName + "..BPMInstTasks t\n");
            // Expense reports are matched on subject and plan only; the month condition is applied
            // inside the subquery instead.
            sbSql.Append("where  b.SubjectCode  + '|' + convert(varchar,c.BudgetPlanID) in (\n");
            sbSql.Append("select  d.SubjectCode + '|' + convert(varchar,e.BudgetPlanID) \n");
            sbSql.Append("from " + DbName + "..Budget_BudgetAdjustDetail d, " + DbName + "..Budget_BudgetAdjust e," + DbName + "..Budget_BudgetPlan p \n");
            sbSql.Append("where d.TaskID = @TaskID and d.TaskID = e.TaskID\n");
            // The subquery refers to the outer report c, tying plan p to that report's
            // BudgetPlanID so BudgetYear comes from the report's plan.
            sbSql.Append("and p.TaskID =c.BudgetPlanID\n");
            // DATEDIFF counts months from ReportDate to the first day of the adjusted month and
            // must be zero or less. For month 3 of the plan year, a report in month 4 gives -1 and
            // qualifies, while a report in month 2 gives 1 and is excluded.
            sbSql.Append("and DATEDIFF( MM, c.ReportDate,convert(varchar,p.BudgetYear)+'-' + convert(varchar,d.Month) + '-01')<=0\n");
            sbSql.Append(")\n");
            sbSql.Append("and b.TaskID = c.TaskID\n");
            sbSql.Append("and c.LastCommitDateTime >(select LastCommitDateTime from " + DbName + "..Budget_BudgetAdjust where TaskID = @TaskID)\n");
            sbSql.Append("and t.TaskID = b.TaskID\n");
            sbSql.Append("and t.State not in ('Deleted','Rejected','Aborted') group by b.TaskID,c.ExpenseReportNum\n");
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, taskid);
            DataTable dt = new DataTable();
            // Runs on DataSource only; the single @TaskID parameter feeds every subquery in both
            // halves.
            DataSource.Query(sbSql.ToString(), pl, dt);
            return dt;
        }

        /// <summary>
        /// 调整模拟操作历史更新当前时间戳
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        internal bool UpdateLastCommitDateTime(int TaskID)
        {
            // Stamps the database server's current time; FindAfterSerial compares forms against
            // this stamp to decide which ones count as later.
            string strSql = "update " + DbName + "..Budget_BudgetAdjust set LastCommitDateTime=getdate() where TaskID=@TaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Execute(strSql, pl);
            // Only return code 100 counts as success; every other code yields false.
            if (rc.Code == 100)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 跟新费用报销单表预算任务实例ID
        /// </summary>
        /// <param name="omTaskID"></param>
        /// <param name="budgetTaskID"></param>
        /// <returns></returns>
        public ReturnCode UpdateOtherMatterTaskID(int omTaskID, int budgetTaskID)
        {
            // Writes budgetTaskID into the BPM_OtherMatterFlow row identified by omTaskID and
            // returns the data layer's ReturnCode without interpreting it.
            string strSql = "update " + DbName + "..BPM_OtherMatterFlow set BudgetTaskID=@BudgetTaskID where TaskID=@OtherMatterTaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@BudgetTaskID", SqlDbType.Int, 0, budgetTaskID);
            pl.addParameter("@OtherMatterTaskID", SqlDbType.Int, 0, omTaskID);
            return DataSource.Execute(strSql, pl);
        }

        /// <summary>
        /// 清空费用报销单预算实例ID，防止进行预算调整模拟时业务单实际对应的报销单选择错误
        /// </summary>
        /// <param name="budgetTaskID"></param>
        /// <returns></returns>
        internal ReturnCode ClearOtherMatterTaskID(int budgetTaskID)
        {
            // Writes -1 to every BPM_OtherMatterFlow row currently linked to this budget task, so
            // none of them keeps pointing at it.
            string strSql = "update " + DbName + "..BPM_OtherMatterFlow set BudgetTaskID=-1 where BudgetTaskID=@BudgetTaskID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@BudgetTaskID", SqlDbType.Int, 0, budgetTaskID);
            return DataSource.Execute(strSql, pl);
        }
    }
}
