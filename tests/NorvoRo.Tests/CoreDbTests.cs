using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>J1, J2, J4-J7, J26: login, MES boards, BOM register, production order removal, on rows made through the SQL Server stand-in.</summary>
    public class CoreDbTests
    {
        static JToken Login(string user, string password) =>
            Api.Post("Auth/Login", new { userId = user, password });

        static void User(string id, string password)
        {
            TestData.Sql($@"DELETE FROM SYS_USERROLERELATION WHERE USER_ID = '{id}';
                DELETE FROM SYS_LOGINUSER WHERE USER_ID = '{id}';
                INSERT INTO SYS_LOGINUSER (USER_ID, USER_NAME, GX_PASSWORD) VALUES ('{id}', N'测试用户', '{password.Replace("'", "''")}')");
        }

        [Fact]
        public void LoginGivesNameAndRolesOrTheReason()
        {
            User("CORE-U1", "pw1");
            TestData.Sql(@"DELETE FROM SYS_USERROLE WHERE FROLENUMBER IN ('CORE-R1', 'CORE-R2');
                INSERT INTO SYS_USERROLE (FROLENUMBER, FROLENAME) VALUES ('CORE-R1', N'计划员'), ('CORE-R2', N'仓管');
                INSERT INTO SYS_USERROLERELATION (USER_ID, FROLEID) VALUES ('CORE-U1', 'CORE-R1'), ('CORE-U1', 'CORE-R2')");

            var ok = Login("CORE-U1", "pw1");
            Assert.True((bool)ok["success"]);
            Assert.Equal("测试用户", (string)ok["data"]["userName"]);
            Assert.Equal(new[] { "CORE-R1", "CORE-R2" }, ok["data"]["roleNumbers"].Select(r => (string)r).OrderBy(r => r));
            Assert.Contains(ok["data"]["roles"], r => (string)r["roleNumber"] == "CORE-R2" && (string)r["roleName"] == "仓管");

            Assert.Equal("密码错误", (string)Login("CORE-U1", "PW1")["message"]);
            Assert.Equal("用户不存在", (string)Login("CORE-NOBODY", "pw1")["message"]);
            var empty = Login("", "pw1");
            Assert.False((bool)empty["success"]);
            Assert.Equal("用户名不能为空", (string)empty["message"]);
        }

        [Fact]
        public void ChangePasswordNeedsTheOldOne()
        {
            User("CORE-U2", "old'1");
            var wrong = Api.Post("Auth/ChangePassword", new { userId = "CORE-U2", oldPassword = "x", newPassword = "new1" });
            Assert.Equal("原密码错误", (string)wrong["message"]);

            var changed = Api.Post("Auth/ChangePassword", new { userId = "CORE-U2", oldPassword = "old'1", newPassword = "new'2" });
            Assert.True((bool)changed["success"]);
            Assert.True((bool)Login("CORE-U2", "new'2")["success"]);
            Assert.Equal("密码错误", (string)Login("CORE-U2", "old'1")["message"]);
        }

        /// <summary>Scan rows of one machine type: (id, need, reality, days ago, process entries "P10:1,P20:0").</summary>
        static void Scans(string type, int firstId, params (int need, int reality, int daysAgo, string entries)[] rows)
        {
            TestData.Sql($@"DELETE FROM ODK_ScanCodeInterceptEntry WHERE FINTERID BETWEEN {firstId} AND {firstId + 99};
                DELETE FROM ODK_ScanCodeIntercept WHERE FINTERID BETWEEN {firstId} AND {firstId + 99} OR FType = '{type}'");
            for (int i = 0; i < rows.Length; i++)
            {
                int id = firstId + i;
                var r = rows[i];
                var sql = $@"INSERT INTO ODK_ScanCodeIntercept (FINTERID, FNO, FSN, FType, FNeedQty, FRealityQty, FDate)
                    VALUES ({id}, 'WO{id}-{i}', 'SN{id}', '{type}', {r.need}, {r.reality}, DATEADD(day, -{r.daysAgo}, GETDATE()));";
                var entries = r.entries.Split(',', StringSplitOptions.RemoveEmptyEntries);
                for (int e = 0; e < entries.Length; e++)
                {
                    var p = entries[e].Split(':');
                    sql += $@"INSERT INTO ODK_ScanCodeInterceptEntry (FEntryID, FINTERID, FProcessNumber, FProcessName, FQty)
                        VALUES ({id * 10 + e}, {id}, '{p[0]}', N'工序{p[0]}', {p[1]});";
                }
                TestData.Sql(sql);
            }
        }

        [Fact]
        public void DashboardCountsTodaysProductsAndUsageAgainstTheLargestProcess()
        {
            Scans("CORE-DASH", 3100000,
                (2, 3, 0, "P10:1,P20:1,P30:1"),  // more than needed: normal
                (2, 2, 0, "P10:1,P20:1"),        // normal
                (4, 1, 0, "P10:1,P20:0"),        // abnormal
                (2, 0, 0, ""),                   // not started
                (5, 5, 1, "P10:9,P40:9"));       // yesterday: left out

            var data = Api.Get("Mes/GetDashboardData")["data"];
            var m = data["machines"].Single(x => (string)x["machineType"] == "CORE-DASH");
            Assert.Equal(4, (int)m["productCount"]);
            Assert.Equal(10, (int)m["totalNeedQty"]);
            Assert.Equal(6, (int)m["totalRealityQty"]);
            Assert.Equal(50.0, (double)m["normalRate"]);
            Assert.Equal(new[] { 2, 1, 1 }, new[] { "normal", "abnormal", "notStart" }.Select(k => (int)m["statusCount"][k]));
            Assert.Equal(new[] { "P10:3:100", "P20:2:66.7", "P30:1:33.3" },
                m["usageList"].Select(u => $"{u["processNo"]}:{u["planQty"]}:{(double)u["percent"]}"));
            Assert.True((int)data["totalToday"] >= 4);
        }

        static int UsageCount() => TestData.Sql($@"SELECT FCount FROM T_Oth_DevelopmentInfo
            WHERE FYear = {DateTime.Now.Year} AND FMonth = {DateTime.Now.Month} AND FNumber = '20260817001'")
            .Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])).FirstOrDefault();

        [Fact]
        public void MachineDetailListsProductsMissingProcessesAndSevenDayTrend()
        {
            Scans("CORE-DETAIL", 3100100,
                (2, 2, 0, "P10:1,P20:1"),
                (2, 1, 0, "P10:1,P20:0,P30:0"),
                (3, 0, 0, "P10:0"),
                (4, 3, 2, "P10:3"));             // in the trend only
            int before = UsageCount();

            var d = Api.Get("Mes/GetMachineDetail?fType=CORE-DETAIL")["data"];
            Assert.Equal(before + 1, UsageCount());
            Assert.Equal(3, (int)d["productCount"]);
            Assert.Equal(new[] { 1, 1, 1 }, new[] { "normal", "abnormal", "notStart" }.Select(k => (int)d["statusCount"][k]));
            Assert.Equal(new[] { "P10:2:100", "P20:1:50", "P30:0:0" },
                d["usageList"].Select(u => $"{u["processNo"]}:{u["planQty"]}:{(double)u["percent"]}"));

            var products = d["products"].ToDictionary(p => (string)p["fInterID"]);
            Assert.Equal(3, products.Count);
            Assert.Equal("normal|", $"{products["3100100"]["fStatus"]}|{products["3100100"]["missingProcesses"]}");
            Assert.Equal("abnormal|P20,P30", $"{products["3100101"]["fStatus"]}|{products["3100101"]["missingProcesses"]}");
            Assert.Equal("notstart|全部", $"{products["3100102"]["fStatus"]}|{products["3100102"]["missingProcesses"]}");
            Assert.Equal("WO3100101", (string)products["3100101"]["woId"]);
            Assert.StartsWith(DateTime.Today.ToString("yyyy-MM-dd"), (string)products["3100101"]["fScanTime"]);

            var trend = d["trend"].ToArray();
            Assert.Equal(7, trend.Length);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), (string)trend[6]["date"]);
            Assert.Equal("7/3/42.9", $"{trend[6]["needQty"]}/{trend[6]["realityQty"]}/{(double)trend[6]["percent"]}");
            Assert.Equal("4/3/75", $"{trend[4]["needQty"]}/{trend[4]["realityQty"]}/{(double)trend[4]["percent"]}");
        }

        [Fact]
        public void ProductDetailListsProcessEntries()
        {
            Scans("CORE-PROD", 3100200, (3, 1, 0, "P20:0,P10:1"));
            TestData.Sql("DELETE FROM ODK_ScanCodeIntercept WHERE FINTERID = 3100299");

            var d = Api.Get("Mes/GetProductDetail?fInterID=3100200")["data"];
            Assert.Equal("CORE-PROD|SN3100200|3|1|abnormal", $"{d["fType"]}|{d["fSN"]}|{d["fNeedQty"]}|{d["fRealityQty"]}|{d["fStatus"]}");
            Assert.Equal(new[] { "P10:1:True", "P20:0:False" },
                d["entries"].Select(e => $"{e["processNo"]}:{e["qty"]}:{(bool)e["scanned"]}"));

            var missing = Api.Get("Mes/GetProductDetail?fInterID=3100299");
            Assert.False((bool)missing["success"]);
            Assert.Equal("产品不存在", (string)missing["message"]);
        }

        static JToken SaveBom(object body) => Api.Post("Deliver/SaveBomMaster", body);

        static JToken[] BomList(string query) => Api.Get("Deliver/GetBomMasterList?" + query)["data"].ToArray();

        [Fact]
        public void BomMasterIsSavedListedAndDeletedWithItsDetail()
        {
            TestData.Sql(@"DELETE FROM Product_BOM_Master WHERE ProductCode LIKE 'CORE-BOM-%';
                DELETE FROM Product_BOM_Detail WHERE ProductCode LIKE 'CORE-BOM-%'");
            Assert.True((bool)SaveBom(new { ProductCode = "CORE-BOM-A", BOMVersion = "V1", ProductName = "整机甲", Status = 1 })["success"]);
            Assert.True((bool)SaveBom(new { ProductCode = "CORE-BOM-B", BOMVersion = "V1", ProductName = "整机乙", Status = 0 })["success"]);
            Assert.True((bool)SaveBom(new { ProductCode = "CORE-BOM-C", BOMVersion = "V1" })["success"]);   // no Status: enabled
            Assert.Equal("该产品编码+BOM版本已存在", (string)SaveBom(new { ProductCode = "CORE-BOM-A", BOMVersion = "V1" })["msg"]);
            Assert.Equal("产品编码和BOM版本不能为空", (string)SaveBom(new { ProductCode = "", BOMVersion = "V1" })["msg"]);

            Assert.Equal(new[] { "CORE-BOM-A", "CORE-BOM-C" }, BomList("keyword=core-bom-&status=1").Select(r => (string)r["ProductCode"]));
            Assert.Equal("CORE-BOM-B|整机乙|0", string.Join("|", BomList("keyword=" + Uri.EscapeDataString("机乙")).Select(r => $"{r["ProductCode"]}|{r["ProductName"]}|{r["Status"]}")));
            var page2 = Api.Get("Deliver/GetBomMasterList?keyword=CORE-BOM-&page=2&pageSize=2");
            Assert.Equal(3, (int)page2["total"]);
            Assert.Equal("CORE-BOM-C", (string)page2["data"].Single()["ProductCode"]);

            string id = (string)BomList("keyword=CORE-BOM-B").Single()["Id"];
            TestData.Sql("INSERT INTO Product_BOM_Detail (ProductCode, BOMVersion, ChildMaterialId) VALUES ('CORE-BOM-B', 'V1', 'CORE-C0')"); // goes with the change to V2
            Assert.True((bool)SaveBom(new { Id = id, ProductCode = "CORE-BOM-B", BOMVersion = "V2", ProductName = "整机乙改", Status = 1 })["success"]);
            Assert.Equal($"{id}|V2|整机乙改|1", string.Join("|", BomList("keyword=CORE-BOM-B").Select(r => $"{r["Id"]}|{r["BOMVersion"]}|{r["ProductName"]}|{r["Status"]}")));
            Assert.Equal("该产品编码+BOM版本已存在", (string)SaveBom(new { Id = id, ProductCode = "CORE-BOM-A", BOMVersion = "V1" })["msg"]);

            TestData.Sql(@"INSERT INTO Product_BOM_Detail (ProductCode, BOMVersion, ChildMaterialId) VALUES
                ('CORE-BOM-B', 'V2', 'CORE-C1'), ('CORE-BOM-B', 'V2', 'CORE-C2'), ('CORE-BOM-B', 'V1', 'CORE-C3')");
            Assert.True((bool)Api.Post("Deliver/DeleteBomMaster", new { Id = id })["success"]);
            Assert.Empty(BomList("keyword=CORE-BOM-B"));
            Assert.Equal("CORE-C3", (string)TestData.Sql("SELECT ChildMaterialId FROM Product_BOM_Detail WHERE ProductCode = 'CORE-BOM-B'").Rows.Cast<System.Data.DataRow>().Single()[0]);
            Assert.Equal("记录不存在", (string)Api.Post("Deliver/DeleteBomMaster", new { Id = id })["msg"]);
        }

        [Fact]
        public void RestoreMOInfoDeletesTheOrderFromAllThreeTables()
        {
            const string tables = "T_PRD_MO,T_PRD_MOENTRY,T_PRD_MOENTRY1";
            foreach (var t in tables.Split(','))
                TestData.Sql($"DELETE FROM {t} WHERE FINTERID IN (3100301, 3100302)");
            TestData.Sql(@"INSERT INTO T_PRD_MO (FINTERID, FBILLNO) VALUES (3100301, 'CORE-MO-1'), (3100302, 'CORE-MO-2');
                INSERT INTO T_PRD_MOENTRY (FINTERID) VALUES (3100301), (3100301), (3100302);
                INSERT INTO T_PRD_MOENTRY1 (FINTERID) VALUES (3100301), (3100302)");

            Api.Post("Differential/RestoreMOInfo", new { FMOBillNO = "CORE-MO-1" });

            foreach (var t in tables.Split(','))
                Assert.Equal("3100302", string.Join(",", TestData.Sql($"SELECT FINTERID FROM {t} WHERE FINTERID IN (3100301, 3100302)")
                    .Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).Distinct()));
        }
    }
}
