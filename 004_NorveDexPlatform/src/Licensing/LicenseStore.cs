/*
 * Keeps licenses as a JSON array of strings in one file under a given directory, each string being
 * one raw license JSON document. Reads go through LoadRaw, which parses the file with
 * JsonUtil_License.SplitStringArray, and LoadVerified, which passes every raw entry to
 * LicenseVerifier.ParseVerified and keeps only non-null results. SaveRaw rewrites the whole list
 * through a temporary file, then swaps it in and keeps the previous file as .bak. Clear and
 * ArchiveLegacyCache rename files instead of deleting them. File access within one instance is
 * serialized on a single lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Serilog;
using Serilog.Core;

namespace NorveDex.Platform.Licensing
{
    /// <summary>
    /// 本地 <c>licenses.dat</c> 许可证仓储（v2 只含许可证）。
    /// 读取时逐条验签过滤 → 仅可信许可证。篡改后验签失败的条目被丢弃并计数。
    /// 原子写；清空时归档为 .old，旧缓存归档为 .legacy。
    /// </summary>
    public class LicenseStore
    {
        /// <summary>v2 许可证库文件名（JSON 字符串数组，每项一条 v2 License JSON）。</summary>
        public const string StoreFileName = "licenses.dat";

        /// <summary>旧的永久签名缓存文件名，归档后不再使用。</summary>
        public const string LegacyCacheFileName = "permission.cache";

        private readonly string _directory;
        /// <summary>
        /// Guards LoadRaw, SaveRaw, Clear and ArchiveLegacyCache within this instance only; two
        /// LicenseStore objects on the same directory do not share it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly ILogger _logger;

        /// <param name="directory">许可证仓储所在目录；不存在时自动创建。</param>
        /// <param name="logger">日志记录器。传 null 时使用 <c>Log.Logger</c>（主应用需先初始化 Serilog）。</param>
        public LicenseStore(string directory, ILogger logger = null)
        {
            // An empty string is rejected with ArgumentNullException as well, not only null.
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException(nameof(directory));
            }

            _directory = directory;
            _logger = logger ?? Log.Logger;

            // Creating the directory up front means the later .tmp write in SaveRaw does not fail
            // on a missing folder.
            if (!Directory.Exists(_directory))
            {
                Directory.CreateDirectory(_directory);
            }
        }

        /// <summary>获取许可证库完整路径。</summary>
        public string StorePath
        {
            get { return Path.Combine(_directory, StoreFileName); }
        }

        /// <summary>原始解析（无验签）：json 数组 → 字符串列表；文件缺失/损坏返回空列表。</summary>
        public List<string> LoadRaw()
        {
            // Reading and parsing both happen under the lock, so a SaveRaw on this instance cannot
            // swap the file in the middle of a read.
            lock (_lock)
            {
                List<string> result = new List<string>();
                try
                {
                    // A missing file is the normal empty state and returns an empty list without
                    // logging anything.
                    if (!File.Exists(StorePath))
                    {
                        return result;
                    }

                    string json = File.ReadAllText(StorePath, Encoding.UTF8);
                    // Entries come back unescaped, but nothing here checks that they are license
                    // JSON; that is left to LoadVerified.
                    List<string> items = JsonUtil_License.SplitStringArray(json);
                    if (items != null)
                    {
                        result.AddRange(items);
                    }
                }
                catch (Exception ex)
                {
                    // Read or parse failures are swallowed: the caller gets an empty list, the
                    // same as when no file exists, and only the log shows the difference.
                    _logger.Warning(ex, "[LicenseStore] 读取许可证仓储失败: {Path}", StorePath);
                }

                return result;
            }
        }

        /// <summary>加载并验签：返回通过验签的 v2 许可证文档列表；验签失败的条目被丢弃并计数（用于"篡改→无法识别"语义）。<paramref name="publicKeyDir"/> 为宿主随包公钥目录，见 <see cref="LicenseVerifier.VerifySignature"/>。</summary>
        public List<LicenseDocument> LoadVerified(string publicKeyDir, out int rejectedCount)
        {
            List<LicenseDocument> verified = new List<LicenseDocument>();
            rejectedCount = 0;
            // LoadRaw takes and releases the lock itself, so the per-entry verification below runs
            // outside it.
            foreach (string raw in LoadRaw())
            {
                // A null result covers both unparsable JSON and a failed signature check, and the
                // two are counted together. Example: three stored entries where one returns null
                // here give two documents and rejectedCount 1.
                LicenseDocument doc = LicenseVerifier.ParseVerified(raw, publicKeyDir);
                if (doc == null)
                {
                    rejectedCount++;
                    continue;
                }

                verified.Add(doc);
            }

            if (rejectedCount > 0)
            {
                _logger.Warning("[LicenseStore] {Count} 条许可证验签失败已被丢弃（疑似被篡改）", rejectedCount);
            }

            return verified;
        }

        /// <summary>保存许可证列表（每项一条 v2 License JSON）；原子写。</summary>
        public void SaveRaw(IEnumerable<string> rawLicenses)
        {
            lock (_lock)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("[\n");
                    bool first = true;
                    if (rawLicenses != null)
                    {
                        foreach (string raw in rawLicenses)
                        {
                            // Null, empty and whitespace-only entries are dropped silently, so the
                            // saved count can be lower than the input count.
                            if (string.IsNullOrWhiteSpace(raw))
                            {
                                continue;
                            }

                            // first records whether any entry has been written yet; it drives both
                            // the comma separators and the closing newline. Example: inputs "a", "
                            // ", "b" produce [\n  "a",\n  "b"\n], and no inputs produce [\n].
                            if (!first)
                            {
                                sb.Append(",\n");
                            }

                            // The escaping here has to match the escape handling in
                            // SplitStringArray, otherwise a saved entry would not read back
                            // identically.
                            sb.Append("  \"").Append(EscapeForStringLiteral(raw)).Append("\"");
                            first = false;
                        }
                    }

                    if (!first)
                    {
                        sb.Append('\n');
                    }

                    sb.Append(']');

                    // Writing the full content to a sibling .tmp file first means a failure during
                    // the write leaves the current store file untouched.
                    string tmp = StorePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);

                    if (File.Exists(StorePath))
                    {
                        // Any earlier backup is deleted first, so only the single most recent
                        // previous store is kept as .bak.
                        string bak = StorePath + ".bak";
                        if (File.Exists(bak))
                        {
                            File.Delete(bak);
                        }

                        // File.Replace moves the temp file into place and the previous store to
                        // .bak in one call; it needs the destination to exist, which is why a
                        // first save takes the Move branch instead.
                        File.Replace(tmp, StorePath, bak);
                    }
                    else
                    {
                        File.Move(tmp, StorePath);
                    }

                    _logger.Information("[LicenseStore] 许可证已写入: {Path}", StorePath);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[LicenseStore] 写入许可证仓储失败: {Path}", StorePath);
                    // Rethrown after logging, unlike the read and archive methods, so a caller is
                    // told when the store was not updated.
                    throw;
                }
            }
        }

        /// <summary>清空（并归档为 .old）许可证库。</summary>
        public void Clear()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(StorePath))
                    {
                        // Clearing renames rather than deletes, so the last cleared store stays
                        // recoverable as .old until the next Clear replaces it.
                        string oldPath = StorePath + ".old";
                        if (File.Exists(oldPath))
                        {
                            File.Delete(oldPath);
                        }

                        File.Move(StorePath, oldPath);
                        _logger.Information("[LicenseStore] 许可证仓储已归档为 {Old}", oldPath);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the store file may then still be in place, and
                    // LoadRaw keeps returning its entries.
                    _logger.Warning(ex, "[LicenseStore] 归档许可证仓储失败");
                }
            }
        }

        /// <summary>将旧永久签名缓存归档为 <c>.legacy</c>；文件不存在则无操作。</summary>
        public void ArchiveLegacyCache()
        {
            lock (_lock)
            {
                try
                {
                    string legacyPath = Path.Combine(_directory, LegacyCacheFileName);
                    if (!File.Exists(legacyPath))
                    {
                        return;
                    }

                    // Any earlier .legacy file is deleted first, so at most one archived copy of
                    // the cache is kept.
                    string oldPath = legacyPath + ".legacy";
                    if (File.Exists(oldPath))
                    {
                        File.Delete(oldPath);
                    }

                    File.Move(legacyPath, oldPath);
                    _logger.Information("[LicenseStore] 旧 permission.cache 已归档为 {Old}（不再作为授权来源）", oldPath);
                }
                catch (Exception ex)
                {
                    // A failed rename is logged and not thrown, leaving the cache file in place so
                    // a later call tries again.
                    _logger.Warning(ex, "[LicenseStore] 归档旧 permission.cache 失败");
                }
            }
        }

        /// <summary>将字符串转义为 C#/JSON 兼容的字符串字面量内容。</summary>
        private static string EscapeForStringLiteral(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                // Only backslash, quote, newline, carriage return and tab are escaped; every other
                // character, other control characters included, is written as is. Example: a"b\c
                // becomes a\"b\\c.
                switch (c)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }

    // ---------------- 内置 JSON 工具（不引 Newtonsoft） ----------------

    internal static class JsonUtil_License
    {
        /// <summary>拆解形如 ["&lt;v2-json-1&gt;","&lt;v2-json-2&gt;"] 的 JSON 字符串数组；处理 '\' 转义，引号内逗号不误拆；返回去引号并反转义后的字符串列表。</summary>
        public static List<string> SplitStringArray(string json)
        {
            // Null or blank input, and input without any '[', yield an empty list rather than an
            // error.
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }

            // Everything before the first '[' is ignored, and scanning ends at the first ']' found
            // outside a string.
            int i = json.IndexOf('[');
            if (i < 0)
            {
                return result;
            }
            i++;

            StringBuilder current = new StringBuilder();
            bool inString = false;
            while (i < json.Length)
            {
                char c = json[i];
                // Outside a string only an opening quote and a closing bracket matter; commas,
                // whitespace and any other characters are skipped, so separators are never
                // checked.
                if (!inString)
                {
                    if (c == '"')
                    {
                        inString = true;
                        current.Length = 0;
                    }
                    else if (c == ']')
                    {
                        break;
                    }

                    i++;
                    continue;
                }

                // A backslash as the very last character fails the bound check and falls through
                // to be appended literally.
                if (c == '\\' && i + 1 < json.Length)
                {
                    char next = json[i + 1];
                    switch (next)
                    {
                        case 'n':
                            current.Append('\n');
                            i += 2;
                            continue;
                        case 'r':
                            current.Append('\r');
                            i += 2;
                            continue;
                        case 't':
                            current.Append('\t');
                            i += 2;
                            continue;
                        case '"':
                            current.Append('"');
                            i += 2;
                            continue;
                        case '\\':
                            current.Append('\\');
                            i += 2;
                            continue;
                        case '/':
                            current.Append('/');
                            i += 2;
                            continue;
                        case 'u':
                            int code;
                            if (i + 5 < json.Length &&
                                int.TryParse(json.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code))
                            {
                                current.Append((char)code);
                                i += 6;
                                continue;
                            }

                            // If the four hex digits are missing or invalid, only the backslash
                            // and u are skipped, and the characters after them are read as
                            // ordinary content.
                            i += 2;
                            continue;
                        // Unknown escapes keep the escaped character and drop the backslash, so \x
                        // reads as x.
                        default:
                            current.Append(next);
                            i += 2;
                            continue;
                    }
                }

                // An unescaped quote ends the current string and adds it to the result; a string
                // still open when the input ends is never added. Example: ["a\"b","c"] yields a"b
                // and c.
                if (c == '"')
                {
                    inString = false;
                    result.Add(current.ToString());
                    i++;
                    continue;
                }

                current.Append(c);
                i++;
            }

            return result;
        }
    }
}
