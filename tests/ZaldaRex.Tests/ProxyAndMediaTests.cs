using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace SolneVo.Tests
{
    /// <summary>The stream proxy, catch-up and downloads against the IPTV stand-in's test media, with one Xtream playlist.</summary>
    [TestFixture]
    public class ProxyAndMediaTests
    {
        private ProgramHost host;

        private static List<Dictionary<string, object>> L(object o) => ((IEnumerable)o).Cast<Dictionary<string, object>>().ToList();
        private byte[] Bytes(string url) => host.Http.GetByteArrayAsync(url).Result;
        private int Status(string url) => (int)host.Http.GetAsync(url).Result.StatusCode;
        private string Media(string kind, string file) => host.IptvUrl + "/" + kind + "/demo/demo/" + file;

        [OneTimeSetUp]
        public void Start()
        {
            host = new ProgramHost();
            host.Post("/api/playlist/add-xtream", new { name = "Main", serverUrl = host.IptvUrl, username = "demo", password = "demo" });
            ProgramHost.WaitFor(() => L(host.Get("/api/state")["playlists"]).Any(p => Convert.ToInt32(p["channelCount"]) > 0), 90, "playlist sync");
        }

        [OneTimeTearDown] public void Stop() => host?.Dispose();

        [Test]
        public void HlsProxyRewritesTheManifestAndItsSegmentsLoad()
        {
            var r = host.Http.GetAsync(host.BaseUrl + "/proxy/hls?url=" + Uri.EscapeDataString(Media("live", "101.m3u8"))).Result;
            Assert.That((int)r.StatusCode, Is.EqualTo(200));
            StringAssert.Contains("mpegurl", r.Content.Headers.ContentType.MediaType);
            var uris = r.Content.ReadAsStringAsync().Result.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            Assert.That(uris, Is.Not.Empty);
            Assert.That(uris, Has.All.StartWith(host.BaseUrl + "/proxy/stream?url=" + Uri.EscapeDataString(host.IptvUrl + "/live/demo/demo/")));
            Assert.That(Bytes(uris[0])[0], Is.EqualTo(0x47), "an MPEG-TS segment through the proxy");
        }

        [Test]
        public void StreamProxyPassesTheProvidersBytes()
        {
            string movie = Media("movie", "1001.mp4");
            Assert.That(Bytes(host.BaseUrl + "/proxy/stream?url=" + Uri.EscapeDataString(movie)), Is.EqualTo(Bytes(movie)));
        }

        [Test]
        public void ProxyRefusesWhatItCannotServe()
        {
            Assert.That(Status(host.BaseUrl + "/proxy/hls"), Is.EqualTo(400), "no target");
            Assert.That(Status(host.BaseUrl + "/proxy/hls?url=" + Uri.EscapeDataString(Media("live", "999999.m3u8"))), Is.EqualTo(404), "the provider's status is passed on");
            // ffmpeg.exe is looked up beside the program only; none here, so the relay is unavailable.
            Assert.That(Status(host.BaseUrl + "/proxy/remux?url=" + Uri.EscapeDataString(Media("movie", "1001.mp4"))), Is.EqualTo(503));
        }

        [Test]
        public void CatchupUrlFollowsTheChannelsArchiveWindow()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long start = now - 7200;
            var r = host.Get("/api/catchup-url?streamId=101&startSec=" + start + "&endSec=" + (start + 1800));
            string time = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime.ToString("yyyy-MM-dd:HH-mm");
            Assert.That(r["url"], Is.EqualTo(Media("timeshift", "30/" + time + "/101.ts")));
            Assert.That(r["fallbackUrl"], Is.EqualTo(Media("timeshift", "30/" + time + "/101.m3u8")));
            Assert.That(Bytes((string)r["url"])[0], Is.EqualTo(0x47), "the archive plays from the provider");

            Assert.That(host.Get("/api/catchup-url?streamId=101&startSec=" + (now - 4 * 86400))["url"], Is.EqualTo(""), "older than the 3-day archive");
            Assert.That(host.Get("/api/catchup-url?streamId=101&startSec=" + (now + 60))["url"], Is.EqualTo(""), "in the future");
        }

        [Test]
        public void DownloadedMovieIsListedPlayedAndDeleted()
        {
            var queued = host.Post("/api/download", new { targetType = "MOVIE", targetId = "1001" });
            Assert.That(queued["queued"], Is.EqualTo(1));
            Dictionary<string, object> file = null;
            ProgramHost.WaitFor(() => (file = L(host.Get("/api/my-downloads")["items"]).FirstOrDefault(i => !(bool)i["isDownloading"])) != null, 60, "the finished download");
            Assert.That(file["relPath"], Is.EqualTo(Path.Combine("Movies", "The Silent Harbor.mp4")));
            Assert.That(Bytes(host.BaseUrl + (string)file["playUrl"]), Is.EqualTo(Bytes(Media("movie", "1001.mp4"))));

            Assert.That(host.Post("/api/delete-download", new { relPath = "../outside.mp4" })["ok"], Is.EqualTo(false));
            Assert.That(host.Post("/api/delete-download", new { relPath = file["relPath"] })["ok"], Is.EqualTo(true));
            Assert.That(L(host.Get("/api/my-downloads")["items"]), Is.Empty);
            Assert.That(Status(host.BaseUrl + (string)file["playUrl"]), Is.EqualTo(404));
        }

        [Test]
        public void RunningDownloadIsCancelled()
        {
            // A live channel never ends, so its download is still running when cancelled.
            host.Post("/api/download", new { targetType = "MOVIE", title = "Live capture", streamUrl = Media("live", "102.ts") });
            Dictionary<string, object> running = null;
            ProgramHost.WaitFor(() => (running = L(host.Get("/api/my-downloads")["items"]).FirstOrDefault(i => (bool)i["isDownloading"])) != null, 30, "the running download");
            Assert.That(host.Post("/api/cancel-download", new { id = running["id"] })["ok"], Is.EqualTo(true));
            Assert.That(host.Post("/api/cancel-download", new { id = running["id"] })["ok"], Is.EqualTo(false));
            Assert.That(L(host.Get("/api/my-downloads")["items"]).Where(i => (bool)i["isDownloading"]), Is.Empty);
        }
    }
}
