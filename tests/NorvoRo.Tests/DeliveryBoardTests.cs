using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>J15-J21: deliveries, arrival plans, line-side stock and the site/feeding boards, on rows made in the
    /// database stand-in. Each test owns the ids b..b+99 and the codes starting with its prefix p ("BRD-n-").
    /// Rows are written with the stop date and risk that the program's global recalculation would give them.</summary>
    public class DeliveryBoardTests
    {
        /// <summary>
        /// Dates are relative to today, so the stop-date arithmetic is the same on any run day. The
        /// format matches the date strings the API returns, which the asserts compare as text.
        /// </summary>
        static string Day(int n) => DateTime.Today.AddDays(n).ToString("yyyy-MM-dd");

        /// <summary>
        /// Arrival_Plan goes first because its second condition looks up Material_Delivery rows
        /// that the next statement deletes, and entry tables go before their headers. Rows are
        /// removed by the id range b..b+99 and the code prefix p, so a rerun starts empty.
        /// </summary>
        static void Reset(int b, string p) => TestData.Sql($@"
            DELETE FROM Arrival_Plan WHERE DeliveryId BETWEEN {b} AND {b + 99} OR DeliveryId IN (SELECT Id FROM Material_Delivery WHERE ChildMaterialId LIKE '{p}%');
            DELETE FROM Material_Delivery WHERE Id BETWEEN {b} AND {b + 99} OR ChildMaterialId LIKE '{p}%';
            DELETE FROM Material_Requirement WHERE ChildMaterialId LIKE '{p}%';
            DELETE FROM Production_Schedule WHERE Id BETWEEN {b} AND {b + 99};
            DELETE FROM Product_BOM_Detail WHERE ProductCode LIKE '{p}%';
            DELETE FROM Production_Delivery WHERE MaterialCode LIKE '{p}%';
            DELETE FROM T_STK_INVENTORY WHERE FMATERIALID BETWEEN {b} AND {b + 99};
            DELETE FROM T_BD_MATERIAL WHERE FINTERID BETWEEN {b} AND {b + 99};
            DELETE FROM T_BAS_BILLTYPE WHERE FINTERID BETWEEN {b} AND {b + 99};
            DELETE FROM T_BAS_ASSISTANTDATAENTRY WHERE FINTERID BETWEEN {b} AND {b + 99};
            DELETE FROM P_PUR_RequisitionENTRY WHERE FINTERID BETWEEN {b} AND {b + 99};
            DELETE FROM P_PUR_Requisition WHERE FINTERID BETWEEN {b} AND {b + 99};
            DELETE FROM T_PUR_POORDERENTRY WHERE FINTERID BETWEEN {b} AND {b + 99};
            DELETE FROM T_PUR_POORDER WHERE FINTERID BETWEEN {b} AND {b + 99}");

        /// <summary>Schedule id of product code, running from today to today+30.</summary>
        static void Schedule(int id, string product) => TestData.Sql($@"INSERT INTO Production_Schedule
            (Id, ProductCode, BOMVersion, PlanStartDate, PlanEndDate) VALUES ({id}, '{product}', 'V1', '{Day(0)}', '{Day(30)}')");

        /// <summary>Delivery row id of schedule s for material child (level 1, name "名"+child); set: more columns.</summary>
        static void Delivery(int id, int s, string child, string set) => TestData.Sql($@"
            INSERT INTO Material_Delivery (Id, ScheduleId, ProductCode, BOMVersion, ChildMaterialId, MaterialName, BOMLevel)
            SELECT {id}, Id, ProductCode, BOMVersion, '{child}', N'名{child}', 1 FROM Production_Schedule WHERE Id={s};
            UPDATE Material_Delivery SET {set} WHERE Id={id}");

        /// <summary>
        /// day is an offset from today; negative values lie in the past.
        /// </summary>
        static void Req(int s, string child, int day, decimal qty) => TestData.Sql($@"INSERT INTO Material_Requirement
            (ScheduleId, ChildMaterialId, BOMLevel, PlanDate, DailyRequirement) VALUES ({s}, '{child}', 1, '{Day(day)}', {qty})");

        /// <summary>
        /// Batches default to 待发货 status.
        /// </summary>
        static void Plan(int delivery, int batch, int day, decimal qty, string status = "待发货") => TestData.Sql($@"INSERT INTO Arrival_Plan
            (DeliveryId, BatchNo, ExpectedArrivalDate, ArrivalQty, Status) VALUES ({delivery}, {batch}, '{Day(day)}', {qty}, N'{status}')");

        static JToken Detail(int id) => Api.Get($"Deliver/GetDeliveryDetail?id={id}")["delivery"];

        /// <summary>
        /// Returns (stop date, next arrival date, risk) as the API reports them.
        /// </summary>
        static (string, string, string) Risk(int id)
        {
            var d = Detail(id);
            return ((string)d["ExpectedStopDate"], (string)d["ExpectedArrivalDate"], (string)d["DeliveryRisk"]);
        }

        /// <summary>An Excel 2003 XML workbook with the given rows, as Base64.</summary>
        static string Workbook(params string[][] rows) => Convert.ToBase64String(Api.ExcelXml(rows));

        static string[][] Download(string path) => Api.ExcelXmlRows(Api.Http.GetByteArrayAsync(path).Result);

        [Fact]
        public void J15_DeliveryListDetailAndSave()
        {
            // b and p keep this test's rows apart from the other tests.
            const int b = 4200100; const string p = "BRD-15-";
            Reset(b, p);
            Schedule(b, p + "P");
            Delivery(b + 1, b, p + "A", $"ProductTypes=N'{p}TY', Supplier=N'S1', AvailableStock=100, ZhenZeStock=10, JinJiangStock=20, ZiYangStock=5, MassInTransit=3, ResearchInTransit=2, ReceivedQty=5, DeliveryRisk=N'安全'");
            Delivery(b + 2, b, p + "B", $"ProductTypes=N'{p}TY', Supplier=N'S2', BOMLevel=2, DeliveryRisk=N'安全'");
            Delivery(b + 3, b, p + "C", $"ProductTypes=N'{p}TY', Supplier=N'S1', ExpectedArrivalDate='{Day(3)}', DeliveryRisk=N'安全'");
            // The 100 on day -1 is past, so DailyRequirement is 30 + 20 = 50 and the first need is
            // tomorrow.
            Req(b, p + "A", -1, 100); Req(b, p + "A", 1, 30); Req(b, p + "A", 2, 20);
            // Batch 2 is inserted before batch 1 so that the detail's ordering by BatchNo is
            // exercised.
            Plan(b + 3, 2, 5, 8); Plan(b + 3, 1, 3, 6);

            // Three rows in pages of 2 put A and C on page 1 and B alone on page 2.
            var page1 = Api.Get($"Deliver/GetDeliveryList?productType={p}TY&pageSize=2");
            Assert.Equal(3, (int)page1["total"]);
            Assert.Equal(new[] { p + "A", p + "C" }, page1["data"].Select(x => (string)x["ChildMaterialId"]));
            Assert.Equal(("50", Day(1)), ((string)page1["data"][0]["DailyRequirement"], (string)page1["data"][0]["FirstNeedDate"]));
            Assert.Equal(p + "B", (string)Api.Get($"Deliver/GetDeliveryList?productType={p}TY&pageSize=2&page=2")["data"].Single()["ChildMaterialId"]);
            Assert.Equal(p + "B", (string)Api.Get($"Deliver/GetDeliveryList?keyword={p}&supplier=S2")["data"].Single()["ChildMaterialId"]);
            Assert.Equal(p + "B", (string)Api.Get($"Deliver/GetDeliveryList?keyword={p}&bomLevel=2")["data"].Single()["ChildMaterialId"]);
            // productCode filters on the schedule's product: P matches all three rows, Q none.
            Assert.Equal((3, 0), ((int)Api.Get($"Deliver/GetDeliveryList?keyword={p}&productCode={p}P")["total"], (int)Api.Get($"Deliver/GetDeliveryList?keyword={p}&productCode={p}Q")["total"]));

            var plans = Detail(b + 3)["ArrivalPlans"];
            Assert.Equal(new[] { "1", "2" }, plans.Select(x => (string)x["BatchNo"]));
            Assert.Equal((Day(3), "6", "待发货"), ((string)plans[0]["ExpectedArrivalDate"], (string)plans[0]["ArrivalQty"], (string)plans[0]["Status"]));

            // 10+20+5 in stock, 3+2 in transit, 4 line-side, 5 received: 49 available, short on day 2 (49-30-20 < 0), no arrival.
            var saved = Api.Post("Deliver/SaveDelivery", new { Id = b + 1, Supplier = "S9", LineSideStock = 4, DeliveryRisk = "安全", Remark = "R" });
            Assert.True((bool)saved["success"], saved.ToString());
            var d = Detail(b + 1);
            Assert.Equal(("49", "35", "5", "4", "S9", "R"), ((string)d["AvailableStock"], (string)d["ERPStockQty"], (string)d["InTransitQty"],
                (string)d["LineSideStock"], (string)d["Supplier"], (string)d["Remark"]));
            Assert.Equal((Day(2), "", "断线"), Risk(b + 1));
            // Id 0 names no row, so the save is refused.
            Assert.False((bool)Api.Post("Deliver/SaveDelivery", new { Id = 0 })["success"]);
        }

        [Fact]
        public void J16_ArrivalPlanSaveAndDeleteRecalculateDates()
        {
            const int b = 4200200; const string p = "BRD-16-";
            Reset(b, p);
            Schedule(b, p + "P");
            Delivery(b + 1, b, p + "A", $"AvailableStock=10, ExpectedStopDate='{Day(3)}', DeliveryRisk=N'断线'");
            // 10 available and 4 needed on each of days 1-5 runs 6, 2, then short on day 3, the
            // stored stop date.
            for (int day = 1; day <= 5; day++) Req(b, p + "A", day, 4);

            var saved = Api.Post("Deliver/SaveArrivalPlan", new { DeliveryId = b + 1, ExpectedArrivalDate = Day(2), ArrivalQty = 3 });
            Assert.True((bool)saved["success"], saved.ToString());
            // With 3 arriving on day 2 stock runs 6, 5, 1, then short on day 4. The arrival comes
            // before the stop, so the risk is 安全.
            Assert.Equal((Day(4), Day(2), "安全"), Risk(b + 1));
            var plan = Detail(b + 1)["ArrivalPlans"].Single();
            // The first batch of a delivery gets number 1 and the default status.
            Assert.Equal(("1", "待发货"), ((string)plan["BatchNo"], (string)plan["Status"]));

            Assert.True((bool)Api.Post("Deliver/DeleteArrivalPlan", new { Id = (int)plan["Id"] })["Result"]);
            // With the batch gone the stop falls back to day 3 and there is no next arrival.
            Assert.Equal((Day(3), "", "断线"), Risk(b + 1));
            Assert.Empty(Detail(b + 1)["ArrivalPlans"]);
        }

        [Fact]
        public void RiskFollowsArrivalPlanChanges()
        {
            const int b = 4200300; const string p = "BRD-RK-";
            Reset(b, p);
            Schedule(b, p + "P");
            Delivery(b + 1, b, p + "A", $"AvailableStock=10, ExpectedStopDate='{Day(3)}', DeliveryRisk=N'断线'");
            Delivery(b + 2, b, p + "B", "AvailableStock=0, DeliveryRisk=N'安全'");
            for (int day = 1; day <= 5; day++) Req(b, p + "A", day, 4);

            // Arriving on the stop day but too little to cover it: warning.
            Api.Post("Deliver/SaveArrivalPlan", new { DeliveryId = b + 1, ExpectedArrivalDate = Day(3), ArrivalQty = 1 });
            // Day 3 holds 2 + 1 - 4 = -1.
            Assert.Equal((Day(3), Day(3), "预警"), Risk(b + 1));
            // Moved after the stop day (update by Id): the line stops first.
            int id = (int)Detail(b + 1)["ArrivalPlans"].Single()["Id"];
            Api.Post("Deliver/SaveArrivalPlan", new { DeliveryId = b + 1, Id = id, BatchNo = 1, ExpectedArrivalDate = Day(5), ArrivalQty = 100 });
            // Day 3 runs short before the day-5 arrival.
            Assert.Equal((Day(3), Day(5), "断线"), Risk(b + 1));
            // A second, earlier batch large enough: the next arrival is the earlier one and nothing stops.
            Api.Post("Deliver/SaveArrivalPlan", new { DeliveryId = b + 1, ExpectedArrivalDate = Day(1), ArrivalQty = 10 });
            // With 10 arriving on day 1, stock runs 16, 12, 8, 4, 0, then 100 arrive, so it never
            // goes below zero.
            Assert.Equal(("", Day(1), "安全"), Risk(b + 1));
            // The new batch, saved without BatchNo, gets the next number.
            Assert.Equal(new[] { "1", "2" }, Detail(b + 1)["ArrivalPlans"].Select(x => (string)x["BatchNo"]));
            // A batch already past does not count as the next arrival; without requirement nothing stops.
            Api.Post("Deliver/SaveArrivalPlan", new { DeliveryId = b + 2, ExpectedArrivalDate = Day(-2), ArrivalQty = 5, Status = "已到货" });
            Assert.Equal(("", "", "安全"), Risk(b + 2));
            // A save without DeliveryId is refused.
            Assert.False((bool)Api.Post("Deliver/SaveArrivalPlan", new { ExpectedArrivalDate = Day(1) })["success"]);
        }

        [Fact]
        public void J17_BatchArrivalImportReplacesBatches()
        {
            const int b = 4200400; const string p = "BRD-17-";
            Reset(b, p);
            Schedule(b, p + "P");
            Delivery(b + 1, b, p + "A", "DeliveryRisk=N'安全'");
            Plan(b + 1, 1, 1, 9); Plan(b + 1, 2, 2, 9);
            // Batches 1 and 2 exist before the import and must be replaced, not added to.
            Req(b, p + "A", 1, 4);

            // "M月d日" has no year: the 5th of next month is read in next month's year, also in December
            var next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 5).AddMonths(1);
            // The date columns are not in date order, yet batches come out numbered by date.
            var header = new[] { "子项物料编码", next.ToString("M月d日"), DateTime.Today.AddDays(3).ToString("yyyy/M/d") };
            // p+"X" has no delivery row and is reported in NotFound; its empty cell adds nothing.
            var r = Api.Post("Deliver/ImportBatchArrivalPlan", new { FileBase64 = Workbook(header, new[] { p + "A", "7", "5" }, new[] { p + "X", "1", "" }) });
            Assert.True((bool)r["Result"], r.ToString());
            // Two batches are inserted (5 on day 3, 7 next month) and the two old batches deleted.
            Assert.Equal((2, 2), ((int)r["Inserted"], (int)r["Deleted"]));
            Assert.Equal(p + "X", (string)r["NotFound"].Single());
            var plans = Detail(b + 1)["ArrivalPlans"];
            Assert.Equal(new[] { ("1", Day(3), "5"), ("2", next.ToString("yyyy-MM-dd"), "7") },
                plans.Select(x => ((string)x["BatchNo"], (string)x["ExpectedArrivalDate"], (string)x["ArrivalQty"])));
            // nothing in stock and 4 needed tomorrow: the line stops tomorrow, before the first new batch
            Assert.Equal((Day(1), Day(3), "断线"), Risk(b + 1));

            // One unreadable header date rejects the whole file, and the two batches from the
            // first import stay.
            r = Api.Post("Deliver/ImportBatchArrivalPlan", new { FileBase64 = Workbook(new[] { "子项物料编码", Day(6), "abc" }, new[] { p + "A", "1", "1" }) });
            Assert.False((bool)r["Result"]);
            Assert.Contains("[abc]", (string)r["Message"]);
            Assert.Equal(2, Detail(b + 1)["ArrivalPlans"].Count());
        }

        static JToken LineSide(string query) => Api.Get("Deliver/GetProductionDeliveryList?" + query);

        [Fact]
        public void J18_LineSideStockListSaveDelete()
        {
            const int b = 4200500; const string p = "BRD-18-";
            Reset(b, p);
            // A new code reports 新增成功.
            Assert.Equal("新增成功", (string)Api.Post("Deliver/SaveProductionDelivery", new { MaterialCode = p + "A", MaterialName = "甲", LineSideStock = 5, StockDate = Day(0) })["message"]);
            // Saving the same code without Id overwrites that row with quantity 8.5 and
            // yesterday's date.
            Assert.True((bool)Api.Post("Deliver/SaveProductionDelivery", new { MaterialCode = p + "A", MaterialName = "甲", LineSideStock = 8.5, StockDate = Day(-1) })["success"]);
            Api.Post("Deliver/SaveProductionDelivery", new { MaterialCode = p + "B", LineSideStock = 2 });

            var list = LineSide($"keyword={p}");
            Assert.Equal(2, (int)list["total"]);
            var a = list["data"][0];
            Assert.Equal((p + "A", "8.5", Day(-1)), ((string)a["MaterialCode"], (string)a["LineSideStock"], (string)a["StockDate"]));
            // B has no stock date, so it drops out of a date-range filter.
            Assert.Equal(p + "A", (string)LineSide($"keyword={p}&dateStart={Day(-2)}&dateEnd={Day(0)}")["data"].Single()["MaterialCode"]);
            int idA = (int)a["Id"], idB = (int)list["data"][1]["Id"];
            Assert.Equal(p + "B", (string)LineSide($"keyword={p}&id={idB}")["data"].Single()["MaterialCode"]);

            // Giving B the code of A is refused, while a new code is accepted.
            Assert.False((bool)Api.Post("Deliver/SaveProductionDelivery", new { Id = idB, MaterialCode = p + "A", LineSideStock = 1 })["success"]);
            Assert.True((bool)Api.Post("Deliver/SaveProductionDelivery", new { Id = idB, MaterialCode = p + "C", LineSideStock = 1 })["success"]);
            Assert.True((bool)Api.Post("Deliver/DeleteProductionDelivery", new { Ids = new[] { idA } })["success"]);
            Assert.Equal(p + "C", (string)LineSide($"keyword={p}")["data"].Single()["MaterialCode"]);
            // An empty id list is refused.
            Assert.False((bool)Api.Post("Deliver/DeleteProductionDelivery", new { Ids = new int[0] })["success"]);
        }

        [Fact]
        public void J19_LineSideImportFromTemplateAndExport()
        {
            const int b = 4200600; const string p = "BRD-19-";
            Reset(b, p);
            // A exists beforehand, so the import updates it and inserts B.
            TestData.Sql($"INSERT INTO Production_Delivery (MaterialCode, MaterialName, LineSideStock) VALUES ('{p}A', N'旧', 1)");
            var header = Download("Deliver/DownloadProductionDeliveryTemplate")[0];
            // The row with no code is skipped without counting as failed. B's unreadable date is
            // stored empty, not failed.
            var file = Workbook(header, new[] { p + "A", "名A", "12", Day(-2) }, new[] { p + "B", "名B", "3.5", "不是日期" }, new[] { "", "空行", "1", "" });
            var r = Api.Post("Deliver/ImportProductionDelivery", new { FileContent = file, FileName = "x.xls" });
            Assert.True((bool)r["success"], r.ToString());
            // 1 inserted (B), 1 updated (A), 0 failed.
            Assert.Equal((1, 1, 0), ((int)r["inserted"], (int)r["updated"], (int)r["failed"]));

            var all = Download($"Deliver/ExportProductionDeliveryExcel?keyword={p}");
            // The export uses the template's header.
            Assert.Equal(header, all[0]);
            Assert.Equal(new[] { p + "A", "名A", "12", Day(-2) }, all[1]);
            Assert.Equal(new[] { p + "B", "名B", "3.5", "" }, all[2]);
            // B has no date, so it is left out once dateStart is given.
            var filtered = Download($"Deliver/ExportProductionDeliveryExcel?keyword={p}&dateStart={Day(-3)}");
            Assert.Equal(p + "A", filtered.Skip(1).Single()[0]);
        }

        [Fact]
        public void J20_SiteBoard()
        {
            const int b = 4200700; const string p = "BRD-20-";
            Reset(b, p);
            Schedule(b, p + "P");
            Delivery(b + 1, b, p + "A", $"ProductTypes=N'{p}X', AvailableStock=0, ExpectedStopDate='{Day(1)}', DeliveryRisk=N'断线'");
            // ProductTypes is a comma list, so B counts under both X and Y.
            Delivery(b + 2, b, p + "B", $"ProductTypes=N'{p}X,{p}Y', AvailableStock=0, ExpectedStopDate='{Day(1)}', ExpectedArrivalDate='{Day(1)}', DeliveryRisk=N'预警'");
            Delivery(b + 3, b, p + "C", $"ProductTypes=N'{p}Y', DeliveryRisk=N'安全'");
            // An empty ProductTypes places D under 未分类.
            Delivery(b + 4, b, p + "D", "ProductTypes=N'', DeliveryRisk=N'安全'");
            Req(b, p + "A", 1, 5); Req(b, p + "A", 2, 7); Req(b, p + "B", 1, 5);
            Plan(b + 2, 1, 1, 1); Plan(b + 3, 1, -2, 4, "已到货");

            var stats = Api.Get($"Deliver/GetBoardStats?productType={p}X")["Data"];
            // X holds A (断线) and B (预警).
            Assert.Equal((2, 1, 1, 0), ((int)stats["total"], (int)stats["danger"], (int)stats["warn"], (int)stats["safe"]));
            // Y with risk 安全 finds only C.
            Assert.Equal(1, (int)Api.Get($"Deliver/GetBoardStats?productType={p}Y&risk=安全")["Data"]["safe"]);

            var groups = Api.Get("Deliver/GetBoardGroups")["Data"];
            JToken Group(string type) => groups.Single(g => (string)g["ProductType"] == type);
            // A group with any 断线 row is 需处理; warnings alone give 关注.
            Assert.Equal(("2", "1", "1", "需处理"), ((string)Group(p + "X")["MaterialCount"], (string)Group(p + "X")["DangerCount"], (string)Group(p + "X")["WarnCount"], (string)Group(p + "X")["Status"]));
            Assert.Equal(("2", "0", "1", "关注"), ((string)Group(p + "Y")["MaterialCount"], (string)Group(p + "Y")["DangerCount"], (string)Group(p + "Y")["WarnCount"], (string)Group(p + "Y")["Status"]));
            // The count is a lower bound only, since other rows in the table may lack a type too.
            Assert.True((int)Group("未分类")["MaterialCount"] >= 1);

            var detail = Api.Get($"Deliver/GetBoardDetail?keyword={p}&pageSize=3");
            Assert.Equal(4, (int)detail["Total"]);
            var a = detail["Data"][0];
            // TotalRequirement is 12 = 5 + 7, DailyReq is the peak day's 7, and the need runs from
            // day 1 to day 2.
            Assert.Equal((p + "A", "12", "7", Day(1), Day(2)), ((string)a["ChildMaterialId"], (string)a["TotalRequirement"], (string)a["DailyReq"], (string)a["FirstNeedDate"], (string)a["LastNeedDate"]));
            // Row 3 is C, whose only batch has status 已到货 and quantity 4.
            Assert.Equal("4", (string)detail["Data"][2]["ArrivedQty"]);

            var gantt = Api.Get($"Deliver/GetGanttData?productType={p}");
            // There is one row per requirement day. B shows its stored expected arrival; A has
            // none.
            Assert.Equal(new[] { (p + "A", Day(1), ""), (p + "A", Day(2), ""), (p + "B", Day(1), Day(1)) },
                gantt["Data"].Select(x => ((string)x["ChildMaterialId"], (string)x["PlanDate"], (string)x["ArrivalExpectedDate"])));
            // The range reaches at least the schedule's end at today+30.
            Assert.True(string.Compare((string)gantt["EndDate"], Day(30)) >= 0);

            var summary = Api.Get("Deliver/GetBoardSummary");
            // Counts cover the whole table, so only lower bounds hold.
            Assert.True((int)summary["TotalMaterials"] >= 4 && (int)summary["DangerMaterials"] >= 1 && (int)summary["WarnMaterials"] >= 1 && (int)summary["SafeMaterials"] >= 2, summary.ToString());
        }

        /// <summary>Material p+"M" in the schedules of products P1 (safe, 100 available) and P2 (stops tomorrow);
        /// p+"N" in P1 only. BOM rows: M in P1, P2 and, virtual, P3.</summary>
        static void FeedingBoard(int b, string p)
        {
            Reset(b, p);
            Schedule(b, p + "P1"); Schedule(b + 1, p + "P2");
            // M has two delivery rows from different schedules, with different risks, stocks,
            // suppliers and BOM levels. The asserts on the merged row depend on these values.
            Delivery(b + 11, b, p + "M", $"ProductTypes=N'{p}X', AvailableStock=100, ZhenZeStock=7, ERPStockQty=7, Supplier=N'S1', ExpectedArrivalDate='{Day(4)}', DeliveryRisk=N'安全', BOMLevel=2");
            Delivery(b + 12, b + 1, p + "M", $"ProductTypes=N'{p}Y', AvailableStock=0, ZhenZeStock=9, ERPStockQty=9, Supplier=N'S2', ExpectedStopDate='{Day(1)}', DeliveryRisk=N'断线', MaterialName=N'名{p}M（长）'");
            Delivery(b + 13, b, p + "N", $"ProductTypes=N'{p}X', DeliveryRisk=N'安全'");
            // M's daily need is 3 + 2 = 5 on day 1 and 4 on day 2.
            Req(b, p + "M", 1, 3); Req(b + 1, p + "M", 1, 2); Req(b + 1, p + "M", 2, 4);
            Plan(b + 11, 1, 4, 6);
            // P3 is virtual and must not appear among M's products.
            TestData.Sql($@"INSERT INTO Product_BOM_Detail (ProductCode, BOMVersion, ChildMaterialId, IsVirtual) VALUES
                ('{p}P2', 'V1', '{p}M', 0), ('{p}P1', 'V1', '{p}M', 0), ('{p}P3', 'V1', '{p}M', 1)");
        }

        [Fact]
        public void J21_FeedingBoard()
        {
            const int b = 4200800; const string p = "BRD-21-";
            FeedingBoard(b, p);
            // N's stock sits in two stock rows: 30 + 12 = 42.
            TestData.Sql($@"INSERT INTO T_BD_MATERIAL (FINTERID, FNUMBER, FCOMPANYID) VALUES ({b}, '{p}M', 986610), ({b + 1}, '{p}N', 986610);
                INSERT INTO T_STK_INVENTORY (FMATERIALID, FSTOCKID, FQTY) VALUES ({b + 1}, 1, 30), ({b + 1}, 2, 12)");

            var risk = Api.Get($"Deliver/GetBoardRiskList?keyword={p}");
            Assert.True((bool)risk["Success"], risk.ToString());
            // M's two delivery rows appear as one entry.
            Assert.Equal(new[] { p + "M", p + "N" }, risk["Data"].Select(x => (string)x["ChildMaterialId"]));
            Assert.Equal(p + "N", (string)Api.Get($"Deliver/GetBoardRiskList?keyword={p}&page=2&pageSize=1")["Data"].Single()["ChildMaterialId"]);
            // The risk filter applies before merging, so only P2's row of M remains, with stock 0
            // and supplier S2.
            var danger = Api.Get($"Deliver/GetBoardRiskList?keyword={p}&risk=断线")["Data"].Single();
            Assert.Equal(("0", "S2"), ((string)danger["AvailableStock"], (string)danger["Supplier"]));
            Assert.Equal(new[] { p + "M", p + "N" }, Api.Get($"Deliver/GetBoardRiskList?productType={p}X")["Data"].Select(x => (string)x["ChildMaterialId"]));

            var gantt = Api.Get($"Deliver/GetBoardGantt?productType={p}Y")["Data"].Single();
            Assert.Equal((b + 12, p + "P2"), ((int)gantt["DeliveryId"], (string)gantt["ProductCode"]));
            // Requirement is keyed by date and comes from P2's schedule only: 2 on day 1, 4 on day
            // 2.
            Assert.Equal((2, 2.0, 4.0), (gantt["Requirement"].Count(), (double)gantt["Requirement"][Day(1)], (double)gantt["Requirement"][Day(2)]));
            var withArrival = Api.Get($"Deliver/GetBoardGantt?productType={p}X&risk=安全")["Data"].Single(x => (int)x["DeliveryId"] == b + 11);
            Assert.Equal((Day(4), 6.0), ((string)withArrival["Arrival"].Single()["date"], (double)withArrival["Arrival"].Single()["qty"]));

            // each material's stock and each delivery row count once: M has two rows, N two stock rows
            TestData.Sql($"INSERT INTO T_STK_INVENTORY (FMATERIALID, FSTOCKID, FQTY) VALUES ({b}, 1, 650); UPDATE Material_Delivery SET DeliveryRisk=N'预警' WHERE Id={b + 13}");
            var shared = Api.Get($"Deliver/GetSharedMaterial?childMaterialId={p}M")["Data"].Single();
            // Two products, one 断线 row, and stock 650 from T_STK_INVENTORY counted once.
            Assert.Equal(("2", "1", "0", "650"), ((string)shared["ProductCount"], (string)shared["DangerCount"], (string)shared["WarnCount"], (string)shared["TotalStock"]));
            var sharedN = Api.Get($"Deliver/GetSharedMaterial?childMaterialId={p}N")["Data"].Single();
            // N has 30 + 12 = 42 in stock and the 预警 set just above.
            Assert.Equal(("42", "1"), ((string)sharedN["TotalStock"], (string)sharedN["WarnCount"]));
        }

        [Fact]
        public void RiskListMergesDeliveriesAcrossProducts()
        {
            const int b = 4200900; const string p = "BRD-MG-";
            FeedingBoard(b, p);
            // ERP: an audited mass requisition (4) and one not audited; mass PO lines 6 and 50 (research project GSSH, left out); research PO 1
            TestData.Sql($@"INSERT INTO T_BD_MATERIAL (FINTERID, FNUMBER, FCOMPANYID) VALUES ({b}, '{p}M', 986610);
                INSERT INTO T_BAS_BILLTYPE (FINTERID, FNUMBER) VALUES ({b + 50}, 'CGSQD01_SYS'), ({b + 51}, 'CGDD01_SYS'), ({b + 52}, 'CGDD11_SYS');
                INSERT INTO T_BAS_ASSISTANTDATAENTRY (FINTERID, FNUMBER) VALUES ({b + 53}, 'GSSH');
                INSERT INTO P_PUR_Requisition (FINTERID, FBILLTYPEID, FSTATUS, FDATE) VALUES ({b + 60}, {b + 50}, 40, GETDATE()), ({b + 61}, {b + 50}, 30, GETDATE());
                INSERT INTO P_PUR_RequisitionENTRY (FINTERID, FMATERIALID, FQTY) VALUES ({b + 60}, {b}, 4), ({b + 61}, {b}, 100);
                INSERT INTO T_PUR_POORDER (FINTERID, FBILLTYPEID, FSTATUS, FDATE) VALUES ({b + 70}, {b + 51}, 40, GETDATE()), ({b + 71}, {b + 52}, 40, GETDATE());
                INSERT INTO T_PUR_POORDERENTRY (FENTRYID, FINTERID, FMATERIALID, FQTY, F_RESEARCHPROJECT) VALUES
                    (1, {b + 70}, {b}, 6, NULL), (2, {b + 70}, {b}, 50, {b + 53}), (1, {b + 71}, {b}, 1, {b + 53})");
            // Stock is 9, from ERP alone, since nothing is received or line-side. In transit is 20
            // = 4 + 6 + 1 + 9; the unaudited 100 and the GSSH 50 are left out. Arrival is 15 = 9 +
            // 6.
            var m = Api.Get($"Deliver/GetBoardRiskList?keyword={p}")["Data"][0];
            // worst risk, earliest dates, largest stock, products from the BOM without virtual ones, peak of the daily sum
            Assert.Equal(("断线", Day(1), Day(4), "100", "9"), ((string)m["DeliveryRisk"], (string)m["ExpectedStopDate"],
                (string)m["ExpectedArrivalDate"], (string)m["AvailableStock"], (string)m["ZhenZeStock"]));
            // P3 is left out as virtual. BOMLevel takes the smaller value 1, MaterialName the
            // longer name, and DailyRequirement the day-1 sum 3 + 2 = 5.
            Assert.Equal((p + "P1," + p + "P2", "S2,S1", p + "Y," + p + "X", "1", "名" + p + "M（长）", "5"), ((string)m["ProductCode"],
                (string)m["Supplier"], (string)m["ProductType"], (string)m["BOMLevel"], (string)m["MaterialName"], (string)m["DailyRequirement"]));
            // stock: received + ERP + line-side; in transit: requisitions + orders + ERP stock; arrival: ERP stock + planned batches
            Assert.Equal(("9", "20", "15"), ((string)m["StockQty"], (string)m["InTransitQty"], (string)m["ArrivalPlanQty"]));
        }
    }
}
