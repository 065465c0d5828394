/*
 * Sends a string body by HTTP POST and returns either the response text or a message. No exception
 * leaves the method, so callers must tell a reply from an error by its content.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace BudgetManageLib
{
    /// <summary>
    /// HTTP访问类
    /// </summary>
    public class DoPostHttp
    {
        public static string DoHttpPost(string json, string url)
        {
            string result = "";

            // Encodes the body as UTF-8 first so ContentLength is the byte count rather than the
            // character count.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentLength = bytes.Length;
                // The body is labelled text/xml whatever the json string contains.
                req.ContentType = "text/xml";

                using (Stream requestStream = req.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // A non-OK status that did not throw yields a "POST failed" message instead of
                    // the body.
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        result = String.Format("POST failed. Received HTTP {0}", resp.StatusCode);
                    }
                    else
                    {
                        //这里用StreamReader来读取HttpWebResponse返回的信息
                        Stream stream = resp.GetResponseStream();
                        StreamReader sr = new StreamReader(stream);
                        result = sr.ReadToEnd();
                        sr.Close();
                        stream.Close();
                    }
                    resp.Close();
                }
            }
            catch (WebException we)
            {
                // HttpWebRequest throws WebException for error statuses such as 4xx and 5xx; any
                // attached response is closed and the exception message becomes the result.
                if (we.Response != null) we.Response.Close();
                result = we.Message;
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }

            return result;
        }
    }
}
