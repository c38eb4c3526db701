/*
 * Runs two background recalculations that report progress through shared concurrent maps, and
 * handles the Excel templates and import for production schedules. RunRecalc and RunDeliveryRecalc
 * work off the request thread. They write Stage, Percent, Status and Message into a RecalcProgress
 * entry in RecalcProgressMap or DeliveryCalcMap, which polling endpoints read, and each schedules
 * the delayed removal of its own entry. The import decodes a base64 workbook into rows, maps date
 * headers to yyyy-MM-dd and sums daily output per product and BOM version. SaveImportedSchedule
 * then checks the BOM against the ERP tables and inserts or updates schedule and detail rows; when
 * that check fails, BuildBomCheckError supplies a Chinese explanation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Http;
using NorvoRo.Common;
using log4net;
using Newtonsoft.Json.Linq;
using Kingdee.BOS.WebApi.Client;
using System.Collections.Concurrent;

namespace NorvoRo.Controllers
{
    public partial class DeliverController : ApiController
    {
        #region 后台需求重算

        /// <summary>
        /// Expands the BOM for one product and version, then recalculates that schedule's
        /// requirements, writing progress into the RecalcProgressMap entry for scheduleId. The
        /// caller must add that entry first, because the indexer below runs outside the try and
        /// throws if the key is missing.
        /// </summary>
        private void RunRecalc(int scheduleId, string productCode, string bomVersion)
        {
            var p = RecalcProgressMap[scheduleId];
            // The finally block runs on every exit, including the early return after a failed
            // expansion, so removal is always scheduled. The ICollection<KeyValuePair> Remove on
            // the concurrent map only removes when both key and value match this p.
            try
            {
                // 1. 先确保该产品+版本的完整BOM已展开到本地
                p.Stage = "正在从金蝶展开BOM...";
                p.Percent = 5;
                p.Message = "正在展开BOM... 已展开 0 条子物料";
                string msg;
                // A negative count means the expansion failed, and msg then holds the reason.
                // bomVersion is passed by ref and may be replaced, and the replaced value is what
                // RecalcScheduleRequirement receives. Percent jumps from 5 to 55 because the
                // intermediate updates come from the p handed in.
                int totalExpanded = EnsureProductRegistered(productCode, ref bomVersion, out msg, p);

                if (totalExpanded < 0)
                {
                    p.Status = "error";
                    p.Stage = "BOM展开失败";
                    p.Message = msg;
                    return;
                }

                p.Stage = $"BOM展开完成，共{totalExpanded}条明细";
                p.Percent = 55;

                // 2. 执行需求重算
                RecalcScheduleRequirement(scheduleId, productCode, bomVersion, p);

                p.Status = "success";
                p.Percent = 100;
                p.Stage = "完成";
                p.Message = $"需求重算完成，BOM展开{totalExpanded}条子物料明细";
            }
            catch (Exception ex)
            {
                Logger.Error("RunRecalc异常:", ex);
                p.Status = "error";
                p.Stage = "重算失败";
                p.Message = ex.Message;
            }
            finally
            {
                // 10分钟后清理本次的进度记录（已被新一次重算替换的不动），释放内存
                System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(10)).ContinueWith(_ =>
                {
                    ((ICollection<KeyValuePair<int, RecalcProgress>>)RecalcProgressMap).Remove(new KeyValuePair<int, RecalcProgress>(scheduleId, p));
                });
            }
        }

        /// <summary>
        /// 后台物料交付全量重算（异步启动，前端轮询进度）
        /// 支持：需求重算 → 供货/库存/已报/在制 → 预计到货日 → 预计停线日 → 风险日
        /// </summary>
        [HttpPost]
        public IHttpActionResult RecalcDelivery()
        {
            try
            {
                // 防止并发重复请求
                var existing = default(RecalcProgress);
                // A running entry younger than 60 minutes blocks a new start. A running entry 60
                // minutes or older, or any finished entry, is treated as replaceable.
                if (DeliveryCalcMap.TryGetValue(DeliveryCalcKey, out existing))
                {
                    if (existing.Status == "running" && (DateTime.Now - existing.StartTime).TotalMinutes < 60)
                        return Ok(new { success = false, message = "物料交付正在重算中，请稍候" });
                }

                // The check below only starts a run if this request either swaps out exactly the
                // entry it read or adds the first one. Example: two requests both read finished
                // entry X. The first TryUpdate(X→fresh1) succeeds. The second TryUpdate(X→fresh2)
                // fails because the value is now fresh1, and its TryAdd fails because the key
                // exists, so it returns the busy message.
                var fresh = new RecalcProgress
                {
                    ScheduleId = 0, Percent = 0, Stage = "准备重算",
                    Status = "running", Message = "", StartTime = DateTime.Now
                };
                // 只替换上面读到的那条记录（或在无记录时新增），并发的另一请求已先占位则不再启动
                if (!(existing != null && DeliveryCalcMap.TryUpdate(DeliveryCalcKey, fresh, existing)) && !DeliveryCalcMap.TryAdd(DeliveryCalcKey, fresh))
                    return Ok(new { success = false, message = "物料交付正在重算中，请稍候" });

                // Queued on the thread pool so the HTTP call returns at once. RunDeliveryRecalc
                // has only a finally, so any exception it throws lands here and becomes an error
                // status on the current entry.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { RunDeliveryRecalc(); }
                    catch (Exception ex)
                    {
                        Logger.Error("RecalcDelivery后台执行异常:", ex);
                        RecalcProgress p;
                        if (DeliveryCalcMap.TryGetValue(DeliveryCalcKey, out p))
                        {
                            p.Status = "error"; p.Stage = "重算失败"; p.Message = ex.Message;
                        }
                    }
                });

                // Success here only means the run was queued. The client learns the outcome by
                // polling GetDeliveryCalcProgress.
                return Ok(new { success = true, message = "已开始重算物料交付数据，请稍候" });
            }
            catch (Exception ex)
            {
                Logger.Error("RecalcDelivery异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 获取物料交付重算进度（前端轮询用）
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryCalcProgress()
        {
            // The values are read from the live object the worker is still updating, so a poll can
            // see a mix of old and new fields.
            var p = default(RecalcProgress);
            if (DeliveryCalcMap.TryGetValue(DeliveryCalcKey, out p))
            {
                return Ok(new
                {
                    success = true,
                    percent = p.Percent,
                    stage = p.Stage,
                    status = p.Status,
                    message = p.Message
                });
            }
            // With no entry (never started, or removed 30 minutes after a run), the endpoint
            // reports 100% success so polling stops.
            return Ok(new { success = true, percent = 100, stage = "已完成", status = "success", message = "" });
        }

        /// <summary>
        /// 实际执行重算 - 步骤:
        /// 1) 需求重算(有效排程全量+产品编码过滤)
        /// 2) 供货/库存/已报/在制 同步
        /// 3) 预计到货日 → 预计停线日 → 风险日
        /// </summary>
        private void RunDeliveryRecalc()
        {
            // Relies on RecalcDelivery having put the entry under DeliveryCalcKey before queuing
            // this method. The error path in the worker also reads the entry by that key.
            var p = DeliveryCalcMap[DeliveryCalcKey];
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // 结束日期小于当天 = 过期排程
                string today = DateTime.Today.ToString("yyyy-MM-dd");

                // ========== 需求重算：先算需求(基于计划完成日有效排程)，再算交付数据 ==========
                p.Stage = "正在收集有效生产排程...";
                p.Percent = 5;
                // PlanEndDate is compared against today's date as a yyyy-MM-dd literal. Schedules
                // ending today or later count as active; every other query in this method uses the
                // same cut.
                DataTable schedRows = db.ExecuteTable(@"
                    SELECT Id, ProductCode, BOMVersion FROM Production_Schedule 
                    WHERE PlanEndDate>='" + today + @"' ORDER BY Id");
                int totalSched = schedRows.Rows.Count;

                p.Stage = "正在清理过期排程的下游数据...";
                p.Percent = 6;

                // 清理所有不符合条件排程的 需求+交付 数据（依赖需求数据），保留生产排程主表和明细
                DataTable expiredIds = db.ExecuteTable(@"
                    SELECT Id FROM Production_Schedule WHERE PlanEndDate<'" + today + "'");
                // Expired ids are joined into a comma list, for example rows 3, 7 and 9 give
                // "3,7,9", which is used inside IN (...) for all three deletes.
                if (expiredIds.Rows.Count > 0)
                {
                    string idList = string.Join(",", expiredIds.Rows.Cast<DataRow>().Select(r => r["Id"].ToString()));
                    try
                    {
                        db.BeginTransaction();
                        // 先删引用到货计划的，再删交付主表，再删需求
                        int delArrival = db.ExecuteNonQuery(@"
                            DELETE FROM Arrival_Plan WHERE DeliveryId IN (SELECT Id FROM Material_Delivery WHERE ScheduleId IN (" + idList + @"))");
                        int delDeliv = db.ExecuteNonQuery(@"
                            DELETE FROM Material_Delivery WHERE ScheduleId IN (" + idList + @")");
                        int delReq = db.ExecuteNonQuery(@"
                            DELETE FROM Material_Requirement WHERE ScheduleId IN (" + idList + @")");
                        db.CommitTransaction();
                        Logger.Info($"RunDeliveryRecalc 清理过期排程 排程{expiredIds.Rows.Count}个 Ids=[{idList}] 到货计划{delArrival} 交付{delDeliv} 需求{delReq}（排程主表/明细/变更日志保留）");
                    }
                    catch (Exception ex)
                    {
                        // After a rollback the exception is rethrown. The whole run stops there,
                        // and the worker's catch in RecalcDelivery marks the progress entry as an
                        // error.
                        db.RollbackTransaction();
                        Logger.Error("RunDeliveryRecalc 清理过期排程失败: " + ex.Message);
                        throw;
                    }
                }

                // Expired data is cleaned before this check, so it is removed even when no active
                // schedule remains.
                if (totalSched == 0)
                {
                    p.Status = "success"; p.Percent = 100; p.Stage = "完成";
                    p.Message = "没有计划完成日>=当天的生产排程，未做任何处理";
                    return;
                }

                int done = 0;
                var bomErrors = new List<string>();
                foreach (DataRow row in schedRows.Rows)
                {
                    done++;
                    int schedId = Int(row["Id"]);
                    string product = row["ProductCode"].ToStringEx();
                    string version = row["BOMVersion"].ToStringEx();
                    p.Stage = $"({done}/{totalSched}) 正在处理排程 [{product}] ...";
                    // Per-schedule progress is spread over 10–60% with integer division. Example
                    // with 4 schedules: before the first it is 10, after it 10+50/4=22, after the
                    // fourth 10+200/4=60.
                    p.Percent = 10 + (done - 1) * 50 / totalSched;

                    // 1. 确保BOM主表已注册（T_BD_BOM有记录才能展开）
                    EnsureBomMasterRegistered(product, version);

                    // 2a. 注册前检查
                    DataTable chk = db.ExecuteTable("SELECT ISNULL(SUM(CASE WHEN ISNULL(IsVirtual,0)=0 THEN 1 ELSE 0 END),0) AS CNT FROM Product_BOM_Detail WHERE ProductCode='" + Sql(product) + "' AND BOMVersion='" + Sql(version) + "'");
                    // CNT counts non-virtual detail rows, with a null IsVirtual counted as 0. A
                    // zero count triggers a full expansion with no progress object, and any
                    // version replaced through ref is used only for this iteration's
                    // RecalcScheduleRequirement.
                    if (chk.Rows.Count == 0 || Int(chk.Rows[0]["CNT"]) == 0)
                    {
                        if (EnsureProductRegistered(product, ref version, out string bomMsg, null) < 0)   // 全量注册（走金蝶）
                        {
                            // 展开失败：记下原因，不在空BOM上重算该排程需求（保留原需求）
                            bomErrors.Add(bomMsg);
                            // Skipping also skips the percent update at the end of the loop; the
                            // next iteration's opening percent line catches it up.
                            continue;
                        }
                    }

                    // 3. 排程需求重算
                    RecalcScheduleRequirement(schedId, product, version, null);

                    p.Percent = 10 + done * 50 / totalSched;
                }

                // ========== 第3步：物料名称/交付数据/预计到货日 ==========
                p.Stage = "正在同步物料交付主表...";
                p.Percent = 65;
                // This second pass covers every active schedule, including those skipped above
                // after a failed expansion. It reads BOMVersion from the table again rather than
                // any version replaced during expansion.
                foreach (DataRow row in schedRows.Rows)
                {
                    SyncDeliveryFromRequirement(Int(row["Id"]),
                        row["ProductCode"].ToStringEx(), row["BOMVersion"].ToStringEx());
                }

                p.Stage = "正在同步金蝶库存（震泽/晋江/资阳）...";
                p.Percent = 80;
                // Runs after the delivery rows are synced and before arrival dates are computed,
                // following the stage order shown to the client.
                AutoSyncErpStockGlobal();

                p.Stage = "正在重算预计到货日...";
                p.Percent = 90;
                // 全量重算预计到货日
                int arrivalCount = 0;
                // Arrival dates are recomputed one delivery row at a time, only for rows whose
                // schedule is still active.
                DataTable deliveryRows = db.ExecuteTable(@"
                    SELECT Id FROM Material_Delivery WHERE ScheduleId IN 
                    (SELECT Id FROM Production_Schedule WHERE PlanEndDate>='" + today + "')");
                foreach (DataRow dr in deliveryRows.Rows)
                {
                    UpdateDeliveryArrivalDate(Int(dr["Id"]));
                    arrivalCount++;
                }
                Logger.Info($"RunDeliveryRecalc 全量重算预计到货日 完成{arrivalCount}条");

                // ========== 第4步：预计停线日 + 交付风险（同步计算，直接等结果）==========
                p.Stage = "正在计算预计停线日与交付风险...";
                p.Percent = 95;
                // Runs after every arrival date is updated, per the stage sequence of arrival
                // date, then stop date, then risk.
                CalcStopDateGlobal();

                DataTable kpiRows = db.ExecuteTable(@"
                    SELECT COUNT(DISTINCT ChildMaterialId) AS CNT FROM Material_Requirement 
                    WHERE ScheduleId IN (SELECT Id FROM Production_Schedule WHERE PlanEndDate>='" + today + "')");
                // The number of distinct child materials across active schedules. It only feeds
                // the summary message.
                int reqCount = kpiRows.Rows.Count > 0 ? Int(kpiRows.Rows[0]["CNT"]) : 0;
                sw.Stop();
                p.Status = "success"; p.Percent = 100; p.Stage = "完成";
                // Elapsed seconds are formatted with F0, so 12.6 s shows as 13. Each BOM failure
                // message is appended after its count.
                p.Message = $"重算完成：有效排程{totalSched}个，物料{reqCount}种，耗时{sw.Elapsed.TotalSeconds:F0}秒"
                    + (bomErrors.Count > 0 ? "；BOM展开失败" + bomErrors.Count + "个：" + string.Join("；", bomErrors) : "");
            }
            finally
            {
                // 30分钟后清理本次的进度记录（已被新一次重算替换的不动）
                System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(30)).ContinueWith(_ =>
                {
                    ((ICollection<KeyValuePair<int, RecalcProgress>>)DeliveryCalcMap).Remove(new KeyValuePair<int, RecalcProgress>(DeliveryCalcKey, p));
                });
            }
        }

        #endregion

        /// <summary>
        /// 下载批量到货计划Excel模板（子项物料编码 + 当月及下月日期列）
        /// </summary>
        [HttpGet]
        public IHttpActionResult DownloadBatchArrivalTemplate()
        {
            try
            {
                // The template has a material-code column, then one M月d日 column for each day of
                // this month and next month. That header form is the first one ParseHeaderDate
                // recognises.
                var dt = new DataTable();
                dt.Columns.Add("子项物料编码");

                DateTime today = DateTime.Today;
                DateTime start = new DateTime(today.Year, today.Month, 1);
                // Uses AddMonths(1) for the second month, so a December run counts next January in
                // the following year. Example: a 31-day month followed by a 30-day month gives 61
                // date columns, starting on the 1st.
                int totalDays = DateTime.DaysInMonth(start.Year, start.Month)
                    + DateTime.DaysInMonth(start.AddMonths(1).Year, start.AddMonths(1).Month);
                for (int i = 0; i < totalDays; i++)
                {
                    DateTime d = start.AddDays(i);
                    dt.Columns.Add($"{d.Month}月{d.Day}日");
                }

                // Adds four blank rows so the exported sheet shows room for input.
                for (int i = 0; i < 4; i++) dt.Rows.Add(dt.NewRow());

                byte[] data = ExcelHelper.ExportXlsXml(dt, "到货计划导入模板");
                return ExcelHelper.DownloadResult(data, "到货计划导入模板.xls");
            }
            catch (Exception ex)
            {
                Logger.Error("DownloadBatchArrivalTemplate异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 下载生产排程Excel模板 - 当月及下月日期列
        /// 日期列用 M月d日 格式（如：8月1日、8月2日），方便Excel识别
        /// </summary>
        [HttpGet]
        public IHttpActionResult DownloadScheduleTemplate()
        {
            try
            {
                // The template has no plan start or end columns. Imported rows therefore leave
                // those blank, and SaveImportedSchedule derives them from the dates that have
                // output.
                var dt = new DataTable();
                dt.Columns.Add("产品编码");
                dt.Columns.Add("BOM版本");
                dt.Columns.Add("产品类型");
                dt.Columns.Add("工厂");
                dt.Columns.Add("区域");
                dt.Columns.Add("国家");
                dt.Columns.Add("状态");

                DateTime today = DateTime.Today;
                DateTime start = new DateTime(today.Year, today.Month, 1);
                int totalDays = DateTime.DaysInMonth(start.Year, start.Month)
                    + DateTime.DaysInMonth(start.AddMonths(1).Year, start.AddMonths(1).Month);

                for (int i = 0; i < totalDays; i++)
                {
                    DateTime d = start.AddDays(i);
                    dt.Columns.Add($"{d.Month}月{d.Day}日");
                }

                // 第1行示例：S1
                var row1 = dt.NewRow();
                row1["产品编码"] = "CG0S175E0000120";
                row1["BOM版本"] = "V1.2.0.135.00";
                row1["产品类型"] = "S1";
                row1["工厂"] = "";
                row1["区域"] = "";
                row1["国家"] = "";
                row1["状态"] = "待开始";
                // Sample cells are keyed by today.Month and days 1–10. These always match existing
                // columns, because the first month's columns always include days 1–28.
                row1[$"{today.Month}月1日"] = "20";
                row1[$"{today.Month}月2日"] = "10";
                row1[$"{today.Month}月3日"] = "20";
                row1[$"{today.Month}月4日"] = "10";
                row1[$"{today.Month}月5日"] = "20";
                dt.Rows.Add(row1);

                // 第2行示例：M4
                var row2 = dt.NewRow();
                row2["产品编码"] = "CGM41G2E0000100-T";
                row2["BOM版本"] = "V1.0.0.113.00";
                row2["产品类型"] = "M4";
                row2["工厂"] = "";
                row2["区域"] = "";
                row2["国家"] = "";
                row2["状态"] = "待开始";
                row2[$"{today.Month}月2日"] = "30";
                row2[$"{today.Month}月3日"] = "20";
                row2[$"{today.Month}月4日"] = "10";
                row2[$"{today.Month}月5日"] = "30";
                row2[$"{today.Month}月6日"] = "30";
                row2[$"{today.Month}月7日"] = "30";
                row2[$"{today.Month}月8日"] = "30";
                row2[$"{today.Month}月9日"] = "30";
                row2[$"{today.Month}月10日"] = "30";
                dt.Rows.Add(row2);

                // 第3行示例：梯控
                var row3 = dt.NewRow();
                row3["产品编码"] = "CG0TK98A0000300";
                row3["BOM版本"] = "V3.0.0.003.00";
                row3["产品类型"] = "梯控";
                row3["工厂"] = "";
                row3["区域"] = "";
                row3["国家"] = "";
                row3["状态"] = "待开始";
                row3[$"{today.Month}月3日"] = "20";
                row3[$"{today.Month}月4日"] = "20";
                row3[$"{today.Month}月5日"] = "10";
                row3[$"{today.Month}月6日"] = "20";
                row3[$"{today.Month}月7日"] = "20";
                row3[$"{today.Month}月8日"] = "20";
                row3[$"{today.Month}月9日"] = "10";
                row3[$"{today.Month}月10日"] = "30";
                dt.Rows.Add(row3);

                byte[] data = ExcelHelper.ExportXlsXml(dt, "排程导入模板");
                return ExcelHelper.DownloadResult(data, "生产排程导入模板.xls");
            }
            catch (Exception ex)
            {
                Logger.Error("DownloadScheduleTemplate异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 导入生产排程Excel - 按天日期列版本
        /// 日期列格式：8月1日 / 08-01 / 2026-08-01
        /// 根据 (产品编码 + BOM版本 + 计划开始日) 唯一确定一个排程
        /// 同一行排程，每个日期列都会作为一条明细（按每天一行拆分存储）
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportScheduleExcel()
        {
            try
            {
                // The request body is JSON carrying the base64 file in FileContent and the name in
                // FileName. The body read blocks on .Result.
                string json = Request.Content.ReadAsStringAsync().Result;
                JObject param = JObject.Parse(json);
                string fileContent = (param["FileContent"])?.ToString() ?? "";
                string fileName = (param["FileName"])?.ToString() ?? "";

                if (string.IsNullOrEmpty(fileContent))
                    return Ok(new { success = false, message = "文件内容不能为空" });

                byte[] bytes = Convert.FromBase64String(fileContent);
                List<string[]> rows = new List<string[]>();

                // Only a name ending in .xlsx uses the xlsx reader. Any other name, including .xls
                // or an empty name, is read as XML spreadsheet data.
                bool isXlsx = fileName.ToLower().EndsWith(".xlsx");
                if (isXlsx)
                    rows = ReadXlsxRows(bytes);
                else
                    rows = ReadXlsXmlRows(bytes);

                if (rows.Count < 2)
                    return Ok(new { success = false, message = "数据行不足，请检查模板" });

                // ---- 表头定位 ----
                string[] header = rows[0];
                // Returns the first header cell that contains the name as a case-insensitive
                // substring, or -1. Only product code and BOM version are required; the other -1
                // indexes make the cell lookup return "".
                Func<string, int> col = name =>
                {
                    for (int i = 0; i < header.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(header[i]) && header[i].Trim().IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            return i;
                    }
                    return -1;
                };

                int idxProduct = col("产品编码");
                int idxVersion = col("BOM版本");
                int idxType = col("产品类型");
                int idxFactory = col("工厂");
                int idxRegion = col("区域");
                int idxCountry = col("国家");
                int idxStart = col("计划开始日");
                int idxEnd = col("计划完成日");
                int idxStatus = col("状态");

                if (idxProduct < 0 || idxVersion < 0)
                    return Ok(new { success = false, message = "模板列不完整，需包含：产品编码、BOM版本、产品类型、状态、以及按天的产量列" });

                // ---- 收集日期产量列：表头如 8月1日、08-01、2026-08-01 等 ----
                // dateColMap : 列索引 → 规范化 yyyy-MM-dd
                Dictionary<int, string> dateColMap = new Dictionary<int, string>();
                // A header becomes a date column only when ParseHeaderDate normalises it. Two
                // headers that normalise to the same day both map, and their values are summed
                // into one day.
                for (int i = 0; i < header.Length; i++)
                {
                    string h = (header[i] ?? "").Trim();
                    if (string.IsNullOrEmpty(h)) continue;
                    string norm = ParseHeaderDate(h);
                    if (!string.IsNullOrEmpty(norm))
                    {
                        dateColMap[i] = norm;
                    }
                }

                if (dateColMap.Count == 0)
                    return Ok(new { success = false, message = "未找到日期产量列，表头需包含日期（如 8/1、2026-08-01）" });

                // ---- 逐行处理（一行排程 + N列日期）----
                // 合并行：产品编码或BOM版本留空的行看作上一排程的"补充产量"（数字加到当天）
                int successCount = 0, failCount = 0;
                List<string> errMsgs = new List<string>();

                List<string> order = new List<string>();
                Dictionary<string, string[]> meta = new Dictionary<string, string[]>();
                Dictionary<string, Dictionary<string, decimal>> aggregates = new Dictionary<string, Dictionary<string, decimal>>();
                for (int r = 1; r < rows.Count; r++)
                {
                    string[] cells = rows[r];
                    Func<int, string> cell = idx => (idx >= 0 && idx < cells.Length) ? (cells[idx] ?? "").Trim() : "";

                    string product = cell(idxProduct);
                    string version = cell(idxVersion);
                    // The key is product plus version only, so several rows for the same pair
                    // merge into one schedule. Metadata, including start and end, is taken from
                    // the first such row.
                    if (!string.IsNullOrEmpty(product) && !string.IsNullOrEmpty(version))
                    {
                        string key = product + "|" + version;
                        if (!aggregates.ContainsKey(key))
                        {
                            order.Add(key);
                            aggregates[key] = new Dictionary<string, decimal>();
                            string status = cell(idxStatus);
                            if (string.IsNullOrEmpty(status)) status = "待开始";
                            meta[key] = new string[] {
                                product, version, cell(idxType), cell(idxFactory), cell(idxRegion),
                                cell(idxCountry), status, cell(idxStart), cell(idxEnd) };
                        }
                        ParseDailyRow(cells, dateColMap, aggregates[key]);
                    }
                    else if (order.Count > 0)
                    {
                        // A row missing product or version adds its output to the most recently
                        // created key, not the last row seen. With keyed rows A, B, A and then a
                        // blank row, the blank row goes to B. Such rows before any keyed row are
                        // ignored.
                        ParseDailyRow(cells, dateColMap, aggregates[order[order.Count - 1]]);
                    }
                }
                foreach (string key in order)
                {
                    string[] m = meta[key];
                    try
                    {
                        // The arguments are reordered to match the signature: start (m[7]) and end
                        // (m[8]) come before status (m[6]).
                        SaveImportedSchedule(m[0], m[1], m[2], m[3], m[4],
                            m[5], m[7], m[8], m[6], aggregates[key]);
                        successCount++;
                    }
                    catch (Exception ex) { failCount++; errMsgs.Add(ex.Message); }
                }

                return Ok(new
                {
                    success = true,
                    message = $"导入完成：成功{successCount}个产品" + (failCount > 0 ? $"，失败{failCount}个：" + string.Join(";", errMsgs) : ""),
                    successCount,
                    failCount
                });
            }
            catch (Exception ex)
            {
                Logger.Error("ImportScheduleExcel异常:", ex);
                return Ok(new { success = false, message = "导入失败:" + ex.Message });
            }
        }

        /// <summary>
        /// Validates the BOM, registers the BOM master data, then inserts the schedule or updates
        /// the one with the same product, version and start date, and rewrites all of its daily
        /// detail rows. It throws when the dates cannot be derived or the BOM check fails, and
        /// ImportScheduleExcel reports that per product.
        /// </summary>
        private void SaveImportedSchedule(string product, string version,
            string productType, string factory, string region, string country,
            string start, string end, string status,
            Dictionary<string, decimal> daily)
        {
            // 如果Excel未填写日期范围，从产量非零的日期自动推算（此时daily必须非空）
            if ((string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end)) && daily != null && daily.Count > 0)
            {
                // Keys are yyyy-MM-dd strings, so sorting them as text sorts them by date. The
                // first key fills a missing start and the last fills a missing end. daily holds
                // only positive values, because ParseDailyRow adds nothing else.
                List<string> keys = daily.Keys.OrderBy(x => x).ToList();
                if (string.IsNullOrEmpty(start))
                    start = keys.First();
                if (string.IsNullOrEmpty(end))
                    end = keys.Last();
            }
            if (string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end))
                throw new Exception("计划开始/完成日为空，且无任何日期列产量，无法推算");

            // 校验BOM是否有效：产品编码+BOM版本在组织986610下存在且未删除
            DataTable checkBom = db.ExecuteTable(@"
                SELECT TOP 1 B.FINTERID
                FROM T_BD_BOM B
                LEFT JOIN T_BD_MATERIAL M ON B.FMATERIALID=M.FINTERID
                WHERE M.FNUMBER='" + Sql(product) + "' AND B.FBILLNO='" + Sql(version) + "' AND B.FCOMPANYID=986610 AND B.FDELETED=0");
            // The check requires a matching material number, a BOM FBILLNO equal to the version,
            // FCOMPANYID 986610 and FDELETED=0.
            if (checkBom.Rows.Count == 0)
                throw new Exception(BuildBomCheckError(product, version));

            // BOM合法则注册主表主数据
            EnsureBomMasterRegistered(product, version);

            // 查找是否已有相同（产品+版本+开始日）的排程 → 覆盖更新
            DataTable existing = db.ExecuteTable($@"SELECT Id FROM Production_Schedule 
                WHERE ProductCode='{Sql(product)}' AND BOMVersion='{Sql(version)}' AND PlanStartDate='{Sql(start)}'");
            int scheduleId = 0;
            // An update keeps PlanStartDate because it is part of the match, and overwrites the
            // other header fields including PlanEndDate.
            if (existing.Rows.Count > 0)
            {
                scheduleId = Int(existing.Rows[0]["Id"]);
                db.ExecuteNonQuery($@"UPDATE Production_Schedule SET ProductType=N'{Sql(productType)}', Factory=N'{Sql(factory)}', 
                    Region=N'{Sql(region)}', Country=N'{Sql(country)}', PlanEndDate='{Sql(end)}', Status=N'{Sql(status)}', UpdateTime=GETDATE() 
                    WHERE Id={scheduleId}");
            }
            else
            {
                scheduleId = InsertAndGetId($@"INSERT INTO Production_Schedule (ProductCode,BOMVersion,ProductType,Factory,Region,Country,PlanStartDate,PlanEndDate,Status,CreateUser) 
                    VALUES ('{Sql(product)}','{Sql(version)}',N'{Sql(productType)}',N'{Sql(factory)}',N'{Sql(region)}',N'{Sql(country)}','{Sql(start)}','{Sql(end)}',N'{Sql(status)}','')");
            }

            // 每列5月3日 / 5月4日 / ... 对应一条明细
            db.ExecuteNonQuery($"DELETE FROM Production_Schedule_Detail WHERE ScheduleId={scheduleId}");
            // The old details were deleted just above, so the detail rows end up exactly the
            // positive days in daily. They are not limited to the start–end range.
            foreach (var kv in daily)
            {
                if (kv.Value > 0)
                    db.ExecuteNonQuery($@"INSERT INTO Production_Schedule_Detail (ScheduleId,ProductCode,BOMVersion,PlanDate,DailyOutput) 
                        VALUES ({scheduleId},'{Sql(product)}','{Sql(version)}','{kv.Key}',{kv.Value})");
            }
        }

        /// <summary>BOM校验不通过时，从金蝶物料/BOM基础资料查出真实原因，返回中文原因</summary>
        private string BuildBomCheckError(string product, string version)
        {
            // Checks causes in order: the material is missing, every matching BOM row is deleted,
            // the organisation has no BOM for the product, and finally the version is not among
            // the listed ones.
            string head = "产品[" + product + "] 版本[" + version + "]";
            try
            {
                DataTable m = db.ExecuteTable(
                    "SELECT TOP 1 FINTERID FROM T_BD_MATERIAL WHERE FNUMBER='" + Sql(product) + "'");
                if (m.Rows.Count == 0)
                    return head + "：产品编码在金蝶物料(T_BD_MATERIAL)中不存在，请核对Excel里的产品编码";

                // 同时带出：(1)删除/未删除状态；(2)该组织(986610)下的全部版本，供精确核对
                DataTable anyRow = db.ExecuteTable(
                    "SELECT B.FDELETED FROM T_BD_BOM B" +
                    " LEFT JOIN T_BD_MATERIAL M ON B.FMATERIALID=M.FINTERID" +
                    " WHERE M.FNUMBER='" + Sql(product) + "' AND B.FBILLNO='" + Sql(version) + "' AND B.FCOMPANYID=986610");
                if (anyRow.Rows.Count > 0)
                {
                    // 比较时标准化 (删除标记在金蝶通过 FDELETED / 'TRUE'/'FALSE' / True/False)
                    bool allDel = true;
                    foreach (DataRow r in anyRow.Rows)
                    {
                        string d = (r["FDELETED"] ?? "").ToString().Trim();
                        // FDELETED counts as deleted only when it is "1" or "True" in any case.
                        // Any other value ends the loop with allDel false, and the method falls
                        // through to the version listing.
                        if (d != "1" && !d.Equals("True", StringComparison.OrdinalIgnoreCase)) { allDel = false; break; }
                    }
                    if (allDel)
                        return head + "：BOM存在但已删除(FDELETED=1)，请到金蝶恢复有效BOM；组织986610下当前有效版本：" + NullOrNone(GetBomVersions(product, true));
                }

                string all = GetBomVersions(product, false);
                if (string.IsNullOrEmpty(all))
                    return head + "：该产品编码在组织986610下没有任何BOM记录，请先在金蝶创建并审核BOM";
                return head + "：BOM版本不存在；金蝶组织986610下该产品的版本有：" + all +
                       "；其中有效(FDELETED=0)：" + NullOrNone(GetBomVersions(product, true));
            }
            catch (Exception ex)
            {
                Logger.Error("BuildBomCheckError异常:", ex);
                // Any query error falls back to a generic message, so the caller always gets text
                // to throw.
                return head + "：不存在于BOM主数据(组织986610)，请先维护";
            }
        }

        /// <summary>
        /// Lists the distinct BOM versions for the product in organisation 986610, optionally only
        /// non-deleted ones. Blanks and duplicates are dropped and the list is sorted. More than 10
        /// versions are cut short: with 13, the first 10 are joined with "、" followed by " 等13个".
        /// </summary>
        private string GetBomVersions(string product, bool validOnly)
        {
            string deletedFilter = validOnly ? " AND B.FDELETED=0" : "";
            DataTable versionDt = db.ExecuteTable(
                "SELECT DISTINCT B.FBILLNO FROM T_BD_BOM B" +
                " LEFT JOIN T_BD_MATERIAL M ON B.FMATERIALID=M.FINTERID" +
                " WHERE M.FNUMBER='" + Sql(product) + "' AND B.FCOMPANYID=986610" + deletedFilter);
            List<string> list = new List<string>();
            foreach (DataRow r in versionDt.Rows)
            {
                string v = (r["FBILLNO"] ?? "").ToString().Trim();
                if (!string.IsNullOrEmpty(v) && !list.Contains(v)) list.Add(v);
            }
            list.Sort();
            return list.Count > 10 ? string.Join("、", list.Take(10)) + " 等" + list.Count + "个" : string.Join("、", list);
        }

        private string NullOrNone(string s) { return string.IsNullOrEmpty(s) ? "无" : s; }

        /// <summary>
        /// Adds each positive numeric cell under a mapped date column into daily by normalised
        /// date. Blank, "-", non-numeric, zero and negative cells are skipped, as are columns past
        /// the row's end. Example: 20 on a main row and 10 on a continuation row for the same day
        /// give 30.
        /// </summary>
        private void ParseDailyRow(string[] cells, Dictionary<int, string> dateColMap, Dictionary<string, decimal> daily)
        {
            foreach (var kv in dateColMap)
            {
                int i = kv.Key;
                string norm = kv.Value;
                if (i >= cells.Length) continue;
                string t = (cells[i] ?? "").Trim();
                if (string.IsNullOrEmpty(t) || t == "-") continue;
                decimal n;
                // decimal.TryParse uses the current culture, so decimal and group separators
                // follow the server's settings.
                if (decimal.TryParse(t, out n) && n > 0)
                {
                    if (daily.ContainsKey(norm)) daily[norm] += n;
                    else daily[norm] = n;
                }
            }
        }

        /// <summary>
        /// 将各种日期表头统一转为 yyyy-MM-dd：
        ///   8月1日 / 8月01日 / 08-01 / 8-1 / 08/01 → 当年月日，早于今天六个月以上的取下一年;  2026-08-01 → 对应年月日;  非日期列 → ""
        /// </summary>
        private string ParseHeaderDate(string h)
        {
            // Text from the first '(' onward is dropped when the '(' is not the first character,
            // so a header with a weekday in parentheses after the date still parses.
            int paren = h.IndexOf('(');
            if (paren > 0) h = h.Substring(0, paren);
            string t = h.Trim();
            if (string.IsNullOrEmpty(t)) return "";

            DateTime dt;
            int year = DateTime.Now.Year;
            // A month/day with no year takes the current year, unless that date is more than six
            // months before today. Example: with today in November, a January header falls before
            // May of this year and moves to next year, while a June header stays this year. An
            // impossible date, such as day 30 in February, throws and is turned into "".
            Func<int, int, string> noYear = (month, day) =>
                new DateTime(new DateTime(year, month, day) < DateTime.Today.AddMonths(-6) ? year + 1 : year, month, day).ToString("yyyy-MM-dd");
            Match m = Regex.Match(t, @"^\s*(\d{1,2})\s*月\s*(\d{1,2})\s*[日号]?\s*$");
            if (m.Success)
            {
                int month, day;
                if (int.TryParse(m.Groups[1].Value, out month) && int.TryParse(m.Groups[2].Value, out day))
                {
                    try { return noYear(month, day); } catch { return ""; }
                }
            }

            // Two-part headers such as 08-01, 8/1 or 8.1 are read as month then day. A full
            // year-month-day header splits into three parts and goes on to DateTime.TryParse.
            string[] parts = t.Split(new[] { '/', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                int month, day;
                if (int.TryParse(parts[0], out month) && int.TryParse(parts[1], out day))
                {
                    try { return noYear(month, day); } catch { }
                }
            }

            // The last fallback is culture-dependent. Non-date headers such as 产品编码 or 计划开始日 fail
            // every check and return "".
            if (DateTime.TryParse(t, out dt)) return dt.ToString("yyyy-MM-dd");

            return "";
        }

        /// <summary>读取XLS XML格式</summary>
        private List<string[]> ReadXlsXmlRows(byte[] fileBytes)
        {
            // Delegates to ExcelHelper and returns each row as an array of cell strings.
            return ExcelHelper.ReadXlsXmlRows(fileBytes);
        }

        /// <summary>读取.xlsx格式</summary>
        private List<string[]> ReadXlsxRows(byte[] fileBytes)
        {
            // Delegates to ExcelHelper in the same shape as the XML reader, so the import treats
            // both formats alike.
            return ExcelHelper.ReadXlsxRows(fileBytes);
        }

        private int ColRefToIndex(string refAttr)
        {
            // Delegates the conversion of a cell reference to a column index to ExcelHelper.
            return ExcelHelper.ColRefToIndex(refAttr);
        }
    }
}
