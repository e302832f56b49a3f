using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorveDex.AddIn.HostUpdate;
using NorveDex.Platform.Marketplace;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 插件定期更新检查：对比本地 plugin.manifest.json 版本与市场最新版本，在日志中记录可更新的插件。
    /// 安装由插件管理窗体完成；本类只检查，不替换文件。
    /// </summary>
    internal sealed class UpdateChecker : IDisposable
    {
        private readonly string _pluginBaseDir;
        private readonly string _updaterExePath;
        private readonly ILogger _logger;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private int _running;

        public UpdateChecker(string pluginBaseDir, string updaterExePath, ILogger logger)
        {
            _pluginBaseDir = pluginBaseDir;
            _updaterExePath = updaterExePath;
            _logger = logger ?? Log.Logger;
        }

        /// <summary>检查一次；异常只记录（由定时器回调 await，不得抛出）</summary>
        public async Task CheckForUpdatesAsync(string marketplaceUrl, CancellationToken ct)
        {
            // 上一次检查未结束时跳过本次
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token))
                {
                    var resp = await new MarketplaceManager(marketplaceUrl)
                        .GetAvailablePluginsAsync(1, 100, linked.Token).ConfigureAwait(false);
                    var latest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (resp != null && resp.Plugins != null)
                        foreach (var p in resp.Plugins)
                            if (p != null && !string.IsNullOrEmpty(p.PluginId)) latest[p.PluginId] = p.Version;

                    var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in ReadLocalVersions())
                    {
                        string remote;
                        if (latest.TryGetValue(kv.Key, out remote) && HostUpdatePaths.CompareVersion(remote, kv.Value) > 0)
                        {
                            updates[kv.Key] = remote;
                            _logger.Information("[UpdateChecker] 插件 {Id} 有新版本: {Local} → {Remote}", kv.Key, kv.Value, remote);
                        }
                    }
                    _logger.Information("[UpdateChecker] 检查完成: 可更新 {Count} 个, updater={Updater} (存在={Exists})",
                        updates.Count, _updaterExePath, File.Exists(_updaterExePath ?? string.Empty));
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Information("[UpdateChecker] 检查已取消");
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[UpdateChecker] 检查更新失败");
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>PluginId → 本地版本（读各插件目录的 plugin.manifest.json）</summary>
        private Dictionary<string, string> ReadLocalVersions()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(_pluginBaseDir) || !Directory.Exists(_pluginBaseDir)) return result;
            foreach (var dir in Directory.GetDirectories(_pluginBaseDir))
            {
                var manifest = Path.Combine(dir, "plugin.manifest.json");
                if (!File.Exists(manifest)) continue;
                var json = File.ReadAllText(manifest);
                var id = Regex.Match(json, "\"pluginId\"\\s*:\\s*\"([^\"]*)\"");
                var ver = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]*)\"");
                var pluginId = id.Success ? id.Groups[1].Value : Path.GetFileName(dir);
                if (ver.Success) result[pluginId] = ver.Groups[1].Value;
            }
            return result;
        }

        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
