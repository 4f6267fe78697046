/*
 * Reads movie, series and TV guide rows from an opened SQLite catalogue through native statement
 * calls, and turns them into entities or dictionaries for the player. The actor-credit lookups
 * match by TMDB id first and then by clean title. Both merge rows by id until a limit is reached,
 * and both go through row readers that drop hidden, disallowed and locked items. The guide search
 * finds programmes in the next two days, then joins them to live channels in a second query. Each
 * native statement runs while holding its catalogue's QueryLock and is finalized in a finally
 * block.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;


namespace SolneVo {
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
            var cast = (titles ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(80).ToList();
            // The title pass runs only when the id pass left room and at least one title remains.
            if (byStreamId.Count < limit && cast.Count > 0) {
                var placeholders = string.Join(",", cast.Select(_ => "?"));
                // COLLATE NOCASE makes the cleanTitle comparison ignore ASCII case, in step with
                // the case-insensitive dedup of the titles.
                var sql = "SELECT streamId, name, cleanTitle, year, poster, categoryId, ext, tmdbId, rating10, addedAt, relPath FROM vod_movies WHERE cleanTitle COLLATE NOCASE IN (" + placeholders + ") ORDER BY rating10 DESC, addedAt DESC LIMIT 100";
                foreach (var row in RunVodQuery(pl, opened, overlay, sql, cast, allowed, hiddenIds, 100, excludeLocked: true)) {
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
            var cast = (titles ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(80).ToList();
            if (byId.Count < limit && cast.Count > 0) {
                var placeholders = string.Join(",", cast.Select(_ => "?"));
                var sql = "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE cleanTitle COLLATE NOCASE IN (" + placeholders + ") ORDER BY rating10 DESC, lastModified DESC LIMIT 100";
                foreach (var row in RunSeriesQuery(pl, opened, overlay, sql, cast, allowed, hiddenIds, 100, excludeLocked: true)) {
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
                    "WHERE endEpochSec > ? AND startEpochSec <= ? AND title LIKE ? LIMIT ?");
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
            // The SQL has no ORDER BY, so the fetched rows are sorted here by start time before
            // they are trimmed to limit.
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
            var controlsByTmdb = overlay.mediaControls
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
                        controlsByTmdb.TryGetValue(streamId, out UserMediaControlEntity control);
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
                int scanFactor = Math.Min(3600, limit * 3);

                // The LIMIT value is always the last bind. If it equals limit, it is raised to
                // scanFactor: a specific category with limit 240 reads up to 720 rows. A scan size
                // already raised, such as 1200, is kept.
                if (binds.Count > 0 && binds[binds.Count - 1] == limit.ToString(System.Globalization.CultureInfo.InvariantCulture)) {
                    binds[binds.Count - 1] = scanFactor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                // scanFactor also caps how many rows RunSeriesQuery accepts before deduplication.
                var raw = RunSeriesQuery(pl, opened, overlay, sql, binds, allowed, hiddenIds, scanFactor, excludeLocked: isGroupFilter);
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
}
