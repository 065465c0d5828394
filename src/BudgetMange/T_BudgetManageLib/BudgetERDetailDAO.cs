using System;
using System.Data;
using System.Data.SqlClient;
 
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado; 
using COSystemLib.BPMWorkFlow;
using COSystemLib.BranchDocnoLib;

namespace BudgetManageLib
{
    /// <summary>
    /// Data access for Budget_ExpenseReportDetail rows, together with their report header and loan
    /// detail lookups.
    /// </summary>
    public class BudgetERDetailDAO : BusinessBase
    {
        private string _dbName;

        public string DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }

        /// <summary>
        /// The base class receives the detail table name. DbName is set once here and is used as
        /// the database prefix in the DbName..Table names of FindByExpenseReportID and
        /// FindByLoanID.
        /// </summary>
        public BudgetERDetailDAO()
            : base("Budget_ExpenseReportDetail")
        {
            _dbName = BPMUtility.GetDbName(false);
        }

        /// <summary>
        /// Requires every column read below to exist in the row. A missing column makes the DataRow
        /// indexer throw ArgumentException. Month is never filled here, so it stays 0.
        /// </summary>
        internal BudgetERDetailDTO RowToObj(DataRow dr)
        {
            BudgetERDetailDTO reDTO = new BudgetERDetailDTO();

            reDTO.ExpenseDetail = PublicFuction.CNullToStr(dr["ExpenseDetail"]);
            reDTO.ReportMoney = PublicFuction.CNullToDec(dr["ReportMoney"]);
            reDTO.SubjectCode = PublicFuction.CNullToStr(dr["SubjectCode"]);
            reDTO.DepartmentName = PublicFuction.CNullToStr(dr["DepartmentName"]);
            reDTO.SubjectName = PublicFuction.CNullToStr(dr["SubjectName"]);
            reDTO.TaskID = PublicFuction.CNullToInt(dr["TaskID"]);
            reDTO.TermID = PublicFuction.CNullToInt(dr["TermID"]);
            reDTO.BudgetPlanID = PublicFuction.CNullToInt(dr["BudgetPlanID"]);
            
            return reDTO;
           
        }

        /// <summary>
        /// 根据费用报销单编号查询费用报销单明细
        /// </summary>
        /// <param name="expenseReportID">
        /// 费用报销主表</param>
        /// <returns>
        /// 返回费用报销单明细数据表</returns>
        public DataTable FindByExpenseReportID(int expenseReportID)
        {
            string sqlExtend = "";
            string condition = " where a.TaskID=@expenseReportID ";

            // With the setting at "1", left joins keep detail rows that have no matching header.
            // The returned BudgetPlanID is the header's value when it is positive, otherwise the
            // detail's. The department comes from the plan chosen the other way round, which
            // prefers the detail's plan.
            if (new SystemParamValue().getParamValue("1040202010", "1").Equals("1"))
            { 
                 sqlExtend += @"select case when isnull(b.BudgetPlanID,0)>0 then b.BudgetPlanID else a.BudgetPlanID end as BudgetPlanID,a.* 
 ,c.DepartmentName 
FROM " + DbName + @"..Budget_ExpenseReportDetail a 
 left join " + DbName + @"..Budget_ExpenseReport B on A.TaskID=B.TaskID 
 left join " + DbName + @"..Budget_BudgetPlan C on (case when isnull(a.BudgetPlanID,0)>0 then a.BudgetPlanID else B.BudgetPlanID end)=C.TaskID "; 
            }
            else 
            { 
                // This branch is an inner join, so details without a header are dropped. The
                // trailing space in condition is what separates the appended "and".
                sqlExtend += @"select b.BudgetPlanID ,a.*,b.DepartmentName from " + DbName + @"..Budget_ExpenseReportDetail a," + DbName + @"..Budget_ExpenseReport b ";
                condition += "and a.TaskID=b.TaskID";
            }

            ParameterList param = new ParameterList();
            param.addParameter("@expenseReportID", SqlDbType.Int,0, expenseReportID);

            DataTable dt = new DataTable();

            ReturnCode rc = DataSource.Query(sqlExtend + condition, param, dt);

            return dt;
        }

        /// <summary>
        /// 根据科目编号,预算方案ID，月份查询费用报表明细
        /// </summary>
        /// <param name="subjectCode">
        /// 科目编码</param>
        /// <param name="budgetPlanID">
        /// 预算方案ID</param>
        /// <param name="month">
        /// 月份</param>
        /// <returns>
        /// 返回费用报销单明细数据表</returns>
        public DataTable Find(string subjectCode, int budgetPlanID, int month)
        {
            // month() ignores the year, so only BudgetPlanID limits the period. A month outside
            // 1-12 matches nothing. SQL Server ignores trailing spaces when comparing with =, so
            // 'Approved  ' matches 'Approved'.
            string condition = " b.BudgetPlanID=@BudgetPlanID and month(b.ReportDate) = @Month and a.SubjectCode=@SubjectCode and t.State ='Approved  '";

            
            ParameterList param = new ParameterList();
            DataTable dt;

            param.addParameter("@BudgetPlanID", SqlDbType.Int,0, budgetPlanID);
            param.addParameter("@Month", SqlDbType.Int,0, month);
            param.addParameter("@SubjectCode", SqlDbType.VarChar, 20, subjectCode);

            dt = FindByCondition(condition, param);

            return dt;
        }

        /// <summary>
        /// 根据条件查询数据表
        /// </summary>
        /// <param name="condition">
        /// 条件</param>
        /// <param name="param">
        /// 参数列表</param>
        /// <returns>
        /// 返回数据表</returns>
        private DataTable FindByCondition(string condition, ParameterList param)
        {

            // This query uses BPMDBSetting.DBName rather than DbName, so changing DbName does not
            // affect Find. The condition text is appended as raw SQL, so values must come in
            // through param. A null or empty condition returns every approved and unapproved
            // joined row.
            string sql = "select a.*, b.BudgetPlanID from " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail a," + BPMDBSetting.DBName + "..Budget_ExpenseReport b," + BPMDBSetting.DBName + "..BPMInstTasks t " + " where a.TaskID = t.TaskID  and a.TaskID=b.TaskID";
            if (!string.IsNullOrEmpty(condition))
            {
                sql += " and " + condition;
            }
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);

            return dt;
        }

        /// <summary>
        /// 借款单
        /// </summary>
        /// <param name="expenseReportID"></param>
        /// <returns></returns>
        public DataTable FindByLoanID(int expenseReportID)
        {
            // The argument is matched against the loan's TaskID in Budget_LoanDetail and
            // Budget_Loan, whatever its name says.
            string sql = "select b.BudgetPlanID ,a.* from " + DbName + "..Budget_LoanDetail a," + DbName + "..Budget_Loan b  where a.TaskID=@expenseReportID and a.TaskID=b.TaskID";

            ParameterList param = new ParameterList();
            param.addParameter("@expenseReportID", SqlDbType.Int,0, expenseReportID);

            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, param, dt);

            return dt;
        }
    }
}
