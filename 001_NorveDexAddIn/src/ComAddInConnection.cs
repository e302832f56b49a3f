// ============================================================================
// ComAddInConnection.cs — COM Add-in 连接钩子
// 职责：处理 Add-in 加载/卸载生命周期，执行必要的兼容处理
// ============================================================================

using System;
using ExcelDna.Integration;
using ExcelDna.Integration.Extensibility;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// Receives the host's COM add-in lifecycle calls, logs each one and forwards it to the
    /// ExcelComAddIn base. When the add-in connects after the host has already started, it calls
    /// OnStartupComplete itself, which runs the WPS version check. In normal startup mode it leaves
    /// that call to the host. Likewise, a disconnect that is not a host shutdown triggers
    /// OnBeginShutdown by hand.
    /// </summary>
    [System.Runtime.InteropServices.Guid(AppSettings.ComAddInGuid)]
    [System.Runtime.InteropServices.ProgId(AppSettings.ComAddInProgId)]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class ComAddInConnection : ExcelComAddIn
    {
        /// <summary>
        /// COM Add-in 连接钩子。
        /// ConnectMode = ext_cm_Startup:      等待宿主触发 OnStartupComplete
        /// ConnectMode = ext_cm_AfterStartup: 直接在本次调用中执行 OnStartupComplete
        /// </summary>
        public override void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            Log.Information("OnConnection ConnectMode={ConnectMode}", ConnectMode);

            switch (ConnectMode)
            {
                case ext_ConnectMode.ext_cm_AfterStartup:
                    // 启动后加载：直接调用 OnStartupComplete
                    Log.Information("OnConnection → ext_cm_AfterStartup，直接调用 OnStartupComplete");
                    // Runs before base.OnConnection, so the WPS version check is done by the time
                    // the base class handles the connection.
                    OnStartupComplete(ref custom);
                    break;

                case ext_ConnectMode.ext_cm_Startup:
                    // 标准加载模式：由 Excel/WPS 触发 OnStartupComplete
                    Log.Information("OnConnection → ext_cm_Startup，等待 OnStartupComplete");
                    break;

                // Any other connect mode is only logged, and OnStartupComplete is not called from
                // here.
                default:
                    Log.Warning("OnConnection → 未预期的 ConnectMode: {ConnectMode}", ConnectMode);
                    break;
            }

            base.OnConnection(Application, ConnectMode, AddInInst, ref custom);
        }

        /// <summary>
        /// COM Add-in 断开连接钩子。
        /// RemoveMode 不是 ext_dm_HostShutdown 时（如用户在管理器中主动断开），手动执行 OnBeginShutdown。
        /// </summary>
        public override void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            Log.Information("OnDisconnection RemoveMode={RemoveMode}", RemoveMode);

            // OnBeginShutdown runs before base.OnDisconnection, so its log entry comes ahead of
            // the base class's disconnect handling.
            if (RemoveMode != ext_DisconnectMode.ext_dm_HostShutdown)
            {
                // 非宿主退出，手动触发 BeginShutdown
                OnBeginShutdown(ref custom);
            }

            base.OnDisconnection(RemoveMode, ref custom);
        }

        /// <summary>
        /// COM Add-in 列表变化钩子（任何 Add-in 被加载或卸载时触发）。
        /// 此处透传。
        /// </summary>
        public override void OnAddInsUpdate(ref Array custom)
        {
            Log.Information("OnAddInsUpdate");
            base.OnAddInsUpdate(ref custom);
        }

        /// <summary>
        /// 加载完成回调：做 WPS 版本兼容检查。
        /// </summary>
        public override void OnStartupComplete(ref Array custom)
        {
            Log.Information("OnStartupComplete");
            // Under WPS this tries to set ExcelDnaUtil.ExcelVersion to 16.99; under Excel it only
            // logs the version. A failed set is caught inside, so it does not stop
            // base.OnStartupComplete from running.
            WpsCompat.EnsureWpsVersionCompat();
            base.OnStartupComplete(ref custom);
        }

        /// <summary>
        /// 退出前回调，此处只做日志记录。
        /// </summary>
        public override void OnBeginShutdown(ref Array custom)
        {
            Log.Information("OnBeginShutdown");
            base.OnBeginShutdown(ref custom);
        }
    }
}
