using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
        private const string Site = "https://albevel.example/";
        private static readonly HttpListener Server = new HttpListener();
        private static readonly int ServerPort = FreePort();
        private static readonly List<string> Requests = new List<string>();
        // Held shut, the server keeps the first page back so the start can be seen.
        private static readonly ManualResetEvent Gate = new ManualResetEvent(true);
        private static int _sitePort = ServerPort;
        private static string _page;

        private Thread _ui;
        private MainForm _form;

        static MainFormTests()
        {
            // Saved logins go to a folder of the tests' own, not the user's.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "albevel-tests"));
            Server.Prefixes.Add("http://127.0.0.1:" + ServerPort + "/");
            Server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            WebRequest.RegisterPrefix(Site, new LocalSite());
            WebRequest.RegisterPrefix("https://www.albevel.example/", new LocalSite());
        }

        public MainFormTests()
        {
            _page = "<html><head><title>Login</title></head><body>Sign in</body></html>";
        }

        private WebView2 Web
        {
            get { return _form.Controls.OfType<WebView2>().FirstOrDefault(); }
        }

        private Label Mask
        {
            get { return _form.Controls.OfType<Label>().Single(); }
        }

        private CoreWebView2 Core
        {
            get { return Web.CoreWebView2; }
        }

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

        private class LocalSite : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create("http://127.0.0.1:" + _sitePort + uri.PathAndQuery);
            }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private Thread RunMain()
        {
            Thread main = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            return main;
        }

        private void Start()
        {
            _ui = RunMain();
            Until(() => (_form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !f.IsDisposed)) != null
                && _form.IsHandleCreated);
        }

        // Started, with the first navigation completed.
        private void StartSite()
        {
            Start();
            Until(() => On(() => Web != null && Web.Visible));
        }

        private void Stop()
        {
            if (_form != null && !_form.IsDisposed) Do(_form.Close);
            Assert.True(_ui.Join(10000));
        }

        public void Dispose()
        {
            Gate.Set();
            _sitePort = ServerPort;
            Stop();
        }

        private T On<T>(Func<T> read)
        {
            return (T)_form.Invoke(read);
        }

        private void Do(Action act)
        {
            _form.Invoke(act);
        }

        private void Key(Keys key)
        {
            MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            Do(() => onKeyDown.Invoke(_form, new object[] { new KeyEventArgs(key) }));
        }

        private static void Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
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
            lock (Requests) request = Requests.Last();
            Assert.StartsWith("/ ", request);
            Assert.EndsWith(" VelveLix/1.0", request);
            Assert.Equal(request.IndexOf("VelveLix"), request.LastIndexOf("VelveLix"));
        }

        [Fact]
        public void RefusedConnectionShowsTheOfflinePage()
        {
            _sitePort = FreePort();
            StartSite();
            Assert.Contains("打不开系统", On(() => Web.Text));
            Assert.Contains("重 试", On(() => Web.Text));
            Assert.Equal("about:blank", On(() => Core.Source));
        }
    }
}
