/*
 * Hooks the app domain's AssemblyResolve event so that an assembly the runtime cannot find is
 * looked up by simple name as a .dll file. It tries three folders in turn: the XLL's directory,
 * this assembly's directory and the application base directory. Register can be called any number
 * of times from any thread, and the handler is still attached only once.
 */
using System;
using System.IO;
using System.Reflection;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 解析器：当 Scoop/UDF 等插件加载时引用的程序集不在默认探测路径中，
    /// 在 AssemblyResolve 时依次从 XLL 所在目录、当前程序集目录和应用程序基目录加载
    /// </summary>
    internal static class AssemblyResolver
    {
        /// <summary>
        /// Volatile so that the unlocked first check sees a true value written inside the lock by
        /// another thread.
        /// </summary>
        private static volatile bool _registered = false;
        private static readonly object _lock = new object();

        public static void Register()
        {
            if (_registered) return;
            lock (_lock)
            {
                // Two threads can both pass the first check. This second check makes only one of
                // them subscribe, so the handler is never attached twice.
                if (_registered) return;
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                _registered = true;
            }
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name + ".dll";
            var xllDir = GetXllDirectory();
            var asmDir = GetAssemblyDirectory();
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            string[] probeRoots = { xllDir, asmDir, baseDir };
            foreach (var root in probeRoots)
            {
                // A helper that failed returns null, and that root is skipped.
                if (string.IsNullOrEmpty(root)) continue;
                var fullPath = Path.Combine(root, name);
                if (File.Exists(fullPath))
                {
                    try
                    {
                        // A file that exists but throws on load falls through to the next root.
                        // Null after all three roots tells the runtime resolution failed.
                        return Assembly.LoadFrom(fullPath);
                    }
                    catch { }
                }
            }
            return null;
        }

        private static string GetXllDirectory()
        {
            try
            {
                // Any exception while reading the XLL path yields null, which drops this root from
                // probing.
                var xllPath = ExcelDna.Integration.ExcelDnaUtil.XllPath;
                if (!string.IsNullOrEmpty(xllPath))
                {
                    return Path.GetDirectoryName(xllPath);
                }
            }
            catch { }
            return null;
        }

        private static string GetAssemblyDirectory()
        {
            try
            {
                var location = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(location))
                {
                    return Path.GetDirectoryName(location);
                }
            }
            catch { }
            return null;
        }
    }
}
