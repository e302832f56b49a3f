/*
 * Maps window ids to IWindowModule instances in one shared dictionary guarded by _sync. Install
 * must be called first: until then the dictionary is null, Register silently drops modules and
 * Show returns false. Show only looks the module up under the lock and calls module.Show after
 * leaving it, so a modal window blocking inside Show does not hold the lock against other
 * registrations.
 */
using System;
using System.Collections.Generic;
using NorveDex.Platform.Contracts.Ui;

namespace NorveDex.Ui.Framework.Ui.WindowModule
{
    /// <summary>
    /// 窗口模块表：IWindowModule 按 WindowId 登记，Show 时带 IWindowContext（owner 句柄 + 参数）打开。
    /// Install 之前登记与打开均为 no-op。
    /// </summary>
    public static class WindowContextBootstrap
    {
        private static Dictionary<string, IWindowModule> _modules;
        private static readonly object _sync = new object();

        public static void Install()
        {
            lock (_sync)
            {
                // Ordinal comparison makes ids case-sensitive, so "Main" and "main" are separate
                // entries. Calling Install again keeps the existing table and its entries.
                if (_modules == null) _modules = new Dictionary<string, IWindowModule>(StringComparer.Ordinal);
            }
        }

        /// <summary>登记模块；同一 WindowId 再次登记时替换旧模块。</summary>
        public static void Register(IWindowModule module)
        {
            if (module == null || string.IsNullOrEmpty(module.WindowId)) return;
            lock (_sync)
            {
                if (_modules == null) return;
                _modules[module.WindowId] = module;
            }
        }

        /// <summary>打开已登记的窗口；未登记返回 false。</summary>
        public static bool Show(string windowId, IWindowContext context)
        {
            if (string.IsNullOrEmpty(windowId)) return false;
            IWindowModule module;
            lock (_sync)
            {
                if (_modules == null || !_modules.TryGetValue(windowId, out module)) return false;
            }
            // A null context is replaced by one with a zero owner and no parameters, so modules
            // opened through here never receive null.
            module.Show(context ?? CreateContext(IntPtr.Zero));
            return true;
        }

        public static IWindowContext CreateContext(IntPtr ownerHwnd, params object[] parameters)
        {
            // An explicit null array passed for parameters becomes an empty one, so Parameters is
            // never null.
            return new WindowContext(ownerHwnd, parameters ?? new object[0]);
        }

        private sealed class WindowContext : IWindowContext
        {
            public WindowContext(IntPtr ownerHwnd, object[] parameters)
            {
                OwnerHwnd = ownerHwnd;
                Parameters = parameters;
            }

            public IntPtr OwnerHwnd { get; private set; }
            public object[] Parameters { get; private set; }
        }
    }
}
