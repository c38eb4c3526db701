/*
 * Refreshes the material delivery control table and runs schedule recalculations in the
 * background. AutoSyncErpStockGlobalCore runs one SQL batch that aggregates ERP stock, received,
 * in-transit and supplier figures per material and writes them into every Material_Delivery row.
 * CalcStopDateGlobal reads the AvailableStock written by that batch. It walks each material day by
 * day against its requirements and arrivals to set a stop date, then grades a risk label for every
 * row. SyncDeliveryFromRequirement reconciles one schedule's Material_Delivery rows with
 * Material_Requirement, and BuildTotalUsage expands a BOM into summed per-material usage.
 * RecalcSchedule starts a thread-pool run tracked in the shared RecalcProgressMap, which
 * GetRecalcProgress reads for polling.
 */
using NorvoRo.Common;
using Kingdee.BOS.WebApi.Client;
using log4net;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spire.Xls;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    public partial class DeliverController : ApiController
    {
        // ─── ERP 库存全局聚合 ─────────────────────────────────────────────────────
        private void AutoSyncErpStockGlobalCore()
        {
            // Two date bounds are derived from the current time. Receiving-based figures start at
            // the first day of the previous month, and requisition and purchase-order figures
            // start at the first of January this year. A run in January gets the previous
            // December, because AddMonths(-1) also rolls the year back.
            var now = DateTime.Now;
            var thisMonthFirstDay = new DateTime(now.Year, now.Month, 1);
            var prevMonthFirstDay = thisMonthFirstDay.AddMonths(-1);
            var prevMonthFirstDayStr = prevMonthFirstDay.ToString("yyyy-MM-dd");
            var yearStartStr = new DateTime(now.Year, 1, 1).ToString("yyyy-MM-dd");

            // The whole batch goes to the database as one command, so the # temp tables built by
            // earlier statements are still visible to the final UPDATE. Each step drops its table
            // first, so a repeat in the same session starts empty. Received quantity is receipts
            // minus stocked-in minus returned: 100 received, 60 stocked and 10 returned gives 30,
            // and the result is not floored at zero. In-transit is MAX(0, requisition − PO) +
            // MAX(0, PO − received): requisition 100, PO 80 and received 50 give 20 + 30 = 50.
            var sql = @"
-- 1) 三地库存（按物料+仓库组合聚合）
IF OBJECT_ID('tempdb..#StockByMat') IS NOT NULL DROP TABLE #StockByMat;
SELECT M.FNUMBER AS MaterialCode,
    SUM(CASE WHEN S.FNUMBER IN ('CK059','CK031') THEN ISNULL(I.FQTY,0) ELSE 0 END) AS ZhenZeStock,
    SUM(CASE WHEN S.FNUMBER IN ('CK005','CK015') THEN ISNULL(I.FQTY,0) ELSE 0 END) AS JinJiangStock,
    SUM(CASE WHEN S.FNUMBER IN ('CK032','CK049') THEN ISNULL(I.FQTY,0) ELSE 0 END) AS ZiYangStock
INTO #StockByMat
FROM T_BD_MATERIAL M
INNER JOIN T_STK_INVENTORY I ON M.FINTERID=I.FMATERIALID
INNER JOIN T_BD_STOCK S ON I.FSTOCKID=S.FINTERID
WHERE M.FDELETED=0 AND S.FNUMBER IN ('CK059','CK031','CK005','CK015','CK032','CK049')
GROUP BY M.FNUMBER;
CREATE CLUSTERED INDEX IX_StockByMat ON #StockByMat(MaterialCode);

-- 2) 收料（按物料聚合，限定起始日）
IF OBJECT_ID('tempdb..#RecvByMat') IS NOT NULL DROP TABLE #RecvByMat;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(E.FACTRECEIVEQTY,0)) AS ReceivedQty
INTO #RecvByMat
FROM T_PUR_RECEIVEENTRY E
INNER JOIN T_PUR_RECEIVE H ON E.FINTERID=H.FINTERID
INNER JOIN T_BD_MATERIAL M ON E.FMATERIALID=M.FINTERID
WHERE H.FDELETED=0 AND H.FDATE>='" + prevMonthFirstDayStr + @"'
GROUP BY M.FNUMBER;
CREATE CLUSTERED INDEX IX_RecvByMat ON #RecvByMat(MaterialCode);

