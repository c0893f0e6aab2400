using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FormUtils;

namespace Flick
{
	// A thin strip along the top edge of each screen that never takes the focus and accepts drops.
	// Whatever is dropped on it is handed on as a path.
	public static class DropTarget
	{
		// Height of the strip in pixels
		private const int StripHeight = 3;
		
		// Events
		public delegate void FileDrop(string path);
		public static event FileDrop OnFileDrop;
		
		// Shows a strip on each screen
		public static void Start()
		{
			foreach (Screen screen in Screen.AllScreens)
			{
				DropStrip strip = new DropStrip();
				strip.Bounds = new Rectangle(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, StripHeight);
				strip.Show();
			}
		}
		
		// Raises each dropped file or folder, or dropped text as a file that holds it (called on the UI thread)
		private static void onDrop(IDataObject data)
		{
			if (data.GetDataPresent(DataFormats.FileDrop))
			{
				foreach (string path in (string[])data.GetData(DataFormats.FileDrop))
				{
					raiseFileDrop(path);
				}
			}
			else if (data.GetDataPresent(DataFormats.UnicodeText, true))
			{
				string path = Path.Combine(Path.GetTempPath(), "Text.txt");
				File.WriteAllText(path, (string)data.GetData(DataFormats.UnicodeText, true));
				raiseFileDrop(path);
			}
		}
		
		private static void raiseFileDrop(string path)
		{
			if (OnFileDrop != null)
			{
				OnFileDrop(path);
			}
		}
		
		// The strip itself: a borderless, almost invisible, topmost window
		private class DropStrip : UnfocusableForm
		{
			public DropStrip()
			{
				this.StartPosition = FormStartPosition.Manual;
				this.ShowInTaskbar = false;
				this.TopMost = true;
				this.Opacity = 0.01;
				this.AllowDrop = true;
			}
			
			protected override bool ShowWithoutActivation
			{
				get
				{
					return true;
				}
			}
			
			protected override void OnDragEnter(DragEventArgs e)
			{
				if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.UnicodeText, true))
				{
					e.Effect = DragDropEffects.Copy;
				}
				base.OnDragEnter(e);
			}
			
			protected override void OnDragDrop(DragEventArgs e)
			{
				onDrop(e.Data);
				base.OnDragDrop(e);
			}
		}
	}
}
