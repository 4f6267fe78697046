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
                    await BeginSlotHttpViaResolvedStalker(ctx, req, resp);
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
        /// types are streamed through unchanged. Any other body is read fully and either served as
        /// MPEG-TS when it starts with a sync byte or rewritten as a playlist that points back at
        /// this server.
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
                    byte[] bodyBytes = await upstreamResp.Content.ReadAsByteArrayAsync();

                    // Hard sniff 0x47 (MPEG-TS) sync byte safety fallback guard
                    if (bodyBytes.Length > 0 && bodyBytes[0] == 0x47)
                    {
                        resp.StatusCode = 200;
                        resp.ContentType = "video/mp2t";
                        resp.ContentLength64 = bodyBytes.Length;
                        await resp.OutputStream.WriteAsync(bodyBytes, 0, bodyBytes.Length, _cts.Token);
                        try { resp.Close(); } catch { }
                        return;
                    }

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
}
