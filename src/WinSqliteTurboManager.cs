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
                    // The try wraps the whole loop, so a read or parse exception on one file also
                    // stops the files after it from loading. The constructor itself never throws
                    // from this step.
                    var items = json.Deserialize<List<MediaCategoryEntity>>(File.ReadAllText(file, Encoding.UTF8));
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

                    // EpgCount comes from the "epg_count" meta row. Catalogs made by
                    // BuildLocalSqliteCatalog do not write that row, so they read 0 and are passed
                    // over at this step.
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
            if (rc != 0) return null;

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
                while (NativeSqlite.sqlite3_step(stM) == 100) {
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
                while (NativeSqlite.sqlite3_step(stU) == 100) {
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
                while (NativeSqlite.sqlite3_step(stC) == 100) {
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
                // The single stream has 32 seconds in total. A timeout or network error here is
                // not caught in this method and reaches the caller's catch.
                using (var cts = new System.Threading.CancellationTokenSource(32000)) {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                        req.Headers.TryAddWithoutValidation("User-Agent", "ZaldaRex");
                        req.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                        using (var resp = await _bulkHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
                            if (!resp.IsSuccessStatusCode) return false;
                            using (var net = await resp.Content.ReadAsStreamAsync()) {
                                using (var fs = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 262144)) {
                                    await net.CopyToAsync(fs, 262144, cts.Token);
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
                // seconds. No epg_count row is written.
                NativeSqlite.Exec(db, string.Format("INSERT INTO meta VALUES ('schema_version','3'),('built_at','{0}');", builtAt));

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
}
