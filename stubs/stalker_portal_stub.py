#!/usr/bin/env python3
"""Stand-in for an IPTV provider's set-top-box ("MAG"/Ministra-style) Stalker portal.

Replaces the provider's portal server that src/StalkerPortalClient.cs talks to. It answers
GET .../portal.php and .../server/load.php with {"js": ...} JSON from stubs/stalker_data.json:
  type=stb&action=handshake            token for a MAC listed in "macs" (cookie mac=...), else 403
  type=stb&action=get_profile          profile with "blocked"
  type=account_info&action=get_main_info  end_date of the MAC's account
  type=itv&action=get_genres | get_all_channels | get_epg_info&period=H | create_link&cmd=
  type=vod&action=get_categories | get_ordered_list&category=&p= | create_link&cmd=&series=
  type=series&action=get_categories | get_ordered_list (&movie_id= lists seasons)
  type=tv_archive&action=create_link&cmd=&ch_id=&start=&duration=
Every call but the handshake needs "Authorization: Bearer <token>" from a handshake of the same MAC.
Lists are paged by "page_size"; create_link builds the stream URL from cmd and the "urls"
templates on the stream base (data "stream_base", or --stream-base, e.g. the IPTV stand-in).
Start: python3 stubs/stalker_portal_stub.py --port 8792 [--data FILE] [--stream-base URL]
"""
import argparse, json, os, re, secrets, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, unquote

DATA = {}
TOKENS = {}  # token -> MAC


def js(h, payload, code=200):
    body = json.dumps({"js": payload}).encode()
    h.send_response(code)
    h.send_header("Content-Type", "application/json")
    h.send_header("Content-Length", str(len(body)))
    h.end_headers()
    h.wfile.write(body)


def fail(h, code, text):
    body = text.encode()
    h.send_response(code)
    h.send_header("Content-Length", str(len(body)))
    h.end_headers()
    h.wfile.write(body)


def norm_mac(s):
    hexd = re.sub("[^0-9A-Fa-f]", "", s or "").upper()
    return ":".join(hexd[i:i + 2] for i in range(0, 12, 2)) if len(hexd) == 12 else ""


def page(h, q, items):
    size = int(DATA.get("page_size", 14))
    p = max(1, int((q.get("p") or ["1"])[0] or 1))
    js(h, {"total_items": len(items), "max_page_items": size, "cur_page": p, "selected_item": 0,
           "data": items[(p - 1) * size:p * size]})


def url(kind, **kw):
    return DATA["urls"][kind].format(base=DATA["stream_base"].rstrip("/"), **kw)


def channel_by_cmd(cmd):
    m = re.search(r"http://localhost/ch/(\w+)", cmd or "")
    return next((c for c in DATA["channels"] if m and c["id"] == m.group(1)), None)


def channel_json(c):
    return {"id": c["id"], "name": c["name"], "number": str(c["number"]), "tv_genre_id": c["genre"],
            "xmltv_id": c["xmltv_id"], "logo": "/stalker_portal/misc/logos/320/%s.png" % c["id"],
            "cmd": "ffrt http://localhost/ch/%s" % c["id"], "tv_archive": 1 if c["archive_hours"] else 0,
            "tv_archive_duration": c["archive_hours"]}


def item_json(o, cmd, extra=None):
    d = {"id": o["id"], "name": o["name"], "category_id": o["category"], "year": o["year"],
         "rating_imdb": o["rating"], "genres_str": o["genres"], "added": o["added"], "cmd": cmd,
         "screenshot_uri": "/stalker_portal/screenshots/%s.jpg" % o["id"]}
    d.update(extra or {})
    return d


