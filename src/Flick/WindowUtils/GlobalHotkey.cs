/*
 * Connects a WPF window to a system-wide hotkey. The constructor hooks the dispatcher's thread
 * message preprocessing, and RegisterHotkey registers a key combination against the window's
 * handle. Each matching message then queues every OnHotkey subscriber on the application
 * dispatcher.
 */
namespace Flick.WindowUtils {
    using System;
    using System.Windows;
    using System.Windows.Interop;

    public class GlobalHotkey {
        private WindowInteropHelper win;

        public event EventHandler OnHotkey;

        public GlobalHotkey(Window w) {
            win = new WindowInteropHelper(w);
            ComponentDispatcher.ThreadPreprocessMessage += new ThreadMessageEventHandler(onPreprocessMessage);
        }

        private void onPreprocessMessage(ref MSG msg, ref bool handled) {
            if (msg.message == 0x0312) {
                foreach (Delegate f in OnHotkey.GetInvocationList()) {
                    Application.Current.Dispatcher.BeginInvoke(f, new object[] { this, null });
                }
            }
        }

        public void RegisterHotkey(int modifiers, int vkKeyCode) {
            // The object's own hash code, kept within the ids that an application may use
            // (0x0000 to 0xBFFF), serves as the hotkey id.
            Win32.RegisterHotKey(win.Handle, GetHashCode() & 0xBFFF, modifiers, vkKeyCode);
        }
    }
}
