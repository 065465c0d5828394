// Stand-in for COSystemLib.Ado of the BPM platform's framework (COSystemLib), which is not here:
// the signed-in user, the system parameters, the operation log and the view rights, on the platform's tables.
using System;
using System.Data;
using System.Web;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>The signed-in user, from the web request's Session.</summary>
    public class SystemUsers
    {
        public static long UserID
        {
            get { return PublicFuction.CNullToInt64(SessionValue("UserID")); }
        }

        public static string Account
        {
            get { return PublicFuction.CNullToStr(SessionValue("Account")); }
        }

        private static object SessionValue(string name)
        {
            HttpContext context = HttpContext.Current;
            return context == null || context.Session == null ? null : context.Session[name];
        }
    }

    /// <summary>A system parameter: System_ParamValue's ParamValue for the type and value id.</summary>
    public class SystemParamValue
    {
        public string getParamValue(string paramTypeID, string paramValueID)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@ParamTypeID", SqlDbType.VarChar, 50, paramTypeID);
            param.addParameter("@ParamValueID", SqlDbType.VarChar, 50, paramValueID);
            DataTable dt = new DataTable();
            DataSource.Query("select ParamValue from System_ParamValue where ParamTypeID=@ParamTypeID and ParamValueID=@ParamValueID", param, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
        }
    }

    public class SystemOperationLog
    {
        public void add(string summary)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            param.addParameter("@Summary", SqlDbType.VarChar, 500, summary);
            DataSource.Execute("insert into System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID) values(@UserID,@Summary,getdate(),'',0)", param);
        }
    }

    /// <summary>How much of a module's data a user may see; one value per meaning, under each name the callers use.</summary>
    public enum EViewRight
    {
        None = 0,
        NoView = 0,
        默认 = 0,
        Self = 1,
        OnlyPersonal = 1,
        自己 = 1,
        Department = 2,
        Dept = 2,
        SelfDepartment = 2,
        All = 3,
        ALL = 3
    }

    public class SystemRoleRight
    {
        /// <summary>The user's view right on a module, from System_UserViewRight; None where none is set.</summary>
        public EViewRight GetViewRight(long userID, string functionCode)
        {
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            param.addParameter("@FunctionCode", SqlDbType.VarChar, 50, functionCode);
            DataTable dt = new DataTable();
            DataSource.Query("select max(ViewRight) from System_UserViewRight where UserID=@UserID and FunctionCode=@FunctionCode", param, dt);
            return (EViewRight)(dt.Rows.Count > 0 ? PublicFuction.CNullToInt(dt.Rows[0][0]) : 0);
        }
    }
}
