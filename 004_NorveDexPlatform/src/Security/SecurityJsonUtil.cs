/*
 * Forwards field reads from license and key files to JsonUtil unchanged, so its rules apply here
 * too, including null for invalid JSON or a missing key.
 */
using NorveDex.Platform.PluginManagement;

namespace NorveDex.Platform.Security
{
    /// <summary>
    /// 授权文件 / 密钥文件的字段提取，转给 <see cref="JsonUtil"/>。
    /// </summary>
    internal static class SecurityJsonUtil
    {
        public static string ExtractString(string json, string key) => JsonUtil.ExtractString(json, key);

        public static double? ExtractNumber(string json, string key) => JsonUtil.ExtractNumber(json, key);

        public static string EscapeJsonString(string s) => JsonUtil.EscapeJsonString(s);
    }
}
