using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace XPNetwork
{
    internal static class FullscreenDetector
    {
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// True when the foreground window covers its whole monitor, edges included; false when
        /// there is no foreground window or its rectangle cannot be read.
        /// </summary>
        public static bool Active()
        {
            IntPtr hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }
            RECT rect;
            if (!GetWindowRect(hwnd, out rect))
            {
                return false;
            }
            Screen screen = Screen.FromHandle(hwnd);
            Rectangle bounds = screen.Bounds;
            // Uses Bounds, not WorkingArea, so a maximized window that leaves the taskbar showing
            // does not count as full screen.
            return rect.Left <= bounds.Left && rect.Top <= bounds.Top
                && rect.Right >= bounds.Right && rect.Bottom >= bounds.Bottom;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
