/*
 * Writes an edited command list back into an existing commands.json. It parses the file and
 * indexes the current entries by id, ignoring case. For each command, it copies the matching old
 * entry, looked up by OriginalId or else by Id, so that keys this code does not know are kept. It
 * then overwrites the known fields. The rebuilt list replaces the whole "commands" array, so
 * entries missing from the input list disappear from the file. A missing, blank-path or
 * unparseable file throws before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Serilog;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 将命令列表写回 commands.json 文件，保留原始字段后覆盖更新。
    /// </summary>
    public static class CommandJsonWriter
    {
        private static readonly ILogger _log = Log.ForContext(typeof(CommandJsonWriter));

        /// <summary>
        /// 将命令列表写回 commands.json（以原始记录为底覆盖已知字段，未知字段保留）。
        /// </summary>
        public static void WriteCommands(string jsonPath, List<CommandItem> commands)
        {
            // A blank path also ends up here and is reported as FileNotFoundException.
            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                throw new FileNotFoundException($"commands.json 不存在: {jsonPath}");

            // 读取原始 JSON
            var root = MiniJson.ParseObject(File.ReadAllText(jsonPath));
            if (root == null) throw new InvalidOperationException($"无法解析 commands.json: {jsonPath}");

            // 取现有 commands 数组
            var existing = MiniJson.GetObjectArray(root, "commands") ?? new object[0];
            // 建立 id → 原始对象的查找表（按 id 匹配）
            var existingById = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            // Entries that are not objects, or that have no id, are left out of the lookup; if two
            // entries share an id regardless of case, the later one wins.
            foreach (var item in existing)
            {
                if (item is Dictionary<string, object> d)
                {
                    var id = MiniJson.GetString(d, "id");
                    if (!string.IsNullOrEmpty(id)) existingById[id] = d;
                }
            }

            // 把编辑后的 commands 序列化为字典列表并写回 root
            var commandsList = new List<Dictionary<string, object>>();
            foreach (var cmd in commands)
            {
                Dictionary<string, object> src;
                // A renamed command is looked up by its pre-edit id; for example, OriginalId "a"
                // with Id "b" finds the old "a" record.
                var originalId = string.IsNullOrEmpty(cmd.OriginalId) ? cmd.Id : cmd.OriginalId;
                if (originalId != null && existingById.TryGetValue(originalId, out var orig))
                {
                    // 以原始记录为底，按改好的字段覆盖，保留不知道的字段透传
                    src = new Dictionary<string, object>(orig, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    // A command with no matching record starts from an empty object, so only the
                    // known fields are written for it.
                    src = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }

                // 字段覆盖
                src["id"] = cmd.Id ?? "";
                // Null string properties are stored as "", so every known key is always present.
                src["name"] = cmd.Name ?? "";
                src["category"] = cmd.Category ?? "";
                src["icon"] = cmd.Icon ?? "";
                src["type"] = cmd.Type ?? "";
                src["vbaSource"] = cmd.VbaSource ?? "";
                src["status"] = cmd.Status ?? "";
                src["notes"] = cmd.Notes ?? "";
                src["ribbon"] = cmd.Ribbon;
                src["aiExposed"] = cmd.AiExposed;
                src["aiDescription"] = cmd.AiDescription ?? "";
                src["aiParams"] = cmd.AiParams ?? "";

                // 数组字段
                if (cmd.VbaModules != null)
                    src["vbaModules"] = new List<object>(cmd.VbaModules);
                else
                    src["vbaModules"] = new List<object>();

                // Array fields are always written; a null array becomes [].
                if (cmd.Depends != null)
                    src["depends"] = new List<object>(cmd.Depends);
                else
                    src["depends"] = new List<object>();

                commandsList.Add(src);
            }

            // The file keeps the order of the input list, not the old order.
            root["commands"] = commandsList;

            // 写回文件
            var json = MiniJson.Write(root);
            // The file is written only after the whole document has been built.
            File.WriteAllText(jsonPath, json);

            // The logged count is the number of commands passed in, which is also the number of
            // entries now in the array.
            _log.Information("CommandJsonWriter: 已写回 {Path}，共 {Count} 条命令", jsonPath, commands.Count);
        }
    }
}
