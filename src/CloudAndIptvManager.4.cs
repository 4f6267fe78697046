/*
 * Keeps the device's playlists and licence state in step with a cloud service. Outgoing calls try
 * each address from CloudEndpoints in order and stop at the first one that succeeds. The heartbeat
 * and the fast status poll read the server's reply and route it to several handlers: account
 * deletion wipes the playlists, the disabled flag and the licence fields are stored, and an admin
 * override replaces the playlists. Each handler that changes State saves it and increments
 * StateRevision. The override and deletion handlers also acknowledge back to the server. Two
 * interlocked flags stop the poll and the heartbeat from overlapping with themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolneVo
{
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Posts every non-DEMO playlist with the active one first; explicitEmpty lets the caller
        /// send an empty list, which is otherwise skipped.
        /// </summary>
        private async Task SyncMacPlaylistsToCloudAsync(bool explicitEmpty = false)
        {
            try
            {
                string did = State.deviceId ?? ""; string dmac = DeviceMac ?? "";
                // Without a device id or a MAC the server has nothing to attach the playlists to,
                // so nothing is sent.
                if (string.IsNullOrEmpty(did) && string.IsNullOrEmpty(dmac)) return;
                var active = ActivePlaylist;
                var nonDemo = State.playlists.Where(p => !string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase)).ToList();
                // An empty list is sent only on explicit request, so a device that has no
                // playlists yet does not clear what the cloud holds.
                if (nonDemo.Count == 0 && !explicitEmpty) return;
                var ordered = new List<Dictionary<string, object>>();
                void AddPl(PlaylistEntity pl)
                {
                    // Only M3U keeps its type; every other type, STALKER included, is reported as
                    // "xtream".
                    string tNorm = string.Equals(pl.type, "M3U", StringComparison.OrdinalIgnoreCase) ? "m3u" : "xtream";
                    // The custom fields are added only for keys with the exact uppercase "CUST_"
                    // prefix, so ordinary playlists carry no empty custom fields.
                    bool isCusto = !string.IsNullOrWhiteSpace(pl.customTurboKey) && pl.customTurboKey.StartsWith("CUST_");
                    var dict = new Dictionary<string, object>
                    {
                        ["name"] = pl.name ?? "",
                        ["type"] = tNorm,
                        ["serverCode"] = pl.serverCode ?? "",
                        ["serverUrl"] = pl.serverUrl ?? "",
                        ["username"] = pl.username ?? "",
                        ["password"] = pl.password ?? "",
                        ["m3uUrl"] = pl.m3uUrl ?? "",
                        ["epgUrl"] = pl.epgUrl ?? "",
                        ["macAddress"] = pl.macAddress ?? ""
                    };
                    if (isCusto)
                    {
                        dict["customTurboKey"] = pl.customTurboKey ?? "";
                        dict["customTurboBuiltAt"] = pl.customTurboBuiltAt;
                        dict["customTurboHash"] = pl.customTurboHash ?? "";
                        dict["customTurboDbUrl"] = pl.customTurboDbUrl ?? "";
                        dict["customTurboStorageUrl"] = pl.customTurboStorageUrl ?? "";
                        dict["customTurboMetaUrl"] = pl.customTurboMetaUrl ?? "";
                    }
                    ordered.Add(dict);
                }
                // Puts the active playlist first, then skips its id in the loop. Example: A (id 1)
                // and B (id 2, active) give the order [B, A].
                if (active != null && !string.Equals(active.type, "DEMO", StringComparison.OrdinalIgnoreCase)) AddPl(active);
                foreach (var pl in nonDemo) { if (active == null || pl.id != active.id) AddPl(pl); }
                var body = NewJson().Serialize(new Dictionary<string, object>
                {
                    ["deviceId"] = did, ["deviceMac"] = dmac,
                    ["deviceName"] = "Windows PC (" + Environment.MachineName + ")",
                    ["appVersion"] = AppVersionName,
                    ["explicitEmpty"] = explicitEmpty && ordered.Count == 0,
                    ["playlists"] = ordered
                });
                // Endpoints are tried in order. A failed status or an exception moves on to the
                // next one, and the first success ends the loop.
                string[] eps = CloudEndpoints().ToArray();
                for (int ei = 0; ei < eps.Length; ei++)
                { 
                    try {
                        using (var rp = await ApiHttp.PostAsync(eps[ei] + "/api/v2/mac/playlists/sync", new StringContent(body, Encoding.UTF8, "application/json")))
                        {
                            if (rp.IsSuccessStatusCode) { break; }
                        }
                    } catch {}
                }
            }
            catch { }
        }


        private void ApplyDisabledState(bool isDisabled, string supportUrl)
        {
            string dest = (!string.IsNullOrWhiteSpace(supportUrl) && supportUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) ? supportUrl.Trim() : "https://support.app.example";
            if (State.isAccountDisabled != isDisabled || State.disabledSupportUrl != dest)
            {
                State.isAccountDisabled = isDisabled;
                State.disabledSupportUrl = dest;
                SaveState();
                StateRevision++;
            }
        }

        /// <summary>
        /// Builds the activation link from the escaped device MAC and, for non-DEMO playlists, the
        /// playlist's short link code. Empty parts are dropped, and with both empty the link has no
        /// query string at all.
        /// </summary>
        public string BuildActivateUrl(PlaylistEntity pl)
        {
            string macV = Uri.EscapeDataString(DeviceMac);
            string keyV = (pl != null && !string.Equals(pl.type, "DEMO", StringComparison.OrdinalIgnoreCase)) ? Uri.EscapeDataString(DeriveShortLinkCode(pl)) : "";
            var list = new List<string>();
            if (!string.IsNullOrEmpty(macV)) list.Add("mac=" + macV);
            if (!string.IsNullOrEmpty(keyV)) list.Add("key=" + keyV);
            return "https://app.example/activate" + (list.Count > 0 ? "?" + string.Join("&", list) : "");
        }

        /// <summary>
        /// Decides expiry using the server's expired flag or a computed deadline. Lifetime, free
        /// type and free mode never expire, and neither does a DEMO playlist.
        /// </summary>
        public bool EvaluateEffectiveTrialExpired(PlaylistEntity pl)
        {
            if (pl != null && string.Equals(pl.type, "DEMO", StringComparison.OrdinalIgnoreCase)) return false;
            // A missing licence type counts as "trial".
            string lt = (State.licenseType ?? "trial").Trim().ToLowerInvariant();
            if (lt == "lifetime" || lt == "free" || State.isFreeMode) return false;
            // Takes the later of the local clock and the last server time seen, so setting the PC
            // clock back can't move "now" earlier than a server reply.
            long nowUtcSec = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), State.lastServerTimeSec);
            // With no start and no expiry recorded, the trial starts now and runs 1,209,600
            // seconds (14 days). The activation URL is stored and both persistence paths are
            // written. With a null playlist nothing is started and only the stored flag is
            // returned.
            if (State.trialStartedAt <= 0 && State.licenseExpiresAt <= 0)
            {
                if (pl != null)
                {
                    State.trialStartedAt = nowUtcSec; State.licenseExpiresAt = nowUtcSec + 1209600;
                    State.activateUrl = BuildActivateUrl(pl); SaveState(); SaveLocalLicenseShadowToRegistry();
                }
                return State.isTrialExpired;
            }
            // The deadline is the explicit expiry when one is set; otherwise it is start plus 14
            // days. Example: trialStartedAt 1000 and no expiry give a deadline of 1210600.
            long eff = State.licenseExpiresAt > 0 ? State.licenseExpiresAt : State.trialStartedAt + 1209600;
            return State.isTrialExpired || (eff > 0 && nowUtcSec >= eff);
        }

        /// <summary>
        /// Copies the licence fields from a server reply into State. serverTime is recorded even
        /// when the reply has no licenseType.
        /// </summary>
        private void ApplyServerLicenseState(Dictionary<string, object> root, PlaylistEntity pl)
        {
            if (root == null) return;
            long serverTime = Long(root, "serverTime");
            // The stored server time only moves forward, which keeps the lower bound on "now" used
            // above.
            if (serverTime > State.lastServerTimeSec) State.lastServerTimeSec = serverTime;
            string ltRaw = Str(root, "licenseType").ToLowerInvariant();
            // A reply without a licence type leaves the licence fields untouched.
            if (string.IsNullOrEmpty(ltRaw)) return;
            long tSt = Long(root, "trialStartedAt");
            long lEx = Long(root, "licenseExpiresAt");
            bool culExp = root.TryGetValue("isTrialExpired", out object oE) && Convert.ToBoolean(oE);
            // && binds tighter than ||, so free mode is on when the server flag is true or when
            // the type is "free".
            bool isFM = root.TryGetValue("isFreeMode", out object oF) && Convert.ToBoolean(oF) || (ltRaw == "free");
            string abUrl = Str(root, "activateUrl");
            // A missing activation URL, or one that isn't https, is replaced by a locally built
            // one.
            if (string.IsNullOrEmpty(abUrl) || !abUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) abUrl = BuildActivateUrl(pl);
            // Lifetime and free licences can never count as expired; lifetime also clears the
            // expiry time.
            if (ltRaw == "lifetime" || isFM) { culExp = false; if (ltRaw == "lifetime") lEx = 0; }
            // A trial start of zero or less from the server is ignored both in the comparison and
            // in the assignment, so a reply that omits it keeps the local start.
            if (State.licenseType != ltRaw || (tSt > 0 && State.trialStartedAt != tSt) || State.licenseExpiresAt != lEx || State.isTrialExpired != culExp || State.isFreeMode != isFM || State.activateUrl != abUrl)
            {
                State.licenseType = ltRaw; if (tSt > 0) State.trialStartedAt = tSt; State.licenseExpiresAt = lEx;
                State.isTrialExpired = culExp; State.isFreeMode = isFM; State.activateUrl = abUrl;
                SaveState(); SaveLocalLicenseShadowToRegistry(); StateRevision++;
            }
            else
            {
                // Nothing changed, but a reply with a server time still refreshes the registry
                // shadow, without a state save or a revision bump.
                if (serverTime > 0) SaveLocalLicenseShadowToRegistry(); // checkpoint anti-rollback
            }
        }

        /// <summary>
        /// Handles an admin deletion: removes all non-DEMO playlists, clears the disabled flag,
        /// acknowledges, and starts pairing if no playlist is left.
        /// </summary>
        private async Task WipeAllNonDemoPlaylistsForAdminDeleteAsync(long deletedAt, string oldUserKey)
        {
            // Callers act only when deletedAt is greater than this stored value, so the same
            // deletion is not applied twice.
            if (deletedAt > State.lastAppliedDeletedAt) State.lastAppliedDeletedAt = deletedAt;
            State.playlists.RemoveAll(p => !string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase));
            // The first remaining playlist (a DEMO one, if any) becomes active, or 0 when the list
            // is empty.
            State.activePlaylistId = State.playlists.FirstOrDefault()?.id ?? 0;
            State.isAccountDisabled = false; SaveState();
            StateRevision++;
            // The acknowledgement carries the account key captured before the wipe, since the
            // playlists it was derived from are now gone.
            await SendAdminCommandAckAsync(0, 0, deletedAt, "deleted", oldUserKey);
            if (State.playlists.Count == 0) StartPairingSessionAsync();
        }

        /// <summary>
        /// Applies an admin override in one of two ways. If it has a "playlists" array, all
        /// non-DEMO playlists are replaced. Otherwise the dictionary itself is treated as one
        /// paired playlist payload.
        /// </summary>
        private async Task ApplyAdminOverrideDirectiveAsync(PlaylistEntity activePl, Dictionary<string, object> ovDict, long ovVer, long ovTs)
        {
            if (ovDict == null) return;
            // The backup is kept unless the directive explicitly sets keepProfileBackup to false.
            bool keepBackup = !ovDict.ContainsKey("keepProfileBackup") || Convert.ToBoolean(ovDict["keepProfileBackup"]);
            string oldAcct = activePl != null ? DeriveAccountProfileKey(activePl) : "";
            // The snapshot is taken before any replacement, so the old active playlist's cloud
            // profile can be moved onto the new first playlist.
            var backupSnap = (activePl != null && keepBackup) ? BuildCloudSyncPayload(activePl) : null;
            var multiList = new List<Dictionary<string, object>>();
            // Only array entries that are dictionaries are used; any other entries are skipped.
            if (ovDict.TryGetValue("playlists", out object oPls) && oPls is object[] arrPls)
            {
                foreach (var item in arrPls.OfType<Dictionary<string, object>>()) multiList.Add(item);
            }
            if (multiList.Count > 0)
            {
                var oldNonDemo = State.playlists.Where(p => !string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase)).ToList();
                var demoList = State.playlists.Where(p => string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase)).ToList();
                var newPlaylists = new List<PlaylistEntity>(demoList);
                PlaylistEntity firstNew = null; Dictionary<string, object> firstPreBuilt = null;
                // The millisecond timestamp is the base for ids of playlists that have no old id
                // to reuse.
                long baseId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                for (int i = 0; i < multiList.Count; i++)
                {
                    var p = multiList[i];
                    // Each field is looked up under its camelCase key and then its snake_case
                    // alternative.
                    string name = Str(p, "name", "playlistName"), type = Str(p, "type").ToUpperInvariant(), sc = Str(p, "serverCode", "server_code").ToUpperInvariant();
                    string su = Str(p, "serverUrl", "server_url"), m3u = NormalizeProviderUrl(Str(p, "m3uUrl", "m3u_url"), false), epg = NormalizeProviderUrl(Str(p, "epgUrl", "epg_url"), false);
                    string mac = StalkerPortalClient.NormalizeMac(Str(p, "macAddress", "mac_address"));
                    string user = Str(p, "username"), pass = Str(p, "password");
                    string allowedPfx = "";
                    if (p.TryGetValue("allowedPrefixes", out object oPfx))
                    {
                        if (oPfx is object[] arrPfx)
                            allowedPfx = string.Join("|", arrPfx.Select(x => Convert.ToString(x)?.Trim()).Where(x => !string.IsNullOrEmpty(x)));
                        else
                            allowedPfx = Convert.ToString(oPfx) ?? "";
                    }
                    // An explicit M3U type wins. An entry with no username, no server code and an
                    // M3U URL is also M3U. Otherwise a STALKER type or any MAC makes it STALKER,
                    // and everything else is XTREAM.
                    string effType = type.Contains("M3U") || (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(sc) && !string.IsNullOrEmpty(m3u)) ? "M3U" : (type.Contains("STALKER") || !string.IsNullOrEmpty(mac) ? "STALKER" : "XTREAM");
                    su = effType == "STALKER" ? StalkerPortalClient.NormalizeStalkerPortalUrl(su) : NormalizeProviderUrl(su, true);
                    // A server code overrides the given URL with the first host of that code. The
                    // code list is refreshed once if the code is unknown or has no hosts. If it
                    // still has none, the normalised URL stays.
                    if (!string.IsNullOrEmpty(sc))
                    {
                        if (!ServerCodes.TryGetValue(sc, out ServerCodeEntry ent) || ent.hosts.Count == 0)
                        {
                            await RefreshServerCodesAsync();
                        }
                        if (ServerCodes.TryGetValue(sc, out ent) && ent.hosts.Count > 0)
                        {
                            // Stalker portals get "/c/" appended to the normalised host.
                            su = effType == "STALKER" ? StalkerPortalClient.NormalizeStalkerPortalUrl(ent.hosts[0]) + "/c/" : ent.hosts[0];
                        }
                    }
                    // A Stalker line with no MAC falls back to the device's own MAC.
                    if (effType == "STALKER" && string.IsNullOrWhiteSpace(mac)) mac = DeviceMac;
                    // Ids are reused by position, so the i-th new playlist takes the i-th old
                    // non-DEMO id. Example: old ids [5, 9] and three new entries give 5, 9 and
                    // baseId+3. Only the first entry is marked active.
                    var pl = new PlaylistEntity { id = (i < oldNonDemo.Count) ? oldNonDemo[i].id : (baseId + i + 1), name = string.IsNullOrWhiteSpace(name) ? (!string.IsNullOrEmpty(sc) ? ("ZaldaRex " + sc) : $"ZaldaRex Line {i + 1}") : name.Trim(), type = effType, serverCode = sc, serverUrl = su, m3uUrl = m3u, epgUrl = epg, macAddress = mac, username = user, password = pass, allowedPrefixes = allowedPfx, streamFormat = State.settings.defaultStreamFormat, isActive = (i == 0) };
                    string ctk = Str(p, "customTurboKey", "custom_turbo_key").ToUpperInvariant();
                    Dictionary<string, object> preBuilt = null;
                    // The key is uppercased before the prefix test. The custom data is kept as a
                    // prebuilt payload only for the first entry.
                    if (!string.IsNullOrEmpty(ctk) && ctk.StartsWith("CUST_"))
                    {
                        pl.customTurboKey = ctk; pl.customTurboBuiltAt = Long(p, "customTurboBuiltAt", "custom_turbo_built_at");
                        pl.customTurboHash = Str(p, "customTurboHash", "custom_turbo_hash");
                        preBuilt = new Dictionary<string, object> { ["isCustomized"] = true, ["customKey"] = ctk, ["builtAt"] = pl.customTurboBuiltAt, ["hash"] = pl.customTurboHash, ["dbUrl"] = Str(p, "customTurboDbUrl"), ["storageDbUrl"] = Str(p, "customTurboStorageUrl"), ["metaUrl"] = Str(p, "customTurboMetaUrl") };
                    }
                    newPlaylists.Add(pl); if (i == 0) { firstNew = pl; firstPreBuilt = preBuilt; }
                }
                if (firstNew != null)
                {
                    // DEMO playlists stay at the front of the new list, and the first new playlist
                    // becomes active.
                    State.playlists = newPlaylists; State.activePlaylistId = firstNew.id;
                    // Both override markers only move forward, so an older or repeated override
                    // does not lower them.
                    if (ovVer > State.lastAppliedOverrideVersion) State.lastAppliedOverrideVersion = ovVer;
                    if (ovTs > State.lastAppliedOverrideAt) State.lastAppliedOverrideAt = ovTs;
                    SaveState();
                    // The backup profile is applied after the first save so it attaches to the new
                    // id, then the state is saved again.
                    if (backupSnap != null) { ApplyCloudSyncToOverlay(firstNew.id, backupSnap); SaveState(); }
                    await SendAdminCommandAckAsync(ovVer, ovTs, 0, "override", DeriveAccountProfileKey(firstNew));
                    // The acknowledgement is sent before the background sync, and any failure in
                    // that sync or in the hydrate is swallowed.
                    _ = Task.Run(async () => { try { await SyncPlaylistAsync(firstNew.id, false, firstPreBuilt); HydrateCloudProfileAsync(firstNew, true); } catch { } });
                }
            }
            else
            {
                // In the single-payload path the markers are saved before applying, so a failure
                // while applying does not make the same override look new again.
                if (ovVer > State.lastAppliedOverrideVersion) State.lastAppliedOverrideVersion = ovVer;
                if (ovTs > State.lastAppliedOverrideAt) State.lastAppliedOverrideAt = ovTs;
                SaveState();
                var rp = await AddOrUpdateFromPairedPayloadAsync(activePl?.id ?? 0, ovDict);
                // If nothing was added or updated, the acknowledgement falls back to the account
                // key from before the override.
                string nwAcct = rp != null ? DeriveAccountProfileKey(rp) : oldAcct;
                await SendAdminCommandAckAsync(ovVer, ovTs, 0, "override", nwAcct);
            }
        }

        /// <summary>
        /// Short status check. It handles deletion, the disabled flag, licence fields and pending
        /// link requests, and it triggers a heartbeat when an override is waiting.
        /// </summary>
        private async Task PollInstantAdminStatusAsync()
        {
            // A second call while one is running returns at once. The finally block clears the
            // flag on every exit, including the early returns.
            if (Interlocked.Exchange(ref _fastStatusInFlight, 1) == 1) return;
            try
            {
                var pl = ActivePlaylist;
                string acctKey = (pl != null && pl.type != "DEMO") ? DeriveAccountProfileKey(pl) : "";
                string devId = State.deviceId ?? "";
                if (string.IsNullOrEmpty(acctKey) && string.IsNullOrEmpty(devId)) return;
                // The query sends the applied override markers so the server can report whether
                // this device still has an override to fetch.
                string qs = $"?key={Uri.EscapeDataString(acctKey)}&deviceId={Uri.EscapeDataString(devId)}&mac={Uri.EscapeDataString(DeviceMac)}&ovVer={State.lastAppliedOverrideVersion}&ovAt={State.lastAppliedOverrideAt}";
                string[] eps = CloudEndpoints().ToArray();
                for (int ei = 0; ei < eps.Length; ei++)
                {
                    try
                    {
                        // Each endpoint gets 5.5 seconds before the request is cancelled and the
                        // next one is tried.
                        using (var cts = new CancellationTokenSource(5500))
                        {
                            using (var resp = await ApiHttp.GetAsync(eps[ei] + "/api/v2/users/status-fast" + qs, cts.Token))
                            {
                                if (resp.IsSuccessStatusCode)
                                {
                                    string json = await resp.Content.ReadAsStringAsync();
                                    if (NewJson().DeserializeObject(json) is Dictionary<string, object> dict)
                                    {
                                        string status = Str(dict, "status");
                                        bool isDisabled = dict.TryGetValue("isDisabled", out object oDa) && Convert.ToBoolean(oDa);
                                        string supportUrl = Str(dict, "supportUrl");
                                        if (status == "deleted")
                                        {
                                            long delAt = Long(dict, "deletedAt");
                                            // Only a deletion newer than the last one applied
                                            // wipes the playlists and ends the poll. An older one
                                            // falls through to the disabled and licence handling.
                                            if (delAt > State.lastAppliedDeletedAt) { await WipeAllNonDemoPlaylistsForAdminDeleteAsync(delAt, acctKey); return; }
                                        }
                                        ApplyDisabledState(isDisabled, supportUrl);
                                        ApplyServerLicenseState(dict, pl);
                                        // Live link-request approval — ride the instant poll so a device-linking
                                        // request appears within seconds.
                                        try {
                                            var newLinks = new List<Dictionary<string, object>>();
                                            if (dict.TryGetValue("pendingLinkRequests", out object oLinks) && oLinks is object[] arrLinks)
                                                foreach (var l in arrLinks) if (l is Dictionary<string, object> ld) newLinks.Add(ld);
                                            // The old and new lists are compared as serialised
                                            // JSON, so StateRevision is bumped only when the
                                            // requests really change.
                                            string oldLinkSig = NewJson().Serialize(PendingLinkRequests);
                                            string newLinkSig = NewJson().Serialize(newLinks);
                                            if (oldLinkSig != newLinkSig) { PendingLinkRequests = newLinks; StateRevision++; }
                                        } catch { /* pending-link parse is best-effort */ }
                                        // When an override is queued for this device, fetch it now instead of waiting for the next heartbeat tick.
                                        if (dict.TryGetValue("hasPendingOverride", out object oHpo) && Convert.ToBoolean(oHpo))
                                        {
                                            // Not awaited. If a heartbeat is already running, its
                                            // own flag makes this call return at once.
                                            _ = SendHeartbeatTickAsync();
                                        }
                                        // The first reply that parses as a dictionary ends the
                                        // poll. An unparsable reply moves on to the next endpoint.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _fastStatusInFlight, 0);
            }
        }

        /// <summary>
        /// Full check-in. It posts the active playlist, all device playlists and the applied
        /// markers, then applies deletion, disabled state, licence, override and custom data from
        /// the reply.
        /// </summary>
        private async Task SendHeartbeatTickAsync()
        {
            if (Interlocked.Exchange(ref _heartbeatInFlight, 1) == 1) return;
            try
            {
                var pl = ActivePlaylist;
                string devId = State.deviceId ?? "";
                // Without a real active playlist the tick goes ahead only if there is a device id.
                if (pl == null || pl.type == "DEMO") { if (string.IsNullOrEmpty(devId)) return; }
                var nonDemo = State.playlists.Where(p => !string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase)).ToList();
                var devPayload = new List<Dictionary<string, object>>();
                // The device playlist list puts the active one first and skips its id among the
                // rest, like the cloud sync.
                if (pl != null && pl.type != "DEMO") devPayload.Add(new Dictionary<string, object> { ["name"] = pl.name ?? "", ["type"] = (pl.type ?? "xtream").ToLowerInvariant(), ["serverCode"] = pl.serverCode ?? "", ["serverUrl"] = pl.serverUrl ?? "", ["username"] = pl.username ?? "", ["password"] = pl.password ?? "", ["m3uUrl"] = pl.m3uUrl ?? "", ["epgUrl"] = pl.epgUrl ?? "", ["macAddress"] = pl.macAddress ?? "", ["allowedPrefixes"] = pl.allowedPrefixes ?? "" });
                foreach (var p in nonDemo) if (pl == null || p.id != pl.id) devPayload.Add(new Dictionary<string, object> { ["name"] = p.name ?? "", ["type"] = (p.type ?? "xtream").ToLowerInvariant(), ["serverCode"] = p.serverCode ?? "", ["serverUrl"] = p.serverUrl ?? "", ["username"] = p.username ?? "", ["password"] = p.password ?? "", ["m3uUrl"] = p.m3uUrl ?? "", ["epgUrl"] = p.epgUrl ?? "", ["macAddress"] = p.macAddress ?? "", ["allowedPrefixes"] = p.allowedPrefixes ?? "" });
                bool hasRealPl = (pl != null && pl.type != "DEMO");
                string acctKey = hasRealPl ? DeriveAccountProfileKey(pl) : "";
                var ser = NewJson();
                var body = ser.Serialize(new Dictionary<string, object>
                {
                    ["syncKey"] = acctKey,
                    ["linkKey"] = hasRealPl ? DeriveLinkSyncKey(pl) : "",
                    ["linkCode"] = hasRealPl ? DeriveShortLinkCode(pl) : "",
                    ["username"] = hasRealPl ? (pl.username ?? "") : "",
                    ["password"] = hasRealPl ? (pl.password ?? "") : "",
                    ["playlistName"] = hasRealPl ? (pl.name ?? "") : "",
                    ["playlistType"] = hasRealPl ? (pl.type ?? "xtream").ToLowerInvariant() : "unpaired",
                    ["serverCode"] = hasRealPl ? (pl.serverCode ?? "") : "",
                    ["serverUrl"] = hasRealPl ? (pl.serverUrl ?? "") : "",
                    ["m3uUrl"] = hasRealPl ? (pl.m3uUrl ?? "") : "",
                    ["epgUrl"] = hasRealPl ? (pl.epgUrl ?? "") : "",
                    ["macAddress"] = hasRealPl ? (pl.macAddress ?? "") : "",
                    ["allowedPrefixes"] = hasRealPl ? (pl.allowedPrefixes ?? "") : "",
                    ["deviceName"] = "Windows PC (" + Environment.MachineName + ")",
                    ["deviceId"] = devId,
                    ["deviceMac"] = DeviceMac ?? "",
                    ["devicePlaylists"] = devPayload,
                    ["appVersion"] = AppVersionName,
                    ["lastAppliedOverrideVersion"] = State.lastAppliedOverrideVersion,
                    ["lastAppliedOverrideAt"] = State.lastAppliedOverrideAt,
                    ["lastAppliedDeletedAt"] = State.lastAppliedDeletedAt,
                    ["knownCustomBuiltAt"] = hasRealPl ? pl.customTurboBuiltAt : 0L,
                    ["knownCustomHash"] = hasRealPl ? (pl.customTurboHash ?? "") : ""
                });
                string[] eps = CloudEndpoints().ToArray();
                for (int ei = 0; ei < eps.Length; ei++)
                {
                    try {
                        using (var resp = await ApiHttp.PostAsync(eps[ei] + "/api/v2/users/heartbeat", new StringContent(body, Encoding.UTF8, "application/json")))
                        {
                            if (resp.IsSuccessStatusCode)
                            {
                                string s = await resp.Content.ReadAsStringAsync();
                                var root = NewJson().DeserializeObject(s) as Dictionary<string, object>;
                                if (root != null)
                                {
                                    string status = Str(root, "status");
                                    bool isDisabled = root.TryGetValue("isDisabled", out object oDa) && Convert.ToBoolean(oDa);
                                    string supportUrl = Str(root, "supportUrl");
                                    // A deleted status ends the tick even when the deletion isn't
                                    // newer, so license, override and custom handling are skipped
                                    // for that reply.
                                    if (status == "deleted") { long delAt = Long(root, "deletedAt"); if (delAt > State.lastAppliedDeletedAt) await WipeAllNonDemoPlaylistsForAdminDeleteAsync(delAt, acctKey); return; }
                                    ApplyDisabledState(isDisabled, supportUrl);
                                    ApplyServerLicenseState(root, pl);
                                    // The override's own version is used first and the root
                                    // version second. Newness is judged by version when it is
                                    // positive, otherwise by timestamp. Example: stored version 3
                                    // with ovVer 4 applies; ovVer 3 only re-acknowledges, without
                                    // waiting for that call.
                                    if (status == "override" && root.TryGetValue("override", out object oOv) && oOv is Dictionary<string, object> ovDict) { long ovVer = Long(ovDict, "overrideVersion"); if (ovVer <= 0) ovVer = Long(root, "overrideVersion"); long ovTs = Long(ovDict, "overrideUpdatedAt"); if (ovVer > 0 ? ovVer > State.lastAppliedOverrideVersion : ovTs > State.lastAppliedOverrideAt) { await ApplyAdminOverrideDirectiveAsync(pl, ovDict, ovVer, ovTs); return; } SendAdminCommandAckAsync(ovVer, ovTs, 0, "override", acctKey); return; }
                                    // Custom data is applied without waiting for it to finish, and
                                    // only for a real active playlist.
                                    if (hasRealPl && root.TryGetValue("customTurbo", out object oCt) && oCt is Dictionary<string, object> ctDict) ApplyServerCustomTurboDictAsync(pl.id, ctDict);
                                    // A profile hydrate starts only when at least 90 seconds have
                                    // passed since _lastCloudHydrateUtcSec.
                                    if (hasRealPl) { long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); if (nowSec - _lastCloudHydrateUtcSec >= 90) HydrateCloudProfileAsync(pl, false); }
                                    return;
                                }
                            }
                        }
                    } catch {}
                }
            }
            finally
            {
                // Clears the flag so the next tick, or one triggered by the fast poll, can run.
                Interlocked.Exchange(ref _heartbeatInFlight, 0);
            }
        }
    }
}
