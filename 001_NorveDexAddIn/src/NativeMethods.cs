/*
 * Win32 user32 declarations: releasing mouse capture, then sending WM_NCLBUTTONDOWN with
 * HTCAPTION, makes Windows treat a mouse press as a title-bar drag.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorveDex.AddIn
{
    internal static class NativeMethods
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCAPTION = 0x2;
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
