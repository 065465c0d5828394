// Stand-in for COSystemLib.BPMWorkFlow of the BPM platform's framework (COSystemLib), which is not here:
// the base of the workflow plug-ins as the BPM engine sets it up for a call, the form entities,
// and the engine's lookups on its own tables (BPMInstTasks, BPMInstProcSteps).
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Xml;
using COSystemLib.Base;

namespace COSystemLib.BPMWorkFlow.Enums
{
    public enum BPMActionType
    {
        None,
        Complete
    }
}

namespace COSystemLib.BPMWorkFlow
{
    using COSystemLib.BPMWorkFlow.Enums;

    public class NSBPMException : Exception
    {
        public NSBPMException(string message) : base(message) { }
    }

    public class NSBPMEntityBase
    {
        public int TaskID { get; set; }

        /// <summary>Each column of the row into the same-named property, converted to the property's type.</summary>
        public void FillPropertyValueAuto<T>(DataRow row, T obj)
        {
            foreach (DataColumn column in row.Table.Columns)
            {
                PropertyInfo property = typeof(T).GetProperty(column.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite || row.IsNull(column)) continue;
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                object value = row[column];
                if (type == typeof(int)) value = PublicFuction.CNullToInt(value);
                else if (type == typeof(long)) value = PublicFuction.CNullToInt64(value);
                else if (type == typeof(decimal)) value = PublicFuction.CNullToDec(value);
                else if (type == typeof(DateTime)) value = PublicFuction.CNullToDate(value);
                else if (type == typeof(string)) value = PublicFuction.CNullToStr(value);
                else value = Convert.ChangeType(value, type);
                property.SetValue(obj, value, null);
            }
        }
    }

    public class NSBPMDetailEntityBase
    {
        public int TaskID { get; set; }
        public int TermID { get; set; }
    }

    /// <summary>A page of entities, one per row of the table.</summary>
    public class NSList<T> : List<T> where T : NSBPMEntityBase, new()
    {
        public NSList(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                T item = new T();
                item.FillPropertyValueAuto(row, item);
                Add(item);
            }
        }

        public int RecodeCount { get; set; }
    }

    /// <summary>The base of a workflow plug-in; the engine sets the step and action before it calls a hook.</summary>
    public class CustomBPMHandler
    {
        protected int taskID;
        protected string processName;
        private string stepName;

        public CustomBPMHandler() { }

        public CustomBPMHandler(int taskid)
        {
            taskID = taskid;
        }

        public CustomBPMHandler(int taskid, string processName) : this(taskid)
        {
            this.processName = processName;
        }

        public int TaskID { get { return taskID; } }
        public int StepID { get; set; }
        public bool FromBPM { get; set; }
        public BPMActionType ActionType { get; set; }

        public string StepName
        {
            get { return stepName ?? (StepID > 0 ? GetStepName(StepID) : ""); }
            set { stepName = value; }
        }

        protected string GetStepName(int stepID)
        {
            return BPMUtility.GetStepName(stepID);
        }

        protected string[] GetStepNames(int[] stepIDs)
        {
            return Array.ConvertAll(stepIDs ?? new int[0], GetStepName);
        }

        protected DataTable GetLastHumanStep(bool fromBPM)
        {
            return BPMUtility.Steps("top 1 * from BPMInstProcSteps where TaskID=@TaskID and HumanStep=1 order by StepID desc", taskID);
        }

        public virtual string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved) { return ""; }
        public virtual string Approved() { return ""; }
        public virtual string StepApproved(int stepid) { return ""; }
        public virtual bool BeforeStepApproved(bool isBatchApproved, string Method, XmlDocument doc) { return true; }
        public virtual string Reject(bool fromBPM) { return ""; }
        public virtual string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs) { return ""; }
        public virtual bool BeforeRecedeBack(int fromStepID, int[] toStepIDs) { return true; }
        public virtual string RecedeRestart(bool fromBPM) { return ""; }
        public virtual string PickBackRestart(bool fromBPM) { return ""; }
        public virtual string Jump(bool fromBPM, int[] fromStepIds, string toStepName) { return ""; }
        public virtual bool BeforeJump(bool fromBPM, int[] fromStepIds, string toStepName) { return true; }
        public virtual string Continue(bool fromBPM) { return ""; }
        public virtual bool BeforeContinue(bool fromBPM) { return true; }
        public virtual string Abort(bool fromBPM) { return ""; }
        public virtual bool BeforeDelete(bool fromBPM) { return true; }
        public virtual string TaskDelete(bool fromBPM) { return ""; }
        public virtual string TaskDestroy(bool fromBPM) { return ""; }
    }

    /// <summary>Where the BPM engine keeps its database.</summary>
    public class BPMDBSetting
    {
        public static string DBName = "BPMDB";

        public static string DBNameSql
        {
            get { return DBName + ".."; }
        }
    }

    /// <summary>The engine's lookups on its task and step tables.</summary>
    public class BPMUtility
    {
        public static string BPMDBConnectionString
        {
            get { return DataSource.ConnectionString; }
        }

        public static string GetDbName(bool fromBPM)
        {
            return BPMDBSetting.DBName;
        }

        public static DataTable FindTask(int taskID)
        {
            return Steps("* from BPMInstTasks where TaskID=@TaskID", taskID);
        }

        public static DataTable FindStep(int stepID)
        {
            return Steps("* from BPMInstProcSteps where StepID=@TaskID", stepID);
        }

        public static string GetStepName(int stepID)
        {
            DataTable dt = FindStep(stepID);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]).Trim() : "";
        }

        public static string GetSelAction(int stepID)
        {
            DataTable dt = FindStep(stepID);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["SelAction"]).Trim() : "";
        }

        /// <summary>Row 0: the task's last step, its Memo the step's state; row 1: the last human step.</summary>
        public static DataTable GetLastStepAndLastHumanStep(bool fromBPM, int taskID)
        {
            DataTable dt = Steps("top 1 * from BPMInstProcSteps where TaskID=@TaskID order by StepID desc", taskID);
            dt.Merge(Steps("top 1 * from BPMInstProcSteps where TaskID=@TaskID and HumanStep=1 order by StepID desc", taskID));
            return dt;
        }

        internal static DataTable Steps(string query, int id)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@TaskID", SqlDbType.Int, 0, id);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query("select " + query, param, dt);
            if (rc.Code != 100) throw new NSBPMException(rc.Message);
            return dt;
        }
    }

    /// <summary>The database calls on the BPM user's connection: the same database here.</summary>
    public class BPMDataSource
    {
        public static ReturnCode Query(string sql, ParameterList param, DataTable result) { return DataSource.Query(sql, param, result); }
        public static ReturnCode Execute(string sql) { return DataSource.Execute(sql); }
        public static ReturnCode Execute(string sql, ParameterList param) { return DataSource.Execute(sql, param); }
        public static ReturnCode RunProc(string procName, ParameterList param) { return DataSource.RunProc(procName, param); }
    }
}
