using System;
using System.Runtime.InteropServices;

namespace GalraRel.Screensaver.Utils
{
    /// <summary>
    /// user32 functions used by the app, the windows and the preview form.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Index of the window style in Get/SetWindowLong.
        /// </summary>
        internal const int GWL_STYLE = -16;

        /// <summary>
        /// Style of a child window.
        /// </summary>
        internal const int WS_CHILD = 0x40000000;

        /// <summary>
        /// A rectangle in pixels, as user32 fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        internal static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsWindow(IntPtr hWnd);
    }
}
