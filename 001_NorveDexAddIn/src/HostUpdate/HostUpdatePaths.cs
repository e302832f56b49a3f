/*
 * Builds the per-user folder and file paths used by host self-upgrade, reads the host assembly's
 * own version, and works out the directory an upgrade installs into. The path properties are
 * rebuilt from the roaming application-data folder on every read. Only the version string is
 * cached. ResolveTargetDir tries two sources in turn: first the targetDir field of installed.json,
 * then a file-system probe that picks the highest-numbered install folder containing
 * office6\et.exe. The probe ranks folders with CompareVersion and its segment parser. Failures are
 * logged and reported as false or null instead of being thrown.
 */
using System;
using System.Globalization;
using System.IO;
using Serilog;
using NorveDex.Platform.PluginManagement;

namespace NorveDex.AddIn.HostUpdate
{
    /// <summary>
    /// 宿主自升级路径常量与探测工具。
    ///   %APPDATA%\NorveDex\host\
    ///     staging\                                                  — 升级包解压暂存
    ///     pending.json                                              — 升级请求
    ///     last-result.json                                          — updater 执行结果
    ///     upgrade.log                                               — 升级详细日志
    ///     host-updater.ps1                                          — updater 脚本
    ///     installed.json                                            — 安装器写入的安装信息
    /// </summary>
    internal static class HostUpdatePaths
    {
        /// <summary>updater 计划任务名。</summary>
        public const string UpdaterTaskName = "NorveDexHostUpdater";

        /// <summary>HostRoot（%APPDATA%\NorveDex\host），按 GetFolderPath(ApplicationData) 取值。</summary>
        public static string HostRoot
        {
            // Recomputed on every access, so each derived path below follows the same root; no
            // directory is created here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveDex", "host"); }
        }

        /// <summary>暂存目录：升级包解压暂存在此。</summary>
        public static string StagingRoot
        {
            get { return Path.Combine(HostRoot, "staging"); }
        }

        /// <summary>升级请求文件。</summary>
        public static string PendingFile
        {
            get { return Path.Combine(HostRoot, "pending.json"); }
        }

        /// <summary>updater 执行结果文件。</summary>
        public static string LastResultFile
        {
            get { return Path.Combine(HostRoot, "last-result.json"); }
        }

        /// <summary>升级日志文件。</summary>
        public static string UpgradeLogFile
        {
            get { return Path.Combine(HostRoot, "upgrade.log"); }
        }

        /// <summary>updater PowerShell 脚本路径。</summary>
        public static string UpdaterScriptFile
        {
            get { return Path.Combine(HostRoot, "host-updater.ps1"); }
        }

        /// <summary>安装器写入的 installed.json（包含 targetDir 字段，宿主自升级的主判定源）。</summary>
        public static string InstalledFile
        {
            get { return Path.Combine(HostRoot, "installed.json"); }
        }

        /// <summary>
        /// 确保 HostRoot/staging 目录存在；并发/权限/磁盘异常时返 false。
        /// </summary>
        public static bool EnsureHostRoot()
        {
            try
            {
                // CreateDirectory returns without error when the folder already exists, so
                // repeated calls succeed; HostRoot is created first so staging has its parent.
                Directory.CreateDirectory(HostRoot);
                Directory.CreateDirectory(StagingRoot);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[宿主自升级] 创建用户目录失败: {Dir}", HostRoot);
                return false;
            }
        }

