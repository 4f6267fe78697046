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
using System.Net.Http.Headers;
using SolneVo;
using System.Windows;
using System.Windows.Controls;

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
        private readonly ConcurrentDictionary<string, (long ExpiresAtMs, List<EpgProgramEntity> Items)> _cloudEpgCache =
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
            var newFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultIptvUserAgent);
            var legacyFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TvMates");
            // The legacy folder is chosen only when the new folder does not exist yet and the
            // legacy one does. Once the new folder exists it wins, even if the legacy folder still
            // holds data. On a fresh install neither exists, so the new folder is chosen and
            // created.
            AppDataRoot = (!Directory.Exists(newFolder) && Directory.Exists(legacyFolder))
                ? legacyFolder
                : newFolder;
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

        public void BumpRevision() => UnsafeRevisionRef();

        private ref long UnsafeRevisionRef()
        {
            // The backing counter first catches up with StateRevision, which other code raises
            // directly, so the revision only moves forward.
            Interlocked.Exchange(ref _revBacking, StateRevision);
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
                        // Restores the favourite sets with case-insensitive comparers, and the
                        // removed-favourite and removed-watch lists as read. An overlay key that is
                        // absent or null after deserialization is skipped.
                        foreach (var ov in preload)
                        {
                            if (!state.overlays.TryGetValue(ov.Key, out var o) || o == null) continue;
                            if (ov.Value.TryGetValue("favChannels", out var fc)) o.favChannels = new HashSet<string>(fc, StringComparer.OrdinalIgnoreCase);
                            if (ov.Value.TryGetValue("favMovies", out var fm)) o.favMovies = new HashSet<string>(fm, StringComparer.OrdinalIgnoreCase);
                            if (ov.Value.TryGetValue("favSeries", out var fs)) o.favSeries = new HashSet<string>(fs, StringComparer.OrdinalIgnoreCase);
                            if (ov.Value.TryGetValue("removedFavChannels", out var rfc)) o.removedFavChannels = rfc;
                            if (ov.Value.TryGetValue("removedFavMovies", out var rfm)) o.removedFavMovies = rfm;
                            if (ov.Value.TryGetValue("removedFavSeries", out var rfs)) o.removedFavSeries = rfs;
                            if (ov.Value.TryGetValue("removedMovieWatches", out var rmw)) o.removedMovieWatches = rmw;
                            if (ov.Value.TryGetValue("removedSeriesWatches", out var rsw)) o.removedSeriesWatches = rsw;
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
            // The CloudBootstrapDns setting ("ip[:port]", comma-separated) replaces the public resolvers.
            string configured = System.Configuration.ConfigurationManager.AppSettings["CloudBootstrapDns"];
            string[] dnsServers = !string.IsNullOrWhiteSpace(configured) ? configured.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) : new[] { "1.1.1.1", "8.8.8.8", "9.9.9.9", "208.67.222.222" };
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
                var hp = dnsIp.Split(':');
                udp.Send(pkt, pkt.Length, new IPEndPoint(IPAddress.Parse(hp[0]), hp.Length > 1 ? int.Parse(hp[1]) : 53));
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

        /// <summary>
        /// Copies an enrichment reply (edge file or cloud) onto a movie or series, its date read from
        /// "year" or dateKey; blank values keep the entity's own.
        /// </summary>
        private static void ApplyTmdbDict(TmdbEnrichedEntity e, Dictionary<string, object> d, string dateKey)
        {
            e.tmdbId = Int(Str(d, "tmdbId", "id"), e.tmdbId ?? 0);
            string y = Str(d, "year", dateKey);
            if (y.Length >= 4) e.year = y.Substring(0, 4);
            e.plot = Str(d, "plot", "overview") is var pl && pl.Length > 0 ? pl : e.plot;
            e.tagline = Str(d, "tagline") is var tg && tg.Length > 0 ? tg : e.tagline;
            e.genres = ReadTmdbGenres(d) is var gn && gn.Length > 0 ? gn : e.genres;
            e.director = Str(d, "director") is var dr && dr.Length > 0 ? dr : e.director;
            e.trailerKey = Str(d, "trailerKey", "trailer") is var tk && tk.Length > 0 ? tk : e.trailerKey;
            e.posterUrl = Str(d, "posterUrl", "poster_path") is var po && po.Length > 0 ? NormalizeMediaImageUrl(po) : e.posterUrl;
            e.backdropUrl = Str(d, "backdropUrl", "backdrop_path") is var bd && bd.Length > 0 ? NormalizeMediaImageUrl(bd) : e.backdropUrl;
            e.clearLogoUrl = Str(d, "clearLogoUrl", "logoUrl") is var cl && cl.Length > 0 ? NormalizeMediaImageUrl(cl) : e.clearLogoUrl;
            double r = Double(Str(d, "rating", "vote_average"));
            if (r > 0) e.rating = r;
            var cast = ReadTmdbCast(d);
            if (cast.Count > 0) e.cast = cast;
            e.tmdbEnriched = true;
        }

        /// <summary>The shared enrichment, then the runtime, which only movies carry.</summary>
        private static void ApplyTmdbDictToMovie(VodMovieEntity m, Dictionary<string, object> d)
        {
            ApplyTmdbDict(m, d, "release_date");
            int secs = Int(Str(d, "durationSecs"), Int(Str(d, "runtime"), 0) * 60);
            if (secs > 0) m.durationSecs = secs;
        }

        private static void ApplyTmdbDictToSeries(SeriesEntity s, Dictionary<string, object> d) => ApplyTmdbDict(s, d, "first_air_date");

        /// <summary>
        /// Puts the cached enrichment of a movie or series onto the catalogue row; the row keeps its
        /// own stream fields.
        /// </summary>
        private static void MergeEnrichment(TmdbEnrichedEntity e, TmdbEnrichedEntity en)
        {
            if (en.tmdbId > 0) e.tmdbId = en.tmdbId;
            if (!string.IsNullOrWhiteSpace(en.year)) e.year = en.year;
            if (!string.IsNullOrWhiteSpace(en.plot)) e.plot = en.plot;
            if (!string.IsNullOrWhiteSpace(en.tagline)) e.tagline = en.tagline;
            if (!string.IsNullOrWhiteSpace(en.genres)) e.genres = en.genres;
            if (!string.IsNullOrWhiteSpace(en.director)) e.director = en.director;
            if (!string.IsNullOrWhiteSpace(en.trailerKey)) e.trailerKey = en.trailerKey;
            if (!string.IsNullOrWhiteSpace(en.posterUrl)) e.posterUrl = en.posterUrl;
            if (!string.IsNullOrWhiteSpace(en.backdropUrl)) e.backdropUrl = en.backdropUrl;
            if (!string.IsNullOrWhiteSpace(en.clearLogoUrl)) e.clearLogoUrl = en.clearLogoUrl;
            if (en.rating > 0) e.rating = en.rating;
            if (en.cast is { Count: > 0 }) e.cast = en.cast;
            e.tmdbEnriched = en.tmdbEnriched;
        }

        private static void MergeMovieEnrichment(VodMovieEntity m, VodMovieEntity en)
        {
            MergeEnrichment(m, en);
            if (en.durationSecs > 0) m.durationSecs = en.durationSecs;
        }

        private static void MergeSeriesEnrichment(SeriesEntity s, SeriesEntity en) => MergeEnrichment(s, en);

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

/*
 * Resolves cloud service hosts and provider server codes, runs the remote pairing session with the
 * web portal, and derives the keys used for cloud profile backups. Hosts come from a dotted record
 * parsed by ParsePtrRecord, and server codes from a catalog fetched by RefreshServerCodesAsync;
 * both write into the shared Hosts and ServerCodes. StartPairingSessionAsync creates a session and
 * starts PollPairingLoopAsync. That loop runs portal commands through ExecutePairingCommandAsync
 * and AddOrUpdateFromPairedPayloadAsync, then acknowledges them. Every pairing state change bumps
 * StateRevision. The Derive* methods turn playlist fields into stable ACCT-, CRED- and LINK- keys.
 */
public partial class CloudAndIptvManager
{
	/// <summary>
	/// Reads one dotted record in two passes. The first pass takes the first "SC" label, uses the
	/// label after it as the code, and splits the labels that follow (up to the next "SC") into
	/// hosts at each "NX" label. The second pass walks the labels before "SC" and splits them into
	/// host buckets. For example, "api.foo.net.ST.st.foo.net.OTA.c.foo.net.SC..." gives apiHost
	/// "foo.net", storageHost "st.foo.net" and cdnHost "c.foo.net".
	/// </summary>
	private void ParsePtrRecord(string raw, string source)
	{
		if (string.IsNullOrWhiteSpace(raw)) return;
		var segments = raw.Trim().TrimEnd('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
		// Fewer than six labels cannot hold an API host, a tagged host and a code block, so the
		// record is ignored and Hosts.source stays unchanged.
		if (segments.Length < 6) return;
		// The bound keeps "SC" off the last two labels, so a code label and at least one host
		// label always follow it.
		for (int i = 0; i < segments.Length - 2; i++)
		{
			if (!string.Equals(segments[i], "SC", StringComparison.OrdinalIgnoreCase)) continue;
			string code = segments[i + 1].ToUpperInvariant();
			i += 2;
			var buf = new List<string>();
			var hosts = new List<string>();
			for (; i < segments.Length && !string.Equals(segments[i], "SC", StringComparison.OrdinalIgnoreCase); i++)
			{
				if (string.Equals(segments[i], "NX", StringComparison.OrdinalIgnoreCase)) { if (buf.Count > 0) hosts.Add(DecodePtrHost(string.Join(".", buf))); buf.Clear(); }
				else buf.Add(segments[i]);
			}
			if (buf.Count > 0) hosts.Add(DecodePtrHost(string.Join(".", buf)));
			if (hosts.Count > 0)
				ServerCodes[code] = new ServerCodeEntry { code = code, hosts = hosts.Where(h => h.Length > 0).ToList() };
			// Only the first code block is read, even if the record holds more than one.
			break;
		}
		var alias = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ST", "DB", "WEB", "FB", "CDN", "OTA", "TMDB", "IMG" };
		var mapped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { ["API"] = new List<string>() };
		string current = "API";
		foreach (var seg in segments)
		{
			if (string.Equals(seg, "SC", StringComparison.OrdinalIgnoreCase)) break;
			// An alias label only starts a new bucket after the current bucket has two or more
			// labels. A short name such as "st.x" therefore stays inside the current host instead
			// of being read as a tag.
			if (alias.Contains(seg) && mapped[current].Count >= 2)
			{
				// OTA is stored in the CDN bucket, so a later OTA or CDN section replaces the
				// earlier one in Hosts.cdnHost.
				current = string.Equals(seg, "OTA", StringComparison.OrdinalIgnoreCase) ? "CDN" : seg.ToUpperInvariant();
				if (!mapped.ContainsKey(current)) mapped[current] = new List<string>();
				continue;
			}
			mapped[current].Add(seg);
		}
		// A leading "api" label is dropped only when three or more labels remain, so "api.foo.net"
		// becomes "foo.net" but "api.net" stays as it is.
		if (mapped["API"].Count >= 3 && string.Equals(mapped["API"][0], "api", StringComparison.OrdinalIgnoreCase)) mapped["API"].RemoveAt(0);
		string api = string.Join(".", mapped["API"]);
		// A single-label API bucket is not treated as a host, and the previous Hosts.apiHost is
		// kept.
		if (api.Contains(".")) Hosts.apiHost = api.ToLowerInvariant();
		if (mapped.ContainsKey("ST") && mapped["ST"].Count >= 2) Hosts.storageHost = string.Join(".", mapped["ST"]).ToLowerInvariant();
		if (mapped.ContainsKey("WEB") && mapped["WEB"].Count >= 2) Hosts.webHost = string.Join(".", mapped["WEB"]).ToLowerInvariant();
		if (mapped.ContainsKey("FB") && mapped["FB"].Count >= 2) Hosts.fallbackHost = string.Join(".", mapped["FB"]).ToLowerInvariant();
		if (mapped.ContainsKey("CDN") && mapped["CDN"].Count >= 2) Hosts.cdnHost = string.Join(".", mapped["CDN"]).ToLowerInvariant();
		Hosts.source = source;
	}

	private static string DecodePtrHost(string raw)
	{
		bool isSecure = raw.StartsWith("s--", StringComparison.OrdinalIgnoreCase);
		if (isSecure) raw = raw.Substring(3);
		var pm = Regex.Match(raw, @"--p(\d{2,5})$", RegexOptions.IgnoreCase);
		string port = "";
		if (pm.Success) { port = ":" + pm.Groups[1].Value; raw = raw.Substring(0, pm.Index); }
		else if (!isSecure) port = ":80";
		return (isSecure ? "https://" : "http://") + raw + port;
	}

	/// <summary>
	/// Tries the storage JSON first and then each cloud catalog endpoint. The timestamp query
	/// defeats caching. Entries are merged into ServerCodes, and an entry replaces any existing one
	/// with the same code.
	/// </summary>
	public async Task RefreshServerCodesAsync()
	{
		long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var sources = new List<string>();
		// Storage hosts ending in the fixed storage domain are skipped and never tried as a JSON
		// source.
		if (!string.IsNullOrEmpty(Hosts.storageHost) && !Hosts.storageHost.EndsWith("storage.bunnycdn.com", StringComparison.OrdinalIgnoreCase))
			sources.Add($"https://{Hosts.storageHost}/config/server_codes.json?t={ts}");
		foreach (var ep in CloudEndpoints()) sources.Add($"{ep}/api/v2/server-codes/catalog?t={ts}");

		foreach (var url in sources)
		{
			try
			{
				var res = await ApiHttp.GetStringAsync(url);
				var root = NewJson().DeserializeObject(res);
				// Accepts three response shapes: a bare array, an object with "serverCodes", or an
				// object with "items".
				var list = root as object[] ?? ((root as Dictionary<string, object>)?.TryGetValue("serverCodes", out var sc) == true ? sc as object[] : null)
					?? ((root as Dictionary<string, object>)?.TryGetValue("items", out var it) == true ? it as object[] : null);
				if (list == null) continue;

				foreach (var row in list.OfType<Dictionary<string, object?>>())
				{
					string code = Str(row, "code").ToUpperInvariant();
					if (string.IsNullOrEmpty(code)) continue;
					var entry = new ServerCodeEntry
					{
						code = code,
						label = Str(row, "label", "name"),
						turboDbUrl = Str(row, "turboDbUrl", "turbo_db_url"),
						turboStorageDbUrl = Str(row, "turboStorageDbUrl"),
						turboDbMetaUrl = Str(row, "turboDbMetaUrl"),
						updatedAt = Long(row, "updatedAt", "updated_at")
					};
					if (row.TryGetValue("hosts", out var hv) && hv is object[] hArr)
						foreach (var h in hArr)
						{
							string nh = NormalizeProviderUrl(Convert.ToString(h), true);
							if (!string.IsNullOrEmpty(nh) && !entry.hosts.Contains(nh)) entry.hosts.Add(nh);
						}
					string primary = NormalizeProviderUrl(Str(row, "primaryHost", "url", "host"), true);
					// The primary host goes to the front of the list because callers use hosts[0]
					// as the chosen URL.
					if (!string.IsNullOrEmpty(primary) && !entry.hosts.Contains(primary)) entry.hosts.Insert(0, primary);
					if (entry.hosts.Count > 0) ServerCodes[code] = entry;
				}
				// Stops at the first source that parsed, as long as ServerCodes holds any entry,
				// including entries that were already there. Network and parse errors move on to
				// the next source.
				if (!ServerCodes.IsEmpty) return;
			}
			catch { }
		}
	}

	/// <summary>
	/// Cancelling the previous token stops any earlier poll loop before a new session replaces
	/// ActivePairing. The portal receives every non-demo playlist. A Stalker playlist with no MAC
	/// is reported with the device MAC.
	/// </summary>
	public async Task<PairingStateDto> StartPairingSessionAsync()
	{
		_pairingCts?.Cancel();
		_pairingCts = new CancellationTokenSource();
		var ct = _pairingCts.Token;

		ActivePairing = new PairingStateDto { isLoading = true, pairUrl = Hosts.WebPortalUrl + "/pair" };
		StateRevision++;

		var entries = State.playlists.Where(p => p.type != "DEMO").Select(p => new Dictionary<string, object?>
		{
			["id"] = p.id, ["name"] = p.name, ["type"] = p.type, ["serverCode"] = p.serverCode, ["serverUrl"] = p.serverUrl,
			["m3uUrl"] = p.m3uUrl, ["epgUrl"] = p.epgUrl,
			["macAddress"] = (string.IsNullOrWhiteSpace(p.macAddress) && p.type == "STALKER") ? DeviceMac : p.macAddress,
			["username"] = p.username, ["isActive"] = (p.id == State.activePlaylistId),
			["channelCount"] = p.channelCount, ["vodCount"] = p.vodCount, ["seriesCount"] = p.seriesCount
		}).ToList();

		string payload = NewJson().Serialize(new Dictionary<string, object?>
		{
			["deviceName"] = "ZaldaRex Windows (" + Environment.MachineName + ")",
			["deviceId"] = State.deviceId ?? "",
			["deviceMac"] = DeviceMac,
			["playlists"] = entries,
			["categories"] = Array.Empty<object>()
		});

		// Only the first four endpoints are tried. Each request gets its own 5-second timeout, and
		// it is also cancelled when the pairing session is.
		foreach (var ep in CloudEndpoints().Take(4))
		{
			try
			{
				using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
				reqCts.CancelAfter(TimeSpan.FromSeconds(5));
				using var resp = await ApiHttp.PostAsync($"{ep}/api/v2/pair/create", new StringContent(payload, Encoding.UTF8, "application/json"), reqCts.Token);
				if (!resp.IsSuccessStatusCode) continue;

				string body = await resp.Content.ReadAsStringAsync();
				var root = NewJson().DeserializeObject(body) as Dictionary<string, object?>;
				var s = root?.TryGetValue("session", out var sObj) == true ? sObj as Dictionary<string, object?> : null;
				// The session object may sit under "session", under "data", or be the root itself.
				s ??= (root?.TryGetValue("data", out var dObj) == true ? dObj as Dictionary<string, object?> : null) ?? root;
				string code = Str(s, "code");
				if (!string.IsNullOrEmpty(code))
				{
					string pairUrl = Str(s, "domainPairUrl", "pairUrl");
					if (string.IsNullOrEmpty(pairUrl)) pairUrl = Hosts.WebPortalUrl + "/pair?code=" + Uri.EscapeDataString(code);
					ActivePairing = new PairingStateDto { code = code, pairUrl = pairUrl, status = "pending", isLoading = false };
					StateRevision++;
					// The loop is started without being awaited and runs until the pairing token
					// is cancelled.
					_ = PollPairingLoopAsync(code, ct);
					return ActivePairing;
				}
			}
			catch { }
		}

		// When no endpoint returned a code, the caller gets the placeholder state with loading
		// turned off and no code.
		ActivePairing.isLoading = false;
		StateRevision++;
		return ActivePairing;
	}

	/// <summary>
	/// Long-polls with wait=3 and sends the last status/challenge signature as "seen". It uses the
	/// first endpoint that returns an object, then stops trying the others for that round.
	/// </summary>
	private async Task PollPairingLoopAsync(string code, CancellationToken ct)
	{
		string lastSeenSig = "";
		while (!ct.IsCancellationRequested)
		{
			try
			{
				var sw = System.Diagnostics.Stopwatch.StartNew();
				bool hadUpdates = false;
				foreach (var ep in CloudEndpoints())
				{
					try
					{
						string seen = string.IsNullOrEmpty(lastSeenSig) ? "" : "&seen=" + Uri.EscapeDataString(lastSeenSig);
						string body = await ApiHttp.GetStringAsync($"{ep}/api/v2/pair/poll/{Uri.EscapeDataString(code)}?wait=3{seen}");
						// A session replaced while this request was in flight leaves its answer
						// unused.
						if (ct.IsCancellationRequested) break;
						var root = NewJson().DeserializeObject(body) as Dictionary<string, object?>;
						var d = root?.TryGetValue("data", out var dObj) == true ? dObj as Dictionary<string, object?> : null;
						d ??= root;
						if (d == null) continue;

						string status = Str(d, "status");
						var challenges = new List<string>();
						if (d.TryGetValue("challengeNumbers", out var chObj) && chObj is object[] chArr)
						{
							foreach (var c in chArr)
							{
								var t = Convert.ToString(c)?.Trim();
								if (!string.IsNullOrEmpty(t)) challenges.Add(t);
							}
						}

						string currentSig = status + "|" + string.Join(",", challenges);
						if (currentSig != lastSeenSig) hadUpdates = true;
						lastSeenSig = currentSig;

						ActivePairing.status = status;
						ActivePairing.challengeNumbers = challenges;
						StateRevision++;

						var ackedNow = new List<string>();
						if (d.TryGetValue("commands", out var cmdObj) && cmdObj is object[] cmdArr)
						{
							foreach (var cOb in cmdArr.OfType<Dictionary<string, object?>>())
							{
								string cid = Str(cOb, "id", "commandId");
								// Commands with an id run once, because _ackedPairCmds.Add fails
								// for a repeat. Commands without an id run every time they appear.
								if (string.IsNullOrEmpty(cid) || _ackedPairCmds.Add(cid))
								{
									hadUpdates = true;
									// A command that throws is unmarked and not acknowledged, so
									// it runs again when it next appears.
									try { await ExecutePairingCommandAsync(cOb); }
									catch { if (!string.IsNullOrEmpty(cid)) _ackedPairCmds.Remove(cid); continue; }
									if (!string.IsNullOrEmpty(cid)) ackedNow.Add(cid);
								}
							}
						}

						if (status == "completed" || status == "submitted")
						{
							if (d.TryGetValue("payload", out var pObj) && pObj is Dictionary<string, object?> single)
							{
								// The dedup key combines the session code with the payload's
								// lookup, so the same submitted payload is applied only once per
								// session.
								string sid = "single_" + code + "_" + Str(single, "username", "m3uUrl", "serverCode");
								if (_ackedPairCmds.Add(sid))
								{
									hadUpdates = true;
									await AddOrUpdateFromPairedPayloadAsync(0, single);
								}
							}
						}

						// Only ids executed in this round are acknowledged, and the
						// acknowledgement carries the refreshed playlist list.
						if (ackedNow.Count > 0) await AckPairedDeviceSyncAsync(code, ackedNow);
						break;
					}
					catch { }
				}

				sw.Stop();
				// A quiet, fast round waits until about 650 ms have passed since it started, but
				// never less than 150 ms. For example, 200 ms elapsed gives a 450 ms wait, and 550
				// ms elapsed gives 150 ms. A round with updates, or a slow round, waits only 120
				// ms.
				if (!hadUpdates && sw.ElapsedMilliseconds < 600)
				{
					await Task.Delay(Math.Max(150, 650 - (int)sw.ElapsedMilliseconds), ct);
				}
				else
				{
					await Task.Delay(120, ct);
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation during the delay ends the loop. Other errors wait 750 ms before
				// retrying.
				break;
			}
			catch
			{
				try { await Task.Delay(750, ct); } catch { break; }
			}
		}
	}

	private async Task ExecutePairingCommandAsync(Dictionary<string, object?> cmd)
	{
		string action = Str(cmd, "action", "type").ToLowerInvariant();
		long pid = Long(cmd, "playlistId");
		// The playlist data comes from the "playlist" field when it is present, otherwise from the
		// command itself.
		var pld = cmd.TryGetValue("playlist", out var p) ? p as Dictionary<string, object?> : cmd;

		switch (action)
		{
			case "add":
				await AddOrUpdateFromPairedPayloadAsync(0, pld);
				break;
			case "update":
				// When an update id matches no playlist, AddOrUpdateFromPairedPayloadAsync creates
				// a new playlist.
				if (pid > 0) await AddOrUpdateFromPairedPayloadAsync(pid, pld);
				break;
			case "delete":
				if (pid > 0) DeletePlaylist(pid);
				break;
			case "activate":
				if (pid > 0) await SwitchPlaylistAsync(pid);
				break;
			case "sync":
				// With no playlistId, sync targets the active playlist. Unknown actions fall
				// through the switch and do nothing.
				var targetPlay = pid > 0 ? State.playlists.FirstOrDefault(x => x.id == pid) : ActivePlaylist;
				if (targetPlay != null) await SyncPlaylistAsync(targetPlay.id, true, null);
				break;
		}
	}

	/// <summary>
	/// Builds or overwrites a playlist from portal data, makes it active and saves it. It returns
	/// right away while hydration and the channel sync run in the background. Returns null only
	/// when p is null.
	/// </summary>
	public async Task<PlaylistEntity?> AddOrUpdateFromPairedPayloadAsync(long existingId, Dictionary<string, object?>? p)
	{
		if (p == null) return null;

		string name = Str(p, "name", "playlistName");
		string type = Str(p, "type").ToUpperInvariant();
		string sc = Str(p, "serverCode", "server_code").ToUpperInvariant();
		string inputUrl = Str(p, "serverUrl", "server_url");
		string m3u = NormalizeProviderUrl(Str(p, "m3uUrl", "m3u_url"), false);
		string epg = NormalizeProviderUrl(Str(p, "epgUrl", "epg_url"), false);
		string mac = StalkerPortalClient.NormalizeMac(Str(p, "macAddress", "mac_address"));
		string user = Str(p, "username");
		string pass = Str(p, "password");
		// A missing flag means the cloud backup is kept.
		bool keepBackup = !p.ContainsKey("keepProfileBackup") || Convert.ToBoolean(p["keepProfileBackup"]);

		string allowedPfx = "";
		if (p.TryGetValue("allowedPrefixes", out var apObj))
		{
			if (apObj is object[] apArr) allowedPfx = string.Join("|", apArr.Select(a => Convert.ToString(a)?.Trim()).Where(x => !string.IsNullOrEmpty(x)));
			else allowedPfx = Convert.ToString(apObj) ?? "";
		}

		// An explicit M3U type wins. Otherwise an M3U URL with no username and no server code also
		// means M3U. Anything else is Xtream, unless the type says Stalker or a MAC is given. For
		// example, type "" with username "u" and no MAC gives XTREAM.
		var kind = (!type.Contains("M3U") && (string.IsNullOrEmpty(m3u) || !string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(sc)))
			? (!type.Contains("STALKER") && string.IsNullOrEmpty(mac) ? "XTREAM" : "STALKER")
			: "M3U";

		string url = kind == "STALKER"
			? StalkerPortalClient.NormalizeStalkerPortalUrl(inputUrl)
			: NormalizeProviderUrl(inputUrl, true);

		// A short, dotless value (at most 12 characters) given as the URL is taken as a server
		// code, and the URL is cleared.
		if (string.IsNullOrEmpty(sc) && !string.IsNullOrEmpty(url) && !url.Contains(".") && url.Length <= 12)
		{
			sc = Regex.Replace(url, @"^https?://", "", RegexOptions.IgnoreCase).Trim('/').ToUpperInvariant();
			url = "";
		}

		if (!string.IsNullOrEmpty(sc))
		{
			// Refreshes the catalog once when the code is unknown or has no hosts. If the code
			// still does not resolve, the URL keeps its earlier value.
			if (!ServerCodes.TryGetValue(sc, out var entry) || entry.hosts.Count == 0) await RefreshServerCodesAsync();
			if (ServerCodes.TryGetValue(sc, out entry) && entry.hosts.Count > 0)
				url = kind == "STALKER" ? StalkerPortalClient.NormalizeStalkerPortalUrl(entry.hosts[0]) + "/c/" : entry.hosts[0];
		}

		if (kind == "STALKER" && string.IsNullOrWhiteSpace(mac)) mac = DeviceMac;

		var pl = existingId > 0 ? State.playlists.FirstOrDefault(x => x.id == existingId) : null;
		// The old account key and backup payload must be taken before the fields below are
		// overwritten, because both come from the old fields.
		string prevAccountKey = pl != null ? DeriveAccountProfileKey(pl) : "";
		CloudSyncData? payload = pl != null && keepBackup ? BuildCloudSyncPayload(pl) : null;

		if (pl == null)
		{
			// A new playlist's id is the current Unix time in milliseconds, moved past any id
			// already in use, so two adds within one millisecond get different ids.
			long newId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			while (State.playlists.Any(x => x.id == newId)) newId++;
			pl = new PlaylistEntity { id = newId };
			State.playlists.Add(pl);
		}

		pl.name = string.IsNullOrWhiteSpace(name) ? (!string.IsNullOrEmpty(sc) ? "ZaldaRex " + sc : "ZaldaRex Playlist") : name.Trim();
		pl.type = kind;
		pl.serverCode = sc;
		pl.serverUrl = url;
		pl.m3uUrl = m3u;
		pl.epgUrl = epg;
		pl.macAddress = mac;
		pl.username = user;
		pl.password = pass;
		pl.allowedPrefixes = allowedPfx;
		// The stream format is reset to the default setting on every add or update.
		pl.streamFormat = State.settings.defaultStreamFormat;

		Dictionary<string, object>? preBuilt = null;
		string customKey = Str(p, "customTurboKey", "custom_turbo_key").ToUpperInvariant();
		// Only keys that start with "CUST_" after uppercasing are stored and passed to the sync as
		// prebuilt data.
		if (!string.IsNullOrEmpty(customKey) && customKey.StartsWith("CUST_"))
		{
			long builtAt = Long(p, "customTurboBuiltAt", "custom_turbo_built_at");
			string hash = Str(p, "customTurboHash", "custom_turbo_hash");
			pl.customTurboKey = customKey;
			pl.customTurboBuiltAt = builtAt;
			pl.customTurboHash = hash;
			preBuilt = new Dictionary<string, object>
			{
				["isCustomized"] = true,
				["customKey"] = customKey,
				["builtAt"] = builtAt,
				["hash"] = hash,
				["dbUrl"] = Str(p, "customTurboDbUrl"),
				["storageDbUrl"] = Str(p, "customTurboStorageUrl"),
				["metaUrl"] = Str(p, "customTurboMetaUrl")
			};
		}

		State.activePlaylistId = pl.id;
		foreach (var x in State.playlists) x.isActive = x.id == pl.id;
		State.isAccountDisabled = false;
		// The playlist is saved and activated before any network work runs.
		SaveState();

		string newAccountKey = DeriveAccountProfileKey(pl);
		// When the account identity changed, the old backup is pushed under the new account key
		// together with the credentials key, and also under the link key when there is one.
		if (payload != null && !string.IsNullOrEmpty(prevAccountKey) && !string.IsNullOrEmpty(newAccountKey) && prevAccountKey != newAccountKey)
		{
			payload.playlists = new List<PlaylistEntity> { pl };
			_ = PushCloudBackupKeyAsync(newAccountKey, payload, DeriveCredentialsProfileKey(pl), pl.username ?? "", pl.password ?? "");
			string linkKey = DeriveLinkSyncKey(pl);
			if (!string.IsNullOrEmpty(linkKey)) _ = PushCloudBackupKeyAsync(linkKey, payload, "", "", "");
		}

		var capturedTarget = pl;
		var capturedPreBuilt = preBuilt;
		// Hydration and the sync run at the same time. The follow-up calls start only after both
		// finish. Errors here are swallowed.
		_ = Task.Run(async () =>
		{
			try
			{
				var t1 = HydrateCloudProfileAsync(capturedTarget!, false);
				var t2 = SyncPlaylistAsync(capturedTarget!.id, false, capturedPreBuilt);
				await Task.WhenAll(t1, t2);
				PushActiveProfileBackupAsync();
				SyncMacPlaylistsToCloudAsync(false);
				SendHeartbeatTickAsync();
			}
			catch { }
		});

		return pl;
	}

	/// <summary>
	/// Tries each endpoint until one accepts the current playlist list and the acknowledged command
	/// ids. Failures are ignored.
	/// </summary>
	private async Task AckPairedDeviceSyncAsync(string code, List<string> ackedIds)
	{
		var entries = State.playlists.Where(p => p.type != "DEMO").Select(p => new Dictionary<string, object?>
		{
			["id"] = p.id, ["name"] = p.name, ["type"] = p.type, ["serverCode"] = p.serverCode, ["serverUrl"] = p.serverUrl,
			["m3uUrl"] = p.m3uUrl, ["epgUrl"] = p.epgUrl,
			["macAddress"] = (string.IsNullOrWhiteSpace(p.macAddress) && p.type == "STALKER") ? DeviceMac : p.macAddress,
			["username"] = p.username, ["isActive"] = (p.id == State.activePlaylistId),
			["channelCount"] = p.channelCount, ["vodCount"] = p.vodCount, ["seriesCount"] = p.seriesCount
		}).ToList();

		string body = NewJson().Serialize(new Dictionary<string, object?>
		{
			["code"] = code,
			["playlists"] = entries,
			["categories"] = Array.Empty<object>(),
			["ackedCommandIds"] = ackedIds
		});

		foreach (var ep in CloudEndpoints())
		{
			try
			{
				using var resp = await ApiHttp.PostAsync($"{ep}/api/v2/pair/device-sync", new StringContent(body, Encoding.UTF8, "application/json"));
				if (resp.IsSuccessStatusCode) return;
			}
			catch { }
		}
	}

	/// <summary>
	/// Returns "" for null or demo playlists. Xtream identity uses the server code when set,
	/// otherwise the URL; the username is lowercased and the password is kept case-sensitive. The
	/// key is "ACCT-" plus the first 28 characters of the hash, uppercased. Changing any identity
	/// field changes the key.
	/// </summary>
	public static string DeriveAccountProfileKey(PlaylistEntity pl)
	{
		if (pl == null || pl.type == "DEMO") return "";
		string ident = pl.type switch
		{
			"M3U" => "m3u|" + NormalizeProviderUrl(pl.m3uUrl, false).ToLowerInvariant(),
			"STALKER" => "stalker|" + NormalizeProviderUrl(pl.serverUrl, false).ToLowerInvariant() + "|" + (pl.macAddress ?? "").Trim().ToUpperInvariant(),
			_ => "xtream|" + (string.IsNullOrWhiteSpace(pl.serverCode) ? NormalizeProviderUrl(pl.serverUrl, false).ToLowerInvariant() : "sc:" + pl.serverCode.Trim().ToUpperInvariant()) + "|" + (pl.username ?? "").Trim().ToLowerInvariant() + "|" + (pl.password ?? "").Trim()
		};

		return "ACCT-" + Sha256Hex(ident).Substring(0, 28).ToUpperInvariant();
	}

	/// <summary>
	/// Needs both a username and a password. The key ignores the server, so the same credentials
	/// give the same key across providers.
	/// </summary>
	public static string DeriveCredentialsProfileKey(PlaylistEntity pl)
	{
		if (pl == null || pl.type == "DEMO") return "";
		string u = (pl.username ?? "").Trim().ToLowerInvariant();
		string pass = (pl.password ?? "").Trim();
		if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(pass)) return "";
		string ident = $"cred|{u}|{pass}";
		return "CRED-" + Sha256Hex(ident).Substring(0, 28).ToUpperInvariant();
	}

	public static string DeriveShortLinkCode(PlaylistEntity pl)
	{
		string acc = DeriveAccountProfileKey(pl);
		if (string.IsNullOrEmpty(acc)) return "";
		using var sha = System.Security.Cryptography.SHA256.Create();
		byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes(acc));
		ulong n = 0;
		for (int i = 0; i < 8; i++) n = (n << 8) | d[i];
		// Reads the first 8 hash bytes big-endian and shifts them to 63 bits, then maps the result
		// to 10000000–99999999. For example, 5 becomes 10000005, which is returned as "1000-0005".
		ulong digits = (n >> 1) % 90000000UL + 10000000UL;
		string part = digits.ToString(System.Globalization.CultureInfo.InvariantCulture);
		return part.Substring(0, 4) + "-" + part.Substring(4, 4);
	}

	public static string DeriveLinkSyncKey(PlaylistEntity pl)
	{
		// Returns "" when there is no short code, as for demo or null playlists.
		string digits = DeriveShortLinkCode(pl).Replace("-", "");
		return digits.Length == 8 ? "LINK-" + digits : "";
	}

	public static string NormalizeUserSyncKey(string? input)
	{
		string s = (input ?? "").Trim().ToUpperInvariant();
		string digits = new string(s.Where(char.IsDigit).ToArray());
		// Any input with exactly eight digits and no ACCT- or TVM- prefix becomes a link key; for
		// example, "1234-5678" becomes "LINK-12345678". Null becomes "".
		if (digits.Length == 8 && !s.StartsWith("ACCT-") && !s.StartsWith("TVM-")) return "LINK-" + digits;
		return s;
	}
}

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
            StateRevision++;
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
                        // The backup holds one profile's data, which goes only to the playlist with
                        // its credentials.
                        if (DeriveCredentialsProfileKey(existing) == (data.credKey ?? "")) ApplyCloudSyncToOverlay(existing.id, data);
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
                IsSyncing = false; SyncMessage = ""; StateRevision++;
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
                    long watchedAt = baseTime - idx;
                    if (!overlay.recentChannels.TryGetValue(sid, out var ex2) || ex2 < watchedAt) overlay.recentChannels[sid] = watchedAt;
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
            if (data != null) { ApplyCloudSyncToOverlay(pl.id, data); SaveState(); StateRevision++; }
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

/*
 * Keeps the device's playlists and licence state in step with a cloud service. Outgoing calls try
 * each address from CloudEndpoints in order and stop at the first one that succeeds. The heartbeat
 * and the fast status poll read the server's reply and route it to several handlers: account
 * deletion wipes the playlists, the disabled flag and the licence fields are stored, and an admin
 * override replaces the playlists. Each handler that changes State saves it and increments
 * StateRevision. The override and deletion handlers also acknowledge back to the server. Two
 * interlocked flags stop the poll and the heartbeat from overlapping with themselves.
 */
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
                    bool isCustom = !string.IsNullOrWhiteSpace(pl.customTurboKey) && pl.customTurboKey.StartsWith("CUST_");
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
                    if (isCustom)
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
                string newAcct = rp != null ? DeriveAccountProfileKey(rp) : oldAcct;
                await SendAdminCommandAckAsync(ovVer, ovTs, 0, "override", newAcct);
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
            Task<byte[]> tB = DownloadTurboFastSectionAsync(ck, "boot");
            Task<byte[]> tV = DownloadTurboFastSectionAsync(ck, "vod");
            Task<byte[]> tS = DownloadTurboFastSectionAsync(ck, "series");
            Task<byte[]> tE = DownloadTurboFastSectionAsync(ck, "epg");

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

/*
 * Loads provider catalogs into one local SQLite catalog per playlist, builds a fixed demo catalog,
 * and handles switching, deleting and cloud linking of playlists. Every sync path collects
 * categories, live channels, movies and series into lists and counts items under a
 * "KIND|categoryId" key. It copies those counts onto the categories and passes everything to
 * Sqlite.BuildLocalSqliteCatalog, keyed by WinSqliteTurboManager.DbKeyForPlaylist. Status probes
 * write account status and expiry onto the PlaylistEntity and persist it through SaveState. Cloud
 * calls try each address from CloudEndpoints in turn, and switching and deleting start them
 * without awaiting.
 */
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Best-effort probe of the provider's player_api.php account info. It returns at once when
        /// the server URL or username is empty, and any failure is swallowed so the playlist keeps
        /// its previous values.
        /// </summary>
        private async Task RefreshXtreamAccountInfoAsync(PlaylistEntity pl)
        {
            if (string.IsNullOrEmpty(pl.serverUrl) || string.IsNullOrEmpty(pl.username)) return;
            try
            {
                // A null password makes Uri.EscapeDataString throw, and the catch below turns that
                // into a silent no-op.
                string api = pl.serverUrl.TrimEnd('/') + "/player_api.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
                string json = await ApiHttp.GetStringAsync(api);
                var root = NewJson().DeserializeObject(json) as Dictionary<string, object>;
                object u;
                // Nothing is changed or saved unless the response is a JSON object with a
                // "user_info" object inside it.
                if (root != null && root.TryGetValue("user_info", out u) && u is Dictionary<string, object> user)
                {
                    pl.status = Str(user, "status");
                    if (string.IsNullOrEmpty(pl.status)) pl.status = "Active";
                    long exp = Long(user, "exp_date");
                    // Zero or a negative/unparsable exp_date is stored as null rather than as an
                    // expiry at the epoch.
                    pl.expDateEpochSec = exp > 0 ? (long?)exp : null;
                    pl.activeConnections = Int(Str(user, "active_cons"), 0);
                    // The connection limit never drops below 1: a "0" gives Math.Max(1, 0) = 1,
                    // and a missing value falls back to the default of 1.
                    pl.maxConnections = Math.Max(1, Int(Str(user, "max_connections"), 1));
                    SaveState();
                }
            }
            catch { /* status probe is best-effort */ }
        }

        /// <summary>
        /// Full catalog sync for a player_api.php provider. All six listing requests are awaited
        /// together, so if any one of them fails the awaited Task.WhenAll rethrows, and nothing is
        /// written to SQLite for that run.
        /// </summary>
        private async Task SyncDirectXtreamToSqliteAsync(PlaylistEntity pl)
        {
            // Trimming the trailing slash keeps exactly one slash before "/player_api.php".
            string baseUrl = NormalizeProviderUrl(pl.serverUrl, appendPlayerApiPath: true).TrimEnd('/');
            string api = baseUrl + "/player_api.php?username=" + Uri.EscapeDataString(pl.username) + "&password=" + Uri.EscapeDataString(pl.password);
            Task<string> Get(string action) => BulkHttp.GetStringAsync(api + action);
            // Parallel bulk fetch: 6 endpoints at once instead of 6 sequential round trips.
            Task<string> tLC = Get("&action=get_live_categories");
            Task<string> tVC = Get("&action=get_vod_categories");
            Task<string> tSC = Get("&action=get_series_categories");
            Task<string> tL = Get("&action=get_live_streams");
            Task<string> tV = Get("&action=get_vod_streams");
            Task<string> tS = Get("&action=get_series");
            await Task.WhenAll(tLC, tVC, tSC, tL, tV, tS);

            var js = NewJson();
            var cats = new List<MediaCategoryEntity>();
            var live = new List<LiveChannelEntity>();
            var vod = new List<VodMovieEntity>();
            var series = new List<SeriesEntity>();
            // Keys are built as "LIVE|", "VOD|" or "SERIES|" plus the category id and compared
            // case-insensitively, so ids "Sports" and "sports" of the same kind share one count.
            var itemCountByCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            void AddCats(string raw, string kind)
            {
                if (js.DeserializeObject(raw) is object[] arr)
                    foreach (var d in arr.OfType<Dictionary<string, object>>())
                    {
                        string cid = Str(d, "category_id"), nm = Str(d, "category_name");
                        if (!string.IsNullOrEmpty(cid) && !string.IsNullOrEmpty(nm))
                            cats.Add(new MediaCategoryEntity { kind = kind, categoryId = cid, name = nm, sortOrder = cats.Count, isAdult = WinSqliteTurboManager.IsAdultText(nm) });
                    }
            }
            AddCats(tLC.Result, "LIVE");
            AddCats(tVC.Result, "VOD");
            AddCats(tSC.Result, "SERIES");

            // If the provider returns anything but a JSON array, such as an error object, this
            // whole section is skipped and the catalog gets no live channels.
            if (js.DeserializeObject(tL.Result) is object[] liveItems)
                foreach (var o in liveItems.OfType<Dictionary<string, object>>())
                {
                    string sid = Str(o, "stream_id"), name = Str(o, "name"), cat = Str(o, "category_id");
                    // Entries missing an id or a name are dropped and are not counted toward their
                    // category.
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(name)) continue;
                    var countKey = "LIVE|" + cat;
                    // First item of a category stores 1, and each later item adds one; e.g. three
                    // channels in category "5" leave "LIVE|5" = 3.
                    itemCountByCat[countKey] = itemCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                    int tv = Int(Str(o, "tv_archive"), 0), days = Int(Str(o, "tv_archive_duration"), 0);
                    // Example: tv_archive "1" with duration "7" gives 7 days; tv_archive "0" with
                    // duration "7", or "1" with "0", gives 0.
                    int catchupDays = (tv == 1 && days > 0) ? days : 0;
                    // The channel number falls back to the channel's 1-based position in the list
                    // when "num" is missing or unparsable. The stream URL is left empty here.
                    live.Add(new LiveChannelEntity
                    {
                        streamId = sid, num = Int(Str(o, "num"), live.Count + 1), name = name,
                        logoUrl = Str(o, "stream_icon"), categoryId = cat, epgChannelId = Str(o, "epg_channel_id"),
                        // Catchup only when provider explicitly sets tv_archive == 1
                        // AND a positive duration.
                        hasCatchup = catchupDays > 0, catchupDays = catchupDays,
                        streamUrl = ""
                    });
                }

            if (js.DeserializeObject(tV.Result) is object[] vodItems)
                foreach (var o in vodItems.OfType<Dictionary<string, object>>())
                {
                    string sid = Str(o, "stream_id"), name = Str(o, "name"), cat = Str(o, "category_id");
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(name)) continue;
                    var countKey = "VOD|" + cat;
                    itemCountByCat[countKey] = itemCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                    var (clean, year) = CleanTitleAndYear(name);
                    // An empty container_extension defaults to "mp4". The "added" field is stored
                    // through LongStr, and a missing tmdb value becomes 0.
                    vod.Add(new VodMovieEntity
                    {
                        streamId = sid, name = name, cleanTitle = clean, year = year,
                        posterUrl = Str(o, "stream_icon"), categoryId = cat,
                        containerExtension = Str(o, "container_extension").Length > 0 ? Str(o, "container_extension") : "mp4",
                        tmdbId = Int(Str(o, "tmdb"), 0), rating = Double(Str(o, "rating")), addedAt = LongStr(Str(o, "added")),
                        streamUrl = ""
                    });
                }

            if (js.DeserializeObject(tS.Result) is object[] seriesItems)
                foreach (var o in seriesItems.OfType<Dictionary<string, object>>())
                {
                    // Series are keyed by series_id rather than stream_id, and their poster comes
                    // from the "cover" field.
                    string sid = Str(o, "series_id"), name = Str(o, "name"), cat = Str(o, "category_id");
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(name)) continue;
                    var countKey = "SERIES|" + cat;
                    itemCountByCat[countKey] = itemCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                    var (clean, year) = CleanTitleAndYear(name);
                    series.Add(new SeriesEntity
                    {
                        seriesId = sid, name = name, cleanTitle = clean, year = year,
                        posterUrl = Str(o, "cover"), categoryId = cat, tmdbId = Int(Str(o, "tmdb"), 0),
                        rating = Double(Str(o, "rating")), genres = Str(o, "genre"), lastModified = LongStr(Str(o, "last_modified"))
                    });
                }

            // Categories with no counted items keep whatever itemCount they already carried.
            foreach (var category in cats)
                if (itemCountByCat.TryGetValue(category.kind + "|" + category.categoryId, out var categoryCount))
                    category.itemCount = categoryCount;

            // No EPG programs are supplied on this path.
            Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, live, vod, series, new List<EpgProgramEntity>());
        }

        /// <summary>
        /// Parses an M3U body line by line as a small state machine. Each #EXTINF line stores
        /// pending attributes, and the next line not starting with "#" is taken as the stream URL
        /// that consumes them. The series list always stays empty on this path.
        /// </summary>
        private async Task SyncM3uToSqliteAsync(PlaylistEntity pl)
        {
            string body = await ApiHttp.GetStringAsync(pl.m3uUrl);
            var cats = new List<MediaCategoryEntity>();
            var catKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var live = new List<LiveChannelEntity>();
            var vod = new List<VodMovieEntity>();
            var series = new List<SeriesEntity>();
            var itemCountByCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Defaults used for a URL that has no preceding #EXTINF: group "General" and empty
            // logo, EPG id and name.
            string currentGroup = "General", tmpLogo = "", tmpEpgId = "", tmpName = "";
            string tmpCatchupMode = "";
            string tmpCatchupSource = "";
            int tmpCatchupDays = 0;

            if (body == null)
            {
                // A null body is treated as empty, so an empty catalog is still built.
                body = "";
            }
            using (var reader = new StringReader(body))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;

                    if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing group-title yields an empty match group, and that falls back
                        // to "General".
                        currentGroup = Regex.Match(line, "group-title=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                        if (string.IsNullOrEmpty(currentGroup)) currentGroup = "General";
                        tmpLogo = Regex.Match(line, "tvg-logo=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                        tmpEpgId = Regex.Match(line, "tvg-id=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                        tmpCatchupMode = Regex.Match(line, @"\bcatchup=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value.Trim().ToLowerInvariant();
                        // Days come from the first of catchup-days, timeshift or tvg-rec found on
                        // the line, and a non-numeric value becomes 0.
                        tmpCatchupDays = Int(Regex.Match(line, @"\b(?:catchup-days|timeshift|tvg-rec)=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value.Trim(), 0);
                        tmpCatchupSource = Regex.Match(line, @"\bcatchup-source=""([^""]*)""", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                        int commaIdx = line.LastIndexOf(',');
                        // The name is the text after the last comma, so `#EXTINF:-1
                        // tvg-id="a",News, Europe` gives "Europe". A line with no comma gives
                        // "Stream".
                        tmpName = commaIdx >= 0 ? line.Substring(commaIdx + 1).Trim() : "Stream";
                    }
                    else if (!line.StartsWith("#"))
                    {
                        // Every non-empty line not starting with "#" counts as a stream URL,
                        // whether or not an #EXTINF came before it.
                        string assignedUrl = line;
                        var itemLower = assignedUrl.ToLowerInvariant();
                        // Classification is by URL only: ".../movie/1/2/3.mkv" or anything ending
                        // in .mp4 or .mkv is VOD, and a URL ending in ".ts" or ".m3u8" is live.
                        bool isVod = itemLower.Contains("/movie/") || itemLower.EndsWith(".mp4") || itemLower.EndsWith(".mkv");
                        if (isVod)
                        {
                            // catKeys adds each kind/group pair only once. sortOrder is the index
                            // of first appearance across all kinds, so LIVE and VOD categories
                            // share one ordering.
                            if (catKeys.Add("VOD|" + currentGroup)) cats.Add(new MediaCategoryEntity { kind = "VOD", categoryId = currentGroup, name = currentGroup, sortOrder = cats.Count });
                            var countKey = "VOD|" + currentGroup;
                            itemCountByCat[countKey] = itemCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                            var (clean, year) = CleanTitleAndYear(tmpName);
                            // Stream ids are 1-based positions within each kind, so reordering the
                            // provider's list changes which id a stream gets.
                            vod.Add(new VodMovieEntity
                            {
                                streamId = (vod.Count + 1).ToString(), name = tmpName, cleanTitle = clean, year = year, posterUrl = tmpLogo, categoryId = currentGroup, streamUrl = assignedUrl
                            });
                        }
                        else
                        {
                            if (catKeys.Add("LIVE|" + currentGroup)) cats.Add(new MediaCategoryEntity { kind = "LIVE", categoryId = currentGroup, name = currentGroup, sortOrder = cats.Count });
                            var countKey = "LIVE|" + currentGroup;
                            itemCountByCat[countKey] = itemCountByCat.TryGetValue(countKey, out var countValue) ? countValue + 1 : 1;
                            // Examples: catchup="default" with no days gives catchup on for 3 days
                            // with source "mode:default|". catchup="1" with catchup-days="5" gives
                            // 5 days and the raw catchup-source. catchup="none" with days "7"
                            // gives no catchup.
                            bool disabled = tmpCatchupMode == "none" || tmpCatchupMode == "0" || tmpCatchupMode == "false" || tmpCatchupMode == "off";
                            bool catchupEnabled = !string.IsNullOrEmpty(tmpCatchupMode) && !disabled;
                            // Catchup when a mode is explicitly set (not none/0/false/off),
                            // a positive days value is provided, or a catchup source is given.
                            bool hasCatchup = !disabled && (catchupEnabled || tmpCatchupDays > 0 || !string.IsNullOrEmpty(tmpCatchupSource));
                            int normalizedCatchupDays = !hasCatchup ? 0 : (tmpCatchupDays > 0 ? tmpCatchupDays : 3);
                            // Modes other than 1/true/yes are kept by prefixing "mode:" + mode +
                            // "|" to the source; the plain "on" values store the source alone.
                            string catchupSourceValue = !hasCatchup ? "" : (catchupEnabled && tmpCatchupMode != "1" && tmpCatchupMode != "true" && tmpCatchupMode != "yes") ? ("mode:" + tmpCatchupMode + "|" + tmpCatchupSource) : tmpCatchupSource;
                            live.Add(new LiveChannelEntity
                            {
                                streamId = (live.Count + 1).ToString(), num = live.Count + 1, name = tmpName, logoUrl = tmpLogo, categoryId = currentGroup,
                                epgChannelId = tmpEpgId, hasCatchup = hasCatchup, catchupDays = normalizedCatchupDays,
                                catchupSource = catchupSourceValue, streamUrl = assignedUrl
                            });
                        }
                        // Only the name and catchup fields are reset after each URL. The logo, EPG
                        // id and group carry over to a following URL that has no #EXTINF of its
                        // own.
                        tmpName = ""; tmpCatchupMode = ""; tmpCatchupSource = ""; tmpCatchupDays = 0;
                    }
                }

                foreach (var category in cats)
                    if (itemCountByCat.TryGetValue(category.kind + "|" + category.categoryId, out var categoryCount))
                        category.itemCount = categoryCount;

                Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(pl), cats, live, vod, series, new List<EpgProgramEntity>());
            }
        }

        /// <summary>
        /// The playlist's own MAC, normalized, wins. An empty or null playlist falls back to
        /// DeviceMac.
        /// </summary>
        public string ResolveEffectiveStalkerMac(PlaylistEntity pl)
        {
            // Always prefer the per-account MAC the user typed during setup.
            string accountMac = StalkerPortalClient.NormalizeMac(pl?.macAddress ?? "");
            if (!string.IsNullOrWhiteSpace(accountMac)) return accountMac;
            return DeviceMac;
        }

        /// <summary>Resolves <c>stalker://</c> channel/vod/series URLs through the playlist's portal.</summary>
        public async Task<StalkerResolvedStream> ResolveStalkerUriAsync(string rawUrl, CancellationToken ct = default)
        {
            if (!StalkerPortalClient.TryParseStalkerUri(rawUrl, out var kind, out var playlistId, out var cmd, out var eps))
                return null;

            // The playlist id from the URL is used first. If it is zero or unknown, the active
            // playlist is used when it is STALKER, and otherwise the first STALKER playlist.
            var pl = playlistId > 0 ? State.playlists.FirstOrDefault(p => p.id == playlistId) : null;
            if (pl == null) pl = State.playlists.FirstOrDefault(p => p.id == State.activePlaylistId && p.type == "STALKER") ?? State.playlists.FirstOrDefault(p => p.type == "STALKER");
            // Returns null when no matching playlist exists or it has no portal address.
            if (pl == null || string.IsNullOrWhiteSpace(pl.serverUrl)) return null;

            string mac = ResolveEffectiveStalkerMac(pl);
            return await Stalker.ResolveCreateLinkAsync(pl.serverUrl, mac, kind, cmd, eps, ct);
        }

        private async Task RefreshStalkerAccountStatusAsync(PlaylistEntity pl)
        {
            // Status probe that only overwrites status and expiry when the portal session supplies
            // them. Errors are swallowed.
            if (pl == null || string.IsNullOrWhiteSpace(pl.serverUrl)) return;
            try
            {
                var session = await Stalker.GetOrCreateSessionAsync(pl.serverUrl, ResolveEffectiveStalkerMac(pl), false, default(CancellationToken));
                if (session != null)
                {
                    if (!string.IsNullOrWhiteSpace(session.AccountStatus)) pl.status = session.AccountStatus;
                    if (session.ExpDateEpochSec.HasValue) pl.expDateEpochSec = session.ExpDateEpochSec.Value;
                    SaveState();
                }
            }
            catch { /* best-effort UI status */ }
        }

        /// <summary>
        /// Syncs a Stalker portal playlist. It fills in a missing portal URL from the server codes,
        /// normalizes the URL and MAC onto the playlist, runs the portal catalog sync, and rebuilds
        /// SQLite only on success.
        /// </summary>
        private async Task SyncStalkerToSqliteAsync(PlaylistEntity pl)
        {
            if (pl == null) return;
            // Resolve a portal URL from the server code if the saved URL is empty.
            if (!string.IsNullOrEmpty(pl.serverCode) && string.IsNullOrWhiteSpace(pl.serverUrl))
            {
                // The server-code table is refreshed only when the code is unknown or has no
                // hosts, and then looked up again. The first host gets "/c/" appended.
                if (!ServerCodes.TryGetValue(pl.serverCode, out var entry) || entry.hosts.Count == 0)
                    await RefreshServerCodesAsync();
                if (ServerCodes.TryGetValue(pl.serverCode, out entry) && entry.hosts.Count > 0)
                    pl.serverUrl = StalkerPortalClient.NormalizeStalkerPortalUrl(entry.hosts[0]) + "/c/";
            }

            // Store the normalized portal URL on the playlist.
            string normalizedPortal = StalkerPortalClient.NormalizeStalkerPortalUrl(pl.serverUrl);
            // An empty normalization result leaves the saved URL untouched.
            if (!string.IsNullOrEmpty(normalizedPortal) && !string.Equals(pl.serverUrl, normalizedPortal, StringComparison.Ordinal))
                pl.serverUrl = normalizedPortal;

            string effectiveMac = ResolveEffectiveStalkerMac(pl);
            // Storing the effective MAC pins it to the playlist, so later resolves keep using it
            // even if DeviceMac changes.
            if (string.IsNullOrWhiteSpace(pl.macAddress) && !string.IsNullOrWhiteSpace(effectiveMac))
                pl.macAddress = effectiveMac;

            // Each progress message updates SyncMessage and bumps StateRevision. The sync cannot
            // be cancelled from here.
            var result = await Stalker.SyncCatalogAsync(
                pl,
                effectiveMac,
                msg => { SyncMessage = msg; StateRevision++; },
                CancellationToken.None);

            // Status and expiry are applied even when the sync failed, and an empty status becomes
            // "Active".
            pl.status = string.IsNullOrWhiteSpace(result.Status) ? "Active" : result.Status;
            if (result.ExpDateEpochSec.HasValue) pl.expDateEpochSec = result.ExpDateEpochSec.Value;

            // On failure the error is logged and state saved, and the existing SQLite catalog is
            // not rebuilt.
            if (!result.Success)
            {
                Console.Error.WriteLine("[ZaldaRex] Stalker sync failed: " + result.ErrorMessage);
                SaveState();
                return;
            }

            // Unlike the other two providers, this path passes the portal's EPG programs into the
            // catalog.
            Sqlite.BuildLocalSqliteCatalog(
                WinSqliteTurboManager.DbKeyForPlaylist(pl),
                result.Categories,
                result.LiveChannels,
                result.VodMovies,
                result.SeriesList,
                result.EpgPrograms);
            SaveState();
        }

        /// <summary>
        /// Reuses an existing DEMO playlist or creates one with id 999999. The demo database is
        /// rebuilt on every call, its totals are read back into the playlist's counts, and it
        /// becomes the active playlist.
        /// </summary>
        public PlaylistEntity ActivateDemoPlaylist()
        {
            var demo = State.playlists.FirstOrDefault(p => p.type == "DEMO") ?? new PlaylistEntity { id = 999999, name = "ZaldaRex 4K Showcase Demo", type = "DEMO", status = "Active" };
            // The demo is added only when no DEMO playlist exists, which also covers an empty
            // list.
            if (State.playlists.All(p => p.type != "DEMO")) State.playlists.Add(demo);
            BuildDemoSqlite(demo);
            // Item1, Item2 and Item3 are stored as the channel, movie and series counts in that
            // order.
            var counts = Sqlite.GetTotalCounts(demo);
            demo.channelCount = counts.Item1; demo.vodCount = counts.Item2; demo.seriesCount = counts.Item3;
            State.activePlaylistId = demo.id;
            SaveState();
            return demo;
        }

        /// <summary>
        /// Builds a fixed catalog of 3 live channels, 3 movies and 2 series, whose literal
        /// itemCount values match those list sizes. The EPG is generated relative to the current
        /// time, so it is always current when built.
        /// </summary>
        private void BuildDemoSqlite(PlaylistEntity demo)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var cats = new List<MediaCategoryEntity>
            {
                new MediaCategoryEntity { kind="LIVE", categoryId="live_4k", name="Live 4K & News", itemCount=3 },
                new MediaCategoryEntity { kind="VOD", categoryId="vod_imax", name="Sci-Fi & Cinema 4K", itemCount=3 },
                new MediaCategoryEntity { kind="SERIES", categoryId="ser_prestige", name="Featured Series", itemCount=2 }
            };

            var live = new List<LiveChannelEntity>
            {
                new LiveChannelEntity { streamId="d1", num=1, name="ZaldaRex 4K Cinema Live", categoryId="live_4k", epgChannelId="epg1", streamUrl="https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" },
                new LiveChannelEntity { streamId="d2", num=2, name="Tears of Steel Sci-Fi TV", categoryId="live_4k", epgChannelId="epg2", streamUrl="https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" },
                new LiveChannelEntity { streamId="d3", num=3, name="Apple Bipbop Multiaudio HLS", categoryId="live_4k", epgChannelId="epg3", streamUrl="https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_fmp4/master.m3u8" }
            };

            var vod = new List<VodMovieEntity>
            {
                new VodMovieEntity { streamId="m1", name="Tears of Steel (2012) [AR]", cleanTitle="Tears of Steel", year="2012", categoryId="vod_imax", rating=8.4, containerExtension="m3u8", streamUrl="https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" },
                new VodMovieEntity { streamId="m2", name="Sintel Open Cinema (2010)", cleanTitle="Sintel", year="2010", categoryId="vod_imax", rating=8.1, containerExtension="m3u8", streamUrl="https://bitdash-a.akamaihd.net/content/sintel/hls/playlist.m3u8" },
                new VodMovieEntity { streamId="m3", name="ZaldaRex 4K Showcase (Demo)", cleanTitle="ZaldaRex 4K Showcase", year="2024", categoryId="vod_imax", rating=7.9, containerExtension="m3u8", streamUrl="https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" }
            };

            var series = new List<SeriesEntity>
            {
                new SeriesEntity { seriesId="s1", name="Cosmos Sci-Fi Anthology", cleanTitle="Cosmos Anthology", year="2024", categoryId="ser_prestige", rating=8.8, genres="Sci-Fi, Adventure" },
                new SeriesEntity { seriesId="s2", name="Open Blender Chronicles", cleanTitle="Blender Chronicles", year="2023", categoryId="ser_prestige", rating=8.5, genres="Animation, Action" }
            };

            var epg = new List<EpgProgramEntity>();
            foreach (var ch in live)
            {
                // Three back-to-back programs per channel: now−15 min to now+30 min, +30 to +60
                // min, and +60 to +90 min, giving 9 programs in total.
                epg.Add(new EpgProgramEntity { channelEpgId = ch.epgChannelId, startEpochSec = now - 900, endEpochSec = now + 1800, title = ch.name + " — Live Now", description = "4K Adaptive Broadcast" });
                epg.Add(new EpgProgramEntity { channelEpgId = ch.epgChannelId, startEpochSec = now + 1800, endEpochSec = now + 3600, title = "Next: Cinema Behind The Scenes", description = "Upcoming Special" });
                epg.Add(new EpgProgramEntity { channelEpgId = ch.epgChannelId, startEpochSec = now + 3600, endEpochSec = now + 5400, title = "Later: Global Premiere Night", description = "Late Evening Feature" });
            }
            Sqlite.BuildLocalSqliteCatalog(WinSqliteTurboManager.DbKeyForPlaylist(demo), cats, live, vod, series, epg);
        }

        /// <summary>
        /// An unknown id does nothing. The active id and each playlist's isActive flag are updated
        /// and saved before the cloud sync starts.
        /// </summary>
        public async Task SwitchPlaylistAsync(long id)
        {
            var playlist = State.playlists.FirstOrDefault(x => x.id == id);
            if (playlist == null) return;
            State.activePlaylistId = playlist.id;
            foreach (var p in State.playlists) p.isActive = (p.id == playlist.id);
            SaveState();
            // Fire-and-forget cloud sync — don't block UI.
            _ = SyncMacPlaylistsToCloudAsync(false);
            // A catalog sync runs only when no open SQLite catalog exists for the playlist yet.
            if (Sqlite.GetOpened(playlist) == null)
            {
                await SyncPlaylistAsync(playlist.id, false, null);
            }
        }

        /// <summary>
        /// The playlist is captured before removal so the cloud report can include its details. An
        /// unknown id still saves state and reports, with a null deleted entry.
        /// </summary>
        public void DeletePlaylist(long id)
        {
            var deleted = State.playlists.FirstOrDefault(x => x.id == id);
            State.playlists.RemoveAll(x => x.id == id);
            // If the active playlist was deleted, the first remaining one becomes active, or 0
            // when none remain.
            if (State.activePlaylistId == id) State.activePlaylistId = State.playlists.FirstOrDefault()?.id ?? 0;
            SaveState();
            StateRevision++;
            _ = DeletePlaylistOnMacCloudAsync(deleted);
        }

        // ─────────────────────────────────────────────────────────────────────
        // MAC CLOUD SYNC
        // Playlists are sent to the cloud together with the device MAC;
        // demo playlists are left out.
        // ─────────────────────────────────────────────────────────────────────
        private static Dictionary<string, object> PlaylistToCloudDict(PlaylistEntity p)
        {
            // Null input yields null, and the callers filter that out or pass it on as is.
            if (p == null) return null;
            // Null fields become empty strings and type defaults to "xtream", lowercased.
            // allowedPrefixes is always sent empty.
            return new Dictionary<string, object>
            {
                ["name"] = p.name ?? "",
                ["type"] = (p.type ?? "xtream").ToLowerInvariant(),
                ["serverCode"] = p.serverCode ?? "",
                ["serverUrl"] = p.serverUrl ?? "",
                ["username"] = p.username ?? "",
                ["password"] = p.password ?? "",
                ["m3uUrl"] = p.m3uUrl ?? "",
                ["epgUrl"] = p.epgUrl ?? "",
                ["macAddress"] = p.macAddress ?? "",
                ["allowedPrefixes"] = ""
            };
        }

        // Tell the cloud that the playlist list for this MAC has changed.
        private async Task DeletePlaylistOnMacCloudAsync(PlaylistEntity deleted)
        {
            // Reports the deletion together with the full remaining list for this device. DEMO
            // playlists are excluded by a case-insensitive type check, and every failure is
            // swallowed.
            try
            {
                var remaining = State.playlists
                    .Where(p => p != null && !string.Equals(p.type, "DEMO", StringComparison.OrdinalIgnoreCase))
                    .Select(PlaylistToCloudDict)
                    .Where(d => d != null)
                    .ToList();

                var payload = new Dictionary<string, object>
                {
                    ["deviceId"] = State.deviceId ?? "",
                    ["deviceMac"] = DeviceMac,
                    ["remainingPlaylists"] = remaining,
                    ["deletedPlaylist"] = PlaylistToCloudDict(deleted),
                };
                var json = NewJson().Serialize(payload);
                // Endpoints are tried in order with an 8-second timeout each. The loop stops at
                // the first 2xx response, and a non-success status or exception moves on to the
                // next endpoint.
                foreach (var ep in CloudEndpoints())
                {
                    try
                    {
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                        using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                        using (var resp = await ApiHttp.PostAsync(ep + "/api/v2/mac/playlists/delete", content, cts.Token))
                        {
                            if (resp.IsSuccessStatusCode) break;
                        }
                    }
                    catch { /* try next endpoint */ }
                }
            }
            catch { }
        }

        // Cross-device playlist sync via Link Key.
        public async Task<Dictionary<string, object>> RequestLinkDeviceAsync(string rawKey, string sourceMac = "")
        {
            // Keys are trimmed and rejected locally below 6 characters: "4464-1596" (9) passes,
            // "12345" (5) does not.
            string key = (rawKey ?? "").Trim();
            if (key.Length < 6)
                return new Dictionary<string, object> { ["ok"] = false, ["message"] = "Enter a valid Link Key (e.g. 4464-1596)." };

            string deviceName = Environment.MachineName + " (Windows)";
            var payload = new Dictionary<string, object>
            {
                ["linkKey"] = key,
                ["sourceMac"] = sourceMac ?? "",
                ["targetDeviceId"] = State.deviceId ?? "",
                ["targetMac"] = DeviceMac,
                ["targetDeviceName"] = deviceName
            };
            var json = NewJson().Serialize(payload);
            // Each endpoint gets 10 seconds. Any HTTP response, success or error, returns at once.
            // Only exceptions such as timeouts, network errors or a non-JSON body move on to the
            // next endpoint.
            foreach (var ep in CloudEndpoints())
            {
                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var resp = await ApiHttp.PostAsync(ep + "/api/v2/link/request", content, cts.Token))
                    {
                        string body = await resp.Content.ReadAsStringAsync();
                        var root = NewJson().DeserializeObject(body) as Dictionary<string, object>;

                        // 4xx/5xx from cloud
                        if (!resp.IsSuccessStatusCode)
                        {
                            // An empty message from the error body falls back to "Link Key not
                            // found.".
                            string errMsg = Str(root, "detail", "message");
                            return new Dictionary<string, object>
                            {
                                ["ok"] = false,
                                ["message"] = string.IsNullOrEmpty(errMsg) ? "Link Key not found." : errMsg
                            };
                        }

                        // Already verified by the cloud: apply the returned result.
                        object v;
                        // Convert.ToBoolean accepts a JSON true or a "true" string. The verified
                        // result is applied and awaited before the success is reported.
                        if (root != null && root.TryGetValue("verified", out v) && Convert.ToBoolean(v))
                        {
                            await ApplyVerifiedLinkResultAsync(root);
                            return new Dictionary<string, object>
                            {
                                ["ok"] = true,
                                ["verified"] = true,
                                ["alreadyLinked"] = true,
                                ["message"] = "Device linked! Playlists & activation synced."
                            };
                        }

                        // Verification pending: hand the request details to the caller.
                        return new Dictionary<string, object>
                        {
                            ["ok"] = true,
                            ["verified"] = false,
                            ["pendingVerification"] = true,
                            ["requestId"] = Str(root, "requestId"),
                            ["sourceDeviceName"] = Str(root, "sourceDeviceName"),
                            ["expiresInSec"] = Int(Str(root, "expiresInSec"), 0),
                            ["message"] = Str(root, "message")
                        };
                    }
                }
                catch { }
            }
            // Reached only when every endpoint threw or there are no endpoints.
            return new Dictionary<string, object> { ["ok"] = false, ["message"] = "Unable to reach cloud link service." };
        }
    }

