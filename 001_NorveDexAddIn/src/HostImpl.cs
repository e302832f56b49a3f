/*
 * Implements the host side of IHostProxy. It keeps an append-only list of UDF registrations, the
 * task panes it creates, and passes ribbon registrations on to PluginRibbonRegistry. Permissions,
 * the application object, theme data, ribbon refresh and management forms arrive later through the
 * Set…Provider delegates; each getter returns null, false or a message while its provider is
 * missing. The constructor captures the current thread's SynchronizationContext so
 * InvokeWithTimeout can run work on that thread and wait for it with a time limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using NorveDex.AddIn;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Theme;
using NorveDex.Platform.PluginManagement;
using NorveDex.Platform.Ribbon;
using Serilog;

namespace NorveDex.Platform.Hosting
{
    /// <summary>
    /// IHostProxy 的宿主实现。LoadManager 把它交给各插件 AppDomain，
    /// 因此以 MarshalByRefObject 跨域调用，租约永不过期。
    /// </summary>
    public class HostImpl : MarshalByRefObject, IHostProxy
    {
        /// <summary>
        /// A null dictionary becomes an empty, case-insensitive one; a supplied dictionary keeps
        /// whatever key comparer it already has.
        /// </summary>
        private readonly Dictionary<string, string> _settings;
        private readonly ILogger _logger;

        /// <summary>插件登记的 UDF：按登记顺序只追加（LoadManager 按前后计数截取区间）</summary>
        private readonly List<KeyValuePair<UdfMetadata, Delegate>> _udfs = new List<KeyValuePair<UdfMetadata, Delegate>>();
        /// <summary>
        /// Each created pane is added under a lock; this class never removes panes from the list.
        /// </summary>
        private readonly List<CustomTaskPane> _taskPanes = new List<CustomTaskPane>();

        // 构造时所在线程即宿主 UI 线程（AutoOpen）
        private readonly SynchronizationContext _uiContext;
        /// <summary>
        /// InvokeWithTimeout compares this to the calling thread to decide whether to run work
        /// inline.
        /// </summary>
        private readonly Thread _uiThread;

        /// <summary>
        /// These providers stay null until the matching setter runs, and each getter checks for
        /// null before calling.
        /// </summary>
        private Func<string, PermissionInfo> _permissionProvider;
        private Func<object> _applicationProvider;
        private Func<string> _themeSettingsProvider;
        private Func<IThemeService> _themeServiceProvider;
        private Func<bool> _ribbonRefreshProvider;
        private Func<string, string, string> _openManagementForm;
        private Action<string> _closeManagementForms;

        public HostImpl(Dictionary<string, string> hostSettings, ILogger logger)
        {
            _settings = hostSettings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _logger = logger ?? Serilog.Log.Logger;
            // If the constructing thread has no context, this is null and InvokeWithTimeout then
            // runs every action inline on the caller's thread.
            _uiContext = SynchronizationContext.Current;
            _uiThread = Thread.CurrentThread;
        }

        /// <summary>跨 AppDomain 的代理不随租约过期</summary>
        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting proxy alive for as long as the AppDomain lives.
            return null;
        }

        /// <summary>
        /// Each setter replaces any earlier provider, so the last call wins; no locking is used.
        /// </summary>
        public void SetPermissionProvider(Func<string, PermissionInfo> provider) { _permissionProvider = provider; }
        public void SetApplicationProvider(Func<object> provider) { _applicationProvider = provider; }
        public void SetThemeSettingsProvider(Func<string> provider) { _themeSettingsProvider = provider; }
        public void SetThemeServiceProvider(Func<IThemeService> provider) { _themeServiceProvider = provider; }
        public void SetRibbonRefreshProvider(Func<bool> provider) { _ribbonRefreshProvider = provider; }

        public void SetManagementFormProvider(Func<string, string, string> open, Action<string> close)
        {
            _openManagementForm = open;
            _closeManagementForms = close;
        }

        /// <summary>已登记 UDF 的快照（登记顺序）</summary>
        public List<KeyValuePair<UdfMetadata, Delegate>> GetRegisteredUdfs()
        {
            // Returns a copy made under the lock, so callers can enumerate it while plugins keep
            // registering.
            lock (_udfs) { return new List<KeyValuePair<UdfMetadata, Delegate>>(_udfs); }
        }

        /// <summary>插件卸载时移除其 UDF 登记</summary>
        public void RemoveUdfs(List<KeyValuePair<UdfMetadata, Delegate>> items)
        {
            if (items == null) return;
            lock (_udfs)
            {
                // The default equality for KeyValuePair compares both the metadata and the
                // delegate, and List.Remove drops only the first match for each item.
                foreach (var item in items) _udfs.Remove(item);
            }
            // The logged count is the number of items passed in, not the number actually found and
            // removed.
            _logger.Information("[HostImpl] 已移除 {Count} 个 UDF 登记", items.Count);
        }

        // ---------- UDF ----------

        public void RegisterFunction(Delegate func)
        {
            if (func == null) return;
            // 无元数据：以方法名和参数名登记
            var parameters = func.Method.GetParameters();
            // For a delegate to Add(double a, double b), this registers name "Add" with argument
            // names ["a","b"], an empty description and no further metadata.
            var argNames = new string[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) argNames[i] = parameters[i].Name;
            RegisterUdf(UdfMetadata.Create(func.Method.Name, string.Empty, null, argNames, null), func);
        }

        public void RegisterUdf(UdfMetadata meta, Delegate func)
        {
            // Invalid input is ignored without logging.
            if (meta == null || func == null || string.IsNullOrWhiteSpace(meta.Name)) return;
            var entry = new KeyValuePair<UdfMetadata, Delegate>(meta, func);
            // The entry is recorded before registering with Excel, so snapshots include it even if
            // the queued registration later fails.
            lock (_udfs) { _udfs.Add(entry); }

            // A one-element batch registers only this UDF, not the whole list again.
            var batch = new[] { entry };
            if (ExcelCompat.IsExcel)
            {
                // UDF 注册须在 Excel 主线程执行
                ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                {
                    // This runs later as a macro after RegisterUdf has returned, so failures can
                    // only be logged here.
                    try { UdfRegistrar.RegisterAll(batch); }
                    catch (Exception ex) { _logger.Error(ex, "[HostImpl] UDF 注册失败: {Name}", meta.Name); }
                }));
            }
            else
            {
                // Outside Excel, registration runs synchronously on the calling thread, and
                // exceptions reach the caller.
                UdfRegistrar.RegisterAll(batch);
            }
        }

        // ---------- Ribbon ----------

        public void RegisterRibbonTab(RibbonButton[] buttons)
        {
            if (buttons == null || buttons.Length == 0) return;
            // 主 Tab：UIManager 把 public-func 分组并入 NorveDexTab
            var label = string.IsNullOrEmpty(buttons[0].GroupLabel) ? "公共功能" : buttons[0].GroupLabel;
            // The group label comes only from the first button (or a fixed default) and is stored
            // under the fixed id "public-func".
            PluginRibbonRegistry.Register("public-func", label, buttons);
            _logger.Information("[HostImpl] 主 Tab 按钮已注册: {Count}", buttons.Length);
        }

        public void RegisterPluginRibbon(string pluginId, string groupLabel, RibbonButton[] buttons)
        {
            PluginRibbonRegistry.Register(pluginId, groupLabel, buttons);
            _logger.Information("[HostImpl] 插件 Ribbon 分组已注册: {Plugin}/{Group}", pluginId, groupLabel);
        }

        public void RegisterPluginRibbonGroups(string pluginId, PluginRibbonRegistry.PluginRibbonGroup[] groups)
        {
            PluginRibbonRegistry.RegisterMany(pluginId, groups);
            // A null group array is logged as 0 groups.
            _logger.Information("[HostImpl] 插件 Ribbon 分组已注册: {Plugin}, groups={Count}", pluginId, groups?.Length ?? 0);
        }

        public PluginRibbonRegistry.PluginRibbonGroup[] BuildCommandRibbon(RibbonBuildRequest request)
        {
            // A null request gives an empty array rather than null.
            if (request == null) return new PluginRibbonRegistry.PluginRibbonGroup[0];
            var pluginId = request.PluginId;
            var label = string.IsNullOrEmpty(request.PluginName) ? pluginId : request.PluginName;
            try
            {
                CommandCatalog catalog = null;
                // Commands supplied inline take priority over a commands.json in ConfigDir; with
                // neither, the catalog stays null.
                if (request.Commands != null)
                    catalog = CommandCatalog.FromData(pluginId, request.Commands);
                else if (!string.IsNullOrEmpty(request.ConfigDir))
                    catalog = CommandCatalog.Load(Path.Combine(request.ConfigDir, "commands.json"));

                // The enabled callback checks each command id against PluginCommandPolicy for this
                // plugin.
                var groups = RibbonButtons.BuildCommandGroups(label, request.ToolButtons, catalog, null,
                    request.FixedCommandIds, request.FallbackIcon,
                    id => PluginCommandPolicy.IsCommandEnabled(pluginId, id));
                return WithTabLabel(groups, request.TabLabel);
            }
            catch (Exception ex)
            {
                // 失败回退：只保留系统分组（工具按钮）
                _logger.Warning(ex, "[HostImpl] BuildCommandRibbon 失败，回退为系统分组: {Plugin}", pluginId);
                // The fallback is at most one group holding only the tool buttons, labelled with
                // the plugin name, or an empty array when there are no tool buttons.
                if (request.ToolButtons == null || request.ToolButtons.Length == 0)
                    return new PluginRibbonRegistry.PluginRibbonGroup[0];
                return WithTabLabel(new[]
                {
                    new PluginRibbonRegistry.PluginRibbonGroup { PluginId = pluginId, GroupLabel = label, Buttons = request.ToolButtons }
                }, request.TabLabel);
            }
        }

        /// <summary>
        /// The groups are changed in place and the same array is returned; an empty tab label
        /// leaves each group's TabLabel as it was.
        /// </summary>
        private static PluginRibbonRegistry.PluginRibbonGroup[] WithTabLabel(PluginRibbonRegistry.PluginRibbonGroup[] groups, string tabLabel)
        {
            if (groups != null && !string.IsNullOrEmpty(tabLabel))
                foreach (var g in groups) if (g != null) g.TabLabel = tabLabel;
            return groups;
        }

        public bool RefreshRibbon()
        {
            // Returns false both when no provider has been set and when the provider throws.
            try { return _ribbonRefreshProvider != null && _ribbonRefreshProvider(); }
            catch (Exception ex) { _logger.Warning(ex, "[HostImpl] RefreshRibbon 失败"); return false; }
        }

        // ---------- 权限 / 设置 / 主题 ----------

        public PermissionInfo GetPermission(string pluginId)
        {
            // 未注入提供者时不给出任何授权
            return _permissionProvider != null ? _permissionProvider(pluginId) : null;
        }

        public string GetMarketUrl()
        {
            // When the setting is missing or empty, a built-in default address is used.
            var url = GetHostSetting("MarketplaceUrl");
            return string.IsNullOrEmpty(url) ? "https://market.example" : url;
        }

        /// <summary>
        /// Returns null when AddIn.Current has not been set.
        /// </summary>
        public string GetPluginLatestVersion(string pluginId)
        {
            var addIn = NorveDex.AddIn.AddIn.Current;
            return addIn != null ? addIn.GetRemoteLatestVersion(pluginId) : null;
        }

        public string GetHostSetting(string key)
        {
            string val;
            // Never returns null: an empty key, a missing key or a null value all give
            // string.Empty.
            if (!string.IsNullOrEmpty(key) && _settings.TryGetValue(key, out val) && val != null)
                return val;
            return string.Empty;
        }

        public object GetHostApplication()
        {
            return _applicationProvider != null ? _applicationProvider() : null;
        }

        public string GetThemeSettings()
        {
            return _themeSettingsProvider != null ? _themeSettingsProvider() : null;
        }

        public IThemeService GetThemeService()
        {
            return _themeServiceProvider != null ? _themeServiceProvider() : null;
        }

        // ---------- 窗口 / 任务窗格 ----------

        public bool OpenUrl(string url)
        {
            // Blank input returns false without starting a process.
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                // UseShellExecute hands the string to the shell, which opens it with the
                // registered handler; any failure is logged and reported as false.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[HostImpl] 打开 URL 失败: {Url}", url);
                return false;
            }
        }

        public void RegisterTaskPane(string title, Type controlType)
        {
            if (controlType == null) return;
            // If the factory returns null, nothing is docked, shown or tracked.
            var pane = CustomTaskPaneFactory.CreateCustomTaskPane(controlType, title);
            if (pane == null) return;
            pane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
            pane.Visible = true;
            lock (_taskPanes) { _taskPanes.Add(pane); }
            _logger.Information("[HostImpl] 任务窗格已注册: {Title} ({Type})", title, controlType.FullName);
        }

        public T InvokeWithTimeout<T>(Func<T> action, int timeoutMs)
        {
            // A null action is the only argument error; a negative timeout other than -1 makes
            // WaitOne throw.
            if (action == null) throw new ArgumentNullException(nameof(action));
            // 已在 UI 线程或没有 UI 上下文时直接执行
            if (_uiContext == null || Thread.CurrentThread == _uiThread)
                return action();

            // Reached only off the UI thread when a context exists; on the UI thread the action
            // runs inline, because waiting there for work posted to that same thread would never
            // finish. The result and error are written by the posted callback and read after the
            // wait.
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                _uiContext.Post(_ =>
                {
                    // After a timeout the using block has already disposed the event while the
                    // callback may still run later; catching ObjectDisposedException stops Set
                    // from throwing on the UI thread.
                    try { result = action(); }
                    catch (Exception ex) { error = ex; }
                    finally { try { done.Set(); } catch (ObjectDisposedException) { } }
                }, null);
                // A timeout does not cancel the posted action, which can still run on the UI
                // thread after this throws.
                if (!done.WaitOne(timeoutMs))
                    throw new TimeoutException("UI 线程执行超时（" + timeoutMs + "ms）");
            }
            if (error != null) throw error;
            return result;
        }

        public string OpenDllLoadControl(string pluginId)
        {
            if (_openManagementForm == null) return "宿主未提供管理窗体";
            // A null second argument selects the load-control view; OpenRibbonEdit passes the
            // commands.json path to the same delegate.
            return _openManagementForm(pluginId, null);
        }

        public string OpenRibbonEdit(string pluginId, string commandsJsonPath)
        {
            if (_openManagementForm == null) return "宿主未提供管理窗体";
            return _openManagementForm(pluginId, commandsJsonPath);
        }

        public void CloseManagementForms(string pluginId)
        {
            // Does nothing when no close delegate was supplied.
            _closeManagementForms?.Invoke(pluginId);
        }

        public void Log(LogLevel level, string message)
        {
            // Any level other than Debug, Warning or Error, including Information, is logged as
            // Information.
            switch (level)
            {
                case LogLevel.Debug: _logger.Debug("[Plugin] {Message}", message); break;
                case LogLevel.Warning: _logger.Warning("[Plugin] {Message}", message); break;
                case LogLevel.Error: _logger.Error("[Plugin] {Message}", message); break;
                default: _logger.Information("[Plugin] {Message}", message); break;
            }
        }
    }
}
