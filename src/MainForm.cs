/*
 * Hosts one web site in a WinForms window through WebView2. The constructor shows a cover label,
 * and OnLoadAsync checks for the runtime, builds a browser environment with its own profile
 * folder, wires the event handlers and opens the login address. Navigation handlers keep the view
 * on the site host and send other web links to the default browser; a failed load shows a built-in
 * offline page. After each successful load, stored credentials may be handed to the page. The page
 * posts save, clear and fullscreen messages back as JSON text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Albevel
{
    public class MainForm : Form
    {
        /// <summary>
        /// Used for the first navigation and as the target of the offline page's retry button.
        /// </summary>
        private const string LOGIN_URL = "https://albevel.example/";
        /// <summary>
        /// IsSite matches this exactly or as a parent domain, while the credential fill only checks
        /// that it appears somewhere in the URL.
        /// </summary>
        private const string SITE_HOST = "albevel.example";
        /// <summary>
        /// The leading space separates the tag from the existing user agent when the two are
        /// joined.
        /// </summary>
        private const string APP_UA_TAG = " VelveLix/1.0";

        /// <summary>
        /// Stays null until OnLoadAsync creates it, so key handling has to check it first.
        /// </summary>
        private WebView2 _web;
        private Label _mask;
        /// <summary>
        /// Set by the first NavigationCompleted, whether or not it succeeded, so the cover is
        /// swapped out exactly once.
        /// </summary>
        private bool _ready = false;
        /// <summary>
        /// Set in the constructor and shared by LoadCred, SaveCred and ClearCred.
        /// </summary>
        private string _credFile;

        public MainForm()
        {
            Text = "归巢 · 房产管理系统";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1000, 680);
            Size = new Size(1440, 900);
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(31, 111, 235);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Lets the form's KeyDown handler see keys before the focused child control does.
            KeyPreview = true;
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelveLix");
            // A failure here is ignored, and later writes to the credential file then fail
            // silently inside SaveCred.
            try { Directory.CreateDirectory(dataDir); } catch { }
            _credFile = Path.Combine(dataDir, "cred.dat");

            // Fills the form in the form's own blue until the browser view is revealed, so the
            // window never shows an empty frame.
            _mask = new Label();
            _mask.Dock = DockStyle.Fill;
            _mask.TextAlign = ContentAlignment.MiddleCenter;
            _mask.ForeColor = Color.White;
            _mask.Font = new Font("Microsoft YaHei UI", 13F);
            _mask.Text = "归巢 正在启动...";
            _mask.BackColor = Color.FromArgb(31, 111, 235);
            Controls.Add(_mask);

            // The browser setup is async and runs on Load, so the window and its cover appear
            // before any browser exists.
            Load += OnLoadAsync;
            KeyDown += OnKeyDown;
        }

        // ---------------- Credential storage (DPAPI) ----------------
        private string[] LoadCred()
        {
            // Returns user and password, or null when the file is missing, cannot be decrypted for
            // this Windows user, has no newline, starts with one, or has an empty part. The text
            // is split at the first newline, so a password may contain newlines and a user name
            // may not: "ann\nx\ny" gives "ann" and "x\ny".
            try
            {
                if (!File.Exists(_credFile)) return null;
                byte[] enc = File.ReadAllBytes(_credFile);
                byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                string s = Encoding.UTF8.GetString(plain);
                int idx = s.IndexOf('\n');
                if (idx <= 0) return null;
                string u = s.Substring(0, idx);
                string p = s.Substring(idx + 1);
                if (u.Length == 0 || p.Length == 0) return null;
                return new string[] { u, p };
            }
            catch { return null; }
        }

        /// <summary>
        /// Encrypts with DPAPI scoped to the current Windows user and overwrites any earlier file.
        /// Errors are dropped, so the page gets no signal that saving failed.
        /// </summary>
        private void SaveCred(string user, string pass)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(user + "\n" + pass);
                byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_credFile, enc);
            }
            catch { }
        }

        /// <summary>
        /// Deleting the file is the only way stored credentials are forgotten. A later load then
        /// finds nothing to fill.
        /// </summary>
        private void ClearCred()
        {
            try { if (File.Exists(_credFile)) File.Delete(_credFile); }
            catch { }
        }

        private static string JsStr(string s)
        {
            if (s == null) return "''";
            StringBuilder b = new StringBuilder("'");
            foreach (char c in s)
            {
                if (c == '\\') b.Append("\\\\");
                else if (c == '\'') b.Append("\\'");
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') b.Append("\\r");
                else if (c == '<') b.Append("\\u003c");
                else if (c == '>') b.Append("\\u003e");
                else b.Append(c);
            }
            b.Append("'");
            return b.ToString();
        }

        // ---------------- Startup ----------------
        private async void OnLoadAsync(object sender, EventArgs e)
        {
            // An exception is treated the same as a missing version string: both mean the runtime
            // is absent.
            string ver = null;
            try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch { }
            if (string.IsNullOrEmpty(ver))
            {
                DialogResult r = MessageBox.Show(
                    "这台电脑缺少「Microsoft Edge WebView2 运行时」，归巢需要它才能显示页面。\n\n" +
                    "点【确定】打开官方下载页，装好后再打开归巢即可。",
                    "归巢 · 需要安装运行库", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (r == DialogResult.OK)
                {
                    // Opens the runtime download page in the default browser through the shell.
                    try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); }
                    catch { }
                }
                // Closing here ends the app, since this form is the one Main runs.
                Close();
                return;
            }

            // The profile sits beside the credential file, so cookies and cache persist between
            // runs.
            string uData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelveLix", "WebView2");
            try { Directory.CreateDirectory(uData); } catch { }

            CoreWebView2Environment env = null;
            try
            {
                // Setting ALBEVEL_DEBUG_PORT opens a remote debugging port even though DevTools
                // are turned off below.
                string port = Environment.GetEnvironmentVariable("ALBEVEL_DEBUG_PORT");
                if (!string.IsNullOrEmpty(port))
                {
                    CoreWebView2EnvironmentOptions opt = new CoreWebView2EnvironmentOptions(
                        "--remote-debugging-port=" + port);
                    env = await CoreWebView2Environment.CreateAsync(null, uData, opt);
                }
                else
                {
                    env = await CoreWebView2Environment.CreateAsync(null, uData, null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("初始化浏览器内核失败：" + ex.Message, "归巢",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Added hidden above the cover label, and shown only when the first navigation
            // completes.
            _web = new WebView2();
            _web.Dock = DockStyle.Fill;
            _web.Visible = false;
            Controls.Add(_web);
            _web.BringToFront();

            // CoreWebView2 stays null until this completes, which OnKeyDown relies on.
            try { await _web.EnsureCoreWebView2Async(env); }
            catch (Exception ex)
            {
                MessageBox.Show("启动页面失败：" + ex.Message, "归巢",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            CoreWebView2 core = _web.CoreWebView2;

            try
            {
                string ua = core.Settings.UserAgent;
                // The tag is added only if it is not already present, so it never doubles. A null
                // agent yields the tag alone.
                if (ua == null || ua.IndexOf("VelveLix", StringComparison.Ordinal) < 0)
                    core.Settings.UserAgent = ua + APP_UA_TAG;
            }
            catch { }
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsZoomControlEnabled = true;
            // Browser password saving is off because credentials go through the DPAPI file
            // instead.
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;

            // Expects a JSON text message with a type field. "save" stores only when both u and p
            // are non-empty, and "clear" deletes the file. For "fullscreen", mode "exit" leaves
            // full screen only if it is on, and any other mode toggles. Unknown types are ignored.
            core.WebMessageReceived += (s, args) =>
            {
                try
                {
                    string json = args.TryGetWebMessageAsString();
                    if (string.IsNullOrEmpty(json)) return;
                    string t = ExtractJsonValue(json, "type");
                    if (t == "save")
                    {
                        string u = ExtractJsonValue(json, "u");
                        string p = ExtractJsonValue(json, "p");
                        if (!string.IsNullOrEmpty(u) && !string.IsNullOrEmpty(p)) SaveCred(u, p);
                    }
                    else if (t == "clear")
                    {
                        ClearCred();
                    }
                    else if (t == "fullscreen")
                    {
                        string mode = ExtractJsonValue(json, "mode");
                        if (mode == "exit")
                        {
                            if (FormBorderStyle == FormBorderStyle.None) ToggleFullScreen();
                        }
                        else
                        {
                            ToggleFullScreen();
                        }
                    }
                }
                catch { }
            };

            core.DocumentTitleChanged += (s, args) =>
            {
                try
                {
                    // A title that already contains the app name is kept, other titles get the
                    // name appended, and an empty title restores the default caption.
                    string t = core.DocumentTitle;
                    Text = string.IsNullOrEmpty(t) ? "归巢 · 房产管理系统"
                        : (t.IndexOf("归巢", StringComparison.Ordinal) >= 0 ? t : (t + " - 归巢"));
                }
                catch { }
            };

            // No popup window is ever opened. Site links load in this view, other http or https
            // links go to the default browser, and other schemes or bad URIs are dropped.
            core.NewWindowRequested += (s, args) =>
            {
                args.Handled = true;
                try
                {
                    Uri u = new Uri(args.Uri);
                    if (IsSite(u)) core.Navigate(args.Uri);
                    else if (IsWebLink(u)) Process.Start(args.Uri);
                }
                catch { }
            };

            core.NavigationStarting += (s, args) =>
            {
                try
                {
                    Uri u = new Uri(args.Uri);
                    if (!IsSite(u) && u.Scheme != "data")
                    {
                        // Every navigation off the site host, but the offline page that ShowOffline
                        // hands in as a data URI, is cancelled here, so the embedded view only ever
                        // shows the site or the offline page.
                        args.Cancel = true;
                        if (IsWebLink(u)) Process.Start(args.Uri);
                    }
                }
                catch { }
            };

            // Offers WebView2's chosen file name, or a fallback when none exists, in a modal save
            // dialog. Choosing a path redirects the download there, and cancelling the dialog
            // cancels the download.
            core.DownloadStarting += (s, args) =>
            {
                try
                {
                    string name = null;
                    try { name = Path.GetFileName(args.ResultFilePath); } catch { }
                    if (string.IsNullOrEmpty(name)) name = "归巢下载文件";
                    using (SaveFileDialog dlg = new SaveFileDialog())
                    {
                        dlg.FileName = name;
                        dlg.Filter = "所有文件|*.*";
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                            args.ResultFilePath = dlg.FileName;
                        else
                            args.Cancel = true;
                    }
                }
                catch { }
            };

            core.NavigationCompleted += async (s, args) =>
            {
                // The view is revealed even after a failure, because the offline page is then
                // shown in it.
                if (!_ready)
                {
                    _ready = true;
                    _web.Visible = true;
                    _mask.Visible = false;
                }
                if (!args.IsSuccess)
                {
                    // A navigation cancelled above, or overtaken by a newer one, leaves the page
                    // that is shown as it is.
                    if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) ShowOffline();
                    return;
                }
                try
                {
                    // Injects a capture-phase key listener so F11 and Escape work while the page
                    // has focus. The window flag stops a second listener on the same document, and
                    // each new document starts without it, so the script runs again after every
                    // load.
                    await core.ExecuteScriptAsync(
                        "(function(){" +
                        "if(window.__zfFsBound)return;window.__zfFsBound=1;" +
                        "document.addEventListener('keydown',function(e){" +
                        "try{if(e.key==='F11'){e.preventDefault();window.chrome.webview.postMessage(JSON.stringify({type:'fullscreen',mode:'toggle'}));}" +
                        "else if(e.key==='Escape'){window.chrome.webview.postMessage(JSON.stringify({type:'fullscreen',mode:'exit'}));}}catch(x){}},true);" +
                        "})();");
                }
                catch { }
                try
                {
                    string curUrl = "";
                    try { curUrl = core.Source; } catch { }
                    // Fill only happens on a URL ending in a slash that contains the host. The
                    // site root qualifies, while a path such as "/list" is skipped.
                    if (curUrl != null && curUrl.EndsWith("/", StringComparison.Ordinal)
                        && curUrl.IndexOf(SITE_HOST, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string[] c = LoadCred();
                        if (c != null)
                        {
                            // Leaves the credentials in window.__zfCred and calls the page's fill
                            // function if it defines one. Otherwise the object just waits for the
                            // page to read it.
                            string script = "window.__zfCred={u:" + JsStr(c[0]) + ",p:" + JsStr(c[1]) + "};" +
                                "if(window.__zfFillCred)window.__zfFillCred();";
                            await core.ExecuteScriptAsync(script);
                        }
                    }
                }
                catch { }
            };

            // Handlers are attached before this first navigation, so they see its events.
            core.Navigate(LOGIN_URL);
        }

        // ---------------- Minimal JSON string extractor ----------------
        private static string ExtractJsonValue(string json, string key)
        {
            try
            {
                string marker = "\"" + key + "\"";
                int i = json.IndexOf(marker, StringComparison.Ordinal);
                if (i < 0) return null;
                i = json.IndexOf(':', i + marker.Length);
                if (i < 0) return null;
                i++;
                while (i < json.Length && char.IsWhiteSpace(json[i]))
                    i++;
                if (i >= json.Length) return null;
                if (json[i] != '"') return null;
                i++;
                StringBuilder sb = new StringBuilder();
                while (i < json.Length)
                {
                    char c = json[i];
                    if (c == '\\')
                    {
                        if (i + 1 >= json.Length) break;
                        char n = json[i+1];
                        if (n == 'n') sb.Append('\n');
                        else if (n == 'r') sb.Append('\r');
                        else if (n == 't') sb.Append('\t');
                        else if (n == 'u' && i + 5 < json.Length)
                        {
                            int code;
                            if (int.TryParse(json.Substring(i+2,4), NumberStyles.HexNumber, null, out code))
                                sb.Append((char)code);
                            i += 4;
                        }
                        else sb.Append(n);
                        i += 2;
                    }
                    else if (c == '"') { break; }
                    else { sb.Append(c); i++; }
                }
                return sb.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Accepts the host itself or any subdomain. The leading dot stops a host that merely ends
        /// in the same letters from matching.
        /// </summary>
        private static bool IsSite(Uri u)
        {
            return u.Host.Equals(SITE_HOST, StringComparison.OrdinalIgnoreCase)
                || u.Host.EndsWith("." + SITE_HOST, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only http and https qualify for the default browser, so other schemes are never handed
        /// to the shell.
        /// </summary>
        private static bool IsWebLink(Uri u)
        {
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
        }

        // ---------------- Offline fallback ----------------
        private void ShowOffline()
        {
            // Builds a self-contained page in the app's colours. Its retry button returns to the
            // login address, which runs the whole navigation flow again, including credential
            // fill.
            try
            {
                string html = "<html><head><meta charset='utf-8'><style>" +
                    "body{margin:0;font-family:'Microsoft YaHei UI',sans-serif;background:#1F6FEB;color:#fff;" +
                    "display:flex;align-items:center;justify-content:center;height:100vh}" +
                    ".b{text-align:center;max-width:460px;padding:0 24px}" +
                    "h2{font-size:24px;margin-bottom:14px}" +
                    "p{opacity:.9;line-height:1.9;font-size:14px}" +
                    "button{margin-top:22px;padding:12px 34px;border:0;border-radius:10px;background:#fff;" +
                    "color:#1F6FEB;font-size:15px;font-weight:700;cursor:pointer}" +
                    "</style></head><body><div class='b'>" +
                    "<h2>打不开系统</h2>" +
                    "<p>可能是网络断了，或者服务器正在重启。<br>检查一下网络，然后点下面重试。</p>" +
                    "<button onclick='location.href=\"" + LOGIN_URL + "\"'>重 试</button>" +
                    "</div></body></html>";
                // A failure here, for example before the core exists, leaves the current page as
                // it is.
                _web.CoreWebView2.NavigateToString(html);
            }
            catch { }
        }

        // ---------------- Fullscreen / keys ----------------
        private void ToggleFullScreen()
        {
            // Border is changed before maximizing so the maximized window covers the taskbar;
            // leaving full screen keeps the window maximized with borders. The window is restored
            // first, as maximizing a window that is already maximized leaves its bounds as they are.
            WindowState = FormWindowState.Normal;
            if (FormBorderStyle != FormBorderStyle.None)
            {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Maximized;
            }
        }

        /// <summary>
        /// Does nothing until the browser core exists. F5 or Ctrl+R reloads, F11 toggles full
        /// screen, Escape only leaves it, and Ctrl+0 resets zoom to 100%. Each match marks the key
        /// handled.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (_web == null || _web.CoreWebView2 == null) return;
            if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
            {
                _web.CoreWebView2.Reload();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F11)
            {
                ToggleFullScreen();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Escape && FormBorderStyle == FormBorderStyle.None)
            {
                ToggleFullScreen();
                e.Handled = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.D0)
            {
                _web.ZoomFactor = 1.0;
                e.Handled = true;
            }
        }
    }
}
