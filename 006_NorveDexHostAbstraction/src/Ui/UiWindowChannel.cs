/*
 * Forwards window registration and show requests to delegates the consumer assigns, doing nothing
 * while they are null. It also finds the host's main window handle to use as owner. Unlike
 * UiThemeBridge, exceptions thrown by the delegates are not caught here.
 */
using System;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Com;
using NorveDex.Platform.Contracts;

namespace NorveDex.HostAbstraction.Ui
{
    /// <summary>窗口生命周期编排入口。
    /// Register(窗口键, 工厂, 模态) 登记 → Show(键, owner) 统一打开（命令层绝不指定宿主
    /// 关系）。本类只持消费端在初始化时注入的 Action；
    /// 未桥接时为 no-op。</summary>
    public static class UiWindowChannel
    {
        /// <summary>由消费端在初始化时注入的实现：fn(windowId, factory, modal)。</summary>
        public static Action<string, Func<Form>, bool> RegisterImpl;
        /// <summary>由消费端在初始化时注入的实现：fn(windowId, ownerHwnd)。</summary>
        public static Action<string, IntPtr> ShowImpl;

        /// <summary>登记窗口键 → 创建工厂（缺省 modal=false：非模态）。</summary>
        public static void Register(string windowId, Func<Form> factory, bool modal = false)
        {
            // windowId and factory are passed on unchecked, nulls included.
            var fn = RegisterImpl;
            if (fn == null) return;
            fn(windowId, factory, modal);
        }

        /// <summary>按窗口键唯一打开窗口。</summary>
        public static void Show(string windowId, IntPtr ownerHwnd)
        {
            var fn = ShowImpl;
            if (fn == null) return;
            fn(windowId, ownerHwnd);
        }

        /// <summary>取宿主主窗口原生句柄作 owner：Application.Hwnd
        /// 取不到、无法解析或抛异常即返 IntPtr.Zero。</summary>
        public static IntPtr ResolveOwnerHwnd(IHostProxy host)
        {
            try
            {
                object app = HostChannel.TryGetApplication(host);
                if (app == null) return IntPtr.Zero;
                long h;
                // Hwnd is read as text and parsed as a 64-bit integer, so "131072" becomes that
                // handle, while empty or non-numeric text gives IntPtr.Zero. A value beyond
                // pointer range throws in new IntPtr and is caught as Zero.
                return long.TryParse(ComReflect.Default.Text(app, "Hwnd"), out h)
                    ? new IntPtr(h) : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }
    }
}
