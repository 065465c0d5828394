/*
 * Reads and maintains month-end budget closing batches. Each batch is a header row in
 * Budget_FinalAccount with one Budget_FinalAccountDetail row per attached budget plan, and
 * calculated Budget_FinalAccountDetailSubject rows under each detail. Every statement names its
 * tables as DbName..Table, using the database name read once in the constructor. The write methods
 * send a single T-SQL batch that checks the closing flags first and answers with one
 * 'code|message' row. The C# side splits that row into ReturnCode.Code and Summary, and exceptions
 * thrown in C# become Code -999. A detail with IsClosing = 1 blocks BudgetPlanDelete and Delete
 * until UnDoFinalAccountCalc resets it to 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Log;
using System.Xml.XPath;

namespace BudgetManageLib
{
    /// <summary>
    ///**********************************************************************
    ///** 摘    要: 
    /// 预算月结DAO
    /// </summary>

    public class BudgetFinalAccountDAO : BusinessBase
    {
        /// <summary>
        /// Database name that is written in front of every table as DbName..Table, which SQL Server
        /// reads as the default schema of that database. Assigning a new value redirects every
        /// later query of this instance.
        /// </summary>
        private String _dbName;
        public String DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }

        /// <summary>
        /// Registers Budget_FinalAccount as the base table and fills DbName from
        /// BPMUtility.GetDbName(false), so DbName already holds a value before any query runs.
        /// </summary>
        public BudgetFinalAccountDAO()
            : base("Budget_FinalAccount")
        {
            _dbName = BPMUtility.GetDbName(false);
        }

        #region 预算月结维护
        /// <summary>
        /// 预算月结列表查询－分页
        /// </summary>
        /// <returns></returns>
        internal DataTable Query(string Condition)
        {
            // Condition is pasted verbatim after 'where 1 = 1', so it must be empty or begin with
            // ' and ...'. For example, ' and a.ID > 5' yields 'where 1 = 1 and a.ID > 5 order by
            // a.ID desc'. Rows come back highest ID first.
            StringBuilder sb = new StringBuilder();

            sb.Append("select a.* from " + DbName + "..Budget_FinalAccount a  \r\n");
            sb.Append("where 1 = 1 \r\n");
            sb.Append(Condition);
            sb.Append(" order by a.ID desc");

            DataTable dt = new DataTable();
            DataSource.Query(sb.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// Maps one Budget_FinalAccount row to the DTO through the PublicFuction converters. The
        /// row must carry all nine named columns, because the DataRow indexer throws
        /// ArgumentException for a missing one. OpDate stays text and is not parsed as a date.
        /// </summary>
        internal BudgetFinalAccountDTO RowToObj(DataRow row)
        {
            return new BudgetFinalAccountDTO()
            {
                ID = PublicFuction.CNullToInt(row["ID"]),
                Title = PublicFuction.CNullToStr(row["Title"]),
                FinalAccountMonth = PublicFuction.CNullToStr(row["FinalAccountMonth"]),
                FinalAccountUserID = PublicFuction.CNullToInt(row["FinalAccountUserID"]),
                FinalAccountUserName = PublicFuction.CNullToStr(row["FinalAccountUserName"]),
                OpUserId = PublicFuction.CNullToInt(row["OpUserId"]),
                OpUserName = PublicFuction.CNullToStr(row["OpUserName"]),
                Remark = PublicFuction.CNullToStr(row["Remark"]),
                OpDate = PublicFuction.CNullToStr(row["OpDate"])
            };
        }
        /// <summary>
        /// 预算计划选择查询
        /// </summary>
        /// <returns></returns>
        internal DataTable BudgetPlanSearch(Hashtable ht)
        {
            // The key BudgetYear holds a year-month value. It is compared with
            // FinalAccountDetail.FinalAccountMonth, and its first four characters become
            // @BudgetYear. With "202403", @BudgetYearMonth is "202403" and @BudgetYear is "2024".
            // Input shorter than four characters makes Substring throw
            // ArgumentOutOfRangeException.
            string BudgetYearMonth = PublicFuction.CNullToStr(ht["BudgetYear"]);
            string BudgetTitle = PublicFuction.CNullToStr(ht["BudgetTitle"]);
            string DepartmentName = PublicFuction.CNullToStr(ht["DepartmentName"]);

            DataTable dt = new DataTable();
            // Lists plans of that year whose BPM task state is Approved. Through the left join,
            // FinalAccountDetailID gives the ID of a detail row already holding the plan for that
            // month, or 0 when there is none. The join matches on month and not on batch, so a
            // plan attached to two batches of the same month appears once per detail row.
            string strSQL = "select a.*,isnull(c.ID,0) FinalAccountDetailID  \r\n" +
                            "from " + DbName + "..Budget_BudgetPlan a  \r\n" +
                            "inner join " + DbName + "..BPMInstTasks b on a.TaskID = b.TaskID \r\n" +
                            "left join " + DbName + "..Budget_FinalAccountDetail c on a.TaskID = c.BudgetPlanID and c.FinalAccountMonth = @BudgetYearMonth\r\n" +
                            "where b.State = 'Approved' and a.BudgetYear = @BudgetYear \r\n";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@BudgetYearMonth", SqlDbType.NVarChar, 4000, BudgetYearMonth);
            parameterList.addParameter("@BudgetYear", SqlDbType.NVarChar, 4000, BudgetYearMonth.Substring(0, 4));
            // Each optional filter is added only for non-empty text and matches anywhere in the
            // column through like '%' + @x + '%'. The text is bound as a parameter, but % or _
            // typed into it still act as wildcards.
            if (BudgetTitle != "")
            {
                strSQL += " and a.BudgetTitle like '%' + @BudgetTitle + '%' \r\n";
                parameterList.addParameter("@BudgetTitle", SqlDbType.NVarChar, 4000, BudgetTitle);
            }
            if (DepartmentName != "")
            {
                strSQL += " and a.DepartmentName like '%' + @DepartmentName + '%' \r\n";
                parameterList.addParameter("@DepartmentName", SqlDbType.NVarChar, 4000, DepartmentName);
            }

            strSQL += " order by a.TaskID asc \r\n";


            DataSource.Query(strSQL, parameterList, dt);
            return dt;
        }

        /// <summary>
        /// 预算月结－获取月结主表明细
        /// </summary>
        /// <returns></returns>
        internal DataTable GetFinalAccountOne(Int64 FinalAccountID)
        {
            // Returns the header row of one batch, or an empty table when no row has that ID. The
            // Int64 is written into the SQL text as plain digits.
            StringBuilder sql = new StringBuilder();
            sql.Append("select a.*  from " + DbName + "..Budget_FinalAccount a  \r\n");
            sql.Append("where a.ID = " + FinalAccountID.ToString() + " \r\n");


            DataTable dt = new DataTable();
            DataSource.Query(sql.ToString(), null, dt);
            return dt;
        }

        internal DataTable FinalAccountBudgetSearch(Int64 FinalAccountID)
        {
            // Lists the plan details attached to one batch in ascending ID order.
            StringBuilder sql = new StringBuilder();
            sql.Append("select a0.*   \r\n");
            sql.Append("from " + DbName + "..Budget_FinalAccountDetail a0 \r\n");
            sql.Append("where a0.FinalAccountID = " + FinalAccountID.ToString() + " \r\n");
            sql.Append("order by a0.ID ");

            DataTable dt = new DataTable();
            DataSource.Query(sql.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// 预算月结－预算计划增加
        /// </summary>
        /// <returns></returns>
        internal ReturnCode BudgetPlanInsert(Int64 FinalAccountID, string BudgetPlanIDList)
        {
            ReturnCode rc = new ReturnCode();

            try
            {
                // Reduces the caller's comma list to plain integers before it is pasted into the
                // IN clause. That clause is the only part of this batch not bound as a parameter.
                BudgetPlanIDList = ToSafeIdList(BudgetPlanIDList);
                // Reads the batch month into @FinalAccountMonth, then copies each chosen plan into
                // a new detail row. The not-in subquery skips plans already attached to this
                // batch, so repeating a call never adds a plan twice. NSDepartmentID is the part
                // of DepartmentID from character 13 up to the first '-'. If that '-' is at
                // position 20, substring(DepartmentID,13,7) takes characters 13 to 19. When no
                // header has that ID, @FinalAccountMonth stays NULL and is stored as NULL.
                string strSQL = "declare @FinalAccountMonth varchar(10)\r\n" +
                                "select  @FinalAccountMonth =  FinalAccountMonth from " + DbName + "..Budget_FinalAccount where ID = @FinalAccountID \r\n\r\n" +
                                  "insert into " + DbName + "..Budget_FinalAccountDetail(FinalAccountID,BudgetPlanID,BudgetTitle,FinalAccountMonth,DepartmentID,NSDepartmentID,DepartmentName,OpUserId,OpUserName)  \r\n" +
                                  "select @FinalAccountID, TaskID,BudgetTitle,@FinalAccountMonth,DepartmentID, \r\n" +
                                  "substring(DepartmentID,13,charindex('-',DepartmentID) -13),DepartmentName,\r\n" +
                                "@OpUserId,@OpUserName \r\n" +
                                  "from " + DbName + "..Budget_BudgetPlan   \r\n" +
                                 "where TaskID in (" + BudgetPlanIDList + ") and TaskID not in (select BudgetPlanID from " + DbName + "..Budget_FinalAccountDetail where FinalAccountID = @FinalAccountID ) \r\n" +
                                 "Order by TaskID \r\n";

                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@FinalAccountID", SqlDbType.BigInt, 0, FinalAccountID);
                // Operator ID and name come from the current web session, so this needs
                // HttpContext.Current. Outside a request, the null reference is caught below and
                // returned as Code -999.
                parameterList.addParameter("@OpUserId", SqlDbType.NVarChar, 4000, PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"]));
                parameterList.addParameter("@OpUserName", SqlDbType.NVarChar, 4000, PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserName"]));
                rc = DataSource.Execute(strSQL, parameterList);
            }
            catch (Exception ex)
            {
                // Any exception becomes Code -999, with its message passed through
                // PublicFrame.GetReplacedMessage. Nothing is rethrown, so callers must check
                // rc.Code.
                rc.Code = -999;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
            }
            return rc;
        }


        /// <summary>
        /// 预算月结－预算计划删除
        /// </summary>
        /// <returns></returns>
        internal ReturnCode BudgetPlanDelete(Int64 FinalAccountID, string BudgetPlanIDList)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                BudgetPlanIDList = ToSafeIdList(BudgetPlanIDList);
                // If any listed plan in this batch is closed (IsClosing = 1), the batch selects
                // the -100 row and jumps to ERROR_HANDLER at the end, so nothing in the list is
                // deleted. Otherwise the matching detail rows are deleted inside a transaction and
                // '100|...' is selected. IDs in the list that are not attached to the batch are
                // ignored.
                string strSQL = "if exists (select 1 from " + DbName + "..Budget_FinalAccountDetail where BudgetPlanID in (" + BudgetPlanIDList + ") and FinalAccountID = @FinalAccountID and IsClosing =1) \r\n" +
                                    "begin \r\n" +
                                    "  select '-100|存在已月结的预算计划，不允许删除' \r\n" +
                                    "  Goto ERROR_HANDLER \r\n" +
                                    "end  \r\n" +

                                    "Begin tran \r\n" +

                                    "delete from " + DbName + "..Budget_FinalAccountDetail  \r\n" +
                                    "where BudgetPlanID in (" + BudgetPlanIDList + ") and FinalAccountID = @FinalAccountID \r\n" +

                                    "Commit tran \r\n" +
                                    "select '100|删除成功' \r\n" +
                                    "ERROR_HANDLER: \r\n";
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@FinalAccountID", SqlDbType.BigInt, 0, FinalAccountID);

                // The batch answers with one text row. The rc returned by Query is kept as it is
                // when no row comes back.
                rc = DataSource.Query(strSQL, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Splits the 'code|message' text: '-100|...' gives Code -100 and puts the text
                    // after the bar into Summary. IndexOf must be greater than 0, so text without
                    // a bar, or text starting with one, leaves rc unchanged. Anything after a
                    // second bar would be dropped.
                    string tmp = dt.Rows[0][0].ToString();
                    if (tmp.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmp.Split('|')[0]);
                        rc.Summary = tmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Code = -999;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
            }
            return rc;
        }


        /// <summary>
        /// 预算月结－删除
        /// </summary>
        /// <returns></returns>
        internal ReturnCode Delete(Int64 FinalAccountID)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                // Refuses the whole batch when any of its details is closed. Otherwise it removes
                // the header and all its detail rows inside one transaction.
                string strSQL = "if exists (select 1 from " + DbName + "..Budget_FinalAccountDetail where FinalAccountID = @FinalAccountID and IsClosing =1) \r\n" +
                                    "begin \r\n" +
                                    "  select '-100|存在已月结的预算计划，不允许删除' \r\n" +
                                    "  Goto ERROR_HANDLER \r\n" +
                                    "end  \r\n" +

                                    "Begin tran \r\n" +

                                    "delete from " + DbName + "..Budget_FinalAccount  \r\n" +
                                    "where  ID = @FinalAccountID \r\n" +
                                    "delete from " + DbName + "..Budget_FinalAccountDetail \r\n" +
                                    "where  FinalAccountID = @FinalAccountID \r\n" +

                                    "Commit tran \r\n" +
                                    "select '100|删除成功' \r\n" +
                                    "ERROR_HANDLER: \r\n";


                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@FinalAccountID", SqlDbType.BigInt, 0, FinalAccountID);

                // The reply is parsed as in BudgetPlanDelete: Code 100 on success, or -100 when a
                // closed detail blocks the deletion.
                rc = DataSource.Query(strSQL, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string tmp = dt.Rows[0][0].ToString();
                    if (tmp.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmp.Split('|')[0]);
                        rc.Summary = tmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Code = -999;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
            }
            return rc;
        }

        /// <summary>
        /// 预算月结－发送时验证当前预算计划
        /// </summary>
        /// <returns></returns>
        internal ReturnCode FinalAccountSendValidate(string FinalAccountDetailID)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                // A read-only check run in order. A detail ID with no row gives -100 for not being
                // in the batch, and a closed detail gives -100 for being already closed. Anything
                // else gives '100|...', meaning the detail exists and is still open.
                string strSQL = "if not exists (select 1 from " + DbName + "..Budget_FinalAccountDetail where ID = @FinalAccountDetailID) \r\n" +
                                    "begin \r\n" +
                                    "  select '-100|此预算计划在月结批次中不存在' \r\n" +
                                    "  Goto ERROR_HANDLER \r\n" +
                                    "end  \r\n" +
                                    "if exists (select 1 from " + DbName + "..Budget_FinalAccountDetail where ID = @FinalAccountDetailID and IsClosing = 1) \r\n" +
                                    "begin \r\n" +
                                    "  select '-100|此预算计划已月结' \r\n" +
                                    "  Goto ERROR_HANDLER \r\n" +
                                    "end  \r\n" +
                                    "select '100|验证通过' \r\n" +
                                    "ERROR_HANDLER: \r\n";


                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@FinalAccountDetailID", SqlDbType.BigInt, 0, FinalAccountDetailID);

                rc = DataSource.Query(strSQL, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string tmp = dt.Rows[0][0].ToString();
                    if (tmp.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmp.Split('|')[0]);
                        rc.Summary = tmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Code = -999;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
            }
            return rc;
        }

        /// <summary>
        /// 预算月结－撤销月结计算
        /// </summary>
        /// <returns></returns>
        internal ReturnCode UnDoFinalAccountCalc(string FinalAccountDetailID)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                // Undoes a closing. The request is refused with -100 when the detail is still open
                // (IsClosing = 0) or already checked (IsCheck = 1). Otherwise its Subject and
                // Precinct rows are deleted and IsClosing is set back to 0 in one transaction,
                // after which BudgetPlanDelete and Delete no longer block on it. An ID with no row
                // passes both checks, changes nothing and still reports success.
                string strSQL = "if exists (select 1 from " + DbName + "..Budget_FinalAccountDetail where ID = @FinalAccountDetailID and IsClosing =0) \r\n" +
                                    "begin \r\n" +
                                    "  select '-100|此预算计划未月结' \r\n" +
                                    "  Goto ERROR_HANDLER \r\n" +
                                    "end  \r\n" +
                                    "if exists (select 1 from " + DbName + "..Budget_FinalAccountDetail where ID = @FinalAccountDetailID and IsCheck =1) \r\n" +
                                    "begin \r\n" +
                                    "  select '-100|此预算计划已审核' \r\n" +
                                    "  Goto ERROR_HANDLER \r\n" +
                                    "end  \r\n" +

                                    "Begin tran \r\n" +

                                    "delete from " + DbName + "..Budget_FinalAccountDetailSubject  \r\n" +
                                    "where  FinalAccountDetailID = @FinalAccountDetailID \r\n" +
                                    "delete from " + DbName + "..Budget_FinalAccountDetailPrecinct  \r\n" +
                                    "where  FinalAccountDetailID = @FinalAccountDetailID \r\n" +
                                    "update " + DbName + "..Budget_FinalAccountDetail set IsClosing = 0 \r\n" +
                                    "where  ID = @FinalAccountDetailID \r\n" +

                                    "Commit tran \r\n" +
                                    "select '100|撤销成功' \r\n" +
                                    "ERROR_HANDLER: \r\n";




                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@FinalAccountDetailID", SqlDbType.BigInt, 0, FinalAccountDetailID);

                rc = DataSource.Query(strSQL, parameterList, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string tmp = dt.Rows[0][0].ToString();
                    if (tmp.IndexOf("|") > 0)
                    {
                        rc.Code = PublicFuction.CNullToInt(tmp.Split('|')[0]);
                        rc.Summary = tmp.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Code = -999;
                rc.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
            }
            return rc;
        }

        /// <summary>
        /// 预算月结－按月结计算主表ID获取月结计算明细
        /// </summary>
        /// <returns></returns>
        internal DataTable GetFinalAccountCalcDetail(Int64 FinalAccountDetailID)
        {
            // Reads the calculated subject rows of one detail, oldest ID first. The result is
            // empty once UnDoFinalAccountCalc has removed them.
            StringBuilder sql = new StringBuilder();
            sql.Append("select a.*  from " + DbName + "..Budget_FinalAccountDetailSubject a  \r\n");
            sql.Append("where a.FinalAccountDetailID = " + FinalAccountDetailID.ToString() + " \r\n");
            sql.Append("order by a.ID asc \r\n");

            DataTable dt = new DataTable();
            DataSource.Query(sql.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// 只保留逗号分隔列表中的数字ID
        /// </summary>
        private static string ToSafeIdList(string idList)
        {
            // Keeps each comma-separated entry that parses as a long and rewrites it in canonical
            // form. Trimming runs again after the single quotes are stripped, so a quoted ' 5 '
            // still yields 5. For example, " 12,'34', abc,007" becomes "12,34,7". Null input gives
            // "", and a leading sign is kept, so "-5" stays "-5".
            List<string> ids = new List<string>();
            foreach (string item in (idList ?? "").Split(','))
            {
                long id;
                if (long.TryParse(item.Trim().Trim('\'').Trim(), out id))
                {
                    ids.Add(id.ToString());
                }
            }
            return string.Join(",", ids.ToArray());
        }
        #endregion
    }
}
