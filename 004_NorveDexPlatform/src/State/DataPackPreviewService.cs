/*
 * Summarises what exporting a data root would produce, and holds the minimal JSON reader used for
 * manifest.json. Preview picks files through CollectWhitelist, totals their sizes, and gives each
 * name its archive prefix. It derives plugin names and schema versions from the .db files, and
 * reports every failure as an Error string on the result instead of throwing. DataPackJson walks
 * JSON text by index: ForEachTopLevelPair hands raw member text to a callback. The string, array
 * and skip helpers each advance a shared position past what they consume, throwing
 * SecurityException on malformed input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorveDex.Platform.Contracts.Data;
using NorveDex.Platform.Database;
using Serilog;

namespace NorveDex.Platform.State
{
    /// <summary>
    /// 把当前本机活动数据目录作为"数据包"来预览：
    /// 列出白名单文件、总大小、包含插件与 schemaVersions。
    /// 纯 C#，不依赖 UI。
    /// </summary>
    public static class DataPackPreviewService
    {
        /// <summary>
        /// Set as FormatVersion on every successful preview; error results leave it at 0.
        /// </summary>
        private const int ExportFormatVersion = 1;

        /// <summary>
        /// 预览当前活动数据目录的导出内容（文件计数 / 大小 / 包含插件 / schemaVersions）。
        /// databaseName：主库名，传入时仅枚举该主库 + 它的 -wal/-shm 伴生；留空则包含所有白名单库。
        /// </summary>
        public static DataPackPreviewResult Preview(string dataRoot, string databaseName)
        {
            var result = new DataPackPreviewResult();

            try
            {
                // A blank path or a missing folder ends here with only Error set. On every error
                // path Files, Plugins and SchemaVersions stay null.
                if (string.IsNullOrWhiteSpace(dataRoot) || !Directory.Exists(dataRoot))
                {
                    result.Error = "数据根不存在或不可读，无法预览。";
                    return result;
                }

                var whitelisted = CollectWhitelist(dataRoot, databaseName);
                // An empty selection counts as an error, so a successful result always lists at
                // least one file.
                if (whitelisted.Count == 0)
                {
                    result.Error = "数据根下无命中白名单的数据文件，无可导出内容。";
                    return result;
                }

                var files = new List<string>();
                var plugins = new List<string>();
                var schemaVersions = new Dictionary<string, int>(StringComparer.Ordinal);
                long totalBytes = 0;

                foreach (var full in whitelisted)
                {
                    var fileName = Path.GetFileName(full);
                    // Entries are named as they would appear inside the archive, so notes.db
                    // becomes files/notes.db. Only the bare file name is kept, dropping whatever
                    // folder it sat in.
                    files.Add(DataPackZip.FilesPrefix + fileName);
                    // Sizes are read from disk at this point; a file removed since listing throws
                    // and is reported through the catch below.
                    totalBytes += new FileInfo(full).Length;

                    // 插件名 = SQLite 主库名（去 .db，不含 -wal/-shm 伴生）；只对主库探测 schemaVersion。
                    if (fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    {
                        var pluginName = Path.GetFileNameWithoutExtension(fileName);
                        var schemaVersion = DataPackPathUtil.ReadSchemaVersion(full);
                        // Each plugin name is listed once. If two .db files share a name, the
                        // later one in sorted order sets the schema version.
                        if (!plugins.Contains(pluginName))
                            plugins.Add(pluginName);
                        schemaVersions[pluginName] = schemaVersion;
                    }
                }

                result.Plugins = plugins;
                result.SchemaVersions = schemaVersions;
                result.Files = files;
                result.FileCount = files.Count;
                result.TotalBytes = totalBytes;
                result.FormatVersion = ExportFormatVersion;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from listing, sizing or reading a schema version all become this
                // message, so callers check Error rather than catching.
                result.Error = "预览数据包内容失败：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 枚举活动数据根中符合白名单的数据文件，不含生产敏感料文件。
        /// databaseName：主库名，传入时仅保留该主库 + 它的 -wal/-shm 伴生；留空则包含所有白名单库。
        /// </summary>
        private static List<string> CollectWhitelist(string dataRoot, string databaseName)
        {
            var list = new List<string>();

            // The same files an export takes: plugin databases in their folders and the theme file.
            var allFiles = DataPackPathUtil.GetDataFiles(dataRoot);
            // Sorting by full path, ignoring case, keeps the order of Files and Plugins the same
            // from run to run.
            Array.Sort(allFiles, StringComparer.OrdinalIgnoreCase);

            foreach (var full in allFiles)
            {
                var fileName = Path.GetFileName(full);
                if (!DataPackPathUtil.IsWhitelistedFileName(fileName))
                    continue;

                // The databaseName filter applies only to .db files and compares names without
                // extension, ignoring case. With databaseName notes, notes.db stays and tasks.db
                // is dropped, and any whitelisted name not ending in .db is kept.
                if (fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(databaseName)
                    && !string.Equals(Path.GetFileNameWithoutExtension(fileName), databaseName, StringComparison.OrdinalIgnoreCase))
                    continue;

                list.Add(full);
            }

            return list;
        }

        public sealed class DataPackPreviewResult
        {
            /// <summary>
            /// 白名单命中文件（files/ 前缀）。
            /// </summary>
            public List<string> Files;

            /// <summary>
            /// 文件数量。
            /// </summary>
            public int FileCount;

            /// <summary>
            /// 文件总字节数。
            /// </summary>
            public long TotalBytes;

            /// <summary>
            /// 包含插件名（SQLite 主库名）。
            /// </summary>
            public List<string> Plugins;

            /// <summary>
            /// 插件 → SchemaVersion。
            /// </summary>
            public Dictionary<string, int> SchemaVersions;

            /// <summary>
            /// 格式版本。
            /// </summary>
            public int FormatVersion;

            /// <summary>
            /// 错误信息（null 表示成功）。
            /// </summary>
            public string Error;
        }
    }

    /// <summary>
    /// NorveDex 数据包的本仓小型 JSON 读写（不引入第三方 JSON 库）。
    /// manifest.json 仅含扁平/数组/单层对象，体量极小。
    /// </summary>
    internal static class DataPackJson
    {
        /// <summary>
        /// 遍历顶层 JSON 对象的成员；value 为该成员原始 JSON 值文本（原样，类型由调用方解析）。
        /// </summary>
        internal static void ForEachTopLevelPair(string json, Action<string, string> pair)
        {
            // Only an object is accepted at the top, after skipping leading whitespace. An empty
            // {} yields no callbacks and returns normally.
            var i = SkipWs(json, 0);
            if (i >= json.Length || json[i] != '{')
                throw new System.Security.SecurityException("数据包 manifest.json 非法（期望顶层对象）。");
            i++;

            while (true)
            {
                i = SkipWs(json, i);
                if (i < json.Length && json[i] == '}')
                    break;

                if (i >= json.Length || json[i] != '"')
                    throw new System.Security.SecurityException("数据包 manifest.json 键解析失败。");
                // Keys are decoded, so callbacks see the unescaped name.
                var key = ReadEscapedString(json, ref i);

                i = SkipWs(json, i);
                if (i >= json.Length || json[i] != ':')
                    throw new System.Security.SecurityException("数据包 manifest.json 键缺少冒号。");
                i = SkipWs(json, i + 1);

                var start = i;
                // SkipValue moves i just past the value without interpreting it. Nested objects
                // and arrays therefore reach the callback whole, for the caller to parse again.
                i = SkipValue(json, i);
                // The callback gets the raw value text; a string runs to its closing quote, any
                // other scalar up to the next comma or brace and may carry trailing whitespace,
                // so callers trim. A repeated key is reported once per occurrence.
                pair(key, json.Substring(start, i - start));

                i = SkipWs(json, i);
                // Without a comma the loop ends and the object must close right here, so a missing
                // comma between members fails the check below.
                if (i < json.Length && json[i] == ',')
                {
                    i++;
                    continue;
                }
                break;
            }

            if (i < json.Length && json[i] == '}')
                return;
            throw new System.Security.SecurityException("数据包 manifest.json 对象结构非法。");
        }

        /// <summary>
        /// 将 JSON 字符串数组原始值解析为字符串列表。
        /// </summary>
        internal static void ParseStringArrayRaw(string raw, List<string> target)
        {
            // The raw text must begin with [ and no leading whitespace. Every element must be a
            // string: ["a","b"] appends a and b to target, and [] appends nothing.
            if (raw == null || raw.Length < 2 || raw[0] != '[')
                throw new System.Security.SecurityException("数据包 manifest 字段非法（期望字符串数组）。");

            var i = 1;
            while (true)
            {
                i = SkipWs(raw, i);
                if (i >= raw.Length || raw[i] == ']')
                    return;
                if (raw[i] != '"')
                    throw new System.Security.SecurityException("数据包 manifest 字符串数组元素非法。");
                target.Add(ReadEscapedString(raw, ref i));

                i = SkipWs(raw, i);
                if (i < raw.Length && raw[i] == ',')
                {
                    i++;
                    continue;
                }
                break;
            }

            if (i < raw.Length && raw[i] == ']')
                return;
            throw new System.Security.SecurityException("数据包 manifest 字符串数组结构非法。");
        }

        internal static string ReadEscapedString(string json, ref int i)
        {
            // Expects i on the opening quote and leaves it just after the closing one, which
            // callers rely on to keep scanning.
            if (i >= json.Length || json[i] != '"')
                throw new System.Security.SecurityException("数据包 manifest.json 字符串解析失败。");
            i++;

            var sb = new StringBuilder(64);
            while (i < json.Length)
            {
                var c = json[i];
                if (c == '\\')
                {
                    if (i + 1 >= json.Length)
                        throw new System.Security.SecurityException("数据包 manifest.json 转义序列不完整。");
                    var n = json[i + 1];
                    switch (n)
                    {
                        case '"': sb.Append('"'); i += 2; continue;
                        case '\\': sb.Append('\\'); i += 2; continue;
                        case 'n': sb.Append('\n'); i += 2; continue;
                        case 'r': sb.Append('\r'); i += 2; continue;
                        case 't': sb.Append('\t'); i += 2; continue;
                        case 'b': sb.Append('\b'); i += 2; continue;
                        case 'f': sb.Append('\f'); i += 2; continue;
                        case '/': sb.Append('/'); i += 2; continue;
                        case 'u':
                            if (i + 5 < json.Length)
                            {
                                var hex = json.Substring(i + 2, 4);
                                if (int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                                {
                                    sb.Append((char)code);
                                    i += 6;
                                    continue;
                                }
                            }
                            throw new System.Security.SecurityException("数据包 manifest.json \\u 转义非法。");
                        default:
                            throw new System.Security.SecurityException("数据包 manifest.json 非法转义。");
                    }
                }

                // An unescaped quote ends the string. Every other character is copied unchanged.
                if (c == '"')
                {
                    i++;
                    return sb.ToString();
                }
                sb.Append(c);
                i++;
            }
            throw new System.Security.SecurityException("数据包 manifest.json 字符串未闭合。");
        }

        /// <summary>
        /// 校验 64 位 hex（大小写均可）。
        /// </summary>
        internal static bool IsHex64(string value)
        {
            // True only for exactly 64 characters, each 0-9, a-f or A-F, the length of a SHA-256
            // digest in hex. A null value or any other length gives false.
            if (value == null || value.Length != 64)
                return false;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                var hexish = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hexish)
                    return false;
            }
            return true;
        }

        private static int SkipValue(string json, int i)
        {
            if (i >= json.Length)
                throw new System.Security.SecurityException("数据包 manifest.json 值缺失。");

            var c = json[i];
            // Objects and arrays are skipped by bracket matching, and strings by a full decode, so
            // a comma or brace inside quotes does not end the value early.
            if (c == '{') return SkipBalanced(json, i, '{', '}');
            if (c == '[') return SkipBalanced(json, i, '[', ']');
            // 字符串到其闭合引号为止，其中的逗号与括号不截断。
            if (c == '"') { ReadEscapedString(json, ref i); return i; }

            // 标量（数字 / true/false/null），直到逗号或闭合符号。
            while (i < json.Length)
            {
                var ch = json[i];
                if (ch == ',' || ch == '}' || ch == ']')
                    break;
                i++;
            }
            return i;
        }

        private static int SkipBalanced(string json, int start, char open, char close)
        {
            // Counts only the given bracket pair, ignoring the other kind and anything inside
            // strings. For [1,[2]] the depth runs 1, 2, 1, 0, and the index just after the final ]
            // is returned.
            var depth = 0;
            var inStr = false;
            var i = start;
            while (i < json.Length)
            {
                var c = json[i];
                if (inStr)
                {
                    // An escape skips the backslash and the next character, so an escaped quote
                    // does not end the string.
                    if (c == '\\') { i += 2; continue; }
                    if (c == '"') inStr = false;
                    i++;
                    continue;
                }
                if (c == '"') { inStr = true; i++; continue; }
                if (c == open) depth++;
                else if (c == close)
                {
                    depth--;
                    if (depth == 0) return i + 1;
                }
                i++;
            }
            // Reaching the end of the text before depth returns to zero means the container is
            // unclosed.
            throw new System.Security.SecurityException("数据包 manifest.json 容器未闭合。");
        }

        private static int SkipWs(string json, int i)
        {
            // Only space, tab, carriage return and line feed count as whitespace.
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\r' || json[i] == '\n'))
                i++;
            return i;
        }
    }
}
