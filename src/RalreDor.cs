/*
 * Starts a desktop window that hosts an embedded Chromium browser pointed at a game URL, and
 * writes startup and browsing events to a text log. Main builds the log path under local app data
 * and wires the global exception handlers. It then calls LauncherBootstrap.Initialize before it
 * constructs LauncherForm, because the browser control inside the form needs the runtime set up
 * first. LauncherForm appends each browser event to the same log file it receives from Main, and
 * replaces the page with an error page when the main frame fails to load.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace RalreDor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logDir = Path.Combine(root, "RalreDor");
            // CreateDirectory does nothing if the folder already exists. It runs before the try
            // because every Log call, including the one in catch, appends to a file inside this
            // folder.
            Directory.CreateDirectory(logDir);
            string logPath = Path.Combine(logDir, "launcher-startup.log");

            try
            {
                Log(logPath, "startup");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Handles exceptions raised on the UI thread, so the message loop keeps running
                // after one; the error is logged and shown, and the window stays open.
                Application.ThreadException += (sender, args) =>
                {
                    Log(logPath, "thread-exception: " + args.Exception);
                    MessageBox.Show(args.Exception.ToString(), LauncherBootstrap.LauncherTitle + " Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                // Covers exceptions from other threads, which the handler above does not see; this
                // one only logs and shows no dialog.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    Log(logPath, "unhandled-exception: " + args.ExceptionObject);
                };

                // Must come before the form is built, since the ChromiumWebBrowser created in
                // LauncherForm's constructor needs the initialized runtime.
                LauncherBootstrap.Initialize(logPath);
                Log(logPath, "cef-initialized");
                Application.Run(new LauncherForm(logPath));
            }
            catch (Exception ex)
            {
                // Catches failures in setup and anything that escapes Application.Run; the title
                // constant needs no initialization, so the dialog can still be shown.
                Log(logPath, "fatal: " + ex);
                MessageBox.Show(ex.ToString(), LauncherBootstrap.LauncherTitle + " Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void Log(string path, string message)
        {
            // Each call opens the file, appends one line prefixed with a "yyyy-MM-dd HH:mm:ss"
            // timestamp and closes it, so lines already written stay on disk if the process ends
            // right after.
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }

    internal static class LauncherBootstrap
    {
        public const string LauncherTitle = "DDTank Launcher";
        public const string GameUrl = "http://203.0.113.10/";
        public const string FlashVersion = "32.0.0.433";
        /// <summary>
        /// Makes repeat calls return early. It is set only after Cef.Initialize returns, so if that
        /// call throws the flag stays false.
        /// </summary>
        private static bool initialized;

        public static void Initialize(string logPath)
        {
            if (initialized)
            {
                return;
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The cache sits under roaming app data, apart from the log folder Main uses; session
            // cookies and preferences persist here between runs.
            string cacheRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RalreDor",
                "cache");
            Directory.CreateDirectory(cacheRoot);
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " cache=" + cacheRoot + Environment.NewLine);

            CefSettings settings = new CefSettings
            {
                CachePath = cacheRoot,
                Locale = "pt-BR",
                UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/75.0.3770.100 Safari/537.36 RalreDor/1.0",
                PersistSessionCookies = true,
                PersistUserPreferences = true,
                LogSeverity = LogSeverity.Info,
                LogFile = Path.Combine(cacheRoot, "cef.log")
            };

            // These switches go to the browser process. They turn on plugin support and point it
            // at the DLL in the plugins folder beside the executable, reporting FlashVersion as
            // its version.
            SetArg(settings, "enable-system-flash", "1");
            SetArg(settings, "enable-npapi", "1");
            SetArg(settings, "plugin-policy", "allow");
            SetArg(settings, "ppapi-flash-path", Path.Combine(baseDir, "plugins", "pepflashplayer.dll"));
            SetArg(settings, "ppapi-flash-version", FlashVersion);
            // Resolved from the executable's base directory, so the subprocess file must ship
            // alongside it.
            settings.BrowserSubprocessPath = Path.Combine(baseDir, "CefSharp.BrowserSubprocess.exe");

            Cef.EnableHighDPISupport();
            // The false argument skips CefSharp's dependency check, and no browser process handler
            // is supplied.
            Cef.Initialize(settings, false, (IBrowserProcessHandler)null);
            initialized = true;
        }

        private static void SetArg(CefSettings settings, string key, string value)
        {
            // Indexer assignment replaces any earlier value, so a second SetArg with the same key
            // wins.
            settings.CefCommandLineArgs[key] = value;
        }
    }

    internal sealed class LauncherForm : Form
    {
        private readonly ChromiumWebBrowser browser;
        private readonly string logPath;

        public LauncherForm(string logPath)
        {
            this.logPath = logPath;
            Text = LauncherBootstrap.LauncherTitle;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new System.Drawing.Size(1000, 600);
            // Lets the form's KeyDown handler receive key events before the child control does.
            KeyPreview = true;

            // A set environment variable overrides the built-in URL. Only an unset variable
            // returns null and falls back to GameUrl; an empty value is passed through as-is.
            browser = new ChromiumWebBrowser(Environment.GetEnvironmentVariable("RALREDOR_GAME_URL") ?? LauncherBootstrap.GameUrl)
            {
                Dock = DockStyle.Fill
            };
            browser.IsBrowserInitializedChanged += HandleBrowserInitializedChanged;
            browser.LoadError += HandleLoadError;
            browser.LoadingStateChanged += HandleLoadingStateChanged;
            browser.AddressChanged += HandleAddressChanged;
            browser.TitleChanged += HandleTitleChanged;
            Controls.Add(browser);

            FormClosing += HandleClosing;
            KeyDown += HandleKeyDown;
        }

        protected override void Dispose(bool disposing)
        {
            // The browser is disposed only on an explicit Dispose, not on the finalizer path.
            if (disposing && browser != null)
            {
                browser.Dispose();
            }

            base.Dispose(disposing);
        }

        private void HandleClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close started by the user gets a confirmation; closes for other reasons, such
            // as Windows shutting down, go ahead without a prompt.
            if (e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }

            DialogResult result = MessageBox.Show(
                "Tem certeza que deseja fechar?",
                "Fechar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Any answer other than Yes cancels the close and keeps the form open.
            if (result != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        private void HandleBrowserInitializedChanged(object sender, EventArgs e)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " browser-initialized=" + browser.IsBrowserInitialized + Environment.NewLine);
        }

        private void HandleLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " loading isLoading=" + e.IsLoading + " canBack=" + e.CanGoBack + " canForward=" + e.CanGoForward + Environment.NewLine);
        }

        private void HandleAddressChanged(object sender, AddressChangedEventArgs e)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " address=" + e.Address + Environment.NewLine);
        }

        private void HandleTitleChanged(object sender, TitleChangedEventArgs e)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " title=" + e.Title + Environment.NewLine);
        }

        private void HandleLoadError(object sender, LoadErrorEventArgs e)
        {
            // Errors in subframes and aborted navigations are ignored; only a failure of the main
            // frame replaces the page.
            if (e.Frame.IsMain && e.ErrorCode != CefErrorCode.Aborted)
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " load-error=" + e.ErrorCode + " " + e.FailedUrl + " " + e.ErrorText + Environment.NewLine);
                // The error page is loaded under the failed URL, so the address bar still shows
                // what was requested. The URL and text are escaped first, and the error code
                // appears as its numeric value.
                browser.LoadHtml(
                    "<html><body style=\"font-family:Segoe UI;padding:24px;background:#ffffff;color:#111\"><h2>Falha ao abrir a pagina</h2><p><b>URL:</b> " + EscapeHtml(e.FailedUrl) + "</p><p><b>Erro:</b> " + EscapeHtml(e.ErrorText) + " (" + (int)e.ErrorCode + ")</p></body></html>",
                    e.FailedUrl);
            }
        }

        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F12 || (e.Control && e.Shift && e.KeyCode == Keys.I))
            {
                browser.ShowDevTools();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Null becomes an empty string. The &amp; is replaced first so the entities added by later
        /// replacements are not escaped twice; for example "&lt;a&amp;b&gt;" becomes
        /// "&amp;lt;a&amp;amp;b&amp;gt;".
        /// </summary>
        private static string EscapeHtml(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
    }
}
