/*
 * Runs the built service under mono-service in a folder of its own, with a generated config, an
 * event-log folder and one export waiting, then stops it with SIGTERM. Lines that the stub's
 * SetServiceStatus writes to standard error are gathered in order into _states. The tests check
 * the endpoint's traffic, the Temp folder, the logged messages and that sequence of states.
 * Dispose kills the process if a test ends before Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace POSGatewayService.Tests
{
    /// <summary>
    /// The built service run as mono-service runs it here, in the control manager's place, with
    /// stubs/advapi32.c standing in for SetServiceStatus.
    /// </summary>
    public class ServiceHostTests : IDisposable
    {
        /// <summary>
        /// The working folder, where the service keeps its Temp and eventlog folders.
        /// </summary>
        private readonly string _folder = TestServer.NewFolder();
        /// <summary>
        /// Filled on the standard-error reader thread, hence the lock when adding.
        /// </summary>
        private readonly List<string> _states = new List<string>();
        private Process _service;

        [Fact]
        public void ServiceStartsSendsPingsAndStops()
        {
            using (var server = new TestServer())
            {
                // HealthCheckDelayInSeconds is 1 in the config, so pings come every second.
                Start(server, scanDelayInMinutes: 1);
                var sync = Assert.Single(server.WaitFor("/sync", 1));
                Assert.True(server.WaitFor("/ping", 2).Count >= 2);
                Stop();

                Assert.Equal(41, (int)sync.Body["TransNumber"]);
                Assert.Empty(Directory.GetFiles(Path.Combine(_folder, "Temp")));
                // Expects the full service life cycle as reported to SetServiceStatus.
                Assert.Equal(new[] { "SERVICE_START_PENDING", "SERVICE_RUNNING", "SERVICE_STOP_PENDING", "SERVICE_STOPPED" }, _states);
            }
        }

        [Fact]
        public void ScanDelayBelowOneMinuteIsAConfigError()
        {
            using (var server = new TestServer())
            {
                Start(server, scanDelayInMinutes: 0);
                // Mono writes each event-log entry as a .log file somewhere under this folder, so
                // all of them are read together.
                Func<string> logged = () => String.Concat(Directory.GetFiles(Path.Combine(_folder, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
                TestServer.WaitUntil(() => logged().Contains("Scan delay cannot be less than 1 minute"));
                Stop();

                Assert.Contains("Error occured during config reading", logged());
                // A bad delay is expected to be logged as a config error only, with the service
                // never reaching running.
                Assert.DoesNotContain("Business logic error", logged());
                Assert.DoesNotContain("SERVICE_RUNNING", _states);
                // A count of 0 makes WaitFor return at once with what has arrived, which should be
                // nothing.
                Assert.Empty(server.WaitFor("/sync", 0));
            }
        }

        #region helper methods

        /// <summary>
        /// Runs the built service in a folder of its own, with one export waiting in its watched folder.
        /// </summary>
        private void Start(TestServer server, int scanDelayInMinutes)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "eventlog"));
            Directory.CreateDirectory(Path.Combine(_folder, "Exports"));
            File.WriteAllText(Path.Combine(_folder, "Exports", "a.xml"), TestServer.Export("41", "2026-12-01", "host"));
            // The service needs its JSON library and the stub library beside it.
            foreach (var name in new[] { "POSGatewayService.exe", "Newtonsoft.Json.dll", "libadvapi32.so" })
            {
                File.Copy(Path.Combine(TestServer.OutputFolder, name), Path.Combine(_folder, name));
            }
            File.WriteAllText(Path.Combine(_folder, "POSGatewayService.exe.config"), $@"<configuration><appSettings>
  <add key=""WatchingFolderPath"" value=""{Path.Combine(_folder, "Exports")}"" />
  <add key=""LocationId"" value=""{TestServer.LocationId}"" />
  <add key=""ClientKey"" value=""{TestServer.ClientKey}"" />
  <add key=""POSLambdaUrl"" value=""{server.Url}"" />
  <add key=""POSLambdaToken"" value=""{TestServer.Token}"" />
  <add key=""POSLambdaTokenHeaderKey"" value=""{TestServer.HeaderKey}"" />
  <add key=""ScanDelayInMinutes"" value=""{scanDelayInMinutes}"" />
  <add key=""HealthCheckDelayInSeconds"" value=""1"" />
</appSettings></configuration>");

            // --no-daemon keeps the service in this child process, so its Id is the one Stop
            // signals.
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock POSGatewayService.exe")
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(_folder, "eventlog");
            // Lets the loader find libadvapi32.so in the service's folder.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = _folder;
            _service = Process.Start(info);
            _service.ErrorDataReceived += (sender, line) =>
            {
                if (line.Data != null && line.Data.StartsWith("SetServiceStatus: "))
                    lock (_states) _states.Add(line.Data.Substring("SetServiceStatus: ".Length));
            };
            // Reading starts only after the handler is attached, so no status line is missed.
            _service.BeginErrorReadLine();
        }

        /// <summary>
        /// Stops the service as `kill $(cat LOCKFILE)` does.
        /// </summary>
        private void Stop()
        {
            Process.Start("kill", "-TERM " + _service.Id).WaitForExit();
            // Waits at most 30 seconds; a service that is still running is killed by Dispose.
            if (_service.WaitForExit(30000))
            {
                _service.WaitForExit(); // and for the last lines of its standard error
            }
        }

        /// <summary>
        /// Runs after each test, including one that failed before calling Stop.
        /// </summary>
        public void Dispose()
        {
            if (_service != null && !_service.HasExited)
            {
                _service.Kill();
            }
        }

        #endregion
    }
}
