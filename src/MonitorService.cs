/*
 * Runs as a Windows service that pairs with a cloud account through an account file in a user
 * profile, samples CPU, memory, GPU, CPU temperature, system disk and process data, and posts it
 * as a heartbeat whose reply may carry shutdown or kill-process commands. StartCore loads
 * state.json and starts two background threads: WorkerLoop does the sync, sample and post cycle
 * about every ten seconds, and LocalServerLoop serves the latest sample and health as JSON on a
 * loopback HTTP listener. The account state dictionary is guarded by _stateLock and written back
 * to disk. The two threads share _lastTelemetry, _lastError and _lastCloudOkUtc, and both finish
 * once the _stop event is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Linq;
using System.Management;

namespace DragonSmoothMonitor
{
    internal sealed class MonitorService : ServiceBase
    {
        /// <summary>
        /// Heartbeat thread running WorkerLoop; StartCore creates it and StopCore joins it for at
        /// most five seconds.
        /// </summary>
        private Thread _worker;
        private Thread _localServerThread;
        /// <summary>
        /// Created on the listener thread inside LocalServerLoop, so StopCore can still see null if
        /// that thread has not got this far; closing it makes a blocked GetContext throw, which
        /// lets the loop check _stop.
        /// </summary>
        private HttpListener _listener;
        private readonly string _root;
        private readonly string _statePath;
        private readonly string _logPath;
        // GetSystemTimes zapewnia stałą, minimalną próbkę systemową.
        [StructLayout(LayoutKind.Sequential)]
        private struct FileTimeRaw { public uint Low; public uint High; }
        /// <summary>
        /// Fills idle, kernel and user times as split 64-bit counters; ToU64 joins the two halves
        /// of each.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out FileTimeRaw idle, out FileTimeRaw kernel, out FileTimeRaw user);
        /// <summary>
        /// Mirrors the native memory status structure; dwLength must be set to the structure size
        /// before the call, which QueryRamFast does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemStatusEx { public uint dwLength, dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; }
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GlobalMemoryStatusEx(ref MemStatusEx buffer);
        /// <summary>
        /// Previous cumulative idle and total times; a total of zero means no earlier sample, so
        /// the first CPU reading comes back null.
        /// </summary>
        private ulong _prevIdle;
        private ulong _prevTotal;
        // GPU: jeden ciągły nvidia-smi zamiast nowego procesu co kilka sekund.
        private Process _smi;
        /// <summary>
        /// Written by the GPU reader thread and read by GetGpuCached, both under _gpuLock, together
        /// with _gpuStamp.
        /// </summary>
        private double? _gpuUtil;
        private double? _gpuTemp;
        /// <summary>
        /// Only the worker thread touches this cache; GetProcessesCached refreshes it at most every
        /// 30 seconds.
        /// </summary>
        private List<Dictionary<string,object>> _procCache;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly object _stateLock = new object();
        private readonly object _telemetryLock = new object();
        /// <summary>
        /// Manual reset, so once set every later WaitOne in both loops returns true at once.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// Keys match case-insensitively; LoadState replaces the whole dictionary and every read or
        /// write goes through _stateLock.
        /// </summary>
        private Dictionary<string, object> _state = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, object> _lastTelemetry = new Dictionary<string, object>();
        /// <summary>
        /// MinValue means no heartbeat has succeeded yet; the health endpoint reports it as an
        /// empty string.
        /// </summary>
        private DateTime _lastCloudOkUtc = DateTime.MinValue;
        private string _lastError = "";
        private readonly object _gpuLock = new object();
        private DateTime _gpuStamp = DateTime.MinValue;
        /// <summary>
        /// Earliest time a new GPU reader may be launched: two minutes after any launch attempt, or
        /// thirty when the executable cannot be started at all.
        /// </summary>
        private DateTime _smiNextTry = DateTime.MinValue;
        /// <summary>
        /// Backoff for CPU temperature: set five minutes ahead whenever a query finds nothing.
        /// </summary>
        private DateTime _cpuTempNextTry = DateTime.MinValue;
        private DateTime _procStamp = DateTime.MinValue;

        /// <summary>
        /// Only fixes the service identity and the data and log paths; nothing is created on disk
        /// until StartCore.
        /// </summary>
        public MonitorService()
        {
            ServiceName = "DragonSmoothMonitor";
            CanStop = true;
            CanShutdown = true;
            AutoLog = true;
            _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dragon Smooth", "Monitor");
            _statePath = Path.Combine(_root, "state.json");
            _logPath = Path.Combine(_root, "monitor.log");
        }

        protected override void OnStart(string[] args) { StartCore(); }
        protected override void OnStop() { StopCore(); }
        protected override void OnShutdown() { StopCore(); base.OnShutdown(); }
        /// <summary>
        /// DebugStart and DebugStop run the same start and stop logic without the service control
        /// manager.
        /// </summary>
        public void DebugStart() { StartCore(); }
        public void DebugStop() { StopCore(); }

        /// <summary>
        /// The data folder is created first so Log and SaveState can write, and LoadState runs
        /// before either thread starts so both see the persisted token. A failure to lower the
        /// process priority is ignored.
        /// </summary>
        private void StartCore()
        {
            Directory.CreateDirectory(_root);
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            LoadState();
            _worker = new Thread(WorkerLoop);
            _worker.IsBackground = true;
            _worker.Name = "DragonSmoothMonitorCloud";
            _worker.Priority = ThreadPriority.BelowNormal;
            _worker.Start();
            _localServerThread = new Thread(LocalServerLoop);
            _localServerThread.IsBackground = true;
            _localServerThread.Name = "DragonSmoothMonitorLocal";
            _localServerThread.Start();
            Log("service-start version=3.2.0");
        }

        /// <summary>
        /// _stop is set before anything else so both loops exit on their next check. Killing the
        /// GPU tool makes its reader see end of stream, and closing the listener unblocks
        /// GetContext; only then are the threads joined, with bounded waits.
        /// </summary>
        private void StopCore()
        {
            try { _stop.Set(); } catch { }
            try { if (_smi != null && !_smi.HasExited) _smi.Kill(); } catch { }
            try { if (_listener != null) _listener.Close(); } catch { }
            try { if (_worker != null && _worker.IsAlive) _worker.Join(5000); } catch { }
            try { if (_localServerThread != null && _localServerThread.IsAlive) _localServerThread.Join(3000); } catch { }
            Log("service-stop");
        }

        /// <summary>
        /// Waits three seconds before the first cycle and returns if stopped meanwhile. Telemetry
        /// is collected and posted only while a token decrypts; any exception is stored in
        /// _lastError and logged, and the loop carries on. The closing WaitOne is both the
        /// ten-second pause and the stop check.
        /// </summary>
        private void WorkerLoop()
        {
            if (_stop.WaitOne(3000)) return;
            while (!_stop.WaitOne(0))
            {
                try
                {
                    SyncAccountState();
                    var token = GetToken();
                    if (!string.IsNullOrEmpty(token))
                    {
                        var telemetry = CollectTelemetry();
                        // The reference is swapped under the lock that HandleLocal also takes, so
                        // the stats endpoint sees either the old sample or the new one.
                        lock (_telemetryLock) _lastTelemetry = telemetry;
                        PostHeartbeat(token, telemetry);
                    }
                }
                catch (Exception ex)
                {
                    _lastError = SafeMessage(ex);
                    Log("heartbeat-error " + _lastError);
                }
                if (_stop.WaitOne(10000)) break;
            }
        }

        /// <summary>
        /// Accepts requests only on the loopback prefix, port 8000, and handles them one at a time
        /// on this thread. If creating or starting the listener throws, the outer catch records the
        /// error and the thread ends without retrying.
        /// </summary>
        private void LocalServerLoop()
        {
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add("http://127.0.0.1:8000/");
                _listener.Start();
                while (!_stop.WaitOne(0))
                {
                    HttpListenerContext ctx = null;
                    try { ctx = _listener.GetContext(); }
                    catch { if (_stop.WaitOne(0)) break; continue; }
                    try { HandleLocal(ctx); }
                    catch
                    {
                        // A handler failure gets a best-effort 500; if the response is already
                        // closed, that error is ignored too.
                        try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = "local-api: " + SafeMessage(ex);
                Log(_lastError);
            }
        }

        /// <summary>
        /// The path is lowercased first, so "/API/Health" also matches. The HTTP method is not
        /// checked, so any verb on a known path gets the same answer; unknown paths get a 404 JSON
        /// body.
        /// </summary>
        private void HandleLocal(HttpListenerContext ctx)
        {
            var path = (ctx.Request.Url == null ? "/" : ctx.Request.Url.AbsolutePath).ToLowerInvariant();
            if (path == "/api/health" || path == "/health")
            {
                // Counts as bound only when a stored token decrypts to a non-empty string.
                bool bound = !string.IsNullOrEmpty(GetToken());
                WriteJson(ctx, 200, new Dictionary<string, object> {
                    { "ok", true }, { "service", "Dragon Smooth Monitor" }, { "cloud_uploader", true }, { "version", "3.2.0" },
                    { "account_bound", bound },
                    { "last_cloud_ok_utc", _lastCloudOkUtc == DateTime.MinValue ? "" : _lastCloudOkUtc.ToString("o") },
                    { "last_error", _lastError }
                });
                return;
            }
            if (path == "/api/stats")
            {
                Dictionary<string, object> copy;
                // Copied under the lock so the JSON is serialized outside it.
                lock (_telemetryLock) copy = new Dictionary<string, object>(_lastTelemetry);
                WriteJson(ctx, 200, new Dictionary<string, object> { { "ok", true }, { "version", "3.2.0" }, { "telemetry", copy } });
                return;
            }
            WriteJson(ctx, 404, new Dictionary<string, object> { { "ok", false }, { "error", "not found" } });
        }

        /// <summary>
        /// Content-Length is the UTF-8 byte count rather than the character count, and closing the
        /// response sends it.
        /// </summary>
        private void WriteJson(HttpListenerContext ctx, int code, object obj)
        {
            var data = Encoding.UTF8.GetBytes(_json.Serialize(obj));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.Headers["Cache-Control"] = "no-store";
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// A missing file keeps the empty state. A file whose top level is not a JSON object leaves
        /// the current state as it is, and a read or parse error logs and resets to an empty
        /// dictionary.
        /// </summary>
        private void LoadState()
        {
            lock (_stateLock)
            {
                try
                {
                    if (File.Exists(_statePath))
                    {
                        var doc = _json.DeserializeObject(File.ReadAllText(_statePath, Encoding.UTF8)) as Dictionary<string, object>;
                        if (doc != null) _state = new Dictionary<string, object>(doc, StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex) { Log("state-load " + SafeMessage(ex)); _state = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); }
            }
        }

        /// <summary>
        /// Writes a .tmp file first, then replaces or moves it over state.json, so a crash
        /// mid-write leaves the old file whole. The lock is re-entrant, so callers already holding
        /// _stateLock can call this; IO errors propagate to them.
        /// </summary>
        private void SaveState()
        {
            lock (_stateLock)
            {
                Directory.CreateDirectory(_root);
                var tmp = _statePath + ".tmp";
                File.WriteAllText(tmp, _json.Serialize(_state), new UTF8Encoding(false));
                if (File.Exists(_statePath)) File.Replace(tmp, _statePath, null);
                else File.Move(tmp, _statePath);
            }
        }

        /// <summary>
        /// Missing keys, null values and a null dictionary all give an empty string.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
        /// <summary>
        /// Parses the string form, so whichever numeric type the serializer produced is read the
        /// same way; missing or non-integer values give 0.
        /// </summary>
        private static long LongVal(Dictionary<string, object> d, string key)
        {
            object v; long n;
            return d != null && d.TryGetValue(key, out v) && v != null && long.TryParse(Convert.ToString(v), out n) ? n : 0;
        }

        /// <summary>
        /// While the remembered account file exists, it is re-read only when its UTC write time in
        /// ticks differs from the stored one. Otherwise every user profile is searched for an
        /// account file, and state stays unchanged when none qualifies.
        /// </summary>
        private void SyncAccountState()
        {
            string source;
            long current;
            lock (_stateLock)
            {
                source = Str(_state, "source_path");
                current = LongVal(_state, "source_mtime_ticks");
            }
            if (!string.IsNullOrEmpty(source) && File.Exists(source))
            {
                long ticks = File.GetLastWriteTimeUtc(source).Ticks;
                if (ticks != current) ApplyAccountFile(source, ticks);
                return;
            }
            // Users folder on the system drive; "C:\" is used if the root of the system directory
            // comes back null.
            string usersRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users");
            if (!Directory.Exists(usersRoot)) return;
            var candidates = new List<Tuple<string, DateTime>>();
            foreach (var dir in Directory.GetDirectories(usersRoot))
            {
                string name = Path.GetFileName(dir);
                // Skips Public and any profile name starting with "Default", such as "Default
                // User".
                if (string.Equals(name, "Public", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Default", StringComparison.OrdinalIgnoreCase)) continue;
                string p = Path.Combine(dir, "AppData", "Roaming", "Dragon Smooth", "account.json");
                try { if (File.Exists(p)) candidates.Add(Tuple.Create(p, File.GetLastWriteTimeUtc(p))); } catch { }
            }
            // Newest file first; the first one that parses and has both a token and a device_uid
            // is applied, and the rest are ignored.
            foreach (var c in candidates.OrderByDescending(x => x.Item2))
            {
                try
                {
                    var doc = _json.DeserializeObject(File.ReadAllText(c.Item1, Encoding.UTF8)) as Dictionary<string, object>;
                    if (doc != null && !string.IsNullOrEmpty(Str(doc, "token")) && !string.IsNullOrEmpty(Str(doc, "device_uid")))
                    {
                        ApplyAccountFile(c.Item1, c.Item2.Ticks);
                        return;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The path and write ticks are stored in every branch, so the same unchanged file is not
        /// processed again. A missing token or device id unbinds; a token whose hash equals the
        /// rejected hash is not stored again, so a token the server refused is not retried until
        /// the file holds a different one; anything else stores the protected token and clears the
        /// rejected hash.
        /// </summary>
        private void ApplyAccountFile(string path, long ticks)
        {
            Dictionary<string, object> doc = null;
            try { doc = _json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>; }
            catch { }
            // A file that is locked or half written yet is read again next cycle, not unbound.
            if (doc == null) return;
            string token = Str(doc, "token"), did = Str(doc, "device_uid");
            string rejected;
            lock (_stateLock) rejected = Str(_state, "rejected_token_hash");
            string hash = string.IsNullOrEmpty(token) ? "" : Sha256(token);
            lock (_stateLock)
            {
                _state["source_path"] = path; _state["source_mtime_ticks"] = ticks;
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(did))
                {
                    _state.Remove("token_protected"); _state["device_uid"] = did; _state.Remove("rejected_token_hash");
                    SaveState();
                    Log("account-unbound source-updated");
                    return;
                }
                if (!string.IsNullOrEmpty(rejected) && string.Equals(rejected, hash, StringComparison.OrdinalIgnoreCase))
                {
                    SaveState();
                    return;
                }
                _state["token_protected"] = Protect(token); _state["device_uid"] = did; _state.Remove("rejected_token_hash");
                SaveState();
                // Only the first 12 characters of the device id are logged.
                Log("account-bound device=" + did.Substring(0, Math.Min(did.Length, 12)) + "...");
            }
        }

        /// <summary>
        /// Returns an empty string when no token is stored or when it cannot be unprotected, for
        /// example when state.json was copied from another machine.
        /// </summary>
        private string GetToken()
        {
            lock (_stateLock)
            {
                var p = Str(_state, "token_protected");
                if (string.IsNullOrEmpty(p)) return "";
                try { return Unprotect(p); } catch { return ""; }
            }
        }
        private string GetDeviceUid() { lock (_stateLock) return Str(_state, "device_uid"); }
        /// <summary>
        /// Storing the hash and removing the token makes GetToken return empty, so heartbeats stop
        /// until ApplyAccountFile sees a different token.
        /// </summary>
        private void RejectCurrentToken(string token)
        {
            lock (_stateLock)
            {
                _state["rejected_token_hash"] = Sha256(token);
                _state.Remove("token_protected");
                SaveState();
            }
            Log("token-rejected-by-server");
        }

        /// <summary>
        /// Encrypted with machine scope and no extra entropy, then Base64-encoded so it fits as a
        /// JSON string in the state file.
        /// </summary>
        private static string Protect(string value)
        {
            var raw = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(ProtectedData.Protect(raw, null, DataProtectionScope.LocalMachine));
        }
        private static string Unprotect(string value)
        {
            var raw = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, null, DataProtectionScope.LocalMachine));
        }
        /// <summary>
        /// Lowercase hex with no dashes, 64 characters; ApplyAccountFile compares it without regard
        /// to case.
        /// </summary>
        private static string Sha256(string s)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Unknown readings are left out rather than sent as null. captured_at is whole Unix
        /// seconds, and the GPU temperature is sent under both gpu_temperature_c and temperature_c.
        /// </summary>
        private Dictionary<string, object> CollectTelemetry()
        {
            var t = new Dictionary<string, object>();
            t["captured_at"] = (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
            // Bez WMI/CIM: raz na kilka sekund w tle; pusty wynik oznacza wartość nieznaną.
            var cpu = QueryCpuPercentFast();
            if (cpu != null) t["cpu_percent"] = cpu.Value;
            double ramTotal, ramUsed, ramPct;
            if (QueryRamFast(out ramTotal, out ramUsed, out ramPct)) { t["ram_percent"] = ramPct; t["ram_total_gb"] = ramTotal; t["ram_used_gb"] = ramUsed; }
            double? gpu, gtemp;
            // Bez jednorazowych nvidia-smi co sekundę; stan jest czytany ze strumienia reader thread.
            GetGpuCached(out gpu, out gtemp);
            if (gpu != null) t["gpu_percent"] = gpu.Value;
            if (gtemp != null) { t["gpu_temperature_c"] = gtemp.Value; t["temperature_c"] = gtemp.Value; }
            var cpuTemp = GetCpuTempCached();
            if (cpuTemp != null) t["cpu_temperature_c"] = cpuTemp.Value;
            var disk = QuerySystemDiskPercent();
            if (disk != null) t["disk_percent"] = disk.Value;
            t["processes"] = GetProcessesCached();
            return t;
        }

        /// <summary>
        /// High goes in the upper 32 bits: High=1, Low=5 gives 4294967301.
        /// </summary>
        private static ulong ToU64(FileTimeRaw f) { return ((ulong)f.High << 32) | f.Low; }
        /// <summary>
        /// Kernel time includes idle time, so busy share = (total delta - idle delta) / total
        /// delta. With deltas of 1000 total and 250 idle this is 75.0. Without an earlier sample,
        /// or when the total has not grown, it returns null but still records the current counters.
        /// </summary>
        private double? QueryCpuPercentFast()
        {
            try
            {
                FileTimeRaw idle, kernel, user;
                if (!GetSystemTimes(out idle, out kernel, out user)) return null;
                ulong i = ToU64(idle), t = ToU64(kernel) + ToU64(user);
                double? pct = null;
                if (_prevTotal != 0 && t > _prevTotal)
                {
                    double dt = t - _prevTotal, di = i - _prevIdle;
                    pct = Math.Round(Math.Max(0, Math.Min(100, (dt - di) * 100.0 / dt)), 1);
                }
                _prevIdle = i; _prevTotal = t;
                return pct;
            }
            catch { return null; }
        }
        /// <summary>
        /// Uses physical memory only. With 16 GiB total and 4 GiB available: total 16.0, used 12.0,
        /// 75.0 percent. Zero total returns false.
        /// </summary>
        private static bool QueryRamFast(out double totalGb, out double usedGb, out double pct)
        {
            totalGb=usedGb=pct=0;
            try
            {
                var m = new MemStatusEx { dwLength = (uint)Marshal.SizeOf(typeof(MemStatusEx)) };
                if (!GlobalMemoryStatusEx(ref m) || m.ullTotalPhys == 0) return false;
                double total = m.ullTotalPhys, avail = m.ullAvailPhys;
                totalGb = Math.Round(total / (1024.0*1024*1024), 2);
                usedGb = Math.Round((total - avail) / (1024.0*1024*1024), 2);
                pct = Math.Round((total - avail) * 100.0 / total, 1);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps one long-running GPU tool that prints a line every ten seconds, and relaunches it
        /// only after it has exited and the retry time has passed. The retry time is set before
        /// launching, so even after a successful start a replacement is held back for two minutes.
        /// </summary>
        private void EnsureGpuReader() {
            try { if (_smi != null && !_smi.HasExited) return; } catch { }
            if (_stop.WaitOne(0) || DateTime.UtcNow < _smiNextTry) return;
            _smiNextTry = DateTime.UtcNow.AddMinutes(2);
            try {
                var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=utilization.gpu,temperature.gpu --format=csv,noheader,nounits -l 10") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                var p = Process.Start(psi);
                if (p == null) return;
                _smi = p;
                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                // Each launch gets its own reader thread, bound to that process through the
                // captured variable.
                new Thread(() => GpuReadLoop(p)) { IsBackground = true, Name = "DragonSmoothMonitorGpu" }.Start();
            }
            catch (System.ComponentModel.Win32Exception) { _smiNextTry = DateTime.UtcNow.AddMinutes(30); }
            catch { }
        }
        /// <summary>
        /// Each line is read as "utilization, temperature"; a field that does not parse becomes
        /// null, and the stamp is updated even then. When the tool prints several lines per round,
        /// the last one read is kept. The loop ends when output closes, on exit or on kill.
        /// </summary>
        private void GpuReadLoop(Process p) {
            try { string line; while ((line = p.StandardOutput.ReadLine()) != null) {
                var f = line.Split(',');
                double u = 0, t = 0; bool hasU = f.Length > 0 && double.TryParse(f[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out u);
                bool hasT = f.Length > 1 && double.TryParse(f[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out t);
                lock (_gpuLock) { _gpuUtil = hasU ? u : (double?)null; _gpuTemp = hasT ? t : (double?)null; _gpuStamp = DateTime.UtcNow; }
            } } catch { }
        }
        /// <summary>
        /// Readings older than 45 seconds, four and a half missed rounds of output, count as
        /// unknown.
        /// </summary>
        private void GetGpuCached(out double? util, out double? temp) {
            EnsureGpuReader();
            lock (_gpuLock) { if (DateTime.UtcNow - _gpuStamp < TimeSpan.FromSeconds(45)) { util=_gpuUtil; temp=_gpuTemp; } else { util=null;temp=null; } }
        }
        /// <summary>
        /// After a query finds nothing, no new query is made for five minutes; while readings
        /// succeed, every call queries again.
        /// </summary>
        private double? GetCpuTempCached() { if (DateTime.UtcNow < _cpuTempNextTry) return null; var v = QueryCpuTemperature(); if (v == null) _cpuTempNextTry = DateTime.UtcNow.AddMinutes(5); return v; }
        /// <summary>
        /// At a ten-second heartbeat, the list is rebuilt roughly every third cycle.
        /// </summary>
        private List<Dictionary<string,object>> GetProcessesCached() { if (_procCache == null || DateTime.UtcNow - _procStamp > TimeSpan.FromSeconds(30)) { _procCache = TopProcesses(24); _procStamp = DateTime.UtcNow; } return _procCache; }

        /// <summary>
        /// Averages LoadPercentage over all processor instances from WMI; null when none report a
        /// value or the query fails.
        /// </summary>
        private static double? QueryCpuPercent()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor"))
                {
                    var vals = new List<double>();
                    foreach (ManagementObject o in s.Get()) if (o["LoadPercentage"] != null) vals.Add(Convert.ToDouble(o["LoadPercentage"]));
                    return vals.Count > 0 ? (double?)Math.Round(vals.Average(),1) : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// WMI gives these sizes in kilobytes, so dividing by 1024 twice gives gigabytes: 16777216
        /// KB is 16.0. Only the first result is used.
        /// </summary>
        private static bool QueryRam(out double totalGb, out double usedGb, out double pct)
        {
            totalGb = usedGb = pct = 0;
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in s.Get())
                    {
                        double total = Convert.ToDouble(o["TotalVisibleMemorySize"]), free = Convert.ToDouble(o["FreePhysicalMemory"]);
                        if (total <= 0) return false;
                        totalGb = Math.Round(total / 1024.0 / 1024.0, 2);
                        usedGb = Math.Round((total - free) / 1024.0 / 1024.0, 2);
                        pct = Math.Round((total - free) * 100.0 / total, 1);
                        return true;
                    }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// One-shot query: all output is read before the 2.5-second exit wait, and only the first
        /// non-empty line is parsed.
        /// </summary>
        private static void QueryNvidia(out double? util, out double? temp)
        {
            util = temp = null;
            try
            {
                var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=utilization.gpu,temperature.gpu --format=csv,noheader,nounits") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (var proc = Process.Start(psi))
                {
                    if (proc == null) return;
                    var output = proc.StandardOutput.ReadToEnd();
                    if (!proc.WaitForExit(2500)) { try { proc.Kill(); } catch { } return; }
                    var line = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (string.IsNullOrEmpty(line)) return;
                    var f = line.Split(',');
                    double v;
                    if (f.Length > 0 && double.TryParse(f[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) util = v;
                    if (f.Length > 1 && double.TryParse(f[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) temp = v;
                }
            } catch { }
        }

        /// <summary>
        /// Tries the two sensor namespaces in order and moves on when one cannot be reached. Names
        /// containing "cpu package" rank 0 and other names containing "cpu" or "core" rank 1; other
        /// names, and readings outside 0 to 150, are dropped. The lowest rank wins, then the
        /// highest value, so a package reading of 65 beats a core reading of 72.
        /// </summary>
        private static double? QueryCpuTemperature()
        {
            // Provider WMI od LibreHardwareMonitor/OpenHardwareMonitor. Wartości pozostają fizycznie ograniczone.
            foreach (var ns in new[] { @"root\LibreHardwareMonitor", @"root\OpenHardwareMonitor" })
            {
                try
                {
                    var scope = new ManagementScope(@"\\.\" + ns); scope.Connect();
                    using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Name,Value,SensorType FROM Sensor WHERE SensorType='Temperature'")))
                    {
                        var vals = new List<Tuple<int,double>>();
                        foreach (ManagementObject o in s.Get())
                        {
                            string name = Convert.ToString(o["Name"] ?? "").ToLowerInvariant();
                            double v;
                            if (!double.TryParse(Convert.ToString(o["Value"]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                            int rank = name.Contains("cpu package") ? 0 : ((name.Contains("cpu") || name.Contains("core")) ? 1 : 5);
                            if (rank < 5 && v > 0 && v < 150) vals.Add(Tuple.Create(rank, v));
                        }
                        if (vals.Count > 0) return Math.Round(vals.OrderBy(x=>x.Item1).ThenByDescending(x=>x.Item2).First().Item2,1);
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Used share of the drive holding the system directory: 500 GB total with 125 GB free
        /// gives 75.0. Drives that are not ready or report no size give null.
        /// </summary>
        private static double? QuerySystemDiskPercent()
        {
            try
            {
                var sys = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                if (!sys.IsReady || sys.TotalSize <= 0) return null;
                return Math.Round((sys.TotalSize - sys.AvailableFreeSpace) * 100.0 / sys.TotalSize, 1);
            }
            catch { return null; }
        }

        /// <summary>
        /// Processes whose properties throw are skipped, and every Process object is disposed.
        /// Names are cut to 160 characters, and the list is sorted by working set, largest first,
        /// keeping at most limit entries.
        /// </summary>
        private static List<Dictionary<string, object>> TopProcesses(int limit)
        {
            var list = new List<Dictionary<string, object>>();
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try { list.Add(new Dictionary<string, object> { { "pid", p.Id }, { "name", (p.ProcessName ?? "process").Substring(0, Math.Min((p.ProcessName ?? "process").Length, 160)) }, { "memory_bytes", p.WorkingSet64 }, { "memory_percent", 0.0 } }); }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
                list = list.OrderByDescending(x => Convert.ToInt64(x["memory_bytes"])).Take(limit).ToList();
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Does nothing without a device id. A 401 or 403 rejects the token and returns without
        /// throwing; any other non-2xx status throws so WorkerLoop logs it. Success records the
        /// time, clears the error and runs any "commands" array in the reply.
        /// </summary>
        private void PostHeartbeat(string token, Dictionary<string, object> telemetry)
        {
            string deviceUid = GetDeviceUid();
            if (string.IsNullOrEmpty(deviceUid)) return;
            var payload = new Dictionary<string, object> {
                { "device_uid", deviceUid }, { "machine_name", Environment.MachineName }, { "os_name", Environment.OSVersion.VersionString },
                { "app_version", "60.1.7" }, { "monitor_version", "3.2.0" }, { "agent_role","monitor" }, { "telemetry", telemetry }
            };
            HttpStatusCode status; string response = PostJson("/api/desktop/heartbeat", payload, token, out status);
            if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden) { RejectCurrentToken(token); _lastError = "Konto/usługa wymaga ponownego sparowania.";
                return; }
            if ((int)status < 200 || (int)status >= 300) throw new InvalidOperationException("HTTP " + (int)status);
            _lastCloudOkUtc = DateTime.UtcNow; _lastError = "";
            Dictionary<string, object> doc = null;
            try { doc = _json.DeserializeObject(response) as Dictionary<string, object>; } catch { }
            object commandsRaw;
            if (doc != null && doc.TryGetValue("commands", out commandsRaw))
                ExecuteCommands(token, commandsRaw as object[]);
        }

        /// <summary>
        /// Only "shutdown" and "kill_process" are handled; other kinds are skipped without an ack.
        /// Each handled command with an id is acknowledged with its outcome, and a failed ack is
        /// ignored.
        /// </summary>
        private void ExecuteCommands(string token, object[] commands)
        {
            if (commands == null) return;
            foreach (var raw in commands) {
                var c = raw as Dictionary<string, object>; if (c == null) continue;
                string id = Str(c, "id"), kind = Str(c, "kind"); bool ok=false; string detail="";
                try {
                    if (kind == "shutdown") {
                        // Schedules a system shutdown 15 seconds out with a message.
                        Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 15 /c \"Dragon Smooth: zdalne wyłączenie komputera\"") { UseShellExecute=false, CreateNoWindow=true }); ok=true;
                    } else if (kind == "kill_process") {
                        var payload = c.ContainsKey("payload") ? c["payload"] as Dictionary<string, object> : null;
                        int pid=0; if (payload != null) int.TryParse(Str(payload, "pid"), out pid);
                        // A missing payload or a pid that does not parse leaves pid at 0, which
                        // this check rejects along with 1 to 4 and this service's own process.
                        if (pid <= 4 || pid == Process.GetCurrentProcess().Id) throw new InvalidOperationException("Niedozwolony PID");
                        using (var proc = Process.GetProcessById(pid)) proc.Kill(); ok=true;
                    } else
                        continue;
                } catch (Exception ex) { detail = SafeMessage(ex); }
                if (!string.IsNullOrEmpty(id)) {
                    HttpStatusCode status;
                    try { PostJson("/api/desktop/command/ack", new Dictionary<string,object>{ {"command_id",id},{"ok",ok},{"detail",detail} }, token, out status); } catch { }
                }
            }
        }

        /// <summary>
        /// The base URL comes from the DRAGON_SMOOTH_CLOUD_URL environment variable, falling back
        /// to a built-in default, and a trailing slash is trimmed so the path joins cleanly.
        /// Timeouts are ten seconds.
        /// </summary>
        private string PostJson(string path, object payload, string token, out HttpStatusCode status)
        {
            string serviceBaseUrl = Environment.GetEnvironmentVariable("DRAGON_SMOOTH_CLOUD_URL") ?? "https://monitor.example";
            var body = Encoding.UTF8.GetBytes(_json.Serialize(payload));
            var req = (HttpWebRequest)WebRequest.Create(serviceBaseUrl.TrimEnd('/') + path);
            req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json"; req.Timeout = 10000; req.ReadWriteTimeout = 10000;
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            req.ContentLength = body.Length;
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    status = resp.StatusCode;
                    using (var r = new StreamReader(resp.GetResponseStream())) return r.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Non-2xx answers arrive as a WebException carrying the response, so the status
                // and body are still returned; errors with no response are rethrown.
                var resp = ex.Response as HttpWebResponse; if (resp == null) throw;
                status = resp.StatusCode;
                using (resp) using (var r = new StreamReader(resp.GetResponseStream())) return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Appends one UTC line in round-trip format. Once the file passes 2 MiB after a write, it
        /// becomes monitor.log.1, replacing any earlier backup, so at most one backup is kept. All
        /// errors are swallowed.
        /// </summary>
        private void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(_root);
                File.AppendAllText(_logPath, DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine, new UTF8Encoding(false));
                // Prosta, bezpieczna rotacja maleńkiego logu watchdoga. Nie blokuj startu przy błędzie.
                var fi = new FileInfo(_logPath);
                if (fi.Exists && fi.Length > 2 * 1024 * 1024) {
                    var backup = _logPath + ".1";
                    try { if (File.Exists(backup)) File.Delete(backup); File.Move(_logPath, backup); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// A null exception gives "error", an empty message falls back to the type name, and
        /// anything longer than 300 characters is cut to 300.
        /// </summary>
        private static string SafeMessage(Exception ex)
        {
            string m = ex == null ? "error" : ex.Message;
            if (string.IsNullOrEmpty(m)) m = ex.GetType().Name;
            return m.Length > 300 ? m.Substring(0, 300) : m;
        }
    }
}
