/*
 * Keeps the set of plugin ids the user has turned off on this machine. The set is loaded once from
 * a JSON array in the plugin root, and the whole file is rewritten on every change. All access to
 * the in-memory set goes through one lock, and ids compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Serilog;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 本地停用状态：用户在本机停用的插件 id 列表，存于插件根目录 <c>plugins.disabled.json</c>（JSON 字符串数组），跨重启保留。
    /// </summary>
    public class LocalPluginState
    {
        public const string FileName = "plugins.disabled.json";

        private readonly string _path;
        private readonly ILogger _logger;
        private readonly HashSet<string> _disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        public LocalPluginState(string pluginBaseDir, ILogger logger = null)
        {
            _path = Path.Combine(pluginBaseDir, FileName);
            _logger = logger ?? Log.Logger;
            try
            {
                if (File.Exists(_path))
                {
                    // The file holds a bare array, so it is wrapped as an "ids" member to reuse
                    // ParseObject. Blank entries are skipped and the others trimmed.
                    var map = MiniJson.ParseObject("{\"ids\":" + File.ReadAllText(_path, Encoding.UTF8) + "}");
                    var ids = MiniJson.GetStringArray(map, "ids");
                    if (ids != null)
                        foreach (var id in ids)
                            if (!string.IsNullOrWhiteSpace(id)) _disabled.Add(id.Trim());
                }
            }
            catch (Exception ex)
            {
                // 读取失败按全部启用处理
                _logger.Warning(ex, "[LocalPluginState] 读取本地停用列表失败: {Path}", _path);
            }
        }

        public bool IsDisabled(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return false;
            lock (_lock) return _disabled.Contains(pluginId);
        }

        /// <summary>停用/启用并立即落盘；落盘失败时回滚内存状态并返回 false。</summary>
        public bool SetDisabled(string pluginId, bool disabled)
        {
            if (string.IsNullOrWhiteSpace(pluginId)) return false;
            lock (_lock)
            {
                // changed records whether this call altered the set. Disabling an id that is
                // already disabled still rewrites the file and returns true.
                bool changed = disabled ? _disabled.Add(pluginId.Trim()) : _disabled.Remove(pluginId.Trim());
                try
                {
                    // The full set is written each time as UTF-8 without a byte order mark, while
                    // the lock is held, so concurrent calls write one after another.
                    File.WriteAllText(_path, MiniJson.Write(new List<string>(_disabled)), new UTF8Encoding(false));
                    _logger.Information("[LocalPluginState] {Id} 本地{State}", pluginId, disabled ? "停用" : "启用");
                    return true;
                }
                catch (Exception ex)
                {
                    // Only a change made by this call is undone, so a failed write leaves the set
                    // as it was before the call.
                    if (changed)
                    {
                        if (disabled) _disabled.Remove(pluginId.Trim());
                        else _disabled.Add(pluginId.Trim());
                    }
                    _logger.Warning(ex, "[LocalPluginState] 保存本地停用列表失败: {Path}", _path);
                    return false;
                }
            }
        }

        public List<string> GetDisabledIds()
        {
            // Returns a copy, so callers can iterate without holding the lock.
            lock (_lock) return new List<string>(_disabled);
        }
    }
}
