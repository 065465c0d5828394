/*
 * Handles the workflow hooks of the service income confirmation process and books each confirmed
 * income line into the budget detail table. A finished step in DoCustomBusiness, Approved and
 * StepApproved call IncomeReportComplete("1"), which reads the task's lines through findByTaskID
 * and adds each amount to the matching month's actual-money column. TaskDelete calls it with "2"
 * to subtract the amounts again when the last step's memo is Approved. Steps are written to the
 * operation log through AddLog, and methods return an empty string when nothing failed or an error
 * message otherwise.
 */
using System;
using System.Text;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using System.Data;
using System.Xml;

namespace BudgetManageLib
{
    public class BudgetIncomeReport : CustomBPMHandler
    {
        BudgetIncomeReportDAO dao = new BudgetIncomeReportDAO();
        public BudgetIncomeReport()
        {
            processName = "服务收入确认流程";
        }

        ///<param name="taskid">taskid</param>
        ///<param name="processName">流程名称</param>
        public BudgetIncomeReport(int taskid, string processName)
            : base(taskid, processName)
        {
            BudgetDetailDAO dao = new BudgetDetailDAO();
            dao.DeleteNull();
        }


        ///<param name="taskid">taskid</param>
        public BudgetIncomeReport(int taskid)
            : base(taskid)
        {
            processName = "服务收入确认流程";
            BudgetDetailDAO dao = new BudgetDetailDAO();
            dao.DeleteNull();
        }

        /// <summary>
        /// Writes msg to System_OperationLog under the current SystemUsers.UserID, stamped with the
        /// database's GETDATE(), with an empty IP and TypeID 0; each call is its own statement, so
        /// earlier log rows stay even when later work fails.
        /// </summary>
        private void AddLog(string msg)
        {
            string sql = "INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )\r\n                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            param.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, param);
        }

        public override string DoCustomBusiness(string TaskID, string StepID,
            string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            string loginfo1 = string.Format("服务收入确认流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, StepID, IsFinished);
            AddLog(loginfo1);
            ReturnCode code = new ReturnCode();

            try
            {
                // Only a finished step with a non-empty StepID books the income; every other call
                // returns an empty string and leaves the budget untouched.
                if (StepID != "" && IsFinished == "1")
                {
                    return IncomeReportComplete("1");
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                // The exception is turned into a message, logged with the task id and returned to
                // the workflow instead of being thrown; only the summary leaves the method.
                code.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                code.Code = -999;
                string loginfo = string.Format("服务收入确认流程TaskID={0} DoCustomBusiness异常[{1}]", TaskID, code.Summary);
                AddLog(loginfo);
                return code.Summary;
            }
        }

        public override string TaskDelete(bool fromBPM)
        {
            // Row 0 supplies Memo and row 1 is also read, so a table with fewer than two rows is
            // reported as a lookup failure.
            DataTable dt = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, base.TaskID);
            if (dt.Rows.Count > 1)
            {
                string Memo = PublicFuction.CNullToStr(dt.Rows[0]["Memo"]).Trim();
                string curNode = PublicFuction.CNullToStr(dt.Rows[1]["NodeName"]).Trim();
                // Only a Memo of exactly "Approved" after trimming reverses the amounts with flag
                // "2"; any other value returns an empty string with no change.
                switch (Memo)
                {
                    case "Approved":
                        return IncomeReportComplete("2");
                    default:
                        break;
                }
                return "";
            }
            else
            {
                return "查找申请数据失败";
            }
        }


        /// <summary>
        /// Flag "1" adds each line's amount and any other value subtracts it. One dto is reused,
        /// with all five fields overwritten per row. Each row runs in its own transaction, so a
        /// code other than 100 stops the loop and returns that summary while earlier rows stay
        /// applied.
        /// </summary>
        public string IncomeReportComplete(string flag)
        {
            string loginfo = "进入服务收入确认流程" + base.TaskID;
            AddLog(loginfo);
            DataTable dt = findByTaskID(base.TaskID);
            BudgetIncomeReportDetailDTO dto = new BudgetIncomeReportDetailDTO();
            // A null or empty table is logged and returned as an error. The left join in
            // findByCondition still gives one row for a header with no child rows; that row's
            // month then fails IsValidMonth.
            if (dt != null && dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dto.BudgetPlanID = PublicFuction.CNullToInt(dt.Rows[i]["BudgetPlanID"]);
                    dto.SubjectCode = PublicFuction.CNullToStr(dt.Rows[i]["科目编码"]);
                    dto.SubjectName = PublicFuction.CNullToStr(dt.Rows[i]["科目名称"]);
                    dto.ReportMoney = PublicFuction.CNullToDec(dt.Rows[i]["收入金额"]);
                    dto.CurrMonth = PublicFuction.CNullToStr(dt.Rows[i]["月份"]);
                    ReturnCode code;
                    if (flag == "1")
                    {
                        code = ADDModifyIncomeReportData(dto, base.TaskID);
                    }
                    else
                    {
                        code = DelModifyIncomeReportData(dto, base.TaskID);
                    }
                    if (code.Code != 100)
                    {
                        return code.Summary;
                    }
                }
            }
            else
            {
                loginfo = "数据出错,找不到对应的申请数据!" + base.TaskID;
                AddLog(loginfo);
                return "数据出错,找不到对应的申请数据!";
            }
            return "";
        }

