/*
 * Turns a Wox query into weather results. Query picks a city from the typed text, from IP
 * geolocation, or from a fixed default, then calls GetWeatherData. GetWeatherData resolves the
 * city to a location ID through GetLocationId, requests current conditions and a seven-day
 * forecast, and fills WeatherData and ForecastData objects. Query then formats these as one
 * current-weather result plus up to five forecast results. Every network call goes through
 * MakeHttpRequest, and the helpers log failures and return null instead of throwing, so Query only
 * has to test for null. All logging is appended to one file under the user's application-data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Wox.Plugin;

namespace Wox.Plugin.Weather
{
    /// <summary>
    /// The plugin's only state is the stored context, and each query runs its HTTP requests
    /// synchronously before returning.
    /// </summary>
    public class Main : IPlugin
    {
        /// <summary>
        /// Appended as the key parameter to the city-lookup, current-weather and forecast URLs.
        /// MakeHttpRequest and GetWeatherData replace its text with *** before a URL is logged.
        /// </summary>
        private const string API_KEY = "YOUR_API_KEY";
        /// <summary>
        /// Host used by all three weather-service endpoints built below.
        /// </summary>
        private const string API_HOST = "weather-api.example"; // 和风天气API域名

        private PluginInitContext _context;

        /// <summary>
        /// Keeps the context and writes a startup line to the log file.
        /// </summary>
        public void Init(PluginInitContext context)
        {
            _context = context;
            LogInfo("Weather Plugin initialized with built-in API key");
        }

        /// <summary>
        /// Always returns at least one result, because the success, null-data and exception paths
        /// each add one.
        /// </summary>
        public List<Result> Query(Query query)
        {
            List<Result> results = new List<Result>();

            try
            {
                // 如果没有输入搜索文本，尝试通过IP获取当前城市
                string cityName;
                // A null or empty search means the user has typed only the action keyword, so the
                // city comes from the caller's IP address.
                if (string.IsNullOrEmpty(query.Search))
                {
                    // GetCityFromIP returns null on any failure, which the check below turns into
                    // the default city.
                    cityName = GetCityFromIP();
                    if (string.IsNullOrEmpty(cityName))
                    {
                        cityName = "北京"; // IP定位失败时的默认城市
                        LogInfo("IP定位失败，使用默认城市：北京");
                    }
                    else
                    {
                        LogInfo(string.Format("通过IP定位获取到城市：{0}", cityName));
                    }
                }
                else
                {
                    // The typed text is used unchanged and becomes URL-safe later through
                    // Uri.EscapeDataString in GetLocationId.
                    cityName = query.Search;
                }
                LogInfo(string.Format("Weather query started for city: {0}", cityName));

                // Null here stands for a failure at any stage: lookup, HTTP, JSON shape, or a
                // non-"200" API code.
                WeatherData weatherData = GetWeatherData(cityName);

                if (weatherData != null)
                {
                    LogInfo(string.Format("Weather data retrieved successfully for {0}: {1}℃, {2}", cityName, weatherData.Temperature, weatherData.Description));

                    // 当前天气
                    results.Add(new Result
                    {
                        Title = string.Format("{0}, 实时: {1}℃, {2}", weatherData.City, weatherData.Temperature, weatherData.Description),
                        SubTitle = string.Format("湿度: {0}%, 风速: {1}km/h", weatherData.Humidity, weatherData.WindSpeed),
                        IcoPath = string.Format("Images\\weatherpic\\{0}.png", weatherData.IconCode),
                        Action = (ActionContext e) => false
                    });

                    // 预报天气
                    foreach (ForecastData forecast in weatherData.Forecasts)
                    {
                        // The prefix is non-empty only for today, tomorrow and the day after, so
                        // later days show just the weekday and date.
                        string dayPrefix = GetDayPrefix(forecast.Date);
                        // The title puts the maximum first, for example "小雨, 28-19℃". The subtitle
                        // joins the prefix, the weekday and the short date.
                        results.Add(new Result
                        {
                            Title = string.Format("{0}, {1}-{2}℃", forecast.Description, forecast.MaxTemp, forecast.MinTemp),
                            SubTitle = string.Format("{0}{1}, {2}", dayPrefix, GetWeekDay(forecast.Date.DayOfWeek), forecast.Date.ToShortDateString()),
                            IcoPath = string.Format("Images\\weatherpic\\{0}.png", forecast.IconCode),
                            Action = (ActionContext e) => false
                        });
                    }
                }
                else
                {
                    // The message suggests checking the city name because a failed location lookup
                    // is the most direct way to reach this branch.
                    LogError(string.Format("Failed to retrieve weather data for city: {0}", cityName));
                    results.Add(new Result
                    {
                        Title = string.Format("无法获取 {0} 的天气信息", cityName),
                        SubTitle = "请检查城市名称是否正确，或稍后重试",
                        IcoPath = "Images\\logo.png",
                        Action = (ActionContext e) => false
                    });
                }
            }
            catch (Exception ex)
            {
                // 记录异常并显示默认结果
                LogError(string.Format("Exception in Query method: {0}", ex.Message));
                // Anything thrown while the results are built ends here, and the user gets a
                // single hint result.
                results.Add(new Result
                {
                    Title = "请输入城市名称或者拼音",
                    SubTitle = "API调用失败，请稍后重试",
                    IcoPath = "Images\\logo.png",
                    Action = (ActionContext e) => false
                });
            }

            return results;
        }

        /// <summary>
        /// Makes three requests in a fixed order: the city lookup, then current weather, then the
        /// forecast. The last two need the location ID from the first. Returns null on any failure.
        /// </summary>
        private WeatherData GetWeatherData(string cityName)
        {
            try
            {
                LogInfo(string.Format("Getting location ID for city: {0}", cityName));

                // 首先获取城市的Location ID
                string locationId = GetLocationId(cityName, API_KEY);
                // Without an ID neither weather URL can be built, so the method stops before
                // sending the other two requests.
                if (string.IsNullOrEmpty(locationId))
                {
                    LogError(string.Format("Failed to get location ID for city: {0}", cityName));
                    return null; // 无法获取城市ID
                }

                LogInfo(string.Format("Location ID found: {0} for city: {1}", locationId, cityName));

                // 获取当前天气
                string currentUrl = string.Format("https://{0}/v7/weather/now?location={1}&key={2}", API_HOST, locationId, API_KEY);
                LogInfo(string.Format("Requesting current weather from: {0}", currentUrl.Replace(API_KEY, "***")));
                // Both weather requests are sent before either response is checked, so a failed
                // current request still costs one forecast request.
                string currentResponse = MakeHttpRequest(currentUrl);

                // 获取7天预报
                string forecastUrl = string.Format("https://{0}/v7/weather/7d?location={1}&key={2}", API_HOST, locationId, API_KEY);
                LogInfo(string.Format("Requesting forecast from: {0}", forecastUrl.Replace(API_KEY, "***")));
                string forecastResponse = MakeHttpRequest(forecastUrl);

                // Both bodies are needed, because WeatherData always carries current conditions
                // together with forecasts.
                if (!string.IsNullOrEmpty(currentResponse) && !string.IsNullOrEmpty(forecastResponse))
                {
                    // The JSON checks below look only at the first non-whitespace character, to
                    // catch HTML or plain-text error pages early. A malformed body still makes
                    // JObject.Parse throw, and the outer catch turns that into null.
                    LogInfo(string.Format("API responses received - Current: {0} chars, Forecast: {1} chars", currentResponse.Length, forecastResponse.Length));

                    // 检查响应内容是否为有效JSON
                    if (!currentResponse.TrimStart().StartsWith("{") && !currentResponse.TrimStart().StartsWith("["))
                    {
                        LogError(string.Format("Current weather response is not valid JSON. First 200 chars: {0}",
                            currentResponse.Length > 200 ? currentResponse.Substring(0, 200) : currentResponse));
                        return null;
                    }

                    if (!forecastResponse.TrimStart().StartsWith("{") && !forecastResponse.TrimStart().StartsWith("["))
                    {
                        LogError(string.Format("Forecast response is not valid JSON. First 200 chars: {0}",
                            forecastResponse.Length > 200 ? forecastResponse.Substring(0, 200) : forecastResponse));
                        return null;
                    }

                    // 解析当前天气数据
                    var currentObj = JObject.Parse(currentResponse);
                    var forecastObj = JObject.Parse(forecastResponse);

                    // 检查API响应状态
                    string currentCode = (string)currentObj["code"];
                    string forecastCode = (string)forecastObj["code"];

                    LogInfo(string.Format("API response codes - Current: {0}, Forecast: {1}", currentCode, forecastCode));

                    // The API reports its status in the body's "code" field as a string, so an
                    // HTTP 200 with an error code inside still fails here.
                    if (currentCode != "200" || forecastCode != "200")
                    {
                        LogError(string.Format("API returned error codes - Current: {0}, Forecast: {1}", currentCode, forecastCode));
                        return null;
                    }

                    var currentWeather = currentObj["now"];
                    var forecastList = forecastObj["daily"];

                    // Each field is an explicit JToken conversion. A missing or non-numeric field
                    // throws, and the catch below turns that into a null result.
                    WeatherData result = new WeatherData
                    {
                        City = cityName,
                        Temperature = (int)currentWeather["temp"],
                        Description = (string)currentWeather["text"],
                        Humidity = (int)currentWeather["humidity"],
                        WindSpeed = (int)currentWeather["windSpeed"],
                        IconCode = GetHeFengIconCode((string)currentWeather["icon"])
                    };

                    // 解析7天预报（取前5天）
                    foreach (var day in forecastList.Take(5))
                    {
                        // Take(5) keeps the first five of the seven days, or fewer if the "daily"
                        // array is shorter. DateTime.Parse reads the date string in the current
                        // culture.
                        ForecastData forecast = new ForecastData
                        {
                            Date = DateTime.Parse((string)day["fxDate"]),
                            MaxTemp = (int)day["tempMax"],
                            MinTemp = (int)day["tempMin"],
                            Description = (string)day["textDay"],
                            IconCode = GetHeFengIconCode((string)day["iconDay"])
                        };
                        result.Forecasts.Add(forecast);
                    }

                    return result;
                }
                // Reached when either weather request returned null or empty text, for example
                // after a timeout.
                LogError("Empty response received from weather API");
            }
            catch (Exception ex)
            {
                // 记录异常信息
                LogError(string.Format("Exception in GetWeatherData: {0}", ex.Message));
            }

            // Shared exit for the empty-response and exception paths.
            return null;
        }

        /// <summary>
        /// Returns the ID of the first lookup match, or null on an empty body, non-JSON text, a
        /// non-"200" code, no matches, or any exception.
        /// </summary>
        private string GetLocationId(string cityName, string apiKey)
        {
            try
            {
                // The city name is escaped so spaces and non-ASCII characters survive in the query
                // string: "New York" becomes "New%20York", and Chinese names become
                // percent-encoded UTF-8.
                string url = string.Format("https://{0}/geo/v2/city/lookup?location={1}&key={2}", API_HOST, Uri.EscapeDataString(cityName), apiKey);
                LogInfo(string.Format("Requesting location ID from: {0}", url.Replace(apiKey, "***")));
                string response = MakeHttpRequest(url);

                if (!string.IsNullOrEmpty(response))
                {
                    LogInfo(string.Format("Location search response: {0} chars", response.Length));

                    // 记录响应内容的前100个字符用于调试
                    string responsePreview = response.Length > 100 ? response.Substring(0, 100) + "..." : response;
                    LogInfo(string.Format("Response preview: {0}", responsePreview));

                    // 检查响应是否为有效的JSON
                    if (!response.TrimStart().StartsWith("{") && !response.TrimStart().StartsWith("["))
                    {
                        LogError(string.Format("Response does not appear to be JSON. First 200 chars: {0}",
                            response.Length > 200 ? response.Substring(0, 200) : response));
                        return null;
                    }

                    var obj = JObject.Parse(response);
                    string code = (string)obj["code"];
                    LogInfo(string.Format("Location search response code: {0}", code));

                    // HasValues is false for an empty "location" array, so a lookup with zero
                    // matches is rejected. With several matches only the first one's ID is used.
                    if (code == "200" && obj["location"] != null && obj["location"].HasValues)
                    {
                        string locationId = (string)obj["location"][0]["id"];
                        LogInfo(string.Format("Location ID found: {0}", locationId));
                        return locationId;
                    }
                    LogError(string.Format("Location search failed - Code: {0}, HasLocation: {1}", code, (obj["location"] != null && obj["location"].HasValues)));
                }
                else
                {
                    LogError("Empty response from location search API");
                }
            }
            catch (Exception ex)
            {
                LogError(string.Format("Exception in GetLocationId: {0}", ex.Message));
            }

            return null;
        }

        /// <summary>
        /// Asks an IP geolocation service for the caller's location. The request asks for Chinese
        /// names, so a located city comes back in the same language as the default city.
        /// </summary>
        private string GetCityFromIP()
        {
            try
            {
                LogInfo("开始通过IP获取城市位置");

                // 使用免费的IP定位API
                string url = "http://ip-api.com/json/?lang=zh-CN&fields=status,message,country,regionName,city";
                LogInfo(string.Format("请求IP定位API: {0}", url));

                string response = MakeHttpRequest(url);
                if (!string.IsNullOrEmpty(response))
                {
                    LogInfo(string.Format("IP定位API响应: {0} chars", response.Length));

                    var obj = JObject.Parse(response);
                    string status = (string)obj["status"];

                    // Only "success" yields a name. The city field is preferred, and the region is
                    // used as a coarser fallback when the city is empty.
                    if (status == "success")
                    {
                        string country = (string)obj["country"];
                        string regionName = (string)obj["regionName"];
                        string city = (string)obj["city"];

                        LogInfo(string.Format("IP定位成功 - 国家: {0}, 省份: {1}, 城市: {2}", country, regionName, city));

                        // 优先返回城市信息，如果没有城市则返回省份
                        if (!string.IsNullOrEmpty(city))
                        {
                            return city;
                        }
                        else if (!string.IsNullOrEmpty(regionName))
                        {
                            return regionName;
                        }
                        else
                        {
                            LogError("IP定位成功但未获取到有效的城市或省份信息");
                            return null;
                        }
                    }
                    else
                    {
                        // The service's own message is logged to explain the failure status.
                        string message = (string)obj["message"];
                        LogError(string.Format("IP定位失败 - Status: {0}, Message: {1}", status, message));
                    }
                }
                else
                {
                    LogError("IP定位API返回空响应");
                }
            }
            catch (Exception ex)
            {
                LogError(string.Format("IP定位异常: {0}", ex.Message));
            }

            return null;
        }

        /// <summary>
        /// Sends a GET and returns the decoded body. It returns null after any failure, including
        /// timeouts, DNS errors and non-success HTTP statuses, which GetResponse raises as
        /// WebException.
        /// </summary>
        private string MakeHttpRequest(string url)
        {
            try
            {
                LogInfo(string.Format("Making HTTP request to: {0}", url.Replace(API_KEY, "***")));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // The timeout is in milliseconds, so each of the up to four requests in one query
                // can wait 10 seconds.
                request.Timeout = 10000;
                request.UserAgent = "Wox Weather Plugin/1.2.0";
                request.Accept = "application/json, text/plain, */*";
                // Compressed bodies are advertised here, and AutomaticDecompression below makes
                // the stream arrive already decompressed.
                request.Headers.Add("Accept-Encoding", "gzip, deflate");
                request.Headers.Add("Accept-Language", "zh-CN,zh;q=0.9,en;q=0.8");

                // 支持GZIP压缩
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    LogInfo(string.Format("HTTP response received - Status: {0}, ContentLength: {1}, ContentEncoding: {2}, ContentType: {3}",
                        response.StatusCode, response.ContentLength, response.ContentEncoding, response.ContentType));

                    using (Stream stream = response.GetResponseStream())
                    {
                        // 尝试从响应头获取编码，如果没有则使用UTF-8
                        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                        // A charset from the Content-Type header takes priority. An unknown
                        // charset name makes GetEncoding throw, and the catch falls back to UTF-8.
                        if (!string.IsNullOrEmpty(response.CharacterSet))
                        {
                            try
                            {
                                encoding = System.Text.Encoding.GetEncoding(response.CharacterSet);
                                LogInfo(string.Format("Using encoding from response header: {0}", response.CharacterSet));
                            }
                            catch
                            {
                                LogInfo("Failed to parse charset from response, using UTF-8");
                                encoding = System.Text.Encoding.UTF8;
                            }
                        }

                        using (StreamReader reader = new StreamReader(stream, encoding))
                        {
                            // The whole body is read into memory, because callers check its first
                            // character and then parse it as JSON.
                            string content = reader.ReadToEnd();
                            LogInfo(string.Format("HTTP response content length: {0} characters", content.Length));

                            // 记录响应内容的前200个字符用于调试
                            string preview = content.Length > 200 ? content.Substring(0, 200) + "..." : content;
                            LogInfo(string.Format("Response content preview: {0}", preview));

                            return content;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The masked URL keeps the key out of the log, and returning null lets each caller
                // log its own context.
                LogError(string.Format("HTTP request failed for URL {0}: {1}", url.Replace(API_KEY, "***"), ex.Message));
            }

            return null;
        }

        /// <summary>
        /// Maps the API's icon code to the name of a file in Images\weatherpic. The night codes
        /// reuse the matching day icons.
        /// </summary>
        private string GetHeFengIconCode(string heFengIcon)
        {
            // 和风天气图标码映射到Wox插件支持的图标码
            var iconMapping = new Dictionary<string, string>
            {
                {"100", "100"}, // 晴
                {"150", "100"}, // 晴-夜
                {"101", "101"}, // 多云
                {"102", "102"}, // 少云
                {"103", "103"}, // 晴间多云
                {"151", "101"}, // 多云-夜
                {"152", "102"}, // 少云-夜
                {"153", "103"}, // 晴间多云-夜
                {"104", "104"}, // 阴
                {"300", "300"}, // 阵雨
                {"301", "301"}, // 强阵雨
                {"302", "302"}, // 雷阵雨
                {"303", "303"}, // 强雷阵雨
                {"304", "304"}, // 雷阵雨伴有冰雹
                {"305", "305"}, // 小雨
                {"306", "306"}, // 中雨
                {"307", "307"}, // 大雨
                {"308", "308"}, // 极端降雨
                {"309", "309"}, // 毛毛雨/细雨
                {"310", "310"}, // 暴雨
                {"400", "400"}, // 小雪
                {"401", "401"}, // 中雪
                {"402", "402"}, // 大雪
                {"403", "403"}, // 暴雪
                {"404", "404"}, // 雨夹雪
                {"500", "501"}  // 薄雾
            };

            // Unlisted codes fall back to "999", so "500" gives "501.png" and an unmapped code
            // gives "999.png". A null code makes ContainsKey throw, which GetWeatherData's catch
            // turns into a null result.
            return iconMapping.ContainsKey(heFengIcon) ? iconMapping[heFengIcon] : "999";
        }

        /// <summary>
        /// Compares calendar dates only. For example, a forecast dated one day after DateTime.Today
        /// gets "明天, ".
        /// </summary>
        private string GetDayPrefix(DateTime date)
        {
            if (date.Date == DateTime.Today) return "今天, ";
            if (date.Date == DateTime.Today.AddDays(1)) return "明天, ";
            if (date.Date == DateTime.Today.AddDays(2)) return "后天, ";
            return "";
        }

        private string GetWeekDay(DayOfWeek dayOfWeek)
        {
            // The array is ordered from Sunday because DayOfWeek.Sunday is 0, so Wednesday (3)
            // gives "周三".
            string[] weekDays = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            return weekDays[(int)dayOfWeek];
        }

        // 简单的文件日志记录方法
        private void LogInfo(string message)
        {
            // Both log methods swallow every exception, so a logging failure never interrupts a
            // query.
            try
            {
                WriteLog("INFO", message);
            }
            catch
            {
                // 忽略日志记录异常
            }
        }

        private void LogError(string message)
        {
            try
            {
                WriteLog("ERROR", message);
            }
            catch
            {
                // 忽略日志记录异常
            }
        }

        /// <summary>
        /// Each call rebuilds the path, creates the folder if needed, and appends one line:
        /// "[yyyy-MM-dd HH:mm:ss] [LEVEL] Weather Plugin: message".
        /// </summary>
        private void WriteLog(string level, string message)
        {
            try
            {
                // The folder is Wox\Logs inside the roaming application-data directory of the
                // current user.
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wox", "Logs");
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                string logFile = Path.Combine(logDir, "Weather.Plugin.log");
                string logEntry = string.Format("[{0}] [{1}] {2}: {3}{4}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    level,
                    "Weather Plugin",
                    message,
                    Environment.NewLine);

                // AppendAllText creates the file if it is missing, and it opens and closes the
                // file on every entry.
                File.AppendAllText(logFile, logEntry);
            }
            catch
            {
                // 忽略日志记录异常
            }
        }
    }

    /// <summary>
    /// Holds the current conditions plus the forecast days that Query turns into results. The
    /// values are the integers and strings read from the API response.
    /// </summary>
    public class WeatherData
    {
        public string City { get; set; }
        public int Temperature { get; set; }
        public string Description { get; set; }
        public int Humidity { get; set; }
        public int WindSpeed { get; set; }
        public string IconCode { get; set; }
        public List<ForecastData> Forecasts { get; set; }

        public WeatherData()
        {
            // Starting with an empty list lets GetWeatherData add days without a null check, and
            // lets Query loop over the forecasts even when none were added.
            Forecasts = new List<ForecastData>();
        }
    }

    /// <summary>
    /// One forecast day. Query uses Date for both the relative prefix and the weekday, and IconCode
    /// names the image file.
    /// </summary>
    public class ForecastData
    {
        public DateTime Date { get; set; }
        public int MaxTemp { get; set; }
        public int MinTemp { get; set; }
        public string Description { get; set; }
        public string IconCode { get; set; }
    }
}
