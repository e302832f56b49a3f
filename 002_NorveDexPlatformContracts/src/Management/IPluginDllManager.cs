/*
 * Management contract for a plugin's assemblies. Every operation is keyed by plugin id, with
 * further arguments for one assembly, one command or a file path. Each reports success as a bool,
 * except Inspect, which returns a result object.
 */
namespace NorveDex.Platform.Contracts.Management
{
    public interface IPluginDllManager
    {
        DllInspectionResult Inspect(string pluginId);
        bool SetEnabled(string pluginId, string assembly, bool enabled);
        bool SaveRibbonOverride(string pluginId, string commandId, RibbonOverride value);
        bool RebuildRibbon(string pluginId);
        bool ExportConfiguration(string pluginId, string exportPath);
        bool ImportConfiguration(string pluginId, string packagePath);
        bool ResetToDefault(string pluginId);
        /// <summary>
        /// Before and after are typed as object, so any value can be recorded for an action.
        /// </summary>
        bool WriteAudit(string pluginId, string dllId, string action, object before, object after);
    }
}
