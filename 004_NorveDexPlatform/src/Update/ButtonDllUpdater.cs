using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Serilog;
using NorveDex.Platform.PluginManagement;
using NorveDex.Platform.Security;

namespace NorveDex.Platform.Update
{
    /// <summary>
    /// 按钮级 DLL 更新（客户端侧）：
    /// ① <see cref="CheckAll"/> — 启动时一次清单请求（/api/v1/update/dll/versions），
    ///    拉取与本地不同的微包 → 真源比对 + 验签 → OLD_File 备份 → 落位；
    /// ② <see cref="ApplyPending"/> — 处理 **pending 缓冲**
    ///    （DLL 已加载无法当次替换的场景），
    ///    bin/ 与 plugin.auth.*.dll 逐文件替换。
    /// 设计：无网络时 no-op；任一步失败保留旧版（旧件移入 OLD_File）；不阻塞启动。
    /// </summary>
    public static class ButtonDllUpdater
    {
        /// <summary>
        /// Applies to connecting and getting the response headers, in milliseconds.
        /// </summary>
        private const int HttpTimeoutMs = 15000;
        /// <summary>
        /// Applies separately to each read of the response body stream, so a slow but steady
        /// download is bounded per read rather than as a whole.
        /// </summary>
        private const int HttpReadWriteTimeoutMs = 60000;

        /// <summary>
        /// 启动时一次性拉取所有插件的 DLL 清单：若服务端指向的 DLL 与容器内不同则
        /// 拉取微包 → 走 <see cref="PluginAuthenticator"/> 验签 → 落位；DLL 已加载则写入 **pending 缓冲**（下次启动 ApplyPending 处理）。
        /// 任一步失败保留旧版（仅记审计）；返回当次已落位的 DLL 数。
        /// </summary>
        public static int CheckAll(string serverUrl, string pluginBaseDir, ILogger logger)
        {
            // A null logger falls back to the global Serilog logger, so callers may pass null;
            // ApplyPendingAll and ApplyPending do the same.
            if (logger == null) logger = Serilog.Log.Logger;
            // A missing URL or plugin folder returns 0 without logging, so a start with no server
            // configured stays quiet.
            if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(pluginBaseDir)
                || !Directory.Exists(pluginBaseDir)) return 0;
            // Only https, or plain http to a loopback host, is accepted; see IsAllowedUrl.
            if (!IsAllowedUrl(serverUrl))
            {
                logger.Error("[ButtonDllUpdater] 服务端 URL 不合规，拒绝检查: {Url}", serverUrl);
                return 0;
            }

            string baseTrim = serverUrl.TrimEnd('/');
            string listUrl = baseTrim + "/api/v1/update/dll/versions";
            string json;
            // GetResponse throws for non-success HTTP statuses, so a missing manifest, a network
            // error and a server error all end here and return 0.
            try { json = HttpGetString(listUrl); }
            catch (Exception ex)
            {
                logger.Warning(ex, "[ButtonDllUpdater] 拉取 dll/versions 失败（可能无清单）: {Url}", serverUrl);
                return 0;
            }

            int applied = 0;
            // Each top-level object must carry pluginId and a dlls array; an entry whose plugin
            // folder does not exist locally is skipped, so the manifest never creates a plugin.
            foreach (string pluginObj in JsonUtil.SplitTopLevelObjectsAuto(json))
            {
                string pluginId = JsonUtil.ExtractString(pluginObj, "pluginId") ?? string.Empty;
                if (pluginId.Length == 0) continue;
                string pluginRoot = Path.Combine(pluginBaseDir, pluginId);
                if (!Directory.Exists(pluginRoot)) continue;
                var dllItems = JsonUtil.ExtractObjectArrayRaw(pluginObj, "dlls");
                if (dllItems == null) continue;
                foreach (string dllObj in dllItems)
                {
                    // CheckOne returns 1 only for a DLL replaced in bin during this run; staged
                    // pending copies count as 0.
                    applied += CheckOne(baseTrim, pluginId, pluginRoot, dllObj, logger);
                }
            }
            return applied;
        }

