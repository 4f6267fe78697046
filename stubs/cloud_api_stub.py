#!/usr/bin/env python3
"""Stand-in for the ZaldaRex cloud API (the {endpoint}/api/v2/... service of CloudEndpoints()), for local runs and tests.

Replaces the outside cloud service that CloudAndIptvManager and LocalApiAndProxyServer call: device pairing
(/api/v2/pair/*), account linking between devices (/api/v2/link/*), profile backup (/api/v2/sync/push|pull),
MAC playlist bootstrap and sync (/api/v2/mac/*), admin status (/api/v2/users/status-fast, heartbeat,
command-ack), server codes, turbo catalogues (.db.gz and TSV sections), cloud EPG, title enrichment and the
chart used by the home page. State is kept in memory (and in --state FILE when given). Catalogues are built
for real with sqlite3: a direct playlist's from its provider (player_api.php or M3U, plus XMLTV), a server
code's from the IPTV data file that the provider stand-in serves; anything else answers 404 so the app falls
back to its own provider sync. It grants no licence: replies carry no licence fields, and any licence or
activation call is refused (403). News articles (/api/v2/home/news-article) are the text of the <p> elements
of the page at ?url=; the intro audio (/api/v2/media/intro.mp3) is a short tone that ffmpeg encodes at start.

  python3 stubs/cloud_api_stub.py --port 8790 [--server-code DEMO=http://127.0.0.1:8791] [--state FILE]

Operator endpoints (not called by the app, used to drive it): GET /pair?code=C (portal form),
POST /api/v2/pair/submit/C (playlist payload), POST /api/v2/pair/command/C ({action, playlistId, playlist}),
GET /api/v2/admin/devices, POST /api/v2/admin/devices/DEVICEID ({isDisabled, supportUrl, delete, override}).
"""
import argparse, gzip, hashlib, html, json, os, random, re, shutil, sqlite3, string, subprocess, sys, tempfile, threading, time
import xml.etree.ElementTree as ET
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, quote
from urllib.request import urlopen, Request

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import iptv_provider_stub as iptv  # shares the catalogue file and the EPG generator

LOCK = threading.Condition()
S = {"profiles": {}, "credIndex": {}, "devices": {}, "macPlaylists": {}, "approved": {}}
PAIRS, LINKS, BUILDS, BUILD_BY_IDENT = {}, {}, {}, {}
CFG = {"codes": {}, "data": None, "state": None, "intro": None}
LINK_TTL, PAIR_TTL = 300, 900


def now_ms():
    return int(time.time() * 1000)


def save():
    if CFG["state"]:
        tmp = CFG["state"] + ".tmp"
        with open(tmp, "w") as f:
            json.dump(S, f)
        os.replace(tmp, CFG["state"])


def device(did, mac=""):
    key = did or ("mac:" + mac if mac else "")
    if not key:
        return {}
    d = S["devices"].setdefault(key, {"deviceId": did, "deviceMac": mac, "isDisabled": False, "supportUrl": "",
                                      "deletedAt": 0, "override": None, "firstSeen": now_ms()})
    if mac:
        d["deviceMac"] = mac
    return d


def link_key(raw):
    s = (raw or "").strip().upper()
    digits = "".join(c for c in s if c.isdigit())
    return "LINK-" + digits if len(digits) == 8 and not s.startswith(("ACCT-", "TVM-")) else s


def status_fields(d):
    return {"isDisabled": bool(d.get("isDisabled")), "supportUrl": d.get("supportUrl", ""), "serverTime": int(time.time())}


# ---------------------------------------------------------------- catalogues
def clean_title(name):
    t = re.sub(r"^\s*[A-Z0-9]{2,3}\s*[|:-]\s*", "", name)
    y = re.search(r"\((\d{4})\)", t)
    t = re.sub(r"\(\d{4}\)|\[[^\]]*\]|\b(4K|UHD|FHD|HD|SD|HEVC|MULTI)\b", " ", t, flags=re.I)
    return re.sub(r"\s+", " ", t).strip(" -|"), (y.group(1) if y else "")


def num(v, f=float, d=0):
    try:
        return f(v)
    except (TypeError, ValueError):
        return d


