/*
 * Keeps SQLite catalog files in a "turbo_dbs" folder and holds at most one read-only open handle
 * per catalog key in a shared dictionary, which every lookup, download and build goes through.
 * Catalog files arrive in one of two ways. DownloadAndMountTurboDbAsync tries each candidate URL
 * in turn, fetching it in eight range chunks or in one stream, unzipping it if it is gzip, and
 * checking the SQLite header. BuildLocalSqliteCatalog writes a new file from entity lists inside
 * one transaction. In both cases the temporary file replaces the final one only after the old
 * mounted catalog has been removed and disposed, and then MountDbFile reads the meta, URL prefix
 * and category tables into memory. Per-playlist category overlays are kept in memory and mirrored
 * to JSON files that the constructor loads again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Web;

namespace SolneVo {
    // ════════════════════════════════════════════════════════════════
    // Turbo SQLite Catalog Manager
    // When the server provides a .db Turbo catalog, the app downloads and mounts the
    // SQLite file instead of assembling an in-memory catalog from the M3U playlist.
    // Page and search queries then run as indexed queries against the mounted file.
    // ════════════════════════════════════════════════════════════════
    public partial class WinSqliteTurboManager {
        private readonly string _dbFolder;
        /// <summary>
        /// One shared client carries the HEAD probe, the ranged chunk requests and the
        /// single-stream fallback. Each request sets its own timeout through a
        /// CancellationTokenSource.
        /// </summary>
        private readonly HttpClient _bulkHttp;
        // db key → opened catalog (kept mounted while the playlist is active)
        private readonly ConcurrentDictionary<string, OpenedCatalogDb> _openDbs
            = new ConcurrentDictionary<string, OpenedCatalogDb>(StringComparer.OrdinalIgnoreCase);

        public WinSqliteTurboManager(string appDataRoot, HttpClient bulkHttp) {
            // Both the catalog .db files and the cat_overlay_<id>.json files live in this one
            // folder. The folder is created up front, so later reads and writes never find it
            // missing.
            _dbFolder = Path.Combine(appDataRoot, "turbo_dbs");
            Directory.CreateDirectory(_dbFolder);
            _bulkHttp = bulkHttp;

            // Loads persisted overlays (cat_overlay_<playlistId>.json) on startup.
            try {
                // The serializer limit is raised to 32 MiB so that large overlay lists can still
                // be deserialized.
                var json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                foreach (var file in Directory.GetFiles(_dbFolder, "cat_overlay_*.json")) {
                    long playlistId;
                    // For example, "cat_overlay_42.json" becomes the id part "42". A name whose
                    // part is not a positive long, such as "cat_overlay_abc.json", is skipped.
                    var idPart = Path.GetFileNameWithoutExtension(file).Substring("cat_overlay_".Length);
                    if (!long.TryParse(idPart, out playlistId) || playlistId <= 0) continue;
                    // A file that can't be read or parsed is skipped, and the files after it still
                    // load. The constructor itself never throws from this step.
                    List<MediaCategoryEntity> items;
                    try { items = json.Deserialize<List<MediaCategoryEntity>>(File.ReadAllText(file, Encoding.UTF8)); } catch { continue; }
                    // An empty or null list is not loaded, which matches the rule that an empty
                    // overlay means no overlay.
                    if (items != null && items.Count > 0) {
                        // _catOverlays is declared below the constructor, but field initializers
                        // run before the constructor body, so the dictionary already exists here.
                        _catOverlays[playlistId] = items;
                    }
                }
            } catch {
            }
        }

        // Drop the cached platform details so fresh data is fetched on next open.
        public void ClearPlatformDetailCache() {
            // Only the detail cache is emptied. The movie and series variant dictionaries and the
            // mounted catalogs stay as they are.
            _platformDetailCache.Clear();
        }

        // -- Custom Turbo Category Overlay --

        public bool HasCustomCategoryOverlay(long playlistId) {
            List<MediaCategoryEntity> items;
            // An overlay counts only for a positive id with a non-empty list, which is the same
            // test that SetCustomCategoryOverlay and the constructor use for storing one.
            return playlistId > 0 && _catOverlays.TryGetValue(playlistId, out items) && items != null && items.Count > 0;
        }

        /// <summary>
        /// A null or empty list clears the overlay, both in memory and on disk. Otherwise the
        /// caller's list object is stored as given. With persist false, only memory changes, so a
        /// JSON file written earlier stays on disk and the constructor loads it again on the next
        /// start.
        /// </summary>
        public void SetCustomCategoryOverlay(long playlistId, List<MediaCategoryEntity> items, bool persist) {
            if (playlistId <= 0) return;
            var path = Path.Combine(_dbFolder, string.Format("cat_overlay_{0}.json", playlistId));

            // Clearing here does the same work as ClearCustomCategoryOverlay, so passing an empty
            // list and calling clear behave the same.
            if (items == null || items.Count == 0) {
                List<MediaCategoryEntity> removed;
                _catOverlays.TryRemove(playlistId, out removed);
                try {
                    if (File.Exists(path)) File.Delete(path);
                } catch {
                }
                return;
            }

            _catOverlays[playlistId] = items;
            if (persist) {
                try {
                    var json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                    // Write failures are swallowed, so the in-memory overlay stays in effect even
                    // when the file could not be written.
                    File.WriteAllText(path, json.Serialize(items), Encoding.UTF8);
                } catch {
                }
            }
        }

        public void ClearCustomCategoryOverlay(long playlistId) {
            // Ids of zero or below never have an overlay or a file, so they return without
            // touching disk.
            if (playlistId <= 0) return;
            List<MediaCategoryEntity> removed;
            _catOverlays.TryRemove(playlistId, out removed);
            try {
                var path = Path.Combine(_dbFolder, string.Format("cat_overlay_{0}.json", playlistId));
                if (File.Exists(path)) File.Delete(path);
            } catch {
            }
        }

        // -- Playlist variants for tmdbId platform stitching --
        private readonly ConcurrentDictionary<string, List<VodMovieEntity>> _platformMovieVariants
            = new ConcurrentDictionary<string, List<VodMovieEntity>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both variant maps compare their keys without regard to case.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<SeriesEntity>> _platformSeriesVariants
            = new ConcurrentDictionary<string, List<SeriesEntity>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry pairs a version number with a detail DTO, under a case-insensitive key.
        /// ClearPlatformDetailCache empties the whole map.
        /// </summary>
        private readonly ConcurrentDictionary<string, (long version, MediaPlatformDetailDto dto)> _platformDetailCache
            = new ConcurrentDictionary<string, (long, MediaPlatformDetailDto)>(StringComparer.OrdinalIgnoreCase);

        // Categories overlay: playlist id → ordered category list that replaces
        // that playlist's categories.
        private readonly ConcurrentDictionary<long, List<MediaCategoryEntity>> _catOverlays
            = new ConcurrentDictionary<long, List<MediaCategoryEntity>>();

        // Turbo DB key discipline: the user-assigned key when present, otherwise
        // "sc_" + server code, otherwise "pl_" + numeric playlist id.
        public static string DbKeyForPlaylist(PlaylistEntity pl) {
            // A null playlist gives the empty key. A file path built from it would point at ".db"
            // in the catalog folder.
            if (pl == null) return "";
            if (!string.IsNullOrWhiteSpace(pl.customTurboKey)) {
                // A custom key is used as it stands, trimmed and lowercased, with no prefix.
                // Example: " Cust_Main " becomes "cust_main".
                return pl.customTurboKey.Trim().ToLowerInvariant();
            }
            if (!string.IsNullOrWhiteSpace(pl.serverCode)) {
                // Example: serverCode " ABC " gives "sc_abc". With no custom key and no server
                // code, id 42 gives "pl_42".
                return "sc_" + pl.serverCode.Trim().ToLowerInvariant();
            }
            return "pl_" + pl.id.ToString(CultureInfo.InvariantCulture);
        }

        public string DbFilePath(string key) {
            return Path.Combine(_dbFolder, key + ".db");
        }

        // Returns the opened catalog for the playlist, mounting a valid file from disk when needed.
        public OpenedCatalogDb GetOpened(PlaylistEntity pl) {
            // The lookup follows the same order as DbKeyForPlaylist. Unlike that method, it falls
            // back to the sc_/pl_ key when a custom key has no mounted catalog and no valid file.
            if (pl == null) return null;

            // 1. Prefer custom user key first
            if (!string.IsNullOrWhiteSpace(pl.customTurboKey)) {
                var custKey = pl.customTurboKey.Trim().ToLowerInvariant();
                // A cached entry counts only while its handle is non-zero. Otherwise the file is
                // checked and mounted again, and MountDbFile replaces the stale entry.
                if (_openDbs.TryGetValue(custKey, out var cust) && cust.DbHandle != IntPtr.Zero) {
                    return cust;
                }
                var custFile = DbFilePath(custKey);
                if (IsValidSqliteFile(custFile)) {
                    return MountDbFile(custKey, custFile);
                }
            }

            // This repeats the key derivation of DbKeyForPlaylist after the custom key step. Any
            // change to the key format has to be made in both places.
            string key;
            if (!string.IsNullOrWhiteSpace(pl.serverCode)) {
                key = "sc_" + pl.serverCode.Trim().ToLowerInvariant();
            } else {
                key = "pl_" + pl.id.ToString(CultureInfo.InvariantCulture);
            }
            if (string.IsNullOrEmpty(key)) return null;
            if (_openDbs.TryGetValue(key, out var db) && db.DbHandle != IntPtr.Zero) {
                return db;
            }
            var path = DbFilePath(key);
            // A file that is missing, smaller than 4096 bytes or has the wrong header is not
            // mounted, and the method returns null.
            if (IsValidSqliteFile(path)) {
                return MountDbFile(key, path);
            }
            return null;
        }

        // EPG-specific selector:
        // 1. Exact playlist custom key (cust_…) with programs.
        // 2. Otherwise the server-code catalog.
        // 3. Otherwise normal GetOpened result.
        public OpenedCatalogDb GetOpenedForEpg(PlaylistEntity pl) {
            // Custom keys that do not start with "cust_" skip the first step entirely. Such a key
            // can still be returned later through GetOpened.
            if (pl == null) return null;

            if (!string.IsNullOrWhiteSpace(pl.customTurboKey)) {
                var custKey = pl.customTurboKey.Trim().ToLowerInvariant();

                if (custKey.StartsWith("cust_")) {
                    OpenedCatalogDb custDb = null;

                    if (_openDbs.TryGetValue(custKey, out var cust1) && cust1.DbHandle != IntPtr.Zero) {
                        custDb = cust1;
                    } else {
                        var custFile = DbFilePath(custKey);
                        if (IsValidSqliteFile(custFile)) {
                            // Mounting here registers the catalog in _openDbs even when the EPG
                            // check below rejects it. A later GetOpened call then reuses that
                            // handle.
                            custDb = MountDbFile(custKey, custFile);
                        }
                    }

                    // EpgCount comes from the "epg_count" meta row, which BuildLocalSqliteCatalog
                    // writes too; a catalog with no programmes reads 0 and is passed over at this
                    // step.
                    if (custDb != null && custDb.EpgCount > 0) {
                        return custDb;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(pl.serverCode)) {
                var scKey = "sc_" + pl.serverCode.Trim().ToLowerInvariant();

                if (_openDbs.TryGetValue(scKey, out var sc1) && sc1.DbHandle != IntPtr.Zero) {
                    // The server-code catalog is returned whatever its EpgCount is, so the EPG
                    // check applies only to the custom catalog.
                    return sc1;
                }

                var scFile = DbFilePath(scKey);
                if (IsValidSqliteFile(scFile)) {
                    return MountDbFile(scKey, scFile);
                }
            }

            // The final fallback may return the custom catalog that failed the EPG check above, or
            // a "pl_" catalog.
            return GetOpened(pl);
        }

        public void RemoveCustomDb(string customKey) {
            if (string.IsNullOrWhiteSpace(customKey)) return;
            var key = customKey.Trim().ToLowerInvariant();
            // Only "cust_" keys are removed. Server-code and playlist-id catalogs are never closed
            // or deleted through this method.
            if (!key.StartsWith("cust_")) return;

            // The mounted catalog is taken out and disposed before the file is deleted. Any delete
            // error is swallowed, and the file then stays on disk.
            if (_openDbs.TryRemove(key, out var db)) {
                db.Dispose();
            }

            try {
                var path = DbFilePath(key);
                if (File.Exists(path)) File.Delete(path);
            } catch {
            }
        }

        public bool IsValidSqliteFile(string path) {
            try {
                var fi = new FileInfo(path);
                // 4096 bytes is the minimum size accepted here, so a truncated download or an
                // error page saved to disk fails the check before its header is read.
                if (!fi.Exists || fi.Length < 4096) return false;
                var header = new byte[16];
                using (var fs = File.OpenRead(path)) {
                    if (fs.Read(header, 0, 16) != 16) return false;
                }
                var s = Encoding.ASCII.GetString(header);
                // The first 16 bytes must be the standard SQLite 3 magic string, including its
                // trailing NUL byte.
                return s == "SQLite format 3\0";
            } catch {
                return false;
            }
        }

        public OpenedCatalogDb MountDbFile(string key, string dbFile) {
            IntPtr db;
            // The file is opened read-only and without SQLite's internal mutex. If the open fails,
            // the method returns null and _openDbs is left unchanged.
            int rc = NativeSqlite.sqlite3_open_v2(NativeSqlite.ToUtf8Null(dbFile), out db, 0x00000001 /*READONLY*/ | 0x00008000 /*NOMUTEX*/, IntPtr.Zero);
            if (rc != 0) { NativeSqlite.sqlite3_close_v2(db); return null; }

            // Temporary tables are kept in memory, up to 64 MiB of the file is memory-mapped, and
            // the page cache is set to 16 MiB, since a negative cache_size counts in KiB.
            NativeSqlite.Exec(db, "PRAGMA temp_store = MEMORY; PRAGMA mmap_size = 67108864; PRAGMA cache_size = -16384;");

            long builtAt = 0;
            int schemaVersion = 0;
            int epgCount = 0;

            // meta
            var stM = NativeSqlite.Prepare(db, "SELECT k, v FROM meta");
            // SQLite step result 100 means a row is available. When the meta table is missing,
            // Prepare gives IntPtr.Zero and the defaults of 0 remain.
            if (stM != IntPtr.Zero) {
                while (NativeSqlite.sqlite3_step(stM) == NativeSqlite.SQLITE_ROW) {
                    var k = NativeSqlite.ColString(stM, 0);
                    var v = NativeSqlite.ColString(stM, 1);
                    // Unknown keys are ignored. A value that does not parse leaves the field at 0,
                    // because TryParse sets its output to zero when it fails.
                    if (k == "schema_version") int.TryParse(v, out schemaVersion);
                    else if (k == "built_at") long.TryParse(v, out builtAt);
                    else if (k == "epg_count") int.TryParse(v, out epgCount);
                }
                NativeSqlite.sqlite3_finalize(stM);
            }
            // A file whose meta reports schema_version 2 is closed and rejected, and null is
            // returned. Files built by BuildLocalSqliteCatalog carry version 3.
            if (schemaVersion == 2) {
                NativeSqlite.sqlite3_close_v2(db);
                return null;
            }

            // url dict
            var urlDictList = new List<string>();
            var stU = NativeSqlite.Prepare(db, "SELECT id, prefix FROM url_dict ORDER BY id ASC");
            if (stU != IntPtr.Zero) {
                while (NativeSqlite.sqlite3_step(stU) == NativeSqlite.SQLITE_ROW) {
                    int id = NativeSqlite.ColInt(stU, 0);
                    var pre = NativeSqlite.ColString(stU, 1);
                    while (urlDictList.Count <= id) urlDictList.Add("");
                    urlDictList[id] = pre;
                }
                NativeSqlite.sqlite3_finalize(stU);
            }

            var opened = new OpenedCatalogDb {
                Key = key,
                FilePath = dbFile,
                DbHandle = db,
                BuiltAt = builtAt,
                EpgCount = epgCount,
                UrlDict = urlDictList.ToArray()
            };

            // categories
            var stC = NativeSqlite.Prepare(db, "SELECT kind, categoryId, name, prefix, sortOrder, isAdult, itemCount FROM categories ORDER BY sortOrder ASC, name ASC");
            if (stC != IntPtr.Zero) {
                while (NativeSqlite.sqlite3_step(stC) == NativeSqlite.SQLITE_ROW) {
                    var kind = NativeSqlite.ColString(stC, 0);
                    // A row with an empty kind is treated as LIVE. Later on, any kind other than
                    // VOD or SERIES also lands in the live maps.
                    if (string.IsNullOrEmpty(kind)) kind = "LIVE";
                    var catId = NativeSqlite.ColString(stC, 1);
                    var name = NativeSqlite.ColString(stC, 2);
                    // Rows with no category id or no name are dropped from every collection.
                    if (string.IsNullOrEmpty(catId) || string.IsNullOrEmpty(name)) continue;
                    var pre = NativeSqlite.ColString(stC, 3);
                    int sortOrder = NativeSqlite.ColInt(stC, 4);
                    // A category counts as adult when its stored flag is non-zero or when
                    // IsAdultText accepts its name, so a name alone can mark it adult.
                    bool isAdult = NativeSqlite.ColInt(stC, 5) != 0 || IsAdultText(name);
                    int itemCount = NativeSqlite.ColInt(stC, 6);

                    // AllCategories keeps the query order, which is sortOrder and then name, and
                    // it keeps duplicate rows.
                    opened.AllCategories.Add(new MediaCategoryEntity {
                        categoryId = catId,
                        name = name,
                        kind = kind,
                        prefix = pre,
                        sortOrder = sortOrder,
                        isAdult = isAdult,
                        itemCount = itemCount
                    });

                    if (kind == "VOD") {
                        // If a category id repeats within one kind, the later row's name
                        // overwrites the earlier one in the name map.
                        opened.VodCatNames[catId] = name;
                        if (isAdult) opened.AdultVodCatIds.Add(catId);
                    } else if (kind == "SERIES") {
                        opened.SeriesCatNames[catId] = name;
                        if (isAdult) opened.AdultSeriesCatIds.Add(catId);
                    } else {
                        opened.LiveCatNames[catId] = name;
                        if (isAdult) opened.AdultLiveCatIds.Add(catId);
                    }
                }
                NativeSqlite.sqlite3_finalize(stC);
            }

            OpenedCatalogDb prevDb;
            // The catalog that was registered before is removed and disposed only after the new
            // handle has opened and loaded, so a failed mount leaves the old entry in place.
            if (_openDbs.TryRemove(key, out prevDb)) {
                prevDb.Dispose();
            }
            _openDbs[key] = opened;
            return opened;
        }

        // Download the catalog Turbo DB and mount it. Candidates are tried in order:
        //   • parallel range chunks or single-stream download
        //   • gzip detection by file signature
        //   • SQLite validation before mount
        public async Task<OpenedCatalogDb> DownloadAndMountTurboDbAsync(string serverCode, List<string> candidateUrls, Action<string> onProgress) {
            // serverCode must not be null, because Trim is called on it before the loop begins.
            var code = serverCode.Trim().ToLowerInvariant();
            // The key follows the DbKeyForPlaylist format. Example: "ABC" gives "sc_abc", while
            // "cust_x" is kept as it is, so it matches a playlist's custom key.
            var key = code.StartsWith("cust_") ? code : ("sc_" + code);
            var destDb = DbFilePath(key);
            // The .gz.tmp name is used even when the server sends an uncompressed database. The
            // signature check below decides how the file is handled.
            var tmpGz = destDb + ".gz.tmp";
            var tmpDb = destDb + ".tmp";

            foreach (var urlStr in candidateUrls) {
                if (string.IsNullOrWhiteSpace(urlStr)) continue;
                try {
                    if (onProgress != null) onProgress("Turbo DB: Accelerating multi-connection download…");

                    // A false result, such as a 403, 404 or 410 answer to the HEAD request, moves
                    // straight on to the next URL. Exceptions fall to the catch below, which
                    // removes both temporary files.
                    bool downloadSucceeded = await DownloadParallelOrStreamAsync(urlStr, tmpGz, onProgress);
                    if (!downloadSucceeded || !File.Exists(tmpGz)) continue;

                    // Decompress or copy raw GZip/DB
                    if (onProgress != null) onProgress("Turbo DB: Mounting high-speed catalog…");
                    using (var fsIn = new FileStream(tmpGz, FileMode.Open, FileAccess.Read, FileShare.Read, 524288)) {
                        var sig = new byte[2];
                        // The stream is rewound after the two signature bytes are read, so they
                        // are included in the decompressed or copied output.
                        int sigRead = fsIn.Read(sig, 0, 2);
                        fsIn.Position = 0;

                        using (var fsOut = new FileStream(tmpDb, FileMode.Create, FileAccess.Write, FileShare.None, 524288)) {
                            // The bytes 0x1f 0x8b are the standard gzip signature. Anything else
                            // is copied byte for byte and left for the SQLite header check to
                            // judge.
                            if (sigRead == 2 && sig[0] == 0x1f && sig[1] == 0x8b) {
                                // Gzip format
                                using (var gz = new GZipStream(fsIn, CompressionMode.Decompress)) {
                                    await gz.CopyToAsync(fsOut, 524288);
                                }
                            } else {
                                // Already raw db
                                await fsIn.CopyToAsync(fsOut, 524288);
                            }
                        }
                    }
                    try { File.Delete(tmpGz); } catch { }

                    // A result that fails the check is not moved into place. The next URL is
                    // tried, and that later download overwrites this tmpDb.
                    if (IsValidSqliteFile(tmpDb)) {
                        OpenedCatalogDb oldDb;
                        // The old mounted catalog is disposed before the file is deleted and
                        // moved, so the replaced file is no longer referenced by a mounted
                        // catalog.
                        if (_openDbs.TryRemove(key, out oldDb)) {
                            oldDb.Dispose();
                        }
                        if (File.Exists(destDb)) File.Delete(destDb);
                        File.Move(tmpDb, destDb);
                        // MountDbFile can still return null here, for example for a schema_version
                        // 2 file. In that case the method returns null without trying the
                        // remaining URLs.
                        return MountDbFile(key, destDb);
                    }
                } catch {
                    try { if (File.Exists(tmpGz)) File.Delete(tmpGz); } catch { }
                    try { if (File.Exists(tmpDb)) File.Delete(tmpDb); } catch { }
                }
            }

            // Null means that no candidate URL produced a valid SQLite file.
            return null;
        }

        private async Task<bool> DownloadParallelOrStreamAsync(string url, string outFile, Action<string> onProgress) {
            // When the HEAD request fails, times out or gives a non-success status other than 403,
            // 404 or 410, these defaults remain and the single-stream path is used.
            long totalLen = -1;
            bool acceptsRanges = false;
            try {
                using (var headCts = new System.Threading.CancellationTokenSource(5000)) {
                    using (var headReq = new HttpRequestMessage(HttpMethod.Head, url)) {
                        headReq.Headers.TryAddWithoutValidation("User-Agent", "ZaldaRex");
                        // Asking for the identity encoding keeps Content-Length and the byte
                        // ranges tied to the file's own bytes, not to a transfer-compressed form.
                        headReq.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                        using (var headResp = await _bulkHttp.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead, headCts.Token)) {
                            if ((int)headResp.StatusCode == 404 || (int)headResp.StatusCode == 410 || (int)headResp.StatusCode == 403) {
                                return false;
                            }
                            if (headResp.IsSuccessStatusCode) {
                                totalLen = headResp.Content.Headers.ContentLength ?? -1;
                                acceptsRanges = headResp.Headers.AcceptRanges.Contains("bytes");
                            }
                        }
                    }
                }
            } catch { }

            bool downloadSucceeded = false;
            // The parallel path is used only when the server advertises byte ranges and the file
            // is larger than 2 MiB. Smaller files or unknown lengths go through one stream.
            if (acceptsRanges && totalLen > 2 * 1024 * 1024) {
                int parts = 8;
                // The last chunk takes any remainder. Example: for 10,000,003 bytes the chunk size
                // is 1,250,000, chunk 0 covers bytes 0 to 1,249,999, and chunk 7 covers 8,750,000
                // to 10,000,002.
                long chunkSize = totalLen / parts;
                var partFiles = new string[parts];
                long completedBytes = 0;
                int lastReportedPct = -1;

                var tasks = new Task<bool>[parts];
                for (int p = 0; p < parts; p++) {
                    int idx = p;
                    long start = idx * chunkSize;
                    long end = (idx == parts - 1) ? totalLen - 1 : (start + chunkSize - 1);
                    partFiles[idx] = outFile + ".p" + idx.ToString();

                    tasks[idx] = Task.Run(async () => {
                        try {
                            // Each chunk has 28 seconds for its whole request and body. A timeout
                            // throws inside the task, which then returns false.
                            using (var cts = new System.Threading.CancellationTokenSource(28000)) {
                                using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                                    req.Headers.TryAddWithoutValidation("User-Agent", "ZaldaRex");
                                    req.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                                    req.Headers.Range = new RangeHeaderValue(start, end);

                                    using (var resp = await _bulkHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
                                        // Only a 206 answer is accepted. A server that ignores
                                        // Range and returns the whole file with 200 fails this
                                        // chunk, which sends the download to the single-stream
                                        // path.
                                        if (resp.StatusCode != HttpStatusCode.PartialContent) return false;
                                        using (var net = await resp.Content.ReadAsStreamAsync()) {
                                            using (var fs = new FileStream(partFiles[idx], FileMode.Create, FileAccess.Write, FileShare.None, 262144)) {
                                                var buf = new byte[131072];
                                                int rd;
                                                while ((rd = await net.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0) {
                                                    await fs.WriteAsync(buf, 0, rd, cts.Token);

                                                    // The byte counter is shared by all eight chunk
                                                    // tasks, so Interlocked.Add keeps the total exact
                                                    // while they run at the same time.
                                                    long nowCompleted = Interlocked.Add(ref completedBytes, rd);
                                                    int pct = totalLen > 0 ? (int)((nowCompleted * 100L) / totalLen) : 0;
                                                    // The threshold starts at -1, so the first message
                                                    // appears at 9% or more, and each later one at least
                                                    // ten points after the last reported value.
                                                    // The eight tasks share the threshold, so it is
                                                    // read, set and reported under one lock.
                                                    lock (partFiles) {
                                                        if (pct >= lastReportedPct + 10) {
                                                            lastReportedPct = pct;
                                                            if (onProgress != null) onProgress(String.Format("Turbo Sync: {0}%", pct));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            return true;
                        } catch {
                            return false;
                        }
                    });
                }

                var results = await Task.WhenAll(tasks);
                // All eight parts must succeed. The parts are then joined in index order, which
                // restores the original byte order because each part holds one fixed range.
                if (results.All(ok => ok == true)) {
                    using (var merged = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 524288)) {
                        for (int idx = 0; idx < parts; idx++) {
                            using (var pf = new FileStream(partFiles[idx], FileMode.Open, FileAccess.Read, FileShare.Read, 524288)) {
                                await pf.CopyToAsync(merged, 524288);
                            }
                            try { File.Delete(partFiles[idx]); } catch { }
                        }
                    }
                    downloadSucceeded = true;
                } else {
                    // After any failed chunk, every part file is deleted and the whole file is
                    // fetched again in one stream.
                    for (int idx = 0; idx < parts; idx++) {
                        try { if (File.Exists(partFiles[idx])) File.Delete(partFiles[idx]); } catch { }
                    }
                }
            }

            if (!downloadSucceeded) {
                // The single stream has 32 seconds to answer with its headers; the body is then
                // copied without that limit. A timeout or network error here is not caught in
                // this method and reaches the caller's catch.
                using (var cts = new System.Threading.CancellationTokenSource(32000)) {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                        req.Headers.TryAddWithoutValidation("User-Agent", "ZaldaRex");
                        req.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                        using (var resp = await _bulkHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
                            if (!resp.IsSuccessStatusCode) return false;
                            using (var net = await resp.Content.ReadAsStreamAsync()) {
                                using (var fs = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 262144)) {
                                    await net.CopyToAsync(fs, 262144);
                                }
                            }
                            // A body of 512 bytes or less counts as failure, even when the status
                            // code was successful.
                            return new FileInfo(outFile).Length > 512;
                        }
                    }
                }
            }
            return downloadSucceeded;
        }

        // Build a local Turbo Catalog SQLite file from fully normalized entity lists:
        // 1. build SQLite offline (writes to target .db.building)
        // 2. atomic file swap into final playlist key
        // 3. open new SQLite and mount it (releases old DB byte locks first!)
        // 4. persist meta version and return opened DB
        public OpenedCatalogDb BuildLocalSqliteCatalog(string key, List<MediaCategoryEntity> categories, List<LiveChannelEntity> live, List<VodMovieEntity> movies, List<SeriesEntity> series, List<EpgProgramEntity> epg) {
            var destDb = DbFilePath(key);
            // The database is written to a ".building" file next to the final path. A build that
            // fails or is interrupted leaves the existing catalog file untouched.
            var tmpDb = destDb + ".building";

            // Any leftover building file is deleted first, because the CREATE TABLE statements
            // below would fail on tables that already exist.
            if (File.Exists(tmpDb)) File.Delete(tmpDb);

            IntPtr db;
            // The file is opened for reading and writing and is created if missing. A failed open
            // throws instead of returning null, unlike MountDbFile.
            int rc = NativeSqlite.sqlite3_open_v2(NativeSqlite.ToUtf8Null(tmpDb), out db, 0x00000002 /*READWRITE*/ | 0x00000004 /*CREATE*/ | 0x00008000 /*NOMUTEX*/, IntPtr.Zero);
            if (rc != 0) {
                throw new InvalidOperationException("Failed to create local SQLite catalog.");
            }

            // Turning off syncing and keeping the journal in memory speeds up the bulk insert. The
            // cost is only to this temporary file, which is not moved into place until the build
            // is finished.
            try {
                // Create schema and open the write transaction
                NativeSqlite.Exec(db, @"
                    PRAGMA synchronous = OFF;
                    PRAGMA journal_mode = MEMORY;
                    CREATE TABLE meta (k TEXT PRIMARY KEY, v TEXT);
                    CREATE TABLE url_dict (id INTEGER PRIMARY KEY, prefix TEXT);
                    CREATE TABLE categories (kind TEXT, categoryId TEXT, name TEXT, prefix TEXT, sortOrder INTEGER, isAdult INTEGER, itemCount INTEGER);
                    CREATE TABLE live_channels (streamId TEXT, num INTEGER, name TEXT, logo TEXT, categoryId TEXT, epgId TEXT, catchupDays INTEGER, relPath TEXT);
                    CREATE TABLE live_catchup_meta (streamId TEXT PRIMARY KEY, catchupSource TEXT);
                    CREATE TABLE vod_movies (streamId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, ext TEXT, tmdbId INTEGER, rating10 INTEGER, addedAt INTEGER, relPath TEXT);
                    CREATE TABLE tv_series (seriesId TEXT, name TEXT, cleanTitle TEXT, year TEXT, poster TEXT, categoryId TEXT, tmdbId INTEGER, rating10 INTEGER, genres TEXT, lastModified INTEGER);
                    CREATE TABLE epg_programs (channelEpgId TEXT, startEpochSec INTEGER, endEpochSec INTEGER, title TEXT, description TEXT);
                    BEGIN TRANSACTION;
                ");

                long builtAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Version 3 is written so that MountDbFile accepts the file. built_at holds Unix
                // seconds, and epg_count the number of programmes.
                NativeSqlite.Exec(db, string.Format("INSERT INTO meta VALUES ('schema_version','3'),('built_at','{0}'),('epg_count','{1}');", builtAt, epg.Count));

                // Categories: (kind, categoryId, name, prefix, sortOrder, isAdult, itemCount)
                var stC = NativeSqlite.Prepare(db, "INSERT INTO categories VALUES (?,?,?,?,?,?,?)");
                // Each statement is reset before it is bound again, so one prepared insert is
                // reused for every row inside the single open transaction.
                foreach (var c in categories) {
                    NativeSqlite.sqlite3_reset(stC);
                    NativeSqlite.BindText(stC, 1, c.kind);
                    NativeSqlite.BindText(stC, 2, c.categoryId);
                    NativeSqlite.BindText(stC, 3, c.name);
                    NativeSqlite.BindText(stC, 4, c.prefix);
                    NativeSqlite.sqlite3_bind_int64(stC, 5, c.sortOrder);
                    NativeSqlite.sqlite3_bind_int64(stC, 6, c.isAdult ? 1 : 0);
                    NativeSqlite.sqlite3_bind_int64(stC, 7, c.itemCount);
                    NativeSqlite.sqlite3_step(stC);
                }
                NativeSqlite.sqlite3_finalize(stC);

                // Live: LiveChannelEntity fields (streamId, num, name, logoUrl, categoryId, epgChannelId, catchupDays, streamUrl)
                var stLive = NativeSqlite.Prepare(db, "INSERT INTO live_channels VALUES (?,?,?,?,?,?,?,?)");
                // INSERT OR REPLACE on the streamId primary key means a repeated streamId keeps
                // the catchup source of the last channel that has one.
                var stCatchup = NativeSqlite.Prepare(db, "INSERT OR REPLACE INTO live_catchup_meta VALUES (?,?)");
                foreach (var ch in live) {
                    NativeSqlite.sqlite3_reset(stLive);
                    NativeSqlite.BindText(stLive, 1, ch.streamId);
                    NativeSqlite.sqlite3_bind_int64(stLive, 2, ch.num);
                    NativeSqlite.BindText(stLive, 3, ch.name);
                    NativeSqlite.BindText(stLive, 4, ch.logoUrl);
                    NativeSqlite.BindText(stLive, 5, ch.categoryId);
                    NativeSqlite.BindText(stLive, 6, ch.epgChannelId);
                    NativeSqlite.sqlite3_bind_int64(stLive, 7, ch.catchupDays);
                    NativeSqlite.BindText(stLive, 8, ch.streamUrl);
                    NativeSqlite.sqlite3_step(stLive);

                    // Channels without a catchup source get no row in live_catchup_meta.
                    if (stCatchup != IntPtr.Zero && !string.IsNullOrEmpty(ch.catchupSource)) {
                        NativeSqlite.sqlite3_reset(stCatchup);
                        NativeSqlite.BindText(stCatchup, 1, ch.streamId);
                        NativeSqlite.BindText(stCatchup, 2, ch.catchupSource);
                        NativeSqlite.sqlite3_step(stCatchup);
                    }
                }
                NativeSqlite.sqlite3_finalize(stLive);
                if (stCatchup != IntPtr.Zero) NativeSqlite.sqlite3_finalize(stCatchup);

                // VOD: VodMovieEntity fields (streamId, name, cleanTitle, year, posterUrl, categoryId, containerExtension, tmdbId, rating, addedAt, streamUrl)
                var stV = NativeSqlite.Prepare(db, "INSERT INTO vod_movies VALUES (?,?,?,?,?,?,?,?,?,?,?)");
                foreach (var m in movies) {
                    NativeSqlite.sqlite3_reset(stV);
                    NativeSqlite.BindText(stV, 1, m.streamId);
                    NativeSqlite.BindText(stV, 2, m.name);
                    NativeSqlite.BindText(stV, 3, m.cleanTitle);
                    NativeSqlite.BindText(stV, 4, m.year);
                    NativeSqlite.BindText(stV, 5, m.posterUrl);
                    NativeSqlite.BindText(stV, 6, m.categoryId);
                    NativeSqlite.BindText(stV, 7, m.containerExtension);
                    // A missing TMDB id is stored as 0.
                    NativeSqlite.sqlite3_bind_int64(stV, 8, m.tmdbId ?? 0);
                    // The rating is stored as a whole number of tenths. Example: 7.2 is rounded to
                    // 72.
                    NativeSqlite.sqlite3_bind_int64(stV, 9, (long)Math.Round(m.rating * 10));
                    NativeSqlite.sqlite3_bind_int64(stV, 10, m.addedAt);
                    NativeSqlite.BindText(stV, 11, m.streamUrl);
                    NativeSqlite.sqlite3_step(stV);
                }
                NativeSqlite.sqlite3_finalize(stV);

                // Series: SeriesEntity fields (seriesId, name, cleanTitle, year, posterUrl, categoryId, tmdbId, rating, genres, lastModified)
                var stS = NativeSqlite.Prepare(db, "INSERT INTO tv_series VALUES (?,?,?,?,?,?,?,?,?,?)");
                foreach (var s in series) {
                    NativeSqlite.sqlite3_reset(stS);
                    NativeSqlite.BindText(stS, 1, s.seriesId);
                    NativeSqlite.BindText(stS, 2, s.name);
                    NativeSqlite.BindText(stS, 3, s.cleanTitle);
                    NativeSqlite.BindText(stS, 4, s.year);
                    NativeSqlite.BindText(stS, 5, s.posterUrl);
                    NativeSqlite.BindText(stS, 6, s.categoryId);
                    NativeSqlite.sqlite3_bind_int64(stS, 7, s.tmdbId ?? 0);
                    NativeSqlite.sqlite3_bind_int64(stS, 8, (long)Math.Round(s.rating * 10));
                    NativeSqlite.BindText(stS, 9, s.genres);
                    NativeSqlite.sqlite3_bind_int64(stS, 10, s.lastModified);
                    NativeSqlite.sqlite3_step(stS);
                }
                NativeSqlite.sqlite3_finalize(stS);

                // EPG: EpgProgramEntity fields (channelEpgId, startEpochSec, endEpochSec, title, description)
                var stE = NativeSqlite.Prepare(db, "INSERT INTO epg_programs VALUES (?,?,?,?,?)");
                // Programmes are stored as given, with no check that end comes after start and no
                // removal of duplicates.
                foreach (var p in epg) {
                    NativeSqlite.sqlite3_reset(stE);
                    NativeSqlite.BindText(stE, 1, p.channelEpgId);
                    NativeSqlite.sqlite3_bind_int64(stE, 2, p.startEpochSec);
                    NativeSqlite.sqlite3_bind_int64(stE, 3, p.endEpochSec);
                    NativeSqlite.BindText(stE, 4, p.title);
                    NativeSqlite.BindText(stE, 5, p.description);
                    NativeSqlite.sqlite3_step(stE);
                }
                NativeSqlite.sqlite3_finalize(stE);

                // The indexes are built after all rows are in, and in the same transaction, so one
                // COMMIT writes both the data and the indexes.
                NativeSqlite.Exec(db, @"
                    CREATE INDEX idx_live_cat ON live_channels(categoryId);
                    CREATE INDEX idx_vod_cat ON vod_movies(categoryId);
                    CREATE INDEX idx_vod_clean ON vod_movies(cleanTitle COLLATE NOCASE);
                    CREATE INDEX idx_ser_cat ON tv_series(categoryId);
                    CREATE INDEX idx_ser_clean ON tv_series(cleanTitle COLLATE NOCASE);
                    CREATE INDEX idx_epg_ch ON epg_programs(channelEpgId, endEpochSec);
                    COMMIT;
                ");
            } finally {
                // The write handle is closed even when an insert throws. After an exception, the
                // building file stays on disk and the exception reaches the caller.
                NativeSqlite.sqlite3_close_v2(db);
            }

            // Release old DB lock!
            OpenedCatalogDb oldDb;
            // The mounted catalog for this key is disposed before the delete and move, so the file
            // being replaced is no longer referenced by an open catalog.
            if (_openDbs.TryRemove(key, out oldDb)) {
                oldDb.Dispose();
            }

            if (File.Exists(destDb)) File.Delete(destDb);
            File.Move(tmpDb, destDb);

            // Mounting reopens the new file read-only and loads its meta, URL prefixes and
            // categories.
            return MountDbFile(key, destDb);
        }
    }

/*
 * Counts, lists and searches a playlist's cached catalogue, mixing the SQLite data with
 * per-playlist settings. Each public method gets the catalogue through GetOpened and returns empty
 * results when it is null. Allowed category ids come from pl.allowedPrefixes; a null set means
 * every category is allowed. A category list stored in _catOverlays replaces db.AllCategories when
 * it is non-empty. User overlay controls, matched by targetType and targetId, hide, lock or pin
 * categories and channels. Channel queries bind text parameters, step and finalize native
 * statements under the catalogue's QueryLock, build rows with BuildLiveEntity, attach now/next EPG
 * and put pinned channels first.
 */
    public partial class WinSqliteTurboManager {
        /// <summary>
        /// Adds up itemCount per kind over the chosen category list. Only an exact "VOD" or
        /// "SERIES" kind goes to those totals, and every other kind counts as live. For example, a
        /// VOD category of 10 that is allowed plus a LIVE category of 5 that is not allowed gives
        /// (0, 10, 0).
        /// </summary>
        public (int Live, int Vod, int Series) GetTotalCounts(PlaylistEntity pl) {
            var db = GetOpened(pl);
            if (db == null) return (0, 0, 0);
            var allowL = db.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var allowV = db.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            var allowS = db.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            // The overlay list is used only when it exists and has entries; otherwise the
            // catalogue's own categories are counted.
            var cats = pl != null && _catOverlays.TryGetValue(pl.id, out var c) && c != null && c.Count > 0 ? c : db.AllCategories;
            int l = 0, v = 0, s = 0;
            foreach (var cat in cats) {
                if (cat.kind == "VOD") { if (allowV == null || allowV.Contains(cat.categoryId)) v += cat.itemCount; }
                else if (cat.kind == "SERIES") { if (allowS == null || allowS.Contains(cat.categoryId)) s += cat.itemCount; }
                else { if (allowL == null || allowL.Contains(cat.categoryId)) l += cat.itemCount; }
            }
            return (l, v, s);
        }

        /// <summary>
        /// Returns the categories of one kind that are allowed and not hidden by a user control.
        /// Each category is copied into a new entity with adult, lock and pin flags worked out,
        /// then sorted. The kind match ignores case, so "live" also matches LIVE categories.
        /// </summary>
        public List<MediaCategoryEntity> GetCategories(PlaylistEntity pl, string kind, PlaylistUserOverlay overlay, bool showAdult) {
            var db = GetOpened(pl);
            if (db == null) return new List<MediaCategoryEntity>();
            var allowed = db.AllowedCategoryIds(kind, pl.allowedPrefixes);
            // Keys join targetType and targetId with an underscore and ignore case, so a
            // LIVE_CATEGORY control for id 12 is found under "LIVE_CATEGORY_12". With no overlay
            // or no controls the map is empty and every category passes unchanged.
            var ctrls = overlay?.mediaControls?.ToDictionary(c => c.targetType + "_" + c.targetId, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, UserMediaControlEntity>();
            // Any kind other than VOD or SERIES looks up LIVE_CATEGORY controls.
            var ctrlPrefix = kind == "VOD" ? "VOD_CATEGORY" : kind == "SERIES" ? "SERIES_CATEGORY" : "LIVE_CATEGORY";
            var cats = pl != null && _catOverlays.TryGetValue(pl.id, out var ovr) && ovr != null && ovr.Count > 0 ? ovr : db.AllCategories;
            var res = new List<MediaCategoryEntity>();
            foreach (var x in cats) {
                if (!string.Equals(x.kind, kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (allowed != null && !allowed.Contains(x.categoryId)) continue;
                ctrls.TryGetValue(ctrlPrefix + "_" + x.categoryId, out var uc);
                if (uc != null && uc.isHidden) continue;
                // A category counts as adult when the catalogue flags it or when IsAdultText
                // matches its name.
                var adult = x.isAdult || IsAdultText(x.name);
                // Adult categories are always locked, whatever the user control says; pinning
                // comes only from the control. The uid joins playlist id, kind and category id,
                // e.g. "p1_LIVE_12".
                res.Add(new MediaCategoryEntity { uid = $"{pl.id}_{kind}_{x.categoryId}", playlistId = pl.id, categoryId = x.categoryId, name = x.name, kind = kind, prefix = x.prefix, sortOrder = x.sortOrder, isAdult = adult, isLocked = adult || (uc?.isLocked ?? false), isPinned = uc?.isPinned ?? false, itemCount = x.itemCount });
            }
            // Descending on a bool puts pinned categories first; LINQ ordering is stable, so equal
            // sortOrder values keep the source order.
            return res.OrderByDescending(x => x.isPinned).ThenBy(x => x.sortOrder).ToList();
        }

        /// <summary>
        /// Builds the case-insensitive set of locked category ids for a kind. It is the union of
        /// the catalogue's adult category ids and the ids of locked user controls of the matching
        /// category type. A null catalogue or overlay adds nothing, and controls with an empty
        /// targetId are ignored.
        /// </summary>
        public HashSet<string> GetLockedCategoryIds(OpenedCatalogDb opened, string kind, PlaylistUserOverlay overlay) {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (opened != null) {
                var adult = kind == "VOD" ? opened.AdultVodCatIds : kind == "SERIES" ? opened.AdultSeriesCatIds : opened.AdultLiveCatIds;
                foreach (var id in adult) ids.Add(id);
            }
            if (overlay?.mediaControls != null) {
                var prefix = kind == "VOD" ? "VOD_CATEGORY" : kind == "SERIES" ? "SERIES_CATEGORY" : "LIVE_CATEGORY";
                foreach (var c in overlay.mediaControls) if (c.isLocked && string.Equals(c.targetType, prefix, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(c.targetId)) ids.Add(c.targetId);
            }
            return ids;
        }
        /// <summary>
        /// Lists live channels for a category, with three special ids. FAVORITES and RECENT read
        /// stored channel ids through QueryLiveByIds. CATCHUP selects channels with replay days,
        /// ordered by channel number. A real id reads that category, and an empty id or "ALL" reads
        /// the whole table. The overlay and its mediaControls must be non-null here. At most limit
        /// channels are returned.
        /// </summary>
        public List<LiveChannelEntity> QueryLiveChannels(PlaylistEntity pl, PlaylistUserOverlay overlay, string categoryId, string query, int limit = 350) {
            var opened = GetOpened(pl);
            if (opened == null) return new List<LiveChannelEntity>();
            var livAllow = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var hiddenCh = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            // Several controls for one channel would clash in ToDictionary, so grouping keeps only
            // the first control per channel id.
            var ctrlMap = overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL").GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            if (categoryId == "FAVORITES")
                return QueryLiveByIds(pl, opened, overlay, overlay.favChannels, ctrlMap);
            if (categoryId == "RECENT")
            {
                // Takes the 80 channels with the highest stored recent value, then sorts the built
                // entities again by lastWatchedAt.
                var ids = overlay.recentChannels.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).Take(80).ToList();
                return QueryLiveByIds(pl, opened, overlay, ids, ctrlMap).OrderByDescending(c => c.lastWatchedAt).ToList();
            }

            // Stream address parts: trailing slashes are trimmed and the credentials are
            // percent-escaped. For example, user "a b" gives the path segment "a%20b".
            var baseUrl = (pl.serverUrl ?? "").TrimEnd('/');
            var encUser = Uri.EscapeDataString(pl.username ?? "");
            var encPass = Uri.EscapeDataString(pl.password ?? "");
            // A blank stream format falls back to "ts"; any other value is trimmed and lowercased,
            // so " M3U8 " becomes "m3u8".
            var format = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
            var liveBasePath = baseUrl + "/live/" + encUser + "/" + encPass + "/";
            var liveExt = "." + format;
            // Replay uses the other container: an m3u8 live format gives ".ts" for replay, and
            // every other format gives ".m3u8".
            var catchupExt = format == "m3u8" ? ".ts" : ".m3u8";
            var q = (query ?? "").Trim();
            var pars = new List<string>();
            string sql;
            if (categoryId == "CATCHUP") {
                // When an allow set exists or any live category is hidden, rows are filtered after
                // SQL, so up to 50000 rows are read. The loop still stops once limit channels are
                // kept.
                var catchupCap = livAllow != null || overlay.mediaControls.Any(c => c.targetType == "LIVE_CATEGORY" && c.isHidden) ? 50000 : limit;
                if (q.Length == 0) {
                    sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE catchupDays > 0 ORDER BY num ASC, rowid ASC LIMIT ?";
                    pars.Add(catchupCap.ToString(CultureInfo.InvariantCulture));
                } else {
                    sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE catchupDays > 0 AND name LIKE ? ORDER BY num ASC, rowid ASC LIMIT ?";
                    pars.Add("%" + q + "%");
                    pars.Add(catchupCap.ToString(CultureInfo.InvariantCulture));
                }
            } else if (!string.IsNullOrEmpty(categoryId) && categoryId != "ALL") {
                // A category outside the allow set returns an empty list without querying.
                if (livAllow != null && !livAllow.Contains(categoryId)) return new List<LiveChannelEntity>();
                if (q.Length == 0) { sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE categoryId = ? ORDER BY rowid ASC LIMIT ?"; pars.Add(categoryId); pars.Add(limit.ToString(CultureInfo.InvariantCulture)); }
                else { sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE categoryId = ? AND name LIKE ? ORDER BY rowid ASC LIMIT ?"; pars.Add(categoryId); pars.Add("%" + q + "%"); pars.Add(limit.ToString(CultureInfo.InvariantCulture)); }
            } else {
                // With an allow set, disallowed rows are skipped after reading, so six times the
                // limit is read, capped at 20000. With limit 350 that is 2100 rows.
                int readLimit = livAllow == null ? limit : Math.Min(20000, limit * 6);
                if (q.Length == 0) { sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels ORDER BY rowid ASC LIMIT ?"; pars.Add(readLimit.ToString(CultureInfo.InvariantCulture)); }
                else { sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE name LIKE ? ORDER BY rowid ASC LIMIT ?"; pars.Add("%" + q + "%"); pars.Add(readLimit.ToString(CultureInfo.InvariantCulture)); }
            }
            var res = new List<LiveChannelEntity>();
            // Both category sets are only applied when filterCatLock is true.
            var hiddenCat = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CATEGORY" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var lockedCat = GetLockedCategoryIds(opened, "LIVE", overlay);
            // Hidden and locked categories are dropped only in cross-category views (empty, ALL,
            // CATCHUP). Opening a specific category still shows its channels, locked ones
            // included.
            var filterCatLock = string.IsNullOrEmpty(categoryId) || categoryId == "ALL" || categoryId == "CATCHUP";
            // Statements run under QueryLock so no other query steps on the same handle at the
            // same time, and finally always finalizes the statement, even on an early return.
            lock (opened.QueryLock) {
                var stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return res;
                try {
                    // SQLite parameters are 1-based, so list entry i binds to position i + 1.
                    for (int i = 0; i < pars.Count; i++) NativeSqlite.BindText(stmt, i + 1, pars[i]);
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW && res.Count < limit) {
                        var sid = NativeSqlite.ColString(stmt, 0);
                        var catId = NativeSqlite.ColString(stmt, 4);
                        if (string.IsNullOrEmpty(sid) || hiddenCh.Contains(sid)) continue;
                        if (livAllow != null && !livAllow.Contains(catId)) continue;
                        if (filterCatLock && hiddenCat.Contains(catId)) continue;
                        // BuildLiveEntity reads the current row itself, so it must be called
                        // before the next step.
                        var item = BuildLiveEntity(opened, pl.id, stmt, baseUrl, encUser, encPass, liveBasePath, liveExt, catchupExt, overlay, ctrlMap, lockedCat);
                        if (filterCatLock && item.isLocked) continue;
                        res.Add(item);
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            // EPG data comes from the separate EPG catalogue when GetOpenedForEpg returns one,
            // otherwise from the channel catalogue.
            AttachNowNextEpg(GetOpenedForEpg(pl) ?? opened, pl.id, res);
            // The stable sort keeps the SQL order within pinned and unpinned channels.
            return res.OrderByDescending(c => c.isPinned).ToList();
        }

        /// <summary>
        /// Counts visible replay channels and finds their longest replay window. A channel is
        /// skipped when it is hidden, outside the allow set, or in a hidden or locked category. For
        /// example, two visible channels with 3 and 7 days give (2, 7). A failed prepare returns
        /// (0, 0).
        /// </summary>
        public (int Count, int MaxCatchupDays) GetCatchupStats(PlaylistEntity pl, PlaylistUserOverlay overlay) {
            var opened = GetOpened(pl);
            if (opened == null) return (0, 0);
            var livAllow = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var hiddenCh = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var hiddenCat = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CATEGORY" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var lockedCat = GetLockedCategoryIds(opened, "LIVE", overlay);
            int count = 0, maxDays = 0;
            lock (opened.QueryLock) {
                var stmt = NativeSqlite.Prepare(opened.DbHandle, "SELECT streamId, categoryId, catchupDays FROM live_channels WHERE catchupDays > 0");
                if (stmt == IntPtr.Zero) return (0, 0);
                try {
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW) {
                        var sid = NativeSqlite.ColString(stmt, 0);
                        var catId = NativeSqlite.ColString(stmt, 1);
                        int days = NativeSqlite.ColInt(stmt, 2);
                        if (string.IsNullOrEmpty(sid) || hiddenCh.Contains(sid)) continue;
                        if (livAllow != null && !livAllow.Contains(catId)) continue;
                        if (hiddenCat.Contains(catId) || lockedCat.Contains(catId)) continue;
                        count++;
                        if (days > maxDays) maxDays = days;
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            return (count, maxDays);
        }

        /// <summary>
        /// Lists live categories that hold replay channels, with itemCount set to their replay
        /// channel count. Channels with an empty stream or category id, hidden channels, disallowed
        /// categories and locked categories are not counted. The counts are then matched against
        /// GetCategories, which also drops hidden categories and sets the pinned-first order.
        /// </summary>
        public List<MediaCategoryEntity> GetCatchupCategories(PlaylistEntity pl, PlaylistUserOverlay overlay)
        {
            var opened = GetOpened(pl);
            if (opened == null) return new List<MediaCategoryEntity>();
            var livAllow = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var hiddenCh = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var lockedCat = GetLockedCategoryIds(opened, "LIVE", overlay);
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            lock (opened.QueryLock)
            {
                var stmt = NativeSqlite.Prepare(opened.DbHandle, "SELECT streamId, categoryId FROM live_channels WHERE catchupDays > 0");
                if (stmt != IntPtr.Zero)
                {
                    try
                    {
                        while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                        {
                            var sid = NativeSqlite.ColString(stmt, 0);
                            var catId = NativeSqlite.ColString(stmt, 1);
                            if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(catId) || hiddenCh.Contains(sid)) continue;
                            if (livAllow != null && !livAllow.Contains(catId)) continue;
                            if (lockedCat.Contains(catId)) continue;
                            // Adds one to the category's count, starting at 1 the first time it is
                            // seen.
                            counts[catId] = counts.TryGetValue(catId, out var n) ? n + 1 : 1;
                        }
                    }
                    finally { NativeSqlite.sqlite3_finalize(stmt); }
                }
            }
            // No counted categories means nothing to match, so the category load is skipped.
            if (counts.Count == 0) return new List<MediaCategoryEntity>();
            // showAdult is passed as true; locked categories were already left out of the counts,
            // so they find no count and are dropped.
            var all = GetCategories(pl, "LIVE", overlay, true);
            var result = new List<MediaCategoryEntity>();
            foreach (var cat in all)
            {
                if (!counts.TryGetValue(cat.categoryId, out var n) || n <= 0) continue;
                result.Add(new MediaCategoryEntity
                {
                    categoryId = cat.categoryId,
                    name = cat.name,
                    kind = "LIVE",
                    prefix = cat.prefix,
                    sortOrder = cat.sortOrder,
                    isAdult = cat.isAdult,
                    isLocked = cat.isLocked,
                    isPinned = cat.isPinned,
                    itemCount = n,
                });
            }
            return result;
        }

        /// <summary>
        /// Lists replay channels for one category. Empty or "ALL" is handed to the CATCHUP branch
        /// of QueryLiveChannels. FAVORITES filters the favourite channels in memory. Any other id
        /// is queried directly, and unlike QueryLiveChannels, locked channels are left out even
        /// inside a chosen category.
        /// </summary>
        public List<LiveChannelEntity> QueryCatchupChannels(PlaylistEntity pl, PlaylistUserOverlay overlay, string categoryId, string query, int limit = 380) {
            if (string.IsNullOrEmpty(categoryId) || categoryId == "ALL")
                return QueryLiveChannels(pl, overlay, "CATCHUP", query, limit);
            var opened = GetOpened(pl);
            if (opened == null) return new List<LiveChannelEntity>();
            var livAllow = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var hiddenCh = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var ctrlMap = overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL").GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var q = (query ?? "").Trim();
            if (categoryId == "FAVORITES") {
                // Keeps favourites that have replay and are not locked. The query matches as a
                // case-insensitive substring of the channel name or category name, and an empty
                // query keeps them all.
                return QueryLiveByIds(pl, opened, overlay, overlay.favChannels, ctrlMap)
                    .Where(c => c.hasCatchup && !c.isLocked && (q.Length == 0 || (c.name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || (c.categoryName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Take(limit).ToList();
            }
            // A category outside the allow set returns an empty list before any SQL is built.
            if (livAllow != null && !livAllow.Contains(categoryId)) return new List<LiveChannelEntity>();
            var baseUrl = (pl.serverUrl ?? "").TrimEnd('/');
            var encUser = Uri.EscapeDataString(pl.username ?? "");
            var encPass = Uri.EscapeDataString(pl.password ?? "");
            var format = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
            var liveBasePath = baseUrl + "/live/" + encUser + "/" + encPass + "/";
            var liveExt = "." + format;
            // Same container swap as in QueryLiveChannels: m3u8 live gives ".ts" replay, anything
            // else gives ".m3u8".
            var catchupExt = format == "m3u8" ? ".ts" : ".m3u8";
            string sql;
            var pars = new List<string>();
            if (q.Length == 0) {
                sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE catchupDays > 0 AND categoryId = ? ORDER BY num ASC, rowid ASC LIMIT ?";
                pars.Add(categoryId);
                pars.Add(limit.ToString(CultureInfo.InvariantCulture));
            } else {
                sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE catchupDays > 0 AND categoryId = ? AND name LIKE ? ORDER BY num ASC, rowid ASC LIMIT ?";
                pars.Add(categoryId);
                pars.Add("%" + q + "%");
                pars.Add(limit.ToString(CultureInfo.InvariantCulture));
            }
            var res = new List<LiveChannelEntity>();
            var lockedCat = GetLockedCategoryIds(opened, "LIVE", overlay);
            lock (opened.QueryLock) {
                var stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return res;
                try {
                    for (int i = 0; i < pars.Count; i++) NativeSqlite.BindText(stmt, i + 1, pars[i]);
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW && res.Count < limit) {
                        var sid = NativeSqlite.ColString(stmt, 0);
                        if (string.IsNullOrEmpty(sid) || hiddenCh.Contains(sid)) continue;
                        var item = BuildLiveEntity(opened, pl.id, stmt, baseUrl, encUser, encPass, liveBasePath, liveExt, catchupExt, overlay, ctrlMap, lockedCat);
                        // Every channel BuildLiveEntity marks as locked is dropped, including ones
                        // in a category the user opened.
                        if (item.isLocked) continue;
                        res.Add(item);
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            AttachNowNextEpg(GetOpenedForEpg(pl) ?? opened, pl.id, res);
            return res.OrderByDescending(c => c.isPinned).ToList();
        }

        /// <summary>
        /// Looks up the stored replay source for one stream id. It returns an empty string when the
        /// catalogue is missing, the id is empty, prepare fails, no row matches or the column is
        /// null.
        /// </summary>
        public string GetCatchupSource(PlaylistEntity pl, string streamId) {
            var db = GetOpened(pl);
            if (db == null || string.IsNullOrEmpty(streamId)) return "";
            lock (db.QueryLock) {
                var stmt = NativeSqlite.Prepare(db.DbHandle, "SELECT catchupSource FROM live_catchup_meta WHERE streamId = ? LIMIT 1");
                if (stmt == IntPtr.Zero) return "";
                try {
                    NativeSqlite.BindText(stmt, 1, streamId);
                    // Returning from inside try still runs finally, so the statement is finalized
                    // before the value leaves.
                    if (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW) return NativeSqlite.ColString(stmt, 0) ?? "";
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            return "";
        }
    }

/*
 * Reads live channels, guide entries and on-demand movies from an opened SQLite catalog, and
 * merges in the user's overlay of favourites, watch history, hidden items, pins and locks. Live
 * lookups build each channel's playable URLs from the playlist's server and credentials, then
 * attach now, next and later guide entries in a second query. Movie browsing picks a SQL shape by
 * pseudo-category and search text, over-fetches, filters and deduplicates, then sorts in memory.
 * Variant lookup collects candidates from several title and TMDB queries into one map keyed by
 * stream id before a canonical-title match filters them. Every native statement is prepared,
 * stepped and finalized while holding the opened database's QueryLock.
 */
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Returns channels for up to 200 distinct ids, matched case-insensitively, in database row
        /// order rather than request order. Callers that query many batches can pass a prebuilt
        /// control map so the overlay is not regrouped on each call.
        /// </summary>
        public List<LiveChannelEntity> QueryLiveByIds(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay, IEnumerable<string> streamIds, Dictionary<string, UserMediaControlEntity> ctrlBySid = null)
        {
            // Blank ids are dropped and duplicates that differ only in case collapse to one, so
            // the IN list never binds the same id twice.
            var ids = streamIds?.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
            if (opened == null || ids == null || ids.Count == 0) return new List<LiveChannelEntity>();
            // When no map is passed, the first LIVE_CHANNEL control for each target id wins and
            // later duplicates are ignored.
            if (ctrlBySid == null)
                ctrlBySid = overlay.mediaControls
                    .Where(c => c.targetType == "LIVE_CHANNEL")
                    .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Credentials are percent-encoded once per call and reused for every row, e.g. a
            // username "a b" becomes "a%20b" in the path.
            string cleanBase = (pl.serverUrl ?? "").TrimEnd('/');
            string encU = Uri.EscapeDataString(pl.username ?? "");
            string encP = Uri.EscapeDataString(pl.password ?? "");
            // A missing stream format defaults to "ts", and the value is lower-cased so the "m3u8"
            // comparison below is exact.
            string ext = (string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant());
            string livePrefix = cleanBase + "/live/" + encU + "/" + encP + "/";
            string liveSuffix = "." + ext;
            // The fallback always uses the other container: a primary ".m3u8" gets a ".ts"
            // fallback, anything else gets ".m3u8".
            string hlsSuffix = ext == "m3u8" ? ".ts" : ".m3u8";

            // One "?" placeholder per id, e.g. three ids give "?,?,?", so ids are bound as
            // parameters rather than spliced into the SQL.
            string questionMarks = string.Join(",", ids.Select(_ => "?"));
            string sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE streamId IN (" + questionMarks + ")";

            var result = new List<LiveChannelEntity>();
            // The locked-category set is fetched before taking QueryLock, so it is not computed
            // while the statement lock is held.
            var lockedCats = GetLockedCategoryIds(opened, "LIVE", overlay);
            // The native handle is shared, so prepare, step and finalize must all run under this
            // lock; finalize in the finally block releases the statement even if row building
            // throws.
            lock (opened.QueryLock)
            {
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                // A failed prepare yields an empty list, not an exception.
                if (stmt == IntPtr.Zero) return result;
                try
                {
                    // SQLite parameters are 1-based, hence i + 1.
                    for (int i = 0; i < ids.Count; i++) NativeSqlite.BindText(stmt, i + 1, ids[i]);
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                    {
                        result.Add(BuildLiveEntity(opened, pl.id, stmt, cleanBase, encU, encP, livePrefix, liveSuffix, hlsSuffix, overlay, ctrlBySid, lockedCats));
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            // Guide data comes from the EPG database when one is opened for the playlist,
            // otherwise from the catalog itself; this runs after the catalog lock is released.
            AttachNowNextEpg(GetOpenedForEpg(pl) ?? opened, pl.id, result);
            return result;
        }

        /// <summary>
        /// Column indexes below must stay in step with the SELECT list used by the callers:
        /// streamId, num, name, logo, categoryId, epgId, catchupDays, relPath.
        /// </summary>
        private LiveChannelEntity BuildLiveEntity(OpenedCatalogDb opened, long playlistId, IntPtr stmt, string cleanBase, string encU, string encP, string livePrefix, string liveSuffix, string hlsSuffix, PlaylistUserOverlay overlay, Dictionary<string, UserMediaControlEntity> ctrlBySid, HashSet<string> lockedCats = null)
        {
            string streamId = NativeSqlite.ColString(stmt, 0);
            int num = NativeSqlite.ColInt(stmt, 1);
            string name = NativeSqlite.ColString(stmt, 2);
            string logo = NativeSqlite.ColString(stmt, 3);
            string categoryId = NativeSqlite.ColString(stmt, 4);
            string epgId = NativeSqlite.ColString(stmt, 5);
            int catchup = NativeSqlite.ColInt(stmt, 6);
            string relPath = NativeSqlite.ColString(stmt, 7);

            string streamUrl, fallback;
            // Without a stored path the URL is built from parts, e.g. stream 42 with ext ts gives
            // "{base}/live/{user}/{pass}/42.ts" plus fallback "…/42.m3u8".
            if (string.IsNullOrEmpty(relPath)) { streamUrl = livePrefix + streamId + liveSuffix; fallback = livePrefix + streamId + hlsSuffix; }
            else
            {
                // Stored paths may carry {U} and {P} tokens that take the encoded credentials;
                // such channels get no HLS fallback.
                string combined = relPath.Replace("{U}", encU).Replace("{P}", encP);
                if (combined.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase))
                    streamUrl = combined.Replace("|0|", "|" + playlistId.ToString(CultureInfo.InvariantCulture) + "|");
                else streamUrl = combined.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? combined : cleanBase + "/" + combined.TrimStart('/');
                fallback = "";
            }

            // Categories missing from the name map are labelled "General".
            string categoryName = opened.LiveCatNames.TryGetValue(categoryId, out string cn) ? cn : "General";
            ctrlBySid.TryGetValue(streamId, out var ctrl);
            overlay.recentChannels.TryGetValue(streamId, out long lastWatched);
            // A channel counts as locked if any single rule hits: a locked category, an adult
            // category, adult-looking channel or category text, or a per-channel lock control.
            bool adultLocked = (lockedCats != null && lockedCats.Contains(categoryId)) || opened.AdultLiveCatIds.Contains(categoryId) || IsAdultText(name) || IsAdultText(categoryName) || (ctrl?.isLocked ?? false);
            // Locked channels get an empty logo URL, so no artwork is loaded for them.
            return new LiveChannelEntity
            {
                uid = $"{playlistId}_live_{streamId}", playlistId = playlistId, streamId = streamId, num = num, name = name,
                logoUrl = adultLocked ? "" : opened.DecodeUrl(logo),
                categoryId = categoryId, categoryName = categoryName, epgChannelId = epgId,
                streamUrl = streamUrl, fallbackHlsUrl = fallback,
                hasCatchup = catchup > 0, catchupDays = catchup,
                isFavorite = overlay.favChannels.Contains(streamId), isPinned = ctrl?.isPinned ?? false,
                isLocked = adultLocked, lastWatchedAt = lastWatched
            };
        }

        /// <summary>
        /// Updates the given channels in place; each is keyed by its EPG id, or by its stream id
        /// when the EPG id is empty, and at most 180 distinct keys are queried.
        /// </summary>
        private void AttachNowNextEpg(OpenedCatalogDb opened, long playlistId, List<LiveChannelEntity> channels)
        {
            var epgIds = channels.Select(c => !string.IsNullOrEmpty(c.epgChannelId) ? c.epgChannelId : c.streamId)
                .Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(180).ToList();
            if (epgIds.Count == 0) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The window runs 64800 seconds, 18 hours, ahead of now.
            long ahead = now + 64800L;

            string inClause = string.Join(",", epgIds.Select(_ => "?"));
            // Programs overlap the window when they end after now and start before the horizon;
            // one that ends exactly at now is excluded.
            string sql = "SELECT rowid, channelEpgId, startEpochSec, endEpochSec, title, description FROM epg_programs " +
                         "WHERE channelEpgId IN (" + inClause + ") AND endEpochSec > ? AND startEpochSec < ? ORDER BY startEpochSec ASC";

            var grouped = new Dictionary<string, List<EpgProgramEntity>>(StringComparer.OrdinalIgnoreCase);
            lock (opened.QueryLock)
            {
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return;
                try
                {
                    // The id placeholders take positions 1..n, then now and the horizon take n+1
                    // and n+2, matching the order of "?" in the SQL.
                    int bi = 1;
                    foreach (string id in epgIds) NativeSqlite.BindText(stmt, bi++, id);
                    NativeSqlite.sqlite3_bind_int64(stmt, bi++, now);
                    NativeSqlite.sqlite3_bind_int64(stmt, bi++, ahead);

                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                    {
                        string epgKey = NativeSqlite.ColString(stmt, 1);
                        if (!grouped.TryGetValue(epgKey, out var list)) { list = new List<EpgProgramEntity>(); grouped[epgKey] = list; }
                        // Rows arrive sorted by start time, so keeping the first four per channel
                        // keeps the earliest overlapping programs, enough for now, next and later.
                        if (list.Count < 4) list.Add(new EpgProgramEntity
                        {
                            id = NativeSqlite.ColLong(stmt, 0), playlistId = playlistId, channelEpgId = epgKey,
                            startEpochSec = NativeSqlite.ColLong(stmt, 2), endEpochSec = NativeSqlite.ColLong(stmt, 3),
                            title = NativeSqlite.ColString(stmt, 4), description = NativeSqlite.ColString(stmt, 5)
                        });
                    }
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }

            foreach (var ch in channels)
            {
                string epgKey = !string.IsNullOrEmpty(ch.epgChannelId) ? ch.epgChannelId : ch.streamId;
                if (grouped.TryGetValue(epgKey, out var programs) && programs.Count > 0)
                {
                    // With programs 10:00–11:00 and 11:00–12:00 and now at 10:30, the first is the
                    // current program and the second is next; later stays null.
                    ch.nowProgram = programs.FirstOrDefault(p => p.startEpochSec <= now && p.endEpochSec >= now);
                    // Only programs starting strictly after now count as future, so the running
                    // program is never also reported as next.
                    var future = programs.Where(p => p.startEpochSec > now).OrderBy(p => p.startEpochSec).ToList();
                    ch.nextProgram = future.Count > 0 ? future[0] : null;
                    ch.laterProgram = future.Count > 1 ? future[1] : null;
                }
            }
        }

        /// <summary>
        /// Returns up to 60 programs for one guide key that overlap the range from fromSec to
        /// toSec, earliest first; a missing database or empty key gives an empty list.
        /// </summary>
        public List<EpgProgramEntity> QueryChannelPrograms(PlaylistEntity pl, string epgKey, long fromSec, long toSec)
        {
            OpenedCatalogDb opened = GetOpenedForEpg(pl);
            var result = new List<EpgProgramEntity>();
            if (opened == null || string.IsNullOrEmpty(epgKey)) return result;
            const string sql = "SELECT rowid, channelEpgId, startEpochSec, endEpochSec, title, description FROM epg_programs WHERE channelEpgId = ? AND endEpochSec > ? AND startEpochSec < ? ORDER BY startEpochSec ASC LIMIT 60";
            lock (opened.QueryLock)
            {
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                if (stmt == IntPtr.Zero) return result;
                try
                {
                    NativeSqlite.BindText(stmt, 1, epgKey); NativeSqlite.sqlite3_bind_int64(stmt, 2, fromSec); NativeSqlite.sqlite3_bind_int64(stmt, 3, toSec);
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                        result.Add(new EpgProgramEntity { id = NativeSqlite.ColLong(stmt, 0), playlistId = pl.id, channelEpgId = NativeSqlite.ColString(stmt, 1), startEpochSec = NativeSqlite.ColLong(stmt, 2), endEpochSec = NativeSqlite.ColLong(stmt, 3), title = NativeSqlite.ColString(stmt, 4), description = NativeSqlite.ColString(stmt, 5) });
                }
                finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            return result;
        }

        /// <summary>
        /// FAVORITES and CONTINUE read ids from the overlay; every other value runs a catalog
        /// query, then the chosen sort is applied in memory.
        /// </summary>
        public List<VodMovieEntity> QueryMovies(PlaylistEntity pl, PlaylistUserOverlay overlay, string categoryId, string query, string sort, int limit = 240)
        {
            OpenedCatalogDb opened = GetOpened(pl);
            if (opened == null) return new List<VodMovieEntity>();
            // Null means no category restriction applies; a non-null set limits which categories
            // may be shown and widens the over-fetch below.
            var allowed = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            var hideSet = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "MOVIE" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            List<VodMovieEntity> movies;
            // Favourites go through the id lookup, which passes no category set and an empty
            // hidden set.
            if (categoryId == "FAVORITES") movies = QueryMoviesByIds(pl, opened, overlay, overlay.favMovies);
            else if (categoryId == "CONTINUE")
            {
                // The 80 most recently watched ids are requested, and the result is re-sorted
                // because the IN query does not return rows in request order.
                var requested = overlay.movieWatches.OrderByDescending(kv => kv.Value.lastWatchedAt).Select(kv => kv.Key).Take(80);
                movies = QueryMoviesByIds(pl, opened, overlay, requested).OrderByDescending(m => m.lastWatchedAt).ToList();
            }
            else
            {
                string q = (query ?? "").Trim();
                string sql; var args = new List<string>();
                if (categoryId == "RECENTLY_ADDED")
                {
                    // With a category restriction more rows are fetched, five times the limit up
                    // to 20000, e.g. 240 becomes 1200.
                    int recentLimit = allowed == null ? limit : Math.Min(20000, limit * 5);
                    if (q.Length == 0) { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies ORDER BY addedAt DESC, rowid DESC LIMIT ?"; args.Add(recentLimit.ToString(CultureInfo.InvariantCulture)); }
                    else { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY addedAt DESC, rowid DESC LIMIT ?"; args.Add("%" + q + "%"); args.Add("%" + q + "%"); args.Add(recentLimit.ToString(CultureInfo.InvariantCulture)); }
                }
                else if (!string.IsNullOrEmpty(categoryId) && categoryId != "ALL")
                {
                    // A category outside the allowed set returns nothing without querying.
                    if (allowed != null && !allowed.Contains(categoryId)) return new List<VodMovieEntity>();
                    if (q.Length == 0) { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE categoryId = ? ORDER BY rowid ASC LIMIT ?"; args.Add(categoryId); args.Add(limit.ToString(CultureInfo.InvariantCulture)); }
                    else { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE categoryId = ? AND (name LIKE ? OR cleanTitle LIKE ?) ORDER BY rowid ASC LIMIT ?"; args.Add(categoryId); args.Add("%" + q + "%"); args.Add("%" + q + "%"); args.Add(limit.ToString(CultureInfo.InvariantCulture)); }
                }
                else
                {
                    int allLimit = allowed == null ? limit : Math.Min(20000, limit * 5);
                    if (q.Length == 0) { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies ORDER BY rowid ASC LIMIT ?"; args.Add(allLimit.ToString(CultureInfo.InvariantCulture)); }
                    else { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY rowid ASC LIMIT ?"; args.Add("%" + q + "%"); args.Add("%" + q + "%"); args.Add(allLimit.ToString(CultureInfo.InvariantCulture)); }
                }
                bool isNeutralCategory = string.IsNullOrEmpty(categoryId) || categoryId == "ALL" || categoryId == "RECENTLY_ADDED";
                // queryLimit is three times the limit, capped at 3600, e.g. 240 gives 720.
                int queryLimit = Math.Min(3600, limit * 3);
                // Only a trailing LIMIT argument equal to the plain limit is raised; with limit
                // 240 a category query's "240" becomes "720", while an unrestricted ALL or
                // RECENTLY_ADDED query's "1200" is left unchanged.
                if (args.Count > 0 && args[args.Count - 1] == limit.ToString(CultureInfo.InvariantCulture)) args[args.Count - 1] = queryLimit.ToString(CultureInfo.InvariantCulture);
                movies = DeduplicateMovies(RunVodQuery(pl, opened, overlay, sql, args, allowed, hideSet, queryLimit, isNeutralCategory), limit);
            }

            switch (sort)
            {
                case "TOP_RATED": return movies.OrderByDescending(m => m.rating).ToList();
                // Years that do not parse rank as 0 and sink to the end; equal years fall back to
                // the newest addedAt.
                case "NEWEST": return movies.OrderByDescending(m => int.TryParse(m.year, out var yr) ? yr : 0).ThenByDescending(m => m.addedAt).ToList();
                // Titles sort by cleanTitle, or by the raw name when no clean title is stored.
                case "A_TO_Z": return movies.OrderBy(m => string.IsNullOrEmpty(m.cleanTitle) ? m.name : m.cleanTitle).ToList();
                default: return movies;
            }
        }

        /// <summary>
        /// Looks up at most 200 distinct ids with no category set and an empty hidden set, so
        /// favourites and history are returned whatever their category or hidden flag.
        /// </summary>
        public List<VodMovieEntity> QueryMoviesByIds(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay, IEnumerable<string> idsEnum)
        {
            var ids = idsEnum?.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
            if (opened == null || ids == null || ids.Count == 0) return new List<VodMovieEntity>();
            string qm = string.Join(",", ids.Select(_ => "?"));
            string sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE streamId IN (" + qm + ")";
            return RunVodQuery(pl, opened, overlay, sql, ids, null, new HashSet<string>(), 200, false);
        }

        /// <summary>
        /// Ranks by the highest tier found in the combined upper-cased text: "Movie 1080p" gives 2,
        /// and "4K 1080P" gives 3 because higher tiers are tested first.
        /// </summary>
        private static int QualityRankForEdition(string ed, string name, string cat)
        {
            string h = (ed + " " + name + " " + cat).ToUpperInvariant();
            if (h.Contains("4K") || h.Contains("UHD") || h.Contains("2160P")) return 3;
            if (h.Contains("1080P") || h.Contains("FHD")) return 2;
            // The leading space in " HD" stops words that merely contain "HD" from matching here.
            if (h.Contains("720P") || h.Contains(" HD")) return 1;
            return 0;
        }

        /// <summary>
        /// Collects candidates into a map keyed by stream id, so a movie found by several queries
        /// appears once and the last query's copy is kept.
        /// </summary>
        public List<VodMovieEntity> FindMovieVariants(PlaylistEntity pl, PlaylistUserOverlay overlay, string cleanTitle, int tmdbId, string rawName = "", string seedStreamId = "")
        {
            var opened = GetOpened(pl);
            if (opened == null) return new List<VodMovieEntity>();
            var allowed = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            var map = new Dictionary<string, VodMovieEntity>(StringComparer.OrdinalIgnoreCase);

            // Variants cached under "playlistId|seedStreamId" seed the map before any database
            // query.
            if (!string.IsNullOrEmpty(seedStreamId) && _platformMovieVariants.TryGetValue($"{pl.id}|{seedStreamId}", out var cachedVariants) && cachedVariants != null)
            {
                foreach (var variant in cachedVariants)
                    map[variant.streamId] = variant;
            }

            string sanitizedCleanTitle = SanitizeCleanDisplayTitle(cleanTitle, rawName);
            // Both the given title and its sanitized form are tried, trimmed and
            // case-insensitively deduplicated, and blank titles are skipped.
            foreach (string title in new[] { cleanTitle, sanitizedCleanTitle }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                const string exactMatchSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE cleanTitle = ? COLLATE NOCASE LIMIT 100";
                foreach (var movie in RunVodQuery(pl, opened, overlay, exactMatchSql, new List<string> { title }, allowed, new HashSet<string>(), 100, false))
                    map[movie.streamId] = movie;

                // Prefix matching, e.g. "Alien%", only runs for titles of three or more characters
                // so short titles do not pull in broad matches.
                if (title.Length >= 3)
                {
                    const string prefixMatchSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE cleanTitle LIKE ? COLLATE NOCASE LIMIT 100";
                    foreach (var movie in RunVodQuery(pl, opened, overlay, prefixMatchSql, new List<string> { title + "%" }, allowed, new HashSet<string>(), 100, false))
                        map[movie.streamId] = movie;
                }
            }

            // A TMDB id of zero or less is treated as unknown and skipped.
            if (tmdbId > 0)
            {
                const string tmdbSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE tmdbId = ? LIMIT 100";
                foreach (var movie in RunVodQuery(pl, opened, overlay, tmdbSql, new List<string> { tmdbId.ToString(CultureInfo.InvariantCulture) }, allowed, new HashSet<string>(), 100, false))
                    map[movie.streamId] = movie;
            }

            string targetKey = CanonicalDedupeKey(cleanTitle, rawName);
            // Trailing spaces force whole-word prefixes, so "matrix" does not match "matrixx".
            // Target "matrix" matches "matrix reloaded" because its WordCount of 2 is at most 1
            // plus the target's 1, but not "matrix reloaded extended". A shared positive TMDB id
            // also matches.
            bool matchesTarget(VodMovieEntity movie)
            {
                string movieCanonical = CanonicalDedupeKey(movie.cleanTitle, movie.name);
                if (movieCanonical.Equals(targetKey, StringComparison.OrdinalIgnoreCase)) return true;
                string left = targetKey + " ";
                string right = movieCanonical + " ";
                if (left.StartsWith(right, StringComparison.OrdinalIgnoreCase)) return true;
                if (right.StartsWith(left, StringComparison.OrdinalIgnoreCase) && WordCount(movieCanonical) <= WordCount(targetKey) + 1) return true;
                return movie.tmdbId > 0 && tmdbId > 0 && movie.tmdbId == tmdbId;
            }
            // Re-evaluated after each extra search so later queries' candidates are included;
            // duplicates are removed with MovieVariantComparer.
            System.Collections.Generic.List<VodMovieEntity> alternates() => map.Values.Where(matchesTarget).Distinct(new MovieVariantComparer()).ToList();

            var exact = alternates();
            // More than one match already gives a choice of versions, so the broader searches are
            // skipped.
            if (exact.Count > 1) return exact;

            // Safety net (movie side only): when exact/prefix/tmdb all miss — e.g. release naming like
            // "Movie - Edition.Group" vs TMDB-clean "Movie" — run one broader pattern query and keep only
            // candidates that canonically match the seed identity.
            string corePattern = BuildCoreLikePattern(cleanTitle, rawName);
            // The core pattern runs only when it is at least five characters long, limiting how
            // much it can match.
            if (corePattern.Length >= 5)
            {
                const string coreSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE cleanTitle LIKE ? COLLATE NOCASE LIMIT 140";
                foreach (var movie in RunVodQuery(pl, opened, overlay, coreSql, new List<string> { corePattern }, allowed, new HashSet<string>(), 140, false))
                    map[movie.streamId] = movie;
                // The raw-name search runs only if the cleanTitle pattern still leaves at most one
                // match.
                if (alternates().Count <= 1)
                {
                    const string nameSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE name LIKE ? LIMIT 140";
                    foreach (var movie in RunVodQuery(pl, opened, overlay, nameSql, new List<string> { corePattern }, allowed, new HashSet<string>(), 140, false))
                        map[movie.streamId] = movie;
                }
            }
            // This result may hold one movie or none when nothing else matched.
            return alternates();
        }

    }

/*
 * Reads movie, series and TV guide rows from an opened SQLite catalogue through native statement
 * calls, and turns them into entities or dictionaries for the player. The actor-credit lookups
 * match by TMDB id first and then by clean title. Both merge rows by id until a limit is reached,
 * and both go through row readers that drop hidden, disallowed and locked items. The guide search
 * finds programmes in the next two days, then joins them to live channels in a second query. Each
 * native statement runs while holding its catalogue's QueryLock and is finalized in a finally
 * block.
 */
    public partial class WinSqliteTurboManager {
        /// <summary>
        /// Two passes feed one dictionary keyed by streamId, ignoring case: TMDB ids first, then
        /// titles, but titles only if fewer than limit movies were found. The first row seen for a
        /// streamId wins, so id matches keep priority over title matches. Example: with limit 64
        /// and 50 id hits, up to 14 title hits can be added.
        /// </summary>
        public List<VodMovieEntity> QueryMoviesByActorCredits(PlaylistEntity pl, PlaylistUserOverlay overlay, IEnumerable<int> tmdbIds, IEnumerable<string> titles, int limit = 64) {
            OpenedCatalogDb opened = GetOpened(pl);
            // A playlist with no opened catalogue yields an empty list rather than null.
            if (opened == null) return new List<VodMovieEntity>();
            var allowed = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            // Movie ids the user has hidden; RunVodQuery skips rows whose streamId is in this set,
            // ignoring case.
            var hiddenIds = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "MOVIE" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var byStreamId = new Dictionary<string, VodMovieEntity>(StringComparer.OrdinalIgnoreCase);

            // Non-positive ids are dropped, and at most 180 distinct ids are kept, so the IN list
            // has no more than 180 placeholders.
            var ids = (tmdbIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().Take(180).ToList();
            if (ids.Count > 0) {
                // One "?" per id; the values are bound later as text by RunVodQuery, so only
                // placeholders enter the SQL string.
                var placeholders = string.Join(",", ids.Select(_ => "?"));
                // The SQL LIMIT of 140 matches the row cap passed to RunVodQuery below; the
                // highest rated rows come first, then the most recently added.
                var sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE tmdbId IN (" + placeholders + ") ORDER BY rating10 DESC, addedAt DESC LIMIT 140";
                // Invariant culture keeps the numbers free of locale-specific formatting.
                var binds = ids.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
                // excludeLocked drops adult or user-locked movies, so credit results contain no
                // locked entries.
                foreach (var row in RunVodQuery(pl, opened, overlay, sql, binds, allowed, hiddenIds, 140, excludeLocked: true)) {
                    if (!byStreamId.ContainsKey(row.streamId)) byStreamId[row.streamId] = row;
                    // RunVodQuery has already built its whole list, so breaking here only caps the
                    // merge.
                    if (byStreamId.Count >= limit) break;
                }
            }

            // Blank titles are removed and the rest are trimmed, deduplicated ignoring case, and
            // capped at 80. Example: [" Heat ", "heat", ""] becomes ["Heat"].
            var trimmedTitles = (titles ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(80).ToList();
            // The title pass runs only when the id pass left room and at least one title remains.
            if (byStreamId.Count < limit && trimmedTitles.Count > 0) {
                var placeholders = string.Join(",", trimmedTitles.Select(_ => "?"));
                // COLLATE NOCASE makes the cleanTitle comparison ignore ASCII case, in step with
                // the case-insensitive dedup of the titles.
                var sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE cleanTitle COLLATE NOCASE IN (" + placeholders + ") ORDER BY rating10 DESC, addedAt DESC LIMIT 100";
                foreach (var row in RunVodQuery(pl, opened, overlay, sql, trimmedTitles, allowed, hiddenIds, 100, excludeLocked: true)) {
                    if (!byStreamId.ContainsKey(row.streamId)) byStreamId[row.streamId] = row;
                    if (byStreamId.Count >= limit) break;
                }
            }
            // Take(limit) also covers a limit of zero. The id loop adds one row before its check
            // stops it, the title pass is skipped, and Take(0) then returns an empty list.
            return byStreamId.Values.Take(limit).ToList();
        }

        /// <summary>
        /// Uses the same two-pass merge as the movie lookup, but for series keyed by seriesId. The
        /// id pass keeps up to 160 ids and reads at most 120 rows, and the title pass reads at most
        /// 100. Rows come from RunSeriesQuery with locked series excluded.
        /// </summary>
        public List<SeriesEntity> QuerySeriesByActorCredits(PlaylistEntity pl, PlaylistUserOverlay overlay, IEnumerable<int> tmdbIds, IEnumerable<string> titles, int limit = 64) {
            OpenedCatalogDb opened = GetOpened(pl);
            if (opened == null) return new List<SeriesEntity>();
            var allowed = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            var hiddenIds = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "SERIES" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var byId = new Dictionary<string, SeriesEntity>(StringComparer.OrdinalIgnoreCase);

            // Non-positive ids are dropped, and at most 160 distinct ids go into the IN list.
            var ids = (tmdbIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().Take(160).ToList();
            if (ids.Count > 0) {
                var placeholders = string.Join(",", ids.Select(_ => "?"));
                // For series, lastModified breaks ties after rating, where movies use addedAt.
                var sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE tmdbId IN (" + placeholders + ") ORDER BY rating10 DESC, lastModified DESC LIMIT 120";
                var binds = ids.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
                foreach (var row in RunSeriesQuery(pl, opened, overlay, sql, binds, allowed, hiddenIds, 120, excludeLocked: true)) {
                    if (!byId.ContainsKey(row.seriesId)) byId[row.seriesId] = row;
                    if (byId.Count >= limit) break;
                }
            }

            // Titles are cleaned the same way as in the movie lookup: trimmed, deduplicated
            // ignoring case, and capped at 80.
            var trimmedTitles = (titles ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(80).ToList();
            if (byId.Count < limit && trimmedTitles.Count > 0) {
                var placeholders = string.Join(",", trimmedTitles.Select(_ => "?"));
                var sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE cleanTitle COLLATE NOCASE IN (" + placeholders + ") ORDER BY rating10 DESC, lastModified DESC LIMIT 100";
                foreach (var row in RunSeriesQuery(pl, opened, overlay, sql, trimmedTitles, allowed, hiddenIds, 100, excludeLocked: true)) {
                    if (!byId.ContainsKey(row.seriesId)) byId[row.seriesId] = row;
                    if (byId.Count >= limit) break;
                }
            }
            // Take(limit) applies the cap once more; with a limit of zero it empties the one row
            // the id loop adds.
            return byId.Values.Take(limit).ToList();
        }

        /// <summary>
        /// Returns programmes that are airing now or start soon and whose title contains the query,
        /// sorted by start time, each as a dictionary with channel details. A null playlist, or a
        /// query shorter than two characters after trimming, gives an empty list.
        /// </summary>
        public List<Dictionary<string, object>> SearchEpgPrograms(
            PlaylistEntity pl,
            PlaylistUserOverlay overlay,
            string query,
            int limit = 80) {
            var results = new List<Dictionary<string, object>>();
            var q = (query ?? "").Trim();
            if (pl == null || q.Length < 2) return results;

            OpenedCatalogDb liveOpened = GetOpened(pl);
            // Guide data may sit in its own database; when there is none the catalogue database is
            // searched, and with neither nothing is searched.
            OpenedCatalogDb epgOpened = GetOpenedForEpg(pl) ?? liveOpened;
            if (epgOpened == null) return results;

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The search window runs from now to 172800 seconds (two days) ahead.
            long until = now + (2 * 24 * 3600);

            // Matches are buffered so the guide lock is released before the channel lookup takes
            // the live catalogue lock.
            var matches = new List<(string epgId, long start, long end, string title, string desc)>();
            lock (epgOpened.QueryLock) {
                // The WHERE clause keeps programmes that have not yet ended and that start within
                // the window, so programmes already airing are included.
                IntPtr stmt = NativeSqlite.Prepare(epgOpened.DbHandle,
                    "SELECT channelEpgId, startEpochSec, endEpochSec, title, description FROM epg_programs " +
                    "WHERE endEpochSec > ? AND startEpochSec <= ? AND title LIKE ? ORDER BY startEpochSec LIMIT ?");
                if (stmt != IntPtr.Zero) {
                    try {
                        NativeSqlite.sqlite3_bind_int64(stmt, 1, now);
                        NativeSqlite.sqlite3_bind_int64(stmt, 2, until);
                        // The query is wrapped in % for a substring match; SQLite LIKE ignores
                        // ASCII case by default.
                        NativeSqlite.BindText(stmt, 3, "%" + q + "%");
                        // Twice the limit is fetched to leave slack for rows dropped below; with
                        // limit 80, up to 160 rows are read, and the output is cut to 80 later.
                        NativeSqlite.sqlite3_bind_int64(stmt, 4, limit * 2);
                        while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW) {
                            var epgId = NativeSqlite.ColString(stmt, 0);
                            long start = NativeSqlite.ColLong(stmt, 1);
                            long end = NativeSqlite.ColLong(stmt, 2);
                            var title = NativeSqlite.ColString(stmt, 3);
                            var desc = NativeSqlite.ColString(stmt, 4);
                            // Rows without a channel id or a title are dropped, and a missing
                            // description becomes "".
                            if (!string.IsNullOrEmpty(epgId) && !string.IsNullOrEmpty(title))
                                matches.Add((epgId, start, end, title, desc ?? ""));
                        }
                    } finally { NativeSqlite.sqlite3_finalize(stmt); }
                }
            }
            // The SQL picks the earliest rows, which are sorted here by start time before they are
            // trimmed to limit.
            matches.Sort((a, b) => a.start.CompareTo(b.start));
            if (matches.Count == 0) return results;

            // Channel details keyed by guide id, ignoring case.
            var byEpgId = new Dictionary<string, (string sid, string name, string logo)>(StringComparer.OrdinalIgnoreCase);
            if (liveOpened != null) {
                // At most 90 distinct guide ids are looked up. Programmes on other ids get no
                // channel entry and fall back to the defaults below; matches is non-empty here, so
                // the IN list has at least one placeholder.
                var idList = matches.Select(m => m.epgId).Distinct(StringComparer.OrdinalIgnoreCase).Take(90).ToList();
                var placeholders = string.Join(",", idList.Select(_ => "?"));
                var lockedCats = GetLockedCategoryIds(liveOpened, "LIVE", overlay);
                lock (liveOpened.QueryLock) {
                    // Reads up to 200 channel rows whose guide id is in the list.
                    IntPtr stmt = NativeSqlite.Prepare(liveOpened.DbHandle,
                        "SELECT streamId, name, logo, categoryId, epgId FROM live_channels WHERE epgId IN (" + placeholders + ") LIMIT 200");
                    if (stmt != IntPtr.Zero) {
                        try {
                            for (var i = 0; i < idList.Count; i++) NativeSqlite.BindText(stmt, i + 1, idList[i]);
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW) {
                                var sid = NativeSqlite.ColString(stmt, 0);
                                var name = NativeSqlite.ColString(stmt, 1);
                                var logo = liveOpened.DecodeUrl(NativeSqlite.ColString(stmt, 2));
                                var cat = NativeSqlite.ColString(stmt, 3);
                                var epg = NativeSqlite.ColString(stmt, 4);
                                // Channels are skipped if their category is locked, if IsAdultText
                                // flags their name, or if they have no guide id. Their programmes
                                // then show without a stream id or logo.
                                if (lockedCats.Contains(cat) || IsAdultText(name) || string.IsNullOrEmpty(epg)) continue;
                                // When several channels share a guide id, the first row read
                                // supplies the name, stream id and logo.
                                if (!byEpgId.ContainsKey(epg)) byEpgId[epg] = (sid, name, CloudAndIptvManager.NormalizeMediaImageUrl(logo));
                            }
                        } finally { NativeSqlite.sqlite3_finalize(stmt); }
                    }
                }
            }

            foreach (var m in matches) {
                // On a miss, ch stays the default tuple with all fields null. The fallbacks then
                // give an empty stream id and logo, and the guide id is used as the channel name.
                byEpgId.TryGetValue(m.epgId, out var ch);
                // isLiveNow is true when start <= now < end. Example: now 1000 with start 900 and
                // end 1200 gives true, while start 1100 gives false.
                results.Add(new Dictionary<string, object> {
                    ["channelEpgId"] = m.epgId,
                    ["channelStreamId"] = ch.sid ?? "",
                    ["channelName"] = ch.name ?? m.epgId,
                    ["channelLogo"] = ch.logo ?? "",
                    ["startEpochSec"] = m.start,
                    ["endEpochSec"] = m.end,
                    ["title"] = m.title,
                    ["description"] = m.desc,
                    ["isLiveNow"] = m.start <= now && m.end > now,
                });
                // Output stops at limit even when more matches were fetched.
                if (results.Count >= limit) break;
            }
            return results;
        }
        /// <summary>
        /// Binds every value as text and reads columns by fixed position: 0 streamId, 1 name, 2
        /// cleanTitle, 3 year, 4 poster, 5 categoryId, 6 ext, 7 tmdbId, 8 rating10, 9 addedAt, 10
        /// relPath. Any caller's SELECT list must keep this order. Reading stops once limit rows
        /// have been accepted.
        /// </summary>
        private List<VodMovieEntity> RunVodQuery(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay, string sql, List<string> binds, HashSet<string> allowed, HashSet<string> hiddenIds, int limit, bool excludeLocked = false) {
            var baseUrl = (pl.serverUrl ?? "").TrimEnd('/');
            var usernameEnc = Uri.EscapeDataString(pl.username ?? "");
            var passwordEnc = Uri.EscapeDataString(pl.password ?? "");
            // The default stream path is the server, then "/movie/", then the percent-escaped
            // username and password. The server's trailing slash is removed first, so no double
            // slash appears.
            var moviePrefix = baseUrl + "/movie/" + usernameEnc + "/" + passwordEnc + "/";
            var lockedCatIds = GetLockedCategoryIds(opened, "VOD", overlay);
            // Builds one control per targetId, ignoring case; if targetIds repeat, the first
            // control is kept.
            var controlsByStreamId = overlay.mediaControls
                .Where(c => c.targetType == "MOVIE")
                .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var results = new List<VodMovieEntity>();
            lock (opened.QueryLock) {
                IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                // If the statement cannot be prepared an empty list is returned, and leaving the
                // lock block releases the lock.
                if (stmt == IntPtr.Zero) return results;
                try {
                    // SQLite bind positions start at 1, hence i + 1.
                    for (int i = 0; i < binds.Count; i++) NativeSqlite.BindText(stmt, i + 1, binds[i]);
                    // The count check comes after sqlite3_step, so one extra row is stepped before
                    // the loop ends at limit.
                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW && results.Count < limit) {
                        string streamId = NativeSqlite.ColString(stmt, 0);
                        string catId = NativeSqlite.ColString(stmt, 5);
                        if (string.IsNullOrEmpty(streamId) || hiddenIds.Contains(streamId)) continue;
                        // A null allowed set means no category filter.
                        if (allowed != null && !allowed.Contains(catId)) continue;

                        string name = NativeSqlite.ColString(stmt, 1);
                        string cleanTitle = NativeSqlite.ColString(stmt, 2);
                        string year = NativeSqlite.ColString(stmt, 3);
                        string posterEnc = NativeSqlite.ColString(stmt, 4);
                        // A missing container extension defaults to mp4.
                        string ext = NativeSqlite.ColString(stmt, 6); if (string.IsNullOrEmpty(ext)) ext = "mp4";
                        int tmdbId = NativeSqlite.ColInt(stmt, 7);
                        // The rating is stored in tenths: 75 becomes 7.5 in the entity below.
                        int ratingTenths = NativeSqlite.ColInt(stmt, 8);
                        long addedAt = NativeSqlite.ColLong(stmt, 9);
                        string relPath = NativeSqlite.ColString(stmt, 10);

                        // Example: with an empty relPath, streamId 12 and ext mkv, the URL is the
                        // movie prefix followed by "12.mkv".
                        string streamUrl;
                        if (string.IsNullOrEmpty(relPath))
                            streamUrl = moviePrefix + streamId + "." + ext;
                        else {
                            var rp = relPath.Replace("{U}", usernameEnc).Replace("{P}", passwordEnc);
                            if (rp.StartsWith("stalker://", StringComparison.OrdinalIgnoreCase)) streamUrl = rp.Replace("|0|", "|" + pl.id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|");
                            else if (rp.StartsWith("http", StringComparison.OrdinalIgnoreCase)) streamUrl = rp;
                            else streamUrl = baseUrl + "/" + rp.TrimStart('/');
                        }

                        string catName;
                        // An unknown category id falls back to the name "Movies".
                        catName = opened.VodCatNames.TryGetValue(catId, out catName) ? catName : "Movies";
                        overlay.movieWatches.TryGetValue(streamId, out CloudMovieProgress watch);
                        overlay.enrichedMovies.TryGetValue(streamId, out VodMovieEntity enriched);
                        controlsByStreamId.TryGetValue(streamId, out UserMediaControlEntity control);
                        // A movie counts as adult if its category is locked or IsAdultText flags
                        // its name or category name. It is locked if adult or if the user's
                        // control locks it.
                        bool isAdult = lockedCatIds.Contains(catId) || IsAdultText(name) || IsAdultText(catName);
                        bool isLocked = isAdult || control?.isLocked == true;
                        // Locked rows are skipped before they count toward limit, so the cap
                        // applies only to kept rows.
                        if (excludeLocked && isLocked) continue;
                        // Locked entries get no poster, backdrop, logo or cast. Enriched data
                        // supplies the poster when it has one and the rating when its rating is
                        // positive; otherwise the rating is rating10 / 10. A positive catalogue
                        // tmdbId takes precedence over the enriched one.
                        results.Add(new VodMovieEntity {
                            uid = pl.id + "_vod_" + streamId,
                            playlistId = pl.id,
                            streamId = streamId,
                            name = name,
                            cleanTitle = string.IsNullOrEmpty(cleanTitle) ? name : cleanTitle,
                            year = year,
                            posterUrl = isLocked ? "" : !string.IsNullOrEmpty(enriched?.posterUrl) ? enriched.posterUrl : opened.DecodeUrl(posterEnc),
                            backdropUrl = isLocked ? "" : enriched?.backdropUrl ?? "",
                            clearLogoUrl = isLocked ? "" : enriched?.clearLogoUrl ?? "",
                            categoryId = catId,
                            categoryName = catName,
                            containerExtension = ext,
                            streamUrl = streamUrl,
                            tmdbId = tmdbId > 0 ? tmdbId : enriched?.tmdbId,
                            rating = enriched != null && enriched.rating > 0 ? enriched.rating : ratingTenths / 10.0,
                            plot = enriched?.plot ?? "",
                            tagline = enriched?.tagline ?? "",
                            genres = enriched?.genres ?? "",
                            cast = isLocked ? new List<CastMemberDto>() : enriched?.cast ?? new List<CastMemberDto>(),
                            director = enriched?.director ?? "",
                            durationSecs = enriched?.durationSecs ?? 0,
                            trailerKey = enriched?.trailerKey ?? "",
                            addedAt = addedAt,
                            isAdult = isAdult,
                            isFavorite = overlay.favMovies.Contains(streamId),
                            isLocked = isLocked,
                            isPinned = control?.isPinned == true,
                            watchProgressMs = watch?.progressMs ?? 0L,
                            watchDurationMs = watch?.durationMs ?? 0L,
                            lastWatchedAt = watch?.lastWatchedAt ?? 0L,
                            tmdbEnriched = enriched != null,
                            editionLabel = DetectEditionBadge(name)
                        });
                    }
                } finally { NativeSqlite.sqlite3_finalize(stmt); }
            }
            return results;
        }

        /// <summary>
        /// FAVORITES and CONTINUE fetch series by id through QuerySeriesByIds. Other category
        /// values build one SQL query, run it through RunSeriesQuery, and pass the rows to
        /// DeduplicateSeries with the limit. The sort is applied last, whichever branch produced
        /// the results.
        /// </summary>
        public List<SeriesEntity> QuerySeries(PlaylistEntity pl, PlaylistUserOverlay overlay, string categoryId, string query, string sort, int limit = 240) {
            OpenedCatalogDb opened = GetOpened(pl);
            if (opened == null) return new List<SeriesEntity>();
            var allowed = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            var hiddenIds = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "SERIES" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            List<SeriesEntity> results;

            if (categoryId == "FAVORITES") {
                results = QuerySeriesByIds(pl, opened, overlay, overlay.favSeries);
            } else if (categoryId == "CONTINUE") {
                // Continue-watching ids come from episode watches, most recently updated first;
                // after dedup each series keeps its most recent position.
                var recentSeriesIds = (overlay.episodeWatches ?? new List<EpisodeWatchEntity>())
                    .OrderByDescending(e => e.updatedAt)
                    .Select(e => e.seriesId)
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                results = QuerySeriesByIds(pl, opened, overlay, recentSeriesIds);
            } else {
                var search = (query ?? "").Trim();
                string sql;
                var binds = new List<string>();
                bool isSpecificCategory = !string.IsNullOrEmpty(categoryId) && categoryId != "ALL";

                if (categoryId == "RECENTLY_ADDED") {
                    // When a category filter applies, five times the limit is scanned, capped at
                    // 20000, because filtered rows are dropped after reading. Example: limit 240
                    // gives 1200.
                    int recentScan = allowed == null ? limit : Math.Min(20000, limit * 5);
                    if (search.Length == 0) {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series ORDER BY lastModified DESC, rowid DESC LIMIT ?";
                        binds.Add(recentScan.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    } else {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY lastModified DESC, rowid DESC LIMIT ?";
                        binds.Add("%" + search + "%");
                        binds.Add("%" + search + "%");
                        binds.Add(recentScan.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                } else if (isSpecificCategory) {
                    // A category the playlist does not allow returns an empty list at once, before
                    // any query or sort.
                    if (allowed != null && !allowed.Contains(categoryId)) return new List<SeriesEntity>();
                    if (search.Length == 0) {
                        // Ordering by rowid ascending keeps the catalogue's insertion order.
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE categoryId = ? ORDER BY rowid ASC LIMIT ?";
                        binds.Add(categoryId); binds.Add(limit.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    } else {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE categoryId = ? AND (name LIKE ? OR cleanTitle LIKE ?) ORDER BY rowid ASC LIMIT ?";
                        binds.Add(categoryId); binds.Add("%" + search + "%"); binds.Add("%" + search + "%"); binds.Add(limit.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                } else {
                    int scanLimit = allowed == null ? limit : Math.Min(20000, limit * 5);
                    if (search.Length == 0) {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series ORDER BY rowid ASC LIMIT ?";
                        binds.Add(scanLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    } else {
                        sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY rowid ASC LIMIT ?";
                        binds.Add("%" + search + "%"); binds.Add("%" + search + "%"); binds.Add(scanLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                // Only group views (empty, ALL, RECENTLY_ADDED) exclude locked series; a single
                // chosen category keeps them.
                bool isGroupFilter = string.IsNullOrEmpty(categoryId) || categoryId == "ALL" || categoryId == "RECENTLY_ADDED";
                // Example: limit 240 gives 720; the value is capped at 3600.
                int queryLimit = Math.Min(3600, limit * 3);

                // The LIMIT value is always the last bind. If it equals limit, it is raised to
                // queryLimit: a specific category with limit 240 reads up to 720 rows. A scan size
                // already raised, such as 1200, is kept.
                if (binds.Count > 0 && binds[binds.Count - 1] == limit.ToString(System.Globalization.CultureInfo.InvariantCulture)) {
                    binds[binds.Count - 1] = queryLimit.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                // queryLimit also caps how many rows RunSeriesQuery accepts before deduplication.
                var raw = RunSeriesQuery(pl, opened, overlay, sql, binds, allowed, hiddenIds, queryLimit, excludeLocked: isGroupFilter);
                results = DeduplicateSeries(raw, limit);
            }

            switch (sort) {
                // TOP_RATED orders by rating, highest first.
                case "TOP_RATED": return results.OrderByDescending(s => s.rating).ToList();
                // NEWEST parses year as an integer, treating unparseable years as 0 so they sort
                // last, and breaks ties by lastModified.
                case "NEWEST": return results.OrderByDescending(s => { int y; return int.TryParse(s.year, out y) ? y : 0; }).ThenByDescending(s => s.lastModified).ToList();
                // A_TO_Z sorts by cleanTitle, or by name when cleanTitle is empty, using the
                // default string comparison.
                case "A_TO_Z": return results.OrderBy(s => string.IsNullOrEmpty(s.cleanTitle) ? s.name : s.cleanTitle).ToList();
                // Any other sort value keeps the order the query and dedup produced.
                default: return results;
            }
        }
    }

/*
 * Ranks live channels from the playlist catalog that are likely to show a given match, and returns
 * up to `limit` anonymous result objects ordered by score. A finished match takes an early branch:
 * it searches guide programmes over the next 48 hours for the teams (or Formula 1 terms), then
 * maps the guide ids to channels and tags them as replays. Otherwise three sources feed a shared
 * `scored` list: channel names matched against team tokens, known channels and broadcasters;
 * channels whose guide id is in the verified list; and programme titles airing within six hours.
 * Each source skips channels that are hidden, outside the allowed categories or locked. A final
 * pass keeps the best entry per stream id.
 */
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// The returned objects carry `channel`, `matchBadge`, `programTitle`, `programWindowText`
        /// and `score`. The guide and catalog queries run under each database's `QueryLock`, one
        /// statement at a time. The current time is read separately in the replay branch and in the
        /// title search, so the two windows are anchored to slightly different instants.
        /// </summary>
        public List<object> FindChannelsForSportMatch(PlaylistEntity pl, PlaylistUserOverlay overlay, string homeTeam, string awayTeam, string sport, string competition, List<string> broadcasts, List<string> knownChannels, int limit = 28, string homeFull = "", string awayFull = "", List<string> verifiedEpgIds = null, string verifiedProgram = "", bool isLiveMatch = false, bool isFinishedMatch = false)
        {
            // With no opened catalog for the playlist there is nothing to query, so the method
            // returns an empty list before any other input is read.
            OpenedCatalogDb cat = GetOpened(pl);
            var scored = new List<(int score, LiveChannelEntity ch, string tag, string matchedProgram, string time)>();
            if (cat == null) return new List<object>();

            // Formula 1 is detected from either the sport code or a competition name containing
            // "formula 1". This flag drives the motorsport exclusion and the replay search terms.
            bool isF1 = string.Equals(sport, "f1", StringComparison.OrdinalIgnoreCase)
                        || (competition ?? "").IndexOf("formula 1", StringComparison.OrdinalIgnoreCase) >= 0;

            // Used only when `isF1` is set, to drop channels whose name or category mentions
            // another racing series. A null or empty input counts as no match.
            bool IsNonF1Motorsport(string text)
            {
                if (string.IsNullOrEmpty(text)) return false;
                string textLow = text.ToLowerInvariant();
                return textLow.Contains("motogp")
                    || textLow.Contains("moto2")
                    || textLow.Contains("moto3")
                    || textLow.Contains("nascar")
                    || textLow.Contains("indycar")
                    || textLow.Contains("superbike")
                    || textLow.Contains("rally");
            }

            // The token lists from `SportTokens` are the team terms used in every name and title comparison
            // below.
            var homeTokens = SportTokens(homeTeam, homeFull);
            var awayTokens = SportTokens(awayTeam, awayFull);
            
            // If `SportTokens` yields nothing, the trimmed, lower-cased short team name is used so a
            // non-blank team still has one token to match.
            if (homeTokens.Count == 0 && !string.IsNullOrWhiteSpace(homeTeam)) homeTokens.Add(homeTeam.Trim().ToLowerInvariant());
            if (awayTokens.Count == 0 && !string.IsNullOrWhiteSpace(awayTeam)) awayTokens.Add(awayTeam.Trim().ToLowerInvariant());

            // Known channel names are passed through `NormalizeSportTitle`, and names shorter than three characters
            // are discarded. The list is de-duplicated case-insensitively and capped at 16. These
            // names feed both the search terms and the `matchKnown` test.
            var knownNames = (knownChannels ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => NormalizeSportTitle(x))
                .Where(x => x.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(16)
                .ToList();
            // Broadcaster names are prepared the same way as known channels but capped at 12. They
            // only reach the 680-point tier and the search terms.
            var broadcastNames = (broadcasts ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => NormalizeSportTitle(x))
                .Where(x => x.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .ToList();
            // Verified guide ids are trimmed and capped at 16. They are matched against the
            // catalog later using lower-case comparison.
            var verifiedEpgSet = (verifiedEpgIds ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(16)
                .ToList();

            // A null `allowed` set means no category filter; every row check below treats null as
            // "allow all".
            var allowed = cat.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            // Stream ids the user hid are collected case-insensitively so rows can be skipped
            // before building an entity.
            var hidden = new HashSet<string>(
                overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId),
                StringComparer.OrdinalIgnoreCase);
            // Keeps the first overlay control per live channel id. Duplicates for the same id
            // would make `ToDictionary` throw, which the grouping avoids.
            var mediaByTargetId = overlay.mediaControls
                .Where(c => c.targetType == "LIVE_CHANNEL")
                .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // These pieces are built once and passed to every `BuildLiveEntity` call. The
            // credentials are URL-escaped because they are concatenated into the `/live/` path.
            string server = (pl.serverUrl ?? "").TrimEnd('/');
            string user = Uri.EscapeDataString(pl.username ?? "");
            string pass = Uri.EscapeDataString(pl.password ?? "");
            // Format defaults to "ts" when the playlist has none.
            string preferredExt = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
            string liveBase = server + "/live/" + user + "/" + pass + "/";
            string preferredSuffix = "." + preferredExt;
            // The fallback is the other format: `.ts` when the preferred one is m3u8, and `.m3u8`
            // for anything else, including "ts".
            string fallbackSuffix = preferredExt == "m3u8" ? ".ts" : ".m3u8";

            // Holds channels found only by name, keyed by stream id. Later guide-based hits remove
            // their entries, and whatever remains is scored at the end as loose references.
            var nameMatches = new Dictionary<string, (LiveChannelEntity ch, int score, string tag)>(StringComparer.OrdinalIgnoreCase);

            // NATIVE REPLAY DETECTION FOR FINISHED MATCHES
            if (isFinishedMatch)
            {
                // Programme data comes from the guide database when one is open, else from the
                // playlist catalog itself.
                OpenedCatalogDb epgCat = GetOpenedForEpg(pl) ?? cat;
                // Formula 1 uses fixed series terms. Other sports use up to six distinct team
                // tokens. With no terms the replay search is skipped and an empty list is
                // returned.
                List<string> terms = isF1 ? new List<string> { "formula 1", "grand prix", "f1" } : homeTokens.Concat(awayTokens).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
                if (epgCat != null && terms.Count > 0)
                {
                    long nowUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The window covers programmes that have not ended yet and start within 48
                    // hours, so a replay airing now is included as well as future ones.
                    long searchCeilingUtc = nowUtc + 48L * 3600L; // 48h
                    // One `title LIKE ?` placeholder is generated per term, joined with OR. The
                    // terms are bound as parameters, never spliced into the SQL.
                    string termCond = string.Join(" OR ", terms.Select(_ => "title LIKE ?"));
                    string replaySql = "SELECT channelEpgId, startEpochSec, endEpochSec, title FROM epg_programs "
                                 + "WHERE endEpochSec > ? AND startEpochSec < ? AND (" + termCond + ") "
                                 + "ORDER BY startEpochSec ASC LIMIT 320";
                    var replayByEpgId = new Dictionary<string, (long s, long e, string title, int score)>(StringComparer.OrdinalIgnoreCase);
                    // A title containing any of these keywords, compared case-insensitively, earns
                    // a 35-point bonus.
                    string[] replayKeywords = new[] { "replay", "highlights", "highlight", "review", "resumen", "rediffusion", "إعادة", "اعادة", "ملخص" };

                    // The statement is prepared, stepped and finalized inside the lock so no other
                    // query interleaves on the same database handle.
                    lock (epgCat.QueryLock)
                    {
                        // A failed prepare (zero handle) silently skips this stage, leaving the
                        // map empty.
                        nint stmt = NativeSqlite.Prepare(epgCat.DbHandle, replaySql);
                        if (stmt != IntPtr.Zero)
                        {
                            try
                            {
                                NativeSqlite.sqlite3_bind_int64(stmt, 1, nowUtc);
                                NativeSqlite.sqlite3_bind_int64(stmt, 2, searchCeilingUtc);
                                // Parameters 1 and 2 are the time bounds, so term placeholders
                                // start at index 3; the order must match `termCond`.
                                for (int idx = 0; idx < terms.Count; idx++)
                                    NativeSqlite.BindText(stmt, idx + 3, "%" + terms[idx] + "%");
                                while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                                {
                                    string chId = NativeSqlite.ColString(stmt, 0);
                                    long s = NativeSqlite.ColLong(stmt, 1);
                                    long e = NativeSqlite.ColLong(stmt, 2);
                                    string pTitle = NativeSqlite.ColString(stmt, 3);
                                    if (string.IsNullOrEmpty(chId) || string.IsNullOrEmpty(pTitle)) continue;

                                    // SQL `LIKE` only pre-filters the rows. The final match
                                    // decision re-checks the title after `NormalizeSportTitle`, so a row can pass
                                    // SQL and still be dropped here.
                                    string pLow = NormalizeSportTitle(pTitle);
                                    bool pMatch;
                                    // For Formula 1, "f1" must stand as its own word (bounded by
                                    // spaces or string edges), so a title like "af1x" is not
                                    // accepted, while "formula 1" and "grand prix" match anywhere.
                                    if (isF1)
                                    {
                                        pMatch = pLow.Contains("formula 1") || pLow.Contains("grand prix") || Regex.IsMatch(pLow, @"(?:^|\s)f1(?:\s|$)");
                                    }
                                    else
                                    {
                                        bool pMHome = homeTokens.Count > 0 && homeTokens.Any(t => pLow.Contains(t));
                                        bool pMAway = awayTokens.Count > 0 && awayTokens.Any(t => pLow.Contains(t));
                                        // When both teams have tokens, the title must mention
                                        // both. If one side has no tokens, either side alone is
                                        // enough.
                                        pMatch = homeTokens.Count > 0 && awayTokens.Count > 0 ? (pMHome && pMAway) : (pMHome || pMAway);
                                    }
                                    if (!pMatch) continue;

                                    // Both bounds are inclusive, so a programme ending exactly now
                                    // still counts as live.
                                    bool isLiveNow = (s <= nowUtc && e >= nowUtc);
                                    bool isReplayHint = replayKeywords.Any(rw => pTitle.IndexOf(rw, StringComparison.OrdinalIgnoreCase) >= 0);
                                    // Example: a programme airing now whose title contains
                                    // "highlights" scores 960 + 35 = 995. A future one without a
                                    // keyword scores 840.
                                    int score = (isLiveNow ? 960 : 840) + (isReplayHint ? 35 : 0);

                                    // Per guide id, only the highest-scoring programme is kept.
                                    // Ties keep the earlier-starting one because rows arrive
                                    // ordered by start time.
                                    if (!replayByEpgId.TryGetValue(chId, out var existing) || score > existing.score)
                                        replayByEpgId[chId] = (s, e, pTitle, score);
                                }
                            }
                            finally { NativeSqlite.sqlite3_finalize(stmt); }
                        }
                    }


                    if (replayByEpgId.Count > 0)
                    {
                        // At most 120 guide ids are looked up in one statement. Ids are
                        // lower-cased to match the `lower(epgId)` comparison in the query.
                        var batch = replayByEpgId.Keys.Take(120).ToList();
                        string inClause = string.Join(",", batch.Select(_ => "?"));
                        string q = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE lower(epgId) IN (" + inClause + ") LIMIT 260";
                        lock (cat.QueryLock)
                        {
                            nint stmt = NativeSqlite.Prepare(cat.DbHandle, q);
                            if (stmt != IntPtr.Zero)
                            {
                                try
                                {
                                    for (int i = 0; i < batch.Count; i++) NativeSqlite.BindText(stmt, i + 1, batch[i].ToLowerInvariant());
                                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                                    {
                                        string sid = NativeSqlite.ColString(stmt, 0);
                                        string catId = NativeSqlite.ColString(stmt, 4);
                                        if (string.IsNullOrEmpty(sid)) continue;
                                        if (hidden.Contains(sid)) continue;
                                        // Category filtering runs before the entity is built, so
                                        // disallowed rows cost no entity construction.
                                        if (allowed != null && !allowed.Contains(catId)) continue;
                                        var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                        // Locked status is only known after `BuildLiveEntity`
                                        // applies the overlay, so this check comes after
                                        // construction.
                                        if (ch.isLocked) continue;
                                        // The lookup goes back to the programme by the channel's
                                        // guide id. The dictionary is case-insensitive, so a case
                                        // difference from the lower-cased SQL match still finds
                                        // it.
                                        if (replayByEpgId.TryGetValue(ch.epgChannelId ?? "", out var m))
                                        {
                                            string tag = (m.s <= nowUtc && m.e >= nowUtc) ? "REPLAY LIVE" : "REPLAY EPG";
                                            // Starts within 14 hours show only the time. Farther
                                            // starts are prefixed with the abbreviated day name so
                                            // a later day is not mistaken for today.
                                            string startFmt = Math.Abs(m.s - nowUtc) < 14 * 3600 ? "HH:mm" : "ddd HH:mm";
                                            string timeText = DateTimeOffset.FromUnixTimeSeconds(m.s).ToLocalTime().ToString(startFmt)
                                                + " – " + DateTimeOffset.FromUnixTimeSeconds(m.e).ToLocalTime().ToString("HH:mm");
                                            scored.Add((m.score, ch, tag, m.title, timeText));
                                        }
                                    }
                                }
                                finally { NativeSqlite.sqlite3_finalize(stmt); }
                            }
                        }
                    }
                }
                // Post-filter: deduplicate + sort แล้ว return ตรงจุด
                return scored
                    .GroupBy(x => x.ch.streamId, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(x => x.score).First())
                    .OrderByDescending(x => x.score)
                    .Take(limit)
                    .Select(x => (object)new { channel = x.ch, matchBadge = x.tag, programTitle = x.matchedProgram, programWindowText = x.time, score = x.score })
                    .ToList();
            }

            // Search terms are taken in priority order: up to two tokens per team, then known
            // channels, then broadcasters. Only the first 14 distinct terms survive the cap below,
            // so team tokens are never crowded out.
            var searchNames = new List<string>();
            searchNames.AddRange(homeTokens.Take(2));
            searchNames.AddRange(awayTokens.Take(2));
            foreach (var name in knownNames.Take(8))
            {
                // For a known name containing '|', the part after the last '|' is used. Otherwise,
                // if it contains ':', the part after the last ':' is used. Example: "UK | Sky
                // Sports Main Event" becomes "Sky Sports Main Event".
                var cleanName = name.Contains("|") ? name.Split('|').Last().Trim() : (name.Contains(":") ? name.Split(':').Last().Trim() : name);
                if (cleanName.Length >= 3) searchNames.Add(cleanName);
            }
            foreach (var name in broadcastNames.Take(6))
            {
                if (name.Length >= 3) searchNames.Add(name);
            }
            // This checks only the sport code, not `isF1`, so a Formula 1 competition with a
            // different sport code gets no extra F1 channel terms.
            if ((sport ?? "").Equals("f1", StringComparison.OrdinalIgnoreCase))
            {
                searchNames.Add("F1"); 
                searchNames.Add("SKY SPORTS F1");
            }
            
            // The two-character floor keeps the added "F1" term while dropping shorter tokens.
            // Distinct runs before `Take(14)`, so duplicates do not use up slots.
            searchNames = searchNames.Where(x => x.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase).Take(14).ToList();

            if (searchNames.Count > 0)
            {
                // Each term becomes a `name LIKE ?` condition. SQLite `LIKE` ignores ASCII case by
                // default, and the query is capped at 450 rows.
                string likeConds = string.Join(" OR ", searchNames.Select(_ => "name LIKE ?"));
                string fullQ = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE (" + likeConds + ") LIMIT 450";
                
                lock (cat.QueryLock)
                {
                    nint stmt = NativeSqlite.Prepare(cat.DbHandle, fullQ);
                    if (stmt != IntPtr.Zero)
                    {
                        try
                        {
                            for (int i = 0; i < searchNames.Count; i++) NativeSqlite.BindText(stmt, i + 1, "%" + searchNames[i] + "%");
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                            {
                                string sid = NativeSqlite.ColString(stmt, 0);
                                string catId = NativeSqlite.ColString(stmt, 4);
                                if (string.IsNullOrEmpty(sid)) continue;
                                if (hidden.Contains(sid)) continue;
                                if (allowed != null && !allowed.Contains(catId)) continue;

                                var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                if (ch.isLocked) continue;

                                var cNameLow = (ch.name ?? "").ToLowerInvariant();
                                var chNorm = NormalizeSportTitle(ch.name ?? "");
                                var catLow = (ch.categoryName ?? "").ToLowerInvariant();
                                // For Formula 1, channels naming another series in their name or
                                // category are dropped entirely rather than scored low.
                                if (isF1 && (IsNonF1Motorsport(cNameLow) || IsNonF1Motorsport(catLow))) continue;
                                bool matchHome = homeTokens.Count > 0 && homeTokens.Any(t => chNorm.Contains(t));
                                bool matchAway = awayTokens.Count > 0 && awayTokens.Any(t => chNorm.Contains(t));

                                // A known name matches when it equals the normalised channel name,
                                // is contained in it, or contains it. This lets both shorter and
                                // longer spellings of a channel line up.
                                bool matchKnown = knownNames.Any(k => chNorm == k || chNorm.Contains(k) || k.Contains(chNorm));
                                // The category name hints at event or team channels. It only
                                // raises a team or known-channel match to a higher tier; it never
                                // scores on its own.
                                bool sportHint = catLow.Contains("ppv") || catLow.Contains("event") || catLow.Contains("match") || catLow.Contains("team") || catLow.Contains("f1") || catLow.Contains("nba") || catLow.Contains("nfl") || catLow.Contains("nhl") || catLow.Contains("mlb");

                                // Tiers are checked top-down and the first match wins. Example:
                                // "Arsenal v Chelsea HD" matching both team tokens gets 960 "MATCH
                                // STREAM". A channel matching only a home token inside a "PPV"
                                // category gets 880. A row matching nothing keeps 0 and is
                                // dropped.
                                int score = 0;
                                string tag = "OFFICIAL TV";
                                if (matchHome && matchAway) { score = 960; tag = "MATCH STREAM"; }
                                else if (matchKnown && (matchHome || matchAway || sportHint)) { score = 920; tag = "TEAM STREAM"; }
                                else if ((matchHome || matchAway) && sportHint) { score = 880; tag = "TEAM STREAM"; }
                                else if (matchKnown) { score = 850; tag = isLiveMatch ? "LIVE CH" : "VERIFIED CH"; }
                                else if (broadcastNames.Any(b => chNorm == b || chNorm.Contains(b))) { score = 680; tag = "OFFICIAL TV"; }
                                else if (matchHome || matchAway) { score = 610; tag = "TEAM STREAM"; }

                                // A later row with the same stream id overwrites an earlier one,
                                // whatever its score.
                                if (score > 0) nameMatches[ch.streamId] = (ch, score, tag);
                            }
                        }
                        finally { NativeSqlite.sqlite3_finalize(stmt); }
                    }
                }
            }

            // Channels carrying a guide id confirmed for this match are scored directly, without
            // needing a name match.
            if (verifiedEpgSet.Count > 0)
            {
                string inClause = string.Join(",", verifiedEpgSet.Select(_ => "?"));
                string verifiedSql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE lower(epgId) IN (" + inClause + ") LIMIT 120";
                lock (cat.QueryLock)
                {
                    nint stmt = NativeSqlite.Prepare(cat.DbHandle, verifiedSql);
                    if (stmt != IntPtr.Zero)
                    {
                        try
                        {
                            // Ids are lower-cased to match `lower(epgId)` in the query. The query
                            // returns at most 120 rows.
                            for (int i = 0; i < verifiedEpgSet.Count; i++) NativeSqlite.BindText(stmt, i + 1, verifiedEpgSet[i].ToLowerInvariant());
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                            {
                                string sid = NativeSqlite.ColString(stmt, 0);
                                string catId = NativeSqlite.ColString(stmt, 4);
                                if (string.IsNullOrEmpty(sid) || hidden.Contains(sid)) continue;
                                if (allowed != null && !allowed.Contains(catId)) continue;

                                var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                if (ch.isLocked) continue;
                                if (isF1 && (IsNonF1Motorsport(ch.name) || IsNonF1Motorsport(ch.categoryName))) continue;
                                // The score sits below a dual-team name match (960) when live and
                                // below the 920 and 880 name tiers when not live. The verified
                                // entry still represents the channel, because its loose name entry
                                // is removed next.
                                int score = isLiveMatch ? 940 : 885;
                                string tag = isLiveMatch ? "LIVE EPG" : "VERIFIED CH";
                                string matchedProgram = string.IsNullOrWhiteSpace(verifiedProgram)
                                    ? homeTeam + " vs " + awayTeam
                                    : verifiedProgram;
                                string extraMetaFb = isLiveMatch ? "LIVE NOW" : "";
                                scored.Add((score, ch, tag, matchedProgram, extraMetaFb));
                                // Removing the name-based entry means the final de-duplication
                                // sees only this verified entry for the stream, even if the name
                                // tier had scored higher.
                                nameMatches.Remove(ch.streamId); // ให้ verified EPG เป็นคนนำ
                            }
                        }
                        finally { NativeSqlite.sqlite3_finalize(stmt); }
                    }
                }
            }

            // CRITICAL: Use EPG Cache DB for searching, not the playlist DB!
            OpenedCatalogDb epgCatStandard = GetOpenedForEpg(pl) ?? cat;

            // Search EPG database for title matches
            List<string> fallbackTerms = homeTokens.Concat(awayTokens).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToList();
            // Title search uses at most four team tokens and skips entirely when there are none.
            // It runs for live and upcoming matches alike.
            if (epgCatStandard != null && fallbackTerms.Count > 0)
            {
                long nowUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long windowEndUtc = nowUtc + 6L * 3600L; // Only near current date/time (next 6 hours)
                string titleCond = string.Join(" OR ", fallbackTerms.Select(_ => "title LIKE ?"));
                string epgSearchQ = "SELECT channelEpgId, startEpochSec, endEpochSec, title FROM epg_programs "
                                  + "WHERE endEpochSec > ? AND startEpochSec < ? AND (" + titleCond + ") "
                                  + "ORDER BY startEpochSec ASC LIMIT 220";

                // One programme per guide id is kept. The earliest title match wins unless a later
                // one names both teams and the kept one does not.
                var titleMatches = new Dictionary<string, (long s, long e, string title, bool dualHit)>(StringComparer.OrdinalIgnoreCase);

                lock (epgCatStandard.QueryLock)
                {
                    nint stmt = NativeSqlite.Prepare(epgCatStandard.DbHandle, epgSearchQ);
                    if (stmt != IntPtr.Zero)
                    {
                        try
                        {
                            NativeSqlite.sqlite3_bind_int64(stmt, 1, nowUtc);
                            NativeSqlite.sqlite3_bind_int64(stmt, 2, windowEndUtc);
                            for (int i = 0; i < fallbackTerms.Count; i++) NativeSqlite.BindText(stmt, i + 3, "%" + fallbackTerms[i] + "%");
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                            {
                                string epgId = NativeSqlite.ColString(stmt, 0);
                                long s = NativeSqlite.ColLong(stmt, 1);
                                long e = NativeSqlite.ColLong(stmt, 2);
                                string title = NativeSqlite.ColString(stmt, 3);
                                if (string.IsNullOrEmpty(epgId) || string.IsNullOrEmpty(title)) continue;
                                string titleLow = title.ToLowerInvariant();
                                bool mHome = homeTokens.Count > 0 && homeTokens.Any(t => titleLow.Contains(t));
                                bool mAway = awayTokens.Count > 0 && awayTokens.Any(t => titleLow.Contains(t));
                                if (!mHome && !mAway) continue;
                                bool dualHit = mHome && mAway;
                                // Example: a 19:00 title naming only the home team is stored
                                // first. A 20:00 title naming both teams then replaces it, but a
                                // third single-team title would not.
                                if (!titleMatches.TryGetValue(epgId, out var existing) || (dualHit && !existing.dualHit))
                                {
                                    titleMatches[epgId] = (s, e, title, dualHit);
                                }
                            }
                        }
                        finally { NativeSqlite.sqlite3_finalize(stmt); }
                    }
                }

                if (titleMatches.Count > 0)
                {
                    // Up to 90 guide ids are matched exactly here. Unlike the other lookups,
                    // neither side is lower-cased, so ids must agree in case.
                    var batch = titleMatches.Keys.Take(90).ToList();
                    string inClause = string.Join(",", batch.Select(_ => "?"));
                    string q = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE epgId IN (" + inClause + ") LIMIT 220";
                    lock (cat.QueryLock)
                    {
                        nint stmt = NativeSqlite.Prepare(cat.DbHandle, q);
                        if (stmt != IntPtr.Zero)
                        {
                            try
                            {
                                for (int i = 0; i < batch.Count; i++) NativeSqlite.BindText(stmt, i + 1, batch[i]);
                                while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                                {
                                    string sid = NativeSqlite.ColString(stmt, 0);
                                    string catId = NativeSqlite.ColString(stmt, 4);
                                    if (string.IsNullOrEmpty(sid)) continue;
                                    if (hidden.Contains(sid)) continue;
                                    if (allowed != null && !allowed.Contains(catId)) continue;
                                    var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                    if (ch.isLocked) continue;
                                    // Rows whose guide id does not map back to a stored programme,
                                    // for example because of case differences, are skipped.
                                    if (!titleMatches.TryGetValue(ch.epgChannelId ?? "", out var m)) continue;

                                    bool airing = m.s <= nowUtc && m.e >= nowUtc;
                                    // Both-team titles outrank single-team ones. An airing dual
                                    // hit (990) tops every other score in the method, while a
                                    // single-team programme not yet airing gets 730.
                                    int score = m.dualHit ? (airing ? 990 : 870) : (airing ? 810 : 730);
                                    string tag = airing ? "LIVE EPG" : "NEXT";
                                    string timeText = DateTimeOffset.FromUnixTimeSeconds(m.s).ToLocalTime().ToString("HH:mm")
                                        + " – " + DateTimeOffset.FromUnixTimeSeconds(m.e).ToLocalTime().ToString("HH:mm");
                                    scored.Add((score, ch, tag, m.title, timeText));
                                    // The guide hit replaces any name-only entry for the same
                                    // stream, so the channel is represented by its programme
                                    // rather than its name tier.
                                    nameMatches.Remove(ch.streamId); // ให้ EPG Live program เป็นคนนำ
                                }
                            }
                            finally { NativeSqlite.sqlite3_finalize(stmt); }
                        }
                    }
                }
            }

            // Only name-matched channels not claimed by a guide stage remain. The best 40 by score
            // are loaded with now/next guide data in one call.
            var looseRefs = nameMatches.Values
                .OrderByDescending(x => x.score)
                .Take(40)
                .Select(x => x.ch)
                .ToList();
            if (looseRefs.Count > 0)
            {
                // The guide database is preferred for now/next lookups, falling back to the
                // catalog, matching how the searches above chose their source.
                AttachNowNextEpg(epgCatStandard ?? cat, pl.id, looseRefs);
                foreach (var looseCh in looseRefs)
                {
                    var meta = nameMatches[looseCh.streamId];
                    // The displayed programme falls back from the current programme to the next
                    // one, then to the category name, then to an empty string. A time window is
                    // shown only when a current programme exists.
                    string matchedProgram = looseCh.nowProgram?.title ?? looseCh.nextProgram?.title ?? looseCh.categoryName ?? "";
                    string timeText = looseCh.nowProgram != null
                        ? DateTimeOffset.FromUnixTimeSeconds(looseCh.nowProgram.startEpochSec).ToLocalTime().ToString("HH:mm")
                          + " – " + DateTimeOffset.FromUnixTimeSeconds(looseCh.nowProgram.endEpochSec).ToLocalTime().ToString("HH:mm")
                        : "";
                    scored.Add((meta.score, looseCh, meta.tag, matchedProgram, timeText));
                }
            }

            // Each stream id keeps its highest-scoring entry. Results are then sorted descending
            // and cut to `limit`; the stable sort leaves equal scores in insertion order.
            return scored
                .GroupBy(x => x.ch.streamId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.score).First())
                .OrderByDescending(x => x.score)
                .Take(limit)
                .Select(x => (object)new { channel = x.ch, matchBadge = x.tag, programTitle = x.matchedProgram, programWindowText = x.time, score = x.score })
                .ToList();
        }
    }

/*
 * Turns a playlist's cached catalogue into per-platform summaries of movie, series and live
 * category counts, and normalizes genre labels. LoadTrimmedPlatformLinks yields one link per
 * platform and category. It reads a precomputed SQLite table when the playlist has no custom
 * category overlay. Otherwise, or when that query cannot be prepared, it matches in-memory
 * categories against platform patterns. Each link passes the same adult, locked, hidden and
 * allowed-prefix filter. QueryMediaPlatforms then folds the links into one row per platform.
 */
    public partial class WinSqliteTurboManager
    {
        private static PlatformDef PlatformRx(string id, string rx, string name = null, string color = null, int order = 0) =>
            new PlatformDef { Id = id, Name = name, BrandColor = color, LogoKey = id, Order = order, Pattern = new Regex(rx, RegexOptions.IgnoreCase | RegexOptions.Compiled) };

        // Streaming platforms recognised in category names, in display order.
        private static readonly PlatformDef[] MediaPlatformDefs = {
            PlatformRx("netflix", @"netflix|نتفلكس|نتفليكس", "Netflix", "#E50914", 1),
            PlatformRx("disney", @"disney|ديزني", "Disney+", "#113CCF", 2),
            PlatformRx("prime", @"prime\s*video|amazon|\bprime\b|امازون|أمازون", "Prime Video", "#00A8E1", 3),
            PlatformRx("apple", @"apple\s*tv|\bapple\b|أبل|ابل", "Apple TV+", "#A2AAAD", 4),
            PlatformRx("hbo", @"\bhbo\b", "HBO Max", "#5822B4", 5),
            PlatformRx("shahid", @"shahid|شاهد", "Shahid", "#00C36E", 6),
            PlatformRx("osn", @"\bosn\b", "OSN+", "#F37021", 7),
            PlatformRx("starzplay", @"starz", "STARZPLAY", "#1A1A1A", 8),
            PlatformRx("hulu", @"\bhulu\b", "Hulu", "#1CE783", 9),
            PlatformRx("paramount", @"paramount", "Paramount+", "#0064FF", 10),
            PlatformRx("peacock", @"peacock", "Peacock", "#F5B700", 11),
            PlatformRx("discovery", @"discovery", "Discovery+", "#2175D9", 12),
        };

        // Genre labels recognised in category names; the first match wins, so narrower labels come first.
        private static readonly PlatformDef[] PlatformGenrePatterns = {
            PlatformRx("Stand-Up Comedy", @"stand[\s-]?up"),
            PlatformRx("Animation", @"anim|cartoon|anime|رسوم|كرتون|انمي|أنمي"),
            PlatformRx("Kids & Family", @"\bkids?\b|children|family|أطفال|اطفال|عائل"),
            PlatformRx("Documentary", @"docu|وثائق"),
            PlatformRx("Sci-Fi & Fantasy", @"sci[\s-]?fi|science fiction|fantasy|خيال"),
            PlatformRx("Action & Adventure", @"action|adventure|أكشن|اكشن|حركة|مغامر"),
            PlatformRx("Horror", @"horror|رعب"),
            PlatformRx("Thriller", @"thriller|suspense|إثارة|اثارة|تشويق"),
            PlatformRx("Crime", @"crime|جريم"),
            PlatformRx("Comedy", @"comed|كوميد"),
            PlatformRx("Romance", @"romance|romantic|رومانس"),
            PlatformRx("War & Politics", @"\bwar\b|politic|حرب|سياس"),
            PlatformRx("Reality", @"reality|واقع"),
            PlatformRx("Drama", @"drama|دراما"),
        };

        // Genre labels that name a language, dubbing or picture quality rather than a genre.
        private static readonly Regex ExcludedNonCorePlatformGenreRx = new Regex(@"^(?:(?:4k|uhd|fhd|hd|sd|hevc|1080p?|720p?|multi|vip|arabic|english|french|turkish|hindi|indian|korean|spanish|german|italian|foreign|subbed|dubbed|vostfr|عربي|عربية|أجنبي|اجنبي|تركي|هندي|كوري|مترجم|مدبلج)[\s\-|&/+]*)+(?:movies?|series|films?|tv|أفلام|افلام|مسلسلات)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Any kind other than "VOD" or "SERIES", including null, falls through to the live label.
        /// </summary>
        private static string DefaultPlatformFeaturedLabel(string kind)
        {
            if (kind == "VOD") return "Featured Movies";
            if (kind == "SERIES") return "Featured Series";
            return "Live Channels";
        }

        /// <summary>
        /// Blank input counts as core, so a missing genre is never excluded here; callers handle
        /// blanks separately.
        /// </summary>
        private static bool IsNonCoreLanguageOrQualityGenre(string rawGenre)
        {
            var t = (rawGenre ?? "").Trim();
            if (t.Length == 0) return false;
            return ExcludedNonCorePlatformGenreRx.IsMatch(t);
        }

        /// <summary>
        /// Replaces a blank or excluded genre with the kind's default label, so every link always
        /// carries a displayable genre.
        /// </summary>
        private static string SanitizeCorePlatformGenre(string rawGenre, string kind)
        {
            var t = (rawGenre ?? "").Trim();
            if (t.Length == 0 || IsNonCoreLanguageOrQualityGenre(t)) return DefaultPlatformFeaturedLabel(kind);
            return t;
        }

        /// <summary>
        /// Patterns are tried in list order and the first match wins, so a name that fits two
        /// patterns gets the earlier Id; a null or empty name skips matching and gets the default
        /// label.
        /// </summary>
        private static string ClassifyPlatformGenre(string rawName, string kind)
        {
            if (!string.IsNullOrEmpty(rawName))
            {
                foreach (var pat in PlatformGenrePatterns)
                {
                    if (pat.Pattern.IsMatch(rawName)) return pat.Id;
                }
            }

            return DefaultPlatformFeaturedLabel(kind);
        }

        /// <summary>
        /// Returns an empty list when the playlist or catalogue is null; the overlay is used
        /// without a null check, so callers must pass one.
        /// </summary>
        private List<PlatformCatLink> LoadTrimmedPlatformLinks(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay)
        {
            var results = new List<PlatformCatLink>();
            if (pl == null || opened == null) return results;

            // A null allowed set means no prefix restriction for that kind, which is why the
            // checks below test for null before Contains.
            var allowedVod = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
            var allowedSer = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            var allowedLive = opened.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            var lockedVod = GetLockedCategoryIds(opened, "VOD", overlay);
            var lockedSer = GetLockedCategoryIds(opened, "SERIES", overlay);
            var lockedLive = GetLockedCategoryIds(opened, "LIVE", overlay);

            // Hidden ids are compared ignoring case, so a control saved with different casing
            // still hides its category.
            var hiddenVod = new HashSet<string>(overlay.mediaControls
                .Where(c => c.targetType == "VOD_CATEGORY" && c.isHidden)
                .Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var hiddenSer = new HashSet<string>(overlay.mediaControls
                .Where(c => c.targetType == "SERIES_CATEGORY" && c.isHidden)
                .Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            var hiddenLive = new HashSet<string>(overlay.mediaControls
                .Where(c => c.targetType == "LIVE_CATEGORY" && c.isHidden)
                .Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            // Applies the filters in a fixed order: the adult name test, then adult, locked and
            // hidden ids, then the allowed set. Any kind that is not VOD or SERIES is judged by
            // the live sets.
            bool IsCatPermitted(string kind, string cid, string rawName)
            {
                if (IsAdultText(rawName)) return false;

                if (kind == "VOD")
                {
                    if (opened.AdultVodCatIds.Contains(cid) || lockedVod.Contains(cid) || hiddenVod.Contains(cid)) return false;
                    if (allowedVod != null && !allowedVod.Contains(cid)) return false;
                    return true;
                }
                if (kind == "SERIES")
                {
                    if (opened.AdultSeriesCatIds.Contains(cid) || lockedSer.Contains(cid) || hiddenSer.Contains(cid)) return false;
                    if (allowedSer != null && !allowedSer.Contains(cid)) return false;
                    return true;
                }
                // LIVE
                if (opened.AdultLiveCatIds.Contains(cid) || lockedLive.Contains(cid) || hiddenLive.Contains(cid)) return false;
                if (allowedLive != null && !allowedLive.Contains(cid)) return false;
                return true;
            }

            bool precomputedLoaded = false;
            // The precomputed table is skipped when a custom overlay exists, because its rows
            // would not reflect the overlay's categories.
            if (!HasCustomCategoryOverlay(pl.id))
            {
                // Holding QueryLock keeps other users of the shared database handle from stepping
                // statements at the same time.
                lock (opened.QueryLock)
                {
                    var st = NativeSqlite.Prepare(opened.DbHandle,
                        "SELECT platformId, kind, categoryId, genreName, rawName, itemCount FROM media_platform_cats");
                    // Once preparation succeeds, the flag is set even if no rows come back, so an
                    // empty table returns an empty list rather than falling back.
                    if (st != IntPtr.Zero)
                    {
                        precomputedLoaded = true;
                        try
                        {
                            // In SQLite, 100 is SQLITE_ROW, so the loop stops at done or on any
                            // error code.
                            while (NativeSqlite.sqlite3_step(st) == NativeSqlite.SQLITE_ROW)
                            {
                                var pfId = NativeSqlite.ColString(st, 0);
                                var kind = NativeSqlite.ColString(st, 1).ToUpperInvariant();
                                var cid = NativeSqlite.ColString(st, 2);
                                var genre = NativeSqlite.ColString(st, 3);
                                var raw = NativeSqlite.ColString(st, 4);
                                var itemCount = NativeSqlite.ColInt(st, 5);

                                // Rows with no items, no platform or no category id would add
                                // nothing useful to counts, so they are dropped.
                                if (itemCount <= 0 || string.IsNullOrEmpty(pfId) || string.IsNullOrEmpty(cid)) continue;
                                if (!IsCatPermitted(kind, cid, raw)) continue;

                                // A stored genre is preferred; a blank one is derived from the raw
                                // name. Either result is sanitized, so an excluded stored genre
                                // becomes the default label.
                                results.Add(new PlatformCatLink
                                {
                                    PlatformId = pfId,
                                    Kind = kind,
                                    CategoryId = cid,
                                    GenreName = SanitizeCorePlatformGenre(string.IsNullOrEmpty(genre) ? ClassifyPlatformGenre(raw, kind) : genre, kind),
                                    RawName = raw,
                                    ItemCount = itemCount
                                });
                            }
                        }
                        finally
                        {
                            // The statement is finalized even if reading a row throws, so the
                            // prepared handle is always released.
                            NativeSqlite.sqlite3_finalize(st);
                        }
                    }
                }
            }

            if (precomputedLoaded) return results;

            // Fallback: in-memory categories or custom overlay
            var categories = HasCustomCategoryOverlay(pl.id) && _catOverlays.TryGetValue(pl.id, out var oc) && oc != null
                ? oc
                : opened.AllCategories;

            // One category can match several platform definitions, giving one link per platform.
            // The key platform|kind|category blocks repeats when the source lists the same
            // category twice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in categories)
            {
                if (cat == null || cat.isAdult || cat.itemCount <= 0 || string.IsNullOrWhiteSpace(cat.name)) continue;
                // A missing kind is treated as live; any kind outside the three known ones is
                // skipped.
                var kind = (cat.kind ?? "LIVE").ToUpperInvariant();
                if (kind != "VOD" && kind != "SERIES" && kind != "LIVE") continue;
                if (!IsCatPermitted(kind, cat.categoryId, cat.name)) continue;

                foreach (var def in MediaPlatformDefs)
                {
                    if (!def.Pattern.IsMatch(cat.name)) continue;
                    var key = def.Id + "|" + kind + "|" + cat.categoryId;
                    if (!seen.Add(key)) continue;
                    results.Add(new PlatformCatLink
                    {
                        PlatformId = def.Id,
                        Kind = kind,
                        CategoryId = cat.categoryId,
                        GenreName = ClassifyPlatformGenre(cat.name, kind),
                        RawName = cat.name,
                        ItemCount = cat.itemCount
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Returns an empty list when the catalogue cannot be opened or no link survives filtering.
        /// </summary>
        public List<MediaPlatformSummaryDto> QueryMediaPlatforms(PlaylistEntity pl, PlaylistUserOverlay overlay)
        {
            var opened = GetOpened(pl);
            if (opened == null) return new List<MediaPlatformSummaryDto>();

            var links = LoadTrimmedPlatformLinks(pl, opened, overlay);
            if (links.Count == 0) return new List<MediaPlatformSummaryDto>();

            // Definition Ids must be unique ignoring case, since ToDictionary throws on a
            // duplicate key.
            var defById = MediaPlatformDefs.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
            var map = new Dictionary<string, MediaPlatformSummaryDto>(StringComparer.OrdinalIgnoreCase);

            foreach (var link in links)
            {
                // Rows are keyed by platform id ignoring case, so "Netflix" and "netflix" links
                // sum into one row. A platform with no definition gets its id as name and logo,
                // white colour and sort order 99.
                if (!map.TryGetValue(link.PlatformId, out var row))
                {
                    defById.TryGetValue(link.PlatformId, out var def);
                    row = new MediaPlatformSummaryDto
                    {
                        platformId = link.PlatformId,
                        name = def?.Name ?? link.PlatformId,
                        brandColor = def?.BrandColor ?? "#FFFFFF",
                        logoKey = def?.LogoKey ?? link.PlatformId,
                        sortOrder = def?.Order ?? 99
                    };
                    map[link.PlatformId] = row;
                }

                if (link.Kind == "VOD") row.movieCount += link.ItemCount;
                else if (link.Kind == "SERIES") row.seriesCount += link.ItemCount;
                else if (link.Kind == "LIVE") row.liveCount += link.ItemCount;
                // The total is recomputed after every link, so it always equals the three counts;
                // a link of any other kind adds nothing.
                row.totalCount = row.movieCount + row.seriesCount + row.liveCount;
            }

            // Platforms with any movies or series come before live-only ones, then by sortOrder.
            // For example, A (10 movies, order 5) precedes B (40 live, order 1).
            return map.Values.Where(p => p.totalCount > 0)
                .OrderBy(p => (p.movieCount + p.seriesCount) > 0 ? 0 : 1)
                .ThenBy(p => p.sortOrder)
                .ToList();
        }
        /// <summary>
        /// Returns "" to reject a token: anything under 2 or over 34 characters after trimming, all
        /// digits, or excluded by the non-core rule.
        /// </summary>
        private static string NormalizeSeriesGenreToken(string raw)
        {
            var t = (raw ?? "").Trim();
            if (t.Length < 2 || t.Length > 34) return "";
            if (t.All(char.IsDigit)) return "";
            if (IsNonCoreLanguageOrQualityGenre(t)) return "";

            var low = t.ToLowerInvariant();
            // The checks run top to bottom and the first hit wins. Each matches an exact
            // lower-case English name or an Arabic substring, so the broad fantasy substring is
            // tested last, after the combined sci-fi check. For example, "ACTION" lowers to
            // "action" and returns "Action & Adventure".
            if (low == "sci-fi" || low == "science fiction" || low == "sci-fi & fantasy" || low.Contains("خيال علمي") || low.Contains("فانتازيا")) return "Sci-Fi & Fantasy";
            if (low == "action" || low == "adventure" || low == "action & adventure" || low.Contains("حركة") || low.Contains("مغامر") || low.Contains("اكشن") || low.Contains("أكشن")) return "Action & Adventure";
            if (low == "war" || low == "politics" || low == "war & politics" || low.Contains("حرب") || low.Contains("سياس")) return "War & Politics";
            if (low == "kids" || low == "children" || low == "family" || low.Contains("أطفال") || low.Contains("اطفال") || low.Contains("عائل")) return "Kids & Family";
            if (low == "docu" || low == "documentary" || low.Contains("وثائق")) return "Documentary";
            if (low == "stand-up" || low == "stand up") return "Stand-Up Comedy";
            if (low == "drama" || low.Contains("دراما")) return "Drama";
            if (low == "crime" || low.Contains("جريم")) return "Crime";
            if (low == "comedy" || low.Contains("كوميد")) return "Comedy";
            if (low == "mystery" || low.Contains("غموض")) return "Mystery";
            if (low == "animation" || low.Contains("رسوم") || low.Contains("انمي") || low.Contains("أنمي")) return "Animation";
            if (low == "reality" || low.Contains("واقع")) return "Reality";
            if (low == "horror" || low.Contains("رعب")) return "Horror";
            if (low == "thriller" || low.Contains("إثارة") || low.Contains("اثارة") || low.Contains("تشويق")) return "Thriller";
            if (low == "romance" || low.Contains("رومانس")) return "Romance";
            if (low == "western" || low.Contains("غربي")) return "Western";
            if (low == "history" || low.Contains("تاريخ")) return "History";
            if (low == "soap" || low.Contains("تلفزيون") || low.Contains("صابون")) return "Drama";
            if (low == "talk" || low.Contains("حوار") || low.Contains("برامج")) return "Talk & Variety";
            if (low == "news" || low.Contains("أخبار") || low.Contains("اخبار")) return "News";
            if (low == "music" || low.Contains("موسيق")) return "Music";
            if (low == "fantasy" || low.Contains("خيال")) return "Sci-Fi & Fantasy";

            // Unmatched tokens are title-cased from their lower-case form, so "film noir" and
            // "FILM NOIR" both become "Film Noir".
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(low);
        }
    }

/*
 * Assembles the detail payload for one platform of a playlist. It resolves the platform summary
 * and splits that platform's category links into VOD, series and live groups. Only the selected
 * tab is filled with items; the other tabs get chip lists built from link counts alone. Movies and
 * series follow the same steps: query rows by category, index the raw rows by title key and TMDB
 * id, deduplicate, record merged variants, derive genre chips per item, then filter, sort and cut
 * to the limit. Live channels are read through the native SQLite handle under the database's query
 * lock before now/next guide data is attached, and results are kept in _platformDetailCache for up
 * to three minutes.
 */
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Returns a detail DTO whose selectedTab and selectedGenre always reflect the resolved
        /// values, even when an unknown tab or a blank genre was passed. The early exits return an
        /// empty DTO that is not cached.
        /// </summary>
        public MediaPlatformDetailDto QueryMediaPlatformDetail(
            PlaylistEntity pl,
            PlaylistUserOverlay overlay,
            string platformId,
            string tab,
            string genre,
            string sort = "FEATURED",
            int limit = 240)
        {
            MediaPlatformDetailDto detail = new MediaPlatformDetailDto();
            OpenedCatalogDb opened = GetOpened(pl);
            // No open catalogue or a blank platform id gives the empty DTO, before any platform
            // lookup or cache access.
            if (opened == null || string.IsNullOrWhiteSpace(platformId)) return detail;

            List<MediaPlatformSummaryDto> platforms = QueryMediaPlatforms(pl, overlay);
            // The platform id is matched with an exact, case-sensitive comparison, so a
            // differently cased id finds nothing and returns the empty DTO.
            MediaPlatformSummaryDto plat = platforms.FirstOrDefault(x => x.platformId == platformId);
            if (plat == null) return detail;
            detail.platform = plat;

            // Links are narrowed to this platform once and then split by exact Kind strings; a
            // link whose Kind is not exactly VOD, SERIES or LIVE lands in no tab.
            List<PlatformCatLink> platformLinks = LoadTrimmedPlatformLinks(pl, opened, overlay).Where(l => l.PlatformId == platformId).ToList();
            List<PlatformCatLink> vodCats = platformLinks.Where(l => l.Kind == "VOD").ToList();
            List<PlatformCatLink> serCats = platformLinks.Where(l => l.Kind == "SERIES").ToList();
            List<PlatformCatLink> livCats = platformLinks.Where(l => l.Kind == "LIVE").ToList();

            // The tab is trimmed and uppercased, so " movies " resolves to MOVIES.
            string selTab = (tab ?? "").Trim().ToUpperInvariant();
            if (selTab != "MOVIES" && selTab != "SERIES" && selTab != "LIVE")
            {
                // Any other value falls back to the first tab with content by summary counts: with
                // movieCount 0 and seriesCount 5 the result is SERIES, and with both 0 it is LIVE
                // even if there are no live links.
                if (plat.movieCount > 0) selTab = "MOVIES";
                else if (plat.seriesCount > 0) selTab = "SERIES";
                else selTab = "LIVE";
            }
            detail.selectedTab = selTab;

            // The genre is trimmed but keeps its case; later comparisons against chip sets are
            // case-insensitive because those sets use OrdinalIgnoreCase.
            string selGenre = string.IsNullOrWhiteSpace(genre) ? "ALL" : genre.Trim();
            detail.selectedGenre = selGenre;

            // The key is built after the tab is resolved, so an invalid tab and its fallback share
            // one entry. Genre is uppercased here; sort keeps its case, because the sort switch
            // matches it case-sensitively. Adding or removing a media control changes the count
            // and yields a fresh key.
            string cacheKey = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                pl.id, plat.platformId, selTab, selGenre.ToUpperInvariant(), sort ?? "FEATURED",
                limit, overlay.mediaControls.Count);
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            (long at, MediaPlatformDetailDto detail) cachedPlatformDetail;
            // An entry younger than 180000 ms (three minutes) is returned as the same DTO instance
            // that was stored; older entries fall through and are overwritten at the end.
            if (_platformDetailCache.TryGetValue(cacheKey, out cachedPlatformDetail) && nowMs - cachedPlatformDetail.at < 180000)
                return cachedPlatformDetail.detail;

            // Hidden ids are compared case-insensitively, and only controls flagged isHidden
            // count; locked items are handled separately further down.
            HashSet<string> hiddenMovieIds = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "MOVIE" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            HashSet<string> hiddenSeriesIds = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "SERIES" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);
            HashSet<string> hiddenLiveIds = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            if (vodCats.Count > 0 && selTab == "MOVIES")
            {
                // Several links can share a category id; the first link's genre name wins for that
                // id.
                Dictionary<string, string> catToGenre = vodCats.GroupBy(l => l.CategoryId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().GenreName, StringComparer.OrdinalIgnoreCase);
                // At most 120 distinct category ids are used, and catPh gets exactly one
                // placeholder per id so the bound parameter count matches the SQL.
                List<string> vodCatIds = catToGenre.Keys.Take(120).ToList();
                string catPh = string.Join(",", vodCatIds.Select(_ => "?"));
                string sqlVod = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath "
                              + "FROM vod_movies WHERE categoryId IN (" + catPh + ") ORDER BY addedAt DESC, rating10 DESC, rowid DESC LIMIT 1200";
                // Fetches up to 1200 raw rows for the platform with the hidden movie ids and
                // overlay filtering passed along; these undeduplicated rows feed both variant
                // indexes below.
                List<VodMovieEntity> allPlatformMovies = RunVodQuery(pl, opened, overlay, sqlVod, vodCatIds, null, hiddenMovieIds, 1200, excludeLocked: true);
                // Two indexes over the raw rows, one by canonical title key and one by TMDB id,
                // let each deduplicated row find every raw copy it stands for.
                Dictionary<string, List<VodMovieEntity>> movieByCleanTitle = new Dictionary<string, List<VodMovieEntity>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<int, List<VodMovieEntity>> movieByTmdb = new Dictionary<int, List<VodMovieEntity>>();
                foreach (VodMovieEntity row in allPlatformMovies)
                {
                    // Rows whose canonical key is empty are left out of the title index; they can
                    // still join variants through TMDB.
                    string moviePlatformMergeKey = CanonicalDedupeKey(row.cleanTitle, row.name);
                    if (!String.IsNullOrEmpty(moviePlatformMergeKey))
                    {
                        List<VodMovieEntity> titleBucket;
                        if (!movieByCleanTitle.TryGetValue(moviePlatformMergeKey, out titleBucket))
                        {
                            titleBucket = new List<VodMovieEntity>();
                            movieByCleanTitle[moviePlatformMergeKey] = titleBucket;
                        }
                        titleBucket.Add(row);
                    }
                    // Only positive TMDB ids are indexed, so a missing id and zero are treated
                    // alike.
                    if (row.tmdbId.GetValueOrDefault() > 0)
                    {
                        int tmdbMetadataMergeKey = row.tmdbId.GetValueOrDefault();
                        List<VodMovieEntity> tmdbBucket;
                        if (!movieByTmdb.TryGetValue(tmdbMetadataMergeKey, out tmdbBucket))
                        {
                            tmdbBucket = new List<VodMovieEntity>();
                            movieByTmdb[tmdbMetadataMergeKey] = tmdbBucket;
                        }
                        tmdbBucket.Add(row);
                    }
                }

                // Deduplication runs on the same raw list the indexes were built from, so every
                // kept row can be looked up in them.
                List<VodMovieEntity> rows = DeduplicateMovies(allPlatformMovies, 2400);
                foreach (VodMovieEntity row in rows)
                {
                    // Variants are keyed by stream id, so a row found through both TMDB and title
                    // is counted once. Example: kept row A with TMDB 550, raw row B with TMDB 550
                    // and raw row C with the same title but no TMDB id give variants {A, B, C}.
                    Dictionary<string, VodMovieEntity> variantsById = new Dictionary<string, VodMovieEntity>(StringComparer.OrdinalIgnoreCase)
                    {
                        [row.streamId] = row,
                    };
                    if (row.tmdbId.GetValueOrDefault() > 0)
                    {
                        int tmdbKey = row.tmdbId.GetValueOrDefault();
                        if (movieByTmdb.TryGetValue(tmdbKey, out List<VodMovieEntity> tmdbVariants))
                        {
                            foreach (VodMovieEntity v in tmdbVariants) variantsById[v.streamId] = v;
                        }
                    }
                    string titleKey = CanonicalDedupeKey(row.cleanTitle, row.name);
                    if (!string.IsNullOrEmpty(titleKey) && movieByCleanTitle.TryGetValue(titleKey, out List<VodMovieEntity> titleVariants))
                    {
                        foreach (VodMovieEntity v in titleVariants) variantsById[v.streamId] = v;
                    }
                    // Only true merges are stored, keyed by playlist id and the kept stream id; a
                    // row with a single variant adds no entry.
                    if (variantsById.Count > 1)
                        _platformMovieVariants[string.Format("{0}|{1}", pl.id, row.streamId)] = variantsById.Values.ToList();
                }
                // The platform's movie count is replaced by the deduplicated total, so it can be
                // lower than the summary figure.
                detail.platform.movieCount = rows.Count;

                Dictionary<string, HashSet<string>> movieGenreMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> genreCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Records a genre for one movie and bumps that genre's count only the first time
                // the movie gets it, so a movie tagged twice with the same name counts once.
                void AddMovieGenre(string sid, string name)
                {
                    if (string.IsNullOrWhiteSpace(name)) return;
                    if (!movieGenreMap.TryGetValue(sid, out HashSet<string> set)) { set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); movieGenreMap[sid] = set; }
                    if (set.Add(name)) genreCounts[name] = (genreCounts.TryGetValue(name, out int c) ? c : 0) + 1;
                }

                // When every VOD category maps to the same genre name, the "Featured Movies" chip
                // would match every movie, so it is dropped; the check uses the raw names before
                // sanitising.
                bool distinctVodCatsForChips = catToGenre.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

                foreach (VodMovieEntity m in rows)
                {
                    if (catToGenre.TryGetValue(m.categoryId ?? "", out string catG))
                    {
                        string gn = SanitizeCorePlatformGenre(catG, "VOD");
                        // A sanitised category genre is added unless it is "Featured Movies" on a
                        // platform with only one distinct category genre.
                        if (distinctVodCatsForChips || gn != "Featured Movies")
                            AddMovieGenre(m.streamId, gn);
                    }
                    // Ratings of 7.2 and above get "Top Rated"; 7.1 does not.
                    if (m.rating >= 7.2) AddMovieGenre(m.streamId, "Top Rated");
                    // Year 2025 gives "New Releases", 1999 gives "Classics", while 2010, 0 or a
                    // non-numeric year give neither.
                    if (int.TryParse(m.year, out int yr) && yr >= 2024) AddMovieGenre(m.streamId, "New Releases");
                    else if (int.TryParse(m.year, out int yr2) && yr2 > 0 && yr2 <= 2005) AddMovieGenre(m.streamId, "Classics");
                }

                // The "All Genres" chip always comes first and carries the deduplicated total, not
                // a sum of the genre chips.
                detail.movieGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = rows.Count });
                // Remaining chips are ordered by item count descending, with ties broken by genre
                // name.
                foreach (KeyValuePair<string, int> kv in genreCounts
                    .Where(kv => kv.Value >= 1)
                    .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
                    detail.movieGenres.Add(new MediaPlatformGenreDto { id = kv.Key, name = kv.Key, count = kv.Value });

                // A specific genre keeps only movies whose chip set contains it, so movies with no
                // chips at all drop out.
                IEnumerable<VodMovieEntity> filtered = selGenre.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                    ? rows
                    : rows.Where(m => movieGenreMap.TryGetValue(m.streamId, out HashSet<string> gs)
                                      && gs.Contains(selGenre));

                // Sort values are matched case-sensitively, so null or an unknown value keeps the
                // order rows has after deduplication.
                switch (sort)
                {
                    case "TOP_RATED": filtered = filtered.OrderByDescending(m => m.rating).ThenByDescending(m => m.addedAt); break;
                    case "NEWEST": filtered = filtered.OrderByDescending(m => int.TryParse(m.year, out int y) ? y : 0).ThenByDescending(m => m.addedAt); break;
                    case "A_TO_Z": filtered = filtered.OrderBy(m => string.IsNullOrEmpty(m.cleanTitle) ? m.name : m.cleanTitle); break;
                    default: break;
                }
                // The limit applies after filtering and sorting; a limit of zero or below yields
                // an empty list.
                detail.movies = filtered.Take(limit).ToList();
            }
            else if (vodCats.Count > 0)
            {
                // For a tab that is not selected, chips come from link metadata alone, with no
                // catalogue query: "All Genres" uses the summary count and each genre sums the
                // ItemCount of its links.
                detail.movieGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = plat.movieCount });
                foreach (IGrouping<string, PlatformCatLink> gr in vodCats.GroupBy(l => l.GenreName, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(x => x.Sum(y => y.ItemCount)))
                {
                    // This counts links, not distinct genres, so "Featured Movies" is skipped only
                    // when the platform has a single VOD link.
                    if (gr.Key == "Featured Movies" && vodCats.Count <= 1) continue;
                    detail.movieGenres.Add(new MediaPlatformGenreDto { id = gr.Key, name = gr.Key, count = gr.Sum(y => y.ItemCount) });
                }
            }

            // Mirrors the movie path for series, with categories mapped and capped at 120 ids,
            // 1200 raw rows, title and TMDB indexes and variants keyed by series id.
            if (serCats.Count > 0 && selTab == "SERIES")
            {
                Dictionary<string, string> catToGenre = serCats.GroupBy(l => l.CategoryId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().GenreName, StringComparer.OrdinalIgnoreCase);
                List<string> serCatIds = catToGenre.Keys.Take(120).ToList();
                string catPh = string.Join(",", serCatIds.Select(_ => "?"));
                string sqlSer = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified "
                              + "FROM tv_series WHERE categoryId IN (" + catPh + ") ORDER BY lastModified DESC, rating10 DESC, rowid DESC LIMIT 1200";
                List<SeriesEntity> allPlatformSeries = RunSeriesQuery(pl, opened, overlay, sqlSer, serCatIds, null, hiddenSeriesIds, 1200, excludeLocked: true);
                Dictionary<string, List<SeriesEntity>> seriesByCleanTitle = new Dictionary<string, List<SeriesEntity>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<int, List<SeriesEntity>> seriesByTmdb = new Dictionary<int, List<SeriesEntity>>();
                foreach (SeriesEntity row in allPlatformSeries)
                {
                    string seriesPlatformMergeKey = CanonicalDedupeKey(row.cleanTitle, row.name);
                    if (!String.IsNullOrEmpty(seriesPlatformMergeKey))
                    {
                        List<SeriesEntity> titleBucket;
                        if (!seriesByCleanTitle.TryGetValue(seriesPlatformMergeKey, out titleBucket))
                        {
                            titleBucket = new List<SeriesEntity>();
                            seriesByCleanTitle[seriesPlatformMergeKey] = titleBucket;
                        }
                        titleBucket.Add(row);
                    }
                    if (row.tmdbId.GetValueOrDefault() > 0)
                    {
                        int tmdbMetadataMergeKey = row.tmdbId.GetValueOrDefault();
                        List<SeriesEntity> tmdbBucket;
                        if (!seriesByTmdb.TryGetValue(tmdbMetadataMergeKey, out tmdbBucket))
                        {
                            tmdbBucket = new List<SeriesEntity>();
                            seriesByTmdb[tmdbMetadataMergeKey] = tmdbBucket;
                        }
                        tmdbBucket.Add(row);
                    }
                }

                // Variants are found in the raw rows exactly as for movies, and merges are stored
                // in _platformSeriesVariants under playlist id and series id.
                List<SeriesEntity> rows = DeduplicateSeries(allPlatformSeries, 2400);
                foreach (SeriesEntity row in rows)
                {
                    Dictionary<string, SeriesEntity> variantsById = new Dictionary<string, SeriesEntity>(StringComparer.OrdinalIgnoreCase)
                    {
                        [row.seriesId] = row,
                    };
                    if (row.tmdbId.GetValueOrDefault() > 0)
                    {
                        int tmdbKey = row.tmdbId.GetValueOrDefault();
                        if (seriesByTmdb.TryGetValue(tmdbKey, out List<SeriesEntity> tmdbVariants))
                        {
                            foreach (SeriesEntity v in tmdbVariants) variantsById[v.seriesId] = v;
                        }
                    }
                    string titleKey = CanonicalDedupeKey(row.cleanTitle, row.name);
                    if (!string.IsNullOrEmpty(titleKey) && seriesByCleanTitle.TryGetValue(titleKey, out List<SeriesEntity> titleVariants))
                    {
                        foreach (SeriesEntity v in titleVariants) variantsById[v.seriesId] = v;
                    }
                    if (variantsById.Count > 1)
                        _platformSeriesVariants[string.Format("{0}|{1}", pl.id, row.seriesId)] = variantsById.Values.ToList();
                }
                // The series count becomes the deduplicated total, like movieCount above.
                detail.platform.seriesCount = rows.Count;

                Dictionary<string, HashSet<string>> serGenreMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> genreCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                void AddSerGenre(string sid, string name)
                {
                    if (string.IsNullOrWhiteSpace(name)) return;
                    if (!serGenreMap.TryGetValue(sid, out HashSet<string> set)) { set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); serGenreMap[sid] = set; }
                    if (set.Add(name)) genreCounts[name] = (genreCounts.TryGetValue(name, out int c) ? c : 0) + 1;
                }

                // Same rule as for movies: "Featured Series" is dropped when all series categories
                // share one genre name.
                bool distinctSerCatsForChips = catToGenre.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

                foreach (SeriesEntity s in rows)
                {
                    // Series add genre chips from their own genre text before the category, rating
                    // and year chips.
                    if (!string.IsNullOrWhiteSpace(s.genres))
                    {
                        // Genre text is split on comma, slash, pipe, bullet and semicolon, so
                        // "Drama/Crime; Thriller" yields three tokens before normalising; tokens
                        // that normalise to empty are ignored.
                        foreach (string g in s.genres.Split(new[] { ',', '/', '|', '•', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string gg = NormalizeSeriesGenreToken(g);
                            if (!string.IsNullOrEmpty(gg)) AddSerGenre(s.seriesId, gg);
                        }
                    }
                    if (catToGenre.TryGetValue(s.categoryId ?? "", out string catG))
                    {
                        string gn = SanitizeCorePlatformGenre(catG, "SERIES");
                        if (distinctSerCatsForChips || gn != "Featured Series")
                            AddSerGenre(s.seriesId, gn);
                    }
                    if (s.rating >= 7.2) AddSerGenre(s.seriesId, "Top Rated");
                    if (int.TryParse(s.year, out int yr) && yr >= 2024) AddSerGenre(s.seriesId, "New Releases");
                    else if (int.TryParse(s.year, out int yr2) && yr2 > 0 && yr2 <= 2005) AddSerGenre(s.seriesId, "Classics");
                }

                detail.seriesGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = rows.Count });
                foreach (KeyValuePair<string, int> kv in genreCounts
                    .Where(kv => kv.Value >= 1)
                    .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
                    detail.seriesGenres.Add(new MediaPlatformGenreDto { id = kv.Key, name = kv.Key, count = kv.Value });

                // Genre filtering, sorting and the limit work as in the movie path, with
                // lastModified taking the place of addedAt as the tie-breaker.
                IEnumerable<SeriesEntity> serFiltered = selGenre.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                    ? rows
                    : rows.Where(s => serGenreMap.TryGetValue(s.seriesId, out HashSet<string> gs)
                                      && gs.Contains(selGenre));

                switch (sort)
                {
                    case "TOP_RATED": serFiltered = serFiltered.OrderByDescending(s => s.rating).ThenByDescending(s => s.lastModified); break;
                    case "NEWEST": serFiltered = serFiltered.OrderByDescending(s => int.TryParse(s.year, out int y) ? y : 0).ThenByDescending(s => s.lastModified); break;
                    case "A_TO_Z": serFiltered = serFiltered.OrderBy(s => string.IsNullOrEmpty(s.cleanTitle) ? s.name : s.cleanTitle); break;
                    default: break;
                }
                detail.series = serFiltered.Take(limit).ToList();
            }
            else if (serCats.Count > 0)
            {
                // Series chips for a tab that is not selected are built from link metadata,
                // mirroring the movie branch.
                detail.seriesGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Genres", count = plat.seriesCount });
                foreach (IGrouping<string, PlatformCatLink> gr in serCats.GroupBy(l => l.GenreName, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(x => x.Sum(y => y.ItemCount)))
                {
                    if (gr.Key == "Featured Series" && serCats.Count <= 1) continue;
                    detail.seriesGenres.Add(new MediaPlatformGenreDto { id = gr.Key, name = gr.Key, count = gr.Sum(y => y.ItemCount) });
                }
            }

            // Live chips are always built when live links exist, whichever tab is selected.
            if (livCats.Count > 0)
            {
                detail.liveGenres.Add(new MediaPlatformGenreDto { id = "ALL", name = "All Channels", count = plat.liveCount });
                // Live chips group by the raw category name rather than a sanitised genre, and
                // each chip's id is the first category id in its group.
                foreach (IGrouping<string, PlatformCatLink> gr in livCats.GroupBy(l => l.RawName, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(x => x.Sum(y => y.ItemCount)))
                {
                    detail.liveGenres.Add(new MediaPlatformGenreDto
                    {
                        id = gr.First().CategoryId,
                        name = gr.Key,
                        count = gr.Sum(y => y.ItemCount)
                    });
                }

                if (selTab == "LIVE")
                {
                    List<string> liveCatIds;
                    // "ALL" covers at most 80 distinct categories; a specific selection covers at
                    // most 40.
                    if (selGenre.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                        liveCatIds = livCats.Select(l => l.CategoryId).Distinct(StringComparer.OrdinalIgnoreCase).Take(80).ToList();
                    else
                    {
                        // A live selection can be a genre name, a raw category name or a category
                        // id, so the chip ids from above resolve here too.
                        Predicate<PlatformCatLink> inGenre = cat =>
                            cat.GenreName.Equals(selGenre, StringComparison.OrdinalIgnoreCase)
                            || cat.RawName.Equals(selGenre, StringComparison.OrdinalIgnoreCase)
                            || cat.CategoryId.Equals(selGenre, StringComparison.OrdinalIgnoreCase);
                        liveCatIds = livCats.Where(l => inGenre(l)).Select(l => l.CategoryId)
                            .Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList();
                    }
                    // When nothing matches, liveChannels is not assigned and the DTO keeps its
                    // initial value.
                    if (liveCatIds.Count > 0)
                    {
                        // The trailing slash is trimmed so the prefix has a single slash before
                        // "live"; username and password are percent-escaped before being joined
                        // into the path.
                        string baseUrl = (pl.serverUrl ?? "").TrimEnd('/');
                        string u = Uri.EscapeDataString(pl.username ?? "");
                        string p = Uri.EscapeDataString(pl.password ?? "");
                        // A blank format gives ".ts" with ".m3u8" as the alternate; " M3U8 "
                        // becomes ".m3u8" with ".ts" as the alternate.
                        string ext = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
                        string livePrefix = baseUrl + "/live/" + u + "/" + p + "/";
                        string liveExt = "." + ext;
                        string altExt = ext == "m3u8" ? ".ts" : ".m3u8";
                        // Locked category ids and per-channel controls are gathered once and
                        // passed to every BuildLiveEntity call instead of being looked up per row.
                        HashSet<string> lockedCats = GetLockedCategoryIds(opened, "LIVE", overlay);
                        // Controls for the same channel id are collapsed case-insensitively, and
                        // only the first one is kept.
                        Dictionary<string, UserMediaControlEntity> controls = overlay.mediaControls
                            .Where(c => c.targetType == "LIVE_CHANNEL")
                            .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                        string catPh = string.Join(",", liveCatIds.Select(_ => "?"));
                        string sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath "
                                   + "FROM live_channels WHERE categoryId IN (" + catPh + ") ORDER BY num ASC, rowid ASC LIMIT ?";
                        var result = new System.Collections.Generic.List<LiveChannelEntity>();
                        // The query lock keeps prepare, step and finalize on the shared handle
                        // from interleaving with other queries on the same opened database.
                        lock (opened.QueryLock)
                        {
                            IntPtr stmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                            if (stmt != IntPtr.Zero)
                            {
                                try
                                {
                                    // SQLite parameters are 1-based, so category ids occupy
                                    // positions 1 to Count.
                                    for (int i = 0; i < liveCatIds.Count; i++) NativeSqlite.BindText(stmt, i + 1, liveCatIds[i]);
                                    // The LIMIT placeholder comes right after the category ids;
                                    // with 3 categories it is parameter 4.
                                    NativeSqlite.sqlite3_bind_int64(stmt, liveCatIds.Count + 1, limit);
                                    // 100 is SQLite's row-available code, so the loop stops on
                                    // completion or on any error code.
                                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                                    {
                                        string id = NativeSqlite.ColString(stmt, 0);
                                        // Hidden channels are skipped before an entity is built;
                                        // since the SQL limit counts rows before this filter,
                                        // fewer than limit channels can come back.
                                        if (string.IsNullOrEmpty(id) || hiddenLiveIds.Contains(id)) continue;
                                        LiveChannelEntity ch = BuildLiveEntity(opened, pl.id, stmt, baseUrl, u, p, livePrefix, liveExt, altExt, overlay, controls, lockedCats);
                                        // Channels that come back locked from BuildLiveEntity are
                                        // left out of the list as well.
                                        if (ch.isLocked) continue;
                                        result.Add(ch);
                                    }
                                }
                                finally { NativeSqlite.sqlite3_finalize(stmt); }
                            }
                        }
                        // Guide data comes from the separate EPG database when one is open, or
                        // else from the catalogue database.
                        AttachNowNextEpg(GetOpenedForEpg(pl) ?? opened, pl.id, result);
                        detail.liveChannels = result;
                    }
                }
            }

            // The cache is emptied wholesale once it holds more than 48 entries, not trimmed entry
            // by entry.
            if (_platformDetailCache.Count > 48) _platformDetailCache.Clear();
            // The entry is stamped with the time taken before the queries ran, so its three-minute
            // window counts from the start of the request.
            _platformDetailCache[cacheKey] = (nowMs, detail);
            return detail;
        }
    }

/*
 * Cleans catalogue titles and collapses duplicate movie and series entries into one list each.
 * SanitizeCleanDisplayTitle produces the display title, CanonicalDedupeKey normalizes it into a
 * lookup key, and the two Deduplicate methods walk their input once in order. They match each
 * entry first by a positive TMDB id and then by key plus a year within two, and merge a match into
 * the kept entry with the higher metadata score. Each Deduplicate call builds its own lookup
 * tables, so calls share no state.
 */
    public partial class WinSqliteTurboManager
    {
        // Leading language/country tag: "AR | ", "|EN| ", "[FR] ", "(TR) ", "DE: ", "EN - ".
        private static readonly Regex LeadingCountryTagRx = new Regex(@"^\s*(?:[\[(|]\s*[A-Z]{2,3}\s*[\])|]|[A-Z]{2,3}\s*(?:\||:|-|–))\s*", RegexOptions.Compiled);
        // Trailing bracketed tag other than a year, or a trailing quality/language noise word.
        private static readonly Regex TrailingBracketOrNoiseRx = new Regex(@"\s*(?:\[[^\]]*\]|\((?!\s*(?:19|20)\d{2}\s*\))[^)]*\)|\b(?:4K|UHD|FHD|HD|SD|HEVC|x26[45]|H\.?26[45]|1080p|720p|2160p|MULTI(?:[\s-]?SUBS?)?|VOSTFR|SUBBED|DUBBED)\b|مترجم|مدبلج)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Trailing year in round or square brackets: "Alien (1979)".
        private static readonly Regex TrailingYearParenRx = new Regex(@"\s*[(\[]\s*(?:19|20)\d{2}\s*[)\]]\s*$", RegexOptions.Compiled);

        private static int WordCount(string s) => (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;

        /// <summary>
        /// Returns a title with any trailing video extension, the regex-matched tags and trailing
        /// separators removed, and runs of whitespace collapsed to one space. If nothing is left,
        /// it returns the trimmed input instead, so ".mp4" comes back unchanged.
        /// </summary>
        public static string SanitizeCleanDisplayTitle(string cleanTitle, string rawName = "")
        {
            // A non-blank cleanTitle wins, and rawName is only the fallback, with null treated as
            // empty.
            string t = !string.IsNullOrWhiteSpace(cleanTitle) ? cleanTitle.Trim() : (rawName ?? "").Trim();
            if (string.IsNullOrEmpty(t)) return "";

            // Only a trailing extension is removed, so "Film.mkv" becomes "Film" but "Film.mkv
            // (copy)" does not change.
            t = Regex.Replace(t, @"\.(mp4|mkv|avi|mov|ts|m3u8)$", "", RegexOptions.IgnoreCase).Trim();

            // Stripping one tag can expose another, so the passes repeat up to three times. The
            // loop stops early once a pass changes nothing.
            for (int round = 0; round < 3; round++)
            {
                string t2 = LeadingCountryTagRx.Replace(t, "").Trim();
                t2 = TrailingBracketOrNoiseRx.Replace(t2, "").Trim();
                t2 = TrailingYearParenRx.Replace(t2, "").Trim();
                t2 = t2.Trim(' ', '-', '–', '—', '|', ':', '/');
                // A pass that would empty the title is discarded, which keeps the last non-empty
                // result.
                if (t2 == t || string.IsNullOrEmpty(t2)) break;
                t = t2;
            }

            return !string.IsNullOrWhiteSpace(t)
                ? Regex.Replace(t, @"\s{2,}", " ")
                : (string.IsNullOrWhiteSpace(cleanTitle) ? (rawName ?? "").Trim() : cleanTitle.Trim());
        }

        /// <summary>
        /// Both Deduplicate methods call this for every entry. A blank result means the entry can
        /// only match by TMDB id.
        /// </summary>
        public static string CanonicalDedupeKey(string cleanTitle, string rawName = "")
        {
            string display = SanitizeCleanDisplayTitle(cleanTitle, rawName);
            if (string.IsNullOrWhiteSpace(display)) return "";
            // The ampersand is spelled out before normalization, so titles that differ only in
            // that form can reach the same key.
            return CloudAndIptvManager.NormalizeActorTokens(display.Replace("&", " and "));
        }

        /// <summary>
        /// Keeps up to three normalized words of two or more characters, skipping "the" and "and",
        /// and joins them with "%". Three kept words a, b and c become "%a%b%c%", and no kept words
        /// give an empty string.
        /// </summary>
        private static string BuildCoreLikePattern(string cleanTitle, string rawName = "")
        {
            string norm = CloudAndIptvManager.NormalizeActorTokens(
                SanitizeCleanDisplayTitle(cleanTitle, rawName));
            var words = norm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 2 && w != "the" && w != "and")
                .Take(3)
                .ToList();
            return words.Count == 0 ? "" : "%" + string.Join("%", words) + "%";
        }

        /// <summary>
        /// Base is the rating plus bonuses: rating 7 with enrichment, poster, id and a four-digit
        /// year scores 7+50+25+15+3 = 100.
        /// </summary>
        private static double ScoreMovieMeta(VodMovieEntity m)
        {
            if (m == null) return 0;
            double s = m.rating;
            if (m.tmdbEnriched) s += 50;
            if (!string.IsNullOrWhiteSpace(m.posterUrl)) s += 25;
            if (m.tmdbId.HasValue && m.tmdbId > 0) s += 15;
            if (!string.IsNullOrWhiteSpace(m.clearLogoUrl)) s += 8;
            if (!string.IsNullOrWhiteSpace(m.year) && m.year.Length == 4) s += 3;
            return s;
        }

        /// <summary>
        /// Preserves input order and keeps the first occurrence's position. The limit caps only new
        /// entries, so later duplicates still merge into entries already kept. Incoming entries are
        /// mutated in place.
        /// </summary>
        public static List<VodMovieEntity> DeduplicateMovies(List<VodMovieEntity> movies, int limit = int.MaxValue)
        {
            if (movies == null || movies.Count == 0) return new List<VodMovieEntity>();

            // Initial capacity is capped at 2048 so a huge limit does not preallocate a huge list.
            var result = new List<VodMovieEntity>(Math.Min(movies.Count, Math.Min(limit, 2048)));
            var seenTmdb = new Dictionary<int, int>();
            var seenCore = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // Parallel to result: coreYears[i] is the year used for matching result[i].
            var coreYears = new List<int?>();

            foreach (var m in movies)
            {
                if (m == null) continue;

                int tmdb = m.tmdbId.HasValue && m.tmdbId.Value > 0 ? m.tmdbId.Value : 0;
                string core = CanonicalDedupeKey(m.cleanTitle, m.name);
                int? movieYear = int.TryParse(m.year, out int yr) ? yr : (int?)null;

                // A TMDB id match takes precedence, and the title key is tried only when the id
                // finds nothing.
                int foundIdx = tmdb > 0 && seenTmdb.TryGetValue(tmdb, out int t) ? t : -1;
                if (foundIdx < 0 && core.Length > 0 && seenCore.TryGetValue(core, out var candidates))
                {
                    foreach (int idx in candidates)
                    {
                        int? existingYear = coreYears[idx];
                        // A missing year on either side matches, and otherwise years must be
                        // within two, so 2010 matches 2012 but not 2013. The first qualifying
                        // candidate wins.
                        if (!movieYear.HasValue || !existingYear.HasValue || Math.Abs(movieYear.Value - existingYear.Value) <= 2)
                        {
                            foundIdx = idx;
                            break;
                        }
                    }
                }

                string normalizedTitle = SanitizeCleanDisplayTitle(m.cleanTitle, m.name);
                if (foundIdx >= 0)
                {
                    var existing = result[foundIdx];
                    // The comparison is strict, so on a tie the existing entry stays primary.
                    bool preferNew = ScoreMovieMeta(m) > ScoreMovieMeta(existing);
                    var primary = preferNew ? m : existing;
                    var secondary = preferNew ? existing : m;

                    // The incoming entry's sanitized title replaces primary's, even when primary
                    // is the existing entry.
                    primary.cleanTitle = !string.IsNullOrWhiteSpace(normalizedTitle)
                        ? normalizedTitle
                        : SanitizeCleanDisplayTitle(secondary.cleanTitle, secondary.name);
                    // Favourite and pinned flags survive if either copy had them.
                    primary.isFavorite = existing.isFavorite || m.isFavorite;
                    primary.isPinned = existing.isPinned || m.isPinned;

                    if (string.IsNullOrWhiteSpace(primary.year)) primary.year = secondary.year;
                    if (string.IsNullOrWhiteSpace(primary.posterUrl)) primary.posterUrl = secondary.posterUrl;
                    if (string.IsNullOrWhiteSpace(primary.backdropUrl)) primary.backdropUrl = secondary.backdropUrl;
                    if (string.IsNullOrWhiteSpace(primary.clearLogoUrl)) primary.clearLogoUrl = secondary.clearLogoUrl;
                    if (!(primary.tmdbId.HasValue && primary.tmdbId > 0)) primary.tmdbId = secondary.tmdbId;

                    // Progress comes from the incoming entry if it was watched later, or if the
                    // kept entry had no progress and this one has some; else from the kept entry,
                    // even when the incoming one becomes primary.
                    var watched = m.lastWatchedAt > existing.lastWatchedAt || (existing.watchProgressMs <= 0 && m.watchProgressMs > 0) ? m : existing;
                    primary.watchProgressMs = watched.watchProgressMs;
                    primary.watchDurationMs = watched.watchDurationMs;
                    primary.lastWatchedAt = Math.Max(existing.lastWatchedAt, m.lastWatchedAt);

                    // The slot index stays the same, so the indices held in seenCore and seenTmdb
                    // remain valid.
                    result[foundIdx] = primary;
                    // A year learned from a later duplicate narrows later key matches for this
                    // slot.
                    if (!coreYears[foundIdx].HasValue && movieYear.HasValue) coreYears[foundIdx] = movieYear;
                    // An id gained by merging is registered so later entries with it land here. An
                    // existing mapping is never overwritten.
                    if (primary.tmdbId.HasValue && primary.tmdbId > 0 && !seenTmdb.ContainsKey(primary.tmdbId.Value))
                        seenTmdb[primary.tmdbId.Value] = foundIdx;
                    continue;
                }

                // Once the limit is reached, unmatched entries are dropped but matching continues.
                if (result.Count >= limit) continue;

                int newIdx = result.Count;
                if (!string.IsNullOrWhiteSpace(normalizedTitle)) m.cleanTitle = normalizedTitle;
                result.Add(m);
                coreYears.Add(movieYear);

                if (tmdb > 0) seenTmdb[tmdb] = newIdx;
                if (core.Length > 0)
                {
                    if (!seenCore.TryGetValue(core, out var list))
                    {
                        list = new List<int>(2);
                        seenCore[core] = list;
                    }
                    list.Add(newIdx);
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same weights as ScoreMovieMeta, applied to series fields.
        /// </summary>
        private static double ScoreSeriesMeta(SeriesEntity s)
        {
            if (s == null) return 0;
            double q = s.rating;
            if (s.tmdbEnriched) q += 50;
            if (!string.IsNullOrWhiteSpace(s.posterUrl)) q += 25;
            if (s.tmdbId.HasValue && s.tmdbId > 0) q += 15;
            if (!string.IsNullOrWhiteSpace(s.clearLogoUrl)) q += 8;
            if (!string.IsNullOrWhiteSpace(s.year) && s.year.Length == 4) q += 3;
            return q;
        }

        /// <summary>
        /// Follows DeduplicateMovies step for step, with two differences: genres are also filled
        /// from the secondary entry, and only lastWatchedAt is merged, as the later of the two.
        /// </summary>
        public static List<SeriesEntity> DeduplicateSeries(List<SeriesEntity> seriesList, int limit = int.MaxValue)
        {
            if (seriesList == null || seriesList.Count == 0) return new List<SeriesEntity>();

            var result = new List<SeriesEntity>(Math.Min(seriesList.Count, Math.Min(limit, 2048)));
            var seenTmdb = new Dictionary<int, int>();
            var seenCore = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var coreYears = new List<int?>();

            foreach (var s in seriesList)
            {
                if (s == null) continue;

                int tmdb = s.tmdbId.HasValue && s.tmdbId > 0 ? s.tmdbId.Value : 0;
                string core = CanonicalDedupeKey(s.cleanTitle, s.name);
                int? seriesYear = int.TryParse(s.year, out int yr) ? yr : (int?)null;

                int foundIdx = tmdb > 0 && seenTmdb.TryGetValue(tmdb, out int t) ? t : -1;
                if (foundIdx < 0 && core.Length > 0 && seenCore.TryGetValue(core, out var candidates))
                {
                    foreach (int idx in candidates)
                    {
                        int? existingYear = coreYears[idx];
                        if (!seriesYear.HasValue || !existingYear.HasValue || Math.Abs(seriesYear.Value - existingYear.Value) <= 2)
                        {
                            foundIdx = idx;
                            break;
                        }
                    }
                }

                string normalizedTitle = SanitizeCleanDisplayTitle(s.cleanTitle, s.name);
                if (foundIdx >= 0)
                {
                    var existing = result[foundIdx];
                    bool preferNew = ScoreSeriesMeta(s) > ScoreSeriesMeta(existing);
                    var primary = preferNew ? s : existing;
                    var secondary = preferNew ? existing : s;

                    primary.cleanTitle = !string.IsNullOrWhiteSpace(normalizedTitle)
                        ? normalizedTitle
                        : SanitizeCleanDisplayTitle(secondary.cleanTitle, secondary.name);
                    primary.isFavorite = existing.isFavorite || s.isFavorite;
                    primary.isPinned = existing.isPinned || s.isPinned;

                    if (string.IsNullOrWhiteSpace(primary.year)) primary.year = secondary.year;
                    if (string.IsNullOrWhiteSpace(primary.posterUrl)) primary.posterUrl = secondary.posterUrl;
                    if (string.IsNullOrWhiteSpace(primary.backdropUrl)) primary.backdropUrl = secondary.backdropUrl;
                    if (string.IsNullOrWhiteSpace(primary.clearLogoUrl)) primary.clearLogoUrl = secondary.clearLogoUrl;
                    if (!(primary.tmdbId.HasValue && primary.tmdbId > 0)) primary.tmdbId = secondary.tmdbId;
                    if (string.IsNullOrWhiteSpace(primary.genres)) primary.genres = secondary.genres;

                    // Series carry no progress fields here, so the merge keeps only the most
                    // recent watch time.
                    primary.lastWatchedAt = Math.Max(existing.lastWatchedAt, s.lastWatchedAt);

                    result[foundIdx] = primary;
                    if (!coreYears[foundIdx].HasValue && seriesYear.HasValue) coreYears[foundIdx] = seriesYear;
                    if (primary.tmdbId.HasValue && primary.tmdbId > 0 && !seenTmdb.ContainsKey(primary.tmdbId.Value))
                        seenTmdb[primary.tmdbId.Value] = foundIdx;
                    continue;
                }

                // Full results skip new entries, but duplicates of kept series are still merged
                // above.
                if (result.Count >= limit) continue;

                int newIdx = result.Count;
                if (!string.IsNullOrWhiteSpace(normalizedTitle)) s.cleanTitle = normalizedTitle;
                result.Add(s);
                coreYears.Add(seriesYear);

                // The id goes to the newest index, which is safe because an existing id would have
                // matched earlier.
                if (tmdb > 0) seenTmdb[tmdb] = newIdx;
                if (core.Length > 0)
                {
                    if (!seenCore.TryGetValue(core, out var list))
                    {
                        list = new List<int>(2);
                        seenCore[core] = list;
                    }
                    list.Add(newIdx);
                }
            }

            return result;
        }
    }

/*
 * Normalizes sports titles into match tokens, picks and ranks duplicate movies and series, indexes
 * genres per item, and carries portal session, stream and sync results. NormalizeSportTitle feeds
 * SportTokens, and both split text with the same non-alphanumeric regex. The two alternatives
 * matchers filter a caller-filled map by TMDB id or canonical key, then sort by quality rank,
 * rating and name. Each genre index fills a per-item genre set and a shared count table, then
 * checks items against the genre held by its PlatformGenreFilter. That filter must be assigned
 * before HasSelectedGenre runs.
 */
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// Null or whitespace input yields an empty string. Otherwise the title loses accents, is
        /// lowercased and goes through three regex passes, and the result is trimmed.
        /// </summary>
        internal static string NormalizeSportTitle(string raw) {
            if(string.IsNullOrWhiteSpace(raw)) return "";
            // The three ball emoji are swapped out before the ASCII scan, so a title whose only
            // non-ASCII characters are these emoji still takes the fast path.
            var s=raw.Replace("⚽","o").Replace("🏈","o").Replace("🏀","o");
            bool ascii=true; for(int i=0;i<s.Length;i++) if(s[i]>127){ascii=false;break;} // ⚡ fast-path: pure-ASCII titles skip the accent-strip pass entirely
            if(!ascii){
                // FormKD splits accented letters into a base letter plus a combining mark, so "é"
                // becomes "e" plus an acute accent, and the loop below drops that mark.
                var sf = s.Normalize(System.Text.NormalizationForm.FormKD);
                var sb = new System.Text.StringBuilder(sf.Length);
                foreach(var c in sf){ if(System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c); }
                s = sb.ToString();
            }
            // Lowercasing comes before the regex passes, so they only ever see lowercase text.
            s=s.ToLowerInvariant();
            // The prefix match is removed outright, while the qualifier and non-alphanumeric
            // matches become spaces, which keeps the neighbouring words apart.
            s=_rxSportPrefix.Replace(s,"");
            s=_rxSportQual.Replace(s," ");
            s=_rxSportNonAlnum.Replace(s," ");
            return s.Trim();
        }

        /// <summary>
        /// Joins the title with fullRaw, normalizes the text and splits it into words. Tokens
        /// shorter than three characters, or found in the stop set, are dropped, and Distinct keeps
        /// the first case-insensitive occurrence of each. For example, "Real Madrid FC" keeps only
        /// "madrid", as long as the regex passes leave those words unchanged.
        /// </summary>
        internal static List<string> SportTokens(string raw, string fullRaw="") {
            var stop=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"fc","cf","sc","ac","afc","club","real","deportivo","sporting","united","city","town","rovers","athletic","atletico","calcio","team","the","and","grand","prix","race"};
            var text=(raw+" "+fullRaw).Trim();
            // If both inputs are empty or whitespace, the result is an empty list, so callers
            // never get null.
            if(string.IsNullOrWhiteSpace(text)) return new List<string>();
            return _rxSportNonAlnum.Split(NormalizeSportTitle(text))
                .Where(t=>t.Length>=3 && !stop.Contains(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Leading "live:" style markers; quality tags and "vs"/"v"; any run of non-letters/digits.
        private static readonly System.Text.RegularExpressions.Regex _rxSportPrefix = new System.Text.RegularExpressions.Regex(@"^\s*(?:(?:live|en vivo|en directo|ao vivo|direct|en direct)\s*[:|\-]\s*)+", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex _rxSportQual = new System.Text.RegularExpressions.Regex(@"\b(?:uhd|fhd|hd|sd|4k|hevc|1080p?|720p?|vs|v|versus)\b", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static readonly System.Text.RegularExpressions.Regex _rxSportNonAlnum = new System.Text.RegularExpressions.Regex(@"[^\p{L}\p{N}]+", System.Text.RegularExpressions.RegexOptions.Compiled);

        private sealed class PlatformDef {
            public string Id; public string Name; public string BrandColor; public string LogoKey; public int Order; public System.Text.RegularExpressions.Regex Pattern = null;
        }
        private sealed class PlatformCatLink {
            public string PlatformId; public string Kind; public string CategoryId; public string GenreName; public string RawName; public int ItemCount = 0;
        }

        /// <summary>
        /// Returns every entry in the map that shares the TMDB id or the canonical title key, with
        /// the best quality first, then the higher rating, then names in ascending order.
        /// </summary>
        private sealed class MovieAlternativesMatcher {
            /// <summary>
            /// A tmdbId of zero or less turns off id matching, and a null or empty targetKey turns
            /// off key matching. If both are off, the result is empty.
            /// </summary>
            public Dictionary<string,VodMovieEntity> map;public int tmdbId;public string targetKey;internal List<VodMovieEntity> FindAlternatives() { // ⚡ TMDB match with canonical-key fallback
                    return map.Values
                    .Where(c=> (tmdbId>0 && c.tmdbId==tmdbId) || (!string.IsNullOrEmpty(targetKey) && WinSqliteTurboManager.CanonicalDedupeKey(c.cleanTitle,c.name)==targetKey)) 
                    .OrderByDescending(c => WinSqliteTurboManager.QualityRankForEdition(c.editionLabel, c.name, c.categoryName))
                    .ThenByDescending(c => c.rating)
                    .ThenBy(c => c.name)
                    .ToList();
            }
        }
        private sealed class SeriesAlternativesMatcher {
            /// <summary>
            /// An empty edition label is passed, so the series quality rank comes only from the
            /// name and category name.
            /// </summary>
            public Dictionary<string,SeriesEntity> map;public int tmdbId;public string targetKey;internal List<SeriesEntity> FindAlternatives() { // ⚡ TMDB match with canonical-key fallback; quality is ranked from the name only
                    return map.Values
                    .Where(c=> (tmdbId>0 && c.tmdbId==tmdbId) || (!string.IsNullOrEmpty(targetKey) && WinSqliteTurboManager.CanonicalDedupeKey(c.cleanTitle,c.name)==targetKey)) 
                    .OrderByDescending(c => WinSqliteTurboManager.QualityRankForEdition("", c.name, c.categoryName))
                    .ThenByDescending(c => c.rating)
                    .ThenBy(c => c.name)
                    .ToList();
            }
        }
        private sealed class PlatformGenreFilter {
            /// <summary>
            /// Only the filter's own id is trimmed. The platform's id is compared exactly as
            /// stored, ignoring case.
            /// </summary>
            public string platformId;public MediaPlatformSummaryDto plat;public string selGenre;internal bool MatchesPlatformId(MediaPlatformSummaryDto p)=>p.platformId.Equals(platformId.Trim(),StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Reads plat.platformId, so plat must be set before this is called.
            /// </summary>
            internal bool MatchesPlatformLink(WinSqliteTurboManager.PlatformCatLink l)=>l.PlatformId.Equals(plat.platformId,StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// A link matches when the selected genre equals either its category id or its genre
            /// name, ignoring case.
            /// </summary>
            internal bool MatchesGenre(WinSqliteTurboManager.PlatformCatLink l)=>l.CategoryId.Equals(selGenre,StringComparison.OrdinalIgnoreCase) || l.GenreName.Equals(selGenre,StringComparison.OrdinalIgnoreCase);
        }
        private sealed class MovieGenreIndex {
            /// <summary>
            /// A genre is counted only the first time it is added for a given stream id. So
            /// AddGenre("42","Action") twice gives a count of 1, and then AddGenre("7","Action")
            /// raises it to 2. Null or empty genres are skipped.
            /// </summary>
            public Dictionary<string,HashSet<string>> movieGenreMap;public Dictionary<string,int> genreCounts;public WinSqliteTurboManager.PlatformGenreFilter filter;internal void AddGenre(string sid,string g){
                    if(string.IsNullOrEmpty(g))return;
                    if(!movieGenreMap.TryGetValue(sid,out var set)){set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);movieGenreMap[sid]=set;}
                    if(set.Add(g)){ int c; genreCounts[g]=genreCounts.TryGetValue(g,out c)?c+1:1; }
                }
                /// <summary>
                /// Returns false for a movie whose stream id was never indexed.
                /// </summary>
                internal bool HasSelectedGenre(VodMovieEntity m)=>movieGenreMap.TryGetValue(m.streamId,out var gs)&&gs.Contains(filter.selGenre);
        }
        private sealed class SeriesGenreIndex {
            /// <summary>
            /// Same counting as the movie index, keyed by series id: repeated genres for one series
            /// count once.
            /// </summary>
            public Dictionary<string,HashSet<string>> serGenreMap;public Dictionary<string,int> genreCounts;public WinSqliteTurboManager.PlatformGenreFilter filter;internal void AddGenre(string sid,string g){
                     if(string.IsNullOrEmpty(g))return;
                     if(!serGenreMap.TryGetValue(sid,out var set)){set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);serGenreMap[sid]=set;}
                     if(set.Add(g)){ int c; genreCounts[g]=genreCounts.TryGetValue(g,out c)?c+1:1; }
                 }
                 internal bool HasSelectedGenre(SeriesEntity s)=>serGenreMap.TryGetValue(s.seriesId,out var gs)&&gs.Contains(filter.selGenre);
        }
    

    }

    public class StalkerSession {
        public string EndpointUrl { get; set; } = "";
        public string PortalOrigin { get; set; } = "";
        public string Referer { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string Token { get; set; } = "";
        public string ExtraCookies { get; set; } = "";
        public long CreatedUtcSec { get; set; }
        public long? ExpDateEpochSec { get; set; }
        public string AccountStatus { get; set; } = "Active";
    }

    public class StalkerResolvedStream {
        public string Url { get; set; } = "";
        /// <summary>
        /// Callers that never set a user agent send this fixed set-top-box browser string.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (QtEmbedded; U; Linux; C) AppleWebKit/533.3 (KHTML, like Gecko) MAG200 stbapp ver: 2 rev: 250 Safari/533.3";
        public string Referer { get; set; } = "";
    }

   
        public class StalkerSyncResult
        {
            public bool Success { get; set; } = false;
            public long? ExpDateEpochSec { get; set; }
            public string Status { get; set; } = "Active";
            public string ErrorMessage { get; set; } = "";
            /// <summary>
            /// Every list starts empty rather than null, so a failed sync can still be iterated
            /// without null checks.
            /// </summary>
            public List<MediaCategoryEntity> Categories { get; set; } = new List<MediaCategoryEntity>();
            public List<LiveChannelEntity> LiveChannels { get; set; } = new List<LiveChannelEntity>();
            public List<VodMovieEntity> VodMovies { get; set; } = new List<VodMovieEntity>();
            public List<SeriesEntity> SeriesList { get; set; } = new List<SeriesEntity>();
            public List<EpgProgramEntity> EpgPrograms { get; set; } = new List<EpgProgramEntity>();
        }
}