        /// <summary>
        /// 启动时应用各插件的 pending 缓冲（DLL 已加载无法当次替换 → 下一启动应用）。
        /// 连同 plugin.auth.&lt;dll&gt; 一并处理；失败保留待下一启动再试。
        /// </summary>
        public static int ApplyPendingAll(string pluginBaseDir, ILogger logger)
        {
            if (logger == null) logger = Serilog.Log.Logger;
            if (string.IsNullOrWhiteSpace(pluginBaseDir) || !Directory.Exists(pluginBaseDir)) return 0;
            int applied = 0;
            // Each immediate subfolder is treated as a plugin root, and an exception from one is
            // logged without stopping the others.
            foreach (string root in Directory.GetDirectories(pluginBaseDir))
            {
                try { applied += ApplyPending(root, logger); }
                catch (Exception ex)
                {
                    logger.Warning(ex, "[ButtonDllUpdater] ApplyPending 单插件失败（跳过）: {Root}", root);
                }
            }
            return applied;
        }

        /// <summary>
        /// Installs staged copies from pending: the current bin DLL and root auth file go to
        /// OLD_File/dll-update-&lt;stamp&gt;, the staged files are copied in, and then they are
        /// moved to OLD_File/dll-pending-done-&lt;stamp&gt; so they are not applied again. An
        /// IOException leaves that file in pending for the next start, while any other exception
        /// leaves this method and is caught by ApplyPendingAll.
        /// </summary>
        public static int ApplyPending(string pluginRoot, ILogger logger)
        {
            if (logger == null) logger = Serilog.Log.Logger;
            if (string.IsNullOrEmpty(pluginRoot) || !Directory.Exists(pluginRoot)) return 0;
            string pendingDir = Path.Combine(pluginRoot, "pending");
            if (!Directory.Exists(pendingDir)) return 0;

            string[] dlls = Directory.GetFiles(pendingDir, "*.dll");
            var list = new List<string>();
            foreach (string src in dlls)
            {
                string name = Path.GetFileName(src);
                // plugin.auth.* files also match *.dll, so they are filtered out here and handled
                // as companions of their DLL instead of as DLLs of their own.
                if (!name.StartsWith("plugin.auth.", StringComparison.OrdinalIgnoreCase)) list.Add(src);
            }
            // Returning before any folders are made keeps an empty pending folder from producing
            // empty OLD_File folders.
            if (list.Count == 0) return 0;

            // The stamp has one-second resolution; MakeUniqueDir adds -1, -2 and so on when two
            // runs share it.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string oldFileRoot = Path.Combine(pluginRoot, "OLD_File");
            Directory.CreateDirectory(oldFileRoot);
            string backupDir = MakeUniqueDir(oldFileRoot, "dll-update-", stamp);
            string donePendingDir = MakeUniqueDir(oldFileRoot, "dll-pending-done-", stamp);
            string binDir = Path.Combine(pluginRoot, "bin");
            Directory.CreateDirectory(binDir);

            int applied = 0;
            foreach (string pendingDll in list)
            {
                string file = Path.GetFileName(pendingDll);
                // The staged auth file is named after its DLL and is installed in the plugin root,
                // not in bin.
                string pendingAuth = Path.Combine(pendingDir, "plugin.auth." + file);
                string dstBin = Path.Combine(binDir, file);
                string dstAuth = Path.Combine(pluginRoot, "plugin.auth." + file);
                try
                {
                    // The current files are moved into the backup folder rather than copied, so
                    // the previous version stays retrievable from OLD_File.
                    if (File.Exists(dstBin)) File.Move(dstBin, Path.Combine(backupDir, file));
                    if (File.Exists(dstAuth)) File.Move(dstAuth, Path.Combine(backupDir, "plugin.auth." + file));
                    File.Copy(pendingDll, dstBin, true);
                    if (File.Exists(pendingAuth)) File.Copy(pendingAuth, dstAuth, true);
                    // The staged copy leaves pending only after it was copied into bin, so a
                    // failure before this line leaves it staged for another try.
                    File.Move(pendingDll, Path.Combine(donePendingDir, file));
                    if (File.Exists(pendingAuth)) File.Move(pendingAuth, Path.Combine(donePendingDir, "plugin.auth." + file));
                    applied++;
                    WriteAudit(pluginRoot, "pending-applied", file, "ok", logger);
                    logger.Information("[ButtonDllUpdater] pending 更新已落位: {Root}\\bin\\{File}", pluginRoot, file);
                }
                catch (IOException ioex)
                {
                    logger.Warning(ioex, "[ButtonDllUpdater] pending 应用失败（保持 pending，下次启动再试）: {File}", file);
                    WriteAudit(pluginRoot, "pending-applied", file, "io-locked: " + ioex.Message, logger);
                }
            }
            return applied;
        }

