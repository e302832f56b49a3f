/*
 * Keeps a process-wide, lock-guarded list of ribbon groups contributed by plugins, with plugin ids
 * and labels compared case-insensitively. Register replaces one group per plugin and label,
 * RegisterMany replaces all of a plugin's groups at once, and Unregister and Clear remove groups.
 * Lookups walk the groups in registration order and then each button depth-first through
 * MenuItems, matching a button's Tag, or its Id when Tag is empty. GetGroups returns a copy of the
 * list, but the group objects in it are the same instances the registry holds.
 */
using System;
using System.Collections.Generic;

namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 插件声明式 Ribbon 注册表。
    /// </summary>
    public static class PluginRibbonRegistry
    {
        /// <summary>
        /// Static, so it is shared by every caller in the AppDomain; each read and write below
        /// happens inside lock (_lock).
        /// </summary>
        private static readonly List<PluginRibbonGroup> _groups = new List<PluginRibbonGroup>();
        private static readonly object _lock = new object();

        /// <summary>
        /// 注册一个插件组（一个 Ribbon 分组）
        /// </summary>
        public static void Register(string pluginId, string groupLabel, RibbonButton[] buttons)
        {
            // A call with no plugin id or no buttons is ignored without error.
            if (string.IsNullOrEmpty(pluginId) || buttons == null || buttons.Length == 0)
                return;

            lock (_lock)
            {
                var label = string.IsNullOrEmpty(groupLabel) ? pluginId : groupLabel;
                // An existing group with the same plugin and label is removed first, so
                // registering again replaces it. The new group is appended at the end, which moves
                // it after the plugin's other groups.
                _groups.RemoveAll(g =>
                    string.Equals(g.PluginId, pluginId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(g.GroupLabel, label, StringComparison.OrdinalIgnoreCase));
                _groups.Add(new PluginRibbonGroup
                {
                    PluginId = pluginId,
                    GroupLabel = label,
                    Buttons = buttons
                });
            }
        }

        /// <summary>
        /// 批量注册一个插件的多个 Ribbon 分组。
        /// 先清除该插件所有旧分组，再加入新分组，保证重复注册时不报「已注册」。
        /// </summary>
        public static void RegisterMany(string pluginId, IList<PluginRibbonGroup> groups)
        {
            // With no id nothing happens, not even removal of old groups.
            if (string.IsNullOrEmpty(pluginId))
                return;

            lock (_lock)
            {
                // 清除该插件的全部旧分组
                _groups.RemoveAll(g => string.Equals(g.PluginId, pluginId, StringComparison.OrdinalIgnoreCase));

                // A null list after the removal above leaves the plugin with no groups, just as
                // Unregister would.
                if (groups == null)
                    return;

                foreach (var g in groups)
                {
                    // Null groups and groups with no buttons are skipped.
                    if (g == null || g.Buttons == null || g.Buttons.Length == 0)
                        continue;
                    // The caller's group objects are changed in place and stored by reference, so
                    // later edits the caller makes to them show up in the registry.
                    g.PluginId = pluginId;
                    if (string.IsNullOrEmpty(g.GroupLabel))
                        g.GroupLabel = pluginId;
                    // 同一插件可能声明同名的不同分组，此处不去重
                    _groups.Add(g);
                }
            }
        }

        /// <summary>
        /// 获取所有已注册的插件 Ribbon 分组
        /// </summary>
        public static IList<PluginRibbonGroup> GetGroups()
        {
            lock (_lock)
            {
                // A shallow copy: callers can enumerate it outside the lock, but they get the live
                // group objects.
                return new List<PluginRibbonGroup>(_groups);
            }
        }

        /// <summary>
        /// 清空所有分组注册
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _groups.Clear();
            }
        }

        /// <summary>
        /// 移除指定插件的分组注册
        /// </summary>
        public static bool Unregister(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId))
                return false;
            lock (_lock)
            {
                // Returns true when at least one group was removed.
                return _groups.RemoveAll(g => string.Equals(g.PluginId, pluginId, StringComparison.OrdinalIgnoreCase)) > 0;
            }
        }

        /// <summary>
        /// 检查插件是否已注册
        /// </summary>
        public static bool ContainsPlugin(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId))
                return false;
            lock (_lock)
            {
                return _groups.Exists(g => string.Equals(g.PluginId, pluginId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>检查指定插件中是否含有指定命令 ID</summary>
        public static bool ContainsCommand( string pluginId, string commandId )
        {
            if (string.IsNullOrEmpty(pluginId) || string.IsNullOrEmpty(commandId))
                return false;
            lock (_lock)
            {
                foreach (var grp in _groups)
                {
                    if (!string.Equals(grp.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (grp.Buttons == null)
                        continue;
                    foreach (var btn in grp.Buttons)
                    {
                        if (btn == null) continue;
                        // Matches this button or any nested menu item, at any depth.
                        if (ButtonMatches(btn, commandId))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>在指定插件中查找匹配指定命令 ID 的按钮</summary>
        public static RibbonButton FindButton( string pluginId, string commandId )
        {
            if (string.IsNullOrEmpty(pluginId) || string.IsNullOrEmpty(commandId))
                return null;
            lock (_lock)
            {
                foreach (var grp in _groups)
                {
                    if (!string.Equals(grp.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (grp.Buttons == null)
                        continue;
                    foreach (var btn in grp.Buttons)
                    {
                        if (btn == null) continue;
                        // Returns the first match in registration order, and this can be a nested
                        // menu item rather than the top-level button that contains it.
                        var found = FindInButton(btn, commandId);
                        if (found != null)
                            return found;
                    }
                }
                return null;
            }
        }

        private static bool ButtonMatches( RibbonButton btn, string commandId )
        {
            if (btn == null) return false;
            // A non-empty Tag takes precedence over Id. For example, Tag "" with Id "calc" matches
            // the command "CALC", but Tag "run" with Id "calc" does not match "calc".
            var id = string.IsNullOrEmpty(btn.Tag) ? btn.Id : btn.Tag;
            if (string.Equals(id, commandId, StringComparison.OrdinalIgnoreCase))
                return true;
            if (btn.MenuItems != null)
            {
                foreach (var m in btn.MenuItems)
                    if (ButtonMatches(m, commandId))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same Tag-then-Id rule as ButtonMatches, but returns the matching node itself.
        /// </summary>
        private static RibbonButton FindInButton( RibbonButton btn, string commandId )
        {
            if (btn == null) return null;
            var id = string.IsNullOrEmpty(btn.Tag) ? btn.Id : btn.Tag;
            if (string.Equals(id, commandId, StringComparison.OrdinalIgnoreCase))
                return btn;
            if (btn.MenuItems != null)
            {
                foreach (var m in btn.MenuItems)
                {
                    var found = FindInButton(m, commandId);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// 单个插件在 Ribbon 上的展示分组
        /// </summary>
        [Serializable]
        public class PluginRibbonGroup
        {
            /// <summary>
            /// 插件唯一标识
            /// </summary>
            public string PluginId { get; set; }
            /// <summary>
            /// Ribbon 分组显示名称（如「薪资工具」「考勤」「个税」）
            /// </summary>
            public string GroupLabel { get; set; }
            /// <summary>
            /// Ribbon 选项卡标签（如「QuanoVel」「HR助理」）
            /// </summary>
            public string TabLabel { get; set; }
            /// <summary>
            /// 该组下的按钮数组
            /// </summary>
            public RibbonButton[] Buttons { get; set; }
        }

        /// <summary>按 PluginId 查找分组信息</summary>
        public static PluginRibbonGroup FindGroup( string pluginId )
        {
            if (string.IsNullOrEmpty(pluginId))
                return null;
            lock (_lock)
            {
                // Only the first group registered for the plugin is returned, even when
                // RegisterMany stored several.
                return _groups.Find(g => string.Equals(g.PluginId, pluginId, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
