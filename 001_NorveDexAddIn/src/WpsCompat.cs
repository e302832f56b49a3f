// ============================================================================
// WpsCompat.cs — WPS 适配层
// 职责：检测 WPS 宿主并做必要的兼容处理
// ============================================================================

using System;
using System.Diagnostics;
using ExcelDna.Integration;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// Detects a WPS spreadsheet host from the process name and adjusts behaviour for it.
    /// EnsureWpsVersionCompat is called from ComAddInConnection.OnStartupComplete and, under WPS,
    /// tries to overwrite ExcelDnaUtil.ExcelVersion with 16.99 through reflection. The other
    /// helpers check IsET on each call, give a WPS-specific answer, and otherwise fall back to
    /// Excel behaviour. Nothing is cached: IsET queries the current process every time it is read.
    /// </summary>
    internal static class WpsCompat
    {
        /// <summary>
        /// 返回当前进程是否为 WPS（et.exe）。
        /// 检测方式：检查进程名。
        /// </summary>
        public static bool IsET
        {
            get
            {
                try
                {
                    var processName = Process.GetCurrentProcess().ProcessName.ToLowerInvariant();
                    // A substring test on the lower-cased name: "et" or "wps" anywhere in it gives
                    // true, while "excel" contains neither and gives false.
                    return processName.Contains("et") || processName.Contains("wps");
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 在 OnStartupComplete 中调用。
        /// WPS 宿主下尝试修正 ExcelDnaUtil.ExcelVersion，避免版本感知 UDF 误判。
        /// </summary>
        public static void EnsureWpsVersionCompat()
        {
            if (IsET)
            {
                Log.Information("检测到 WPS/ET 宿主，强制设置 ExcelVersion=16.99");
                // 优先尝试反射设置；若属性不可写则跳过，不阻断加载。
                try
                {
                    // Looked up by name as a public static property; pi is null if no such
                    // property exists, and CanWrite is false if it has no setter, in which case
                    // nothing is changed.
                    var pi = typeof(ExcelDnaUtil)
                        .GetProperty("ExcelVersion",
                            System.Reflection.BindingFlags.Static |
                            System.Reflection.BindingFlags.Public);
                    if (pi != null && pi.CanWrite)
                    {
                        // The first argument is null because the property is static.
                        pi.SetValue(null, 16.99, null);
                    }
                    else
                    {
                        Log.Information("ExcelVersion 属性为只读，跳过设置");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "设置 ExcelVersion 失败，跳过");
                }
            }
            else
            {
                // This branch has no try, so an exception reading ExcelVersion here reaches the
                // caller.
                Log.Information("宿主为 Microsoft Excel，版本={Version}", ExcelDnaUtil.ExcelVersion);
            }
        }

        /// <summary>
        /// GetRealVersion — 返回宿主 Application.Version 的真实版本。
        /// WPS 下的真实版本可能与 HostVersion 不同。
        /// </summary>
        public static string GetRealVersion()
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                // Version is read late-bound; a null Version gives "unknown", and a null
                // Application makes the member access throw, which the catch also turns into
                // "unknown".
                string ver = app.Version?.ToString() ?? "unknown";
                Log.Information("GetRealVersion → {Version}", ver);
                return ver;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetRealVersion 失败");
                return "unknown";
            }
        }

        /// <summary>
        /// ShouldCloseWorkbook1 — WPS 无需关闭 workbook1。
        /// </summary>
        public static bool ShouldCloseWorkbook1()
        {
            // Under WPS the answer is false, under any other host true, which matches
            // ExcelCompat.ShouldCloseWorkbook.
            if (IsET)
            {
                Log.Information("ShouldCloseWorkbook1 → false (WPS/ET)");
                return false;
            }
            return true;
        }

        /// <summary>
        /// IsInFunctionWizard — 检测当前是否处于函数向导（WPS 兼容层）。
        /// WPS 函数向导中返回提示文本，否则返回 "true" / "false"。
        /// </summary>
        public static string IsInFunctionWizard()
        {
            bool inWizard = ExcelDnaUtil.IsInFunctionWizard();
            // Three outcomes: the prompt text only when the wizard is open under WPS, "true" when
            // it is open under another host, and "false" otherwise.
            if (inWizard && IsET)
            {
                Log.Information("IsInFunctionWizard → WPS 函数向导中，返回提示");
                return "请按F9初始化!";
            }
            return inWizard ? "true" : "false";
        }

        /// <summary>
        /// GetActiveWindowHwnd — WPS/ET 下返回 0；
        /// Excel 版本 &gt; 14 时返回活动窗口 HWND，否则返回 0。
        /// </summary>
        public static int GetActiveWindowHwnd()
        {
            // Checked before ExcelVersion is read, so under WPS the 16.99 value that
            // EnsureWpsVersionCompat may have written never reaches the version test below.
            if (IsET)
            {
                Log.Information("GetActiveWindowHwnd → 0 (WPS/ET 非 SDI)");
                return 0;
            }
            try
            {
                // From here on the logic matches ExcelCompat.GetActiveWindowHwnd: version 14 or
                // below, no Application, no active window or any failure all give 0.
                if (ExcelDnaUtil.ExcelVersion > 14)
                {
                    dynamic app = ExcelDnaUtil.Application;
                    if (app != null)
                    {
                        dynamic win = app.ActiveWindow;
                        if (win != null)
                        {
                            int hwnd = (int)win.Hwnd;
                            Log.Information("GetActiveWindowHwnd → {Hwnd}", hwnd);
                            return hwnd;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetActiveWindowHwnd 失败");
            }
            return 0;
        }
    }
}
