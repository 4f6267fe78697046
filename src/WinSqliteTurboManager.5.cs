/*
 * Ranks live channels from the playlist catalog that are likely to show a given match, and returns
 * up to `limit` anonymous result objects ordered by score. A finished match takes an early branch:
 * it searches guide programmes over the next 48 hours for the teams (or Formula 1 terms), then
 * maps the guide ids to channels and tags them as replays. Otherwise three sources feed a shared
 * `scored` list: channel names matched against team tokens, known channels and broadcasters;
 * channels whose guide id is in the verified list; and programme titles airing within six hours.
 * Each source skips channels that are hidden, outside the allowed categories or locked. A final
 * pass keeps the best entry per stream id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolneVo
{
    public partial class WinSqliteTurboManager
    {
        /// <summary>
        /// The returned objects carry `channel`, `matchBadge`, `programTitle`, `programWindowText`
        /// and `score`. The guide and catalog queries run under each database's `QueryLock`, one
        /// statement at a time. The current time is read separately in the replay branch and in the
        /// title search, so the two windows are anchored to slightly different instants.
        /// </summary>
        public List<object> FindChannelsForSportMatch(PlaylistEntity pl, PlaylistUserOverlay overlay, string homeTeam, string awayTeam, string sport, string competition, List<string> broadcasts, List<string> knownChannels, int limit = 28, string homeFull = "", string awayFull = "", List<string> verifiedEpgIds = null, string verifiedProgram = "", bool isLiveMatch = false, bool isFinishedMatch = false)
        {
            // With no opened catalog for the playlist there is nothing to query, so the method
            // returns an empty list before any other input is read.
            OpenedCatalogDb cat = GetOpened(pl);
            var scored = new List<(int score, LiveChannelEntity ch, string tag, string matchedProgram, string time)>();
            if (cat == null) return new List<object>();

            // Formula 1 is detected from either the sport code or a competition name containing
            // "formula 1". This flag drives the motorsport exclusion and the replay search terms.
            bool isF1 = string.Equals(sport, "f1", StringComparison.OrdinalIgnoreCase)
                        || (competition ?? "").IndexOf("formula 1", StringComparison.OrdinalIgnoreCase) >= 0;

            // Used only when `isF1` is set, to drop channels whose name or category mentions
            // another racing series. A null or empty input counts as no match.
            bool IsNonF1Motorsport(string cif)
            {
                if (string.IsNullOrEmpty(cif)) return false;
                string cifLow = cif.ToLowerInvariant();
                return cifLow.Contains("motogp")
                    || cifLow.Contains("moto2")
                    || cifLow.Contains("moto3")
                    || cifLow.Contains("nascar")
                    || cifLow.Contains("indycar")
                    || cifLow.Contains("superbike")
                    || cifLow.Contains("rally");
            }

            // The token lists from `SportTokens` are the team terms used in every name and title comparison
            // below.
            var homeTokens = SportTokens(homeTeam, homeFull);
            var awayTokens = SportTokens(awayTeam, awayFull);
            
            // If `SportTokens` yields nothing, the trimmed, lower-cased short team name is used so a
            // non-blank team still has one token to match.
            if (homeTokens.Count == 0 && !string.IsNullOrWhiteSpace(homeTeam)) homeTokens.Add(homeTeam.Trim().ToLowerInvariant());
            if (awayTokens.Count == 0 && !string.IsNullOrWhiteSpace(awayTeam)) awayTokens.Add(awayTeam.Trim().ToLowerInvariant());

            // Known channel names are passed through `NormalizeSportTitle`, and names shorter than three characters
            // are discarded. The list is de-duplicated case-insensitively and capped at 16. These
            // names feed both the search terms and the `matchKnown` test.
            var knownNames = (knownChannels ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => NormalizeSportTitle(x))
                .Where(x => x.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(16)
                .ToList();
            // Broadcaster names are prepared the same way as known channels but capped at 12. They
            // only reach the 680-point tier and the search terms.
            var broadcastNames = (broadcasts ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => NormalizeSportTitle(x))
                .Where(x => x.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .ToList();
            // Verified guide ids are trimmed and capped at 16. They are matched against the
            // catalog later using lower-case comparison.
            var verifiedEpgSet = (verifiedEpgIds ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(16)
                .ToList();

            // A null `allowed` set means no category filter; every row check below treats null as
            // "allow all".
            var allowed = cat.AllowedCategoryIds("LIVE", pl.allowedPrefixes);
            // Stream ids the user hid are collected case-insensitively so rows can be skipped
            // before building an entity.
            var hidden = new HashSet<string>(
                overlay.mediaControls.Where(c => c.targetType == "LIVE_CHANNEL" && c.isHidden).Select(c => c.targetId),
                StringComparer.OrdinalIgnoreCase);
            // Keeps the first overlay control per live channel id. Duplicates for the same id
            // would make `ToDictionary` throw, which the grouping avoids.
            var mediaByTargetId = overlay.mediaControls
                .Where(c => c.targetType == "LIVE_CHANNEL")
                .GroupBy(c => c.targetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // These pieces are built once and passed to every `BuildLiveEntity` call. The
            // credentials are URL-escaped because they are concatenated into the `/live/` path.
            string server = (pl.serverUrl ?? "").TrimEnd('/');
            string user = Uri.EscapeDataString(pl.username ?? "");
            string pass = Uri.EscapeDataString(pl.password ?? "");
            // Format defaults to "ts" when the playlist has none.
            string preferredExt = string.IsNullOrWhiteSpace(pl.streamFormat) ? "ts" : pl.streamFormat.Trim().ToLowerInvariant();
            string liveBase = server + "/live/" + user + "/" + pass + "/";
            string preferredSuffix = "." + preferredExt;
            // The fallback is the other format: `.ts` when the preferred one is m3u8, and `.m3u8`
            // for anything else, including "ts".
            string fallbackSuffix = preferredExt == "m3u8" ? ".ts" : ".m3u8";

            // Holds channels found only by name, keyed by stream id. Later guide-based hits remove
            // their entries, and whatever remains is scored at the end as loose references.
            var replayMap = new Dictionary<string, (LiveChannelEntity ch, int score, string tag)>(StringComparer.OrdinalIgnoreCase);

            // NATIVE REPLAY DETECTION FOR FINISHED MATCHES
            if (isFinishedMatch)
            {
                // Programme data comes from the guide database when one is open, else from the
                // playlist catalog itself.
                OpenedCatalogDb epgCat = GetOpenedForEpg(pl) ?? cat;
                // Formula 1 uses fixed series terms. Other sports use up to six distinct team
                // tokens. With no terms the replay search is skipped and an empty list is
                // returned.
                List<string> terms = isF1 ? new List<string> { "formula 1", "grand prix", "f1" } : homeTokens.Concat(awayTokens).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
                if (epgCat != null && terms.Count > 0)
                {
                    long nowUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The window covers programmes that have not ended yet and start within 48
                    // hours, so a replay airing now is included as well as future ones.
                    long searchCeilingUtc = nowUtc + 48L * 3600L; // 48h
                    // One `title LIKE ?` placeholder is generated per term, joined with OR. The
                    // terms are bound as parameters, never spliced into the SQL.
                    string termCond = string.Join(" OR ", terms.Select(_ => "title LIKE ?"));
                    string epgFbQ = "SELECT channelEpgId, startEpochSec, endEpochSec, title FROM epg_programs "
                                 + "WHERE endEpochSec > ? AND startEpochSec < ? AND (" + termCond + ") "
                                 + "ORDER BY startEpochSec ASC LIMIT 320";
                    var epgReplayFbMap = new Dictionary<string, (long s, long e, string title, int score)>(StringComparer.OrdinalIgnoreCase);
                    // A title containing any of these keywords, compared case-insensitively, earns
                    // a 35-point bonus.
                    string[] replayKw2 = new[] { "replay", "highlights", "highlight", "review", "resumen", "rediffusion", "إعادة", "اعادة", "ملخص" };

                    // The statement is prepared, stepped and finalized inside the lock so no other
                    // query interleaves on the same database handle.
                    lock (epgCat.QueryLock)
                    {
                        // A failed prepare (zero handle) silently skips this stage, leaving the
                        // map empty.
                        nint stmt = NativeSqlite.Prepare(epgCat.DbHandle, epgFbQ);
                        if (stmt != IntPtr.Zero)
                        {
                            try
                            {
                                NativeSqlite.sqlite3_bind_int64(stmt, 1, nowUtc);
                                NativeSqlite.sqlite3_bind_int64(stmt, 2, searchCeilingUtc);
                                // Parameters 1 and 2 are the time bounds, so term placeholders
                                // start at index 3; the order must match `termCond`.
                                for (int idx = 0; idx < terms.Count; idx++)
                                    NativeSqlite.BindText(stmt, idx + 3, "%" + terms[idx] + "%");
                                while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                                {
                                    string chId = NativeSqlite.ColString(stmt, 0);
                                    long s = NativeSqlite.ColLong(stmt, 1);
                                    long e = NativeSqlite.ColLong(stmt, 2);
                                    string pTitle = NativeSqlite.ColString(stmt, 3);
                                    if (string.IsNullOrEmpty(chId) || string.IsNullOrEmpty(pTitle)) continue;

                                    // SQL `LIKE` only pre-filters the rows. The final match
                                    // decision re-checks the title after `NormalizeSportTitle`, so a row can pass
                                    // SQL and still be dropped here.
                                    string pLow = NormalizeSportTitle(pTitle);
                                    bool pMatch;
                                    // For Formula 1, "f1" must stand as its own word (bounded by
                                    // spaces or string edges), so a title like "af1x" is not
                                    // accepted, while "formula 1" and "grand prix" match anywhere.
                                    if (isF1)
                                    {
                                        pMatch = pLow.Contains("formula 1") || pLow.Contains("grand prix") || Regex.IsMatch(pLow, @"(?:^|\s)f1(?:\s|$)");
                                    }
                                    else
                                    {
                                        bool pMHome = homeTokens.Count > 0 && homeTokens.Any(t => pLow.Contains(t));
                                        bool pMAway = awayTokens.Count > 0 && awayTokens.Any(t => pLow.Contains(t));
                                        // When both teams have tokens, the title must mention
                                        // both. If one side has no tokens, either side alone is
                                        // enough.
                                        pMatch = homeTokens.Count > 0 && awayTokens.Count > 0 ? (pMHome && pMAway) : (pMHome || pMAway);
                                    }
                                    if (!pMatch) continue;

                                    // Both bounds are inclusive, so a programme ending exactly now
                                    // still counts as live.
                                    bool isLiveNow = (s <= nowUtc && e >= nowUtc);
                                    bool isReplayHint = replayKw2.Any(rw => pTitle.IndexOf(rw, StringComparison.OrdinalIgnoreCase) >= 0);
                                    // Example: a programme airing now whose title contains
                                    // "highlights" scores 960 + 35 = 995. A future one without a
                                    // keyword scores 840.
                                    int score = (isLiveNow ? 960 : 840) + (isReplayHint ? 35 : 0);

                                    // Per guide id, only the highest-scoring programme is kept.
                                    // Ties keep the earlier-starting one because rows arrive
                                    // ordered by start time.
                                    if (!epgReplayFbMap.TryGetValue(chId, out var existing) || score > existing.score)
                                        epgReplayFbMap[chId] = (s, e, pTitle, score);
                                }
                            }
                            finally { NativeSqlite.sqlite3_finalize(stmt); }
                        }
                    }


                    if (epgReplayFbMap.Count > 0)
                    {
                        // At most 120 guide ids are looked up in one statement. Ids are
                        // lower-cased to match the `lower(epgId)` comparison in the query.
                        var batch = epgReplayFbMap.Keys.Take(120).ToList();
                        string inClause = string.Join(",", batch.Select(_ => "?"));
                        string q = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE lower(epgId) IN (" + inClause + ") LIMIT 260";
                        lock (cat.QueryLock)
                        {
                            nint stmt = NativeSqlite.Prepare(cat.DbHandle, q);
                            if (stmt != IntPtr.Zero)
                            {
                                try
                                {
                                    for (int i = 0; i < batch.Count; i++) NativeSqlite.BindText(stmt, i + 1, batch[i].ToLowerInvariant());
                                    while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                                    {
                                        string sid = NativeSqlite.ColString(stmt, 0);
                                        string catId = NativeSqlite.ColString(stmt, 4);
                                        if (string.IsNullOrEmpty(sid)) continue;
                                        if (hidden.Contains(sid)) continue;
                                        // Category filtering runs before the entity is built, so
                                        // disallowed rows cost no entity construction.
                                        if (allowed != null && !allowed.Contains(catId)) continue;
                                        var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                        // Locked status is only known after `BuildLiveEntity`
                                        // applies the overlay, so this check comes after
                                        // construction.
                                        if (ch.isLocked) continue;
                                        // The lookup goes back to the programme by the channel's
                                        // guide id. The dictionary is case-insensitive, so a case
                                        // difference from the lower-cased SQL match still finds
                                        // it.
                                        if (epgReplayFbMap.TryGetValue(ch.epgChannelId ?? "", out var m))
                                        {
                                            string tag = (m.s <= nowUtc && m.e >= nowUtc) ? "REPLAY LIVE" : "REPLAY EPG";
                                            // Starts within 14 hours show only the time. Farther
                                            // starts are prefixed with the abbreviated day name so
                                            // a later day is not mistaken for today.
                                            string startFmt = Math.Abs(m.s - nowUtc) < 14 * 3600 ? "HH:mm" : "ddd HH:mm";
                                            string timeText = DateTimeOffset.FromUnixTimeSeconds(m.s).ToLocalTime().ToString(startFmt)
                                                + " – " + DateTimeOffset.FromUnixTimeSeconds(m.e).ToLocalTime().ToString("HH:mm");
                                            scored.Add((m.score, ch, tag, m.title, timeText));
                                        }
                                    }
                                }
                                finally { NativeSqlite.sqlite3_finalize(stmt); }
                            }
                        }
                    }
                }
                // Post-filter: deduplicate + sort แล้ว return ตรงจุด
                return scored
                    .GroupBy(x => x.ch.streamId, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(x => x.score).First())
                    .OrderByDescending(x => x.score)
                    .Take(limit)
                    .Select(x => (object)new { channel = x.ch, matchBadge = x.tag, programTitle = x.matchedProgram, programWindowText = x.time, score = x.score })
                    .ToList();
            }

            // Search terms are taken in priority order: up to two tokens per team, then known
            // channels, then broadcasters. Only the first 14 distinct terms survive the cap below,
            // so team tokens are never crowded out.
            var searchNames = new List<string>();
            searchNames.AddRange(homeTokens.Take(2));
            searchNames.AddRange(awayTokens.Take(2));
            foreach (var name in knownNames.Take(8))
            {
                // For a known name containing '|', the part after the last '|' is used. Otherwise,
                // if it contains ':', the part after the last ':' is used. Example: "UK | Sky
                // Sports Main Event" becomes "Sky Sports Main Event".
                var cleanName = name.Contains("|") ? name.Split('|').Last().Trim() : (name.Contains(":") ? name.Split(':').Last().Trim() : name);
                if (cleanName.Length >= 3) searchNames.Add(cleanName);
            }
            foreach (var name in broadcastNames.Take(6))
            {
                if (name.Length >= 3) searchNames.Add(name);
            }
            // This checks only the sport code, not `isF1`, so a Formula 1 competition with a
            // different sport code gets no extra F1 channel terms.
            if ((sport ?? "").Equals("f1", StringComparison.OrdinalIgnoreCase))
            {
                searchNames.Add("F1"); 
                searchNames.Add("SKY SPORTS F1");
            }
            
            // The two-character floor keeps the added "F1" term while dropping shorter tokens.
            // Distinct runs before `Take(14)`, so duplicates do not use up slots.
            searchNames = searchNames.Where(x => x.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase).Take(14).ToList();

            if (searchNames.Count > 0)
            {
                // Each term becomes a `name LIKE ?` condition. SQLite `LIKE` ignores ASCII case by
                // default, and the query is capped at 450 rows.
                string likeConds = string.Join(" OR ", searchNames.Select(_ => "name LIKE ?"));
                string fullQ = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE (" + likeConds + ") LIMIT 450";
                
                lock (cat.QueryLock)
                {
                    nint stmt = NativeSqlite.Prepare(cat.DbHandle, fullQ);
                    if (stmt != IntPtr.Zero)
                    {
                        try
                        {
                            for (int i = 0; i < searchNames.Count; i++) NativeSqlite.BindText(stmt, i + 1, "%" + searchNames[i] + "%");
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                            {
                                string sid = NativeSqlite.ColString(stmt, 0);
                                string catId = NativeSqlite.ColString(stmt, 4);
                                if (string.IsNullOrEmpty(sid)) continue;
                                if (hidden.Contains(sid)) continue;
                                if (allowed != null && !allowed.Contains(catId)) continue;

                                var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                if (ch.isLocked) continue;

                                var cNameLow = (ch.name ?? "").ToLowerInvariant();
                                var chNorm = NormalizeSportTitle(ch.name ?? "");
                                var catLow = (ch.categoryName ?? "").ToLowerInvariant();
                                // For Formula 1, channels naming another series in their name or
                                // category are dropped entirely rather than scored low.
                                if (isF1 && (IsNonF1Motorsport(cNameLow) || IsNonF1Motorsport(catLow))) continue;
                                bool matchHome = homeTokens.Count > 0 && homeTokens.Any(t => chNorm.Contains(t));
                                bool matchAway = awayTokens.Count > 0 && awayTokens.Any(t => chNorm.Contains(t));

                                // A known name matches when it equals the normalised channel name,
                                // is contained in it, or contains it. This lets both shorter and
                                // longer spellings of a channel line up.
                                bool matchKnown = knownNames.Any(k => chNorm == k || chNorm.Contains(k) || k.Contains(chNorm));
                                // The category name hints at event or team channels. It only
                                // raises a team or known-channel match to a higher tier; it never
                                // scores on its own.
                                bool sportHint = catLow.Contains("ppv") || catLow.Contains("event") || catLow.Contains("match") || catLow.Contains("team") || catLow.Contains("f1") || catLow.Contains("nba") || catLow.Contains("nfl") || catLow.Contains("nhl") || catLow.Contains("mlb");

                                // Tiers are checked top-down and the first match wins. Example:
                                // "Arsenal v Chelsea HD" matching both team tokens gets 960 "MATCH
                                // STREAM". A channel matching only a home token inside a "PPV"
                                // category gets 880. A row matching nothing keeps 0 and is
                                // dropped.
                                int score = 0;
                                string tag = "OFFICIAL TV";
                                if (matchHome && matchAway) { score = 960; tag = "MATCH STREAM"; }
                                else if (matchKnown && (matchHome || matchAway || sportHint)) { score = 920; tag = "TEAM STREAM"; }
                                else if ((matchHome || matchAway) && sportHint) { score = 880; tag = "TEAM STREAM"; }
                                else if (matchKnown) { score = 850; tag = isLiveMatch ? "LIVE CH" : "VERIFIED CH"; }
                                else if (broadcastNames.Any(b => chNorm == b || chNorm.Contains(b))) { score = 680; tag = "OFFICIAL TV"; }
                                else if (matchHome || matchAway) { score = 610; tag = "TEAM STREAM"; }

                                // A later row with the same stream id overwrites an earlier one,
                                // whatever its score.
                                if (score > 0) replayMap[ch.streamId] = (ch, score, tag);
                            }
                        }
                        finally { NativeSqlite.sqlite3_finalize(stmt); }
                    }
                }
            }

            // Channels carrying a guide id confirmed for this match are scored directly, without
            // needing a name match.
            if (verifiedEpgSet.Count > 0)
            {
                string inClause = string.Join(",", verifiedEpgSet.Select(_ => "?"));
                string verFbQ = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE lower(epgId) IN (" + inClause + ") LIMIT 120";
                lock (cat.QueryLock)
                {
                    nint stmt = NativeSqlite.Prepare(cat.DbHandle, verFbQ);
                    if (stmt != IntPtr.Zero)
                    {
                        try
                        {
                            // Ids are lower-cased to match `lower(epgId)` in the query. The query
                            // returns at most 120 rows.
                            for (int i = 0; i < verifiedEpgSet.Count; i++) NativeSqlite.BindText(stmt, i + 1, verifiedEpgSet[i].ToLowerInvariant());
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                            {
                                string sid = NativeSqlite.ColString(stmt, 0);
                                string catId = NativeSqlite.ColString(stmt, 4);
                                if (string.IsNullOrEmpty(sid) || hidden.Contains(sid)) continue;
                                if (allowed != null && !allowed.Contains(catId)) continue;

                                var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                if (ch.isLocked) continue;
                                if (isF1 && (IsNonF1Motorsport(ch.name) || IsNonF1Motorsport(ch.categoryName))) continue;
                                // The score sits below a dual-team name match (960) when live and
                                // below the 920 and 880 name tiers when not live. The verified
                                // entry still represents the channel, because its loose name entry
                                // is removed next.
                                int score = isLiveMatch ? 940 : 885;
                                string tag = isLiveMatch ? "LIVE EPG" : "VERIFIED CH";
                                string matchedProgram = string.IsNullOrWhiteSpace(verifiedProgram)
                                    ? homeTeam + " vs " + awayTeam
                                    : verifiedProgram;
                                string extraMetaFb = isLiveMatch ? "LIVE NOW" : "";
                                scored.Add((score, ch, tag, matchedProgram, extraMetaFb));
                                // Removing the name-based entry means the final de-duplication
                                // sees only this verified entry for the stream, even if the name
                                // tier had scored higher.
                                replayMap.Remove(ch.streamId); // ให้ verified EPG เป็นคนนำ
                            }
                        }
                        finally { NativeSqlite.sqlite3_finalize(stmt); }
                    }
                }
            }

            // CRITICAL: Use EPG Cache DB for searching, not the playlist DB!
            OpenedCatalogDb epgCatStandard = GetOpenedForEpg(pl) ?? cat;

            // Search EPG database for title matches
            List<string> fallbackTerms = homeTokens.Concat(awayTokens).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToList();
            // Title search uses at most four team tokens and skips entirely when there are none.
            // It runs for live and upcoming matches alike.
            if (epgCatStandard != null && fallbackTerms.Count > 0)
            {
                long nowUtc2 = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long windowEndUtc = nowUtc2 + 6L * 3600L; // Only near current date/time (next 6 hours)
                string titleCond = string.Join(" OR ", fallbackTerms.Select(_ => "title LIKE ?"));
                string epgSearchQ = "SELECT channelEpgId, startEpochSec, endEpochSec, title FROM epg_programs "
                                  + "WHERE endEpochSec > ? AND startEpochSec < ? AND (" + titleCond + ") "
                                  + "ORDER BY startEpochSec ASC LIMIT 220";

                // One programme per guide id is kept. The earliest title match wins unless a later
                // one names both teams and the kept one does not.
                var titleMatches = new Dictionary<string, (long s, long e, string title, bool dualHit)>(StringComparer.OrdinalIgnoreCase);

                lock (epgCatStandard.QueryLock)
                {
                    nint stmt = NativeSqlite.Prepare(epgCatStandard.DbHandle, epgSearchQ);
                    if (stmt != IntPtr.Zero)
                    {
                        try
                        {
                            NativeSqlite.sqlite3_bind_int64(stmt, 1, nowUtc2);
                            NativeSqlite.sqlite3_bind_int64(stmt, 2, windowEndUtc);
                            for (int i = 0; i < fallbackTerms.Count; i++) NativeSqlite.BindText(stmt, i + 3, "%" + fallbackTerms[i] + "%");
                            while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                            {
                                string epgId = NativeSqlite.ColString(stmt, 0);
                                long s = NativeSqlite.ColLong(stmt, 1);
                                long ee = NativeSqlite.ColLong(stmt, 2);
                                string title = NativeSqlite.ColString(stmt, 3);
                                if (string.IsNullOrEmpty(epgId) || string.IsNullOrEmpty(title)) continue;
                                string titleLow = title.ToLowerInvariant();
                                bool mHome = homeTokens.Count > 0 && homeTokens.Any(t => titleLow.Contains(t));
                                bool mAway = awayTokens.Count > 0 && awayTokens.Any(t => titleLow.Contains(t));
                                if (!mHome && !mAway) continue;
                                bool dualHit = mHome && mAway;
                                // Example: a 19:00 title naming only the home team is stored
                                // first. A 20:00 title naming both teams then replaces it, but a
                                // third single-team title would not.
                                if (!titleMatches.TryGetValue(epgId, out var existing) || (dualHit && !existing.dualHit))
                                {
                                    titleMatches[epgId] = (s, ee, title, dualHit);
                                }
                            }
                        }
                        finally { NativeSqlite.sqlite3_finalize(stmt); }
                    }
                }

                if (titleMatches.Count > 0)
                {
                    // Up to 90 guide ids are matched exactly here. Unlike the other lookups,
                    // neither side is lower-cased, so ids must agree in case.
                    var batch = titleMatches.Keys.Take(90).ToList();
                    string inClause = string.Join(",", batch.Select(_ => "?"));
                    string q = "SELECT streamId, num, name, logo, categoryId, epgId, catchupDays, relPath FROM live_channels WHERE epgId IN (" + inClause + ") LIMIT 220";
                    lock (cat.QueryLock)
                    {
                        nint stmt = NativeSqlite.Prepare(cat.DbHandle, q);
                        if (stmt != IntPtr.Zero)
                        {
                            try
                            {
                                for (int i = 0; i < batch.Count; i++) NativeSqlite.BindText(stmt, i + 1, batch[i]);
                                while (NativeSqlite.sqlite3_step(stmt) == NativeSqlite.SQLITE_ROW)
                                {
                                    string sid = NativeSqlite.ColString(stmt, 0);
                                    string catId = NativeSqlite.ColString(stmt, 4);
                                    if (string.IsNullOrEmpty(sid)) continue;
                                    if (hidden.Contains(sid)) continue;
                                    if (allowed != null && !allowed.Contains(catId)) continue;
                                    var ch = BuildLiveEntity(cat, pl.id, stmt, server, user, pass, liveBase, preferredSuffix, fallbackSuffix, overlay, mediaByTargetId, null);
                                    if (ch.isLocked) continue;
                                    // Rows whose guide id does not map back to a stored programme,
                                    // for example because of case differences, are skipped.
                                    if (!titleMatches.TryGetValue(ch.epgChannelId ?? "", out var m)) continue;

                                    bool airing = m.s <= nowUtc2 && m.e >= nowUtc2;
                                    // Both-team titles outrank single-team ones. An airing dual
                                    // hit (990) tops every other score in the method, while a
                                    // single-team programme not yet airing gets 730.
                                    int score = m.dualHit ? (airing ? 990 : 870) : (airing ? 810 : 730);
                                    string tag = airing ? "LIVE EPG" : "NEXT";
                                    string isoMetaFb = DateTimeOffset.FromUnixTimeSeconds(m.s).ToLocalTime().ToString("HH:mm")
                                        + " – " + DateTimeOffset.FromUnixTimeSeconds(m.e).ToLocalTime().ToString("HH:mm");
                                    scored.Add((score, ch, tag, m.title, isoMetaFb));
                                    // The guide hit replaces any name-only entry for the same
                                    // stream, so the channel is represented by its programme
                                    // rather than its name tier.
                                    replayMap.Remove(ch.streamId); // ให้ EPG Live program เป็นคนนำ
                                }
                            }
                            finally { NativeSqlite.sqlite3_finalize(stmt); }
                        }
                    }
                }
            }

            // Only name-matched channels not claimed by a guide stage remain. The best 40 by score
            // are loaded with now/next guide data in one call.
            var looseRefs = replayMap.Values
                .OrderByDescending(x => x.score)
                .Take(40)
                .Select(x => x.ch)
                .ToList();
            if (looseRefs.Count > 0)
            {
                // The guide database is preferred for now/next lookups, falling back to the
                // catalog, matching how the searches above chose their source.
                AttachNowNextEpg(epgCatStandard ?? cat, pl.id, looseRefs);
                foreach (var looseCh in looseRefs)
                {
                    var meta = replayMap[looseCh.streamId];
                    // The displayed programme falls back from the current programme to the next
                    // one, then to the category name, then to an empty string. A time window is
                    // shown only when a current programme exists.
                    string matchedProgram = looseCh.nowProgram?.title ?? looseCh.nextProgram?.title ?? looseCh.categoryName ?? "";
                    string isoMetaFb = looseCh.nowProgram != null
                        ? DateTimeOffset.FromUnixTimeSeconds(looseCh.nowProgram.startEpochSec).ToLocalTime().ToString("HH:mm")
                          + " – " + DateTimeOffset.FromUnixTimeSeconds(looseCh.nowProgram.endEpochSec).ToLocalTime().ToString("HH:mm")
                        : "";
                    scored.Add((meta.score, looseCh, meta.tag, matchedProgram, isoMetaFb));
                }
            }

            // Each stream id keeps its highest-scoring entry. Results are then sorted descending
            // and cut to `limit`; the stable sort leaves equal scores in insertion order.
            return scored
                .GroupBy(x => x.ch.streamId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.score).First())
                .OrderByDescending(x => x.score)
                .Take(limit)
                .Select(x => (object)new { channel = x.ch, matchBadge = x.tag, programTitle = x.matchedProgram, programWindowText = x.time, score = x.score })
                .ToList();
        }
    }
}
