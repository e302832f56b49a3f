/*
 * Hashes update files and unpacks update zips, refusing any entry that would land outside the
 * destination directory. ExtractPackageSafe checks every entry path with ResolveTarget before
 * writing anything, then extracts using the same path resolution.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace NorveDex.Platform.Update
{
    /// <summary>
    /// 更新微包的本地校验：文件 SHA-256（小写 hex）与防 zip-slip 解包。验签另由 PluginAuthenticator 负责。
    /// </summary>
    public static class UpdatePackageVerifier
    {
        public static string ComputeSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(filePath))
            {
                var sb = new StringBuilder(64);
                // Each byte becomes two lowercase hex digits, giving a 64-character string. The
                // file is streamed rather than read into memory whole.
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// 解包到 destDir；任何条目（绝对路径、..、盘符等）解析后落在 destDir 之外即抛 SecurityException，且不写出该包的任何文件。
        /// </summary>
        public static void ExtractPackageSafe(string zipPath, string destDir)
        {
            // The root keeps exactly one trailing separator, so the prefix check cannot accept a
            // sibling folder such as pkg2 when the root is pkg.
            var root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // 先整体检查，再解包
                foreach (var entry in zip.Entries) ResolveTarget(root, entry.FullName);
                // This second pass runs only after the first pass has accepted every entry.
                foreach (var entry in zip.Entries)
                {
                    var target = ResolveTarget(root, entry.FullName);
                    // Names ending in a slash are directory entries and only create the folder.
                    // File entries overwrite any existing file.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }

        private static string ResolveTarget(string root, string entryName)
        {
            var name = (entryName ?? string.Empty).Replace('\\', '/');
            // Empty names, leading slashes and any colon, which covers drive letters, are rejected
            // before the path is resolved.
            if (name.Length == 0 || name.StartsWith("/", StringComparison.Ordinal) || name.IndexOf(':') >= 0)
                throw new SecurityException("更新包条目路径非法: " + entryName);
            var target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            // GetFullPath collapses ".." segments first. For example, ../x under root pkg\
            // resolves beside pkg and fails this prefix test.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("更新包条目越界（zip-slip）: " + entryName);
            return target;
        }
    }
}
