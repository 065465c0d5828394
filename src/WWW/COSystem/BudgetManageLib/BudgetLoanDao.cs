/*
 * Reads and changes loan records in the Budget_Loan table and the workflow task and step rows that
 * go with them. Most reads build SQL, fill a DataTable through DataSource or BPMDataSource, and
 * leave it to the caller to turn rows into BudgetLoanDto objects via RowToObj. State changes go
 * through the stored procedure BPM_Budget_Loan with an action code. Some methods use the DbName
 * property, set in the constructor, while others use BPMDBSetting.DBName directly. The bool
 * fromBPM picks which of the two data sources a call runs on.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Ado;


namespace BudgetManageLib
{
    /// <summary>
    /// 类名:BudgetLoanDao
    /// 描述:报销业务类
    /// </summary>
    public class BudgetLoanDao : COSystemLib.BusinessBase
    {
        /// <summary>
        /// Database name put in front of table names as "DbName..Table" by the methods that use the
        /// property; methods that use BPMDBSetting.DBName ignore it, so changing it only affects
        /// those that read DbName.
        /// </summary>
        private string _dbName;
        public string DbName
        {
            set { _dbName = value; }
            get { return _dbName; }
        }

        /// <summary>
        /// The string "Budget_Loan" is handed to the base class; the database name is resolved once
        /// here, and later changes go only through the DbName setter.
        /// </summary>
        public BudgetLoanDao()
            : base("Budget_Loan")
        {
            _dbName = BPMUtility.GetDbName(false);
        }

        /// <summary>
        /// 按任务ID查询记录
        /// </summary>
        /// <param name="taskID">流程任务ID</param>
        /// <returns></returns>
        public DataTable findByTaskID(int taskID)
        {
            // Delegates to findByCondition with a parameterized fragment, so the result has the
            // same columns as that method (a.* plus State, no FinishAt).
            string condition = " a.TaskID =@TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);

            return findByCondition(condition, param);
        }

        /// <summary>
        /// 根据条件查询报销单
        /// </summary>
        /// <param name="condition">查询条件</param>
        /// <param name="param">查询参数</param>
        /// <returns></returns>
        public DataTable findByCondition(string condition, ParameterList param)
        {
            // The left join keeps loans that have no matching task row, with State returned as
            // null; the "where 1=1" lets the caller's condition always be appended after " and ",
            // and a null or empty condition returns every loan.
            string strSQL = "select a.*,t.State from " + BPMDBSetting.DBName + "..Budget_Loan a \r\n left join " + BPMDBSetting.DBName + "..BPMInstTasks t on t.TaskID = a.TaskID \r\n where 1=1 ";

            if (!string.IsNullOrEmpty(condition))
            {
                strSQL += " and " + condition;
            }

            DataTable dt = new DataTable();
            DataSource.Query(strSQL, param, dt);
            return dt;
        }

        /// <summary>
        /// 撤消
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        internal ReturnCode ExpenseReportCancel(int taskID, bool fromBPM)
        {
            // Same procedure as ExpenseReportStart and ExpenseReportComplete; only @action differs
            // (0 in ExpenseReportStart, 1 in ExpenseReportComplete, 2 here), and fromBPM chooses
            // BPMDataSource over DataSource.
            ParameterList param = new ParameterList();
            param.addParameter("@action", SqlDbType.Int, 0, 2);
            param.addParameter("@task_id", SqlDbType.Int, 0, taskID);

            if (fromBPM)
            {
                return BPMDataSource.RunProc("BPM_Budget_Loan", param);
            }
            else
            {
                return DataSource.RunProc("BPM_Budget_Loan", param);
            }
        }

        /// <summary>
        /// 生效
        /// </summary>
        /// <param name="taskID">任务ID</param>
        /// <returns></returns>
        internal ReturnCode ExpenseReportStart(int taskID)
        {
            ParameterList param = new ParameterList();
            // Unlike the cancel and complete calls, there is no data source choice here: action 0
            // always runs on DataSource.
            param.addParameter("@action", SqlDbType.Int, 0, 0);
            param.addParameter("@task_id", SqlDbType.Int, 0, taskID);

            return DataSource.RunProc("BPM_Budget_Loan", param);
        }

        /// <summary>
        /// 借款完成
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        internal ReturnCode ExpenseReportComplete(int taskID, bool fromBPM)
        {
            ParameterList param = new ParameterList();
            // Action 1 on BPM_Budget_Loan; the ReturnCode from the procedure is passed back
            // unchanged.
            param.addParameter("@action", SqlDbType.Int, 0, 1);
            param.addParameter("@task_id", SqlDbType.Int, 0, taskID);

            if (fromBPM)
            {
                return BPMDataSource.RunProc("BPM_Budget_Loan", param);
            }
            else
            {
                return DataSource.RunProc("BPM_Budget_Loan", param);
            }
        }

        /// <summary>
        /// 查询所有记录
        /// </summary>
        /// <param name="Condition">查询条件如："and a.ReportDate='2006-10-13 15:41:19'"</param>
        /// <returns></returns>
        internal DataTable Query(string Condition)
        {
            // Condition is appended straight after the fixed where clause, so it must begin with "
            // and " as in the example above; no top limit and no parameters are used.
            return Query(Condition, 0, null);
        }


        internal DataTable Query(string Condition, int topCount, ParameterList param)
        {
            StringBuilder strSQL = new StringBuilder();
            // A topCount of zero or less adds no TOP clause and returns every matching row; for
            // example 5 yields "select  top 5 a.*...".
            string top = topCount > 0 ? " top " + topCount : " ";
            strSQL.Append("select " + top + " a.*,t.State,t.FinishAt from " + BPMDBSetting.DBName + "..Budget_Loan a," + BPMDBSetting.DBName + "..BPMInstTasks t ");
            // The inner join with BPMInstTasks drops loans without a task, and tasks in state
            // Deleted are excluded; rows come out newest TaskID first.
            strSQL.Append("where a.TaskID = t.TaskID and t.State<>'Deleted' ");
            strSQL.Append(Condition);
            strSQL.Append(" order by a.TaskID desc");
            DataTable dt = new DataTable();
            DataSource.Query(strSQL.ToString(), param, dt);
            return dt;
        }


        /// <summary>
        /// Copies a row into a BudgetLoanDto. Columns read without a check must exist in the row's
        /// table. FinishAt, SerialNum and Description are read only when present, because
        /// findByCondition and QueryByTaskID do not select FinishAt.
        /// </summary>
        internal BudgetLoanDto RowToObj(DataRow row)
        {
            BudgetLoanDto dto = new BudgetLoanDto();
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

            // Trim makes the switch match even when State was stored with padding, as
            // CancelToLastStep writes 'Running  ' with trailing spaces; any state not listed gives
            // an empty ProcessStateName.
            dto.ProcessState = PublicFuction.CNullToStr(row["State"]).Trim();
            //翻译状态并且存放到ProcessStateName字段
            switch (dto.ProcessState)
            {
                case "Approved": dto.ProcessStateName = "已批准"; break;
                case "Running": dto.ProcessStateName = "处理中"; break;
                case "Rejected": dto.ProcessStateName = "已拒绝"; break;
                case "Deleted": dto.ProcessStateName = "已删除"; break;
                case "Aborted": dto.ProcessStateName = "已撤销"; break;
                default: dto.ProcessStateName = ""; break;
            }

            // The query overload with topCount selects t.FinishAt, the other queries do not, so
            // the column is checked before reading; when missing, ProcessFinishAt keeps the DTO
            // default.
            if (row.Table.Columns.Contains(@"FinishAt"))
            {
                dto.ProcessFinishAt = PublicFuction.CNullToDate(row["FinishAt"]);
            }

            dto.DepartmentID = PublicFuction.CNullToStr(row["DepartmentID"]);
            dto.DepartmentName = PublicFuction.CNullToStr(row["DepartmentName"]);
            dto.TaskID = PublicFuction.CNullToInt(row["TaskID"]);
            dto.TotalMoney = PublicFuction.CNullToDec(row["TotalMoney"]);
            dto.DetailData = PublicFuction.CNullToStr(row["DetailData"]);
            dto.PurchasePlanID = PublicFuction.CNullToInt(row["PurchasePlanID"]);

            if (row.Table.Columns.Contains(@"SerialNum"))
            {
                dto.SerialNum = PublicFuction.CNullToStr(row["SerialNum"]);
            }
            if (row.Table.Columns.Contains(@"Description"))
            {
                dto.Description = PublicFuction.CNullToStr(row["Description"]);
            }

            return dto;
        }

        /// <summary>
        /// 删除某条记录
        /// </summary>
        /// <param name="TaskID">任务ID</param>
        /// <returns></returns>
        internal ReturnCode Delete(int TaskID,bool fromBPM)
        {
            // Runs BPM_BudgetProcess_Delete with @process_type 2 and the task ID; fromBPM picks
            // the data source as in the cancel and complete calls.
            ParameterList param = new ParameterList();
            param.addParameter("@process_type", SqlDbType.Int, 0, 2);
            param.addParameter("@task_id", SqlDbType.Int, 0, TaskID);

            if(fromBPM)
            {
                return BPMDataSource.RunProc("BPM_BudgetProcess_Delete", param);
            }
            else
            {
                return DataSource.RunProc("BPM_BudgetProcess_Delete", param);
            }
        }
        /// <summary>
        /// 获取上一步的经办人
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        internal DataTable GetLastStepHanderAccount(int TaskID)
        {
            //get last step
            string strSql = "select top 1 s.OwnerAccount,s.HandlerAccount from " + DbName + "..BPMInstProcSteps s," + DbName + @"..BPMInstTasks t " + @"where s.TaskID = t.TaskID and t.State='Approved' and s.TaskID=@TaskID and s.HumanStep=1 " +
                @"order by StepID desc";
            // Returns at most one row, the owner and handler of the highest StepID human step
            // (HumanStep=1), and only when the task is Approved; for any other state the table is
            // empty.
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);

            DataTable dt = new DataTable();
            DataSource.Query(strSql, param, dt);
            return dt;
        }
        /// <summary>
        /// 报销单撤消到上一步
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="recordList"></param>
        /// <returns></returns>
        internal bool CancelToLastStep(int TaskID, List<Hashtable> recordList, string planID)
        {
            StringBuilder strSQL = new StringBuilder();
            ParameterList param = new ParameterList();
            // Builds one SQL batch that undoes an approved loan's effect on the budget detail
            // rows, reopens the task and reopens its last human step. It returns true only when
            // Execute reports code 100.
            param.addParameter("@BudgetPlanID", SqlDbType.VarChar, 0, planID);
            //recover budgetdetail
            strSQL.Append("if exists(select 1 from " + DbName + @"..BPMInstTasks where TaskID = @TaskID and State='Approved') " + "\n");
            // Every statement sits inside the "if exists ... Approved" block, so for a task that
            // is not Approved the batch changes nothing.
            strSQL.Append("begin\n");
            for (int i = 0; i < recordList.Count; i++)
            {
                // Each Hashtable names one subject row to restore: SubjectCode picks the
                // Budget_BudgetDetail row, and every other key is a money column name with its
                // amount as the value.
                Hashtable ht = recordList[i];
                string subjectCode = ht["SubjectCode"].ToString();
                // SubjectCode and BudgetPlanID are removed from the caller's Hashtable itself, so
                // the caller's list is changed, and only money columns stay for the enumeration
                // below.
                ht.Remove("SubjectCode");
                ht.Remove("BudgetPlanID");
                IDictionaryEnumerator enumerator = ht.GetEnumerator();
                // Parameter names carry the record index, @SubjectCode0, @SubjectCode1 and so on,
                // so all records can share one parameter list in one batch.
                param.addParameter("@SubjectCode" + i, SqlDbType.VarChar, 0, subjectCode);
                int valueIndex = 0;


                strSQL.Append(@"update " + DbName + @"..Budget_BudgetDetail").Append(" set");
                while (enumerator.MoveNext())
                {
                    string valueName = "@Value" + i + "_" + valueIndex++;
                    param.addParameter(valueName, SqlDbType.VarChar, 0, enumerator.Value.ToString());
                    // Each amount moves from the real column back to the freeze column: key
                    // "ReportMoney" with value 150 yields "[ReportingFreeze]+=@Value0_0" and
                    // "[MoneyReal]-=@Value0_0", both bound to 150.
                    string freeField = enumerator.Key.ToString().Replace("ReportMoney", "ReportingFreeze");
                    strSQL.Append("\n [" + freeField + "]+=");
                    strSQL.Append(valueName + ",");
                    string moneyField = enumerator.Key.ToString().Replace("ReportMoney", "MoneyReal");
                    strSQL.Append("\n [" + moneyField + "]-=");
                    strSQL.Append(valueName + ",");
                }
                // Drops the comma left by the last column assignment before the where clause is
                // added.
                strSQL.Remove(strSQL.Length - 1, 1);
                strSQL.Append(" where BudgetPlanID=@BudgetPlanID");
                strSQL.Append(" and SubjectCode=@SubjectCode").Append(i).Append(@" ");
            }
            // Clears FinishAt and sets the task back to Running; the stored value has trailing
            // spaces, which RowToObj trims before translating it.
            strSQL.Append("update " + DbName + @"..BPMInstTasks set FinishAt = null ,State = 'Running  ' where TaskID = @TaskID" + "\n");
            // Removes the end node step named in the literal, then clears FinishAt, HandlerAccount
            // and Comments on the highest-StepID human step, so that step can be handled again.
            strSQL.Append("delete " + DbName + @"..BPMInstProcSteps where TaskID = @TaskID and NodeName ='结束'" + "\n");
            strSQL.Append("\tupdate " + DbName + @"..BPMInstProcSteps set FinishAt = null, HandlerAccount = null,Comments='' ");
            strSQL.Append("\twhere TaskID = @TaskID and StepID in(");
            strSQL.Append("\tselect top 1 s.StepID from " + DbName + "..BPMInstProcSteps s," + DbName + @"..BPMInstTasks t");
            strSQL.Append(" where s.TaskID = t.TaskID and s.TaskID=@TaskID and s.HumanStep=1 order by StepID desc)");
            strSQL.Append(" end");
            // Added after the loop, but parameters are bound by name, so the order in the list has
            // no effect on the statement.
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            ReturnCode rc = DataSource.Execute(strSQL.ToString(), param);
            if (rc.Code == 100) return true;
            else return false;
        }


        internal BudgetLoanDto QueryByTaskID(int taskID, bool fromBPM)
        {
            BudgetLoanDto dto = new BudgetLoanDto();
            StringBuilder strSQL = new StringBuilder();
            // The task ID is a typed int put straight into the SQL, so no parameter list is
            // passed; the inner join means a loan without a task row gives no result.
            strSQL.Append(@"select a.*,t.State from " + DbName + @"..Budget_Loan a," + DbName + @"..BPMInstTasks t ");
            strSQL.Append("where a.TaskID = t.TaskID");
            strSQL.Append(" And a.TaskID=" + taskID);
            strSQL.Append(" order by a.TaskID desc");
            DataTable dt = new DataTable();
            if (fromBPM)
            {
                BPMDataSource.Query(strSQL.ToString(), null, dt);
            }
            else
            {
                DataSource.Query(strSQL.ToString(), null, dt);
            }
            // When nothing matches, the caller gets an empty BudgetLoanDto with its default
            // values, not null, so check TaskID to see if a record was found.
            if (dt.Rows.Count > 0) dto = RowToObj(dt.Rows[0]);
            return dto;
        }
        /// <summary>
        /// 报销统计查询
        /// </summary>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="DepartmentID"></param>
        /// <param name="code"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        internal DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID)
        {
            // Returns detail lines of Approved loans whose ReportDate, converted to datetime, lies
            // between @BeginDate and @EndDate inclusive. An empty DepartmentID matches any
            // department in System_UserDepartmentRight for the user whose ID appears in
            // er.DepartmentID as prefix, number and '-'; otherwise only that department number,
            // which must also be one of the user's rights.
            string strSql = " declare @ManageDepartmentsID varchar(max) select "
                            + @" @ManageDepartmentsID = ManageDepartmentsID from System_UserPermission where UserID=@UserID "
                            + "select erd.SubjectCode,erd.SubjectName,erd.ExpenseDetail,"
                            + "erd.ReportMoney,er.DepartmentID,er.DepartmentName,"
                            + " CONVERT(varchar(100), er.LastCommitDateTime, 23) as LastCommitDateTime,er.ReportDate,er.ExpenseReportNum"
                            + " from "
                            + DbName
                            + "..Budget_LoanDetail erd "
                            + " Left Join Wygl_Charge_UfidaSubject u on u.SubjectCode = erd.SubjectCode and u.OnYear = '' "
                            + " Left Join " + DbName + "..Budget_Loan er on er.TaskID = erd.TaskID"
                            + ", " + DbName + "..BPMInstTasks t,System_UserDepartmentRight udr "
                            + " where ((@DepartmentID='' and "
                            + "(er.DepartmentID like 'ObtelixOU://'+ convert(varchar,udr.DepartmentID)+'-%'"
                            + " and udr.UserID=@UserID)) or (udr.UserID=@UserID and "
                            + " convert(varchar,udr.DepartmentID) = @DepartmentID "
                            + ") and charindex('ObtelixOU://' + convert(varchar,udr.DepartmentID) + '-',er.DepartmentID)>0) "
                            + " and Convert(datetime,er.ReportDate)>=@BeginDate and Convert(datetime,er.ReportDate)<=@EndDate"
                            + " and t.TaskID = er.TaskID and t.State='Approved'"
                            + " and (charindex('''' + erd.SubjectCode + '''',@Code)>0 or @Code='' or erd.SubjectCode=@Code) "
                            + " order by er.ReportDate,er.ExpenseReportNum,u.ID";

            ParameterList param = new ParameterList();
            param.addParameter("@DepartmentID", SqlDbType.VarChar, 0, DepartmentID);
            param.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            param.addParameter("@BeginDate", SqlDbType.DateTime, 0, BeginDate);
            param.addParameter("@EndDate", SqlDbType.DateTime, 0, EndDate);
            // @Code may hold one subject code or a list of quoted codes: with "'6601','6602'" a
            // line with SubjectCode 6601 matches through charindex of "'6601'"; an empty @Code
            // matches every line. Its size is the string length plus one.
            param.addParameter("@Code", SqlDbType.VarChar, code.Length + 1, code);

            DataTable dt = new DataTable();
            DataSource.Query(strSql, param, dt);
            return dt;
        }

        /// <summary>
        /// Same query as the overload above, but the task state filter comes from ProcessStatusList
        /// instead of being fixed to Approved.
        /// </summary>
        internal DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID
            , string ProcessStatusList)
        {
            string strSql = " declare @ManageDepartmentsID varchar(max) select "
                            + @" @ManageDepartmentsID = ManageDepartmentsID from System_UserPermission where UserID=@UserID "
                            + "select erd.SubjectCode,erd.SubjectName,erd.ExpenseDetail,"
                            + "erd.ReportMoney,er.DepartmentID,er.DepartmentName,"
                            + " CONVERT(varchar(100), er.LastCommitDateTime, 23) as LastCommitDateTime,er.ReportDate,er.ExpenseReportNum"
                            + " from "
                            + DbName
                            + "..Budget_LoanDetail erd "
                            + " Left Join Wygl_Charge_UfidaSubject u on u.SubjectCode = erd.SubjectCode and u.OnYear = '' "
                            + " Left Join " + DbName + "..Budget_Loan er on er.TaskID = erd.TaskID"
                            + ", " + DbName + "..BPMInstTasks t,System_UserDepartmentRight udr "
                            + " where ((@DepartmentID='' and "
                            + "(er.DepartmentID like 'ObtelixOU://'+ convert(varchar,udr.DepartmentID)+'-%'"
                            + " and udr.UserID=@UserID)) or (udr.UserID=@UserID and "
                            + " convert(varchar,udr.DepartmentID) = @DepartmentID "
                            + ") and charindex('ObtelixOU://' + convert(varchar,udr.DepartmentID) + '-',er.DepartmentID)>0) "
                            + " and Convert(datetime,er.ReportDate)>=@BeginDate and Convert(datetime,er.ReportDate)<=@EndDate"
                            + " and t.TaskID = er.TaskID";

            // Only the exact values "Approved" and "Running" narrow the filter; any other value,
            // null included, returns both states.
            if (ProcessStatusList == "Approved")
            {
                strSql += " and t.State in ('Approved')";
            }
            else if (ProcessStatusList == "Running")
            {
                strSql += " and t.State in ('Running')";
            }
            else
            {
                strSql += " and t.State in ('Approved','Running')";
            }
            
            strSql += " and (charindex('''' + erd.SubjectCode + '''',@Code)>0 or @Code='' or erd.SubjectCode=@Code) "
                            + " order by er.ReportDate,er.ExpenseReportNum,u.ID";

            ParameterList param = new ParameterList();
            param.addParameter("@DepartmentID", SqlDbType.VarChar, 0, DepartmentID);
            param.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            param.addParameter("@BeginDate", SqlDbType.DateTime, 0, BeginDate);
            param.addParameter("@EndDate", SqlDbType.DateTime, 0, EndDate);
            param.addParameter("@Code", SqlDbType.VarChar, code.Length + 1, code);

            DataTable dt = new DataTable();
            DataSource.Query(strSql, param, dt);
            return dt;
        }

        internal DataTable FindAfterSerial(int taskid)
        {
            StringBuilder sql = new StringBuilder();
            // Lists later processes that touch the same budget subjects as this loan. The first
            // part takes budget adjustments, the second takes other loans, with ProcessType set to
            // 'Adjust' or 'Report'. Subject and plan are matched as one string
            // "SubjectCode|BudgetPlanID".
            sql.Append("select  b.TaskID,min(b.SubjectCode) as SubjectCode,c.BudgetAdjustNum as ProcessNum,'Adjust' as ProcessType from " + DbName+"..Budget_BudgetAdjustDetail b, " + DbName + "..Budget_BudgetAdjust c," + DbName + "..BPMInstTasks t ");
            sql.Append(" where  b.SubjectCode  + '|' + convert(varchar,c.BudgetPlanID) in ( ");
            sql.Append(" select  d.SubjectCode + '|' + convert(varchar,e.BudgetPlanID)  ");
            sql.Append(" from " + DbName + "..Budget_LoanDetail d, " + DbName + "..Budget_Loan e  ");
            sql.Append(" where d.TaskID = @TaskID and d.TaskID = e.TaskID ");
            // Only the adjustment part limits by month: an adjustment counts when its Month is no
            // later than the month of the loan's ReportDate.
            sql.Append(" and b.Month<= Month(e.ReportDate) ");
            sql.Append(" ) ");
            sql.Append(" and b.TaskID = c.TaskID ");
            // Only processes committed strictly after this loan's LastCommitDateTime count, which
            // also leaves out the loan itself in the loan part; a loan with a null
            // LastCommitDateTime finds nothing.
            sql.Append(" and c.LastCommitDateTime >(select LastCommitDateTime from " + DbName + "..Budget_Loan where TaskID = @TaskID) ");
            sql.Append(" and t.TaskID = b.TaskID ");
            sql.Append(" and t.State not in ('Deleted','Rejected','Aborted') group by b.TaskID,c.BudgetAdjustNum");
            sql.Append(" union all  ");
            sql.Append(" select b.TaskID,min(b.SubjectCode),c.ExpenseReportNum as ProcessNum,'Report' as ProcessType from " + DbName+"..Budget_LoanDetail b, " + DbName + "..Budget_Loan c," + DbName + "..BPMInstTasks t ");
            sql.Append(" where  b.SubjectCode  + '|' + convert(varchar,c.BudgetPlanID) in ( ");
            sql.Append(" select  d.SubjectCode + '|' + convert(varchar,e.BudgetPlanID)  ");
            sql.Append(" from " + DbName+"..Budget_LoanDetail d, " + DbName + "..Budget_Loan e  ");
            sql.Append(" where d.TaskID = @TaskID and d.TaskID = e.TaskID ");
            sql.Append(" ) ");
            sql.Append(" and b.TaskID = c.TaskID ");
            sql.Append(" and c.LastCommitDateTime >(select LastCommitDateTime from " + DbName + "..Budget_Loan where TaskID = @TaskID) ");
            sql.Append(" and t.TaskID = b.TaskID ");
            sql.Append(" and t.State not in ('Deleted','Rejected','Aborted')  group by b.TaskID,c.ExpenseReportNum");
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskid);
            DataTable dt = new DataTable();
            DataSource.Query(sql.ToString(), param, dt);
            return dt;
        }

        internal bool UpdateLastCommitDateTime(int TaskID)
        {
            // Stamps the loan with the database server's current time; FindAfterSerial compares
            // other processes against this value. Returns true only for code 100.
            string strSql = "update " + DbName + "..Budget_Loan set LastCommitDateTime=getdate() where TaskID=@TaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, TaskID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Execute(strSql, param);
            if (rc.Code == 100) return true;
            else return false;
        }
        /// <summary>
        /// 查询收款人信息
        /// </summary>
        /// <param name="handleAccount">经办人账号</param>
        /// <param name="fieldName">匹配字段名</param>
        /// <param name="fieldValue">匹配字段值</param>
        /// <returns></returns>
        internal DataTable QueryPayeeInfo(string handleAccount, string fieldName, string fieldValue)
        {
            ParameterList param = new ParameterList();
            // The value bound to @FieldName is fieldValue; it is matched as a prefix of the chosen
            // column, and an empty value matches every row of the handler.
            param.addParameter("@HandleAccount", SqlDbType.NVarChar, 50, handleAccount);
            param.addParameter("@FieldName", SqlDbType.NVarChar, 100, fieldValue);
            StringBuilder strSQL = new StringBuilder();
            strSQL.Append("SELECT distinct TOP 10  a.BankAccount,a.BankName,a.Payee FROM " + BPMDBSetting.DBName + "..Budget_Loan a");
            // fieldName becomes a column name in brackets, with any "]" doubled and null treated
            // as empty; at most 10 distinct account, bank and payee combinations are returned.
            strSQL.Append(" where a.HandleAccount=@HandleAccount and ( a.[" + (fieldName ?? "").Replace("]", "]]") + "] like @FieldName+'%' or @FieldName='' ) ");
            strSQL.Append(" order by a.BankAccount desc");

            DataTable dt = new DataTable();
            DataSource.Query(strSQL.ToString(), param, dt);
            return dt;
        }

        internal DataTable BudgetPlanSearch(Hashtable ht)
        {
            string budgetYear = PublicFuction.CNullToStr(ht["BudgetYear"]);
            string budgetTitle = PublicFuction.CNullToStr(ht["BudgetTitle"]);
            string departmentName = PublicFuction.CNullToStr(ht["DepartmentName"]);
            string departmentKind = PublicFuction.CNullToStr(ht["DepartmentKind"]);
            string reportType = PublicFuction.CNullToStr(ht["ReportType"]);
            string nsDepartmentID = PublicFuction.CNullToStr(ht["NSDepartmentID"]);


            DataTable dt = new DataTable();
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.VarChar, 0, SystemUsers.UserID.ToString());
            // BudgetYear must have at least four characters; only those first four are compared,
            // and a shorter or missing value makes Substring throw.
            param.addParameter("@BudgetYear", SqlDbType.VarChar, 0, budgetYear.Substring(0, 4));

            // The department number is read from a.DepartmentID starting at the 13th character up
            // to the first '-': with a 12-character prefix and "42-" after it, charindex gives 15
            // and substring(…,13,2) returns "42". The ">= 13" check keeps the length from going
            // negative. DepartmentKind is 2 for KindID 1, 1 for KindID 3 with TypeID 0 or 1, and 0
            // otherwise.
            string strSql = "select a.*,case when c.KindID = 1 then 2 when c.KindID = 3 and c.TypeID in (0,1) then 1 else 0 end as DepartmentKind "
            + "\r\nfrom " + DbName + "..Budget_BudgetPlan a "
            + " \r\ninner join " + DbName + "..BPMInstTasks b on a.TaskID = b.TaskID "
            + "\r\nleft join System_Department c on c.DepartmentID = substring(a.DepartmentID,13,charindex('-',a.DepartmentID) -13) "
            + "\r\ninner join System_UserDepartmentRight D WITH(NOLOCK) on D.DepartmentID=substring(a.DepartmentID,13,charindex('-',a.DepartmentID) -13)"
            + " and D.UserID=@UserID \r\n" 
                            + "where b.State = 'Approved' and charindex('-',a.DepartmentID) >=13 and a.BudgetYear = @BudgetYear \r\n";

            if (budgetTitle != "")
            {
                strSql += " and a.BudgetTitle like '%'+@BudgetTitle+'%' \r\n";
                param.addParameter("@BudgetTitle", SqlDbType.NVarChar, 0, budgetTitle);
            }
            if (departmentName != "")
            {
                strSql += " and a.DepartmentName like '%'+@DepartmentName+'%' \r\n";
                param.addParameter("@DepartmentName", SqlDbType.NVarChar, 0, departmentName);
            }
            // With ReportType "5", departmentKind chooses the extra filter: "2" or "4" adds none,
            // "1" and "0" limit KindID and TypeID. For any other ReportType, only a non-empty
            // NSDepartmentID adds a filter.
            if (reportType == "5" && (departmentKind == "2" || departmentKind == "4"))   //预算计提
            {
            }
            else if (reportType == "5" && departmentKind == "1")
            {
                strSql += " and c.KindID in (2,3) and c.TypeID in (0,1,2,3)  \r\n";
            }
            else if (reportType == "5" && departmentKind == "0")
            {
                strSql += " and c.KindID in (2,3) and c.TypeID in (2,3)  \r\n";
            }
            else
            {
                if (nsDepartmentID != "")
                {
                    strSql += " and substring(a.DepartmentID,13,charindex('-',a.DepartmentID) -13) = @NSDepartmentID \r\n";
                    param.addParameter("@NSDepartmentID", SqlDbType.VarChar, 0, nsDepartmentID);
                }
            }

            strSql += " order by a.TaskID asc \r\n";

            DataSource.Query(strSql, param, dt);
            return dt;
        }

        /// <summary>
        /// 查询报销单
        /// </summary>
        /// <param name="pageSize">分页尺寸</param>
        /// <param name="currPageIndex">当前页码</param>
        /// <param name="Condition">查询条件</param>
        /// <param name="userID">当前用户ID</param>
        /// <param name="account">用户账号</param>
        /// <param name="viewRight">查看权限</param>
        /// <param name="totalCount">总记录条数</param>
        /// <returns></returns>
        internal DataTable Query(int pageSize, int currPageIndex, string Condition, int userID, string account, int viewRight, out int totalCount)
        {
            ParameterList param = new ParameterList();
            // currPageIndex starts at zero; the range is inclusive, so pageSize 20 and page 2 give
            // rows 41 to 60.
            param.addParameter("@BeginIndex", System.Data.SqlDbType.Int, 4, currPageIndex * pageSize + 1);
            param.addParameter("@EndIndex", System.Data.SqlDbType.Int, 4, pageSize * (currPageIndex + 1));
            param.addParameter("@Condition", System.Data.SqlDbType.VarChar, 0, Condition);
            param.addParameter("@OpUserID", System.Data.SqlDbType.Int, 4, userID);
            param.addParameter("@OpAccount", System.Data.SqlDbType.VarChar, 50, account);
            param.addParameter("@ViewRight", System.Data.SqlDbType.Int, 4, viewRight);

            DataSet ds = new DataSet();
            ReturnCode rc = DataSource.RunProc("Budget_Loan_Query", param, ds);

            // The procedure must return two result sets: the page of rows first, and the total
            // count in the first cell of the second.
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);

            return ds.Tables[0];
        }
         
        internal bool QueryStateByFlow(string ReportDate,string DepartID,bool fromBPM)
        {
            bool rtn=true;
            // Keeps only the year from the first four characters and adds one, so the check below
            // looks at loans dated in the following year; fewer than four digits makes Substring
            // or ToInt32 throw.
            ReportDate = Convert.ToString(Convert.ToInt32(ReportDate.Substring(0,4)) + 1 );

            if (DepartID.StartsWith("ObtelixOU://") && DepartID.IndexOf('-') > 0)
            {
                // Strips the 12-character prefix and everything from the first '-' on, leaving the
                // department number; IDs without the prefix or without a dash are used as given.
                DepartID = DepartID.Substring(12, DepartID.IndexOf('-') - 12);
            }

            ParameterList param = new ParameterList();
            param.addParameter("@ReportDate", SqlDbType.VarChar, 20, ReportDate);
            param.addParameter("@DepartmentID", SqlDbType.VarChar, DepartID.Length, DepartID);
            StringBuilder strSQL = new StringBuilder();
            strSQL.Append("select a.*,t.State from " + DbName + @"..Budget_Loan a," + DbName + @"..BPMInstTasks t ");
            strSQL.Append("where a.TaskID = t.TaskID and a.ReportDate like @ReportDate+'%' ");
            strSQL.Append(" and a.DepartmentID like 'ObtelixOU://'+@DepartmentID+'-%' and t.State in ('Approved','Running')");
            strSQL.Append(" order by a.TaskID desc");
            DataTable dt = new DataTable();
            if (fromBPM)
            {
                BPMDataSource.Query(strSQL.ToString(), param, dt);
            }
            else
            {
                DataSource.Query(strSQL.ToString(), param, dt);
            }
            // Returns false when the department already has a loan in that year that is Approved
            // or Running, and true when there is none.
            if (dt.Rows.Count > 0) rtn = false;
            return rtn;
            
        }



        /// <summary>
        /// 通过科目编码查询科目的已支付金额
        /// </summary>
        /// <param name="subjectcode">科目编码</param>
        /// <param name="taskID">报销单TaskID</param>
        /// <param name="month">哪个月份</param>
        /// <returns></returns>
        public string QueryLoanMoney(string subjectcode, int taskID,int month)
        { 
            string rtn = "0";
            ParameterList param = new ParameterList();
            param.addParameter("@SubjectCode", SqlDbType.VarChar, 100, subjectcode);
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            param.addParameter("@Month", SqlDbType.Int, 0, month);
            StringBuilder strSQL = new StringBuilder();
            // A positive month matches ReportMonth values containing "M" plus the month plus "R",
            // so month 3 looks for "M3R"; zero or less sums every row whose ReportMonth does not
            // contain "All".
            if (month > 0)
            {
                strSQL.Append("select sum(ReportMoney-LoanMoney) from " + DbName + "..Budget_LoanMonthDetail  with(nolock) where SubjectCode=@SubjectCode and TaskID=@TaskID and ReportMonth like '%M"+month+"R%' ");
            }
            else
            {
                strSQL.Append("select sum(ReportMoney-LoanMoney) from " + DbName + "..Budget_LoanMonthDetail  with(nolock) where SubjectCode=@SubjectCode and TaskID=@TaskID and ReportMonth not like '%All%' ");
            }  
            DataTable dt = new DataTable();
            DataSource.Query(strSQL.ToString(), param, dt);
            // The sum always returns one row, so the "0" default is replaced even when no detail
            // rows match; in that case the sum is null and the result is whatever CNullToStr
            // returns for it.
            if (dt.Rows.Count > 0)
            {
                rtn = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return rtn;
         }
    }
}
