/*
 * UI tests that start a program host, open its pages in headless Chromium and drive them with
 * scripts sent through the DevTools protocol. Page launches the browser with a profile under the
 * host's home, reads the DevTools port from the file Chromium writes, and connects a WebSocket to
 * the page target. After that, each Eval or WaitFor call is one or more Runtime.evaluate round
 * trips. Tests add an Xtream playlist, act in the page, and check the result either in the page or
 * through the host's HTTP API.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>The web UI from WebAssets/, served by the program and driven in headless Chromium (Debian's chromium).</summary>
    [TestFixture]
    public class WebUiTests
    {
        [Test]
        public void PageListsTheProvidersChannelsAfterAPlaylistIsAdded()
        {
            using (var host = new ProgramHost())
            {
                host.AddXtream("Main");
                // Reads the stub catalogue to learn every live channel name the page should list.
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ProgramHost.Root, "stubs", "iptv_data.json")));
                var names = ((IEnumerable)data["live"]).Cast<Dictionary<string, object>>().Select(c => (string)c["name"]).ToList();
                using (var page = new Page(host, "/#live"))
                {
                    // The script yields the list's text only once the number of channel elements
                    // equals the catalogue count; before that it yields false, and WaitFor keeps
                    // polling.
                    string shown = page.WaitFor("document.querySelectorAll('#live-list .channel').length==" + names.Count + "&&$('#live-list').textContent");
                    foreach (var n in names) StringAssert.Contains(n, shown);
                }
            }
        }

        [Test]
        public void ChannelPlayedInThePageIsListedAsRecent()
        {
            using (var host = new ProgramHost())
            {
                host.AddXtream("Main");
                using (var page = new Page(host, "/#live"))
                {
                    // Once S.live has a second entry, clicks that channel and returns its
                    // streamId; the comma operator runs the click before the value is returned.
                    string streamId = page.WaitFor("S.live[1]&&(document.querySelectorAll('#live-list .channel')[1].click(),S.live[1].streamId)");
                    // The host records Recent on its side, so this polls the API until the played
                    // channel appears there.
                    ProgramHost.WaitFor(() => ((IEnumerable)host.Get("/api/live?catId=RECENT")["channels"]).Cast<Dictionary<string, object>>().Any(c => (string)c["streamId"] == streamId), 30, "the played channel in Recent");
                }
            }
        }

        [Test]
        public void CategoryHiddenInThePageIsListedAgainAfterUnhideAll()
        {
            using (var host = new ProgramHost())
            {
                host.AddXtream("Main");
                using (var page = new Page(host, "/#live"))
                {
                    // Format template whose script is true while the category select still has an
                    // option with the given value.
                    const string has = "[...$('#livecat').options].some(o=>o.value=='{0}')";
                    // Selects the fourth option and calls onchange by hand, because setting value
                    // does not raise the event; it yields undefined until the options are loaded.
                    string cat = page.WaitFor("(o=>o&&($('#livecat').value=o.value,$('#livecat').onchange(),o.value))($('#livecat').options[3])");
                    // Clicks the Hide button among the select's next sibling's children once it
                    // exists; click() returns undefined, so the trailing 1 gives WaitFor a truthy
                    // value.
                    page.WaitFor("(b=>b&&(b.click(),1))([...$('#livecat').nextElementSibling.children].find(b=>b.textContent=='Hide'))");
                    page.WaitFor("!" + string.Format(has, cat));
                    page.Eval("show('set');$('#unhide').click()");
                    page.WaitFor("$('#msg').textContent.includes('shown again')");
                    page.Eval("show('live')");
                    page.WaitFor(string.Format(has, cat));
                }
            }
        }

        [Test]
        public void ExpiredLicenceShowsOnlyTheActivationNotice()
        {
            using (var host = new ProgramHost())
            {
                host.AddXtream("Main");
                // The app is stopped before its profile is edited, so the restarted app reads the
                // edited file.
                host.StopApp();
                string profile = Directory.GetFiles(host.Home, "profile_v2.json", SearchOption.AllDirectories).Single();
                long past = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600;
                // Rewrites only the licenseExpiresAt number, setting it to an hour ago and leaving
                // the rest of the JSON unchanged.
                File.WriteAllText(profile, Regex.Replace(File.ReadAllText(profile), "\"licenseExpiresAt\":\\d+", "\"licenseExpiresAt\":" + past));
                host.StartApp();
                var state = host.Get("/api/state");
                Assert.That(state["isTrialExpired"], Is.EqualTo(true));
                using (var page = new Page(host, "/#live"))
                {
                    Assert.That(page.WaitFor("$('#gate a')?.href"), Is.EqualTo(state["activateUrl"]));
                    // While the gate shows, no visible nav, section or player and no channel
                    // element may exist; the count comes back as the text 0.
                    Assert.That(page.Eval("document.querySelectorAll('nav:not([hidden]),section:not([hidden]),#player:not([hidden]),.channel').length"), Is.EqualTo("0"));
                }
            }
        }

        [Test]
        public void LinkKeyTypedOnTheNewDeviceWithTheSourcesCodeLinksIt()
        {
            using (var a = new ProgramHost())
            using (var b = new ProgramHost(stubsOf: a))
            {
                a.AddXtream("Main");
                using (var pa = new Page(a, "/#acct"))
                using (var pb = new Page(b, "/#acct"))
                {
                    // Takes a's link key once it reads as four digits, a dash and four more
                    // digits.
                    string key = pa.WaitFor("$('#mykey').textContent.match(/^\\d{4}-\\d{4}$/)?.[0]");
                    pb.WaitFor("$('#linkf').key.value='" + key + "'");
                    pb.Eval("$('#linkf button').click()");
                    // The script gives an empty string until the verify form is shown, then the
                    // message text.
                    StringAssert.StartsWith("Enter the 4-digit code", pb.WaitFor("$('#verf').hidden?'':$('#lmsg').textContent"));
                    string code = pa.WaitFor("$('#links b')?.textContent");
                    pb.Eval("$('#verf').code.value='" + code + "';$('#verf button').click()");
                    // Waits for the verify form to hide again, then checks the message.
                    StringAssert.StartsWith("Verified", pb.WaitFor("$('#verf').hidden&&$('#lmsg').textContent"));
                    var pl = ((IEnumerable)b.Get("/api/state")["playlists"]).Cast<Dictionary<string, object>>().Single();
                    // After linking, b must hold exactly one playlist, with a's server URL.
                    Assert.That(pl["serverUrl"], Is.EqualTo(a.IptvUrl));
                }
            }
        }

        /// <summary>One page in headless Chromium, read and clicked through the DevTools protocol (Runtime.evaluate).</summary>
        private sealed class Page : IDisposable
        {
            private readonly Process proc;
            private readonly ClientWebSocket ws = new ClientWebSocket();
            /// <summary>
            /// Last DevTools message id; Eval increments it on every call and matches replies
            /// against it.
            /// </summary>
            private int id;

            public Page(ProgramHost host, string path)
            {
                string dir = Path.Combine(host.Home, "chromium");
                // --remote-debugging-port=0 makes Chromium pick a free port and write it to
                // DevToolsActivePort in the user data dir.
                proc = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync"
                    + " --remote-debugging-port=0 --user-data-dir=\"" + dir + "\" " + host.BaseUrl + path) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                // Output is read asynchronously so the redirected pipes cannot fill up and stall
                // the browser.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                string portFile = Path.Combine(dir, "DevToolsActivePort");
                // The port is the file's first line; waiting for more than one line means the file
                // has been fully written.
                ProgramHost.WaitFor(() => File.ReadAllLines(portFile).Length > 1, 60, "Chromium's DevTools port");
                // /json/list lists the open targets, and the first page target's
                // webSocketDebuggerUrl is the one connected to.
                var targets = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(host.Http.GetStringAsync("http://127.0.0.1:" + File.ReadAllLines(portFile)[0] + "/json/list").Result);
                ws.ConnectAsync(new Uri((string)targets.First(t => (string)t["type"] == "page")["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
            }

            /// <summary>The value of a script run in the page, as text; null when it has none or throws.</summary>
            public string Eval(string js)
            {
                // MaxJsonLength is raised so large evaluation results still deserialize.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var msg = Encoding.UTF8.GetBytes(ser.Serialize(new { id = ++id, method = "Runtime.evaluate", @params = new { expression = js, returnByValue = true } }));
                ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                // A reply can span several frames, so frames are gathered until EndOfMessage.
                var buf = new byte[1 << 16];
                while (true)
                {
                    var text = new MemoryStream();
                    WebSocketReceiveResult r;
                    do { r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result; text.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                    var reply = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
                    // Events and replies carrying other ids are skipped until the reply to this
                    // request arrives.
                    if (!reply.TryGetValue("id", out var rid) || Convert.ToInt32(rid) != id) continue;
                    var result = (Dictionary<string, object>)((Dictionary<string, object>)reply["result"])["result"];
                    // With returnByValue, the value sits under result.result.
                    return result.TryGetValue("value", out var v) ? Convert.ToString(v) : null;
                }
            }

            /// <summary>Polls the script until it gives a text other than empty or false.</summary>
            public string WaitFor(string js)
            {
                string v = null;
                // Convert.ToString renders booleans as True or False, so the false case is the
                // text "False"; a result of 0 arrives as "0" and counts as done. The last value
                // read is returned.
                ProgramHost.WaitFor(() => !string.IsNullOrEmpty(v = Eval(js)) && v != "False", 60, js);
                return v;
            }

            public void Dispose()
            {
                // Kill can throw if the process has already exited; such errors are ignored so the
                // socket is still disposed.
                try { proc.Kill(); proc.WaitForExit(5000); } catch { }
                ws.Dispose();
            }
        }
    }
}
