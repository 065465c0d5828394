/*
 * Handles the budget plan approval workflow. It wraps BudgetPlanDAO queries, parses the submitted
 * detail string into BudgetDetailDTO rows for a batch insert, and overrides the BPM event hooks.
 * Each hook (post, batch approval, recede, restart, abort, approve, reject, delete) sets the
 * plan's FR status through UpdateFRStatus with codes 1 to 4. BeforeDelete refuses deletion by
 * throwing while running or approved adjustment or expense tasks still reference the plan. Most
 * methods create a new DAO per call and keep no state other than the base handler's task and step.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using System.Data;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;
using COSystemLib;

namespace BudgetManageLib
{
    public class BudgetPlan:COSystemLib.BPMWorkFlow.CustomBPMHandler
    {
        public BudgetPlan():base()
        {
            // The parameterless constructor and the taskid constructor both fix processName to the
            // plan approval process name. The third constructor passes the caller's name to the
            // base class.
            this.processName="预算计划审批流程";
        }

        /// <summary>
        /// 构造函数，用任务ID初始化流程实体对象并赋值。
        /// </summary>
        /// <param name="taskid">任务ID</param>
        public BudgetPlan(int taskid)
            : base(taskid) 
        {
            this.processName="预算计划审批流程";
        }

        /// <summary>
        /// 构造函数，用任务ID初始化流程实体对象并赋值。
        /// </summary>
        /// <param name="taskid">任务ID</param>
        /// <param name="processName">流程名称</param>
        public BudgetPlan(int taskid,string processName)
            : base(taskid, processName) { }

        #region  查询处理

        /// <summary>
        /// 按照指定部门以及年度查找预算方案
        /// </summary>
        /// <param name="departID"></param>
        /// <param name="year"></param>
        /// <param name="BPMStyle"></param>
        /// <returns></returns>
        public DataTable FindByDepartAndYear(string departID, string year, bool BPMStyle)
        {
            // The query and permission-check methods create a fresh DAO per call and pass their
            // arguments through unchanged.
            BudgetPlanDAO OldDAO = new BudgetPlanDAO();
            return OldDAO.FindByDepartAndYear(departID, year, BPMStyle);
        }

        /// <summary>
        /// 按照指定部门以及年度查找已审批的预算方案
        /// </summary>
        /// <param name="departID"></param>
        /// <param name="year"></param>
        /// <param name="BPMStyle"></param>
        /// <returns></returns>
        public DataTable FindApprovedPlanByDepartAndYear(string departID, string year, bool BPMStyle)
        {
            BudgetPlanDAO OldDAO = new BudgetPlanDAO();
            return OldDAO.FindApprovedPlanByDepartAndYear(departID, year, BPMStyle);
        }


        /// <summary>
        /// 按照指定部门以及年度查找当前预算计划申请状态
        /// </summary>
        /// <param name="departID"></param>
        /// <param name="year"></param>
        /// <param name="BPMStyle"></param>
        /// <returns></returns>
        public DataTable FindFlowStatusByDepartAndYear(string departID,string year,bool BPMStyle)
        {
            BudgetPlanDAO OldDAO = new BudgetPlanDAO();
            return OldDAO.FindFlowStatusByDepartAndYear(departID, year, BPMStyle);
        }

        /// <summary>
        /// 是否可以创建预算计划申请
        /// </summary>
        /// <param name="departID"></param>
        /// <param name="year"></param>
        /// <param name="BPMStyle"></param>
        /// <returns></returns>
        public bool CanCreate(string departID, string year, bool BPMStyle)
        {
            BudgetPlanDAO OldDAO = new BudgetPlanDAO();
            return OldDAO.CanCreate(departID, year, BPMStyle);
        }

        /// <summary>
        /// 是否可以创建预算计划申请
        /// </summary>
        /// <param name="departID"></param>
        /// <param name="year"></param>
        /// <returns></returns>
        public bool CanFRCreate(string departID, string year)
        {
            BudgetPlanDAO OldDAO = new BudgetPlanDAO();
            return OldDAO.CanFRCreate(departID, year);
        }

        /// <summary>
        /// 根据条件检索预算计划（旧）
        /// </summary>
        /// <param name="Condition">检索条件</param>
        /// <returns>返回结果实体</returns>
        public List<BudgetPlanDTO> Query(string Condition)
        {
            // Condition is passed to the DAO as is. Each result row is converted with RowToObj,
            // and an empty result gives an empty list.
            List<BudgetPlanDTO> retVal = new List<BudgetPlanDTO>();
            BudgetPlanDAO dao = new BudgetPlanDAO();
            System.Data.DataTable dt = dao.Query(Condition);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    retVal.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return retVal;
        }

        /// <summary>
        /// 根据条件检索预算计划（新），根据权限规则
        /// </summary>
        /// <param name="Condition"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public List<BudgetPlanDTO> QueryWithPermission(string Condition, int userID)
        {
            DataTable dt = new BudgetPlanDAO().QueryWithPermission(Condition, userID);
            return DataTableToList(dt);
        }

        /// <summary>
        /// 根据条件检索预算计划（新），市场部专用
        /// </summary>
        /// <param name="Condition"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public List<BudgetPlanDTO> QueryWithPermissionForMarket(string Condition, int userID)
        {
            DataTable dt = new BudgetPlanDAO().QueryWithPermissionForMarket(Condition, userID);
            return DataTableToList(dt);
        }

        /// <summary>
        /// 将DataTable内容转换为List
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private List<BudgetPlanDTO> DataTableToList(System.Data.DataTable dt)
        {
            // Converts row by row with RowToObj and never returns null. A table with no rows
            // yields an empty list.
            List<BudgetPlanDTO> retVal = new List<BudgetPlanDTO>();
            BudgetPlanDAO dao = new BudgetPlanDAO();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    retVal.Add(dao.RowToObj(dt.Rows[i]));
                }
            }
            return retVal;
        }


        /// <summary>
        /// 将hiddendetailmoney的值插入到表头和明细表中
        /// </summary>
        /// <param name="budgetDetailData"></param>
        /// <param name="taskID"></param>
        /// <returns></returns>
        public string AddBudgetDetailData(string budgetDetailData, string taskID)
        {
            // Returns an empty string on success and an error message otherwise. Callers such as
            // DoCustomBusiness test for "" to decide the outcome.
            if (string.IsNullOrEmpty(budgetDetailData))
            {
                return "数据有误!";
            }
            BudgetDetailDAO DetailDAO = new BudgetDetailDAO();
            // A null taskID converts to 0 and fails the check below. Non-numeric text throws a
            // FormatException instead of returning a message.
            int intTaskID = Convert.ToInt32(taskID);

            // The "-1" that DoCustomBusiness passes for an unsaved task ends here with an error
            // message.
            if (intTaskID <= 0)
            {
                return "记录预算方案出错,请联系管理员!TaskID=" + intTaskID;
            }

            // Removes spaces, non-breaking spaces and '?' from the whole text, including subject
            // names and remarks, before splitting.
            string s = budgetDetailData.Replace(" ", "").Replace("\u00A0", "").Replace("?", "");

            // Rows are split on '§' and columns on '∝'. Unlike BudgetLoanDto, empty rows are not
            // skipped. Every row must have at least 18 columns, or the indexing below throws
            // IndexOutOfRangeException.
            string[] arr1 = s.Split('§');
            List<BudgetDetailDTO> detailList = new List<BudgetDetailDTO>();
            for (int i = 0; i < arr1.Length; i++)
            {
                string[] arr2 = arr1[i].Split('∝');

                BudgetDetailDTO detail = new BudgetDetailDTO();
                // Each detail row is keyed to the plan by the task ID.
                detail.BudgetPlanID = intTaskID;
                detail.SubjectCode = (arr2[0] == "" ? "" : arr2[0]);
                detail.SubjectCodeName = (arr2[1] == "" ? "" : arr2[1]);
                // Columns 2 to 13 are the monthly planned amounts for months 1 to 12. An empty
                // column becomes 0, and other text goes through CNullToDec.
                detail.M1MoneyPre = (arr2[2] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[2]));
                detail.M2MoneyPre = (arr2[3] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[3]));
                detail.M3MoneyPre = (arr2[4] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[4]));
                detail.M4MoneyPre = (arr2[5] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[5]));
                detail.M5MoneyPre = (arr2[6] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[6]));
                detail.M6MoneyPre = (arr2[7] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[7]));
                detail.M7MoneyPre = (arr2[8] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[8]));
                detail.M8MoneyPre = (arr2[9] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[9]));
                detail.M9MoneyPre = (arr2[10] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[10]));
                detail.M10MoneyPre = (arr2[11] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[11]));
                detail.M11MoneyPre = (arr2[12] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[12]));
                detail.M12MoneyPre = (arr2[13] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[13]));
                // Column 14 is the yearly total as submitted. It is not recomputed from the
                // monthly values.
                detail.MonthAllPre = (arr2[14] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[14]));
                detail.Remark = (arr2[15] == "" ? "" : arr2[15]);
                // Columns 16 and 17 hold the previous-year value and the comparison figure, each
                // defaulting to 0 when empty.
                detail.PrevYearValue = (arr2[16] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[16]));
                detail.CompareToPrevYear = (arr2[17] == "" ? 0.0M : PublicFuction.CNullToDec(arr2[17]));
                detailList.Add(detail);
            }
            // Inserts the whole list in one call. Code 100 means success, and any other code
            // returns the DAO's message.
            ReturnCode batchResult = DetailDAO.BatchInsertToDB(detailList, intTaskID);
            if (batchResult.Code != 100)
            {
                return batchResult.Message;
            }
            return "";
        }
        #endregion

        #region 对预算方案进行操作
        /// <summary>
        /// 删除单条预算方案纪录
        /// </summary>
        /// <param name="fromBPM">是否是通过BPM方式删除表信息，true表示正常的BPM删除方式，false表示直接删除数据库中的表的做法</param>
        /// <returns></returns>
        public string Delete(bool fromBPM)
        {
            BudgetPlanDAO BudgetPlanDAO = new BudgetPlanDAO();
            // Status is updated only after the DAO delete succeeds with code 100. A failure
            // returns its message and leaves the status untouched.
            ReturnCode result = BudgetPlanDAO.Delete(this.TaskID, fromBPM);
            if (result.Code != 100)
            {
                return result.Message;
            }

            //通过查询最后两步的状态，判断计划是否已审结，再设置它的制作情况
            DataTable dtLastTwoStep = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, this.TaskID);
            if (dtLastTwoStep.Rows.Count > 1)
            {
                string memo = PublicFuction.CNullToStr(dtLastTwoStep.Rows[0]["Memo"]).Trim();
                switch (memo)
                {
                    case "Approved":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 4);
                        break;
                    case "Rejected":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 4);
                        break;
                    case "Aborted":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 4);
                        break;
                    case "Running":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 1);
                        break;
                    default:
                        break;
                }
            }
            return "";
        }

        #endregion

        #region 处理审核流程事件
        /// <summary>
        /// 检查这个预算方案是否有依赖它的后续业务流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns>没有后续业务流程时返回True，否则抛出异常</returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            // The message lists dependent adjustment tasks first, then expense report tasks.
            StringBuilder resultMessage = new StringBuilder("有以下的后续业务流程依赖此流程:\n");
            bool needReopen = false;
            #region 看看有没有提出预算调整
            // Any running or approved adjustment task for this plan blocks the delete.
            DataTable dtTasks = GetRelatedAdjustTask();
            if (dtTasks.Rows.Count > 0)
            {
                needReopen = true;
                resultMessage.Append("流水号为");
                // With fewer than five tasks, every serial number is listed and the trailing "、"
                // is removed. For three rows A, B and C this gives "A、B、C的预算调整审批流程". With five or
                // more, only the first two are listed, followed by "……".
                if (dtTasks.Rows.Count < 5)
                {
                    for (int i = 0; i < dtTasks.Rows.Count; i++)
                    {
                        resultMessage.Append(dtTasks.Rows[i]["BudgetAdjustNum"]).Append("、");
                    }
                    resultMessage.Remove(resultMessage.Length - 1, 1);//删除最后的一个"、"
                    resultMessage.Append("的预算调整审批流程");
                }
                else
                {
                    resultMessage.Append(dtTasks.Rows[0]["BudgetAdjustNum"]).Append("、").Append(dtTasks.Rows[1]["BudgetAdjustNum"]).Append("……的预算调整审批流程");
                }
            }
            #endregion
            #region 看看有没有提出费用报销
            // The newline is appended even when no adjustment task was found.
            resultMessage.Append("\n");
            DataTable dt = GetRelatedReportTask();
            if (dt.Rows.Count > 0)
            {
                needReopen = true;
                resultMessage.Append("流水号为");
                if (dt.Rows.Count < 5)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        resultMessage.Append(dt.Rows[i]["ExpenseReportNum"]).Append("、");
                    }
                    resultMessage.Remove(resultMessage.Length - 1, 1);//删除最后的一个"、"
                    resultMessage.Append("的费用报销审批流程");
                }
                else
                {
                    resultMessage.Append(dt.Rows[0]["ExpenseReportNum"]).Append("、").Append(dt.Rows[1]["ExpenseReportNum"]).Append("……的费用报销审批流程");
                }
            }
            #endregion
            if (needReopen)
            {
                // Reports a blocked delete by throwing NSBPMException with the collected text. The
                // method never returns false.
                throw new NSBPMException(resultMessage.ToString());
            }
            return true;
        }

        /// <summary>
        /// 获得该预算方案所带来的后续业务TaskIDList(可接受预算调整审批任务)
        /// 包括:
        /// 1.已结束的预算调整任务
        /// 2.正在走流程的预算调整任务
        /// </summary>
        /// <returns></returns>
        public DataTable GetRelatedAdjustTask()
        {
            // Joins adjustments to BPM task rows by TaskID. It keeps those whose BudgetPlanID
            // equals this plan's TaskID and whose task state is Running or Approved. The ID is
            // passed as a SQL parameter.
            string sql = "select * from Budget_BudgetAdjust ba,BPMInstTasks t where ba.BudgetPlanID=@TaskID and t.TaskID=ba.TaskID and t.State in('Running','Approved')";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
            SqlConnection conn = new SqlConnection(BPMUtility.BPMDBConnectionString);
            DataTable resultTable = new DataTable();
            DataSource.Query(conn, sql, pl, resultTable);
            return resultTable;
        }

        /// <summary>
        /// 获得该预算方案所带来的后续业务TaskIDList(费用报销申请任务)
        /// 包括:
        /// 1.已结束的费用报销任务
        /// 2.正在走流程的费用报销任务
        /// </summary>
        /// <returns></returns>
        public DataTable GetRelatedReportTask()
        {
            // Uses the same join and state filter as GetRelatedAdjustTask, applied to expense
            // reports.
            string sql = "select * from Budget_ExpenseReport er,BPMInstTasks t where er.BudgetPlanID=@TaskID and t.TaskID=er.TaskID and t.State in('Running','Approved')";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, this.TaskID);
            SqlConnection conn = new SqlConnection(BPMUtility.BPMDBConnectionString);
            DataTable resultTable = new DataTable();
            DataSource.Query(conn, sql, pl, resultTable);
            return resultTable;
        }
        /// <summary>
        /// 处理任务销毁之前的事件
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>

        public override string TaskDestroy(bool fromBPM)
        {
            // Destroying the task runs Delete, including its status update from the last two
            // steps.
            return this.Delete(fromBPM);
        }

        /// <summary>
        /// POST后的自定义业务处理
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc
            , string isSaved)
        {
            //只在用户点击“保存”、“提交”、“批示意见”、“再次提交”时执行
            if (!"post".Equals(Method.ToLower()) && !"process".Equals(Method.ToLower()))
            {
                // Method is compared in lower case, so only post and process calls continue. Every
                // other method returns "".
                return "";
            }

            //只有在新增和修改时更新预算方案项目（避免在审批时再次插入导致数据重复）
            XmlNodeList xnl = doc.GetElementsByTagName("NeedUpdate");
            // Proceeds only when the form has exactly one NeedUpdate element whose text is "1".
            // This keeps the detail insert from running again during approval steps.
            bool isN = false;
            if (xnl != null && xnl.Count == 1 && "1".Equals(xnl[0].InnerText))
            {
                isN = true;
            }

            if (isN)
            {
                string currentTaskID = "";
                // A TaskID of "-1" means the task is not saved yet, so the ID is read from the
                // form. If that node is missing, "-1" is kept, and AddBudgetDetailData then
                // returns its TaskID error.
                if ("-1".Equals(TaskID))
                {
                    XmlNode node = doc.SelectSingleNode("XForm/FormData/Budget_BudgetPlan/TaskID");
                    currentTaskID = (node == null ? TaskID : node.InnerText);
                }
                else
                {
                    currentTaskID = TaskID;
                }
                //取得要插入到Budget_BudgetDetail中的数据
                string BudgetDetailData = doc.SelectSingleNode("XForm/FormData/Budget_BudgetPlan/BudgetDetailData").InnerText;
                //插入数据
                string AddS = AddBudgetDetailData(BudgetDetailData, currentTaskID);
                //如果保存成功的话，则修改制作情况
                if (StepID == "" && taskID != -1 && AddS == "")
                {
                    // Runs only when StepID is empty, the handler's taskID member is not -1 and
                    // the insert returned "". It passes the TaskID parameter, not currentTaskID,
                    // to UpdateFRStatus.
                    new BudgetPlanDAO().UpdateFRStatus(TaskID, 2);
                }

                //开始审批
                if (StepID != "" && IsFinished == "0")
                {
                    // During approval, status 2 is set only when the current step is named "提交申请".
                    string CatchStepName = BPMUtility.GetStepName(Convert.ToInt32(StepID));
                    if (CatchStepName.Equals("提交申请"))
                    {
                        new BudgetPlanDAO().UpdateFRStatus(TaskID, 2);
                    }
                }
                //结束审批          
                if (StepID != "" && IsFinished == "1")
                {
                    // When the flow finishes, status 4 is written and then status 3, in that
                    // order, as Approved also does.
                    new BudgetPlanDAO().UpdateFRStatus(TaskID,4);
                    new BudgetPlanDAO().UpdateFRStatus(TaskID, 3);
                }
                // Returns the insert result, so an insert error message reaches the caller even
                // after the status calls above.
                return AddS;
            }
            else 
                return "";
        }

        /// <summary>
        /// 预算方案发布并在审批结束后，插入预算方案的项目表信息到预算明细表中
        /// </summary>
        public string BudgetPlanStart(bool fromBPM)
        {
            //获得预算计划的项目表的信息
            BudgetPlanDAO BudgetPlanDAO = new BudgetPlanDAO();
            // Reloads the plan by the handler's taskID and inserts its stored DetailData again.
            // Null or empty detail text returns "数据有误!".
            BudgetPlanDTO budgetPlanDTO = BudgetPlanDAO.QueryByTaskID(taskID, fromBPM);
            string BudgetDetailData = budgetPlanDTO.DetailData;
            return AddBudgetDetailData(BudgetDetailData, taskID.ToString());
        }

        #region 处理工作流步骤的自动完成过程BeforeStepApproved---审批意见中设置的是自动完成
        public override bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc)
        {
            DataTable dt = new DataTable();
            ReturnCode rs = new ReturnCode();

            // Single approvals always pass. Only batch approvals are checked by the stored
            // procedure.
            if (!isBatchApproved)
            {
                return true;
            }

            try
            {
                ParameterList dbparm = new ParameterList();
                dbparm.addParameter("@StepID", SqlDbType.Int, 0, Convert.ToInt32(this.StepID));
                // The user ID comes from the web session, or "1" when the session has none. With
                // no HttpContext the resulting exception is caught below and ends as code -999.
                dbparm.addParameter("@UserID", SqlDbType.BigInt, 0,
                    System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");

                string sql = "Budget_BudgetPlan_BPM_BeforeStepApproved";
                rs = DataSource.RunProc(sql, dbparm, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // If the first cell reads "code|summary" with '|' after position 0, it
                    // overrides rs. For example, "100|OK" lets the step pass. Without '|', rs
                    // keeps what RunProc returned.
                    string returnInfo = dt.Rows[0][0].ToString();
                    if (returnInfo.IndexOf("|") > 0)
                    {
                        rs.Code = PublicFuction.CNullToInt(returnInfo.Split('|')[0]);
                        rs.Summary = returnInfo.Split('|')[1];
                    }
                }
            }
            catch (Exception ex)
            {
                rs.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                rs.Code = -999;
            }
            // Only code 100 approves. Every other code, including -999 from the catch, throws
            // NSBPMException with the summary instead of returning false.
            if (rs.Code == 100)
            {
                return true;
            }
            else
            {
                throw new NSBPMException(rs.Summary);
            }
        }
        #endregion 

        /// <summary>
        /// 处理撤消的流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID"></param>
        /// <param name="toStepIDs"></param>
        /// <returns></returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            // Steps are compared by name, with "提交申请" as the submit step.
            string[] toStepNames = GetStepNames(toStepIDs);
            string fromStepName = GetStepName(fromStepID);
            string Msg = "";
            //如果从提交申请退回别人，则改制作情况，否则改回来
            if ("提交申请".Equals(fromStepName))
            {
                // Sending back from the submit step to steps that exclude it sets status 2.
                if (Array.IndexOf<string>(toStepNames, "提交申请") == -1)
                {
                    new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 2);
                    return "";
                }
            }
            else
            {
                // Sending back from any other step to a set that includes the submit step sets
                // status 1. All other combinations leave the status unchanged and return "".
                if (Array.IndexOf<string>(toStepNames, "提交申请") > -1)
                {
                    new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 1);
                    return "";
                }
            }
            return Msg;
        }

        /// <summary>
        /// 处理重开启的后续业务
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string PickBackRestart(bool fromBPM)
        {
            // PickBackRestart, RecedeRestart, Abort and Reject all set status 1.
            new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(),1);
            return "";
        }

        /// <summary>
        /// 重开启预算计划审批流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string RecedeRestart(bool fromBPM)
        {
            new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 1);
            return "";
        }

        /// <summary>
        /// 处理中止后续流程
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string Abort(bool fromBPM)
        {
            new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 1);
            return "";
        }

        /// <summary>
        /// 处理审批完成的捕获方法
        /// </summary>
        /// <returns></returns>
        public override string Approved()
        {
            // Writes status 4 and then status 3, in the same order as the finished-flow branch of
            // DoCustomBusiness.
            new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 4);
            new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 3);
            return "";
        }

        /// <summary>
        /// 处理否决回退状态情况事件
        /// </summary>
        public override string Reject(bool fromBPM)
        {
            new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 1);
            return "";
        }

        /// <summary>
        /// 删除后的业务
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        public override string TaskDelete(bool fromBPM)
        {
            // Applies the same last-two-steps status mapping as Delete, without deleting anything
            // through the DAO.
            DataTable dtLastTwoStep = BPMUtility.GetLastStepAndLastHumanStep(fromBPM, this.TaskID);
            if (dtLastTwoStep.Rows.Count > 1)
            {
                string memo = PublicFuction.CNullToStr(dtLastTwoStep.Rows[0]["Memo"]).Trim();
                switch (memo)
                {
                    case "Approved":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 4);
                        break;
                    case "Rejected":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 4);
                        break;
                    case "Aborted":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 4);
                        break;
                    case "Running":
                        new BudgetPlanDAO().UpdateFRStatus(this.TaskID.ToString(), 1);
                        break;
                    default:
                        break;
                }
            }
            return "";
        }
        #endregion
    }
}
