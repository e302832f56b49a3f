/*
 * Keeps one Office Custom Task Pane per host window, each holding a CTPControls market view, in a
 * static map keyed by the window handle's decimal string. ShowCTP reshows an existing pane, or
 * creates one through CustomTaskPaneFactory, docks it and records it. When creation returns null
 * or throws, a single standalone form hosting its own CTPControls is shown instead, and it is
 * never stored in the map. GetActiveControl and DeleteCTP find panes with the same key format that
 * ShowCTP writes, and DeleteCTP removes the entry so the next ShowCTP for that window builds a new
 * pane.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ExcelDna.Integration.CustomUI;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 应用市场单例，窗口级 Custom Task Pane（标准 ExcelDna 模式：hwnd 为 string）
    /// </summary>
    public class CTPManager
    {
        /// <summary>
        /// Created once at type initialisation. All state lives in static fields, so Instance only
        /// gives access to the methods.
        /// </summary>
        private static readonly CTPManager _instance = new CTPManager();

        // 以 hwnd 管理 CTP（key = hwnd.ToString()）
        private static readonly Dictionary<string, CustomTaskPane> _ctpDict = new Dictionary<string, CustomTaskPane>();

        // 降级方案：CTP 无法创建时，用独立窗体承载市场
        private static System.Windows.Forms.Form _marketWindow;

        /// <summary>
        /// A private constructor, so the only instance is the one in _instance.
        /// </summary>
        private CTPManager()
        {
        }

        public static CTPManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// 记录 CTP 宿主标识；CTP 由 CustomTaskPaneFactory 按类型创建。
        /// </summary>
        public void InitCTPFactory()
        {
            // Only logs the configured identifiers and creates nothing. ShowCTP calls it before
            // each first-time creation.
            Log.Information("InitCTPFactory Guid={Guid} ProgId={ProgId}",
                AppSettings.CtpGuid, AppSettings.CtpProgId);
            Log.Information("CTP 工厂就绪（标准 ExcelDna 模式）");
        }

        /// <summary>
        /// 显示CTP
        /// </summary>
        public void ShowCTP(int hwnd, string url = null)
        {
            // The same conversion is used by DeleteCTP and GetActiveControl, so the keys always
            // match.
            var key = hwnd.ToString();
            Log.Information("ShowCTP hwnd={Hwnd}, url={Url}", key, url ?? "(默认首页)");

            // Existing pane: it is made visible and optionally navigated, never recreated, so its
            // content keeps its current state.
            if (_ctpDict.ContainsKey(key))
            {
                // CTP 已存在：重新显示
                Log.Information("重新显示已有 CTP, hwnd={Hwnd}", key);
                _ctpDict[key].Visible = true;
                if (!string.IsNullOrEmpty(url))
                {
                    // Navigation happens only when the content is a CTPControls. Any other content
                    // is logged and the url is dropped.
                    CTPControls ctpControls = _ctpDict[key].ContentControl as CTPControls;
                    if (ctpControls != null)
                    {
                        ctpControls.NavigateTo(url);
                    }
                    else
                    {
                        Log.Warning("CTP 内容控件类型异常，无法导航");
                    }
                }
                return;
            }

            Log.Information("首次创建 CTP, hwnd={Hwnd}", key);
            CustomTaskPane result = null;

            // 标准 ExcelDna 模式：由工厂按类型创建 CTPControls
            try
            {
                InitCTPFactory();
                // The factory builds the pane around a new CTPControls, titled with
                // AppSettings.FirstTaskpaneName.
                result = CustomTaskPaneFactory.CreateCustomTaskPane(typeof(CTPControls), AppSettings.FirstTaskpaneName);

                // A null pane opens the fallback form and records nothing, so the next ShowCTP for
                // this window tries the factory again.
                if (result == null)
                {
                    Log.Error("CreateCustomTaskPane 返回 null（宿主 CTP 白名单未配置？ProgId={ProgId}），降级为独立窗体",
                        AppSettings.CtpProgId);
                    ShowMarketWindow(url);
                    return;
                }

                // Docks on the right, and top or bottom docking is disallowed.
                result.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                result.DockPositionRestrict = MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoHorizontal;
                // The handler only logs. DeleteCTP detaches it before deleting the pane.
                result.VisibleStateChange += new CustomTaskPaneEvents_VisibleStateChangeEventHandler(ctp_VisibleStateChange);
                result.Visible = true;
                result.Width = 440;

                // The pane is recorded only after every setup step succeeded. If any step throws,
                // the catch opens the fallback and the pane stays unrecorded.
                _ctpDict.Add(key, result);
                Log.Information("CTP 创建完成, hwnd={Hwnd}", key);
            }
            catch (Exception ex)
            {
                // Any exception from the factory or from the setup steps above leads to the
                // fallback form.
                Log.Error(ex, "CTP 创建失败（常见：宿主未配置 CTP 白名单 ProgId={ProgId}），降级为独立窗体",
                    AppSettings.CtpProgId);
                // 降级方案：弹出独立窗体承载市场（不依赖 COM CTP 工厂）
                ShowMarketWindow(url);
                return;
            }

            // 创建后若传入了 URL 则导航
            if (!string.IsNullOrEmpty(url) && result != null)
            {
                // Reached only after a successful creation, so result is non-null here.
                CTPControls newCtrl = result.ContentControl as CTPControls;
                if (newCtrl != null)
                {
                    newCtrl.NavigateTo(url);
                }
                else
                {
                    Log.Warning("新建 CTP 内容控件类型异常，无法导航（将在 Load 后使用默认首页）");
                }
            }
        }

        private static void ShowMarketWindow(string url)
        {
            try
            {
                // A new form is built when none exists or the old one is disposed. Otherwise a
                // minimised window is restored.
                if (_marketWindow == null || _marketWindow.IsDisposed)
                {
                    CTPControls ctrl = new CTPControls();
                    _marketWindow = new System.Windows.Forms.Form();
                    _marketWindow.Text = "应用市场";
                    _marketWindow.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                    _marketWindow.Width = 520;
                    _marketWindow.Height = 720;
                    _marketWindow.ShowInTaskbar = true;
                    ctrl.Dock = System.Windows.Forms.DockStyle.Fill;
                    _marketWindow.Controls.Add(ctrl);
                    // Clearing the field on close means the next fallback builds a fresh form and
                    // control.
                    _marketWindow.FormClosed += (s, e) => { _marketWindow = null; };
                }
                else if (_marketWindow.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                {
                    _marketWindow.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }
                // Show followed by Activate brings an existing form to the front as well as a new
                // one.
                _marketWindow.Show();
                _marketWindow.Activate();
                // 传入的地址交给窗体内的市场控件（内核未就绪时由它暂存）
                if (!string.IsNullOrEmpty(url)) (_marketWindow.Controls[0] as CTPControls)?.NavigateTo(url);
                Log.Information("应用市场已降级为独立窗体打开");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "应用市场降级窗体打开失败");
                // Failure of the fallback itself is the last resort, so the user sees a message
                // box with the exception text.
                System.Windows.Forms.MessageBox.Show("无法打开应用市场：\n" + ex.Message, "应用市场",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 获取当前激活的 CTPControls，用于跨类导航
        /// </summary>
        public CTPControls GetActiveControl()
        {
            // The active window's pane comes first; else the first stored pane's control in
            // enumeration order. The standalone window's control is never returned because it is
            // not in the map.
            CustomTaskPane active;
            if (_ctpDict.TryGetValue(WpsCompat.GetActiveWindowHwnd().ToString(), out active) && active?.ContentControl is CTPControls activeCtrl)
                return activeCtrl;
            foreach (var kv in _ctpDict)
            {
                CTPControls ctrl = kv.Value?.ContentControl as CTPControls;
                if (ctrl != null)
                    return ctrl;
            }
            return null;
        }

        /// <summary>
        /// 删除CTP（按 hwnd）
        /// </summary>
        public void DeleteCTP(int hwnd)
        {
            var key = hwnd.ToString();
            Log.Information("DeleteCTP hwnd={Hwnd}", key);

            // An unknown handle only logs a warning and does not throw.
            if (_ctpDict.ContainsKey(key))
            {
                CustomTaskPane ctp = _ctpDict[key];
                // The handler is detached and the pane deleted before its key is removed, so no
                // map entry ever points to a deleted pane.
                ctp.VisibleStateChange -= ctp_VisibleStateChange;
                ctp.Delete();
                _ctpDict.Remove(key);
                Log.Information("CTP 已删除, hwnd={Hwnd}", key);
            }
            else
            {
                Log.Warning("DeleteCTP → 未找到 hwnd={Hwnd} 对应的 CTP", key);
            }
        }

        /// <summary>
        /// Logs only. It reads the pane's Visible value after the change.
        /// </summary>
        private void ctp_VisibleStateChange(CustomTaskPane customTaskPaneInst)
        {
            Log.Information("CTP VisibleStateChange → Visible={Visible}", customTaskPaneInst.Visible);
        }
    }
}
