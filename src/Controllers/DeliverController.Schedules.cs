/*
 * Serves the production-schedule endpoints of the delivery API: reading one schedule with its
 * daily output, saving a schedule, deleting schedules with the data that depends on them, and
 * building board and Gantt views. SaveSchedule writes the Production_Schedule header, then calls
 * EnsureBomMasterRegistered, then SaveScheduleDetail, which replaces the schedule's
 * Production_Schedule_Detail rows. DeleteSchedule removes a schedule's detail,
 * Material_Requirement, Material_Delivery and Arrival_Plan rows, then clears deliveries of child
 * materials that no requirement uses any more. RecalcScheduleRequirement rebuilds
 * Material_Requirement from BOM detail, daily output and BuildTotalUsage totals, and reports
 * progress through an optional RecalcProgress. Every public endpoint catches exceptions, logs them
 * and returns Ok with success=false, so errors still reach the client as HTTP 200.
 */
using NorvoRo.Common;
using Kingdee.BOS.WebApi.Client;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    public partial class DeliverController : ApiController
    {
        // ==== Production_Schedule（生产排程）====
        // 获取单个排程详情（含每日产量明细）
        [HttpGet]
        public IHttpActionResult GetScheduleDetail(int id)
        {
            try
            {
                // The LEFT JOIN on ProductCode plus BOMVersion keeps the schedule even when no BOM
                // master row matches; ProductName then comes back null from the row. The id is an
                // int parameter, so only a number is placed in the SQL.
                DataTable dt = db.ExecuteTable($@"
                    SELECT S.*, M.ProductName FROM Production_Schedule S
                    LEFT JOIN Product_BOM_Master M ON S.ProductCode=M.ProductCode AND S.BOMVersion=M.BOMVersion
                    WHERE S.Id={id}");
                // A missing schedule is reported with success=false inside an HTTP 200 response,
                // not with a 404.
                if (dt.Rows.Count == 0) return Ok(new { success = false, message = "排程不存在" });

                DataRow r = dt.Rows[0];
                // 获取每日产量明细
                DataTable dets = db.ExecuteTable($@"
                    SELECT PlanDate, DailyOutput FROM Production_Schedule_Detail 
                    WHERE ScheduleId={id} ORDER BY PlanDate");
                // The detail rows keep the PlanDate order from the query, so the client gets the
                // days in date order; a schedule with no detail rows returns an empty daily list.
                List<Dictionary<string, object>> daily = new List<Dictionary<string, object>>();
                foreach (DataRow d in dets.Rows)
                {
                    daily.Add(new Dictionary<string, object> {
                        ["PlanDate"] = DateStr(d["PlanDate"]),
                        ["DailyOutput"] = NumStr(d["DailyOutput"])
                    });
                }
                return Ok(new { success = true, data = new {
                    Id = r["Id"].ToStringEx(), ProductCode = r["ProductCode"].ToStringEx(),
                    BOMVersion = r["BOMVersion"].ToStringEx(), ProductName = r["ProductName"].ToStringEx(),
                    ProductType = r["ProductType"].ToStringEx(),
                    Factory = r["Factory"].ToStringEx(), Region = r["Region"].ToStringEx(), Country = r["Country"].ToStringEx(),
                    PlanStartDate = DateStr(r["PlanStartDate"]), PlanEndDate = DateStr(r["PlanEndDate"]),
                    Status = r["Status"].ToStringEx(), Remark = r["Remark"].ToStringEx(),
                    CreateUser = r["CreateUser"].ToStringEx(),
                    daily = daily
                }});
            }
            catch (Exception ex) { Logger.Error("GetScheduleDetail异常:", ex); return Ok(new { success = false, message = ex.Message }); }
        }

        // 新增/编辑排程（保存每日产量明细）
        [HttpPost]
        public IHttpActionResult SaveSchedule([FromBody] JObject obj)
        {
            try
            {
                // The branch below treats an Id of zero or less as a new schedule and a positive
                // Id as an update of that row.
                int id = obj["Id"].ToStringEx().ToInt();
                string productCode = obj["ProductCode"]?.ToString() ?? "";
                string bomVersion = obj["BOMVersion"]?.ToString() ?? "";
                string productType = obj["ProductType"]?.ToString() ?? "";
                string factory = obj["Factory"]?.ToString() ?? "";
                string region = obj["Region"]?.ToString() ?? "";
                string country = obj["Country"]?.ToString() ?? "";
                string startDate = obj["PlanStartDate"]?.ToString() ?? "";
                string endDate = obj["PlanEndDate"]?.ToString() ?? "";
                // The default applies only when the key is missing from the JSON; an explicit
                // empty string is kept as the status.
                string status = obj["Status"]?.ToString() ?? "待开始";
                string remark = obj["Remark"]?.ToString() ?? "";
                string createUser = obj["CreateUser"]?.ToString() ?? "";
                // A missing or non-array "daily" becomes an empty array, so SaveScheduleDetail
                // will delete every existing daily row of the schedule and insert none.
                JArray daily = obj["daily"] as JArray ?? new JArray();

                // Both checks run before any database write, so a rejected request changes
                // nothing.
                if (string.IsNullOrEmpty(productCode) || string.IsNullOrEmpty(bomVersion))
                    return Ok(new { success = false, message = "产品编码和BOM版本不能为空" });
                if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate))
                    return Ok(new { success = false, message = "计划开始日和计划完成日不能为空" });

                // 新建 or 更新
                if (id > 0)
                {
                    // An update rewrites every header field except CreateUser, which is only set
                    // when the row is first inserted.
                    db.ExecuteNonQuery($@"UPDATE Production_Schedule SET 
                        ProductCode='{Sql(productCode)}', BOMVersion='{Sql(bomVersion)}', 
                        ProductType=N'{Sql(productType)}',
                        Factory=N'{Sql(factory)}', Region=N'{Sql(region)}', Country=N'{Sql(country)}',
                        PlanStartDate='{Sql(startDate)}', PlanEndDate='{Sql(endDate)}', 
                        Status=N'{Sql(status)}', Remark=N'{Sql(remark)}', UpdateTime=GETDATE() WHERE Id={id}");
                }
                else
                {
                    // 查是否已有相同三元组
                    DataTable existDt = db.ExecuteTable($@"SELECT Id FROM Production_Schedule 
                        WHERE ProductCode='{Sql(productCode)}' AND BOMVersion='{Sql(bomVersion)}' AND PlanStartDate='{Sql(startDate)}'");
                    // A new schedule whose ProductCode, BOMVersion and PlanStartDate match an
                    // existing row reuses that row's Id. Only ProductType, Factory, Region and
                    // Country are updated; PlanEndDate, Status and Remark from the request are not
                    // applied on this path.
                    if (existDt.Rows.Count > 0)
                    {
                        id = Int(existDt.Rows[0]["Id"]);
                        db.ExecuteNonQuery($@"UPDATE Production_Schedule SET ProductType=N'{Sql(productType)}', Factory=N'{Sql(factory)}', Region=N'{Sql(region)}', Country=N'{Sql(country)}', UpdateTime=GETDATE() WHERE Id={id}");
                    }
                    else
                    {
                        // CreateUser is written only here.
                        id = InsertAndGetId($@"INSERT INTO Production_Schedule (ProductCode,BOMVersion,ProductType,Factory,Region,Country,PlanStartDate,PlanEndDate,Status,Remark,CreateUser) 
                            VALUES ('{Sql(productCode)}','{Sql(bomVersion)}',N'{Sql(productType)}',N'{Sql(factory)}',N'{Sql(region)}',N'{Sql(country)}','{Sql(startDate)}','{Sql(endDate)}',N'{Sql(status)}',N'{Sql(remark)}','{Sql(createUser)}')");
                    }
                }

                // This runs on all three paths (update, reuse, insert), before the daily rows are
                // saved.
                EnsureBomMasterRegistered(productCode, bomVersion);

                // 保存每日产量明细
                SaveScheduleDetail(id, productCode, bomVersion, daily);

                // The returned id is the one actually written: the request Id, the reused row's
                // Id, or the newly generated one.
                return Ok(new { success = true, message = "排程保存成功", data = new { id = id } });
            }
            catch (Exception ex) { Logger.Error("SaveSchedule异常:", ex); return Ok(new { success = false, message = ex.Message }); }
        }

        private int InsertAndGetId(string insertSql)
        {
            // 插入与取Id同一批次执行，SCOPE_IDENTITY()只取本次插入的Id，不受其他会话同时插入的影响
            DataTable dt = db.ExecuteTable(insertSql + "; SELECT SCOPE_IDENTITY() AS ID");
            // The first row holds the identity value read from the batch; Int converts it to an
            // int for the caller.
            return Int(dt.Rows[0]["ID"]);
        }

        /// <summary>
        /// Replaces the schedule's daily output with the given entries: it deletes all existing
        /// rows, then inserts one row per valid entry. For example, the entries {PlanDate:d1,
        /// DailyOutput:"12.5"}, {PlanDate:"", DailyOutput:"5"} and {PlanDate:d2, DailyOutput:"abc"}
        /// leave a single row for d1 with 12.5. Two entries with the same date are both inserted.
        /// </summary>
        private void SaveScheduleDetail(int scheduleId, string productCode, string bomVersion, JArray daily)
        {
            // 删除旧的每日产量
            db.ExecuteNonQuery($"DELETE FROM Production_Schedule_Detail WHERE ScheduleId={scheduleId}");
            foreach (JToken d in daily)
            {
                string planDate = d["PlanDate"]?.ToString() ?? "";
                // A missing DailyOutput counts as "0", so that entry is skipped below.
                string output = d["DailyOutput"]?.ToString() ?? "0";
                if (string.IsNullOrEmpty(planDate)) continue;
                decimal qty;
                // Text that does not parse as a decimal counts as zero.
                if (!decimal.TryParse(output, out qty)) qty = 0;
                // Only positive quantities are stored, so a day set to zero disappears from the
                // table rather than being kept with 0.
                if (qty > 0)
                {
                    db.ExecuteNonQuery($@"INSERT INTO Production_Schedule_Detail (ScheduleId,ProductCode,BOMVersion,PlanDate,DailyOutput) 
                        VALUES ({scheduleId},'{Sql(productCode)}','{Sql(bomVersion)}','{Sql(planDate)}',{qty})");
                }
            }
        }

        // ==== 删除排程 ====
        [HttpPost]
        public IHttpActionResult DeleteSchedule([FromBody] JObject obj)
        {
            try
            {
                // 兼容单条删除(Id)和批量删除(Ids)
                List<int> ids = new List<int>();
                // When the body carries an "Ids" array, it takes precedence and any "Id" field is
                // ignored.
                if (obj["Ids"] != null && obj["Ids"].Type == JTokenType.Array)
                {
                    // Array entries are added without the greater-than-zero check that the single
                    // Id gets.
                    foreach (JToken t in (JArray)obj["Ids"])
                        ids.Add(t.ToString().ToInt());
                }
                else if (obj["Id"] != null)
                {
                    int id = obj["Id"].ToStringEx().ToInt();
                    if (id > 0) ids.Add(id);
                }
                // An empty Ids array, or an Id of zero or less, ends here without deleting
                // anything.
                if (ids.Count == 0)
                    return Ok(new { success = false, message = "未指定要删除的排程" });

                foreach (int id in ids)
                {
                    // The steps for each id are ordered: header and daily rows first, then
                    // requirement-driven cleanup.
                    db.ExecuteNonQuery($"DELETE FROM Production_Schedule WHERE Id={id}");
                    db.ExecuteNonQuery($"DELETE FROM Production_Schedule_Detail WHERE ScheduleId={id}");
                    DataTable childDt = db.ExecuteTable($"SELECT DISTINCT ChildMaterialId FROM Material_Requirement WHERE ScheduleId={id}");
                    db.ExecuteNonQuery($"DELETE FROM Material_Requirement WHERE ScheduleId={id}");
                    // 删除本排程自己的交付行及其到货计划，其他排程的行保留
                    db.ExecuteNonQuery($"DELETE FROM Arrival_Plan WHERE DeliveryId IN (SELECT Id FROM Material_Delivery WHERE ScheduleId={id})");
                    db.ExecuteNonQuery($"DELETE FROM Material_Delivery WHERE ScheduleId={id}");
                    // For each child material this schedule required, the count covers requirement
                    // rows of all remaining schedules. At zero, every delivery of that child and
                    // its arrival plans are deleted, even rows stored under other schedule ids.
                    foreach (DataRow cr in childDt.Rows)
                    {
                        string childId = cr["ChildMaterialId"].ToStringEx();
                        DataTable chk = db.ExecuteTable($"SELECT COUNT(*) AS CNT FROM Material_Requirement WHERE ChildMaterialId='{Sql(childId)}'");
                        bool stillUsed = Int(chk.Rows[0]["CNT"]) > 0;
                        if (!stillUsed)
                        {
                            // Same order as above: arrival plans first, while their delivery rows
                            // still exist to be matched.
                            db.ExecuteNonQuery($"DELETE FROM Arrival_Plan WHERE DeliveryId IN (SELECT Id FROM Material_Delivery WHERE ChildMaterialId='{Sql(childId)}')");
                            db.ExecuteNonQuery($"DELETE FROM Material_Delivery WHERE ChildMaterialId='{Sql(childId)}'");
                        }
                    }
                }
                // Success is reported even if none of the ids matched an existing schedule.
                return Ok(new { success = true, message = "删除成功" });
            }
            catch (Exception ex) { Logger.Error("DeleteSchedule异常:", ex); return Ok(new { success = false, message = ex.Message }); }
        }

        // ==== Gantt甘特图数据 ====
        // 获取看板数据（按排程分组）
        [HttpGet]
        public IHttpActionResult GetScheduleBoard()
        {
            try
            {
                // 获取日期范围
                DataTable rangeDt = db.ExecuteTable("SELECT MIN(PlanStartDate) AS StartD, MAX(PlanEndDate) AS EndD FROM Production_Schedule");
                // An aggregate query without GROUP BY returns one row even when the table is
                // empty; its values are then null.
                string startDate = rangeDt.Rows.Count > 0 ? DateStr(rangeDt.Rows[0]["StartD"]) : "";
                string endDate = rangeDt.Rows.Count > 0 ? DateStr(rangeDt.Rows[0]["EndD"]) : "";

                // The join to the detail table gives one row per schedule day. A schedule with no
                // detail rows appears once, with a null PlanDate and a null DailyOutput.
                DataTable dt = db.ExecuteTable(@"
                    SELECT S.Id, S.ProductCode, S.BOMVersion, S.Status, M.ProductName, S.PlanStartDate, S.PlanEndDate,
                           ISNULL(S.ProductType,N'') AS ProductType,
                           S.Factory, S.Region, S.Country,
                           D.PlanDate, D.DailyOutput
                    FROM Production_Schedule S
                    LEFT JOIN Product_BOM_Master M ON S.ProductCode=M.ProductCode AND S.BOMVersion=M.BOMVersion
                    LEFT JOIN Production_Schedule_Detail D ON S.Id=D.ScheduleId
                    ORDER BY S.PlanStartDate, S.Id, D.PlanDate");
                // 按排程聚合
                var grouped = new Dictionary<int, Dictionary<string, object>>();
                // The rows are keyed by schedule id, so the several day rows of one schedule
                // collapse into a single entry.
                foreach (DataRow r in dt.Rows)
                {
                    int sid = Int(r["Id"]);
                    if (!grouped.ContainsKey(sid))
                    {
                        // The BOM detail count is queried once per schedule, only on the first row
                        // seen for that schedule id.
                        int bomDetailCount = Int(db.ExecuteTable($"SELECT COUNT(*) AS CNT FROM Product_BOM_Detail WHERE ProductCode='{Sql(r["ProductCode"].ToStringEx())}' AND BOMVersion='{Sql(r["BOMVersion"].ToStringEx())}'").Rows[0]["CNT"]);
                        grouped[sid] = new Dictionary<string, object>
                        {
                            ["Id"] = sid,
                            ["ProductCode"] = r["ProductCode"].ToStringEx(),
                            ["BOMVersion"] = r["BOMVersion"].ToStringEx(),
                            ["ProductName"] = r["ProductName"].ToStringEx(),
                            ["ProductType"] = r["ProductType"].ToStringEx(),
                            ["Status"] = r["Status"].ToStringEx(),
                            ["Factory"] = r["Factory"].ToStringEx(),
                            ["Region"] = r["Region"].ToStringEx(),
                            ["Country"] = r["Country"].ToStringEx(),
                            ["PlanStartDate"] = DateStr(r["PlanStartDate"]),
                            ["PlanEndDate"] = DateStr(r["PlanEndDate"]),
                            ["BOMExpandCount"] = bomDetailCount,
                            ["TotalOutput"] = 0m,
                            ["Daily"] = new List<Dictionary<string, object>>()
                        };
                    }
                    var g = grouped[sid];
                    // The null PlanDate of a schedule without days is skipped here, so that
                    // schedule still appears with an empty Daily list and a TotalOutput of 0.
                    if (r["PlanDate"] != DBNull.Value)
                    {
                        decimal qty = Dec(r["DailyOutput"]);
                        var daily = (List<Dictionary<string, object>>)g["Daily"];
                        daily.Add(new Dictionary<string, object>
                        {
                            ["PlanDate"] = DateStr(r["PlanDate"]),
                            ["DailyOutput"] = NumStr(qty)
                        });
                        // TotalOutput is the running sum of the schedule's days; outputs of 100
                        // and 150 give 250.
                        g["TotalOutput"] = (decimal)g["TotalOutput"] + qty;
                    }
                }
                // startDate and endDate span all schedules in the table, not just the rows that
                // have daily output.
                return Ok(new { success = true, data = grouped.Values.ToList(), startDate, endDate });
            }
            catch (Exception ex) { Logger.Error("GetScheduleBoard异常:", ex); return Ok(new { success = false, message = ex.Message }); }
        }

        // 获取甘特图视图数据
        [HttpGet]
        public IHttpActionResult GetScheduleGantt()
        {
            try
            {
                DataTable rangeDt = db.ExecuteTable("SELECT MIN(PlanStartDate) AS StartD, MAX(PlanEndDate) AS EndD FROM Production_Schedule");
                string startDate = rangeDt.Rows.Count > 0 ? DateStr(rangeDt.Rows[0]["StartD"]) : "";
                string endDate = rangeDt.Rows.Count > 0 ? DateStr(rangeDt.Rows[0]["EndD"]) : "";

                // Same join as the board query, minus ProductType, Factory, Region and Country.
                DataTable dt = db.ExecuteTable(@"
                    SELECT S.Id, S.ProductCode, S.BOMVersion, S.Status, M.ProductName, S.PlanStartDate, S.PlanEndDate,
                           D.PlanDate, D.DailyOutput
                    FROM Production_Schedule S
                    LEFT JOIN Product_BOM_Master M ON S.ProductCode=M.ProductCode AND S.BOMVersion=M.BOMVersion
                    LEFT JOIN Production_Schedule_Detail D ON S.Id=D.ScheduleId
                    ORDER BY S.PlanStartDate, S.Id, D.PlanDate");
                // Unlike the board view, the rows are not grouped: there is one entry per schedule
                // day, and a schedule without days gets one entry with PlanDate and DailyOutput
                // built from nulls.
                var result = new List<Dictionary<string, object>>();
                foreach (DataRow r in dt.Rows)
                {
                    result.Add(new Dictionary<string, object>
                    {
                        ["Id"] = r["Id"].ToStringEx(),
                        ["ProductCode"] = r["ProductCode"].ToStringEx(),
                        ["BOMVersion"] = r["BOMVersion"].ToStringEx(),
                        ["ProductName"] = r["ProductName"].ToStringEx(),
                        ["Status"] = r["Status"].ToStringEx(),
                        ["PlanStartDate"] = DateStr(r["PlanStartDate"]),
                        ["PlanEndDate"] = DateStr(r["PlanEndDate"]),
                        ["PlanDate"] = DateStr(r["PlanDate"]),
                        ["DailyOutput"] = NumStr(r["DailyOutput"])
                    });
                }
                return Ok(new { success = true, data = result, startDate, endDate });
            }
            catch (Exception ex) { Logger.Error("GetScheduleGantt异常:", ex); return Ok(new { success = false, message = ex.Message }); }
        }

        // ==== 重算物料需求（读 Production_Schedule 排程）====
        private void RecalcScheduleRequirement(int scheduleId, string productCode, string bomVersion, RecalcProgress p = null)
        {
            // The local function does nothing when no progress object is passed.
            void ReportProgress(string message, int percent) { if (p != null) { p.Message = message; p.Percent = percent; } }
            // The old rows are deleted first, so the early returns below leave the schedule with
            // no requirement rows at all.
            db.ExecuteNonQuery($"DELETE FROM Material_Requirement WHERE ScheduleId={scheduleId}");
            ReportProgress("正在读取BOM明细...", 58);
            DataTable bomDt = db.ExecuteTable($@"
                SELECT ParentMaterialId, ChildMaterialId, UsageQty, Level, MaterialName, Spec, Unit, IsVirtual 
                FROM Product_BOM_Detail 
                WHERE ProductCode='{Sql(productCode)}' AND BOMVersion='{Sql(bomVersion)}'");
            // A product with no BOM detail rows produces no requirements.
            if (bomDt.Rows.Count == 0) { ReportProgress("无BOM明细", 100); return; }
            DataTable dailyDt = db.ExecuteTable($"SELECT PlanDate, DailyOutput FROM Production_Schedule_Detail WHERE ScheduleId={scheduleId}");
            // A schedule with no daily output rows produces no requirements.
            if (dailyDt.Rows.Count == 0) { ReportProgress("无每日产量", 100); return; }

            ReportProgress("正在计算物料总用量...", 62);
            var totalUsage = new Dictionary<string, decimal>();
            // BuildTotalUsage fills totalUsage starting from a multiplier of 1; the code below
            // reads it as the quantity of each child material, keyed by material id, needed per
            // unit of output.
            BuildTotalUsage(productCode, bomVersion, 1m, totalUsage, new List<string>());

            var childInfo = new Dictionary<string, DataRow>();
            var childLevel = new Dictionary<string, int>();
            var allChildren = new HashSet<string>();
            // Virtual BOM rows are skipped. The first non-virtual row of a material supplies its
            // name, spec and unit, and its level becomes the deepest one seen; a material found at
            // levels 2 and 4 is stored with level 4.
            foreach (DataRow bRow in bomDt.Rows)
            {
                string childId = bRow["ChildMaterialId"].ToStringEx();
                // Convert.ToInt32 throws on a null IsVirtual, so the BOM rows must have this
                // column filled.
                int virt = Convert.ToInt32(bRow["IsVirtual"]);
                if (virt == 1) continue;
                allChildren.Add(childId);
                int lvl = Int(bRow["Level"]);
                if (!childInfo.ContainsKey(childId)) { childInfo[childId] = bRow; childLevel[childId] = lvl; }
                else if (lvl > childLevel[childId]) childLevel[childId] = lvl;
            }

            // 预计算所有每日单行INSERT SQL，然后一次性执行
            var allInsertSqls = new List<string>();
            foreach (DataRow dr in dailyDt.Rows)
            {
                string planDate = DateStr(dr["PlanDate"]);
                decimal dailyOutput = Dec(dr["DailyOutput"]);
                // Days with zero or negative output add no requirement rows.
                if (dailyOutput <= 0) continue;
                foreach (var kv in childInfo)
                {
                    string childId = kv.Key;
                    DataRow br = kv.Value;
                    string matName = br["MaterialName"].ToStringEx();
                    string spec = br["Spec"].ToStringEx();
                    string unit = br["Unit"].ToStringEx();
                    int level = childLevel[childId];
                    // Materials missing from totalUsage, or with a total of zero or less, are
                    // skipped.
                    decimal totalUsageQty = totalUsage.ContainsKey(childId) ? totalUsage[childId] : 0;
                    if (totalUsageQty <= 0) continue;
                    // Daily requirement is the day's output times the per-unit total; an output of
                    // 50 with a usage of 2.5 gives 125.
                    decimal dailyReq = dailyOutput * totalUsageQty;
                    allInsertSqls.Add($@"INSERT INTO Material_Requirement (ScheduleId,ProductCode,BOMVersion,ChildMaterialId,MaterialName,Spec,Unit,BOMLevel,BOMUsageQty,PlanDate,DailyRequirement) 
                        VALUES ({scheduleId},'{Sql(productCode)}','{Sql(bomVersion)}','{Sql(childId)}',N'{Sql(matName)}',N'{Sql(spec)}','{Sql(unit)}',{level},{totalUsageQty},'{planDate}',{dailyReq})");
                }
            }
            // All INSERTs are joined with ";" and sent in a single call, which avoids one database
            // round trip per row.
            if (allInsertSqls.Count > 0)
                db.ExecuteNonQuery(string.Join(";", allInsertSqls));
            ReportProgress("完成", 100);
        }

        private void AutoSyncErpStockGlobal()
        {
            // The core sync runs at most three times; only the two SQL error numbers caught below
            // cause a retry.
            int maxRetries = 3;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    AutoSyncErpStockGlobalCore();
                    // The log entry is written only when an attempt after the first one succeeds.
                    if (attempt > 1) Logger.Info($"AutoSyncErpStockGlobal 第{attempt}次重试成功");
                    return;
                }
                catch (System.Data.SqlClient.SqlException sqlEx) when (sqlEx.Number == 1205 || sqlEx.Number == 1222)
                {
                    // In SQL Server, 1205 means this session was chosen as a deadlock victim and
                    // 1222 means a lock request timed out. Any other exception leaves the method
                    // at once without a retry.
                    Logger.Warn($"AutoSyncErpStockGlobal 死锁/超时(attempt={attempt}/{maxRetries}): {sqlEx.Message}");
                    // The last failed attempt rethrows the SqlException to the caller.
                    if (attempt == maxRetries) throw;
                    Thread.Sleep(200 * attempt); // 线性退避: 200ms, 400ms
                    continue;
                }
            }
        }
    }
}
