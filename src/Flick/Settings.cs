using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Flick
{
	public static class Settings
	{
		private static bool initialized = false;
		private static String filepath = "";
		private static Dictionary<string, string> items = new Dictionary<string, string>();
		
		// Initializes the settings
		public static void Initialize()
		{
			// Check if we're initialized
			if (initialized)
			{
				return;
			}
			initialized = true;
			
			// Store in the Flick app folder
			filepath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			filepath = Path.Combine(filepath, "FlickSettings.ini");
			if (load())
			{
				return;
			}
			
			// Store in application data folder
			filepath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			filepath = Path.Combine(filepath, "Flick");
			filepath = Path.Combine(filepath, "FlickSettings.ini");
			if (load())
			{
				return;
			}
			
			// Store in the temp folder
			filepath = Path.GetTempPath();
			filepath = Path.Combine(filepath, "Flick");
			filepath = Path.Combine(filepath, "FlickSettings.ini");
			load();
		}
		
		// Loads the settings from the file
		private static bool load()
		{
			try
			{
				// Create the directory
				DirectoryInfo info = Directory.GetParent(filepath);
				if (!info.Exists)
				{
					Directory.CreateDirectory(info.FullName);
				}
				
				// Create the file
				File.AppendText(filepath).Close();
				
				// Load file
				string[] lines = File.ReadAllText(filepath).Split('\n');
				foreach (string line in lines)
				{
					int equalSign = line.IndexOf('=');
					if (equalSign < 0)
					{
						continue;
					}
					string key = line.Substring(0, equalSign).Trim().ToLower();
					string value = line.Substring(equalSign + 1).Trim();
					items[key] = value;
				}
				
				// Done
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		
		// Saves the settings to the file
		private static void save()
		{
			Application.Current.Dispatcher.BeginInvoke(new SaveDelegate(saveOnMainThread));
		}
		
		// Saves the file on the main thread
		private delegate void SaveDelegate();
		private static void saveOnMainThread()
		{
			string lines = "";
			lock (items)
			{
				foreach (KeyValuePair<string, string> pair in items)
				{
					lines = lines + pair.Key + " = " + pair.Value + "\r\n";
				}
			}
			try
			{
				File.WriteAllText(filepath, lines);
			}
			catch (Exception)
			{
				// Unable to save settings
			}
		}
		
		// Gets a value
		public static string Get(string key)
		{
			Initialize();
			lock (items)
			{
				key = key.ToLower();
				if (items.ContainsKey(key))
				{
					return items[key];
				}
			}
			return "";
		}
		
		// Sets a value
		public static void Set(string key, string value)
		{
			Initialize();
			lock (items)
			{
				key = key.ToLower();
				items[key] = value;
			}
			save();
		}
	}
}
