using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using Networking;
using SimpleJson;

namespace Flick
{
	public class App : Application
	{
		private Flicktop flicktop;
		private TrayIcon trayIcon;
		private string newVersionDescription;
		private string newVersionFile;
		private System.Windows.Forms.MenuItem crashMenuItem;
		private System.Windows.Forms.MenuItem networkDownMenu;
		
		// Main method
		private static Mutex runOnceMutex = new Mutex(true, "Flick-RunOnceMutex");
		[STAThread]
		public static void Main()
		{
			// Handle crashes
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(onAppCrash);
			
			// Only continue if this is the first instance of Flick running
			if (!runOnceMutex.WaitOne(0, true))
			{
				// This is not the first instance of Flick. Instead of opening another Flick,
				// open the Flicktop.
				try
				{
					// Connect to the named pipe
					var pipe = new NamedPipeClientStream("FlickPipe");
					pipe.Connect();
					var writer = new StreamWriter(pipe);
					
					// Tell the other Flick instance to show the Flicktop
					writer.WriteLine("show");
					
					// Done
					writer.Close();
					pipe.Close();
					return;
				}
				catch (Exception)
				{
					return;
				}
			}
			
			// Initialize
			App app = new App();
			app.start();
			
			// Run app
			app.Run();
		}
		
		// Handles application crashes
		private static void onAppCrash(object sender, UnhandledExceptionEventArgs args)
		{
			// Get the exception
			Exception e = args.ExceptionObject as Exception;
			
			// Write to file
			string entry = "Flick crash " + DateTime.Now + ":\r\n" + e + "\r\n\r\n";
			File.AppendAllText(Path.Combine(Path.GetTempPath(), "FlickError.log"), entry);
			
			// Throw, so that Windows is informed that the process has crashed
			throw e;
		}
		
		// Main
		private void start()
		{
			// Load settings
			Settings.Initialize();
			
			// Google Analytics things
			GoogleAnalytics.TrackingID = "UA-XXXXXXXX-X";
			GoogleAnalytics.ClientID = Server.Identifier;
			GoogleAnalytics.CurrentScreenName = "Main Screen";
			
			// Show intro message
			ThreadPool.QueueUserWorkItem(this._showFirstRunMessage);
			
			// Start Flick server
			Server.Start();
			
			// Load the Flicktop
			this.flicktop = new Flicktop();
			
			// Show tray icon
			this.trayIcon = new TrayIcon();
			trayIcon.OnShowFlicktop += this.onShowFlicktop;
			trayIcon.OnPaste += this.onPaste;
			trayIcon.OnAbout += this.onAbout;
			trayIcon.OnQuit += this.onQuit;
			trayIcon.Show();
			
			// Listen for local drag&drop
			DropTarget.OnFileDrop += this.onFileDrop;
			DropTarget.Start();
			
			// Check for missing Bonjour
			if (!Networking.Bonjour.Native.IsAvailable())
			{
				trayIcon.addHelpItem("(!) Missing Bonjour").Click += this.onMissingBonjourClick;
			}
			
			// Check if we're running admin
			if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
			{
				trayIcon.addHelpItem("(!) Running as Admin", "Running as Admin", "Flick is currently running as Admin. Due to a problem with how Windows handles admin mode, you might not be able to drag files onto the Flicktop while Flick is in admin mode.\n\nIf you are having this problem, you can leave admin mode by closing Flick and opening it again from the Start menu, or you can copy/paste files onto the Flicktop instead of dragging.", MessageBoxImage.Exclamation);
			}
			
			// Make sure only one instance of Flick is running, by opening a pipe
			ThreadPool.QueueUserWorkItem(this._doPipe);
			
			// Update check
			ThreadPool.QueueUserWorkItem(this._doUpdateCheck);
			
			// Crash check
			ThreadPool.QueueUserWorkItem(this._doCrashCheck);
			
			// Network check
			ThreadPool.QueueUserWorkItem(this._doNetworkCheck);
		}
		