        /// <summary>
        /// The month must parse as an integer from 1 to 12, e.g. "3"; "0", "13" or "M3" fail. This
        /// guards the column name that the two update methods build from the month text.
        /// </summary>
        private bool IsValidMonth(string month)
        {
            int value;
            return int.TryParse(month, out value) && value >= 1 && value <= 12;
        }

        private ReturnCode InvalidMonthCode(string month)
        {
            AddLog("月份数据无效" + month);
            ReturnCode code = new ReturnCode();
            code.Code = -999;
            code.Summary = "月份数据无效";
            return code;
        }

        internal ReturnCode ADDModifyIncomeReportData(BudgetIncomeReportDetailDTO dto, int TaskID)
        {
            if (!IsValidMonth(dto.CurrMonth))
            {
                return InvalidMonthCode(dto.CurrMonth);
            }
            ReturnCode ret;
            ParameterList param = new ParameterList();
            param.addParameter("@ReportMoney", SqlDbType.Decimal, 0, dto.ReportMoney);
            param.addParameter("@BudgetPlanID", SqlDbType.Int, 0, dto.BudgetPlanID);
            param.addParameter("@SubjectCode", SqlDbType.VarChar, 0, dto.SubjectCode);
            StringBuilder sb = new StringBuilder();
            // With xact_abort on, a runtime error rolls back the whole batch, so the column update
            // and the procedure call succeed or fail together.
            sb.Append("set xact_abort on begin transaction ");
            sb.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail").Append(" set");
            sb.Append(" M" + dto.CurrMonth + "MoneyReal=M" +dto.CurrMonth +"MoneyReal+@ReportMoney");
            sb.Append(" ,[UpdateDate]=getdate() ");
            sb.Append(" where BudgetPlanID=@BudgetPlanID");
            sb.Append(" and SubjectCode=@SubjectCode ");
            sb.Append(" exec HR_BPM_SalaryActionToParent @SubjectCode =@SubjectCode," + "@BudgetPlanTaskID =@BudgetPlanID");
            sb.Append(" commit transaction ");
            ret = DataSource.Execute(sb.ToString(), param);

            string loginfo = "申请通过,划入实际申请金额UndoModifyIncomeReportData" + sb.ToString();
            AddLog(loginfo);
            return ret;
        }

        /// <summary>
        /// Same batch as ADDModifyIncomeReportData but subtracts ReportMoney from the month column,
        /// so adding and then removing one line leaves that column at its old value.
        /// </summary>
        internal ReturnCode DelModifyIncomeReportData(BudgetIncomeReportDetailDTO dto, int TaskID)
        {
            if (!IsValidMonth(dto.CurrMonth))
            {
                return InvalidMonthCode(dto.CurrMonth);
            }
            ReturnCode ret;
            ParameterList param = new ParameterList();
            param.addParameter("@ReportMoney", SqlDbType.Decimal, 0, dto.ReportMoney);
            param.addParameter("@BudgetPlanID", SqlDbType.Int, 0, dto.BudgetPlanID);
            param.addParameter("@SubjectCode", SqlDbType.VarChar, 0, dto.SubjectCode);
            StringBuilder sb = new StringBuilder();
            sb.Append("set xact_abort on begin transaction ");
            sb.Append("update " + BPMDBSetting.DBName + "..Budget_BudgetDetail").Append(" set");
            sb.Append(" M" + dto.CurrMonth + "MoneyReal=M" + dto.CurrMonth + "MoneyReal-@ReportMoney");
            sb.Append(" ,[UpdateDate]=getdate() ");
            sb.Append(" where BudgetPlanID=@BudgetPlanID");
            sb.Append(" and SubjectCode=@SubjectCode ");
            sb.Append(" exec HR_BPM_SalaryActionToParent @SubjectCode =@SubjectCode," + "@BudgetPlanTaskID =@BudgetPlanID");
            sb.Append(" commit transaction ");
            ret = DataSource.Execute(sb.ToString(), param);

            string loginfo = "申请通过,划入实际申请金额UndoModifyIncomeReportData" + sb.ToString();
            AddLog(loginfo);
            return ret;
        }

        public DataTable findByTaskID(int taskID)
        {
            string condition = " a.TaskID =@TaskID ";
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, taskID);

            return findByCondition(condition, param);
        }

        /// <summary>
        /// Returns the header's BudgetPlanID with every child column, including the 科目编码, 科目名称,
        /// 收入金额 and 月份 columns that IncomeReportComplete reads. "where 1=1" lets an optional
        /// condition be appended with " and "; a null or empty condition returns rows for all
        /// tasks.
        /// </summary>
        public DataTable findByCondition(string condition, ParameterList param)
        {
            string sql = "select a.BudgetPlanID,b.* from " + BPMDBSetting.DBName + "..BPM_服务收入确认流程 a  ";

            sql += "left join " + BPMDBSetting.DBName + "..BPM_服务收入流程子表 b  on a.TaskID=b.TaskID  where 1=1";


            if (!string.IsNullOrEmpty(condition))
            {
                sql += " and " + condition;
            }

            string loginfo = "进入服务收入确认流程findByTaskID" + sql;
            AddLog(loginfo);
            DataTable dt = new DataTable();
            DataSource.Query(sql, param, dt);
            return dt;
        }

        /// <summary>
        /// Whole-process approval and each step approval both book the amounts with flag "1".
        /// </summary>
        public override string Approved()
        {
            return IncomeReportComplete("1");
        }

        public override string StepApproved(int stepid)
        {
            return IncomeReportComplete("1");
        }
    }
}
