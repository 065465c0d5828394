/*
 * Reports a finished approval step of a purchasing workflow to an external service over HTTP.
 * SendBPMStep fills a BPMStepInfoEntity in a fixed order: first the constant service fields, then
 * the purchase numbers found by task ID (GetCGInfo), then the step details and the handler's user
 * name (GetStepInfo). GetPostUrl then builds a query string and an MD5 signature over the same
 * values. The built URL and each send result are written to the operation log table through
 * AddLog, and exceptions inside SendBPMStep are caught and logged.
 */
using System;
using System.Text;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.Utility;
using System.Data;
using System.Security.Cryptography;
using COSystemLib.Netpost;
using COSystemLib.BPMWorkFlow;
namespace BudgetManageLib
{
    /// <summary>
    /// 发送步骤信息
    /// </summary>
    public class SendBPMStepInfo
    {
        /// <summary>
        /// type does three things: it picks the log label here, it picks the source table in
        /// GetCGInfo, and it is sent as cgType, where the value 1 adds orderSn to the request.
        /// </summary>
        public static void SendBPMStep(BPMStepInfoEntity entity, long taskID, string stepID,int type)
        {
            // Declared before the try so the catch log can show a response already received, or an
            // empty string if the post itself failed.
            string result=string.Empty;
            string judStr="采购审批流程";
            if (type == 1) 
            {
                judStr="采购报销审批流程";
            }

            try
            {
                entity.service = "cg_order";
                entity.app_id = "1234";
                entity.cgType = type.ToString();
                // These calls must run before GetPostUrl, which reads every field they set; cgType
                // must already be set because it decides whether orderSn is sent and signed.
                GetCGInfo(entity, taskID, type);
                GetStepInfo(entity, stepID);

                string url = GetPostUrl(entity);
                // The whole request travels in the URL's query string, and the body argument is
                // empty.
                result = DoPostHttp.DoHttpPost("", url);
                string msg = string.Format("{2}TaskID={0} 步骤信息发送结果：{1}", taskID, result, judStr);
                AddLog(msg);
            }
            catch(Exception e)
            {
                string msg = string.Format("{3}TaskID={0} 步骤信息发送结果:{1},{2}", taskID, result, e.Message,judStr);
                AddLog(msg);
            }
           
        }

        /// <summary>
        /// 获取采购信息
        /// </summary>
        public static void GetCGInfo(BPMStepInfoEntity entity, long taskID, int type) 
        {
            string sql=string.Empty;
            // For type 0 the query returns a constant 0 as OrderSn, so both queries yield the same
            // two columns; any other type reads the expense report.
            if (type == 0)
            {
                sql = "SELECT CGStrNo AS CGSn,0 as OrderSn FROM " + BPMDBSetting.DBNameSql + "BPM_采购审批单 where TaskID=@TaskID";
            }
            else 
            {
                sql = "SELECT CGSn,OrderSn FROM " + BPMDBSetting.DBNameSql + "Budget_ExpenseReport where TaskID=@TaskID";            
            }
            DataTable dt=new DataTable();
            ParameterList parameterList=new ParameterList();
            parameterList.addParameter("@TaskID",SqlDbType.BigInt,0,taskID);
            DataSource.Query(sql, parameterList, dt);
            // If no row matches, cgSn and orderSn keep whatever values the entity already held.
            if (dt != null) 
            {
                if (dt.Rows.Count > 0)
                {
                    entity.cgSn = PublicFuction.CNullToInt64(dt.Rows[0]["CGSn"]);
                    entity.orderSn = PublicFuction.CNullToInt64(dt.Rows[0]["OrderSn"]);
                }
            }
        }


