/*
 * Carries inspection results for each dll and for a whole plugin. Both constructors replace null
 * strings and arrays with empty ones, so callers can read Length without null checks. The result
 * computes HasErrors once, from its items and its own error.
 */
namespace NorveDex.Platform.Contracts.Management
{
    /// <summary>
    /// 单个 dll 的审核结果。
    /// Verified 表示 dll 可追溯到已安装 PackageId/PackageVersion；Error 为拒绝原因；CommandIds 为该 dll 含的 commandId 清单；Enabled 表示当前按钮启用状态。
    /// </summary>
    public sealed class DllInspectionItem
    {
        public string FileName { get; }
        public bool Verified { get; }
        public string Error { get; }
        public string[] CommandIds { get; }
        public bool Enabled { get; set; }

        public DllInspectionItem(string fileName, bool verified, string error, string[] commandIds, bool enabled)
        {
            FileName = fileName ?? string.Empty;
            Verified = verified;
            Error = error ?? string.Empty;
            CommandIds = commandIds ?? new string[0];
            Enabled = enabled;
        }
    }

    /// <summary>插件 dll 审核结果（verifiedDlls 为受展管理面板的输入）</summary>
    public sealed class DllInspectionResult
    {
        public string PluginId { get; }
        public DllInspectionItem[] Items { get; }
        public bool HasErrors { get; } // 只要有一个 dll 未 Verified 即为 true
        public string Error { get; }   // 整体失败原因（如插件状态异常）

        public DllInspectionResult(string pluginId, DllInspectionItem[] items, string error)
        {
            PluginId = pluginId ?? string.Empty;
            Items = items ?? new DllInspectionItem[0];
            Error = error ?? string.Empty;
            // Any unverified item, or any item with an error, sets the flag and stops the scan; an
            // overall error also sets it. Example: two verified items with empty errors and a null
            // error give false, and an empty item list with a null error gives false too.
            bool hasErrors = false;
            foreach (var item in Items)
            {
                if (!item.Verified || item.Error.Length > 0) { hasErrors = true; break; }
            }
            HasErrors = hasErrors || Error.Length > 0;
        }
    }
}
