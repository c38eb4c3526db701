using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>J23, J24, J27, J28: ERP materials and sales order changes pushed to the CRM, CRM documents deleted.</summary>
    public class CrmSyncTests
    {
        /// <summary>
        /// A collection missing from the CRM data reads as no records rather than failing.
        /// </summary>
        static JObject[] Records(string entity) =>
            (TestData.ReadCrm()[entity] as JArray ?? new JArray()).Cast<JObject>().ToArray();

        /// <summary>
        /// Single fails on zero or several matches, so each lookup also checks that the sync left
        /// exactly one such record.
        /// </summary>
        static JObject Record(string entity, string field, string value) =>
            Records(entity).Single(r => (string)r[field] == value);

        /// <summary>
        /// FMATERIALID 7301 is the value the sync must copy into customItem168__c.
        /// FTaxRateId.FNumber has to match a taxRate__c code__c for the tax rate to resolve.
        /// </summary>
        static void WriteMaterial(string number, string name, string forbidStatus) => TestData.WriteErp(new JObject
        {
            ["BD_MATERIAL"] = new JArray(new JObject
            {
                ["FMATERIALID"] = 7301, ["FNumber"] = number, ["FName"] = name, ["FUSEORGID"] = 1, ["FUSEORGID.FNUMBER"] = "100",
                ["FTaxRateId.FNumber"] = "CSX-SL13", ["FSpecification"] = "10x10", ["FForbidStatus"] = forbidStatus,
                ["FIsEnable"] = true, ["FDOCUMENTSTATUS"] = "C", ["FInvPtyId"] = 10003
            })
        });

        static JToken SyncProduct(string number) => Api.Post("Differential/CrUpCrmProduct", new { FMaNumber = number });

        [Fact]
        public void MaterialBecomesCrmProductThenIsUpdated()
        {
            // The CRM product list starts empty, so the first sync has to create the product.
            TestData.WriteCrm(JObject.Parse("{'taxRate__c':[{'id':'CSX-T13','code__c':'CSX-SL13'}],'product':[]}"));
            WriteMaterial("CSX-M1", "Widget", "A");
            Assert.Equal("true", (string)SyncProduct("CSX-M1")["state"]);
            var created = Record("product", "productName", "CSX-M1");
            Assert.Equal("CSX-T13", (string)created["defaultTaxRate__c"]);
            Assert.Equal("Widget", (string)created["customItem161__c"]);
            Assert.Equal("7301", (string)created["customItem168__c"]);
            // Forbid status "A" gives enableStatus "1"; "B" gives "2" further down.
            Assert.Equal("1", (string)created["enableStatus"]);

            WriteMaterial("CSX-M1", "Widget 2", "B");
            Assert.Equal("true", (string)SyncProduct("CSX-M1")["state"]);
            var updated = Record("product", "productName", "CSX-M1");
            // The same id and a single record mean the second sync updated the product in place
            // instead of creating another.
            Assert.Equal((string)created["id"], (string)updated["id"]);
            Assert.Equal("Widget 2", (string)updated["customItem161__c"]);
            Assert.Equal("2", (string)updated["enableStatus"]);
        }

        [Fact]
        public void ProductSyncFailuresAreReported()
        {
            WriteMaterial("CSX-M2", "Gadget", "A");
            // This is written after the material, so only the CRM side lacks its product
            // collection.
            TestData.WriteCrm(JObject.Parse("{'taxRate__c':[]}")); // a CRM without products refuses the create
            var refused = SyncProduct("CSX-M2");
            Assert.Equal("false", (string)refused["state"]);
            Assert.StartsWith("同步失败：返回值：404，创建CRM产品失败", (string)refused["description"]);

            // A number absent from BD_MATERIAL fails with its own message.
            var unknown = SyncProduct("CSX-NONE");
            Assert.Equal("false", (string)unknown["state"]);
            Assert.Equal("同步失败：未找到当前物料信息！", (string)unknown["description"]);
        }

        /// <summary>A SAL_XORDER line of change bill CSX-SO1_V1 (CRM order crmOrder); origLine " " is a new line.</summary>
        static JObject ChangeLine(string crmOrder, string origLine, string type, string material, string bom, int qty, int entry, string version) => new JObject
        {
            ["FID"] = 7400, ["FBILLNO"] = "CSX-SO1_V1", ["F_PATC_Text_qtr1"] = crmOrder, ["F_PATC_Text_qtr"] = origLine, ["FChangeType"] = type,
            ["FMATERIALID.FNUMBER"] = material, ["FMaterialName"] = "name", ["FBOMID.FNUMBER"] = bom, ["FBOMID.FNAME"] = "bom",
            ["F_PATC_Text_h1g"] = "sop", ["FUnitID.FNUMBER"] = "Pcs", ["FQty"] = qty, ["FPrice"] = 10, ["FTaxPrice"] = 11.3,
            ["FEntryTaxRate"] = 13, ["FEntryTaxAmount"] = 1.3, ["FAmount"] = 10, ["FAllAmount"] = 11.3, ["FDiscountRate"] = 5,
            ["FDiscount"] = 0.5, ["FDeliveryDate"] = "2024-05-01T00:00:00", ["FPriceUnitQty"] = 1, ["FStockOrgId.FNUMBER"] = "100",
            ["FSettleOrgIds.FNUMBER"] = "100", ["F_PATC_Text_fg2"] = version, ["FSaleOrderEntry_FENTRYID"] = entry,
            ["FCloseStatus"] = "A", ["FMrpTerminateStatus"] = "A", ["FMrpCloseStatus"] = "B"
        };

        static JObject SaleOrderLine(int entry, string material, string bom, int qty) => new JObject
        {
            ["FID"] = 7500, ["FBILLNO"] = "CSX-SO1", ["FSaleOrderEntry_FEntryID"] = entry, ["FMaterialId.FNUMBER"] = material,
            ["FBOMID.FNUMBER"] = bom, ["FQTY"] = qty, ["F_PATC_Text_qtr"] = ""
        };

        /// <summary>CRM order CSX-O1 with lines CSX-L1..CSX-L4, products, unit, BOM and organisation.</summary>
        static void WriteCrmOrder() => TestData.WriteCrm(JObject.Parse(@"{
            'order':[{'id':'CSX-O1','entityType':'11010003500001','accountId':'CSX-A1'}],
            'orderProduct':[{'id':'CSX-L1','orderId':'CSX-O1','entityType':'CSX-ET','quantity':'3'},
              {'id':'CSX-L2','orderId':'CSX-O1','entityType':'CSX-ET'},{'id':'CSX-L3','orderId':'CSX-O1','entityType':'CSX-ET'},
              {'id':'CSX-L4','orderId':'CSX-O1','entityType':'CSX-ET'}],
            'product':[{'id':'CSX-P1','productName':'CSX-M1'},{'id':'CSX-P2','productName':'CSX-M2'}],
            'unit':[{'id':'CSX-U1','unitCode':'Pcs'}],
            'bomVersion__c':[{'id':'CSX-B1','parentProductCode__c':'CSX-P1','name':'CSX-BOM1'}],
            'department':[{'id':'CSX-D1','departCode':'100'}]}"));

        static JToken SyncChange() => Api.Post("Differential/KingdeeSynCRMXSDDXBGD", new { FBillNO = "CSX-SO1_V1" });

        [Fact]
        public void SalesOrderChangeBecomesActivatedCrmChangeAndLineIdsGoBack()
        {
            WriteCrmOrder();
            TestData.WriteErp(new JObject
            {
                ["SAL_XORDER"] = new JArray(ChangeLine("CSX-O1", "CSX-L1", "B", "CSX-M1", "CSX-BOM1", 5, 7411, "客户定制版"),
                    ChangeLine("CSX-O1", " ", "A", "CSX-M2", null, 2, 7412, "客户定制版")),
                ["SAL_SaleOrder"] = new JArray(SaleOrderLine(7511, "CSX-M1", "CSX-BOM1", 5), SaleOrderLine(7512, "CSX-M2", null, 2))
            });
            Assert.Equal("true", (string)SyncChange()["state"]);

            // The change order is a new CRM order pointing back to CSX-O1. It carries the change
            // bill number as po and the original order's account.
            var change = Record("order", "originalOrderId", "CSX-O1");
            Assert.Equal("CSX-SO1_V1", (string)change["po"]);
            Assert.Equal("CSX-A1", (string)change["accountId"]);
            Assert.True((bool)change["activated"]);
            var changed = Record("orderProduct", "originalOrderProductAPIId", "CSX-L1");
            Assert.Equal((string)change["id"], (string)changed["orderId"]);
            // Product, BOM version, unit and organisation are resolved in the CRM from the
            // material number, BOM name, unit code and stock organisation code.
            Assert.Equal(("5", "CSX-P1", "CSX-B1", "CSX-U1", "CSX-D1"), ((string)changed["quantity"], (string)changed["productId"],
                (string)changed["bomVersionId__c"], (string)changed["salesUnit__c"], (string)changed["inventoryOrg__c"]));

            // The added line is found by its ERP entry id 7412 and carries orderId CSX-O1, not the
            // change order's id.
            var added = Records("orderProduct").Single(r => (string)r["orderId"] == "CSX-O1" && (string)r["jdChangeFEntryId__c"] == "7412");
            var lines = TestData.ReadErp()["SAL_SaleOrder"];
            Assert.Equal((string)added["id"], (string)lines.Single(l => (int)l["FSaleOrderEntry_FEntryID"] == 7512)["F_PATC_Text_qtr"]);
            Assert.Equal("", (string)lines.Single(l => (int)l["FSaleOrderEntry_FEntryID"] == 7511)["F_PATC_Text_qtr"]);
        }

        [Fact]
        public void ChangeLinesMapRowTypesVersionsRatesAndDates()
        {
            WriteCrmOrder();
            TestData.WriteErp(new JObject
            {
                ["SAL_XORDER"] = new JArray(
                    ChangeLine("CSX-O1", " ", "X", "CSX-M2", null, 1, 7421, "当前出货隐私版"),
                    ChangeLine("CSX-O1", "CSX-L1", "B", "CSX-M1", null, 1, 7422, "当前出货非隐私版"),
                    ChangeLine("CSX-O1", "CSX-L2", "T", "CSX-M1", null, 1, 7423, "客户定制版"),
                    ChangeLine("CSX-O1", "CSX-L3", "C", "CSX-M1", null, 1, 7424, "75（亚马逊定制-隐私版）"),
                    ChangeLine("CSX-O1", "CSX-L4", "D", "CSX-M1", null, 1, 7425, "75（港铁定制-非隐私版）"),
                    ChangeLine("CSX-O1", " ", "A", "CSX-M2", null, 1, 7426, "其他")),
                ["SAL_SaleOrder"] = new JArray(SaleOrderLine(7521, "CSX-M2", null, 1))
            });
            Assert.Equal("true", (string)SyncChange()["state"]);

            // Entry ids 7421..7426 sort in the order the change lines were written, so position k
            // holds the k-th line.
            var lines = Records("orderProduct").Where(r => (string)r["originalOrderId"] == "CSX-O1")
                .OrderBy(r => (string)r["jdChangeFEntryId__c"]).ToArray();
            // Each string joins changeType, erpChangeType__c and softwareVersionType__c. For
            // example, "354" is the type-C line: change type 3, ERP change type 5, software
            // version type 4. New lines (X, A) get change type 1, D gets 2, and B, T and C get 3.
            // The six versions map to 1..6 in the order listed.
            Assert.Equal(new[] { "111", "322", "343", "354", "235", "116" },
                lines.Select(r => (string)r["changeType"] + (string)r["erpChangeType__c"] + (string)r["softwareVersionType__c"]));

            var first = lines[0];
            Assert.Equal("11010001900001", (string)first["entityType"]); // new line of an order of type 11010003500001
            // ERP percentages become fractions (13 → 0.13, 5 → 0.05), and the A and B status
            // letters come out as "1" and "2".
            Assert.Equal(("0.13", "0.05", "1", "2"), ((string)first["taxRate__c"], (string)first["discount"],
                (string)first["erpBusinessTerminate__c"], (string)first["erpBusinssClose__c"]));
            // The expected value is local midnight of the line's delivery date in Unix
            // milliseconds, so it depends on the machine's time zone.
            Assert.Equal(new System.DateTimeOffset(new System.DateTime(2024, 5, 1)).ToUnixTimeMilliseconds(), (long)first["deliveryDate__c"]);
        }

        [Fact]
        public void ChangeFailuresAreReported()
        {
            // The CRM has no order CSX-O9, so the header lookup fails.
            TestData.WriteCrm(JObject.Parse("{'order':[],'orderProduct':[]}"));
            TestData.WriteErp(new JObject
            {
                ["SAL_XORDER"] = new JArray(ChangeLine("CSX-O9", " ", "A", "CSX-M2", null, 1, 7431, "")),
                ["SAL_SaleOrder"] = new JArray(SaleOrderLine(7531, "CSX-M2", null, 1))
            });
            var missingOrder = SyncChange();
            Assert.Equal("false", (string)missingOrder["state"]);
            Assert.StartsWith("同步失败：获取订单头信息失败", (string)missingOrder["description"]);
            // A failed header lookup creates no change order.
            Assert.Empty(Records("order"));

            var missingBill = Api.Post("Differential/KingdeeSynCRMXSDDXBGD", new { FBillNO = "CSX-NONE" });
            Assert.Equal("同步失败：未找到当前销售订单新变更单信息！", (string)missingBill["description"]);
        }

        [Fact]
        public void ShippingNoticesAreDeletedWithTheirDetails()
        {
            TestData.WriteCrm(JObject.Parse(@"{
                'shippingAdvice__c':[{'id':'CSX-S1','name':'CSX-FH1'},{'id':'CSX-S2','name':'CSX-FH2'}],
                'shippingAdviceDetail__c':[{'id':'CSX-S1a','shippingAdvice__c':'CSX-S1'},{'id':'CSX-S1b','shippingAdvice__c':'CSX-S1'},
                  {'id':'CSX-S2a','shippingAdvice__c':'CSX-S2'}]}"));
            // CSX-NONE matches no notice and does not stop the deletion of CSX-FH1.
            Api.Post("Differential/DeleteFHTZD", new { FBillNO = new[] { "CSX-FH1", "CSX-NONE" } });
            // Notices are matched by name, and details follow through their shippingAdvice__c id.
            // CSX-S1's two details go; CSX-S2's stays.
            Assert.Equal(new[] { "CSX-S2" }, Records("shippingAdvice__c").Select(r => (string)r["id"]));
            Assert.Equal(new[] { "CSX-S2a" }, Records("shippingAdviceDetail__c").Select(r => (string)r["id"]));
        }

        [Fact]
        public void SalesDeliveriesAreDeletedWithDetailsAndSerialNumbers()
        {
            TestData.WriteCrm(JObject.Parse(@"{
                'salesDelivery__c':[{'id':'CSX-X1','name':'CSX-CK1'},{'id':'CSX-X2','name':'CSX-CK2'}],
                'salesDeliveryDetail__c':[{'id':'CSX-X1a','salesDelivery__c':'CSX-X1'},{'id':'CSX-X2a','salesDelivery__c':'CSX-X2'}],
                'salesDeliveryDetailSN__c':[{'id':'CSX-X1s','salesDelivery__c':'CSX-X1'},{'id':'CSX-X2s','salesDelivery__c':'CSX-X2'}]}"));
            Api.Post("Differential/DeleteXSCKD", new { FBillNO = new[] { "CSX-CK1" } });
            // Details and serial-number rows of CSX-X1 go through their salesDelivery__c link,
            // while CSX-X2's rows stay.
            Assert.Equal(new[] { "CSX-X2" }, Records("salesDelivery__c").Select(r => (string)r["id"]));
            Assert.Equal(new[] { "CSX-X2a" }, Records("salesDeliveryDetail__c").Select(r => (string)r["id"]));
            Assert.Equal(new[] { "CSX-X2s" }, Records("salesDeliveryDetailSN__c").Select(r => (string)r["id"]));
        }
    }
}
