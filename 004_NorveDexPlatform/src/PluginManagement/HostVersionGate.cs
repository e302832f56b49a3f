/*
 * Compares a plugin manifest's minimum host version with the running host version, and throws
 * InvalidOperationException when the host is older or its version cannot be read.
 */
using System;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>插件声明的最低宿主版本与当前宿主版本的加载前门控。</summary>
    public static class HostVersionGate
    {
        /// <summary>若宿主低于插件声明的最低宿主版本则抛 InvalidOperationException；未声明则跳过。</summary>
        public static void CheckMinHost(string manifestMinHost, string hostVersion)
        {
            // A blank or unparsable minimum is treated as undeclared, so the check is skipped
            // instead of failing.
            Version required = ParseOrDefault(manifestMinHost);
            if (required == null)
            {
                return;
            }

            Version host = ParseOrDefault(hostVersion);
            if (host == null)
            {
                throw new InvalidOperationException(
                    $"宿主版本不可用（{(string.IsNullOrWhiteSpace(hostVersion) ? "缺失" : hostVersion)}），无法满足插件最低宿主版本 {required}");
            }

            // System.Version compares numerically per component, so host 1.10 passes a 1.9
            // minimum; an omitted component ranks lower, so host "1.2" fails a "1.2.0" minimum.
            if (host < required)
            {
                throw new InvalidOperationException(
                    $"插件要求宿主版本 ≥ {required}，当前宿主 {host} 不满足，请升级主插件");
            }
        }

        private static Version ParseOrDefault(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            Version parsed;
            // Version.TryParse needs two to four dot-separated numbers, so a single number such as
            // "2" yields null.
            return Version.TryParse(value.Trim(), out parsed) ? parsed : null;
        }
    }
}
