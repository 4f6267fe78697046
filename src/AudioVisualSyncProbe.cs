/*
 * Background audio/video sync probe for live channels, queued from /api/home after the EPG first
 * paint. After the delay it takes the suggested channel ids (or the playlist's favourite
 * channels), reads the head of each MPEG-TS stream (following an HLS playlist to its first
 * segment), and compares the first audio and video PES timestamps. Each stream URL is probed once
 * per run of the app; a playlist already being probed is not queued again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolneVo
{
    public static class AudioVisualSyncProbe
    {
        private const int MaxChannels = 8, MaxHeadBytes = 188 * 1500;
        private static readonly ConcurrentDictionary<long, byte> _running = new ConcurrentDictionary<long, byte>();
        /// <summary>Audio-minus-video start offset in ms per stream URL; null when the head has no audio/video pair.</summary>
        private static readonly ConcurrentDictionary<string, long?> _offsetMs = new ConcurrentDictionary<string, long?>(StringComparer.OrdinalIgnoreCase);

        public static async Task EnqueueForPlaylistAsync(CloudAndIptvManager core, PlaylistEntity pl, IEnumerable<string> suggestedChannelIds, int delayMs)
        {
            if (core == null || pl == null || !_running.TryAdd(pl.id, 0)) return;
            try
            {
                await Task.Delay(Math.Max(0, delayMs)).ConfigureAwait(false);
                var ov = core.GetOverlay(pl.id);
                var ids = suggestedChannelIds?.ToList();
                var channels = ids != null && ids.Count > 0
                    ? core.Sqlite.QueryLiveChannels(pl, ov, "ALL", "").Where(c => ids.Contains(c.streamId, StringComparer.OrdinalIgnoreCase)).ToList()
                    : core.Sqlite.QueryLiveChannels(pl, ov, "FAVORITES", "", MaxChannels);
                foreach (var ch in channels.Where(c => !string.IsNullOrWhiteSpace(c.streamUrl)).Take(MaxChannels))
                {
                    if (_offsetMs.ContainsKey(ch.streamUrl)) continue;
                    try { _offsetMs[ch.streamUrl] = await ProbeOffsetMsAsync(core.BulkHttp, ch.streamUrl).ConfigureAwait(false); }
                    catch { _offsetMs[ch.streamUrl] = null; }
                    System.Diagnostics.Debug.WriteLine($"[AvSync] {ch.name}: {(_offsetMs[ch.streamUrl]?.ToString() ?? "n/a")} ms");
                }
            }
            finally { _running.TryRemove(pl.id, out _); }
        }

        private static async Task<long?> ProbeOffsetMsAsync(HttpClient http, string url)
        {
            for (int hop = 0; hop < 3; hop++)
            {
                byte[] head = await ReadHeadAsync(http, url).ConfigureAwait(false);
                string text = System.Text.Encoding.UTF8.GetString(head, 0, Math.Min(head.Length, 7));
                if (text != "#EXTM3U") return FirstPtsOffsetMs(head);
                // HLS: a master playlist leads to its first variant, a media playlist to its first segment.
                string next = System.Text.Encoding.UTF8.GetString(head).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith("#"));
                if (next == null) return null;
                url = new Uri(new Uri(url), next).ToString();
            }
            return null;
        }

        private static async Task<byte[]> ReadHeadAsync(HttpClient http, string url)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            using var s = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var ms = new MemoryStream();
            var buf = new byte[16384];
            int n;
            while (ms.Length < MaxHeadBytes && (n = await s.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0) ms.Write(buf, 0, n);
            return ms.ToArray();
        }

        /// <summary>Scans 188-byte TS packets for the first PES start with a PTS on a video (0xE0-0xEF) and an audio (0xC0-0xDF, 0xBD) stream.</summary>
        private static long? FirstPtsOffsetMs(byte[] d)
        {
            long? video = null, audio = null;
            int start = Array.IndexOf(d, (byte)0x47);
            for (int p = Math.Max(start, 0); p + 188 <= d.Length && (video == null || audio == null); p += 188)
            {
                if (d[p] != 0x47 || (d[p + 1] & 0x40) == 0) continue;
                int afc = (d[p + 3] >> 4) & 3, o = p + 4 + ((afc & 2) != 0 ? 1 + d[p + 4] : 0);
                if ((afc & 1) == 0 || o + 14 > p + 188 || d[o] != 0 || d[o + 1] != 0 || d[o + 2] != 1 || (d[o + 7] & 0x80) == 0) continue;
                int sid = d[o + 3]; int t = o + 9;
                long pts = ((long)((d[t] >> 1) & 7) << 30) | ((long)d[t + 1] << 22) | ((long)(d[t + 2] >> 1) << 15) | ((long)d[t + 3] << 7) | ((long)d[t + 4] >> 1);
                if (sid >= 0xE0 && sid <= 0xEF) video ??= pts;
                else if ((sid >= 0xC0 && sid <= 0xDF) || sid == 0xBD) audio ??= pts;
            }
            return video != null && audio != null ? (audio - video) / 90 : null;
        }
    }
}
