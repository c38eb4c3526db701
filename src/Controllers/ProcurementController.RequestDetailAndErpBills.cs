/*
 * Serves procurement request detail lines from the OA MySQL tables and the K3 purchase documents
 * raised from those requests. The MySQL endpoints each open their own MySqlUtils connection, build
 * SQL by string concatenation, and release the connection in a finally block. The K3 endpoints
 * follow the chain request → purchase order → receive notice, with each step's FSrcBillNo holding
 * the previous document's bill number. Each list endpoint first collects distinct bill numbers
 * from an entry-level query, then reads one header per bill. Each endpoint reports failure as an
 * HTTP 200 body with success=false and the exception message, not as an error status.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web.Http;
using Kingdee.BOS.WebApi.Client;
using Newtonsoft.Json.Linq;
using NorvoRo.Common;

namespace NorvoRo.Controllers
{
    public partial class ProcurementController : ApiController
    {
        // ==========================================
        // 接口1：查询采购申请单明细
        // ==========================================

        /// <summary>
        /// 根据 requestId 查询采购申请单明细
        /// 返回：items数组（每条明细：入账编号、物料编码+名称、规格、申请数、到货日期、物料备注、
        ///        （1）单价、（1）金额、（2）单价、（2）金额、供应商、财年采购负责人、月份采购负责人、
        ///        业务主体、角色、价格下限、价格下限结算方式、成本计划完工日期、计划完工日期）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetRequestDetail(string requestId)
        {
            // The utility is created before the try block so that finally can dispose it on every
            // exit, including the early parameter-check return that happens before any connection
            // is opened.
            var mysql = new MySqlUtils();
            try
            {
                // An empty requestId returns before the connection string is read, so no database
                // work is done for it.
                if (string.IsNullOrEmpty(requestId))
                    return Ok(new { success = false, Message = "参数 requestId 不能为空" });

                var connectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = connectionString;
                mysql.GetConnection();

                // The subquery resolves the workflow requestId to a single formtable_main_23.id
                // via LIMIT 1. An unknown requestId makes mainid compare against NULL, which
                // yields no rows and a successful empty items array. Casting xh to UNSIGNED sorts
                // line numbers numerically, so "10" comes after "9" rather than after "1".
                var sql = @"SELECT 
                        S1.id, S1.mainid, S1.xh, S1.wlbmyf,
                        S5.wlbm AS wlbmCode, S1.wlmc, S1.wlgg, S1.sqsl, S1.dhrq,
                        S1.wlbz, S1.onebj, S1.onezje, S1.twobj, S1.twozje,
                        S1.gys, S1.cncgfzr, S1.yfcgfzr, S1.ywzt, S1.jffxdj, S1.jfjz,
                        DATE_FORMAT(S1.cnjhjfrq, '%Y-%m-%d') AS cnjhjfrq,
                        DATE_FORMAT(S1.yfjhjfrq, '%Y-%m-%d') AS yfjhjfrq
                    FROM formtable_main_23_dt1 S1
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                    WHERE S1.mainid = (SELECT id FROM formtable_main_23 WHERE requestId = '" + EscapeMySqlLiteral(requestId) + @"' LIMIT 1)
                    ORDER BY CAST(S1.xh AS UNSIGNED) ASC";

                DataTable dt = mysql.ExecQuery(sql);
                var items = new List<Dictionary<string, object>>();
                foreach (DataRow row in dt.Rows)
                {
                    // Each row becomes a dictionary keyed by the raw column names, including the
                    // stored onezje/twozje amounts (unlike the batch endpoint, which recomputes
                    // them). dhrq goes through FormatDate and the two plan dates through
                    // FormatPlanDate, after SQL has already formatted the plan dates as
                    // yyyy-MM-dd.
                    items.Add(new Dictionary<string, object>
                    {
                        ["id"] = row["id"].ToStringEx(),
                        ["mainid"] = row["mainid"].ToStringEx(),
                        ["xh"] = row["xh"].ToStringEx(),
                        ["wlbmyf"] = row["wlbmyf"].ToStringEx(),
                        ["wlbmCode"] = row["wlbmCode"].ToStringEx(),
                        ["wlmc"] = row["wlmc"].ToStringEx(),
                        ["wlgg"] = row["wlgg"].ToStringEx(),
                        ["sqsl"] = row["sqsl"].ToStringEx(),
                        ["dhrq"] = FormatDate(row["dhrq"]?.ToStringEx() ?? ""),
                        ["wlbz"] = row["wlbz"].ToStringEx(),
                        ["onebj"] = row["onebj"].ToStringEx(),
                        ["onezje"] = row["onezje"].ToStringEx(),
                        ["twobj"] = row["twobj"].ToStringEx(),
                        ["twozje"] = row["twozje"].ToStringEx(),
                        ["gys"] = row["gys"].ToStringEx(),
                        ["cncgfzr"] = row["cncgfzr"].ToStringEx(),
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["ywzt"] = row["ywzt"].ToStringEx(),
                        ["jffxdj"] = row["jffxdj"].ToStringEx(),
                        ["jfjz"] = row["jfjz"].ToStringEx(),
                        ["cnjhjfrq"] = FormatPlanDate(row["cnjhjfrq"].ToStringEx()),
                        ["yfjhjfrq"] = FormatPlanDate(row["yfjhjfrq"].ToStringEx())
                    });
                }

                // Zero matching rows still produce success=true with an empty items list.
                return Ok(new { success = true, items = items });
            }
            catch (Exception ex)
            {
                // Any exception from configuration, connection or query is logged and its message
                // is returned to the caller with success=false.
                Logger.Error("获取采购申请单明细异常:", ex);
                return Ok(new { success = false, Message = ex.Message });
            }
            finally
            {
                mysql.Dispose();
            }
        }

        // ==========================================
        // 接口1-批量：根据主表 id 列表批量查询所有行汇总
        // ==========================================

        [HttpGet]
        public IHttpActionResult GetMultiRequestDetail(string requestIds)
        {
            // Created outside the try block so the finally block can dispose it even on the
            // validation returns.
            var mysql = new MySqlUtils();
            try
            {
                // requestIds is a comma-separated list of formtable_main_23 primary keys, not
                // workflow requestIds.
                if (string.IsNullOrEmpty(requestIds))
                    return Ok(new { success = false, Message = "参数 requestIds 不能为空" });

                // 逗号分隔的 formtable_main_23.id 列表
                var idArray = requestIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => { long v; return long.TryParse(s, out v); })
                    .ToArray();
                // Entries that do not parse as long are silently dropped, so "12, abc,,7" becomes
                // ["12","7"]. If none survive, the request fails before any connection is opened.
                if (idArray.Length == 0)
                    return Ok(new { success = false, Message = "请选择至少一个申请单" });

                // Only long-parseable tokens reach this join, which is why the list can be
                // concatenated into the IN clause without quoting.
                string idsStr = string.Join(",", idArray);

                var connectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = connectionString;
                mysql.GetConnection();

                // Each result row carries its parent request's lcbh, djbh, sqrq and workflow name.
                // Rows are ordered by request lcbh and then numerically by line xh.
                var sql = @"SELECT 
                        S.requestId, S.lcbh, S.djbh,
                        DATE_FORMAT(S.sqrq, '%Y-%m-%d') AS sqrq,
                        S2.REQUESTNAME AS reqName,
                        S1.id, S1.xh, S5.wlbm AS wlbmCode, S1.wlmc, S1.wlgg, S1.sqsl, S1.dhrq,
                        S1.wlbz, S1.onebj, S1.twobj,  -- onezje/twozje 不再读库，由报价×申请数量计算
                        S1.gys, S1.cncgfzr, S1.yfcgfzr, S1.ywzt, S1.jffxdj, S1.jfjz,
                        DATE_FORMAT(S1.cnjhjfrq, '%Y-%m-%d') AS cnjhjfrq,
                        DATE_FORMAT(S1.yfjhjfrq, '%Y-%m-%d') AS yfjhjfrq
                    FROM formtable_main_23_dt1 S1
                    LEFT JOIN formtable_main_23 S ON S1.mainid = S.id
                    LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                    WHERE S.id IN (" + idsStr + @")
                    ORDER BY S.lcbh, CAST(S1.xh AS UNSIGNED)";

                DataTable dt = mysql.ExecQuery(sql);
                var items = new List<Dictionary<string, object>>();
                foreach (DataRow row in dt.Rows)
                {
                    // 金额由 报价 × 申请数量 计算
                    decimal sqsl = 0, onePrice = 0, twoPrice = 0;
                    // TryParse leaves the out value at 0 on failure, so a blank or non-numeric
                    // quantity or price makes that amount "0" instead of throwing.
                    decimal.TryParse(row["sqsl"]?.ToString() ?? "0", out sqsl);
                    decimal.TryParse(row["onebj"]?.ToString() ?? "0", out onePrice);
                    decimal.TryParse(row["twobj"]?.ToString() ?? "0", out twoPrice);
                    // "0.##" keeps at most two decimals and drops trailing zeros. For example, a
                    // price of 12.5 with quantity 3 gives "37.5", and a price of 1.333 with
                    // quantity 3 gives 3.999, rendered as "4".
                    string oneAmount = (onePrice * sqsl).ToString("0.##");
                    string twoAmount = (twoPrice * sqsl).ToString("0.##");

                    // onezje and twozje hold the computed strings from above, not database values.
                    // The other fields are copied as strings except the dates.
                    items.Add(new Dictionary<string, object>
                    {
                        ["requestId"] = row["requestId"].ToStringEx(),
                        ["lcbh"] = row["lcbh"].ToStringEx(),
                        ["djbh"] = row["djbh"].ToStringEx(),
                        ["sqrq"] = row["sqrq"].ToStringEx(),
                        ["reqName"] = row["reqName"].ToStringEx(),
                        ["id"] = row["id"].ToStringEx(),
                        ["xh"] = row["xh"].ToStringEx(),
                        ["wlbmCode"] = row["wlbmCode"].ToStringEx(),
                        ["wlmc"] = row["wlmc"].ToStringEx(),
                        ["wlgg"] = row["wlgg"].ToStringEx(),
                        ["sqsl"] = row["sqsl"].ToStringEx(),
                        ["dhrq"] = row["dhrq"]?.ToStringEx()?.Length >= 10 ? row["dhrq"].ToStringEx().Substring(0, 10) : row["dhrq"].ToStringEx(),
                        ["wlbz"] = row["wlbz"].ToStringEx(),
                        ["onebj"] = row["onebj"].ToStringEx(),
                        ["onezje"] = oneAmount,
                        ["twobj"] = row["twobj"].ToStringEx(),
                        ["twozje"] = twoAmount,
                        ["gys"] = row["gys"].ToStringEx(),
                        ["cncgfzr"] = row["cncgfzr"].ToStringEx(),
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["ywzt"] = row["ywzt"].ToStringEx(),
                        ["jffxdj"] = row["jffxdj"].ToStringEx(),
                        ["jfjz"] = row["jfjz"].ToStringEx(),
                        ["cnjhjfrq"] = FormatPlanDate(row["cnjhjfrq"].ToStringEx()),
                        ["yfjhjfrq"] = FormatPlanDate(row["yfjhjfrq"].ToStringEx())
                    });
                }

                // 计算总计
                decimal totalOne = 0, totalTwo = 0;
                // Totals re-parse the already rounded amount strings, so they sum the displayed
                // values. In the example above, the 1.333 × 3 line adds 4, not 3.999.
                foreach (var item in items)
                {
                    decimal one = 0, two = 0;
                    decimal.TryParse(item["onezje"]?.ToString() ?? "0", out one);
                    decimal.TryParse(item["twozje"]?.ToString() ?? "0", out two);
                    totalOne += one;
                    totalTwo += two;
                }

                // totalOne and totalTwo are returned as decimals alongside the items. With no
                // matching rows both are 0 and items is empty.
                return Ok(new { success = true, items = items, totalOne = totalOne, totalTwo = totalTwo });
            }
            catch (Exception ex)
            {
                // Failures, including SQL errors, are logged and returned as success=false with
                // the exception message.
                Logger.Error("批量获取明细异常:", ex);
                return Ok(new { success = false, Message = ex.Message });
            }
            finally
            {
                mysql.Dispose();
            }
        }

        // ==========================================
        // 接口2：保存采购申请单明细
        // ==========================================

        /// <summary>
        /// 保存明细字表数据（更新 formtable_main_23_dt1）
        /// 前端传入 items 数组，每条明细的 id 作为 WHERE 条件
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveDetail([FromBody] JObject obj)
        {
            // Disposed in finally even when validation returns early.
            var mysql = new MySqlUtils();
            try
            {
                // A missing "items" key, or one that is not a JSON array, yields null here and is
                // treated the same as an empty array.
                var items = obj["items"] as JArray;
                if (items == null || items.Count == 0)
                    return Ok(new { success = false, Message = "明细数据不能为空" });

                var connectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = connectionString;
                mysql.GetConnection();

                // Each item issues its own UPDATE through the shared connection, in array order.
                foreach (var item in items)
                {
                    string id = item["id"]?.ToString();
                    // Items without an id are skipped rather than failing the request.
                    if (string.IsNullOrEmpty(id)) continue;

                    // For most columns a missing key falls back to "" or "0", and that value is
                    // written. Omitting onebj, for instance, stores '0' over the existing price.
                    string wlbz = item["wlbz"]?.ToString() ?? "";
                    string onebj = item["onebj"]?.ToString() ?? "0";
                    string onezje = item["onezje"]?.ToString() ?? "0";
                    string twobj = item["twobj"]?.ToString() ?? "0";
                    string twozje = item["twozje"]?.ToString() ?? "0";
                    string gys = item["gys"]?.ToString() ?? "";
                    // cncgfzr uses null rather than a default so that an absent key can be
                    // detected below and leave the column untouched.
                    string cncgfzr = item["cncgfzr"] != null ? item["cncgfzr"].ToString() : null;
                    string yfcgfzr = item["yfcgfzr"]?.ToString() ?? "";
                    string ywzt = item["ywzt"]?.ToString() ?? "";
                    string jffxdj = item["jffxdj"]?.ToString() ?? "";
                    string jfjz = item["jfjz"]?.ToString() ?? "";
                    string cnjhjfrq = item["cnjhjfrq"]?.ToString() ?? "";
                    string yfjhjfrq = item["yfjhjfrq"]?.ToString() ?? "";

                    // The base SET clause always rewrites these nine columns. Every value is
                    // passed through EscapeMySqlLiteral before concatenation.
                    string updateSql = @"UPDATE formtable_main_23_dt1 SET 
                        wlbz = '" + EscapeMySqlLiteral(wlbz) + @"',
                        onebj = '" + EscapeMySqlLiteral(onebj) + @"', onezje = '" + EscapeMySqlLiteral(onezje) + @"',
                        twobj = '" + EscapeMySqlLiteral(twobj) + @"', twozje = '" + EscapeMySqlLiteral(twozje) + @"',
                        gys = '" + EscapeMySqlLiteral(gys) + @"',
                        yfcgfzr = '" + EscapeMySqlLiteral(yfcgfzr) + @"',
                        ywzt = '" + EscapeMySqlLiteral(ywzt) + @"',
                        jffxdj = '" + EscapeMySqlLiteral(jffxdj) + @"',
                        jfjz = '" + EscapeMySqlLiteral(jfjz) + "'";

                    // cncgfzr is updated only when the key is present in the item.
                    if (cncgfzr != null) updateSql += ", cncgfzr = '" + EscapeMySqlLiteral(cncgfzr) + "'";
                    // The two plan dates are written only when non-empty, so an empty string keeps
                    // the stored date instead of clearing it.
                    if (!string.IsNullOrEmpty(cnjhjfrq)) updateSql += ", cnjhjfrq = '" + EscapeMySqlLiteral(cnjhjfrq) + "'";
                    if (!string.IsNullOrEmpty(yfjhjfrq)) updateSql += ", yfjhjfrq = '" + EscapeMySqlLiteral(yfjhjfrq) + "'";

                    // The line id is the WHERE key. An id that matches no row updates nothing and
                    // raises no error here.
                    updateSql += " WHERE id = '" + EscapeMySqlLiteral(id) + "'";

                    mysql.ExecNonQuery(updateSql);
                }

                // The success message is returned once the loop finishes, regardless of how many
                // rows each UPDATE touched.
                return Ok(new { success = true, Message = "保存成功" });
            }
            catch (Exception ex)
            {
                // A failing statement stops the loop at that item and returns its message. Updates
                // already executed for earlier items are not reverted by this method.
                Logger.Error("保存明细异常:", ex);
                return Ok(new { success = false, Message = ex.Message });
            }
            finally
            {
                mysql.Dispose();
            }
        }

        // ==========================================
        // 接口3：查询 K3 采购订单
        // ==========================================

        /// <summary>
        /// 根据 OA 申请单编码查询 K3 采购订单（转单流）
        /// 先按源单编号查出下推的 PO 编号，再逐个查询表头
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetPurchaseOrders(string reqBillNo, string pmAuditTime = "")
        {
            try
            {
                // reqBillNo is the request's bill number (FBILLNO), which is what the purchase
                // orders store in FSrcBillNo.
                if (string.IsNullOrEmpty(reqBillNo))
                    return Ok(new { success = false, Message = "参数 reqBillNo 不能为空" });

                var client = GetKingdeeClient();
                DateTime pmTime;
                // If pmAuditTime is empty or unparseable, TryParse leaves pmTime at
                // DateTime.MinValue, which disables the day count below.
                DateTime.TryParse(pmAuditTime, out pmTime);

                // 转单流：PO 单据的 FSrcBillNo 存的是申请编号（FBILLNO），不是内部 ID
                // 先查出该申请编号对应的所有下推 PO 编号（FBILLNO），去重
                string poFields = "FID,FBILLNO,FDATE,FDocumentStatus,FPOOrderEntry_FEntryID,FSrcBillNo";
                // Single quotes are doubled inside the filter literal. Only audited documents
                // (status 'C') are matched.
                string poFilter = $"FSrcBillNo = '{reqBillNo.Replace("'", "''")}' AND FDocumentStatus = 'C'";
                // This query returns one row per PO entry, because the field list includes the
                // entry ID. A PO with several lines therefore repeats its bill number.
                var poRows = ExecuteKingdeeQuery(client, "PUR_PurchaseOrder", poFields, poFilter, "FBILLNO", 0, 0, 500);

                // The HashSet collapses those repeats so each PO header is queried once. Its
                // enumeration order is not the FBILLNO order of the query.
                var poBillNos = new HashSet<string>();
                if (poRows != null)
                {
                    foreach (var row in poRows)
                    {
                        // Index 1 is FBILLNO, matching its position in poFields.
                        string pbNo = SafeGet(row, 1);
                        if (!string.IsNullOrEmpty(pbNo)) poBillNos.Add(pbNo);
                    }
                }

                // 对每个 PO 编号查表头（含 FID/FDATE/FDocumentStatus）
                var list = new List<Dictionary<string, object>>();
                foreach (string poBillNo in poBillNos)
                {
                    // The header query repeats the audited-status condition and reads only the
                    // first returned row.
                    string hdrFilter = $"FBILLNO = '{poBillNo}' AND FDocumentStatus = 'C'";
                    var hdrRows = ExecuteKingdeeQuery(client, "PUR_PurchaseOrder", "FID,FBILLNO,FDATE,FDocumentStatus",
                        hdrFilter, "", 0, 0, 1);

                    if (hdrRows != null && hdrRows.Count > 0)
                    {
                        var row = hdrRows[0];
                        string fdate = FormatDate(SafeGet(row, 2));
                        int transferDays = 0;

                        DateTime fdateVal;
                        // Both the PO date and the audit time must be valid for the count to be
                        // set. Otherwise transferDays stays 0.
                        if (DateTime.TryParse(fdate, out fdateVal) && pmTime != DateTime.MinValue)
                        {
                            // The difference is taken on date parts only, so the time of day does
                            // not matter. A PO dated five days after the audit gives 5, and one
                            // dated two days before gives -2.
                            transferDays = (int)(fdateVal.Date - pmTime.Date).TotalDays;
                        }

                        // Column positions follow the header field list: 0 FID, 1 FBILLNO, 2
                        // FDATE, 3 FDocumentStatus.
                        list.Add(new Dictionary<string, object>
                        {
                            ["FID"] = SafeGet(row, 0),
                            ["FBILLNO"] = SafeGet(row, 1),
                            ["FDATE"] = fdate,
                            ["FDocumentStatus"] = SafeGet(row, 3),
                            ["transferDays"] = transferDays
                        });
                    }
                }

                // A request with no audited downstream POs returns success=true and an empty list.
                return Ok(new { success = true, list = list });
            }
            catch (Exception ex)
            {
                Logger.Error("查询采购订单异常:", ex);
                return Ok(new { success = false, Message = ex.Message });
            }
        }

        /// <summary>
        /// 根据采购订单编号查询 K3 采购订单明细
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetPurchaseOrderEntry(string poBillNo)
        {
            try
            {
                if (string.IsNullOrEmpty(poBillNo))
                    return Ok(new { success = false, Message = "参数 poBillNo 不能为空" });

                var client = GetKingdeeClient();

                // 查表头 + 明细合并
                string fields = "FBILLNO,FPOOrderEntry_FEntryID,FMaterialId.FNumber,FMaterialId.FName,FMaterialId.FSPECIFICATION,FQty,FDate,FSrcBillNo";
                // Unlike the header lookups, this filter has no document-status condition, so
                // entries are returned whatever the PO's status.
                string filter = $"FBILLNO = '{poBillNo.Replace("'", "''")}'";

                // Rows come back one per order entry, sorted by entry ID, and each carries the
                // bill number and source bill number.
                var rows = ExecuteKingdeeQuery(client, "PUR_PurchaseOrder", fields, filter, "FPOOrderEntry_FEntryID", 0, 0, 500);

                var entryList = new List<Dictionary<string, object>>();
                if (rows != null)
                {
                    foreach (var row in rows)
                    {
                        // SafeGet indexes follow the field string order. Qty is FQty, and
                        // FSrcBillNo links the entry back to the OA request number.
                        entryList.Add(new Dictionary<string, object>
                        {
                            ["FPOBILLNO"] = SafeGet(row, 0),
                            ["FENTRYID"] = SafeGet(row, 1),
                            ["MATERIAL_NUMBER"] = SafeGet(row, 2),
                            ["MATERIAL_NAME"] = SafeGet(row, 3),
                            ["SPECIFICATION"] = SafeGet(row, 4),
                            ["Qty"] = SafeGet(row, 5),
                            ["FDate"] = FormatDate(SafeGet(row, 6)),
                            ["FSrcBillNo"] = SafeGet(row, 7)
                        });
                    }
                }

                // An unknown poBillNo yields success=true with an empty list.
                return Ok(new { success = true, list = entryList });
            }
            catch (Exception ex)
            {
                Logger.Error("查询采购订单明细异常:", ex);
                return Ok(new { success = false, Message = ex.Message });
            }
        }

        // ==========================================
        // 接口4：查询 K3 收料通知单
        // ==========================================

        /// <summary>
        /// 根据采购订单编号查询 K3 收料通知单
        /// 转单流：申请单 → 采购订单(PO) → 收料通知单(RN)
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetReceiveNotices(string poBillNo)
        {
            try
            {
                if (string.IsNullOrEmpty(poBillNo))
                    return Ok(new { success = false, Message = "参数 poBillNo 不能为空" });

                var client = GetKingdeeClient();

                // 收料通知单的 FSrcBillNo = 采购订单编号
                string rnFields = "FID,FBILLNO,FDATE,FDocumentStatus,FDetailEntity_FEntryID,FSrcBillNo";
                // Receive notices reference the PO by bill number in FSrcBillNo, and only audited
                // notices are taken.
                string rnFilter = $"FSrcBillNo = '{poBillNo.Replace("'", "''")}' AND FDocumentStatus = 'C'";
                // One row is returned per notice entry, so bill numbers can repeat and are
                // deduplicated below.
                var rnRows = ExecuteKingdeeQuery(client, "PUR_ReceiveBill", rnFields, rnFilter, "", 0, 0, 500);

                var rnBillNos = new HashSet<string>();
                if (rnRows != null)
                {
                    foreach (var row in rnRows)
                    {
                        string rbNo = SafeGet(row, 1);
                        if (!string.IsNullOrEmpty(rbNo)) rnBillNos.Add(rbNo);
                    }
                }

                var list = new List<Dictionary<string, object>>();
                foreach (string rnNo in rnBillNos)
                {
                    // Each distinct notice gets its own header query, again limited to status 'C',
                    // and only the first row is used.
                    string hdrFilter = $"FBILLNO = '{rnNo}' AND FDocumentStatus = 'C'";
                    var hdrRows = ExecuteKingdeeQuery(client, "PUR_ReceiveBill", "FID,FBILLNO,FDATE,FDocumentStatus",
                        hdrFilter, "", 0, 0, 1);

                    if (hdrRows != null && hdrRows.Count > 0)
                    {
                        var row = hdrRows[0];
                        // Unlike the PO list, no day count is computed here, because no reference
                        // time is passed in.
                        list.Add(new Dictionary<string, object>
                        {
                            ["FID"] = SafeGet(row, 0),
                            ["FBILLNO"] = SafeGet(row, 1),
                            ["FDATE"] = FormatDate(SafeGet(row, 2)),
                            ["FDocumentStatus"] = SafeGet(row, 3)
                        });
                    }
                }

                // No audited notices for the PO gives success=true and an empty list.
                return Ok(new { success = true, list = list });
            }
            catch (Exception ex)
            {
                Logger.Error("查询收料通知单异常:", ex);
                return Ok(new { success = false, Message = ex.Message });
            }
        }

        /// <summary>
        /// 根据收料通知单编号查询明细
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetReceiveNoticeEntry(string rnBillNo)
        {
            try
            {
                if (string.IsNullOrEmpty(rnBillNo))
                    return Ok(new { success = false, Message = "参数 rnBillNo 不能为空" });

                var client = GetKingdeeClient();

                // FActReceiveQty is reported as "Qty". FSrcBillNo and FSrcEntryId point back to
                // the originating PO and its entry.
                string fields = "FBILLNO,FDetailEntity_FEntryID,FMaterialId.FNumber,FMaterialId.FName,FMaterialId.FSPECIFICATION,FActReceiveQty,FDate,FSrcBillNo,FSrcEntryId";
                string filter = $"FBILLNO = '{rnBillNo.Replace("'", "''")}'";

                // There is no status filter. Rows are sorted by the notice's entry ID.
                var rows = ExecuteKingdeeQuery(client, "PUR_ReceiveBill", fields, filter, "FDetailEntity_FEntryID", 0, 0, 500);

                var entryList = new List<Dictionary<string, object>>();
                if (rows != null)
                {
                    foreach (var row in rows)
                    {
                        // Indexes 0 to 8 follow the order of the fields string, so any change to
                        // that string must be mirrored here.
                        entryList.Add(new Dictionary<string, object>
                        {
                            ["FRECEIVEBILLNO"] = SafeGet(row, 0),
                            ["FENTRYID"] = SafeGet(row, 1),
                            ["MATERIAL_NUMBER"] = SafeGet(row, 2),
                            ["MATERIAL_NAME"] = SafeGet(row, 3),
                            ["SPECIFICATION"] = SafeGet(row, 4),
                            ["Qty"] = SafeGet(row, 5),
                            ["FDate"] = FormatDate(SafeGet(row, 6)),
                            ["FSrcBillNo"] = SafeGet(row, 7),
                            ["FSrcEntryId"] = SafeGet(row, 8)
                        });
                    }
                }

                // A notice number with no entries returns success=true with an empty list.
                return Ok(new { success = true, list = entryList });
            }
            catch (Exception ex)
            {
                Logger.Error("查询收料通知单明细异常:", ex);
                return Ok(new { success = false, Message = ex.Message });
            }
        }
    }
}
