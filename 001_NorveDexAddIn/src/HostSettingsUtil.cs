/*
 * Reads the MarketplaceUrl value from HostSettings.json. The per-user roaming AppData copy under
 * NorveDex is preferred, and a copy in the application base directory is the fallback. The value
 * is pulled out with a regular expression, not a JSON parser. Null means no file, no non-empty
 * value, or a read error, which is logged as a warning.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Serilog;

namespace NorveDex.AddIn
{
    internal static class HostSettingsUtil
    {
        private static string ResolveHostSettingsPath()
        {
            var defaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorveDex",
                "HostSettings.json");
            if (File.Exists(defaultPath)) return defaultPath;
            var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSettings.json");
            // When neither file exists the AppData path is still returned, and the caller's
            // File.Exists check then yields null.
            return File.Exists(bundled) ? bundled : defaultPath;
        }

        public static string GetMarketplaceUrl()
        {
            try
            {
                var path = ResolveHostSettingsPath();
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path);

                // Both spellings are tried in order, and the first non-empty value wins.
                string[] keys = { "MarketplaceUrl", "marketplaceUrl" };
                foreach (var key in keys)
                {
                    // Matches "Key" : "value" with optional whitespace around the colon, anywhere
                    // in the text, including nested objects. The value runs to the next double
                    // quote, so "MarketplaceUrl" : "abc" gives abc, backslash escapes come back as
                    // written, and a non-string value does not match.
                    var m = Regex.Match(text, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
                    if (m.Success && !string.IsNullOrEmpty(m.Groups[1].Value))
                    {
                        Log.Information("HostSettings MarketplaceUrl={Url}", m.Groups[1].Value);
                        return m.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "读取 HostSettings.json 失败");
            }
            return null;
        }
    }
}
