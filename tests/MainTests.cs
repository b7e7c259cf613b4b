using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Wox.Plugin.Weather.Tests
{
    // Runs against the web services' stand-in that ./test.sh starts (http_proxy). The tests share
    // one class, so they run one at a time: one of them changes the default proxy.
    public class MainTests
    {
        private static List<Result> Search(string search)
        {
            Main main = new Main();
            main.Init(new PluginInitContext());
            return main.Query(new Query { Search = search });
        }

        [Fact]
        public void TypedCityGivesCurrentWeatherThenFiveDaysWithMappedIcons()
        {
            List<Result> rows = Search("广州");

            // Six rows means one row for the current weather, followed by five daily rows.
            Assert.Equal(6, rows.Count);
            Assert.Equal("广州, 实时: 18℃, 多云", rows[0].Title);
            Assert.Equal("湿度: 65%, 风速: 9km/h", rows[0].SubTitle);
            Assert.Equal("薄雾, 23-15℃", rows[1].Title);
            // DayOfWeek numbers Sunday as 0, so Sunday picks 日 and Saturday picks 六; the date is
            // written in the current culture's short format.
            string today = string.Format("今天, 周{0}, {1}", "日一二三四五六"[(int)DateTime.Today.DayOfWeek], DateTime.Today.ToShortDateString());
            Assert.Equal(today, rows[1].SubTitle);
            Assert.StartsWith("明天, ", rows[2].SubTitle);
            // 151 (night) shows its day icon, 500 maps to 501, and the unmapped 399 to 999.
            Assert.Equal("Images\\weatherpic\\101.png", rows[0].IcoPath);
            Assert.Equal("Images\\weatherpic\\501.png", rows[1].IcoPath);
            Assert.Equal("Images\\weatherpic\\999.png", rows[3].IcoPath);

            // CodeBase: xunit runs a shadow copy, without the plug-in's other files.
            string pluginFolder = Path.GetDirectoryName(new Uri(typeof(Main).Assembly.CodeBase).LocalPath);
            foreach (Result row in rows)
            {
                // IcoPath uses backslashes, so they are swapped for the local separator before the
                // file is looked up.
                Assert.True(File.Exists(Path.Combine(pluginFolder, row.IcoPath.Replace('\\', Path.DirectorySeparatorChar))), row.IcoPath);
            }
        }

        [Fact]
        public void EmptySearchGivesTheCityFromIpGeolocation()
        {
            List<Result> rows = Search("");

            Assert.Equal(6, rows.Count);
            Assert.Equal("上海, 实时: 9℃, 阴", rows[0].Title);
        }

        [Fact]
        public void UnknownCityGivesOneFailureRow()
        {
            Result row = Assert.Single(Search("火星"));

            Assert.Equal("无法获取 火星 的天气信息", row.Title);
            Assert.Equal("Images\\logo.png", row.IcoPath);
        }

        [Fact]
        public void UnreachableServicesFallBackToBeijingAndFail()
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            try
            {
                // With the proxy pointed at port 1 on loopback, both lookups fail, and the failure
                // row is expected to name the fallback city 北京.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
                Result row = Assert.Single(Search(""));

                Assert.Equal("无法获取 北京 的天气信息", row.Title);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void LogRecordsRequestUrlsWithTheKeyMasked()
        {
            string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wox", "Logs", "Weather.Plugin.log");
            // Reading starts at this offset, so lines logged by earlier runs can't satisfy the
            // asserts; a missing log counts as empty.
            long start = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            Search("广州");

            string log;
            using (FileStream stream = File.OpenRead(logFile))
            {
                stream.Position = start;
                log = new StreamReader(stream).ReadToEnd();
            }
            Assert.Contains("/geo/v2/city/lookup?location=%E5%B9%BF%E5%B7%9E&key=***", log);
            Assert.Contains("/v7/weather/now?location=101280101&key=***", log);
            Assert.Contains("/v7/weather/7d?location=101280101&key=***", log);
            // The negative lookahead matches any key= that is not followed by three asterisks,
            // which is any key left unmasked.
            Assert.DoesNotMatch(new Regex(@"key=(?!\*\*\*)"), log);
        }
    }
}
