/*
 * user32 functions used by the window helpers.
 */
namespace Flick.WindowUtils {
    using System;
    using System.Runtime.InteropServices;

    public static class Win32 {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
    }
}
