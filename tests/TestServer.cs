using Newtonsoft.Json.Linq;
using POSGatewayService.Helpers;
using POSGatewayService.Infrastructure;
using POSGatewayService.ServiceModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace POSGatewayService.Tests
{
    /// <summary>
    /// Plays the POS endpoint on a loopback port of its own: keeps each request, then answers with
    /// Status and Reply. Also builds a BusinessService aimed at it, as POSGatewayService.OnStart does.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        #region props

        public const string HeaderKey = "X-Test-Token";
        public const string Token = "test-token";
        public const string ClientKey = "test-client";
        public const int LocationId = 7;

        public string Url { get; }
        public int Status { get; set; } = 200;
        public string Reply { get; set; } = "OK";
        public string LogName { get; private set; }
        /// <summary>
        /// While reset, each request is kept but not answered.
        /// </summary>
        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);
        public static readonly string OutputFolder = Path.GetDirectoryName(typeof(TestServer).Assembly.Location);

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Request> _requests = new List<Request>();

        public class Request
        {
            public string Path;
            public string Token;
            public JObject Body;
        }

        #endregion

        #region ctor

        static TestServer()
        {
            // Mono writes event log entries as files only when told where.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(OutputFolder, "eventlog"));
        }

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(() => Serve());
        }

        #endregion

        #region service side

        /// <summary>
        /// A BusinessService with this server as its endpoint, logging to an event log of its own.
        /// Both timers are long by default, so that each test drives its passes itself.
        /// </summary>
        public BusinessService NewService(string watchedFolder, int scanDelayInMinutes = 60)
        {
            // Only the first eight characters of a log name tell logs apart.
            string source = Guid.NewGuid().ToString("N");
            LogName = source + " Log";
            var host = new global::POSGatewayService.POSGatewayService(new[] { source, LogName });
            var config = new ServiceConfig
            {
                WatchingFolderPath = watchedFolder,
                ScanDelayInMinutes = scanDelayInMinutes,
                HealthCheckDelayInSeconds = 3600,
                LocationId = LocationId,
                ClientKey = ClientKey,
                POSLambdaUrl = Url,
                POSLambdaToken = Token,
                POSLambdaTokenHeaderKey = HeaderKey
            };
            return new BusinessService(config, host.GetServiceInjectables());
        }

        /// <summary>
        /// Messages written to the event log of the last NewService.
        /// </summary>
        public List<string> Logged()
        {
            return new EventLog(LogName).Entries.Cast<EventLogEntry>().Select(e => e.Message).ToList();
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pos-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// A transaction export, marked with the test's own id so that Temp can be searched for it.
        /// </summary>
        public static string Export(string transNumber, string openDate, string id)
        {
            return $"<Transaction><TransNumber>{transNumber}</TransNumber><OpenDate>{openDate}</OpenDate><Till>{id}</Till></Transaction>";
        }

        /// <summary>
        /// The files in Temp that hold the given id.
        /// </summary>
        public static List<string> InTemp(string id)
        {
            return Directory.GetFiles(DirectoryHelper.GetTempFolderPath()).Where(f => File.ReadAllText(f).Contains(id)).ToList();
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }
        }

        #endregion

        #region server side

        /// <summary>
        /// The requests to the path so far, once there are at least count of them or time is up.
        /// </summary>
        public List<Request> WaitFor(string path, int count)
        {
            Func<List<Request>> atPath = () => { lock (_requests) return _requests.Where(r => r.Path == path).ToList(); };
            WaitUntil(() => atPath().Count >= count);
            return atPath();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var request = new Request
                    {
                        Path = context.Request.Url.AbsolutePath,
                        Token = context.Request.Headers[HeaderKey],
                        Body = JObject.Parse(reader.ReadToEnd())
                    };
                    lock (_requests) _requests.Add(request);
                }
                Gate.Wait();

                var reply = System.Text.Encoding.UTF8.GetBytes(Reply);
                context.Response.StatusCode = Status;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            Gate.Set();
            _listener.Close();
        }

        #endregion
    }
}
