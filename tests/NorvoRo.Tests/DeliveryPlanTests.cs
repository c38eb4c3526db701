/*
 * Checks the delivery-planning API end to end against a shared database, with each test resetting
 * its own 'PLN-' rows and the ERP rows numbered 4100000-4100999 through Setup. Tests create
 * schedules through the API, start the background recalculations and poll their progress. They
 * then read the result tables directly with SQL, or import spreadsheets built in memory. The
 * helpers turn API and table output into compact strings, so each case compares one formatted
 * string or array. Dates are offsets from today, so the stop-date and risk outcomes do not depend
 * on when the suite runs.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>J8-J14: BOM expansion, material picker, schedules, schedule import, requirement and delivery recalcs.
    /// Own rows: codes 'PLN-*', ERP ids 4100000-4100999.</summary>
    public class DeliveryPlanTests
    {
        /// <summary>
        /// Formats a day offset from today as yyyy-MM-dd, the same text used in SQL literals, API
        /// payloads and expected strings, so all three compare as plain strings.
        /// </summary>
        static string Day(int n) => DateTime.Today.AddDays(n).ToString("yyyy-MM-dd");

        // ERP: P's BOM = A x2 + virtual V (own BOM: C x3/2, A x1), P's older BOM P0 = C x1; Q's BOM = X x2, X's BOM = Q x3 (cycle) + Y x4.
        // Stock of C: 10/20/30 in the three warehouses (+1000 elsewhere), receipt 20 - in-stock 5 - return 2,
        // requisition 100, order 60 (supplier/buyer), line side 7.
        static void Setup()
        {
            // Each ERP table in this list is keyed by FINTERID, and the Concat below turns it into
            // one range DELETE per table.
            var erp = "T_BD_MATERIAL,T_BD_MATERIAL_CATEGORY,T_BD_BOM,T_BD_BOMENTRY,T_BD_STOCK,T_BD_SUPPLIER,T_BAS_BILLTYPE,"
                + "P_PUR_Requisition,P_PUR_RequisitionENTRY,T_PUR_POORDER,T_PUR_POORDERENTRY,T_PUR_RECEIVE,T_PUR_RECEIVEENTRY";
            // Deletes children before parents (arrival plans through their delivery ids, BOM
            // detail before master), then reinserts the fixture. Rows that tests add with
            // ScheduleId -4100 carry PLN- codes, so this same sweep removes them. Because every
            // test starts here, no test depends on the order the tests run in.
            TestData.Sql(@"
DELETE FROM Arrival_Plan WHERE DeliveryId IN (SELECT Id FROM Material_Delivery WHERE ChildMaterialId LIKE 'PLN-%');
DELETE FROM Material_Delivery WHERE ChildMaterialId LIKE 'PLN-%' OR ProductCode LIKE 'PLN-%';
DELETE FROM Material_Requirement WHERE ChildMaterialId LIKE 'PLN-%';
DELETE FROM Production_Schedule_Detail WHERE ProductCode LIKE 'PLN-%';
DELETE FROM Production_Schedule WHERE ProductCode LIKE 'PLN-%';
DELETE FROM Product_BOM_Detail WHERE ProductCode LIKE 'PLN-%';
DELETE FROM Product_BOM_Master WHERE ProductCode LIKE 'PLN-%';
DELETE FROM Production_Delivery WHERE MaterialCode LIKE 'PLN-%';
DELETE FROM T_BD_OPERATORENTRY WHERE FDETAILID BETWEEN 4100000 AND 4100999;
DELETE FROM T_STK_INVENTORY WHERE FMATERIALID BETWEEN 4100000 AND 4100999;
DELETE FROM T_STK_INSTOCKENTRY WHERE FMATERIALID BETWEEN 4100000 AND 4100999;
DELETE FROM T_PUR_MRBENTRY WHERE FMATERIALID BETWEEN 4100000 AND 4100999;
" + string.Concat(erp.Split(',').Select(t => $"DELETE FROM {t} WHERE FINTERID BETWEEN 4100000 AND 4100999;\n")) + $@"
INSERT INTO T_BD_MATERIAL (FINTERID,FNUMBER,FNAME,FSPECIFICATION,FERPCLSID,FCATEGORYID,FCOMPANYID,FDELETED) VALUES
 (4100001,'PLN-P',N'产品P','SP',2,4100090,986610,0),(4100002,'PLN-A',N'物料A','SA',1,4100091,986610,0),
 (4100003,'PLN-V',N'虚拟V','',5,4100091,986610,0),(4100004,'PLN-C',N'物料C','SC',1,4100091,986610,0),
 (4100005,'PLN-Q',N'产品Q','',2,4100090,986610,0),(4100006,'PLN-X',N'物料X','',1,4100091,986610,0),
 (4100007,'PLN-Y',N'物料Y','',1,4100091,986610,0);
INSERT INTO T_BD_MATERIAL_CATEGORY (FINTERID,FNAME) VALUES (4100090,N'PLN成品'),(4100091,N'PLN原料');
INSERT INTO T_BD_BOM (FINTERID,FBILLNO,FMATERIALID,FCOMPANYID,FSTATUS,FCHECKDATE,FDELETED) VALUES
 (4100011,'PLN-BOM-P',4100001,986610,40,'2026-01-01',0),(4100012,'PLN-BOM-V',4100003,986610,40,'2026-01-01',0),
 (4100013,'PLN-BOM-Q',4100005,986610,40,'2026-01-01',0),(4100014,'PLN-BOM-X',4100006,986610,40,'2026-01-01',0),
 (4100015,'PLN-BOM-P0',4100001,986610,40,'2025-01-01',0);
INSERT INTO T_BD_BOMENTRY (FINTERID,FMATERIALID,FNUMERATOR,FDENOMINATOR,FISFEED,FBOMID,FDELETED) VALUES
 (4100011,4100002,2,1,0,NULL,0),(4100011,4100003,1,1,0,4100012,0),(4100012,4100004,3,2,0,NULL,0),
 (4100012,4100002,1,1,0,NULL,0),(4100013,4100006,2,1,0,4100014,0),(4100014,4100005,3,1,0,4100013,0),
 (4100014,4100007,4,1,0,NULL,0),(4100015,4100004,1,1,0,NULL,0);
INSERT INTO T_BD_STOCK (FINTERID,FNUMBER) VALUES (4100021,'CK059'),(4100022,'CK005'),(4100023,'CK032'),(4100024,'CK999');
INSERT INTO T_STK_INVENTORY (FMATERIALID,FSTOCKID,FQTY) VALUES (4100004,4100021,10),(4100004,4100022,20),(4100004,4100023,30),(4100004,4100024,1000);
INSERT INTO T_BAS_BILLTYPE (FINTERID,FNUMBER) VALUES (4100031,'CGSQD01_SYS'),(4100032,'CGDD01_SYS');
INSERT INTO T_BD_SUPPLIER (FINTERID,FNAME) VALUES (4100071,N'PLN供应商');
INSERT INTO T_BD_OPERATORENTRY (FDETAILID,FNAME) VALUES (4100081,N'PLN采购员');
INSERT INTO P_PUR_Requisition (FINTERID,FBILLTYPEID,FSTATUS,FDATE,FDELETED) VALUES (4100051,4100031,40,'{Day(0)}',0);
INSERT INTO P_PUR_RequisitionENTRY (FINTERID,FMATERIALID,FQTY) VALUES (4100051,4100004,100);
INSERT INTO T_PUR_POORDER (FINTERID,FBILLNO,FDATE,FBILLTYPEID,FSUPPLYID,FPURCHASERID,FSTATUS,FDELETED) VALUES (4100061,'PLN-PO1','{Day(0)}',4100032,4100071,4100081,40,0);
INSERT INTO T_PUR_POORDERENTRY (FENTRYID,FINTERID,FMATERIALID,FQTY,FDELETED) VALUES (1,4100061,4100004,60,0);
INSERT INTO T_PUR_RECEIVE (FINTERID,FBILLNO,FDATE,FSTATUS,FDELETED) VALUES (4100041,'PLN-RN1','{Day(0)}',40,0);
INSERT INTO T_PUR_RECEIVEENTRY (FENTRYID,FINTERID,FMATERIALID,FORDERBILLNO,FACTRECEIVEQTY,FDELETED) VALUES (1,4100041,4100004,'PLN-PO1',20,0);
INSERT INTO T_STK_INSTOCKENTRY (FSRCBILLNO,FMATERIALID,FREALQTY) VALUES ('PLN-RN1',4100004,5);
INSERT INTO T_PUR_MRBENTRY (FSRCBILLNO,FMATERIALID,FRMREALQTY) VALUES ('PLN-RN1',4100004,2);
INSERT INTO Production_Delivery (MaterialCode,LineSideStock) VALUES ('PLN-C',7);");
        }

        /// <summary>
        /// The BOM version is built from the code after its four-character prefix, so "PLN-P" maps
        /// to "PLN-BOM-P" and "PLN-Z" to "PLN-BOM-Z", which has no ERP BOM. The start and end dates
        /// are taken from the first and last entries, so callers pass days in date order and at
        /// least one day; an empty list makes First throw.
        /// </summary>
        static int SaveSchedule(string product, params (string Date, int Qty)[] daily) =>
            (int)Api.Post("Deliver/SaveSchedule", new
            {
                ProductCode = product, BOMVersion = "PLN-BOM-" + product.Substring(4), ProductType = "PLN型",
                PlanStartDate = daily.First().Date, PlanEndDate = daily.Last().Date,
                daily = daily.Select(d => new { PlanDate = d.Date, DailyOutput = d.Qty })
            })["data"]["id"];

        /// <summary>
        /// Polls every 500 ms for up to 600 rounds (about five minutes). It returns the first
        /// response whose status is anything but "running", including a failed one, so callers
        /// assert the status themselves.
        /// </summary>
        static JToken Until(string path)
        {
            for (int i = 0; i < 600; i++)
            {
                var p = Api.Get(path);
                if ((string)p["status"] != "running") return p;
                Thread.Sleep(500);
            }
            throw new TimeoutException(path);
        }

        /// <summary>ChildMaterialId → "BOMUsageQty:req1,req2.." of one schedule, ordered by day.</summary>
        static string Requirement(int scheduleId) => string.Join(" ", TestData.Sql(
            $"SELECT ChildMaterialId, BOMUsageQty, DailyRequirement FROM Material_Requirement WHERE ScheduleId={scheduleId} ORDER BY ChildMaterialId, PlanDate")
            .AsEnumerable().GroupBy(r => (string)r[0])
            .Select(g => $"{g.Key}={decimal.Parse(g.First()[1].ToString()):0.##}:" + string.Join(",", g.Select(r => $"{decimal.Parse(r[2].ToString()):0.##}"))));

        /// <summary>
        /// The file content travels as base64 next to its name. The XML-spreadsheet and binary
        /// imports below both use "s.xls", so the importer has to tell those formats apart by
        /// content rather than by extension.
        /// </summary>
        static JToken Import(string fileName, byte[] bytes) =>
            Api.Post("Deliver/ImportScheduleExcel", new { FileName = fileName, FileContent = Convert.ToBase64String(bytes) });

        /// <summary>A minimal .xlsx: texts in the shared strings (or inline), numbers as values.</summary>
        static byte[] Xlsx(bool inline, params string[][] rows)
        {
            // Any cell that does not parse as a decimal, dates such as yyyy-MM-dd included, is
            // kept as text. Distinct keeps one shared-string entry per text, so the IndexOf below
            // gives a stable index.
            var texts = rows.SelectMany(r => r).Where(c => !decimal.TryParse(c, out _)).Distinct().ToList();
            // The column letter is 'A' plus the index, which covers only up to 26 columns. Numbers
            // become plain values, and texts become either inline strings or references into the
            // shared strings.
            string Cell(string c, int col, int row) => decimal.TryParse(c, out _)
                ? $"<c r=\"{(char)('A' + col)}{row}\"><v>{c}</v></c>"
                : inline ? $"<c r=\"{(char)('A' + col)}{row}\" t=\"inlineStr\"><is><t>{c}</t></is></c>"
                : $"<c r=\"{(char)('A' + col)}{row}\" t=\"s\"><v>{texts.IndexOf(c)}</v></c>";
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            var ms = new MemoryStream();
            // The archive is opened with leaveOpen set to true, so the stream is still readable
            // after disposal writes the zip directory. ToArray runs only after the using block for
            // that reason.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // Each entry's writer is disposed at once, which flushes its XML into the archive
                // before the next entry is created.
                void Add(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
                // The package holds just these two parts, so a successful import shows that the
                // reader finds the sheet and the shared strings by these paths.
                Add("xl/sharedStrings.xml", $"<sst {ns}>" + string.Concat(texts.Select(t => $"<si><t>{t}</t></si>")) + "</sst>");
                // Empty strings produce no cell element, so a row can have gaps while the other
                // cells keep their column letters. Row numbers are 1-based.
                Add("xl/worksheets/sheet1.xml", $"<worksheet {ns}><sheetData>" + string.Concat(rows.Select((r, i) =>
                    $"<row r=\"{i + 1}\">" + string.Concat(r.Select((c, j) => c == "" ? "" : Cell(c, j, i + 1))) + "</row>")) + "</sheetData></worksheet>");
            }
            return ms.ToArray();
        }

        /// <summary>Daily output of the imported PLN-P schedule that starts on that day, as "date=qty,..".</summary>
        static string ImportedDaily(string start)
        {
            // The start date identifies the schedule, so every import in a test uses different
            // first dates. Rows[0] throws when no imported schedule starts on that day.
            var id = TestData.Sql($"SELECT Id FROM Production_Schedule WHERE ProductCode='PLN-P' AND PlanStartDate='{start}'").Rows[0][0];
            var daily = Api.Get($"Deliver/GetScheduleDetail?id={id}")["data"]["daily"];
            return string.Join(",", daily.Select(d => $"{d["PlanDate"]}={d["DailyOutput"]}"));
        }

        [Fact]
        public void J08_ExpandBomViewAndRegister()
        {
            Setup();
            // An empty BOM version makes the service pick a BOM itself; the GetBomDetail query for
            // PLN-BOM-P below shows that it chose PLN-BOM-P, not the older PLN-BOM-P0. The count
            // of 4 is A, the virtual V and V's two children. The detail view leaves V out, so it
            // shows three rows.
            var expanded = Api.Post("Deliver/ExpandBom", new { ProductCode = "PLN-P", BOMVersion = "" });
            Assert.Equal(4, (int)expanded["count"]);
            var virt = TestData.Sql("SELECT ParentMaterialId, Level FROM Product_BOM_Detail WHERE ProductCode='PLN-P' AND IsVirtual=1");
            Assert.Equal("PLN-P 1", $"{virt.Rows[0][0]} {virt.Rows[0][1]}");

            var detail = Api.Get("Deliver/GetBomDetail?productCode=PLN-P&bomVersion=PLN-BOM-P")["data"];
            // Usage is numerator over denominator: V's child C has 3/2, which shows as 1.5.
            Assert.Equal(new[] { "1 PLN-P>PLN-A 2 物料A", "2 PLN-V>PLN-A 1 物料A", "2 PLN-V>PLN-C 1.5 物料C" },
                detail.Select(d => $"{d["Level"]} {d["ParentMaterialId"]}>{d["ChildMaterialId"]} {d["UsageQty"]} {d["MaterialName"]}"));

            Assert.Equal(1, (int)Api.Post("Deliver/ExpandBom", new { ProductCode = "PLN-P", BOMVersion = "PLN-BOM-P0" })["count"]);
            Assert.Equal("PLN-C", (string)Api.Get("Deliver/GetBomDetail?productCode=PLN-P&bomVersion=PLN-BOM-P0")["data"].Single()["ChildMaterialId"]);

            // Q's flattened BOM gives X, Q reached again through X, and Y. That makes FlatRows 3,
            // because the second visit to X is skipped.
            var registered = Api.Post("Deliver/AutoRegisterProduct", new { ProductCode = "PLN-Q" });
            Assert.True((bool)registered["Success"], (string)registered["Message"]);
            Assert.Equal("PLN-BOM-Q 产品Q 3", $"{registered["BOMVersion"]} {registered["ProductName"]} {registered["FlatRows"]}");

            // An unknown code fails with a message naming the material master table and the code.
            var unknown = Api.Post("Deliver/ExpandBom", new { ProductCode = "PLN-NONE" });
            Assert.False((bool)unknown["success"]);
            Assert.Contains("未在物料主数据[T_BD_MATERIAL]中找到产品编码[PLN-NONE]", (string)unknown["msg"]);
        }

        [Fact]
        public void J09_MaterialPickerAndOptions()
        {
            Setup();
            // Names containing 虚拟 are excluded, so 6 of the 7 PLN materials match. The results are
            // ordered by code (A, C, P, Q, X, Y), so page 2 of size 2 is P and Q, both of which
            // have a BOM.
            var page = Api.Get("Deliver/GetKingdeeMaterials?codeOp=开始于&codeVal=PLN-&nameOp=不包含&nameVal=虚拟&page=2&pageSize=2");
            Assert.Equal(6, (int)page["total"]);
            Assert.Equal(new[] { "PLN-P PLN-BOM-P True", "PLN-Q PLN-BOM-Q True" },
                page["data"].Select(m => $"{m["code"]} {m["bomVersion"]} {m["hasBom"]}"));
            var products = Api.Get("Deliver/GetKingdeeMaterials?codeVal=PLN-&category=PLN成品")["data"];
            Assert.Equal(new[] { "PLN-P", "PLN-Q" }, products.Select(m => (string)m["code"]));
            // 为空 / 不为空 take no value: V, Q, X and Y have no spec, P, A and C have one
            Assert.Equal((4, 3), ((int)Api.Get("Deliver/GetKingdeeMaterials?codeOp=开始于&codeVal=PLN-&specOp=为空")["total"],
                (int)Api.Get("Deliver/GetKingdeeMaterials?codeOp=开始于&codeVal=PLN-&specOp=不为空")["total"]));

            // The options lists are filled from these application tables, so one row in each is
            // enough for its value to appear.
            TestData.Sql(@"INSERT INTO Product_BOM_Master (ProductCode,BOMVersion,ProductName,Status) VALUES ('PLN-OPT','PLN-OPTV',N'选项',1);
INSERT INTO Material_Delivery (ScheduleId,ChildMaterialId,Supplier,Purchaser) VALUES (-4100,'PLN-OPT',N'PLN供应商甲',N'PLN采购员甲');
INSERT INTO Production_Schedule (ProductCode,BOMVersion,ProductType) VALUES ('PLN-OPT','PLN-OPTV',N'PLN型号');");
            var options = Api.Get("Deliver/GetOptions")["data"];
            Assert.Contains("PLN-OPT", options["productCodes"].Values<string>());
            Assert.Contains("PLN-OPTV", options["bomVersions"].Values<string>());
            Assert.Contains("PLN供应商甲", options["suppliers"].Values<string>());
            Assert.Contains("PLN采购员甲", options["purchasers"].Values<string>());
            Assert.Contains("PLN型号", options["productTypes"].Values<string>());
        }

        [Fact]
        public void J10_ScheduleSaveListDetailDelete()
        {
            Setup();
            // The list row sums daily output (5 + 7 = 12), takes the largest day (7) and counts
            // the days (2).
            int id = SaveSchedule("PLN-P", (Day(1), 5), (Day(2), 7));
            var list = Api.Get("Deliver/GetScheduleList?productCode=PLN-P");
            Assert.Equal(1, (int)list["total"]);
            var row = list["data"][0];
            Assert.Equal($"{id} 产品P 12 7 2", $"{row["Id"]} {row["ProductName"]} {row["TotalOutput"]} {row["MaxDaily"]} {row["DayCount"]}");
            var detail = Api.Get($"Deliver/GetScheduleDetail?id={id}")["data"];
            Assert.Equal($"{Day(1)} {Day(2)} PLN型 {Day(1)}=5,{Day(2)}=7", $"{detail["PlanStartDate"]} {detail["PlanEndDate"]} {detail["ProductType"]} "
                + string.Join(",", detail["daily"].Select(d => $"{d["PlanDate"]}={d["DailyOutput"]}")));

            // Without PlanEndDate the save is refused with the date message rather than an id.
            var refused = Api.Post("Deliver/SaveSchedule", new { ProductCode = "PLN-P", BOMVersion = "PLN-BOM-P", PlanStartDate = Day(1) });
            Assert.Equal("计划开始日和计划完成日不能为空", (string)refused["message"]);

            // PLN-A is still required by another schedule, PLN-C only by this one; this schedule's own rows go, with their plans
            TestData.Sql($@"INSERT INTO Material_Requirement (ScheduleId,ChildMaterialId,PlanDate,DailyRequirement) VALUES
 ({id},'PLN-A','{Day(1)}',1),({id},'PLN-C','{Day(1)}',1),(-4100,'PLN-A','{Day(1)}',1);
INSERT INTO Material_Delivery (ScheduleId,ChildMaterialId) VALUES ({id},'PLN-A'),({id},'PLN-C'),(-4100,'PLN-A');
INSERT INTO Arrival_Plan (DeliveryId) SELECT Id FROM Material_Delivery WHERE ChildMaterialId LIKE 'PLN-%';");
            // These delivery ids are captured before the delete, because once the delivery rows
            // are gone they are the only way to look up the arrival plans that hung off them.
            var own = string.Join(",", TestData.Sql($"SELECT Id FROM Material_Delivery WHERE ScheduleId={id}").AsEnumerable().Select(r => r[0]));
            Assert.True((bool)Api.Post("Deliver/DeleteSchedule", new { Id = id })["success"]);
            Assert.Equal(0, TestData.Sql($"SELECT Id FROM Production_Schedule WHERE Id={id}").Rows.Count);
            Assert.Equal(0, TestData.Sql($"SELECT ScheduleId FROM Material_Requirement WHERE ScheduleId={id}").Rows.Count);
            // After the delete, only the other schedule's PLN-A delivery survives, still holding
            // the one plan inserted for it.
            Assert.Equal(new[] { "-4100 PLN-A 1" }, TestData.Sql(@"SELECT ScheduleId, ChildMaterialId, (SELECT COUNT(*) FROM Arrival_Plan A WHERE A.DeliveryId=D.Id)
 FROM Material_Delivery D WHERE ChildMaterialId LIKE 'PLN-%'").AsEnumerable().Select(r => $"{r[0]} {r[1]} {r[2]}"));
            Assert.Equal(0, TestData.Sql($"SELECT Id FROM Arrival_Plan WHERE DeliveryId IN ({own})").Rows.Count);
        }

        [Fact]
        public void J11_BoardAndGanttGroupDailyOutput()
        {
            Setup();
            // The board and the Gantt view return the same saved days: the board nests them per
            // schedule, the Gantt gives one row per day.
            int id = SaveSchedule("PLN-P", (Day(1), 5), (Day(2), 7));
            var board = Api.Get("Deliver/GetScheduleBoard");
            var mine = board["data"].Single(s => (int)s["Id"] == id);
            Assert.Equal($"12 {Day(1)}=5,{Day(2)}=7", $"{mine["TotalOutput"]} " + string.Join(",", mine["Daily"].Select(d => $"{d["PlanDate"]}={d["DailyOutput"]}")));
            var gantt = Api.Get("Deliver/GetScheduleGantt")["data"].Where(r => (string)r["Id"] == id.ToString());
            Assert.Equal(new[] { $"{Day(1)}=5", $"{Day(2)}=7" }, gantt.Select(r => $"{r["PlanDate"]}={r["DailyOutput"]}"));
        }

        [Fact]
        public void J12_ImportScheduleFromXmlXlsxAndXls()
        {
            Setup();
            string[] header = { "产品编码", "BOM版本", "产品类型", Day(1), Day(2) };
            // Api.ExcelXml produces an XML spreadsheet that is given an .xls name here. Its header
            // row holds the fixed columns, then one column per date with that day's output.
            var xml = Import("s.xls", Api.ExcelXml(header, new[] { "PLN-P", "PLN-BOM-P", "XML", "3", "4" }));
            Assert.Equal(1, (int)xml["successCount"]);
            Assert.Equal($"{Day(1)}=3,{Day(2)}=4", ImportedDaily(Day(1)));

            // The header array is reused with new dates, so each import creates a separate
            // schedule that ImportedDaily can find by its start day.
            header[3] = Day(3); header[4] = Day(4);
            Assert.Equal(1, (int)Import("s.xlsx", Xlsx(false, header, new[] { "PLN-P", "PLN-BOM-P", "XLSX", "5", "6" }))["successCount"]);
            Assert.Equal($"{Day(3)}=5,{Day(4)}=6", ImportedDaily(Day(3)));
            header[3] = Day(5); header[4] = Day(6);
            Assert.Equal(1, (int)Import("s.xlsx", Xlsx(true, header, new[] { "PLN-P", "PLN-BOM-P", "INLINE", "7", "8" }))["successCount"]);
            Assert.Equal($"{Day(5)}=7,{Day(6)}=8", ImportedDaily(Day(5)));

            // The binary .xls comes from the test data folder, found relative to the build output
            // directory. Its dates are fixed in the file, not taken from today.
            var xls = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../data/schedule.xls"));
            Assert.Equal(1, (int)Import("s.xls", xls)["successCount"]);
            Assert.Equal("2026-01-05=9,2026-01-06=4", ImportedDaily("2026-01-05"));

            // With no header that reads as a date, the import fails with the no-date-columns
            // message.
            var noDates = Import("s.xls", Api.ExcelXml(new[] { "产品编码", "BOM版本", "备注" }, new[] { "PLN-P", "PLN-BOM-P", "x" }));
            Assert.False((bool)noDates["success"]);
            Assert.StartsWith("未找到日期产量列", (string)noDates["message"]);
            Setup(); // no future schedules left behind for others' delivery recalcs
        }

        [Fact]
        public void J13_RecalcScheduleWritesOutputTimesTotalUsage()
        {
            Setup();
            int id = SaveSchedule("PLN-P", (Day(1), 10), (Day(2), 20));
            // The call only starts the work and returns; the progress endpoint is polled until the
            // run leaves "running".
            Assert.True((bool)Api.Post("Deliver/RecalcSchedule", new { ScheduleId = id })["success"]);
            var done = Until($"Deliver/GetRecalcProgress?scheduleId={id}");
            Assert.True((string)done["status"] == "success", (string)done["message"]);
            // A = 2 (direct) + 1 x 1 (under virtual V); C = 1 x 3/2; V itself is not required
            Assert.Equal("PLN-A=3:30,60 PLN-C=1.5:15,30", Requirement(id));
        }

        [Fact]
        public void J14_RecalcDeliveryFillsErpStockStopDateAndRisk()
        {
            Setup();
            // A: an audited order of 20 with nothing received, a research requisition of 3 with no order
            TestData.Sql($@"INSERT INTO T_BAS_BILLTYPE (FINTERID,FNUMBER) VALUES (4100033,'CGSQD07_SYS');
INSERT INTO P_PUR_Requisition (FINTERID,FBILLTYPEID,FSTATUS,FDATE,FDELETED) VALUES (4100052,4100033,40,'{Day(0)}',0);
INSERT INTO P_PUR_RequisitionENTRY (FINTERID,FMATERIALID,FQTY) VALUES (4100052,4100002,3);
INSERT INTO T_PUR_POORDER (FINTERID,FBILLNO,FDATE,FBILLTYPEID,FSTATUS,FDELETED) VALUES (4100062,'PLN-PO2','{Day(0)}',4100032,40,0);
INSERT INTO T_PUR_POORDERENTRY (FENTRYID,FINTERID,FMATERIALID,FQTY,FDELETED) VALUES (1,4100062,4100002,20,0);");
            // With 100 on day 0, A needs 3 × 100 = 300 and C needs 1.5 × 100 = 150. On the next
            // day C needs 15.
            int id = SaveSchedule("PLN-P", (Day(0), 100), (Day(1), 10));
            // Z has no BOM in the ERP: its schedule keeps its requirement and the run names it
            int z = SaveSchedule("PLN-Z", (Day(0), 1));
            // This requirement row is inserted directly, because Z's recalc cannot expand a BOM
            // that the ERP does not have.
            TestData.Sql($"INSERT INTO Material_Requirement (ScheduleId,ChildMaterialId,PlanDate,DailyRequirement) VALUES ({z},'PLN-ZC','{Day(1)}',1)");
            // Starting is refused while another delivery calculation runs, so each refusal waits
            // for that run to finish, and up to five starts are tried before the start is
            // asserted.
            JToken Recalc()
            {
                JToken started = null;
                for (int i = 0; i < 5 && !(bool)(started = Api.Post("Deliver/RecalcDelivery", new { }))["success"]; i++)
                    Until("Deliver/GetDeliveryCalcProgress");
                Assert.True((bool)started["success"], (string)started["message"]);
                var done = Until("Deliver/GetDeliveryCalcProgress");
                Assert.True((string)done["status"] == "success", (string)done["message"]);
                return done;
            }
            Assert.Contains("[PLN-Z]", (string)Recalc()["message"]);
            Assert.Equal(1, TestData.Sql($"SELECT ScheduleId FROM Material_Requirement WHERE ScheduleId={z}").Rows.Count);

            // Decimals are printed with 0.## and dates as yyyy-MM-dd, so each row becomes a single
            // space-joined string.
            var rows = TestData.Sql($@"SELECT ChildMaterialId, ZhenZeStock, JinJiangStock, ZiYangStock, MassInTransit, ResearchInTransit, ReceivedQty, LineSideStock,
 AvailableStock, Supplier, Purchaser, ExpectedStopDate, DeliveryRisk FROM Material_Delivery WHERE ScheduleId={id} ORDER BY ChildMaterialId")
                .AsEnumerable().Select(r => string.Join(" ", r.ItemArray.Select(v => v is decimal d ? d.ToString("0.##") : v is DateTime t ? t.ToString("yyyy-MM-dd") : v.ToString())));
            // C: 60 in stock + 80 in transit (100-60 requested, 60-20 ordered) + 13 received + 7 line side = 160;
            // needs 150 today and 15 tomorrow. A has 20+3 in transit and needs 300 today.
            Assert.Equal(new[]
            {
                $"PLN-A 0 0 0 20 3 0 0 23   {Day(0)} 断线",
                $"PLN-C 10 20 30 80 0 13 7 160 PLN供应商 PLN采购员 {Day(1)} 断线",
            }, rows);

            // A plan of 1 for C tomorrow makes it 预警 (10+1-15 < 0 on the arrival day); a second recalc keeps the row and its plan
            int c = Convert.ToInt32(TestData.Sql($"SELECT Id FROM Material_Delivery WHERE ScheduleId={id} AND ChildMaterialId='PLN-C'").Rows[0][0]);
            // The plan is tied to the delivery row's Id, so the assertion after the recalc checks
            // that the same Id survives with the plan's arrival date.
            Assert.True((bool)Api.Post("Deliver/SaveArrivalPlan", new { DeliveryId = c, ExpectedArrivalDate = Day(1), ArrivalQty = 1 })["success"]);
            Recalc();
            var again = TestData.Sql($"SELECT Id, ExpectedArrivalDate, DeliveryRisk FROM Material_Delivery WHERE ScheduleId={id} AND ChildMaterialId='PLN-C'").Rows[0];
            Assert.Equal($"{c} {Day(1)} 预警", $"{again[0]} {(again[1] is DateTime t ? t.ToString("yyyy-MM-dd") : "-")} {again[2]}");
        }

        [Fact]
        public void StopDateWalkAndRiskOutcomes()
        {
            Setup();
            // No delivery recalc starts in this test, so the stop dates and risks below are
            // written through SaveArrivalPlan alone.
            SaveSchedule("PLN-P", (Day(0), 1), (Day(5), 1)); // the walk runs to the last schedule end
            // each material: 10 available (R4: 100), 4 needed a day on days 1-4
            string[] codes = { "PLN-R1", "PLN-R2", "PLN-R3", "PLN-R4" };
            // Each material gets one delivery row and four requirement rows of 4, on days 0 to 3.
            TestData.Sql(string.Concat(codes.Select(c => $"INSERT INTO Material_Delivery (ScheduleId,ChildMaterialId,AvailableStock) VALUES (-4100,'{c}',{(c == "PLN-R4" ? 100 : 10)});"
                + string.Concat(Enumerable.Range(0, 4).Select(d => $"INSERT INTO Material_Requirement (ScheduleId,ChildMaterialId,PlanDate,DailyRequirement) VALUES (-4100,'{c}','{Day(d)}',4);")))));
            // Each code has one delivery row, so Rows[0] finds its Id.
            int Delivery(string code) => Convert.ToInt32(TestData.Sql($"SELECT Id FROM Material_Delivery WHERE ChildMaterialId='{code}'").Rows[0][0]);
            void Arrival(string code, int day, int qty) => Assert.True((bool)Api.Post("Deliver/SaveArrivalPlan",
                new { DeliveryId = Delivery(code), ExpectedArrivalDate = Day(day), ArrivalQty = qty })["success"]);
            Arrival("PLN-R1", 1, 5);  // CalcStopDateGlobal's example: 6, 7, 3, -1: stops on day 4, after the arrival: 安全
            Arrival("PLN-R2", 2, 1);  // 6, 2, -1: stops on the arrival day: 预警
            Arrival("PLN-R3", 3, 1);  // 6, 2, -2: arrives after the stop date: 断线
            // PLN-R4 never runs short: no stop date, 安全
            var result = TestData.Sql("SELECT ChildMaterialId, ExpectedStopDate, DeliveryRisk FROM Material_Delivery WHERE ScheduleId=-4100 ORDER BY ChildMaterialId")
                .AsEnumerable().Select(r => $"{r[0]} {(r[1] is DateTime t ? t.ToString("yyyy-MM-dd") : "-")} {r[2]}");
            // R4 has 100 − 4 × 4 = 84 left at the end and never goes below zero, so it keeps no
            // stop date.
            Assert.Equal(new[] { $"PLN-R1 {Day(3)} 安全", $"PLN-R2 {Day(2)} 预警", $"PLN-R3 {Day(2)} 断线", "PLN-R4 - 安全" }, result);
        }

        [Fact]
        public void UsageMultipliesDownTheBomAndCyclesAreSkipped()
        {
            Setup();
            // With output 10, X needs 2 × 10 = 20, Q needs 2 × 3 × 10 = 60, and Y needs 2 × 4 × 10
            // = 80.
            int id = SaveSchedule("PLN-Q", (Day(1), 10));
            Api.Post("Deliver/RecalcSchedule", new { ScheduleId = id });
            Assert.Equal("success", (string)Until($"Deliver/GetRecalcProgress?scheduleId={id}")["status"]);
            // Q → X x2 → (Q x3 → X again: skipped), Y x4
            Assert.Equal("PLN-Q=6:60 PLN-X=2:20 PLN-Y=8:80", Requirement(id));
        }

        [Fact]
        public void ScheduleImportReadsHeaderDateFormats()
        {
            Setup();
            // a header with no year is read in this year, or in the next when that would be more than six months ago
            DateTime n = DateTime.Today.AddMonths(1), old = DateTime.Today.AddMonths(-7);
            // Days 5 to 9 exist in every month, so N always builds a valid date in next month.
            string N(int day) => new DateTime(n.Year, n.Month, day).ToString("yyyy-MM-dd");
            // The header covers month-day forms with 月/日/号, dashes, slashes and dots, full dates
            // including one with a weekday in parentheses, and a month seven months back. The last
            // column, 备注, is not a date and receives no value.
            string[] header = { "产品编码", "BOM版本", $"{n.Month}月5日", $"{n.Month}月6号", $"{n.Month:00}-07", $"{n.Month}/8", $"{n.Month}.9", "2020-01-10", "2020/01/11(周六)", $"{old.Month}-12", "备注" };
            Assert.Equal(1, (int)Import("s.xls", Api.ExcelXml(header, new[] { "PLN-P", "PLN-BOM-P", "1", "2", "3", "4", "5", "6", "7", "8" }))["successCount"]);
            // The values 1 to 8 go to the eight date columns in order. The daily list is sorted by
            // date, so the two full dates come first. The start date is the earliest header date.
            // The seven-months-back month is read in the following year.
            Assert.Equal($"2020-01-10=6,2020-01-11=7,{N(5)}=1,{N(6)}=2,{N(7)}=3,{N(8)}=4,{N(9)}=5,{old.Year + 1}-{old.Month:00}-12=8", ImportedDaily("2020-01-10"));
        }

        [Fact]
        public void ScheduleImportAddsContinuationRowsToThePreviousSchedule()
        {
            Setup();
            string[] header = { "产品编码", "BOM版本", "2020-02-01", "2020-02-02" };
            // Rows with a blank product code add to the schedule above them, even when they repeat
            // the BOM version. Day 1 gives 5 + 3 + 1 = 9, and day 2 gives 3 because "-" counts as
            // nothing and the others add 2 + 1.
            Import("s.xls", Api.ExcelXml(header, new[] { "PLN-P", "PLN-BOM-P", "5", "-" }, new[] { "", "", "3", "2" }, new[] { "", "PLN-BOM-P", "1", "1" }));
            Assert.Equal("2020-02-01=9,2020-02-02=3", ImportedDaily("2020-02-01"));
        }
    }
}