        /// <summary>微包校验通过 → 替换。bin/ 当前被进程锁定则写 pending 留待下一启动。</summary>
        private static int CheckOne(string baseUrl, string pluginId, string pluginRoot,
                                    string dllObj, ILogger logger)
        {
            // An entry is ignored unless it has a file name and hash, ends in .dll and contains no
            // invalid file-name characters (path separators among them), which keeps the path
            // inside bin.
            string file = JsonUtil.ExtractString(dllObj, "file") ?? string.Empty;
            string sha = JsonUtil.ExtractString(dllObj, "sha256") ?? string.Empty;
            if (file.Length == 0 || sha.Length == 0 || !file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return 0;
            }
            string local = Path.Combine(Path.Combine(pluginRoot, "bin"), file);
            // Only DLLs already present in bin are updated; the manifest never adds a new DLL.
            if (!File.Exists(local)) return 0;
            string curSha = UpdatePackageVerifier.ComputeSha256(local);
            string pendingDll = Path.Combine(Path.Combine(pluginRoot, "pending"), file);
            if (string.Equals(curSha, sha, StringComparison.OrdinalIgnoreCase))
            {
                // bin already holds the listed version, so a copy still waiting in pending (e.g.
                // after a rollback) is dropped and not installed at the next start.
                if (File.Exists(pendingDll))
                {
                    File.Delete(pendingDll);
                    // File.Delete does not throw for a missing file, so a DLL staged without an
                    // auth companion is handled too.
                    File.Delete(Path.Combine(Path.Combine(pluginRoot, "pending"), "plugin.auth." + file));
                }
                return 0;
            }

            // 若 pending 已指向该版本则不重复下载
            // A pending copy that already matches the manifest hash means the download is done and
            // waits for the next start. A pending copy with any other hash is overwritten.
            if (File.Exists(pendingDll))
            {
                string pendingSha = UpdatePackageVerifier.ComputeSha256(pendingDll);
                if (string.Equals(pendingSha, sha, StringComparison.OrdinalIgnoreCase)) return 0;
            }

            // Both path segments are escaped; for example, plugin "a b" and file "X.dll" give
            // .../download/a%20b/X.dll.zip.
            string dlUrl = baseUrl + "/api/v1/update/dll/download/"
                           + Uri.EscapeDataString(pluginId) + "/" + Uri.EscapeDataString(file + ".zip");
            byte[] zipBytes;
            string xSha;
            // xSha receives the X-Sha256 response header, or null when the server does not send
            // it.
            try { zipBytes = HttpGetBytes(dlUrl, out xSha); }
            catch (Exception ex)
            {
                logger.Warning(ex, "[ButtonDllUpdater] 微包下载失败: {Url}", dlUrl);
                WriteAudit(pluginRoot, "download", file, "failed: " + ex.Message, logger);
                return 0;
            }
            return VerifyAndApply(pluginRoot, file, sha, zipBytes, xSha, logger);
        }

