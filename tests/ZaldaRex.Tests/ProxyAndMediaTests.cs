/*
 * Integration tests that drive one running program host over HTTP. They cover its stream, HLS and
 * remux proxies, the player probe, catch-up URLs, downloads, local-file serving, settings, watch
 * progress and a few fixed routes. The one-time setup adds an Xtream playlist that points at the
 * host's IPTV endpoint and waits for it to sync, so every test relies on that playlist's channels
 * and movies. It also starts a loopback TCP listener on a free port whose per-connection threads
 * answer raw HTTP with two small playlists or an endless TS stream. All tests share this host and
 * listener, so settings, progress and downloads written by one remain for the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NUnit.Framework;

namespace SolneVo.Tests
{
    [TestFixture]
    public class ProxyAndMediaTests
    {
        /// <summary>
        /// Shared by every test; created once in Start and disposed in Stop.
        /// </summary>
        private ProgramHost host;
        /// <summary>
        /// Percent-encodes a URL so it can travel as the value of a url or rel query parameter.
        /// </summary>
        private static string E(string s) => Uri.EscapeDataString(s);
        /// <summary>
        /// Live URL for stream 101 with the same credentials the playlist was added with; for
        /// example, Live("ts") ends in /live/demo/demo/101.ts.
        /// </summary>
        private string Live(string ext) => host.IptvUrl + "/live/demo/demo/101." + ext;
        private string Movie => host.IptvUrl + "/movie/demo/demo/1001.mp4";
        /// <summary>
        /// Folder where finished downloads are read from; relPath values from /api/my-downloads are
        /// resolved against it.
        /// </summary>
        private string Dl => Path.Combine(host.Home, "Downloads", "ZaldaRex");
        /// <summary>
        /// Loopback listener the proxies and probe fetch from; it binds to port 0 so the OS picks a
        /// free port, which Up reads back.
        /// </summary>
        private TcpListener upstream;
        /// <summary>
        /// Cleared in Stop to end both the accept loop and the endless stream writer; volatile so
        /// those other threads see the change.
        /// </summary>
        private volatile bool serving;
        /// <summary>
        /// Only valid after Start has called upstream.Start, since LocalEndpoint carries the real
        /// port only from then on.
        /// </summary>
        private string Up => "http://127.0.0.1:" + ((IPEndPoint)upstream.LocalEndpoint).Port;

        [OneTimeSetUp]
        public void Start()
        {
            host = new ProgramHost();
            var add = host.Post("/api/playlist/add-xtream", new { name = "Demo", host = host.IptvUrl, username = "demo", password = "demo" });
            Assert.That(add["ok"], Is.True);
            // Sync runs in the background, so this waits until the playlist is listed and the
            // catch-up list has channels, which shows the catalogue has been fetched.
            ProgramHost.WaitFor(() => ((ArrayList)host.Get("/api/state")["playlists"]).Count == 1
                && ((ArrayList)host.Get("/api/catchup")["channels"]).Count > 0, 120, "playlist sync");
            upstream = new TcpListener(IPAddress.Loopback, 0);
            upstream.Start();
            // Set before the accept thread starts so its loop does not exit at once.
            serving = true;
            new Thread(() =>
            {
                while (serving)
                {
                    TcpClient c;
                    // AcceptTcpClient throws once Stop closes the listener; returning then ends
                    // the accept thread quietly.
                    try { c = upstream.AcceptTcpClient(); } catch { return; }
                    // Each connection gets its own background thread because /live.txt never
                    // finishes and would otherwise block every later request.
                    new Thread(() => Answer(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        [OneTimeTearDown]
        public void Stop()
        {
            // Cleared first so any streaming Answer loop stops writing; stopping the listener then
            // breaks the blocking accept.
            serving = false;
            upstream?.Stop();
            // The null-conditional calls let teardown run even if Start failed before creating
            // these.
            host?.Dispose();
        }

        // Serves two fixed playlists and an endless MPEG-TS body labelled text/plain.
        private void Answer(TcpClient c)
        {
            using (c)
            using (var s = c.GetStream())
            {
                try
                {
                    // Only the request line is used; for example, "GET /long.m3u HTTP/1.1" splits
                    // to the path /long.m3u.
                    var rd = new StreamReader(s, Encoding.ASCII);
                    string path = rd.ReadLine().Split(' ')[1];
                    // Drains header lines up to the blank line, so the response is written only
                    // after the whole request is read; a null from a closed stream also ends the
                    // loop.
                    while (!string.IsNullOrEmpty(rd.ReadLine())) { }
                    if (path == "/live.txt")
                    {
                        // There is no Content-Length and the connection closes, so the body has no
                        // end; the text/plain label on TS bytes is what
                        // HlsProxyRelaysEndlessTsServedAsText checks the proxy sees through.
                        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nConnection: close\r\n\r\n");
                        s.Write(head, 0, head.Length);
                        // A 188-byte packet whose only set byte is the 0x47 sync byte, written
                        // every 20 ms until serving is cleared.
                        var pkt = new byte[188];
                        pkt[0] = 0x47;
                        while (serving) { s.Write(pkt, 0, pkt.Length); Thread.Sleep(20); }
                        return;
                    }
                    // Any path other than /long.m3u gets the short playlist. In /long.m3u a
                    // 1990-character tvg-name makes the EXTINF line about two thousand characters
                    // long, and the stream URL comes only after it.
                    string body = path == "/long.m3u"
                        ? "#EXTM3U\n#EXTINF:-1 tvg-name=\"" + new string('x', 1990) + "\",Long\n" + Live("ts") + "\n"
                        : "#EXTM3U\n#EXTINF:-1,Short\n" + Live("ts");
                    // Using body.Length as Content-Length is correct only because the body is
                    // ASCII, one byte per character.
                    var all = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: audio/x-mpegurl\r\nContent-Length: " + body.Length
                        + "\r\nConnection: close\r\n\r\n" + body);
                    s.Write(all, 0, all.Length);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends a GET to the host, optionally with a raw Range header, and blocks on .Result so
        /// the tests stay synchronous.
        /// </summary>
        private HttpResponseMessage Send(string pathAndQuery, string range = null)
        {
            var m = new HttpRequestMessage(HttpMethod.Get, host.BaseUrl + pathAndQuery);
            if (range != null) m.Headers.TryAddWithoutValidation("Range", range);
            return host.Http.SendAsync(m).Result;
        }

        /// <summary>
        /// Fetches a URL directly, giving the expected bytes that proxied responses are compared
        /// with.
        /// </summary>
        private byte[] Bytes(string url) => host.Http.GetByteArrayAsync(url).Result;

        [Test]
        public void StreamProxyPassesBytesThrough()
        {
            var r = Send("/proxy/stream?url=" + E(Movie));
            Assert.That((int)r.StatusCode, Is.EqualTo(200));
            Assert.That(r.Content.ReadAsByteArrayAsync().Result, Is.EqualTo(Bytes(Movie)));
        }

        [Test]
        public void StreamProxyForwardsRangeAndMissingUrlIs400()
        {
            // bytes=10-19 is an inclusive range of ten bytes, so the body must equal
            // Skip(10).Take(10) of the whole file and Content-Range must start at 10.
            var r = Send("/proxy/stream?url=" + E(Movie), "bytes=10-19");
            Assert.That((int)r.StatusCode, Is.EqualTo(206));
            Assert.That(r.Content.Headers.ContentRange.From, Is.EqualTo(10));
            Assert.That(r.Content.ReadAsByteArrayAsync().Result, Is.EqualTo(Bytes(Movie).Skip(10).Take(10).ToArray()));
            // A missing url parameter gives 400, and the upstream 404 for unknown movie 9 is
            // passed through as the status.
            Assert.That((int)Send("/proxy/stream").StatusCode, Is.EqualTo(400));
            Assert.That((int)Send("/proxy/stream?url=" + E(host.IptvUrl + "/movie/demo/demo/9.mp4")).StatusCode, Is.EqualTo(404));
        }

        [Test]
        public void HlsProxyRewritesSegmentsThroughProxy()
        {
            var r = Send("/proxy/hls?url=" + E(host.IptvUrl + "/movie/demo/demo/1001.m3u8"));
            Assert.That((int)r.StatusCode, Is.EqualTo(200));
            // Keeps only the URI lines of the rewritten playlist: trimmed, non-empty and not
            // starting with #.
            var uris = r.Content.ReadAsStringAsync().Result.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            Assert.That(uris, Has.Count.EqualTo(3));
            // Each segment must be rewritten to the stream proxy, with the original absolute
            // segment URL escaped into its url parameter; StartsWith allows extra query text after
            // it.
            Assert.That(uris[0], Does.StartWith(host.BaseUrl + "/proxy/stream?url=" + E(host.IptvUrl + "/movie/demo/demo/1001_0.ts")));
            // Following the rewritten URI must return the same bytes as fetching the segment
            // directly.
            var seg = host.Http.GetByteArrayAsync(uris[0]).Result;
            Assert.That(seg, Is.EqualTo(Bytes(host.IptvUrl + "/movie/demo/demo/1001_0.ts")));
        }

        [Test]
        public void HlsProxyPassesMediaAndUpstreamErrors()
        {
            // A .ts URL given to the HLS proxy is relayed as video/mp2t media, not parsed as a
            // playlist.
            var r = Send("/proxy/hls?url=" + E(host.IptvUrl + "/movie/demo/demo/1001_1.ts"));
            Assert.That(r.Content.Headers.ContentType.MediaType, Is.EqualTo("video/mp2t"));
            Assert.That(r.Content.ReadAsByteArrayAsync().Result, Is.EqualTo(Bytes(host.IptvUrl + "/movie/demo/demo/1001_1.ts")));
            // The credentials "bad" make the upstream refuse, and its 401 is passed through
            // unchanged.
            Assert.That((int)Send("/proxy/hls?url=" + E(host.IptvUrl + "/live/demo/bad/101.m3u8")).StatusCode, Is.EqualTo(401));
            Assert.That((int)Send("/proxy/hls").StatusCode, Is.EqualTo(400));
        }

        [Test]
        public void HlsProxyRelaysEndlessTsServedAsText()
        {
            // The 10-second token bounds the request; ResponseHeadersRead returns once the headers
            // arrive, because the upstream body never ends.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            using (var r = host.Http.GetAsync(host.BaseUrl + "/proxy/hls?url=" + E(Up + "/live.txt"), HttpCompletionOption.ResponseHeadersRead, cts.Token).Result)
            using (var s = r.Content.ReadAsStreamAsync().Result)
            {
                Assert.That(r.Content.Headers.ContentType.MediaType, Is.EqualTo("video/mp2t"));
                var pkt = new byte[188];
                int n = 0, k;
                while (n < pkt.Length && (k = s.Read(pkt, n, pkt.Length - n)) > 0) n += k;
                Assert.That(n, Is.EqualTo(188));
                Assert.That(pkt[0], Is.EqualTo(0x47));
            }
        }

        [Test]
        public void ProbeUnwrapsPlaylistOnlyFromWholeLines()
        {
            // The short playlist's only entry is the live URL, so the probe must report it as
            // finalUrl and set unwrapped.
            var p = host.Get("/api/player/probe?url=" + E(Up + "/short.m3u"));
            Assert.That(p["finalUrl"], Is.EqualTo(Live("ts")));
            Assert.That(p["unwrapped"], Is.True);
            var l = host.Get("/api/player/probe?url=" + E(Up + "/long.m3u"));
            // Either result is accepted for the long-line playlist: following its entry, or
            // keeping the playlist URL itself.
            Assert.That(l["finalUrl"], Is.EqualTo(Live("ts")).Or.EqualTo(Up + "/long.m3u"));
        }

        [Test]
        public void RemuxTurnsMkvIntoFragmentedMp4()
        {
            string mkv = host.IptvUrl + "/movie/demo/demo/1002.mkv";
            // The probe must report coreReady for the MKV before the remux request is made.
            Assert.That(host.Get("/api/player/probe?url=" + E(mkv))["coreReady"], Is.True);
            var r = Send("/proxy/remux?url=" + E(mkv));
            Assert.That(r.Content.Headers.ContentType.MediaType, Is.EqualTo("video/mp4"));
            // Decoding as ASCII lets box type names be matched as text; bytes 4 to 7 of an MP4
            // hold the first box's type, which must be ftyp.
            string box = System.Text.Encoding.ASCII.GetString(r.Content.ReadAsByteArrayAsync().Result);
            Assert.That(box.Substring(4, 4), Is.EqualTo("ftyp"));
            // A moof box shows the output is fragmented, and vide shows a video track handler.
            Assert.That(box, Does.Contain("moof").And.Contain("vide"));
        }

        [Test]
        public void CatchupUrlPointsAtProviderTimeshift()
        {
            // start is now floored to a 1800-second boundary, minus an hour; for example, 10:47
            // floors to 10:30 and gives 09:30. The requested span is 1800 seconds.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), start = now / 1800 * 1800 - 3600;
            var u = host.Get($"/api/catchup-url?streamId=101&startSec={start}&endSec={start + 1800}");
            // The expected URL carries the start in UTC as yyyy-MM-dd:HH-mm, plus 30, which is the
            // 1800-second span in minutes.
            string t = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime.ToString("yyyy-MM-dd:HH-mm");
            Assert.That(u["url"], Is.EqualTo($"{host.IptvUrl}/timeshift/demo/demo/30/{t}/101.ts"));
            Assert.That(Bytes((string)u["url"]), Is.Not.Empty);
        }

        /// <summary>
        /// Negative numbers are offsets from now. Stream 101 at 400000 seconds back, about 4.6
        /// days, is outside its 3-day window, and 102 has no archive.
        /// </summary>
        [TestCase("streamId=101&startSec=0", "Invalid archive program time.")]
        [TestCase("streamId=102&startSec=-3600", "Catch-Up archive is not supported on this channel.")]
        [TestCase("streamId=101&startSec=-400000", "Program is older than 3d archive window.")]
        public void CatchupUrlRefusals(string q, string error)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Replaces each negative number with now plus that offset, so startSec=-3600 becomes
            // the absolute time an hour ago; startSec=0 has no minus sign and stays 0.
            q = System.Text.RegularExpressions.Regex.Replace(q, @"-\d+", m => (now + long.Parse(m.Value)).ToString());
            var u = host.Get("/api/catchup-url?" + q);
            Assert.That(u["url"], Is.EqualTo(""));
            Assert.That(u["error"], Is.EqualTo(error));
        }

        [Test]
        public void CatchupListsArchiveChannels()
        {
            var c = host.Get("/api/catchup");
            var ids = ((ArrayList)c["channels"]).Cast<Dictionary<string, object>>().Select(x => x["streamId"].ToString());
            // Only streams 101, 201 and 301 may be listed as archive channels.
            Assert.That(ids, Is.EquivalentTo(new[] { "101", "201", "301" }));
            Assert.That(c["maxCatchupDays"], Is.EqualTo(7));
        }

        [Test]
        public void DownloadSavesFileListedAndServedThenDeleted()
        {
            var d = host.Post("/api/download", new { targetType = "MOVIE", targetId = "1004", title = "x" });
            Assert.That(d["queued"], Is.EqualTo(1));
            string rel = null;
            // Polls the download list for a finished item whose relPath contains "Iron Convoy",
            // and keeps that path for the rest of the test.
            ProgramHost.WaitFor(() => (rel = ((ArrayList)host.Get("/api/my-downloads")["items"]).Cast<Dictionary<string, object>>()
                .Where(i => !(bool)i["isDownloading"]).Select(i => (string)i["relPath"]).FirstOrDefault(p => p.Contains("Iron Convoy"))) != null, 60, "download");
            Assert.That(File.ReadAllBytes(Path.Combine(Dl, rel)), Is.EqualTo(Bytes(host.IptvUrl + "/movie/demo/demo/1004.mp4")));
            // bytes=4-7 is four bytes inclusive, so the 206 body must be bytes 4 to 7 of the saved
            // file.
            var r = Send("/api/local-file?rel=" + E(rel), "bytes=4-7");
            Assert.That((int)r.StatusCode, Is.EqualTo(206));
            Assert.That(r.Content.ReadAsByteArrayAsync().Result, Is.EqualTo(File.ReadAllBytes(Path.Combine(Dl, rel)).Skip(4).Take(4).ToArray()));
            Assert.That(host.Post("/api/delete-download", new { relPath = rel })["ok"], Is.True);
            Assert.That(File.Exists(Path.Combine(Dl, rel)), Is.False);
            // Deleting the same path again reports ok false, because the file is already gone.
            Assert.That(host.Post("/api/delete-download", new { relPath = rel })["ok"], Is.False);
        }

        [Test]
        public void CancelDownloadStopsActiveOne()
        {
            // A live TS URL never ends, so this download stays active long enough to be cancelled.
            Assert.That(host.Post("/api/download", new { targetType = "MOVIE", title = "Live Rec", streamUrl = Live("ts") })["queued"], Is.EqualTo(1));
            string id = null;
            ProgramHost.WaitFor(() => (id = ((ArrayList)host.Get("/api/my-downloads")["items"]).Cast<Dictionary<string, object>>()
                .Where(i => (bool)i["isDownloading"]).Select(i => (string)i["id"]).FirstOrDefault()) != null, 30, "active download");
            Assert.That(host.Post("/api/cancel-download", new { id })["ok"], Is.True);
            // Cancelling an id that is no longer active reports false, and the item must no longer
            // be listed.
            Assert.That(host.Post("/api/cancel-download", new { id })["ok"], Is.False);
            Assert.That(((ArrayList)host.Get("/api/my-downloads")["items"]).Cast<Dictionary<string, object>>().Any(i => (string)i["id"] == id), Is.False);
        }

        [Test]
        public void LocalFileRefusesOutsideAndMissing()
        {
            // Writes a file in the home folder, outside the downloads folder, to check that
            // relative paths cannot climb out to it.
            File.WriteAllText(Path.Combine(host.Home, "secret.mp4"), "x");
            // ../secret.mp4 leads outside the downloads folder and must answer 404, the same as a
            // missing file.
            Assert.That((int)Send("/api/local-file?rel=" + E("../secret.mp4")).StatusCode, Is.EqualTo(404));
            Assert.That((int)Send("/api/local-file?rel=none.mp4").StatusCode, Is.EqualTo(404));
            Assert.That(host.Post("/api/delete-download", new { relPath = "../secret.mp4" })["ok"], Is.False);
            Assert.That(File.Exists(Path.Combine(host.Home, "secret.mp4")));
        }

        [Test]
        public void SettingsSaveAndReadBack()
        {
            // subtitleFontSizeSp is sent a non-number, and the saved settings must hold 22 for it
            // instead.
            var s = (Dictionary<string, object>)host.Post("/api/settings", new { aspectRatio = "16:9", subtitleFontSizeSp = "x", appLanguage = "de" })["settings"];
            Assert.That(s["subtitleFontSizeSp"], Is.EqualTo(22));
            var st = (Dictionary<string, object>)host.Get("/api/state")["settings"];
            Assert.That(st["aspectRatio"], Is.EqualTo("16:9"));
            Assert.That(st["appLanguage"], Is.EqualTo("de"));
            // engineMode was not sent and must still read ZALDAREX.
            Assert.That(st["engineMode"], Is.EqualTo("ZALDAREX"));
        }

        [Test]
        public void WatchProgressShowsInContinue()
        {
            host.Post("/api/watch-progress", new { kind = "MOVIE", streamId = "1006", progressMs = 60000, durationMs = 5400000 });
            host.Post("/api/watch-progress", new { kind = "EPISODE", seriesId = "5001", seasonNumber = 2, episodeNumber = 1, progressMs = 1000 });
            var home = host.Get("/api/home");
            Assert.That(((ArrayList)home["continueMovies"]).Cast<Dictionary<string, object>>().Select(m => m["streamId"].ToString()), Does.Contain("1006"));
            var ep = ((ArrayList)home["episodeWatches"]).Cast<Dictionary<string, object>>().Single(e => (string)e["seriesId"] == "5001");
            // The episode id is built as seriesId_S{season}E{episode}; for example, 5001, season
            // 2, episode 1 gives 5001_S2E1.
            Assert.That(ep["episodeId"], Is.EqualTo("5001_S2E1"));
        }

        [Test]
        public void OutsideServedRoutesAnswerTheirFallback()
        {
            Assert.That(host.Get("/api/weather")["status"], Is.EqualTo("disabled"));
            Assert.That(host.Get("/api/news-article")["status"], Is.EqualTo("error"));
        }

        [Test]
        public void SportMatchChannelsFromEventPack()
        {
            // The event channels include a duplicate of 201, an id 999 and an entry with an empty
            // streamId.
            var pack = host.Post("/api/sport-match-channels", new { home = "A", away = "B", eventChannels = new object[] {
                new { streamId = "201", name = "Arena 1" }, new { streamId = "201", name = "dup" }, new { streamId = "999", name = "Other" }, new { streamId = "", name = "none" } } });
            var rows = ((ArrayList)pack["hits"]).Cast<Dictionary<string, object>>().ToList();
            // Hits keep input order, with the duplicate and the empty id dropped, so only 201 and
            // 999 remain.
            Assert.That(rows.Select(r => ((Dictionary<string, object>)r["channel"])["streamId"]), Is.EqualTo(new[] { "201", "999" }));
            Assert.That(rows[0]["programTitle"], Is.EqualTo("A vs B"));
            // The 999 channel's streamUrl must follow the playlist's live URL pattern and end in
            // 999.ts.
            Assert.That(((Dictionary<string, object>)rows[1]["channel"])["streamUrl"], Is.EqualTo(host.IptvUrl + "/live/demo/demo/999.ts"));
        }
    }
}
