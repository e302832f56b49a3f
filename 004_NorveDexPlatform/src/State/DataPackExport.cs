/*
 * Packs the whitelisted data files into a timestamped zip together with a notice, a JSON manifest
 * and a checksum file. Export validates its inputs, selects the files and builds the manifest with
 * each database's schema version. It then streams the files into the archive while computing a
 * SHA-256 per file and one running overall SHA-256. The overall hash covers the data bytes,
 * NOTICE.txt and the manifest as drafted with a placeholder for overallSha256; the real value is
 * then substituted, and checksum.sha256 stores the hash of that final manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NorveDex.Platform.Contracts.Data;

namespace NorveDex.Platform.State
{
    internal sealed class DataPackExport
    {
        private const string ZipNamePattern = "NorveDex-Data-{0:yyyyMMdd-HHmmss}.zip";
        private const string NoticeText = "本包未加密、由用户自行持有、请勿通过公共渠道传输。\r\n" +
            "本包生成自 NorveDex 数据导出中心（WBS-07 子轨A）。\r\n" +
            "包含插件本地数据库与界面主题设置，可能含用户本地数据，请妥善保管。\r\n" +
            "校验方式：先核对 checksum.sha256，再核对 manifest.json 内 overallSha256 与 fileHashes。";

        private const string OverallPlaceholder = "0000000000000000000000000000000000000000000000000000000000000000";

        private readonly string _dataRoot;
        private readonly string _addinVersion;

        internal DataPackExport(string dataRoot, string addinVersion)
        {
            _dataRoot = dataRoot;
            _addinVersion = addinVersion;
        }

        /// <summary>
        /// Returns the path of the written zip. databaseName narrows which .db files are included;
        /// null or blank exports all of them.
        /// </summary>
        internal string Export(string databaseName, string destDirectory, CancellationToken ct = default(CancellationToken))
        {
            if (!Directory.Exists(_dataRoot))
            {
                throw new DirectoryNotFoundException("数据根不存在，无数据可导出: " + _dataRoot);
            }

            if (string.IsNullOrWhiteSpace(destDirectory))
            {
                throw new ArgumentException("目标目录不能为空。", "destDirectory");
            }

            Directory.CreateDirectory(destDirectory);

            var whiteFiles = CollectWhitelist(databaseName);
            if (whiteFiles.Count == 0)
            {
                throw new InvalidOperationException("数据根下无命中白名单的数据文件，无可导出内容。");
            }

            ct.ThrowIfCancellationRequested();

            DataPackManifest manifest = BuildManifest(whiteFiles);

            ct.ThrowIfCancellationRequested();

            // The zip name uses local time, while the manifest records UTC.
            string zipPath = Path.Combine(
                destDirectory,
                string.Format(CultureInfo.InvariantCulture, ZipNamePattern, DateTime.Now));

            try
            {
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                using (IncrementalHash overall = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var fileHashes = new Dictionary<string, string>(StringComparer.Ordinal);

                    // Order matters here. The overall hash takes the data files in sorted order,
                    // then the notice, then the draft manifest. DataPackImport.VerifyOverall
                    // hashes the entries in list order and turns manifest.json back into its draft
                    // form through ToOverallDraft, so both sides must agree.
                    WriteDataEntries(zip, whiteFiles, fileHashes, overall, ct);
                    WriteNoticeEntry(zip, overall);

                    // The draft carries the placeholder, so the overall hash never has to cover
                    // its own value; only the placeholder text changes afterwards.
                    byte[] draftBytes = DataPackManifestJson.Build(manifest, fileHashes, OverallPlaceholder);
                    overall.AppendData(draftBytes, 0, draftBytes.Length);
                    string overallHex = DataPackPathUtil.ToHexLower(overall.GetHashAndReset());
                    byte[] manifestBytes = ReplaceOverallPlaceholder(draftBytes, overallHex);

                    WriteRawEntry(zip, "manifest.json", manifestBytes);
                    WriteChecksumEntry(zip, manifestBytes);
                }
            }
            catch (OperationCanceledException)
            {
                // This catch sits outside the using blocks, so the archive is already disposed and
                // its handle closed when the partial file is deleted. Delete errors are ignored so
                // that the cancellation still propagates.
                try
                {
                    if (File.Exists(zipPath))
                    {
                        File.Delete(zipPath);
                    }
                }
                catch
                {
                }

                throw;
            }

            return zipPath;
        }

        /// <summary>
        /// Keeps whitelisted files, but the database filter applies only to .db files, so
        /// ui-theme.json always goes along. With databaseName "notes", notes.db and ui-theme.json
        /// are kept and other.db is skipped.
        /// </summary>
        private List<string> CollectWhitelist(string databaseName)
        {
            var result = new List<string>();
            string[] files = DataPackPathUtil.GetDataFiles(_dataRoot);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];
                string fileName = Path.GetFileName(file);
                if (!DataPackPathUtil.IsWhitelistedFileName(fileName))
                {
                    continue;
                }

                bool isDb = fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
                bool nameMatches = string.IsNullOrWhiteSpace(databaseName)
                    || string.Equals(Path.GetFileNameWithoutExtension(fileName), databaseName, StringComparison.OrdinalIgnoreCase);

                if (isDb && !nameMatches)
                {
                    continue;
                }

                result.Add(file);
            }

            return result;
        }

        /// <summary>
        /// The plugin id is the database file name without its extension, and the schema version is
        /// read by opening that database. Files lists every entry under files/ in the same sorted
        /// order that the archive uses.
        /// </summary>
        private DataPackManifest BuildManifest(List<string> whiteFiles)
        {
            var manifest = new DataPackManifest
            {
                FormatVersion = 1,
                ExportedAtUtc = DateTime.UtcNow,
                AddinVersion = _addinVersion
            };

            for (int i = 0; i < whiteFiles.Count; i++)
            {
                string fileName = Path.GetFileName(whiteFiles[i]);
                string entryName = DataPackPathUtil.FilesPrefix + fileName;

                if (fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                {
                    string pluginId = Path.GetFileNameWithoutExtension(fileName);
                    int schemaVersion = DataPackPathUtil.ReadSchemaVersion(whiteFiles[i]);
                    if (!manifest.Plugins.Contains(pluginId))
                    {
                        manifest.Plugins.Add(pluginId);
                    }

                    manifest.SchemaVersions[pluginId] = schemaVersion;
                }

                manifest.Files.Add(entryName);
            }

            return manifest;
        }

        private static void WriteDataEntries(
            ZipArchive zip,
            List<string> whiteFiles,
            Dictionary<string, string> fileHashes,
            IncrementalHash overall,
            CancellationToken ct)
        {
            for (int i = 0; i < whiteFiles.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                string file = whiteFiles[i];
                string entryName = DataPackPathUtil.FilesPrefix + Path.GetFileName(file);

                byte[] fileHash;
                using (SHA256 sha = SHA256.Create())
                // FileShare.ReadWrite, as in the backup, lets a database that a plugin still holds
                // open for writing be exported.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    // Each buffer feeds both the per-file hash and the overall hash. Cancellation
                    // is checked between buffers, so a large database stops promptly.
                    while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        overall.AppendData(buffer, 0, read);
                    }

                    // The empty final block finishes the transform so that sha.Hash becomes
                    // available.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    fileHash = sha.Hash;
                }

                fileHashes[entryName] = DataPackPathUtil.ToHexLower(fileHash);

                // The file is opened a second time here to copy it into the archive; the hashes
                // above came from the first read.
                WriteRawEntry(zip, entryName, null, file);
            }
        }

        private static void WriteNoticeEntry(ZipArchive zip, IncrementalHash overall)
        {
            byte[] noticeBytes = DataPackPathUtil.Utf8NoBom(NoticeText);
            overall.AppendData(noticeBytes, 0, noticeBytes.Length);
            WriteRawEntry(zip, "NOTICE.txt", noticeBytes);
        }

        /// <summary>
        /// Writes bytes when they are given, otherwise streams sourceFile; when both are null the
        /// entry stays empty.
        /// </summary>
        private static void WriteRawEntry(ZipArchive zip, string entryName, byte[] bytes, string sourceFile = null)
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (Stream stream = entry.Open())
            {
                if (bytes != null)
                {
                    stream.Write(bytes, 0, bytes.Length);
                    return;
                }

                if (sourceFile != null)
                {
                    using (FileStream sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        sourceStream.CopyTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// The checksum is the lowercase hex hash of the final manifest bytes, written with no
        /// trailing newline.
        /// </summary>
        private static void WriteChecksumEntry(ZipArchive zip, byte[] manifestBytes)
        {
            byte[] checksumBytes;
            using (SHA256 sha = SHA256.Create())
            {
                string hex = DataPackPathUtil.ToHexLower(sha.ComputeHash(manifestBytes));
                checksumBytes = DataPackPathUtil.Utf8NoBom(hex);
            }

            WriteRawEntry(zip, "checksum.sha256", checksumBytes);
        }

        /// <summary>
        /// Replaces every occurrence of the placeholder as text, then re-encodes the result as
        /// UTF-8. Build also produced UTF-8, so bytes outside the placeholder come out unchanged.
        /// </summary>
        private static byte[] ReplaceOverallPlaceholder(byte[] draftBytes, string overallHex)
        {
            string text = Encoding.UTF8.GetString(draftBytes);
            string replaced = text.Replace(OverallPlaceholder, overallHex);
            return DataPackPathUtil.Utf8NoBom(replaced);
        }
    }
}
