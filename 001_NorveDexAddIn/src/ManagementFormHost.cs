// ============================================================================
// ManagementForm.cs — 管理界面窗体宿主（Win32 非模态窗体）
// ============================================================================

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Management;
using NorveDex.Platform.Management.Forms;
using NorveDex.Platform.Management.Services;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 管理界面窗体宿主：
    ///   每个插件每种界面仅维护一个可复用的单例（非模态 <see cref="Form.Show()"/>）。
    ///
    /// 两种界面：
    ///   - DLL 加载控制（DllLoadControlForm）
    ///   - Ribbon 编排（RibbonEditForm）
    /// </summary>
    public sealed class ManagementFormHost
    {
        /// <summary>
        /// Keeps at most one open management window per plugin and window kind, keyed as pluginId
        /// plus a suffix. For example, plugin "p1" gives "p1::Ribbon" for Ribbon editing and
        /// "p1::Dll" for DLL load control. Open reuses a live form under that key, or builds a new
        /// one with its own PluginDllManager and shows it modelessly. A FormClosed handler drops
        /// the entry, and Close closes every form whose key starts with pluginId plus "::". The
        /// dictionary is only touched under a lock on itself.
        /// </summary>
        private const string RibbonKeySuffix = "::Ribbon";
        private const string DllKeySuffix    = "::Dll";

        private readonly IHostProxy _host;
        private readonly ILogger _logger;
        private readonly Dictionary<string, Form> _forms = new Dictionary<string, Form>(StringComparer.Ordinal);

        /// <summary>
        /// host is required; a null logger falls back to the global Serilog Log.Logger.
        /// </summary>
        public ManagementFormHost(IHostProxy host, ILogger logger)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _logger = logger ?? Log.Logger;
        }

        private static string FormKey(string pluginId, bool isRibbon)
            => pluginId + (isRibbon ? RibbonKeySuffix : DllKeySuffix);

        /// <summary>打开管理窗体；commandsJsonPath 非空时打开 Ribbon 编排，否则打开 DLL 加载控制。</summary>
        public string Open(string pluginId, string commandsJsonPath)
        {
            if (string.IsNullOrWhiteSpace(pluginId))
                return "pluginId 不能为空";

            // The path is not read here; being non-blank only selects the Ribbon form, which
            // receives it.
            bool isRibbon = !string.IsNullOrWhiteSpace(commandsJsonPath);
            string key = FormKey(pluginId, isRibbon);

            // 复用已打开的窗体
            Form existing = GetAlive(key);
            if (existing != null)
            {
                try
                {
                    if (existing.WindowState == FormWindowState.Minimized)
                        existing.WindowState = FormWindowState.Normal;

                    existing.Activate();
                    existing.BringToFront();
                }
                catch { /* ignore */ }
                // Returns null both on reuse and on a new open; only a blank pluginId or a failure
                // to build or show the form yields a message string.
                return null;
            }

            try
            {
                IPluginDllManager manager = new PluginDllManager(_host);

                Form form = isRibbon
                    ? (Form)new RibbonEditForm(manager, pluginId, commandsJsonPath)
                    : new DllLoadControlForm(manager, pluginId);

                // Subscribed before the form is stored and shown, so any close, whether by the
                // user or by Close below, removes its key.
                form.FormClosed += (s, e) =>
                {
                    lock (_forms) { _forms.Remove(key); }
                };

                // The indexer overwrites any entry left behind for a disposed form, which GetAlive
                // treats as absent.
                lock (_forms) { _forms[key] = form; }

                _logger.Information("[ManagementFormHost] 打开「{Kind}」窗体（非模态，plugin={PluginId}）",
                    isRibbon ? "Ribbon 编排" : "DLL 加载控制", pluginId);

                form.Show();
            }
            catch (Exception ex)
            {
                _logger.Warning("[ManagementFormHost] 打开「{Kind}」窗体失败：{Type} — {Msg}，plugin={PluginId}",
                    isRibbon ? "Ribbon 编排" : "DLL 加载控制", ex.GetType().Name, ex.Message, pluginId);
                return ex.Message;
            }

            return null;
        }

        public void Close(string pluginId)
        {
            if (string.IsNullOrWhiteSpace(pluginId))
                return;

            string prefix = pluginId + "::";
            KeyValuePair<string, Form>[] snapshot;
            lock (_forms)
            {
                // ToArray materializes the matches before the loop removes them, because removing
                // from the dictionary while the Where query is still enumerating it would throw.
                snapshot = _forms.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
                foreach (KeyValuePair<string, Form> kv in snapshot)
                    _forms.Remove(kv.Key);
            }

            // Forms are closed after the lock is released; their FormClosed handlers then find the
            // keys already gone, so Remove does nothing.
            foreach (KeyValuePair<string, Form> kv in snapshot)
            {
                try
                {
                    if (!kv.Value.IsDisposed)
                        kv.Value.Close();
                }
                catch { /* ignore */ }
            }
        }

        private Form GetAlive(string key)
        {
            lock (_forms)
            {
                // A disposed form counts as absent but stays in the dictionary until Open replaces
                // it.
                if (_forms.TryGetValue(key, out Form existing) && !existing.IsDisposed)
                    return existing;

                return null;
            }
        }
    }
}
