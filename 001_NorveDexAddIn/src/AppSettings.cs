// ============================================================================
// AppSettings.cs — Add-in 侧应用配置
// 职责：定义 COM ProgId、COM Add-in GUID、日志路径等静态配置
// ============================================================================

using System;
using System.IO;
using Serilog;
using Serilog.Formatting.Display;

namespace NorveDex.AddIn
{
    /// <summary>
    /// Holds the COM registration constants and sets up process-wide logging once. The static
    /// constructor runs Initialize on first use of the class. Initialize adds TLS 1.2 and 1.3 to
    /// the allowed protocols, then builds the global Serilog logger under a NorveDexLogs folder on
    /// the desktop. A flag guards Initialize, and a failure in DoInitialize is written to a side
    /// file and rethrown, so a failure raised from the static constructor leaves the type
    /// uninitialized.
    /// </summary>
    internal static class AppSettings
    {
        // COM 类注册信息
        internal const string ComAddInGuid   = "05278341-BD7A-4F36-B24A-457316C9B0F2";   // ComAddInConnection 的 CLSID
        /// <summary>
        /// These are const so they can serve as attribute arguments, as the Guid and ProgId
        /// attributes on ComAddInConnection use them.
        /// </summary>
        internal const string ComAddInProgId = "NorveDex.Connect";

        // ComVisible 输出类 CLSID
        internal const string RibbonGuid    = "05278342-E294-40E1-A687-2DCF6EFADA77";   // RibbonUI 的 CLSID
        internal const string RibbonProgId  = "NorveDex.Ribbon";

        internal const string CtpGuid       = "05278343-0FD5-4359-833B-33723C17A96A";   // CTPControls 的 CLSID
        internal const string CtpProgId     = "NorveDex.CTPHost";

        // 任务窗格名称
        internal const string FirstTaskpaneName = "NorveDexCTP";

        // 日志目录
        internal static string LogDirectory { get; private set; }

        /// <summary>
        /// Set before any work is done, so a later call to Initialize returns at once even if the
        /// first attempt threw.
        /// </summary>
        private static bool _initializedLog;

        static AppSettings()
        {
            Initialize();
        }

        internal static void Initialize()
        {
            if (_initializedLog) return;
            _initializedLog = true;

            // 显式补全 TLS 1.2 + 1.3，确保 HTTPS 请求不会出现连接重置。
            try
            {
                // The |= only adds TLS 1.2 and 1.3 to the protocols already enabled; none are
                // removed.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12 |
                    System.Net.SecurityProtocolType.Tls13;
            }
            catch { /* 平台不支持 Tls13 枚举时静默降级 */ }

            try
            {
                DoInitialize();
            }
            catch (Exception ex)
            {
                // 先把初始化异常写到桌面日志目录
                try
                {
                    // File.WriteAllText does not create folders, so this note is written only if
                    // NorveDexLogs already exists; any failure here is swallowed so the original
                    // exception is the one rethrown below.
                    File.WriteAllText(
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                            "NorveDexLogs", "init-error.txt"),
                        ex.ToString());
                }
                catch { /* 最后兜底，静默 */ }
                throw; // 重新抛出
            }
        }

        /// <summary>
        /// Logs go to daily files named norvedex-&lt;date&gt;.log. Each file stops growing at 1 GiB
        /// (1,073,741,824 = 1024³ bytes), and only the 31 newest files are kept, about one month.
        /// </summary>
        private static void DoInitialize()
        {
            LogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "NorveDexLogs") + Path.DirectorySeparatorChar;

            try
            {
                if (!Directory.Exists(LogDirectory))
                    Directory.CreateDirectory(LogDirectory);
            }
            catch
            {
                // The temp path ends in a directory separator, like the desktop path built above,
                // so LogDirectory keeps that form on both branches.
                LogDirectory = Path.GetTempPath();
            }

            // Serilog：写入 C:\Users\<user>\Desktop\NorveDexLogs\norvedex-.log
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    path: Path.Combine(LogDirectory, "norvedex-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u4}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1_073_741_824L,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31)
                .CreateLogger();

            Log.Information("AppSettings 初始化完成，LogDirectory={LogDirectory}", LogDirectory);
        }
    }
}
