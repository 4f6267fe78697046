/*
 * Hosts the web UI in a WebView2 control with a native media layer stacked above it, and relays
 * events both ways: events from the native engine become JavaScript calls into the page, and
 * requests from the local server become calls on the engine or the window, each queued onto the UI
 * thread. The window background, the root grid, the web view's default color and the DWM caption
 * and border colors all come from one theme lookup. The constructor builds the controls and wires
 * the events. SourceInitialized applies the DWM colors once a handle exists, and Loaded
 * initializes the core, creates the browser environment and navigates to the local server.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolneVo
{
    public class HostWindow : Window
    {
        private readonly CloudAndIptvManager _core;
        private readonly LocalApiAndProxyServer _server;
        private readonly System.Windows.Controls.Grid _root;
        private readonly WebView2 _webView;
        private readonly WinNativeMediaEngine _nativeEngine;
        /// <summary>
        /// Guards SetFullscreenMode so that a repeated request for the current mode does nothing.
        /// </summary>
        private bool _isFullscreen;
        /// <summary>
        /// Window state captured when fullscreen begins, so that leaving fullscreen can return to
        /// maximized or normal.
        /// </summary>
        private WindowState _savedWindowState;

        /// <summary>
        /// Theme id to a pair of colors: the first three bytes fill the backgrounds and the
        /// caption, and the last three fill the window border. Lookups ignore case.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (byte Vr, byte Vg, byte Vb, byte Br, byte Bg, byte Bb)> ThemeVoidAndBorder =
            new System.Collections.Generic.Dictionary<string, (byte Vr, byte Vg, byte Vb, byte Br, byte Bg, byte Bb)>(StringComparer.OrdinalIgnoreCase)
            {
                ["ARCTIC_ICE"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["MINT_GREEN"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["SHINY_METALLIC_GOLD"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["ROYAL_SAPPHIRE"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["CYBER_AMETHYST"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["CRIMSON_RUBY"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["OCEAN_TURQUOISE"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["MOLTEN_SUNSET"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["NEON_LIME"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["ROSE_GOLD"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["COPPER_BRONZE"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["COBALT_INDIGO"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["EMERALD_JADE"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["ULTRA_VIOLET"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["HOT_MAGENTA"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["SCARLET_RED"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["AMBER_HONEY"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
                ["BRUSHED_TITANIUM"] = (0x0A, 0x0A, 0x0B, 0x1E, 0x1E, 0x21),
            };

        /// <summary>
        /// Trims the id and looks it up, falling back to the ARCTIC_ICE entry when the id is null,
        /// empty or unknown. For example, " mint_green " trims to "mint_green" and matches
        /// MINT_GREEN through the case-insensitive comparer.
        /// </summary>
        private static (byte Vr, byte Vg, byte Vb, byte Br, byte Bg, byte Bb) GetThemeColors(string themeId)
        {
            if (!string.IsNullOrEmpty(themeId) && ThemeVoidAndBorder.TryGetValue(themeId.Trim(), out var c))
                return c;
            return ThemeVoidAndBorder["ARCTIC_ICE"];
        }

        public HostWindow(CloudAndIptvManager core, LocalApiAndProxyServer server)
        {
            _core = core;
            _server = server;
            Title = "ZaldaRex";
            Width = 1400;
            Height = 840;
            MinWidth = 980;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Any null along the state and settings chain falls back to the default theme.
            var initialTheme = _core.State?.settings?.accentTheme ?? "ARCTIC_ICE";
            var tc = GetThemeColors(initialTheme);
            // The window, the root grid and the web view's default color all get the same color,
            // so areas the page has not yet painted do not show a contrasting background.
            Background = new SolidColorBrush(Color.FromRgb(tc.Vr, tc.Vg, tc.Vb));

            try
            {
                // Looks for a second icon file name when the first is absent. Any failure while
                // loading is swallowed and leaves the default window icon.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZaldaRex.ico");
                if (!File.Exists(iconPath))
                    iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TvMates.ico");
                if (File.Exists(iconPath))
                    Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
            }
            catch { }

            _root = new System.Windows.Controls.Grid
            {
                Background = new SolidColorBrush(Color.FromRgb(tc.Vr, tc.Vg, tc.Vb)),
            };

            _webView = new WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, tc.Vr, tc.Vg, tc.Vb),
            };

            _nativeEngine = new WinNativeMediaEngine(this);
            // Grid children added later draw on top, so the native engine's layer covers the web
            // view.
            _root.Children.Add(_webView);
            _root.Children.Add(_nativeEngine.RootLayer);
            Content = _root;

            // Every engine and server event is marshalled with BeginInvoke onto the window's UI
            // thread, where WPF elements and CoreWebView2 must be used. The raiser is queued
            // rather than blocked. CoreWebView2 stays null until OnLoadedAsync initializes it, so
            // script calls made before then do nothing.
            _nativeEngine.ClosedByUser += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Shows the web view again in case it was hidden during playback, then gives
                    // it focus so keys go to the page.
                    _webView.Visibility = Visibility.Visible;
                    _webView.Focus();
                    // Each script first checks that the page object exists, so a page that has not
                    // finished loading does not raise a script error.
                    try { _webView.CoreWebView2?.ExecuteScriptAsync("if(window.ZaldaRexPlayer)window.ZaldaRexPlayer.onNativeEngineClosed();"); } catch { }
                }));
            };

            _nativeEngine.MiniPreviewClicked += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { _webView.CoreWebView2?.ExecuteScriptAsync("if(window.ZaldaRexApp)window.ZaldaRexApp.openSelectedLiveFullscreen();"); } catch { }
                }));
            };

            _nativeEngine.ToggleFullscreenRequested += () =>
            {
                Dispatcher.BeginInvoke(new Action(() => SetFullscreenMode(!_isFullscreen)));
            };

            _nativeEngine.LiveZapRequested += delta =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The delta is formatted directly into the script text. A delta of -1 produces
                    // zapLiveChannel(-1).
                    try { _webView.CoreWebView2?.ExecuteScriptAsync($"if(window.ZaldaRexApp)window.ZaldaRexApp.zapLiveChannel({delta});"); } catch { }
                }));
            };

            _nativeEngine.SeriesEpisodeDeltaRequested += delta =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { _webView.CoreWebView2?.ExecuteScriptAsync($"if(window.ZaldaRexApp)window.ZaldaRexApp.stepSeriesEpisode({delta});"); } catch { }
                }));
            };

            _nativeEngine.WatchProgressReported += (posMs, durMs) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _webView.CoreWebView2?.ExecuteScriptAsync(
                            $"if(window.ZaldaRexPlayer&&window.ZaldaRexPlayer.onNativeProgress)window.ZaldaRexPlayer.onNativeProgress({posMs},{durMs});");
                    }
                    catch { }
                }));
            };

            _nativeEngine.SportChannelSelected += idx =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _webView.CoreWebView2?.ExecuteScriptAsync(
                            $"if(window.ZaldaRexPlayer&&window.ZaldaRexPlayer.switchSportEventChannel)window.ZaldaRexPlayer.switchSportEventChannel({idx});");
                    }
                    catch { }
                }));
            };

            _nativeEngine.PlayerSettingChanged += (key, val) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Only aspectRatio and bufferProfile are written into the saved settings,
                        // but SaveState runs for any key as long as settings exist. The patch is
                        // sent to the page either way.
                        var settings = _core.State?.settings;
                        if (settings != null)
                        {
                            if (key == "aspectRatio")
                                settings.aspectRatio = val;
                            else if (key == "bufferProfile")
                                settings.bufferProfile = val;
                            _core.SaveState();
                        }

                        // Single quotes are removed because the key and value are placed inside
                        // single-quoted JavaScript literals. The doubled braces produce literal
                        // braces, so key "aspectRatio" with value "16:9" becomes
                        // applyPlayerSettingPatch({'aspectRatio':'16:9'}).
                        var kJs = (key ?? "").Replace("'", "");
                        var vJs = (val ?? "").Replace("'", "");
                        _webView.CoreWebView2?.ExecuteScriptAsync(
                            $"if(window.ZaldaRexPlayer&&window.ZaldaRexPlayer.applyPlayerSettingPatch)window.ZaldaRexPlayer.applyPlayerSettingPatch({{'{kJs}':'{vJs}'}});");
                    }
                    catch { }
                }));
            };

            _server.FullscreenRequested += (fs) =>
            {
                Dispatcher.BeginInvoke(new Action(() => SetFullscreenMode(fs)));
            };

            _server.ThemeChanged += (themeId) =>
            {
                Dispatcher.BeginInvoke(new Action(() => ApplyWindowTheme(themeId)));
            };

            _server.NativePlayerPlayRequested += req =>
            {
                Dispatcher.BeginInvoke(new Action(() => _nativeEngine.Play(req)));
            };

            _server.NativePlayerStopRequested += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Stops only the fullscreen playback and shows the web view. Unlike Escape,
                    // this path does not call StopAndNotify.
                    _nativeEngine.StopFullscreenOnly();
                    _webView.Visibility = Visibility.Visible;
                }));
            };

            _server.NativeMiniPreviewPlayRequested += (req, x, y, w, h) =>
            {
                Dispatcher.BeginInvoke(new Action(() => _nativeEngine.PlayMiniPreview(req, x, y, w, h)));
            };

            _server.NativeMiniPreviewBoundsRequested += (x, y, w, h, vis) =>
            {
                Dispatcher.BeginInvoke(new Action(() => _nativeEngine.UpdateMiniPreviewBounds(x, y, w, h, vis)));
            };

            _server.NativeMiniPreviewStopRequested += () =>
            {
                Dispatcher.BeginInvoke(new Action(() => _nativeEngine.StopMiniPreview()));
            };

            // PreviewKeyDown runs before the focused element sees the key. Escape first closes an
            // active native player. Only when no native player is active does Escape leave
            // fullscreen, and that branch leaves Handled false so the key still reaches the
            // focused element.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.F11)
                {
                    SetFullscreenMode(!_isFullscreen);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape && _nativeEngine.IsActive)
                {
                    _nativeEngine.StopAndNotify();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape && _isFullscreen)
                {
                    SetFullscreenMode(false);
                }
            };

            // DWM calls need a window handle, and the handle first exists at SourceInitialized, so
            // this is the earliest point where the caption and border colors can be set.
            SourceInitialized += (_, _) =>
            {
                Win32BlackSurfaceInterop.HardenWindowPureBlack(this);
                ApplyWindowTheme(_core.State?.settings?.accentTheme ?? "ARCTIC_ICE");
            };

            Loaded += OnLoadedAsync;
            // Each step has its own try so that a failure does not skip the rest. The core is
            // flushed with a limit of 2500 before the server and other objects are disposed.
            Closed += (_, _) =>
            {
                try { _core.FlushCloudBackupSync(2500); } catch { }
                try { _nativeEngine.Dispose(); } catch { }
                try { _webView.Dispose(); } catch { }
                try { _server.Dispose(); } catch { }
            };
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Updates the WPF brushes first. It then returns early when the handle does not exist yet;
        /// SourceInitialized covers that case later.
        /// </summary>
        public void ApplyWindowTheme(string themeId)
        {
            try
            {
                var tc = GetThemeColors(themeId);
                var brush = new SolidColorBrush(Color.FromRgb(tc.Vr, tc.Vg, tc.Vb));
                Background = brush;
                _root.Background = brush;
                try { _webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, tc.Vr, tc.Vg, tc.Vb); } catch { }
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                int useDark = 1;
                // Tries attribute 20, and if that call returns a nonzero HRESULT, retries the same
                // value with attribute 19.
                if (DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref useDark, sizeof(int));
                // DWM expects a COLORREF, with blue in the high byte and red in the low byte. For
                // example, r=1, g=2, b=3 packs to 0x030201.
                int colorRef = (tc.Vb << 16) | (tc.Vg << 8) | tc.Vr;
                int borderRef = (tc.Bb << 16) | (tc.Bg << 8) | tc.Br;
                DwmSetWindowAttribute(hwnd, 35, ref colorRef, sizeof(int));  // DWMWA_CAPTION_COLOR
                DwmSetWindowAttribute(hwnd, 34, ref borderRef, sizeof(int)); // DWMWA_BORDER_COLOR
                _nativeEngine.ApplyAccentTheme(themeId);
            }
            catch { }
        }

        /// <summary>
        /// Async void handler: its own try/catch is the only thing that reports start-up failures.
        /// Core initialization comes first because the theme and AppDataRoot are read after it.
        /// </summary>
        private async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                await _core.InitializeAsync();
                ApplyWindowTheme(_core.State?.settings?.accentTheme ?? "ARCTIC_ICE");
                string dataFolder = Path.Combine(_core.AppDataRoot, "WebView2Data");
                try
                {
                    // Removes the web view's HTTP cache folder before the browser environment is
                    // created. A failure here is ignored and start-up continues.
                    string cachePath = Path.Combine(dataFolder, "EBWebView", "Default", "Cache");
                    if (Directory.Exists(cachePath)) Directory.Delete(cachePath, true);
                }
                catch { }

                // Browser command-line switches given at environment creation: autoplay without a
                // user gesture, minimal disk and media cache sizes, GPU and decoder features
                // enabled, and some built-in UI and media-key handling disabled.
                string browserArgs = "--autoplay-policy=no-user-gesture-required " +
                              "--disk-cache-size=1 " +
                              "--media-cache-size=1 " +
                              "--enable-gpu-rasterization " +
                              "--enable-zero-copy " +
                              "--enable-features=PlatformHEVCDecoderSupport," +
                              "MediaFoundationClearPlayback,MediaFoundationD3D11VideoCapture,D3D11VideoDecoder " +
                              "--disable-features=msWebOOUI,msPdfOOUI,HardwareMediaKeyHandling";

                var options = new CoreWebView2EnvironmentOptions(browserArgs);
                var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder, options);
                await _webView.EnsureCoreWebView2Async(environment);

                // Turns off context menus, browser shortcut keys, the status bar and zoom, and
                // replaces the user agent with a fixed string.
                var coreSettings = _webView.CoreWebView2.Settings;
                coreSettings.AreDefaultContextMenusEnabled = false;
                coreSettings.AreBrowserAcceleratorKeysEnabled = false;
                coreSettings.IsStatusBarEnabled = false;
                coreSettings.IsZoomControlEnabled = false;
                coreSettings.UserAgent = "ZaldaRex";

                _webView.CoreWebView2.NewWindowRequested += (_, args) =>
                {
                    // Marking the request handled stops the web view from opening its own popup
                    // window.
                    args.Handled = true;
                    // Only web addresses go to the shell; a file or other scheme would start a
                    // local program.
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var newWindowUri) &&
                        (newWindowUri.Scheme == Uri.UriSchemeHttp || newWindowUri.Scheme == Uri.UriSchemeHttps))
                    {
                        try
                        {
                            // Shell execution opens the address in the system's default handler
                            // for that scheme.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = args.Uri,
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    }
                };

                _webView.CoreWebView2.ProcessFailed += (_, args) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Reloads the page only when a renderer process exited. Other failure
                            // kinds are left alone.
                            if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                                args.ProcessFailedKind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
                            {
                                _webView.CoreWebView2?.Reload();
                            }
                        }
                        catch { }
                    }));
                };

                // Navigation comes last, after the settings and handlers are in place, and loads
                // the page served by the local server.
                _webView.Source = new Uri($"{_server.BaseUrl}/");
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(
                    "Microsoft Edge WebView2 Runtime is required to render ZaldaRex GPU Studio.\n\n" +
                    "Open official Microsoft download page now?",
                    "ZaldaRex", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                        UseShellExecute = true
                    });
                }
                // Closing the main window ends the application, because Program sets
                // ShutdownMode.OnMainWindowClose.
                Close();
            }
            catch (Exception ex)
            {
                // Other start-up errors are only reported. The window stays open without a loaded
                // page.
                MessageBox.Show("Startup error: " + ex.Message, "ZaldaRex", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void SetFullscreenMode(bool fullscreen)
        {
            // Without this guard, entering fullscreen twice would store Maximized over the earlier
            // saved state.
            if (_isFullscreen == fullscreen) return;
            _isFullscreen = fullscreen;

            if (fullscreen)
            {
                _savedWindowState = WindowState;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // Passing through Normal makes the maximize apply again under the borderless
                // style. A window that was already maximized would otherwise keep its earlier
                // bounds.
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                // A saved Minimized state restores as Normal. Only Maximized is restored as is.
                WindowState = _savedWindowState == WindowState.Maximized
                    ? WindowState.Maximized
                    : WindowState.Normal;
                // Applies the caption and border colors again now that the title bar is back.
                ApplyWindowTheme(_core.State?.settings?.accentTheme ?? "ARCTIC_ICE");
            }
        }
    }
}
