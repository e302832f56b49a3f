/*
 * Runs the add-in's login, WeChat QR login, logout, session expiry, permission lookup, update
 * check and market pane against a MarketServer stub on a free loopback port. xUnit builds a new
 * instance for each test, so each test gets its own server and a HostSettings.json pointing at it,
 * and Dispose puts the saved text back. UI work runs on a fresh STA thread through Sta, whose
 * timer hands each modal form once to a per-test drive callback and closes the ones it declines.
 * Pump spins the message loop until a condition holds. Private fields and OnClick are reached by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NorveDex.Stubs.MarketServer;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    /// <summary>
    /// 登录、微信扫码、登出/会话失效、权限查询、更新检查、市场窗格：经 add-in 自身代码对着 stubs/MarketServer 跑。
    /// HostSettings.json 在测试期间指向该替身。
    /// </summary>
    public class MarketTests : IDisposable
    {
        /// <summary>
        /// The data folder under the test output directory, passed to every MarketServer instance,
        /// including the one the license test restarts.
        /// </summary>
        private static readonly string ServerData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        private readonly string _settingsPath = Path.Combine(AddInTestEnv.NorveDexDir, "HostSettings.json");
        private readonly string _oldSettings;
        private readonly int _port;
        private MarketServer _server;

        public MarketTests()
        {
            // Binding port 0 makes the OS pick a free port. The probe is stopped so MarketServer
            // can bind that port, and _port is kept so a restarted server answers on the same URL.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new MarketServer(_port, ServerData);
            _server.Start();
            _oldSettings = File.ReadAllText(_settingsPath);
            AddInTestEnv.UseDefaultTheme();
            // The whole file is replaced, so MarketplaceUrl is the only key present during the
            // test.
            File.WriteAllText(_settingsPath, "{\n  \"MarketplaceUrl\": \"" + _server.Url + "\"\n}");
        }

        public void Dispose()
        {
            File.WriteAllText(_settingsPath, _oldSettings);
            _server.Dispose();
        }

        [Fact]
        public void RibbonLogin_ShowsTheServersMessageForAWrongPassword_ThenSavesTheSession()
        {
            var addIn = new AddIn();
            var ribbon = new RibbonUI();
            string wrong = null, label = null;
            // Log lines build up across tests, so the background-sync wait compares against this
            // baseline rather than zero.
            int refused = HeartbeatRefusals();
            var dialogs = Run(addIn, () =>
            {
                ribbon.OnButtonAction(new RibbonControl("BtnLogin", "login"));
                ribbon.GetLoginLabel(null, ref label);
                // 后台同步：心跳被拒 → Degraded
                Pump(() => HeartbeatRefusals() > refused);
            }, f =>
            {
                // Any other modal form (the success dialog, for example) is declined, so Sta
                // records its text in dialogs and closes it.
                if (!(f is LoginForm)) return false;
                Fill(f, "demo", "wrong");
                // The status label is filled asynchronously after the server answers, so the text
                // is read only once it shows the failure prefix.
                Pump(() => Field<Label>(f, "_lblStatus").Text.StartsWith("登录失败"));
                wrong = Field<Label>(f, "_lblStatus").Text;
                Fill(f, "demo", "demo123");
                // Returning true marks the form as handled, so Sta does not close it and the
                // successful login closes it instead.
                return true;
            });

            Assert.Equal("登录失败：用户名或密码错误", wrong);
            Assert.Equal("已登录", label);
            Assert.Contains(dialogs, d => d.Contains("登录成功"));
            Assert.Equal("demo", TokenManager.LoadUsername());
            // The `?? ""` turns a missing token into a failed length assertion rather than a
            // NullReferenceException.
            Assert.Equal(64, (TokenManager.LoadToken() ?? "").Length);
        }

        [Fact]
        public void WechatLogin_TurnsConfirmedOnceTheQrUrlIsOpened()
        {
            string token = null, user = null;
            // The LoginForm is shown modelessly here, so Sta's timer, which looks only at modal
            // forms, never touches it.
            Sta(() =>
            {
                using (var form = new LoginForm(_server.Url))
                {
                    form.Show();
                    Click(Field<Control>(form, "_btnWechat"));
                    Pump(() => Field<PictureBox>(form, "_qrPictureBox").Image != null);
                    // Checks that the QR panel lies wholly inside the form's client area, so it is
                    // not clipped.
                    Assert.True(form.ClientRectangle.Contains(Field<Panel>(form, "_qrPanel").Bounds));
                    // Read from the form so the scan request below confirms exactly the session
                    // this form is polling.
                    string id = Field<string>(form, "_wechatSessionId");
                    Pump(() => Field<Label>(form, "_lblQrStatus").Text == "请使用微信扫描二维码");
                    // 打开二维码地址 = 手机扫码并确认
                    new WebClient().DownloadString(_server.Url + "/api/v1/user/wechat-scan/" + id);
                    // The form's own polling has to see the confirmed scan before it sets
                    // DialogResult, so the test waits here.
                    Pump(() => form.DialogResult == DialogResult.OK);
                    token = form.Token;
                    user = form.Username;
                }
            }, f => false);

            Assert.Equal(64, token.Length);
            Assert.Equal("demo", user);
        }

        [Fact]
        public void RibbonLicense_ShowsTheServersPermissions_AndAnExpiredSessionLogsOut()
        {
            var addIn = new AddIn();
            var ribbon = new RibbonUI();
            bool expiredShown = false;
            var dialogs = Run(addIn, () =>
            {
                addIn.SetTokenFromMarketplace(Login(), "demo");
                // First click while the session is valid; its dialog is dialogs[0], which must
                // list the plugin permissions.
                ribbon.OnButtonAction(new RibbonControl("BtnLicense", "license"));
                // 服务重启：旧会话失效，下一次请求得到 401
                _server.Dispose();
                // Same port, so the add-in's configured URL reaches the new server, which no
                // longer knows the old token.
                _server = new MarketServer(_port, ServerData);
                _server.Start();
                ribbon.OnButtonAction(new RibbonControl("BtnLicense", "license"));
                Pump(() => expiredShown);
            }, f =>
            {
                // The drive sees every modal form, so `|=` keeps the flag true once the expiry
                // text has appeared. Returning false closes each dialog, so the action's Pump can
                // finish.
                expiredShown |= AddInTestEnv.AllText(f).Contains("登录已失效");
                return false;
            });

            Assert.Contains("NorveDex.Report", dialogs[0]);
            Assert.False(addIn.IsLoggedIn);
            Assert.Null(TokenManager.LoadToken());
        }

        [Fact]
        public void RibbonLogout_AsksThenClearsTheSession()
        {
            var addIn = new AddIn();
            var ribbon = new RibbonUI();
            bool logoutVisible = true, okInside = false;
            var dialogs = Run(addIn, () =>
            {
                addIn.SetTokenFromMarketplace(Login(), "demo");
                ribbon.OnButtonAction(new RibbonControl("BtnLogout", "logout"));
                ribbon.GetLogoutVisible(null, ref logoutVisible);
            }, f =>
            {
                // Exact match, spaces included.
                var ok = Find(f, "确 认 登 出");
                if (ok == null) return false;
                // Maps the button's bounds to screen coordinates and back into the form's client
                // coordinates, so a nested button is checked against the form itself.
                okInside = f.ClientRectangle.Contains(f.RectangleToClient(ok.RectangleToScreen(ok.ClientRectangle)));
                Click(ok);
                // After clicking, the form is marked handled so Sta does not close the confirm
                // dialog a second time.
                return true;
            });

            Assert.True(okInside);
            Assert.False(addIn.IsLoggedIn);
            Assert.False(logoutVisible);
            Assert.Null(TokenManager.LoadToken());
            Assert.Contains(dialogs, d => d.Contains("已登出"));
        }

        [Fact]
        public void UpdateChecker_FindsTheInstalledPluginWithANewerCatalogueVersion()
        {
            // A unique folder under Root, so runs never share a plugins directory.
            string plugins = Path.Combine(AddInTestEnv.Root, "upd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(plugins, "sample"));
            // Installed version 0.9.0. The assertion expects the catalogue to offer 1.0.0 for the
            // same pluginId.
            File.WriteAllText(Path.Combine(plugins, "sample", "plugin.manifest.json"), "{\"pluginId\":\"sample\",\"version\":\"0.9.0\"}");
            var sink = new Sink();
            // The logger writes only to the in-memory Sink, so the update message can be asserted
            // as rendered text.
            using (var checker = new UpdateChecker(plugins, "NorveDex.Updater.exe", new Serilog.LoggerConfiguration().WriteTo.Sink(sink).CreateLogger()))
                checker.CheckForUpdatesAsync(_server.Url, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Contains(sink.Lines, l => l.Contains("有新版本") && l.Contains("0.9.0") && l.Contains("1.0.0"));
        }

        [Fact]
        public void MarketPane_PageLoginMessageLogsTheHostIn_AndLogoutTellsThePage()
        {
            var addIn = new AddIn();
            var ribbon = new RibbonUI();
            string scripts = null;
            Run(addIn, () =>
            {
                // 宿主窗口里的任务窗格区域（ExcelDna 替身）
                var host = new Form();
                host.Show();
                // Gives the task pane a host window. It is reset to null and the form disposed at
                // the end, so later tests do not reuse it.
                ExcelDna.Integration.StandIn.HostBridge.TaskPaneContainer = host;
                ribbon.OnButtonAction(new RibbonControl("BtnMarket", "market"));
                // The active pane control comes from CTPManager, and its private _webView holds
                // the page, message and script text boxes.
                var view = Field<Control>(CTPManager.Instance.GetActiveControl(), "_webView");
                Pump(() => Field<TextBox>(view, "_page").Text.Contains("插件市场"));
                // 页面登录后发给宿主的消息
                Field<TextBox>(view, "_message").Text = "{\"type\":\"login\",\"token\":\"" + Login() + "\",\"username\":\"demo\"}";
                Click(Field<Button>(view, "_post"));
                Assert.True(addIn.IsLoggedIn);
                addIn.Logout(true);
                // Read after Logout, so it captures the script the host sent to the page on
                // logout.
                scripts = Field<TextBox>(view, "_scripts").Text;
                ribbon.DeleteCTP();
                ExcelDna.Integration.StandIn.HostBridge.TaskPaneContainer = null;
                host.Dispose();
            }, f => false);

            Assert.Null(TokenManager.LoadToken());
            Assert.Contains("localStorage.removeItem('token')", scripts);
        }

        [Fact]
        public void MarketPane_OpensASitePathOnTheMarketServer()
        {
            string address = null, page = null;
            Sta(() =>
            {
                using (var host = new Form())
                {
                    // CTPControls is hosted directly in a plain form, without the add-in or
                    // CTPManager.
                    var pane = new CTPControls { Dock = DockStyle.Fill };
                    host.Controls.Add(pane);
                    host.Show();
                    var view = Field<Control>(pane, "_webView");
                    Pump(() => Field<TextBox>(view, "_page").Text.Contains("插件市场"));
                    pane.NavigateTo("/api/v1/marketplace/plugins");
                    // Waits until the page has left the loading placeholder.
                    Pump(() => Field<TextBox>(view, "_page").Text != "加载中…");
                    address = Field<TextBox>(view, "_address").Text;
                    page = Field<TextBox>(view, "_page").Text;
                }
            }, f => false);

            // NavigateTo prefixes the server URL and appends `?from=host` to the relative path.
            Assert.Equal(_server.Url + "/api/v1/marketplace/plugins?from=host", address);
            Assert.Contains("示例插件", page);
        }

        // ---- helpers ----

        private string Login()
        {
            // Posts the fixed demo credentials and pulls the token out of the JSON reply with a
            // regex rather than a parser.
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                return Regex.Match(wc.UploadString(_server.Url + "/api/v1/user/login", "{\"username\":\"demo\",\"password\":\"demo123\"}"),
                    "\"token\":\"([^\"]*)\"").Groups[1].Value;
        }

        private static int HeartbeatRefusals()
        {
            // Counts log lines where the heartbeat failure, HTTP 403 and Degraded appear in that
            // order. `.` does not cross newlines, so all three must be on one line.
            return Regex.Matches(AddInTestEnv.ReadLogs(), "授权心跳失败.*HTTP 403.*Degraded").Count;
        }

        /// <summary>AutoOpen → action → AutoClose on an STA thread; see <see cref="Sta"/>.</summary>
        private static List<string> Run(AddIn addIn, Action action, Func<Form, bool> drive)
        {
            // AutoClose sits in a finally block, so the add-in shuts down even when the action
            // throws, and Sta then reports that exception.
            return Sta(() =>
            {
                addIn.AutoOpen();
                try { action(); }
                finally { addIn.AutoClose(); }
            }, drive);
        }

        /// <summary>
        /// Runs the action on an STA thread. Each modal form that opens goes once to drive; when
        /// drive does not take it, its text is kept and it is closed.
        /// </summary>
        private static List<string> Sta(Action action, Func<Form, bool> drive)
        {
            // Written only on the STA thread and read only after Join, so it needs no lock.
            var seen = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                // Mono's WindowsFormsSynchronizationContext posts through one static control made on the
                // first thread that used it; it is made anew here so awaits and posts reach this thread.
                // The previous control is put back afterwards.
                var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
                // When the runtime has no such field, `?.` skips both the swap and the restore.
                object before = field?.GetValue(null);
                var home = new Control();
                home.CreateControl();
                field?.SetValue(null, home);
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Each form goes to drive only once, even though it stays open across later ticks.
                var handled = new HashSet<Form>();
                // A WinForms timer ticks only while this thread pumps messages, as in Pump's
                // DoEvents or a modal dialog loop, so drive runs on the UI thread between steps.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    // only the topmost modal form: an outer one closes after the dialog above it
                    var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                    if (f == null || !handled.Add(f)) return;
                    seen.Add(AddInTestEnv.AllText(f));
                    // A declined form is closed, which ends its ShowDialog and lets the action
                    // continue.
                    if (!drive(f)) f.Close();
                };
                timer.Start();
                // The exception is caught on the STA thread and rethrown after Join, so xUnit
                // reports it as a test failure.
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally { timer.Dispose(); field?.SetValue(null, before); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // 90 seconds covers several 30-second Pump waits within one action.
            Assert.True(thread.Join(TimeSpan.FromSeconds(90)), "UI action did not finish");
            if (error != null) throw new Exception("UI action failed", error);
            return seen;
        }

        private static void Fill(Form f, string user, string password)
        {
            Field<TextBox>(f, "_txtUsername").Text = user;
            Field<TextBox>(f, "_txtPassword").Text = password;
            Click(Field<Control>(f, "_btnLogin"));
        }

        /// <summary>
        /// CallerLineNumber puts the calling test's line into the timeout message. DoEvents lets
        /// timer ticks and posted continuations run between checks.
        /// </summary>
        private static void Pump(Func<bool> done, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out at line " + line);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static T Field<T>(object target, string name)
        {
            // A wrong field name makes GetField return null, so the call fails with a
            // NullReferenceException.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static Control Find(Control c, string text)
        {
            // Forms are skipped so a dialog's caption never matches. The search is depth-first,
            // and the first match wins.
            if (c.Text == text && !(c is Form)) return c;
            return c.Controls.Cast<Control>().Select(x => Find(x, text)).FirstOrDefault(x => x != null);
        }

        private static void Click(Control c)
        {
            // Invokes the protected OnClick virtually, so a Button's override runs and Click is
            // raised without a real mouse event.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        private sealed class Sink : ILogEventSink
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Locked because Emit can run on whatever thread the async update check logs from.
            /// </summary>
            public void Emit(LogEvent e) { lock (Lines) Lines.Add(e.RenderMessage()); }
        }
    }
}
