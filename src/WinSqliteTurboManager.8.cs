/*
 * Cleans catalogue titles and collapses duplicate movie and series entries into one list each.
 * SanitizeCleanDisplayTitle produces the display title, CanonicalDedupeKey normalizes it into a
 * lookup key, and the two Deduplicate methods walk their input once in order. They match each
 * entry first by a positive TMDB id and then by key plus a year within two, and merge a match into
 * the kept entry with the higher metadata score. Each Deduplicate call builds its own lookup
 * tables, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolneVo
{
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
                    // kept entry had no progress and this one has some.
                    if (m.lastWatchedAt > existing.lastWatchedAt || (existing.watchProgressMs <= 0 && m.watchProgressMs > 0))
                    {
                        primary.watchProgressMs = m.watchProgressMs;
                        primary.watchDurationMs = m.watchDurationMs;
                        primary.lastWatchedAt = Math.Max(existing.lastWatchedAt, m.lastWatchedAt);
                    }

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
}
