/*
 * Drives the procurement API against rows written straight into the OA MariaDB tables, then checks
 * request lists, detail and save, spreadsheet export and import, and three dashboard drill-downs.
 * Each test first calls Reset with its own base b, a distinct multiple of 100, then adds requests
 * with Request and their lines with Line. Line points each line at the material Reset seeded for
 * that block, so material names are predictable. Two tests also read a monthly usage counter in
 * SQL Server and expect one list call to raise it by one.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>J29, J30, J32, J35, J36, J37: R&amp;D purchase requests in the OA database (MariaDB).
    /// Each test owns the ids b..b+99 (requests, lines, projects, materials, people) and the names built from b.</summary>
    public class OaProcurementTests
    {
        /// <summary>
        /// Current month as yyyy-MM, the value the dashboard's month rows are looked up by.
        /// </summary>
        static string Month => DateTime.Today.ToString("yyyy-MM");

        /// <summary>Deletes the rows of ids b..b+99, then adds project b ("P{b}"), person b and material codes b+1..b+9 ("M{b+n}").</summary>
        static void Reset(int b)
        {
            string r = $"BETWEEN {b} AND {b + 99}";
            // Detail rows are matched by their own id or by a parent in range. Material ids
            // b+1..b+9 line up with what Line computes: for request 7100301, 7100301 / 100 * 100 =
            // 7100300, so m = 4 gives material 7100304, named M7100304.
            TestData.Oa($@"DELETE FROM formtable_main_23_dt1 WHERE id {r} OR mainid {r};
                DELETE FROM formtable_main_23 WHERE id {r}; DELETE FROM workflow_requestbase WHERE REQUESTID {r};
                DELETE FROM workflow_requestlog WHERE requestid {r}; DELETE FROM formtable_main_39_dt1 WHERE id {r};
                DELETE FROM uf_gxyfxm WHERE id {r}; DELETE FROM uf_wlbm WHERE id {r}; DELETE FROM Hrmresource WHERE ID {r};
                INSERT INTO uf_gxyfxm (id, yfxm) VALUES ({b}, 'P{b}'); INSERT INTO Hrmresource (ID, lastname) VALUES ({b}, 'U{b}');
                INSERT INTO uf_wlbm (id, wlbm) VALUES " + string.Join(",", Enumerable.Range(1, 9).Select(n => $"({b + n}, 'M{b + n}')")));
        }

        /// <summary>Request id (= requestId) with lcbh "YFCGSQ{id}", djbh "DJ{id}", dated today, of project b.</summary>
        static void Request(int id, int b, string date = "CURDATE()") => TestData.Oa($@"
            INSERT INTO formtable_main_23 (id, requestId, lcbh, djbh, sqrq, sqr, yfxm) VALUES ({id}, {id}, 'YFCGSQ{id}', 'DJ{id}', {date}, {b}, {b});
            INSERT INTO workflow_requestbase (REQUESTID, REQUESTNAME) VALUES ({id}, 'N{id}')");

        /// <summary>Line id of request main, material b+m (wlbmcjd too); set: more columns, e.g. "gys='G', ywzt='2'".</summary>
        static void Line(int id, int main, int m, string xh, string set = null) => TestData.Oa(
            $"INSERT INTO formtable_main_23_dt1 SET id={id}, mainid={main}, xh='{xh}', wlbmyf={main / 100 * 100 + m}, " +
            $"wlbmcjd='M{main / 100 * 100 + m}', wlmc='W{id}'" + (set == null ? "" : ", " + set));

        /// <summary>
        /// Returns SQL text rather than a value, so callers splice it in unquoted; the day comes
        /// from the database clock. Day(-3) is three days before the server's today, as YYYY-MM-DD
        /// text.
        /// </summary>
        static string Day(int days) => $"DATE_FORMAT(CURDATE() + INTERVAL {days} DAY, '%Y-%m-%d')";

        static int UsageCount(string number)
        {
            var t = TestData.Sql($"SELECT FCount FROM T_Oth_DevelopmentInfo WHERE FYear = {DateTime.Now.Year} AND FMonth = {DateTime.Now.Month} AND FNumber = '{number}'");
            // A missing row counts as 0, so the first call of a month still compares as used + 1;
            // year and month come from the test machine's clock.
            return t.Rows.Count == 0 ? 0 : Convert.ToInt32(t.Rows[0][0]);
        }

        /// <summary>
        /// The whole response is the failure message, so an error reply shows its text.
        /// </summary>
        static void Ok(JToken r) => Assert.True((bool)r["success"], r.ToString());


        [Fact]
        public void RequestListFiltersPagesAndCountsUse()
        {
            const int b = 7100000;
            Reset(b);
            // b+3 carries a quoted literal from another year, so the year filter drops it; b+2
            // gets no lines.
            Request(b + 1, b); Request(b + 2, b); Request(b + 3, b, "'2000-01-05'");
            Line(b + 11, b + 1, 1, "2", "ywzt='3', gys='G1'"); Line(b + 12, b + 1, 2, "1", "ywzt='5', gys=''");
            // Of these log rows, only the node-844 row of logtype '2' is expected to show as
            // pmAuditTime, with date and time joined by a space.
            TestData.Oa($@"INSERT INTO workflow_requestlog (requestid, nodeid, logtype, operatedate, operatetime) VALUES
                ({b + 1}, 844, '0', '2026-01-02', '08:00:00'), ({b + 1}, 844, '2', '2026-01-02', '09:30:00'),
                ({b + 1}, 844, '1', '2026-01-03', '10:00:00'), ({b + 1}, 845, '0', '2026-01-04', '10:00:00')");
            int used = UsageCount("20260724001");

            // With b = 7100000, b / 100 = 71000, and YFCGSQ71000 starts every lcbh of this test,
            // such as YFCGSQ7100001, but no lcbh of the other tests' blocks.
            var r = Api.Get($"Procurement/GetRequestList?lcbh=YFCGSQ{b / 100}&page=1&pageSize=5");
            Ok(r);
            Assert.Equal(2, (int)r["totalCount"]); // request b+3 is of another year
            var first = Api.Row(r["data"], "lcbh", $"YFCGSQ{b + 1}");
            Assert.Equal(($"N{b + 1}", $"U{b}", $"P{b}", "5", "2026-01-02 09:30:00"),
                ((string)first["REQUESTNAME"], (string)first["sqrxm"], (string)first["yfxmmc"], (string)first["djzk"], (string)first["pmAuditTime"]));
            // A request without audit log rows gives an empty string, not null.
            Assert.Equal("", (string)Api.Row(r["data"], "lcbh", $"YFCGSQ{b + 2}")["pmAuditTime"]);
            Assert.Equal(used + 1, UsageCount("20260724001"));

            // With one row per page, page 2 holding b+1 means b+2 sorts ahead of it.
            var page2 = Api.Get($"Procurement/GetRequestList?lcbh=YFCGSQ{b / 100}&page=2&pageSize=1");
            Assert.Equal((2, $"YFCGSQ{b + 1}"), ((int)page2["totalCount"], (string)page2["data"].Single()["lcbh"]));

            // djzk "0" takes requests without lines; "空" takes requests with a blank value in some line
            Assert.Equal($"YFCGSQ{b + 2}", (string)Api.Get($"Procurement/GetRequestList?lcbh=YFCGSQ{b / 100}&djzk=0")["data"].Single()["lcbh"]);
            // Only b+1 has a line with ywzt 5, and its line b+12 carries the material M{b+2} that
            // the wlbmCode filter matches.
            Assert.Equal($"YFCGSQ{b + 1}", (string)Api.Get($"Procurement/GetRequestList?lcbh=YFCGSQ{b / 100}&djzk=5")["data"].Single()["lcbh"]);
            Assert.Equal($"YFCGSQ{b + 1}", (string)Api.Get($"Procurement/GetRequestList?lcbh=YFCGSQ{b / 100}&gys=空")["data"].Single()["lcbh"]);
            Assert.Equal($"YFCGSQ{b + 1}", (string)Api.Get($"Procurement/GetRequestList?lcbh=YFCGSQ{b / 100}&wlbmCode=M{b + 2}")["data"].Single()["lcbh"]);
        }

        [Fact]
        public void DashboardListGivesOneRowPerLineAndCountsUse()
        {
            const int b = 7100100;
            Reset(b);
            Request(b + 1, b); Request(b + 2, b);
            // The 1900-00-00 placeholder is expected back as an empty string.
            Line(b + 11, b + 1, 1, "10", "ywzt='1', yfjhjfrq='1900-00-00', cnjhjfrq='2026-03-04'");
            Line(b + 12, b + 1, 2, "2", "ywzt='2'"); Line(b + 13, b + 2, 3, "1", "ywzt='3'");
            int used = UsageCount("20260724002");

            var r = Api.Get($"Procurement/GetDashboardList?lcbhNo=YFCGSQ{b / 100}");
            Ok(r);
            Assert.Equal(3, (int)r["totalCount"]);
            // Requests run with the newer id first and lines by numeric xh, so 2 comes before 10,
            // where text order would put 10 first.
            Assert.Equal(new[] { $"YFCGSQ{b + 2}/1", $"YFCGSQ{b + 1}/2", $"YFCGSQ{b + 1}/10" },
                r["data"].Select(x => $"{x["lcbh"]}/{x["xh"]}"));
            var line = Api.Row(r["data"], "xh", "10");
            Assert.Equal(($"M{b + 1}", "", "2026-03-04"), ((string)line["wlbmCode"], (string)line["yfjhjfrq"], (string)line["cnjhjfrq"]));
            Assert.Equal(used + 1, UsageCount("20260724002"));

            // A comma list of statuses matches any of them: ywzt 1 is the line with xh 10, ywzt 3
            // the line with xh 1.
            var some = Api.Get($"Procurement/GetDashboardList?lcbhNo=YFCGSQ{b / 100}&ywzt=1,3")["data"];
            Assert.Equal(new[] { "1", "10" }, some.Select(x => (string)x["xh"]).OrderBy(x => x));
            Assert.Equal("2", (string)Api.Get($"Procurement/GetDashboardList?lcbhNo=YFCGSQ{b / 100}&ywzt=2")["data"].Single()["xh"]);
        }

        [Fact]
        public void RequestDetailMultiDetailAndSave()
        {
            const int b = 7100200;
            Reset(b);
            Request(b + 1, b); Request(b + 2, b);
            // Both placeholders, 1900-00-00 and 0000-00-00, should read back empty, while dhrq
            // passes through; twobj 'x' on the next line is not a number.
            Line(b + 11, b + 1, 1, "10", "sqsl=3, onebj='2.5', twobj='2', yfjhjfrq='1900-00-00', cnjhjfrq='0000-00-00', dhrq='2026-05-06'");
            Line(b + 12, b + 1, 2, "2", "sqsl=4, onebj='1', twobj='x'");
            Line(b + 13, b + 2, 3, "1", "sqsl=2, onebj='10', twobj='3'");

            var one = Api.Get($"Procurement/GetRequestDetail?requestId={b + 1}");
            Ok(one);
            Assert.Equal(new[] { "2", "10" }, one["items"].Select(x => (string)x["xh"]));
            var ten = one["items"][1];
            Assert.Equal(("", "", "2026-05-06", $"M{b + 1}"), ((string)ten["yfjhjfrq"], (string)ten["cnjhjfrq"], (string)ten["dhrq"], (string)ten["wlbmCode"]));

            // The trailing x is not an id and must not fail the call. Each amount is sqsl times a
            // price: b+12 gives 4 × 1 = 4 and 4 × 'x' = 0; b+11 gives 3 × 2.5 = 7.5 and 3 × 2 = 6;
            // b+13 gives 2 × 10 = 20 and 2 × 3 = 6. That makes totalOne 31.5 and totalTwo 12.
            var multi = Api.Get($"Procurement/GetMultiRequestDetail?requestIds={b + 1},{b + 2},x");
            Ok(multi);
            Assert.Equal(new[] { "4/0", "7.5/6", "20/6" }, multi["items"].Select(x => $"{x["onezje"]}/{x["twozje"]}"));
            Assert.Equal((31.5m, 12m), ((decimal)multi["totalOne"], (decimal)multi["totalTwo"]));

            // Of the fields not posted, twobj, which held 'x', should read "0" afterwards, and
            // cncgfzr should stay NULL.
            Ok(Api.Post("Procurement/SaveDetail", new { items = new[] { new { id = b + 12, wlbz = "7", onebj = "1.5", gys = "G2", ywzt = "5", yfjhjfrq = "2026-08-09" } } }));
            var saved = TestData.Oa($"SELECT wlbz, onebj, twobj, gys, ywzt, yfjhjfrq, cncgfzr FROM formtable_main_23_dt1 WHERE id = {b + 12}").Rows[0];
            Assert.Equal(new object[] { "7", "1.5", "0", "G2", "5", "2026-08-09", DBNull.Value }, saved.ItemArray);
            Assert.False((bool)Api.Post("Procurement/SaveDetail", new { items = new object[0] })["success"]);
        }

        [Fact]
        public void ExportThenImportUpdatesMatchingLines()
        {
            const int b = 7100300;
            Reset(b);
            Request(b + 1, b); Request(b + 2, b); Request(b + 3, b);
            Line(b + 11, b + 1, 1, "1", "sqsl=2, gys='G1', ywzt='2', jffxdj='3', jfjz='1', yfjhjfrq='2026-02-03'");
            // Request b+3 and its line b+14 are left out of the export, so the import must not
            // touch them.
            Line(b + 12, b + 1, 2, "2", "sqsl=5"); Line(b + 13, b + 2, 3, "1"); Line(b + 14, b + 3, 4, "1");

            var export = Api.Post("Procurement/ExportXlsx", new { ids = new[] { b + 1, b + 2 } });
            Ok(export);
            // total counts lines, not requests: two under b+1 and one under b+2.
            Assert.Equal(3, (int)export["total"]);
            string xml = (string)export["data"];
            var rows = Api.ExcelXmlRows(Encoding.UTF8.GetBytes(xml));
            Assert.Equal(new[] { "流程编号", "申请日期", "研发项目" }, rows[0].Take(3));
            // Stored codes for ywzt, jffxdj and jfjz come out as display text. Picks are by
            // position: 0 lcbh, 6 xh, 7 material, 17 gys, 20 to 22 those three texts, 24 yfjhjfrq.
            Assert.Equal(new[] { $"YFCGSQ{b + 1}", "1", $"M{b + 1}", "G1", "供应链-待供应商报价", "中", "整批交付", "2026-02-03" },
                new[] { 0, 6, 7, 17, 20, 21, 22, 24 }.Select(i => rows[1][i]));

            // edit line 2 of request b+1 (price, supplier, status), and add a row that matches nothing
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            // The raw XML is parsed again so cells can be edited by position; row 0 is the header
            // and row 2 is line b+12, whose xh is 2.
            var doc = XDocument.Parse(xml);
            var xrows = doc.Descendants(ss + "Row").ToList();
            var cells = xrows[2].Elements(ss + "Cell").Select(c => c.Element(ss + "Data")).ToList();
            // Columns 13, 17, 20 and 23 are onebj, gys, ywzt and cnjhjfrq, as the database check
            // shows. The ywzt text must map back to code 5, and onezje is recomputed as sqsl 5 × 3
            // = 15.
            cells[13].Value = "3"; cells[17].Value = "G9"; cells[20].Value = "供应链-ED已审批"; cells[23].Value = "2026-09-10";
            // The copy keeps the edited lcbh and xh but gets material NO-SUCH, so it matches no
            // line. Placed after the third data row, it becomes sheet row 5, which the message
            // names.
            var stray = new XElement(xrows[2]);
            stray.Elements(ss + "Cell").ElementAt(7).Element(ss + "Data").Value = "NO-SUCH";
            xrows[3].AddAfterSelf(stray);

            var import = Api.Post("Procurement/ImportXlsx", new { file = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.ToString())) });
            Ok(import);
            string msg = (string)import["message"];
            Assert.Contains("成功 3 条，失败 1 条", msg);
            Assert.Contains($"第5行(YFCGSQ{b + 1}/", msg);
            Assert.Contains("未匹配到数据", msg);
            var line = TestData.Oa($"SELECT onebj, onezje, gys, ywzt, cnjhjfrq FROM formtable_main_23_dt1 WHERE id = {b + 12}").Rows[0];
            Assert.Equal(new object[] { "3", "15", "G9", "5", "2026-09-10" }, line.ItemArray);
            // b+14 belongs to the request left out of the export and must keep its NULL gys.
            Assert.Null(TestData.Oa($"SELECT gys FROM formtable_main_23_dt1 WHERE id = {b + 14}").Rows[0][0] as string);
        }

        [Fact]
        public void ProcurementDashboardDrillsDown()
        {
            const int b = 7100400;
            Reset(b);
            // The log rows set each request's latest log day: b+1 one day ago (its nine-day row
            // must be ignored), b+2 five days ago and b+3 ten days ago; b+4 gets none.
            Request(b + 1, b); Request(b + 2, b); Request(b + 3, b);
            // request b+1 also has an older submit: only the latest log date of a request counts
            TestData.Oa($@"INSERT INTO workflow_requestlog (requestid, nodeid, logtype, operatedate, operatetime) VALUES
                ({b + 1}, 844, '0', {Day(-1)}, '08:00:00'), ({b + 2}, 844, '2', {Day(-5)}, '08:00:00'), ({b + 3}, 844, '0', {Day(-10)}, '08:00:00'),
                ({b + 1}, 844, '2', {Day(-9)}, '08:00:00')");
            // status "X71" is this test's own, so its column counts only these lines
            Line(b + 11, b + 1, 1, "1", "ywzt='X71', twobj='5', yfcgfzr='B1'");
            Line(b + 12, b + 1, 2, "2", "ywzt='X71', twobj='0', yfcgfzr='B1'");
            Line(b + 13, b + 1, 3, "3", "ywzt='X71'");
            // The status 2 lines sit under b+1, b+2 and b+3, so day gaps of 1, 5 and 10 put one
            // line in each level-3 range; the status 3 line under b+3 lands in 7天以上.
            Line(b + 14, b + 1, 4, "4", "ywzt='2'"); Line(b + 15, b + 2, 5, "1", "ywzt='2'");
            Line(b + 16, b + 3, 6, "1", "ywzt='2'"); Line(b + 17, b + 3, 7, "2", "ywzt='3'");
            // b+4 holds one NULL and one blank status, the two lines that column 0 is expected to
            // count for P{b}.
            Request(b + 4, b); Line(b + 18, b + 4, 8, "1", "ywzt=NULL"); Line(b + 19, b + 4, 9, "2", "ywzt=''");

            var top = Api.Get("Procurement/GetProcurementDashboard");
            Ok(top);
            // All three X71 lines are expected in the current month's row and in 合计 alike.
            Assert.Equal(3, (int)Api.Row(top["data"], "month", Month)["X71"]);
            Assert.Equal(3, (int)Api.Row(top["data"], "month", "合计")["X71"]);
            // NULL, '' and '0' all count in column "0", as in its drill-down
            var blank = Api.Get($"Procurement/GetProcurementDashboardDetail?month={Month}&ywzt=0")["data"];
            Assert.Equal(2, (int)Api.Row(blank, "yfxmmc", $"P{b}")["total"]);
            Assert.Equal((int)Api.Row(blank, "yfxmmc", "合计")["total"], (int)Api.Row(top["data"], "month", Month)["0"]);

            var level2 = Api.Get($"Procurement/GetProcurementDashboardDetail?month={Month}&ywzt=X71");
            Ok(level2);
            var project = Api.Row(level2["data"], "yfxmmc", $"P{b}");
            // total takes all three X71 lines, but hasPrice and noPrice take only b+11 (twobj 5)
            // and b+12 (twobj 0), so the line without twobj falls in neither.
            Assert.Equal((3, 1, 1, 1), ((int)project["total"], (int)project["hasPrice"], (int)project["noPrice"], (int)project["_cg_B1"]));

            var level3 = Api.Get($"Procurement/GetProcurementDashboardDetailItems?month={Month}&yfxm=P{b}")["data"];
            Assert.Equal((1, 1, 1), ((int)level3["2"]["3以内"], (int)level3["2"]["3-7天"], (int)level3["2"]["7天以上"]));
            Assert.Equal((0, 1), ((int)level3["3"]["3-7天"], (int)level3["3"]["7天以上"]));

            var statuses = Api.Get($"Procurement/GetProcurementDashboardYwztSummary?month={Month}&yfxm=P{b}&ywzt=")["data"];
            // With ywzt empty, each status of the project is listed except the blank ones; ordinal
            // order puts digits before X.
            Assert.Equal(new[] { "2", "3", "X71" }, statuses.Select(x => (string)x["ywzt"]).OrderBy(x => x, StringComparer.Ordinal));

            var level4 = Api.Get($"Procurement/GetProcurementDashboardLevel4?month={Month}&yfxm=P{b}&ywzt=2&rangeType=3以内")["data"].Single();
            // A dayDiff of 1 shows that the latest log was used; the nine-day row would have put
            // b+14 in 7天以上.
            Assert.Equal(($"M{b + 4}", "1"), ((string)level4["wlbmCode"], (string)level4["dayDiff"]));
            Assert.Equal(new[] { $"M{b + 6}" }, Materials(Api.Get($"Procurement/GetProcurementDashboardLevel4?month={Month}&yfxm=P{b}&ywzt=2&rangeType=7天以上")["data"]));
        }

        /// <summary>
        /// Reads the named integer fields in the given order, so one Assert.Equal checks a whole
        /// row.
        /// </summary>
        static int[] Counts(JToken row, params string[] keys) => keys.Select(k => (int)row[k]).ToArray();

        /// <summary>
        /// Sorted, so the assertion does not depend on the order in which the API returns rows.
        /// </summary>
        static string[] Materials(JToken data) => data.Select(x => (string)x["wlbmCode"]).OrderBy(x => x).ToArray();

        [Fact]
        public void DeliveryDashboardDrillsDown()
        {
            const int b = 7100500;
            Reset(b);
            Request(b + 1, b);
            // b+11 is ordered and due in one day; b+12 is due in five with no cnjhjfrq; b+13 is
            // three days overdue; b+14 has status 8, a blank cnjhjfrq and no yfjhjfrq or yfcgfzr.
            Line(b + 11, b + 1, 1, "1", $"yfjhjfrq={Day(1)}, cnjhjfrq={Day(1)}, gys='G1', yfcgfzr='B1'");
            Line(b + 12, b + 1, 2, "2", $"yfjhjfrq={Day(5)}, gys='G1', yfcgfzr='B1'");
            Line(b + 13, b + 1, 3, "3", $"yfjhjfrq={Day(-3)}, cnjhjfrq={Day(1)}, gys='G2', yfcgfzr='B2'");
            Line(b + 14, b + 1, 4, "4", "ywzt='8', cnjhjfrq=''");
            TestData.Oa($"INSERT INTO formtable_main_39_dt1 (id, cgsqdjbh, wlbm) VALUES ({b + 1}, 'DJ{b + 1}', 'M{b + 1}')"); // line 1 is ordered

            var top = Api.Get("Procurement/GetDeliveryDashboard");
            Ok(top);
            // Expected per line: noOrder b+12 to b+14, noTarget b+12 and b+14, noPlan b+14,
            // inProgress b+11 and b+12, overdue b+13, cancelled b+14; one line can count in
            // several columns.
            Assert.Equal(new[] { 4, 3, 2, 1, 2, 1, 1 }, Counts(Api.Row(top["data"], "yfxmmc", $"P{b}"),
                "total", "noOrder", "noTarget", "noPlan", "inProgress", "overdue", "cancelled"));

            var l21 = Api.Get($"Procurement/GetDeliveryLevel21?yfxm=P{b}&type=noTarget")["data"];
            // An empty yfcgfzr forms its own group, shown as "=1" for b+14.
            Assert.Equal(new[] { "=1", "B1=1", "合计=2" }, l21.Select(x => $"{x["yfcgfzr"]}={x["cnt"]}").OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(new[] { $"M{b + 2}" }, Materials(Api.Get($"Procurement/GetDeliveryLevel31?yfxm=P{b}&type=noTarget&yfcgfzr=B1")["data"]));
            Assert.Equal(new[] { $"M{b + 4}" }, Materials(Api.Get($"Procurement/GetDeliveryLevel31?yfxm=P{b}&type=noPlan&yfcgfzr=")["data"]));

            var l22 = Api.Get($"Procurement/GetDeliveryLevel22?yfxm=P{b}&type=inProgress");
            Ok(l22);
            // G1's b+11, due in one day, is in r1, and b+12, due in five, is in r2; G2's b+13,
            // three days overdue, is in r1.
            Assert.Equal(new[] { 1, 1, 0, 0 }, Counts(Api.Row(l22["data"], "gys", "G1"), "r1", "r2", "r3", "r4"));
            Assert.Equal(new[] { 1, 0, 0, 0 }, Counts(Api.Row(Api.Get($"Procurement/GetDeliveryLevel22?yfxm=P{b}&type=overdue")["data"], "gys", "G2"), "r1", "r2", "r3", "r4"));
            Assert.Equal(new[] { $"M{b + 2}" }, Materials(Api.Get($"Procurement/GetDeliveryLevel32?yfxm=P{b}&type=inProgress&gys=G1&range=d7")["data"]));

            var no2 = Api.Get($"Procurement/GetDeliveryNoOrder2?yfxm=P{b}")["data"];
            // Among the three unordered lines, b+13 (three days past) is in r1, while b+12 (five
            // days ahead) and b+14 (no date) are in r3.
            Assert.Equal(new[] { 1, 0, 2 }, Counts(Api.Row(no2, "yfxmmc", "合计"), "r1", "r2", "r3"));
            // Range d9 is expected to return those same two r3 lines.
            var no3 = Api.Get($"Procurement/GetDeliveryNoOrder3?yfxm=P{b}&range=d9")["data"];
            Assert.Equal(new[] { "=1", "B1=1", "合计=2" }, no3.Select(x => $"{x["yfcgfzr"]}={x["cnt"]}").OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(new[] { $"M{b + 3}" }, Materials(Api.Get($"Procurement/GetDeliveryNoOrder4?yfxm=P{b}&range=d1&yfcgfzr=B2")["data"]));
        }

        [Fact]
        public void InProgressBucketsSplitAtThreeSevenFourteenAndOverdueIsAllFirst()
        {
            const int b = 7100600;
            Reset(b);
            Request(b + 1, b);
            // Days from today: 0 through 15 count as in progress, the two negative ones as
            // overdue.
            var days = new[] { 0, 3, 4, 7, 8, 14, 15, -1, -30 };
            for (int i = 0; i < days.Length; i++) Line(b + 11 + i, b + 1, 1, $"{i + 1}", $"yfjhjfrq={Day(days[i])}, gys='G'");

            var top = Api.Row(Api.Get("Procurement/GetDeliveryDashboard")["data"], "yfxmmc", $"P{b}");
            Assert.Equal(new[] { 7, 2 }, Counts(top, "inProgress", "overdue"));
            var inProgress = Counts(Api.Row(Api.Get($"Procurement/GetDeliveryLevel22?yfxm=P{b}&type=inProgress")["data"], "gys", "合计"), "r1", "r2", "r3", "r4");
            // Boundaries are inclusive at 3, 7 and 14: r1 holds 0 and 3, r2 holds 4 and 7, r3
            // holds 8 and 14, and r4 holds only 15.
            Assert.Equal(new[] { 2, 2, 2, 1 }, inProgress);
            Assert.Equal(inProgress, new[] { "d3", "d7", "d14", "d15" }.Select(range =>
                Api.Get($"Procurement/GetDeliveryLevel32?yfxm=P{b}&type=inProgress&gys=G&range={range}")["data"].Count()));
            // Overdue lines all land in r1 however late they are, so -30 sits with -1.
            Assert.Equal(new[] { 2, 0, 0, 0 }, Counts(Api.Row(Api.Get($"Procurement/GetDeliveryLevel22?yfxm=P{b}&type=overdue")["data"], "gys", "合计"), "r1", "r2", "r3", "r4"));
            Assert.Equal(2, Api.Get($"Procurement/GetDeliveryLevel32?yfxm=P{b}&type=overdue&gys=G&range=d3")["data"].Count());
        }

        [Fact]
        public void NoOrderBucketsTakeBlankAndPlaceholderDatesAsLater()
        {
            const int b = 7100700;
            Reset(b);
            Request(b + 1, b);
            // yfcgfzr alternates B0 and B1 by index, and index i gets material M{b+i+1}.
            var dates = new[] { Day(-5), Day(1), Day(2), Day(3), Day(4), "''", "NULL", "'1900-00-00'", Day(0) };
            for (int i = 0; i < dates.Length; i++) Line(b + 11 + i, b + 1, i + 1, $"{i + 1}", $"yfjhjfrq={dates[i]}, yfcgfzr='B{i % 2}'");
            TestData.Oa($"INSERT INTO formtable_main_39_dt1 (id, cgsqdjbh, wlbm) VALUES ({b + 1}, 'DJ{b + 1}', 'M{b + 9}')"); // the Day(0) line is ordered

            var buckets = Counts(Api.Row(Api.Get($"Procurement/GetDeliveryNoOrder2?yfxm=P{b}")["data"], "yfxmmc", $"P{b}"), "r1", "r2", "r3");
            // r1 takes five days past and one day ahead, r2 takes two and three days ahead, and r3
            // takes four days ahead plus the blank, NULL and placeholder dates; the ordered Day(0)
            // line counts in none.
            Assert.Equal(new[] { 2, 2, 4 }, buckets);
            Assert.Equal(buckets, new[] { "d1", "d3", "d4" }.Select(range =>
                (int)Api.Row(Api.Get($"Procurement/GetDeliveryNoOrder3?yfxm=P{b}&range={range}")["data"], "yfcgfzr", "合计")["cnt"]));
            var later = Api.Get($"Procurement/GetDeliveryNoOrder4?yfxm=P{b}&range=d4&yfcgfzr=B1")["data"];
            // r3 under B1 holds index 5 (blank, M{b+6}) and index 7 (placeholder, M{b+8}); index
            // 3, three days ahead, stays in r2.
            Assert.Equal(new[] { $"M{b + 6}", $"M{b + 8}" }, Materials(later));
            // A placeholder date gives an empty dayDiff rather than a number.
            Assert.Equal("", (string)later.Single(x => (string)x["wlbmCode"] == $"M{b + 8}")["dayDiff"]);
        }
    }
}