/*
 * Links this device to an account by code, fills in movie and series artwork and details, loads
 * series episodes, ranks "for you" picks, and rewrites image links to go through a proxy host. The
 * link methods post JSON to each cloud endpoint in turn. A verified reply is handed to
 * ApplyVerifiedLinkResultAsync, which adopts the returned license and playlists. Both enrichment
 * paths try a prebuilt edge JSON first, then the cloud enrich API, then a separate poster lookup.
 * Successful results are cached in the playlist overlay and saved through SaveState. Episode
 * loading branches on playlist type (DEMO, STALKER, otherwise Xtream-style credentials), and every
 * image URL is meant to pass through NormalizeMediaImageUrl.
 */
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Sends the 4-digit code and this device's id/MAC to the cloud; on
        /// success applies the returned license and playlists locally.
        /// </summary>
        public async Task<Dictionary<string, object?>> VerifyLinkDeviceAsync(string requestId, string code4)
        {
            // Keeps only the digits, so input like "1 2-3 4" becomes "1234"; null becomes empty
            // and fails the length check below.
            var cleaned = Regex.Replace(code4 ?? "", @"\D", "");
            if (cleaned.Length != 4)
            {
                return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Enter all 4 verification digits shown on your source device." };
            }
            var body = new Dictionary<string, object?>
            {
                ["requestId"] = (requestId ?? "").Trim(),
                ["code"] = cleaned,
                ["targetDeviceId"] = State.deviceId ?? "",
                ["targetMac"] = DeviceMac,
                ["targetDeviceName"] = Environment.MachineName + " (Windows)",
            };
            // The body is serialized once and the same JSON is reused for every endpoint attempt.
            var json = NewJson().Serialize(body);
            foreach (var baseUrl in CloudEndpoints())
            {
                try
                {
                    // Each endpoint gets its own 12-second budget, so the worst case grows with
                    // the number of endpoints returned by CloudEndpoints.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var resp = await ApiHttp.PostAsync($"{baseUrl}/api/v2/link/verify", content, cts.Token);
                    var raw = await resp.Content.ReadAsStringAsync();
                    // A body that is not a JSON object leaves bodyMap null;
                    // ApplyVerifiedLinkResultAsync then does nothing, but the call still reports
                    // success.
                    var bodyMap = NewJson().DeserializeObject(raw) as Dictionary<string, object?>;
                    // A non-success status is a definite answer from the server, so it returns at
                    // once and no other endpoint is tried; the server's "detail" or "message" text
                    // is shown when present.
                    if (!resp.IsSuccessStatusCode)
                    {
                        var err = Str(bodyMap, "detail", "message");
                        return new Dictionary<string, object?> { ["ok"] = false, ["message"] = string.IsNullOrEmpty(err) ? "Incorrect 4-digit code." : err };
                    }

                    // Any exception here or in the request above is caught below, and the loop
                    // moves on to the next endpoint.
                    await ApplyVerifiedLinkResultAsync(bodyMap);
                    return new Dictionary<string, object?> { ["ok"] = true, ["verified"] = true, ["message"] = "Verified! Shared playlists & activation synced." };
                }
                catch { /* try next */ }
            }
            // Reached only when every endpoint threw, for example on timeouts or unreachable
            // hosts.
            return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "Could not verify code. Try again." };
        }

        /// <summary>Declines a pending request locally and on the cloud.</summary>
        public async Task DeclineLinkRequestAsync(string requestId)
        {
            // The request is removed locally before any network call, so it leaves the pending
            // list even if every cloud call fails. Matching is by exact "requestId" string.
            PendingLinkRequests = PendingLinkRequests.Where(r => Str(r, "requestId") != requestId).ToList();
            // Bumping StateRevision tells observers of state that the pending list changed.
            StateRevision++;
            var body = new Dictionary<string, object?>
            {
                ["requestId"] = requestId ?? "",
                ["deviceMac"] = DeviceMac,
                ["deviceId"] = State.deviceId ?? "",
            };
            var json = NewJson().Serialize(body);
            // Stops at the first endpoint that answers with success; failures and timeouts (6
            // seconds each) are silently skipped.
            foreach (var baseUrl in CloudEndpoints())
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var resp = await ApiHttp.PostAsync($"{baseUrl}/api/v2/link/decline", content, cts.Token);
                    if (resp.IsSuccessStatusCode) return;
                }
                catch { }
            }
        }

        /// <summary>
        /// Applies a verified link reply: the license first, then each playlist in the reply. When
        /// at least one playlist is added, it becomes active and a background sync runs.
        /// </summary>
        private async Task ApplyVerifiedLinkResultAsync(Dictionary<string, object?> d)
        {
            if (d == null) return;
            // The license is applied against the playlist that is active before any new playlists
            // are adopted.
            if (d.TryGetValue("license", out var licObj) && licObj is Dictionary<string, object?> licMap)
                ApplyServerLicenseState(licMap, ActivePlaylist);

            // Adopt every playlist the cloud handed us; the first one added
            // becomes the active playlist.
            PlaylistEntity? firstAdded = null;
            // Runs only when "playlists" is a non-empty JSON array; rows that are not objects are
            // skipped.
            if (d.TryGetValue("playlists", out var plsObj) && plsObj is object[] plsArr && plsArr.Length > 0)
            {
                foreach (var row in plsArr)
                {
                    if (row is not Dictionary<string, object?> map) continue;
                    var added = await AddOrUpdateFromPairedPayloadAsync(0, map);
                    // Keeps the first non-null result, so a row that yields null does not stop a
                    // later row from becoming the active playlist.
                    firstAdded ??= added;
                }
            }
            if (firstAdded != null)
            {
                State.activePlaylistId = firstAdded.id;
                // Adopting a verified playlist clears the disabled-account flag, and the state is
                // saved before StateRevision is bumped.
                State.isAccountDisabled = false;
                SaveState();
                StateRevision++;
                var pl = firstAdded;
                // Runs without being awaited, so verification returns without waiting for it. The
                // steps run in order: playlist sync, admin status poll, heartbeat. Any exception
                // stops the remaining steps and is swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await SyncPlaylistAsync(pl.id);
                        await PollInstantAdminStatusAsync();
                        await SendHeartbeatTickAsync();
                    }
                    catch { }
                });
            }
        }

        // -----------------------------------------------------------------------------
        // TMDB
        // -----------------------------------------------------------------------------
        public async Task<VodMovieEntity> EnrichMovieDetailAsync(PlaylistEntity pl, VodMovieEntity movie)
        {
            // Null input is returned as is, and nothing is cached.
            if (pl == null || movie == null) return movie;
            // Locked or adult items have their artwork cleared and skip all lookups and caching.
            if (movie.isLocked || movie.isAdult)
            {
                movie.posterUrl = "";
                movie.backdropUrl = "";
                movie.clearLogoUrl = "";
                return movie;
            }
            var ov = GetOverlay(pl.id);
            // Uses the cached overlay copy only when it is fully enriched, meaning it has the
            // enriched flag, a clear logo, and a poster whose URL contains "tmdb_img/imdb/".
            if (ov.enrichedMovies.TryGetValue(movie.streamId, out var cachedEn) && cachedEn.tmdbEnriched &&
                !string.IsNullOrWhiteSpace(cachedEn.clearLogoUrl) && (cachedEn.posterUrl ?? "").Contains("tmdb_img/imdb/"))
            {
                MergeMovieEnrichment(movie, cachedEn);
                return movie;
            }
            // The movie itself is treated as complete only if it also has cast; the overlay check
            // above does not require cast.
            if (movie.tmdbEnriched && !string.IsNullOrWhiteSpace(movie.clearLogoUrl) &&
                (movie.posterUrl ?? "").Contains("tmdb_img/imdb/") && movie.cast is { Count: > 0 })
            {
                return movie;
            }

            // Kept so it can be restored if the lookups below replace the poster but no
            // "tmdb_img/imdb/" poster is found.
            var origPlaylistPoster = movie.posterUrl ?? "";
            // The query falls back to CleanTitleAndYear(name) when the clean title or year is
            // blank.
            var qTitle = !string.IsNullOrWhiteSpace(movie.cleanTitle) ? movie.cleanTitle : CleanTitleAndYear(movie.name).Item1;
            var qYear = !string.IsNullOrWhiteSpace(movie.year) ? movie.year : CleanTitleAndYear(movie.name).Item2;
            bool enrichedOk = false;

            try
            {
                // The edge file is keyed by id when one is known. Otherwise the key is the first
                // 20 characters of Sha256Hex over the lowercased trimmed title, "|" and the
                // trimmed year; for example "Alien" with year " 1979" hashes "alien|1979". With no
                // title and no id there is no edge lookup.
                string jUrl = movie.tmdbId > 0
                    ? string.Format("https://tm-cdn.media-edge.example/tmdb/id/movie_{0}.json", movie.tmdbId.Value)
                    : !string.IsNullOrWhiteSpace(qTitle)
                        ? "https://tm-cdn.media-edge.example/tmdb/q/movie_" + Sha256Hex(qTitle.Trim().ToLowerInvariant() + "|" + (qYear ?? "").Trim()).Substring(0, 20) + ".json"
                        : "";
                if (!string.IsNullOrEmpty(jUrl))
                {
                    string body = await ApiHttp.GetStringAsync(jUrl);
                    // A reply counts only if "tmdbId", or "id" when that is missing, parses to a
                    // positive number; anything else falls through to the cloud API.
                    if (NewJson().DeserializeObject(body) is Dictionary<string, object?> dict && Int(Str(dict, "tmdbId", "id"), 0) > 0)
                    {
                        ApplyTmdbDictToMovie(movie, dict);
                        enrichedOk = true;
                    }
                }
            }
            catch { }

            if (!enrichedOk)
            {
                // Cloud endpoints are tried in order, and the first one that returns a positive id
                // wins.
                foreach (var baseUrl in CloudEndpoints())
                {
                    try
                    {
                        string path = string.Format(
                            "{0}/api/v2/tmdb/enrich?media_type=movie&title={1}&year={2}&tmdb_id={3}",
                            baseUrl,
                            Uri.EscapeDataString(qTitle ?? ""),
                            Uri.EscapeDataString(qYear ?? ""),
                            movie.tmdbId ?? 0);
                        string raw = await ApiHttp.GetStringAsync(path);
                        if (NewJson().DeserializeObject(raw) is Dictionary<string, object?> d2 && Int(Str(d2, "tmdbId", "id"), 0) > 0)
                        {
                            ApplyTmdbDictToMovie(movie, d2);
                            enrichedOk = true;
                            break;
                        }
                    }
                    catch { }
                }
            }

            // Runs even when both lookups above failed, so the poster lookup alone can mark the
            // movie as enriched.
            if (!(movie.posterUrl ?? "").Contains("tmdb_img/imdb/"))
            {
                var imdbPoster = await ResolveImdbPosterUrlAsync("movie", movie.tmdbId ?? 0, qTitle, qYear);
                if (!string.IsNullOrWhiteSpace(imdbPoster))
                {
                    movie.posterUrl = NormalizeMediaImageUrl(imdbPoster);
                    enrichedOk = true;
                }
                else if (!string.IsNullOrWhiteSpace(origPlaylistPoster))
                    movie.posterUrl = NormalizeMediaImageUrl(origPlaylistPoster);
            }

            if (enrichedOk)
            {
                // The movie object itself is stored under its streamId, replacing any earlier
                // entry, and then state is saved and the revision bumped.
                ov.enrichedMovies[movie.streamId] = movie;
                SaveState();
                StateRevision++;
            }
            return movie;
        }

        /// <summary>
        /// Returns the series (enriched unless locked), its seasons sorted by number, and episodes
        /// keyed by season number. Enrichment mirrors EnrichMovieDetailAsync, then episodes are
        /// loaded according to the playlist type.
        /// </summary>
        public async Task<(SeriesEntity series, List<SeasonInfoDto> seasons, Dictionary<int, List<EpisodeItemDto>> episodes)> FetchSeriesDetailAsync(PlaylistEntity pl, SeriesEntity series)
        {
            var seasons = new List<SeasonInfoDto>();
            var epMap = new Dictionary<int, List<EpisodeItemDto>>();
            // Null input returns empty seasons and episodes and does no lookups.
            if (pl == null || series == null) return (series, seasons, epMap);
            var ov = GetOverlay(pl.id);
            // Locked or adult series still load episodes below, but their artwork and episode
            // stills are left blank.
            var lockedSeries = series.isLocked || series.isAdult;

            if (lockedSeries)
            {
                series.posterUrl = "";
                series.backdropUrl = "";
                series.clearLogoUrl = "";
            }
            else if (ov.enrichedSeries.TryGetValue(series.seriesId, out var cachedSeries) && cachedSeries.tmdbEnriched &&
                     !string.IsNullOrWhiteSpace(cachedSeries.clearLogoUrl) && (cachedSeries.posterUrl ?? "").Contains("tmdb_img/imdb/"))
            {
                // Unlike the movie path, a series without cast is not re-fetched when its overlay
                // copy is complete.
                MergeSeriesEnrichment(series, cachedSeries);
            }
            else
            {
                var origSeriesPoster = series.posterUrl ?? "";
                var sqTitle = !string.IsNullOrWhiteSpace(series.cleanTitle) ? series.cleanTitle : CleanTitleAndYear(series.name).Item1;
                var sqYear = !string.IsNullOrWhiteSpace(series.year) ? series.year : CleanTitleAndYear(series.name).Item2;
                bool enrichedOk = false;
                try
                {
                    // Uses the same edge-key scheme as the movie path, with a "tv_" prefix, for
                    // example "tv_" plus 20 characters of the hash of "title|year".
                    string jUrl = series.tmdbId > 0
                        ? string.Format("https://tm-cdn.media-edge.example/tmdb/id/tv_{0}.json", series.tmdbId.Value)
                        : !string.IsNullOrWhiteSpace(sqTitle)
                            ? "https://tm-cdn.media-edge.example/tmdb/q/tv_" + Sha256Hex(sqTitle.Trim().ToLowerInvariant() + "|" + (sqYear ?? "").Trim()).Substring(0, 20) + ".json"
                            : "";
                    if (!string.IsNullOrEmpty(jUrl))
                    {
                        string body = await ApiHttp.GetStringAsync(jUrl);
                        if (NewJson().DeserializeObject(body) is Dictionary<string, object?> dict && Int(Str(dict, "tmdbId", "id"), 0) > 0)
                        {
                            ApplyTmdbDictToSeries(series, dict);
                            enrichedOk = true;
                        }
                    }
                }
                catch { }
                if (!enrichedOk)
                {
                    foreach (var baseUrl in CloudEndpoints())
                    {
                        try
                        {
                            string path = string.Format(
                                "{0}/api/v2/tmdb/enrich?media_type=tv&title={1}&year={2}&tmdb_id={3}",
                                baseUrl,
                                Uri.EscapeDataString(sqTitle ?? ""),
                                Uri.EscapeDataString(sqYear ?? ""),
                                series.tmdbId ?? 0);
                            string raw = await ApiHttp.GetStringAsync(path);
                            if (NewJson().DeserializeObject(raw) is Dictionary<string, object?> d2 && Int(Str(d2, "tmdbId", "id"), 0) > 0)
                            {
                                ApplyTmdbDictToSeries(series, d2);
                                enrichedOk = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                if (!(series.posterUrl ?? "").Contains("tmdb_img/imdb/"))
                {
                    var imdbPoster = await ResolveImdbPosterUrlAsync("tv", series.tmdbId ?? 0, sqTitle, sqYear);
                    if (!string.IsNullOrWhiteSpace(imdbPoster))
                    {
                        series.posterUrl = NormalizeMediaImageUrl(imdbPoster);
                        enrichedOk = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(origSeriesPoster))
                        series.posterUrl = NormalizeMediaImageUrl(origSeriesPoster);
                }
                // Caches and saves only after a successful lookup; unlike the movie path,
                // StateRevision is not bumped here.
                if (enrichedOk)
                {
                    ov.enrichedSeries[series.seriesId] = series;
                    SaveState();
                }
            }

            // DEMO
            if (pl.type == "DEMO")
            {
                // DEMO playlists get one fixed season of three sample episodes, and no provider is
                // contacted.
                seasons.Add(new SeasonInfoDto { seasonNumber = 1, name = "Season 1", episodeCount = 3 });
                epMap[1] = new List<EpisodeItemDto>
                {
                    new EpisodeItemDto { id="ep1", seriesId=series.seriesId, seasonNumber=1, episodeNumber=1, title="Episode 1 — Awakening", durationSecs=1800, containerExtension="m3u8", streamUrl="https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8" },
                    new EpisodeItemDto { id="ep2", seriesId=series.seriesId, seasonNumber=1, episodeNumber=2, title="Episode 2 — Horizon", durationSecs=1920, containerExtension="m3u8", streamUrl="https://bitdash-a.akamaihd.net/content/sintel/hls/playlist.m3u8" },
                    new EpisodeItemDto { id="ep3", seriesId=series.seriesId, seasonNumber=1, episodeNumber=3, title="Episode 3 — Finale", durationSecs=2100, containerExtension="m3u8", streamUrl="https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8" },
                };
                return (series, seasons, epMap);
            }

            // STALKER
            if (pl.type == "STALKER")
            {
                // The portal lookup uses the effective MAC for this playlist and passes along the
                // overlay and lock flag; its season and episode results are returned directly.
                var res = await Stalker.FetchSeriesDetailAsync(pl, ResolveEffectiveStalkerMac(pl), series, ov, lockedSeries);
                return (series, res.Item1, res.Item2);
            }

            // XTREAM
            if (!string.IsNullOrEmpty(pl.serverUrl) && !string.IsNullOrEmpty(pl.username))
            {
                try
                {
                    string baseUrl = pl.serverUrl.TrimEnd('/');
                    string user = Uri.EscapeDataString(pl.username);
                    string pass = Uri.EscapeDataString(pl.password);
                    // The escaped user and password are reused in each stream URL below, so stream
                    // paths carry the escaped forms.
                    string apiUrl = baseUrl + "/player_api.php?username=" + user + "&password=" + pass + "&action=get_series_info&series_id=" + Uri.EscapeDataString(series.seriesId);
                    string body = await ApiHttp.GetStringAsync(apiUrl);
                    if (NewJson().DeserializeObject(body) is Dictionary<string, object?> root)
                    {
                        List<KeyValuePair<string, object?[]>> seasonGroups = new List<KeyValuePair<string, object?[]>>();
                        // Provider replies come in three shapes, and each becomes a list of
                        // (season key, episode array) pairs so one loop can handle them all.
                        if (root.TryGetValue("episodes", out var epsObj))
                        {
                            // Shape one is an object keyed by season, such as
                            // {"1":[...],"2":[...]}; entries whose value is not an array are
                            // skipped.
                            if (epsObj is Dictionary<string, object?> rootDict)
                            {
                                foreach (var kv in rootDict)
                                    if (kv.Value is object?[] arr)
                                        seasonGroups.Add(new KeyValuePair<string, object?[]>(kv.Key, arr));
                            }
                            else if (epsObj is object?[] rootArr)
                            {
                                // Shape two is an array of arrays; season numbers come from
                                // position, so [[...],[...]] becomes seasons "1" and "2".
                                if (rootArr.Length > 0 && rootArr.All(o => o is object?[]))
                                {
                                    for (int i = 0; i < rootArr.Length; i++)
                                        seasonGroups.Add(new KeyValuePair<string, object?[]>((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), (object?[])rootArr[i]));
                                }
                                else
                                {
                                    // Shape three is a flat array of episode objects grouped by
                                    // their "season" field; a missing or unreadable season goes to
                                    // season 1.
                                    foreach (var grp in rootArr.OfType<Dictionary<string, object?>>()
                                                              .GroupBy(e => Int(Str(e, "season"), 1)))
                                    {
                                        seasonGroups.Add(new KeyValuePair<string, object?[]>(grp.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), grp.Cast<object?>().ToArray()));
                                    }
                                }
                            }
                        }

                        if (seasonGroups.Count > 0)
                        {
                            foreach (var kv in seasonGroups)
                            {
                                // A season key that does not parse becomes season 1, so several
                                // such groups merge into that season's list.
                                int sNum = Int(kv.Key, 1);
                                object?[] arr = kv.Value;
                                // An earlier group with the same number is extended rather than
                                // replaced, so episodes from duplicate season keys are combined.
                                var epList = epMap.TryGetValue(sNum, out var existing) ? existing : new List<EpisodeItemDto>();
                                foreach (var e in arr.OfType<Dictionary<string, object?>>())
                                {
                                    string id = Str(e, "id");
                                    // Episodes without an id are skipped because the id is needed
                                    // for both the stream URL and the watch-progress lookup.
                                    if (string.IsNullOrEmpty(id)) continue;
                                    string cExt = Str(e, "container_extension");
                                    if (string.IsNullOrEmpty(cExt)) cExt = "mp4";
                                    Dictionary<string, object?>? info = e.TryGetValue("info", out var infoObj) ? infoObj as Dictionary<string, object?> : null;
                                    // Watch progress comes from the overlay by episode id; with no
                                    // match, both progress fields are 0.
                                    var watch = ov.episodeWatches.FirstOrDefault(w => w.episodeId == id);
                                    epList.Add(new EpisodeItemDto
                                    {
                                        id = id,
                                        seriesId = series.seriesId,
                                        seasonNumber = Int(Str(e, "season"), sNum),
                                        episodeNumber = Int(Str(e, "episode_num"), epList.Count + 1),
                                        title = string.IsNullOrEmpty(Str(e, "title"))
                                            ? string.Format("Episode {0}", epList.Count + 1)
                                            : Str(e, "title"),
                                        overview = Str(info, "plot", "overview"),
                                        stillUrl = lockedSeries ? "" : NormalizeMediaImageUrl(Str(info, "movie_image")),
                                        durationSecs = Int(Str(info, "duration_secs"), 0),
                                        rating = Double(Str(info, "rating")),
                                        containerExtension = cExt,
                                        streamUrl = baseUrl + "/series/" + user + "/" + pass + "/" + id + "." + cExt,
                                        watchProgressMs = watch?.watchProgressMs ?? 0,
                                        watchDurationMs = watch?.watchDurationMs ?? 0,
                                    });
                                }
                                // Sorting by episode number happens after all entries are added,
                                // so the positional fallbacks above come from the reply's order.
                                epList = epList.OrderBy(e => e.episodeNumber).ToList();
                                if (epList.Count > 0)
                                {
                                    epMap[sNum] = epList;
                                    // Any earlier entry for this season number is replaced so the
                                    // count reflects the merged list; seasons that end up empty
                                    // are left out entirely.
                                    seasons.RemoveAll(s => s.seasonNumber == sNum);
                                    seasons.Add(new SeasonInfoDto
                                    {
                                        seasonNumber = sNum,
                                        name = string.Format("Season {0}", sNum),
                                        episodeCount = epList.Count,
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the error is only logged; seasons and episodes gathered
                    // before the failure are still returned.
                    Console.Error.WriteLine("[ZaldaRex] get_series_info failed: " + ex.Message);
                }
            }

            seasons = seasons.OrderBy(s => s.seasonNumber).ToList();
            return (series, seasons, epMap);
        }

        // -----------------------------------------------------------------------------
        // ForYou
        // -----------------------------------------------------------------------------
        public (List<VodMovieEntity> movies, string movieReason, List<SeriesEntity> series, string seriesReason) ComputeForYou(PlaylistEntity pl)
        {
            // Ranks up to 24 unlocked movies and 24 unlocked series, and returns one shared reason
            // string for both lists.
            if (pl == null) return (new List<VodMovieEntity>(), "", new List<SeriesEntity>(), "");
            var ov = GetOverlay(pl.id);
            // The subtitle preference is used only for the reason text. "auto" or "off" falls back
            // to the app language, and if that is also "auto", Arabic is used.
            string subPref = (State.settings.defaultSubtitleLanguage ?? "auto").ToUpperInvariant();
            if (subPref == "AUTO" || subPref == "OFF")
                subPref = (State.settings.appLanguage ?? "en").ToUpperInvariant();
            if (subPref == "AUTO") subPref = "AR";
            var allMovies = Sqlite.QueryMovies(pl, ov, "ALL", "", "TOP_RATED", 320);
            var allSeries = Sqlite.QuerySeries(pl, ov, "ALL", "", "TOP_RATED", 320);
            // Genres come from cached enriched movies that have been watched, meaning resumed past
            // 15 seconds or played at least once. Genres are split on ',' and '/', and names of
            // two characters or fewer are dropped; only the first is used in the reason.
            var watchedGenres = ov.enrichedMovies.Values.Where(m => (m.resumePositionSec ?? 0) > 15 || m.playCount > 0)
                .SelectMany(m => (m.genres ?? "").Split(',', '/'))
                .Select(g => g.Trim().ToLowerInvariant())
                .Where(g => g.Length > 2).Distinct().Take(5).ToList();
            // For example, a watched movie with genres "action/drama" and an AUTO preference gives
            // "Matched: Action • Arabic Subtitles"; with no watched genres the text is just the
            // subtitle part.
            var reason = string.Format(
                "Matched: {0}{1}",
                watchedGenres.Count > 0
                    ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(watchedGenres[0]) + " • "
                    : "",
                subPref == "AR" ? "Arabic Subtitles" : subPref + " Subtitles");
            // Score is the rating (anything under 1 counts as 0.1) plus 12 if the movie was
            // watched. For example, a watched 7.5 scores 19.5 and ranks above an unwatched 9.0.
            var movies = allMovies.Where(m => !m.isLocked)
                .OrderByDescending(m => (m.rating < 1 ? 0.1 : m.rating) + ((m.resumePositionSec ?? 0) > 15 || m.playCount > 0 ? 12.0 : 0))
                .Take(24).ToList();
            // Series score is the rating plus 3.2 when a metadata id is known, so a 7.0 with an id
            // (10.2) ranks above an 8.0 without one.
            var series = allSeries.Where(s => !s.isLocked)
                .OrderByDescending(s => (s.rating < 1 ? 0.1 : s.rating) + ((s.tmdbId ?? 0) > 0 ? 3.2 : 0))
                .Take(24).ToList();
            return (movies, reason, series, reason);
        }

        // -----------------------------------------------------------------------------
        // URL NORMALIZER
        // -----------------------------------------------------------------------------
        public static string NormalizeMediaImageUrl(string rawUrl)
        {
            // Blank input returns an empty string.
            if (string.IsNullOrWhiteSpace(rawUrl)) return "";
            var t = rawUrl.Trim().Replace("\\/", "/").Replace(" ", "%20");
            // Protocol-relative links get https. A "/t/p/..." path is prefixed with the image
            // host. A bare file name of 18 or more letters and digits with an image extension is
            // placed under the host's "/t/p/w500" path.
            if (t.StartsWith("//")) t = "https:" + t;
            else if (t.StartsWith("/t/p/")) t = "https://tm-img.media-edge.example" + t;
            else if (Regex.IsMatch(t, @"^/[A-Za-z0-9]{18,}\.(jpg|jpeg|png|webp)$", RegexOptions.IgnoreCase))
                t = "https://tm-img.media-edge.example/t/p/w500" + t;

            // Anything still without an http or https scheme is returned as it stands, with no
            // proxying.
            if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return t;

            // URLs matched by TmdbImgHostRegex have their first match rewritten to the proxy
            // host's "/t/p/" path instead of being wrapped.
            if (TmdbImgHostRegex.IsMatch(t))
                return TmdbImgHostRegex.Replace(t, "https://tm-img.media-edge.example/t/p/", 1);

            // URLs longer than 750 characters are returned unchanged; for a 750-character ASCII
            // URL, the "u" value below would already be 1000 characters.
            if (t.Length > 750) return t;
            try
            {
                var uri = new Uri(t);
                var host = (uri.Host ?? "").ToLowerInvariant();
                // The proxy's own domains, ".local" and ".internal" names, and hosts matched by
                // PrivateHostRegex are returned unchanged.
                if (string.IsNullOrEmpty(host) || host == "tm-img.media-edge.example" || host.EndsWith(".media-edge.example") || host.EndsWith(".player-home.example") || host == "player-home.example" ||
                    host.EndsWith(".local") || host.EndsWith(".internal") || PrivateHostRegex.IsMatch(host))
                    return t;

                byte[] logicalBytes = Encoding.UTF8.GetBytes(t);
                byte[] hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    hash = sha.ComputeHash(logicalBytes);
                var sb = new StringBuilder(24);
                // The proxy file name is the first 12 bytes of the SHA-256 of the URL as 24
                // lowercase hex characters, so the same URL always maps to the same name.
                for (int i = 0; i < 12; i++) sb.Append(hash[i].ToString("x2"));

                // The extension is read from the lowercased path without the query, so
                // ".../A.PNG?s=1" gives "png"; unknown extensions default to "jpg".
                var path = uri.AbsolutePath.ToLowerInvariant();
                var ext = path.EndsWith(".png") ? "png" : path.EndsWith(".webp") ? "webp" :
                    path.EndsWith(".svg") ? "svg" : path.EndsWith(".gif") ? "gif" : "jpg";
                // The original URL travels in the "u" parameter as URL-safe base64 ('+' becomes
                // '-', '/' becomes '_', padding removed).
                var b64 = Convert.ToBase64String(logicalBytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
                return $"https://tm-img.media-edge.example/ext/{sb}.{ext}?u={b64}";
            }
            catch { return t; }
        }
    }

/*
 * Gathers provider and cloud data for the player. It merges the provider's live, movie and series
 * category lists into one JSON document, downloads a section's binary data from the first cloud
 * endpoint that answers, and ranks movies and series by a rating-based taste score. The programme
 * guide lookup posts the channel's details to each cloud endpoint in turn. It keeps results in a
 * shared cache keyed by playlist and channel, with different lifetimes for found, empty and
 * unreachable outcomes. Endpoints are tried in the order CloudEndpoints yields them, and a failing
 * endpoint just moves on to the next.
 */
    public partial class CloudAndIptvManager
    {
        /// <summary>
        /// Returns the body of the first successful response. A non-success status or an exception
        /// moves on to the next endpoint, and null comes back when none succeed or there are none.
        /// </summary>
        private async Task<byte[]> DownloadTurboFastSectionAsync(string code, string sec)
        {
            foreach (string ep in CloudEndpoints())
            {
                try
                {
                    using HttpResponseMessage r = await BulkHttp.GetAsync(ep + "/api/v2/turbo/fast/" + Uri.EscapeDataString(code) + "?section=" + sec);
                    if (!r.IsSuccessStatusCode)
                    {
                        continue;
                    }
                    return await r.Content.ReadAsByteArrayAsync();
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The three requests are awaited one after another, so the categories array holds live,
        /// then vod, then series entries. A failed request yields "[]", and that kind then
        /// contributes nothing instead of stopping the others.
        /// </summary>
        private async Task<string> FetchProviderCategoriesJsonAsync(string api)
        {
            List<MediaCategoryEntity> cats = new List<MediaCategoryEntity>();
            JavaScriptSerializer js = NewJson();
            Func<string, Task<string>> fetch = async delegate(string sfx)
            {
                try
                {
                    return await ApiHttp.GetStringAsync(api + sfx);
                }
                catch
                {
                    return "[]";
                }
            };
            Action<string, string> add = delegate(string raw, string kind)
            {
                // Anything that is not a JSON array, such as an error object, adds nothing.
                object[] arr = js.DeserializeObject(raw) as object[];
                if (arr != null)
                {
                    // sortOrder restarts at 0 for each kind and advances only for kept entries, so
                    // for ids A, (missing), B the orders are 0 and 1.
                    int so = 0;
                    foreach (Dictionary<string, object> d in arr.OfType<Dictionary<string, object>>())
                    {
                        string cid = Str(d, "category_id");
                        string nm = Str(d, "category_name");
                        if (!string.IsNullOrEmpty(cid) && !string.IsNullOrEmpty(nm))
                        {
                            cats.Add(new MediaCategoryEntity
                            {
                                kind = kind,
                                categoryId = cid,
                                name = nm,
                                sortOrder = so++,
                                isAdult = WinSqliteTurboManager.IsAdultText(nm)
                            });
                        }
                    }
                }
            };
            add(await fetch("get_live_categories"), "live");
            add(await fetch("get_vod_categories"), "vod");
            add(await fetch("get_series_categories"), "series");
            return js.Serialize(new { categories = cats });
        }

        /// <summary>
        /// Either a watch record keyed by the movie's streamId or its presence in the favourites is
        /// enough.
        /// </summary>
        private static bool IsWatchedOrFavoriteMovie(PlaylistUserOverlay ov, VodMovieEntity m)
        {
            return ov.movieWatches.ContainsKey(m.streamId) || ov.favMovies.Contains(m.streamId);
        }

        /// <summary>
        /// Starts from the rating and adds bonuses found by substring search in the lower-cased
        /// name, category and genres joined with spaces. For "AR", any of several fixed keywords,
        /// including the bare letters "ar", adds 4.5, so rating 7.0 for "Star Trek" gives 11.5. Any
        /// other preference adds 3.5 when its lower-cased code appears. Each watched genre found
        /// adds 3.8, and genres are compared as given, so only lower-case genre strings can match.
        /// </summary>
        private static double ScoreForTaste(string subPref, List<string> watchedGenres, string name, string cat, string genres, double rating)
        {
            double score = rating;
            string text = (name + " " + cat + " " + genres).ToLowerInvariant();
            // The comparison with "AR" is case-sensitive, so a lower-case "ar" preference can only
            // earn 3.5 through the next branch.
            if (subPref == "AR" && (text.Contains("ar") || text.Contains("مترجم") || text.Contains("عرب") || text.Contains("netflix") || text.Contains("4k")))
            {
                score += 4.5;
            }
            else if (text.Contains(subPref.ToLowerInvariant()))
            {
                score += 3.5;
            }
            foreach (string g in watchedGenres)
            {
                if (text.Contains(g))
                {
                    score += 3.8;
                }
            }
            return score;
        }

        /// <summary>
        /// Movies and series go through the same scoring, so their scores can be ranked together.
        /// </summary>
        private static double ScoreMovieForTaste(string subPref, List<string> watchedGenres, VodMovieEntity m)
        {
            return ScoreForTaste(subPref, watchedGenres, m.name, m.categoryName, m.genres, m.rating);
        }

        private static double ScoreSeriesForTaste(string subPref, List<string> watchedGenres, SeriesEntity s)
        {
            return ScoreForTaste(subPref, watchedGenres, s.name, s.categoryName, s.genres, s.rating);
        }

        /// <summary>
        /// EPG from cloud <c>/api/v2/epg/resolve-channel</c>, cached per channel; a 15m cache entry when no endpoint answers.
        /// </summary>
        public async Task<List<EpgProgramEntity>> ResolveEpgViaCloudAsync(PlaylistEntity pl, string streamId, string channelName, string categoryName, string epgChannelId)
        {
            List<EpgProgramEntity> result = new List<EpgProgramEntity>();
            // DEMO playlists, in any letter case, get no lookup, and nothing is cached for them.
            if (pl == null || string.Equals(pl.type, "DEMO", StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }
            string nm = (channelName ?? "").Trim();
            // Names shorter than two characters after trimming are not looked up.
            if (nm.Length < 2)
            {
                return result;
            }
            long nowEp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long nowSec = nowEp / 1000L;
            // Same channel in another playlist or category gets its own entry, and epgChannelId is
            // not part of the key. Example: "7|101|bbc one|news".
            string cacheKey = $"{pl.id}|{streamId ?? ""}|{nm.ToLowerInvariant()}|{(categoryName ?? "").Trim().ToLowerInvariant()}";
            // An entry counts only while now, in epoch milliseconds, is before its expiry in
            // Item1.
            if (_cloudEpgCache.TryGetValue(cacheKey, out var c) && nowEp < c.Item1)
            {
                // A fresh empty entry is a remembered miss or outage, returned without any
                // request.
                if (c.Item2.Count == 0)
                {
                    return result;
                }
                // Keeps programmes ending within the last two hours or later, matching pastHours:
                // with nowSec 100000, those ending after 92800 stay. If all have ended, the entry
                // is ignored and the guide is fetched again.
                List<EpgProgramEntity> cachedOk = c.Item2.Where((EpgProgramEntity p) => p.endEpochSec > nowSec - 7200).ToList();
                if (cachedOk.Count > 0)
                {
                    return cachedOk;
                }
            }
            // Past 2048 entries, the whole cache is emptied rather than trimmed.
            if (_cloudEpgCache.Count > 2048)
            {
                _cloudEpgCache.Clear();
            }
            string body;
            {
                JavaScriptSerializer js = NewJson();
                Dictionary<string, object> payload = new Dictionary<string, object>();
                // The request caps the name at 180 characters, but the cache key uses the full
                // name.
                payload["channelName"] = nm.Length > 180 ? nm.Substring(0, 180) : nm;
                payload["categoryName"] = (categoryName ?? "").Trim();
                payload["epgId"] = (epgChannelId ?? "").Trim();
                payload["pastHours"] = 2;
                payload["futureHours"] = 24;
                body = js.Serialize(payload);
            }
            // Programmes are tagged with the trimmed guide id, or "xtream_" plus the stream id
            // when no guide id is given.
            string canon = !string.IsNullOrWhiteSpace(epgChannelId) ? epgChannelId.Trim() : "xtream_" + streamId;
            bool requestSucceeded = false;
            foreach (string endpoint in CloudEndpoints())
            {
                // Each endpoint gets 3.5 seconds; a timeout cancels the post, and the catch moves
                // on to the next endpoint.
                try
                {
                    using CancellationTokenSource timeout = new CancellationTokenSource(3500);
                    using HttpResponseMessage response = await ApiHttp.PostAsync(
                        endpoint + "/api/v2/epg/resolve-channel",
                        new StringContent(body, Encoding.UTF8, "application/json"),
                        timeout.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    string raw = await response.Content.ReadAsStringAsync();
                    // A body that is valid JSON but not an object moves on without marking
                    // success.
                    Dictionary<string, object> obj = NewJson().DeserializeObject(raw) as Dictionary<string, object>;
                    if (obj == null)
                    {
                        continue;
                    }

                    // From here the endpoint counts as answered. If a later step throws and every
                    // remaining endpoint fails, no short outage entry is written.
                    requestSucceeded = true;
                    // Only a real boolean true counts; a missing value or a string leaves the list
                    // empty.
                    bool matched = obj.TryGetValue("matched", out object mObj) && mObj is bool && (bool)mObj;
                    List<EpgProgramEntity> built = new List<EpgProgramEntity>();
                    if (matched && obj.TryGetValue("programs", out object pObj) && pObj is object[] arr)
                    {
                        // Ids count from 1 within this response only.
                        long seq = 1L;
                        foreach (Dictionary<string, object> it in arr.OfType<Dictionary<string, object>>())
                        {
                            long a = Long(it, "start");
                            long z = Long(it, "end");
                            string t = Str(it, "title");
                            string d = Str(it, "desc");
                            // Entries need a positive start, an end after the start and a
                            // non-empty title; the rest are dropped.
                            if (a > 0 && z > a && !string.IsNullOrEmpty(t))
                            {
                                built.Add(new EpgProgramEntity
                                {
                                    id = seq++,
                                    playlistId = pl.id,
                                    channelEpgId = canon,
                                    title = t,
                                    description = d,
                                    startEpochSec = a,
                                    endEpochSec = z
                                });
                            }
                        }
                    }
                    long ttl = built.Count > 0 ? 21600000L : 14400000L; // 6h hit / 4h miss
                    // A miss is stored as an empty list, which the cache check returns without
                    // retrying until it expires.
                    _cloudEpgCache[cacheKey] = (nowEp + ttl, built);
                    return built;
                }
                catch
                {
                }
            }
            if (!requestSucceeded)
            {
                _cloudEpgCache[cacheKey] = (nowEp + 900000, result);
            }
            return result;
        }
    }
}
