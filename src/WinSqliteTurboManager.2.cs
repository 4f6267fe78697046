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
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolneVo
{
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
                int rarlim = livAllow == null ? limit : Math.Min(20000, limit * 6);
                if (q.Length == 0) { sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels ORDER BY rowid ASC LIMIT ?"; pars.Add(rarlim.ToString(CultureInfo.InvariantCulture)); }
                else { sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE name LIKE ? ORDER BY rowid ASC LIMIT ?"; pars.Add("%" + q + "%"); pars.Add(rarlim.ToString(CultureInfo.InvariantCulture)); }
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
            var q0 = (query ?? "").Trim();
            if (categoryId == "FAVORITES") {
                // Keeps favourites that have replay and are not locked. The query matches as a
                // case-insensitive substring of the channel name or category name, and an empty
                // query keeps them all.
                return QueryLiveByIds(pl, opened, overlay, overlay.favChannels, ctrlMap)
                    .Where(c => c.hasCatchup && !c.isLocked && (q0.Length == 0 || (c.name ?? "").IndexOf(q0, StringComparison.OrdinalIgnoreCase) >= 0 || (c.categoryName ?? "").IndexOf(q0, StringComparison.OrdinalIgnoreCase) >= 0))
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
            if (q0.Length == 0) {
                sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE catchupDays > 0 AND categoryId = ? ORDER BY num ASC, rowid ASC LIMIT ?";
                pars.Add(categoryId);
                pars.Add(limit.ToString(CultureInfo.InvariantCulture));
            } else {
                sql = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE catchupDays > 0 AND categoryId = ? AND name LIKE ? ORDER BY num ASC, rowid ASC LIMIT ?";
                pars.Add(categoryId);
                pars.Add("%" + q0 + "%");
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
}
