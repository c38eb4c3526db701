/*
 * Connects the K3Cloud ERP, a CRM reached through CrmApi, an OA MySQL database and a database
 * reached through DBHelpe, exposing one Web API action per sync or cleanup job. The actions push
 * ERP materials to CRM products, turn an ERP sales change bill into a CRM change order (header,
 * entries, activation) and then write the new CRM entry ids back onto ERP sales order lines, copy
 * a mapped department from OA onto an ERP payment application, and delete ERP production task rows
 * and CRM shipping advice and sales delivery records. ERP actions log in with K3CloudApiClient on
 * every request, and CRM actions fetch tokens from CrmApi per request. Queries and filters are
 * built as strings, with values passed through SqlQuote or MySqlHelper.EscapeString. The two sync
 * actions report failure as HTTP 200 with state "false", while the other ERP and cleanup actions
 * return HTTP 500 on failure.
 */
using NorvoRo.Common;
using Kingdee.BOS.WebApi.Client;
using log4net;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spire.Xls;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace NorvoRo.Controllers
{
    /// <summary>
    /// 差异化处理
    /// </summary>
    public class DifferentialController : ApiController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DifferentialController));

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlQuote(string value)
        {
            // Doubles each single quote so a value can sit inside a '...' literal in the bill
            // filters and CRM SQL below. For example, A'B becomes A''B. A null value comes back as
            // null.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 删除CRM数据，返回值不为200时抛出异常
        /// </summary>
        private static void DeleteCrm(CrmApi crmApi, string entity, string id, string token)
        {
            // Deserializes the CrmApi delete reply. A null result, or any code other than the
            // string "200", throws. The delete actions rely on that exception to stop at the first
            // failed record.
            CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(crmApi.DeleteApi(entity, id, token));
            if (CReturn == null || CReturn.code != "200")
            {
                // The ?. operators let the message still be built when the reply did not
                // deserialize, in which case the code and msg parts are empty.
                throw new Exception("返回值：" + CReturn?.code + "，删除CRM数据失败：" + entity + "，内码：" + id + "，" + CReturn?.msg);
            }
        }

        /// <summary>
        /// Test
        /// 获取软件是否运行
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult Test()
        {
            // Returns fixed text and calls no external system, so it only shows that the web app
            // is reachable.
            return Ok("NorvoRo is running.");
        }

        /// <summary>
        /// 创建更新CRM产品信息
        /// </summary>
        /// <param name="obj">物料master</param> 
        [HttpPost]
        public IHttpActionResult CrUpCrmProduct([FromBody]JObject obj)
        {
            // Read before the try block, so a body without FMaNumber fails outside the
            // state/description handling below instead of producing a "false" reply.
            string materialNumber = obj["FMaNumber"].ToString();
            K3CloudApiClient client = null;
            // K3Cloud login settings. The same four values are repeated in each ERP action of this
            // controller.
            string acctId = "YOUR_ACCT_ID";
            string userName = "YOUR_USER_NAME";
            string password = "YOUR_PASSWORD";
            string ip = "https://erp.example/k3cloud/";
            // 2052 is the Windows locale id for Simplified Chinese, passed as the login language.
            int lang = 2052;
            try
            {
                client = new K3CloudApiClient(ip);
                string loginResult = client.ValidateLogin(acctId, userName, password, lang);
                int LoginResultType = JObject.Parse(loginResult)["LoginResultType"].Value<int>(); //返回值：LoginResultType 为 1 则登录成功
                // Any other LoginResultType goes to the else branch, which throws the login-failed
                // exception that the catch turns into a "false" state.
                if (LoginResultType == 1)
                {
                    // Bill query template whose FieldKeys, OrderString and FilterString are filled
                    // in next. Limit caps one call at 5000 rows.
                    JObject jObject = new JObject
                    {
                        ["FormId"] = "BD_MATERIAL",
                        ["FieldKeys"] = "",
                        ["OrderString"] = "",
                        ["FilterString"] = "",
                        ["TopRowCount"] = 0,
                        ["StartRow"] = 0,
                        ["Limit"] = 5000
                    };
                    // The loop below reads columns by position in this order: 0 material id, 1
                    // number, 2 name, 4 tax rate code, 5 specification, 6 forbid status, 7 enable
                    // flag. Reordering this list shifts every dt[] index.
                    jObject["FieldKeys"] = "FMATERIALID,FNumber,FName,FUSEORGID.FNUMBER,FTaxRateId.FNumber,FSpecification,FForbidStatus,FIsEnable";
                    jObject["OrderString"] = "FMATERIALID";
                    // Matches the exact material number together with fixed document status, use
                    // org and FInvPtyId conditions. The number goes through SqlQuote because it is
                    // spliced into the filter text.
                    jObject["FilterString"] = " FDOCUMENTSTATUS = 'C' and FUSEORGID = '1' and  FInvPtyId=10003 and FNumber = '" + SqlQuote(materialNumber) + "' ";
                    // Normally this returns one row of column values per material. On a
                    // server-side error, the first row's first cell holds a JSON error object,
                    // which is checked next.
                    var data = client.ExecuteBillQuery(jObject.ToString());

                    // An empty or null result means no material passed the filter, and ends in the
                    // not-found exception of the else branch.
                    if (data != null && data.Count > 0)
                    {
                        string strResult = data[0][0].ToStringEx();
                        // A first cell that is plain text and not JSON makes JToken.Parse throw
                        // JsonReaderException, which is ignored so the row is processed as data.
                        try
                        {
                            // A normal first cell, such as a numeric id, parses to a JValue, so
                            // the as-cast yields null and nothing is thrown. Only an object
                            // carrying Result counts as an error, and its first error message
                            // becomes the exception text.
                            var token = JToken.Parse(strResult) as JObject;
                            if (token != null && token.TryGetValue("Result", out JToken value))
                            {
                                throw new Exception(token["Result"]["ResponseStatus"]["Errors"][0]["Message"].ToStringEx());
                            }
                        }
                        catch (JsonReaderException)
                        {
                        }
                        // Each material row is pushed on its own, with a fresh CrmApi and token
                        // per row. A failure on one row throws and skips the rows after it, while
                        // earlier rows stay written in CRM.
                        foreach (var dt in data)
                        {
                            CrmApi crmApi = new CrmApi();
                            //物料内码
                            string materialId = dt[0].ToStringEx();
                            //物料编码
                            string materialCode = dt[1].ToStringEx();
                            //物料名称
                            string materialName = dt[2].ToStringEx().Replace("\0", "").Replace("\\u0000", "");
                            //税率编码
                            string taxRate = dt[4].ToStringEx();
                            //规格型号
                            string specification = dt[5].ToStringEx();
                            //禁用状态
                            string forbidStatus = dt[6].ToStringEx().Equals("A") ? "1" : "2";
                            //启用状态
                            bool isActiveBom = Convert.ToBoolean(dt[7]);
                            if (specification.Length > 200)
                            {
                                specification = specification.Substring(0, 199);
                            }
                            #region 获取产品类别
                            string sql = "select id from productCategory where code__c ='" + SqlQuote(materialCode) + "' ";

                            #region 获取令牌TOKEN
                            // An empty token aborts the whole request with an exception, not just
                            // this row.
                            string Token = crmApi.GetToken();
                            if (string.IsNullOrEmpty(Token))
                            {
                                throw new Exception("获取CRM Token失败！");
                            }
                            #endregion


                            string getData = string.Empty;
                            // Looks up the CRM tax rate record by its code. When none matches,
                            // taxRateId stays empty and the product is still sent with an empty
                            // defaultTaxRate__c.
                            sql = "select id from taxRate__c where code__c  = '" + SqlQuote(taxRate) + "'";

                            getData = crmApi.SelectSQLApi(sql, Token);
                            // SelSQLData exposes result.count and result.records. Only the id of
                            // the first record is used.
                            SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            string taxRateId = string.Empty;
                            if (resultData.result.count > 0)
                            {
                                taxRateId = resultData.result.records[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取是否已经存在
                            // Existence is checked by productName equal to the material code, the
                            // same value written to productName below. Running the sync again for
                            // one material therefore updates the record instead of creating a
                            // second one.
                            sql = "select id from product where productName ='" + SqlQuote(materialCode) + "' ";
                            getData = crmApi.SelectSQLApi(sql, Token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            int existingCount = resultData1.result.count;
                            #endregion
                            #region 处理JSON

                            //创建字段
                            ProductRoot productRoot = new ProductRoot();
                            ProductData productData = new ProductData();
                            // entityType, baseUnitId and parentId are fixed CRM ids sent unchanged
                            // on every create and update.
                            productData.entityType = "11010000400001";
                            // The ERP material id goes into customItem168__c and the name into
                            // customItem161__c, while productName carries the code used by the
                            // existence lookup.
                            productData.customItem168__c = materialId;
                            productData.productName = materialCode;
                            productData.customItem161__c = materialName;
                            productData.fscProductModel = specification;
                            productData.enableStatus = forbidStatus;
                            productData.defaultTaxRate__c = taxRateId;
                            productData.baseUnitId = "4084356036024971";
                            productData.parentId = "4084144016153157";
                            productData.isActiveBom__c = isActiveBom;
                            productRoot.data = productData;
                            #endregion


                            // A count of 0 creates the product. Any positive count updates only
                            // the first matching record.
                            if (existingCount <= 0)
                            {
                                string resultMessage = crmApi.CreateApi("product", Token, JsonConvert.SerializeObject(productRoot));
                                CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(resultMessage);
                                // Only the string "200" counts as success. Any other code throws
                                // with the submitted JSON so the failing payload is visible in the
                                // reply.
                                if (CReturn.code.Equals("200"))
                                {

                                }
                                else
                                {
                                    throw new Exception("返回值：" + CReturn.code + "，创建CRM产品失败：" + CReturn.msg + "接口传入JSON：" + JsonConvert.SerializeObject(productRoot));
                                }
                            }
                            else
                            {
                                // The id comes from the existence query above. When several
                                // products share the name, the others are left unchanged.
                                string id = resultData1.result.records[0]["id"].ToString();
                                string resultMessage = crmApi.UpdateApi("product", id, Token, JsonConvert.SerializeObject(productRoot));
                                CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(resultMessage);
                                if (CReturn.code.Equals("200"))
                                {
                                }
                                else
                                {
                                    throw new Exception("返回值：" + CReturn.code + "，更新CRM产品失败：" + CReturn.msg + "接口传入JSON：" + JsonConvert.SerializeObject(productRoot));
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("未找到当前物料信息！");
                    }
                }
                else
                {
                    throw new Exception("登录云星空失败!");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including login and not-found, is returned as HTTP 200 with state
                // "false" and the message. Callers must read state, not the status code.
                return Ok(new { state = "false", description = "同步失败：" + ex.Message });
            }
            // Reached only after every queried row was created or updated in CRM.
            return Ok(new { state = "true", description = "同步成功" });
        }

        /// <summary>
        ///  创建解析CRM的销售订单变更单内容
        /// </summary>
        /// <param name="obj">销售订单变更单master</param> 
        [HttpPost]
        public IHttpActionResult KingdeeSynCRMXSDDXBGD([FromBody]JObject obj)
        {
            // Read before the try block, so a body without FBillNO fails outside the "false" state
            // handling.
            string FBillNO = obj["FBillNO"].ToString();
            K3CloudApiClient client = null;
            string acctId = "YOUR_ACCT_ID";
            string userName = "YOUR_USER_NAME";
            string password = "YOUR_PASSWORD";
            string ip = "https://erp.example/k3cloud/";
            int lang = 2052;
            try
            {
                client = new K3CloudApiClient(ip);
                string loginResult = client.ValidateLogin(acctId, userName, password, lang);
                int LoginResultType = JObject.Parse(loginResult)["LoginResultType"].Value<int>(); //返回值：LoginResultType 为 1 则登录成功
                if (LoginResultType == 1)
                {
                    JObject jObject = new JObject
                    {
                        ["FormId"] = "SAL_XORDER",
                        ["FieldKeys"] = "",
                        ["OrderString"] = "",
                        ["FilterString"] = "",
                        ["TopRowCount"] = 0,
                        ["StartRow"] = 0,
                        ["Limit"] = 5000
                    };
                    // Column order fixes the dt[] indices used below. 0 is the bill number, 1 the
                    // CRM original order id, 2 the CRM original entry id, 3 the change type, 4 to
                    // 23 the material, BOM, unit, amount, date, org and version values, 24 the
                    // change entry id, and 25 to 27 the close, terminate and close statuses.
                    string fkeys = "FBILLNO,F_PATC_Text_qtr1,F_PATC_Text_qtr,FChangeType,FMATERIALID.FNUMBER,FMaterialName,FBOMID.FNUMBER,FBOMID.FNAME,F_PATC_Text_h1g,FUnitID.FNUMBER,FQty,FPrice,FTaxPrice,FEntryTaxRate,FEntryTaxAmount,FAmount,FAllAmount,FDiscountRate,FDiscount,FDeliveryDate,FPriceUnitQty,FStockOrgId.FNUMBER,FSettleOrgIds.FNUMBER,F_PATC_Text_fg2,FSaleOrderEntry_FENTRYID,FCloseStatus,FMrpTerminateStatus,FMrpCloseStatus";
                    jObject["FieldKeys"] = fkeys;
                    jObject["OrderString"] = "FID";
                    // Returns every entry row of this one change bill, ordered by FID. The header
                    // pass and entry pass below both iterate this same list.
                    jObject["FilterString"] = "FBILLNO = '" + SqlQuote(FBillNO) + "' ";
                    var data = client.ExecuteBillQuery(jObject.ToString());

                    if (data != null && data.Count > 0)
                    {
                        // Same error check as in CrUpCrmProduct: a JSON object with Result in the
                        // first cell is a query error, and anything else is data.
                        string strResult = data[0][0].ToStringEx();
                        try
                        {
                            var resultObject = JToken.Parse(strResult) as JObject;
                            if (resultObject != null && resultObject.TryGetValue("Result", out JToken value))
                            {
                                throw new Exception(resultObject["Result"]["ResponseStatus"]["Errors"][0]["Message"].ToStringEx());
                            }
                        }
                        catch (JsonReaderException)
                        {
                        }

                        // State shared by the header pass, entry pass and write-back.
                        // changeOrderId is set from the header create reply, token is fetched in
                        // the header pass, and orderTypeId may be overwritten per entry.
                        string originalOrderId = string.Empty;
                        string changeOrderId = string.Empty;
                        string orderNumber = string.Empty;
                        string token = string.Empty;
                        CrmApi crmApi = new CrmApi();
                        string orderTypeId = string.Empty;
                        #region 创建销售订单表头内容
                        // Header pass. Only the first row is used, because the loop breaks either
                        // when the original order id is empty or right after the header is
                        // created.
                        foreach (var dt in data)
                        {
                            //CRM原订单内码
                            originalOrderId = dt[1].ToStringEx();

                            //变更单号  
                            orderNumber = dt[0].ToStringEx();

                            //关闭状态：A未关闭 转换CRM状态
                            string closeStatus = dt[25].ToStringEx().Equals("A") ? "1" : "2";

                            // With no original order id, token and changeOrderId stay empty. The
                            // entry pass then breaks at once, and the check after it throws before
                            // any CRM call.
                            if (originalOrderId.IsNullOrEmpty())
                            {
                                break;
                            }

                            #region 获取令牌TOKEN
                            // The single token fetched here is reused for every entry, lookup,
                            // activation and write-back call that follows.
                            token = crmApi.GetToken();
                            if (string.IsNullOrEmpty(token))
                            {
                                throw new Exception("获取CRMToken失败！");
                            }
                            #endregion


                            //原订单内码  注意 原订单ID非空
                            string orderInfoJson = crmApi.GetOrderInfoApi(originalOrderId, token);

                            JObject orderInfo = null;
                            // JObject.Parse throws on a non-JSON reply. A reply whose data is
                            // missing or empty throws with the raw reply text.
                            orderInfo = JObject.Parse(orderInfoJson);
                            if (orderInfo["data"] == null || !orderInfo["data"].HasValues)
                            {
                                throw new Exception("获取订单头信息失败；接口订单ID值：" + orderInfoJson);
                            }

                            JToken originalOrder = orderInfo["data"];
                            string entityType = originalOrder["entityType"].ToStringEx();
                            // The original order's entityType chooses the entityType later given
                            // to new entries. Either of the two listed ids yields one value, and
                            // any other id yields the other.
                            if (entityType.Equals("11010003500001") || entityType.Equals("4092834627246728"))
                            {
                                orderTypeId = "11010001900001";
                            }
                            else
                            {
                                orderTypeId = "11010001900004";
                            }
                            // Header fields copied verbatim from the original order. Fields the
                            // original lacks are written as explicit JSON nulls, not left out.
                            string[] copiedFields = { "orderCategory__c", "contractPayMethod__c", "payMethod__c", "contractAdvancePayRatio__c",
                                "advancePaymentRatio__c", "contractPayRatio__c", "paymentRatio__c", "contractBalanceRatio__c", "balanceRatio__c", "paymentTerms__c", "salesOrg__c", "accountId",
                                "domeAndInternational__c", "accountEntityType__c", "customerCategory__c", "tradeTerms__c", "settlementCurrency__c", "salesContractNo__c", "salesCategory__c",
                                "deliveryConditions__c", "comment",  "salesOwnerId__c", "salesOwner__c", "country__c", "isTax__c", "salesRegion__c", "usageScenarios__c", "attachment__c", "isSignAgreement__c", "contractId", "opportunityId", "collaboratorId__c", "collaborator__c", "demoMachineSN__c",
                                "demoLocomotiveNum__c", "totalAmount__c", "amountCapitalLetters__c", "amount", "wholeOrderdiscountamount__c", "totalDiscount__c", "isLessThanOff__c", "orderDetailMinDiscount__c", "isProductLessThanOff__c", "totalDiscountAmount", "invoiceTaxRatio__c", "freightBearer__c", "consumablesProvider__c", "receiverName", "contactAddress", "receiverTel", "printingMethod__c", "sealOrg__c", "sealName__c", "businessType__c", "trackingBumber__c", "deliveryDate", "isPresalesConfirm__c", "shippingMethod__c", "forwarderMethod__c", "dangerousGoodsCerti__c", "parentAccount__c", "exchangeRate__c", "isPlanProd__c", "planProdDate__c", "payType__c", "syncStatus__c", "sendERPTime__c", "syncMessage__c", "jd_FNumber__c", "jd_FId__c","changeReason__c","ownerId","dimDepart"};
                            JObject model = new JObject();
                            // originalOrderId links the change order to the order it changes. po
                            // and co both take the change bill number, and entityType is a fixed
                            // id.
                            model["originalOrderId"] = originalOrderId;
                            model["po"] = orderNumber;
                            model["co"] = orderNumber;
                            model["entityType"] = "11010003500003";
                            // closeStatus comes from column 25: A gives "1" and anything else "2".
                            model["erpCloseStatus__c"] = closeStatus;
                            foreach (string field in copiedFields)
                            {
                                JToken fieldValue = originalOrder[field];
                                if (fieldValue != null)
                                {
                                    model[field] = fieldValue;
                                }
                                else
                                {
                                    model[field] = null;
                                }
                            }
                            #region 处理JSON
                            JObject requestBody = new JObject();
                            requestBody["data"] = model;
                            // The indented text is both the request body and, on failure, the JSON
                            // quoted in the exception.
                            string requestJson = requestBody.ToString(Formatting.Indented);
                            #endregion
                            string resultMessage = crmApi.CreateOrderInfoApi(requestJson, token);
                            CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(resultMessage);
                            // A non-200 code throws with the request JSON. On success, data.id
                            // becomes changeOrderId, which every entry request refers to as
                            // orderId.
                            if (CReturn.code.ToStringEx().Equals("200"))
                            {

                            }
                            else
                            {
                                throw new Exception("返回值：" + CReturn.code.ToStringEx() + "，创建销售订单变更单订单头失败：" + CReturn.msg.ToStringEx() + "接口传入JSON：" + requestJson);
                            }
                            //订单内码
                            changeOrderId = CReturn.data.id.ToStringEx();

                            // Breaks after the first row so exactly one change order header is
                            // created per request.
                            break;
                        }
                        #endregion

                        #region 创建销售订单明细内容

                        #region 定义对象
                        // Collects only new entries, those without an original entry id, for the
                        // write-back to ERP sales order lines after activation.
                        List<Dictionary<string, string>> returnList = new List<Dictionary<string, string>>();
                        #endregion
                        // Entry pass: one CRM entry is created per row, in query order.
                        foreach (var dt in data)
                        {
                            #region 定义对象
                            Dictionary<string, string> returnDictionary = new Dictionary<string, string>();
                            //物料编码
                            string mNumber = dt[4].ToStringEx();
                            #endregion
                            //原订单明细内码
                            string originalEntryId = dt[2].ToStringEx();

                            // originalOrderId was fixed in the header pass, so this either stops
                            // the pass on its first row or never triggers.
                            if (originalOrderId.IsNullOrEmpty())
                            {
                                break;
                            }

                            //变更单行类型： B“退货” ，T“换货“。其他显示”数量变更“
                            string rowType = dt[3].ToStringEx(); ;
                            #region 处理JSON
                            // An original entry id of exactly one space forces the row to type A,
                            // whatever FChangeType holds.
                            if (originalEntryId.Equals(" "))
                            {
                                rowType = "A";
                            }
                            //物料名称
                            string mName = dt[5].ToStringEx();
                            //BOM编码
                            string bomName = dt[6].ToStringEx();
                            //BOM名称
                            string bomSimpleName = dt[7].ToStringEx();
                            //SOP标准
                            string sopStandard = dt[8].ToStringEx();
                            //单位編碼
                            string uNumber = dt[9].ToStringEx();
                            //数量
                            string qty = dt[10].ToStringEx();
                            //单价
                            string price = dt[11].ToStringEx();
                            //含税单价
                            string unitPrice = dt[12].ToStringEx();
                            //税率
                            string taxRate = (dt[13].ToInt32() / 100.0).ToStringEx();
                            //税额
                            string taxAmount = dt[14].ToStringEx();
                            //金额
                            string priceTotal = dt[15].ToStringEx();
                            //价税合计
                            string allAmount = dt[16].ToStringEx();
                            //折扣率
                            string discount = (dt[17].ToInt32() / 100.0).ToStringEx();
                            //折扣额
                            string discountActual = dt[18].ToStringEx();
                            //交货日期
                            long unixTimestampInMilliseconds = crmApi.ToUnixTimeMilliseconds(System.Convert.ToDateTime(dt[19]));
                            //价格单位转换分子数
                            string priceUnitQty = dt[20].ToStringEx();
                            //库存组织
                            string stockOrg = dt[21].ToStringEx();
                            //结算组织
                            string settleOrg = dt[22].ToStringEx();
                            //销售版本
                            string verisonInfo = dt[23].ToStringEx();
                            //变更行行号
                            string FEntryIDNumber = dt[24].ToStringEx();
                            //业务终止
                            string businessTerminateStatus = dt[26].ToStringEx().Equals("A") ? "1" : "2";
                            //业务关闭
                            string businessCloseStatus = dt[27].ToStringEx().Equals("A") ? "1" : "2";
                            // Above, percentage columns are scaled to fractions: FEntryTaxRate 13
                            // gives taxRate "0.13", and FDiscountRate 5 gives "0.05". The delivery
                            // date is turned into Unix milliseconds, and terminate/close status A
                            // maps to "1" while others map to "2".
                            string changeType = "";
                            string erpChangeType = "";
                            // Maps the row type to the CRM pair changeType/erpChangeType: A to
                            // 1/1, B to 3/2, T to 3/4, C to 3/5, D to 2/3. Any other code leaves
                            // both empty strings, and they are still sent.
                            switch (rowType)
                            {
                                case "A":
                                    changeType = "1";
                                    erpChangeType = "1";
                                    break;
                                case "B":
                                    changeType = "3";
                                    erpChangeType = "2";
                                    break;
                                case "T":
                                    changeType = "3";
                                    erpChangeType = "4";
                                    break;
                                case "C":
                                    changeType = "3";
                                    erpChangeType = "5";
                                    break;
                                case "D":
                                    changeType = "2";
                                    erpChangeType = "3";
                                    break;
                            }

                            // The five known version labels map to "1" through "5". Any other
                            // text, including empty, maps to "6".
                            switch (verisonInfo)
                            {
                                case "当前出货隐私版":
                                    verisonInfo = "1";
                                    break;
                                case "当前出货非隐私版":
                                    verisonInfo = "2";
                                    break;
                                case "客户定制版":
                                    verisonInfo = "3";
                                    break;
                                case "75（亚马逊定制-隐私版）":
                                    verisonInfo = "4";
                                    break;
                                case "75（港铁定制-非隐私版）":
                                    verisonInfo = "5";
                                    break;
                                default:
                                    verisonInfo = "6";
                                    break;
                            }

                            #region 获取单位ID
                            string getData = string.Empty;
                            // Replaces the ERP unit code with the CRM unit id when one is found.
                            // Otherwise the ERP code itself is sent as salesUnit__c.
                            string sql = "select id from unit where unitCode  = '" + SqlQuote(uNumber) + "'";

                            getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            if (resultData.result.count > 0)
                            {
                                uNumber = resultData.result.records[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取产品信息

                            string productId = string.Empty;
                            // Products are found by productName equal to the material code,
                            // matching how CrUpCrmProduct names them. With no match, productId
                            // stays empty.
                            sql = "select id from product where productName ='" + SqlQuote(mNumber) + "' ";
                            getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            if (resultData1.result.count > 0)
                            {
                                productId = resultData1.result.records[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取订单BomID
                            string bomVersionId = string.Empty;
                            // Matches a BOM version on parent product equal to productId and name
                            // equal to the BOM number. When the product was not found, the empty
                            // productId is used and bomVersionId normally stays empty, which is
                            // sent as JSON null.
                            sql = "select id from bomVersion__c where parentProductCode__c= '" + SqlQuote(productId) + "' and name='" + SqlQuote(bomName) + "'";
                            getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData bomResult = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            if (bomResult.result.count > 0)
                            {
                                bomVersionId = bomResult.result.records[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取库存组织ID
                            // GetCRMOrgID turns the ERP org number into a CRM org id. The result
                            // overwrites the variable that held the number.
                            stockOrg = crmApi.GetCRMOrgID(stockOrg, token);
                            #endregion

                            #region 获取销售组织ID
                            settleOrg = crmApi.GetCRMOrgID(settleOrg, token);
                            #endregion

                            #region 获取原订单明细信息
                            JToken originalEntry = null;
                            // Rows with an original entry fetch it, and a missing or empty data
                            // object throws. Its entityType overwrites the shared orderTypeId, so
                            // new-entry rows processed later in this pass take that value instead
                            // of the one chosen in the header pass.
                            if (!originalEntryId.IsNullOrEmpty())
                            {
                                string orderEntryJson = crmApi.GetOrderEntryInfoApi(originalEntryId, token);
                                JObject orderEntryInfo = null;
                                orderEntryInfo = JObject.Parse(orderEntryJson);
                                if (orderEntryInfo["data"] == null || !orderEntryInfo["data"].HasValues)
                                {
                                    throw new Exception("获取订单明细信息失败；接口订单ID值：" + orderEntryJson);
                                }
                                originalEntry = orderEntryInfo["data"];
                                orderTypeId = originalEntry["entityType"].ToStringEx();
                            }

                            #endregion

                            JObject entryRequest = new JObject();


                            // transactionDate is taken from the server clock for each row, not
                            // from the ERP bill.
                            long utimestampInMilliseconds = crmApi.ToUnixTimeMilliseconds(DateTime.Now);
                            // New entries have no original entry id. They are remembered for
                            // write-back and sent without a link to an existing order line.
                            if (originalEntryId.IsNullOrEmpty())
                            {

                                //变更单参数
                                returnDictionary.Add("FChangeEntryID", FEntryIDNumber);
                                returnDictionary.Add("FMaterialNumber", mNumber);
                                returnDictionary.Add("FBomId", bomName);
                                returnDictionary.Add("FQty", qty);
                                returnList.Add(returnDictionary);

                                #region 处理JSON

                                // New-entry body: originalOrderProductAPIId is null, entityType
                                // comes from orderTypeId, and productModel__c is fixed at "1". The
                                // other values come from the row and the lookups above.
                                entryRequest = new JObject{["data"] = new JObject
                                {
                                    ["originalOrderProductAPIId"] = null,
                                    ["orderId"] = changeOrderId,
                                    ["originalOrderId"] = originalOrderId,
                                    ["entityType"] = orderTypeId,
                                    ["changeType"] = changeType,
                                    ["erpChangeType__c"] = erpChangeType,
                                    ["productId"] = productId,
                                    ["productCode__c"] = mNumber,
                                    ["productName__c"] = mName,
                                    ["bomVersionId__c"] = bomVersionId.IsNullOrEmpty() ? null : bomVersionId,
                                    ["bomVersion__c"] = bomName,
                                    ["bomShortName__c"] = bomSimpleName,
                                    ["processSopStandard__c"] = sopStandard,
                                    ["salesUnit__c"] = uNumber,
                                    ["quantity"] = qty,
                                    ["taxUnitPrice__c"] = price,
                                    ["unitPrice"] = unitPrice,
                                    ["taxRate__c"] = taxRate,
                                    ["taxAmount__c"] = taxAmount,
                                    ["totalAmountIncludingTax__c"] = priceTotal,
                                    ["priceTotal"] = allAmount,
                                    ["discount"] = discount,
                                    ["totalDiscountAmount"] = discountActual,
                                    ["deliveryDate__c"] = unixTimestampInMilliseconds,
                                    ["priceUnitQty"] = priceUnitQty,
                                    ["inventoryOrg__c"] = stockOrg,
                                    ["settlementOrg__c"] = settleOrg,
                                    ["softwareVersionType__c"] = verisonInfo,
                                    ["dimDepart"]="3942016152148652",
                                    ["transactionDate"] = utimestampInMilliseconds,
                                    ["jdChangeFEntryId__c"] = FEntryIDNumber ,
                                    ["erpBusinessTerminate__c"] = businessTerminateStatus ,
                                    ["erpBusinssClose__c"] = businessCloseStatus,
                                    ["productModel__c"] = "1"
                                }};
                                #endregion
                            }
                            else
                            {
                                // Existing-entry body: it links to the original entry through
                                // originalOrderProductAPIId, and entityType plus the fields below
                                // are copied from that entry.
                                JObject entryObject = new JObject
                                {
                                    ["originalOrderProductAPIId"] = originalEntryId,
                                    ["orderId"] = changeOrderId,
                                    ["originalOrderId"] = originalOrderId,
                                    ["changeType"] = changeType,
                                    ["erpChangeType__c"] = erpChangeType,
                                    ["productId"] = productId,
                                    ["productCode__c"] = mNumber,
                                    ["productName__c"] = mName,
                                    ["bomVersionId__c"] = bomVersionId.IsNullOrEmpty() ? null : bomVersionId,
                                    ["bomVersion__c"] = bomName,
                                    ["bomShortName__c"] = bomSimpleName,
                                    ["processSopStandard__c"] = sopStandard,
                                    ["salesUnit__c"] = uNumber,
                                    ["quantity"] = qty,
                                    ["taxUnitPrice__c"] = price,
                                    ["unitPrice"] = unitPrice,
                                    ["taxRate__c"] = taxRate,
                                    ["taxAmount__c"] = taxAmount,
                                    ["totalAmountIncludingTax__c"] = priceTotal,
                                    ["priceTotal"] = allAmount,
                                    ["discount"] = discount,
                                    ["totalDiscountAmount"] = discountActual,
                                    ["deliveryDate__c"] = unixTimestampInMilliseconds,
                                    ["priceUnitQty"] = priceUnitQty,
                                    ["inventoryOrg__c"] = stockOrg,
                                    ["settlementOrg__c"] = settleOrg,
                                    ["softwareVersionType__c"] = verisonInfo,
                                    ["dimDepart"]="3942016152148652",
                                    ["transactionDate"] = utimestampInMilliseconds,
                                    ["jdChangeFEntryId__c"] = FEntryIDNumber,
                                    ["erpBusinessTerminate__c"] = businessTerminateStatus,
                                    ["erpBusinssClose__c"] = businessCloseStatus
                                   };

                                #region 处理原数据
                                // Fields copied from the original CRM entry, including entityType
                                // and productModel__c. Any field the entry lacks is written as an
                                // explicit null.
                                string[] copiedFields = { "entityType", "isJapanSoftBank__c", "certReq__c",
                                "isCustomized__c", "vesionName__c","vesionNo__c","specModel__c","standardPrice",
                                "amountRMB__c", "advancePayRatioRMB__c", "paymentRatioRMB__c", "balanceRatioRMB__c", "discountAmountRMB__c", "productModel__c"
                                , "planStorageDate__c", "actualStorageDate__c" };

                                foreach (string field in copiedFields)
                                {

                                    if (originalEntry != null && originalEntry[field] != null)
                                    {
                                        entryObject[field] = originalEntry[field];
                                    }
                                    else
                                    {
                                        entryObject[field] = null;
                                    }

                                }
                                #endregion
                                entryRequest = new JObject { ["data"] = entryObject };
                            }

                            #endregion
                            // A non-200 reply throws. The header and entries created before this
                            // row remain in CRM, and nothing in this method removes them.
                            string resultMessage = crmApi.CreateOrderEntryInfoApi(entryRequest.ToString(Formatting.Indented), token);
                            CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(resultMessage);
                            if (CReturn.code.ToStringEx().Equals("200"))
                            {

                            }
                            else
                            {
                                throw new Exception("返回值：" + CReturn.code.ToStringEx() + "，创建销售订单变更单订单明细失败：" + CReturn.msg.ToStringEx() + "接口传入JSON：" + entryRequest.ToString(Formatting.Indented));
                            }

                        }
                        #endregion
                        // True here only when the first row had no original order id. In that case
                        // no CRM record was created and no activation is attempted.
                        if (originalOrderId.IsNullOrEmpty())
                        {
                            throw new Exception("订单变更生效失败：获取CRM订单内码失败！");
                        }
                        // The change order is activated once, after all entries exist. A failed
                        // activation throws before any ERP sales order is touched.
                        string activationJson = crmApi.OrderActivation(changeOrderId, token);

                        #region 回写商务变更单
                        JObject activationResult = JObject.Parse(activationJson);
                        if (!activationResult["code"].ToStringEx().Equals("200"))
                        {
                            throw new Exception("返回值：" + activationResult["code"].ToStringEx() + "，订单生效失败：" + activationResult["msg"].ToStringEx() + "接口传入变更单内码：" + changeOrderId);
                        }
                        // Write-back: for each new entry, find the matching ERP sales order lines
                        // and store the CRM entry id on them.
                        foreach (Dictionary<string, string> returnData in returnList)
                        {
                            JObject saleOrderQuery = new JObject
                            {
                                ["FormId"] = "SAL_SaleOrder",
                                ["FieldKeys"] = "",
                                ["OrderString"] = "",
                                ["FilterString"] = "",
                                ["TopRowCount"] = 0,
                                ["StartRow"] = 0,
                                ["Limit"] = 5000
                            };

                            string filterString = string.Empty;
                            if (returnData["FBomId"].ToStringEx().IsNullOrEmpty())
                            {
                                // The sales order number is the change bill number up to the first
                                // underscore, so X_1 gives X. Lines are matched by material,
                                // quantity and BOM, and an empty BOM matches only lines whose BOM
                                // is null.
                                filterString = "FBILLNO = '" + SqlQuote(orderNumber.Split('_')[0]) + "' and FMaterialId.FNUMBER = '" + SqlQuote(returnData["FMaterialNumber"].ToStringEx()) + "' and FBOMID.FNUMBER is null and FQTY = '" + SqlQuote(returnData["FQty"].ToStringEx()) + "'";
                            }
                            else
                            {
                                filterString = "FBILLNO = '" + SqlQuote(orderNumber.Split('_')[0]) + "' and FMaterialId.FNUMBER = '" + SqlQuote(returnData["FMaterialNumber"].ToStringEx()) + "' and FBOMID.FNUMBER = '" + SqlQuote(returnData["FBomId"].ToStringEx()) + "' and FQTY = '" + SqlQuote(returnData["FQty"].ToStringEx()) + "'";
                            }
                            saleOrderQuery["FieldKeys"] = "FID,FSaleOrderEntry_FEntryID";
                            saleOrderQuery["OrderString"] = "FID";
                            saleOrderQuery["FilterString"] = filterString;
                            var saleOrderData = client.ExecuteBillQuery(saleOrderQuery.ToString());
                            string id = string.Empty;
                            // Finds the CRM entry created for this change row through
                            // jdChangeFEntryId__c, which the entry request set from column 24.
                            // When none is found, id stays empty and the empty value is still
                            // saved.
                            string sql = "select id, jd_FEntryId__c, jdChangeFEntryId__c from orderProduct where orderId = '" + SqlQuote(originalOrderId) + "'" + "and jdChangeFEntryId__c = '" + SqlQuote(returnData["FChangeEntryID"].ToStringEx()) + "'";
                            string getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            if (resultData1.result.count > 0)
                            {
                                id = resultData1.result.records[0]["id"].ToString();
                            }
                            if (saleOrderData != null && saleOrderData.Count > 0)
                            {
                                // Every ERP line matching the filter receives the same CRM id, so
                                // two lines with equal material, BOM and quantity both get it.
                                foreach (var dt in saleOrderData)
                                {
                                    int finterId = dt[0].ToInt32();
                                    int entryId = dt[1].ToInt32();

                                    #region 处理JSON
                                    JObject saveRequest = new JObject();
                                    // IsDeleteEntry false tells the K3Cloud save not to remove
                                    // entry rows that are absent from this partial model.
                                    saveRequest.Add("IsDeleteEntry", "false");

                                    JObject saleOrderObject = new JObject();
                                    saleOrderObject.Add("FID", finterId);
                                    JArray FSaleOrderEntryList = new JArray(); JObject FSaleOrderEntry = new JObject();
                                    FSaleOrderEntry.Add("FEntryID", entryId);
                                    // F_PATC_Text_qtr is the column read as index 2, the original
                                    // entry id, in the change bill query. A later change bill for
                                    // this line therefore links to the CRM entry created here.
                                    FSaleOrderEntry.Add("F_PATC_Text_qtr", id);
                                    FSaleOrderEntryList.Add(FSaleOrderEntry);
                                    saleOrderObject.Add("FSaleOrderEntry", FSaleOrderEntryList);
                                    saveRequest.Add("Model", saleOrderObject);
                                    #endregion

                                    string message = saveRequest.ToStringEx();
                                    string resultValue = client.Save("SAL_SaleOrder", message);
                                    K3Response result = WmsCommonFunction.GetBodyData<K3Response>(resultValue);
                                    // Only the first reported error is thrown, because the throw
                                    // leaves the loop on its first pass. Sales order lines after
                                    // it are not updated.
                                    if (result.Result.ResponseStatus.IsSuccess == false)
                                    {
                                        foreach (K3Error ex in result.Result.ResponseStatus.Errors)
                                        {
                                            throw new Exception(ex.FieldName + ":" + ex.Message + ",修改销售订单指定行内码Json:" + message);
                                        }
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // No rows for the change bill number. This is reported as a "false" state
                        // like every other failure here.
                        throw new Exception("未找到当前销售订单新变更单信息！");
                    }
                }
                else
                {
                    throw new Exception("登录云星空失败!");
                }
            }
            catch (Exception ex)
            {
                // As in CrUpCrmProduct, failures return HTTP 200 with state "false". Changes
                // already made in CRM or ERP before the failure are not undone.
                return Ok(new { state = "false", description = "同步失败：" + ex.Message });
            }
            return Ok(new { state = "true", description = "同步成功" });
        }
        #region 差异处理定制
        /// <summary>
        /// 更新金蝶付款申请单部门字段
        /// </summary>
        /// <param name="obj">OA请求参数</param>
        [HttpPost]
        public IHttpActionResult UpKingdeeDept([FromBody] JObject obj)
        {

            // mySQLUtils is created before the try so the finally block can always dispose it,
            // even when validation fails.
            string RequestID = string.Empty;
            MySqlUtils mySQLUtils = new MySqlUtils();
            string sql = string.Empty;
            DataTable expenseTable = new DataTable();
            DataTable deptMapTable = new DataTable();
            K3CloudApiClient client = null;
            string Fid = string.Empty;
            try
            {

                #region 传参验证
                // A null body or a missing RequestID property throws the first message, and an
                // empty string throws the second. Both paths reach the 500 reply.
                if (obj == null || obj.Property("RequestID") == null)
                {
                    throw new Exception("请检查是否传参 RequestID！");
                }
                RequestID = obj["RequestID"].ToString();
                if (RequestID.Equals(""))
                {
                    throw new Exception("请检查传参是否正确！");
                }
                #endregion
                #region 创建连接
                string acctId = "YOUR_ACCT_ID";
                string userName = "YOUR_USER_NAME";
                string password = "YOUR_PASSWORD";
                string ip = "https://erp.example/k3cloud/";
                int lang = 2052;

                // Opens the OA connection named OAConnection in configuration. It must be open
                // before the ExecQuery calls below.
                mySQLUtils.ConnectionString = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mySQLUtils.GetConnection();
                #endregion


                #region 获取OA费用报销信息
                // Joins the request's form row to its department, that department's parent, and an
                // org table. Only the first returned row is used in the rest of the method.
                sql = @"select 
                        S1.DEPARTMENTNAME 
                        ,S2.sqzz 
                        ,S.djbh
                        ,parentDept.departmentname as parent_dept_name
                        from formtable_main_24 S
                        LEFT JOIN hrmdepartment S1 ON S.szbm = S1.id
                        LEFT JOIN hrmdepartment parentDept ON S1.supdepid = parentDept.id 
                        left join uf_cgsqzz S2 on S.sqzz = S2.id 
                        where S.requestId ='" + MySqlHelper.EscapeString(RequestID) + "'";
                expenseTable = mySQLUtils.ExecQuery(sql);
                if (expenseTable == null || expenseTable.Rows.Count == 0)
                {
                    throw new Exception("【" + RequestID + "】查询费用报销数据为空！");
                }
                #endregion

                #region 获取OA部门金碟部门映射表
                // All three names must match a mapping row: org name, department name and parent
                // department name. The first match's jdbmbh is the ERP department number written
                // back.
                sql = @"select jdbmbh ,jdbmmc  from uf_oa_kingdee_dept
                        where  zzmc ='" + MySqlHelper.EscapeString(expenseTable.Rows[0]["sqzz"].ToString()) + @"' and oabm = '" + MySqlHelper.EscapeString(expenseTable.Rows[0]["DEPARTMENTNAME"].ToString()) + @"' and sjbm = '" + MySqlHelper.EscapeString(expenseTable.Rows[0]["parent_dept_name"].ToString()) + @"'";
                deptMapTable = mySQLUtils.ExecQuery(sql);
                if (deptMapTable == null || deptMapTable.Rows.Count == 0)
                {
                    // The message lists the three lookup values so a missing mapping can be added
                    // to the table.
                    throw new Exception("【" + RequestID + "】，【" + expenseTable.Rows[0]["sqzz"].ToString() + "】，【" + expenseTable.Rows[0]["DEPARTMENTNAME"].ToString() + "】，【" + expenseTable.Rows[0]["parent_dept_name"].ToString() + "】查询部门映射关系为空！");
                }
                #endregion

                #region 连接金碟查询ID 并修改金碟部门字段
                // ERP login happens only after both OA lookups succeed, so an OA data problem
                // never reaches the ERP.
                client = new K3CloudApiClient(ip);
                string loginResult = client.ValidateLogin(acctId, userName, password, lang);
                int LoginResultType = JObject.Parse(loginResult)["LoginResultType"].Value<int>(); //返回值：LoginResultType 为 1 则登录成功
                if (LoginResultType == 1)
                {
                    #region 查询ID
                    // Finds the payment application's FID by the bill number djbh taken from OA.
                    // With no match, Fid stays empty and the save below is still sent with that
                    // empty FID.
                    JObject jObject = new JObject();
                    jObject["FormId"] = "CN_PAYAPPLY";
                    jObject["FieldKeys"] = "FID";
                    jObject["OrderString"] = "FID";
                    jObject["FilterString"] = "FBILLNO = '" + SqlQuote(expenseTable.Rows[0]["djbh"].ToString()) + "'";
                    jObject["StartRow"] = 0;
                    var data = client.ExecuteBillQuery(jObject.ToString());
                    if (data != null && data.Count > 0)
                    {
                        Fid = data[0][0].ToString();
                    }
                    #endregion
                    #region 修改部门字段
                    // NeedUpDateFields limits the save to FDEPARTMENT, and the department is
                    // referenced by its number through FNUMBER.
                    JArray needUpdateFields = new JArray();
                    needUpdateFields.Add("FDEPARTMENT");
                    JObject saveRequest = new JObject();
                    saveRequest.Add("NeedUpDateFields", needUpdateFields);
                    saveRequest.Add("IsDeleteEntry", "false");
                    JObject model = new JObject();
                    model.Add("FID", Fid);
                    model.Add("FDEPARTMENT", new JObject { ["FNUMBER"] = deptMapTable.Rows[0]["jdbmbh"].ToString() });
                    saveRequest.Add("Model", model);
                    string saveJson = saveRequest.ToStringEx();
                    string resultValue = client.Save("CN_PAYAPPLY", saveJson);
                    K3Response result = WmsCommonFunction.GetBodyData<K3Response>(resultValue);
                    // Only the first error is thrown, and it carries the submitted JSON.
                    if (result.Result.ResponseStatus.IsSuccess == false)
                    {
                        foreach (K3Error error in result.Result.ResponseStatus.Errors)
                        {
                            throw new Exception(error.FieldName + ":" + error.Message + ",修改付款申请单部门Json:" + saveJson);
                        }
                    }
                    #endregion
                }
                else
                {
                    throw new Exception("登录新云星空失败,初始数据失败！");
                }
                #endregion

            }
            catch (Exception ex)
            {
                // Logs and returns HTTP 500 with the message, unlike the sync actions above that
                // return 200.
                LogHelper.WriteLog("更新金蝶付款申请单部门字段异常：" + ex.Message);
                return Content(System.Net.HttpStatusCode.InternalServerError, new { state = "false", description = "更新金蝶付款申请单部门字段异常：" + ex.Message });
            }
            finally
            {
                // Runs on success and failure alike, releasing the OA connection.
                mySQLUtils.Dispose();
            }
            LogHelper.WriteLog("【" + RequestID + "】更新金蝶付款申请单部门字段成功");
            // On success, the reply is an empty 200, logged with the request id just before.
            return Ok();
        }
        /// <summary>
        /// 删除WMS生产任务单
        /// </summary>
        /// <param name="obj">生产任务单master</param>
        [HttpPost]
        public IHttpActionResult RestoreMOInfo([FromBody] JObject obj)
        {
            string sql = "";
            string FinterID = "";
            // Read before the try block, so a missing FMOBillNO fails before the logging and 500
            // handling below.
            string FBillNO = obj["FMOBillNO"].ToString();
            DBHelpe dbHelpe = new DBHelpe();


            try
            {
                // Finds the task's FINTERID by bill number. Only the first row is used.
                sql = @"SELECT FINTERID  from T_PRD_MO
                        where FBILLNO = '" + SqlQuote(FBillNO) + "';";
                DataTable Result = dbHelpe.ExecuteTable(sql);
                // When no task matches, nothing is deleted and the action still returns 200 with
                // the input echoed.
                if (Result != null && Result.Rows.Count > 0)
                {

                    FinterID = Result.Rows[0]["FINTERID"].ToString();
                    // Removes the header row and both entry tables for that FINTERID in one batch
                    // sent through a single ExecuteNonQuery call.
                    sql = @"DELETE FROM T_PRD_MO WHERE FINTERID = '" + SqlQuote(FinterID) + @"';
                        DELETE FROM T_PRD_MOENTRY  WHERE FINTERID = '" + SqlQuote(FinterID) + @"';
                        DELETE FROM T_PRD_MOENTRY1  WHERE FINTERID = '" + SqlQuote(FinterID) + @"';";
                    dbHelpe.ExecuteNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("WMS删除生产任务单异常：" + ex.Message);
                return Content(System.Net.HttpStatusCode.InternalServerError, new { state = "false", description = "WMS删除生产任务单异常：" + ex.Message });
            }
            finally
            {
                // The incoming bill number is logged on every outcome, success or failure.
                LogHelper.WriteLog("金蝶生产任务单传入值：" + FBillNO);
            }

            // Echoes the request body back as the success reply.
            return Ok(obj);
        }

        /// <summary>
        /// 删除CRM发货通知单
        /// </summary>
        /// <param name="obj">发货通知单号列表</param>
        [HttpPost]
        public IHttpActionResult DeleteFHTZD([FromBody] JObject obj)
        {
            // A value that is not a JSON array becomes null. Select then throws
            // ArgumentNullException inside the try, which produces the 500 reply.
            JArray FBillNO = obj["FBillNO"] as JArray;

            CrmApi crmApi = new CrmApi();
            // Both tokens are fetched outside the try, so a failure here is not turned into the
            // 500 reply. The query token is used for lookups and the delete token only for
            // DeleteCrm.
            string token = crmApi.GetToken(); //CRM请求token
            string deleteToken = crmApi.GetDeleteToken(); //CRM删除token
            try
            {

                // Bill numbers are handled in order, and the first failed delete stops the rest.
                // Records already deleted stay deleted.
                List<string> fbillNos = FBillNO.Select(x => x.ToString()).ToList();
                foreach (var billNo in fbillNos)
                {
                    //按单号查找
                    string sql = "select id from shippingAdvice__c where name= '" + SqlQuote(billNo) + "'";
                    // A bill number may match several shipping advice records by name, and each
                    // one is removed.
                    string getData = crmApi.SelectSQLApi(sql, token);
                    SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                    // Bill numbers with no matching record are skipped without error.
                    if (resultData.result.count > 0)
                    {
                        foreach (var advice in resultData.result.records)
                        {
                            string id = advice["id"].ToString();
                            sql = "select id from shippingAdviceDetail__c where shippingAdvice__c = '" + SqlQuote(id) + "'";
                            // Fetches every detail row pointing to this shipping advice, so they
                            // can be removed before their parent.
                            string getData1 = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData1);
                            if (resultData1.result.count > 0)
                            {
                                foreach (var detail in resultData1.result.records)
                                {
                                    string detailId = detail["id"].ToString();
                                    // Details are deleted before the parent, one call per record.
                                    // Any failure throws through DeleteCrm.
                                    DeleteCrm(crmApi, "shippingAdviceDetail__c", detailId, deleteToken);
                                }
                            }

                            // The parent is deleted only after all of its details were removed
                            // successfully.
                            DeleteCrm(crmApi, "shippingAdvice__c", id, deleteToken);
                        }
                    }


                }

            }
            catch (Exception ex)
            {
                // Logs and returns HTTP 500 with the failing entity and id in the message, as
                // built by DeleteCrm.
                LogHelper.WriteLog("删除CRM 发货通知单异常：" + ex.Message);
                return Content(System.Net.HttpStatusCode.InternalServerError, new { state = "false", description = "删除CRM 发货通知单异常：" + ex.Message });
            }

            // Echoes the input list when every bill was processed.
            return Ok(obj);
        }

        /// <summary>
        /// 删除CRM销售出库单
        /// </summary>
        /// <param name="obj">销售出库单号列表</param>
        [HttpPost]
        public IHttpActionResult DeleteXSCKD([FromBody] JObject obj)
        {
            // Same input handling as DeleteFHTZD: a non-array FBillNO ends in the 500 reply
            // through the Select call.
            JArray FBillNO = obj["FBillNO"] as JArray;

            CrmApi crmApi = new CrmApi();
            // Tokens are obtained before the try block, as in DeleteFHTZD. The delete token is
            // passed only to DeleteCrm.
            string token = crmApi.GetToken(); //CRM请求token
            string deleteToken = crmApi.GetDeleteToken(); //CRM删除token
            try
            {

                List<string> fbillNos = FBillNO.Select(x => x.ToString()).ToList();
                // Each bill number is processed in turn. A failed delete stops the remaining
                // numbers, and deletions already made stay in place.
                foreach (var billNo in fbillNos)
                {
                    //按单号查找
                    string sql = "select id from salesDelivery__c where name= '" + SqlQuote(billNo) + "'";
                    // Sales delivery records are matched by name. Every match is processed, and a
                    // bill number without a match is skipped.
                    string getData = crmApi.SelectSQLApi(sql, token);
                    SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                    if (resultData.result.count > 0)
                    {
                        foreach (var delivery in resultData.result.records)
                        {
                            string id = delivery["id"].ToString();

                            //删除销售出库单序列号明细
                            sql = "select id from salesDeliveryDetailSN__c where salesDelivery__c = '" + SqlQuote(id) + "'";
                            // Serial-number rows are removed first, then detail rows, then the
                            // delivery itself, so no child still points at a deleted parent.
                            string getData1 = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData1);
                            if (resultData1.result.count > 0)
                            {
                                foreach (var serial in resultData1.result.records)
                                {
                                    string serialId = serial["id"].ToString();
                                    DeleteCrm(crmApi, "salesDeliveryDetailSN__c", serialId, deleteToken);
                                }
                            }

                            //删除销售出库单明细

                            sql = "select id from salesDeliveryDetail__c where salesDelivery__c = '" + SqlQuote(id) + "'";
                            // Detail rows are looked up only after all serial-number rows of this
                            // delivery were deleted successfully.
                            string getData2 = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData2 = JsonConvert.DeserializeObject<SelSQLData>(getData2);
                            if (resultData2.result.count > 0)
                            {
                                foreach (var detail in resultData2.result.records)
                                {
                                    string detailId = detail["id"].ToString();
                                    DeleteCrm(crmApi, "salesDeliveryDetail__c", detailId, deleteToken);
                                }
                            }

                            //删除销售出库单
                            DeleteCrm(crmApi, "salesDelivery__c", id, deleteToken);
                        }
                    }


                }

            }
            catch (Exception ex)
            {
                // Failures are logged and returned as HTTP 500 with the message from DeleteCrm or
                // the lookup.
                LogHelper.WriteLog("删除CRM 销售出库单异常：" + ex.Message);
                return Content(System.Net.HttpStatusCode.InternalServerError, new { state = "false", description = "删除CRM 销售出库单异常：" + ex.Message });
            }

            // Echoes the input list when every bill number was processed.
            return Ok(obj);
        }
        #endregion
    }
}
