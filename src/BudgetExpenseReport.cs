/*
 * Drives budget bookkeeping for an expense-reimbursement approval workflow by reacting to the
 * workflow events the base handler exposes. Most events load the report record for the current
 * task and split its ReportData on '※' into hashtables with Str2HashTable. They then pass that
 * list and the budget plan ID to BudgetDetailDAO to start, complete, unfreeze or roll back the
 * reported amounts. The step named 提交申请 sets the direction: moves out of it start the report, and
 * moves back into it cancel it. Before-hooks check reported amounts against what is still
 * reportable and throw NSBPMException to block the move. Event methods return "" on success and a
 * message otherwise. The remaining members are list, permission, summary and lookup helpers.
 */
using System;
using System.Data;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using System.Collections;

namespace BudgetManageLib
{
    /// <summary>
    /// 预算执行报告单(费用报销）
    /// </summary>
    public class BudgetExpenseReport : CustomBPMHandler
    {
        /// <summary>
        /// Sets only the process name, which QueryWithPermission uses to match handled steps; no
        /// task ID is passed in, so task-based methods rely on whatever the base class holds.
        /// </summary>
        public BudgetExpenseReport()
        {
            this.processName = "费用报销审批流程";
        }

        /// <summary>
        /// Every instance built for a task runs the detail DAO's DeleteNull before any workflow
        /// event is handled.
        /// </summary>
        public BudgetExpenseReport(int taskid, string processName)
            : base(taskid, processName)
        {
            BudgetDetailDAO dao = new BudgetDetailDAO();
            dao.DeleteNull();
        }
        
        /// <summary>
        /// Same as the two-argument form, but the process name is fixed to the
        /// expense-reimbursement process instead of taken from the caller.
        /// </summary>
        public BudgetExpenseReport(int taskid)
            : base(taskid)
        {
            this.processName = "费用报销审批流程";
            BudgetDetailDAO dao = new BudgetDetailDAO();
            dao.DeleteNull();
        }

        /// <summary>
        /// Withdraw-and-restart is treated as a cancel, so the budget handling that
        /// ExpenseReportStart applied is reversed through the same path as a reject.
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            return ExpenseReportCancel(fromBPM);
        }

        /// <summary>
        /// Loads the report for the current task and forwards its ReportData and plan ID. A missing
        /// record is returned as a message rather than thrown, unlike ExpenseReportCancel and
        /// ExpenseReportDelete.
        /// </summary>
        public string ExpenseReportStart(bool fromBPM)
        {
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();

            BudgetExpenseReportDTO obj = dao.QueryByTaskID(taskID,fromBPM);
            if (obj == null)
            {
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            string reportData = obj.ReportData;
            int planID = obj.BudgetPlanID;

            #region 投资公司系统管理员步骤1直接提交
            // Reads only the first DBAccessID row for the logged-in user. When that value is "7",
            // the method returns success and no budget data is touched; users with no permission
            // row continue normally.
            COSystemLib.Base.ParameterList _param = new COSystemLib.Base.ParameterList();
            _param.addParameter("@UseID", SqlDbType.BigInt, 500, COSystemLib.Ado.SystemUsers.UserID);
            string CommonSql = @"select Top 1 DBAccessID from System_UserPermission WITH(NOLOCK) where UserID=@UseID";
            DataTable dtInfo = new DataTable();
            COSystemLib.DataSource.Query(CommonSql, _param, dtInfo);
            if (dtInfo != null && dtInfo.Rows.Count > 0)
            {
                if (dtInfo.Rows[0][0].ToString() == "7") { return ""; }
            }
            #endregion

            return ExpenseReportStart(reportData, planID, obj);
        }

        /// <summary>
        /// A planID of 0 is rejected before anything else. An empty reportData is still valid and
        /// sends an empty list to the DAO.
        /// </summary>
        public string ExpenseReportStart(string reportData, int planID, BudgetExpenseReportDTO obj)
        {
            if (planID != 0)
            {
                List<Hashtable> _listOBJ = new List<Hashtable>();
                #region 构造预算上报数据,参数reportData格式:like:Subject0=预算科目编号,Subject0=上报的费用报销金额
                if (!string.IsNullOrEmpty(reportData))
                {
                    // Example: "A※B※" splits into "A", "B" and "", and the trailing empty piece is
                    // skipped, so the DAO gets two hashtables.
                    string[] ss = reportData.Split(new char[] { '※' });
                    for (int i = 0; i < ss.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(ss[i]))
                        {
                            Hashtable _objDTO = PublicFunction.Str2HashTable(ss[i]);
                            _listOBJ.Add(_objDTO);
                        }
                    }
                }
                #endregion
                // The DAO signals success with code 100; any other code's Message becomes this
                // method's return value.
                ReturnCode _objCode = new BudgetDetailDAO().ExpenseReportStart(_listOBJ, planID, obj);
                if (_objCode.Code != 100)
                {
                    return _objCode.Message;
                }
            }
            else
            {
                return "planID值未指定!";
            }
            return "";
        }

