/*
 * Provides data access for monthly purchase plans. It reads plan rows and builds batched T-SQL
 * scripts that adjust Budget_BudgetDetail amounts. The three amount-adjusting methods share one
 * shape. Each Hashtable record holds a SubjectCode plus entries whose keys are column prefixes and
 * whose values are amounts. For each entry, the method adds an adjustment of prefix+"ApplyFreeze"
 * or prefix+"ApplyedMoney" to one UPDATE per subject. All updates are wrapped in a single
 * transaction and sent in one Execute call. Parameter names carry the record and entry index so
 * the statements in a batch never clash.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;


namespace BudgetManageLib
{
    public class BudgetPurchasePlanDAO : BusinessBase
    { 

        /// <summary>
        /// The base class receives the table name.
        /// </summary>
        public BudgetPurchasePlanDAO()
            : base("Budget_PurchasePlan")
        {
        }

        public DataTable findByTaskID(int taskID)
        {           
            // The condition uses the alias a, which findByCondition gives the plan table.
            string condition = @" a.TaskID =@TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            return findByCondition(condition, param);
        }

        public DataTable findByCondition(string condition, ParameterList param)
        {
            // "where 1=1" lets any condition be appended with " and ". The condition text is
            // inserted as given, so it must use alias a and take its values from the matching
            // ParameterList.
            string sql = "select * from " + BPMDBSetting.DBName + "..Budget_PurchasePlan a where 1=1";
            if (!string.IsNullOrEmpty(condition))
            {
                sql = sql + " and " + condition;
            }
            DataTable tableResult = new DataTable();
            DataSource.Query(sql, param, tableResult);
            return tableResult;
        }

        /// <summary>
        /// 根据预算计划ID和申请月份来查找可能存在的月度采购计划
        /// </summary>
        /// <param name="BudgetPlanID">预算计划ID</param>
        /// <param name="ApplyMonth">申请月份</param>
        /// <returns></returns>
        public DataTable findByBudgetPlanAndMonth(string BudgetPlanID, string ApplyMonth)
        {
            // Matches only plans whose task is Approved and does not exclude any task. Because
            // t.State is filtered in the WHERE clause, plan rows without a matching BPMInstTasks
            // row drop out, and the left join acts like an inner join.
            string sql = @"select a.* from " + BPMDBSetting.DBName + @"..Budget_PurchasePlan a 
left join  " + BPMDBSetting.DBName + @"..BPMInstTasks t on a.TaskID = t.TaskID 
where 1=1 and t.State in ('Approved')  
and a.BudgetPlanID = @BudgetPlanID and a.ApplyMonth = @ApplyMonth 
";
            ParameterList param = new ParameterList();
            param.addParameter("@BudgetPlanID", SqlDbType.NVarChar, 0, BudgetPlanID ?? "");
            param.addParameter("@ApplyMonth", SqlDbType.NVarChar, 0, ApplyMonth ?? "");

            DataTable dtReturn = new DataTable();
            DataSource.Query(sql, param, dtReturn);
            return dtReturn;
          
        }
        public DataTable findByBudgetPlanAndMonth(string BudgetPlanID, string ApplyMonth,string TaskID)
        {
            // Also counts Running tasks and excludes the given TaskID, so a plan never matches
            // itself. TaskID is bound as NVarChar and compared with a.TaskID.
            string sql = @"select a.* from " + BPMDBSetting.DBName + @"..Budget_PurchasePlan a 
left join  " + BPMDBSetting.DBName + @"..BPMInstTasks t on a.TaskID = t.TaskID 
where 1=1 and t.State in ('Approved','Running')  
and a.BudgetPlanID = @BudgetPlanID and a.ApplyMonth = @ApplyMonth and a.TaskID <> @TaskID 
";
            ParameterList param = new ParameterList();
            param.addParameter("@BudgetPlanID", SqlDbType.NVarChar, 0, BudgetPlanID ?? "");
            param.addParameter("@ApplyMonth", SqlDbType.NVarChar, 0, ApplyMonth ?? "");
            param.addParameter("@TaskID", SqlDbType.NVarChar, 0, TaskID ?? "");

            DataTable dtReturn = new DataTable();
            DataSource.Query(sql, param, dtReturn);
            return dtReturn;
        }

        /// <summary>
        /// 开始申请时修改申请字段相应的申请冻结金额
        /// </summary>
        /// <param name="recordList">本行记录的Hashtable列表</param>
        /// <returns></returns>
        internal ReturnCode ExpenseApplyStart(List<Hashtable> recordList,BudgetPurchasePlanDTO obj, int budgetPlanID)
        {
            // Steps run in a fixed order: delete the task's detail rows, insert one row per detail
            // line, then run one UPDATE per record adding amounts to the ApplyFreeze columns. With
            // xact_abort on, a runtime error in any statement rolls back the whole batch. A
            // partial freeze or a half-rewritten detail set is therefore never committed.
            StringBuilder sqlTemp = new StringBuilder();
            ParameterList param = new ParameterList();
            sqlTemp.Append("set xact_abort on begin transaction ");

            //创建或修改后，申请数据变化时，清除已有的申请数据
            sqlTemp.AppendLine(" delete "+BPMDBSetting.DBName+"..Budget_PurchasePlanDetail where TaskID="+ obj.TaskID);

            //申请明细
            for (int i = 0; i < obj.PurchasePlanDetailList.Count; i++)
            {
                BudgetPurchasePlanDetailDTO item = obj.PurchasePlanDetailList[i];
                string p = "@D" + i + "_";
                sqlTemp.Append(
                    " insert into " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail(TaskID,SubjectCode,SubjectName,CurrMonthMoneyPre,CanApplyMoney,Name,Unit,Price,CountNum,ApplyMoney,ApplyRemark) values(")
                    .Append(obj.TaskID).Append(",").Append(p).Append("SubjectCode")
                    .Append(","           ).Append(p).Append("SubjectName")
                    .Append(","           ).Append(item.CurrMonthMoneyPre   )
                    .Append(","           ).Append(item.CanApplyMoney      )
                    .Append(","           ).Append(p).Append("Name")
                    .Append(","           ).Append(p).Append("Unit")
                    .Append(","           ).Append(item.Price              )
                    .Append(","           ).Append(item.CountNum           )
                    .Append(","           ).Append(item.ApplyMoney         )
                    .Append(","           ).Append(p).AppendLine("ApplyRemark)");
                param.addParameter(p + "SubjectCode", SqlDbType.NVarChar, 0, Convert.ToString((object)item.SubjectCode));
                param.addParameter(p + "SubjectName", SqlDbType.NVarChar, 0, Convert.ToString((object)item.SubjectName));
                param.addParameter(p + "Name", SqlDbType.NVarChar, 0, Convert.ToString((object)item.Name));
                param.addParameter(p + "Unit", SqlDbType.NVarChar, 0, Convert.ToString((object)item.Unit));
                param.addParameter(p + "ApplyRemark", SqlDbType.NVarChar, 0, Convert.ToString((object)item.ApplyRemark));
            }

            //申请数据记录
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable recordHashtable = recordList[i];
                // SubjectCode is read and then removed, so only amount entries remain to
                // enumerate. The removal acts on the Hashtable passed in.
                string subjectCode = recordHashtable["SubjectCode"].ToString();

                recordHashtable.Remove("SubjectCode");
                IDictionaryEnumerator enumerator = recordHashtable.GetEnumerator();
                //以字段为单位:
                //update budget_detail set ops_applyfreeze+=?,loupan_applyfreeze+=?... where subject_code=...
                sqlTemp.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail ").Append(" set");
                int j = 0;
                while (enumerator.MoveNext())
                {
                    //增加所有申请补助冻结金额
                    string key = (enumerator.Key + "ApplyFreeze").Replace("]", "]]");
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    // An amount that fails to parse leaves value at 0, so that column gets +0 and
                    // is not rejected. Hashtable order does not matter, because j only numbers the
                    // parameters.
                    decimal.TryParse(Convert.ToString(enumerator.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    sqlTemp.Append("\n [" + key + "]" + "+=");
                    sqlTemp.Append(valueName + ",");

                }
                // Every column clause above ends with a comma, so UpdateDate must close the SET
                // list. Without it the statement would end in a dangling comma.
                sqlTemp.Append(" [UpdateDate]=getdate() ");
                sqlTemp.Append(" where BudgetPlanID=").Append(budgetPlanID);
                // budgetPlanID is an int appended as a literal. SubjectCode is bound per record as
                // @S{i}.
                sqlTemp.Append(" and SubjectCode=@S").Append(i).Append(" ");
                param.addParameter("@S" + i, SqlDbType.NVarChar, 0, subjectCode);
            }
            sqlTemp.Append("commit transaction ");
            return DataSource.Execute(sqlTemp.ToString(), param);

        }

        /// <summary>
        /// 完成月度采购计划后修改申请字段相应的申请冻结金额
        /// </summary>
        /// <param name="recordList"></param>
        /// <returns></returns>
        internal ReturnCode ExpenseApplyComplete(List<Hashtable> recordList, int budgetPlanID)
        {
            // For each amount, the same parameter is subtracted from prefix+ApplyFreeze and added
            // to prefix+ApplyedMoney. This moves the money from frozen to applied. For example,
            // 500 frozen becomes 0 frozen and 500 more applied. It assumes ExpenseApplyStart
            // already froze these same amounts.
            StringBuilder sqlTemp = new StringBuilder();
            ParameterList param = new ParameterList();
            sqlTemp.Append("set xact_abort on begin transaction ");

            
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable recordHashtable = recordList[i];

                string subjectCode = recordHashtable["SubjectCode"].ToString();

                recordHashtable.Remove("SubjectCode");
                IDictionaryEnumerator enumerator = recordHashtable.GetEnumerator();
                //以字段为单位:
                //update budget_detail set ops_applyfreeze+=?,loupan_applyfreeze+=?... where subject_code=...
                sqlTemp.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail ").Append(" set");
                int j = 0;
                while (enumerator.MoveNext())
                {
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(Convert.ToString(enumerator.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);

                    //减去所有冻结金额 一次清零
                    string ApplyFreeze = (enumerator.Key + "ApplyFreeze").Replace("]", "]]");
                    sqlTemp.Append("\n [" + ApplyFreeze + "]" + "-=");
                    sqlTemp.Append(valueName + ",");

                    //累加到补助已申请金额字段上
                    string ApplyedMoney = (enumerator.Key + "ApplyedMoney").Replace("]", "]]");
                    sqlTemp.Append("\n [" + ApplyedMoney + "]" + "+=");
                    sqlTemp.Append(valueName + ",");
                }
                sqlTemp.Append(" [UpdateDate]=getdate() ");
                sqlTemp.Append(" where BudgetPlanID=").Append(budgetPlanID);
                sqlTemp.Append(" and SubjectCode=@S").Append(i).Append(" ");
                param.addParameter("@S" + i, SqlDbType.NVarChar, 0, subjectCode);
            }
            sqlTemp.Append("commit transaction ");
            return DataSource.Execute(sqlTemp.ToString(), param);

        }

        /// <summary>
        /// (取消申请或结束申请)用来解冻该月度经费申请单在预算科目下面的经费冻结金额
        /// </summary>
        /// <param name="recordList">本行记录的Hashtable列表</param>
        /// <returns></returns>
        internal ReturnCode UnFreezeExpenseApplyData(List<Hashtable> recordList, int planID, int taskID)
        {
            // Exact reverse of ExpenseApplyStart's column additions: the same amounts are
            // subtracted from prefix+ApplyFreeze. Detail rows are not touched.
            StringBuilder sqlTemp = new StringBuilder();
            ParameterList param = new ParameterList();
            sqlTemp.Append("set xact_abort on begin transaction ");

            
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable recordHashtable = recordList[i];
                string subjectCode = recordHashtable["SubjectCode"].ToString();

                recordHashtable.Remove("SubjectCode");
                IDictionaryEnumerator enumerator = recordHashtable.GetEnumerator();
                //以字段为单位:
                //update budget_detail set ops_applyfreeze+=?,loupan_applyfreeze+=?... where subject_code=...
                sqlTemp.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail ").Append(" set");
                int j = 0;
                while (enumerator.MoveNext())
                {
                    //减去所有申请补助冻结金额
                    string key = (enumerator.Key + "ApplyFreeze").Replace("]", "]]");
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(Convert.ToString(enumerator.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    sqlTemp.Append("\n [" + key + "]" + "-=");
                    sqlTemp.Append(valueName + ",");

                }
                sqlTemp.Append(" [UpdateDate]=getdate() ");
                sqlTemp.Append(" where BudgetPlanID=").Append(planID);
                sqlTemp.Append(" and SubjectCode=@S").Append(i).Append(" ");
                param.addParameter("@S" + i, SqlDbType.NVarChar, 0, subjectCode);
            }
            sqlTemp.Append("commit transaction ");
            return DataSource.Execute(sqlTemp.ToString(), param);
        }

        /// <summary>
        /// 更新提交时间
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        internal bool UpdateLastCommitDateTime(int taskID)
        {
            // Returns true only when Execute reports code 100.
            string sql = "update " + BPMDBSetting.DBName + "..Budget_PurchasePlan set LastCommitDateTime=getdate() where TaskID=@TaskID";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            DataTable tableResult = new DataTable();
            ReturnCode code = DataSource.Execute(sql, param);
            if (code.Code == 100)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 回滚报销导致的经费消耗:经费重新释放回去
        /// 用来解冻此月度经费申请单在预算科目下面的已申请总金额(导致减少总申请金额)
        /// </summary>
        /// <param name="recordList">本行记录的Hashtable列表</param>
        /// <returns></returns>
        internal ReturnCode UndoModifyExpenseApplyData(List<Hashtable> recordList, int budgetPlanID, int TaskID)
        {
            // Reverses ExpenseApplyComplete's addition by subtracting the amounts from
            // prefix+ApplyedMoney. ApplyFreeze is left unchanged, so after completion it releases
            // the budget again.
            StringBuilder sqlTemp = new StringBuilder();
            ParameterList param = new ParameterList();
            sqlTemp.Append("set xact_abort on begin transaction ");

           
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable recordHashtable = recordList[i];
                string subjectCode = recordHashtable["SubjectCode"].ToString();

                recordHashtable.Remove("SubjectCode");
                IDictionaryEnumerator enumerator = recordHashtable.GetEnumerator();
                //以字段为单位:
                //update budget_detail set ops_applyfreeze+=?,loupan_applyfreeze+=?... where subject_code=...
                sqlTemp.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail").Append(" set");
                int j = 0;
                while (enumerator.MoveNext())
                {
                    //减去已申请金额
                    string key = (enumerator.Key + "ApplyedMoney").Replace("]", "]]");
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(Convert.ToString(enumerator.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    sqlTemp.Append("\n [" + key + "]" + "-=");
                    sqlTemp.Append(valueName + ",");
                }
                sqlTemp.Append(" [UpdateDate]=getdate() ");
                sqlTemp.Append(" where BudgetPlanID=").Append(budgetPlanID);
                sqlTemp.Append(" and SubjectCode=@S").Append(i).Append(" ");
                param.addParameter("@S" + i, SqlDbType.NVarChar, 0, subjectCode);
            }
            sqlTemp.Append("commit transaction ");
            return DataSource.Execute(sqlTemp.ToString(), param);
        }

        /// <summary>
        /// 查找依赖此记录的后续月度经费申请单
        /// </summary>
        /// <param name="taskID"></param>
        /// <returns></returns>
        internal DataTable FindAfterSerial(int taskID)
        {           
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            DataTable dtReturn = new DataTable();
            // The stored procedure fills one table of dependent flows. Callers read its ProcessNum
            // and ProcessName columns.
            DataSource.RunProc("Budget_PurchasePlan_FindAfterRelatedBudgetFlow", param, dtReturn);
            return dtReturn;            
        }

        //分页显示数据行
        public DataTable GetByQuery(int pageSize, int currentPage, string condition, 
            string orderby, out int totalCount)
        {
            // The procedure returns two result sets. Table 0 is the requested page, and table 1
            // holds the total row count in its first cell, which fills totalCount.
            ParameterList param = new ParameterList();
            param.addParameter("@PageIndex", SqlDbType.Int, 4, currentPage);
            param.addParameter("@PageSize", SqlDbType.Int, 4, pageSize);
            param.addParameter("@Condition", SqlDbType.NVarChar, 1000, condition);
            param.addParameter("@OrderBy", SqlDbType.NVarChar, 250, orderby);


            DataSet ds = new DataSet();
            ReturnCode code = DataSource.RunProc("Budget_PurchasePlan_GetByQuery", param, ds);

            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);

            return ds.Tables[0];
        }

        public DataTable BudgetPurchasePlanDetail(int PurchasePlanID)
        {
            // The int argument is appended as a literal and matched against the detail table's
            // TaskID column.
            string sql = "select * from " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail  where TaskID = " + PurchasePlanID.ToString();

            DataTable dtReturn = new DataTable();
            DataSource.Query(sql, null, dtReturn);
            return dtReturn;
        }
        
    }
}