        private static int VerifyAndApply(string pluginRoot, string file, string sha,
                                          byte[] zipBytes, string headerSha, ILogger logger)
        {
            // A GUID in "N" format gives each call its own temp folder, and the finally block
            // removes it whatever the outcome.
            string tempDir = Path.Combine(Path.GetTempPath(),
                                          "NorveDexDllUpdate_" + Guid.NewGuid().ToString("N"));
            try
            {
                // The header check is optional: with no X-Sha256 header it is skipped, while the
                // manifest check on the extracted DLL below always runs.
                string dlHash = Sha256Hex(zipBytes);
                if (!string.IsNullOrEmpty(headerSha)
                    && !string.Equals(headerSha, dlHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SecurityException("微包 X-Sha256 校验失败: " + file);
                }
                string tempZip = Path.Combine(tempDir, file + ".zip");
                Directory.CreateDirectory(tempDir);
                File.WriteAllBytes(tempZip, zipBytes);

                UpdatePackageVerifier.ExtractPackageSafe(tempZip, tempDir);

                string tempDll = Path.Combine(tempDir, "bin", file);
                if (!File.Exists(tempDll))
                    throw new SecurityException("微包内缺 bin\\" + file + " 条目: " + file);
                // The extracted DLL, not the zip, is compared with the manifest hash, the same
                // value CheckOne compares with bin, so once installed a later CheckAll finds them
                // equal and stops.
                string extractHash = UpdatePackageVerifier.ComputeSha256(tempDll);
                if (!string.Equals(extractHash, sha, StringComparison.OrdinalIgnoreCase))
                    throw new SecurityException("微包 DLL sha256 与清单不符（真源比对）: " + file);

                // 验签
                DllVerifyResult[] res = PluginAuthenticator.VerifyAll(new[] { tempDll }, tempDir, null);
                // An empty result or an unverified first entry counts as a failed signature check.
                if (res.Length == 0 || !res[0].Verified)
                    throw new SecurityException("微包 DLL 验签失败: " + file);

                return ApplyVerified(pluginRoot, file, tempDir, logger);
            }
            catch (SecurityException sex)
            {
                logger.Error("[ButtonDllUpdater] 微包校验失败，拒绝更新（保留旧版）: {File}, {Msg}", file, sex.Message);
                WriteAudit(pluginRoot, "verify", file, "rejected: " + sex.Message, logger);
                return 0;
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "[ButtonDllUpdater] 微包处理异常（保留旧版）: {File}", file);
                WriteAudit(pluginRoot, "verify", file, "error: " + ex.Message, logger);
                return 0;
            }
            finally
            {
                // A cleanup failure is only logged and does not change the result already chosen.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
                catch (Exception ex) { logger.Warning(ex, "[ButtonDllUpdater] 清理临时目录失败: {Dir}", tempDir); }
            }
        }

        /// <summary>
        /// 验签通过后的落位：OLD_File 备份 → 覆盖 bin DLL + plugin.auth.* 副本。
        /// 文件被进程锁定（当前启动已加载）则写到 pending 缓冲留待下一启动。
        /// </summary>
        private static int ApplyVerified(string pluginRoot, string file, string tempDir, ILogger logger)
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string tempDll = Path.Combine(tempDir, "bin", file);
            string tempAuth = Path.Combine(tempDir, "plugin.auth." + file);
            string dstDir = Path.Combine(pluginRoot, "bin");
            string dstDll = Path.Combine(dstDir, file);
            string dstAuth = Path.Combine(pluginRoot, "plugin.auth." + file);

            // 锁定探测（只探 bin DLL）
            bool locked = false;
            try
            {
                // Any failure to open the DLL for write counts as locked, including a file that
                // has vanished since CheckOne looked, which sends the update to pending.
                using (File.Open(dstDll, FileMode.Open, FileAccess.Write, FileShare.Read)) { }
            }
            catch (Exception) { locked = true; }

            if (locked)
            {
                string pendingDir = Path.Combine(pluginRoot, "pending");
                Directory.CreateDirectory(pendingDir);
                // An older staged copy is overwritten; CheckOne already returned early when
                // pending held this exact hash.
                File.Copy(tempDll, Path.Combine(pendingDir, file), true);
                if (File.Exists(tempAuth)) File.Copy(tempAuth, Path.Combine(pendingDir, "plugin.auth." + file), true);
                WriteAudit(pluginRoot, "pending", file, "dll loaded, pending written", logger);
                logger.Information("[ButtonDllUpdater] DLL 已加载，更新写 pending（宿主重启早期落位）: {File}", file);
                return 0; // 当次不重载，下一启动 ApplyPending 落位
            }

