/*
 * Downloads each data file listed in DataNames from the server's function-data endpoint and stores
 * it as a .tsv file under the user's roaming application-data folder. It returns how many files
 * were actually rewritten. Each file is downloaded, compared ordinally with the cached copy, and
 * written to a temp file that is then moved into place. When at least one file changed, a
 * cache-reset method is found by reflection across loaded assemblies and invoked, so readers
 * reload the data. Errors go to the optional logger and never reach the caller.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace NorveDex.Platform.Marketplace
{
    /// <summary>
    /// 共享函数附属数据文件（如节假日表）的远端同步。
    ///
    /// 本类只负责把服务端维护的数据文件拉到本地数据目录：
    ///   %AppData%\NorveDex\data\<功能>.tsv（纯文本数据文件，供 SzHolidayData 使用）
    ///
    /// 同步是**尽力而为**的：任一单个文件下载失败只影响该文件（保留本地缓存），
    /// 绝不因某个文件失败而中断整体流程。
    /// </summary>
    public static class FunctionDataSync
    {
        /// <summary>目标目录：%AppData% 下的 data 文件夹。</summary>
        public static string DataDir
        {
            get
            {
                // Computed on every access and never cached, so the path follows the current
                // user's profile.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NorveDex", "data");
            }
        }

        /// <summary>要同步的数据文件名（不含扩展名）。</summary>
        private static readonly string[] DataNames = new string[] { "holiday" };

        /// <summary>
        /// 拉取所有共享函数附属数据文件到本地数据目录。尽力而为，不抛异常。
        /// 返回实际更新（重写）的文件数量。
        /// </summary>
        public static async Task<int> SyncAsync(string serverUrl, ILogger logger = null, CancellationToken ct = default(CancellationToken))
        {
            // A blank server URL means sync is off: it returns 0 without creating the folder.
            if (string.IsNullOrWhiteSpace(serverUrl)) return 0;

            int changed = 0;
            try
            {
                Directory.CreateDirectory(DataDir);
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Warning(ex, "[FunctionDataSync] 创建数据目录失败: {Dir}", DataDir);
                // Without the directory no file could be written, so the whole sync gives up with
                // 0.
                return 0;
            }

            // A fresh client is created per sync. The token registration makes cancellation abort
            // the in-flight request, and both the client and the registration are disposed when
            // the loop ends.
            using (var http = new HttpClient())
            using (ct.Register(http.CancelPendingRequests))
            {
                http.Timeout = TimeSpan.FromSeconds(30);

                // Trailing slashes are stripped so a base ending in '/' still yields a single
                // slash before /api/v1.
                string baseUrl = serverUrl.TrimEnd('/');
                foreach (string name in DataNames)
                {
                    // Cancelling ct aborts the request in flight and stops before the next file.
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        string url = baseUrl + "/api/v1/marketplace/function-data/" + name;
                        // A non-success status throws here and is handled by the per-file catch,
                        // leaving the existing cached file untouched.
                        string content = await http.GetStringAsync(url).ConfigureAwait(false);
                        // An empty body is treated as no data: the cached file is kept and not
                        // counted.
                        if (string.IsNullOrEmpty(content)) continue;

                        string dest = Path.Combine(DataDir, name + ".tsv");

                        // 内容相同则跳过重写（避免无谓的磁盘抖动与变更计数）
                        if (IsSameContent(dest, content)) continue;

                        // 先写临时文件再替换，避免共享函数读到半截数据
                        string tmp = dest + ".tmp";
                        // Written as UTF-8 without a byte-order mark.
                        File.WriteAllText(tmp, content, new UTF8Encoding(false));
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(tmp, dest);

                        changed++;
                        if (logger != null)
                            logger.Information("[FunctionDataSync] 已更新 {File}（{Bytes} 字节）", name + ".tsv", content.Length);
                    }
                    catch (Exception ex)
                    {
                        // 单文件失败不影响其他文件 / 整体流程；保留本地缓存即可
                        if (logger != null)
                            logger.Warning(ex, "[FunctionDataSync] 同步 {Name} 失败（沿用本地缓存）", name);
                    }
                }
            }

            // 数据有变更 → 让共享函数重读
            if (changed > 0)
            {
                try
                {
                    InvalidateHolidayDataCache();
                    if (logger != null) logger.Information("[FunctionDataSync] 已刷新 SzHolidayData 内存缓存");
                }
                catch (Exception ex)
                {
                    if (logger != null) logger.Warning(ex, "[FunctionDataSync] 刷新 SzHolidayData 内存缓存失败");
                }
            }

            return changed;
        }

        /// <summary>
        /// 通过反射调用已加载程序集中的
        /// SzHolidayData.Invalidate（非公开静态方法）。
        /// 未找到则静默跳过。
        /// </summary>
        private static void InvalidateHolidayDataCache()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Passing false for throwOnError makes assemblies that lack the type return null
                // instead of throwing.
                Type t = asm.GetType("NorveDex.PublicFunc.Udf.SzHolidayData", false);
                if (t == null) continue;
                var mi = t.GetMethod("Invalidate",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic);
                // Stops at the first match; an exception from the invoked method propagates to the
                // catch in SyncAsync, which logs it.
                if (mi != null) { mi.Invoke(null, null); return; }
            }
        }

        private static bool IsSameContent(string path, string text)
        {
            try
            {
                if (!File.Exists(path)) return false;
                // Exact ordinal text comparison; any read failure reports the content as
                // different, which forces a rewrite.
                return string.Equals(File.ReadAllText(path), text, StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
