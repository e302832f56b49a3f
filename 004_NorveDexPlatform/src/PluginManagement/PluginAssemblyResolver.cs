/*
 * Lets the host domain find plugin dependencies by probing registered directories for a file named
 * after the requested assembly. The AssemblyResolve handler is hooked once, on the first AddPath,
 * and later calls only append directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 宿主域的插件程序集探测：插件 shadow 目录登记后，AssemblyResolve 依次在这些目录里找 &lt;名称&gt;.dll。
    /// </summary>
    public static class PluginAssemblyResolver
    {
        private static readonly List<string> _paths = new List<string>();
        private static bool _installed;

        public static void AddPath(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            lock (_paths)
            {
                // Directories are deduplicated case-insensitively and kept in registration order,
                // which is also the probe order.
                if (!_paths.Contains(dir, StringComparer.OrdinalIgnoreCase)) _paths.Add(dir);
                if (_installed) return;
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                _installed = true;
            }
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used, so version and culture in the request are ignored and
            // the first matching file wins.
            var fileName = new AssemblyName(args.Name).Name + ".dll";
            string[] paths;
            // The list is copied under the lock and probed outside it, so loading an assembly does
            // not block AddPath.
            lock (_paths) paths = _paths.ToArray();
            foreach (var dir in paths)
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
            }
            return null;
        }
    }
}
