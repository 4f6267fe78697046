/*
 * Brings one playlist's catalog up to date, choosing a path by playlist type and falling back step
 * by step when a faster path yields nothing. Server-code playlists first reuse an already opened
 * catalog, then download a shared prebuilt database, then rebuild one from four tab-separated
 * exports. Playlists with a direct URL ask the cloud to compile a trimmed per-user database,
 * download and mount it, and otherwise run a local sync. The active playlist's customTurboKey,
 * customTurboHash and customTurboBuiltAt record which custom build is mounted, and the profile
 * sync compares them with the server's copy. Afterwards the profile sync may replace the database
 * or lay a category overlay over it, and the counts are recomputed and saved after every change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SolneVo
{
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Returns at once for an unknown id. A non-null preBuiltDirectTurbo is used in place of a
        /// fresh cloud compile on the direct paths. Exceptions from any sync step are not caught
        /// here; they reach the caller after the finally block resets the sync status.
        /// </summary>
        public async Task SyncPlaylistAsync(long playlistId, bool forceRefresh = false, Dictionary<string, object> preBuiltDirectTurbo = null)
        {
            var pl = State.playlists.FirstOrDefault(p => p.id == playlistId);
            if (pl == null) return;

            // StateRevision is incremented after every change to IsSyncing or SyncMessage, here
            // and in each progress callback below.
            IsSyncing = true;
            SyncMessage = "Syncing " + pl.name + "…";
            StateRevision++;

            // Set only when a custom database was compiled and mounted during this call, so the
            // background profile sync at the end is skipped for a build that is already current.
            bool compiledDirectFreshNow = false;

            try
            {
                if (pl.type == "DEMO")
                {
                    BuildDemoSqlite(pl);
                }
                else if (pl.type == "M3U")
                {
                    OpenedCatalogDb mountedM3u = null;
                    // The cloud compile is tried only for M3U playlists without a server code
                    // whose URL starts with "http" (case-insensitive). Other M3U playlists go
                    // straight to the local sync.
                    if (string.IsNullOrEmpty(pl.serverCode) && !string.IsNullOrWhiteSpace(pl.m3uUrl) && pl.m3uUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        var ctDict = preBuiltDirectTurbo;
                        // An already opened CUST_ database is reused only when nothing was passed
                        // in and no refresh is forced. A forced refresh or a supplied dictionary
                        // always leads to a new download.
                        if (ctDict == null && !forceRefresh && !string.IsNullOrEmpty(pl.customTurboKey) && pl.customTurboKey.StartsWith("CUST_", StringComparison.OrdinalIgnoreCase))
                        {
                            mountedM3u = Sqlite.GetOpened(pl);
                        }

                        if (mountedM3u == null)
                        {
                            if (ctDict == null)
                            {
                                SyncMessage = "Optimizing M3U playlist & EPG on Cloud Turbo…";
                                StateRevision++;
                                ctDict = await CompileDirectNonServerCodeTurboAsync(pl);
                            }

                            if (ctDict != null)
                            {
                                // The key is upper-cased so that later comparisons and database
                                // names agree. An empty key skips the mount, leaving mountedM3u
                                // null and sending control to the local sync.
                                string ck = Str(ctDict, "customKey").ToUpperInvariant();
                                if (!string.IsNullOrEmpty(ck))
                                {
                                    var customUrls = BuildUserCustomTurboDbUrls(ck, ctDict);
                                    // The callback routes the download's progress text into
                                    // SyncMessage.
                                    mountedM3u = await Sqlite.DownloadAndMountTurboDbAsync(ck, customUrls, msg => { SyncMessage = msg; StateRevision++; });
                                    if (mountedM3u != null)
                                    {
                                        // The previous key is captured before it is overwritten so
                                        // that its database can be deleted once the new one is
                                        // mounted. It is kept when the key is unchanged, because
                                        // that file is the one just mounted.
                                        string oldKey = pl.customTurboKey;
                                        pl.customTurboKey = ck;
                                        pl.customTurboHash = Str(ctDict, "hash");
                                        long at = Long(ctDict, "builtAt");
                                        // A missing or non-positive builtAt falls back to the
                                        // current Unix time, so the six-hour freshness window in
                                        // the profile sync starts from now.
                                        pl.customTurboBuiltAt = at > 0 ? at : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                        if (!string.IsNullOrEmpty(oldKey) && !string.Equals(oldKey, ck, StringComparison.OrdinalIgnoreCase))
                                        {
                                            Sqlite.RemoveCustomDb(oldKey);
                                        }
                                        compiledDirectFreshNow = true;
                                    }
                                }
                            }
                        }
                    }

                    // Reached when no HTTP URL, no key or no successful download produced a
                    // mounted database.
                    if (mountedM3u == null)
                    {
                        await SyncM3uToSqliteAsync(pl);
                    }
                }
                else if (pl.type == "STALKER")
                {
                    // A server code without a portal URL is resolved to the code's first host with
                    // "/c/" appended. The codes are refreshed only when the code is unknown or has
                    // no hosts.
                    if (!string.IsNullOrEmpty(pl.serverCode) && string.IsNullOrWhiteSpace(pl.serverUrl))
                    {
                        if (!ServerCodes.TryGetValue(pl.serverCode, out var c) || c.hosts.Count == 0)
                        {
                            await RefreshServerCodesAsync();
                        }
                        if (ServerCodes.TryGetValue(pl.serverCode, out c) && c.hosts.Count > 0)
                        {
                            pl.serverUrl = StalkerPortalClient.NormalizeStalkerPortalUrl(c.hosts[0]) + "/c/";
                        }
                    }

                    // The stored URL is rewritten only when normalization produces a non-empty,
                    // different string.
                    string norm = StalkerPortalClient.NormalizeStalkerPortalUrl(pl.serverUrl);
                    if (!string.IsNullOrEmpty(norm) && !string.Equals(pl.serverUrl, norm, StringComparison.Ordinal))
                    {
                        pl.serverUrl = norm;
                    }

                    // A blank MAC is filled from the resolved one, so the later sync and the
                    // compile request use the same value.
                    string effectiveMac = ResolveEffectiveStalkerMac(pl);
                    if (string.IsNullOrWhiteSpace(pl.macAddress) && !string.IsNullOrWhiteSpace(effectiveMac))
                    {
                        pl.macAddress = effectiveMac;
                    }

                    OpenedCatalogDb mountedStalker = null;
                    if (!string.IsNullOrWhiteSpace(pl.serverUrl))
                    {
                        var ctDict = preBuiltDirectTurbo;
                        // Same reuse rule as the M3U branch: only a CUST_ key, no supplied
                        // dictionary and no forced refresh.
                        if (ctDict == null && !forceRefresh && !string.IsNullOrEmpty(pl.customTurboKey) && pl.customTurboKey.StartsWith("CUST_", StringComparison.OrdinalIgnoreCase))
                        {
                            mountedStalker = Sqlite.GetOpened(pl);
                        }

                        if (mountedStalker == null)
                        {
                            if (ctDict == null)
                            {
                                SyncMessage = "Optimizing & trimming Stalker Portal catalog…";
                                StateRevision++;
                                ctDict = await CompileDirectNonServerCodeTurboAsync(pl);
                            }

                            if (ctDict != null)
                            {
                                string ck = Str(ctDict, "customKey").ToUpperInvariant();
                                if (!string.IsNullOrEmpty(ck))
                                {
                                    var customUrls = BuildUserCustomTurboDbUrls(ck, ctDict);
                                    mountedStalker = await Sqlite.DownloadAndMountTurboDbAsync(ck, customUrls, msg => { SyncMessage = msg; StateRevision++; });
                                    if (mountedStalker != null)
                                    {
                                        string oldKey = pl.customTurboKey;
                                        pl.customTurboKey = ck;
                                        pl.customTurboHash = Str(ctDict, "hash");
                                        long at = Long(ctDict, "builtAt");
                                        pl.customTurboBuiltAt = at > 0 ? at : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                        if (!string.IsNullOrEmpty(oldKey) && !string.Equals(oldKey, ck, StringComparison.OrdinalIgnoreCase))
                                        {
                                            Sqlite.RemoveCustomDb(oldKey);
                                        }
                                        compiledDirectFreshNow = true;
                                        RefreshStalkerAccountStatusAsync(pl);
                                    }
                                }
                            }
                        }
                    }

                    if (mountedStalker == null)
                    {
                        await SyncStalkerToSqliteAsync(pl);
                    }
                }
                else
                {
                    // Covers every type other than DEMO, M3U and STALKER. The code's full host
                    // list is stored joined by "|", for example hosts a and b become "a|b", while
                    // serverUrl is filled from the first host only if it is empty.
                    if (!string.IsNullOrEmpty(pl.serverCode))
                    {
                        if (!ServerCodes.TryGetValue(pl.serverCode, out var c) || c.hosts.Count == 0)
                        {
                            await RefreshServerCodesAsync();
                        }
                        if (ServerCodes.TryGetValue(pl.serverCode, out c) && c.hosts.Count > 0)
                        {
                            pl.serverHosts = string.Join("|", c.hosts);
                            if (string.IsNullOrEmpty(pl.serverUrl))
                            {
                                pl.serverUrl = c.hosts[0];
                            }
                        }
                    }

                    RefreshXtreamAccountInfoAsync(pl);

                    OpenedCatalogDb mounted = null;
                    if (!string.IsNullOrEmpty(pl.serverCode))
                    {
                        // A forced refresh skips reuse and always downloads again.
                        if (!forceRefresh)
                        {
                            mounted = Sqlite.GetOpened(pl);
                        }
                        if (mounted == null)
                        {
                            // The shared database for the code is tried at up to five candidate
                            // URLs. If none mounts, the tab-separated rebuild runs, and after that
                            // the direct sync at the end of this branch.
                            var urls = BuildTurboDbUrls(pl.serverCode);
                            mounted = await Sqlite.DownloadAndMountTurboDbAsync(pl.serverCode, urls, msg => { SyncMessage = msg; StateRevision++; });
                        }
                        if (mounted == null)
                        {
                            mounted = await TrySyncFastTsvToSqliteAsync(pl);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(pl.serverUrl))
                    {
                        // Unlike the M3U and Stalker branches, this reuse check does not look at
                        // preBuiltDirectTurbo.
                        if (!forceRefresh && !string.IsNullOrEmpty(pl.customTurboKey) && pl.customTurboKey.StartsWith("CUST_", StringComparison.OrdinalIgnoreCase))
                        {
                            mounted = Sqlite.GetOpened(pl);
                        }
                        if (mounted == null)
                        {
                            var ctDict = preBuiltDirectTurbo;
                            if (ctDict == null)
                            {
                                SyncMessage = "Optimizing playlist & EPG on Cloud Turbo…";
                                StateRevision++;
                                ctDict = await CompileDirectNonServerCodeTurboAsync(pl);
                            }
                            if (ctDict != null)
                            {
                            string ck = Str(ctDict, "customKey").ToUpperInvariant();
                            if (!string.IsNullOrEmpty(ck))
                            {
                                var customUrls = BuildUserCustomTurboDbUrls(ck, ctDict);
                                mounted = await Sqlite.DownloadAndMountTurboDbAsync(ck, customUrls, msg => { SyncMessage = msg; StateRevision++; });
                                if (mounted != null)
                                {
                                    string oldKey = pl.customTurboKey;
                                    pl.customTurboKey = ck;
                                    pl.customTurboHash = Str(ctDict, "hash");
                                    long at = Long(ctDict, "builtAt");
                                    pl.customTurboBuiltAt = at > 0 ? at : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                    if (!string.IsNullOrEmpty(oldKey) && !string.Equals(oldKey, ck, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Sqlite.RemoveCustomDb(oldKey);
                                    }
                                    compiledDirectFreshNow = true;
                                }
                            }
                        }
                    }
                }

                    // Last resort for this branch, reached when neither a reused, downloaded nor
                    // TSV-built catalog was mounted, or when the playlist has neither a server
                    // code nor a URL.
                    if (mounted == null)
                    {
                        await SyncDirectXtreamToSqliteAsync(pl);
                    }
                }

                // The counts are read back from whichever catalog ended up mounted, as channels,
                // VOD and series, and saved with the sync time.
                var counts = Sqlite.GetTotalCounts(pl);
                pl.channelCount = counts.Item1;
                pl.vodCount = counts.Item2;
                pl.seriesCount = counts.Item3;
                pl.lastSyncedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                SaveState();

                if (!compiledDirectFreshNow)
                {
                    // Only XTREAM playlists, and M3U playlists that hold a custom key, have a
                    // server profile to refresh.
                    if (pl.type == "XTREAM" || (pl.type == "M3U" && !string.IsNullOrEmpty(pl.customTurboKey)))
                    {
                        // A forced refresh is passed on to the profile sync only for server-code
                        // playlists; for direct playlists the recompile above already served as
                        // the refresh.
                        bool triggerForce = forceRefresh && !string.IsNullOrEmpty(pl.serverCode);
                        // Runs on the thread pool without being awaited, and any exception is
                        // swallowed, so a profile failure never fails the sync that has just been
                        // saved.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await SyncUserCustomTurboProfileAsync(pl.id, forceRefresh: triggerForce);
                            }
                            catch { }
                        });
                    }
                }
            }
            finally
            {
                // Runs on success and on exception alike, so the busy state never stays set.
                IsSyncing = false;
                SyncMessage = "";
                StateRevision++;
            }
        }

        /// <summary>
        /// Returns the compile result, or null for a null playlist, for a non-Stalker playlist that
        /// has a server code, or when neither of the first two endpoints answers with a usable key.
        /// </summary>
        private async Task<Dictionary<string, object>> CompileDirectNonServerCodeTurboAsync(PlaylistEntity pl)
        {
            if (pl == null) return null;
            bool isStalker = string.Equals(pl.type, "STALKER", StringComparison.OrdinalIgnoreCase);
            if (!isStalker && !string.IsNullOrEmpty(pl.serverCode)) return null;

            string epgUrl = pl.epgUrl ?? "";
            if (!isStalker && string.IsNullOrEmpty(epgUrl) && !string.IsNullOrEmpty(pl.serverUrl) && !string.IsNullOrEmpty(pl.username) && !string.IsNullOrEmpty(pl.password))
            {
                epgUrl = pl.serverUrl.TrimEnd('/') + "/xmltv.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
            }

            var ser = NewJson();
            // The server code and MAC are sent only for Stalker playlists; other types send empty
            // strings. Missing fields become empty strings, and the type defaults to "xtream".
            var reqDict = new Dictionary<string, object>
            {
                ["playlistName"] = pl.name ?? "ZaldaRex Line",
                ["playlistType"] = (pl.type ?? "XTREAM").ToLowerInvariant(),
                ["serverCode"] = isStalker ? (pl.serverCode ?? "") : "",
                ["serverUrl"] = pl.serverUrl ?? "",
                ["username"] = pl.username ?? "",
                ["password"] = pl.password ?? "",
                ["m3uUrl"] = pl.m3uUrl ?? "",
                ["epgUrl"] = epgUrl,
                ["macAddress"] = isStalker ? ResolveEffectiveStalkerMac(pl) : ""
            };
            string body = ser.Serialize(reqDict);

            // Only the first two cloud endpoints are tried, each in turn. A non-success status or
            // any exception, including the timeout, moves on to the next endpoint.
            var endpoints = CloudEndpoints().Take(2);
            foreach (string ep in endpoints)
            {
                try
                {
                    // Each attempt gets its own 22-second limit, so the two tries together wait at
                    // most about 44 seconds.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(22));
                    using var resp = await BulkHttp.PostAsync(ep + "/api/v2/turbo/direct-trim", new StringContent(body, Encoding.UTF8, "application/json"), cts.Token);
                    if (!resp.IsSuccessStatusCode) continue;
                    string json = await resp.Content.ReadAsStringAsync();
                    var root = NewJson().DeserializeObject(json) as Dictionary<string, object>;
                    if (root != null)
                    {
                        // A nested "customTurbo" object with a non-empty customKey is preferred.
                        // Otherwise the root itself is returned if it carries customKey.
                        if (root.TryGetValue("customTurbo", out var ctObj))
                        {
                            if (ctObj is Dictionary<string, object> ctDict)
                            {
                                if (!string.IsNullOrEmpty(Str(ctDict, "customKey")))
                                    return ctDict;
                            }
                        }
                        if (!string.IsNullOrEmpty(Str(root, "customKey")))
                            return root;
                    }
                }
                catch { }
            }
            // Both endpoints failed or answered without a key; callers then fall back to a local
            // sync.
            return null;
        }

        /// <summary>
        /// Candidate URLs are listed in order: the code entry's explicit database and storage URLs,
        /// each endpoint's download path, the storage-host catalog path, then each endpoint's API
        /// path. Duplicates are removed case-insensitively and only the first five are kept. With
        /// both explicit URLs, two endpoints and a storage host, that is 2+2+1 = 5, so the API
        /// paths are dropped.
        /// </summary>
        private List<string> BuildTurboDbUrls(string code)
        {
            // code must be non-null, since Trim is called on it. Callers pass a non-empty server
            // code.
            string normalizedCode = code.Trim().ToUpperInvariant();
            string lower = normalizedCode.ToLowerInvariant();
            ServerCodes.TryGetValue(normalizedCode, out var e);
            // When the code is unknown, e is null, the comparison is false and no query string is
            // added. Otherwise "?v=<updatedAt>" is added so each update gets distinct download
            // URLs.
            string qs = e?.updatedAt > 0 ? "?v=" + e.updatedAt : "";
            var urls = new List<string>();
            if (!string.IsNullOrEmpty(e?.turboDbUrl)) urls.Add(e.turboDbUrl);
            if (!string.IsNullOrEmpty(e?.turboStorageDbUrl)) urls.Add(e.turboStorageDbUrl);
            var endpoints = CloudEndpoints().Take(2).ToList();
            foreach (string ep in endpoints)
                urls.Add(ep + "/download/turbo/sc_" + lower + "_turbo.db.gz" + qs);
            // The storage-host catalog URL is added only when a host is set and does not end with
            // the excluded storage suffix.
            if (!string.IsNullOrEmpty(Hosts.storageHost) && !Hosts.storageHost.EndsWith("storage.bunnycdn.com", StringComparison.OrdinalIgnoreCase))
                urls.Add("https://" + Hosts.storageHost + "/catalogs/sc_" + lower + "_turbo.db.gz" + qs);
            foreach (string ep in endpoints)
                urls.Add(ep + "/api/v2/turbo/db/" + Uri.EscapeDataString(normalizedCode) + qs);
            return urls.Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();
        }

        /// <summary>
        /// Same ordering, dedup and five-URL cap as BuildTurboDbUrls, but keyed by the custom key
        /// under the per-user paths. The dbUrl and storageDbUrl in the compile result come first,
        /// and builtAt supplies the "?v=" value.
        /// </summary>
        private List<string> BuildUserCustomTurboDbUrls(string customKey, Dictionary<string, object> ctDict)
        {
            string normalizedKey = customKey.Trim().ToUpperInvariant();
            string lower = normalizedKey.ToLowerInvariant();
            long at = Long(ctDict, "builtAt");
            string qs = at > 0 ? "?v=" + at : "";
            var urls = new List<string>();
            string dbUrl = Str(ctDict, "dbUrl");
            if (!string.IsNullOrEmpty(dbUrl)) urls.Add(dbUrl);
            string stUrl = Str(ctDict, "storageDbUrl");
            if (!string.IsNullOrEmpty(stUrl)) urls.Add(stUrl);
            var endpoints = CloudEndpoints().Take(2).ToList();
            foreach (string ep in endpoints)
                urls.Add(ep + "/download/turbo/" + lower + "_turbo.db.gz" + qs);
            if (!string.IsNullOrEmpty(Hosts.storageHost) && !Hosts.storageHost.EndsWith("storage.bunnycdn.com", StringComparison.OrdinalIgnoreCase))
                urls.Add("https://" + Hosts.storageHost + "/catalogs/users/" + lower + "_turbo.db.gz" + qs);
            foreach (string ep in endpoints)
                urls.Add(ep + "/api/v2/turbo/user-db/" + Uri.EscapeDataString(normalizedKey) + qs);
            return urls.Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();
        }

        /// <summary>
        /// Asks the cloud whether the account's custom profile changed and applies the answer. It
        /// acts only on XTREAM playlists and on M3U playlists that already hold a custom key.
        /// </summary>
        public async Task SyncUserCustomTurboProfileAsync(long playlistId, bool forceRefresh)
        {
            var playlist = State.playlists.FirstOrDefault(p => p.id == playlistId);
            if (playlist == null) return;
            bool isM3uCustom = playlist.type == "M3U" && !string.IsNullOrEmpty(playlist.customTurboKey);
            if (playlist.type != "XTREAM" && !isM3uCustom) return;

            long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Unless forced, a build younger than 21600 seconds (six hours) is usually left alone.
            // For example, builtAt 1000 and now 20000 give 19000, which is inside the window.
            if (!forceRefresh && playlist.customTurboBuiltAt > 0 && (nowUnix - playlist.customTurboBuiltAt) < 21600)
            {
                string ck = (playlist.customTurboKey ?? "").Trim().ToUpperInvariant();
                // Inside that window it returns only if there is no key, a CATS_ key whose overlay
                // is present, or an opened database whose key matches. A recent key whose database
                // or overlay is missing is still re-requested.
                if (string.IsNullOrEmpty(ck) || (ck.StartsWith("CATS_") && Sqlite.HasCustomCategoryOverlay(playlist.id)) || Sqlite.GetOpened(playlist)?.Key.Equals(ck, StringComparison.OrdinalIgnoreCase) == true)
                {
                    return;
                }
            }

            // The known builtAt and hash are sent alongside the account details, so the server can
            // compare the client's copy with its own.
            string body = NewJson().Serialize(new Dictionary<string, object>
            {
                ["syncKey"] = DeriveAccountProfileKey(playlist),
                ["linkKey"] = DeriveLinkSyncKey(playlist),
                ["username"] = playlist.username ?? "",
                ["password"] = playlist.password ?? "",
                ["playlistName"] = playlist.name ?? "",
                ["playlistType"] = isM3uCustom ? "m3u" : "xtream",
                ["serverCode"] = playlist.serverCode ?? "",
                ["serverUrl"] = playlist.serverUrl ?? "",
                ["m3uUrl"] = playlist.m3uUrl ?? "",
                ["allowedPrefixes"] = playlist.allowedPrefixes ?? "",
                ["knownCustomBuiltAt"] = playlist.customTurboBuiltAt,
                ["knownCustomHash"] = playlist.customTurboHash ?? "",
                ["forceRefresh"] = forceRefresh
            });

            // Unlike the compile, every endpoint may be tried, with no explicit timeout. The first
            // one that returns a JSON object ends the loop, even if it carries neither "standard"
            // nor customTurbo.
            foreach (string ep in CloudEndpoints())
            {
                try
                {
                    using var resp = await BulkHttp.PostAsync(ep + "/api/v2/users/turbo-profile/sync", new StringContent(body, Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode) continue;
                    string json = await resp.Content.ReadAsStringAsync();
                    var root = NewJson().DeserializeObject(json) as Dictionary<string, object>;
                    if (root != null)
                    {
                        // "standard" is turned into a non-customized dictionary, which drops any
                        // custom key, overlay and database.
                        if (Str(root, "status") == "standard")
                        {
                            await ApplyServerCustomTurboDictAsync(playlist.id, new Dictionary<string, object>
                            {
                                ["status"] = "standard",
                                ["isCustomized"] = false,
                                ["builtAt"] = Long(root, "builtAt")
                            });
                            return;
                        }
                        if (root.TryGetValue("customTurbo", out var ctObj))
                        {
                            if (ctObj is Dictionary<string, object> ctDict)
                            {
                                await ApplyServerCustomTurboDictAsync(playlist.id, ctDict);
                            }
                        }
                        return;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Applies a server answer in one of three ways: revert to the standard catalog, install a
        /// CATS_ category overlay, or download a replacement database. In each case the counts are
        /// recomputed and saved once a change is made.
        /// </summary>
        private async Task ApplyServerCustomTurboDictAsync(long playlistId, Dictionary<string, object> ctDict)
        {
            var playlist = State.playlists.FirstOrDefault(p => p.id == playlistId);
            if (playlist == null || ctDict == null) return;
            // A missing "isCustomized" counts as false, so an answer without it reverts the
            // playlist to standard.
            bool isCustomized = ctDict.TryGetValue("isCustomized", out var ic) && Convert.ToBoolean(ic);
            long builtAt = Long(ctDict, "builtAt");
            // A missing builtAt is replaced by now, so the six-hour skip window applies after a
            // revert too.
            if (builtAt <= 0) builtAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Clears the custom key and hash, the overlay and the old custom database, leaving the
            // playlist's standard catalog in use.
            if (!isCustomized)
            {
                string oldKey = playlist.customTurboKey;
                playlist.customTurboKey = "";
                playlist.customTurboHash = "";
                playlist.customTurboBuiltAt = builtAt;
                Sqlite.ClearCustomCategoryOverlay(playlist.id);
                if (!string.IsNullOrEmpty(oldKey)) Sqlite.RemoveCustomDb(oldKey);
                var counts = Sqlite.GetTotalCounts(playlist);
                playlist.channelCount = counts.Item1;
                playlist.vodCount = counts.Item2;
                playlist.seriesCount = counts.Item3;
                SaveState();
                return;
            }

            string customKey = Str(ctDict, "customKey").ToUpperInvariant();
            string hash = Str(ctDict, "hash");
            if (string.IsNullOrEmpty(customKey)) return;

            // Categories arrive as an object array of dictionaries, the shape the JSON serializer
            // produces for arrays of objects. Entries that are not dictionaries are ignored.
            var overlayCats = new List<MediaCategoryEntity>();
            if (ctDict.TryGetValue("categories", out var catsObj) && catsObj is object[] catsArr)
            {
                int seq = 0;
                foreach (var catDict in catsArr.OfType<Dictionary<string, object>>())
                {
                    // Each field is read by passing both its short and its long key to Str. An
                    // entry without an id or a name is skipped.
                    string cid = Str(catDict, "id", "categoryId");
                    string cname = Str(catDict, "n", "name");
                    if (string.IsNullOrEmpty(cid) || string.IsNullOrEmpty(cname)) continue;
                    string kind = Str(catDict, "k", "kind").ToUpperInvariant();
                    // Any kind other than VOD or SERIES becomes LIVE. For example, "live" and
                    // "radio" both map to LIVE.
                    if (kind != "VOD" && kind != "SERIES") kind = "LIVE";
                    overlayCats.Add(new MediaCategoryEntity
                    {
                        categoryId = cid, name = cname, kind = kind,
                        prefix = Str(catDict, "p", "prefix"),
                        sortOrder = Int(Str(catDict, "s", "sortOrder").Length > 0 ? Str(catDict, "s", "sortOrder") : seq.ToString(CultureInfo.InvariantCulture), 0),
                        isAdult = Int(Str(catDict, "a", "isAdult"), 0) != 0,
                        itemCount = Int(Str(catDict, "c", "itemCount"), 0)
                    });
                    // seq counts only accepted entries, and it is the sortOrder used when "s" is
                    // empty. For example, a valid entry, then an invalid one, then a valid one,
                    // all without "s", get sortOrders 0 and 1.
                    seq++;
                }
            }

            // A CATS_ profile is applied purely as a category overlay on the existing catalog.
            // With no usable categories the call returns without changing anything.
            if (customKey.StartsWith("CATS_"))
            {
                if (overlayCats.Count == 0) return;
                string oldKey = playlist.customTurboKey;
                Sqlite.SetCustomCategoryOverlay(playlist.id, overlayCats, true);
                playlist.customTurboKey = customKey;
                playlist.customTurboHash = hash;
                playlist.customTurboBuiltAt = builtAt;
                // A previous CUST_ database is deleted because the overlay now sits on the
                // standard catalog; a previous CATS_ key has no database file.
                if (!string.IsNullOrEmpty(oldKey) && oldKey.StartsWith("CUST_", StringComparison.OrdinalIgnoreCase)) Sqlite.RemoveCustomDb(oldKey);
                var counts = Sqlite.GetTotalCounts(playlist);
                playlist.channelCount = counts.Item1;
                playlist.vodCount = counts.Item2;
                playlist.seriesCount = counts.Item3;
                SaveState();
                return;
            }

            // For a database-backed profile, the categories are first laid over the current
            // catalog so they show while the download runs. The false flag differs from the CATS_
            // call above.
            if (overlayCats.Count > 0)
            {
                Sqlite.SetCustomCategoryOverlay(playlist.id, overlayCats, false);
                StateRevision++;
            }

            var customUrls = BuildUserCustomTurboDbUrls(customKey, ctDict);
            // If the download fails, the interim overlay stays and the key, hash and builtAt are
            // left unchanged. A later sync therefore still sees the old build and asks again.
            var mountedCustom = await Sqlite.DownloadAndMountTurboDbAsync(customKey, customUrls, null);
            if (mountedCustom != null)
            {
                // Once the custom database is mounted it carries its own categories, so the
                // interim overlay is removed.
                Sqlite.ClearCustomCategoryOverlay(playlist.id);
                string oldKey = playlist.customTurboKey;
                playlist.customTurboKey = customKey;
                playlist.customTurboHash = hash;
                playlist.customTurboBuiltAt = builtAt;
                if (!string.IsNullOrEmpty(oldKey) && !string.Equals(oldKey, customKey, StringComparison.OrdinalIgnoreCase)) Sqlite.RemoveCustomDb(oldKey);
                var counts = Sqlite.GetTotalCounts(playlist);
                playlist.channelCount = counts.Item1;
                playlist.vodCount = counts.Item2;
                playlist.seriesCount = counts.Item3;
                SaveState();
            }
        }

        /// <summary>
        /// Rebuilds a server-code catalog from four tab-separated exports: boot, VOD, series and
        /// EPG. It returns null when boot is missing or empty, which sends the caller to the direct
        /// sync. pl.serverCode must be non-empty.
        /// </summary>
        private async Task<OpenedCatalogDb> TrySyncFastTsvToSqliteAsync(PlaylistEntity pl)
        {
            string ck = pl.serverCode.Trim().ToUpperInvariant();
            SyncMessage = "Turbo Fast Sync…";

            var cats = new List<MediaCategoryEntity>();
            var channels = new List<LiveChannelEntity>();
            var vods = new List<VodMovieEntity>();
            var series = new List<SeriesEntity>();
            var epg = new List<EpgProgramEntity>();

            StateRevision++;

            // All four downloads start together. Only boot is required; a null VOD, series or EPG
            // result just leaves that list empty.
            Task<byte[]> tB = DownloadFastTurboBinaryAxonAsync(ck, "boot");
            Task<byte[]> tV = DownloadFastTurboBinaryAxonAsync(ck, "vod");
            Task<byte[]> tS = DownloadFastTurboBinaryAxonAsync(ck, "series");
            Task<byte[]> tE = DownloadFastTurboBinaryAxonAsync(ck, "epg");

            await Task.WhenAll(tB, tV, tS, tE);

            if (tB.Result == null || tB.Result.Length == 0) return null;

            using (var rBoot = OpenTsvStream(tB.Result))
            {
                string line;
                while ((line = rBoot.ReadLine()) != null)
                {
                    var cols = line.Split('\t');
                    // Boot "C" rows need at least 8 columns: kind, id, name, prefix, sortOrder,
                    // adult flag and item count. "L" rows also need 8; column 8 is unused, and the
                    // stream URL is taken from column 9 only when there are 10 or more columns.
                    // Shorter rows are dropped.
                    if (cols.Length >= 8 && cols[0] == "C")
                        cats.Add(new MediaCategoryEntity { kind = cols[1], categoryId = cols[2], name = cols[3], prefix = cols[4], sortOrder = Int(cols[5], 0), isAdult = Int(cols[6], 0) != 0, itemCount = Int(cols[7], 0) });
                    else if (cols.Length >= 8 && cols[0] == "L")
                        channels.Add(new LiveChannelEntity { streamId = cols[1], num = Int(cols[2], channels.Count + 1), name = cols[3], logoUrl = cols[4], categoryId = cols[5], epgChannelId = cols[6], catchupDays = Int(cols[7], 0), streamUrl = cols.Length >= 10 ? cols[9] : "" });
                }
            }

            if (tV.Result != null)
            {
                using (var r = OpenTsvStream(tV.Result))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // VOD rows need at least 11 columns; column 11 is skipped, and the stream
                        // URL comes from column 12 when present.
                        if (line.StartsWith("V\t"))
                        {
                            var cols = line.Split('\t');
                            if (cols.Length >= 11)
                                vods.Add(new VodMovieEntity { streamId = cols[1], name = cols[2], cleanTitle = cols[3], year = cols[4], posterUrl = cols[5], categoryId = cols[6], rating = Double(cols[7]), addedAt = LongStr(cols[8]), containerExtension = cols[9], tmdbId = Int(cols[10], 0), streamUrl = cols.Length >= 13 ? cols[12] : "" });
                        }
                    }
                }
            }

            if (tS.Result != null)
            {
                using (var r = OpenTsvStream(tS.Result))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // Series rows need at least 10 columns, with genres in column 10 when
                        // present.
                        if (line.StartsWith("S\t"))
                        {
                            var cols = line.Split('\t');
                            if (cols.Length >= 10)
                                series.Add(new SeriesEntity { seriesId = cols[1], name = cols[2], cleanTitle = cols[3], year = cols[4], posterUrl = cols[5], categoryId = cols[6], rating = Double(cols[7]), lastModified = LongStr(cols[8]), tmdbId = Int(cols[9], 0), genres = cols.Length >= 11 ? cols[10] : "" });
                        }
                    }
                }
            }

            if (tE.Result != null)
            {
                using (var r = OpenTsvStream(tE.Result))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // EPG rows need at least 5 columns, with start and end in epoch seconds
                        // and an optional description in column 5.
                        if (line.StartsWith("E\t"))
                        {
                            var cols = line.Split('\t');
                            if (cols.Length >= 5)
                                epg.Add(new EpgProgramEntity { channelEpgId = cols[1], startEpochSec = LongStr(cols[2]), endEpochSec = LongStr(cols[3]), title = cols[4], description = cols.Length >= 6 ? cols[5] : "" });
                        }
                    }
                }
            }

            // The catalog is stored under the playlist's own database key rather than the server
            // code, so it is tied to this playlist.
            return Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, channels, vods, series, epg);
        }
    }
}
