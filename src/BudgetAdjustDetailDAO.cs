/*
 * Reads budget adjustment detail rows from Budget_BudgetAdjustDetail, resolving the database name
 * through BPMUtility.GetDbName on each call and running parameterized queries on DataSource. One
 * query lists one adjustment's details along with the BudgetPlanID of its header. Another finds
 * details for a given plan, subject and month on tasks still Running. RowToObj maps a detail row
 * to a BudgetAdjustDetailDTO.
 */
using System.Data;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.WebBaseForm;

using System.Data.SqlClient;

namespace BudgetManageLib
{
    public class BudgetAdjustDetailDAO : BusinessBase
    {

        /// <summary>
        /// budgetAdjustID is matched against the adjustment's TaskID, and each detail row also
        /// gains the header's BudgetPlanID.
        /// </summary>
        public DataTable FindByBudgetAdjustID(int budgetAdjustID)
        {
            string DbName = BPMUtility.GetDbName(false);
            string sql = "select a.*,b.BudgetPlanID from " + DbName + "..Budget_BudgetAdjustDetail a, "
                + DbName + "..Budget_BudgetAdjust b where a.TaskID=@budgetAdjustID and a.TaskID=b.TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@budgetAdjustID", SqlDbType.Int, 0, budgetAdjustID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, param, dt);
            return dt;
        }


        /// <summary>
        /// Reads the SubjectName column into SubjectCodeName and leaves SubjectDiretion at 0. Rows
        /// from Find lack SubjectName and Remark, so they cannot be mapped here.
        /// </summary>
        internal BudgetAdjustDetailDTO RowToObj(DataRow dr)
        {
            BudgetAdjustDetailDTO DTO = new BudgetAdjustDetailDTO();
            DTO.AfterMoney = PublicFuction.CNullToDec(dr["AfterMoney"]);
            DTO.BeforeMoney = PublicFuction.CNullToDec(dr["BeforeMoney"]);
            DTO.ModifyMoney = PublicFuction.CNullToDec(dr["ModifyMoney"]);
            DTO.Month = PublicFuction.CNullToInt(dr["Month"]);
            DTO.SubjectCode = PublicFuction.CNullToStr(dr["SubjectCode"]);
            DTO.SubjectCodeName = PublicFuction.CNullToStr(dr["SubjectName"]);
            DTO.TaskID = PublicFuction.CNullToInt(dr["TaskID"]);
            DTO.TermID = PublicFuction.CNullToInt(dr["TermID"]);
            DTO.Remark = PublicFuction.CNullToStr(dr["Remark"]);
            return DTO;
        }

        /// <summary>
        /// 查找某个预算计划中处理中的调整单此科目此月份的调整明细
        /// </summary>
        /// <param name="budgetPlanID"></param>
        /// <param name="subject"></param>
        /// <param name="month"></param>
        internal DataTable Find(int budgetPlanID, string subject, int month)
        {
            string DbName = BPMUtility.GetDbName(false);
            // Only tasks whose State is exactly "Running" count, so this returns pending
            // adjustment lines for the same plan, subject and month.
            string sql = "select a.TaskID,a.TermID,a.SubjectCode,a.Month,a.BeforeMoney,a.ModifyMoney,a.AfterMoney from "
                + DbName + "..Budget_BudgetAdjustDetail a,"
                + DbName + "..BPMInstTasks b, "
                + DbName + "..Budget_BudgetAdjust c "
                + "where a.TaskID = b.TaskID and b.State = 'Running'  and a.TaskID = c.TaskID and c.BudgetPlanID =@BudgetPlanID "
                + " and a.Month =@Month and  a.SubjectCode=@SubjectCode";
            ParameterList param = new ParameterList();
            param.addParameter("@BudgetPlanID", SqlDbType.Int, 0, budgetPlanID);
            param.addParameter("@Month", SqlDbType.Int, 0, month);
            param.addParameter("@SubjectCode", SqlDbType.VarChar, 0, subject);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, param, dt);
            return dt;
        }


    }
}
