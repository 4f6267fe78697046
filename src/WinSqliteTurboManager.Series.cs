/*
 * Reads TV series rows from an already opened catalog database through native sqlite3 calls and
 * turns them into SeriesEntity objects merged with the playlist's user overlay. QuerySeriesByIds
 * and FindSeriesVariants only build SQL text and bind values, then hand them to RunSeriesQuery.
 * RunSeriesQuery holds the database's QueryLock while stepping rows. It drops hidden or disallowed
 * rows, and blanks artwork and cast on locked or adult ones. FindSeriesVariants widens its search
 * in stages, then keeps only rows whose canonical dedupe key equals the requested title's key. Two
 * static helpers flag adult text and build a quality/language badge string from a raw name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinDrawing = System.Drawing;

namespace SolneVo
{
    #region ================== TURBO C# NATIVE SQLITE FAST PATH ==================
    // يتجاوز C# ADO.NET ويقرأ البيانات مباشرة عبر واجهة sqlite3 الأصلية.
    public partial class WinSqliteTurboManager
    {
        // ================== الحصص المثلى Optimized Batch Queries (SQL IN Clause) ==================
        // بدلاً من إصدار مئات الاستعلامات (N+1)، نقوم بتجميعها في استعلام واحد
        public List<SeriesEntity> QuerySeriesByIds(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay, IEnumerable<string> idsEnum)
        {
            // Null or empty ids are dropped and duplicates are removed case-insensitively, with at
            // most 200 kept, so ["a","A","",b] becomes ["a","b"].
            var ids = idsEnum?.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
            // With no database or no usable ids, an empty list is returned and no SQL is prepared.
            if (opened == null || ids == null || ids.Count == 0) return new List<SeriesEntity>();

            // One placeholder per id, so three ids give "?,?,?". RunSeriesQuery binds the ids as
            // text in the same order.
            var inClause = string.Join(",", ids.Select(_ => "?"));
            // The column order here must match the index reads in RunSeriesQuery: 0 seriesId
            // through 9 lastModified. A null allowed set below turns off the category filter, and
            // the empty hidden set turns off hidden filtering.
            var sql = $"SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE seriesId IN ({inClause})";
            
            // ملاحظة: allowed is null means show all
            return RunSeriesQuery(pl, opened, overlay, sql, ids, null, new HashSet<string>(), 200);
        }

        // ================== البحث الموزع المتقدم ==================
        public List<SeriesEntity> FindSeriesVariants(PlaylistEntity pl, PlaylistUserOverlay overlay, string cleanTitle, int tmdbId = 0, string rawName = "", string seedSeriesId = "")
        {
            // Without an opened database for the playlist, no variants can be found.
            var opened = GetOpened(pl);
            if (opened == null) return new List<SeriesEntity>();

            var allowed = opened.AllowedCategoryIds("SERIES", pl.allowedPrefixes);
            // Series the user hid are removed from the cached hits and from every query below.
            var hiddenIds = new HashSet<string>(overlay.mediaControls.Where(c => c.targetType == "SERIES" && c.isHidden).Select(c => c.targetId), StringComparer.OrdinalIgnoreCase);

            // Keyed by seriesId case-insensitively, so a row found by several stages is stored
            // once, with the later stage's entity replacing the earlier one.
            var map = new Dictionary<string, SeriesEntity>(StringComparer.OrdinalIgnoreCase);

            // Cached variants for the seed, keyed "playlistId|seedSeriesId", prefill the map. They
            // still must pass the canonical-key filter at the end.
            if (!string.IsNullOrEmpty(seedSeriesId) && _platformSeriesVariants.TryGetValue(pl.id + "|" + seedSeriesId, out var cached) && cached != null)
                foreach (var hit in cached) if (!hiddenIds.Contains(hit.seriesId)) map[hit.seriesId] = hit;

            // The sanitized title becomes a second search key next to the given cleanTitle. Keys
            // are trimmed and deduplicated, so identical ones run once.
            var cleanTitleSafe = SanitizeCleanDisplayTitle(cleanTitle, rawName);

            // 1. بحث عن clean_title التام
            foreach (var k in new[] { cleanTitle, cleanTitleSafe }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var e in RunSeriesQuery(pl, opened, overlay, "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE cleanTitle = ? COLLATE NOCASE LIMIT 100", new List<string> { k }, allowed, hiddenIds, 100)) map[e.seriesId] = e;
                // Prefix search only runs for keys of three or more characters. For example,
                // "Dark" binds "Dark%".
                if (k.Length >= 3)
                {
                    foreach (var e in RunSeriesQuery(pl, opened, overlay, "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE cleanTitle LIKE ? COLLATE NOCASE LIMIT 100", new List<string> { k + "%" }, allowed, hiddenIds, 100)) map[e.seriesId] = e;
                }
            }

            // 2. بحث مفتاح TMDB
            if (tmdbId > 0)
            {
                // The id is bound as invariant-culture text, as every bind is text.
                foreach (var e in RunSeriesQuery(pl, opened, overlay, "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE tmdbId = ? LIMIT 100", new List<string> { tmdbId.ToString(System.Globalization.CultureInfo.InvariantCulture) }, allowed, hiddenIds, 100)) map[e.seriesId] = e;
            }

            // 3. المفتاح المنطقي المقارن (Canonical Key Match)
            var targetKey = CanonicalDedupeKey(cleanTitle, rawName);
            var primary = map.Values.Where(e => CanonicalDedupeKey(e.cleanTitle, e.name) == targetKey).ToList();
            // Two or more key matches already form a variant set, so the fuzzy stage is skipped.
            // Zero or one match falls through.
            if (primary.Count > 1) return primary;

            // 4. النمط الضبابي الأخير (BuildCoreLikePattern fallback)
            var coreLike = BuildCoreLikePattern(cleanTitle, rawName);
            // The fuzzy pattern is used only when it is at least five characters long.
            if (coreLike.Length >= 5)
            {
                foreach (var e in RunSeriesQuery(pl, opened, overlay, "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE cleanTitle LIKE ? COLLATE NOCASE LIMIT 140", new List<string> { coreLike }, allowed, hiddenIds, 140)) map[e.seriesId] = e;
                // If the cleanTitle pattern still yields at most one key match, the same pattern
                // is tried against the raw name column.
                if (map.Values.Where(e => CanonicalDedupeKey(e.cleanTitle, e.name) == targetKey).Count() <= 1)
                {
                    foreach (var e in RunSeriesQuery(pl, opened, overlay, "SELECT seriesId, name, cleanTitle, year, poster, categoryId, tmdbId, rating10, genres, lastModified FROM tv_series WHERE name LIKE ? LIMIT 140", new List<string> { coreLike }, allowed, hiddenIds, 140)) map[e.seriesId] = e;
                }
            }
            // Only rows sharing the target canonical key are returned. TMDB or prefix hits with
            // another key are discarded, so the result may hold zero or one entry.
            return map.Values.Where(e => CanonicalDedupeKey(e.cleanTitle, e.name) == targetKey).ToList();
        }

        // استعلام SQLite مع تعبئة كيانات المسلسلات مباشرة
        private List<SeriesEntity> RunSeriesQuery(PlaylistEntity pl, OpenedCatalogDb opened, PlaylistUserOverlay overlay, string sql, List<string> binds, HashSet<string> allowed, HashSet<string> hiddenIds, int limit, bool excludeLocked = false)
        {
            var lockedIds = GetLockedCategoryIds(opened, "SERIES", overlay);
            // Controls are grouped by targetId case-insensitively. When one id has several
            // controls, the first one wins.
            var controlMap = overlay.mediaControls.Where(c => c.targetType == "SERIES").GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var items = new List<SeriesEntity>();
            // The shared native handle is used by one query at a time. Prepare, bind, step and
            // finalize all happen under this lock.
            lock (opened.QueryLock)
            {
                IntPtr hStmt = NativeSqlite.Prepare(opened.DbHandle, sql);
                // A failed prepare yields an empty list instead of an exception.
                if (hStmt == IntPtr.Zero) return items;
                try
                {
                    // sqlite3 parameter indexes start at 1, so binds[0] fills the first "?".
                    for (int i = 0; i < binds.Count; i++)
                        NativeSqlite.BindText(hStmt, i + 1, binds[i]);

                    // Rows skipped by the filters below don't count toward the limit. Only added
                    // entities do.
                    while (NativeSqlite.sqlite3_step(hStmt) == NativeSqlite.SQLITE_ROW && items.Count < limit)
                    {
                        var id = NativeSqlite.ColString(hStmt, 0);
                        var catId = NativeSqlite.ColString(hStmt, 5);
                        if (string.IsNullOrEmpty(id) || hiddenIds.Contains(id)) continue;
                        // A null allowed set means every category passes.
                        if (allowed != null && !allowed.Contains(catId)) continue;

                        var name = NativeSqlite.ColString(hStmt, 1);
                        var clean = NativeSqlite.ColString(hStmt, 2);
                        var year = NativeSqlite.ColString(hStmt, 3);
                        var pUrl = NativeSqlite.ColString(hStmt, 4);
                        var tmdb = NativeSqlite.ColInt(hStmt, 6);
                        var r10 = NativeSqlite.ColInt(hStmt, 7);
                        var genS = NativeSqlite.ColString(hStmt, 8);
                        var mod  = NativeSqlite.ColLong(hStmt, 9);

                        // Categories missing from the name map are labelled "Series". That label
                        // is also tested for adult text.
                        var catName = opened.SeriesCatNames.TryGetValue(catId, out var knownCatName) ? knownCatName : "Series";
                        overlay.enrichedSeries.TryGetValue(id, out var enr);
                        controlMap.TryGetValue(id, out var ctrl);

                        // A row is adult if its category is locked or its name or category name
                        // reads as adult text. A per-series isLocked control locks it without
                        // marking it adult.
                        var adult = lockedIds.Contains(catId) || IsAdultText(name) || IsAdultText(catName);
                        var locked = adult || ctrl?.isLocked == true;
                        // Callers here leave excludeLocked false, so locked rows are still
                        // returned, but with poster, backdrop, logo and cast emptied.
                        if (excludeLocked && locked) continue;

                        // Enrichment data wins over database columns. The poster falls back to the
                        // decoded database URL. The rating uses the enrichment value if above 0,
                        // else rating10/10, so 85 gives 8.5. The tmdbId prefers the database value
                        // when above 0.
                        items.Add(new SeriesEntity
                        {
                            uid = pl.id + "_series_" + id,
                            playlistId = pl.id,
                            seriesId = id,
                            name = name,
                            cleanTitle = string.IsNullOrEmpty(clean) ? name : clean,
                            year = year,
                            posterUrl = locked ? "" : (!string.IsNullOrEmpty(enr?.posterUrl) ? enr.posterUrl : opened.DecodeUrl(pUrl)),
                            backdropUrl = locked ? "" : (enr?.backdropUrl ?? ""),
                            clearLogoUrl = locked ? "" : (enr?.clearLogoUrl ?? ""),
                            categoryId = catId,
                            categoryName = catName,
                            tmdbId = tmdb > 0 ? tmdb : enr?.tmdbId,
                            rating = enr != null && enr.rating > 0 ? enr.rating : r10 / 10.0,
                            plot = enr?.plot ?? "",
                            tagline = enr?.tagline ?? "",
                            genres = string.IsNullOrEmpty(enr?.genres) ? genS : enr.genres,
                            cast = locked ? new List<CastMemberDto>() : (enr?.cast ?? new List<CastMemberDto>()),
                            director = enr?.director ?? "",
                            trailerKey = enr?.trailerKey ?? "",
                            lastModified = mod,
                            isAdult = adult,
                            isFavorite = overlay.favSeries.Contains(id),
                            isPinned = ctrl?.isPinned ?? false,
                            isLocked = locked,
                            tmdbEnriched = enr != null,
                            editionLabel = DetectEditionBadge(name)
                        });
                    }
                }
                finally
                {
                    // Finalizing in finally releases the statement even if binding or reading
                    // throws, and it runs before the lock is released.
                    NativeSqlite.sqlite3_finalize(hStmt);
                }
            }
            return items;
        }

        /// <summary>
        /// Null or empty text is never adult. The test is a lowercase substring match, so any term
        /// inside a longer title counts.
        /// </summary>
        public static bool IsAdultText(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            var v = s.ToLowerInvariant();
            return v.Contains("18+") || v.Contains("+18") || v.Contains("adult") || v.Contains("xxx") || v.Contains("porn") ||
                   v.Contains("erotic") || v.Contains("hentai") || v.Contains("nsfw") || v.Contains("onlyfans") || v.Contains("playboy") ||
                   v.Contains("brazzers") || v.Contains("xvideos") || v.Contains("xnxx") || v.Contains("for adults") || v.Contains("للكبار") || v.Contains("اباح");
        }

        // ================== شارات النسخة والجودة ==================
        // يستخرج الجودة واللغة (مثل [AR] أو [FR]) من أسماء الأفلام والمسلسلات لإضافة شارات 4K/FHD/AR/EN/FR/TR/DE/ES
        public static string DetectEditionBadge(string rawName)
        {
            // Null or empty names produce an empty badge.
            if (string.IsNullOrEmpty(rawName)) return "";
            var u = rawName.ToUpperInvariant();
            var parts = new List<string>();
            // At most one quality badge is added, and 4K takes precedence over FHD.
            if (u.Contains("4K") || u.Contains("UHD") || u.Contains("2160P")) parts.Add("4K UHD");
            else if (u.Contains("1080P") || u.Contains("FHD")) parts.Add("FHD");
            // Only the first matching language is added. The Arabic words are checked on the
            // original text, and the other checks use the uppercased text. For example, "AR 4K
            // Show" gives "4K UHD • AR".
            if (rawName.Contains("مترجم") || u.StartsWith("AR ") || u.StartsWith("AR|") || u.Contains("[AR]")) parts.Add("AR");
            else if (rawName.Contains("مدبلج")) parts.Add("AR DUB");
            else if (u.StartsWith("EN ") || u.StartsWith("EN|") || u.Contains("[EN]")) parts.Add("EN");
            else if (u.StartsWith("FR ") || u.StartsWith("FR|") || u.Contains("[FR]") || u.Contains("VOSTFR")) parts.Add("FR");
            else if (u.StartsWith("TR ") || u.StartsWith("TR|") || u.Contains("[TR]")) parts.Add("TR");
            else if (u.StartsWith("DE ") || u.StartsWith("DE|") || u.Contains("[DE]")) parts.Add("DE");
            else if (u.StartsWith("ES ") || u.StartsWith("ES|") || u.Contains("[ES]")) parts.Add("ES");
            // Badges are joined with " • ". With no match, the result is an empty string.
            return string.Join(" • ", parts);
        }
    }
    #endregion
}
