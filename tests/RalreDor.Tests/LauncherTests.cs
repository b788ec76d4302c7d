/*
 * xUnit tests that drive LauncherBootstrap and LauncherForm and check what they write to a
 * temporary log file and show on screen. Each browser test sets the game URL in the environment,
 * builds and shows a form, then pumps Windows messages until an expected entry appears in the log.
 * Protected handlers such as OnKeyDown, OnFormClosing and HandleLoadError are called through
 * reflection to simulate keys, closing and load errors without real input. Modal question boxes
 * are answered from a timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using Xunit;

namespace RalreDor.Tests
{
    public sealed class LauncherTests : IDisposable
    {
        private const BindingFlags Protected = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty log file,
        /// which Dispose deletes.
        /// </summary>
        private readonly string logPath = Path.GetTempFileName();

        public void Dispose() => File.Delete(logPath);

        [Fact]
        public void StartMakesTheCacheFolderOnce()
        {
            LauncherBootstrap.Initialize(logPath);
            // The second call names a different log, and the final assertion expects that file
            // never to appear, so only the first call may do any setup.
            LauncherBootstrap.Initialize(logPath + ".again");
            Assert.Contains("cache=", File.ReadAllText(logPath));
            Assert.True(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalreDor", "cache")));
            Assert.False(File.Exists(logPath + ".again"));
        }

        [Fact]
        public void PageEventsAreLogged()
        {
            string url = UnusedPortUrl();
            var server = new HttpListener { Prefixes = { url } };
            server.Start();
            // Only one request is answered, since BeginGetContext is not called again; that is
            // enough for the form's single page load.
            server.BeginGetContext(result =>
            {
                HttpListenerResponse response = server.EndGetContext(result).Response;
                byte[] page = Encoding.ASCII.GetBytes("<title>Jogo</title>");
                response.OutputStream.Write(page, 0, page.Length);
                response.Close();
            }, null);
            // Waiting for isLoading=False means the page has loaded and its address and title have
            // already been logged.
            using (Open(url, "isLoading=False"))
            {
                string log = File.ReadAllText(logPath);
                Assert.Contains("browser-initialized=True", log);
                Assert.Contains("address=" + url, log);
                Assert.Contains("title=Jogo", log);
            }

            server.Close();
        }

        [Fact]
        public void RefusedPageShowsTheEscapedErrorPage()
        {
            // No one listens on this port, so the load is refused, and the query holds markup
            // characters, quotes and an entity that the error page has to escape.
            string url = UnusedPortUrl() + "?a=<b>&amp;\"c\"";
            using (LauncherForm form = Open(url, "title="))
            {
                Assert.Contains("load-error=ConnectionRefused " + url, File.ReadAllText(logPath));
                // A second, Aborted error is sent after the refused one; the page must still show
                // -102, the ConnectionRefused code, so an aborted load is expected not to replace
                // the error page.
                typeof(LauncherForm).GetMethod("HandleLoadError", Protected).Invoke(form, new object[] { null, new LoadErrorEventArgs { Frame = new Frame { IsMain = true }, ErrorCode = CefErrorCode.Aborted } });
                string shown = form.Controls[0].Controls[0].Text;
                Assert.Contains("Falha ao abrir a pagina", shown);
                Assert.Contains("URL: " + url, shown);
                Assert.Contains("(-102)", shown);
                Press(form, Keys.F12);
                // Expected escapes, traced: < becomes &lt;, > becomes &gt;, the & of &amp; becomes
                // &amp;amp;, and each " becomes &quot;.
                Assert.Contains("?a=&lt;b&gt;&amp;amp;&quot;c&quot;</p>", DevTools().Controls[0].Text);
            }
        }

        [Fact]
        public void DevToolsOpenOnF12AndCtrlShiftI()
        {
            using (LauncherForm form = Open(UnusedPortUrl(), "title="))
            {
                Press(form, Keys.Control | Keys.I);
                Assert.Null(DevTools());
                Press(form, Keys.F12);
                Assert.NotNull(DevTools());
                DevTools().Close();
                Press(form, Keys.Control | Keys.Shift | Keys.I);
                Assert.NotNull(DevTools());
            }
        }

        [Fact]
        public void OnlyTheUsersCloseAsks()
        {
            using (LauncherForm form = Open(UnusedPortUrl(), "title="))
            {
                // Closing by application exit must neither ask nor cancel; a user close asks, and
                // answering No keeps the form open.
                Assert.Equal("asked=False cancel=False", Close(form, CloseReason.ApplicationExitCall, DialogResult.No));
                Assert.Equal("asked=True cancel=True", Close(form, CloseReason.UserClosing, DialogResult.No));
                Assert.Equal("asked=True cancel=False", Close(form, CloseReason.UserClosing, DialogResult.Yes));
            }
        }

        private LauncherForm Open(string url, string logged)
        {
            // Set before the form is built, which is expected to read the address from here.
            Environment.SetEnvironmentVariable("RALREDOR_GAME_URL", url);
            var form = new LauncherForm(logPath);
            form.Show();
            // Gives up after 500 rounds of 20 ms, about 10 seconds, and returns the form anyway,
            // so the test's own assertions report the failure.
            for (int i = 0; i < 500 && !File.ReadAllText(logPath).Contains(logged); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }

            return form;
        }

        private static string UnusedPortUrl()
        {
            // Port 0 lets the system choose a free port; stopping the listener at once leaves
            // nothing there, so a connection to it is normally refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        private static Form DevTools() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "DevTools");

        /// <summary>
        /// Calling the protected OnKeyDown directly delivers the key without the form needing
        /// focus.
        /// </summary>
        private static void Press(Form form, Keys keys) => typeof(Control).GetMethod("OnKeyDown", Protected).Invoke(form, new object[] { new KeyEventArgs(keys) });

        private static string Close(Form form, CloseReason reason, DialogResult answer)
        {
            bool asked = false;
            var args = new FormClosingEventArgs(reason, false);
            // ShowDialog runs its own message loop, so this timer can still tick while a question
            // box is open; setting its DialogResult closes it with the chosen answer.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form question in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                    {
                        asked = true;
                        question.DialogResult = answer;
                    }
                };
                // Calling OnFormClosing directly runs the form's closing logic without closing the
                // form, so args.Cancel can be read afterwards.
                typeof(Form).GetMethod("OnFormClosing", Protected).Invoke(form, new object[] { args });
            }

            return "asked=" + asked + " cancel=" + args.Cancel;
        }
    }
}