def catalog_from_xtream(lc, vc, sc, ls, vs, ss, epg):
    """Rows for the turbo schema from Xtream-shaped lists (the provider's player_api.php answers)."""
    cats, live, vod, ser, count = [], [], [], [], {}
    for i, c in enumerate(ls):
        if c.get("stream_id") in (None, "") or not c.get("name"):
            continue
        days = num(c.get("tv_archive_duration"), int) if num(c.get("tv_archive"), int) == 1 else 0
        live.append((str(c["stream_id"]), num(c.get("num"), int, i + 1), c["name"], c.get("stream_icon") or "",
                     str(c.get("category_id") or ""), c.get("epg_channel_id") or "", days, ""))
        count["LIVE|" + live[-1][4]] = count.get("LIVE|" + live[-1][4], 0) + 1
    for m in vs:
        if m.get("stream_id") in (None, "") or not m.get("name"):
            continue
        ct, yr = clean_title(m["name"])
        vod.append((str(m["stream_id"]), m["name"], ct, yr, m.get("stream_icon") or "", str(m.get("category_id") or ""),
                    m.get("container_extension") or "mp4", num(m.get("tmdb"), int), round(num(m.get("rating")) * 10),
                    num(m.get("added"), int), ""))
        count["VOD|" + vod[-1][5]] = count.get("VOD|" + vod[-1][5], 0) + 1
    for s in ss:
        if s.get("series_id") in (None, "") or not s.get("name"):
            continue
        ct, yr = clean_title(s["name"])
        ser.append((str(s["series_id"]), s["name"], ct, yr, s.get("cover") or "", str(s.get("category_id") or ""),
                    num(s.get("tmdb"), int), round(num(s.get("rating")) * 10), s.get("genre") or "", num(s.get("last_modified"), int)))
        count["SERIES|" + ser[-1][5]] = count.get("SERIES|" + ser[-1][5], 0) + 1
    for kind, lst in (("LIVE", lc), ("VOD", vc), ("SERIES", sc)):
        for i, c in enumerate(lst):
            cid = str(c.get("category_id") or "")
            cats.append((kind, cid, c.get("category_name") or "", "", i, 0, count.get(kind + "|" + cid, 0)))
    return cats, live, vod, ser, epg


def catalog_from_m3u(text, epg):
    cats, live, vod, keys, count, inf = [], [], [], set(), {}, {}
    for line in text.splitlines():
        line = line.strip()
        if line.upper().startswith("#EXTINF"):
            inf = {k: (re.search(k + r'="([^"]*)"', line) or [None, ""])[1] for k in ("group-title", "tvg-logo", "tvg-id", "catchup-days")}
            inf["name"] = line.rsplit(",", 1)[-1].strip() if "," in line else "Stream"
        elif line and not line.startswith("#"):
            g = inf.get("group-title") or "General"
            is_vod = "/movie/" in line.lower() or line.lower().endswith((".mp4", ".mkv"))
            kind = "VOD" if is_vod else "LIVE"
            if (kind, g) not in keys:
                keys.add((kind, g))
                cats.append([kind, g, g, "", len(cats), 0, 0])
            count[kind + "|" + g] = count.get(kind + "|" + g, 0) + 1
            if is_vod:
                ct, yr = clean_title(inf.get("name", ""))
                vod.append((str(len(vod) + 1), inf.get("name", ""), ct, yr, inf.get("tvg-logo", ""), g,
                            line.rsplit(".", 1)[-1] if "." in line[-5:] else "mp4", 0, 0, 0, line))
            else:
                live.append((str(len(live) + 1), len(live) + 1, inf.get("name", ""), inf.get("tvg-logo", ""), g,
                             inf.get("tvg-id", ""), num(inf.get("catchup-days"), int), line))
            inf = {}
    for c in cats:
        c[6] = count.get(c[0] + "|" + c[1], 0)
    return [tuple(c) for c in cats], live, vod, [], epg


def epg_from_xmltv(text, t0, t1):
    out = []
    for p in ET.fromstring(text).iter("programme"):
        try:
            a = int(datetime.strptime(p.get("start"), "%Y%m%d%H%M%S %z").timestamp())
            z = int(datetime.strptime(p.get("stop"), "%Y%m%d%H%M%S %z").timestamp())
        except (TypeError, ValueError):
            continue
        if z > t0 and a < t1:
            out.append((p.get("channel") or "", a, z, p.findtext("title") or "", p.findtext("desc") or ""))
    return out


