using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvoRo.Tests
{
    /// <summary>Calls the running program (./start.sh) over HTTP, as the browser pages do.</summary>
    public static class Api
    {
        public static readonly HttpClient Http = new HttpClient
        {
            BaseAddress = new System.Uri("http://127.0.0.1:8080/api/"),
            Timeout = System.TimeSpan.FromMinutes(5)
        };

        public static JToken Get(string path) => JToken.Parse(Http.GetStringAsync(path).Result);

        public static JToken Post(string path, object body) => Send(path, new StringContent(
            body is string s ? s : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"));

        public static JToken Send(string path, HttpContent content)
        {
            var response = Http.PostAsync(path, content).Result;
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>An Excel 2003 XML workbook with the given rows, all cells text.</summary>
        public static byte[] ExcelXml(params string[][] rows) => Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"S\"><Table>"
            + string.Concat(rows.Select(r => "<Row>" + string.Concat(r.Select(c => $"<Cell><Data ss:Type=\"String\">{c}</Data></Cell>")) + "</Row>"))
            + "</Table></Worksheet></Workbook>");

        /// <summary>The one element of a JSON list whose key has the given value.</summary>
        public static JToken Row(JToken list, string key, string value) => list.Single(x => (string)x[key] == value);

        /// <summary>Rows of the first sheet of an Excel 2003 XML workbook, as cell texts.</summary>
        public static string[][] ExcelXmlRows(byte[] bytes)
        {
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            var doc = XDocument.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            return doc.Descendants(ss + "Row")
                .Select(r => r.Elements(ss + "Cell").Select(c => (string)c.Element(ss + "Data") ?? "").ToArray())
                .ToArray();
        }
    }
}
