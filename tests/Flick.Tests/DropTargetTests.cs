using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Flick.Tests
{
	public class DropTargetTests
	{
		private static Form strip;

		// Drops the data on the strip that DropTarget shows, and gives the paths it raised
		private static List<string> drop(IDataObject data)
		{
			lock (typeof(DropTargetTests))
			{
				if (strip == null)
				{
					DropTarget.Start();
					strip = Application.OpenForms.Cast<Form>().Single(form => form.GetType().DeclaringType == typeof(DropTarget));
				}
				List<string> paths = new List<string>();
				DropTarget.FileDrop onFileDrop = path => paths.Add(path);
				DropTarget.OnFileDrop += onFileDrop;
				try
				{
					MethodInfo onDragDrop = typeof(Form).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);
					onDragDrop.Invoke(strip, new object[] { new DragEventArgs(data, 0, 10, 1, DragDropEffects.Copy, DragDropEffects.Copy) });
				}
				finally
				{
					DropTarget.OnFileDrop -= onFileDrop;
				}
				return paths;
			}
		}

		[Fact]
		public void DroppedFilesAreRaisedEach()
		{
			string[] files = { Path.Combine(Path.GetTempPath(), "a.png"), Path.Combine(Path.GetTempPath(), "folder") };

			Assert.Equal(files, drop(new DataObject(DataFormats.FileDrop, files)));
		}

		[Fact]
		public void DroppedTextIsRaisedAsAFileThatHoldsIt()
		{
			List<string> paths = drop(new DataObject(DataFormats.UnicodeText, "Meet at noon"));

			Assert.Equal("Meet at noon", File.ReadAllText(Assert.Single(paths)));
		}
	}
}
