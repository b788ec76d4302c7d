// Stand-in for CefSharp and the Chromium browser it embeds, which are not to be had on this machine:
// only the members the launcher calls. It loads pages over HTTP and shows their text instead of rendering them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp
{
    public enum LogSeverity { Info }

    public enum CefErrorCode { Aborted = -3, TimedOut = -7, Failed = -2, ConnectionRefused = -102, NameNotResolved = -105 }

    public interface IBrowserProcessHandler { }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public string Locale { get; set; }
        public string UserAgent { get; set; }
        public bool PersistSessionCookies { get; set; }
        public bool PersistUserPreferences { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        internal static CefSettings Settings = new CefSettings { Locale = "en-US" };

        // Nothing to set up for high DPI here.
        public static void EnableHighDPISupport() { }

        /// <summary>
        /// The stub only keeps the settings and always returns true; in CefSharp this call starts
        /// the Chromium runtime and can report failure.
        /// </summary>
        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            Settings = settings;
            return true;
        }
    }

    public sealed class Frame
    {
        public bool IsMain { get; internal set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; internal set; }
        public bool CanGoBack { get; internal set; }
        public bool CanGoForward { get; internal set; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; internal set; }
    }

    public class TitleChangedEventArgs : EventArgs
    {
        public string Title { get; internal set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public Frame Frame { get; internal set; }
        public CefErrorCode ErrorCode { get; internal set; }
        public string ErrorText { get; internal set; }
        public string FailedUrl { get; internal set; }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        private readonly string address;
        private readonly RichTextBox view = NewView();
        private string shownAddress, html = string.Empty;
        private Form devTools;

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
            Controls.Add(view);
        }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        public bool IsBrowserInitialized { get; private set; }

        public void LoadHtml(string html, string url)
        {
            Loading(true);
            Display(url, html);
        }

        /// <summary>
        /// The stub opens a plain window titled DevTools that shows the address and raw HTML of the
        /// last page, whereas CefSharp opens Chromium's developer tools.
        /// </summary>
        public void ShowDevTools()
        {
            if (devTools == null || devTools.IsDisposed)
            {
                devTools = new Form { Text = "DevTools", Width = 800, Height = 600 };
                devTools.Controls.Add(NewView());
            }

            devTools.Controls[0].Text = shownAddress + "\n\n" + html;
            devTools.Show();
            devTools.Activate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (IsBrowserInitialized)
            {
                return;
            }

            IsBrowserInitialized = true;
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
            Loading(true);
            ThreadPool.QueueUserWorkItem(state => Load(address));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                devTools?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void Load(string url)
        {
            Action done;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = Cef.Settings.UserAgent;
                request.Headers[HttpRequestHeader.AcceptLanguage] = Cef.Settings.Locale;

                using (WebResponse response = Respond(request))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string page = reader.ReadToEnd(), at = response.ResponseUri.AbsoluteUri;
                    done = () => Display(at, page);
                }
            }
            catch (Exception ex)
            {
                var error = new LoadErrorEventArgs { Frame = new Frame { IsMain = true }, ErrorCode = Code((ex as WebException)?.Status), ErrorText = ex.Message, FailedUrl = url };
                done = () =>
                {
                    Loading(false);
                    LoadError?.Invoke(this, error);
                };
            }

            try
            {
                BeginInvoke(done);
            }
            catch (InvalidOperationException)
            {
                // The window closed while the page was loading.
            }
        }

        private static WebResponse Respond(WebRequest request)
        {
            try
            {
                return request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return ex.Response; // an HTTP error status is still a page
            }
        }

        /// <summary>
        /// Only three WebException statuses get their own code; every other failure becomes Failed,
        /// whereas Chromium reports a specific network error for each cause.
        /// </summary>
        private static CefErrorCode Code(WebExceptionStatus? status) =>
            status == WebExceptionStatus.ConnectFailure ? CefErrorCode.ConnectionRefused
            : status == WebExceptionStatus.NameResolutionFailure ? CefErrorCode.NameNotResolved
            : status == WebExceptionStatus.Timeout ? CefErrorCode.TimedOut : CefErrorCode.Failed;

        private void Display(string url, string page)
        {
            shownAddress = url;
            html = page;
            string text = Regex.Replace(page, @"(?is)<(head|script|style)\b.*?</\1>", string.Empty);
            text = Regex.Replace(Regex.Replace(text, @"\s+", " "), @"(?i)<(br|/?(p|div|h\d|li|tr))\b[^>]*>", "\r\n");
            view.Text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty)).Trim();
            AddressChanged?.Invoke(this, new AddressChangedEventArgs { Address = url });
            Match title = Regex.Match(page, @"(?is)<title[^>]*>(.*?)</title>");
            TitleChanged?.Invoke(this, new TitleChangedEventArgs { Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : url });
            Loading(false);
        }

        /// <summary>
        /// Only IsLoading is set here, so CanGoBack and CanGoForward stay false, unlike CefSharp,
        /// which reports the browser's history.
        /// </summary>
        private void Loading(bool isLoading) => LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = isLoading });

        private static RichTextBox NewView()
        {
            return new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill };
        }
    }
}
