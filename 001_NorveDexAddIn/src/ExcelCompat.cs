// ============================================================================
// ExcelCompat.cs — Microsoft Excel 宿主兼容层
// 职责：为 Microsoft Excel 宿主提供 WPS (ET) 等价的兼容方法，
//       使 NorveDex 的行为在两种宿主下一致。
// ============================================================================

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// Gives Excel-host versions of helpers that WpsCompat provides for WPS: host detection by
    /// process name, startup diagnostics, the active window handle, a function-wizard flag as text
    /// and a workbook-close decision. Each helper reads ExcelDnaUtil and the host Application
    /// directly and keeps no state. IsExcel, EnsureExcelCompat and GetActiveWindowHwnd catch and
    /// log failures and fall back to a default; IsInFunctionWizard and ShouldCloseWorkbook have no
    /// catch.
    /// </summary>
    internal static class ExcelCompat
    {
        /// <summary>
        /// 返回当前进程是否为 Microsoft Excel。
        /// 检测方式：进程名为 "excel"。
        /// </summary>
        public static bool IsExcel
        {
            get
            {
                try
                {
                    // An exact match after lower-casing, so only a process named EXCEL, in any
                    // letter case, counts; the catch returns false if the process cannot be
                    // queried.
                    return Process.GetCurrentProcess().ProcessName.ToLowerInvariant() == "excel";
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// 在 OnStartupComplete 中调用。
        /// Microsoft Excel 下 ExcelDnaUtil.ExcelVersion 已由 ExcelDna 自动初始化，
        /// 无需特殊处理。记录环境信息用于诊断。
        /// </summary>
        public static void EnsureExcelCompat()
        {
            try
            {
                double ver = ExcelDnaUtil.ExcelVersion;
                Log.Information("检测到 Microsoft Excel 宿主，ExcelVersion={Version}", ver);

                // 记录宿主进程信息
                var proc = Process.GetCurrentProcess();
                Log.Information("Excel 宿主进程: {ProcName}", proc.ProcessName);

                // 记录 ExcelDna 附加状态
                string xllPath = null;
                // A nested try, so a failure reading XllPath is logged on its own and the runtime
                // description below is still written.
                try
                {
                    xllPath = ExcelDnaUtil.XllPath;
                    Log.Information("Excel XLL 路径: {XllPath}", xllPath ?? "(null)");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "获取 XllPath 失败（非致命）");
                }

                // 记录 .NET 运行时
                Log.Information(".NET Runtime: {Runtime}",
                    System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ExcelCompat.EnsureExcelCompat 初始化异常（非致命，继续加载）");
            }
        }

        /// <summary>
        /// GetActiveWindowHwnd — Excel 版本 &gt; 14 时返回活动窗口 HWND，否则返回 0。
        /// </summary>
        public static int GetActiveWindowHwnd()
        {
            try
            {
                // At ExcelVersion 14 or below the window is never looked up and the method returns
                // 0.
                if (ExcelDnaUtil.ExcelVersion > 14)
                {
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic win = null;
                    if (app != null)
                        win = app.ActiveWindow;
                    if (win != null)
                    {
                        // Late-bound through dynamic; a missing member or a COM failure throws, is
                        // logged by the catch below, and also yields 0.
                        int hwnd = (int)win.Hwnd;
                        Log.Information("ExcelCompat.GetActiveWindowHwnd → {Hwnd}", hwnd);
                        return hwnd;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ExcelCompat.GetActiveWindowHwnd 失败");
            }
            return 0;
        }

        /// <summary>
        /// IsInFunctionWizard — 返回 "true" / "false"，表示当前是否处于函数向导。
        /// </summary>
        public static string IsInFunctionWizard()
        {
            // There is no try here, so an exception from ExcelDnaUtil reaches the caller. The
            // result is text rather than bool to match WpsCompat.IsInFunctionWizard, which can
            // return a prompt string instead.
            bool inWizard = ExcelDnaUtil.IsInFunctionWizard();
            Log.Information("ExcelCompat.IsInFunctionWizard → {Result}", inWizard);
            return inWizard ? "true" : "false";
        }

        /// <summary>
        /// ShouldCloseWorkbook — Excel 标准行为，始终返回 true。
        /// </summary>
        public static bool ShouldCloseWorkbook()
        {
            Log.Information("ExcelCompat.ShouldCloseWorkbook → true (Excel 标准行为)");
            // The WPS counterpart, WpsCompat.ShouldCloseWorkbook1, returns false under WPS; here
            // the answer is always true.
            return true;
        }
    }
}
