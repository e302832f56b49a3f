/*
 * Serves the host ribbon for both WPS and Excel. GetCustomUI builds the XML with UIManager for the
 * detected host and passes it through RibbonCleaner. On WPS an empty result falls back to an
 * embedded CustomUI14.xml, and any failure returns RibbonCleaner's fallback ribbon. The dynamic
 * get-callbacks answer label and visibility queries from the AddIn.Current login state, version
 * lookups and PluginRibbonRegistry. Plugin controls carry Tags of the form "pluginId|commandId".
 * OnLoad stores the IRibbonUI that Refresh and TryRefresh invalidate, which makes the host query
 * those callbacks again. OnPluginCommand routes plugin buttons to AddIn.ExecutePluginCommand,
 * OnButtonAction switches on built-in tags, and the task-pane actions go through CTPManager with
 * the active window handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration.CustomUI;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Ribbon;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// Ribbon 菜单入口（WPS 扩展 IRibbonExtensibility 与 Excel ExcelRibbon 共用）。
    /// </summary>
    [ComVisible(true)]
    [Guid(AppSettings.RibbonGuid)]
    [ProgId(AppSettings.RibbonProgId)]
    public class RibbonUI : ExcelRibbon
    {
        /// <summary>
        /// Static and set only by OnLoad. It is null until the host has loaded this ribbon, and
        /// while it is null both refresh methods do nothing.
        /// </summary>
        private static IRibbonUI _ribbon;

        /// <summary>
        /// Runs once before any RibbonUI member is used, so the resolver is registered before
        /// GetCustomUI and every callback.
        /// </summary>
        static RibbonUI()
        {
            AssemblyResolver.Register();
        }

        public override string GetCustomUI(string uiName)
        {
            Log.Information("GetCustomUI uiName={UiName}, IsExcel={IsExcel}", uiName, ExcelCompat.IsExcel);
            try
            {
                // Cached ribbon definitions may be restored only while a user is logged in. The
                // same rule is applied on the WPS path below.
                if (ExcelCompat.IsExcel)
                {
                    // Excel 宿主：用当前模板生成功能区定义
                    var uiManager = new UIManager(Log.Logger, "excel")
                    {
                        AllowCacheRestore = AddIn.Current != null && AddIn.Current.IsLoggedIn
                    };
                    var xml = uiManager.BuildExcelRibbon(GetPluginBaseDir());
                    // Both hosts run the same two RibbonCleaner passes, in the same order, on the
                    // built XML.
                    xml = RibbonCleaner.StaticizePluginTabs(xml);
                    xml = RibbonCleaner.NormalizeSizesAndLabels(xml);
                    Log.Information("GetCustomUI (Excel) 正式路径, XML 长度={Len}", xml.Length);
                    return xml;
                }

                // WPS 宿主：动态构建，结果为空时降级为内置 CustomUI14.xml
                string xmlWps = new UIManager(Log.Logger, null)
                {
                    AllowCacheRestore = AddIn.Current != null && AddIn.Current.IsLoggedIn
                }.BuildRibbon(GetPluginBaseDir());

                // A null or empty build falls back to the embedded CustomUI14.xml, which then goes
                // through the same cleaning passes.
                if (string.IsNullOrEmpty(xmlWps))
                {
                    xmlWps = ResourceHelper.GetResourceText("CustomUI14.xml");
                }

                xmlWps = RibbonCleaner.StaticizePluginTabs(xmlWps);
                xmlWps = RibbonCleaner.NormalizeSizesAndLabels(xmlWps);
                // The null-conditional keeps logging from throwing and reports length 0 if no XML
                // was produced.
                Log.Information("GetCustomUI (WPS) 完成, XML 长度={Len}", xmlWps?.Length ?? 0);
                return xmlWps;
            }
            catch (Exception ex)
            {
                // On any exception, WPS also shows an error dialog. Both hosts still receive
                // RibbonCleaner's fallback XML, so the ribbon always gets a definition.
                Log.Error(ex, "GetCustomUI 失败");
                if (!ExcelCompat.IsExcel)
                    UiDialog.Error(null, "功能区分组加载失败", ex.Message);
                return RibbonCleaner.GetExcelFallbackRibbon();
            }
        }

        public void GetLoginLabel(IRibbonControl control, ref string label)
        {
            AddIn addIn = AddIn.Current;
            // The host calls this again after each Invalidate, so the label follows the current
            // login state.
            label = (addIn != null && addIn.IsLoggedIn) ? "已登录" : "登录";
        }

        public void GetLoginScreentip(IRibbonControl control, ref string screentip)
        {
            AddIn addIn = AddIn.Current;
            screentip = (addIn != null && addIn.IsLoggedIn) ? "已登录（点击打开应用市场）" : "登录（点击后打开应用市场登录）";
        }

        public void GetLogoutVisible(IRibbonControl control, ref bool visible)
        {
            AddIn addIn = AddIn.Current;
            // The logout control shows only while a user is logged in. A missing AddIn counts as
            // logged out.
            visible = addIn != null && addIn.IsLoggedIn;
        }

        /// <summary>
        /// Ribbon 标签可见性：由插件 GetTabs() 动态控制
        /// </summary>
        public void GetPluginGroupVisible(IRibbonControl control, ref bool visible)
        {
            // The group's Tag holds the plugin id. Untagged groups stay visible, and tagged ones
            // show only while the registry knows the plugin.
            string pluginId = control != null ? control.Tag : null;
            if (string.IsNullOrEmpty(pluginId))
            {
                visible = true;
                return;
            }
            visible = PluginRibbonRegistry.ContainsPlugin(pluginId);
            Log.Information("GetPluginGroupVisible Id={Id} Tag={Tag} Visible={Visible}",
                control != null ? control.Id : null, pluginId, visible);
        }

        public void GetPluginButtonVisible(IRibbonControl control, ref bool visible)
        {
            string tag = control != null ? control.Tag : null;
            Log.Information("GetPluginButtonVisible Id={Id} Tag={Tag}",
                control != null ? control.Id : null, tag);
            if (string.IsNullOrEmpty(tag))
            {
                visible = true;
                return;
            }
            // The Tag is split at the first '|', so "abc|check-update" gives plugin "abc" and
            // command "check-update". A sep of -1 (no bar) or 0 (empty plugin id) leaves the
            // button visible. Later bars stay inside the command id.
            int sep = tag.IndexOf('|');
            if (sep <= 0)
            {
                visible = true;
                return;
            }
            string pluginId = tag.Substring(0, sep);
            string commandId = tag.Substring(sep + 1);

            // When both versions are known, the update button shows only if they differ ignoring
            // case. Local "1.2.0" with remote "1.3.0" shows it, and equal strings hide it.
            if (string.Equals(commandId, "check-update", StringComparison.OrdinalIgnoreCase))
            {
                AddIn addIn = AddIn.Current;
                if (addIn != null)
                {
                    string localVersion = addIn.GetLocalPluginVersion(pluginId);
                    string remoteVersion = addIn.GetRemoteLatestVersion(pluginId);
                    if (!string.IsNullOrEmpty(localVersion) && !string.IsNullOrEmpty(remoteVersion))
                    {
                        visible = !string.Equals(localVersion, remoteVersion, StringComparison.OrdinalIgnoreCase);
                        return;
                    }
                }
                // 降级：按 Label 推断
                RibbonButton btn = PluginRibbonRegistry.FindButton(pluginId, commandId);
                visible = btn != null && !string.IsNullOrEmpty(btn.Label) && btn.Label.StartsWith("⬆");
                return;
            }

            // Every other plugin command is visible only while the registry still holds it.
            visible = PluginRibbonRegistry.ContainsCommand(pluginId, commandId);
        }

        public void GetPluginTabLabel(IRibbonControl control, ref string label)
        {
            string tabId = control != null ? control.Tag : null;
            Log.Information("GetPluginTabLabel Id={Id} Tag={Tag}", control != null ? control.Id : null, tabId);
            if (string.IsNullOrEmpty(tabId))
            {
                label = null;
                return;
            }
            // The tab Tag holds the id of a registered group, and the tab takes that group's
            // label. An unknown id yields null.
            PluginRibbonRegistry.PluginRibbonGroup g = PluginRibbonRegistry.FindGroup(tabId);
            label = g != null ? g.GroupLabel : null;
        }

        public void GetPluginTabVisible(IRibbonControl control, ref bool visible)
        {
            string tabId = control != null ? control.Tag : null;
            Log.Information("GetPluginTabVisible Id={Id} Tag={Tag}", control != null ? control.Id : null, tabId);
            if (string.IsNullOrEmpty(tabId))
            {
                visible = true;
                return;
            }
            // An untagged tab stays visible. A tagged tab shows only while the registry holds that
            // plugin id.
            visible = PluginRibbonRegistry.ContainsPlugin(tabId);
        }

        public void GetPluginGroupLabel(IRibbonControl control, ref string label)
        {
            string pluginId = control != null ? control.Tag : null;
            if (string.IsNullOrEmpty(pluginId))
            {
                label = null;
                return;
            }
            // Same lookup as the tab label. A null label is returned for an unknown or empty
            // plugin id.
            PluginRibbonRegistry.PluginRibbonGroup g = PluginRibbonRegistry.FindGroup(pluginId);
            label = g != null ? g.GroupLabel : null;
        }

        public void GetPluginButtonLabel(IRibbonControl control, ref string label)
        {
            string tag = control != null ? control.Tag : null;
            if (string.IsNullOrEmpty(tag))
            {
                label = null;
                return;
            }
            // Same Tag parsing as GetPluginButtonVisible, but a malformed Tag yields a null label
            // instead of a default.
            int sep = tag.IndexOf('|');
            if (sep <= 0)
            {
                label = null;
                return;
            }
            string pluginId = tag.Substring(0, sep);
            string commandId = tag.Substring(sep + 1);

            // The update command prefers a version-based label and otherwise uses the label stored
            // with the registered button.
            if (string.Equals(commandId, "check-update", StringComparison.OrdinalIgnoreCase))
            {
                string dynamicLabel = BuildCheckUpdateLabel(pluginId);
                if (!string.IsNullOrEmpty(dynamicLabel))
                {
                    label = dynamicLabel;
                    return;
                }
            }

            RibbonButton btn = PluginRibbonRegistry.FindButton(pluginId, commandId);
            label = btn != null ? btn.Label : null;
        }

        /// <summary>
        /// Returns null when AddIn is missing, when either version is empty, or when anything
        /// throws. The caller then falls back to the registry label.
        /// </summary>
        private static string BuildCheckUpdateLabel(string pluginId)
        {
            try
            {
                AddIn addIn = AddIn.Current;
                if (addIn == null) return null;
                string localVer = addIn.GetLocalPluginVersion(pluginId);
                string remoteVer = addIn.GetRemoteLatestVersion(pluginId);
                if (string.IsNullOrEmpty(localVer) || string.IsNullOrEmpty(remoteVer)) return null;
                if (!string.Equals(localVer, remoteVer, StringComparison.OrdinalIgnoreCase))
                    return "发现新版本";
                return "已是最新";
            }
            catch { return null; }
        }

        private static string GetPluginBaseDir()
        {
            // The path is %APPDATA%\NorveDex\Plugins. It is created on demand so the builder
            // always receives an existing directory.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorveDex", "Plugins");
            // Creating the folder on demand means the builders never receive a path that does not
            // exist.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        public override object LoadImage(string imageId)
        {
            return GetIcon(imageId);
        }

        /// <summary>
        /// Looks up the exact name first. If the id has no dot it retries with ".png", so "Logo"
        /// tries "Logo" and then "Logo.png". An id with a dot that is not found returns null.
        /// </summary>
        private object GetIcon(string imageId)
        {
            if (string.IsNullOrEmpty(imageId))
                return null;

            Log.Information("LoadImage imageId={ImageId}", imageId);

            // XML 中 image 属性可能为 "Xxx.png" 或 "Xxx"（无扩展名）
            var bitmap = ResourceHelper.GetResourceBitmap(imageId);
            if (bitmap != null)
                return bitmap;

            if (!imageId.Contains("."))
                return ResourceHelper.GetResourceBitmap(imageId + ".png");

            return null;
        }

        /// <summary>
        /// 显示或隐藏CTP
        /// </summary>
        public void ShowCTP()
        {
            Log.Information("ShowCTP");
            // No url is passed, so an existing pane is only reshown and a new one starts on its
            // default page.
            var hwnd = GetActiveWindowHwnd();
            CTPManager.Instance.ShowCTP(hwnd);
        }

        /// <summary>
        /// 按钮：应用市场 - 在窗口级 CTP 中打开市场（多轮浏览）
        /// </summary>
        public void ShowMarketCTP()
        {
            Log.Information("ShowMarketCTP");
            // Makes exactly the same call as ShowCTP, for the active window's handle.
            var hwnd = GetActiveWindowHwnd();
            CTPManager.Instance.ShowCTP(hwnd);
        }

        /// <summary>
        /// 删除CTP
        /// </summary>
        public void DeleteCTP()
        {
            Log.Information("DeleteCTP");
            var hwnd = GetActiveWindowHwnd();
            // Removes only the pane belonging to the currently active window.
            CTPManager.Instance.DeleteCTP(hwnd);
        }

        private int GetActiveWindowHwnd()
        {
            return WpsCompat.GetActiveWindowHwnd();
        }

        /// <summary>
        /// Ribbon 加载完成，保存实例
        /// </summary>
        public void OnLoad(IRibbonUI ribbon)
        {
            Log.Information("RibbonUI.OnLoad");
            // Storing the instance is what makes Refresh and TryRefresh effective.
            _ribbon = ribbon;
        }

        /// <summary>
        /// 刷新 Ribbon，反映最新授权状态
        /// </summary>
        public static void Refresh()
        {
            try
            {
                // Refresh fails silently. It does nothing before OnLoad and only logs an
                // Invalidate error, while TryRefresh reports the outcome to its caller.
                if (_ribbon != null)
                {
                    _ribbon.Invalidate();
                    Log.Information("Ribbon 已刷新");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Ribbon 刷新失败");
            }
        }

        /// <summary>
        /// 软刷新：仅当 _ribbon 已保存（OnLoad 已调用）时尝试 Invalidate。
        /// 返回 true 表示成功触发刷新。
        /// </summary>
        public static bool TryRefresh()
        {
            // Returns false both before OnLoad and when Invalidate throws. True means the host
            // accepted the invalidation.
            if (_ribbon == null)
            {
                Log.Information("Ribbon 尚未就绪，跳过刷新（结构变更需重启宿主生效）");
                return false;
            }
            try
            {
                _ribbon.Invalidate();
                Log.Information("Ribbon 已刷新（Invalidate）");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Ribbon 刷新失败");
                return false;
            }
        }

        /// <summary>
        /// 通用插件命令分发：插件通过 Ribbon Tag 属性声明控件归属。
        /// 宿主不感知任何具体功能标识，由 AddIn.ExecutePluginCommand 路由到目标插件。
        /// </summary>
        public void OnPluginCommand(IRibbonControl control)
        {
            string tag = control != null ? control.Tag : null;
            string controlId = control != null ? control.Id : null;
            Log.Information("OnPluginCommand Id={Id} Tag={Tag}", controlId, tag);

            // Checks run in this order: missing Tag, malformed Tag, AddIn not ready. Each one
            // shows a warning and returns without running anything.
            if (string.IsNullOrEmpty(tag))
            {
                UiDialog.Warning(null, "插件按钮异常", "该按钮未配置命令标识。");
                return;
            }

            int sep = tag.IndexOf('|');
            if (sep <= 0)
            {
                UiDialog.Warning(null, "插件按钮异常", "命令标识格式无效：" + tag);
                return;
            }
            string pluginId = tag.Substring(0, sep);
            string commandId = tag.Substring(sep + 1);

            AddIn addIn = AddIn.Current;
            if (addIn == null)
            {
                UiDialog.Warning(null, "插件系统未就绪", "插件系统尚未初始化完成，请稍后重试。");
                return;
            }

            // The returned text is only logged. Empty and non-empty results are both treated as
            // completion.
            string result = addIn.ExecutePluginCommand(pluginId, commandId);
            if (string.IsNullOrEmpty(result))
            {
                Log.Information("OnPluginCommand 完成（插件未返回内容）: {Plugin}/{Cmd}", pluginId, commandId);
                return;
            }
            Log.Information("OnPluginCommand 完成: {Plugin}/{Cmd} → {Result}", pluginId, commandId, result);
        }

        /// <summary>
        /// 按钮点击回调：宿主通用按钮根据 Tag 执行对应操作
        /// </summary>
        public void OnButtonAction(IRibbonControl control)
        {
            Log.Information("OnButtonAction Id={Id} Tag={Tag}", control.Id, control.Tag);
            // The Tag is preferred, and the control Id is used when the Tag is null.
            string tag = control.Tag ?? control.Id;

            try
            {
                // Tags are matched exactly and case-sensitively. An unmatched tag reaches the
                // default branch.
                switch (tag)
                {
                    case "market":
                        Log.Information("→ 打开应用市场（右侧任务窗格）");
                        ShowMarketCTP();
                        break;

                    case "update":
                        Log.Information("→ 插件管理");
                        AddIn addInUpdate = AddIn.Current;
                        // Without an AddIn the user is told to retry, and no update check runs.
                        if (addInUpdate == null) { UiDialog.Warning(null, "插件初始化中", "请稍后重试。"); break; }
                        addInUpdate.CheckUpdatesNow();
                        break;

                    case "license":
                        Log.Information("→ 权限查询");
                        AddIn addInLicense = AddIn.Current;
                        if (addInLicense == null) { UiDialog.Warning(null, "插件初始化中", "请稍后重试。"); break; }
                        addInLicense.ShowPermissionQuery();
                        break;

                    case "login":
                        Log.Information("→ 用户登录");
                        AddIn addInLogin = AddIn.Current;
                        if (addInLogin == null)
                        {
                            Log.Warning("AddIn.Current 尚未初始化，请重启 WPS 后重试");
                            UiDialog.Error(null, "登录不可用", "登录功能初始化失败，请重启 WPS 后重试。");
                            break;
                        }
                        // A logged-in user gets the user form instead of a second login.
                        if (addInLogin.IsLoggedIn)
                        {
                            addInLogin.ShowLoggedInUserForm();
                            break;
                        }
                        // A non-empty token counts as a successful login. Null or empty means
                        // cancelled or failed.
                        if (!string.IsNullOrEmpty(addInLogin.ShowLoginAndGetToken()))
                        {
                            string authUser = string.IsNullOrEmpty(addInLogin.CurrentUsername) ? "未知用户" : addInLogin.CurrentUsername;
                            var authRows = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
                            {
                                new System.Collections.Generic.KeyValuePair<string, string>("当前用户", authUser),
                                new System.Collections.Generic.KeyValuePair<string, string>("授权同步", "已完成"),
                                new System.Collections.Generic.KeyValuePair<string, string>("插件加载", "已按授权加载")
                            };
                            UiDialog.Success(null, "登录成功", "欢迎使用青禾办公插件，授权信息已同步到本机。", "登录状态已同步至网页端", authRows, "授权正确。");
                            break;
                        }
                        UiDialog.Warning(null, "登录未完成", "登录已取消或失败，请重试。");
                        break;

                    case "logout":
                    {
                        Log.Information("→ 用户登出");
                        AddIn addInLogout = AddIn.Current;
                        if (addInLogout == null || !addInLogout.IsLoggedIn)
                        {
                            UiDialog.Info(null, "无需登出", "当前未登录。");
                            break;
                        }
                        string confirmUser = string.IsNullOrEmpty(addInLogout.CurrentUsername) ? "当前用户" : addInLogout.CurrentUsername;
                        bool confirmed = UiDialog.Confirm(null, "登出确认",
                            "确认登出？\n\n登出后将同步清除网页端登录态，并卸载已加载的插件。",
                            "账号：" + confirmUser, null, "确 认 登 出", "取 消",
                            "登出不影响你的已购授权，下次登录即可继续使用。");
                        // Declining the confirmation leaves the login state untouched.
                        if (!confirmed)
                            break;
                        addInLogout.Logout(true);
                        UiDialog.Success(null, "已登出", "网页端登录态已同步清除，插件已卸载。");
                        break;
                    }

                    case "ctp":
                        Log.Information("→ 显示/隐藏任务窗格");
                        ShowCTP();
                        break;

                    case "plugin-mgr":
                        Log.Information("→ 管理控制台");
                        try
                        {
                            // The form is shown modeless. Its own try/catch reports a failure
                            // under a specific title instead of the generic handler below.
                            new PluginManagerForm().Show();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "打开管理控制台失败");
                            UiDialog.Error(null, "管理控制台", "打开管理控制台失败：" + ex.Message);
                        }
                        break;

                    case "appearance":
                        Log.Information("→ 外观设置");
                        try
                        {
                            // Same pattern as the management console: modeless, with a local error
                            // dialog.
                            new UiThemeSettingsForm().Show();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "打开外观设置失败");
                            UiDialog.Error(null, "外观设置", "打开外观设置失败：" + ex.Message);
                        }
                        break;

                    case "about":
                    {
                        Log.Information("→ 关于");
                        string hostVer = WpsCompat.GetRealVersion();
                        var asmVer = typeof(RibbonUI).Assembly.GetName().Version;
                        string addinVer = asmVer != null
                            ? string.Format("青禾 NorveDex v{0}.{1}.{2}", asmVer.Major, asmVer.Minor, asmVer.Build)
                            : "青禾 NorveDex";
                        var aboutRows = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
                        {
                            new System.Collections.Generic.KeyValuePair<string, string>("宿主版本", hostVer),
                            new System.Collections.Generic.KeyValuePair<string, string>("ExcelDna", ExcelDna.Integration.ExcelDnaUtil.ExcelVersion.ToString()),
                            new System.Collections.Generic.KeyValuePair<string, string>("IsET (WPS)", WpsCompat.IsET.ToString()),
                            new System.Collections.Generic.KeyValuePair<string, string>("IsExcel", ExcelCompat.IsExcel.ToString()),
                            new System.Collections.Generic.KeyValuePair<string, string>("插件系统", addinVer)
                        };
                        UiDialog.Info(null, "关于 青禾", "青禾办公插件 · 支持 WPS 与 Excel 双宿主。", "专业的表格与图表增强工具集", aboutRows, "授权服务由「青禾办公插件网」提供。");
                        break;
                    }

                    default:
                        // Unknown tags are logged and shown to the user with the tag text.
                        Log.Warning("OnButtonAction → 未知 Tag: {Tag}", tag);
                        UiDialog.Warning(null, "未知操作", "未识别的命令：" + tag);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping a branch is logged with its tag and shown in an error
                // dialog, so no button click propagates an exception to the host.
                Log.Error(ex, "OnButtonAction 执行失败 Tag={Tag}", tag);
                UiDialog.Error(null, "操作失败", "执行「" + tag + "」时发生异常：" + ex.Message);
            }
        }
    }
}
