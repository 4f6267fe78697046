/*
 * Plays one stream at a time through a single LibVLC media player, either full-size over the owner
 * window's content or as a small preview inside a rectangle of it. Video goes to a borderless
 * opaque window. The on-screen controls live in a second, transparent window owned by the video
 * window, and SyncVideoAndOverlayBounds keeps both windows aligned with the owner. Play or
 * PlayMiniPreview record the request and the UI state, then StartMediaOnBackground configures the
 * native player on a pool thread; a 350 ms dispatcher tick then polls the player's state to drive
 * the overlay, retries, resume-seek and progress reports. _vlcLock serialises every call on the
 * native handles. _playGeneration and _logoLoadGen let newer requests cancel stale background
 * work. The overlay is built lazily on the first Play, so the many null-forgiving field uses
 * assume Play has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace SolneVo
{
    /// <summary>
    /// Public methods touch WPF elements directly, so they must run on the dispatcher thread that
    /// created the engine. Only the native player calls run on pool threads, and every one of them
    /// takes _vlcLock.
    /// </summary>
    public class WinNativeMediaEngine
    {
        /// <summary>
        /// Shared by every engine instance for channel and clear-logo downloads; the 6 s timeout
        /// bounds how long a pending logo request can linger before LoadTopLogoAsync swallows the
        /// failure.
        /// </summary>
        private static readonly HttpClient ImageHttp = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        }) { Timeout = TimeSpan.FromSeconds(6) };

        // Geometry path data
        private const string GeoArrowBack     = "M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z";
        private const string GeoFullscreen    = "M7 14H5v5h5v-2H7v-3zm-2-4h2V7h3V5H5v5zm12 7h-3v2h5v-5h-2v3zM14 5v2h3v3h2V5h-5z";
        private const string GeoPlay          = "M8 5.14v13.72c0 .79.87 1.27 1.54.84l10.82-6.86a1 1 0 0 0 0-1.68L9.54 4.3A1 1 0 0 0 8 5.14z";
        private const string GeoPause         = "M7 5h3.5a1.5 1.5 0 0 1 1.5 1.5v11A1.5 1.5 0 0 1 10.5 19H7a1.5 1.5 0 0 1-1.5-1.5v-11A1.5 1.5 0 0 1 7 5zm6.5 0H17a1.5 1.5 0 0 1 1.5 1.5v11A1.5 1.5 0 0 1 17 19h-3.5a1.5 1.5 0 0 1-1.5-1.5v-11A1.5 1.5 0 0 1 13.5 5z";
        private const string GeoSkipPrev      = "M6 6h2v12H6V6zm3.5 6l8.5 6V6l-8.5 6z";
        private const string GeoSkipNext      = "M6 18l8.5-6L6 6v12zM16 6v12h2V6h-2z";
        private const string GeoRew10         = "M11.99 5V1l-5 5 5 5V7c3.31 0 6 2.69 6 6s-2.69 6-6 6-6-2.69-6-6h-2c0 4.42 3.58 8 8 8s8-3.58 8-8-3.58-8-8-8z";
        private const string GeoFwd10         = "M12.01 5V1l5 5-5 5V7c-3.31 0-6 2.69-6 6s2.69 6 6 6 6-2.69 6-6h2c0 4.42-3.58 8-8 8s-8-3.58-8-8 3.58-8 8-8z";
        private const string GeoVolUp         = "M3 9v6h4l5 5V4L7 9H3zm13.5 3c0-1.77-1.02-3.29-2.5-4.03v8.05c1.48-.73 2.5-2.25 2.5-4.02zM14 3.23v2.06c2.89.86 5 3.54 5 6.71s-2.11 5.85-5 6.71v2.06c4.01-.91 7-4.49 7-8.77s-2.99-7.86-7-8.77z";
        private const string GeoVolOff        = "M16.5 12c0-1.77-1.02-3.29-2.5-4.03v2.21l2.45 2.45c.03-.2.05-.41.05-.63zm2.5 0c0 .94-.2 1.82-.54 2.64l1.51 1.51C20.63 14.91 21 13.5 21 12c0-4.28-2.99-7.86-7-8.77v2.06c2.89.86 5 3.54 5 6.71zM4.27 3L3 4.27 7.73 9H3v6h4l5 5v-6.73l4.25 4.25c-.67.52-1.42.93-2.25 1.18v2.06c1.38-.31 2.63-.95 3.69-1.81L19.73 21 21 19.73l-9-9L4.27 3zM12 4L9.91 6.09 12 8.18V4z";
        private const string GeoSubtitles     = "M20 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zM4 12h4v2H4v-2zm10 6H4v-2h10v2zm6 0h-4v-2h4v2zm0-4H10v-2h10v2z";
        private const string GeoGraphicEq     = "M7 18h2V6H7v12zm4 4h2V2h-2v20zm-8-8h2v-4H3v4zm12 4h2V6h-2v12zm4-8v4h2v-4h-2z";
        private const string GeoAspect        = "M19 12h-2v3h-3v2h5v-5zM7 9h3V7H5v5h2V9zm14-6H3c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h18c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16.01H3V4.99h18v14.02z";
        /// <summary>
        /// Declared static readonly rather than const because its value comes from a Replace call
        /// at type initialisation, which a const cannot hold.
        /// </summary>
        private static readonly string GeoSpeed = "M20.38 8.57l-1.23 1.85a8 8 0 0 1-.22 7.58H5.07A8 8 0 0 1 15.58 6.85l1.85-1.23A10 10 0 0 0 3.35 19a2 2 0 0 0 1.72 1h13.85a2 2 0 0 0 1.74-1 10 10 0 0 0-.27-10.44zm-9.790 6.84a2 2 0 0 0 2.83 0l5.66-8.49-8.49 5.66a2 2 0 0 0 0 2.83z".Replace("-9.790", "-9.79");
        private const string GeoLiveTv        = "M21 6h-7.59l3.29-3.29L16 2l-4 4-4-4-.71.71L10.59 6H3c-1.1 0-2 .89-2 2v12c0 1.1.9 2 2 2h18c1.1 0 2-.9 2-2V8c0-1.11-.9-2-2-2zm0 14H3V8h18v12z";
        private const string GeoChevronUp     = "M7.41 15.41L12 10.83l4.59 4.58L18 14l-6-6-6 6z";
        private const string GeoChevronDown   = "M7.41 8.59L12 13.17l4.59-4.58L18 10l-6 6-6-6z";
        private const string GeoClose         = "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";
        private const string GeoRefresh       = "M17.65 6.35A7.958 7.958 0 0 0 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08A5.99 5.99 0 0 1 12 18c-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z";
        private const string GeoCheck         = "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z";

        /// <summary>
        /// Keyed case-insensitively; each tuple holds the main accent (c1), the second gradient
        /// stop (c2) and the foreground drawn on top of the accent (onSel). ApplyAccentTheme falls
        /// back to ARCTIC_ICE for unknown ids, so that entry must stay.
        /// </summary>
        private static readonly Dictionary<string, (Color c1, Color c2, Color onSel)> AccentThemes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ARCTIC_ICE"]           = (Color.FromRgb(242, 242, 243), Color.FromRgb(216, 220, 227), Color.FromRgb(10, 10, 12)),
            ["MINT_GREEN"]           = (Color.FromRgb(46, 229, 157),  Color.FromRgb(16, 185, 129),  Color.FromRgb(6, 18, 13)),
            ["SHINY_METALLIC_GOLD"]  = (Color.FromRgb(255, 213, 79),  Color.FromRgb(212, 166, 74),  Color.FromRgb(18, 13, 4)),
            ["ROYAL_SAPPHIRE"]       = (Color.FromRgb(56, 189, 248),  Color.FromRgb(59, 130, 246),  Color.FromRgb(6, 16, 28)),
            ["CYBER_AMETHYST"]       = (Color.FromRgb(167, 139, 250), Color.FromRgb(124, 92, 255),  Color.FromRgb(255, 255, 255)),
            ["CRIMSON_RUBY"]         = (Color.FromRgb(244, 63, 94),   Color.FromRgb(225, 29, 72),   Color.FromRgb(255, 255, 255)),
            ["OCEAN_TURQUOISE"]      = (Color.FromRgb(0, 229, 255),   Color.FromRgb(43, 163, 168),  Color.FromRgb(5, 18, 22)),
            ["MOLTEN_SUNSET"]        = (Color.FromRgb(251, 146, 60),  Color.FromRgb(234, 88, 12),   Color.FromRgb(20, 9, 3)),
            ["NEON_LIME"]            = (Color.FromRgb(163, 230, 53),  Color.FromRgb(101, 163, 13),  Color.FromRgb(11, 19, 4)),
            ["ROSE_GOLD"]            = (Color.FromRgb(253, 164, 175), Color.FromRgb(216, 163, 157), Color.FromRgb(22, 9, 11)),
            ["COPPER_BRONZE"]        = (Color.FromRgb(251, 146, 60),  Color.FromRgb(192, 122, 69),  Color.FromRgb(20, 10, 4)),
            ["COBALT_INDIGO"]        = (Color.FromRgb(129, 140, 248), Color.FromRgb(79, 70, 229),   Color.FromRgb(255, 255, 255)),
            ["EMERALD_JADE"]         = (Color.FromRgb(52, 211, 153),  Color.FromRgb(5, 150, 105),   Color.FromRgb(5, 20, 14)),
            ["ULTRA_VIOLET"]         = (Color.FromRgb(168, 85, 247),  Color.FromRgb(124, 58, 237),  Color.FromRgb(255, 255, 255)),
            ["HOT_MAGENTA"]          = (Color.FromRgb(244, 114, 182), Color.FromRgb(219, 39, 119),  Color.FromRgb(255, 255, 255)),
            ["SCARLET_RED"]          = (Color.FromRgb(248, 113, 113), Color.FromRgb(220, 38, 38),   Color.FromRgb(255, 255, 255)),
            ["AMBER_HONEY"]          = (Color.FromRgb(251, 191, 36),  Color.FromRgb(217, 119, 6),   Color.FromRgb(20, 13, 2)),
            ["BRUSHED_TITANIUM"]     = (Color.FromRgb(226, 232, 240), Color.FromRgb(148, 163, 184), Color.FromRgb(10, 12, 16))
        };

        /// <summary>
        /// Fixed palette used for the mode pills, the NEXT/LATER dock steps, the resolution chip
        /// and the fixed ends of the accent gradients; these do not follow the accent theme.
        /// </summary>
        private static readonly Color ColObsidianDeep = Color.FromRgb(10, 10, 11);
        private static readonly Color ColLiveCrimson = Color.FromRgb(255, 46, 99);
        private static readonly Color ColCinemaGold  = Color.FromRgb(255, 196, 0);
        private static readonly Color ColAuroraViolet= Color.FromRgb(124, 92, 255);
        private static readonly Color ColSkyBlue     = Color.FromRgb(56, 189, 248);

        /// <summary>
        /// Shared static brushes assigned to many elements across all instances; no code here
        /// changes their colour, and changing one would restyle every element that uses it.
        /// </summary>
        private static readonly Brush BrushPure = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        private static readonly Brush BrushMuted = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        private static readonly Brush BrushObsidianGlass = new SolidColorBrush(Color.FromArgb(232, 16, 18, 24));
        private static readonly Brush BrushCircleGlass = new SolidColorBrush(Color.FromArgb(204, 24, 27, 36));
        private static readonly Brush BrushModalBg = new SolidColorBrush(Color.FromArgb(246, 19, 22, 31));
        private static readonly Brush BrushGlassBorder = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));

        private static readonly Brush BrushLiveCrimson = new SolidColorBrush(ColLiveCrimson);
        private static readonly Brush BrushCinemaGold = new SolidColorBrush(ColCinemaGold);
        private static readonly Brush BrushAuroraViolet = new SolidColorBrush(ColAuroraViolet);
        private static readonly Brush BrushSky = new SolidColorBrush(ColSkyBlue);
        private static readonly Brush BrushObsidianText = new SolidColorBrush(ColObsidianDeep);

        /// <summary>
        /// Window whose Content element defines the playback area; the constructor accepts null, so
        /// every use checks it before reading bounds.
        /// </summary>
        private Window _ownerWindow;
        /// <summary>
        /// Content of the video window; its VideoHwnd is the native handle handed to LibVLC, and
        /// StartMediaOnBackground waits briefly for it to become non-zero.
        /// </summary>
        private readonly LibVlcVideoHost _videoHost;
        private Window? _videoWindow;
        /// <summary>
        /// Separate transparent top-level window for the OSD, re-owned by the video window in
        /// SyncVideoAndOverlayBounds so it stacks above the native video surface instead of being
        /// drawn inside it.
        /// </summary>
        private Window? _osdOverlayWindow;

        private bool _vlcInitialized;
        /// <summary>
        /// Incremented by every start and stop; background tasks capture the value and return once
        /// it changes, so only the latest request reaches the native player.
        /// </summary>
        private int _playGeneration;
        /// <summary>
        /// Same cancellation scheme for logo downloads: a result is applied only if no newer load
        /// or stop has bumped the counter meanwhile.
        /// </summary>
        private int _logoLoadGen;
        /// <summary>
        /// Resume position for the current request, applied once by the tick when playback is
        /// running and the length is known.
        /// </summary>
        private long _pendingStartMs;
        /// <summary>
        /// Start positions of 1500 ms or less count as already applied, so such streams simply
        /// start from the beginning.
        /// </summary>
        private bool _appliedInitialSeek;
        /// <summary>
        /// Automatic restart attempts; reset to zero whenever the player reports Playing. Error
        /// allows two restarts, an ended live stream three, and a mini preview two.
        /// </summary>
        private int _retryCount;
        /// <summary>Set once an ended series item has asked for the next episode; cleared whenever playback reaches Playing.</summary>
        private bool _nextEpisodeAsked;
        /// <summary>
        /// Last video height seen; 0 means no frame size yet, which keeps the spinner up during
        /// Buffering and forces the resolution chip to refresh on the first frame.
        /// </summary>
        private int _lastDetectedH;
        private bool _isMuted;
        /// <summary>
        /// True while the timeline is dragged with mouse capture; stops the tick from overwriting
        /// the scrubber and stops the OSD auto-hide.
        /// </summary>
        private bool _isScrubbingTimeline;
        private bool _isScrubbingVolume;
        /// <summary>
        /// Last drawn timeline position in 0..1, kept so the scrubber can be redrawn when its track
        /// is resized.
        /// </summary>
        private double _timelineRatio;

        // UI States
        private bool _sheetOpen = false;
        /// <summary>
        /// Index 0..5 into the live dot opacity table, advanced once per tick.
        /// </summary>
        private int _livePulsePhase = 0;
        /// <summary>
        /// Running total shown in the seek badge; the ripple timer zeroes it 1.1 s after the last
        /// press.
        /// </summary>
        private int _accumSeekSec = 0;
        private DateTime _lastSeekClickUtc = DateTime.MinValue;

        /// <summary>
        /// One-shot timers: each Tick handler stops its own timer, and callers restart them to
        /// extend the display.
        /// </summary>
        private readonly DispatcherTimer _seekRippleTimer;
        private Border? _seekRippleBadge;
        private TextBlock? _seekRippleLbl;
        private Border? _volHudPill;
        private Path? _volHudIconPath;
        private Border? _volHudFill;
        private TextBlock? _volHudPctLbl;
        private readonly DispatcherTimer _volHudTimer;
        private Border? _bufferingPill;
        private RotateTransform? _bufferingRotate;
        private readonly DispatcherTimer _spinnerAnimTimer;

        /// <summary>
        /// Black grid that starts collapsed and not hit-testable; besides being collapsed on stop,
        /// its Dispatcher is used to marshal background work back to the UI thread.
        /// </summary>
        public Grid RootLayer { get; }
        /// <summary>
        /// IsActive means the full player is up; IsMiniPreview means only the small preview runs.
        /// Play sets the first and clears the second, and StopSilent clears both.
        /// </summary>
        public bool IsActive { get; private set; } = false;
        public bool IsMiniPreview { get; private set; } = false;
        /// <summary>
        /// Preview rectangle in the DIP coordinates of the owner window's Content element;
        /// SyncVideoAndOverlayBounds clamps it to that element.
        /// </summary>
        private Rect _miniLocalRect = Rect.Empty;
        private bool _miniVisibleFlag = true;
        /// <summary>
        /// Used by IsSameActiveStream to keep a running preview when the same stream is opened
        /// full-size; _activeUrl also keys the up-next dismissal.
        /// </summary>
        private string _activeUrl = "";
        private string _activeOriginalUrl = "";
        /// <summary>
        /// Native LibVLC instance and media player, created once by EnsureVlcInitialized and reused
        /// for every stream; read and written only under _vlcLock, except the quick zero checks.
        /// </summary>
        private nint _vlcInst = IntPtr.Zero;
        private nint _mp = IntPtr.Zero;
        private readonly object _vlcLock = new object();
        /// <summary>
        /// Never null: starts as an empty request and is replaced on each Play or preview, so mode
        /// checks such as IsLive are always safe to read.
        /// </summary>
        private NativePlaybackRequest _currentReq = new NativePlaybackRequest();
        /// <summary>
        /// Throttles WatchProgressReported to one call per 5 s of playback.
        /// </summary>
        private DateTime _lastProgressEmitUtc = DateTime.MinValue;

        /// <summary>
        /// String ids matched by switch expressions: aspect ids come from NormalizeAspectId, buffer
        /// ids are stored upper-cased.
        /// </summary>
        private string _aspectMode = "FIT";
        private string _bufferProfile = "BALANCED";
        private int _volumePercent = 100;

        public event Action? ClosedByUser;
        public event Action? ToggleFullscreenRequested;
        public event Action? MiniPreviewClicked;
        /// <summary>
        /// -1 asks the host for the previous channel and +1 for the next; the engine itself never
        /// changes the stream for a zap.
        /// </summary>
        public event Action<int>? LiveZapRequested;
        /// <summary>
        /// -1 previous episode, +1 next episode; raised by buttons, keys, the up-next card and the
        /// end of a series item.
        /// </summary>
        public event Action<int>? SeriesEpisodeDeltaRequested;
        /// <summary>
        /// Arguments are (positionMs, lengthMs); raised only for seekable content, every 5 s or
        /// more while playing and once on stop.
        /// </summary>
        public event Action<long, long>? WatchProgressReported;
        public event Action<int>? SportChannelSelected;
        /// <summary>
        /// Raised as a key/value pair, for example ("aspectRatio", "ZOOM") or ("bufferProfile",
        /// "CINEMA_MAX"), after the user picks an option.
        /// </summary>
        public event Action<string, string>? PlayerSettingChanged;

        // ── TOP & CENTER OSD ELEMENTS ──
        private Grid? _osdRoot;
        /// <summary>
        /// All OSD elements below are created by EnsureOverlayWindow and stay null until the first
        /// Play, which is why helpers either null-check them or use the null-forgiving operator.
        /// </summary>
        private Border? _topOsd;
        private Border? _logoBox;
        private Image? _logoImg;
        private Image? _clearLogoImg;
        private Border? _modePillBox;
        private TextBlock? _modePillLbl;
        private TextBlock? _titleLbl;
        private TextBlock? _subLbl;
        private Button? _sportChannelsBtn;
        private TextBlock? _sportChannelsBtnLbl;
        private Border? _resChipBox;
        private TextBlock? _resChipLbl;
        private Border? _hwChipBox;
        private TextBlock? _hwChipLbl;

        // ── BOTTOM & PRO EDGE PANELS ──
        private Border? _bottomWrap;
        private Border? _bottomFloatingDock;
        private StackPanel? _liveEdgePanel;
        private Ellipse? _livePulseDot;
        private Border? _liveNowBadge;
        private TextBlock? _liveNowBadgeLbl;
        private TextBlock? _liveNowTitleLbl;
        private TextBlock? _liveStatusRightLbl;
        private Grid? _liveProgTrackGrid;
        private Border? _liveProgFillBar;
        private StackPanel? _liveNextRow;
        private TextBlock? _liveNextTitleLbl;
        private StackPanel? _liveLaterWrap;
        private TextBlock? _liveLaterTitleLbl;

        private Grid? _seekRow;
        private TextBlock? _timePosLbl;
        private TextBlock? _timeRemLbl;
        private Grid? _scrubberHost;
        private Border? _scrubberFill;
        private Ellipse? _scrubberThumb;

        private Button? _btnSkipPrev;
        private Button? _btnRew10;
        private Button? _heroPlayBtn;
        private Border? _heroPlayBorder;
        private Path? _heroPlayPath;
        private Button? _btnFwd10;
        private Button? _btnSkipNext;
        private StackPanel? _liveQuickZapGroup;

        private Button? _volMuteBtn;
        private Path? _volBtnPath;
        private Grid? _volBarHost;
        private Border? _volBarFill;
        private Ellipse? _volBarThumb;

        private Button? _pillTracks;
        private Path? _pillTracksIcon;
        private TextBlock? _pillTracksLbl;
        private Button? _pillBuffer;
        private Path? _pillBufferIcon;
        private TextBlock? _pillBufferLbl;
        private Button? _pillAspect;
        private Path? _pillAspectIcon;
        private TextBlock? _pillAspectLbl;

        private Border? _upNextCard;
        private TextBlock? _upNextSecLbl;
        private TextBlock? _upNextTitleLbl;
        private Border? _upNextBottomFill;
        /// <summary>
        /// Key "url|NowTitle" of the last channel for which the now/next/later dock ran; Play
        /// clears it so the dock can show again.
        /// </summary>
        private string _lastNowNextKey = "";
        /// <summary>
        /// URL whose up-next card the user dismissed with Escape; the card stays hidden until a
        /// different URL is playing.
        /// </summary>
        private string _dismissedUpNextUrl = "";

        // Hero Pro Live EPG Dock
        private Border? _epgDockBorder;
        private Border? _epgDockBadge;
        private Ellipse? _epgDockDot;
        private TextBlock? _epgDockWord;
        private TextBlock? _epgDockTitle;
        private TextBlock? _epgDockTime;
        private StackPanel? _epgDockDotsPanel;
        private Border? _epgDockProgBar;
        /// <summary>
        /// One entry per dock step: label, colour, programme title, time text and progress 0..1
        /// (only the NOW step carries progress).
        /// </summary>
        private readonly List<(string word, Color color, string title, string time, double progress)> _epgDockSteps = new();
        private int _epgDockIndex = 0;
        private readonly DispatcherTimer _epgDockTimer;

        private Border? _hudToast;
        private TextBlock? _hudToastLbl;
        private readonly DispatcherTimer _hudToastTimer;

        private Border? _sheetBackdrop;
        private Border? _sheetCard;
        private TextBlock? _sheetTitle;
        private TextBlock? _sheetSubtitle;
        private StackPanel? _sheetContent;

        private Border? _errorCard;
        private TextBlock? _errorTitleLbl;
        private TextBlock? _errorMsgLbl;

        /// <summary>
        /// Auto-hides the top and bottom OSD after 4.5 s without input.
        /// </summary>
        private readonly DispatcherTimer _osdHideTimer;
        private readonly DispatcherTimer _tickTimer;
        private bool _osdVisible = true;

        // Live Accent Brushes
        private Color _accentC1 = Color.FromRgb(242, 242, 243);
        /// <summary>
        /// Initial values copy the ARCTIC_ICE entry so elements built before ApplyAccentTheme runs
        /// already use the default theme.
        /// </summary>
        private Color _accentC2 = Color.FromRgb(216, 220, 227);
        private Color _onAccentCol = Color.FromRgb(10, 10, 12);
        private SolidColorBrush _accentBrush = new SolidColorBrush(Color.FromRgb(242, 242, 243));
        private SolidColorBrush _accentBorderBrush = new SolidColorBrush(Color.FromArgb(120, 242, 242, 243));
        private LinearGradientBrush _heroFillBrush = new LinearGradientBrush(Color.FromRgb(242, 242, 243), Color.FromRgb(216, 220, 227), 45);
        private SolidColorBrush _onAccentBrush = new SolidColorBrush(Color.FromRgb(10, 10, 12));

        /// <summary>
        /// Builds only timers and the hidden root grid; both windows are created lazily on the
        /// first Play or preview.
        /// </summary>
        public WinNativeMediaEngine(Window? ownerWindow = null)
        {
            _ownerWindow = ownerWindow!;
            RootLayer = new Grid { Background = Brushes.Black, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            _videoHost = new LibVlcVideoHost();

            _osdHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
            // Refuses to hide while a sheet is open, the timeline is being dragged or the error
            // card is showing, so those stay reachable; BumpOsd restarts the countdown.
            _osdHideTimer.Tick += (_, _) => { _osdHideTimer.Stop(); if (!_sheetOpen && !_isScrubbingTimeline && (_errorCard == null || _errorCard.Visibility != Visibility.Visible)) SetOsdVisibility(false); };

            // Live EPG Dock Animations
            _epgDockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2900) };
            // Not self-stopping: each 2.9 s tick advances one step, and AdvanceEpgDockStep stops
            // the timer after the last one.
            _epgDockTimer.Tick += (_, _) => AdvanceEpgDockStep();

            _hudToastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            _hudToastTimer.Tick += (_, _) => { _hudToastTimer.Stop(); if (_hudToast != null) _hudToast.Visibility = Visibility.Collapsed; };

            _seekRippleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
            // Also zeroes the cumulative seek total, so a press after 1.1 s of idle starts a new
            // total.
            _seekRippleTimer.Tick += (_, _) => { _seekRippleTimer.Stop(); _accumSeekSec = 0; if (_seekRippleBadge != null) _seekRippleBadge.Visibility = Visibility.Collapsed; };

            _volHudTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1350) };
            _volHudTimer.Tick += (_, _) => { _volHudTimer.Stop(); if (_volHudPill != null) _volHudPill.Visibility = Visibility.Collapsed; };

            // 14 degrees every 32 ms is about 437 degrees per second, roughly 1.2 turns per
            // second.
            _spinnerAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(32) };
            _spinnerAnimTimer.Tick += (_, _) =>
            {
                // Rotates only while the pill is visible; SetBufferingSpinner also stops this
                // timer when hiding it.
                if (_bufferingRotate != null && _bufferingPill != null && _bufferingPill.Visibility == Visibility.Visible)
                    _bufferingRotate.Angle = (_bufferingRotate.Angle + 14) % 360;
            };

            // Polling heartbeat for both modes; OnPlaybackTick reads the player state and also
            // re-syncs window bounds.
            _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _tickTimer.Tick += OnPlaybackTick;

            // The owner can also be attached later through AttachOwnerWindow.
            if (_ownerWindow != null) AttachOwnerWindow(_ownerWindow);
        }

        /// <summary>
        /// Any move, resize, minimise or visibility change of the owner re-aligns the video and
        /// overlay windows with its content.
        /// </summary>
        public void AttachOwnerWindow(Window owner)
        {
            _ownerWindow = owner;
            if (_ownerWindow == null) return;
            _ownerWindow.LocationChanged += (_, _) => SyncVideoAndOverlayBounds();
            _ownerWindow.SizeChanged += (_, _) => SyncVideoAndOverlayBounds();
            _ownerWindow.StateChanged += (_, _) => SyncVideoAndOverlayBounds();
            _ownerWindow.IsVisibleChanged += (_, _) => SyncVideoAndOverlayBounds();
        }

        /// <summary>
        /// Blank or unknown ids fall back to ARCTIC_ICE; the id is trimmed and matched
        /// case-insensitively, so " mint_green " selects MINT_GREEN.
        /// </summary>
        public void ApplyAccentTheme(string? themeId)
        {
            if (string.IsNullOrWhiteSpace(themeId) || !AccentThemes.TryGetValue(themeId.Trim(), out var t)) t = AccentThemes["ARCTIC_ICE"];
            _accentC1 = t.c1; _accentC2 = t.c2; _onAccentCol = t.onSel;
            // Brushes are replaced rather than changed in place, so an element picks up the new
            // theme only if it is reassigned below.
            _accentBrush = new SolidColorBrush(_accentC1);
            // Alpha 118 gives the translucent accent outline used by the seek badge.
            _accentBorderBrush = new SolidColorBrush(Color.FromArgb(118, _accentC1.R, _accentC1.G, _accentC1.B));
            _heroFillBrush = new LinearGradientBrush(_accentC1, _accentC2, 45);
            _onAccentBrush = new SolidColorBrush(_onAccentCol);

            // The hero button border stays semi-transparent white whatever the theme.
            if (_heroPlayBorder != null) { _heroPlayBorder.Background = _heroFillBrush; _heroPlayBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(185, 255, 255, 255)); }
            if (_heroPlayPath != null) _heroPlayPath.Fill = _onAccentBrush;
            if (_scrubberFill != null) _scrubberFill.Background = _accentBrush;
            if (_scrubberThumb != null) _scrubberThumb.Fill = _accentBrush;
            if (_volBarFill != null) _volBarFill.Background = _accentBrush;
            if (_volBarThumb != null) _volBarThumb.Fill = _accentBrush;
            if (_volHudFill != null) _volHudFill.Background = _heroFillBrush;
            if (_liveNowBadge != null) _liveNowBadge.Background = _accentBrush;
            if (_liveNowBadgeLbl != null) _liveNowBadgeLbl.Foreground = _onAccentBrush;
            // Progress gradients run from the accent to a fixed colour: violet for the live
            // programme bar, gold for the up-next countdown.
            if (_liveProgFillBar != null) _liveProgFillBar.Background = new LinearGradientBrush(_accentC1, ColAuroraViolet, 0);
            if (_pillTracksIcon != null) _pillTracksIcon.Fill = _accentBrush;
            if (_pillBufferIcon != null) _pillBufferIcon.Fill = _accentBrush;
            if (_pillAspectIcon != null) _pillAspectIcon.Fill = _accentBrush;
            if (_upNextBottomFill != null) _upNextBottomFill.Background = new LinearGradientBrush(_accentC1, ColCinemaGold, 0);
        }

        /// <summary>
        /// Idempotent and safe to call from pool threads: once both handles exist it returns true
        /// at once. On failure it returns false, and a later call tries the whole sequence again.
        /// </summary>
        private bool EnsureVlcInitialized()
        {
            lock (_vlcLock)
            {
                if (_vlcInitialized && _vlcInst != IntPtr.Zero && _mp != IntPtr.Zero) return true;
                string dir = NativeEngineFiles.FindEngineCoreDir();
                if (string.IsNullOrEmpty(dir)) return false;
                try
                {
                    string plugins = System.IO.Path.Combine(dir, "plugins");
                    // The plugin path and DLL search directory are set before any load, so
                    // libvlc's plugins and dependent DLLs resolve from the engine folder.
                    Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", plugins);
                    LibVlcNative.SetDllDirectory(dir);
                    // libvlccore.dll is loaded before libvlc.dll so libvlc's dependency is already
                    // in the process when it loads.
                    LibVlcNative.LoadLibrary(System.IO.Path.Combine(dir, "libvlccore.dll"));
                    LibVlcNative.LoadLibrary(System.IO.Path.Combine(dir, "libvlc.dll"));

                    // Instance-wide defaults; StartMediaOnBackground adds per-media caching
                    // options that override the caching values here for each stream.
                    var opts = new[] { "--no-video-title-show", "--no-osd", "--no-stats", "--no-snapshot-preview", "--quiet",
                        "--avcodec-hw=any", "--aout=mmdevice,directsound,any", "--network-caching=1200", "--live-caching=1200",
                        "--file-caching=600", "--http-reconnect", "--drop-late-frames", "--skip-frames",
                        "--freetype-bold", "--freetype-outline-thickness=3", "--sub-autodetect-file"
                    }.Select(LibVlcNative.ToUtf8Ptr).ToArray();
                    // The UTF-8 argument buffers are freed once libvlc_new returns or throws.
                    try { _vlcInst = LibVlcNative.libvlc_new(opts.Length, opts); } finally { foreach (var p in opts) Marshal.FreeHGlobal(p); }
                    if (_vlcInst == IntPtr.Zero) return false;
                    _mp = LibVlcNative.libvlc_media_player_new(_vlcInst);
                    if (_mp == IntPtr.Zero) return false;
                    _vlcInitialized = true;
                    return true;
                } catch { return false; }
            }
        }

        /// <summary>
        /// Creates the window once but does not show it; SyncVideoAndOverlayBounds sizes and shows
        /// it. The owner is set here only if the owner window is loaded, otherwise the sync sets it
        /// later.
        /// </summary>
        private void EnsureVideoWindow()
        {
            if (_videoWindow != null) return;
            _videoWindow = new Window
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.Manual,
                Background = Brushes.Black, ShowInTaskbar = false, ShowActivated = false, Content = _videoHost
            };
            // The helper needs the native handle, which exists only from SourceInitialized on.
            _videoWindow.SourceInitialized += (_, _) => Win32BlackSurfaceInterop.HardenWindowPureBlack(_videoWindow);
            if (_ownerWindow != null && _ownerWindow.IsLoaded) { try { _videoWindow.Owner = _ownerWindow; } catch { } }
            // Clicking the video only matters in preview mode, where it asks the host to open the
            // stream full-size; clicks in full mode go to the overlay.
            _videoWindow.MouseLeftButtonUp += (_, e) => { if (IsMiniPreview && !IsActive) { e.Handled = true; MiniPreviewClicked?.Invoke(); } };
        }

        /// <summary>
        /// Builds the whole OSD once. Children of _osdRoot are added in z-order: top bar, volume
        /// HUD, spinner, seek badge, up-next card, bottom dock, EPG dock, toast, sheet backdrop,
        /// error card. Later children draw above earlier ones, so the error card covers an open
        /// sheet.
        /// </summary>
        private void EnsureOverlayWindow()
        {
            if (_osdOverlayWindow != null) return;

            // An alpha-1 background looks transparent but makes the whole grid hit-testable, so
            // moves, clicks and wheel events anywhere on the video reach the handlers below.
            _osdRoot = new Grid { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)), Focusable = true };
            var topGradientBg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            topGradientBg.GradientStops.Add(new GradientStop(Color.FromArgb(236, 10, 10, 11), 0.0));
            topGradientBg.GradientStops.Add(new GradientStop(Color.FromArgb(152, 10, 10, 11), 0.58));
            topGradientBg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 10, 10, 11), 1.0));
            _topOsd = new Border { VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(24, 18, 24, 26), Background = topGradientBg };
            var topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Path backPath;
            // Back stops playback and raises ClosedByUser; the error card's Back button does the
            // same.
            var btnBack = MakeIconCircleButton(GeoArrowBack, 42, 20, "Back (Esc)", () => StopAndNotify(), out backPath);
            btnBack.Margin = new Thickness(0, 0, 14, 0);
            leftPanel.Children.Add(btnBack);

            _logoImg = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(_logoImg, BitmapScalingMode.HighQuality);
            // Stays collapsed until LoadTopLogoAsync succeeds; it is only used when the request
            // has no clear logo.
            _logoBox = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)), BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(5), Margin = new Thickness(0, 0, 14, 0), Visibility = Visibility.Collapsed, Child = _logoImg };
            leftPanel.Children.Add(_logoBox);

            _clearLogoImg = new Image { MaxHeight = 42, MaxWidth = 170, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 14, 0), Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(_clearLogoImg, BitmapScalingMode.HighQuality);
            leftPanel.Children.Add(_clearLogoImg);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 760 };
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _modePillLbl = new TextBlock { Text = "LIVE", Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeights.ExtraBold };
            // Starts as LIVE; Play rewrites text and colours for every mode.
            _modePillBox = new Border { CornerRadius = new CornerRadius(6), Background = BrushLiveCrimson, Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Child = _modePillLbl };
            titleLine.Children.Add(_modePillBox);
            _titleLbl = new TextBlock { Foreground = BrushPure, FontSize = 18, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 660 };
            titleLine.Children.Add(_titleLbl);
            textStack.Children.Add(titleLine);
            _subLbl = new TextBlock { Foreground = BrushMuted, FontSize = 13, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 680 };
            textStack.Children.Add(_subLbl);
            leftPanel.Children.Add(textStack);
            Grid.SetColumn(leftPanel, 0);
            topGrid.Children.Add(leftPanel);

            var rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Hidden until a request carries event channels; Play writes the channel count into
            // the label.
            _sportChannelsBtn = MakeGlassPillButton(GeoLiveTv, "Event Channels", () => OpenSportChannelsSheet(), out _, out _sportChannelsBtnLbl);
            _sportChannelsBtn.Margin = new Thickness(0, 0, 8, 0);
            _sportChannelsBtn.Visibility = Visibility.Collapsed;
            rightPanel.Children.Add(_sportChannelsBtn);
            // Hidden until the tick reads a video height.
            _resChipLbl = new TextBlock { Text = "HD", Foreground = BrushPure, FontSize = 11, FontWeight = FontWeights.Bold };
            _resChipBox = new Border { CornerRadius = new CornerRadius(20), Background = BrushObsidianGlass, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, Child = _resChipLbl };
            rightPanel.Children.Add(_resChipBox);
            // Static text; nothing here updates it.
            _hwChipLbl = new TextBlock { Text = "Direct3D11 HW", Foreground = BrushPure, FontSize = 11, FontWeight = FontWeights.Bold };
            _hwChipBox = new Border { CornerRadius = new CornerRadius(20), Background = BrushObsidianGlass, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Child = _hwChipLbl };
            rightPanel.Children.Add(_hwChipBox);
            var btnFs = MakeIconCircleButton(GeoFullscreen, 42, 20, "Fullscreen (F11)", () => ToggleFullscreenRequested?.Invoke(), out _);
            rightPanel.Children.Add(btnFs);
            Grid.SetColumn(rightPanel, 1);
            topGrid.Children.Add(rightPanel);
            _topOsd.Child = topGrid;
            _osdRoot.Children.Add(_topOsd);

            _volHudIconPath = MakeVectorPath(GeoVolUp, 18, Brushes.White);
            var volHudBarHost = new Grid { Width = 110, Height = 6, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            volHudBarHost.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Color.FromArgb(42, 255, 255, 255)) });
            // The fill's full width of 110 stands for 100%; ShowVolumeHud scales it, so 40% gives
            // 44.
            _volHudFill = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 110, Height = 6, CornerRadius = new CornerRadius(3), Background = _heroFillBrush };
            volHudBarHost.Children.Add(_volHudFill);
            _volHudPctLbl = new TextBlock { Text = "100%", Foreground = BrushPure, FontSize = 13, FontWeight = FontWeights.Bold, Width = 38, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var hudPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            hudPanel.Children.Add(_volHudIconPath);
            hudPanel.Children.Add(new TextBlock { Text = "Volume", Foreground = BrushMuted, FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            hudPanel.Children.Add(volHudBarHost);
            hudPanel.Children.Add(_volHudPctLbl);
            _volHudPill = new Border { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 84, 0, 0), CornerRadius = new CornerRadius(24), Background = BrushModalBg, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(16, 9, 16, 9), Visibility = Visibility.Collapsed, Child = hudPanel };
            _osdRoot.Children.Add(_volHudPill);

            // Rotation centre (16,16) is the middle of the 32x32 canvas, so the arc spins in
            // place.
            _bufferingRotate = new RotateTransform(0, 16, 16);
            var spinnerCanvas = new Canvas { Width = 32, Height = 32, RenderTransform = _bufferingRotate };
            var arcPath = new Path { Data = Geometry.Parse("M 16,3 A 13,13 0 1 1 3,16"), Stroke = Brushes.White, StrokeThickness = 2.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            spinnerCanvas.Children.Add(arcPath);
            // Not hit-testable, so clicks through the spinner still reach the root's OSD toggle.
            _bufferingPill = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = new SolidColorBrush(Color.FromArgb(172, 12, 14, 20)), BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Visibility = Visibility.Collapsed, IsHitTestVisible = false, Child = spinnerCanvas };
            _osdRoot.Children.Add(_bufferingPill);

            _seekRippleLbl = new TextBlock { Text = "+10s", Foreground = BrushPure, FontSize = 16, FontWeight = FontWeights.ExtraBold, VerticalAlignment = VerticalAlignment.Center };
            _seekRippleBadge = new Border { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(26), Background = BrushModalBg, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1.2), Padding = new Thickness(20, 10, 20, 10), Visibility = Visibility.Collapsed, IsHitTestVisible = false, Child = _seekRippleLbl };
            _osdRoot.Children.Add(_seekRippleBadge);

            _upNextSecLbl = new TextBlock { Text = "45s", Foreground = BrushCinemaGold, FontSize = 12, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            _upNextTitleLbl = new TextBlock { Text = "Next Episode", Foreground = BrushPure, FontSize = 14.5, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0, 4, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 240 };
            _upNextBottomFill = new Border { HorizontalAlignment = HorizontalAlignment.Left, Height = 4, Width = 80, Background = new LinearGradientBrush(_accentC1, ColCinemaGold, 0) };
            var upNextPlayGlyph = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = Brushes.White, Margin = new Thickness(0, 0, 13, 0), VerticalAlignment = VerticalAlignment.Center, Child = MakeVectorPath(GeoPlay, 20, BrushObsidianText) };
            var upNextInfoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var upNextTopRow = new StackPanel { Orientation = Orientation.Horizontal };
            upNextTopRow.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)), BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(8, 2, 8, 2), Child = new TextBlock { Text = "UP NEXT", Foreground = BrushPure, FontSize = 10, FontWeight = FontWeights.Black } });
            upNextTopRow.Children.Add(_upNextSecLbl);
            upNextInfoStack.Children.Add(upNextTopRow);
            upNextInfoStack.Children.Add(_upNextTitleLbl);
            upNextInfoStack.Children.Add(new TextBlock { Text = "Click to play now • Esc to cancel", Foreground = BrushMuted, FontSize = 11 });
            var upNextRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 13, 18, 13) };
            upNextRow.Children.Add(upNextPlayGlyph);
            upNextRow.Children.Add(upNextInfoStack);
            var upNextFrame = new StackPanel();
            upNextFrame.Children.Add(upNextRow);
            var upNextTrack = new Grid { Height = 4, Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)) };
            upNextTrack.Children.Add(_upNextBottomFill);
            upNextFrame.Children.Add(upNextTrack);
            // Bottom margin 168 keeps the card above the bottom dock while the OSD shows; the tick
            // and SetOsdVisibility switch it to 34 when the OSD hides.
            _upNextCard = new Border { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 28, 168), CornerRadius = new CornerRadius(22), Background = BrushModalBg, BorderBrush = new SolidColorBrush(Color.FromArgb(115, 255, 255, 255)), BorderThickness = new Thickness(1.2), ClipToBounds = true, Cursor = Cursors.Hand, Visibility = Visibility.Collapsed, Child = upNextFrame };
            // Clicking hides the card at once and asks the host for the next episode.
            _upNextCard.MouseLeftButtonUp += (_, e) => { e.Handled = true; _upNextCard.Visibility = Visibility.Collapsed; SeriesEpisodeDeltaRequested?.Invoke(1); };
            _osdRoot.Children.Add(_upNextCard);

            var bottomGradientBg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            bottomGradientBg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 10, 10, 11), 0.0));
            bottomGradientBg.GradientStops.Add(new GradientStop(Color.FromArgb(182, 10, 10, 11), 0.48));
            bottomGradientBg.GradientStops.Add(new GradientStop(Color.FromArgb(242, 10, 10, 11), 1.0));
            _bottomWrap = new Border { VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(24, 18, 24, 18), Background = bottomGradientBg };
            _bottomFloatingDock = new Border { CornerRadius = new CornerRadius(24), Background = BrushObsidianGlass, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(20, 14, 20, 14) };
            var dockStack = new StackPanel();

            // Collapsed until UpdateLiveEpgBar fills it for a live, non-catch-up request.
            _liveEdgePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 11), Visibility = Visibility.Collapsed };
            var liveTopRow = new Grid();
            liveTopRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            liveTopRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var liveLeftInfo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _livePulseDot = new Ellipse { Width = 9, Height = 9, Fill = BrushLiveCrimson, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
            liveLeftInfo.Children.Add(_livePulseDot);
            _liveNowBadgeLbl = new TextBlock { Text = "NOW", Foreground = _onAccentBrush, FontSize = 10, FontWeight = FontWeights.ExtraBold };
            _liveNowBadge = new Border { CornerRadius = new CornerRadius(6), Background = _accentBrush, Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center, Child = _liveNowBadgeLbl };
            liveLeftInfo.Children.Add(_liveNowBadge);
            _liveNowTitleLbl = new TextBlock { Foreground = BrushPure, FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 860 };
            liveLeftInfo.Children.Add(_liveNowTitleLbl);
            Grid.SetColumn(liveLeftInfo, 0);
            liveTopRow.Children.Add(liveLeftInfo);
            _liveStatusRightLbl = new TextBlock { Text = "Live Broadcast", Foreground = BrushMuted, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_liveStatusRightLbl, 1);
            liveTopRow.Children.Add(_liveStatusRightLbl);
            _liveEdgePanel.Children.Add(liveTopRow);

            // Shown only when the request's LiveProgress is above 0.01.
            _liveProgTrackGrid = new Grid { Height = 3, Margin = new Thickness(0, 6, 0, 5), Visibility = Visibility.Collapsed };
            _liveProgTrackGrid.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)) });
            _liveProgFillBar = new Border { HorizontalAlignment = HorizontalAlignment.Left, Height = 3, Width = 0, CornerRadius = new CornerRadius(2), Background = new LinearGradientBrush(_accentC1, ColAuroraViolet, 0) };
            _liveProgTrackGrid.Children.Add(_liveProgFillBar);
            _liveEdgePanel.Children.Add(_liveProgTrackGrid);

            _liveNextRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
            _liveNextRow.Children.Add(new TextBlock { Text = "Next", Foreground = BrushCinemaGold, FontSize = 11, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0, 0, 7, 0) });
            _liveNextTitleLbl = new TextBlock { Foreground = BrushPure, FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520 };
            _liveNextRow.Children.Add(_liveNextTitleLbl);
            // Nested inside the Next row, so the Later title can only appear when a Next title
            // does.
            _liveLaterWrap = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
            _liveLaterWrap.Children.Add(new TextBlock { Text = "  •  ", Foreground = BrushMuted, FontSize = 11 });
            _liveLaterWrap.Children.Add(new TextBlock { Text = "Later", Foreground = BrushSky, FontSize = 11, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0, 0, 7, 0) });
            _liveLaterTitleLbl = new TextBlock { Foreground = BrushMuted, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 };
            _liveLaterWrap.Children.Add(_liveLaterTitleLbl);
            _liveNextRow.Children.Add(_liveLaterWrap);
            _liveEdgePanel.Children.Add(_liveNextRow);
            dockStack.Children.Add(_liveEdgePanel);

            // Hidden for pure live streams, which have no seekable timeline.
            _seekRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            _seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _timePosLbl = new TextBlock { Text = "00:00", Foreground = BrushPure, FontSize = 12, FontWeight = FontWeights.SemiBold, MinWidth = 50, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            Grid.SetColumn(_timePosLbl, 0); _seekRow.Children.Add(_timePosLbl);

            _scrubberHost = new Grid { Height = 24, Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            _scrubberHost.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)) });
            _scrubberFill = new Border { Height = 4, Width = 0, CornerRadius = new CornerRadius(2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Background = _accentBrush };
            // The -7 margin centres the 14 px thumb on position 0; UpdateScrubberVisual recomputes
            // the margin from then on.
            _scrubberThumb = new Ellipse { Width = 14, Height = 14, Fill = _accentBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(-7, 0, 0, 0), IsHitTestVisible = false };
            _scrubberHost.Children.Add(_scrubberFill); _scrubberHost.Children.Add(_scrubberThumb);
            // Resizing redraws the fill and thumb for the stored ratio instead of waiting for the
            // next tick.
            _scrubberHost.SizeChanged += (_, _) => UpdateScrubberVisual(_timelineRatio);
            _scrubberHost.MouseEnter += (_, _) => { _scrubberThumb.Width = 16; _scrubberThumb.Height = 16; };
            // The thumb stays enlarged while dragging even if the pointer leaves the track.
            _scrubberHost.MouseLeave += (_, _) => { if (!_isScrubbingTimeline) { _scrubberThumb.Width = 14; _scrubberThumb.Height = 14; } };
            // Capturing the mouse keeps the drag going outside the track; pressing only previews
            // the time (commit false).
            _scrubberHost.MouseLeftButtonDown += (s, e) => { _isScrubbingTimeline = true; _scrubberHost.CaptureMouse(); UpdateTimelineFromMouse(e.GetPosition(_scrubberHost).X, false); BumpOsd(); e.Handled = true; };
            _scrubberHost.MouseMove += (s, e) => { if (_isScrubbingTimeline) UpdateTimelineFromMouse(e.GetPosition(_scrubberHost).X, false); else return; };
            // The seek is committed only on release, so one drag issues a single seek.
            _scrubberHost.MouseLeftButtonUp += (s, e) => { if (!_isScrubbingTimeline) return; _isScrubbingTimeline = false; _scrubberHost.ReleaseMouseCapture(); _scrubberThumb.Width = 14; _scrubberThumb.Height = 14; UpdateTimelineFromMouse(e.GetPosition(_scrubberHost).X, true); BumpOsd(); e.Handled = true; };
            Grid.SetColumn(_scrubberHost, 1); _seekRow.Children.Add(_scrubberHost);

            _timeRemLbl = new TextBlock { Text = "-00:00", Foreground = BrushMuted, FontSize = 12, FontWeight = FontWeights.Medium, MinWidth = 54, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(_timeRemLbl, 2); _seekRow.Children.Add(_timeRemLbl);
            dockStack.Children.Add(_seekRow);

            var controlsRow = new Grid();
            controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var leftDock = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Previous and Next are shown only for series (set in Play).
            _btnSkipPrev = MakeIconCircleButton(GeoSkipPrev, 40, 19, "Previous (Up)", () => OnPrevButtonClick(), out _);
            _btnSkipPrev.Margin = new Thickness(0, 0, 10, 0);
            leftDock.Children.Add(_btnSkipPrev);
            _btnRew10 = MakeIconCircleButton(GeoRew10, 40, 19, "Rewind 10s (Left)", () => TriggerCumulativeSeek(-10), out _);
            _btnRew10.Margin = new Thickness(0, 0, 10, 0);
            leftDock.Children.Add(_btnRew10);

            // Starts with the pause glyph because Play starts playback; the tick swaps glyphs from
            // the player state.
            _heroPlayPath = MakeVectorPath(GeoPause, 20, _onAccentBrush);
            var playHighlightSheen = new Border { VerticalAlignment = VerticalAlignment.Top, Height = 19, Margin = new Thickness(2, 1.5, 2, 0), CornerRadius = new CornerRadius(13), IsHitTestVisible = false, Background = new LinearGradientBrush(Color.FromArgb(84, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90) };
            var playInnerStack = new Grid(); playInnerStack.Children.Add(playHighlightSheen); playInnerStack.Children.Add(_heroPlayPath);
            _heroPlayBorder = new Border { Width = 66, Height = 46, CornerRadius = new CornerRadius(16), Background = _heroFillBrush, BorderBrush = new SolidColorBrush(Color.FromArgb(175, 255, 255, 255)), BorderThickness = new Thickness(1.3), Child = playInnerStack };
            // A bare template makes the custom gradient border the button's whole visual.
            _heroPlayBtn = MakeBareInteractiveButton(_heroPlayBorder, "Play / Pause (Space)", () => { TogglePlayPause(); BumpOsd(); });
            _heroPlayBtn.Margin = new Thickness(0, 0, 10, 0);
            leftDock.Children.Add(_heroPlayBtn);

            _btnFwd10 = MakeIconCircleButton(GeoFwd10, 40, 19, "Forward 10s (Right)", () => TriggerCumulativeSeek(10), out _);
            _btnFwd10.Margin = new Thickness(0, 0, 10, 0);
            leftDock.Children.Add(_btnFwd10);
            _btnSkipNext = MakeIconCircleButton(GeoSkipNext, 40, 19, "Next (Down)", () => OnNextButtonClick(), out _);
            _btnSkipNext.Margin = new Thickness(0, 0, 12, 0);
            leftDock.Children.Add(_btnSkipNext);

            // Channel zap buttons are shown only for pure live streams.
            _liveQuickZapGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Visibility = Visibility.Collapsed };
            var btnZapUp = MakeGlassPillButton(GeoChevronUp, "Prev channel", () => { LiveZapRequested?.Invoke(-1); BumpOsd(); }, out _, out _);
            btnZapUp.Margin = new Thickness(0, 0, 8, 0);
            var btnZapDown = MakeGlassPillButton(GeoChevronDown, "Next channel", () => { LiveZapRequested?.Invoke(1); BumpOsd(); }, out _, out _);
            _liveQuickZapGroup.Children.Add(btnZapUp); _liveQuickZapGroup.Children.Add(btnZapDown);
            leftDock.Children.Add(_liveQuickZapGroup);

            var volGlassCapsule = new Border { CornerRadius = new CornerRadius(20), Background = BrushCircleGlass, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(10, 5, 13, 5), VerticalAlignment = VerticalAlignment.Center };
            var volAudioStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The mute button's icon path is kept in _volBtnPath so UpdateVolumeBarVisual can
            // switch between volume and muted icons.
            _volMuteBtn = MakeIconCircleButton(GeoVolUp, 28, 16, "Mute (M)", () => { ToggleMute(); ShowVolumeHud(); BumpOsd(); }, out _volBtnPath);
            _volMuteBtn.Background = Brushes.Transparent; _volMuteBtn.BorderThickness = new Thickness(0); _volMuteBtn.Margin = new Thickness(0, 0, 6, 0);
            volAudioStack.Children.Add(_volMuteBtn);
            // Width 82 matches the fill's starting width and UpdateVolumeBarVisual's fallback
            // before layout.
            _volBarHost = new Grid { Width = 82, Height = 20, Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            _volBarHost.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)) });
            _volBarFill = new Border { Height = 4, Width = 82, CornerRadius = new CornerRadius(2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Background = _accentBrush };
            _volBarThumb = new Ellipse { Width = 11, Height = 11, Fill = _accentBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(76.5, 0, 0, 0), IsHitTestVisible = false };
            _volBarHost.Children.Add(_volBarFill); _volBarHost.Children.Add(_volBarThumb);
            // Each press or drag step sets the volume directly and flashes the HUD; there is no
            // separate commit step.
            _volBarHost.MouseLeftButtonDown += (s, e) => { _isScrubbingVolume = true; _volBarHost.CaptureMouse(); UpdateVolumeFromMouse(e.GetPosition(_volBarHost).X); BumpOsd(); e.Handled = true; };
            _volBarHost.MouseMove += (s, e) => { if (_isScrubbingVolume) UpdateVolumeFromMouse(e.GetPosition(_volBarHost).X); else return; };
            _volBarHost.MouseLeftButtonUp += (s, e) => { if (!_isScrubbingVolume) return; _isScrubbingVolume = false; _volBarHost.ReleaseMouseCapture(); UpdateVolumeFromMouse(e.GetPosition(_volBarHost).X); e.Handled = true; };
            volAudioStack.Children.Add(_volBarHost);
            volGlassCapsule.Child = volAudioStack;
            leftDock.Children.Add(volGlassCapsule);
            Grid.SetColumn(leftDock, 0); controlsRow.Children.Add(leftDock);

            var rightDock = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // For pure live this pill starts hidden; the tick reveals it as a multi-audio pill
            // once more than one audio track exists.
            _pillTracks = MakeGlassPillButton(GeoSubtitles, "Tracks & Subs", () => OpenTracksSheet(), out _pillTracksIcon, out _pillTracksLbl);
            _pillTracks.Margin = new Thickness(0, 0, 8, 0);
            rightDock.Children.Add(_pillTracks);
            _pillBuffer = MakeGlassPillButton(GeoSpeed, "Balanced", () => OpenBufferSheet(), out _pillBufferIcon, out _pillBufferLbl);
            _pillBuffer.Margin = new Thickness(0, 0, 8, 0);
            rightDock.Children.Add(_pillBuffer);
            _pillAspect = MakeGlassPillButton(GeoAspect, "Fit Screen", () => OpenAspectSheet(), out _pillAspectIcon, out _pillAspectLbl);
            rightDock.Children.Add(_pillAspect);
            Grid.SetColumn(rightDock, 1); controlsRow.Children.Add(rightDock);

            dockStack.Children.Add(controlsRow);
            _bottomFloatingDock.Child = dockStack;
            _bottomWrap.Child = _bottomFloatingDock;
            _osdRoot.Children.Add(_bottomWrap);

            // ==============================================================================================
            // Pro Floating EPG Now/Next/Later Dock Overlay
            // ==============================================================================================
            _epgDockBorder = new Border { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 0, 24, 28), CornerRadius = new CornerRadius(26), Background = BrushModalBg, BorderBrush = new SolidColorBrush(Color.FromArgb(145, 0, 229, 255)), BorderThickness = new Thickness(1.2), Padding = new Thickness(16, 10, 18, 12), Visibility = Visibility.Collapsed, MaxWidth = 680 };
            // Shown only while the OSD is hidden on a pure live stream; RenderEpgDockStep
            // recolours the border for each step.
            var epgDockInnerGrid = new Grid();
            var epgDockHorizontalRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _epgDockBadge = new Border { CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.FromArgb(44, 0, 229, 255)), BorderBrush = new SolidColorBrush(Color.FromArgb(165, 0, 229, 255)), BorderThickness = new Thickness(1), Padding = new Thickness(10, 4, 10, 4) };
            var epgDockStatusStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _epgDockDot = new Ellipse { Width = 6, Height = 6, Fill = Brushes.White, Margin = new Thickness(0, 0, 6, 0) };
            _epgDockWord = new TextBlock { Text = "NOW", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Black };
            epgDockStatusStack.Children.Add(_epgDockDot); epgDockStatusStack.Children.Add(_epgDockWord); _epgDockBadge.Child = epgDockStatusStack;
            epgDockHorizontalRow.Children.Add(_epgDockBadge);
            epgDockHorizontalRow.Children.Add(new Border { Width = 1, Height = 20, Background = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)), Margin = new Thickness(12, 0, 12, 0) });
            var epgDockTextStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 430 };
            _epgDockTitle = new TextBlock { Foreground = BrushPure, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            _epgDockTime = new TextBlock { Foreground = BrushMuted, FontSize = 11, Margin = new Thickness(0, 1, 0, 0), Visibility = Visibility.Collapsed };
            epgDockTextStack.Children.Add(_epgDockTitle); epgDockTextStack.Children.Add(_epgDockTime);
            epgDockHorizontalRow.Children.Add(epgDockTextStack);
            _epgDockDotsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            epgDockHorizontalRow.Children.Add(_epgDockDotsPanel);
            epgDockInnerGrid.Children.Add(epgDockHorizontalRow);
            // The negative bottom margin pushes the progress line below the text row, into the
            // card's bottom padding.
            _epgDockProgBar = new Border { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Height = 2.5, Width = 0, Margin = new Thickness(4, 0, 4, -9), CornerRadius = new CornerRadius(2), Background = _accentBrush };
            epgDockInnerGrid.Children.Add(_epgDockProgBar);
            _epgDockBorder.Child = epgDockInnerGrid;
            _osdRoot.Children.Add(_epgDockBorder);

            _hudToastLbl = new TextBlock { Foreground = BrushPure, FontSize = 13, FontWeight = FontWeights.Bold };
            // Not hit-testable, so the toast never blocks clicks.
            _hudToast = new Border { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 82, 0, 0), CornerRadius = new CornerRadius(20), Background = BrushModalBg, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(16, 8, 16, 8), Visibility = Visibility.Collapsed, IsHitTestVisible = false, Child = _hudToastLbl };
            _osdRoot.Children.Add(_hudToast);

            _sheetBackdrop = new Border { Background = new SolidColorBrush(Color.FromArgb(172, 5, 6, 9)), Visibility = Visibility.Collapsed };
            // Closes only when the click lands on the backdrop itself; clicks bubbling up from the
            // card have a different Source.
            _sheetBackdrop.MouseLeftButtonDown += (s, e) => { if (e.Source == (object)_sheetBackdrop) CloseSheet(); };
            _sheetCard = new Border { Width = 460, MaxHeight = 540, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, CornerRadius = new CornerRadius(24), Background = BrushModalBg, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(22) };
            var sheetDockStack = new DockPanel();
            var sheetHeaderRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            sheetHeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sheetHeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var sheetTitlesStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _sheetTitle = new TextBlock { Text = "Audio & Subtitles", Foreground = BrushPure, FontSize = 18, FontWeight = FontWeights.ExtraBold };
            _sheetSubtitle = new TextBlock { Text = "", Foreground = BrushMuted, FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
            sheetTitlesStack.Children.Add(_sheetTitle); sheetTitlesStack.Children.Add(_sheetSubtitle);
            var sheetClose = MakeIconCircleButton(GeoClose, 34, 16, "Close", () => CloseSheet(), out _);
            Grid.SetColumn(sheetTitlesStack, 0); Grid.SetColumn(sheetClose, 1);
            sheetHeaderRow.Children.Add(sheetTitlesStack); sheetHeaderRow.Children.Add(sheetClose);
            DockPanel.SetDock(sheetHeaderRow, Dock.Top);
            sheetDockStack.Children.Add(sheetHeaderRow);
            _sheetContent = new StackPanel();
            // Scrolls when a track or channel list exceeds the card's 540 maximum height.
            var sheetScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _sheetContent };
            sheetDockStack.Children.Add(sheetScroll);
            _sheetCard.Child = sheetDockStack;
            _sheetBackdrop.Child = _sheetCard;
            _osdRoot.Children.Add(_sheetBackdrop);

            // Default title; the tick rewrites it for catch-up before showing the card.
            _errorTitleLbl = new TextBlock { Text = "Stream Playback Interrupted", Foreground = BrushPure, FontSize = 17, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            _errorMsgLbl = new TextBlock { Foreground = BrushMuted, FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
            var errBtnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // Retry resets the retry count and restarts the current request.
            var btnErrRetry = MakeGlassPillButton(GeoRefresh, "Retry Stream", () => RetryCurrentStream(), out _, out _);
            btnErrRetry.Margin = new Thickness(0, 0, 10, 0);
            errBtnRow.Children.Add(btnErrRetry);
            errBtnRow.Children.Add(MakeGlassPillButton(GeoArrowBack, "Back", () => StopAndNotify(), out _, out _));
            var errStack = new StackPanel(); errStack.Children.Add(_errorTitleLbl); errStack.Children.Add(_errorMsgLbl); errStack.Children.Add(errBtnRow);
            // Added last, so it draws above every other OSD element, an open sheet included.
            _errorCard = new Border { Width = 460, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, CornerRadius = new CornerRadius(24), Background = BrushModalBg, BorderBrush = new SolidColorBrush(Color.FromArgb(145, 255, 46, 99)), BorderThickness = new Thickness(1), Padding = new Thickness(24), Visibility = Visibility.Collapsed, Child = errStack };
            _osdRoot.Children.Add(_errorCard);

            // Any mouse movement shows the OSD and restarts its auto-hide, except while a sheet is
            // open.
            _osdRoot.MouseMove += (s, e) => { if (IsActive && !_sheetOpen) BumpOsd(); };
            _osdRoot.MouseLeftButtonDown += (s, e) =>
            {
                if (!IsActive || _sheetOpen) return;
                // The Source check ignores clicks on controls. A double-click first toggles the
                // OSD on its first click, then requests fullscreen on the second.
                if (e.ClickCount == 2 && e.Source == (object)_osdRoot) ToggleFullscreenRequested?.Invoke();
                else if (e.Source == (object)_osdRoot) SetOsdVisibility(!_osdVisible);
            };
            // Each wheel notch changes the volume by exactly 5 points, whatever the delta's size.
            _osdRoot.MouseWheel += (s, e) => { if (!IsActive || _sheetOpen) return; SetVolume(_volumePercent + (e.Delta > 0 ? 5 : -5)); ShowVolumeHud(); };

            // ShowActivated lets the overlay take keyboard focus so PreviewKeyDown receives the
            // shortcuts.
            _osdOverlayWindow = new Window { WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.Manual, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, ShowActivated = true, Content = _osdRoot };
            // Prefers the video window as owner so the overlay stays above it;
            // SyncVideoAndOverlayBounds re-owns it once the video window is loaded.
            if (_videoWindow != null && _videoWindow.IsLoaded) { try { _osdOverlayWindow.Owner = _videoWindow; } catch { } } else if (_ownerWindow != null && _ownerWindow.IsLoaded) { try { _osdOverlayWindow.Owner = _ownerWindow; } catch { } }
            _osdOverlayWindow.PreviewKeyDown += OnOverlayKeyDown;
        }

        /// <summary>
        /// Ignored unless the full player is active; every handled key marks the event handled so
        /// no other control sees it.
        /// </summary>
        private void OnOverlayKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsActive) return;
            switch (e.Key)
            {
                case Key.Escape: case Key.Back:
                    // Escape steps back one layer at a time: close the sheet, dismiss up-next
                    // (remembered for this URL), hide the OSD, then stop. With a sheet open, three
                    // presses close it, hide the OSD (closing it shows the OSD) and stop.
                    if (_sheetOpen) CloseSheet();
                    else if (_upNextCard != null && _upNextCard.Visibility == Visibility.Visible) { _dismissedUpNextUrl = _activeUrl; _upNextCard.Visibility = Visibility.Collapsed; }
                    else if (_osdVisible) SetOsdVisibility(false); else StopAndNotify();
                    e.Handled = true; break;
                case Key.F: case Key.F11: ToggleFullscreenRequested?.Invoke(); e.Handled = true; break;
                case Key.Space: case Key.MediaPlayPause: TogglePlayPause(); BumpOsd(); e.Handled = true; break;
                // Return first brings back a hidden OSD; only when the OSD is visible does it
                // toggle pause.
                case Key.Return: if (!_osdVisible) BumpOsd(); else { TogglePlayPause(); BumpOsd(); } e.Handled = true; break;
                case Key.Up: case Key.PageUp: case Key.MediaPreviousTrack:
                    // Live zaps channels. For a series only PageUp and the media key change
                    // episode, while plain Up still raises the volume; everything else gets +5
                    // volume.
                    if (_currentReq.IsLive && !_currentReq.IsCatchup) { LiveZapRequested?.Invoke(-1); BumpOsd(); }
                    else if (_currentReq.IsSeries && e.Key != Key.Up) { SeriesEpisodeDeltaRequested?.Invoke(-1); BumpOsd(); }
                    else { SetVolume(_volumePercent + 5); ShowVolumeHud(); }
                    e.Handled = true; break;
                case Key.Down: case Key.PageDown: case Key.MediaNextTrack:
                    // Mirror of the Up case: live zaps to the next channel, a series moves to the
                    // next episode except on plain Down, and everything else lowers the volume by
                    // 5.
                    if (_currentReq.IsLive && !_currentReq.IsCatchup) { LiveZapRequested?.Invoke(1); BumpOsd(); }
                    else if (_currentReq.IsSeries && e.Key != Key.Down) { SeriesEpisodeDeltaRequested?.Invoke(1); BumpOsd(); }
                    else { SetVolume(_volumePercent - 5); ShowVolumeHud(); }
                    e.Handled = true; break;
                case Key.Left:
                    // Arrow seeks apply only to seekable content, but the OSD is shown either way.
                    if (!_currentReq.IsLive || _currentReq.IsCatchup) TriggerCumulativeSeek(-10); BumpOsd(); e.Handled = true; break;
                case Key.Right:
                    if (!_currentReq.IsLive || _currentReq.IsCatchup) TriggerCumulativeSeek(10); BumpOsd(); e.Handled = true; break;
                case Key.A: OpenAspectSheet(); e.Handled = true; break;
                case Key.V: case Key.S: OpenTracksSheet(); e.Handled = true; break;
                case Key.M: ToggleMute(); ShowVolumeHud(); e.Handled = true; break;
            }
        }

        /// <summary>
        /// A track width of at least 1 avoids division by zero. With a 600 px track and the mouse
        /// at x 150 the ratio is 0.25; for a 3,600,000 ms length that shows "15:00" and "-45:00".
        /// The seek is sent only when commit is set and the length is known.
        /// </summary>
        private void UpdateTimelineFromMouse(double mouseX, bool commit)
        {
            double trackW = Math.Max(1, _scrubberHost!.ActualWidth);
            double ratio = Math.Max(0, Math.Min(1, mouseX / trackW));
            _timelineRatio = ratio;
            UpdateScrubberVisual(ratio);
            long lenMs = 0;
            lock (_vlcLock) { if (_mp != IntPtr.Zero) lenMs = LibVlcNative.libvlc_media_player_get_length(_mp); }
            if (lenMs > 0)
            {
                long targetMs = (long)(lenMs * ratio);
                _timePosLbl!.Text = FormatTime(targetMs);
                _timeRemLbl!.Text = "-" + FormatTime(Math.Max(0, lenMs - targetMs));
                if (commit) SeekToRatio(ratio);
            }
        }

        /// <summary>
        /// The thumb's left edge is the fill width minus half the thumb, clamped to the track.
        /// Track 600, ratio 0.5, thumb 14: fill 300, thumb left 293; at ratio 0 the thumb clamps to
        /// 0.
        /// </summary>
        private void UpdateScrubberVisual(double ratio)
        {
            if (_scrubberHost == null || _scrubberFill == null || _scrubberThumb == null) return;
            ratio = Math.Max(0, Math.Min(1, ratio));
            double trackW = Math.Max(0, _scrubberHost.ActualWidth);
            double fillW = trackW * ratio;
            _scrubberFill.Width = fillW;
            double thumbCenter = _scrubberThumb.Width / 2.0;
            _scrubberThumb.Margin = new Thickness(Math.Max(0, Math.Min(Math.Max(0, trackW - _scrubberThumb.Width), fillW - thumbCenter)), 0, 0, 0);
        }

        /// <summary>
        /// x 41 on an 82 px track gives 50; clicking at the far left gives 0, which SetVolume
        /// treats as mute.
        /// </summary>
        private void UpdateVolumeFromMouse(double mouseX)
        {
            double trackW = Math.Max(1, _volBarHost!.ActualWidth);
            int vol = (int)Math.Round(Math.Max(0, Math.Min(1, mouseX / trackW)) * 100);
            SetVolume(vol);
            ShowVolumeHud();
        }

        /// <summary>
        /// Falls back to 82 px before layout; a muted player draws an empty bar. At 50% on 82 px
        /// the fill is 41 and the thumb left is 35.5, capped at 71 so the 11 px thumb stays inside
        /// the track.
        /// </summary>
        private void UpdateVolumeBarVisual()
        {
            if (_volBarHost == null || _volBarFill == null || _volBarThumb == null) return;
            double trackW = _volBarHost.ActualWidth > 1 ? _volBarHost.ActualWidth : 82;
            double ratio = _isMuted ? 0 : (_volumePercent / 100.0);
            double fillW = trackW * Math.Max(0, Math.Min(1, ratio));
            _volBarFill.Width = fillW;
            _volBarThumb.Margin = new Thickness(Math.Max(0, Math.Min(trackW - 11, fillW - 5.5)), 0, 0, 0);
            if (_volBtnPath != null) _volBtnPath.Data = Geometry.Parse(_isMuted || _volumePercent == 0 ? GeoVolOff : GeoVolUp);
        }

        /// <summary>
        /// Restarting the 1.35 s timer keeps the HUD up while changes keep coming. Muted shows the
        /// word Muted and an empty bar even if a volume level is set.
        /// </summary>
        private void ShowVolumeHud()
        {
            if (_volHudPill == null) return;
            int renderVol = _isMuted ? 0 : _volumePercent;
            _volHudIconPath!.Data = Geometry.Parse(renderVol == 0 ? GeoVolOff : GeoVolUp);
            _volHudFill!.Width = 110 * (renderVol / 100.0);
            _volHudPctLbl!.Text = _isMuted ? "Muted" : $"{renderVol}%";
            _volHudPill.Visibility = Visibility.Visible;
            _volHudTimer.Stop(); _volHudTimer.Start();
        }

        /// <summary>
        /// Each press seeks its own 10 s at once; the total is for display only. Three +10 presses
        /// in a row show +30s, and a following -10 starts over at -10. In practice the 1.1 s ripple
        /// timer zeroes the total first, so a press more than 1.1 s after the previous one also
        /// starts over.
        /// </summary>
        private void TriggerCumulativeSeek(int deltaSec)
        {
            // Pure live has nothing to seek, so the press is ignored entirely.
            if (_currentReq.IsLive && !_currentReq.IsCatchup) return;
            var now = DateTime.UtcNow;
            bool continuing = (_accumSeekSec > 0 && deltaSec > 0) || (_accumSeekSec < 0 && deltaSec < 0);
            if ((now - _lastSeekClickUtc).TotalMilliseconds <= 1800 && continuing) _accumSeekSec += deltaSec;
            else _accumSeekSec = deltaSec;
            _lastSeekClickUtc = now;
            SeekRelativeMs(deltaSec * 1000L);

            if (_seekRippleBadge != null && _seekRippleLbl != null)
            {
                string pref = _accumSeekSec > 0 ? "+" : "";
                // Negative totals already carry their minus sign, so only positive ones get a "+"
                // prefix.
                _seekRippleLbl.Text = _accumSeekSec < 0 ? $"↺  {_accumSeekSec}s" : $"{pref}{_accumSeekSec}s  ↻";
                _seekRippleBadge.BorderBrush = _accentBorderBrush;
                _seekRippleBadge.Visibility = Visibility.Visible;
                _seekRippleTimer.Stop(); _seekRippleTimer.Start();
            }
            BumpOsd();
        }

        /// <summary>
        /// Both logo slots are hidden first, so a failed or skipped load leaves no stale logo. The
        /// clear logo is preferred over the square one, and only http or https URLs are fetched.
        /// </summary>
        private void LoadTopLogoAsync(string? clearLogoUrl, string? logoUrl)
        {
            int gen = Interlocked.Increment(ref _logoLoadGen);
            if (_logoBox != null) _logoBox.Visibility = Visibility.Collapsed;
            if (_clearLogoImg != null) _clearLogoImg.Visibility = Visibility.Collapsed;

            bool useClear = !string.IsNullOrWhiteSpace(clearLogoUrl);
            string targetUrl = useClear ? clearLogoUrl!.Trim() : (logoUrl ?? "").Trim();
            if (string.IsNullOrEmpty(targetUrl) || (!targetUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !targetUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    byte[] raw = await ImageHttp.GetByteArrayAsync(targetUrl);
                    // Payloads under 64 bytes are ignored, and the generation check drops results
                    // for a request that has since changed.
                    if (raw == null || raw.Length < 64 || gen != _logoLoadGen) return;
                    var bmp = new BitmapImage();
                    // OnLoad decodes the whole image before the stream is disposed, and Freeze
                    // makes the bitmap usable from the UI thread; decoding at 96 px height keeps
                    // large logos small.
                    using (var ms = new MemoryStream(raw)) { bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelHeight = 96; bmp.StreamSource = ms; bmp.EndInit(); bmp.Freeze(); }
                    _osdOverlayWindow?.Dispatcher.BeginInvoke(() => {
                        // Checked again on the UI thread because a newer load or stop may have
                        // happened while this update was queued.
                        if (gen != _logoLoadGen) return;
                        if (useClear && _clearLogoImg != null) { _clearLogoImg.Source = bmp; _clearLogoImg.Visibility = Visibility.Visible; }
                        else if (_logoBox != null && _logoImg != null) { _logoImg.Source = bmp; _logoBox.Visibility = Visibility.Visible; }
                    });
                } catch { }
            });
        }

        /// <summary>
        /// Bounds are set only when they differ by more than half a unit, because the tick calls
        /// this every 350 ms; NaN means the value was never set. Zero-sized requests are ignored.
        /// </summary>
        private static void ApplyWindowBoundsIfChanged(Window? win, double left, double top, double width, double height)
        {
            if (win == null || width < 1 || height < 1) return;
            if (double.IsNaN(win.Left) || Math.Abs(win.Left - left) > 0.5) win.Left = left;
            if (double.IsNaN(win.Top) || Math.Abs(win.Top - top) > 0.5) win.Top = top;
            if (double.IsNaN(win.Width) || Math.Abs(win.Width - width) > 0.5) win.Width = width;
            if (double.IsNaN(win.Height) || Math.Abs(win.Height - height) > 0.5) win.Height = height;
        }

        /// <summary>
        /// Called from owner events and every tick. It hides both windows when nothing plays or the
        /// owner is minimised or hidden, and otherwise places them over the owner's Content
        /// element. Exceptions are swallowed so a layout hiccup cannot break event handlers.
        /// </summary>
        private void SyncVideoAndOverlayBounds()
        {
            if (_ownerWindow == null) return;
            try
            {
                bool minimized = _ownerWindow.WindowState == WindowState.Minimized || !_ownerWindow.IsVisible;
                if ((!IsActive && !IsMiniPreview) || minimized)
                {
                    if (_osdOverlayWindow != null && _osdOverlayWindow.IsVisible) _osdOverlayWindow.Hide();
                    if (_videoWindow != null && _videoWindow.IsVisible) _videoWindow.Hide();
                    return;
                }
                // The content must have a size; before its first layout the call does nothing and
                // a later tick retries.
                if (_ownerWindow.Content is not FrameworkElement host || host.ActualWidth <= 0 || host.ActualHeight <= 0) return;
                var hostTopLeft = host.PointToScreen(new Point(0, 0));
                var source = PresentationSource.FromVisual(_ownerWindow);
                double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                double dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                // PointToScreen returns device pixels while Window.Left and Top are in DIPs, so
                // they are divided by the DPI scale: at 150%, pixel (300,150) becomes (200,100).
                double screenLeft = hostTopLeft.X / dpiX; double screenTop = hostTopLeft.Y / dpiY;
                double w = host.ActualWidth; double h = host.ActualHeight;

                EnsureVideoWindow();
                if (_videoWindow!.Owner == null && _ownerWindow.IsLoaded) { try { _videoWindow.Owner = _ownerWindow; } catch { } }

                if (IsActive)
                {
                    _videoWindow.Cursor = Cursors.Arrow;
                    ApplyWindowBoundsIfChanged(_videoWindow, screenLeft, screenTop, w, h);
                    if (!_videoWindow.IsVisible) { _videoWindow.Show(); _videoWindow.UpdateLayout(); }
                    if (_osdOverlayWindow != null)
                    {
                        // Re-owning the overlay by the video window keeps it stacked directly
                        // above the video.
                        if (_osdOverlayWindow.Owner != (object)_videoWindow && _videoWindow.IsLoaded) { try { _osdOverlayWindow.Owner = _videoWindow; } catch { } }
                        ApplyWindowBoundsIfChanged(_osdOverlayWindow, screenLeft, screenTop, w, h);
                        if (!_osdOverlayWindow.IsVisible) _osdOverlayWindow.Show();
                    }
                }
                else if (IsMiniPreview)
                {
                    if (_osdOverlayWindow != null && _osdOverlayWindow.IsVisible) _osdOverlayWindow.Hide();
                    // Previews smaller than 20 units in either direction are hidden rather than
                    // shown as a sliver.
                    if (!_miniVisibleFlag || _miniLocalRect.IsEmpty || _miniLocalRect.Width < 20 || _miniLocalRect.Height < 20)
                    { if (_videoWindow.IsVisible) _videoWindow.Hide(); return; }
                    double localX = Math.Max(0, _miniLocalRect.X); double localY = Math.Max(0, _miniLocalRect.Y);
                    // The preview is clipped to the content area: content 800 wide with x 700 and
                    // width 300 gives a 100-wide window.
                    double miniW = Math.Min(_miniLocalRect.Width, Math.Max(0, w - localX));
                    double miniH = Math.Min(_miniLocalRect.Height, Math.Max(0, h - localY));
                    if (miniW < 20 || miniH < 20) { if (_videoWindow.IsVisible) _videoWindow.Hide(); return; }
                    _videoWindow.Cursor = Cursors.Hand;
                    ApplyWindowBoundsIfChanged(_videoWindow, screenLeft + localX, screenTop + localY, miniW, miniH);
                    if (!_videoWindow.IsVisible) { _videoWindow.Show(); _videoWindow.UpdateLayout(); }
                }
            }
            catch { }
        }

        /// <summary>
        /// A match on either the playback URL or the original URL counts, compared
        /// case-insensitively; empty values never match.
        /// </summary>
        private bool IsSameActiveStream(NativePlaybackRequest? req)
        {
            if (req == null) return false;
            if (!string.IsNullOrEmpty(_activeUrl) && !string.IsNullOrEmpty(req.Url) && string.Equals(_activeUrl, req.Url, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(_activeOriginalUrl) && !string.IsNullOrEmpty(req.OriginalUrl) && string.Equals(_activeOriginalUrl, req.OriginalUrl, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Counts Opening and Buffering as running too, so a stream that is still starting is not
        /// restarted.
        /// </summary>
        private bool IsVlcLiveOrOpening()
        {
            lock (_vlcLock)
            {
                if (_mp == IntPtr.Zero) return false;
                LibVlcNative.MediaState s = LibVlcNative.libvlc_media_player_get_state(_mp);
                return s == LibVlcNative.MediaState.Playing || s == LibVlcNative.MediaState.Buffering || s == LibVlcNative.MediaState.Opening;
            }
        }

        /// <summary>
        /// Ignored while the full player is active. The reuse check runs before the state fields
        /// are overwritten, and only a new stream resets the retry count and aspect and starts
        /// decoding; the tick then watches for failures.
        /// </summary>
        public void PlayMiniPreview(NativePlaybackRequest req, double x, double y, double w, double h)
        {
            if (req == null || string.IsNullOrWhiteSpace(req.Url) || IsActive) return;
            bool reused = IsMiniPreview && IsSameActiveStream(req) && IsVlcLiveOrOpening();
            _miniLocalRect = new Rect(x, y, Math.Max(0, w), Math.Max(0, h));
            // Sizes under 20 are flagged invisible, so the sync hides the video window instead of
            // showing a tiny one.
            _miniVisibleFlag = w >= 20 && h >= 20;
            IsMiniPreview = true;
            _currentReq = req;
            _activeUrl = req.Url; _activeOriginalUrl = req.OriginalUrl ?? "";
            EnsureVideoWindow();
            SyncVideoAndOverlayBounds();
            if (!reused) { _retryCount = 0; _aspectMode = "FIT"; StartMediaOnBackground(req); }
            _tickTimer.Start();
        }

        /// <summary>
        /// Besides moving the preview, this restarts decoding when a visible preview's player is no
        /// longer running, for example after the stream failed or ended.
        /// </summary>
        public void UpdateMiniPreviewBounds(double x, double y, double w, double h, bool visible)
        {
            _miniLocalRect = new Rect(x, y, Math.Max(0, w), Math.Max(0, h));
            _miniVisibleFlag = visible;
            if (IsMiniPreview && !IsActive)
            {
                SyncVideoAndOverlayBounds();
                if (_miniVisibleFlag && _videoHost.VideoHwnd != IntPtr.Zero && !string.IsNullOrWhiteSpace(_activeUrl) && !IsVlcLiveOrOpening())
                    StartMediaOnBackground(_currentReq);
            }
        }

        /// <summary>
        /// Does nothing in full mode. The window hides at once; the native stop runs on a pool
        /// thread and is skipped if a newer start has bumped the generation meanwhile.
        /// </summary>
        public void StopMiniPreview()
        {
            if (!IsMiniPreview || IsActive) return;
            IsMiniPreview = false;
            _activeUrl = ""; _activeOriginalUrl = "";
            int stopGen = Interlocked.Increment(ref _playGeneration);
            _tickTimer.Stop();
            if (_videoWindow != null) { try { _videoWindow.Hide(); } catch { } }
            _ = Task.Run(() => { lock (_vlcLock) { if (stopGen != _playGeneration) return; try { if (_mp != IntPtr.Zero) LibVlcNative.libvlc_media_player_stop(_mp); } catch { } } });
        }

        public void Play(string url, string title, string subtitle, bool isLive, long startMs = 0)
        {
            // Convenience overload: the given URL serves as both playback and original URL.
            Play(new NativePlaybackRequest { Url = url ?? "", OriginalUrl = url ?? "", Title = title ?? "", Subtitle = subtitle ?? "", IsLive = isLive, StartMs = startMs });
        }

        /// <summary>
        /// Order matters: state is reset, both windows are ensured and themed, then labels and
        /// visibility are set per mode, and only then does playback start. Aspect and buffer
        /// settings are overwritten only when the request supplies them, so a previous choice
        /// carries over.
        /// </summary>
        public void Play(NativePlaybackRequest req)
        {
            if (req == null || string.IsNullOrWhiteSpace(req.Url)) return;
            // Computed before the fields below change, since it compares against the preview's
            // URLs.
            bool reusedMiniStream = IsMiniPreview && IsSameActiveStream(req) && IsVlcLiveOrOpening();
            _currentReq = req; _activeUrl = req.Url; _activeOriginalUrl = req.OriginalUrl ?? "";
            // For example StartMs 1200 counts as applied and plays from the start, while 90000
            // makes the tick seek once the stream plays.
            _pendingStartMs = req.StartMs; _appliedInitialSeek = req.StartMs <= 1500;
            _retryCount = 0; _lastDetectedH = 0; _lastNowNextKey = ""; _timelineRatio = 0;
            if (!string.IsNullOrWhiteSpace(req.AspectRatio)) _aspectMode = NormalizeAspectId(req.AspectRatio);
            if (!string.IsNullOrWhiteSpace(req.BufferProfile)) _bufferProfile = req.BufferProfile.Trim().ToUpperInvariant();

            // The flags flip before the first sync so it lays the video window out full-size.
            IsMiniPreview = false; IsActive = true;
            // EnsureOverlayWindow must come before the label writes below, which rely on the
            // fields it creates; the second sync later places the newly built overlay.
            EnsureVideoWindow(); SyncVideoAndOverlayBounds(); EnsureOverlayWindow(); ApplyAccentTheme(req.AccentTheme);

            _titleLbl!.Text = string.IsNullOrWhiteSpace(req.Title) ? "ZaldaRex" : req.Title;
            _subLbl!.Text = req.Subtitle ?? "";
            _subLbl.Visibility = string.IsNullOrWhiteSpace(req.Subtitle) ? Visibility.Collapsed : Visibility.Visible;

            _resChipBox!.Visibility = Visibility.Collapsed; _errorCard!.Visibility = Visibility.Collapsed; _upNextCard!.Visibility = Visibility.Collapsed; CloseSheet();
            HideEpgDock();

            LoadTopLogoAsync(req.ClearLogoUrl, req.LogoUrl);
            bool isPureLive = req.IsLive && !req.IsCatchup;

            // Checked in order catch-up, live, series, VOD. A series with season 1 and episode 5
            // shows "S01E05"; missing numbers show "SERIES".
            if (req.IsCatchup) { _modePillLbl!.Text = "CATCH-UP"; _modePillLbl.Foreground = Brushes.White; _modePillBox!.Background = BrushAuroraViolet; }
            else if (req.IsLive) { _modePillLbl!.Text = "LIVE"; _modePillLbl.Foreground = Brushes.White; _modePillBox!.Background = BrushLiveCrimson; }
            else if (req.IsSeries) { _modePillLbl!.Text = req.SeasonNumber > 0 && req.EpisodeNumber > 0 ? $"S{req.SeasonNumber:D2}E{req.EpisodeNumber:D2}" : "SERIES"; _modePillLbl.Foreground = _onAccentBrush; _modePillBox!.Background = _accentBrush; }
            else { _modePillLbl!.Text = "VOD"; _modePillLbl.Foreground = BrushObsidianText; _modePillBox!.Background = BrushCinemaGold; }

            int sportChCount = req.SportChannels?.Count ?? 0;
            if (sportChCount > 0)
            {
                _sportChannelsBtnLbl!.Text = $"Event Channels ({sportChCount})";
                _sportChannelsBtn!.Visibility = Visibility.Visible;
            }
            else
            {
                _sportChannelsBtn!.Visibility = Visibility.Collapsed;
            }

            // Pure live hides seeking and shows zapping; previous and next show only for series.
            _seekRow!.Visibility = isPureLive ? Visibility.Collapsed : Visibility.Visible;
            _btnRew10!.Visibility = isPureLive ? Visibility.Collapsed : Visibility.Visible;
            _btnFwd10!.Visibility = isPureLive ? Visibility.Collapsed : Visibility.Visible;
            _btnSkipPrev!.Visibility = req.IsSeries ? Visibility.Visible : Visibility.Collapsed;
            _btnSkipNext!.Visibility = req.IsSeries ? Visibility.Visible : Visibility.Collapsed;
            _liveQuickZapGroup!.Visibility = isPureLive ? Visibility.Visible : Visibility.Collapsed;

            // For pure live the tracks pill starts hidden with a multi-audio icon; the tick
            // reveals it when several audio tracks appear.
            _pillTracksIcon!.Data = Geometry.Parse(isPureLive ? GeoGraphicEq : GeoSubtitles);
            _pillTracksLbl!.Text = isPureLive ? "Multi-Audio" : "Tracks & Subs";
            _pillTracks!.Visibility = isPureLive ? Visibility.Collapsed : Visibility.Visible;
            _pillBufferLbl!.Text = BufferProfileDisplayLabel(_bufferProfile);
            _pillAspectLbl!.Text = AspectDisplayLabel(_aspectMode);
            UpdateVolumeBarVisual(); UpdateScrubberVisual(0);
            // The live programme bar is filled only here; the tick does not refresh it.
            UpdateLiveEpgBar(req);
            SyncVideoAndOverlayBounds();
            SetOsdVisibility(true);

            // A reused preview stream keeps decoding without a restart; only the aspect is
            // re-applied, because preview mode cleared crop, aspect and scale.
            if (!reusedMiniStream) { SetBufferingSpinner(true); StartMediaOnBackground(req); }
            else { SetBufferingSpinner(false); ApplyCurrentAspectToVlc(); }
            _tickTimer.Start();

            // Loaded priority runs after layout, so the sync sees final sizes; focusing the root
            // then lets keyboard shortcuts work at once.
            _osdOverlayWindow!.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => {
                SyncVideoAndOverlayBounds(); UpdateVolumeBarVisual(); try { _osdOverlayWindow.Activate(); _osdRoot!.Focus(); } catch { }
            }));
        }

        private void SetBufferingSpinner(bool visible)
        {
            if (_bufferingPill == null) return;
            _bufferingPill.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible) _spinnerAnimTimer.Start(); else _spinnerAnimTimer.Stop();
        }

        /// <summary>
        /// Unknown profiles fall back to 1300 ms; the values match the 0.7 s, 1.3 s and 3.0 s shown
        /// in the buffer sheet.
        /// </summary>
        private int ResolveCachingMs() => _bufferProfile switch { "INSTANT_ZAP" => 700, "CINEMA_MAX" => 3000, _ => 1300 };

        /// <summary>
        /// Bumping the generation cancels any pending start or stop. The preview flag, window
        /// handle and cache value are captured on the UI thread because the task must not read UI
        /// state.
        /// </summary>
        private void StartMediaOnBackground(NativePlaybackRequest req)
        {
            int gen = Interlocked.Increment(ref _playGeneration);
            bool miniMode = IsMiniPreview && !IsActive;
            nint hwnd = _videoHost.VideoHwnd;
            int cacheMs = ResolveCachingMs();

            _ = Task.Run(() =>
            {
                // When the runtime is missing, only the full player shows an error card; a preview
                // just stays blank.
                if (!EnsureVlcInitialized())
                { if (!miniMode) RootLayer.Dispatcher.BeginInvoke(() => { SetBufferingSpinner(false); ShowErrorCard("ZaldaRex Native Engine runtime is missing. Please reinstall ZaldaRex Setup."); }); return; }
                // Waits up to 25 x 20 ms = 500 ms for the video handle, reading it on the UI
                // thread, and gives up early if a newer request arrives.
                for (int i = 0; i < 25 && hwnd == IntPtr.Zero && gen == _playGeneration; i++)
                { Thread.Sleep(20); try { hwnd = RootLayer.Dispatcher.Invoke(() => _videoHost.VideoHwnd); } catch { break; } }
                if (hwnd == IntPtr.Zero || gen != _playGeneration) return;

                lock (_vlcLock)
                {
                    // Rechecked under the lock because a stop or newer start may have won the race
                    // while this task waited.
                    if (gen != _playGeneration || _mp == IntPtr.Zero || _vlcInst == IntPtr.Zero) return;
                    try { LibVlcNative.libvlc_media_player_stop(_mp); } catch { }
                    nint media = IntPtr.Zero;
                    // Strings without a scheme that name an existing file open as local paths;
                    // everything else, such as an http URL, opens as a location.
                    bool local = !req.Url.Contains("://") && File.Exists(req.Url);
                    nint pathPtr = LibVlcNative.ToUtf8Ptr(req.Url);
                    try { media = local ? LibVlcNative.libvlc_media_new_path(_vlcInst, pathPtr) : LibVlcNative.libvlc_media_new_location(_vlcInst, pathPtr); }
                    finally { Marshal.FreeHGlobal(pathPtr); }
                    if (media == IntPtr.Zero) return;

                    // Per-media options override the instance-wide caching defaults with the
                    // selected buffer profile.
                    var mediaOpts = new List<string> { $":network-caching={cacheMs}", $":live-caching={cacheMs}", ":http-reconnect", ":avcodec-hw=any" };
                    if (!string.IsNullOrWhiteSpace(req.UserAgent)) mediaOpts.Add(":http-user-agent=" + req.UserAgent);
                    if (!string.IsNullOrWhiteSpace(req.Referer)) mediaOpts.Add(":http-referrer=" + req.Referer);
                    // RTSP streams are forced over TCP.
                    if (req.Url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) || req.Url.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase)) mediaOpts.Add(":rtsp-tcp");
                    foreach (var opt in mediaOpts) { nint optPtr = LibVlcNative.ToUtf8Ptr(opt); try { LibVlcNative.libvlc_media_add_option(media, optPtr); } finally { Marshal.FreeHGlobal(optPtr); } }

                    LibVlcNative.libvlc_media_player_set_media(_mp, media);
                    // The player keeps its own reference to the media, so the local one is
                    // released right away.
                    LibVlcNative.libvlc_media_release(media);
                    LibVlcNative.libvlc_media_player_set_hwnd(_mp, hwnd);
                    // VLC's own mouse and keyboard handling is switched off so clicks and keys
                    // reach the host windows.
                    LibVlcNative.libvlc_video_set_mouse_input(_mp, 0); LibVlcNative.libvlc_video_set_key_input(_mp, 0);

                    // Previews always use default framing; the full player applies its aspect mode
                    // after play instead.
                    if (miniMode) { LibVlcNative.libvlc_video_set_crop_geometry(_mp, IntPtr.Zero); LibVlcNative.libvlc_video_set_aspect_ratio(_mp, IntPtr.Zero); LibVlcNative.libvlc_video_set_scale(_mp, 0f); }

                    // The current volume and mute are pushed before play so a new stream starts at
                    // the user's level.
                    LibVlcNative.libvlc_audio_set_volume(_mp, _volumePercent);
                    LibVlcNative.libvlc_audio_set_mute(_mp, _isMuted ? 1 : 0);
                    LibVlcNative.libvlc_media_player_play(_mp);
                    if (!miniMode) ApplyCurrentAspectToVlcLocked();

                    // Each non-blank entry is added as a subtitle slave (type 0) without selecting
                    // it.
                    if (req.ExternalSubs != null) foreach (var sub in req.ExternalSubs) { if (!string.IsNullOrWhiteSpace(sub)) { nint subPtr = LibVlcNative.ToUtf8Ptr(sub); try { LibVlcNative.libvlc_media_player_add_slave(_mp, 0, subPtr, false); } finally { Marshal.FreeHGlobal(subPtr); } } }
                }
            });
        }

        /// <summary>
        /// Runs every 350 ms on the UI thread. A preview only gets automatic restarts; the full
        /// player updates glyphs, spinner, resolution chip, audio pill, timeline, up-next card,
        /// progress reports and error handling from a single state read.
        /// </summary>
        private void OnPlaybackTick(object? sender, EventArgs e)
        {
            if ((!IsActive && !IsMiniPreview) || _mp == IntPtr.Zero) return;
            SyncVideoAndOverlayBounds();

            if (IsMiniPreview && !IsActive)
            {
                LibVlcNative.MediaState mState; lock (_vlcLock) { if (_mp == IntPtr.Zero) return; mState = LibVlcNative.libvlc_media_player_get_state(_mp); }
                if (mState == LibVlcNative.MediaState.Playing) _retryCount = 0;
                else if ((mState == LibVlcNative.MediaState.Error || mState == LibVlcNative.MediaState.Ended) && _retryCount < 2) { _retryCount++; StartMediaOnBackground(_currentReq); }
                return;
            }

            if (_livePulseDot != null && _currentReq.IsLive && !_currentReq.IsCatchup)
            {
                _livePulsePhase = (_livePulsePhase + 1) % 6;
                // Six phases of 350 ms give a 2.1 s pulse cycle.
                double[] opacities = { 1.0, 0.8, 0.52, 0.38, 0.56, 0.82 };
                _livePulseDot.Opacity = opacities[_livePulsePhase];
            }

            long timeMs = 0, lenMs = 0; uint vidW = 0, vidH = 0; LibVlcNative.MediaState state;
            lock (_vlcLock)
            {
                if (_mp == IntPtr.Zero) return;
                state = LibVlcNative.libvlc_media_player_get_state(_mp);
                // Time, length and size are read only while playing or paused; otherwise they stay
                // zero.
                if (state == LibVlcNative.MediaState.Playing || state == LibVlcNative.MediaState.Paused)
                { timeMs = LibVlcNative.libvlc_media_player_get_time(_mp); lenMs = LibVlcNative.libvlc_media_player_get_length(_mp); LibVlcNative.libvlc_video_get_size(_mp, 0, out vidW, out vidH); }
            }

            if (_heroPlayPath != null)
            {
                string playPauseData = state == LibVlcNative.MediaState.Paused ? GeoPlay : GeoPause;
                // The glyph is cached in Tag so its geometry is parsed only when it actually
                // changes.
                if (_heroPlayPath.Tag as string != playPauseData) { _heroPlayPath.Tag = playPauseData; _heroPlayPath.Data = Geometry.Parse(playPauseData); }
            }
            // Buffering shows the spinner only before the first frame size is known, so
            // rebuffering after video has appeared does not flash it.
            if (state == LibVlcNative.MediaState.Opening || (state == LibVlcNative.MediaState.Buffering && _lastDetectedH == 0)) SetBufferingSpinner(true);
            else if (state == LibVlcNative.MediaState.Playing || state == LibVlcNative.MediaState.Paused) SetBufferingSpinner(false);

            if (state == LibVlcNative.MediaState.Playing)
            {
                _retryCount = 0; _nextEpisodeAsked = false; if (_errorCard!.Visibility == Visibility.Visible) _errorCard.Visibility = Visibility.Collapsed;
                // Runs once, only when the length exceeds 5 s, and clamps to 2 s before the end:
                // pending 600000 on a 300000 ms stream seeks to 298000.
                if (!_appliedInitialSeek && _pendingStartMs > 1500 && lenMs > 5000) { _appliedInitialSeek = true; long target = Math.Min(_pendingStartMs, lenMs - 2000); if (target > 0) lock (_vlcLock) LibVlcNative.libvlc_media_player_set_time(_mp, target); }
                if (vidH > 0 && (int)vidH != _lastDetectedH)
                {
                    _lastDetectedH = (int)vidH; string resLabel; Brush resFg; Color resBrd;
                    // Thresholds sit below the nominal heights so slightly short frames still
                    // match: 2160 counts as 4K and 1088 as "1080p FHD", while 576 shows "576p SD".
                    if (vidH >= 2100) { resLabel = "4K UHD"; resFg = BrushCinemaGold; resBrd = Color.FromArgb(115, ColCinemaGold.R, ColCinemaGold.G, ColCinemaGold.B); }
                    else if (vidH >= 1400) { resLabel = "2K QHD"; resFg = _accentBrush; resBrd = Color.FromArgb(115, _accentC1.R, _accentC1.G, _accentC1.B); }
                    else if (vidH >= 1000) { resLabel = "1080p FHD"; resFg = _accentBrush; resBrd = Color.FromArgb(115, _accentC1.R, _accentC1.G, _accentC1.B); }
                    else if (vidH >= 700) { resLabel = "720p HD"; resFg = BrushPure; resBrd = Color.FromArgb(80, 255, 255, 255); }
                    else { resLabel = $"{vidH}p SD"; resFg = BrushPure; resBrd = Color.FromArgb(80, 255, 255, 255); }
                    _resChipLbl!.Text = resLabel; _resChipLbl.Foreground = resFg; _resChipBox!.BorderBrush = new SolidColorBrush(resBrd); _resChipBox.Visibility = Visibility.Visible;
                }
                if (_currentReq.IsLive && !_currentReq.IsCatchup)
                {
                    int audioTrackCount = 0; string activeAudioLabel = "";
                    // Ids below zero are dropped, which removes LibVLC's disable entry; the active
                    // track name is looked up only when there is a choice to show.
                    lock (_vlcLock) { if (_mp != IntPtr.Zero) { var audioTracks = LibVlcNative.ReadTrackList(LibVlcNative.libvlc_audio_get_track_description(_mp)).Where(a => a.id >= 0).ToList(); audioTrackCount = audioTracks.Count; if (audioTrackCount > 1) { int curAid = LibVlcNative.libvlc_audio_get_track(_mp); var foundTrack = audioTracks.FirstOrDefault(a => a.id == curAid); activeAudioLabel = foundTrack.name ?? ""; } } }
                    if (audioTrackCount > 1)
                    {
                        // Generic names starting with "Track" are not shown: "English" with two
                        // tracks reads "Audio: English (2)", while "Track 1" reads "Multi-Audio
                        // (2)".
                        string shortLabel = activeAudioLabel.Trim(); _pillTracksLbl!.Text = !string.IsNullOrEmpty(shortLabel) && !shortLabel.StartsWith("Track", StringComparison.OrdinalIgnoreCase) ? $"Audio: {shortLabel} ({audioTrackCount})" : $"Multi-Audio ({audioTrackCount})";
                        if (_pillTracks!.Visibility != Visibility.Visible) _pillTracks.Visibility = Visibility.Visible;
                    }
                    else if (_pillTracks!.Visibility != Visibility.Collapsed) _pillTracks.Visibility = Visibility.Collapsed;
                }
                if (!_currentReq.IsLive || _currentReq.IsCatchup)
                {
                    // Skipped while the user drags, so the tick does not fight the scrubber.
                    if (!_isScrubbingTimeline && lenMs > 0 && timeMs >= 0)
                    { _timelineRatio = Math.Max(0, Math.Min(1, (double)timeMs / lenMs)); UpdateScrubberVisual(_timelineRatio); _timePosLbl!.Text = FormatTime(timeMs); _timeRemLbl!.Text = "-" + FormatTime(Math.Max(0, lenMs - timeMs)); }
                    long remMs = lenMs - timeMs;
                    // The card needs a series with a next label, at least 2 min of length, between
                    // 1 and 60 s left, no dismissal for this URL and no open sheet. With 30 s left
                    // the countdown is 0.5, so a 320-wide card fills 160.
                    if (_currentReq.IsSeries && !string.IsNullOrWhiteSpace(_currentReq.NextEpisodeLabel) && lenMs >= 120000 && remMs >= 1000 && remMs <= 60000 && _dismissedUpNextUrl != _activeUrl && !_sheetOpen)
                    { long remSec = Math.Max(1, remMs / 1000); double upCountdown = Math.Max(0.05, Math.Min(1, 1.0 - (remMs / 60000.0))); _upNextSecLbl!.Text = $"{remSec}s"; _upNextTitleLbl!.Text = _currentReq.NextEpisodeLabel; _upNextCard!.Margin = new Thickness(0, 0, 28, _osdVisible ? 168 : 34); double cardW = _upNextCard.ActualWidth > 40 ? _upNextCard.ActualWidth : 320; _upNextBottomFill!.Width = cardW * upCountdown; if (_upNextCard.Visibility != Visibility.Visible) _upNextCard.Visibility = Visibility.Visible; }
                    else if (_upNextCard!.Visibility != Visibility.Collapsed) _upNextCard.Visibility = Visibility.Collapsed;
                    // At most one report per 5 s, and only when both time and length are known.
                    if ((DateTime.UtcNow - _lastProgressEmitUtc).TotalSeconds >= 5 && timeMs > 0 && lenMs > 0) { _lastProgressEmitUtc = DateTime.UtcNow; WatchProgressReported?.Invoke(timeMs, lenMs); }
                }
            }
            else
            {
                if (state == LibVlcNative.MediaState.Error)
                {
                    // Two silent restarts come before the error card; the count resets whenever
                    // playback reaches Playing.
                    if (_retryCount < 2) { _retryCount++; StartMediaOnBackground(_currentReq); return; }
                    SetBufferingSpinner(false); _errorTitleLbl!.Text = _currentReq.IsCatchup ? "Catch-Up Archive Unavailable" : "Stream Playback Interrupted"; ShowErrorCard(_currentReq.IsCatchup ? "This past program is unavailable or expired on your provider's archive server." : "Unable to connect or decode this stream. Click Retry Stream to reconnect.");
                }
                else if (state == LibVlcNative.MediaState.Ended)
                {
                    // A live stream that ends is restarted up to three times; a series item asks
                    // once for the next episode; a movie just stays ended.
                    if (_currentReq.IsLive && !_currentReq.IsCatchup) { if (_retryCount < 3) { _retryCount++; StartMediaOnBackground(_currentReq); } }
                    else if (_currentReq.IsSeries && !_nextEpisodeAsked) { _nextEpisodeAsked = true; SeriesEpisodeDeltaRequested?.Invoke(1); }
                }
            }
        }

        /// <summary>
        /// Called from Play only. The now title falls back from NowTitle to Subtitle to Title, with
        /// the time appended, as in "News  (18:00 - 19:00)".
        /// </summary>
        private void UpdateLiveEpgBar(NativePlaybackRequest req)
        {
            if (!req.IsLive || req.IsCatchup) { _liveEdgePanel!.Visibility = Visibility.Collapsed; return; }
            string nowProg = string.IsNullOrWhiteSpace(req.NowTitle) ? (string.IsNullOrWhiteSpace(req.Subtitle) ? req.Title : req.Subtitle) : req.NowTitle;
            _liveNowTitleLbl!.Text = string.IsNullOrWhiteSpace(req.NowTime) ? nowProg : nowProg + "  (" + req.NowTime + ")";

            if (req.LiveProgress > 0.01)
            {
                _liveProgTrackGrid!.Visibility = Visibility.Visible;
                // The bar spans the dock width minus its 40 units of horizontal padding, or 780
                // before layout; with a 900 dock and progress 0.25 the fill is 215, never below
                // 14.
                double barW = _bottomFloatingDock!.ActualWidth > 100 ? _bottomFloatingDock.ActualWidth - 40 : 780;
                _liveProgFillBar!.Width = Math.Max(14, Math.Min(barW, barW * Math.Max(0.02, Math.Min(1.0, req.LiveProgress))));
            }
            else _liveProgTrackGrid!.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrWhiteSpace(req.NextTitle))
            {
                _liveNextTitleLbl!.Text = string.IsNullOrWhiteSpace(req.NextTime) ? req.NextTitle : req.NextTitle + " (" + req.NextTime + ")";
                _liveNextRow!.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(req.LaterTitle)) { _liveLaterTitleLbl!.Text = string.IsNullOrWhiteSpace(req.LaterTime) ? req.LaterTitle : req.LaterTitle + " (" + req.LaterTime + ")"; _liveLaterWrap!.Visibility = Visibility.Visible; }
                else _liveLaterWrap!.Visibility = Visibility.Collapsed;
            }
            else _liveNextRow!.Visibility = Visibility.Collapsed;
            _liveEdgePanel!.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Showing hides the EPG dock and restarts the auto-hide. Hiding a previously visible OSD
        /// on pure live with no sheet open starts the now/next/later dock.
        /// </summary>
        private void SetOsdVisibility(bool visible)
        {
            bool wasVisible = _osdVisible;
            _osdVisible = visible;
            _topOsd!.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            _bottomWrap!.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Moves a visible up-next card so it clears the bottom dock only while the dock is
            // visible.
            if (_upNextCard != null && _upNextCard.Visibility == Visibility.Visible) _upNextCard.Margin = new Thickness(0, 0, 28, visible ? 168 : 34);

            if (visible) { HideEpgDock(); _osdHideTimer.Stop(); _osdHideTimer.Start(); }
            else
            {
                _osdHideTimer.Stop();
                if (wasVisible && _currentReq.IsLive && !_currentReq.IsCatchup && !_sheetOpen) StartProNowNextLaterDockOnce();
            }
        }
        private void BumpOsd() => SetOsdVisibility(true);

        /// <summary>
        /// Runs once per channel and programme: the key combines URL and NowTitle, so hiding the
        /// OSD again on the same programme does nothing.
        /// </summary>
        private void StartProNowNextLaterDockOnce()
        {
            string chKey = _currentReq.Url + "|" + (_currentReq.NowTitle ?? "");
            if (chKey == _lastNowNextKey) return;
            _lastNowNextKey = chKey;
            _epgDockSteps.Clear();

            // The now title falls back to Subtitle, then Title.
            string rawNow = !string.IsNullOrWhiteSpace(_currentReq.NowTitle) ? _currentReq.NowTitle! : _currentReq.Subtitle;
            string currNow = (rawNow ?? "").Trim();
            if (string.IsNullOrWhiteSpace(currNow)) currNow = (_currentReq.Title ?? "").Trim();

            string nextTitle = (_currentReq.NextTitle ?? "").Trim();
            string laterTitle = (_currentReq.LaterTitle ?? "").Trim();

            if (!string.IsNullOrEmpty(currNow))
                _epgDockSteps.Add(("NOW", _accentC1, currNow, _currentReq.NowTime ?? "", _currentReq.LiveProgress));
            // Duplicates are skipped case-insensitively, so a NEXT of "news" after a NOW of "News"
            // is dropped, and LATER must differ from both.
            if (!string.IsNullOrEmpty(nextTitle) && !string.Equals(nextTitle, currNow, StringComparison.OrdinalIgnoreCase))
                _epgDockSteps.Add(("NEXT", ColCinemaGold, nextTitle, _currentReq.NextTime ?? "", 0));
            if (!string.IsNullOrEmpty(laterTitle) && !string.Equals(laterTitle, nextTitle, StringComparison.OrdinalIgnoreCase) && !string.Equals(laterTitle, currNow, StringComparison.OrdinalIgnoreCase))
                _epgDockSteps.Add(("LATER", ColSkyBlue, laterTitle, _currentReq.LaterTime ?? "", 0));

            // With nothing to show the dock stays hidden, but the key is already recorded.
            if (_epgDockSteps.Count == 0) return;

            _epgDockIndex = 0;
            RenderEpgDockStep(0);
            _epgDockBorder!.Visibility = Visibility.Visible;
            _epgDockTimer.Stop();
            _epgDockTimer.Start();
        }

        /// <summary>
        /// Each 2.9 s tick moves on; three steps show at 0, 2.9 and 5.8 s and the dock hides at 8.7
        /// s.
        /// </summary>
        private void AdvanceEpgDockStep()
        {
            _epgDockIndex++;
            if (_epgDockIndex >= _epgDockSteps.Count)
            {
                HideEpgDock();
                return;
            }
            RenderEpgDockStep(_epgDockIndex);
        }

        /// <summary>
        /// Border, badge fill and badge outline use the step colour at alphas 145, 44 and 170.
        /// </summary>
        private void RenderEpgDockStep(int idx)
        {
            if (idx < 0 || idx >= _epgDockSteps.Count) return;
            var step = _epgDockSteps[idx];

            var colBrush = new SolidColorBrush(step.color);
            _epgDockBorder!.BorderBrush = new SolidColorBrush(Color.FromArgb(145, step.color.R, step.color.G, step.color.B));
            _epgDockBadge!.Background = new SolidColorBrush(Color.FromArgb(44, step.color.R, step.color.G, step.color.B));
            _epgDockBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(170, step.color.R, step.color.G, step.color.B));

            _epgDockDot!.Fill = colBrush;
            _epgDockWord!.Text = step.word;
            _epgDockWord.Foreground = colBrush;

            _epgDockTitle!.Text = step.title;
            _epgDockTime!.Text = step.time;
            _epgDockTime.Visibility = string.IsNullOrWhiteSpace(step.time) ? Visibility.Collapsed : Visibility.Visible;

            _epgDockProgBar!.Background = colBrush;
            // Only the NOW step shows progress, and only above 0.02; the width is 380 times the
            // progress clamped to 20..380, so 0.4 gives 152.
            _epgDockProgBar.Visibility = step.word == "NOW" && step.progress > 0.02 ? Visibility.Visible : Visibility.Collapsed;
            _epgDockProgBar.Width = Math.Max(20, Math.Min(380, 380 * step.progress));

            // Render small step indicator dots
            _epgDockDotsPanel!.Children.Clear();
            // Dots are rebuilt each step, with the active one stretched to 18 units; a single step
            // shows none.
            if (_epgDockSteps.Count > 1)
            {
                for (int i = 0; i < _epgDockSteps.Count; i++)
                {
                    bool isActive = (i == idx);
                    var dot = new Border
                    {
                        Height = 4.5,
                        Width = isActive ? 18 : 5,
                        CornerRadius = new CornerRadius(3),
                        Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0),
                        Background = isActive ? colBrush : new SolidColorBrush(Color.FromArgb(72, 255, 255, 255))
                    };
                    _epgDockDotsPanel.Children.Add(dot);
                }
            }
        }

        private void HideEpgDock()
        {
            _epgDockTimer.Stop();
            if (_epgDockBorder != null) _epgDockBorder.Visibility = Visibility.Collapsed;
        }

        private void ShowHudToast(string text) { if (_hudToast == null) return; _hudToastLbl!.Text = text; _hudToast.Visibility = Visibility.Visible; _hudToastTimer.Stop(); _hudToastTimer.Start(); }
        /// <summary>
        /// Showing the error also forces the OSD visible, and the hide timer will not hide it while
        /// the card is up.
        /// </summary>
        private void ShowErrorCard(string msg) { if (_errorCard == null) return; _errorMsgLbl!.Text = msg; _errorCard.Visibility = Visibility.Visible; SetOsdVisibility(true); }
        /// <summary>
        /// The pending resume position is left as is, so a retry still seeks to it once playing.
        /// </summary>
        private void RetryCurrentStream() { _errorCard!.Visibility = Visibility.Collapsed; _retryCount = 0; SetBufferingSpinner(true); StartMediaOnBackground(_currentReq); }
        /// <summary>
        /// Outside live and series the buttons do nothing but show the OSD.
        /// </summary>
        private void OnPrevButtonClick() { if (_currentReq.IsLive && !_currentReq.IsCatchup) LiveZapRequested?.Invoke(-1); else if (_currentReq.IsSeries) SeriesEpisodeDeltaRequested?.Invoke(-1); BumpOsd(); }
        private void OnNextButtonClick() { if (_currentReq.IsLive && !_currentReq.IsCatchup) LiveZapRequested?.Invoke(1); else if (_currentReq.IsSeries) SeriesEpisodeDeltaRequested?.Invoke(1); BumpOsd(); }

        /// <summary>
        /// LibVLC's set_pause with 1 pauses and 0 resumes, so the current state decides the
        /// direction.
        /// </summary>
        public void TogglePlayPause() { lock (_vlcLock) { if (_mp == IntPtr.Zero) return; bool playing = LibVlcNative.libvlc_media_player_is_playing(_mp) != 0; LibVlcNative.libvlc_media_player_set_pause(_mp, playing ? 1 : 0); } }
        /// <summary>
        /// Clamped to 0..length minus 800 ms so a forward skip cannot run past the end: at
        /// 3,595,000 of 3,600,000, +10 s lands at 3,599,200. Without a known length nothing
        /// happens.
        /// </summary>
        public void SeekRelativeMs(long deltaMs) { lock (_vlcLock) { if (_mp == IntPtr.Zero) return; long curTime = LibVlcNative.libvlc_media_player_get_time(_mp); long lenMs = LibVlcNative.libvlc_media_player_get_length(_mp); if (lenMs <= 0) return; long next = Math.Max(0, Math.Min(lenMs - 800, curTime + deltaMs)); LibVlcNative.libvlc_media_player_set_time(_mp, next); } }
        /// <summary>
        /// The ratio is capped at 0.996, so dragging to the far right of a 3,600,000 ms item seeks
        /// to 3,585,600.
        /// </summary>
        private void SeekToRatio(double ratio) { lock (_vlcLock) { if (_mp == IntPtr.Zero) return; long lenMs = LibVlcNative.libvlc_media_player_get_length(_mp); if (lenMs <= 0) return; long targetMs = (long)(lenMs * Math.Max(0.0, Math.Min(0.996, ratio))); LibVlcNative.libvlc_media_player_set_time(_mp, targetMs); } }

        /// <summary>
        /// Clamped to 0..100; 0 counts as muted and any other value unmutes, so 105 becomes 100 and
        /// unmuted.
        /// </summary>
        private void SetVolume(int vol) { _volumePercent = Math.Max(0, Math.Min(100, vol)); _isMuted = _volumePercent == 0; UpdateVolumeBarVisual(); lock (_vlcLock) { if (_mp != IntPtr.Zero) { LibVlcNative.libvlc_audio_set_mute(_mp, _isMuted ? 1 : 0); LibVlcNative.libvlc_audio_set_volume(_mp, _volumePercent); } } }
        /// <summary>
        /// Mute is separate from the level, so unmuting restores the previous volume.
        /// </summary>
        private void ToggleMute() { _isMuted = !_isMuted; UpdateVolumeBarVisual(); lock (_vlcLock) { if (_mp != IntPtr.Zero) LibVlcNative.libvlc_audio_set_mute(_mp, _isMuted ? 1 : 0); } }

        /// <summary>
        /// " 16:9 " becomes RATIO_16_9 and anything unrecognised becomes FIT; 21:9 keeps its
        /// literal id.
        /// </summary>
        private static string NormalizeAspectId(string raw) { var s = (raw ?? "").Trim().ToUpperInvariant(); return s switch { "FILL" => "FILL", "ZOOM" => "ZOOM", "16:9" or "RATIO_16_9" => "RATIO_16_9", "4:3" or "RATIO_4_3" => "RATIO_4_3", "21:9" => "21:9", _ => "FIT" }; }
        private static string AspectDisplayLabel(string mode) => mode switch { "FILL" => "Stretch Fill", "ZOOM" => "Cinema Crop", "RATIO_16_9" => "16:9", "RATIO_4_3" => "4:3", "21:9" => "21:9", _ => "Fit Screen" };
        private static string BufferProfileDisplayLabel(string prof) => (prof ?? "").ToUpperInvariant() switch { "INSTANT_ZAP" => "Instant Zap", "CINEMA_MAX" => "Cinema 4K", _ => "Balanced" };
        /// <summary>
        /// Locking wrapper for UI callers; the Locked variant expects the caller to hold _vlcLock
        /// already, as StartMediaOnBackground does.
        /// </summary>
        private void ApplyCurrentAspectToVlc() { lock (_vlcLock) ApplyCurrentAspectToVlcLocked(); }

        private void ApplyCurrentAspectToVlcLocked()
        {
            if (_mp == IntPtr.Zero) return;
            // Crop, scale and aspect are reset first so switching modes never stacks two framings;
            // FIT keeps these defaults.
            LibVlcNative.libvlc_video_set_crop_geometry(_mp, IntPtr.Zero); LibVlcNative.libvlc_video_set_scale(_mp, 0f); LibVlcNative.libvlc_video_set_aspect_ratio(_mp, IntPtr.Zero);
            // FILL and RATIO_16_9 both force a 16:9 aspect; ZOOM crops to 16:9 instead of
            // stretching.
            if (_aspectMode == "FILL" || _aspectMode == "RATIO_16_9")
                { nint aspectPtr = LibVlcNative.ToUtf8Ptr("16:9"); try { LibVlcNative.libvlc_video_set_aspect_ratio(_mp, aspectPtr); } finally { Marshal.FreeHGlobal(aspectPtr); } }
            else if (_aspectMode == "ZOOM")
                { nint cropPtr = LibVlcNative.ToUtf8Ptr("16:9"); try { LibVlcNative.libvlc_video_set_crop_geometry(_mp, cropPtr); } finally { Marshal.FreeHGlobal(cropPtr); } }
            else if (_aspectMode == "RATIO_4_3")
                { nint aspectPtr = LibVlcNative.ToUtf8Ptr("4:3"); try { LibVlcNative.libvlc_video_set_aspect_ratio(_mp, aspectPtr); } finally { Marshal.FreeHGlobal(aspectPtr); } }
            else if (_aspectMode == "21:9")
                { nint aspectPtr = LibVlcNative.ToUtf8Ptr("21:9"); try { LibVlcNative.libvlc_video_set_aspect_ratio(_mp, aspectPtr); } finally { Marshal.FreeHGlobal(aspectPtr); } }
        }

        /// <summary>
        /// Lists five modes; 21:9 can only come from a request's AspectRatio.
        /// </summary>
        private void OpenAspectSheet()
        {
            _sheetOpen = true; _osdHideTimer.Stop(); _sheetTitle!.Text = "Aspect Ratio"; _sheetSubtitle!.Text = "Adjust screen framing for your display"; _sheetContent!.Children.Clear();
            var options = new[] { ("FIT", "Fit Screen", "Original cinema aspect ratio without cropping"), ("FILL", "Stretch Fill", "Fills 16:9 widescreen display"), ("ZOOM", "Cinema Crop", "Zooms to remove top & bottom black bars"), ("RATIO_16_9", "16:9 Widescreen", "Standard HDTV widescreen framing"), ("RATIO_4_3", "4:3 Classic", "Classic broadcast television framing") };
            foreach (var opt in options)
            {
                string modeId = opt.Item1; bool isSel = _aspectMode == modeId;
                // modeId and opt are per-iteration copies, so each row's handler applies its own
                // mode.
                _sheetContent.Children.Add(MakeSheetOptionRow(opt.Item2, opt.Item3, isSel, () => { _aspectMode = modeId; _pillAspectLbl!.Text = AspectDisplayLabel(modeId); ApplyCurrentAspectToVlc(); PlayerSettingChanged?.Invoke("aspectRatio", modeId); CloseSheet(); ShowHudToast("Aspect Ratio: " + opt.Item2); }));
            }
            _sheetBackdrop!.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Choosing a profile restarts the stream, because caching is set per media at start. For
        /// seekable content the current position becomes the pending resume, so playback at 42 s
        /// resumes at 42000 ms once playing; 1.5 s or less restarts from the beginning.
        /// </summary>
        private void OpenBufferSheet()
        {
            _sheetOpen = true; _osdHideTimer.Stop(); _sheetTitle!.Text = "Network Buffer Profile"; _sheetSubtitle!.Text = "Tune stream caching for instant zapping or 4K stability"; _sheetContent!.Children.Clear();
            var options = new[] { ("INSTANT_ZAP", "Instant Zap (Ultra-Fast)", "0.7s low-latency buffer for rapid channel switching"), ("BALANCED", "Balanced Pro (Recommended)", "1.3s smooth buffer for daily Live TV & HD cinema"), ("CINEMA_MAX", "Cinema Anti-Freeze (4K Max)", "3.0s deep buffer for high-bitrate 4K REMUX & weak Wi-Fi") };
            foreach (var opt in options)
            {
                string profileId = opt.Item1; bool isSel = _bufferProfile == profileId;
                _sheetContent.Children.Add(MakeSheetOptionRow(opt.Item2, opt.Item3, isSel, () => {
                    _bufferProfile = profileId; _pillBufferLbl!.Text = BufferProfileDisplayLabel(profileId); PlayerSettingChanged?.Invoke("bufferProfile", profileId); CloseSheet(); ShowHudToast("Buffer: " + BufferProfileDisplayLabel(profileId));
                    long savedTimeMs = 0; if (!_currentReq.IsLive || _currentReq.IsCatchup) { lock (_vlcLock) { if (_mp != IntPtr.Zero) savedTimeMs = LibVlcNative.libvlc_media_player_get_time(_mp); } if (savedTimeMs > 1500) { _pendingStartMs = savedTimeMs; _appliedInitialSeek = false; } }
                    StartMediaOnBackground(_currentReq);
                }));
            }
            _sheetBackdrop!.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Rows raise the option's own Index, not its position in the list; the host does the
        /// actual switch.
        /// </summary>
        private void OpenSportChannelsSheet()
        {
            var opts = _currentReq.SportChannels;
            if (opts == null || opts.Count == 0) return;

            _sheetOpen = true;
            _osdHideTimer.Stop();
            _sheetTitle!.Text = string.IsNullOrWhiteSpace(_currentReq.SportEventTitle) ? "Event Broadcast Channels" : _currentReq.SportEventTitle;
            _sheetSubtitle!.Text = $"Switch broadcast channel without closing the player ({opts.Count} available)";
            _sheetContent!.Children.Clear();

            foreach (var opt in opts)
            {
                int capturedIdx = opt.Index;
                _sheetContent.Children.Add(MakeSheetOptionRow(opt.Name, opt.Subtitle, opt.IsActive, () =>
                {
                    CloseSheet();
                    SportChannelSelected?.Invoke(capturedIdx);
                }));
            }
            _sheetBackdrop!.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Tracks and current selections are read in one lock; ids below zero are dropped. A pure
        /// live stream with one audio track and no subtitles opens no sheet at all.
        /// </summary>
        private void OpenTracksSheet()
        {
            List<(int id, string name)> audioTracks, subTracks;
            int curAudio, curSub;
            lock (_vlcLock) { audioTracks = _mp != IntPtr.Zero ? LibVlcNative.ReadTrackList(LibVlcNative.libvlc_audio_get_track_description(_mp)) : new List<(int, string)>(); subTracks = _mp != IntPtr.Zero ? LibVlcNative.ReadTrackList(LibVlcNative.libvlc_video_get_spu_description(_mp)) : new List<(int, string)>(); curAudio = _mp != IntPtr.Zero ? LibVlcNative.libvlc_audio_get_track(_mp) : -1; curSub = _mp != IntPtr.Zero ? LibVlcNative.libvlc_video_get_spu(_mp) : -1; }
            var aTracks = audioTracks.Where(a => a.id >= 0).ToList(); var sTracks = subTracks.Where(s => s.id >= 0).ToList();
            bool isLiveStream = _currentReq.IsLive && !_currentReq.IsCatchup;
            if (isLiveStream && aTracks.Count <= 1 && sTracks.Count == 0) return;

            // Live streams without subtitles get an audio-only title and no subtitle section.
            _sheetOpen = true; _osdHideTimer.Stop(); _sheetTitle!.Text = isLiveStream && sTracks.Count == 0 ? "Multi-Audio Language Tracks" : "Audio Tracks & Subtitles"; _sheetSubtitle!.Text = "Auto Windows WASAPI Direct Audio"; _sheetContent!.Children.Clear();
            _sheetContent.Children.Add(new TextBlock { Text = "AUDIO TRACKS", Foreground = _accentBrush, FontSize = 11, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(2, 0, 0, 8) });
            if (aTracks.Count == 0) _sheetContent.Children.Add(new TextBlock { Text = "Default Stream Audio Active", Foreground = BrushMuted, FontSize = 12.5, Margin = new Thickness(2, 0, 0, 14) });
            else foreach (var t in aTracks) { int tid = t.id; bool isSel = tid == curAudio; string lbl = string.IsNullOrWhiteSpace(t.name) ? $"Audio Track {tid}" : t.name.Trim(); _sheetContent.Children.Add(MakeSheetOptionRow(lbl, "", isSel, () => { lock (_vlcLock) { if (_mp != IntPtr.Zero) LibVlcNative.libvlc_audio_set_track(_mp, tid); } CloseSheet(); ShowHudToast("Audio: " + lbl); })); }
            if (!isLiveStream || sTracks.Count > 0)
            {
                _sheetContent.Children.Add(new TextBlock { Text = "SUBTITLES (CC)", Foreground = _accentBrush, FontSize = 11, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(2, 14, 0, 8) });
                // Off is marked selected when LibVLC reports no active subtitle track (id below
                // zero).
                _sheetContent.Children.Add(MakeSheetOptionRow("Off", "Disable subtitles", curSub < 0, () => { lock (_vlcLock) { if (_mp != IntPtr.Zero) LibVlcNative.libvlc_video_set_spu(_mp, -1); } CloseSheet(); ShowHudToast("Subtitles: Off"); }));
                foreach (var s in sTracks) { int sid = s.id; bool isSel = sid == curSub; string lbl = string.IsNullOrWhiteSpace(s.name) ? $"Subtitle {sid}" : s.name.Trim(); _sheetContent.Children.Add(MakeSheetOptionRow(lbl, "", isSel, () => { lock (_vlcLock) { if (_mp != IntPtr.Zero) LibVlcNative.libvlc_video_set_spu(_mp, sid); } CloseSheet(); ShowHudToast("Subtitle: " + lbl); })); }
            }
            _sheetBackdrop!.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Closing shows the OSD again only in full mode.
        /// </summary>
        private void CloseSheet() { _sheetOpen = false; if (_sheetBackdrop != null) _sheetBackdrop.Visibility = Visibility.Collapsed; if (IsActive) BumpOsd(); }

        /// <summary>
        /// Does nothing for a preview, so only a full-size session is stopped.
        /// </summary>
        public void StopFullscreenOnly() { if (!IsActive) return; StopSilent(); }
        /// <summary>
        /// For seekable content the final position is reported before teardown. Both generations
        /// are bumped, so pending starts and logo loads are discarded. The native stop runs on a
        /// pool thread and is skipped if a newer start has already claimed the player; the LibVLC
        /// instance is kept for reuse.
        /// </summary>
        public void StopSilent()
        {
            long storedTimeMs = 0, storedLenMs = 0;
            if (IsActive) { if (!_currentReq.IsLive || _currentReq.IsCatchup) { lock (_vlcLock) { if (_mp != IntPtr.Zero) { storedTimeMs = LibVlcNative.libvlc_media_player_get_time(_mp); storedLenMs = LibVlcNative.libvlc_media_player_get_length(_mp); } } if (storedTimeMs > 0 && storedLenMs > 0) WatchProgressReported?.Invoke(storedTimeMs, storedLenMs); } }
            IsActive = false; IsMiniPreview = false; _activeUrl = ""; _activeOriginalUrl = "";
            int stopGen = Interlocked.Increment(ref _playGeneration); Interlocked.Increment(ref _logoLoadGen);
            _tickTimer.Stop(); _osdHideTimer.Stop(); _spinnerAnimTimer.Stop(); HideEpgDock();
            if (_osdOverlayWindow != null) { try { _osdOverlayWindow.Hide(); } catch { } }
            if (_videoWindow != null) { try { _videoWindow.Hide(); } catch { } }
            RootLayer.Visibility = Visibility.Collapsed;
            _ = Task.Run(() => { lock (_vlcLock) { if (stopGen != _playGeneration) return; try { if (_mp != IntPtr.Zero) LibVlcNative.libvlc_media_player_stop(_mp); } catch { } } });
        }
        /// <summary>
        /// Same stop, followed by ClosedByUser so the host can leave the player screen.
        /// </summary>
        public void StopAndNotify() { StopSilent(); ClosedByUser?.Invoke(); }

        /// <summary>
        /// The player is released before the instance it came from, both under the lock so no
        /// background task uses them midway.
        /// </summary>
        public void Dispose()
        {
            StopSilent();
            if (_osdOverlayWindow != null) { try { _osdOverlayWindow.Close(); } catch { } _osdOverlayWindow = null; }
            if (_videoWindow != null) { try { _videoWindow.Close(); } catch { } _videoWindow = null; }
            lock (_vlcLock) { try { if (_mp != IntPtr.Zero) { LibVlcNative.libvlc_media_player_release(_mp); _mp = IntPtr.Zero; } } catch { } try { if (_vlcInst != IntPtr.Zero) { LibVlcNative.libvlc_release(_vlcInst); _vlcInst = IntPtr.Zero; } } catch { } }
        }

        /// <summary>
        /// Hours appear only from one hour up: 3,725,000 ms gives "01:02:05", 65,000 gives "01:05",
        /// and negative values show "00:00".
        /// </summary>
        private static string FormatTime(long ms) { if (ms < 0) ms = 0; var ts = TimeSpan.FromMilliseconds(ms); return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes:D2}:{ts.Seconds:D2}"; }
        private static Path MakeVectorPath(string data, double size, Brush fill) => new Path { Data = Geometry.Parse(data), Fill = fill, Stretch = System.Windows.Media.Stretch.Uniform, Width = size, Height = size, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        /// <summary>
        /// A corner radius of half the size turns the square button into a circle.
        /// </summary>
        private Button MakeIconCircleButton(string svgGeo, double buttonSize, double iconSize, string tooltip, Action onClick, out Path pathOut)
        {
            var path = MakeVectorPath(svgGeo, iconSize, BrushPure); pathOut = path;
            var btn = new Button { Content = path, Width = buttonSize, Height = buttonSize, Padding = new Thickness(0), ToolTip = tooltip, Cursor = Cursors.Hand, Background = BrushCircleGlass, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1) };
            btn.Click += (_, _) => onClick?.Invoke(); ApplyHoverRoundTemplate(btn, buttonSize * 0.5); return btn;
        }

        /// <summary>
        /// The icon takes the accent brush current at creation time.
        /// </summary>
        private Button MakeGlassPillButton(string svgGeo, string label, Action onClick, out Path iconOut, out TextBlock labelOut)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var icon = MakeVectorPath(svgGeo, 15, _accentBrush); icon.Margin = new Thickness(0, 0, 7, 0);
            var lbl = new TextBlock { Text = label, Foreground = BrushPure, FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            iconOut = icon; labelOut = lbl; stack.Children.Add(icon); stack.Children.Add(lbl);
            var btn = new Button { Content = stack, Padding = new Thickness(14, 8, 14, 8), Cursor = Cursors.Hand, Background = BrushCircleGlass, BorderBrush = BrushGlassBorder, BorderThickness = new Thickness(1) };
            btn.Click += (_, _) => onClick?.Invoke(); ApplyHoverRoundTemplate(btn, 20); return btn;
        }

        /// <summary>
        /// The template is a bare ContentPresenter, so the button adds no chrome of its own; hover
        /// only dims it to 0.92 opacity.
        /// </summary>
        private static Button MakeBareInteractiveButton(Border visualChild, string tooltip, Action onClick)
        {
            var btn = new Button { Content = visualChild, ToolTip = tooltip, Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            var template = new ControlTemplate(typeof(Button));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter)); template.VisualTree = cp;
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.92)); template.Triggers.Add(trigger);
            btn.Template = template; btn.Click += (_, _) => onClick?.Invoke(); return btn;
        }

        /// <summary>
        /// Selected rows get a bold title, a check mark and an accent-tinted fill and outline,
        /// using the accent current when the sheet opens.
        /// </summary>
        private Button MakeSheetOptionRow(string title, string subtitle, bool selected, Action onClick)
        {
            var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock { Text = title, Foreground = BrushPure, FontSize = 13.5, FontWeight = selected ? FontWeights.Bold : FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            if (!string.IsNullOrWhiteSpace(subtitle)) textStack.Children.Add(new TextBlock { Text = subtitle, Foreground = BrushMuted, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(textStack, 0); grid.Children.Add(textStack);
            if (selected) { var check = MakeVectorPath(GeoCheck, 16, _accentBrush); check.Margin = new Thickness(10, 0, 0, 0); Grid.SetColumn(check, 1); grid.Children.Add(check); }
            var btn = new Button { Content = grid, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 7), Cursor = Cursors.Hand, Background = selected ? new SolidColorBrush(Color.FromArgb(42, _accentC1.R, _accentC1.G, _accentC1.B)) : new SolidColorBrush(Color.FromArgb(148, 26, 30, 41)), BorderBrush = selected ? new SolidColorBrush(Color.FromArgb(168, _accentC1.R, _accentC1.G, _accentC1.B)) : BrushGlassBorder, BorderThickness = new Thickness(1) };
            btn.Click += (_, _) => onClick?.Invoke(); ApplyHoverRoundTemplate(btn, 14); return btn;
        }

        /// <summary>
        /// Replaces the default chrome with a rounded border bound to the button's own Background,
        /// BorderBrush, BorderThickness and Padding, so per-button values show. The hover trigger
        /// targets the border "bd" directly and overrides those bindings, so every button, selected
        /// rows included, looks the same under the mouse.
        /// </summary>
        private void ApplyHoverRoundTemplate(Button btn, double cornerRadius)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); border.AppendChild(content); template.VisualTree = border;
            var t = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            t.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(155, 255, 255, 255)), "bd"));
            t.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(236, 36, 40, 54)), "bd"));
            template.Triggers.Add(t); btn.Template = template;
        }
    }

    /// <summary>
    /// The engine's file probes and capability report. They hold no WPF type, so the local server
    /// can call them where WPF does not load (Mono).
    /// </summary>
    public static class NativeEngineFiles
    {
        /// <summary>
        /// Probes in order the EngineCore and libvlc folders beside the executable, a per-user
        /// folder under local app data, then a fixed Program Files folder. The first directory
        /// holding libvlc.dll wins; errors count as not found, and an empty string means no
        /// runtime.
        /// </summary>
        public static string FindEngineCoreDir()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] roots = { System.IO.Path.Combine(baseDir, "EngineCore"), System.IO.Path.Combine(baseDir, "libvlc"), System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldaRex", "EngineCore"), @"C:\Program Files\VideoLAN\VLC" };
            foreach (var r in roots) { try { if (Directory.Exists(r) && File.Exists(System.IO.Path.Combine(r, "libvlc.dll"))) return r; } catch { } }
            return "";
        }
        /// <summary>
        /// Same probing for ffmpeg.exe: beside the executable first, then under local app data; an
        /// empty string means not found.
        /// </summary>
        public static string FindFfmpegPath()
        {
            string[] candidates = { System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"), System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldaRex", "engine", "ffmpeg.exe") };
            return candidates.FirstOrDefault(File.Exists) ?? "";
        }
        /// <summary>
        /// Only the LibVLC and ffmpeg entries are actually probed; every other field is a constant.
        /// </summary>
        public static WindowsEngineCapabilities DetectCapabilities()
        {
            return new WindowsEngineCapabilities {
                d3d11WebViewHardware = true, wmfNativeAvailable = true, nativeLibVlcAvailable = !string.IsNullOrEmpty(FindEngineCoreDir()),
                ffmpegRemuxAvailable = !string.IsNullOrEmpty(FindFfmpegPath()), coreProvisioning = false, vlcInstalled = false,
                primaryLabel = "ZaldaRex Native Engine", autoAudioLabel = "Auto Windows WASAPI PCM"
            };
        }
    }
}
