/*
 * Integration tests that seed OA tables with TestData.Oa, ERP tables with TestData.Sql and ERP
 * form rows with TestData.WriteErp, then call the Procurement and Differential HTTP actions
 * through Api and check the JSON or status they return. Tests that use the tables first call Reset
 * with their own base b, so a rerun starts from the same rows. The helpers then derive every id
 * and bill number from b, so requests, lines, orders and receipts join as intended. Rating tests
 * compare totals before and after seeding, so rows left by other tests cancel out. One test
 * rewrites the shared Web.config and polls until the running program reports the new thresholds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>J25, J31, J33, J34, J38, J39: ERP bills (data file and ERP tables) joined with OA purchase requests.
    /// Each test owns the ids b..b+99 (OA rows, ERP table FINTERIDs) and the numbers "ERP-..{b}".</summary>
    public class ErpProcurementTests
    {
        /// <summary>Deletes the OA and ERP-table rows of ids b..b+99, then adds project b and material codes b+1..b+3 ("ERP-M{b+n}").</summary>
        static void Reset(int b)
        {
            // Shared range clause for all the deletes: a test's seeded rows all fall in b..b+99,
            // so this range clears exactly what an earlier run of the same test left behind.
            string r = $"BETWEEN {b} AND {b + 99}";
            // Detail rows are matched on id or mainid, so lines whose header is in the range go
            // too. The inserted project (id b) and materials (b+1..b+3) are what Request's yfxm
            // and Line's wlbmyf values point at.
            TestData.Oa($@"DELETE FROM formtable_main_23_dt1 WHERE id {r} OR mainid {r}; DELETE FROM formtable_main_23 WHERE id {r};
                DELETE FROM workflow_requestlog WHERE requestid {r}; DELETE FROM uf_gxyfxm WHERE id {r}; DELETE FROM uf_wlbm WHERE id {r};
                DELETE FROM formtable_main_24 WHERE id {r}; DELETE FROM hrmdepartment WHERE id {r}; DELETE FROM uf_cgsqzz WHERE id {r};
                DELETE FROM uf_oa_kingdee_dept WHERE id {r};
                INSERT INTO uf_gxyfxm (id, yfxm) VALUES ({b}, 'ERP-P{b}');
                INSERT INTO uf_wlbm (id, wlbm) VALUES ({b + 1}, 'ERP-M{b + 1}'), ({b + 2}, 'ERP-M{b + 2}'), ({b + 3}, 'ERP-M{b + 3}')");
            // Orders and receipts are deleted by FINTERID only, which is why DbOrder and DbReceipt
            // take their ids from the same b range.
            TestData.Sql($@"DELETE FROM T_PUR_POORDER WHERE FINTERID {r}; DELETE FROM T_PUR_POORDERENTRY WHERE FINTERID {r};
                DELETE FROM T_PUR_RECEIVE WHERE FINTERID {r}; DELETE FROM T_PUR_RECEIVEENTRY WHERE FINTERID {r}");
        }

        /// <summary>OA request id (= requestId) of this year, lcbh "YFCGSQ{id}", of project b; approved: node-844 approval "yyyy-MM-dd HH:mm:ss".</summary>
        static void Request(int id, string djbh, int b, string approved = null, string yt = "2")
        {
            // The request id doubles as requestId, and sqrq is the database's current date, so
            // every request counts as one of this year's.
            TestData.Oa($@"INSERT INTO formtable_main_23 (id, requestId, lcbh, djbh, sqrq, yfxm, yt)
                VALUES ({id}, {id}, 'YFCGSQ{id}', '{djbh}', DATE_FORMAT(CURDATE(), '%Y-%m-%d'), {b}, '{yt}')");
            // The approval text must be "yyyy-MM-dd HH:mm:ss": the first 10 characters become
            // operatedate and everything from index 11 becomes operatetime. A shorter string makes
            // Substring throw.
            if (approved != null)
                TestData.Oa($@"INSERT INTO workflow_requestlog (requestid, nodeid, logtype, operatedate, operatetime)
                    VALUES ({id}, 844, '0', '{approved.Substring(0, 10)}', '{approved.Substring(11)}')");
        }

        /// <summary>OA line id of request main; set: more columns, e.g. "dhrq='2026-03-01'".</summary>
        static void Line(int id, int main, string xh, string set = null) => TestData.Oa(
            $"INSERT INTO formtable_main_23_dt1 SET id={id}, mainid={main}, xh='{xh}', wlmc='W{id}'" + (set == null ? "" : ", " + set));

        /// <summary>ERP table order id, entry xh, from the request numbers src; status 40 = audited.</summary>
        static void DbOrder(int id, string date, string src, int xh = 1, int status = 40) => TestData.Sql(
            $@"INSERT INTO T_PUR_POORDER (FINTERID, FBILLNO, FDATE, FSTATUS, FDELETED) VALUES ({id}, 'ERP-PO{id}', '{date}', {status}, 0);
               INSERT INTO T_PUR_POORDERENTRY (FENTRYID, FINTERID, FMATERIALID, FQTY, FSRCBILLNO, FDELETED) VALUES ({xh}, {id}, 0, 10, N'{src}', 0)");

        /// <summary>ERP table receipt id of order ERP-PO{order}, entry xh (the OA line number).</summary>
        static void DbReceipt(int id, string date, int order, int xh, int qty = 4, int status = 40) => TestData.Sql(
            $@"INSERT INTO T_PUR_RECEIVE (FINTERID, FBILLNO, FDATE, FSTATUS, FDELETED) VALUES ({id}, 'ERP-RN{id}', '{date}', {status}, 0);
               INSERT INTO T_PUR_RECEIVEENTRY (FENTRYID, FINTERID, FMATERIALID, FORDERBILLNO, FBASEUNITQTY, FDELETED) VALUES ({xh}, {id}, 0, 'ERP-PO{order}', {qty}, 0)");

        /// <summary>PUR_PurchaseOrder line (FID = entry / 10) from request src; link: the requisition entry it came from.</summary>
        static JObject ErpOrder(string no, string status, string src, int entry, string mat, int qty, int link = 0) => new JObject
        {
            ["FID"] = entry / 10, ["FBILLNO"] = no, ["FDATE"] = "2026-03-05 00:00:00", ["FDocumentStatus"] = status, ["FSrcBillNo"] = src,
            ["FPOOrderEntry_FEntryID"] = entry, ["FMaterialId.FNumber"] = mat, ["FMaterialId.FName"] = "N" + mat,
            ["FMaterialId.FSPECIFICATION"] = "S" + mat, ["FQty"] = qty, ["FPOOrderEntry_Link_FSId"] = link, ["FPOOrderEntry_Link_FBaseUnitQty"] = qty
        };

        /// <summary>PUR_ReceiveBill line (FID = entry / 10) of order po, entry poEntry.</summary>
        static JObject ErpReceipt(string no, string date, string po, int entry, int poEntry, string mat, int qty) => new JObject
        {
            ["FID"] = entry / 10, ["FBILLNO"] = no, ["FDATE"] = date, ["FDocumentStatus"] = "C", ["FSrcBillNo"] = po,
            ["FDetailEntity_FEntryID"] = entry, ["FSrcEntryId"] = poEntry, ["FMaterialId.FNumber"] = mat, ["FMaterialId.FName"] = "N" + mat,
            ["FMaterialId.FSPECIFICATION"] = "S" + mat, ["FActReceiveQty"] = qty, ["FDetailEntity_Link_FSId"] = poEntry,
            ["FDetailEntity_Link_FBaseUnitQty"] = qty
        };


        /// <summary>
        /// Renders rated rows as "key:level:days" joined by spaces, sorted by key as strings. That
        /// matches numeric order only while keys have one digit or a common prefix, as in these
        /// tests.
        /// </summary>
        static string Levels(JToken list, string key = "xh") =>
            string.Join(" ", list.OrderBy(x => (string)x[key]).Select(x => $"{x[key]}:{x["riskLevel"]}:{x["days"]}"));

        /// <summary>
        /// The ERP data file holds three order lines and one receipt. ERP-PO2 is status "A" and has
        /// no receipt, and ERP-PO1's two lines are written out of entry order.
        /// </summary>
        [Fact]
        public void J33_OrdersAndReceiveNoticesOfARequest()
        {
            // WriteErp receives a whole JObject keyed by form name. Each test writes the forms it
            // reads, so data from an earlier test is not relied on.
            TestData.WriteErp(new JObject
            {
                ["PUR_PurchaseOrder"] = new JArray(ErpOrder("ERP-PO1", "C", "ERP-R33", 61000012, "ERP-MB", 3),
                    ErpOrder("ERP-PO1", "C", "ERP-R33", 61000011, "ERP-MA", 10), ErpOrder("ERP-PO2", "A", "ERP-R33", 61000021, "ERP-MA", 1)),
                ["PUR_ReceiveBill"] = new JArray(ErpReceipt("ERP-RN1", "2026-03-12 00:00:00", "ERP-PO1", 61000111, 61000011, "ERP-MA", 4))
            });
            // The test expects 4 transfer days here: the whole-day gap from the audit day (the
            // 1st) to the order day (the 5th), not the 3 days 14 hours between the exact times.
            var orders = Api.Get("Procurement/GetPurchaseOrders?reqBillNo=ERP-R33&pmAuditTime=2026-03-01 10:00");
            Assert.True((bool)orders["success"], orders.ToString());
            var order = orders["list"].Single(); // the draft ERP-PO2 is left out
            // FID 6100001 comes from 61000011 / 10. FDATE is expected without its time part.
            Assert.Equal(("6100001", "ERP-PO1", "2026-03-05", "C", 4), ((string)order["FID"], (string)order["FBILLNO"],
                (string)order["FDATE"], (string)order["FDocumentStatus"], (int)order["transferDays"]));

            // Lines were written with entry 61000012 first, yet are expected in entry order
            // 61000011, 61000012, each carrying the order date and source request number.
            var lines = Api.Get("Procurement/GetPurchaseOrderEntry?poBillNo=ERP-PO1")["list"];
            Assert.Equal(new[] { "61000011:ERP-MA:NERP-MA:SERP-MA:10:2026-03-05:ERP-R33", "61000012:ERP-MB:NERP-MB:SERP-MB:3:2026-03-05:ERP-R33" },
                lines.Select(l => $"{l["FENTRYID"]}:{l["MATERIAL_NUMBER"]}:{l["MATERIAL_NAME"]}:{l["SPECIFICATION"]}:{l["Qty"]}:{l["FDate"]}:{l["FSrcBillNo"]}"));

            // The receipt is found through its FSrcBillNo ERP-PO1, and its FSrcEntryId 61000011
            // points back to the order line of material ERP-MA.
            var notice = Api.Get("Procurement/GetReceiveNotices?poBillNo=ERP-PO1")["list"].Single();
            Assert.Equal(("ERP-RN1", "2026-03-12"), ((string)notice["FBILLNO"], (string)notice["FDATE"]));
            var noticeLine = Api.Get("Procurement/GetReceiveNoticeEntry?rnBillNo=ERP-RN1")["list"].Single();
            Assert.Equal(("61000111", "ERP-MA", "4", "ERP-PO1", "61000011"), ((string)noticeLine["FENTRYID"], (string)noticeLine["MATERIAL_NUMBER"],
                (string)noticeLine["Qty"], (string)noticeLine["FSrcBillNo"], (string)noticeLine["FSrcEntryId"]));
        }

        [Fact]
        public void J33_EmptyNumbersAreRefusedAndErpErrorsReported()
        {
            // An empty value for each action's single required parameter must be refused with a
            // message naming that parameter.
            foreach (var (action, name) in new[] { ("GetPurchaseOrders", "reqBillNo"), ("GetPurchaseOrderEntry", "poBillNo"),
                         ("GetReceiveNotices", "poBillNo"), ("GetReceiveNoticeEntry", "rnBillNo") })
            {
                var refused = Api.Get($"Procurement/{action}?{name}=");
                Assert.Equal((false, $"参数 {name} 不能为空"), ((bool)refused["success"], (string)refused["Message"]));
            }

            // A line with no specification key makes the read of ERP-PO3 fail. The test expects
            // the ERP error text to come back unchanged as Message, with success false.
            var order = ErpOrder("ERP-PO3", "C", "ERP-R33", 61000031, "ERP-MA", 1);
            order.Remove("FMaterialId.FSPECIFICATION"); // a field key this ERP form does not have
            TestData.WriteErp(new JObject { ["PUR_PurchaseOrder"] = new JArray(order) });
            var failed = Api.Get("Procurement/GetPurchaseOrderEntry?poBillNo=ERP-PO3");
            Assert.False((bool)failed["success"]);
            Assert.Equal("Field key 'FMaterialId.FSPECIFICATION' does not exist on form 'PUR_PurchaseOrder'.", (string)failed["Message"]);
        }

        [Fact]
        public void J34_TraceSummaryFollowsEachRequestLineToItsReceipts()
        {
            const int b = 6100100;
            Reset(b);
            Request(b + 1, "ERP-R" + b, b);
            Line(b + 11, b + 1, "1", $"wlbmyf={b + 1}, sqsl=10, dhrq='2026-03-10', cnjhjfrq='2026-03-15'");
            Line(b + 12, b + 1, "2", $"wlbmyf={b + 2}, sqsl=5, dhrq='2026-03-10'");
            // Requisition entries 11 and 12 get FEntity_FSeq 1 and 2, matching the OA line
            // numbers, so an ERP entry can be tied to an OA line by sequence.
            var req = new JArray(new[] { (11, b + 1), (12, b + 2) }.Select(e => new JObject
            {
                ["FID"] = b, ["FBILLNO"] = "ERP-R" + b, ["FDocumentStatus"] = "C", ["FEntity_FEntryID"] = e.Item1,
                ["FMaterialId.FNumber"] = "ERP-M" + e.Item2, ["FEntity_FSeq"] = e.Item1 - 10
            }));
            TestData.WriteErp(new JObject
            {
                ["PUR_Requisition"] = req,
                ["PUR_PurchaseOrder"] = new JArray(ErpOrder("ERP-PO" + b, "C", "ERP-R" + b, 1111, $"ERP-M{b + 1}", 10, link: 11)),
                ["PUR_ReceiveBill"] = new JArray(ErpReceipt("ERP-RNA" + b, "2026-03-12 00:00:00", "ERP-PO" + b, 2111, 1111, $"ERP-M{b + 1}", 4),
                    ErpReceipt("ERP-RNB" + b, "2026-03-14 00:00:00", "ERP-PO" + b, 2121, 1111, $"ERP-M{b + 1}", 6))
            });

            var trace = Api.Get("Procurement/GetTraceSummary?reqBillNo=ERP-R" + b);
            Assert.True((bool)trace["success"], trace.ToString());
            // Both receipts name the same order, so poBillNos holds one number while rnHeaders
            // keeps both receipts in date order.
            Assert.Equal(new[] { "ERP-PO" + b }, trace["poBillNos"].Values<string>());
            Assert.Equal(new[] { $"ERP-RNA{b}:2026-03-12", $"ERP-RNB{b}:2026-03-14" }, trace["rnHeaders"].Select(h => $"{h["rnBillNo"]}:{h["rnDate"]}"));
            Assert.Equal(2, trace["poDetails"].Count());
            var done = Api.Row(trace["summaryList"], "xh", "1");
            Assert.Equal(("已完成", 10m, 0m, "2026-03-14", 1, -4), ((string)done["status"], (decimal)done["yssl"], (decimal)done["syst"],
                (string)done["latestReceiveDate"], (int)done["projectDelay"], (int)done["stdDelay"]));
            var open = Api.Row(trace["summaryList"], "xh", "2");
            Assert.Equal(("未收货", 0m, 5m, ""), ((string)open["status"], (decimal)open["yssl"], (decimal)open["syst"], (string)open["latestReceiveDate"]));
        }

        /// <summary>
        /// Resolved from the test binary folder five levels up into src/App_Data/Logs. This only
        /// works when the tests run from the build output inside the repository.
        /// </summary>
        static string LogFile => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/App_Data/Logs/norvoro.log"));

        static string ReadFrom(string path, long offset)
        {
            // FileShare.ReadWrite | Delete lets the test open the log while the running program
            // still holds it open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Starting at the length recorded before the call means only text written since then
            // is read, so an older entry with the same message cannot satisfy the assert.
            stream.Seek(offset, SeekOrigin.Begin);
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }

        /// <summary>
        /// Posts raw JSON and blocks on .Result. Only the status code is returned, so effects are
        /// checked by reading the ERP data file afterwards.
        /// </summary>
        static HttpStatusCode UpKingdeeDept(string body) =>
            Api.Http.PostAsync("Differential/UpKingdeeDept", new StringContent(body, Encoding.UTF8, "application/json")).Result.StatusCode;

        [Fact]
        public void J25_PaymentRequestGetsTheMappedErpDepartment()
        {
            const int b = 6100500;
            Reset(b);
            // The mapping table has two rows with the same org and department names that differ
            // only in the parent name. The OA department's parent is "ERP-Parent", so the first
            // row, ERP-BM1, is the one expected.
            TestData.Oa($@"INSERT INTO hrmdepartment (id, departmentname, supdepid) VALUES ({b}, 'ERP-Parent', NULL), ({b + 1}, 'ERP-Dept', {b});
                INSERT INTO uf_cgsqzz (id, sqzz) VALUES ({b}, 'ERP-Org');
                INSERT INTO formtable_main_24 (id, requestId, djbh, szbm, sqzz) VALUES ({b}, {b}, 'ERP-PAY{b}', {b + 1}, {b});
                INSERT INTO uf_oa_kingdee_dept (id, zzmc, oabm, sjbm, jdbmbh, jdbmmc) VALUES
                    ({b}, 'ERP-Org', 'ERP-Dept', 'ERP-Parent', 'ERP-BM1', 'D1'), ({b + 1}, 'ERP-Org', 'ERP-Dept', 'ERP-Other', 'ERP-BM2', 'D2')");
            // The second bill has another bill number, so it must keep "OLD". That shows the
            // update is limited to the bill whose number matches the request's djbh.
            TestData.WriteErp(JObject.Parse($"{{'CN_PAYAPPLY':[{{'FID':{b},'FBILLNO':'ERP-PAY{b}','FDEPARTMENT.FNUMBER':'OLD'}}," +
                $"{{'FID':{b + 1},'FBILLNO':'ERP-PAYX','FDEPARTMENT.FNUMBER':'OLD'}}]}}"));

            Assert.Equal(HttpStatusCode.OK, UpKingdeeDept($"{{\"RequestID\":\"{b}\"}}"));
            var bills = TestData.ReadErp()["CN_PAYAPPLY"];
            // The order of the two values follows the order in which the rows were written to the
            // ERP data file.
            Assert.Equal(new[] { "ERP-BM1", "OLD" }, bills.Select(r => (string)r["FDEPARTMENT.FNUMBER"]));
        }

        [Fact]
        public void J25_MissingRequestIdIsReportedAndNothingSaved()
        {
            // A single bill is written so the test can check that a refused call leaves its
            // department untouched.
            TestData.WriteErp(JObject.Parse("{'CN_PAYAPPLY':[{'FID':6100599,'FBILLNO':'ERP-PAY9','FDEPARTMENT.FNUMBER':'OLD'}]}"));
            // The log length is taken before the call so ReadFrom sees only this call's output.
            long logLength = new FileInfo(LogFile).Length;
            // A body without RequestID is expected to give 500, to log the Chinese message below,
            // and to leave the bill unchanged.
            Assert.Equal(HttpStatusCode.InternalServerError, UpKingdeeDept("{}"));
            Assert.Contains("更新金蝶付款申请单部门字段异常：请检查是否传参 RequestID！", ReadFrom(LogFile, logLength));
            Assert.Equal("OLD", (string)TestData.ReadErp()["CN_PAYAPPLY"][0]["FDEPARTMENT.FNUMBER"]);
        }

        [Fact]
        public void J31_BoardListJoinsOaLinesWithErpOrdersAndReceipts()
        {
            const int b = 6100200;
            Reset(b);
            string djbh = "ERP-B" + b;
            // Approval is at 10:00 on the 1st. zdcq is counted from this time, so the order on the
            // 4th gives 3 days.
            Request(b + 1, djbh, b, "2026-03-01 10:00:00");
            // ywzt values '1' and '3' on the two lines are what the status filter checks at the
            // end of this test.
            Line(b + 11, b + 1, "1", $"wlbmyf={b + 1}, sqsl=10, ywzt='1'");
            Line(b + 12, b + 1, "2", $"wlbmyf={b + 2}, sqsl=5, ywzt='3'");
            DbOrder(b + 1, "2026-03-04", "ERP-X1 " + djbh);      // audited order of line 1, numbers separated by ' '
            // This order's source number only starts with ours, so it must not be joined.
            // poTotalQty stays 10, one order's FQTY, instead of 20.
            DbOrder(b + 2, "2026-03-02", djbh + "1");           // another request whose number starts with ours
            DbReceipt(b + 1, "2026-03-10", b + 1, 1);

            // The keyword matches both lines, so total is 2 while pageSize 1 returns one row per
            // page.
            var page1 = Api.Get($"Procurement/GetProcurementBoardList?keyword={djbh}&page=1&pageSize=1");
            Assert.True((bool)page1["success"], page1.ToString());
            Assert.Equal(2, (int)page1["total"]);
            var line = page1["rows"].Single();
            Assert.Equal(("1", "ERP-M" + (b + 1), "采购订单-转单追踪", "2026-03-01 10:00:00"),
                ((string)line["xh"], (string)line["wlbmCode"], (string)line["ywztName"], (string)line["xmjlspsj"]));
            Assert.Equal(($"ERP-PO{b + 1}", "2026-03-04", 10m, $"ERP-RN{b + 1}", "2026-03-10", 4m, "3"),
                ((string)line["poBillNos"], (string)line["poDates"], (decimal)line["poTotalQty"], (string)line["rnBillNos"],
                 (string)line["rnDates"], (decimal)line["rnTotalQty"], (string)line["zdcq"]));

            var page2 = Api.Get($"Procurement/GetProcurementBoardList?keyword={djbh}&page=2&pageSize=1")["rows"].Single();
            Assert.Equal(("2", "", (DateTime.Today - new DateTime(2026, 3, 1)).Days.ToString()),
                ((string)page2["xh"], (string)page2["poBillNos"], (string)page2["zdcq"])); // no order yet: days up to today

            var onlyStatus3 = Api.Get($"Procurement/GetProcurementBoardList?keyword={djbh}&status=3");
            Assert.Equal("2", (string)onlyStatus3["rows"].Single()["xh"]);
            Assert.Equal(2, (int)Api.Get($"Procurement/GetProcurementBoardList?keyword={djbh}&status=1,3")["total"]);
            Assert.Equal(0, (int)Api.Get($"Procurement/GetProcurementBoardList?keyword={djbh}&status=5")["total"]);
        }

        /// <summary>
        /// Reads the column "2" of one level row. "2" is the yt value Request gives by default, so
        /// only that usage group is compared.
        /// </summary>
        static int Cell(JToken stat, string level) => (int)stat[level]["2"];

        [Fact]
        public void J38_LeadtimeReviewRatesApprovalToFirstOrder()
        {
            const int b = 6100300;
            Reset(b);
            // The level-1 totals are taken before seeding, so the asserts below compare only the
            // rows this test adds.
            var before = Api.Get("Procurement/GetAuditLeadtimeLevel1");
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // Thresholds are high 5 and low 2. L1's audited orders on the 9th and 20th give a
            // first order 7 days after approval, rated 高. L2's order on the 5th gives 3 days, 中.
            // L3's order on the 2nd gives 0 days, 低.
            Request(b + 1, "ERP-L1", b, "2026-03-01 10:00:00"); Line(b + 11, b + 1, "1", "yfcgfzr='ERP-Buyer'");
            Request(b + 2, "ERP-L2", b, "2026-03-01 10:00:00"); Line(b + 12, b + 2, "1", "yfcgfzr='ERP-Buyer'");
            Request(b + 3, "ERP-L3", b, "2026-03-01 10:00:00"); Line(b + 13, b + 3, "1");
            Request(b + 4, "ERP-L4", b, "2026-03-01 10:00:00"); Line(b + 14, b + 4, "1");
            // L5 is approved at midnight today with no order, so it is rated with 0 days, 低. L4,
            // with no order, is expected as 超高 with days counted up to now.
            Request(b + 5, "ERP-L5", b, today + " 00:00:00"); Line(b + 15, b + 5, "1");
            Request(b + 6, "ERP-L6", b); Line(b + 16, b + 6, "1"); // never approved: not rated
            DbOrder(b + 1, "2026-03-09", "ERP-L1"); DbOrder(b + 2, "2026-03-20", "ERP-L1");
            // Status 10 is not audited, so this earlier order on the 2nd must not replace the 9th
            // as L1's first order.
            DbOrder(b + 3, "2026-03-02", "ERP-L1", status: 10);  // not audited: ignored
            DbOrder(b + 4, "2026-03-05", "ERP-L2"); DbOrder(b + 5, "2026-03-02", "ERP-L3");

            var level3 = Api.Get($"Procurement/GetAuditLeadtimeLevel3?yfxmId={b}");
            Assert.True((bool)level3["code"], level3.ToString());
            var list = level3["list"];
            // L4's expected days are whole days from approval to now, so this string also changes
            // each day the test runs.
            Assert.Equal($"ERP-L1:高:7 ERP-L2:中:3 ERP-L3:低:0 ERP-L4:超高:{(DateTime.Now - new DateTime(2026, 3, 1, 10, 0, 0)).Days} ERP-L5:低:0",
                Levels(list, "djbh"));
            Assert.Equal("2026-03-09", (string)Api.Row(list, "djbh", "ERP-L1")["firstPoDate"]);
            // Filters combine: only L1 is both 高 and bought by ERP-Buyer. L2 has the same buyer
            // but is 中.
            Assert.Equal(new[] { "ERP-L1" }, Api.Get($"Procurement/GetAuditLeadtimeLevel3?yfxmId={b}&riskLevel=高&buyer=ERP-Buyer")["list"]
                .Select(x => (string)x["djbh"]));

            var project = Api.Row(Api.Get("Procurement/GetAuditLeadtimeLevel2?yt=2")["list"], "yfxmId", b.ToString());
            // Five rated requests: the two with yfcgfzr set count under that buyer's name, and the
            // three without count under 未分配. The unapproved L6 is not counted.
            Assert.Equal(("ERP-P" + b, 5, 2, 3), ((string)project["yfxmName"], (int)project["total"], (int)project["ERP-Buyer"], (int)project["未分配"]));

            var after = Api.Get("Procurement/GetAuditLeadtimeLevel1");
            Assert.Equal((5, 2), ((int)after["highThreshold"], (int)after["lowThreshold"]));
            // The expected per-level increases are 超高 L4, 高 L1, 中 L2 and 低 L3 plus L5, giving 1,
            // 1, 1, 2.
            Assert.Equal(new[] { 1, 1, 1, 2 }, new[] { "超高", "高", "中", "低" }.Select(l => Cell(after["ytStat"], l) - Cell(before["ytStat"], l)));

            // a header whose project id has no project row is listed under "未指定"
            Request(b + 7, "ERP-U" + b, b + 99, "2026-03-01 10:00:00"); Line(b + 17, b + 7, "1");
            // Project id b+99 has no uf_gxyfxm row, so this request is looked up under the 未指定
            // bucket. The large pageSize keeps it from falling onto a later page among other
            // tests' rows.
            Assert.Contains("ERP-U" + b, Api.Get("Procurement/GetAuditLeadtimeLevel3?yfxmId=未指定&pageSize=100000")["list"].Select(x => (string)x["djbh"]));
        }

        [Fact]
        public void J39_ReceiveReviewRatesFirstReceiptAgainstRequiredDate()
        {
            const int b = 6100400;
            Reset(b);
            var before = Api.Get("Procurement/GetAuditReceiveLevel1");
            // No approval is logged here; the receive rating is based on the line's required date
            // dhrq.
            Request(b + 1, "ERP-V" + b, b);
            Line(b + 11, b + 1, "1", "dhrq='2026-03-01', yfcgfzr='ERP-Buyer'");
            Line(b + 12, b + 1, "2", "dhrq='2026-03-01'");
            DbOrder(b + 1, "2026-02-20", "ERP-V" + b);
            DbReceipt(b + 1, "2026-03-08", b + 1, 1);

            var level3 = Api.Get($"Procurement/GetAuditReceiveLevel3?yfxmId={b}");
            Assert.True((bool)level3["success"], level3.ToString());
            Assert.Equal("1:高:7 2:超高:", Levels(level3["data"]));
            var received = Api.Row(level3["data"], "xh", "1");
            Assert.Equal(("2026-03-01", "2026-03-08"), ((string)received["baseDate"], (string)received["firstReceiveDate"]));

            var project = Api.Row(Api.Get("Procurement/GetAuditReceiveLevel2?yt=2")["data"], "yfxmId", b.ToString());
            Assert.Equal(("ERP-P" + b, 2, 1, 1), ((string)project["yfxmName"], (int)project["total"], (int)project["ERP-Buyer"], (int)project["未分配"]));

            var after = Api.Get("Procurement/GetAuditReceiveLevel1");
            Assert.Equal((4, 2), ((int)after["highThreshold"], (int)after["lowThreshold"]));
            // Neither line has a promised date, so the promise mode gains nothing. Project and std
            // modes each gain one 超高 and one 高, and std equals project here because no line sets
            // wlbz.
            foreach (var (mode, expected) in new[] { ("project", new[] { 1, 1, 0, 0 }), ("std", new[] { 1, 1, 0, 0 }), ("promise", new[] { 0, 0, 0, 0 }) })
                Assert.Equal(expected, new[] { "超高", "高", "中", "低" }.Select(l => Cell(after["modeStat"][mode], l) - Cell(before["modeStat"][mode], l)));

            // a header whose project id has no project row counts under "未指定", and that drill-down lists it
            Request(b + 2, "ERP-U" + b, b + 99); Line(b + 13, b + 2, "1", "dhrq='2026-03-01'");
            var unassigned = Api.Get("Procurement/GetAuditReceiveLevel3?yfxmId=未指定&yt=2&pageSize=100000");
            Assert.Contains("ERP-U" + b, unassigned["data"].Select(x => (string)x["djbh"]));
            Assert.Equal((int)Api.Row(Api.Get("Procurement/GetAuditReceiveLevel2?yt=2")["data"], "yfxmId", "未指定")["total"], (int)unassigned["total"]);
        }

        [Fact]
        public void ReceiveRiskEdgesAndNotReceived()
        {
            const int b = 6100600;
            Reset(b);
            Request(b + 1, "ERP-E" + b, b);
            foreach (var xh in new[] { 1, 2, 3, 4, 5, 6 }) Line(b + 10 + xh, b + 1, xh.ToString(), "dhrq='2026-03-01'");
            DbOrder(b + 1, "2026-02-20", "ERP-E" + b);
            // These rows pin the boundaries with high 4 and low 2: more than 4 days is 高, exactly
            // 4 or 3 is 中, and 2 or less is 低.
            DbReceipt(b + 1, "2026-03-06", b + 1, 1);      // 5 days late: above the high limit 4
            DbReceipt(b + 2, "2026-03-05", b + 1, 2);      // 4: at the high limit
            DbReceipt(b + 3, "2026-03-04", b + 1, 3);      // 3: above the low limit 2
            DbReceipt(b + 4, "2026-03-03", b + 1, 4);      // 2: at the low limit
            DbReceipt(b + 5, "2026-03-09", b + 1, 4);      // a later receipt of line 4 does not count
            DbReceipt(b + 6, "2026-03-02", b + 1, 5, status: 10); // not audited: line 5 counts as not received
            var data = Api.Get($"Procurement/GetAuditReceiveLevel3?yfxmId={b}&checkType=project")["data"];
            Assert.Equal("1:高:5 2:中:4 3:中:3 4:低:2 5:超高: 6:超高:", Levels(data));
            Assert.Equal("", (string)Api.Row(data, "xh", "6")["firstReceiveDate"]);
        }

        [Fact]
        public void ReceiveBaseDatesPerCheckType()
        {
            const int b = 6100700;
            Reset(b);
            Request(b + 1, "ERP-D" + b, b);
            Line(b + 11, b + 1, "1", "dhrq='2026-03-01', wlbz='3', yfjhjfrq='2026-03-06'");
            Line(b + 12, b + 1, "2", "dhrq='2026-03-01', wlbz='abc', yfjhjfrq=''");
            DbOrder(b + 1, "2026-02-20", "ERP-D" + b);
            DbReceipt(b + 1, "2026-03-07", b + 1, 1);

            string Rated(string checkType) => string.Join(" ", Api.Get($"Procurement/GetAuditReceiveLevel3?yfxmId={b}&checkType={checkType}")["data"]
                .OrderBy(x => (string)x["xh"]).Select(x => $"{x["xh"]}:{x["baseField"]}:{x["baseDate"]}:{x["riskLevel"]}:{x["days"]}"));
            // In project mode the base is dhrq: received on the 7th against the 1st gives 6 days,
            // 高.
            Assert.Equal("1:dhrq:2026-03-01:高:6 2:dhrq:2026-03-01:超高:", Rated("project"));
            Assert.Equal("1:yfjhjfrq:2026-03-06:低:1", Rated("promise"));          // line 2 has no promised date: not rated
            Assert.Equal("1:dhrq:2026-03-04:中:3 2:dhrq:2026-03-01:超高:", Rated("std")); // dhrq + standard L/T wlbz days
        }
    

        /// <summary>Settings that are missing or unreadable fall back to the code's defaults; a low limit of 0 is kept.
        /// Rewrites src/Web.config for the duration (the program reloads it) and puts it back.</summary>
        [Fact]
        public void ThresholdSettingsFallBackToDefaults()
        {
            // The same relative path as LogFile, so the test rewrites the Web.config the running
            // program reads.
            string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Web.config"));
            string original = File.ReadAllText(path);
            JToken WaitFor(string action, int low)
            {
                // Polls for up to 120 × 500 ms = 60 s until lowThreshold equals the expected
                // value. Errors are swallowed because the site may fail requests while it reloads
                // the configuration.
                for (int i = 0; i < 120; i++)
                {
                    try { var r = Api.Get("Procurement/" + action); if ((int)r["lowThreshold"] == low) return r; } catch (Exception) { }
                    System.Threading.Thread.Sleep(500);
                }
                throw new TimeoutException("settings were not reloaded");
            }
            try
            {
                // Each Replace needs the exact attribute text. If Web.config is formatted
                // differently nothing changes, and WaitFor times out instead of the asserts
                // failing.
                File.WriteAllText(path, original
                    .Replace("key=\"AuditLeadtimeHigh\" value=\"5\"", "key=\"AuditLeadtimeHigh\" value=\"x\"")
                    .Replace("<add key=\"AuditLeadtimeLow\" value=\"2\" />", "")
                    .Replace("key=\"AuditReceiveHigh\" value=\"4\"", "key=\"AuditReceiveHigh\" value=\"0\"")
                    .Replace("key=\"AuditReceiveLow\" value=\"2\"", "key=\"AuditReceiveLow\" value=\"0\""));
                // A low limit of 0 must be kept, which is why polling waits for 0. The high limit
                // of 0 is expected to fall back to 4.
                var receive = WaitFor("GetAuditReceiveLevel1", 0);
                Assert.Equal(4, (int)receive["highThreshold"]);
                // An unreadable high value ("x") and a missing low key are both expected to fall
                // back to 5 and 2.
                var leadtime = Api.Get("Procurement/GetAuditLeadtimeLevel1");
                Assert.Equal((5, 2), ((int)leadtime["highThreshold"], (int)leadtime["lowThreshold"]));
            }
            finally
            {
                // The original text is restored even when an assert fails. Waiting for a low limit
                // of 2 keeps later tests from running while the site is still on the changed
                // settings.
                File.WriteAllText(path, original);
                WaitFor("GetAuditReceiveLevel1", 2);
            }
        }
    }
}
