using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Labyrinth.Framework;
using Squared.Util;
using Xunit;

namespace Labyrinth.Tests {
    // The game reads its services' addresses from its config, so the game's side runs in an AppDomain whose config
    // points them at the stand-in (stubs/Services), started there on a free loopback port.
    public class ServicesTests : IDisposable {
        readonly string _Config = Path.GetTempFileName();
        readonly ServicesClient _Client;

        public ServicesTests () {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(_Config, string.Format(
                "<configuration><appSettings><add key=\"StatsServiceRoot\" value=\"http://127.0.0.1:{0}/\" />" +
                "<add key=\"CrashReportFormUrl\" value=\"http://127.0.0.1:{0}/crash/form\" /></appSettings></configuration>", port));
            var domain = AppDomain.CreateDomain("services", null, new AppDomainSetup {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = _Config
            });
            _Client = (ServicesClient)domain.CreateInstanceAndUnwrap(typeof(ServicesClient).Assembly.FullName, typeof(ServicesClient).FullName);
            _Client.StartServer(port);
        }

        public void Dispose () {
            // The domain is not unloaded: Mono 6.8's AppDomain.Unload crashes the runtime while other domains run.
            _Client.StopServer();
            File.Delete(_Config);
        }

        [Fact]
        public void ReporterSendsQueuedEventsInBatchesAndEndsTheSession () {
            Assert.Equal(new[] { "0 1 2 3 4 5 6 7", "8 9 10 11 12 13 14 15", "16 17 18 19", "ended" }, _Client.ReportEvents(20));
        }

        [Fact]
        public void ReporterKeepsAFailedBatchAndSendsItAgain () {
            Assert.Equal(new[] { "failed", "0 1 2", "ended" }, _Client.ReportDuringOutage(3));
        }

        [Fact]
        public void CrashReportGetsTheFormAndPostsTheError () {
            var sent = _Client.ReportCrash("The string tables are missing");
            Assert.Equal(new[] { "OK", "InvalidOperationException", "The string tables are missing" }, sent.Take(3));
            Assert.StartsWith("Unknown (", sent[3]);
        }
    }

    // The game's side, in the test's AppDomain.
    public class ServicesClient : MarshalByRefObject {
        Services.Server _Server;

        public void StartServer (int port) {
            _Server = new Services.Server(port);
            _Server.Start();
        }

        public void StopServer () {
            _Server.Dispose();
        }

        static EventReporter NewReporter () {
            var reporter = new EventReporter(null, null, new MockTimeProvider(), new AchievementTracker(null));
            // A batch waits 75 s after its first event; the test shortens that.
            typeof(EventReporter).GetField("BatchDelay").SetValue(reporter, 0.1f);
            return reporter;
        }

        // Each stored batch as its events' data, then whether the session ended.
        string[] Stored () {
            lock (_Server)
                return _Server.Batches.Select((b) => string.Join(" ", b.Events.Select((e) => e.Data)))
                    .Concat(_Server.Sessions.Select((s) => s.Ended ? "ended" : "open")).ToArray();
        }

        public string[] ReportEvents (int count) {
            var reporter = NewReporter();
            for (int i = 0; i < count; i++)
                reporter.NotifyEvent("Test", i);
            reporter.Initialize();
            reporter.WaitAndDispose(10000);
            return Stored();
        }

        public string[] ReportDuringOutage (int count) {
            var reporter = NewReporter();
            var failed = new ManualResetEvent(false);
            var succeeded = new ManualResetEvent(false);
            reporter.NotifyFailed += (s, e) => failed.Set();
            reporter.NotifySucceeded += (s, e) => succeeded.Set();
            reporter.Initialize();
            while (!reporter.SessionId.HasValue)
                Thread.Sleep(10);

            _Server.Stop();
            for (int i = 0; i < count; i++)
                reporter.NotifyEvent("Test", i);
            var result = new List<string> { failed.WaitOne(10000) ? "failed" : "not failed" };
            _Server.Start();
            succeeded.WaitOne(10000);
            // After SequentialBatchDelay (1 s) the reporter waits for the next event; the exit request ends that
            // wait and the session.
            Thread.Sleep(1500);
            reporter.WaitAndDispose(10000);
            return result.Concat(Stored()).ToArray();
        }

        // The dialog's result, then the error type, message and version the form received.
        public string[] ReportCrash (string message) {
            Exception error;
            try {
                throw new InvalidOperationException(message);
            } catch (Exception ex) {
                error = ex;
            }
            string result;
            using (var dialog = new ErrorReportDialog(new[] { error }))
                result = dialog.ShowDialog().ToString();
            lock (_Server) {
                var report = _Server.CrashReports.Single();
                return new[] { result, report["entry.1.single"], report["entry.0.single"], report["entry.3.single"] };
            }
        }
    }
}
