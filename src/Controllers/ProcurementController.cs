/*
 * Serves paged HTTP GET lists of request records from formtable_main_23 in the OA MySQL database,
 * and also holds helpers for logging in to Kingdee K3Cloud and running bill queries against it.
 * Both endpoints start a WHERE list that restricts results to records whose sqrq is in the current
 * year and whose lcbh starts with YFCGSQ, then append optional escaped filters. The same list is
 * reused for a page query and a COUNT query, so totalCount reflects the filters. GetRequestList
 * returns one row per main record, with a status taken from its first detail line, while
 * GetDashboardList returns one row per detail line. Failures are logged and answered as
 * success=false with the exception message.
 */
using Kingdee.BOS.WebApi.Client;
using Newtonsoft.Json.Linq;
using NorvoRo.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web.Http;
using System.Configuration;
using System.Data;
using Spire.Xls;
using System.Web.Http.Cors;
using log4net;
using log4net.Repository;

namespace NorvoRo.Controllers
{
    /// <summary>
    /// 研发采购物料管理接口控制器
    /// </summary>
    public partial class ProcurementController : ApiController
    {
        /// <summary>
        /// 获取金蝶K3Cloud客户端
        /// </summary>
        private K3CloudApiClient GetKingdeeClient()
        {
            // Connection values are fixed in code, and lcid is passed unchanged to ValidateLogin.
            string acctID = "YOUR_ACCT_ID";
            string username = "YOUR_USERNAME";
            string password = "YOUR_PASSWORD";
            string serverUrl = "https://erp.example/k3cloud/";
            int lcid = 2052;

            K3CloudApiClient client = new K3CloudApiClient(serverUrl);
            // ValidateLogin answers with a JSON string. Only a LoginResultType of 1 is accepted
            // and any other value throws, so a caller only gets a client that passed this check.
            string loginResult = client.ValidateLogin(acctID, username, password, lcid);
            JObject resultObj = JObject.Parse(loginResult);
            int loginResultType = resultObj["LoginResultType"].Value<int>();
            if (loginResultType != 1)
            {
                throw new Exception("登录金蝶云星空失败!");
            }
            return client;
        }

        /// <summary>
        /// 在外层检测金蝶API返回是否包含业务错误（如无效字段名）
        /// 金蝶ExecuteBillQuery的错误会以 [{"Result":{...,"ResponseStatus":{"Errors":[...]}}}] 格式返回
        /// </summary>
        private List<List<object>> ExecuteKingdeeQuery(K3CloudApiClient client, string formId, string fieldKeys,
            string filterString, string orderString = "", int topRowCount = 0, int startRow = 0, int limit = 5000)
        {
            // Builds the ExecuteBillQuery parameter JSON. Unless overridden, it sends no ordering,
            // TopRowCount 0, StartRow 0 and a Limit of 5000 rows.
            JObject param = new JObject
            {
                ["FormId"] = formId,
                ["FieldKeys"] = fieldKeys,
                ["OrderString"] = orderString,
                ["FilterString"] = filterString,
                ["TopRowCount"] = topRowCount,
                ["StartRow"] = startRow,
                ["Limit"] = limit
            };
            var raw = client.ExecuteBillQuery(param.ToString());

            // 如果返回的是非空数组，检查第一个元素是否包含Result错误包装
            // 格式: [{"Result":{"Error":"...", "ResponseStatus":{...}}}]
            if (raw != null && raw.Count > 0)
            {
                // Only the first cell of the first row is inspected. It is parsed only when its
                // text begins with {", and any other value is treated as ordinary data without
                // parsing.
                string firstRowStr = raw[0][0]?.ToStringEx();
                if (firstRowStr != null && firstRowStr.StartsWith("{\""))
                {
                    // 尝试检测Result包装格式
                    try
                    {
                        var firstWrapper = JObject.Parse(firstRowStr);
                        if (firstWrapper["Result"] != null)
                        {
                            var resultObj = firstWrapper["Result"];
                            var errors = resultObj["ResponseStatus"]?["Errors"];
                            if (errors != null && errors.HasValues)
                            {
                                string errMsg = errors[0]["Message"]?.ToString() ?? "金蝶查询返回错误";
                                // This exception is not a JsonReaderException, so it escapes the
                                // catch below and reaches the caller. A Result wrapper with no
                                // errors falls through, and the rows are returned.
                                throw new Exception(errMsg);
                            }
                        }
                    }
                    catch (Newtonsoft.Json.JsonReaderException) { /* 正常数据行，不是错误包装 */ }
                }
            }
            // Returns the rows as received from ExecuteBillQuery.
            return raw;
        }

