/*
 * Two plain data shapes: RibbonCommandData is a command tree node whose Children nest recursively,
 * and RibbonCommandOverrideData holds that node's optional ribbon overrides. Nullable Order,
 * Visible and Enabled let "not specified" differ from zero or false.
 */
using System;

namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 命令树节点在 ribbon.json overrides 中的覆盖条目。
    /// - 所有字段均可选，未出现的字段保留默认值。
    /// - JSON 中布尔字段被显式写为 false 时会覆盖基线 true（从而支持"隐藏/禁用"）。
    /// </summary>
    [System.Serializable]
    public class RibbonCommandOverrideData
    {
        public string Group { get; set; }      // group/button/menu
        public string Label { get; set; }
        public string Size { get; set; }       // large/normal/small
        /// <summary>
        /// Split is a plain bool, so an absent value and an explicit false cannot be told apart.
        /// </summary>
        public bool Split { get; set; }
        public int? Order { get; set; }
        public string[] Menu { get; set; }
        public string Icon { get; set; }
        public string Tooltip { get; set; }
        public bool? Visible { get; set; }     // null=走默认
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// 命令树节点（对应 commands.json 顶层数组中的一项）。
    /// </summary>
    [System.Serializable]
    public class RibbonCommandData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Assembly { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Enabled and Ribbon default to false when they are not set.
        /// </summary>
        public bool Enabled { get; set; }
        public bool Ribbon { get; set; }
        public RibbonCommandOverrideData RibbonOverride { get; set; }
        public RibbonCommandData[] Children { get; set; }
    }
}
