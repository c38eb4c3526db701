/*
 * Imports arrival batch plans from a spreadsheet, deletes single batches and serves the read-only
 * queries of the site board. Both writing paths replace or remove Arrival_Plan rows first. They
 * then call UpdateDeliveryArrivalDate so that Material_Delivery.ExpectedArrivalDate reflects the
 * remaining batches. After that they recompute stop dates through CalcStopDateGlobal, and deletion
 * also re-derives DeliveryRisk. The board endpoints only read Material_Delivery,
 * Material_Requirement, Arrival_Plan and Production_Schedule. Each endpoint catches its own
 * exceptions and reports them as Result=false with HTTP 200.
 */
using NorvoRo.Common;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;
using MySql.Data.MySqlClient;

namespace NorvoRo.Controllers
{
    public partial class DeliverController : ApiController
    {
        /// <summary>
        /// 批量导入批次到货计划（Excel导入）
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportBatchArrivalPlan([FromBody] JObject obj)
        {
            // Every failure, whether from validation or an exception, comes back as an OK response
            // with Result=false. Callers must inspect Result rather than the HTTP status.
            try
            {
                // FileBase64 is the whole workbook as Base64; a missing token and an empty string
                // both stop here.
                string fileBase64 = obj["FileBase64"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(fileBase64)) return Ok(new { Result = false, Message = "文件为空" });

                byte[] fileBytes;
                try { fileBytes = Convert.FromBase64String(fileBase64); } catch { return Ok(new { Result = false, Message = "文件Base64解码失败" }); }

                // Row 0 must be the header and at least one data row must follow, so a sheet with
                // only a header is rejected.
                List<string[]> rows = ExcelHelper.ReadXlsXmlRows(fileBytes);
                if (rows == null || rows.Count < 2) return Ok(new { Result = false, Message = "文件无有效数据行" });

                // 第1行为表头：A列=子类ID，B列起=日期列（可变）
                string[] headerRow = rows[0];
                // 日期列：从B列（index=1）到最后有值的列
                List<int> dateColIndexes = new List<int>();
                List<string> dateHeaders  = new List<string>();
                // Blank header cells are skipped, so gaps between date columns are allowed. Any
                // non-blank header that ParseHeaderDate cannot normalize aborts the whole import
                // before any database change.
                for (int c = 1; c < headerRow.Length; c++)
                {
                    string h = (headerRow[c] ?? "").Trim();
                    if (string.IsNullOrEmpty(h)) continue;
                    // dateHeaders keeps the normalized text at the same index as its column in
                    // dateColIndexes. Later batch ordering sorts by this text.
                    string normalized = ParseHeaderDate(h);
                    if (string.IsNullOrEmpty(normalized))
                        return Ok(new { Result = false, Message = $"第 {c+1} 列表头[{h}]无法识别为日期" });
                    dateColIndexes.Add(c);
                    dateHeaders.Add(normalized);
                }
                if (dateColIndexes.Count == 0) return Ok(new { Result = false, Message = "未找到任何日期列" });

                // 解析数据行（跳过第1行表头）
                // 结构：{ childMaterialId: { dateHeader: qty } }
                var parsed = new Dictionary<string, List<KeyValuePair<string, decimal>>>();
                // A child ID that appears on several rows gets all its quantities merged into one
                // list. Two entries for the same date become two separate batches.
                for (int r = 1; r < rows.Count; r++)
                {
                    string[] row = rows[r];
                    if (row == null || row.Length == 0) continue;
                    string childId = row.Length > 0 ? (row[0] ?? "").Trim() : "";
                    if (string.IsNullOrEmpty(childId)) continue;

                    // The child is registered before its quantities are read. A row whose cells
                    // are all blank, non-numeric or not positive still counts as a child, so its
                    // old plans are deleted later and nothing replaces them.
                    if (!parsed.ContainsKey(childId))
                        parsed[childId] = new List<KeyValuePair<string, decimal>>();

                    for (int di = 0; di < dateColIndexes.Count; di++)
                    {
                        int c = dateColIndexes[di];
                        if (c >= row.Length) continue;
                        string qStr = (row[c] ?? "").Trim();
                        if (string.IsNullOrEmpty(qStr)) continue;
                        decimal qty;
                        // The parse uses the current culture and silently skips text it cannot
                        // read. Zero and negative quantities are skipped as well.
                        if (!decimal.TryParse(qStr, out qty)) continue;
                        if (qty <= 0) continue;
                        parsed[childId].Add(new KeyValuePair<string, decimal>(dateHeaders[di], qty));
                    }
                }
                if (parsed.Count == 0) return Ok(new { Result = false, Message = "未找到任何有效的到货计划数据" });

                // 批量查询所有涉及的交付记录
                string distinctIds = string.Join(",", parsed.Keys.Select(x => "'" + Sql(x) + "'"));
                // All children are looked up in one query. The IN list is built from the trimmed
                // child IDs, each passed through Sql and quoted.
                DataTable dtDeliveries = db.ExecuteTable(
                    $"SELECT Id, ChildMaterialId FROM Material_Delivery WHERE ChildMaterialId IN ({distinctIds})");

                // 建立 childId→deliveryId 映射
                var childToDeliveryId = new Dictionary<string, int>();
                foreach (DataRow dr in dtDeliveries.Rows)
                {
                    string cid = dr["ChildMaterialId"].ToStringEx().Trim();
                    int did = Int(dr["Id"]);
                    // When several deliveries share one ChildMaterialId, only the first returned
                    // Id is kept. The other deliveries' plans are left untouched.
                    if (!childToDeliveryId.ContainsKey(cid))
                        childToDeliveryId[cid] = did;
                }

                // 批量操作：先清除旧计划，再插入新计划
                int totalInserted = 0;
                int totalDeleted = 0;
                List<string> notFoundChildIds = new List<string>();
                var affectedDeliveryIds = new List<int>();  // 记录涉及的交付ID，用于后续重算

                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;

                // Each statement runs on its own. An exception part way through leaves the earlier
                // children already replaced, and the catch reports only the message.
                foreach (var kv in parsed)
                {
                    string childId = kv.Key;
                    // Children with no delivery record are reported back to the caller, but they
                    // do not fail the import.
                    if (!childToDeliveryId.ContainsKey(childId))
                    {
                        notFoundChildIds.Add(childId);
                        continue;
                    }
                    int deliveryId = childToDeliveryId[childId];
                    // The delete must come before the inserts, because the new batch numbers
                    // restart at 1 for each delivery.
                    affectedDeliveryIds.Add(deliveryId);

                    // 清除该交付的所有旧批次计划
                    totalDeleted += db.ExecuteNonQuery($"DELETE FROM Arrival_Plan WHERE DeliveryId={deliveryId}");

                    // 按日期排序后插入新批次（BatchNo按日期升序编号）
                    var sortedItems = kv.Value.OrderBy(x => x.Key).ToList();
                    // Batches are numbered by string order of the normalized date. For example,
                    // quantities for day B and then day A on one row become batch 1 for day A and
                    // batch 2 for day B.
                    int batchNo = 0;
                    foreach (var item in sortedItems)
                    {
                        batchNo++;
                        string arrivalDate = item.Key;
                        decimal arrivalQty = item.Value;
                        // The quantity is written with the invariant culture so the SQL literal
                        // always uses a dot as decimal separator. Every new batch starts with the
                        // status 待发货.
                        db.ExecuteNonQuery(
                            $@"INSERT INTO Arrival_Plan (DeliveryId, BatchNo, ExpectedArrivalDate, ArrivalQty, Status) 
                            VALUES ({deliveryId}, {batchNo}, '{Sql(arrivalDate)}', {arrivalQty.ToString(inv)}, N'待发货')");
                        totalInserted++;
                    }
                }

                // 重新计算涉及交付的期望到货日期（最近一批到货日期），再重算停线日期与交付风险（全局计算一次）
                foreach (int did in affectedDeliveryIds)
                {
                    // The arrival date is refreshed per delivery first, because the global
                    // stop-date pass that follows reads these values.
                    UpdateDeliveryArrivalDate(did);
                }
                // The stop-date calculation runs once for all deliveries rather than once per
                // child, and it is skipped when no child matched.
                if (affectedDeliveryIds.Count > 0) CalcStopDateGlobal();

                // The material count excludes unmatched children. For example, 5 parsed children
                // with 2 not found report 3 materials.
                string resultMsg = $"导入完成，清除 {totalDeleted} 个旧批次，新增 {totalInserted} 个到货批次，涉及 {parsed.Count - notFoundChildIds.Count} 个物料";
                if (notFoundChildIds.Count > 0)
                    resultMsg += "；未找到交付记录的物料：" + string.Join("、", notFoundChildIds);

                return Ok(new { Result = true, Message = resultMsg, Inserted = totalInserted, Deleted = totalDeleted, NotFound = notFoundChildIds });
            }
            catch (Exception ex) { Logger.Error("ImportBatchArrivalPlan异常:", ex); return Ok(new { Result = false, Message = ex.Message }); }
        }

        /// <summary>
        /// 删除到货批次（同时重算交付的期望到货日期/风险）
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteArrivalPlan([FromBody] JObject obj)
        {
            // Deleting a batch does not renumber the remaining batches of that delivery.
            try
            {
                // Id is converted with ToInt; the plan's DeliveryId is read before the row is
                // deleted, since afterwards it can no longer be found.
                int id = obj["Id"].ToStringEx().ToInt();
                // 先取 DeliveryId
                DataTable dtPlan = db.ExecuteTable($"SELECT DeliveryId FROM Arrival_Plan WHERE Id={id}");
                // An unknown Id gives deliveryId 0. The delete then affects nothing and no
                // recalculation runs, yet the response still reports success.
                int deliveryId = dtPlan.Rows.Count > 0 ? Int(dtPlan.Rows[0]["DeliveryId"]) : 0;

                db.ExecuteNonQuery($"DELETE FROM Arrival_Plan WHERE Id={id}");

                // 重新计算期望到货日（最近一批 ExpectedArrivalDate）
                if (deliveryId > 0)
                {
                    // The order matters: the arrival date is updated, then stop dates are
                    // recomputed, then the risk is recomputed. RecalcDeliveryRiskOnly reads both
                    // date columns that the first two steps write.
                    UpdateDeliveryArrivalDate(deliveryId);
                    // 重新计算停线日期（物料缺口变化时停线日期可能改变）
                    RecalcDeliveryStopDate(deliveryId);
                    // 再根据保底规则重算风险
                    RecalcDeliveryRiskOnly(deliveryId);
                }

                return Ok(new { Result = true, Message = "删除成功" });
            }
            catch (Exception ex) { Logger.Error("DeleteArrivalPlan异常:", ex); return Ok(new { Result = false, Message = ex.Message }); }
        }

        /// <summary>
        /// 重算交付的期望到货日期：取今天及以后最早的一批到货日期，无批次时置空
        /// </summary>
        private void UpdateDeliveryArrivalDate(int deliveryId)
        {
            // With no batches left the delivery's arrival date is cleared right away, without the
            // date query.
            DataTable dtCount = db.ExecuteTable($"SELECT COUNT(*) AS CNT FROM Arrival_Plan WHERE DeliveryId={deliveryId}");
            int planCount = dtCount.Rows.Count > 0 ? Int(dtCount.Rows[0]["CNT"]) : 0;
            if (planCount == 0)
            {
                db.ExecuteNonQuery($"UPDATE Material_Delivery SET ExpectedArrivalDate=NULL WHERE Id={deliveryId}");
                return;
            }

            // Only the date part of the local server clock is used. A batch due today still counts
            // as upcoming.
            string today = DateTime.Now.Date.ToString("yyyy-MM-dd");
            DataTable dtNext = db.ExecuteTable($@"
                SELECT TOP 1 ExpectedArrivalDate FROM Arrival_Plan
                WHERE DeliveryId={deliveryId}
                  AND ExpectedArrivalDate IS NOT NULL
                  AND ExpectedArrivalDate >= '{today}'
                ORDER BY ExpectedArrivalDate ASC");
            // If every batch date lies before today, no row is found and the arrival date is
            // cleared, just as when no batches exist.
            if (dtNext.Rows.Count > 0)
            {
                string nextDate = DateStr(dtNext.Rows[0]["ExpectedArrivalDate"]);
                db.ExecuteNonQuery($"UPDATE Material_Delivery SET ExpectedArrivalDate='{nextDate}' WHERE Id={deliveryId}");
            }
            else
            {
                db.ExecuteNonQuery($"UPDATE Material_Delivery SET ExpectedArrivalDate=NULL WHERE Id={deliveryId}");
            }
        }

        /// <summary>
        /// 重算停线日期（全局计算）
        /// </summary>
        private void RecalcDeliveryStopDate(int deliveryId)
        {
            // 获取该交付的scheduleId和bomVersion
            DataTable dt = db.ExecuteTable($@"
                SELECT D.ScheduleId, D.BOMVersion FROM Material_Delivery D WHERE D.Id={deliveryId}");
            // The two selected columns are not used; the query only checks that the delivery
            // exists. The recalculation itself covers every delivery, not just this one.
            if (dt.Rows.Count == 0) return;
            CalcStopDateGlobal();
        }

        /// <summary>
        /// 仅根据已有数据重算风险（不依赖停线日期计算公式，直接读库）
        /// 用于到货计划变更后快速更新风险
        /// </summary>
        private void RecalcDeliveryRiskOnly(int deliveryId)
        {
            DataTable dt = db.ExecuteTable($@"
                SELECT D.ExpectedStopDate, D.ExpectedArrivalDate FROM Material_Delivery D WHERE D.Id={deliveryId}");
            if (dt.Rows.Count == 0) return;
            DataRow dr = dt.Rows[0];
            string stopDate = DateStr(dr["ExpectedStopDate"]);
            string arrivalDate = DateStr(dr["ExpectedArrivalDate"]);

            string risk;
            // Rule order: no stop date gives 安全; a stop date but no arrival date gives 断线.
            // Otherwise the two dates are compared: arrival after stop gives 断线, arrival on the
            // stop date gives 预警, arrival earlier gives 安全. Either date failing to parse also
            // gives 断线.
            if (string.IsNullOrEmpty(stopDate))
                risk = "安全";
            else if (string.IsNullOrEmpty(arrivalDate))
                risk = "断线";
            else
            {
                DateTime sd, ad;
                // For example, a stop date on day 10 with arrival on day 12 yields 断线. Arrival on
                // day 10 yields 预警, and arrival on day 8 yields 安全.
                if (DateTime.TryParse(stopDate, out sd) && DateTime.TryParse(arrivalDate, out ad))
                {
                    if (ad > sd) risk = "断线";
                    else if (ad == sd) risk = "预警";
                    else risk = "安全";
                }
                else risk = "断线";
            }
            db.ExecuteNonQuery($"UPDATE Material_Delivery SET DeliveryRisk=N'{risk}', UpdateTime=GETDATE() WHERE Id={deliveryId}");
        }

        // ─────────────────────────────────────────────
        // 现场看板查询系列
        // ─────────────────────────────────────────────

        /// <summary>
        /// 现场看板：汇总统计（总物料数、断线数、预警数、安全数）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBoardStats(string productType = "", string risk = "")
        {
            try
            {
                // Filters are appended to a WHERE 1=1 base so each optional condition can start
                // with AND. The productType filter is a substring match anywhere in the
                // comma-joined ProductTypes.
                string whereClause = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(productType)) whereClause += $" AND D.ProductTypes LIKE '%{Sql(productType)}%' ";
                if (!string.IsNullOrEmpty(risk)) whereClause += $" AND D.DeliveryRisk=N'{Sql(risk)}' ";

                // An aggregate without GROUP BY always returns exactly one row, which is why
                // Rows[0] is read without a count check. Empty and NULL risks count as Safe. Risk
                // values other than the three named ones are counted only in Total.
                DataTable dt = db.ExecuteTable($@"
                    SELECT 
                        COUNT(*) AS Total,
                        SUM(CASE WHEN D.DeliveryRisk='断线' THEN 1 ELSE 0 END) AS Danger,
                        SUM(CASE WHEN D.DeliveryRisk='预警' THEN 1 ELSE 0 END) AS Warn,
                        SUM(CASE WHEN D.DeliveryRisk='安全' OR D.DeliveryRisk='' OR D.DeliveryRisk IS NULL THEN 1 ELSE 0 END) AS Safe
                    FROM Material_Delivery D {whereClause}");

                int total  = Int(dt.Rows[0]["Total"]);
                int danger = Int(dt.Rows[0]["Danger"]);
                int warn   = Int(dt.Rows[0]["Warn"]);
                int safe   = Int(dt.Rows[0]["Safe"]);

                return Ok(new { Result = true, Data = new { total, danger, warn, safe } });
            }
            catch (Exception ex) { Logger.Error("GetBoardStats异常:", ex); return Ok(new { Result = false, Message = ex.Message }); }
        }

        /// <summary>
        /// 现场看板：分组统计（按产品型号）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBoardGroups()
        {
            // STRING_SPLIT makes one row per product type code, so a delivery with ProductTypes
            // "01,02" is counted in both groups. Empty or NULL ProductTypes fall into a single 未分类
            // group.
            try
            {
                // ProductTypes 是大类代码拼接串（如 "01,02"），需分组到单类
                DataTable dt = db.ExecuteTable(@"
                    SELECT T.TypeName AS ProductType,
                           COUNT(DISTINCT D.Id) AS MaterialCount,
                           SUM(CASE WHEN D.DeliveryRisk='断线' THEN 1 ELSE 0 END) AS DangerCount,
                           SUM(CASE WHEN D.DeliveryRisk='预警' THEN 1 ELSE 0 END) AS WarnCount
                    FROM Material_Delivery D
                    CROSS APPLY (
                        SELECT LTRIM(RTRIM(value)) AS TypeName 
                        FROM STRING_SPLIT(ISNULL(NULLIF(D.ProductTypes,N''),N'未分类'), ',')
                    ) T
                    GROUP BY T.TypeName
                    ORDER BY T.TypeName");

                var groups = new List<Dictionary<string, object>>();
                foreach (DataRow dr in dt.Rows)
                {
                    int dangerCount = Int(dr["DangerCount"]);
                    int warnCount = Int(dr["WarnCount"]);
                    string status;
                    // Status follows precedence: any 断线 gives 需处理, otherwise any 预警 gives 关注,
                    // otherwise 正常.
                    if (dangerCount > 0) status = "需处理";
                    else if (warnCount > 0) status = "关注";
                    else status = "正常";

                    groups.Add(new Dictionary<string, object>
                    {
                        ["ProductType"] = dr["ProductType"].ToStringEx(),
                        ["MaterialCount"] = dr["MaterialCount"].ToStringEx(),
                        ["DangerCount"] = dr["DangerCount"].ToStringEx(),
                        ["WarnCount"] = dr["WarnCount"].ToStringEx(),
                        ["Status"] = status
                    });
                }
                return Ok(new { Result = true, Data = groups });
            }
            catch (Exception ex) { Logger.Error("GetBoardGroups异常:", ex); return Ok(new { Result = false, Message = ex.Message }); }
        }

        /// <summary>
        /// 现场看板：物料预警明细（分页）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBoardDetail(string productType = "", string risk = "", string keyword = "", int page = 1, int pageSize = 100)
        {
            try
            {
                string whereClause = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(productType)) whereClause += $" AND D.ProductTypes LIKE '%{Sql(productType)}%' ";
                if (!string.IsNullOrEmpty(risk)) whereClause += $" AND D.DeliveryRisk=N'{Sql(risk)}' ";
                if (!string.IsNullOrEmpty(keyword)) whereClause += $" AND (D.ChildMaterialId LIKE '%{Sql(keyword)}%' OR D.MaterialName LIKE N'%{Sql(keyword)}%') ";

                // The total is counted with the same WHERE clause as the page query, so Total
                // covers all filtered rows and not only the current page.
                DataTable dtCount = db.ExecuteTable($"SELECT COUNT(*) AS CNT FROM Material_Delivery D {whereClause}");
                int total = Int(dtCount.Rows[0]["CNT"]);
                // For example, page 3 with pageSize 100 gives skip 200, returning rows 201 to 300.
                // Page 0 gives a negative offset, which the database rejects, and the catch
                // reports that error.
                int skip = (page - 1) * pageSize;

                // OFFSET/FETCH needs the ORDER BY; ordering by BOMLevel and then ChildMaterialId
                // keeps pages stable. The requirement subqueries match on ChildMaterialId alone,
                // so they add up requirements from every schedule and BOM level. ArrivedQty sums
                // only batches whose status is 已到货.
                DataTable dt = db.ExecuteTable($@"
                    SELECT D.*,
                           (SELECT ISNULL(SUM(DailyRequirement),0) FROM Material_Requirement R 
                            WHERE R.ChildMaterialId=D.ChildMaterialId) AS TotalRequirement,
                           (SELECT ISNULL(MAX(DailyRequirement),0) FROM Material_Requirement R 
                            WHERE R.ChildMaterialId=D.ChildMaterialId) AS DailyReq,
                           (SELECT MIN(PlanDate) FROM Material_Requirement R 
                            WHERE R.ChildMaterialId=D.ChildMaterialId) AS FirstNeedDate,
                           (SELECT MAX(PlanDate) FROM Material_Requirement R 
                            WHERE R.ChildMaterialId=D.ChildMaterialId) AS LastNeedDate,
                           (SELECT ISNULL(SUM(ArrivalQty),0) FROM Arrival_Plan A WHERE A.DeliveryId=D.Id AND A.Status='已到货') AS ArrivedQty
                    FROM Material_Delivery D
                    {whereClause}
                    ORDER BY D.BOMLevel, D.ChildMaterialId
                    OFFSET {skip} ROWS FETCH NEXT {pageSize} ROWS ONLY");

                var list = new List<Dictionary<string, object>>();
                foreach (DataRow dr in dt.Rows)
                {
                    // An empty risk is shown as 安全, matching how the statistics endpoints count
                    // it.
                    string riskVal = dr["DeliveryRisk"].ToStringEx();
                    if (string.IsNullOrEmpty(riskVal)) riskVal = "安全";
                    list.Add(new Dictionary<string, object>
                    {
                        ["Id"] = dr["Id"].ToStringEx(),
                        ["ProductTypes"] = dr["ProductTypes"].ToStringEx(),
                        ["ChildMaterialId"] = dr["ChildMaterialId"].ToStringEx(),
                        ["MaterialName"] = dr["MaterialName"].ToStringEx(),
                        ["BOMLevel"] = dr["BOMLevel"].ToStringEx(),
                        ["DailyReq"] = NumStr(dr["DailyReq"]),
                        ["TotalRequirement"] = NumStr(dr["TotalRequirement"]),
                        ["AvailableStock"] = NumStr(dr["AvailableStock"]),
                        ["InTransitQty"] = NumStr(dr["InTransitQty"]),
                        ["ExpectedStopDate"] = DateStr(dr["ExpectedStopDate"]),
                        ["ExpectedArrivalDate"] = DateStr(dr["ExpectedArrivalDate"]),
                        ["Supplier"] = dr["Supplier"].ToStringEx(),
                        ["DeliveryRisk"] = riskVal,
                        ["FirstNeedDate"] = DateStr(dr["FirstNeedDate"]),
                        ["LastNeedDate"] = DateStr(dr["LastNeedDate"]),
                        ["ArrivedQty"] = NumStr(dr["ArrivedQty"])
                    });
                }
                return Ok(new { Result = true, Data = list, Total = total, Page = page, PageSize = pageSize });
            }
            catch (Exception ex) { Logger.Error("GetBoardDetail异常:", ex); return Ok(new { Result = false, Message = ex.Message }); }
        }

        /// <summary>
        /// 现场看板：甘特图数据（计划日期轴 + 各物料预警段）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetGanttData(string productType = "", string risk = "断线,预警")
        {
            try
            {
                // 生产计划的日期范围
                DataTable dtRange = db.ExecuteTable(
                    "SELECT MIN(PlanStartDate) AS StartD, MAX(PlanEndDate) AS EndD FROM Production_Schedule");
                // The date axis spans all production schedules and ignores the filters applied to
                // the materials below.
                string startDate = dtRange.Rows.Count > 0 ? DateStr(dtRange.Rows[0]["StartD"]) : "";
                string endDate   = dtRange.Rows.Count > 0 ? DateStr(dtRange.Rows[0]["EndD"]) : "";

                // 查询预警物料（断线 + 预警）
                string whereClause = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(productType)) whereClause += $" AND D.ProductTypes LIKE '%{Sql(productType)}%' ";

                // 支持多风险筛选（断线/预警/安全 组合）
                if (!string.IsNullOrEmpty(risk))
                {
                    // Risk values are split on commas without trimming, so "断线, 预警" with a space
                    // does not match the second value. Passing an empty risk disables the filter,
                    // so all risks are included.
                    string[] riskArr = risk.Split(',');
                    var riskConds = new List<string>();
                    foreach (string r in riskArr) riskConds.Add($"D.DeliveryRisk=N'{Sql(r)}'");
                    whereClause += $" AND ({string.Join(" OR ", riskConds)}) ";
                }

                // Both LEFT JOINs multiply the rows. A delivery with 5 requirement dates and 2
                // batches yields 10 rows, and one with neither yields a single row with empty plan
                // and batch fields. The client has to group by DeliveryId.
                DataTable dt = db.ExecuteTable($@"
                    SELECT D.Id, D.ProductCode, D.BOMVersion, D.ChildMaterialId, D.MaterialName, D.BOMLevel, D.DeliveryRisk,
                           D.ExpectedStopDate, D.ExpectedArrivalDate,
                           R.PlanDate, R.DailyRequirement,
                           A.BatchNo, A.ExpectedArrivalDate AS ArrivalExpectedDate, A.ActualArrivalDate, A.ArrivalQty, A.Status AS ArrivalStatus
                    FROM Material_Delivery D
                    LEFT JOIN Material_Requirement R ON D.ScheduleId=R.ScheduleId AND D.ChildMaterialId=R.ChildMaterialId AND D.BOMLevel=R.BOMLevel
                    LEFT JOIN Arrival_Plan A ON D.Id=A.DeliveryId
                    {whereClause}
                    ORDER BY D.ProductCode, D.BOMLevel, D.ChildMaterialId, R.PlanDate");

                // Rows are returned flat, one per delivery, requirement date and batch
                // combination, without de-duplication.
                var list = new List<Dictionary<string, object>>();
                foreach (DataRow dr in dt.Rows)
                {
                    list.Add(new Dictionary<string, object>
                    {
                        ["DeliveryId"] = dr["Id"].ToStringEx(),
                        ["ProductCode"] = dr["ProductCode"].ToStringEx(),
                        ["BOMVersion"] = dr["BOMVersion"].ToStringEx(),
                        ["ChildMaterialId"] = dr["ChildMaterialId"].ToStringEx(),
                        ["MaterialName"] = dr["MaterialName"].ToStringEx(),
                        ["BOMLevel"] = dr["BOMLevel"].ToStringEx(),
                        ["DeliveryRisk"] = dr["DeliveryRisk"].ToStringEx(),
                        ["ExpectedStopDate"] = DateStr(dr["ExpectedStopDate"]),
                        ["ExpectedArrivalDate"] = DateStr(dr["ExpectedArrivalDate"]),
                        ["PlanDate"] = DateStr(dr["PlanDate"]),
                        ["DailyRequirement"] = NumStr(dr["DailyRequirement"]),
                        ["ArrivalExpectedDate"] = DateStr(dr["ArrivalExpectedDate"]),
                        ["ActualArrivalDate"] = DateStr(dr["ActualArrivalDate"]),
                        ["ArrivalQty"] = NumStr(dr["ArrivalQty"]),
                        ["ArrivalStatus"] = dr["ArrivalStatus"].ToStringEx()
                    });
                }
                return Ok(new { Result = true, Data = list, StartDate = startDate, EndDate = endDate });
            }
            catch (Exception ex) { Logger.Error("GetGanttData异常:", ex); return Ok(new { Result = false, Message = ex.Message }); }
        }

        /// <summary>
        /// 现场看板：当前交付全量物料数（所有基于当前已导入计划的交付记录，无预警物料仍计入）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBoardSummary()
        {
            try
            {
                // Only the date part of the local clock is formatted, so a schedule that ends
                // today is still included.
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // 只统计生产计划结束日期 >= 今天的交付（对应当前计划范围）
                DataTable dt = db.ExecuteTable($@"
                    SELECT D.DeliveryRisk, COUNT(*) AS CNT
                    FROM Material_Delivery D
                    WHERE D.ScheduleId IN (SELECT Id FROM Production_Schedule WHERE PlanEndDate>='{today}')
                    GROUP BY D.DeliveryRisk");

                // GROUP BY gives one row per distinct risk value, so danger and warn can be
                // assigned directly. Safe is added up because NULL and empty string arrive as
                // separate groups.
                int totalFull = 0, danger = 0, warn = 0, safe = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    int cnt = Int(dr["CNT"]);
                    totalFull += cnt;
                    string riskVal = dr["DeliveryRisk"].ToStringEx();
                    // Any risk value outside the three known ones and the empty value raises only
                    // the total.
                    if (riskVal == "断线") danger = cnt;
                    else if (riskVal == "预警") warn = cnt;
                    else if (riskVal == "安全" || riskVal == "") safe += cnt;   // 风险为空按安全计（同GetBoardStats）
                }
                return Ok(new { Result = true, TotalMaterials = totalFull, DangerMaterials = danger, WarnMaterials = warn, SafeMaterials = safe });
            }
            catch (Exception ex) { Logger.Error("GetBoardSummary异常:", ex); return Ok(new { Result = false, Message = ex.Message }); }
        }

        /// <summary>
        /// 将字符串转为IN子句安全格式（处理大量IN值的分批情况）
        /// </summary>
        private static List<string> BuildInBatches(IEnumerable<string> quotedValues, int batchSize = InBatchSize)
        {
            // The values are expected to be already quoted; they are only joined with commas. For
            // example, 5 values with batchSize 2 give the chunks "a,b", "c,d" and "e".
            var result = new List<string>();
            var batch = new List<string>();
            foreach (var v in quotedValues)
            {
                batch.Add(v);
                // A batchSize of 1 or less flushes after every value, giving one value per chunk.
                if (batch.Count >= batchSize)
                {
                    result.Add(string.Join(",", batch));
                    batch.Clear();
                }
            }
            // The last partial chunk is added here, and empty input gives an empty list.
            if (batch.Count > 0) result.Add(string.Join(",", batch));
            return result;
        }
    }
}