        /// <summary>
        /// 获取审批步骤信息
        /// </summary>
        public static void GetStepInfo(BPMStepInfoEntity entity,string stepID)
        {
            // Only the first returned row is read, and stepID is converted with CNullToInt before
            // the lookup.
            DataTable dt = BPMUtility.FindStep(PublicFuction.CNullToInt(stepID));
            string action=string.Empty;
            if (dt != null) 
            {
                entity.varStep = PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]);
                entity.varName = GetHandlerUserName(PublicFuction.CNullToStr(dt.Rows[0]["HandlerAccount"]));
                action = PublicFuction.CNullToStr(dt.Rows[0]["SelAction"]);
                entity.varDesc = PublicFuction.CNullToStr(dt.Rows[0]["Comments"]);
                // The finish time is sent as a fourteen-digit timestamp, ordered from year down to
                // seconds.
                entity.varDate = PublicFuction.CNullToDate(dt.Rows[0]["FinishAt"]).ToString("yyyyMMddHHmmss");
                // varStatus is "1" only when SelAction equals "同意" exactly; any other action,
                // including an empty one, gives "0".
                if (!action.Equals("同意")) 
                {
                    entity.varStatus = "0";
                }
                else {
                    entity.varStatus = "1";                
                }
            }
        }

        /// <summary>
        /// 获取处理人名称
        /// </summary>
        public static string GetHandlerUserName(string account) 
        {
            string result=string.Empty;
            string sql=string.Empty;
            sql = "SELECT * FROM dbo.System_Users WHERE Account=@Account";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@Account", SqlDbType.VarChar, 0, account);
            DataTable dt = new DataTable();
            DataSource.Query(sql, parameterList, dt);
            // An account with no matching user yields an empty name.
            if (dt != null && dt.Rows.Count > 0) 
            {
                result=PublicFuction.CNullToStr(dt.Rows[0]["UserName"]);
            }
            return result;
        }


        /// <summary>
        /// 获取发送地址
        /// </summary>
        public static string GetPostUrl(BPMStepInfoEntity entity) 
        {
            string url = string.Empty;
            // Keys are appended in alphabetical order, and orderSn is added only when cgType is
            // "1".
            url += "app_id=" + entity.app_id;
            url += "&cgSn=" + entity.cgSn;
            url += "&cgType=" + entity.cgType;
            if (entity.cgType.Equals("1")) 
            {
                url += "&orderSn=" + entity.orderSn;            
            }
            url += "&service=" + entity.service;
            url += "&sucStatus=" + entity.sucStatus;
            url += "&varDate=" + entity.varDate;
            // The text fields are URL-encoded here but enter the signature string unencoded.
            url += "&varDesc=" + System.Web.HttpUtility.UrlEncode(entity.varDesc);
            url += "&varName=" + System.Web.HttpUtility.UrlEncode(entity.varName);
            url += "&varStatus=" + entity.varStatus;
            url += "&varStep=" + System.Web.HttpUtility.UrlEncode(entity.varStep);

            SystemParamValue spv = new SystemParamValue();
            // The post address and the value used as privateKey both come from system parameters
            // under the same code, at indexes 2 and 3.
            string postUrl = spv.getParamValue("30320001", "2").ToString();
            string privateKey = spv.getParamValue("30320001", "3").ToString();

            // The values are concatenated in the same order as the query but without keys or
            // separators, and privateKey is appended last. The signature therefore depends on each
            // value and on that exact order.
            string toSign = string.Empty;
            toSign += entity.app_id ;
            toSign += entity.cgSn ;
            toSign += entity.cgType;
            if (entity.cgType.Equals("1")) 
            {
                toSign += entity.orderSn ;
            }
            toSign += entity.service;
            // sucStatus is never assigned in this class, so it carries whatever the caller put in
            // the entity.
            toSign += entity.sucStatus;
            toSign += entity.varDate;
            toSign += entity.varDesc;
            toSign += entity.varName;
            toSign += entity.varStatus;
            toSign += entity.varStep;
            toSign += privateKey;
            postUrl += "?" + url + "&sign=" + Sign(toSign, "utf-8");


            string msg = string.Format("步骤信息发送URL:{0}", postUrl);
            AddLog(msg);
            return postUrl;
        }

        
        /// <summary>
        /// md5签名
        /// </summary>
        public static string Sign(string prestr, string _input_charset)
        {
            StringBuilder sb = new StringBuilder(32);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] t = md5.ComputeHash(Encoding.GetEncoding(_input_charset).GetBytes(prestr));
            for (int i = 0; i < t.Length; i++)
            {
                // Each hash byte becomes two lowercase hex digits; PadLeft turns byte 0x0A into
                // "0a" rather than "a", so MD5's 16 bytes give 32 characters.
                sb.Append(t[i].ToString("x").PadLeft(2, '0'));
            }

            return sb.ToString();
        }


        private static void AddLog(string msg)
        {
            // Each entry records the current user's ID and the server time, with an empty IP and
            // TypeID 0. Summary is passed as a 500-length varchar.
            string sql = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            parameterList.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, parameterList);
        }
    }
}
