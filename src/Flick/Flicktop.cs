/*
 * Builds a borderless, topmost, semi-transparent overlay window that holds a canvas, a peer panel
 * along the top and the dropped items, and toggles it with a global hotkey. Items reach
 * flickObjects and the canvas in three ways: reloaded from subdirectories of the temp "Flick"
 * folder during construction, added locally through AddFile (new note, paste), or received from
 * peers through the Server events. Show and Hide are guarded by isShown and only start fade
 * storyboards; the window itself is hidden when the hide animation completes, and closing it is
 * turned into hiding. Removing the last item hides the overlay and deletes the temp folder.
 */
namespace Flick
{
    using Flick.Objects;
    using Flick.WindowUtils;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;

    public class Flicktop
    {
        private Window mainWindow;
        public Canvas mainCanvas;
        public FlickPeerPanel targetPanel;
        private Storyboard showAnimation;
        private Storyboard hideAnimation;
        public List<FlickObject> flickObjects = new List<FlickObject>();
        private int lastScreen;
        /// <summary>
        /// Each AddFlickObject call takes the next value, so later items stack above earlier ones;
        /// the target panel sits at 1000.
        /// </summary>
        public int nextZIndex = 1;
        private GlobalHotkey hotkey;
        protected bool isShown;
        /// <summary>
        /// Time of the previous add, in ticks, compared against the next add to detect bursts.
        /// </summary>
        private long lastAddTime;
        /// <summary>
        /// Count of consecutive adds that each arrived within 250 ms of the one before; scales the
        /// arrival delay.
        /// </summary>
        private int delayCount;

