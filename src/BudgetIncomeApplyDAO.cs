/*
 * Runs the SQL behind BudgetIncomeApply against tables in BPMDBSetting.DBName. It reads the form
 * row by TaskID, rewrites detail lines, adds or subtracts applied amounts in Budget_BudgetDetail,
 * stamps LastCommitDateTime and pages through a stored procedure. Each write builds one batch that
 * starts with set xact_abort on and a transaction, so a runtime error in any statement rolls back
 * the whole batch. The amount updates take one Hashtable per subject, whose keys other than
 * SubjectCode name column prefixes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    internal class BudgetIncomeApplyDAO : BusinessBase
    {
        public BudgetIncomeApplyDAO() : base("Budget_IncomeApply") { }
        /// <summary>
        /// 查询自己的费用申请
        /// </summary>
        /// <returns></returns>
        public DataTable findByTaskID(int taskID)
        {
            string condition = " a.TaskID =@TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
            return findByCondition(condition, param);
        }
        public DataTable findByCondition(string condition, ParameterList param)
        {
            // The condition is appended after 'and', so it must be a bare predicate such as "
            // a.TaskID =@TaskID ". A null or empty condition returns every row of
            // Budget_IncomeApply.
            string sql = "select * from " + BPMDBSetting.DBName + "..Budget_IncomeApply a where 1=1";
            if (!string.IsNullOrEmpty(condition))
            {
                sql += " and " + condition;
            }
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);
            return dt;
        }
        /// <summary>
        /// 提交到预算明细表
        /// </summary>
        internal ReturnCode IncomeApplyStart(List<Hashtable> recordList,BudgetIncomeApplyDTO obj, int budgetPlanID)
        {
            StringBuilder sql = new StringBuilder();
            ParameterList parameterList = new ParameterList();
            // With xact_abort on, SQL Server rolls back the open transaction on any runtime error,
            // so the delete never stands without the inserts.
            sql.Append("set xact_abort on begin transaction ");
            // The task's existing lines are removed first, so a repeated submit replaces them
            // rather than adding more. An empty detail list leaves the task with no lines.
            sql.AppendLine(" delete " + BPMDBSetting.DBName + "..Budget_IncomeApplyDetail where TaskID="+obj.TaskID);
            //更新预算明细
            for (int i = 0; i < obj.IncomeApplyDetailList.Count; i++)
            {
                BudgetIncomeApplyDetailDTO applyDatail = obj.IncomeApplyDetailList[i];
                // The insert has no column list, so the values must follow the table's column
                // order: TaskID, subject code, subject name, CurrMonthMoneyPre, ApplyMoney,
                // IsOtherSubject. Text values are bound as @SubjectCode0, @SubjectName0 and so on
                // by index, while the numbers are written into the SQL as text.
                sql.Append(" insert into " + BPMDBSetting.DBName + "..Budget_IncomeApplyDetail values(")
                .Append(obj.TaskID).Append(",")
                   .Append("@SubjectCode").Append(i).Append(",")
                   .Append("@SubjectName").Append(i).Append(",")
                   .Append(applyDatail.CurrMonthMoneyPre).Append(",")
                   .Append(applyDatail.ApplyMoney).Append(",")
                   .Append(applyDatail.IsOtherSubject).AppendLine(")");
                parameterList.addParameter("@SubjectCode" + i, SqlDbType.NVarChar, 4000, applyDatail.SubjectCode ?? "");
                parameterList.addParameter("@SubjectName" + i, SqlDbType.NVarChar, 4000, applyDatail.SubjectName ?? "");
            }
            sql.Append("commit transaction ");
            return DataSource.Execute(sql.ToString(), parameterList);
        }
        /// <summary>
        /// 应付金额计算
        /// </summary>
        internal ReturnCode IncomeApplyComplete(List<Hashtable> recordList, int budgetPlanID)
        {
            StringBuilder sql = new StringBuilder();
            ParameterList parameterList = new ParameterList();
            sql.Append("set xact_abort on begin transaction ");
            //更新预算明细
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable row = recordList[i];
                // SubjectCode is read and then removed from the Hashtable passed in, so only
                // amount keys remain when the enumeration below runs.
                string subjectCode = row["SubjectCode"].ToString();
                row.Remove("SubjectCode");
                System.Collections.IDictionaryEnumerator ienumrator = row.GetEnumerator();
                sql.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail ").Append(" set");
                int j = 0;
                while (ienumrator.MoveNext())
                {
                    // Each key K becomes column [KMoneyReal], with any ']' doubled for bracket
                    // quoting. Row 0 {SubjectCode:"S1", K:"150"} for plan 7 gives 'update ... set
                    // [KMoneyReal]+=@V0_0, [UpdateDate]=getdate() where BudgetPlanID=7 and
                    // SubjectCode=@SubjectCode0', with @V0_0 = 150. A value that does not parse as
                    // a decimal becomes 0 and adds nothing.
                    string coul = string.Format("{0}MoneyReal", ienumrator.Key).Replace("]", "]]");
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(ienumrator.Value.ToString(), out value);
                    parameterList.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    sql.Append("\n [" + coul + "]+=");
                    sql.Append(valueName + ",");
                }
                // UpdateDate is always the last assignment, which absorbs the comma left after
                // each amount.
                sql.Append(" [UpdateDate]=getdate() ");
                sql.Append(" where BudgetPlanID=").Append(budgetPlanID);
                sql.Append(" and SubjectCode=@SubjectCode").Append(i).Append(" ");
                parameterList.addParameter("@SubjectCode" + i, SqlDbType.NVarChar, 4000, subjectCode);
            }
            sql.Append("commit transaction ");
            return DataSource.Execute(sql.ToString(), parameterList);
        }
        /// <summary>
        /// 更新最后一次提交时间
        /// </summary>
        /// <param name="taskID"></param>
        internal bool UpdateLastCommitDateTime(int taskID)
        {
           string sql="update "+BPMDBSetting.DBName+"..Budget_IncomeApply set LastCommitDateTime=getdate() where TaskID=@TaskID";
            ParameterList parameters=new ParameterList();
            parameters.addParameter("@TaskID",SqlDbType.Int,0,taskID);

            DataTable rslts = new DataTable();
            ReturnCode rc = DataSource.Execute(sql, parameters);
            // Returns true only when Execute reports Code 100.
            if (rc.Code == 100)
            {
                return true;
            }
            else { return false; }
        }

        /// <summary>
        /// 根据任务号撤销相关表的任务数据
        /// </summary>
        internal ReturnCode UndoModifyIncomeApplyData(List<Hashtable> recordList, int budgetPlanID,int TaskID)
        {
            StringBuilder sql = new StringBuilder();
            ParameterList parameterList = new ParameterList();
            sql.Append("set xact_abort on begin transaction ");
            //还原预算计划
            for (int i = 0; i < recordList.Count; i++)
            {
                // Mirrors IncomeApplyComplete with -= instead of +=, so given the same rows it
                // subtracts exactly what was added. It also removes SubjectCode from each
                // Hashtable.
                Hashtable row = recordList[i];
                string subjectCode = row["SubjectCode"].ToString();
                row.Remove("SubjectCode");
                System.Collections.IDictionaryEnumerator ienumrator = row.GetEnumerator();
                sql.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail").Append(" set");
                int j = 0;
                while (ienumrator.MoveNext())
                {
                    string coul = string.Format("{0}MoneyReal", ienumrator.Key).Replace("]", "]]");
                    string valueName = "@V" + i + "_" + j++;
                    decimal value;
                    decimal.TryParse(ienumrator.Value.ToString(), out value);
                    parameterList.addParameter(valueName, SqlDbType.Decimal, 0, value);
                    sql.Append("\n [" + coul + "]-=");
                    sql.Append(valueName + ",");
                }
                sql.Append(" [UpdateDate]=getdate() ");
                sql.Append(" where BudgetPlanID=").Append(budgetPlanID);
                sql.Append(" and SubjectCode=@SubjectCode").Append(i).Append(" ");
                parameterList.addParameter("@SubjectCode" + i, SqlDbType.NVarChar, 4000, subjectCode);
            }
            sql.Append("commit transaction ");
            return DataSource.Execute(sql.ToString(), parameterList);
        }
        #region 分页
        /// <summary>
        /// 查询分页
        /// </summary>
        /// <param name="pageSize">每一页的数量</param>
        /// <param name="currentPage">当前第几页</param>
        /// <param name="condition">条件</param>
        /// <param name="totalCount">返回一共有多少页</param>
        /// <returns>返回一个数据集,表结构与数据源表一致</returns>
        public DataTable GetByQuery(int pageSize, int currentPage, string condition, out int totalCount)
        {
            ParameterList paraList = new ParameterList();
            // The page index, page size, filter text and a fixed order by LastCommitDateTime desc
            // all go to the stored procedure as parameters.
            paraList.addParameter("@PageIndex", SqlDbType.Int, 4, currentPage);
            paraList.addParameter("@PageSize", SqlDbType.Int, 4, pageSize);
            paraList.addParameter("@Condition", SqlDbType.NVarChar, 1000, condition);
            paraList.addParameter("@OrderBy", SqlDbType.NVarChar, 250, "a.LastCommitDateTime desc");
            DataSet ds = new DataSet();
            ReturnCode rc = DataSource.RunProc("Budget_IncomeApply_GetByQuery", paraList, ds);
            // The procedure must return two result sets: the page rows first, then a single cell
            // holding the total, which fills totalCount.
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }
        #endregion
    }
}
