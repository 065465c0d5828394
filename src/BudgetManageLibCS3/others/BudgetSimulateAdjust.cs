/*
 * Drives the budget side of one budget-adjustment approval workflow and answers
 * permission-filtered queries over adjustment records. Each workflow callback loads the adjustment
 * record for the handler's task, splits its ModifyData text on '※' into one hashtable per subject,
 * rewrites the monthly keys and passes the list to BudgetDetailDAO. The DAO then freezes,
 * unfreezes, unfreezes-and-applies, or undoes the applied amounts. The intended order is: start
 * (or approving the 提交申请 step) freezes, final approval applies, and reject, recede, abort or
 * pick-back unfreezes. Deleting an approved task rolls the applied money back. Callbacks return an
 * empty string on success and a message otherwise, while the Before* checks throw NSBPMException
 * to block an action.
 */
using System;
using System.Collections.Generic;
using System.Text;
using COSystemLib.Ado;
using COSystemLib.Base;
using System.Data;

namespace BudgetManageLib
{
    /// <summary>
    /// Every override maps a workflow event onto one of the freeze/unfreeze/apply/rollback helpers
    /// below, so changing which event triggers which helper changes whether budget money stays
    /// locked.
    /// </summary>
    public class BudgetSimulateAdjust : COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        /// <summary>
        /// One DAO instance serves all calls of this handler: record lookup by task, deletion,
        /// linking the other-matter task, value checks and the dependent-process search.
        /// </summary>
        private BudgetSimulateAdjustDAO BudgetSimulateAdjustDAO = new BudgetSimulateAdjustDAO();
        /// <summary>
        /// processName is embedded in QueryWithPermission's subquery on BPMInstProcSteps, so it has
        /// to match the process name stored in the BPM tables.
        /// </summary>
        public BudgetSimulateAdjust() {
            this.processName = "营销预算计划审批流程";
        }
        /// <summary>
        /// The base constructor receives the task id first, and then processName is set to the same
        /// fixed name as the parameterless constructor uses.
        /// </summary>
        public BudgetSimulateAdjust(int taskid):base(taskid)
        {
            this.processName = "营销预算计划审批流程";
        }
        /// <summary>
        /// With this constructor, processName comes only from the base class, so permission queries
        /// use whatever name the caller passed.
        /// </summary>
        public BudgetSimulateAdjust(int taskid, string processName):base(taskid,processName)
        {

        }
        /// <summary>
        /// Restarting after a recede unfreezes the amounts that the start step froze. Cancel's
        /// message, or an empty string, is passed through unchanged.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            return BudgetSimulateAdjustCancel(fromBPM);
        }
        /// <summary>
        /// Destroying a task only removes the record through the DAO. Unlike TaskDelete, it neither
        /// clears the other-matter link nor touches budget amounts.
        /// </summary>
        public override string TaskDestroy(bool fromBPM)
        {
            return Delete(fromBPM);
        }

        /// <summary>
        /// The DAO signals success with code 100, which becomes an empty string. Any other code
        /// returns rc.Message, whereas TaskDelete and UpdateOtherMatterTaskID return rc.Summary.
        /// </summary>
        public string Delete(bool fromBPM) {
            COSystemLib.Base.ReturnCode rc = this.BudgetSimulateAdjustDAO.Delete(this.TaskID, fromBPM);
            if (rc.Code == 100)
            {
                return "";
            }
            return rc.Message;
        }

        public override string TaskDelete(bool fromBPM)
        {
            // The other-matter link is cleared first. Only if that returns 100 does the budget
            // rollback or unfreeze in BudgetSimulateAdjustDelete run, so a failed unlink leaves
            // budget figures unchanged.
            COSystemLib.Base.ReturnCode rc = BudgetSimulateAdjustDAO.ClearOtherMatterTaskID(TaskID);
            if (rc.Code == 100)
            { 
                return BudgetSimulateAdjustDelete(fromBPM);
            }
            return rc.Summary;
        }

        /// <summary>
        /// 根据查询条件返回查询结果,结果格式为BudgetSimulateAdjustDTO泛型集合
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <returns></returns>
        public List<BudgetSimulateAdjustDTO> Query(string Condition)
        {
            // The result is always a list, empty when no row matches. Condition goes to the DAO
            // as-is, and the permission variants append clauses that start with " and", so
            // Condition must already be a complete expression that such text can follow.
            List<BudgetSimulateAdjustDTO> returnObject = new List<BudgetSimulateAdjustDTO>();
            System.Data.DataTable table = BudgetSimulateAdjustDAO.Query(Condition);
            if (table.Rows.Count > 0)
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    // Each row becomes a DTO through the DAO's RowToObj, and table order is
                    // preserved.
                    returnObject.Add(BudgetSimulateAdjustDAO.RowToObj(table.Rows[i]));
                }
            }
            return returnObject;
        }

        /// <summary>
        /// 根据查询条件返回查询结果,包括根据权限的过滤,结果格式为BudgetSimulateAdjustDTO泛型集合
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <param name="subjectCode">科目编码为空表示模拟调整不按科目过滤</param>
        /// <param name="userID">用户ID</param>
        /// <param name="account">账号</param>
        /// <returns></returns>
        public List<BudgetSimulateAdjustDTO> QueryWithPermission(string Condition, string subjectCode, int userID, string account)
        {
            SystemRoleRight roleRight = new SystemRoleRight();
            // The view right is looked up for this user on the function code passed here. Only
            // SelfDepartment and All change the SQL built below.
            EViewRight right = roleRight.GetViewRight(Convert.ToInt64(userID), "303210");
            // Quotes are doubled before the account is spliced into SQL string literals, so an
            // account written O'Neil appears as 'O''Neil'.
            string safeAccount = EscapeSql(account);
            // This opens a parenthesised group of OR alternatives. A record is visible if the user
            // applied for it, if the account is 'admin', or if the user handled a step of this
            // process in the BPM database's BPMInstProcSteps table.
            Condition += ((" and (a.ApplyAccount='") + (safeAccount + "'"));
            Condition += (" or 'admin'='" + safeAccount + "'");
            Condition += (" or a.TaskID in (select TaskID from " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBName + "..BPMInstProcSteps where " + " HandlerAccount='" + safeAccount + "' and ProcessName='" + processName + "') ");
            // Both branches close the group that was opened above. The department branch closes
            // both the IN list and the group with " ) )". Even the All right only widens the
            // filter to the departments listed for the user in System_UserDepartmentRight.
            if (right == EViewRight.SelfDepartment || EViewRight.All == right)
            {
                // For example, with userID 7 the appended text ends "... depart.UserID=7 ) )". The
                // user id is an int, so it is concatenated without quotes.
                Condition += (" or a.NSDepartmentID in(\n" + " select DepartmentID " +
                    " from System_UserDepartmentRight depart\n" + " where " +
                    " depart.UserID=" + userID + " ) )");
            }
            else {
                Condition += ")";
            }

            // An empty or null subjectCode means no subject filter. Otherwise only tasks with at
            // least one adjustment detail row for one of the listed subject codes are kept.
            if (!string.IsNullOrEmpty(subjectCode)) {
                // For example, subjectCode "A01, 'B02'" becomes the IN list 'A01','B02'.
                Condition += " and a.TaskID in(select taskid from " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBName + "..Budget_BudgetAdjustDetail  where subjectCode in(" + ToSqlInList(subjectCode) + "))";
            }
            return Query(Condition);
        }

        /// <summary>
        /// 市场录入员权限过滤项目
        /// </summary>
        /// <param name="Condition"></param>
        /// <param name="subjectCode"></param>
        /// <param name="userID"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public List<BudgetSimulateAdjustDTO> QueryWithPermissionForMarket(string Condition, string subjectCode, int userID, string account)
        {
            // This market variant ignores subjectCode and account. It keeps records whose
            // PrecinctID is 0 or belongs to a house linked in CRM_OperatorHouse to an operator
            // code equal to userID.
            Condition += (" and (a.PrecinctID = 0 or a.PrecinctID in (select HouseID from CRM_OperatorHouse where OperatorCode = " + userID + ")) ");
            return Query(Condition);
        }


        /// <summary>
        /// 根据查询条件返回查询结果,查询时会根据人员的权限做过滤,结果格式为BudgetSimulateAdjustDTO泛型集合
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <param name="userID">用户ID</param>
        /// <param name="account">账号</param>
        /// <returns></returns>
        public List<BudgetSimulateAdjustDTO> QueryWithPermission(string Condition, int userID, string account)
        {
            // Passing an empty subject code makes the four-argument overload skip the subject
            // subquery.
            return QueryWithPermission(Condition, "", userID, account);
        }

        /// <summary>
        /// 根据表编号获取调整明细数据的明细集合
        /// </summary>
        public List<BudgetAdjustDetailDTO> GetAdjustDetailList()
        {
            // Detail rows are read by this handler's TaskID through a fresh BudgetAdjustDetailDAO.
            // An empty table yields an empty list.
            List<BudgetAdjustDetailDTO> DetailList = new List<BudgetAdjustDetailDTO>();
            BudgetAdjustDetailDAO budgetAdjustDetailDao = new BudgetAdjustDetailDAO();
            System.Data.DataTable table = budgetAdjustDetailDao.FindByBudgetAdjustID(this.TaskID);
            if (table.Rows.Count > 0)
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    DetailList.Add(budgetAdjustDetailDao.RowToObj(table.Rows[i]));
                }
            }
            return DetailList;
        }

        /// <summary>
        /// Only the "post" and "process" methods (case-insensitive) do any work. Every other method
        /// returns success without touching the budget.
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, System.Xml.XmlDocument doc, string isSaved)
        {
            string result = "";
            if (!"post".Equals(Method.ToLower()) && !"process".Equals(Method.ToLower()))
                return "";
            System.Xml.XmlNodeList needUpdate = doc.GetElementsByTagName("NeedUpdate");
            // The start path is taken only when exactly one NeedUpdate element exists and its text
            // is exactly "1". Everything else falls through to the processing branch.
            if (needUpdate != null && needUpdate.Count == 1 && "1".Equals(needUpdate[0].InnerText))
            {
                // For a newly launched task the freeze runs immediately. BudgetSimulateAdjustStart
                // reads the record through the handler's own taskID field, not through this TaskID
                // parameter.
                if ("-1".Equals(TaskID))
                {  //发起
                    return BudgetSimulateAdjustStart(false);
                }
                // The other-matter task id is optional. A missing node or empty text skips linking
                // and goes straight to the freeze.
                System.Xml.XmlNode otherMatterNode = doc.SelectSingleNode("XForm/FormData/Budget_BudgetAdjust/OtherMatterTaskID");
                string otherMatterTaskID = otherMatterNode == null ? "" : otherMatterNode.InnerText;
                if (!string.IsNullOrEmpty(otherMatterTaskID))
                {
                    // The text is converted with CNullToInt and stored against this task. If the
                    // update fails, its summary is returned and the freeze is not attempted.
                    result = UpdateOtherMatterTaskID(COSystemLib.Base.PublicFuction.CNullToInt(otherMatterTaskID));
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
                return BudgetSimulateAdjustStart(false);
            }
            else
            {  //处理
                // In the processing branch only a Complete action applies the adjustment, which
                // unfreezes and writes the new amounts. Any other action is a no-op.
                if (base.ActionType == COSystemLib.BPMWorkFlow.Enums.BPMActionType.Complete)
                {
                    return BudgetSimulateAdjustComplete(false);
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// A rejection releases the frozen monthly amounts in the same way as a recede restart.
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            return BudgetSimulateAdjustCancel(fromBPM);
        }
        /// <summary>
        /// 步骤完成后发起下一步骤
        /// </summary>
        /// <param name="stepid">当前步骤ID</param>
        /// <returns></returns>
        public override string StepApproved(int stepid)
        {
            // The step name is fetched by id, and only approval of the 提交申请 step triggers the
            // freeze. Approving any other step changes nothing here.
            string stepName = COSystemLib.BPMWorkFlow.BPMUtility.GetStepName(stepid);
            //提交申请步骤
            if (stepName.Equals("提交申请"))
            {
                return this.BudgetSimulateAdjustStart(false);
            }
            else
            {
                return "";
            }
        }

        private string UpdateOtherMatterTaskID(int omTaskID) {
            // This links the given other-matter task to this task. Success is code 100, and
            // failure returns rc.Summary.
            COSystemLib.Base.ReturnCode rc = this.BudgetSimulateAdjustDAO.UpdateOtherMatterTaskID(omTaskID, this.TaskID);
            return rc.Code == 100 ? "" : rc.Summary;
        }

        private static string EscapeSql(object value)
        {
            // A null value gives an empty string. Otherwise ToString is applied and each single
            // quote is doubled, so the result can sit between quotes in SQL.
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// This builds a quoted SQL IN list from comma-separated codes. Each part is trimmed, one
        /// enclosing pair of quotes is stripped with doubled quotes undone, and the value is then
        /// re-escaped and re-quoted. For example, " 'A''B' , C" becomes 'A''B','C'.
        /// </summary>
        private static string ToSqlInList(string values)
        {
            StringBuilder list = new StringBuilder();
            foreach (string part in values.Split(','))
            {
                string item = part.Trim();
                if (item.Length >= 2 && item[0] == '\'' && item[item.Length - 1] == '\'')
                {
                    item = item.Substring(1, item.Length - 2).Replace("''", "'");
                }
                if (list.Length > 0)
                {
                    list.Append(",");
                }
                list.Append("'").Append(EscapeSql(item)).Append("'");
            }
            return list.ToString();
        }

        /// <summary>
        /// Non-empty modifyData is required, otherwise "数据有误!" is returned. When obj carries detail
        /// rows, the detail table is rewritten first and the monthly amounts are frozen afterwards.
        /// obj must not be null and must have a detail list whenever modifyData is non-empty.
        /// </summary>
        public string BudgetSimulateAdjustStart(string modifyData, int planID,bool fromBPM,BudgetSimulateAdjustDTO obj)
        {
            // modifyData：待调整的预算科目数据明细，格式为Json中的数据格式
            if (!string.IsNullOrEmpty(modifyData))
            {
                //保存调整明细
                if (obj.BudgetAdjustDetailList.Count > 0)
                {
                    System.Text.StringBuilder sql = new StringBuilder();
                    // With xact_abort on, any failing statement rolls back the whole batch, so the
                    // delete below cannot commit without its inserts.
                    sql.Append("set xact_abort on begin transaction ");
                    // All existing detail rows for the task are deleted first, so repeated starts
                    // after a recede or continue replace the rows instead of adding duplicates.
                    sql.AppendLine(" delete "
                        + COSystemLib.BPMWorkFlow.BPMDBSetting.DBName 
                        + "..Budget_BudgetAdjustDetail where TaskID=" 
                        + obj.TaskID);
                    for (int i = 0; i < obj.BudgetAdjustDetailList.Count; i++ )
                    {
                        BudgetAdjustDetailDTO budgetAdjustDetail = obj.BudgetAdjustDetailList[i];
                        // There is one insert per detail, separated by CRLF. Text fields go
                        // through EscapeSql inside quotes, while month, the three money values and
                        // SubjectDiretion are appended unquoted through their string form.
                        sql.Append(" insert into " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBName 
                            + "..Budget_BudgetAdjustDetail(TaskID,SubjectCode,SubjectName,Month,BeforeMoney,"
                            + "ModifyMoney,AfterMoney,Remark,SubjectDiretion) values(")
                            .Append(obj.TaskID).Append(",'")
                            .Append(EscapeSql(budgetAdjustDetail.SubjectCode)).Append("','")
                            .Append(EscapeSql(budgetAdjustDetail.SubjectCodeName)).Append("',")
                            .Append(budgetAdjustDetail.Month).Append(",")
                            .Append(budgetAdjustDetail.BeforeMoney).Append(",")
                            .Append(budgetAdjustDetail.ModifyMoney).Append(",")
                            .Append(budgetAdjustDetail.AfterMoney).Append(",'")
                            .Append(EscapeSql(budgetAdjustDetail.Remark)).Append("',")
                            .Append(budgetAdjustDetail.SubjectDiretion).Append(") \r\n");
                    }
                    sql.Append("commit transaction ");
                    // The same batch runs in both branches, and only the connection differs by
                    // caller. The return value of Execute is not inspected here.
                    if (!fromBPM)
                    {
                        COSystemLib.DataSource.Execute(sql.ToString(), null); //不需要使用wf用户连接bpm数据库
                    }
                    else
                    {
                        COSystemLib.BPMWorkFlow.BPMDataSource.Execute(sql.ToString(), null);  //必须用BPM的用户连接BPM数据库
                    }
                }

                //冻结可调整的月度预算数据明细
                List<System.Collections.Hashtable> listHashtable = new List<System.Collections.Hashtable>();
                // ModifyData holds one serialized record per subject, separated by '※'. Each
                // segment is parsed by Str2HashTable, and empty segments and segments without
                // SubjectCode are skipped.
                string[] splitJsonObj = modifyData.Split('※');
                BudgetDetailDAO dao = new BudgetDetailDAO();
                for (int i = 0; i < splitJsonObj.Length; i++)
                {
                    if (!string.IsNullOrEmpty(splitJsonObj[i]))
                    {
                        System.Collections.Hashtable hashDetail = COSystemLib.Base.PublicFunction.Str2HashTable(splitJsonObj[i]);
                        if (hashDetail["SubjectCode"] != null)
                        {
                            // For each month 1 to 12 that has MmMoneyPre, the freeze flag is set
                            // and the amount becomes MmAdjustMoney. For example, M3MoneyPre "500"
                            // turns into M3BudgetingFreeze 1 and M3AdjustMoney 500, and the
                            // M3MoneyPre key is removed.
                            for (int m = 1; m <= 12; m++)
                            {
                                if (hashDetail["M" + m + "MoneyPre"] != null)
                                {
                                    // Hashtable.Add throws ArgumentException if the parsed segment
                                    // already contains this key, so ModifyData must not carry the
                                    // derived keys.
                                    hashDetail.Add("M" + m + "BudgetingFreeze", 1);
                                    hashDetail.Add("M" + m + "AdjustMoney", COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["M" + m + "MoneyPre"]));
                                    hashDetail.Remove("M" + m + "MoneyPre");
                                }
                            }
                            // MonthAllPre is dropped, so the freeze call receives only
                            // SubjectCode, the other parsed keys and the per-month freeze and
                            // adjust keys.
                            hashDetail.Remove("MonthAllPre");
                            listHashtable.Add(hashDetail);
                        }
                    }
                }
                // The detail rows written above are already committed when this runs, so a failed
                // freeze does not remove them. A non-100 code returns rc.Message.
                COSystemLib.Base.ReturnCode rc = dao.FreezeBudgetDetail(listHashtable, planID,fromBPM);
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
            }
            else
            {
                return "数据有误!";
            }
            return "";
        }

        /// <summary>
        /// This loads the adjustment record for taskID. A missing record gives an error message
        /// that includes the task id, and the record's ModifyData and BudgetPlanID feed the public
        /// overload.
        /// </summary>
        private string BudgetSimulateAdjustStart(bool fromBPM) {
            BudgetSimulateAdjustDTO obj = this.BudgetSimulateAdjustDAO.QueryByTaskID(this.taskID, fromBPM);
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。" + "taskid=" + taskID;
            }
            string modifyData = obj.ModifyData;
            int planID = obj.BudgetPlanID;
            return BudgetSimulateAdjustStart(modifyData, planID,fromBPM,obj);
        }

        /// <summary>
        /// 流程最终批准后的调用
        /// </summary>
        public override string Approved()
        {
            // Final approval applies the adjustment using the non-BPM connection.
            return BudgetSimulateAdjustComplete(false);
        }

        /// <summary>
        /// 完成调整操作，反冻结并修改所有预算金额
        /// </summary>
        /// <param name="fromBPM">是否由BPM调用</param>
        public string BudgetSimulateAdjustComplete(bool fromBPM)
        {
            // A missing record returns a message, unlike Cancel, which throws.
            BudgetSimulateAdjustDTO obj = this.BudgetSimulateAdjustDAO.QueryByTaskID(this.taskID, fromBPM);
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。" + "taskid=" + taskID;
            }
            string modifyData = obj.ModifyData;
            int planID = obj.BudgetPlanID;
            //完成调整，调整占用方案数据；并反冻该冻结，确认实际报销的部分
            if (!"".Equals(modifyData))
            {
                List<System.Collections.Hashtable> listHashtable = new List<System.Collections.Hashtable>();
                string[] splitJsonObj = modifyData.Split('※');
                BudgetDetailDAO dao = new BudgetDetailDAO();
                for (int i = 0; i < splitJsonObj.Length; i++)
                {
                    if (!string.IsNullOrEmpty(splitJsonObj[i]))
                    {
                        System.Collections.Hashtable hashDetail = COSystemLib.Base.PublicFunction.Str2HashTable(splitJsonObj[i]);
                        if (hashDetail["SubjectCode"] != null)
                        {
                            // The keys here differ from the freeze step. MmMoneyPre is kept but
                            // converted to decimal, the freeze flag becomes 0, and both
                            // MmAdjustMoney and MmRetainedMoney get the same value. For example,
                            // M5MoneyPre "1200.5" yields M5AdjustMoney 1200.5 and M5RetainedMoney
                            // 1200.5.
                            for (int m = 1; m <= 12; m++)
                            {
                                if (hashDetail["M" + m + "MoneyPre"] != null)
                                {
                                    hashDetail["M" + m + "MoneyPre"] = COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["M" + m + "MoneyPre"]);
                                    hashDetail.Add("M" + m + "BudgetingFreeze", 0);
                                    hashDetail.Add("M" + m + "AdjustMoney", COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["M" + m + "MoneyPre"]));
                                    hashDetail["M" + m + "RetainedMoney"] = COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["M" + m + "MoneyPre"]);
                                }
                            }
                            // The yearly total is copied into MonthAllRetained, and MonthAllPre
                            // stays in the table.
                            hashDetail["MonthAllRetained"] = COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["MonthAllPre"]);
                            listHashtable.Add(hashDetail);
                        }
                    }
                }
                // The DAO releases the freeze and writes the adjusted amounts in one call. A
                // non-100 code returns rc.Message.
                COSystemLib.Base.ReturnCode rc = dao.UnFreezeAndModifyBudgetDetail(listHashtable, planID, fromBPM);
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
            }
            else
            {
                return "数据有误!";
            }   
            return "";
        }

        /// <summary>
        /// 反冻结预算数据明细
        /// 此方法仅供预算调整模板的流程主表的 解冻预算调整 和 反审批 调用
        /// </summary>
        public string BudgetSimulateAdjustCancel(bool fromBPM)
        {
            // Unlike Start and Complete, a missing record throws NSBPMException, which aborts the
            // calling workflow action instead of returning a message.
            BudgetSimulateAdjustDTO obj = this.BudgetSimulateAdjustDAO.QueryByTaskID(this.taskID, fromBPM);
            if (obj == null)
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException("获取流程信息失败，请联系开发商。" + "taskid=" + taskID);
            }
            string modifyData = obj.ModifyData;
            int planID = obj.BudgetPlanID;
            if (!string.IsNullOrEmpty(modifyData))
            {
                //反冻已冻结可调整的月度预算数据明细
                List<System.Collections.Hashtable> listHashtable = new List<System.Collections.Hashtable>();
                string[] splitJsonObj = modifyData.Split('※');
                BudgetDetailDAO dao = new BudgetDetailDAO();
                for (int i = 0; i < splitJsonObj.Length; i++)
                {
                    if (!string.IsNullOrEmpty(splitJsonObj[i]))
                    {
                        System.Collections.Hashtable hashDetail = COSystemLib.Base.PublicFunction.Str2HashTable(splitJsonObj[i]);
                        if (hashDetail["SubjectCode"] != null)
                        {
                            // The mapping is the same as in the freeze step except that the flag
                            // is 0. Each MmMoneyPre becomes MmAdjustMoney and is removed, and
                            // MonthAllPre is removed below.
                            for (int m = 1; m <= 12; m++)
                            {
                                if (hashDetail["M" + m + "MoneyPre"] != null)
                                {
                                    hashDetail.Add("M" + m + "BudgetingFreeze", 0);
                                    hashDetail.Add("M" + m + "AdjustMoney", COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["M" + m + "MoneyPre"]));
                                    hashDetail.Remove("M" + m + "MoneyPre");
                                }
                            }
                            hashDetail.Remove("MonthAllPre");
                            listHashtable.Add(hashDetail);
                        }
                    }
                }
                // The DAO clears the freeze for the listed months of the plan. A non-100 code
                // returns rc.Message.
                COSystemLib.Base.ReturnCode rc = dao.UnFreezeBudgetDetail(listHashtable, planID, fromBPM);
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
            }
            else
            {
                return "数据有误!";
            }   
            return "";
        }

        /// <summary>
        /// 删除流程实例化的方法
        /// </summary>
        public string BudgetSimulateAdjustDelete(bool fromBPM)
        {
            //获取最后一步审批信息
            DataTable lastStep = COSystemLib.BPMWorkFlow.BPMUtility.GetLastStepAndLastHumanStep(fromBPM, this.TaskID);
            // The default is DoNothing. It stays so when fewer than two step rows come back, which
            // means the task was deleted before any step beyond the first had been assigned.
            BudgetManageGlobal.AdjustModifyType adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
            if (lastStep.Rows.Count > 1)      //若lastStep.Rows.Count == 2，表示这个任务不只分配了一步，也就是不是刚刚提交就删除的
            {
                // Row 0's Memo supplies the task state and row 1's NodeName the last human step.
                // Both values are trimmed before they are compared.
                string lastStepState = PublicFuction.CNullToStr(lastStep.Rows[0]["Memo"]).Trim(), lastStepName = PublicFuction.CNullToStr(lastStep.Rows[1]["NodeName"]).Trim();
                // An Approved state rolls back applied money. Rejected and Aborted need nothing,
                // and neither does Running at 提交申请. Running at any later step unfreezes, and an
                // unknown state does nothing.
                switch (lastStepState)
                {
                    case "Approved":
                        adjustModifyType = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                        break;
                    case "Rejected":
                        adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Aborted":
                        adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Running":
                        if (lastStepName.Equals("提交申请"))
                        {
                            adjustModifyType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        }
                        else
                        {
                            adjustModifyType = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                        }
                        break;
                    default:
                        break;
                }
            }
              //如果调整数据是已经批准的
            if (adjustModifyType == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
            {
                // This branch reloads the record to get the amounts that final approval applied.
                BudgetSimulateAdjustDTO obj = this.BudgetSimulateAdjustDAO.QueryByTaskID(this.taskID, fromBPM);
                string ModifyData = obj.ModifyData;
                int BudgetPlanID = obj.BudgetPlanID;
                if (!string.IsNullOrEmpty(ModifyData))
                {
                    //把移动的变为反审批的
                    List<System.Collections.Hashtable> listHashtable = new List<System.Collections.Hashtable>();
                    string[] splitJsonObj = ModifyData.Split('※');
                    BudgetDetailDAO dao = new BudgetDetailDAO();
                    for (int i = 0; i < splitJsonObj.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(splitJsonObj[i]))
                        {
                            System.Collections.Hashtable hashDetail = COSystemLib.Base.PublicFunction.Str2HashTable(splitJsonObj[i]);
                            if (hashDetail["SubjectCode"] != null)
                            {
                                // Each present MmMoneyPre is converted to decimal in place and
                                // copied to MmRetainedMoney. MonthAllPre gets the same treatment
                                // when present. No freeze or adjust keys are added in this branch.
                                for (int m = 1; m <= 12; m++)
                                {
                                    if (hashDetail["M" + m + "MoneyPre"] != null)
                                    {
                                        hashDetail["M" + m + "MoneyPre"] = COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["M" + m + "MoneyPre"]);
                                        hashDetail["M" + m + "RetainedMoney"] = COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["M" + m + "MoneyPre"]);
                                    }
                                }
                                if (hashDetail["MonthAllPre"] != null)
                                {
                                    hashDetail["MonthAllPre"] = COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["MonthAllPre"]);
                                    hashDetail["MonthAllRetained"] = COSystemLib.Base.PublicFuction.CNullToDec(hashDetail["MonthAllPre"]);
                                }
                                listHashtable.Add(hashDetail);
                            }
                        }
                    }
                    // The DAO reverses the applied adjustment for the plan. A non-100 code returns
                    // rc.Message.
                    COSystemLib.Base.ReturnCode rc = dao.UndoModifyBudgetDetail(listHashtable, BudgetPlanID, fromBPM);
                    if (rc.Code != 100)
                    {
                        return rc.Message;
                    }
                }
                else
                {
                    return "数据有误!";
                } 
            }
            else if (adjustModifyType == BudgetManageGlobal.AdjustModifyType.UnFreeze)
            {
                // A running task past 提交申请 still has frozen amounts, so the ordinary unfreeze is
                // reused.
                return BudgetSimulateAdjustCancel(fromBPM);//如果调整数据没有批准的话
            }
            return "";
        }

        //后端进行数据有效性检验
        public int AdjustDataCheck(string budgetPlanID, string subjectCode, string month, string modifyValue)
        {
            // The DAO's raw result code is returned. AdjustDataVerify gives special handling only
            // to -4.
            COSystemLib.Base.ReturnCode rc = BudgetSimulateAdjustDAO.AdjustDataCheck(budgetPlanID, subjectCode, month, modifyValue);
            return rc.Code;
        }

        /// <summary>
        /// 单据删除前校验
        /// </summary>
        /// <returns></returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // The method either throws or returns true, so callers never see false from it.
            bool returnBool = false;
            System.Text.StringBuilder messageBuilder = new StringBuilder();//提示信息
            //判断是否批准
            DataTable processDataTable = COSystemLib.BPMWorkFlow.BPMUtility.FindTask(base.TaskID);
            if (processDataTable.Rows.Count > 0)
            {
                string processState = COSystemLib.Base.PublicFuction.CNullToStr(processDataTable.Rows[0]["State"]).Trim();
                if (processState == "Approved")
                    throw new COSystemLib.BPMWorkFlow.NSBPMException("流程已批准，不允许删除");
            }
            //判断是否有后续业务
            DataTable afterSerial = BudgetSimulateAdjustDAO.FindAfterSerial(this.taskID);
            // Any dependent process blocks deletion. The message lists each one as its ProcessNum
            // plus a label: ProcessType "Adjust" picks the adjustment label, and any other value
            // picks the reimbursement label.
            if (afterSerial != null && afterSerial.Rows.Count > 0)
            {
                messageBuilder.Append("有以下的后续业务流程依赖此流程:\n");
                for (int i = 0; i < afterSerial.Rows.Count; i++)
                {
                    messageBuilder.Append("流水号为")
                        .Append(afterSerial.Rows[i]["ProcessNum"]).Append("的")
                        .Append((COSystemLib.Base.PublicFuction.CNullToStr(afterSerial.Rows[i]["ProcessType"])
                        .Equals("Adjust") ? "预算调整审批流程" : "费用报销审批流程"))
                        .Append(";");
                }

                throw new COSystemLib.BPMWorkFlow.NSBPMException(messageBuilder.ToString());
            }

            //所有检查通过后,返回true
            returnBool = true;
            return returnBool;
        }

        /// <summary>
        /// 单据是否为最后一个
        /// </summary>
        /// <returns></returns>
        private bool  IsTheLastSerial()
        {
            // The result is true when the dependency search returns null or no rows.
            DataTable afterSerial = this.BudgetSimulateAdjustDAO.FindAfterSerial(this.taskID);
            if (afterSerial != null && afterSerial.Rows.Count > 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            // The names of the steps the jump leaves from are compared with the target name.
            string[] fromStepInfo = GetStepNames(fromStepIds);//获取回退前步骤信息
            string result = "";
            // Leaving 提交申请 for another step freezes, and jumping back to 提交申请 from elsewhere
            // unfreezes. Jumping between later steps, or from 提交申请 to itself, does nothing.
            if (Array.IndexOf(fromStepInfo, "提交申请") > -1)
            {
                if (!"提交申请".Equals(toStepName))
                {
                    result = BudgetSimulateAdjustStart(fromBPM);
                }
            }
            else
            {
                if ("提交申请".Equals(toStepName))
                {
                    result = BudgetSimulateAdjustCancel(fromBPM);
                }
            }
            return result;
        }

        /// <summary>
        /// 回退前逻辑控制
        /// </summary>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // The dependency check applies only when receding from 提交申请 to steps that do not
            // include it. All other recedes are allowed.
            string[] toStepInfo = GetStepNames(toStepIDs);

            string fromStepInfo = GetStepName(fromStepID);
            //当前步骤是“提交申请”且回退的步骤中没有“提交申请”时,需检查后续业务依赖
            if ("提交申请".Equals(fromStepInfo))
            {
                if (Array.IndexOf(toStepInfo, "提交申请") == -1)
                {
                    // Any name other than 提交申请 keeps BeforeReStartCheck from returning early, so
                    // this label forces the full dependency and value checks.
                    return BeforeReStartCheck("中间步骤");
                }
            }
            return true;
        }

        /// <summary>
        /// 回到bpm工作流的逻辑控制，
        /// </summary>
        /// <param name="fromBPM">是否由BPM调用</param>
        /// <param name="fromStepID">当前步骤id</param>
        /// <param name="toStepIDs">回退前的步骤id</param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // This mirrors Jump. Receding from 提交申请 to other steps freezes again, and receding
            // from a later step back to 提交申请 unfreezes.
            string[] toStepInfo = GetStepNames(toStepIDs);

            string fromStepInfo = GetStepName(fromStepID);
            string result = "";
            //当前步骤是提交申请，则是打回重新开始
            if ("提交申请".Equals(fromStepInfo))
            {
                if (Array.IndexOf(toStepInfo, "提交申请") == -1)
                {
                    result = BudgetSimulateAdjustStart(fromBPM);
                }
            }
            else
            {
                //回退中间步骤，则反冻结
                 if (Array.IndexOf(toStepInfo, "提交申请") > -1)
                {
                    result = BudgetSimulateAdjustCancel(fromBPM);
                }
            }
            return result;

        }

        /// <summary>
        /// Picking the task back for a restart releases the frozen amounts.
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            return BudgetSimulateAdjustCancel(fromBPM);
        }

        /// <summary>
        /// When the last human step is 提交申请, abort does nothing to the budget. Otherwise it
        /// unfreezes, and a task with no step rows returns an error message.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            //解冻预算
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]))) {
                    return "";
                }
                return BudgetSimulateAdjustCancel(fromBPM);
            }
            else
            {
                return "流程步骤有误!";
            }

        }

        /// <summary>
        /// 流程继续前的检查
        /// 返回true 表示通过验证
        /// 返回false 表示没有通过验证
        /// 可在业务处理或BPM回调中，对流程进行相关控制
        /// </summary>
        ///<param name="fromBPM"></param>
        /// <returns></returns>
        public override bool BeforeContinue(bool fromBPM)
        {
            // The restart checks run against the last human step. No step rows throws instead of
            // returning false.
            bool returnBool = true;
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                string lastStepName = PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]);
                //继续时的检查逻辑
                returnBool = BeforeReStartCheck(lastStepName);
            }
            else
            {
                throw new COSystemLib.BPMWorkFlow.NSBPMException("流程步骤有误!");
            }
            return returnBool;
        }

        //中断、回退、继续、拿回再是需要判断此记录是否被后续业务所依赖
        private bool BeforeReStartCheck(string lastStepName)
        {
            //根据目标步骤逻辑处理
            bool returnBool = true;
            //只要回退到开始，或者步骤重复打回，均从冻结重新开始
              if ("提交申请".Equals(lastStepName))
                {
                    return returnBool;
                }
                //检查是否有后续业务依赖,以下3中情况不许处理:
                //3.此记录的数据被以 后续的业务报销说依赖;
                System.Text.StringBuilder messageBuilder = new StringBuilder();
                // The dependency message uses the same row format as BeforeDelete, separated by
                // full-width semicolons.
                DataTable afterSerial = BudgetSimulateAdjustDAO.FindAfterSerial(this.taskID);
                if (afterSerial != null && afterSerial.Rows.Count > 0)
                {
                    messageBuilder.Append("有以下的后续业务流程对此流程涉及的数据进行过操作：\n");
                    for (int i = 0; i < afterSerial.Rows.Count; i++)
                    {
                        messageBuilder.Append("流水号为")
                            .Append(afterSerial.Rows[i]["ProcessNum"]).Append("的")
                            .Append((COSystemLib.Base.PublicFuction.CNullToStr(afterSerial.Rows[i]["ProcessType"])
                            .Equals("Adjust") ? "预算调整审批流程" : "费用报销审批流程"))
                            .Append("；");

                    }
                    returnBool = false;
                    throw new COSystemLib.BPMWorkFlow.NSBPMException(messageBuilder.ToString());
                }
                //2.此记录的数据被以 ”预算调整中“后续的业务，依赖不能被解冻
                //检查数据是否能正常处理
                BudgetAdjustDetailDAO dao = new BudgetAdjustDetailDAO();
                // Every stored detail row is revalidated with its plan id, subject code, month and
                // ModifyMoney read as strings, and the first failure stops the loop with its
                // message.
                DataTable dt = dao.FindByBudgetAdjustID(taskID);
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string budgetPlanID = COSystemLib.Base.PublicFuction.CNullToStr(dt.Rows[i]["BudgetPlanID"]);
                        string subjectCode = COSystemLib.Base.PublicFuction.CNullToStr(dt.Rows[i]["SubjectCode"]);
                        string month = COSystemLib.Base.PublicFuction.CNullToStr(dt.Rows[i]["Month"]);
                        string modifyValue = COSystemLib.Base.PublicFuction.CNullToStr(dt.Rows[i]["ModifyMoney"]);
                        string isOk = AdjustDataVerify(budgetPlanID, subjectCode, month, modifyValue);
                        if (!string.IsNullOrEmpty(isOk))
                        {
                            returnBool = false;
                            throw new COSystemLib.BPMWorkFlow.NSBPMException(isOk);
                        }

                    }
                }
                //检查通过后，返回true
                return returnBool;
           

        }

        /// <summary>
        /// 流程继续后由用户定义处理的方法
        /// 返回空字符串表示执行成功
        /// 其他字符串内容均视为错误信息返回给调用者
        /// </summary>
        /// <returns></returns>
        public override string Continue(bool fromBPM)
        {
            //步骤检查
            string result = "";
            // Resuming at 提交申请 leaves everything as is. Otherwise the amounts are frozen again
            // before the last commit time is updated, so the time does not change if the freeze
            // fails.
            DataTable dt = GetLastHumanStep(fromBPM);
            if (dt.Rows.Count > 0)
            {
                //如果流程停留在第一步，则不用任何操作
                if ("提交申请".Equals(PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]))) {
                    return result;
                }
                string returnStr = BudgetSimulateAdjustStart(fromBPM);//冻结可调整的月度预算数据明细
                if (!string.IsNullOrEmpty(returnStr))
                {
                    return returnStr;
                }
                else
                {
                    //恢复流程时更改最后提交时间
                    if (!BudgetSimulateAdjustDAO.UpdateLastCommitDateTime(this.TaskID))
                    {
                        return "恢复流程失败,请联系开发商";
                    }
                }
            }
            else
            {
                result = "流程步骤有误!";
            }
            return result;

        }
        /// <summary>
        /// 执行操作前的业务数据检查
        /// </summary>
        /// <param name="budgetPlanID"></param>
        /// <param name="subjectCode"></param>
        /// <param name="month"></param>
        /// <param name="modifyValue"></param>
        /// <returns></returns>
        private string AdjustDataVerify(string budgetPlanID, string subjectCode, string month, string modifyValue)
        {
            string returnString = "";
            // Only check code -4 leads to a message, built from the current budget detail of the
            // plan and subject. Every other code returns an empty string.
            int result = AdjustDataCheck(budgetPlanID, subjectCode, month, modifyValue);
            //检查调整预算的预算是否比(已调整+申请冻结，即使不审批通过也变成实际使用预算)小；添加于20130723
            //即预算<已申请+申请中+正实际报销+报销冻结时，就不允许提交该营销预算计划
            if (result == -4)
            {
                BudgetDetail budgetDetail = new BudgetDetail();
                // The plan id and month strings are converted with CNullToInt before the lookup
                // and message building.
                BudgetDetailDTO budgetDetailDto = budgetDetail.FindByCodeAndBudgetPlan(COSystemLib.Base.PublicFuction.CNullToInt(budgetPlanID), subjectCode);
                returnString = GetCanNotAdjustLowerMessage(COSystemLib.Base.PublicFuction.CNullToInt(month), budgetDetailDto);
            }
            return returnString;
        }

        /// <summary>
        /// This builds the explanation for an adjustment that goes below what is already committed.
        /// It shows the pre-adjustment monthly budget, the sliding percentage and the lowest
        /// allowed figure: budget minus committed divided by (1 + percentage/100).
        /// </summary>
        public static string GetCanNotAdjustLowerMessage(int month, BudgetDetailDTO budgetDetailDto)
        {
            //若申请冻结，则比较已申请+申请中之和；若汇报冻结，则比较已汇报+汇报中之和
            decimal budgetMoney = BudgetDetail.GetMonthPreMoney(month, budgetDetailDto,false);
            string returnString = "科目:" + budgetDetailDto.SubjectCode + "实际调整金额大于可调整金额。\n调整前预算金额：" + budgetMoney + "，浮动比例：" + budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent + "%";
            // NeedApplyFirst decides which committed amounts count: applied plus apply-frozen when
            // it is true, and reimbursed plus report-frozen when it is false.
            if (BudgetDetail.NeedApplyFirst.Value)
            {
                // For example, with budget 1000, applied 300, apply-frozen 60 and percentage 20,
                // the divisor is 1.20, 360/1.20 = 300, and the message ends "=1000-300".
                decimal apply = BudgetDetail.GetMonthApplyedMoney(month, budgetDetailDto,false);
                decimal applyFreeze = BudgetDetail.GetMonthApplyFreezeMoney(month, budgetDetailDto, false);
                // Math.Round to two places uses banker's rounding by default, so a midpoint such
                // as 0.125 shows as 0.12.
                returnString += "，已申请/正在申请金额:" + (apply + applyFreeze)
                    + "。\n该科目最大可调低金额：\n预算-(已申请+申请冻结)/(1+可浮动比例)\n"+budgetMoney+"-("+apply+"+"+applyFreeze+")/(1+"+
                    (budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent*0.01M)+") ="+budgetMoney+"-"+Math.Round((apply+applyFreeze)/(1+ budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent*0.01M),2);
            }
            else
            {
                // This branch uses the same formula, with reimbursed plus report-frozen money as
                // the committed amount.
                decimal real = BudgetDetail.GetMonthRealMoney(month, budgetDetailDto,false);
                decimal reportFreeze = BudgetDetail.GetMonthReportFreezeMoney(month, budgetDetailDto, false);
                returnString += "，已报销/正在报销金额:" + (real + reportFreeze)
                    + "。\n该科目最大可调低金额：\n预算-(已报销+报销冻结)/(1+可浮动比例)\n" + budgetMoney + "-(" + real + "+" + reportFreeze + ")/(1+" +
                    (budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent * 0.01M) + ") =" + budgetMoney + "-" + Math.Round((real + reportFreeze) / (1 + budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent * 0.01M),2);
            }
                
            return returnString;
        }
    }
}
