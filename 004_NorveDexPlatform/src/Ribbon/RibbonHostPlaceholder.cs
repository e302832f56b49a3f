/*
 * Passes a plugin's ribbon group label and buttons straight to PluginRibbonRegistry.Register,
 * unchecked.
 */
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.Ribbon
{
    public static class RibbonHostPlaceholder
    {
        public static void RegisterPluginGroup(string pluginId, string groupLabel, RibbonButton[] buttons)
        {
            PluginRibbonRegistry.Register(pluginId, groupLabel, buttons);
        }
    }
}
