/*
 * Backs a production scan-tracing dashboard built from scan header records and their per-process
 * entry rows. It produces a summary for each machine type for today, a detail view for one type
 * with its product list and a seven-day trend, and the entry list for one product. Each action
 * gets a helper from DBHelpe.GetInstance, builds SQL, aggregates the rows in memory and returns
 * anonymous objects. A record's status is normal when reality is at least need, abnormal when
 * reality is positive but below need, and not started at zero; this rule is written both as SQL
 * CASE expressions and in C#. GetConfig supplies the client's auto-refresh interval, and failures
 * are logged and returned as HTTP 200 with success=false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using NorvoRo.Common;
using log4net;

namespace NorvoRo.Controllers
{
    /// <summary>
    /// MES 生产物料追溯看板 接口
    /// 数据源：WMS库 [ODK_ScanCodeIntercept] + [ODK_ScanCodeInterceptEntry]
    /// </summary>
    public class MesController : ApiController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MesController));

        /// <summary>
        /// 获取MES看板配置（如自动刷新时间）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetConfig()
        {
            // 600 is returned whenever the setting is absent, blank or not an integer.
            int autoRefreshSeconds = 600; // 默认10分钟
            try
            {
                string val = System.Configuration.ConfigurationManager.AppSettings["MesAutoRefreshSeconds"];
                int parsed;
                if (!string.IsNullOrEmpty(val) && int.TryParse(val.Trim(), out parsed))
                {
                    // The value is trimmed before parsing and negatives are clamped; " 30 " gives
                    // 30 and "-5" gives 0.
                    autoRefreshSeconds = parsed < 0 ? 0 : parsed; // 0 表示不自动刷新
                }
            }
            catch (Exception ex)
            {
                // A failure while reading config is only logged; the response still carries
                // success=true with the default value.
                Logger.Error("读取MesAutoRefreshSeconds配置异常:", ex);
            }
            return Ok(new { success = true, data = new { autoRefreshSeconds = autoRefreshSeconds } });
        }

        /// <summary>
        /// 获取看板数据：按当日扫码记录，按机型汇总产品和工序投料占比
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDashboardData()
        {
            try
            {
                DBHelpe db = DBHelpe.GetInstance();

                // 当日所有产品，按机型聚合产品正常情况
                string sqlProductStats = @"
                    SELECT FType,
                           COUNT(*) AS ProductCount,
                           ISNULL(SUM(FNeedQty), 0) AS TotalNeedQty,
                           ISNULL(SUM(FRealityQty), 0) AS TotalRealityQty,
                           SUM(CASE WHEN FRealityQty >= FNeedQty THEN 1 ELSE 0 END) AS NormalCount,
                           SUM(CASE WHEN FRealityQty > 0 AND FRealityQty < FNeedQty THEN 1 ELSE 0 END) AS AbnormalCount,
                           SUM(CASE WHEN FRealityQty = 0 THEN 1 ELSE 0 END) AS NotStartCount
                    FROM ODK_ScanCodeIntercept
                    WHERE FDate >= CONVERT(date, GETDATE())
                    GROUP BY FType
                    ORDER BY FType";
                // "Today" means FDate from midnight of the database server's current date onward;
                // GROUP BY returns one row per machine type with its product count, quantity sums
                // and status counts.
                DataTable dtStats = db.ExecuteTable(sqlProductStats);

                // 当日机型投料汇总
                string sqlProcessAgg = @"
                    SELECT A.FType,
                           B.FProcessNumber,
                           B.FProcessName,
                           ISNULL(SUM(B.FQty), 0) AS TotalQty
                    FROM ODK_ScanCodeIntercept A
                    INNER JOIN ODK_ScanCodeInterceptEntry B ON A.FINTERID = B.FINTERID
                    WHERE A.FDate >= CONVERT(date, GETDATE())
                    GROUP BY A.FType, B.FProcessNumber, B.FProcessName
                    ORDER BY A.FType, B.FProcessNumber";
                // Because of the INNER JOIN, only headers with at least one entry row contribute
                // to the per-process totals.
                DataTable dtProcess = db.ExecuteTable(sqlProcessAgg);

                // 整理返回结果
                var machines = new List<object>();
                // Sum of ProductCount over all types, i.e. the number of header rows scanned
                // today.
                int totalToday = 0;

                foreach (DataRow row in dtStats.Rows)
                {
                    string machineType = row["FType"].ToStringEx();
                    int productCount = row["ProductCount"].ToInt();
                    int totalNeedQty = row["TotalNeedQty"].ToInt();
                    int totalRealityQty = row["TotalRealityQty"].ToInt();
                    int normalCount = row["NormalCount"].ToInt();
                    totalToday += productCount;

                    // 求该机型最大值作为100%基准
                    int maxQty = 0;
                    // First pass over the whole process table picks this type's largest process
                    // total, which serves as the 100% reference; the table is rescanned for every
                    // type.
                    foreach (DataRow procRow in dtProcess.Rows)
                    {
                        if (procRow["FType"].ToStringEx() != machineType) continue;
                        int qty = procRow["TotalQty"].ToInt();
                        if (qty > maxQty) maxQty = qty;
                    }

                    // 工序投料列表（当前机型）
                    var usageList = new List<object>();
                    // Second pass scales each process against that maximum; totals 80 and 200 give
                    // 40.0 and 100.0, and a maximum of 0 gives 0.0 instead of dividing by zero.
                    foreach (DataRow procRow in dtProcess.Rows)
                    {
                        if (procRow["FType"].ToStringEx() != machineType) continue;
                        int planQty = procRow["TotalQty"].ToInt();
                        usageList.Add(new
                        {
                            processNo = procRow["FProcessNumber"].ToStringEx(),
                            processName = procRow["FProcessName"].ToStringEx(),
                            planQty = planQty,
                            percent = maxQty > 0 ? Math.Round((double)planQty / maxQty * 100, 1) : 0.0
                        });
                    }

                    // normalRate is the normal share rounded to one decimal; 7 normal out of 8
                    // products gives 87.5.
                    machines.Add(new
                    {
                        machineType = machineType,
                        productCount = productCount,
                        totalNeedQty = totalNeedQty,
                        totalRealityQty = totalRealityQty,
                        normalRate = productCount > 0 ? Math.Round((double)normalCount / productCount * 100, 1) : 0.0,
                        statusCount = new
                        {
                            normal = normalCount,
                            abnormal = row["AbnormalCount"].ToInt(),
                            notStart = row["NotStartCount"].ToInt()
                        },
                        usageList = usageList
                    });
                }

                return Ok(new { success = true, data = new { machines = machines, totalToday = totalToday } });
            }
            catch (Exception ex)
            {
                Logger.Error("GetDashboardData异常:", ex);
                return Ok(new { success = false, message = "获取数据异常: " + ex.Message });
            }
        }

        /// <summary>
        /// 获取单台机型详情
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetMachineDetail(string fType)
        {
            try
            {
                // Calls UpUserCount with a fixed identifier and the board's title before any
                // query, once on every detail request.
                WmsCommonFunction.UpUserCount("20260817001", "MES物料扫码追溯看板");

                // Single quotes are doubled because the value is placed inside quoted literals in
                // every query below; a null fType throws here and is answered by the catch block.
                string safeType = fType.Replace("'", "''");
                DBHelpe db = DBHelpe.GetInstance();

                // 机型总体统计
                string sqlStats = @"
                    SELECT COUNT(*) AS ProductCount,
                           ISNULL(SUM(FNeedQty), 0) AS TotalNeedQty,
                           ISNULL(SUM(FRealityQty), 0) AS TotalRealityQty,
                           SUM(CASE WHEN FRealityQty >= FNeedQty THEN 1 ELSE 0 END) AS NormalCount,
                           SUM(CASE WHEN FRealityQty > 0 AND FRealityQty < FNeedQty THEN 1 ELSE 0 END) AS AbnormalCount,
                           SUM(CASE WHEN FRealityQty = 0 THEN 1 ELSE 0 END) AS NotStartCount
                    FROM ODK_ScanCodeIntercept
                    WHERE FType = '" + safeType + @"'
                      AND FDate >= CONVERT(date, GETDATE())";
                DataTable dtStats = db.ExecuteTable(sqlStats);
                // 聚合查询总返回一行，今日无记录时 ProductCount 为 0
                if (dtStats.Rows.Count == 0 || dtStats.Rows[0]["ProductCount"].ToInt() == 0)
                    return Ok(new { success = false, message = "未找到该机型数据" });

                // Only reached when at least one record exists today, so the row and its counts
                // are present.
                DataRow statsRow = dtStats.Rows[0];
                int productCount = statsRow["ProductCount"].ToInt();
                int needQty = statsRow["TotalNeedQty"].ToInt();
                int realityQty = statsRow["TotalRealityQty"].ToInt();

                // 工序投料汇总
                string sqlProcess = @"
                    SELECT B.FProcessNumber, B.FProcessName, ISNULL(SUM(B.FQty), 0) AS TotalQty
                    FROM ODK_ScanCodeIntercept A
                    INNER JOIN ODK_ScanCodeInterceptEntry B ON A.FINTERID = B.FINTERID
                    WHERE A.FType = '" + safeType + @"'
                      AND A.FDate >= CONVERT(date, GETDATE())
                    GROUP BY B.FProcessNumber, B.FProcessName
                    ORDER BY B.FProcessNumber";
                // Same per-process aggregation as the dashboard, restricted to this one type and
                // without the type column.
                DataTable dtProcess = db.ExecuteTable(sqlProcess);

                var usageList = new List<object>();
                int maxQty = 0;
                // Finds the largest process total so the following loop can express each total as
                // a percentage of it.
                foreach (DataRow row in dtProcess.Rows)
                {
                    int qty = row["TotalQty"].ToInt();
                    if (qty > maxQty) maxQty = qty;
                }
                foreach (DataRow row in dtProcess.Rows)
                {
                    int qty = row["TotalQty"].ToInt();
                    usageList.Add(new
                    {
                        processNo = row["FProcessNumber"].ToStringEx(),
                        processName = row["FProcessName"].ToStringEx(),
                        planQty = qty,
                        percent = maxQty > 0 ? Math.Round((double)qty / maxQty * 100, 1) : 0.0
                    });
                }

                // 生产产品列表
                string sqlProducts = @"
                    SELECT FINTERID, FNO, FSN, FNeedQty, FRealityQty, FDate
                    FROM ODK_ScanCodeIntercept
                    WHERE FType = '" + safeType + @"'
                      AND FDate >= CONVERT(date, GETDATE())
                    ORDER BY FDate DESC";
                // Today's products for this type, newest scan first; the order carries into the
                // products list.
                DataTable dtProducts = db.ExecuteTable(sqlProducts);

                // 查询7天趋势数据
                string sqlTrend = @"
                    SELECT CONVERT(varchar(10), FDate, 120) AS ScanDay,
                           ISNULL(SUM(FRealityQty), 0) AS DayRealityQty,
                           ISNULL(SUM(FNeedQty), 0) AS DayNeedQty
                    FROM ODK_ScanCodeIntercept
                    WHERE FType = '" + safeType + @"'
                      AND FDate >= DATEADD(day, -6, CONVERT(date, GETDATE()))
                    GROUP BY CONVERT(varchar(10), FDate, 120)
                    ORDER BY ScanDay";
                // Covers today and the six previous days; style 120 truncated to 10 characters
                // produces yyyy-mm-dd day keys.
                DataTable dtTrend = db.ExecuteTable(sqlTrend);
                var trendData = new List<object>();
                // Maps each day key to a pair of (reality sum, need sum) for the lookup below.
                var trendDict = new Dictionary<string, KeyValuePair<int,int>>();
                foreach (DataRow tr in dtTrend.Rows)
                {
                    string day = tr["ScanDay"].ToStringEx();
                    int dayRealityQty = tr["DayRealityQty"].ToInt();
                    int dayNeedQty = tr["DayNeedQty"].ToInt();
                    trendDict[day] = new KeyValuePair<int,int>(dayRealityQty, dayNeedQty);
                }
                // d runs from 6 down to 0, so exactly seven entries are produced, oldest first,
                // and days without scans get zero quantities; the key format must match the SQL's
                // yyyy-MM-dd for lookups to find data.
                DateTime today = DateTime.Today;
                for (int d = 6; d >= 0; d--)
                {
                    DateTime dt = today.AddDays(-d);
                    string dayKey = dt.ToString("yyyy-MM-dd");
                    int r = 0, n = 0;
                    if (trendDict.ContainsKey(dayKey)) { r = trendDict[dayKey].Key; n = trendDict[dayKey].Value; }
                    // percent is reality over need; reality 45 against need 60 gives 75.0, and
                    // need 0 gives 0.0.
                    trendData.Add(new { date = dayKey, day = dt.ToString("MM-dd"), needQty = n, realityQty = r, percent = n > 0 ? Math.Round((double)r / n * 100, 1) : 0.0 });
                }

                // 批量查询所有产品的工序投料明细（避免N+1）
                string sqlProcessByScan = @"
                    SELECT A.FINTERID, B.FProcessNumber, B.FQty
                    FROM ODK_ScanCodeIntercept A
                    INNER JOIN ODK_ScanCodeInterceptEntry B ON A.FINTERID = B.FINTERID
                    WHERE A.FType = '" + safeType + @"'
                      AND A.FDate >= CONVERT(date, GETDATE())";
                // One query fetches every entry for today's records of this type; the rows are
                // then grouped by header id in memory instead of querying once per product.
                DataTable dtPerScan = db.ExecuteTable(sqlProcessByScan);
                // Header id string mapped to its list of (process number, quantity) pairs, in the
                // order the query returned them.
                var scanProcessMap = new Dictionary<string, List<KeyValuePair<string, int>>>();
                foreach (DataRow spr in dtPerScan.Rows)
                {
                    string scanId = spr["FINTERID"].ToStringEx();
                    if (!scanProcessMap.ContainsKey(scanId))
                        scanProcessMap[scanId] = new List<KeyValuePair<string, int>>();
                    scanProcessMap[scanId].Add(new KeyValuePair<string, int>(
                        spr["FProcessNumber"].ToStringEx(), spr["FQty"].ToInt()));
                }

                var products = new List<object>();
                foreach (DataRow row in dtProducts.Rows)
                {
                    string fInterID = row["FINTERID"].ToStringEx();
                    string fNo = row["FNO"].ToStringEx();
                    string fSN = row["FSN"].ToStringEx();
                    int fNeedQty = row["FNeedQty"].ToInt();
                    int fRealityQty = row["FRealityQty"].ToInt();
                    // The checks run in order, so a record with need 0 and reality 0 is normal
                    // rather than not started.
                    string fStatus = fRealityQty >= fNeedQty ? "normal" : (fRealityQty > 0 ? "abnormal" : "notstart");

                    string woId = "";
                    // Work order id is the text before the first hyphen, e.g. "A12-3" gives "A12";
                    // without a hyphen it stays empty.
                    if (fNo.Contains("-")) woId = fNo.Split('-')[0];

                    // Formatted to the second when FDate converts to a date, otherwise "--".
                    string fScanTime = row["FDate"].ToDateTimeNullable() is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss") : "--";

                    string missingProcesses = "";
                    // Not-started products report "全部"; other products list the process numbers
                    // whose quantity is 0, joined by commas, and a product with no entry rows
                    // reports an empty string.
                    if (fStatus == "notstart")
                    {
                        missingProcesses = "全部";
                    }
                    else if (scanProcessMap.ContainsKey(fInterID))
                    {
                        var proc = scanProcessMap[fInterID];
                        var missing = new List<string>();
                        foreach (var kvp in proc)
                        {
                            if (kvp.Value == 0) missing.Add(kvp.Key);
                        }
                        missingProcesses = string.Join(",", missing);
                    }

                    // fType repeats the request argument as given, not the value read from the
                    // row.
                    products.Add(new
                    {
                        fInterID = fInterID,
                        fNo = fNo,
                        fSN = fSN,
                        fType = fType,
                        fNeedQty = fNeedQty,
                        fRealityQty = fRealityQty,
                        fStatus = fStatus,
                        fScanTime = fScanTime,
                        missingProcesses = missingProcesses,
                        woId = woId
                    });
                }

                // Totals and status counts come from the single stats row, and normalRate uses the
                // same one-decimal rounding as the dashboard.
                return Ok(new
                {
                    success = true,
                    data = new
                    {
                        machineType = fType,
                        productCount = productCount,
                        totalNeedQty = needQty,
                        totalRealityQty = realityQty,
                        normalRate = productCount > 0 ? Math.Round((double)statsRow["NormalCount"].ToInt() / productCount * 100, 1) : 0.0,
                        statusCount = new
                        {
                            normal = statsRow["NormalCount"].ToInt(),
                            abnormal = statsRow["AbnormalCount"].ToInt(),
                            notStart = statsRow["NotStartCount"].ToInt()
                        },
                        usageList = usageList,
                        products = products,
                        trend = trendData
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("GetMachineDetail异常:", ex);
                return Ok(new { success = false, message = "获取数据异常: " + ex.Message });
            }
        }

        /// <summary>
        /// 获取单个产品的工序投料详情
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetProductDetail(string fInterID)
        {
            try
            {
                // Escaped the same way as fType; a null id throws and is answered by the catch
                // block.
                string safeId = fInterID.Replace("'", "''");
                DBHelpe db = DBHelpe.GetInstance();

                // 产品基本信息
                string sqlProduct = @"
                    SELECT FINTERID, FNO, FSN, FType, FNeedQty, FRealityQty, FDate
                    FROM ODK_ScanCodeIntercept
                    WHERE FINTERID = '" + safeId + @"'";
                DataTable dtProduct = db.ExecuteTable(sqlProduct);
                // An id with no header row returns success=false rather than an empty detail.
                if (dtProduct.Rows.Count == 0)
                    return Ok(new { success = false, message = "产品不存在" });

                DataRow pRow = dtProduct.Rows[0];
                int fNeedQty = pRow["FNeedQty"].ToInt();
                int fRealityQty = pRow["FRealityQty"].ToInt();
                // The same three-way status rule as the list views.
                string fStatus = fRealityQty >= fNeedQty ? "normal" : (fRealityQty > 0 ? "abnormal" : "notstart");
                DateTime? scanTimeDt = pRow["FDate"].ToDateTimeNullable();
                string scanTime = scanTimeDt.HasValue ? scanTimeDt.Value.ToString("yyyy-MM-dd HH:mm:ss") : "--";

                // 工序投料明细
                string sqlEntries = @"
                    SELECT FEntryID, FProcessNumber, FProcessName, FQty
                    FROM ODK_ScanCodeInterceptEntry
                    WHERE FINTERID = '" + safeId + @"'
                    ORDER BY FProcessNumber";
                // Entries are listed by process number, and each counts as scanned when its
                // quantity is above 0.
                DataTable dtEntries = db.ExecuteTable(sqlEntries);

                var entries = new List<object>();
                foreach (DataRow row in dtEntries.Rows)
                {
                    int qty = row["FQty"].ToInt();
                    entries.Add(new
                    {
                        entryId = row["FEntryID"].ToStringEx(),
                        processNo = row["FProcessNumber"].ToStringEx(),
                        processName = row["FProcessName"].ToStringEx(),
                        qty = qty,
                        scanned = qty > 0
                    });
                }

                // fInterID echoes the request argument; the other fields come from the header row.
                return Ok(new
                {
                    success = true,
                    data = new
                    {
                        fInterID = fInterID,
                        fNo = pRow["FNO"].ToStringEx(),
                        fSN = pRow["FSN"].ToStringEx(),
                        fType = pRow["FType"].ToStringEx(),
                        fNeedQty = fNeedQty,
                        fRealityQty = fRealityQty,
                        fStatus = fStatus,
                        fScanTime = scanTime,
                        entries = entries
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("GetProductDetail异常:", ex);
                return Ok(new { success = false, message = "获取数据异常: " + ex.Message });
            }
        }
    }
}
