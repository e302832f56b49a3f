/*
 * Restores a data pack zip into the data root after checking it end to end, and undoes its writes
 * if anything fails. VerifyManifest checks checksum.sha256 against manifest.json, the format
 * version, the overall hash, each listed file's hash, and schema compatibility with databases
 * already on disk; all of this runs before any data file is written. Only after that is a backup
 * taken and each listed file written through a temp file. On cancellation or error, Rollback
 * restores the backup and deletes files the import added. Temp files are cleaned up in every case,
 * and the returned path points to an imported database or to the data root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Serilog;
using NorveDex.Platform.Contracts.Data;

namespace NorveDex.Platform.State
{
    internal sealed class DataPackImport
    {
        private const int ManifestFormatVersion = 1;
        private const string TempSuffix = ".importtmp";

        private readonly string _dataRoot;

        internal DataPackImport(string dataRoot)
        {
            _dataRoot = dataRoot;
        }

        internal DataPackImport()
            : this(DataRoot.GetDataRootPath())
        {
        }

        /// <summary>
        /// Before any file changes, it throws ArgumentException or FileNotFoundException for a bad
        /// path, SecurityException when verification fails, and ArgumentException for an unreadable
        /// pack or a schema mismatch.
        /// </summary>
        internal string ImportInto(string zipPath, CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(zipPath))
            {
                throw new ArgumentException("数据包路径不能为空。", "zipPath");
            }

            if (!File.Exists(zipPath))
            {
                throw new FileNotFoundException("数据包文件不存在。", zipPath);
            }

            List<DataPackZip.ZipEntryRaw> entries = ReadValidatedEntries(zipPath);
            ParsedManifest manifest = VerifyManifest(entries);

            DataPackBackup backup = new DataPackBackup(_dataRoot);
            // Null when there was nothing whitelisted to back up; Rollback then deletes the
            // written files instead of restoring.
            string backupDir = backup.CreateBackup();

            // Records targets in write order, so rollback and temp cleanup only touch files this
            // import actually replaced or created.
            var written = new List<string>(4);
            try
            {
                ct.ThrowIfCancellationRequested();

                Directory.CreateDirectory(_dataRoot);
                // Runs inside the try, so an unsafe or non-whitelisted entry rejected here is
                // rolled back and surfaces wrapped in InvalidOperationException.
                List<RestoreItem> restoreItems = ResolveRestoreItems(entries, manifest);

                for (int i = 0; i < restoreItems.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(Path.GetDirectoryName(restoreItems[i].TargetPath));
                    WriteAtomic(restoreItems[i].TargetPath, restoreItems[i].Bytes);
                    written.Add(restoreItems[i].TargetPath);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation keeps its own exception type, so callers can tell it apart from a
                // failure.
                Rollback(backup, backupDir, written);
                throw;
            }
            catch (Exception ex)
            {
                Rollback(backup, backupDir, written);
                throw new InvalidOperationException("数据导入写入失败，已回滚到导入前状态：" + ex.Message, ex);
            }
            finally
            {
                // Covers the temps of targets whose write completed; a failing WriteAtomic removes
                // its own temp before rethrowing.
                CleanupTempFiles(written);
            }

            LogSchemaVersions(manifest);
            return ResolveReturnPath(manifest.Manifest);
        }

        /// <summary>
        /// SecurityException passes through unchanged so that a rejection stays distinguishable;
        /// any other read failure becomes ArgumentException.
        /// </summary>
        private List<DataPackZip.ZipEntryRaw> ReadValidatedEntries(string zipPath)
        {
            try
            {
                return DataPackZip.ReadAllCleanEntries(zipPath, _dataRoot);
            }
            catch (SecurityException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("数据包无法读取（损坏或非法）：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Trust starts from checksum.sha256, which vouches for the manifest bytes; the manifest
        /// then supplies the overall and per-file hashes checked below.
        /// </summary>
        private ParsedManifest VerifyManifest(List<DataPackZip.ZipEntryRaw> entries)
        {
            DataPackZip.ZipEntryRaw checksumEntry = FindEntry(entries, "checksum.sha256");
            if (checksumEntry == null)
            {
                throw new SecurityException("数据包缺少 checksum.sha256。");
            }

            // Trimmed, so whitespace or a newline around the hex does not fail the check.
            string expected = Encoding.UTF8.GetString(checksumEntry.Bytes).Trim();
            if (!DataPackJson.IsHex64(expected))
            {
                throw new SecurityException("数据包 checksum.sha256 非法（须 64 位 hex）。");
            }

            DataPackZip.ZipEntryRaw manifestEntry = FindEntry(entries, "manifest.json");
            if (manifestEntry == null)
            {
                throw new SecurityException("数据包缺少 manifest.json。");
            }

            string manifestActual = DataPackZip.Sha256Hex(manifestEntry.Bytes);
            if (!string.Equals(expected, manifestActual, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("数据包 checksum 校验失败：manifest.json 哈希与 checksum.sha256 不符。");
            }

            ParsedManifest manifest = DataPackManifestParse.Parse(manifestEntry.Bytes);
            if (manifest.Manifest.FormatVersion != ManifestFormatVersion)
            {
                throw new SecurityException("数据包格式版本不支持：" + manifest.Manifest.FormatVersion);
            }

            VerifyOverall(entries, manifest);
            VerifyFileHashes(entries, manifest);

            // Only plugins that already have a local database are compared, so a plugin new to
            // this host is accepted. A pack with notes at 3 against a local notes.db at 2 is
            // rejected, and a mismatch in either direction fails.
            foreach (KeyValuePair<string, int> pkg in manifest.Manifest.SchemaVersions)
            {
                string localPath = DataPackPathUtil.ResolveDataFilePath(_dataRoot, pkg.Key + ".db");
                if (!File.Exists(localPath))
                {
                    continue;
                }

                int local = DataPackPathUtil.ReadSchemaVersion(localPath);
                if (local != pkg.Value)
                {
                    throw new ArgumentException(
                        "数据包 schema 与目标主机不兼容：插件 " + pkg.Key + " 包版本 " + pkg.Value + " ≠ 目标版本 " + local + "。");
                }
            }

            return manifest;
        }

        /// <summary>
        /// Rebuilds the export-side overall hash from all entries in list order except
        /// checksum.sha256, with manifest.json reduced to its draft form.
        /// </summary>
        private static void VerifyOverall(List<DataPackZip.ZipEntryRaw> entries, ParsedManifest manifest)
        {
            using (IncrementalHash overall = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    DataPackZip.ZipEntryRaw entry = entries[i];
                    if (entry.Name == "checksum.sha256")
                    {
                        continue;
                    }

                    byte[] bytes = entry.Name == "manifest.json"
                        ? DataPackManifestParse.ToOverallDraft(entry.Bytes)
                        : entry.Bytes;

                    overall.AppendData(bytes, 0, bytes.Length);
                }

                string actual = DataPackZip.ToHexLower(overall.GetHashAndReset());
                if (!string.Equals(actual, manifest.OverallSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SecurityException("数据包整体校验失败：overallSha256 不符（包内容被篡改或损坏）。");
                }
            }
        }

        /// <summary>
        /// Every listed file must sit under files/, have a fileHashes entry, and be present in the
        /// archive with a matching hash. Archive entries not named in manifest.files are not
        /// checked here and are never restored.
        /// </summary>
        private static void VerifyFileHashes(List<DataPackZip.ZipEntryRaw> entries, ParsedManifest manifest)
        {
            for (int i = 0; i < manifest.Manifest.Files.Count; i++)
            {
                string entryName = manifest.Manifest.Files[i];
                if (!entryName.StartsWith(DataPackPathUtil.FilesPrefix, StringComparison.Ordinal))
                {
                    throw new SecurityException("数据包 manifest.files 含非法条目名：" + entryName);
                }

                string expectedHash;
                if (!manifest.FileHashes.TryGetValue(entryName, out expectedHash))
                {
                    throw new SecurityException("数据包 manifest.files 条目缺少 fileHashes：" + entryName);
                }

                DataPackZip.ZipEntryRaw entry = FindEntry(entries, entryName);
                if (entry == null)
                {
                    throw new SecurityException("数据包缺少清单声明文件：" + entryName);
                }

                string actualHash = DataPackZip.Sha256Hex(entry.Bytes);
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SecurityException("数据包文件哈希校验失败：" + entryName);
                }
            }
        }

        /// <summary>
        /// Resolves all targets before any write. FindEntry cannot return null here, because
        /// VerifyFileHashes already required every listed entry to exist.
        /// </summary>
        private List<RestoreItem> ResolveRestoreItems(List<DataPackZip.ZipEntryRaw> entries, ParsedManifest manifest)
        {
            var items = new List<RestoreItem>(manifest.Manifest.Files.Count);
            for (int i = 0; i < manifest.Manifest.Files.Count; i++)
            {
                string entryName = manifest.Manifest.Files[i];
                string fileName;
                if (!DataPackZip.TryResolveDataEntry(entryName, _dataRoot, out fileName))
                {
                    throw new SecurityException("数据包 manifest.files 含不安全条目：" + entryName);
                }

                if (!DataPackZip.IsWhitelistedFileName(fileName))
                {
                    throw new SecurityException("数据包 manifest.files 含非白名单文件：" + entryName);
                }

                DataPackZip.ZipEntryRaw entry = FindEntry(entries, entryName);
                items.Add(new RestoreItem
                {
                    TargetPath = DataPackPathUtil.ResolveDataFilePath(_dataRoot, fileName),
                    Bytes = entry.Bytes
                });
            }

            return items;
        }

        /// <summary>
        /// Refuses to overwrite a target that is a reparse point, such as a symbolic link.
        /// Otherwise it writes target plus .importtmp and swaps it in: File.Replace when the target
        /// exists, File.Move when it does not.
        /// </summary>
        private static void WriteAtomic(string targetPath, byte[] bytes)
        {
            if (File.Exists(targetPath) &&
                (File.GetAttributes(targetPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new SecurityException("目标文件为符号链接，拒绝覆盖：" + targetPath);
            }

            string tempPath = targetPath + TempSuffix;

            try
            {
                // Overwrites any stale temp file left by an interrupted run. Written inside the
                // try, so a write that fails partway (e.g. disk full) removes its temp file too.
                File.WriteAllBytes(tempPath, bytes);

                if (File.Exists(targetPath))
                {
                    // The null backup argument means the replaced file is not kept.
                    File.Replace(tempPath, targetPath, null);
                }
                else
                {
                    File.Move(tempPath, targetPath);
                }
            }
            catch
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Without a backup, every written file is deleted. With one, the backup is copied back,
        /// then each written file with no copy in the backup is deleted. For example, if the backup
        /// holds a.db and the import wrote a.db and b.db, a.db is restored and b.db removed.
        /// </summary>
        private static void Rollback(DataPackBackup backup, string backupDir, List<string> written)
        {
            if (string.IsNullOrEmpty(backupDir))
            {
                DataPackBackup.DeleteBestEffort(written);
                return;
            }

            backup.RestoreFrom(backupDir);

            for (int i = 0; i < written.Count; i++)
            {
                string name = Path.GetFileName(written[i]);
                // Backup folders are flat, so matching on the bare file name mirrors how
                // CreateBackup stored the files.
                if (!File.Exists(Path.Combine(backupDir, name)))
                {
                    try
                    {
                        if (File.Exists(written[i]))
                        {
                            File.Delete(written[i]);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void CleanupTempFiles(List<string> written)
        {
            for (int i = 0; i < written.Count; i++)
            {
                try
                {
                    string temp = written[i] + TempSuffix;
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only logs the versions; nothing is migrated here.
        /// </summary>
        private static void LogSchemaVersions(ParsedManifest manifest)
        {
            if (manifest?.Manifest?.SchemaVersions == null)
            {
                return;
            }

            foreach (KeyValuePair<string, int> kv in manifest.Manifest.SchemaVersions)
            {
                Log.Information("数据导入：插件 {PluginId} schema 版本 {Version}（迁移由宿主在下次启动执行）。", kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Returns the first .db in manifest order that resolves and exists on disk. When none
        /// does, as in a theme-only pack, it returns the data root.
        /// </summary>
        private string ResolveReturnPath(DataPackManifest manifest)
        {
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                string entryName = manifest.Files[i];
                string fileName;
                if (!entryName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!DataPackZip.TryResolveDataEntry(entryName, _dataRoot, out fileName))
                {
                    continue;
                }

                string path = DataPackPathUtil.ResolveDataFilePath(_dataRoot, fileName);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return _dataRoot;
        }

        /// <summary>
        /// Returns the first exact, case-sensitive name match, or null.
        /// </summary>
        private static DataPackZip.ZipEntryRaw FindEntry(List<DataPackZip.ZipEntryRaw> entries, string name)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Name == name)
                {
                    return entries[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The whole file contents stay in memory between verification and writing.
        /// </summary>
        private sealed class RestoreItem
        {
            internal string TargetPath;
            internal byte[] Bytes;
        }
    }
}
