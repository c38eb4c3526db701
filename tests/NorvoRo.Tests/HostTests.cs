/*
 * Exercises host endpoints that touch no database: a plain-text health reply, a CORS preflight,
 * one config value and three spreadsheet downloads. Template fetches a download from the Deliver
 * controller and turns it into rows of cell strings through Api.ExcelXmlRows. DayColumns builds
 * the run of day headers that two of the templates are expected to append after their fixed
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>J22, J3 and the Excel templates of J12, J17, J19: jobs that need no database.</summary>
    public class HostTests
    {
        [Fact]
        public void HealthCheckAnswers()
        {
            Assert.Equal("NorvoRo is running.", Api.Get("Differential/Test").ToString());
        }

        [Fact]
        public void CorsPreflightIsAnswered()
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "Auth/Login");
            request.Headers.Add("Origin", "http://x");
            request.Headers.Add("Access-Control-Request-Method", "POST");
            request.Headers.Add("Access-Control-Request-Headers", "content-type");
            var response = Api.Http.SendAsync(request).Result;
            Assert.True(response.IsSuccessStatusCode);
            // Single also fails the test if the header is sent more than once or not at all.
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void MesConfigComesFromWebConfig()
        {
            // If data or autoRefreshSeconds is absent, the indexer or the cast throws, so the test
            // fails rather than compares.
            Assert.Equal(600, (int)Api.Get("Mes/GetConfig")["data"]["autoRefreshSeconds"]);
        }

        static string[][] Template(string action) =>
            Api.ExcelXmlRows(Api.Http.GetByteArrayAsync("Deliver/" + action).Result);

        static IEnumerable<string> DayColumns()
        {
            // Covers two whole calendar months starting on the first of this one, with unpadded
            // month and day numbers, so a 31-day month followed by a 30-day one gives 61 headers.
            var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            for (var d = start; d < start.AddMonths(2); d = d.AddDays(1)) yield return $"{d.Month}月{d.Day}日";
        }

        [Fact]
        public void ScheduleTemplateHasFixedAndDayColumns()
        {
            var rows = Template("DownloadScheduleTemplate");
            var expected = new[] { "产品编码", "BOM版本", "产品类型", "工厂", "区域", "国家", "状态" }.Concat(DayColumns());
            Assert.Equal(expected, rows[0]);
            // Only the number of rows after the header is checked, not their content.
            Assert.Equal(4, rows.Length);
        }

        [Fact]
        public void BatchArrivalTemplateHasMaterialAndDayColumns()
        {
            var rows = Template("DownloadBatchArrivalTemplate");
            Assert.Equal(new[] { "子项物料编码" }.Concat(DayColumns()), rows[0]);
        }

        [Fact]
        public void ProductionDeliveryTemplateHasFourColumnsAndSample()
        {
            var rows = Template("DownloadProductionDeliveryTemplate");
            Assert.Equal(new[] { "物料编号", "物料名称", "线边仓库存数", "日期" }, rows[0]);
            Assert.Equal("100401001", rows[1][0]);
            Assert.Equal("100", rows[1][2]);
        }
    }
}
