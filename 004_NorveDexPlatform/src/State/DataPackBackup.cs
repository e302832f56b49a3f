/*
 * Snapshots the whitelisted plugin databases and the theme file into a timestamped folder under
 * the data root, and copies such a folder back on request. CreateBackup stores every file under
 * its bare name in one flat folder. RestoreFrom uses DataPackPathUtil.ResolveDataFilePath to map
 * each name back to its nested location, so both sides depend on the same naming scheme.
 * DataPackImport calls CreateBackup before writing, and calls RestoreFrom or DeleteBestEffort when
 * it rolls back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorveDex.Platform.State
{
    /// <summary>
    /// Copies the whitelisted data files (DataPackPathUtil.GetDataFiles) into
    /// backup/&lt;timestamp&gt; under the data root. Earlier backups never end up in later backups
    /// or exports.
    /// </summary>
    internal sealed class DataPackBackup
    {
        private const string BackupFolderName = "backup";
        private const string BackupDirPattern = "yyyyMMdd-HHmmss";

        private readonly string _dataRoot;
        private readonly string _backupRoot;

        internal DataPackBackup(string dataRoot)
        {
            _dataRoot = dataRoot;
            _backupRoot = Path.Combine(dataRoot, BackupFolderName);
        }

        /// <summary>
        /// Returns the new backup folder, or null when the data root is missing or holds no
        /// whitelisted file. The importer treats null as nothing to restore.
        /// </summary>
        internal string CreateBackup()
        {
            if (string.IsNullOrEmpty(_dataRoot) || !Directory.Exists(_dataRoot))
            {
                return null;
            }

            string[] files = DataPackPathUtil.GetDataFiles(_dataRoot);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            var whiteFiles = new List<string>();
            for (int i = 0; i < files.Length; i++)
            {
                if (DataPackZip.IsWhitelistedFileName(Path.GetFileName(files[i])))
                {
                    whiteFiles.Add(files[i]);
                }
            }

            if (whiteFiles.Count == 0)
            {
                return null;
            }

            // The folder name is local time to the second, so a backup taken at 14:05:09 gets a
            // folder ending in -140509. Two backups in the same second share a folder, and the
            // later copies overwrite the earlier files.
            string backupDir = Path.Combine(
                _backupRoot,
                DateTime.Now.ToString(BackupDirPattern, CultureInfo.InvariantCulture));
            Directory.CreateDirectory(backupDir);

            for (int i = 0; i < whiteFiles.Count; i++)
            {
                // Only the file name is kept, so backup/<stamp>/notes.db stands for
                // dataRoot/notes/notes.db.
                string dest = Path.Combine(backupDir, Path.GetFileName(whiteFiles[i]));
                CopySharedRead(whiteFiles[i], dest);
            }

            try { ApplyRestrictedAcl(backupDir); }
            catch (PlatformNotSupportedException) { } // Mono has no ACLs; the backup itself stays.
            return backupDir;
        }

        /// <summary>
        /// Copies every top-level file of the backup folder over its live location and creates
        /// directories as needed. It overwrites but never deletes, so files added after the backup
        /// survive. A missing or empty folder throws before anything is touched.
        /// </summary>
        internal void RestoreFrom(string backupDir)
        {
            if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
            {
                throw new InvalidOperationException("回滚失败：备份目录不存在。");
            }

            string[] backupFiles = Directory.GetFiles(backupDir, "*", SearchOption.TopDirectoryOnly);
            if (backupFiles.Length == 0)
            {
                throw new InvalidOperationException("回滚失败：备份目录为空。");
            }

            Directory.CreateDirectory(_dataRoot);
            for (int i = 0; i < backupFiles.Length; i++)
            {
                string dest = DataPackPathUtil.ResolveDataFilePath(_dataRoot, Path.GetFileName(backupFiles[i]));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(backupFiles[i], dest, true);
            }
        }

        /// <summary>
        /// Deletes each listed file. Null input, missing files and any per-file error are skipped,
        /// so one failure does not stop the rest.
        /// </summary>
        internal static void DeleteBestEffort(IEnumerable<string> paths)
        {
            if (paths == null)
            {
                return;
            }

            foreach (string path in paths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                }
            }
        }

        internal static void ApplyRestrictedAcl(string dir)
        {
            string currentUser = WindowsIdentity.GetCurrent().Name;
            if (string.IsNullOrEmpty(currentUser))
            {
                currentUser = Environment.UserDomainName + "\\" + Environment.UserName;
            }

            DirectorySecurity security = Directory.GetAccessControl(dir);
            // true, false blocks inheritance and drops the inherited entries instead of copying
            // them as explicit ones.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(
                currentUser,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            Directory.SetAccessControl(dir, security);
        }

        /// <summary>
        /// The source is opened with FileShare.ReadWrite, so a database another process holds open
        /// for writing can still be read. The destination is truncated if it exists and locked
        /// during the copy.
        /// </summary>
        private static void CopySharedRead(string source, string dest)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
            }
        }
    }
}
