/*
 * Created inside a plugin AppDomain to find the plugin's entry type there, so the host domain
 * never loads the plugin assembly and only receives a type name string.
 */
using System;
using System.Linq;
using System.Reflection;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 插件域内的类型探测（manifest 未写 entryType 时找实现 IPluginContract 的入口类型）。
    /// </summary>
    public sealed class PluginDomainHelper : MarshalByRefObject
    {
        public static PluginDomainHelper Create(AppDomain domain)
        {
            if (domain == null) throw new ArgumentNullException(nameof(domain));
            var type = typeof(PluginDomainHelper);
            return (PluginDomainHelper)domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
        }

        /// <summary>返回首个可实例化的 IPluginContract 实现；多个时优先类型名含 pluginId 的。没有返回 null。</summary>
        public string FindPluginTypeName(string dllPath, string pluginId)
        {
            var assembly = Assembly.LoadFrom(dllPath);
            Type[] types;
            // If some types fail to load, the ones that did load are still searched.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            var candidates = types
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IPluginContract).IsAssignableFrom(t))
                .ToList();
            if (candidates.Count == 0) return null;
            // The preferred type is one whose simple name contains pluginId, matched
            // case-insensitively; for example, pluginId "report" picks ReportPlugin over Helper.
            // Otherwise the first candidate in GetTypes order is returned.
            var preferred = string.IsNullOrEmpty(pluginId) ? null
                : candidates.FirstOrDefault(t => t.Name.IndexOf(pluginId, StringComparison.OrdinalIgnoreCase) >= 0);
            return (preferred ?? candidates[0]).FullName;
        }
    }
}
