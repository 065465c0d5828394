/*
 * Sends one approval step of a purchase or reimbursement workflow to an external service as a
 * signed query-string request, and records the outcome. SendBPMStep fills a BPMStepInfoEntity in a
 * fixed order: it sets the constant fields, then GetCGInfo adds the purchase numbers and
 * GetStepInfo adds the step details and handler name. Only then does GetPostUrl build the URL,
 * because it reads every field of that shared entity. The signature is an MD5 hex digest of the
 * raw field values plus a configured key. Every outcome, and the built URL, is written to the
 * operation log through AddLog.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using COSystemLib.Base;
using System.Security.Cryptography;
using System.Web;
/************************
 * 功能：BPM流程步骤信息发送
 * ***********************/
namespace BudgetManageLib
{
    public class SendBPMStepInfoNew
    {
        /// <summary>
        /// BPM流程步骤信息发送
        /// </summary>
        public static void SendBPMStep(BPMStepInfoEntity entity, long taskID, string stepID, int type) {
            // Stays empty when the request is never made, so an error log entry then shows a blank
            // result.
            string data = string.Empty;
            string i_name = "02.03.09 采购审批流程";
            // Only type 1 selects the reimbursement label; 0 or any other value keeps the approval
            // label.
            if (type == 1) {
                i_name = "02.03.10 采购报销审批流程";
            }
            string url;
            string msg;
            try {
                //获取传送内容
                entity.service = "cg_order";
                entity.app_id = "1234";
                // GetPostUrl compares this string with "1" to decide whether orderSn is sent and
                // signed.
                entity.cgType = type.ToString();
                // Both lookups must complete before GetPostUrl, because it reads the fields they
                // fill.
                GetCGInfo(entity, taskID, type);
                GetStepInfo(entity, stepID);
                //获取请求URL
                url=GetPostUrl(entity);
                //发送请求
                data = DoPostHttp.DoHttpPost("",url);
                msg = string.Format("{0}TaskID={1} 步骤信息发送结果：{2}",i_name,taskID, data);
                AddLog(msg);
           
            }
            catch (Exception ex)
            {
                // Database, lookup and HTTP exceptions all end here and are logged with the
                // exception text, not rethrown.
                msg = string.Format("{0}TaskID={1} 步骤信息发送结果:{2},{3}", i_name, taskID, data,ex.Message);
                AddLog(msg);
            }
          
        }

        /// <summary>
        /// 获取采购单信息
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="taskID"></param>
        public static void GetCGInfo(BPMStepInfoEntity entity, long taskID,int type) {
            string sql = string.Empty;
            // Type 0 reads the approval table with OrderSn fixed at 0; any other type reads the
            // expense report table.
            if (type == 0)
            {
                sql = "SELECT CGStrNo AS CGSn,0 as OrderSn FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPM_采购审批单 where TaskID=@TaskID";
            }
            else {
                sql = "SELECT CGSn,OrderSn FROM " + COSystemLib.BPMWorkFlow.BPMDBSetting.DBNameSql + "Budget_ExpenseReport where TaskID=@TaskID";
            }
            DataTable dt = new DataTable();
            ParameterList pList = new ParameterList();
            pList.addParameter("@TaskID", SqlDbType.BigInt,0,taskID);
           
            COSystemLib.DataSource.Query(sql, pList, dt);
            // With no matching row, cgSn and orderSn keep their previous values; only the first
            // row is used.
            if (dt != null) {
                if (dt.Rows.Count > 0) {
                   entity.cgSn=PublicFuction.CNullToInt64(dt.Rows[0]["CGSn"]);
                    entity.orderSn = PublicFuction.CNullToInt64(dt.Rows[0]["OrderSn"]);
                }
            }
        }
        /// <summary>
        /// 获取步骤信息
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="stepID"></param>
        public static void GetStepInfo(BPMStepInfoEntity entity,string stepID) {
            // stepID is converted to an integer with CNullToInt before the lookup.
            DataTable dt=  COSystemLib.BPMWorkFlow.BPMUtility.FindStep(PublicFuction.CNullToInt(stepID));
            string SelAction = string.Empty;
            if(dt!=null){
                // Only the first returned row is read.
                entity.varStep= PublicFuction.CNullToStr(dt.Rows[0]["NodeName"]);
                entity.varName = GetHandlerUserName(PublicFuction.CNullToStr(dt.Rows[0]["HandlerAccount"]));
                 SelAction= PublicFuction.CNullToStr(dt.Rows[0]["SelAction"]);
                 entity.varDesc = PublicFuction.CNullToStr(dt.Rows[0]["Comments"]);//备注
                 // Gives a 14-digit timestamp with no separators.
                 entity.varDate = PublicFuction.CNullToDate(dt.Rows[0]["FinishAt"]).ToString("yyyyMMddHHmmss");
                 // Status is "1" only when SelAction exactly equals "同意"; any other value,
                 // including empty, gives "0".
                 if (!SelAction.Equals("同意"))
                 {
                     entity.varStatus = "0";
                 }
                 else {
                     entity.varStatus = "1";
                 }

            }
        }

