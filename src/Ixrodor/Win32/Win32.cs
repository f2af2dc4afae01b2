/*
 * Declares P/Invoke entry points for getting and releasing a window's device context, and for
 * creating, selecting into and deleting GDI memory contexts and objects. Win32 pairs them: GetDC
 * with ReleaseDC, CreateCompatibleDC with DeleteDC.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixrodor.Win32
{
    public static class User32
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    }

    public static class Gdi32
    {
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr ho);
    }
}
