/*
 * Carries the inputs for building one plugin's ribbon as plain settable properties with no
 * validation or defaults. Every property is a reference type and stays null until it is set.
 */
namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// RibbonBuilder 构建 Ribbon 的入参。统一走校验后的 commands.json + ribbon.json 两文件模式。
    /// </summary>
    [System.Serializable]
    public class RibbonBuildRequest
    {
        public string PluginId { get; set; }
        public string PluginName { get; set; }
        public RibbonButton[] ToolButtons { get; set; }
        public string[] FixedCommandIds { get; set; }
        public string FallbackIcon { get; set; }
        public string TabLabel { get; set; }
        public string ConfigDir { get; set; }
        public RibbonCommandData[] Commands { get; set; }
    }
}
