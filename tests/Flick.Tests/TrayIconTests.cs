using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Flick.Tests
{
	public class TrayIconTests
	{
		private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

		private static string[] helpTexts(TrayIcon trayIcon)
		{
			return trayIcon.icon.ContextMenu.MenuItems[6].MenuItems.Cast<MenuItem>().Select(item => item.Text).ToArray();
		}

		// Reads the value through a key of its own: under Mono, a key no longer sees the values
		// once another key of the same path has been closed
		private static object runValue()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
			{
				return key.GetValue("Flick");
			}
		}

		[Fact]
		public void HelpListsTheProblemsThatAreAdded()
		{
			Registry.CurrentUser.CreateSubKey(RunKey).Close();
			TrayIcon trayIcon = new TrayIcon();

			Assert.Equal(new[] { "No problems detected", "-", "Feedback and Suggestions" }, helpTexts(trayIcon));
			MenuItem item = trayIcon.addHelpItem("(!) No network access");
			Assert.Equal(new[] { "(!) No network access", "-", "Feedback and Suggestions" }, helpTexts(trayIcon));
			trayIcon.removeHelpItem(item);
			Assert.Equal(new[] { "No problems detected", "-", "Feedback and Suggestions" }, helpTexts(trayIcon));
		}

		[Fact]
		public void LaunchOnStartupTogglesTheRunValue()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
			{
				key.DeleteValue("Flick", false);
			}
			TrayIcon trayIcon = new TrayIcon();
			MenuItem launchOnStartup = trayIcon.icon.ContextMenu.MenuItems[4];
			Assert.False(launchOnStartup.Checked);

			launchOnStartup.PerformClick();
			string exe = new System.Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
			Assert.Equal("\"" + exe + "\"", runValue());
			Assert.True(launchOnStartup.Checked);

			launchOnStartup.PerformClick();
			Assert.Null(runValue());
			Assert.False(launchOnStartup.Checked);
		}
	}
}