        /// <summary>
        /// 直接读取当前宿主程序集（AddIn）的 .NET 程序集版本，返回 X.Y.Z 三段格式：
        ///   - 取 Major/Minor/Build 三段（不取 Revision）
        ///   - 任一段缺失（负值）按 0 处理
        ///   - 缓存一次（线程安全 lock）
        /// 读取失败回退 "0.0.0"。
        /// </summary>
        public static string GetHostVersion()
        {
            // Fast path without the lock once a value is cached; the second check inside the lock
            // stops two first callers from both computing it.
            if (_cachedHostVersion != null) return _cachedHostVersion;

            lock (VersionLock)
            {
                if (_cachedHostVersion != null) return _cachedHostVersion;

                // Remains the result if reading fails or the assembly has no version; that
                // fallback is cached too, so a failed read is not retried.
                string v = "0.0.0";
                try
                {
                    Version asmVer = typeof(AddIn).Assembly.GetName().Version;
                    if (asmVer != null)
                    {
                        int major = asmVer.Major < 0 ? 0 : asmVer.Major;
                        int minor = asmVer.Minor < 0 ? 0 : asmVer.Minor;
                        int build = asmVer.Build < 0 ? 0 : asmVer.Build;
                        v = major.ToString(CultureInfo.InvariantCulture)
                          + "." + minor.ToString(CultureInfo.InvariantCulture)
                          + "." + build.ToString(CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[宿主自升级] 读取宿主程序集版本失败，按 0.0.0 处理");
                }

                _cachedHostVersion = v;
                return v;
            }
        }

        /// <summary>
        /// 比较 a 与 b 的版本号：前导数字段按数值比较，忽略 -dev/-rc1 等后缀与 v 前缀，缺失段按 0。
        /// 返回 -1（a&lt;b）/ 0（相等）/ 1（a&gt;b）。
        /// </summary>
        public static int CompareVersion(string a, string b)
        {
            // Segments are compared pairwise up to the longer length, padding the shorter with
            // zeros, so "1.2" equals "1.2.0". Example: "v1.10-rc1" vs "1.9.0" parses to [1,10] and
            // [1,9,0]; the second segment 10 > 9 returns 1.
            int[] av = ParseVersionSegments(a);
            int[] bv = ParseVersionSegments(b);
            int n = Math.Max(av.Length, bv.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < av.Length ? av[i] : 0;
                int y = i < bv.Length ? bv[i] : 0;
                // Returns at the first differing segment; later segments are not examined.
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int[] ParseVersionSegments(string version)
        {
            // Null or blank input yields no segments, which then compares equal to "0" or "0.0.0".
            if (string.IsNullOrWhiteSpace(version)) return new int[0];
            // TrimStart removes every leading v or V, and everything from the first dash on is
            // cut, so "1.2.0-dev" orders exactly like "1.2.0".
            string v = version.Trim().TrimStart('v', 'V');
            int dash = v.IndexOf('-');
            if (dash >= 0) v = v.Substring(0, dash);

            string[] parts = v.Split('.');
            var seg = new System.Collections.Generic.List<int>(parts.Length);
            foreach (string p in parts)
            {
                int val;
                // A segment that is not a plain integer, such as "beta" or the empty piece in
                // "1..2", counts as 0 instead of failing the whole parse.
                if (!int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    val = 0;
                seg.Add(val);
            }
            return seg.ToArray();
        }

        /// <summary>
        /// 读 %APPDATA%\NorveDex\host\installed.json 中的 targetDir 字段（用 PluginManagement.JsonUtil 解析）。
        /// 失败返 null。调用方应对 null 走 fallback。
        /// </summary>
        public static string ReadInstalledTargetDir()
        {
            try
            {
                string path = InstalledFile;
                // A missing file returns null without logging; a present file with a blank
                // targetDir logs a warning before returning null.
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path);
                string dir = JsonUtil.ExtractString(json, "targetDir");
                if (string.IsNullOrWhiteSpace(dir))
                {
                    Log.Warning("[宿主自升级] installed.json 无 targetDir 字段: {File}", path);
                    return null;
                }
                return dir;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[宿主自升级] 读取 installed.json 失败");
                return null;
            }
        }

        /// <summary>
        /// fallback 探测：枚举 ProgramFiles(x86)\Kingsoft\WPS Office\* 与 ProgramFiles\Kingsoft\WPS Office\* 与 %LOCALAPPDATA%\Kingsoft\WPS Office\* 下含 office6\et.exe 的目录，
        /// 取版本号目录最大者，返 office6\XLSTART 路径。失败返 null。
        /// </summary>
        public static string ProbeXlStart()
        {
            try
            {
                var roots = new System.Collections.Generic.List<string>();

                // Roots are collected in this order: the x86 Program Files folder, Program Files,
                // then local application data; for each, a set environment variable wins over the
                // special-folder lookup.
                string pfX86 = GetEnvOrFolder("ProgramFiles(x86)", Environment.SpecialFolder.ProgramFilesX86);
                if (!string.IsNullOrEmpty(pfX86))
                    roots.Add(Path.Combine(pfX86, "Kingsoft", "WPS Office"));

                string pf = GetEnvOrFolder("ProgramFiles", Environment.SpecialFolder.ProgramFiles);
                if (!string.IsNullOrEmpty(pf))
                    roots.Add(Path.Combine(pf, "Kingsoft", "WPS Office"));

                string local = GetEnvOrFolder("LOCALAPPDATA", Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(local))
                    roots.Add(Path.Combine(local, "Kingsoft", "WPS Office"));

                var cand = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                foreach (string root in roots)
                {
                    // Each direct subfolder of a root qualifies only if it holds office6\et.exe;
                    // its folder name becomes the version key for ranking.
                    if (!Directory.Exists(root)) continue;
                    foreach (string vdir in Directory.GetDirectories(root))
                    {
                        string office6 = Path.Combine(vdir, "office6");
                        if (File.Exists(Path.Combine(office6, "et.exe")))
                            cand.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                                new DirectoryInfo(vdir).Name, office6));
                    }
                }

                if (cand.Count == 0)
                {
                    Log.Warning("[宿主自升级] 未找到含 et.exe 的 WPS office6 目录（候选根已全部遍历）");
                    return null;
                }

                string bestDir = cand[0].Value;
                string bestVer = cand[0].Key;
                for (int i = 1; i < cand.Count; i++)
                {
                    if (CompareVersion(cand[i].Key, bestVer) > 0)
                    {
                        bestVer = cand[i].Key;
                        bestDir = cand[i].Value;
                    }
                }

                // The XLSTART path is returned without checking that the folder exists.
                string xl = Path.Combine(bestDir, "XLSTART");
                Log.Information("[宿主自升级] 兜底探测到 WPS {Version} → {Dir}", bestVer, xl);
                return xl;
            }
            catch (Exception ex)
            {
                // Any exception, such as access denied while listing one root, abandons the whole
                // probe rather than skipping that root.
                Log.Warning(ex, "[宿主自升级] 探测 XLSTART 失败");
                return null;
            }
        }

        /// <summary>
        /// 解析 TargetDir：优先 installed.json:targetDir，回退 ProbeXlStart。
        /// 返 null 表示双路径都失败。
        /// </summary>
        public static string ResolveTargetDir()
        {
            // A blank value from installed.json counts as missing and falls through to the probe.
            string fromInstalled = ReadInstalledTargetDir();
            if (!string.IsNullOrWhiteSpace(fromInstalled)) return fromInstalled;
            return ProbeXlStart();
        }

        private static string GetEnvOrFolder(string envName, Environment.SpecialFolder fallback)
        {
            try
            {
                string env = Environment.GetEnvironmentVariable(envName);
                // A blank variable falls back to the special folder; GetFolderPath returns an
                // empty string when the folder does not exist, which callers filter with
                // IsNullOrEmpty.
                if (!string.IsNullOrWhiteSpace(env)) return env;
                return Environment.GetFolderPath(fallback);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[宿主自升级] 读取环境变量 {Name} 失败", envName);
                return null;
            }
        }

        // ---------- 缓存字段 ----------
        private static readonly object VersionLock = new object();
        /// <summary>
        /// Null until the first GetHostVersion call completes; written only while VersionLock is
        /// held.
        /// </summary>
        private static string _cachedHostVersion;
    }
}
