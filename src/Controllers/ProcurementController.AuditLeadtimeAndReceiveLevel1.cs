/*
 * Serves JSON dashboard data for research purchase requests filed in the current year: three
 * drill-down levels for the time from an approval log entry to the first purchase order, and a
 * summary for material receipt. Each action reads its thresholds from app settings and queries the
 * OA MySQL database for header and detail rows. It then collects the distinct djbh values and
 * makes a single call to BuildPoDateMapBySp or BuildReceiveDateMapBySp, which returns dates keyed
 * by djbh. Rows are deduplicated per header id and xh, and yt is folded to 0, 1 or 2. Lines are
 * given a risk label of 超高, 高, 中 or 低, which is then tallied or listed. Errors are logged and
 * returned as code=false with HTTP 200, and the MySQL helper is disposed on every path.
 */
using NorvoRo.Common;
using Kingdee.BOS.WebApi.Client;
using log4net;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Spire.Xls;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    public partial class ProcurementController : ApiController
    {
        /// <summary>
        /// 获取研发订单审批与转单考核时效达标率看板数据（汇总）
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult GetAuditLeadtimeLevel1()
        {
            // Created outside the try so that the finally block can dispose it whether the query
            // succeeds or throws.
            MySqlUtils myHelper = new MySqlUtils();

            try
            {
                WmsCommonFunction.UpUserCount("20260904001", "研发订单审批与转单考核时效看板");

                var highThreshold = 5;
                var lowThreshold = 2;
                // int.TryParse writes 0 into the variable when the setting is missing or
                // unparsable, which replaces the default just assigned. That is why the checks
                // below reset the values afterwards. A high limit of 0 or below goes back to 5. A
                // missing or negative low limit goes back to 2; a low limit of 0 is kept.
                int.TryParse(ConfigurationManager.AppSettings["AuditLeadtimeHigh"], out highThreshold);
                if (!int.TryParse(ConfigurationManager.AppSettings["AuditLeadtimeLow"], out lowThreshold)) lowThreshold = 2;
                if (highThreshold <= 0) highThreshold = 5;
                if (lowThreshold < 0) lowThreshold = 2;

                // If the OAConnection entry is absent, the property access throws, and the catch
                // below turns that into a code=false reply.
                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                myHelper.ConnectionString = oaConnStr;
                myHelper.GetConnection();

                // pmSpsj is the newest workflow_requestlog entry at node '844' with logtype '0' or
                // '2', with its date and time joined into one string, or NULL when there is none.
                // The LEFT JOIN yields one row per detail line, and a header with no lines appears
                // once with NULL detail columns.
                string sql = @"
SELECT
    S.id, S.lcbh, S.djbh, S.yt, S.sqrq,
    COALESCE(NULLIF(S.yt, ''), '1') AS ytUse,  -- 用途：空值默认 1 研发
    S1.xh,
    (SELECT CONCAT(wrl.operatedate, ' ', wrl.operatetime)
     FROM workflow_requestlog wrl
     WHERE wrl.requestid = S.requestId
       AND wrl.nodeid = '844'
       AND wrl.operatedate IS NOT NULL
       AND wrl.logtype IN ('0','2')
     ORDER BY wrl.operatedate DESC, wrl.operatetime DESC
     LIMIT 1) AS pmSpsj,
    S1.yfcgfzr AS yfcgfzr  -- 研发采购负责人（子表）
FROM formtable_main_23 S
LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
WHERE YEAR(S.sqrq) = YEAR(CURDATE())
  AND S.lcbh LIKE 'YFCGSQ%'";

                var dt = myHelper.ExecQuery(sql);

                // Distinct non-empty djbh values in first-seen order, so the PO dates are fetched
                // in one call rather than one per row.
                var djbhList = new List<string>();
                foreach (DataRow row in dt.Rows)
                {
                    var djbh = row["djbh"].ToString();
                    if (!string.IsNullOrEmpty(djbh) && !djbhList.Contains(djbh)) djbhList.Add(djbh);
                }
                // Only two cases are used later: a djbh missing from the map, or mapped to
                // DateTime.MinValue, counts as having no PO.
                var poDateMap = BuildPoDateMapBySp(djbhList);

                // All four labels and the three yt keys are created up front. This way the
                // response always carries 12 cells, zeros included, and the increment below never
                // meets a missing key.
                var ytStat = new Dictionary<string, Dictionary<string, int>>
                {
                    { "超高", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } },
                    { "高", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } },
                    { "中", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } },
                    { "低", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } }
                };

                int itemCount = 0;
                var seenKey = new HashSet<string>();

                foreach (DataRow row in dt.Rows)
                {
                    var mainid = row["id"].ToString();
                    var xh = row["xh"].ToString();
                    // A header with no detail row has xh "" (DBNull.ToString), so it forms the key
                    // "id_" and is counted once. Later duplicates of the same id and xh pair are
                    // dropped, keeping the first row.
                    var dedupKey = mainid + "_" + xh;
                    if (seenKey.Contains(dedupKey)) continue;
                    seenKey.Add(dedupKey);
                    // Counted before the pmSpsj check, so lines without an approval time are in
                    // total but in no ytStat cell. For example, 10 lines of which 2 lack pmSpsj
                    // give total 10 but only 8 tallies.
                    itemCount++;

                    var yt = row["ytUse"].ToString();
                    // SQL already maps NULL or empty yt to '1'. Any other value outside 0/1/2,
                    // such as "3", is also counted as "1".
                    if (yt != "0" && yt != "1" && yt != "2") yt = "1";

                    var djbh = row["djbh"].ToString();
                    var hasPO = !string.IsNullOrEmpty(djbh) && poDateMap.ContainsKey(djbh) && poDateMap[djbh] > DateTime.MinValue;

                    DateTime? pmSpsj = null;
                    // DBNull, empty or unparsable times (parsed in the current culture) leave
                    // pmSpsj null, and the line is skipped.
                    if (row["pmSpsj"] != DBNull.Value && !string.IsNullOrEmpty(row["pmSpsj"].ToString()))
                    {
                        DateTime spsj;
                        if (DateTime.TryParse(row["pmSpsj"].ToString(), out spsj))
                            pmSpsj = spsj;
                    }
                    if (pmSpsj == null) continue;

                    int certifyDays;
                    DateTime endDate;
                    if (hasPO)
                    {
                        endDate = poDateMap[djbh];
                        // The cast truncates, so 5.9 days becomes 5 and is not above a high limit
                        // of 5. A PO dated before the approval gives a negative count, which falls
                        // to 低.
                        certifyDays = (int)(endDate - pmSpsj.Value).TotalDays;
                    }
                    else
                    {
                        // With no PO, the age is measured to the server's current time, so an open
                        // line climbs from 低 to 超高 once it passes highThreshold days.
                        endDate = DateTime.Now;
                        certifyDays = (int)(endDate - pmSpsj.Value).TotalDays;
                    }

                    string itemRisk;
                    // With high 5 and low 2: a PO after 6 days gives 高, after 3 days gives 中, and
                    // after 2 days gives 低. With no PO, 6 days gives 超高, while 4 days still gives
                    // 低, because the low limit only applies when a PO exists.
                    if (!hasPO && certifyDays > highThreshold) itemRisk = "超高";
                    else if (hasPO && certifyDays > highThreshold) itemRisk = "高";
                    else if (hasPO && certifyDays > lowThreshold) itemRisk = "中";
                    else itemRisk = "低";

                    ytStat[itemRisk][yt]++;
                }

                // Zero-based risk tallies per yt, together with the thresholds actually applied
                // after the setting fallbacks.
                return Ok(new
                {
                    code = true,
                    highThreshold,
                    lowThreshold,
                    total = itemCount,
                    ytStat
                });
            }
            catch (Exception ex)
            {
                Logger.Error("获取研发订单审批与转单考核时效一级看板异常:", ex);
                // The failure still returns HTTP 200; callers must check code and read msg.
                return Ok(new { code = false, msg = ex.Message });
            }
            finally
            {
                myHelper.Dispose();
            }
        }

        /// <summary>
        /// 获取研发订单审批与转单考核时效达标率看板数据（按研发项目主题分布）
        /// </summary>
        /// <param name="riskLevel">风险等级：超高/高/中/低（空表示全部）</param>
        /// <param name="yt">用途（空表示全部）</param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult GetAuditLeadtimeLevel2(string riskLevel = "", string yt = "")
        {
            MySqlUtils myHelper = new MySqlUtils();
            try
            {
                WmsCommonFunction.UpUserCount("20260904002", "研发订单审批与转单考核时效二级看板");

                var highThreshold = 5;
                var lowThreshold = 2;
                // The same setting keys and fallbacks as the level-1 summary, so both views
                // classify with equal limits.
                int.TryParse(ConfigurationManager.AppSettings["AuditLeadtimeHigh"], out highThreshold);
                if (!int.TryParse(ConfigurationManager.AppSettings["AuditLeadtimeLow"], out lowThreshold)) lowThreshold = 2;
                if (highThreshold <= 0) highThreshold = 5;
                if (lowThreshold < 0) lowThreshold = 2;

                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                myHelper.ConnectionString = oaConnStr;
                myHelper.GetConnection();

                // Like the level-1 query, with the project joined from uf_gxyfxm. A header without
                // a matching project gets NULL yfxmId and yfxmName.
                string sql = @"
SELECT
    S.id AS mainid,
    S.lcbh, S.djbh, S.yt, S.sqrq,
    COALESCE(NULLIF(S.yt, ''), '1') AS ytUse,
    S1.xh,
    S4.id AS yfxmId,
    S4.yfxm AS yfxmName,
    S1.yfcgfzr AS yfcgfzr,
    (SELECT CONCAT(wrl.operatedate, ' ', wrl.operatetime)
     FROM workflow_requestlog wrl
     WHERE wrl.requestid = S.requestId
       AND wrl.nodeid = '844'
       AND wrl.operatedate IS NOT NULL
       AND wrl.logtype IN ('0','2')
     ORDER BY wrl.operatedate DESC, wrl.operatetime DESC
     LIMIT 1) AS pmSpsj
FROM formtable_main_23 S
LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
WHERE YEAR(S.sqrq) = YEAR(CURDATE())
  AND S.lcbh LIKE 'YFCGSQ%'";

                var dt = myHelper.ExecQuery(sql);

                var djbhList = new List<string>();
                foreach (DataRow row in dt.Rows)
                {
                    var d = row["djbh"].ToString();
                    if (!string.IsNullOrEmpty(d) && !djbhList.Contains(d)) djbhList.Add(d);
                }
                var poDateMap = BuildPoDateMapBySp(djbhList);

                // allBuyers collects every buyer that passes the filters, so each project row can
                // later be padded to the same set of columns.
                var allBuyers = new HashSet<string>();
                var yfxmBuyerStat = new Dictionary<string, Dictionary<string, int>>();
                var yfxmNameMap = new Dictionary<string, string>();

                var seenKey = new HashSet<string>();
                int totalCount = 0;

                foreach (DataRow row in dt.Rows)
                {
                    var mainid = row["mainid"].ToString();
                    var xh = row["xh"].ToString();
                    var dedupKey = mainid + "_" + xh;
                    if (seenKey.Contains(dedupKey)) continue;
                    seenKey.Add(dedupKey);

                    var ytUse = row["ytUse"].ToString();
                    if (ytUse != "0" && ytUse != "1" && ytUse != "2") ytUse = "1";

                    // The filter compares against the folded value, so yt="1" also matches headers
                    // whose stored yt was empty. A value such as "5" matches nothing and yields an
                    // empty list.
                    if (!string.IsNullOrEmpty(yt) && ytUse != yt) continue;

                    DateTime? pmSpsj = null;
                    if (row["pmSpsj"] != DBNull.Value && !string.IsNullOrEmpty(row["pmSpsj"].ToString()))
                    {
                        DateTime spsj;
                        if (DateTime.TryParse(row["pmSpsj"].ToString(), out spsj))
                            pmSpsj = spsj;
                    }
                    if (pmSpsj == null) continue;

                    var djbh = row["djbh"].ToString();
                    var hasPO = !string.IsNullOrEmpty(djbh) && poDateMap.ContainsKey(djbh) && poDateMap[djbh] > DateTime.MinValue;

                    int certifyDays;
                    string itemRisk;

                    // Gives the same label as the combined test in GetAuditLeadtimeLevel1, split
                    // by whether a PO exists: 超高 is only possible without a PO, and 高 or 中 only
                    // with one.
                    if (hasPO)
                    {
                        var firstPoDate = poDateMap[djbh];
                        certifyDays = (int)(firstPoDate - pmSpsj.Value).TotalDays;
                        if (certifyDays > highThreshold)
                            itemRisk = "高";
                        else if (certifyDays > lowThreshold)
                            itemRisk = "中";
                        else
                            itemRisk = "低";
                    }
                    else
                    {
                        var endDate = DateTime.Now;
                        certifyDays = (int)(endDate - pmSpsj.Value).TotalDays;
                        if (certifyDays > highThreshold)
                            itemRisk = "超高";
                        else
                            itemRisk = "低";
                    }

                    // Must equal one of the four labels exactly; any other non-empty value filters
                    // out every line.
                    if (!string.IsNullOrEmpty(riskLevel) && itemRisk != riskLevel) continue;

                    // Unlike the level-1 total, this counts only lines that have an approval time
                    // and pass the yt and risk filters, so it equals the sum of all project cells.
                    totalCount++;

                    var yfxmId = row["yfxmId"] == DBNull.Value ? "" : row["yfxmId"].ToString();
                    // A null or empty project id is grouped under "未指定", which
                    // GetAuditLeadtimeLevel3 accepts as its yfxmId filter.
                    if (string.IsNullOrEmpty(yfxmId)) yfxmId = "未指定";

                    if (!yfxmNameMap.ContainsKey(yfxmId))
                    {
                        // The first row seen for a project sets its name; a NULL name becomes
                        // "未指定".
                        yfxmNameMap[yfxmId] = row["yfxmName"] == DBNull.Value ? "未指定" : row["yfxmName"].ToString();
                    }

                    var rawBuyer = row["yfcgfzr"] == DBNull.Value ? "" : row["yfcgfzr"].ToString().Trim();
                    // Whitespace-only or missing buyers are counted as "未分配", matching the buyer
                    // filter of GetAuditLeadtimeLevel3.
                    var buyer = string.IsNullOrEmpty(rawBuyer) ? "未分配" : rawBuyer;
                    allBuyers.Add(buyer);

                    if (!yfxmBuyerStat.ContainsKey(yfxmId))
                        yfxmBuyerStat[yfxmId] = new Dictionary<string, int>();

                    if (!yfxmBuyerStat[yfxmId].ContainsKey(buyer))
                        yfxmBuyerStat[yfxmId][buyer] = 0;

                    yfxmBuyerStat[yfxmId][buyer]++;
                }

                var result = new List<Dictionary<string, object>>();
                // One entry per project, holding yfxmId, yfxmName, the project's line total, and
                // one count per buyer name.
                foreach (var kv in yfxmBuyerStat)
                {
                    var dict = new Dictionary<string, object>
                    {
                        { "yfxmId", kv.Key },
                        { "yfxmName", yfxmNameMap.ContainsKey(kv.Key) ? yfxmNameMap[kv.Key] : "未指定" },
                        { "total", kv.Value.Sum(x => x.Value) }
                    };
                    foreach (var b in allBuyers)
                    {
                        // Buyers with no lines in this project get 0, so every entry carries the
                        // same buyer keys as the buyers list.
                        dict[b] = kv.Value.ContainsKey(b) ? kv.Value[b] : 0;
                    }
                    result.Add(dict);
                }

                return Ok(new
                {
                    code = true,
                    total = totalCount,
                    buyers = allBuyers.OrderBy(x => x == "未分配" ? "1" : "0" + x).ToList(),
                    list = result
                });
            }
            catch (Exception ex)
            {
                Logger.Error("获取研发订单审批与转单考核时效二级看板异常:", ex);
                return Ok(new { code = false, msg = ex.Message });
            }
            finally
            {
                myHelper.Dispose();
            }
        }

        /// <summary>
        /// 获取研发订单审批与转单考核时效达标率看板数据（明细分页）
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="pageSize">每页条数</param>
        /// <param name="yfxmId">研发项目ID（空表示全部）</param>
        /// <param name="riskLevel">风险等级：超高/高/中/低（空表示全部）</param>
        /// <param name="yt">用途（空表示全部）</param>
        /// <param name="buyer">采购负责人（空表示全部，"未分配"表示空）</param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult GetAuditLeadtimeLevel3(
            int page = 1,
            int pageSize = 50,
            string yfxmId = "",
            string riskLevel = "",
            string yt = "",
            string buyer = "")
        {
            MySqlUtils myHelper = new MySqlUtils();

            try
            {
                WmsCommonFunction.UpUserCount("20260904003", "研发订单审批与转单考核时效三级看板");

                var highThreshold = 5;
                var lowThreshold = 2;
                int.TryParse(ConfigurationManager.AppSettings["AuditLeadtimeHigh"], out highThreshold);
                if (!int.TryParse(ConfigurationManager.AppSettings["AuditLeadtimeLow"], out lowThreshold)) lowThreshold = 2;
                if (highThreshold <= 0) highThreshold = 5;
                if (lowThreshold < 0) lowThreshold = 2;

                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                myHelper.ConnectionString = oaConnStr;
                myHelper.GetConnection();

                // The year and lcbh conditions are always present, so the joined string is never
                // empty after WHERE.
                var whereList = new List<string>();
                whereList.Add("YEAR(S.sqrq) = YEAR(CURDATE())");
                whereList.Add("S.lcbh LIKE 'YFCGSQ%'");

                if (!string.IsNullOrEmpty(yfxmId) && yfxmId != "未指定")
                {
                    // Parsed as an integer before being put into the SQL. A non-numeric id throws
                    // FormatException, which the catch returns as code=false.
                    whereList.Add("S4.id = " + int.Parse(yfxmId));
                }
                else if (yfxmId == "未指定")
                {
                    // A missing project is matched as no uf_gxyfxm row for the header, the same
                    // test by which the level-2 summary groups a line under "未指定".
                    whereList.Add("S4.id IS NULL");
                }

                var whereStr = string.Join(" AND ", whereList);

                // Sorted newest sqrq first, then djbh descending, which fixes both the page order
                // and which duplicate row survives deduplication.
                string sql = @"
SELECT
    S.id AS mainid, S.requestId, S.lcbh, S.djbh, S.sqrq,
    COALESCE(NULLIF(S.yt, ''), '1') AS ytUse,
    S4.yfxm AS yfxmName,
    S1.xh, S1.wlmc, S1.wlgg, S1.yfcgfzr AS yfcgfzr,
    (SELECT CONCAT(wrl.operatedate, ' ', wrl.operatetime)
     FROM workflow_requestlog wrl
     WHERE wrl.requestid = S.requestId
       AND wrl.nodeid = '844'
       AND wrl.operatedate IS NOT NULL
       AND wrl.logtype IN ('0','2')
     ORDER BY wrl.operatedate DESC, wrl.operatetime DESC
     LIMIT 1) AS pmSpsj
FROM formtable_main_23 S
LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
WHERE " + whereStr + @"
ORDER BY S.sqrq DESC, S.djbh DESC";

                var dt = myHelper.ExecQuery(sql);

                var djbhList = new List<string>();
                foreach (DataRow row in dt.Rows)
                {
                    var djbh = row["djbh"].ToString();
                    if (!string.IsNullOrEmpty(djbh) && !djbhList.Contains(djbh)) djbhList.Add(djbh);
                }
                var poDateMap = BuildPoDateMapBySp(djbhList);

                var filteredRows = new List<Dictionary<string, object>>();
                var seenKey = new HashSet<string>();

                // Filtering and classification run in memory, so total reflects every filter,
                // including risk and buyer, which the SQL cannot express.
                foreach (DataRow row in dt.Rows)
                {
                    var mainid = row["mainid"].ToString();
                    var xh = row["xh"].ToString();
                    var dedupKey = mainid + "_" + xh;
                    if (seenKey.Contains(dedupKey)) continue;
                    seenKey.Add(dedupKey);

                    var ytUse = row["ytUse"].ToString();
                    // ytUse gets the same 0/1/2 folding as in the two summary views before it is
                    // compared.
                    if (ytUse != "0" && ytUse != "1" && ytUse != "2") ytUse = "1";
                    if (!string.IsNullOrEmpty(yt) && ytUse != yt) continue;

                    DateTime? pmSpsj = null;
                    if (row["pmSpsj"] != DBNull.Value && !string.IsNullOrEmpty(row["pmSpsj"].ToString()))
                    {
                        DateTime spsj;
                        if (DateTime.TryParse(row["pmSpsj"].ToString(), out spsj))
                            pmSpsj = spsj;
                    }
                    if (pmSpsj == null) continue;

                    var djbh = row["djbh"].ToString();
                    // hasPO uses the same test as the summaries, so a line appears under the same
                    // label here as in their counts.
                    var hasPO = !string.IsNullOrEmpty(djbh) && poDateMap.ContainsKey(djbh) && poDateMap[djbh] > DateTime.MinValue;

                    int certifyDays;
                    string itemRisk;

                    if (hasPO)
                    {
                        var firstPoDate = poDateMap[djbh];
                        certifyDays = (int)(firstPoDate - pmSpsj.Value).TotalDays;
                        if (certifyDays > highThreshold)
                            itemRisk = "高";
                        else if (certifyDays > lowThreshold)
                            itemRisk = "中";
                        else
                            itemRisk = "低";
                    }
                    else
                    {
                        var endDate = DateTime.Now;
                        certifyDays = (int)(endDate - pmSpsj.Value).TotalDays;
                        if (certifyDays > highThreshold)
                            itemRisk = "超高";
                        else
                            itemRisk = "低";
                    }

                    // Applied after classification, as in GetAuditLeadtimeLevel2, so a cell
                    // clicked there lists the same lines.
                    if (!string.IsNullOrEmpty(riskLevel) && itemRisk != riskLevel) continue;

                    // The buyer is compared after trimming. "未分配" selects lines whose buyer is
                    // null, empty or blank, and any other value must match exactly.
                    if (!string.IsNullOrEmpty(buyer))
                    {
                        var rowBuyer = row["yfcgfzr"] == DBNull.Value ? "" : row["yfcgfzr"].ToString().Trim();
                        if (buyer == "未分配")
                        {
                            if (!string.IsNullOrEmpty(rowBuyer)) continue;
                        }
                        else
                        {
                            if (rowBuyer != buyer) continue;
                        }
                    }

                    // yfcgfzr is returned untrimmed, while firstPoDate is empty when no PO is
                    // known and days is measured to now in that case.
                    filteredRows.Add(new Dictionary<string, object>
                    {
                        { "lcbh", row["lcbh"].ToString() },
                        { "djbh", djbh },
                        { "yfxmName", row["yfxmName"] == DBNull.Value ? "" : row["yfxmName"].ToString() },
                        { "yfcgfzr", row["yfcgfzr"] == DBNull.Value ? "" : row["yfcgfzr"].ToString() },
                        { "xh", row["xh"].ToString() },
                        { "wlmc", row["wlmc"] == DBNull.Value ? "" : row["wlmc"].ToString() },
                        { "wlgg", row["wlgg"] == DBNull.Value ? "" : row["wlgg"].ToString() },
                        { "pmSpsj", pmSpsj.Value.ToString("yyyy-MM-dd HH:mm:ss") },
                        { "firstPoDate", hasPO ? poDateMap[djbh].ToString("yyyy-MM-dd") : "" },
                        { "days", certifyDays },
                        { "riskLevel", itemRisk },
                        { "ytUse", ytUse }
                    });
                }

                var total = filteredRows.Count;
                // For page 3 with pageSize 50, skip is 100 and rows 101 to 150 are returned. A
                // page past the end gives an empty list with the full total.
                var skip = (page - 1) * pageSize;
                var list = filteredRows.Skip(skip).Take(pageSize).ToList();

                return Ok(new
                {
                    code = true,
                    total,
                    page,
                    pageSize,
                    list
                });
            }
            catch (Exception ex)
            {
                Logger.Error("获取研发订单审批与转单考核时效三级看板异常:", ex);
                return Ok(new { code = false, msg = ex.Message });
            }
            finally
            {
                myHelper.Dispose();
            }
        }

        /// <summary>
        /// 获取研发订单到料考核时效达标率看板数据（汇总）
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult GetAuditReceiveLevel1()
        {
            MySqlUtils myHelper = new MySqlUtils();
            try
            {
                WmsCommonFunction.UpUserCount("20260904004", "研发订单到料考核时效一级看板");

                // The receipt view has its own setting keys and a default high limit of 4. The
                // same fallbacks apply: a missing or non-positive high limit returns to 4, and a
                // missing or negative low limit returns to 2.
                var highThreshold = 4;
                var lowThreshold = 2;
                int.TryParse(ConfigurationManager.AppSettings["AuditReceiveHigh"], out highThreshold);
                if (!int.TryParse(ConfigurationManager.AppSettings["AuditReceiveLow"], out lowThreshold)) lowThreshold = 2;
                if (highThreshold <= 0) highThreshold = 4;
                if (lowThreshold < 0) lowThreshold = 2;

                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                myHelper.ConnectionString = oaConnStr;
                myHelper.GetConnection();

                // No approval-log subquery here; the detail date columns cnjhjfrq, yfjhjfrq, dhrq
                // and wlbz are read by CalcReceiveRisk from the row itself.
                string sql = @"
SELECT
    S.id AS mainid, S.lcbh, S.djbh, S.yt, S.sqrq,
    COALESCE(NULLIF(S.yt, ''), '1') AS ytUse,
    S1.xh, S1.cnjhjfrq, S1.yfjhjfrq, S1.dhrq, S1.wlbz
FROM formtable_main_23 S
LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
WHERE YEAR(S.sqrq) = YEAR(CURDATE())
  AND S.lcbh LIKE 'YFCGSQ%'";

                var dt = myHelper.ExecQuery(sql);

                var djbhList = new List<string>();
                foreach (DataRow row in dt.Rows)
                {
                    var djbh = row["djbh"].ToString();
                    if (!string.IsNullOrEmpty(djbh) && !djbhList.Contains(djbh)) djbhList.Add(djbh);
                }
                // Receipt dates keyed by djbh, fetched once for all distinct order numbers and
                // shared by all three modes.
                var receiveDateMap = BuildReceiveDateMapBySp(djbhList);

                // Every line is scored once per mode, each mode having its own full 4×3 grid of
                // zero-initialised cells.
                var modes = new[] { "project", "promise", "std" };
                var modeStat = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>();
                foreach (var m in modes)
                {
                    modeStat[m] = new Dictionary<string, Dictionary<string, int>>
                    {
                        { "超高", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } },
                        { "高", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } },
                        { "中", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } },
                        { "低", new Dictionary<string, int> { { "0", 0 }, { "1", 0 }, { "2", 0 } } }
                    };
                }

                var seenKey = new HashSet<string>();
                int itemCount = 0;

                foreach (DataRow row in dt.Rows)
                {
                    var mainid = row["mainid"].ToString();
                    var xh = row["xh"].ToString();
                    var dedupKey = mainid + "_" + xh;
                    if (seenKey.Contains(dedupKey)) continue;
                    seenKey.Add(dedupKey);
                    // Counted for every deduplicated line, even when a mode skips it, so each
                    // mode's cells can sum to less than total.
                    itemCount++;

                    var yt = row["ytUse"].ToString();
                    if (yt != "0" && yt != "1" && yt != "2") yt = "1";

                    foreach (var mode in modes)
                    {
                        int days;
                        bool hasReceive;
                        // The days, hasReceive and third out values are not used for the summary;
                        // only the returned label is tallied.
                        string itemRisk = CalcReceiveRisk(mode, row, receiveDateMap, highThreshold, lowThreshold, out days, out hasReceive, out _);
                        // A null label means the line is not counted for this mode; the other
                        // modes are still evaluated.
                        if (itemRisk == null) continue;
                        // The label is used directly as a key, so any value other than the four
                        // preset labels would throw KeyNotFoundException and end in code=false.
                        modeStat[mode][itemRisk][yt]++;
                    }
                }

                // modeStat is nested as mode, then risk label, then yt, then count, next to the
                // thresholds actually applied.
                return Ok(new
                {
                    code = true,
                    highThreshold,
                    lowThreshold,
                    total = itemCount,
                    modeStat
                });
            }
            catch (Exception ex)
            {
                Logger.Error("获取研发订单到料考核时效一级看板异常:", ex);
                return Ok(new { code = false, msg = ex.Message });
            }
            finally
            {
                myHelper.Dispose();
            }
        }
    }
}