def build_db(cat):
    """The turbo catalogue file (schema of WinSqliteTurboManager.BuildLocalSqliteCatalog), gzip-compressed."""
    cats, live, vod, ser, epg = cat
    fd, path = tempfile.mkstemp(suffix=".db")
    os.close(fd)
    try:
        db = sqlite3.connect(path)
        db.executescript("""
            CREATE TABLE meta (k TEXT PRIMARY KEY, v TEXT);
            CREATE TABLE url_dict (id INTEGER PRIMARY KEY, prefix TEXT);
            CREATE TABLE categories (kind TEXT, categoryId TEXT, name TEXT, prefix TEXT, sortOrder INTEGER, isAdult INTEGER, itemCount INTEGER);
            CREATE TABLE live_channels (streamId TEXT, num INTEGER, name TEXT, logo TEXT, categoryId TEXT, epgId TEXT, catchupDays INTEGER, relPath TEXT);
            CREATE TABLE live_catchup_meta (streamId TEXT PRIMARY KEY, catchupSource TEXT);
            CREATE TABLE vod_movies (streamId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, ext TEXT, tmdbId INTEGER, rating10 INTEGER, addedAt INTEGER, relPath TEXT);
            CREATE TABLE tv_series (seriesId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, tmdbId INTEGER, rating10 INTEGER, genres TEXT, lastModified INTEGER);
            CREATE TABLE epg_programs (channelEpgId TEXT, startEpochSec INTEGER, endEpochSec INTEGER, title TEXT, description TEXT);""")
        db.executemany("INSERT INTO meta VALUES (?,?)", [("schema_version", "3"), ("built_at", str(int(time.time()))), ("epg_count", str(len(epg)))])
        for table, rows in (("categories", cats), ("live_channels", live), ("vod_movies", vod), ("tv_series", ser), ("epg_programs", epg)):
            if rows:
                db.executemany("INSERT INTO %s VALUES (%s)" % (table, ",".join("?" * len(rows[0]))), rows)
        db.executescript("""
            CREATE INDEX idx_live_cat ON live_channels(categoryId);
            CREATE INDEX idx_vod_cat ON vod_movies(categoryId);
            CREATE INDEX idx_vod_clean ON vod_movies(cleanTitle COLLATE NOCASE);
            CREATE INDEX idx_ser_cat ON tv_series(categoryId);
            CREATE INDEX idx_ser_clean ON tv_series(cleanTitle COLLATE NOCASE);
            CREATE INDEX idx_epg_ch ON epg_programs(channelEpgId, endEpochSec);""")
        db.commit()
        db.close()
        return gzip.compress(open(path, "rb").read())
    finally:
        os.remove(path)


def data_catalog(host):
    """Catalogue of a server code: the IPTV data file, shaped as the provider at `host` lists it."""
    p, t = iptv.Provider(CFG["data"]), time.time()
    epg = [(c["epg"], a, z, ti, de) for c in CFG["data"]["live"] for a, z, ti, de in iptv.programmes(c, t - 86400, t + 2 * 86400)]
    return catalog_from_xtream(p.cats("live"), p.cats("vod"), p.cats("series"), p.live_streams(host), p.vod_streams(host),
                               p.series_list(host), epg)


def code_build(code):
    code = code.upper()
    if code not in CFG["codes"] or not CFG["data"]:
        return None
    with LOCK:
        b = BUILDS.get("SC_" + code)
    if not b or time.time() - b["builtAt"] > 3600:
        gz = build_db(data_catalog(CFG["codes"][code]))
        b = {"gz": gz, "builtAt": int(time.time()), "hash": hashlib.sha256(gz).hexdigest()[:16]}
        with LOCK:
            BUILDS["SC_" + code] = b
    return b


def fetch(url, timeout=20):
    with urlopen(Request(url, headers={"User-Agent": "cloud_api_stub"}), timeout=timeout) as r:
        return r.read().decode("utf-8", "replace")


def ident_of(b):
    return "|".join([(b.get("playlistType") or "xtream").lower(), (b.get("serverUrl") or "").rstrip("/").lower(),
                     b.get("username") or "", b.get("password") or "", (b.get("m3uUrl") or "").strip()])


def direct_build(b):
    """Compiles a direct (non server-code) playlist from its own provider, the work the cloud turbo compiler does."""
    t, typ = time.time(), (b.get("playlistType") or "xtream").lower()
    epg = []
    if b.get("epgUrl"):
        try:
            epg = epg_from_xmltv(fetch(b["epgUrl"]), t - 2 * 86400, t + 3 * 86400)
        except Exception:
            pass
    if typ == "m3u" and b.get("m3uUrl"):
        cat = catalog_from_m3u(fetch(b["m3uUrl"]), epg)
    elif typ == "xtream" and b.get("serverUrl") and b.get("username"):
        api = "%s/player_api.php?username=%s&password=%s&action=" % (b["serverUrl"].rstrip("/"), quote(b["username"]), quote(b.get("password") or ""))
        got = [json.loads(fetch(api + a)) for a in ("get_live_categories", "get_vod_categories", "get_series_categories",
                                                    "get_live_streams", "get_vod_streams", "get_series")]
        got = [g if isinstance(g, list) else [] for g in got]
        cat = catalog_from_xtream(*got, epg)
    else:
        return None
    gz = build_db(cat)
    ident = ident_of(b)
    key = "CUST_" + hashlib.sha256(ident.encode()).hexdigest()[:16].upper()
    rec = {"gz": gz, "builtAt": int(t), "hash": hashlib.sha256(json.dumps(cat, default=str).encode()).hexdigest()[:16], "customKey": key}
    with LOCK:
        BUILDS[key], BUILD_BY_IDENT[ident] = rec, key
    return rec


