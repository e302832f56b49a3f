/*
 * Stops a plugin before loading unless its declared contract version string equals
 * ContractVersion.Version exactly.
 */
using System;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>契约版本门控：插件契约版本须与宿主 = "1.0.0" 一致，否则抛 InvalidOperationException。</summary>
    public static class ContractVersionGate
    {
        /// <summary>若 <paramref name="pluginDomainVersion"/> 与宿主契约版本不一致则抛 InvalidOperationException。</summary>
        public static void EnsurePluginCompatible(string pluginDomainVersion)
        {
            // No version parsing is done, so strings that differ only in form, such as a trailing
            // space or a missing ".0", count as different.
            if (!string.Equals(pluginDomainVersion, ContractVersion.Version, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"插件与宿主契约版本不兼容（插件 {pluginDomainVersion ?? "(缺失)"} / 宿主 1.0.0），请升级插件");
            }
        }
    }
}
