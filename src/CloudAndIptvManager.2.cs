/*
 * Resolves cloud service hosts and provider server codes, runs the remote pairing session with the
 * web portal, and derives the keys used for cloud profile backups. Hosts come from a dotted record
 * parsed by ParsePtrRecord, and server codes from a catalog fetched by RefreshServerCodesAsync;
 * both write into the shared Hosts and ServerCodes. StartPairingSessionAsync creates a session and
 * starts PollPairingLoopAsync. That loop runs portal commands through ExecutePairingCommandAsync
 * and AddOrUpdateFromPairedPayloadAsync, then acknowledges them. Every pairing state change bumps
 * StateRevision. The Derive* methods turn playlist fields into stable ACCT-, CRED- and LINK- keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolneVo;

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
									await ExecutePairingCommandAsync(cOb);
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
			// A new playlist's id is the current Unix time in milliseconds.
			pl = new PlaylistEntity { id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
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