def custom_turbo(rec):
    return {"isCustomized": True, "customKey": rec["customKey"], "builtAt": rec["builtAt"], "hash": rec["hash"]}


def tsv(code, section):
    b = code.upper()
    if b not in CFG["codes"] or not CFG["data"]:
        return None
    cats, live, vod, ser, epg = data_catalog(CFG["codes"][b])
    row = lambda *c: "\t".join(str(x).replace("\t", " ").replace("\n", " ") for x in c)
    if section == "boot":
        lines = [row("C", *c) for c in cats] + [row("L", *l[:7], "", "") for l in live]
    elif section == "vod":
        lines = [row("V", v[0], v[1], v[2], v[3], v[4], v[5], v[8] / 10, v[9], v[6], v[7], "", "") for v in vod]
    elif section == "series":
        lines = [row("S", s[0], s[1], s[2], s[3], s[4], s[5], s[7] / 10, s[9], s[6], s[8]) for s in ser]
    elif section == "epg":
        lines = [row("E", *e) for e in epg]
    else:
        return None
    return ("\n".join(lines) + "\n").encode()


# ---------------------------------------------------------------- data-file lookups (EPG, enrichment, chart)
def find_channel(body):
    if not CFG["data"]:
        return None
    eid, nm = (body.get("epgId") or "").strip().lower(), (body.get("channelName") or "").strip().lower()
    for c in CFG["data"]["live"]:
        if (eid and c["epg"].lower() == eid) or c["name"].lower() == nm:
            return c


