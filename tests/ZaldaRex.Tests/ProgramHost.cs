// Test helper: starts the stand-ins from stubs/ on free local ports and the program itself (mono ZaldaRex.exe)
// in a fresh home, its .config pointing the bootstrap resolver at the DNS stand-in and the content base at the cloud stand-in,
// with Debian's ffmpeg linked where the program looks for ffmpeg.exe.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>
    /// Owns a temporary home, one program process and, when it started them, the stub processes;
    /// Dispose stops all of these.
    /// </summary>
    public sealed class ProgramHost : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test output folder to the first directory that contains
        /// stubs; null if there is none.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly int CloudPort = FreePort(), IptvPort = FreePort(), StalkerPort = FreePort(), DnsPort = FreeUdpPort();
        /// <summary>
        /// A new GUID per instance, so each device gets its own profile and data.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "zr-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set from the program's first printed loopback URL; null between StopApp and the next
        /// StartApp.
        /// </summary>
        public string BaseUrl { get; private set; }
        public string IptvUrl => "http://127.0.0.1:" + IptvPort;
        public string CloudUrl => "http://127.0.0.1:" + CloudPort;
        public string StalkerUrl => "http://127.0.0.1:" + StalkerPort;
        public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Holds only stub processes; the program is kept in _app.
        /// </summary>
        private readonly List<Process> _procs = new List<Process>();
        private Process _app;
        /// <summary>
        /// Written from both the output and the error handlers, which may run on different threads,
        /// hence the locks.
        /// </summary>
        private readonly StringBuilder _appLog = new StringBuilder();

        public ProgramHost(bool stubs = true)
        {
            Directory.CreateDirectory(Home);
            if (stubs)
            {
                string stubDir = Path.Combine(Root, "stubs");
                StartStub(stubDir, "iptv_provider_stub.py", "--port " + IptvPort + " --user demo --pass demo", IptvUrl + "/player_api.php");
                StartStub(stubDir, "stalker_portal_stub.py", "--port " + StalkerPort + " --stream-base " + IptvUrl, StalkerUrl + "/");
                StartStub(stubDir, "cloud_api_stub.py", "--port " + CloudPort + " --server-code DEMO=" + IptvUrl, CloudUrl + "/");
                StartStub(stubDir, "dns_ptr_stub.py", "--port " + DnsPort + " --api 127.0.0.1:" + CloudPort + " --server-code DEMO=127.0.0.1:" + IptvPort, null);
            }
            StartApp();
        }

        /// <summary>A second device: its own program and home, using the stand-ins of another host.</summary>
        public ProgramHost(ProgramHost stubsOf)
        {
            (CloudPort, IptvPort, StalkerPort, DnsPort) = (stubsOf.CloudPort, stubsOf.IptvPort, stubsOf.StalkerPort, stubsOf.DnsPort);
            Directory.CreateDirectory(Home);
            StartApp();
        }

        /// <summary>
        /// Each call recopies the exe, config and WebAssets into the same Home/bin, so a restart
        /// keeps the saved profile and data.
        /// </summary>
        public void StartApp()
        {
            string bin = Path.Combine(Home, "bin");
            string src = TestContext.CurrentContext.TestDirectory;
            Directory.CreateDirectory(bin);
            File.Copy(Path.Combine(src, "ZaldaRex.exe"), Path.Combine(bin, "ZaldaRex.exe"), true);
            // Replace only changes exact matches of these shipped addresses; any other address in
            // the config reaches the program unchanged.
            string config = File.ReadAllText(Path.Combine(src, "ZaldaRex.exe.config")).Replace("127.0.0.1:8753", "127.0.0.1:" + DnsPort)
                .Replace("127.0.0.1:8790", "127.0.0.1:" + CloudPort);
            File.WriteAllText(Path.Combine(bin, "ZaldaRex.exe.config"), config);
            // Debian's ffmpeg where the program looks for ffmpeg.exe: ZaldaRex/engine under local app data ($XDG_DATA_HOME).
            string engine = Path.Combine(Home, "data", "ZaldaRex", "engine");
            Directory.CreateDirectory(engine);
            // ln -sf replaces a link left by an earlier start, and WaitForExit makes sure the link
            // exists before the program launches.
            Process.Start(new ProcessStartInfo("sh", "-c 'ln -sf \"$(command -v ffmpeg)\" \"" + engine + "/ffmpeg.exe\"'") { UseShellExecute = false }).WaitForExit();
            Directory.CreateDirectory(Path.Combine(bin, "WebAssets"));
            foreach (var f in Directory.GetFiles(Path.Combine(src, "WebAssets"))) File.Copy(f, Path.Combine(bin, "WebAssets", Path.GetFileName(f)), true);
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ZaldaRex.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = bin };
            // Pointing HOME and the XDG folders into Home keeps two devices on one machine from
            // sharing settings or data.
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, "config");
            // Turns on Mono's path mapping for case and separators in the program's file paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var ready = new ManualResetEventSlim();
            _app = Process.Start(psi);
            _app.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (_appLog) _appLog.AppendLine(e.Data);
                if (BaseUrl == null && e.Data.StartsWith("http://127.0.0.1:")) { BaseUrl = e.Data.Trim().TrimEnd('/'); ready.Set(); }
            };
            _app.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_appLog) _appLog.AppendLine(e.Data); };
            _app.BeginOutputReadLine();
            _app.BeginErrorReadLine();
            // On timeout the exception carries everything the program printed.
            if (!ready.Wait(TimeSpan.FromSeconds(60))) throw new InvalidOperationException("the program printed no base URL: " + _appLog);
        }

        public void StopApp()
        {
            // Kill errors, such as a process that has already exited, are ignored; the wait is
            // capped at 5 seconds.
            try { _app.Kill(); _app.WaitForExit(5000); } catch { }
            // Clearing BaseUrl lets the next StartApp's handler accept the new process's URL.
            BaseUrl = null;
        }

        public void StopStub(string script)
        {
            // Matches by script name in the arguments; stopped processes stay in _procs, and
            // Dispose's later Kill on them is caught.
            foreach (var p in _procs) if (p.StartInfo.Arguments.Contains(script)) try { p.Kill(); p.WaitForExit(5000); } catch { }
        }

        private void StartStub(string dir, string script, string args, string probeUrl)
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, script) + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            var p = Process.Start(psi);
            // Empty handlers still drain the redirected pipes, so a stub that writes a lot does
            // not block on a full pipe.
            p.OutputDataReceived += (_, e) => { };
            p.ErrorDataReceived += (_, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _procs.Add(p);
            var sw = Stopwatch.StartNew();
            // Any HTTP response counts as ready, even an error status; failed connections retry
            // every 200 ms, and after 60 seconds it goes on without error.
            while (probeUrl != null && sw.Elapsed < TimeSpan.FromSeconds(60))
            {
                try { Http.GetAsync(probeUrl).Result.Dispose(); return; } catch { Thread.Sleep(200); }
            }
            if (probeUrl == null) Thread.Sleep(300);
        }

        /// <summary>
        /// Json asserts status 200, so a failing route stops the test with the URL and body in the
        /// message.
        /// </summary>
        public Dictionary<string, object> Get(string pathAndQuery) => Json(Http.GetAsync(BaseUrl + pathAndQuery).Result);

        public Dictionary<string, object> Post(string path, object body) => PostTo(BaseUrl + path, body);

        /// <summary>A POST to the cloud stand-in, as its pairing page or its operator sends it.</summary>
        public Dictionary<string, object> PostCloud(string path, object body) => PostTo(CloudUrl + path, body);

        /// <summary>
        /// The body object, often anonymous, is sent as UTF-8 JSON.
        /// </summary>
        private Dictionary<string, object> PostTo(string url, object body) =>
            Json(Http.PostAsync(url, new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json")).Result);

        /// <summary>Adds the provider stand-in's Xtream account under the name and waits until its channels are synced.</summary>
        public void AddXtream(string name)
        {
            // Sync counts as done once the named playlist reports more than zero channels;
            // Convert.ToInt32 accepts whatever numeric type the deserializer produced.
            Assert.That(Post("/api/playlist/add-xtream", new { name, serverUrl = IptvUrl, username = "demo", password = "demo" })["ok"], Is.EqualTo(true));
            WaitFor(() => ((IEnumerable)Get("/api/state")["playlists"]).Cast<Dictionary<string, object>>().Any(p => (string)p["name"] == name && Convert.ToInt32(p["channelCount"]) > 0), 90, "sync of " + name);
        }

        public static Dictionary<string, object> Json(HttpResponseMessage r)
        {
            // The body is read before the status assert so the failure message can include it.
            string text = r.Content.ReadAsStringAsync().Result;
            Assert.That((int)r.StatusCode, Is.EqualTo(200), r.RequestMessage.RequestUri + " " + text);
            // MaxJsonLength is raised because the serializer's default limit can reject large
            // catalog responses.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(text);
        }

        /// <summary>
        /// A new pairing code, asked for only once the start-up pairing session has its code, so that
        /// session cannot replace the new one.
        /// </summary>
        public string NewPairingCode()
        {
            WaitForStartupPairingCode();
            return (string)Post("/api/pair/refresh", new { })["code"];
        }

        /// <summary>Waits until start-up has reached its playlist step, where it starts its pairing session.</summary>
        public void WaitForStartupPairingCode() =>
            WaitFor(() => ((Dictionary<string, object>)Get("/api/state")["pairing"])["code"] != null, 60, "the start-up pairing code");

        /// <summary>Polls until the condition holds, or fails after the timeout.</summary>
        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                // Exceptions from the condition count as not yet true; it polls every 300 ms.
                try { if (condition()) return; } catch { }
                Thread.Sleep(300);
            }
            // Assert.Fail throws, so callers never go on after a timeout.
            Assert.Fail("timed out waiting for " + what);
        }

        public void Dispose()
        {
            // Stub processes are killed without waiting for them to exit.
            StopApp();
            foreach (var p in _procs) try { p.Kill(); } catch { }
            Http.Dispose();
        }

        public static int FreePort()
        {
            // Port 0 makes the OS choose a free port, which is read back and then released for the
            // stub to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static int FreeUdpPort()
        {
            // Same approach on UDP: the socket bound to port 0 reports its port and is closed by
            // using.
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        private static string FindRoot()
        {
            var d = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d?.FullName;
        }
    }
}
