/*
 * Builds the notification-area icon and its context menu, and forwards menu clicks and left clicks
 * on the icon to public events that the owner handles. Launch on Startup toggles a "Flick" value
 * under the current user's Run registry key, and the menu check mark mirrors whether that value
 * exists. The Help submenu is rebuilt from helpItems whenever an item is added or removed and
 * always ends with a feedback entry that opens a mail draft containing system details.
 */
namespace Flick
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Management;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Forms;

    internal class TrayIcon
    {
        protected MenuItem launchStartupMenuItem;
        public NotifyIcon icon;
        private List<MenuItem> helpItems = new List<MenuItem>();
        protected MenuItem troubleshootMenu;

        public event EventHandler OnAbout;

        public event EventHandler OnPaste;

        public event EventHandler OnQuit;

        public event EventHandler OnShowFlicktop;

        public TrayIcon()
        {
            this.icon = new NotifyIcon();
            // The icon is read from the embedded resource "Flick.Flick.ico".
            this.icon.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Flick.Flick.ico"));
            this.icon.MouseClick += this.onClick;
            // Entries titled "-" become separators; the indices used below depend on this exact
            // order, with index 6 (Help) becoming the troubleshoot submenu.
            MenuItem[] menuItemArray = new MenuItem[] { new MenuItem("Show Flicktop (Ctrl+Alt+H)"), new MenuItem("-"), new MenuItem("Paste"), new MenuItem("-"), new MenuItem("Launch on Startup"), new MenuItem("About"), new MenuItem("Help"), new MenuItem("Quit") };
            menuItemArray[0].Click += this.onShowFlicktop;
            menuItemArray[2].Click += this.onPaste;
            menuItemArray[4].Click += this.onLaunchStartup;
            menuItemArray[5].Click += this.onAbout;
            menuItemArray[7].Click += this.onQuit;
            // troubleshootMenu and launchStartupMenuItem must be assigned before layoutHelpMenu
            // and checkStartup run, since both methods write into them.
            this.troubleshootMenu = menuItemArray[6];
            this.layoutHelpMenu();
            this.launchStartupMenuItem = menuItemArray[4];
            this.checkStartup();
            this.icon.ContextMenu = new ContextMenu(menuItemArray);
        }

        public static string GetOSFriendlyName()
        {
            try
            {
                string caption = string.Empty;
                // Takes the Caption of the first Win32_OperatingSystem result, an empty string if
                // there is none, and falls back to Environment.OSVersion on any exception.
                var result = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get();
                foreach (var os in result)
                {
                    caption = os["Caption"].ToString();
                    break;
                }
                return caption;
            }
            catch (Exception)
            {
                return Environment.OSVersion.ToString();
            }
        }

        public void Hide()
        {
            this.icon.Visible = false;
        }

        private void checkStartup()
        {
            // Opened read-only; the check mark is set from an exact, case-sensitive match of a
            // value named "Flick".
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            bool isRegistered = false;
            foreach (string name in key.GetValueNames())
            {
                if (name.Equals("Flick"))
                {
                    isRegistered = true;
                    break;
                }
            }
            key.Close();
            this.launchStartupMenuItem.Checked = isRegistered;
        }

        private void onAbout(object sender, EventArgs args)
        {
            // The events are raised without a null check, so each one needs a subscriber before
            // its menu item is clicked.
            this.OnAbout(this, new EventArgs());
        }

        private void onClick(object sender, MouseEventArgs args)
        {
            // Only the left button shows the overlay; other buttons leave the icon to its context
            // menu.
            if (args.Button == MouseButtons.Left)
            {
                this.OnShowFlicktop(this, new EventArgs());
            }
        }

        private void onFeedbackClick(object sender, EventArgs e)
        {
            try
            {
                // The body starts with two blank lines followed by device, OS and app name plus
                // product version; every part is URI-escaped into a mailto link launched through
                // the shell, and any failure shows the no-mail-app message.
                string body = "\n\nTechnical Details:\n" +
                    " - Device: PC\n" +
                    " - OS: " + GetOSFriendlyName() + "\n" +
                    " - App: " + Assembly.GetEntryAssembly().GetName().Name + " "
                        + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion + "\n";
                string email = "welmetec apps <info@welmetecapps.example>";
                string subject = "Feedback & Suggestions - Flick";
                Process.Start("mailto:" + Uri.EscapeDataString(email) + "?subject=" + Uri.EscapeDataString(subject)
                    + "&body=" + Uri.EscapeDataString(body));
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("There's no default mail app set up on this computer. Please set one up first.",
                    "No mail app", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void onLaunchStartup(object sender, EventArgs args)
        {
            // Opened writable so the value can be added or deleted; each click flips the current
            // state.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            bool isRegistered = false;
            foreach (string name in key.GetValueNames())
            {
                if (name.Equals("Flick"))
                {
                    isRegistered = true;
                    break;
                }
            }
            if (isRegistered)
            {
                key.DeleteValue("Flick");
                this.launchStartupMenuItem.Checked = false;
            }
            else
            {
                // The CodeBase URI is turned into a local path and quoted so paths containing
                // spaces still launch.
                string localPath = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
                key.SetValue("Flick", "\"" + localPath + "\"");
                this.launchStartupMenuItem.Checked = true;
            }
            key.Close();
        }

        private void onPaste(object sender, EventArgs args)
        {
            this.OnPaste(this, new EventArgs());
        }

        private void onQuit(object sender, EventArgs args)
        {
            this.OnQuit(this, new EventArgs());
        }

        private void onShowFlicktop(object sender, EventArgs args)
        {
            this.OnShowFlicktop(this, new EventArgs());
        }

        private void layoutHelpMenu()
        {
            // Works on a copy of helpItems, adds a disabled placeholder when it is empty, then a
            // fresh separator and feedback entry, and replaces the submenu contents wholesale.
            List<MenuItem> list = new List<MenuItem>(this.helpItems);
            if (this.helpItems.Count == 0)
            {
                MenuItem noProblemsItem = new MenuItem("No problems detected");
                noProblemsItem.Enabled = false;
                list.Add(noProblemsItem);
            }
            MenuItem item = new MenuItem("-");
            list.Add(item);
            item = new MenuItem("Feedback and Suggestions");
            item.Click += this.onFeedbackClick;
            list.Add(item);
            this.troubleshootMenu.MenuItems.Clear();
            this.troubleshootMenu.MenuItems.AddRange(list.ToArray());
        }

        /// <summary>
        /// Returns the item so the caller can attach a handler or later pass it to removeHelpItem.
        /// </summary>
        public MenuItem addHelpItem(string name)
        {
            MenuItem item = new MenuItem(name);
            this.helpItems.Add(item);
            this.layoutHelpMenu();
            return item;
        }

        public MenuItem addHelpItem(string name, string title, string msg, MessageBoxImage img)
        {
            MenuItem item = this.addHelpItem(name);
            // Clicking the item shows the given message box text, title and image.
            item.Click += (object sender, EventArgs args) =>
            {
                System.Windows.MessageBox.Show(msg, title, MessageBoxButton.OK, img);
            };
            return item;
        }

        public void removeHelpItem(MenuItem mi)
        {
            // Null is ignored; an item that isn't in helpItems still causes a rebuild of the same
            // menu.
            if (mi != null)
            {
                this.helpItems.Remove(mi);
                this.layoutHelpMenu();
            }
        }

        public void Show()
        {
            this.icon.Visible = true;
        }

    }
}
