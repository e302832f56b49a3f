using System;

namespace NorveDex.Platform.Licensing
{
    /// <summary>
    /// 心跳节奏 + 按等级分治的许可证状态计算，全静态纯函数便于验证。
    /// 状态：Valid（最近一次成功心跳未超 GraceDays） / Grace（从未成功心跳） / Degraded（断网超 GraceDays，或无已验签许可证）。
    /// Degraded 时仅试用（trial）等级仍允许；其它等级一律拒绝。
    /// degrade 分界 = lastSuccessUtc 上的 GraceDays 上限（now - lastSuccess &gt; GraceDays ⇒ Degraded）。
    /// </summary>
    public static class LicenseHeartbeat
    {
        /// <summary>
        /// 默认心跳间隔（小时）：4 小时。
        /// </summary>
        public const int DefaultIntervalHours = 4;

        /// <summary>
        /// 默认 degrade 分界（天）：断网超过该天数后降级。
        /// </summary>
        public const int DefaultGraceDays = 7;

        /// <summary>
        /// 判断是否应发起一次心跳：要么从未成功心跳过（<paramref name="lastSuccessUtc"/> 为 null），
        /// 要么距上一次成功心跳已达或超过 <paramref name="intervalHours"/>。
        /// </summary>
        public static bool IsHeartbeatDue(DateTime? lastSuccessUtc, DateTime nowUtc, int intervalHours = DefaultIntervalHours)
        {
            if (lastSuccessUtc == null)
            {
                return true;
            }

            // Zero or negative intervals fall back to the 4-hour default.
            int hours = intervalHours > 0 ? intervalHours : DefaultIntervalHours;
            // The boundary counts as due: last success at 08:00 and now 12:00 with 4 hours gives
            // true.
            return (nowUtc - lastSuccessUtc.Value) >= TimeSpan.FromHours(hours);
        }

        /// <summary>
        /// 距下次心跳的剩余时间：未曾成功返回 Zero（= 立即）；否则
        /// (intervalHours − 已过) 下限为 Zero。
        /// </summary>
        public static TimeSpan NextDelay(DateTime? lastSuccessUtc, DateTime nowUtc, int intervalHours = DefaultIntervalHours)
        {
            if (lastSuccessUtc == null)
            {
                return TimeSpan.Zero;
            }

            int hours = intervalHours > 0 ? intervalHours : DefaultIntervalHours;
            TimeSpan elapsed = nowUtc - lastSuccessUtc.Value;
            TimeSpan remain = TimeSpan.FromHours(hours) - elapsed;
            // Last success at 08:00 and now 09:30 gives 2.5 hours; at 13:00 it gives Zero. If the
            // clock moved back, the delay is longer than the interval.
            return remain > TimeSpan.Zero ? remain : TimeSpan.Zero;
        }

        /// <summary>
        /// 计算许可证状态：
        /// 无已验签许可证为 Degraded；从未成功心跳为 Grace；
        /// 距最近一次成功心跳未超 GraceDays（含时钟回拨）为 Valid，否则为 Degraded。
        /// </summary>
        /// <param name="lastSuccessUtc">最后一次心跳成功的 UTC 时间；未曾成功为 null。</param>
        /// <param name="nowUtc">当前 UTC 时间。</param>
        /// <param name="graceDays">断网宽限：超过该天数即 Degraded。非正值落回 <see cref="DefaultGraceDays"/>。</param>
        /// <param name="hasVerifiedLicense">是否持有已验签的许可证；false 时直接 Degraded；默认 true。</param>
        public static LicenseState Evaluate(DateTime? lastSuccessUtc, DateTime nowUtc, int graceDays = DefaultGraceDays, bool hasVerifiedLicense = true)
        {
            // The license check comes first, so having no verified license is Degraded even right
            // after a successful heartbeat.
            if (!hasVerifiedLicense)
            {
                return LicenseState.Degraded;
            }

            if (lastSuccessUtc == null)
            {
                return LicenseState.Grace;
            }

            int graceBound = graceDays > 0 ? graceDays : DefaultGraceDays;
            TimeSpan elapsed = nowUtc - lastSuccessUtc.Value;
            if (elapsed < TimeSpan.Zero)
            {
                // 系统时钟回拨：不视为断网降级。
                return LicenseState.Valid;
            }

            // The bound is inclusive: with 7 days, exactly 7 days after the last success is still
            // Valid and one tick later is Degraded.
            if (elapsed <= TimeSpan.FromDays(graceBound))
            {
                return LicenseState.Valid;
            }

            return LicenseState.Degraded;
        }

        /// <summary>
        /// Degraded 时是否仍允许该等级：仅 <c>trial</c>（试用）允许；
        /// 其它等级一律拒绝。
        /// </summary>
        public static bool IsLevelAllowedWhenDegraded(string level)
        {
            // Case-insensitive, so "Trial" is allowed; a null level is rejected.
            return string.Equals(level, "trial", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Valid/Grace 允许付费插件；Degraded 再按等级分治。</summary>
        public static bool AllowsPaidPlugins(LicenseState state)
        {
            // Degraded always gives false here; whether a trial still runs is decided by
            // IsLevelAllowedWhenDegraded.
            return state == LicenseState.Valid || state == LicenseState.Grace;
        }
    }
}
