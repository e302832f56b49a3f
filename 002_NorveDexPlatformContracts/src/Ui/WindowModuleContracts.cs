/*
 * Window module contract: a module with a window id is shown with a context carrying the owner
 * window handle and an untyped parameter array.
 */
using System;

namespace NorveDex.Platform.Contracts.Ui
{
    public interface IWindowContext
    {
        /// <summary>
        /// IntPtr holds a native handle sized to the process's pointer width.
        /// </summary>
        IntPtr OwnerHwnd { get; }
        object[] Parameters { get; }
    }
    public interface IWindowModule
    {
        string WindowId { get; }
        void Show(IWindowContext context);
    }
}
