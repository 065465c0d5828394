/*
 * Runs the business side of a budget-adjustment approval workflow. The overrides of
 * CustomBPMHandler map each workflow event onto one of a few operations on the task's budget
 * detail amounts: verify, freeze, release, apply, or roll back. Each operation loads the
 * adjustment record by TaskID and splits its ModifyData text into per-subject hashtables.
 * BudgetDetailDAO then applies those hashtables, and stored procedures refresh the parent budget
 * and the freeze status. Amounts are frozen when the submit step is passed. They are released on
 * reject, abort, pause or a return to that step, and written on final approval. The query methods
 * build permission-filtered lists of adjustments.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections;
using System.Xml;
using COSystemLib;
using COSystemLib.BPMWorkFlow;
using COSystemLib.Base;
using COSystemLib.Ado;

namespace BudgetManageLib
{
    /// <summary>
    /// 预算调整流程业务实现
    /// </summary>
    public class BudgetAdjust : CustomBPMHandler
    {
        /// <summary>
        /// A single DAO shared by every method of this handler to read and update the adjustment
        /// header record keyed by TaskID.
        /// </summary>
        private BudgetAdjustDAO budgetAdjustDAO = new BudgetAdjustDAO();

        /// <summary>
        /// 构造函数
        /// </summary>
        public BudgetAdjust()
            : base()
        {
            // processName is also spliced into the step join in QueryWithPermission, so the
            // approver branch there only counts steps from a process with exactly this name.
            this.processName = "预算调整审批流程";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">taskid值</param>
        public BudgetAdjust(int taskid)
            : base(taskid)
        {
            // Uses the same name as the parameterless constructor, so a handler built from a task
            // id matches the same process steps when querying.
            this.processName = "预算调整审批流程";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">taskid值</param>
        /// <param name="processName">processName值</param>
        public BudgetAdjust(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary> 
        /// 暂停后再继续操作 
        /// </summary> 
        public override string RecedeRestart(bool fromBPM)
        {
            // Restarting after a pause releases any frozen amounts through the cancel path. When
            // the flow is submitted again, StepApproved or DoCustomBusiness freezes them anew.
            return this.BudgetAdjustCancel(fromBPM);
        }

        /// <summary> 
        /// 删除任务(对应废弃任务) 
        /// </summary> 
        public override string TaskDestroy(bool fromBPM)
        {
            // Discarding a task only removes the business record through Delete, which returns the
            // same empty-or-message result.
            return this.Delete(fromBPM);
        }

        /// <summary>
        /// 删除对应的业务对象(budgetAdjust)
        /// </summary>
        public string Delete(bool fromBPM)
        {
            // A ReturnCode of 100 counts as success throughout this class. Any other code returns
            // the DAO's Message text, and the empty string tells the caller the operation
            // succeeded.
            ReturnCode rc = budgetAdjustDAO.Delete(this.TaskID, fromBPM);
            if (rc.Code != 100)
            {
                return rc.Message;
            }
            return "";
        }

        /// <summary>
        /// 删除任务(对应删除任务)
        /// </summary>
        /// <param name="fromBPM">是否是从BPM列表中执行</param>
        public override string TaskDelete(bool fromBPM)
        {
            // The link to the related other-matter task is cleared first. Only if that succeeds
            // does the delete go on to release or roll back budget amounts; otherwise the DAO's
            // Summary, not its Message, is returned.
            ReturnCode rc = this.budgetAdjustDAO.ClearOtherMatterTaskID(base.TaskID);
            if (rc.Code == 100)
            {
                return this.BudgetAdjustDelete(fromBPM);
            }
            else
            {
                return rc.Summary;
            }
        }

        /// <summary>
        /// 查询对象列表
        /// </summary>
        /// <param name="Condition">查询条件</param>
        public List<BudgetAdjustDTO> Query(string Condition)
        {
            List<BudgetAdjustDTO> list = new List<BudgetAdjustDTO>();
            // The DAO applies the caller's condition text. Each row becomes a DTO in table order,
            // and a result with no rows gives an empty list.
            DataTable _table = budgetAdjustDAO.Query(Condition);
            if (_table.Rows.Count > 0)
                for (int i = 0; i < _table.Rows.Count; i++)
                {
                    list.Add(budgetAdjustDAO.RowToObj(_table.Rows[i]));
                }
            return list;
        }

        /// <summary>
        /// 查询有权限的对象列表
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <param name="userID">用户id</param>
        /// <param name="subjectCode">科目编码</param>
        /// <param name="account">用户account</param>
        public List<BudgetAdjustDTO> QueryWithPermission(string Condition, string subjectCode, int userID, string account)
        {
            SystemRoleRight systemRoleRight = new SystemRoleRight();
            // The view right is fetched for this user and the fixed function code. Below, it only
            // decides whether department-scoped rows are added to the union.
            EViewRight viewRight = systemRoleRight.GetViewRight(Convert.ToInt64(userID), "303210");
            //查询语句
            if (!string.IsNullOrEmpty(subjectCode))
            {
                // Keeps adjustments with a detail row whose subject code is a whole item in the
                // comma list. Both sides are wrapped in commas, so code 6601 finds ',6601,' inside
                // ',6601,6602,', while code 660 does not match. The list is bound to @SubjectCode
                // further down.
                Condition += " and a.TaskID in(select taskid from " + BPMDBSetting.DBName + "..Budget_BudgetAdjustDetail with(nolock) where charindex(','+subjectCode+',', ','+@SubjectCode+',')>0)";
            }
            // 当前用户未是参数设置里参数内的人，则只允许查看当前登陆人的自己的
            if (PublicFuction.CNullToInt(new SystemParamValue().getParamValue("30321510", "1")) == 1)
            {
                // @OwnerAccount is bound to the logged-in user's account from SystemUsers, not to
                // the account argument.
                Condition = Condition + " and t.OwnerAccount=@OwnerAccount ";
            }
            // The first statement copies the filtered adjustments, together with the task State
            // and FinishAt, into #TempAdjust so the union below can read them several times. The
            // department join removes the fixed prefix from DepartmentID and keeps the text before
            // the first '-', so '<prefix>12-xx' joins on department 12.
            string execSql = "\r\n                select a.*,t.State,t.FinishAt into #TempAdjust\r\n                from " + BPMDBSetting.DBName + @"..Budget_BudgetAdjust a with(nolock)
                inner join " + BPMDBSetting.DBName + @"..BPMInstTasks t with(nolock) on a.TaskID = t.TaskID
                LEFT JOIN System_Department d WITH(NOLOCK) ON d.DepartmentID=(SUBSTRING(REPLACE(a.DepartmentID,'ObtelixOU://',''),1,CHARINDEX('-',REPLACE(a.DepartmentID,'ObtelixOU://',''))-1))
                where 1=1 " + Condition + "";
            //不需要权限查看所有的操作，仅看到自己申请的(ApplyAccount).或者自己是审批人的
            execSql += @"
            select *
            from (
                select a.* from #TempAdjust a
                where a.ApplyAccount=@Account
                union 
                select a.* from #TempAdjust a
                where 'admin'=@Account
                union 
                select a.* from #TempAdjust a
                inner join " + BPMDBSetting.DBName + @"..BPMInstProcSteps pt with(nolock) on a.TaskID = pt.TaskID and pt.HandlerAccount=@Account and pt.ProcessName='" + processName + @"'
            ";
            // UNION removes duplicates, so a row reached by several branches (own application, the
            // 'admin' account, or handler of a step in this process) appears once. When the view
            // right is All or None, rows whose NSDepartmentID is among the departments the SQL
            // function returns for this user are added as well.
            if (viewRight == EViewRight.All || EViewRight.None == viewRight)
            {
                execSql += @"
                    UNION 
                    select a.*
                    from #TempAdjust a
                    inner join dbo.Fn_System_UserDepartmentRight_GetDepartmentID(" + userID + @") depart on depart.DepartmentID=a.NSDepartmentID
                ";
            }
            // The outer select sorts the newest TaskID first. The temp table is dropped in the
            // same batch, after the result set has been produced.
            execSql += ") a order by a.TaskID desc \r\n";
            //清理掉临时表
            execSql += "drop table #TempAdjust";
            ParameterList paramList = new ParameterList();
            // A null account is bound as an empty string, so the 'admin' branch cannot match it.
            paramList.addParameter("@Account", System.Data.SqlDbType.NVarChar, 200, account ?? "");
            paramList.addParameter("@OwnerAccount", System.Data.SqlDbType.NVarChar, 200, COSystemLib.Ado.SystemUsers.Account ?? "");
            // Normalises the subject list: each item is trimmed of spaces and then of single
            // quotes, and doubled quotes collapse to one, so "'6601', '6602'" becomes "6601,6602".
            // A null subjectCode binds as an empty string, which is never read because the subject
            // filter is only added when subjectCode is non-empty.
            paramList.addParameter("@SubjectCode", System.Data.SqlDbType.NVarChar, 4000, string.Join(",", Array.ConvertAll((subjectCode ?? "").Split(','), c => c.Trim().Trim('\'').Replace("''", "'"))));
            List<BudgetAdjustDTO> list = new List<BudgetAdjustDTO>();
            DataTable _table = new DataTable();
            // The query runs directly on DataSource rather than through the DAO, and each row is
            // mapped with the same RowToObj that Query uses.
            DataSource.Query(execSql, paramList, _table);
            if (_table.Rows.Count > 0)
                for (int i = 0; i < _table.Rows.Count; i++)
                {
                    list.Add(budgetAdjustDAO.RowToObj(_table.Rows[i]));
                }
            return list;
        }

        /// <summary>
        /// 按管理处权限查询对象列表
        /// </summary>
        public List<BudgetAdjustDTO> QueryWithPermissionForMarket(string Condition, string subjectCode, int userID, string account)
        {
            // Keeps adjustments with PrecinctID 0, or whose precinct is linked to this operator in
            // CRM_OperatorHouse. It then runs the plain Query rather than the role-based query
            // above.
            Condition += " and (a.PrecinctID = 0 or a.PrecinctID in (select HouseID from CRM_OperatorHouse with(nolock) where OperatorCode = " + userID + ")) ";
            return Query(Condition);
        }

        /// <summary>
        /// 查询有权限的对象列表
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <param name="userID">用户id</param>
        /// <param name="account">用户account</param>
        public List<BudgetAdjustDTO> QueryWithPermission(string Condition, int userID, string account)
        {
            // Passing an empty subjectCode leaves the subject filter out entirely.
            return QueryWithPermission(Condition,"",userID, account);
        }

        /// <summary>
        /// 合计详细
        /// </summary>
        public List<BudgetAdjustDetailDTO> GetAdjustDetailList()
        {
            List<BudgetAdjustDetailDTO> listAdjustDetailDTO = new List<BudgetAdjustDetailDTO>();
            BudgetAdjustDetailDAO budgetAdjustDetailDAO = new BudgetAdjustDetailDAO();
            // Reads the detail rows stored for the current TaskID and maps each one to a DTO. When
            // there are no rows, the list is empty.
            DataTable _table = budgetAdjustDetailDAO.FindByBudgetAdjustID(this.TaskID);
            if (_table.Rows.Count > 0)
                for (int i = 0; i < _table.Rows.Count; i++)
                {
                    listAdjustDetailDTO.Add(budgetAdjustDetailDAO.RowToObj(_table.Rows[i]));
                }
            return listAdjustDetailDTO;
        }

        /// <summary>
        /// 预算调整保存时触发
        /// </summary>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            BudgetAdjustDetailDAO budgetAdjustDetailDAO = new BudgetAdjustDetailDAO();
            // The lookup uses the handler's own taskID field, not the TaskID string argument.
            DataTable _table = budgetAdjustDetailDAO.FindByBudgetAdjustID(taskID);
            // Details are verified only while the flow is unfinished ("0"). The first failing
            // row's message is returned and ends the call, so no freeze or completion runs.
            if (_table.Rows.Count > 0 && "0".Equals(IsFinished))
            {
                for (int i = 0; i < _table.Rows.Count; i++)
                {
                    string budgetPlanID = PublicFuction.CNullToStr(_table.Rows[i]["BudgetPlanID"]);
                    string subjectCode = PublicFuction.CNullToStr(_table.Rows[i]["SubjectCode"]);
                    string month = PublicFuction.CNullToStr(_table.Rows[i]["Month"]);
                    string modifyMoney = PublicFuction.CNullToStr(_table.Rows[i]["ModifyMoney"]);

                    string result = AdjustDataVerify(budgetPlanID, subjectCode, month, modifyMoney);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }

            }
            string returnString = "";
            // Method must be non-null because it is lowercased here. Only post or process calls
            // with isSaved "0" do any budget work; every other combination returns the empty
            // string after the check above.
            if ("post".Equals(Method.ToLower()) || "process".Equals(Method.ToLower()))
            {
                if ("0".Equals(isSaved))
                {
                    //发起流程 
                    if ("".Equals(StepID) && !"-1".Equals(TaskID))
                    {
                        // With no step yet and a real task id (not "-1"), the flow is being
                        // launched, so amounts are frozen now.
                        return this.BudgetAdjustStart(false);
                    }
                    else if (!"".Equals(StepID) && "0".Equals(IsFinished))
                    {
                        // With a step present and the flow unfinished, only the submit step 提交申请
                        // triggers work. Any other running step falls through to the empty return.
                        string StepName = BPMUtility.GetStepName(Convert.ToInt32(StepID));
                        if (StepName.Equals("提交申请"))
                        {
                            //获取OtherMatterTaskID节点的值(保存支出清单时有生成TaskID就存在), 流转完成需要将该值赋予对应的业务对象表  
                            XmlNode otherMatterTaskIDNode = doc.SelectSingleNode("XForm/FormData/Budget_BudgetAdjust/OtherMatterTaskID");
                            // A missing node yields an empty id, which skips the update.
                            string otherMatterTaskID = otherMatterTaskIDNode == null ? "" : otherMatterTaskIDNode.InnerText;
                            if (!string.IsNullOrEmpty(otherMatterTaskID))
                            {
                                // The id is stored on the adjustment record before freezing. If
                                // storing it fails, the method returns before BudgetAdjustStart
                                // runs.
                                returnString = UpdateOtherMatterTaskID(PublicFuction.CNullToInt(otherMatterTaskID));
                                if (!string.IsNullOrEmpty(returnString))
                                {
                                    return returnString;
                                }
                            }
                            return this.BudgetAdjustStart(false);
                        }
                    }
                    else if (!"".Equals(StepID) && "1".Equals(IsFinished))
                    {
                        // A finished flow writes the adjusted amounts and lifts the freeze through
                        // BudgetAdjustComplete.
                        return this.BudgetAdjustComplete(false);
                    }
                }
            }
            return "";
        }

        /// <summary> 
        /// 驳回操作 
        /// </summary> 
        /// <param name="fromBPM">是否是从BPM列表中执行方法</param>
        public override string Reject(bool fromBPM)
        {
            // Rejecting releases the frozen amounts exactly as a cancel does.
            return this.BudgetAdjustCancel(fromBPM);
        }

        /// <summary>
        /// 流程流转业务
        /// </summary>
        /// <param name="stepid">步骤</param>
        public override string StepApproved(int stepid)
        {
            string stepName = BPMUtility.GetStepName(stepid);
            // Passing the submit step is where amounts are frozen. Approving any later step does
            // nothing here, because the final write happens in Approved.
            if (stepName.Equals("提交申请"))
            {
                return this.BudgetAdjustStart(false);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 更新OtherMatterTaskID字段赋予Budget_BudgetAdjust表
        /// </summary> 
        private string UpdateOtherMatterTaskID(int omTaskID)
        {
            ReturnCode rc = budgetAdjustDAO.UpdateOtherMatterTaskID(omTaskID, TaskID);
            // Returns empty on code 100; otherwise it returns the DAO's Summary.
            return (rc.Code == 100) ? "" : rc.Summary;
        }

        /// <summary>
        /// 流程类型-发起
        /// </summary>
        public string BudgetAdjustStart(string modifyData, int planID, bool fromBPM, BudgetAdjustDTO obj)
        {
            // An empty ModifyData returns the error text and touches nothing. When it is
            // non-empty, obj must be non-null, because its TaskID and detail list are read.
            if (!string.IsNullOrEmpty(modifyData))
            {

                string logMessage = string.Format("预算调整审批流程" + "TaskID={0},modifyData={1}", obj.TaskID, modifyData);
                AddLog(logMessage);

                // When the DTO carries detail rows, the stored detail rows for the task are
                // replaced: one batch deletes them, then inserts each row in list order.
                if (obj.BudgetAdjustDetailList.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    ParameterList detailParams = new ParameterList();
                    // xact_abort makes any failing statement roll back the whole transaction, so
                    // the old rows are never deleted without the new ones being inserted.
                    sb.Append("set xact_abort on begin transaction ");
                    sb.AppendLine(" delete " + BPMDBSetting.DBName + "..Budget_BudgetAdjustDetail where TaskID=" + obj.TaskID);
                    for (int i = 0; i < obj.BudgetAdjustDetailList.Count; i++)
                    {
                        BudgetAdjustDetailDTO objDetail = obj.BudgetAdjustDetailList[i];
                        sb.Append(" insert into " + BPMDBSetting.DBName + "..Budget_BudgetAdjustDetail(TaskID,SubjectCode,SubjectName,Month,BeforeMoney,ModifyMoney,AfterMoney,Remark,SubjectDiretion) values(")
                            .Append(obj.TaskID).Append(",@SubjectCode").Append(i)
                            .Append(",@SubjectName").Append(i).Append(",")
                            .Append(objDetail.Month).Append(",")
                            .Append(objDetail.BeforeMoney).Append(",")
                            .Append(objDetail.ModifyMoney).Append(",")
                            .Append(objDetail.AfterMoney).Append(",@Remark").Append(i).Append(",")
                            .Append(objDetail.SubjectDiretion)
                            .Append(") \r\n");
                        // Each row's text fields get parameter names suffixed with its index, such
                        // as @SubjectCode0 and @SubjectCode1, so all rows share one parameter list
                        // without clashes. The numeric fields are written straight into the SQL
                        // text.
                        detailParams.addParameter("@SubjectCode" + i, System.Data.SqlDbType.NVarChar, 4000, PublicFuction.CNullToStr(objDetail.SubjectCode));
                        detailParams.addParameter("@SubjectName" + i, System.Data.SqlDbType.NVarChar, 4000, PublicFuction.CNullToStr(objDetail.SubjectCodeName));
                        detailParams.addParameter("@Remark" + i, System.Data.SqlDbType.NVarChar, 4000, PublicFuction.CNullToStr(objDetail.Remark));
                    }
                    sb.Append("commit transaction ");
                    // fromBPM decides whether DataSource or BPMDataSource runs the batch. The SQL
                    // is logged first in both cases.
                    if (!fromBPM)
                    {
                        logMessage = string.Format("预算调整审批流程" + "TaskID={0},sqlStr={1}", obj.TaskID, sb.ToString());
                        AddLog(logMessage);
                        DataSource.Execute(sb.ToString(), detailParams);
                    }
                    else
                    {
                        logMessage = string.Format("预算调整审批流程" + "TaskID={0},modifyData={1}", obj.TaskID, sb.ToString());
                        AddLog(logMessage);
                        BPMDataSource.Execute(sb.ToString(), detailParams);
                    }
                }

                List<Hashtable> modifyList = new List<Hashtable>();
                // ModifyData holds one entry per subject, separated by '※'. Empty pieces, such as
                // the one after a trailing separator, are skipped, and entries without a
                // SubjectCode are dropped.
                string[] adjustModifyData = modifyData.Split('※');
                BudgetDetailDAO budgetDetailDAO = new BudgetDetailDAO();
                for (int i = 0; i < adjustModifyData.Length; i++)
                {
                    if (!string.IsNullOrEmpty(adjustModifyData[i]))
                    {
                        Hashtable modify = PublicFunction.Str2HashTable(adjustModifyData[i]);
                        if (modify["SubjectCode"] != null)
                        {
                            // Months run from 1 to 12, and only months with an M{n}MoneyPre key
                            // were adjusted. For example, M3MoneyPre="500" becomes
                            // M3BudgetingFreeze=1 and M3AdjustMoney=500 as a decimal, and
                            // M3MoneyPre is removed. Hashtable.Add throws if the entry already
                            // holds either new key.
                            for (int j = 1; j <= 12; j++)
                            {
                                //换调增调减科目 如果原值不为空表示该科目月份是调整后的科目
                                if (modify["M" + j + "MoneyPre"] != null)
                                {
                                    modify.Add("M" + j + "BudgetingFreeze", 1);
                                    modify.Add("M" + j + "AdjustMoney", PublicFuction.CNullToDec(modify["M" + j + "MoneyPre"]));
                                    modify.Remove("M" + j + "MoneyPre");
                                }
                            }
                            // MonthAllPre is removed before the entry goes to the freeze call.
                            modify.Remove("MonthAllPre");
                            modifyList.Add(modify);
                        }
                        else
                            continue;
                    }
                }
                //冻结明细预算调整的金额
                ReturnCode rc = budgetDetailDAO.FreezeBudgetDetail(modifyList, planID, fromBPM);
                // A failed freeze returns before the parent refresh and the status change. The
                // detail rows written above stay as they are.
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
                // A stored procedure refreshes the parent budget data, and then the adjustment's
                // freeze status is set to 2.
                UpdateParent();
                //修改调整单的冻结状态 修改为主流程发起冻结
                this.UpdateAdjustFRStatus(base.TaskID.ToString(), 2);
                return "";
            }
            else
            {
                return "数据有误!";
            }


        }

        /// <summary>
        /// 流程类型-发起
        /// </summary>
        private string BudgetAdjustStart(bool fromBPM)
        {
            // Loads the adjustment by the handler's taskID and passes its ModifyData and
            // BudgetPlanID to the public overload. A missing record returns a message instead of
            // throwing.
            BudgetAdjustDTO obj = budgetAdjustDAO.QueryByTaskID(taskID, fromBPM);
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            string modifyData = obj.ModifyData;
            int planID = obj.BudgetPlanID;

            return BudgetAdjustStart(modifyData, planID, fromBPM, obj);
        }

        /// <summary>
        /// 流程类型-同意
        /// </summary>
        public override string Approved()
        {
            // Final approval applies the adjusted amounts and lifts the freeze.
            return this.BudgetAdjustComplete(false);
        }

        /// <summary>
        /// 流程类型-同意完成
        /// </summary>
        public string BudgetAdjustComplete(bool fromBPM)
        {
            BudgetAdjustDTO obj = budgetAdjustDAO.QueryByTaskID(taskID, fromBPM);
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            string modifyData = obj.ModifyData;
            int planID = obj.BudgetPlanID;
            if (!"".Equals(modifyData))
            {
                List<Hashtable> modifyList = new List<Hashtable>();
                string[] adjustModifyData = modifyData.Split('※');
                BudgetDetailDAO budgetDetailDAO = new BudgetDetailDAO();
                for (int i = 0; i < adjustModifyData.Length; i++)
                {
                    if (!string.IsNullOrEmpty(adjustModifyData[i]))
                    {
                        Hashtable modify = PublicFunction.Str2HashTable(adjustModifyData[i]);
                        if (modify["SubjectCode"] != null)
                        {
                            // Example: M3MoneyPre="500" stays in the entry as decimal 500 and
                            // gains M3BudgetingFreeze=0 and M3AdjustMoney=500. Unlike the start
                            // and cancel paths, both MoneyPre and MonthAllPre stay in the entry.
                            for (int j = 1; j <= 12; j++)
                            {
                                //换调增调减科目 如果原值不为空表示该科目月份是调整后的科目
                                if (modify["M" + j + "MoneyPre"] != null)
                                {
                                    //反冻结并将修改后的预算金额赋值到预算上 
                                    modify["M" + j + "MoneyPre"] = PublicFuction.CNullToDec(modify["M" + j + "MoneyPre"]);
                                    modify.Add("M" + j + "BudgetingFreeze", 0);
                                    modify.Add("M" + j + "AdjustMoney", PublicFuction.CNullToDec(modify["M" + j + "MoneyPre"]));
                                }
                            }
                            modifyList.Add(modify);
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                // UnFreezeAndModifyBudgetDetail receives both the release flags and the kept
                // MoneyPre values. On success, the parent is refreshed and the status is set to 3.
                ReturnCode rc = budgetDetailDAO.UnFreezeAndModifyBudgetDetail(modifyList, planID, fromBPM);
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
                UpdateParent();
                //修改调整单的冻结状态 修改为主流程完成反冻结
                this.UpdateAdjustFRStatus(base.TaskID.ToString(), 3);
                return "";
            }
            else
            {
                return "数据有误!";
            }
        }

        /// <summary>
        /// 流程类型-业务取消
        /// </summary>
        public string BudgetAdjustCancel(bool fromBPM)
        {
            BudgetAdjustDTO obj = budgetAdjustDAO.QueryByTaskID(taskID, fromBPM);
            if (obj == null)
            {
                // Unlike start and complete, a missing record is raised as an NSBPMException
                // instead of being returned as text.
                throw new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID);
            }
            string modifyData = obj.ModifyData;
            int planID = obj.BudgetPlanID;
            if (!string.IsNullOrEmpty(modifyData))
            {
                List<Hashtable> modifyList = new List<Hashtable>();
                string[] adjustModifyData = modifyData.Split('※');
                BudgetDetailDAO budgetDetailDAO = new BudgetDetailDAO();
                for (int i = 0; i < adjustModifyData.Length; i++)
                {
                    if (!string.IsNullOrEmpty(adjustModifyData[i]))
                    {
                        Hashtable modify = PublicFunction.Str2HashTable(adjustModifyData[i]);
                        if (modify["SubjectCode"] != null)
                        {
                            for (int j = 1; j <= 12; j++)
                            {
                                //换调增调减科目 如果原值不为空表示该科目月份是调整后的科目
                                if (modify["M" + j + "MoneyPre"] != null)
                                {

                                    // Same reshaping as the start path but with BudgetingFreeze=0.
                                    // For example, M3MoneyPre="500" gives M3BudgetingFreeze=0 and
                                    // M3AdjustMoney=500, so UnFreezeBudgetDetail sees the same
                                    // months and amounts that the start path froze.
                                    modify.Add("M" + j + "BudgetingFreeze", 0);
                                    modify.Add("M" + j + "AdjustMoney", PublicFuction.CNullToDec(modify["M" + j + "MoneyPre"]));
                                    modify.Remove("M" + j + "MoneyPre");
                                }
                            }
                            modify.Remove("MonthAllPre");
                            modifyList.Add(modify);
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                //反冻结明细预算调整的金额
                ReturnCode rc = budgetDetailDAO.UnFreezeBudgetDetail(modifyList, planID, fromBPM);
                // This path runs no parent refresh. Only the freeze status is set to 1, and only
                // after a successful release.
                if (rc.Code != 100)
                {
                    return rc.Message;
                }
                //更新预算调整单为反冻结状态 
                this.UpdateAdjustFRStatus(base.TaskID.ToString(), 1);
                return "";
            }
            else
            {
                return "数据有误!";
            }
        }

        /// <summary>
        /// 删除(对应删除操作)
        /// </summary>
        public string BudgetAdjustDelete(bool fromBPM)
        {
            // Row 0 is read as the last step, whose Memo holds its outcome, and row 1 as the last
            // human step, whose NodeName gives its name. With fewer than two rows nothing happens
            // and the delete returns empty.
            DataTable _table = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, this.TaskID);
            BudgetManageGlobal.AdjustModifyType type = BudgetManageGlobal.AdjustModifyType.DoNothing;
            if (_table.Rows.Count > 1)
            {
                string lastStepMemo = PublicFuction.CNullToStr(_table.Rows[0]["Memo"]).Trim();
                string curStepName = PublicFuction.CNullToStr(_table.Rows[1]["NodeName"]).Trim();
                // Maps each outcome to an action: Approved rolls back the applied money, and
                // Rejected or Aborted do nothing. Running releases the freeze unless the flow is
                // still at 提交申请, while an empty memo releases only at 提交申请. For example, Running
                // at an approval node gives UnFreeze, which runs BudgetAdjustCancel.
                switch (lastStepMemo)
                {
                    case "Approved":
                        type = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                        break;
                    case "Rejected":
                        type = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Aborted":
                        type = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Running":
                        if (curStepName.Equals("提交申请"))
                        {
                            type = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        }
                        else
                        {
                            type = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                        }
                        break;
                    case "":
                        if (curStepName.Equals("提交申请"))
                        {
                            type = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                        }
                        else
                        {
                            type = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        }
                        break;
                    default: break;
                }
            }

            // Rollback reads the record again and converts each M{n}MoneyPre and MonthAllPre to
            // decimal, adding no freeze keys. It then hands the list to UndoModifyBudgetDetail.
            if (type == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
            {
                //反冻结并将修改后的预算金额赋值到预算上 
                BudgetAdjustDTO obj = budgetAdjustDAO.QueryByTaskID(taskID, fromBPM);
                string modifyData = obj.ModifyData;
                int planID = obj.BudgetPlanID;
                if (!string.IsNullOrEmpty(modifyData))
                {
                    List<Hashtable> modifyList = new List<Hashtable>();
                    string[] adjustModifyData = modifyData.Split('※');
                    BudgetDetailDAO budgetDetailDAO = new BudgetDetailDAO();
                    for (int i = 0; i < adjustModifyData.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(adjustModifyData[i]))
                        {
                            Hashtable modify = PublicFunction.Str2HashTable(adjustModifyData[i]);
                            if (modify["SubjectCode"] != null)
                            {
                                //修改后的预算转为小数
                                for (int j = 1; j <= 12; j++)
                                {
                                    //换调增调减科目 如果原值不为空表示该科目月份是调整后的科目
                                    if (modify["M" + j + "MoneyPre"] != null)
                                    {
                                        modify["M" + j + "MoneyPre"] = PublicFuction.CNullToDec(modify["M" + j + "MoneyPre"]);
                                    }
                                }
                                if (modify["MonthAllPre"] != null)
                                {
                                    modify["MonthAllPre"] = PublicFuction.CNullToDec(modify["MonthAllPre"]);
                                }
                                modifyList.Add(modify);
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                    ReturnCode rc = budgetDetailDAO.UndoModifyBudgetDetail(modifyList, planID, fromBPM);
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
            //反冻结明细预算调整的金额
            else if (type == BudgetManageGlobal.AdjustModifyType.UnFreeze)
            {
                // The release goes through BudgetAdjustCancel, which also sets freeze status 1.
                return this.BudgetAdjustCancel(fromBPM);
            }
            return "";
        }

        /// <summary>
        /// 审批前验证所调整的科目可调整预算是否足够
        /// </summary>
        public int AdjustDataCheck(string budgetPlanID, string subjectCode, string month, string modifyValue)
        {
            // Returns the DAO's code unchanged; AdjustDataVerify decides which codes produce a
            // message.
            ReturnCode rc = budgetAdjustDAO.AdjustDataCheck(budgetPlanID, subjectCode, month, modifyValue);
            return rc.Code;
        }

        /// <summary>
        /// 删除这个流程前的检测（若未启动，条件检测，若已启动，状态检测），
        /// 如果返回true表示允许删除
        /// 否则不允许删除则报错
        /// </summary>
        /// <param name="fromBPM">是否是从BPM列表中执行方法</param>
        public override bool BeforeDelete(bool fromBPM)
        {
            bool canDelete = false;

            string state = "";
            //定义返回一个Message
            StringBuilder returnMessage = new StringBuilder();

            // State comes from the task record. With no row it stays empty and falls through to
            // the dependency check at the end.
            DataTable _table = BPMUtility.FindTask(this.TaskID);
            if (_table.Rows.Count > 0)
            {
                state = PublicFuction.CNullToStr(_table.Rows[0]["State"]).Trim();
            }

            // When this system parameter reads "0", approved flows are blocked outright. Otherwise
            // an approved flow goes on to the dependency check below.
            if (new SystemParamValue().getParamValue("30321509", "1").Equals("0"))
            {
                if (state == "Approved")
                {
                    throw new NSBPMException("流程已批准，不允许删除");
                }
            }
            // Rejected and aborted flows are always deletable. A running flow is deletable only
            // while its last human step is 提交申请; otherwise false is returned without an error.
            if (state == "Aborted" || state == "Rejected")
            {
                canDelete = true;
            }
            else if (state == "Running")
            {
                DataTable dtLast = this.GetLastHumanStep(fromBPM);
                if (dtLast.Rows.Count > 0)
                {
                    if ("提交申请".Equals(PublicFuction.CNullToStr(dtLast.Rows[0]["NodeName"])))
                    {

                        canDelete = true;
                    }
                }
            }
            else
            {
                //检查是否有后续业务流程依赖这个预算调整单据,有则不允许删除
                DataTable _table1 = budgetAdjustDAO.FindAfterSerial(this.taskID);
                // Any dependent process blocks deletion with an exception listing each ProcessNum.
                // ProcessType "Adjust" is labelled as an adjustment flow, and every other type as
                // an expense-claim flow.
                if (_table1 != null && _table1.Rows.Count > 0)
                {
                    returnMessage.Append("有以下的后续业务流程依赖此流程:\n");
                    for (int i = 0; i < _table1.Rows.Count; i++)
                    {
                        returnMessage.Append("流水号为").Append(_table1.Rows[i]["ProcessNum"]).Append("的").
                            Append(PublicFuction.CNullToStr
                            (_table1.Rows[i]["ProcessType"]).Equals("Adjust") ? "预算调整审批流程" : "费用报销审批流程").
                            Append(";");
                    }
                    throw new NSBPMException(returnMessage.ToString());
                }
                canDelete = true;
            }
            return canDelete;
        }

        /// <summary>
        /// 此调整流程是否是业务后生成的最后一条流程
        /// </summary>
        private bool IsTheLastSerial()
        {
            //如果关联到了Budget则不允许删除预算调整单据,检查是否有费用报销单依赖这个预算调整单据
            DataTable _table1 = budgetAdjustDAO.FindAfterSerial(this.taskID);
            if (_table1 != null && _table1.Rows.Count > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// If any source step is 提交申请 and the target is not, the jump skips past submission, so
        /// amounts are frozen as StepApproved would freeze them. Jumping from later steps back to
        /// 提交申请 releases them, and any other jump changes nothing.
        /// </summary>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {

            string[] fromStepNames = this.GetStepNames(fromStepIds);
            string result = "";
            if (Array.IndexOf<string>(fromStepNames, "提交申请") > -1)
            {
                //跳转到的节点不是审批成功的,需要有一个额外的处理
                if (!"提交申请".Equals(toStepName))
                {
                    result = BudgetAdjustStart(fromBPM);
                }
            }
            else
            {
                if ("提交申请".Equals(toStepName))
                {
                    result = this.BudgetAdjustCancel(fromBPM);
                }
            }
            return result;
        }

        /// <summary>
        /// 在流程执行回退操作前，如果数据检测不允许回退，则报错，允许回退则返回true
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {

            string[] toStepNames = this.GetStepNames(toStepIDs);
            string fromStepName = this.GetStepName(fromStepID);

            // Moving forward from 提交申请 counts as a restart. The name passed is not 提交申请, which
            // selects the branch that checks dependents and then verifies the amounts.
            if ("提交申请".Equals(fromStepName))
            {
                if (Array.IndexOf<string>(toStepNames, "提交申请") == -1)
                {
                    return this.BeforeReStartCheck("中间步骤");
                }
            }
            return true;
        }

        /// <summary>
        /// 流程执行后的回退操作，注意要区分出是从哪步往哪步回退
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] toStepNames = this.GetStepNames(toStepIDs);
            string fromStepName = this.GetStepName(fromStepID);
            string result = "";
            // Mirrors Jump: moving forward from 提交申请 freezes, and returning to 提交申请 from a later
            // step releases. Moves between later steps leave the freeze as it is.
            if ("提交申请".Equals(fromStepName))
            {
                if (Array.IndexOf<string>(toStepNames, "提交申请") == -1)
                {
                    result = this.BudgetAdjustStart(fromBPM);
                }
                else
                {
                    result = "";
                }
            }
            else
            {
                if (Array.IndexOf<string>(toStepNames, "提交申请") > -1)
                {
                    result = this.BudgetAdjustCancel(fromBPM);
                }
                else
                {
                    result = ""; //不作任何操作就实现了之前版本冻结的操作，只需采用审批通过时调整预算数据即可
                }
            }

            return result;
        }

        /// <summary>
        /// 暂停流转-任务只是暂停了而并未触发流程,需要重新启动流程时执行此操作
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            // Restarting a paused flow releases the frozen amounts.
            return this.BudgetAdjustCancel(fromBPM);
        }

        /// <summary>
        /// 终止流程
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            DataTable _table = base.GetLastHumanStep(fromBPM);
            // Nothing is frozen at 提交申请 yet, because freezing happens when that step is passed, so
            // abort returns empty there. From any later step, the freeze is released.
            if (_table.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(_table.Rows[0]["NodeName"])))
                {
                    return "";
                }
                else
                {
                    return this.BudgetAdjustCancel(fromBPM);
                }
            }
            else
            {
                return "流程步骤有误!";
            }
        }

        /// <summary>
        /// 是否允许恢复
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            bool bln = true;
            // Resuming requires a human step, whose name picks the checks BeforeReStartCheck runs.
            // A failed check throws rather than returning false.
            DataTable _table = base.GetLastHumanStep(fromBPM);
            if (_table.Rows.Count > 0)
            {
                string lastStepName = PublicFuction.CNullToStr(_table.Rows[0]["NodeName"]);
                bln = this.BeforeReStartCheck(lastStepName);
            }
            else
            {
                throw new NSBPMException("流程步骤有误!");
            }
            return bln;
        }

        /// <summary>
        /// 恢复前的检测，如果有关联的数据操作变化，则出错
        /// </summary>
        private bool BeforeReStartCheck(string lastStepName)
        {
            bool bln = true;
            // At 提交申请 only the per-detail amount check runs, and only for a positive taskID. From
            // any other step, dependents are checked first and then the same amount check runs.
            // Each path returns true or throws NSBPMException.
            if ("提交申请".Equals(lastStepName))
            {
                if (taskID > 0)
                {
                    BudgetAdjustDetailDAO budgetAdjustDetailDAO = new BudgetAdjustDetailDAO();
                    DataTable _table = budgetAdjustDetailDAO.FindByBudgetAdjustID(taskID);
                    if (_table.Rows.Count > 0)
                    {
                        for (int i = 0; i < _table.Rows.Count; i++)
                        {
                            string budgetPlanID = PublicFuction.CNullToStr(_table.Rows[i]["BudgetPlanID"]);
                            string subjectCode = PublicFuction.CNullToStr(_table.Rows[i]["SubjectCode"]);
                            string month = PublicFuction.CNullToStr(_table.Rows[i]["Month"]);
                            string modifyMoney = PublicFuction.CNullToStr(_table.Rows[i]["ModifyMoney"]);

                            string result = AdjustDataVerify(budgetPlanID, subjectCode, month, modifyMoney);
                            if (!string.IsNullOrEmpty(result))
                            {
                                bln = false;
                                throw new NSBPMException(result);
                            }
                        }
                    }
                }
                return bln;
            }
            else
            {
                StringBuilder returnMessage = new StringBuilder();
                DataTable _table1 = budgetAdjustDAO.FindAfterSerial(this.taskID);
                // A later process that depends on this adjustment blocks the restart, and the
                // exception lists its process number.
                if (_table1 != null && _table1.Rows.Count > 0)
                {
                    returnMessage.Append("有以下的后续业务流程对此流程涉及的数据进行过操作：\n");
                    for (int i = 0; i < _table1.Rows.Count; i++)
                    {
                        returnMessage.Append("流水号为").Append(_table1.Rows[i]["ProcessNum"]).Append("的").
                            Append(PublicFuction.CNullToStr(_table1.Rows[i]["ProcessType"]).Equals("Adjust") ? 
                            "预算调整审批流程" : "费用报销审批流程").Append("；");
                    }
                    bln = false;
                    throw new NSBPMException(returnMessage.ToString());
                }

                BudgetAdjustDetailDAO budgetAdjustDetailDAO = new BudgetAdjustDetailDAO();
                DataTable _table = budgetAdjustDetailDAO.FindByBudgetAdjustID(taskID);
                if (_table.Rows.Count > 0)
                {
                    for (int i = 0; i < _table.Rows.Count; i++)
                    {
                        string budgetPlanID = PublicFuction.CNullToStr(_table.Rows[i]["BudgetPlanID"]);
                        string subjectCode = PublicFuction.CNullToStr(_table.Rows[i]["SubjectCode"]);
                        string month = PublicFuction.CNullToStr(_table.Rows[i]["Month"]);
                        string modifyMoney = PublicFuction.CNullToStr(_table.Rows[i]["ModifyMoney"]);

                        string result = AdjustDataVerify(budgetPlanID, subjectCode, month, modifyMoney);
                        if (!string.IsNullOrEmpty(result))
                        {
                            bln = false;
                            throw new NSBPMException(result);
                        }
                    }
                }

                return bln;
            }

        }

        /// <summary>
        /// 恢复
        /// </summary>
        /// <returns>返回消息</returns>
        public override string Continue(bool fromBPM)
        {
            string result = "";
            DataTable _table = base.GetLastHumanStep(fromBPM);
            if (_table.Rows.Count > 0)
            {
                string lastStepName = PublicFuction.CNullToStr(_table.Rows[0]["NodeName"]);
                // From 提交申请 nothing is frozen, so resuming leaves the amounts alone. From a later
                // step, the freeze is placed again and the last commit time is updated.
                if ("提交申请".Equals(lastStepName))
                {
                    //审批人让提交人修改，调整金额未冻结，恢复正执行不管
                    return result;
                }
                else //如果回退到申请新增前的状态,需要冻结金额
                {
                    //重新冻结(包括预算冻结和控制科目冻结)
                    string reStartInfo = this.BudgetAdjustStart(fromBPM);
                    // If the re-freeze fails, its message is returned and the commit time is left
                    // unchanged.
                    if (!string.IsNullOrEmpty(reStartInfo))
                    {
                        return reStartInfo;
                    }

                    //更新上次提交时间
                    if (!budgetAdjustDAO.UpdateLastCommitDateTime(base.TaskID))
                    {
                        return "恢复流程失败,请联系开发商";
                    }
                    return "";
                }
            }
            else
            {
                result = "流程步骤有误!";
                return result;
            }
        }

        /// <summary>
        /// 预算调整数据校验,校验不通过时返回提示信息,通过时返回空
        /// </summary>
        private string AdjustDataVerify(string budgetPlanID, string subjectCode, string month, string modifyValue)
        {
            string result = "";
            // Only DAO code -4 produces a message. Every other code, including other negative
            // codes, passes as empty here.
            int returnCode = AdjustDataCheck(budgetPlanID, subjectCode, month, modifyValue);
            //主管部门的科目预算调整，调整后的值超过了或低于了科目配置的浮动比例
            if (returnCode == -4)
            {
                //审批人让提交人修改，重新提交时也要检测数据
                BudgetDetail budgetDetail = new BudgetDetail();
                // The message is built from this plan's budget detail for the subject, with the
                // plan id and month parsed from the detail row's text.
                BudgetDetailDTO budgetDetailDto = budgetDetail.FindByCodeAndBudgetPlan(PublicFuction.CNullToInt(budgetPlanID), subjectCode);
                result = GetCanNotAdjustLowerMessage(PublicFuction.CNullToInt(month), budgetDetailDto);
            }

            return result;
        }

        /// <summary>
        /// Builds the text for a reduction that breaks the floating ratio. The limit is the
        /// pre-adjust money minus (used + frozen) / (1 + percent × 0.01); the quotient is rounded
        /// to 2 places, and then the result is too. Example: pre-adjust 1000, used 300, frozen 100
        /// and percent 10 give 400 / 1.1 = 363.64, so the limit is 636.36.
        /// </summary>
        public static string GetCanNotAdjustLowerMessage(int month, BudgetDetailDTO budgetDetailDto)
        {
            decimal monthPreMoney = BudgetDetail.GetMonthPreMoney(month, budgetDetailDto, false);
            string msg = "科目:" + budgetDetailDto.SubjectCode + "实际调整金额大于可调整金额。\n调整前预算金额：" + monthPreMoney
                        + "，浮动比例：" + budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent + "%";
            // NeedApplyFirst selects which amounts count as used. When true, it is applied plus
            // apply-frozen money; otherwise it is real money plus report-frozen money.
            if (BudgetDetail.NeedApplyFirst.Value == true)
            {
                decimal applyedMoney = BudgetDetail.GetMonthApplyedMoney(month, budgetDetailDto, false);
                decimal applyFreezeMoney = BudgetDetail.GetMonthApplyFreezeMoney(month, budgetDetailDto, false);
                msg = msg + "，已申请/正在申请金额:" + (applyedMoney + applyFreezeMoney) +
                  "。\n该科目最大可调低金额：\n预算-(已申请+申请冻结)/(1+可浮动比例)\n"
                  + monthPreMoney + "-(" + applyedMoney +"+"+ applyFreezeMoney + ")/(1+" +
                  (budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent * Convert.ToDecimal("0.01"))
                    + ") =" + Math.Round(monthPreMoney - Math.Round((applyedMoney + applyFreezeMoney) / ((budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent * Convert.ToDecimal("0.01")) + 1), 2), 2);
            }
            else
            {
                decimal realMoney = BudgetDetail.GetMonthRealMoney(month, budgetDetailDto, false);
                decimal reportFreeze = BudgetDetail.GetMonthReportFreezeMoney(month, budgetDetailDto, false);
                msg = msg + "，已报销/正在报销金额:" + (realMoney + reportFreeze) +
                    "。\n该科目最大可调低金额：\n预算-(已报销+报销冻结)/(1+可浮动比例)\n"
                    + monthPreMoney + "-(" + realMoney + "+" + reportFreeze + ")/(1+" +
                    (budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent * Convert.ToDecimal("0.01"))
                    + ") =" + Math.Round(monthPreMoney - Math.Round((realMoney + reportFreeze) / ((budgetDetailDto.UfidaSubjectInfo.ReportSlidingPercent * Convert.ToDecimal("0.01")) + 1), 2), 2);
            }
            return msg;
        }

        /// <summary>
        /// 增加运行日志
        /// </summary>
        private void AddLog(string msg)
        {
            // Writes a row to System_OperationLog for the current SystemUsers user, with an empty
            // IP and type 0. The message goes into Summary as a VarChar parameter of size 500.
            string sqlStr = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            paramList.addParameter("@Summary", System.Data.SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sqlStr, paramList);
        }

        /// <summary>
        /// BPM走完更新父预算流程数据
        /// </summary>
        private void UpdateParent()
        {
            // Runs BPM_Budget_AdjustParent with the handler's taskID. It is called after a
            // successful freeze or completion, but not after a cancel.
            ParameterList paramList = new ParameterList();
            paramList.addParameter("@task_id", System.Data.SqlDbType.Int, 0, taskID);
            DataSource.RunProc("BPM_Budget_AdjustParent", paramList);
        }

        /// <summary>
        /// 更新预算调整的冻结状态
        /// </summary>
        /// <param name="TaskID">操作预算调整拆单的taskId</param>
        /// <param name="Status">冻结状态 待审批 主流程反冻结 。。。。。。。。。。。</param>
        public void UpdateAdjustFRStatus(string TaskID, int Status)
        {
            // The string TaskID is passed as the value of the BigInt parameter. Any exception from
            // the procedure is caught and dropped, so a failed status write never changes what the
            // caller returns.
            try
            {
                //存储过程调用
                ParameterList paramList = new ParameterList();
                paramList.addParameter("@TaskID", System.Data.SqlDbType.BigInt, 0, TaskID);
                paramList.addParameter("@Status", System.Data.SqlDbType.Int, 0, Status);
                DataSource.RunProc("BPM_BudgetUpdateAdjustFRStatus", paramList);
            }
            catch (Exception)
            {
            }
        }
    }
}
