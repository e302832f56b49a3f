/*
 * Implements IThemeService by delegating to ThemeSettingsManager and relays the manager's
 * ThemeChanged event to subscribed IThemeSink objects. Sinks live in one static list, so every
 * ThemeService instance shares them, and the static constructor hooks the manager event once. The
 * service and its subscription handles derive from MarshalByRefObject and return a null lease, so
 * remote callers keep them alive indefinitely.
 */
using System;
using System.Collections.Generic;
using System.Security;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Theme;

namespace NorveDex.Platform.Theme
{
    /// <summary>
    /// 跨插件主题服务实现。提供当前主题获取、保存、重置、订阅能力。
    /// 插件通过 <see cref="IPluginContext.Theme"/> 获取本实例。
    /// </summary>
    public sealed class ThemeService : MarshalByRefObject, IThemeService
    {
        /// <summary>
        /// Shared instance; any other instance would see the same static sinks.
        /// </summary>
        public static readonly IThemeService Default = new ThemeService();

        /// <summary>
        /// Marshal by reference 对象，生命周期复随托管插件宿主（如 Ribbon）。
        /// 此处提供 null 租约，防止 .NET Remoting 租约系统导致服务被回收。
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null; // 无限租约
        }

        private static readonly object SyncRoot = new object();
        private static readonly List<IThemeSink> Sinks = new List<IThemeSink>();

        static ThemeService()
        {
            ThemeSettingsManager.ThemeChanged += OnManagerThemeChanged;
        }

        public ThemeSettings GetCurrent()
        {
            return ThemeSettingsManager.Current;
        }

        public bool Set(ThemeSettings settings)
        {
            return ThemeSettingsManager.Save(settings);
        }

        public bool ResetToDefault()
        {
            ThemeSettingsManager.ResetToDefault();
            return true;
        }

        public ThemeSettings CreatePreset(string name)
        {
            return ThemeSettingsManager.CreatePreset(name);
        }

        /// <summary>
        /// A sink already in the list is not added twice, but each call returns a new handle, and
        /// disposing any of them removes the sink for all.
        /// </summary>
        public IThemeSubscription Subscribe(IThemeSink sink)
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            lock (SyncRoot)
            {
                if (!Sinks.Contains(sink))
                    Sinks.Add(sink);
            }
            return new ThemeSubscription(() => Unsubscribe(sink));
        }

        private static void Unsubscribe(IThemeSink sink)
        {
            lock (SyncRoot)
            {
                Sinks.Remove(sink);
            }
        }

        /// <summary>
        /// The list is copied under the lock and sinks are called outside it, so a sink that
        /// unsubscribes during its callback does not change the list being iterated. A throwing
        /// sink is logged and skipped, and the remaining sinks still run.
        /// </summary>
        private static void OnManagerThemeChanged(ThemeSettings settings)
        {
            IThemeSink[] sinks;
            lock (SyncRoot)
            {
                if (Sinks.Count == 0) return;
                sinks = Sinks.ToArray();
            }
            for (int i = 0; i < sinks.Length; i++)
            {
                try { sinks[i].OnThemeChanged(settings); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "[ThemeService] 主题变更广播失败，已跳过 sink={Sink}", sinks[i].GetType().Name); }
            }
        }

    }

    /// <summary>轻量级订阅句柄。</summary>
    public sealed class ThemeSubscription : MarshalByRefObject, IThemeSubscription
    {
        private Action _unsubscribe;
        private int _disposed;

        public override object InitializeLifetimeService()
        {
            return null; // 无限租约
        }

        internal ThemeSubscription(Action unsubscribe)
        {
            _unsubscribe = unsubscribe ?? throw new ArgumentNullException(nameof(unsubscribe));
        }

        public void Dispose()
        {
            // The Interlocked flag lets only the first Dispose, even across threads, run the
            // unsubscribe action.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            var unsubscribe = _unsubscribe;
            _unsubscribe = null;
            if (unsubscribe != null)
            {
                try { unsubscribe(); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "[ThemeSubscription] 注销订阅失败"); }
            }
        }
    }
}
