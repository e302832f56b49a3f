/*
 * Builds an in-memory list of command definitions, either by parsing a JSON manifest through
 * MiniJson or from an array of RibbonCommandData records, and exposes it both as a flat list and
 * grouped by category. Load does not throw for bad input: each problem becomes a warning string
 * and the catalog stays usable, possibly empty. Commands may carry nested children parsed with the
 * same rules, and top-level ids are kept unique, with the first entry winning. After loading,
 * LoadUserOverrides and ApplyUserOverrides fold a user file's per-command display settings into
 * the ribbon override of a matching command or child. ToRibbonData converts the result back into
 * the record form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Commands;

namespace NorveDex.HostAbstraction.Commands
{
    public sealed class CommandCatalog : ICommandCatalog
    {
        /// <summary>
        /// Holds only top-level commands; children live inside each CommandItem's Children array.
        /// </summary>
        private readonly List<CommandItem> _commands = new List<CommandItem>();
        /// <summary>
        /// Filled by Load and its parsing helpers. FromData reports to the caller's list instead,
        /// so a catalog built from data always has an empty Warnings list.
        /// </summary>
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// Instances are created only through Load or FromData.
        /// </summary>
        private CommandCatalog() { }

        /// <summary>
        /// Stays null when the manifest has no pluginId key or when FromData receives an empty id.
        /// </summary>
        public string PluginId { get; private set; }

        public IReadOnlyList<CommandItem> Commands => _commands;

        public IReadOnlyList<string> Warnings => _warnings;

        public IEnumerable<IGrouping<string, CommandItem>> ByCategory()
        {
            // A null category is grouped under the empty-string key, together with commands whose
            // category is empty. GroupBy keeps groups in the order their first command appears.
            return _commands.GroupBy(c => c.Category ?? string.Empty);
        }

        public static CommandCatalog Load(string jsonPath)
        {
            var catalog = new CommandCatalog();
            // Every early return below hands back an empty catalog with one warning explaining
            // why, rather than throwing.
            if (string.IsNullOrEmpty(jsonPath))
            {
                catalog._warnings.Add("命令清单路径为空");
                return catalog;
            }

            if (!File.Exists(jsonPath))
            {
                catalog._warnings.Add("命令清单不存在：" + jsonPath);
                return catalog;
            }

            string json;
            try
            {
                json = File.ReadAllText(jsonPath);
            }
            catch (Exception ex)
            {
                catalog._warnings.Add("命令清单读取失败：" + ex.Message);
                return catalog;
            }

            try
            {
                var root = MiniJson.ParseObject(json);
                if (root == null)
                {
                    catalog._warnings.Add("命令清单内容为空：" + jsonPath);
                    return catalog;
                }

                // pluginId is optional, and any JSON value found there is converted to text.
                if (root.TryGetValue("pluginId", out var pid))
                    catalog.PluginId = Convert.ToString(pid);

                // Only an object[] value under commands is accepted. A missing key or any other
                // shape stops loading with a warning.
                if (!root.TryGetValue("commands", out var cmdsObj) || !(cmdsObj is object[] arr))
                {
                    catalog._warnings.Add("命令清单缺少 commands 数组：" + jsonPath);
                    return catalog;
                }

                foreach (var item in arr)
                {
                    // Array elements that are not JSON objects are skipped without a warning.
                    var d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    var cmd = ParseCommand(d, catalog._warnings);
                    if (string.IsNullOrEmpty(cmd.Id))
                    {
                        catalog._warnings.Add("忽略缺少 id 的命令条目");
                        continue;
                    }
                    // Duplicates are found with case-sensitive equality against commands already
                    // kept. For ids a, a, A, the second a is dropped with a warning and A is kept.
                    // Children are not part of this check.
                    if (catalog._commands.Any(c => c.Id == cmd.Id))
                    {
                        catalog._warnings.Add("命令 id 重复，忽略后者：" + cmd.Id);
                        continue;
                    }
                    catalog._commands.Add(cmd);
                }
            }
            catch (Exception ex)
            {
                // A parse failure discards any commands already added, so the catalog is never
                // half-filled. Warnings gathered so far and a PluginId already read are kept.
                catalog._commands.Clear();
                catalog._warnings.Add("命令清单解析失败（已降级为空目录）：" + ex.Message);
            }

            return catalog;
        }

        private static string GetString(Dictionary<string, object> d, string key)
        {
            // An absent key and JSON null both give null. Any other value, including numbers and
            // booleans, is converted to its string form.
            if (!d.TryGetValue(key, out var o) || o == null) return null;
            return Convert.ToString(o);
        }

        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            // Missing, null or unconvertible values read as false. Convert.ToBoolean accepts true
            // and false strings in any case and treats any nonzero number as true, so 1 gives true
            // and "yes" falls back to false.
            if (!d.TryGetValue(key, out var o) || o == null) return false;
            try { return Convert.ToBoolean(o); }
            catch { return false; }
        }

        private static string[] GetStringArray(Dictionary<string, object> d, string key)
        {
            // Never returns null: a missing key, null, or a non-array value yields an empty array.
            if (!d.TryGetValue(key, out var o) || o == null) return new string[0];
            if (!(o is object[] arr)) return new string[0];
            // Null elements are dropped and the rest converted to strings, so ["a", null, 3]
            // becomes ["a", "3"].
            return arr.Where(x => x != null).Select(Convert.ToString).ToArray();
        }

        // 缺省视为 true
        private static bool EnabledValue(Dictionary<string, object> d)
        {
            // An unconvertible value also counts as enabled, unlike GetBool, which falls back to false.
            if (!d.TryGetValue("enabled", out var o) || o == null) return true;
            try { return Convert.ToBoolean(o); }
            catch { return true; }
        }

        /// <summary>
        /// Three-state read: null means the key is absent, null or not convertible, so an unset
        /// value stays distinguishable from an explicit false.
        /// </summary>
        private static bool? GetNullableBool(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out var o) || o == null) return null;
            try { return Convert.ToBoolean(o); }
            catch { return null; }
        }

        private static CommandRibbonOverride ParseRibbonOverride(Dictionary<string, object> d)
        {
            // Returns null when ribbonOverride is missing or is not a JSON object, so a command
            // may have no override at all.
            if (!d.TryGetValue("ribbonOverride", out var o) || o == null) return null;
            var od = o as Dictionary<string, object>;
            if (od == null) return null;
            int? order = null;
            if (od.TryGetValue("order", out var orderValue) && orderValue != null)
            {
                // Convert.ToInt32 rounds a fractional numeric value to the nearest even integer,
                // so 2.5 gives 2 and 3.5 gives 4. Values it cannot convert, including out-of-range
                // numbers, leave order unset.
                try { order = Convert.ToInt32(orderValue); }
                catch { order = null; }
            }
            return new CommandRibbonOverride
            {
                Group = GetString(od, "group"),
                Label = GetString(od, "label"),
                Size = GetString(od, "size"),
                Split = GetBool(od, "split"),
                Order = order,
                Menu = GetStringArray(od, "menu"),
                Icon = GetString(od, "icon"),
                Tooltip = GetString(od, "tooltip"),
                Visible = GetNullableBool(od, "visible"),
                Enabled = GetNullableBool(od, "enabled")
            };
        }

        private static CommandItem ParseCommand(Dictionary<string, object> d, List<string> warnings)
        {
            // Missing fields stay null for strings, false for flags and empty for arrays; enabled
            // is the one field defaulting to true. Dotted names such as assembly.excel are looked
            // up as literal flat keys, not as nested objects.
            var cmd = new CommandItem
            {
                Id = GetString(d, "id"),
                Name = GetString(d, "name"),
                Category = GetString(d, "category"),
                Icon = GetString(d, "icon"),
                Type = GetString(d, "type"),
                VbaSource = GetString(d, "vbaSource"),
                Status = GetString(d, "status"),
                Notes = GetString(d, "notes"),
                Ribbon = GetBool(d, "ribbon"),
                AiExposed = GetBool(d, "aiExposed"),
                AiDescription = GetString(d, "aiDescription"),
                AiParams = GetString(d, "aiParams"),
                VbaModules = GetStringArray(d, "vbaModules"),
                Depends = GetStringArray(d, "depends"),
                Enabled = EnabledValue(d),
                Capability = GetString(d, "capability"),
                Assembly = GetString(d, "assembly"),
                AssemblyExcel = GetString(d, "assembly.excel"),
                AssemblyWps = GetString(d, "assembly.wps"),
                RibbonOverride = ParseRibbonOverride(d)
            };

            // 一级 / 二级（子命令）：children 数组，元素形状与父命令一致
            if (d.TryGetValue("children", out var childrenObj) && childrenObj is object[] childArr)
            {
                var list = new List<CommandItem>();
                foreach (var item in childArr)
                {
                    var cd = item as Dictionary<string, object>;
                    if (cd == null) continue;
                    // Children are parsed recursively, so grandchildren are read too. A child's
                    // own children finish parsing, including inheriting from that child, before
                    // the child inherits from this parent. A grandchild under a child that
                    // declares no category therefore ends up without one.
                    var child = ParseCommand(cd, warnings);
                    if (string.IsNullOrEmpty(child.Id))
                    {
                        warnings.Add("忽略缺少 id 的子命令条目");
                        continue;
                    }
                    // 子命令若未声明 category / icon，继承父值
                    if (string.IsNullOrEmpty(child.Category))
                        child.Category = cmd.Category;
                    if (string.IsNullOrEmpty(child.Icon))
                        child.Icon = cmd.Icon;
                    // Child ids are not checked for duplicates, neither among siblings nor against
                    // top-level ids.
                    list.Add(child);
                }
                // An empty or fully skipped children array leaves Children null rather than empty.
                cmd.Children = list.Count > 0 ? list.ToArray() : null;
            }

            return cmd;
        }

        // ---------------------------------------------------------------------
        // 数组导出 / 导入
        // ---------------------------------------------------------------------

        public RibbonCommandData[] ToRibbonData()
        {
            var list = new List<RibbonCommandData>();
            // Only top-level commands are walked here; children are converted recursively inside
            // ToData.
            foreach (var c in _commands)
            {
                if (c == null) continue;
                list.Add(ToData(c));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Applies the same id rules as Load: entries with a null or empty id are skipped, and the
        /// first of duplicate ids wins. Warnings go to the optional list and are discarded when it
        /// is null.
        /// </summary>
        public static CommandCatalog FromData(string pluginId, RibbonCommandData[] commands, List<string> warnings = null)
        {
            var catalog = new CommandCatalog();
            if (!string.IsNullOrEmpty(pluginId)) catalog.PluginId = pluginId;
            if (commands == null || commands.Length == 0)
            {
                if (warnings != null) warnings.Add("命令数据为空");
                return catalog;
            }
            foreach (var d in commands)
            {
                if (d == null || string.IsNullOrEmpty(d.Id))
                {
                    if (warnings != null) warnings.Add("忽略缺少 id 的命令条目");
                    continue;
                }
                if (catalog._commands.Any(c => c.Id == d.Id))
                {
                    if (warnings != null) warnings.Add("命令 id 重复，忽略后者：" + d.Id);
                    continue;
                }
                catalog._commands.Add(FromDataItem(d));
            }
            return catalog;
        }

        private static RibbonCommandData ToData(CommandItem c)
        {
            // Only fields the record carries are copied. Type, VbaSource, Status, Notes, the AI
            // fields, VbaModules, Depends, Capability and the per-host assembly names are not
            // exported, so a round trip through FromData loses them.
            var d = new RibbonCommandData
            {
                Id = c.Id,
                Name = c.Name,
                Category = c.Category,
                Assembly = c.Assembly,
                Icon = c.Icon,
                Enabled = c.Enabled,
                Ribbon = c.Ribbon,
                RibbonOverride = c.RibbonOverride == null ? null : new RibbonCommandOverrideData
                {
                    Group = c.RibbonOverride.Group,
                    Label = c.RibbonOverride.Label,
                    Size = c.RibbonOverride.Size,
                    Split = c.RibbonOverride.Split,
                    Order = c.RibbonOverride.Order,
                    Menu = c.RibbonOverride.Menu,
                    Icon = c.RibbonOverride.Icon,
                    Tooltip = c.RibbonOverride.Tooltip,
                    Visible = c.RibbonOverride.Visible,
                    Enabled = c.RibbonOverride.Enabled
                }
            };
            // 基线契约：子命令以 children:[同形状] 映射；仅非空时赋值
            if (c.Children != null && c.Children.Length > 0)
            {
                var children = new List<RibbonCommandData>();
                // Null children are skipped, and if none remain the record's Children is left
                // unassigned.
                foreach (var ch in c.Children)
                {
                    if (ch == null) continue;
                    children.Add(ToData(ch));
                }
                if (children.Count > 0)
                    d.Children = children.ToArray();
            }
            return d;
        }

        private static CommandItem FromDataItem(RibbonCommandData d)
        {
            var cmd = new CommandItem
            {
                Id = d.Id,
                Name = d.Name,
                Category = d.Category,
                Assembly = d.Assembly,
                Icon = d.Icon,
                Enabled = d.Enabled,
                Ribbon = d.Ribbon,
                RibbonOverride = d.RibbonOverride == null ? null : new CommandRibbonOverride
                {
                    Group = d.RibbonOverride.Group,
                    Label = d.RibbonOverride.Label,
                    Size = d.RibbonOverride.Size,
                    Split = d.RibbonOverride.Split,
                    Order = d.RibbonOverride.Order,
                    Menu = d.RibbonOverride.Menu,
                    Icon = d.RibbonOverride.Icon,
                    Tooltip = d.RibbonOverride.Tooltip,
                    Visible = d.RibbonOverride.Visible,
                    Enabled = d.RibbonOverride.Enabled
                }
            };
            // Mirrors ToData, rebuilding children recursively and leaving Children unassigned when
            // none survive.
            if (d.Children != null && d.Children.Length > 0)
            {
                var children = new List<CommandItem>();
                foreach (var ch in d.Children)
                {
                    if (ch == null) continue;
                    children.Add(FromDataItem(ch));
                }
                if (children.Count > 0)
                    cmd.Children = children.ToArray();
            }
            return cmd;
        }

        // ---------------------------------------------------------------------
        // ICommandCatalog（Contracts 协议抽象）显式实现
        // ---------------------------------------------------------------------

        IReadOnlyList<ICommandItem> ICommandCatalog.Commands => _commands;

        /// <summary>
        /// Uses the same grouping as the public ByCategory. IGrouping is covariant in its element
        /// type, so groups of CommandItem can be returned as groups of ICommandItem.
        /// </summary>
        IEnumerable<IGrouping<string, ICommandItem>> ICommandCatalog.ByCategory()
        {
            return _commands.GroupBy(c => c.Category ?? string.Empty);
        }

        // ---------------------------------------------------------------------
        // 用户自定义覆盖（commands.user.json）
        // 加载时读取用户覆盖项（对象：commandId -> partial override），
        // 合并进已加载的目录，命中一级命令或二级子命令时生效。
        // ---------------------------------------------------------------------

        /// <summary>
        /// 读取 commands.user.json（MiniJson 解析）。
        /// 返回 commandId -> partial override（Dictionary&lt;string,object&gt;，值形状同内置 ribbonOverride）；
        /// 文件不存在/解析失败 → 返回空字典（不抛错）。
        /// </summary>
        public static Dictionary<string, object> LoadUserOverrides(string path)
        {
            // Ids are matched case-insensitively. If the file lists one id in two casings, the
            // later entry replaces the earlier one.
            var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // An empty path or a missing file simply means no overrides.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return map;
            try
            {
                var root = MiniJson.ParseObject(File.ReadAllText(path));
                if (root == null) return map;
                foreach (var kv in root)
                {
                    // Values are stored as parsed. Whether each one is a usable object is decided
                    // later, in ApplyUserOverrides.
                    map[kv.Key] = kv.Value;
                }
            }
            catch
            {
                // 用户文件损坏：当作无覆盖
            }
            return map;
        }

        /// <summary>
        /// 将用户覆盖合并进已加载的目录（内置 + 二级子命令）。只覆盖显示语义字段：
        /// group / order / label / menu / size / split / visible / enabled / icon / tooltip。
        /// 绝不碰 id / assembly / vbaSource / status。目标须为一级命令或二级子命令。
        /// </summary>
        public static void ApplyUserOverrides(CommandCatalog catalog, Dictionary<string, object> userOverrides)
        {
            if (catalog == null || userOverrides == null || userOverrides.Count == 0) return;
            foreach (var kv in userOverrides)
            {
                // Entries whose value is not a JSON object, or is an empty object, change nothing.
                var rd = kv.Value as Dictionary<string, object>;
                if (rd == null || rd.Count == 0) continue;
                // Lookup is case-insensitive, unlike the case-sensitive duplicate check in Load.
                // With ids Copy and copy both present, the first one found in search order is the
                // one updated.
                var target = FindCommand(catalog, kv.Key);
                // Ids not found in the catalog are skipped silently, with no warning.
                if (target == null) continue;
                // The override object is replaced rather than edited in place, so an earlier
                // reference to the old RibbonOverride keeps its previous values.
                target.RibbonOverride = MergeOverride(target.RibbonOverride, rd);
            }
        }

        private static CommandItem FindCommand(CommandCatalog catalog, string commandId)
        {
            if (catalog == null || string.IsNullOrEmpty(commandId)) return null;
            // Checks each top-level command, then its direct children, before moving to the next
            // top-level command. Grandchildren are never reached.
            foreach (var c in catalog.Commands)
            {
                if (c == null) continue;
                if (string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase))
                    return c;
                if (c.Children != null)
                {
                    foreach (var ch in c.Children)
                    {
                        if (ch == null) continue;
                        if (string.Equals(ch.Id, commandId, StringComparison.OrdinalIgnoreCase))
                            return ch;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 用户值逐字段覆盖 baseRo（字段解析与内置 ribbonOverride 相同）。
        /// 仅当用户文件给出某键时才覆盖；缺省字段保留 baseRo（可为 null）。
        /// </summary>
        private static CommandRibbonOverride MergeOverride(CommandRibbonOverride baseRo, Dictionary<string, object> rd)
        {
            int? order = null;
            // order is parsed up front but used only when the key is present. A present but
            // unconvertible order clears the base value instead of keeping it.
            if (rd.TryGetValue("order", out var o) && o != null)
            {
                try { order = Convert.ToInt32(o); }
                catch { order = null; }
            }
            // A key present with a null value clears its field: strings, order, visible and
            // enabled become null, split becomes false, and menu becomes an empty array. For
            // example, base group Tools and label Run merged with {"label":"Go"} give group Tools
            // and label Go.
            return new CommandRibbonOverride
            {
                Group = rd.ContainsKey("group") ? GetString(rd, "group") : baseRo?.Group,
                Label = rd.ContainsKey("label") ? GetString(rd, "label") : baseRo?.Label,
                Size = rd.ContainsKey("size") ? GetString(rd, "size") : baseRo?.Size,
                Split = rd.ContainsKey("split") ? GetBool(rd, "split") : (baseRo?.Split ?? false),
                Order = rd.ContainsKey("order") ? order : baseRo?.Order,
                Menu = rd.ContainsKey("menu") ? GetStringArray(rd, "menu") : baseRo?.Menu,
                Icon = rd.ContainsKey("icon") ? GetString(rd, "icon") : baseRo?.Icon,
                Tooltip = rd.ContainsKey("tooltip") ? GetString(rd, "tooltip") : baseRo?.Tooltip,
                Visible = rd.ContainsKey("visible") ? GetNullableBool(rd, "visible") : baseRo?.Visible,
                Enabled = rd.ContainsKey("enabled") ? GetNullableBool(rd, "enabled") : baseRo?.Enabled
            };
        }
    }
}
