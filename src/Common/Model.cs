using System.Collections.Generic;

namespace NorvoRo.Common
{
    /// <summary>
    /// 正式API响应
    /// </summary>
    public class K3Response
    {
        /// <summary>
        /// The shape mirrors the JSON response body and property names are the keys, so renaming a
        /// property leaves it unfilled.
        /// </summary>
        public K3Result Result { get; set; }
    }

    /// <summary>
    /// 正式API返回实体
    /// </summary>
    public class NeedReturnData
    {
        public List<K3FEntity> FEntity { get; set; }
    }

    public class K3FEntity
    {
        public string FID { get; set; }
        /// <summary>
        /// The response must carry a numeric value here for it to convert to int.
        /// </summary>
        public int FENTRYID { get; set; }

    }

    public class K3Result
    {
        /// <summary>
        /// 接口响应状态
        /// </summary>
        public ResponseStatus ResponseStatus { get; set; }
        /// <summary>
        /// 单据Id（API成功时）
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// This is null when the response omits the key.
        /// </summary>
        public List<NeedReturnData> NeedReturnData { get; set; }
    }

    /// <summary>
    /// HTTP 请求状态
    /// </summary>
    public class ResponseStatus
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public string ErrorCode { get; set; }
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// 具体错误列表
        /// </summary>
        public List<K3Error> Errors { get; set; }
        /// <summary>
        /// 成功结果列表（包含单据Id等）
        /// </summary>
        public List<SuccessEntity> SuccessEntitys { get; set; }
        /// <summary>
        /// 成功消息列表
        /// </summary>
        public List<SuccessMessage> SuccessMessages { get; set; }
    }

    /// <summary>
    /// 具体错误信息
    /// </summary>
    public class K3Error
    {
        /// <summary>
        /// 错误字段名
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// 错误消息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 序列索引
        /// </summary>
        public int DIndex { get; set; }
    }

    /// <summary>
    /// 成功实体（包含单据内码）
    /// </summary>
    public class SuccessEntity
    {
        /// <summary>
        /// 单据内码
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// 单据编号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 序列索引
        /// </summary>
        public int DIndex { get; set; }
    }

    /// <summary>
    /// 执行成功状态信息
    /// </summary>
    public class SuccessMessage
    {
        /// <summary>
        /// 消息名
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// 消息文本
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 序列索引
        /// </summary>
        public int DIndex { get; set; }
    }
}
