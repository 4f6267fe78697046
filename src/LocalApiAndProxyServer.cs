/*
 * Runs a loopback-only HTTP server that serves the web interface files, answers API calls, relays
 * HLS playlists and media streams, and runs background downloads. The constructor picks a free
 * port, builds two pooled HttpClients, starts the listener, and launches an accept loop that hands
 * each request to its own task. HandleRequestAsync routes by path prefix, either to the proxy
 * handlers, the API handler or static files. The HLS proxy rewrites every playlist entry back
 * through this server, so the player's later fetches come through it too. Live streams and
 * downloads use tokens linked to the shared _cts, and the _activeSlotStreams and _activeDownloads
 * dictionaries track them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Net.Http.Headers;
using System.Collections;
using System.Diagnostics;

namespace SolneVo
{
    public partial class LocalApiAndProxyServer : IDisposable
    {
        private readonly CloudAndIptvManager _core;
        /// <summary>
        /// Root folder for static assets; ServeStaticAssetAsync answers 404 for any resolved path
        /// that does not start with this folder's full path.
        /// </summary>
        private readonly string _webAssetsRoot;
        private readonly HttpListener _listener;
        /// <summary>
        /// Parent token for the whole server: the accept loop checks it, and every slot stream and
        /// download token is linked to it, so cancelling it stops them all.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // Pooled HttpClient for streaming proxy — enables connection reuse and keep-alive.
        private readonly HttpClient _streamHttp;
        /// <summary>
        /// Redirects are turned off here so that OpenDownloadStreamWithRedirectsAsync can follow
        /// each hop itself. The timeout is infinite because a large file can take any length of
        /// time; only cancellation ends a transfer.
        /// </summary>
        private readonly HttpClient _downloadHttp;

        // Per-channel cancellation: when a slot switches broadcast, cancel the previous provider stream immediately.
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeSlotStreams = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a download id ("win_" plus 12 hex characters) to its live progress record; an entry
        /// is added before the worker starts and removed in its finally block.
        /// </summary>
        private readonly ConcurrentDictionary<string, ActiveDownloadTask> _activeDownloads = new ConcurrentDictionary<string, ActiveDownloadTask>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Asks the shell for the Downloads known folder, falls back to UserProfile\Downloads if
        /// that fails or the folder is missing, then appends a "ZaldaRex" subfolder. The path is
        /// returned even if creating the folder fails.
        /// </summary>
        private static string GetUserDownloadsRoot()
        {
            string root = null;
            IntPtr pathPtr = IntPtr.Zero;
            try
            {
                if (SHGetKnownFolderPath(FolderIdDownloads, 0, IntPtr.Zero, out pathPtr) == 0 && pathPtr != IntPtr.Zero)
                    root = Marshal.PtrToStringUni(pathPtr);
            }
            catch
            {
            }
            finally
            {
                // The shell allocates the returned string with the COM allocator, so it is freed
                // here on every path, including when conversion throws.
                if (pathPtr != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pathPtr);
            }

            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

            string dir = Path.Combine(root, "ZaldaRex");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            return dir;
        }

        /// <summary>
        /// Converts a byte count to a readable size: 0 or less gives "", 512000 gives "500 KB",
        /// 1572864 gives "1.5 MB", 3221225472 gives "3.00 GB".
        /// </summary>
        private static string FormatDownloadBytes(long bytes)
        {
            if (bytes <= 0)
                return "";
            double mb = bytes / (1024.0 * 1024.0);
            if (mb >= 1024)
                return string.Format("{0:0.00} GB", mb / 1024.0);
            if (mb >= 1)
                return string.Format("{0:0.0} MB", mb);
            return string.Format("{0:0} KB", bytes / 1024.0);
        }

        /// <summary>
        /// Turns raw text into one file or folder name. Invalid file-name characters become spaces,
        /// then outer spaces and dots are trimmed and the result is cut to 90 characters. For
        /// example "Show: Part 1?" becomes "Show  Part 1". Blank input, or input that trims to
        /// nothing, gives fb.
        /// </summary>
        private static string SafeDownloadSeg(string raw, string fb = "Media")
        {
            if (string.IsNullOrWhiteSpace(raw))
                return fb;
            char[] invalid = Path.GetInvalidFileNameChars();
            string s = new string(raw.Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim().Trim('.');
            if (string.IsNullOrWhiteSpace(s))
                return fb;
            return s.Length > 90 ? s.Substring(0, 90) : s;
        }

        /// <summary>
        /// Picks a file extension from a fixed list of video types. A fallback in that list wins,
        /// so the URL is consulted only when the fallback is blank or unknown. With fallback "" and
        /// URL ".../movie.MKV?x=1" it gives "mkv". With the default fallback it always gives "mp4".
        /// </summary>
        private static string InferVideoExt(string url, string fallback = "mp4")
        {
            HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "mp4", "mkv", "avi", "mov", "webm", "ts", "m4v", "mpg", "mpeg",
            };
            string fb = (fallback ?? "").Trim().TrimStart('.');
            if (allowed.Contains(fb))
                return fb.ToLowerInvariant();
            try
            {
                // A relative or malformed URL makes the Uri constructor throw; the catch lets the
                // method end with "mp4".
                Uri uri = new Uri(url);
                string ext = Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant();
                if (allowed.Contains(ext))
                    return ext;
            }
            catch
            {
            }

            return "mp4";
        }

        /// <summary>
        /// Returns an HRESULT; 0 (S_OK) with a non-null pointer means ppszPath holds a
        /// COM-allocated path the caller must free.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr ppszPath);

        /// <summary>
        /// Opens a download by following up to 8 redirects by hand for each User-Agent in turn. A
        /// success response is returned undisposed, and the caller owns it. A 401, 403, 406 or 451
        /// moves on to the next User-Agent, starting again from the original URL. Any other failure
        /// returns null at once. Exceptions from SendAsync, including cancellation, reach the
        /// caller.
        /// </summary>
        private async Task<HttpResponseMessage> OpenDownloadStreamWithRedirectsAsync(string url, CancellationToken ct)
        {
            string[] userAgents = new[]
            {
                "ZaldaRex",
                "Mozilla/5.0 (QtEmbedded; U; Linux; C) AppleWebKit/533.3 (KHTML, like Gecko) MAG200 stbapp ver: 2 rev: 250 Safari/533.3",
                "ZaldaRex/1.1.4",
                "IPTVSmartersPlayer",
                "Mozilla/5.0",
            };

            foreach (string ua in userAgents)
            {
                // Each User-Agent attempt starts again from the original URL, not from the last
                // redirect target.
                string current = url;
                for (int hop = 0; hop < 8; hop++)
                {
                    HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, current);
                    req.Headers.TryAddWithoutValidation("User-Agent", ua);
                    req.Headers.TryAddWithoutValidation("Accept", "*/*");
                    // The handler does no decompression, so asking for identity keeps the saved
                    // bytes equal to the file and ContentLength equal to the byte count.
                    req.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                    HttpResponseMessage resp = await _downloadHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    int code = (int)resp.StatusCode;
                    if (code >= 300 && code < 400 && resp.Headers.Location != null)
                    {
                        Uri redirected = resp.Headers.Location.IsAbsoluteUri ? resp.Headers.Location : new Uri(new Uri(current), resp.Headers.Location);
                        resp.Dispose();
                        current = redirected.AbsoluteUri;
                        continue;
                    }
                    if (resp.IsSuccessStatusCode)
                        return resp;
                    resp.Dispose();
                    // The break leaves the hop loop only, so the outer loop retries with the next
                    // User-Agent. If all User-Agents are used up, the method returns null.
                    if (code == 403 || code == 401 || code == 406 || code == 451)
                        break;
                    return null;
                }
            }

            return null;
        }

        private void EnqueueBackgroundDownload(string url, string destPath, string title, string subFolder)
        {
            if (string.IsNullOrWhiteSpace(url) || (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase)))
                return;

            string dlId = "win_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            CancellationTokenSource jobCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // Data is written to "<dest>.part" and renamed only after it passes the size check, so
            // a partial file never sits at destPath.
            string partPath = destPath + ".part";
            ActiveDownloadTask rec = new ActiveDownloadTask
            {
                Id = dlId,
                Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(destPath) : title,
                SubFolder = subFolder ?? "",
                DestPath = destPath,
                PartPath = partPath,
                StartedUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Cts = jobCts,
            };
            _activeDownloads[dlId] = rec;

            // Every exit of the worker, including the early returns, goes through the finally
            // block. That block removes the record and disposes the job token.
            Task.Run(async () =>
            {
                try
                {
                    string remoteUrl = url;
                    if (remoteUrl.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase))
                    {
                        StalkerResolvedStream st = await _core.ResolveStalkerUriAsync(remoteUrl, jobCts.Token);
                        if (st == null || string.IsNullOrWhiteSpace(st.Url))
                            return;
                        remoteUrl = st.Url;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                    using (HttpResponseMessage dlResp = await OpenDownloadStreamWithRedirectsAsync(remoteUrl, jobCts.Token))
                    {
                        if (dlResp == null)
                            return;
                        // -1 marks an unknown length, and the percent calculation below switches
                        // to its size-based estimate.
                        rec.TotalBytes = dlResp.Content.Headers.ContentLength ?? -1;
                        using (Stream src = await dlResp.Content.ReadAsStreamAsync())
                        using (FileStream fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, true))
                        {
                            byte[] buf = new byte[256 * 1024];
                            long downloaded = 0;
                            // Environment.TickCount is an int that wraps about every 24.9 days. A
                            // negative elapsed time after a wrap is treated as due, and the
                            // 0.1-second floor below keeps the speed finite.
                            long lastTickMs = Environment.TickCount;
                            long lastTickBytes = 0;
                            int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length, jobCts.Token)) > 0)
                            {
                                await fs.WriteAsync(buf, 0, n, jobCts.Token);
                                downloaded += n;
                                long nowMs = Environment.TickCount;
                                long elapsedMs = nowMs - lastTickMs;
                                // Progress is published at most about every 450 ms. For example,
                                // 2,000,000 new bytes over 500 ms gives sec = 0.5 and SpeedBps =
                                // 4,000,000.
                                if (elapsedMs >= 450 || elapsedMs < 0)
                                {
                                    double sec = Math.Max(0.1, elapsedMs / 1000.0);
                                    rec.DownloadedBytes = downloaded;
                                    rec.SpeedBps = (long)((downloaded - lastTickBytes) / sec);
                                    // With a known size the percent is clamped to 1–99, e.g. 50 MB
                                    // of 200 MB gives 25, so 100 never appears while data is still
                                    // arriving. With an unknown size it rises by 1 per 5 MiB, e.g.
                                    // 120 MiB gives 24, capped at 95.
                                    rec.Percent = rec.TotalBytes > 0
                                        ? Math.Max(1, Math.Min(99, (int)(downloaded * 100L / rec.TotalBytes)))
                                        : Math.Max(1, Math.Min(95, (int)(downloaded / (5L * 1024 * 1024))));
                                    lastTickMs = nowMs;
                                    lastTickBytes = downloaded;
                                }
                            }
                            // Flushing before the FileStream closes makes the size check below see
                            // every written byte.
                            await fs.FlushAsync(jobCts.Token);
                            rec.DownloadedBytes = downloaded;
                        }
                    }

                    // A part file of at least 32 KiB replaces any existing destination file.
                    // Smaller results, such as a short error body, are deleted instead of kept.
                    if (File.Exists(partPath) && new FileInfo(partPath).Length >= 32 * 1024)
                    {
                        if (File.Exists(destPath))
                            File.Delete(destPath);
                        File.Move(partPath, destPath);
                    }
                    else if (File.Exists(partPath))
                    {
                        try { File.Delete(partPath); } catch { }
                    }
                }
                catch
                {
                    // A failure or cancellation anywhere in the job deletes the part file; errors
                    // while deleting are ignored.
                    try
                    {
                        if (File.Exists(partPath))
                            File.Delete(partPath);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    ActiveDownloadTask tmp;
                    _activeDownloads.TryRemove(dlId, out tmp);
                    try { jobCts.Dispose(); } catch { }
                }
            });
        }

        /// <summary>
        /// Creates a new linked token source for a playback slot and stores it under that slot. The
        /// update delegate cancels whatever source was stored before, so the old provider stream
        /// stops as soon as the slot switches. A blank slot is not tracked and can then be stopped
        /// only through _cts. The caller owns the returned source.
        /// </summary>
        private CancellationTokenSource BeginSlotStream(string slot)
        {
            CancellationTokenSource next = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            if (!string.IsNullOrWhiteSpace(slot))
            {
                CancellationTokenSource previous = _activeSlotStreams.AddOrUpdate(
                    slot,
                    next,
                    (_, old) =>
                    {
                        try { old.Cancel(); } catch { }
                        return next;
                    });
                if (!ReferenceEquals(previous, next))
                    try { previous.Cancel(); } catch { }
            }
            return next;
        }

        /// <summary>
        /// A blank slot or "all" cancels and removes every tracked slot stream; otherwise only the
        /// named slot is affected, and an unknown name does nothing.
        /// </summary>
        private void AbortSlotStream(string slot)
        {
            if (string.IsNullOrWhiteSpace(slot) || string.Equals(slot, "all", StringComparison.OrdinalIgnoreCase))
            {
                // The loop works on a snapshot, and TryRemove returns whatever value is current at
                // removal time. An entry replaced in between still gets its newest source
                // cancelled.
                foreach (KeyValuePair<string, CancellationTokenSource> kv in _activeSlotStreams.ToArray())
                {
                    CancellationTokenSource cts;
                    if (_activeSlotStreams.TryRemove(kv.Key, out cts))
                        try { cts.Cancel(); } catch { }
                }
                return;
            }

            CancellationTokenSource removed;
            if (_activeSlotStreams.TryRemove(slot, out removed))
                try { removed.Cancel(); } catch { }
        }

        /// <summary>
        /// Cached chart data with its fetch time; DateTime.MinValue means no fetch time has been
        /// recorded yet.
        /// </summary>
        private Dictionary<string, object> _cachedImdbCharts;
        private DateTime _cachedImdbChartsAt = DateTime.MinValue;
        
        /// <summary>
        /// Cached weather data with its fetch time, starting at DateTime.MinValue like the chart
        /// cache.
        /// </summary>
        private object _cachedWeather;
        private DateTime _cachedWeatherAt = DateTime.MinValue;

        public event Action<bool> FullscreenRequested;
        public event Action<string> ThemeChanged;
        public event Action<NativePlaybackRequest> NativePlayerPlayRequested;
        public event Action NativePlayerStopRequested;
        public event Action<NativePlaybackRequest, double, double, double, double> NativeMiniPreviewPlayRequested;
        public event Action<double, double, double, double, bool> NativeMiniPreviewBoundsRequested;
        public event Action NativeMiniPreviewStopRequested;

        /// <summary>
        /// Fixed once in the constructor; BaseUrl and the rewritten playlist links are built from
        /// it.
        /// </summary>
        public int Port { get; private set; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>
        /// Steps run in this order: choose a port, build the clients, start the listener, record
        /// the port, then start accepting. The listener must be running before the accept loop
        /// begins. An exception from Start propagates out of the constructor.
        /// </summary>
        public LocalApiAndProxyServer(CloudAndIptvManager core, string webAssetsRoot)
        {
            _core = core;
            _webAssetsRoot = webAssetsRoot;
            Port = FindFreeLoopbackPort();

            // This client follows redirects automatically, so HandleHlsProxyAsync reads the final
            // address from RequestMessage.RequestUri.
            HttpClientHandler streamHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 8,
                MaxConnectionsPerServer = 64,
            };
            // An infinite timeout lets live streams run without end; they stop only through their
            // cancellation tokens.
            _streamHttp = new HttpClient(streamHandler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

            HttpClientHandler dlHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = false,
                MaxConnectionsPerServer = 32,
            };
            _downloadHttp = new HttpClient(dlHandler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();

            // Writes the chosen port as invariant-culture digits into the app data folder; write
            // failures are ignored.
            try { File.WriteAllText(Path.Combine(_core.AppDataRoot, "local_api_port.txt"), Port.ToString(CultureInfo.InvariantCulture)); } catch { }

            Task.Run(AcceptLoopAsync);
        }

        private bool IsOwnOrigin(string origin)
        {
            Uri o;
            if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin, UriKind.Absolute, out o))
                return false;
            return string.Equals(o.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && o.IsLoopback
                && o.Port == Port;
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free loopback port, which is read and then
        /// released so the HttpListener can bind to it.
        /// </summary>
        private static int FindFreeLoopbackPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Each request is handed to its own task and not awaited, so a long-running stream never
        /// blocks new connections. An exception from GetContextAsync ends the loop only if _cts was
        /// cancelled; otherwise the loop continues while the listener is still listening.
        /// </summary>
        private async Task AcceptLoopAsync()
        {
            while (!_cts.IsCancellationRequested && _listener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = await _listener.GetContextAsync();
                    Task.Run(() => HandleRequestAsync(ctx));
                }
                catch
                {
                    if (_cts.IsCancellationRequested) break;
                }
            }
        }

        private async Task HandleRequestAsync(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;

            // Unified CORS configurations across Proxy and API layers
            string origin = req.Headers["Origin"];
            // The origin is echoed only when it is this server's own page. Vary: Origin is added
            // because the header value depends on the request.
            if (IsOwnOrigin(origin))
            {
                resp.Headers["Access-Control-Allow-Origin"] = origin;
                resp.Headers["Vary"] = "Origin";
            }
            resp.Headers["Access-Control-Allow-Methods"] = "GET, POST, HEAD, OPTIONS";
            resp.Headers["Access-Control-Allow-Headers"] = "Content-Type, Range";

            // CORS preflight requests get 204 with the headers above and never reach routing.
            if (req.HttpMethod == "OPTIONS")
            {
                resp.StatusCode = 204;
                resp.Close();
                return;
            }

            string path = req.Url.AbsolutePath;

            try
            {
                // Routing uses prefix matches, so "/proxy/hls/..." and "/proxy/hls?..." both reach
                // the HLS handler. Any path not matched by a proxy or API prefix falls through to
                // static files.
                if (path.StartsWith("/proxy/hls", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleHlsProxyAsync(req, resp);
                    return;
                }

                if (path.StartsWith("/proxy/stream", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleStreamProxyAsync(ctx, req, resp);
                    return;
                }

                if (path.StartsWith("/proxy/remux", StringComparison.OrdinalIgnoreCase))
                {
                    await RunFfmpegRelayAsync(req, resp);
                    return;
                }

                if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                {
                    await RouteApiRequestAsync(req, resp, path);
                    return;
                }

                await ServeStaticAssetAsync(path, resp);
            }
            catch (Exception ex)
            {
                // If the response has already started streaming, setting the status throws here,
                // and the catch ends the request without another error.
                try
                {
                    resp.StatusCode = 500;
                    // JavaScriptSerializer escapes the message, so a message containing bad "x"
                    // becomes {"error":"bad \"x\""}.
                    byte[] err = Encoding.UTF8.GetBytes("{\"error\":" + NewJson().Serialize(ex.Message) + "}");
                    resp.ContentType = "application/json; charset=utf-8";
                    await resp.OutputStream.WriteAsync(err, 0, err.Length);
                    resp.Close();
                }
                catch
                {
                }
            }
        }

        // --- HLS / STREAM / REMUX PROXIES ---

        /// <summary>HTML/manifests may omit playlist extensions; avoid dumping binary segments through this path as text.</summary>
        private static bool IsHlsPlaylistUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            // The query and fragment are cut off before the extension tests, e.g.
            // ".../seg1.ts?token=a" is judged as ".../seg1.ts" and gives false.
            string u = url;
            int q = u.IndexOf('?');
            if (q >= 0)
                u = u.Substring(0, q);
            int h = u.IndexOf('#');
            if (h >= 0)
                u = u.Substring(0, h);
            if (u.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".m4s", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".aac", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".key", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".cmfv", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".cmfa", StringComparison.OrdinalIgnoreCase)
                || u.EndsWith(".vtt", StringComparison.OrdinalIgnoreCase))
                return false;
            // ".m3u8" or ".m3u" marks a playlist; a path without either still counts when its
            // query asks for m3u8, e.g. "/live.php?output=m3u8" or "/play?type=m3u8".
            if (u.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) || u.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
                return true;
            if (q >= 0)
            {
                string qs = url.Substring(q);
                if (qs.IndexOf("output=m3u8", StringComparison.OrdinalIgnoreCase) >= 0
                    || qs.IndexOf("type=m3u8", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            // Anything else, including extension-less URLs without those query markers, is treated
            // as media and routed to /proxy/stream.
            return false;
        }

        /// <summary>
        /// Relays an HLS request. It resolves the target and its header values, then fetches the
        /// target with those values. A non-success status is passed straight back. Media content
        /// types are streamed through unchanged. Any other body is streamed as MPEG-TS when it
        /// starts with a sync byte, or else read fully and rewritten as a playlist that points
        /// back at this server.
        /// </summary>
        private async Task HandleHlsProxyAsync(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string targetUrl = QueryParam(req, "url");
            string ua = QueryParam(req, "ua");
            string referer = QueryParam(req, "ref");

            var resolved = await ResolveProxyTargetAsync(targetUrl, ua, referer, _cts.Token);
            // Item4 tells whether a usable target was resolved; when it did, Items 1–3 replace the
            // URL, User-Agent and referer used for the upstream request and for the rewritten
            // links.
            if (!resolved.Item4)
            {
                resp.StatusCode = 400;
                resp.Close();
                return;
            }
            targetUrl = resolved.Item1;
            ua = resolved.Item2;
            referer = resolved.Item3;

            HttpRequestMessage upstreamReq = new HttpRequestMessage(HttpMethod.Get, targetUrl);
            try
            {
                upstreamReq.Headers.TryAddWithoutValidation("User-Agent", ua);
                upstreamReq.Headers.TryAddWithoutValidation("Accept", "*/*");
                if (!string.IsNullOrEmpty(referer))
                    upstreamReq.Headers.TryAddWithoutValidation("Referer", referer);

                HttpResponseMessage upstreamResp = await _streamHttp.SendAsync(upstreamReq, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                using (upstreamResp)
                {
                    if (!upstreamResp.IsSuccessStatusCode)
                    {
                        resp.StatusCode = (int)upstreamResp.StatusCode;
                        resp.Close();
                        return;
                    }

                    string contentType = upstreamResp.Content.Headers.ContentType?.MediaType ?? "";

                    // Real media segments or generic binary/forced streams -> Pipe Binary
                    if (contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
                        contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(contentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
                    {
                        resp.StatusCode = (int)upstreamResp.StatusCode;
                        resp.ContentType = upstreamResp.Content.Headers.ContentType?.ToString() ?? "video/mp2t";
                        // Without an upstream length the response is sent chunked, so live data of
                        // unknown size can flow; with one, the same length is declared.
                        resp.SendChunked = !upstreamResp.Content.Headers.ContentLength.HasValue;
                        if (upstreamResp.Content.Headers.ContentLength.HasValue)
                            resp.ContentLength64 = upstreamResp.Content.Headers.ContentLength.Value;

                        using (Stream net = await upstreamResp.Content.ReadAsStreamAsync())
                        {
                            byte[] buffer = new byte[64 * 1024];
                            int n;
                            try
                            {
                                // Errors while copying, such as a player that disconnected or
                                // server shutdown, are swallowed, and the response is then closed.
                                while ((n = await net.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
                                    await resp.OutputStream.WriteAsync(buffer, 0, n, _cts.Token);
                            }
                            catch
                            {
                            }
                            try { resp.Close(); } catch { }
                        }
                        return;
                    }

                    // It is a text manifest (.m3u8/.txt/.aac on providers is often MPEG-TS without extension)
                    Uri finalBaseUri = upstreamResp.RequestMessage?.RequestUri ?? new Uri(targetUrl);
                    // Only the first byte is read before the sniff, so a live MPEG-TS body of no
                    // end is relayed as it arrives instead of being buffered whole.
                    Stream bodyStream = await upstreamResp.Content.ReadAsStreamAsync();
                    byte[] firstByte = new byte[1];
                    int firstRead = await bodyStream.ReadAsync(firstByte, 0, 1, _cts.Token);

                    // Hard sniff 0x47 (MPEG-TS) sync byte safety fallback guard
                    if (firstRead == 1 && firstByte[0] == 0x47)
                    {
                        resp.StatusCode = 200;
                        resp.ContentType = "video/mp2t";
                        resp.SendChunked = !upstreamResp.Content.Headers.ContentLength.HasValue;
                        if (upstreamResp.Content.Headers.ContentLength.HasValue)
                            resp.ContentLength64 = upstreamResp.Content.Headers.ContentLength.Value;
                        try
                        {
                            await resp.OutputStream.WriteAsync(firstByte, 0, 1, _cts.Token);
                            await bodyStream.CopyToAsync(resp.OutputStream, 64 * 1024, _cts.Token);
                        }
                        catch
                        {
                        }
                        try { resp.Close(); } catch { }
                        return;
                    }
                    var bodyBuffer = new MemoryStream();
                    bodyBuffer.Write(firstByte, 0, firstRead);
                    await bodyStream.CopyToAsync(bodyBuffer);
                    byte[] bodyBytes = bodyBuffer.ToArray();

                    string manifest = Encoding.UTF8.GetString(bodyBytes);
                    StringBuilder rewritten = new StringBuilder(manifest.Length + 1024);

                    using (StringReader reader = new StringReader(manifest))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string s = line.Trim();
                            if (s.Length == 0)
                            {
                                rewritten.AppendLine();
                                continue;
                            }

                            // Rewrite URI attributes inside EXT directives to go through the proxy.
                            if (s.StartsWith("#"))
                            {
                                string patchedLine = Regex.Replace(line, "URI=\"([^\"]+)\"", match =>
                                {
                                    string inner = match.Groups[1].Value;
                                    string resolvedInner = ResolveRelativeUri(finalBaseUri, inner);
                                    string proxyTarget = IsHlsPlaylistUrl(resolvedInner) ? "/proxy/hls" : "/proxy/stream";
                                    string seg = BaseUrl + proxyTarget + "?url=" + Uri.EscapeDataString(resolvedInner)
                                        + "&ua=" + Uri.EscapeDataString(ua);
                                    if (!string.IsNullOrEmpty(referer))
                                        seg += "&ref=" + Uri.EscapeDataString(referer);
                                    return "URI=\"" + seg + "\"";
                                });
                                rewritten.AppendLine(patchedLine);
                                continue;
                            }

                            // Every other non-empty line is treated as a URI. A variant playlist
                            // goes back through /proxy/hls, and a segment goes through
                            // /proxy/stream. A malformed entry makes Uri throw, and the outer
                            // handler then answers 500.
                            string resolvedUrl = ResolveRelativeUri(finalBaseUri, s);
                            string proxyPath = IsHlsPlaylistUrl(resolvedUrl) ? "/proxy/hls" : "/proxy/stream";
                            string leaf = BaseUrl + proxyPath + "?url=" + Uri.EscapeDataString(resolvedUrl)
                                + "&ua=" + Uri.EscapeDataString(ua);
                            if (!string.IsNullOrEmpty(referer))
                                leaf += "&ref=" + Uri.EscapeDataString(referer);
                            rewritten.AppendLine(leaf);
                        }
                    }

                    // AppendLine uses Environment.NewLine, so the rewritten playlist's line
                    // endings can differ from the upstream ones; the length is taken from the
                    // final UTF-8 bytes.
                    byte[] payload = Encoding.UTF8.GetBytes(rewritten.ToString());
                    resp.StatusCode = 200;
                    resp.ContentType = "application/vnd.apple.mpegurl; charset=utf-8";
                    resp.ContentLength64 = payload.Length;
                    await resp.OutputStream.WriteAsync(payload, 0, payload.Length);
                    resp.Close();
                }
            }
            finally
            {
                // The upstream request is disposed whether the exchange succeeded, returned early
                // or threw.
                upstreamReq.Dispose();
            }
        }

        /// <summary>
        /// Maps a two-letter language code to its ISO 639-2 three-letter form (terminology codes
        /// such as "deu" and "fra"). Input is trimmed and lowercased, so " EN " gives "eng". Null
        /// or unlisted codes give "".
        /// </summary>
        private static string ToIso639_2AudioLang(string code)
        {
            switch ((code ?? "").Trim().ToLowerInvariant())
            {
                case "ar": return "ara";
                case "en": return "eng";
                case "fr": return "fra";
                case "de": return "deu";
                case "es": return "spa";
                case "it": return "ita";
                case "pt": return "por";
                case "tr": return "tur";
                case "ru": return "rus";
                case "nl": return "nld";
                default: return "";
            }
        }

        private static string ResolveRelativeUri(Uri baseUri, string relOrAbs)
        {
            if (relOrAbs.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                relOrAbs.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return relOrAbs;
            if (relOrAbs.StartsWith("//"))
                return baseUri.Scheme + ":" + relOrAbs;
            return new Uri(baseUri, relOrAbs).ToString();
        }

        /// <summary>
        /// "/" maps to index.html; other paths are mapped under the asset root and normalised by
        /// GetFullPath, so ".." parts are collapsed before the prefix check.
        /// </summary>
        private async Task ServeStaticAssetAsync(string rawPath, HttpListenerResponse resp)
        { 
            string relative = rawPath == "/" ? "index.html" : rawPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(_webAssetsRoot, relative));

            if (!fullPath.StartsWith(Path.GetFullPath(_webAssetsRoot), StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
            {
                resp.StatusCode = 404;
                resp.Close();
                return;
            }

            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            // Extensions not listed here, such as .svg or .json, are served as
            // application/octet-stream.
            resp.ContentType = ext == ".html" ? "text/html; charset=utf-8" :
                               ext == ".css" ? "text/css; charset=utf-8" :
                               ext == ".js" ? "application/javascript; charset=utf-8" :
                               ext == ".png" ? "image/png" :
                               ext == ".woff2" ? "font/woff2" :
                               ext == ".ttf" ? "font/ttf" :
                               ext == ".ico" ? "image/x-icon" : "application/octet-stream";

            // no-cache makes the web view revalidate assets on each load; the whole file is read
            // into memory and sent with an exact length.
            resp.Headers["Cache-Control"] = "no-cache";
            byte[] fileBytes = File.ReadAllBytes(fullPath);
            resp.StatusCode = 200;
            resp.ContentLength64 = fileBytes.Length;
            await resp.OutputStream.WriteAsync(fileBytes, 0, fileBytes.Length);
            resp.Close();
        }

        /// <summary>
        /// A fresh serializer per call, with MaxJsonLength raised to int.MaxValue so large payloads
        /// are not rejected by the default limit.
        /// </summary>
        private static JavaScriptSerializer NewJson() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

/*
 * Backs the local HTTP endpoints: JSON replies, reading request bodies and query values, a top-ten
 * chart matched against the playlist library, cached weather, guide rows from the provider API and
 * catch-up URLs. The chart and weather methods keep their last result in instance fields with a
 * UTC fetch time, so calls within ten or fifteen minutes reuse one network result. Failed network
 * fetches are caught and become empty lists or an "unavailable" status instead of exceptions.
 * BuildM3uCatchupUrl does no I/O: it only turns catch-up metadata, a live URL and three Unix times
 * into a string.
 */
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
        /// The bases the IMDb chart, news article and intro audio routes try in order: the
        /// ContentApiBase setting first when it is set, then the given fixed ones.
        /// </summary>
        private static string[] ContentApiBases(params string[] fixedBases)
        {
            string configured = System.Configuration.ConfigurationManager.AppSettings["ContentApiBase"];
            return string.IsNullOrWhiteSpace(configured) ? fixedBases : new[] { configured.Trim().TrimEnd('/') }.Concat(fixedBases).ToArray();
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
                var bases = ContentApiBases("https://api.zaldarex.example", "https://edge.zaldarex.example");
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
                        var json = await (await _core.ApiHttp.GetAsync(gu, cts.Token)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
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
                var body = await (await _streamHttp.GetAsync(url, cts.Token)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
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
        private async Task<(string format, string effectiveUrl, bool wasM3u, string contentType, int code)>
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
                bool bodyEnded = false;
                using (var s = await probeResp.Content.ReadAsStreamAsync()) {
                    // Reads stop at end of stream or once at least 256 bytes are in. For example,
                    // chunks of 100 and then 1400 give n = 1500, so the head can exceed 256 bytes
                    // but never 2048.
                    while (n < buf.Length) {
                        int r = await s.ReadAsync(buf, n, buf.Length - n, probeCts.Token);
                        if (r <= 0) { bodyEnded = true; break; }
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
                    // Only whole lines inside the bytes already read are scanned: unless the whole
                    // body was read, the text after the last line break may be cut short. The
                    // first URL line wins and is returned with wasM3u true, its format guessed
                    // from the URL without a second probe.
                    bodyEnded |= n >= (probeResp.Content.Headers.ContentRange?.Length ?? probeResp.Content.Headers.ContentLength ?? long.MaxValue);
                    string whole = bodyEnded ? head : head.Substring(0, head.LastIndexOfAny(new[] { '\r', '\n' }) + 1);
                    foreach (var ln in whole.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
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

        /// <summary>One live download task. Kept across polls so /api/download is async.</summary>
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
                            foreach (var introUrl in ContentApiBases().Select(b => b + "/api/v2/media/intro.mp3").Concat(new[] { "https://intro.example/intro.mp3", "https://api.example/api/v2/media/intro.mp3" })) {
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
                            windowsEngines = NativeEngineFiles.DetectCapabilities()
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
                        var db = _core.Sqlite.GetOpened(pl);
                        var topMovies = _core.Sqlite.QueryMovies(pl, ov, "ALL", "", "TOP_RATED", 36)
                            .Where(m => !m.isHidden).ToList();
                        var recentMovies = _core.Sqlite.QueryMovies(pl, ov, "ALL", "", "NEWEST", 24)
                            .Where(m => !m.isHidden).ToList();
                        var topSeries = _core.Sqlite.QuerySeries(pl, ov, "ALL", "", "TOP_RATED", 24)
                            .Where(s => !s.isHidden).ToList();
                        var continueWatching = _core.Sqlite.QueryMovies(pl, ov, "CONTINUE", "", "FEATURED", 20)
                            .Where(m => !m.isHidden).ToList();
                        var favChannels = db != null
                            ? _core.Sqlite.QueryLiveByIds(pl, db, ov, ov.favChannels)
                                .Where(c => !c.isHidden).ToList()
                            : new List<LiveChannelEntity>();
                        if (favChannels.Count == 0 && db != null) {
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
                        var db = _core.Sqlite.GetOpened(pl);
                        var primary = _core.Sqlite.QueryMoviesByIds(pl, db, ov, new[] { streamId }).FirstOrDefault();
                        if (primary == null) { WriteJson(resp, new { variants = new object[0] }); break; }
                        var variants = _core.Sqlite.FindMovieVariants(pl, ov, primary.cleanTitle, primary.tmdbId ?? 0, primary.name, primary.streamId);
                        WriteJson(resp, new { movie = primary, variants = variants });
                        break;
                    }

                    case "/api/movie-detail":
                    {
                        if (pl == null) { WriteJson(resp, new { error = "No playlist" }); break; }
                        string streamId = QueryParam(req, "streamId");
                        var db = _core.Sqlite.GetOpened(pl);
                        var movie = _core.Sqlite.QueryMoviesByIds(pl, db, ov, new[] { streamId }).FirstOrDefault();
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
                        var db = _core.Sqlite.GetOpened(pl);
                        var primary = _core.Sqlite.QuerySeriesByIds(pl, db, ov, new[] { seriesId }).FirstOrDefault();
                        if (primary == null) { WriteJson(resp, new { variants = new object[0] }); break; }
                        var variants = _core.Sqlite.FindSeriesVariants(pl, ov, primary.cleanTitle, primary.tmdbId ?? 0, primary.name, primary.seriesId);
                        WriteJson(resp, new { series = primary, variants = variants });
                        break;
                    }

                    case "/api/series-detail":
                    {
                        if (pl == null) { WriteJson(resp, new { error = "No playlist" }); break; }
                        string seriesId = QueryParam(req, "seriesId");
                        var db = _core.Sqlite.GetOpened(pl);
                        var series = _core.Sqlite.QuerySeriesByIds(pl, db, ov, new[] { seriesId }).FirstOrDefault();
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
                                        LocalApiAndProxyServer.ReadIntList(actorDetail, "movieTmdbIds"), LocalApiAndProxyServer.ReadStringList(actorDetail, "movieTitles"), 64), 64);
                                var actorSeries = WinSqliteTurboManager.DeduplicateSeries(
                                    _core.Sqlite.QuerySeriesByActorCredits(pl, ov,
                                        LocalApiAndProxyServer.ReadIntList(actorDetail, "tvTmdbIds"), LocalApiAndProxyServer.ReadStringList(actorDetail, "tvTitles"), 64), 64);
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
                        var db = _core.Sqlite.GetOpened(pl);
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
                        else if (targetType == "MOVIE" && db != null)
                        {
                            var m = _core.Sqlite.QueryMoviesByIds(pl, db, ov, new[] { targetId }).FirstOrDefault();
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
                        else if (targetType == "SERIES" && db != null)
                        {
                            var s = _core.Sqlite.QuerySeriesByIds(pl, db, ov, new[] { targetId }).FirstOrDefault();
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
                            // A suffix range such as "bytes=-500" asks for the last 500 bytes.
                            if (rm.Length >= 2 && rm[0].Length == 0 && long.TryParse(rm[1], out long suffixLen)) start = Math.Max(0, total - suffixLen);
                            else {
                                if (rm.Length >= 1 && long.TryParse(rm[0], out long parsedStart)) start = Math.Max(0, Math.Min(parsedStart, total - 1));
                                if (rm.Length >= 2 && long.TryParse(rm[1], out long parsedEnd)) end = Math.Max(start, Math.Min(parsedEnd, total - 1));
                            }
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
                            coreReady = !string.IsNullOrEmpty(NativeEngineFiles.FindFfmpegPath())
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
                        string vlcUserAgent = "ZaldaRex";

                        if (!string.IsNullOrEmpty(mediaUrl) && mediaUrl.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase)) {
                            var resolved = await _core.ResolveStalkerUriAsync(mediaUrl, _cts.Token);
                            if (resolved != null && !string.IsNullOrWhiteSpace(resolved.Url)) {
                                mediaUrl = resolved.Url;
                                vlcUserAgent = resolved.UserAgent;
                            }
                        }

                        string vlcPath = FindVlcPath();
                        if (!string.IsNullOrEmpty(mediaUrl)) {
                            try {
                                if (!string.IsNullOrEmpty(vlcPath)) {
                                    string selAudio = _core.State.settings.defaultAudioLanguage;
                                    string selSub = _core.State.settings.defaultSubtitleLanguage;
                                    string languageArgs = "";
                                    if (!string.IsNullOrEmpty(selAudio) && selAudio != "auto") languageArgs += $" --audio-language=\"{selAudio.Replace("\"", "")}\"";
                                    if (!string.IsNullOrEmpty(selSub) && selSub != "auto" && selSub != "off") languageArgs += $" --sub-language=\"{selSub.Replace("\"", "")}\"";

                                    var ps = new ProcessStartInfo {
                                        FileName = vlcPath,
                                        Arguments = $"--http-user-agent=\"{vlcUserAgent.Replace("\"", "")}\"{languageArgs} \"{mediaUrl.Replace("\"", "")}\"",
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
                                    var dbPl = _core.Sqlite.GetOpened(targetPl);
                                    var ovPl = _core.GetOverlay(targetPl.id);
                                    var chPl = dbPl != null ? _core.Sqlite.QueryLiveByIds(targetPl, dbPl, ovPl, new[] { slotRef.streamId }).FirstOrDefault() : null;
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

                        var db = _core.Sqlite.GetOpened(pl);
                        var ch = db != null ? _core.Sqlite.QueryLiveByIds(pl, db, ov, new[] { streamId }).FirstOrDefault() : null;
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
                            var packDb = _core.Sqlite.GetOpened(pl);
                            if (packDb != null && matchedIds.Count > 0) {
                                foreach (var lc in _core.Sqlite.QueryLiveByIds(pl, packDb, ov, matchedIds)) {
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
                        foreach (var apiBase in ContentApiBases("https://api.example", "https://edge.example")) {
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

    public partial class LocalApiAndProxyServer : IDisposable
    {
        private async Task RunFfmpegRelayAsync(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string targetUrl = QueryParam(req, "url");
            string userAgent = QueryParam(req, "ua");
            string referer = QueryParam(req, "ref");
            string slotId = QueryParam(req, "slot");
            string audioLang = QueryParam(req, "alang");
            string relayMode = (QueryParam(req, "mode") ?? "copy").Trim().ToLowerInvariant();
            double parsedStart;
            double relayStartSec = double.TryParse(QueryParam(req, "startSec"), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedStart) ? Math.Max(0.0, parsedStart) : 0.0;
            string ffmpegPath = NativeEngineFiles.FindFfmpegPath();
            if (string.IsNullOrEmpty(ffmpegPath))
            {
                resp.StatusCode = 503;
                resp.Close();
                return;
            }
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                resp.StatusCode = 404;
                resp.Close();
                return;
            }
            CancellationTokenSource relayCts = !string.IsNullOrWhiteSpace(slotId) ? BeginSlotStream(slotId) : CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            using (relayCts)
            {
                CancellationToken relayToken = relayCts.Token;
                var (resolvedUrl, resolvedUa, resolvedRef, ok) = await ResolveProxyTargetAsync(targetUrl, userAgent, referer, relayToken);
                if (!ok)
                {
                    resp.StatusCode = 502;
                    resp.Close();
                    return;
                }
                targetUrl = resolvedUrl;
                userAgent = resolvedUa;
                referer = resolvedRef;

                string inputUrl = targetUrl;
                if (targetUrl.StartsWith("/api/local-file", StringComparison.OrdinalIgnoreCase))
                {
                    inputUrl = BaseUrl + targetUrl;
                }
                Uri inputUri;
                if (!Uri.TryCreate(inputUrl, UriKind.Absolute, out inputUri) || inputUri.IsFile || inputUri.IsUnc || string.IsNullOrEmpty(inputUri.Host))
                {
                    resp.StatusCode = 400;
                    resp.Close();
                    return;
                }
                bool isRelayRtsp = inputUrl.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) || inputUrl.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase);
                bool isRelayHttpish = inputUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || inputUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                string refererArg = !string.IsNullOrEmpty(referer) && isRelayHttpish ? "-headers \"Referer: " + referer.Replace("\"", "") + "\\r\\n\" " : "";
                string retryExtra = isRelayRtsp ? "-rtsp_transport tcp -stimeout 10000000 " : (isRelayHttpish ? "-user_agent \"" + QuotedArgText(userAgent) + "\" " + refererArg + "-reconnect 1 -reconnect_streamed 1 -reconnect_delay_max 4 " : "");
                string seekArg = relayStartSec >= 2.0 ? ("-ss " + relayStartSec.ToString("0.###", CultureInfo.InvariantCulture) + " ") : "";
                string alang = ToIso639_2AudioLang(audioLang);
                // -map 0:a:m:language: picks the audio stream tagged with alang; without alang, take the first audio.
                string aMap = string.IsNullOrEmpty(alang)
                    ? "-map 0:v:0? -map 0:a:0?"
                    : "-map 0:v:0? -map 0:a:m:language:" + alang + "? -map 0:a:0?";
                string vEnc = relayMode == "compat" ? "-c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p -crf 21" : "-c:v copy";
                string relayArgs = "-hide_banner -loglevel error " +
                                        "-fflags +genpts+discardcorrupt+nobuffer -probesize 1500000 -analyzeduration 1500000 " +
                                        retryExtra + seekArg + "-i \"" + QuotedArgText(inputUrl) + "\" " +
                                        aMap + " " + vEnc +
                                        " -c:a aac -b:a 256k -ac 2 -af \"aresample=async=1:min_hard_comp=0.100000:first_pts=0\"" +
                                        " -f mp4 -movflags frag_keyframe+empty_moov+default_base_moof pipe:1";

                ProcessStartInfo psi = new ProcessStartInfo { FileName = ffmpegPath, Arguments = relayArgs, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                Process proc = null;
                try
                {
                    proc = Process.Start(psi);
                    if (proc == null)
                    {
                        resp.StatusCode = 500;
                        resp.Close();
                        return;
                    }
                    using (relayToken.Register(delegate
                    {
                        try
                        {
                            if (!proc.HasExited) proc.Kill();
                        }
                        catch
                        {
                        }
                    }))
                    {
                        Task.Run(async delegate
                        {
                            try
                            {
                                await proc.StandardError.ReadToEndAsync();
                            }
                            catch
                            {
                            }
                        });
                        resp.StatusCode = 200;
                        resp.ContentType = "video/mp4";
                        resp.SendChunked = true;

                        byte[] buffer = new byte[65536];
                        int bytesRead;
                        while (!relayToken.IsCancellationRequested && (bytesRead = await proc.StandardOutput.BaseStream.ReadAsync(buffer, 0, buffer.Length, relayToken)) > 0)
                        {
                            await resp.OutputStream.WriteAsync(buffer, 0, bytesRead, relayToken);
                            await resp.OutputStream.FlushAsync();
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        if (proc != null && !proc.HasExited) proc.Kill();
                    }
                    catch
                    {
                    }
                    try { proc?.Dispose(); }
                    catch {
                    }
                    try { resp.Close(); }
                    catch {
                    }
                }
            }
        }

        private async Task HandleStreamProxyAsync(HttpListenerContext ctx, HttpListenerRequest req, HttpListenerResponse resp)
        {

            string rawTarget = QueryParam(req, "url");
            string slotId = QueryParam(req, "slot");
            string uaClient = QueryParam(req, "ua");
            string refClient = QueryParam(req, "ref");
            string rangeHeader = req.Headers["Range"];
            bool trackSlot = !string.IsNullOrWhiteSpace(slotId) && string.IsNullOrEmpty(rangeHeader);
            CancellationTokenSource slotCts = trackSlot ? BeginSlotStream(slotId) : CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            using (slotCts)
            {
                CancellationToken slotHttpToken = slotCts.Token;
                var (stableTarget, finalUa, finalRef, ok) = await ResolveProxyTargetAsync(rawTarget, uaClient, refClient, slotHttpToken);
                if (!ok)
                {
                    resp.StatusCode = 400;
                    resp.Close();
                    return;
                }
                rawTarget = stableTarget;
                uaClient = finalUa;
                refClient = finalRef;

                var method = req.HttpMethod == "HEAD" ? HttpMethod.Head : HttpMethod.Get;
                using (var msg = new HttpRequestMessage(method, rawTarget))
                {
                    msg.Headers.TryAddWithoutValidation("User-Agent", uaClient);
                    msg.Headers.TryAddWithoutValidation("Accept", "*/*");
                    msg.Headers.TryAddWithoutValidation("Icy-MetaData", "0");
                    if (!string.IsNullOrEmpty(refClient)) msg.Headers.TryAddWithoutValidation("Referer", refClient);
                    if (!string.IsNullOrEmpty(rangeHeader)) msg.Headers.TryAddWithoutValidation("Range", rangeHeader);

                    HttpResponseMessage upstreamResp = null;
                    try
                    {
                        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(slotHttpToken))
                        {
                            connectCts.CancelAfter(TimeSpan.FromSeconds(15.0));
                            upstreamResp = await _streamHttp
                                .SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, connectCts.Token);
                        }
                        string contentType = upstreamResp.Content.Headers.ContentType?.ToString() ?? "video/mp2t";

                        resp.StatusCode = (int)upstreamResp.StatusCode;
                        resp.ContentType = contentType;
                        bool chunked = upstreamResp.Content.Headers.ContentLength == null;
                        resp.SendChunked = chunked;
                        if (upstreamResp.Content.Headers.ContentLength != null)
                            resp.ContentLength64 = upstreamResp.Content.Headers.ContentLength.Value;
                        if (upstreamResp.Headers.AcceptRanges.Count > 0)
                            resp.Headers["Accept-Ranges"] = "bytes";
                        if (upstreamResp.Content.Headers.ContentRange != null)
                            resp.Headers["Content-Range"] = upstreamResp.Content.Headers.ContentRange.ToString();

                        if (method == HttpMethod.Head)
                        {
                            resp.Close();
                            return;
                        }

                        using (Stream net = await upstreamResp.Content.ReadAsStreamAsync())
                        {
                            using (CancellationTokenRegistration ctReg = slotHttpToken.Register(delegate { try { net.Close(); } catch { } }))
                            {
                                int copyBufSz = chunked ? (32 * 1024) : (64 * 1024);
                                byte[] readBuf = new byte[copyBufSz];
                                while (!slotHttpToken.IsCancellationRequested)
                                {
                                    Task<int> readTask = net.ReadAsync(readBuf, 0, readBuf.Length, slotHttpToken);
                                    int n;
                                    if (chunked)
                                    {
                                        using (var idleCts = CancellationTokenSource.CreateLinkedTokenSource(slotHttpToken))
                                        {
                                            Task completed = await Task.WhenAny(readTask, Task.Delay(14000, idleCts.Token));
                                            idleCts.Cancel();
                                            if (!ReferenceEquals(completed, readTask))
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    n = await readTask;
                                    if (n <= 0)
                                        break;
                                    await resp.OutputStream.WriteAsync(readBuf, 0, n, slotHttpToken);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Swallow abort exceptions when upstream closed mid-stream; a request that
                        // failed before its headers arrived answers 502.
                        if (upstreamResp == null) try { resp.StatusCode = 502; } catch { }
                    }
                    finally
                    {
                        try
                        {
                            if (upstreamResp != null)
                                upstreamResp.Dispose();
                        }
                        catch {
                        }
                        try { resp.Close(); }
                        catch {
                        }
                    }
                }
            }
        }

        private static string QuotedArgText(string value)
        {
            string s = (value ?? "").Replace("\"", "");
            int trailing = s.Length - s.TrimEnd('\\').Length;
            return trailing > 0 ? s + new string('\\', trailing) : s;
        }

        private async Task<(string, string, string, bool)> ResolveProxyTargetAsync(string targetUrl, string ua, string referer, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(targetUrl))
                return ("", ua, referer, false);
            if (!targetUrl.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase))
                return (targetUrl, string.IsNullOrEmpty(ua) ? "ZaldaRex" : ua, referer ?? "", true);
            var stal = await _core.ResolveStalkerUriAsync(targetUrl, ct);
            if (stal == null || string.IsNullOrWhiteSpace(stal.Url))
                return ("", ua, referer, false);
            string u = stal.Url;
            string a = string.IsNullOrWhiteSpace(stal.UserAgent) ? "Mozilla/5.0 (QtEmbedded; U; Linux; C) AppleWebKit/533.3 (KHTML, like Gecko) MAG200 stbapp ver: 2 rev: 250 Safari/533.3" : stal.UserAgent;
            string r = string.IsNullOrWhiteSpace(stal.Referer) ? (referer ?? "") : stal.Referer;
            return (u, a, r, true);
        }
    }

    public class WindowsEngineCapabilities
    {
        public bool wmfNativeAvailable { get; set; } = true;
        public bool nativeLibVlcAvailable { get; set; } = true;
        public bool ffmpegRemuxAvailable { get; set; }
        public bool coreProvisioning { get; set; }
        public bool vlcInstalled { get; set; }
        public bool d3d11WebViewHardware { get; set; } = true;
        public string primaryLabel { get; set; } = "ZaldaRex Native Engine";
        public string autoAudioLabel { get; set; } = "Auto Windows WASAPI PCM";
    }

    public class NativeSportChannelOption
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public bool IsActive { get; set; }
    }
}
