/*
 * Reads and updates budget plans in the Budget_BudgetPlan table. Each plan is tied through TaskID
 * to a workflow task in BPMInstTasks, and that task's State (Running, Approved, Rejected, Deleted)
 * decides which plans count. The hand-built queries qualify table names with DbName, which is set
 * in the constructor, and most calls go through the inherited DataSource; Delete and QueryByTaskID
 * can switch to BPMDataSource instead. A plan's DepartmentID is a string made of a fixed URI-style
 * prefix, the numeric department ID, a hyphen and more text, so lookups either match a LIKE
 * pattern on prefix plus ID plus hyphen or cut the number out. RowToObj turns a result row into a
 * BudgetPlanDTO. The FR methods call stored procedures and flatten the rows into strings, with ∝
 * between fields, § between records, and amounts cut to two decimals.
 */
using System;
using System.Text;
using System.Data;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib.BPMWorkFlow;
using COSystemLib;

namespace BudgetManageLib
{
    /// <summary>
    /// Data-access object for budget plans. The hand-built queries put DbName in front of the plan
    /// and task table names, so changing DbName sends all of them to another database.
    /// </summary>
    public class BudgetPlanDAO : COSystemLib.BusinessBase
    {
        /// <summary>
        /// Backing field for DbName. The queries use it as the database part of SQL Server
        /// three-part names such as DbName..Budget_BudgetPlan, where the empty middle part selects
        /// the default schema.
        /// </summary>
        private string _dbName;
        public string DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }

        /// <summary>
        /// Passes the table name to the base class and fills DbName from
        /// BPMUtility.GetDbName(false), so a new instance can query at once. A caller may still
        /// overwrite DbName afterwards.
        /// </summary>
        public BudgetPlanDAO()
            : base("Budget_BudgetPlan")
        {
            _dbName = BPMUtility.GetDbName(false);
        }

