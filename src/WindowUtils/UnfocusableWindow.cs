/*
 * WPF window that adds the no-activate extended style to its native window, so clicking it does
 * not take focus from the active window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Forms;

namespace WindowUtils
{
    public class UnfocusableWindow : Window
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int GWL_EXSTYLE = -20;

        public UnfocusableWindow() : base()
        {
            // The native handle exists only once SourceInitialized fires, so the style cannot be
            // set in the constructor.
            SourceInitialized += onSourceInit;
        }

        protected void onSourceInit(object sender, EventArgs args)
        {
            WindowInteropHelper wih = new WindowInteropHelper(this);

            int exStyle = GetWindowLong(wih.Handle, GWL_EXSTYLE);

            // The OR keeps every existing extended style bit and adds only WS_EX_NOACTIVATE.
            SetWindowLong(wih.Handle, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE);
        }
    }

}
