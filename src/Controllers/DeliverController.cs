/*
 * Part of a Web API controller that keeps product BOM master rows and their expanded detail rows,
 * and lists production schedules. Small helpers turn loosely typed DataRow and JSON values into
 * strings and numbers, and escape text that is placed inside SQL literals. ExpandBom hands off to
 * EnsureProductRegistered, which runs the following inside one transaction holding an exclusive
 * app lock: look up the product and an approved BOM in the T_BD_MATERIAL and T_BD_BOM tables,
 * register the master row, delete old detail rows, walk the BOM tree through RecursiveExpand into
 * an in-memory list, and write that list with InsertBomDetail. Every public endpoint answers with
 * Ok and a success flag, including when it fails; caught exceptions are logged and their message
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using System.Web.Http;
using NorvoRo.Common;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorvoRo.Controllers
{
    public partial class DeliverController : ApiController
    {
        private const int DeliveryCalcKey = 0;
        private const int InBatchSize = 1000;

        // ═══════════════════════════════════════════
        // 工具方法 - 防SQL注入 & 类型容错
        // ═══════════════════════════════════════════

        /// <summary>
        /// SQL字符串转义 — 主防线，先转换全角单引号为ASCII，再转义单引号
        /// </summary>
        private string Sql(string s)
        {
            // Null or empty input gives an empty string, so a caller that wraps the result in
            // quotes produces an empty literal rather than failing.
            if (string.IsNullOrEmpty(s)) return "";
            // 全角单引号 → ASCII，防止输入法绕过
            s = s.Replace("＇", "'").Replace("‘", "'").Replace("’", "'");
            // 半角单引号转义
            s = s.Replace("'", "''");
            return s;
        }

        /// <summary>
        /// Null and DBNull both become "", and any other value becomes its ToString() text.
        /// </summary>
        private string Str(object o)
        {
            return (o != null && o != DBNull.Value) ? o.ToString() : "";
        }

        /// <summary>
        /// Null, DBNull and any text that decimal.TryParse rejects all become 0m, so a caller
        /// cannot tell a bad value from a real zero. Parsing goes through ToString(), so it follows
        /// the current culture.
        /// </summary>
        private decimal Dec(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;
            decimal d;
            return decimal.TryParse(o.ToString(), out d) ? d : 0m;
        }

        /// <summary>
        /// Works like Dec, but text with a fraction such as "12.5" fails int.TryParse and becomes
        /// 0.
        /// </summary>
        private int Int(object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            int i;
            return int.TryParse(o.ToString(), out i) ? i : 0;
        }

        /// <summary>取 DateTime 对象的日期部分（yyyy-MM-dd），避免 ToString() 带时间</summary>
        private string DateStr(object o)
        {
            // Null and DBNull give "", so an empty plan date shows as blank.
            if (o == null || o == DBNull.Value) return "";
            // A real DateTime is formatted as a date with no time part.
            if (o is DateTime dt) return dt.ToString("yyyy-MM-dd");
            string s = o.ToString();
            // For other values, the text is cut at the first space only when that space comes
            // after position 0; text with no space, or text that starts with a space, comes back
            // whole.
            int sp = s.IndexOf(' ');
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        /// <summary>整数/小数展示优化：整数不带.00，保留2位小数</summary>
        private string NumStr(object o)
        {
            // The value goes through Dec, so null, DBNull and text that cannot be parsed all show
            // as "0".
            decimal d = Dec(o);
            // A whole value drops its decimals: 3.00m gives "3". The (int) cast throws
            // OverflowException for a value outside the int range, and the calling endpoint's
            // catch then receives that exception.
            if (d == (int)d) return ((int)d).ToString();
            // A fractional value keeps at most two decimals with no trailing zeros: 2.50m gives
            // "2.5".
            return d.ToString("0.##");
        }

        // ═══════════════════════════════════════════
        // 风险等级排序辅助
        // ═══════════════════════════════════════════

        private int RiskOrder(string risk)
        {
            // Gives a sort key: "断线" sorts first as 0, "预警" is 1, "安全" is 2, and any other text,
            // including null, is 3 and sorts last.
            switch (risk)
            {
                case "断线": return 0;
                case "预警": return 1;
                case "安全": return 2;
                default: return 3;
            }
        }

        // ═══════════════════════════════════════════
        // BOM管理 - 一级产品BOM
        // ═══════════════════════════════════════════

        /// <summary>
        /// BOM列表查询
        /// GET: /WebAPI/Deliver/GetBomMasterList
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBomMasterList(string keyword = "", int status = -1, int page = 1, int pageSize = 20)
        {
            try
            {
                // "1=1" lets each optional filter be appended with a plain AND. The default status
                // of -1 adds no status filter.
                string where = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(keyword))
                    where += " AND (ProductCode LIKE '%" + Sql(keyword) + "%' OR ProductName LIKE N'%" + Sql(keyword) + "%') ";
                if (status >= 0)
                    where += string.Format(" AND Status = {0} ", status);

                // The count uses the same WHERE text as the page query, so total is the size of
                // the whole filtered set, not of one page.
                DataTable countDt = db.ExecuteTable("SELECT COUNT(*) AS CNT FROM Product_BOM_Master " + where);
                // COUNT(*) always returns exactly one row, so Rows[0] is present.
                int total = Int(countDt.Rows[0]["CNT"]);

                // Out-of-range paging is clamped instead of rejected: page 3 with pageSize 20
                // gives offset 40, which returns rows 41–60.
                if (page < 1) page = 1;
                if (pageSize < 1) pageSize = 20;
                int offset = (page - 1) * pageSize;

                // OFFSET/FETCH needs an ORDER BY, and ProductCode gives the pages their order.
                DataTable dt = db.ExecuteTable(string.Format(
                    "SELECT * FROM Product_BOM_Master {0} ORDER BY ProductCode OFFSET {1} ROWS FETCH NEXT {2} ROWS ONLY",
                    where, offset, pageSize));

                var rows = new List<Dictionary<string, object>>();
                foreach (DataRow r in dt.Rows)
                {
                    rows.Add(new Dictionary<string, object>
                    {
                        { "Id", r["Id"].ToStringEx() },
                        { "ProductCode", r["ProductCode"].ToStringEx() },
                        { "BOMVersion", r["BOMVersion"].ToStringEx() },
                        { "ProductName", r["ProductName"].ToStringEx() },
                        { "Status", r["Status"].ToStringEx() }
                    });
                }

                // The client works out the page count from total and pageSize.
                return Ok(new { success = true, data = rows, total = total, page = page, pageSize = pageSize });
            }
            catch (Exception ex)
            {
                Logger.Error("GetBomMasterList异常:", ex);
                // Failures still return HTTP 200 and are marked only by success=false.
                return Ok(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// 保存BOM（新增/编辑）
        /// POST: /WebAPI/Deliver/SaveBomMaster
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveBomMaster([FromBody] JObject obj)
        {
            try
            {
                // An Id greater than 0 selects the edit branch; any other value inserts a new
                // master row.
                int id = obj["Id"].ToStringEx().ToInt();
                string productCode = obj["ProductCode"]?.ToString() ?? "";
                string bomVersion = obj["BOMVersion"]?.ToString() ?? "";
                string productName = obj["ProductName"]?.ToString() ?? "";
                int status = obj["Status"].ToStringEx().ToInt();
                // A parsed status of 0 becomes 1 only when the Status text is empty, so a missing
                // status defaults to 1 and an explicit "0" stays 0.
                if (status == 0 && obj["Status"].ToStringEx() == "") status = 1;

                // The product name may be empty; only the code and the version are required.
                if (string.IsNullOrEmpty(productCode) || string.IsNullOrEmpty(bomVersion))
                    return Ok(new { success = false, msg = "产品编码和BOM版本不能为空" });

                if (id > 0)
                {
                    // The duplicate check leaves out the row's own Id, so saving a row with its
                    // code and version unchanged does not count as a clash.
                    DataTable dup = db.ExecuteTable("SELECT Id FROM Product_BOM_Master WHERE ProductCode=@ProductCode AND BOMVersion=@BOMVersion AND Id<>@Id", CommandType.Text,
                        new SqlParameter("@ProductCode", productCode), new SqlParameter("@BOMVersion", bomVersion), new SqlParameter("@Id", id));
                    // The check compares against other rows only, so two rows with the same code
                    // and version cannot arise through an edit.
                    if (dup.Rows.Count > 0)
                        return Ok(new { success = false, msg = "该产品编码+BOM版本已存在" });

                    // 产品编码或BOM版本变更时删除旧编码+版本下的明细（同删除BOM），新编码+版本的明细由BOM展开生成
                    db.ExecuteNonQuery(@"DELETE FROM Product_BOM_Detail WHERE EXISTS (SELECT 1 FROM Product_BOM_Master M WHERE M.Id=@Id
                        AND M.ProductCode=Product_BOM_Detail.ProductCode AND M.BOMVersion=Product_BOM_Detail.BOMVersion
                        AND (M.ProductCode<>@ProductCode OR M.BOMVersion<>@BOMVersion))",
                        new SqlParameter("@Id", id), new SqlParameter("@ProductCode", productCode), new SqlParameter("@BOMVersion", bomVersion));
                    // The detail delete above runs while the master row still holds the old code
                    // and version, which lets its EXISTS join find the old pair. If this UPDATE
                    // ran first, the join would match nothing and the old detail rows would
                    // remain.
                    db.ExecuteNonQuery(string.Format(@"UPDATE Product_BOM_Master SET 
                        ProductCode='{0}', BOMVersion='{1}', 
                        ProductName=N'{2}', Status={3}, UpdateTime=GETDATE() WHERE Id={4}",
                        Sql(productCode), Sql(bomVersion), Sql(productName), status, id));
                }
                else
                {
                    // On insert the pair must not exist at all, because no Id is there to leave
                    // out.
                    DataTable exist = db.ExecuteTable("SELECT Id FROM Product_BOM_Master WHERE ProductCode='" + Sql(productCode) + "' AND BOMVersion='" + Sql(bomVersion) + "'");
                    if (exist.Rows.Count > 0)
                        return Ok(new { success = false, msg = "该产品编码+BOM版本已存在" });

                    // A new master row starts with no detail rows.
                    db.ExecuteNonQuery(string.Format(@"INSERT INTO Product_BOM_Master (ProductCode,BOMVersion,ProductName,Status) 
                        VALUES ('{0}','{1}',N'{2}',{3})",
                        Sql(productCode), Sql(bomVersion), Sql(productName), status));
                }
                return Ok(new { success = true, msg = "保存成功" });
            }
            catch (Exception ex)
            {
                Logger.Error("SaveBomMaster异常:", ex);
                return Ok(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// 删除BOM
        /// POST: /WebAPI/Deliver/DeleteBomMaster
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteBomMaster([FromBody] JObject obj)
        {
            try
            {
                // An Id that matches no master row returns the not-found message, and nothing is
                // deleted.
                int id = obj["Id"].ToStringEx().ToInt();
                // 先获取productCode和bomVersion用于删除明细
                DataTable dt = db.ExecuteTable(string.Format(
                    "SELECT ProductCode, BOMVersion FROM Product_BOM_Master WHERE Id={0}", id));
                if (dt.Rows.Count == 0)
                    return Ok(new { success = false, msg = "记录不存在" });

                // Detail rows are keyed by code and version rather than by master Id, so both
                // values are read before the master row is deleted.
                var row = dt.Rows[0];
                string productCode = row["ProductCode"].ToStringEx();
                string bomVersion = row["BOMVersion"].ToStringEx();

                // 删除主表
                db.ExecuteNonQuery(string.Format("DELETE FROM Product_BOM_Master WHERE Id={0}", id));
                // 删除明细
                db.ExecuteNonQuery("DELETE FROM Product_BOM_Detail WHERE ProductCode='" + Sql(productCode) + "' AND BOMVersion='" + Sql(bomVersion) + "'");

                // The detail delete removes every row with this code and version, including rows
                // flagged virtual.
                return Ok(new { success = true, msg = "删除成功" });
            }
            catch (Exception ex)
            {
                Logger.Error("DeleteBomMaster异常:", ex);
                return Ok(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// BOM明细列表查询
        /// GET: /WebAPI/Deliver/GetBomDetail
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetBomDetail(string productCode, string bomVersion = "")
        {
            try
            {
                // Rows with IsVirtual=1 are hidden, and ISNULL counts a NULL flag as non-virtual.
                // A null productCode escapes to "" and so matches only an empty code.
                string where = " WHERE ProductCode='" + Sql(productCode) + "' AND ISNULL(IsVirtual,0)=0 ";
                // With no version, rows from every version of the product come back mixed
                // together.
                if (!string.IsNullOrEmpty(bomVersion))
                    where += " AND BOMVersion='" + Sql(bomVersion) + "' ";

                // Ordering by Level and then by parent groups the tree one depth at a time.
                DataTable dt = db.ExecuteTable(string.Format(
                    "SELECT * FROM Product_BOM_Detail {0} ORDER BY Level, ParentMaterialId, ChildMaterialId",
                    where));

                var rows = new List<Dictionary<string, object>>();
                foreach (DataRow r in dt.Rows)
                {
                    rows.Add(new Dictionary<string, object>
                    {
                        { "Id", r["Id"].ToStringEx() },
                        { "ProductCode", r["ProductCode"].ToStringEx() },
                        { "BOMVersion", r["BOMVersion"].ToStringEx() },
                        { "ParentMaterialId", r["ParentMaterialId"].ToStringEx() },
                        { "ChildMaterialId", r["ChildMaterialId"].ToStringEx() },
                        { "UsageQty", NumStr(r["UsageQty"]) },
                        { "Level", r["Level"].ToStringEx() },
                        { "MaterialName", r["MaterialName"].ToStringEx() },
                        { "Spec", r["Spec"].ToStringEx() },
                        { "Unit", r["Unit"].ToStringEx() }
                    });
                }

                // No paging is applied here, so total is simply the number of rows returned.
                return Ok(new { success = true, data = rows, total = rows.Count });
            }
            catch (Exception ex)
            {
                Logger.Error("GetBomDetail异常:", ex);
                return Ok(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// BOM展开 — 按产品编码递归展开子物料（先删后插）
        /// POST: /WebAPI/Deliver/ExpandBom
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExpandBom([FromBody] JObject obj)
        {
            try
            {
                // BOMVersion is optional; left empty, the newest approved BOM found for the
                // product is used.
                string productCode = obj["ProductCode"]?.ToString() ?? "";
                string bomVersion = obj["BOMVersion"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(productCode))
                    return Ok(new { success = false, msg = "产品编码不能为空" });

                string msg;
                // bomVersion is passed by ref so the resolved version comes back to this method; a
                // negative result means failure, with the reason in msg.
                int added = EnsureProductRegistered(productCode, ref bomVersion, out msg);
                if (added < 0) return Ok(new { success = false, msg = msg });

                // count is the number of detail rows actually inserted, and bomVersion echoes the
                // version that was used.
                return Ok(new { success = true, msg = string.Format("BOM展开成功，共{0}条子物料明细", added), count = added, bomVersion = bomVersion });
            }
            catch (Exception ex)
            {
                Logger.Error("ExpandBom异常:", ex);
                return Ok(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// 确保 BOM 已在 Product_BOM_Master 中登记，已登记无明细时补展开
        /// 所有操作包在一个 SQL 事务 + applock 中，杜绝并发脏读
        /// bomVersion 为空时带回实际展开的金蝶BOM版本
        /// </summary>
        private int EnsureProductRegistered(string productCode, ref string bomVersion, out string msg, RecalcProgress p = null)
        {
            // msg stays empty on success, and a failure return is always -1.
            msg = "";
            if (string.IsNullOrEmpty(productCode)) { msg = "产品编码不能为空"; return -1; }

            // SQL Server 最顶层事务，整体原子：查金蝶→更新master→清旧明细→展开→插明细
            db.BeginTransaction();
            try
            {
                // Taken inside the transaction, the app lock is owned by that transaction under
                // SQL Server's default, so a rollback or commit also releases it.
                string lockRes = "BOMExpand_" + productCode + "_" + bomVersion;
                // @LockTimeout=-1：等到锁释放为止，不在超时后无锁继续展开
                db.ExecuteNonQuery("EXEC sp_getapplock @Resource='" + Sql(lockRes) + "', @LockMode='Exclusive', @LockTimeout=-1");

                // The product must exist as a non-deleted material under the fixed company id used
                // in this file.
                DataTable matDt = db.ExecuteTable(@"
                    SELECT TOP 1 FINTERID, FNUMBER, FNAME FROM T_BD_MATERIAL 
                    WHERE FNUMBER='" + Sql(productCode) + @"' AND FDELETED=0 AND FCOMPANYID=986610");
                // An unknown product is checked before anything is written, so the rollback only
                // releases the lock and ends the transaction.
                if (matDt.Rows.Count == 0)
                {
                    // 回滚事务（清理master是多余的——主数据不存在就不展开）
                    db.ExecuteNonQuery("EXEC sp_releaseapplock @Resource='" + Sql(lockRes) + "'");
                    db.RollbackTransaction();
                    msg = "未在物料主数据[T_BD_MATERIAL]中找到产品编码[" + productCode + "]，请确认产品编码是否正确";
                    return -1;
                }

                // The ERP material name becomes the ProductName of a newly registered master row.
                string productName = matDt.Rows[0]["FNAME"].ToStringEx();

                // The query picks the most recently checked BOM with FSTATUS=40 and a check date,
                // breaking ties with the higher FINTERID. When bomVersion is empty, the '' = ''
                // test is true, so any bill number qualifies; otherwise the bill number must equal
                // the version.
                DataTable bomDt = db.ExecuteTable(@"
                    SELECT TOP 1 FINTERID, FBILLNO FROM T_BD_BOM 
                    WHERE FMATERIALID='" + Sql(matDt.Rows[0]["FINTERID"].ToStringEx()) + @"' AND FDELETED=0 
                      AND FSTATUS=40 AND FCHECKDATE IS NOT NULL
                      AND (FBILLNO='" + Sql(bomVersion) + @"' OR '" + Sql(bomVersion) + @"'='')
                    ORDER BY FCHECKDATE DESC, FINTERID DESC");
                // This company id is passed down so that child lookups use the same company filter
                // as the root lookup.
                string baseCompanyId = "986610";
                if (bomDt.Rows.Count == 0)
                {
                    // 回滚事务（清理master是多余的——无已审核BOM就不展开）
                    db.ExecuteNonQuery("EXEC sp_releaseapplock @Resource='" + Sql(lockRes) + "'");
                    db.RollbackTransaction();
                    msg = "未在金蝶BOM表中找到产品[" + productCode + "]的BOM，请确认该产品已建立BOM";
                    return -1;
                }

                // The chosen bill number becomes the version when none was given, and the ref
                // parameter carries it back to ExpandBom.
                string erpBomVer = bomDt.Rows[0]["FBILLNO"].ToStringEx();
                if (string.IsNullOrEmpty(bomVersion)) bomVersion = erpBomVer;

                // 注册主数据（先执行，保证后续操作不影响 master 数据）
                DataTable existDt = db.ExecuteTable("SELECT Id FROM Product_BOM_Master WHERE ProductCode='" + Sql(productCode) + "' AND BOMVersion='" + Sql(bomVersion) + "'");
                if (existDt.Rows.Count == 0)
                {
                    db.ExecuteNonQuery(@"INSERT INTO Product_BOM_Master (ProductCode,BOMVersion,ProductName,Status) 
                        VALUES ('" + Sql(productCode) + "','" + Sql(bomVersion) + "',N'" + Sql(productName) + "',1)");
                }

                // 删旧明细
                db.ExecuteNonQuery("DELETE FROM Product_BOM_Detail WHERE ProductCode='" + Sql(productCode) + "' AND (BOMVersion='' OR BOMVersion='" + Sql(bomVersion) + "')");

                // 递归展开并插入
                var rows = new List<Dictionary<string, object>>();
                // expanded is shared by reference across the recursion and only feeds the progress
                // text and percent.
                int expanded = 0;
                // The root call passes the product as its own parent at level 1 with a path usage
                // of 1 and an empty ancestor list, and forces the BOM chosen above so the walk
                // starts from exactly that bill.
                RecursiveExpand(productCode, bomVersion, productCode, "", 1, 1m, rows, new List<string>(), baseCompanyId, ref expanded, p,
                    bomDt.Rows[0]["FINTERID"].ToStringEx());
                // InsertBomDetail rethrows on the first failed row, and the catch below then rolls
                // back the master insert, the delete and every row already inserted.
                int added = InsertBomDetail(productCode, bomVersion, rows);

                // The lock is released explicitly before the commit.
                db.ExecuteNonQuery("EXEC sp_releaseapplock @Resource='" + Sql(lockRes) + "'");
                db.CommitTransaction();
                return added;
            }
            catch (Exception ex)
            {
                // The product and version are logged before the rollback, and the exception is
                // rethrown so ExpandBom's catch turns it into an error message.
                Logger.Error("EnsureProductRegistered展开BOM异常: " + productCode + "/" + bomVersion, ex);
                db.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// 确保Product_BOM_Master中已有该BOM记录
        /// </summary>
        private void EnsureBomMasterRegistered(string productCode, string bomVersion)
        {
            // Does nothing when either value is empty. Unlike EnsureProductRegistered, it opens no
            // transaction, takes no lock and writes no detail rows.
            if (string.IsNullOrEmpty(productCode) || string.IsNullOrEmpty(bomVersion)) return;

            DataTable dt = db.ExecuteTable(@"SELECT Id FROM Product_BOM_Master WHERE ProductCode='" + Sql(productCode) + "' AND BOMVersion='" + Sql(bomVersion) + "'");
            if (dt.Rows.Count == 0)
            {
                // The name falls back to the product code when the material is not found.
                string productName = productCode;
                DataTable nameDt = db.ExecuteTable(
                    "SELECT TOP 1 FNAME FROM T_BD_MATERIAL WHERE FNUMBER='" + Sql(productCode) + "' AND FDELETED=0 AND FCOMPANYID = 986610");
                if (nameDt.Rows.Count > 0) productName = nameDt.Rows[0]["FNAME"].ToStringEx();

                db.ExecuteNonQuery(@"INSERT INTO Product_BOM_Master (ProductCode,BOMVersion,ProductName,Status) 
                    VALUES ('" + Sql(productCode) + "','" + Sql(bomVersion) + "',N'" + Sql(productName) + "',1)");
            }
        }

        /// <summary>
        /// 递归展开BOM子物料
        /// </summary>
        /// <param name="forcedBomInterid">预查好的BOM FINTERID（非null时跳过重新查询，杜绝并发脏读）</param>
        private void RecursiveExpand(string productCode, string bomVersion,
            string parentCode, string parentName, int level, decimal pathUsage,
            List<Dictionary<string, object>> result, List<string> pathMaterials,
            string baseCompanyId, ref int expandedCount, RecalcProgress p = null,
            string forcedBomInterid = null)
        {
            // A forced BOM id skips both lookups below; the root call and children with a
            // non-empty FBOMID pass one.
            string bomInterid;
            if (!string.IsNullOrEmpty(forcedBomInterid))
            {
                bomInterid = forcedBomInterid;
            }
            else
            {
                // 获取物料FINTERID（父物料对应的实际料号ID）
                DataTable matDt = db.ExecuteTable(@"
                    SELECT TOP 1 FINTERID FROM T_BD_MATERIAL 
                    WHERE FNUMBER='" + Sql(parentCode) + "' AND FCOMPANYID='" + Sql(baseCompanyId) + "' AND FDELETED=0");
                // An unknown parent material ends this branch silently and adds no rows.
                if (matDt.Rows.Count == 0) return;
                string matInterid = matDt.Rows[0]["FINTERID"].ToStringEx();

                // 获取已审核的BOM主单
                DataTable bomDt = db.ExecuteTable(@"
                    SELECT TOP 1 FINTERID FROM T_BD_BOM 
                    WHERE FMATERIALID='" + Sql(matInterid) + @"' AND FDELETED=0 
                      AND FSTATUS=40 AND FCHECKDATE IS NOT NULL
                    ORDER BY FCHECKDATE DESC, FINTERID DESC");
                // A parent with no approved BOM is a leaf, so this branch ends with nothing added.
                if (bomDt.Rows.Count == 0) return;
                bomInterid = bomDt.Rows[0]["FINTERID"].ToStringEx();
            }

            // 获取BOM子分录
            DataTable childDt = db.ExecuteTable(@"
                SELECT E.FMATERIALID AS ChildFinterid, E.FNUMERATOR, E.FDENOMINATOR, E.FISFEED,
                       E.FBOMID AS ChildBomId,
                       B.FBILLNO AS FVERSION,
                       C.FNUMBER AS ChildCode, C.FNAME AS ChildName, C.FSPECIFICATION AS ChildSpec, C.FERPCLSID AS ChildErpClsId,
                       P.FNUMBER AS ParentCode
                FROM T_BD_BOMENTRY E
                INNER JOIN T_BD_BOM B ON E.FINTERID = B.FINTERID AND B.FDELETED=0
                LEFT JOIN T_BD_MATERIAL C ON E.FMATERIALID = C.FINTERID AND C.FDELETED=0
                LEFT JOIN T_BD_MATERIAL P ON B.FMATERIALID = P.FINTERID AND P.FDELETED=0
                WHERE E.FINTERID='" + Sql(bomInterid) + @"' AND E.FDELETED=0 AND E.FISFEED=0");
            // Only entries with FISFEED=0 that are not deleted are read. The material joins are
            // LEFT joins, so a missing child material leaves its code and name empty instead of
            // dropping the row.
            if (childDt.Rows.Count == 0) return;

            foreach (DataRow r in childDt.Rows)
            {
                string childFinterid = r["ChildFinterid"].ToStringEx();
                // An entry with no child material id is skipped, and its siblings still expand.
                if (string.IsNullOrEmpty(childFinterid))
                {
                    // 金蝶行损坏，跳过
                    continue;
                }
                // pathMaterials holds the FINTERIDs of the ancestors on this branch only; the root
                // product itself is not in it. For a chain A→B→A, the second A is skipped, while
                // the same material found under another branch is still expanded.
                if (pathMaterials.Contains(childFinterid))
                {
                    // 回环，跳过此分支（不终止其他兄弟分支）
                    continue;
                }

                string childCode = r["ChildCode"].ToStringEx();
                // A child with no code is identified by its FINTERID, and that id is what the row
                // stores in ChildMaterialId.
                if (string.IsNullOrEmpty(childCode)) childCode = childFinterid; // 编码为空则用FINTERID做标识
                string actualParent = r["ParentCode"].ToStringEx();
                // The parent comes from the BOM's own material when that is known, otherwise from
                // the code passed in.
                if (string.IsNullOrEmpty(actualParent)) actualParent = parentCode; // 父编码为空则用原父编码
                decimal numerator = Dec(r["FNUMERATOR"]);
                decimal denominator = Dec(r["FDENOMINATOR"]);
                // A zero or unparseable denominator becomes 1, so the division below never divides
                // by zero.
                if (denominator == 0) denominator = 1;
                decimal unitUsage = numerator / denominator;
                // A zero ratio is treated as 1. For example, numerator 2 and denominator 4 give
                // 0.5, and under a path usage of 3 the total usage becomes 1.5.
                if (unitUsage == 0) unitUsage = 1;
                decimal totalUsage = pathUsage * unitUsage;

                string childName = r["ChildName"].ToStringEx();
                string childSpec = r["ChildSpec"].ToStringEx();
                string erpClsId = r["ChildErpClsId"].ToStringEx();
                // Only class ids "5" and "9" set IsVirtual; such rows are stored but hidden by
                // GetBomDetail.
                bool isVirtual = (erpClsId == "5" || erpClsId == "9");
                string childBomId = r["ChildBomId"].ToStringEx();

                // 判断是否为叶子物料：优先用FBOMID判断（有BOM则有非空FBOMID），再回退到数据库查询
                int childCount;
                // A non-empty FBOMID is taken to mean the child has children, without checking
                // further.
                if (!string.IsNullOrEmpty(childBomId))
                {
                    // 本行有BOM物料 → 一定有子项
                    childCount = 1;
                }
                else
                {
                    // 本行无BOM物料 → 回退查数据库判断是否在金蝶中有已审核BOM
                    DataTable cDt = db.ExecuteTable(@"
                        SELECT COUNT(*) AS CNT FROM T_BD_BOM B
                        INNER JOIN T_BD_MATERIAL M ON B.FMATERIALID=M.FINTERID
                        WHERE M.FNUMBER='" + Sql(childCode) + "' AND M.FCOMPANYID='" + Sql(baseCompanyId) + "' AND B.FDELETED=0 " +
                        "AND B.FSTATUS=40 AND B.FCHECKDATE IS NOT NULL");
                    // A count of 0 approved BOMs for the child code marks the row as a leaf, and
                    // that row is not expanded.
                    childCount = cDt.Rows.Count > 0 ? Int(cDt.Rows[0]["CNT"]) : 0;
                }

                // UsageQty holds the usage per one parent, and TotalUsage holds the product along
                // the path. Unit is always empty here.
                result.Add(new Dictionary<string, object>
                {
                    { "ProductCode", productCode },
                    { "BOMVersion", bomVersion },
                    { "ParentMaterialId", actualParent },
                    { "ChildMaterialId", childCode },
                    { "UsageQty", unitUsage },
                    { "Level", level },
                    { "MaterialName", childName },
                    { "Spec", childSpec },
                    { "Unit", "" },
                    { "IsLeaf", childCount == 0 ? 1 : 0 },
                    { "ChildFinterid", childFinterid },
                    { "TotalUsage", totalUsage },
                    { "IsVirtual", isVirtual ? 1 : 0 }
                });

                // The count rises once per added row, across all depths.
                expandedCount++;
                if (p != null)
                {
                    p.Message = $"正在展开BOM... 已展开 {expandedCount} 条子物料";
                    // Integer division moves the percent once every 50 rows: 120 rows give 5+2=7,
                    // and the value stops at 55 after 2500 rows.
                    p.Percent = 5 + Math.Min(expandedCount / 50, 50);
                }

                // The depth limit means rows at level 10 are never expanded, so the tree stops at
                // ten levels.
                if (childCount > 0 && level < 10)
                {
                    // Each child gets its own copy of the path, so siblings never see each other's
                    // additions.
                    var nextPath = new List<string>(pathMaterials);
                    nextPath.Add(childFinterid);
                    // 有FBOMID的物料直接将BOM FINTERID传入，子级不再按编码查金蝶（杜绝并发脏读）
                    // 无FBOMID的物料传null，子级运行时按编码查询
                    RecursiveExpand(productCode, bomVersion, childCode, childName,
                        level + 1, totalUsage, result, nextPath, baseCompanyId, ref expandedCount, p,
                        string.IsNullOrEmpty(childBomId) ? null : childBomId);
                }
            }
        }

        /// <summary>
        /// 插入BOM明细到Product_BOM_Detail
        /// </summary>
        /// <returns>已插入的记录总数</returns>
        private int InsertBomDetail(string productCode, string bomVersion, List<Dictionary<string, object>> rows)
        {
            // Rows are inserted one statement at a time in list order, and count rises only after
            // a statement succeeds.
            int count = 0;
            foreach (var r in rows)
            {
                // RecursiveExpand always fills these two keys with strings, so ToString() has a
                // value to work on.
                string childCode = r["ChildMaterialId"].ToString();
                string parentCode = r["ParentMaterialId"].ToString();
                string name = r["MaterialName"] != null ? r["MaterialName"].ToString() : "";
                string spec = r["Spec"] != null ? r["Spec"].ToString() : "";
                string unit = r["Unit"] != null ? r["Unit"].ToString() : "";
                // The values go back through Dec and Int, so a missing or bad value is stored as
                // 0.
                decimal usage = Dec(r["UsageQty"]);
                int level = Int(r["Level"]);
                int isVirtual = Int(r["IsVirtual"]);

                // Only these ten columns are written; the TotalUsage, IsLeaf and ChildFinterid
                // values built by RecursiveExpand are not stored.
                string sql = string.Format(@"INSERT INTO Product_BOM_Detail (ProductCode,BOMVersion,ParentMaterialId,ChildMaterialId,UsageQty,Level,MaterialName,Spec,Unit,IsVirtual) 
                    VALUES ('{0}','{1}','{2}','{3}',
                    {4},{5},N'{6}',N'{7}','{8}',{9});",
                    Sql(productCode), Sql(bomVersion), Sql(parentCode), Sql(childCode),
                    usage, level, Sql(name), Sql(spec), Sql(unit), isVirtual);
                try
                {
                    db.ExecuteNonQuery(sql);
                    count++;
                }
                catch (Exception ex)
                {
                    // The log records how many rows had already succeeded, plus the failing row
                    // and its SQL, so the failure can be traced after the rollback.
                    Logger.Error(string.Format(
                        "InsertBomDetail执行失败 productCode={0} bomVersion={1} 已成功{2}条\r\n" +
                        "失败记录: ChildMaterialId={3} ParentMaterialId={4} MaterialName={5} Spec={6} Unit={7} IsVirtual={8} UsageQty={9} Level={10}\r\n" +
                        "该条SQL: {11}",
                        productCode, bomVersion, count,
                        childCode, parentCode, name, spec, unit, isVirtual, usage, level, sql), ex);
                    throw; // 重新抛出，让外层事务回滚整组明细
                }
            }
            // On return this always equals rows.Count, because any failure throws instead of
            // returning.
            return count;
        }

        /// <summary>
        /// 生产计划列表
        /// GET: /WebAPI/Deliver/GetScheduleList
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetScheduleList(
            string productCode = "", string bomVersion = "",
            string productType = "", string status = "",
            string keyword = "", int page = 1, int pageSize = 20)
        {
            try
            {
                // Code, version and status are matched exactly. ProductType matches as a
                // substring, with NULL treated as empty.
                string where = " WHERE 1=1 ";
                if (!string.IsNullOrEmpty(productCode))
                    where += " AND S.ProductCode='" + Sql(productCode) + "' ";
                if (!string.IsNullOrEmpty(bomVersion))
                    where += " AND S.BOMVersion='" + Sql(bomVersion) + "' ";
                if (!string.IsNullOrEmpty(productType))
                    where += " AND ISNULL(S.ProductType,N'') LIKE '%" + Sql(productType) + "%' ";
                if (!string.IsNullOrEmpty(status))
                    where += " AND S.Status=N'" + Sql(status) + "' ";
                if (!string.IsNullOrEmpty(keyword))
                    where += " AND (S.ProductCode LIKE '%" + Sql(keyword) + "%' OR M.ProductName LIKE N'%" + Sql(keyword) + "%') ";

                // The LEFT JOIN keeps schedules that have no matching master row, so they are
                // still counted.
                DataTable countDt = db.ExecuteTable(@"
                    SELECT COUNT(*) AS CNT
                    FROM Production_Schedule S
                    LEFT JOIN Product_BOM_Master M ON S.ProductCode=M.ProductCode AND S.BOMVersion=M.BOMVersion
                    " + where);
                int total = Int(countDt.Rows[0]["CNT"]);

                if (page < 1) page = 1;
                if (pageSize < 1) pageSize = 20;
                // Clamping and offset work as in GetBomMasterList: page 2 with pageSize 20 skips
                // 20 rows.
                int offset = (page - 1) * pageSize;

                // Each schedule gets the total, the maximum and the number of its daily outputs
                // from the detail table; a schedule with no details gets 0 for each. Sorting by
                // newest start date and then Id keeps the page boundaries stable.
                DataTable dt = db.ExecuteTable(string.Format(@"
                    SELECT S.Id, S.ProductCode, S.BOMVersion, S.PlanStartDate, S.PlanEndDate, S.Status, S.Remark, S.CreateUser, S.CreateTime,
                           ISNULL(S.ProductType,N'') AS ProductType,
                           ISNULL(S.Factory,N'') AS Factory,
                           ISNULL(S.Region,N'') AS Region,
                           ISNULL(S.Country,N'') AS Country,
                           M.ProductName,
                           (SELECT ISNULL(SUM(DailyOutput),0) FROM Production_Schedule_Detail D WHERE D.ScheduleId=S.Id) AS TotalOutput,
                           (SELECT ISNULL(MAX(DailyOutput),0) FROM Production_Schedule_Detail D WHERE D.ScheduleId=S.Id) AS MaxDaily,
                           (SELECT ISNULL(COUNT(*),0) FROM Production_Schedule_Detail D WHERE D.ScheduleId=S.Id) AS DayCount
                    FROM Production_Schedule S
                    LEFT JOIN Product_BOM_Master M ON S.ProductCode=M.ProductCode AND S.BOMVersion=M.BOMVersion
                    {0}
                    ORDER BY S.PlanStartDate DESC, S.Id DESC
                    OFFSET {1} ROWS FETCH NEXT {2} ROWS ONLY", where, offset, pageSize));

                var rows = new List<Dictionary<string, object>>();
                foreach (DataRow r in dt.Rows)
                {
                    rows.Add(new Dictionary<string, object>
                    {
                        { "Id", r["Id"].ToStringEx() },
                        { "ProductCode", r["ProductCode"].ToStringEx() },
                        { "BOMVersion", r["BOMVersion"].ToStringEx() },
                        { "ProductName", r["ProductName"].ToStringEx() },
                        { "ProductType", r["ProductType"].ToStringEx() },
                        { "Factory", r["Factory"].ToStringEx() },
                        { "Region", r["Region"].ToStringEx() },
                        { "Country", r["Country"].ToStringEx() },
                        { "PlanStartDate", DateStr(r["PlanStartDate"]) },
                        { "PlanEndDate", DateStr(r["PlanEndDate"]) },
                        { "Status", r["Status"].ToStringEx() },
                        { "Remark", r["Remark"].ToStringEx() },
                        { "CreateUser", r["CreateUser"].ToStringEx() },
                        { "TotalOutput", NumStr(r["TotalOutput"]) },
                        { "MaxDaily", NumStr(r["MaxDaily"]) },
                        { "DayCount", r["DayCount"].ToStringEx() }
                    });
                }

                // total counts every schedule that matches the filter, not only the rows on this
                // page.
                return Ok(new { success = true, data = rows, total = total, page = page, pageSize = pageSize });
            }
            catch (Exception ex)
            {
                Logger.Error("GetScheduleList异常:", ex);
                return Ok(new { success = false, msg = ex.Message });
            }
        }

    }
}
