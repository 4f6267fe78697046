/*
 * Entry point: registers crash logging for unhandled exceptions, locates the web assets folder,
 * and creates the core and the local server. It then runs the WPF window. If the window cannot
 * load, it keeps only the core and the server running and prints the server's address.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SolneVo
{
    public static class Program
    {
        /// <summary>
        /// Appends a timestamped entry to crash.log under local application data. Null exceptions
        /// are skipped, and the function's own failures are swallowed so that a handler never
        /// throws.
        /// </summary>
        private static void LogUnhandled(string source, Exception ex)
        {
            if (ex == null) return;
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldaRex");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "crash.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {ex}\r\n\r\n");
            }
            catch { }
        }

        [STAThread]
        public static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, ev) => LogUnhandled("AppDomain", ev.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, ev) =>
            {
                LogUnhandled("TaskScheduler", ev.Exception);
                // Marks the exception observed so it is not escalated after logging.
                ev.SetObserved();
            };

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string webAssetsPath = Path.Combine(baseDir, "WebAssets");
            // Falls back to a WebAssets folder one level above the base directory.
            if (!Directory.Exists(webAssetsPath))
                webAssetsPath = Path.GetFullPath(Path.Combine(baseDir, "..", "WebAssets"));

            var core = new CloudAndIptvManager();
            var server = new LocalApiAndProxyServer(core, webAssetsPath);

            try
            {
                RunWindow(core, server);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException || ex is NotSupportedException || ex is DllNotFoundException)
            {
                // No WPF here (e.g. under Mono): the core and the local server keep running and the
                // web UI is used from a browser; the window's start-up work runs here instead.
                LogUnhandled("Window", ex);
                Task.Run(core.InitializeAsync);
                Console.WriteLine(server.BaseUrl + "/");
                // Blocks Main indefinitely, since returning from it would end the process.
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Not inlined so that the WPF types are resolved only when this method is compiled on its
        /// call. A load failure then surfaces inside Main's try, where the filtered catch can
        /// handle it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunWindow(CloudAndIptvManager core, LocalApiAndProxyServer server)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += (_, ev) =>
            {
                LogUnhandled("Dispatcher", ev.Exception);
                // Marked handled so the app keeps running after the error is logged.
                ev.Handled = true;
            };
            var window = new HostWindow(core, server);
            app.Run(window);
        }
    }
}