        public Flicktop()
        {
            // Seeded at construction so the first add is measured against this moment rather than
            // against zero.
            this.lastAddTime = DateTime.Now.Ticks;
            this.mainWindow = new Window();
            this.mainWindow.AllowsTransparency = true;
            this.mainWindow.Background = new SolidColorBrush(Color.FromArgb(100, 50, 50, 50));
            // Starts fully transparent; the show storyboard fades it in from 0 to 1.
            this.mainWindow.Opacity = 0.0;
            this.mainWindow.WindowStyle = WindowStyle.None;
            this.mainWindow.Topmost = true;
            // Escape, a close request and a left click on the window background each hide the
            // overlay.
            this.mainWindow.KeyDown += this.onKeyDown;
            this.mainWindow.Closing += this.onClosing;
            this.mainWindow.MouseLeftButtonDown += this.onMouseLeftClick;
            this.mainWindow.ShowInTaskbar = false;
            this.mainCanvas = new Canvas();
            this.mainWindow.Content = this.mainCanvas;
            this.targetPanel = new FlickPeerPanel();
            this.targetPanel.Width = 320.0;
            this.targetPanel.Height = 50.0;
            this.targetPanel.Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            this.mainCanvas.Children.Add(this.targetPanel);
            Panel.SetZIndex(this.targetPanel, 1000);
            this.showAnimation = new Storyboard();
            this.showAnimation.Completed += this.onShowCompleted;
            // With FillBehavior.Stop the animated values revert once the storyboard ends, which is
            // why onShowCompleted sets Opacity to 1 itself; without that the window would drop
            // back to transparent after fading in.
            this.showAnimation.FillBehavior = FillBehavior.Stop;
            DoubleAnimation showWindowAnimation = new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromMilliseconds(150.0)));
            this.showAnimation.Children.Add(showWindowAnimation);
            Storyboard.SetTarget(showWindowAnimation, this.mainWindow);
            Storyboard.SetTargetProperty(showWindowAnimation, new PropertyPath(UIElement.OpacityProperty));
            // Slides the 50-high panel from fully above the canvas (-50) down to the top edge.
            DoubleAnimation showPanelAnimation = new DoubleAnimation(-50.0, 0.0, new Duration(TimeSpan.FromMilliseconds(150.0)));
            this.showAnimation.Children.Add(showPanelAnimation);
            Storyboard.SetTarget(showPanelAnimation, this.targetPanel);
            Storyboard.SetTargetProperty(showPanelAnimation, new PropertyPath(Canvas.TopProperty));
            this.hideAnimation = new Storyboard();
            this.hideAnimation.Completed += this.onHideCompleted;
            this.hideAnimation.FillBehavior = FillBehavior.Stop;
            DoubleAnimation hideWindowAnimation = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromMilliseconds(150.0)));
            this.hideAnimation.Children.Add(hideWindowAnimation);
            Storyboard.SetTarget(hideWindowAnimation, this.mainWindow);
            Storyboard.SetTargetProperty(hideWindowAnimation, new PropertyPath(UIElement.OpacityProperty));
            // Reverse slide back up to -50 while the window fades out.
            DoubleAnimation hidePanelAnimation = new DoubleAnimation(0.0, -50.0, new Duration(TimeSpan.FromMilliseconds(150.0)));
            this.hideAnimation.Children.Add(hidePanelAnimation);
            Storyboard.SetTarget(hidePanelAnimation, this.targetPanel);
            Storyboard.SetTargetProperty(hidePanelAnimation, new PropertyPath(Canvas.TopProperty));
            this.mainWindow.ContextMenu = new ContextMenu();
            MenuItem item = new MenuItem();
            item.Header = "New Note";
            item.Click += this.onNewNoteClicked;
            this.mainWindow.ContextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = "Paste";
            item.Click += this.onPasteClicked;
            this.mainWindow.ContextMenu.Items.Add(item);
            item = new MenuItem();
            item.Header = "Delete All";
            item.Click += this.onDeleteAllClicked;
            this.mainWindow.ContextMenu.Items.Add(item);
            this.mainWindow.ContextMenu.Items.Add(new Separator());
            item = new MenuItem();
            item.Header = "Hide Flicktop";
            item.Click += this.onHideClicked;
            this.mainWindow.ContextMenu.Items.Add(item);
            try
            {
                // Each subdirectory is treated as one saved item; LoadExisting returning null
                // skips it. A missing folder or any failure is swallowed, which also stops loading
                // the remaining directories.
                string[] directories = Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "Flick"));
                for (int i = 0; i < directories.Length; i++)
                {
                    FlickObject obj = FlickObject.LoadExisting(directories[i]);
                    if (obj != null)
                    {
                        obj.setupViews();
                        this.flickObjects.Add(obj);
                        this.mainCanvas.Children.Add(obj.View);
                        // Uses the overload without the external-source flag or delay, unlike
                        // AddFlickObject.
                        obj.onAddToFlicktop(this);
                    }
                }
            }
            catch (Exception)
            {
            }
            // The hotkey is tied to the main window and simply toggles Show and Hide through
            // onHotkey.
            this.hotkey = new GlobalHotkey(this.mainWindow);
            this.hotkey.OnHotkey += this.onHotkey;
            this.hotkey.RegisterHotkey(0x4003, KeyInterop.VirtualKeyFromKey(Key.H));
            // Static Server events: peers are mirrored into the target panel and incoming files
            // become new items.
            Server.OnPeerConnected += this.onPeerConnected;
            Server.OnPeerDisconnected += this.onPeerDisconnected;
            Server.OnIncomingFile += this.onIncomingFile;
        }

        public void AddFile(string path)
        {
            // Normalises separators and strips trailing backslashes so the last segment is the
            // name; for example "C:/docs/notes/" becomes "C:\docs\notes" with name "notes". With
            // no backslash, or only one at index 0, the whole path is used as the name.
            path = path.Replace('/', '\\');
            while (path.EndsWith(@"\"))
            {
                path = path.Substring(0, path.Length - 1);
            }
            string filename = path;
            int index = path.LastIndexOf('\\');
            if (index > 0)
            {
                filename = path.Substring(index + 1);
            }
            FlickObject fobj = FlickObject.CreateFromFilename(filename);
            // The object is added to the overlay first and only then given the file's contents.
            this.AddFlickObject(fobj, false);
            fobj.copyFromFile(path);
        }

        public void AddFlickObject(FlickObject obj, bool fromExternalSource)
        {
            this.flickObjects.Add(obj);
            obj.setupViews();
            Panel.SetZIndex(obj.View, this.nextZIndex++);
            this.mainCanvas.Children.Add(obj.View);
            long ticks = DateTime.Now.Ticks;
            // Adds less than 250 ms apart get a growing delay: three adds 50 ms apart after a
            // quiet spell get delays 0, 100 and 200 ms.
            if ((ticks - this.lastAddTime) < 250 * TimeSpan.TicksPerMillisecond)
            {
                this.delayCount++;
            }
            else
            {
                this.delayCount = 0;
            }
            this.lastAddTime = ticks;
            obj.onAddToFlicktop(this, fromExternalSource, this.delayCount * 100);
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            // Cancelling keeps the single window alive so it can be shown again.
            args.Cancel = true;
            this.Hide();
        }

        protected void onDeleteAllClicked(object sender, EventArgs args)
        {
            long delay = 0L;
            // Only unlocked items are deleted, each 100 ms after the previous one; locked items
            // don't advance the delay.
            foreach (FlickObject obj in this.flickObjects)
            {
                if (!obj.Locked)
                {
                    obj.Delete(delay, true);
                    delay += 100L;
                }
            }
        }

        private void onHideCompleted(object sender, EventArgs args)
        {
            // The window is hidden only after the fade-out has finished.
            this.mainWindow.Hide();
        }

        protected void onHideClicked(object sender, RoutedEventArgs args)
        {
            this.Hide();
        }

        private void onHotkey(object sender, EventArgs e)
        {
            if (this.isShown)
            {
                this.Hide();
            }
            else
            {
                this.Show();
            }
        }

        protected void onIncomingFile(FlickObject obj, FlickPeer fromPeer)
        {
            // Shows the overlay (no effect if already shown), highlights the sending peer, adds
            // the item as external, then stops any running screen saver.
            this.Show();
            this.targetPanel.setSelectedPeer(fromPeer);
            this.AddFlickObject(obj, true);
            ScreenSaverUtils.KillScreenSaver();
        }

        private void onKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.Escape)
            {
                this.Hide();
                args.Handled = true;
            }
        }

        private void onMouseLeftClick(object sender, MouseButtonEventArgs args)
        {
            this.Hide();
        }

        protected void onNewNoteClicked(object sender, RoutedEventArgs args)
        {
            // Each new note reuses the same fixed temp file, truncated to empty, and then goes
            // through the normal AddFile path.
            string path = Path.Combine(Path.GetTempPath(), "Text.txt");
            File.WriteAllText(path, "");
            this.AddFile(path);
            GoogleAnalytics.SendEvent("buttons", "add_note", "Add note button", 1);
        }

        protected void onPasteClicked(object sender, RoutedEventArgs args)
        {
            this.Paste();
        }

        protected void onPeerConnected(FlickPeer peer)
        {
            this.targetPanel.Add(peer);
        }

        protected void onPeerDisconnected(FlickPeer peer)
        {
            this.targetPanel.Remove(peer);
        }

        public void onRemoveFlickObject(FlickObject fobj)
        {
            this.mainCanvas.Children.Remove(fobj.View);
            this.flickObjects.Remove(fobj);
            // When the last item goes, the overlay hides and the whole temp folder is deleted
            // recursively; failures are ignored.
            if (this.flickObjects.Count == 0)
            {
                this.Hide();
                try
                {
                    Directory.Delete(Path.Combine(Path.GetTempPath(), "Flick"), true);
                }
                catch (Exception)
                {
                }
            }
        }

        private void onShowCompleted(object sender, EventArgs args)
        {
            this.mainWindow.Opacity = 1.0;
        }

        public void Paste()
        {
            // Only the first format found is used, in the order file list, image, text; the
            // analytics event is sent even when the clipboard matched none of them.
            if (Clipboard.ContainsFileDropList())
            {
                foreach (string str in Clipboard.GetFileDropList())
                {
                    this.AddFile(str);
                }
            }
            else if (Clipboard.ContainsImage())
            {
                BitmapSource image = Clipboard.GetImage();
                string path = Path.Combine(Path.GetTempPath(), "Image.png");
                // The image is encoded as PNG to a fixed temp file, overwritten by each paste,
                // before being added like any other file.
                FileStream stream = new FileStream(path, FileMode.Create);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(stream);
                stream.Close();
                this.AddFile(path);
            }
            else if (Clipboard.ContainsText())
            {
                string path = Path.Combine(Path.GetTempPath(), "Text.txt");
                File.WriteAllText(path, Clipboard.GetText());
                this.AddFile(path);
            }
            GoogleAnalytics.SendEvent("data", "paste", "Paste", 1);
        }

        public void Show()
        {
            // Reuses the last screen shown on, which is 0 until Show(int) is first called.
            this.Show(this.lastScreen);
        }

        public void Show(int screen)
        {
            if (!this.isShown)
            {
                this.isShown = true;
                this.mainWindow.Opacity = 0.0;
                // Shown while still transparent, then moved and sized to cover the chosen screen;
                // screen must be a valid index into AllScreens.
                this.mainWindow.Show();
                this.mainWindow.Left = System.Windows.Forms.Screen.AllScreens[screen].Bounds.Left;
                this.mainWindow.Top = System.Windows.Forms.Screen.AllScreens[screen].Bounds.Top;
                this.mainWindow.Width = System.Windows.Forms.Screen.AllScreens[screen].Bounds.Width;
                this.mainWindow.Height = System.Windows.Forms.Screen.AllScreens[screen].Bounds.Height;
                this.mainCanvas.Width = this.mainWindow.Width;
                this.mainCanvas.Height = this.mainWindow.Height;
                // The panel is stretched to the new canvas width before it lays out its peers.
                this.targetPanel.Width = this.mainCanvas.Width;
                this.lastScreen = screen;
                this.showAnimation.Begin();
                this.targetPanel.layout();
                foreach (FlickObject obj in this.flickObjects)
                {
                    // Each item re-checks its position after the canvas has been resized.
                    obj.checkPosition();
                }
                GoogleAnalytics.SendScreenView("Main Screen");
            }
        }

        public void Hide()
        {
            // isShown flips at once, so the next hotkey press shows again even while the fade-out
            // is still running.
            if (this.isShown)
            {
                this.isShown = false;
                this.hideAnimation.Begin();
            }
        }
    }
}
