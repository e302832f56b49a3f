using System;
using System.IO;
using System.Collections.Generic;

namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 所有插件必须继承的抽象基类。
    /// 提供默认空实现，使最小插件无需覆盖所有方法即可编译运行。
    /// 继承 MarshalByRefObject 确保跨 AppDomain 调用时远程引用保活。
    /// </summary>
    public abstract class PluginBase : MarshalByRefObject, IPluginContract
    {
        /// <summary>
        /// 初始化为永久保活（不会因空闲超时而被 GC 回收）。
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// 插件唯一标识（建议与 DLL 名称一致）
        /// </summary>
        public abstract string PluginId { get; }

        /// <summary>
        /// 插件显示名称
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// 插件版本
        /// </summary>
        public abstract string Version { get; }

        /// <summary>
        /// 平台上下文（目录路径等），在 OnLoad 时注入。
        /// 插件应通过该属性访问插件目录，避免假设相对路径为 exe 所在目录。
        /// </summary>
        protected IPluginContext Context { get; private set; }

        // ------------------------------------------------------------
        // 默认空实现 —— 插件按需覆盖
        // ------------------------------------------------------------

        /// <inheritdoc />
        public virtual void OnInstall() { }

        /// <inheritdoc />
        public virtual void OnLoad(IPluginContext context)
        {
            // Context is assigned before the migration runs, so a null context throws before any
            // migration. An override that skips base.OnLoad leaves Context null and runs no
            // migration.
            Context = context ?? throw new ArgumentNullException(nameof(context));

            // 自动触发数据库迁移：平台宿主（如 AddInPipeline）会设置
            // DataMigrator 委托，PluginBase 在此统一调用，避免每个插件重复写迁移代码。
            try
            {
                // The static is read once into a local, so clearing it between the null check and
                // the call cannot cause a null dereference.
                var migrator = PluginBase.DataMigrator;
                if (migrator != null)
                {
                    // DataDir already ends in the plugin id. For example, PluginId "Payroll" gives
                    // {DataRoot}\Payroll\Payroll.db, with scripts read from
                    // {AssetsDir}\migrations.
                    string dbPath = Path.Combine(context.DataDir, PluginId + ".db");
                    string migrationsDir = Path.Combine(context.AssetsDir, "migrations");
                    // Every exception from the migrator is swallowed by the catch below, so OnLoad
                    // always completes once Context is set.
                    migrator(dbPath, migrationsDir);
                }
            }
            catch
            {
                // 迁移失败不应阻塞插件加载；插件自行在业务逻辑中处理数据库缺失。
            }
        }

        /// <summary>
        /// 静态委托：由平台宿主（AddInPipeline）在加载时设置。
        /// 插件的 OnLoad 调用后，PluginBase 会自动使用该委托执行数据库迁移。
        /// </summary>
        public static Action<string, string> DataMigrator { get; set; }

        /// <inheritdoc />
        public virtual void OnStop() { }
        /// <inheritdoc />
        public virtual void OnUnload() { }
        /// <inheritdoc />
        public virtual void RegisterFunctions(IHostProxy host) { }
        /// <inheritdoc />
        public virtual void RegisterRibbon(IHostProxy host) { }
        /// <inheritdoc />
        public virtual void RegisterTaskPane(IHostProxy host) { }

        /// <inheritdoc />
        public virtual void OnHostReady() { }
        /// <inheritdoc />
        public virtual void OnUpgrade() { }
        /// <summary>
        /// 由平台调用（经 PluginSandboxProxy）以在插件 AppDomain 内当场执行一个命令。
        /// 设计上由插件自己查自己的模块表并同步调用方法，因此任何 UI / 工作线程都是
        /// 「当场调用当场返回」，无需再通过 MethodInfo.Invoke 反射调用。
        /// 返回值约定：null 代表成功；非 null 返回为错误描述。
        /// 默认实现返回 null（插件不需要任何反射 UI 行为也可工作）。
        /// </summary>
        /// <inheritdoc />
        public virtual string ExecuteCommand( string commandId ) { return null; }

        // ------------------------------------------------------------
        // 权限管理（通用能力，插件继承 PluginBase 即可获得）
        // ------------------------------------------------------------

        /// <summary>
        /// 当前权限信息（由 PipelineBootstrapper 在加载时注入）。
        /// </summary>
        protected PermissionInfo Permission { get; set; }

        /// <summary>
        /// 注入当前权限信息。
        /// </summary>
        public void SetPermission(PermissionInfo permission)
        {
            // Null is accepted; CurrentLevel then reports "trial" and CapabilityFlags reports an
            // empty list.
            Permission = permission;
        }

        /// <summary>
        /// 当前权限等级，旧授权缺失时默认为 "trial"。
        /// </summary>
        protected string CurrentLevel
        {
            get
            {
                // This reads only the level. It does not check IsValid, so an expired standard
                // licence still reports "standard".
                if (Permission == null || string.IsNullOrEmpty(Permission.Level))
                    return "trial";
                // Lower-cased so callers can compare against lower-case literals.
                return Permission.Level.ToLowerInvariant();
            }
        }

        /// <summary>
        /// 当前权限的能力标志列表（只读）。
        /// </summary>
        protected IReadOnlyList<string> CapabilityFlags
        {
            get
            {
                if (Permission != null && Permission.CapabilityFlags != null)
                    return Permission.CapabilityFlags;
                // An empty array is returned rather than null, so callers can enumerate without
                // checks.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// 检查是否拥有指定能力。
        /// 空值时返回 false；比较大小写不敏感。
        /// </summary>
        /// <param name="flag">能力标志，如 "salary_function"</param>
        protected bool HasCapability(string flag)
        {
            // A null or whitespace flag is never granted. The scan is linear, and duplicates in
            // the list are harmless.
            if (string.IsNullOrWhiteSpace(flag) || Permission == null || Permission.CapabilityFlags == null)
                return false;
            for (int i = 0; i < Permission.CapabilityFlags.Count; i++)
            {
                if (string.Equals(Permission.CapabilityFlags[i], flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <inheritdoc />
        public virtual void OnStart() { }
    }
}
