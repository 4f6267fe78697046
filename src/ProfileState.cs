/*
 * Profile, cloud sync and player data classes. JavaScriptSerializer writes the profile state to
 * disk (SaveState) and reads it back at start, and the cloud sync payload travels the same way, so
 * every persisted member is a public settable field with the name the code and the web UI use.
 */
using System.Collections.Generic;

namespace SolneVo
{
    public class PersistentProfileState {
        public string deviceId, licenseType, activateUrl, disabledSupportUrl;
        public long activePlaylistId, trialStartedAt, licenseExpiresAt, lastServerTimeSec, lastAppliedDeletedAt, lastAppliedOverrideAt, lastAppliedOverrideVersion;
        public bool isAccountDisabled, isFreeMode, isTrialExpired;
        public PlayerSettings settings = new PlayerSettings();
        public List<PlaylistEntity> playlists = new List<PlaylistEntity>();
        public Dictionary<string, PlaylistUserOverlay> overlays = new Dictionary<string, PlaylistUserOverlay>();
        public List<MultiViewSlotRef> multiViewSlots = new List<MultiViewSlotRef>();
    }

    public class PlayerSettings {
        public string accentTheme, aspectRatio, bufferProfile, defaultStreamFormat, defaultSubtitleLanguage, defaultAudioLanguage, appLanguage, hiddenHomeSections, engineMode, audioSoundMode;
        public string parentalPin = "0000";
        public int homeLayoutVersion, subtitleFontSizeSp, audioBoostPercent;
        public bool tunneledPlayback, autoFrameRate, audioPassthrough, subtitleBackgroundEnabled, setupWizardCompleted;
    }

    public class CloudSyncData {
        public string credKey, accountUsername, accountPassword, parentalPin, defaultSubtitleLanguage, defaultAudioLanguage;
        public long updatedAt;
        public List<PlaylistEntity> playlists;
        public List<string> favoriteChannelIds, favoriteMovieIds, favoriteSeriesIds, recentChannelStreamIds;
        public List<string> removedFavoriteChannelIds, removedFavoriteMovieIds, removedFavoriteSeriesIds, removedMovieWatchIds, removedSeriesWatchIds;
        public List<CloudMovieProgress> movieWatchProgress;
        public List<EpisodeWatchEntity> episodeWatches;
        public List<UserMediaControlEntity> mediaControls;
    }

    public class CloudMovieProgress {
        public string streamId; public long progressMs, durationMs, lastWatchedAt;
    }

    public class PairingStateDto {
        public string code, pairUrl, status; public bool isLoading; public List<string> challengeNumbers;
    }

    public class ServerCodeEntry {
        public string code, label, turboDbUrl, turboStorageDbUrl, turboDbMetaUrl; public long updatedAt;
        public List<string> hosts = new List<string>();
    }

    public class OfflineActorRecord {
        public int id; public string name, normName, profileUrl, knownFor;
        public List<int> movieTmdbIds = new List<int>(), tvTmdbIds = new List<int>();
        public List<string> movieTitles = new List<string>(), tvTitles = new List<string>();
    }

    public class MultiViewSlotRef {
        public int slotIndex; public long playlistId; public string streamId;
    }

    public class NativePlaybackRequest {
        public string Url { get; set; }
        public string OriginalUrl { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string UserAgent { get; set; }
        public string Referer { get; set; }
        public string LogoUrl { get; set; }
        public string ClearLogoUrl { get; set; }
        public string AccentTheme { get; set; }
        public string AspectRatio { get; set; }
        public string BufferProfile { get; set; }
        public string NextEpisodeLabel { get; set; }
        public string NowTitle { get; set; }
        public string NowTime { get; set; }
        public string NextTitle { get; set; }
        public string NextTime { get; set; }
        public string LaterTitle { get; set; }
        public string LaterTime { get; set; }
        public string SportEventTitle { get; set; }
        public bool IsLive { get; set; }
        public bool IsCatchup { get; set; }
        public bool IsSeries { get; set; }
        public long StartMs { get; set; }
        public int SeasonNumber { get; set; }
        public int EpisodeNumber { get; set; }
        public double LiveProgress { get; set; }
        public List<string> ExternalSubs { get; set; } = new List<string>();
        public List<NativeSportChannelOption> SportChannels { get; set; } = new List<NativeSportChannelOption>();
    }
}
