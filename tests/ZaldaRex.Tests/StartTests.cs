using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    [TestFixture]
    public class StartTests
    {
        [Test]
        public void ProgramStartServesStateJson()
        {
            string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "ZaldaRex.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            string home = Path.Combine(Path.GetTempPath(), "zr-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                try
                {
                    string baseUrl = null;
                    var sw = Stopwatch.StartNew();
                    while (baseUrl == null && sw.Elapsed < TimeSpan.FromSeconds(60))
                    {
                        string line = p.StandardOutput.ReadLine();
                        if (line == null) break;
                        if (line.StartsWith("http://127.0.0.1:")) baseUrl = line.TrimEnd('/');
                    }
                    Assert.That(baseUrl, Is.Not.Null, "the program printed no base URL: " + p.StandardError.ReadToEnd());
                    using (var http = new HttpClient())
                    {
                        var r = http.GetAsync(baseUrl + "/api/state").Result;
                        Assert.That((int)r.StatusCode, Is.EqualTo(200));
                        StringAssert.StartsWith("application/json", r.Content.Headers.ContentType.MediaType);
                        var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.Content.ReadAsStringAsync().Result);
                        Assert.That(state, Is.Not.Empty);
                    }
                }
                finally
                {
                    try { p.Kill(); } catch { }
                }
            }
        }
    }
}