-- 2.1) 采购入库单实收（明细源单编号=收料通知单号，按物料聚合），从已收货中扣减
IF OBJECT_ID('tempdb..#InStockByMat') IS NOT NULL DROP TABLE #InStockByMat;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(E.FREALQTY,0)) AS InStockQty
INTO #InStockByMat
FROM T_STK_INSTOCKENTRY E
INNER JOIN T_PUR_RECEIVE H ON E.FSRCBILLNO=H.FBILLNO
INNER JOIN T_BD_MATERIAL M ON E.FMATERIALID=M.FINTERID
WHERE H.FDELETED=0 AND H.FDATE>='" + prevMonthFirstDayStr + @"'
GROUP BY M.FNUMBER;
CREATE CLUSTERED INDEX IX_InStockByMat ON #InStockByMat(MaterialCode);

-- 2.2) 采购退料单实退（明细源单编号=收料通知单号，按物料聚合），从已收货中扣减
IF OBJECT_ID('tempdb..#MrbByMat') IS NOT NULL DROP TABLE #MrbByMat;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(E.FRMREALQTY,0)) AS MrbQty
INTO #MrbByMat
FROM T_PUR_MRBENTRY E
INNER JOIN T_PUR_RECEIVE H ON E.FSRCBILLNO=H.FBILLNO
INNER JOIN T_BD_MATERIAL M ON E.FMATERIALID=M.FINTERID
WHERE H.FDELETED=0 AND H.FDATE>='" + prevMonthFirstDayStr + @"'
GROUP BY M.FNUMBER;
CREATE CLUSTERED INDEX IX_MrbByMat ON #MrbByMat(MaterialCode);

-- 2.3) 最终已收货 = 收料实收 - 入库实收 - 退料实退（按物料聚合，作为唯一口径供 UPDATE 复用）
IF OBJECT_ID('tempdb..#ReceivedFinal') IS NOT NULL DROP TABLE #ReceivedFinal;
SELECT
    ISNULL(RV.MaterialCode, ISNULL(INST.MaterialCode, MRB.MaterialCode)) AS MaterialCode,
    ISNULL(RV.ReceivedQty,0) - ISNULL(INST.InStockQty,0) - ISNULL(MRB.MrbQty,0) AS ReceivedQty
INTO #ReceivedFinal
FROM #RecvByMat RV
FULL OUTER JOIN #InStockByMat INST ON RV.MaterialCode=INST.MaterialCode
FULL OUTER JOIN #MrbByMat MRB ON ISNULL(RV.MaterialCode,INST.MaterialCode)=MRB.MaterialCode;
CREATE CLUSTERED INDEX IX_ReceivedFinal ON #ReceivedFinal(MaterialCode);

-- 3) 量产在途：分两部分聚合（申请单剩余 + PO未收）
-- 3.1 申请单聚合（量产=CGSQD01/20）
IF OBJECT_ID('tempdb..#ReqMass') IS NOT NULL DROP TABLE #ReqMass;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(S1.FQTY,0)) AS ReqQty
INTO #ReqMass
FROM P_PUR_Requisition S
INNER JOIN P_PUR_RequisitionENTRY S1 ON S.FINTERID=S1.FINTERID
INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
INNER JOIN T_BD_MATERIAL M ON S1.FMATERIALID=M.FINTERID
WHERE S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"' AND S.FDELETED=0
  AND S2.FNUMBER IN ('CGSQD01_SYS','CGSQD20_SYS')
GROUP BY M.FNUMBER;
CREATE CLUSTERED INDEX IX_ReqMass ON #ReqMass(MaterialCode);

-- 3.2 量产PO（CGDD01/02/21排除GSSH）
IF OBJECT_ID('tempdb..#PoMass') IS NOT NULL DROP TABLE #PoMass;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(S1.FQTY,0)) AS PoQty
INTO #PoMass
FROM T_PUR_POORDER S
INNER JOIN T_PUR_POORDERENTRY S1 ON S.FINTERID=S1.FINTERID
INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
LEFT JOIN T_BAS_ASSISTANTDATAENTRY S3 ON S1.F_RESEARCHPROJECT=S3.FINTERID
INNER JOIN T_BD_MATERIAL M ON S1.FMATERIALID=M.FINTERID
WHERE S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"' AND S.FDELETED=0
  AND S2.FNUMBER IN ('CGDD01_SYS','CGDD02_SYS','CGDD21_SYS') AND ISNULL(S3.FNUMBER,'')<>'GSSH'
