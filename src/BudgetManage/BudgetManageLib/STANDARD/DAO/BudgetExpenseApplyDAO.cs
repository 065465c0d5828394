/*
 * Reads and writes the expense application tables and moves money between the per-subject budget
 * columns of Budget_BudgetDetail as an application goes through its workflow. ExpenseApplyStart
 * saves the detail lines and adds the applied amounts to the freeze columns. ExpenseApplyComplete
 * moves the amounts from freeze to applied, UnFreezeExpenseApplyData releases the freeze, and
 * UndoModifyExpenseApplyData takes applied money back. Each of these four builds one SQL batch
 * wrapped in a transaction. Each record is a Hashtable holding a SubjectCode plus
 * column-prefix/amount pairs, and the same record list is expected for the matching reverse call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using COSystemLib.Base;
using System.Data;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
namespace BudgetManageLib
{
    public class BudgetExpenseApplyDAO : COSystemLib.BusinessBase
    {
        public BudgetExpenseApplyDAO()
            : base("Budget_ExpenseApply")
        {

        }
        /// <summary>
        /// Looks up the application header for one workflow task through findByCondition, which
        /// aliases the table as a, so the condition must use the a. prefix.
        /// </summary>
        public DataTable findByTaskID(int taskID)
        {
            string condition = " a.TaskID =@TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            return findByCondition(condition,param);
        }
        public DataTable findByCondition(string condition, ParameterList param)
        {
            // The constant 1=1 lets any condition be appended with a plain " and " whether or not
            // one is given; an empty condition returns every row. The condition is raw SQL, and
            // only the param list is bound.
            string sql = "select * from " + BPMDBSetting.DBName+"..Budget_ExpenseApply a where 1=1";
            if (!string.IsNullOrEmpty(condition))
            {
                sql = sql + " and " + condition;
            }
            DataTable dt = new DataTable();
            DataSource.Query(sql,param,dt);
            return dt;
        }
        #region 控制申请金额

        /// <summary>
        /// 控制申请金额:保存申请的科目明细并冻结申请金额
        /// </summary>
        /// <param name="recordList"></param>
        /// <param name="obj"></param>
        /// <param name="budgetPlanID"></param>
        /// <returns></returns>
        internal ReturnCode ExpenseApplyStart(List<Hashtable> recordList, BudgetExpenseApplyDTO obj, int budgetPlanID)
        {
            // Builds a single batch that replaces the task's detail lines and raises the freeze
            // columns of every subject in recordList, executed as one call.
            System.Text.StringBuilder sb = new StringBuilder();
            ParameterList param = new ParameterList();
            // With xact_abort on, SQL Server rolls back the whole transaction on any runtime
            // error, so the detail rewrite and the freeze updates succeed or fail together.
            sb.Append("set xact_abort on begin transaction ");
            //保存申请的科目明细
            sb.AppendLine(" delete "+BPMDBSetting.DBName+"..Budget_ExpenseApplyDetail where TaskID=" + obj.TaskID);
            // Together with the preceding delete, these inserts replace the task's detail rows, so
            // running the start step again rewrites the lines instead of adding duplicates.
            for (int i = 0; i < obj.ExpenseApplyDetailList.Count; i++)
            {
                BudgetExpenseApplyDetailDTO dto=obj.ExpenseApplyDetailList[i];
                // The values are positional, so their order must match the column order of
                // Budget_ExpenseApplyDetail. The text fields are quoted and escaped through
                // EscapeSql, and the numbers are written unquoted.
                sb.Append(" insert into "+BPMDBSetting.DBName+"..Budget_ExpenseApplyDetail values(").Append(obj.TaskID).Append(",'").Append(EscapeSql(dto.SubjectCode)).Append("','")
                    .Append(EscapeSql(dto.SubjectName)).Append("',").Append(dto.CurrMonthMoneyPre).Append(",")
                    .Append(dto.CanApplyMoney).Append(",")
                    .Append(dto.ApplyMoney).Append(",")
                    .Append(dto.IsOtherSubject)
                    .AppendLine(")");
                
            }

            //申请冻结金额
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable ht = recordList[i];
                // SubjectCode is read and then removed from the caller's Hashtable so that every
                // remaining entry is a column prefix with an amount; the record is changed in
                // place.
                string subjectCode = ht["SubjectCode"].ToString();
                ht.Remove("SubjectCode");

                IDictionaryEnumerator enu = ht.GetEnumerator();
                sb.Append("update "+BPMDBSetting.DBName+"..Budget_BudgetDetail ").Append(" set");
                int j = 0;
                while (enu.MoveNext())
                {
                    // Parameter names are unique across the whole batch: the third amount of the
                    // second record becomes @V1_2.
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    // A value that does not parse as a decimal becomes 0, so that column gets a
                    // no-op += 0 instead of an error.
                    decimal.TryParse(Convert.ToString(enu.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    // The column is the Hashtable key plus a suffix. Doubling ] keeps the name
                    // valid inside the [ ] quoting; for example key K gives
                    // [KApplyFreeze]+=@V0_0,.
                    string colName = (enu.Key + "ApplyFreeze").Replace("]", "]]");
                    sb.Append("\n [" + colName + "]+=");
                    sb.Append(valueName + ",");

                }
                // Every column assignment ends with a comma, and this UpdateDate assignment closes
                // the set list so the SQL stays valid.
                sb.Append(" [UpdateDate]=getdate() ");
                // The row is identified by plan and subject. If no row matches, the update
                // silently changes nothing for that record.
                sb.Append(" where BudgetPlanID=").Append(budgetPlanID);

                sb.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");

            }
            sb.Append("commit transaction ");

            return DataSource.Execute(sb.ToString(), param);
        }

        /// <summary>
        /// Used at final approval: each amount is subtracted from the freeze column and added to
        /// the applied column of the same subject row, so the total held against the budget stays
        /// the same.
        /// </summary>
        internal ReturnCode ExpenseApplyComplete(List<Hashtable> recordList, int budgetPlanID)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            ParameterList param = new ParameterList();
            sb.Append("set xact_abort on begin transaction ");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable ht = recordList[i];
                string subjectCode = ht["SubjectCode"].ToString();
                ht.Remove("SubjectCode");

                IDictionaryEnumerator enu = ht.GetEnumerator();
                sb.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail ").Append(" set");
                int j = 0;
                while (enu.MoveNext())
                {
                    // Both assignments reuse the same parameter, so the amount that leaves the
                    // freeze column is exactly the amount that enters the applied column.
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(Convert.ToString(enu.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    //扣减冻结金额
                    string colName = (enu.Key + "ApplyFreeze").Replace("]", "]]");
                    sb.Append("\n [" + colName + "]-=");
                    sb.Append(valueName + ",");
                    //增加已申请金额
                    string colName2 = (enu.Key + "ApplyedMoney").Replace("]", "]]");
                    sb.Append("\n [" + colName2 + "]+=");
                    sb.Append(valueName + ",");

                }
                sb.Append(" [UpdateDate]=getdate() ");
                sb.Append(" where BudgetPlanID=").Append(budgetPlanID);

                sb.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");

            }
            sb.Append("commit transaction ");

            return DataSource.Execute(sb.ToString(), param);
        }
        /// <summary>
        /// 解冻申请金额
        /// </summary>
        /// <param name="recordList"></param>
        /// <param name="planID"></param>
        /// <param name="taskID"></param>
        /// <returns></returns>
        internal ReturnCode UnFreezeExpenseApplyData(List<Hashtable> recordList, int planID, int taskID)
        {
            // Reverses ExpenseApplyStart's freeze by subtracting each amount from its ApplyFreeze
            // column. The taskID argument does not enter the SQL, and detail lines are left as
            // they are.
            System.Text.StringBuilder sb = new StringBuilder();
            ParameterList param = new ParameterList();
            sb.Append("set xact_abort on begin transaction ");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable ht = recordList[i];
                string subjectCode = ht["SubjectCode"].ToString();
                ht.Remove("SubjectCode");

                IDictionaryEnumerator enu = ht.GetEnumerator();
                sb.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail ").Append(" set");
                int j = 0;
                while (enu.MoveNext())
                {
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(Convert.ToString(enu.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    string colName = (enu.Key + "ApplyFreeze").Replace("]", "]]");
                    sb.Append("\n [" + colName + "]-=");
                    sb.Append(valueName + ",");

                }
                sb.Append(" [UpdateDate]=getdate() ");
                sb.Append(" where BudgetPlanID=").Append(planID);
                sb.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");

            }
            sb.Append("commit transaction ");

             return DataSource.Execute(sb.ToString(), param);
        }
        #endregion

        #region update 最后提交时间,以便计算实际流程耗时

        /// <summary>
        /// Stamps the header's LastCommitDateTime with the database clock, and returns true only
        /// when Execute reports code 100.
        /// </summary>
        internal bool UpdateLastCommitDateTime(int taskID)
        {
            string sql = "update " + BPMDBSetting.DBName + "..Budget_ExpenseApply set LastCommitDateTime=getdate() where TaskID=@TaskID";

            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            DataTable table = new DataTable();
            ReturnCode rc = DataSource.Execute(sql, param);
            if (rc.Code == 100)
                return true;
            else
                return false;
        }
        #endregion

        #region 各种对象(delete,退回流程)


        /// <summary>
        /// 扣回已申请金额
        /// </summary>
        /// <param name="recordList"></param>
        /// <param name="budgetPlanID"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        internal ReturnCode UndoModifyExpenseApplyData(List<Hashtable> recordList, int budgetPlanID,int TaskID)
        {
            // Reverses ExpenseApplyComplete's applied part by subtracting each amount from its
            // ApplyedMoney column; freeze columns are untouched.
            System.Text.StringBuilder sb = new StringBuilder();
            ParameterList param = new ParameterList();
            sb.Append("set xact_abort on begin transaction ");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable ht = recordList[i];
                string subjectCode = ht["SubjectCode"].ToString();
                ht.Remove("SubjectCode");

                IDictionaryEnumerator enu = ht.GetEnumerator();
                sb.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail").Append(" set");
                int j = 0;
                while (enu.MoveNext())
                {
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(Convert.ToString(enu.Value), out value);
                    param.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    //扣减已申请金额
                    string colName = (enu.Key + "ApplyedMoney").Replace("]", "]]");
                    sb.Append("\n [" + colName + "]-=");
                    sb.Append(valueName + ",");

                }
                sb.Append(" [UpdateDate]=getdate() ");

                sb.Append(" where BudgetPlanID=").Append(budgetPlanID);
                sb.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");
            }

            sb.Append("commit transaction ");

            return DataSource.Execute(sb.ToString(), param);
        }

        internal DataTable FindAfterSerial(int taskID)
        {
            //通过存储过程查找
            ParameterList paramList = new ParameterList();
            // The stored procedure returns the later processes that used this task's data. Callers
            // read the ProcessNum and ProcessName columns and treat any row as a reason to block.
            paramList.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, taskID);

            DataTable dt = new DataTable();
            DataSource.RunProc("Budget_ExpenseApply_FindAfterRelatedBudgetFlow", paramList, dt);
            return dt;
        }

        #endregion

        #region 自定义方法
        /// <summary>
        /// 根据查询条件得数据实体集
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="condition"></param>
        /// <param name="orderby"></param>
        /// <param name="totalCount"></param>
        /// <returns></returns>
        public DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            //创建存储过程参数
            ParameterList paramList = new ParameterList();
            // Paging and filtering are done in the stored procedure. The condition is passed as a
            // full SQL fragment in an NVarChar parameter.
            paramList.addParameter("@PageIndex", System.Data.SqlDbType.Int, 4, currentPage);
            paramList.addParameter("@PageSize", System.Data.SqlDbType.Int, 4, pageSize);
            paramList.addParameter("@Condition", System.Data.SqlDbType.NVarChar, 0, condition);
            paramList.addParameter("@OrderBy", System.Data.SqlDbType.NVarChar, 250, orderby);

            DataSet ds = new DataSet();
            //执行存储过程
            ReturnCode rc=DataSource.RunProc("Budget_ExpenseApply_GetByQuery", paramList, ds) ;
            // The procedure must return two result sets: rows in the first, and the total count in
            // the first cell of the second. Fewer tables or no rows make this line throw.
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];

        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal static string EscapeSql(string value)
        {
            // Doubles single quotes so a value can sit inside a '...' SQL literal, for example
            // O'Neil becomes O''Neil. Null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion
    }
}
