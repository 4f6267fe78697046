/*
 * Backs the local HTTP endpoints: JSON replies, reading request bodies and query values, a top-ten
 * chart matched against the playlist library, cached weather, guide rows from the provider API and
 * catch-up URLs. The chart and weather methods keep their last result in instance fields with a
 * UTC fetch time, so calls within ten or fifteen minutes reuse one network result. Failed network
 * fetches are caught and become empty lists or an "unavailable" status instead of exceptions.
 * BuildM3uCatchupUrl does no I/O: it only turns catch-up metadata, a live URL and three Unix times
 * into a string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace SolneVo
{
    public partial class LocalApiAndProxyServer : IDisposable
    {
        /// <summary>
        /// Always answers 200 and closes the response after writing, so a caller must not touch
        /// resp afterwards. The length is set before the write because HttpListener needs it before
        /// the body starts.
        /// </summary>
        private static void WriteJson(HttpListenerResponse resp, object payload)
        {
            var bytes = Encoding.UTF8.GetBytes(NewJson().Serialize(payload));
            resp.StatusCode = 200;
            resp.ContentType = "application/json; charset=utf-8";
            resp.Headers["Cache-Control"] = "no-store";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }

        /// <summary>
        /// Returns an empty dictionary when the body is blank or when the top-level JSON is not an
        /// object, such as an array or a number. Malformed JSON is not caught here, so the
        /// serializer's exception reaches the caller.
        /// </summary>
        private static async Task<Dictionary<string, object>> ReadBodyDictAsync(HttpListenerRequest req)
        {
            using var sr = new StreamReader(req.InputStream, Encoding.UTF8);
            var body = await sr.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(body)) return new Dictionary<string, object>();
            return NewJson().DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns the value of the first pair whose name matches key case-insensitively, or ""
        /// when there is none. For example, "?a=1&amp;Key=x+y%21" with key "key" gives "x y!".
        /// </summary>
        private static string QueryParam(HttpListenerRequest req, string key)
        {
            var query = req.Url.Query;
            if (string.IsNullOrEmpty(query)) return "";
            foreach (var pair in query.TrimStart('?').Split('&'))
            {
                var idx = pair.IndexOf('=');
                // Skips pairs with no '=' and pairs with an empty name (idx 0), such as "flag" or
                // "=v".
                if (idx <= 0) continue;
                if (!string.Equals(Uri.UnescapeDataString(pair.Substring(0, idx)), key, StringComparison.OrdinalIgnoreCase)) continue;
                // '+' becomes a space before unescaping, so an encoded "%2B" still decodes to a
                // literal '+'. Names get no '+' handling.
                return Uri.UnescapeDataString(pair.Substring(idx + 1).Replace('+', ' '));
            }
            return "";
        }

        /// <summary>
        /// Returns at most ten movies and ten series from the library, in chart order, each matched
        /// to a chart entry by title and year. An unknown playlist gives two empty lists.
        /// </summary>
        private async Task<(List<VodMovieEntity> Movies, List<SeriesEntity> Series)> ComputeProfileImdbTop10Async(
            PlaylistEntity? pl, PlaylistUserOverlay ov)
        {
            var topMovies = new List<VodMovieEntity>();
            var topSeries = new List<SeriesEntity>();
            if (pl == null) return (topMovies, topSeries);

            var payload = _cachedImdbCharts;
            // Refetches only when nothing is cached or the cache is ten or more minutes old. If
            // every refetch fails, payload still holds the expired chart, so an old chart is used
            // rather than none.
            if (payload == null || (DateTime.UtcNow - _cachedImdbChartsAt).TotalMinutes >= 10)
            {
                var bases = new[] { "https://api.zaldarex.example", "https://edge.zaldarex.example" };
                // Bases are tried in order, each with an 8-second timeout. The first successful
                // reply that has a "movies" key is cached and ends the loop, and any error moves
                // on to the next base.
                foreach (var bUrl in bases)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                        using var req = new HttpRequestMessage(HttpMethod.Get, bUrl + "/api/v2/home/imdb-top");
                        using var resp = await _streamHttp.SendAsync(req, cts.Token);
                        if (!resp.IsSuccessStatusCode) continue;
                        var body = await resp.Content.ReadAsStringAsync();
                        var dict = NewJson().DeserializeObject(body) as Dictionary<string, object>;
                        if (dict == null || !dict.ContainsKey("movies")) continue;
                        payload = dict;
                        _cachedImdbCharts = dict;
                        _cachedImdbChartsAt = DateTime.UtcNow;
                        break;
                    }
                    catch { }
                }
            }
            if (payload == null) return (topMovies, topSeries);

            // Movie ids the profile overlay marks hidden are left out of the matches. The set
            // ignores case, like the dedup sets below.
            var hiddenMovies = new HashSet<string>(
                ov.mediaControls.Where(c => c.targetType == "MOVIE" && c.isHidden).Select(c => c.targetId),
                StringComparer.OrdinalIgnoreCase);

            var seenMovies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (payload.TryGetValue("movies", out var mo) && mo is System.Collections.IEnumerable movieItems)
            {
                foreach (var raw in movieItems)
                {
                    if (topMovies.Count >= 10) break;
                    if (raw is not Dictionary<string, object> d) continue;
                    var title = d.TryGetValue("title", out var t) ? Convert.ToString(t) : "";
                    var orig = d.TryGetValue("originalTitle", out var ot) ? Convert.ToString(ot) : "";
                    // A missing or unparsable year becomes 0, which later means "accept any local
                    // year".
                    var year = d.TryGetValue("year", out var yv) ? ExtractYear(Convert.ToString(yv)) : 0;
                    // "imdbRating" is preferred, with "rating" as the fallback. A missing or
                    // unparsable value gives 0, which leaves the local rating as it is.
                    var imdbRating = (d.TryGetValue("imdbRating", out var ir) || d.TryGetValue("rating", out ir))
                        && double.TryParse(Convert.ToString(ir, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var rr)
                        ? rr : 0d;
                    VodMovieEntity? hit = null;
                    // The first title candidate that yields any year-compatible local match wins.
                    // Later candidates are not tried.
                    foreach (var name in TitleVariants(title, orig))
                    {
                        foreach (var cand in _core.Sqlite.FindMovieVariants(pl, ov, name, 0, "", "").Where(m => !m.isLocked && !hiddenMovies.Contains(m.streamId)))
                        {
                            var localY = ExtractYear(cand.year);
                            // Movies allow ±1 year. A year of 0 on either side counts as
                            // compatible.
                            var yearOk = year <= 0 || localY <= 0 || Math.Abs(localY - year) <= 1;
                            if (!yearOk) continue;
                            hit = cand;
                            if (year > 0 && localY == year) break;
                        }
                        if (hit != null) break;
                    }
                    if (hit == null) continue;
                    // The dedup key is the lower-cased clean title (or the name), keeping only
                    // a-z, 0-9 and the U+0600–U+06FF range. For example, "Spider-Man: No Way Home"
                    // becomes "spidermannowayhome", so two chart rows that map to one local title
                    // add it once.
                    var key = Regex.Replace((hit.cleanTitle ?? hit.name ?? "").ToLowerInvariant(), "[^a-z0-9\\u0600-\\u06ff]+", "");
                    if (key.Length == 0 || !seenMovies.Add(key)) continue;
                    // Writes the chart rating onto the matched entity object itself, so it shows
                    // in the reply.
                    if (imdbRating > 0) hit.rating = imdbRating;
                    topMovies.Add(hit);
                }
            }

            var seenSeries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (payload.TryGetValue("shows", out var so) && so is System.Collections.IEnumerable seriesItems)
            {
                foreach (var raw in seriesItems)
                {
                    if (topSeries.Count >= 10) break;
                    if (raw is not Dictionary<string, object> d) continue;
                    var title = d.TryGetValue("title", out var t) ? Convert.ToString(t) : "";
                    var orig = d.TryGetValue("originalTitle", out var ot) ? Convert.ToString(ot) : "";
                    var year = d.TryGetValue("year", out var yv) ? ExtractYear(Convert.ToString(yv)) : 0;
                    var imdbRating = (d.TryGetValue("imdbRating", out var ir) || d.TryGetValue("rating", out ir))
                        && double.TryParse(Convert.ToString(ir, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var rr)
                        ? rr : 0d;
                    SeriesEntity? hit = null;
                    foreach (var name in TitleVariants(title, orig))
                    {
                        // Series are filtered on isLocked alone. Otherwise the matching works the
                        // same way as for movies.
                        foreach (var cand in _core.Sqlite.FindSeriesVariants(pl, ov, name, 0, "", "").Where(s => !s.isLocked))
                        {
                            var localY = ExtractYear(cand.year);
                            // Series allow ±4 years, wider than the ±1 used for movies.
                            var yearOk = year <= 0 || localY <= 0 || Math.Abs(localY - year) <= 4;
                            if (!yearOk) continue;
                            hit = cand;
                            if (year > 0 && localY == year) break;
                        }
                        if (hit != null) break;
                    }
                    if (hit == null) continue;
                    var key = Regex.Replace((hit.cleanTitle ?? hit.name ?? "").ToLowerInvariant(), "[^a-z0-9\\u0600-\\u06ff]+", "");
                    if (key.Length == 0 || !seenSeries.Add(key)) continue;
                    if (imdbRating > 0) hit.rating = imdbRating;
                    topSeries.Add(hit);
                }
            }

            return (topMovies, topSeries);
        }

        /// <summary>
        /// Returns the cached anonymous weather object when it is under 15 minutes old, unless
        /// force is set. Only "ok" results are cached, so an unavailable result is retried on the
        /// next call.
        /// </summary>
        private async Task<object> FetchLocalWeatherCachedAsync(bool force)
        {
            if (!force && _cachedWeather != null && (DateTime.UtcNow - _cachedWeatherAt).TotalMinutes < 15)
                return _cachedWeather;
            try
            {
                double lat = 0, lon = 0;
                var city = "";
                var cc = "";
                var geoUrls = new[] { "https://ipwho.is/", "https://ipapi.co/json/" };
                // Services are tried in order. The loop stops once a city is known and at least
                // one coordinate is more than 0.01 away from zero. Otherwise the values from the
                // last service that parsed are kept.
                foreach (var gu in geoUrls)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        var json = await _core.ApiHttp.GetStringAsync(gu);
                        if (NewJson().DeserializeObject(json) is not Dictionary<string, object> geo) continue;
                        city = CloudAndIptvManager.Str(geo, "city");
                        cc = CloudAndIptvManager.Str(geo, "country_code");
                        double.TryParse(CloudAndIptvManager.Str(geo, "latitude"), NumberStyles.Any, CultureInfo.InvariantCulture, out lat);
                        double.TryParse(CloudAndIptvManager.Str(geo, "longitude"), NumberStyles.Any, CultureInfo.InvariantCulture, out lon);
                        if (!string.IsNullOrEmpty(city) && (Math.Abs(lat) > 0.01 || Math.Abs(lon) > 0.01)) break;
                    }
                    catch { }
                }
                // With no city from either service, a fixed default city and its coordinates are
                // used, so the forecast request always has a location.
                if (string.IsNullOrEmpty(city)) { city = "London"; cc = "GB"; lat = 51.5072; lon = -0.1276; }

                // Coordinates are written with the invariant culture and at most four decimals, so
                // a comma decimal separator never reaches the query string.
                var weatherUrl = string.Format(CultureInfo.InvariantCulture,
                    "https://api.open-meteo.com/v1/forecast?latitude={0:0.####}&longitude={1:0.####}" +
                    "&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,wind_speed_10m,is_day" +
                    "&daily=weather_code,temperature_2m_max,temperature_2m_min&timezone=auto&forecast_days=5",
                    lat, lon);
                var body = await _core.ApiHttp.GetStringAsync(weatherUrl);
                if (NewJson().DeserializeObject(body) is not Dictionary<string, object> wx ||
                    !wx.TryGetValue("current", out var curObj) || curObj is not Dictionary<string, object> cur)
                    return new { status = "unavailable" };

                double.TryParse(CloudAndIptvManager.Str(cur, "temperature_2m"), NumberStyles.Any, CultureInfo.InvariantCulture, out var temp);
                double.TryParse(CloudAndIptvManager.Str(cur, "apparent_temperature"), NumberStyles.Any, CultureInfo.InvariantCulture, out var feelsLike);
                // Missing fields get defaults: humidity 50, weather code 0, and is_day 1, which
                // means day.
                var humidity = CloudAndIptvManager.Int(CloudAndIptvManager.Str(cur, "relative_humidity_2m"), 50);
                double.TryParse(CloudAndIptvManager.Str(cur, "wind_speed_10m"), NumberStyles.Any, CultureInfo.InvariantCulture, out var wind);
                var code = CloudAndIptvManager.Int(CloudAndIptvManager.Str(cur, "weather_code"), 0);
                var isDay = CloudAndIptvManager.Int(CloudAndIptvManager.Str(cur, "is_day"), 1) != 0;

                var forecast = new List<object>();
                if (wx.TryGetValue("daily", out var dailyObj) && dailyObj is Dictionary<string, object> daily)
                {
                    var times = daily.TryGetValue("time", out var tm) && tm is System.Collections.IEnumerable ti ? ti.Cast<object>().ToList() : null;
                    var codes = daily.TryGetValue("weather_code", out var cd) && cd is System.Collections.IEnumerable ci ? ci.Cast<object>().ToList() : null;
                    var maxes = daily.TryGetValue("temperature_2m_max", out var mx) && mx is System.Collections.IEnumerable mi ? mi.Cast<object>().ToList() : null;
                    var mins = daily.TryGetValue("temperature_2m_min", out var mn) && mn is System.Collections.IEnumerable ni ? ni.Cast<object>().ToList() : null;
                    // A forecast needs the date, max and min arrays. The code array is optional,
                    // and a missing or unparsable code becomes 0 for that day.
                    if (times != null && maxes != null && mins != null)
                    {
                        // Five days are requested but at most four are returned, limited further
                        // by the shortest of the three required arrays.
                        var n = Math.Min(4, Math.Min(times.Count, Math.Min(maxes.Count, mins.Count)));
                        for (var i = 0; i < n; i++)
                        {
                            double.TryParse(Convert.ToString(maxes[i], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var mxx);
                            double.TryParse(Convert.ToString(mins[i], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var mnn);
                            var c = codes != null && i < codes.Count && int.TryParse(Convert.ToString(codes[i]), out var cdd) ? cdd : 0;
                            forecast.Add(new { date = Convert.ToString(times[i]) ?? "", weatherCode = c, tempMaxC = mxx, tempMinC = mnn });
                        }
                    }
                }
                var result = new
                {
                    status = "ok",
                    city, countryCode = cc,
                    tempC = temp, feelsLikeC = feelsLike, humidity, windKmh = wind,
                    weatherCode = code, isDay,
                    condition = WeatherCodeToText(code),
                    daily = forecast
                };
                _cachedWeather = result;
                _cachedWeatherAt = DateTime.UtcNow;
                return result;
            }
            catch { }
            return new { status = "unavailable" };
        }

        /// <summary>
        /// Reads the provider's guide listing for one stream and turns each row into an
        /// EpgProgramEntity with Unix start and end seconds. The method needs a server URL, a
        /// username and a stream id, and returns an empty list if any is missing.
        /// </summary>
        private async Task<List<EpgProgramEntity>> FetchXtreamSimpleDataTableAsync(PlaylistEntity pl, string streamId, string epgChannelId)
        {
            var outList = new List<EpgProgramEntity>();
            if (pl == null || string.IsNullOrEmpty(pl.serverUrl) || string.IsNullOrEmpty(pl.username) || string.IsNullOrEmpty(streamId)) return outList;
            try
            {
                // Credentials and the stream id are URL-escaped. A null password is sent as an
                // empty value.
                var url = pl.serverUrl.TrimEnd('/') + "/player_api.php?username=" +
                    Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password ?? "") +
                    "&action=get_simple_data_table&stream_id=" + Uri.EscapeDataString(streamId);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var body = await _streamHttp.GetStringAsync(url);
                // The length limit is raised because the default serializer cap can reject large
                // listing replies.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                if (ser.DeserializeObject(body) is not Dictionary<string, object> root) return outList;
                if (!root.TryGetValue("epg_listings", out var rows)) return outList;
                // JavaScriptSerializer turns JSON arrays into object[], so any other shape for
                // "epg_listings" is treated as no data.
                if (rows is not object[] listings) return outList;
                foreach (var row in listings.OfType<Dictionary<string, object>>())
                {
                    long start = 0, stop = 0;
                    if (row.TryGetValue("start_timestamp", out var sv)) long.TryParse(Convert.ToString(sv), out start);
                    if (row.TryGetValue("stop_timestamp", out var ev)) long.TryParse(Convert.ToString(ev), out stop);
                    // Rows with a missing or non-positive start, or with an end that is not after
                    // the start, are dropped.
                    if (start <= 0 || stop <= start) continue;
                    var rawTitle = row.TryGetValue("title", out var tv) ? Convert.ToString(tv) ?? "" : "";
                    var rawDesc = row.TryGetValue("description", out var dv) ? Convert.ToString(dv) ?? "" : "";
                    var title = DecodeBase64OrRaw(rawTitle);
                    var desc = DecodeBase64OrRaw(rawDesc);
                    outList.Add(new EpgProgramEntity
                    {
                        channelEpgId = epgChannelId ?? streamId,
                        title = string.IsNullOrWhiteSpace(title) ? "Program" : title.Trim(),
                        description = (desc ?? "").Trim(),
                        startEpochSec = start,
                        endEpochSec = stop
                    });
                }
                return outList;
            }
            catch { }
            // After an exception, the rows gathered so far are returned. The list is empty if the
            // failure came before parsing.
            return outList;
        }

        /// <summary>
        /// Decodes text as UTF-8 only when it looks like standard Base64 (length a multiple of 4,
        /// with no more than two '=' at the end) and the decoded result has no U+FFFD replacement
        /// character. Otherwise it returns the trimmed input.
        /// </summary>
        private static string DecodeBase64OrRaw(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var t = s.Trim();
            if (t.Length >= 4 && t.Length % 4 == 0 && Regex.IsMatch(t, "^[A-Za-z0-9+/]+={0,2}$"))
            {
                try
                {
                    var bytes = Convert.FromBase64String(t);
                    var dec = Encoding.UTF8.GetString(bytes);
                    if (!string.IsNullOrEmpty(dec) && !dec.Contains('\uFFFD')) return dec;
                }
                catch { }
            }
            return t;
        }

        /// <summary>
        /// Builds a catch-up URL from metadata of the form "mode:&lt;name&gt;|&lt;template&gt;" or
        /// a bare template, a live URL, and programme start, end and current Unix seconds. The
        /// default mode and any unmatched case fall back to template interpolation, or to
        /// "utc"/"lutc" query parameters on the live URL.
        /// </summary>
        private static string BuildM3uCatchupUrl(string? rawCatchupMeta, string baseStreamUrl, long startSec, long endSec, long nowSec)
        {
            var meta = (rawCatchupMeta ?? "").Trim();
            var mode = "default";
            var template = meta;
            if (meta.StartsWith("mode:", StringComparison.OrdinalIgnoreCase))
            {
                var pipe = meta.IndexOf('|');
                // The mode is read only when a non-empty name comes before the '|'. For example,
                // "mode:append|?utc={utc}" gives mode "append" and template "?utc={utc}". With
                // "mode:|x" the pipe is at index 5, so the mode stays default and the whole string
                // is used as the template.
                if (pipe > 5)
                {
                    mode = meta.Substring(5, pipe - 5).Trim().ToLowerInvariant();
                    template = meta.Substring(pipe + 1).Trim();
                }
            }

            // Duration is at least 60 seconds. Minutes round up: 5400 s gives 90, 5430 s gives 91,
            // and a 30-second slot gives 60 s and 1 minute.
            var durSec = Math.Max(60, endSec - startSec);
            var durMin = Math.Max(1, (int)((durSec + 59) / 60));
            // The offset is how far now is past the start, clamped to 0 for programmes that have
            // not begun.
            var offsetSec = Math.Max(0, nowSec - startSec);
            var stUtc = DateTimeOffset.FromUnixTimeSeconds(startSec).UtcDateTime;
            var enUtc = DateTimeOffset.FromUnixTimeSeconds(endSec).UtcDateTime;

            string Interpolate(string t, bool resolveRelative)
            {
                // "${...}" forms are replaced before the bare "{...}" forms. Otherwise "{start}"
                // inside "${start}" would be replaced first and leave a stray '$'. All date parts
                // come from the UTC start time.
                var s = t.Replace("${start}", startSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("${end}", endSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("${timestamp}", nowSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("${offset}", offsetSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("${duration}", durSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("${Y}", stUtc.ToString("yyyy", CultureInfo.InvariantCulture))
                         .Replace("${m}", stUtc.ToString("MM", CultureInfo.InvariantCulture))
                         .Replace("${d}", stUtc.ToString("dd", CultureInfo.InvariantCulture))
                         .Replace("${H}", stUtc.ToString("HH", CultureInfo.InvariantCulture))
                         .Replace("${M}", stUtc.ToString("mm", CultureInfo.InvariantCulture))
                         .Replace("${S}", stUtc.ToString("ss", CultureInfo.InvariantCulture))
                         .Replace("{utc}", startSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("{start}", startSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("{end}", endSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("{lutc}", nowSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("{utcend}", endSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("{offset}", offsetSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("{duration}", durSec.ToString(CultureInfo.InvariantCulture))
                         .Replace("{duration:min}", durMin.ToString(CultureInfo.InvariantCulture))
                         .Replace("{start_iso}", stUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                         .Replace("{end_iso}", enUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                         .Replace("{Y}", stUtc.ToString("yyyy", CultureInfo.InvariantCulture))
                         .Replace("{m}", stUtc.ToString("MM", CultureInfo.InvariantCulture))
                         .Replace("{d}", stUtc.ToString("dd", CultureInfo.InvariantCulture))
                         .Replace("{H}", stUtc.ToString("HH", CultureInfo.InvariantCulture))
                         .Replace("{M}", stUtc.ToString("mm", CultureInfo.InvariantCulture))
                         .Replace("{S}", stUtc.ToString("ss", CultureInfo.InvariantCulture));
                if (resolveRelative && !s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var sep = baseStreamUrl.Contains("?") ? "&" : "?";
                    if (s.StartsWith("?")) return baseStreamUrl + sep + s.Substring(1);
                    if (s.StartsWith("&")) return baseStreamUrl + sep + s.Substring(1);
                    return baseStreamUrl.Split('?')[0].TrimEnd('/') + "/" + s.TrimStart('/');
                }
                return s;
            }

            if (mode == "append")
            {
                // With no template, append mode adds "utc" and "lutc" parameters. A tail that
                // starts with neither '?' nor '&' is joined to the live URL exactly as it is.
                var tail = Interpolate(string.IsNullOrEmpty(template) ? "?utc={utc}&lutc={lutc}" : template, false);
                if (tail.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || tail.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return tail;
                var sep = baseStreamUrl.Contains("?") ? "&" : "?";
                if (tail.StartsWith("?") || tail.StartsWith("&")) return baseStreamUrl + sep + tail.Substring(1);
                return baseStreamUrl + tail;
            }

            // Without a template, these modes rewrite the file part of the live path and keep its
            // query. For example, ".../index.m3u8?t=1" with start 1000 and duration 3600 becomes
            // ".../index-1000-3600.m3u8?t=1". The more specific endings are checked before the
            // generic ".m3u8" and ".ts" ones.
            if (mode == "flussonic" || mode == "flussonic-hls" || mode == "flussonic-ts" || mode == "fs")
            {
                if (!string.IsNullOrEmpty(template)) return Interpolate(template, true);
                var qIdx = baseStreamUrl.IndexOf('?');
                var suffix = qIdx >= 0 ? baseStreamUrl.Substring(qIdx) : "";
                var path = qIdx >= 0 ? baseStreamUrl.Substring(0, qIdx) : baseStreamUrl;
                string outUrl;
                if (path.EndsWith("/index.m3u8", StringComparison.OrdinalIgnoreCase))
                    outUrl = path.Substring(0, path.Length - "/index.m3u8".Length) + $"/index-{startSec}-{durSec}.m3u8";
                else if (path.EndsWith("/video.m3u8", StringComparison.OrdinalIgnoreCase))
                    outUrl = path.Substring(0, path.Length - "/video.m3u8".Length) + $"/video-{startSec}-{durSec}.m3u8";
                else if (path.EndsWith("/mono.m3u8", StringComparison.OrdinalIgnoreCase))
                    outUrl = path.Substring(0, path.Length - "/mono.m3u8".Length) + $"/mono-{startSec}-{durSec}.m3u8";
                else if (path.EndsWith("/mpegts", StringComparison.OrdinalIgnoreCase))
                    outUrl = path.Substring(0, path.Length - "/mpegts".Length) + $"/timeshift_abs-{startSec}.ts";
                else if (path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                    outUrl = path.Substring(0, Math.Max(0, path.LastIndexOf('/'))) + $"/archive-{startSec}-{durSec}.m3u8";
                else if (path.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                    outUrl = path.Substring(0, Math.Max(0, path.LastIndexOf('/'))) + $"/timeshift_abs-{startSec}.ts";
                else
                    outUrl = path.TrimEnd('/') + $"/archive-{startSec}-{durSec}.m3u8";
                return outUrl + suffix;
            }

            if (mode == "xc")
            {
                if (!string.IsNullOrEmpty(template)) return Interpolate(template, true);
                // Splits the live URL into host, two path segments, the stream name and an
                // optional extension, with or without a "/live" prefix. A URL that does not match
                // falls through to the default handling below.
                var mm = System.Text.RegularExpressions.Regex.Match(baseStreamUrl, @"^(https?://[^/]+)(?:/live)?/([^/]+)/([^/]+)/([^/?#]+?)(?:\.([A-Za-z0-9]+))?(?:\?.*)?$", RegexOptions.IgnoreCase);
                if (mm.Success)
                {
                    var ext = string.IsNullOrEmpty(mm.Groups[5].Value) ? "ts" : mm.Groups[5].Value;
                    // The timeshift path is the duration in minutes followed by the UTC start in
                    // yyyy-MM-dd:HH-mm form. The extension defaults to "ts" when the live URL has
                    // none.
                    var localHm = stUtc.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
                    return $"{mm.Groups[1].Value}/timeshift/{mm.Groups[2].Value}/{mm.Groups[3].Value}/{durMin}/{localHm}/{mm.Groups[4].Value}.{ext}";
                }
            }

            if (!string.IsNullOrEmpty(template)) return Interpolate(template, true);
            // With no template, the programme start and the current time are appended as "utc" and
            // "lutc" query parameters. '&' is used when the live URL already has a query.
            var sepTail = baseStreamUrl.Contains("?") ? "&" : "?";
            return $"{baseStreamUrl}{sepTail}utc={startSec}&lutc={nowSec}";
        }
    }
}
