using System;

namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 宿主代理接口 - Contracts 层定义
    /// 允许 Plugin 通过此接口调用宿主功能（如 Ribbon 注册、日志等）
    /// 注意：这是 Contracts 层的接口，供 Plugin 调用，宿主实现此接口
    /// </summary>
    public interface IHostProxy
    {
        /// <summary>
        /// 注册 UDF 函数到资源管理器（兼容模式，不提供元数据）
        /// </summary>
        /// <param name="func">函数委托（必须是实际方法引用，如 MyPlugin.MyFunc，不允许 Lambda）</param>
        void RegisterFunction(Delegate func);

        /// <summary>
        /// 注册 UDF 函数并提供元数据
        /// </summary>
        /// <param name="meta">UDF 元数据</param>
        /// <param name="func">函数委托（必须是实际方法引用，如 MyPlugin.MyFunc，不允许 Lambda）</param>
        void RegisterUdf(UdfMetadata meta, Delegate func);

        /// <summary>
        /// 注册 Ribbon 按钮到主 Tab
        /// </summary>
        /// <param name="buttons">按钮数组</param>
        void RegisterRibbonTab(RibbonButton[] buttons);

        /// <summary>
        /// 注册插件 Ribbon 分组（按 dllGroups 展示，支持授权锁）
        /// </summary>
        void RegisterPluginRibbon(string pluginId, string groupLabel, RibbonButton[] buttons);

        /// <summary>
        /// 注册插件 Ribbon 分组（preview/auto + sizing + overflow，一次性写入）
        /// </summary>
        void RegisterPluginRibbonGroups(string pluginId, PluginRibbonRegistry.PluginRibbonGroup[] groups);

        /// <summary>
        /// 执行 Ribbon 编排链：
        ///   插件收集 -> RibbonPostProcessor 应用界面设置 ->
        ///   IRibbonBuildFilter 二次过滤 -> RibbonPresetSelector 预设切换 ->
        ///   RibbonBuilder 构建新的 Ribbon -> 失败回退为只含系统分组的 Ribbon。
        /// </summary>
        PluginRibbonRegistry.PluginRibbonGroup[] BuildCommandRibbon(RibbonBuildRequest request);

        /// <summary>
        /// 触发 Ribbon 刷新（强制按当前状态重建并失效缓存）
        /// </summary>
        bool RefreshRibbon();

        /// <summary>
        /// 获取 Plugin 的权限信息
        /// </summary>
        /// <param name="pluginId">Plugin 标识</param>
        /// <returns>权限信息（code：0=免费/允许，1=付费/允许，2=未付费 Elvazo，-2=网络错误，3=已过期，-1=异常/宿主未绑定）</returns>
        PermissionInfo GetPermission(string pluginId);

        /// <summary>
        /// 获取市场地址（由 Data Contract 写入 meta.json）
        /// </summary>
        string GetMarketUrl();

        /// <summary>
        /// 获取插件最新版本（following 包从 meta.json snapshot 读取，由安装/runtime sync/RefreshMetadata 写入）
        /// </summary>
        /// <param name="pluginId">插件标识</param>
        /// <returns>最新版本号，未知时返回 null</returns>
        string GetPluginLatestVersion(string pluginId);

        /// <summary>
        /// 打开 URL（使用系统默认浏览器）
        /// </summary>
        /// <param name="url">URL 地址</param>
        /// <returns>成功返回 true，失败返回 false</returns>
        bool OpenUrl(string url);

        /// <summary>
        /// 注册自定义任务窗格
        /// </summary>
        /// <param name="title">窗格标题</param>
        /// <param name="controlType">用户控件类型（必须实现 IPluginContent, IDisposable）</param>
        void RegisterTaskPane(string title, Type controlType);

        /// <summary>
        /// 在 UI 线程执行任务并设置超时
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="action">要执行的操作</param>
        /// <param name="timeoutMs">超时时间（毫秒）</param>
        T InvokeWithTimeout<T>(Func<T> action, int timeoutMs);

        /// <summary>
        /// 获取宿主应用程序对象
        /// </summary>
        /// <returns>对于 Excel，返回 Excel.Application COM 对象</returns>
        object GetHostApplication();

        /// <summary>
        /// 获取宿主应用配置值（从 host-config.ini 读取）
        /// </summary>
        /// <param name="key">配置键名</param>
        /// <returns>配置值，如果不存在返回空字符串</returns>
        string GetHostSetting(string key);

        /// <summary>
        /// 获取主题设置（当前生效主题 key），由宿主的主题服务在 SettingService 上托管。
        /// </summary>
        string GetThemeSettings();

        /// <summary>
        /// 获取主题服务（宿主在 SubPane 打开前绑定；插件通过它读取当前主题）。
        /// 返回的对象可安全地传入带 Contracts.Theme.IThemeService 参数的插件方法（委托类型在 Contracts 中，宿主端 As 转换可用）。
        /// </summary>
        NorveDex.Platform.Contracts.Theme.IThemeService GetThemeService();

        /// <summary>
        /// 打开当前插件的 DLL 载入窗口（由宿主 UI 层实现，插件零 UI 依赖）
        /// </summary>
        /// <param name="pluginId">插件标识</param>
        /// <returns>成功返回 null；失败返回错误描述字符串</returns>
        string OpenDllLoadControl(string pluginId);

        /// <summary>
        /// 打开两栏 Ribbon 编辑器，写入/读取指定 ribbon_commands.json（由宿主 UI 层实现，插件零 UI 依赖）
        /// </summary>
        /// <param name="pluginId">插件标识（用于标题）</param>
        /// <param name="commandsJsonPath">ribbon_commands.json 的绝对路径（以 pluginsDir 为根、末级为 plugin_current）</param>
        /// <returns>成功返回 null；失败返回错误描述字符串</returns>
        string OpenRibbonEdit(string pluginId, string commandsJsonPath);

        /// <summary>
        /// 插件请求宿主关闭自己开启的管理类窗体（DLL 载入窗口、Ribbon 管理窗口）。
        ///
        /// 典型调用时机：clean_files 模式运行前；同一插件的多个按钮同时只允许一个管理窗体。
        /// 宿主必须走 Elvazo 的"关闭审计旁路"：不读 canClose/replacePendingId、不写 close.attempt/close.decision，
        /// 但保留必要的 close.requested/close.completed INFO 与兜底 ERROR 日志。
        /// 宿主只关闭"当前插件自己缓存的窗体实例"。
        /// </summary>
        void CloseManagementForms(string pluginId);

        /// <summary>
        /// 输出日志
        /// </summary>
        void Log(LogLevel level, string message);
    }
}
