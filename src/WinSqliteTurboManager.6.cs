/*
 * Turns a playlist's cached catalogue into per-platform summaries of movie, series and live
 * category counts, and normalizes genre labels. LoadTrimmedPlatformLinks yields one link per
 * platform and category. It reads a precomputed SQLite table when the playlist has no custom
 * category overlay. Otherwise, or when that query cannot be prepared, it matches in-memory
 * categories against platform patterns. Each link passes the same adult, locked, hidden and
 * allowed-prefix filter. QueryMediaPlatforms then folds the links into one row per platform.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolneVo
{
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
                            while (NativeSqlite.sqlite3_step(st) == 100)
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
}