            // 上已验签可落位
            string backupRoot = Path.Combine(pluginRoot, "OLD_File");
            Directory.CreateDirectory(backupRoot);
            // Each installed DLL gets its own backup folder, made unique by MakeUniqueDir.
            string backupDir = MakeUniqueDir(backupRoot, "dll-update-", stamp);
            // The previous DLL and auth file go to OLD_File before the copy. If a move or copy
            // fails, they are moved back into place, so bin keeps a DLL and the next check retries.
            string oldDll = Path.Combine(backupDir, file);
            string oldAuth = Path.Combine(backupDir, "plugin.auth." + file);
            try
            {
                if (File.Exists(dstDll)) File.Move(dstDll, oldDll);
                if (File.Exists(dstAuth)) File.Move(dstAuth, oldAuth);
                File.Copy(tempDll, dstDll, true);
                if (File.Exists(tempAuth)) File.Copy(tempAuth, dstAuth, true);
            }
            catch
            {
                // The rollback deletes any partial copy at the target before moving the old file
                // back, and the rethrow reaches VerifyAndApply, which audits it as an error.
                if (File.Exists(oldDll)) { File.Delete(dstDll); File.Move(oldDll, dstDll); }
                if (File.Exists(oldAuth)) { File.Delete(dstAuth); File.Move(oldAuth, dstAuth); }
                throw;
            }
            WriteAudit(pluginRoot, "applied", file, "ok", logger);
            logger.Information("[ButtonDllUpdater] 按钮 DLL 已更新落位: {File}（旧件移 OLD_File\\dll-update-{Stamp}）",
                               file, stamp);
            return 1;
        }

        /// <summary>
        /// Tries prefix+stamp, then prefix+stamp-1, prefix+stamp-2 and so on, and creates the first
        /// name that does not exist.
        /// </summary>
        private static string MakeUniqueDir(string parent, string prefix, string stamp)
        {
            string name = prefix + stamp;
            string dir = Path.Combine(parent, name);
            int i = 1;
            while (Directory.Exists(dir)) { dir = Path.Combine(parent, name + "-" + i); i++; }
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static bool IsAllowedUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            string scheme = (uri.Scheme ?? string.Empty).ToLowerInvariant();
            if (scheme == "https") return true;
            if (scheme == "http")
            {
                string host = (uri.Host ?? string.Empty).ToLowerInvariant();
                return host == "localhost" || host == "127.0.0.1" || host == "::1" || host == "[::1]";
            }
            return false;
        }

        /// <summary>
        /// The body is decoded as UTF-8, and the X-Sha256 header is ignored for manifest requests.
        /// </summary>
        private static string HttpGetString(string url)
        {
            string sha;
            byte[] bytes = HttpGetBytes(url, out sha);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// The whole body is buffered in memory before returning, and the header is read from the
        /// same response that supplied the body.
        /// </summary>
        private static byte[] HttpGetBytes(string url, out string xSha256)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = HttpTimeoutMs;
            req.ReadWriteTimeout = HttpReadWriteTimeoutMs;
            req.UserAgent = "NorveDex.ButtonDllUpdater/1.0";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                rs.CopyTo(ms);
                xSha256 = resp.Headers["X-Sha256"];
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Gives 64 lowercase hex characters; the comparisons elsewhere ignore case, so uppercase
        /// hashes from the server still match.
        /// </summary>
        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(data));
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Appends one JSON object per line, so the file is a sequence of lines rather than a
        /// single JSON document; the time is local with no zone. Any failure is only logged, so
        /// auditing never stops an update.
        /// </summary>
        private static void WriteAudit(string pluginRoot, string action, string dll, string result, ILogger logger)
        {
            try
            {
                string auditDir = Path.Combine(Path.Combine(pluginRoot, "config"), "audit");
                Directory.CreateDirectory(auditDir);
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string line = "{\"time\":\"" + time
                            + "\",\"operator\":\"ButtonDllUpdater\""
                            + ",\"action\":\"" + JsonUtil.EscapeJsonString(action)
                            + "\",\"dll\":\"" + JsonUtil.EscapeJsonString(dll)
                            + "\",\"result\":\"" + JsonUtil.EscapeJsonString(result) + "\"}";
                File.AppendAllText(Path.Combine(auditDir, "dll-updates.json"), line + "\n", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "[ButtonDllUpdater] 写审计失败: {Dll}", dll);
            }
        }
    }
}
