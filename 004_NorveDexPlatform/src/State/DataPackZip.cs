/*
 * Opens a data pack zip and refuses it unless every entry name is either one of three fixed meta
 * names or a single whitelisted file under files/ that resolves inside the data root. It then
 * loads all entries into memory with a size cap on each. It also supplies the name rules,
 * lowercase SHA-256 hex and BOM-less UTF-8 encoding used with the pack elsewhere. Names are
 * validated before any entry is decompressed, so a bad name fails with SecurityException without
 * reading data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using NorveDex.Platform.Contracts.Data;
using NorveDex.Platform.Database;
using Serilog;

namespace NorveDex.Platform.State
{
    /// <summary>
    /// 数据包 zip 读取 + 条目名/沙组路径校验。
    /// 纯 IO 与路径枚举，附带 SHA-256 hex 与 UTF-8 编码辅助。
    /// </summary>
    internal static class DataPackZip
    {
        internal const string FilesPrefix = "files/";
        internal const string ManifestEntryName = "manifest.json";
        internal const string ChecksumEntryName = "checksum.sha256";
        internal const string NoticeEntryName = "NOTICE.txt";
        /// <summary>
        /// 单个数据条目上限（防御 zip bomb：条目在解压时实际输出过大）；超限直接拒绝。
        /// </summary>
        private const int MaxEntryBytes = 256 * 1024 * 1024;

        /// <summary>
        /// IsWhitelistedFileName checks these as substrings; a match anywhere in the name, in any
        /// case, refuses the file.
        /// </summary>
        private static readonly string[] SensitiveNameTokens = new[] { "key", "pem", "private", "secret" };
        private const string ThemeFileName = "ui-theme.json";

        internal sealed class ZipEntryRaw
        {
            internal string Name;
            internal byte[] Bytes;
        }

        /// <summary>
        /// 读取全部条目（名称 + 内容）。任一条目名若不是合法 meta 名或合法 files/<白名单净文件名>，
        /// 都直接拒绝（快速失败，无副作用），同时覆盖 zip-slip 与非白名单/敏感料文件。
        /// </summary>
        internal static List<ZipEntryRaw> ReadAllCleanEntries(string zipPath, string dataRoot)
        {
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                // All names are checked in a first pass, so nothing is decompressed if any name
                // fails. Entries then come back in archive order with their full content held in
                // memory.
                foreach (var entry in archive.Entries)
                    ValidateEntryName(entry.FullName, dataRoot);

                var entries = new List<ZipEntryRaw>(archive.Entries.Count);
                foreach (var entry in archive.Entries)
                    entries.Add(new ZipEntryRaw { Name = entry.FullName, Bytes = ReadEntryBytes(entry) });
                return entries;
            }
        }

        /// <summary>
        /// zip-slip 防护：合法 meta 名，或 files/ 下严格单段净文件名（不含路径分隔符、不含 .. 与绝对/盘符形式，
        /// 且在预期沙组目录内且非 reparse 链接）。
        /// </summary>
        private static void ValidateEntryName(string entryName, string dataRoot)
        {
            if (string.IsNullOrEmpty(entryName))
                throw new SecurityException("数据包含空条目名。");

            // Meta names match exactly and with case. MANIFEST.JSON, or manifest.json inside a
            // folder, therefore falls through to the data checks and fails them.
            if (IsMetaEntry(entryName))
                return;

            // Any non-meta entry must resolve as a data entry, and the bare file name it yields
            // must also pass the whitelist.
            if (!TryResolveDataEntry(entryName, dataRoot, out var fileName))
                throw new SecurityException("数据包含非法条目（zip-slip 防护拒绝）: " + entryName);

            if (!IsWhitelistedFileName(fileName))
                throw new SecurityException("数据包含非白名单数据条目: " + entryName);
        }

        internal static bool TryResolveDataEntry(string entryName, string dataRoot, out string relativePath)
        {
            relativePath = null;
            if (string.IsNullOrEmpty(entryName) || string.IsNullOrEmpty(dataRoot))
                return false;
            // The prefix is case-sensitive: files/notes.db gives notes.db, while Files/notes.db or
            // files/sub/notes.db is refused.
            if (!entryName.StartsWith(FilesPrefix, StringComparison.Ordinal))
                return false;

            var rel = entryName.Substring(FilesPrefix.Length);
            if (string.IsNullOrEmpty(rel))
                return false;
            // 必须是沙组下直属单一净文件名：禁止路径分隔符、盘符、与 ..。
            if (rel.IndexOf('/') >= 0 || rel.IndexOf('\\') >= 0)
                return false;
            if (rel.IndexOf(':') >= 0)
                return false;
            // A name beginning with two dots, such as ..notes.db, is refused as well.
            if (rel.Equals("..", StringComparison.Ordinal) || rel.StartsWith("..", StringComparison.Ordinal))
                return false;

            var segments = rel.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length != 1)
                return false;

            // The resolved path must lie under the root with a separator appended, which also
            // refuses a sibling folder whose name merely starts with the root's name. The root is
            // compared as passed, so it must already be a full path for any entry to pass.
            var full = Path.GetFullPath(Path.Combine(dataRoot, rel));
            var normalizedRoot = dataRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                return false;
            // 目标若已存在且为 reparse/symlink/junction，直接拒绝（不跟随链接）。
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                return false;

            // On success this holds the bare file name, not a path.
            relativePath = rel;
            return true;
        }

        /// <summary>
        /// 白名单：*.db / ui-theme.json，且文件名不含敏感 token。
        /// </summary>
        internal static bool IsWhitelistedFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            // notes.db and ui-theme.json pass, while notes.db-wal and settings.json fail on type.
            // privatekey.db and monkey.db fail on the key token.
            var isDb = fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
            var isTheme = string.Equals(fileName, ThemeFileName, StringComparison.OrdinalIgnoreCase);
            if (!isDb && !isTheme)
                return false;

            for (var i = 0; i < SensitiveNameTokens.Length; i++)
            {
                if (fileName.IndexOf(SensitiveNameTokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }
            return true;
        }

        internal static bool IsMetaEntry(string entryName)
        {
            return string.Equals(entryName, ManifestEntryName, StringComparison.Ordinal)
                   || string.Equals(entryName, ChecksumEntryName, StringComparison.Ordinal)
                   || string.Equals(entryName, NoticeEntryName, StringComparison.Ordinal);
        }

        private static byte[] ReadEntryBytes(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var ms = new MemoryStream())
            {
                // Decompression streams in 80 KB chunks, and the limit is checked after each
                // write. Memory can therefore exceed 256 MiB by at most one chunk before the entry
                // is refused.
                var buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                    // 防 zip bomb：条目实际输出超限直接拒绝（不依赖可被伪造的 ZIP 头声明大小），
                    // 边解压边计数，不先把整个条目读进内存。
                    if (ms.Length > MaxEntryBytes)
                        throw new SecurityException("数据包条目过大（疑似 zip bomb）: " + entry.FullName);
                }
                return ms.ToArray();
            }
        }

        internal static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                // Always 64 lowercase hex characters, a form IsHex64 accepts.
                return ToHexLower(hash);
            }
        }

        internal static string ToHexLower(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            for (var i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        internal static byte[] Utf8NoBom(string text)
        {
            // Encodes without a byte order mark, the same setup ToOverallDraft uses for its
            // output.
            return new UTF8Encoding(false).GetBytes(text);
        }
    }
}
