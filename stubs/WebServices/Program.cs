// Stand-in for the two web services that the plug-in calls and that can't be had here: the
// weather API at weather-api.example (city lookup, current weather, 7-day forecast) and the IP
// geolocation service at ip-api.com. It listens as an HTTP proxy on 127.0.0.1, which the plug-in
// reaches through http_proxy: a plain GET for ip-api.com, a CONNECT and then TLS for the weather
// API. The answers come from data.json beside it.
// Usage: WebServices PORT CERT_PEM_FILE
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Threading.Tasks;
using System.Web;

namespace WebServices
{
    public static class Program
    {
        private const string API_HOST = "weather-api.example";

        // Chinese text is sent as UTF-8, as the real services send it.
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
        private static JsonNode _data;
        private static X509Certificate2 _certificate;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            _data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            _certificate = MakeCertificate();

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // The certificate file appears once the proxy listens, so waiting for it is waiting
            // for the proxy.
            File.WriteAllText(args[1] + ".tmp", _certificate.ExportCertificatePem());
            File.Move(args[1] + ".tmp", args[1], true);
            Console.WriteLine(string.Format("Web services stand-in listening on 127.0.0.1:{0}", port));

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        // Self-signed for API_HOST; Mono accepts it only as a CA with the name in its SAN. Each
        // start gets its own subject: cert-sync files certificates by subject, and would drop the
        // new one along with the last start's.
        private static X509Certificate2 MakeCertificate()
        {
            string subject = string.Format("CN={0}, OU={1}", API_HOST, Guid.NewGuid());
            CertificateRequest request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(API_HOST);
            request.CertificateExtensions.Add(names.Build());
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        // One request per connection.
        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string[] request = ReadRequestLine(stream);
                    if (request[0] == "CONNECT" && request[1] == API_HOST + ":443")
                    {
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        using (SslStream tls = new SslStream(stream))
                        {
                            tls.AuthenticateAsServer(_certificate);
                            Uri uri = new Uri("https://" + API_HOST + ReadRequestLine(tls)[1]);
                            Reply(tls, "200 OK", Weather(uri));
                        }
                    }
                    else if (request[0] == "GET" && request[1].StartsWith("http://ip-api.com/json/"))
                    {
                        Reply(stream, "200 OK", Geolocation(((IPEndPoint)client.Client.RemoteEndPoint).Address));
                    }
                    else
                    {
                        Reply(stream, "502 Bad Gateway", new JsonObject { ["message"] = "unknown host" });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(string.Format("Connection failed: {0}", ex.Message));
            }
        }

        private static JsonObject Weather(Uri uri)
        {
            string location = HttpUtility.ParseQueryString(uri.Query)["location"] ?? "";
            JsonArray cities = _data["cities"].AsArray();
            JsonNode city = cities.FirstOrDefault(c => (string)c["id"] == location);
            JsonObject notFound = new JsonObject { ["code"] = "404" };

            switch (uri.AbsolutePath)
            {
                case "/geo/v2/city/lookup":
                    JsonArray matches = new JsonArray(cities
                        .Where(c => string.Equals((string)c["name"], location, StringComparison.OrdinalIgnoreCase)
                            || string.Equals((string)c["pinyin"], location, StringComparison.OrdinalIgnoreCase))
                        .Select(c => (JsonNode)new JsonObject { ["id"] = (string)c["id"], ["name"] = (string)c["name"] })
                        .ToArray());
                    return matches.Count == 0 ? notFound : new JsonObject { ["code"] = "200", ["location"] = matches };
                case "/v7/weather/now":
                    return city == null ? notFound : new JsonObject { ["code"] = "200", ["now"] = city["now"].DeepClone() };
                case "/v7/weather/7d":
                    if (city == null)
                    {
                        return notFound;
                    }
                    // The seven dates count from today.
                    JsonArray daily = new JsonArray();
                    foreach (JsonNode day in city["daily"].AsArray())
                    {
                        JsonObject copy = day.DeepClone().AsObject();
                        copy["fxDate"] = DateTime.Today.AddDays(daily.Count).ToString("yyyy-MM-dd");
                        daily.Add(copy);
                    }
                    return new JsonObject { ["code"] = "200", ["daily"] = daily };
                default:
                    return notFound;
            }
        }

        private static JsonObject Geolocation(IPAddress address)
        {
            foreach (JsonNode entry in _data["addresses"].AsArray())
            {
                if (IPNetwork.Parse((string)entry["range"]).Contains(address))
                {
                    return new JsonObject
                    {
                        ["status"] = "success",
                        ["country"] = (string)entry["country"],
                        ["regionName"] = (string)entry["regionName"],
                        ["city"] = (string)entry["city"]
                    };
                }
            }
            return new JsonObject { ["status"] = "fail", ["message"] = "reserved range" };
        }

        // Reads the request's head and returns its first line split at spaces.
        private static string[] ReadRequestLine(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("connection closed before the request's end");
                }
                head.Append((char)b);
            }
            return head.ToString().Split("\r\n")[0].Split(' ');
        }

        private static void Reply(Stream stream, string status, JsonObject body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body.ToJsonString(_jsonOptions));
            Write(stream, string.Format("HTTP/1.1 {0}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, content.Length));
            stream.Write(content);
            stream.Flush();
        }

        private static void Write(Stream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
        }
    }
}
