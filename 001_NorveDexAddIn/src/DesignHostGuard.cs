/*
 * Reports whether the process looks like a design tool rather than a real host, so callers can
 * skip add-in startup.
 */
using System;
using System.ComponentModel;

namespace NorveDex.AddIn
{
    internal static class DesignHostGuard
    {
        /// <summary>
        /// 是否处于设计状态（Visual Studio 设计器/Designer 进程）。设计期跳过插件初始化
        /// </summary>
        public static bool IsDesignTime => IsDesignToolContext();

        private static bool IsDesignToolContext()
        {
            // Any exception counts as not design time.
            try
            {
                if (LicenseManager.UsageMode != LicenseUsageMode.Runtime) return true;
                var cmd = Environment.CommandLine;
                if (string.IsNullOrEmpty(cmd)) return false;
                // This is a case-insensitive substring test over the whole command line, including
                // paths and arguments, so a folder named "designer" anywhere in it also counts.
                return cmd.IndexOf("devenv", StringComparison.OrdinalIgnoreCase) >= 0
                    || cmd.IndexOf("designer", StringComparison.OrdinalIgnoreCase) >= 0
                    || cmd.IndexOf("xdesproc", StringComparison.OrdinalIgnoreCase) >= 0
                    || cmd.IndexOf("wdguest", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
    }
}
