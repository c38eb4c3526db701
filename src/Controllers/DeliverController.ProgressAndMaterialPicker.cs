/*
 * Serves two read-only lookup endpoints for the delivery controller. The first is a paged,
 * filterable query over the material table that also reports each material's BOM information. The
 * second returns a bundle of distinct dropdown values drawn from the BOM, delivery and schedule
 * tables. Both build SQL text, run it through the db field, and map each row into an anonymous
 * object. On any exception they log it and still return HTTP 200 with success=false and the
 * exception message. The partial class also declares a progress record type and two static
 * concurrent maps keyed by an int id, which every instance of the controller shares.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Web.Http;
using log4net;
using NorvoRo.Common;

namespace NorvoRo.Controllers
{
    /// <summary>
    /// 发货单管理相关的WebApi接口
    /// </summary>
    public partial class DeliverController : ApiController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeliverController));
        /// <summary>
        /// One helper per controller instance; Web API creates a controller for each request, so
        /// each request works through its own helper object.
        /// </summary>
        private DBHelpe db = new DBHelpe();

        /// <summary>
        /// 进度管理器：记录每个排产计划重算的进度
        /// key=ScheduleId，value=RecalcProgress
        /// </summary>
        private class RecalcProgress
        {
            public int ScheduleId { get; set; }
            public int Percent { get; set; }
            public string Stage { get; set; }
            public string Status { get; set; }
            public string Message { get; set; }
            public DateTime StartTime { get; set; }
        }

        /// <summary>
        /// Static, so entries outlive the request that wrote them and are visible to every request
        /// in the app domain; ConcurrentDictionary allows concurrent requests to read and write
        /// without extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<int, RecalcProgress> RecalcProgressMap = new ConcurrentDictionary<int, RecalcProgress>();
        private static readonly ConcurrentDictionary<int, RecalcProgress> DeliveryCalcMap = new ConcurrentDictionary<int, RecalcProgress>();

        /// <summary>
        /// 获取金蝶系统的物料档案（提供给前端BOM新建等模块使用）
        /// 带服务端分页，支持多种筛选条件
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetKingdeeMaterials(string codeOp = "包含", string codeVal = "",
            string nameOp = "包含", string nameVal = "", string specOp = "", string specVal = "",
            string category = "", int page = 1, int pageSize = 2000)
        {
            try
            {
                // Builds one " AND ..." fragment for a column, operator and value, or returns ""
                // so an unset filter leaves the WHERE clause unchanged; for example ("M.FNAME",
                // "开始于", value) yields a LIKE on the value followed by %.
                Func<string, string, string, string> makeWhere = (col, op, val) =>
                {
                    // The empty-value shortcut is skipped only for 为空 and 不为空, which test the
                    // column itself; specOp defaults to "", so a spec value sent without an
                    // operator falls through to the default branch.
                    if (string.IsNullOrEmpty(val) && op != "为空" && op != "不为空") return "";   // 为空/不为空不需要值
                    string v = Sql(val);
                    switch (op)
                    {
                        case "包含":
                            return " AND " + col + " LIKE N'%" + v + "%' ";
                        case "不包含":
                            return " AND " + col + " NOT LIKE N'%" + v + "%' ";
                        case "等于":
                            return " AND " + col + " = N'" + v + "' ";
                        case "不等于":
                            return " AND " + col + " <> N'" + v + "' ";
                        case "开始于":
                            return " AND " + col + " LIKE N'" + v + "%' ";
                        case "结束于":
                            return " AND " + col + " LIKE N'%" + v + "' ";
                        case "为空":
                            return " AND (" + col + " IS NULL OR " + col + "='') ";
                        case "不为空":
                            return " AND (" + col + " IS NOT NULL AND " + col + "<>'') ";
                        // Any unrecognised operator string behaves like 包含 (contains).
                        default:
                            return " AND " + col + " LIKE N'%" + v + "%' ";
                    }
                };

                string where = " WHERE M.FDELETED=0 AND M.FNUMBER<>'' and FCOMPANYID = 986610 ";
                where += makeWhere("M.FNUMBER", codeOp, codeVal);
                where += makeWhere("M.FNAME", nameOp, nameVal);
                where += makeWhere("M.FSPECIFICATION", specOp, specVal);
                // Category is matched by name substring through EXISTS rather than a join, so a
                // material still appears at most once.
                if (!string.IsNullOrEmpty(category))
                    where += " AND EXISTS(SELECT 1 FROM T_BD_MATERIAL_CATEGORY C WHERE C.FINTERID=M.FCATEGORYID AND C.FNAME LIKE N'%" + Sql(category) + "%') ";

                // Clamps paging: page below 1 becomes 1, pageSize below 1 becomes 2000 and above
                // 5000 becomes 5000; for example pageSize=0 gives 2000.
                if (page < 1) page = 1;
                if (pageSize < 1) pageSize = 2000;
                if (pageSize > 5000) pageSize = 5000;

                // 总数查询
                DataTable countTable = db.ExecuteTable("SELECT COUNT(*) AS CNT FROM T_BD_MATERIAL M " + where);
                // The count uses the same WHERE text, so total is the size of the whole filtered
                // set, independent of which page is fetched.
                int totalCount = Int(countTable.Rows[0]["CNT"]);

                // Rows to skip; page 3 with pageSize 2000 gives offset 4000.
                int offset = (page - 1) * pageSize;
                // OFFSET/FETCH requires ORDER BY, and ordering by code keeps pages stable between
                // calls; BomVersion is the lowest non-deleted BOM bill number, BomCount the number
                // of such BOMs.
                DataTable dt = db.ExecuteTable($@"
                    SELECT M.FNUMBER, M.FNAME, M.FSPECIFICATION,
                           (SELECT TOP 1 FBILLNO FROM T_BD_BOM WHERE FMATERIALID=M.FINTERID AND FDELETED=0 ORDER BY FBILLNO) AS BomVersion,
                           (SELECT COUNT(*) FROM T_BD_BOM WHERE FMATERIALID=M.FINTERID AND FDELETED=0) AS BomCount
                    FROM T_BD_MATERIAL M
                    {where}
                    ORDER BY M.FNUMBER
                    OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY");

                var result = new List<object>();
                foreach (DataRow row in dt.Rows)
                {
                    // category is always sent as an empty string here; hasBom is derived from
                    // BomCount being above zero.
                    result.Add(new
                    {
                        code = row["FNUMBER"].ToStringEx(),
                        name = row["FNAME"].ToStringEx(),
                        spec = row["FSPECIFICATION"].ToStringEx(),
                        category = "",
                        bomVersion = row["BomVersion"].ToStringEx(),
                        hasBom = Int(row["BomCount"]) > 0
                    });
                }

                // Returns the clamped page and pageSize, so the client sees the values actually
                // applied.
                return Ok(new { success = true, data = result, total = totalCount, page = page, pageSize = pageSize });
            }
            catch (Exception ex)
            {
                Logger.Error("GetKingdeeMaterials异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 获取下拉框选项（产品编码、BOM版本、供应商、采购员）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetOptions()
        {
            try
            {
                // 产品编码
                var productCodes = new List<object>();
                // Five independent queries, each returning distinct values in sorted order.
                DataTable dt1 = db.ExecuteTable("SELECT DISTINCT ProductCode FROM Product_BOM_Master ORDER BY ProductCode");
                foreach (DataRow row in dt1.Rows) productCodes.Add(row[0].ToStringEx());

                // BOM版本
                var bomVersions = new List<object>();
                DataTable dt2 = db.ExecuteTable("SELECT DISTINCT BOMVersion FROM Product_BOM_Master ORDER BY BOMVersion");
                foreach (DataRow row in dt2.Rows) bomVersions.Add(row[0].ToStringEx());

                // 供应商
                var suppliers = new List<object>();
                // The <>'' test also drops NULL suppliers, since a comparison with NULL is not
                // true in SQL.
                DataTable dt3 = db.ExecuteTable("SELECT DISTINCT Supplier FROM Material_Delivery WHERE Supplier<>'' ORDER BY Supplier");
                foreach (DataRow row in dt3.Rows) suppliers.Add(row[0].ToStringEx());

                // 采购员
                var purchasers = new List<object>();
                DataTable dt4 = db.ExecuteTable("SELECT DISTINCT Purchaser FROM Material_Delivery WHERE Purchaser<>'' ORDER BY Purchaser");
                foreach (DataRow row in dt4.Rows) purchasers.Add(row[0].ToStringEx());

                // 排产计划产品类型（排产产品类型与交付产品类型相匹配）
                var productTypes = new List<object>();
                // ISNULL folds NULL into '' so that both NULL and empty product types are
                // excluded.
                DataTable dt5 = db.ExecuteTable("SELECT DISTINCT ProductType FROM Production_Schedule WHERE ISNULL(ProductType,N'')<>'' ORDER BY ProductType");
                foreach (DataRow row in dt5.Rows) productTypes.Add(row[0].ToStringEx());

                // The anonymous property names become the JSON keys the client reads.
                return Ok(new { success = true, data = new { productCodes, bomVersions, suppliers, purchasers, productTypes } });
            }
            catch (Exception ex)
            {
                Logger.Error("GetOptions异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }
    }
}
