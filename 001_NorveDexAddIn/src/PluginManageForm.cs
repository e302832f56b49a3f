/*
 * Shows a borderless dialog that lists marketplace plugins next to their local state, and lets the
 * user install or update, enable or disable, refresh, and sync the login. Actions pass through
 * SetBusy, which sets the _busy flag and re-evaluates the buttons, so only one network or install
 * operation runs at a time. Every call builds a fresh MarketplaceManager with the current token
 * and routes its Unauthorized event to the callback. A static reference to the open form lets
 * NotifyPermissionUpdated refresh it from any thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using NorveDex.Platform.Marketplace;
using NorveDex.Ui.Framework.Ui.Theme;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 插件管理（功能区「update」）：列出市场插件的已装/最新版本与本地启停状态，
    /// 安装或更新（下载 ZIP → 解压到插件目录 → 重扫）、停用/启用、刷新；HTTP 401 交给 onUnauthorized。
    /// 与命令编辑控制台 PluginManagerForm 不是同一个窗体。
    /// </summary>
    internal class PluginManageForm : Form
    {
        /// <summary>当前打开的窗体（模态，同一时刻至多一个），供 NotifyPermissionUpdated 刷新。</summary>
        private static PluginManageForm _open;

        private readonly string _marketUrl;
        private readonly Func<string> _getToken;
        private readonly string _pluginBaseDir;
        private readonly Action _onUnauthorized;
        /// <summary>
        /// While set, refresh, install and toggle return early, and UpdateButtons keeps the action
        /// buttons disabled.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Each list item carries one Row in its Tag; Selected reads it back to drive the buttons
        /// and actions.
        /// </summary>
        private sealed class Row
        {
            public string PluginId;
            public string Name;
            public string Installed;
            public string Latest;
            public bool Disabled;
            public bool Loaded;
        }

        public PluginManageForm(string marketUrl, Func<string> getToken, string pluginBaseDir, Action onUnauthorized)
        {
            _marketUrl = marketUrl;
            _getToken = getToken;
            _pluginBaseDir = pluginBaseDir;
            _onUnauthorized = onUnauthorized;

            InitializeComponent();
            GlobalTheme.ApplyTo(this, false);

            _header.CloseClicked += (s, e) => Close();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            _list.SelectedIndexChanged += (s, e) => UpdateButtons();
            _btnRefresh.Click += async (s, e) => await RefreshListAsync();
            _btnInstall.Click += OnInstallClick;
            _btnToggle.Click += OnToggleClick;
            _btnSyncLogin.Click += OnSyncLoginClick;
            _btnMarket.Click += (s, e) => AddIn.Current?.ShowMarketPage(_marketUrl);
            Shown += async (s, e) =>
            {
                UiTheme.ApplyRoundedRegion(this, 14);
                await RefreshListAsync();
            };
            Resize += (s, e) => UiTheme.ApplyRoundedRegion(this, 14);
            // _open is set only once a handle exists, because BeginInvoke in
            // NotifyPermissionUpdated needs one. It is cleared on close only if no other form has
            // taken the slot.
            HandleCreated += (s, e) => _open = this;
            FormClosed += (s, e) => { if (_open == this) _open = null; };
            // With no selection yet, Install and Toggle start disabled.
            UpdateButtons();
        }

        /// <summary>授权变更（购买/续费/心跳）后刷新已打开的窗体；可从任意线程调用。</summary>
        internal static void NotifyPermissionUpdated(string pluginId)
        {
            // Reading the static field once keeps a concurrent close from nulling it between the
            // checks and the BeginInvoke.
            var form = _open;
            if (form == null || form.IsDisposed || !form.IsHandleCreated) return;
            try
            {
                // The async lambda runs on the UI thread as a fire-and-forget call;
                // RefreshListAsync catches its own errors, so nothing escapes it.
                form.BeginInvoke(new Action(async () =>
                {
                    if (!string.IsNullOrEmpty(pluginId)) form._lblStatus.Text = "授权已更新：" + pluginId;
                    await form.RefreshListAsync();
                }));
            }
            catch (InvalidOperationException) { /* 窗体正在关闭 */ }
        }

        private MarketplaceManager NewManager()
        {
            // The token is read each time a manager is created, so a token refreshed after login
            // is used; without a getter the manager gets null.
            var mm = new MarketplaceManager(_marketUrl, _getToken != null ? _getToken() : null);
            mm.Unauthorized += () => _onUnauthorized?.Invoke();
            return mm;
        }

        /// <summary>从市场拉取插件列表，并标出本地已装版本、最新版本与启停状态。</summary>
        internal async Task RefreshListAsync()
        {
            // A refresh requested while busy is dropped, not queued.
            if (_busy) return;
            SetBusy(true, "正在读取插件市场…");
            try
            {
                // Only the first page of up to 100 plugins is requested.
                var resp = await NewManager().GetAvailablePluginsAsync(1, 100);
                var addIn = AddIn.Current;
                // Disabled ids are compared without regard to case; with no add-in, no plugin
                // counts as disabled.
                var disabled = new HashSet<string>(addIn != null ? addIn.GetDisabledPluginIds() : new List<string>(),
                    StringComparer.OrdinalIgnoreCase);

                _list.BeginUpdate();
                _list.Items.Clear();
                foreach (var p in resp.Plugins)
                {
                    // Entries without a plugin id are skipped, so the item count can be lower than
                    // the number returned.
                    if (p == null || string.IsNullOrEmpty(p.PluginId)) continue;
                    var row = new Row
                    {
                        PluginId = p.PluginId,
                        Name = string.IsNullOrEmpty(p.Name) ? p.PluginId : p.Name,
                        Installed = addIn?.GetLocalPluginVersion(p.PluginId),
                        // The add-in's cache may lag behind the list just read; the list is the fallback.
                        Latest = addIn?.GetRemoteLatestVersion(p.PluginId) ?? p.Version,
                        Disabled = disabled.Contains(p.PluginId),
                        Loaded = addIn != null && addIn.IsPluginLoaded(p.PluginId, out _),
                    };
                    var item = new ListViewItem(new[] { row.Name, row.PluginId, row.Installed ?? "—", row.Latest ?? "—", StateText(row) }) { Tag = row };
                    _list.Items.Add(item);
                }
                _list.EndUpdate();
                SetBusy(false, string.Format("共 {0} 个插件", _list.Items.Count));
            }
            catch (Exception ex)
            {
                // A 401 has already gone to onUnauthorized through the Unauthorized event.
                Log.Warning(ex, "[PluginManage] 读取插件市场失败");
                SetBusy(false, "读取插件市场失败：" + ex.Message);
            }
        }

        private static string StateText(Row r)
        {
            // Checks run in order: not installed, then disabled, then update available, then
            // loaded. Installed 1.2 with Latest 1.3 shows "可更新" unless disabled, because disabled
            // is checked first.
            if (string.IsNullOrEmpty(r.Installed)) return "未安装";
            if (r.Disabled) return "已停用";
            if (!string.IsNullOrEmpty(r.Latest) && !string.Equals(r.Installed, r.Latest, StringComparison.OrdinalIgnoreCase))
                return "可更新";
            return r.Loaded ? "已启用" : "未加载";
        }

        private Row Selected
        {
            get { return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as Row : null; }
        }

        private void UpdateButtons()
        {
            var r = Selected;
            _btnInstall.Enabled = !_busy && r != null;
            // The same button reads "update" for installed plugins and "install" otherwise; both
            // go through OnInstallClick.
            _btnInstall.Text = r != null && !string.IsNullOrEmpty(r.Installed) ? "更 新" : "安 装";
            // Toggling only makes sense for an installed plugin.
            _btnToggle.Enabled = !_busy && r != null && !string.IsNullOrEmpty(r.Installed);
            _btnToggle.Text = r != null && r.Disabled ? "启 用" : "停 用";
            _btnRefresh.Enabled = !_busy;
        }

        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            _lblStatus.Text = status;
            UpdateButtons();
        }

        private async void OnInstallClick(object sender, EventArgs e)
        {
            var r = Selected;
            if (r == null || _busy) return;
            SetBusy(true, "正在下载 " + r.Name + "…");
            string status;
            try
            {
                var addIn = AddIn.Current;
                // Loaded plugin files are released before they are overwritten.
                if (!string.IsNullOrEmpty(r.Installed)) addIn?.UnloadPluginForUpdate(r.PluginId);
                // The old files are released before the download; a failure from here on skips the
                // reload and reports the exception instead.
                var zip = await NewManager().DownloadAndInstallAsync(r.PluginId);
                string loadError = null;
                bool loaded = false;
                // Extraction, rescan and the load check run on the thread pool so the UI stays
                // responsive; loaded and loadError are read after the await.
                await Task.Run(() =>
                {
                    InstallPackage(zip, Path.Combine(_pluginBaseDir, r.PluginId));
                    // Rescans the plugin folder (the signature check applies as on every load).
                    addIn?.RefreshPermissionsFromServer();
                    loaded = addIn != null && addIn.IsPluginLoaded(r.PluginId, out loadError);
                });
                // Success is reported only if the plugin shows as loaded after the rescan;
                // otherwise the load error or a fallback message is shown.
                status = loaded ? r.Name + " 已安装" : "安装失败：" + (loadError ?? "插件未能加载，详见日志");
                Log.Information("[PluginManage] {Id}: {Status}", r.PluginId, status);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[PluginManage] 安装插件失败: {Id}", r.PluginId);
                SetBusy(false, "安装失败：" + ex.Message);
                return;
            }
            // Busy must be cleared first or RefreshListAsync would return at once; the status is
            // set again afterwards because the refresh replaces it with the plugin count.
            SetBusy(false, status);
            await RefreshListAsync();
            _lblStatus.Text = status;
        }

        /// <summary>把下载的插件 ZIP 解压到 targetDir（覆盖同名文件，越界条目整包拒绝），完成后删除 ZIP。</summary>
        internal static void InstallPackage(string zipPath, string targetDir)
        {
            // The package goes into a folder named by plugin id under the base directory; the ZIP
            // is deleted only if extraction did not throw.
            Directory.CreateDirectory(targetDir);
            NorveDex.Platform.Update.UpdatePackageVerifier.ExtractPackageSafe(zipPath, targetDir);
            File.Delete(zipPath);
        }

        private async void OnToggleClick(object sender, EventArgs e)
        {
            var r = Selected;
            var addIn = AddIn.Current;
            // Toggling does not set the busy flag; it only refuses to run while another operation
            // is busy.
            if (r == null || addIn == null || _busy) return;
            // The new state is the opposite of the current one as reported by the add-in, not as
            // shown in the row.
            bool disable = !addIn.IsPluginDisabled(r.PluginId);
            // On failure the list is not refreshed and only a status message is shown.
            if (!addIn.SetPluginDisabled(r.PluginId, disable))
            {
                _lblStatus.Text = (disable ? "停用" : "启用") + "失败，详见日志";
                return;
            }
            await RefreshListAsync();
            _lblStatus.Text = r.Name + (disable ? " 已停用" : " 已启用");
        }

        private async void OnSyncLoginClick(object sender, EventArgs e)
        {
            var addIn = AddIn.Current;
            if (addIn == null) return;
            // A false result stops here without setting busy; the user has to sign in through the
            // market pane and click sync again.
            if (!addIn.RequestTokenFromMarketPage())
            {
                _lblStatus.Text = "市场页未就绪：已打开市场窗格，请在其中登录后再次同步";
                return;
            }
            SetBusy(true, "正在同步登录态与授权…");
            // The permission refresh runs off the UI thread; the list is reloaded once busy has
            // been cleared.
            await Task.Run(() => addIn.RefreshPermissionsFromServer());
            SetBusy(false, "登录态已同步");
            await RefreshListAsync();
        }

        /// <summary>
        /// The five action buttons sit in a row at y 100, just below the 84-pixel header, above a
        /// 680×300 details list whose five columns match the array built in RefreshListAsync.
        /// </summary>
        private void InitializeComponent()
        {
            _header = new GradientHeader();
            _list = new ListView();
            _lblStatus = new Label();
            _btnRefresh = new AccentButton();
            _btnInstall = new AccentButton();
            _btnToggle = new AccentButton();
            _btnSyncLogin = new AccentButton();
            _btnMarket = new AccentButton();
            SuspendLayout();

            _header.Dock = DockStyle.Top;
            _header.Height = 84;
            _header.IconChar = "⬆";
            _header.Title = "插件管理";
            _header.Subtitle = "市场插件 · 安装 / 更新 / 停用";

            _list.Location = new Point(20, 144);
            _list.Size = new Size(680, 300);
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Columns.Add("插件", 200);
            _list.Columns.Add("插件 ID", 170);
            _list.Columns.Add("当前版本", 100);
            _list.Columns.Add("最新版本", 100);
            _list.Columns.Add("状态", 90);

            _btnInstall.Location = new Point(20, 100);
            _btnInstall.Size = new Size(96, 32);
            _btnInstall.Text = "安 装";

            _btnToggle.Ghost = true;
            _btnToggle.Location = new Point(124, 100);
            _btnToggle.Size = new Size(96, 32);
            _btnToggle.Text = "停 用";

            _btnRefresh.Ghost = true;
            _btnRefresh.Location = new Point(228, 100);
            _btnRefresh.Size = new Size(96, 32);
            _btnRefresh.Text = "刷 新";

            _btnSyncLogin.Ghost = true;
            _btnSyncLogin.Location = new Point(480, 100);
            _btnSyncLogin.Size = new Size(108, 32);
            _btnSyncLogin.Text = "同步登录态";

            _btnMarket.Ghost = true;
            _btnMarket.Location = new Point(596, 100);
            _btnMarket.Size = new Size(104, 32);
            _btnMarket.Text = "打开市场";

            _lblStatus.Location = new Point(20, 452);
            _lblStatus.Size = new Size(680, 22);
            _lblStatus.ForeColor = Color.FromArgb(156, 163, 175);
            _lblStatus.AutoEllipsis = true;

            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(249, 250, 251);
            ClientSize = new Size(720, 484);
            Controls.Add(_lblStatus);
            Controls.Add(_list);
            Controls.Add(_btnMarket);
            Controls.Add(_btnSyncLogin);
            Controls.Add(_btnRefresh);
            Controls.Add(_btnToggle);
            Controls.Add(_btnInstall);
            Controls.Add(_header);
            DoubleBuffered = true;
            Font = new Font("微软雅黑", 9f);
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            Name = "PluginManageForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "插件管理";
            ResumeLayout(false);
        }

        private GradientHeader _header;
        private ListView _list;
        private Label _lblStatus;
        private AccentButton _btnRefresh;
        private AccentButton _btnInstall;
        private AccentButton _btnToggle;
        private AccentButton _btnSyncLogin;
        private AccentButton _btnMarket;
    }
}
