/*
 * Gathers provider and cloud data for the player. It merges the provider's live, movie and series
 * category lists into one JSON document, downloads a section's binary data from the first cloud
 * endpoint that answers, and ranks movies and series by a rating-based taste score. The programme
 * guide lookup posts the channel's details to each cloud endpoint in turn. It keeps results in a
 * shared cache keyed by playlist and channel, with different lifetimes for found, empty and
 * unreachable outcomes. Endpoints are tried in the order CloudEndpoints yields them, and a failing
 * endpoint just moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SolneVo
{
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Returns the body of the first successful response. A non-success status or an exception
        /// moves on to the next endpoint, and null comes back when none succeed or there are none.
        /// </summary>
        private async Task<byte[]> DownloadFastTurboBinaryAxonAsync(string code, string sec)
        {
            foreach (string ep in CloudEndpoints())
            {
                try
                {
                    HttpResponseMessage r = await BulkHttp.GetAsync(ep + "/api/v2/turbo/fast/" + Uri.EscapeDataString(code) + "?section=" + sec);
                    if (!r.IsSuccessStatusCode)
                    {
                        continue;
                    }
                    byte[] data = await r.Content.ReadAsByteArrayAsync();
                    return data;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The three requests are awaited one after another, so the categories array holds live,
        /// then vod, then series entries. A failed request yields "[]", and that kind then
        /// contributes nothing instead of stopping the others.
        /// </summary>
        private async Task<string> FetchLightTurboAxonApiAsync(string api)
        {
            List<MediaCategoryEntity> cats = new List<MediaCategoryEntity>();
            JavaScriptSerializer js = NewJson();
            Func<string, Task<string>> fetch = async delegate(string sfx)
            {
                try
                {
                    return await ApiHttp.GetStringAsync(api + sfx);
                }
                catch
                {
                    return "[]";
                }
            };
            Action<string, string> add = delegate(string raw, string kind)
            {
                // Anything that is not a JSON array, such as an error object, adds nothing.
                object[] arr = js.DeserializeObject(raw) as object[];
                if (arr != null)
                {
                    // sortOrder restarts at 0 for each kind and advances only for kept entries, so
                    // for ids A, (missing), B the orders are 0 and 1.
                    int so = 0;
                    foreach (Dictionary<string, object> d in arr.OfType<Dictionary<string, object>>())
                    {
                        string cid = Str(d, "category_id");
                        string nm = Str(d, "category_name");
                        if (!string.IsNullOrEmpty(cid) && !string.IsNullOrEmpty(nm))
                        {
                            cats.Add(new MediaCategoryEntity
                            {
                                kind = kind,
                                categoryId = cid,
                                name = nm,
                                sortOrder = so++,
                                isAdult = WinSqliteTurboManager.IsAdultText(nm)
                            });
                        }
                    }
                }
            };
            add(await fetch("get_live_categories"), "live");
            add(await fetch("get_vod_categories"), "vod");
            add(await fetch("get_series_categories"), "series");
            return js.Serialize(new { categories = cats });
        }

        /// <summary>
        /// Either a watch record keyed by the movie's streamId or its presence in the favourites is
        /// enough.
        /// </summary>
        private static bool IsWatchedOrFavoriteMovie(PlaylistUserOverlay ov, VodMovieEntity m)
        {
            return ov.movieWatches.ContainsKey(m.streamId) || ov.favMovies.Contains(m.streamId);
        }

        /// <summary>
        /// Starts from the rating and adds bonuses found by substring search in the lower-cased
        /// name, category and genres joined with spaces. For "AR", any of several fixed keywords,
        /// including the bare letters "ar", adds 4.5, so rating 7.0 for "Star Trek" gives 11.5. Any
        /// other preference adds 3.5 when its lower-cased code appears. Each watched genre found
        /// adds 3.8, and genres are compared as given, so only lower-case genre strings can match.
        /// </summary>
        private static double ScoreForTaste(string subPref, List<string> watchedGenres, string name, string cat, string genres, double rating)
        {
            double score = rating;
            string text = (name + " " + cat + " " + genres).ToLowerInvariant();
            // The comparison with "AR" is case-sensitive, so a lower-case "ar" preference can only
            // earn 3.5 through the next branch.
            if (subPref == "AR" && (text.Contains("ar") || text.Contains("مترجم") || text.Contains("عرب") || text.Contains("netflix") || text.Contains("4k")))
            {
                score += 4.5;
            }
            else if (text.Contains(subPref.ToLowerInvariant()))
            {
                score += 3.5;
            }
            foreach (string g in watchedGenres)
            {
                if (text.Contains(g))
                {
                    score += 3.8;
                }
            }
            return score;
        }

        /// <summary>
        /// Movies and series go through the same scoring, so their scores can be ranked together.
        /// </summary>
        private static double ScoreMovieForTaste(string subPref, List<string> watchedGenres, VodMovieEntity m)
        {
            return ScoreForTaste(subPref, watchedGenres, m.name, m.categoryName, m.genres, m.rating);
        }

        private static double ScoreSeriesForTaste(string subPref, List<string> watchedGenres, SeriesEntity s)
        {
            return ScoreForTaste(subPref, watchedGenres, s.name, s.categoryName, s.genres, s.rating);
        }

        /// <summary>
        /// EPG from cloud <c>/api/v2/epg/resolve-channel</c>, cached per channel; a 15m cache entry when no endpoint answers.
        /// </summary>
        public async Task<List<EpgProgramEntity>> ResolveEpgViaCloudAsync(PlaylistEntity pl, string streamId, string channelName, string categoryName, string epgChannelId)
        {
            List<EpgProgramEntity> result = new List<EpgProgramEntity>();
            // DEMO playlists, in any letter case, get no lookup, and nothing is cached for them.
            if (pl == null || string.Equals(pl.type, "DEMO", StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }
            string nm = (channelName ?? "").Trim();
            // Names shorter than two characters after trimming are not looked up.
            if (nm.Length < 2)
            {
                return result;
            }
            long nowEp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long nowSec = nowEp / 1000L;
            // Same channel in another playlist or category gets its own entry, and epgChannelId is
            // not part of the key. Example: "7|101|bbc one|news".
            string cacheKey = $"{pl.id}|{streamId ?? ""}|{nm.ToLowerInvariant()}|{(categoryName ?? "").Trim().ToLowerInvariant()}";
            // An entry counts only while now, in epoch milliseconds, is before its expiry in
            // Item1.
            if (_cloudEpgCache.TryGetValue(cacheKey, out var c) && nowEp < c.Item1)
            {
                // A fresh empty entry is a remembered miss or outage, returned without any
                // request.
                if (c.Item2.Count == 0)
                {
                    return result;
                }
                // Keeps programmes ending within the last two hours or later, matching pastHours:
                // with nowSec 100000, those ending after 92800 stay. If all have ended, the entry
                // is ignored and the guide is fetched again.
                List<EpgProgramEntity> cachedOk = c.Item2.Where((EpgProgramEntity p) => p.endEpochSec > nowSec - 7200).ToList();
                if (cachedOk.Count > 0)
                {
                    return cachedOk;
                }
            }
            // Past 2048 entries, the whole cache is emptied rather than trimmed.
            if (_cloudEpgCache.Count > 2048)
            {
                _cloudEpgCache.Clear();
            }
            string body;
            {
                JavaScriptSerializer js = NewJson();
                Dictionary<string, object> bod = new Dictionary<string, object>();
                // The request caps the name at 180 characters, but the cache key uses the full
                // name.
                bod["channelName"] = nm.Length > 180 ? nm.Substring(0, 180) : nm;
                bod["categoryName"] = (categoryName ?? "").Trim();
                bod["epgId"] = (epgChannelId ?? "").Trim();
                bod["pastHours"] = 2;
                bod["futureHours"] = 24;
                body = js.Serialize(bod);
            }
            // Programmes are tagged with the trimmed guide id, or "xtream_" plus the stream id
            // when no guide id is given.
            string canon = !string.IsNullOrWhiteSpace(epgChannelId) ? epgChannelId.Trim() : "xtream_" + streamId;
            bool requestSucceeded = false;
            foreach (string endpoint in CloudEndpoints())
            {
                // Each endpoint gets 3.5 seconds; a timeout cancels the post, and the catch moves
                // on to the next endpoint.
                try
                {
                    using CancellationTokenSource timeout = new CancellationTokenSource(3500);
                    using HttpResponseMessage response = await ApiHttp.PostAsync(
                        endpoint + "/api/v2/epg/resolve-channel",
                        new StringContent(body, Encoding.UTF8, "application/json"),
                        timeout.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    string raw = await response.Content.ReadAsStringAsync();
                    // A body that is valid JSON but not an object moves on without marking
                    // success.
                    Dictionary<string, object> obj = NewJson().DeserializeObject(raw) as Dictionary<string, object>;
                    if (obj == null)
                    {
                        continue;
                    }

                    // From here the endpoint counts as answered. If a later step throws and every
                    // remaining endpoint fails, no short outage entry is written.
                    requestSucceeded = true;
                    // Only a real boolean true counts; a missing value or a string leaves the list
                    // empty.
                    bool matched = obj.TryGetValue("matched", out object mObj) && mObj is bool && (bool)mObj;
                    List<EpgProgramEntity> built = new List<EpgProgramEntity>();
                    if (matched && obj.TryGetValue("programs", out object pObj) && pObj is object[] arr)
                    {
                        // Ids count from 1 within this response only.
                        long seq = 1L;
                        foreach (Dictionary<string, object> it in arr.OfType<Dictionary<string, object>>())
                        {
                            long a = Long(it, "start");
                            long z = Long(it, "end");
                            string t = Str(it, "title");
                            string d = Str(it, "desc");
                            // Entries need a positive start, an end after the start and a
                            // non-empty title; the rest are dropped.
                            if (a > 0 && z > a && !string.IsNullOrEmpty(t))
                            {
                                built.Add(new EpgProgramEntity
                                {
                                    id = seq++,
                                    playlistId = pl.id,
                                    channelEpgId = canon,
                                    title = t,
                                    description = d,
                                    startEpochSec = a,
                                    endEpochSec = z
                                });
                            }
                        }
                    }
                    long ttl = built.Count > 0 ? 21600000L : 14400000L; // 6h hit / 4h miss
                    // A miss is stored as an empty list, which the cache check returns without
                    // retrying until it expires.
                    _cloudEpgCache[cacheKey] = (nowEp + ttl, built);
                    return built;
                }
                catch
                {
                }
            }
            if (!requestSucceeded)
            {
                _cloudEpgCache[cacheKey] = (nowEp + 900000, result);
            }
            return result;
        }
    }
}