        /// <summary>
        /// Returns true only when FindByDepartAndYear finds no plan for the department and year
        /// whose task is Running or Approved. A plan whose task was Rejected or Deleted does not
        /// block creating another. BPMStyle is passed through and selects how departID is matched.
        /// </summary>
        public bool CanCreate(string departID, string year,bool BPMStyle)
        {
            DataTable dt = FindByDepartAndYear(departID, year,BPMStyle);
            if (dt.Rows.Count > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Asks the stored procedure BPM_BudgetCanFRCreate about the department and year and treats
        /// any returned row as a blocker: zero rows gives true, one or more gives false. The year
        /// string is sent as a BigInt parameter.
        /// </summary>
        public Boolean CanFRCreate(string departID, string year)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@BudgetDepartID", SqlDbType.VarChar, 0, departID);
            pList.addParameter("@BudgetYear", SqlDbType.BigInt, 0, year);
            DataTable dtbl = new DataTable();
            StringBuilder strB = new StringBuilder();
            DataSource.RunProc("BPM_BudgetCanFRCreate", pList, dtbl);
            if (dtbl.Rows.Count > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Shorthand for CanCreate with BPMStyle false, so departID is expected to be the bare
        /// department number that gets wrapped in the prefix pattern.
        /// </summary>
        public bool CanCreate(string departID, string year)
        {
            return CanCreate(departID, year, false);
        }

        /// <summary>
        /// Lists the plans for one department and year whose workflow task is Running or Approved,
        /// joining each plan to BPMInstTasks on TaskID. NOLOCK reads do not wait on writers, so a
        /// plan being inserted at the same moment may or may not be seen. The year string is sent
        /// as an Int parameter.
        /// </summary>
        public DataTable FindByDepartAndYear(string departID, string year, bool BPMStyle)
        {
            string subStatment = "select a.* from " + DbName + "..Budget_BudgetPlan a WITH(NOLOCK), " + DbName + "..BPMInstTasks t WITH(NOLOCK) where a.TaskID = t.TaskID and t.State in('Running','Approved') and a.BudgetYear=@year ";
            // With BPMStyle, departID is a full stored ID and the number is cut out of it after
            // the 12-character prefix. For example, with the prefix followed by '105-Sales',
            // CHARINDEX finds the hyphen at position 16, so SUBSTRING from 13 takes 3 characters
            // ('105') and the pattern becomes prefix + '105-%'. Without BPMStyle, departID is
            // already the bare number and is wrapped directly. The hyphen in the pattern keeps 105
            // from also matching 1050.
            if (BPMStyle)
                subStatment = subStatment+ " and a.DepartmentID like 'ObtelixOU://'+substring(@departID,13,CHARINDEX('-',@departID,0)-13)+'-%' ";
            else
                subStatment = subStatment + "and a.DepartmentID like 'ObtelixOU://'+@departID+'-%'";
            ParameterList pList = new ParameterList();
            pList.addParameter("@departID", SqlDbType.VarChar, departID.Length, departID);
            pList.addParameter("@tableName", SqlDbType.VarChar, TableName.Length, TableName);
            pList.addParameter("@year", SqlDbType.Int, 0, year);

            DataTable dtbl = new DataTable();
            ReturnCode rc = DataSource.Query(subStatment, pList, dtbl);

            return dtbl;
        }

        //查找本部门已审批通过的预算案
        public DataTable FindApprovedPlanByDepartAndYear(string departID, string year, bool BPMStyle)
        {
            // Uses the same join as FindByDepartAndYear but keeps only Approved tasks. It also
            // drops plans whose UnWork flag is non-zero, with NULL counted as 0, so plans switched
            // off through DoWork are excluded here.
            string subStatment = "select a.* from " + DbName + "..Budget_BudgetPlan a WITH(NOLOCK), " + DbName + "..BPMInstTasks t WITH(NOLOCK) where a.TaskID = t.TaskID and t.State ='Approved' and isnull(a.UnWork,0)=0  and a.BudgetYear=@year ";
            // Unlike FindByDepartAndYear, BPMStyle here compares the whole stored DepartmentID for
            // equality, so departID must be the full prefixed string. Otherwise it is the bare
            // number, wrapped as prefix + ID + '-%'.
            if (BPMStyle)
                subStatment = subStatment + " and DepartmentID =@departID";
            else
                subStatment = subStatment + "and DepartmentID like 'ObtelixOU://'+@departID+'-%'";

            ParameterList pList = new ParameterList();
            pList.addParameter("@departID", SqlDbType.VarChar, departID.Length, departID);
            pList.addParameter("@tableName", SqlDbType.VarChar, TableName.Length, TableName);
            pList.addParameter("@year", SqlDbType.Int, 0, year);

            DataTable dtbl = new DataTable();
            ReturnCode rc = DataSource.Query(subStatment, pList, dtbl);

            return dtbl;
        }

        /// <summary>
        /// Shorthand for FindByDepartAndYear with BPMStyle false.
        /// </summary>
        public DataTable FindByDepartAndYear(string departID, string year)
        {
            return FindByDepartAndYear(departID, year, false);
        }

        /// <summary>
        /// Returns non-deleted plans with their task State, newest TaskID first. Condition is
        /// spliced as raw SQL right after the State test, which already ends in a space, so it must
        /// start with a conjunction, such as 'and a.BudgetType=1'. An empty string returns every
        /// non-deleted plan.
        /// </summary>
        public DataTable Query(string Condition)
        {
            StringBuilder strBld = new StringBuilder();
            strBld.Append("select a.*,t.State from " + DbName + "..Budget_BudgetPlan a WITH(NOLOCK)," + DbName + "..BPMInstTasks t WITH(NOLOCK)");
            strBld.Append("where a.TaskID = t.TaskID and t.State<>'Deleted' ");
            strBld.Append(Condition);
            strBld.Append(" order by a.TaskID desc");
            
            DataTable dtbl = new DataTable();
            ReturnCode rc = DataSource.Query(strBld.ToString(), null, dtbl);

            return dtbl;
        }
        public DataTable QueryWithPermission(string condition, long UserID)
        {
            // System_UserDepartmentRight and System_Department have no DbName prefix. They are
            // read from the connection's current database, while the plan and task tables come
            // from DbName.
            string sql = "select a.*,t.State from " + DbName + "..Budget_BudgetPlan a," + DbName + "..BPMInstTasks t,System_UserDepartmentRight udr,System_Department d " +
                " where a.TaskID = t.TaskID and t.State<>'Deleted' and a.DepartmentID like 'ObtelixOU://' + convert(varchar,udr.DepartmentID) +'-' + '%'" +
                " and convert(varchar,udr.DepartmentID) = d.DepartmentID and udr.UserID=@UserID"+
                condition+
                " order by a.TaskID desc";

            DataTable dtbl = new DataTable();
            ParameterList pList = new ParameterList();
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            DataSource.Query(sql, pList, dtbl);

            return dtbl;
        }

        /// <summary>
        /// Paged form of QueryWithPermission. It builds one FROM/WHERE body, wraps it once in a
        /// ROW_NUMBER query that keeps a single page and once in a COUNT query, and sends both in
        /// one batch. The page rows are returned, and total receives the count of all matching
        /// rows. CurrentPage is zero-based. Condition is appended to the body after a line break,
        /// so it must begin with a conjunction, such as 'and a.BudgetType=1'.
        /// </summary>
        public DataTable QueryWithPermissionNew(string condition, long UserID, int PageSize, int CurrentPage, out int total)
        {
            // Assigned first because an out parameter needs a value on every path, including when
            // the count table is missing.
            total = 0;
            string countsql = string.Empty;
            string dataSql = string.Empty;
            countsql = "select count(1) \r\n";
            dataSql = "select * from( \r\n";
            // Numbers the rows by TaskID, newest first; the outer query filters on rowIndex to cut
            // out the page.
            string subSql1 = "select row_number()over (order by a.TaskID DESC) rowIndex,a.*,t.State ";

            // The body opens with a line that is entirely a SQL comment ending in \r\n, so
            // appending it to subSql1 or countsql leaves the select list intact; the later lines
            // starting with -- are inert too. A plan is kept when it has a non-deleted task and a
            // non-empty DepartmentID. The number cut from that ID (the text after the prefix up to
            // the first hyphen, e.g. '105') must also equal a System_Department row the user holds
            // a right on.
            string subSql2 = " --select row_number() over (order by a.TaskID DESC) rowIndex,a.*,t.State \r\n" +
                "from " + DbName + "..Budget_BudgetPlan a WITH(NOLOCK) left join " + DbName + "..BPMInstTasks t WITH(NOLOCK) on a.TaskID = t.TaskID and t.State<>'Deleted' \r\n" +
                "left join System_UserDepartmentRight udr WITH(NOLOCK) on udr.UserID=@UserID left join System_Department d WITH(NOLOCK) ON udr.DepartmentID=d.DepartmentID \r\n" +
                "where t.TaskID IS NOT NULL and d.ID is not null and LEN(a.DepartmentID)>0 \r\n" +
                "--and a.DepartmentID like 'ObtelixOU://' + convert(varchar,udr.DepartmentID) +'-' + '%' \r\n" +
                "--and convert(varchar,udr.DepartmentID) = d.DepartmentID and udr.UserID=@UserID \r\n"+
                "and d.DepartmentID = (SUBSTRING(REPLACE(a.DepartmentID,'ObtelixOU://',''),1,CHARINDEX('-',REPLACE(a.DepartmentID,'ObtelixOU://',''))-1)) \r\n" +
                condition;

            // When the system parameter read here converts to 1, the body is also limited to tasks
            // owned by the current account. This step runs before dataSql and countsql are
            // assembled, so both queries carry the same filter and total agrees with the pages.
            if (PublicFuction.CNullToInt(new SystemParamValue().getParamValue("30321510", "1")) == 1)
            {
                subSql2 = subSql2 + " and t.OwnerAccount=@OwnerAccount ";
            }
            // Page bounds are 1-based rowIndex values. With PageSize 20 and CurrentPage 0 the
            // range is 1 to 20; with CurrentPage 2 it is 41 to 60. The trailing line break
            // separates this statement from the count query appended after it.
            dataSql = dataSql + subSql1 +
                subSql2 +
                ") dep where dep.rowIndex between " + (PageSize * CurrentPage + 1) + " and  " + (PageSize * (CurrentPage + 1)) + " \r\n";
            // The count query reuses the same body, condition and owner filter without the row
            // numbering, so total counts every matching row, not just the page.
            countsql += subSql2;
            DataSet dtbl = new DataSet();
            ParameterList pList = new ParameterList();
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            // @OwnerAccount is supplied whether or not the owner filter was added, and it takes
            // its value from the current SystemUsers.Account.
            pList.addParameter("@OwnerAccount", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(SystemUsers.Account));
            // Runs the data query and the count query as one batch. Tables[0] holds the page, and
            // Tables[1] holds a single row with the count.
            DataSource.QueryDataSet(dataSql + countsql, pList, dtbl);
            // Guards against a batch that returned only the page; in that case total keeps its
            // initial 0.
            if (dtbl.Tables.Count > 1)
            {
                total = PublicFuction.CNullToInt(dtbl.Tables[1].Rows[0][0]);
            }
            return dtbl.Tables[0];
        }

        public DataTable QueryWithPermissionForMarket(string condition, long UserID)
        {
            string sql = "select a.*,t.State from " + DbName + "..Budget_BudgetPlan a WITH(NOLOCK)\r\n" +
                "left join " + DbName + "..BPMInstTasks t WITH(NOLOCK) on a.TaskID = t.TaskID\r\n" +
                " where t.State<>'Deleted' and (a.PrecinctID = 0 or a.PrecinctID in (select HouseID from CRM_OperatorHouse WITH(NOLOCK) where OperatorCode = @UserID)) \r\n"+
                 condition + " order by a.TaskID desc";

            DataTable dtbl = new DataTable();
            ParameterList pList = new ParameterList();
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            DataSource.Query(sql, pList, dtbl);

            return dtbl;
        }

        /// <summary>
        /// Maps one result row to a BudgetPlanDTO. The row must carry every column read here except
        /// ReportFileData, because the DataRow indexer throws ArgumentException for an unknown
        /// column. The State column comes from the join to BPMInstTasks, which is why the query
        /// methods select t.State.
        /// </summary>
        public BudgetPlanDTO RowToObj(DataRow row)
        {
            BudgetPlanDTO obj = new BudgetPlanDTO();
            obj.BudgetTitle = PublicFuction.CNullToStr(row["BudgetTitle"]);
            obj.BudgetType = PublicFuction.CNullToInt(row["BudgetType"]);
            obj.BudgetTypeName = PublicFuction.CNullToStr(row["BudgetTypeName"]);
            // Keeps only the number from the stored department string: the prefix is removed and
            // the text before the first hyphen is converted, so prefix + '105-Sales' gives 105.
            obj.DepartmentID = PublicFuction.CNullToInt(PublicFuction.CNullToStr(row["DepartmentID"]).Replace("ObtelixOU://", "").Split('-')[0]);
            obj.Description = PublicFuction.CNullToStr(row["Description"]);
            obj.DepartmentName = PublicFuction.CNullToStr(row["DepartmentName"]);
            obj.HandleAccount = PublicFuction.CNullToStr(row["HandleAccount"]);
            obj.HandleUserID = PublicFuction.CNullToInt(row["HandleUserID"]);
            obj.HandleDate = PublicFuction.CNullToDate(row["HandleDate"]);
            obj.HandleUserID = PublicFuction.CNullToInt(row["HandleUserID"]);
            obj.HandleUserName = PublicFuction.CNullToStr(row["HandleUserName"]);
            obj.TaskID = PublicFuction.CNullToInt(row["TaskID"]);
            obj.DetailData = PublicFuction.CNullToStr(row["BudgetDetailData"]);
            // Trimmed before the switch so that padded values still match the three known states.
            // Any other state, such as Deleted, leaves ProcessStateName empty.
            obj.ProcessState = PublicFuction.CNullToStr(row["State"]).Trim();
            switch (obj.ProcessState)
            {
                case "Approved":
                    obj.ProcessStateName = "已批准"; break;
                case "Running":
                    obj.ProcessStateName = "处理中"; break;
                case "Rejected":
                    obj.ProcessStateName = "已拒绝"; break;

                default:
                    obj.ProcessStateName = "";
                    break;
            }
            obj.BudgetYear = PublicFuction.CNullToInt(row["BudgetYear"]);

            // ReportFileData is optional. It is read only when the result set has that column, so
            // rows from queries without it still map.
            if (row.Table.Columns.Contains("ReportFileData"))
                obj.ReportFileData = PublicFuction.CNullToStr(row["ReportFileData"]);
            return obj;
        }

        /// <summary>
        /// Deletes through the BPM_BudgetProcess_Delete procedure, with process type 0, for the
        /// given task. fromBPM chooses BPMDataSource over the class's own DataSource, so the same
        /// call can run on either connection. The procedure's ReturnCode is passed back as is.
        /// </summary>
        internal ReturnCode Delete(int taskID, bool fromBPM)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@process_type", SqlDbType.Int, 0, 0);
            pList.addParameter("@task_id", SqlDbType.Int, 0, taskID);
            if (fromBPM)
                return BPMDataSource.RunProc("BPM_BudgetProcess_Delete", pList);
            else
                return DataSource.RunProc("BPM_BudgetProcess_Delete", pList);
        }

        /// <summary>
        /// Loads the plan for one task together with its task State. The result is never null: when
        /// no row matches, a freshly constructed BudgetPlanDTO comes back, so callers must check
        /// its fields to tell a miss from a hit. fromBPM picks the connection as in Delete.
        /// </summary>
        internal BudgetPlanDTO QueryByTaskID(int taskID, bool fromBPM)
        {
            BudgetPlanDTO dto = new BudgetPlanDTO();

            StringBuilder strBld = new StringBuilder();
            strBld.Append("select a.*,t.State from " + DbName + "..Budget_BudgetPlan a WITH(NOLOCK)," + DbName + "..BPMInstTasks t WITH(NOLOCK)");
            strBld.Append("where a.TaskID = t.TaskID");
            // taskID is an int, so concatenating it puts only digits and an optional minus sign
            // into the SQL.
            strBld.Append(" And a.TaskID=" + taskID);
            strBld.Append(" order by a.TaskID desc");

            DataTable dtbl = new DataTable();
            if (fromBPM)
                BPMDataSource.Query(strBld.ToString(), null, dtbl);
            else
                DataSource.Query(strBld.ToString(), null, dtbl);

            if (dtbl.Rows.Count > 0)
                dto = this.RowToObj(dtbl.Rows[0]);
            return dto;
        }

        /// <summary>
        /// Returns the distinct task states of Budget_ExpenseReport rows with ReportType '7' that
        /// are linked through BudgetPlanID to the department's plans for the year, limited to
        /// Running tasks. Because the WHERE clause pins State to 'Running', the result has either
        /// no rows or one row holding 'Running'. The WHERE tests on s and t also make the left join
        /// act as an inner join, so plans without reports contribute nothing.
        /// </summary>
        public DataTable FindFlowStatusByDepartAndYear(string departID, string year, bool BPMStyle)
        {
            StringBuilder strBld = new StringBuilder();
            strBld.AppendLine("select distinct(t.State) from " + DbName + "..Budget_BudgetPlan a WITH(NOLOCK)");
            strBld.AppendLine("left join " + DbName + "..Budget_ExpenseReport s WITH(NOLOCK) on a.TaskID = s.BudgetPlanID " );
            strBld.AppendLine("inner join " + DbName + "..BPMInstTasks t WITH(NOLOCK) on s.TaskID = t.TaskID ");
            strBld.AppendLine("where t.State ='Running' and a.BudgetYear=@year ");
            // As in FindApprovedPlanByDepartAndYear, BPMStyle compares the full stored
            // DepartmentID; otherwise departID is wrapped as prefix + ID + '-%'. AppendLine puts
            // each fragment on its own line, so no leading spaces are needed.
            if (BPMStyle)
                strBld.AppendLine(" and a.DepartmentID =@departID");
            else
                strBld.AppendLine("and a.DepartmentID like 'ObtelixOU://'+@departID+'-%'");
            strBld.AppendLine("and s.ReportType='7'");

            ParameterList pList = new ParameterList();
            pList.addParameter("@departID", SqlDbType.VarChar, departID.Length, departID);
            pList.addParameter("@tableName", SqlDbType.VarChar, TableName.Length, TableName);
            pList.addParameter("@year", SqlDbType.Int, 0, year);

            DataTable dtbl = new DataTable();
            ReturnCode rc = DataSource.Query(strBld.ToString(), pList, dtbl);

            return dtbl;
        }

        /// <summary>
        /// Sets UnWork to isWork on every plan whose TaskID appears in ids. ids is a
        /// comma-separated list that dbo.f_splitstr splits in SQL into rows of column F1, so
        /// '12,15' updates tasks 12 and 15. A non-zero UnWork hides a plan from
        /// FindApprovedPlanByDepartAndYear. Ids with no matching plan change nothing.
        /// </summary>
        public void DoWork(string ids, int isWork)
        {
            try
            {
                ParameterList pList = new ParameterList();
                pList.addParameter("@ID", SqlDbType.VarChar, 0, ids);
                pList.addParameter("@UnWork", SqlDbType.Int, 0, isWork);
                string sqlCmdStr =
                    " update " + DbName + "..Budget_BudgetPlan  set UnWork=@UnWork where TaskID in "+
                    " ( select F1 from dbo.f_splitstr(@ID,',') ) \r\n" ;
                DataSource.Execute(sqlCmdStr, pList);
            }
            catch (Exception err)
            {
                // Rethrows as a plain Exception carrying only the message, so callers see neither
                // the original exception type nor its stack trace. The FR methods below handle
                // errors the same way.
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Returns the department's FR budget lines for the year as one string. Each record has 18
        /// ∝-separated fields (subject code, subject name, twelve monthly amounts, the total and
        /// three empty fields), and records are joined by §. Rows come from
        /// BPM_BudgetGetFRBudgetPlan, or from BPM_BudgetGetFR2BudgetPlan only if the first returns
        /// nothing. The result is an empty string when the FR link is off or both procedures return
        /// no rows.
        /// </summary>
        public string FindFRPlanByDepartAndYear(string departID, string year)
        {
            string returnstr = "";
            try
            {
                //是否对接FR
                int IsNeedtoFR = PublicFuction.CNullToInt(new SystemParamValue().getParamValue("30321508", "1"));
                // The FR lookup runs only when the system parameter read above converts to 1. For
                // any other value, the method returns an empty string without querying further.
                if (IsNeedtoFR == 1)
                {
                    string edition = "";
                    ParameterList pList = new ParameterList();
                    pList.addParameter("@BudgetDepartID", SqlDbType.VarChar, 0, departID);
                    pList.addParameter("@BudgetYear", SqlDbType.BigInt, 0, year);
                    DataTable dtbl = new DataTable();
                    // The edition is the first cell of the first row of BPM_BudgetGetFREdition,
                    // the same lookup FindFRPlanEdition makes. It stays empty when the procedure
                    // returns no rows and is passed on as @Edition either way.
                    DataSource.RunProc("BPM_BudgetGetFREdition", pList, dtbl);
                    if (dtbl.Rows.Count > 0)
                        edition = PublicFuction.CNullToStr(dtbl.Rows[0][0]);

                    string subStatment = "  select a.* from " + DbName + "..BPM_FR_预算明细表 a WITH(NOLOCK) inner join Wygl_Charge_UfidaSubject s with(nolock) on s.SubjectCode=a.科目代码 and s.OnYear=@year and (版本号=@Edition or @year<2022)  where a.填报年份=@year and a.DepartmentID = SUBSTRING(REPLACE(@departID,'ObtelixOU://',''),1,CHARINDEX('-',REPLACE(@departID,'ObtelixOU://',''))-1) order by s.ID";
                    string subStatment2 = " select a.* from " + DbName + "..BPM_FR_城市公司预算明细表 a WITH(NOLOCK) inner join Wygl_Charge_UfidaSubject s with(nolock) on s.SubjectCode=a.科目代码 and s.OnYear=@year and (版本号=@Edition or @year<2022)   where a.填报年份=@year and a.DepartmentID = SUBSTRING(REPLACE(@departID,'ObtelixOU://',''),1,CHARINDEX('-',REPLACE(@departID,'ObtelixOU://',''))-1) order by s.ID";
                    ParameterList pList2 = new ParameterList();
                    pList2.addParameter("@departID", SqlDbType.VarChar, departID.Length, departID);
                    pList2.addParameter("@year", SqlDbType.Int, 0, year);
                    pList2.addParameter("@Edition", SqlDbType.VarChar, 0, edition);
                    DataTable dtbl2 = new DataTable();
                    StringBuilder strB = new StringBuilder();
                    DataSource.RunProc("BPM_BudgetGetFRBudgetPlan", pList2, dtbl2);
                    if (dtbl2.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtbl2.Rows.Count; i++)
                        {
                            strB.Append(dtbl2.Rows[i]["科目代码"]).Append("∝");
                            strB.Append(dtbl2.Rows[i]["科目名称"]).Append("∝");
                            // Each amount is cut, not rounded, to two decimals: multiplying by
                            // 100, casting to long and dividing by 100d turns 1234.567 into
                            // 1234.56 and -1234.567 into -1234.56. The result is appended as a
                            // double.
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["JanMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["FebMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["MarMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["AprMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["MayMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["JunMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["JulMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["AugMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["SepMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["OctMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["NovMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["DecMoney"]) * 100) / 100d).Append("∝");
                            strB.Append((long)(PublicFuction.CNullToDec(dtbl2.Rows[i]["预算合计"]) * 100) / 100d).Append("∝");
                            // These three empty fields bring each record to 18 fields. The last
                            // one ends with § instead of ∝, so a record reads like
                            // 'code∝name∝…∝total∝∝∝§'.
                            strB.Append("").Append("∝");
                            strB.Append("").Append("∝");
                            strB.Append("").Append("§");
                        }
                        // Drops the final § so the string does not end in an empty record. This
                        // branch is only reached with at least one row, so there is always a
                        // character to remove.
                        strB.Remove(strB.Length - 1, 1);
                        returnstr = strB.ToString();
                    } else
                    {
                        // Fallback source, used only when the first procedure returns no rows. It
                        // takes the same parameters and produces the same record layout.
                        ParameterList pList3 = new ParameterList();
                        pList3.addParameter("@departID", SqlDbType.VarChar, departID.Length, departID);
                        pList3.addParameter("@year", SqlDbType.Int, 0, year);
                        pList3.addParameter("@Edition", SqlDbType.VarChar, 0, edition);
                        DataTable dtbl3 = new DataTable();
                        DataSource.RunProc("BPM_BudgetGetFR2BudgetPlan", pList3, dtbl3);
                        if (dtbl3.Rows.Count > 0)
                        {
                            for (int i = 0; i < dtbl3.Rows.Count; i++)
                            {
                                strB.Append(dtbl3.Rows[i]["科目代码"]).Append("∝");
                                strB.Append(dtbl3.Rows[i]["科目名称"]).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["JanMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["FebMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["MarMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["AprMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["MayMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["JunMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["JulMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["AugMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["SepMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["OctMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["NovMoney"]) * 100) / 100d).Append("∝");
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["DecMoney"]) * 100) / 100d).Append("∝");
                                // The fallback procedure names its total column SumMoney. That is
                                // the only difference in how its records are built.
                                strB.Append((long)(PublicFuction.CNullToDec(dtbl3.Rows[i]["SumMoney"]) * 100) / 100d).Append("∝");
                                strB.Append("").Append("∝");
                                strB.Append("").Append("∝");
                                strB.Append("").Append("§");
                            }
                            strB.Remove(strB.Length - 1, 1);
                            returnstr = strB.ToString();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            return returnstr;

        }

        /// <summary>
        /// For each row from BPM_BudgetAdjustForFR, compares the twelve previous monthly amounts
        /// (M1MoneyPre to M12MoneyPre) with the current ones (JanMoney to DecMoney) and emits one
        /// record per month that differs. Each record is the month number, SubjectCode,
        /// AncestorName, previous amount, change and new amount, each followed by ∝, then §. A
        /// result with no changed month yields an empty string.
        /// </summary>
        public string FindFRPlanAdjust(long BudgetPlanID, long RejectFlag)
        {
            string returnstr = "";
            try
            {
                ParameterList pList = new ParameterList();
                pList.addParameter("@BudgetPlanID", SqlDbType.BigInt, 0, BudgetPlanID);
                pList.addParameter("@RejectFlag", SqlDbType.BigInt, 0, RejectFlag);
                DataTable dtbl = new DataTable();
                StringBuilder strB = new StringBuilder();
                DataSource.RunProc("BPM_BudgetAdjustForFR", pList, dtbl);
                if (dtbl.Rows.Count > 0)
                {
                    for (int i = 0; i < dtbl.Rows.Count; i++)
                    {
                        DataRow dr = dtbl.Rows[i];
                        // Previous amounts are used exactly as read, without the two-decimal cut
                        // applied to the current amounts below.
                        decimal M1MoneyPre = PublicFuction.CNullToDec(dr["M1MoneyPre"]);
                        decimal M2MoneyPre = PublicFuction.CNullToDec(dr["M2MoneyPre"]);
                        decimal M3MoneyPre = PublicFuction.CNullToDec(dr["M3MoneyPre"]);
                        decimal M4MoneyPre = PublicFuction.CNullToDec(dr["M4MoneyPre"]);
                        decimal M5MoneyPre = PublicFuction.CNullToDec(dr["M5MoneyPre"]);
                        decimal M6MoneyPre = PublicFuction.CNullToDec(dr["M6MoneyPre"]);
                        decimal M7MoneyPre = PublicFuction.CNullToDec(dr["M7MoneyPre"]);
                        decimal M8MoneyPre = PublicFuction.CNullToDec(dr["M8MoneyPre"]);
                        decimal M9MoneyPre = PublicFuction.CNullToDec(dr["M9MoneyPre"]);
                        decimal M10MoneyPre = PublicFuction.CNullToDec(dr["M10MoneyPre"]);
                        decimal M11MoneyPre = PublicFuction.CNullToDec(dr["M11MoneyPre"]);
                        decimal M12MoneyPre = PublicFuction.CNullToDec(dr["M12MoneyPre"]);

                        // Current amounts are cut to two decimals and converted back to decimal,
                        // so the comparison and the change are both computed in decimal. For
                        // example, JanMoney 150.259 becomes 150.25.
                        decimal M1Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["JanMoney"]) * 100) / 100d);
                        decimal M2Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["FebMoney"]) * 100) / 100d);
                        decimal M3Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["MarMoney"]) * 100) / 100d);
                        decimal M4Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["AprMoney"]) * 100) / 100d);
                        decimal M5Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["MayMoney"]) * 100) / 100d);
                        decimal M6Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["JunMoney"]) * 100) / 100d);
                        decimal M7Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["JulMoney"]) * 100) / 100d);
                        decimal M8Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["AugMoney"]) * 100) / 100d);
                        decimal M9Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["SepMoney"]) * 100) / 100d);
                        decimal M10Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["OctMoney"]) * 100) / 100d);
                        decimal M11Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["NovMoney"]) * 100) / 100d);
                        decimal M12Money = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dr["DecMoney"]) * 100) / 100d);

                        // Records only changed months. With M1MoneyPre 100 and JanMoney 150.259,
                        // the record holds month 1, the code, the name, previous 100, change 50.25
                        // and new 150.25. The change is new minus previous, so a reduction comes
                        // out negative.
                        if (M1MoneyPre != M1Money)
                        {
                            strB.Append("1").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M1MoneyPre.ToString()).Append("∝");
                            strB.Append((M1Money - M1MoneyPre).ToString()).Append("∝");
                            strB.Append(M1Money.ToString()).Append("∝");
                            // Each record ends with ∝ before §, so splitting a record on ∝ leaves
                            // an empty last field.
                            strB.Append("§");
                        }
                        if (M2MoneyPre != M2Money)
                        {
                            strB.Append("2").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M2MoneyPre.ToString()).Append("∝");
                            strB.Append((M2Money - M2MoneyPre).ToString()).Append("∝");
                            strB.Append(M2Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M3MoneyPre != M3Money)
                        {
                            strB.Append("3").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M3MoneyPre.ToString()).Append("∝");
                            strB.Append((M3Money - M3MoneyPre).ToString()).Append("∝");
                            strB.Append(M3Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M4MoneyPre != M4Money)
                        {
                            strB.Append("4").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M4MoneyPre.ToString()).Append("∝");
                            strB.Append((M4Money - M4MoneyPre).ToString()).Append("∝");
                            strB.Append(M4Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M5MoneyPre != M5Money)
                        {
                            strB.Append("5").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M5MoneyPre.ToString()).Append("∝");
                            strB.Append((M5Money - M5MoneyPre).ToString()).Append("∝");
                            strB.Append(M5Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M6MoneyPre != M6Money)
                        {
                            strB.Append("6").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M6MoneyPre.ToString()).Append("∝");
                            strB.Append((M6Money - M6MoneyPre).ToString()).Append("∝");
                            strB.Append(M6Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M7MoneyPre != M7Money)
                        {
                            strB.Append("7").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M7MoneyPre.ToString()).Append("∝");
                            strB.Append((M7Money - M7MoneyPre).ToString()).Append("∝");
                            strB.Append(M7Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M8MoneyPre != M8Money)
                        {
                            strB.Append("8").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M8MoneyPre.ToString()).Append("∝");
                            strB.Append((M8Money - M8MoneyPre).ToString()).Append("∝");
                            strB.Append(M8Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M9MoneyPre != M9Money)
                        {
                            strB.Append("9").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M9MoneyPre.ToString()).Append("∝");
                            strB.Append((M9Money - M9MoneyPre).ToString()).Append("∝");
                            strB.Append(M9Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M10MoneyPre != M10Money)
                        {
                            strB.Append("10").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M10MoneyPre.ToString()).Append("∝");
                            strB.Append((M10Money - M10MoneyPre).ToString()).Append("∝");
                            strB.Append(M10Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M11MoneyPre != M11Money)
                        {
                            strB.Append("11").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M11MoneyPre.ToString()).Append("∝");
                            strB.Append((M11Money - M11MoneyPre).ToString()).Append("∝");
                            strB.Append(M11Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                        if (M12MoneyPre != M12Money)
                        {
                            strB.Append("12").Append("∝");
                            strB.Append(dr["SubjectCode"]).Append("∝");
                            strB.Append(dr["AncestorName"]).Append("∝");
                            strB.Append(M12MoneyPre.ToString()).Append("∝");
                            strB.Append((M12Money - M12MoneyPre).ToString()).Append("∝");
                            strB.Append(M12Money.ToString()).Append("∝");
                            strB.Append("§");
                        }
                    }
                    // Trims the final § only when at least one month differed; with rows but no
                    // changes, the result stays empty.
                    if (strB.Length > 0)
                    {
                        strB.Remove(strB.Length - 1, 1);
                        returnstr = strB.ToString();
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            return returnstr;

        }


        /// <summary>
        /// Returns the two values in columns 0 and 1 of the first row of BPM_BudgetIncomeForFR,
        /// each cut to two decimals and joined by §, for example '1200.5§300'. It returns an empty
        /// string when the procedure gives no rows.
        /// </summary>
        public string FindFRPlanIncome(string departID, long year)
        {
            string returnstr = "";
            try
            {
                ParameterList pList = new ParameterList();
                pList.addParameter("@BudgetDepartID", SqlDbType.VarChar, 0, departID);
                pList.addParameter("@BudgetYear", SqlDbType.BigInt, 0, year);
                DataTable dtbl = new DataTable();
                DataSource.RunProc("BPM_BudgetIncomeForFR", pList, dtbl);
                if (dtbl.Rows.Count > 0)
                {
                    string B121income = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dtbl.Rows[0][0]) * 100) / 100d).ToString();
                    string B122income = PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dtbl.Rows[0][1]) * 100) / 100d).ToString();
                    returnstr = B121income + "§" + B122income;
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            return returnstr;

        }

        public string FindFRPlanEdition(string departID, long year)
        {
            string returnstr = "";
            try
            {
                ParameterList pList = new ParameterList();
                pList.addParameter("@BudgetDepartID", SqlDbType.VarChar, 0, departID);
                pList.addParameter("@BudgetYear", SqlDbType.BigInt, 0, year);
                DataTable dtbl = new DataTable();
                DataSource.RunProc("BPM_BudgetGetFREdition", pList, dtbl);
                if (dtbl.Rows.Count > 0)
                {
                    returnstr = PublicFuction.CNullToStr(dtbl.Rows[0][0]);
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            return returnstr;

        }


        /// <summary>
        /// Looks up one plan's edition data through BPM_BudgetGetPlanEdition and returns eight
        /// §-separated values from the first row: columns 0 to 4 as text and columns 5 to 7 as
        /// amounts cut to two decimals. budgetID is sent as a BigInt parameter. An empty string
        /// means no row; a row with fewer than eight columns makes the indexer throw, and that is
        /// rethrown below.
        /// </summary>
        public string FindPlanEdition(string budgetID)
        {
            string returnstr = "";
            try
            {
                ParameterList pList = new ParameterList();
                pList.addParameter("@BudgetPlanID", SqlDbType.BigInt, 0, budgetID);
                DataTable dtbl = new DataTable();
                DataSource.RunProc("BPM_BudgetGetPlanEdition", pList, dtbl);
                if (dtbl.Rows.Count > 0)
                {
                    returnstr = PublicFuction.CNullToStr(dtbl.Rows[0][0]) + "§" + PublicFuction.CNullToStr(dtbl.Rows[0][1]) + "§" + PublicFuction.CNullToStr(dtbl.Rows[0][2]) + "§" + PublicFuction.CNullToStr(dtbl.Rows[0][3]) + "§" + PublicFuction.CNullToStr(dtbl.Rows[0][4]) + "§" + PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dtbl.Rows[0][5]) * 100) / 100d).ToString() + "§" + PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dtbl.Rows[0][6]) * 100) / 100d).ToString() + "§" + PublicFuction.CNullToDec((long)(PublicFuction.CNullToDec(dtbl.Rows[0][7]) * 100) / 100d).ToString();
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            return returnstr;

        }

        /// <summary>
        /// Passes the task and status to BPM_BudgetUpdateFRStatus. Any exception from building the
        /// parameters or running the procedure is caught and discarded, so the method returns
        /// normally whether or not the update happened.
        /// </summary>
        public void UpdateFRStatus(string TaskID, int Status)
        {
            try
            {
                ParameterList pList = new ParameterList();
                pList.addParameter("@TaskID", SqlDbType.BigInt, 0, TaskID);
                pList.addParameter("@Status", SqlDbType.Int, 0, Status);
                DataSource.RunProc("BPM_BudgetUpdateFRStatus", pList);
            }
            catch (Exception)
            {
                
            }


        }

    }
}
