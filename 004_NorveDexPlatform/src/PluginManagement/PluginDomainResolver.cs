/*
 * Makes a plugin AppDomain load platform assemblies from the host's own dependency directory.
 * InstallInto computes that directory in the host domain, creates a resolver inside the plugin
 * domain and calls Install there. As a result, the AssemblyResolve handler is registered in the
 * plugin domain, not the host's.
 */
using System;
using System.IO;
using System.Reflection;
using Serilog;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 插件域的宿主依赖解析：影子目录不含平台程序集（Contracts / Platform / HostAbstraction / Ui.Framework），
    /// 插件域里找不到时从宿主依赖目录加载，保证两域使用同一份契约类型。
    /// </summary>
    public sealed class PluginDomainResolver : MarshalByRefObject
    {
        private string _hostDepsDir;

        /// <summary>宿主依赖目录：宿主域中 NorveDex.Platform.Contracts.dll 所在的目录（影子复制时取其原始目录，平台依赖都在那里）。</summary>
        public static string ResolveHostDepsDir()
        {
            var assembly = typeof(IPluginContract).Assembly;
            try
            {
                // CodeBase points at the assembly's original location even when Location points at
                // a shadow copy. Any failure or missing file falls back to Location, and an empty
                // Location gives null.
                var original = new Uri(assembly.CodeBase).LocalPath;
                if (File.Exists(original)) return Path.GetDirectoryName(original);
            }
            catch (Exception) { }
            var location = assembly.Location;
            return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
        }

        public static void InstallInto(AppDomain domain, ILogger logger, string domainName)
        {
            if (domain == null) throw new ArgumentNullException(nameof(domain));
            var hostDepsDir = ResolveHostDepsDir();
            var type = typeof(PluginDomainResolver);
            var resolver = (PluginDomainResolver)domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
            resolver.Install(hostDepsDir);
            (logger ?? Log.Logger).Debug("[PluginDomainResolver] {Domain} 宿主依赖目录: {Dir}", domainName, hostDepsDir);
        }

        /// <summary>在本域（插件域）登记 AssemblyResolve。</summary>
        public void Install(string hostDepsDir)
        {
            _hostDepsDir = hostDepsDir;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // With no directory known, the handler declines and resolution fails as it would
            // without it.
            if (string.IsNullOrEmpty(_hostDepsDir)) return null;
            // Only the simple name plus .dll is probed. For example, a request for
            // NorveDex.Platform.Contracts at any version looks for
            // NorveDex.Platform.Contracts.dll.
            var candidate = Path.Combine(_hostDepsDir, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }
    }
}
