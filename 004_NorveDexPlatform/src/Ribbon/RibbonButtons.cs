/*
 * Turns a CommandCatalog into RibbonButton arrays for the plugin ribbon. Create gives a flat list
 * of the commands flagged for the ribbon. BuildCommandGroups gives labelled groups: an optional
 * leading tool group, then one group per derived label. It filters out fixed and disabled
 * commands, applies RibbonOverride fields, and attaches dropdown items from RibbonMenuResolver or
 * from a command's Children. StableCommandButtonId supplies the hash-based ids that
 * RibbonMenuResolver also uses, and Flatten turns groups back into one array. The only static
 * state is a read-only table of assembly labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Infrastructure;

namespace NorveDex.Platform.Ribbon
{
    public static class RibbonButtons
    {
        /// <summary>
        /// Passing no IconCatalog means icon names are used as given, with the fallback substituted
        /// only when a command's icon is empty.
        /// </summary>
        public static RibbonButton[] Create(CommandCatalog catalog, string fallbackIcon = "function")
        {
            return Create(catalog, null, fallbackIcon);
        }

        /// <summary>
        /// Null catalog yields an empty array. Only commands with Ribbon set are emitted, and the
        /// Enabled flag is not checked here, unlike BuildCommandGroups.
        /// </summary>
        public static RibbonButton[] Create(CommandCatalog catalog, IconCatalog icons, string fallbackIcon = "function")
        {
            var list = new List<RibbonButton>();
            if (catalog == null)
                return list.ToArray();

            // A null or empty fallbackIcon reverts to "function", so a caller cannot ask for no
            // icon at all.
            var fallback = string.IsNullOrEmpty(fallbackIcon) ? "function" : fallbackIcon;
            foreach (var cmd in catalog.Commands)
            {
                if (cmd == null || !cmd.Ribbon) continue;
                // With an IconCatalog, both the lookup and the fallback are delegated to Resolve;
                // without one, only an empty icon is replaced.
                var icon = icons != null ? icons.Resolve(cmd.Icon, fallback) : (string.IsNullOrEmpty(cmd.Icon) ? fallback : cmd.Icon);
                // Ids here are the readable "ToolCmd_" plus command Id, the same form
                // RibbonDefinitionWriter writes into the XML, while Tag keeps the raw command Id.
                list.Add(new RibbonButton
                {
                    Id = "ToolCmd_" + cmd.Id,
                    Label = string.IsNullOrEmpty(cmd.Name) ? cmd.Id : cmd.Name,
                    Tag = cmd.Id,
                    Image = icon,
                    OnAction = "OnPluginCommand"
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// 为 PluginRibbonRegistry 构建命令按钮分组，前面插入工具功能主分组。
        /// 按 CommandCatalog 顺序遍历，传递 RibbonOverride 到 RibbonButton。
        /// fixedCommandIds 中的命令不参与动态分组（它们已放在固定系统分组）。
        /// 分组名优先取 ribbon.group，其次按程序集名映射，再退化用 Category，最后为“其他”。
        /// </summary>
        public static PluginRibbonRegistry.PluginRibbonGroup[] BuildCommandGroups(
            string toolGroupLabel,
            IList<RibbonButton> toolButtons,
            CommandCatalog catalog,
            IconCatalog icons = null,
            IList<string> fixedCommandIds = null,
            string fallbackIcon = "function",
            Func<string, bool> isCommandEnabled = null)
        {
            var result = new List<PluginRibbonRegistry.PluginRibbonGroup>();
            var fallback = string.IsNullOrEmpty(fallbackIcon) ? "function" : fallbackIcon;

            // The tool group is added only when there are buttons, and toolGroupLabel is used as
            // given, even if null.
            if (toolButtons != null && toolButtons.Count > 0)
            {
                // If toolButtons is already an array, that same array instance becomes Buttons;
                // any other IList is copied into a new array.
                result.Add(new PluginRibbonRegistry.PluginRibbonGroup
                {
                    GroupLabel = toolGroupLabel,
                    Buttons = toolButtons as RibbonButton[] ?? new List<RibbonButton>(toolButtons).ToArray()
                });
            }

            // With no catalog the result holds at most the tool group.
            if (catalog == null)
                return result.ToArray();

            // Dictionary enumeration order is not guaranteed, so this list records each label the
            // first time a command produces it, and groups are emitted in that order.
            var orderedGroupNames = new List<string>();
            var groupByLabel = new Dictionary<string, List<RibbonButton>>();

            foreach (var cmd in catalog.Commands)
            {
                // Commands without an Id are skipped here, which Create does not do.
                if (cmd == null || string.IsNullOrEmpty(cmd.Id)) continue;
                // Fixed ids are matched ignoring case with a linear scan per command; the fixed
                // list is not applied to children or menu items.
                if (fixedCommandIds != null)
                {
                    var isFixed = false;
                    foreach (var fid in fixedCommandIds)
                    {
                        if (string.Equals(fid, cmd.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            isFixed = true;
                            break;
                        }
                    }
                    if (isFixed)
                        continue;
                }
                if (!cmd.Enabled) continue;
                // A command must pass both its own Enabled flag and the optional external
                // predicate; the predicate receives the command Id.
                if (isCommandEnabled != null && !isCommandEnabled(cmd.Id)) continue;

                var o = cmd.RibbonOverride;
                string groupLabel;
                // Label precedence example: no override Group, Assembly
                // "NorveDex.FuncLib.Foo.dll", Category "X" gives group "Foo". groupByLabel uses
                // the default comparer, so "Tools" and "tools" become separate groups.
                if (!string.IsNullOrEmpty(o?.Group))
                    groupLabel = o.Group;
                else if (!string.IsNullOrEmpty(cmd.Assembly))
                    groupLabel = AssemblyGroupLabel(cmd.Assembly);
                else if (!string.IsNullOrEmpty(cmd.Category))
                    groupLabel = cmd.Category;
                else
                    groupLabel = "其他";

                if (!groupByLabel.ContainsKey(groupLabel))
                {
                    groupByLabel[groupLabel] = new List<RibbonButton>();
                    orderedGroupNames.Add(groupLabel);
                }

                // An override icon replaces the command icon before resolution, so it still goes
                // through IconCatalog and the fallback.
                var icon = !string.IsNullOrEmpty(o?.Icon) ? o.Icon : cmd.Icon;
                var resolvedIcon = icons != null ? icons.Resolve(icon, fallback) : (string.IsNullOrEmpty(icon) ? fallback : icon);

                // The button Id is the hash of the command Id. The label falls back from override
                // Label to Name to Id. Size starts as "large", and Enabled and Visible default to
                // true when the override leaves them unset.
                var btn = new RibbonButton
                {
                    Id = StableCommandButtonId(cmd.Id),
                    Label = string.IsNullOrEmpty(o?.Label) ? (string.IsNullOrEmpty(cmd.Name) ? cmd.Id : cmd.Name) : o.Label,
                    Tag = cmd.Id,
                    Image = resolvedIcon,
                    Tooltip = o?.Tooltip,
                    OnAction = "OnPluginCommand",
                    Size = "large",
                    Enabled = o?.Enabled ?? true,
                    Visible = o?.Visible ?? true
                };

                // 仅接受 Size="large"|"normal"|"small"，其他值忽略；large 是命令按钮的统一默认。
                if (!string.IsNullOrEmpty(o?.Size))
                {
                    // The match ignores case and stores the lowercase form, so "Small" becomes
                    // "small", while "huge" leaves the default "large".
                    var sz = o.Size.ToLowerInvariant();
                    if (sz == "large" || sz == "normal" || sz == "small")
                    {
                        btn.Size = sz;
                    }
                }

                // 菜单汇聚：split:true + menu:[] → 钮看父钮 + 下拉看菜单池；
                //   旧 children 路径保留兼容（menu 未声明且存在 children 时退化为树形 menu items）。
                var menuItems = RibbonMenuResolver.Resolve(catalog, cmd, resolvedIcon, isCommandEnabled);
                // A non-empty split menu from Resolve wins. Children are used only when Resolve
                // returns null or an empty list.
                if (menuItems != null && menuItems.Count > 0)
                {
                    btn.ButtonType = "splitButton";
                    btn.MenuItems = menuItems.ToArray();
                }
                else if (cmd.Children != null && cmd.Children.Length > 0)
                {
                    // The button becomes a split button as soon as Children is non-empty, even if
                    // every child is filtered out below, leaving an empty MenuItems array.
                    btn.ButtonType = "splitButton";
                    var menuItemsFromChildren = new List<RibbonButton>();
                    foreach (var child in cmd.Children)
                    {
                        // Children are filtered like top-level commands except for the fixed-id
                        // check, and only one level of children is read.
                        if (child == null || string.IsNullOrEmpty(child.Id)) continue;
                        if (!child.Enabled) continue;
                        if (isCommandEnabled != null && !isCommandEnabled(child.Id)) continue;
                        var co = child.RibbonOverride;
                        // Child images fall back from override icon to child icon to the parent's
                        // resolved icon; child icons are not passed through IconCatalog.
                        menuItemsFromChildren.Add(new RibbonButton
                        {
                            Id = StableCommandButtonId(child.Id),
                            Label = string.IsNullOrEmpty(co?.Label) ? (string.IsNullOrEmpty(child.Name) ? child.Id : child.Name) : co.Label,
                            Tag = child.Id,
                            Image = !string.IsNullOrEmpty(co?.Icon) ? co.Icon : (!string.IsNullOrEmpty(child.Icon) ? child.Icon : resolvedIcon),
                            Tooltip = co?.Tooltip,
                            OnAction = "OnPluginCommand",
                            Size = null,
                            Enabled = co?.Enabled ?? true,
                            Visible = co?.Visible ?? true
                        });
                    }
                    btn.MenuItems = menuItemsFromChildren.ToArray();
                }

                groupByLabel[groupLabel].Add(btn);
            }

            // 若 catalog 顺序无法体现 ribbon.order（可选），按 override Order 稳定排序
            foreach (var name in orderedGroupNames)
            {
                var list = groupByLabel[name];
                if (list.Count > 0)
                {
                    // Sorting is skipped for single-button groups, since their order cannot
                    // change.
                    if (list.Count > 1)
                    {
                        groupByLabel[name] = SortByOverrideOrder(catalog, list);
                    }
                    result.Add(new PluginRibbonRegistry.PluginRibbonGroup
                    {
                        GroupLabel = name,
                        Buttons = groupByLabel[name].ToArray()
                    });
                }
            }

            // Empty groups never appear, because a label is registered only in the same step that
            // adds its first button.
            return result.ToArray();
        }

        /// <summary>
        /// FNV-1a 32-bit 哈希 → "Cmd_00000000"（12 字符）。
        /// 用于菜单按钮稳定 Id，不依赖 string.GetHashCode() 的运行时实现。
        /// </summary>
        public static string StableCommandButtonId(string commandId)
        {
            // Null and empty ids share this constant id; BuildCommandGroups never reaches it
            // because it skips empty ids.
            if (string.IsNullOrEmpty(commandId)) return "Cmd_00000000";
            unchecked
            {
                // Worked value: for "a", the offset basis XOR 0x61 times the prime gives
                // 0xe40c292c, so the id is "Cmd_e40c292c".
                uint hash = 2166136261;
                foreach (var c in commandId)
                {
                    // Each UTF-16 char is mixed in as one unit rather than as UTF-8 bytes, so
                    // non-ASCII ids differ from a byte-wise FNV-1a.
                    hash ^= c;
                    hash *= 16777619;
                }
                // "x8" zero-pads to eight lowercase hex digits, which keeps every id exactly 12
                // characters.
                return "Cmd_" + hash.ToString("x8");
            }
        }

        /// <summary>
        /// 扁平化：把 PluginRibbonGroup 转成单层按钮数组。
        /// </summary>
        public static RibbonButton[] Flatten(IList<PluginRibbonRegistry.PluginRibbonGroup> groups)
        {
            // Null groups or null Buttons arrays are skipped, but null entries inside a Buttons
            // array are copied through.
            var list = new List<RibbonButton>();
            if (groups == null) return list.ToArray();
            foreach (var g in groups)
            {
                if (g != null && g.Buttons != null)
                    list.AddRange(g.Buttons);
            }
            return list.ToArray();
        }

        /// <summary>
        /// 将同 Group 内的按钮按 RibbonOverride.Order 排序（null 排后）。
        /// </summary>
        private static List<RibbonButton> SortByOverrideOrder(
            CommandCatalog catalog, List<RibbonButton> buttons)
        {
            // Only top-level commands with an id are read, and the first Order seen for an id
            // wins. Ids match Tag regardless of case.
            var orderMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var cmd in catalog.Commands)
            {
                if (cmd == null || string.IsNullOrEmpty(cmd.Id) || cmd.RibbonOverride == null)
                    continue;
                if (cmd.RibbonOverride.Order.HasValue)
                {
                    var order = cmd.RibbonOverride.Order.Value;
                    if (!orderMap.ContainsKey(cmd.Id))
                        orderMap[cmd.Id] = order;
                }
            }
            // Tags without an Order get int.MaxValue and sort last. OrderBy is stable, so ties
            // keep catalog order: orders 2, none, 1 become 1, 2, none.
            return buttons
                .OrderBy(b => orderMap.TryGetValue(b.Tag, out var o) ? o : int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// 程序集名 → 功能分组短标签（与 Ribbon 标签风格一致）。
        /// </summary>
        private static readonly Dictionary<string, string> _assemblyGroupLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NorveDex.FuncLib.HuiZong.dll", "汇总" },
            { "NorveDex.FuncLib.ZhuanZhi.dll", "转值" },
            { "NorveDex.FuncLib.QuDu.dll", "去重" },
            { "NorveDex.FuncLib.FuXuan.dll", "复选转换" },
            { "NorveDex.FuncLib.TiSu.dll", "提速" },
            { "NorveDex.FuncLib.KuaiPiPei.dll", "快速匹配" },
            { "NorveDex.FuncLib.FenBiao.dll", "分表" },
            { "NorveDex.FuncLib.QuXiaoShaoXuan.dll", "取消筛选" },
            { "NorveDex.FuncLib.TiQuGongShi.dll", "提取公式" },
            { "NorveDex.FuncLib.TiQuXuLie.dll", "提取序列" },
            { "NorveDex.FuncLib.JingWeiDuZhengLi.dll", "经纬度整理" },
            { "NorveDex.FuncLib.ZuiJinZhanDian.dll", "最近站点" },
            { "NorveDex.FuncLib.PiZhuanXlsx.dll", "批转XLSX" },
            { "NorveDex.FuncLib.QingLi.dll", "清理" },
            { "NorveDex.FuncLib.SuiJi.dll", "随机化" },
            { "NorveDex.FuncLib.QuickSet.dll", "快速设置" },
            { "NorveDex.FuncLib.WenZiPaiXu.dll", "文字排序" },
            { "NorveDex.FuncLib.TouShiPaiXu.dll", "透视排序" },
            { "NorveDex.FuncLib.KuaiSuRank.dll", "快速Rank" },
            { "NorveDex.FuncLib.DuoTiaoJianTongJi.dll", "多条件统计" },
            { "NorveDex.FuncLib.JuLeiShuJu.dll", "聚类数据" },
            { "NorveDex.FuncLib.BiaoGeSuChai.dll", "表格速拆" },
            { "NorveDex.FuncLib.QuYuCunQu.dll", "区域存取" },
        };

        /// <summary>
        /// Known names match after Trim, ignoring case. Otherwise the prefix and ".dll" are
        /// stripped: "NorveDex.FuncLib.Foo.dll" becomes "Foo", and "Other.Lib.dll" becomes
        /// "Other.Lib".
        /// </summary>
        private static string AssemblyGroupLabel(string assembly)
        {
            // Null or empty input gets the "其他" label directly.
            if (string.IsNullOrEmpty(assembly)) return "其他";
            // A whitespace-only name trims to empty, misses the table, strips nothing and so also
            // ends as "其他".
            var name = assembly.Trim();
            if (_assemblyGroupLabels.TryGetValue(name, out var label))
                return label;
            // 回退：去掉前缀 NorveDex.FuncLib. 和后缀 .dll
            var stem = name;
            if (stem.StartsWith("NorveDex.FuncLib.", StringComparison.OrdinalIgnoreCase))
                stem = stem.Substring("NorveDex.FuncLib.".Length);
            if (stem.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                stem = stem.Substring(0, stem.Length - 4);
            // Stripping can empty the stem, for example ".dll", which likewise falls back to "其他".
            return string.IsNullOrEmpty(stem) ? "其他" : stem;
        }
    }
}
