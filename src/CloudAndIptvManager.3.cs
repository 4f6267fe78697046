using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using SolneVo;

namespace SolneVo
{
    public partial class CloudAndIptvManager
    {
        // Cloud / admin

        // ────────────────────────────────────────────────────────────────
        // LINK KEY — links new device to cloud profile
        // ────────────────────────────────────────────────────────────────

        public async System.Threading.Tasks.Task<(bool ok, string message)> LinkDeviceByKeyAsync(string rawKey)
        {
            var key = NormalizeUserSyncKey(rawKey);
            if (key.Length < 6) return (false, "Invalid Link Key.");

            PlaylistEntity syncAfterLink = null;
            IsSyncing = true;
            SyncMessage = "Restoring cloud profile from Link Key…";
            long rev = StateRevision; StateRevision++;
            try
            {
                var data = await PullCloudBackupKeyAsync(key);
                if (data == null) return (false, "No cloud backup found for key " + rawKey.Trim());

                if (data.playlists != null && data.playlists.Count > 0)
                {
                    foreach (var rp in data.playlists.Where(x => x.type != "DEMO"))
                    {
                        var existing = State.playlists.FirstOrDefault(x => DeriveAccountProfileKey(x) == DeriveAccountProfileKey(rp));
                        if (existing == null)
                        {
                            if (rp.id <= 0) rp.id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + new Random().Next(1, 999);
                            State.playlists.Add(rp);
                            existing = rp;
                        }
                        ApplyCloudSyncToOverlay(existing.id, data);
                    }
                    var activeOne = State.playlists.FirstOrDefault(x => x.isActive && x.type != "DEMO") ?? State.playlists.FirstOrDefault(x => x.type != "DEMO") ?? State.playlists[0];
                    State.activePlaylistId = activeOne.id;
                    State.isAccountDisabled = false;
                    SaveState();
                    syncAfterLink = activeOne;
                    return (true, "Device linked, Continue Watching & activation restored!");
                }

                if (ActivePlaylist != null)
                {
                    ApplyCloudSyncToOverlay(ActivePlaylist.id, data);
                    SaveState();
                    return (true, "Profile restored!");
                }
                return (false, "Backup contained no playlists.");
            }
            finally
            {
                IsSyncing = false; SyncMessage = ""; rev = StateRevision; StateRevision++;
                if (syncAfterLink != null)
                {
                    var captured = syncAfterLink;
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try { await SyncPlaylistAsync(captured.id, false, null); await HydrateCloudProfileAsync(captured, pushAfterHydrate: false); await PollInstantAdminStatusAsync(); await SendHeartbeatTickAsync(); } catch { }
                    });
                }
            }
        }

        // ────────────────────────────────────────────────────────────────
        // CLOUD SYNC — build payload & apply to local overlay
        // ────────────────────────────────────────────────────────────────

        public CloudSyncData BuildCloudSyncPayload(PlaylistEntity pl)
        {
            var overlay = GetOverlay(pl.id);
            var credKey = DeriveCredentialsProfileKey(pl);
            var episodes = overlay.episodeWatches.OrderByDescending(x => x.lastWatchedAt).Take(200).Select(e => {
                if (string.IsNullOrEmpty(e.episodeKey)) e.episodeKey = $"{pl.id}_{e.seriesId}_S{e.seasonNumber}E{e.episodeNumber}";
                if (string.IsNullOrEmpty(e.episodeId)) e.episodeId = $"{e.seriesId}_S{e.seasonNumber}E{e.episodeNumber}";
                return e;
            }).ToList();

            return new CloudSyncData {
                credKey = credKey, accountUsername = (pl.username ?? "").Trim(), accountPassword = (pl.password ?? "").Trim(),
                favoriteChannelIds = overlay.favChannels.ToList(), favoriteMovieIds = overlay.favMovies.ToList(), favoriteSeriesIds = overlay.favSeries.ToList(),
                removedFavoriteChannelIds = overlay.removedFavChannels.Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList(),
                removedFavoriteMovieIds = overlay.removedFavMovies.Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList(),
                removedFavoriteSeriesIds = overlay.removedFavSeries.Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList(),
                removedMovieWatchIds = overlay.removedMovieWatches.Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList(),
                removedSeriesWatchIds = overlay.removedSeriesWatches.Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList(),
                recentChannelStreamIds = overlay.recentChannels.OrderByDescending(x => x.Value).Select(x => x.Key).Take(100).ToList(),
                movieWatchProgress = overlay.movieWatches.Values.OrderByDescending(x => x.lastWatchedAt).Take(200).ToList(),
                mediaControls = overlay.mediaControls,
                parentalPin = State.settings.parentalPin, defaultSubtitleLanguage = State.settings.defaultSubtitleLanguage,
                defaultAudioLanguage = State.settings.defaultAudioLanguage,
                playlists = State.playlists.Where(x => x.type != "DEMO").ToList(),
                episodeWatches = episodes, updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
        }

        private void ApplyCloudSyncToOverlay(long playlistId, CloudSyncData data)
        {
            if (data == null) return;
            var overlay = GetOverlay(playlistId);
            var remFavCh = new HashSet<string>(data.removedFavoriteChannelIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var remFavMv = new HashSet<string>(data.removedFavoriteMovieIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var remFavSr = new HashSet<string>(data.removedFavoriteSeriesIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            if (data.favoriteChannelIds != null) foreach (var id in data.favoriteChannelIds) if (!string.IsNullOrEmpty(id) && !overlay.removedFavChannels.Contains(id, StringComparer.OrdinalIgnoreCase)) overlay.favChannels.Add(id);
            foreach (var r in remFavCh) overlay.favChannels.Remove(r);

            if (data.favoriteMovieIds != null) foreach (var id in data.favoriteMovieIds) if (!string.IsNullOrEmpty(id) && !overlay.removedFavMovies.Contains(id, StringComparer.OrdinalIgnoreCase)) overlay.favMovies.Add(id);
            foreach (var r in remFavMv) overlay.favMovies.Remove(r);

            if (data.favoriteSeriesIds != null) foreach (var id in data.favoriteSeriesIds) if (!string.IsNullOrEmpty(id) && !overlay.removedFavSeries.Contains(id, StringComparer.OrdinalIgnoreCase)) overlay.favSeries.Add(id);
            foreach (var r in remFavSr) overlay.favSeries.Remove(r);

            if (data.recentChannelStreamIds != null && data.recentChannelStreamIds.Count > 0) {
                long baseTime = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10, 1);
                for (int idx = 0; idx < data.recentChannelStreamIds.Count; idx++) {
                    var sid = data.recentChannelStreamIds[idx]; if (string.IsNullOrEmpty(sid)) continue;
                    long ag = baseTime - idx;
                    if (!overlay.recentChannels.TryGetValue(sid, out var ex2) || ex2 < ag) overlay.recentChannels[sid] = ag;
                }
            }

            var remMv = new HashSet<string>(data.removedMovieWatchIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var id in remMv) overlay.movieWatches.Remove(id);
            if (data.movieWatchProgress != null) {
                foreach (var mp in data.movieWatchProgress) { if (mp==null || string.IsNullOrEmpty(mp.streamId) || overlay.removedMovieWatches.Contains(mp.streamId, StringComparer.OrdinalIgnoreCase)) continue;
                    if (!overlay.movieWatches.TryGetValue(mp.streamId, out var ex) || mp.lastWatchedAt >= ex.lastWatchedAt) overlay.movieWatches[mp.streamId] = mp; }
            }

            var remSeriesWatches = new HashSet<string>(data.removedSeriesWatchIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            if (remSeriesWatches.Count > 0) overlay.episodeWatches.RemoveAll(e => remSeriesWatches.Contains(e.seriesId) || remSeriesWatches.Contains(e.episodeId));

            string EpKey(EpisodeWatchEntity e) => $"{e.seriesId}_S{e.seasonNumber}_E{e.episodeNumber}";
            if (data.episodeWatches != null && data.episodeWatches.Count > 0) {
                var byKey = new Dictionary<string, EpisodeWatchEntity>(StringComparer.OrdinalIgnoreCase);
                foreach (var db in overlay.episodeWatches) if (db!=null && !string.IsNullOrEmpty(db.seriesId)) byKey[EpKey(db)] = db;
                foreach (var cw in data.episodeWatches) {
                    if (cw==null || string.IsNullOrEmpty(cw.seriesId) || overlay.removedSeriesWatches.Contains(cw.seriesId, StringComparer.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(cw.episodeId) && overlay.removedSeriesWatches.Contains(cw.episodeId, StringComparer.OrdinalIgnoreCase))) continue;
                    cw.playlistId = playlistId;
                    if (string.IsNullOrEmpty(cw.episodeId)) cw.episodeId = $"{cw.seriesId}_S{cw.seasonNumber}E{cw.episodeNumber}";
                    if (string.IsNullOrEmpty(cw.episodeKey)) cw.episodeKey = $"{playlistId}_{cw.seriesId}_S{cw.seasonNumber}E{cw.episodeNumber}";
                    var ek = EpKey(cw);
                    if (!byKey.TryGetValue(ek, out var ex) || cw.lastWatchedAt >= ex.lastWatchedAt) byKey[ek] = cw;
                }
                overlay.episodeWatches = byKey.Values.OrderByDescending(e => e.lastWatchedAt).Take(200).ToList();
            }

            if (data.mediaControls != null && data.mediaControls.Count > 0) {
                var byKeyMc = new Dictionary<string, UserMediaControlEntity>(StringComparer.OrdinalIgnoreCase);
                foreach (var mc in overlay.mediaControls) if (mc!=null && !string.IsNullOrEmpty(mc.targetType) && !string.IsNullOrEmpty(mc.targetId)) byKeyMc[mc.targetType+"|"+mc.targetId] = mc;
                foreach (var mc in data.mediaControls) {
                    if (mc==null || string.IsNullOrEmpty(mc.targetType) || string.IsNullOrEmpty(mc.targetId)) continue;
                    mc.playlistId = playlistId; byKeyMc[mc.targetType+"|"+mc.targetId] = mc;
                }
                overlay.mediaControls = byKeyMc.Values.ToList();
            }

            if (!string.IsNullOrEmpty(data.parentalPin) && data.parentalPin.Length == 4 && State.settings.parentalPin == "0000") State.settings.parentalPin = data.parentalPin;
            if (!string.IsNullOrEmpty(data.defaultSubtitleLanguage) && State.settings.defaultSubtitleLanguage == "auto") State.settings.defaultSubtitleLanguage = data.defaultSubtitleLanguage;
            if (!string.IsNullOrEmpty(data.defaultAudioLanguage) && State.settings.defaultAudioLanguage == "auto") State.settings.defaultAudioLanguage = data.defaultAudioLanguage;
        }

        public async System.Threading.Tasks.Task HydrateCloudProfileAsync(PlaylistEntity pl, bool pushAfterHydrate = true)
        {
            if (pl == null || pl.type == "DEMO") return;
            var accountKey = DeriveAccountProfileKey(pl); var credKey = DeriveCredentialsProfileKey(pl);
            if (string.IsNullOrEmpty(accountKey) && string.IsNullOrEmpty(credKey)) return;
            var primaryKey = !string.IsNullOrEmpty(accountKey) ? accountKey : credKey;
            var data = await PullCloudBackupKeyAsync(primaryKey, credKey);
            if (data == null && !string.IsNullOrEmpty(credKey) && credKey != primaryKey) data = await PullCloudBackupKeyAsync(credKey);
            _lastCloudHydrateUtcSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (data != null) { ApplyCloudSyncToOverlay(pl.id, data); SaveState(); long rev = StateRevision; StateRevision++; }
            if (pushAfterHydrate) await PushActiveProfileBackupAsync();
        }

        public void ScheduleCloudBackupPush(int delayMs = 1800)
        {
            _hasPendingCloudBackup = true;
            System.Threading.CancellationTokenSource cts;
            lock (_backupDebounceLock) { try { _backupDebounceCts?.Cancel(); _backupDebounceCts?.Dispose(); } catch { } cts = new System.Threading.CancellationTokenSource(); _backupDebounceCts = cts; }
            System.Threading.Tasks.Task.Run(async () => { try { await System.Threading.Tasks.Task.Delay(delayMs, cts.Token); if (cts.IsCancellationRequested) return; await PushActiveProfileBackupAsync(); } catch { } });
        }

        public void FlushCloudBackupSync(int timeoutMs = 2500)
        {
            if (!_hasPendingCloudBackup) return;
            lock (_backupDebounceLock) { try { _backupDebounceCts?.Cancel(); } catch {} }
            try { PushActiveProfileBackupAsync().Wait(timeoutMs); } catch { }
        }

        public async System.Threading.Tasks.Task PushActiveProfileBackupAsync()
        {
            var pl = ActivePlaylist; if (pl == null || pl.type == "DEMO") return;
            _hasPendingCloudBackup = false;
            var payload = BuildCloudSyncPayload(pl);
            var accountKey = DeriveAccountProfileKey(pl); var credKey = DeriveCredentialsProfileKey(pl); var linkKey = DeriveLinkSyncKey(pl);
            var user = (pl.username ?? "").Trim(); var pass = (pl.password ?? "").Trim();
            if (!string.IsNullOrEmpty(accountKey)) await PushCloudBackupKeyAsync(accountKey, payload, credKey, user, pass);
            else if (!string.IsNullOrEmpty(credKey)) await PushCloudBackupKeyAsync(credKey, payload, credKey, user, pass);
            if (!string.IsNullOrEmpty(linkKey)) await PushCloudBackupKeyAsync(linkKey, payload);
        }

        private async System.Threading.Tasks.Task PushCloudBackupKeyAsync(string key, CloudSyncData data, string credKey = "", string username = "", string password = "")
        {
            var body = new Dictionary<string, object> { ["syncKey"] = key, ["data"] = data };
            if (!string.IsNullOrEmpty(credKey)) body["credKey"] = credKey;
            if (!string.IsNullOrEmpty(username)) body["username"] = username;
            if (!string.IsNullOrEmpty(password)) body["password"] = password;
            if (!string.IsNullOrEmpty(State.deviceId)) body["deviceId"] = State.deviceId;
            if (!string.IsNullOrEmpty(DeviceMac)) body["deviceMac"] = DeviceMac;
            var json = NewJson().Serialize(body);
            foreach (var endpoint in CloudEndpoints())
            {
                try {
                    using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint + "/api/v2/sync/push?syncKey=" + System.Uri.EscapeDataString(key))) {
                        req.Headers.TryAddWithoutValidation("X-Sync-Key", key);
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        using (var resp = await ApiHttp.SendAsync(req)) { if (resp.IsSuccessStatusCode) return; }
                    }
                } catch { }
            }
        }

        private async System.Threading.Tasks.Task<CloudSyncData> PullCloudBackupKeyAsync(string key, string credKey = "")
        {
            var qps = new List<string>(); if (!string.IsNullOrEmpty(credKey)) qps.Add("credKey=" + System.Uri.EscapeDataString(credKey));
            if (!string.IsNullOrEmpty(State.deviceId)) qps.Add("deviceId=" + System.Uri.EscapeDataString(State.deviceId));
            if (!string.IsNullOrEmpty(DeviceMac)) qps.Add("mac=" + System.Uri.EscapeDataString(DeviceMac));
            var qs = qps.Count > 0 ? "?" + string.Join("&", qps) : "";
            foreach (var endpoint in CloudEndpoints())
            {
                try {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, endpoint + "/api/v2/sync/pull/" + System.Uri.EscapeDataString(key) + qs)) {
                        req.Headers.TryAddWithoutValidation("X-Sync-Key", key);
                        using (var resp = await ApiHttp.SendAsync(req)) {
                            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                            if (!resp.IsSuccessStatusCode) continue;
                            var raw = await resp.Content.ReadAsStringAsync();
                            var jsonRoot = NewJson().DeserializeObject(raw) as System.Collections.Generic.Dictionary<string, object>;
                            object payload = jsonRoot != null && jsonRoot.TryGetValue("data", out var d) ? d : null;
                            if (payload == null && jsonRoot != null && jsonRoot.TryGetValue("payload", out var p)) payload = p;
                            if (payload == null) payload = jsonRoot;
                            if (payload != null) { var json = NewJson().Serialize(payload); return NewJson().Deserialize<CloudSyncData>(json); }
                        }
                    }
                } catch { }
            }
            return null;
        }


        // Admin poll
        public async System.Threading.Tasks.Task RecheckAdminStatusNowAsync()
        {
            await PollInstantAdminStatusAsync();
            await SendHeartbeatTickAsync();
        }

        private async System.Threading.Tasks.Task SendAdminCommandAckAsync(long overrideVersion, long overrideUpdatedAt, long deletedAt, string ackType, string userKey = "")
        {
            var devId = State.deviceId ?? ""; var mac = DeviceMac ?? "";
            if (string.IsNullOrEmpty(devId) && string.IsNullOrEmpty(mac) && string.IsNullOrEmpty(userKey)) return;
            var body = NewJson().Serialize(new Dictionary<string, object> {
                ["deviceId"] = devId, ["deviceMac"] = mac, ["userKey"] = userKey ?? "",
                ["overrideVersion"] = overrideVersion, ["overrideUpdatedAt"] = overrideUpdatedAt,
                ["deletedAt"] = deletedAt, ["ackType"] = ackType ?? "override"
            });
            foreach (var endpoint in CloudEndpoints())
            {
                try { using (var resp = await ApiHttp.PostAsync(endpoint + "/api/v2/users/command-ack", new StringContent(body, Encoding.UTF8, "application/json"))) { if (resp.IsSuccessStatusCode) return; } }
                catch { }
            }
        }

        private async System.Threading.Tasks.Task TryMacBootstrapAsync()
        {
            try
            {
                var devId = State.deviceId ?? ""; var mac = DeviceMac ?? "";
                if (string.IsNullOrEmpty(devId) && string.IsNullOrEmpty(mac)) return;
                int localNonDemo = State.playlists.Count(p => !string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase));
                var qs = "mac=" + System.Uri.EscapeDataString(mac) + "&deviceId=" + System.Uri.EscapeDataString(devId) +
                         "&deviceName=" + System.Uri.EscapeDataString("Windows PC (" + Environment.MachineName + ")") +
                         "&appVersion=" + System.Uri.EscapeDataString(AppVersionName) + "&localCount=" + localNonDemo;
                foreach (var endpoint in CloudEndpoints())
                {
                    try {
                        using (var resp = await ApiHttp.GetAsync(endpoint + "/api/v2/mac/bootstrap?" + qs)) {
                            if (!resp.IsSuccessStatusCode) continue;
                            var raw = await resp.Content.ReadAsStringAsync();
                            var root = NewJson().DeserializeObject(raw) as Dictionary<string, object>;
                            if (root == null) continue;
                            var disabled = root.TryGetValue("isDisabled", out var d) && Convert.ToBoolean(d);
                            var supportUrl = Str(root, "supportUrl");
                            ApplyDisabledState(disabled, supportUrl);
                            ApplyServerLicenseState(root, ActivePlaylist);
                            if (root.TryGetValue("shouldAutoLoad", out var sal) && Convert.ToBoolean(sal) && localNonDemo == 0 && root.TryGetValue("playlists", out var plObj) && plObj is Array pla && pla.Length > 0)
                            {
                                var ts = Long(root, "playlistsUpdatedAt");
                                var ov = Math.Max(Long(root, "overrideVersion"), ts);
                                var dir = new Dictionary<string, object> { ["overrideVersion"] = ov, ["overrideUpdatedAt"] = ts, ["keepProfileBackup"] = true, ["playlists"] = pla };
                                await ApplyAdminOverrideDirectiveAsync(null, dir, ov, ts);
                            }
                            return;
                        }
                    } catch { }
                }
            }
            catch { }
        }
    }
}
