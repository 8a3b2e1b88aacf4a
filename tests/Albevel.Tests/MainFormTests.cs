/*
 * Runs the program end to end from its assembly entry point on its own STA thread, then reads and
 * drives the main form from the test thread by passing every read and action through Invoke.
 * Requests to the site's two https origins are rerouted by registered WebRequest prefixes to a
 * loopback HttpListener. A background loop on that listener records each path and user agent and
 * answers with the current page text. A static gate lets a test hold the first answer back. Each
 * test's Dispose reopens the gate, restores the site port, closes the form and waits for the
 * program thread to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Albevel.Tests
{
    /// <summary>
    /// Starts the program through its entry point, as a user does, with https://albevel.example/ (and
    /// www.) mapped to a local HttpListener. The tests of one class run one at a time, which the
    /// shared server and environment variables need.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// The trailing slash matters: tests compare Core.Source with this exact string after
        /// navigating to the root, and build other paths by appending to it.
        /// </summary>
        private const string Site = "https://albevel.example/";
        /// <summary>
        /// Shared by every test and started once in the static constructor, so each test sees
        /// requests left by earlier ones and counts from a baseline rather than from zero.
        /// </summary>
        private static readonly HttpListener Server = new HttpListener();
        private static readonly int ServerPort = FreePort();
        /// <summary>
        /// Entries are "path useragent" in arrival order. The Serve thread appends while tests
        /// read, so every access takes the lock.
        /// </summary>
        private static readonly List<string> Requests = new List<string>();
        // Held shut, the server keeps the first page back so the start can be seen.
        private static readonly ManualResetEvent Gate = new ManualResetEvent(true);
        /// <summary>
        /// LocalSite reads this on every request. A test sets it to an unused port to make
        /// connections fail, and Dispose puts it back.
        /// </summary>
        private static int _sitePort = ServerPort;
        /// <summary>
        /// Read by the Serve thread only after the gate opens, so a test may replace it before a
        /// navigation and the new text is what gets served.
        /// </summary>
        private static string _page;

        private Thread _ui;
        private MainForm _form;

        /// <summary>
        /// Runs before any program start, so the program already sees the data folder variable and
        /// the rerouted origins on its first request.
        /// </summary>
        static MainFormTests()
        {
            // Saved logins go to a folder of the tests' own, not the user's.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "albevel-tests"));
            // Only the loopback address is served; the https origins reach it through LocalSite,
            // never directly.
            Server.Prefixes.Add("http://127.0.0.1:" + ServerPort + "/");
            Server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // Once registered, WebRequest.Create for any URL beginning with these prefixes goes
            // through LocalSite instead of the network.
            WebRequest.RegisterPrefix(Site, new LocalSite());
            WebRequest.RegisterPrefix("https://www.albevel.example/", new LocalSite());
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from this login page.
        /// </summary>
        public MainFormTests()
        {
            _page = "<html><head><title>Login</title></head><body>Sign in</body></html>";
        }

        /// <summary>
        /// Null until the form has added its WebView2 control, which is why tests wait on Web !=
        /// null before using it.
        /// </summary>
        private WebView2 Web
        {
            get { return _form.Controls.OfType<WebView2>().FirstOrDefault(); }
        }

        /// <summary>
        /// Single throws unless the form holds exactly one Label, which makes a test fail.
        /// </summary>
        private Label Mask
        {
            get { return _form.Controls.OfType<Label>().Single(); }
        }

        private CoreWebView2 Core
        {
            get { return Web.CoreWebView2; }
        }

        /// <summary>
        /// The request is recorded before the gate is waited on, so a held request already counts
        /// and a test can see that it arrived. For /report.txt, the attachment header and the body
        /// "DATA" replace the page, so a browser treats it as a download.
        /// </summary>
        private static void Serve()
        {
            while (true)
            {
                HttpListenerContext context = Server.GetContext();
                lock (Requests) Requests.Add(context.Request.Url.AbsolutePath + " " + context.Request.UserAgent);
                Gate.WaitOne();
                byte[] body = Encoding.UTF8.GetBytes(_page);
                if (context.Request.Url.AbsolutePath == "/report.txt")
                {
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=\"report.txt\"");
                    body = Encoding.UTF8.GetBytes("DATA");
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Keeps only the path and query, so both the bare and the www origin reach the same
        /// listener on whatever port _sitePort holds at that moment.
        /// </summary>
        private class LocalSite : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create("http://127.0.0.1:" + _sitePort + uri.PathAndQuery);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused port. The probe is stopped again, so the
            // port is free but nothing listens on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private Thread RunMain()
        {
            // Invoked with null for both target and arguments, as a static Main with no parameters
            // expects. The thread ends only when the entry point returns.
            Thread main = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
            // Windows Forms UI threads are expected to be single-threaded apartments.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            return main;
        }

        private void Start()
        {
            _ui = RunMain();
            // Waits for the handle as well, because Invoke on a form without a handle throws. A
            // MainForm left disposed by an earlier run is passed over.
            Until(() => (_form = OpenForms().OfType<MainForm>().FirstOrDefault(f => !f.IsDisposed)) != null
                && _form.IsHandleCreated);
        }

        // Started, with the first navigation completed.
        private void StartSite()
        {
            Start();
            // Relies on the view being shown only after the first navigation has completed, as the
            // first test checks.
            Until(() => On(() => Web != null && Web.Visible));
        }

        private void Stop()
        {
            // The guard lets a test call Stop itself, after which Dispose only joins. The assert
            // fails if the entry point has not returned within ten seconds of the close.
            if (_form != null && !_form.IsDisposed) Do(_form.Close);
            Assert.True(_ui.Join(10000));
        }

        public void Dispose()
        {
            // Opened first so that a held Serve thread answers. The next test therefore starts
            // with the gate open.
            Gate.Set();
            _sitePort = ServerPort;
            Stop();
        }

        private T On<T>(Func<T> read)
        {
            // Invoke runs the delegate on the UI thread and blocks until it returns. The result
            // comes back as object and is cast back to T.
            return (T)_form.Invoke(read);
        }

        private void Do(Action act)
        {
            _form.Invoke(act);
        }

        // What the page's window.chrome.webview.postMessage(json) does.
        private void Post(string json)
        {
            Do(() => Core.PagePostMessage(json));
        }

        // A key pressed in the window reaches the form's KeyDown first (KeyPreview); raising it there
        // needs no focus, which a display without a window manager does not give.
        private void Key(Keys key)
        {
            // OnKeyDown is protected, so it is reached by reflection. Calling it on the form
            // raises the form's own KeyDown handlers.
            MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            Do(() => onKeyDown.Invoke(_form, new object[] { new KeyEventArgs(key) }));
        }

        // Answers the message box that is up with OK, and gives its text.
        private static string AnswerMessageBox()
        {
            Form box = null;
            Until(() => (box = OpenForms().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm")) != null);
            // The box's type is not public, so its text is read from a private field by name.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Setting DialogResult closes the modal box. The box's own Invoke is used because no
            // MainForm may exist, as when a second start is refused.
            box.Invoke((Action)(() => box.DialogResult = DialogResult.OK));
            return text;
        }

        // Answers the save dialog as a user does: the path typed as the file name and Save, or
        // Cancel when there is none.
        private void AnswerSaveDialog(string path)
        {
            Form dialog = null;
            Until(() => (dialog = OpenForms().FirstOrDefault(f => f.Visible && f.Text == "Save As")) != null);
            Do(() =>
            {
                // Single throws unless the name box already holds report.txt, so this also checks
                // that the suggested name comes from the Content-Disposition header.
                ComboBox name = dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "report.txt");
                if (path != null) name.Text = path;
                dialog.Controls.OfType<Button>().Single(b => b.Text == (path == null ? "Cancel" : "Save")).PerformClick();
            });
        }

        // The UI thread changes Application.OpenForms while the test's thread reads it; a read that
        // meets a change is tried again.
        private static List<Form> OpenForms()
        {
            while (true)
            {
                try
                {
                    // Enumerating while the collection changes throws InvalidOperationException;
                    // the loop retries until it gets a complete snapshot.
                    return Application.OpenForms.Cast<Form>().ToList();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private static void Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before any sleep, so one that already holds returns at
            // once. Otherwise it is polled every 50 ms and the test fails with "timed out" after
            // ten seconds.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(50);
            }
        }

        private static int RequestCount
        {
            get { lock (Requests) return Requests.Count; }
        }

        [Fact]
        public void StartShowsTheMaskUntilTheFirstPageThenTheView()
        {
            // Holds the first response back, so the mask can be observed while the view exists but
            // is still hidden.
            Gate.Reset();
            Start();
            Until(() => On(() => Web != null));
            Assert.True(On(() => Mask.Visible && !Web.Visible));
            Assert.Equal("归巢 正在启动...", On(() => Mask.Text));
            Gate.Set();
            Until(() => On(() => Web.Visible && !Mask.Visible));
            Assert.Equal("Sign in", On(() => Web.Text));
        }

        [Fact]
        public void SiteLoadSendsTheAppTagOnceInTheUserAgent()
        {
            StartSite();
            string request;
            // The last request is the root load made by the first navigation. The tag must end the
            // user agent and appear exactly once.
            lock (Requests) request = Requests.Last();
            Assert.StartsWith("/ ", request);
            Assert.EndsWith(" VelveLix/1.0", request);
            Assert.Equal(request.IndexOf("VelveLix"), request.LastIndexOf("VelveLix"));
        }

        [Fact]
        public void RefusedConnectionShowsTheOfflinePage()
        {
            // Nothing listens on a freshly probed port, so the site's connection is refused.
            // about:blank as the source shows that the offline page is loaded as content, not from
            // the site's URL.
            _sitePort = FreePort();
            StartSite();
            Assert.Contains("打不开系统", On(() => Web.Text));
            Assert.Contains("重 试", On(() => Web.Text));
            Assert.Equal("about:blank", On(() => Core.Source));
        }

        [Fact]
        public void SecondStartOnlyTellsThatTheProgramRuns()
        {
            // Holding the named mutex plays the part of a running instance; the program must then
            // show the box and return without leaving a live form. The mutex is released on the
            // same thread that owns it.
            using (Mutex held = new Mutex(true, "VelveLix_SingleInstance_v1"))
            {
                _ui = RunMain();
                Assert.Contains("归巢已经在运行了", AnswerMessageBox());
                Assert.True(_ui.Join(10000));
                held.ReleaseMutex();
            }
            Assert.DoesNotContain(OpenForms().OfType<MainForm>(), f => !f.IsDisposed);
        }

        [Fact]
        public void MissingRuntimeWarnsAndCloses()
        {
            // Points the runtime lookup at a folder that holds no runtime. The finally clears the
            // variable so later tests start normally.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), "no-runtime"));
            try
            {
                Start();
                Assert.Contains("WebView2 运行时", AnswerMessageBox());
                Assert.True(_ui.Join(10000));
                Assert.Null(Web);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            }
        }

        [Fact]
        public void TitleGetsTheAppNameOnlyWhenItLacksIt()
        {
            StartSite();
            // A title without the app name gets it appended, while one already holding it is used
            // unchanged.
            Assert.Equal("Login - 归巢", On(() => _form.Text));
            _page = "<title>归巢 首页</title>";
            Do(() => Core.Navigate(Site + "home"));
            Until(() => On(() => _form.Text) == "归巢 首页");
        }

        [Fact]
        public void SaveAndClearMessagesKeepTheLoginEncrypted()
        {
            StartSite();
            string credFile = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "VelveLix", "cred.dat");
            // A clear with no file, and saves with an empty user or an empty password, must not
            // create the file.
            Post("{\"type\":\"clear\"}");
            Post("{\"type\":\"save\",\"u\":\"\",\"p\":\"pass\"}");
            Post("{\"type\":\"save\",\"u\":\"user\",\"p\":\"\"}");
            Assert.False(File.Exists(credFile));
            Post("{\"type\":\"save\",\"u\":\"user\",\"p\":\"pass\"}");
            // The file is DPAPI data for the current user with no extra entropy, and it decrypts
            // to the user and password joined by a newline.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(credFile), null, DataProtectionScope.CurrentUser);
            Assert.Equal("user\npass", Encoding.UTF8.GetString(plain));
            Post("{\"type\":\"clear\"}");
            Assert.False(File.Exists(credFile));
        }

        [Fact]
        public void SavedLoginIsGivenToTheSiteRootOnly()
        {
            StartSite();
            Post("{\"type\":\"save\",\"u\":\"o'neil\",\"p\":\"a\\\\b<c\"}");
            // Cleared so that only injections made by the next two navigations count. Exactly one
            // is expected, from the root and not from /list.
            Do(() => Core.ExecutedScripts.Clear());
            Do(() => Core.Navigate(Site + "list"));
            Until(() => On(() => Core.Source) == Site + "list");
            Do(() => Core.Navigate(Site));
            Until(() => On(() => Core.Source) == Site);
            Assert.Equal(new[] { "window.__zfCred={u:'o\\'neil',p:'a\\\\b\\u003cc'};if(window.__zfFillCred)window.__zfFillCred();" },
                On(() => Core.ExecutedScripts.Where(s => s.Contains("__zfCred")).ToArray()));
        }

        [Fact]
        public void FullScreenKeysAndMessages()
        {
            StartSite();
            // F11 toggles full screen, while Escape and the "exit" message only leave it; both are
            // no-ops when already windowed.
            Func<FormBorderStyle> border = () => On(() => _form.FormBorderStyle);
            Key(Keys.F11);
            Assert.Equal(FormBorderStyle.None, border());
            Key(Keys.F11);
            Assert.Equal(FormBorderStyle.Sizable, border());
            Post("{\"type\":\"fullscreen\",\"mode\":\"toggle\"}");
            Assert.Equal(FormBorderStyle.None, border());
            Key(Keys.Escape);
            Assert.Equal(FormBorderStyle.Sizable, border());
            Key(Keys.Escape);
            Post("{\"type\":\"fullscreen\",\"mode\":\"exit\"}");
            Assert.Equal(FormBorderStyle.Sizable, border());
            Post("{\"type\":\"fullscreen\",\"mode\":\"toggle\"}");
            Post("{\"type\":\"fullscreen\",\"mode\":\"exit\"}");
            Assert.Equal(FormBorderStyle.Sizable, border());
        }

        [Fact]
        public void ReloadKeysLoadThePageAgain()
        {
            StartSite();
            int before = RequestCount;
            Key(Keys.F5);
            Until(() => RequestCount == before + 1);
            Key(Keys.Control | Keys.R);
            Until(() => RequestCount == before + 2);
        }

        [Fact]
        public void CtrlZeroResetsTheZoom()
        {
            StartSite();
            Do(() => Web.ZoomFactor = 1.5);
            Key(Keys.Control | Keys.D0);
            Assert.Equal(1.0, On(() => Web.ZoomFactor));
        }

        [Fact]
        public void NewWindowLinksStayInTheViewOnlyOnTheSite()
        {
            StartSite();
            List<bool> handled = new List<bool>();
            // Added after the form's handler, so it sees the Handled value the form has already
            // set for each of the four requests.
            Do(() => Core.NewWindowRequested += (s, e) => handled.Add(e.Handled));
            Do(() => Core.PageOpenWindow(Site + "a"));
            Until(() => On(() => Core.Source) == Site + "a");
            Do(() => Core.PageOpenWindow("https://www.albevel.example/b"));
            Until(() => On(() => Core.Source) == "https://www.albevel.example/b");
            int before = RequestCount;
            Do(() => Core.PageOpenWindow("https://elsewhere.example/c"));
            Do(() => Core.PageOpenWindow("mailto:someone@elsewhere.example"));
            // The pause gives an off-site or mailto open time to act. An unchanged source, page
            // and request count then show that neither was loaded in the view.
            Thread.Sleep(300);
            Assert.Equal("https://www.albevel.example/b", On(() => Core.Source));
            Assert.Equal("Sign in", On(() => Web.Text));
            Assert.Equal(before, RequestCount);
            Assert.Equal(new[] { true, true, true, true }, handled);
        }

        [Fact]
        public void OffSiteNavigationIsCancelled()
        {
            StartSite();
            bool cancelled = false;
            // Checked right after Navigate returns, so the event has already run within that call.
            Do(() => Core.NavigationStarting += (s, e) => cancelled = e.Cancel);
            Do(() => Core.Navigate("https://elsewhere.example/"));
            Assert.True(cancelled);
            Thread.Sleep(300);
            Assert.Equal(Site, On(() => Core.Source));
            Assert.Equal("Sign in", On(() => Web.Text));
        }

        [Fact]
        public void DownloadsGoWhereTheSaveDialogSays()
        {
            StartSite();
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            Do(() => Core.Navigate(Site + "report.txt"));
            AnswerSaveDialog(target);
            Until(() => File.Exists(target));
            Assert.Equal("DATA", File.ReadAllText(target));
            // The default Downloads copy is deleted first, so its absence after Cancel shows that
            // the download was not saved there instead.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "report.txt");
            File.Delete(fallback);
            Do(() => Core.Navigate(Site + "report.txt"));
            AnswerSaveDialog(null);
            Thread.Sleep(300);
            Assert.False(File.Exists(fallback));
            Assert.Equal("Sign in", On(() => Web.Text));
        }

        [Fact]
        public void DebugPortListensOnlyWhenAskedFor()
        {
            int port = FreePort();
            StartSite();
            // Without the variable nothing listens on the probed port, so the connect is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            Stop();
            Environment.SetEnvironmentVariable("ALBEVEL_DEBUG_PORT", port.ToString());
            try
            {
                StartSite();
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALBEVEL_DEBUG_PORT", null);
            }
            // With the variable set the program listens on that port, and the connect succeeds.
            new TcpClient("127.0.0.1", port).Close();
        }
    }
}
