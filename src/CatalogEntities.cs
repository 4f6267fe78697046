/*
 * Catalogue data classes: playlists and the user's overlay on them, live channels, guide entries,
 * movies, series, categories, media controls, platform summaries and series detail rows. Names
 * stay camelCase because JavaScriptSerializer hands these objects to the web UI as they are.
 */
using System;
using System.Collections.Generic;

namespace SolneVo
{
    public class PlaylistEntity {
        public long id; public string name, type, status, serverCode, serverUrl, m3uUrl, epgUrl, macAddress, username, password, allowedPrefixes, streamFormat, serverHosts;
        public bool isActive; public long? expDateEpochSec; public long lastSyncedAt; public int activeConnections, maxConnections, channelCount, vodCount, seriesCount;
        public string customTurboKey, customTurboHash, customTurboDbUrl, customTurboStorageUrl, customTurboMetaUrl; public long customTurboBuiltAt;
    }

    /// <summary>
    /// Per-playlist user state. The collections start empty (case-insensitive like GetOverlay
    /// makes them), so a fresh overlay for "no playlist" can be read without null checks.
    /// </summary>
    public class PlaylistUserOverlay {
        public HashSet<string> favChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase), favMovies = new HashSet<string>(StringComparer.OrdinalIgnoreCase), favSeries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, long> recentChannels = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CloudMovieProgress> movieWatches = new Dictionary<string, CloudMovieProgress>(StringComparer.OrdinalIgnoreCase);
        public List<EpisodeWatchEntity> episodeWatches = new List<EpisodeWatchEntity>();
        public List<UserMediaControlEntity> mediaControls = new List<UserMediaControlEntity>();
        public Dictionary<string, VodMovieEntity> enrichedMovies = new Dictionary<string, VodMovieEntity>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SeriesEntity> enrichedSeries = new Dictionary<string, SeriesEntity>(StringComparer.OrdinalIgnoreCase);
        public List<string> removedFavChannels = new List<string>(), removedFavMovies = new List<string>(), removedFavSeries = new List<string>(), removedMovieWatches = new List<string>(), removedSeriesWatches = new List<string>();
    }

    /// <summary>The TMDB enrichment fields that movies and series share.</summary>
    public abstract class TmdbEnrichedEntity {
        public string year, posterUrl, backdropUrl, clearLogoUrl, plot, tagline, genres, director, trailerKey;
        public int? tmdbId; public double rating; public List<CastMemberDto> cast = new List<CastMemberDto>(); public bool tmdbEnriched;
    }

    public class VodMovieEntity : TmdbEnrichedEntity {
        public string uid, streamId, name, cleanTitle, categoryId, categoryName, containerExtension, streamUrl;
        public long playlistId, addedAt, watchProgressMs, watchDurationMs, lastWatchedAt; public int? resumePositionSec; public int durationSecs, playCount;
        public string editionLabel;
        public bool isAdult, isFavorite, isHidden, isLocked, isPinned;
    }

    public class SeriesEntity : TmdbEnrichedEntity {
        public string uid, seriesId, name, cleanTitle, categoryId, categoryName;
        public long playlistId, lastModified, lastWatchedAt;
        public string editionLabel;
        public bool isAdult, isFavorite, isHidden, isLocked, isPinned;
    }

    public class LiveChannelEntity {
        public string uid, streamId, name, logoUrl, categoryId, categoryName, epgChannelId, streamUrl, fallbackHlsUrl, catchupSource;
        public long playlistId, lastWatchedAt; public int num, catchupDays; public bool hasCatchup, isFavorite, isHidden, isLocked, isPinned;
        public EpgProgramEntity nowProgram, nextProgram, laterProgram;
    }

    public class MediaCategoryEntity {
        public string uid, categoryId, name, kind, prefix; public long playlistId; public int sortOrder, itemCount; public bool isAdult, isLocked, isPinned;
    }

    /// <summary>
    /// One guide entry. startAt/stopAt read the epoch-second times, and uid is the start second,
    /// so the same slot from the provider and from the cloud collapses into one row per channel.
    /// </summary>
    public class EpgProgramEntity {
        public long id, playlistId, startEpochSec, endEpochSec; public string channelEpgId, title, description; public bool isCloudSource;
        public long startAt => startEpochSec;
        public long stopAt => endEpochSec;
        public string uid => "epg_" + startEpochSec;
    }

    /// <summary>updatedAt reads lastWatchedAt, the time each watch record is written.</summary>
    public class EpisodeWatchEntity {
        public string episodeKey, episodeId, seriesId, seriesName, posterUrl, title, streamUrl; public long playlistId, watchProgressMs, watchDurationMs, lastWatchedAt; public int seasonNumber, episodeNumber;
        public long updatedAt => lastWatchedAt;
    }

    public class UserMediaControlEntity {
        public long id, playlistId; public string targetType, targetId, displayTitle, posterUrl; public bool isHidden, isLocked, isPinned;
    }

    public class MediaPlatformSummaryDto {
        public string platformId, name, brandColor, logoKey; public int sortOrder, movieCount, seriesCount, liveCount, totalCount;
    }

    /// <summary>Lists start empty: an unknown platform or playlist is answered with a bare DTO.</summary>
    public class MediaPlatformDetailDto {
        public MediaPlatformSummaryDto platform; public string selectedTab, selectedGenre;
        public List<MediaPlatformGenreDto> movieGenres = new List<MediaPlatformGenreDto>(), seriesGenres = new List<MediaPlatformGenreDto>(), liveGenres = new List<MediaPlatformGenreDto>();
        public List<VodMovieEntity> movies = new List<VodMovieEntity>(); public List<SeriesEntity> series = new List<SeriesEntity>(); public List<LiveChannelEntity> liveChannels = new List<LiveChannelEntity>();
    }

    public class MediaPlatformGenreDto { public string id, name; public int count; }

    public class SeasonInfoDto { public int seasonNumber, episodeCount; public string name; }

    public class EpisodeItemDto {
        public string id, seriesId, title, overview, stillUrl, containerExtension, streamUrl; public int seasonNumber, episodeNumber, durationSecs; public double rating; public long watchProgressMs, watchDurationMs;
    }

    public class CastMemberDto { public int id; public string name, character, profileUrl; }

    /// <summary>
    /// Distinct() over movie variants: two entries are the same variant when they carry the same
    /// stream id, compared ignoring case like the variant map's keys.
    /// </summary>
    public class MovieVariantComparer : IEqualityComparer<VodMovieEntity> {
        public bool Equals(VodMovieEntity a, VodMovieEntity b) => ReferenceEquals(a, b) || (a != null && b != null && string.Equals(a.streamId, b.streamId, StringComparison.OrdinalIgnoreCase));
        public int GetHashCode(VodMovieEntity m) => StringComparer.OrdinalIgnoreCase.GetHashCode(m?.streamId ?? "");
    }
}
