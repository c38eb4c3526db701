/*
 * Turns uploaded spreadsheet bytes into lists of string rows, and turns a DataTable into a
 * downloadable Excel 2003 XML workbook. ReadRows sends .xlsx files, or input with no name,
 * straight to the zip reader. Anything else goes to ReadXlsXmlRows, which looks at the leading
 * bytes: zip files go to ReadXlsxRows, OLE2 files go to ReadXlsBinaryRows, and the rest is parsed
 * as SpreadsheetML. Each reader keeps the header as row 0 and returns text, but row width differs:
 * the XML reader pads to the widest row, the binary reader uses the table's column count, and the
 * zip reader sizes each row by its last cell.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace NorvoRo.Common
{
    /// <summary>
    /// Excel 文件处理工具（用于导入导出）
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// 从上传的文件字节流中读取所有行（第一行为表头）
        /// 支持 .xls（Excel 2003 XML 格式，带UTF-8 BOM）
        /// </summary>
        public static System.Collections.Generic.List<string[]> ReadRows(byte[] fileBytes, string fileName)
        {
            // 根据文件扩展名判断格式
            if (string.IsNullOrEmpty(fileName) || fileName.ToLower().EndsWith(".xlsx"))
                return ReadXlsxRows(fileBytes);

            // .xls 格式（字节自动识别）
            return ReadXlsXmlRows(fileBytes);
        }

        /// <summary>
        /// 读取 .xls（Excel 2003 XML 格式）文件
        /// 自动识别真XML格式、OOXML格式和真二进制格式
        /// </summary>
        public static System.Collections.Generic.List<string[]> ReadXlsXmlRows(byte[] fileBytes)
        {
            // 最小文件头检测
            if (fileBytes == null || fileBytes.Length < 8)
                throw new InvalidDataException("文件内容无效");

            // OOXML 格式（PK zip头（0x50 0x4B））
            if (fileBytes[0] == 0x50 && fileBytes[1] == 0x4B)
                return ReadXlsxRows(fileBytes);

            // OLE2 格式（真Excel二进制，D0 CF 11 E0）
            if (fileBytes[0] == 0xD0 && fileBytes[1] == 0xCF &&
                fileBytes[2] == 0x11 && fileBytes[3] == 0xE0)
                return ReadXlsBinaryRows(fileBytes);

            // 真xml格式处理（Excel 2003 XML）
            var rows = new System.Collections.Generic.List<string[]>();

            var doc = new XmlDocument();
            // With no resolver, DTDs or external resources referenced by the uploaded XML are not
            // fetched during loading.
            doc.XmlResolver = null;

            using (var msXml = new MemoryStream(fileBytes))
            {
                // Input that is not well-formed XML fails here with an XmlException; the UTF-8 BOM
                // that ExportXlsXml writes is recognised by the loader.
                doc.Load(msXml);
            }

            var ns = new XmlNamespaceManager(doc.NameTable);
            // The ss prefix is local to these queries and binds the SpreadsheetML namespace,
            // whatever prefix the file itself uses for it.
            ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");

            // The descendant query collects rows from every worksheet in document order, so a
            // workbook with several sheets yields one concatenated list.
            var rowNodes = doc.SelectNodes("//ss:Row", ns);

            // 先计算最大列数
            int maxCols = 0;
            if (rowNodes != null)
            {
                foreach (XmlNode rowNode in rowNodes)
                {
                    var cellNodes = rowNode.SelectNodes("ss:Cell", ns);
                    if (cellNodes == null) continue;
                    // colIdx holds the 1-based column of the last cell seen, and cells after an
                    // explicit ss:Index continue from it. For example, cells written as plain,
                    // Index=4, plain land in columns 1, 4 and 5, so this row needs 5 columns.
                    int colIdx = 0;
                    foreach (XmlNode cellNode in cellNodes)
                    {
                        // The attribute is looked up by its qualified name, so it is found only
                        // when it is written with the ss prefix; a non-numeric value makes
                        // int.Parse throw a FormatException.
                        var idxAttr = cellNode.Attributes?["ss:Index"]?.Value;
                        var cellIndex = !string.IsNullOrEmpty(idxAttr) ? int.Parse(idxAttr) : colIdx + 1;
                        colIdx = cellIndex;
                    }
                    // maxCols ends as the largest 1-based column reached by any row, and stays 0
                    // when there are no rows or cells.
                    if (colIdx > maxCols) maxCols = colIdx;
                }
            }

            // This second pass repeats the first pass's index arithmetic to place the values, so
            // the two loops must stay in step.
            if (rowNodes != null)
            {
                foreach (XmlNode rowNode in rowNodes)
                {
                    var cellNodes = rowNode.SelectNodes("ss:Cell", ns);
                    var values = new System.Collections.Generic.List<string>();

                    int colIndex = 0;
                    if (cellNodes != null)
                    {
                        foreach (XmlNode cellNode in cellNodes)
                        {
                            // 支持 Index 属性（跳过空单元格）
                            var indexAttr = cellNode.Attributes?["ss:Index"]?.Value;
                            // An index that is not beyond the current count adds no padding, so
                            // the value is simply appended after what is already there.
                            var cellIndex = !string.IsNullOrEmpty(indexAttr) ? int.Parse(indexAttr) : colIndex + 1;

                            // 中间空单元格以空字符串填充（保持列对齐）
                            while (values.Count < cellIndex - 1)
                                values.Add("");

                            // A cell without a Data child contributes an empty string; InnerText
                            // flattens any markup nested inside Data into plain text.
                            var dataNode = cellNode.SelectSingleNode("ss:Data", ns);
                            values.Add(dataNode?.InnerText ?? "");
                            colIndex = cellIndex;
                        }
                    }

                    // 补齐尾列（尾部空单元格）
                    while (values.Count < maxCols)
                        values.Add("");

                    // Every row is now exactly maxCols long, header row included; with the example
                    // above, each row has 5 entries.
                    rows.Add(values.ToArray());
                }
            }

            return rows;
        }

        /// <summary>
        /// 读取 OLE2 二进制 .xls 文件（真Excel 2003二进制格式）
        /// 使用 Spire.XLS ExportDataTable（最可靠的二进制读取方式）
        /// </summary>
        public static System.Collections.Generic.List<string[]> ReadXlsBinaryRows(byte[] fileBytes)
        {
            var rows = new System.Collections.Generic.List<string[]>();

            using (var ms = new MemoryStream(fileBytes))
            using (var workbook = new Spire.Xls.Workbook())
            {
                workbook.LoadFromStream(ms);

                if (workbook.Worksheets.Count == 0)
                    return rows;

                // Only the first worksheet is read; any other sheets are ignored.
                var sheet = workbook.Worksheets[0];

                // ExportDataTable 将整张sheet读为DataTable（首行不作列名，保留为第0行）
                var dt = sheet.ExportDataTable(sheet.AllocatedRange, false);

                if (dt != null)
                {
                    for (int r = 0; r < dt.Rows.Count; r++)
                    {
                        // Each row is sized to the table's full column count, so short rows come
                        // back padded, and every cell passes through CellValueToString instead of
                        // being kept as a raw object.
                        var rowValues = new string[dt.Columns.Count];
                        for (int c = 0; c < dt.Columns.Count; c++)
                        {
                            rowValues[c] = CellValueToString(dt.Rows[r][c]);
                        }
                        rows.Add(rowValues);
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// DataTable 单元格值 → 字符串（自动去掉 double 尾部 .0）
        /// </summary>
        private static string CellValueToString(object val)
        {
            // Blank cells arrive as DBNull, and both DBNull and null become empty strings.
            if (val == null || val == DBNull.Value)
                return "";

            // Dates keep only the year-month-day part in this fixed pattern; any time of day is
            // dropped.
            if (val is DateTime dt)
                return dt.ToString("yyyy-MM-dd");

            // Whole doubles below 1e15 in magnitude are printed through long, so -12.0 becomes -12
            // with no exponent; the bound keeps the cast within long range.
            if (val is double d)
            {
                // 去掉整数型 double 的小数部分：5464 而非 5464.0
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
                    return ((long)d).ToString();
                // Fractions print with at most 12 decimals and a dot whatever the server culture
                // is, so 0.1 + 0.2 shows as 0.3; NaN and infinities also reach this line.
                return d.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
            }

            if (val is int i)
                return i.ToString();

            if (val is long l)
                return l.ToString();

            if (val is decimal dec)
                return dec.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Booleans use upper-case words instead of the True/False that bool.ToString gives.
            if (val is bool b)
                return b ? "TRUE" : "FALSE";

            // Any other type, strings included, uses its own ToString.
            return val.ToString();
        }

        /// <summary>
        /// 读取 .xlsx 文件（解压 OOXML 后解析第一个工作表）
        /// </summary>
        public static System.Collections.Generic.List<string[]> ReadXlsxRows(byte[] fileBytes)
        {
            var rows = new System.Collections.Generic.List<string[]>();
            // Only the shared-string part and one worksheet part are read, and styles are never
            // consulted, so formatted numbers and dates come back as their raw stored values.
            using (var ms = new MemoryStream(fileBytes))
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                // 建立共享字符串索引
                var sharedStrings = new System.Collections.Generic.Dictionary<int, string>();
                // The shared-string part is optional; without it, cells of type s resolve to empty
                // strings.
                var sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
                if (sharedEntry != null)
                {
                    using (var stream = sharedEntry.Open())
                    {
                        var doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(stream);
                        var ns = new XmlNamespaceManager(doc.NameTable);
                        ns.AddNamespace("a", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                        var siNodes = doc.SelectNodes("//a:si", ns);
                        // Keys are the zero-based position of each si element, which is the number
                        // a cell of type s stores in its v.
                        int idx = 0;
                        if (siNodes != null)
                        {
                            foreach (XmlNode si in siNodes)
                            {
                                var sb = new System.Text.StringBuilder();
                                // A rich-text string split into several runs, each with its own t,
                                // is joined back into one string.
                                var tNodes = si.SelectNodes(".//a:t", ns);
                                if (tNodes != null)
                                {
                                    foreach (XmlNode t in tNodes) sb.Append(t.InnerText);
                                }
                                sharedStrings[idx++] = sb.ToString();
                            }
                        }
                    }
                }

                // 找到第一个工作表
                var wsEntry = zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/sheet"));
                // The sheet is chosen by archive entry order and name prefix; workbook.xml is not
                // read, so the tab order plays no part. A package with no worksheet part gives an
                // empty list.
                if (wsEntry == null) return rows;

                using (var stream = wsEntry.Open())
                {
                    var doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(stream);
                    var ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("a", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                    // Only row elements present in the XML are returned, and their r attribute is
                    // ignored, so rows missing from the file are not filled in.
                    var rowNodes = doc.SelectNodes("//a:row", ns);
                    if (rowNodes != null)
                    {
                        foreach (XmlNode rowNode in rowNodes)
                        {
                            var cells = rowNode.SelectNodes("a:c", ns);
                            // The dictionary keeps columns sorted for the copy into the array
                            // below; a repeated column reference overwrites the earlier value.
                            var rowCells = new System.Collections.Generic.SortedDictionary<int, string>();
                            int lastCol = -1;
                            if (cells != null)
                            {
                                foreach (XmlNode cell in cells)
                                {
                                    var refAttr = cell.Attributes?["r"]?.Value ?? "";
                                    var type = cell.Attributes?["t"]?.Value ?? "";
                                    // 无 r 属性的单元格紧跟前一单元格
                                    int colIndex = string.IsNullOrEmpty(refAttr) ? lastCol + 1 : ColRefToIndex(refAttr);
                                    // For example, a cell with r="B2" followed by one with no r
                                    // gives columns 1 and 2.
                                    lastCol = colIndex;
                                    var vNode = cell.SelectSingleNode("a:v", ns);
                                    string val = "";
                                    // A shared-string index that is non-numeric or out of range
                                    // leaves the value empty instead of throwing.
                                    if (type == "s" && vNode != null)
                                    {
                                        int sharedIdx;
                                        if (int.TryParse(vNode.InnerText, out sharedIdx) && sharedStrings.ContainsKey(sharedIdx))
                                            val = sharedStrings[sharedIdx];
                                    }
                                    else if (type == "inlineStr")
                                    {
                                        // 内联字符串：文本在 is/t 中
                                        val = cell.SelectSingleNode("a:is", ns)?.InnerText ?? "";
                                    }
                                    else if (vNode != null)
                                    {
                                        // Numbers, booleans (as 0/1), formula results and dates
                                        // come through as the literal v text; a date cell yields
                                        // its serial number.
                                        val = vNode.InnerText;
                                    }
                                    rowCells[colIndex] = val;
                                }
                            }

                            var maxCol = rowCells.Keys.Count > 0 ? rowCells.Keys.Max() : 0;
                            // The width is this row's last column plus one, so rows can differ in
                            // length and columns with no cell stay null rather than empty. A row
                            // with no cells becomes a one-element array holding null.
                            var rowValues = new string[maxCol + 1];
                            foreach (var kv in rowCells)
                                rowValues[kv.Key] = kv.Value;
                            rows.Add(rowValues);
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// 将列引用字母（如 "A"、"B"、"AA"）转换为从 0 开始的列索引
        /// 例：A/0, B/1, Z/25, AA/26
        /// </summary>
        public static int ColRefToIndex(string refAttr)
        {
            if (string.IsNullOrEmpty(refAttr)) return 0;
            // Digits are stripped, so the row number in a reference such as AB12 is ignored.
            var colRef = new string(refAttr.Where(char.IsLetter).ToArray());
            int result = 0;
            foreach (char c in colRef.ToUpper())
            {
                // This is base 26 with A=1 and no zero digit: AB gives 1*26 + 2 = 28, and the
                // final minus one makes it 27.
                result = result * 26 + (c - 'A' + 1);
            }
            return result - 1; // 0-based
        }

        /// <summary>
        /// 将 DataTable 导出为 Excel 2003 XML 格式（.xls）
        /// </summary>
        public static byte[] ExportXlsXml(System.Data.DataTable dt, string sheetName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            // The default namespace and ss are the same URI, so the unprefixed Row, Cell and Data
            // elements are still matched by ReadXlsXmlRows's ss: queries.
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">");
            // SecurityElement.Escape turns <, >, &, quote and apostrophe into entities, so names
            // and values cannot break the markup.
            sb.AppendLine("<Worksheet ss:Name=\"" + System.Security.SecurityElement.Escape(sheetName) + "\">");
            sb.AppendLine("<Table>");

            // 表头
            sb.Append("<Row>");
            // Header cells follow column order, and data cells below use the same order, so the
            // positions line up.
            foreach (System.Data.DataColumn col in dt.Columns)
                sb.Append("<Cell><Data ss:Type=\"String\">" + System.Security.SecurityElement.Escape(col.ColumnName) + "</Data></Cell>");
            sb.AppendLine("</Row>");

            // 数据行
            foreach (System.Data.DataRow row in dt.Rows)
            {
                sb.Append("<Row>");
                foreach (System.Data.DataColumn col in dt.Columns)
                {
                    // DBNull becomes an empty cell through ToStringEx, and every value, numbers
                    // and dates included, is written as ss:Type String, so Excel shows it as text.
                    var val = row[col.ColumnName]?.ToStringEx() ?? "";
                    sb.Append("<Cell><Data ss:Type=\"String\">" + System.Security.SecurityElement.Escape(val) + "</Data></Cell>");
                }
                sb.AppendLine("</Row>");
            }

            sb.AppendLine("</Table>");
            sb.AppendLine("</Worksheet>");
            sb.AppendLine("</Workbook>");
            // 添加 UTF-8 BOM，确保 Excel 能正确识别编码
            var bom = System.Text.Encoding.UTF8.GetPreamble();
            var content = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            // The result is the BOM followed by the UTF-8 body; passed back through ReadRows with
            // an .xls name, it matches neither the zip nor the OLE2 signature and is parsed as
            // XML.
            return bom.Concat(content).ToArray();
        }

        /// <summary>
        /// 将 byte[] 包装为供客户端下载的结果
        /// </summary>
        public static System.Web.Http.IHttpActionResult DownloadResult(byte[] bytes, string fileName)
        {
            var response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            response.Content = new System.Net.Http.ByteArrayContent(bytes);
            // The content type is the legacy Excel one whatever the bytes hold, and the attachment
            // disposition asks the client to save the file under fileName.
            response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/vnd.ms-excel");
            response.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment") { FileName = fileName };
            return new System.Web.Http.Results.ResponseMessageResult(response);
        }
    }
}
