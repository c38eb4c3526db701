/*
 * Serves the drill-down levels of procurement delivery dashboards from the OA MySQL database, and
 * adds helpers that rate purchase-requisition lines by receipt delay using SQL Server stored
 * procedures. Each endpoint opens its own MySqlUtils connection and runs one SQL query limited to
 * this year's requisitions whose lcbh starts with YFCGSQ and whose yfxm matches. It turns the rows
 * into dictionaries and returns them through Ok, disposing the connection in finally. Level-2
 * endpoints return bucket counts followed by a 合计 row. Deeper levels take the same bucket key
 * (range) and group value to list the lines behind a count, so their day conditions must stay
 * identical. The risk helpers form a chain: build the receipt-date map once for a batch of
 * requisition numbers, then call CalcReceiveRisk for each row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;
using NorvoRo.Common;
using log4net;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace NorvoRo.Controllers
{
    /// <summary>
    /// 采购管理接口
    /// </summary>
    public partial class ProcurementController : ApiController
    {
        #region 采购到货看板 - 2号二级看板 (需求单位月度交货率)
        /// <summary>
        /// 获取采购到货二级看板数据 (2号看板-需求单位月度交货率)
        /// 统计时间范围为当年，超期剩余用字符串传参 d3 d7 d14
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryLevel22(string yfxm, string type)
        {
            // A new helper is created for each request and disposed in finally on both the success
            // and the error path, so no connection outlives the call.
            MySqlUtils mySqlUtils = new MySqlUtils();
            try
            {
                // A missing OAConnection entry makes the indexer return null and the property
                // access throw, which the catch turns into a success=false reply.
                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mySqlUtils.ConnectionString = oaConnStr;
                mySqlUtils.GetConnection();

                // 根据type判断条件
                string valCond;
                // Any type other than exactly "inProgress", including null, selects the overdue
                // condition; rows with an empty or null planned date are excluded in both cases.
                if (type == "inProgress")
                    valCond = "S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND S1.yfjhjfrq >= CURDATE()";
                else
                    valCond = "S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND S1.yfjhjfrq < CURDATE()";

                // Buckets count each line by the days from today to yfjhjfrq: r1 up to 3, r2 from
                // 4 to 7, r3 from 8 to 14, r4 over 14. Overdue dates give a negative DATEDIFF, so
                // when the overdue condition is selected every line falls into r1 (a date 5 days
                // ago gives -5, which is <= 3). The outer SELECT lets ORDER BY use the bucket
                // aliases to sort suppliers by total count, largest first.
                string sqlSelect = $@"
                    SELECT * FROM (SELECT S1.gys,
                           SUM(CASE WHEN DATEDIFF(S1.yfjhjfrq, CURDATE()) <= 3 THEN 1 ELSE 0 END) AS r1,
                           SUM(CASE WHEN DATEDIFF(S1.yfjhjfrq, CURDATE()) BETWEEN 4 AND 7 THEN 1 ELSE 0 END) AS r2,
                           SUM(CASE WHEN DATEDIFF(S1.yfjhjfrq, CURDATE()) BETWEEN 8 AND 14 THEN 1 ELSE 0 END) AS r3,
                           SUM(CASE WHEN DATEDIFF(S1.yfjhjfrq, CURDATE()) > 14 THEN 1 ELSE 0 END) AS r4
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%'
                      AND S4.yfxm = '{MySqlHelper.EscapeString(yfxm)}'
                      AND S1.gys IS NOT NULL AND S1.gys != ''
                      AND {valCond}
                    GROUP BY S1.gys) t
                    ORDER BY (r1+r2+r3+r4) DESC";

                DataTable dtResult = mySqlUtils.ExecQuery(sqlSelect);

                var result = new List<Dictionary<string, object>>();
                // Totals are summed here rather than in SQL, so the 合计 row is appended after the
                // sorted supplier rows and always comes last.
                int totalR1 = 0, totalR2 = 0, totalR3 = 0, totalR4 = 0;
                foreach (DataRow row in dtResult.Rows)
                {
                    // SUM comes back from MySQL as a numeric type, so Convert is used rather than
                    // a direct cast.
                    int r1 = Convert.ToInt32(row["r1"]);
                    int r2 = Convert.ToInt32(row["r2"]);
                    int r3 = Convert.ToInt32(row["r3"]);
                    int r4 = Convert.ToInt32(row["r4"]);
                    result.Add(new Dictionary<string, object>
                    {
                        ["gys"] = row["gys"].ToStringEx(),
                        ["r1"] = r1,
                        ["r2"] = r2,
                        ["r3"] = r3,
                        ["r4"] = r4
                    });
                    totalR1 += r1;
                    totalR2 += r2;
                    totalR3 += r3;
                    totalR4 += r4;
                }

                // With no matching rows the result still holds this one row, with all four totals
                // at 0.
                result.Add(new Dictionary<string, object>
                {
                    ["gys"] = "合计",
                    ["r1"] = totalR1,
                    ["r2"] = totalR2,
                    ["r3"] = totalR3,
                    ["r4"] = totalR4
                });

                // Echoes the query inputs so the caller can send them back when drilling down to
                // GetDeliveryLevel32.
                return Ok(new { success = true, data = result, yfxm = yfxm, type = type });
            }
            catch (Exception ex)
            {
                // Errors are logged and reported in the body with success=false; the HTTP status
                // stays 200.
                Logger.Error("获取2号二级看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                mySqlUtils.Dispose();
            }
        }

        /// <summary>
        /// 获取采购到货三级看板数据 (2号看板-物料明细)
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryLevel32(string yfxm, string type, string gys, string range)
        {
            MySqlUtils mySqlUtils = new MySqlUtils();
            try
            {
                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mySqlUtils.ConnectionString = oaConnStr;
                mySqlUtils.GetConnection();

                // Must match the condition in GetDeliveryLevel22 so the detail list reproduces the
                // count the user clicked.
                string valCond;
                if (type == "inProgress")
                    valCond = "S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND S1.yfjhjfrq >= CURDATE()";
                else
                    valCond = "S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND S1.yfjhjfrq < CURDATE()";

                string dayCond;
                // A range such as "d7" becomes 7 once every "d" is removed; a null range, or one
                // that is not a number after removal, throws and ends in the catch.
                int days = int.Parse(range.Replace("d", ""));
                // 3, 7 and 14 pick the same bands as r1, r2 and r3 of the level-2 query. Any other
                // number, such as "d30" or "d15", picks the over-14 band of r4.
                if (days == 3)
                    dayCond = "DATEDIFF(S1.yfjhjfrq, CURDATE()) <= 3";
                else if (days == 7)
                    dayCond = "DATEDIFF(S1.yfjhjfrq, CURDATE()) BETWEEN 4 AND 7";
                else if (days == 14)
                    dayCond = "DATEDIFF(S1.yfjhjfrq, CURDATE()) BETWEEN 8 AND 14";
                else
                    dayCond = "DATEDIFF(S1.yfjhjfrq, CURDATE()) > 14";

                // Returns the individual lines of one supplier. The LEFT JOIN to uf_wlbm keeps
                // lines that have no material-code record, leaving wlbmCode null. Lines sort by
                // planned date, then requisition number, then line number.
                string sqlSelect = $@"
                    SELECT S.lcbh, S.djbh, S1.xh, S5.wlbm AS wlbmCode, S1.wlmc, S1.sqsl,
                           S1.gys, S1.cncgfzr, S1.yfcgfzr, S1.ywzt,
                           DATE_FORMAT(S1.dhrq, '%Y-%m-%d') AS dhrq,
                           S1.yfjhjfrq,
                           DATEDIFF(S1.yfjhjfrq, CURDATE()) AS dayDiff
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%'
                      AND S4.yfxm = '{MySqlHelper.EscapeString(yfxm)}'
                      AND S1.gys = '{MySqlHelper.EscapeString(gys)}'
                      AND {valCond} AND {dayCond}
                    ORDER BY S1.yfjhjfrq, S.lcbh, S1.xh";

                DataTable dtResult = mySqlUtils.ExecQuery(sqlSelect);

                var list = new List<Dictionary<string, object>>();
                foreach (DataRow row in dtResult.Rows)
                {
                    list.Add(new Dictionary<string, object>
                    {
                        ["lcbh"] = row["lcbh"].ToStringEx(),
                        ["djbh"] = row["djbh"].ToStringEx(),
                        ["xh"] = row["xh"].ToStringEx(),
                        ["wlbmCode"] = row["wlbmCode"].ToStringEx(),
                        ["wlmc"] = row["wlmc"].ToStringEx(),
                        ["sqsl"] = row["sqsl"].ToStringEx(),
                        ["gys"] = row["gys"].ToStringEx(),
                        ["cncgfzr"] = row["cncgfzr"].ToStringEx(),
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["ywzt"] = row["ywzt"].ToStringEx(),
                        ["dhrq"] = row["dhrq"].ToStringEx(),
                        ["yfjhjfrq"] = row["yfjhjfrq"].ToStringEx(),
                        ["dayDiff"] = row["dayDiff"].ToStringEx()
                    });
                }

                // Echoes every filter so the client can label or refresh the detail view without
                // keeping its own state.
                return Ok(new { success = true, data = list, yfxm = yfxm, type = type, gys = gys, range = range });
            }
            catch (Exception ex)
            {
                Logger.Error("获取2号三级看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                mySqlUtils.Dispose();
            }
        }
        #endregion

        #region 未转单看板
        /// <summary>
        /// 获取未转单二级看板数据
        /// 用单号+物料编码与转单明细表关联判断是否已转单，统计实际未转单数量
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryNoOrder2(string yfxm)
        {
            MySqlUtils mySqlUtils = new MySqlUtils();
            try
            {
                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mySqlUtils.ConnectionString = oaConnStr;
                mySqlUtils.GetConnection();

                // A requisition line counts as not yet converted when the LEFT JOIN finds no
                // formtable_main_39_dt1 row with the same djbh and material code, leaving S2.id
                // null. r1 is a planned date at most one day away, including today and past dates;
                // r2 is 2 to 3 days. r3 takes everything else, including lines with no date or a
                // date DATEDIFF cannot read, so each line is counted in exactly one bucket. WHERE
                // fixes S4.yfxm to one value and the GROUP BY is on that column, so at most one
                // group row comes back.
                string sqlSelect = $@"
                    SELECT S4.yfxm AS yfxmmc,
                           SUM(CASE WHEN S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NOT NULL AND DATEDIFF(S1.yfjhjfrq, CURDATE()) <= 1 THEN 1 ELSE 0 END) AS r1,
                           SUM(CASE WHEN S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NOT NULL AND DATEDIFF(S1.yfjhjfrq, CURDATE()) BETWEEN 2 AND 3 THEN 1 ELSE 0 END) AS r2,
                           SUM(CASE WHEN S1.yfjhjfrq IS NULL OR S1.yfjhjfrq = '' OR DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NULL OR DATEDIFF(S1.yfjhjfrq, CURDATE()) > 3 THEN 1 ELSE 0 END) AS r3
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN formtable_main_39_dt1 S2 ON S.djbh = S2.cgsqdjbh AND S1.wlbmcjd = S2.wlbm
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%'
                      AND S4.yfxm = '{MySqlHelper.EscapeString(yfxm)}'
                      AND S2.id IS NULL
                    GROUP BY S4.yfxm";

                DataTable dtResult = mySqlUtils.ExecQuery(sqlSelect);

                var result = new List<Dictionary<string, object>>();
                // With at most one group row, the 合计 row repeats that row's counts, or holds zeros
                // when nothing matched.
                int totalR1 = 0, totalR2 = 0, totalR3 = 0;
                foreach (DataRow row in dtResult.Rows)
                {
                    int r1 = Convert.ToInt32(row["r1"]);
                    int r2 = Convert.ToInt32(row["r2"]);
                    int r3 = Convert.ToInt32(row["r3"]);
                    result.Add(new Dictionary<string, object>
                    {
                        ["yfxmmc"] = row["yfxmmc"].ToStringEx(),
                        ["r1"] = r1,
                        ["r2"] = r2,
                        ["r3"] = r3
                    });
                    totalR1 += r1;
                    totalR2 += r2;
                    totalR3 += r3;
                }

                result.Add(new Dictionary<string, object>
                {
                    ["yfxmmc"] = "合计",
                    ["r1"] = totalR1,
                    ["r2"] = totalR2,
                    ["r3"] = totalR3
                });

                // yfxm is echoed so the client can pass it, with the clicked bucket as range, to
                // GetDeliveryNoOrder3.
                return Ok(new { success = true, data = result, yfxm = yfxm });
            }
            catch (Exception ex)
            {
                Logger.Error("获取未转单二级看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                mySqlUtils.Dispose();
            }
        }

        /// <summary>
        /// 获取未转单三级看板数据
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryNoOrder3(string yfxm, string range)
        {
            MySqlUtils mySqlUtils = new MySqlUtils();
            try
            {
                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mySqlUtils.ConnectionString = oaConnStr;
                mySqlUtils.GetConnection();

                string dayCond;
                // Parsing works as in GetDeliveryLevel32, but only 1 and 3 are special here; any
                // other number, such as 7, selects the r3 condition.
                int days = int.Parse(range.Replace("d", ""));
                // The three conditions copy the r1, r2 and r3 expressions of GetDeliveryNoOrder2
                // and must stay in step with them for the counts to add up across levels.
                if (days == 1)
                    dayCond = "(S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NOT NULL AND DATEDIFF(S1.yfjhjfrq, CURDATE()) <= 1)";
                else if (days == 3)
                    dayCond = "(S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NOT NULL AND DATEDIFF(S1.yfjhjfrq, CURDATE()) BETWEEN 2 AND 3)";
                else
                    dayCond = "(S1.yfjhjfrq IS NULL OR S1.yfjhjfrq = '' OR DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NULL OR DATEDIFF(S1.yfjhjfrq, CURDATE()) > 3)";

                // Groups the unconverted lines of one bucket by yfcgfzr. IFNULL merges NULL and
                // empty values into a single '' group, so each person appears once, busiest first.
                string sqlSelect = $@"
                    SELECT IFNULL(S1.yfcgfzr, '') AS yfcgfzr, COUNT(*) AS cnt
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN formtable_main_39_dt1 S2 ON S.djbh = S2.cgsqdjbh AND S1.wlbmcjd = S2.wlbm
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%'
                      AND S4.yfxm = '{MySqlHelper.EscapeString(yfxm)}'
                      AND S2.id IS NULL
                      AND {dayCond}
                    GROUP BY IFNULL(S1.yfcgfzr, '')
                    ORDER BY cnt DESC";

                DataTable dtResult = mySqlUtils.ExecQuery(sqlSelect);

                var list = new List<Dictionary<string, object>>();
                // total equals the bucket count shown at level 2 for the same yfxm, because both
                // queries use the same filters.
                int total = 0;
                foreach (DataRow row in dtResult.Rows)
                {
                    int cnt = Convert.ToInt32(row["cnt"]);
                    list.Add(new Dictionary<string, object>
                    {
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["cnt"] = cnt
                    });
                    total += cnt;
                }

                list.Add(new Dictionary<string, object>
                {
                    ["yfcgfzr"] = "合计",
                    ["cnt"] = total
                });

                // range is echoed so a click on a person can call GetDeliveryNoOrder4 with the
                // same bucket.
                return Ok(new { success = true, data = list, yfxm = yfxm, range = range });
            }
            catch (Exception ex)
            {
                Logger.Error("获取未转单三级看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                mySqlUtils.Dispose();
            }
        }

        /// <summary>
        /// 获取未转单四级看板数据
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDeliveryNoOrder4(string yfxm, string range, string yfcgfzr)
        {
            MySqlUtils mySqlUtils = new MySqlUtils();
            try
            {
                string oaConnStr = ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mySqlUtils.ConnectionString = oaConnStr;
                mySqlUtils.GetConnection();

                string dayCond;
                // The same range parsing and bucket choice as GetDeliveryNoOrder3, so the listed
                // lines match the count that was clicked.
                int days = int.Parse(range.Replace("d", ""));
                if (days == 1)
                    dayCond = "(S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NOT NULL AND DATEDIFF(S1.yfjhjfrq, CURDATE()) <= 1)";
                else if (days == 3)
                    dayCond = "(S1.yfjhjfrq IS NOT NULL AND S1.yfjhjfrq != '' AND DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NOT NULL AND DATEDIFF(S1.yfjhjfrq, CURDATE()) BETWEEN 2 AND 3)";
                else
                    dayCond = "(S1.yfjhjfrq IS NULL OR S1.yfjhjfrq = '' OR DATEDIFF(S1.yfjhjfrq, CURDATE()) IS NULL OR DATEDIFF(S1.yfjhjfrq, CURDATE()) > 3)";

                // An empty or null yfcgfzr refers to the '' group from GetDeliveryNoOrder3, so it
                // must match both NULL and empty values, mirroring that group's IFNULL.
                string fzrCond = string.IsNullOrEmpty(yfcgfzr) ? "(S1.yfcgfzr IS NULL OR S1.yfcgfzr = '')" : $"S1.yfcgfzr = '{MySqlHelper.EscapeString(yfcgfzr)}'";

                // Same line columns as GetDeliveryLevel32, plus the not-yet-converted anti-join
                // used by the other endpoints in this region.
                string sqlSelect = $@"
                    SELECT S.lcbh, S.djbh, S1.xh, S5.wlbm AS wlbmCode, S1.wlmc, S1.sqsl,
                           S1.gys, S1.cncgfzr, S1.yfcgfzr, S1.ywzt,
                           DATE_FORMAT(S1.dhrq, '%Y-%m-%d') AS dhrq,
                           S1.yfjhjfrq,
                           DATEDIFF(S1.yfjhjfrq, CURDATE()) AS dayDiff
                    FROM formtable_main_23 S
                    JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN formtable_main_39_dt1 S2 ON S.djbh = S2.cgsqdjbh AND S1.wlbmcjd = S2.wlbm
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    WHERE YEAR(S.sqrq) = YEAR(CURDATE()) AND S.lcbh LIKE 'YFCGSQ%'
                      AND S4.yfxm = '{MySqlHelper.EscapeString(yfxm)}'
                      AND S2.id IS NULL
                      AND {dayCond} AND {fzrCond}
                    ORDER BY S1.yfjhjfrq, S.lcbh, S1.xh";

                DataTable dtResult = mySqlUtils.ExecQuery(sqlSelect);

                var list = new List<Dictionary<string, object>>();
                foreach (DataRow row in dtResult.Rows)
                {
                    list.Add(new Dictionary<string, object>
                    {
                        ["lcbh"] = row["lcbh"].ToStringEx(),
                        ["djbh"] = row["djbh"].ToStringEx(),
                        ["xh"] = row["xh"].ToStringEx(),
                        ["wlbmCode"] = row["wlbmCode"].ToStringEx(),
                        ["wlmc"] = row["wlmc"].ToStringEx(),
                        ["sqsl"] = row["sqsl"].ToStringEx(),
                        ["gys"] = row["gys"].ToStringEx(),
                        ["cncgfzr"] = row["cncgfzr"].ToStringEx(),
                        ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["ywzt"] = row["ywzt"].ToStringEx(),
                        ["dhrq"] = row["dhrq"].ToStringEx(),
                        ["yfjhjfrq"] = row["yfjhjfrq"].ToStringEx(),
                        ["dayDiff"] = row["dayDiff"].ToStringEx()
                    });
                }

                return Ok(new { success = true, data = list, yfxm = yfxm, range = range, yfcgfzr = yfcgfzr });
            }
            catch (Exception ex)
            {
                Logger.Error("获取未转单四级看板异常:", ex);
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                mySqlUtils.Dispose();
            }
        }
        #endregion

        #region 3号看板 - 需求单位采购申请单延迟率

        /// <summary>
        /// 通过存储过程按采购申请单号构建首次下单日期映射
        /// 关联键: djbh(采购申请单号)
        /// 每个键保留第一条下单日期
        /// </summary>
        private static Dictionary<string, DateTime> BuildPoDateMapBySp(List<string> djbhList)
        {
            // Null or empty input returns an empty map without any database call.
            var map = new Dictionary<string, DateTime>();
            if (djbhList == null || djbhList.Count == 0) return map;

            // The list is sent to SQL Server as a table-valued parameter, whose single string
            // column must match the shape of dbo.Utf8DjbhList. Empty entries are dropped;
            // duplicates are passed through as they are.
            DataTable dtInput = new DataTable();
            dtInput.Columns.Add("djbh", typeof(string));
            foreach (string djbh in djbhList)
            {
                if (!string.IsNullOrEmpty(djbh))
                    dtInput.Rows.Add(djbh);
            }
            // If every entry was empty, nothing is sent.
            if (dtInput.Rows.Count == 0) return map;

            SqlParameter p = new SqlParameter("@DjbhList", SqlDbType.Structured)
            {
                Value = dtInput,
                TypeName = "dbo.Utf8DjbhList"
            };

            DBHelpe dbHelp = DBHelpe.GetInstance();
            // DBHelpe.GetInstance reaches the SQL Server side, not the OA MySQL connection the
            // endpoints use.
            DataTable dt = dbHelp.ExecuteTable("dbo.SP_GetPoFirstDateByDjbhList", CommandType.StoredProcedure, p);

            foreach (DataRow row in dt.Rows)
            {
                string key = row["djbh"].ToString();
                // Rows without a requisition number or a date are skipped, so those requisitions
                // are absent from the map.
                if (string.IsNullOrEmpty(key)) continue;
                if (row["firstPoDate"] == DBNull.Value) continue;

                DateTime poDate = Convert.ToDateTime(row["firstPoDate"]);
                // Only the first row for each key is kept and later rows for it are ignored, so
                // when a key repeats, the order the procedure returns decides which date wins.
                if (!map.ContainsKey(key)) map[key] = poDate;
            }
            return map;
        }
        /// <summary>
        /// 通过存储过程按采购申请单号构建入库日期映射
        /// 键为 单号_FENTRYID
        /// 取最早的入库日期
        /// </summary>
        private static Dictionary<string, DateTime> BuildReceiveDateMapBySp(List<string> djbhList)
        {
            var map = new Dictionary<string, DateTime>();
            if (djbhList == null || djbhList.Count == 0)
                return map;

            // Same input shaping as BuildPoDateMapBySp: empty numbers are dropped, and if none
            // remain the procedure is not called.
            DataTable dtInput = new DataTable();
            dtInput.Columns.Add("djbh", typeof(string));
            foreach (string djbh in djbhList)
            {
                if (!string.IsNullOrEmpty(djbh))
                    dtInput.Rows.Add(djbh);
            }
            if (dtInput.Rows.Count == 0)
                return map;

            SqlParameter p = new SqlParameter("@DjbhList", SqlDbType.Structured)
            {
                Value = dtInput,
                TypeName = "dbo.Utf8DjbhList"
            };

            DBHelpe dbHelp = DBHelpe.GetInstance();
            DataTable dt = dbHelp.ExecuteTable("dbo.SP_GetReceiveFirstDateByDjbhList", CommandType.StoredProcedure, p);

            foreach (DataRow row in dt.Rows)
            {
                // Rows lacking djbh, FENTRYID or a readable firstReceiveDate are skipped.
                string key = row["djbh"].ToString();
                if (string.IsNullOrEmpty(key))
                    continue;

                if (row["FENTRYID"] == DBNull.Value)
                    continue;
                string fentryId = row["FENTRYID"].ToString();
                if (string.IsNullOrEmpty(fentryId))
                    continue;

                if (row["firstReceiveDate"] == DBNull.Value)
                    continue;

                DateTime receiveDate;
                // The date is parsed from its text with the current culture, so a value that does
                // not parse is dropped instead of throwing.
                if (!DateTime.TryParse(row["firstReceiveDate"].ToString(), out receiveDate))
                    continue;

                // The key joins requisition number and entry id, so djbh "A1" with FENTRYID 5
                // gives "A1_5"; CalcReceiveRisk builds the same shape from djbh and xh.
                string dictKey = key + "_" + fentryId;
                // When one key appears in several rows the earliest date is kept, so receipts on
                // the 3rd and the 1st keep the 1st.
                if (!map.ContainsKey(dictKey))
                    map[dictKey] = receiveDate;
                else if (receiveDate < map[dictKey])
                    map[dictKey] = receiveDate;
            }

            return map;
        }

        /// <summary>
        /// Maps a check type to the DataRow column holding the base date: "promise" uses yfjhjfrq,
        /// and every other value, including "std" and null, uses dhrq.
        /// </summary>
        private static string GetReceiveBaseField(string checkType)
        {
            switch (checkType)
            {
                case "promise":
                    return "yfjhjfrq";
                default:
                    return "dhrq";
            }
        }

        private static bool TryGetReceiveBaseDate(string checkType, DataRow r, out DateTime baseDate, out string baseField)
        {
            // baseField is set before any check, so it is filled even when the method returns
            // false.
            baseDate = DateTime.MinValue;
            baseField = GetReceiveBaseField(checkType);

            // "std" takes dhrq and adds wlbz days. wlbz is optional in the row's table, and a
            // missing, empty or non-integer value adds 0, since int.TryParse leaves 0 on failure.
            // For example, dhrq on the 10th with wlbz 5 gives a base date of the 15th.
            if (checkType == "std")
            {
                string dhrqText = r["dhrq"] == DBNull.Value ? "" : r["dhrq"].ToString();
                if (string.IsNullOrEmpty(dhrqText) || !DateTime.TryParse(dhrqText, out baseDate))
                    return false;

                int wlbz = 0;
                if (r.Table.Columns.Contains("wlbz") && r["wlbz"] != DBNull.Value && !string.IsNullOrEmpty(r["wlbz"].ToString()))
                {
                    int.TryParse(r["wlbz"].ToString(), out wlbz);
                }
                baseDate = baseDate.AddDays(wlbz);
                return true;
            }

            // Other types read the column named by GetReceiveBaseField directly, with no offset; a
            // null, empty or unparsable value returns false.
            string dateText = r[baseField] == DBNull.Value ? "" : r[baseField].ToString();
            if (string.IsNullOrEmpty(dateText) || !DateTime.TryParse(dateText, out baseDate))
                return false;

            return true;
        }

        /// <summary>
        /// 计算采购申请单风险等级
        /// 入库聚合表模式下:
        ///   已入库: dayDiff = 入库日期 - 基准日期
        ///   未入库: 统一返回"超高", dayDiff = 0
        /// </summary>
        private static string CalcReceiveRisk(string checkType, DataRow r, Dictionary<string, DateTime> receiveMap,
            int highThr, int lowThr, out int days, out bool hasReceive, out string baseField)
        {
            // Outputs start at 0 and false so they are defined on every return path.
            days = 0;
            hasReceive = false;

            DateTime baseDate;
            // Returns null when no base date can be read, so the caller gets no risk level for
            // that row.
            if (!TryGetReceiveBaseDate(checkType, r, out baseDate, out baseField))
                return null;

            string djbh = r["djbh"].ToString();
            string xh = r["xh"].ToString();
            // Looks up the map built by BuildReceiveDateMapBySp, so xh must hold the same text as
            // that procedure's FENTRYID for a match.
            string dictKey = djbh + "_" + xh;

            DateTime? receiveDate = null;
            // An empty djbh, a missing key or a stored DateTime.MinValue all count as not
            // received.
            if (!string.IsNullOrEmpty(djbh) && receiveMap.ContainsKey(dictKey) && receiveMap[dictKey] > DateTime.MinValue)
            {
                receiveDate = receiveMap[dictKey];
                hasReceive = true;
            }

            // A line with no receipt is rated 超高 whatever its base date, and days stays 0.
            if (!hasReceive)
                return "超高";

            // Only the date parts are compared, so times of day never shift the count.
            days = (int)(receiveDate.Value.Date - baseDate.Date).TotalDays;

            // Thresholds are exclusive lower bounds: with highThr 7 and lowThr 3, 10 days is 高, 5
            // is 中, and 3, or an early receipt with negative days, is 低.
            if (days > highThr)
                return "高";
            else if (days > lowThr)
                return "中";
            else
                return "低";
        }

        #endregion
    }
}
