/*
 * Builds three JSON endpoints that link an OA requisition form stored in MySQL with Kingdee
 * purchase documents, and export or import its detail rows as spreadsheet text. GetTraceSummary
 * reads the OA detail rows for one bill number. It pairs each row with an approved Kingdee
 * requisition entry that has the same material number, in order. It then follows purchase order
 * entries and receive bill entries through their source-entry links, and sums the received
 * quantities per OA row. ExportXlsx and ImportXlsx share one column layout and matching code/label
 * tables, so a sheet written by the export can be read back by the import. Each call opens its own
 * MySqlUtils connection, and every failure is returned as HTTP 200 with success=false.
 */
using Kingdee.BOS.WebApi.Client;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using NorvoRo.Common;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    public partial class ProcurementController : ApiController
    {
        /// <summary>
        /// Returns, for one requisition bill number, a per-row receiving summary, the PO/receive
        /// pairs behind it, the receive bill headers and the distinct PO bill numbers.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetTraceSummary(string reqBillNo)
        {
            // Any exception, from MySQL, from Kingdee or from parsing, lands in the outer catch.
            // It is logged there and returned as success=false with the exception message.
            try
            {
                // A null or empty bill number is rejected before any connection is opened.
                if (string.IsNullOrEmpty(reqBillNo)) return Ok(new { success = false, message = "参数 reqBillNo 不能为空" });

                // Two escaped forms are made. The Kingdee filter only doubles single quotes, while
                // the MySQL literal also doubles backslashes first, so O'B\1 becomes O''B\1 for
                // Kingdee and O''B\\1 for MySQL.
                string filterBillNo = reqBillNo.Replace("'", "''");
                string sqlBillNo = reqBillNo.Replace("\\", "\\\\").Replace("'", "''");

                // The OA connection is disposed in the inner finally, before the slower Kingdee
                // calls begin.
                MySqlUtils mysql = new MySqlUtils();
                DataTable oaDetails;
                try
                {
                    string oaConnectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                    mysql.ConnectionString = oaConnectionString;
                    mysql.GetConnection();

                    // Only the first main record whose djbh matches is used (LIMIT 1). Ordering by
                    // xh fixes the row index i that the material pairing and the summary loop both
                    // rely on.
                    string detailSql = $@"SELECT S1.xh,S5.wlbm AS wlbmCode,S1.wlmc,S1.wlgg,S1.sqsl,S1.dhrq,S1.cnjhjfrq
                        FROM formtable_main_23_dt1 S1
                        LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                        WHERE S1.mainid = (SELECT id FROM formtable_main_23 WHERE djbh = '{sqlBillNo}' LIMIT 1)
                        ORDER BY S1.xh";
                    // If this query throws, the finally still disposes the connection and the
                    // exception reaches the outer catch.
                    oaDetails = mysql.ExecQuery(detailSql);
                }
                finally { mysql.Dispose(); }

                // One client serves every Kingdee query below, so their calls run in sequence on
                // the same client.
                var client = GetKingdeeClient();

                // ── 获取研发采购申单当前FID ──
                var reqData = ExecuteKingdeeQuery(client, "PUR_Requisition", "FID,FBILLNO", $"FBILLNO = '{filterBillNo}' AND FDocumentStatus = 'C'", "", 0, 0, 1);
                // These collections are keyed by Kingdee requisition entry id. reqEntryIds keeps
                // the entries in FEntity_FSeq order, which drives the queue order below.
                var reqEntryMatMap = new Dictionary<string, string>();
                var reqEntrySeqMap = new Dictionary<string, int>();
                var reqEntryIds = new List<string>();
                string currentReqFId = "";
                // When no approved requisition head exists, the entry collections stay empty.
                // Every OA row then stays unmapped and shows zero received.
                if (reqData != null && reqData.Count > 0)
                {
                    currentReqFId = SafeGet(reqData[0], 0);
                    // This second query returns one row per requisition entry, up to 200, sorted
                    // by sequence. Columns 2 to 4 are the entry id, the material number and the
                    // sequence.
                    var reqEntries = ExecuteKingdeeQuery(client, "PUR_Requisition", "FID,FBILLNO,FEntity_FEntryID,FMaterialId.FNumber,FEntity_FSeq",
                        $"FBILLNO = '{filterBillNo}' AND FDocumentStatus = 'C'", "FEntity_FSeq", 0, 0, 200);
                    if (reqEntries != null)
                    {
                        foreach (var row in reqEntries)
                        {
                            string entryId = SafeGet(row, 2);
                            string matNumber = SafeGet(row, 3);
                            string seqStr = SafeGet(row, 4);
                            // Rows without an entry id are skipped, so they never take part in the
                            // pairing.
                            if (!string.IsNullOrEmpty(entryId))
                            {
                                reqEntryMatMap[entryId] = matNumber;
                                int seq = 0;
                                // A sequence that does not parse is stored as 0.
                                int.TryParse(seqStr, out seq);
                                reqEntrySeqMap[entryId] = seq;
                                reqEntryIds.Add(entryId);
                            }
                        }
                    }
                }

                // ── 顺序映射：第i行OA物料 → 第i个FEntryID ──
                var rowIndexToReqEntryId = new Dictionary<int, string>();
                // Entry ids are queued per material number in sequence order. Entries with no
                // material number share the empty-string key.
                var matToEntryQueue = new Dictionary<string, Queue<string>>();
                foreach (var entryId in reqEntryIds)
                {
                    string matNumber = reqEntryMatMap.ContainsKey(entryId) ? reqEntryMatMap[entryId] : "";
                    if (!matToEntryQueue.ContainsKey(matNumber)) matToEntryQueue[matNumber] = new Queue<string>();
                    matToEntryQueue[matNumber].Enqueue(entryId);
                }
                // Each OA row takes the first unused entry with the same material number. With OA
                // rows A, B, A and entries e1(A), e2(A), e3(B), rows 0, 1 and 2 get e1, e3 and e2.
                // A row whose material has no remaining entry gets no mapping.
                for (int i = 0; i < oaDetails.Rows.Count; i++)
                {
                    string oaMat = oaDetails.Rows[i]["wlbmCode"].ToStringEx();
                    if (matToEntryQueue.ContainsKey(oaMat) && matToEntryQueue[oaMat].Count > 0)
                        rowIndexToReqEntryId[i] = matToEntryQueue[oaMat].Dequeue();
                }

                // ── 查采购订单单据体（条件：采购订单FSrcBillNo = 研发采购申请单号）──
                var poByReqEntry = new Dictionary<string, List<Dictionary<string, object>>>();
                // Link_FSId is the entry id of the source requisition line, and it is the grouping
                // key below. Link_FBaseUnitQty is the quantity in base units.
                string poSelectFields = "FBILLNO,FPOOrderEntry_FEntryID,FSrcBillNo,FMaterialId.FNumber,FQty,FDate,FPOOrderEntry_Link_FSId,FPOOrderEntry_Link_FBaseUnitQty";
                // Approved purchase orders whose source bill is this requisition are fetched, up
                // to 500 entry rows, sorted by entry id.
                var poRows = ExecuteKingdeeQuery(client, "PUR_PurchaseOrder", poSelectFields, $"FSrcBillNo = '{filterBillNo}' AND FDocumentStatus = 'C'", "FPOOrderEntry_FEntryID", 0, 0, 500);

                var poBillNos = new HashSet<string>();
                if (poRows != null)
                {
                    foreach (var row in poRows)
                    {
                        string poBillNo = SafeGet(row, 0);
                        string poEntryId = SafeGet(row, 1);
                        string matNumber = SafeGet(row, 3);
                        string qty = SafeGet(row, 4);
                        string dateStr = SafeGet(row, 5);
                        string srcEntryId = SafeGet(row, 6);
                        string baseQty = SafeGet(row, 7);
                        if (!string.IsNullOrEmpty(poBillNo)) poBillNos.Add(poBillNo);
                        // The base-unit link quantity is preferred, and FQty is used only when it
                        // is empty.
                        string qtyFinal = !string.IsNullOrEmpty(baseQty) ? baseQty : qty;
                        var poInfo = new Dictionary<string, object>
                        {
                            ["poBillNo"] = poBillNo, ["poEntryId"] = poEntryId,
                            ["srcEntryId"] = srcEntryId, ["matNumber"] = matNumber,
                            ["qty"] = qtyFinal, ["date"] = FormatDate(dateStr)
                        };
                        // PO entries are grouped under the requisition entry id they came from.
                        // Rows without a link id all share the empty key.
                        if (!poByReqEntry.ContainsKey(srcEntryId)) poByReqEntry[srcEntryId] = new List<Dictionary<string, object>>();
                        poByReqEntry[srcEntryId].Add(poInfo);
                    }
                }

                // ── 查收料通知单 + 采购入库单 ──
                var rnByPoEntry = new Dictionary<string, List<Dictionary<string, object>>>();
                var rnBillNos = new HashSet<string>();
                // The HashSet keeps each PO bill number once, so each bill costs exactly one
                // receive bill query.
                foreach (var poBillNo in poBillNos)
                {
                    if (string.IsNullOrEmpty(poBillNo)) continue;
                    string rnSelectFields = "FBILLNO,FDetailEntity_FEntryID,FSrcBillNo,FSrcEntryId,FMaterialId.FNumber,FActReceiveQty,FDate,FDetailEntity_Link_FSId,FDetailEntity_Link_FBaseUnitQty";
                    string poFilterBillNo = poBillNo.Replace("'", "''");
                    var rnRows = ExecuteKingdeeQuery(client, "PUR_ReceiveBill", rnSelectFields, $"FSrcBillNo = '{poFilterBillNo}' AND FDocumentStatus = 'C'", "FDetailEntity_FEntryID", 0, 0, 500);
                    if (rnRows != null)
                    {
                        foreach (var row in rnRows)
                        {
                            string rnBillNo = SafeGet(row, 0);
                            string rnEntryId = SafeGet(row, 1);
                            string rnSrcBillNo = SafeGet(row, 2);
                            string rnSrcEntryId = SafeGet(row, 3);
                            string matNumber = SafeGet(row, 4);
                            string qty = SafeGet(row, 5);
                            string dateStr = SafeGet(row, 6);
                            string srcEntryIdFromFlow = SafeGet(row, 7);
                            string baseQty = SafeGet(row, 8);
                            if (!string.IsNullOrEmpty(rnBillNo)) rnBillNos.Add(rnBillNo);

                            // The receive line is keyed by its link source id when that is
                            // present, and by FSrcEntryId otherwise. The key must equal a PO entry
                            // id to be counted in the summary.
                            string key = !string.IsNullOrEmpty(srcEntryIdFromFlow) ? srcEntryIdFromFlow : rnSrcEntryId;
                            string qtyFinal = !string.IsNullOrEmpty(baseQty) ? baseQty : qty;

                            var rnInfo = new Dictionary<string, object>
                            {
                                ["rnBillNo"] = rnBillNo, ["rnEntryId"] = rnEntryId,
                                ["srcEntryId"] = key, ["matNumber"] = matNumber,
                                ["qty"] = qtyFinal, ["date"] = FormatDate(dateStr)
                            };
                            if (!rnByPoEntry.ContainsKey(key)) rnByPoEntry[key] = new List<Dictionary<string, object>>();
                            rnByPoEntry[key].Add(rnInfo);
                        }
                    }
                }

                // One extra query per distinct receive bill fetches its header date. supplierName
                // is always filled with an empty string here.
                var rnHeaderInfo = new Dictionary<string, Dictionary<string, string>>();
                foreach (var rnBillNo in rnBillNos)
                {
                    string rnFilterBillNo = rnBillNo.Replace("'", "''");
                    var headerData = ExecuteKingdeeQuery(client, "PUR_ReceiveBill", "FBILLNO,FDATE", $"FBILLNO = '{rnFilterBillNo}' AND FDocumentStatus = 'C'", "", 0, 0, 1);
                    if (headerData != null && headerData.Count > 0)
                    {
                        // FormatDate normalises the header date text before it is stored.
                        string dateStr = FormatDate(SafeGet(headerData[0], 1));
                        rnHeaderInfo[rnBillNo] = new Dictionary<string, string> { ["date"] = dateStr, ["supplierName"] = "" };
                    }
                }

                // ── 逐行组装返回 ──
                var summaryList = new List<Dictionary<string, object>>();
                var poDetailList = new List<Dictionary<string, object>>();

                // The OA rows are walked in the same index order used for rowIndexToReqEntryId, so
                // index i points to the same row in both loops.
                for (int i = 0; i < oaDetails.Rows.Count; i++)
                {
                    var row = oaDetails.Rows[i];
                    string oaMatCode = row["wlbmCode"].ToStringEx();
                    // A requested quantity that does not parse counts as 0.
                    decimal sqsl = 0; decimal.TryParse(row["sqsl"].ToStringEx(), out sqsl);
                    decimal totalReceived = 0;
                    string latestDate = "";

                    // This follows the chain OA row, then requisition entry, then each PO entry,
                    // then each receive line keyed by that PO entry id.
                    if (rowIndexToReqEntryId.ContainsKey(i))
                    {
                        string entryId = rowIndexToReqEntryId[i];
                        if (poByReqEntry.ContainsKey(entryId))
                        {
                            foreach (var po in poByReqEntry[entryId])
                            {
                                string poEntryId = po["poEntryId"].ToString();
                                if (rnByPoEntry.ContainsKey(poEntryId))
                                {
                                    foreach (var rn in rnByPoEntry[poEntryId])
                                    {
                                        decimal qty = 0;
                                        // The receive quantity was stored as text. Text that does
                                        // not parse adds 0 to the total.
                                        decimal.TryParse(rn["qty"].ToString(), out qty);
                                        totalReceived += qty;
                                        string rnDate = rn["date"].ToString();
                                        // The latest date is chosen by string comparison, not by
                                        // parsed dates, so the result depends on the text form
                                        // FormatDate returns.
                                        if (!string.IsNullOrEmpty(rnDate) && string.Compare(rnDate, latestDate) > 0)
                                            latestDate = rnDate;
                                        // One detail record is added per PO entry and receive line
                                        // pair, so a PO entry with no receipts adds nothing here.
                                        poDetailList.Add(new Dictionary<string, object>
                                        {
                                            ["oaXh"] = row["xh"].ToStringEx(), ["oaMatCode"] = oaMatCode,
                                            ["reqEntryId"] = entryId,
                                            ["poBillNo"] = po["poBillNo"], ["poEntryId"] = poEntryId, ["poQty"] = po["qty"],
                                            ["rnBillNo"] = rn["rnBillNo"], ["rnQty"] = qty, ["rnDate"] = rnDate
                                        });
                                    }
                                }
                            }
                        }
                    }

                    // The remainder goes negative when more was received than requested.
                    decimal syst = sqsl - totalReceived;
                    // Requested 10 with 4 received gives 部分收货, and 0 received gives 未收货. A
                    // requested quantity of 0 yields 已完成 even when nothing was received.
                    string status = totalReceived >= sqsl ? "已完成" : totalReceived > 0 ? "部分收货" : "未收货";
                    // Both offsets stay 0 when nothing was received or when a date does not parse.
                    int projectDelay = 0, stdDelay = 0;
                    if (!string.IsNullOrEmpty(latestDate))
                    {
                        DateTime latest;
                        if (DateTime.TryParse(latestDate, out latest))
                        {
                            string cnjhjfrq = row["cnjhjfrq"].ToStringEx();
                            DateTime cnjhDt;
                            // The offset is the planned date minus the latest receipt date in
                            // whole days. A plan three days after the last receipt gives 3, and a
                            // receipt two days late gives -2.
                            if (DateTime.TryParse(cnjhjfrq, out cnjhDt)) projectDelay = (int)(cnjhDt.Date - latest.Date).TotalDays;
                            string dhrq = row["dhrq"].ToStringEx();
                            DateTime dhDt;
                            // This applies the same day difference, measured against dhrq.
                            if (DateTime.TryParse(dhrq, out dhDt)) stdDelay = (int)(dhDt.Date - latest.Date).TotalDays;
                        }
                    }
                    summaryList.Add(new Dictionary<string, object>
                    {
                        ["xh"] = row["xh"].ToStringEx(), ["wlbmCode"] = oaMatCode,
                        ["wlmc"] = row["wlmc"].ToStringEx(), ["wlgg"] = row["wlgg"].ToStringEx(),
                        ["sqsl"] = sqsl, ["yssl"] = totalReceived, ["syst"] = syst,
                        ["latestReceiveDate"] = latestDate, ["status"] = status,
                        ["projectDelay"] = projectDelay, ["stdDelay"] = stdDelay
                    });
                }

                // One header is listed per receive bill, in HashSet order. A bill whose header
                // query returned nothing gets empty date and supplier.
                var rnHeaders = new List<Dictionary<string, object>>();
                foreach (var rnBillNo in rnBillNos)
                {
                    var info = rnHeaderInfo.ContainsKey(rnBillNo) ? rnHeaderInfo[rnBillNo] : null;
                    rnHeaders.Add(new Dictionary<string, object>
                    {
                        ["rnBillNo"] = rnBillNo,
                        ["rnDate"] = info != null ? info["date"] : "",
                        ["supplierName"] = info != null ? info["supplierName"] : ""
                    });
                }

                // All lists are returned together, and poBillNos may be empty when no approved PO
                // references the bill.
                return Ok(new { success = true, reqBillNo = reqBillNo, poBillNos = poBillNos.ToList(), rnHeaders = rnHeaders, poDetails = poDetailList, summaryList = summaryList });
            }
            catch (Exception ex)
            {
                Logger.Error("获取追溯汇总异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }


        /// <summary>
        /// Reads a JSON body with an ids array of OA main-record ids. It returns a SpreadsheetML
        /// (XML Spreadsheet 2003) workbook as a string in data, together with the row count.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportXlsx()
        {
            // The connection is created outside the try so that the finally can dispose it on
            // every path.
            MySqlUtils mysql = new MySqlUtils();
            try
            {
                // The request body is read by blocking on the async read.
                string input = Request.Content.ReadAsStringAsync().Result;
                var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(input);
                // When ids is missing or not an array, idsArr is null. The table then stays empty
                // and only the header row is written.
                var idsArr = jsonObj["ids"] as Newtonsoft.Json.Linq.JArray;

                string oaConnectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = oaConnectionString;
                mysql.GetConnection();

                var dt = new System.Data.DataTable();
                if (idsArr != null && idsArr.Count > 0)
                {
                    // Only ids that parse as long are kept and re-serialised, so ["12","x","7"]
                    // becomes 12,7.
                    string idList = string.Join(",", idsArr.Select(id => { long n; return long.TryParse(id.ToString(), out n) ? n.ToString() : null; }).Where(id => id != null));
                    // Detail rows are joined to their main record, request, requester, project and
                    // material tables. Dates are formatted in SQL, and the ordering is by lcbh,
                    // then xh.
                    string sql = $@"SELECT S.lcbh, S.djbh,
                            DATE_FORMAT(S.sqrq, '%Y-%m-%d') AS sqrq,
                            S4.yfxm AS yfxmmc,
                            S2.REQUESTNAME AS reqName,
                            S3.lastname AS sqrxm,
                            S1.xh,S5.wlbm AS wlbmCode,S1.wlmc,S1.wlgg,S1.sqsl,S1.dhrq,
                            S1.wlbz,S1.onebj,S1.onezje,S1.twobj,S1.twozje,
                            S1.gys,S1.cncgfzr,S1.yfcgfzr,S1.ywzt,S1.jffxdj,S1.jfjz,
                            DATE_FORMAT(S1.cnjhjfrq,'%Y-%m-%d') AS cnjhjfrq,
                            DATE_FORMAT(S1.yfjhjfrq,'%Y-%m-%d') AS yfjhjfrq
                            FROM formtable_main_23_dt1 S1
                            LEFT JOIN formtable_main_23 S ON S1.mainid = S.id
                            LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID
                            LEFT JOIN Hrmresource S3 ON S.sqr = S3.ID
                            LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                            LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                            WHERE S.id IN ({idList})
                            ORDER BY S.lcbh,S1.xh";
                    dt = mysql.ExecQuery(sql);
                }

                // The mso-application instruction and the spreadsheet namespace let Excel open
                // this XML text as a workbook.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
                sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
                sb.AppendLine(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
                sb.AppendLine(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
                sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
                sb.AppendLine(" <Worksheet ss:Name=\"Sheet1\">");
                sb.AppendLine("  <Table>");
                // The header order is the column contract. ImportXlsx reads cells by these indexes
                // (0 lcbh, 6 xh, 7 wlbmCode, 10 sqsl and so on), so reordering here breaks the
                // import.
                var headers = new[]{"流程编号","申请日期","研发项目","专项名称","申请人","单据编号","明细序号","物料编号","物料名称","规格型号","申请数量","要求交付日期","物料标准L/T","第一轮报价","第一轮总金额","第二轮报价","第二轮总金额","供应商","策略采购负责人","研发采购负责人","业务状态","交付风险","交付节奏","计划交付日期(策略采购)","计划交付日期(研发采购)"};
                sb.AppendLine("   <Row>");
                foreach (var h in headers) sb.AppendLine("    <Cell><Data ss:Type=\"String\">" + EscapeXml(h) + "</Data></Cell>");
                sb.AppendLine("   </Row>");

                // Stored codes are turned into labels. ImportXlsx holds the inverse tables, and
                // both must change together.
                var ywztMap = new Dictionary<string,string>{{"1","采购订单-转单追踪"},{"2","供应链-待供应商报价"},{"3","供应链-待ED审批"},{"4","供应链-ED驳回，重新议价"},{"5","供应链-ED已审批"},{"6","研发-采购申请驳回（无图纸/方案没确认）"},{"7","研发-采购申请撤回（改需求）"},{"8","研发-采购申请取消"},{"9","研发-量产复用件"}};
                var jffxdjMap = new Dictionary<string,string>{{"1","超高"},{"2","高"},{"3","中"},{"4","低"},{"5","已完成"},{"6","取消"}};
                var jfjzMap = new Dictionary<string,string>{{"1","整批交付"},{"2","分批交付"},{"3","取消"}};

                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // Codes that are missing from a table export as empty cells.
                    string ywzt = ywztMap.ContainsKey(row["ywzt"].ToStringEx()) ? ywztMap[row["ywzt"].ToStringEx()] : "";
                    string jffxdj = jffxdjMap.ContainsKey(row["jffxdj"].ToStringEx()) ? jffxdjMap[row["jffxdj"].ToStringEx()] : "";
                    string jfjz = jfjzMap.ContainsKey(row["jfjz"].ToStringEx()) ? jfjzMap[row["jfjz"].ToStringEx()] : "";
                    // The value order must match headers. dhrq is cut to its first 10 characters,
                    // while the other dates go through FormatDate.
                    var vals = new[]
                    {
                        row["lcbh"].ToStringEx(),FormatDate(row["sqrq"].ToStringEx()),row["yfxmmc"].ToStringEx(),
                        row["reqName"].ToStringEx(),row["sqrxm"].ToStringEx(),row["djbh"].ToStringEx(),
                        row["xh"].ToStringEx(),row["wlbmCode"].ToStringEx(),row["wlmc"].ToStringEx(),row["wlgg"].ToStringEx(),
                        row["sqsl"].ToStringEx(),row["dhrq"].ToStringEx()?.Length>=10?row["dhrq"].ToStringEx().Substring(0,10):row["dhrq"].ToStringEx(),
                        row["wlbz"].ToStringEx(),row["onebj"].ToStringEx(),row["onezje"].ToStringEx(),
                        row["twobj"].ToStringEx(),row["twozje"].ToStringEx(),row["gys"].ToStringEx(),
                        row["cncgfzr"].ToStringEx(),row["yfcgfzr"].ToStringEx(),ywzt,jffxdj,jfjz,
                        FormatDate(row["cnjhjfrq"].ToStringEx()),FormatDate(row["yfjhjfrq"].ToStringEx())
                    };
                    sb.AppendLine("   <Row>");
                    // Every cell is written as String type after XML escaping, so numbers arrive
                    // in Excel as text.
                    foreach (var v in vals) sb.AppendLine("    <Cell><Data ss:Type=\"String\">" + EscapeXml(v) + "</Data></Cell>");
                    sb.AppendLine("   </Row>");
                }

                sb.AppendLine("  </Table>");
                sb.AppendLine(" </Worksheet>");
                sb.AppendLine("</Workbook>");
                // total is the number of detail rows written, without the header row.
                return Ok(new { success = true, data = sb.ToString(), total = dt.Rows.Count });
            }
            catch (Exception ex)
            {
                Logger.Error("导出异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                // The OA connection is disposed on success and on error.
                mysql.Dispose();
            }
        }
        /// <summary>
        /// Ampersand is replaced first so that entities added by the later replacements are not
        /// escaped again. For example a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c, and null or empty
        /// becomes an empty string.
        /// </summary>
        private string EscapeXml(string val){if(string.IsNullOrEmpty(val))return"";return val.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;").Replace("'","&apos;");}

        /// <summary>
        /// Reads a JSON body whose file field holds a base64 spreadsheet in the export layout. It
        /// updates one OA detail row per data row and reports the success and failure counts with
        /// reasons.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportXlsx()
        {
            try
            {
                string input = Request.Content.ReadAsStringAsync().Result;
                var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(input);
                // A missing file field becomes an empty string and is rejected just below.
                string base64 = jsonObj["file"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(base64))
                    return Ok(new { success = false, message = "文件内容不能为空" });

                // Invalid base64 throws here and is handled by the outer catch.
                byte[] bytes = Convert.FromBase64String(base64);
                List<string[]> rows = new List<string[]>();
                try
                {
                    // Only XML parse errors are caught locally. Any other exception from the
                    // reader reaches the outer catch.
                    rows = ExcelHelper.ReadXlsXmlRows(bytes);
                }
                catch (System.Xml.XmlException xmlEx)
                {
                    // 返回前60字节的十六进制用于调试
                    string hex = BitConverter.ToString(bytes.Take(60).ToArray());
                    // The reply includes the parser message and a hex dump of up to the first 60
                    // bytes of the upload.
                    return Ok(new { success = false, message = "XML格式错误:" + xmlEx.Message + "，前30字节:" + hex });
                }

                // Row 0 is treated as the header, so at least one data row is required.
                if (rows.Count < 2)
                    return Ok(new { success = false, message = "数据行不足" });

                // These reverse the export label tables, and a label that is not found maps to "0"
                // below.
                var ywztRev = new Dictionary<string,string>{{"采购订单-转单追踪","1"},{"供应链-待供应商报价","2"},{"供应链-待ED审批","3"},{"供应链-ED驳回，重新议价","4"},{"供应链-ED已审批","5"},{"研发-采购申请驳回（无图纸/方案没确认）","6"},{"研发-采购申请撤回（改需求）","7"},{"研发-采购申请取消","8"},{"研发-量产复用件","9"}};
                var jffxdjRev = new Dictionary<string,string>{{"超高","1"},{"高","2"},{"中","3"},{"低","4"},{"已完成","5"},{"取消","6"}};
                var jfjzRev = new Dictionary<string,string>{{"整批交付","1"},{"分批交付","2"},{"取消","3"}};

                // The connection is opened once and reused for every row update.
                MySqlUtils mysql = new MySqlUtils();
                string oaConnectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = oaConnectionString;
                mysql.GetConnection();

                int successCount = 0;
                int failCount = 0;
                var failReasons = new List<string>();

                // Data rows start at index 1. rowLabel is the 1-based sheet row number, so i=1 is
                // reported as 第2行.
                for (int i = 1; i < rows.Count; i++)
                {
                    string rowLabel = $"第{i+1}行";
                    // Errors are caught per row, so a bad row is counted as a failure and the loop
                    // moves on to the next row.
                    try
                    {
                        string[] cells = rows[i];
                        // 先取关键列
                        Func<int, string> safe = (idx) => idx < cells.Length ? (cells[idx] ?? "").Trim() : "";
                        string lcbh = safe(0);
                        string sqrq = safe(1);
                        string xh   = safe(6);
                        string wlbmCode = safe(7);
                        // 缺关键信息 → 记录失败明细
                        if (string.IsNullOrEmpty(lcbh) || string.IsNullOrEmpty(xh) || string.IsNullOrEmpty(wlbmCode))
                        {
                            failReasons.Add(rowLabel + "：流程编号/行号/物料编码为空");
                            failCount++;
                            continue;
                        }
                        // 映射值
                        string sqsl     = safe(10);
                        string wlbz     = safe(12);
                        string onebj    = safe(13);
                        string twobj    = safe(15);
                        string gys      = safe(17);
                        string cncgfzr  = safe(18);
                        string yfcgfzr  = safe(19);
                        string ywztStr  = safe(20);
                        string jffxdjStr= safe(21);
                        string jfjzStr  = safe(22);
                        string cnjhjf   = safe(23);
                        string yfjhjf   = safe(24);

                        // 映射
                        string ywztVal  = ywztRev.ContainsKey(ywztStr) ? ywztRev[ywztStr] : "0";
                        string jffxdjVal= jffxdjRev.ContainsKey(jffxdjStr) ? jffxdjRev[jffxdjStr] : "0";
                        string jfjzVal  = jfjzRev.ContainsKey(jfjzStr) ? jfjzRev[jfjzStr] : "0";
                        // Values that do not parse become 0.
                        decimal sqslNum = 0; decimal.TryParse(sqsl, out sqslNum);
                        decimal onebjNum = 0; decimal.TryParse(onebj, out onebjNum);
                        decimal twobjNum = 0; decimal.TryParse(twobj, out twobjNum);
                        // Totals are recomputed as unit price times sqsl rather than read from the
                        // sheet. Price 2.5 with sqsl 4 gives 10.
                        decimal onezjeNum = onebjNum * sqslNum;
                        decimal twozjeNum = twobjNum * sqslNum;

                        // 默认值填充
                        string onebjStr = string.IsNullOrEmpty(onebj) ? "0" : onebjNum.ToString();
                        // The format 0.## keeps at most two decimals and drops trailing zeros, so
                        // 10.00 becomes 10 and 3.333 becomes 3.33.
                        string onezjeStr = onezjeNum.ToString("0.##");
                        string twobjStr = string.IsNullOrEmpty(twobj) ? "0" : twobjNum.ToString();
                        string twozjeStr = twozjeNum.ToString("0.##");
                        string ywztDb = string.IsNullOrEmpty(ywztVal) ? "0" : ywztVal;
                        string jffxdjDb = string.IsNullOrEmpty(jffxdjVal) ? "0" : jffxdjVal;
                        string jfjzDb = string.IsNullOrEmpty(jfjzVal) ? "0" : jfjzVal;
                        // An xh that is not numeric becomes 0, which matches a detail row numbered
                        // 0.
                        int xhNum = 0; int.TryParse(xh, out xhNum);

                        // Backslashes and single quotes are doubled for MySQL string literals, the
                        // same way sqlBillNo is built.
                        Func<string, string> esc = s => s.Replace("\\", "\\\\").Replace("'", "''"); // SQL注入转义
                        // An empty date cell leaves its column out of the SET, so the stored date
                        // is kept.
                        string cnjhjfSql = string.IsNullOrEmpty(cnjhjf) ? null : "'"+esc(cnjhjf)+"'";
                        string yfjhjfSql = string.IsNullOrEmpty(yfjhjf) ? null : "'"+esc(yfjhjf)+"'";

                        // Text values are escaped and quoted, while the numeric values are written
                        // in unquoted. The joins are needed because the WHERE clause filters on
                        // S.lcbh and S5.wlbm.
                        string updateSql = "UPDATE formtable_main_23_dt1 S1\r\n                            LEFT JOIN formtable_main_23 S ON S1.mainid = S.id\r\n                            LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id\r\n                            SET S1.wlbz='"+esc(wlbz)+"',S1.onebj="+onebjStr+",S1.onezje="+onezjeStr+",S1.twobj="+twobjStr+",S1.twozje="+twozjeStr+",\r\n                                S1.gys='"+esc(gys)+"',S1.cncgfzr='"+esc(cncgfzr)+"',S1.yfcgfzr='"+esc(yfcgfzr)+"',\r\n                                S1.ywzt="+ywztDb+",S1.jffxdj="+jffxdjDb+",S1.jfjz="+jfjzDb;
                        if(cnjhjfSql!=null) updateSql += ",S1.cnjhjfrq="+cnjhjfSql;
                        if(yfjhjfSql!=null) updateSql += ",S1.yfjhjfrq="+yfjhjfSql;
                        // Rows are matched by main-record lcbh, detail xh and material code. sqrq
                        // appears only in the failure message.
                        updateSql += " WHERE S.lcbh='"+esc(lcbh)+"' AND S1.xh="+xhNum+" AND S5.wlbm='"+esc(wlbmCode)+"'";
                        // Any positive count is a success, even when the key matches more than one
                        // detail row.
                        int affectedRows = mysql.ExecNonQuery(updateSql);
                        if (affectedRows > 0)
                        {
                            successCount++;
                        }
                        else
                        {
                            failReasons.Add(rowLabel + "(" + lcbh + "/" + sqrq + "/" + xh + "/" + wlbmCode + ")：未匹配到数据");
                            failCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The row's exception message is recorded and counted as a failure.
                        failReasons.Add(rowLabel + "：" + ex.Message);
                        failCount++;
                    }
                }

                // This dispose is reached only when the row loop finishes.
                mysql.Dispose();
                // Failure reasons are appended one per line after a heading.
                string failDetail = failCount > 0 ? "\n失败明细：\n" + string.Join("\n", failReasons) : "";
                // success is true once the loop finishes, even if every row failed, so callers
                // must read the counts in the message.
                return Ok(new { success = true, message = $"导入完成：成功 {successCount} 条，失败 {failCount} 条{failDetail}" });
            }
            catch (Exception ex)
            {
                // Errors before or outside the row loop, such as bad JSON, bad base64 or a
                // connection error, end up here.
                Logger.Error("导入异常:", ex);
                return Ok(new { success = false, message = "导入异常:" + ex.Message });
            }
        }
    }
}