GROUP BY M.FNUMBER;
CREATE CLUSTERED INDEX IX_PoMass ON #PoMass(MaterialCode);

-- 3.3 量产收料（关联量产PO单号，限定起始日）
IF OBJECT_ID('tempdb..#RecvMass') IS NOT NULL DROP TABLE #RecvMass;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(E.FACTRECEIVEQTY,0)) AS RecvQty
INTO #RecvMass
FROM T_PUR_RECEIVEENTRY E
INNER JOIN T_PUR_RECEIVE H ON E.FINTERID=H.FINTERID
INNER JOIN T_BD_MATERIAL M ON E.FMATERIALID=M.FINTERID
WHERE H.FDELETED=0 AND M.FNUMBER IS NOT NULL
  AND EXISTS (
    SELECT 1 FROM T_PUR_POORDER S
    INNER JOIN T_PUR_POORDERENTRY S1 ON S.FINTERID=S1.FINTERID
    INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
    LEFT JOIN T_BAS_ASSISTANTDATAENTRY S3 ON S1.F_RESEARCHPROJECT=S3.FINTERID
    WHERE S.FBILLNO=E.FORDERBILLNO AND S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"'
      AND S2.FNUMBER IN ('CGDD01_SYS','CGDD02_SYS','CGDD21_SYS') AND ISNULL(S3.FNUMBER,'')<>'GSSH'
  )
GROUP BY M.FNUMBER;
CREATE CLUSTERED INDEX IX_RecvMass ON #RecvMass(MaterialCode);

-- 3.4 量产在途最终聚合：MAX(0, 申请-PO) + MAX(0, PO-收料)
IF OBJECT_ID('tempdb..#MassTransit') IS NOT NULL DROP TABLE #MassTransit;
SELECT
    ISNULL(a.MaterialCode,b.MaterialCode) AS MaterialCode,
    ISNULL(CASE WHEN ISNULL(a.ReqQty,0)-ISNULL(b.PoQty,0)>0 THEN ISNULL(a.ReqQty,0)-ISNULL(b.PoQty,0) ELSE 0 END,0)
  + ISNULL(CASE WHEN ISNULL(b.PoQty,0)-ISNULL(c.RecvQty,0)>0 THEN ISNULL(b.PoQty,0)-ISNULL(c.RecvQty,0) ELSE 0 END,0) AS MassInTransit
INTO #MassTransit
FROM #ReqMass a
FULL OUTER JOIN #PoMass b ON a.MaterialCode=b.MaterialCode
FULL OUTER JOIN #RecvMass c ON ISNULL(a.MaterialCode,b.MaterialCode)=c.MaterialCode;
CREATE CLUSTERED INDEX IX_MassTransit ON #MassTransit(MaterialCode);

-- 4) 研发在途：CGSQD07 + CGDD11
IF OBJECT_ID('tempdb..#ReqRes') IS NOT NULL DROP TABLE #ReqRes;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(S1.FQTY,0)) AS ReqQty
INTO #ReqRes
FROM P_PUR_Requisition S
INNER JOIN P_PUR_RequisitionENTRY S1 ON S.FINTERID=S1.FINTERID
INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
INNER JOIN T_BD_MATERIAL M ON S1.FMATERIALID=M.FINTERID
WHERE S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"' AND S.FDELETED=0
  AND S2.FNUMBER='CGSQD07_SYS'
GROUP BY M.FNUMBER;

IF OBJECT_ID('tempdb..#PoRes') IS NOT NULL DROP TABLE #PoRes;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(S1.FQTY,0)) AS PoQty
INTO #PoRes
FROM T_PUR_POORDER S
INNER JOIN T_PUR_POORDERENTRY S1 ON S.FINTERID=S1.FINTERID
INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
INNER JOIN T_BD_MATERIAL M ON S1.FMATERIALID=M.FINTERID
WHERE S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"' AND S.FDELETED=0
  AND S2.FNUMBER='CGDD11_SYS'
GROUP BY M.FNUMBER;

