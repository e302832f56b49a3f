/*
 * Holds one command's ribbon overrides as settable properties. Order, Visible and Enabled are
 * nullable so an unset value can be told apart, while Split is a plain bool that always has a
 * value.
 */
namespace NorveDex.Platform.Contracts.Management
{
    /// <summary>
    /// 界面设置叠加项（插件升级不重置）。所有可空字段为 null / 空数组表示"保留基础配置"，
    /// 不对 ribbon_commands.json 做任何修改。
    /// </summary>
    public sealed class RibbonOverride
    {
        public string Group { get; set; }
        public string Label { get; set; }
        public string Size { get; set; }
        public bool Split { get; set; }
        public int? Order { get; set; }
        public string[] Menu { get; set; }
        public string Icon { get; set; }
        public string Tooltip { get; set; }
        public bool? Visible { get; set; }
        public bool? Enabled { get; set; }
    }
}