def ordered(q, items):
    cat = (q.get("category") or ["*"])[0]
    items = [o for o in items if cat in ("*", "") or o["category"] == cat]
    if (q.get("sortby") or [""])[0] == "added":
        items = sorted(items, key=lambda o: o["added"], reverse=True)
    return items


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        u = urlparse(self.path)
        if not (u.path.endswith("/portal.php") or u.path.endswith("/load.php")):
            return fail(self, 404, "Not found")
        q = parse_qs(u.query, keep_blank_values=True)
        arg = lambda k: (q.get(k) or [""])[0]
        t, a = arg("type"), arg("action")
        cookies = dict(p.strip().split("=", 1) for p in self.headers.get("Cookie", "").split(";") if "=" in p)
        mac = norm_mac(unquote(cookies.get("mac", "")))
        if (t, a) == ("stb", "handshake"):
            if mac not in DATA["macs"]:
                return fail(self, 403, "Unknown device MAC")
            tok = secrets.token_hex(16).upper()
            TOKENS[tok] = mac
            return js(self, {"token": tok, "random": secrets.token_hex(20)})
        auth = self.headers.get("Authorization", "")
        tok = auth[7:] if auth.startswith("Bearer ") else ""
        if not mac or TOKENS.get(tok) != mac:
            return fail(self, 401, "Authorization failed.")
        acct = DATA["macs"][mac]
        if (t, a) == ("stb", "get_profile"):
            return js(self, {"id": list(DATA["macs"]).index(mac) + 1, "mac": mac, "status": 0,
                             "blocked": "1" if acct.get("blocked") else "0", "stb_type": arg("stb_type")})
        if (t, a) == ("account_info", "get_main_info"):
            return js(self, {"mac": mac, "phone": "", "end_date": acct["end_date"]})
        if a == "get_genres" or a == "get_categories":
            cats = DATA["genres" if t == "itv" else "vod_categories" if t == "vod" else "series_categories"]
            return js(self, [{"id": "*", "title": "All", "censored": 0}] + [dict(c, censored=0) for c in cats])
        if (t, a) == ("itv", "get_all_channels"):
            chans = [channel_json(c) for c in DATA["channels"]]
            return js(self, {"total_items": len(chans), "max_page_items": len(chans), "data": chans})
        if (t, a) == ("itv", "get_epg_info"):
            hours, now = max(1, int(arg("period") or 3)), int(time.time())
            first = now - now % 3600 - 3600
            data = {c["id"]: [{"name": c["epg"][(first // 3600 + i) % len(c["epg"])], "descr": c["name"] + " programme",
                               "start_timestamp": first + i * 3600, "stop_timestamp": first + (i + 1) * 3600}
                              for i in range(hours + 1)] for c in DATA["channels"]}
            return js(self, {"data": data})
        if (t, a) == ("vod", "get_ordered_list"):
            return page(self, q, [item_json(o, "/media/file_%s.mpg" % o["id"]) for o in ordered(q, DATA["movies"])])
        if (t, a) == ("series", "get_ordered_list"):
            sid = arg("movie_id")
            if sid:
                s = next((o for o in DATA["series"] if o["id"] == sid), None)
                if s is None:
                    return page(self, q, [])
                return page(self, q, [{"id": "%s:%s" % (sid, n), "name": "Season %s" % n, "is_season": True,
                                       "series": list(range(1, cnt + 1)), "cmd": "/media/series_%s_%s.mpg" % (sid, n),
                                       "description": "%s, season %s" % (s["name"], n),
                                       "screenshot_uri": "/stalker_portal/screenshots/%s_%s.jpg" % (sid, n)}
                                      for n, cnt in sorted(s["seasons"].items(), key=lambda kv: int(kv[0]))])
            return page(self, q, [item_json(o, "/media/series_%s.mpg" % o["id"]) for o in ordered(q, DATA["series"])])
        if a == "create_link" and t == "itv":
            c = channel_by_cmd(arg("cmd"))
            link = url("live", id=c["id"]) + "?play_token=" + secrets.token_hex(8) if c else ""
            return js(self, {"id": c["id"] if c else "", "cmd": ("ffrt " + link) if link else "", "error": "" if c else "nothing_to_play"})
        if a == "create_link" and t == "vod":
            cmd, ep = arg("cmd"), arg("series")
            m, link = re.fullmatch(r"/media/file_(\w+)\.mpg", cmd), ""
            if m and any(o["id"] == m.group(1) for o in DATA["movies"]):
                link = url("movie", id=m.group(1))
            m = re.fullmatch(r"/media/series_(\w+)_(\d+)\.mpg", cmd)
            s = next((o for o in DATA["series"] if m and o["id"] == m.group(1)), None)
            if s and ep.isdigit() and 1 <= int(ep) <= s["seasons"].get(m.group(2), 0):
                link = url("episode", id="%s_%s_%s" % (s["id"], m.group(2), ep))
            return js(self, {"cmd": ("ffmpeg " + link) if link else "", "error": "" if link else "nothing_to_play"})
        if (t, a) == ("tv_archive", "create_link"):
            c = channel_by_cmd(arg("cmd"))
            start, dur, now = int(arg("start") or 0), int(arg("duration") or 0), int(time.time())
            ok = c and c["id"] == arg("ch_id") and dur > 0 and now - c["archive_hours"] * 3600 <= start < now
            link = url("archive", id=c["id"], duration=dur,
                       start=datetime.fromtimestamp(start, timezone.utc).strftime("%Y-%m-%d:%H-%M")) if ok else ""
            return js(self, {"cmd": ("ffrt " + link) if link else "", "error": "" if link else "archive_not_available"})
        return js(self, [])

    def log_message(self, fmt, *args):
        print("[stalker-stub] " + fmt % args, flush=True)


def main():
    ap = argparse.ArgumentParser(description="Stalker portal stand-in")
    ap.add_argument("--port", type=int, default=8792)
    ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "stalker_data.json"))
    ap.add_argument("--stream-base", default="")
    o = ap.parse_args()
    with open(o.data, encoding="utf-8") as f:
        DATA.update(json.load(f))
    DATA["macs"] = {norm_mac(k): v for k, v in DATA["macs"].items()}
    if o.stream_base:
        DATA["stream_base"] = o.stream_base
    print("Stalker portal stand-in on http://127.0.0.1:%d/c/" % o.port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", o.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
