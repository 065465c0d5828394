/*
 * Looks up a workflow task's tendering data, signs it with an MD5 digest and posts it as JSON to
 * an endpoint held in system parameters. SendBPMStep runs the steps in order: GetTBInfo fills the
 * entity, GetPostUrl reads and logs the target, Sign hashes a query-style string of four flow
 * fields, and DoHttpPost sends the body and logs the reply. Each of these stages writes its own
 * row through AddLog, so one send leaves several log rows. GetHandlerUserName is a separate lookup
 * from account to user name.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    /// <summary>
    /// Holds the four flow fields that are both signed and serialized; the database lookup fills
    /// bizCode, flowInstance and flowType, so flowState has to come from the caller.
    /// </summary>
    public class Tb_BPMStepInfoEntity
    {
        public string bizCode { get; set; }
        public string flowInstance { get; set; }
        public string flowState { get; set; }
        public string flowType { get; set; }
        public string sign { get; set; }
    }

    public class Tb_SendBPMStepInfo
    {
        /// <summary>
        /// Any exception thrown inside the try is caught and logged, not rethrown, so the caller
        /// sees a failure only in the log table.
        /// </summary>
        public static void SendBPMStep(Tb_BPMStepInfoEntity entity, long taskID, string stepID, int type)
        {
            // Declared outside the try so the catch can log whatever reply had arrived; it is
            // still empty when the failure comes before the post.
            string responseVal = string.Empty;
            string contractStr = "流程";
            try
            {
                //给实体赋值
                GetTBInfo(entity, taskID);

                //调用接口URL
                string postUrl = GetPostUrl(entity);

                //拼接获取md5url
                string strUrl = string.Empty;
                // The signed text joins the raw values in the fixed order bizCode, flowInstance,
                // flowState, flowType, then a fixed suffix. The receiver must rebuild exactly this
                // text, so changing the order or the key names changes the digest. A null field is
                // concatenated as empty text.
                strUrl += "bizCode=" + entity.bizCode;
                strUrl += "&flowInstance=" + entity.flowInstance;
                strUrl += "&flowState=" + entity.flowState;
                strUrl += "&flowType=" + entity.flowType;
                strUrl += "&01234567890123456789012345678901";
                string md5 = Sign(strUrl, "utf-8");

                //拼接json，传给接口
                string jsonStr = "{\"bizCode\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(entity.bizCode) + "\",\"flowInstance\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(entity.flowInstance) + "\",\"flowState\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(entity.flowState) + "\",\"flowType\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(entity.flowType) + "\",\"sign\":\"" + md5 + "\"}";

                // The body escapes each value with JavaScriptStringEncode, but the digest was
                // taken over the unescaped values.
                responseVal = DoHttpPost(jsonStr, postUrl);
                // Logs the full JSON, sign included, next to the reply text.
                string msgLog = string.Format("{0}TaskID={1}, json信息：{2} 步骤信息发送结果：{3}", contractStr, taskID, jsonStr, responseVal);
                AddLog(msgLog);
            }
            catch (Exception ex)
            {
                string msgLog = string.Format("{0}TaskID={1} 步骤信息发送结果:{2},{3}", contractStr, taskID, responseVal, ex.Message);
                AddLog(msgLog);
            }
        }


        /// <summary>
        /// Sends the JSON as UTF-8 and returns the reply body, also read as UTF-8. A WebException,
        /// such as an error status, a timeout or a refused connection, is turned into its message
        /// and returned as the result, so callers get the error text in place of a body. Other
        /// exceptions propagate. Both outcomes are logged with the URL.
        /// </summary>
        public static string DoHttpPost(string json, string url)
        {
            string result = "";
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                byte[] bs = System.Text.Encoding.UTF8.GetBytes(json);
                // ContentLength is the byte count, not the character count; the two differ
                // whenever the JSON holds multibyte characters such as Chinese text.
                req.ContentLength = bs.Length;
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(bs, 0, bs.Length);
                    reqStream.Close();
                }

                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                {
                    Stream stream = resp.GetResponseStream();
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException wex)
            {
                // Closing the error response releases its connection before the message is
                // returned.
                if (wex.Response != null) wex.Response.Close();
                result = wex.Message;
            }
            string msgLog = string.Format("绿城招标接口:{0},{1}", url, result);
            AddLog(msgLog);
            return result;
        }

        /// <summary>
        /// Copies from the first matching row only. When no row matches, the entity keeps the
        /// values it already had. flowInstance becomes the TaskID as text, and the table name is
        /// prefixed with the configured database name.
        /// </summary>
        public static void GetTBInfo(Tb_BPMStepInfoEntity entity, long taskID)
        {
            string sql = string.Empty;
            sql = @"SELECT 自定义字段03_500 as bizCode,TaskID as flowInstance,TenderingType as flowType FROM " + BPMDBSetting.DBNameSql + "BPM_2018_流程表单步骤汇总表 where TaskID=@TaskID";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.BigInt, 0, taskID);
            DataSource.Query(sql, pl, dt);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    entity.flowType = dt.Rows[0]["flowType"].ToString();
                    entity.bizCode = dt.Rows[0]["bizCode"].ToString();
                    entity.flowInstance = dt.Rows[0]["flowInstance"].ToString();
                }
            }
        }

        /// <summary>
        /// Returns UserName from the first row for the account, or an empty string when no user
        /// matches.
        /// </summary>
        public static string GetHandlerUserName(string account)
        {
            string userName = string.Empty;
            string sql = string.Empty;
            sql = "SELECT * FROM dbo.System_Users WHERE Account=@Account";
            ParameterList pl = new ParameterList();
            pl.addParameter("@Account", SqlDbType.VarChar, 0, account);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                userName = PublicFuction.CNullToStr(dt.Rows[0]["UserName"]);
            }
            return userName;
        }


        public static string GetPostUrl(Tb_BPMStepInfoEntity entity)
        {
            SystemParamValue spv = new SystemParamValue();
            string postUrl = spv.getParamValue("30320001", "9").ToString();
            string msgLog = string.Format("步骤信息发送URL:{0}", postUrl);
            AddLog(msgLog);
            return postUrl;
        }

        /// <summary>
        /// Encodes the text with the named charset, hashes it, and writes each of the 16 digest
        /// bytes as two lowercase hex digits, giving 32 characters. For example, byte 0x0A formats
        /// as "a" and is padded to "0a". The charset name must be one that Encoding.GetEncoding
        /// accepts.
        /// </summary>
        public static string Sign(string prestr, string _input_charset)
        {
            StringBuilder sb = new StringBuilder(32);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] t = md5.ComputeHash(Encoding.GetEncoding(_input_charset).GetBytes(prestr));
            for (int i = 0; i < t.Length; i++)
            {
                sb.Append(t[i].ToString("x").PadLeft(2, '0'));
            }
            return sb.ToString();
        }


        /// <summary>
        /// Inserts one operation-log row with the current user's ID, the database server's GETDATE
        /// time, an empty IP and type 0. Errors here are not caught locally, so a logging failure
        /// inside SendBPMStep's catch escapes to the caller.
        /// </summary>
        private static void AddLog(string msg)
        {
            string sqlLog = @"INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList plLog = new ParameterList();
            plLog.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            plLog.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sqlLog, plLog);
        }
    }
}