IF OBJECT_ID('tempdb..#RecvRes') IS NOT NULL DROP TABLE #RecvRes;
SELECT M.FNUMBER AS MaterialCode, SUM(ISNULL(E.FACTRECEIVEQTY,0)) AS RecvQty
INTO #RecvRes
FROM T_PUR_RECEIVEENTRY E
INNER JOIN T_PUR_RECEIVE H ON E.FINTERID=H.FINTERID
INNER JOIN T_BD_MATERIAL M ON E.FMATERIALID=M.FINTERID
WHERE H.FDELETED=0 AND M.FNUMBER IS NOT NULL
  AND EXISTS (
    SELECT 1 FROM T_PUR_POORDER S
    INNER JOIN T_BAS_BILLTYPE S2 ON S.FBILLTYPEID=S2.FINTERID
    WHERE S.FBILLNO=E.FORDERBILLNO AND S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"'
      AND S2.FNUMBER='CGDD11_SYS'
  )
GROUP BY M.FNUMBER;

IF OBJECT_ID('tempdb..#ResTransit') IS NOT NULL DROP TABLE #ResTransit;
SELECT
    ISNULL(a.MaterialCode,b.MaterialCode) AS MaterialCode,
    ISNULL(CASE WHEN ISNULL(a.ReqQty,0)-ISNULL(b.PoQty,0)>0 THEN ISNULL(a.ReqQty,0)-ISNULL(b.PoQty,0) ELSE 0 END,0)
  + ISNULL(CASE WHEN ISNULL(b.PoQty,0)-ISNULL(c.RecvQty,0)>0 THEN ISNULL(b.PoQty,0)-ISNULL(c.RecvQty,0) ELSE 0 END,0) AS ResearchInTransit
INTO #ResTransit
FROM #ReqRes a
FULL OUTER JOIN #PoRes b ON a.MaterialCode=b.MaterialCode
FULL OUTER JOIN #RecvRes c ON ISNULL(a.MaterialCode,b.MaterialCode)=c.MaterialCode;
CREATE CLUSTERED INDEX IX_ResTransit ON #ResTransit(MaterialCode);

-- 5) 供应商/采购员聚合（共用同一份PO明细）
IF OBJECT_ID('tempdb..#PoPerson') IS NOT NULL DROP TABLE #PoPerson;
SELECT M.FNUMBER AS MaterialCode, S1.FNAME AS SupplierName, S2.FNAME AS PurchaserName
INTO #PoPerson
FROM T_PUR_POORDER S
INNER JOIN T_PUR_POORDERENTRY SE ON S.FINTERID=SE.FINTERID
INNER JOIN T_BD_MATERIAL M ON SE.FMATERIALID=M.FINTERID
INNER JOIN T_BAS_BILLTYPE BT ON S.FBILLTYPEID=BT.FINTERID
LEFT JOIN T_BAS_ASSISTANTDATAENTRY S3 ON SE.F_RESEARCHPROJECT=S3.FINTERID
LEFT JOIN T_BD_SUPPLIER S1 ON S.FSUPPLYID=S1.FINTERID
LEFT JOIN T_BD_OPERATORENTRY S2 ON S.FPURCHASERID=S2.FDETAILID
WHERE S.FSTATUS='40' AND S.FDATE>='" + yearStartStr + @"'
  AND BT.FNUMBER IN ('CGDD01_SYS','CGDD02_SYS','CGDD21_SYS','CGDD11_SYS')
  AND (BT.FNUMBER='CGDD11_SYS' OR ISNULL(S3.FNUMBER,'')<>'GSSH')
  AND (S1.FNAME IS NOT NULL OR S2.FNAME IS NOT NULL);
CREATE CLUSTERED INDEX IX_PoPerson ON #PoPerson(MaterialCode);

