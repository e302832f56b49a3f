/*
 * Registers worksheet functions with Excel-DNA under the 深爱UDF category: a greeting, a host
 * version string, a delayed asynchronous result and a function-wizard check. Each one logs its
 * call and returns object, so it can hand back either a string or an Excel error value.
 */
using ExcelDna.Integration;
using Serilog;
using System;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 宿主自定义 UDF 函数（深爱UDF/WpsXxx）
    /// 基于 ExcelDna.Integration API 实现
    /// </summary>
    public static class ExcelDnaUDF
    {
        /// <summary>
        /// WpsHello - 返回 "Hello, {name}"
        /// 深爱UDF/WpsHello
        /// </summary>
        [ExcelFunction(
            Description = "返回 Hello 问候语",
            Category = "深爱UDF",
            Name = "WpsHello")]
        public static object Hello(
            [ExcelArgument(Description = "输入名称", Name = "name")]
            string name)
        {
            // A null or empty name yields #VALUE!; otherwise "Ada" returns "Hello, Ada".
            Log.Information("Hello called with name={Name}", name);

            // 参数校验（非法则返回 #VALUE!）
            if (string.IsNullOrEmpty(name))
                return ExcelError.ExcelErrorValue;

            return $"Hello, {name}";
        }

        /// <summary>
        /// WpsGetVersion - 返回宿主应用版本信息
        /// 深爱UDF/WpsGetVersion
        /// </summary>
        [ExcelFunction(
            Description = "返回宿主应用版本信息",
            Category = "深爱UDF",
            Name = "WpsGetVersion")]
        public static object GetVersion()
        {
            Log.Information("GetVersion called");

            // A failure in any of the three lookups becomes #N/A in the cell instead of an
            // exception.
            try
            {
                string version = WpsCompat.GetRealVersion();
                // This is Excel-DNA's numeric view of the host version, shown beside the WpsCompat
                // string.
                double excelVersion = global::ExcelDna.Integration.ExcelDnaUtil.ExcelVersion;
                bool isET = WpsCompat.IsET;

                return $"Version={version}, ExcelDna={excelVersion}, IsET={isET}";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetVersion 失败");
                return ExcelError.ExcelErrorNA;
            }
        }

        /// <summary>
        /// WpsSleepAsync - 异步延迟指定毫秒，返回当前时间
        /// 深爱UDF/WpsSleepAsync
        /// 使用 ExcelAsyncUtil.Run 包装长时间操作，避免阻塞
        /// </summary>
        [ExcelFunction(
            Description = "异步延迟指定毫秒后返回当前时间",
            Category = "深爱UDF",
            IsMacroType = true,
            Name = "WpsSleepAsync")]
        public static object SleepAsync(
            [ExcelArgument(Description = "延迟毫秒数", Name = "ms")]
            int ms)
        {
            // The function name and ms are handed to ExcelAsyncUtil.Run to identify the call, and
            // the delegate runs the wait away from the calculating caller.
            Log.Information("SleepAsync called with ms={Ms}", ms);

            // 使用异步包装器执行延迟，完成后返回结果
            return ExcelAsyncUtil.Run("WpsSleepAsync", ms, delegate
            {
                System.Threading.Thread.Sleep(ms);
                // With ms = 500 the cell shows a result like "Woke Up at 09:05:03.042" after about
                // half a second.
                return "Woke Up at " + DateTime.Now.ToString("HH:mm:ss.fff");
            });
        }

        /// <summary>
        /// WpsCheckWizard - 检测函数向导状态
        /// 深爱UDF/WpsCheckWizard
        /// WPS 函数向导兼容：WPS 下执行时可能返回提示
        /// </summary>
        [ExcelFunction(
            Description = "检测函数向导状态（WPS下返回提示）",
            Category = "深爱UDF",
            Name = "WpsCheckWizard")]
        public static object CheckFunctionWizard()
        {
            // There are three outcomes: a prompt when in the wizard under WPS, 在函数向导中 when in the
            // wizard elsewhere, and 不在函数向导中 otherwise.
            Log.Information("CheckFunctionWizard called");

            // ExcelDna.Integration.ExcelDnaUtil.IsInFunctionWizard() 检测当前是否在函数向导中
            bool inWizard = global::ExcelDna.Integration.ExcelDnaUtil.IsInFunctionWizard();

            // WPS 特殊处理：在 WPS 中如果被函数向导调用，返回提示
            if (inWizard && WpsCompat.IsET)
            {
                Log.Information("WPS 函数向导中，返回提示");
                return "请按F9初始化!";
            }

            if (!inWizard)
                return "不在函数向导中";
            else
                return "在函数向导中";
        }
    }
}
