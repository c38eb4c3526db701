/*
 * Serves a paged board that follows each detail line of a research purchase application from the
 * request form through to purchase orders and goods receipts. The single GET action builds one
 * list of parameterised filters. It uses that list to count and then page the joined header and
 * detail rows from the OAConnection database. It then collects each row's document key, queries
 * order lines and, from their order numbers, receipt lines through DBHelpe. Both result sets are
 * grouped in memory and matched back to each row by its sequence number xh, then merged with code
 * labels and a day count into one flat dictionary per row.
 */
using NorvoRo.Common;
using log4net;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;

namespace NorvoRo.Controllers
{
    /// <summary>
    /// 研发采购物料全链路看板
    /// </summary>
    public partial class ProcurementController : ApiController
    {
        /// <summary>
        /// 获取采购看板全链路列表
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="pageSize">每页条数</param>
        /// <param name="keyword">关键词(采购申请单号/流程编号/物料名称/物料编码/研发采购负责人)</param>
        /// <param name="status">状态,多个逗号分隔</param>
        /// <param name="risk">风险等级</param>
        /// <param name="project">研发项目</param>
        /// <param name="buyer">负责人</param>
        /// <param name="lcbhNo">流程编号</param>
        /// <param name="sqrxm">申请人</param>
        /// <param name="reqName">申请单主题</param>
        /// <param name="yfxmmc">研发项目名称</param>
        /// <param name="matCode">物料编码</param>
        /// <param name="matName">物料名称</param>
        /// <param name="supplier">供应商</param>
        /// <param name="yfcgfzr">研发采购负责人</param>
        [HttpGet]
        public IHttpActionResult GetProcurementBoardList(int page = 1, int pageSize = 50,
            string keyword = "", string status = "", string risk = "", string project = "", string buyer = "",
            string lcbhNo = "", string sqrxm = "", string reqName = "", string yfxmmc = "", string matCode = "",
            string matName = "", string supplier = "", string yfcgfzr = "")
        {
            // mysql is only opened and disposed here; both MySQL queries run through MySqlHelper on
            // the connection string.
            MySqlUtils mysql = new MySqlUtils();
            // helpe runs both of the later queries against the order and receipt tables, using SQL
            // text built inline rather than parameters.
            DBHelpe helpe = DBHelpe.GetInstance();
            // Everything from the usage call to the last query sits in this try, so any failure
            // ends in the success=false response and still reaches the finally block.
            try
            {
                // Called once per request before any query, so an exception here skips all data
                // loading.
                WmsCommonFunction.UpUserCount("20260903001", "研发采购物料全链路看板");

                // 状态名称映射
                var statusNameMap = new Dictionary<string, string>
                {
                    { "1", "采购订单-转单追踪" },
                    { "2", "供应链-待供应商报价" },
                    { "3", "供应链-待ED审批" },
                    { "4", "供应链-ED驳回，重新议价" },
                    { "5", "供应链-ED已审批" },
                    { "6", "研发-采购申请驳回" },
                    { "7", "研发-采购申请撤回" },
                    { "8", "研发-采购申请取消" },
                    { "9", "研发-量产复用件" }
                };

                // Maps delivery-risk codes to labels; codes "0" and empty are turned into an empty
                // label at assembly before this map is consulted.
                var jfRiskMap = new Dictionary<string, string>
                {
                    { "1", "超高" }, { "2", "高" }, { "3", "中" }, { "4", "低" }, { "5", "已完成" }, { "6", "取消" }
                };

                // Maps delivery-mode codes to labels, with the same "0" and empty handling as the
                // risk map.
                var jfjzMap = new Dictionary<string, string>
                {
                    { "1", "整批交付" }, { "2", "分批交付" }, { "3", "取消" }
                };

                // OA数据库：取项目经理审批时间（节点844）
                string oaConn = System.Configuration.ConfigurationManager.ConnectionStrings["OAConnection"].ConnectionString;
                mysql.ConnectionString = oaConn;
                mysql.GetConnection();

                // 项目经理审批时间子查询（输出列）
                string xmjlspsjExpr = @"(
                    SELECT CONCAT(wrl.operatedate, ' ', wrl.operatetime)
                    FROM workflow_requestlog wrl
                    WHERE wrl.requestid = S.requestId
                      AND wrl.nodeid = '844'
                      AND wrl.operatedate IS NOT NULL
                      AND wrl.logtype IN ('0','2')
                    ORDER BY wrl.operatedate DESC, wrl.operatetime DESC
                    LIMIT 1
                ) AS xmjlspsj";

                // 主查询（从OA取采购单表头+行）
                var strSql = new StringBuilder();
                // 采购申请单表单字段：zxmc=专项名称（近期主题，流程字段，从workflow_requestbase取 REQUESTNAME）
                // 采购订单表单字段：wlbiaozhunLT=物料标准L/T(天), diyilbj=第一轮报价(单价), diyiZje=第一轮总金额,
                //                  dierlbj=第二轮报价(单价), dierZje=第二轮总金额
                // xmjlspsjExpr 从 workflow_requestlog 取 nodeid=844 的审批时间（OA库），单价/总金额从 formtable_main_23_dt1 取
                strSql.Append(@"SELECT
                        S.id AS mainId, S.requestId, S.lcbh, S.djbh,
                        S2.REQUESTNAME AS zxmc,  -- 专项名称（取流程名称）
                        " + xmjlspsjExpr + @",
                        S1.wlbz AS wlbiaozhunLT,  -- 物料标准L/T（天）
                        S1.onebj AS diyilbj,  -- 第一轮报价（单价）
                        S1.onezje AS diyiZje,  -- 第一轮总金额
                        S1.twobj AS dierlbj,  -- 第二轮报价（单价）
                        S1.twozje AS dierZje,  -- 第二轮总金额
                        DATE_FORMAT(S.sqrq, '%Y-%m-%d') AS sqrq,
                        S2.REQUESTNAME AS reqName, S3.lastname AS sqrxm, S4.yfxm AS yfxmmc,
                        S1.id AS dt1Id, S1.xh, S5.wlbm AS wlbmCode, S1.wlmc, S1.wlgg, S1.sqsl, S1.ywzt,
                        S1.jffxdj, S1.jfjz,
                        S1.cncgfzr, S1.yfcgfzr, S1.gys,
                        DATE_FORMAT(S1.cnjhjfrq, '%Y-%m-%d') AS cnjhjfrq,
                        DATE_FORMAT(S1.yfjhjfrq, '%Y-%m-%d') AS yfjhjfrq
                    FROM formtable_main_23 S
                    LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID
                    LEFT JOIN Hrmresource S3 ON S.sqr = S3.ID
                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id
                    LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid
                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id");

                // Every entry is joined with AND, and the same list feeds both the count query and
                // the page query, so the two always filter alike.
                var conditions = new List<string>();
                // Keyed by parameter name, so each filter adds at most one value per name; the
                // dictionary is turned into a parameter array once for each query.
                var sqlParams = new Dictionary<string, object>();
                // Keeps only applications whose date falls in the database server's current
                // calendar year; this and the next condition are always present, so the WHERE
                // clause is never empty.
                conditions.Add("YEAR(S.sqrq) = YEAR(CURDATE())");
                conditions.Add("S.lcbh like 'YFCGSQ%'");
                // One @keyword parameter is reused in five OR'd substring tests, so a keyword
                // matching any of the document number, process number, material name, material
                // code or buyer selects the row.
                if (!string.IsNullOrEmpty(keyword))
                {
                    sqlParams["@keyword"] = keyword;
                    conditions.Add(@"(
                        S.djbh LIKE CONCAT('%', @keyword, '%')
                        OR S.lcbh LIKE CONCAT('%', @keyword, '%')
                        OR S1.wlmc LIKE CONCAT('%', @keyword, '%')
                        OR S5.wlbm LIKE CONCAT('%', @keyword, '%')
                        OR S1.yfcgfzr LIKE CONCAT('%', @keyword, '%')
                    )");
                }
                if (!string.IsNullOrEmpty(status))
                {
                    // Empty pieces are dropped, so "1,,3" becomes ["1","3"].
                    var statusArr = status.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // A single value, or a list that splits into one item, is matched with "="
                    // against that item, so "3," is compared as "3".
                    if (statusArr.Length <= 1)
                    {
                        // When the split yields nothing, for example status ",", the raw text is
                        // bound, so ywzt is compared with ",".
                        sqlParams["@status"] = statusArr.Length == 1 ? statusArr[0] : status;
                        conditions.Add("S1.ywzt = @status");
                    }
                    else
                    {
                        // Each value gets its own numbered name, for example "1,3,5" gives
                        // @status0..@status2 and "S1.ywzt IN (@status0,@status1,@status2)"; only
                        // the names reach the SQL text.
                        var statusNames = new List<string>();
                        for (int i = 0; i < statusArr.Length; i++)
                        {
                            string name = "@status" + i;
                            sqlParams[name] = statusArr[i];
                            statusNames.Add(name);
                        }
                        conditions.Add("S1.ywzt IN (" + string.Join(",", statusNames) + ")");
                    }
                }
                // Risk is an exact code match, unlike the name filters below, which match
                // substrings.
                if (!string.IsNullOrEmpty(risk))
                {
                    sqlParams["@risk"] = risk;
                    conditions.Add("S1.jffxdj = @risk");
                }
                // project needs an exact project name, while yfxmmc matches any part of the same
                // column; when both are given, both must hold.
                if (!string.IsNullOrEmpty(project))
                {
                    sqlParams["@project"] = project;
                    conditions.Add("S4.yfxm = @project");
                }
                // buyer and yfcgfzr test the same column; supplying both requires the column to
                // contain both texts.
                if (!string.IsNullOrEmpty(buyer))
                {
                    sqlParams["@buyer"] = buyer;
                    conditions.Add("S1.yfcgfzr LIKE CONCAT('%', @buyer, '%')");
                }
                // 新增字段条件
                if (!string.IsNullOrEmpty(lcbhNo))
                {
                    sqlParams["@lcbhNo"] = lcbhNo;
                    conditions.Add("S.lcbh LIKE CONCAT('%', @lcbhNo, '%')");
                }
                if (!string.IsNullOrEmpty(sqrxm))
                {
                    sqlParams["@sqrxm"] = sqrxm;
                    conditions.Add("S3.lastname LIKE CONCAT('%', @sqrxm, '%')");
                }
                if (!string.IsNullOrEmpty(reqName))
                {
                    sqlParams["@reqName"] = reqName;
                    conditions.Add("S2.REQUESTNAME LIKE CONCAT('%', @reqName, '%')");
                }
                if (!string.IsNullOrEmpty(yfxmmc))
                {
                    sqlParams["@yfxmmc"] = yfxmmc;
                    conditions.Add("S4.yfxm LIKE CONCAT('%', @yfxmmc, '%')");
                }
                if (!string.IsNullOrEmpty(matCode))
                {
                    sqlParams["@matCode"] = matCode;
                    conditions.Add("S5.wlbm LIKE CONCAT('%', @matCode, '%')");
                }
                if (!string.IsNullOrEmpty(matName))
                {
                    sqlParams["@matName"] = matName;
                    conditions.Add("S1.wlmc LIKE CONCAT('%', @matName, '%')");
                }
                if (!string.IsNullOrEmpty(supplier))
                {
                    sqlParams["@supplier"] = supplier;
                    conditions.Add("S1.gys LIKE CONCAT('%', @supplier, '%')");
                }
                if (!string.IsNullOrEmpty(yfcgfzr))
                {
                    sqlParams["@yfcgfzr"] = yfcgfzr;
                    conditions.Add("S1.yfcgfzr LIKE CONCAT('%', @yfcgfzr, '%')");
                }

                // Uses the same joins as the main query so that conditions on S1 to S5 resolve and
                // the count equals the number of joined rows; a header with no detail lines still
                // counts as one row through the LEFT JOIN.
                var countSql = new StringBuilder("SELECT COUNT(0) AS total\r\n                    FROM formtable_main_23 S\r\n                    LEFT JOIN workflow_requestbase S2 ON S.requestId = S2.REQUESTID\r\n                    LEFT JOIN Hrmresource S3 ON S.sqr = S3.ID\r\n                    LEFT JOIN uf_gxyfxm S4 ON S.yfxm = S4.id\r\n                    LEFT JOIN formtable_main_23_dt1 S1 ON S.id = S1.mainid\r\n                    LEFT JOIN uf_wlbm S5 ON S1.wlbmyf = S5.id");
                countSql.Append(" WHERE " + string.Join(" AND ", conditions));
                // Each query gets a freshly built parameter array from the same dictionary.
                var cntTable = MySql.Data.MySqlClient.MySqlHelper.ExecuteDataset(oaConn, countSql.ToString(), ToMySqlParameters(sqlParams)).Tables[0];
                // An empty result gives a total of 0.
                int total = cntTable.Rows.Count > 0 ? Convert.ToInt32(cntTable.Rows[0]["total"]) : 0;

                // The WHERE clause is added only after the count has been built from the same
                // list.
                strSql.Append(" WHERE " + string.Join(" AND ", conditions));
                // xh is cast to an unsigned number so that lines sort numerically within a
                // document, for example "2" before "10".
                strSql.Append(" ORDER BY S.sqrq DESC, S.djbh DESC, CAST(S1.xh AS UNSIGNED) ASC");
                // The offset is (page - 1) * pageSize, so page 3 with pageSize 50 gives LIMIT
                // 100,50.
                strSql.Append(string.Format(" LIMIT {0},{1}", (page - 1) * pageSize, pageSize));

                // dt holds at most pageSize rows; only these rows are looked up in the order and
                // receipt tables.
                var dt = MySql.Data.MySqlClient.MySqlHelper.ExecuteDataset(oaConn, strSql.ToString(), ToMySqlParameters(sqlParams)).Tables[0];

                // 从NC批量查采购订单和采购入库
                var djbhList = new List<string>();
                // djbh 是 string，ToStringEx 取值；空的用 lcbh 作 fallback
                foreach (DataRow row in dt.Rows)
                {
                    // The key rule here (djbh, else lcbh) must stay identical to the one used at
                    // assembly, or the poMap lookups will miss.
                    string djbhVal = row["djbh"].ToStringEx();
                    string lcbhVal = row["lcbh"].ToStringEx();
                    string key = !string.IsNullOrEmpty(djbhVal) ? djbhVal : lcbhVal;
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Rows where both fields are empty contribute no key and later get empty
                        // order and receipt fields.
                        djbhList.Add(key);
                    }
                }
                // Rows sharing a document yield one key, so each key produces a single LIKE test
                // below.
                djbhList = djbhList.Distinct().ToList();

                // 查采购订单：使用行项目字段 SRCBILLNO（LIKE支持多值），若存在 djbh 则匹配；否则匹配 lcbh
                // 按匹配值分组，返回所有对应的 PO 行
                // 查询结果：Dictionary<matchValue, List<PO 行 {poBillNo, poDate, poEntryId, poMaterialId, qty}>>
                var poMap = new Dictionary<string, List<Dictionary<string, object>>>();
                if (djbhList.Count > 0)
                {
                    // Builds an OR of substring tests, with single quotes doubled, for example
                    // keys A1 and B2 give "POE.FSRCBILLNO LIKE '%A1%' OR POE.FSRCBILLNO LIKE
                    // '%B2%'".
                    string poCondition = string.Join(" OR ", djbhList.Select(d => "POE.FSRCBILLNO LIKE '%" + d.Replace("'", "''") + "%'"));
                    string poSql = @"
                        SELECT
                            PO.FBILLNO, CONVERT(VARCHAR(10), PO.FDATE, 23) AS FDATE,
                            POE.FENTRYID, POE.FSRCBILLNO, POE.FMATERIALID, POE.FQTY
                        FROM T_PUR_POORDER PO
                        INNER JOIN T_PUR_POORDERENTRY POE ON PO.FINTERID = POE.FINTERID
                        WHERE (" + poCondition + @")
                          AND ISNULL(PO.FDELETED, 0) = 0
                          AND ISNULL(POE.FDELETED, 0) = 0
                          AND PO.FSTATUS = 40";
                    // Returns only order lines whose header has FSTATUS 40 and where neither the
                    // header nor the line is flagged deleted.
                    var poDt = helpe.ExecuteTable(poSql);
                    // 构建 djbhSet 用于内存分组搜索（避免循环中再次 LIKE）
                    var djbhSet = new HashSet<string>(djbhList);
                    // The LIKE filter is broad, so each returned line is checked again here
                    // against the exact keys.
                    foreach (DataRow poRow in poDt.Rows)
                    {
                        string srcBillNoText = poRow["FSRCBILLNO"].ToStringEx();
                        // FSRCBILLNO 是无序逗号分隔，需在内存中分割后匹配
                        var srcBillNoParts = srcBillNoText.Split(new[] { ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // One order line may list several keys in FSRCBILLNO and is then added
                        // under each key it names.
                        foreach (var rawId in srcBillNoParts)
                        {
                            // Trimming removes any leftover spaces around a piece of the split
                            // text.
                            string trimmedId = rawId.Trim();
                            // Drops pieces that only contain a key, for example key "A1" is found
                            // by LIKE in "A10,B2", but neither "A10" nor "B2" is in the set.
                            if (!djbhSet.Contains(trimmedId)) continue;
                            // Creates the list the first time a key is seen; keys without any
                            // order line never appear in poMap.
                            if (!poMap.ContainsKey(trimmedId)) poMap[trimmedId] = new List<Dictionary<string, object>>();
                            poMap[trimmedId].Add(new Dictionary<string, object>
                            {
                                ["poBillNo"] = poRow["FBILLNO"].ToStringEx(),
                                ["poDate"] = poRow["FDATE"].ToStringEx(),
                                ["poEntryId"] = poRow["FENTRYID"].ToStringEx(),
                                ["poMaterialId"] = poRow["FMATERIALID"].ToStringEx(),
                                ["poQty"] = Convert.ToDecimal(poRow["FQTY"] ?? 0)
                            });
                        }
                    }
                }

                // 查采购入库（按 PO 单号匹配 FORDERBILLNO）
                // 收集所有关联的 PO 单号
                var allPoBillNos = new HashSet<string>();
                // Collects order numbers across all keys; the HashSet drops repeats when one order
                // serves several keys.
                foreach (var list in poMap.Values)
                    foreach (var item in list)
                    {
                        string bn = item["poBillNo"].ToStringEx();
                        if (!string.IsNullOrEmpty(bn)) allPoBillNos.Add(bn);
                    }
                var rnMap = new Dictionary<string, List<Dictionary<string, object>>>();
                // Skipped when no order matched, which also keeps the IN list from being empty.
                if (allPoBillNos.Count > 0)
                {
                    // Quotes each order number and doubles embedded quotes, for example PO1 and
                    // PO2 give 'PO1','PO2'.
                    string rnInList = "'" + string.Join("','", allPoBillNos.Select(p => p.Replace("'", "''"))) + "'";
                    string rnSql = @"
                        SELECT
                            RN.FBILLNO, CONVERT(VARCHAR(10), RN.FDATE, 23) AS FDATE,
                            RNE.FORDERBILLNO, RNE.FENTRYID, RNE.FMATERIALID, RNE.FBASEUNITQTY
                        FROM T_PUR_RECEIVE RN
                        INNER JOIN T_PUR_RECEIVEENTRY RNE ON RN.FINTERID = RNE.FINTERID
                        WHERE RNE.FORDERBILLNO IN (" + rnInList + @")
                          AND ISNULL(RN.FDELETED, 0) = 0
                          AND ISNULL(RNE.FDELETED, 0) = 0
                          AND RN.FSTATUS = 40";
                    // Receipt lines are filtered the same way as orders: FSTATUS 40 and not
                    // flagged deleted.
                    var rnDt = helpe.ExecuteTable(rnSql);
                    // Groups receipt lines by the order number they reference, so lookups at
                    // assembly go by order number.
                    foreach (DataRow rnRow in rnDt.Rows)
                    {
                        string rnOrderBillNo = rnRow["FORDERBILLNO"].ToStringEx();
                        if (!rnMap.ContainsKey(rnOrderBillNo)) rnMap[rnOrderBillNo] = new List<Dictionary<string, object>>();
                        rnMap[rnOrderBillNo].Add(new Dictionary<string, object>
                        {
                            ["rnBillNo"] = rnRow["FBILLNO"].ToStringEx(),
                            ["rnDate"] = rnRow["FDATE"].ToStringEx(),
                            ["rnEntryId"] = rnRow["FENTRYID"].ToStringEx(),
                            ["rnMaterialId"] = rnRow["FMATERIALID"].ToStringEx(),
                            ["rnQty"] = Convert.ToDecimal(rnRow["FBASEUNITQTY"] ?? 0)
                        });
                    }
                }

                // 组装结果
                var dataList = new List<Dictionary<string, object>>();
                // One output entry is built for each page row, in the page's sort order.
                foreach (DataRow row in dt.Rows)
                {
                    string djbhVal = row["djbh"].ToStringEx();
                    string lcbhVal = row["lcbh"].ToStringEx();
                    // xh is VARCHAR, must use ToStringEx not Convert.ToInt32
                    string xh = row["xh"].ToStringEx();
                    // Uses the same djbh-then-lcbh fallback as the key collection, so the poMap
                    // lookup hits.
                    string matchKey = !string.IsNullOrEmpty(djbhVal) ? djbhVal : lcbhVal;
                    // A missing key gives an empty list, which leads to empty number and date
                    // texts and totals of 0.
                    var poList = poMap.ContainsKey(matchKey) ? poMap[matchKey] : new List<Dictionary<string, object>>();
                    // 每行转单：只取与当前行对应的PO行（匹配 poEntryId 字符串）
                    var rowPoList = poList.Where(p => p["poEntryId"].ToStringEx() == xh).ToList();
                    // Only the order lines whose FENTRYID text equals xh are used, so xh "2" keeps
                    // entry "2" but not "02".
                    var poBillNos = rowPoList.Select(p => p["poBillNo"].ToStringEx()).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
                    // poDates 用于日期字符串拼接
                    var poDates = rowPoList.Select(p => p["poDate"].ToStringEx()).Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
                    // Sums the quantities of the matched order lines; the result is 0 when none
                    // matched.
                    decimal poTotalQty = rowPoList.Sum(p => Convert.ToDecimal(p["poQty"]));

                    // 当前行的采购入库：通过 poBillNos 匹配（PO 单号在 rnMap 中）
                    var rowRnList = new List<Dictionary<string, object>>();
                    // Gathers receipt lines for every distinct order number linked to this row,
                    // before the entry filter below.
                    foreach (var poBill in poBillNos)
                    {
                        if (rnMap.ContainsKey(poBill))
                        {
                            rowRnList.AddRange(rnMap[poBill]);
                        }
                    }
                    // 按行号进一步过滤
                    var rowRnListFiltered = rowRnList.Where(r => r["rnEntryId"].ToStringEx() == xh).ToList();
                    // Receipt lines are also kept only when their entry id text equals xh, and
                    // their numbers, dates and quantities are reduced the same way as for orders.
                    var rnBillNos = rowRnListFiltered.Select(r => r["rnBillNo"].ToStringEx()).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
                    // rnDates 用于日期字符串拼接
                    var rnDates = rowRnListFiltered.Select(r => r["rnDate"].ToStringEx()).Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
                    // Sums the filtered receipt quantities, which is 0 when nothing matched.
                    decimal rnTotalQty = rowRnListFiltered.Sum(r => Convert.ToDecimal(r["rnQty"]));

                    // 天数：xmjlspsj = 项目经理审批时间（OA节点844）到本行关联 PO 订单日期最小值（无则取当前日期）
                    string zdcq = "";
                    // xmjlspsj is the latest log time of node 844 with logtype 0 or 2; when no
                    // such log exists the subquery returns NULL, parsing fails, and zdcq stays
                    // empty.
                    if (DateTime.TryParse(row["xmjlspsj"].ToStringEx(), out var xmjlspsjDate))
                    {
                        // The dates come back as yyyy-mm-dd text, so ordering the strings puts the
                        // earliest date first.
                        var minPoDateStr = poDates.OrderBy(x => x).FirstOrDefault();
                        DateTime minPoDate;
                        // With no order date, or one that does not parse, the count runs up to
                        // today.
                        if (string.IsNullOrEmpty(minPoDateStr) || !DateTime.TryParse(minPoDateStr, out minPoDate))
                        {
                            minPoDate = DateTime.Now;
                        }
                        // Time of day is dropped before subtracting, so an approval ten calendar
                        // days before the earliest order date gives "10", and an order dated
                        // before the approval gives a negative number.
                        zdcq = ((int)(minPoDate.Date - xmjlspsjDate.Date).TotalDays).ToString();
                    }

                    // Codes found in a map get their label and unknown codes echo the raw value;
                    // multi-value order and receipt fields are comma-joined texts.
                    dataList.Add(new Dictionary<string, object>
                    {
                        // 主表
                        ["id"] = row["dt1Id"].ToStringEx(),       // 明细表主键（dt1.id），用于前端列识别
                        ["requestId"] = row["requestId"].ToStringEx(), ["mainId"] = row["mainId"].ToStringEx(),
                        ["lcbh"] = lcbhVal, ["djbh"] = djbhVal,
                        ["sqrq"] = row["sqrq"].ToStringEx(), ["reqName"] = row["reqName"].ToStringEx(),
                        ["sqrxm"] = row["sqrxm"].ToStringEx(), ["yfxmmc"] = row["yfxmmc"].ToStringEx(),
                        // 明细行
                        ["xh"] = xh,
                        ["wlbmCode"] = row["wlbmCode"].ToStringEx(),
                        ["wlmc"] = row["wlmc"].ToStringEx(), ["wlgg"] = row["wlgg"].ToStringEx(),
                        ["sqsl"] = row["sqsl"].ToStringEx(), ["ywzt"] = row["ywzt"].ToStringEx(),
                        ["ywztName"] = statusNameMap.ContainsKey(row["ywzt"].ToStringEx())
                            ? statusNameMap[row["ywzt"].ToStringEx()] : row["ywzt"].ToStringEx(),
                        ["jffxdj"] = row["jffxdj"].ToStringEx(),
                        ["jffxdjName"] = row["jffxdj"].ToStringEx() == "0" || row["jffxdj"].ToStringEx() == ""
                            ? "" : jfRiskMap.ContainsKey(row["jffxdj"].ToStringEx()) ? jfRiskMap[row["jffxdj"].ToStringEx()] : row["jffxdj"].ToStringEx(),
                        ["jfjz"] = row["jfjz"].ToStringEx(),
                        ["jfjzName"] = row["jfjz"].ToStringEx() == "0" || row["jfjz"].ToStringEx() == ""
                            ? "" : jfjzMap.ContainsKey(row["jfjz"].ToStringEx()) ? jfjzMap[row["jfjz"].ToStringEx()] : row["jfjz"].ToStringEx(),
                        ["cncgfzr"] = row["cncgfzr"].ToStringEx(), ["yfcgfzr"] = row["yfcgfzr"].ToStringEx(),
                        ["gys"] = row["gys"].ToStringEx(),
                        ["cnjhjfrq"] = FormatPlanDate(row["cnjhjfrq"].ToStringEx()),
                        ["yfjhjfrq"] = FormatPlanDate(row["yfjhjfrq"].ToStringEx()),
                        ["zxmc"] = row["zxmc"].ToStringEx(),             // 专项名称（流程名称）
                        ["xmjlspsj"] = row["xmjlspsj"].ToStringEx(),     // 项目经理审批时间（仅展示）
                        ["wlbiaozhunLT"] = row["wlbiaozhunLT"].ToStringEx(), // 物料标准L/T
                        ["diyilbj"] = row["diyilbj"].ToStringEx(),       // 第一轮报价
                        ["diyiZje"] = row["diyiZje"].ToStringEx(),       // 第一轮总金额
                        ["dierlbj"] = row["dierlbj"].ToStringEx(),       // 第二轮报价
                        ["dierZje"] = row["dierZje"].ToStringEx(),       // 第二轮总金额
                        // 采购订单（按 djbh 或 lcbh + 行序匹配）
                        ["poBillNos"] = string.Join(",", poBillNos),
                        ["poDates"] = string.Join(",", poDates),
                        ["poTotalQty"] = poTotalQty,
                        // 采购入库
                        ["rnBillNos"] = string.Join(",", rnBillNos),
                        ["rnDates"] = string.Join(",", rnDates),
                        ["rnTotalQty"] = rnTotalQty,
                        // 天数
                        ["zdcq"] = zdcq
                    });
                }

                // total counts every matching joined row, while rows holds only the current page.
                return Ok(new { success = true, rows = dataList, total, page, pageSize });
            }
            catch (Exception ex)
            {
                // The exception is logged with its details before the response is built.
                Logger.Error("获取采购看板全链路列表异常:", ex);
                // Failures are still returned through Ok, so callers must check success rather
                // than the HTTP status.
                return Ok(new { success = false, message = ex.Message });
            }
            finally
            {
                // Runs on both the success and the error path.
                mysql.Dispose();
            }
        }

        /// <summary>
        /// Builds a new parameter array on each call, with one MySqlParameter per dictionary entry,
        /// named by its key.
        /// </summary>
        private static MySqlParameter[] ToMySqlParameters(Dictionary<string, object> values)
        {
            return values.Select(kv => new MySqlParameter(kv.Key, kv.Value)).ToArray();
        }

        /// <summary>
        /// Prepares text for use inside a single-quoted MySQL literal, for example a'b\c becomes
        /// a''b\\c.
        /// </summary>
        private static string EscapeMySqlLiteral(string value)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(value)) return value;
            // Backslashes are doubled first, so the backslashes added by this method are never
            // doubled again.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
