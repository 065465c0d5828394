/*
 * Reads and updates expense-report rows in the Budget_ExpenseReport table, together with their
 * workflow task and step rows in BPMInstTasks and BPMInstProcSteps, and hands back DataTables,
 * DTOs or ReturnCodes. Most queries are SQL text built by string concatenation, with table names
 * qualified by a database-name prefix and user values passed through a ParameterList. Several
 * methods take a fromBPM flag that decides whether the command runs on BPMDataSource or on
 * DataSource. Workflow transitions go to one stored procedure with different @action values. Rows
 * from Query, findByCondition and QueryByTaskID become BudgetExpenseReportDTO objects through
 * RowToObj.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using COSystemLib;
using COSystemLib.Base;
using System.Data;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    /// <summary>
    /// Data-access class for expense reports. The base constructor receives the table name, and the
    /// DataSource, BPMDataSource and RunProc/Query/Execute helpers used below come from
    /// BusinessBase.
    /// </summary>
    public class BudgetExpenseReportDAO : BusinessBase
    {
        /// <summary>
        /// Database name put in front of "..TableName" (default schema) in most queries here;
        /// findByCondition, Query, QueryPayeeInfo and GetSubjectList use BPMDBSetting.DBName
        /// instead.
        /// </summary>
        private string _dbName;
        public string DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }

        public BudgetExpenseReportDAO()
            : base("Budget_ExpenseReport")
        {
            // Fills the prefix once per instance from BPMUtility.GetDbName(false); code that sets
            // DbName later changes every query that uses the field.
            _dbName = BPMUtility.GetDbName(false);
        }
        /// <summary>
        /// Wraps findByCondition with a parameterised TaskID filter, so the result has zero or more
        /// rows for that task with the task State attached.
        /// </summary>
        public DataTable findByTaskID(int taskID)
        {
            string condition = " a.TaskID =@TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, taskID);
            return findByCondition(condition, param);
        }
        /// <summary>
        /// The condition text is appended verbatim after " and ", so it must be a valid SQL
        /// predicate that uses the "a" and "t" aliases. Values should go into param rather than
        /// into the text. An empty or null condition returns every report.
        /// </summary>
        public DataTable findByCondition(string condition, ParameterList param)
        {
            // A left join keeps reports that have no BPMInstTasks row; for those, State comes back
            // as DBNull. The "where 1=1" lets the optional condition always start with "and".
            string oql = "select a.*,t.State from " + BPMDBSetting.DBName
                + "..Budget_ExpenseReport a \r\n left join " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBName + "..BPMInstTasks t on t.TaskID = a.TaskID \r\n where 1=1 ";
            if (!string.IsNullOrEmpty(condition))
            {
                oql = oql + " and " + condition;
            }

            DataTable dt = new DataTable();
            DataSource.Query(oql, param, dt);
            return dt;
        }

        internal ReturnCode ExpenseReportCancel(int taskID, bool fromBPM)
        {
            ParameterList rpl = new ParameterList();
            rpl.addParameter("@action", SqlDbType.Int, 0, 2);
            rpl.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            if (fromBPM)
            {
                return BPMDataSource.RunProc("BPM_Budget_ExpenseReport", rpl);
            }
            else {
                return DataSource.RunProc("BPM_Budget_ExpenseReport", rpl);
            }
        }

        internal ReturnCode ExpenseReportStart(int taskID)
        {
            ParameterList rpl = new ParameterList();
            rpl.addParameter("@action", SqlDbType.Int, 0, 0);
            rpl.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            return DataSource.RunProc("BPM_Budget_ExpenseReport", rpl);
        }

        internal ReturnCode ExpenseReportStartAgain(int taskID)
        {
            ParameterList rpl = new ParameterList();
            rpl.addParameter("@action", SqlDbType.Int, 0, -1);
            rpl.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            return DataSource.RunProc("BPM_Budget_ExpenseReport", rpl);
        }

        internal ReturnCode ExpenseReportComplete(int taskID, bool fromBPM)
        {
            ParameterList rpl = new ParameterList();
            rpl.addParameter("@action", SqlDbType.Int, 0, 1);
            rpl.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            if (fromBPM)
            {
                return BPMDataSource.RunProc("BPM_Budget_ExpenseReport", rpl);
            }
            else {
                return DataSource.RunProc("BPM_Budget_ExpenseReport", rpl);
            }
        }
        internal ReturnCode ExpenseReportDelete(int taskID)
        {
            ParameterList rpl = new ParameterList();
            rpl.addParameter("@action", SqlDbType.Int, 0, 3);
            rpl.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            return DataSource.RunProc("BPM_Budget_ExpenseReport", rpl);
        }

        /// <summary>
        /// Shortcut with no row limit and no parameters, so Condition must not refer to any @
        /// parameter.
        /// </summary>
        internal DataTable Query(string Condition)
        {
            return Query(Condition, 0, null);
        }

        /// <summary>
        /// Condition is appended straight after "t.State&lt;&gt;'Deleted' ", so it has to begin
        /// with its own " and ..." or be empty. The comma join with BPMInstTasks drops reports that
        /// have no task row, and deleted tasks are excluded. Rows come newest TaskID first.
        /// </summary>
        internal DataTable Query(string Condition, int topCount, ParameterList param)
        {
            StringBuilder strSql = new StringBuilder();
            // A topCount of zero or less gives no TOP clause; for example, 20 gives "select  top
            // 20 a.*...".
            string strTopCount = topCount > 0 ? " top " + topCount : " ";
            // This query also selects t.FinishAt, which RowToObj reads only when the column is
            // present.
            strSql.Append("select " + strTopCount + " a.*,t.State,t.FinishAt from " + BPMDBSetting.DBName + "..Budget_ExpenseReport a," + BPMDBSetting.DBName + "..BPMInstTasks t ");
            strSql.Append("where a.TaskID = t.TaskID and t.State<>'Deleted' ");
            strSql.Append(Condition);
            strSql.Append(" order by a.TaskID desc");
            DataTable dtBudgetExpenseReport = new DataTable();
            DataSource.Query(strSql.ToString(), param, dtBudgetExpenseReport);
            return dtBudgetExpenseReport;
        }

        /// <summary>
        /// Maps one joined row to a DTO. The row must contain every Budget_ExpenseReport column
        /// named here plus State. CNullTo* helpers turn DBNull into the type's empty value.
        /// </summary>
        internal BudgetExpenseReportDTO RowToObj(DataRow row)
        {
            BudgetExpenseReportDTO dto = new BudgetExpenseReportDTO();
            dto.BudgetPlanID = PublicFuction.CNullToInt(row["BudgetPlanID"]);
            dto.DepartmentID = PublicFuction.CNullToStr(row["DepartmentID"]);
            dto.DepartmentName = PublicFuction.CNullToStr(row["DepartmentName"]);
            dto.ExpenseReportNum = PublicFuction.CNullToStr(row["ExpenseReportNum"]);
            dto.ExpenseType = PublicFuction.CNullToInt(row["ExpenseType"]);
            dto.ExpenseTypeName = PublicFuction.CNullToStr(row["ExpenseTypeName"]);
            dto.HandleAccount = PublicFuction.CNullToStr(row["HandleAccount"]);
            dto.HandlePerson = PublicFuction.CNullToStr(row["HandlePerson"]);
            dto.PayType = PublicFuction.CNullToStr(row["PayType"]);
            dto.ReportAccount = PublicFuction.CNullToStr(row["ReportAccount"]);
            dto.ReportDate = PublicFuction.CNullToStr(row["ReportDate"]);
            dto.ReportData = PublicFuction.CNullToStr(row["ReportData"]);
            dto.ReportReason = PublicFuction.CNullToStr(row["ReportReason"]);
            dto.ReportType = PublicFuction.CNullToInt(row["ReportType"]);
            dto.ReportTypeName = PublicFuction.CNullToStr(row["ReportTypeName"]);
            dto.ReportUserID = PublicFuction.CNullToInt(row["ReportUserID"]);
            dto.ReportUserName = PublicFuction.CNullToStr(row["ReportUserName"]);
            // State is trimmed before the switch, so a value padded with trailing spaces still
            // matches a case label below.
            dto.ProcessState = PublicFuction.CNullToStr(row["State"]).Trim();
            // An empty or null PayDate gets the fixed default date written here instead of being
            // converted, so ProcessFinishAt and PayDate callers never see DBNull.
            dto.PayDate = PublicFuction.CNullToStr(row["PayDate"]) == "" ? PublicFuction.CNullToDate("1900-01-01") : PublicFuction.CNullToDate(row["PayDate"]);
            // Turns the workflow state into a Chinese display label. Any other state, including an
            // empty one from a report with no task row, gives an empty label.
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
            // Only Query(string, int, ParameterList) selects FinishAt. Rows from findByCondition
            // and QueryByTaskID skip this step and leave ProcessFinishAt at its default.
            if (row.Table.Columns.Contains("FinishAt"))
            {
                dto.ProcessFinishAt = PublicFuction.CNullToDate(row["FinishAt"]);
            }
            dto.DepartmentID = PublicFuction.CNullToStr(row["DepartmentID"]);
            dto.DepartmentName = PublicFuction.CNullToStr(row["DepartmentName"]);
            dto.TaskID = PublicFuction.CNullToInt(row["TaskID"]);
            dto.TotalMoney = PublicFuction.CNullToDec(row["TotalMoney"]);
            dto.DetailData = PublicFuction.CNullToStr(row["DetailData"]);
            dto.PurchasePlanID = PublicFuction.CNullToInt(row["PurchasePlanID"]);
            return dto;
        }
        internal ReturnCode Delete(int TaskID, bool fromBPM)
        {
            ParameterList rpl = new ParameterList();
            rpl.addParameter("@process_type", SqlDbType.Int, 0, 2);
            rpl.addParameter("@task_id", SqlDbType.Int, 0, TaskID);
            if (fromBPM)
            {
                return BPMDataSource.RunProc("BPM_BudgetProcess_Delete", rpl);
            }
            else {
                return DataSource.RunProc("BPM_BudgetProcess_Delete", rpl);
            }
        }

        /// <summary>
        /// 获取费用报销单最后一步审批人
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        internal DataTable GetLastStepHanderAccount(int TaskID)
        {
            // Takes the human step with the highest StepID of a task whose state is Approved. For
            // a task that is not Approved, or does not exist, the table is empty, so callers must
            // check Rows.Count.
            string oql = "select top 1 s.OwnerAccount,s.HandlerAccount from " + DbName + "..BPMInstProcSteps s," + DbName + "..BPMInstTasks t where s.TaskID = t.TaskID"
+ " and t.State='Approved' and s.TaskID=@TaskID and s.HumanStep=1 order by StepID desc";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            DataSource.Query(oql, param, dt);
            return dt;

        }

        /// <summary>
        /// 撤销到审批人
        /// </summary>
        /// <param name="TaskID">表单TaskID</param>
        /// <param name="recordList">补充预算表体数据集合</param>
        /// <param name="planID">预算ID</param>
        /// <returns></returns>
        internal bool CancelToLastStep(int TaskID, List<Hashtable> recordList, string planID)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            param.addParameter("@PlanID", SqlDbType.VarChar, 0, planID);
            StringBuilder sql_update = new StringBuilder();
            sql_update.Append("if exists(select 1 from " + DbName + "..BPMInstTasks where TaskID = @TaskID and State='Approved') \n");
            sql_update.Append("begin\n");
            //更新预算数据
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable temp = recordList[i];
                string ss = temp["SubjectCode"].ToString();
                temp.Remove("SubjectCode");
                temp.Remove("BudgetPlanID");
                IDictionaryEnumerator records = temp.GetEnumerator();
                sql_update.Append("update " + DbName + "..Budget_BudgetDetail").Append(" set");
                int j = 0;
                while (records.MoveNext())
                {
                    // The parameter names combine the record index and the key index, so they stay
                    // unique across the whole batch. For example, the second key of the first
                    // record becomes @Value0_1.
                    string valueName = "@Value" + i + "_" + j++;
                    param.addParameter(valueName, SqlDbType.VarChar, 0, records.Value.ToString());
                    // Each key is used twice, with its "ReportMoney" part renamed. Worked example:
                    // key ReportMoney3 with value 500 becomes "[ReportingFreeze3]+=@Value0_0,
                    // [MoneyReal3]-=@Value0_0", which moves 500 back from real spending into the
                    // frozen amount.
                    string newKey = records.Key.ToString().Replace("ReportMoney", "ReportingFreeze");
                    sql_update.Append("\n [" + newKey + "]+=");
                    sql_update.Append(valueName + ",");
                    string newKey2 = records.Key.ToString().Replace("ReportMoney", "MoneyReal");
                    sql_update.Append("\n [" + newKey2 + "]-=");
                    sql_update.Append(valueName + ",");
                }
                // Drops the comma left after the last "-=@Value..." so the SET list ends cleanly
                // before WHERE.
                sql_update.Remove(sql_update.Length - 1, 1);
                sql_update.Append(" where BudgetPlanID=").Append("@PlanID");
                param.addParameter("@SubjectCode" + i, SqlDbType.VarChar, 0, ss);
                sql_update.Append(" and SubjectCode=").Append("@SubjectCode" + i).Append(" ");
            }
            // After the budget rows, the task is set back to a running state with FinishAt
            // cleared, and the step named '结束' is deleted.
            sql_update.Append("update " + DbName + "..BPMInstTasks set FinishAt = null ,State = 'Running  ' where TaskID = @TaskID\n");
            sql_update.Append("delete " + DbName + "..BPMInstProcSteps where TaskID = @TaskID and NodeName ='结束'\n");
            // The subquery picks the same highest-StepID human step that GetLastStepHanderAccount
            // reads. Clearing its FinishAt, handler and comments reopens that step for its
            // approver.
            sql_update.Append("	update " + DbName + "..BPMInstProcSteps set FinishAt = null, HandlerAccount = null,Comments='' ");
            sql_update.Append("	where TaskID = @TaskID and StepID in(");
            sql_update.Append("	select top 1 s.StepID from " + DbName + "..BPMInstProcSteps s," + DbName + "..BPMInstTasks t");
            sql_update.Append(" where s.TaskID = t.TaskID and s.TaskID=@TaskID and s.HumanStep=1 order by StepID desc)");
            sql_update.Append(" end");
            ReturnCode rc = DataSource.Execute(sql_update.ToString(), param);
            if (rc.Code == 100)
            { return true; }
            else { return false; }
        }

        /// <summary>
        /// Loads one report by task id, with no filter on Deleted state. When no row matches, it
        /// returns a new empty DTO rather than null, so callers can test TaskID for 0.
        /// </summary>
        internal BudgetExpenseReportDTO QueryByTaskID(int taskID, bool fromBPM)
        {
            BudgetExpenseReportDTO budgetExpenseReportDTO = new BudgetExpenseReportDTO();
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select a.*,t.State from " + DbName + "..Budget_ExpenseReport a," + DbName + "..BPMInstTasks t ");
            strSql.Append("where a.TaskID = t.TaskID");
            // The integer taskID is written into the SQL text, so the command is sent with a null
            // parameter list.
            strSql.Append(" And a.TaskID=" + taskID);
            strSql.Append(" order by a.TaskID desc");
            DataTable dtBudgetExpenseReport = new DataTable();
            if (fromBPM)
            {
                BPMDataSource.Query(strSql.ToString(), null, dtBudgetExpenseReport);
            }
            else {
                DataSource.Query(strSql.ToString(), null, dtBudgetExpenseReport);
            }
            if (dtBudgetExpenseReport.Rows.Count > 0)
            {
                budgetExpenseReportDTO = this.RowToObj(dtBudgetExpenseReport.Rows[0]);
            }
            return budgetExpenseReportDTO;
        }

        /// <summary>
        /// 增加筛选科目参数
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="DepartmentID"></param>
        /// <param name="code"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        internal DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID)
        {
            string oql = " declare @ManageDepartmentsID varchar(max) select  @ManageDepartmentsID = ManageDepartmentsID from System_UserPermission where UserID=@UserID select erd.SubjectCode,erd.SubjectName,erd.ExpenseDetail,erd.ReportMoney,er.DepartmentID,er.DepartmentName, ";
            oql += " CONVERT(varchar(100), er.LastCommitDateTime, 23) as LastCommitDateTime,er.ReportDate,er.ExpenseReportNum,t.Description from " + DbName + "..Budget_ExpenseReportDetail erd ";
            oql += " Left Join Wygl_Charge_UfidaSubject u on u.SubjectCode = erd.SubjectCode and u.OnYear = ''" +
                " Left Join " + DbName + "..Budget_ExpenseReport er on er.TaskID = erd.TaskID, " + DbName + "..BPMInstTasks t,System_UserDepartmentRight udr " +
                " where ((@DepartmentID='' and (er.DepartmentID like 'ObtelixOU://'+ convert(varchar,udr.DepartmentID)+'-%' and udr.UserID=@UserID)) " +
                "or (udr.UserID=@UserID and  convert(varchar,udr.DepartmentID) = @DepartmentID ) " +
                "and charindex('ObtelixOU://' + convert(varchar,udr.DepartmentID) + '-',er.DepartmentID)>0)" +
                " and Convert(datetime,er.ReportDate)>=@BeginDate and Convert(datetime,er.ReportDate)<=@EndDate" +
                " and t.TaskID = er.TaskID and t.State='Approved' and (charindex('''' + erd.SubjectCode + '''',@Code)>0 or @Code='' or erd.SubjectCode=@Code) " +
                " order by er.ReportDate,er.ExpenseReportNum,u.ID";
            ParameterList param = new ParameterList();
            param.addParameter("@DepartmentID", SqlDbType.VarChar, 0, DepartmentID);
            param.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            param.addParameter("@BeginDate", SqlDbType.DateTime, 0, BeginDate);
            param.addParameter("@EndDate", SqlDbType.DateTime, 0, EndDate);
            // The parameter size comes from code.Length, so code must not be null.
            param.addParameter("@Code", SqlDbType.VarChar, code.Length + 1, code);
            DataTable dt = new DataTable();
            DataSource.Query(oql, param, dt);
            return dt;
        }

        /// <summary>
        /// 获取各部门费用报销单信息 增加筛选科目参数
        /// </summary>
        /// <param name="BeginDate">开始日期</param>
        /// <param name="EndDate">截至日期</param>
        /// <param name="DepartmentID">部门ID</param>
        /// <param name="code">科目编码</param>
        /// <param name="UserID">用户ID</param>
        /// <param name="ProcessStatusList">单据状态</param>
        /// <param name="ApproveStartDate">审批开始日期</param>
        /// <param name="ApproveEndDate">审批截至日期</param>
        /// <param name="PayStartDate">付款开始日期</param>
        /// <param name="PayEndDate">付款截至日期</param>
        /// <returns></returns>
        internal DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID, string ProcessStatusList, string ApproveStartDate = "", string ApproveEndDate = "", string PayStartDate = "", string PayEndDate = "")
        {
            string oql = " declare @ManageDepartmentsID varchar(max) select  @ManageDepartmentsID = ManageDepartmentsID from System_UserPermission where UserID=@UserID select erd.SubjectCode,erd.SubjectName,erd.ExpenseDetail,erd.ReportMoney," +
                " case when bp.TaskID>0 then bp.DepartmentID else er.DepartmentID end DepartmentID, " +
                " case when bp.TaskID>0 then bp.DepartmentName else er.DepartmentName end DepartmentName, " +
                " CONVERT(varchar(100), er.LastCommitDateTime, 23) as LastCommitDateTime,er.ReportDate,er.ExpenseReportNum," +
                " er.PayDate, CASE   WHEN er.PayType='1' THEN '转账' WHEN er.PayType='2' THEN '现金' WHEN er.PayType='3' THEN '支付宝'WHEN er.PayType='4' THEN '微信'WHEN er.PayType='5' THEN '费用冲抵' END AS PayType,er.Payee,er.BankAccount,er.BankName,er.ReportUserName,t.Description from " + DbName + "..Budget_ExpenseReportDetail erd " +
                " with(nolock) " +
                " Left join " + DbName + "..Budget_BudgetPlan bp with(nolock) on erd.BudgetPlanID=bp.TaskID " +
                " Left Join Wygl_Charge_UfidaSubject u with(nolock) on u.SubjectCode = erd.SubjectCode and u.OnYear = ''" +
                " Left Join " + DbName + "..Budget_ExpenseReport er with(nolock) on er.TaskID = erd.TaskID, " + DbName + "..BPMInstTasks t,System_UserDepartmentRight udr " +

                " where ((@DepartmentID='' and (er.DepartmentID like 'ObtelixOU://'+ convert(varchar,udr.DepartmentID)+'-%' and udr.UserID=@UserID)) " +
                "or (udr.UserID=@UserID and  convert(varchar,udr.DepartmentID) = @DepartmentID ) " +
                "and charindex('ObtelixOU://' + convert(varchar,udr.DepartmentID) + '-',er.DepartmentID)>0)" +
                " and Convert(datetime,er.ReportDate)>=@BeginDate and Convert(datetime,er.ReportDate)<=@EndDate" +
                " and t.TaskID = er.TaskID ";
            // "Approved" or "Running" restrict the result to that state. Any other value,
            // including null or empty, keeps both.
            if (ProcessStatusList == "Approved")
            {
                oql += " and t.State in ('Approved')";
            }
            else if (ProcessStatusList == "Running")
            {
                oql += " and t.State in ('Running')";

            }
            else
            {
                oql += " and t.State in ('Approved','Running')";
            }

            if (!string.IsNullOrEmpty(ApproveStartDate))
            {
                oql = oql + " and t.FinishAt >= @ApproveStartDate";
            }
            if (!string.IsNullOrEmpty(ApproveEndDate))
            {
                // Using "< DATEADD(DAY,1, end)" makes the end date cover the whole day. FinishAt
                // values at any time on the end date pass, and midnight of the next day does not.
                // The same rule applies to PayEndDate.
                oql = oql + " and t.FinishAt < DATEADD(DAY,1, @ApproveEndDate)";
            }
            if (!string.IsNullOrEmpty(PayStartDate))
            {
                oql = oql + " and er.PayDate >= @PayStartDate";
            }
            if (!string.IsNullOrEmpty(PayEndDate))
            {
                oql = oql + " and er.PayDate < DATEADD(DAY,1, @PayEndDate)";
            }

            oql += " and (charindex('''' + erd.SubjectCode + '''',@Code)>0 or @Code='' or erd.SubjectCode=@Code) " +
                " order by er.ReportDate,er.ExpenseReportNum,u.ID";
            ParameterList param = new ParameterList();
            param.addParameter("@DepartmentID", SqlDbType.VarChar, 0, DepartmentID);
            param.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            param.addParameter("@BeginDate", SqlDbType.DateTime, 0, BeginDate);
            param.addParameter("@EndDate", SqlDbType.DateTime, 0, EndDate);
            param.addParameter("@Code", SqlDbType.VarChar, code.Length + 1, code);
            if (!string.IsNullOrEmpty(ApproveStartDate))
            {
                // These date parameters are sent as VarChar and converted by SQL Server when
                // compared with FinishAt and PayDate.
                param.addParameter("@ApproveStartDate", SqlDbType.VarChar, 0, ApproveStartDate);
            }
            if (!string.IsNullOrEmpty(ApproveEndDate))
            {
                param.addParameter("@ApproveEndDate", SqlDbType.VarChar, 0, ApproveEndDate);
            }
            if (!string.IsNullOrEmpty(PayStartDate))
            {
                param.addParameter("@PayStartDate", SqlDbType.VarChar, 0, PayStartDate);
            }
            if (!string.IsNullOrEmpty(PayEndDate))
            {
                param.addParameter("@PayEndDate", SqlDbType.VarChar, 0, PayEndDate);
            }
            DataTable dt = new DataTable();
            DataSource.Query(oql, param, dt);
            return dt;
        }

        /// <summary>
        /// Finds later documents that touch the same (SubjectCode, BudgetPlanID) pairs as this
        /// report. The first branch returns budget adjustments and the second other expense
        /// reports; each is committed after this report's LastCommitDateTime and not Deleted,
        /// Rejected or Aborted.
        /// </summary>
        internal DataTable FindAfterSerial(int taskid)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select  b.TaskID,min(b.SubjectCode) as SubjectCode,c.BudgetAdjustNum as ProcessNum,'Adjust' as ProcessType from "
                + DbName + "..Budget_BudgetAdjustDetail b, " + DbName + "..Budget_BudgetAdjust c,"
                + DbName + "..BPMInstTasks t ");
            // The pairs are compared as joined strings such as "6601|42", which is the subject
            // code, "|" and the plan id.
            strSql.Append(" where  b.SubjectCode  + '|' + convert(varchar,c.BudgetPlanID) in ( ");
            strSql.Append(" select  d.SubjectCode + '|' + convert(varchar,e.BudgetPlanID)  ");
            strSql.Append(" from " + DbName + "..Budget_ExpenseReportDetail d, "
            + DbName + "..Budget_ExpenseReport e  ");
            strSql.Append(" where d.TaskID = @TaskID and d.TaskID = e.TaskID ");
            // Only adjustment lines whose Month is no later than the month of this report's
            // ReportDate count. The report branch has no month limit.
            strSql.Append(" and b.Month<= Month(e.ReportDate) ");
            strSql.Append(" ) ");
            strSql.Append(" and b.TaskID = c.TaskID ");
            // The comparison is strict, so the report never matches itself. If this report's
            // LastCommitDateTime is NULL, the comparison is unknown and neither branch returns
            // rows.
            strSql.Append(" and c.LastCommitDateTime >(select LastCommitDateTime from " +
            DbName + "..Budget_ExpenseReport where TaskID = @TaskID) ");
            strSql.Append(" and t.TaskID = b.TaskID ");
            // Grouping gives one row per document with its lowest matching subject code. The union
            // all keeps both kinds, labelled by ProcessType.
            strSql.Append(" and t.State not in ('Deleted','Rejected','Aborted') group by b.TaskID,c.BudgetAdjustNum");
            strSql.Append(" union all  ");
            strSql.Append(" select b.TaskID,min(b.SubjectCode),c.ExpenseReportNum as ProcessNum,'Report' as ProcessType from "
                + DbName + "..Budget_ExpenseReportDetail b, " + DbName + "..Budget_ExpenseReport c,"
                + DbName + "..BPMInstTasks t ");
            strSql.Append(" where  b.SubjectCode  + '|' + convert(varchar,c.BudgetPlanID) in ( ");
            strSql.Append(" select  d.SubjectCode + '|' + convert(varchar,e.BudgetPlanID)  ");
            strSql.Append(" from " + DbName + "..Budget_ExpenseReportDetail d, "
            + DbName + "..Budget_ExpenseReport e  ");
            strSql.Append(" where d.TaskID = @TaskID and d.TaskID = e.TaskID ");
            strSql.Append(" ) ");
            strSql.Append(" and b.TaskID = c.TaskID ");
            strSql.Append(" and c.LastCommitDateTime >(select LastCommitDateTime from " +
            DbName + "..Budget_ExpenseReport where TaskID = @TaskID) ");
            strSql.Append(" and t.TaskID = b.TaskID ");
            strSql.Append(" and t.State not in ('Deleted','Rejected','Aborted')" +
                "  group by b.TaskID,c.ExpenseReportNum");
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskid);
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), param, dt);
            return dt;
        }


        /// <summary>
        /// 更新费用报销时间（用以判断预算调整与预算使用的顺序）
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        internal bool UpdateLastCommitDateTime(int TaskID)
        {
            string oql = "update " + DbName + "..Budget_ExpenseReport set LastCommitDateTime=getdate() where TaskID=@TaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Execute(oql, param);
            if (rc.Code == 100)
            { return true; }
            else
            { return false; }
        }
        /// <summary>
        /// Writes PayDate as text for the given task and returns the raw ReturnCode instead of a
        /// bool.
        /// </summary>
        public ReturnCode ChangePayDate(string TaskID, string PayDate)
        {
            string oql = "update " + DbName + "..Budget_ExpenseReport set PayDate=@PayDate where TaskID=@TaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            param.addParameter("@PayDate", SqlDbType.VarChar, 0, PayDate);
            DataTable dt = new DataTable();
            return DataSource.Execute(oql, param);
        }
        /// <summary>
        /// Returns up to 10 distinct payee, bank and account combinations already used by this
        /// handle account, for autocomplete. The column to search is fieldName and the search text
        /// is fieldValue.
        /// </summary>
        internal DataTable QueryPayeeInfo(string handleAccount, string fieldName, string fieldValue)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@HandleAccount", System.Data.SqlDbType.NVarChar, 50, handleAccount);
            param.addParameter("@FieldName", System.Data.SqlDbType.NVarChar, 100, fieldValue);
            StringBuilder strSql = new StringBuilder();
            strSql.Append("SELECT distinct TOP 10  a.BankAccount,a.BankName,a.Payee FROM " + BPMDBSetting.DBName + "..Budget_ExpenseReport a");
            // The column name is put into the SQL in brackets, with any "]" doubled so it stays
            // one identifier. Prefix search is "like value%", and an empty value matches every row
            // for the account.
            strSql.Append(" where a.HandleAccount=@HandleAccount and ( a.[" + (fieldName ?? "").Replace("]", "]]") + "] like @FieldName+'%' or @FieldName='' ) ");
            strSql.Append(" order by a.BankAccount desc");
            DataTable dtBudgetExpenseReport = new DataTable();
            DataSource.Query(strSql.ToString(), param, dtBudgetExpenseReport);
            return dtBudgetExpenseReport;
        }
        /// <summary>
        /// Searches approved budget plans for one year that belong to departments the current user
        /// holds a right to. It also derives a DepartmentKind per plan. ReportType and the caller's
        /// DepartmentKind choose an extra department filter.
        /// </summary>
        internal DataTable BudgetPlanSearch(Hashtable ht)
        {
            string BudgetYear = PublicFuction.CNullToStr(ht["BudgetYear"]);
            string BudgetTitle = PublicFuction.CNullToStr(ht["BudgetTitle"]);
            string DepartmentName = PublicFuction.CNullToStr(ht["DepartmentName"]);
            string DepartmentKind = PublicFuction.CNullToStr(ht["DepartmentKind"]);
            string ReportType = PublicFuction.CNullToStr(ht["ReportType"]);
            string NSDepartmentID = PublicFuction.CNullToStr(ht["NSDepartmentID"]);

            DataTable dt = new DataTable();

            ParameterList param = new ParameterList();
            // Only the first four characters of BudgetYear are used, so the value must be at least
            // four characters long.
            param.addParameter("@BudgetYear", SqlDbType.VarChar, 0, BudgetYear.Substring(0, 4));

            // DepartmentKind is 2 for KindID 1, 1 for KindID 3 with TypeID 0 or 1, and 0
            // otherwise.
            string sql = "select a.*,case when c.KindID = 1 then 2 when c.KindID = 3 and c.TypeID in (0,1) then 1 else 0 end as DepartmentKind " + "\r\n" +
                            "from " + DbName + "..Budget_BudgetPlan a  " + "\r\n" +
                            "inner join " + DbName + "..BPMInstTasks b on a.TaskID = b.TaskID " + "\r\n" +
                            "left join System_Department c on c.DepartmentID = substring(a.DepartmentID,13,charindex('-',a.DepartmentID) -13) " + "\r\n" +
                            "inner join System_UserDepartmentRight D WITH(NOLOCK) on D.DepartmentID=substring(a.DepartmentID,13,charindex('-',a.DepartmentID) -13) and D.UserID='" + COSystemLib.Ado.SystemUsers.UserID + "' " + "\r\n" +
                            "where b.State = 'Approved' and charindex('-',a.DepartmentID) >=12 and a.BudgetYear = @BudgetYear " + "\r\n";

            if (BudgetTitle != "")
            {
                sql += " and a.BudgetTitle like '%' + @BudgetTitle + '%' " + "\r\n";
                param.addParameter("@BudgetTitle", SqlDbType.NVarChar, 0, BudgetTitle);
            }

            if (DepartmentName != "")
            {
                sql += " and a.DepartmentName like '%' + @DepartmentName + '%' " + "\r\n";
                param.addParameter("@DepartmentName", SqlDbType.NVarChar, 0, DepartmentName);
            }

            // With ReportType 5 and kind 2 or 4, no extra filter is added. Kind 1 keeps KindID 2
            // or 3 with TypeID 0 to 3, and kind 0 keeps TypeID 2 or 3.
            if (ReportType == "5"
                && (DepartmentKind == "2" || DepartmentKind == "4")
                )
            {
                ///取数逻辑不变
            }
            //院内非医务科室
            else if (ReportType == "5"
            && DepartmentKind == "1"
            )
            {
                sql += " and c.KindID in (2,3) and c.TypeID in (0,1,2,3)  " + "\r\n";
            }
            //医务科室
            else if (ReportType == "5"
                && DepartmentKind == "0"
                )
            {

                sql += " and c.KindID in (2,3) and c.TypeID in (2,3)  " + "\r\n";
            }
            else
            {

                // Only when ReportType is not 5, or the kind matches none of the branches above,
                // can NSDepartmentID narrow the result to one department id.
                if (NSDepartmentID != "")
                {
                    sql += " and substring(a.DepartmentID,13,charindex('-',a.DepartmentID) -13) = @NSDepartmentID " + "\r\n";
                    param.addParameter("@NSDepartmentID", SqlDbType.VarChar, 0, NSDepartmentID);

                }
            }

            sql += " order by a.TaskID asc " + "\r\n";

            DataSource.Query(sql, param, dt);
            return dt;
        }

        /// <summary>
        /// Paged list through the Budget_ExpenseReport_Query procedure, with zero-based page index.
        /// For example, pageSize 20 and currPageIndex 2 give BeginIndex 41 and EndIndex 60.
        /// </summary>
        internal DataTable Query(int pageSize, int currPageIndex, string Condition, int userID, string account, int viewRight, out int totalCount)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@BeginIndex", SqlDbType.Int, 4, currPageIndex * pageSize + 1);
            param.addParameter("@EndIndex", SqlDbType.Int, 4, pageSize * (currPageIndex + 1));
            param.addParameter("@Condition", SqlDbType.VarChar, 0, Condition);
            param.addParameter("@OpUserID", SqlDbType.Int, 4, userID);
            param.addParameter("@OpAccount", SqlDbType.VarChar, 50, account);
            param.addParameter("@ViewRight", SqlDbType.Int, 4, viewRight);
            DataSet ds = new DataSet();
            ReturnCode rc = DataSource.RunProc("Budget_ExpenseReport_Query", param, ds);
            // The procedure must return two result sets: the page rows first, then a single cell
            // holding the total count written to totalCount.
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }

        /// <summary>
        /// 获取单据支出科目标记相关信息
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public DataTable GetSubjectList(int taskId)
        {
            DataTable dt = new DataTable();

            StringBuilder sbSql = new StringBuilder();
            sbSql.Append(" SELECT a.SubjectCode,case when b.ID>0 then b.SubjectCodeName else a.SubjectName end as SubjectCodeName");
            sbSql.Append(" FROM " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail a WITH ( NOLOCK ) ");
            sbSql.Append(" LEFT JOIN " + BPMDBSetting.DBName + "..Budget_ExpenseReport c WITH ( NOLOCK ) on a.TaskID = c.TaskID ");
            sbSql.Append(" LEFT JOIN " + BPMDBSetting.DBName + ".. Budget_BudgetDetail b WITH ( NOLOCK ) ON a.SubjectCode = b.SubjectCode AND c.BudgetPlanID = b.BudgetPlanID ");
            // taskId is an int formatted into the SQL text, so the query runs with a null
            // parameter list.
            sbSql.AppendFormat(" WHERE a.TaskID = {0} ", taskId);

            DataSource.Query(sbSql.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// Returns false when the department already has an Approved or Running expense report
        /// whose ReportDate begins with the year after ReportDate's year, and true otherwise.
        /// </summary>
        internal bool QueryStateByFlow(string ReportDate, string DepartID, bool fromBPM)
        {
            bool queryState = true;
            // ReportDate must start with a four-digit year. Its first four characters plus one
            // become the search prefix; for example, a value starting with year Y searches for
            // Y+1.
            ReportDate = Convert.ToString(Convert.ToInt32(ReportDate.Substring(0, 4)) + 1);
            // A full id made of the OU prefix, a number and "-" is reduced to the number, so
            // "prefix17-Finance" becomes "17". Any other value is used as it is.
            if (DepartID.StartsWith("ObtelixOU://") && DepartID.IndexOf('-') > 0)
            {
                DepartID = DepartID.Substring(12, DepartID.IndexOf('-') - 12);
            }
            ParameterList param = new ParameterList();
            param.addParameter("@ReportDate", System.Data.SqlDbType.VarChar, 20, ReportDate);
            // The parameter size is the id's length, so an empty DepartID gives size 0.
            param.addParameter("@DepartmentID", System.Data.SqlDbType.VarChar, DepartID.Length, DepartID);

            StringBuilder strSql = new StringBuilder();
            strSql.Append("select a.*,t.State from " + DbName + "..Budget_ExpenseReport a," + DbName + "..BPMInstTasks t ");
            strSql.Append("where a.TaskID = t.TaskID and a.ReportDate like @ReportDate+'%' ");
            strSql.Append(" and a.DepartmentID like 'ObtelixOU://'+@DepartmentID+'-%' and t.State in ('Approved','Running')");
            strSql.Append(" order by a.TaskID desc");
            DataTable dtBudgetExpenseReport = new DataTable();
            if (fromBPM)
            {
                BPMDataSource.Query(strSql.ToString(), param, dtBudgetExpenseReport);
            }
            else
            {
                DataSource.Query(strSql.ToString(), param, dtBudgetExpenseReport);
            }
            // Any matching row, in either state, is enough to return false.
            if (dtBudgetExpenseReport.Rows.Count > 0)
            {
                queryState = false;
            }
            return queryState;
        }
    }
}
