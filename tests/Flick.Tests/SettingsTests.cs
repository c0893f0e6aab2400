using System.IO;
using System.Reflection;
using Xunit;

namespace Flick.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void ReadsTheIniFileBesideTheProgram()
		{
			string path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "FlickSettings.ini");
			File.WriteAllText(path, "Auto-Update =  false \r\nthis line has no equal sign\nidentifier=abc\n");

			Assert.Equal("false", Settings.Get("auto-update"));
			Assert.Equal("abc", Settings.Get("IDENTIFIER"));
			Assert.Equal("", Settings.Get("this line has no equal sign"));
			Assert.Equal("", Settings.Get("firstRun"));
		}
	}
}