IF OBJECT_ID('tempdb..#SupByMat') IS NOT NULL DROP TABLE #SupByMat;
SELECT MaterialCode,
    (SELECT STUFF((SELECT ','+SupplierName FROM #PoPerson p2 WHERE p2.MaterialCode=p1.MaterialCode AND p2.SupplierName IS NOT NULL GROUP BY SupplierName ORDER BY SupplierName FOR XML PATH('')),1,1,'')) AS Supplier,
    (SELECT STUFF((SELECT ','+PurchaserName FROM #PoPerson p2 WHERE p2.MaterialCode=p1.MaterialCode AND p2.PurchaserName IS NOT NULL GROUP BY PurchaserName ORDER BY PurchaserName FOR XML PATH('')),1,1,'')) AS Purchaser
INTO #SupByMat
FROM (SELECT DISTINCT MaterialCode FROM #PoPerson) p1;
CREATE CLUSTERED INDEX IX_SupByMat ON #SupByMat(MaterialCode);

-- 6) 一次 UPDATE：JOIN 所有临时表
UPDATE D SET
    D.ZhenZeStock = ISNULL(K.ZhenZeStock,0),
    D.JinJiangStock = ISNULL(K.JinJiangStock,0),
    D.ZiYangStock = ISNULL(K.ZiYangStock,0),
    D.LineSideStock = ISNULL((SELECT TOP 1 LineSideStock FROM Production_Delivery P WHERE P.MaterialCode=D.ChildMaterialId),0),
    D.ERPStockQty = ISNULL(K.ZhenZeStock,0) + ISNULL(K.JinJiangStock,0) + ISNULL(K.ZiYangStock,0),
    D.MassInTransit = ISNULL(MT.MassInTransit,0),
    D.ResearchInTransit = ISNULL(RT.ResearchInTransit,0),
    D.InTransitQty = ISNULL(MT.MassInTransit,0) + ISNULL(RT.ResearchInTransit,0),
    D.AvailableStock = ISNULL(K.ZhenZeStock,0) + ISNULL(K.JinJiangStock,0) + ISNULL(K.ZiYangStock,0)
                      + ISNULL(MT.MassInTransit,0) + ISNULL(RT.ResearchInTransit,0)
                      + ISNULL((SELECT TOP 1 LineSideStock FROM Production_Delivery P WHERE P.MaterialCode=D.ChildMaterialId),0)
                      + ISNULL(RF.ReceivedQty,0),
    D.ReceivedQty = ISNULL(RF.ReceivedQty,0),
    D.Supplier = LEFT(ISNULL(SP.Supplier,N''),400),
    D.Purchaser = LEFT(ISNULL(SP.Purchaser,N''),100),
    D.UpdateTime = GETDATE()
FROM Material_Delivery D
LEFT JOIN #StockByMat K ON K.MaterialCode=D.ChildMaterialId
LEFT JOIN #ReceivedFinal RF ON RF.MaterialCode=D.ChildMaterialId
LEFT JOIN #MassTransit MT ON MT.MaterialCode=D.ChildMaterialId
LEFT JOIN #ResTransit RT ON RT.MaterialCode=D.ChildMaterialId
LEFT JOIN #SupByMat SP ON SP.MaterialCode=D.ChildMaterialId;
";
            // The final UPDATE has no WHERE clause, so every Material_Delivery row is overwritten.
            // A row with no match in a temp table gets 0 through ISNULL. Suppliers and purchasers
            // become a sorted, comma-joined distinct list, cut to 400 and 100 characters.
            // AvailableStock adds the three stock columns, both in-transit figures, line-side
            // stock (TOP 1 without ORDER BY, so any matching row) and the received quantity.
            db.ExecuteNonQuery(sql);
        }

        // ─── 计算断线停线日期全局 ─────────────────────────────────────────────────
        private void CalcStopDateGlobal()
        {
            // 一次性取出所有物料
            var dtAll = db.ExecuteTable(@"
                SELECT D.Id, D.ChildMaterialId, D.AvailableStock, D.ExpectedArrivalDate
                FROM Material_Delivery D");

            // 一次性取各排程最大排程结束日期
            var dtWin = db.ExecuteTable(@"
                SELECT MAX(PlanEndDate) AS WinEnd FROM Production_Schedule");
            // globalEnd is the latest PlanEndDate over all schedules, so every material is
            // simulated over the same window. After the loop, one UPDATE grades every row by
            // comparing ExpectedArrivalDate with ExpectedStopDate. No stop date gives 安全, and a
            // stop with no arrival date or a later arrival gives 断线. An arrival on the stop day
            // gives 预警, and an earlier arrival gives 安全.
            var today = DateTime.Now.Date;
            // If there is no schedule, or the value can't be parsed, ParseDate returns MinValue. It
            // is raised to today, so the loop checks only today.
            var globalEnd = ParseDate(dtWin.Rows[0]["WinEnd"]);
            if (globalEnd < today) globalEnd = today;

            // Each row costs two queries and one UPDATE. Requirements are filtered by material and
            // date only, not by ScheduleId, so demand from all schedules for that material counts.
            foreach (DataRow row in dtAll.Rows)
            {
                int     id      = Int(row["Id"]);
                string  matCode = row["ChildMaterialId"].ToStringEx();

                // 取该物料各日需求
                var dReqs = db.ExecuteTable($@"
                    SELECT PlanDate, SUM(DailyRequirement) AS DailyRequirement FROM Material_Requirement 
                    WHERE ChildMaterialId='{Sql(matCode)}' AND PlanDate>='{today:yyyy-MM-dd}'
                    GROUP BY PlanDate ORDER BY PlanDate");
                var reqMap = new Dictionary<string, decimal>();
                // Keys are compared against yyyy-MM-dd strings in the loop below, so a day's
                // requirement is found only when DateStr yields that same format.
                foreach (DataRow r in dReqs.Rows) reqMap[DateStr(r["PlanDate"])] = Dec(r["DailyRequirement"]);

                // 取各到货日到货数量
                var arrs = db.ExecuteTable($@"
                    SELECT ExpectedArrivalDate, ArrivalQty FROM Arrival_Plan 
                    WHERE DeliveryId={id} AND ExpectedArrivalDate IS NOT NULL");
                var arrMap = new Dictionary<string, decimal>();
                foreach (DataRow r in arrs.Rows)
                {
                    string d = DateStr(r["ExpectedArrivalDate"]);
                    // Several arrival lines on the same date are summed into one entry.
                    if (arrMap.ContainsKey(d)) arrMap[d] += Dec(r["ArrivalQty"]);
                    else arrMap[d] = Dec(r["ArrivalQty"]);
                }

                string stopDate   = "";
                decimal stock     = Dec(row["AvailableStock"]);
                // Each day adds arrivals and subtracts demand, and the first day the balance goes
                // below zero becomes the stop date. With stock 10, day 1 needing 4 gives 6. Day 2
                // needing 8 with no arrival gives −2, so day 2 is the stop date. A same-day
                // arrival counts before the check, and a balance of exactly zero is not a stop.
                for (DateTime d = today; d <= globalEnd; d = d.AddDays(1))
                {
                    string dStr  = d.ToString("yyyy-MM-dd");
                    decimal req  = reqMap.ContainsKey(dStr) ? reqMap[dStr] : 0;
                    decimal arr  = arrMap.ContainsKey(dStr) ? arrMap[dStr] : 0;
                    stock += arr - req;
                    if (stock < 0) { stopDate = dStr; break; }
                }
                // If the balance never went negative, the column is set to SQL NULL instead of a
                // quoted date.
                string stopDateVal = string.IsNullOrEmpty(stopDate) ? "NULL" : "'" + stopDate + "'";
                db.ExecuteNonQuery(
                    $"UPDATE Material_Delivery SET ExpectedStopDate={stopDateVal}, UpdateTime=GETDATE() WHERE Id={id}");
            }

            // 批量更新断线风险等级
            db.ExecuteNonQuery(@"
                UPDATE Material_Delivery SET 
                    DeliveryRisk = CASE 
                        WHEN ExpectedStopDate IS NULL THEN N'安全'
                        WHEN ExpectedArrivalDate IS NULL THEN N'断线'
                        WHEN ExpectedArrivalDate > ExpectedStopDate THEN N'断线'
                        WHEN ExpectedArrivalDate = ExpectedStopDate THEN N'预警'
                        ELSE N'安全'
                    END,
                    UpdateTime=GETDATE()");
        }

        /// <summary>
        /// Parses with the current culture and returns DateTime.MinValue for null, DBNull (empty
        /// text) or unparsable input, so callers compare against that value rather than catching
        /// exceptions.
        /// </summary>
        private DateTime ParseDate(object o)
        {
            DateTime r;
            return DateTime.TryParse(o?.ToString(), out r) ? r : DateTime.MinValue;
        }

        // ─── BOM树递归展开 ─────────────────────────────────────────────────────────
        private void BuildTotalUsage(string parentId, string bomVersion, decimal pathUsage,
            Dictionary<string, decimal> map, List<string> path)
        {
            // Depth guard: once the path holds more than 20 materials, that branch stops
            // expanding.
            if (path.Count > 20) return;

            // One query per visited node, matched on both parent and BOM version, so the whole
            // tree is read from one version.
            var dt = db.ExecuteTable($@"
                SELECT ChildMaterialId, UsageQty, IsVirtual FROM Product_BOM_Detail 
                WHERE ParentMaterialId='{Sql(parentId)}' AND BOMVersion='{Sql(bomVersion)}'");

            foreach (DataRow row in dt.Rows)
            {
                string child      = row["ChildMaterialId"].ToStringEx();
                int    isVirtual  = Convert.ToInt32(row["IsVirtual"]);

                // Skips a child already on the current path, so a cycle in the BOM data ends
                // instead of recursing forever.
                if (path.Contains(child)) continue; // 防环

                decimal usage     = Dec(row["UsageQty"]);
                // Usage multiplies down the path: 1 parent per product, 2 children per parent and
                // 3 grandchildren per child gives 6 grandchildren per product.
                decimal totalUsage = pathUsage * usage;

                // Virtual nodes are not recorded in the map, but the recursion below still runs,
                // so their children get the multiplied usage.
                if (isVirtual == 0)
                {
                    // The same material reached through different branches accumulates its usages.
                    if (map.ContainsKey(child)) map[child] += totalUsage;
                    else map[child] = totalUsage;
                }

                // Each branch gets its own copy of the path, so siblings do not block each other.
                // A material can appear on several branches; only repeats on one chain are cut.
                var newPath = new List<string>(path);
                newPath.Add(child);
                BuildTotalUsage(child, bomVersion, totalUsage, map, newPath);
            }
        }

        // ─── 从需求表同步交付管控表 ────────────────────────────────────────────────
        private void SyncDeliveryFromRequirement(int scheduleId, string productCode, string bomVersion)
        {
            // 删除已不在本排程需求表中的物料行及其到货计划，其余行保留，由下方更新
            string gone = $"SELECT Id FROM Material_Delivery WHERE ScheduleId={scheduleId} AND ChildMaterialId NOT IN (SELECT ChildMaterialId FROM Material_Requirement WHERE ScheduleId={scheduleId})";
            // Arrival plans go first, because the gone subquery finds its ids through
            // Material_Delivery. If those rows were deleted first, the subquery would return
            // nothing and the arrival plans would remain.
            db.ExecuteNonQuery($"DELETE FROM Arrival_Plan WHERE DeliveryId IN ({gone})");
            db.ExecuteNonQuery($"DELETE FROM Material_Delivery WHERE Id IN ({gone})");

            // 从需求表取去重后的子物料
            var dt = db.ExecuteTable($@"
                SELECT DISTINCT ChildMaterialId, MAX(MaterialName) AS MaterialName, MAX(BOMLevel) AS BOMLevel
                FROM Material_Requirement WHERE ScheduleId={scheduleId}
                GROUP BY ChildMaterialId");

            // 取排程产品类型，写入交付表（供页面按产品类型筛选）
            var dtProd = db.ExecuteTable($@"SELECT ISNULL(ProductType,N'') AS ProductType FROM Production_Schedule WHERE Id={scheduleId}");
            // A schedule without a row, or with a null type, leaves ProductTypes as an empty
            // string.
            string productType = dtProd.Rows.Count > 0 ? dtProd.Rows[0]["ProductType"].ToStringEx().Trim() : "";

            int ok = 0, fail = 0;
            // Upsert per material. Existing rows keep their stock, arrival and risk columns and
            // only refresh level, name and product types. New rows start with risk 安全 until
            // CalcStopDateGlobal grades them.
            foreach (DataRow row in dt.Rows)
            {
                string mat   = row["ChildMaterialId"].ToStringEx();
                string name  = row["MaterialName"].ToStringEx();
                int level    = Int(row["BOMLevel"]);
                // A failure on one material is logged and counted, so the remaining materials are
                // still synced. The totals are logged once at the end.
                try
                {
                    // 先看这个 (ScheduleId, 物料) 行是否已存在
                    var dtEx = db.ExecuteTable($@"
                        SELECT TOP 1 Id FROM Material_Delivery
                        WHERE ScheduleId={scheduleId} AND ChildMaterialId='{Sql(mat)}'");
                    if (dtEx.Rows.Count > 0)
                    {
                        int exId = Int(dtEx.Rows[0]["Id"]);
                        db.ExecuteNonQuery($@"UPDATE Material_Delivery SET
                            BOMLevel={level}, MaterialName=N'{Sql(name)}', ProductTypes=N'{Sql(productType)}', UpdateTime=GETDATE()
                            WHERE Id={exId}");
                    }
                    else
                    {
                        db.ExecuteNonQuery($@"INSERT INTO Material_Delivery (ScheduleId,ProductCode,BOMVersion,ChildMaterialId,MaterialName,BOMLevel,ProductTypes,DeliveryRisk)
                            VALUES ({scheduleId},'{Sql(productCode)}','{Sql(bomVersion)}','{Sql(mat)}',N'{Sql(name)}',{level},N'{Sql(productType)}','安全')");
                    }
                    ok++;
                }
                catch (Exception ex)
                {
                    fail++;
                    Logger.Error($"SyncDeliveryFromRequirement 失败 ScheduleId={scheduleId} ChildMaterialId='{mat}' MaterialName='{name}': {ex.Message}");
                }
            }
            Logger.Info($"SyncDeliveryFromRequirement ScheduleId={scheduleId} req={dt.Rows.Count} ok={ok} fail={fail}");
        }

        // ─── 重算当前排程 ──────────────────────────────────────────────────────────
        [HttpPost]
        public IHttpActionResult RecalcSchedule([FromBody] JObject obj)
        {
            try
            {
                // The schedule must exist before any progress entry is touched, so a bad id leaves
                // the map unchanged.
                int scheduleId = obj["ScheduleId"].ToStringEx().ToInt();
                var dt = db.ExecuteTable($"SELECT ProductCode, BOMVersion FROM Production_Schedule WHERE Id={scheduleId}");
                if (dt.Rows.Count == 0) return Ok(new { success = false, message = "排程不存在" });

                RecalcProgress existing;
                // A running entry older than 30 minutes is treated as stale, so a new run may
                // replace it. A finished or failed entry never blocks a new run.
                if (RecalcProgressMap.TryGetValue(scheduleId, out existing) && existing.Status == "running" && (DateTime.Now - existing.StartTime).TotalMinutes < 30)
                {
                    return Ok(new { success = false, message = "该排程正在重算中，请稍候" });
                }

                string productCode = dt.Rows[0]["ProductCode"].ToStringEx();
                string bomVersion  = dt.Rows[0]["BOMVersion"].ToStringEx();

                // The progress entry is set to running before the work is queued. A poll made
                // right after this response then sees the run instead of the default reply.
                // Only the entry read above is replaced (or one is added when there was none), so of
                // two requests at the same moment only the first starts a run.
                var fresh = new RecalcProgress { ScheduleId = scheduleId, Percent = 0, Stage = "准备重算", Status = "running", Message = "", StartTime = DateTime.Now };
                if (!(existing != null && RecalcProgressMap.TryUpdate(scheduleId, fresh, existing)) && !RecalcProgressMap.TryAdd(scheduleId, fresh))
                    return Ok(new { success = false, message = "该排程正在重算中，请稍候" });
                // The HTTP reply returns at once while the work runs on a pool thread, and the
                // client follows it through GetRecalcProgress.
                ThreadPool.QueueUserWorkItem(_ => {
                    try { RunRecalc(scheduleId, productCode, bomVersion); }
                    catch (Exception ex) {
                        Logger.Error("RecalcSchedule后台执行异常:", ex);
                        RecalcProgress p;
                        // Failure is written into the existing entry's fields in place. If the
                        // entry is gone, nothing is recorded beyond the log.
                        if (RecalcProgressMap.TryGetValue(scheduleId, out p)) { p.Status = "error"; p.Stage = "重算失败"; p.Message = ex.Message; }
                    }
                });

                return Ok(new { success = true, scheduleId = scheduleId, message = "已开始重算，请稍候" });
            }
            catch (Exception ex)
            {
                Logger.Error("RecalcSchedule异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Returns the live entry if there is one. With no entry for the id, including an id that
        /// never ran, it reports 100 percent and success.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetRecalcProgress(int scheduleId)
        {
            RecalcProgress p;
            if (RecalcProgressMap.TryGetValue(scheduleId, out p))
            {
                return Ok(new { success = true, scheduleId = scheduleId, percent = p.Percent, stage = p.Stage, status = p.Status, message = p.Message });
            }
            return Ok(new { success = true, scheduleId = scheduleId, percent = 100, stage = "已完成", status = "success", message = "重算任务已完成" });
        }
    }
}
