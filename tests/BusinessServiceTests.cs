/*
 * Drives BusinessService's backlog scan, folder watcher and health check against a TestServer
 * endpoint and checks what reaches /sync and /ping, what stays in the watched folder and what is
 * left in the shared Temp folder. Every export carries the test's own id in its Till element, so
 * InTemp finds only this test's leftovers. Passes are mostly called directly, since NewService's
 * long default timers keep them from firing on their own unless a test sets scanDelayInMinutes.
 * WaitFor and WaitUntil poll and simply return at their timeout, so the assertions that follow are
 * what catch too few or too many requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace POSGatewayService.Tests
{
    /// <summary>
    /// The service's jobs, each through BusinessService as POSGatewayService.OnStart builds it.
    /// </summary>
    public class BusinessServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own id and its own
        /// watched folder.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");
        private readonly string _watched = TestServer.NewFolder();

        #region backlog scan

        [Fact]
        public void ScanSendsEachExportAndRemovesIt()
        {
            using (var server = new TestServer())
            {
                // Two exports from the same till and a non-XML file, which the scan is expected to
                // leave alone.
                File.WriteAllText(Path.Combine(_watched, "a.xml"), TestServer.Export("00123", "2026-12-01T10:00:00", _id));
                File.WriteAllText(Path.Combine(_watched, "b.xml"), TestServer.Export("00123", "2026-12-02T10:00:00", _id));
                File.WriteAllText(Path.Combine(_watched, "notes.txt"), "not an export");

                server.NewService(_watched).ScanExistedFilesPeriodically();

                var syncs = server.WaitFor("/sync", 2);
                Assert.Equal(2, syncs.Count);
                Assert.All(syncs, sync =>
                {
                    Assert.Equal(TestServer.Token, sync.Token);
                    Assert.Equal("Location#" + TestServer.LocationId, (string)sync.Body["PK"]);
                    // The export's "00123" is expected to arrive as the number 123, with its
                    // leading zeros gone.
                    Assert.Equal(123, (int)sync.Body["TransNumber"]);
                    Assert.Contains(_id, (string)sync.Body["RawsData"]);
                });
                // Expected SK is "TransNumber#123#Date#" plus the short date in the current
                // culture, e.g. "TransNumber#123#Date#12/1/2026" under en-US; it is listed in date
                // order and compared with the SKs sorted as text, which agree because the two keys
                // differ only in the day.
                var expectedKeys = new[] { new DateTime(2026, 12, 1, 10, 0, 0), new DateTime(2026, 12, 2, 10, 0, 0) }
                    .Select(date => "TransNumber#123#Date#" + date.ToShortDateString());
                Assert.Equal(expectedKeys, syncs.Select(sync => (string)sync.Body["SK"]).OrderBy(sk => sk));
                // Both sent exports are gone from the watched folder, and notes.txt is still
                // there.
                Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(_watched).Select(Path.GetFileName));
                Assert.Empty(TestServer.InTemp(_id));
            }
        }

        [Fact]
        public void FailedSyncKeepsTheFileForTheNextPass()
        {
            // The reply carries a fresh Guid so that the logged message can be matched to this
            // test alone.
            using (var server = new TestServer { Status = 500, Reply = "database unavailable " + Guid.NewGuid() })
            {
                File.WriteAllText(Path.Combine(_watched, "good.xml"), TestServer.Export("5", "2026-12-01", _id));
                // An unclosed element, so this export cannot be read as XML.
                File.WriteAllText(Path.Combine(_watched, "broken.xml"), "<Transaction><TransNumber>6" + _id);
                var service = server.NewService(_watched);

                // Both files fail in one pass, so each is tried whichever comes first.
                service.ScanExistedFilesPeriodically();

                // Only the good export reaches the endpoint; the broken one fails before any
                // request.
                Assert.Single(server.WaitFor("/sync", 1));
                var kept = TestServer.InTemp(_id);
                Assert.Equal(2, kept.Count);
                // The broken copy is the one lacking the closing tag, whatever name it got in
                // Temp.
                string broken = kept.Single(f => !File.ReadAllText(f).EndsWith("</Transaction>"));
                var logged = server.Logged();
                Assert.Contains(server.Reply, logged);
                Assert.Contains(logged, m => m.StartsWith("Error occured during fixing xml data for ") && m.Contains(Path.GetFileName(broken)));

                server.Status = 200;
                // With the endpoint now answering 200, the retry is expected to come from the copy
                // kept in Temp.
                service.ScanExistedFilesPeriodically();

                // WaitFor counts every /sync since the server started, so 2 means exactly one new
                // request on this pass.
                Assert.Equal(2, server.WaitFor("/sync", 2).Count);
                Assert.Equal(new[] { broken }, TestServer.InTemp(_id));
                // Removed here because nothing else clears it from the shared Temp folder.
                File.Delete(broken);
            }
        }

        [Fact]
        public void AFailedPassIsLoggedByTheNextOne()
        {
            using (var server = new TestServer())
            {
                // A one-minute delay so that a timed pass follows the one called directly.
                var service = server.NewService(_watched, scanDelayInMinutes: 1);
                string held = Path.Combine(_watched, "held.xml");
                // Held open for writing, so the scan is expected to fail when it tries to take the
                // file.
                using (new FileStream(held, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    Assert.ThrowsAny<IOException>(() => service.ScanExistedFilesPeriodically());

                    // The pass a minute later fails on the same file.
                    TestServer.WaitUntil(() => server.Logged().Count > 0, 90);
                    Assert.Contains(server.Logged(), m => m.Contains("held.xml"));
                }
                // Deleted only after the stream is closed, when the file is free again.
                File.Delete(held);
            }
        }

        [Fact]
        public void ParsingRules()
        {
            using (var server = new TestServer())
            {
                // A non-numeric number and an unreadable date are expected to be sent as 0 and
                // DateTime.MinValue, not refused.
                File.WriteAllText(Path.Combine(_watched, "odd.xml"), TestServer.Export("A12", "not a date", _id));
                // Any root element but Transaction is expected to be refused.
                File.WriteAllText(Path.Combine(_watched, "root.xml"), $"<Sale><TransNumber>1</TransNumber><OpenDate>2026-12-01</OpenDate><Till>{_id}</Till></Sale>");
                // Splices a second TransNumber element into the export, which is expected to be
                // refused.
                File.WriteAllText(Path.Combine(_watched, "twice.xml"), TestServer.Export("1</TransNumber><TransNumber>2", "2026-12-01", _id));

                server.NewService(_watched).ScanExistedFilesPeriodically();

                var sync = Assert.Single(server.WaitFor("/sync", 1));
                Assert.Equal(0, (int)sync.Body["TransNumber"]);
                Assert.Equal(DateTime.MinValue, (DateTime)sync.Body["OpenDate"]);
                // Both refused exports stay in Temp and are deleted so that later tests start
                // clean.
                var refused = TestServer.InTemp(_id);
                Assert.Equal(2, refused.Count);
                refused.ForEach(File.Delete);
            }
        }

        #endregion

        #region watching

        [Fact]
        public void WatchingSendsNewAndRenamedExports()
        {
            // Staging outside the watched folder keeps the half-written file out of the watcher's
            // sight.
            string staging = TestServer.NewFolder();
            // Created before watching starts, to show that subfolders are watched too.
            Directory.CreateDirectory(Path.Combine(_watched, "sub"));
            using (var server = new TestServer())
            using (var service = server.NewService(_watched))
            {
                service.StartWatching();

                // Written beside the folder and moved in, so that each export appears whole.
                File.WriteAllText(Path.Combine(staging, "new.xml"), TestServer.Export("1", "2026-12-01", _id));
                File.Move(Path.Combine(staging, "new.xml"), Path.Combine(_watched, "new.xml"));
                File.WriteAllText(Path.Combine(staging, "deep.xml"), TestServer.Export("2", "2026-12-01", _id));
                File.Move(Path.Combine(staging, "deep.xml"), Path.Combine(_watched, "sub", "deep.xml"));
                // Written under a .tmp name and renamed, so the rename to .xml alone has to
                // trigger the send.
                File.WriteAllText(Path.Combine(_watched, "late.tmp"), TestServer.Export("3", "2026-12-01", _id));
                File.Move(Path.Combine(_watched, "late.tmp"), Path.Combine(_watched, "late.xml"));
                File.WriteAllText(Path.Combine(_watched, "notes.txt"), "not an export");

                var syncs = server.WaitFor("/sync", 3);
                Assert.Equal(new[] { 1, 2, 3 }, syncs.Select(sync => (int)sync.Body["TransNumber"]).OrderBy(n => n));
                // Temp copies may be removed a little after their request arrives, so this waits
                // before asserting.
                TestServer.WaitUntil(() => TestServer.InTemp(_id).Count == 0);
                Assert.Empty(TestServer.InTemp(_id));
                Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(_watched, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void AnExportStillBeingWrittenWaitsForTheNextScan()
        {
            using (var server = new TestServer())
            using (var service = server.NewService(_watched))
            {
                service.StartWatching();

                string export = TestServer.Export("4", "2026-12-01", _id);
                // FileShare.Read keeps the file open for writing while the service may still read
                // it.
                using (var exporter = new StreamWriter(new FileStream(Path.Combine(_watched, "slow.xml"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)))
                {
                    exporter.Write(export.Substring(0, 20));
                    exporter.Flush();
                    // Waits until the service has logged at least twice about the half-written
                    // file before writing the rest.
                    TestServer.WaitUntil(() => server.Logged().Count > 1);
                    exporter.Write(export.Substring(20));
                }
                service.ScanExistedFilesPeriodically();

                // A single sync with the whole number shows that no partial export was sent.
                Assert.Equal(4, (int)Assert.Single(server.WaitFor("/sync", 1)).Body["TransNumber"]);
                Assert.Empty(TestServer.InTemp(_id));
            }
        }

        [Fact]
        public void AScanWhileTheWatcherSendsAnExportSendsItOnce()
        {
            string staging = TestServer.NewFolder();
            using (var server = new TestServer())
            using (var service = server.NewService(_watched))
            {
                service.StartWatching();
                // From here the server keeps each request but holds back its reply, so the
                // watcher's send stays pending.
                server.Gate.Reset();
                File.WriteAllText(Path.Combine(staging, "a.xml"), TestServer.Export("9", "2026-12-01", _id));
                File.Move(Path.Combine(staging, "a.xml"), Path.Combine(_watched, "a.xml"));
                server.WaitFor("/sync", 1);

                // The scan starts while the watcher's send waits for its reply.
                var scan = Task.Run(() => service.ScanExistedFilesPeriodically());
                // Gives the scan a second to find the file while the watcher's request is still
                // unanswered.
                Thread.Sleep(1000);
                server.Gate.Set();
                scan.Wait();

                // Still one /sync in total, so the scan did not send the export a second time.
                Assert.Single(server.WaitFor("/sync", 1));
                Assert.Empty(TestServer.InTemp(_id));
            }
        }

        #endregion

        #region health check

        [Fact]
        public void HealthCheckPingsAndLogsAFailedPing()
        {
            using (var server = new TestServer())
            {
                var service = server.NewService(_watched);

                // One health-check pass, called directly.
                service.SendHealthCheckPeriodically();

                var ping = Assert.Single(server.WaitFor("/ping", 1));
                Assert.Equal(TestServer.Token, ping.Token);
                Assert.Equal(TestServer.ClientKey, (string)ping.Body["ClientId"]);
                Assert.Equal(TestServer.Token, (string)ping.Body["ApiKey"]);
                Assert.Equal(TestServer.LocationId.ToString(), (string)ping.Body["Location"]);
                Assert.Equal("POS-WindowsService", (string)ping.Body["Type"]);
                var pingTime = (DateTime)ping.Body["PingTime"];
                // Kind Utc is only read back when the sent PingTime text is marked as UTC.
                Assert.Equal(DateTimeKind.Utc, pingTime.Kind);
                Assert.InRange(pingTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
                // A successful ping writes nothing to the log.
                Assert.Empty(server.Logged());

                // Every later reply is 500, so the next pass should log its failure.
                server.Status = 500;
                service.SendHealthCheckPeriodically();

                Assert.Contains("Error occured during health check request", server.Logged());
            }
        }

        #endregion
    }
}
