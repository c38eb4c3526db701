/*
 * Serves two GET boards over current-year purchase request lines from the OA MySQL database:
 * GetAuditReceiveLevel2 counts lines per R&D project and buyer, and GetAuditReceiveLevel3 returns
 * the matching lines one by one, in pages. Both endpoints run the same pipeline: they read the
 * thresholds, query header and detail rows, and collect the distinct djbh values for one
 * BuildReceiveDateMapBySp lookup. Each detail line is then deduplicated, filtered by yt and risk
 * level, and rated by CalcReceiveRisk. Each call opens and disposes its own MySqlUtils connection,
 * and any exception is returned as a success=false payload rather than an HTTP error.
 */
using Kingdee.BOS.WebApi.Client;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    public partial class ProcurementController : ApiController
    {
        /// <summary>
        /// One log4net logger for the controller type, shared by every part of this partial class.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ProcurementController));
        /// <summary>
        /// 研发采购到料考核时效二级看板（汇总，从 MySQL OA 库读取 formtable_main_23）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetAuditReceiveLevel2(string riskLevel = "", string yt = "", string checkType = "project")
        {
            // Created outside the try so the finally block can dispose it even when reading the
            // settings or opening the connection throws.
            NorvoRo.Common.MySqlUtils sqlUtils = new NorvoRo.Common.MySqlUtils();
            try
            {
                // Records a use of this board before any data is read, so failed requests are
                // counted too.
                NorvoRo.Common.WmsCommonFunction.UpUserCount("20260904005", "研发订单到料考核时效二级看板");
                // When a setting is missing or unparsable, TryParse writes 0 over these defaults.
                // The checks below restore the high threshold (0 or less becomes 4). A low
                // threshold of 0 is kept; a missing or negative value goes back to 2.
                int highThreshold = 4;
                int lowThreshold = 2;
                int.TryParse(ConfigurationManager.AppSettings["AuditReceiveHigh"], out highThreshold);
                if (!int.TryParse(ConfigurationManager.AppSettings["AuditReceiveLow"], out lowThreshold)) lowThreshold = 2;
                if (highThreshold <= 0) highThreshold = 4;
                if (lowThreshold < 0) lowThreshold = 2;

                // A missing OAConnection entry makes this throw, and the catch below reports it as
                // success=false.
                string connStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                sqlUtils.ConnectionString = connStr;
                sqlUtils.GetConnection();

                // Selects only requests whose sqrq falls in the database server's current year and
                // whose lcbh starts with YFCGSQ. The LEFT JOIN yields one row per detail line.
                // ytUse turns a null or empty yt into '1'.
                string sql = @"
SELECT
    S.id AS mainid, S.lcbh, S.djbh, S.yt, S.sqrq,
    COALESCE(NULLIF(S.yt, ''), '1') AS ytUse,
    S1.xh, S1.cnjhjfrq, S1.yfjhjfrq, S1.dhrq, S1.wlbz,
    S4.id AS yfxmId, S4.yfxm AS yfxmName,
    S1.yfcgfzr AS yfcgfzr
FROM formtable_main_23 S
LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
WHERE YEAR(S.sqrq) = YEAR(CURDATE())
  AND S.lcbh LIKE 'YFCGSQ%'";

                DataTable dt = sqlUtils.ExecQuery(sql);

                // 按 djbh 去重收集
                List<string> djbhList = new List<string>();
                // Collects each non-empty djbh once, in first-seen order, so the receive dates are
                // fetched in one call for all rows.
                foreach (DataRow row in dt.Rows)
                {
                    string djbh = row["djbh"].ToString();
                    if (!string.IsNullOrEmpty(djbh) && !djbhList.Contains(djbh))
                        djbhList.Add(djbh);
                }
                // The returned map is keyed by djbh plus "_" plus xh, as the Level 3 lookup builds
                // it.
                Dictionary<string, DateTime> firstReceiveMap = BuildReceiveDateMapBySp(djbhList);

                // 收集所有采购员，按研发项目 + 采购员 分组计数
                HashSet<string> buyerSet = new HashSet<string>();
                Dictionary<string, Dictionary<string, int>> projectBuyerCount = new Dictionary<string, Dictionary<string, int>>();
                Dictionary<string, string> projectNameMap = new Dictionary<string, string>();

                // Holds mainid_xh keys, so a detail line reached through more than one joined row
                // is counted once.
                HashSet<string> counted = new HashSet<string>();
                int totalOrders = 0;

                foreach (DataRow row in dt.Rows)
                {
                    string mainId = row["mainid"].ToString();
                    string xh = row["xh"].ToString();
                    string key = mainId + "_" + xh;
                    if (counted.Contains(key)) continue;
                    counted.Add(key);
                    string rowYt = row["ytUse"].ToString();
                    // Any yt other than 0, 1 or 2 is treated as 1, so a filter of yt=1 also picks
                    // up those rows.
                    if (rowYt != "0" && rowYt != "1" && rowYt != "2") rowYt = "1";
                    if (!string.IsNullOrEmpty(yt) && rowYt != yt) continue;

                    string itemRisk = CalcReceiveRisk(checkType, row, firstReceiveMap, highThreshold, lowThreshold, out int days, out bool hasReceive, out string baseField);
                    // A null risk means the line has no rating for this checkType. It is left
                    // out of every total, including totalOrders.
                    if (itemRisk == null) continue;

                    // 接收风险过滤
                    if (!string.IsNullOrEmpty(riskLevel) && itemRisk != riskLevel) continue;

                    // Each increment here matches exactly one project/buyer increment below, so
                    // totalOrders equals the sum of all row totals.
                    totalOrders++;

                    // A null project id from the LEFT JOIN groups under 未指定. Level 3 selects the
                    // same rows with S4.id IS NULL.
                    string yfxmIdVal = row["yfxmId"] == DBNull.Value ? "" : row["yfxmId"].ToString();
                    if (string.IsNullOrEmpty(yfxmIdVal)) yfxmIdVal = "未指定";
                    if (!projectNameMap.ContainsKey(yfxmIdVal))
                    {
                        // The first name seen for a project id is kept for its row.
                        projectNameMap[yfxmIdVal] = row["yfxmName"] == DBNull.Value ? "未指定" : row["yfxmName"].ToString();
                    }

                    // Buyer names are trimmed, and an empty or null buyer becomes the 未分配 column.
                    string buyerVal = row["yfcgfzr"] == DBNull.Value ? "" : row["yfcgfzr"].ToString().Trim();
                    string buyerKey = string.IsNullOrEmpty(buyerVal) ? "未分配" : buyerVal;
                    buyerSet.Add(buyerKey);

                    if (!projectBuyerCount.ContainsKey(yfxmIdVal))
                        projectBuyerCount[yfxmIdVal] = new Dictionary<string, int>();
                    if (!projectBuyerCount[yfxmIdVal].ContainsKey(buyerKey))
                        projectBuyerCount[yfxmIdVal][buyerKey] = 0;
                    projectBuyerCount[yfxmIdVal][buyerKey]++;
                }

                // 构建返回数据
                List<Dictionary<string, object>> resultList = new List<Dictionary<string, object>>();
                // One result row per project, with its total and then one key per buyer.
                foreach (var proj in projectBuyerCount)
                {
                    var row = new Dictionary<string, object>
                    {
                        ["yfxmId"] = proj.Key,
                        ["yfxmName"] = projectNameMap.ContainsKey(proj.Key) ? projectNameMap[proj.Key] : "未指定",
                        ["total"] = proj.Value.Sum(x => x.Value)
                    };
                    // Every buyer seen in any project becomes a column in every row, with 0 where
                    // this project has no lines for that buyer.
                    foreach (string buyer in buyerSet)
                    {
                        row[buyer] = proj.Value.ContainsKey(buyer) ? proj.Value[buyer] : 0;
                    }
                    resultList.Add(row);
                }

                // Buyers sort by "0"+name, while 未分配 sorts by "1", so unassigned comes last; for
                // example Li and 未分配 give keys "0Li" and "1".
                return Ok(new
                {
                    success = true,
                    totalOrders = totalOrders,
                    buyers = buyerSet.OrderBy(x => x == "未分配" ? "1" : "0" + x).ToList(),
                    data = resultList
                });
            }
            catch (Exception ex)
            {
                Logger.Error("获取研发订单到料考核时效二级看板异常:", ex);
                // Errors come back with HTTP 200 and success=false, carrying the exception
                // message.
                return Ok(new { success = false, msg = ex.Message });
            }
            finally
            {
                // Runs on both the success and the error path, releasing the connection opened
                // above.
                sqlUtils.Dispose();
            }
        }

        /// <summary>
        /// 研发采购到料考核时效三级看板（明细，从 MySQL OA 库读取 formtable_main_23）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetAuditReceiveLevel3(int page = 1, int pageSize = 50, string yfxmId = "", string riskLevel = "", string yt = "", string buyer = "", string checkType = "project")
        {
            NorvoRo.Common.MySqlUtils sqlUtils = new NorvoRo.Common.MySqlUtils();
            try
            {
                // Records a use of the detail board, as Level 2 does for its own board.
                NorvoRo.Common.WmsCommonFunction.UpUserCount("20260904006", "研发订单到料考核时效三级看板");
                int highThreshold = 4;
                int lowThreshold = 2;
                // Same threshold defaults and corrections as Level 2, so both boards rate lines
                // alike.
                int.TryParse(ConfigurationManager.AppSettings["AuditReceiveHigh"], out highThreshold);
                if (!int.TryParse(ConfigurationManager.AppSettings["AuditReceiveLow"], out lowThreshold)) lowThreshold = 2;
                if (highThreshold <= 0) highThreshold = 4;
                if (lowThreshold < 0) lowThreshold = 2;

                string connStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                sqlUtils.ConnectionString = connStr;
                sqlUtils.GetConnection();

                // 构建动态 WHERE
                List<string> whereConditions = new List<string>
                {
                    "YEAR(S.sqrq) = YEAR(CURDATE())",
                    "S.lcbh LIKE 'YFCGSQ%'"
                };
                // Only the parsed integer enters the SQL text. A non-numeric yfxmId makes
                // int.Parse throw, which ends up as success=false.
                if (!string.IsNullOrEmpty(yfxmId) && yfxmId != "未指定")
                    whereConditions.Add("S4.id = " + int.Parse(yfxmId));
                else if (yfxmId == "未指定")
                    whereConditions.Add("S4.id IS NULL");

                string whereClause = string.Join(" AND ", whereConditions);

                // Same source rows as Level 2, plus the material columns. They are sorted by sqrq
                // and then djbh, newest first, so pages stay in that order.
                string sql = @"
SELECT
    S.id AS mainid, S.requestId, S.lcbh, S.djbh, S.sqrq,
    COALESCE(NULLIF(S.yt, ''), '1') AS ytUse,
    S4.yfxm AS yfxmName,
    S1.xh, S1.wlmc, S1.wlgg, S1.yfcgfzr AS yfcgfzr,
    S1.cnjhjfrq, S1.yfjhjfrq, S1.dhrq, S1.wlbz
FROM formtable_main_23 S
LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
WHERE " + whereClause + @"
ORDER BY S.sqrq DESC, S.djbh DESC";

                DataTable dt = sqlUtils.ExecQuery(sql);

                // 收集 djbh 去重
                List<string> djbhList = new List<string>();
                // Distinct djbh values for the single receive-date lookup, as in Level 2.
                foreach (DataRow row in dt.Rows)
                {
                    string djbh = row["djbh"].ToString();
                    if (!string.IsNullOrEmpty(djbh) && !djbhList.Contains(djbh))
                        djbhList.Add(djbh);
                }
                Dictionary<string, DateTime> firstReceiveMap = BuildReceiveDateMapBySp(djbhList);

                List<Dictionary<string, object>> allData = new List<Dictionary<string, object>>();
                HashSet<string> counted = new HashSet<string>();

                // Deduplication, yt normalisation, risk rating and risk filter follow the same
                // steps as Level 2, so the lines listed here match that board's counts.
                foreach (DataRow row in dt.Rows)
                {
                    string mainId = row["mainid"].ToString();
                    string xh = row["xh"].ToString();
                    string key = mainId + "_" + xh;
                    if (counted.Contains(key)) continue;
                    counted.Add(key);
                    string rowYt = row["ytUse"].ToString();
                    if (rowYt != "0" && rowYt != "1" && rowYt != "2") rowYt = "1";
                    if (!string.IsNullOrEmpty(yt) && rowYt != yt) continue;

                    string itemRisk = CalcReceiveRisk(checkType, row, firstReceiveMap, highThreshold, lowThreshold, out int days, out bool hasReceive, out string baseField);
                    if (itemRisk == null) continue;

                    // 接收风险过滤
                    if (!string.IsNullOrEmpty(riskLevel) && itemRisk != riskLevel) continue;

                    // 采购员过滤
                    if (!string.IsNullOrEmpty(buyer))
                    {
                        // Uses the same trimming and the same 未分配 key as the Level 2 buyer
                        // columns, so a column name from there selects the same lines.
                        string rowBuyer = row["yfcgfzr"] == DBNull.Value ? "" : row["yfcgfzr"].ToString().Trim();
                        if (buyer == "未分配")
                        {
                            if (!string.IsNullOrEmpty(rowBuyer)) continue;
                        }
                        else if (rowBuyer != buyer)
                        {
                            continue;
                        }
                    }

                    string djbh = row["djbh"].ToString();
                    // The receive map is keyed by document number and line number, joined with an
                    // underscore.
                    string firstReceiveKey = djbh + "_" + row["xh"].ToString();
                    string firstReceiveDate = "";
                    // A first receive date is shown only for lines that have a receipt. Otherwise it stays
                    // empty even when the lookup has one.
                    if (hasReceive && firstReceiveMap.ContainsKey(firstReceiveKey))
                    {
                        firstReceiveDate = firstReceiveMap[firstReceiveKey].ToString("yyyy-MM-dd");
                    }

                    string baseDate = "";
                    // This call's out parameter replaces the baseField set by CalcReceiveRisk, so
                    // the value returned is the one from TryGetReceiveBaseDate; baseDate stays
                    // empty when it returns false.
                    if (TryGetReceiveBaseDate(checkType, row, out DateTime baseDt, out baseField))
                        baseDate = baseDt.ToString("yyyy-MM-dd");

                    // days is sent as null when the line has no receipt, rather than as whatever
                    // CalcReceiveRisk wrote.
                    allData.Add(new Dictionary<string, object>
                    {
                        ["lcbh"] = row["lcbh"].ToString(),
                        ["djbh"] = djbh,
                        ["xh"] = row["xh"].ToString(),
                        ["wlmc"] = row["wlmc"] == DBNull.Value ? "" : row["wlmc"].ToString(),
                        ["wlgg"] = row["wlgg"] == DBNull.Value ? "" : row["wlgg"].ToString(),
                        ["yfxmName"] = row["yfxmName"] == DBNull.Value ? "" : row["yfxmName"].ToString(),
                        ["yfcgfzr"] = row["yfcgfzr"] == DBNull.Value ? "" : row["yfcgfzr"].ToString(),
                        ["baseField"] = baseField,
                        ["baseDate"] = baseDate,
                        ["firstReceiveDate"] = firstReceiveDate,
                        ["days"] = hasReceive ? (int?)days : null,
                        ["riskLevel"] = itemRisk,
                        ["ytUse"] = rowYt
                    });
                }

                int total = allData.Count;
                // Paging is done in memory after filtering; for example, page 3 with pageSize 50
                // skips 100 lines and takes up to 50. A page of 0 or less gives a negative skip,
                // which Skip treats as 0.
                int startIndex = (page - 1) * pageSize;
                List<Dictionary<string, object>> pageData = allData.Skip(startIndex).Take(pageSize).ToList();

                return Ok(new
                {
                    success = true,
                    total = total,
                    page = page,
                    pageSize = pageSize,
                    data = pageData
                });
            }
            catch (Exception ex)
            {
                Logger.Error("获取研发订单到料考核时效三级看板异常:", ex);
                // As in Level 2, the failure is returned with HTTP 200 and success=false.
                return Ok(new { success = false, msg = ex.Message });
            }
            finally
            {
                sqlUtils.Dispose();
            }
        }
    }
}
