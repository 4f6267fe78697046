/*
 * Builds the player's central service object: it picks a data folder, creates two HTTP clients and
 * the SQLite manager, loads the JSON profile, settles a stable device ID, and hooks
 * network-availability changes. InitializeAsync then does startup work on a pool thread. A
 * hand-built UDP DNS query fills the host record, server codes and MAC bootstrap follow, and then
 * either pairing starts or the active playlist is opened or synced, before two timers begin
 * polling. State is shared across threads: SaveState and GetOverlay both take _saveLock, and a
 * registry licence shadow is merged into State at startup.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SolneVo
{
    /// <summary>Manual network path: DNS PTR → resolve turbo → pair/verify/sync → profile → heartbeat.</summary>
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Used as the User-Agent header on both HTTP clients and also as the name of the data
        /// folder under local app data, so changing it changes where the profile is read from.
        /// </summary>
        public const string DefaultIptvUserAgent = "ZaldaRex";
        public const string AppVersionName = "2.5.8";
        public const int AppVersionCode = 74;

        /// <summary>
        /// Assigned once in the constructor; the profile JSON, its temp and quarantine copies, and
        /// the SQLite manager are all rooted here.
        /// </summary>
        public readonly string AppDataRoot;
        public PersistentProfileState State { get; private set; }
        public readonly ResolvedCloudHosts Hosts = new ResolvedCloudHosts();
        /// <summary>
        /// Keys compare ignoring case, so two codes that differ only in letter case share one
        /// entry.
        /// </summary>
        public readonly ConcurrentDictionary<string, ServerCodeEntry> ServerCodes =
            new ConcurrentDictionary<string, ServerCodeEntry>(StringComparer.OrdinalIgnoreCase);
        public PairingStateDto ActivePairing { get; private set; } = new PairingStateDto();
        public string SyncMessage { get; private set; } = "";
        public string PinStatusMessage { get; private set; } = "";
        /// <summary>
        /// Starts at 1 and moves up either after a successful SaveState or through BumpRevision, so
        /// it counts changes rather than saves.
        /// </summary>
        public long StateRevision { get; private set; } = 1;
        public bool IsSyncing { get; private set; }

        /// <summary>Remote link requests (OTP cloud): managed from Settings panel instead of auto popup.</summary>
        public List<Dictionary<string, object?>> PendingLinkRequests { get; private set; } = new List<Dictionary<string, object?>>();

        public readonly HttpClient ApiHttp;
        public readonly HttpClient BulkHttp;
        public readonly WinSqliteTurboManager Sqlite;
        public readonly StalkerPortalClient Stalker = new StalkerPortalClient();

        /// <summary>
        /// Shared by SaveState, which holds it while serializing and replacing the file, and by
        /// GetOverlay, which holds it while creating or normalizing an overlay, so the two never
        /// interleave.
        /// </summary>
        private readonly object _saveLock = new object();
        private readonly HashSet<string> _ackedPairCmds = new HashSet<string>(StringComparer.Ordinal);
        private CancellationTokenSource? _pairingCts;
        private System.Threading.CancellationTokenSource? _backupDebounceCts;
        private readonly object _backupDebounceLock = new object();
        /// <summary>
        /// Read by the network-available handler on a pool thread; volatile so that thread sees the
        /// latest value. When the flag is true, a reconnect also pushes the active profile backup.
        /// </summary>
        private volatile bool _hasPendingCloudBackup;

        /// <summary>Cache for cloud EPG lookups.</summary>
        private readonly ConcurrentDictionary<string, (long Bucket, List<EpgProgramEntity> Items)> _cloudEpgCache =
            new ConcurrentDictionary<string, (long, List<EpgProgramEntity>)>(StringComparer.OrdinalIgnoreCase);

        private long _lastCloudHydrateUtcSec;
        /// <summary>
        /// Backing counter for StateRevision, changed through Interlocked; it starts at the same
        /// value, 1.
        /// </summary>
        private long _revBacking = 1;
        private Timer? _heartbeatTimer;
        private Timer? _fastStatusTimer;
        private int _heartbeatInFlight;
        /// <summary>Non-zero while a fast status call is outstanding.</summary>
        private int _fastStatusInFlight;
        /// <summary>
        /// Held as a whole list reference; volatile makes a reference written on a pool thread
        /// visible to readers on other threads.
        /// </summary>
        private volatile List<OfflineActorRecord>? _offlineActors;
        private int _offlineActorsLoading; // 0 = nobody, 1 = loading in progress

        /// <summary>
        /// Order matters here. AppDataRoot must exist before the SQLite manager and the profile
        /// load use it, and State must be loaded before EnsureStableDeviceId compares and saves the
        /// device ID.
        /// </summary>
        public CloudAndIptvManager()
        {
            // These are process-wide ServicePointManager settings, so they affect every connection
            // in the process and not just the two clients below.
            ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            var roamingFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultIptvUserAgent);
            var legacyFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TvMates");
            // The legacy folder is chosen only when the new folder does not exist yet and the
            // legacy one does. Once the new folder exists it wins, even if the legacy folder still
            // holds data. On a fresh install neither exists, so the new folder is chosen and
            // created.
            AppDataRoot = (!Directory.Exists(roamingFolder) && Directory.Exists(legacyFolder))
                ? legacyFolder
                : roamingFolder;
            Directory.CreateDirectory(AppDataRoot);

            // API client for short calls: it decompresses gzip and deflate responses and times out
            // after 12 s.
            var apiHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
                MaxConnectionsPerServer = 32
            };
            ApiHttp = new HttpClient(apiHandler) { Timeout = TimeSpan.FromSeconds(12) };
            ApiHttp.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DefaultIptvUserAgent);

            // No automatic decompression on the bulk client.
            var bulkHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = true,
                MaxConnectionsPerServer = 32
            };
            BulkHttp = new HttpClient(bulkHandler) { Timeout = TimeSpan.FromSeconds(60) };
            BulkHttp.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DefaultIptvUserAgent);
            Sqlite = new WinSqliteTurboManager(AppDataRoot, BulkHttp);
            // LoadPersistentState returns a fresh empty profile for a missing or unreadable file,
            // so State is never null after this line.
            State = LoadPersistentState();
            // May rewrite deviceId and save, then merges the registry licence shadow, so both
            // happen before any network call.
            EnsureStableDeviceId();
            // Pre-warm the offline actor index off the UI thread.
            _ = Task.Run(EnsureOfflineActorsLoadedAsync);

            // Independent reconnect fast path: the moment Windows reports the network is available again,
            // give the link a beat to settle, then immediately recheck admin status and flush any pending
            // cloud backup without waiting for the 7s fast timer or the 30s heartbeat.
            try
            {
                NetworkChange.NetworkAvailabilityChanged += (_, e) =>
                {
                    if (e == null || !e.IsAvailable) return;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(1200);
                        await RecheckAdminStatusNowAsync();
                        // The backup push runs only after the recheck finishes. If the recheck
                        // throws, this task faults and the push is skipped for this event.
                        if (_hasPendingCloudBackup)
                            await PushActiveProfileBackupAsync();
                    });
                };
            }
            catch
            {
                // Non-fatal: if the OS notification can't be hooked, the 7s + 30s timers still cover reconnects.
            }
        }

        /// <summary>
        /// Prefers an ID derived from the MachineGuid value under the local-machine cryptography
        /// key, which stays the same across reinstalls and profile deletion. Without that value it
        /// keeps an existing ID of 8 or more characters, or else generates a random one.
        /// </summary>
        private void EnsureStableDeviceId()
        {
            var machineGuid = "";
            try
            {
                using var cryptKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = Convert.ToString(cryptKey?.GetValue("MachineGuid"))?.Trim() ?? "";
            }
            catch
            {
                // Non-fatal: fall back to the randomly generated ID in State
            }

            if (!string.IsNullOrEmpty(machineGuid))
            {
                // The ID is "DEV-WIN-" followed by the first 14 characters of Sha256Hex over the
                // prefixed MachineGuid, which gives a 22-character ID for any MachineGuid.
                var stableId = "DEV-WIN-" + Sha256Hex("zaldarex_win_" + machineGuid).Substring(0, 14);
                // Saves only when the derived ID differs, so a normal start writes nothing here. A
                // random ID left by an earlier run without the registry value gets replaced.
                if (!string.Equals(State.deviceId, stableId, StringComparison.Ordinal))
                {
                    State.deviceId = stableId;
                    SaveState();
                }
            }
            else if (string.IsNullOrWhiteSpace(State.deviceId) || State.deviceId.Length < 8)
            {
                // The random fallback takes 14 characters of a dashless GUID, giving the same
                // 22-character shape as the derived ID. It replaces only a blank ID or one shorter
                // than 8 characters.
                State.deviceId = "DEV-WIN-" + Guid.NewGuid().ToString("N").Substring(0, 14);
                SaveState();
            }

            // Runs on every path once the ID is settled, so the registry shadow is merged even
            // when nothing above changed.
            LoadLocalLicenseShadowFromRegistry();
        }

        /// <summary>
        /// Device MAC shown to the user. Deterministic from the stable device ID so it survives
        /// reinstalls on the same machine.
        /// </summary>
        public string DeviceMac => DeriveDeviceMac(State?.deviceId);

        /// <summary>
        /// Deterministic MAC derived from the device ID (tvm_mac|DEVICE-ID).
        /// </summary>
        public static string DeriveDeviceMac(string? deviceId)
        {
            // Trimming and upper-casing before hashing make " dev-win-abc " and "DEV-WIN-ABC"
            // produce the same MAC. A blank or null ID returns an empty string.
            string stableKey = (deviceId ?? "").Trim().ToUpperInvariant();
            if (stableKey.Length == 0) return "";
            string hex = Sha256Hex("tvm_mac|" + stableKey).ToUpperInvariant();
            // The first three octets are fixed and the last three are the first six characters of
            // the upper-cased hash. For example, a hash starting "A1B2C3" yields
            // 00:1A:79:A1:B2:C3.
            return "00:1A:79:" + hex.Substring(0, 2) + ":" + hex.Substring(2, 2) + ":" + hex.Substring(4, 2);
        }

        /// <summary>Survives profile_v2.json deletion: trial countdown + cached entitlement per device in HKCU.</summary>
        private void LoadLocalLicenseShadowFromRegistry()
        {
            try
            {
                // Opened read-only. A missing key means no shadow exists yet, and State is left
                // untouched.
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\ZaldaRex\Licensing");
                if (key == null)
                    return;

                // An absent registry value becomes "0", which the checks below treat as not set.
                var shadowType = (Convert.ToString(key.GetValue("LicenseType"))?.Trim().ToLowerInvariant()) ?? "";
                var shadowTrialStart = LongStr(Convert.ToString(key.GetValue("TrialStartedAt")) ?? "0");
                var shadowExpiresAt = LongStr(Convert.ToString(key.GetValue("LicenseExpiresAt")) ?? "0");
                var shadowServerTime = LongStr(Convert.ToString(key.GetValue("LastServerTimeSec")) ?? "0");
                var changed = false;

                if (shadowTrialStart > 0)
                {
                    // The trial start only moves earlier. With a profile value of 2000, a shadow
                    // of 1000 replaces it, while a shadow of 3000 is ignored; a profile value of 0
                    // takes the shadow. Deleting the profile therefore cannot move the trial start
                    // later while the shadow exists.
                    if (State.trialStartedAt <= 0 || shadowTrialStart < State.trialStartedAt)
                    {
                        State.trialStartedAt = shadowTrialStart;
                        changed = true;
                    }
                }

                // Keeps the larger of the two server times, so this merge never moves the stored
                // time backwards.
                if (shadowServerTime > State.lastServerTimeSec)
                {
                    State.lastServerTimeSec = shadowServerTime;
                    changed = true;
                }

                // A lifetime shadow overrides any profile type and clears the expiry and the
                // trial-expired flag. No other shadow type ever changes licenseType here.
                if (shadowType == "lifetime" && State.licenseType != "lifetime")
                {
                    State.licenseType = "lifetime";
                    State.licenseExpiresAt = 0;
                    State.isTrialExpired = false;
                    changed = true;
                }
                else if (shadowExpiresAt > 0 && State.licenseExpiresAt <= 0 && State.licenseType != "lifetime")
                {
                    State.licenseExpiresAt = shadowExpiresAt;
                    changed = true;
                }

                // A single save covers all the merges above.
                if (changed)
                    SaveState();
            }
            catch
            {
                // Non-fatal: gate still evaluates profile fields when HKCU is unavailable
            }
        }

        /// <summary>
        /// The counterpart of the loader: it writes the ID, MAC, type and times to the current-user
        /// hive, and CreateSubKey makes the key on first use. Trial start and server time are
        /// written only when positive, so a zero never overwrites a stored value. The expiry is
        /// always written, even when it is 0, and a null type is stored as "trial".
        /// </summary>
        private void SaveLocalLicenseShadowToRegistry()
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\ZaldaRex\Licensing");
                if (key == null)
                    return;
                key.SetValue("DeviceId", State.deviceId ?? "");
                key.SetValue("DeviceMac", DeviceMac);
                key.SetValue("LicenseType", State.licenseType ?? "trial");
                if (State.trialStartedAt > 0)
                    key.SetValue("TrialStartedAt", State.trialStartedAt.ToString(CultureInfo.InvariantCulture));
                key.SetValue("LicenseExpiresAt", State.licenseExpiresAt.ToString(CultureInfo.InvariantCulture));
                if (State.lastServerTimeSec > 0)
                    key.SetValue("LastServerTimeSec", State.lastServerTimeSec.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                // Non-fatal
            }
        }

        public void BumpRevision() => Interlocked.Increment(ref UnsafeRevisionRef());

        private ref long UnsafeRevisionRef()
        {
            StateRevision = Interlocked.Increment(ref _revBacking);
            return ref _revBacking;
        }

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue because the serializer's default cap is far
        /// smaller and could reject a large profile.
        /// </summary>
        private static JavaScriptSerializer NewJson() =>
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

        /// <summary>
        /// Falls back to the first playlist when activePlaylistId matches none. It is null only
        /// when the list is empty, which InitializeAsync treats as a cue to start pairing.
        /// </summary>
        public PlaylistEntity? ActivePlaylist =>
            State.playlists.FirstOrDefault(p => p.id == State.activePlaylistId)
            ?? State.playlists.FirstOrDefault();

        /// <summary>
        /// Creates and stores an overlay when it is missing or null, so callers can always modify
        /// the result. The three favourite sets are rebuilt with a case-insensitive comparer on
        /// every call, so "ABC" and "abc" collapse into one entry. Because each call assigns new
        /// set objects, a set reference kept from an earlier call no longer points at the stored
        /// set.
        /// </summary>
        public PlaylistUserOverlay GetOverlay(long playlistId)
        {
            var key = playlistId.ToString(CultureInfo.InvariantCulture);
            lock (_saveLock)
            {
                if (!State.overlays.TryGetValue(key, out var ov) || ov == null)
                {
                    ov = new PlaylistUserOverlay();
                    State.overlays[key] = ov;
                }
                ov.favChannels = ov.favChannels != null
                    ? new HashSet<string>(ov.favChannels, StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ov.favMovies = ov.favMovies != null
                    ? new HashSet<string>(ov.favMovies, StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ov.favSeries = ov.favSeries != null
                    ? new HashSet<string>(ov.favSeries, StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // These collections are created only when null, so existing contents and comparers
                // are kept.
                ov.recentChannels ??= new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                ov.movieWatches ??= new Dictionary<string, CloudMovieProgress>(StringComparer.OrdinalIgnoreCase);
                ov.episodeWatches ??= new List<EpisodeWatchEntity>();
                ov.mediaControls ??= new List<UserMediaControlEntity>();
                ov.enrichedMovies ??= new Dictionary<string, VodMovieEntity>(StringComparer.OrdinalIgnoreCase);
                ov.enrichedSeries ??= new Dictionary<string, SeriesEntity>(StringComparer.OrdinalIgnoreCase);
                ov.removedFavChannels ??= new List<string>();
                ov.removedFavMovies ??= new List<string>();
                ov.removedFavSeries ??= new List<string>();
                ov.removedMovieWatches ??= new List<string>();
                ov.removedSeriesWatches ??= new List<string>();
                return ov;
            }
        }

        /// <summary>Key names of a PlaylistUserOverlay's sets, pulled out of the raw JSON before deserialization.</summary>
        private static readonly string[] OverlaySetKeys =
        {
            "favChannels", "favMovies", "favSeries",
            "removedFavChannels", "removedFavMovies", "removedFavSeries",
            "removedMovieWatches", "removedSeriesWatches"
        };

        /// <summary>
        /// Reads profile_v2.json in two passes. A loose parse first lifts the set arrays out of
        /// each overlay, and then a typed deserialize reads the rewritten JSON. Any failure ends up
        /// returning an empty profile.
        /// </summary>
        private PersistentProfileState LoadPersistentState()
        {
            var path = Path.Combine(AppDataRoot, "profile_v2.json");
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path, Encoding.UTF8);
                    var ser = NewJson();

                    // Overlays can hold many titles each, so pull the sets out at the node level
                    // and build each set in one HashSet<string> op.
                    var preload = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
                    // Runs only when the file's top level is a JSON object; otherwise the original
                    // text goes straight to the typed deserialize.
                    if (ser.DeserializeObject(json) is Dictionary<string, object?> root)
                    {
                        if (root.TryGetValue("overlays", out var ovRaw) &&
                            ovRaw is Dictionary<string, object?> overlaysRaw)
                        {
                            foreach (var kv in overlaysRaw)
                            {
                                if (kv.Value is not Dictionary<string, object?> ovNode) continue;
                                var sets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                                foreach (var key in OverlaySetKeys)
                                {
                                    if (!ovNode.TryGetValue(key, out var v)) continue;
                                    // An array, any other enumerable, or a non-list value all
                                    // become an object array, with a non-list becoming empty. For
                                    // example, [123,"x",null,""] becomes ["123","x"] after string
                                    // conversion and dropping empty entries.
                                    var arr = v as object?[] ?? (v as IEnumerable)?.Cast<object?>().ToArray() ?? Array.Empty<object?>();
                                    sets[key] = arr.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))
                                        .Where(x => !string.IsNullOrEmpty(x)).ToList()!;
                                    // Removing the key means the typed deserializer never sees
                                    // that set, so it stays at its default until it is restored
                                    // below.
                                    ovNode.Remove(key);
                                }
                                preload[kv.Key] = sets;
                            }
                        }
                        // The trimmed tree is serialized again, and the typed deserialize below
                        // reads this text instead of the original file contents.
                        json = ser.Serialize(root);
                    }

                    var state = ser.Deserialize<PersistentProfileState>(json);
                    if (state != null)
                    {
                        state.settings ??= new PlayerSettings();
                        // One-time home-layout migration: newer sections join the hidden defaults
                        // so an upgrade doesn't dump them onto an existing user's Home screen.
                        if (state.settings.homeLayoutVersion < 2)
                        {
                            // Assigns the full list, replacing whatever value was loaded. Writing
                            // version 2 stops this branch from running again on later loads.
                            state.settings.hiddenHomeSections =
                                "quickhub,radio,news,downloads,pinned,imdb,foryouMovies,foryouSeries,"
                                + "favMovies,favSeries,recentMovies,featuredSeries";
                            state.settings.homeLayoutVersion = 2;
                        }
                        // Null collections are replaced with empty ones so callers can iterate
                        // without null checks.
                        state.playlists ??= new List<PlaylistEntity>();
                        state.overlays ??= new Dictionary<string, PlaylistUserOverlay>();
                        state.multiViewSlots ??= new List<MultiViewSlotRef>();
                        // Restores the favourite sets with case-insensitive comparers. An overlay
                        // key that is absent or null after deserialization is skipped.
                        foreach (var ov in preload)
                        {
                            if (!state.overlays.TryGetValue(ov.Key, out var o) || o == null) continue;
                            if (ov.Value.TryGetValue("favChannels", out var fc)) o.favChannels = new HashSet<string>(fc, StringComparer.OrdinalIgnoreCase);
                            if (ov.Value.TryGetValue("favMovies", out var fm)) o.favMovies = new HashSet<string>(fm, StringComparer.OrdinalIgnoreCase);
                            if (ov.Value.TryGetValue("favSeries", out var fs)) o.favSeries = new HashSet<string>(fs, StringComparer.OrdinalIgnoreCase);
                        }
                        return state;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Quarantine the unreadable file so the first SaveState() doesn't overwrite
                    // it with an empty profile - the user keeps the original for recovery.
                    var corruptCopy = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    if (File.Exists(path) && !File.Exists(corruptCopy))
                        File.Copy(path, corruptCopy);
                }
                catch { }
                Console.Error.WriteLine("[ZaldaRex] profile load failed: " + ex.Message);
            }
            // Reached for a missing file, a null deserialize result, or any exception.
            return new PersistentProfileState();
        }

        /// <summary>
        /// Writes to a .tmp file first and replaces the profile only after that write succeeds, so
        /// a failed write leaves the previous profile in place.
        /// </summary>
        public void SaveState()
        {
            lock (_saveLock)
            {
                try
                {
                    var path = Path.Combine(AppDataRoot, "profile_v2.json");
                    var tmpPath = path + ".tmp";
                    File.WriteAllText(tmpPath, NewJson().Serialize(State), Encoding.UTF8);
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmpPath, path);
                    // The revision advances only after the move succeeds. On any exception the
                    // method returns silently and the revision stays where it was.
                    StateRevision++;
                }
                catch
                {
                    // ignore; next write covers the change
                }
            }
        }

        /// <summary>
        /// Returns almost at once. The work runs on a pool thread and its exceptions are not seen
        /// by the caller. Inside, the steps run in sequence: host lookup, server codes, MAC
        /// bootstrap, then the playlist work and the timers.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Run slow network startup off the UI thread so the window always paints first.
            _ = Task.Run(async () =>
            {
                await ResolvePtrBootstrapAsync();
                await RefreshServerCodesAsync();
                await TryMacBootstrapAsync();

                var pl = ActivePlaylist;
                if (pl == null)
                {
                    await StartPairingSessionAsync();
                }
                else
                {
                    // Pins activePlaylistId to the chosen playlist, which may be the first
                    // playlist picked as a fallback by ActivePlaylist.
                    State.activePlaylistId = pl.id;
                    // When GetOpened yields null, a sync is started without waiting for it.
                    // Otherwise the three totals are copied onto the playlist in the order
                    // channels, VOD, series, then saved, followed by a refresh chosen by playlist
                    // type.
                    if (Sqlite.GetOpened(pl) == null)
                    {
                        _ = SyncPlaylistAsync(pl.id, false, null);
                    }
                    else
                    {
                        var counts = Sqlite.GetTotalCounts(pl);
                        pl.channelCount = counts.Item1;
                        pl.vodCount = counts.Item2;
                        pl.seriesCount = counts.Item3;
                        SaveState();
                        if (pl.type == "STALKER")
                        {
                            _ = RefreshStalkerAccountStatusAsync(pl);
                        }
                        else
                        {
                            _ = SyncUserCustomTurboProfileAsync(pl.id, false);
                        }
                    }
                    // Runs for every playlist branch, with force set, and is not awaited.
                    _ = HydrateCloudProfileAsync(pl, true);
                }

                // The fast timer first fires after 400 ms and then every 7 s; the heartbeat first
                // fires after 1.5 s and then every 30 s. Each tick starts a new task without
                // waiting for the previous tick's task.
                _fastStatusTimer = new Timer(
                    _ => _ = Task.Run(async () => { try { await PollInstantAdminStatusAsync(); } catch { /* timer callback must not crash */ } }),
                    null,
                    TimeSpan.FromMilliseconds(400),
                    TimeSpan.FromSeconds(7));
                _heartbeatTimer = new Timer(
                    _ => _ = Task.Run(async () => { try { await SendHeartbeatTickAsync(); } catch { /* timer callback must not crash */ } }),
                    null,
                    TimeSpan.FromSeconds(1.5),
                    TimeSpan.FromSeconds(30));
            });
            // Only keeps the method asynchronous for callers; all the real work sits in the task
            // above.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds an ordered, de-duplicated list: the resolved API base first, then two fixed
        /// hosts, then the fallback host. Entries are normalized before comparing, so spellings
        /// that normalize to the same base appear once, and empty results are dropped. If
        /// ApiBaseUrl is null, the list simply starts with the fixed hosts.
        /// </summary>
        public List<string> CloudEndpoints()
        {
            var list = new List<string>();
            void add(string? u)
            {
                var n = ApiUrlHelpers.NormalizeApiBase(u);
                if (!string.IsNullOrEmpty(n) && !list.Contains(n)) list.Add(n);
            }
            add(Hosts.ApiBaseUrl);
            // Explicit stable hosts next.
            add("https://api.mediacloud.example");
            add("https://mediacloud.example");
            if (!string.IsNullOrEmpty(Hosts.fallbackHost))
                add("https://" + Hosts.fallbackHost);
            return list;
        }

        /// <summary>
        /// Tries the resolvers in order and stops at the first one that returns any answer. Each
        /// attempt waits up to the 1100 ms timeouts, so several failing resolvers add seconds to
        /// startup. Each parsed record is tagged with the resolver that returned it.
        /// </summary>
        private async Task ResolvePtrBootstrapAsync()
        {
            string[] dnsServers = { "1.1.1.1", "8.8.8.8", "9.9.9.9", "208.67.222.222" };
            foreach (var ip in dnsServers)
            {
                var results = await Task.Run(() => QueryUdpPtr(ip, "118.113.0.203.in-addr.arpa", 1100));
                if (results.Count > 0)
                {
                    foreach (var r in results)
                        ParsePtrRecord(r, "udp:" + ip);
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the query by hand: a random two-byte ID, fixed header bytes, each dot-separated
        /// label as a length byte followed by its ASCII text, a zero terminator, and fixed trailing
        /// bytes. It sends one packet and reads one reply. A timeout or any socket error returns an
        /// empty list.
        /// </summary>
        private static List<string> QueryUdpPtr(string dnsIp, string domain, int timeoutMs)
        {
            var outList = new List<string>();
            try
            {
                using var udp = new UdpClient();
                udp.Client.SendTimeout = timeoutMs;
                udp.Client.ReceiveTimeout = timeoutMs;
                using var ms = new MemoryStream();
                // The ID is written high byte first, so 4660 produces the bytes 0x12 then 0x34.
                int id = new Random().Next(1, 65000);
                ms.WriteByte((byte)((id >> 8) & 0xff));
                ms.WriteByte((byte)(id & 0xff));
                ms.Write(new byte[] { 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, 0, 10);
                foreach (var label in domain.Split('.'))
                {
                    var bytes = Encoding.ASCII.GetBytes(label);
                    ms.WriteByte((byte)bytes.Length);
                    ms.Write(bytes, 0, bytes.Length);
                }
                ms.WriteByte(0);
                ms.Write(new byte[] { 0x00, 0x0c, 0x00, 0x01 }, 0, 4);
                var pkt = ms.ToArray();
                udp.Send(pkt, pkt.Length, new IPEndPoint(IPAddress.Parse(dnsIp), 53));
                var from = new IPEndPoint(IPAddress.Any, 0);
                var resp = udp.Receive(ref from);
                ParseDnsPacket(resp, outList);
            }
            catch
            {
                // ignore
            }
            return outList;
        }

        /// <summary>
        /// Reads the question and answer counts from bytes 4–7 as big-endian values, skips the
        /// 12-byte header, and skips each question as a name plus 4 bytes. It then walks the
        /// answers as a name, a 10-byte fixed part with the type at offset 0 and the data length at
        /// offset 8, and then the data. It stops early whenever a length would run past the buffer.
        /// </summary>
        private static void ParseDnsPacket(byte[] buf, List<string> outPtrs)
        {
            if (buf == null || buf.Length < 12) return;
            int qdCount = ((buf[4] & 0xff) << 8) | (buf[5] & 0xff);
            int anCount = ((buf[6] & 0xff) << 8) | (buf[7] & 0xff);
            int pos = 12;
            for (int i = 0; i < qdCount && pos < buf.Length; i++)
                pos = SkipDnsName(buf, pos) + 4;
            for (int i = 0; i < anCount && pos + 10 <= buf.Length; i++)
            {
                pos = SkipDnsName(buf, pos);
                if (pos + 10 > buf.Length) break;
                int type = ((buf[pos] & 0xff) << 8) | (buf[pos + 1] & 0xff);
                int rdLen = ((buf[pos + 8] & 0xff) << 8) | (buf[pos + 9] & 0xff);
                pos += 10;
                if (pos + rdLen > buf.Length) break;
                // Only answers of type 12 are read as names, and every other answer is skipped
                // using rdLen. A trailing dot is trimmed from each result.
                if (type == 12)
                {
                    // The whole buffer is passed in because a name can point back to an earlier
                    // offset.
                    var ptr = ReadDnsName(buf, pos, 0);
                    if (!string.IsNullOrEmpty(ptr)) outPtrs.Add(ptr.TrimEnd('.'));
                }
                pos += rdLen;
            }
        }

        /// <summary>
        /// Returns the position just after a name. That is one byte past a zero length, or two
        /// bytes past a length byte with both top bits set, because such a pointer ends the name.
        /// For example, bytes 3,'a','b','c',0 starting at 12 return 17. If the buffer runs out, the
        /// result is at or past the end, and the callers' bounds checks catch it.
        /// </summary>
        private static int SkipDnsName(byte[] b, int p)
        {
            while (p < b.Length)
            {
                int len = b[p] & 0xff;
                if (len == 0) return p + 1;
                if ((len & 0xC0) == 0xC0) return p + 2;
                p += 1 + len;
            }
            return p;
        }

        /// <summary>
        /// Joins labels with dots. On a pointer it recurses to the 14-bit offset, appends that
        /// name, and stops. The depth limit stops pointer loops: a pointer to itself gives up after
        /// depth 8, and that level contributes nothing.
        /// </summary>
        private static string ReadDnsName(byte[] b, int p, int depth)
        {
            if (depth > 8 || p >= b.Length) return "";
            var sb = new StringBuilder();
            while (p < b.Length)
            {
                int len = b[p] & 0xff;
                if (len == 0) break;
                if ((len & 0xC0) == 0xC0)
                {
                    if (p + 1 >= b.Length) break;
                    // The low six bits of the first byte and the whole second byte form the
                    // offset, so 0xC0 0x0C points to offset 12.
                    int ptr = ((len & 0x3F) << 8) | (b[p + 1] & 0xff);
                    var rest = ReadDnsName(b, ptr, depth + 1);
                    if (rest.Length > 0)
                    {
                        if (sb.Length > 0) sb.Append('.');
                        sb.Append(rest);
                    }
                    break;
                }
                p++;
                // A truncated label ends the name with whatever was read so far.
                if (p + len > b.Length) break;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(b, p, len));
                p += len;
            }
            return sb.ToString();
        }
    
        /// <summary>The first of the keys whose value is present and not empty, as invariant text; "" when none is.</summary>
        public static string Str(Dictionary<string, object> d, params string[] keys)
        {
            if (d == null) return "";
            foreach (var k in keys)
                if (d.TryGetValue(k, out var v) && v != null)
                {
                    var t = Convert.ToString(v, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(t)) return t;
                }
            return "";
        }

        public static int Int(string s, int fallback) =>
            int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

        public static long LongStr(string s) =>
            long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
            : double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (long)f : 0;

        public static long Long(Dictionary<string, object> d, params string[] keys) => LongStr(Str(d, keys));

        public static double Double(string s) =>
            double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;

        public static string Sha256Hex(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")).Select(b => b.ToString("x2")));
        }
        private static readonly Regex TmdbImgHostRegex = new Regex(@"^https?://image\.tmdb\.org/t/p/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PrivateHostRegex = new Regex(@"^(localhost|127(\.\d+){3}|10(\.\d+){3}|192\.168(\.\d+){2}|172\.(1[6-9]|2\d|3[01])(\.\d+){2}|169\.254(\.\d+){2}|\[?::1\]?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Trims a provider URL and gives it http:// when it names a host without a scheme. For a
        /// player-API server (appendPlayerApiPath) the query and a "/player_api.php" or "/get.php"
        /// tail are cut, so callers can append "/player_api.php" themselves.
        /// </summary>
        public static string NormalizeProviderUrl(string url, bool appendPlayerApiPath)
        {
            string u = (url ?? "").Trim();
            if (u.Length == 0) return "";
            if (!Regex.IsMatch(u, @"^[a-z][a-z0-9+.-]*://", RegexOptions.IgnoreCase) && (u.Contains(".") || u.Contains(":"))) u = "http://" + u;
            if (appendPlayerApiPath) u = Regex.Replace(u, @"(/(player_api|get|xmltv)\.php)?([?#].*)?$", "", RegexOptions.IgnoreCase).TrimEnd('/');
            return u;
        }

        /// <summary>
        /// Reads an Xtream login given either in three fields, as one "server user pass" text, or
        /// as a get.php / player_api.php URL carrying username and password; fields given
        /// explicitly win over those found in the text.
        /// </summary>
        public static (string host, string user, string pw) ParseFlexibleXtreamInput(string host, string user, string pw)
        {
            string h = (host ?? "").Trim(), u = (user ?? "").Trim(), p = (pw ?? "").Trim();
            var parts = h.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3) { h = parts[0]; if (u.Length == 0) u = parts[1]; if (p.Length == 0) p = parts[2]; }
            var mu = Regex.Match(h, @"[?&]username=([^&#]*)", RegexOptions.IgnoreCase);
            var mp = Regex.Match(h, @"[?&]password=([^&#]*)", RegexOptions.IgnoreCase);
            if (u.Length == 0 && mu.Success) u = Uri.UnescapeDataString(mu.Groups[1].Value);
            if (p.Length == 0 && mp.Success) p = Uri.UnescapeDataString(mp.Groups[1].Value);
            return (NormalizeProviderUrl(h, true), u, p);
        }

        /// <summary>
        /// Splits a provider title into its display title and year: "EN - Alien (1979)" gives
        /// ("Alien", "1979"). The year is taken from brackets or after a final dash only.
        /// </summary>
        public static (string clean, string year) CleanTitleAndYear(string name)
        {
            string n = (name ?? "").Trim();
            var m = Regex.Match(n, @"[(\[]\s*((?:19|20)\d{2})\s*[)\]]|\s[-–]\s*((?:19|20)\d{2})\s*$");
            string year = !m.Success ? "" : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            return (WinSqliteTurboManager.SanitizeCleanDisplayTitle("", m.Groups[2].Success ? n.Substring(0, m.Index) : n), year);
        }

        /// <summary>Lowercase words without accents or punctuation, single-spaced: "Zoë  Saldaña!" gives "zoe saldana".</summary>
        public static string NormalizeActorTokens(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        /// <summary>A TSV export as text, gunzipped first when it starts with the gzip magic bytes.</summary>
        private static StreamReader OpenTsvStream(byte[] data)
        {
            Stream s = new MemoryStream(data);
            if (data.Length > 1 && data[0] == 0x1f && data[1] == 0x8b) s = new GZipStream(s, CompressionMode.Decompress);
            return new StreamReader(s, Encoding.UTF8);
        }

        private static List<CastMemberDto> ReadTmdbCast(Dictionary<string, object> d)
        {
            var cast = new List<CastMemberDto>();
            if (d.TryGetValue("cast", out var v) && v is object[] arr)
                foreach (var o in arr)
                    if (o is Dictionary<string, object> c)
                        cast.Add(new CastMemberDto { id = Int(Str(c, "id"), 0), name = Str(c, "name"), character = Str(c, "character"), profileUrl = NormalizeMediaImageUrl(Str(c, "profileUrl", "profile_path")) });
                    else if (!string.IsNullOrWhiteSpace(Convert.ToString(o)))
                        cast.Add(new CastMemberDto { name = Convert.ToString(o).Trim() });
            return cast;
        }

        private static string ReadTmdbGenres(Dictionary<string, object> d) =>
            d.TryGetValue("genres", out var g) && g is object[] ga
                ? string.Join(", ", ga.Select(x => x is Dictionary<string, object> gd ? Str(gd, "name") : Convert.ToString(x)).Where(x => !string.IsNullOrWhiteSpace(x)))
                : Str(d, "genres", "genre");

        /// <summary>Copies an enrichment reply (edge file or cloud) onto the movie; blank values keep the movie's own.</summary>
        private static void ApplyTmdbDictToMovie(VodMovieEntity m, Dictionary<string, object> d)
        {
            m.tmdbId = Int(Str(d, "tmdbId", "id"), m.tmdbId ?? 0);
            string y = Str(d, "year", "release_date");
            if (y.Length >= 4) m.year = y.Substring(0, 4);
            m.plot = Str(d, "plot", "overview") is var pl && pl.Length > 0 ? pl : m.plot;
            m.tagline = Str(d, "tagline") is var tg && tg.Length > 0 ? tg : m.tagline;
            m.genres = ReadTmdbGenres(d) is var gn && gn.Length > 0 ? gn : m.genres;
            m.director = Str(d, "director") is var dr && dr.Length > 0 ? dr : m.director;
            m.trailerKey = Str(d, "trailerKey", "trailer") is var tk && tk.Length > 0 ? tk : m.trailerKey;
            m.posterUrl = Str(d, "posterUrl", "poster_path") is var po && po.Length > 0 ? NormalizeMediaImageUrl(po) : m.posterUrl;
            m.backdropUrl = Str(d, "backdropUrl", "backdrop_path") is var bd && bd.Length > 0 ? NormalizeMediaImageUrl(bd) : m.backdropUrl;
            m.clearLogoUrl = Str(d, "clearLogoUrl", "logoUrl") is var cl && cl.Length > 0 ? NormalizeMediaImageUrl(cl) : m.clearLogoUrl;
            double r = Double(Str(d, "rating", "vote_average"));
            if (r > 0) m.rating = r;
            int secs = Int(Str(d, "durationSecs"), Int(Str(d, "runtime"), 0) * 60);
            if (secs > 0) m.durationSecs = secs;
            var cast = ReadTmdbCast(d);
            if (cast.Count > 0) m.cast = cast;
            m.tmdbEnriched = true;
        }

        /// <summary>Copies an enrichment reply onto the series; blank values keep the series' own.</summary>
        private static void ApplyTmdbDictToSeries(SeriesEntity s, Dictionary<string, object> d)
        {
            s.tmdbId = Int(Str(d, "tmdbId", "id"), s.tmdbId ?? 0);
            string y = Str(d, "year", "first_air_date");
            if (y.Length >= 4) s.year = y.Substring(0, 4);
            s.plot = Str(d, "plot", "overview") is var pl && pl.Length > 0 ? pl : s.plot;
            s.tagline = Str(d, "tagline") is var tg && tg.Length > 0 ? tg : s.tagline;
            s.genres = ReadTmdbGenres(d) is var gn && gn.Length > 0 ? gn : s.genres;
            s.director = Str(d, "director") is var dr && dr.Length > 0 ? dr : s.director;
            s.trailerKey = Str(d, "trailerKey", "trailer") is var tk && tk.Length > 0 ? tk : s.trailerKey;
            s.posterUrl = Str(d, "posterUrl", "poster_path") is var po && po.Length > 0 ? NormalizeMediaImageUrl(po) : s.posterUrl;
            s.backdropUrl = Str(d, "backdropUrl", "backdrop_path") is var bd && bd.Length > 0 ? NormalizeMediaImageUrl(bd) : s.backdropUrl;
            s.clearLogoUrl = Str(d, "clearLogoUrl", "logoUrl") is var cl && cl.Length > 0 ? NormalizeMediaImageUrl(cl) : s.clearLogoUrl;
            double r = Double(Str(d, "rating", "vote_average"));
            if (r > 0) s.rating = r;
            var cast = ReadTmdbCast(d);
            if (cast.Count > 0) s.cast = cast;
            s.tmdbEnriched = true;
        }

        /// <summary>Puts the cached enrichment of a movie onto the catalogue row; the row keeps its own stream fields.</summary>
        private static void MergeMovieEnrichment(VodMovieEntity m, VodMovieEntity en)
        {
            if (en.tmdbId > 0) m.tmdbId = en.tmdbId;
            if (!string.IsNullOrWhiteSpace(en.year)) m.year = en.year;
            if (!string.IsNullOrWhiteSpace(en.plot)) m.plot = en.plot;
            if (!string.IsNullOrWhiteSpace(en.tagline)) m.tagline = en.tagline;
            if (!string.IsNullOrWhiteSpace(en.genres)) m.genres = en.genres;
            if (!string.IsNullOrWhiteSpace(en.director)) m.director = en.director;
            if (!string.IsNullOrWhiteSpace(en.trailerKey)) m.trailerKey = en.trailerKey;
            if (!string.IsNullOrWhiteSpace(en.posterUrl)) m.posterUrl = en.posterUrl;
            if (!string.IsNullOrWhiteSpace(en.backdropUrl)) m.backdropUrl = en.backdropUrl;
            if (!string.IsNullOrWhiteSpace(en.clearLogoUrl)) m.clearLogoUrl = en.clearLogoUrl;
            if (en.rating > 0) m.rating = en.rating;
            if (en.durationSecs > 0) m.durationSecs = en.durationSecs;
            if (en.cast is { Count: > 0 }) m.cast = en.cast;
            m.tmdbEnriched = en.tmdbEnriched;
        }

        /// <summary>Puts the cached enrichment of a series onto the catalogue row.</summary>
        private static void MergeSeriesEnrichment(SeriesEntity s, SeriesEntity en)
        {
            if (en.tmdbId > 0) s.tmdbId = en.tmdbId;
            if (!string.IsNullOrWhiteSpace(en.year)) s.year = en.year;
            if (!string.IsNullOrWhiteSpace(en.plot)) s.plot = en.plot;
            if (!string.IsNullOrWhiteSpace(en.tagline)) s.tagline = en.tagline;
            if (!string.IsNullOrWhiteSpace(en.genres)) s.genres = en.genres;
            if (!string.IsNullOrWhiteSpace(en.director)) s.director = en.director;
            if (!string.IsNullOrWhiteSpace(en.trailerKey)) s.trailerKey = en.trailerKey;
            if (!string.IsNullOrWhiteSpace(en.posterUrl)) s.posterUrl = en.posterUrl;
            if (!string.IsNullOrWhiteSpace(en.backdropUrl)) s.backdropUrl = en.backdropUrl;
            if (!string.IsNullOrWhiteSpace(en.clearLogoUrl)) s.clearLogoUrl = en.clearLogoUrl;
            if (en.rating > 0) s.rating = en.rating;
            if (en.cast is { Count: > 0 }) s.cast = en.cast;
            s.tmdbEnriched = en.tmdbEnriched;
        }

        /// <summary>
        /// Asks the cloud endpoints, in order, for an IMDb poster of the title ("movie" or "tv");
        /// "" when none has one.
        /// </summary>
        private async Task<string> ResolveImdbPosterUrlAsync(string mediaType, int tmdbId, string title, string year)
        {
            foreach (var ep in CloudEndpoints())
            {
                try
                {
                    string raw = await ApiHttp.GetStringAsync(ep + "/api/v2/tmdb/imdb-poster?media_type=" + mediaType + "&tmdb_id=" + tmdbId +
                        "&title=" + Uri.EscapeDataString(title ?? "") + "&year=" + Uri.EscapeDataString(year ?? ""));
                    string url = Str(NewJson().DeserializeObject(raw) as Dictionary<string, object>, "posterUrl", "url");
                    if (!string.IsNullOrWhiteSpace(url)) return url;
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Builds the offline actor index once, from the cast of every enriched movie and series
        /// kept in the profile, so actor search works without a network call.
        /// </summary>
        public Task EnsureOfflineActorsLoadedAsync()
        {
            if (_offlineActors != null || Interlocked.CompareExchange(ref _offlineActorsLoading, 1, 0) != 0) return Task.CompletedTask;
            try
            {
                var byName = new Dictionary<string, OfflineActorRecord>();
                void Add(List<CastMemberDto> cast, int? tmdbId, string title, bool tv)
                {
                    foreach (var c in cast ?? new List<CastMemberDto>())
                    {
                        string norm = NormalizeActorTokens(c.name);
                        if (norm.Length == 0) continue;
                        if (!byName.TryGetValue(norm, out var r))
                            byName[norm] = r = new OfflineActorRecord { id = c.id, name = c.name.Trim(), normName = norm, profileUrl = c.profileUrl ?? "", knownFor = title ?? "" };
                        var ids = tv ? r.tvTmdbIds : r.movieTmdbIds;
                        var titles = tv ? r.tvTitles : r.movieTitles;
                        if (tmdbId > 0 && !ids.Contains(tmdbId.Value)) ids.Add(tmdbId.Value);
                        if (!string.IsNullOrWhiteSpace(title) && !titles.Contains(title)) titles.Add(title);
                    }
                }
                foreach (var ov in State.overlays.Values.ToArray())
                {
                    foreach (var m in ov.enrichedMovies.Values.ToArray()) Add(m.cast, m.tmdbId, !string.IsNullOrWhiteSpace(m.cleanTitle) ? m.cleanTitle : m.name, false);
                    foreach (var s in ov.enrichedSeries.Values.ToArray()) Add(s.cast, s.tmdbId, !string.IsNullOrWhiteSpace(s.cleanTitle) ? s.cleanTitle : s.name, true);
                }
                _offlineActors = byName.Values.ToList();
            }
            catch { }
            finally { _offlineActorsLoading = 0; }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Offline actors whose name starts with the query or has a word starting with it, the
        /// exact name first and then by credits, as the rows /api/search reads.
        /// </summary>
        public List<Dictionary<string, object>> SearchOfflineActorCandidates(string q, int limit)
        {
            var all = _offlineActors;
            string norm = NormalizeActorTokens(q);
            if (all == null) _ = Task.Run(EnsureOfflineActorsLoadedAsync);
            if (all == null || norm.Length < 2) return new List<Dictionary<string, object>>();
            return all.Where(a => a.normName.StartsWith(norm) || a.normName.Contains(" " + norm))
                .OrderByDescending(a => a.normName == norm)
                .ThenByDescending(a => a.movieTitles.Count + a.tvTitles.Count)
                .Take(limit)
                .Select(a => new Dictionary<string, object> {
                    { "id", a.id }, { "name", a.name }, { "normName", a.normName }, { "profileUrl", a.profileUrl }, { "knownFor", a.knownFor },
                    { "movieTmdbIds", a.movieTmdbIds }, { "tvTmdbIds", a.tvTmdbIds }, { "movieTitles", a.movieTitles }, { "tvTitles", a.tvTitles } })
                .ToList();
        }

        /// <summary>
        /// Online actor search through the cloud endpoints, in order: the first reply holding
        /// "actors" wins, with the credits in "movieTitles" and "tvTitles". Null when none answers.
        /// </summary>
        public async Task<Dictionary<string, object>> SearchByActorAsync(string q)
        {
            foreach (var ep in CloudEndpoints())
            {
                try
                {
                    string raw = await ApiHttp.GetStringAsync(ep + "/api/v2/tmdb/actor-search?q=" + Uri.EscapeDataString(q ?? ""));
                    if (NewJson().DeserializeObject(raw) is Dictionary<string, object> d && d.ContainsKey("actors")) return d;
                }
                catch { }
            }
            return null;
        }
}
}
