// Stands in for the vendor's version-list server that VersionCommand asks for the newest release.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VersionServer
{
    public static class Program
    {
        private const string ListPath = "/api/PluginFile/ElmebexVersionList";

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: VersionServer.exe PORT [DATA_FILE]");
                return 1;
            }

            string dataFile = args.Length > 1
                ? Path.GetFullPath(args[1])
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versions.json");

            string prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context, dataFile);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    TryRespond(context.Response, 500, "text/plain; charset=utf-8", "Internal Server Error");
                }
            }
        }

        private static void Handle(HttpListenerContext context, string dataFile)
        {
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod != "GET" || request.Url.AbsolutePath != ListPath)
            {
                Respond(context.Response, 404, "text/plain; charset=utf-8", "Not Found");
                return;
            }

            JArray releases = ReadReleases(dataFile);
            if (string.Equals(request.QueryString["orderByDate"], "true", StringComparison.OrdinalIgnoreCase))
            {
                releases = new JArray(releases.OrderByDescending(r => ReleaseDate(r)));
            }

            Respond(context.Response, 200, "application/json; charset=utf-8", releases.ToString(Formatting.None));
        }

        private static JArray ReadReleases(string dataFile)
        {
            using (JsonTextReader reader = new JsonTextReader(new StreamReader(dataFile)))
            {
                // Dates stay strings, so they are written back exactly as they are in the file.
                reader.DateParseHandling = DateParseHandling.None;
                return JArray.Load(reader);
            }
        }

        private static DateTime ReleaseDate(JToken release)
        {
            string text = (string)release["releaseDate"];
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static void Respond(HttpListenerResponse response, int status, string contentType, string body)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void TryRespond(HttpListenerResponse response, int status, string contentType, string body)
        {
            try
            {
                Respond(response, status, contentType, body);
            }
            catch
            {
                response.Abort();
            }
        }
    }
}
