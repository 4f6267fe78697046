/*
 * Exercises the program end to end through its HTTP API, with stub services behind it. The fixture
 * starts one ProgramHost, loads the stub provider's data from stubs/iptv_data.json and adds an
 * Xtream playlist from a get.php URL, waiting until it has synced. Tests share that host, the stub
 * data and the playlist id, and compare API lists with stub lists after both are reduced to sorted
 * strings. Since other tests add playlists and change the active one, many tests first switch back
 * with Use, and the lock test toggles its lock off again before it ends. Two tests call
 * WinSqliteTurboManager directly, and one starts its own host with the cloud stub stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace SolneVo.Tests
{
    [TestFixture]
    public class CatalogueTests
    {
        private ProgramHost host;
        /// <summary>
        /// Root of the stub provider's JSON, read through the keys live, movies, series and
        /// categories.
        /// </summary>
        private Dictionary<string, object> data;
        /// <summary>
        /// Id of the playlist added in Start; tests that need it active call Use first.
        /// </summary>
        private long xtream;

        /// <summary>
        /// Casts a deserialized JSON array to dictionaries; an element that is not an object throws
        /// InvalidCastException.
        /// </summary>
        private static List<Dictionary<string, object>> L(object o) => ((IEnumerable)o).Cast<Dictionary<string, object>>().ToList();
        private static Dictionary<string, object> D(object o) => (Dictionary<string, object>)o;
        /// <summary>
        /// Takes one key from every API item as a string and sorts it; duplicates are kept.
        /// </summary>
        private static string[] S(object list, string key) => L(list).Select(x => Convert.ToString(x[key])).OrderBy(x => x).ToArray();
        /// <summary>
        /// The stub-side counterpart of S: values of key from the stub list named kind, filtered,
        /// made distinct and sorted. For example Data("live", "id", c =&gt; (string)c["category"]
        /// == "2") gives the ids of the stub channels in category "2".
        /// </summary>
        private string[] Data(string kind, string key, Func<Dictionary<string, object>, bool> where = null) =>
            L(data[kind]).Where(where ?? (_ => true)).Select(x => Convert.ToString(x[key])).Distinct().OrderBy(x => x).ToArray();
        /// <summary>
        /// Titles the stub lists under "shows" for one live channel; First throws if no channel has
        /// that id.
        /// </summary>
        private string[] Shows(string id) =>
            ((IEnumerable)L(data["live"]).First(c => Convert.ToString(c["id"]) == id)["shows"]).Cast<string>().ToArray();

        /// <summary>
        /// Reads /api/state on every call, so the result reflects the latest sync; null when no
        /// playlist has the id.
        /// </summary>
        private Dictionary<string, object> Playlist(long id) =>
            L(host.Get("/api/state")["playlists"]).FirstOrDefault(p => Convert.ToInt64(p["id"]) == id);

        /// <summary>
        /// Posts the text as host with optional credentials; a lastSyncedAt above zero is the sign
        /// that the sync finished, and a fresh state snapshot is returned.
        /// </summary>
        private Dictionary<string, object> Add(string text, string user = "", string pass = "")
        {
            var r = host.Post("/api/playlist/add-xtream", new { host = text, username = user, password = pass });
            Assert.That(r["ok"], Is.True, "add-xtream");
            long id = Convert.ToInt64(D(r["playlist"])["id"]);
            ProgramHost.WaitFor(() => Convert.ToInt64(Playlist(id)["lastSyncedAt"]) > 0, 90, "sync of " + text);
            return Playlist(id);
        }

        private void Use(long id)
        {
            // The assert makes a failed switch stop the test here instead of in a later
            // comparison.
            host.Post("/api/playlist/action", new { action = "switch", playlistId = id });
            Assert.That(Convert.ToInt64(D(host.Get("/api/state")["activePlaylist"])["id"]), Is.EqualTo(id));
        }

        /// <summary>
        /// The three playlist counts must equal the stub's live, movie and series list lengths, in
        /// that order.
        /// </summary>
        private void AssertCountsMatchProvider(Dictionary<string, object> p) =>
            Assert.That(new[] { p["channelCount"], p["vodCount"], p["seriesCount"] },
                Is.EqualTo(new[] { L(data["live"]).Count, L(data["movies"]).Count, L(data["series"]).Count }));

        [OneTimeSetUp]
        public void Start()
        {
            // Read before the host starts, so a missing stub file fails fast.
            data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ProgramHost.Root, "stubs", "iptv_data.json")));
            host = new ProgramHost();
            // Add waits for the sync, so every test starts with a synced catalogue for this
            // playlist.
            xtream = Convert.ToInt64(Add(host.IptvUrl + "/get.php?username=demo&password=demo&type=m3u_plus&output=ts")["id"]);
        }

        [OneTimeTearDown]
        public void Stop() => host?.Dispose();

        [Test]
        public void XtreamUrlAddsPlaylistWithProviderCounts()
        {
            var p = Playlist(xtream);
            // The get.php URL is split into the bare server base and the username and password
            // from its query.
            Assert.That(new[] { p["type"], p["serverUrl"], p["username"], p["password"] }, Is.EqualTo(new[] { "XTREAM", host.IptvUrl, "demo", "demo" }));
            AssertCountsMatchProvider(p);
        }

        [Test]
        public void XtreamServerUserPassTextAddsPlaylistWithProviderCounts()
        {
            // The space-separated "server user pass" form gives the same fields as the URL form.
            var p = Add(host.IptvUrl + " demo demo");
            Assert.That(new[] { p["serverUrl"], p["username"], p["password"] }, Is.EqualTo(new[] { host.IptvUrl, "demo", "demo" }));
            AssertCountsMatchProvider(p);
        }

        [Test]
        public void ServerCodeLoadsTheCodesCloudCatalogue()
        {
            // A bare code given with credentials is kept as serverCode.
            var p = Add("DEMO", "demo", "demo");
            Assert.That(p["serverCode"], Is.EqualTo("DEMO"));
            AssertCountsMatchProvider(p);
            Assert.That(S(host.Get("/api/live")["channels"], "name"), Is.EqualTo(Data("live", "name")));
        }

        [Test]
        public void M3uPlaylistSentThroughPairingListsProviderChannels()
        {
            string code = host.NewPairingCode();
            string m3u = host.IptvUrl + "/get.php?username=demo&password=demo&type=m3u_plus&output=ts";
            host.PostCloud("/api/v2/pair/submit/" + code, new { type = "M3U", name = "M3U list", m3uUrl = m3u });
            Dictionary<string, object> p = null;
            // The lambda assigns p, so after the wait p holds the first M3U playlist that has
            // synced.
            ProgramHost.WaitFor(() => (p = L(host.Get("/api/state")["playlists"]).FirstOrDefault(x => (string)x["type"] == "M3U" && Convert.ToInt64(x["lastSyncedAt"]) > 0)) != null, 90, "M3U sync");
            Assert.That(p["m3uUrl"], Is.EqualTo(m3u));
            Assert.That(p["channelCount"], Is.EqualTo(L(data["live"]).Count));
            Assert.That(S(host.Get("/api/live")["channels"], "name"), Is.EqualTo(Data("live", "name")));
        }

        [Test]
        public void LiveListsProviderChannelsAndCategories()
        {
            Use(xtream);
            var r = host.Get("/api/live");
            Assert.That(S(r["channels"], "name"), Is.EqualTo(Data("live", "name")));
            Assert.That(S(r["categories"], "name"), Is.EqualTo(L(D(data["categories"])["live"]).Select(c => (string)c["name"]).OrderBy(x => x)));
            // Filtering by catId must give exactly the stub channels whose category is "2".
            Assert.That(S(host.Get("/api/live?catId=2")["channels"], "streamId"), Is.EqualTo(Data("live", "id", c => (string)c["category"] == "2")));
        }

        [Test]
        public void CatchupChannelsAreThoseWithProviderArchive()
        {
            Use(xtream);
            // CATCHUP selects channels whose stub archiveDays is above zero, and maxCatchupDays
            // must equal the stub's largest archiveDays.
            var r = host.Get("/api/live?catId=CATCHUP");
            var archived = Data("live", "id", c => Convert.ToInt32(c["archiveDays"]) > 0);
            Assert.That(S(r["channels"], "streamId"), Is.EqualTo(archived));
            Assert.That(new[] { r["catchupCount"], r["maxCatchupDays"] }, Is.EqualTo(new[] { archived.Length, L(data["live"]).Max(c => Convert.ToInt32(c["archiveDays"])) }));
        }

        [Test]
        public void MoviesAndSeriesListProviderTitles()
        {
            Use(xtream);
            // Data collapses repeated tmdb values, so the expected list has one entry per tmdb id.
            Assert.That(S(host.Get("/api/movies")["movies"], "tmdbId"), Is.EqualTo(Data("movies", "tmdb")));
            // Distinct over the sorted category ids leaves just "10" when every listed movie is in
            // that category.
            Assert.That(S(host.Get("/api/movies?catId=10")["movies"], "categoryId").Distinct(), Is.EqualTo(new[] { "10" }));
            Assert.That(S(host.Get("/api/series")["series"], "seriesId"), Is.EqualTo(Data("series", "id")));
        }

        [Test]
        public void SearchFindsChannelAndMovieByName()
        {
            Use(xtream);
            // The lower-case query still finds "Harbor News 24", so this search does not depend on
            // letter case.
            var r = host.Get("/api/search?q=harbor");
            Assert.That(S(r["channels"], "name"), Is.EqualTo(new[] { "Harbor News 24" }));
            Assert.That(S(r["movies"], "tmdbId"), Is.EqualTo(new[] { "900001" }));
            Assert.That(L(r["series"]), Is.Empty);
        }

        [Test]
        public void HomeShowsProviderItems()
        {
            Use(xtream);
            var r = host.Get("/api/home");
            // Each home section is compared with the whole stub list of its kind.
            Assert.That(S(r["featuredSeries"], "seriesId"), Is.EqualTo(Data("series", "id")));
            Assert.That(S(r["favChannels"], "name"), Is.EqualTo(Data("live", "name")));
            Assert.That(S(r["recentMovies"], "tmdbId"), Is.EqualTo(Data("movies", "tmdb")));
        }

        [Test]
        public void ControlsFavouriteHideLockAndRemoveFromContinueWatching()
        {
            Use(xtream);
            void Control(string op, string targetType, string targetId) =>
                Assert.That(host.Post("/api/control", new { op, targetType, targetId })["ok"], Is.True, op);
            // The steps run in order on one movie and one channel, each control checked through
            // the lists it affects.
            Control("fav", "MOVIE", "1006");
            Assert.That(S(host.Get("/api/home")["favMovies"], "streamId"), Is.EqualTo(new[] { "1006" }));
            Control("hide", "LIVE_CHANNEL", "101");
            Assert.That(S(host.Get("/api/live?catId=ALL")["channels"], "streamId"), Does.Not.Contain("101"));
            // One unhide_all brings back the channel hidden just before.
            Control("unhide_all", "", "");
            Assert.That(S(host.Get("/api/live?catId=ALL")["channels"], "streamId"), Does.Contain("101"));
            Control("lock", "MOVIE", "1006");
            // A locked movie leaves the ALL list but stays in its category list, flagged isLocked.
            var all = S(host.Get("/api/movies?catId=ALL")["movies"], "streamId");
            var inCategory = L(host.Get("/api/movies?catId=10")["movies"]).Single(m => (string)m["streamId"] == "1006");
            Control("lock", "MOVIE", "1006"); // unlocked again, as the other tests list every movie
            Assert.That(all, Does.Not.Contain("1006"));
            Assert.That(inCategory["isLocked"], Is.True);
            // Progress of 60000 out of 600000 puts the movie into continueMovies; remove_cw then
            // empties that list.
            host.Post("/api/watch-progress", new { kind = "MOVIE", streamId = "1006", progressMs = 60000, durationMs = 600000 });
            Assert.That(S(host.Get("/api/home")["continueMovies"], "streamId"), Is.EqualTo(new[] { "1006" }));
            Control("remove_cw", "MOVIE", "1006");
            Assert.That(L(host.Get("/api/home")["continueMovies"]), Is.Empty);
        }

        [Test]
        public void MultiviewSetFillsSlotAndClearAllEmptiesEverySlot()
        {
            Use(xtream);
            // Four slots come back; only index 2 holds a channel after set.
            host.Post("/api/multiview", new { op = "set", slotIndex = 2, streamId = "201" });
            Assert.That(L(host.Get("/api/multiview")["slots"]).Select(c => c?["streamId"]), Is.EqualTo(new[] { null, null, "201", null }));
            // clear_all returns the slots in its reply, and each must be null.
            Assert.That(host.Post("/api/multiview", new { op = "clear_all" })["slots"], Is.All.Null);
        }

        [Test]
        public void DemoAddsTheActiveDemoPlaylistWithItsChannels()
        {
            // Posting /api/demo both adds the demo playlist and makes it active, with channels d1,
            // d2 and d3.
            long id = Convert.ToInt64(D(host.Post("/api/demo", new { })["playlist"])["id"]);
            var active = D(host.Get("/api/state")["activePlaylist"]);
            Assert.That(new[] { active["id"], active["type"] }, Is.EqualTo(new object[] { Playlist(id)["id"], "DEMO" }));
            Assert.That(S(host.Get("/api/live")["channels"], "streamId"), Is.EqualTo(new[] { "d1", "d2", "d3" }));
        }

        [Test]
        public void MediaPlatformIsFoundFromCategoryNameWithItsMovies()
        {
            Use(xtream);
            // Single also asserts that exactly one platform is found.
            var plat = L(host.Get("/api/media-platforms")["platforms"]).Single();
            Assert.That(new[] { plat["platformId"], plat["movieCount"] }, Is.EqualTo(new object[] { "netflix", 1 }));
            var d = host.Get("/api/media-platform-detail?platformId=netflix");
            // The platform's movies must be exactly the stub movies in category "12".
            Assert.That(S(d["movies"], "streamId"), Is.EqualTo(Data("movies", "id", m => (string)m["category"] == "12")));
        }

        [Test]
        public void MovieDetailCarriesProviderInfoAndVariants()
        {
            Use(xtream);
            var r = host.Get("/api/movie-detail?streamId=1002");
            var m = D(r["movie"]);
            Assert.That(new[] { m["plot"], m["durationSecs"] }, Is.EqualTo(new object[] { L(data["movies"])[1]["plot"], 6120 }));
            // Variants are every stub movie sharing tmdb 900001, the requested movie included.
            Assert.That(S(r["variants"], "streamId"), Is.EqualTo(Data("movies", "id", x => Convert.ToInt32(x["tmdb"]) == 900001)));
        }

        [Test]
        public void DuplicateMoviesKeepTheProgressOfTheLaterWatchedCopy()
        {
            // The copy listed second has the better rating and becomes primary; the first was watched later.
            var watchedLater = new VodMovieEntity { streamId = "1", name = "Iron Convoy (2022)", tmdbId = 900002, rating = 6, watchProgressMs = 50000, watchDurationMs = 600000, lastWatchedAt = 200 };
            var betterRated = new VodMovieEntity { streamId = "2", name = "Iron Convoy (2022) FHD", tmdbId = 900002, rating = 8, watchProgressMs = 10000, watchDurationMs = 500000, lastWatchedAt = 100 };
            // Trace: betterRated has rating 8 against 6, so streamId "2" is kept, while progress
            // 50000, duration 600000 and lastWatchedAt 200 come from watchedLater, whose
            // lastWatchedAt 200 beats 100.
            var kept = WinSqliteTurboManager.DeduplicateMovies(new List<VodMovieEntity> { watchedLater, betterRated }).Single();
            Assert.That(new[] { kept.streamId, kept.watchProgressMs.ToString(), kept.watchDurationMs.ToString(), kept.lastWatchedAt.ToString() },
                Is.EqualTo(new[] { "2", "50000", "600000", "200" }));
        }

        [Test]
        public void GuideSearchListsTheProgrammeAiringNowFirstWhenManyMatch()
        {
            // 300 ten-minute programmes, stored latest first; the search fetches only twice its limit.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The list runs i = 299 down to 0; programme i spans now - 60 + 600i to now + 540 +
            // 600i, so only Match 0 covers the present moment. The expected Match 0 to Match 4
            // shows results ordered by start time, not by stored order.
            var epg = Enumerable.Range(0, 300).Reverse().Select(i => new EpgProgramEntity { channelEpgId = "ch.test", startEpochSec = now - 60 + i * 600, endEpochSec = now + 540 + i * 600, title = "Match " + i }).ToList();
            // A catalogue of its own under the host's home directory keeps this data out of the
            // shared playlists.
            var sqlite = new WinSqliteTurboManager(Path.Combine(host.Home, "epg-search"), null);
            var channel = new LiveChannelEntity { streamId = "1", name = "Test", categoryId = "1", epgChannelId = "ch.test" };
            sqlite.BuildLocalSqliteCatalog("cust_epgsearch", new List<MediaCategoryEntity>(), new List<LiveChannelEntity> { channel }, new List<VodMovieEntity>(), new List<SeriesEntity>(), epg);
            // customTurboKey points the search at the catalogue built just above; 5 is the result
            // limit.
            var hits = sqlite.SearchEpgPrograms(new PlaylistEntity { id = 1, customTurboKey = "cust_epgsearch" }, new PlaylistUserOverlay(), "Match", 5);
            Assert.That(hits.Select(h => h["title"]), Is.EqualTo(new[] { "Match 0", "Match 1", "Match 2", "Match 3", "Match 4" }));
        }

        [Test]
        public void SeriesDetailListsProviderSeasonsAndEpisodes()
        {
            Use(xtream);
            var r = host.Get("/api/series-detail?seriesId=5003");
            // Series 5003 has two seasons with 2 and 3 episodes, listed in season order.
            Assert.That(L(r["seasons"]).Select(s => s["episodeCount"]), Is.EqualTo(new[] { 2, 3 }));
            var eps = D(r["episodesBySeason"]);
            // Episodes are keyed by the season number as a string, since JSON object keys are
            // strings.
            Assert.That(L(eps["2"]).Select(e => (string)e["title"]).Last(), Does.EndWith("Undertow"));
        }

        [Test]
        public void EpgGridAndChannelEpgShowTheChannelsProgrammes()
        {
            Use(xtream);
            var grid = host.Get("/api/epg-grid");
            var byUid = D(grid["programsByUid"]);
            foreach (var ch in L(grid["channels"]))
            {
                // Each grid channel's programmes, found by its uid, must be non-empty and all
                // titles the stub lists for that channel.
                var titles = S(byUid[(string)ch["uid"]], "title").Distinct();
                Assert.That(titles, Is.Not.Empty.And.SubsetOf(Shows((string)ch["streamId"])), (string)ch["name"]);
            }
            // The channel EPG must give the stub's programmes both with and without
            // subscriptionOnly.
            foreach (var q in new[] { "", "&subscriptionOnly=1" })
                Assert.That(S(host.Get("/api/channel-epg?streamId=201&epgId=arena1.stub" + q)["programs"], "title").Distinct(),
                    Is.Not.Empty.And.SubsetOf(Shows("201")), q);
        }

        [Test]
        public void PlaylistActionsSwitchAndDelete()
        {
            // A second playlist is added so switching and deleting have two to choose from.
            var other = Convert.ToInt64(Add(host.IptvUrl + " demo demo")["id"]);
            Use(xtream);
            Assert.That(Playlist(xtream)["isActive"], Is.True);
            Assert.That(Playlist(other)["isActive"], Is.False);
            Use(other);
            // The deleted playlist was active; afterwards the first listed playlist must be the
            // active one.
            host.Post("/api/playlist/action", new { action = "delete", playlistId = other });
            var st = host.Get("/api/state");
            Assert.That(L(st["playlists"]).Select(p => Convert.ToInt64(p["id"])), Has.None.EqualTo(other));
            Assert.That(D(st["activePlaylist"])["id"], Is.EqualTo(L(st["playlists"])[0]["id"]));
        }

        [Test]
        public void UnparsableXtreamInputIsRefused()
        {
            int before = L(host.Get("/api/state")["playlists"]).Count;
            // Empty text, a host alone and a host with only a username are each refused with an
            // error.
            foreach (var text in new[] { "", "provider.example", "provider.example demo" })
            {
                var r = host.Post("/api/playlist/add-xtream", new { host = text });
                Assert.That(r["ok"], Is.False, text);
                Assert.That(r["error"], Is.Not.Empty);
            }
            // A refused input must not leave a playlist behind.
            Assert.That(L(host.Get("/api/state")["playlists"]).Count, Is.EqualTo(before));
        }

        [Test]
        public void WrongPasswordIsRefusedByProviderAndLeavesAnEmptyCatalogue()
        {
            var r = host.Post("/api/playlist/add-xtream", new { host = host.IptvUrl, username = "demo", password = "wrong" });
            long id = Convert.ToInt64(D(r["playlist"])["id"]);
            // lastSyncedAt stays 0 after a refused login, so the wait ends on a set status and
            // isSyncing turning false.
            ProgramHost.WaitFor(() => Playlist(id)["status"] != null && !(bool)host.Get("/api/state")["isSyncing"], 90, "sync end");
            var p = Playlist(id);
            // Counts and lastSyncedAt stay 0 and no expiry is recorded.
            Assert.That(new[] { p["channelCount"], p["vodCount"], p["seriesCount"], p["lastSyncedAt"] }, Is.EqualTo(new[] { 0, 0, 0, 0 }));
            Assert.That(p["expDateEpochSec"], Is.Null);
            Assert.That(L(host.Get("/api/live")["channels"]), Is.Empty);
        }

        [Test]
        public void WithoutTheCloudCompileTheProgramBuildsTheCatalogueFromTheProvider()
        {
            // A separate host, so stopping its cloud stub leaves the shared host untouched.
            using (var own = new ProgramHost())
            {
                // Start-up has reached its playlist step (its pairing code), so it starts no second sync of the new playlist.
                own.WaitForStartupPairingCode();
                own.StopStub("cloud_api_stub.py");
                var r = own.Post("/api/playlist/add-xtream", new { host = own.IptvUrl, username = "demo", password = "demo" });
                long id = Convert.ToInt64(D(r["playlist"])["id"]);
                Dictionary<string, object> p = null;
                ProgramHost.WaitFor(() => Convert.ToInt64((p = L(own.Get("/api/state")["playlists"]).First(x => Convert.ToInt64(x["id"]) == id))["lastSyncedAt"]) > 0, 120, "direct sync");
                AssertCountsMatchProvider(p);
                // No customTurboKey means the catalogue was built straight from the provider.
                Assert.That(p["customTurboKey"], Is.Null);
                Assert.That(S(own.Get("/api/live")["channels"], "name"), Is.EqualTo(Data("live", "name")));
            }
        }
    }
}
