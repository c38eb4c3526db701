/*
 * Serves the material delivery screens over Web API: a paged, filterable delivery list with
 * per-material requirement figures, a delivery detail with its arrival batches, edits to a
 * delivery or an arrival plan, and upkeep of per-material line-side stock records by form, Excel
 * import, template download and Excel export. List actions build a WHERE clause from optional
 * filters, count the matches, then fetch one page with OFFSET/FETCH. Saves to a delivery or an
 * arrival plan write the row first and then call the stop-date, arrival-date and risk
 * recalculations. Every action logs any exception and answers through Ok with success=false and
 * the message, so callers must check the success flag rather than the HTTP status.
 */
using NorvoRo.Common;
using Kingdee.BOS.WebApi.Client;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spire.Xls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;


namespace NorvoRo.Controllers
{
    public partial class DeliverController : ApiController
    {
        #region 交付列表&模糊查询

        /// <summary>
        /// Returns one page of Material_Delivery rows matching every non-empty filter, together
        /// with the total match count for the pager. An empty string skips that filter. Pages are
        /// 1-based: with page=3 and pageSize=50 the query skips 100 rows and returns rows 101 to
        /// 150 in BOMLevel, ChildMaterialId order.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryList(
            string productCode = "",
            string productType = "",
            string supplier = "",
            string purchaser = "",
            string risk = "",
            string bomLevel = "",
            string keyword = "",
            int page = 1,
            int pageSize = 50)
        {
            try
            {
                // Starting with 1=1 lets each optional filter be appended as " AND ..." without
                // tracking whether it is the first condition; with no filters both queries run
                // over the whole table.
                string where = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(productCode))
                    where += " AND D.ProductCode=@ProductCode ";
                if (!string.IsNullOrEmpty(productType))
                    where += " AND D.ProductTypes LIKE '%" + Sql(productType) + "%' ";
                if (!string.IsNullOrEmpty(supplier))
                    where += " AND D.Supplier=N'" + Sql(supplier) + "' ";
                if (!string.IsNullOrEmpty(purchaser))
                    where += " AND D.Purchaser=N'" + Sql(purchaser) + "' ";
                if (!string.IsNullOrEmpty(risk))
                    where += " AND D.DeliveryRisk=N'" + Sql(risk) + "' ";
                if (!string.IsNullOrEmpty(bomLevel))
                    where += $" AND D.BOMLevel={Int(bomLevel)} ";
                if (!string.IsNullOrEmpty(keyword))
                    where += " AND (D.ChildMaterialId LIKE '%" + Sql(keyword) + "%' OR D.MaterialName LIKE N'%" + Sql(keyword) + "%') ";

                // The count uses the same WHERE clause as the page query, so total covers all
                // filtered rows and not just the page returned.
                DataTable countDT = db.ExecuteTable("SELECT COUNT(*) AS CNT FROM Material_Delivery D " + where, CommandType.Text, new SqlParameter("@ProductCode", productCode ?? ""));
                int total = Int(countDT.Rows[0]["CNT"]);

                // Page 1 gives offset 0; each later page moves the offset on by pageSize.
                int offset = (page - 1) * pageSize;
                // Both subqueries look only at Material_Requirement rows for the same child
                // material dated today or later. DailyRequirement is their sum, 0 through ISNULL
                // when there are none, and FirstNeedDate is the earliest such date, NULL when
                // there are none.
                DataTable dt = db.ExecuteTable($@"
                    SELECT D.*,
                           (SELECT ISNULL(SUM(R.DailyRequirement),0) FROM Material_Requirement R 
                            WHERE R.ChildMaterialId=D.ChildMaterialId AND R.PlanDate>=CONVERT(date,GETDATE())) AS DailyRequirement,
                           (SELECT MIN(PlanDate) FROM Material_Requirement R 
                            WHERE R.ChildMaterialId=D.ChildMaterialId AND R.PlanDate>=CONVERT(date,GETDATE())) AS FirstNeedDate
                    FROM Material_Delivery D
                    {where}
                    ORDER BY D.BOMLevel, D.ChildMaterialId
                    OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY", CommandType.Text, new SqlParameter("@ProductCode", productCode ?? ""));

                // Each row becomes a dictionary of display strings: dates pass through DateStr,
                // quantities through NumStr, and the remaining columns through ToStringEx.
                var list = new List<Dictionary<string, object>>();
                foreach (DataRow dr in dt.Rows)
                {
                    list.Add(new Dictionary<string, object> {
                        {"Id", dr["Id"].ToStringEx()},
                        {"ScheduleId", dr["ScheduleId"].ToStringEx()},
                        {"ProductCode", dr["ProductCode"].ToStringEx()},
                        {"BOMVersion", dr["BOMVersion"].ToStringEx()},
                        {"ChildMaterialId", dr["ChildMaterialId"].ToStringEx()},
                        {"MaterialName", dr["MaterialName"].ToStringEx()},
                        {"BOMLevel", dr["BOMLevel"].ToStringEx()},
                        {"ProductTypes", dr["ProductTypes"].ToStringEx()},
                        {"Supplier", dr["Supplier"].ToStringEx()},
                        {"Purchaser", dr["Purchaser"].ToStringEx()},
                        {"ExpectedStopDate", DateStr(dr["ExpectedStopDate"])},
                        {"ExpectedArrivalDate", DateStr(dr["ExpectedArrivalDate"])},
                        {"DeliveryRisk", dr["DeliveryRisk"].ToStringEx()},
                        {"ZhenZeStock", NumStr(dr["ZhenZeStock"])},
                        {"JinJiangStock", NumStr(dr["JinJiangStock"])},
                        {"ZiYangStock", NumStr(dr["ZiYangStock"])},
                        {"ERPStockQty", NumStr(dr["ERPStockQty"])},
                        {"InTransitQty", NumStr(dr["InTransitQty"])},
                        {"LineSideStock", NumStr(dr["LineSideStock"])},
                        {"MassInTransit", NumStr(dr["MassInTransit"])},
                        {"ResearchInTransit", NumStr(dr["ResearchInTransit"])},
                        {"ReceivedQty", NumStr(dr["ReceivedQty"])},
                        {"AvailableStock", NumStr(dr["AvailableStock"])},
                        {"DeliveryProgress", dr["DeliveryProgress"].ToStringEx()},
                        {"Remark", dr["Remark"].ToStringEx()},
                        {"DailyRequirement", NumStr(dr["DailyRequirement"])},
                        {"FirstNeedDate", DateStr(dr["FirstNeedDate"])}
                    });
                }
                // page and pageSize are echoed back exactly as they were received.
                return Ok(new { success = true, data = list, total = total, page = page, pageSize = pageSize });
            }
            catch (Exception ex)
            {
                Logger.Error("GetDeliveryList异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region 交付编辑保存

        /// <summary>
        /// Returns one delivery by Id with its Arrival_Plan rows ordered by batch number. An
        /// unknown id yields success=false with a message, not an exception.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryDetail(int id)
        {
            try
            {
                DataTable dt = db.ExecuteTable($"SELECT * FROM Material_Delivery WHERE Id={id}");
                if (dt.Rows.Count == 0) return Ok(new { success = false, message = "交付记录不存在" });
                DataRow dr = dt.Rows[0];

                // Plans are linked by DeliveryId; a delivery with no plans returns an empty
                // ArrivalPlans list.
                DataTable planDT = db.ExecuteTable($"SELECT * FROM Arrival_Plan WHERE DeliveryId={id} ORDER BY BatchNo");
                var plans = new List<Dictionary<string, object>>();
                foreach (DataRow pr in planDT.Rows)
                {
                    plans.Add(new Dictionary<string, object> {
                        {"Id", pr["Id"].ToStringEx()},
                        {"BatchNo", pr["BatchNo"].ToStringEx()},
                        {"ExpectedArrivalDate", DateStr(pr["ExpectedArrivalDate"])},
                        {"ActualArrivalDate", DateStr(pr["ActualArrivalDate"])},
                        {"ArrivalQty", NumStr(pr["ArrivalQty"])},
                        {"Status", pr["Status"].ToStringEx()}
                    });
                }

                return Ok(new { success = true, delivery = new {
                    Id=dr["Id"].ToStringEx(), ScheduleId=dr["ScheduleId"].ToStringEx(),
                    ProductCode=dr["ProductCode"].ToStringEx(), BOMVersion=dr["BOMVersion"].ToStringEx(),
                    ChildMaterialId=dr["ChildMaterialId"].ToStringEx(), MaterialName=dr["MaterialName"].ToStringEx(),
                    BOMLevel=dr["BOMLevel"].ToStringEx(), Supplier=dr["Supplier"].ToStringEx(), Purchaser=dr["Purchaser"].ToStringEx(),
                    ExpectedStopDate=DateStr(dr["ExpectedStopDate"]),
                    ExpectedArrivalDate=DateStr(dr["ExpectedArrivalDate"]), DeliveryRisk=dr["DeliveryRisk"].ToStringEx(),
                    ZhenZeStock=NumStr(dr["ZhenZeStock"]), JinJiangStock=NumStr(dr["JinJiangStock"]), ZiYangStock=NumStr(dr["ZiYangStock"]),
                    ERPStockQty=NumStr(dr["ERPStockQty"]), InTransitQty=NumStr(dr["InTransitQty"]), LineSideStock=NumStr(dr["LineSideStock"]),
                    MassInTransit=NumStr(dr["MassInTransit"]), ResearchInTransit=NumStr(dr["ResearchInTransit"]),
                    ReceivedQty=NumStr(dr["ReceivedQty"]), AvailableStock=NumStr(dr["AvailableStock"]),
                    DeliveryProgress=dr["DeliveryProgress"].ToStringEx(), Remark=dr["Remark"].ToStringEx(),
                    ArrivalPlans=plans
                }});
            }
            catch (Exception ex)
            {
                Logger.Error("GetDeliveryDetail异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Updates the editable fields of one delivery, recomputes its stock totals and then runs
        /// the dependent recalculations. Of the request fields, only Supplier, Purchaser,
        /// LineSideStock, DeliveryProgress and Remark reach the UPDATE. The warehouse, in-transit
        /// and received quantities are read back from the stored row rather than taken from the
        /// client.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveDelivery([FromBody] JObject obj)
        {
            try
            {
                int id = obj["Id"].ToStringEx().ToInt();
                string supplier = obj["Supplier"]?.ToString() ?? "";
                string purchaser = obj["Purchaser"]?.ToString() ?? "";
                string expectedStopDate = obj["ExpectedStopDate"]?.ToString() ?? "";
                string expectedArrivalDate = "";
                // 交付风险状态只能系统自动计算，手动填写无效
                string deliveryRisk = obj["DeliveryRisk"]?.ToString() ?? "";
                // LineSideStock is the only quantity taken from the request; it is stored as is
                // and also feeds the AvailableStock sum.
                decimal lineSideStock = Dec(obj["LineSideStock"]);
                string deliveryProgress = obj["DeliveryProgress"]?.ToString() ?? "";
                string remark = obj["Remark"]?.ToString() ?? "";

                // This check runs before any database access, so an invalid id changes nothing.
                if (id <= 0) return Ok(new { success = false, message = "交付ID无效" });

                // 读库存字段计算 ERP库存数量、AvailableStock（这些字段只能系统自动计算）
                decimal zhenZe=0, jinJiang=0, ziYang=0, massIT=0, researchIT=0, received=0;
                // ISNULL turns missing quantities into 0, so the sums below never meet NULL. If
                // the row does not exist, all six values stay 0 and the later UPDATE matches no
                // row.
                DataTable deliveryDT = db.ExecuteTable($"SELECT ISNULL(ZhenZeStock,0) AS ZhenZeStock, ISNULL(JinJiangStock,0) AS JinJiangStock, ISNULL(ZiYangStock,0) AS ZiYangStock, ISNULL(MassInTransit,0) AS MassInTransit, ISNULL(ResearchInTransit,0) AS ResearchInTransit, ISNULL(ReceivedQty,0) AS ReceivedQty FROM Material_Delivery WHERE Id={id}");
                if (deliveryDT.Rows.Count > 0)
                {
                    zhenZe = Dec(deliveryDT.Rows[0]["ZhenZeStock"]);
                    jinJiang = Dec(deliveryDT.Rows[0]["JinJiangStock"]);
                    ziYang = Dec(deliveryDT.Rows[0]["ZiYangStock"]);
                    massIT = Dec(deliveryDT.Rows[0]["MassInTransit"]);
                    researchIT = Dec(deliveryDT.Rows[0]["ResearchInTransit"]);
                    received = Dec(deliveryDT.Rows[0]["ReceivedQty"]);
                }
                // ERPStockQty and InTransitQty are stored as these two sums, so at save time they
                // agree with their component columns.
                decimal erpStock = zhenZe + jinJiang + ziYang;
                decimal inTransitSum = massIT + researchIT;
                // AvailableStock is ERP stock plus in-transit plus the line-side figure from the
                // request plus the received quantity, as RecalcDelivery writes it. For example,
                // 10+20+5 in the three warehouses, 3+2 in transit, 4 line-side and 6 received gives
                // 35+5+4+6 = 50.
                decimal availableStock = erpStock + inTransitSum + lineSideStock + received;

                // DeliveryRisk is written as NULL whatever the request sent, leaving it to the
                // risk recalculation that follows. UpdateTime takes the database server's clock.
                db.ExecuteNonQuery($@"UPDATE Material_Delivery SET
                    Supplier=N'{Sql(supplier)}', Purchaser=N'{Sql(purchaser)}',
                    DeliveryRisk=NULL, ERPStockQty={erpStock}, InTransitQty={inTransitSum},
                    LineSideStock={lineSideStock}, AvailableStock={availableStock},
                    DeliveryProgress=N'{Sql(deliveryProgress)}', Remark=N'{Sql(remark)}', UpdateTime=GETDATE()
                    WHERE Id={id}");

                // The three recalculations run after the UPDATE so that they see the new stock
                // figures. Here the stop date is recalculated before the arrival date;
                // SaveArrivalPlan runs them the other way round, and both recalculate risk last.
                RecalcDeliveryStopDate(id);  // 联动重算期初停产日期
                UpdateDeliveryArrivalDate(id);
                RecalcDeliveryRiskOnly(id);

                return Ok(new { success = true, message = "保存成功" });
            }
            catch (Exception ex)
            {
                Logger.Error("SaveDelivery异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        // ==================== 生产交付 ====================

        [HttpGet]
        public IHttpActionResult GetProductionDeliveryList(
            string keyword = "",
            string dateStart = "",
            string dateEnd = "",
            int id = 0,
            int page = 1,
            int pageSize = 50)
        {
            // Lists line-side stock records one page at a time, using the same count-then-page
            // scheme as GetDeliveryList, ordered by MaterialCode.
            try
            {
                string where = " WHERE 1=1 ";
                // A positive id narrows the list to that one record; the default 0 applies no id
                // filter.
                if (id > 0) where += $" AND Id={id} ";
                if (!string.IsNullOrEmpty(keyword))
                    where += " AND (MaterialCode LIKE '%" + Sql(keyword) + "%' OR MaterialName LIKE N'%" + Sql(keyword) + "%') ";
                if (!string.IsNullOrEmpty(dateStart))
                    where += " AND StockDate>='" + Sql(dateStart) + "' ";
                // Both date bounds are inclusive. When only one is given, the range is open on the
                // other side.
                if (!string.IsNullOrEmpty(dateEnd))
                    where += " AND StockDate<='" + Sql(dateEnd) + "' ";

                DataTable countDT = db.ExecuteTable("SELECT COUNT(*) AS CNT FROM Production_Delivery " + where);
                int total = Int(countDT.Rows[0]["CNT"]);

                int offset = (page - 1) * pageSize;
                DataTable dt = db.ExecuteTable($@"
                    SELECT Id, MaterialCode, MaterialName, LineSideStock, StockDate, UpdateTime
                    FROM Production_Delivery {where}
                    ORDER BY MaterialCode
                    OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY");

                var list = new List<Dictionary<string, object>>();
                foreach (DataRow dr in dt.Rows)
                {
                    list.Add(new Dictionary<string, object> {
                        {"Id", dr["Id"].ToStringEx()},
                        {"MaterialCode", dr["MaterialCode"].ToStringEx()},
                        {"MaterialName", dr["MaterialName"].ToStringEx()},
                        {"LineSideStock", NumStr(dr["LineSideStock"])},
                        {"StockDate", DateStr(dr["StockDate"])},
                        {"UpdateTime", DateStr(dr["UpdateTime"])}
                    });
                }
                return Ok(new { success = true, data = list, total = total, page = page, pageSize = pageSize });
            }
            catch (Exception ex)
            {
                Logger.Error("GetProductionDeliveryList异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Upserts one line-side stock record, keyed in practice by MaterialCode. With an Id, it
        /// edits that row after checking that no other row holds the same code. Without an Id, it
        /// overwrites the existing row with that code, or inserts a new row if there is none.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveProductionDelivery([FromBody] JObject obj)
        {
            try
            {
                int id = obj["Id"].ToStringEx().ToInt();
                // Code and name are trimmed, so " A1 " and "A1" count as the same code in the
                // duplicate checks.
                string materialCode = obj["MaterialCode"]?.ToString()?.Trim() ?? "";
                string materialName = obj["MaterialName"]?.ToString()?.Trim() ?? "";
                // A missing LineSideStock is read as "0" before Dec converts it.
                decimal lineSideStock = Dec(obj["LineSideStock"]?.ToString() ?? "0");
                string stockDate = obj["StockDate"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(materialCode))
                    return Ok(new { success = false, message = "物料编号不能为空" });

                if (id > 0)
                {
                    // The row being edited is excluded, so saving a record with its own unchanged
                    // code passes; only another row holding the same code blocks the save.
                    DataTable dt = db.ExecuteTable($"SELECT Id FROM Production_Delivery WHERE MaterialCode='{Sql(materialCode)}' AND Id<>{id}");
                    if (dt.Rows.Count > 0)
                        return Ok(new { success = false, message = "物料编号[" + materialCode + "]已存在其他记录，不能重复" });
                    // An empty StockDate is stored as SQL NULL rather than as an empty string; a
                    // non-empty one is inlined as a quoted literal.
                    string sd = string.IsNullOrEmpty(stockDate) ? "NULL" : "'" + Sql(stockDate) + "'";
                    db.ExecuteNonQuery($@"UPDATE Production_Delivery SET 
                        MaterialCode='{Sql(materialCode)}', MaterialName=N'{Sql(materialName)}', 
                        LineSideStock={lineSideStock}, StockDate={sd}, UpdateTime=GETDATE() 
                        WHERE Id={id}");
                    return Ok(new { success = true, message = "保存成功" });
                }
                else
                {
                    // Without an Id, a row that already has this code is updated in place instead
                    // of being reported as a duplicate, and its MaterialCode is left as it is.
                    DataTable dt = db.ExecuteTable("SELECT Id FROM Production_Delivery WHERE MaterialCode='" + Sql(materialCode) + "'");
                    if (dt.Rows.Count > 0)
                    {
                        int existingId = Int(dt.Rows[0]["Id"]);
                        string sd2 = string.IsNullOrEmpty(stockDate) ? "NULL" : "'" + Sql(stockDate) + "'";
                        db.ExecuteNonQuery($@"UPDATE Production_Delivery SET 
                            MaterialName=N'{Sql(materialName)}', LineSideStock={lineSideStock}, 
                            StockDate={sd2}, UpdateTime=GETDATE() WHERE Id={existingId}");
                        return Ok(new { success = true, message = "该物料编号已存在，已覆盖更新" });
                    }
                    string sd3 = string.IsNullOrEmpty(stockDate) ? "NULL" : "'" + Sql(stockDate) + "'";
                    // UpdateTime is not in the column list, so a new row gets whatever the table
                    // supplies for it.
                    db.ExecuteNonQuery($@"INSERT INTO Production_Delivery (MaterialCode,MaterialName,LineSideStock,StockDate) 
                        VALUES ('{Sql(materialCode)}',N'{Sql(materialName)}',{lineSideStock},{sd3})");
                    return Ok(new { success = true, message = "新增成功" });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("SaveProductionDelivery异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Deletes every Production_Delivery row whose Id is in the posted Ids array. Ids is bound
        /// to List&lt;int&gt;, so non-integer entries throw and are reported through the catch. The
        /// count in the message is the number of ids sent, not the number of rows removed.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteProductionDelivery([FromBody] JObject obj)
        {
            try
            {
                var ids = obj["Ids"]?.ToObject<List<int>>() ?? new List<int>();
                if (ids.Count == 0) return Ok(new { success = false, message = "请选择要删除的记录" });
                string idList = string.Join(",", ids);
                db.ExecuteNonQuery($"DELETE FROM Production_Delivery WHERE Id IN ({idList})");
                return Ok(new { success = true, message = $"已删除{ids.Count}条记录" });
            }
            catch (Exception ex)
            {
                Logger.Error("DeleteProductionDelivery异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Imports line-side stock from a base64-encoded spreadsheet sent in the JSON body and
        /// upserts each row by material code, as the no-Id branch of SaveProductionDelivery does.
        /// The body is read directly rather than model-bound, and .Result blocks until the read
        /// finishes.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportProductionDelivery()
        {
            try
            {
                string reqBody = this.Request.Content.ReadAsStringAsync().Result;
                JObject jobj = JObject.Parse(reqBody);
                string fileContent = jobj["FileContent"]?.ToString() ?? "";
                string fileName = jobj["FileName"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(fileContent))
                    return Ok(new { success = false, message = "文件内容不能为空" });

                // Invalid base64 makes Convert.FromBase64String throw a FormatException, which the
                // outer catch reports as an import failure.
                byte[] fileBytes = Convert.FromBase64String(fileContent);
                // Only a name ending in .xlsx, in any letter case, goes to ReadXlsxRows. Every
                // other name, including an empty one, is read by ReadXlsXmlRows.
                bool isXlsx = fileName.ToLower().EndsWith(".xlsx");
                List<string[]> rows;
                if (isXlsx)
                    rows = ReadXlsxRows(fileBytes);
                else
                    rows = ReadXlsXmlRows(fileBytes);

                // Row 0 is the header, so at least one data row is needed.
                if (rows.Count < 2)
                    return Ok(new { success = false, message = "数据行不足，请检查模板" });

                string[] header = rows[0];
                // Finds a column whose trimmed header contains the given name, ignoring case, and
                // returns the first such index or -1. A header with extra text around the name
                // still matches, and when two headers both contain it, the leftmost one wins.
                System.Func<string, int> col = delegate(string name) {
                    for (int i = 0; i < header.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(header[i]) && header[i].Trim().IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
                            return i;
                    }
                    return -1;
                };
                int idxMatCode = col("物料编号");
                int idxMatName = col("物料名称");
                int idxLineStock = col("线边仓库存数");
                int idxDate = col("日期");

                // Material code and line-side stock columns are required. Name and date columns
                // are optional and are read as empty when absent.
                if (idxMatCode < 0 || idxLineStock < 0)
                    return Ok(new { success = false, message = "模板列不完整，需包含：物料编号、线边仓库存数" });

                int inserted = 0, updated = 0, failed = 0;
                var errors = new List<string>();

                // Rows are handled one at a time. A row with an empty code is skipped and not
                // counted. A row whose database work throws is counted as failed, with its code
                // and message recorded, and the loop carries on. Rows already written stay written
                // when a later row fails.
                for (int i = 1; i < rows.Count; i++)
                {
                    string[] cells = rows[i];
                    // Indexes out of range, including -1 and positions past the end of a short
                    // row, yield an empty string instead of throwing.
                    System.Func<int, string> cell = (int idx) => (idx >= 0 && idx < cells.Length) ? (cells[idx] ?? "").Trim() : "";
                    string matCode = cell(idxMatCode);
                    if (string.IsNullOrEmpty(matCode)) continue;

                    try
                    {
                        string matName = idxMatName >= 0 ? cell(idxMatName) : "";
                        decimal lineStock = Dec(cell(idxLineStock));
                        string rawDate = idxDate >= 0 ? cell(idxDate) : "";
                        // A date that DateTime.TryParse rejects under the server's current culture
                        // is stored as NULL rather than failing the row; a parsed date is
                        // rewritten as yyyy-MM-dd.
                        string stockDateVal = "NULL";
                        if (!string.IsNullOrEmpty(rawDate))
                        {
                            DateTime dt;
                            if (DateTime.TryParse(rawDate, out dt))
                                stockDateVal = $"'{dt:yyyy-MM-dd}'";
                        }

                        // The lookup uses the trimmed code, the same key SaveProductionDelivery
                        // uses, so importing the same file again updates rows instead of
                        // duplicating them. If one file lists a code twice, the later row
                        // overwrites the earlier one and both count as written.
                        DataTable exist = db.ExecuteTable("SELECT Id FROM Production_Delivery WHERE MaterialCode='" + Sql(matCode) + "'");
                        if (exist.Rows.Count > 0)
                        {
                            int existId = Int(exist.Rows[0]["Id"]);
                            db.ExecuteNonQuery($@"UPDATE Production_Delivery SET 
                                MaterialName=N'{Sql(matName)}', LineSideStock={lineStock}, StockDate={stockDateVal}, UpdateTime=GETDATE() 
                                WHERE Id={existId}");
                            updated++;
                        }
                        else
                        {
                            db.ExecuteNonQuery($@"INSERT INTO Production_Delivery (MaterialCode,MaterialName,LineSideStock,StockDate) 
                                VALUES ('{Sql(matCode)}',N'{Sql(matName)}',{lineStock},{stockDateVal})");
                            inserted++;
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        errors.Add("[" + matCode + "] " + ex.Message);
                    }
                }
                // success is true even when some rows failed. Failed rows are listed in the
                // message, separated by semicolons, and skipped blank-code rows appear in no
                // count.
                return Ok(new { success = true, 
                    message = $"导入完成：新增{inserted}条，覆盖更新{updated}条" + (failed>0 ? $"，失败{failed}条：" + string.Join(";", errors) : ""),
                    inserted = inserted, updated = updated, failed = failed });
            }
            catch (Exception ex)
            {
                Logger.Error("ImportProductionDelivery异常:", ex);
                return Ok(new { success = false, message = "导入失败:" + ex.Message });
            }
        }

        /// <summary>
        /// Builds a one-row sample sheet whose headers match the names the import searches for, so
        /// a filled-in template passes its column check.
        /// </summary>
        [HttpGet]
        public IHttpActionResult DownloadProductionDeliveryTemplate()
        {
            try
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("物料编号");
                dt.Columns.Add("物料名称");
                dt.Columns.Add("线边仓库存数");
                dt.Columns.Add("日期");
                DataRow sample = dt.NewRow();
                sample["物料编号"] = "100401001";
                sample["物料名称"] = "示例物料（导入前请删除本行）";
                sample["线边仓库存数"] = "100";
                sample["日期"] = "2026-08-25";
                dt.Rows.Add(sample);

                // The workbook is produced as Excel 2003 XML with an .xls name. This is the format
                // the non-xlsx branch of the import is paired with.
                byte[] bytes = ExcelHelper.ExportXlsXml(dt, "生产交付导入模板");
                return ExcelHelper.DownloadResult(bytes, "生产交付导入模板.xls");
            }
            catch (Exception ex)
            {
                Logger.Error("DownloadProductionDeliveryTemplate异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Exports every matching record without paging, using the list's keyword and date filters
        /// but no id filter, under the same four headers as the import template.
        /// </summary>
        [HttpGet]
        public IHttpActionResult ExportProductionDeliveryExcel(
            string keyword = "",
            string dateStart = "",
            string dateEnd = "")
        {
            try
            {
                string where = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(keyword))
                    where += " AND (MaterialCode LIKE '%" + Sql(keyword) + "%' OR MaterialName LIKE N'%" + Sql(keyword) + "%') ";
                if (!string.IsNullOrEmpty(dateStart))
                    where += " AND StockDate>='" + Sql(dateStart) + "' ";
                if (!string.IsNullOrEmpty(dateEnd))
                    where += " AND StockDate<='" + Sql(dateEnd) + "' ";

                DataTable dt = db.ExecuteTable($@"
                    SELECT MaterialCode, MaterialName, LineSideStock, StockDate
                    FROM Production_Delivery {where}
                    ORDER BY MaterialCode");

                DataTable exportDT = new DataTable();
                exportDT.Columns.Add("物料编号");
                exportDT.Columns.Add("物料名称");
                exportDT.Columns.Add("线边仓库存数");
                exportDT.Columns.Add("日期");
                foreach (DataRow dr in dt.Rows)
                {
                    exportDT.Rows.Add(new object[] {
                        dr["MaterialCode"].ToStringEx(), dr["MaterialName"].ToStringEx(),
                        NumStr(dr["LineSideStock"]), DateStr(dr["StockDate"])
                    });
                }

                byte[] bytes = ExcelHelper.ExportXlsXml(exportDT, "生产交付");
                // The file name carries the server's current date as yyyyMMdd.
                return ExcelHelper.DownloadResult(bytes, "生产交付_" + DateTime.Now.ToString("yyyyMMdd") + ".xls");
            }
            catch (Exception ex)
            {
                Logger.Error("ExportProductionDeliveryExcel异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region 到货计划

        /// <summary>
        /// Adds or edits one arrival batch for a delivery and then recalculates that delivery's
        /// arrival date, stop date and risk, in that order. Id &gt; 0 updates that plan row;
        /// otherwise a new plan is inserted under DeliveryId.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveArrivalPlan([FromBody] JObject obj)
        {
            try
            {
                int deliveryId = obj["DeliveryId"].ToStringEx().ToInt();
                int id = obj["Id"].ToStringEx().ToInt();
                int batchNo = obj["BatchNo"].ToStringEx().ToInt();
                string expectedDate = obj["ExpectedArrivalDate"]?.ToString() ?? "";
                string actualDate = obj["ActualArrivalDate"]?.ToString() ?? "";
                decimal qty = Dec(obj["ArrivalQty"]);
                // A missing Status defaults to "待发货".
                string status = obj["Status"]?.ToString() ?? "待发货";
                if (deliveryId <= 0) return Ok(new { success = false, message = "交付ID无效" });

                // Empty dates become SQL NULL, so clearing a date in the form clears it in the
                // table.
                string expDate = string.IsNullOrEmpty(expectedDate) ? "NULL" : "'" + Sql(expectedDate) + "'";
                string actDate = string.IsNullOrEmpty(actualDate) ? "NULL" : "'" + Sql(actualDate) + "'";

                if (id > 0)
                {
                    db.ExecuteNonQuery($@"UPDATE Arrival_Plan SET 
                        BatchNo={batchNo}, ExpectedArrivalDate={expDate}, ActualArrivalDate={actDate}, 
                        ArrivalQty={qty}, Status=N'{Sql(status)}', UpdateTime=GETDATE() WHERE Id={id}");
                }
                else
                {
                    // A new batch defaults to one more than the highest existing batch number for
                    // this delivery: batches 1 and 2 give 3, and a delivery with no plans gives 1
                    // through ISNULL. A positive BatchNo in the request is kept as sent.
                    DataTable nextDT = db.ExecuteTable($"SELECT ISNULL(MAX(BatchNo),0)+1 AS NextNo FROM Arrival_Plan WHERE DeliveryId={deliveryId}");
                    int nextBatch = Int(nextDT.Rows[0]["NextNo"]);
                    if (batchNo <= 0) batchNo = nextBatch;
                    db.ExecuteNonQuery($@"INSERT INTO Arrival_Plan (DeliveryId,BatchNo,ExpectedArrivalDate,ActualArrivalDate,ArrivalQty,Status) 
                        VALUES ({deliveryId},{batchNo},{expDate},{actDate},{qty},N'{Sql(status)}')");
                }

                // These run after the plan is written and act on the delivery, not the plan, so
                // the delivery's dates and risk take this batch into account.
                UpdateDeliveryArrivalDate(deliveryId);
                RecalcDeliveryStopDate(deliveryId);
                RecalcDeliveryRiskOnly(deliveryId);
                return Ok(new { success = true, message = "保存成功" });
            }
            catch (Exception ex)
            {
                Logger.Error("SaveArrivalPlan异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        #endregion
    }
}
