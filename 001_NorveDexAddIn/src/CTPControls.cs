/*
 * Hosts the marketplace web page in a WebView2 control inside a COM-visible WinForms UserControl
 * and keeps the login token in step between the page's localStorage and the add-in. The
 * constructor settles the market base URL. The Load handler starts the WebView2 core, subscribes
 * to messages and navigation completion, then navigates to the queued URL or the market URL,
 * tagged with from=host. After each successful navigation on the market origin, the add-in's token
 * is pushed into the page, or the page is asked to post its own. Incoming messages are
 * origin-checked, parsed by JsonUtil_Light, and drive logout, permission refresh or token saving.
 */
using Microsoft.Web.WebView2.Core;
using Serilog;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 市场网页 WebView2 宿主 UserControl
    /// 登录由网页端统一完成：插件端 WebView2 加载市场网站，用户在网站登录后
    /// 通过 chrome.webview.postMessage 推送 Token 给宿主，宿主负责保存并通知插件端。
    /// </summary>
    [ComVisible(true)]
    [ProgId(AppSettings.CtpProgId)]
    [Guid(AppSettings.CtpGuid)]
    public class CTPControls : UserControl
    {
        /// <summary>市场地址，从 HostSettings.json 读，读不到 fallback</summary>
        private string _marketUrl = "https://market.example";

        /// <summary>WebView2 还没就绪时暂存的导航地址</summary>
        private string _pendingUrl = null;

        /// <summary>
        /// Builds the child controls first, then replaces the fallback market URL with the
        /// configured one. A null, empty or failing read keeps the fallback, and the failure is
        /// only logged.
        /// </summary>
        public CTPControls()
        {
            InitializeComponent();
            // Hooked before the settings read, so the handler is attached even when that read
            // throws.
            this.Disposed += CTPControls_Disposed;
            try
            {
                var url = HostSettingsUtil.GetMarketplaceUrl();
                if (!string.IsNullOrEmpty(url))
                {
                    // Trailing slashes are dropped so later joins such as _marketUrl + "/" in
                    // NavigateTo produce exactly one slash between base and path.
                    _marketUrl = url.TrimEnd('/');
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "读取市场地址失败，使用默认 {Url}", _marketUrl);
            }
        }

        // ---- WebView2 事件 ----

        /// <summary>UserControl 加载完成后，再初始化 WebView2</summary>
        private async void CTPControls_Load(object sender, EventArgs e)
        {
            Log.Information("CTPControls Load, 目标地址={Url}", _marketUrl);
            try
            {
                // CoreWebView2 stays null until this completes, so IsPageReady is false in the
                // meantime and NavigateTo only queues its target.
                await _webView.EnsureCoreWebView2Async();
                // Both handlers are attached before Navigate, so the first page's completion event
                // and any message it posts are handled.
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                _webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                Log.Information("WebView2 内核就绪，开始导航 {Url}", _marketUrl);
                // 若已预先暂存过待导航地址，优先使用该地址
                string navigateUrl = !string.IsNullOrEmpty(_pendingUrl) ? _pendingUrl : _marketUrl;
                // The queued URL is cleared so it is used for this one initial navigation only.
                _pendingUrl = null;
                // 追加 from=host，让网页知道自己运行在宿主内嵌 WebView2 中
                if (!navigateUrl.Contains("from=host"))
                {
                    // The check is a plain substring test: a URL with no query gets "?from=host",
                    // one with "?page=2" becomes "...?page=2&from=host", and a URL already
                    // containing the text is left unchanged.
                    navigateUrl += navigateUrl.Contains("?") ? "&from=host" : "?from=host";
                }
                _webView.CoreWebView2.Navigate(navigateUrl);
                Log.Information("导航地址（带宿主标记）: {Url}", navigateUrl);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WebView2 初始化失败");
                // Initialization errors are shown to the user in a dialog as well as logged, and
                // no navigation happens.
                UiDialog.Error(this, "无法打开市场网页", "WebView2 初始化失败：\n" + ex.Message);
            }
        }

        /// <summary>
        /// 把插件端已有的 Token 注入市场页面的 localStorage，用于插件端 → 网站方向的同步。
        /// </summary>
        public void InjectTokenToPage(string token, string username)
        {
            // Before the core is ready, or with an empty token, the call does nothing and nothing
            // is queued for later.
            if (_webView == null || _webView.CoreWebView2 == null) return;
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                // The token is written only into a page with the same scheme and host as the
                // market URL, as decided by IsMarketOrigin.
                if (!IsMarketOrigin(_webView.CoreWebView2.Source))
                {
                    Log.Warning("当前页面不属于市场站点，跳过 Token 注入: {Url}", _webView.CoreWebView2.Source);
                    return;
                }
                string js = BuildInjectJs(token, username);
                // The returned task is not awaited, so the log line that follows records that the
                // script was dispatched, not that it ran.
                _webView.CoreWebView2.ExecuteScriptAsync(js);
                Log.Information("已注入插件端 Token 到市场页面");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "注入页面脚本失败");
            }
        }

        /// <summary>CTP 内导航到指定路径/URL</summary>
        public void NavigateTo(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // 站内路径（如 /plugins/x）按市场地址补全为绝对地址；绝对地址原样使用
                Uri relative;
                // Only strings that parse as relative URIs are resolved against the market base
                // plus "/": with a market path of /app, "plugins/x" resolves under /app/, while
                // "/plugins/x" resolves from the host root. Absolute URLs fail the relative parse
                // and pass through unchanged.
                if (Uri.TryCreate(url, UriKind.Relative, out relative)) url = new Uri(new Uri(_marketUrl + "/"), relative).AbsoluteUri;
                // With the core ready the tagged URL is navigated at once. Otherwise the resolved
                // URL is queued without the tag, and CTPControls_Load adds it. A later call
                // overwrites an earlier queued URL.
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    // 追加 from=host 标记
                    string navUrl = url.Contains("from=host") ? url : url + (url.Contains("?") ? "&from=host" : "?from=host");
                    _webView.CoreWebView2.Navigate(navUrl);
                    Log.Information("CTP 内导航 → {Url}", navUrl);
                }
                else
                {
                    // WebView2 还没就绪，暂存，CTPControls_Load 初始化时再导航
                    _pendingUrl = url;
                    Log.Information("WebView2 尚未就绪，暂存待导航地址 → {Url}", url);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CTP 导航失败: {Url}", url);
            }
        }

        /// <summary>WebView2 是否已初始化且可导航</summary>
        public bool IsPageReady
        {
            get
            {
                return _webView != null && _webView.CoreWebView2 != null;
            }
        }

        /// <summary>
        /// 通过脚本主动从页面 localStorage 拉取 Token。
        /// 返回 true 表示已发出请求；异步结果会通过 CoreWebView2_WebMessageReceived 处理。
        /// </summary>
        public bool RequestTokenFromPage()
        {
            // Returns false before the core exists, so callers can tell that no request was sent.
            if (_webView == null || _webView.CoreWebView2 == null) return false;
            try
            {
                // The page posts a sync-token message only when localStorage holds a token and the
                // chrome.webview bridge exists. Page-side errors are swallowed inside the script,
                // and the reply arrives in CoreWebView2_WebMessageReceived.
                string js =
                    "(function(){" +
                    "try{" +
                    "var t=localStorage.getItem('token');" +
                    "var u=localStorage.getItem('username')||'';" +
                    "if(t&&window.chrome&&window.chrome.webview){" +
                    "window.chrome.webview.postMessage(JSON.stringify({type:'sync-token',token:t,username:u}));" +
                    "}" +
                    "}catch(e){}" +
                    "})();";
                _webView.CoreWebView2.ExecuteScriptAsync(js);
                Log.Information("已向页面索取登录态");
                // True means only that the script was dispatched; the page may have no token and
                // then posts nothing.
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "向页面索取登录态失败");
                return false;
            }
        }

        /// <summary>刷新按钮：重载市场页面</summary>
        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            Log.Information("刷新市场页面");
            try
            {
                // Reload keeps the current page, including any from=host tag. Before the core
                // exists, the fallback sets Source to the untagged market base URL instead.
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.Reload();
                }
                else if (_webView != null)
                {
                    _webView.Source = new Uri(_marketUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "刷新页面失败");
            }
        }

        /// <summary>UserControl 释放时注销事件</summary>
        private void CTPControls_Disposed(object sender, EventArgs e)
        {
            Log.Information("CTPControls disposed");
            // Exceptions during teardown are swallowed so that disposal of the control continues.
            try
            {
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                }
            }
            catch
            {
                // Ignore during teardown.
            }
        }

        /// <summary>页面加载完成后主动同步一次登录态（只在成功时）</summary>
        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // Failed navigations and pages on other origins trigger no token sync in either
                // direction.
                if (!e.IsSuccess) return;
                if (!IsMarketOrigin(_webView.CoreWebView2.Source)) return;

                // 情况 1：插件端已登录，把插件端的 Token 注入页面（插件端 → 网站）
                AddIn addin = AddIn.Current;
                // When the add-in holds a token it wins: the token is injected and the method
                // returns, so the page is not asked for its own token.
                if (addin != null && addin.IsLoggedIn)
                {
                    _webView.CoreWebView2.ExecuteScriptAsync(BuildInjectJs(addin.CurrentToken, addin.CurrentUsername));
                    return;
                }

                // 情况 2：插件端没有 Token，通过脚本主动从页面拉一次（网站 → 宿主方向）。
                string askJs =
                    "(function(){" +
                    "try{" +
                    "var t=localStorage.getItem('token');" +
                    "var u=localStorage.getItem('username')||'';" +
                    "if(t&&window.chrome&&window.chrome.webview){" +
                    "window.chrome.webview.postMessage(JSON.stringify({type:'sync-token',token:t,username:u}));" +
                    "}" +
                    "}catch(e){}" +
                    "})();";
                // This is the same script RequestTokenFromPage sends, and its reply arrives as a
                // sync-token message.
                _webView.CoreWebView2.ExecuteScriptAsync(askJs);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "页面加载完成后同步登录态失败");
            }
        }

        /// <summary>判断地址是否与市场地址同源（协议、主机、端口一致）</summary>
        private bool IsMarketOrigin(string source)
        {
            Uri market, src;
            // An unparsable market URL makes every origin check fail, which blocks injection,
            // post-navigation sync and all incoming messages.
            if (!Uri.TryCreate(_marketUrl, UriKind.Absolute, out market)) return false;
            if (string.IsNullOrEmpty(source) || !Uri.TryCreate(source, UriKind.Absolute, out src)) return false;
            return Uri.Compare(market, src, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>简单 JS 字符串转义，供 JS 内嵌使用</summary>
        private static string JsQuote(string s)
        {
            // A null value becomes an empty JS string literal rather than the text null.
            if (s == null) return "''";
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; for example a'b becomes 'a\'b'.
            return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        /// <summary>处理市场网页发来的登录态消息</summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // e.Source is the URI of the document that posted the message, so frames or pages
                // from other origins are dropped here.
                if (!IsMarketOrigin(e.Source))
                {
                    Log.Warning("忽略来自非市场站点的消息: {Source}", e.Source);
                    return;
                }
                string json = e.TryGetWebMessageAsString();
                Log.Information("WebView2 收到消息, 长度={Length}", json == null ? 0 : json.Length);
                // A null or empty message body is ignored after the length is logged.
                if (string.IsNullOrEmpty(json)) return;

                // 极简解析：避免引入 Newtonsoft 依赖
                string type = JsonUtil_Light.ExtractString(json, "type");

                // 网页端登出通知 → 同步登出插件端。
                if (string.Equals(type, "logout", StringComparison.OrdinalIgnoreCase))
                {
                    AddIn addin = AddIn.Current;
                    if (addin == null) return;
                    // A page logout is forwarded only when the add-in is logged in, so repeated
                    // logout messages produce a single Logout call.
                    if (!addin.IsLoggedIn)
                    {
                        Log.Information("网页端登出，但插件端本就未登录，跳过");
                        return;
                    }
                    Log.Information("收到网页端登出通知，开始同步登出插件端");
                    addin.Logout(false);
                    return;
                }

                // 网页端购买成功通知 → 刷新对应插件的权限
                if (string.Equals(type, "permission-updated", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or non-string pluginId comes back as null and is passed on
                    // unchanged.
                    string pluginId = JsonUtil_Light.ExtractString(json, "pluginId");
                    AddIn addin = AddIn.Current;
                    if (addin == null) return;
                    Log.Information("收到网页端购买成功通知 → 刷新授权: pluginId={Id}", pluginId);
                    addin.HandlePermissionUpdated(pluginId);
                    return;
                }

                bool isLogin = string.Equals(type, "login", StringComparison.OrdinalIgnoreCase);
                bool isSyncToken = string.Equals(type, "sync-token", StringComparison.OrdinalIgnoreCase);

                // Any message type other than logout, permission-updated, login and sync-token
                // stops here.
                if (!isLogin && !isSyncToken) return;

                string token = JsonUtil_Light.ExtractString(json, "token");
                string username = JsonUtil_Light.ExtractString(json, "username");

                if (string.IsNullOrEmpty(token)) return;

                // Check order matters here. A sync-token that differs from a logged-in add-in's
                // token is overwritten in the page instead of being accepted. An identical token
                // then stops as a duplicate. A login message carrying a new token replaces the
                // add-in's token even when it is already logged in.
                AddIn addinForLogin = AddIn.Current;
                if (addinForLogin == null) return;

                // sync-token 是被动回读的响应；
                // 若网页回来的 Token 与插件端不一致，以插件端为准重新写回网页。
                if (isSyncToken && addinForLogin.IsLoggedIn && !string.Equals(addinForLogin.CurrentToken, token, StringComparison.Ordinal))
                {
                    Log.Information("页面 Token 与插件端不一致（被动回读），以插件端为准并回写页面");
                    InjectTokenToPage(addinForLogin.CurrentToken, addinForLogin.CurrentUsername);
                    return;
                }

                // 同值重复消息不再重复保存与通知
                if (string.Equals(addinForLogin.CurrentToken, token, StringComparison.Ordinal))
                {
                    Log.Information("Token 未变化，跳过重复同步");
                    return;
                }

                // 先保存到本地
                TokenManager.SaveToken(token, username);

                // The token is written through TokenManager before SetTokenFromMarketplace runs,
                // so the stored copy exists when the add-in updates its state.
                Log.Information("市场网站登录态已同步，Token 已保存, user={User}", username);

                // 通知 AddIn 更新登录态
                addinForLogin.SetTokenFromMarketplace(token, username);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and that message is dropped.
                Log.Error(ex, "处理 WebView2 登录消息失败");
            }
        }

        /// <summary>拼一段 JS，把 Token 和用户名写入市场页面 localStorage</summary>
        private static string BuildInjectJs(string token, string username)
        {
            // Both values go through JsQuote, and a null username is stored as an empty string.
            // Storage errors inside the page are swallowed by the script's own try/catch.
            return
                "(function(){" +
                "try{localStorage.setItem('token', " + JsQuote(token) + ");" +
                "localStorage.setItem('username', " + JsQuote(username ?? string.Empty) + ");}catch(e){}" +
                "})();";
        }

        /// <summary>登出时通知网页端：清除 localStorage 并刷新，完成「插件端 → 网页端」同步</summary>
        public void NotifyLogoutToPage()
        {
            // Before the core is ready there is no page to clear, so the call is logged and
            // skipped.
            if (_webView == null || _webView.CoreWebView2 == null)
            {
                Log.Information("WebView2 未就绪，跳过网页端登出通知");
                return;
            }
            try
            {
                // 同时清除会话级缓存标记
                string js =
                    "(function(){" +
                    "try{" +
                    "localStorage.removeItem('token');" +
                    "localStorage.removeItem('username');" +
                    "sessionStorage.removeItem('__host_synced_token');" +
                    "location.reload();" +
                    "}catch(e){}" +
                    "})();";
                // The page clears both keys and a session flag, then reloads. That reload fires
                // NavigationCompleted again, and if the add-in is no longer logged in the page is
                // asked for a token it no longer has, so nothing is posted back.
                _webView.CoreWebView2.ExecuteScriptAsync(js);
                Log.Information("已通知网页端同步登出（localStorage 已清除并刷新）");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "通知网页端登出失败");
            }
        }

        /// <summary>释放托管资源</summary>
        /// <param name="disposing">是否由外部显式释放（是否由 Dispose、using 显式调用的）</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>设计器支持所需的方法，不要修改此
        /// 方法中的代码内容</summary>
        private void InitializeComponent()
        {
            this._lblTitle = new System.Windows.Forms.Panel();
            this._lblTitleText = new System.Windows.Forms.Label();
            this._btnRefresh = new System.Windows.Forms.Button();
            this._webView = new Microsoft.Web.WebView2.WinForms.WebView2();

            this.SuspendLayout();

            // _lblTitle —— 顶部标题栏
            this._lblTitle.BackColor = System.Drawing.Color.FromArgb(45, 106, 250);
            this._lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblTitle.Size = new System.Drawing.Size(420, 36);
            this._lblTitle.Name = "_lblTitle";
            this._lblTitle.Controls.Add(this._btnRefresh);
            this._lblTitle.Controls.Add(this._lblTitleText);

            // _lblTitleText —— 标题文字
            this._lblTitleText.AutoSize = false;
            this._lblTitleText.Font = new System.Drawing.Font("微软雅黑", 10F, System.Drawing.FontStyle.Bold);
            this._lblTitleText.ForeColor = System.Drawing.Color.White;
            this._lblTitleText.Location = new System.Drawing.Point(10, 9);
            this._lblTitleText.Name = "_lblTitleText";
            this._lblTitleText.Size = new System.Drawing.Size(200, 22);
            this._lblTitleText.Text = "🧩 应用市场";

            // _btnRefresh —— 刷新按钮
            this._btnRefresh.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this._btnRefresh.FlatAppearance.BorderSize = 0;
            this._btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnRefresh.ForeColor = System.Drawing.Color.White;
            this._btnRefresh.Location = new System.Drawing.Point(220, 5);
            this._btnRefresh.Name = "_btnRefresh";
            this._btnRefresh.Size = new System.Drawing.Size(30, 26);
            this._btnRefresh.Text = "⟳";
            this._btnRefresh.UseVisualStyleBackColor = false;
            this._btnRefresh.Click += new System.EventHandler(this.BtnRefresh_Click);

            // _webView —— WebView2 控件
            this._webView.CreationProperties = null;
            this._webView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._webView.Location = new System.Drawing.Point(0, 36);
            this._webView.Name = "_webView";
            this._webView.ZoomFactor = 1;

            // CTPControls
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._webView);
            this.Controls.Add(this._lblTitle);
            this.Load += new System.EventHandler(this.CTPControls_Load);
            this.Name = "CTPControls";
            this.Size = new System.Drawing.Size(420, 620);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region 私有字段

        private Panel _lblTitle;
        private Label _lblTitleText;
        private Button _btnRefresh;
        private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        private System.ComponentModel.IContainer components;

        #endregion
    }

    /// <summary>极简 JSON 解析，避免依赖 Newtonsoft.Json</summary>
    internal static class JsonUtil_Light
    {
        /// <summary>
        /// 从简单的 { "key": "value" } 格式中提取指定 key 的值。
        /// 仅用于我们自己控制的内部消息格式，不做通用 JSON 校验。
        /// </summary>
        public static string ExtractString(string json, string key)
        {
            // Null is returned for empty input, as it is for a missing key.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            // Matches "key" : "value" with optional whitespace around the colon and returns the
            // first match's value, which ends at the next double quote; escapes are not decoded.
            // Given {"type":"login","token":"abc"}, key token yields abc, while numeric or boolean
            // values do not match and give null.
            var m = System.Text.RegularExpressions.Regex.Match(
                json,
                "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
