using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SolneVo
{
    public static class Program
    {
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
                ev.SetObserved();
            };

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string webAssetsPath = Path.Combine(baseDir, "WebAssets");
            if (!Directory.Exists(webAssetsPath))
                webAssetsPath = Path.GetFullPath(Path.Combine(baseDir, "..", "WebAssets"));

            var core = new CloudAndIptvManager();
            var server = new LocalApiAndProxyServer(core, webAssetsPath);

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += (_, ev) =>
            {
                LogUnhandled("Dispatcher", ev.Exception);
                ev.Handled = true;
            };
            var window = new HostWindow(core, server);
            app.Run(window);
        }
    }
}
