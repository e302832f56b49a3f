/*
 * Supplies UTC time from an optional injected delegate, else DateTime.UtcNow; LocalNow converts
 * that same value to local time.
 */
using System;

namespace NorveDex.Platform.Contracts
{
    /// <summary>平台受管项目的可替换时间源（仅供测试注入；生产始终读取 UTC）。</summary>
    public static class ContractsClock
    {
        /// <summary>可选时间源；为 null 时返回 DateTime.UtcNow。</summary>
        public static Func<DateTime> UtcNowProvider { get; set; }
        public static DateTime UtcNow => UtcNowProvider?.Invoke() ?? DateTime.UtcNow;
        public static DateTime LocalNow => UtcNow.ToLocalTime();
    }
}
