/*
 * Creates, edits, deletes and queries budget final-account documents and runs their settlement
 * calculation. Request strings made of '§'-separated, '='-paired, URL-encoded fields are parsed
 * into Hashtables and passed either to stored procedures or to BudgetFinalAccountDAO. Where a
 * procedure is called here directly, a first result cell shaped "code|summary" replaces the
 * ReturnCode that RunProc gave. The calculation runs in a fixed order: RealFinalAccount calls the
 * begin procedure with the server list from GetServerConnectStr, passes a '#'-separated subject
 * statistics string through UpdateSubjectStr once per data server, and hands the final string to
 * RealFinalAccountEnd. The class has no fields, so calls share no state; each method builds its
 * own DAO, parameters and tables.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Web;

namespace BudgetManageLib
{
    public class BudgetFinalAccount
    {
        //{{ 构造器相关部分
        public BudgetFinalAccount()
        {
        }

        /// <summary>
        /// Splits condition_string on p_1 into entries, then splits each entry on p_2 into a key
        /// and a value. For example, "Title=A%20B§Remark=§" with '§', '=' and decoding gives Title
        /// "A B" and Remark "". Only the second p_2 segment is kept, so "a=b=c" stores "b". Only
        /// values are URL-decoded, never keys.
        /// </summary>
        protected Hashtable StringToHashTable(string condition_string, char p_1, char p_2, bool need_decode)
        {
            string[] tmp_array;
            string[] tmp_pair;
            Hashtable h_table;
            string tmp_key;
            string tmp_value;

            tmp_array = new string[0];
            h_table = new Hashtable();
            // A null condition_string throws here. An empty one yields a single empty entry, which
            // is skipped, so the result is an empty table.
            tmp_array = condition_string.Split(p_1);
            for (int i = 0; i < tmp_array.Length; ++i)
            {
                tmp_pair = tmp_array[i].Split(p_2);
                tmp_key = tmp_pair[0];
                tmp_value = tmp_pair.Length > 1 ? tmp_pair[1] : "";
                if (need_decode)
                {
                    tmp_value = HttpUtility.UrlDecode(tmp_value);
                }
                // Empty keys come from leading, trailing or doubled p_1 separators and are
                // dropped. A repeated key makes Hashtable.Add throw ArgumentException instead of
                // overwriting the first value.
                if (tmp_key.Length > 0)
                    h_table.Add(tmp_key, tmp_value);
            }
            return h_table;
        }
        #region 查询单个预决算执行结算条目
        /// <summary>
        /// 查询单个预决算执行结算条目
        /// </summary>
        public List<BudgetFinalAccountDTO> Query(string Condition)
        {
            List<BudgetFinalAccountDTO> lBudgetFinalAccount = new List<BudgetFinalAccountDTO>();

            BudgetFinalAccountDAO BudgetFinalAccountDAOs = new BudgetFinalAccountDAO();
            // Rows are turned into DTOs by the DAO's RowToObj in table order. An empty result
            // gives an empty list, not null.
            DataTable dt = BudgetFinalAccountDAOs.Query(Condition);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    lBudgetFinalAccount.Add(BudgetFinalAccountDAOs.RowToObj(dt.Rows[i]));
                }
            }

            return lBudgetFinalAccount;
        }
        #endregion
        #region　查询，带权限控制
        /// <summary>
        /// 查询，带权限控制（作废）
        /// </summary>
        public List<BudgetFinalAccountDTO> QueryWithPermission(string Condition, int userID, string account)
        {
            SystemRoleRight SystemRoleRight = new SystemRoleRight();
            EViewRight ViewRight = SystemRoleRight.GetViewRight(Convert.ToInt64(userID), "303218");

            string where = "";
            return Query(Condition + where);


        }
        #endregion
        #region　取得楼盘列表
        /// <summary>
        /// 取得楼盘列表
        /// </summary>
        /// <param name="Condition">查询条件</param>
        public DataTable PrecinctSearch(string Condition)
        {
            Hashtable hash = new Hashtable();
            // Absent keys read as null from the Hashtable indexer and are passed to CNullToStr.
            // Only a non-empty result adds a filter below.
            hash = StringToHashTable(Condition, '§', '=', true);

            //楼盘名称
            string PrecinctName = PublicFuction.CNullToStr(hash["PrecinctName"]);
            //楼盘部门名称
            string DepartmentName = PublicFuction.CNullToStr(hash["DepartmentName"]);

            DataTable dt = new DataTable();
            ParameterList parameters = new ParameterList();

            // The left join keeps houses with no department. Once a DepartmentName filter is
            // added, rows whose AncestorName is null no longer pass the like test, because like on
            // null is not true in SQL.
            string sql = "select a.ID as PrecinctID,a.HouseName PrecinctName,b.DepartmentID,b.AncestorName DepartmentName  \r\n" +
                         "from CRM_HouseInfo a  \r\n" +
                         "left join System_Department b on a.DepartmentID = b.ID \r\n" +
                         "where a.ResKind = 1 \r\n"; //---只取得楼盘

            //加上查询条件
            if (PrecinctName != "")
            {
                // The search text is bound as a parameter and wrapped in wildcards inside SQL.
                // Only fixed clause text is appended to sql, so "Park" matches any HouseName
                // containing it.
                sql += " and a.HouseName like '%' + @PrecinctName + '%' \r\n";
                parameters.addParameter("@PrecinctName", SqlDbType.VarChar, -1, PrecinctName);
            }
            if (DepartmentName != "")
            {
                sql += " and b.AncestorName like '%' + @DepartmentName + '%' \r\n";
                parameters.addParameter("@DepartmentName", SqlDbType.VarChar, -1, DepartmentName);
            }
            // The order clause is appended last so that both optional filters stay inside the
            // where clause.
            sql += " order by a.ID asc \r\n";

            DataSource.Query(sql, parameters, dt);

            return dt;
        }
        #endregion
        #region　取得预算表数据
        /// <summary>
        /// 取得预算表数据
        /// </summary>
        /// <param name="Condition">查询条件</param>
        public DataTable BudgetPlanSearch(string Condition)
        {
            DataTable tempTable = new DataTable();
            Hashtable hash = new Hashtable();
            hash = StringToHashTable(Condition, '§', '=', true);

            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // The decoded hash is passed to the DAO instead of the raw string, and the DAO reads
            // its filters from it.
            tempTable = DataBase.BudgetPlanSearch(hash);

            return tempTable;
        }
        #endregion
        #region　获取一个预决算执行结算单对象
        public DataTable GetFinalAccountOne(long FinalAccountID)
        {
            DataTable tempTable = new DataTable();
            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // Delegates to a fresh DAO, and the DAO's table is returned unchanged.
            tempTable = DataBase.GetFinalAccountOne(FinalAccountID);

            return tempTable;
        }
        #endregion
        #region　取得预算表
        public DataTable FinalAccountBudgetSearch(long FinalAccountID)
        {
            DataTable tempTable = new DataTable();
            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // Same delegation pattern: the document ID goes to the DAO and its table is returned
            // as is.
            tempTable = DataBase.FinalAccountBudgetSearch(FinalAccountID);

            return tempTable;
        }
        #endregion
        #region 插入楼盘预算总表
        /// <summary>
        /// 插入楼盘预算总表
        /// </summary>
        /// <param name="FinalAccountID">预决算执行结算单ID</param>
        /// <param name="BudgetPlanIDList">预算ID列表</param>
        public ReturnCode BudgetPlanInsert(long FinalAccountID, string BudgetPlanIDList)
        {
            ReturnCode returnCode = new ReturnCode();

            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // The ID list is forwarded as one string, with no splitting or checking here. The
            // DAO's ReturnCode is the result.
            returnCode = DataBase.BudgetPlanInsert(FinalAccountID, BudgetPlanIDList);

            return returnCode;
        }
        #endregion
        #region 删除楼盘预算总表
        /// <summary>
        /// 删除楼盘预算总表
        /// </summary>
        /// <param name="FinalAccountID">预决算执行结算单ID</param>
        /// <param name="BudgetPlanIDList">预算ID列表</param>
        public ReturnCode BudgetPlanDelete(long FinalAccountID, string BudgetPlanIDList)
        {
            ReturnCode returnCode = new ReturnCode();

            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // Removal mirrors BudgetPlanInsert: the same ID and list string go to the DAO, which
            // decides the outcome.
            returnCode = DataBase.BudgetPlanDelete(FinalAccountID, BudgetPlanIDList);

            return returnCode;
        }
        #endregion

        #region　新增预决算执行结算单
        /// <summary>
        /// 新增预决算执行结算单
        /// </summary>
        public ReturnCode AddFinalAccount(string insert_string)
        {
            DataTable dataTable = new DataTable();
            ReturnCode retCode = new ReturnCode();

            Hashtable main_info_hash = new Hashtable();
            // Parsing comes first so that the session values written next override any UserID or
            // UserName the caller put in insert_string.
            main_info_hash = StringToHashTable(insert_string, '§', '=', true);
            //以当前登录用户为操作员
            main_info_hash["UserID"] = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"]);
            main_info_hash["UserName"] = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserName"]);

            string proc_name = "Budget_FinalAccount_Add";

            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@Title", SqlDbType.VarChar, 500, PublicFuction.CNullToStr(main_info_hash["Title"]));
                parameters.addParameter("@FinalAccountMonth", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(main_info_hash["FinalAccountMonth"]));
                parameters.addParameter("@FinalAccountUserName", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(main_info_hash["FinalAccountUserName"]));
                parameters.addParameter("@FinalAccountUserID", SqlDbType.Int, 0, PublicFuction.CNullToInt(main_info_hash["FinalAccountUserID"]));
                parameters.addParameter("@Remark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(main_info_hash["Remark"]));
                // Only the add call sends BudgetPlanIDs. The edit call has no such parameter.
                parameters.addParameter("@BudgetPlanIDs", SqlDbType.VarChar, -1, PublicFuction.CNullToStr(main_info_hash["BudgetPlanIDs"]));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(main_info_hash["UserID"]));
                parameters.addParameter("@UserName", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(main_info_hash["UserName"]));

                // RunProc's own ReturnCode is kept unless the first cell of the first row holds
                // "code|summary". For example, "1|OK" sets Code 1 and Summary "OK".
                retCode = DataSource.RunProc(proc_name, parameters, dataTable);
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    string str = dataTable.Rows[0][0].ToString();
                    // IndexOf > 0 needs the pipe after at least one character, so "|text" or a
                    // string with no pipe leaves RunProc's result untouched. With more pipes, as
                    // in "2|a|b", only "a" becomes the summary.
                    if (str.IndexOf("|") > 0)
                    {
                        retCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        retCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from building parameters or from the procedure, is
                // reported as code -999 with its message passed through GetReplacedMessage.
                retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                retCode.Code = -999;
            }
            return retCode;
        }
        #endregion
        #region　修改预决算执行结算单
        /// <summary>
        /// 修改预决算执行结算单
        /// </summary>
        public ReturnCode EditFinalAccount(string insert_string)
        {
            DataTable dataTable = new DataTable();
            ReturnCode retCode = new ReturnCode();

            Hashtable main_info_hash = new Hashtable();
            main_info_hash = StringToHashTable(insert_string, '§', '=', true);
            //以当前登录用户为操作员
            main_info_hash["UserID"] = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"]);
            main_info_hash["UserName"] = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserName"]);

            string proc_name = "Budget_FinalAccount_Edit";

            try
            {
                ParameterList parameters = new ParameterList();
                // The record to change is identified by the ID key of the input string. The other
                // fields overwrite it.
                parameters.addParameter("@FinalAccountID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(main_info_hash["ID"]));
                parameters.addParameter("@Title", SqlDbType.VarChar, 500, PublicFuction.CNullToStr(main_info_hash["Title"]));
                parameters.addParameter("@FinalAccountMonth", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(main_info_hash["FinalAccountMonth"]));
                parameters.addParameter("@FinalAccountUserName", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(main_info_hash["FinalAccountUserName"]));
                parameters.addParameter("@FinalAccountUserID", SqlDbType.Int, 0, PublicFuction.CNullToInt(main_info_hash["FinalAccountUserID"]));
                parameters.addParameter("@Remark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(main_info_hash["Remark"]));
                parameters.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(main_info_hash["UserID"]));
                parameters.addParameter("@UserName", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(main_info_hash["UserName"]));

                // Result handling matches AddFinalAccount: a leading "code|summary" cell replaces
                // the RunProc result, and an exception becomes -999.
                retCode = DataSource.RunProc(proc_name, parameters, dataTable);
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    string str = dataTable.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        retCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        retCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                retCode.Code = -999;
            }
            return retCode;
        }
        #endregion
        #region 删除预决算执行结算单
        /// <summary>
        /// 删除预决算执行结算单
        /// </summary>
        public ReturnCode Delete(long FinalAccountID)
        {
            ReturnCode returnCode = new ReturnCode();

            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // Deletion is left entirely to the DAO, which produces the ReturnCode.
            returnCode = DataBase.Delete(FinalAccountID);

            return returnCode;
        }
        #endregion

        #region　预决算执行结算验证(生成预决算执行结算)
        /// <summary>
        /// 预决算执行结算验证(生成预决算执行结算)
        /// </summary>
        /// <param name="FinalAccountDetailID">预决算执行结算详情ID</param>
        public ReturnCode FinalAccountSendValidate(string FinalAccountDetailID)
        {
            ReturnCode returnCode = new ReturnCode();

            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // The detail ID is passed to the DAO as a string without conversion, unlike
            // RealFinalAccount, which converts it with CNullToInt64.
            returnCode = DataBase.FinalAccountSendValidate(FinalAccountDetailID);

            return returnCode;
        }
        #endregion
        #region　预决算执行结算(生成预决算执行结算)
        /// <summary>
        /// 预决算执行结算(生成预决算执行结算)
        /// </summary>
        /// <param name="FinalAccountDetailID">预决算执行结算详情ID</param>
        public ReturnCode RealFinalAccount(string FinalAccountDetailID)
        {
            // Runs in three stages that must stay in this order. The begin procedure returns the
            // document month, the data servers with their precinct lists, and the starting subject
            // statistics. Each server then updates the statistics string in turn. The end
            // procedure stores the result.
            DataSet dSet = new DataSet();
            DataTable dataTable = new DataTable();
            ReturnCode retCode = new ReturnCode();

            Hashtable main_info_hash = new Hashtable();

            //---第1步：1.修改表BudgetFinalAccountDetail的IsNeedAccount为0；2.取得实时科目数据，返回给客户端处理

            string proc_name = "Budget_FinalAccount_CalcBegin";

            try
            {
                ParameterList parameters = new ParameterList();
                // The detail ID arrives as a string and is converted here. The begin procedure
                // also receives every configured server as one delimited string from
                // GetServerConnectStr.
                parameters.addParameter("@FinalAccountDetailID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(FinalAccountDetailID));
                parameters.addParameter("@ServerConnectStr", SqlDbType.VarChar, 0, GetServerConnectStr());

                // A DataSet is filled because the begin procedure can return several tables. Table
                // 0 is read for the status cell.
                retCode = DataSource.RunProc(proc_name, parameters, dSet);
                // If no table comes back, Tables[0] throws, and the catch turns that into code
                // -999.
                dataTable = dSet.Tables[0];

                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    string str = dataTable.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        // Only a negative code stops the run here. For example, "-1|msg" returns
                        // Code -1, while "1|msg" continues to the calculation.
                        if (PublicFuction.CNullToInt(str.Split('|')[0]) < 0)
                        {
                            retCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                            retCode.Summary = str.Split('|')[1];
                            return retCode;
                        }

                        //---计算数据
                        if (dSet.Tables.Count == 4)
                        {
                            DataTable dt_detail = new DataTable();
                            DataTable dt_server = new DataTable();
                            DataTable dt_prec;
                            dt_detail = dSet.Tables[1];
                            dt_server = dSet.Tables[2];
                            // An empty detail table makes the Rows[0] month lookup throw, which
                            // the catch reports as -999.
                            dt_prec = dSet.Tables[3];

                            //取得查询月
                            string FinalAccountMonth = dt_detail.Rows[0]["FinalAccountMonth"].ToString();

                            //全局统计字符串，各楼盘统计汇总后加到这里
                            string SubjectStr = GetSubjectStr(dt_prec);

                            //取得不同服务器上的楼盘数据
                            if (dt_server != null && dt_server.Rows.Count > 0)
                            {
                                // Servers are processed one after another, and each call receives
                                // the string the previous one produced, so statistics build up
                                // across servers. With no server rows, the starting string from
                                // table 3 goes straight to the end step.
                                for (int i = 0; i < dt_server.Rows.Count; i++)
                                {
                                    // An empty ConnectStr makes UpdateSubjectStr use the local
                                    // database. Any other value is used as the connection string
                                    // to that server.
                                    string ConnectStr = dt_server.Rows[i]["ConnectStr"].ToString();
                                    string PrecinctIDList = dt_server.Rows[i]["PrecinctIDList"].ToString();

                                    SubjectStr = UpdateSubjectStr(ConnectStr, PrecinctIDList, SubjectStr, FinalAccountMonth);

                                    // UpdateSubjectStr returns "" on any error, on an unexpected
                                    // result shape, and when its statistics table has no rows. All
                                    // of these stop the run before the end procedure is called, so
                                    // nothing partial is written.
                                    if (SubjectStr == "")
                                    {
                                        retCode.Code = -999;
                                        retCode.Summary = "获取预决算信息失败";
                                        return retCode;
                                    }
                                }
                            }

                            // The combined string is written only after every server has
                            // succeeded. The end step's ReturnCode replaces the one from the begin
                            // procedure.
                            retCode = this.RealFinalAccountEnd(FinalAccountDetailID, SubjectStr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any stage, including the server loop and the end call setup, end
                // here as -999.
                retCode.Code = -999;
                retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
            }
            return retCode;
        }
        #endregion
        #region 预决算执行结算(完成过程)
        /// <summary>
        /// 预决算执行结算(完成过程)
        /// </summary>
        /// <param name="FinalAccountDetailID">预决算执行结算详情ID</param>
        /// <param name="SubjectStr">科目计算结果</param>
        private ReturnCode RealFinalAccountEnd(string FinalAccountDetailID, string SubjectStr)
        {
            DataSet dSet = new DataSet();
            DataTable dataTable = new DataTable();
            ReturnCode retCode = new ReturnCode();

            Hashtable main_info_hash = new Hashtable();

            string proc_name = "Budget_FinalAccount_CalcEnd";

            try
            {
                // SubjectStr is sent as NVarChar, which keeps Unicode text in subject names
                // intact.
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@FinalAccountDetailID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(FinalAccountDetailID));
                parameters.addParameter("@SubjectStr", SqlDbType.NVarChar, -1, SubjectStr);

                // The status cell is handled as in the other procedure calls: "code|summary"
                // replaces RunProc's result, and an exception becomes -999.
                retCode = DataSource.RunProc(proc_name, parameters, dSet);
                dataTable = dSet.Tables[0];

                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    string str = dataTable.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        retCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        retCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                retCode.Code = -999;
                retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
            }
            return retCode;
        }
        #endregion
        #region 返回更新的科目统计汇总
        /// <summary>
        /// 返回更新的科目统计汇总
        /// </summary>
        /// <param name="ConnectStr">ConnectStr</param>
        /// <param name="PrecinctIDList">楼盘ID列表</param>
        /// <param name="SubjectStr">科目统计字符串</param>
        /// <param name="FinalAccountMonth">执行结算月</param>
        private string UpdateSubjectStr(string ConnectStr, string PrecinctIDList, string SubjectStr, string FinalAccountMonth)
        {
            // The empty string is the only failure signal to the caller. Errors are caught inside
            // this method and go no further.
            string outSubjectStr = "";

            DataSet dSet = new DataSet();
            ReturnCode retCode = new ReturnCode();

            string proc_name = "Budget_FinalAccount_CalcByOneServer";

            // An empty connection string runs the procedure through DataSource on the
            // application's own database. Any other value opens a direct SqlConnection to that
            // server with the same procedure and parameters.
            if (ConnectStr == "")
            {
                //---本机数据
                try
                {
                    ParameterList parameters = new ParameterList();
                    parameters.addParameter("@FinalAccountMonth", SqlDbType.VarChar, 10, FinalAccountMonth);
                    parameters.addParameter("@PrecinctIDList", SqlDbType.VarChar, 4000, PrecinctIDList);
                    // The running statistics string goes in, and the procedure's second result
                    // table comes back as the updated string.
                    parameters.addParameter("@SubjectStr", SqlDbType.NVarChar, -1, SubjectStr);

                    retCode = DataSource.RunProc(proc_name, parameters, dSet);

                    //2张表，第2张为需要更新的科目统计信息
                    if (dSet != null && dSet.Tables.Count == 2)
                    {
                        outSubjectStr = GetSubjectStr(dSet.Tables[1]);
                    }

                }
                catch (Exception ex)
                {
                    retCode.Code = -999;
                    retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                }
            }
            else
            {
                //---远程定位
                SqlConnection conn = new SqlConnection(ConnectStr);

                try
                {
                    // Opening the connection, building the command and filling the DataSet share
                    // one try. A bad connection string, an unreachable server or a procedure error
                    // all leave dSet without the expected tables.
                    conn.Open();

                    SqlCommand cmd = new SqlCommand(proc_name, conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@FinalAccountMonth", SqlDbType.VarChar, 10).Value = FinalAccountMonth;
                    cmd.Parameters.Add("@PrecinctIDList", SqlDbType.VarChar, 4000).Value = PrecinctIDList;
                    cmd.Parameters.Add("@SubjectStr", SqlDbType.NVarChar, -1).Value = SubjectStr;

                    SqlDataAdapter myda = new SqlDataAdapter(cmd);
                    myda.Fill(dSet);
                }
                catch (Exception ex)
                {
                    retCode.Code = -999;
                    retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
                }
                finally
                {
                    // Close runs in finally so the connection is released on both success and
                    // failure. Closing a connection that never opened does not throw.
                    conn.Close();
                }

                //2张表，第2张为需要更新的科目统计信息
                if (dSet != null && dSet.Tables.Count == 2)
                {
                    outSubjectStr = GetSubjectStr(dSet.Tables[1]);
                }
            }
            return outSubjectStr;
        }
        #endregion
        #region 取得科目统计数据格式化字符串
        /// <summary>
        /// 取得科目统计数据格式化字符串
        /// </summary>
        /// <param name="dt">科目统计信息</param>
        /// <returns>分隔符"#"</returns>
        private string GetSubjectStr(DataTable dt)
        {
            // Builds one record per row with 31 comma-separated fields: code, name, the month
            // flag, twelve planned and twelve actual monthly amounts, the charge item list,
            // ChargeInYear and two flags. Records are joined with '#'.
            string SubjectStr = "";

            if (dt != null && dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Text fields are wrapped in single quotes after '#' and "'" are removed, so
                    // "A#B" becomes 'AB' and can neither split a record nor close its quotes
                    // early. Numeric and flag columns are written unquoted, and a DBNull gives an
                    // empty field between commas.
                    SubjectStr += "#" +
                        //---去掉特殊符号
                        "'" + dt.Rows[i]["SubjectCode"].ToString().Replace("#", "").Replace("'", "") + "'" + "," +
                        "'" + dt.Rows[i]["SubjectName"].ToString().Replace("#", "").Replace("'", "") + "'" + "," +
                        dt.Rows[i]["IsOnMonth"].ToString() + "," +
                        dt.Rows[i]["M1PreMoney"].ToString() + "," +
                        dt.Rows[i]["M2PreMoney"].ToString() + "," +
                        dt.Rows[i]["M3PreMoney"].ToString() + "," +
                        dt.Rows[i]["M4PreMoney"].ToString() + "," +
                        dt.Rows[i]["M5PreMoney"].ToString() + "," +
                        dt.Rows[i]["M6PreMoney"].ToString() + "," +
                        dt.Rows[i]["M7PreMoney"].ToString() + "," +
                        dt.Rows[i]["M8PreMoney"].ToString() + "," +
                        dt.Rows[i]["M9PreMoney"].ToString() + "," +
                        dt.Rows[i]["M10PreMoney"].ToString() + "," +
                        dt.Rows[i]["M11PreMoney"].ToString() + "," +
                        dt.Rows[i]["M12PreMoney"].ToString() + "," +
                        dt.Rows[i]["M1RealMoney"].ToString() + "," +
                        dt.Rows[i]["M2RealMoney"].ToString() + "," +
                        dt.Rows[i]["M3RealMoney"].ToString() + "," +
                        dt.Rows[i]["M4RealMoney"].ToString() + "," +
                        dt.Rows[i]["M5RealMoney"].ToString() + "," +
                        dt.Rows[i]["M6RealMoney"].ToString() + "," +
                        dt.Rows[i]["M7RealMoney"].ToString() + "," +
                        dt.Rows[i]["M8RealMoney"].ToString() + "," +
                        dt.Rows[i]["M9RealMoney"].ToString() + "," +
                        dt.Rows[i]["M10RealMoney"].ToString() + "," +
                        dt.Rows[i]["M11RealMoney"].ToString() + "," +
                        dt.Rows[i]["M12RealMoney"].ToString() + "," +
                        "'" + dt.Rows[i]["ChargeItemIDList"].ToString().Replace("#", "").Replace("'", "") + "'" + "," +
                        "'" + dt.Rows[i]["ChargeInYear"].ToString().Replace("#", "").Replace("'", "") + "'" + "," +
                        dt.Rows[i]["IsDiscountSubject"].ToString() + "," +
                        dt.Rows[i]["IsPreChargeSubject"].ToString();
                }

                //去掉第1个字符
                if (SubjectStr.Length > 0)
                {
                    // Each record was prefixed with '#', so dropping the first character leaves
                    // separators only between records; "#r1#r2" becomes "r1#r2". A null or empty
                    // table returns "".
                    SubjectStr = SubjectStr.Substring(1);
                }
            }
            return SubjectStr;
        }
        #endregion
        #region 取得每个服务器数据库连接字符串
        /// <summary>
        /// 取得每个服务器数据库连接字符串
        /// </summary>
        /// <returns>数据服务器ID各数据服务器连接地址的分隔符。∝为列分隔符，∮为行分隔符</returns>
        private string GetServerConnectStr()
        {
            string ServerConnectStr = "";

            DataTable dt = new DataTable();
            // Entries are read in ParamValueID order, so the list sent to the begin procedure
            // keeps a stable order.
            string sql = "select ParamValueID,ParamValueName,ParamValue from System_ParamValue where ParamTypeID = 90100585 order by ParamValueID";
            COSystemLib.DataSource.Query(sql, null, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string tmpID = dt.Rows[i]["ParamValueID"].ToString();
                    string tmpName = dt.Rows[i]["ParamValueName"].ToString();
                    string tmpAddr = dt.Rows[i]["ParamValue"].ToString();
                    //地址解码
                    tmpAddr = COSystemLib.Util.Decode(tmpAddr);
                    // Each row becomes "ID∝Name∝Address∮", with the address passed through
                    // Util.Decode first. For rows (1, A, x) and (2, B, y), the result is
                    // "1∝A∝x∮2∝B∝y" once the last ∮ is trimmed.
                    ServerConnectStr += tmpID + "∝" + tmpName + "∝" + tmpAddr + "∮";
                }
            }
            //去掉最后1个行分隔符
            if (ServerConnectStr.Length > 0)
            {
                // Removing only the final ∮ keeps the separators between entries. With no rows, an
                // empty string is sent.
                ServerConnectStr = ServerConnectStr.Substring(0, ServerConnectStr.Length - 1);
            }

            return ServerConnectStr;
        }
        #endregion
        #region 撤销执行结算计算
        /// <summary>
        /// 撤销执行结算计算
        /// </summary>
        public ReturnCode UnDoFinalAccountCalc(string FinalAccountDetailID)
        {
            ReturnCode returnCode = new ReturnCode();

            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // Undoing the calculation is left to the DAO, with the detail ID passed as a string.
            returnCode = DataBase.UnDoFinalAccountCalc(FinalAccountDetailID);

            return returnCode;
        }
        #endregion
        #region　取得单个执行结算计算单据
        /// <summary>
        /// 取得单个执行结算计算单据
        /// </summary>
        public DataTable GetFinalAccountCalcDetail(long FinalAccountDetailID)
        {
            DataTable tempTable = new DataTable();
            BudgetFinalAccountDAO DataBase = new BudgetFinalAccountDAO();
            // Returns the DAO's table for one calculation document unchanged.
            tempTable = DataBase.GetFinalAccountCalcDetail(FinalAccountDetailID);

            return tempTable;
        }
        #endregion
        #region　执行结算 审批检查
        /// <summary>
        /// 执行结算 审批检查
        /// </summary>
        /// <param name="FinalAccountDetailID">执行结算ID</param>
        /// <param name="IsCheck">是否检查 1为检查；0为不检查</param>
        public ReturnCode CheckFinalAccountCalc(string FinalAccountDetailID, int IsCheck)
        {
            DataTable dataTable = new DataTable();
            ReturnCode retCode = new ReturnCode();
            Hashtable main_info_hash = new Hashtable();

            string proc_name = "Budget_FinalAccount_Check";

            try
            {
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@FinalAccountDetailID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(FinalAccountDetailID));
                // The detail ID string is converted with CNullToInt64, while IsCheck is passed
                // through without conversion.
                parameters.addParameter("@IsCheck", SqlDbType.TinyInt, 0, IsCheck);

                // The result is handled with the same pipe split as the other procedure calls, and
                // an exception becomes -999.
                retCode = DataSource.RunProc(proc_name, parameters, dataTable);
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    string str = dataTable.Rows[0][0].ToString();
                    if (str.IndexOf("|") > 0)
                    {
                        retCode.Code = PublicFuction.CNullToInt(str.Split('|')[0]);
                        retCode.Summary = str.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                retCode.Code = -999;
                retCode.Summary = new COSystemLib.PublicFrame().GetReplacedMessage(ex.Message);
            }
            return retCode;
        }
        #endregion

        //}}

    }
}
