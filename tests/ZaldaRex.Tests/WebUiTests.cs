using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>The web UI from WebAssets/, served by the program and rendered by headless Chromium (Debian's chromium).</summary>
    [TestFixture]
    public class WebUiTests
    {
        [Test]
        public void PageListsTheProvidersChannelsAfterAPlaylistIsAdded()
        {
            using (var host = new ProgramHost())
            {
                host.Post("/api/playlist/add-xtream", new { name = "Main", serverUrl = host.IptvUrl, username = "demo", password = "demo" });
                ProgramHost.WaitFor(() => ((IEnumerable)host.Get("/api/state")["playlists"]).Cast<Dictionary<string, object>>().Any(p => Convert.ToInt32(p["channelCount"]) > 0), 90, "playlist sync");
                var psi = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync"
                    + " --user-data-dir=\"" + Path.Combine(host.Home, "chromium") + "\" --virtual-time-budget=5000 --dump-dom " + host.BaseUrl + "/#live")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                string dom;
                using (var p = Process.Start(psi))
                {
                    p.ErrorDataReceived += (_, e) => { };
                    p.BeginErrorReadLine();
                    dom = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(60000);
                }
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ProgramHost.Root, "stubs", "iptv_data.json")));
                var names = ((IEnumerable)data["live"]).Cast<Dictionary<string, object>>().Select(c => (string)c["name"]).ToList();
                int channelItems = dom.Split(new[] { "class=\"channel" }, StringSplitOptions.None).Length - 1;
                Assert.That(channelItems, Is.EqualTo(names.Count), dom);
                foreach (var n in names) StringAssert.Contains(n, dom);
            }
        }
    }
}
