using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    [TestFixture]
    public class StalkerTests
    {
        private ProgramHost _host;
        private Dictionary<string, object> _pl;

        [OneTimeSetUp]
        public void Start()
        {
            _host = new ProgramHost();
            _pl = AddStalker(_host, _host.StalkerUrl.Substring(7) + "/c/", "00-1a-79-00-00-01");
        }

        [OneTimeTearDown]
        public void Stop() => _host?.Dispose();

        /// <summary>
        /// Generates a pairing code on the host and submits the portal to the cloud under it. It
        /// then polls state until the active playlist carries this MAC's name, syncing has stopped
        /// and a status is set, and returns that playlist.
        /// </summary>
        private static Dictionary<string, object> AddStalker(ProgramHost host, string portal, string mac)
        {
            string code = host.NewPairingCode();
            host.PostCloud("/api/v2/pair/submit/" + code, new { type = "STALKER", name = "Portal " + mac, serverUrl = portal, macAddress = mac });
            Dictionary<string, object> pl = null;
            ProgramHost.WaitFor(() =>
            {
                var st = host.Get("/api/state");
                pl = st["activePlaylist"] as Dictionary<string, object>;
                // Matching the name ties the wait to this portal, so an earlier playlist on the
                // same host is not mistaken for it.
                return pl != null && (string)pl["name"] == "Portal " + mac && !(bool)st["isSyncing"] && pl["status"] != null;
            }, 90, "the Stalker playlist to sync");
            return pl;
        }

        /// <summary>
        /// Returns the items of a list-valued field as an array, whatever collection type the
        /// deserializer produced.
        /// </summary>
        private static object[] Items(Dictionary<string, object> d, string key) => ((System.Collections.IEnumerable)d[key]).Cast<object>().ToArray();

        /// <summary>
        /// Reads one item's field as text, so numeric ids compare as strings.
        /// </summary>
        private static string Field(object item, string key) => Convert.ToString(((Dictionary<string, object>)item)[key]);

        [Test]
        public void AddedPortalSyncsChannelsMoviesAndSeries()
        {
            Assert.That(_pl["type"], Is.EqualTo("STALKER"));
            // The dashed, lower-case MAC given at pairing is stored upper-case and
            // colon-separated.
            Assert.That(_pl["macAddress"], Is.EqualTo("00:1A:79:00:00:01"));
            // The stored serverUrl is the portal base with its scheme restored and /c/ removed.
            Assert.That(_pl["serverUrl"], Is.EqualTo(_host.StalkerUrl));
            Assert.That(_pl["status"], Is.EqualTo("Active"));
            Assert.That(Items(_host.Get("/api/live"), "channels").Select(c => Field(c, "name")),
                Is.EquivalentTo(new[] { "Stand-in News", "Stand-in Sport", "Stand-in Kids" }));
            Assert.That(Items(_host.Get("/api/movies"), "movies").Length, Is.EqualTo(5));
            Assert.That(Items(_host.Get("/api/series"), "series").Select(s => Field(s, "name")),
                Is.EquivalentTo(new[] { "Harbour Lights", "Wild Coasts", "The Quiet Office" }));
        }

        [Test]
        public void ResolveTurnsCatalogueUrisIntoStreams()
        {
            var news = Items(_host.Get("/api/live"), "channels").First(c => Field(c, "streamId") == "101");
            var r = _host.Get("/api/stalker/resolve?url=" + Uri.EscapeDataString(Field(news, "streamUrl")));
            // On failure, the url field is shown as the assertion message.
            Assert.That(r["ok"], Is.True, Convert.ToString(r["url"]));
            // Live channels resolve to a stream URL with a play_token query, and the portal's /c/
            // page is returned as the referer.
            StringAssert.StartsWith(_host.IptvUrl + "/live/stalker/stalker/101.ts?play_token=", (string)r["url"]);
            Assert.That(r["referer"], Is.EqualTo(_host.StalkerUrl + "/c/"));
            var movie = Items(_host.Get("/api/movies"), "movies").First(m => Field(m, "streamId") == "203");
            r = _host.Get("/api/stalker/resolve?url=" + Uri.EscapeDataString(Field(movie, "streamUrl")));
            Assert.That(r["url"], Is.EqualTo(_host.IptvUrl + "/movie/stalker/stalker/203.mp4"));
        }

        [Test]
        public void SeriesDetailListsSeasonsWhoseEpisodesResolve()
        {
            var d = _host.Get("/api/series-detail?seriesId=303");
            var eps = (Dictionary<string, object>)d["episodesBySeason"];
            // Series 303 has seasons 1 to 3, keyed as strings and in order, with 2, 2 and 1
            // episodes.
            Assert.That(eps.Keys, Is.EqualTo(new[] { "1", "2", "3" }));
            Assert.That(eps.Values.Select(v => ((System.Collections.IEnumerable)v).Cast<object>().Count()), Is.EqualTo(new[] { 2, 2, 1 }));
            var ep = ((System.Collections.IEnumerable)eps["2"]).Cast<object>().Last();
            var r = _host.Get("/api/stalker/resolve?url=" + Uri.EscapeDataString(Field(ep, "streamUrl")));
            // The last episode of season 2 resolves to a file named seriesId_season_episode, here
            // 303_2_2.
            Assert.That(r["url"], Is.EqualTo(_host.IptvUrl + "/series/stalker/stalker/303_2_2.mp4"));
        }

        [Test]
        public void CatchupUrlComesFromThePortalArchiveOnlyForArchivedChannels()
        {
            // start is now floored to the minute, minus two hours.
            long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 * 60 - 7200;
            var r = _host.Get("/api/catchup-url?streamId=101&startSec=" + start + "&endSec=" + (start + 1800));
            string when = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime.ToString("yyyy-MM-dd:HH-mm");
            Assert.That(r["url"], Is.EqualTo(_host.IptvUrl + "/timeshift/stalker/stalker/30/" + when + "/101.ts"));
            r = _host.Get("/api/catchup-url?streamId=102&startSec=" + start + "&endSec=" + (start + 1800));
            Assert.That(r["url"], Is.Empty);
            StringAssert.Contains("not supported", (string)r["error"]);
            // Stream 103 two days back falls outside its 1-day archive window.
            r = _host.Get("/api/catchup-url?streamId=103&startSec=" + (start - 2 * 86400) + "&endSec=" + (start - 2 * 86400 + 1800));
            StringAssert.Contains("older than 1d", (string)r["error"]);
        }

        [Test]
        public void ResolveRefusesMalformedUrisAndUnknownCommands()
        {
            // A plain http URL and three malformed or unknown stalker URIs must each fail, with an
            // error mentioning Device MAC.
            foreach (var uri in new[] { "http://127.0.0.1/x.ts", "stalker://itv|abc||ffrt%20x", "stalker://itv|0||", "stalker://itv|0||ffrt%20http%3A%2F%2Flocalhost%2Fch%2F999" })
            {
                var r = _host.Get("/api/stalker/resolve?url=" + Uri.EscapeDataString(uri));
                Assert.That(r["ok"], Is.False, uri);
                StringAssert.Contains("Device MAC", (string)r["error"]);
            }
        }

        [Test]
        public void PortalAccountStateShowsOnThePlaylist()
        {
            // A separate host keeps these account-state playlists away from the shared fixture's
            // state.
            using (var host = new ProgramHost())
            {
                // Here the portal URL has no /c/ and the MAC is already colon-separated; this
                // account syncs no channels and its VOD URI does not resolve.
                var pl = AddStalker(host, host.StalkerUrl, "00:1A:79:00:00:99");
                Assert.That(Items(host.Get("/api/live"), "channels"), Is.Empty);
                Assert.That(host.Get("/api/stalker/resolve?url=stalker%3A%2F%2Fvod%7C0%7C%7C%252Fmedia%252Ffile_201.mpg")["ok"], Is.False);
                pl = AddStalker(host, host.StalkerUrl, "00:1A:79:00:00:02");
                // Each later MAC is added to the same host and becomes the active playlist: first
                // Expired with an expiry epoch, then Banned.
                Assert.That(pl["status"], Is.EqualTo("Expired"));
                Assert.That(pl["expDateEpochSec"], Is.EqualTo(1612137599));
                Assert.That(AddStalker(host, host.StalkerUrl, "00:1A:79:00:00:03")["status"], Is.EqualTo("Banned"));
            }
        }
    }

    [TestFixture]
    public class NativePlayerTests
    {
        /// <summary>
        /// _oldData keeps XDG_DATA_HOME from before setup so teardown can restore it; _dir is the
        /// temp folder used in its place.
        /// </summary>
        private string _oldData, _dir;
        private CloudAndIptvManager _core;
        private LocalApiAndProxyServer _server;
        private readonly HttpClient _http = new HttpClient();

        [OneTimeSetUp]
        public void Start()
        {
            _dir = Path.Combine(Path.GetTempPath(), "zr-native-" + Guid.NewGuid().ToString("N"));
            _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Set before CloudAndIptvManager is created, so the manager starts with this
            // environment.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
            _core = new CloudAndIptvManager();
            _server = new LocalApiAndProxyServer(_core, Path.Combine(_dir, "WebAssets"));
        }

        [OneTimeTearDown]
        public void Stop()
        {
            _server?.Dispose();
            _http.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            // Deleting the folder can fail while files are still held, and such errors are
            // ignored.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Serializes the body to JSON, posts it to /api/native-player and parses the JSON reply.
        /// </summary>
        private Dictionary<string, object> Post(object body) =>
            ProgramHost.Json(_http.PostAsync(_server.BaseUrl + "/api/native-player", new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json")).Result);

        [Test]
        public void PostRaisesPlayRequestBuiltFromTheBody()
        {
            NativePlaybackRequest got = null;
            // Captures the raised request; the handler is removed in finally so later tests do not
            // trigger it.
            Action<NativePlaybackRequest> h = r => got = r;
            _server.NativePlayerPlayRequested += h;
            try
            {
                var answer = Post(new
                {
                    url = "/proxy/hls?u=x", title = "Steel Harbour", subtitle = "2019", isSeries = true, seasonNumber = "2", episodeNumber = 3,
                    startMs = 90500, accentTheme = "SUNSET", externalSubs = new[] { "/api/local-file?rel=a.srt", "", "http://s.example/b.vtt" }
                });
                Assert.That(answer["ok"], Is.True);
                // A relative url is made absolute against the server base, while OriginalUrl keeps
                // it exactly as sent.
                Assert.That(got.Url, Is.EqualTo(_server.BaseUrl + "/proxy/hls?u=x"));
                Assert.That(got.OriginalUrl, Is.EqualTo("/proxy/hls?u=x"));
                Assert.That(new object[] { got.Title, got.Subtitle, got.IsSeries, got.IsLive, got.SeasonNumber, got.EpisodeNumber, got.StartMs },
                    Is.EqualTo(new object[] { "Steel Harbour", "2019", true, false, 2, 3, 90500L }));
                Assert.That(got.UserAgent, Is.EqualTo("ZaldaRex"));
                Assert.That(got.AccentTheme, Is.EqualTo("SUNSET"));
                // AspectRatio comes from the saved settings, or FIT when none is set.
                Assert.That(got.AspectRatio, Is.EqualTo(_core.State.settings.aspectRatio ?? "FIT"));
                // Empty subtitle entries are dropped, relative ones are made absolute and absolute
                // ones are kept as they are.
                Assert.That(got.ExternalSubs, Is.EqualTo(new[] { _server.BaseUrl + "/api/local-file?rel=a.srt", "http://s.example/b.vtt" }));
            }
            finally { _server.NativePlayerPlayRequested -= h; }
        }

        [Test]
        public void WithoutAWindowTheRouteStillAnswersAndStopIsRaised()
        {
            // No play handler is attached here, yet the route still answers ok and reports
            // nativeEngine.
            var answer = Post(new { url = "http://127.0.0.1:1/x.ts", isLive = true });
            Assert.That(new[] { answer["ok"], answer["nativeEngine"] }, Is.EqualTo(new[] { true, true }));
            bool stopped = false;
            Action h = () => stopped = true;
            _server.NativePlayerStopRequested += h;
            // op STOP must raise NativePlayerStopRequested; the handler is removed in finally.
            try { Assert.That(Post(new { op = "STOP", url = "http://127.0.0.1:1/x.ts" })["ok"], Is.True); }
            finally { _server.NativePlayerStopRequested -= h; }
            Assert.That(stopped, Is.True);
        }
    }
}
