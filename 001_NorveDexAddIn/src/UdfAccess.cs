using System;
using System.Collections.Generic;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 插件 UDF 授权快照（PluginId → 许可证是否有效）。
    /// 发布到宿主 AppDomain 数据槽 "NorveDex.UdfAccess"，插件函数无需引用本程序集即可读取。
    /// </summary>
    internal static class UdfAccess
    {
        public const string DataKey = "NorveDex.UdfAccess";

        /// <summary>整体替换快照（写入副本，调用方后续修改不影响已发布状态）</summary>
        public static void WriteState(IDictionary<string, bool> state)
        {
            var copy = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (state != null)
                foreach (var kv in state) copy[kv.Key] = kv.Value;
            AppDomain.CurrentDomain.SetData(DataKey, copy);
        }
    }
}
