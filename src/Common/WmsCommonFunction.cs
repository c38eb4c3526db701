/*
 * Shared request helpers. GetBodyData deserializes a JSON body into the requested type with
 * Json.NET, and UpUserCount keeps a monthly call counter in T_Oth_DevelopmentInfo. The counter is
 * keyed on year, month and FNumber. It adds one to FCount when a row exists and otherwise inserts
 * a row with FCount 1, all inside one transaction on a DBHelpe instance.
 */
using Newtonsoft.Json;
using System;
using System.Data;

namespace NorvoRo.Common
{
    public static class WmsCommonFunction
    {
        /// <summary>
        /// 获取主体数据
        /// </summary>
        /// <param name="jsonData">整体数据</param>
        public static T GetBodyData<T>(string jsonData)
        {
            return JsonConvert.DeserializeObject<T>(jsonData);
        }

        /// <summary>
        /// 通用的更新调用次数方法
        /// </summary>
        /// <param name="FNumber"></param>
        /// <param name="FName"></param>
        public static void UpUserCount(string FNumber, string FName)
        {
            DBHelpe helper = new DBHelpe();
            // Year and month come from the server's local clock, so counting starts on a new row
            // when the local month changes.
            DateTime dateTime = DateTime.Now;
            int year = dateTime.Year;
            int month = dateTime.Month;
            // Single quotes are doubled before the values are placed in the SQL text, so a'b
            // becomes a''b.
            string number = EscapeSqlText(FNumber);
            string name = EscapeSqlText(FName);
            // 同一事务内加应用锁，读取与更新/插入不被并发请求打断
            helper.BeginTransaction();
            try
            {
                // sp_getapplock takes an exclusive SQL Server application lock and waits up to
                // 30000 ms for it; owned by the transaction, the lock lets only one caller at a
                // time run the read and write below.
                helper.ExecuteNonQuery("EXEC sp_getapplock @Resource='T_Oth_DevelopmentInfo', @LockMode='Exclusive', @LockTimeout=30000");
                string sql = $@"SELECT * 
                                from T_Oth_DevelopmentInfo
                                WHERE FYear = {year}  and FMonth = {month} and FNumber = '{number}'";
                string newSql = string.Empty;
                DataTable dt = helper.ExecuteTable(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The new count is computed in code from the value just read, which is why the
                    // lock must cover both statements; FName is written only on insert and is not
                    // refreshed afterward.
                    newSql = $@"UPDATE T_Oth_DevelopmentInfo set FCount = {Convert.ToInt32(dt.Rows[0]["FCount"]) + 1}
                                   WHERE FYear = {year}  and FMonth = {month} and FNumber = '{number}'";
                }
                else
                {
                    newSql = $@"INSERT into T_Oth_DevelopmentInfo(FYear,FMonth,FNumber,FName,FCount)
                            values ({year} ,{month},'{number}','{name}',1)";
                }
                helper.ExecuteNonQuery(newSql);
                helper.CommitTransaction();
            }
            finally
            {
                helper.RollbackTransaction();
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }
    }
}
