using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace NorvoRo.Common
{
    /// <summary>
    /// CRM查询接口返回值
    /// </summary>
    public class SelSQLData
    {
        /// <summary>
        /// 查询结果
        /// </summary>
        public SelSQLResult result { get; set; }
    }

    /// <summary>
    /// CRM查询结果
    /// </summary>
    public class SelSQLResult
    {
        /// <summary>
        /// 记录数
        /// </summary>
        public int count { get; set; }
        /// <summary>
        /// 记录列表（字段名-值）
        /// </summary>
        public List<JObject> records { get; set; }
    }

    /// <summary>
    /// CRM创建/更新接口返回值
    /// </summary>
    public class CreateReturnData
    {
        /// <summary>
        /// 返回码（200成功）
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 返回消息
        /// </summary>
        public string msg { get; set; }
        /// <summary>
        /// 返回数据
        /// </summary>
        public CreateReturnId data { get; set; }
    }

    /// <summary>
    /// CRM创建接口返回的数据内码
    /// </summary>
    public class CreateReturnId
    {
        /// <summary>
        /// 数据内码
        /// </summary>
        public string id { get; set; }
    }

    /// <summary>
    /// CRM产品接口传入JSON
    /// </summary>
    public class ProductRoot
    {
        /// <summary>
        /// 产品数据
        /// </summary>
        public ProductData data { get; set; }
    }

    /// <summary>
    /// CRM产品字段
    /// </summary>
    public class ProductData
    {
        /// <summary>
        /// 业务类型
        /// </summary>
        public string entityType { get; set; }
        /// <summary>
        /// 物料内码
        /// </summary>
        public string customItem168__c { get; set; }
        /// <summary>
        /// 产品名称（物料编码）
        /// </summary>
        public string productName { get; set; }
        /// <summary>
        /// 物料名称
        /// </summary>
        public string customItem161__c { get; set; }
        /// <summary>
        /// 规格型号
        /// </summary>
        public string fscProductModel { get; set; }
        /// <summary>
        /// 启用状态：1启用 2停用
        /// </summary>
        public string enableStatus { get; set; }
        /// <summary>
        /// 默认税率
        /// </summary>
        public string defaultTaxRate__c { get; set; }
        /// <summary>
        /// 基本单位
        /// </summary>
        public string baseUnitId { get; set; }
        /// <summary>
        /// 上级产品目录
        /// </summary>
        public string parentId { get; set; }
        /// <summary>
        /// 是否启用BOM
        /// </summary>
        public bool isActiveBom__c { get; set; }
    }
}
