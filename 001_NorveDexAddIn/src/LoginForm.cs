/*
 * Runs a borderless dialog that either signs a user in to a server or, in logged-in mode, offers a
 * logout through the add-in. There are two ways to sign in. A username and password can be posted
 * in one request. Alternatively, the form fetches a WeChat session and QR code, then polls the
 * session status on a two-second WinForms timer until the server reports confirmed or expired. The
 * caller reads the outcome from DialogResult together with Token, Username and LoggedOut. The
 * polling state lives in _wechatSessionId, _pollTimer and _wechatCts, and the close button,
 * Escape, confirmation, expiry and Dispose all tear it down through StopWechatPolling.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Serilog;
using Timer = System.Windows.Forms.Timer;

namespace NorveDex.AddIn
{
    internal class LoginForm : Form
    {
        /// <summary>
        /// Base address for every request path. The parameterless constructor leaves it null.
        /// </summary>
        private readonly string _serverUrl;
        private Timer _pollTimer;
        /// <summary>
        /// Set only after a QR fetch returns a non-empty sessionId, and appended to the status URL
        /// on each poll.
        /// </summary>
        private string _wechatSessionId;
        /// <summary>
        /// Created fresh by each StartWechatPolling call, and cancelled, disposed and nulled by
        /// StopWechatPolling.
        /// </summary>
        private CancellationTokenSource _wechatCts;

        /// <summary>
        /// Filled by password or WeChat login. It is reset to null on cancel, and an empty server
        /// token is stored as null.
        /// </summary>
        public string Token { get; private set; }
        public string Username { get; private set; }
        /// <summary>
        /// True only after AddIn.Logout returned without throwing, so callers can tell a logout
        /// from a plain OK.
        /// </summary>
        public bool LoggedOut { get; private set; }

        /// <summary>
        /// Client height without the QR area. Showing the QR code grows the form to 392 + 244 = 636
        /// pixels, and the panel starts at y 359, so it ends at 603.
        /// </summary>
        private const int BaseHeight = 392;
        private const int QrAreaHeight = 244;

        /// <summary>
        /// Returns before theming when the design-time guard is set, so this constructor does
        /// nothing more than lay out controls and leaves _serverUrl null.
        /// </summary>
        public LoginForm()
        {
            InitializeComponent();
            if (DesignHostGuard.IsDesignTime) return;
            Ui.Framework.Ui.Theme.GlobalTheme.ApplyTo(this, false);
        }

        private readonly bool _loggedInMode;

        /// <summary>
        /// A null serverUrl falls back to the default address. The handlers are wired after
        /// InitializeComponent because they reference its controls.
        /// </summary>
        public LoginForm(string serverUrl = "https://quanovel.example", bool loggedInMode = false, string username = "")
        {
            _serverUrl = serverUrl ?? "https://quanovel.example";
            _loggedInMode = loggedInMode;

            InitializeComponent();
            Ui.Framework.Ui.Theme.GlobalTheme.ApplyTo(this, false);

            _header.CloseClicked += (s, e) =>
            {
                StopWechatPolling();
                Token = null;
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // KeyPreview is set in InitializeComponent, so this handler sees Escape and Enter even
            // while a text box has focus.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    StopWechatPolling();
                    Token = null;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
                else if (!_loggedInMode && e.KeyCode == Keys.Enter && _btnLogin.Enabled)
                {
                    // Enter goes through the button's state, so it sends nothing while a login
                    // request runs or WeChat polling holds the button disabled.
                    BtnLogin_Click(this, EventArgs.Empty);
                }
            };

            // The form has no border, so the rounded clip region is rebuilt whenever the size
            // changes.
            Shown += (s, e) => UiTheme.ApplyRoundedRegion(this, 14);
            Resize += (s, e) => UiTheme.ApplyRoundedRegion(this, 14);

            if (loggedInMode)
            {
                ConfigureLoggedInMode(username ?? string.Empty);
            }
        }

        /// <summary>
        /// Reuses the same controls as the login view: it retitles the header, hides every input,
        /// button and the QR panel, and shows only the account label and logout button. An empty
        /// username shows a generic logged-in label.
        /// </summary>
        private void ConfigureLoggedInMode(string username)
        {
            _header.Title = "我的账号";
            _header.Subtitle = "云帆办公插件网 · 账号管理";
            _header.IconChar = "✓";

            _lblLoggedInUser.Text = string.IsNullOrEmpty(username) ? "已登录" : "账号：" + username;
            _lblLoggedInUser.Visible = true;

            _btnLogout.Visible = true;

            _lblUser.Visible = false;
            _txtUsername.Visible = false;
            _lblPass.Visible = false;
            _txtPassword.Visible = false;
            _btnLogin.Visible = false;
            _btnWechat.Visible = false;
            _qrPanel.Visible = false;

            _lblStatus.Text = "点击「登出」退出当前账号（登录态与插件将同步清理）";
            _lblStatus.ForeColor = UiTheme.InkWeak;
        }

        /// <summary>
        /// With no current add-in instance, the dialog closes as Cancel. If Logout throws, the form
        /// stays open showing the error, and LoggedOut and DialogResult are left unset.
        /// </summary>
        private void BtnLogout_Click(object sender, EventArgs e)
        {
            try
            {
                var addIn = AddIn.Current;
                if (addIn == null)
                {
                    Log.Warning("[LoginForm] AddIn.Current 为空，无法登出");
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }

                Log.Information("[LoginForm] 用户点击登出，开始清除登录态");
                addIn.Logout(notifyWebPage: true);
                LoggedOut = true;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[LoginForm] 登出失败");
                _lblStatus.Text = "登出失败：" + ex.Message;
                _lblStatus.ForeColor = UiTheme.ErrorFrom;
                return;
            }

            Close();
        }

        /// <summary>
        /// Runs once per form instance, because a visible panel returns early. A second QR fetch
        /// after expiry therefore keeps the enlarged size.
        /// </summary>
        private void ShowQrArea()
        {
            if (_qrPanel.Visible) return;
            _qrPanel.Visible = true;
            _qrPanel.Height = QrAreaHeight;
            ClientSize = new Size(440, BaseHeight + QrAreaHeight);
            UiTheme.ApplyRoundedRegion(this, 14);
        }

        /// <summary>
        /// The username is trimmed but the password is used as typed. The button stays disabled for
        /// the whole request and is re-enabled in finally, even after a successful Close.
        /// </summary>
        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            var username = _txtUsername.Text.Trim();
            var password = _txtPassword.Text;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                _lblStatus.Text = "请输入账号和密码";
                _lblStatus.ForeColor = UiTheme.ErrorFrom;
                return;
            }

            _btnLogin.Enabled = false;
            _lblStatus.Text = "正在登录...";
            _lblStatus.ForeColor = UiTheme.InkWeak;

            try
            {
                Token = await LoginAsync(username, password);
                if (!string.IsNullOrEmpty(Token))
                {
                    Username = username;
                    _lblStatus.Text = "登录成功";
                    _lblStatus.ForeColor = UiTheme.SuccessFrom;
                    Log.Information("[LoginForm] Login successful for user={User}", username);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    _lblStatus.Text = "登录失败：服务器未返回 Token";
                    _lblStatus.ForeColor = UiTheme.ErrorFrom;
                    Log.Warning("[LoginForm] Login returned empty token for user={User}", username);
                }
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "登录失败：" + ex.Message;
                _lblStatus.ForeColor = UiTheme.ErrorFrom;
                Log.Error(ex, "[LoginForm] Login failed for user={User}", username);
            }
            finally
            {
                _btnLogin.Enabled = true;
            }
        }

        /// <summary>
        /// Captures the characters between the quotes that follow "key":, up to the next double
        /// quote. For example, {"token" : "ab1"} gives ab1. A missing key, a number, or null yields
        /// an empty string, which callers treat as absent.
        /// </summary>
        private static string ExtractJsonValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return string.Empty;
            var m = System.Text.RegularExpressions.Regex.Match(
                json, "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added by the later replacements are
        /// not doubled again. For example, a"b\ becomes a\"b\\.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        // ============================================================
        // QR Code & WeChat Login
        // ============================================================

        protected override void Dispose(bool disposing)
        {
            // Stopping polling first keeps a pending timer tick from touching controls that are
            // being disposed. The QR bitmap is released before its picture box.
            if (disposing)
            {
                StopWechatPolling();
                _qrPictureBox?.Image?.Dispose();
                _qrPictureBox?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Neither this call nor LoginAsync takes a cancellation token. A non-success status
        /// throws, while missing fields come back as empty strings for the caller to check.
        /// </summary>
        private async Task<(string sessionId, string qrCodeUrl)> GetWechatQrCodeAsync()
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var url = _serverUrl + "/api/v1/user/wechat-qrcode";
            Log.Information("[LoginForm] GET {Url}", url);
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                throw new Exception(string.Format("服务器返回 {0}", response.StatusCode));

            var json = await response.Content.ReadAsStringAsync();
            var sessionId = ExtractJsonValue(json, "sessionId");
            var qrCodeUrl = ExtractJsonValue(json, "qrCodeUrl");
            return (sessionId, qrCodeUrl);
        }

        /// <summary>
        /// Each timer tick calls this on the UI thread. A status that is missing or unrecognised
        /// changes nothing, so polling simply continues. HTTP and network failures only update the
        /// QR label, and the next tick retries.
        /// </summary>
        private async Task PollWechatStatusAsync()
        {
            if (string.IsNullOrEmpty(_wechatSessionId)) return;
            if (_wechatCts?.IsCancellationRequested == true) return;

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var url = _serverUrl + "/api/v1/user/wechat-status/" + _wechatSessionId;
                // Passing the token lets StopWechatPolling abort a request in flight. The
                // resulting OperationCanceledException is swallowed below.
                var response = await client.GetAsync(url, _wechatCts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    _lblQrStatus.Text = "查询状态失败，重试中...";
                    return;
                }

                var json = await response.Content.ReadAsStringAsync();
                var status = ExtractJsonValue(json, "status");

                switch (status)
                {
                    case "pending":
                        _lblQrStatus.Text = "请使用微信扫描二维码";
                        _lblQrStatus.ForeColor = UiTheme.InkWeak;
                        break;

                    case "scanned":
                        _lblQrStatus.Text = "已扫码，请在手机上确认登录";
                        _lblQrStatus.ForeColor = UiTheme.BrandFrom;
                        break;

                    case "confirmed":
                        _lblQrStatus.Text = "登录成功！";
                        _lblQrStatus.ForeColor = UiTheme.SuccessFrom;
                        // The token is captured before polling stops. A missing username falls
                        // back to a generic label.
                        var tokenStr = ExtractJsonValue(json, "token");
                        Token = string.IsNullOrEmpty(tokenStr) ? null : tokenStr;
                        var usernameStr = ExtractJsonValue(json, "username");
                        Username = string.IsNullOrEmpty(usernameStr) ? "微信用户" : usernameStr;
                        StopWechatPolling();
                        Log.Information("[LoginForm] WeChat login confirmed, token obtained");
                        // The half-second pause keeps the success text visible before the dialog
                        // closes.
                        await Task.Delay(500);
                        DialogResult = DialogResult.OK;
                        Close();
                        break;

                    case "expired":
                        _lblQrStatus.Text = "二维码已过期，请重新获取";
                        _lblQrStatus.ForeColor = UiTheme.ErrorFrom;
                        // Both buttons are re-enabled so the user can request a fresh code, and
                        // BtnWechat_Click then reuses the already-open QR area.
                        StopWechatPolling();
                        _btnWechat.Enabled = true;
                        _btnLogin.Enabled = true;
                        _lblStatus.Text = "二维码已过期";
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled, ignore
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LoginForm] WeChat poll error");
                _lblQrStatus.Text = "网络异常，重试中...";
            }
        }

        /// <summary>
        /// The JSON body is built by hand with EscapeJson. On a non-success status, the server's
        /// message field becomes the exception text when present, and BtnLogin_Click shows it.
        /// </summary>
        private async Task<string> LoginAsync(string username, string password)
        {
            var body = "{\"username\":\"" + EscapeJson(username) + "\",\"password\":\"" + EscapeJson(password) + "\"}";
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var url = _serverUrl + "/api/v1/user/login";
            Log.Information("[[LoginForm] POST {Url}", url);
            var response = await client.PostAsync(url, content);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("[LoginForm] Login HTTP {Status}", response.StatusCode);
                // 服务端的错误说明（message）优先显示
                var message = ExtractJsonValue(await response.Content.ReadAsStringAsync(), "message");
                throw new Exception(!string.IsNullOrEmpty(message) ? message : string.Format("服务器返回 {0}", response.StatusCode));
            }

            var json = await response.Content.ReadAsStringAsync();
            var token = ExtractJsonValue(json, "token");
            return string.IsNullOrEmpty(token) ? null : token;
        }

        /// <summary>
        /// Both buttons stay disabled while the code is fetched and while polling runs. They are
        /// turned back on only on failure here or on expiry.
        /// </summary>
        private async void BtnWechat_Click(object sender, EventArgs e)
        {
            _btnWechat.Enabled = false;
            _btnLogin.Enabled = false;
            _lblStatus.Text = "正在获取二维码...";
            _lblStatus.ForeColor = UiTheme.InkWeak;

            try
            {
                var (sessionId, qrCodeUrl) = await GetWechatQrCodeAsync();

                // An empty sessionId, whether the field is missing or the value is blank, aborts
                // before the panel is shown or polling starts.
                if (string.IsNullOrEmpty(sessionId))
                {
                    _lblStatus.Text = "获取二维码失败";
                    _lblStatus.ForeColor = UiTheme.ErrorFrom;
                    _btnWechat.Enabled = true;
                    _btnLogin.Enabled = true;
                    return;
                }

                _wechatSessionId = sessionId;
                ShowQrArea();

                var qrBitmap = GenerateQrCode(qrCodeUrl);
                if (qrBitmap != null)
                {
                    // A new QR code after expiry replaces the previous one, whose bitmap is released.
                    var oldQr = _qrPictureBox.Image;
                    _qrPictureBox.Image = qrBitmap;
                    oldQr?.Dispose();
                    _lblQrStatus.Text = "请使用微信扫描二维码登录";
                    _lblQrStatus.ForeColor = UiTheme.InkWeak;
                    _lblStatus.Text = "等待扫码...";
                }
                else
                {
                    // If rendering failed, the raw QR content is shown as text, and polling still
                    // starts.
                    _lblQrStatus.Text = "二维码内容: " + qrCodeUrl;
                    _lblQrStatus.ForeColor = UiTheme.InkWeak;
                }

                StartWechatPolling();
                Log.Information("[LoginForm] WeChat QR login started, sessionId={SessionId}", sessionId);
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "微信登录启动失败：" + ex.Message;
                _lblStatus.ForeColor = UiTheme.ErrorFrom;
                _btnWechat.Enabled = true;
                _btnLogin.Enabled = true;
                Log.Error(ex, "[LoginForm] WeChat QR login failed to start");
            }
        }

        /// <summary>
        /// Any rendering exception is logged and turned into null, so the caller switches to the
        /// text fallback.
        /// </summary>
        private Bitmap GenerateQrCode(string content)
        {
            try
            {
                return new QrCodeGenerator(content, 200).Render();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LoginForm] QR code generation failed, falling back to text");
                return null;
            }
        }

        /// <summary>
        /// The WinForms timer raises Tick on the UI thread, so the poll handler can update labels
        /// directly.
        /// </summary>
        private void StartWechatPolling()
        {
            _wechatCts = new CancellationTokenSource();
            _pollTimer = new Timer { Interval = 2000 };
            _pollTimer.Tick += async (s, e) => await PollWechatStatusAsync();
            _pollTimer.Start();
        }

        /// <summary>
        /// Safe to call repeatedly, because each field is null-checked and nulled. Cancelling the
        /// token source ends any in-flight status request.
        /// </summary>
        private void StopWechatPolling()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            _wechatCts?.Cancel();
            _wechatCts?.Dispose();
            _wechatCts = null;
        }

        /// <summary>
        /// Builds the controls for both modes at fixed pixel positions, with AutoScaleMode set to
        /// None. The QR panel starts hidden with height 0 until ShowQrArea sizes it, and the logout
        /// controls stay hidden until ConfigureLoggedInMode shows them.
        /// </summary>
        private void InitializeComponent()
        {
            _header = new GradientHeader();
            _lblUser = new Label();
            _txtUsername = new TextBox();
            _lblPass = new Label();
            _txtPassword = new TextBox();
            _btnLogin = new AccentButton();
            _btnWechat = new AccentButton();
            _lblStatus = new Label();
            _qrPanel = new Panel();
            _qrPictureBox = new PictureBox();
            _lblQrStatus = new Label();
            _btnLogout = new AccentButton();
            _lblLoggedInUser = new Label();
            ((System.ComponentModel.ISupportInitialize)_qrPictureBox).BeginInit();
            SuspendLayout();

            // header
            _header.Dock = DockStyle.Top;
            _header.Height = 84;
            _header.IconChar = "→";
            _header.Subtitle = "云帆办公插件网 · 账号登录";
            _header.Title = "登录 云帆";

            // _lblUser
            _lblUser.AutoSize = false;
            _lblUser.BackColor = Color.Transparent;
            _lblUser.Font = new Font("微软雅黑", 9F);
            _lblUser.ForeColor = Color.FromArgb(156, 163, 175);
            _lblUser.Location = new Point(36, 133);
            _lblUser.Name = "_lblUser";
            _lblUser.Size = new Size(64, 19);
            _lblUser.Text = "账号";

            // _txtUsername
            _txtUsername.BorderStyle = BorderStyle.FixedSingle;
            _txtUsername.Font = new Font("微软雅黑", 10.5F);
            _txtUsername.Location = new Point(36, 155);
            _txtUsername.Name = "_txtUsername";
            _txtUsername.Size = new Size(368, 28);

            // _lblPass
            _lblPass.AutoSize = false;
            _lblPass.BackColor = Color.Transparent;
            _lblPass.Font = new Font("微软雅黑", 9F);
            _lblPass.ForeColor = Color.FromArgb(156, 163, 175);
            _lblPass.Location = new Point(36, 199);
            _lblPass.Name = "_lblPass";
            _lblPass.Size = new Size(64, 19);
            _lblPass.Text = "密码";

            // _txtPassword
            _txtPassword.BorderStyle = BorderStyle.FixedSingle;
            _txtPassword.Font = new Font("微软雅黑", 10.5F);
            _txtPassword.Location = new Point(36, 221);
            _txtPassword.Name = "_txtPassword";
            _txtPassword.PasswordChar = '*';
            _txtPassword.Size = new Size(368, 28);

            // _btnLogin
            _btnLogin.Location = new Point(36, 269);
            _btnLogin.Name = "_btnLogin";
            _btnLogin.Size = new Size(176, 38);
            _btnLogin.Text = "登 录";
            _btnLogin.Click += BtnLogin_Click;

            // _btnWechat (ghost style)
            _btnWechat.Ghost = true;
            _btnWechat.Location = new Point(228, 269);
            _btnWechat.Name = "_btnWechat";
            _btnWechat.Size = new Size(176, 38);
            _btnWechat.Text = "微信扫码";
            _btnWechat.Click += BtnWechat_Click;

            // _lblStatus
            _lblStatus.BackColor = Color.Transparent;
            _lblStatus.Font = new Font("微软雅黑", 9F);
            _lblStatus.ForeColor = Color.FromArgb(156, 163, 175);
            _lblStatus.Location = new Point(36, 321);
            _lblStatus.Name = "_lblStatus";
            _lblStatus.Size = new Size(368, 22);
            _lblStatus.Text = "请输入账号密码登录，或点击「微信扫码」";
            _lblStatus.TextAlign = ContentAlignment.MiddleCenter;

            // _qrPanel
            _qrPanel.BackColor = Color.Transparent;
            _qrPanel.Controls.Add(_qrPictureBox);
            _qrPanel.Controls.Add(_lblQrStatus);
            _qrPanel.Location = new Point(0, 359);
            _qrPanel.Name = "_qrPanel";
            _qrPanel.Size = new Size(440, 0);
            _qrPanel.Visible = false;

            // _qrPictureBox
            _qrPictureBox.BackColor = System.Drawing.Color.White;
            _qrPictureBox.BorderStyle = BorderStyle.FixedSingle;
            _qrPictureBox.Location = new Point(120, 6);
            _qrPictureBox.Name = "_qrPictureBox";
            _qrPictureBox.Size = new Size(200, 200);
            _qrPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            _qrPictureBox.TabStop = false;

            // _lblQrStatus
            _lblQrStatus.BackColor = Color.Transparent;
            _lblQrStatus.Font = new Font("微软雅黑", 9F);
            _lblQrStatus.ForeColor = Color.FromArgb(156, 163, 175);
            _lblQrStatus.Location = new Point(36, 214);
            _lblQrStatus.Name = "_lblQrStatus";
            _lblQrStatus.Size = new Size(368, 22);
            _lblQrStatus.Text = "请使用微信扫描二维码";
            _lblQrStatus.TextAlign = ContentAlignment.MiddleCenter;

            // _lblLoggedInUser
            _lblLoggedInUser.BackColor = Color.Transparent;
            _lblLoggedInUser.Font = new Font("微软雅黑", 12F);
            _lblLoggedInUser.ForeColor = Color.FromArgb(17, 24, 39);
            _lblLoggedInUser.Location = new Point(36, 145);
            _lblLoggedInUser.Name = "_lblLoggedInUser";
            _lblLoggedInUser.Size = new Size(368, 40);
            _lblLoggedInUser.Text = "";
            _lblLoggedInUser.TextAlign = ContentAlignment.MiddleCenter;
            _lblLoggedInUser.Visible = false;

            // _btnLogout (danger gradient)
            _btnLogout.FromColor = Color.FromArgb(220, 38, 38);
            _btnLogout.ToColor = Color.FromArgb(248, 113, 113);
            _btnLogout.Location = new Point(132, 215);
            _btnLogout.Name = "_btnLogout";
            _btnLogout.Size = new Size(176, 38);
            _btnLogout.Text = "登 出";
            _btnLogout.Visible = false;
            _btnLogout.Click += BtnLogout_Click;

            // LoginForm
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(249, 250, 251);
            ClientSize = new Size(440, BaseHeight);
            Controls.Add(_qrPanel);
            Controls.Add(_lblLoggedInUser);
            Controls.Add(_btnLogout);
            Controls.Add(_lblStatus);
            Controls.Add(_btnWechat);
            Controls.Add(_btnLogin);
            Controls.Add(_txtPassword);
            Controls.Add(_txtUsername);
            Controls.Add(_lblPass);
            Controls.Add(_lblUser);
            Controls.Add(_header);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            Font = new Font("微软雅黑", 9F);
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LoginForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "登录 云帆";
            ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_qrPictureBox).EndInit();
        }

        private GradientHeader _header;
        private Label _lblUser;
        private TextBox _txtUsername;
        private Label _lblPass;
        private TextBox _txtPassword;
        private AccentButton _btnLogin;
        private AccentButton _btnWechat;
        private Label _lblStatus;
        private Panel _qrPanel;
        private PictureBox _qrPictureBox;
        private Label _lblQrStatus;
        private AccentButton _btnLogout;
        private Label _lblLoggedInUser;

        private class LoginResponse
        {
            public string Token { get; set; }
            public DateTime? Expires { get; set; }
        }
    }
}