def enrich(q):
    if not CFG["data"]:
        return None
    kind = "series" if q.get("media_type") == "tv" else "movies"
    tid, title, year = num(q.get("tmdb_id"), int), clean_title(q.get("title", ""))[0].lower(), q.get("year", "")
    for it in CFG["data"][kind]:
        ct, yr = clean_title(it["name"])
        if (tid and it.get("tmdb") == tid) or (title and ct.lower() == title and (not year or year == (it.get("year") or yr))):
            return {"tmdbId": it.get("tmdb"), "id": it.get("tmdb"), "title": ct, "year": it.get("year") or yr,
                    "overview": it.get("plot", ""), "genres": it.get("genre", ""), "rating": it.get("rating", 0),
                    "cast": [x.strip() for x in it.get("cast", "").split(",") if x.strip()], "director": it.get("director", ""),
                    "runtime": it.get("durationSecs", 0) // 60}


def chart():
    if not CFG["data"]:
        return None
    out = {}
    for key, kind in (("movies", "movies"), ("shows", "series")):
        seen, rows = set(), []
        for it in sorted(CFG["data"][kind], key=lambda x: -x.get("rating", 0)):
            ct, yr = clean_title(it["name"])
            if ct.lower() not in seen:
                seen.add(ct.lower())
                rows.append({"title": ct, "originalTitle": ct, "year": it.get("year") or yr, "imdbRating": it.get("rating", 0)})
        out[key] = rows[:10]
    return out


def paragraphs(page):
    """Text of each <p> element of an HTML page, tags dropped and white space folded."""
    out = [" ".join(html.unescape(re.sub(r"<[^>]+>", "", p)).split()) for p in re.findall(r"<p\b[^>]*>(.*?)</p>", page, re.S | re.I)]
    return [p for p in out if p]


def make_intro():
    """A 3-second 440 Hz tone as MP3 (about 24 KB), or None without ffmpeg."""
    if not shutil.which("ffmpeg"):
        return None
    r = subprocess.run(["ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=3", "-c:a", "libmp3lame",
                        "-b:a", "64k", "-f", "mp3", "pipe:1"], capture_output=True)
    return r.stdout if r.returncode == 0 and r.stdout else None


# ---------------------------------------------------------------- HTTP
PORTAL = """<!doctype html><meta charset="utf-8"><title>Pair device %(code)s</title>
<h3>Pair device %(code)s</h3><form id=f>Name <input name=name><br>Server URL <input name=serverUrl><br>
Username <input name=username><br>Password <input name=password><br>M3U URL <input name=m3uUrl><br>
EPG URL <input name=epgUrl><br>MAC address <input name=macAddress><br>Server code <input name=serverCode><br>
<button>Send to device</button></form><p id=r></p><script>
f.onsubmit=async e=>{e.preventDefault();const b=Object.fromEntries(new FormData(f));
const r=await fetch('/api/v2/pair/submit/%(code)s',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b)});
document.getElementById('r').textContent=r.ok?'Sent.':'Failed: '+r.status};</script>"""


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        sys.stderr.write("[cloud] %s\n" % (fmt % a))

    send = iptv.Handler.send  # the provider stand-in's JSON/bytes reply writer

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            b = json.loads(self.rfile.read(n) or b"{}")
            return b if isinstance(b, dict) else {}
        except ValueError:
            return {}

    def do_HEAD(self):
        self.route("GET")

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlparse(self.path)
        self.q = {k: v[0] for k, v in parse_qs(url.query).items()}
        p = url.path.rstrip("/") or "/"
        if re.search(r"licen[cs]e|activat", p, re.I):
            return self.send(403, {"ok": False, "detail": "Licence activation is refused by this stand-in."})
        b = self.body() if method == "POST" else {}
        for pat, m, fn in ROUTES:
            mt = re.fullmatch(pat, p)
            if mt and m == method:
                try:
                    return fn(self, b, *mt.groups())
                except Exception as e:
                    return self.send(500, {"detail": "%s: %s" % (type(e).__name__, e)})
        self.send(404, {"detail": "not found"})

    def base(self):
        return "http://" + (self.headers.get("Host") or "127.0.0.1")

    # -------- pairing
    def pair_create(self, b):
        with LOCK:
            code = "".join(random.choice(string.ascii_uppercase + string.digits) for _ in range(6))
            PAIRS[code] = {"code": code, "status": "pending", "challengeNumbers": [], "commands": [], "payload": None,
                           "deviceId": b.get("deviceId", ""), "deviceMac": b.get("deviceMac", ""), "deviceName": b.get("deviceName", ""),
                           "playlists": b.get("playlists") or [], "created": time.time(), "seq": 0}
        self.send(200, {"session": {"code": code, "status": "pending", "pairUrl": self.base() + "/pair?code=" + code, "expiresInSec": PAIR_TTL}})

    def _pair(self, code):
        s = PAIRS.get(code.upper())
        return s if s and time.time() - s["created"] < PAIR_TTL else None

    def pair_poll(self, b, code):
        wait, seen = min(num(self.q.get("wait"), float, 0), 10), self.q.get("seen", "")
        end = time.time() + wait
        with LOCK:
            while True:
                s = self._pair(code)
                if not s:
                    return self.send(404, {"detail": "pairing session not found or expired"})
                sig = s["status"] + "|" + ",".join(s["challengeNumbers"])
                if sig != seen or s["commands"] or time.time() >= end:
                    break
                LOCK.wait(max(0.05, end - time.time()))
            d = {k: s[k] for k in ("code", "status", "challengeNumbers", "commands")}
            if s["payload"] is not None:
                d["payload"] = s["payload"]
        self.send(200, {"data": d})

    def pair_device_sync(self, b):
        with LOCK:
            s = self._pair(b.get("code", ""))
            if not s:
                return self.send(404, {"detail": "pairing session not found"})
            acked = set(b.get("ackedCommandIds") or [])
            s["commands"] = [c for c in s["commands"] if c["id"] not in acked]
            s["playlists"] = b.get("playlists") or []
            LOCK.notify_all()
        self.send(200, {"ok": True})

    def pair_portal(self, b):
        with LOCK:
            s = self._pair(self.q.get("code", ""))
            if not s:
                return self.send(404, "Unknown or expired pairing code.", "text/plain")
            if s["status"] == "pending":
                s["status"] = "opened"
                LOCK.notify_all()
        self.send(200, PORTAL % {"code": s["code"]}, "text/html; charset=utf-8")

    def pair_submit(self, b, code):
        with LOCK:
            s = self._pair(code)
            if not s:
                return self.send(404, {"detail": "pairing session not found"})
            s["payload"], s["status"] = b, "submitted"
            LOCK.notify_all()
        self.send(200, {"ok": True, "status": "submitted"})

    def pair_command(self, b, code):
        with LOCK:
            s = self._pair(code)
            if not s:
                return self.send(404, {"detail": "pairing session not found"})
            s["seq"] += 1
            cmd = dict(b, id="%s-%d" % (s["code"], s["seq"]))
            s["commands"].append(cmd)
            LOCK.notify_all()
        self.send(200, {"ok": True, "command": cmd})

    # -------- profile backup
    def sync_push(self, b):
        key = self.q.get("syncKey") or b.get("syncKey", "")
        if not key or key != (self.headers.get("X-Sync-Key") or key) or key != (b.get("syncKey") or key) or not isinstance(b.get("data"), dict):
            return self.send(400, {"detail": "syncKey and data are required and must agree"})
        with LOCK:
            old = S["profiles"].get(key)
            upd = num(b["data"].get("updatedAt"), int) or now_ms()
            if old and old["updatedAt"] > upd:
                return self.send(409, {"detail": "a newer backup is stored", "updatedAt": old["updatedAt"]})
            S["profiles"][key] = {"data": b["data"], "updatedAt": upd, "deviceId": b.get("deviceId", ""), "deviceMac": b.get("deviceMac", "")}
            if b.get("credKey"):
                S["credIndex"][b["credKey"]] = key
            save()
        self.send(200, {"ok": True, "syncKey": key, "updatedAt": upd})

    def sync_pull(self, b, key):
        key = link_key(key) if key.upper().startswith("LINK-") else key
        with LOCK:
            rec = S["profiles"].get(key) or S["profiles"].get(S["credIndex"].get(self.q.get("credKey", ""), ""))
        if not rec:
            return self.send(404, {"detail": "no backup for this key"})
        self.send(200, {"ok": True, "syncKey": key, "updatedAt": rec["updatedAt"], "data": rec["data"]})

    # -------- device / MAC / admin status
    def mac_bootstrap(self, b):
        with LOCK:
            d = device(self.q.get("deviceId", ""), self.q.get("mac", ""))
            d.update(deviceName=self.q.get("deviceName", ""), appVersion=self.q.get("appVersion", ""), lastSeen=now_ms())
            mp = S["macPlaylists"].get(self.q.get("mac", "")) or {}
            save()
            out = dict(status_fields(d), shouldAutoLoad=bool(mp.get("playlists")), playlists=mp.get("playlists", []),
                       playlistsUpdatedAt=mp.get("updatedAt", 0), overrideVersion=0)
        self.send(200, out)

    def mac_playlists(self, b, op):
        pls = b.get("remainingPlaylists" if op == "delete" else "playlists") or []
        mac = b.get("deviceMac", "")
        if not mac:
            return self.send(400, {"detail": "deviceMac required"})
        with LOCK:
            if pls or op == "delete" or b.get("explicitEmpty"):
                S["macPlaylists"][mac] = {"playlists": pls, "updatedAt": now_ms(), "deviceId": b.get("deviceId", "")}
                device(b.get("deviceId", ""), mac)["playlists"] = pls
                save()
        self.send(200, {"ok": True, "count": len(pls)})

    def pending_links(self, did):
        t = time.time()
        return [{"requestId": r["requestId"], "code": r["code"], "targetDeviceName": r["targetDeviceName"], "targetMac": r["targetMac"],
                 "createdAt": int(r["created"]), "expiresInSec": int(LINK_TTL - (t - r["created"]))}
                for r in LINKS.values() if r["sourceDeviceId"] == did and r["status"] == "pending" and t - r["created"] < LINK_TTL]

    def status_fast(self, b):
        with LOCK:
            did = self.q.get("deviceId", "")
            d = device(did, self.q.get("mac", "")) if did else next((x for x in S["devices"].values() if x.get("syncKey") == self.q.get("key")), {})
            ov = d.get("override") or {}
            out = dict(status_fields(d), status="deleted" if d.get("deletedAt") else "active", deletedAt=d.get("deletedAt", 0),
                       pendingLinkRequests=self.pending_links(d.get("deviceId", "")),
                       hasPendingOverride=bool(ov) and ov["overrideVersion"] > num(self.q.get("ovVer"), int))
        self.send(200, out)

    def heartbeat(self, b):
        with LOCK:
            d = device(b.get("deviceId", ""), b.get("deviceMac", ""))
            if not d:
                return self.send(400, {"detail": "deviceId or deviceMac required"})
            for k in ("syncKey", "linkKey", "linkCode", "deviceName", "appVersion", "username", "playlistName", "playlistType", "serverCode", "serverUrl"):
                d[k] = b.get(k, "")
            d["playlists"], d["lastSeen"] = b.get("devicePlaylists") or [], now_ms()
            out, ov = status_fields(d), d.get("override")
            if d.get("deletedAt"):
                out.update(status="deleted", deletedAt=d["deletedAt"])
            elif ov and ov["overrideVersion"] > num(b.get("lastAppliedOverrideVersion"), int):
                out.update(status="override", override=ov, overrideVersion=ov["overrideVersion"])
            else:
                out["status"] = "active"
            save()
        self.send(200, out)

    def command_ack(self, b):
        with LOCK:
            d = device(b.get("deviceId", ""), b.get("deviceMac", ""))
            if b.get("ackType") == "deleted" and num(b.get("deletedAt"), int) >= d.get("deletedAt", 0):
                d["deletedAt"] = 0
            elif d.get("override") and num(b.get("overrideVersion"), int) >= d["override"]["overrideVersion"]:
                d["override"] = None
            save()
        self.send(200, {"ok": True})

    def admin_list(self, b):
        with LOCK:
            self.send(200, {"devices": list(S["devices"].values())})

    def admin_set(self, b, did):
        with LOCK:
            d = S["devices"].get(did)
            if not d:
                return self.send(404, {"detail": "unknown device"})
            if "isDisabled" in b:
                d["isDisabled"] = bool(b["isDisabled"])
            if "supportUrl" in b:
                d["supportUrl"] = b["supportUrl"]
            if b.get("delete"):
                d["deletedAt"] = now_ms()
            if isinstance(b.get("override"), dict):
                t = now_ms()
                d["override"] = dict(b["override"], overrideVersion=t, overrideUpdatedAt=t)
            save()
            self.send(200, {"ok": True, "device": d})

    # -------- linking
    def link_request(self, b):
        key = link_key(b.get("linkKey", ""))
        with LOCK:
            srcs = sorted((d for d in S["devices"].values() if d.get("linkKey") == key and d.get("deviceId") != b.get("targetDeviceId")),
                          key=lambda d: -d.get("lastSeen", 0))
            if not srcs:
                return self.send(404, {"detail": "Link Key not found."})
            src = srcs[0]
            if b.get("targetDeviceId") and b["targetDeviceId"] in S["approved"].get(key, []):
                return self.send(200, {"ok": True, "verified": True, "playlists": src.get("playlists", []), "sourceDeviceName": src.get("deviceName", "")})
            rid = "LR-%d-%04d" % (now_ms(), random.randrange(10000))
            LINKS[rid] = {"requestId": rid, "linkKey": key, "sourceDeviceId": src["deviceId"], "code": "%04d" % random.randrange(10000),
                          "targetDeviceId": b.get("targetDeviceId", ""), "targetMac": b.get("targetMac", ""),
                          "targetDeviceName": b.get("targetDeviceName", ""), "created": time.time(), "status": "pending", "tries": 0}
        self.send(200, {"ok": True, "verified": False, "requestId": rid, "sourceDeviceName": src.get("deviceName", ""), "expiresInSec": LINK_TTL,
                        "message": "Enter the 4-digit code shown on %s." % (src.get("deviceName") or "the source device")})

    def link_verify(self, b):
        with LOCK:
            r = LINKS.get(b.get("requestId", ""))
            if not r or time.time() - r["created"] >= LINK_TTL or r["status"] == "expired":
                return self.send(404, {"detail": "Link request not found or expired."})
            if r["status"] == "declined":
                return self.send(403, {"detail": "The request was declined on the source device."})
            if r["targetDeviceId"] and b.get("targetDeviceId") != r["targetDeviceId"]:
                return self.send(403, {"detail": "This request belongs to another device."})
            if b.get("code") != r["code"]:
                r["tries"] += 1
                if r["tries"] >= 5:
                    r["status"] = "expired"
                return self.send(400, {"detail": "Incorrect 4-digit code."})
            r["status"] = "verified"
            S["approved"].setdefault(r["linkKey"], []).append(r["targetDeviceId"])
            src = S["devices"].get(r["sourceDeviceId"], {})
            save()
            out = {"ok": True, "verified": True, "playlists": src.get("playlists", []), "sourceDeviceName": src.get("deviceName", "")}
        self.send(200, out)

    def link_decline(self, b):
        with LOCK:
            r = LINKS.get(b.get("requestId", ""))
            if not r or r["sourceDeviceId"] != b.get("deviceId"):
                return self.send(404, {"detail": "Link request not found."})
            r["status"] = "declined"
        self.send(200, {"ok": True})

    # -------- catalogues
    def server_codes(self, b):
        self.send(200, {"serverCodes": [{"code": c, "label": c, "hosts": [h], "primaryHost": h, "updatedAt": int(time.time()) // 3600 * 3600}
                                        for c, h in CFG["codes"].items()]})

    def db_file(self, b, name):
        m = re.fullmatch(r"(?:sc_)?(.+?)(?:_turbo\.db\.gz)?", name)
        key = m.group(1).upper()
        rec = BUILDS.get(key) if key.startswith("CUST_") else code_build(key)
        if not rec:
            return self.send(404, {"detail": "no catalogue for " + key})
        self.send(200, rec["gz"], "application/gzip")

    def direct_trim(self, b):
        try:
            rec = direct_build(b)
        except Exception as e:
            return self.send(502, {"detail": "provider fetch failed: %s" % e})
        if not rec:
            return self.send(422, {"detail": "this playlist type cannot be compiled here"})
        self.send(200, {"ok": True, "customTurbo": custom_turbo(rec)})

    def turbo_profile(self, b):
        with LOCK:
            key = BUILD_BY_IDENT.get(ident_of(b))
            rec = BUILDS.get(key) if key else None
        self.send(200, {"status": "custom", "customTurbo": custom_turbo(rec)} if rec else {"status": "standard", "builtAt": int(time.time())})

    def turbo_fast(self, b, code):
        data = tsv(code, self.q.get("section", ""))
        self.send(200, data, "text/tab-separated-values") if data else self.send(404, {"detail": "no export"})

    # -------- EPG, enrichment, home chart
    def epg_resolve(self, b):
        ch, t = find_channel(b), time.time()
        progs = [{"start": a, "end": z, "title": ti, "desc": de} for a, z, ti, de in
                 iptv.programmes(ch, t - num(b.get("pastHours"), float, 2) * 3600, t + num(b.get("futureHours"), float, 24) * 3600)] if ch else []
        self.send(200, {"matched": bool(ch), "epgId": ch["epg"] if ch else "", "programs": progs})

    def tmdb_enrich(self, b):
        r = enrich(self.q)
        self.send(200, r) if r else self.send(404, {"detail": "no match"})

    def imdb_top(self, b):
        r = chart()
        self.send(200, r) if r else self.send(404, {"detail": "no chart data"})

    def news_article(self, b):
        try:
            page = fetch(self.q.get("url", ""), 10)
        except Exception as e:
            return self.send(502, {"detail": "article fetch failed: %s" % e})
        self.send(200, {"status": "ok", "paragraphs": paragraphs(page)})

    def intro_audio(self, b):
        self.send(200, CFG["intro"], "audio/mpeg") if CFG["intro"] else self.send(404, {"detail": "no intro audio (ffmpeg missing)"})


ROUTES = [
    (r"/api/v2/pair/create", "POST", Handler.pair_create),
    (r"/api/v2/pair/poll/([^/]+)", "GET", Handler.pair_poll),
    (r"/api/v2/pair/device-sync", "POST", Handler.pair_device_sync),
    (r"/pair", "GET", Handler.pair_portal),
    (r"/api/v2/pair/submit/([^/]+)", "POST", Handler.pair_submit),
    (r"/api/v2/pair/command/([^/]+)", "POST", Handler.pair_command),
    (r"/api/v2/sync/push", "POST", Handler.sync_push),
    (r"/api/v2/sync/pull/([^/]+)", "GET", Handler.sync_pull),
    (r"/api/v2/mac/bootstrap", "GET", Handler.mac_bootstrap),
    (r"/api/v2/mac/playlists/(sync|delete)", "POST", Handler.mac_playlists),
    (r"/api/v2/users/status-fast", "GET", Handler.status_fast),
    (r"/api/v2/users/heartbeat", "POST", Handler.heartbeat),
    (r"/api/v2/users/command-ack", "POST", Handler.command_ack),
    (r"/api/v2/admin/devices", "GET", Handler.admin_list),
    (r"/api/v2/admin/devices/([^/]+)", "POST", Handler.admin_set),
    (r"/api/v2/link/request", "POST", Handler.link_request),
    (r"/api/v2/link/verify", "POST", Handler.link_verify),
    (r"/api/v2/link/decline", "POST", Handler.link_decline),
    (r"/api/v2/server-codes/catalog", "GET", Handler.server_codes),
    (r"/download/turbo/([^/]+_turbo\.db\.gz)", "GET", Handler.db_file),
    (r"/api/v2/turbo/(?:db|user-db)/([^/]+)", "GET", Handler.db_file),
    (r"/api/v2/turbo/direct-trim", "POST", Handler.direct_trim),
    (r"/api/v2/users/turbo-profile/sync", "POST", Handler.turbo_profile),
    (r"/api/v2/turbo/fast/([^/]+)", "GET", Handler.turbo_fast),
    (r"/api/v2/epg/resolve-channel", "POST", Handler.epg_resolve),
    (r"/api/v2/tmdb/enrich", "GET", Handler.tmdb_enrich),
    (r"/api/v2/home/imdb-top", "GET", Handler.imdb_top),
    (r"/api/v2/home/news-article", "GET", Handler.news_article),
    (r"/api/v2/media/intro\.mp3", "GET", Handler.intro_audio),
]


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8790)
    ap.add_argument("--server-code", action="append", default=[], metavar="CODE=URL", help="a provider server code and its host")
    ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "iptv_data.json"),
                    help="IPTV data file behind the server codes, cloud EPG and enrichment ('' for none)")
    ap.add_argument("--state", default="", help="JSON file keeping the state between runs")
    a = ap.parse_args()
    CFG["codes"] = {c.split("=", 1)[0].strip().upper(): c.split("=", 1)[1].strip().rstrip("/") for c in a.server_code if "=" in c}
    CFG["data"] = iptv.load_data(a.data) if a.data else None
    CFG["state"] = a.state or None
    if a.state and os.path.exists(a.state):
        S.update(json.load(open(a.state)))
    srv = ThreadingHTTPServer((a.host, a.port), Handler)
    srv.daemon_threads = True
    CFG["intro"] = make_intro()  # once the port is bound, so early callers wait in its backlog
    print("Cloud API stub on http://%s:%d (server codes: %s)" % (a.host, a.port, ", ".join(CFG["codes"]) or "none"), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
