/*
 * Runs inside a plugin AppDomain and holds the single plugin instance created there, so the host
 * drives the plugin through this proxy rather than touching plugin types. Create builds the
 * activator in the target domain, and Activate must run next to load and instantiate the entry
 * type. Only after that do Boot, the Register methods and ExecuteCommand work; before it, Require
 * throws. Boot and Unload bracket the plugin's lifecycle.
 */
using System;
using System.IO;
using System.Reflection;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 插件域内的激活器（跨 AppDomain 远程对象）：创建插件入口类型实例，并代宿主驱动 PluginBase 生命周期
    /// （SetPermission → OnInstall/OnUpgrade → OnLoad → OnStart … OnStop → OnUnload）与注册、命令执行。
    /// </summary>
    public class PluginActivator : MarshalByRefObject
    {
        /// <summary>插件已安装版本的标记文件（runtime 目录下），用于判定首装 / 升级。</summary>
        private const string InstalledVersionFileName = "installed.version";

        private IPluginContract _plugin;

        /// <summary>
        /// Returning null gives the remoting object an unlimited lease, so the host's proxy does
        /// not expire while the domain is alive.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public static PluginActivator Create(AppDomain domain)
        {
            if (domain == null) throw new ArgumentNullException(nameof(domain));
            var type = typeof(PluginActivator);
            return (PluginActivator)domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
        }

        /// <summary>在本域加载插件程序集并实例化入口类型；返回插件实例（MarshalByRefObject 则为远程代理）。</summary>
        public object Activate(string dllPath, string entryTypeName)
        {
            var assembly = Assembly.LoadFrom(dllPath);
            // Passing true makes a missing type throw instead of returning null.
            var type = assembly.GetType(entryTypeName, true);
            if (!typeof(IPluginContract).IsAssignableFrom(type))
                throw new InvalidOperationException("入口类型未实现 IPluginContract: " + entryTypeName);
            _plugin = (IPluginContract)Activator.CreateInstance(type);
            return _plugin;
        }

        public void Boot(string pluginId, string pluginRoot, PermissionInfo permission)
        {
            var plugin = Require();
            var context = new PluginContext(pluginId, pluginRoot);
            // Permission is set before any lifecycle call, so OnInstall and OnUpgrade already run
            // with it.
            plugin.SetPermission(permission);

            var marker = Path.Combine(context.RuntimeDir, InstalledVersionFileName);
            var installed = File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
            // No marker file means a first install, which calls OnInstall. A marker whose text
            // differs from Version by ordinal comparison calls OnUpgrade, and an equal one calls
            // neither.
            if (installed == null) plugin.OnInstall();
            else if (!string.Equals(installed, plugin.Version, StringComparison.Ordinal)) plugin.OnUpgrade();
            // The marker is written before OnLoad, so a plugin whose OnLoad throws is still
            // counted as installed at this version on the next Boot.
            File.WriteAllText(marker, plugin.Version ?? string.Empty);

            plugin.OnLoad(context);
            plugin.OnStart();
        }

        public void RegisterFunctions(IHostProxy host) => Require().RegisterFunctions(host);

        public void RegisterRibbon(IHostProxy host) => Require().RegisterRibbon(host);

        public void RegisterTaskPane(IHostProxy host) => Require().RegisterTaskPane(host);

        public string ExecuteCommand(string commandId) => Require().ExecuteCommand(commandId);

        public string GetPluginId() => _plugin?.PluginId;

        // virtual：调用方写 activator?.OnHostReady() 时编译为非虚 call，Mono 对非虚 call 不经远程代理
        public virtual void OnHostReady() => _plugin?.OnHostReady();

        public void Unload()
        {
            var plugin = _plugin;
            if (plugin == null) return;
            // OnUnload runs even when OnStop throws. That exception still reaches the caller, and
            // _plugin keeps its reference.
            try { plugin.OnStop(); }
            finally { plugin.OnUnload(); }
        }

        private IPluginContract Require()
        {
            return _plugin ?? throw new InvalidOperationException("插件尚未激活");
        }
    }
}
