/*
 * Produces the customUI ribbon XML for the Office 2009/07 schema and writes it to disk. BuildXml
 * emits a single tab holding a single group, with four fixed tool buttons first and then one
 * button per command flagged Ribbon. Write moves any existing file into an OLD_File folder beside
 * it before writing. Every attribute value passes through Esc.
 */
using System;
using System.IO;
using System.Text;
using NorveDex.HostAbstraction.Commands;

namespace NorveDex.Platform.Ribbon
{
    /// <summary>
    /// 根据 CommandCatalog 生成 Ribbon.xml：固定的四个工具按钮在前，命令按钮动态追加。
    /// </summary>
    public static class RibbonDefinitionWriter
    {
        /// <summary>
        /// These constants are the tag values of the fixed buttons, not their XML ids.
        /// </summary>
        private const string FixedPanelId = "panel";
        private const string FixedDiagId = "diag";
        private const string FixedCheckUpdateId = "check-update";
        private const string FixedOpenWebId = "open-web";

        public static string BuildXml(CommandCatalog catalog, string pluginName)
        {
            // Catalog PluginId wins; otherwise the name is sanitized, so "My Plugin!" becomes
            // "My_Plugin_" and null becomes "plugin".
            var pluginId = (catalog != null && !string.IsNullOrEmpty(catalog.PluginId))
                ? catalog.PluginId
                : Sanitize(pluginName);
            // The tab and group labels fall back to the plugin id when no name is given.
            var label = string.IsNullOrEmpty(pluginName) ? pluginId : pluginName;

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">");
            sb.AppendLine("  <ribbon>");
            sb.AppendLine("    <tabs>");
            sb.AppendLine("      <tab id=\"PluginTab_" + Esc(pluginId) + "\" label=\"" + Esc(label) + "\">");
            sb.AppendLine("        <group id=\"PluginGroup_" + Esc(pluginId) + "\" label=\"" + Esc(label) + "\">");

            // 固定工具按钮
            AppendButton(sb, "ToolPanel", "功能面板", FixedPanelId, "list");
            AppendButton(sb, "ToolDiag", "环境自检", FixedDiagId, "settings");
            AppendButton(sb, "ToolCheckUpdate", "检查更新", FixedCheckUpdateId, "download");
            AppendButton(sb, "ToolOpenWeb", "官网", FixedOpenWebId, "website");

            // 命令按钮（仅 ribbon=true）
            if (catalog != null)
            {
                foreach (var cmd in catalog.Commands)
                {
                    // Unlike BuildCommandGroups, this output ignores Enabled, RibbonOverride and
                    // IconCatalog, and every button sits in the one group.
                    if (cmd == null || !cmd.Ribbon) continue;
                    var btnLabel = string.IsNullOrEmpty(cmd.Name) ? cmd.Id : cmd.Name;
                    var image = string.IsNullOrEmpty(cmd.Icon) ? "function" : cmd.Icon;
                    AppendButton(sb, "ToolCmd_" + cmd.Id, btnLabel, cmd.Id, image);
                }
            }

            sb.AppendLine("        </group>");
            sb.AppendLine("      </tab>");
            sb.AppendLine("    </tabs>");
            sb.AppendLine("  </ribbon>");
            sb.AppendLine("</customUI>");
            return sb.ToString();
        }

        public static void Write(string path, CommandCatalog catalog, string pluginName)
        {
            // An empty path also raises ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            if (File.Exists(path))
            {
                var dir = Path.GetDirectoryName(path);
                var old = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, "OLD_File");
                if (!Directory.Exists(old)) Directory.CreateDirectory(old);
                // The suffix uses local time to the second, formatted as yyyyMMdd-HHmmss.
                // File.Move throws if that destination already exists, so a second write within
                // the same second stops before the new file is written.
                var ts = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var dest = Path.Combine(old, Path.GetFileName(path) + ".prev-" + ts);
                File.Move(path, dest);
            }
            // UTF8Encoding(false) writes no byte order mark, and the declaration already states
            // utf-8.
            File.WriteAllText(path, BuildXml(catalog, pluginName), new UTF8Encoding(false));
        }

        private static void AppendButton(StringBuilder sb, string id, string label, string tag, string image)
        {
            // Every button calls the same onAction callback; the tag carries the command Id that
            // tells buttons apart.
            sb.AppendLine("          <button id=\"" + Esc(id) + "\" label=\"" + Esc(label) + "\" image=\"" + Esc(image) + "\" onAction=\"OnPluginCommand\" tag=\"" + Esc(tag) + "\"/>");
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Ampersands are replaced first so the entities added afterwards are not escaped
            // twice. Apostrophes are left as they are because every attribute is double-quoted.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "plugin";
            var sb = new StringBuilder();
            // Char.IsLetterOrDigit also accepts non-ASCII letters such as Chinese characters, so
            // those pass through unchanged.
            foreach (var c in s)
                sb.Append(Char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }
    }
}
