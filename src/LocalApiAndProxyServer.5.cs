using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolneVo
{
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
            string ffmpegPath = WinNativeMediaEngine.FindFfmpegPath();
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
                string relayExtra = !string.IsNullOrEmpty(referer) && isRelayHttpish ? "-headers \"Referer: " + referer.Replace("\"", "") + "\\r\\n\" " : "";
                string retryExtra = isRelayRtsp ? "-rtsp_transport tcp -stimeout 10000000 " : (isRelayHttpish ? "-user_agent \"" + QuotedArgText(userAgent) + "\" " + relayExtra + "-reconnect 1 -reconnect_streamed 1 -reconnect_delay_max 4 " : "");
                string startSrv = relayStartSec >= 2.0 ? ("-ss " + relayStartSec.ToString("0.###", CultureInfo.InvariantCulture) + " ") : "";
                string alang = ToIso639_2AudioLang(audioLang);
                // -map 0:a:m:language: picks the audio stream tagged with alang; without alang, take the first audio.
                string aMap = string.IsNullOrEmpty(alang)
                    ? "-map 0:v:0? -map 0:a:0?"
                    : "-map 0:v:0? -map 0:a:m:language:" + alang + "? -map 0:a:0?";
                string vEnc = relayMode == "compat" ? "-c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p -crf 21" : "-c:v copy";
                string relayArgs = "-hide_banner -loglevel error " +
                                        "-fflags +genpts+discardcorrupt+nobuffer -probesize 1500000 -analyzeduration 1500000 " +
                                        retryExtra + startSrv + "-i \"" + QuotedArgText(inputUrl) + "\" " +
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

        private async Task BeginSlotHttpViaResolvedStalker(HttpListenerContext ctx, HttpListenerRequest req, HttpListenerResponse resp)
        {

            string rawTarget = QueryParam(req, "url");
            string slotId = QueryParam(req, "slot");
            string uaClient = QueryParam(req, "ua");
            string refClient = QueryParam(req, "ref");
            string rangeHeader = req.Headers["Range"];
            bool wantReconnect = !string.IsNullOrWhiteSpace(slotId) && string.IsNullOrEmpty(rangeHeader);
            CancellationTokenSource slotCts = wantReconnect ? BeginSlotStream(slotId) : CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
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
                        // Swallow abort exceptions when upstream closed mid-stream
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
