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
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SolneVo
{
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
            List<PlatformCatLink> pl0 = LoadTrimmedPlatformLinks(pl, opened, overlay).Where(l => l.PlatformId == platformId).ToList();
            List<PlatformCatLink> vodCats = pl0.Where(l => l.Kind == "VOD").ToList();
            List<PlatformCatLink> serCats = pl0.Where(l => l.Kind == "SERIES").ToList();
            List<PlatformCatLink> livCats = pl0.Where(l => l.Kind == "LIVE").ToList();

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
            // one entry. Genre and sort are uppercased here, and adding or removing a media
            // control changes the count and yields a fresh key.
            string cacheKey = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                pl.id, plat.platformId, selTab, selGenre.ToUpperInvariant(), (sort ?? "FEATURED").ToUpperInvariant(),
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
                                    while (NativeSqlite.sqlite3_step(stmt) == 100)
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
}
