#!/usr/bin/env python3
"""Stand-in for an IPTV provider (Xtream-Codes-style panel), for local runs and tests.

Replaces the outside IPTV servers that CloudAndIptvManager (player_api.php sync, account info, series
info, M3U and XMLTV fetches) and LocalApiAndProxyServer (/proxy/hls, /proxy/stream, catch-up, EPG
tables) talk to. Everything is answered from the catalogue in iptv_data.json: categories, channels,
movies and series are listed from it, EPG programmes are generated from each channel's show list
around the current time, and streams are test media made at start (ffmpeg testsrc if installed,
otherwise a valid MPEG-TS of silent MPEG audio built here).

  python3 stubs/iptv_provider_stub.py --port 8791 --user demo --pass demo [--exp-days 30] [--data FILE]

Endpoints: /player_api.php (login, get_live_categories, get_live_streams, get_vod_categories,
get_vod_streams, get_series_categories, get_series, get_vod_info, get_series_info, get_short_epg,
get_simple_data_table), /get.php?type=m3u_plus, /xmltv.php, /live/U/P/ID.ts|.m3u8 (live HLS window
with segments /live/U/P/ID_SEQ.ts), /movie/U/P/ID.EXT, /series/U/P/ID.EXT, /timeshift/U/P/MIN/TIME/ID.EXT,
/images/KIND_ID.svg. A negative --exp-days makes the account expired (streams refused).
"""
import argparse, base64, json, os, re, shutil, struct, subprocess, sys, tempfile, threading, time, zlib
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, quote, unquote
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))


def load_data(path=None):
    with open(path or os.path.join(HERE, "iptv_data.json"), encoding="utf-8") as f:
        return json.load(f)


