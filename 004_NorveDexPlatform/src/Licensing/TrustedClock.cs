/*
 * Keeps one tick offset between server time and the local clock, so UtcNow returns server-aligned
 * UTC. SyncServerTime rewrites that offset, and every UtcNow read applies the latest value. The
 * offset is a long read and written through Interlocked, so a reader on any thread always sees a
 * whole value.
 */
using System;
using System.Globalization;
using System.Threading;

namespace NorveDex.Platform.Licensing
{
    /// <summary>
    /// 以服务端时间校准的 UTC 时钟：心跳成功时记下 serverTime 与本机时钟的差，之后 UtcNow = 本机 UTC + 差值。
    /// 未校准前等同 DateTime.UtcNow。
    /// </summary>
    public static class TrustedClock
    {
        private static long _offsetTicks;

        public static DateTime UtcNow => DateTime.UtcNow.AddTicks(Interlocked.Read(ref _offsetTicks));

        /// <summary>用心跳返回的 serverTime（ISO-8601）校准；空或无法解析返回 false，保持原差值。</summary>
        public static bool SyncServerTime(string serverTime)
        {
            if (string.IsNullOrWhiteSpace(serverTime)) return false;
            DateTime server;
            // AssumeUniversal treats a time without a zone as UTC, and AdjustToUniversal converts
            // a time with an offset into UTC. For example, a server five minutes ahead stores +5
            // minutes of ticks.
            if (!DateTime.TryParse(serverTime.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out server))
                return false;
            Interlocked.Exchange(ref _offsetTicks, (server - DateTime.UtcNow).Ticks);
            return true;
        }
    }
}
