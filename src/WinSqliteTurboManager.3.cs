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
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolneVo
{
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

            string inClause2 = string.Join(",", epgIds.Select(_ => "?"));
            // Programs overlap the window when they end after now and start before the horizon;
            // one that ends exactly at now is excluded.
            string sql = "SELECT rowid, channelEpgId, startEpochSec, endEpochSec, title, description FROM epg_programs " +
                         "WHERE channelEpgId IN (" + inClause2 + ") AND endEpochSec > ? AND startEpochSec < ? ORDER BY startEpochSec ASC";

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
            var lockedCats = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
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
                    int recentLimit = lockedCats == null ? limit : Math.Min(20000, limit * 5);
                    if (q.Length == 0) { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies ORDER BY addedAt DESC, rowid DESC LIMIT ?"; args.Add(recentLimit.ToString(CultureInfo.InvariantCulture)); }
                    else { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE name LIKE ? OR cleanTitle LIKE ? ORDER BY addedAt DESC, rowid DESC LIMIT ?"; args.Add("%" + q + "%"); args.Add("%" + q + "%"); args.Add(recentLimit.ToString(CultureInfo.InvariantCulture)); }
                }
                else if (!string.IsNullOrEmpty(categoryId) && categoryId != "ALL")
                {
                    // A category outside the allowed set returns nothing without querying.
                    if (lockedCats != null && !lockedCats.Contains(categoryId)) return new List<VodMovieEntity>();
                    if (q.Length == 0) { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE categoryId = ? ORDER BY rowid ASC LIMIT ?"; args.Add(categoryId); args.Add(limit.ToString(CultureInfo.InvariantCulture)); }
                    else { sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE categoryId = ? AND (name LIKE ? OR cleanTitle LIKE ?) ORDER BY rowid ASC LIMIT ?"; args.Add(categoryId); args.Add("%" + q + "%"); args.Add("%" + q + "%"); args.Add(limit.ToString(CultureInfo.InvariantCulture)); }
                }
                else
                {
                    int allLimit = lockedCats == null ? limit : Math.Min(20000, limit * 5);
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
                movies = DeduplicateMovies(RunVodQuery(pl, opened, overlay, sql, args, lockedCats, hideSet, queryLimit, isNeutralCategory), limit);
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
            var lockedCats = opened.AllowedCategoryIds("VOD", pl.allowedPrefixes);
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
                foreach (var movie in RunVodQuery(pl, opened, overlay, exactMatchSql, new List<string> { title }, lockedCats, new HashSet<string>(), 100, false))
                    map[movie.streamId] = movie;

                // Prefix matching, e.g. "Alien%", only runs for titles of three or more characters
                // so short titles do not pull in broad matches.
                if (title.Length >= 3)
                {
                    const string prefixMatchSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE cleanTitle LIKE ? COLLATE NOCASE LIMIT 100";
                    foreach (var movie in RunVodQuery(pl, opened, overlay, prefixMatchSql, new List<string> { title + "%" }, lockedCats, new HashSet<string>(), 100, false))
                        map[movie.streamId] = movie;
                }
            }

            // A TMDB id of zero or less is treated as unknown and skipped.
            if (tmdbId > 0)
            {
                const string tmdbSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE tmdbId = ? LIMIT 100";
                foreach (var movie in RunVodQuery(pl, opened, overlay, tmdbSql, new List<string> { tmdbId.ToString(CultureInfo.InvariantCulture) }, lockedCats, new HashSet<string>(), 100, false))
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
                foreach (var movie in RunVodQuery(pl, opened, overlay, coreSql, new List<string> { corePattern }, lockedCats, new HashSet<string>(), 140, false))
                    map[movie.streamId] = movie;
                // The raw-name search runs only if the cleanTitle pattern still leaves at most one
                // match.
                if (alternates().Count <= 1)
                {
                    const string nameSql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE name LIKE ? LIMIT 140";
                    foreach (var movie in RunVodQuery(pl, opened, overlay, nameSql, new List<string> { corePattern }, lockedCats, new HashSet<string>(), 140, false))
                        map[movie.streamId] = movie;
                }
            }
            // This result may hold one movie or none when nothing else matched.
            return alternates();
        }

    }
}
