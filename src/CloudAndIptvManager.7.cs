/*
 * Links this device to an account by code, fills in movie and series artwork and details, loads
 * series episodes, ranks "for you" picks, and rewrites image links to go through a proxy host. The
 * link methods post JSON to each cloud endpoint in turn. A verified reply is handed to
 * ApplyVerifiedLinkResultAsync, which adopts the returned license and playlists. Both enrichment
 * paths try a prebuilt edge JSON first, then the cloud enrich API, then a separate poster lookup.
 * Successful results are cached in the playlist overlay and saved through SaveState. Episode
 * loading branches on playlist type (DEMO, STALKER, otherwise Xtream-style credentials), and every
 * image URL is meant to pass through NormalizeMediaImageUrl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolneVo
{
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Sends the 4-digit code and this device's id/MAC to the cloud; on
        /// success applies the returned license and playlists locally.
        /// </summary>
        public async Task<Dictionary<string, object?>> VerifyLinkDeviceAsync(string requestId, string code4)
        {
            // Keeps only the digits, so input like "1 2-3 4" becomes "1234"; null becomes empty
            // and fails the length check below.
            var cleaned = Regex.Replace(code4 ?? "", @"\D", "");
            if (cleaned.Length != 4)
            {
                return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Enter all 4 verification digits shown on your source device." };
            }
            var body = new Dictionary<string, object?>
            {
                ["requestId"] = (requestId ?? "").Trim(),
                ["code"] = cleaned,
                ["targetDeviceId"] = State.deviceId ?? "",
                ["targetMac"] = DeviceMac,
                ["targetDeviceName"] = Environment.MachineName + " (Windows)",
            };
            // The body is serialized once and the same JSON is reused for every endpoint attempt.
            var json = NewJson().Serialize(body);
            foreach (var baseUrl in CloudEndpoints())
            {
                try
                {
                    // Each endpoint gets its own 12-second budget, so the worst case grows with
                    // the number of endpoints returned by CloudEndpoints.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var resp = await ApiHttp.PostAsync($"{baseUrl}/api/v2/link/verify", content, cts.Token);
                    var raw = await resp.Content.ReadAsStringAsync();
                    // A body that is not a JSON object leaves bodyMap null;
                    // ApplyVerifiedLinkResultAsync then does nothing, but the call still reports
                    // success.
                    var bodyMap = NewJson().DeserializeObject(raw) as Dictionary<string, object?>;
                    // A non-success status is a definite answer from the server, so it returns at
                    // once and no other endpoint is tried; the server's "detail" or "message" text
                    // is shown when present.
                    if (!resp.IsSuccessStatusCode)
                    {
                        var err = Str(bodyMap, "detail", "message");
                        return new Dictionary<string, object?> { ["ok"] = false, ["message"] = string.IsNullOrEmpty(err) ? "Incorrect 4-digit code." : err };
                    }

                    // Any exception here or in the request above is caught below, and the loop
                    // moves on to the next endpoint.
                    await ApplyVerifiedLinkResultAsync(bodyMap);
                    return new Dictionary<string, object?> { ["ok"] = true, ["verified"] = true, ["message"] = "Verified! Shared playlists & activation synced." };
                }
                catch { /* try next */ }
            }
            // Reached only when every endpoint threw, for example on timeouts or unreachable
            // hosts.
            return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Could not verify code. Try again." };
        }

        /// <summary>Declines a pending request locally and on the cloud.</summary>
        public async Task DeclineLinkRequestAsync(string requestId)
        {
            // The request is removed locally before any network call, so it leaves the pending
            // list even if every cloud call fails. Matching is by exact "requestId" string.
            PendingLinkRequests = PendingLinkRequests.Where(r => Str(r, "requestId") != requestId).ToList();
            // Bumping StateRevision tells observers of state that the pending list changed.
            StateRevision++;
            var body = new Dictionary<string, object?>
            {
                ["requestId"] = requestId ?? "",
                ["deviceMac"] = DeviceMac,
                ["deviceId"] = State.deviceId ?? "",
            };
            var json = NewJson().Serialize(body);
            // Stops at the first endpoint that answers with success; failures and timeouts (6
            // seconds each) are silently skipped.
            foreach (var baseUrl in CloudEndpoints())
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var resp = await ApiHttp.PostAsync($"{baseUrl}/api/v2/link/decline", content, cts.Token);
                    if (resp.IsSuccessStatusCode) return;
                }
                catch { }
            }
        }

        /// <summary>
        /// Applies a verified link reply: the license first, then each playlist in the reply. When
        /// at least one playlist is added, it becomes active and a background sync runs.
        /// </summary>
        private async Task ApplyVerifiedLinkResultAsync(Dictionary<string, object?> d)
        {
            if (d == null) return;
            // The license is applied against the playlist that is active before any new playlists
            // are adopted.
            if (d.TryGetValue("license", out var licObj) && licObj is Dictionary<string, object?> licMap)
                ApplyServerLicenseState(licMap, ActivePlaylist);

            // Adopt every playlist the cloud handed us; the first one added
            // becomes the active playlist.
            PlaylistEntity? firstAdded = null;
            // Runs only when "playlists" is a non-empty JSON array; rows that are not objects are
            // skipped.
            if (d.TryGetValue("playlists", out var plsObj) && plsObj is object[] plsArr && plsArr.Length > 0)
            {
                foreach (var row in plsArr)
                {
                    if (row is not Dictionary<string, object?> map) continue;
                    var added = await AddOrUpdateFromPairedPayloadAsync(0, map);
                    // Keeps the first non-null result, so a row that yields null does not stop a
                    // later row from becoming the active playlist.
                    firstAdded ??= added;
                }
            }
            if (firstAdded != null)
            {
                State.activePlaylistId = firstAdded.id;
                // Adopting a verified playlist clears the disabled-account flag, and the state is
                // saved before StateRevision is bumped.
                State.isAccountDisabled = false;
                SaveState();
                StateRevision++;
                var pl = firstAdded;
                // Runs without being awaited, so verification returns without waiting for it. The
                // steps run in order: playlist sync, admin status poll, heartbeat. Any exception
                // stops the remaining steps and is swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await SyncPlaylistAsync(pl.id);
                        await PollInstantAdminStatusAsync();
                        await SendHeartbeatTickAsync();
                    }
                    catch { }
                });
            }
        }

        // -----------------------------------------------------------------------------
        // TMDB
        // -----------------------------------------------------------------------------
        public async Task<VodMovieEntity> EnrichMovieDetailAsync(PlaylistEntity pl, VodMovieEntity movie)
        {
            // Null input is returned as is, and nothing is cached.
            if (pl == null || movie == null) return movie;
            // Locked or adult items have their artwork cleared and skip all lookups and caching.
            if (movie.isLocked || movie.isAdult)
            {
                movie.posterUrl = "";
                movie.backdropUrl = "";
                movie.clearLogoUrl = "";
                return movie;
            }
            var ov = GetOverlay(pl.id);
            // Uses the cached overlay copy only when it is fully enriched, meaning it has the
            // enriched flag, a clear logo, and a poster whose URL contains "tmdb_img/imdb/".
            if (ov.enrichedMovies.TryGetValue(movie.streamId, out var cachedEn) && cachedEn.tmdbEnriched &&
                !string.IsNullOrWhiteSpace(cachedEn.clearLogoUrl) && (cachedEn.posterUrl ?? "").Contains("tmdb_img/imdb/"))
            {
                MergeMovieEnrichment(movie, cachedEn);
                return movie;
            }
            // The movie itself is treated as complete only if it also has cast; the overlay check
            // above does not require cast.
            if (movie.tmdbEnriched && !string.IsNullOrWhiteSpace(movie.clearLogoUrl) &&
                (movie.posterUrl ?? "").Contains("tmdb_img/imdb/") && movie.cast is { Count: > 0 })
            {
                return movie;
            }

            // Kept so it can be restored if the lookups below replace the poster but no
            // "tmdb_img/imdb/" poster is found.
            var origPlaylistPoster = movie.posterUrl ?? "";
            // The query falls back to CleanTitleAndYear(name) when the clean title or year is
            // blank.
            var qTitle = !string.IsNullOrWhiteSpace(movie.cleanTitle) ? movie.cleanTitle : CleanTitleAndYear(movie.name).Item1;
            var qYear = !string.IsNullOrWhiteSpace(movie.year) ? movie.year : CleanTitleAndYear(movie.name).Item2;
            bool enrichedOk = false;

            try
            {
                // The edge file is keyed by id when one is known. Otherwise the key is the first
                // 20 characters of Sha256Hex over the lowercased trimmed title, "|" and the
                // trimmed year; for example "Alien" with year " 1979" hashes "alien|1979". With no
                // title and no id there is no edge lookup.
                string jUrl = movie.tmdbId > 0
                    ? string.Format("https://tm-cdn.media-edge.example/tmdb/id/movie_{0}.json", movie.tmdbId.Value)
                    : !string.IsNullOrWhiteSpace(qTitle)
                        ? "https://tm-cdn.media-edge.example/tmdb/q/movie_" + Sha256Hex(qTitle.Trim().ToLowerInvariant() + "|" + (qYear ?? "").Trim()).Substring(0, 20) + ".json"
                        : "";
                if (!string.IsNullOrEmpty(jUrl))
                {
                    string body = await ApiHttp.GetStringAsync(jUrl);
                    // A reply counts only if "tmdbId", or "id" when that is missing, parses to a
                    // positive number; anything else falls through to the cloud API.
                    if (NewJson().DeserializeObject(body) is Dictionary<string, object?> dict && Int(Str(dict, "tmdbId", "id"), 0) > 0)
                    {
                        ApplyTmdbDictToMovie(movie, dict);
                        enrichedOk = true;
                    }
                }
            }
            catch { }

            if (!enrichedOk)
            {
                // Cloud endpoints are tried in order, and the first one that returns a positive id
                // wins.
                foreach (var baseUrl in CloudEndpoints())
                {
                    try
                    {
                        string path = string.Format(
                            "{0}/api/v2/tmdb/enrich?media_type=movie&title={1}&year={2}&tmdb_id={3}",
                            baseUrl,
                            Uri.EscapeDataString(qTitle ?? ""),
                            Uri.EscapeDataString(qYear ?? ""),
                            movie.tmdbId ?? 0);
                        string raw = await ApiHttp.GetStringAsync(path);
                        if (NewJson().DeserializeObject(raw) is Dictionary<string, object?> d2 && Int(Str(d2, "tmdbId", "id"), 0) > 0)
                        {
                            ApplyTmdbDictToMovie(movie, d2);
                            enrichedOk = true;
                            break;
                        }
                    }
                    catch { }
                }
            }

            // Runs even when both lookups above failed, so the poster lookup alone can mark the
            // movie as enriched.
            if (!(movie.posterUrl ?? "").Contains("tmdb_img/imdb/"))
            {
                var imdbPoster = await ResolveImdbPosterUrlAsync("movie", movie.tmdbId ?? 0, qTitle, qYear);
                if (!string.IsNullOrWhiteSpace(imdbPoster))
                {
                    movie.posterUrl = NormalizeMediaImageUrl(imdbPoster);
                    enrichedOk = true;
                }
                else if (!string.IsNullOrWhiteSpace(origPlaylistPoster))
                    movie.posterUrl = NormalizeMediaImageUrl(origPlaylistPoster);
            }

            if (enrichedOk)
            {
                // The movie object itself is stored under its streamId, replacing any earlier
                // entry, and then state is saved and the revision bumped.
                ov.enrichedMovies[movie.streamId] = movie;
                SaveState();
                StateRevision++;
            }
            return movie;
        }

        /// <summary>
        /// Returns the series (enriched unless locked), its seasons sorted by number, and episodes
        /// keyed by season number. Enrichment mirrors EnrichMovieDetailAsync, then episodes are
        /// loaded according to the playlist type.
        /// </summary>
        public async Task<(SeriesEntity series, List<SeasonInfoDto> seasons, Dictionary<int, List<EpisodeItemDto>> episodes)> FetchSeriesDetailAsync(PlaylistEntity pl, SeriesEntity series)
        {
            var seasons = new List<SeasonInfoDto>();
            var epMap = new Dictionary<int, List<EpisodeItemDto>>();
            // Null input returns empty seasons and episodes and does no lookups.
            if (pl == null || series == null) return (series, seasons, epMap);
            var ov = GetOverlay(pl.id);
            // Locked or adult series still load episodes below, but their artwork and episode
            // stills are left blank.
            var lockedSeries = series.isLocked || series.isAdult;

            if (lockedSeries)
            {
                series.posterUrl = "";
                series.backdropUrl = "";
                series.clearLogoUrl = "";
            }
            else if (ov.enrichedSeries.TryGetValue(series.seriesId, out var cachedSeries) && cachedSeries.tmdbEnriched &&
                     !string.IsNullOrWhiteSpace(cachedSeries.clearLogoUrl) && (cachedSeries.posterUrl ?? "").Contains("tmdb_img/imdb/"))
            {
                // Unlike the movie path, a series without cast is not re-fetched when its overlay
                // copy is complete.
                MergeSeriesEnrichment(series, cachedSeries);
            }
            else
            {
                var origSeriesPoster = series.posterUrl ?? "";
                var sqTitle = !string.IsNullOrWhiteSpace(series.cleanTitle) ? series.cleanTitle : CleanTitleAndYear(series.name).Item1;
                var sqYear = !string.IsNullOrWhiteSpace(series.year) ? series.year : CleanTitleAndYear(series.name).Item2;
                bool edgeHit = false;
                try
                {
                    // Uses the same edge-key scheme as the movie path, with a "tv_" prefix, for
                    // example "tv_" plus 20 characters of the hash of "title|year".
                    string jUrl = series.tmdbId > 0
                        ? string.Format("https://tm-cdn.media-edge.example/tmdb/id/tv_{0}.json", series.tmdbId.Value)
                        : !string.IsNullOrWhiteSpace(sqTitle)
                            ? "https://tm-cdn.media-edge.example/tmdb/q/tv_" + Sha256Hex(sqTitle.Trim().ToLowerInvariant() + "|" + (sqYear ?? "").Trim()).Substring(0, 20) + ".json"
                            : "";
                    if (!string.IsNullOrEmpty(jUrl))
                    {
                        string body = await ApiHttp.GetStringAsync(jUrl);
                        if (NewJson().DeserializeObject(body) is Dictionary<string, object?> dict && Int(Str(dict, "tmdbId", "id"), 0) > 0)
                        {
                            ApplyTmdbDictToSeries(series, dict);
                            edgeHit = true;
                        }
                    }
                }
                catch { }
                if (!edgeHit)
                {
                    foreach (var baseUrl in CloudEndpoints())
                    {
                        try
                        {
                            string path = string.Format(
                                "{0}/api/v2/tmdb/enrich?media_type=tv&title={1}&year={2}&tmdb_id={3}",
                                baseUrl,
                                Uri.EscapeDataString(sqTitle ?? ""),
                                Uri.EscapeDataString(sqYear ?? ""),
                                series.tmdbId ?? 0);
                            string raw = await ApiHttp.GetStringAsync(path);
                            if (NewJson().DeserializeObject(raw) is Dictionary<string, object?> d2 && Int(Str(d2, "tmdbId", "id"), 0) > 0)
                            {
                                ApplyTmdbDictToSeries(series, d2);
                                edgeHit = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                if (!(series.posterUrl ?? "").Contains("tmdb_img/imdb/"))
                {
                    var imdbPoster = await ResolveImdbPosterUrlAsync("tv", series.tmdbId ?? 0, sqTitle, sqYear);
                    if (!string.IsNullOrWhiteSpace(imdbPoster))
                    {
                        series.posterUrl = NormalizeMediaImageUrl(imdbPoster);
                        edgeHit = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(origSeriesPoster))
                        series.posterUrl = NormalizeMediaImageUrl(origSeriesPoster);
                }
                // Caches and saves only after a successful lookup; unlike the movie path,
                // StateRevision is not bumped here.
                if (edgeHit)
                {
                    ov.enrichedSeries[series.seriesId] = series;
                    SaveState();
                }
            }

            // DEMO
            if (pl.type == "DEMO")
            {
                // DEMO playlists get one fixed season of three sample episodes, and no provider is
                // contacted.
                seasons.Add(new SeasonInfoDto { seasonNumber = 1, name = "Season 1", episodeCount = 3 });
                epMap[1] = new List<EpisodeItemDto>
                {
                    new EpisodeItemDto { id="ep1", seriesId=series.seriesId, seasonNumber=1, episodeNumber=1, title="Episode 1 — Awakening", durationSecs=1800, containerExtension="m3u8", streamUrl="https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" },
                    new EpisodeItemDto { id="ep2", seriesId=series.seriesId, seasonNumber=1, episodeNumber=2, title="Episode 2 — Horizon", durationSecs=1920, containerExtension="m3u8", streamUrl="https://bitdash-a.akamaihd.net/content/sintel/hls/playlist.m3u8" },
                    new EpisodeItemDto { id="ep3", seriesId=series.seriesId, seasonNumber=1, episodeNumber=3, title="Episode 3 — Finale", durationSecs=2100, containerExtension="m3u8", streamUrl="https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" },
                };
                return (series, seasons, epMap);
            }

            // STALKER
            if (pl.type == "STALKER")
            {
                // The portal lookup uses the effective MAC for this playlist and passes along the
                // overlay and lock flag; its season and episode results are returned directly.
                var res = await Stalker.FetchSeriesDetailAsync(pl, ResolveEffectiveStalkerMac(pl), series, ov, lockedSeries);
                return (series, res.Item1, res.Item2);
            }

            // XTREAM
            if (!string.IsNullOrEmpty(pl.serverUrl) && !string.IsNullOrEmpty(pl.username))
            {
                try
                {
                    string baseUrl = pl.serverUrl.TrimEnd('/');
                    string user = Uri.EscapeDataString(pl.username);
                    string pass = Uri.EscapeDataString(pl.password);
                    // The escaped user and password are reused in each stream URL below, so stream
                    // paths carry the escaped forms.
                    string apiUrl = baseUrl + "/player_api.php?username=" + user + "&password=" + pass + "&action=get_series_info&series_id=" + Uri.EscapeDataString(series.seriesId);
                    string body = await ApiHttp.GetStringAsync(apiUrl);
                    if (NewJson().DeserializeObject(body) is Dictionary<string, object?> root)
                    {
                        List<KeyValuePair<string, object?[]>> seasonGroups = new List<KeyValuePair<string, object?[]>>();
                        // Provider replies come in three shapes, and each becomes a list of
                        // (season key, episode array) pairs so one loop can handle them all.
                        if (root.TryGetValue("episodes", out var epsObj))
                        {
                            // Shape one is an object keyed by season, such as
                            // {"1":[...],"2":[...]}; entries whose value is not an array are
                            // skipped.
                            if (epsObj is Dictionary<string, object?> rootDict)
                            {
                                foreach (var kv in rootDict)
                                    if (kv.Value is object?[] arr)
                                        seasonGroups.Add(new KeyValuePair<string, object?[]>(kv.Key, arr));
                            }
                            else if (epsObj is object?[] rootArr)
                            {
                                // Shape two is an array of arrays; season numbers come from
                                // position, so [[...],[...]] becomes seasons "1" and "2".
                                if (rootArr.Length > 0 && rootArr.All(o => o is object?[]))
                                {
                                    for (int i = 0; i < rootArr.Length; i++)
                                        seasonGroups.Add(new KeyValuePair<string, object?[]>((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), (object?[])rootArr[i]));
                                }
                                else
                                {
                                    // Shape three is a flat array of episode objects grouped by
                                    // their "season" field; a missing or unreadable season goes to
                                    // season 1.
                                    foreach (var grp in rootArr.OfType<Dictionary<string, object?>>()
                                                              .GroupBy(e => Int(Str(e, "season"), 1)))
                                    {
                                        seasonGroups.Add(new KeyValuePair<string, object?[]>(grp.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), grp.Cast<object?>().ToArray()));
                                    }
                                }
                            }
                        }

                        if (seasonGroups.Count > 0)
                        {
                            foreach (var kv in seasonGroups)
                            {
                                // A season key that does not parse becomes season 1, so several
                                // such groups merge into that season's list.
                                int sNum = Int(kv.Key, 1);
                                object?[] arr = kv.Value;
                                // An earlier group with the same number is extended rather than
                                // replaced, so episodes from duplicate season keys are combined.
                                var epList = epMap.TryGetValue(sNum, out var existing) ? existing : new List<EpisodeItemDto>();
                                foreach (var e in arr.OfType<Dictionary<string, object?>>())
                                {
                                    string id = Str(e, "id");
                                    // Episodes without an id are skipped because the id is needed
                                    // for both the stream URL and the watch-progress lookup.
                                    if (string.IsNullOrEmpty(id)) continue;
                                    string cExt = Str(e, "container_extension");
                                    if (string.IsNullOrEmpty(cExt)) cExt = "mp4";
                                    Dictionary<string, object?>? info = e.TryGetValue("info", out var infoObj) ? infoObj as Dictionary<string, object?> : null;
                                    // Watch progress comes from the overlay by episode id; with no
                                    // match, both progress fields are 0.
                                    var watch = ov.episodeWatches.FirstOrDefault(w => w.episodeId == id);
                                    epList.Add(new EpisodeItemDto
                                    {
                                        id = id,
                                        seriesId = series.seriesId,
                                        seasonNumber = Int(Str(e, "season"), sNum),
                                        episodeNumber = Int(Str(e, "episode_num"), epList.Count + 1),
                                        title = string.IsNullOrEmpty(Str(e, "title"))
                                            ? string.Format("Episode {0}", epList.Count + 1)
                                            : Str(e, "title"),
                                        overview = Str(info, "plot", "overview"),
                                        stillUrl = lockedSeries ? "" : Str(info, "movie_image"),
                                        durationSecs = Int(Str(info, "duration_secs"), 0),
                                        rating = Double(Str(info, "rating")),
                                        containerExtension = cExt,
                                        streamUrl = baseUrl + "/series/" + user + "/" + pass + "/" + id + "." + cExt,
                                        watchProgressMs = watch?.watchProgressMs ?? 0,
                                        watchDurationMs = watch?.watchDurationMs ?? 0,
                                    });
                                }
                                // Sorting by episode number happens after all entries are added,
                                // so the positional fallbacks above come from the reply's order.
                                epList = epList.OrderBy(e => e.episodeNumber).ToList();
                                if (epList.Count > 0)
                                {
                                    epMap[sNum] = epList;
                                    // Any earlier entry for this season number is replaced so the
                                    // count reflects the merged list; seasons that end up empty
                                    // are left out entirely.
                                    seasons.RemoveAll(s => s.seasonNumber == sNum);
                                    seasons.Add(new SeasonInfoDto
                                    {
                                        seasonNumber = sNum,
                                        name = string.Format("Season {0}", sNum),
                                        episodeCount = epList.Count,
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the error is only logged; seasons and episodes gathered
                    // before the failure are still returned.
                    Console.Error.WriteLine("[ZaldaRex] get_series_info failed: " + ex.Message);
                }
            }

            seasons = seasons.OrderBy(s => s.seasonNumber).ToList();
            return (series, seasons, epMap);
        }

        // -----------------------------------------------------------------------------
        // ForYou
        // -----------------------------------------------------------------------------
        public (List<VodMovieEntity> movies, string movieReason, List<SeriesEntity> series, string seriesReason) ComputeForYou(PlaylistEntity pl)
        {
            // Ranks up to 24 unlocked movies and 24 unlocked series, and returns one shared reason
            // string for both lists.
            if (pl == null) return (new List<VodMovieEntity>(), "", new List<SeriesEntity>(), "");
            var ov = GetOverlay(pl.id);
            // The subtitle preference is used only for the reason text. "auto" or "off" falls back
            // to the app language, and if that is also "auto", Arabic is used.
            string subPref = (State.settings.defaultSubtitleLanguage ?? "auto").ToUpperInvariant();
            if (subPref == "AUTO" || subPref == "OFF")
                subPref = (State.settings.appLanguage ?? "en").ToUpperInvariant();
            if (subPref == "AUTO") subPref = "AR";
            var allMovies = Sqlite.QueryMovies(pl, ov, "ALL", "", "TOP_RATED", 320);
            var allSeries = Sqlite.QuerySeries(pl, ov, "ALL", "", "TOP_RATED", 320);
            // Genres come from cached enriched movies that have been watched, meaning resumed past
            // 15 seconds or played at least once. Genres are split on ',' and '/', and names of
            // two characters or fewer are dropped; only the first is used in the reason.
            var watchedGenres = ov.enrichedMovies.Values.Where(m => (m.resumePositionSec ?? 0) > 15 || m.playCount > 0)
                .SelectMany(m => (m.genres ?? "").Split(',', '/'))
                .Select(g => g.Trim().ToLowerInvariant())
                .Where(g => g.Length > 2).Distinct().Take(5).ToList();
            // For example, a watched movie with genres "action/drama" and an AUTO preference gives
            // "Matched: Action • Arabic Subtitles"; with no watched genres the text is just the
            // subtitle part.
            var reason = string.Format(
                "Matched: {0}{1}",
                watchedGenres.Count > 0
                    ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(watchedGenres[0]) + " • "
                    : "",
                subPref == "AR" ? "Arabic Subtitles" : subPref + " Subtitles");
            // Score is the rating (anything under 1 counts as 0.1) plus 12 if the movie was
            // watched. For example, a watched 7.5 scores 19.5 and ranks above an unwatched 9.0.
            var movies = allMovies.Where(m => !m.isLocked)
                .OrderByDescending(m => (m.rating < 1 ? 0.1 : m.rating) + ((m.resumePositionSec ?? 0) > 15 || m.playCount > 0 ? 12.0 : 0))
                .Take(24).ToList();
            // Series score is the rating plus 3.2 when a metadata id is known, so a 7.0 with an id
            // (10.2) ranks above an 8.0 without one.
            var series = allSeries.Where(s => !s.isLocked)
                .OrderByDescending(s => (s.rating < 1 ? 0.1 : s.rating) + ((s.tmdbId ?? 0) > 0 ? 3.2 : 0))
                .Take(24).ToList();
            return (movies, reason, series, reason);
        }

        // -----------------------------------------------------------------------------
        // URL NORMALIZER
        // -----------------------------------------------------------------------------
        public static string NormalizeMediaImageUrl(string rawUrl)
        {
            // Blank input returns an empty string.
            if (string.IsNullOrWhiteSpace(rawUrl)) return "";
            var t = rawUrl.Trim().Replace("\\/", "/").Replace(" ", "%20");
            // Protocol-relative links get https. A "/t/p/..." path is prefixed with the image
            // host. A bare file name of 18 or more letters and digits with an image extension is
            // placed under the host's "/t/p/w500" path.
            if (t.StartsWith("//")) t = "https:" + t;
            else if (t.StartsWith("/t/p/")) t = "https://tm-img.media-edge.example" + t;
            else if (Regex.IsMatch(t, @"^/[A-Za-z0-9]{18,}\.(jpg|jpeg|png|webp)$", RegexOptions.IgnoreCase))
                t = "https://tm-img.media-edge.example/t/p/w500" + t;

            // Anything still without an http or https scheme is returned as it stands, with no
            // proxying.
            if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return t;

            // URLs matched by TmdbImgHostRegex have their first match rewritten to the proxy
            // host's "/t/p/" path instead of being wrapped.
            if (TmdbImgHostRegex.IsMatch(t))
                return TmdbImgHostRegex.Replace(t, "https://tm-img.media-edge.example/t/p/", 1);

            // URLs longer than 750 characters are returned unchanged; for a 750-character ASCII
            // URL, the "u" value below would already be 1000 characters.
            if (t.Length > 750) return t;
            try
            {
                var uri = new Uri(t);
                var host = (uri.Host ?? "").ToLowerInvariant();
                // The proxy's own domains, ".local" and ".internal" names, and hosts matched by
                // PrivateHostRegex are returned unchanged.
                if (string.IsNullOrEmpty(host) || host == "tm-img.media-edge.example" || host.EndsWith(".media-edge.example") || host.EndsWith(".player-home.example") || host == "player-home.example" ||
                    host.EndsWith(".local") || host.EndsWith(".internal") || PrivateHostRegex.IsMatch(host))
                    return t;

                byte[] logicalBytes = Encoding.UTF8.GetBytes(t);
                byte[] hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    hash = sha.ComputeHash(logicalBytes);
                var sb = new StringBuilder(24);
                // The proxy file name is the first 12 bytes of the SHA-256 of the URL as 24
                // lowercase hex characters, so the same URL always maps to the same name.
                for (int i = 0; i < 12; i++) sb.Append(hash[i].ToString("x2"));

                // The extension is read from the lowercased path without the query, so
                // ".../A.PNG?s=1" gives "png"; unknown extensions default to "jpg".
                var path = uri.AbsolutePath.ToLowerInvariant();
                var ext = path.EndsWith(".png") ? "png" : path.EndsWith(".webp") ? "webp" :
                    path.EndsWith(".svg") ? "svg" : path.EndsWith(".gif") ? "gif" : "jpg";
                // The original URL travels in the "u" parameter as URL-safe base64 ('+' becomes
                // '-', '/' becomes '_', padding removed).
                var b64 = Convert.ToBase64String(logicalBytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
                return $"https://tm-img.media-edge.example/ext/{sb}.{ext}?u={b64}";
            }
            catch { return t; }
        }
    }
}
