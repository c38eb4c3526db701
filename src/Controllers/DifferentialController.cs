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
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 删除CRM数据，返回值不为200时抛出异常
        /// </summary>
        private static void DeleteCrm(CrmApi crmApi, string entity, string id, string token)
        {
            CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(crmApi.DeleteApi(entity, id, token));
            if (CReturn == null || CReturn.code != "200")
            {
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
            return Ok("NorvoRo is running.");
        }

        /// <summary>
        /// 创建更新CRM产品信息
        /// </summary>
        /// <param name="obj">物料master</param> 
        [HttpPost]
        public IHttpActionResult CrUpCrmProduct([FromBody]JObject obj)
        {
            string materialNumber = obj["FMaNumber"].ToString();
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
                        ["FormId"] = "BD_MATERIAL",
                        ["FieldKeys"] = "",
                        ["OrderString"] = "",
                        ["FilterString"] = "",
                        ["TopRowCount"] = 0,
                        ["StartRow"] = 0,
                        ["Limit"] = 5000
                    };
                    jObject["FieldKeys"] = "FMATERIALID,FNumber,FName,FUSEORGID.FNUMBER,FTaxRateId.FNumber,FSpecification,FForbidStatus,FIsEnable";
                    jObject["OrderString"] = "FMATERIALID";
                    jObject["FilterString"] = " FDOCUMENTSTATUS = 'C' and FUSEORGID = '1' and  FInvPtyId=10003 and FNumber = '" + SqlQuote(materialNumber) + "' ";
                    var data = client.ExecuteBillQuery(jObject.ToString());

                    if (data != null && data.Count > 0)
                    {
                        string strResult = data[0][0].ToStringEx();
                        try
                        {
                            JToken token1 = JToken.Parse(strResult);
                            var token = token1 as JObject;
                            if (token != null && token.TryGetValue("Result", out JToken value))
                            {
                                throw new Exception(token["Result"]["ResponseStatus"]["Errors"][0]["Message"].ToStringEx());
                            }
                        }
                        catch (JsonReaderException)
                        {
                        }
                        foreach (var dt in data)
                        {
                            CrmApi crmApi = new CrmApi();
                            //物料内码
                            string number = dt[0].ToStringEx();
                            //物料编码
                            string name = dt[1].ToStringEx();
                            //物料名称
                            string specification = dt[2].ToStringEx().Replace("\0", "").Replace("\\u0000", "");
                            //使用组织编码
                            string uNumber = dt[3].ToStringEx();
                            //税率编码
                            string taxRate = dt[4].ToStringEx();
                            //规格型号
                            string info = dt[5].ToStringEx();
                            //禁用状态
                            string forbidStatus = dt[6].ToStringEx().Equals("A") ? "1" : "2";
                            //启用状态
                            bool isActiveBom = Convert.ToBoolean(dt[7]);
                            if (info.Length > 200)
                            {
                                info = info.Substring(0, 199);
                            }
                            #region 获取产品类别
                            string sql = "select id from productCategory where code__c ='" + SqlQuote(name) + "' ";

                            #region 获取令牌TOKEN1
                            string Token = crmApi.GetToken();
                            if (string.IsNullOrEmpty(Token))
                            {
                                throw new Exception("获取CRM Token失败！");
                            }
                            #endregion


                            string getData = string.Empty;
                            sql = "select id from taxRate__c where code__c  = '" + SqlQuote(taxRate) + "'";

                            getData = crmApi.SelectSQLApi(sql, Token);
                            SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            int getResult1 = resultData.result.count;
                            string taxRateId = string.Empty;
                            if (getResult1 > 0)
                            {
                                var List = resultData.result.records;
                                taxRateId = List[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取是否已经存在
                            string MyproductCategoryId = string.Empty;
                            sql = "select id from product where productName ='" + SqlQuote(name) + "' ";
                            getData = crmApi.SelectSQLApi(sql, Token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            int getResult = resultData1.result.count;
                            #endregion
                            #region 处理JSON

                            //创建字段
                            ProductRoot productRoot = new ProductRoot();
                            ProductData productData = new ProductData();
                            productData.entityType = "11010000400001";
                            productData.customItem168__c = number;
                            productData.productName = name;
                            productData.customItem161__c = specification;
                            productData.fscProductModel = info;
                            productData.enableStatus = forbidStatus;
                            productData.defaultTaxRate__c = taxRateId;
                            productData.baseUnitId = "4084356036024971";
                            productData.parentId = "4084144016153157";
                            productData.isActiveBom__c = isActiveBom;
                            productRoot.data = productData;
                            #endregion


                            if (getResult <= 0)
                            {
                                string resultMessage = crmApi.CreateApi("product", Token, JsonConvert.SerializeObject(productRoot));
                                CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(resultMessage);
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
                return Ok(new { state = "false", description = "同步失败：" + ex.Message });
            }
            return Ok(new { state = "true", description = "同步成功" });
        }

        /// <summary>
        ///  创建解析CRM的销售订单变更单内容
        /// </summary>
        /// <param name="obj">销售订单变更单master</param> 
        [HttpPost]
        public IHttpActionResult KingdeeSynCRMXSDDXBGD([FromBody]JObject obj)
        {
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
                    string fkeys = "FBILLNO,F_PATC_Text_qtr1,F_PATC_Text_qtr,FChangeType,FMATERIALID.FNUMBER,FMaterialName,FBOMID.FNUMBER,FBOMID.FNAME,F_PATC_Text_h1g,FUnitID.FNUMBER,FQty,FPrice,FTaxPrice,FEntryTaxRate,FEntryTaxAmount,FAmount,FAllAmount,FDiscountRate,FDiscount,FDeliveryDate,FPriceUnitQty,FStockOrgId.FNUMBER,FSettleOrgIds.FNUMBER,F_PATC_Text_fg2,FSaleOrderEntry_FENTRYID,FCloseStatus,FMrpTerminateStatus,FMrpCloseStatus";
                    jObject["FieldKeys"] = fkeys;
                    jObject["OrderString"] = "FID";
                    jObject["FilterString"] = "FBILLNO = '" + SqlQuote(FBillNO) + "' ";
                    var data = client.ExecuteBillQuery(jObject.ToString());

                    if (data != null && data.Count > 0)
                    {
                        string strResult = data[0][0].ToStringEx();
                        try
                        {
                            JToken token1 = JToken.Parse(strResult);
                            var resultObject = token1 as JObject;
                            if (resultObject != null && resultObject.TryGetValue("Result", out JToken value))
                            {
                                throw new Exception(resultObject["Result"]["ResponseStatus"]["Errors"][0]["Message"].ToStringEx());
                            }
                        }
                        catch (JsonReaderException)
                        {
                        }

                        string crmChangenumber = string.Empty;
                        string changeNumber = string.Empty;
                        string orderNumber = string.Empty;
                        string token = string.Empty;
                        CrmApi crmApi = new CrmApi();
                        string orderTypeId = string.Empty;
                        #region 创建销售订单表头内容
                        foreach (var dt in data)
                        {
                            //CRM原订单内码
                            crmChangenumber = dt[1].ToStringEx();

                            //变更单号  
                            orderNumber = dt[0].ToStringEx();

                            //关闭状态：A未关闭 转换CRM状态
                            string fmi = dt[25].ToStringEx().Equals("A") ? "1" : "2";

                            if (crmChangenumber.IsNullOrEmpty())
                            {
                                break;
                            }

                            #region 获取令牌TOKEN1
                            token = crmApi.GetToken();
                            if (string.IsNullOrEmpty(token))
                            {
                                throw new Exception("获取CRMToken失败！");
                            }
                            #endregion


                            //原订单内码  注意 原订单ID非空
                            string crmorderAPIId = crmApi.GetOrderInfoApi(crmChangenumber, token);

                            JObject jobject = null;
                            jobject = JObject.Parse(crmorderAPIId);
                            if (jobject["data"] == null || !jobject["data"].HasValues)
                            {
                                throw new Exception("获取订单头信息失败；接口订单ID值：" + crmorderAPIId);
                            }

                            JToken jToken1 = jobject["data"];
                            string entityT = jToken1["entityType"].ToStringEx();
                            if (entityT.Equals("11010003500001") || entityT.Equals("4092834627246728"))
                            {
                                orderTypeId = "11010001900001";
                            }
                            else
                            {
                                orderTypeId = "11010001900004";
                            }
                            string[] adt = { "orderCategory__c", "contractPayMethod__c", "payMethod__c", "contractAdvancePayRatio__c",
                                "advancePaymentRatio__c", "contractPayRatio__c", "paymentRatio__c", "contractBalanceRatio__c", "balanceRatio__c", "paymentTerms__c", "salesOrg__c", "accountId",
                                "domeAndInternational__c", "accountEntityType__c", "customerCategory__c", "tradeTerms__c", "settlementCurrency__c", "salesContractNo__c", "salesCategory__c",
                                "deliveryConditions__c", "comment",  "salesOwnerId__c", "salesOwner__c", "country__c", "isTax__c", "salesRegion__c", "usageScenarios__c", "attachment__c", "isSignAgreement__c", "contractId", "opportunityId", "collaboratorId__c", "collaborator__c", "demoMachineSN__c",
                                "demoLocomotiveNum__c", "totalAmount__c", "amountCapitalLetters__c", "amount", "wholeOrderdiscountamount__c", "totalDiscount__c", "isLessThanOff__c", "orderDetailMinDiscount__c", "isProductLessThanOff__c", "totalDiscountAmount", "invoiceTaxRatio__c", "freightBearer__c", "consumablesProvider__c", "receiverName", "contactAddress", "receiverTel", "printingMethod__c", "sealOrg__c", "sealName__c", "businessType__c", "trackingBumber__c", "deliveryDate", "isPresalesConfirm__c", "shippingMethod__c", "forwarderMethod__c", "dangerousGoodsCerti__c", "parentAccount__c", "exchangeRate__c", "isPlanProd__c", "planProdDate__c", "payType__c", "syncStatus__c", "sendERPTime__c", "syncMessage__c", "jd_FNumber__c", "jd_FId__c","changeReason__c","ownerId","dimDepart"};
                            JObject model = new JObject();
                            model["originalOrderId"] = crmChangenumber;
                            model["po"] = orderNumber;
                            model["co"] = orderNumber;
                            model["entityType"] = "11010003500003";
                            model["erpCloseStatus__c"] = fmi;
                            foreach (string dt1 in adt)
                            {
                                JToken token2 = jToken1[dt1];
                                if (token2 != null)
                                {
                                    model[dt1] = token2;
                                }
                                else
                                {
                                    model[dt1] = null;
                                }
                            }
                            #region 处理JSON
                            JObject jObject3 = new JObject();
                            jObject3["data"] = model;
                            string resu = jObject3.ToString(Formatting.Indented);
                            #endregion
                            string resultMessage = crmApi.CreateOrderInfoApi(resu, token);
                            CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(resultMessage);
                            if (CReturn.code.ToStringEx().Equals("200"))
                            {

                            }
                            else
                            {
                                throw new Exception("返回值：" + CReturn.code.ToStringEx() + "，创建销售订单变更单订单头失败：" + CReturn.msg.ToStringEx() + "接口传入JSON：" + resu);
                            }
                            //订单内码
                            changeNumber = CReturn.data.id.ToStringEx();

                            break;
                        }
                        #endregion

                        #region 创建销售订单明细内容

                        #region 定义对象
                        List<Dictionary<string, string>> returnList = new List<Dictionary<string, string>>();
                        #endregion
                        foreach (var dt in data)
                        {
                            #region 定义对象
                            Dictionary<string, string> returnDictionary = new Dictionary<string, string>();
                            //物料编码
                            string mNumber = dt[4].ToStringEx();
                            #endregion
                            //原订单明细内码
                            string newFBillNo = dt[2].ToStringEx();

                            if (crmChangenumber.IsNullOrEmpty())
                            {
                                break;
                            }

                            //变更单行类型： B“退货” ，T“换货“。其他显示”数量变更“
                            string rowType = dt[3].ToStringEx(); ;
                            #region 处理JSON
                            if (newFBillNo.Equals(" "))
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
                            string svalue = dt[11].ToStringEx();
                            //含税单价
                            string unitPrice = dt[12].ToStringEx();
                            //税率
                            string tvalue = (dt[13].ToInt32() / 100.0).ToStringEx();
                            //税额
                            string avalue = dt[14].ToStringEx();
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
                            string kstoreID = dt[21].ToStringEx();
                            //结算组织
                            string sStoreID = dt[22].ToStringEx();
                            //销售版本
                            string verisonInfo = dt[23].ToStringEx();
                            //变更行行号
                            string FEntryIDNumber = dt[24].ToStringEx();
                            //业务终止
                            string fmi = dt[26].ToStringEx().Equals("A") ? "1" : "2";
                            //业务关闭
                            string fmt = dt[27].ToStringEx().Equals("A") ? "1" : "2";
                            string dxState = "";
                            string erpChange = "";
                            switch (rowType)
                            {
                                case "A":
                                    dxState = "1";
                                    erpChange = "1";
                                    break;
                                case "B":
                                    dxState = "3";
                                    erpChange = "2";
                                    break;
                                case "T":
                                    dxState = "3";
                                    erpChange = "4";
                                    break;
                                case "C":
                                    dxState = "3";
                                    erpChange = "5";
                                    break;
                                case "D":
                                    dxState = "2";
                                    erpChange = "3";
                                    break;
                            }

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
                            string sql = "select id from unit where unitCode  = '" + SqlQuote(uNumber) + "'";

                            getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            int getResult1 = resultData.result.count;
                            if (getResult1 > 0)
                            {
                                var List = resultData.result.records;
                                uNumber = List[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取产品信息

                            string productId = string.Empty;
                            sql = "select id from product where productName ='" + SqlQuote(mNumber) + "' ";
                            getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            int getResult = resultData1.result.count;
                            if (getResult > 0)
                            {
                                var List = resultData1.result.records;
                                productId = List[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取订单BomID
                            string bomnumber = string.Empty;
                            sql = "select id from bomVersion__c where parentProductCode__c= '" + SqlQuote(productId) + "' and name='" + SqlQuote(bomName) + "'";
                            getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData4 = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            int getResult2 = resultData4.result.count;
                            if (getResult2 > 0)
                            {
                                var List = resultData4.result.records;
                                bomnumber = List[0]["id"].ToString();
                            }
                            #endregion

                            #region 获取库存组织ID
                            kstoreID = crmApi.GetCRMOrgID(kstoreID, token);
                            #endregion

                            #region 获取销售组织ID
                            sStoreID = crmApi.GetCRMOrgID(sStoreID, token);
                            #endregion

                            #region 获取原订单明细信息
                            JToken jToken2 = null;
                            if (!newFBillNo.IsNullOrEmpty())
                            {
                                string crmorderEntryAPIId = crmApi.GetOrderEntryInfoApi(newFBillNo, token);
                                JObject jobject1 = null;
                                jobject1 = JObject.Parse(crmorderEntryAPIId);
                                if (jobject1["data"] == null || !jobject1["data"].HasValues)
                                {
                                    throw new Exception("获取订单明细信息失败；接口订单ID值：" + crmorderEntryAPIId);
                                }
                                jToken2 = jobject1["data"];
                                orderTypeId = jToken2["entityType"].ToStringEx();
                            }

                            #endregion

                            JObject jObject2 = new JObject();


                            DateTime aDate = DateTime.Now;
                            long utimestampInMilliseconds = crmApi.ToUnixTimeMilliseconds(aDate);
                            if (newFBillNo.IsNullOrEmpty())
                            {

                                //变更单参数
                                returnDictionary.Add("FChangeEntryID", FEntryIDNumber);
                                returnDictionary.Add("FMaterialNumber", mNumber);
                                returnDictionary.Add("FBomId", bomName);
                                returnDictionary.Add("FQty", qty);
                                returnList.Add(returnDictionary);

                                #region 处理JSON

                                jObject2 = new JObject{["data"] = new JObject
                                {
                                    ["originalOrderProductAPIId"] = null,
                                    ["orderId"] = changeNumber,
                                    ["originalOrderId"] = crmChangenumber,
                                    ["entityType"] = orderTypeId,
                                    ["changeType"] = dxState,
                                    ["erpChangeType__c"] = erpChange,
                                    ["productId"] = productId,
                                    ["productCode__c"] = mNumber,
                                    ["productName__c"] = mName,
                                    ["bomVersionId__c"] = bomnumber.IsNullOrEmpty() ? null : bomnumber,
                                    ["bomVersion__c"] = bomName,
                                    ["bomShortName__c"] = bomSimpleName,
                                    ["processSopStandard__c"] = sopStandard,
                                    ["salesUnit__c"] = uNumber,
                                    ["quantity"] = qty,
                                    ["taxUnitPrice__c"] = svalue,
                                    ["unitPrice"] = unitPrice,
                                    ["taxRate__c"] = tvalue,
                                    ["taxAmount__c"] = avalue,
                                    ["totalAmountIncludingTax__c"] = priceTotal,
                                    ["priceTotal"] = allAmount,
                                    ["discount"] = discount,
                                    ["totalDiscountAmount"] = discountActual,
                                    ["deliveryDate__c"] = unixTimestampInMilliseconds,
                                    ["priceUnitQty"] = priceUnitQty,
                                    ["inventoryOrg__c"] = kstoreID,
                                    ["settlementOrg__c"] = sStoreID,
                                    ["softwareVersionType__c"] = verisonInfo,
                                    ["dimDepart"]="3942016152148652",
                                    ["transactionDate"] = utimestampInMilliseconds,
                                    ["jdChangeFEntryId__c"] = FEntryIDNumber ,
                                    ["erpBusinessTerminate__c"] = fmi ,
                                    ["erpBusinssClose__c"] = fmt,
                                    ["productModel__c"] = "1"
                                }};
                                #endregion
                            }
                            else
                            {
                                JObject entryObject = new JObject
                                {
                                    ["originalOrderProductAPIId"] = newFBillNo,
                                    ["orderId"] = changeNumber,
                                    ["originalOrderId"] = crmChangenumber,
                                    ["changeType"] = dxState,
                                    ["erpChangeType__c"] = erpChange,
                                    ["productId"] = productId,
                                    ["productCode__c"] = mNumber,
                                    ["productName__c"] = mName,
                                    ["bomVersionId__c"] = bomnumber.IsNullOrEmpty() ? null : bomnumber,
                                    ["bomVersion__c"] = bomName,
                                    ["bomShortName__c"] = bomSimpleName,
                                    ["processSopStandard__c"] = sopStandard,
                                    ["salesUnit__c"] = uNumber,
                                    ["quantity"] = qty,
                                    ["taxUnitPrice__c"] = svalue,
                                    ["unitPrice"] = unitPrice,
                                    ["taxRate__c"] = tvalue,
                                    ["taxAmount__c"] = avalue,
                                    ["totalAmountIncludingTax__c"] = priceTotal,
                                    ["priceTotal"] = allAmount,
                                    ["discount"] = discount,
                                    ["totalDiscountAmount"] = discountActual,
                                    ["deliveryDate__c"] = unixTimestampInMilliseconds,
                                    ["priceUnitQty"] = priceUnitQty,
                                    ["inventoryOrg__c"] = kstoreID,
                                    ["settlementOrg__c"] = sStoreID,
                                    ["softwareVersionType__c"] = verisonInfo,
                                    ["dimDepart"]="3942016152148652",
                                    ["transactionDate"] = utimestampInMilliseconds,
                                    ["jdChangeFEntryId__c"] = FEntryIDNumber,
                                    ["erpBusinessTerminate__c"] = fmi,
                                    ["erpBusinssClose__c"] = fmt
                                   };

                                #region 处理原数据
                                string[] adt = { "entityType", "isJapanSoftBank__c", "certReq__c",
                                "isCustomized__c", "vesionName__c","vesionNo__c","specModel__c","standardPrice",
                                "amountRMB__c", "advancePayRatioRMB__c", "paymentRatioRMB__c", "balanceRatioRMB__c", "discountAmountRMB__c", "productModel__c"
                                , "planStorageDate__c", "actualStorageDate__c" };

                                foreach (string dt1 in adt)
                                {

                                    if (jToken2 != null && jToken2[dt1] != null)
                                    {
                                        entryObject[dt1] = jToken2[dt1];
                                    }
                                    else
                                    {
                                        entryObject[dt1] = null;
                                    }

                                }
                                #endregion
                                jObject2 = new JObject { ["data"] = entryObject };
                            }

                            #endregion
                            string resultMessage = crmApi.CreateOrderEntryInfoApi(jObject2.ToString(Formatting.Indented), token);
                            CreateReturnData CReturn = JsonConvert.DeserializeObject<CreateReturnData>(resultMessage);
                            if (CReturn.code.ToStringEx().Equals("200"))
                            {

                            }
                            else
                            {
                                throw new Exception("返回值：" + CReturn.code.ToStringEx() + "，创建销售订单变更单订单明细失败：" + CReturn.msg.ToStringEx() + "接口传入JSON：" + jObject2.ToString(Formatting.Indented));
                            }

                        }
                        #endregion
                        if (crmChangenumber.IsNullOrEmpty())
                        {
                            throw new Exception("订单变更生效失败：获取CRM订单内码失败！");
                        }
                        string ChangeObjectId = crmApi.OrderActivation(changeNumber, token);

                        #region 回写商务变更单
                        JObject mes = JObject.Parse(ChangeObjectId);
                        if (!mes["code"].ToStringEx().Equals("200"))
                        {
                            throw new Exception("返回值：" + mes["code"].ToStringEx() + "，订单生效失败：" + mes["msg"].ToStringEx() + "接口传入变更单内码：" + changeNumber);
                        }
                        foreach (Dictionary<string, string> returnData in returnList)
                        {
                            JObject jObject1 = new JObject
                            {
                                ["FormId"] = "SAL_SaleOrder",
                                ["FieldKeys"] = "",
                                ["OrderString"] = "",
                                ["FilterString"] = "",
                                ["TopRowCount"] = 0,
                                ["StartRow"] = 0,
                                ["Limit"] = 5000
                            };

                            string otherFilterString = string.Empty;
                            if (returnData["FBomId"].ToStringEx().IsNullOrEmpty())
                            {
                                otherFilterString = "FBILLNO = '" + SqlQuote(orderNumber.Split('_')[0]) + "' and FMaterialId.FNUMBER = '" + SqlQuote(returnData["FMaterialNumber"].ToStringEx()) + "' and FBOMID.FNUMBER is null and FQTY = '" + SqlQuote(returnData["FQty"].ToStringEx()) + "'";
                            }
                            else
                            {
                                otherFilterString = "FBILLNO = '" + SqlQuote(orderNumber.Split('_')[0]) + "' and FMaterialId.FNUMBER = '" + SqlQuote(returnData["FMaterialNumber"].ToStringEx()) + "' and FBOMID.FNUMBER = '" + SqlQuote(returnData["FBomId"].ToStringEx()) + "' and FQTY = '" + SqlQuote(returnData["FQty"].ToStringEx()) + "'";
                            }
                            jObject1["FieldKeys"] = "FID,FSaleOrderEntry_FEntryID";
                            jObject1["OrderString"] = "FID";
                            jObject1["FilterString"] = otherFilterString;
                            var saleOrderData = client.ExecuteBillQuery(jObject1.ToString());
                            string id = string.Empty;
                            string sql = "select id, jd_FEntryId__c, jdChangeFEntryId__c from orderProduct where orderId = '" + SqlQuote(crmChangenumber) + "'" + "and jdChangeFEntryId__c = '" + SqlQuote(returnData["FChangeEntryID"].ToStringEx()) + "'";
                            string getData = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData);
                            int getResult = resultData1.result.count;
                            if (getResult > 0)
                            {
                                var List = resultData1.result.records;
                                id = List[0]["id"].ToString();
                            }
                            if (saleOrderData != null && saleOrderData.Count > 0)
                            {
                                foreach (var dt in saleOrderData)
                                {
                                    int finterId = dt[0].ToInt32();
                                    int entryId = dt[1].ToInt32();

                                    #region 处理JSON
                                    JObject jObject2 = new JObject();
                                    jObject2.Add("IsDeleteEntry", "false");

                                    JObject saleOrderObject = new JObject();
                                    saleOrderObject.Add("FID", finterId);
                                    JArray FSaleOrderEntryList = new JArray(); JObject FSaleOrderEntry = new JObject();
                                    FSaleOrderEntry.Add("FEntryID", entryId);
                                    FSaleOrderEntry.Add("F_PATC_Text_qtr", id);
                                    FSaleOrderEntryList.Add(FSaleOrderEntry);
                                    saleOrderObject.Add("FSaleOrderEntry", FSaleOrderEntryList);
                                    jObject2.Add("Model", saleOrderObject);
                                    #endregion

                                    string message = jObject2.ToStringEx();
                                    string resultValue = client.Save("SAL_SaleOrder", message);
                                    K3Response result = WmsCommonFunction.GetBodyData<K3Response>(resultValue);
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

            string RequestID = string.Empty;
            MySqlUtils mySQLUtils = new MySqlUtils();
            string sql = string.Empty;
            DataTable dataTable1 = new DataTable();
            DataTable dataTable2 = new DataTable();
            K3CloudApiClient client = null;
            string Fid = string.Empty;
            try
            {

                #region 传参验证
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

                string myConn = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mySQLUtils.ConnectionString = myConn;
                mySQLUtils.GetConnection();
                #endregion


                #region 获取OA费用报销信息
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
                dataTable1 = mySQLUtils.ExecQuery(sql);
                if (dataTable1 == null || dataTable1.Rows.Count == 0)
                {
                    throw new Exception("【" + RequestID + "】查询费用报销数据为空！");
                }
                #endregion

                #region 获取OA部门金碟部门映射表
                sql = @"select jdbmbh ,jdbmmc  from uf_oa_kingdee_dept
                        where  zzmc ='" + MySqlHelper.EscapeString(dataTable1.Rows[0]["sqzz"].ToString()) + @"' and oabm = '" + MySqlHelper.EscapeString(dataTable1.Rows[0]["DEPARTMENTNAME"].ToString()) + @"' and sjbm = '" + MySqlHelper.EscapeString(dataTable1.Rows[0]["parent_dept_name"].ToString()) + @"'";
                dataTable2 = mySQLUtils.ExecQuery(sql);
                if (dataTable2 == null || dataTable2.Rows.Count == 0)
                {
                    throw new Exception("【" + RequestID + "】，【" + dataTable1.Rows[0]["sqzz"].ToString() + "】，【" + dataTable1.Rows[0]["DEPARTMENTNAME"].ToString() + "】，【" + dataTable1.Rows[0]["parent_dept_name"].ToString() + "】查询部门映射关系为空！");
                }
                #endregion

                #region 连接金碟查询ID 并修改金碟部门字段
                client = new K3CloudApiClient(ip);
                string loginResult = client.ValidateLogin(acctId, userName, password, lang);
                int LoginResultType = JObject.Parse(loginResult)["LoginResultType"].Value<int>(); //返回值：LoginResultType 为 1 则登录成功
                if (LoginResultType == 1)
                {
                    #region 查询ID
                    JObject jObject = new JObject();
                    jObject["FormId"] = "CN_PAYAPPLY";
                    jObject["FieldKeys"] = "FID";
                    jObject["OrderString"] = "FID";
                    jObject["FilterString"] = "FBILLNO = '" + SqlQuote(dataTable1.Rows[0]["djbh"].ToString()) + "'";
                    jObject["StartRow"] = 0;
                    var data = client.ExecuteBillQuery(jObject.ToString());
                    if (data != null && data.Count > 0)
                    {
                        Fid = data[0][0].ToString();
                    }
                    #endregion
                    #region 修改部门字段
                    JArray FhistoryMyOrgs = new JArray();
                    FhistoryMyOrgs.Add("FDEPARTMENT");
                    JObject FhistoryMyOrg11 = new JObject();
                    FhistoryMyOrg11.Add("NeedUpDateFields", FhistoryMyOrgs);
                    FhistoryMyOrg11.Add("IsDeleteEntry", "false");
                    JObject FhistoryMyOrg12 = new JObject();
                    FhistoryMyOrg12.Add("FID", Fid);
                    FhistoryMyOrg12.Add("FDEPARTMENT", new JObject { ["FNUMBER"] = dataTable2.Rows[0]["jdbmbh"].ToString() });
                    FhistoryMyOrg11.Add("Model", FhistoryMyOrg12);
                    string FhistoryMyOrg = FhistoryMyOrg11.ToStringEx();
                    string resultValue = client.Save("CN_PAYAPPLY", FhistoryMyOrg);
                    K3Response result = WmsCommonFunction.GetBodyData<K3Response>(resultValue);
                    if (result.Result.ResponseStatus.IsSuccess == false)
                    {
                        foreach (K3Error error in result.Result.ResponseStatus.Errors)
                        {
                            throw new Exception(error.FieldName + ":" + error.Message + ",修改付款申请单部门Json:" + FhistoryMyOrg);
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
                LogHelper.WriteLog("更新金蝶付款申请单部门字段异常：" + ex.Message);
                return Content(System.Net.HttpStatusCode.InternalServerError, new { state = "false", description = "更新金蝶付款申请单部门字段异常：" + ex.Message });
            }
            finally
            {
                mySQLUtils.Dispose();
            }
            LogHelper.WriteLog("【" + RequestID + "】更新金蝶付款申请单部门字段成功");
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
            string FBillNO = obj["FMOBillNO"].ToString();
            DBHelpe dbHelpe = new DBHelpe();


            try
            {
                sql = @"SELECT FINTERID  from T_PRD_MO
                        where FBILLNO = '" + SqlQuote(FBillNO) + "';";
                DataTable Result = dbHelpe.ExecuteTable(sql);
                if (Result != null && Result.Rows.Count > 0)
                {

                    FinterID = Result.Rows[0]["FINTERID"].ToString();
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
                LogHelper.WriteLog("金蝶生产任务单传入值：" + FBillNO);
            }

            return Ok(obj);
        }

        /// <summary>
        /// 删除CRM发货通知单
        /// </summary>
        /// <param name="obj">发货通知单号列表</param>
        [HttpPost]
        public IHttpActionResult DeleteFHTZD([FromBody] JObject obj)
        {
            JArray FBillNO = obj["FBillNO"] as JArray;

            CrmApi crmApi = new CrmApi();
            string token = crmApi.GetToken(); //CRM请求token
            string token1 = crmApi.GetToken1(); //CRM删除token
            try
            {

                List<string> fbillNos = FBillNO.Select(x => x.ToString()).ToList();
                foreach (var NO in fbillNos)
                {
                    //按单号查找
                    string sql = "select id from shippingAdvice__c where name= '" + SqlQuote(NO) + "'";
                    string getData = crmApi.SelectSQLApi(sql, token);
                    SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                    int getResult = resultData.result.count;
                    if (getResult > 0)
                    {
                        var List = resultData.result.records;
                        foreach (var list in List)
                        {
                            string id = list["id"].ToString();
                            sql = "select id from shippingAdviceDetail__c where shippingAdvice__c = '" + SqlQuote(id) + "'";
                            string getData1 = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData1);
                            int getResult1 = resultData1.result.count;
                            if (getResult1 > 0)
                            {
                                var List1 = resultData1.result.records;
                                foreach (var list1 in List1)
                                {
                                    string id1 = list1["id"].ToString();
                                    DeleteCrm(crmApi, "shippingAdviceDetail__c", id1, token1);
                                }
                            }

                            DeleteCrm(crmApi, "shippingAdvice__c", id, token1);
                        }
                    }


                }

            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("删除CRM 发货通知单异常：" + ex.Message);
                return Content(System.Net.HttpStatusCode.InternalServerError, new { state = "false", description = "删除CRM 发货通知单异常：" + ex.Message });
            }

            return Ok(obj);
        }

        /// <summary>
        /// 删除CRM销售出库单
        /// </summary>
        /// <param name="obj">销售出库单号列表</param>
        [HttpPost]
        public IHttpActionResult DeleteXSCKD([FromBody] JObject obj)
        {
            JArray FBillNO = obj["FBillNO"] as JArray;

            CrmApi crmApi = new CrmApi();
            string token = crmApi.GetToken(); //CRM请求token
            string token1 = crmApi.GetToken1(); //CRM删除token
            try
            {

                List<string> fbillNos = FBillNO.Select(x => x.ToString()).ToList();
                foreach (var NO in fbillNos)
                {
                    //按单号查找
                    string sql = "select id from salesDelivery__c where name= '" + SqlQuote(NO) + "'";
                    string getData = crmApi.SelectSQLApi(sql, token);
                    SelSQLData resultData = JsonConvert.DeserializeObject<SelSQLData>(getData);
                    int getResult = resultData.result.count;
                    if (getResult > 0)
                    {
                        var List = resultData.result.records;
                        foreach (var list in List)
                        {
                            string id = list["id"].ToString();

                            //删除销售出库单序列号明细
                            sql = "select id from salesDeliveryDetailSN__c where salesDelivery__c = '" + SqlQuote(id) + "'";
                            string getData1 = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData1 = JsonConvert.DeserializeObject<SelSQLData>(getData1);
                            int getResult1 = resultData1.result.count;
                            if (getResult1 > 0)
                            {
                                var List1 = resultData1.result.records;
                                foreach (var list2 in List1)
                                {
                                    string id2 = list2["id"].ToString();
                                    DeleteCrm(crmApi, "salesDeliveryDetailSN__c", id2, token1);
                                }
                            }

                            //删除销售出库单明细

                            sql = "select id from salesDeliveryDetail__c where salesDelivery__c = '" + SqlQuote(id) + "'";
                            string getData2 = crmApi.SelectSQLApi(sql, token);
                            SelSQLData resultData2 = JsonConvert.DeserializeObject<SelSQLData>(getData2);
                            int getResult2 = resultData2.result.count;
                            if (getResult2 > 0)
                            {
                                var List2 = resultData2.result.records;
                                foreach (var list2 in List2)
                                {
                                    string id2 = list2["id"].ToString();
                                    DeleteCrm(crmApi, "salesDeliveryDetail__c", id2, token1);
                                }
                            }

                            //删除销售出库单
                            DeleteCrm(crmApi, "salesDelivery__c", id, token1);
                        }
                    }


                }

            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("删除CRM 销售出库单异常：" + ex.Message);
                return Content(System.Net.HttpStatusCode.InternalServerError, new { state = "false", description = "删除CRM 销售出库单异常：" + ex.Message });
            }

            return Ok(obj);
        }
        #endregion
    }
}
