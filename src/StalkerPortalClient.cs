/*
 * Client for set-top-box ("MAG"-style) IPTV portals. The MAC address is the portal identity: a
 * handshake on {portal}/portal.php (or server/load.php) returns a bearer token, which is sent
 * with the mac/stb_lang/timezone cookie on every later call. Replies are JSON wrapped in
 * {"js": ...}. Catalog items keep the portal's cmd inside "stalker://kind|playlistId|episode|cmd"
 * URIs (cmd URL-escaped, playlist id 0 in the stored catalog), and create_link turns them into a
 * playable URL when played. Sessions are cached per portal and MAC; a failed call is retried once
 * on a fresh handshake.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolneVo
{
    public class StalkerPortalClient
    {
        private const string MagUserAgent = "Mozilla/5.0 (QtEmbedded; U; Linux; C) AppleWebKit/533.3 (KHTML, like Gecko) MAG200 stbapp ver: 2 rev: 250 Safari/533.3";
        // Cookies are sent by hand (mac, stb_lang, timezone), so the handler's cookie jar is off.
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) };
        private readonly ConcurrentDictionary<string, StalkerSession> _sessions = new ConcurrentDictionary<string, StalkerSession>(StringComparer.OrdinalIgnoreCase);

        /// <summary>"00-1a-79-aa-bb-cc" or "001a79aabbcc" gives "00:1A:79:AA:BB:CC"; anything without 12 hex digits gives "".</summary>
        public static string NormalizeMac(string raw)
        {
            string hex = Regex.Replace(raw ?? "", "[^0-9A-Fa-f]", "").ToUpperInvariant();
            return hex.Length == 12 ? string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2))) : "";
        }

        /// <summary>
        /// Portal base without the trailing "/c", "portal.php" or "server/load.php" and without a
        /// trailing slash, e.g. "host:8080/c/" gives "http://host:8080". Empty input gives "".
        /// </summary>
        public static string NormalizeStalkerPortalUrl(string raw)
        {
            string u = (raw ?? "").Trim();
            if (u.Length == 0) return "";
            if (!u.Contains("://")) u = "http://" + u;
            int q = u.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) u = u.Substring(0, q);
            u = u.TrimEnd('/');
            foreach (var tail in new[] { "/portal.php", "/server/load.php", "/index.html", "/c" })
                if (u.EndsWith(tail, StringComparison.OrdinalIgnoreCase)) u = u.Substring(0, u.Length - tail.Length).TrimEnd('/');
            return u;
        }

        /// <summary>Splits "stalker://kind|playlistId|episode|cmd"; kind is itv, vod or series.</summary>
        public static bool TryParseStalkerUri(string raw, out string kind, out long playlistId, out string cmd, out string eps)
        {
            kind = cmd = eps = ""; playlistId = 0;
            if (raw == null || !raw.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase)) return false;
            var parts = raw.Substring(10).Split(new[] { '|' }, 4);
            if (parts.Length < 4 || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out playlistId)) return false;
            kind = parts[0].ToLowerInvariant(); eps = parts[2]; cmd = Uri.UnescapeDataString(parts[3]);
            return cmd.Length > 0;
        }

        private static string BuildUri(string kind, long playlistId, string eps, string cmd) =>
            "stalker://" + kind + "|" + playlistId.ToString(CultureInfo.InvariantCulture) + "|" + eps + "|" + Uri.EscapeDataString(cmd ?? "");

        /// <summary>
        /// Returns the cached session for this portal and MAC unless forceNew, else handshakes (trying
        /// portal.php, server/load.php, stalker_portal/server/load.php), reads the profile and account
        /// info for status and expiry, and caches the result. Null when no endpoint gives a token.
        /// </summary>
        public async Task<StalkerSession> GetOrCreateSessionAsync(string portalUrl, string mac, bool forceNew, CancellationToken ct)
        {
            string portal = NormalizeStalkerPortalUrl(portalUrl);
            mac = NormalizeMac(mac);
            if (portal.Length == 0 || mac.Length == 0) return null;
            string key = portal + "|" + mac;
            if (!forceNew && _sessions.TryGetValue(key, out var cached)) return cached;
            var endpoints = new List<string> { portal + "/portal.php", portal + "/server/load.php" };
            if (!portal.EndsWith("/stalker_portal", StringComparison.OrdinalIgnoreCase)) endpoints.Add(portal + "/stalker_portal/server/load.php");
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var ep in endpoints)
            {
                var s = new StalkerSession { EndpointUrl = ep, PortalOrigin = new Uri(portal).GetLeftPart(UriPartial.Authority), Referer = portal + "/c/", MacAddress = mac, CreatedUtcSec = now };
                string token;
                try { token = Str(await CallAsync(s, "type=stb&action=handshake&token=&prehash=0", ct), "token"); }
                catch (Exception) when (!ct.IsCancellationRequested) { continue; }
                if (token.Length == 0) continue;
                s.Token = token;
                var profile = await CallAsync(s, "type=stb&action=get_profile&hd=1&stb_type=MAG250&auth_second_step=1", ct);
                var info = await CallAsync(s, "type=account_info&action=get_main_info", ct);
                long exp = ParseTime(Str(info, "end_date", "expire_billing_date"));
                if (exp <= 0) exp = ParseTime(Str(profile, "expire_billing_date"));
                s.ExpDateEpochSec = exp > 0 ? exp : (long?)null;
                s.AccountStatus = Str(profile, "blocked") == "1" ? "Banned" : (exp > 0 && exp < now ? "Expired" : "Active");
                _sessions[key] = s;
                return s;
            }
            return null;
        }

        /// <summary>Creates a playable link for an itv, vod or series cmd; eps is the episode number for series. Null on failure.</summary>
        public async Task<StalkerResolvedStream> ResolveCreateLinkAsync(string portalUrl, string mac, string kind, string cmd, string eps, CancellationToken ct = default)
        {
            try
            {
                string type = kind == "itv" ? "itv" : "vod";
                var js = await CallWithRetryAsync(portalUrl, mac, "type=" + type + "&action=create_link&cmd=" + Uri.EscapeDataString(cmd ?? "") + "&series=" + Uri.EscapeDataString(eps ?? "") + "&forced_storage=0&disable_ad=0&download=0", ct);
                return ToStream(await GetOrCreateSessionAsync(portalUrl, mac, false, ct), Str(js, "cmd"));
            }
            catch (Exception ex) { Console.Error.WriteLine("[ZaldaRex] Stalker create_link failed: " + ex.Message); return null; }
        }

        /// <summary>Creates a catch-up link for channel streamId from startSec to endSec (duration sent in minutes). Null on failure.</summary>
        public async Task<StalkerResolvedStream> ResolveArchiveLinkAsync(string portalUrl, string mac, string streamId, string cmd, long startSec, long endSec, CancellationToken ct = default)
        {
            try
            {
                long minutes = Math.Max(1, (endSec - startSec + 59) / 60);
                var js = await CallWithRetryAsync(portalUrl, mac, "type=tv_archive&action=create_link&cmd=" + Uri.EscapeDataString(cmd ?? "") + "&ch_id=" + Uri.EscapeDataString(streamId ?? "") + "&start=" + startSec.ToString(CultureInfo.InvariantCulture) + "&duration=" + minutes.ToString(CultureInfo.InvariantCulture), ct);
                return ToStream(await GetOrCreateSessionAsync(portalUrl, mac, false, ct), Str(js, "cmd"));
            }
            catch (Exception ex) { Console.Error.WriteLine("[ZaldaRex] Stalker archive link failed: " + ex.Message); return null; }
        }

        /// <summary>
        /// Full catalog: genres and channels, VOD and series categories and their paged lists, and a
        /// short EPG. Status and expiry come from a fresh handshake; any failure sets ErrorMessage.
        /// </summary>
        public async Task<StalkerSyncResult> SyncCatalogAsync(PlaylistEntity pl, string mac, Action<string> progress, CancellationToken ct)
        {
            var r = new StalkerSyncResult();
            try
            {
                progress?.Invoke("Connecting to Stalker Portal…");
                var s = await GetOrCreateSessionAsync(pl.serverUrl, mac, true, ct);
                if (s == null) { r.ErrorMessage = "Portal handshake failed for MAC " + NormalizeMac(mac); return r; }
                r.Status = s.AccountStatus; r.ExpDateEpochSec = s.ExpDateEpochSec;
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                void Count(string k) => counts[k] = counts.TryGetValue(k, out var c) ? c + 1 : 1;
                await AddCatsAsync(r, pl.serverUrl, mac, "LIVE", "type=itv&action=get_genres", ct);
                await AddCatsAsync(r, pl.serverUrl, mac, "VOD", "type=vod&action=get_categories", ct);
                await AddCatsAsync(r, pl.serverUrl, mac, "SERIES", "type=series&action=get_categories", ct);

                progress?.Invoke("Loading live channels…");
                var epgIds = new Dictionary<string, string>();
                foreach (var o in await GetPagedAsync(pl.serverUrl, mac, "type=itv&action=get_all_channels", null, ct))
                {
                    string id = Str(o, "id"), name = Str(o, "name"), cat = Str(o, "tv_genre_id");
                    if (id.Length == 0 || name.Length == 0) continue;
                    Count("LIVE|" + cat);
                    // tv_archive_duration is in hours; any part of a day counts as a whole day.
                    int hours = Str(o, "tv_archive") == "1" ? (int)ParseLong(Str(o, "tv_archive_duration")) : 0;
                    string epgId = epgIds[id] = Str(o, "xmltv_id", "id");
                    int num = (int)ParseLong(Str(o, "number"));
                    r.LiveChannels.Add(new LiveChannelEntity
                    {
                        streamId = id, num = num > 0 ? num : r.LiveChannels.Count + 1, name = name,
                        logoUrl = Abs(s, Str(o, "logo")), categoryId = cat, epgChannelId = epgId,
                        hasCatchup = hours > 0, catchupDays = hours > 0 ? (hours + 23) / 24 : 0,
                        streamUrl = BuildUri("itv", 0, "", Str(o, "cmd"))
                    });
                }

                foreach (var kind in new[] { "VOD", "SERIES" })
                {
                    string type = kind == "VOD" ? "vod" : "series";
                    var items = await GetPagedAsync(pl.serverUrl, mac, "type=" + type + "&action=get_ordered_list&category=*&sortby=added", (got, total) => progress?.Invoke("Loading " + (kind == "VOD" ? "movies" : "series") + "… " + got + "/" + total), ct);
                    foreach (var o in items)
                    {
                        string id = Str(o, "id"), name = Str(o, "name"), cat = Str(o, "category_id");
                        if (id.Length == 0 || name.Length == 0) continue;
                        Count(kind + "|" + cat);
                        var m = Regex.Match(name, @"^(.*?)\s*[\(\[](\d{4})[\)\]]\s*$");
                        string clean = m.Success ? m.Groups[1].Value : name, year = Str(o, "year");
                        if (year.Length == 0 && m.Success) year = m.Groups[2].Value;
                        double rating = double.TryParse(Str(o, "rating_imdb", "rating_kinopoisk"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rt) ? rt : 0;
                        int tmdb = (int)ParseLong(Str(o, "tmdb_id"));
                        if (kind == "VOD")
                            r.VodMovies.Add(new VodMovieEntity
                            {
                                streamId = id, name = name, cleanTitle = clean, year = year, posterUrl = Abs(s, Str(o, "screenshot_uri")), categoryId = cat,
                                tmdbId = tmdb, rating = rating, addedAt = ParseTime(Str(o, "added")), streamUrl = BuildUri("vod", 0, "", Str(o, "cmd"))
                            });
                        else
                            r.SeriesList.Add(new SeriesEntity
                            {
                                seriesId = id, name = name, cleanTitle = clean, year = year, posterUrl = Abs(s, Str(o, "screenshot_uri")), categoryId = cat,
                                tmdbId = tmdb, rating = rating, genres = Str(o, "genres_str"), lastModified = ParseTime(Str(o, "added"))
                            });
                    }
                }
                foreach (var c in r.Categories)
                    if (counts.TryGetValue(c.kind + "|" + c.categoryId, out var n)) c.itemCount = n;

                // EPG for the next hours, keyed by channel id in the reply and stored under the
                // channel's EPG id.
                progress?.Invoke("Loading TV guide…");
                if (await CallWithRetryAsync(pl.serverUrl, mac, "type=itv&action=get_epg_info&period=6", ct) is Dictionary<string, object> epg
                    && epg.TryGetValue("data", out var data) && data is Dictionary<string, object> byCh)
                    foreach (var kv in byCh)
                        foreach (var p in (kv.Value as object[] ?? new object[0]).OfType<Dictionary<string, object>>())
                            r.EpgPrograms.Add(new EpgProgramEntity
                            {
                                channelEpgId = epgIds.TryGetValue(kv.Key, out var eid) ? eid : kv.Key, title = Str(p, "name"), description = Str(p, "descr"),
                                startEpochSec = ParseLong(Str(p, "start_timestamp")), endEpochSec = ParseLong(Str(p, "stop_timestamp"))
                            });
                r.Success = true;
            }
            catch (Exception ex) { r.ErrorMessage = ex.Message; }
            return r;
        }

        /// <summary>
        /// Seasons of one series (type=series get_ordered_list with movie_id); each season lists its
        /// episode numbers and one cmd, played by create_link with series=episode. Errors are logged
        /// and what was gathered is returned.
        /// </summary>
        public async Task<(List<SeasonInfoDto>, Dictionary<int, List<EpisodeItemDto>>)> FetchSeriesDetailAsync(PlaylistEntity pl, string mac, SeriesEntity series, PlaylistUserOverlay ov, bool lockedSeries)
        {
            var seasons = new List<SeasonInfoDto>();
            var epMap = new Dictionary<int, List<EpisodeItemDto>>();
            try
            {
                var s = await GetOrCreateSessionAsync(pl.serverUrl, mac, false, default(CancellationToken));
                var items = await GetPagedAsync(pl.serverUrl, mac, "type=series&action=get_ordered_list&movie_id=" + Uri.EscapeDataString(series.seriesId) + "&season_id=0&episode_id=0", null, default(CancellationToken));
                foreach (var o in items)
                {
                    // The season number follows the ":" in ids like "12:3", else comes from the name.
                    var m = Regex.Match(Str(o, "id"), @":(\d+)$");
                    if (!m.Success) m = Regex.Match(Str(o, "name"), @"(\d+)");
                    int sNum = m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : seasons.Count + 1;
                    var eps = new List<EpisodeItemDto>();
                    foreach (var e in (o.TryGetValue("series", out var arr) ? arr as object[] : null) ?? new object[0])
                    {
                        int epNum = (int)ParseLong(Convert.ToString(e, CultureInfo.InvariantCulture));
                        string id = series.seriesId + ":" + sNum + ":" + epNum;
                        var watch = ov?.episodeWatches.FirstOrDefault(w => w.episodeId == id);
                        eps.Add(new EpisodeItemDto
                        {
                            id = id, seriesId = series.seriesId, seasonNumber = sNum, episodeNumber = epNum, title = "Episode " + epNum,
                            overview = Str(o, "description"), stillUrl = lockedSeries ? "" : Abs(s, Str(o, "screenshot_uri")), containerExtension = "mp4",
                            streamUrl = BuildUri("series", pl.id, epNum.ToString(CultureInfo.InvariantCulture), Str(o, "cmd")),
                            watchProgressMs = watch?.watchProgressMs ?? 0, watchDurationMs = watch?.watchDurationMs ?? 0
                        });
                    }
                    if (eps.Count == 0) continue;
                    epMap[sNum] = eps.OrderBy(e => e.episodeNumber).ToList();
                    seasons.RemoveAll(x => x.seasonNumber == sNum);
                    seasons.Add(new SeasonInfoDto { seasonNumber = sNum, name = Str(o, "name").Length > 0 ? Str(o, "name") : "Season " + sNum, episodeCount = eps.Count });
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("[ZaldaRex] Stalker series detail failed: " + ex.Message); }
            return (seasons.OrderBy(x => x.seasonNumber).ToList(), epMap);
        }

        private async Task AddCatsAsync(StalkerSyncResult r, string portal, string mac, string kind, string query, CancellationToken ct)
        {
            foreach (var o in (await CallWithRetryAsync(portal, mac, query, ct) as object[] ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                // "*" is the portal's own "All" entry, not a real category.
                string id = Str(o, "id");
                if (id.Length == 0 || id == "*") continue;
                r.Categories.Add(new MediaCategoryEntity { kind = kind, categoryId = id, name = Str(o, "title", "name"), sortOrder = r.Categories.Count, isAdult = Str(o, "censored") == "1" });
            }
        }

        /// <summary>Reads pages p=1,2,… until total_items are collected or a page comes back empty.</summary>
        private async Task<List<Dictionary<string, object>>> GetPagedAsync(string portal, string mac, string query, Action<int, long> onPage, CancellationToken ct)
        {
            var all = new List<Dictionary<string, object>>();
            for (int p = 1; ; p++)
            {
                var js = await CallWithRetryAsync(portal, mac, query + "&p=" + p, ct) as Dictionary<string, object>;
                var data = js != null && js.TryGetValue("data", out var d) ? (d as object[] ?? new object[0]).OfType<Dictionary<string, object>>().ToList() : null;
                if (data == null || data.Count == 0) break;
                all.AddRange(data);
                long total = ParseLong(Str(js, "total_items"));
                onPage?.Invoke(all.Count, total);
                if (all.Count >= total) break;
            }
            return all;
        }

        private async Task<object> CallWithRetryAsync(string portal, string mac, string query, CancellationToken ct)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var s = await GetOrCreateSessionAsync(portal, mac, attempt > 0, ct);
                if (s == null) return null;
                var js = await CallAsync(s, query, ct);
                if (js != null) return js;
            }
            return null;
        }

        /// <summary>One GET on the session's endpoint; returns the "js" value, or null for an HTTP error or a reply that is not {"js": ...}.</summary>
        private static async Task<object> CallAsync(StalkerSession s, string query, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, s.EndpointUrl + "?" + query + "&JsHttpRequest=1-xml"))
            {
                req.Headers.TryAddWithoutValidation("User-Agent", MagUserAgent);
                req.Headers.TryAddWithoutValidation("X-User-Agent", "Model: MAG250; Link: WiFi");
                req.Headers.TryAddWithoutValidation("Referer", s.Referer);
                req.Headers.TryAddWithoutValidation("Cookie", "mac=" + Uri.EscapeDataString(s.MacAddress) + "; stb_lang=en; timezone=UTC" + s.ExtraCookies);
                if (s.Token.Length > 0) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + s.Token);
                using (var resp = await Http.SendAsync(req, ct))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    // Cookies the portal sets at handshake (e.g. a PHP session) go along on later calls.
                    if (s.Token.Length == 0 && resp.Headers.TryGetValues("Set-Cookie", out var set))
                        foreach (var c in set) s.ExtraCookies += "; " + c.Split(';')[0].Trim();
                    string body = await resp.Content.ReadAsStringAsync();
                    try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body) is Dictionary<string, object> root && root.TryGetValue("js", out var js) ? js : null; }
                    catch (ArgumentException) { return null; }
                }
            }
        }

        /// <summary>create_link answers "ffrt http://…" or "auto http://…": the URL is the part from the last space before "://".</summary>
        private static StalkerResolvedStream ToStream(StalkerSession s, string linkCmd)
        {
            string c = (linkCmd ?? "").Trim();
            int i = c.IndexOf("://", StringComparison.Ordinal);
            if (i < 0) return null;
            int sp = c.LastIndexOf(' ', i);
            return new StalkerResolvedStream { Url = sp >= 0 ? c.Substring(sp + 1) : c, Referer = s?.Referer ?? "" };
        }

        private static string Abs(StalkerSession s, string url) => url.StartsWith("/") && s != null ? s.PortalOrigin + url : url;

        private static string Str(object o, params string[] keys)
        {
            if (o is Dictionary<string, object> d)
                foreach (var k in keys)
                    if (d.TryGetValue(k, out var v) && v != null && !(v is Dictionary<string, object>) && !(v is object[]))
                    {
                        string t = Convert.ToString(v, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrEmpty(t)) return t;
                    }
            return "";
        }

        private static long ParseLong(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>Unix seconds, or "yyyy-MM-dd HH:mm:ss" taken as UTC (the portal is told timezone=UTC); 0 when neither.</summary>
        private static long ParseTime(string s)
        {
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return v;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeSeconds() : 0;
        }
    }
}