def programmes(ch, t0, t1):
    """Programmes of a channel overlapping [t0, t1): fixed-length slots aligned to UTC, titles cycling through its shows."""
    slot = int(ch.get("slotMin", 60)) * 60
    shows = ch.get("shows") or [ch["name"]]
    out, s = [], (int(t0) // slot) * slot
    while s < t1:
        k = s // slot
        title = shows[(k + int(ch["id"])) % len(shows)]
        out.append((s, s + slot, title, "%s on %s." % (title, ch["name"])))
        s += slot
    return out


def episodes(sr):
    """(episode id, season, number, title) for a series; ids are series id * 100 + running index."""
    out, n = [], 0
    for se in sr.get("seasons", []):
        for i, t in enumerate(se["episodes"]):
            n += 1
            out.append((int(sr["id"]) * 100 + n, int(se["season"]), i + 1, t))
    return out


# ---------------------------------------------------------------- test media
def _crc32_mpeg(b):
    crc = 0xFFFFFFFF
    for x in b:
        crc ^= x << 24
        for _ in range(8):
            crc = ((crc << 1) ^ 0x04C11DB7) & 0xFFFFFFFF if crc & 0x80000000 else (crc << 1) & 0xFFFFFFFF
    return crc


class _TsWriter:
    """Builds MPEG-TS (PAT, PMT, one MPEG-1 Layer III audio stream) with continuity counters kept across segments."""
    PMT, AUD = 0x1000, 0x101

    def __init__(self):
        self.cc = {}

    def _packets(self, pid, data, pusi, af_body=None):
        out, first = [], True
        while first or data:
            room = 184 - (1 + len(af_body) if af_body is not None else 0)
            chunk, data = data[:room], data[room:]
            stuff = room - len(chunk)
            if stuff and af_body is None:
                af_body = b"" if stuff == 1 else b"\x00" + b"\xff" * (stuff - 2)
            elif stuff:
                af_body += b"\xff" * stuff
            cc = self.cc.get(pid, 0)
            self.cc[pid] = (cc + 1) & 15
            hdr = bytes([0x47, (0x40 if pusi and first else 0) | (pid >> 8), pid & 0xFF, (0x30 if af_body is not None else 0x10) | cc])
            out.append(hdr + (bytes([len(af_body)]) + af_body if af_body is not None else b"") + chunk)
            first, af_body = False, None
        return b"".join(out)

    def _psi(self, pid, section):
        body = section + struct.pack(">I", _crc32_mpeg(section))
        return self._packets(pid, (b"\x00" + body).ljust(184, b"\xff"), True)

    def segment(self, start_pts, dur):
        pat = bytes([0x00, 0xB0, 13, 0, 1, 0xC1, 0, 0, 0, 1, 0xE0 | (self.PMT >> 8), self.PMT & 0xFF])
        pmt = bytes([0x02, 0xB0, 18, 0, 1, 0xC1, 0, 0, 0xE0 | (self.AUD >> 8), self.AUD & 0xFF, 0xF0, 0,
                     0x03, 0xE0 | (self.AUD >> 8), self.AUD & 0xFF, 0xF0, 0])
        out = [self._psi(0, pat), self._psi(self.PMT, pmt)]
        frame = b"\xff\xfb\x90\xc0" + b"\x00" * 413  # MPEG-1 L3, 128 kb/s, 44.1 kHz, mono; zero side info = silence
        nframes, per = int(dur * 44100 / 1152), 8
        for i in range(0, nframes, per):
            pts = start_pts + i * 1152 * 90000 // 44100
            ptsb = bytes([0x21 | ((pts >> 29) & 0x0E), (pts >> 22) & 0xFF, ((pts >> 14) & 0xFE) | 1, (pts >> 7) & 0xFF, ((pts << 1) & 0xFE) | 1])
            es = frame * min(per, nframes - i)
            pes = b"\x00\x00\x01\xc0" + struct.pack(">H", len(es) + 8) + b"\x80\x80\x05" + ptsb + es
            pcr = max(0, pts - 9000)
            af = bytes([0x10, (pcr >> 25) & 0xFF, (pcr >> 17) & 0xFF, (pcr >> 9) & 0xFF, (pcr >> 1) & 0xFF, ((pcr & 1) << 7) | 0x7E, 0])
            out.append(self._packets(self.AUD, pes, True, af))
        return b"".join(out)


def make_media(nseg=3, segdur=4):
    """Returns {'segs': [(bytes, seconds)], 'files': {ext: bytes}, 'how': text}."""
    if shutil.which("ffmpeg"):
        d = tempfile.mkdtemp(prefix="iptvstub_")
        try:
            subprocess.run(["ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=25", "-f", "lavfi",
                            "-i", "sine=frequency=440:sample_rate=48000", "-t", str(nseg * segdur), "-c:v", "libx264",
                            "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-g", "50", "-c:a", "aac", "-f", "hls",
                            "-hls_time", str(segdur), "-hls_list_size", "0", "-hls_segment_filename",
                            os.path.join(d, "s%d.ts"), os.path.join(d, "o.m3u8")], check=True)
            pl = open(os.path.join(d, "o.m3u8")).read()
            durs = [float(x) for x in re.findall(r"#EXTINF:([\d.]+)", pl)]
            segs = [(open(os.path.join(d, "s%d.ts" % i), "rb").read(), durs[i]) for i in range(len(durs))]
            files = {"ts": b"".join(s for s, _ in segs)}
            open(os.path.join(d, "all.ts"), "wb").write(files["ts"])
            for ext, extra in (("mp4", ["-bsf:a", "aac_adtstoasc", "-movflags", "+faststart"]), ("mkv", [])):
                subprocess.run(["ffmpeg", "-v", "error", "-i", os.path.join(d, "all.ts"), "-c", "copy"] + extra +
                               [os.path.join(d, "all." + ext)], check=True)
                files[ext] = open(os.path.join(d, "all." + ext), "rb").read()
            return {"segs": segs, "files": files, "how": "ffmpeg"}
        except Exception as e:
            print("ffmpeg failed (%s); using built-in MPEG-TS" % e, file=sys.stderr)
        finally:
            shutil.rmtree(d, ignore_errors=True)
    w = _TsWriter()
    segs = [(w.segment(90000 + i * segdur * 90000, segdur), float(segdur)) for i in range(nseg)]
    return {"segs": segs, "files": {"ts": b"".join(s for s, _ in segs)}, "how": "built-in MPEG-TS (silent audio)"}


CTYPES = {"ts": "video/mp2t", "mp4": "video/mp4", "mkv": "video/x-matroska", "m3u8": "application/vnd.apple.mpegurl"}


# ---------------------------------------------------------------- provider
class Provider:
    def __init__(self, data, user="", pw="", exp_days=30, max_conn=1, media=None):
        self.d, self.user, self.pw, self.max_conn, self.media = data, user, pw, max_conn, media
        self.created = int(time.time()) - 86400 * 30
        self.exp = int(time.time() + exp_days * 86400)
        self.active, self.lock = 0, threading.Lock()
        self.live = {str(c["id"]): c for c in data["live"]}
        self.movies = {str(m["id"]): m for m in data["movies"]}
        self.series = {str(s["id"]): s for s in data["series"]}
        self.eps = {str(e[0]): (s, e) for s in data["series"] for e in episodes(s)}

    def expired(self):
        return time.time() >= self.exp

    def user_info(self):
        return {"username": self.user, "password": self.pw, "message": "", "auth": 1,
                "status": "Expired" if self.expired() else "Active", "exp_date": str(self.exp), "is_trial": "0",
                "active_cons": str(self.active), "created_at": str(self.created), "max_connections": str(self.max_conn),
                "allowed_output_formats": ["m3u8", "ts"]}

    def cats(self, kind):
        return [{"category_id": c["id"], "category_name": c["name"], "parent_id": 0} for c in self.d["categories"][kind]]

    def live_streams(self, base, cat=None):
        return [{"num": i + 1, "name": c["name"], "stream_type": "live", "stream_id": c["id"],
                 "stream_icon": "%s/images/live_%s.svg" % (base, c["id"]), "epg_channel_id": c["epg"],
                 "added": str(self.created), "category_id": c["category"], "custom_sid": "",
                 "tv_archive": 1 if c.get("archiveDays") else 0, "direct_source": "",
                 "tv_archive_duration": c.get("archiveDays", 0)}
                for i, c in enumerate(self.d["live"]) if not cat or c["category"] == cat]

    def vod_streams(self, base, cat=None):
        return [{"num": i + 1, "name": m["name"], "stream_type": "movie", "stream_id": m["id"],
                 "stream_icon": "%s/images/movie_%s.svg" % (base, m["id"]), "rating": str(m["rating"]),
                 "rating_5based": round(m["rating"] / 2, 1), "added": str(m["added"]), "category_id": m["category"],
                 "container_extension": m["ext"], "tmdb": str(m.get("tmdb", "")), "custom_sid": "", "direct_source": ""}
                for i, m in enumerate(self.d["movies"]) if not cat or m["category"] == cat]

    def series_list(self, base, cat=None):
        return [{"num": i + 1, "name": s["name"], "series_id": s["id"], "cover": "%s/images/series_%s.svg" % (base, s["id"]),
                 "plot": s["plot"], "cast": s["cast"], "director": s["director"], "genre": s["genre"],
                 "releaseDate": s["year"] + "-01-01", "last_modified": str(self.created), "rating": str(s["rating"]),
                 "rating_5based": round(s["rating"] / 2, 1), "backdrop_path": [], "youtube_trailer": "",
                 "episode_run_time": "45", "category_id": s["category"], "tmdb": str(s.get("tmdb", ""))}
                for i, s in enumerate(self.d["series"]) if not cat or s["category"] == cat]

    def vod_info(self, base, vid):
        m = self.movies.get(vid)
        if not m:
            return {"info": [], "movie_data": []}
        ds = m["durationSecs"]
        return {"info": {"tmdb_id": str(m.get("tmdb", "")), "name": m["name"], "o_name": m["name"],
                         "cover_big": "%s/images/movie_%s.svg" % (base, vid), "movie_image": "%s/images/movie_%s.svg" % (base, vid),
                         "releasedate": m["year"] + "-01-01", "youtube_trailer": "", "director": m["director"],
                         "actors": m["cast"], "cast": m["cast"], "description": m["plot"], "plot": m["plot"], "age": "",
                         "country": "", "genre": m["genre"], "backdrop_path": [], "duration_secs": ds,
                         "duration": "%02d:%02d:%02d" % (ds // 3600, ds // 60 % 60, ds % 60), "rating": str(m["rating"])},
                "movie_data": {"stream_id": m["id"], "name": m["name"], "added": str(m["added"]), "category_id": m["category"],
                               "container_extension": m["ext"], "custom_sid": "", "direct_source": ""}}

    def series_info(self, base, sid):
        s = self.series.get(sid)
        if not s:
            return {"seasons": [], "info": [], "episodes": []}
        eps = {}
        for eid, se, num, title in episodes(s):
            eps.setdefault(str(se), []).append({
                "id": str(eid), "episode_num": num, "title": "%s - S%02dE%02d - %s" % (s["name"], se, num, title),
                "container_extension": "mp4", "season": se, "added": str(self.created), "custom_sid": "", "direct_source": "",
                "info": {"duration_secs": 2700, "duration": "00:45:00", "plot": "%s, season %d episode %d." % (title, se, num),
                         "movie_image": "%s/images/series_%s.svg" % (base, s["id"]), "rating": str(s["rating"])}})
        seasons = [{"season_number": int(k), "name": "Season %s" % k, "episode_count": len(v),
                    "cover": "%s/images/series_%s.svg" % (base, s["id"])} for k, v in eps.items()]
        info = next(x for x in self.series_list(base) if x["series_id"] == s["id"])
        return {"seasons": seasons, "info": info, "episodes": eps}

    def epg_rows(self, sid, t0, t1, limit=None):
        ch = self.live.get(sid)
        if not ch:
            return []
        now, rows = time.time(), []
        for a, z, title, desc in programmes(ch, t0, t1)[:limit]:
            f = lambda t: datetime.fromtimestamp(t, timezone.utc).strftime("%Y-%m-%d %H:%M:%S")
            rows.append({"id": str(a), "epg_id": ch["epg"], "title": base64.b64encode(title.encode()).decode(), "lang": "en",
                         "start": f(a), "end": f(z), "description": base64.b64encode(desc.encode()).decode(),
                         "channel_id": ch["epg"], "start_timestamp": str(a), "stop_timestamp": str(z),
                         "now_playing": 1 if a <= now < z else 0,
                         "has_archive": 1 if z <= now and ch.get("archiveDays") and a >= now - ch["archiveDays"] * 86400 else 0})
        return rows

    def m3u(self, base, out_ext):
        u, p = quote(self.user), quote(self.pw)
        lines = ['#EXTM3U url-tvg="%s/xmltv.php?username=%s&password=%s"' % (base, u, p)]
        cn = {k: {c["id"]: c["name"] for c in v} for k, v in self.d["categories"].items()}
        for c in self.d["live"]:
            cu = ' catchup="xc" catchup-days="%d"' % c["archiveDays"] if c.get("archiveDays") else ""
            lines += ['#EXTINF:-1 tvg-id="%s" tvg-name="%s" tvg-logo="%s/images/live_%s.svg" group-title="%s"%s,%s' % (
                c["epg"], c["name"], base, c["id"], cn["live"][c["category"]], cu, c["name"]),
                "%s/live/%s/%s/%s.%s" % (base, u, p, c["id"], out_ext)]
        for m in self.d["movies"]:
            lines += ['#EXTINF:-1 tvg-id="" tvg-name="%s" tvg-logo="%s/images/movie_%s.svg" group-title="%s",%s' % (
                m["name"], base, m["id"], cn["vod"][m["category"]], m["name"]), "%s/movie/%s/%s/%s.%s" % (base, u, p, m["id"], m["ext"])]
        for s in self.d["series"]:
            for eid, se, num, title in episodes(s):
                nm = "%s S%02d E%02d" % (s["name"], se, num)
                lines += ['#EXTINF:-1 tvg-id="" tvg-name="%s" tvg-logo="%s/images/series_%s.svg" group-title="%s",%s' % (
                    nm, base, s["id"], cn["series"][s["category"]], nm), "%s/series/%s/%s/%s.mp4" % (base, u, p, eid)]
        return "\n".join(lines) + "\n"

    def xmltv(self, base):
        now = time.time()
        f = lambda t: datetime.fromtimestamp(t, timezone.utc).strftime("%Y%m%d%H%M%S +0000")
        x = ['<?xml version="1.0" encoding="UTF-8"?>', '<tv generator-info-name="iptv_provider_stub">']
        for c in self.d["live"]:
            x.append('  <channel id="%s"><display-name>%s</display-name><icon src="%s/images/live_%s.svg"/></channel>' % (
                escape(c["epg"]), escape(c["name"]), base, c["id"]))
        for c in self.d["live"]:
            for a, z, t, d in programmes(c, now - 86400, now + 2 * 86400):
                x.append('  <programme start="%s" stop="%s" channel="%s"><title lang="en">%s</title><desc lang="en">%s</desc></programme>' % (
                    f(a), f(z), escape(c["epg"]), escape(t), escape(d)))
        return "\n".join(x + ["</tv>"]) + "\n"

    def live_playlist(self, sid):
        """Sliding 3-segment live window over the looping test segments, sequence numbers from the clock."""
        segs = self.media["segs"]
        total = sum(d for _, d in segs)
        n, cyc_t = len(segs), time.time()
        seq = int(cyc_t // total) * n
        off, i = cyc_t % total, 0
        while i < n - 1 and off >= segs[i][1]:
            off -= segs[i][1]
            i += 1
        seq += i
        first = max(0, seq - 2)
        out = ["#EXTM3U", "#EXT-X-VERSION:3", "#EXT-X-TARGETDURATION:%d" % (int(max(d for _, d in segs)) + 1),
               "#EXT-X-MEDIA-SEQUENCE:%d" % first, "#EXT-X-DISCONTINUITY-SEQUENCE:%d" % (first // n)]
        for q in range(first, seq + 1):
            if q % n == 0 and q != first:
                out.append("#EXT-X-DISCONTINUITY")
            out += ["#EXTINF:%.3f," % segs[q % n][1], "%s_%d.ts" % (sid, q)]
        return "\n".join(out) + "\n"

    def vod_playlist(self, sid):
        segs = self.media["segs"]
        out = ["#EXTM3U", "#EXT-X-VERSION:3", "#EXT-X-PLAYLIST-TYPE:VOD",
               "#EXT-X-TARGETDURATION:%d" % (int(max(d for _, d in segs)) + 1), "#EXT-X-MEDIA-SEQUENCE:0"]
        for q, (_, d) in enumerate(segs):
            out += ["#EXTINF:%.3f," % d, "%s_%d.ts" % (sid, q)]
        return "\n".join(out + ["#EXT-X-ENDLIST"]) + "\n"


def svg(label):
    t = escape(label)
    return ('<svg xmlns="http://www.w3.org/2000/svg" width="300" height="450"><rect width="300" height="450" fill="#1d2b44"/>'
            '<text x="150" y="225" fill="#fff" font-size="20" text-anchor="middle" font-family="sans-serif">%s</text></svg>' % t).encode()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    P = None  # Provider

    def log_message(self, fmt, *a):
        sys.stderr.write("[iptv] %s %s\n" % (self.address_string(), fmt % a))

    def send(self, code, body, ctype="application/json", extra=None):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        elif isinstance(body, str):
            body = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def send_file(self, data, ctype):
        rng = re.match(r"bytes=(\d*)-(\d*)$", self.headers.get("Range", ""))
        a, z = 0, len(data) - 1
        if rng and (rng.group(1) or rng.group(2)):
            if rng.group(1):
                a = int(rng.group(1))
                z = min(z, int(rng.group(2))) if rng.group(2) else z
            else:
                a = max(0, len(data) - int(rng.group(2)))
            if a > z:
                return self.send(416, b"", ctype, {"Content-Range": "bytes */%d" % len(data)})
            return self.send(206, data[a:z + 1], ctype, {"Accept-Ranges": "bytes", "Content-Range": "bytes %d-%d/%d" % (a, z, len(data))})
        self.send(200, data, ctype, {"Accept-Ranges": "bytes"})

    def base(self):
        return "http://" + (self.headers.get("Host") or "%s:%d" % self.server.server_address[:2])

    def authed(self, u, p):
        return u == self.P.user and p == self.P.pw

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        P, url = self.P, urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        path, base = url.path, self.base()
        if path == "/player_api.php":
            if not self.authed(q.get("username"), q.get("password")):
                return self.send(401 if q.get("action") else 200, {"user_info": {"auth": 0}})
            a, cat = q.get("action", ""), q.get("category_id")
            if not a:
                now = int(time.time())
                h = urlparse(base)
                return self.send(200, {"user_info": P.user_info(), "server_info": {
                    "url": h.hostname, "port": str(h.port or 80), "https_port": "", "server_protocol": "http", "rtmp_port": "",
                    "timezone": "UTC", "timestamp_now": now,
                    "time_now": datetime.fromtimestamp(now, timezone.utc).strftime("%Y-%m-%d %H:%M:%S")}})
            now = time.time()
            res = {"get_live_categories": lambda: P.cats("live"), "get_vod_categories": lambda: P.cats("vod"),
                   "get_series_categories": lambda: P.cats("series"), "get_live_streams": lambda: P.live_streams(base, cat),
                   "get_vod_streams": lambda: P.vod_streams(base, cat), "get_series": lambda: P.series_list(base, cat),
                   "get_vod_info": lambda: P.vod_info(base, q.get("vod_id", "")),
                   "get_series_info": lambda: P.series_info(base, q.get("series_id", "")),
                   "get_short_epg": lambda: {"epg_listings": P.epg_rows(q.get("stream_id", ""), now, now + 86400, int(q.get("limit", "4") or 4))},
                   "get_simple_data_table": lambda: {"epg_listings": P.epg_rows(
                       q.get("stream_id", ""), now - max(1, P.live.get(q.get("stream_id", ""), {}).get("archiveDays", 0)) * 86400, now + 86400)},
                   }.get(a)
            return self.send(200, res()) if res else self.send(400, {"error": "unknown action " + a})
        if path == "/get.php":
            if not self.authed(q.get("username"), q.get("password")):
                return self.send(401, "", "text/plain")
            return self.send(200, P.m3u(base, "m3u8" if q.get("output") in ("hls", "m3u8") else "ts"), "audio/x-mpegurl",
                             {"Content-Disposition": 'attachment; filename="playlist.m3u"'})
        if path == "/xmltv.php":
            if not self.authed(q.get("username"), q.get("password")):
                return self.send(401, "", "text/plain")
            return self.send(200, P.xmltv(base), "application/xml")
        m = re.match(r"^/images/(live|movie|series)_(\d+)\.svg$", path)
        if m:
            src = {"live": P.live, "movie": P.movies, "series": P.series}[m.group(1)].get(m.group(2))
            return self.send(200, svg(src["name"]), "image/svg+xml") if src else self.send(404, "", "text/plain")
        m = re.match(r"^/(live|movie|series|timeshift)/([^/]+)/([^/]+)/(?:(\d+)/([^/]+)/)?([^/]+)\.(\w+)$", path)
        if not m:
            return self.send(404, {"error": "not found"})
        kind, u, p, _, _, name, ext = m.groups()
        if not self.authed(unquote(u), unquote(p)):
            return self.send(401, "", "text/plain")
        if P.expired():
            return self.send(403, "account expired", "text/plain")
        seg = re.match(r"^(\d+)_(\d+)$", name)
        sid = seg.group(1) if seg else name
        known = {"live": P.live, "timeshift": P.live, "movie": P.movies, "series": P.eps}[kind]
        if sid not in known:
            return self.send(404, "", "text/plain")
        segs = P.media["segs"]
        if seg and ext == "ts":
            return self.send(200, segs[int(seg.group(2)) % len(segs)][0], CTYPES["ts"])
        if ext == "m3u8":
            return self.send(200, P.live_playlist(sid) if kind == "live" else P.vod_playlist(sid), CTYPES["m3u8"])
        if kind != "live":
            data = P.media["files"].get(ext) or P.media["files"]["ts"]
            return self.send_file(data, CTYPES.get(ext if ext in P.media["files"] else "ts"))
        if self.command == "HEAD":
            return self.send(200, b"", CTYPES["ts"])
        # Live .ts: an endless stream of the test segments, paced to real time after the first one.
        with P.lock:
            P.active += 1
        try:
            self.send_response(200)
            self.send_header("Content-Type", CTYPES["ts"])
            self.send_header("Connection", "close")
            self.end_headers()
            self.close_connection = True
            t0, sent, i = time.time(), 0.0, 0
            while True:
                data, d = segs[i % len(segs)]
                self.wfile.write(data)
                self.wfile.flush()
                sent, i = sent + d, i + 1
                time.sleep(max(0.0, t0 + sent - d - time.time()))
        except (BrokenPipeError, ConnectionResetError):
            pass
        finally:
            with P.lock:
                P.active -= 1


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8791)
    ap.add_argument("--user", default="demo")
    ap.add_argument("--pass", dest="pw", default="demo")
    ap.add_argument("--data", default=os.path.join(HERE, "iptv_data.json"))
    ap.add_argument("--exp-days", type=float, default=30, help="account expiry from now, in days (negative = expired)")
    ap.add_argument("--max-connections", type=int, default=1)
    a = ap.parse_args()
    Handler.P = Provider(load_data(a.data), a.user, a.pw, a.exp_days, a.max_connections, make_media())
    srv = ThreadingHTTPServer((a.host, a.port), Handler)
    srv.daemon_threads = True
    print("IPTV provider stub on http://%s:%d (user %s, media: %s)" % (a.host, a.port, a.user, Handler.P.media["how"]), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
