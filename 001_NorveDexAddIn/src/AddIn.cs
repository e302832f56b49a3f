/*
 * Serves as the Excel-DNA add-in entry point: AutoOpen captures a UI synchronization context and
 * hands an ordered list of startup steps to a bootstrapper, each step filling shared fields
 * (settings, host proxy, load manager, marketplace client, plugin folder) that later steps,
 * commands and timers depend on. Pool-thread timers send licence heartbeats and run plugin and
 * button DLL update checks and function-data sync. Login, marketplace hand-off, logout and HTTP
 * 401 handling rewrite _token and _username, then make the load manager rescan or unload plugins
 * and refresh the ribbon. Background dialogs are posted through the captured context; AutoClose
 * stops everything.
 */
using NorveDex.Platform.Hosting;
using NorveDex.Platform.PluginManagement;
using NorveDex.Platform.Ribbon;
using NorveDex.Platform.Security;
using NorveDex.Platform.Update;
using NorveDex.Platform.Marketplace;
using NorveDex.Platform.Licensing;
using NorveDex.Platform.Theme;
using NorveDex.Platform.Database;
using NorveDex.AddIn.HostUpdate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Serilog;
using ExcelDna.Integration;
using NorveDex.Platform.Contracts;
using Timer = System.Threading.Timer;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 深爱宿主入口（ExcelDna.AddIn）
    /// 负责启动流程的完整串联：
    /// AssemblyResolver → AppSettings → Log → Security → MarketplaceManager → LoadManager
    /// </summary>
    public class AddIn : IExcelAddIn
    {
        /// <summary>
        /// Created in InitLoadManager and reached only through the open and close callbacks handed
        /// to the host proxy.
        /// </summary>
        private ManagementFormHost _managementFormHost;

        /// <summary>当前宿主入口实例</summary>
        internal static AddIn Current { get; private set; }
        /// <summary>
        /// Host proxy built from the startup settings; permission, application, theme, ribbon and
        /// management-form providers are attached to it in InitLoadManager, and both the load
        /// manager and the management form host receive it.
        /// </summary>
        private HostImpl _host;
        /// <summary>
        /// Central plugin loader; null until the load-manager startup step has run, which is why
        /// the public and internal entry points check it before use.
        /// </summary>
        private LoadManager _loadManager;
        /// <summary>
        /// Set back to null when Start throws, so AutoClose skips stopping a host that never
        /// started.
        /// </summary>
        private AiApiHost _aiApiHost;
        /// <summary>
        /// Every instance comes from CreateMarketplaceManager so its 401 responses reach
        /// InvalidateSession; SyncAfterLogin creates one only if startup never did.
        /// </summary>
        private MarketplaceManager _marketplaceManager;
        private UpdateChecker _updateChecker;
        private NorveDex.Platform.Ribbon.UIManager _uiManager;
        /// <summary>
        /// Plugin update-check timer; its period comes from the UpdateCheckInterval setting.
        /// </summary>
        private Timer _updateTimer;
        /// <summary>
        /// Null or empty means logged out (see IsLoggedIn). Written by login, marketplace hand-off,
        /// logout and InvalidateSession, and read from timer and pool threads.
        /// </summary>
        private string _token;
        private string _username = string.Empty;
        private Timer _licenseTimer;
        private Timer _dataSyncTimer;
        /// <summary>
        /// UTC time of the last successful heartbeat, persisted to heartbeat.state so the offline
        /// period can still be judged after a restart; null when none is known.
        /// </summary>
        private DateTime? _lastHeartbeatUtc;
        private Timer _buttonDllUpdateTimer;
        /// <summary>
        /// Snapshot read once at startup; user-facing commands call LoadHostSettings again instead
        /// of relying on it.
        /// </summary>
        private Dictionary<string, string> _hostSettings;
        /// <summary>
        /// Resolved in InitLoadManager and null before that, so Logout, InvalidateSession and
        /// GetLocalPluginName fall back to resolving the folder from freshly read settings.
        /// </summary>
        private string _pluginBaseDir;
        /// <summary>
        /// Marketplace address fixed at startup; the button DLL and function-data timers use it.
        /// </summary>
        private string _marketplaceUrl;

        /// <summary>类型首次使用前注册程序集解析器</summary>
        static AddIn()
        {
            // Running the registration in the static constructor places it before any instance
            // member of the class executes, including AutoOpen.
            AssemblyResolver.Register();
        }

        /// <summary>
        /// 为市场管理器创建实例并挂接统一的 HTTP 401 事件
        /// （会话失效处理由 InvalidateSession 负责）
        /// </summary>
        private MarketplaceManager CreateMarketplaceManager(string serverUrl, string token)
        {
            var mgr = new MarketplaceManager(serverUrl, token);
            // The handler only forwards a fixed reason; InvalidateSession itself marshals the
            // cleanup to the UI thread, so the event may fire on any thread.
            mgr.Unauthorized += () => InvalidateSession("HTTP 401");
            return mgr;
        }

        /// <summary>宿主当前持有的会话 Token（供 UI/市场调用使用）</summary>
        internal string CurrentToken => _token;

        /// <summary>宿主当前登录用户名（可能为空）</summary>
        internal string CurrentUsername => _username;

        /// <summary>宿主是否已登录（用于“需要登录才显示插件附加功能”）</summary>
        internal bool IsLoggedIn => !string.IsNullOrEmpty(_token);

        /// <summary>
        /// Plugin id to latest marketplace version, case-insensitive. RefreshLatestVersionsCache
        /// swaps in a fully built map, so GetRemoteLatestVersion sees either the old or the new
        /// set; until the first successful refresh every lookup returns null.
        /// </summary>
        private Dictionary<string, string> _latestVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // PluginId -> 最新版本缓存

        /// <summary>插件加载入口：初始化配置与日志后执行启动流水线</summary>
        public void AutoOpen()
        {
            // Settings are initialized before anything is logged and before Current is published
            // for other callers.
            AppSettings.Initialize();
            Log.Information("=== AddIn.AutoOpen 开始 ===");
            Current = this;
            // Captured on the thread running AutoOpen, or a new Windows Forms context when that
            // thread has none. The static field is shared with RunOnUi, UiMessageBoxAsync and
            // UiConfirmAsync, which create a context themselves only if this line has not run.
            _uiSyncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            Log.Information("UI SynchronizationContext 已捕获: {Ctx}", _uiSyncContext.GetType().Name);

            try
            {
                // Failures of individual steps go to the bootstrapper's callback; this catch sees
                // only exceptions escaping the bootstrapper itself and reports them in an error
                // dialog.
                RunStartupPipeline();
                Log.Information("=== AddIn.AutoOpen 完成 ===");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "=== AddIn.AutoOpen 失败 ===");
                UiDialog.Error(null,
                    "初始化失败",
                    "深爱初始化异常，请查看日志文件获取详细信息。\n\n" + "详细原因：" + ex.Message);
            }
        }

        /// <summary>以文本列表展示市场中的可用插件</summary>
        public async void ShowMarketplace()
        {
            Log.Information("ShowMarketplace");
            // async void, so no caller can observe an exception; every path ends in a message box
            // or a log entry instead.
            try
            {
                if (_marketplaceManager == null)
                {
                    await UiMessageBoxAsync("市场管理器未初始化。", "深爱");
                    return;
                }

                // ConfigureAwait(false) lets the continuation resume on a pool thread, which is
                // why each message below goes through UiMessageBoxAsync rather than showing a
                // dialog directly.
                var resp = await _marketplaceManager.GetAvailablePluginsAsync(1, 50).ConfigureAwait(false);
                if (resp?.Plugins == null || resp.Plugins.Count == 0)
                {
                    await UiMessageBoxAsync("暂无可用的插件。", "深爱");
                    return;
                }

                var sb = new StringBuilder();
                // Only page 1 with up to 50 entries is listed, while the header shows resp.Total,
                // so the stated count can exceed the entries printed.
                sb.AppendLine(string.Format("共 {0} 个可用插件：\n", resp.Total));
                foreach (var p in resp.Plugins)
                {
                    sb.AppendLine("  • " + p.Name + " (v" + p.Version + ")");
                    sb.AppendLine("    ID: " + p.PluginId);
                    sb.AppendLine("    " + p.Description);
                    sb.AppendLine("    权限要求: " + p.RequiredLevel);
                    sb.AppendLine();
                }
                await UiMessageBoxAsync(sb.ToString(), "应用市场");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ShowMarketplace 失败");
                await UiMessageBoxAsync("无法连接市场服务器：" + ex.Message + "\n请确认 MockServer 已启动。", "深爱");
            }
        }

        /// <summary>按当前宿主选择 Excel 或 WPS 兼容检测</summary>
        private void DetectHost()
        {
            // Exactly one check runs: the Excel one when ExcelCompat reports Excel, otherwise the
            // WPS version check.
            if (ExcelCompat.IsExcel)
            {
                ExcelCompat.EnsureExcelCompat();
                Log.Information("Excel 兼容检测完成, IsExcel=true");
                return;
            }

            WpsCompat.EnsureWpsVersionCompat();
            Log.Information("WPS 兼容检测完成, IsET=true");
        }

        /// <summary>初始化密钥与 Token</summary>
        private void InitSecurity()
        {
            // Keys live in a config folder under roaming AppData; KeyManager is initialized before
            // the token and username are loaded.
            string configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorveDex",
                "config");

            KeyManager.Initialize(configDir);
            Log.Information("密钥初始化完成, configDir={Dir}", configDir);

            // LoadToken turns any read failure into null, so a broken token store starts the
            // add-in logged out instead of failing this step.
            _token = LoadToken();
            _username = TokenManager.LoadUsername();
            Log.Information("Token 加载完成, hasToken={HasToken}, user={User}", !string.IsNullOrEmpty(_token), _username);
        }

        /// <summary>检测待生效更新（清理旧文件等），供“重启后生效”场景使用</summary>
        private void DetectPendingUpdates()
        {
            // This step runs before the load manager exists, so files recorded by an earlier
            // update are removed before any plugin is scanned.
            CleanupOldFiles();
            Log.Information("待生效更新检测完成");
        }

        /// <summary>清理上次更新遗留的待删除旧文件</summary>
        private void CleanupOldFiles()
        {
            try
            {
                var runtimeDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NorveDex", "runtime");
                // No runtime folder means no recorded update state, so there is nothing to clean.
                if (!Directory.Exists(runtimeDir)) return;

                var stateManager = new UpdateStateManager(runtimeDir, Log.Logger);
                var state = stateManager.Load();
                if (state != null && state.PendingFiles != null && state.PendingFiles.Count > 0)
                {
                    Log.Information("发现 {Count} 个待清理旧文件", state.PendingFiles.Count);
                    // Each file is deleted on its own: a failure is logged and the loop continues,
                    // and the saved state is cleared after the loop regardless of individual
                    // failures.
                    foreach (var file in state.PendingFiles)
                    {
                        try
                        {
                            if (File.Exists(file))
                            {
                                File.Delete(file);
                                Log.Information("已清理旧文件: {File}", file);
                            }
                        }
                        catch (Exception ex) { Log.Warning(ex, "清理旧文件失败: {File}", file); }
                    }
                    stateManager.Clear();
                    Log.Information("待生效更新已清理完成");
                }
            }
            catch (Exception ex) { Log.Warning(ex, "CleanupOldFiles 失败"); }
        }

        /// <summary>加载宿主设置并创建宿主代理实例</summary>
        private void LoadHostProxy()
        {
            // This dictionary is the source of the plugin folder, marketplace address and update
            // interval used by later startup steps.
            _hostSettings = LoadHostSettings();
            Log.Information("宿主设置加载完成");

            _host = new HostImpl(_hostSettings, Log.Logger);
            Log.Information("宿主代理初始化完成");
        }

        /// <summary>初始化 CTP 工厂 + UI 管理器</summary>
        private void InitUiManagers()
        {
            // Prepares the task-pane factory behind the CTPManager calls elsewhere in this class,
            // then the ribbon UI manager that AutoClose later clears.
            CTPManager.Instance.InitCTPFactory();
            Log.Information("CTP 工厂初始化完成");

            _uiManager = new NorveDex.Platform.Ribbon.UIManager(Log.Logger);
            Log.Information("UI 管理器初始化完成");
        }

        /// <summary>创建加载管理器并注入各类宿主回调</summary>
        private void InitLoadManager()
        {
            // Resolving the plugin folder also creates it when missing, so the load manager always
            // receives an existing directory.
            _pluginBaseDir = GetPluginBaseDir(_hostSettings);
            _loadManager = new LoadManager(_host, _pluginBaseDir, Log.Logger);

            // 宿主版本来自 HostUpdatePaths
            _loadManager.HostVersion = NorveDex.AddIn.HostUpdate.HostUpdatePaths.GetHostVersion();
            Log.Information("宿主版本已注入: HostVersion={V}", _loadManager.HostVersion);

            // UDF 快照/注销通道
            _loadManager.UdfSnapshotProvider = () => _host.GetRegisteredUdfs();
            // Both callbacks call _host when the load manager invokes them, so they act on the
            // live UDF registration rather than on a copy taken here.
            _loadManager.UdfRemover = items => _host.RemoveUdfs(items);
            Log.Information("UDF 快照/注销通道已注入");

            // 子包全部加载完成后，把 UDF 定义注册到宿主
            _loadManager.PluginsLoaded += RegisterPluginUdfs;
            // Reflects the token loaded in InitSecurity; login, logout and session invalidation
            // update it afterwards.
            _loadManager.IsAuthenticated = IsLoggedIn;
            Log.Information("加载管理器授权状态: IsAuthenticated={Auth}", _loadManager.IsAuthenticated);

            // 注入权限查询回调（子包通过 IHostProxy.GetPermission 查询时由此返回）
            _host.SetPermissionProvider(pid => _loadManager.GetPermissionByPluginId(pid));
            Log.Information("权限查询回调已注入");

            // 注入当前宿主 Application 提供者（子包通过 IHostProxy.GetApplication 获取）
            _host.SetApplicationProvider(() => ExcelDnaUtil.Application);
            Log.Information("Application 提供者已注入");

            // 主题服务：宿主加载主题设置，向子包暴露稳定接口
            ThemeSettingsManager.Initialize();
            // Theme settings are initialized before the provider is registered, so the first
            // plugin request already gets the current JSON.
            _host.SetThemeSettingsProvider(() => ThemeSettingsManager.CurrentJson);
            Log.Information("主题设置提供者已注入，当前主题 Name={Name}", ThemeSettingsManager.Current.Name);

            _host.SetThemeServiceProvider(() => ThemeService.Default);
            Log.Information("主题服务提供者已注入");

            // 功能区刷新回调
            _host.SetRibbonRefreshProvider(RibbonUI.TryRefresh);
            Log.Information("功能区刷新通道已注入");


            // 管理窗体提供者：子包通过宿主请求打开/关闭管理窗体
            _managementFormHost = new ManagementFormHost(_host, Log.Logger);
            // Open receives a plugin id and a JSON path; close receives only the plugin id. Both
            // go to the one ManagementFormHost created just above.
            _host.SetManagementFormProvider(
                (pluginId, jsonPath) => _managementFormHost.Open(pluginId, jsonPath),
                pluginId => _managementFormHost.Close(pluginId));
            Log.Information("管理窗体提供者已注入");

            // 数据库迁移器
            _loadManager.DataMigrator = MigrationRunner.MigrateToLatest;
            Log.Information("数据库迁移器已注入加载管理器");
        }

        /// <summary>创建 MarketplaceManager 并评估许可证与心跳状态</summary>
        private void InitMarketplaceAndLicense()
        {
            // A missing or empty MarketplaceUrl setting falls back to the built-in default
            // address.
            _marketplaceUrl = GetHostSetting(_hostSettings, "MarketplaceUrl", "https://market.example");
            _marketplaceManager = CreateMarketplaceManager(_marketplaceUrl, _token);
            Log.Information("市场管理器初始化完成, url={Url}", _marketplaceUrl);

            // 先加载本地许可证以得到 HasVerifiedLicense
            _loadManager.RefreshPermissions();
            Log.Information("许可证加载完成, hasVerifiedLicense={Has}", _loadManager.HasVerifiedLicense);

            // With no saved heartbeat this is null; it goes into Evaluate together with the
            // trusted clock, the constant 7 and the verified-licence flag.
            _lastHeartbeatUtc = LoadHeartbeatState();

            // 依据上次心跳时间与本地许可证决定授权状态
            _loadManager.CurrentLicenseState = LicenseHeartbeat.Evaluate(
                _lastHeartbeatUtc,
                TrustedClock.UtcNow,
                7,
                _loadManager.HasVerifiedLicense);
            Log.Information("授权状态评估: State={State}, lastHeartbeat={Last}",
                _loadManager.CurrentLicenseState, _lastHeartbeatUtc);
        }

        /// <summary>启动时同步免费插件集合</summary>
        private void SyncFreePlugins()
        {
            // A failed refresh leaves the previous version map in place and does not fail the
            // startup step.
            try { RefreshLatestVersionsCache(); }
            catch (Exception ex) { Log.Warning(ex, "启动时同步免费插件集合失败（沿用旧缓存）"); }
        }

        /// <summary>扫描 Plugins 目录并按当前授权状态加载子插件</summary>
        private void ScanAndLoadPlugins()
        {
            // 先落位待应用的按钮 DLL 更新，再扫描加载
            try
            {
                // Pending button DLL updates are placed before ScanAndLoad so the scan sees the
                // replaced files; if applying them throws, the scan still runs.
                int applied = ButtonDllUpdater.ApplyPendingAll(_pluginBaseDir, Log.Logger);
                if (applied > 0) Log.Information("[ButtonDllUpdater] 启动早期落位 pending 更新 {Count} 个", applied);
            }
            catch (Exception ex) { Log.Warning(ex, "[ButtonDllUpdater] 启动早期应用 pending 失败（不影响加载）"); }

            _loadManager.ScanAndLoad();
            Log.Information("加载管理器初始化完成, pluginBaseDir={Dir}", _pluginBaseDir);
        }

        /// <summary>启动辅助服务：心跳定时器、AI API Host、更新检查器与数据同步</summary>
        private void StartAuxServices()
        {
            // 心跳定时器周期性同步授权并发送心跳
            StartLicenseHeartbeat(_pluginBaseDir);
            // 启动 AI API Host（127.0.0.1 上的 HTTP 服务，供后台通信）
            try
            {
                // The AI host is given the same load manager, so it works against the plugin set
                // loaded here; a start failure is logged and the add-in keeps running.
                _aiApiHost = new AiApiHost(_loadManager, Log.Logger);
                _aiApiHost.Start();
                Log.Information("AI API Host 已启动, 监听 http://127.0.0.1:28765/");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AI API Host 启动失败（不影响主插件功能）");
                _aiApiHost = null;
            }

            // The updater executable path is built from the application base directory.
            var updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorveDex.Updater.exe");
            _updateChecker = new UpdateChecker(_pluginBaseDir, updaterPath, Log.Logger);

            StartUpdateTimer(_hostSettings);
            Log.Information("更新检查器初始化完成");

            // 按钮 DLL 自动更新定时器：启动后约 6 分钟首次检查，之后每 60 分钟检查一次
            StartButtonDllUpdateTimer();

            // 发布宿主 Application 对象，供 UDF 定位当前进程的 Application
            try
            {
                // Stores the application object in an AppDomain-wide data slot under a fixed name,
                // where code holding no reference to this class can read it.
                AppDomain.CurrentDomain.SetData("NorveDex.HostApplication", ExcelDnaUtil.Application);
                Log.Information("[AddIn] 已发布 HostApplication（供 UDF 定位当前进程的 Application）");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[AddIn] 发布 HostApplication 失败");
            }

            // 通知宿主就绪
            _loadManager.NotifyHostReady();

            // 函数数据定时同步：启动时延迟 5 秒执行一次，之后每 30 天执行一次；后台静默执行，不阻塞主流程
            StartDataSyncTimer(_marketplaceUrl);
        }

        /// <summary>按钮 DLL 自动更新定时器：启动后约 6 分钟首次检查，之后每 60 分钟检查一次</summary>
        private void StartButtonDllUpdateTimer()
        {
            try
            {
                // Falls back to reading the setting again when _marketplaceUrl was never set, for
                // example if the marketplace step failed.
                var serverUrl = _marketplaceUrl;
                if (string.IsNullOrWhiteSpace(serverUrl))
                {
                    serverUrl = GetHostSetting(_hostSettings, "MarketplaceUrl", "https://market.example");
                }

                // dueTime 6*60*1000 = 360,000 ms (six minutes), period 60*60*1000 = 3,600,000 ms
                // (one hour). The callback runs on a pool thread and reads _pluginBaseDir at each
                // tick; exceptions are logged and the next tick tries again.
                _buttonDllUpdateTimer = new Timer(delegate(object _)
                {
                    try
                    {
                        int n = ButtonDllUpdater.CheckAll(serverUrl, _pluginBaseDir, Log.Logger);
                        if (n > 0) Log.Information("[ButtonDllUpdater] 本次定时检查直接落位 {Count} 个 DLL", n);
                    }
                    catch (Exception ex) { Log.Warning(ex, "[ButtonDllUpdater] 定时检查异常（下一次周期重试）"); }
                }, null, dueTime: 6 * 60 * 1000, period: 60 * 60 * 1000);
                Log.Information("按钮 DLL 自动更新定时器已启动, url={Url}", serverUrl);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "按钮 DLL 自动更新定时器启动失败（不影响主插件功能）");
            }
        }

        /// <summary>定位 HostSettings.json：AppData 优先，其次宿主目录</summary>
        private string ResolveHostSettingsPath()
        {
            // Lookup order is roaming AppData, then the add-in base directory. When neither file
            // exists the AppData path is still returned, and LoadHostSettings' existence check
            // then yields an empty dictionary.
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorveDex", "HostSettings.json");
            if (File.Exists(appDataPath))
            {
                Log.Information("使用 HostSettings.json: {Path}", appDataPath);
                return appDataPath;
            }

            var baseDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSettings.json");
            if (File.Exists(baseDirPath))
            {
                Log.Information("使用 HostSettings.json（宿主目录兜底）: {Path}", baseDirPath);
                return baseDirPath;
            }

            return appDataPath;
        }

        /// <summary>重新读取宿主设置（每次调用都重新读取 HostSettings.json）</summary>
        private Dictionary<string, string> LoadHostSettings()
        {
            // Case-insensitive keys, so MarketplaceUrl and marketplaceurl read the same entry.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var configPath = ResolveHostSettingsPath();
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    // 简单 JSON 解析（仅支持 key-value 对象）
                    var lines = json.Replace("\r", " ").Replace("\n", " ").Trim().Trim('{', '}').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // The text is flattened to one line, stripped of its outer braces and split on
                    // commas; each piece is split at its first colon. Example:
                    // "UpdateCheckInterval": "01:00:00" gives key UpdateCheckInterval and value
                    // 01:00:00, because only the first colon separates key from value and the
                    // quotes are trimmed. A repeated key keeps its last value.
                    foreach (var line in lines)
                    {
                        var idx = line.IndexOf(':');
                        if (idx > 0)
                        {
                            var key = line.Substring(0, idx).Trim().Trim('"', ' ', '{', '}');
                            var val = line.Substring(idx + 1).Trim().Trim('"', ' ', '}', '\n', '\r');
                            if (!string.IsNullOrEmpty(key))
                                settings[key] = val;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception returns whatever entries were collected before it, and callers then
                // apply their own defaults for the rest.
                Log.Warning(ex, "HostSettings.json 加载失败，使用默认值");
            }

            return settings;
        }

        /// <summary>从 HostSettings 中读取字符串配置（读不到时回落默认值）</summary>
        private string GetHostSetting(Dictionary<string, string> settings, string key, string defaultValue)
        {
            string val;
            // A present but empty value counts as missing: "PluginBaseDir": "" returns the
            // default, as does a null dictionary.
            if (settings != null && settings.TryGetValue(key, out val) && !string.IsNullOrEmpty(val))
                return val;
            return defaultValue;
        }

        /// <summary>
        /// 取得插件目录：HostSettings.PluginBaseDir 优先，否则回退 AppData\NorveDex\Plugins。
        /// </summary>
        private string GetPluginBaseDir(Dictionary<string, string> settings)
        {
            // Without a configured folder the Plugins folder under roaming AppData is used. Since
            // the folder is created when absent, even read-only callers such as
            // GetLocalPluginVersion may create it.
            var configured = GetHostSetting(settings, "PluginBaseDir", string.Empty);
            if (string.IsNullOrEmpty(configured))
            {
                configured = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NorveDex",
                    "Plugins");
            }

            if (!Directory.Exists(configured))
            {
                Directory.CreateDirectory(configured);
            }

            return configured;
        }

        /// <summary>启动授权心跳定时器（首次 5s 后触发）</summary>
        private void StartLicenseHeartbeat(string pluginBaseDir)
        {
            try
            {
                // A second call replaces the existing heartbeat timer instead of adding another
                // one.
                if (_licenseTimer != null)
                {
                    _licenseTimer.Dispose();
                    _licenseTimer = null;
                }

                // 首次：启动 5s 后立即执行一次同步（拉取许可证与吊销清单）
                // 后续：每 4 小时周期同步，防止长时间运行后吊销命令无法及时下达
                _licenseTimer = new Timer(_ =>
                {
                    try
                    {
                        RefreshLicensesFromServer(pluginBaseDir);
                    }
                    catch (Exception ex) { Log.Warning(ex, "授权心跳执行失败"); }
                }, null, TimeSpan.FromSeconds(5), TimeSpan.FromHours(4));
                // The first run comes 5 seconds after start, then every 4 hours; the callback's
                // own catch keeps a failure inside the timer thread.
                Log.Information("授权心跳定时器已启动, 周期={Hours}h", 4);
            }
            catch (Exception ex) { Log.Warning(ex, "授权心跳定时器启动失败"); }
        }

        /// <summary>启动函数数据定时同步：首次延迟 5 秒后执行，之后每 30 天执行一次。后台静默执行，不阻塞主流程</summary>
        private void StartDataSyncTimer(string marketplaceUrl)
        {
            try
            {
                // As with the heartbeat timer, a previous sync timer is disposed before a new one
                // is created.
                if (_dataSyncTimer != null)
                {
                    _dataSyncTimer.Dispose();
                    _dataSyncTimer = null;
                }

                _dataSyncTimer = new Timer(_ =>
                {
                    try
                    {
                        // The sync is awaited synchronously on the timer's pool thread; the first
                        // run is 5 seconds after start, then every 30 days.
                        var changed = FunctionDataSync.SyncAsync(marketplaceUrl, Log.Logger)
                            .GetAwaiter().GetResult();
                        Log.Information("[AddIn] 函数数据同步完成, 更新文件数={Changed}", changed);
                    }
                    catch (Exception ex) { Log.Warning(ex, "[AddIn] 函数数据同步失败"); }
                }, null, TimeSpan.FromSeconds(5), TimeSpan.FromDays(30));
                Log.Information("函数数据同步定时器已启动, 周期=30d");
            }
            catch (Exception ex)
            {
                // If creating the timer fails, one sync is started on the pool without being
                // awaited, and no periodic runs follow.
                Log.Warning(ex, "函数数据同步定时器启动失败");
                // 定时器失败时降级：直接同步一次
                Task.Run(() => FunctionDataSync.SyncAsync(marketplaceUrl, Log.Logger));
            }
        }

        /// <summary>基于机器名+用户名的 SHA256，截取前 16 位小写 hex 作为稳定设备标识</summary>
        private static string GetDeviceId()
        {
            try
            {
                // Hashes "machine|user" with SHA-256 and keeps the first 8 of the 32 bytes as 16
                // lowercase hex characters, so the same machine and account always yield the same
                // id; any failure returns the literal unknown.
                var raw = Environment.MachineName + "|" + Environment.UserName;
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder(16);
                    for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2")); // 前 8 字节 = 16 hex 字符
                    return sb.ToString();
                }
            }
            catch { return "unknown"; }
        }

        /// <summary>心跳状态文件路径（持久化"上次成功心跳"时间，进程重启后仍可判定离线时长）</summary>
        private static string GetHeartbeatStatePath()
        {
            // The runtime folder is created on demand, so SaveHeartbeatState can write without
            // checking for it.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorveDex", "runtime");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "heartbeat.state");
        }

        /// <summary>加载上次成功心跳时间（文件内容为 ISO-8601 UTC 时间）；文件缺失或损坏返回 null</summary>
        private static DateTime? LoadHeartbeatState()
        {
            try
            {
                var path = GetHeartbeatStatePath();
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path).Trim();
                DateTime parsed;
                // RoundtripKind keeps the zone information written by the round-trip "o" format
                // and the result is normalised to UTC; unparseable text returns null just like a
                // missing file.
                if (DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
                    return parsed.ToUniversalTime();
                return null;
            }
            catch (Exception ex) { Log.Warning(ex, "读取心跳状态失败"); return null; }
        }

        /// <summary>把当前 _lastHeartbeatUtc 写回磁盘（成功心跳后调用）</summary>
        private void SaveHeartbeatState()
        {
            // Nothing is written while no heartbeat time is known.
            if (!_lastHeartbeatUtc.HasValue) return;
            try { File.WriteAllText(GetHeartbeatStatePath(), _lastHeartbeatUtc.Value.ToString("o")); }
            catch (Exception ex) { Log.Warning(ex, "写入心跳状态失败"); }
        }

        /// <summary>周期心跳：向市场发送心跳，成功则更新许可证与本地状态并重扫插件；
        /// 失败则按离线宽限期重评状态，必要时降级并卸载受限插件</summary>
        internal void RefreshLicensesFromServer(string pluginBaseDir)
        {
            // Skipped without a token or before the marketplace client and load manager exist;
            // callers are the heartbeat timer, SyncAfterLogin and RefreshPermissionsFromServer.
            if (string.IsNullOrEmpty(_token) || _marketplaceManager == null || _loadManager == null)
            {
                Log.Information("未登录或未初始化，跳过授权心跳");
                return;
            }

            try
            {
                // 提交当前已安装的插件列表
                var loadedIds = _loadManager.GetInstalledPluginIds();
                // Blocks the calling thread on the network call, sending the device id, host
                // version and installed plugin ids.
                var result = _marketplaceManager.HeartbeatAsync(GetDeviceId(), HostUpdatePaths.GetHostVersion(), loadedIds).GetAwaiter().GetResult();
                if (result.Success)
                {
                    // 用服务端时间校准本地时钟
                    TrustedClock.SyncServerTime(result.ServerTime);

                    // Ids are collected before SaveLicenses replaces the local set, so the
                    // revocation check below compares against the licences this machine held
                    // before the server's reply.
                    var localLicenseIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var existing in _loadManager.GetVerifiedLicenses())
                    {
                        if (existing != null && !string.IsNullOrEmpty(existing.LicenseId)) localLicenseIds.Add(existing.LicenseId);
                    }

                    _loadManager.SaveLicenses(result.Licenses);
                    // The heartbeat time is recorded and persisted only on success; the failure
                    // branch measures the offline period from it.
                    _lastHeartbeatUtc = DateTime.UtcNow;
                    SaveHeartbeatState();

                    // 检测本地持有的许可证是否被吊销 → 必要时强制卸载（吊销清单为历史记录，只吊本机持有的）
                    if (result.Revoked != null && result.Revoked.Count > 0)
                    {
                        // Only revoked ids that match a local licence count. Example: Revoked =
                        // {A, B} and local = {B, C} gives 1, so all plugins are unloaded; Revoked
                        // = {A} alone is only logged.
                        int revokedLocal = 0;
                        foreach (var id in result.Revoked)
                            if (localLicenseIds.Contains(id)) revokedLocal++;

                        if (revokedLocal > 0)
                        {
                            Log.Warning("本机持有的 {Count} 条许可证已被吊销，重新加载插件", revokedLocal);
                            _loadManager.ShutdownAll();
                        }
                        else
                        {
                            Log.Information("服务端吊销清单 {Count} 条均非本机持有（历史记录），忽略", result.Revoked.Count);
                        }
                    }

                    // 权限可能变化 → 重置为 Valid，重刷权限并重新扫描加载
                    _loadManager.CurrentLicenseState = LicenseState.Valid;
                    // Set to Valid before RefreshPermissions and ScanAndLoad so that loading uses
                    // the restored state rather than an earlier Grace or Degraded state.
                    _loadManager.RefreshPermissions();
                    // The rescan loads whatever the refreshed permissions allow, which also
                    // reloads plugins after a revocation-triggered ShutdownAll.
                    _loadManager.ScanAndLoad();

                    // 插件按权限加载完成后，重新落盘 Ribbon 分组缓存
                    try
                    {
                        // The ribbon group cache is written after plugins have loaded; the host
                        // kind passed is "excel" in Excel and null otherwise.
                        var hostKind = ExcelCompat.IsExcel ? "excel" : null;
                        new NorveDex.Platform.Ribbon.UIManager(Log.Logger, hostKind).SaveRibbonCacheFromRegistry(pluginBaseDir);
                    }
                    catch (Exception ex) { Log.Warning(ex, "刷新 Ribbon 分组缓存失败"); }
                    Log.Information("授权心跳完成: licenses={L}, revoked={R}, state={State}", result.Licenses.Count, result.Revoked?.Count ?? 0, _loadManager.CurrentLicenseState);
                }
                else
                {
                    // 心跳失败：依据上次成功心跳评估离线宽限期；
                    // 已超出宽限期且刚从正常态降级 → 卸载受限插件
                    var evaluated = LicenseHeartbeat.Evaluate(
                        _lastHeartbeatUtc,
                        TrustedClock.UtcNow,
                        7,
                        _loadManager.HasVerifiedLicense);

                    // True only on the transition into Degraded. Example: state Grace and
                    // evaluation Degraded unloads and rescans once; a later failed heartbeat while
                    // already Degraded keeps the state without another unload.
                    bool justDegraded = evaluated == LicenseState.Degraded
                        && _loadManager.CurrentLicenseState != LicenseState.Degraded;

                    _loadManager.CurrentLicenseState = evaluated;
                    Log.Warning("授权心跳失败({Error})，状态={State}", result.Error, evaluated);

                    if (justDegraded)
                    {
                        Log.Warning("已超出离线宽限期，降级为仅试用/免费插件");
                        _loadManager.ShutdownAll();
                        _loadManager.RefreshPermissions();
                        _loadManager.ScanAndLoad();
                    }
                }

                // Both branches end by refreshing the ribbon and notifying the plugin management
                // form with a null plugin id.
                RibbonUI.Refresh();
                PluginManageForm.NotifyPermissionUpdated(null);
            }
            catch (Exception ex) { Log.Warning(ex, "授权心跳执行失败"); }
        }

        /// <summary>启动插件更新检查定时器（间隔取自 HostSettings.UpdateCheckInterval）</summary>
        private void StartUpdateTimer(Dictionary<string, string> settings)
        {
            try
            {
                // Unparseable values or intervals under 60 seconds fall back to six hours.
                // Example: "00:00:30" parses to 30 s, below 60, so 6 h is used; "01:00:00" gives
                // one hour.
                var interval = TimeSpan.TryParse(GetHostSetting(settings, "UpdateCheckInterval", "06:00:00"), out TimeSpan parsed)
                    ? parsed
                    : TimeSpan.FromHours(6);
                if (interval.TotalSeconds < 60) interval = TimeSpan.FromHours(6);

                // The first check runs 5 minutes after start; the marketplace address is read from
                // the settings dictionary passed in at each tick.
                _updateTimer = new Timer(async _ =>
                {
                    await _updateChecker.CheckForUpdatesAsync(
                        GetHostSetting(settings, "MarketplaceUrl", "https://market.example"),
                        CancellationToken.None);
                },
                    null,
                    TimeSpan.FromMinutes(5),
                    interval);

                Log.Information("更新定时器已启动, 间隔={Interval}", interval);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "更新定时器启动失败");
            }
        }

        /// <summary>插件卸载：停止服务与定时器、卸载插件并关闭日志</summary>
        public void AutoClose()
        {
            Log.Information("=== AddIn.AutoClose 开始 ===");
            // The finally block flushes and closes the log whether shutdown succeeded or failed,
            // so nothing should log after this method returns.
            try
            {
                // 关闭 AI API Host
                if (_aiApiHost != null)
                {
                    // A stop error is logged and the field is cleared anyway, before plugins are
                    // unloaded.
                    try { _aiApiHost.Stop(); }
                    catch (Exception ex) { Log.Warning(ex, "AI API Host 停止异常"); }
                    _aiApiHost = null;
                    Log.Information("AI API Host 已停止");
                }

                // 1. 卸载所有插件
                if (_loadManager != null)
                {
                    _loadManager.ShutdownAll();
                    Log.Information("所有插件已卸载");
                }

                // 2. 停止定时器（更新检查 / 授权心跳 / 函数数据同步 / 按钮 DLL 更新）
                if (_updateTimer != null)
                {
                    _updateTimer.Dispose();
                    _updateTimer = null;
                    Log.Information("更新定时器已停止");
                }

                // Each timer is disposed and set to null, so a repeated AutoClose skips it.
                if (_licenseTimer != null) { _licenseTimer.Dispose(); _licenseTimer = null; Log.Information("授权心跳定时器已停止"); }
                if (_dataSyncTimer != null) { _dataSyncTimer.Dispose(); _dataSyncTimer = null; Log.Information("函数数据同步定时器已停止"); }
                if (_buttonDllUpdateTimer != null) { _buttonDllUpdateTimer.Dispose(); _buttonDllUpdateTimer = null; Log.Information("按钮 DLL 自动更新定时器已停止"); }

                // 3. 清理更新检查器
                if (_updateChecker != null)
                {
                    _updateChecker.Dispose();
                    _updateChecker = null;
                    Log.Information("更新检查器已清理");
                }

                // 4. 清理 UI 管理器
                if (_uiManager != null)
                {
                    _uiManager.ClearPluginRibbons();
                    Log.Information("UI 管理器已清理");
                }

                Log.Information("=== AddIn.AutoClose 完成 ===");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "=== AddIn.AutoClose 失败 ===");
            }
            finally
            {
                // 关闭 Serilog 写入队列
                Log.CloseAndFlush();
            }
        }

        /// <summary>打开插件管理窗体（同时在后台预热版本缓存）</summary>
        public void CheckUpdatesNow()
        {
            Log.Information("CheckUpdatesNow → 打开插件管理窗体");

            // 后台预热版本缓存 + UI 线程刷新 Ribbon
            var uiCtx = _uiSyncContext; // 捕获受支持的 UI 线程上下文
            // The context is copied to a local first; the background task posts its ribbon refresh
            // through it, and if no context was ever captured the refresh is skipped.
            Task.Run(() =>
            {
                try
                {
                    RefreshLatestVersionsCache();
                }
                catch (Exception ex) { Log.Warning(ex, "CheckUpdatesNow 后台刷新版本缓存失败"); }

                try
                {
                    uiCtx?.Post(_ => RibbonUI.Refresh(), null);
                }
                catch (Exception ex) { Log.Warning(ex, "CheckUpdatesNow 后台刷新功能区失败"); }
            });

            try
            {
                // 每次打开新窗体前重新读取 HostSettings.json，确保 MarketplaceUrl 配置生效
                var freshSettings = LoadHostSettings();
                // Settings are re-read on every open, so a changed MarketplaceUrl or PluginBaseDir
                // takes effect without a restart.
                var marketUrl = GetHostSetting(freshSettings, "MarketplaceUrl", "https://market.example");
                var freshPluginBaseDir = GetPluginBaseDir(freshSettings);
                // The form gets a token getter instead of the value, so it sees later logins or
                // logouts, and its 401 callback goes through InvalidateSession like the
                // marketplace client.
                var form = new PluginManageForm(
                    marketUrl,
                    () => _token,
                    freshPluginBaseDir,
                    () => InvalidateSession("HTTP 401"));
                // ShowDialog blocks until the form closes while the version cache refresh runs in
                // parallel.
                form.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CheckUpdatesNow 失败");
                UiDialog.Error(null, "插件管理", "插件管理打开失败：" + ex.Message);
            }
        }

        /// <summary>异步执行登录后联动同步，成功后在 UI 线程补充刷新 Ribbon 与市场页（避免阻塞 UI）</summary>
        private async Task StartPostLoginSyncAsync()
        {
            // 捕获本次登录 Token：异步期间若用户已登出或换号，必须放弃本次同步
            var loginToken = _token;
            // The token was snapshotted before any await; after the background sync it is compared
            // with _token again, so a logout or account switch in between skips the UI steps.
            if (string.IsNullOrEmpty(loginToken))
            {
                return;
            }

            try
            {
                // SyncAfterLogin does blocking network and file work, so it runs on the pool; its
                // failures are logged and the steps below still run if the token is unchanged.
                await Task.Run(() => SyncAfterLogin(loginToken));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "登录后联动同步失败");
            }

            if (!string.Equals(_token, loginToken, StringComparison.Ordinal))
            {
                Log.Information("登录态已变化，跳过登录后 UI 刷新");
                return;
            }

            RibbonUI.Refresh();

            // 若市场 CTP 已创建且页面已就绪，立即向其注入登录态
            try
            {
                // Only an already-open pane whose page is ready gets the login state pushed;
                // otherwise nothing is injected here.
                var active = CTPManager.Instance.GetActiveControl();
                if (active != null && active.IsPageReady)
                {
                    active.InjectTokenToPage(_token, _username);
                    Log.Information("已向已打开的市场页面注入登录态");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "向市场页面注入登录态失败");
            }

            // 启动时 Ribbon XML 若未包含插件分组，提示用户重启宿主
            try
            {
                var groupCount = PluginRibbonRegistry.GetGroups().Count;
                Log.Information(
                    "登录后同步完成：插件 Ribbon 分组数={GroupCount}, LastBuildHadPluginGroups={Flag}",
                    groupCount,
                    NorveDex.Platform.Ribbon.UIManager.LastBuildHadPluginGroups);

                // Plugin groups exist but the ribbon built at startup had none, so the user is
                // asked to restart; choosing later leaves everything as it is.
                if (groupCount > 0 && !NorveDex.Platform.Ribbon.UIManager.LastBuildHadPluginGroups)
                {
                    string hostName = ExcelCompat.IsExcel ? "Excel" : "WPS";
                    Log.Warning("Ribbon XML 在启动时未包含插件分组，本次登录后需重启 {Host} 才能显示插件按钮", hostName);

                    // 弹框提示，由用户点击按钮触发重启（避免无预警地强退）
                    bool restart = await UiConfirmAsync(
                        "深爱 · 提示",
                        "插件已加载并完成授权。\n\n" +
                        "由于 " + hostName + " 在启动时已固定功能区结构，插件分组需重启 " + hostName + " 后显示（之后登录/登出即时生效）。\n\n" +
                        "请先保存未保存的工作，然后点击「立即重启」由插件自动完成重启。",
                        okText: "立即重启", cancelText: "稍后重启");
                    if (restart)
                    {
                        await RestartHostToShowPlugins(hostName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "提示 Ribbon 分组状态失败");
            }
        }

        /// <summary>重启宿主以便显示插件分组（Excel 优先 Quit，WPS 起新进程 + 退出旧进程）</summary>
        private async Task RestartHostToShowPlugins(string hostName)
        {
            try
            {
                if (ExcelCompat.IsExcel)
                {
                    // A new Excel process is started first and given 3 seconds before the current
                    // instance quits through a late-bound Quit call. If the application object is
                    // null or Quit throws, the log is flushed and the process exits with code 0.
                    var excelExe = ProbeExcelExe();
                    Log.Information("准备重启 Excel 以显示插件分组: {Exe}", excelExe);
                    Process.Start(new ProcessStartInfo { FileName = excelExe, UseShellExecute = true });
                    await Task.Delay(3000);

                    // 优先优雅退出当前 Excel；失败时直接退出进程
                    try
                    {
                        var app = ExcelDnaUtil.Application;
                        if (app != null)
                        {
                            app.GetType().InvokeMember("Quit",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null, app, null);
                            return;
                        }
                        Log.Warning("Excel 宿主对象为空，改为直接退出进程");
                    }
                    catch (Exception qex)
                    {
                        Log.Warning(qex, "Excel 优雅退出失败，改为直接退出进程");
                    }

                    Log.CloseAndFlush();
                    Environment.Exit(0);
                }

                // WPS ET：拉起新实例后退出当前进程
                var etExe = ProbeWpsEtExe();
                Log.Information("准备重启 WPS ET 以显示插件分组: {Exe}", etExe);
                // Reached only for non-Excel hosts, since the Excel branch either returns or
                // exits. The new et.exe is started, and after 3 seconds the log is flushed and
                // this process exits.
                Process.Start(new ProcessStartInfo { FileName = etExe, UseShellExecute = true });
                await Task.Delay(3000);
                Log.Information("WPS ET 新实例已启动，退出当前进程");
                Log.CloseAndFlush();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "重启 {Host} 显示插件分组失败，请手动重启", hostName);
            }
        }

        /// <summary>探测 Excel EXE 路径（登录后重启 Excel 用）</summary>
        private static string ProbeExcelExe()
        {
            try
            {
                // Checks four fixed locations under Program Files in order (Office16 and Office15,
                // with and without the root folder); otherwise the bare file name is returned for
                // the shell to resolve via PATH.
                var roots = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                var candidates = new[]
                {
                    Path.Combine(roots, "Microsoft Office", "root", "Office16", "EXCEL.EXE"),
                    Path.Combine(roots, "Microsoft Office", "root", "Office15", "EXCEL.EXE"),
                    Path.Combine(roots, "Microsoft Office", "Office16", "EXCEL.EXE"),
                    Path.Combine(roots, "Microsoft Office", "Office15", "EXCEL.EXE"),
                };
                foreach (var c in candidates)
                {
                    if (File.Exists(c)) return c;
                }
            }
            catch (Exception ex) { Log.Warning(ex, "探测 Excel 执行路径失败，使用 PATH 中的 EXCEL.EXE"); }
            return "EXCEL.EXE";
        }

        /// <summary>探测WPS ET执行路径（登录后重启WPS ET用）</summary>
        private static string ProbeWpsEtExe()
        {
            try
            {
                // et.exe is looked for beside the path returned by ProbeXlStart; otherwise the
                // bare name is returned for the shell to resolve.
                var xlStart = HostUpdatePaths.ProbeXlStart();
                if (!string.IsNullOrEmpty(xlStart))
                {
                    var et = Path.Combine(Path.GetDirectoryName(xlStart) ?? string.Empty, "et.exe");
                    if (File.Exists(et)) return et;
                }
            }
            catch (Exception ex) { Log.Warning(ex, "探测 WPS ET 执行路径失败，使用 PATH 中的 et.exe"); }
            return "et.exe";
        }

        /// <summary>显示登录窗口</summary>
        public string ShowLoginAndGetToken()
        {
            Log.Information("显示登录窗口");

            // Settings errors are swallowed so the login form still opens with the default
            // marketplace address.
            var url = "https://market.example";
            try
            {
                var settings = LoadHostSettings();
                url = GetHostSetting(settings, "MarketplaceUrl", url);
            }
            catch { }
            using (var loginForm = new LoginForm(url))
            {
                // Success needs both an OK result and a non-empty token; the token and username
                // are persisted before the ribbon refresh.
                if (loginForm.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(loginForm.Token))
                {
                    _token = loginForm.Token;
                    _username = loginForm.Username ?? string.Empty;
                    TokenManager.SaveToken(_token, _username);

                    Log.Information("登录成功，Token 已保存, user={User}", _username);
                    // The post-login sync starts without being awaited, so this method returns the
                    // token at once while licences and plugins sync in the background.
                    RibbonUI.Refresh();
                    // UI 线程立即刷新功能区，异步后台执行耗时的同步/插件重扫
                    StartPostLoginSyncAsync();

                    return _token;
                }
            }

            Log.Information("登录已取消");
            return null;
        }

        /// <summary>
        /// 启动流水线串联各初始化步骤的便捷方法
        /// 顺序：宿主检测 → 密钥/Token → 代理 → UI 管理器 → 加载管理器+注入 → 市场+许可证 → 免费插件 → 扫描加载 → 辅助服务
        /// </summary>
        private void RunStartupPipeline()
        {
            // Steps are listed in dependency order: each relies on fields set by earlier ones, for
            // example InitLoadManager needs _host and _hostSettings, and InitMarketplaceAndLicense
            // needs _loadManager. The failure callback only logs the step's name and stage.
            NorveDex.Platform.Bootstrapper.Run(new[]
            {
                new NorveDex.Platform.BootstrapperStep("宿主兼容检测", NorveDex.Platform.BootstrapperStage.Prepare, DetectHost),
                new NorveDex.Platform.BootstrapperStep("密钥与Token初始化", NorveDex.Platform.BootstrapperStage.Initialize, InitSecurity),
                new NorveDex.Platform.BootstrapperStep("待生效更新检测", NorveDex.Platform.BootstrapperStage.Initialize, DetectPendingUpdates),
                new NorveDex.Platform.BootstrapperStep("宿主代理初始化", NorveDex.Platform.BootstrapperStage.Initialize, LoadHostProxy),
                new NorveDex.Platform.BootstrapperStep("CTP 与 UI 管理器初始化", NorveDex.Platform.BootstrapperStage.Complete, InitUiManagers),
                new NorveDex.Platform.BootstrapperStep("加载管理器与主题注入", NorveDex.Platform.BootstrapperStage.Load, InitLoadManager),
                new NorveDex.Platform.BootstrapperStep("市场与授权初始化", NorveDex.Platform.BootstrapperStage.Initialize, InitMarketplaceAndLicense),
                new NorveDex.Platform.BootstrapperStep("同步免费插件集合", NorveDex.Platform.BootstrapperStage.Load, SyncFreePlugins),
                new NorveDex.Platform.BootstrapperStep("扫描并加载子插件", NorveDex.Platform.BootstrapperStage.Ready, ScanAndLoadPlugins),
                new NorveDex.Platform.BootstrapperStep("启动授权心跳与后台服务", NorveDex.Platform.BootstrapperStage.Ready, StartAuxServices),
                new NorveDex.Platform.BootstrapperStep("后台预热版本缓存并刷新 Ribbon", NorveDex.Platform.BootstrapperStage.Complete, StartBackgroundRefresh),
            }, (step, ex) =>
            {
                Log.Warning(ex, "[Bootstrapper] 启动步骤失败（继续后续步骤）: {Step} (Stage={Stage})", step?.Name, step?.Stage);
            });
        }

        /// <summary>宿主登录成功后：保存 Token 并立即刷新功能区，随后异步联动同步</summary>
        internal void SetTokenFromMarketplace(string token, string username)
        {
            // The token stays in memory even if persisting it fails, so the session works until
            // the next restart.
            _token = token;
            _username = username ?? string.Empty;
            try { TokenManager.SaveToken(token, _username); }
            catch (Exception ex) { Log.Warning(ex, "登录态持久化失败"); }

            // Only the token length is logged, never the token itself.
            Log.Information("SetTokenFromMarketplace: user={User}, tokenLength={Len}", username, token?.Length ?? 0);

            // 宿主登录成功后：扫描（可能新授权的）插件并刷新 Ribbon，让认证按钮生效
            RibbonUI.Refresh();
            StartPostLoginSyncAsync();
        }

        /// <summary>登录后：拉取权限并重新扫描加载插件</summary>
        private void SyncAfterLogin(string token)
        {
            // Runs on a pool thread from StartPostLoginSyncAsync. The token is compared with
            // _token before and after the licence refresh, so a logout or new login during the
            // network call stops the rescan.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            // 若此时 _token 已被刷新/登出，则以当前会话为准放弃本次登录态同步
            if (!string.Equals(_token, token, StringComparison.Ordinal))
            {
                return;
            }

            var settings = LoadHostSettings();
            var pluginBaseDir = GetPluginBaseDir(settings);
            var serverUrl = GetHostSetting(settings, "MarketplaceUrl", "https://market.example");
            if (_marketplaceManager != null)
            {
                // An existing marketplace client just receives the new token; a new one is created
                // only when startup never made it.
                _marketplaceManager.SetToken(token);
            }
            else
            {
                _marketplaceManager = CreateMarketplaceManager(serverUrl, token);
            }

            // 拿到 Token → 拉取许可证，持久化到本地
            RefreshLicensesFromServer(pluginBaseDir);

            if (!string.Equals(_token, token, StringComparison.Ordinal))
            {
                Log.Information("登录态已变化，跳过插件重扫");
                return;
            }

            if (_loadManager != null)
            {
                _loadManager.IsAuthenticated = true;
                // Free plugins are refreshed after IsAuthenticated is set and before permissions
                // are refreshed and the folder is rescanned.
                try { RefreshLatestVersionsCache(); }
                catch (Exception ex) { Log.Warning(ex, "登录后同步免费插件集合失败"); }

                _loadManager.RefreshPermissions();
                _loadManager.ScanAndLoad();
                Log.Information("登录后重新扫描插件完成");

                try
                {
                    new NorveDex.Platform.Ribbon.UIManager(Log.Logger, null).SaveRibbonCacheFromRegistry(pluginBaseDir);
                }
                catch (Exception ex) { Log.Warning(ex, "刷新 Ribbon 分组缓存失败"); }
            }
        }

        /// <summary>
        /// 登出：清除本地 Token 与缓存的权限，通知市场网页层退出登录，并在宿主内重建 Ribbon。
        /// </summary>
        internal void Logout(bool notifyWebPage = true)
        {
            Log.Information("=== 开始登出（notifyWebPage={Notify}）===", notifyWebPage);

            // 1) 清除本地 Token
            try { TokenManager.ClearToken(); }
            catch (Exception ex) { Log.Warning(ex, "清除本地 Token 失败"); }

            // The in-memory session is cleared even when clearing the stored token failed.
            _token = null;
            _username = string.Empty;

            // 2) 通知市场网页层同步登出
            if (notifyWebPage)
            {
                try
                {
                    // Only an already-open pane is told about the logout; passing notifyWebPage as
                    // false skips this step entirely.
                    var active = CTPManager.Instance.GetActiveControl();
                    if (active != null)
                    {
                        active.NotifyLogoutToPage();
                        Log.Information("已通知网页端同步登出");
                    }
                    else
                    {
                        Log.Information("任务窗格未打开，跳过网页端登出通知");
                    }
                }
                catch (Exception ex) { Log.Warning(ex, "通知网页端登出失败"); }
            }

            // 3) 设为未登录，清空免费插件集合并卸载全部插件
            try
            {
                if (_loadManager != null)
                {
                    _loadManager.IsAuthenticated = false;
                    // The free-plugin set is emptied before ShutdownAll, and the permission cache
                    // is cleared after it.
                    _loadManager.SetFreePlugins(new List<string>());
                    _loadManager.ShutdownAll(); // 登出后需主动卸载插件
                    _loadManager.ClearPermissionCache();
                    Log.Information("登出：已卸载全部插件并清理权限缓存");
                }
            }
            catch (Exception ex) { Log.Warning(ex, "登出时卸载插件失败"); }

            // 4) 删除 Ribbon 分组缓存文件，确保功能区只显示宿主自身按钮
            try
            {
                // _pluginBaseDir 可能在启动早期为空，回退计算真实 Plugins 目录
                var cacheDir = _pluginBaseDir ?? GetPluginBaseDir(LoadHostSettings());
                // Both ribbon cache files, generic and Excel-specific, are deleted if present, so
                // the next ribbon build has no plugin groups to restore.
                if (!string.IsNullOrEmpty(cacheDir))
                {
                    foreach (var cacheName in new[] { "ribbon.cache.xml", "ribbon.excel.cache.xml" })
                    {
                        var cachePath = Path.Combine(cacheDir, cacheName);
                        if (File.Exists(cachePath))
                        {
                            File.Delete(cachePath);
                            Log.Information("登出：已删除 Ribbon 分组缓存 {Path}", cachePath);
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warning(ex, "登出时清理 Ribbon 分组缓存失败"); }

            // 5) 刷新功能区
            RibbonUI.Refresh();

            Log.Information("=== 登出完成 ===");
        }

        /// <summary>后台预热版本缓存并刷新 Ribbon</summary>
        private void StartBackgroundRefresh()
        {
            // Runs on the pool without being awaited, so this startup step finishes immediately;
            // the ribbon is refreshed after the cache attempt whether or not it succeeded.
            Task.Run(() =>
            {
                RefreshLatestVersionsCache();
                RibbonUI.Refresh();
            });
        }

        private static string ExtractJsonValueFromText(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            // Matches "key" : "value" with any whitespace around the colon and returns the first
            // match's value; the key is regex-escaped. Example: {"name": "Tools"} with key name
            // gives Tools; empty input or no match gives null.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>统一在 UI 线程执行回调（跨线程 Token/Ribbon/市场页/弹窗均应使用）</summary>
        private static SynchronizationContext _uiSyncContext;

        private static void RunOnUi(Action action)
        {
            if (action == null) return;
            // The type lock guards lazy creation of the shared context for calls made before
            // AutoOpen captured one. Posted actions run later with their exceptions logged; only
            // when Post itself throws does the action run synchronously on the calling thread.
            lock (typeof(AddIn))
            {
                if (_uiSyncContext == null) _uiSyncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            }

            try
            {
                _uiSyncContext.Post(_ =>
                {
                    try { action(); }
                    catch (Exception ex) { Log.Warning(ex, "UI 回调执行失败"); }
                }, null);
            }
            catch (Exception ex)
            {
                // Post 失败（极罕见）降级为同步执行
                Log.Warning(ex, "投递 UI 回调失败，降级为同步执行");
                try { action(); } catch (Exception syncEx) { Log.Warning(syncEx, "同步执行 UI 回调失败"); }
            }
        }

        /// <summary>拉取市场可用插件列表，刷新最新版本缓存与免费插件集合</summary>
        internal void RefreshLatestVersionsCache()
        {
            try
            {
                if (_marketplaceManager == null) return;
                // Fetches up to 100 plugins from page 1, blocking the caller; a null response
                // leaves the previous cache untouched.
                var resp = _marketplaceManager.GetAvailablePluginsAsync(1, 100).GetAwaiter().GetResult();
                if (resp == null || resp.Plugins == null) return;

                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var freeIds = new List<string>();
                foreach (var p in resp.Plugins)
                {
                    // Entries without an id are skipped, and a repeated id keeps the last version
                    // seen.
                    if (p == null || string.IsNullOrEmpty(p.PluginId)) continue;
                    map[p.PluginId] = p.Version;
                    if (p.IsFree) freeIds.Add(p.PluginId);
                }
                _latestVersions = map;
                Log.Information("最新版本缓存已刷新: {Count} 个插件", map.Count);

                // 已登录时同步免费插件集合
                if (_loadManager != null && freeIds.Count > 0 && IsLoggedIn)
                {
                    // Free plugins are handed over only while logged in and when at least one
                    // exists; otherwise the load manager's current set is left unchanged, and
                    // Logout and InvalidateSession empty it themselves.
                    _loadManager.SetFreePlugins(freeIds);
                    Log.Information("免费插件集合已同步: {Count} 个", freeIds.Count);
                }
                else if (_loadManager != null && freeIds.Count > 0 && !IsLoggedIn)
                {
                    // 未登录：免费插件也不加载
                    Log.Information("未登录，免费插件集合保持为空（跳过同步 {Count} 个）", freeIds.Count);
                }
            }
            catch (Exception ex) { Log.Warning(ex, "刷新最新版本缓存失败（沿用旧缓存）"); }
        }

        /// <summary>读取本地已安装插件版本（插件管理窗体「当前版本」列）</summary>
        internal string GetLocalPluginVersion(string pluginId)
        {
            try
            {
                // Settings and plugin folder are re-resolved on every call instead of using
                // _pluginBaseDir; the version comes from the plugin's plugin.manifest.json by
                // regex, and null is returned when the id, file or field is missing.
                if (string.IsNullOrEmpty(pluginId)) return null;
                var settings = LoadHostSettings();
                var baseDir = GetPluginBaseDir(settings);
                var manifestPath = Path.Combine(baseDir, pluginId, "plugin.manifest.json");
                if (!File.Exists(manifestPath)) return null;
                // 轻量解析 "version" 字段
                var json = File.ReadAllText(manifestPath);
                var m = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]*)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch (Exception ex) { Log.Warning(ex, "读取本地插件版本失败: {Id}", pluginId); return null; }
        }

        /// <summary>读取市场最新版本缓存（插件管理窗体「最新版本」列）</summary>
        internal string GetRemoteLatestVersion(string pluginId)
        {
            // Reads whichever map RefreshLatestVersionsCache last installed; unknown ids give
            // null.
            if (string.IsNullOrEmpty(pluginId) || _latestVersions == null) return null;
            string v; return _latestVersions.TryGetValue(pluginId, out v) ? v : null;
        }

        /// <summary>从服务端刷新权限，重扫插件并刷新 Ribbon 与版本缓存</summary>
        internal void RefreshPermissionsFromServer()
        {
            try
            {
                var settings = LoadHostSettings();
                var pluginBaseDir = GetPluginBaseDir(settings);
                // A successful heartbeat already rescans; this method then aligns IsAuthenticated
                // with the token and rescans again, so it also takes effect when the heartbeat was
                // skipped or failed.
                RefreshLicensesFromServer(pluginBaseDir);

                if (_loadManager != null)
                {
                    _loadManager.IsAuthenticated = IsLoggedIn;
                    _loadManager.RefreshPermissions();
                    _loadManager.ScanAndLoad();

                    try
                    {
                        new NorveDex.Platform.Ribbon.UIManager(Log.Logger, null).SaveRibbonCacheFromRegistry(pluginBaseDir);
                    }
                    catch (Exception ex) { Log.Warning(ex, "刷新 Ribbon 分组缓存失败"); }
                }

                RefreshLatestVersionsCache();
                RibbonUI.Refresh();
            }
            catch (Exception ex) { Log.Warning(ex, "RefreshPermissionsFromServer 失败"); }
        }

        /// <summary>请求市场网页向宿主交付 Token（窗格未打开时先打开窗格）</summary>
        internal bool RequestTokenFromMarketPage()
        {
            try
            {
                // Returns false when the pane was closed (it is opened now and the user must try
                // again), when the page is not ready, or on error; otherwise the page's own answer
                // is returned.
                var active = CTPManager.Instance.GetActiveControl();
                if (active == null)
                {
                    CTPManager.Instance.ShowCTP(WpsCompat.GetActiveWindowHwnd(), url: null);
                    Log.Information("市场窗格未打开，已打开窗格；请在市场页登录后再次点击「同步登录态」");
                    return false;
                }
                if (!active.IsPageReady)
                {
                    Log.Information("市场页面尚未就绪，请稍后重试");
                    return false;
                }
                return active.RequestTokenFromPage();
            }
            catch (Exception ex) { Log.Warning(ex, "RequestTokenFromMarketPage 失败"); return false; }
        }

        /// <summary>按需打开/导航市场任务窗格到指定 url</summary>
        internal bool ShowMarketPage(string url)
        {
            // Blank urls are refused before the pane is touched.
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                CTPManager.Instance.ShowCTP(WpsCompat.GetActiveWindowHwnd(), url);
                Log.Information("ShowMarketPage → {Url}", url);
                return true;
            }
            catch (Exception ex) { Log.Warning(ex, "ShowMarketPage 失败: {Url}", url); return false; }
        }

        /// <summary>产品化外壳公共命令总线转发（逻辑见 NorveDex.Platform.CommandBus）</summary>
        internal string ExecutePluginCommand(string pluginId, string commandId)
        {
            try
            {
                // Returns text in every case instead of throwing: a not-ready message, the command
                // bus result, or the exception message.
                if (_loadManager == null)
                {
                    Log.Warning("ExecutePluginCommand: LoadManager 未初始化");
                    return "插件系统尚未就绪。";
                }
                return NorveDex.Platform.CommandBus.CommandBus.ExecuteCommand(pluginId, commandId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ExecutePluginCommand 失败: {Plugin}/{Cmd}", pluginId, commandId);
                return "执行失败：" + ex.Message;
            }
        }

        /// <summary>从已加载的子插件中收集 UDF 定义并注册到宿主</summary>
        private void RegisterPluginUdfs()
        {
            // Subscribed to PluginsLoaded in InitLoadManager, so it runs whenever that event is
            // raised.
            try
            {
                if (_loadManager == null) return;

                // 构建授权状态快照
                var udfAuthSnapshot = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                // Each loaded plugin gets a true or false entry from its current permission, with
                // lookup errors counting as no permission; the snapshot is written through
                // UdfAccess before any UDF is registered.
                foreach (var kv in _loadManager.PluginAssemblies)
                {
                    bool hasPerm = false;
                    try
                    {
                        var perm = _loadManager.GetPermissionByPluginId(kv.Key);
                        hasPerm = perm != null && perm.IsValid;
                    }
                    catch { }
                    udfAuthSnapshot[kv.Key] = hasPerm;
                }
                UdfAccess.WriteState(udfAuthSnapshot);
                Log.Information("[AddIn] UDF 授权状态已写入: {States}",
                    string.Join(", ", System.Linq.Enumerable.Select(udfAuthSnapshot, kv => kv.Key + "=" + kv.Value)));

                if (ExcelCompat.IsExcel)
                {
                    // UDF 注册须在 Excel 主线程执行
                    int capturedTotal = 0;
                    var capturedAssemblies = _loadManager.PluginAssemblies;
                    // In Excel, registration is queued with QueueAsMacro to run later on Excel's
                    // main thread, so this method returns before the count is known and the total
                    // is only logged there.
                    ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                    {
                        try
                        {
                            foreach (var kv in capturedAssemblies)
                            {
                                capturedTotal += UdfRegistrar.RegisterFromAssembly(kv.Value, pluginId: kv.Key);
                            }
                            if (capturedTotal == 0)
                                Log.Information("[AddIn] 当前无插件 UDF 需要注册");
                            else
                                Log.Information("[AddIn] 插件 UDF 注册完成（Excel 主线程），共 {Count} 个", capturedTotal);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "[AddIn] Excel 主线程 UDF 注册失败");
                        }
                    }));
                }
                else
                {
                    // 非 Excel 环境保持同步路径
                    int total = 0;
                    // Other hosts register synchronously on the current thread.
                    foreach (var kv in _loadManager.PluginAssemblies)
                    {
                        total += UdfRegistrar.RegisterFromAssembly(kv.Value, pluginId: kv.Key);
                    }

                    if (total == 0)
                    {
                        Log.Information("[AddIn] 当前无插件 UDF 需要注册");
                    }
                    else
                    {
                        Log.Information("[AddIn] 插件 UDF 注册完成，共 {Count} 个", total);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AddIn] 插件 UDF 注册失败");
            }
        }

        /// <summary>加载本地 Token</summary>
        private string LoadToken()
        {
            try
            {
                return TokenManager.LoadToken();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Token 加载失败，将以未登录状态启动");
                return null;
            }
        }

        /// <summary>非 UI 线程弹窗：投递到 UI 线程</summary>
        private static Task UiMessageBoxAsync(string text, string caption)
        {
            lock (typeof(AddIn))
            {
                if (_uiSyncContext == null) _uiSyncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            }
            // The task is completed in finally, so awaiting callers resume even when the dialog
            // call throws.
            var tcs = new TaskCompletionSource<object>();
            _uiSyncContext.Post(_ =>
            {
                try
                {
                    UiDialog.Info(null, caption ?? "深爱", text);
                }
                finally
                {
                    tcs.SetResult(null);
                }
            }, null);
            return tcs.Task;
        }

        /// <summary>异步确认弹窗（返回是否点击「确定」，供后台线程提示重启等操作）</summary>
        private static Task<bool> UiConfirmAsync(string title, string message, string okText = "确 定", string cancelText = "取 消")
        {
            lock (typeof(AddIn))
            {
                if (_uiSyncContext == null) _uiSyncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            }
            var tcs = new TaskCompletionSource<bool>();
            // A dialog error resolves the task to false, so callers treat it as a cancel.
            _uiSyncContext.Post(_ =>
            {
                try
                {
                    bool ok = UiDialog.Confirm(null, title ?? "深爱", message, okText: okText, cancelText: cancelText);
                    tcs.SetResult(ok);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "确认弹窗显示失败，按未确认处理");
                    tcs.SetResult(false);
                }
            }, null);
            return tcs.Task;
        }

        /// <summary>打开权限查询窗体（集中展示已授权产品与到期时间）</summary>
        public void ShowPermissionQuery()
        {
            Log.Information("ShowPermissionQuery");
            try
            {
                // An empty username shows a placeholder; host version and WPS flag come from
                // WpsCompat.
                var data = new PermissionQueryData
                {
                    Username = string.IsNullOrEmpty(_username) ? "未登录" : _username,
                    LoggedIn = IsLoggedIn,
                    LicenseStateText = DescribeLicenseState(),
                    HostVersion = WpsCompat.GetRealVersion(),
                    IsWps = WpsCompat.IsET
                };

                var loadedIds = _loadManager != null ? _loadManager.GetLoadedPluginIds() : new List<string>();
                var disabledIds = _loadManager != null ? _loadManager.GetDisabledPluginIds() : new List<string>();

                // 先展示本地许可证缓存（离线也能查）
                var licenses = _loadManager != null ? _loadManager.GetAllLicenses() : new List<LicenseDocument>();
                // Local licences are listed first so the window also works offline; the
                // case-insensitive addedIds set keeps a server permission for the same plugin from
                // appearing twice.
                var addedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var lic in licenses)
                {
                    if (lic == null || string.IsNullOrEmpty(lic.PluginId)) continue;
                    addedIds.Add(lic.PluginId);
                    data.Items.Add(new PermissionQueryItem
                    {
                        PluginId = lic.PluginId,
                        Name = GetLocalPluginName(lic.PluginId),
                        Level = lic.Level,
                        StartDate = lic.StartDate,
                        EndDate = lic.EndDate,
                        Loaded = loadedIds.Exists(id => string.Equals(id, lic.PluginId, StringComparison.OrdinalIgnoreCase)),
                        Disabled = disabledIds.Exists(id => string.Equals(id, lic.PluginId, StringComparison.OrdinalIgnoreCase))
                    });
                }

                if (IsLoggedIn && _marketplaceManager != null)
                {
                    try
                    {
                        // Server permissions are fetched only when logged in, blocking this call;
                        // missing start dates show a dash and missing end dates the permanent
                        // label. A fetch error leaves just the local entries.
                        var perms = _marketplaceManager.GetMyPermissionsAsync().GetAwaiter().GetResult();
                        if (perms != null)
                        {
                            foreach (var perm in perms)
                            {
                                if (perm == null || string.IsNullOrEmpty(perm.PluginId) || addedIds.Contains(perm.PluginId)) continue;
                                addedIds.Add(perm.PluginId);
                                data.Items.Add(new PermissionQueryItem
                                {
                                    PluginId = perm.PluginId,
                                    Name = GetLocalPluginName(perm.PluginId),
                                    Level = perm.Level,
                                    StartDate = perm.HasStartDate ? perm.StartDate.ToString("yyyy-MM-dd") : "—",
                                    EndDate = perm.HasEndDate ? perm.EndDate.ToString("yyyy-MM-dd") : "永久",
                                    Loaded = loadedIds.Exists(id => string.Equals(id, perm.PluginId, StringComparison.OrdinalIgnoreCase)),
                                    Disabled = disabledIds.Exists(id => string.Equals(id, perm.PluginId, StringComparison.OrdinalIgnoreCase))
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "ShowPermissionQuery → 从服务端拉取权限失败，仅展示本地许可证");
                    }
                }

                // 授权级别从高到低排序
                data.Items.Sort((a, b) => LicenseDocument.LevelRank(b.Level).CompareTo(LicenseDocument.LevelRank(a.Level)));

                // Items are already ordered highest LevelRank first, since the comparer compares b
                // with a; the dialog blocks until closed and is disposed afterwards.
                using (var form = new PermissionQueryForm(data))
                {
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ShowPermissionQuery 失败");
                UiDialog.Error(null, "权限查询打开失败", ex.Message);
            }
        }

        /// <summary>当前授权状态的可读描述（有效/宽限期/已降级/已吊销）</summary>
        private string DescribeLicenseState()
        {
            try
            {
                // A missing load manager, an unmapped state and any error all map to a dash.
                if (_loadManager == null) return "—";
                switch (_loadManager.CurrentLicenseState)
                {
                    case LicenseState.Valid: return "有效";
                    case LicenseState.Grace: return "宽限期";
                    case LicenseState.Degraded: return "已降级";
                    case LicenseState.Revoked: return "已吊销";
                    default: return "—";
                }
            }
            catch { return "—"; }
        }

        /// <summary>从本地 plugin.manifest.json 读取插件显示名（找不到则返回 ID）</summary>
        private string GetLocalPluginName(string pluginId)
        {
            try
            {
                // Falls back to the plugin id when the manifest or its name is missing or
                // unreadable.
                var manifestPath = Path.Combine(
                    _pluginBaseDir ?? GetPluginBaseDir(LoadHostSettings()),
                    pluginId,
                    "plugin.manifest.json");
                if (!File.Exists(manifestPath)) return pluginId;
                var json = File.ReadAllText(manifestPath);
                var name = ExtractJsonValueFromText(json, "name");
                return string.IsNullOrEmpty(name) ? pluginId : name;
            }
            catch { return pluginId; }
        }

        /// <summary>登录用户状态窗体：未登录时显示登录窗口，已登录时显示当前账户（可登出）</summary>
        internal void ShowLoggedInUserForm()
        {
            // Logged-out users get the ordinary login flow; logged-in users get the same form in
            // account mode, and a logout there is only logged here.
            if (!IsLoggedIn)
            {
                ShowLoginAndGetToken();
                return;
            }

            var url = "https://market.example";
            try
            {
                var settings = LoadHostSettings();
                url = GetHostSetting(settings, "MarketplaceUrl", url);
            }
            catch { }

            using (var loginForm = new LoginForm(url, loggedInMode: true, username: CurrentUsername))
            {
                if (loginForm.ShowDialog() == DialogResult.OK && loginForm.LoggedOut)
                {
                    Log.Information("登录窗体：用户已通过「登出」退出登录");
                }
            }
        }

        internal bool UnloadPluginForUpdate(string pluginId)
        {
            try
            {
                // Unloads a plugin before its update is installed; false when the load manager is
                // missing, refuses, or throws.
                if (_loadManager == null) return false;
                var ok = _loadManager.UnloadPluginById(pluginId);
                Log.Information("安装前卸载插件 {Id}: {Result}", pluginId, ok);
                return ok;
            }
            catch (Exception ex) { Log.Warning(ex, "安装前卸载插件失败: {Id}", pluginId); return false; }
        }

        /// <summary>设置插件本地停用/启用状态并据此卸载或重载（供插件管理窗体调用）</summary>
        internal bool SetPluginDisabled(string pluginId, bool disabled)
        {
            try
            {
                if (_loadManager == null) return false;
                // Nothing is unloaded or reloaded unless the load manager accepts the new state.
                // Disabling unloads just that plugin; enabling runs a full ScanAndLoad, which
                // loads it if otherwise allowed.
                if (!_loadManager.SetPluginDisabled(pluginId, disabled)) return false;

                if (disabled)
                {
                    _loadManager.UnloadPluginById(pluginId);
                }
                else
                {
                    _loadManager.ScanAndLoad();
                }
                RibbonUI.Refresh();
                Log.Information("插件 {Id} 本地状态切换为 {State}", pluginId, disabled ? "停用" : "启用");
                return true;
            }
            catch (Exception ex) { Log.Warning(ex, "设置插件本地状态失败: {Id}", pluginId); return false; }
        }

        internal bool IsPluginDisabled(string pluginId)
        {
            try { return _loadManager != null && _loadManager.IsPluginDisabled(pluginId); }
            catch { return false; }
        }

        /// <summary>插件是否已加载；loadError 为最近一次扫描记下的拒绝原因（无记录时为 null）</summary>
        internal bool IsPluginLoaded(string pluginId, out string loadError)
        {
            // loadError is filled even when the method returns false; with no load manager it is
            // null and the result is false.
            loadError = _loadManager?.GetLoadError(pluginId);
            return _loadManager != null && _loadManager.IsPluginLoadedById(pluginId);
        }

        internal List<string> GetDisabledPluginIds()
        {
            // Falls back to a new empty list when the load manager is missing or throws.
            try { return _loadManager != null ? _loadManager.GetDisabledPluginIds() : new List<string>(); }
            catch { return new List<string>(); }
        }

        /// <summary>服务端通知授权有变（购买/续费后）：若已登录则重新同步并通知插件管理窗体</summary>
        internal async void HandlePermissionUpdated(string pluginId)
        {
            try
            {
                // async void, so errors are caught here. A logged-out host ignores the notice;
                // otherwise the full post-login sync is awaited before the form is told which
                // plugin changed.
                if (!IsLoggedIn)
                {
                    Log.Information("收到购买通知但宿主未登录，忽略（pluginId={Id}）", pluginId);
                    return;
                }

                Log.Information("开始处理购买/授权变更：pluginId={Id}", pluginId);
                await StartPostLoginSyncAsync();
                PluginManageForm.NotifyPermissionUpdated(pluginId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "处理购买/授权变更失败: pluginId={Id}", pluginId);
            }
        }

        /// <summary>
        /// 登录态失效（HTTP 401）：服务端会话过期或签名密钥更新导致旧 Token 失效。
        /// 在 UI 线程清理本地会话、卸载插件并提示用户重新登录。
        /// </summary>
        internal void InvalidateSession(string reason)
        {
            RunOnUi(() =>
            {
                // The first call clears token and username, so further 401 reports queued behind
                // it normally hit this guard and return without a second prompt.
                if (!IsLoggedIn && string.IsNullOrEmpty(_username))
                {
                    // 已登出且无用户名：跳过清理和弹窗
                    return;
                }
                Log.Warning("登录态失效，清理本地会话。原因: {Reason}", reason);

                try { TokenManager.ClearToken(); }
                catch (Exception ex) { Log.Warning(ex, "清除本地 Token 失败"); }

                _token = null;
                _username = string.Empty;

                try
                {
                    if (_loadManager != null)
                    {
                        // Authorisation is dropped and caches cleared before ShutdownAll;
                        // afterwards the ribbon caches are deleted as in Logout and the
                        // marketplace client's token is reset to null.
                        _loadManager.IsAuthenticated = false;
                        _loadManager.SetFreePlugins(new List<string>());
                        _loadManager.ClearPermissionCache();
                    }
                }
                catch (Exception ex) { Log.Warning(ex, "清理本地授权失败"); }

                try
                {
                    if (_loadManager != null) _loadManager.ShutdownAll();
                }
                catch (Exception ex) { Log.Warning(ex, "卸载插件失败"); }

                try
                {
                    var cacheDir = _pluginBaseDir ?? GetPluginBaseDir(LoadHostSettings());
                    if (!string.IsNullOrEmpty(cacheDir))
                    {
                        foreach (var cacheName in new[] { "ribbon.cache.xml", "ribbon.excel.cache.xml" })
                        {
                            var cachePath = Path.Combine(cacheDir, cacheName);
                            if (File.Exists(cachePath))
                            {
                                File.Delete(cachePath);
                                Log.Warning("登录失效：已删除 Ribbon 分组缓存 {Path}", cachePath);
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.Warning(ex, "登录失效时清理 Ribbon 分组缓存失败"); }

                try
                {
                    if (_marketplaceManager != null) _marketplaceManager.SetToken(null);
                }
                catch (Exception ex) { Log.Warning(ex, "重置市场管理器 Token 失败"); }

                RibbonUI.Refresh();
                // The notice is not awaited; the ribbon has already been refreshed above.
                UiMessageBoxAsync("登录已失效，请重新登录。\n\n（服务端会话已过期或签名密钥已更新）", "深爱 · 需要重新登录");
            });
        }
    }
}
