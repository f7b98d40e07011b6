using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The service binds 127.0.0.1:8000 and one data folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragonSmoothMonitor
{
    public sealed class MonitorServiceTests : IDisposable
    {
        /// <summary>
        /// The data folder the service writes monitor.log and state.json into; it is deleted and
        /// recreated for every test, so no log or binding carries over.
        /// </summary>
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dragon Smooth", "Monitor");
        private static readonly string Account = Path.Combine(Path.GetTempPath(), "dragon-smooth-test-account.json");
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// The port must match the URL set in the constructor, and the token matches the one
        /// StartBound("tok-A") writes, so heartbeats are accepted unless a test changes Token.
        /// </summary>
        private readonly CloudStub _cloud = new CloudStub(8100, "tok-A");
        private MonitorService _service;

        public MonitorServiceTests()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            // Set before any Start, so a service created later in the test sees the stub's
            // address.
            Environment.SetEnvironmentVariable("DRAGON_SMOOTH_CLOUD_URL", "http://127.0.0.1:8100");
            _cloud.Start();
        }

        public void Dispose() { Stop(); _cloud.Stop(); }

        private void Start() { _service = new MonitorService(); _service.DebugStart(); }
        /// <summary>
        /// Clearing the field means a test's own Stop followed by Dispose calls DebugStop only
        /// once.
        /// </summary>
        private void Stop() { if (_service != null) _service.DebugStop(); _service = null; }

        // Binds the account the way this machine allows: state.json names the account file.
        private void StartBound(string token)
        {
            WriteAccount(token);
            File.WriteAllText(Path.Combine(Root, "state.json"), _json.Serialize(new Dictionary<string, object> { { "source_path", Account } }));
            Start();
        }
        private void WriteAccount(string token)
        {
            // With a null token the token key is left out entirely, which is how a test produces
            // an account file that has no token.
            var doc = new Dictionary<string, object> { { "device_uid", "dev-0123456789abcdef" } };
            if (token != null) doc["token"] = token;
            File.WriteAllText(Account, _json.Serialize(doc));
        }

        private Dictionary<string, object> Get(string path, out int code)
        {
            HttpWebResponse resp;
            // WebRequest throws WebException for 4xx and 5xx statuses, so the catch takes the
            // response from the exception and the JSON error body can still be read.
            try { resp = (HttpWebResponse)WebRequest.Create("http://127.0.0.1:8000" + path).GetResponse(); }
            catch (WebException ex) { resp = (HttpWebResponse)ex.Response; }
            using (resp) using (var r = new StreamReader(resp.GetResponseStream()))
            {
                code = (int)resp.StatusCode;
                return (Dictionary<string, object>)_json.DeserializeObject(r.ReadToEnd());
            }
        }
        private Dictionary<string, object> Health() { int code; return Get("/api/health", out code); }

        /// <summary>
        /// Polls every 200 ms and fails with "timed out" once the deadline passes; with seconds =
        /// 10 that is about 50 checks.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(200); }
        }
        /// <summary>
        /// Works on a copy of the stub's request list, in arrival order.
        /// </summary>
        private List<CloudStub.Request> Sent(string path) { return _cloud.Requests.Where(r => r.Path == path).ToList(); }

        [Fact]
        public void StartServesHealthAndLogsStartAndStop()
        {
            Start();
            var health = Health();
            Assert.Equal(true, health["ok"]);
            Assert.Equal("3.2.0", health["version"]);
            Assert.Equal(false, health["account_bound"]);
            Stop();
            var log = File.ReadAllText(Path.Combine(Root, "monitor.log"));
            Assert.Contains("service-start version=3.2.0", log);
            Assert.Contains("service-stop", log);
        }

        [Fact]
        public void UnknownPathIsNotFound()
        {
            Start();
            int code;
            var body = Get("/api/nothing", out code);
            Assert.Equal(404, code);
            Assert.Equal(false, body["ok"]);
            Assert.Equal("not found", body["error"]);
        }

        /// <summary>
        /// 2 * 1024 * 1024 + 1 ASCII characters make a file of 2097153 bytes, one byte over 2 MiB.
        /// After a start and stop, that content must be in monitor.log.1 and the new log must be
        /// small and end with the stop entry.
        /// </summary>
        [Fact]
        public void LogOverTwoMiBIsRotated()
        {
            var log = Path.Combine(Root, "monitor.log");
            File.WriteAllText(log, new string('x', 2 * 1024 * 1024 + 1));
            Start();
            Stop();
            Assert.True(new FileInfo(log + ".1").Length > 2 * 1024 * 1024);
            Assert.True(new FileInfo(log).Length < 1024);
            Assert.Contains("service-stop", File.ReadAllText(log));
        }

        [Fact]
        public void BoundAccountSendsHeartbeat()
        {
            StartBound("tok-A");
            WaitFor(() => Sent("/api/desktop/heartbeat").Count > 0, 10);
            var beat = Sent("/api/desktop/heartbeat")[0];
            Assert.Equal("Bearer tok-A", beat.Authorization);
            Assert.Equal("dev-0123456789abcdef", beat.Body["device_uid"]);
            Assert.Equal("monitor", beat.Body["agent_role"]);
            Assert.Equal("3.2.0", beat.Body["monitor_version"]);
            Assert.NotEmpty((object[])((Dictionary<string, object>)beat.Body["telemetry"])["processes"]);
            WaitFor(() => (string)Health()["last_cloud_ok_utc"] != "", 5);
            Assert.Equal(true, Health()["account_bound"]);
            var state = File.ReadAllText(Path.Combine(Root, "state.json"));
            // The saved state must mark the token as protected and must not contain the plain
            // token text.
            Assert.Contains("token_protected", state);
            Assert.DoesNotContain("tok-A", state);
        }

        [Fact]
        public void CommandsAreRunAndAcknowledged()
        {
            // A real sleep process gives a PID that may be killed, while PID 4 is expected to be
            // refused. The first command has no id, and the exact sequence c1, c2, c3 shows it
            // must not be acknowledged.
            var sleeper = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            _cloud.Queue("{\"kind\":\"shutdown\"}");
            _cloud.Queue("{\"id\":\"c1\",\"kind\":\"kill_process\",\"payload\":{\"pid\":" + sleeper.Id + "}}");
            _cloud.Queue("{\"id\":\"c2\",\"kind\":\"kill_process\",\"payload\":{\"pid\":4}}");
            _cloud.Queue("{\"id\":\"c3\",\"kind\":\"shutdown\"}");
            // All four commands are queued before the service starts, so the stub hands all of
            // them out with the first accepted heartbeat.
            StartBound("tok-A");
            WaitFor(() => Sent("/api/desktop/command/ack").Count >= 3, 15);
            Assert.True(sleeper.WaitForExit(5000));
            var acks = Sent("/api/desktop/command/ack").Select(r => r.Body).ToList();
            Assert.Equal(new[] { "c1", "c2", "c3" }, acks.Select(a => (string)a["command_id"]));
            Assert.Equal(true, acks[0]["ok"]);
            Assert.Equal(false, acks[1]["ok"]);
            Assert.Equal("Niedozwolony PID", acks[1]["detail"]);
            Assert.Equal(true, acks[2]["ok"]);
        }

        [Fact]
        public void RejectedTokenStaysUnboundUntilItChanges()
        {
            // The stub now expects tok-B while the account file holds tok-A, so the heartbeat gets
            // a 401.
            _cloud.Token = "tok-B";
            StartBound("tok-A");
            WaitFor(() => (string)Health()["last_error"] != "", 10);
            Assert.Equal("Konto/usługa wymaga ponownego sparowania.", Health()["last_error"]);
            Assert.Equal(false, Health()["account_bound"]);
            Stop();
            WriteAccount("tok-A");
            // The write time of the rejected file. Once state.json contains these ticks, the
            // service has recorded this version of the file, and the same version must stay
            // unbound after a restart.
            long ticks = File.GetLastWriteTimeUtc(Account).Ticks;
            Start();
            WaitFor(() => File.ReadAllText(Path.Combine(Root, "state.json")).Contains(ticks.ToString()), 10);
            Assert.Equal(false, Health()["account_bound"]);
            // A changed file with the token the stub accepts must bind again without a restart.
            WriteAccount("tok-B");
            WaitFor(() => (bool)Health()["account_bound"], 15);
        }

        [Fact]
        public void HalfWrittenAccountStaysBoundAndOneWithoutTokenUnbinds()
        {
            StartBound("tok-A");
            WaitFor(() => Sent("/api/desktop/heartbeat").Count > 0, 10);
            // Truncated JSON: the service must keep heartbeating with the binding it already has
            // instead of unbinding.
            File.WriteAllText(Account, "{\"token\":\"tok-A\",\"dev");
            WaitFor(() => Sent("/api/desktop/heartbeat").Count > 1, 15);
            WriteAccount(null);
            WaitFor(() => !(bool)Health()["account_bound"], 15);
        }

        [Fact]
        public void TelemetryCarriesCpuRamAndGpu()
        {
            // Set before the service starts, and the reading is expected to come through as GPU
            // load 37 and GPU temperature 64. The same 64 is also reported as the general
            // temperature.
            Environment.SetEnvironmentVariable("NVIDIA_SMI_READING", "37, 64");
            StartBound("tok-A");
            WaitFor(() => Sent("/api/desktop/heartbeat").Count >= 2, 20);
            // The second heartbeat is checked, not the first.
            var t = (Dictionary<string, object>)Sent("/api/desktop/heartbeat")[1].Body["telemetry"];
            Func<string, double> num = k => Convert.ToDouble(t[k]);
            Assert.InRange(num("cpu_percent"), 0, 100);
            Assert.True(num("ram_total_gb") > 0);
            Assert.InRange(num("ram_used_gb"), 0, num("ram_total_gb"));
            Assert.InRange(num("ram_percent"), 0, 100);
            Assert.Equal(37, num("gpu_percent"));
            Assert.Equal(64, num("gpu_temperature_c"));
            Assert.Equal(64, num("temperature_c"));
            int code;
            var stats = (Dictionary<string, object>)Get("/api/stats", out code)["telemetry"];
            // /api/stats is expected to report the same snapshot as that heartbeat, with the same
            // capture time and CPU value.
            Assert.Equal(t["captured_at"], stats["captured_at"]);
            Assert.Equal(t["cpu_percent"], stats["cpu_percent"]);
        }
    }
}
