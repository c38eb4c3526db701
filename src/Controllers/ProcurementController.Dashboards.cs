/*
 * Serves read-only dashboards over procurement and delivery data in the OA MySQL database. Each
 * action takes the "OAConnection" connection string, runs one SQL statement built by concatenating
 * SqlEscape-wrapped parameters, reshapes the DataTable into dictionaries and disposes its
 * MySqlUtils in finally. The procurement drill-down goes from month×status counts, to projects for
 * one month and status, to aging buckets, to line rows. Delivery goes from per-project counts, to
 * per-person counts, to line rows. Errors come back as HTTP 200 with success=false and the
 * exception message, so clients must check the success flag.
 */
using NorvoRo.Common;
using log4net;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    public partial class ProcurementController : ApiController
    {
        /// <summary>
        /// 获取采购看板统计数据（按月份、业务状态统计）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetProcurementDashboard()
        {
            // Created before the try block so that the finally block can dispose it whether the
            // query succeeds or throws.
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                // This call is inside the try block, so if it throws, the caller gets
                // success=false and no query runs.
                WmsCommonFunction.UpUserCount("20260728001", "采购看板");

                // ConfigurationManager returns null for an unknown connection-string name, so a
                // missing "OAConnection" entry throws here and ends as a success=false reply.
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                // Counts detail lines (dt1 rows), not forms. Only forms whose sqrq falls in the
                // current calendar year are included, grouped by yyyy-MM month and ywzt. A form
                // with three detail lines in status 2 adds 3 to that month's "2" cell.
                string sql = @"
                    SELECT DATE_FORMAT(S.sqrq, '%Y-%m') AS month, S1.ywzt, COUNT(*) AS cnt
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE())
                    GROUP BY DATE_FORMAT(S.sqrq, '%Y-%m'), S1.ywzt
                    ORDER BY month, S1.ywzt";
                DataTable dt = oaMysqlSer.ExecQuery(sql);

                // 状态标签
                var statusLabels = new Dictionary<string, string>
                {
                    {"1", "采购订单-转单追踪"},
                    {"2", "供应链-待供应商报价"},
                    {"3", "供应链-待ED审批"},
                    {"4", "供应链-ED驳回，重新议价"},
                    {"5", "供应链-ED已审批"},
                    {"6", "研发-采购申请驳回"},
                    {"7", "研发-采购申请撤回"},
                    {"8", "研发-采购申请取消"},
                    {"9", "研发-量产复用件"}
                };

                // summary maps month → status → count. allStatus keeps per-status totals across
                // months for the final row. months and status collect every key seen, so the table
                // can be squared off later.
                var summary = new Dictionary<string, Dictionary<string, int>>();
                var allStatus = new Dictionary<string, int>();
                var months = new HashSet<string>();
                var status = new HashSet<string>();

                foreach (DataRow row in dt.Rows)
                {
                    // month comes from DATE_FORMAT as a "yyyy-MM" string. It is used unchanged as
                    // a dictionary key and as the value passed to the detail actions.
                    string month = row["month"].ToStringEx();
                    string ywzt = row["ywzt"].ToStringEx();
                    int cnt = Convert.ToInt32(row["cnt"]);
                    // Blank statuses share the code "0", which GetProcurementDashboardDetail
                    // expands back to NULL, '' or '0'.
                    if (string.IsNullOrEmpty(ywzt)) ywzt = "0";

                    if (!summary.ContainsKey(month)) summary[month] = new Dictionary<string, int>();
                    // SQL returns NULL and '' as separate groups, and both become "0" here. The
                    // cell adds to any earlier count instead of overwriting it, so NULL=2 and ''=3
                    // give "0"=5.
                    summary[month][ywzt] = (summary[month].ContainsKey(ywzt) ? summary[month][ywzt] : 0) + cnt;
                    months.Add(month);
                    status.Add(ywzt);

                    // Accumulates the same cnt as the monthly cell, so each total in the closing
                    // row equals the sum of its column.
                    if (!allStatus.ContainsKey(ywzt)) allStatus[ywzt] = 0;
                    allStatus[ywzt] += cnt;
                }

                // Both lists sort as strings. "yyyy-MM" months come out in date order, but a
                // status "10" would sort before "2".
                var sortedMonths = months.OrderBy(m => m).ToList();
                var sortedStatus = status.OrderBy(s => s).ToList();

                var result = new List<Dictionary<string, object>>();
                foreach (var month in sortedMonths)
                {
                    // Every month row gets a key for every status seen in any month. This keeps
                    // the column set the same across rows and fills gaps with 0.
                    var item = new Dictionary<string, object> { ["month"] = month };
                    foreach (var st in sortedStatus)
                    {
                        item[st] = summary[month].ContainsKey(st) ? summary[month][st] : 0;
                    }
                    result.Add(item);
                }

                // The "合计" row is appended last, after the month rows, so clients find it at the
                // end of data.
                var totalRow = new Dictionary<string, object> { ["month"] = "合计" };
                foreach (var st in sortedStatus)
                {
                    totalRow[st] = allStatus.ContainsKey(st) ? allStatus[st] : 0;
                }
                result.Add(totalRow);

                // statusCols gives the column order. statusLabels covers only codes "1" to "9", so
                // a "0" column or any other code has no label in this reply.
                return Ok(new { success = true, data = result, statusCols = sortedStatus, statusLabels = statusLabels });
            }
            catch (Exception ex)
            {
                // The error is logged, then returned with Ok, so the HTTP status stays 200 and
                // only success=false signals the failure.
                Logger.Error("获取采购看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                // Runs on both the success and the error path, so the connection is released
                // whatever the outcome.
                oaMysqlSer.Dispose();
            }
        }

        /// <summary>
        /// 获取采购看板二级列表（按月份+业务状态，按研发项目分组）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetProcurementDashboardDetail(string month, string ywzt)
        {
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                // "0" stands for the blank-status column of the top-level table, so it selects
                // NULL, '' and '0'. Any other value is compared as an exact string.
                string ywztWhere = ywzt == "0"
                    ? "(S1.ywzt IS NULL OR S1.ywzt = '' OR S1.ywzt = '0')"
                    : "S1.ywzt = '" + SqlEscape(ywzt) + "'";

                // Filters only on the "yyyy-MM" month string, with no year clause. The LEFT JOIN
                // keeps lines whose form has no project, and those lines get a null yfxmmc.
                string sql = @"
                    SELECT S4.yfxm AS yfxmmc, S1.twobj, S1.yfcgfzr, S1.id
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE DATE_FORMAT(S.sqrq, '%Y-%m') = '" + SqlEscape(month) + @"'
                      AND " + ywztWhere + @"
                    ORDER BY S4.yfxm, S1.xh";

                DataTable dt = oaMysqlSer.ExecQuery(sql);

                var grouped = new Dictionary<string, Dictionary<string, object>>();
                var allPersons = new HashSet<string>();

                foreach (DataRow row in dt.Rows)
                {
                    string yfxmmc = row["yfxmmc"].ToStringEx();
                    // Lines with no project name are grouped under the placeholder label instead
                    // of a null key.
                    if (string.IsNullOrEmpty(yfxmmc)) yfxmmc = "(未指定项目)";
                    string twobj = row["twobj"].ToStringEx();
                    string yfcgfzr = row["yfcgfzr"].ToStringEx();

                    // Each project row starts with the counters at 0. Per-person keys are added
                    // lazily below and zero-filled later.
                    if (!grouped.ContainsKey(yfxmmc))
                        grouped[yfxmmc] = new Dictionary<string, object>
                        {
                            ["yfxmmc"] = yfxmmc,
                            ["total"] = 0,
                            ["hasPrice"] = 0,
                            ["noPrice"] = 0
                        };

                    var g = grouped[yfxmmc];
                    g["total"] = (int)g["total"] + 1;
                    // A line is counted in exactly one bucket, so total = hasPrice + noPrice + the
                    // sum of its "_cg_" keys. For example, twobj "12.5" goes to hasPrice; twobj
                    // "0" with person "A" goes to _cg_A; an empty twobj with no person goes to
                    // noPrice. The decimal is parsed with the current culture.
                    bool priced = decimal.TryParse(twobj, out decimal p) && p > 0;
                    if (priced) g["hasPrice"] = (int)g["hasPrice"] + 1;
                    else if (string.IsNullOrEmpty(yfcgfzr)) g["noPrice"] = (int)g["noPrice"] + 1;
                    else
                    {
                        // Person names are prefixed so that they cannot collide with the fixed
                        // keys yfxmmc, total, hasPrice and noPrice.
                        string key = "_cg_" + yfcgfzr;
                        g[key] = g.ContainsKey(key) ? (int)g[key] + 1 : 1;
                    }

                    // People are collected from priced lines as well, so a person column can exist
                    // where every project shows 0.
                    if (!string.IsNullOrEmpty(yfcgfzr)) allPersons.Add(yfcgfzr);
                }

                var sortedPersons = allPersons.OrderBy(p => p).ToList();

                // Zero-filling gives every project row every "_cg_" key. The total loop below
                // casts item[key] directly and would throw KeyNotFoundException without this.
                foreach (var kv in grouped)
                    foreach (var person in sortedPersons)
                    {
                        string key = "_cg_" + person;
                        if (!kv.Value.ContainsKey(key)) kv.Value[key] = 0;
                    }

                var list = new List<Dictionary<string, object>>();
                // Projects are ordered by name as strings, and the placeholder group sorts among
                // them by the same rule.
                foreach (var kv in grouped.OrderBy(k => k.Key))
                    list.Add(kv.Value);

                var totalRow = new Dictionary<string, object> { ["yfxmmc"] = "合计" };
                int total = 0, hasPrice = 0, noPrice = 0;
                foreach (var item in list)
                {
                    total += (int)item["total"];
                    hasPrice += (int)item["hasPrice"];
                    noPrice += (int)item["noPrice"];
                }
                totalRow["total"] = total;
                totalRow["hasPrice"] = hasPrice;
                totalRow["noPrice"] = noPrice;
                foreach (var person in sortedPersons)
                {
                    int personTotal = 0;
                    string key = "_cg_" + person;
                    // Sums each person's column across the project rows. The zero-fill above
                    // guarantees that the key exists in each row.
                    foreach (var item in list) personTotal += (int)item[key];
                    totalRow[key] = personTotal;
                }
                list.Add(totalRow);

                // persons gives the column order. Clients rebuild each column key as "_cg_" plus
                // the name.
                return Ok(new { success = true, data = list, persons = sortedPersons });
            }
            catch (Exception ex)
            {
                Logger.Error("获取采购看板二级列表异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                oaMysqlSer.Dispose();
            }
        }

        /// <summary>
        /// 获取采购看板三级列表（按月份+项目，按业务状态和账期分组）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetProcurementDashboardDetailItems(string month, string yfxm)
        {
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                // Only the latest request log date of logtypes 0 and 2 is left-joined, so each line
                // appears and is counted once. A line with no log row gets a null dayDiff.
                string sql = @"
                    SELECT S1.id, S1.ywzt,
                           DATEDIFF(CURDATE(), LEFT(wrl.operatedate, 10)) AS dayDiff
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN (SELECT requestid, MAX(operatedate) AS operatedate FROM workflow_requestlog WHERE logtype IN ('0','2') GROUP BY requestid) wrl ON wrl.requestid = S.requestId
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE DATE_FORMAT(S.sqrq, '%Y-%m') = '" + SqlEscape(month) + @"'
                      AND S4.yfxm = '" + SqlEscape(yfxm) + @"'
                      AND S1.ywzt IN ('2','3')
                    ORDER BY wrl.operatedate DESC
                    LIMIT 10000";

                // The query returns at most 10000 lines, newest log first. Lines beyond that are
                // not counted in any bucket.
                DataTable dt = oaMysqlSer.ExecQuery(sql);

                // Buckets exist only for statuses 2 and 3, matching the SQL IN filter. Prefilling
                // with 0 means the reply always carries all six status×range cells, even when the
                // query returns no rows.
                var ywztList = new int[] { 2, 3 };
                var rangeTypes = new string[] { "3以内", "3-7天", "7天以上" };

                var result = new Dictionary<string, Dictionary<string, int>>();
                foreach (var ywzt in ywztList)
{
                    result[ywzt.ToString()] = new Dictionary<string, int>();
                    foreach (var rt in rangeTypes)
                        result[ywzt.ToString()][rt] = 0;
                }

                foreach (DataRow row in dt.Rows)
                {
                    string ywzt = row["ywzt"].ToStringEx();
                    string dayDiff = row["dayDiff"].ToStringEx();

                    int diff;
                    // A dayDiff that does not parse as an int is skipped and counted in no bucket.
                    if (!int.TryParse(dayDiff, out diff))
                        continue;

                    string rangeType;
                    // Day gaps of 3 or less, including 0 and negatives, fall in the first bucket,
                    // 4 to 7 in the second, and 8 or more in the third. For example, 3 goes to
                    // "3以内", 4 to "3-7天" and 8 to "7天以上". GetProcurementDashboardLevel4 uses the
                    // same boundaries in SQL.
                    if (diff <= 3) rangeType = "3以内";
                    else if (diff <= 7) rangeType = "3-7天";
                    else rangeType = "7天以上";

                    // Skips any status other than the prefilled 2 and 3.
                    if (result.ContainsKey(ywzt) && result[ywzt].ContainsKey(rangeType))
                        result[ywzt][rangeType]++;
                }

                // Echoes month and yfxm so the client can pass them to
                // GetProcurementDashboardLevel4 together with a status and a range label.
                return Ok(new { success = true, data = result, yfxm = yfxm, month = month });
            }
            catch (Exception ex)
            {
                Logger.Error("获取采购看板三级列表异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                oaMysqlSer.Dispose();
            }
        }

        /// <summary>
        /// Returns the distinct non-empty ywzt values for one month and one project name,
        /// serialised straight from the DataTable without reshaping. Unlike the other actions, its
        /// catch block returns the message without logging it.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetProcurementDashboardYwztSummary(string month, string yfxm, string ywzt)
        {
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                // The condition on S4.yfxm drops lines whose form has no project, even though the
                // join is a LEFT JOIN.
                string sql = @"
                    SELECT DISTINCT S1.ywzt
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE DATE_FORMAT(S.sqrq, '%Y-%m') = '" + SqlEscape(month) + @"'
                      AND S4.yfxm = '" + SqlEscape(yfxm) + @"'
                      AND S1.ywzt IS NOT NULL AND S1.ywzt != ''";

                DataTable dt = oaMysqlSer.ExecQuery(sql);

                return Ok(new { success = true, data = dt });
            }
            catch (Exception ex)
            {
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                oaMysqlSer.Dispose();
            }
        }

        /// <summary>
        /// Lists the detail lines behind one aging bucket of GetProcurementDashboardDetailItems,
        /// filtered by month, project name, exact ywzt and range label.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetProcurementDashboardLevel4(string month, string yfxm, string ywzt, string rangeType)
        {
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                string rangeSql;
                // Only the two exact labels get their own ranges. Any other rangeType, including
                // null or a misspelling, falls through to the "> 7" condition.
                if (rangeType == "3以内") rangeSql = "DATEDIFF(CURDATE(), LEFT(wrl.operatedate, 10)) <= 3";
                else if (rangeType == "3-7天") rangeSql = "DATEDIFF(CURDATE(), LEFT(wrl.operatedate, 10)) BETWEEN 4 AND 7";
                else rangeSql = "DATEDIFF(CURDATE(), LEFT(wrl.operatedate, 10)) > 7";

                // A line without a matching log row has a NULL DATEDIFF. Every range comparison
                // then yields NULL, so that line never appears, in the same way the bucket counts
                // skip it.
                string sql = @"
                    SELECT S.lcbh, S.djbh, S1.xh, S5.wlbm AS wlbmCode, S1.wlmc, S1.sqsl, S1.onebj, S1.twobj,
                           S1.gys, S1.cncgfzr, S1.yfcgfzr, S1.ywzt,
                           DATE_FORMAT(S1.dhrq, '%Y-%m-%d') AS dhrq,
                           LEFT(wrl.operatedate, 10) AS pmDate,
                           DATEDIFF(CURDATE(), LEFT(wrl.operatedate, 10)) AS dayDiff
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    LEFT JOIN (SELECT requestid, MAX(operatedate) AS operatedate FROM workflow_requestlog WHERE logtype IN ('0','2') GROUP BY requestid) wrl ON wrl.requestid = S.requestId
                    WHERE DATE_FORMAT(S.sqrq, '%Y-%m') = '" + SqlEscape(month) + @"'
                      AND S4.yfxm = '" + SqlEscape(yfxm) + @"'
                      AND S1.ywzt = '" + SqlEscape(ywzt) + @"'
                      AND " + rangeSql + @"
                    ORDER BY wrl.operatedate DESC, S.lcbh, S1.xh";

                DataTable dt = oaMysqlSer.ExecQuery(sql);

                var result = new List<Dictionary<string, object>>();
                // Every column, numeric ones such as sqsl and dayDiff included, is turned into a
                // string with ToStringEx before it is returned.
                foreach (DataRow row in dt.Rows)
                {
                    result.Add(new Dictionary<string, object>
                    {
                        ["lcbh"] = row["lcbh"].ToStringEx(),
                        ["djbh"] = row["djbh"].ToStringEx(),
                        ["xh"] = row["xh"].ToStringEx(),
                        ["wlbmCode"] = row["wlbmCode"].ToStringEx(),
                        ["wlmc"] = row["wlmc"].ToStringEx(),
                        ["sqsl"] = row["sqsl"].ToStringEx(),
                        ["onebj"] = row["onebj"].ToStringEx(),
                        ["twobj"] = row["twobj"].ToStringEx(),
                        ["gys"] = row["gys"].ToStringEx(),
                        ["cncgfzr"] = row["cncgfzr"].ToStringEx(),
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["ywzt"] = row["ywzt"].ToStringEx(),
                        ["dhrq"] = row["dhrq"].ToStringEx(),
                        ["pmDate"] = row["pmDate"].ToStringEx(),
                        ["dayDiff"] = row["dayDiff"].ToStringEx()
                    });
                }

                return Ok(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                Logger.Error("获取采购看板四级列表异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                oaMysqlSer.Dispose();
            }
        }

        /// <summary>
        /// 获取交付看板总表数据
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryDashboard()
        {
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                // Counts detail lines per project for current-year forms whose lcbh starts with
                // "YFCGSQ" and that have a non-empty project name. A line matching several
                // formtable_main_39_dt1 rows appears once per match in every column. A planned
                // date equal to today counts as inProgress, not overdue. cancelled (status 8 or 9)
                // overlaps the other columns rather than being carved out of them.
                string sql = @"
                    SELECT S4.yfxm AS yfxmmc,
                           COUNT(*) AS total,
                           SUM(CASE WHEN S2.id IS NULL THEN 1 ELSE 0 END) AS noOrder,
                           SUM(CASE WHEN S1.cnjhjfrq IS NULL OR S1.cnjhjfrq = '' THEN 1 ELSE 0 END) AS noTarget,
                           SUM(CASE WHEN S1.yfjhjfrq IS NULL OR S1.yfjhjfrq = '' THEN 1 ELSE 0 END) AS noPlan,
                           SUM(CASE WHEN S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND S1.yfjhjfrq >= CURDATE() THEN 1 ELSE 0 END) AS inProgress,
                           SUM(CASE WHEN S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND S1.yfjhjfrq < CURDATE() THEN 1 ELSE 0 END) AS overdue,
                           SUM(CASE WHEN S1.ywzt IN ('8','9') THEN 1 ELSE 0 END) AS cancelled
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN formtable_main_39_dt1 S2 ON S.djbh = S2.cgsqdjbh AND S1.wlbmcjd = S2.wlbm
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%' AND S4.yfxm IS NOT NULL AND S4.yfxm != ''
                    GROUP BY S4.yfxm
                    ORDER BY S4.yfxm";

                DataTable dt = oaMysqlSer.ExecQuery(sql);

                var result = new List<Dictionary<string, object>>();
                // Running sums for the closing "合计" row, one for each column in the project rows.
                int grandTotal=0, totalNoOrder=0, totalNoTarget=0, totalNoPlan=0, totalInProgress=0, totalOverdue=0, totalCancelled=0;

                foreach (DataRow row in dt.Rows)
                {
                    result.Add(new Dictionary<string, object>
                    {
                        ["yfxmmc"] = row["yfxmmc"].ToStringEx(),
                        ["total"] = Convert.ToInt32(row["total"]),
                        ["noOrder"] = Convert.ToInt32(row["noOrder"]),
                        ["noTarget"] = Convert.ToInt32(row["noTarget"]),
                        ["noPlan"] = Convert.ToInt32(row["noPlan"]),
                        ["inProgress"] = Convert.ToInt32(row["inProgress"]),
                        ["overdue"] = Convert.ToInt32(row["overdue"]),
                        ["cancelled"] = Convert.ToInt32(row["cancelled"])
                    });
                    // Adds the same converted values placed in the row above, so each grand total
                    // equals the sum of its column.
                    grandTotal += Convert.ToInt32(row["total"]);
                    totalNoOrder += Convert.ToInt32(row["noOrder"]);
                    totalNoTarget += Convert.ToInt32(row["noTarget"]);
                    totalNoPlan += Convert.ToInt32(row["noPlan"]);
                    totalInProgress += Convert.ToInt32(row["inProgress"]);
                    totalOverdue += Convert.ToInt32(row["overdue"]);
                    totalCancelled += Convert.ToInt32(row["cancelled"]);
                }

                result.Add(new Dictionary<string, object> {
                    ["yfxmmc"] = "合计", ["total"] = grandTotal,["noOrder"] = totalNoOrder, ["noTarget"] = totalNoTarget,
                    ["noPlan"] = totalNoPlan, ["inProgress"] = totalInProgress, ["overdue"] = totalOverdue, ["cancelled"] = totalCancelled
                });
                return Ok(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                Logger.Error("获取交付看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                oaMysqlSer.Dispose();
            }
        }

        /// <summary>
        /// 交付看板1号二级下钻（按研发工程师分组计数）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryLevel21(string yfxm, string type)
        {
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                // "noTarget" tests cnjhjfrq. Any other type, including null, tests yfjhjfrq, which
                // is the noPlan column of the dashboard.
                string condition = type == "noTarget"
                    ? "(S1.cnjhjfrq IS NULL OR S1.cnjhjfrq = '')"
                    : "(S1.yfjhjfrq IS NULL OR S1.yfjhjfrq = '')";

                // Uses the same year, "YFCGSQ" and project filters as GetDeliveryDashboard, but
                // without the order-table join. IFNULL merges NULL and '' people into one ''
                // group, and the largest counts come first.
                string sql = @"
                    SELECT IFNULL(S1.yfcgfzr, '') AS yfcgfzr, COUNT(*) AS cnt
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%'
                      AND S4.yfxm = '" + SqlEscape(yfxm) + @"'
                      AND " + condition + @"
                    GROUP BY IFNULL(S1.yfcgfzr, '')
                    ORDER BY cnt DESC";

                DataTable dt = oaMysqlSer.ExecQuery(sql);

                var result = new List<Dictionary<string, object>>();
                int totalCnt = 0;
                foreach (DataRow row in dt.Rows)
                {
                    int cnt = Convert.ToInt32(row["cnt"]);
                    result.Add(new Dictionary<string, object>
                    {
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["cnt"] = cnt
                    });
                    totalCnt += cnt;
                }
                // The "合计" row is appended after the sorted person rows and holds the sum of their
                // counts.
                result.Add(new Dictionary<string, object> { ["yfcgfzr"] = "合计", ["cnt"] = totalCnt });
                return Ok(new { success = true, data = result, yfxm = yfxm, type = type });
            }
            catch (Exception ex)
            {
                Logger.Error("获取1号二级看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                oaMysqlSer.Dispose();
            }
        }

        /// <summary>
        /// 交付看板1号三级下钻（单据明细）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryLevel31(string yfxm, string type, string yfcgfzr)
        {
            MySqlUtils oaMysqlSer = new MySqlUtils();
            try
            {
                string mysqlStringOA = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                oaMysqlSer.ConnectionString = mysqlStringOA;
                oaMysqlSer.GetConnection();

                string condition = type == "noTarget"
                    ? "(S1.cnjhjfrq IS NULL OR S1.cnjhjfrq = '')"
                    : "(S1.yfjhjfrq IS NULL OR S1.yfjhjfrq = '')";

                // An empty yfcgfzr selects lines with a NULL or '' person, matching the '' group
                // returned by GetDeliveryLevel21.
                string personCond = string.IsNullOrEmpty(yfcgfzr)
                    ? "(S1.yfcgfzr IS NULL OR S1.yfcgfzr = '')"
                    : "S1.yfcgfzr = '" + SqlEscape(yfcgfzr) + "'";

                // Applies the same year, prefix, project and date-field filters as
                // GetDeliveryLevel21, so the row count for one person matches that person's cnt
                // there.
                string sql = @"
                    SELECT S.lcbh, S.djbh, S1.xh, S5.wlbm AS wlbmCode, S1.wlmc, S1.sqsl,
                           S1.gys, S1.cncgfzr, S1.yfcgfzr, S1.ywzt,
                           DATE_FORMAT(S1.dhrq, '%Y-%m-%d') AS dhrq
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%'
                      AND S4.yfxm = '" + SqlEscape(yfxm) + @"'
                      AND " + condition + @"
                      AND " + personCond + @"
                    ORDER BY S.lcbh, S1.xh";

                DataTable dt = oaMysqlSer.ExecQuery(sql);

                var result = new List<Dictionary<string, object>>();
                foreach (DataRow row in dt.Rows)
                {
                    result.Add(new Dictionary<string, object>
                    {
                        ["lcbh"] = row["lcbh"].ToStringEx(),
                        ["djbh"] = row["djbh"].ToStringEx(),
                        ["xh"] = row["xh"].ToStringEx(),
                        ["wlbmCode"] = row["wlbmCode"].ToStringEx(),
                        ["wlmc"] = row["wlmc"].ToStringEx(),
                        ["sqsl"] = row["sqsl"].ToStringEx(),
                        ["gys"] = row["gys"].ToStringEx(),
                        ["cncgfzr"] = row["cncgfzr"].ToStringEx(),
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["ywzt"] = row["ywzt"].ToStringEx(),
                        ["dhrq"] = row["dhrq"].ToStringEx()
                    });
                }
                // Echoes the filter values so the client can label the list without tracking them
                // separately.
                return Ok(new { success = true, data = result, yfxm = yfxm, type = type, yfcgfzr = yfcgfzr });
            }
            catch (Exception ex)
            {
                Logger.Error("获取1号三级看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                oaMysqlSer.Dispose();
            }
        }
    }
}
