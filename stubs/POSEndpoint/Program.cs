// Stand-in for the POS endpoint that POSLambdaUrl names, which can't be had on these machines. It
// takes what BusinessService posts to /sync and /ping, checks the token header, and keeps what it
// accepted in a data folder: one JSON file for each PK and SK, and one line for each ping.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace POSGatewayService.Stubs.POSEndpoint
{
    static class Program
    {
        #region entry

        /// <summary>
        /// Usage: POSEndpoint.exe URL HEADER TOKEN DATAFOLDER
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: POSEndpoint.exe URL HEADER TOKEN DATAFOLDER");
                return 1;
            }

            var baseUri = new Uri(args[0].TrimEnd('/') + "/");
            string headerName = args[1];
            string token = args[2];
            string dataFolder = args[3];
            Directory.CreateDirectory(dataFolder);

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUri.ToString());
            listener.Start();
            Console.WriteLine($"Listening on {baseUri}, data in {dataFolder}");

            while (true)
            {
                var context = listener.GetContext();
                int status;
                string reply;
                try
                {
                    status = Handle(context.Request, baseUri, headerName, token, dataFolder, out reply);
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = ex.Message;
                }

                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Checks and keeps one request. Returns the status to answer with.
        /// </summary>
        private static int Handle(HttpListenerRequest request, Uri baseUri, string headerName, string token, string dataFolder, out string reply)
        {
            if (request.Headers[headerName] != token)
            {
                reply = $"Missing or wrong token in header {headerName}";
                return 401;
            }

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            string path = request.Url.AbsolutePath;
            if (path == baseUri.AbsolutePath + "sync")
            {
                JObject entity;
                try
                {
                    entity = Parse(body);
                }
                catch (Exception ex)
                {
                    reply = "Body is not a JSON object: " + ex.Message;
                    return 400;
                }

                string pk = (string)entity["PK"];
                string sk = (string)entity["SK"];
                if (String.IsNullOrEmpty(pk) || String.IsNullOrEmpty(sk))
                {
                    reply = "Body has no PK or no SK";
                    return 400;
                }

                // Escaping keeps '/' and '#' out of the name; '+' is escaped too, so it parts PK and SK.
                string fileName = Uri.EscapeDataString(pk) + "+" + Uri.EscapeDataString(sk) + ".json";
                File.WriteAllText(Path.Combine(dataFolder, fileName), entity.ToString());
                Console.WriteLine($"/sync {pk} {sk}");
            }
            else if (path == baseUri.AbsolutePath + "ping")
            {
                var ping = Parse(body);
                File.AppendAllText(Path.Combine(dataFolder, "pings.jsonl"), ping.ToString(Formatting.None) + Environment.NewLine);
                Console.WriteLine($"/ping {ping["ClientId"]} {ping["PingTime"]}");
            }
            else
            {
                reply = "Not found: " + path;
                return 404;
            }

            reply = "OK";
            return 200;
        }

        /// <summary>
        /// Parses a JSON object and keeps its dates as the text that was sent.
        /// </summary>
        private static JObject Parse(string body)
        {
            using (var reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        #endregion
    }
}
