/*
 * Keeps every open form in step with the global theme. Install hooks Application.Idle, and each
 * idle pass styles each window once, using its handle in _appliedWindows as the key and pruning
 * handles of closed windows. Theme changes arrive in one of two ways: pushed through an
 * IThemeService subscription, or pulled by a WinForms timer that reads JSON from a provider. Both
 * paths call GlobalTheme.SetCurrent and then ReapplyAllForced, which restyles, invalidates and
 * rescales all open forms with force on. _sync guards the handle set, timer, provider and
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Theme;
using NorveDex.Ui.Framework.Ui.Theme.Render;
using NorveDex.Ui.Framework.Ui.WindowModule;

namespace NorveDex.Ui.Framework.Ui.Theme
{
    /// <summary>
    /// 主题安装器：通过 Application.Idle 对新打开的窗体应用主题，
    /// 并支持两种主题同步方式：
    ///   1) 推送：Subscribe(IThemeService) 订阅主题变更；
    ///   2) 拉取（兜底）：SyncFromProvider 定时读取主题 JSON。
    /// </summary>
    public static class ThemeBootstrap
    {
        /// <summary>
        /// Volatile so the unlocked fast check in Install and Uninstall sees the latest value; both
        /// recheck inside the lock.
        /// </summary>
        private static volatile bool _installed;

        // ---- Watch：主动 pull（兜底路径）---------------------------
        // 定时向提供方获取"当前主题 JSON"，再 ThemeSettings.FromJson 解包 + Apply。
        // 拉取间隔默认 2s。关闭时 StopSyncFromProvider() 停止定时器。
        // ---------------------------------------------------------------------
        private static System.Func<string> _syncProvider;
        /// <summary>
        /// A WinForms Timer raises Tick on the thread running the message loop, so PullOnce can
        /// touch forms directly from the tick.
        /// </summary>
        private static Timer _syncTimer;

        // ---- 推送订阅 --------------------------------------------------------
        // Subscribe 返回的订阅对象保存到 _subscription，供后续退订用。
        // -------------------------------------------------------------------------
        private static IThemeSubscription _subscription;

        // 已应用过主题的窗体句柄
        private static readonly HashSet<IntPtr> _appliedWindows = new HashSet<IntPtr>();

        /// <summary>
        /// Single lock for all static state in this class.
        /// </summary>
        private static readonly object _sync = new object();

        /// <summary>
        /// 安装 Idle 钩子，并初始化窗口上下文与 UI 通道。
        /// </summary>
        public static void Install()
        {
            if (_installed) return;
            lock (_sync)
            {
                if (_installed) return;
                // The flag is set first, so a second caller waiting on the lock returns at the
                // recheck.
                _installed = true;
                // Idle fires each time the message queue empties, so a newly shown form gets
                // styled on the first idle pass after it opens.
                Application.Idle += OnIdle;
                WindowContextBootstrap.Install();
                UiWindowChannelBootstrap.Install();
            }
        }
        /// <summary>撤销安装：摘除 Idle 钩子并清空已应用标记（用于卸载/测试）。</summary>
        public static void Uninstall()
        {
            if (!_installed) return;
            lock (_sync)
            {
                if (!_installed) return;
                Application.Idle -= OnIdle;
                _installed = false;
                // Clearing the set means that after a later Install, every open form is styled
                // again on the next idle pass.
                _appliedWindows.Clear();
            }
        }

        // Idle 触发时扫描所有 Open Form，对尚未应用过主题的窗体应用一次。
        private static void OnIdle(object sender, EventArgs e)
        {
            var formsCol = Application.OpenForms;
            if (formsCol == null || formsCol.Count == 0)
            {
                return;
            }

            Form[] forms;
            try
            {
                // The forms are copied into an array first because styling and event handlers can
                // open or close forms. If the copy fails, this idle pass is skipped.
                forms = new Form[formsCol.Count];
                for (int i = 0; i < formsCol.Count; i++)
                {
                    forms[i] = formsCol[i];
                }
            }
            catch
            {
                return;
            }

            for (int i = 0; i < forms.Length; i++)
            {
                var f = forms[i];
                if (f == null) continue;
                // Reading Handle creates the native window if it does not exist yet. The handle is
                // the key that marks a form as already styled.
                IntPtr h = f.Handle;
                if (h == IntPtr.Zero) continue;
                bool shouldApply = false;
                // The check and the add happen together under the lock, so a handle is claimed
                // only once even when MarkApplied runs at the same time. Styling itself runs
                // outside the lock.
                lock (_sync)
                {
                    if (!_appliedWindows.Contains(h))
                    {
                        _appliedWindows.Add(h);
                        shouldApply = true;
                    }
                }
                if (shouldApply)
                {
                    GlobalTheme.ApplyTo(f);
                    FormScaleAdapter.Apply(f);
                }
            }

            // 清理 appliedWindows：仅移除已关闭窗口的句柄，防止集合无限增长。
            CleanupClosed(forms);
        }

        // 清理已关闭窗口的 handle，不影响仍打开窗口的「已应用」标记。
        // 使用与 OnIdle 相同的 forms 快照（传入参数）。
        private static void CleanupClosed(Form[] stillOpen)
        {
            lock (_sync)
            {
                // Handles are rebuilt from the same snapshot. Windows can reuse a closed window's
                // handle value, so pruning lets a new window that gets a recycled handle still be
                // styled.
                var live = new HashSet<IntPtr>();
                for (int i = 0; i < stillOpen.Length; i++)
                {
                    if (stillOpen[i] != null && stillOpen[i].IsHandleCreated)
                    {
                        live.Add(stillOpen[i].Handle);
                    }
                }

                // Removals are collected first because a HashSet cannot be changed while it is
                // being enumerated.
                var toRemove = new List<IntPtr>();
                foreach (var h in _appliedWindows)
                {
                    if (!live.Contains(h))
                    {
                        toRemove.Add(h);
                    }
                }
                for (int i = 0; i < toRemove.Count; i++)
                {
                    _appliedWindows.Remove(toRemove[i]);
                }
            }
        }

        // ---- 兜底：pull 主题 -------------------------------------------------
        /// <summary>
        /// 启动“主动拉取”定时器：定期获取当前主题 JSON，
        /// 用 ThemeSettings.FromJson 解包后设为当前主题，并强制重绘所有 Form。
        /// intervalMs ≤ 0 自动使用 2000ms（2 秒），>0 则使用设置值。
        /// </summary>
        public static void SyncFromProvider(Func<string> providerJson, int intervalMs)
        {
            if (providerJson == null)
            {
                return;
            }
            // Example: an interval of 0 or -5 becomes 2000 ms; 500 stays 500.
            if (intervalMs <= 0)
            {
                intervalMs = 2000;
            }

            lock (_sync)
            {
                _syncProvider = providerJson;
                // The timer is created once and reused, so later calls only swap the provider and
                // interval.
                if (_syncTimer == null)
                {
                    _syncTimer = new Timer();
                    _syncTimer.Tick += OnSyncTick;
                }
                _syncTimer.Interval = intervalMs;
                if (!_syncTimer.Enabled)
                {
                    _syncTimer.Start();
                }
            }

            // 启动立即拉一次，免等第一个间隔
            PullOnce();
        }

        // 停止定时拉取
        public static void StopSyncFromProvider()
        {
            lock (_sync)
            {
                if (_syncTimer != null)
                {
                    // The Tick handler is detached and the timer disposed, so the next
                    // SyncFromProvider builds a fresh one.
                    _syncTimer.Stop();
                    _syncTimer.Tick -= OnSyncTick;
                    _syncTimer.Dispose();
                    _syncTimer = null;
                }
                _syncProvider = null;
            }
        }

        /// <summary>
        /// 订阅主题服务推送。
        /// 推送到达后：GlobalTheme.SetCurrent + ReapplyAllForced()（强制刷新全部窗体）。
        /// 若已订阅则先退订再重订。
        /// </summary>
        public static void Subscribe(IThemeService service)
        {
            if (service == null)
            {
                return;
            }
            lock (_sync)
            {
                // Any earlier subscription is released first, so at most one sink is subscribed at
                // a time.
                UnsubscribeLocked();
                try
                {
                    var sink = new ThemeSyncSink();
                    // If Subscribe throws, _subscription stays null and no pushes arrive, with no
                    // error raised to the caller.
                    _subscription = service.Subscribe(sink);
                }
                catch
                {
                    _subscription = null;
                }
            }
        }

        /// <summary>
        /// 退订主题服务推送。
        /// </summary>
        public static void Unsubscribe()
        {
            lock (_sync)
            {
                UnsubscribeLocked();
            }
        }

        private static void UnsubscribeLocked()
        {
            // Callers must hold _sync; both Subscribe and Unsubscribe do.
            if (_subscription != null)
            {
                try { _subscription.Dispose(); }
                catch { }
                _subscription = null;
            }
        }

        // 定时器回调
        private static void OnSyncTick(object sender, EventArgs e)
        {
            PullOnce();
        }

        private static void PullOnce()
        {
            Func<string> provider;
            lock (_sync)
            {
                // The provider is read under the lock but called outside it, so a slow provider
                // does not block other users of _sync.
                provider = _syncProvider;
            }
            if (provider == null) return;

            string json;
            try
            {
                json = provider();
            }
            catch
            {
                // 提供方调用异常时吞掉，保持稳定
                return;
            }
            // A null or empty result leaves the current theme unchanged.
            if (string.IsNullOrEmpty(json)) return;

            ThemeSettings pulled;
            try
            {
                pulled = ThemeSettings.FromJson(json);
            }
            catch
            {
                return;
            }

            // 主题未变则跳过，避免定时器每次 pull 都全量 ApplyTo + Refresh
            if (pulled == null || pulled.IsDefault()) return;
            // Example: if Current is "Dark" and the pull returns "dark " with equal colours and
            // font level, nothing is redone.
            if (SameTheme(GlobalTheme.Current, pulled))
            {
                ThemeDiag.Trace("PullOnce", "unchanged name=" + pulled.Name + " skip");
                return;
            }

            ThemeDiag.Trace("PullOnce", "ok name=" + pulled.Name + " isDefault=" + pulled.IsDefault() + " jsonLen=" + json.Length);
            GlobalTheme.SetCurrent(pulled);
            ReapplyAllForced(pulled);
        }

        // 把控件句柄标记为「已应用」，OnIdle 不再对其重复应用主题。
        public static void MarkApplied(Control f)
        {
            // Only windows with a created handle can be marked. A marked form is skipped by
            // OnIdle, so styling the caller has already done is not repeated.
            if (f == null || !f.IsHandleCreated) return;
            lock (_sync)
            {
                _appliedWindows.Add(f.Handle);
            }
        }

        // 完整遍历所有 Form，强制应用主题并刷新。
        private static void ReapplyAllForced(ThemeSettings settings)
        {
            var formsCol = Application.OpenForms;
            if (formsCol == null || formsCol.Count == 0)
            {
                return;
            }

            Form[] forms;
            try
            {
                forms = new Form[formsCol.Count];
                for (int i = 0; i < formsCol.Count; i++)
                {
                    forms[i] = formsCol[i];
                }
            }
            catch
            {
                return;
            }

            for (int i = 0; i < forms.Length; i++)
            {
                var f = forms[i];
                // Forms without a handle are skipped so that reading Handle does not create
                // windows here.
                if (f == null || !f.IsHandleCreated) continue;
                try
                {
                    // force=true：即使 IsDefault 也强制应用
                    GlobalTheme.ApplyTo(f, settings, true);
                    ThemeRenderLayer.Refresh(f, true);
                    FormScaleAdapter.Apply(f, settings);
                }
                catch { }
            }
        }

        /// <summary>
        /// 计算两个主题是否「等效」（两者都为 null 也视为等效）。
        /// 等效条件：相同 Name（忽略大小写与首尾空白）+ 各颜色字段 + FontSizeLevel + IsCustomized 均相同。
        /// </summary>
        private static bool SameTheme(ThemeSettings a, ThemeSettings b)
        {
            // Both null counts as equal; exactly one null counts as different.
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            // Example: "Dark " and "dark" match, because names are trimmed and compared without
            // case.
            if (!string.Equals((a.Name ?? "").Trim(), (b.Name ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)) return false;
            if (a.WindowBack       != b.WindowBack)       return false;
            if (a.ControlBack      != b.ControlBack)      return false;
            if (a.TextPrimary      != b.TextPrimary)      return false;
            if (a.TextNormal       != b.TextNormal)       return false;
            if (a.TextWeak         != b.TextWeak)         return false;
            if (a.BrandPrimary     != b.BrandPrimary)     return false;
            if (a.BrandSecondary   != b.BrandSecondary)   return false;
            if (a.ButtonBack       != b.ButtonBack)       return false;
            if (a.ButtonText       != b.ButtonText)       return false;
            if (a.ButtonHoverBack  != b.ButtonHoverBack)  return false;
            if (a.BorderLine       != b.BorderLine)       return false;
            if (a.RowAlternate     != b.RowAlternate)     return false;
            if (a.SelectedBack     != b.SelectedBack)     return false;
            if (a.SuccessFrom      != b.SuccessFrom)      return false;
            if (a.SuccessTo        != b.SuccessTo)        return false;
            if (a.WarningFrom      != b.WarningFrom)      return false;
            if (a.WarningTo        != b.WarningTo)        return false;
            if (a.ErrorFrom        != b.ErrorFrom)        return false;
            if (a.ErrorTo          != b.ErrorTo)          return false;
            if (a.CardBack         != b.CardBack)         return false;
            if (a.CardBorder       != b.CardBorder)       return false;
            if (a.HeaderFrom       != b.HeaderFrom)       return false;
            if (a.HeaderTo         != b.HeaderTo)         return false;
            // FontSizeLevel must match exactly, including case; null is treated the same as an
            // empty string.
            if (!string.Equals(a.FontSizeLevel ?? "", b.FontSizeLevel ?? "", System.StringComparison.Ordinal)) return false;
            if (a.IsCustomized     != b.IsCustomized)    return false;
            return true;
        }

        // 主题推送接收端：收到推送后设置当前主题并强制刷新所有打开窗体。
        private sealed class ThemeSyncSink : MarshalByRefObject, IThemeSink
        {
            /// <summary>
            /// A null lease means the remote proxy to this sink never expires while subscribed.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                // 返回 null：对象租约不过期，跨域代理不会因租约超时失效。
                return null;
            }

            public void OnThemeChanged(ThemeSettings settings)
            {
                // A null push is ignored and the current theme is kept.
                if (settings == null)
                {
                    return;
                }

                try
                {
                    // Same steps as the pull path, but without the unchanged-theme check, so every
                    // push reapplies to all forms.
                    GlobalTheme.SetCurrent(settings);
                    ReapplyAllForced(settings);
                }
                catch { }
            }
        }
    }
}