        /// <summary>
        /// 获取处理人姓名
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public static string GetHandlerUserName(string account) {
            string name = string.Empty;
            string sql=string.Empty;
            sql = "SELECT * FROM dbo.System_Users WHERE Account=@Account";


            ParameterList pList = new ParameterList();
            pList.addParameter("@Account", SqlDbType.VarChar,0, account);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sql, pList, dt);
            // Returns an empty string when no user has this account.
            if (dt != null && dt.Rows.Count > 0) {
                name = PublicFuction.CNullToStr(dt.Rows[0]["UserName"]);
            }

            return name;
        }
        /// <summary>
        /// 获取URL
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public static string GetPostUrl(BPMStepInfoEntity entity) {
            //签名字符串
            string md5Str = string.Empty;
            //参数字符串
            string postStr = string.Empty;
            // Names are appended in alphabetical order, and the signature below uses the same
            // order, so a change to one must be matched in the other.
            postStr += "app_id=" + entity.app_id;
            postStr += "&cgSn=" + entity.cgSn;
            postStr += "&cgType=" + entity.cgType;
            // orderSn is present only for cgType "1", both here and in the signature.
            if (entity.cgType.Equals("1")) {
                postStr += "&orderSn=" + entity.orderSn;
            }
           
            postStr += "&service=" + entity.service;
            postStr += "&sucStatus=" + entity.sucStatus;
            postStr += "&varDate=" + entity.varDate;
            // Free-text fields are URL-encoded in the query but signed in raw form below.
            postStr += "&varDesc=" + HttpUtility.UrlEncode(entity.varDesc);
            postStr += "&varName=" + HttpUtility.UrlEncode(entity.varName);
            postStr += "&varStatus=" + entity.varStatus;
            postStr += "&varStep=" + HttpUtility.UrlEncode(entity.varStep);
            //获取路径
            COSystemLib.Ado.SystemParamValue sysPv = new COSystemLib.Ado.SystemParamValue();
            // The endpoint and the signing key both come from system parameters rather than code.
            string url = sysPv.getParamValue("30320001", "2").ToString();
            string keyStr = sysPv.getParamValue("30320001", "3").ToString();
            //拼接传函参数
            md5Str += entity.app_id;
            md5Str += entity.cgSn;
            md5Str += entity.cgType;
            if (entity.cgType.Equals("1"))
            {
                md5Str += entity.orderSn;
            }
            md5Str += entity.service;
            md5Str += entity.sucStatus;
            md5Str += entity.varDate;
            md5Str += entity.varDesc;
            md5Str += entity.varName;
            md5Str += entity.varStatus;
            md5Str += entity.varStep;
            // The key goes last and is signed but never sent in the query.
            md5Str += keyStr;
            // The resulting sign is a 32-character lowercase hex string.
            url=url+ "?" + postStr + "&sign="+Sign(md5Str,"utf-8");
            string msg = string.Format("步骤信息发送URL:{0}",url);
            AddLog(msg);
            return url;
        }
        /// <summary>
        /// MD5签名
        /// </summary>
        /// <param name="prestr">待签名字符串</param>
        /// <param name="_input_charset">编码格式</param>
        /// <returns>签名结果</returns>
        public static string Sign(string prestr, string _input_charset)
        {
            StringBuilder sb = new StringBuilder(32);

            MD5 md5 = new MD5CryptoServiceProvider();

            // The charset name is resolved with Encoding.GetEncoding; callers here pass "utf-8".
            byte[] t = md5.ComputeHash(Encoding.GetEncoding(_input_charset).GetBytes(prestr));

            for (int i = 0; i < t.Length; i++)
            {
                // Format "x" gives a single digit for bytes below 16, for example 0x0A becomes
                // "a", so padding to "0a" keeps the digest at 32 characters.
                sb.Append(t[i].ToString("x").PadLeft(2, '0'));
            }

            return sb.ToString();
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="msg"></param>
        private static void AddLog(string msg)
        {
            // The timestamp comes from the database server's GETDATE; IP is left blank and TypeID
            // is 0.
            string sqlStr = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pList = new ParameterList();
            // The entry is attributed to COSystemLib.Ado.SystemUsers.UserID.
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            pList.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            COSystemLib.DataSource.Execute(sqlStr, pList);
        }
    }
}