        /// <summary>
        /// Guards on TaskID being non-zero. A record that cannot be found throws NSBPMException, so
        /// Reject, Abort, Jump, RecedeBack and PickBackRestart all let that exception escape to
        /// their callers.
        /// </summary>
        public string ExpenseReportCancel(bool fromBPM)
        {
            if (this.TaskID != 0)
            {
                BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();

                BudgetExpenseReportDTO obj = dao.QueryByTaskID(taskID, fromBPM);
                if (obj == null)
                {
                    throw (new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID));
                }
                string reportData = obj.ReportData;
                int planID = obj.BudgetPlanID;
                return ExpenseReportCancel(reportData, planID, taskID,fromBPM,obj);
            }
            else
            {
                return "TaskID值未指定!";
            }
        }

        /// <summary>
        /// Chooses between rolling back and unfreezing from the workflow history. The step table's
        /// first row supplies the last memo, and it is inspected only when at least two rows exist.
        /// </summary>
        public string ExpenseReportCancel(string reportData, int planID, int taskID, bool fromBPM, BudgetExpenseReportDTO obj)
        {

            DataTable dtLastStepAndLastHumanStep = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, taskID);
            BudgetManageGlobal.AdjustModifyType modLogicType = BudgetManageGlobal.AdjustModifyType.DoNothing;
            if (dtLastStepAndLastHumanStep.Rows.Count > 1)
            {
                string sLastMemo = PublicFuction.CNullToStr(dtLastStepAndLastHumanStep.Rows[0]["Memo"]).Trim();
                string sThisHumanStepName = PublicFuction.CNullToStr(dtLastStepAndLastHumanStep.Rows[1]["NodeName"]).Trim();

                #region 判断操作类型
                // Only the memo "Approved" selects RollbackMoney. Any other memo, or a history
                // with fewer than two rows, leaves DoNothing, which the branch below treats as
                // unfreeze.
                switch (sLastMemo)
                {
                    case "Approved":
                        modLogicType = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                        break;
                }
                #endregion
            }

            var _listOBJ = new List<Hashtable>();
            #region 构造预算上报数据,参数reportData格式:like:Subject0=预算科目编号,Subject0=上报的费用报销金额
            // Parsed the same way as in ExpenseReportStart, but reportData is split without an
            // empty check here.
            string[] ss = reportData.Split(new char[] { '※' });
            for (int i = 0; i < ss.Length; i++)
            {
                if (!string.IsNullOrEmpty(ss[i]))
                {
                    if (!string.IsNullOrEmpty(ss[i]))
                    {
                        Hashtable _objDTO = PublicFunction.Str2HashTable(ss[i]);
                        _listOBJ.Add(_objDTO);
                    }
                }
            }
            #endregion

            ReturnCode _objCode = null;
            // Example: the last memo is "Approved", so UndoModifyExpenseReportData is called. If
            // the memo is "Running", the else branch calls UnFreezeExpenseReportData instead.
            if (modLogicType == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
            {
                _objCode = new BudgetDetailDAO().UndoModifyExpenseReportData(_listOBJ, planID, taskID, fromBPM, obj);
            }
            else
            {
                _objCode = new BudgetDetailDAO().UnFreezeExpenseReportData(_listOBJ, planID, taskID, fromBPM,obj);
            }
            if (_objCode.Code != 100)
            {
                return _objCode.Message;
            }
            return "";
        }

        /// <summary>
        /// A reject that lands on 提交申请 leaves the budget untouched. An empty step history is
        /// reported as an error, and any other landing step cancels the report.
        /// </summary>
        public string ExpenseReportReject(bool fromBPM)
        {
            DataTable dtLastHumanStep = GetLastHumanStep(fromBPM);
            if (dtLastHumanStep.Rows.Count > 0)
            {              
                if ("提交申请".Equals(PublicFuction.CNullToStr(dtLastHumanStep.Rows[0]["NodeName"])))
                {
                    //reject到提交申请时。什么都不做。
                    return "";
                }
            }
            else
            {
                return "流程步骤有误!";
            }
            return ExpenseReportCancel(fromBPM);//处理
        }

        /// <summary>
        /// QueryStateByFlow, keyed by the report date and department, decides whether deletion may
        /// go ahead. When it refuses, the message is both shown through PopMsg and returned.
        /// </summary>
        public string ExpenseReportDelete(bool fromBPM)
        {
            string err = string.Empty;
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            BudgetExpenseReportDTO obj  = dao.QueryByTaskID(taskID, fromBPM);
            if (obj == null)
            {
                throw (new NSBPMException("获取流程信息失败，请联系开发商。taskid=" + taskID));
            }
            string reportData = obj.ReportData;
            int planID = obj.BudgetPlanID;
            if (dao.QueryStateByFlow(obj.ReportDate, obj.DepartmentID, fromBPM))
            {
                err = ExpenseReportDelete(reportData, planID, taskID, fromBPM, obj);
            }
            else
            {
                err = "下年度费用报销审批流程已经存在，当前选择的流程不能被删除。";
                PublicFuction.PopMsg(err);
            }
            return err;
        }

        /// <summary>
        /// Unlike ExpenseReportCancel, this maps several memos explicitly and can decide to do
        /// nothing at all. The step history is looked up with base.TaskID, while the DAO calls use
        /// the taskID argument.
        /// </summary>
        public string ExpenseReportDelete(string reportData, int planID, int taskID, bool fromBPM, BudgetExpenseReportDTO obj)
        {
            DataTable dtLastStepAndLastHumanStep = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, base.TaskID);
            BudgetManageGlobal.AdjustModifyType modLogicType = BudgetManageGlobal.AdjustModifyType.DoNothing;
            if (dtLastStepAndLastHumanStep.Rows.Count > 1)
            {
                string sLastMemo = PublicFuction.CNullToStr(dtLastStepAndLastHumanStep.Rows[0]["Memo"]).Trim();
                string sThisHumanStepName = PublicFuction.CNullToStr(dtLastStepAndLastHumanStep.Rows[1]["NodeName"]).Trim();

                #region 判断操作类型
                // Approved rolls back, Rejected and Aborted do nothing, and Running unfreezes
                // unless the current human step is 提交申请. Unlisted memos, or fewer than two history
                // rows, leave DoNothing.
                switch (sLastMemo)
                {
                    case "Approved":
                        modLogicType = BudgetManageGlobal.AdjustModifyType.RollbackMoney;
                        break;
                    case "Rejected":
                        modLogicType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Aborted":
                        modLogicType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        break;
                    case "Running": 
                        if (sThisHumanStepName.Equals("提交申请"))
                            modLogicType = BudgetManageGlobal.AdjustModifyType.DoNothing;
                        else
                            modLogicType = BudgetManageGlobal.AdjustModifyType.UnFreeze;
                        break;
                }
                #endregion
            }

            var _listOBJ = new List<Hashtable>();
            // ReportData is parsed only when some budget action will follow, so a DoNothing case
            // never reads it.
            if (modLogicType != BudgetManageGlobal.AdjustModifyType.DoNothing)
            {
                #region 构造预算上报数据,参数reportData格式:like:Subject0=预算科目编号,Subject0=上报的费用报销金额
                string[] ss = reportData.Split(new char[] { '※' });
                for (int i = 0; i < ss.Length; i++)
                {
                    if (!string.IsNullOrEmpty(ss[i]))
                    {
                        if (!string.IsNullOrEmpty(ss[i]))
                        {
                            Hashtable _objDTO = PublicFunction.Str2HashTable(ss[i]);
                            _listOBJ.Add(_objDTO);
                        }
                    }
                }
                #endregion
            }

            ReturnCode _objCode = null;
            if (modLogicType == BudgetManageGlobal.AdjustModifyType.UnFreeze)
            {
                _objCode = new BudgetDetailDAO().UnFreezeExpenseReportData(_listOBJ, planID, taskID, fromBPM, obj);
            }
            else if (modLogicType == BudgetManageGlobal.AdjustModifyType.RollbackMoney)
            {
                _objCode = new BudgetDetailDAO().UndoModifyExpenseReportData(_listOBJ, planID, taskID, fromBPM, obj);
            }
            // When no DAO call was made, _objCode stays null and the result is success. Otherwise
            // code 100 maps to "" and any other code to its message.
            return _objCode == null ? "" : _objCode.Code == 100 ? "" : _objCode.Message;
        }      

        /// <summary>
        /// Collects the detail rows whose TaskID equals the current task. A null Datatable from the
        /// DAO yields an empty list.
        /// </summary>
        private List<BudgetERDetailDTO> GetExpenseReportDetail()
        {
            BudgetERDetailDAO objDAO = new BudgetERDetailDAO();
            objDAO.find("TaskID=" + this.TaskID);
            List<BudgetERDetailDTO> _list = new List<BudgetERDetailDTO>();

            if (objDAO.Datatable != null)
            {
                for (int i = 0; i < objDAO.Datatable.Rows.Count; i++)
                {
                    DataRow _row = objDAO.Datatable.Rows[i];
                    _list.Add(objDAO.RowToObj(_row));
                }
            }
            return _list;
        }


        /// <summary>
        /// Approval of the whole process is handled as completion of the report.
        /// </summary>
        public override string Approved()
        {
            return ExpenseReportComplete();
        }


        /// <summary>
        /// Looks the report up through FindByTaskID, which uses base.TaskID, and always passes
        /// fromBPM as false to the overload.
        /// </summary>
        public string ExpenseReportComplete()
        {
            BudgetExpenseReportDTO myData = FindByTaskID();
            if (myData == null)
            {
                #region 投资公司系统管理员步骤1直接提交
                // This is the same first-row DBAccessID check as in ExpenseReportStart. A value of
                // "7" turns the missing record into success; otherwise the lookup failure message
                // is returned.
                COSystemLib.Base.ParameterList _param = new COSystemLib.Base.ParameterList();
                _param.addParameter("@UseID", SqlDbType.BigInt, 500, COSystemLib.Ado.SystemUsers.UserID);
                string CommonSql = @"select Top 1 DBAccessID from System_UserPermission WITH(NOLOCK) where UserID=@UseID";
                DataTable dtInfo = new DataTable();
                COSystemLib.DataSource.Query(CommonSql, _param, dtInfo);
                if (dtInfo != null && dtInfo.Rows.Count > 0)
                {
                    if (dtInfo.Rows[0][0].ToString() == "7") { return ""; }
                }
                #endregion
                return "获取流程信息失败，请联系开发商。taskid=" + taskID;
            }
            return ExpenseReportComplete(myData.ReportData, myData.BudgetPlanID, false);
        }

        /// <summary>
        ///  预算调整完成。将上报的预算调整到调整金额.以截减剩余。
        /// </summary>
        /// <param name="reportData">上报数据</param>
        /// <param name="planID">预算计划ID</param>
        /// <returns>错误内容,""表示成功</returns>
        public string ExpenseReportComplete(string reportData, int planID, bool fromBPM)
        {
            // The plan ID check comes first. The DTO is then re-read by taskID with the given
            // fromBPM and handed to the DAO next to the parsed list.
            if (planID != 0)
            {
                BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
                BudgetExpenseReportDTO obj = dao.QueryByTaskID(taskID, fromBPM);
                List<Hashtable> _listOBJ = new List<Hashtable>();
                #region 构造预算上报数据,参数reportData格式:like:Subject0=预算科目编号,Subject0=上报的费用报销金额
                if (!string.IsNullOrEmpty(reportData))
                {
                    string[] ss = reportData.Split(new char[] { '※' });
                    for (int i = 0; i < ss.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(ss[i]))
                        {
                            Hashtable _objDTO = PublicFunction.Str2HashTable(ss[i]);
                            _listOBJ.Add(_objDTO);
                        }
                    }
                }
                #endregion

                ReturnCode _objCode = new BudgetDetailDAO().ExpenseReportComplete(_listOBJ, planID, fromBPM, obj);
                if (_objCode.Code != 100)
                {
                    return _objCode.Message;
                }
            }
            else
            {
                return "planID值未指定!";
            }
            return "";
        }

        #region 增删改查

        /// <summary>
        /// 查找业务数据
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public List<BudgetExpenseReportDTO> Query(string Condition)
        {
            // Condition goes to the DAO unchanged. Each returned row becomes one DTO, and an empty
            // table yields an empty list.
            List<BudgetExpenseReportDTO> list = new List<BudgetExpenseReportDTO>();
            BudgetExpenseReportDAO objDAO = new BudgetExpenseReportDAO();
            DataTable dt = objDAO.Query(Condition);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    list.Add(objDAO.RowToObj(dt.Rows[i]));
                }
            }
            return list;
        }

        public List<BudgetExpenseReportDTO> QueryWithPermission(int pageSize, int currPageIndex, string Condition, string subjectCode, int userID, string account, out int totalCount)
        {
            // The optional subject filter is appended before paging. The DAO then receives the
            // view right as an int together with page size, page index, user and account, and
            // fills totalCount.
            Condition = GetCondition(Condition, subjectCode);
            List<BudgetExpenseReportDTO> list = new List<BudgetExpenseReportDTO>();
            BudgetExpenseReportDAO objDAO = new BudgetExpenseReportDAO();
            SystemRoleRight systemRoleRight = new SystemRoleRight();// 获得自定义查看权限
            EViewRight viewRight1 = systemRoleRight.GetViewRight(Convert.ToInt64(userID), "303215");
            DataTable dt = objDAO.Query(pageSize, currPageIndex, Condition, userID, account, (int)viewRight1, out totalCount);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    list.Add(objDAO.RowToObj(dt.Rows[i]));
                }
            }
            return list;
        }
        /// <summary>
        /// Thin pass-through to the DAO for the given task.
        /// </summary>
        public DataTable GetSubjectList(int taskId)
        {
            BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
            return dao.GetSubjectList(taskId);
        }
        /// <summary>
        /// subjectCode is placed directly inside an IN list, so the caller must supply it already
        /// formatted. Example: "'A01','A02'" adds " and a.TaskID in(select taskid from
        /// &lt;DBName&gt;..Budget_ExpenseReportDetail where subjectCode in('A01','A02'))". An empty
        /// code leaves Condition unchanged.
        /// </summary>
        private string GetCondition(string Condition, string subjectCode)
        {
            if (!string.IsNullOrEmpty(subjectCode))
            {
                Condition += " and a.TaskID in(select taskid from " + BPMDBSetting.DBName + @"..Budget_ExpenseReportDetail " +
                            " where subjectCode in(" + subjectCode + "))";
            }
            return Condition;
        }
        /// <summary>
        /// 获取带权限的列表
        /// </summary>
        /// <param name="Condition"></param>
        /// <param name="userID"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public List<BudgetExpenseReportDTO> QueryWithPermission(string Condition, int userID, string account)
        {
            //验证用户对应文件分类是否定制了查看规则。如果是查看自己的就加入SQL条件
            SystemRoleRight systemRoleRight = new SystemRoleRight();// 获得自定义查看权限
            EViewRight viewRight = systemRoleRight.GetViewRight(Convert.ToInt64(userID), "303215");//取得费用报销的查看权限编号
            // Single quotes are doubled so the account fits inside the quoted literals below; for
            // example o'k becomes o''k. A null account stays null and concatenates as an empty
            // string.
            string safeAccount = account == null ? null : account.Replace("'", "''");
            // 加入把自己锁定的也显示出来
            //管理员账户可以看到此功能的 全部 流程实例，否则只能看到自己有权限的 实例 ( 包括申请人 和 曾经审批过的人 ) 所在科室、以及下属科室的 实例。
            string cond = " and (a.ReportAccount='" + safeAccount + "' or 'admin'='" + safeAccount + "' or a.TaskID in (select TaskID from " + BPMDBSetting.DBName + "..BPMInstProcSteps where  HandlerAccount='" + safeAccount + "' and ProcessName='" + this.processName + "') ";
            // For the 默认 and 自己 view rights, a further OR adds departments granted to the user,
            // and the group is closed inside that text. Every other right just closes the group.
            if (viewRight == EViewRight.默认 || EViewRight.自己 == viewRight)
            {
                cond += @" or a.NSDepartmentID in(
                           select DepartmentID  from System_UserDepartmentRight depart
                           where  depart.UserID=" + userID + " ) )";
            }
            else
            {
                cond += ")";
            }
            // The caller's Condition comes first, and the permission group is appended as another
            // " and" clause.
            return Query(Condition + cond);
        }

        /// <summary>
        /// Detail rows are fetched through FindByExpenseReportID with the current taskID. Each row
        /// is converted to a DTO, and no rows yields an empty list.
        /// </summary>
        public List<BudgetERDetailDTO> GetExpenseReportDetailList()
        {
            List<BudgetERDetailDTO> list = new List<BudgetERDetailDTO>();
            BudgetERDetailDAO objDAO = new BudgetERDetailDAO();
            DataTable dt = objDAO.FindByExpenseReportID(taskID);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    list.Add(objDAO.RowToObj(dt.Rows[i]));
                }
            }
            return list;
        } 
        #endregion


        #region CustomBPMHandler 成员

        /// <summary>
        /// 不包括确认才执行的业务逻辑
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // When the step's selected action is "sysDirectSend", the call is treated as a Post
            // whatever Method was passed.
            if (!string.IsNullOrEmpty(StepID))
            {
                string actiontype = BPMUtility.GetSelAction(PublicFuction.CNullToInt(StepID));
                if (PublicFuction.CNullToStr(actiontype) == "sysDirectSend") Method = "Post";
            }
            // Only post or process, compared case-insensitively, does any work. Every other
            // method, and any saved call (isSaved other than "0"), returns "".
            if ("post".Equals(Method.ToLower()) || "process".Equals(Method.ToLower()))
            {
                if (isSaved == "0")
                {
                    // No step ID and a TaskID other than "-1" means the first submission, so the
                    // budget report is started.
                    if (StepID == "" && TaskID != "-1")
                    {
                        return ExpenseReportStart(false);
                    }
                    else if (StepID != "" && IsFinished == "0")
                    {
                        // For an unfinished step, 提交申请 starts the report. Any other step calls
                        // ExpenseReportStartAgain only when system parameter 30321505 reads "1",
                        // and then the method still returns "".
                        string nodeName = BPMUtility.GetStepName(Convert.ToInt32(StepID));
                        if (nodeName.Equals("提交申请"))
                        {
                            return ExpenseReportStart(false);
                        }
                        //只适用于修改步骤
                        else if (new SystemParamValue().getParamValue("30321505", "1").Equals("1"))
                        {
                            new BudgetExpenseReportDAO().ExpenseReportStartAgain(PublicFuction.CNullToInt(TaskID));
                        }
                    }
                    else if (StepID != "" && IsFinished == "1")
                    {
                        // A finished step completes the report and returns its result.
                        return ExpenseReportComplete();
                    }
                }
                return "";
            }
            return "";
        }

        /// <summary>
        /// Reject is routed to ExpenseReportReject, which skips budget work when returning to 提交申请.
        /// </summary>
        public override String Reject(bool fromBPM)
        {
            return ExpenseReportReject(fromBPM);
        }

        /// <summary>
        /// Task deletion is routed to ExpenseReportDelete, including its check on whether deletion
        /// is allowed.
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            return ExpenseReportDelete(fromBPM);
        }

        /// <summary>
        /// Only approving the 提交申请 step starts the budget report; approving any other step returns
        /// "".
        /// </summary>
        public override string StepApproved(int stepid)
        {
            string stepName = BPMUtility.GetStepName(stepid);
            if (stepName.Equals("提交申请"))
            {
                return ExpenseReportStart(false);
            }
            return "";
        }
        #endregion


        /// <summary>
        /// Succeeds only when the DAO returns exactly one last-step row. The account must be that
        /// row's owner, or its handler while the owner is non-empty. Example: owner "" and account
        /// equal to the handler gives false.
        /// </summary>
        public bool CanCancel(string account)
        {
            BudgetExpenseReportDAO objDAO = new BudgetExpenseReportDAO();
            DataTable dt = objDAO.GetLastStepHanderAccount(base.TaskID);
            if (dt.Rows.Count == 1)
            {
                string ownerAccount = PublicFuction.CNullToStr(dt.Rows[0]["OwnerAccount"]);
                string handlerAccount = PublicFuction.CNullToStr(dt.Rows[0]["HandlerAccount"]);
                if (account.Equals(ownerAccount) || (account.Equals(handlerAccount) && (!"".Equals(ownerAccount))))
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Requires CanCancel. The query must then match exactly one report with the alias-t
        /// condition, and the DAO must accept the rollback. Each failure returns its own message,
        /// and success returns "".
        /// </summary>
        public string CancelProcessToLastStep(string account)
        {
            string msg = "";
            if (CanCancel(account))
            {
                var  list = Query(" and t.TaskID = " + base.TaskID);
                BudgetExpenseReportDAO dao = new BudgetExpenseReportDAO();
                if (list.Count == 1)
                {
                    string reportData = list[0].ReportData;
                    int planID = list[0].BudgetPlanID;
                    List<Hashtable> _listOBJ = new List<Hashtable>();
                    // With a planID of 0 the list stays empty, but the DAO is still called with
                    // "0" as the plan ID.
                    if (planID != 0)
                    {
                        #region 构造预算上报数据,参数reportData格式:like:Subject0=预算科目编号,Subject0=上报的费用报销金额
                        if (!string.IsNullOrEmpty(reportData))
                        {
                            string[] ss = reportData.Split(new char[] { '※' });
                            for (int i = 0; i < ss.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(ss[i]))
                                {
                                    Hashtable _objDTO = PublicFunction.Str2HashTable(ss[i]);
                                    _listOBJ.Add(_objDTO);
                                }
                            }
                        }
                        #endregion
                    }
                    if (!dao.CancelToLastStep(base.TaskID, _listOBJ, planID.ToString()))
                    {
                        msg = "撤销失败:更改流程状态失败!";
                    }
                }
                else
                {
                    msg = "撤销失败:找不到对应的流程!";
                }
            }
            else
            {
                msg = "撤销失败:条件不满足,不能撤销!";
            }
            return msg;
        }

        #region 跳跃 撤消再启动 （还要做预算冻结，还原解冻还原处理）

        /// <summary>
        /// Leaving 提交申请 for any other step starts the report, and arriving at 提交申请 from elsewhere
        /// cancels it. Jumps between two other steps, or from 提交申请 to itself, change nothing and
        /// return "".
        /// </summary>
        public override string Jump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromNames = GetStepNames(fromStepIds);
            string err = "";

            /*****************************************************
             * 从提交申请跳到任一步骤上，进行预算上报处理
             * **************************************************/
            if ((Array.IndexOf(fromNames, "提交申请") > -1))
            {
                if (!("提交申请".Equals(toStepName)))
                {
                    err = ExpenseReportStart(fromBPM);
                }
            }
            /*****************************************************
             * 从任一步骤跳到提交申请上，进行预算解冻处理
             * **************************************************/
            else
            {
                if ("提交申请".Equals(toStepName))
                {
                    err = ExpenseReportCancel(fromBPM);
                }
            }
            return err;
        }

        /// <summary>
        /// Validates only the jump out of 提交申请. The name "中间步骤" is passed so that
        /// BeforeReStartCheck runs its full amount check instead of returning early.
        /// </summary>
        public override bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName)
        {
            string[] fromNames = GetStepNames(fromStepIds);
            bool doNext = true;

            if ((Array.IndexOf(fromNames, "提交申请") > -1))
            {
                if (!("提交申请".Equals(toStepName)))
                {
                    return BeforeReStartCheck("中间步骤");
                }
            }
            return doNext;
        }
        #endregion

        #region 步骤审批 (还要做预算冻结处理）
        /// <summary>
        /// A batch approval at the 提交申请 step gets the same amount check as a jump out of it; every
        /// other approval continues without checks.
        /// </summary>
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            bool doNext = true;
            //如果是会议批量提交申请步骤
            if (isBatchApproved && "提交申请".Equals(base.StepName))
            {
                return BeforeReStartCheck("中间步骤");
            }

            return doNext;
        }
        #endregion

        #region 回退步骤 (还要做安步骤的预算冻结、解冻处理）

        /// <summary>
        /// Mirrors BeforeJump for receding: only a move from 提交申请 to targets that exclude it is
        /// checked.
        /// </summary>
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            string[] toNames = GetStepNames(toStepIDs);
            string fromName = base.GetStepName(fromStepID);

            if ("提交申请".Equals(fromName))
            {
                if (Array.IndexOf(toNames, "提交申请") == -1)
                {
                    return BeforeReStartCheck("中间步骤");
                }
            }
            return true;
        }

        /// <summary>
        /// Same direction rules as Jump, applied to a recede: leaving 提交申请 starts the report, and
        /// receding into it cancels it.
        /// </summary>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            string[] toNames = GetStepNames(toStepIDs);
            string fromName = base.GetStepName(fromStepID);
            string err = "";


            if ("提交申请".Equals(fromName))
            {
                if (Array.IndexOf(toNames, "提交申请") == -1)
                {
                    err = ExpenseReportStart(fromBPM);
                }
            }
            else
            {
                if ((Array.IndexOf(toNames, "提交申请") > -1))
                {
                    err = ExpenseReportCancel(fromBPM);
                }
            }

            return err;
        }


        #endregion


        #region 退回提交人修改(撤消再启动） (还要做预算冻结，还原解冻还原处理）
        /// <summary>
        /// Returning the process to the submitter for changes cancels the report the same way a
        /// reject does.
        /// </summary>
        public override string PickBackRestart(bool fromBPM)
        {
            return ExpenseReportCancel(fromBPM);
        }

        #endregion

        #region 费用报销统计

        /// <summary>
        /// An empty EndDate becomes the current time in the culture's default string form before
        /// the DAO call; BeginDate is passed as given.
        /// </summary>
        public DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID)
        {
            if ("".Equals(EndDate))
            {
                EndDate = DateTime.Now.ToString();
            }
            return new BudgetExpenseReportDAO().Summary(BeginDate, EndDate, DepartmentID,code,UserID);
        }

        /// <summary>
        /// Same EndDate default as the shorter overload. Status list, approval and payment ranges
        /// are passed through, and the optional ranges default to "".
        /// </summary>
        public DataTable Summary(string BeginDate, string EndDate, string DepartmentID, string code, long UserID, string ProcessStatusList, string ApproveStartDate = "", string ApproveEndDate = "", string PayStartDate = "", string PayEndDate = "")
        {
            if ("".Equals(EndDate))
            {
                EndDate = DateTime.Now.ToString();
            }
            return new BudgetExpenseReportDAO().Summary(BeginDate, EndDate, DepartmentID, code, UserID, ProcessStatusList, ApproveStartDate, ApproveEndDate,PayStartDate,PayEndDate);
        }
        #endregion


        /// <summary>
        /// Handled like ExpenseReportReject: an abort back to 提交申请 leaves the budget alone, and an
        /// empty step history returns an error.
        /// </summary>
        public override string Abort(bool fromBPM)
        {
            DataTable dtLastHumanStep = GetLastHumanStep(fromBPM);
            if (dtLastHumanStep.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dtLastHumanStep.Rows[0]["NodeName"])))
                {
                    //abort到提交申请时
                    return "";
                }
            }
            else
            {
                return "流程步骤有误!";
            }
            return ExpenseReportCancel(fromBPM);//预算解冻，不然预算冻结的金额会一直被冻结。
        }

        /// <summary>
        /// Resuming is allowed only if BeforeReStartCheck passes for the last human step. An empty
        /// step history throws NSBPMException instead of returning false.
        /// </summary>
        public override bool BeforeContinue(bool fromBPM)
        {
            bool isContinue = true;
            BudgetExpenseReportDAO objDAO = new BudgetExpenseReportDAO();
            DataTable dtLastHumanStep = GetLastHumanStep(fromBPM);
            if (dtLastHumanStep.Rows.Count > 0)
            {
                string lastStepName = PublicFuction.CNullToStr(dtLastHumanStep.Rows[0]["NodeName"]);
                isContinue = BeforeReStartCheck(lastStepName);
            }
            else
            {
                isContinue = false;
                throw new NSBPMException("流程步骤有误!");
            }
            return isContinue;
        }

        /// <summary>
        /// Returns true at once for 提交申请 or when the task has no detail rows. Otherwise every
        /// reported amount must fit within what is still reportable for its subject, and the first
        /// excess throws NSBPMException rather than returning false.
        /// </summary>
        private bool BeforeReStartCheck(string lastStepName)
        {
            bool isContinue = true;
            if ("提交申请".Equals(lastStepName))
            {
                return isContinue;
            }
            else
            {
                List<BudgetERDetailDTO> list = GetExpenseReportDetailList();
                if (list.Count == 0) return isContinue;
                // Budget lines come from the plan of the first detail row only, so all subjects
                // are matched within that one plan.
                List<BudgetDetailDTO> listOld = new BudgetDetail().FindByBudgetPlanID(list[0].BudgetPlanID.ToString());

                // The report is re-read using base.FromBPM, not a parameter, and its ReportData is
                // parsed again into fresh hashtables.
                BudgetExpenseReportDTO obj = new BudgetExpenseReportDAO().QueryByTaskID(taskID,base.FromBPM);
                List<Hashtable> _listOBJ = ReportDataToList(obj.ReportData);
                for (int i = 0; i < _listOBJ.Count; i++)
                {
                    if (_listOBJ[i]["SubjectCode"] != null)
                    {
                        string subjectCode = _listOBJ[i]["SubjectCode"].ToString();
                        // Subjects without a matching detail row are skipped. budgetdetail stays
                        // null when the plan has no line for the subject and is passed to the
                        // limit calculation as null.
                        BudgetERDetailDTO objDTO = list.Find(delegate(BudgetERDetailDTO b) { return b.SubjectCode == subjectCode; });
                        if (objDTO != null)
                        {
                            #region 判断数据
                            BudgetDetailDTO budgetdetail = null;
                            for (int j = 0; j < listOld.Count; j++)
                            {
                                if (subjectCode.Equals(listOld[j].SubjectCode))
                                {
                                    budgetdetail = listOld[j];
                                    break;
                                }
                            }
                            Hashtable hash = _listOBJ[i];
                            // SubjectCode is removed before enumeration starts, so the loop sees
                            // only the amount keys, and the table is not changed while being
                            // enumerated.
                            hash.Remove("SubjectCode");

                            IDictionaryEnumerator myEnumerator = hash.GetEnumerator();
                            while (myEnumerator.MoveNext())
                            {
                                string k = myEnumerator.Key.ToString();
                                int index = k.IndexOf("ReportMoney");
                                decimal value = PublicFuction.CNullToDec(myEnumerator.Value);
                                if (!string.IsNullOrEmpty(k) && index > 0)
                                {
                                    int pid = 0;
                                    // A key counts only if "ReportMoney" appears after its first
                                    // character. The ID is the text between the first character
                                    // and that word. Example: "P12ReportMoney" has index 3, giving
                                    // Substring(1, 2) = "12", so pid is 12. A key beginning with
                                    // "ReportMoney" is ignored.
                                    string sPid = k.Substring(1, index - 1);
                                    if (int.TryParse(sPid, out pid))
                                    {
                                        decimal canReportMoney = new decimal(0);
                                        // Procurement-hospitality reports that have detail rows
                                        // measure the limit against applications. Every other
                                        // report uses the general reportable amount, and both are
                                        // called with false as the last argument.
                                        if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                                        {
                                            canReportMoney = BudgetDetail.GetCanReportMoneyByApply(pid, budgetdetail,false);
                                        }
                                        else
                                        {
                                            canReportMoney = BudgetDetail.GetCanReportMoney(pid, budgetdetail,false);
                                        }

                                        if (value > canReportMoney)
                                        {
                                            // When later processes touched this data, the message
                                            // lists each one by process number, and ProcessType
                                            // "Adjust" is labelled as an adjustment process. With
                                            // no later processes it names the subject whose amount
                                            // is over the limit.
                                            DataTable dt = new BudgetExpenseReportDAO().FindAfterSerial(taskID);

                                            StringBuilder sb = new StringBuilder();
                                            if (dt != null && dt.Rows.Count > 0)
                                            {

                                                sb.Append("有以下的后续业务流程对此流程涉及的数据进行过操作:\n");
                                                for (int r = 0; r < dt.Rows.Count; r++)
                                                {

                                                    sb.Append("流水号为").Append(dt.Rows[r]["ProcessNum"]).Append("的").Append(PublicFuction.CNullToStr(dt.Rows[r]["ProcessType"]).Equals("Adjust") ? "预算调整审批流程" : "费用报销审批流程").Append(";\n");


                                                }

                                            }
                                            else
                                            {
                                                sb.Append("该流程的科目:[" + objDTO.SubjectCode + "]" + objDTO.SubjectName + ",报销金额超出可报销金额。");

                                            }
                                            isContinue = false;
                                            throw new NSBPMException(sb.ToString());
                                        }
                                    }

                                }
                            }
                            #endregion
                        }
                    }
                }
                return isContinue;
            }
        }

        /// <summary>
        /// Resuming at 提交申请 does nothing. Elsewhere the report is started again, and only a clean
        /// start goes on to update the last commit time, whose failure is reported as a resume
        /// error.
        /// </summary>
        public override string Continue(bool fromBPM)
        {
            string msg = "";
            DataTable dtLastHumanStep = GetLastHumanStep(fromBPM);
            if (dtLastHumanStep.Rows.Count > 0)
            {
                if ("提交申请".Equals(PublicFuction.CNullToStr(dtLastHumanStep.Rows[0]["NodeName"])))
                {
                    return msg;
                }
                else
                {
                    string isSuccess = ExpenseReportStart(fromBPM);
                    if (!string.IsNullOrEmpty(isSuccess))
                    {
                        return isSuccess;
                    }
                    else
                    {
                        if (!new BudgetExpenseReportDAO().UpdateLastCommitDateTime(base.TaskID))
                        {
                            return "恢复流程失败,请联系开发商";
                        }
                        return "";
                    }
                }
            }
            else
            {
                msg = "流程步骤有误!";
                return msg;
            }
        }

        /// <summary>
        /// Shared parser for the before-hooks: null or empty data gives an empty list, and empty
        /// pieces between '※' separators are skipped.
        /// </summary>
        private List<Hashtable> ReportDataToList(string data)
        {
            List<Hashtable> _listOBJ = new List<Hashtable>();
            #region 构造预算上报数据,参数reportData格式:like:Subject0=预算科目编号,Subject0=上报的费用报销金额
            if (!string.IsNullOrEmpty(data))
            {
                string[] ss = data.Split(new char[] { '※' });
                for (int i = 0; i < ss.Length; i++)
                {
                    if (!string.IsNullOrEmpty(ss[i]))
                    {
                        Hashtable _objDTO = PublicFunction.Str2HashTable(ss[i]);
                        _listOBJ.Add(_objDTO);
                    }
                }
            }
            #endregion
            return _listOBJ;
        }

        /// <summary>
        /// 查询收款方信息
        /// </summary>
        /// <param name="handleAccount"></param>
        /// <param name="fieldValue"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public DataTable QueryPayeeInfo(string handleAccount, string fieldValue,string fieldName)
        {
            // The DAO receives fieldName before fieldValue, the reverse of this method's own
            // parameter order.
            BudgetExpenseReportDAO objDAO = new BudgetExpenseReportDAO();
            return objDAO.QueryPayeeInfo(handleAccount, fieldName, fieldValue);
        }
        /// <summary>
        /// 费用报销 预算任务号查询
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable BudgetPlanSearch(string Condition)
        {
            // Condition is a '§'-separated list of key=value pairs with URL-encoded values.
            // Example: "Code=A%20B§Year=" gives Code → "A B" and Year → "". The resulting table
            // goes to the DAO search.
            DataTable dt = new DataTable();
            Hashtable ht = new Hashtable();
            ht = StringToHashTable(Condition, '§', '=', true);
            BudgetExpenseReportDAO objDAO = new BudgetExpenseReportDAO();
            dt = objDAO.BudgetPlanSearch(ht);
            return dt;
        }
        #region 文档查询转换的部分

        /// <summary>
        /// 将字符串以指定的拆分符拆出字符转字符串表(需保证传入的关键字中不存在指定的拆分符)
        /// </summary>
        /// <param name="condition_string">原字符串</param>
        /// <param name="p_1">拆分'键=值'的字符</param>
        /// <param name="p_2">拆分'键'和'值'的字符，应与p_1不同</param> 
        /// <param name="need_decode">进行URLDECODE</param> 
        /// <returns></returns>
        protected Hashtable StringToHashTable(string condition_string, char p_1, char p_2, bool need_decode)
        {
            // Only the first two pieces of each pair are used, so "a=b=c" stores "b". Pieces with
            // an empty key are skipped, only values are URL-decoded, and a repeated key makes
            // Hashtable.Add throw.
            char[] sphs = { p_1 };
            char[] keysigns = { p_2 };
            string[] condArr = new string[] { };
            Hashtable ht = new Hashtable();
            condArr = condition_string.Split(sphs);
            for (int i = 0; i < condArr.Length; i++)
            {
                string[] pair = condArr[i].Split(keysigns);
                string key = pair[0];
                //防止只有;没有为的情况下取值时出的异常
                string val = pair.Length > 1 ? pair[1] : "";
                if (need_decode) val = System.Web.HttpUtility.UrlDecode(val);
                if (key.Length == 0)
                {
                    continue;
                }
                else
                    ht.Add(key, val);
            }
            return ht;
        }
        #endregion

        /// <summary>
        /// Uses base.TaskID and converts only the first returned row. No table or no rows yields
        /// null, which callers treat as a lookup failure.
        /// </summary>
        public BudgetExpenseReportDTO FindByTaskID()
        {
            BudgetExpenseReportDAO objDAO = new BudgetExpenseReportDAO();
            DataTable _dtOBJ = objDAO.findByTaskID(base.TaskID);
            BudgetExpenseReportDTO _objDTO = null;
            if (_dtOBJ != null && _dtOBJ.Rows.Count > 0)
            {
                _objDTO = new BudgetExpenseReportDTO();
                _objDTO = objDAO.RowToObj(_dtOBJ.Rows[0]);
            }
            return _objDTO;
        }

        /// <summary>
        /// 预算上报冻结
        /// </summary>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public string UpdateJtReportingFreeze(long TaskID,string data)
        {
            // Runs the BPM_BudgetJt_ExpenseReport procedure with the task ID and data. A negative
            // return code yields its message; otherwise the first cell of the first result row, if
            // any, is returned. Exceptions are caught and returned as their message, so "" means
            // no row or an empty first cell.
            string msg = "";
            try
            {
                COSystemLib.Base.ParameterList _param = new COSystemLib.Base.ParameterList();
                _param.addParameter("@task_id", SqlDbType.BigInt, 0, TaskID);
                _param.addParameter("@Data", SqlDbType.VarChar, 0, data);
                DataTable _dtInfor = new DataTable();
                System.Text.StringBuilder _strBuilder = new System.Text.StringBuilder();
                ReturnCode _objCode = COSystemLib.DataSource.RunProc("BPM_BudgetJt_ExpenseReport", _param, _dtInfor);
                if (_objCode.Code < 0)
                {
                    msg = _objCode.Message;
                }
                else if (_dtInfor.Rows.Count > 0)
                {
                    msg = COSystemLib.Base.PublicFuction.CNullToStr(_dtInfor.Rows[0][0]);
                }

            }
            catch (Exception ec)
            {
                msg = ec.Message;
            }
            return msg;
        }

    }
}
