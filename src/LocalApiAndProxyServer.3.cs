/*
 * Works out how a stream should be played, either by a cheap guess from the URL text or by an
 * async probe that unwraps a playlist, reads the first few hundred bytes over HTTP and checks
 * magic bytes and content type. The probe falls back to the URL guess whenever it cannot run or
 * fails. It uses the shared _streamHttp client and stops on the caller's token or its own 3.8 s
 * timeout. Dispose tears the shared state down in order: cancel _cts, stop the listener, then
 * dispose both HTTP clients. The static helpers read loosely typed dictionary values into lists,
 * build case-insensitive title spellings, pull a year from text and map numeric weather codes to
 * labels, and none of them touches instance state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolneVo
{
    public partial class LocalApiAndProxyServer : IDisposable {

        // ── Stream format detector ────────────────────────────────────────────
        /// <summary>Infer stream format from URL extension / path when there is no HTTP probe.</summary>
        private static string InferFormatFromUrl(string url) {
            string l = (url ?? "").Trim().ToLowerInvariant();
            if (l.StartsWith("rtsp://") || l.StartsWith("rtsps://")) return "rtsp";
            // Extension tests use the path with query and fragment cut off, so a.mp4?token=x still
            // ends in .mp4, while the m3u8 parameter tests search the whole string.
            string path = l.Split('?')[0].Split('#')[0];
            if (path.EndsWith(".m3u8") || l.Contains("output=m3u8") || l.Contains("type=m3u8")) return "hls";
            if (path.EndsWith(".mpd") || path.Contains(".mpd?")) return "dash";
            if (path.EndsWith(".mkv") || path.EndsWith(".avi") || path.EndsWith(".flv") ||
                path.EndsWith(".m2ts") || path.EndsWith(".wmv") || path.EndsWith(".asf")) return "remux";
            if (path.EndsWith(".mp4") || path.EndsWith(".webm") || path.EndsWith(".mov") ||
                path.EndsWith(".mp3") || path.EndsWith(".aac") || path.EndsWith(".ogg") || path.EndsWith(".flac")) return "progressive";
            if (path.EndsWith(".ts") || l.Contains("/live/") || l.Contains("/timeshift/")) return "mpegts";
            return "progressive"; // best-guess for extension-less Xtream VOD
        }

        /// <summary>
        /// Active HTTP probe: requests the first 2 KB of the target URL and reads its head to identify format by magic bytes.
        /// Also resolves one level of M3U/PLS redirect for IPTV radio stations.
        /// Returns a 5-tuple: (format, effectiveUrl, wasM3u, contentType, httpCode).
        /// </summary>
        private async Task<(string format, string effectiveUrl, bool wasM3u, string ct, int code)>
            ProbeStreamFormatAsync(string rawUrl, string ua, string referer, CancellationToken ct)
        {
            var cleanUrl = (rawUrl ?? "").Trim();

            // ── RTSP bypass: no HTTP probe possible ─────────────────────────
            if (cleanUrl.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
                cleanUrl.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase))
                return ("rtsp", cleanUrl, false, "application/rtsp", 200);

            // ── Resolve one level of M3U wrapping ───────────────────────────
            var res = await ResolveProxyTargetAsync(cleanUrl, ua, referer, ct);
            // When the resolver's fourth item is false, no request is made: the format comes from
            // the URL text alone and the code is 0, the same marker returned when the probe
            // throws.
            if (!res.Item4) return (InferFormatFromUrl(cleanUrl), cleanUrl, false, "", 0);

            string targetUrl = res.Item1;
            string actualUa = res.Item2;
            string actualReferer = res.Item3;

            // The resolved target can itself be RTSP, so the bypass is repeated after resolution.
            if (targetUrl.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
                targetUrl.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase))
                return ("rtsp", targetUrl, false, "application/rtsp", 200);

            // Non-HTTP schemes can't be probed, so they get a URL-based guess with a synthetic
            // code 200.
            if (!targetUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !targetUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return (InferFormatFromUrl(targetUrl), targetUrl, false, "", 200);

            // ── HTTP probe (3.8 s budget, Range 0-2047 read) ────────────────
            try {
                // With a linked source, either the caller's cancellation or the 3.8 s timeout
                // stops both the request and the reads, and either one ends in the catch below.
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                probeCts.CancelAfter(TimeSpan.FromMilliseconds(3800));

                using var probeReq = new HttpRequestMessage(HttpMethod.Get, targetUrl);
                probeReq.Headers.TryAddWithoutValidation("User-Agent", actualUa);
                probeReq.Headers.TryAddWithoutValidation("Accept", "*/*");
                // The Range header asks for the first 2048 bytes only; a server that ignores it
                // still sends the whole body, which the read loop caps.
                probeReq.Headers.TryAddWithoutValidation("Range", "bytes=0-2047");
                if (!string.IsNullOrEmpty(actualReferer))
                    probeReq.Headers.TryAddWithoutValidation("Referer", actualReferer);

                // ResponseHeadersRead returns once the headers arrive, so an endless live body is
                // not buffered.
                using var probeResp = await _streamHttp.SendAsync(
                    probeReq, HttpCompletionOption.ResponseHeadersRead, probeCts.Token);

                int code = (int)probeResp.StatusCode;
                string ctStr = (probeResp.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant();
                // RequestMessage.RequestUri is the last request after any followed redirects, so
                // finalUrl can differ from targetUrl.
                string finalUrl = probeResp.RequestMessage?.RequestUri?.ToString() ?? targetUrl;

                byte[] buf = new byte[2048];
                int n = 0;
                using (var s = await probeResp.Content.ReadAsStreamAsync()) {
                    // Reads stop at end of stream or once at least 256 bytes are in. For example,
                    // chunks of 100 and then 1400 give n = 1500, so the head can exceed 256 bytes
                    // but never 2048.
                    while (n < buf.Length) {
                        int r = await s.ReadAsync(buf, n, buf.Length - n, probeCts.Token);
                        if (r <= 0) break;
                        n += r;
                        if (n >= 256) break; // enough for magic-byte / tag detection
                    }
                }

                // ISO-8859-1 maps each byte to exactly one char, so char offsets in head equal
                // byte offsets in buf, and tests like StartsWith("FLV") match raw bytes.
                string head = n > 0 ? Encoding.GetEncoding("ISO-8859-1").GetString(buf, 0, n) : "";
                // An #EXT-X- tag marks a real HLS playlist, which stays hls instead of being
                // unwrapped as a plain M3U list.
                bool isHlsTag = head.IndexOf("#EXT-X-", StringComparison.OrdinalIgnoreCase) >= 0;

                // HTTP-level M3U resolution (content-type / EXTM3U body)
                if (!isHlsTag &&
                    (head.IndexOf("#EXTM3U", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     head.IndexOf("[playlist]", StringComparison.OrdinalIgnoreCase) >= 0)) {
                    // Only lines inside the bytes already read are scanned. The first URL line
                    // wins and is returned with wasM3u true, its format guessed from the URL
                    // without a second probe.
                    foreach (var ln in head.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                        string l = ln.Trim();
                        // PLS entries look like File1=url, so the prefix is stripped before the
                        // scheme test.
                        if (l.StartsWith("File1=", StringComparison.OrdinalIgnoreCase)) l = l.Substring(6).Trim();
                        if (!l.StartsWith("#") &&
                            (l.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                             l.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                             l.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
                             l.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase))) {
                            return (InferFormatFromUrl(l), l, true, ctStr, code);
                        }
                    }
                }

                // Magic-byte + content-type detection
                string format;
                // Checks run in priority order, so a body with HLS tags is hls even if the content
                // type says mp2t.
                if (isHlsTag || ctStr.Contains("mpegurl") || ctStr.Contains("x-mpegurl")) {
                    format = "hls";
                } else if (head.IndexOf("<MPD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           ctStr.Contains("dash+xml")) {
                    format = "dash";
                } else if ((n >= 189 && buf[0] == 0x47 && buf[188] == 0x47) ||
                           (n >= 1   && buf[0] == 0x47 &&
                            (ctStr.Contains("mp2t") || ctStr.Contains("mpegts") || ctStr.Contains("octet-stream")))||
                           ctStr.Contains("mp2t") || ctStr.Contains("mpegts")) {
                    // TS packets are 188 bytes long and start with sync byte 0x47, so 0x47 at
                    // offsets 0 and 188 is strong evidence. A single 0x47 needs a TS or
                    // octet-stream content type, and a TS content type alone is also enough.
                    format = "mpegts";
                } else if ((n >= 4 && buf[0] == 0x1A && buf[1] == 0x45 && buf[2] == 0xDF && buf[3] == 0xA3) ||
                           head.StartsWith("FLV") || head.StartsWith("RIFF")) {
                    // MKV/EBML, FLV, AVI — VLC or ffmpeg remux
                    format = "remux";
                } else if ((n >= 8 && head.Substring(4, 4) == "ftyp") ||
                           head.StartsWith("OggS") ||
                           head.StartsWith("fLaC") ||
                           head.StartsWith("ID3")) {
                    // MP4, Ogg/FLAC, MP3 — direct browser playback
                    format = "progressive";
                } else {
                    // Fall back to URL extension heuristics
                    format = InferFormatFromUrl(finalUrl);
                }

                // The status code and content type are returned as received, even for statuses
                // such as 404; only exceptions take the fallback path.
                return (format, finalUrl, false, ctStr, code);

            } catch {
                // Any exception, including the timeout or a network error, gives a URL-based guess
                // with code 0.
                return (InferFormatFromUrl(targetUrl), targetUrl, false, "", 0);
            }
        }


        /// <summary>Find a local VLC or PotPlayer executable among known install paths.</summary>
        public static string FindVlcPath()
        {
            // Paths are tried in list order and the first that exists is returned; an empty
            // string, not null, means none was found.
            return new[] {
                @"C:\Program Files\VideoLAN\VLC\vlc.exe",
                @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe",
                @"C:\Program Files\DAUM\PotPlayer\PotPlayerMini64.exe",
            }.FirstOrDefault(File.Exists) ?? "";
        }

        public void Dispose() {
            // _cts is cancelled before the listener stops, so anything watching its token sees
            // cancellation first.
            _cts.Cancel();
            // Errors from stopping or closing the listener are swallowed, so the HTTP clients
            // below are still disposed.
            try {
                _listener.Stop();
                _listener.Close();
            } catch { }
            _streamHttp.Dispose();
            _downloadHttp.Dispose();
        }

        /// <summary>One live download task. Kept across polls so /downloads/start is async.</summary>
        private class ActiveDownloadTask {
            public string Id;
            public string Title;
            public string SubFolder;
            public string DestPath;
            public string PartPath;
            public long DownloadedBytes;
            public long TotalBytes = -1;
            public int Percent = 1;
            public long SpeedBps;
            public long StartedUtcMs;
            public CancellationTokenSource Cts;
        }

        private static readonly Guid FolderIdDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Only an object[] value is read; a missing key or any other type gives an empty list.
        /// Entries whose converted value is 0 or less are dropped, so the default 0 passed in never
        /// appears in the result.
        /// </summary>
        internal static List<int> ReadIntList(Dictionary<string, object> src, string key) {
            var o = new List<int>();
            if (!src.TryGetValue(key, out var v)) return o;
            if (v is not object[] arr) return o;
            foreach (var x in arr) {
                int n = CloudAndIptvManager.Int(Convert.ToString(x), 0);
                if (n > 0) o.Add(n);
            }
            return o;
        }

        /// <summary>
        /// Follows the same object[]-only rule. Entries are trimmed, and a blank or null entry is
        /// skipped.
        /// </summary>
        internal static List<string> ReadStringList(Dictionary<string, object> src, string key) {
            var o = new List<string>();
            if (!src.TryGetValue(key, out var v)) return o;
            if (v is not object[] arr) return o;
            foreach (var x in arr) {
                var t = Convert.ToString(x)?.Trim() ?? "";
                if (t.Length > 0) o.Add(t);
            }
            return o;
        }

        /// <summary>
        /// Unlike the two readers above, this accepts any IEnumerable, such as a
        /// List&lt;object&gt;, and tolerates a null dictionary or null value. A string is rejected
        /// because it would otherwise enumerate as characters.
        /// </summary>
        internal static List<string> ReadStringEnumerable(Dictionary<string, object> d, string key) {
            var o = new List<string>();
            if (d == null || !d.TryGetValue(key, out var raw) || raw == null) return o;
            if (raw is not System.Collections.IEnumerable en || raw is string) return o;
            foreach (var x in en) {
                var s = Convert.ToString(x);
                if (!string.IsNullOrWhiteSpace(s)) o.Add(s.Trim());
            }
            return o;
        }

        /// <summary>
        /// Both titles feed one case-insensitive set, so repeats collapse. "The Fast &amp; Furious"
        /// gives itself, "The Fast and Furious" and "Fast &amp; Furious", because the leading-The
        /// cut applies to the trimmed title only, not to the &amp;/and variants.
        /// </summary>
        internal static IEnumerable<string> TitleVariants(string t1, string t2) {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in new[] { t1, t2 }) {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var t = raw.Trim(); set.Add(t);
                if (t.Contains("&")) set.Add(t.Replace("&", "and"));
                // \b leaves "and" inside words such as "Sand" unchanged, while every standalone
                // "and" is replaced: "Pride and Prejudice" becomes "Pride & Prejudice".
                if (t.IndexOf(" and ", StringComparison.OrdinalIgnoreCase) >= 0) set.Add(Regex.Replace(t, @"\band\b", "&", RegexOptions.IgnoreCase));
                // Length > 5 leaves a title like "The X" alone.
                if (t.StartsWith("The ", StringComparison.OrdinalIgnoreCase) && t.Length > 5) set.Add(t.Substring(4).Trim());
            }
            return set;
        }

        internal static int ExtractYear(string y) {
            if (string.IsNullOrWhiteSpace(y)) return 0;
            // Takes the first standalone year from 1900 to 2099: "2010-05-01" gives 2010, while
            // "12019" gives 0 because no word boundary comes before the 2.
            var m = Regex.Match(y, @"\b(19\d\d|20\d\d)\b");
            return m.Success && int.TryParse(m.Value, out var v) ? v : 0;
        }

        internal static string WeatherCodeToText(int code) {
            switch (code) {
                case 0: return "Clear Sky";
                case 1: case 2: return "Partly Cloudy";
                case 3: return "Overcast";
                case 45: case 48: return "Foggy";
                case 51: case 53: case 55: case 56: case 57: return "Drizzle";
                case 61: case 63: case 65: case 66: case 67: case 80: case 81: case 82: return "Rain";
                case 71: case 73: case 75: case 77: case 85: case 86: return "Snow";
                case 95: case 96: case 99: return "Thunderstorm";
                // Any unlisted code, negatives included, gives "Clear", which differs from the
                // "Clear Sky" of code 0.
                default: return "Clear";
            }
        }
    }
}