        /// <summary>
        /// 安全获取列值
        /// </summary>
        private string SafeGet(List<object> row, int index)
        {
            // Returns "" instead of throwing for a null row, an index outside 0 to Count-1, or a
            // null cell. For example, index 5 on a 3-value row gives "".
            if (row == null || index < 0 || index >= row.Count) return "";
            var val = row[index];
            return val == null ? "" : val.ToString();
        }

        /// <summary>
        /// 格式化日期（去掉时间部分）
        /// </summary>
        private string FormatDate(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Cuts at the first space only when that space is past index 0. So "A B" becomes "A",
            // while a value with no space, or one starting with a space, comes back unchanged.
            int spaceIndex = raw.IndexOf(' ');
            return spaceIndex > 0 ? raw.Substring(0, spaceIndex) : raw;
        }

        /// <summary>
        /// 格式化计划到货日期：如果是OA无效日期（1900-00-00）则返回空字符串
        /// </summary>
        private string FormatPlanDate(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";

            // The time part is stripped first, so only the date text is checked against the three
            // placeholder patterns below. For example, "0000-00-00" returns "", while any value
            // not matching passes through as cleaned.
            string cleaned = FormatDate(raw);
            // OA中无效日期通常是1900-00-00或0000-00-00
            if (cleaned == "1900-01-00" || cleaned.StartsWith("1900-00-") || cleaned.StartsWith("0000-"))
            {
                return "";
            }
            return cleaned;
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        private static string SqlEscape(string value)
        {
            // Null becomes an empty string. Other values go through MySqlHelper.EscapeString
            // before the query builders below interpolate them into single-quoted SQL literals.
            return value == null ? "" : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
        }


        /// <summary>
        /// 1️⃣ 采购申请单列表查询
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetRequestList(string lcbh = "", string djbh = "", string sqrq = "",
            string yfxm = "", string reqName = "", string sqrxm = "", string djzk = "", string wlbmCode = "",
            string yfcgfzr = "",string gys = "",
            int page = 1, int pageSize = 20)
        {
           
            // Created outside the try so that the finally block can dispose it whether the query
            // succeeds or throws.
            MySqlUtils mysql = new MySqlUtils();
            try
            {
                // Runs inside the try, so if it throws, the request still ends with the
                // success=false response.
                WmsCommonFunction.UpUserCount("20260724001", "研发采购物料管理");
                // A missing OAConnection entry makes this line throw, and the catch reports it.
                string connectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = connectionString;
                mysql.GetConnection();

                // Correlated subquery that gives, per request, the latest dated log entry at node
                // '844' with logtype '0' or '2'. The result is date and time joined by a space, or
                // NULL when no such entry exists.
                string pmAuditSql = @"(
                    SELECT CONCAT(wrl.operatedate, ' ', wrl.operatetime)
                    FROM workflow_requestlog wrl
                    WHERE wrl.requestid = S.requestId
                      AND wrl.nodeid = '844'
                      AND wrl.operatedate IS NOT NULL
                      AND wrl.logtype IN ('0','2')
                    ORDER BY wrl.operatedate DESC, wrl.operatetime DESC
                    LIMIT 1
                ) AS pmAuditTime";

                StringBuilder sb = new StringBuilder();
                // djzk is the ywzt of the detail row that sorts first by xh for this main record.
                // A record with several detail lines therefore shows only that one line's status.
                sb.Append(@"SELECT 
                        S.id, S.requestId, S.lcbh, S.djbh,
                        DATE_FORMAT(S.sqrq, '%Y-%m-%d') AS sqrq,
                        S2.REQUESTNAME, S3.lastname AS sqrxm, S4.yfxm AS yfxmmc,
                        (SELECT ywzt FROM formtable_main_23_dt1 WHERE mainid = S.id ORDER BY xh LIMIT 1) AS djzk,
                        " + pmAuditSql + @"
                    FROM formtable_main_23 S
                    LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID
                    LEFT JOIN Hrmresource S3 ON S.sqr = S3.ID
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id");

                // Base conditions kept on every call: the application date must fall in the
                // current calendar year and lcbh must start with YFCGSQ. Every later filter is
                // ANDed onto these.
                var wheres = new List<string>
                {
                    "YEAR(S.sqrq) = YEAR(CURDATE())",
                    "S.lcbh like 'YFCGSQ%'"
                };

                if (!string.IsNullOrEmpty(lcbh))
                {
                    // User text is escaped and wrapped in %, making this a substring match.
                    wheres.Add($"S.lcbh LIKE '%{SqlEscape(lcbh)}%'");
                }
                if (!string.IsNullOrEmpty(djbh)) wheres.Add($"S.djbh LIKE '%{SqlEscape(djbh)}%'");
                // sqrq is compared with equality, not LIKE, so the value must equal the stored
                // column as MySQL compares it.
                if (!string.IsNullOrEmpty(sqrq)) wheres.Add($"S.sqrq = '{SqlEscape(sqrq)}'");
                if (!string.IsNullOrEmpty(yfxm)) wheres.Add($"S4.yfxm LIKE '%{SqlEscape(yfxm)}%'");
                if (!string.IsNullOrEmpty(reqName)) wheres.Add($"S2.REQUESTNAME LIKE '%{SqlEscape(reqName)}%'");
                if (!string.IsNullOrEmpty(sqrxm)) wheres.Add($"S3.lastname LIKE '%{SqlEscape(sqrxm)}%'");
                if (!string.IsNullOrEmpty(djzk))
                {
                    // The value "0" also matches records whose first detail status is NULL. This
                    // includes records with no detail rows at all, because the subquery then
                    // yields NULL.
                    if (djzk == "0") wheres.Add("((SELECT ywzt FROM formtable_main_23_dt1 WHERE mainid = S.id ORDER BY xh LIMIT 1) IS NULL OR (SELECT ywzt FROM formtable_main_23_dt1 WHERE mainid = S.id ORDER BY xh LIMIT 1) = '0')");
                    else wheres.Add($"(SELECT ywzt FROM formtable_main_23_dt1 WHERE mainid = S.id ORDER BY xh LIMIT 1) = '{SqlEscape(djzk)}'");
                }

                //明细表过滤
                Func<string, string, string> detailCond = (val, field) => {
                    // Returns null when no filter is given. The value "空" yields an EXISTS on any
                    // detail row whose field is NULL or ''. Any other value yields an EXISTS on
                    // any detail row whose field contains the text. The field name is written into
                    // the SQL as is, and only the fixed column names below are passed.
                    if (string.IsNullOrEmpty(val)) return null;
                    if (val == "空") return $"EXISTS (SELECT 1 FROM formtable_main_23_dt1 d WHERE d.mainid = S.id AND (d.{field} IS NULL OR d.{field} = ''))";
                    return $"EXISTS (SELECT 1 FROM formtable_main_23_dt1 d WHERE d.mainid = S.id AND d.{field} LIKE '%{SqlEscape(val)}%')";
                };
                // Adds nothing when detailCond returns null, so empty filters leave the WHERE list
                // unchanged.
                Action<string, string> addDetailFilter = (val, field) => {
                    string cond = detailCond(val, field);
                    if (cond != null) wheres.Add(cond);
                };

                // Unlike the other detail filters, a wlbmCode of "空" adds no condition at all.
                // Otherwise it matches records having any detail line whose linked uf_wlbm code
                // contains the text.
                if (!string.IsNullOrEmpty(wlbmCode) && wlbmCode != "空")
                {
                    wheres.Add($"EXISTS (SELECT 1 FROM formtable_main_23_dt1 d JOIN uf_wlbm w ON d.wlbmyf = w.id WHERE d.mainid = S.id AND w.wlbm LIKE '%{SqlEscape(wlbmCode)}%')");
                }
                addDetailFilter(yfcgfzr, "yfcgfzr");
                addDetailFilter(gys, "gys");

                // The list always holds the two base entries, so the WHERE clause is never empty.
                sb.Append(" WHERE " + string.Join(" AND ", wheres));
                sb.Append(" ORDER BY S.sqrq DESC, S.lcbh DESC");
                // The offset is (page-1)*pageSize. For example, page 3 with pageSize 20 gives
                // LIMIT 40,20, which is rows 41 to 60 in this ordering.
                sb.Append($" LIMIT {(page - 1) * pageSize},{pageSize}");
                
                DataTable dt = mysql.ExecQuery(sb.ToString());

                //  Count 也需要包含相同的过滤条件
                StringBuilder sbCount = new StringBuilder(@"
                    SELECT COUNT(0) AS total FROM formtable_main_23 S
                    LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID
                    LEFT JOIN Hrmresource S3 ON S.sqr = S3.ID
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id");
                // Uses the same joins and WHERE list but no LIMIT, so totalCount counts every
                // matching main record rather than just this page.
                sbCount.Append(" WHERE " + string.Join(" AND ", wheres));
                DataTable dtCount = mysql.ExecQuery(sbCount.ToString());
                // An empty count result yields 0.
                int totalCount = dtCount.Rows.Count > 0 ? Convert.ToInt32(dtCount.Rows[0]["total"]) : 0;

                //  构建结果集
                var resultList = new List<Dictionary<string, object>>();
                foreach (DataRow row in dt.Rows)
                {
                    // Every value goes through ToStringEx, so the response carries id and
                    // requestId in the same form as the text columns.
                    resultList.Add(new Dictionary<string, object>
                    {
                        { "id", row["id"].ToStringEx() },
                        { "requestId", row["requestId"].ToStringEx() },
                        { "lcbh", row["lcbh"].ToStringEx() },
                        { "djbh", row["djbh"].ToStringEx() },
                        { "sqrq", row["sqrq"].ToStringEx() },
                        { "REQUESTNAME", row["REQUESTNAME"].ToStringEx() },
                        { "sqrxm", row["sqrxm"].ToStringEx() },
                        { "yfxmmc", row["yfxmmc"].ToStringEx() },
                        { "pmAuditTime", row["pmAuditTime"].ToStringEx() },
                        { "djzk", row["djzk"].ToStringEx() }
                    });
                }

                // totalCount, page and pageSize are echoed back so the caller can work out the
                // page count.
                return Ok(new { success = true, data = resultList, totalCount, page, pageSize });
            }
            catch (Exception ex)
            {
                Logger.Error("获取采购申请单列表异常:", ex);
                // Errors also go through Ok, so callers must check success rather than the HTTP
                // status.
                return Ok(new { success = false, msg = ex.Message });
            }
            finally
            {
                mysql.Dispose();
            }
        }


        /// <summary>
        /// 2️⃣ 看板数据查询
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDashboardList(string lcbhNo = "", string sqrxm = "", string reqName = "", string yfxmmc = "",
            string matCode = "", string matName = "", string ywzt = "",
            string yfcgfzr = "",int page = 1, int pageSize = 20)
        {
            MySqlUtils mysql = new MySqlUtils();
            try
            {
                WmsCommonFunction.UpUserCount("20260724002", "研发采购物料看板");
                string connectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = connectionString;
                mysql.GetConnection();

                StringBuilder sb = new StringBuilder();
                // Joining the detail table S1 makes each detail line its own row, with the
                // material code looked up from uf_wlbm through wlbmyf. A request with no detail
                // lines yields one row with the detail columns NULL, unless a detail filter is
                // set.
                sb.Append(@"SELECT 
                        S.id, S.requestId, S.lcbh, S.djbh,
                        DATE_FORMAT(S.sqrq, '%Y-%m-%d') AS sqrq,
                        S2.REQUESTNAME AS reqName, S3.lastname AS sqrxm, S4.yfxm AS yfxmmc,
                        S1.xh, S5.wlbm AS wlbmCode, S1.wlmc, S1.sqsl, S1.ywzt,
                        S1.cncgfzr, S1.yfcgfzr,
                        DATE_FORMAT(S1.cnjhjfrq, '%Y-%m-%d') AS cnjhjfrq,
                        DATE_FORMAT(S1.yfjhjfrq, '%Y-%m-%d') AS yfjhjfrq
                    FROM formtable_main_23 S
                    LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID
                    LEFT JOIN Hrmresource S3 ON S.sqr = S3.ID
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id");

            // Same two base conditions as GetRequestList. Here the filters on S1 and S5 apply per
            // detail line, so only the matching lines of a request are returned.
            var wheres = new List<string>
            {
                "YEAR(S.sqrq) = YEAR(CURDATE())",
                "S.lcbh like 'YFCGSQ%'"
            };
            
            if (!string.IsNullOrEmpty(lcbhNo)) wheres.Add($"S.lcbh LIKE '%{SqlEscape(lcbhNo)}%'");
            if (!string.IsNullOrEmpty(sqrxm)) wheres.Add($"S3.lastname LIKE '%{SqlEscape(sqrxm)}%'");
            if (!string.IsNullOrEmpty(reqName)) wheres.Add($"S2.REQUESTNAME LIKE '%{SqlEscape(reqName)}%'");
            if (!string.IsNullOrEmpty(yfxmmc)) wheres.Add($"S4.yfxm LIKE '%{SqlEscape(yfxmmc)}%'");
            if (!string.IsNullOrEmpty(matCode)) wheres.Add($"S5.wlbm LIKE '%{SqlEscape(matCode)}%'");
            if (!string.IsNullOrEmpty(matName)) wheres.Add($"S1.wlmc LIKE '%{SqlEscape(matName)}%'");
            if (!string.IsNullOrEmpty(ywzt))
            {
                // A comma-separated status list becomes an IN clause, with empty entries dropped.
                // With one entry that entry is compared, e.g. "1," is compared as "1".
                var ztList = ywzt.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (ztList.Length == 1) wheres.Add($"S1.ywzt = '{SqlEscape(ztList[0])}'");
                else wheres.Add($"S1.ywzt IN ({string.Join(",", ztList.Select(x => $"'{SqlEscape(x)}'"))})");
            }
            if (!string.IsNullOrEmpty(yfcgfzr)) wheres.Add($"S1.yfcgfzr LIKE '%{SqlEscape(yfcgfzr)}%'");

           
            sb.Append(" WHERE " + string.Join(" AND ", wheres));
            // Within one request, detail lines are ordered by xh cast to an unsigned number, so 2
            // sorts before 10.
            sb.Append(" ORDER BY S.sqrq DESC, S.lcbh DESC, CAST(S1.xh AS UNSIGNED) ASC");
            sb.Append($" LIMIT {(page - 1) * pageSize},{pageSize}");
            DataTable dt = mysql.ExecQuery(sb.ToString());

             
            // The count repeats the detail joins, so totalCount is the number of matching detail
            // rows, which is the same unit the page query's LIMIT works on.
            StringBuilder sbCount = new StringBuilder(@"
                    SELECT COUNT(0) AS total FROM formtable_main_23 S
                    LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID
                    LEFT JOIN Hrmresource S3 ON S.sqr = S3.ID
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id");
            sbCount.Append(" WHERE " + string.Join(" AND ", wheres));
            DataTable dtCount = mysql.ExecQuery(sbCount.ToString());
            int totalCount = dtCount.Rows.Count > 0 ? Convert.ToInt32(dtCount.Rows[0]["total"]) : 0;
                 

                 

                 
                var resultList = new List<Dictionary<string, object>>();
                foreach (DataRow row in dt.Rows)
                {
                    // The two plan dates go through FormatPlanDate, so the placeholder values it
                    // recognises come back as empty strings. The other fields are passed through
                    // ToStringEx only.
                    resultList.Add(new Dictionary<string, object>
                    {
                        { "id", row["id"].ToStringEx() },
                        { "requestId", row["requestId"].ToStringEx() },
                        { "lcbh", row["lcbh"].ToStringEx() },
                        { "djbh", row["djbh"].ToStringEx() },
                        { "sqrq", row["sqrq"].ToStringEx() },
                        { "reqName", row["reqName"].ToStringEx() },
                        { "sqrxm", row["sqrxm"].ToStringEx() },
                        { "yfxmmc", row["yfxmmc"].ToStringEx() },
                        { "xh", row["xh"].ToStringEx() },
                        { "wlbmCode", row["wlbmCode"].ToStringEx() },
                        { "wlmc", row["wlmc"].ToStringEx() },
                        { "sqsl", row["sqsl"].ToStringEx() },
                        { "ywzt", row["ywzt"].ToStringEx() },
                        { "cncgfzr", row["cncgfzr"].ToStringEx() },
                        { "yfcgfzr", row["yfcgfzr"].ToStringEx() },
                        { "cnjhjfrq", FormatPlanDate(row["cnjhjfrq"].ToStringEx()) },
                        { "yfjhjfrq", FormatPlanDate(row["yfjhjfrq"].ToStringEx()) }
                    });
                }

                return Ok(new { success = true, data = resultList, totalCount, page, pageSize });
            }
            catch (Exception ex)
            {
                Logger.Error("获取看板列表异常:", ex);
                // As in GetRequestList, the failure is returned through Ok with success=false, and
                // the finally block still disposes the connection.
                return Ok(new { success = false, msg = ex.Message });
            }
            finally
            {
                mysql.Dispose();
            }
        }
    }
}
