/*
 * Normalizes sports titles into match tokens, picks and ranks duplicate movies and series, indexes
 * genres per item, and carries portal session, stream and sync results. NormalizeSportTitle feeds
 * SportTokens, and both split text with the same non-alphanumeric regex. The two alternatives
 * matchers filter a caller-filled map by TMDB id or canonical key, then sort by quality rank,
 * rating and name. Each genre index fills a per-item genre set and a shared count table, then
 * checks items against the genre held by its PlatformGenreFilter. That filter must be assigned
 * before HasSelectedGenre runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace SolneVo
{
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