		// Show the intro message (as a background thread that sleeps a bit)
		private void _showFirstRunMessage(object state)
		{
			if (Settings.Get("firstRun").Length == 0)
			{
				MessageBox.Show("Flick is now running on your computer. Flick runs in the background, so it will appear in the tray on the bottom right. To add items to your flicktop, simply drag files, images, text etc. to the top of your screen and let go. You will then see a list of nearby devices. Click on one, and then flick the item upwards to send. For more info, see Help in the Flick menu.", "Welcome to Flick!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				Settings.Set("firstRun", "true");
			}
		}
		
		// Show flicktop
		private void onShowFlicktop(object sender, EventArgs args)
		{
			this.flicktop.Show();
		}
		
		// Paste from clipboard
		private void onPaste(object sender, EventArgs args)
		{
			this.flicktop.Show();
			this.flicktop.Paste();
		}
		
		// Show about menu
		private void onAbout(object sender, EventArgs args)
		{
			MessageBox.Show("Version " + Assembly.GetEntryAssembly().GetName().Version + " (Beta)\n\nFlick for Windows allows sending and receiving data between devices using flick gestures. Visit flickapp.example for more information.", "Flick for Windows", MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}
		
		// Quits
		private void onQuit(object sender, EventArgs args)
		{
			// Are you sure?
			if (MessageBox.Show("Are you sure you want to quit Flick? If you quit, you won't be able to send or receive any files.", "Quit Flick?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			{
				return;
			}
			
			// Close connections
			Server.Stop();
			
			// Hide the tray icon
			this.trayIcon.Hide();
			
			// Hide the Flicktop
			this.flicktop.Hide();
			
			// Exit
			Application.Current.Shutdown();
		}
		
		// Something has been RMB dragged to the top of the screen
		private void onFileDrop(string path)
		{
			this.flicktop.Show();
			this.flicktop.AddFile(path);
		}
		
		// Missing Bonjour
		private void onMissingBonjourClick(object sender, EventArgs args)
		{
			if (Networking.Bonjour.Native.IsAvailable())
			{
				MessageBox.Show("Bonjour is now installed. Please restart Flick in order to start using it.", "Bonjour Installed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}
			if (MessageBox.Show("Bonjour was not found on your system. If you are having trouble connecting to other Flick users, please install Bonjour.\n\nBonjour is Apple's service discovery system, and it is installed with iTunes. If you don't have iTunes installed, you can install Bonjour Print Services to enable it. Would you like to install it now?", "Missing Bonjour", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				try
				{
					// Open Apple support page, that links to the Windows version of Bonjour
					Process.Start("https://support.apple.com/kb/DL999");
					return;
				}
				catch (Exception)
				{
					MessageBox.Show("There was a problem opening your browser.", "Bonjour Installed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
			}
		}
		
		// Single instance
		private void _doPipe(object state)
		{
			try
			{
				// Open the pipe
				var pipe = new NamedPipeServerStream("FlickPipe");
				var reader = new StreamReader(pipe);
				while (true)
				{
					// Wait for connection from another instance
					pipe.WaitForConnection();
					
					// Read
					if (reader.ReadLine().ToLower().Equals("show"))
					{
						// Show the Flicktop
						Application.Current.Dispatcher.Invoke(new EventHandler(this.onShowFlicktop), new object[2]);
					}
					
					// Start listening again
					pipe.Disconnect();
				}
			}
			catch (Exception)
			{}
		}
		
		// Update check
		private void _doUpdateCheck(object state)
		{
			try
			{
				// Check if automatic update is disabled
				if (Settings.Get("auto-update").ToLower().Equals("false"))
				{
					Application.Current.Dispatcher.Invoke(new EventHandler(this.onUpdatesDisabled), new object[2]);
					return;
				}
				
				// Get current version
				var currentVersionString = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
				
				// Initialize web client
				WebClient client = new WebClient();
				
				// Request the version info
				string json = client.DownloadString("https://updates.example/flick-windows-update.json");
				if (json == null || json.Length == 0)
				{
					// No version info available
					return;
				}
				
				// Convert string to object
				var updateInfo = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);
				
				// Retrieve variables
				string newVersionString = updateInfo.GetString("version");
				string url = updateInfo.GetString("update-url");
				string desc = updateInfo.GetString("description");
				if (newVersionString == null || newVersionString.Length == 0 || url == null || url.Length == 0)
				{
					// Missing or corrupt version info
					return;
				}
				
				// Compare version numbers
				var currentVersion = new Version(currentVersionString);
				var newVersion = new Version(newVersionString);
				if (newVersion.CompareTo(currentVersion) <= 0)
				{
					// No newer version exists
					return;
				}
				
				// There's a new version - Store description for later use
				this.newVersionDescription = "There is a new version of Flick available. " + desc + "\n\nDo you want to install it now?";
				
				// Start downloading it
				this.newVersionFile = Path.Combine(Path.GetTempPath(), "FlickUpdate-" + newVersionString + ".exe");
				if (!File.Exists(this.newVersionFile))
				{
					// Download the file
					string tempFile = this.newVersionFile + ".tmp";
					Directory.CreateDirectory(Path.GetDirectoryName(tempFile));
					File.Delete(tempFile);
					try
					{
						client.DownloadFile(url, tempFile);
					}
					catch (Exception)
					{
						File.Delete(tempFile);
						return;
					}
					File.Move(tempFile, this.newVersionFile);
				}
				else
				{
					// We've already downloaded the update
					Application.Current.Dispatcher.Invoke(new EventHandler(this.foundUpdate), new object[2]);
					return;
				}
				
				// Notify the user about the new version
				Application.Current.Dispatcher.Invoke(new EventHandler(this.foundUpdate), new object[2]);
				if (MessageBox.Show(this.newVersionDescription, "Flick update available", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				{
					return;
				}
				
				// New version is downloaded, now run it
				Process.Start(this.newVersionFile);
			}
			catch (Exception)
			{}
		}
		
		// Called on main thread
		private void onUpdatesDisabled(object sender, EventArgs e)
		{
			trayIcon.addHelpItem("(!) Updates disabled").Click += this.updatesDisabledClicked;
		}
		
		// User clicked on the "Updates disabled" menu item
		private void updatesDisabledClicked(object sender, EventArgs e)
		{
			if (MessageBox.Show("You have disabled automatic updates for Flick. These updates bring bug fixes and new features. Do you want to enable automatic updates?", "Flick updates disabled", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			{
				return;
			}
			Settings.Set("auto-update", "true");
		}
		
		// Called on main thread
		private void foundUpdate(object sender, EventArgs e)
		{
			trayIcon.addHelpItem("(!) Update available").Click += this.installUpdate;
		}
		
		// User clicked on the "Update" menu item
		private void installUpdate(object sender, EventArgs e)
		{
			if (MessageBox.Show(this.newVersionDescription, "Flick update available", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			{
				return;
			}
			if (this.newVersionFile == null || this.newVersionFile.Length == 0 || !File.Exists(this.newVersionFile))
			{
				MessageBox.Show("There was a problem downloading the update.", "Flick update error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			Process.Start(this.newVersionFile);
		}
		
		// Crash check
		private void _doCrashCheck(object state)
		{
			// Is there an error log?
			string crashLog = Path.Combine(Path.GetTempPath(), "FlickError.log");
			if (!File.Exists(crashLog))
			{
				return;
			}
			
			// Add a link to the crash report
			Application.Current.Dispatcher.BeginInvoke(new EventHandler(this.crashDetected), new object[2]);
		}
		
		// Crash detected
		private void crashDetected(object sender, EventArgs e)
		{
			this.crashMenuItem = this.trayIcon.addHelpItem("(!) Crash detected");
			this.crashMenuItem.Click += this.onCrashClick;
		}
		
		// User clicked on the crash item
		private void onCrashClick(object sender, EventArgs e)
		{
			// Log filename
			string crashLog = Path.Combine(Path.GetTempPath(), "FlickError.log");
			
			// Ask for confirmation
			if (MessageBox.Show("It looks like Flick has crashed recently. Would you like to send the error report to the developers so that they can fix the problem?", "Flick crash detected", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			{
				File.Delete(crashLog);
				trayIcon.removeHelpItem(this.crashMenuItem);
				this.crashMenuItem = null;
				return;
			}
			
			// Read the log
			string crashMessage = File.ReadAllText(crashLog);
			
			// Create the email
			try
			{
				string body = "\n\nTechnical Details:\n - Device: PC\n - OS: " + TrayIcon.GetOSFriendlyName() + "\n - App: " + Assembly.GetEntryAssembly().GetName().Name + " " + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion + "\n\nError Log:\n\n" + crashMessage;
				string to = "Support Team <support@vendor.example>";
				string subject = "Crash Report - Flick";
				Process.Start("mailto:" + Uri.EscapeDataString(to) + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
				File.Delete(crashLog);
				trayIcon.removeHelpItem(this.crashMenuItem);
				this.crashMenuItem = null;
			}
			catch (Exception)
			{
				MessageBox.Show("There's no default mail app set up on this computer. Please set one up first.", "No mail app", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}
		
		// Network check
		private void _doNetworkCheck(object state)
		{
			// Listen for network changes
			NetworkMonitor.OnInterfaceChanged += this.onNetworkChanged;
			NetworkMonitor.Start();
		}
		
		// Network changed (called on a background thread, handled on the main thread)
		private void onNetworkChanged(System.Net.NetworkInformation.NetworkInterface intf)
		{
			// The menu items and the field are changed on the main thread only
			if (!Application.Current.Dispatcher.CheckAccess())
			{
				Application.Current.Dispatcher.BeginInvoke(new NetworkMonitor.InterfaceChanged(this.onNetworkChanged), intf);
				return;
			}
			
			// Does the computer have network access?
			if (NetworkMonitor.HasNetworkAccess() && this.networkDownMenu != null)
			{
				this.trayIcon.removeHelpItem(this.networkDownMenu);
				this.networkDownMenu = null;
			}
			else if (!NetworkMonitor.HasNetworkAccess() && this.networkDownMenu == null)
			{
				this.networkDownMenu = this.trayIcon.addHelpItem("(!) No network access", "No network access", "In order to send files to other devices, you need to be connected to the network.", MessageBoxImage.Exclamation);
			}
		}
	}
}
