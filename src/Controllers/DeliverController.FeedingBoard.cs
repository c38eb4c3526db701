/*
 * Serves the feeding-board endpoints: a paged risk list of child materials, a month Gantt view, a
 * cross-product material summary, and on-demand product registration. The risk list and the Gantt
 * view both start from Material_Delivery rows joined to schedules whose PlanEndDate is today or
 * later. They then run batch lookups keyed by the collected material ids, delivery ids or schedule
 * ids, and merge the results in memory through dictionaries. Each action catches every exception,
 * logs it, and still returns HTTP 200 with Success=false and the message, so clients must check
 * Success rather than the status code.
 */
using NorvoRo.Common;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Web;
using System.Web.Http;
using System.Web.UI.WebControls;

namespace NorvoRo.Controllers
{
    public partial class DeliverController : ApiController
    {
        // ==================== 投料看板 API ====================

        /// <summary>
        /// 获取断供风险子物料列表（看板主表）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBoardRiskList(
            string risk = "", string productType = "", string keyword = "",
            string supplier = "", string purchaser = "", int page = 1, int pageSize = 50)
        {
            try
            {
                // Out-of-range paging input is corrected rather than rejected: a page below 1
                // becomes 1, and a pageSize of 0, a negative value or one above 100000 falls back
                // to 50.
                if (page < 1) page = 1;
                if (pageSize < 1 || pageSize > 100000) pageSize = 50;
                // Offset counts aggregated child materials, not database rows, because paging
                // happens after grouping; for example, page 3 with pageSize 50 skips the first 100
                // children.
                int offset = (page - 1) * pageSize;

                // The yyyy-MM-dd text is embedded directly in SQL and compared against
                // PlanEndDate, so only schedules ending today or later are considered.
                string today = DateTime.Now.ToString("yyyy-MM-dd");

                // Filters operate on Material_Delivery (which holds ExpectedStopDate etc.)
                string whereFilters = " WHERE S.PlanEndDate>='" + today + "' ";
                if (!string.IsNullOrEmpty(risk)) whereFilters += " AND D.DeliveryRisk=N'" + Sql(risk) + "' ";
                // Wrapping both the stored list and the filter value in commas turns the LIKE into
                // a whole-token match: ProductTypes "A,B" becomes ",A,B," and matches "%,B,%", but
                // a stored "AB" does not match "B".
                if (!string.IsNullOrEmpty(productType)) whereFilters += " AND (','+ISNULL(D.ProductTypes,'')+',') LIKE '%," + Sql(productType) + ",%' ";
                if (!string.IsNullOrEmpty(supplier)) whereFilters += " AND ISNULL(D.Supplier,'') LIKE N'%" + Sql(supplier) + "%' ";
                if (!string.IsNullOrEmpty(purchaser)) whereFilters += " AND ISNULL(D.Purchaser,'') LIKE N'%" + Sql(purchaser) + "%' ";
                if (!string.IsNullOrEmpty(keyword))
                {
                    string kw = Sql(keyword);
                    // One keyword is searched across the material id, the material name and the
                    // schedule's product code, so a product code can pull in every child material
                    // delivered for that product.
                    whereFilters += " AND (D.ChildMaterialId LIKE '%" + kw + "%' OR D.MaterialName LIKE N'%" + kw + "%' OR S.ProductCode LIKE '%" + kw + "%') ";
                }


            // No pagination in SQL — we aggregate in C# so MAX stock across products is correct
            DataTable dt = db.ExecuteTable(@"
                    SELECT D.Id, D.ChildMaterialId, D.MaterialName, D.BOMLevel, D.DeliveryRisk,
                           D.AvailableStock, D.ExpectedStopDate, D.ExpectedArrivalDate,
                           D.ZhenZeStock, D.JinJiangStock, D.ZiYangStock,
                           D.MassInTransit, D.ResearchInTransit, D.LineSideStock, D.ReceivedQty,
                           D.ERPStockQty, D.Remark, D.ProductTypes,
                           S.ProductCode, S.BOMVersion,
                           D.Purchaser, D.Supplier
                    FROM Material_Delivery D
                    INNER JOIN Production_Schedule S ON D.ScheduleId=S.Id
                    " + whereFilters + @"
                    ORDER BY (CASE D.DeliveryRisk WHEN N'断线' THEN 0 WHEN N'预警' THEN 1 WHEN N'安全' THEN 2 ELSE 3 END),
                             D.ChildMaterialId");

            // Query all products (excluding virtual BOM materials) for each child
            Dictionary<string, List<string>> productCodesByChild = new Dictionary<string, List<string>>();
            // All follow-up lookups are skipped when the main query returns nothing, which also
            // keeps an empty IN () list out of the generated SQL.
            if (dt.Rows.Count > 0)
            {
                // Distinct, quoted and escaped child ids form the IN list shared by the BOM lookup
                // below.
                string childIdsCode = string.Join(",", dt.Rows.Cast<DataRow>().Select(r => "'" + Sql(r["ChildMaterialId"].ToString()) + "'").Distinct());
                DataTable allProductsDt = db.ExecuteTable(@"
                        SELECT DISTINCT BD.ChildMaterialId, BD.ProductCode
                        FROM Product_BOM_Detail BD
                        WHERE BD.ChildMaterialId IN (" + childIdsCode + @") AND ISNULL(BD.IsVirtual,0)=0
                        ORDER BY BD.ProductCode");
                // Product codes come from the BOM detail, not from the filtered delivery rows, so
                // a child lists every non-virtual product that uses it, ordered by ProductCode
                // through the query's ORDER BY.
                foreach (DataRow pr in allProductsDt.Rows)
                {
                    string childId = pr["ChildMaterialId"].ToString();
                    string productCode = pr["ProductCode"].ToStringEx();
                    if (!productCodesByChild.ContainsKey(childId))
                        productCodesByChild[childId] = new List<string>();
                    // An empty code is skipped, and a code already present is not added again; the
                    // child still gets an (empty) list entry, which later joins to "".
                    if (!string.IsNullOrEmpty(productCode) && !productCodesByChild[childId].Contains(productCode))
                        productCodesByChild[childId].Add(productCode);
                }
            }

            // ---- Query requisition / PO data from ERP (cross-database) ----
            Dictionary<string, decimal> reqQtyMap = new Dictionary<string, decimal>();
            Dictionary<string, decimal> poQtyMap = new Dictionary<string, decimal>();
            Dictionary<string, decimal> arrivalQtyByDelivery = new Dictionary<string, decimal>();
            Dictionary<string, decimal> dailyPeakMap = new Dictionary<string, decimal>();
            // All four maps stay empty when there are no rows; later lookups then default to 0
            // through their ContainsKey checks.
            if (dt.Rows.Count > 0)
            {
                // Start of current year to avoid pulling years of history
                string yearStartStr = new DateTime(DateTime.Now.Year, 1, 1).ToString("yyyy-MM-dd");
                // Batch-collect distinct material codes
                string materialIdsCode = string.Join(",", dt.Rows.Cast<DataRow>().Select(r => "'" + Sql(r["ChildMaterialId"].ToString()) + "'").Distinct());

                // 1) Open valid requisition qty (FSTATUS=40)
                DataTable reqDt = db.ExecuteTable(@"
                        SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(S1.FQTY,0)) AS ReqQty
                        FROM P_PUR_Requisition S
                        INNER JOIN P_PUR_RequisitionENTRY S1 ON S.FINTERID=S1.FINTERID
                        INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
                        INNER JOIN T_BD_MATERIAL M ON S1.FMATERIALID=M.FINTERID
                        WHERE S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"' AND S.FDELETED=0
                          AND S2.FNUMBER IN ('CGSQD01_SYS','CGSQD20_SYS','CGSQD07_SYS')
                          AND M.FNUMBER IN (" + materialIdsCode + @")
                        GROUP BY M.FNUMBER");
                // Requisition quantities are summed per material number, counting only this year's
                // undeleted documents of the three listed bill types with the status shown; a
                // material with no match gets no key and later counts as 0.
                foreach (DataRow r in reqDt.Rows)
                    reqQtyMap[r["MaterialCode"].ToString()] = Dec(r["ReqQty"]);

                // 2) Open valid PO qty (FSTATUS=40) excluding 'GSSH' research project
                DataTable poDt = db.ExecuteTable(@"
                        SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(S1.FQTY,0)) AS PoQty
                        FROM T_PUR_POORDER S
                        INNER JOIN T_PUR_POORDERENTRY S1 ON S.FINTERID=S1.FINTERID
                        INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
                        LEFT JOIN T_BAS_ASSISTANTDATAENTRY S3 ON S1.F_RESEARCHPROJECT=S3.FINTERID
                        INNER JOIN T_BD_MATERIAL M ON S1.FMATERIALID=M.FINTERID
                        WHERE S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"' AND S.FDELETED=0
                          AND ((S2.FNUMBER IN ('CGDD01_SYS','CGDD02_SYS','CGDD21_SYS') AND ISNULL(S3.FNUMBER,'')<>'GSSH')
                               OR S2.FNUMBER='CGDD11_SYS')
                          AND M.FNUMBER IN (" + materialIdsCode + @")
                        GROUP BY M.FNUMBER");
                // The first three PO bill types count unless the entry's research project is the
                // excluded code, while the fourth bill type counts regardless of project; sums are
                // per material number for this year.
                foreach (DataRow r in poDt.Rows)
                    poQtyMap[r["MaterialCode"].ToString()] = Dec(r["PoQty"]);

                // 3) Per-delivery arrival plan qty (from Arrival_Plan table)
                {
                    // Delivery ids are split into batches through BuildInBatches with InBatchSize,
                    // so no single IN list grows with the full result size.
                    List<string> allDeliveryIds = dt.Rows.Cast<DataRow>()
                        .Select(r => r["Id"].ToString()).Distinct().ToList();
                    foreach (string batch in BuildInBatches(allDeliveryIds, InBatchSize))
                    {
                    DataTable arrDt = db.ExecuteTable(@"
                            SELECT DeliveryId, SUM(ISNULL(ArrivalQty,0)) AS ArrivalQty
                            FROM Arrival_Plan
                            WHERE DeliveryId IN (" + batch + @") AND ExpectedArrivalDate IS NOT NULL
                            GROUP BY DeliveryId");
                        // Only arrival plans with a date are summed; the result is keyed by
                        // delivery Id so it can be added up per child during aggregation.
                        foreach (DataRow r in arrDt.Rows)
                            arrivalQtyByDelivery[r["DeliveryId"].ToString()] = Dec(r["ArrivalQty"]);
                    }
                }

                // 4) Daily requirement peak (max per materialId) from Material_Requirement
                DataTable dpDt = db.ExecuteTable(@"
                        SELECT T.ChildMaterialId, MAX(T.DayQty) AS PeakDaily
                        FROM (
                            SELECT R.ChildMaterialId, R.PlanDate, SUM(ISNULL(R.DailyRequirement,0)) AS DayQty
                            FROM Material_Requirement R
                            INNER JOIN Production_Schedule S ON R.ScheduleId=S.Id
                            WHERE R.ChildMaterialId IN (" + materialIdsCode + @")
                              AND R.PlanDate >= '" + today + @"'
                              AND S.PlanEndDate >= '" + today + @"'
                            GROUP BY R.ChildMaterialId, R.PlanDate
                        ) T
                        GROUP BY T.ChildMaterialId");
                // The inner query totals requirement per material per date across all active
                // schedules, and the outer query keeps the largest daily total; for example, 30+20
                // on one day and 40 on the next gives a peak of 50.
                foreach (DataRow r in dpDt.Rows)
                    dailyPeakMap[r["ChildMaterialId"].ToString()] = Dec(r["PeakDaily"]);
            }

            // Aggregate by ChildMaterialId: MAX for stock/requirement, MIN for dates, merge products
            // Walk in original row order so the first occurrence becomes the canonical record
            List<string> childOrder = new List<string>();
            // Rows are grouped by child while childOrder remembers first appearance, so the output
            // keeps the risk-then-id order of the SQL result.
            Dictionary<string, List<DataRow>> rowsByChild = new Dictionary<string, List<DataRow>>();
            foreach (DataRow row in dt.Rows)
            {
                string childId = row["ChildMaterialId"].ToString();
                if (!rowsByChild.ContainsKey(childId))
                {
                    rowsByChild[childId] = new List<DataRow>();
                    childOrder.Add(childId);
                }
                rowsByChild[childId].Add(row);
            }

            // Pre-compute per-child aggregated values
            List<Dictionary<string, object>> aggList = new List<Dictionary<string, object>>();
            foreach (string childId in childOrder)
            {
                List<DataRow> rows = rowsByChild[childId];
                string minStopDate = "";
                string minArrivalDate = "";
                // The risk starts from the group's first row and is then lowered to whichever row
                // ranks most severe by RiskOrder.
                string childRisk = rows[0]["DeliveryRisk"].ToStringEx();
                string materialName = "";
                int minLevel = int.MaxValue;
                decimal arrivalPlanTotal = decimal.Zero; // sum of arrival plan qty across deliveries
                HashSet<string> supplierSet = new HashSet<string>();
                HashSet<string> purchaserSet = new HashSet<string>();
                HashSet<string> productTypeSet = new HashSet<string>();
                HashSet<string> versionSet = new HashSet<string>();
                HashSet<string> remarkSet = new HashSet<string>();
                foreach (DataRow r in rows)
                {
                    string stopDate = DateStr(r["ExpectedStopDate"]);
                    // Dates are compared as strings, which relies on DateStr producing year-first
                    // text; empty dates are ignored, so the field stays "" only when no row has a
                    // date.
                    if (!string.IsNullOrEmpty(stopDate) && (string.IsNullOrEmpty(minStopDate) || string.Compare(stopDate, minStopDate) < 0)) minStopDate = stopDate;
                    string arrivalDate = DateStr(r["ExpectedArrivalDate"]);
                    if (!string.IsNullOrEmpty(arrivalDate) && (string.IsNullOrEmpty(minArrivalDate) || string.Compare(arrivalDate, minArrivalDate) < 0)) minArrivalDate = arrivalDate;
                    string rVal = r["DeliveryRisk"].ToStringEx();
                    if (RiskOrder(rVal) < RiskOrder(childRisk)) childRisk = rVal;
                    string name = r["MaterialName"].ToStringEx();
                    // The longest material name wins; on equal length the earlier row's name is
                    // kept.
                    if (name.Length > materialName.Length) materialName = name;
                    int lvl = Int(r["BOMLevel"]);
                    // int.MaxValue is a sentinel that is replaced by the smallest BOM level seen;
                    // it is rendered as "" if it is never lowered.
                    if (lvl < minLevel) minLevel = lvl;
                    string sp = r["Supplier"].ToStringEx();
                    if (!string.IsNullOrEmpty(sp)) supplierSet.Add(sp);
                    string pu = r["Purchaser"].ToStringEx();
                    if (!string.IsNullOrEmpty(pu)) purchaserSet.Add(pu);
                    string pt = r["ProductTypes"].ToStringEx();
                    if (!string.IsNullOrEmpty(pt)) productTypeSet.Add(pt);
                    string ver = r["BOMVersion"].ToStringEx();
                    if (!string.IsNullOrEmpty(ver)) versionSet.Add(ver);
                    string rem = r["Remark"].ToStringEx();
                    if (!string.IsNullOrEmpty(rem)) remarkSet.Add(rem);
                    string delId = r["Id"].ToString();
                    // Arrival plan quantities are summed across all of the child's deliveries,
                    // unlike the stock fields, which take a maximum.
                    if (arrivalQtyByDelivery.ContainsKey(delId)) arrivalPlanTotal += arrivalQtyByDelivery[delId];
                }
                // Each delivery row repeats the same material-level stock for a different product
                // or schedule, so taking MAX avoids counting one stock several times, as summing
                // would.
                decimal erpStock = rows.Max(r => Dec(r["ERPStockQty"]));
                decimal receivedQty = rows.Max(r => Dec(r["ReceivedQty"]));
                decimal lineSideStock = rows.Max(r => Dec(r["LineSideStock"]));
                // Requisition and PO maps are keyed by ERP material number, which is assumed to
                // equal ChildMaterialId because the IN lists were built from those ids.
                decimal reqQty = reqQtyMap.ContainsKey(childId) ? reqQtyMap[childId] : 0;
                decimal poQty = poQtyMap.ContainsKey(childId) ? poQtyMap[childId] : 0;

                // Product codes come from the BOM lookup and can list products that are not in the
                // filtered delivery rows.
                string aggProductCodes = productCodesByChild.ContainsKey(childId) ? string.Join(",", productCodesByChild[childId]) : "";

                // Example: received 10, ERP stock 5 and line-side 3 give StockQty 18; with
                // requisitions 100 and POs 40, InTransitQty is 100+40+5 = 145.
                decimal totalStock = receivedQty + erpStock + lineSideStock;
                // ERP stock is added to both InTransitQty and ArrivalPlanQty; with ERP stock 5 and
                // arrival plans of 20 and 30 on two deliveries, ArrivalPlanQty is 55.
                decimal totalInTransit = reqQty + poQty + erpStock;

                aggList.Add(new Dictionary<string, object>
                {
                    ["ChildMaterialId"] = childId,
                    ["MaterialName"] = materialName,
                    ["BOMLevel"] = minLevel == int.MaxValue ? "" : minLevel.ToString(),
                    ["DeliveryRisk"] = childRisk,
                    ["AvailableStock"] = NumStr(rows.Max(r => Dec(r["AvailableStock"]))),
                    ["ExpectedStopDate"] = minStopDate,
                    ["ExpectedArrivalDate"] = minArrivalDate,
                    ["ZhenZeStock"] = NumStr(rows.Max(r => Dec(r["ZhenZeStock"]))),
                    ["JinJiangStock"] = NumStr(rows.Max(r => Dec(r["JinJiangStock"]))),
                    ["ZiYangStock"] = NumStr(rows.Max(r => Dec(r["ZiYangStock"]))),
                    ["MassInTransit"] = NumStr(rows.Max(r => Dec(r["MassInTransit"]))),
                    ["ResearchInTransit"] = NumStr(rows.Max(r => Dec(r["ResearchInTransit"]))),
                    ["LineSideStock"] = NumStr(lineSideStock),
                    ["ReceivedQty"] = NumStr(receivedQty),
                    ["StockQty"] = NumStr(totalStock),
                    ["InTransitQty"] = NumStr(totalInTransit),
                    ["ArrivalPlanQty"] = NumStr(erpStock + arrivalPlanTotal),
                    ["Remark"] = string.Join("，", remarkSet),
                    ["ProductType"] = string.Join(",", productTypeSet),
                    ["ProductCode"] = aggProductCodes,
                    ["BOMVersion"] = string.Join(",", versionSet),
                    ["Purchaser"] = string.Join(",", purchaserSet),
                    ["Supplier"] = string.Join(",", supplierSet),
                    ["DailyRequirement"] = NumStr(dailyPeakMap.ContainsKey(childId) ? dailyPeakMap[childId] : 0)
                });
            }

            // Total is the number of aggregated children before paging, so a page past the end
            // returns empty Data with the full Total.
            int total = aggList.Count;
            var data = aggList.Skip(offset).Take(pageSize).ToList();
            return Ok(new { Success = true, Data = data, Total = total, Page = page, PageSize = pageSize });
            }
            catch (Exception ex)
            {
                // Failures are logged and reported in the body with Success=false rather than as
                // an HTTP error status.
                Logger.Error("GetBoardRiskList异常:", ex);
                return Ok(new { Success = false, Message = ex.Message });
            }
        }
        /// <summary>
        /// 获取看板甘特图数据（当月断供子物料 + 每日需求 + 到货计划）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBoardGantt(
            string productType = "", string risk = "", string onlyToday = "true")
        {
            try
            {
                // Month bounds come from the server clock; adding one month to the first day and
                // subtracting one day gives the last day, whether the month has 28, 29, 30 or 31
                // days.
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                DateTime firstOfMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                DateTime lastOfMonth = firstOfMonth.AddMonths(1).AddDays(-1);
                string monthStart = firstOfMonth.ToString("yyyy-MM-dd");
                string monthEnd = lastOfMonth.ToString("yyyy-MM-dd");

                // No today-filter: plan-end keeps only currently active schedules
                string whereFilters = " WHERE S.PlanEndDate>='" + today + "' ";
                // The filters match those of GetBoardRiskList except that there are no supplier,
                // purchaser or keyword filters.
                if (!string.IsNullOrEmpty(risk)) whereFilters += " AND D.DeliveryRisk=N'" + Sql(risk) + "' ";
                if (!string.IsNullOrEmpty(productType)) whereFilters += " AND (','+ISNULL(D.ProductTypes,'')+',' LIKE '%," + Sql(productType) + ",%') ";

                // Unlike the risk list, rows are not aggregated, and the third risk value sorts
                // with all other values at rank 2.
                DataTable dt = db.ExecuteTable(@"
                    SELECT D.Id, D.ScheduleId, D.ChildMaterialId, D.MaterialName, D.BOMLevel, D.DeliveryRisk,
                           D.AvailableStock, D.ExpectedStopDate, D.ExpectedArrivalDate,
                           S.ProductCode, S.BOMVersion
                    FROM Material_Delivery D
                    INNER JOIN Production_Schedule S ON D.ScheduleId=S.Id
                    " + whereFilters + @"
                    ORDER BY (CASE D.DeliveryRisk WHEN N'断线' THEN 0 WHEN N'预警' THEN 1 ELSE 2 END), D.ChildMaterialId");

                // Load all Material_Requirement rows for this month
                // Key: "ScheduleId_ChildMaterialId" -> List of (PlanDate, DailyRequirement)
                Dictionary<string, Dictionary<string, double>> reqMap = new Dictionary<string, Dictionary<string, double>>();
                // Requirement rows are loaded from the start of the month with no upper date
                // bound; monthEnd is only passed back to the client.
                if (dt.Rows.Count > 0)
                {
                    // Schedule ids go into the IN list unquoted, while material ids are quoted and
                    // escaped.
                    string scheduleIds = string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["ScheduleId"].ToString()).Distinct());
                    string materialIds = string.Join(",", dt.Rows.Cast<DataRow>().Select(r => "'" + Sql(r["ChildMaterialId"].ToString()) + "'").Distinct());
                    DataTable reqDt = db.ExecuteTable(@"
                        SELECT R.ScheduleId, R.ChildMaterialId, R.PlanDate, R.DailyRequirement
                        FROM Material_Requirement R
                        WHERE R.ScheduleId IN (" + scheduleIds + @") AND R.ChildMaterialId IN (" + materialIds + @") AND R.PlanDate>='" + monthStart + "'");
                    foreach (DataRow r in reqDt.Rows)
                    {
                        // The composite key pairs schedule and material, so a material's
                        // requirement is kept separate for each schedule it appears in.
                        string key = r["ScheduleId"].ToString() + "_" + r["ChildMaterialId"].ToString();
                        string planDate = DateStr(r["PlanDate"]);
                        double qty = Convert.ToDouble(r["DailyRequirement"] is DBNull ? 0 : r["DailyRequirement"]);
                        if (!reqMap.ContainsKey(key)) reqMap[key] = new Dictionary<string, double>();
                        // Each key maps plan date to quantity; when two rows share a date, the
                        // later row overwrites the earlier one instead of adding to it.
                        reqMap[key][planDate] = qty;
                    }
                }

                // Load arrival plans: key = DeliveryId -> List of (ExpectedArrivalDate, ArrivalQty)
                Dictionary<int, List<Dictionary<string, object>>> arrivalMap = new Dictionary<int, List<Dictionary<string, object>>>();
                if (dt.Rows.Count > 0)
                {
                    List<string> deliveryIds = dt.Rows.Cast<DataRow>().Select(r => r["Id"].ToString()).Distinct().ToList();
                    // Arrival rows are fetched in the same IN-list batches as in the risk list,
                    // but only from the month start onward and without summing, so each arrival
                    // stays a separate point.
                    foreach (string batch in BuildInBatches(deliveryIds, InBatchSize))
                    {
                        DataTable arrDt = db.ExecuteTable(@"
                            SELECT A.DeliveryId, A.ExpectedArrivalDate, A.ArrivalQty
                            FROM Arrival_Plan A
                            WHERE A.DeliveryId IN (" + batch + @") AND A.ExpectedArrivalDate>='" + monthStart + "'");
                        foreach (DataRow r in arrDt.Rows)
                        {
                            // Keys are integer delivery ids, matching the Int(r["Id"]) lookup
                            // below; arrivals are appended in the order the database returns them.
                            int delId = Int(r["DeliveryId"]);
                            string arrDate = DateStr(r["ExpectedArrivalDate"]);
                            double arrQty = Convert.ToDouble(r["ArrivalQty"] is DBNull ? 0 : r["ArrivalQty"]);
                            if (!arrivalMap.ContainsKey(delId)) arrivalMap[delId] = new List<Dictionary<string, object>>();
                            arrivalMap[delId].Add(new Dictionary<string, object> { ["date"] = arrDate, ["qty"] = arrQty });
                        }
                    }
                }

                // Build final result: one entry per delivery row
                List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
                // One entry per delivery row; a material delivered for several schedules appears
                // once per schedule, each with its own requirement and arrival series.
                foreach (DataRow r in dt.Rows)
                {
                    int delId = Int(r["Id"]);
                    // A row with no requirements or arrivals gets empty collections rather than
                    // null, so the client can iterate without null checks.
                    string reqKey = r["ScheduleId"].ToString() + "_" + r["ChildMaterialId"].ToString();
                    result.Add(new Dictionary<string, object>
                    {
                        ["DeliveryId"] = delId,
                        ["ChildMaterialId"] = r["ChildMaterialId"].ToStringEx(),
                        ["MaterialName"] = r["MaterialName"].ToStringEx(),
                        ["BOMLevel"] = r["BOMLevel"].ToStringEx(),
                        ["DeliveryRisk"] = r["DeliveryRisk"].ToStringEx(),
                        ["AvailableStock"] = NumStr(r["AvailableStock"]),
                        ["ExpectedStopDate"] = DateStr(r["ExpectedStopDate"]),
                        ["ExpectedArrivalDate"] = DateStr(r["ExpectedArrivalDate"]),
                        ["ProductCode"] = r["ProductCode"].ToStringEx(),
                        ["BOMVersion"] = r["BOMVersion"].ToStringEx(),
                        ["Requirement"] = reqMap.ContainsKey(reqKey) ? reqMap[reqKey] : new Dictionary<string, double>(),
                        ["Arrival"] = arrivalMap.ContainsKey(delId) ? arrivalMap[delId] : new List<Dictionary<string, object>>()
                    });
                }

                // MonthStart, MonthEnd and Today are returned so the chart can lay out its date
                // axis from the same server-side dates used in the queries.
                return Ok(new { Success = true, Data = result, MonthStart = monthStart, MonthEnd = monthEnd, Today = today });
            }
            catch (Exception ex)
            {
                Logger.Error("GetBoardGantt异常:", ex);
                return Ok(new { Success = false, Message = ex.Message });
            }
        }

        /// <summary>
        /// 查询跨产品共用的子物料汇总（精确匹配 childId）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetSharedMaterial(string childMaterialId = "")
        {
            try
            {
                // The always-true condition lets the optional filter be appended with AND; an
                // empty id therefore summarises every material.
                string whereExtra = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(childMaterialId))
                {
                    whereExtra += " AND D.ChildMaterialId='" + Sql(childMaterialId) + "' ";
                }
                // The inventory subquery sums quantity per material number for the given company;
                // since that sum repeats on every joined delivery row, MAX returns it once, and
                // ISNULL gives 0 when no inventory matches.
                DataTable dt = db.ExecuteTable(@"
                    SELECT D.ChildMaterialId, MAX(D.MaterialName) AS MaterialName,
                           COUNT(DISTINCT D.ProductCode) AS ProductCount,
                           SUM(CASE WHEN D.DeliveryRisk='断线' THEN 1 ELSE 0 END) AS DangerCount,
                           SUM(CASE WHEN D.DeliveryRisk='预警' THEN 1 ELSE 0 END) AS WarnCount,
                           ISNULL(MAX(I.FQTY),0) AS TotalStock
                    FROM Material_Delivery D
                    LEFT JOIN (SELECT M.FNUMBER, SUM(I.FQTY) AS FQTY FROM T_BD_MATERIAL M
                               INNER JOIN T_STK_INVENTORY I ON M.FINTERID=I.FMATERIALID
                               WHERE M.FDELETED=0 AND M.FCOMPANYID = 986610 GROUP BY M.FNUMBER) I ON D.ChildMaterialId=I.FNUMBER
                    " + whereExtra + @"
                    GROUP BY D.ChildMaterialId
                    ORDER BY D.ChildMaterialId");

                List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
                // Counts come back as strings through ToStringEx, and only TotalStock is formatted
                // through NumStr.
                foreach (DataRow row in dt.Rows)
                {
                    data.Add(new Dictionary<string,object>() {
                        ["ChildMaterialId"] = row["ChildMaterialId"].ToStringEx(),
                        ["MaterialName"] = row["MaterialName"].ToStringEx(),
                        ["ProductCount"] = row["ProductCount"].ToStringEx(),
                        ["DangerCount"] = row["DangerCount"].ToStringEx(),
                        ["WarnCount"] = row["WarnCount"].ToStringEx(),
                        ["TotalStock"] = NumStr(row["TotalStock"])
                    });
                }
                return Ok(new { Success = true, Data = data });
            }
            catch (Exception ex)
            {
                Logger.Error("GetSharedMaterial异常:", ex);
                return Ok(new { Success = false, Message = ex.Message });
            }
        }

        // ==================== 看板自动登记产品API ====================

        /// <summary>
        /// 投料看板联动：确保成品已登记+BOM展开（用于行点击联动、秒投料UI流程）
        /// </summary>
        [HttpPost]
        public IHttpActionResult AutoRegisterProduct([FromBody]JObject obj)
        {
            try
            {
                // A missing key yields "" through the null-conditional and coalesce operators, so
                // only an absent or empty product code is rejected.
                string productCode = obj["ProductCode"]?.ToString() ?? "";
                string bomVersion = obj["BOMVersion"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(productCode)) return Ok(new { Success = false, Message = "产品编码不能为空" });

                string msg;
                // EnsureProductRegistered may change bomVersion through ref; a negative return is
                // treated as failure with msg as the reason, and any other value is reported as
                // FlatRows.
                int added = EnsureProductRegistered(productCode, ref bomVersion, out msg, null);
                if (added < 0) return Ok(new { Success = false, Message = msg, IsToday = false });

                // 查询实际登记版本号和产品名称
                DataTable regDt = db.ExecuteTable(@"SELECT M.ProductCode, M.BOMVersion, M.ProductName FROM Product_BOM_Master M 
                    WHERE M.ProductCode='" + Sql(productCode) + @"' AND M.BOMVersion=(SELECT TOP 1 BOMVersion FROM Product_BOM_Master WHERE ProductCode='" + Sql(productCode) + @"' ORDER BY UpdateTime DESC)");
                string productName = "";
                // The latest master row by UpdateTime supplies the reported version and name;
                // without a master row, the version from the call above is returned and the name
                // stays empty.
                string version = bomVersion;
                if (regDt.Rows.Count > 0)
                {
                    productName = regDt.Rows[0]["ProductName"].ToStringEx();
                    version = regDt.Rows[0]["BOMVersion"].ToStringEx();
                }

                // IsToday is true on every success path and false on each failure path in this
                // action.
                return Ok(new { Success = true, Message = "产品已登记并展开BOM", IsToday = true, ProductCode = productCode, BOMVersion = version, ProductName = productName, FlatRows = added });
            }
            catch (Exception ex)
            {
                // Errors are returned with IsToday=false so the client sees the same shape as the
                // other failure responses.
                Logger.Error("AutoRegisterProduct异常:", ex);
                return Ok(new { Success = false, Message = ex.Message, IsToday = false });
            }
        }
    }
}
