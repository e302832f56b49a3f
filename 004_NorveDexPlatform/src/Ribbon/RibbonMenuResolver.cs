/*
 * Builds the dropdown items of a split ribbon button from the command ids listed in its
 * RibbonOverride.Menu. RibbonButtons.BuildCommandGroups calls Resolve for each command. Resolve
 * builds a fresh case-insensitive index over top-level commands and their direct children, then
 * maps each listed id to a RibbonButton in Menu order.
 */
using System;
using System.Collections.Generic;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.Ribbon
{
    /// <summary>
    /// 菜单汇聚：把父钮的 ribbon.split:true 模式下的 menu 引用扁平化为 RibbonButton[]。
    /// </summary>
    internal static class RibbonMenuResolver
    {
        /// <summary>
        /// 扁平化父钮下配置的 menu 引用为兄弟钮数组。
        /// 未命中或未启用的 menu 引用被静默跳过。
        /// </summary>
        public static List<RibbonButton> Resolve(
            CommandCatalog catalog,
            CommandItem parent,
            string parentIcon,
            Func<string, bool> isCommandEnabled)
        {
            var o = parent?.RibbonOverride;
            // Null rather than an empty list signals "not a split menu"; the caller treats both
            // alike and falls back to Children.
            if (catalog == null || o == null || !o.Split || o.Menu == null || o.Menu.Length == 0)
                return null;

            // The index is rebuilt on every call, so each split button costs a pass over the whole
            // catalog.
            var index = BuildIndex(catalog);
            var result = new List<RibbonButton>(o.Menu.Length);
            foreach (var raw in o.Menu)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Lookup ignores case. Ids listed twice in Menu yield two items, because
                // duplicates are not removed.
                if (!index.TryGetValue(raw, out var m) || m == null) continue;
                if (!m.Enabled) continue;
                // The predicate receives the indexed command's own Id, which may differ in case
                // from the raw menu entry.
                if (isCommandEnabled != null && !isCommandEnabled(m.Id)) continue;
                var co = m.RibbonOverride;
                result.Add(new RibbonButton
                {
                    Id = RibbonButtons.StableCommandButtonId(m.Id),
                    Label = string.IsNullOrEmpty(co?.Label) ? (string.IsNullOrEmpty(m.Name) ? m.Id : m.Name) : co.Label,
                    Tag = m.Id,
                    Image = !string.IsNullOrEmpty(co?.Icon) ? co.Icon : (!string.IsNullOrEmpty(m.Icon) ? m.Icon : parentIcon),
                    Tooltip = co?.Tooltip,
                    OnAction = "OnPluginCommand",
                    Size = null,
                    Enabled = co?.Enabled ?? true,
                    Visible = co?.Visible ?? true
                });
            }
            return result;
        }

        /// <summary>
        /// 构建 (catalog 命令树 × 顶层命令 Children) 的全量查找索引。
        /// 顶层命令优先于 Children 内的同 Id 命令。
        /// </summary>
        private static Dictionary<string, CommandItem> BuildIndex(CommandCatalog catalog)
        {
            var index = new Dictionary<string, CommandItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in catalog.Commands)
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                // The first id seen in walk order wins. A top-level command is indexed before its
                // own children, but a child of an earlier command shadows a later top-level
                // command with the same id.
                if (!index.ContainsKey(c.Id)) index[c.Id] = c;
                if (c.Children == null) continue;
                // Only direct children are indexed; grandchildren cannot be referenced from a
                // menu.
                foreach (var ch in c.Children)
                {
                    if (ch == null || string.IsNullOrEmpty(ch.Id)) continue;
                    if (!index.ContainsKey(ch.Id)) index[ch.Id] = ch;
                }
            }
            return index;
        }
    }
}
