using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace NorvoRo.Common
{
    /// <summary>
    /// CRM接口调用
    /// </summary>
    public class CrmApi
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CrmApi));

        /// <summary>
        /// CRM接口地址
        /// </summary>
        private readonly string apiUrl = ConfigurationManager.AppSettings["CrmApiUrl"].ToStringEx().TrimEnd('/');

        /// <summary>
        /// 获取CRM令牌（请求用户）
        /// </summary>
        /// <returns>access_token，失败返回空字符串</returns>
        public string GetToken()
        {
            return RequestToken(ConfigurationManager.AppSettings["CrmUserName"].ToStringEx(),
                ConfigurationManager.AppSettings["CrmPassword"].ToStringEx());
        }

        /// <summary>
        /// 获取CRM令牌（删除用户）
        /// </summary>
        /// <returns>access_token，失败返回空字符串</returns>
        public string GetDeleteToken()
        {
            // Deletes go through a separate CRM account; DeleteApi expects a token from this
            // method.
            return RequestToken(ConfigurationManager.AppSettings["CrmDeleteUserName"].ToStringEx(),
                ConfigurationManager.AppSettings["CrmDeletePassword"].ToStringEx());
        }

        /// <summary>
        /// 执行CRM查询语句
        /// </summary>
        /// <param name="sql">查询语句，如 select id from product where productName = 'x'</param>
        /// <param name="token">令牌</param>
        /// <returns>接口返回JSON</returns>
        public string SelectSQLApi(string sql, string token)
        {
            // The whole query is escaped into the query string, and a null query becomes empty.
            // Quotes inside values must already be escaped by the caller, as GetCRMOrgID does.
            string url = apiUrl + "/rest/data/v2/query?q=" + Uri.EscapeDataString(sql ?? string.Empty);
            return SendRequest("GET", url, token, null, null);
        }

        /// <summary>
        /// 创建CRM数据
        /// </summary>
        /// <param name="entity">对象名</param>
        /// <param name="token">令牌</param>
        /// <param name="json">传入JSON（{"data":{..}}）</param>
        /// <returns>接口返回JSON</returns>
        public string CreateApi(string entity, string token, string json)
        {
            return SendRequest("POST", XObjectUrl(entity, null), token, json, "application/json");
        }

        /// <summary>
        /// 更新CRM数据
        /// </summary>
        /// <param name="entity">对象名</param>
        /// <param name="id">数据内码</param>
        /// <param name="token">令牌</param>
        /// <param name="json">传入JSON（{"data":{..}}）</param>
        /// <returns>接口返回JSON</returns>
        public string UpdateApi(string entity, string id, string token, string json)
        {
            return SendRequest("PATCH", XObjectUrl(entity, id), token, json, "application/json");
        }

        /// <summary>
        /// 删除CRM数据
        /// </summary>
        /// <param name="entity">对象名</param>
        /// <param name="id">数据内码</param>
        /// <param name="token">令牌（删除用户）</param>
        /// <returns>接口返回JSON</returns>
        public string DeleteApi(string entity, string id, string token)
        {
            string result = SendRequest("DELETE", XObjectUrl(entity, id), token, null, null);
            // The response is logged whether or not the delete succeeded, since error bodies are
            // returned as well.
            Logger.Info("删除CRM数据：" + entity + "，内码：" + id + "，返回：" + result);
            return result;
        }

        /// <summary>
        /// 获取CRM订单头信息
        /// </summary>
        /// <param name="id">订单内码</param>
        /// <param name="token">令牌</param>
        /// <returns>接口返回JSON</returns>
        public string GetOrderInfoApi(string id, string token)
        {
            return SendRequest("GET", XObjectUrl("order", id), token, null, null);
        }

        /// <summary>
        /// 创建CRM订单头
        /// </summary>
        /// <param name="json">传入JSON（{"data":{..}}）</param>
        /// <param name="token">令牌</param>
        /// <returns>接口返回JSON</returns>
        public string CreateOrderInfoApi(string json, string token)
        {
            return CreateApi("order", token, json);
        }

        /// <summary>
        /// 获取CRM订单明细信息
        /// </summary>
        /// <param name="id">订单明细内码</param>
        /// <param name="token">令牌</param>
        /// <returns>接口返回JSON</returns>
        public string GetOrderEntryInfoApi(string id, string token)
        {
            return SendRequest("GET", XObjectUrl("orderProduct", id), token, null, null);
        }

        /// <summary>
        /// 创建CRM订单明细
        /// </summary>
        /// <param name="json">传入JSON（{"data":{..}}）</param>
        /// <param name="token">令牌</param>
        /// <returns>接口返回JSON</returns>
        public string CreateOrderEntryInfoApi(string json, string token)
        {
            return CreateApi("orderProduct", token, json);
        }

        /// <summary>
        /// CRM订单生效
        /// </summary>
        /// <param name="id">订单内码</param>
        /// <param name="token">令牌</param>
        /// <returns>接口返回JSON</returns>
        public string OrderActivation(string id, string token)
        {
            // "{}" is sent instead of null so this POST carries a JSON content type and a body.
            // With a null body SendRequest writes no content at all.
            return SendRequest("POST", XObjectUrl("order", id) + "/actions/activate", token, "{}", "application/json");
        }

        /// <summary>
        /// 按组织编码获取CRM部门内码
        /// </summary>
        /// <param name="number">组织编码</param>
        /// <param name="token">令牌</param>
        /// <returns>部门内码，未找到返回空字符串</returns>
        public string GetCRMOrgID(string number, string token)
        {
            // Single quotes are doubled so an apostrophe in the code stays inside the SQL string
            // literal.
            string sql = "select id from department where departCode = '" + (number ?? string.Empty).Replace("'", "''") + "'";
            string getData = SelectSQLApi(sql, token);
            // getData may be an error body, because SendRequest returns those too. If that body
            // lacks the result shape, the fields stay null and an empty string is returned. A body
            // that is not JSON makes DeserializeObject throw.
            SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
            // Only the first record is used when several departments share the code.
            if (resultData != null && resultData.result != null && resultData.result.count > 0)
            {
                return resultData.result.records[0]["id"].ToStringEx();
            }
            return string.Empty;
        }

        /// <summary>
        /// 时间转换为Unix毫秒时间戳（未指定时区按本地时间）
        /// </summary>
        /// <param name="dateTime">时间</param>
        /// <returns>自1970-01-01 UTC起的毫秒数</returns>
        public long ToUnixTimeMilliseconds(DateTime dateTime)
        {
            // A DateTime of kind Unspecified or Local is offset by the local time zone; a Utc one
            // is used as is. At UTC+8, local 1970-01-01 08:00 gives 0.
            return new DateTimeOffset(dateTime).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// 请求令牌
        /// </summary>
        /// <param name="userName">用户名</param>
        /// <param name="password">密码</param>
        /// <returns>access_token，失败返回空字符串</returns>
        private string RequestToken(string userName, string password)
        {
            // Every failure, including a rethrown transport error from SendRequest, ends as an
            // empty string. Callers test for empty instead of catching.
            try
            {
                // The password grant is form-encoded. Each value is escaped so an '&' or '=' in a
                // secret cannot split a field.
                string body = "grant_type=password"
                    + "&client_id=" + Uri.EscapeDataString(ConfigurationManager.AppSettings["CrmClientId"].ToStringEx())
                    + "&client_secret=" + Uri.EscapeDataString(ConfigurationManager.AppSettings["CrmClientSecret"].ToStringEx())
                    + "&username=" + Uri.EscapeDataString(userName)
                    + "&password=" + Uri.EscapeDataString(password);
                string result = SendRequest("POST", apiUrl + "/oauth2/token", null, body, "application/x-www-form-urlencoded");
                JObject jObject = JObject.Parse(result);
                string token = jObject["access_token"].ToStringEx();
                // A rejected login comes back from SendRequest as a JSON body without
                // access_token, not as an exception.
                if (token.IsNullOrEmpty())
                {
                    Logger.Error("获取CRM Token失败：" + result);
                }
                return token;
            }
            catch (Exception ex)
            {
                Logger.Error("获取CRM Token异常：" + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// 对象数据地址
        /// </summary>
        /// <param name="entity">对象名</param>
        /// <param name="id">数据内码（为空时为对象地址）</param>
        private string XObjectUrl(string entity, string id)
        {
            // Only a null id omits the id segment; an empty id still appends a trailing '/'.
            string url = apiUrl + "/rest/data/v2.0/xobjects/" + Uri.EscapeDataString(entity ?? string.Empty);
            if (id != null)
            {
                url += "/" + Uri.EscapeDataString(id);
            }
            return url;
        }

        /// <summary>
        /// 发送HTTP请求；HTTP错误状态时同样返回响应内容
        /// </summary>
        /// <param name="method">请求方式</param>
        /// <param name="url">地址</param>
        /// <param name="token">令牌（为空时不加Authorization）</param>
        /// <param name="body">请求内容</param>
        /// <param name="contentType">内容类型</param>
        /// <returns>响应内容</returns>
        private static string SendRequest(string method, string url, string token, string body, string contentType)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // 60000 ms = 60 s, applied to both the request stream and the response.
            request.Timeout = 60000;
            request.Accept = "application/json";
            // Skips the 100-Continue handshake so the body is sent at once. The setting is on the
            // per-host ServicePoint, so it also applies to other requests to the same host.
            request.ServicePoint.Expect100Continue = false;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers["Authorization"] = "Bearer " + token;
            }
            // Content headers are set only when a body is given. A caller passing a body must also
            // pass contentType, or the header becomes just "; charset=utf-8".
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType + "; charset=utf-8";
                // The length is in bytes, not characters. For example, "数据" is 2 characters but 6
                // UTF-8 bytes.
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadBody(response);
                }
            }
            catch (WebException ex)
            {
                // An HTTP error status (4xx/5xx) arrives as a WebException that carries a
                // response. Its body is returned as if the call succeeded, so callers must inspect
                // the JSON. Transport failures such as DNS errors or timeouts have no response and
                // are rethrown.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    Logger.Error("CRM接口请求异常：" + method + " " + url + "，" + ex.Message);
                    throw;
                }
                using (response)
                {
                    string result = ReadBody(response);
                    Logger.Error("CRM接口返回错误：" + method + " " + url + "，" + (int)response.StatusCode + "，" + result);
                    return result;
                }
            }
        }

        /// <summary>
        /// 读取响应内容
        /// </summary>
        private static string ReadBody(HttpWebResponse response)
        {
            // The body is always decoded as UTF-8, whatever charset the response declares.
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
