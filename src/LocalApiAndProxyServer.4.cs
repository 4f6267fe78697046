using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolneVo
{
    public partial class LocalApiAndProxyServer : IDisposable
    {
        public async Task RouteApiRequestAsync(HttpListenerRequest req, HttpListenerResponse resp, string path)
        {
            try
            {
                var pl = _core.ActivePlaylist;
                var ov = pl != null ? _core.GetOverlay(pl.id) : new PlaylistUserOverlay();

                switch (path.ToLowerInvariant())
                {
                    // ============================================================
                    // HOME SCREEN & SYSTEM ENDPOINTS
                    // ============================================================
                    case "/api/intro-audio":
                    {
                        string introPath = Path.Combine(_core.AppDataRoot, "bunny_intro_audio.mp3");
                        bool introFresh = File.Exists(introPath) && new FileInfo(introPath).Length > 4096L
                            && (DateTime.UtcNow - File.GetLastWriteTimeUtc(introPath)).TotalHours < 6d;
                        if (!introFresh) {
                            foreach (var introUrl in new[] { "https://intro.example/intro.mp3", "https://api.example/api/v2/media/intro.mp3" }) {
                                try
                                {
                                    var introBytes = await _core.ApiHttp.GetByteArrayAsync(introUrl);
                                    if (introBytes != null && introBytes.Length > 4096) {
                                        File.WriteAllBytes(introPath, introBytes);
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }
                        if (File.Exists(introPath) && new FileInfo(introPath).Length > 4096L) {
                            var audio = File.ReadAllBytes(introPath);
                            resp.StatusCode = 200;
                            resp.ContentType = "audio/mpeg";
                            resp.ContentLength64 = audio.Length;
                            await resp.OutputStream.WriteAsync(audio, 0, audio.Length);
                            resp.Close();
                        } else {
                            resp.StatusCode = 404;
                            resp.Close();
                        }
                        break;
                    }

                    case "/api/story-translations":
                    {
                        if (QueryParam(req, "hasPoster") == "1") { WriteJson(resp, new { translations = new object[0] }); break; }
                        string mediaType = (QueryParam(req, "mediaType") ?? "movie").ToLowerInvariant() == "tv" ? "tv" : "movie";
                        int tmdbId = int.TryParse(QueryParam(req, "tmdbId"), out int tid) ? tid : 0;
                        var translations = new List<object>();
                        if (tmdbId > 0) {
                            try
                            {
                                string trUrl = $"https://api.themoviedb.org/3/{mediaType}/{tmdbId}/translations?api_key=YOUR_TMDB_API_KEY";
                                string trJson = await _core.ApiHttp.GetStringAsync(trUrl);
                                var trRoot = NewJson().DeserializeObject(trJson) as Dictionary<string, object>;
                                var trRows = trRoot != null && trRoot.TryGetValue("translations", out var trRowsObj) ? trRowsObj as object[] : null;
                                var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                                    ["ar"] = "العربية", ["en"] = "English", ["de"] = "Deutsch", ["fr"] = "Français", ["es"] = "Español",
                                    ["tr"] = "Türkçe", ["it"] = "Italiano", ["ru"] = "Русский", ["pt"] = "Português", ["nl"] = "Nederlands"
                                };
                                var order = new[] { "ar", "en", "de", "fr", "es", "tr", "it", "ru", "pt", "nl" };
                                var best = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                if (trRows != null) {
                                    foreach (var row in trRows.OfType<Dictionary<string, object>>()) {
                                        string lang = CloudAndIptvManager.Str(row, "iso_639_1").ToLowerInvariant();
                                        if (!labels.ContainsKey(lang)) continue;
                                        var data = row.TryGetValue("data", out var dataObj) ? dataObj as Dictionary<string, object> : null;
                                        string text = data != null ? CloudAndIptvManager.Str(data, "overview").Trim() : "";
                                        if (text.Length < 8) continue;
                                        if (!best.TryGetValue(lang, out var prev) || text.Length > prev.Length) best[lang] = text;
                                    }
                                }
                                foreach (var lang in order) {
                                    if (best.TryGetValue(lang, out var text))
                                        translations.Add(new { code = lang, label = labels[lang], overview = text });
                                }
                            }
                            catch { }
                        }
                        WriteJson(resp, new { translations = translations });
                        break;
                    }

                    case "/api/state":
                    {
                        int mcCount = ov.mediaControls.Count(x => x.isHidden);
                        bool trialExpired = _core.EvaluateEffectiveTrialExpired(pl);
                        string sharePortalUrl = !string.IsNullOrWhiteSpace(_core.State.activateUrl)
                            && _core.State.activateUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                            ? _core.State.activateUrl
                            : _core.BuildActivateUrl(pl);
                        int catchupCount = 0;
                        int maxCatchupDays = 0;
                        if (pl != null) {
                            var (count, days) = _core.Sqlite.GetCatchupStats(pl, ov);
                            catchupCount = count;
                            maxCatchupDays = days;
                        }
                        WriteJson(resp, new
                        {
                            revision = _core.StateRevision,
                            appVersion = "2.5.8",
                            versionCode = 74,
                            deviceId = _core.State.deviceId,
                            deviceMac = _core.DeviceMac,
                            isAccountDisabled = _core.State.isAccountDisabled,
                            disabledSupportUrl = string.IsNullOrEmpty(_core.State.disabledSupportUrl) ? "https://support.example" : _core.State.disabledSupportUrl,
                            licenseType = string.IsNullOrEmpty(_core.State.licenseType) ? "free" : _core.State.licenseType,
                            trialStartedAt = _core.State.trialStartedAt,
                            licenseExpiresAt = _core.State.licenseExpiresAt,
                            isTrialExpired = trialExpired,
                            isFreeMode = _core.State.isFreeMode,
                            pendingLinkRequests = _core.PendingLinkRequests,
                            activateUrl = sharePortalUrl,
                            settings = _core.State.settings,
                            playlists = _core.State.playlists,
                            activePlaylist = pl,
                            catchupCount = catchupCount,
                            maxCatchupDays = maxCatchupDays,
                            deviceLinkKey = pl != null ? CloudAndIptvManager.DeriveShortLinkCode(pl) : "",
                            pairing = _core.ActivePairing,
                            isSyncing = _core.IsSyncing,
                            syncMessage = _core.SyncMessage,
                            pinStatusMessage = _core.PinStatusMessage,
                            hiddenCount = mcCount,
                            proxyBase = BaseUrl,
                            vlcAvailable = !string.IsNullOrEmpty(FindVlcPath()),
                            windowsEngines = WinNativeMediaEngine.DetectCapabilities()
                        });
                        break;
                    }

                    case "/api/demo":
                    {
                        var demoPlaylist = _core.ActivateDemoPlaylist();
                        WriteJson(resp, new { ok = true, playlist = demoPlaylist });
                        break;
                    }

                    case "/api/weather":
                    {
                        WriteJson(resp, new { status = "disabled" });
                        break;
                    }

                    // ============================================================
                    // HOME / DASHBOARD
                    // ============================================================
                    case "/api/home":
                    {
                        if (pl == null) { WriteJson(resp, new { empty = true }); break; }
                        var js = _core.Sqlite.GetOpened(pl);
                        var topMovies = _core.Sqlite.QueryMovies(pl, ov, "ALL", "", "TOP_RATED", 36)
                            .Where(m => !m.isHidden).ToList();
                        var recentMovies = _core.Sqlite.QueryMovies(pl, ov, "ALL", "", "NEWEST", 24)
                            .Where(m => !m.isHidden).ToList();
                        var topSeries = _core.Sqlite.QuerySeries(pl, ov, "ALL", "", "TOP_RATED", 24)
                            .Where(s => !s.isHidden).ToList();
                        var continueWatching = _core.Sqlite.QueryMovies(pl, ov, "CONTINUE", "", "FEATURED", 20)
                            .Where(m => !m.isHidden).ToList();
                        var favChannels = js != null
                            ? _core.Sqlite.QueryLiveByIds(pl, js, ov, ov.favChannels)
                                .Where(c => !c.isHidden).ToList()
                            : new List<LiveChannelEntity>();
                        if (favChannels.Count == 0 && js != null) {
                            favChannels = _core.Sqlite.QueryLiveChannels(pl, ov, "ALL", "", 24)
                                .Where(c => !c.isHidden).ToList();
                        }
                        var favMovies = _core.Sqlite.QueryMovies(pl, ov, "FAVORITES", "", "FEATURED", 24)
                            .Where(m => !m.isHidden).ToList();
                        var favSeries = _core.Sqlite.QuerySeries(pl, ov, "FAVORITES", "", "FEATURED", 24)
                            .Where(s => !s.isHidden).ToList();
                        var mediaControls = ov.mediaControls
                            .Where(m => !m.isHidden)
                            .Select(m => new UserMediaControlEntity {
                                id = m.id, playlistId = m.playlistId, targetType = m.targetType, targetId = m.targetId,
                                displayTitle = m.displayTitle, posterUrl = m.posterUrl,
                                isPinned = m.isPinned, isHidden = m.isHidden, isLocked = m.isLocked
                            }).ToList();
                        var seenCwSeries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var episodeWatches = ov.episodeWatches
                            .Where(ew => ew != null)
                            .OrderByDescending(ew => ew.lastWatchedAt)
                            .Where(ew => seenCwSeries.Add(!string.IsNullOrEmpty(ew.seriesId) ? ew.seriesId : (ew.episodeKey ?? "")))
                            .Take(16)
                            .ToList();
                        var forYou = _core.ComputeForYou(pl);

                        var platforms = _core.Sqlite.QueryMediaPlatforms(pl, ov);
                        var (catchupCount, maxCatchupDays) = _core.Sqlite.GetCatchupStats(pl, ov);
                        _ = Task.Run(async () => {
                            try
                            {
                                await EnsureEpgGridFirstPaintAsync().ConfigureAwait(false);
                            }
                            catch { }
                            try
                            {
                                await AudioVisualSyncProbe.EnqueueForPlaylistAsync(
                                        _core, pl, suggestedChannelIds: null, delayMs: 6000)
                                    .ConfigureAwait(false);
                            }
                            catch { }
                        });

                        WriteJson(resp, new
                        {
                            heroItems = topMovies.Take(6).ToList(),
                            catchupCount = catchupCount,
                            maxCatchupDays = maxCatchupDays,
                            mediaPlatforms = platforms,
                            continueMovies = continueWatching,
                            episodeWatches = episodeWatches,
                            pinnedItems = mediaControls,
                            forYouMovies = forYou.Item1,
                            forYouMoviesSubtitle = forYou.Item2,
                            forYouSeries = forYou.Item3,
                            forYouSeriesSubtitle = forYou.Item4,
                            favChannels = favChannels,
                            favMovies = favMovies,
                            favSeries = favSeries,
                            recentMovies = recentMovies,
                            featuredSeries = topSeries
                        });
                        break;
                    }

                    case "/api/imdb-top10":
                    {
                        if (pl == null) { WriteJson(resp, new { movies = new object[0], series = new object[0] }); break; }
                        var top = await ComputeProfileImdbTop10Async(pl, ov);
                        WriteJson(resp, new { movies = top.Item1, series = top.Item2 });
                        break;
                    }

                    case "/api/media-platforms":
                    {
                        if (pl == null) { WriteJson(resp, new { platforms = new object[0] }); break; }
                        var platforms = _core.Sqlite.QueryMediaPlatforms(pl, ov);
                        WriteJson(resp, new { platforms = platforms });
                        break;
                    }

                    case "/api/media-platform-detail":
                    {
                        if (pl == null) { WriteJson(resp, new MediaPlatformDetailDto()); break; }
                        string platformId = QueryParam(req, "platformId");
                        string tab = QueryParam(req, "tab");
                        string genre = QueryParam(req, "genre");
                        string sortMode = QueryParam(req, "sort");
                        if (string.IsNullOrEmpty(sortMode)) sortMode = "FEATURED";
                        int limit = int.TryParse(QueryParam(req, "limit"), out int l) && l > 0 ? l : 240;
                        var detail = _core.Sqlite.QueryMediaPlatformDetail(pl, ov, platformId, tab, genre, sortMode, limit);
                        WriteJson(resp, detail);
                        break;
                    }

                    // ============================================================
                    // LIVE CHANNELS
                    // ============================================================
                    case "/api/live":
                    {
                        long playlistId = long.TryParse(QueryParam(req, "playlistId"), out long qpid) && qpid > 0 ? qpid : (pl != null ? pl.id : 0L);
                        PlaylistEntity targetPl = _core.State.playlists.FirstOrDefault(x => x.id == playlistId) ?? pl;
                        if (targetPl == null) { WriteJson(resp, new { categories = new object[0], channels = new object[0] }); break; }

                        PlaylistUserOverlay targetOv = _core.GetOverlay(targetPl.id);
                        string catId = QueryParam(req, "catId");
                        if (string.IsNullOrEmpty(catId)) catId = "ALL";
                        string q = QueryParam(req, "q");
                        int limit = int.TryParse(QueryParam(req, "limit"), out int l) && l > 0 ? l : 350;

                        var categories = _core.Sqlite.GetCategories(targetPl, "LIVE", targetOv, true);
                        var (catchupCount, maxCatchupDays) = _core.Sqlite.GetCatchupStats(targetPl, targetOv);
                        if (catId == "CATCHUP" && catchupCount <= 0) {
                            catId = "ALL";
                        }
                        var channels = _core.Sqlite.QueryLiveChannels(targetPl, targetOv, catId, q, limit);

                        WriteJson(resp, new {
                            totalCount = targetPl.channelCount,
                            favCount = targetOv.favChannels.Count,
                            recentCount = targetOv.recentChannels.Count,
                            catchupCount = catchupCount,
                            maxCatchupDays = maxCatchupDays,
                            categories = categories,
                            channels = channels
                        });
                        break;
                    }

                    case "/api/channel-epg":
                    {
                        if (pl == null) { WriteJson(resp, new { programs = new object[0] }); break; }
                        string streamId = QueryParam(req, "streamId");
                        string epgId = QueryParam(req, "epgId");
                        string name = QueryParam(req, "name");
                        string catName = QueryParam(req, "catName");
                        int catchupLookbackDays = int.TryParse(QueryParam(req, "catchupDays"), out int cdyEpg) && cdyEpg > 0 ? Math.Min(cdyEpg, 14) : 0;
                        bool forceRefresh = QueryParam(req, "forceRefresh") == "1";
                        bool subscriptionOnly = QueryParam(req, "subscriptionOnly") == "1";
                        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        long cacheWindowSec = catchupLookbackDays > 0 ? catchupLookbackDays * 86400L : 21600L; // 21600 = 6 hours

                        if (subscriptionOnly) {
                            if (string.Equals(pl.type, "XTREAM", StringComparison.OrdinalIgnoreCase)) {
                                WriteJson(resp, new {
                                    programs = await FetchXtreamSimpleDataTableAsync(
                                        pl,
                                        streamId,
                                        !string.IsNullOrEmpty(epgId) ? epgId : streamId)
                                });
                                break;
                            }

                            if (string.Equals(pl.type, "DEMO", StringComparison.OrdinalIgnoreCase)
                                || (string.Equals(pl.type, "M3U", StringComparison.OrdinalIgnoreCase)
                                    && !string.IsNullOrWhiteSpace(pl.epgUrl))) {
                                string subKey = !string.IsNullOrEmpty(epgId) ? epgId : streamId;
                                WriteJson(resp, new {
                                    programs = _core.Sqlite.QueryChannelPrograms(pl, subKey, now - cacheWindowSec, now + 86400L)
                                });
                                break;
                            }

                            WriteJson(resp, new { programs = new List<EpgProgramEntity>() });
                            break;
                        }

                        List<EpgProgramEntity> programs = forceRefresh
                            ? new List<EpgProgramEntity>()
                            : _core.Sqlite.QueryChannelPrograms(pl,
                                !string.IsNullOrEmpty(epgId) ? epgId : streamId,
                                now - cacheWindowSec,
                                now + 86400L);

                        if (catchupLookbackDays > 0 && string.Equals(pl.type, "XTREAM", StringComparison.OrdinalIgnoreCase)
                            && (forceRefresh ||
                                !programs.Any(p => p.stopAt > p.startAt && p.stopAt > p.startAt + 60))) {
                            var simpleGrid = await FetchXtreamSimpleDataTableAsync(
                                pl,
                                streamId,
                                !string.IsNullOrEmpty(epgId) ? epgId : streamId);
                            if (simpleGrid.Count > 0) {
                                programs = simpleGrid;
                            }
                        }

                        bool hasProviderRows = !forceRefresh && programs.Count(p => !p.isCloudSource) >= 2;
                        if (!hasProviderRows && !string.IsNullOrWhiteSpace(name)) {
                            var cloud = await _core.ResolveEpgViaCloudAsync(pl, streamId, name, catName, epgId);
                            if (cloud.Count > 0) {
                                if (programs.Count == 0) {
                                    programs = cloud;
                                } else {
                                    programs = programs
                                        .Concat(cloud)
                                        .GroupBy(p => p.uid)
                                        .Select(g => g.OrderBy(p => p.isCloudSource).First())
                                        .OrderBy(p => p.startAt)
                                        .ToList();
                                }
                            }
                        }

                        WriteJson(resp, new { programs = programs });
                        break;
                    }

                    case "/api/epg-grid":
                    {
                        if (pl == null) { WriteJson(resp, new { channels = new object[0], programsByChannel = new Dictionary<string, object>() }); break; }
                        string catId = QueryParam(req, "catId");
                        if (string.IsNullOrEmpty(catId)) catId = "ALL";
                        var (catchupCount, maxCatchupDays) = _core.Sqlite.GetCatchupStats(pl, ov);
                        if (catId == "CATCHUP" && catchupCount <= 0) {
                            catId = "ALL";
                        }
                        int offsetHours = int.TryParse(QueryParam(req, "offsetHours"), out int oh) ? oh : 0;
                        int minSpan = catchupCount > 0 ? -Math.Min(14, Math.Max(1, maxCatchupDays)) * 24 : 0;
                        offsetHours = Math.Max(minSpan, Math.Min(48, offsetHours));
                        var gridCategories = _core.Sqlite.GetCategories(pl, "LIVE", ov, true);
                        var gridChannels = _core.Sqlite.QueryLiveChannels(pl, ov, catId, "", 90);
                        long gridNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        long gridCatchupBack = catchupCount > 0 ? 3600L : 0L;
                        long gridStart = gridNow / 1800L * 1800L - gridCatchupBack + offsetHours * 3600L;
                        long gridEnd = gridStart + 28800L;
                        var gridEpg = new Dictionary<string, List<EpgProgramEntity>>();
                        foreach (var ch in gridChannels) {
                            string gridKey = !string.IsNullOrEmpty(ch.epgChannelId) ? ch.epgChannelId : ch.streamId;
                            gridEpg[ch.uid] = _core.Sqlite.QueryChannelPrograms(pl, gridKey, gridStart, gridEnd);
                        }
                        WriteJson(resp, new {
                            windowStartSec = gridStart,
                            windowEndSec = gridEnd,
                            nowSec = gridNow,
                            offsetHours = offsetHours,
                            catchupCount = catchupCount,
                            maxCatchupDays = maxCatchupDays,
                            categories = gridCategories,
                            channels = gridChannels,
                            programsByUid = gridEpg
                        });
                        break;
                    }

                    case "/api/catchup":
                    {
                        if (pl == null) { WriteJson(resp, new { totalCount = 0, favCount = 0, maxCatchupDays = 0, categories = new object[0], channels = new object[0] }); break; }
                        string catId = QueryParam(req, "catId");
                        if (string.IsNullOrEmpty(catId)) catId = "ALL";
                        string q = QueryParam(req, "q");
                        int limit = int.TryParse(QueryParam(req, "limit"), out int l) && l > 0 ? l : 380;

                        var (catchupCount, maxCatchupDays) = _core.Sqlite.GetCatchupStats(pl, ov);
                        var categories = _core.Sqlite.GetCatchupCategories(pl, ov);
                        var channels = catchupCount > 0
                            ? _core.Sqlite.QueryCatchupChannels(pl, ov, catId, q, limit)
                            : new List<LiveChannelEntity>();
                        int favCount = catchupCount > 0
                            ? _core.Sqlite.QueryCatchupChannels(pl, ov, "FAVORITES", "", 500).Count
                            : 0;

                        WriteJson(resp, new {
                            totalCount = catchupCount,
                            favCount = favCount,
                            maxCatchupDays = maxCatchupDays,
                            playlistType = pl.type ?? "XTREAM",
                            categories = categories,
                            channels = channels
                        });
                        break;
                    }

                    // ============================================================
                    // MOVIES (VOD)
                    // ============================================================
                    case "/api/movies":
                    {
                        if (pl == null) { WriteJson(resp, new { categories = new object[0], movies = new object[0] }); break; }
                        string catId = QueryParam(req, "catId");
                        if (string.IsNullOrEmpty(catId)) catId = "ALL";
                        string q = QueryParam(req, "q");
                        string sortMode = QueryParam(req, "sort");
                        if (string.IsNullOrEmpty(sortMode)) sortMode = "FEATURED";
                        int limit = int.TryParse(QueryParam(req, "limit"), out int l) && l > 0 ? l : 180;

                        var categories = _core.Sqlite.GetCategories(pl, "VOD", ov, true);
                        var movies = _core.Sqlite.QueryMovies(pl, ov, catId, q, sortMode, limit);

                        WriteJson(resp, new { totalCount = pl.vodCount, favCount = ov.favMovies.Count, continueCount = ov.movieWatches.Count, categories = categories, movies = movies });
                        break;
                    }

                    case "/api/movie-variants":
                    {
                        if (pl == null) { WriteJson(resp, new { variants = new object[0] }); break; }
                        string streamId = QueryParam(req, "streamId");
                        var js = _core.Sqlite.GetOpened(pl);
                        var primary = _core.Sqlite.QueryMoviesByIds(pl, js, ov, new[] { streamId }).FirstOrDefault();
                        if (primary == null) { WriteJson(resp, new { variants = new object[0] }); break; }
                        var variants = _core.Sqlite.FindMovieVariants(pl, ov, primary.cleanTitle, primary.tmdbId ?? 0, primary.name, primary.streamId);
                        WriteJson(resp, new { movie = primary, variants = variants });
                        break;
                    }

                    case "/api/movie-detail":
                    {
                        if (pl == null) { WriteJson(resp, new { error = "No playlist" }); break; }
                        string streamId = QueryParam(req, "streamId");
                        var js = _core.Sqlite.GetOpened(pl);
                        var movie = _core.Sqlite.QueryMoviesByIds(pl, js, ov, new[] { streamId }).FirstOrDefault();
                        if (movie == null) { WriteJson(resp, new { error = "Not found" }); break; }
                        movie = await _core.EnrichMovieDetailAsync(pl, movie);
                        var variants = _core.Sqlite.FindMovieVariants(pl, ov, movie.cleanTitle, movie.tmdbId ?? 0, movie.name, movie.streamId);
                        var similar = _core.Sqlite.QueryMovies(pl, ov, movie.categoryId, "", "TOP_RATED", 14)
                            .Where(m => m.streamId != movie.streamId).Take(12).ToList();
                        WriteJson(resp, new { movie = movie, variants = variants, similar = similar });
                        break;
                    }

                    // ============================================================
                    // SERIES
                    // ============================================================
                    case "/api/series":
                    {
                        if (pl == null) { WriteJson(resp, new { categories = new object[0], series = new object[0] }); break; }
                        string catId = QueryParam(req, "catId");
                        if (string.IsNullOrEmpty(catId)) catId = "ALL";
                        string q = QueryParam(req, "q");
                        string sortMode = QueryParam(req, "sort");
                        if (string.IsNullOrEmpty(sortMode)) sortMode = "FEATURED";
                        int limit = int.TryParse(QueryParam(req, "limit"), out int l) && l > 0 ? l : 180;

                        var categories = _core.Sqlite.GetCategories(pl, "SERIES", ov, true);
                        var series = _core.Sqlite.QuerySeries(pl, ov, catId, q, sortMode, limit);
                        int cwCount = (ov.episodeWatches ?? new List<EpisodeWatchEntity>()).Select(ew => ew.seriesId).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase).Count();

                        WriteJson(resp, new { totalCount = pl.seriesCount, favCount = ov.favSeries.Count, continueCount = cwCount, categories = categories, series = series });
                        break;
                    }

                    case "/api/series-variants":
                    {
                        if (pl == null) { WriteJson(resp, new { variants = new object[0] }); break; }
                        string seriesId = QueryParam(req, "seriesId");
                        var js = _core.Sqlite.GetOpened(pl);
                        var primary = _core.Sqlite.QuerySeriesByIds(pl, js, ov, new[] { seriesId }).FirstOrDefault();
                        if (primary == null) { WriteJson(resp, new { variants = new object[0] }); break; }
                        var variants = _core.Sqlite.FindSeriesVariants(pl, ov, primary.cleanTitle, primary.tmdbId ?? 0, primary.name, primary.seriesId);
                        WriteJson(resp, new { series = primary, variants = variants });
                        break;
                    }

                    case "/api/series-detail":
                    {
                        if (pl == null) { WriteJson(resp, new { error = "No playlist" }); break; }
                        string seriesId = QueryParam(req, "seriesId");
                        var js = _core.Sqlite.GetOpened(pl);
                        var series = _core.Sqlite.QuerySeriesByIds(pl, js, ov, new[] { seriesId }).FirstOrDefault();
                        if (series == null) { WriteJson(resp, new { error = "Not found" }); break; }

                        // Fetch remote details & seasons
                        var result = await _core.FetchSeriesDetailAsync(pl, series);
                        var seasonsDict = new Dictionary<string, List<EpisodeItemDto>>();
                        if (result.Item3 != null) {
                            foreach(var kv in result.Item3.OrderBy(x => x.Key)) {
                                seasonsDict[kv.Key.ToString(CultureInfo.InvariantCulture)] = kv.Value ?? new List<EpisodeItemDto>();
                            }
                        }

                        var variants = result.Item1 == null ? new List<SeriesEntity>() : _core.Sqlite.FindSeriesVariants(pl, ov, result.Item1.cleanTitle, result.Item1.tmdbId ?? 0, result.Item1.name, result.Item1.seriesId);
                        WriteJson(resp, new { series = result.Item1, variants = variants, seasons = result.Item2, episodesBySeason = seasonsDict });
                        break;
                    }

                    // ============================================================
                    // SEARCH
                    // ============================================================
                    case "/api/search":
                    {
                        if (pl == null) { WriteJson(resp, new { actors = new object[0], channels = new object[0], programs = new object[0], movies = new object[0], series = new object[0] }); break; }
                        string q = QueryParam(req, "q");
                        if (string.IsNullOrWhiteSpace(q)) { WriteJson(resp, new { actors = new object[0], channels = new object[0], programs = new object[0], movies = new object[0], series = new object[0] }); break; }
                        string actorNorm = CloudAndIptvManager.NormalizeActorTokens(q);
                        var ch = _core.Sqlite.QueryLiveChannels(pl, ov, "ALL", q, 60).Where(c => !c.isHidden).ToList();
                        var mv = _core.Sqlite.QueryMovies(pl, ov, "ALL", q, "TOP_RATED", 80).Where(m => !m.isHidden).ToList();
                        var sr = _core.Sqlite.QuerySeries(pl, ov, "ALL", q, "TOP_RATED", 80).Where(s => !s.isHidden).ToList();
                        var epgHits = _core.Sqlite.SearchEpgPrograms(pl, ov, q, 80);

                        var actorHits = new List<Dictionary<string, object>>();
                        var seenActors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var offlineActors = _core.SearchOfflineActorCandidates(q, 8);
                        bool hasExactOfflineActor = false;
                        foreach (var actor in offlineActors) {
                            string actorName = CloudAndIptvManager.Str(actor, "name");
                            string normKey = CloudAndIptvManager.Str(actor, "normName");
                            if (normKey == actorNorm) hasExactOfflineActor = true;

                            var actorMovieIds = actor.TryGetValue("movieTmdbIds", out var aMids)
                                ? aMids as List<int> ?? new List<int>() : new List<int>();
                            var actorSeriesIds = actor.TryGetValue("tvTmdbIds", out var aTids)
                                ? aTids as List<int> ?? new List<int>() : new List<int>();
                            var actorMovieTitles = actor.TryGetValue("movieTitles", out var aMt)
                                ? aMt as List<string> ?? new List<string>() : new List<string>();
                            var actorSeriesTitles = actor.TryGetValue("tvTitles", out var aTt)
                                ? aTt as List<string> ?? new List<string>() : new List<string>();

                            var actorMovies = WinSqliteTurboManager.DeduplicateMovies(
                                _core.Sqlite.QueryMoviesByActorCredits(pl, ov, actorMovieIds, actorMovieTitles, 72), 72);
                            var actorSeries = WinSqliteTurboManager.DeduplicateSeries(
                                _core.Sqlite.QuerySeriesByActorCredits(pl, ov, actorSeriesIds, actorSeriesTitles, 72), 72);
                            int credits = actorMovies.Count + actorSeries.Count;
                            if (credits <= 0 && normKey != actorNorm) continue;

                            string knownFor = CloudAndIptvManager.Str(actor, "knownFor");
                            string sub = credits > 0 && !string.IsNullOrEmpty(knownFor)
                                ? $"{credits} in library • {knownFor}"
                                : credits > 0
                                    ? $"{credits} titles in your subscription"
                                    : knownFor;
                            if (seenActors.Add(normKey)) {
                                actorHits.Add(new Dictionary<string, object> {
                                    { "id", CloudAndIptvManager.Int(CloudAndIptvManager.Str(actor, "id"), 0) },
                                    { "name", actorName },
                                    { "profileUrl", CloudAndIptvManager.Str(actor, "profileUrl") },
                                    { "knownFor", sub }
                                });
                            }
                            foreach (var m in actorMovies) {
                                if (!m.isLocked) mv.Add(m);
                            }
                            foreach (var s in actorSeries) {
                                if (!s.isLocked) sr.Add(s);
                            }
                        }

                        if (!hasExactOfflineActor && q.Trim().Length >= 3) {
                            var actorDetail = await _core.SearchByActorAsync(q);
                            if (actorDetail != null) {
                                var actorMovies = WinSqliteTurboManager.DeduplicateMovies(
                                    _core.Sqlite.QueryMoviesByActorCredits(pl, ov,
                                        LocalApiAndProxyServer.ReadIntList(actorDetail, ""), LocalApiAndProxyServer.ReadStringList(actorDetail, "movieTitles"), 64), 64);
                                var actorSeries = WinSqliteTurboManager.DeduplicateSeries(
                                    _core.Sqlite.QuerySeriesByActorCredits(pl, ov,
                                        LocalApiAndProxyServer.ReadIntList(actorDetail, ""), LocalApiAndProxyServer.ReadStringList(actorDetail, "tvTitles"), 64), 64);
                                bool hasCredits = actorMovies.Count > 0 || actorSeries.Count > 0;
                                if (actorDetail.TryGetValue("actors", out var searchActorsObj) &&
                                    searchActorsObj is object[] searchActorsArr) {
                                    foreach (var actor in searchActorsArr.OfType<Dictionary<string, object>>()) {
                                        string actorName = CloudAndIptvManager.Str(actor, "name");
                                        string actorRowNorm = CloudAndIptvManager.NormalizeActorTokens(actorName);
                                        if (!hasCredits && actorRowNorm != actorNorm) continue;
                                        if (!seenActors.Add(actorRowNorm)) continue;
                                        actorHits.Add(new Dictionary<string, object> {
                                            { "id", CloudAndIptvManager.Int(CloudAndIptvManager.Str(actor, "id"), 0) },
                                            { "name", actorName },
                                            { "profileUrl", CloudAndIptvManager.NormalizeMediaImageUrl(CloudAndIptvManager.Str(actor, "profileUrl")) },
                                            { "knownFor", CloudAndIptvManager.Str(actor, "knownFor") }
                                        });
                                    }
                                }
                                foreach (var m in actorMovies) {
                                    if (!m.isLocked) mv.Add(m);
                                }
                                foreach (var s in actorSeries) {
                                    if (!s.isLocked) sr.Add(s);
                                }
                            }
                        }

                        var finalMovies = WinSqliteTurboManager.DeduplicateMovies(mv, 96);
                        var finalSeries = WinSqliteTurboManager.DeduplicateSeries(sr, 96);
                        WriteJson(resp, new { actors = actorHits, channels = ch, programs = epgHits, movies = finalMovies, series = finalSeries });
                        break;
                    }

                    // ============================================================
                    // DEVICE PAIRING & API SYNC
                    // ============================================================
                    case "/api/pair/refresh":
                    {
                        var state = await _core.StartPairingSessionAsync();
                        WriteJson(resp, state);
                        break;
                    }

                    case "/api/link-decline":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string reqId = CloudAndIptvManager.Str(body, "requestId");
                        await _core.DeclineLinkRequestAsync(reqId);
                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    case "/api/link-pending":
                    {
                        WriteJson(resp, new { ok = true, pendingLinkRequests = _core.PendingLinkRequests });
                        break;
                    }

                    case "/api/admin/recheck":
                    {
                        await _core.RecheckAdminStatusNowAsync();
                        WriteJson(resp, new {
                            ok = true,
                            isAccountDisabled = _core.State.isAccountDisabled,
                            disabledSupportUrl = _core.State.disabledSupportUrl
                        });
                        break;
                    }

                    case "/api/link-key":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string key = CloudAndIptvManager.Str(body, "key", "linkKey");
                        string sourceMac = CloudAndIptvManager.Str(body, "sourceMac");
                        var resultMap = await _core.RequestLinkDeviceAsync(key, sourceMac);
                        WriteJson(resp, resultMap);
                        break;
                    }

                    case "/api/link-verify":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string requestId = CloudAndIptvManager.Str(body, "requestId");
                        string code = CloudAndIptvManager.Str(body, "code", "code4");
                        var resultMap = await _core.VerifyLinkDeviceAsync(requestId, code);
                        WriteJson(resp, resultMap);
                        break;
                    }

                    case "/api/playlist/add-xtream":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string name = CloudAndIptvManager.Str(body, "name");
                        string hostRaw = CloudAndIptvManager.Str(body, "host", "serverUrl");
                        string userRaw = CloudAndIptvManager.Str(body, "username", "user");
                        string pwRaw = CloudAndIptvManager.Str(body, "password", "pass");

                        var (host, user, pw) = CloudAndIptvManager.ParseFlexibleXtreamInput(hostRaw, userRaw, pwRaw);

                        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pw))
                        {
                            WriteJson(resp, new { ok = false, error = "Please enter Host, Username, and Password." });
                            break;
                        }

                        string finalName = !string.IsNullOrWhiteSpace(name) ? name.Trim() :
                                           Uri.TryCreate(host, UriKind.Absolute, out var uriHost) ? uriHost.Host : "Xtream Playlist";

                        var payload = new Dictionary<string, object>
                        {
                            { "name", finalName },
                            { "type", "XTREAM" },
                            { "serverUrl", host },
                            { "username", user },
                            { "password", pw }
                        };

                        var updated = await _core.AddOrUpdateFromPairedPayloadAsync(0, payload);
                        WriteJson(resp, new { ok = updated != null, playlist = updated });
                        break;
                    }

                    case "/api/playlist/action":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string action = CloudAndIptvManager.Str(body, "action");
                        long id = CloudAndIptvManager.Long(body, "playlistId");

                        if (action == "switch")
                        {
                            await _core.SwitchPlaylistAsync(id);
                        }
                        else if (action == "delete")
                        {
                            _core.DeletePlaylist(id);
                        }
                        else if (action == "sync")
                        {
                            await _core.SyncPlaylistAsync(id > 0 ? id : (pl?.id ?? 0), true, null);
                        }

                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    // ============================================================
                    // SETTINGS & DEVICE PIN
                    // ============================================================
                    case "/api/settings":
                    {
                        var body = await ReadBodyDictAsync(req);
                        var stt = _core.State.settings;
                        stt.engineMode = "ZALDAREX";
                        if (body.ContainsKey("bufferProfile")) stt.bufferProfile = CloudAndIptvManager.Str(body, "bufferProfile");
                        if (body.ContainsKey("tunneledPlayback")) stt.tunneledPlayback = Convert.ToBoolean(body["tunneledPlayback"]);
                        if (body.ContainsKey("autoFrameRate")) stt.autoFrameRate = Convert.ToBoolean(body["autoFrameRate"]);
                        stt.audioPassthrough = false;
                        stt.audioSoundMode = "AUTO";
                        stt.audioBoostPercent = 0;
                        if (body.ContainsKey("aspectRatio")) stt.aspectRatio = CloudAndIptvManager.Str(body, "aspectRatio");
                        if (body.ContainsKey("defaultStreamFormat")) {
                            stt.defaultStreamFormat = CloudAndIptvManager.Str(body, "defaultStreamFormat");
                            if (pl != null) {
                                pl.streamFormat = stt.defaultStreamFormat;
                            }
                        }
                        if (body.ContainsKey("subtitleBackgroundEnabled")) stt.subtitleBackgroundEnabled = Convert.ToBoolean(body["subtitleBackgroundEnabled"]);
                        if (body.ContainsKey("subtitleFontSizeSp")) stt.subtitleFontSizeSp = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "subtitleFontSizeSp"), 22);
                        if (body.ContainsKey("defaultSubtitleLanguage")) stt.defaultSubtitleLanguage = CloudAndIptvManager.Str(body, "defaultSubtitleLanguage");
                        if (body.ContainsKey("defaultAudioLanguage")) stt.defaultAudioLanguage = CloudAndIptvManager.Str(body, "defaultAudioLanguage");
                        if (body.ContainsKey("appLanguage")) stt.appLanguage = CloudAndIptvManager.Str(body, "appLanguage");
                        if (body.ContainsKey("hiddenHomeSections")) stt.hiddenHomeSections = CloudAndIptvManager.Str(body, "hiddenHomeSections");
                        if (body.ContainsKey("setupWizardCompleted")) stt.setupWizardCompleted = Convert.ToBoolean(body["setupWizardCompleted"]);
                        if (body.ContainsKey("accentTheme")) {
                            stt.accentTheme = CloudAndIptvManager.Str(body, "accentTheme");
                            ThemeChanged?.Invoke(stt.accentTheme);
                        }
                        _core.SaveState();
                        _core.PushActiveProfileBackupAsync();
                        WriteJson(resp, new { ok = true, settings = stt });
                        break;
                    }

                    case "/api/control":
                    {
                        if (pl == null) { WriteJson(resp, new { ok = false }); break; }
                        var body = await ReadBodyDictAsync(req);
                        string op = CloudAndIptvManager.Str(body, "op");
                        string targetType = CloudAndIptvManager.Str(body, "targetType");
                        string targetId = CloudAndIptvManager.Str(body, "targetId");
                        string title = CloudAndIptvManager.Str(body, "title");
                        string posterUrl = CloudAndIptvManager.Str(body, "posterUrl");

                        if (op == "unhide_all")
                        {
                            foreach (var mc in ov.mediaControls) mc.isHidden = false;
                        }
                        else if (op == "remove_cw")
                        {
                            if (targetType == "MOVIE" && !string.IsNullOrEmpty(targetId))
                            {
                                ov.movieWatches.Remove(targetId);
                                if (!ov.removedMovieWatches.Contains(targetId, StringComparer.OrdinalIgnoreCase))
                                    ov.removedMovieWatches.Add(targetId);
                            }
                            else if ((targetType == "EPISODE" || targetType == "SERIES") && !string.IsNullOrEmpty(targetId))
                            {
                                var toRemove = ov.episodeWatches
                                    .Where(ew => string.Equals(ew.seriesId ?? "", targetId, StringComparison.OrdinalIgnoreCase))
                                    .Select(ew => ew.episodeKey ?? "")
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToList();
                                ov.episodeWatches.RemoveAll(ew => string.Equals(ew.seriesId ?? "", targetId, StringComparison.OrdinalIgnoreCase));
                                if (!ov.removedSeriesWatches.Contains(targetId, StringComparer.OrdinalIgnoreCase))
                                    ov.removedSeriesWatches.Add(targetId);
                                foreach (var ek in toRemove) {
                                    if (!string.IsNullOrEmpty(ek) && !ov.removedSeriesWatches.Contains(ek, StringComparer.OrdinalIgnoreCase))
                                        ov.removedSeriesWatches.Add(ek);
                                }
                            }
                        }
                        else if (op == "recent_channel" && !string.IsNullOrEmpty(targetId))
                        {
                            ov.recentChannels[targetId] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        }
                        else if (op == "fav")
                        {
                            var favSet = targetType == "MOVIE" ? ov.favMovies : (targetType == "SERIES" ? ov.favSeries : ov.favChannels);
                            var removedSet = targetType == "MOVIE" ? ov.removedFavMovies : (targetType == "SERIES" ? ov.removedFavSeries : ov.removedFavChannels);

                            if (favSet.Add(targetId))
                            {
                                removedSet.RemoveAll(x => string.Equals(x, targetId, StringComparison.OrdinalIgnoreCase));
                            }
                            else
                            {
                                favSet.Remove(targetId);
                                if (!removedSet.Contains(targetId, StringComparer.OrdinalIgnoreCase))
                                    removedSet.Add(targetId);
                            }
                        }
                        else if (!string.IsNullOrEmpty(targetType) && !string.IsNullOrEmpty(targetId))
                        {
                            var mc = ov.mediaControls.FirstOrDefault(m => m.targetType == targetType && m.targetId == targetId);
                            if (mc == null)
                            {
                                mc = new UserMediaControlEntity { playlistId = pl.id, targetType = targetType, targetId = targetId, displayTitle = title, posterUrl = posterUrl };
                                ov.mediaControls.Add(mc);
                            }
                            if (!string.IsNullOrEmpty(title)) mc.displayTitle = title;
                            if (!string.IsNullOrEmpty(posterUrl)) mc.posterUrl = posterUrl;

                            if (op == "pin") mc.isPinned = !mc.isPinned;
                            else if (op == "lock") mc.isLocked = !mc.isLocked;
                            else if (op == "hide") mc.isHidden = !mc.isHidden;
                        }

                        _core.SaveState();
                        _core.PushActiveProfileBackupAsync();
                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    case "/api/download":
                    {
                        if (pl == null) { WriteJson(resp, new { ok = false, message = "No active playlist" }); break; }
                        var body = await ReadBodyDictAsync(req);
                        string targetType = CloudAndIptvManager.Str(body, "targetType");
                        string targetId = CloudAndIptvManager.Str(body, "targetId");
                        string title = CloudAndIptvManager.Str(body, "title");
                        string seriesTitle = CloudAndIptvManager.Str(body, "seriesTitle");
                        string streamUrl = CloudAndIptvManager.Str(body, "streamUrl");
                        int seasonNumber = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "seasonNumber"), 0);
                        int episodeNumber = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "episodeNumber"), 0);
                        string downloadsRoot = GetUserDownloadsRoot();
                        var js = _core.Sqlite.GetOpened(pl);
                        int queued = 0;

                        if (targetType == "EPISODES" && body.ContainsKey("episodes")) {
                            var episodes = body["episodes"] as System.Collections.IEnumerable;
                            string dlSeriesFolder = SafeDownloadSeg(string.IsNullOrWhiteSpace(seriesTitle) ? title : seriesTitle, "Series");
                            if (episodes != null) {
                                foreach (var item in episodes) {
                                    if (!(item is Dictionary<string, object> ep)) continue;
                                    string epUrl = CloudAndIptvManager.Str(ep, "streamUrl");
                                    if (string.IsNullOrWhiteSpace(epUrl)) continue;
                                    int sNum = CloudAndIptvManager.Int(CloudAndIptvManager.Str(ep, "seasonNumber"), seasonNumber > 0 ? seasonNumber : 1);
                                    int eNum = CloudAndIptvManager.Int(CloudAndIptvManager.Str(ep, "episodeNumber"), 1);
                                    string epTitle = CloudAndIptvManager.Str(ep, "title");
                                    string ext = InferVideoExt(epUrl, CloudAndIptvManager.Str(ep, "containerExtension"));
                                    string sLabel = $"S{sNum:D2}E{eNum:D2}";
                                    string seasonFolderDl = $"Series/{dlSeriesFolder}/Season {sNum}";
                                    string dir = Path.Combine(downloadsRoot, "Series", dlSeriesFolder, $"Season {sNum}");
                                    string dispName = $"{sLabel} - {SafeDownloadSeg(epTitle, $"Episode {eNum}")}.{ext}";
                                    EnqueueBackgroundDownload(epUrl, Path.Combine(dir, dispName), $"{dlSeriesFolder} {sLabel}", seasonFolderDl);
                                    queued++;
                                }
                            }
                        }
                        else if (targetType == "EPISODE" && !string.IsNullOrEmpty(streamUrl))
                        {
                            string ext = InferVideoExt(streamUrl, "mp4");
                            string dlSeriesFolder = SafeDownloadSeg(string.IsNullOrWhiteSpace(seriesTitle) ? "Series" : seriesTitle, "Series");
                            int sNum = seasonNumber > 0 ? seasonNumber : 1;
                            string sLabel = episodeNumber > 0 ? $"S{sNum:D2}E{episodeNumber:D2}" : "";
                            string dir = Path.Combine(downloadsRoot, "Series", dlSeriesFolder, $"Season {sNum}");
                            string dispName = string.IsNullOrEmpty(sLabel)
                                ? $"{SafeDownloadSeg(title, "Episode")}.{ext}"
                                : $"{sLabel} - {SafeDownloadSeg(title, "Episode " + episodeNumber)}.{ext}";
                            string label = string.IsNullOrEmpty(sLabel) ? $"{dlSeriesFolder} • {title}" : $"{dlSeriesFolder} {sLabel}";
                            EnqueueBackgroundDownload(streamUrl, Path.Combine(dir, dispName), label, $"Series/{dlSeriesFolder}/Season {sNum}");
                            queued = 1;
                        }
                        else if (!string.IsNullOrEmpty(streamUrl))
                        {
                            string ext = InferVideoExt(streamUrl, "mp4");
                            string folder = targetType == "EPISODE" ? Path.Combine(downloadsRoot, "Series") : Path.Combine(downloadsRoot, "Movies");
                            string cat = targetType == "EPISODE" ? "Series" : "Movies";
                            EnqueueBackgroundDownload(streamUrl, Path.Combine(folder, $"{SafeDownloadSeg(title, "Media")}.{ext}"), title, cat);
                            queued = 1;
                        }
                        else if (targetType == "MOVIE" && js != null)
                        {
                            var m = _core.Sqlite.QueryMoviesByIds(pl, js, ov, new[] { targetId }).FirstOrDefault();
                            if (m != null && !string.IsNullOrEmpty(m.streamUrl)) {
                                string ext = InferVideoExt(m.streamUrl, m.containerExtension);
                                string base_name = string.IsNullOrEmpty(m.cleanTitle) ? m.name : m.cleanTitle;
                                string dispName = $"{SafeDownloadSeg(base_name, "Media")}.{ext}";
                                EnqueueBackgroundDownload(m.streamUrl, Path.Combine(downloadsRoot, "Movies", dispName), base_name, "Movies");
                                queued = 1;
                            }
                        }
                        else if (targetType == "VOD_CATEGORY")
                        {
                            var movies = _core.Sqlite.QueryMovies(pl, ov, targetId, "", "FEATURED", 40).Where(m => !m.isHidden).Take(40).ToList();
                            string catFolder = SafeDownloadSeg(title, "Category");
                            string dir = Path.Combine(downloadsRoot, "Movies", catFolder);
                            foreach (var m in movies) {
                                if (!string.IsNullOrEmpty(m.streamUrl)) {
                                    string ext = InferVideoExt(m.streamUrl, m.containerExtension);
                                    string base_name = string.IsNullOrEmpty(m.cleanTitle) ? m.name : m.cleanTitle;
                                    string dispName = $"{SafeDownloadSeg(base_name, "Media")}.{ext}";
                                    EnqueueBackgroundDownload(m.streamUrl, Path.Combine(dir, dispName), base_name, $"Movies/{catFolder}");
                                    queued++;
                                }
                            }
                        }
                        else if (targetType == "SERIES" && js != null)
                        {
                            var s = _core.Sqlite.QuerySeriesByIds(pl, js, ov, new[] { targetId }).FirstOrDefault();
                            if (s != null) {
                                var detail = await _core.FetchSeriesDetailAsync(pl, s);
                                var episodesList = (seasonNumber > 0 && detail.Item3.TryGetValue(seasonNumber, out var sEps) ? sEps : detail.Item3.Values.SelectMany(v => v)).Take(60).ToList();
                                string seriesFolder = SafeDownloadSeg(string.IsNullOrEmpty(s.cleanTitle) ? s.name : s.cleanTitle, "Series");
                                foreach (var ep in episodesList) {
                                    if (!string.IsNullOrEmpty(ep.streamUrl)) {
                                        string ext = InferVideoExt(ep.streamUrl, "mp4");
                                        string seasonFolder = Path.Combine(downloadsRoot, "Series", seriesFolder, $"Season {ep.seasonNumber}");
                                        string sLabel = $"S{ep.seasonNumber:D2}E{ep.episodeNumber:D2}";
                                        string dispName = $"{sLabel} - {SafeDownloadSeg(ep.title, "Episode " + ep.episodeNumber)}.{ext}";
                                        EnqueueBackgroundDownload(ep.streamUrl, Path.Combine(seasonFolder, dispName), $"{seriesFolder} {sLabel}", $"Series/{seriesFolder}/Season {ep.seasonNumber}");
                                        queued++;
                                    }
                                }
                            }
                        }
                        else if (targetType == "SERIES_CATEGORY")
                        {
                            var series = _core.Sqlite.QuerySeries(pl, ov, targetId, "", "FEATURED", 10).Where(s => !s.isHidden).Take(8).ToList();
                            string seriesFolderCat = SafeDownloadSeg(title, "SeriesCategory");
                            foreach (var s in series) {
                                var detail = await _core.FetchSeriesDetailAsync(pl, s);
                                var eps = detail.Item3.Values.SelectMany(v => v).Take(24).ToList();
                                string s_folder = SafeDownloadSeg(string.IsNullOrEmpty(s.cleanTitle) ? s.name : s.cleanTitle, "Series");
                                foreach (var ep in eps) {
                                    if (!string.IsNullOrEmpty(ep.streamUrl)) {
                                        string ext = InferVideoExt(ep.streamUrl, "mp4");
                                        string sLabel = $"S{ep.seasonNumber:D2}E{ep.episodeNumber:D2}";
                                        string dir = Path.Combine(downloadsRoot, "Series", seriesFolderCat, s_folder, $"Season {ep.seasonNumber}");
                                        string dispName = $"{sLabel} - {SafeDownloadSeg(ep.title, "Episode " + ep.episodeNumber)}.{ext}";
                                        EnqueueBackgroundDownload(ep.streamUrl, Path.Combine(dir, dispName), $"{s_folder} {sLabel}", $"Series/{seriesFolderCat}/{s_folder}");
                                        queued++;
                                    }
                                }
                            }
                        }

                        WriteJson(resp, new { ok = queued > 0, queued = queued, folder = downloadsRoot });
                        break;
                    }

                    case "/api/cancel-download":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string downloadId = CloudAndIptvManager.Str(body, "id");
                        bool cancelled = false;
                        if (!string.IsNullOrWhiteSpace(downloadId) &&
                            _activeDownloads.TryRemove(downloadId, out var tsk)) {
                            try { tsk.Cts?.Cancel(); } catch { }
                            try { if (File.Exists(tsk.PartPath)) File.Delete(tsk.PartPath); } catch { }
                            cancelled = true;
                        }
                        WriteJson(resp, new { ok = cancelled });
                        break;
                    }

                    case "/api/my-downloads":
                    {
                        string downloadsRoot = GetUserDownloadsRoot();
                        var validExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".ts", ".m4v", ".mpg", ".mpeg" };
                        var items = new List<object>();
                        foreach (var dl in _activeDownloads.Values.OrderByDescending(t => t.StartedUtcMs)) {
                            string sizeText = dl.TotalBytes > 0
                                ? $"{FormatDownloadBytes(dl.DownloadedBytes)} / {FormatDownloadBytes(dl.TotalBytes)}"
                                : dl.DownloadedBytes > 0 ? FormatDownloadBytes(dl.DownloadedBytes) : "Starting…";
                            string speedText = dl.SpeedBps > 0 ? $" • {FormatDownloadBytes(dl.SpeedBps)}/s" : "";
                            items.Add(new {
                                id = dl.Id,
                                relPath = "",
                                title = dl.Title,
                                subtitle = $"Downloading {dl.Percent}% • {sizeText}{speedText}",
                                playUrl = "",
                                isDownloading = true,
                                progressPercent = dl.Percent,
                                sizeBytes = dl.TotalBytes > 0 ? dl.TotalBytes : dl.DownloadedBytes
                            });
                        }
                        if (Directory.Exists(downloadsRoot)) {
                            try {
                                var files = Directory.EnumerateFiles(downloadsRoot, "*.*", SearchOption.AllDirectories)
                                    .Where(f => validExts.Contains(Path.GetExtension(f)))
                                    .Select(f => new FileInfo(f))
                                    .Where(fi => fi.Length > 0)
                                    .OrderByDescending(fi => fi.LastWriteTimeUtc)
                                    .Take(120)
                                    .ToList();
                                foreach (var file in files) {
                                    string rel = file.FullName.Substring(downloadsRoot.Length).TrimStart('\\', '/');
                                    string relFolder = Path.GetDirectoryName(rel)?.Replace('\\', '/') ?? "";
                                    string sizeStr = FormatDownloadBytes(file.Length);
                                    string fileSub = string.IsNullOrEmpty(relFolder) ? sizeStr : $"{relFolder} • {sizeStr}";
                                    items.Add(new {
                                        id = "file_" + rel.GetHashCode(),
                                        relPath = rel,
                                        title = Path.GetFileNameWithoutExtension(file.Name),
                                        subtitle = fileSub,
                                        playUrl = "/api/local-file?rel=" + Uri.EscapeDataString(rel),
                                        isDownloading = false,
                                        progressPercent = 100,
                                        sizeBytes = file.Length
                                    });
                                }
                            } catch { }
                        }
                        WriteJson(resp, new { ok = true, folder = downloadsRoot, items = items });
                        break;
                    }

                    case "/api/open-downloads-folder":
                    {
                        string downloadsRoot = GetUserDownloadsRoot();
                        try {
                            Process.Start("explorer.exe", downloadsRoot);
                        } catch {}
                        WriteJson(resp, new { ok = true, folder = downloadsRoot });
                        break;
                    }

                    case "/api/delete-download":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string relPath = CloudAndIptvManager.Str(body, "relPath");
                        string downloadsRoot = Path.GetFullPath(GetUserDownloadsRoot());
                        bool ok = false;
                        if (!string.IsNullOrWhiteSpace(relPath)) {
                            string fullTarget = Path.GetFullPath(Path.Combine(downloadsRoot, relPath));
                            if (fullTarget.StartsWith(downloadsRoot, StringComparison.OrdinalIgnoreCase)
                                && File.Exists(fullTarget)) {
                                try { File.Delete(fullTarget); ok = true; } catch { }
                            }
                        }
                        WriteJson(resp, new { ok = ok });
                        break;
                    }

                    case "/api/local-file":
                    {
                        string relPath = QueryParam(req, "rel") ?? "";
                        string downloadsRoot = Path.GetFullPath(GetUserDownloadsRoot());
                        string targetPath = string.IsNullOrWhiteSpace(relPath)
                            ? ""
                            : Path.GetFullPath(Path.Combine(downloadsRoot, relPath));

                        if (string.IsNullOrEmpty(targetPath) ||
                            !targetPath.StartsWith(downloadsRoot, StringComparison.OrdinalIgnoreCase) ||
                            !File.Exists(targetPath)) {
                            resp.StatusCode = 404;
                            resp.Close();
                            break;
                        }

                        var fi = new FileInfo(targetPath);
                        long total = fi.Length;
                        string fext = fi.Extension.ToLowerInvariant();
                        string contentType = fext == ".mkv" ? "video/x-matroska" :
                                             fext == ".webm" ? "video/webm" :
                                             fext == ".ts" ? "video/mp2t" :
                                             "video/mp4";
                        resp.ContentType = contentType;
                        resp.Headers["Accept-Ranges"] = "bytes";

                        long start = 0;
                        long end = total - 1;
                        string range = req.Headers["Range"];
                        if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) {
                            var rm = range.Substring(6).Split('-');
                            if (rm.Length >= 1 && long.TryParse(rm[0], out long parsedStart)) start = Math.Max(0, Math.Min(parsedStart, total - 1));
                            if (rm.Length >= 2 && long.TryParse(rm[1], out long parsedEnd)) end = Math.Max(start, Math.Min(parsedEnd, total - 1));
                            resp.StatusCode = 206;
                            resp.Headers["Content-Range"] = $"bytes {start}-{end}/{total}";
                        } else {
                            resp.StatusCode = 200;
                        }

                        long outLen = end - start + 1;
                        resp.ContentLength64 = outLen;
                        try {
                            using var fs = new FileStream(targetPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            fs.Seek(start, SeekOrigin.Begin);
                            var buf = new byte[64 * 1024];
                            long remaining = outLen;
                            while (remaining > 0) {
                                int toRead = (int)Math.Min(buf.Length, remaining);
                                int n = await fs.ReadAsync(buf, 0, toRead, _cts.Token);
                                if (n <= 0) break;
                                await resp.OutputStream.WriteAsync(buf, 0, n, _cts.Token);
                                remaining -= n;
                            }
                        } catch { }
                        try { resp.Close(); } catch { }
                        break;
                    }

                    case "/api/pin":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string mode = CloudAndIptvManager.Str(body, "mode");
                        string pin = CloudAndIptvManager.Str(body, "pin");

                        if (mode == "verify")
                        {
                            bool ok = pin == _core.State.settings.parentalPin;
                            WriteJson(resp, new { ok = ok });
                        }
                        else
                        {
                            string oldPin = CloudAndIptvManager.Str(body, "oldPin");
                            string newPin = CloudAndIptvManager.Str(body, "newPin");
                            if (oldPin != _core.State.settings.parentalPin) { WriteJson(resp, new { ok = false, error = "Current PIN is incorrect." }); break; }
                            if (newPin.Length == 4 && newPin.All(char.IsDigit))
                            {
                                _core.State.settings.parentalPin = newPin;
                                _core.SaveState();
                                _core.PushActiveProfileBackupAsync();
                                WriteJson(resp, new { ok = true });
                            } else { WriteJson(resp, new { ok = false, error = "Enter a 4-digit PIN." }); }
                        }
                        break;
                    }

                    case "/api/watch-progress":
                    {
                        if (pl == null) { WriteJson(resp, new { ok = false }); break; }
                        var body = await ReadBodyDictAsync(req);
                        string kind = CloudAndIptvManager.Str(body, "kind");
                        long progressMs = CloudAndIptvManager.Long(body, "progressMs");
                        long durationMs = CloudAndIptvManager.Long(body, "durationMs");
                        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        if (kind == "MOVIE") {
                            string sid = CloudAndIptvManager.Str(body, "streamId");
                            if (!string.IsNullOrEmpty(sid)) {
                                ov.removedMovieWatches.RemoveAll(x => string.Equals(x, sid, StringComparison.OrdinalIgnoreCase));
                                ov.movieWatches[sid] = new CloudMovieProgress {
                                    streamId = sid, progressMs = progressMs, durationMs = durationMs, lastWatchedAt = now
                                };
                            }
                        } else if (kind == "EPISODE") {
                            string epId = CloudAndIptvManager.Str(body, "episodeId");
                            string serId = CloudAndIptvManager.Str(body, "seriesId");
                            int sNum = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "seasonNumber"), 1);
                            int eNum = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "episodeNumber"), 1);
                            ov.removedSeriesWatches.RemoveAll(x => string.Equals(x, serId, StringComparison.OrdinalIgnoreCase));
                            ov.episodeWatches.RemoveAll(x => string.Equals(x.seriesId, serId, StringComparison.OrdinalIgnoreCase) || string.Equals(x.episodeKey, $"{pl.id}_{serId}_S{sNum}E{eNum}", StringComparison.OrdinalIgnoreCase));
                            ov.episodeWatches.Insert(0, new EpisodeWatchEntity {
                                episodeKey = $"{pl.id}_{serId}_S{sNum}E{eNum}", playlistId = pl.id, seriesId = serId,
                                seriesName = CloudAndIptvManager.Str(body, "seriesName"), posterUrl = CloudAndIptvManager.Str(body, "posterUrl"),
                                episodeId = string.IsNullOrEmpty(epId) ? $"{serId}_S{sNum}E{eNum}" : epId, seasonNumber = sNum, episodeNumber = eNum,
                                title = CloudAndIptvManager.Str(body, "title"), streamUrl = CloudAndIptvManager.Str(body, "streamUrl"),
                                watchProgressMs = progressMs, watchDurationMs = durationMs, lastWatchedAt = now
                            });
                        }
                        _core.SaveState();
                        _core.ScheduleCloudBackupPush(1800);
                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    case "/api/player/probe":
                    {
                        string testUrl = QueryParam(req, "url");
                        string testUa  = QueryParam(req, "ua");
                        string testRef = QueryParam(req, "ref");
                        if (string.IsNullOrWhiteSpace(testUrl)) { WriteJson(resp, new { format = "progressive", finalUrl = "", unwrapped = false }); break; }
                        var probeResult = await ProbeStreamFormatAsync(testUrl, testUa, testRef, _cts.Token);
                        WriteJson(resp, new
                        {
                            format = probeResult.Item1,
                            finalUrl = probeResult.Item2,
                            unwrapped = probeResult.Item3,
                            contentType = probeResult.Item4,
                            httpCode = probeResult.Item5,
                            coreReady = !string.IsNullOrEmpty(WinNativeMediaEngine.FindFfmpegPath())
                        });
                        break;
                    }

                    case "/api/player/abort":
                    {
                        string slot = QueryParam(req, "slot");
                        AbortSlotStream(slot);
                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    case "/api/stalker/resolve":
                    {
                        string stalkerUrl = QueryParam(req, "url");
                        var resolved = await _core.ResolveStalkerUriAsync(stalkerUrl, _cts.Token);
                        if (resolved != null && !string.IsNullOrWhiteSpace(resolved.Url)) {
                            WriteJson(resp, new { ok = true, url = resolved.Url, ua = resolved.UserAgent, referer = resolved.Referer });
                        } else {
                            WriteJson(resp, new { ok = false, error = "Stalker Portal could not create stream link. Make sure Device MAC (" + _core.DeviceMac + ") is registered with your provider." });
                        }
                        break;
                    }

                    case "/api/open-browser":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string urlToOpen = CloudAndIptvManager.Str(body, "url");
                        if (urlToOpen.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || urlToOpen.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                            try { Process.Start(new ProcessStartInfo { FileName = urlToOpen, UseShellExecute = true }); } catch {}
                        }
                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    case "/api/open-vlc":
                    {
                        var body = await ReadBodyDictAsync(req);
                        string mediaUrl = CloudAndIptvManager.Str(body, "url");
                        string vlcTitle = "ZaldaRex";

                        if (!string.IsNullOrEmpty(mediaUrl) && mediaUrl.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase)) {
                            var resolved = await _core.ResolveStalkerUriAsync(mediaUrl, _cts.Token);
                            if (resolved != null && !string.IsNullOrWhiteSpace(resolved.Url)) {
                                mediaUrl = resolved.Url;
                                vlcTitle = resolved.UserAgent;
                            }
                        }

                        string vlcPath = FindVlcPath();
                        if (!string.IsNullOrEmpty(mediaUrl)) {
                            try {
                                if (!string.IsNullOrEmpty(vlcPath)) {
                                    string selAudio = _core.State.settings.defaultAudioLanguage;
                                    string selSub = _core.State.settings.defaultSubtitleLanguage;
                                    string bkgArgs = "";
                                    if (!string.IsNullOrEmpty(selAudio) && selAudio != "auto") bkgArgs += $" --audio-language=\"{selAudio.Replace("\"", "")}\"";
                                    if (!string.IsNullOrEmpty(selSub) && selSub != "auto" && selSub != "off") bkgArgs += $" --sub-language=\"{selSub.Replace("\"", "")}\"";

                                    var ps = new ProcessStartInfo {
                                        FileName = vlcPath,
                                        Arguments = $"--http-user-agent=\"{vlcTitle.Replace("\"", "")}\"{bkgArgs} \"{mediaUrl.Replace("\"", "")}\"",
                                        UseShellExecute = false
                                    };
                                    Process.Start(ps);
                                } else if (Uri.TryCreate(mediaUrl, UriKind.Absolute, out var shellUri)
                                    && (shellUri.Scheme == Uri.UriSchemeHttp || shellUri.Scheme == Uri.UriSchemeHttps)) {
                                    Process.Start(new ProcessStartInfo { FileName = shellUri.AbsoluteUri, UseShellExecute = true });
                                }
                            } catch {}
                        }
                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    case "/api/window/fullscreen":
                    {
                        var body = await ReadBodyDictAsync(req);
                        bool fs = body.ContainsKey("fullscreen") && Convert.ToBoolean(body["fullscreen"]);
                        FullscreenRequested?.Invoke(fs);
                        WriteJson(resp, new { ok = true });
                        break;
                    }

                    case "/api/multiview":
                    {
                        if (req.HttpMethod == "POST") {
                            var body = await ReadBodyDictAsync(req);
                            string op = CloudAndIptvManager.Str(body, "op");
                            if (op == "clear_all") {
                                _core.State.multiViewSlots.Clear();
                            } else {
                                int slot = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "slotIndex"), 0);
                                _core.State.multiViewSlots.RemoveAll(x => x.slotIndex == slot);
                                if (op != "clear") {
                                    long playlistId = CloudAndIptvManager.Long(body, "playlistId");
                                    if (playlistId <= 0 && pl != null) playlistId = pl.id;
                                    string streamId = CloudAndIptvManager.Str(body, "streamId");
                                    if (!string.IsNullOrEmpty(streamId) && playlistId > 0) {
                                        _core.State.multiViewSlots.Add(new MultiViewSlotRef { slotIndex = slot, playlistId = playlistId, streamId = streamId });
                                    }
                                }
                            }
                            _core.SaveState();
                        }

                        var mvList = new object[4];
                        for (int i = 0; i < 4; i++) {
                            var slotRef = _core.State.multiViewSlots.FirstOrDefault(x => x.slotIndex == i);
                            if (slotRef != null) {
                                var targetPl = _core.State.playlists.FirstOrDefault(x => x.id == slotRef.playlistId) ?? pl;
                                if (targetPl != null) {
                                    var jsPl = _core.Sqlite.GetOpened(targetPl);
                                    var ovPl = _core.GetOverlay(targetPl.id);
                                    var chPl = jsPl != null ? _core.Sqlite.QueryLiveByIds(targetPl, jsPl, ovPl, new[] { slotRef.streamId }).FirstOrDefault() : null;
                                    if (chPl != null) mvList[i] = chPl;
                                }
                            }
                        }
                        WriteJson(resp, new { slots = mvList });
                        break;
                    }

                    // ============================================================
                    // CATCH-UP TV ARCHIVE
                    // ============================================================
                    case "/api/catchup-url":
                    {
                        if (pl == null) { WriteJson(resp, new { url = "", error = "No active playlist." }); break; }
                        string streamId = QueryParam(req, "streamId");
                        long startSec = long.TryParse(QueryParam(req, "startSec"), out var ss) ? ss : 0;
                        long endSec = long.TryParse(QueryParam(req, "endSec"), out var es) ? es : 0;
                        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                        if (string.IsNullOrEmpty(streamId) || startSec <= 0 || startSec >= now) {
                            WriteJson(resp, new { url = "", error = "Invalid archive program time." });
                            break;
                        }

                        var js = _core.Sqlite.GetOpened(pl);
                        var ch = js != null ? _core.Sqlite.QueryLiveByIds(pl, js, ov, new[] { streamId }).FirstOrDefault() : null;
                        if (ch == null || !ch.hasCatchup) {
                            WriteJson(resp, new { url = "", error = "Catch-Up archive is not supported on this channel." });
                            break;
                        }
                        long lookbackSec = Math.Max(1, ch.catchupDays) * 86400L;
                        if (startSec < now - lookbackSec) {
                            WriteJson(resp, new { url = "", error = $"Program is older than {Math.Max(1, ch.catchupDays)}d archive window." });
                            break;
                        }

                        long durationSec = Math.Max(60L, endSec - startSec);
                        int durationMin = Math.Max(1, (int)((durationSec + 59L) / 60L));

                        string archiveUrl = "";
                        string archiveAltUrl = "";
                        string pType = (pl.type ?? "XTREAM").ToUpperInvariant();
                        if (pType == "XTREAM" && !string.IsNullOrEmpty(pl.serverUrl) && !string.IsNullOrEmpty(pl.username)) {
                            var startDt = DateTimeOffset.FromUnixTimeSeconds(startSec).UtcDateTime;
                            string timeStr = startDt.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
                            string preferredExt = string.IsNullOrEmpty(pl.streamFormat) ? "ts" : pl.streamFormat.ToLowerInvariant();
                            string alternateExt = preferredExt == "m3u8" ? "ts" : "m3u8";
                            string host = pl.serverUrl.TrimEnd('/');
                            string user = Uri.EscapeDataString(pl.username);
                            string pass = Uri.EscapeDataString(pl.password ?? "");
                            archiveUrl = $"{host}/timeshift/{user}/{pass}/{durationMin}/{timeStr}/{streamId}.{preferredExt}";
                            archiveAltUrl = $"{host}/timeshift/{user}/{pass}/{durationMin}/{timeStr}/{streamId}.{alternateExt}";
                        } else if (pType == "M3U") {
                            var src = _core.Sqlite.GetCatchupSource(pl, streamId);
                            archiveUrl = BuildM3uCatchupUrl(src, ch.streamUrl, startSec, endSec, now);
                        } else if (pType == "STALKER") {
                            var rawUrl = ch.streamUrl ?? "";
                            if (StalkerPortalClient.TryParseStalkerUri(rawUrl, out _, out _, out var innerCmd, out _))
                                rawUrl = innerCmd;
                            var mac = _core.ResolveEffectiveStalkerMac(pl);
                            var archived = await _core.Stalker.ResolveArchiveLinkAsync(
                                pl.serverUrl, mac, streamId, rawUrl, startSec, endSec);
                            if (archived != null && !string.IsNullOrEmpty(archived.Url))
                                archiveUrl = archived.Url;
                        }

                        if (string.IsNullOrEmpty(archiveUrl)) {
                            WriteJson(resp, new { url = "", error = "Archive stream is currently unavailable on your provider." });
                            break;
                        }

                        WriteJson(resp, new { url = archiveUrl, fallbackUrl = archiveAltUrl });
                        break;
                    }

                    case "/api/sport-match-channels":
                    {
                        if (pl == null || string.Equals(pl.type, "DEMO", StringComparison.OrdinalIgnoreCase)) {
                            WriteJson(resp, new { hits = new object[0] });
                            break;
                        }
                        var sportBody = await ReadBodyDictAsync(req);
                        string mHome = CloudAndIptvManager.Str(sportBody, "home");
                        string mAway = CloudAndIptvManager.Str(sportBody, "away");
                        string mHomeFull = CloudAndIptvManager.Str(sportBody, "homeFull");
                        string mAwayFull = CloudAndIptvManager.Str(sportBody, "awayFull");
                        string mSport = CloudAndIptvManager.Str(sportBody, "sport");
                        string mComp = CloudAndIptvManager.Str(sportBody, "competition");
                        string mVerified = CloudAndIptvManager.Str(sportBody, "verifiedProgram");
                        bool mLive = sportBody != null && sportBody.TryGetValue("isLive", out var mLiveObj)
                            && Convert.ToBoolean(mLiveObj);
                        bool mFinished = sportBody != null && sportBody.TryGetValue("isFinished", out var mFinishedObj)
                            && Convert.ToBoolean(mFinishedObj);

                        if (!mFinished && sportBody != null && sportBody.TryGetValue("eventChannels", out var eventChObj)
                            && eventChObj is System.Collections.IEnumerable eventChEnum
                            && !(eventChObj is string)) {
                            var packRows = new List<object>();
                            var packHideIds = new HashSet<string>(ov.mediaControls
                                .Where(m => m.isHidden)
                                .Select(m => m.targetId), StringComparer.OrdinalIgnoreCase);
                            var packLockIds = new HashSet<string>(ov.mediaControls
                                .Where(m => m.isLocked)
                                .Select(m => m.targetId), StringComparer.OrdinalIgnoreCase);
                            var packFavIds = ov.favChannels ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            string packBase = (pl.serverUrl ?? "").TrimEnd('/');
                            string packUser = Uri.EscapeDataString(pl.username ?? "");
                            string packPass = Uri.EscapeDataString(pl.password ?? "");
                            string packExt = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
                            string packAltExt = packExt == "m3u8" ? "ts" : "m3u8";

                            var packSeenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            var matchedRows = new List<Dictionary<string, object>>();
                            var matchedIds = new List<string>();
                            foreach (var ecObj in eventChEnum) {
                                if (!(ecObj is Dictionary<string, object> ec)) continue;
                                matchedRows.Add(ec);
                                string ecId = CloudAndIptvManager.Str(ec, "streamId");
                                if (!string.IsNullOrWhiteSpace(ecId)) matchedIds.Add(ecId);
                            }

                            Dictionary<string, LiveChannelEntity> packByStreamId =
                                new Dictionary<string, LiveChannelEntity>(StringComparer.OrdinalIgnoreCase);
                            var packJs = _core.Sqlite.GetOpened(pl);
                            if (packJs != null && matchedIds.Count > 0) {
                                foreach (var lc in _core.Sqlite.QueryLiveByIds(pl, packJs, ov, matchedIds)) {
                                    if (string.IsNullOrEmpty(lc.streamId) || packByStreamId.ContainsKey(lc.streamId))
                                        continue;
                                    packByStreamId[lc.streamId] = lc;
                                }
                            }

                            foreach (var ec in matchedRows) {
                                string ecId = CloudAndIptvManager.Str(ec, "streamId");
                                string ecName = CloudAndIptvManager.Str(ec, "name");
                                if (string.IsNullOrWhiteSpace(ecId) || string.IsNullOrWhiteSpace(ecName))
                                    continue;
                                if (!packSeenIds.Add(ecId) || packHideIds.Contains(ecId) || packLockIds.Contains(ecId))
                                    continue;
                                string ecCat = CloudAndIptvManager.Str(ec, "categoryName");
                                string ecEpg = CloudAndIptvManager.Str(ec, "epgId");
                                string ecLogo = CloudAndIptvManager.Str(ec, "logo");
                                string ecQ = CloudAndIptvManager.Str(ec, "quality");
                                string ecBadge = CloudAndIptvManager.Str(ec, "badge");
                                if (string.IsNullOrWhiteSpace(ecBadge))
                                    ecBadge = mLive ? "VERIFIED LIVE" : "OFFICIAL TV";
                                string ecSrc = CloudAndIptvManager.Str(ec, "source");
                                string ecProgram = CloudAndIptvManager.Str(ec, "programTitle");
                                if (string.IsNullOrWhiteSpace(ecProgram))
                                    ecProgram = !string.IsNullOrWhiteSpace(mVerified)
                                        ? mVerified
                                        : $"{mHome} vs {mAway}";
                                packByStreamId.TryGetValue(ecId, out var packLc);
                                string packLive = packLc != null && !string.IsNullOrEmpty(packLc.streamUrl)
                                    ? packLc.streamUrl
                                    : !string.IsNullOrEmpty(packBase) && !string.IsNullOrEmpty(pl.username)
                                        ? $"{packBase}/live/{packUser}/{packPass}/{ecId}.{packExt}"
                                        : "";
                                string packFb = packLc != null && !string.IsNullOrEmpty(packLc.fallbackHlsUrl)
                                    ? packLc.fallbackHlsUrl
                                    : !string.IsNullOrEmpty(packBase) && !string.IsNullOrEmpty(pl.username)
                                        ? $"{packBase}/live/{packUser}/{packPass}/{ecId}.{packAltExt}"
                                        : "";
                                if (string.IsNullOrEmpty(packLive)) continue;
                                var packRow = new LiveChannelEntity {
                                    uid = $"{pl.id}_live_{ecId}",
                                    playlistId = pl.id,
                                    streamId = ecId,
                                    name = ecName,
                                    logoUrl = string.IsNullOrEmpty(ecLogo) ? packLc?.logoUrl ?? "" : ecLogo,
                                    categoryName = string.IsNullOrEmpty(ecCat) ? packLc?.categoryName ?? "Live TV" : ecCat,
                                    epgChannelId = string.IsNullOrEmpty(ecEpg) ? packLc?.epgChannelId ?? "" : ecEpg,
                                    streamUrl = packLive,
                                    fallbackHlsUrl = packFb,
                                    isFavorite = packFavIds.Contains(ecId)
                                };
                                var packComboParts = new List<string>();
                                if (!string.IsNullOrWhiteSpace(ecQ)) packComboParts.Add(ecQ);
                                if (!string.IsNullOrWhiteSpace(ecSrc)) packComboParts.Add(ecSrc);
                                if (!string.IsNullOrWhiteSpace(ecCat)) packComboParts.Add(ecCat);
                                packRows.Add(new {
                                    channel = packRow,
                                    matchBadge = ecBadge,
                                    programTitle = ecProgram,
                                    programWindowText = string.Join(" • ", packComboParts),
                                    score = 950
                                });
                                if (packRows.Count >= 20) break;
                            }
                            if (packRows.Count > 0) {
                                WriteJson(resp, new { hits = packRows });
                                break;
                            }
                        }

                        var broadcasts = LocalApiAndProxyServer.ReadStringEnumerable(sportBody, "broadcasts");
                        var knownChannels = LocalApiAndProxyServer.ReadStringEnumerable(sportBody, "knownChannels");
                        var verifiedEpgIds = LocalApiAndProxyServer.ReadStringEnumerable(sportBody, "verifiedEpgIds");

                        var rows = _core.Sqlite.FindChannelsForSportMatch(
                            pl, ov, mHome, mAway, mSport, mComp, broadcasts, knownChannels, 20,
                            mHomeFull, mAwayFull, verifiedEpgIds,
                            mVerified, mLive, mFinished);
                        WriteJson(resp, new { hits = rows });
                        break;
                    }

                    case "/api/news-article":
                    {
                        string articleUrl = QueryParam(req, "url");
                        if (string.IsNullOrWhiteSpace(articleUrl)) { WriteJson(resp, new { status = "error", paragraphs = new string[0] }); break; }
                        bool served = false;
                        foreach (var apiBase in new[] { "https://api.example", "https://edge.example" }) {
                            try
                            {
                                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                                using (var upstream = await _streamHttp.GetAsync($"{apiBase}/api/v2/home/news-article?url={Uri.EscapeDataString(articleUrl)}", timeout.Token))
                                {
                                    if (!upstream.IsSuccessStatusCode) continue;
                                    string articleJson = await upstream.Content.ReadAsStringAsync();
                                    var articleBytes = Encoding.UTF8.GetBytes(articleJson);
                                    resp.StatusCode = 200;
                                    resp.ContentType = "application/json; charset=utf-8";
                                    resp.ContentLength64 = articleBytes.Length;
                                    await resp.OutputStream.WriteAsync(articleBytes, 0, articleBytes.Length);
                                    resp.Close();
                                    served = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                        if (!served) WriteJson(resp, new { status = "error", paragraphs = new string[0] });
                        break;
                    }

                    case "/api/native-player":
                    {
                        var body = await ReadBodyDictAsync(req);
                        if (string.Equals(CloudAndIptvManager.Str(body, "op"), "stop", StringComparison.OrdinalIgnoreCase))
                        {
                            NativePlayerStopRequested?.Invoke();
                            WriteJson(resp, new { ok = true });
                            break;
                        }
                        var mediaUrl = CloudAndIptvManager.Str(body, "url");
                        var originalUrl = mediaUrl;
                        var title = CloudAndIptvManager.Str(body, "title");
                        var subtitle = CloudAndIptvManager.Str(body, "subtitle");
                        bool isLive = body.ContainsKey("isLive") && Convert.ToBoolean(body["isLive"]);
                        bool isSeries = body.ContainsKey("isSeries") && Convert.ToBoolean(body["isSeries"]);
                        bool isCatchup = body.ContainsKey("isCatchup") && Convert.ToBoolean(body["isCatchup"]);
                        long startMs = CloudAndIptvManager.Long(body, "startMs");
                        string uaRaw = CloudAndIptvManager.Str(body, "userAgent");
                        string ua = string.IsNullOrWhiteSpace(uaRaw) ? "ZaldaRex" : uaRaw;
                        string referer = "";

                        // Resolve stalker:// virtual URIs to real stream URLs
                        if (!string.IsNullOrEmpty(mediaUrl) && mediaUrl.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase)) {
                            var resolved = await _core.ResolveStalkerUriAsync(mediaUrl, _cts.Token);
                            if (resolved != null && !string.IsNullOrWhiteSpace(resolved.Url)) {
                                mediaUrl = resolved.Url;
                                ua = resolved.UserAgent;
                                referer = resolved.Referer ?? "";
                            }
                        }

                        var integratedUrl = mediaUrl;
                        if (!string.IsNullOrEmpty(mediaUrl) && mediaUrl.StartsWith("/api/local-file?rel=", StringComparison.OrdinalIgnoreCase)) {
                            try {
                                string relPath = Uri.UnescapeDataString(mediaUrl.Substring("/api/local-file?rel=".Length).Replace('+', ' '));
                                string downloadsRoot = Path.GetFullPath(GetUserDownloadsRoot());
                                string fullPath = Path.GetFullPath(Path.Combine(downloadsRoot, relPath));
                                if (fullPath.StartsWith(downloadsRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath)) {
                                    integratedUrl = fullPath;
                                } else {
                                    integratedUrl = $"{BaseUrl}{mediaUrl}";
                                }
                            } catch {
                                integratedUrl = $"{BaseUrl}{mediaUrl}";
                            }
                        } else if (!string.IsNullOrEmpty(mediaUrl) && mediaUrl.StartsWith("/")) {
                            integratedUrl = $"{BaseUrl}{mediaUrl}";
                        }

                        var set = _core.State?.settings;
                        var playReq = new NativePlaybackRequest {
                            Url = integratedUrl,
                            OriginalUrl = originalUrl,
                            Title = title,
                            Subtitle = subtitle,
                            LogoUrl = CloudAndIptvManager.NormalizeMediaImageUrl(CloudAndIptvManager.Str(body, "logoUrl")),
                            ClearLogoUrl = CloudAndIptvManager.NormalizeMediaImageUrl(CloudAndIptvManager.Str(body, "clearLogoUrl")),
                            IsLive = isLive,
                            IsSeries = isSeries,
                            IsCatchup = isCatchup,
                            SeasonNumber = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "seasonNumber"), 0),
                            EpisodeNumber = CloudAndIptvManager.Int(CloudAndIptvManager.Str(body, "episodeNumber"), 0),
                            NextEpisodeLabel = CloudAndIptvManager.Str(body, "nextEpisodeLabel"),
                            StartMs = startMs,
                            UserAgent = ua,
                            Referer = referer,
                            NowTitle = CloudAndIptvManager.Str(body, "nowTitle"),
                            NowTime = CloudAndIptvManager.Str(body, "nowTime"),
                            NextTitle = CloudAndIptvManager.Str(body, "nextTitle"),
                            NextTime = CloudAndIptvManager.Str(body, "nextTime"),
                            LaterTitle = CloudAndIptvManager.Str(body, "laterTitle"),
                            LaterTime = CloudAndIptvManager.Str(body, "laterTime"),
                            LiveProgress = body.ContainsKey("liveProgress")
                                ? Convert.ToDouble(body["liveProgress"], CultureInfo.InvariantCulture) : 0,
                            AccentTheme = string.IsNullOrWhiteSpace(CloudAndIptvManager.Str(body, "accentTheme"))
                                ? (set?.accentTheme ?? "ARCTIC_ICE")
                                : CloudAndIptvManager.Str(body, "accentTheme"),
                            AspectRatio = string.IsNullOrWhiteSpace(CloudAndIptvManager.Str(body, "aspectRatio"))
                                ? (set?.aspectRatio ?? "FIT")
                                : CloudAndIptvManager.Str(body, "aspectRatio"),
                            BufferProfile = string.IsNullOrWhiteSpace(CloudAndIptvManager.Str(body, "bufferProfile"))
                                ? (set?.bufferProfile ?? "BALANCED")
                                : CloudAndIptvManager.Str(body, "bufferProfile"),
                            SportEventTitle = CloudAndIptvManager.Str(body, "sportEventTitle"),
                        };
                        if (body.TryGetValue("sportChannels", out var scObj) && scObj is object[] scArr) {
                            foreach (var sc in scArr.OfType<Dictionary<string, object>>()) {
                                playReq.SportChannels.Add(new NativeSportChannelOption {
                                    Index = CloudAndIptvManager.Int(CloudAndIptvManager.Str(sc, "index"), 0),
                                    Name = CloudAndIptvManager.Str(sc, "name"),
                                    Subtitle = CloudAndIptvManager.Str(sc, "subtitle"),
                                    IsActive = sc.ContainsKey("isActive") && Convert.ToBoolean(sc["isActive"]),
                                });
                            }
                        }
                        if (body.TryGetValue("externalSubs", out var extObj) && extObj is object[] extArr) {
                            foreach (var e in extArr) {
                                var es = Convert.ToString(e) ?? "";
                                if (!string.IsNullOrWhiteSpace(es))
                                    playReq.ExternalSubs.Add(es.StartsWith("/") ? $"{BaseUrl}{es}" : es);
                            }
                        }
                        NativePlayerPlayRequested?.Invoke(playReq);

                        WriteJson(resp, new { ok = true, nativeEngine = true });
                        break;
                    }

                    case "/api/native-preview":
                    {
                        var body = await ReadBodyDictAsync(req);
                        var op = CloudAndIptvManager.Str(body, "op");
                        if (string.Equals(op, "stop", StringComparison.OrdinalIgnoreCase))
                        {
                            NativeMiniPreviewStopRequested?.Invoke();
                            WriteJson(resp, new { ok = true });
                            break;
                        }

                        double px = body.ContainsKey("x") ? Convert.ToDouble(body["x"], CultureInfo.InvariantCulture) : 0;
                        double py = body.ContainsKey("y") ? Convert.ToDouble(body["y"], CultureInfo.InvariantCulture) : 0;
                        double pw = body.ContainsKey("w") ? Convert.ToDouble(body["w"], CultureInfo.InvariantCulture) : 0;
                        double ph = body.ContainsKey("h") ? Convert.ToDouble(body["h"], CultureInfo.InvariantCulture) : 0;

                        if (string.Equals(op, "bounds", StringComparison.OrdinalIgnoreCase))
                        {
                            bool pvVis = !body.ContainsKey("visible") || Convert.ToBoolean(body["visible"]);
                            NativeMiniPreviewBoundsRequested?.Invoke(px, py, pw, ph, pvVis);
                            WriteJson(resp, new { ok = true });
                            break;
                        }

                        var mediaUrl = CloudAndIptvManager.Str(body, "url");
                        var originalUrl = mediaUrl;
                        var title = CloudAndIptvManager.Str(body, "title");
                        string uaRaw = CloudAndIptvManager.Str(body, "userAgent");
                        string ua = string.IsNullOrWhiteSpace(uaRaw) ? "ZaldaRex" : uaRaw;
                        string referer = "";

                        if (!string.IsNullOrEmpty(mediaUrl) && mediaUrl.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase)) {
                            var resolved = await _core.ResolveStalkerUriAsync(mediaUrl, _cts.Token);
                            if (resolved != null && !string.IsNullOrWhiteSpace(resolved.Url)) {
                                mediaUrl = resolved.Url;
                                ua = resolved.UserAgent;
                                referer = resolved.Referer ?? "";
                            }
                        }

                        var integratedUrl = mediaUrl;
                        if (!string.IsNullOrEmpty(mediaUrl) && mediaUrl.StartsWith("/"))
                            integratedUrl = $"{BaseUrl}{mediaUrl}";

                        var previewReq = new NativePlaybackRequest {
                            Url = integratedUrl,
                            OriginalUrl = originalUrl,
                            Title = title,
                            IsLive = true,
                            UserAgent = ua,
                            Referer = referer
                        };
                        NativeMiniPreviewPlayRequested?.Invoke(previewReq, px, py, pw, ph);
                        WriteJson(resp, new { ok = true, nativeEngine = true });
                        break;
                    }

                    default:
                        resp.StatusCode = 404;
                        resp.Close();
                        break;
                }
            }
            catch
            {
                throw;
            }
        }

        private long _epgGridWarmedPlaylistId = -1;

        /// <summary>
        /// Once per active playlist, mounts its guide catalog and reads the opening /api/epg-grid
        /// window (first 90 channels of ALL, 8 hours from the current half hour), so the grid's
        /// first paint finds the catalog open and its pages cached.
        /// </summary>
        private Task EnsureEpgGridFirstPaintAsync() => Task.Run(() => {
            var pl = _core.ActivePlaylist;
            if (pl == null || Interlocked.Exchange(ref _epgGridWarmedPlaylistId, pl.id) == pl.id) return;
            long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 1800L * 1800L;
            foreach (var ch in _core.Sqlite.QueryLiveChannels(pl, _core.GetOverlay(pl.id), "ALL", "", 90))
                _core.Sqlite.QueryChannelPrograms(pl, !string.IsNullOrEmpty(ch.epgChannelId) ? ch.epgChannelId : ch.streamId, start, start + 28800L);
        });
    }
}
