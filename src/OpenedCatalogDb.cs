/*
 * One mounted catalog: the read-only native handle, the lock that serialises statements on it,
 * and the meta, URL prefixes and category maps that MountDbFile reads into memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolneVo {
    public class OpenedCatalogDb : IDisposable {
        public string Key;
        public string FilePath;
        public IntPtr DbHandle;
        public long BuiltAt;
        public int EpgCount;
        public string[] UrlDict = new string[0];
        public readonly object QueryLock = new object();
        public readonly List<MediaCategoryEntity> AllCategories = new List<MediaCategoryEntity>();
        public readonly Dictionary<string, string> LiveCatNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> VodCatNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> SeriesCatNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> AdultLiveCatIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> AdultVodCatIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> AdultSeriesCatIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Category ids of one kind whose prefix is among the '|'-separated allowed prefixes.
        // Null when no prefix is given, meaning every category is allowed.
        public HashSet<string> AllowedCategoryIds(string kind, string allowedPrefixes) {
            var pfx = (allowedPrefixes ?? "").Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (pfx.Count == 0) return null;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in AllCategories) {
                var ck = c.kind == "VOD" || c.kind == "SERIES" ? c.kind : "LIVE";
                if (!string.Equals(ck, kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (pfx.Any(p => string.Equals(c.prefix, p, StringComparison.OrdinalIgnoreCase) || (c.name ?? "").StartsWith(p, StringComparison.OrdinalIgnoreCase))) ids.Add(c.categoryId);
            }
            return ids;
        }

        // Stored URLs may be written as "<url_dict id>|<rest>", which expands to prefix + rest;
        // any other value is already a full URL.
        public string DecodeUrl(string v) {
            if (string.IsNullOrEmpty(v)) return "";
            int bar = v.IndexOf('|'), id;
            if (bar > 0 && int.TryParse(v.Substring(0, bar), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out id) && id < UrlDict.Length)
                return UrlDict[id] + v.Substring(bar + 1);
            return v;
        }

        public void Dispose() {
            lock (QueryLock) {
                if (DbHandle != IntPtr.Zero) NativeSqlite.sqlite3_close_v2(DbHandle);
                DbHandle = IntPtr.Zero;
            }
        }
    }
}
