/*
 * Loads provider catalogs into one local SQLite catalog per playlist, builds a fixed demo catalog,
 * and handles switching, deleting and cloud linking of playlists. Every sync path collects
 * categories, live channels, movies and series into lists and counts items under a
 * "KIND|categoryId" key. It copies those counts onto the categories and passes everything to
 * Sqlite.BuildLocalSqliteCatalog, keyed by WinSqliteTurboManager.DbKeyForPlaylist. Status probes
 * write account status and expiry onto the PlaylistEntity and persist it through SaveState. Cloud
 * calls try each address from CloudEndpoints in turn, and switching and deleting start them
 * without awaiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace SolneVo
{
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Best-effort probe of the provider's player_api.php account info. It returns at once when
        /// the server URL or username is empty, and any failure is swallowed so the playlist keeps
        /// its previous values.
        /// </summary>
        private async Task RefreshXtreamAccountInfoAsync(PlaylistEntity pl)
        {
            if (string.IsNullOrEmpty(pl.serverUrl) || string.IsNullOrEmpty(pl.username)) return;
            try
            {
                // A null password makes Uri.EscapeDataString throw, and the catch below turns that
                // into a silent no-op.
                string api = pl.serverUrl.TrimEnd('/') + "/player_api.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
                string json = await ApiHttp.GetStringAsync(api);
                var root = NewJson().DeserializeObject(json) as Dictionary<string, object>;
                object u;
                // Nothing is changed or saved unless the response is a JSON object with a
                // "user_info" object inside it.
                if (root != null && root.TryGetValue("user_info", out u) && u is Dictionary<string, object> user)
                {
                    pl.status = Str(user, "status");
                    if (string.IsNullOrEmpty(pl.status)) pl.status = "Active";
                    long exp = Long(user, "exp_date");
                    // Zero or a negative/unparsable exp_date is stored as null rather than as an
                    // expiry at the epoch.
                    pl.expDateEpochSec = exp > 0 ? (long?)exp : null;
                    pl.activeConnections = Int(Str(user, "active_cons"), 0);
                    // The connection limit never drops below 1: a "0" gives Math.Max(1, 0) = 1,
                    // and a missing value falls back to the default of 1.
                    pl.maxConnections = Math.Max(1, Int(Str(user, "max_connections"), 1));
                    SaveState();
                }
            }
            catch { /* status probe is best-effort */ }
        }

        /// <summary>
        /// Full catalog sync for a player_api.php provider. All six listing requests are awaited
        /// together, so if any one of them fails the awaited Task.WhenAll rethrows, and nothing is
        /// written to SQLite for that run.
        /// </summary>
        private async Task SyncDirectXtreamToSqliteAsync(PlaylistEntity pl)
        {
            // Trimming the trailing slash keeps exactly one slash before "/player_api.php".
            string baseUrl = NormalizeProviderUrl(pl.serverUrl, appendPlayerApiPath: true).TrimEnd('/');
            string api = baseUrl + "/player_api.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
            Task<string> Get(string action) => BulkHttp.GetStringAsync(api + action);
            // Parallel bulk fetch: 6 endpoints at once instead of 6 sequential round trips.
            Task<string> tLC = Get("&action=get_live_categories");
            Task<string> tVC = Get("&action=get_vod_categories");
            Task<string> tSC = Get("&action=get_series_categories");
            Task<string> tL = Get("&action=get_live_streams");
            Task<string> tV = Get("&action=get_vod_streams");
            Task<string> tS = Get("&action=get_series");
            await Task.WhenAll(tLC, tVC, tSC, tL, tV, tS);

            var js = NewJson();
            var cats = new List<MediaCategoryEntity>();
            var live = new List<LiveChannelEntity>();
            var vod = new List<VodMovieEntity>();
            var series = new List<SeriesEntity>();
            // Keys are built as "LIVE|", "VOD|" or "SERIES|" plus the category id and compared
            // case-insensitively, so ids "Sports" and "sports" of the same kind share one count.
            var channelCountByCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            void AddCats(string raw, string kind)
            {
                if (js.DeserializeObject(raw) is object[] arr)
                    foreach (var d in arr.OfType<Dictionary<string, object>>())
                    {
                        string cid = Str(d, "category_id"), nm = Str(d, "category_name");
                        if (!string.IsNullOrEmpty(cid) && !string.IsNullOrEmpty(nm))
                            cats.Add(new MediaCategoryEntity { kind = kind, categoryId = cid, name = nm, sortOrder = cats.Count, isAdult = WinSqliteTurboManager.IsAdultText(nm) });
                    }
            }
            AddCats(tLC.Result, "LIVE");
            AddCats(tVC.Result, "VOD");
            AddCats(tSC.Result, "SERIES");

            // If the provider returns anything but a JSON array, such as an error object, this
            // whole section is skipped and the catalog gets no live channels.
            if (js.DeserializeObject(tL.Result) is object[] liveItems)
                foreach (var o in liveItems.OfType<Dictionary<string, object>>())
                {
                    string sid = Str(o, "stream_id"), name = Str(o, "name"), cat = Str(o, "category_id");
                    // Entries missing an id or a name are dropped and are not counted toward their
                    // category.
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(name)) continue;
                    var countKey = "LIVE|" + cat;
                    // First item of a category stores 1, and each later item adds one; e.g. three
                    // channels in category "5" leave "LIVE|5" = 3.
                    channelCountByCat[countKey] = channelCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                    int tv = Int(Str(o, "tv_archive"), 0), days = Int(Str(o, "tv_archive_duration"), 0);
                    // Example: tv_archive "1" with duration "7" gives 7 days; tv_archive "0" with
                    // duration "7", or "1" with "0", gives 0.
                    int catchupDays = (tv == 1 && days > 0) ? days : 0;
                    // The channel number falls back to the channel's 1-based position in the list
                    // when "num" is missing or unparsable. The stream URL is left empty here.
                    live.Add(new LiveChannelEntity
                    {
                        streamId = sid, num = Int(Str(o, "num"), live.Count + 1), name = name,
                        logoUrl = Str(o, "stream_icon"), categoryId = cat, epgChannelId = Str(o, "epg_channel_id"),
                        // Catchup only when provider explicitly sets tv_archive == 1
                        // AND a positive duration.
                        hasCatchup = catchupDays > 0, catchupDays = catchupDays,
                        streamUrl = ""
                    });
                }

            if (js.DeserializeObject(tV.Result) is object[] vodItems)
                foreach (var o in vodItems.OfType<Dictionary<string, object>>())
                {
                    string sid = Str(o, "stream_id"), name = Str(o, "name"), cat = Str(o, "category_id");
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(name)) continue;
                    var countKey = "VOD|" + cat;
                    channelCountByCat[countKey] = channelCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                    var (clean, year) = CleanTitleAndYear(name);
                    // An empty container_extension defaults to "mp4". The "added" field is stored
                    // through LongStr, and a missing tmdb value becomes 0.
                    vod.Add(new VodMovieEntity
                    {
                        streamId = sid, name = name, cleanTitle = clean, year = year,
                        posterUrl = Str(o, "stream_icon"), categoryId = cat,
                        containerExtension = Str(o, "container_extension").Length > 0 ? Str(o, "container_extension") : "mp4",
                        tmdbId = Int(Str(o, "tmdb"), 0), rating = Double(Str(o, "rating")), addedAt = LongStr(Str(o, "added")),
                        streamUrl = ""
                    });
                }

            if (js.DeserializeObject(tS.Result) is object[] seriesItems)
                foreach (var o in seriesItems.OfType<Dictionary<string, object>>())
                {
                    // Series are keyed by series_id rather than stream_id, and their poster comes
                    // from the "cover" field.
                    string sid = Str(o, "series_id"), name = Str(o, "name"), cat = Str(o, "category_id");
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(name)) continue;
                    var countKey = "SERIES|" + cat;
                    channelCountByCat[countKey] = channelCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                    var (clean, year) = CleanTitleAndYear(name);
                    series.Add(new SeriesEntity
                    {
                        seriesId = sid, name = name, cleanTitle = clean, year = year,
                        posterUrl = Str(o, "cover"), categoryId = cat, tmdbId = Int(Str(o, "tmdb"), 0),
                        rating = Double(Str(o, "rating")), genres = Str(o, "genre"), lastModified = LongStr(Str(o, "last_modified"))
                    });
                }

            // Categories with no counted items keep whatever itemCount they already carried.
            foreach (var category in cats)
                if (channelCountByCat.TryGetValue(category.kind + "|" + category.categoryId, out var categoryCount))
                    category.itemCount = categoryCount;

            // No EPG programs are supplied on this path.
            Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, live, vod, series, new List<EpgProgramEntity>());
        }

        /// <summary>
        /// Parses an M3U body line by line as a small state machine. Each #EXTINF line stores
        /// pending attributes, and the next line not starting with "#" is taken as the stream URL
        /// that consumes them. The series list always stays empty on this path.
        /// </summary>
        private async Task SyncM3uToSqliteAsync(PlaylistEntity pl)
        {
            string body = await ApiHttp.GetStringAsync(pl.m3uUrl);
            var cats = new List<MediaCategoryEntity>();
            var catKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var live = new List<LiveChannelEntity>();
            var vod = new List<VodMovieEntity>();
            var series = new List<SeriesEntity>();
            var channelCountByCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Defaults used for a URL that has no preceding #EXTINF: group "General" and empty
            // logo, EPG id and name.
            string currentGroup = "General", tmpLogo = "", tmpEpgId = "", tmpName = "";
            string tmpCatchupMode = "";
            string tmpCatchupSource = "";
            int tmpCatchupDays = 0;

            if (body == null)
            {
                // A null body is treated as empty, so an empty catalog is still built.
                body = "";
            }
            using (var reader = new StringReader(body))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;

                    if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing group-title yields an empty match group, and that falls back
                        // to "General".
                        currentGroup = Regex.Match(line, "group-title=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                        if (string.IsNullOrEmpty(currentGroup)) currentGroup = "General";
                        tmpLogo = Regex.Match(line, "tvg-logo=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                        tmpEpgId = Regex.Match(line, "tvg-id=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                        tmpCatchupMode = Regex.Match(line, @"\bcatchup=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value.Trim().ToLowerInvariant();
                        // Days come from the first of catchup-days, timeshift or tvg-rec found on
                        // the line, and a non-numeric value becomes 0.
                        tmpCatchupDays = Int(Regex.Match(line, @"\b(?:catchup-days|timeshift|tvg-rec)=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value.Trim(), 0);
                        tmpCatchupSource = Regex.Match(line, @"\bcatchup-source=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                        int commaIdx = line.LastIndexOf(',');
                        // The name is the text after the last comma, so `#EXTINF:-1
                        // tvg-id="a",News, Europe` gives "Europe". A line with no comma gives
                        // "Stream".
                        tmpName = commaIdx >= 0 ? line.Substring(commaIdx + 1).Trim() : "Stream";
                    }
                    else if (!line.StartsWith("#"))
                    {
                        // Every non-empty line not starting with "#" counts as a stream URL,
                        // whether or not an #EXTINF came before it.
                        string assignedUrl = line;
                        var itemLower = assignedUrl.ToLowerInvariant();
                        // Classification is by URL only: ".../movie/1/2/3.mkv" or anything ending
                        // in .mp4 or .mkv is VOD, and a URL ending in ".ts" or ".m3u8" is live.
                        bool isVod = itemLower.Contains("/movie/") || itemLower.EndsWith(".mp4") || itemLower.EndsWith(".mkv");
                        if (isVod)
                        {
                            // catKeys adds each kind/group pair only once. sortOrder is the index
                            // of first appearance across all kinds, so LIVE and VOD categories
                            // share one ordering.
                            if (catKeys.Add("VOD|" + currentGroup)) cats.Add(new MediaCategoryEntity { kind = "VOD", categoryId = currentGroup, name = currentGroup, sortOrder = cats.Count });
                            var countKey = "VOD|" + currentGroup;
                            channelCountByCat[countKey] = channelCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                            var (clean, year) = CleanTitleAndYear(tmpName);
                            // Stream ids are 1-based positions within each kind, so reordering the
                            // provider's list changes which id a stream gets.
                            vod.Add(new VodMovieEntity
                            {
                                streamId = (vod.Count + 1).ToString(), name = tmpName, cleanTitle = clean, year = year, posterUrl = tmpLogo, categoryId = currentGroup, streamUrl = assignedUrl
                            });
                        }
                        else
                        {
                            if (catKeys.Add("LIVE|" + currentGroup)) cats.Add(new MediaCategoryEntity { kind = "LIVE", categoryId = currentGroup, name = currentGroup, sortOrder = cats.Count });
                            var countKey = "LIVE|" + currentGroup;
                            channelCountByCat[countKey] = channelCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                            // Examples: catchup="default" with no days gives catchup on for 3 days
                            // with source "mode:default|". catchup="1" with catchup-days="5" gives
                            // 5 days and the raw catchup-source. catchup="none" with days "7"
                            // gives no catchup.
                            bool disabled = tmpCatchupMode == "none" || tmpCatchupMode == "0" || tmpCatchupMode == "false" || tmpCatchupMode == "off";
                            bool catchupEnabled = !string.IsNullOrEmpty(tmpCatchupMode) && !disabled;
                            // Catchup when a mode is explicitly set (not none/0/false/off),
                            // a positive days value is provided, or a catchup source is given.
                            bool hasCatchup = !disabled && (catchupEnabled || tmpCatchupDays > 0 || !string.IsNullOrEmpty(tmpCatchupSource));
                            int normalizedCatchupDays = !hasCatchup ? 0 : (tmpCatchupDays > 0 ? tmpCatchupDays : 3);
                            // Modes other than 1/true/yes are kept by prefixing "mode:" + mode +
                            // "|" to the source; the plain "on" values store the source alone.
                            string catchupSourceValue = !hasCatchup ? "" : (catchupEnabled && tmpCatchupMode != "1" && tmpCatchupMode != "true" && tmpCatchupMode != "yes") ? ("mode:" + tmpCatchupMode + "|" + tmpCatchupSource) : tmpCatchupSource;
                            live.Add(new LiveChannelEntity
                            {
                                streamId = (live.Count + 1).ToString(), num = live.Count + 1, name = tmpName, logoUrl = tmpLogo, categoryId = currentGroup,
                                epgChannelId = tmpEpgId, hasCatchup = hasCatchup, catchupDays = normalizedCatchupDays,
                                catchupSource = catchupSourceValue, streamUrl = assignedUrl
                            });
                        }
                        // Only the name and catchup fields are reset after each URL. The logo, EPG
                        // id and group carry over to a following URL that has no #EXTINF of its
                        // own.
                        tmpName = ""; tmpCatchupMode = ""; tmpCatchupSource = ""; tmpCatchupDays = 0;
                    }
                }

                foreach (var category in cats)
                    if (channelCountByCat.TryGetValue(category.kind + "|" + category.categoryId, out var categoryCount))
                        category.itemCount = categoryCount;

                Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, live, vod, series, new List<EpgProgramEntity>());
            }
        }

        /// <summary>
        /// The playlist's own MAC, normalized, wins. An empty or null playlist falls back to
        /// DeviceMac.
        /// </summary>
        public string ResolveEffectiveStalkerMac(PlaylistEntity pl)
        {
            // Always prefer the per-account MAC the user typed during setup.
            string accountMac = StalkerPortalClient.NormalizeMac(pl?.macAddress ?? "");
            if (!string.IsNullOrWhiteSpace(accountMac)) return accountMac;
            return DeviceMac;
        }

        /// <summary>Resolves <c>stalker://</c> channel/vod/series URLs through the playlist's portal.</summary>
        public async Task<StalkerResolvedStream> ResolveStalkerUriAsync(string rawUrl, CancellationToken ct = default)
        {
            if (!StalkerPortalClient.TryParseStalkerUri(rawUrl, out var kind, out var psId, out var cmd, out var eps))
                return null;

            // The playlist id from the URL is used first. If it is zero or unknown, the active
            // playlist is used when it is STALKER, and otherwise the first STALKER playlist.
            var pl = psId > 0 ? State.playlists.FirstOrDefault(p => p.id == psId) : null;
            if (pl == null) pl = State.playlists.FirstOrDefault(p => p.id == State.activePlaylistId && p.type == "STALKER") ?? State.playlists.FirstOrDefault(p => p.type == "STALKER");
            // Returns null when no matching playlist exists or it has no portal address.
            if (pl == null || string.IsNullOrWhiteSpace(pl.serverUrl)) return null;

            string mac = ResolveEffectiveStalkerMac(pl);
            return await Stalker.ResolveCreateLinkAsync(pl.serverUrl, mac, kind, cmd, eps, ct);
        }

        private async Task RefreshStalkerAccountStatusAsync(PlaylistEntity pl)
        {
            // Status probe that only overwrites status and expiry when the portal session supplies
            // them. Errors are swallowed.
            if (pl == null || string.IsNullOrWhiteSpace(pl.serverUrl)) return;
            try
            {
                var session = await Stalker.GetOrCreateSessionAsync(pl.serverUrl, ResolveEffectiveStalkerMac(pl), false, default(CancellationToken));
                if (session != null)
                {
                    if (!string.IsNullOrWhiteSpace(session.AccountStatus)) pl.status = session.AccountStatus;
                    if (session.ExpDateEpochSec.HasValue) pl.expDateEpochSec = session.ExpDateEpochSec.Value;
                    SaveState();
                }
            }
            catch { /* best-effort UI status */ }
        }

        /// <summary>
        /// Syncs a Stalker portal playlist. It fills in a missing portal URL from the server codes,
        /// normalizes the URL and MAC onto the playlist, runs the portal catalog sync, and rebuilds
        /// SQLite only on success.
        /// </summary>
        private async Task SyncStalkerToSqliteAsync(PlaylistEntity pl)
        {
            if (pl == null) return;
            // Resolve a portal URL from the server code if the saved URL is empty.
            if (!string.IsNullOrEmpty(pl.serverCode) && string.IsNullOrWhiteSpace(pl.serverUrl))
            {
                // The server-code table is refreshed only when the code is unknown or has no
                // hosts, and then looked up again. The first host gets "/c/" appended.
                if (!ServerCodes.TryGetValue(pl.serverCode, out var entry) || entry.hosts.Count == 0)
                    await RefreshServerCodesAsync();
                if (ServerCodes.TryGetValue(pl.serverCode, out entry) && entry.hosts.Count > 0)
                    pl.serverUrl = StalkerPortalClient.NormalizeStalkerPortalUrl(entry.hosts[0]) + "/c/";
            }

            // Store the normalized portal URL on the playlist.
            string normalizedPortal = StalkerPortalClient.NormalizeStalkerPortalUrl(pl.serverUrl);
            // An empty normalization result leaves the saved URL untouched.
            if (!string.IsNullOrEmpty(normalizedPortal) && !string.Equals(pl.serverUrl, normalizedPortal, StringComparison.Ordinal))
                pl.serverUrl = normalizedPortal;

            string effectiveMac = ResolveEffectiveStalkerMac(pl);
            // Storing the effective MAC pins it to the playlist, so later resolves keep using it
            // even if DeviceMac changes.
            if (string.IsNullOrWhiteSpace(pl.macAddress) && !string.IsNullOrWhiteSpace(effectiveMac))
                pl.macAddress = effectiveMac;

            // Each progress message updates SyncMessage and bumps StateRevision. The sync cannot
            // be cancelled from here.
            var result = await Stalker.SyncCatalogAsync(
                pl,
                effectiveMac,
                msg => { SyncMessage = msg; StateRevision++; },
                CancellationToken.None);

            // Status and expiry are applied even when the sync failed, and an empty status becomes
            // "Active".
            pl.status = string.IsNullOrWhiteSpace(result.Status) ? "Active" : result.Status;
            if (result.ExpDateEpochSec.HasValue) pl.expDateEpochSec = result.ExpDateEpochSec.Value;

            // On failure the error is logged and state saved, and the existing SQLite catalog is
            // not rebuilt.
            if (!result.Success)
            {
                Console.Error.WriteLine("[ZaldaRex] Stalker sync failed: " + result.ErrorMessage);
                SaveState();
                return;
            }

            // Unlike the other two providers, this path passes the portal's EPG programs into the
            // catalog.
            Sqlite.BuildLocalSqliteCatalog(
                WinSqliteTurboManager.DbKeyForPlaylist(pl),
                result.Categories,
                result.LiveChannels,
                result.VodMovies,
                result.SeriesList,
                result.EpgPrograms);
            SaveState();
        }

        /// <summary>
        /// Reuses an existing DEMO playlist or creates one with id 999999. The demo database is
        /// rebuilt on every call, its totals are read back into the playlist's counts, and it
        /// becomes the active playlist.
        /// </summary>
        public PlaylistEntity ActivateDemoPlaylist()
        {
            var demo = State.playlists.FirstOrDefault(p => p.type == "DEMO") ?? new PlaylistEntity { id = 999999, name = "ZaldaRex 4K Showcase Demo", type = "DEMO", status = "Active" };
            // The demo is added only when no DEMO playlist exists, which also covers an empty
            // list.
            if (State.playlists.All(p => p.type != "DEMO")) State.playlists.Add(demo);
            BuildDemoSqlite(demo);
            // Item1, Item2 and Item3 are stored as the channel, movie and series counts in that
            // order.
            var counts = Sqlite.GetTotalCounts(demo);
            demo.channelCount = counts.Item1; demo.vodCount = counts.Item2; demo.seriesCount = counts.Item3;
            State.activePlaylistId = demo.id;
            SaveState();
            return demo;
        }

        /// <summary>
        /// Builds a fixed catalog of 3 live channels, 3 movies and 2 series, whose literal
        /// itemCount values match those list sizes. The EPG is generated relative to the current
        /// time, so it is always current when built.
        /// </summary>
        private void BuildDemoSqlite(PlaylistEntity demo)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var cats = new List<MediaCategoryEntity>
            {
                new MediaCategoryEntity { kind="LIVE", categoryId="live_4k", name="Live 4K & News", itemCount=3 },
                new MediaCategoryEntity { kind="VOD", categoryId="vod_imax", name="Sci-Fi & Cinema 4K", itemCount=3 },
                new MediaCategoryEntity { kind="SERIES", categoryId="ser_prestige", name="Featured Series", itemCount=2 }
            };

            var live = new List<LiveChannelEntity>
            {
                new LiveChannelEntity { streamId="d1", num=1, name="ZaldaRex 4K Cinema Live", categoryId="live_4k", epgChannelId="epg1", streamUrl="https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" },
                new LiveChannelEntity { streamId="d2", num=2, name="Tears of Steel Sci-Fi TV", categoryId="live_4k", epgChannelId="epg2", streamUrl="https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" },
                new LiveChannelEntity { streamId="d3", num=3, name="Apple Bipbop Multiaudio HLS", categoryId="live_4k", epgChannelId="epg3", streamUrl="https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_fmp4/master.m3u8" }
            };

            var vod = new List<VodMovieEntity>
            {
                new VodMovieEntity { streamId="m1", name="Tears of Steel (2012) [AR]", cleanTitle="Tears of Steel", year="2012", categoryId="vod_imax", rating=8.4, containerExtension="m3u8", streamUrl="https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" },
                new VodMovieEntity { streamId="m2", name="Sintel Open Cinema (2010)", cleanTitle="Sintel", year="2010", categoryId="vod_imax", rating=8.1, containerExtension="m3u8", streamUrl="https://bitdash-a.akamaihd.net/content/sintel/hls/playlist.m3u8" },
                new VodMovieEntity { streamId="m3", name="ZaldaRex 4K Showcase (Demo)", cleanTitle="ZaldaRex 4K Showcase", year="2024", categoryId="vod_imax", rating=7.9, containerExtension="m3u8", streamUrl="https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" }
            };

            var series = new List<SeriesEntity>
            {
                new SeriesEntity { seriesId="s1", name="Cosmos Sci-Fi Anthology", cleanTitle="Cosmos Anthology", year="2024", categoryId="ser_prestige", rating=8.8, genres="Sci-Fi, Adventure" },
                new SeriesEntity { seriesId="s2", name="Open Blender Chronicles", cleanTitle="Blender Chronicles", year="2023", categoryId="ser_prestige", rating=8.5, genres="Animation, Action" }
            };

            var epg = new List<EpgProgramEntity>();
            foreach (var ch in live)
            {
                // Three back-to-back programs per channel: now−15 min to now+30 min, +30 to +60
                // min, and +60 to +90 min, giving 9 programs in total.
                epg.Add(new EpgProgramEntity { channelEpgId = ch.epgChannelId, startEpochSec = now - 900, endEpochSec = now + 1800, title = ch.name + " — Live Now", description = "4K Adaptive Broadcast" });
                epg.Add(new EpgProgramEntity { channelEpgId = ch.epgChannelId, startEpochSec = now + 1800, endEpochSec = now + 3600, title = "Next: Cinema Behind The Scenes", description = "Upcoming Special" });
                epg.Add(new EpgProgramEntity { channelEpgId = ch.epgChannelId, startEpochSec = now + 3600, endEpochSec = now + 5400, title = "Later: Global Premiere Night", description = "Late Evening Feature" });
            }
            Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(demo), cats, live, vod, series, epg);
        }

        /// <summary>
        /// An unknown id does nothing. The active id and each playlist's isActive flag are updated
        /// and saved before the cloud sync starts.
        /// </summary>
        public async Task SwitchPlaylistAsync(long id)
        {
            var playlist = State.playlists.FirstOrDefault(x => x.id == id);
            if (playlist == null) return;
            State.activePlaylistId = playlist.id;
            foreach (var p in State.playlists) p.isActive = (p.id == playlist.id);
            SaveState();
            // Fire-and-forget cloud sync — don't block UI.
            _ = SyncMacPlaylistsToCloudAsync(false);
            // A catalog sync runs only when no open SQLite catalog exists for the playlist yet.
            if (Sqlite.GetOpened(playlist) == null)
            {
                await SyncPlaylistAsync(playlist.id, false, null);
            }
        }

        /// <summary>
        /// The playlist is captured before removal so the cloud report can include its details. An
        /// unknown id still saves state and reports, with a null deleted entry.
        /// </summary>
        public void DeletePlaylist(long id)
        {
            var deleted = State.playlists.FirstOrDefault(x => x.id == id);
            State.playlists.RemoveAll(x => x.id == id);
            // If the active playlist was deleted, the first remaining one becomes active, or 0
            // when none remain.
            if (State.activePlaylistId == id) State.activePlaylistId = State.playlists.FirstOrDefault()?.id ?? 0;
            SaveState();
            StateRevision++;
            _ = DeletePlaylistOnMacCloudAsync(deleted);
        }

        // ─────────────────────────────────────────────────────────────────────
        // MAC CLOUD SYNC
        // Playlists are sent to the cloud together with the device MAC;
        // demo playlists are left out.
        // ─────────────────────────────────────────────────────────────────────
        private static Dictionary<string, object> PlaylistToCloudDict(PlaylistEntity p)
        {
            // Null input yields null, and the callers filter that out or pass it on as is.
            if (p == null) return null;
            // Null fields become empty strings and type defaults to "xtream", lowercased.
            // allowedPrefixes is always sent empty.
            return new Dictionary<string, object>
            {
                ["name"] = p.name ?? "",
                ["type"] = (p.type ?? "xtream").ToLowerInvariant(),
                ["serverCode"] = p.serverCode ?? "",
                ["serverUrl"] = p.serverUrl ?? "",
                ["username"] = p.username ?? "",
                ["password"] = p.password ?? "",
                ["m3uUrl"] = p.m3uUrl ?? "",
                ["epgUrl"] = p.epgUrl ?? "",
                ["macAddress"] = p.macAddress ?? "",
                ["allowedPrefixes"] = ""
            };
        }

        // Tell the cloud that the playlist list for this MAC has changed.
        private async Task DeletePlaylistOnMacCloudAsync(PlaylistEntity deleted)
        {
            // Reports the deletion together with the full remaining list for this device. DEMO
            // playlists are excluded by a case-insensitive type check, and every failure is
            // swallowed.
            try
            {
                var remaining = State.playlists
                    .Where(p => p != null && !string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase))
                    .Select(PlaylistToCloudDict)
                    .Where(d => d != null)
                    .ToList();

                var payload = new Dictionary<string, object>
                {
                    ["deviceId"] = State.deviceId ?? "",
                    ["deviceMac"] = DeviceMac,
                    ["remainingPlaylists"] = remaining,
                    ["deletedPlaylist"] = PlaylistToCloudDict(deleted),
                };
                var json = NewJson().Serialize(payload);
                // Endpoints are tried in order with an 8-second timeout each. The loop stops at
                // the first 2xx response, and a non-success status or exception moves on to the
                // next endpoint.
                foreach (var ep in CloudEndpoints())
                {
                    try
                    {
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                        using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                        using (var resp = await ApiHttp.PostAsync(ep + "/api/v2/mac/playlists/delete", content, cts.Token))
                        {
                            if (resp.IsSuccessStatusCode) break;
                        }
                    }
                    catch { /* try next endpoint */ }
                }
            }
            catch { }
        }

        // Cross-device playlist sync via Link Key.
        public async Task<Dictionary<string, object>> RequestLinkDeviceAsync(string rawKey, string sourceMac = "")
        {
            // Keys are trimmed and rejected locally below 6 characters: "4464-1596" (9) passes,
            // "12345" (5) does not.
            string key = (rawKey ?? "").Trim();
            if (key.Length < 6)
                return new Dictionary<string, object> { ["ok"] = false, ["message"] = "Enter a valid Link Key (e.g. 4464-1596)." };

            string deviceName = Environment.MachineName + " (Windows)";
            var payload = new Dictionary<string, object>
            {
                ["linkKey"] = key,
                ["sourceMac"] = sourceMac ?? "",
                ["targetDeviceId"] = State.deviceId ?? "",
                ["targetMac"] = DeviceMac,
                ["targetDeviceName"] = deviceName
            };
            var json = NewJson().Serialize(payload);
            // Each endpoint gets 10 seconds. Any HTTP response, success or error, returns at once.
            // Only exceptions such as timeouts, network errors or a non-JSON body move on to the
            // next endpoint.
            foreach (var ep in CloudEndpoints())
            {
                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var resp = await ApiHttp.PostAsync(ep + "/api/v2/link/request", content, cts.Token))
                    {
                        string body = await resp.Content.ReadAsStringAsync();
                        var root = NewJson().DeserializeObject(body) as Dictionary<string, object>;

                        // 4xx/5xx from cloud
                        if (!resp.IsSuccessStatusCode)
                        {
                            // An empty message from the error body falls back to "Link Key not
                            // found.".
                            string errMsg = Str(root, "detail", "message");
                            return new Dictionary<string, object>
                            {
                                ["ok"] = false,
                                ["message"] = string.IsNullOrEmpty(errMsg) ? "Link Key not found." : errMsg
                            };
                        }

                        // Already verified by the cloud: apply the returned result.
                        object v;
                        // Convert.ToBoolean accepts a JSON true or a "true" string. The verified
                        // result is applied and awaited before the success is reported.
                        if (root != null && root.TryGetValue("verified", out v) && Convert.ToBoolean(v))
                        {
                            await ApplyVerifiedLinkResultAsync(root);
                            return new Dictionary<string, object>
                            {
                                ["ok"] = true,
                                ["verified"] = true,
                                ["alreadyLinked"] = true,
                                ["message"] = "Device linked! Playlists & activation synced."
                            };
                        }

                        // Verification pending: hand the request details to the caller.
                        return new Dictionary<string, object>
                        {
                            ["ok"] = true,
                            ["verified"] = false,
                            ["pendingVerification"] = true,
                            ["requestId"] = Str(root, "requestId"),
                            ["sourceDeviceName"] = Str(root, "sourceDeviceName"),
                            ["expiresInSec"] = Int(Str(root, "expiresInSec"), 0),
                            ["message"] = Str(root, "message")
                        };
                    }
                }
                catch { }
            }
            // Reached only when every endpoint threw or there are no endpoints.
            return new Dictionary<string, object> { ["ok"] = false, ["message"] = "Unable to reach cloud link service." };
        }
    }
}
