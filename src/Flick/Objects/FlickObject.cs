/*
 * The base of every item on the board. An item keeps its data file, and a state file with its
 * metadata, place and lock, in a folder of its own under %TEMP%\Flick named by its id. The view is
 * a canvas with a loading bar that is dragged with the left mouse button; a quick upward release
 * flicks the item to the device selected in the board's peer panel. Its context menu copies, locks
 * or deletes it.
 */
namespace Flick.Objects {
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using SimpleJson;

    public class FlickObject {
        public delegate void LoadStart();
        public delegate void LoadProgress(long progress, long total);
        public delegate void LoadComplete();

        /// <summary>
        /// The state file beside the data file in the item's folder.
        /// </summary>
        private const string StateFilename = "FlickObject.json";

        /// <summary>
        /// A press becomes a drag once the mouse has moved this many pixels.
        /// </summary>
        private const double DragDistance = 5;

        /// <summary>
        /// A drag released while moving upwards faster than this, in pixels per millisecond, is a
        /// flick.
        /// </summary>
        private const double FlickSpeed = 1.0;

        private static Random random = new Random();

        public string Id { get; private set; }
        public string Filename { get; private set; }
        public bool Locked { get; protected set; }
        public Canvas View { get; protected set; }
        public Flicktop Flicktop;

        protected ProgressBar loadingProgress;
        protected ContextMenu unlockedMenu;
        protected ContextMenu lockedMenu;
        protected bool isMouseDown;
        protected bool isDragging;
        protected bool isMenuOpen;
        protected bool deleted;

        private Dictionary<string, string> metadata = new Dictionary<string, string>();
        private double savedLeft;
        private double savedTop;
        private Point mouseDownPoint;
        private double dragStartLeft;
        private double dragStartTop;
        private Point lastMovePoint;
        private int lastMoveTime;
        private double speedY;
        private FlickPeer sendingPeer;

        public FlickObject(string filename, string id) {
            Filename = filename;
            Id = id;
        }

        /// <summary>
        /// A new item added on this device, with a new id. This device is recorded as its creator.
        /// </summary>
        public static FlickObject CreateFromFilename(string filename) {
            FlickObject obj = CreateFromFilenameAndID(filename, Guid.NewGuid().ToString());
            obj.SetMetadata("flick.creator", Server.Name);
            return obj;
        }

        /// <summary>
        /// Text files become notes, the pictures that WPF decodes become images, and anything else
        /// a file card.
        /// </summary>
        public static FlickObject CreateFromFilenameAndID(string filename, string id) {
            string fname = filename.ToLower();
            if (fname.EndsWith(".txt")) {
                return new FlickNoteObject(filename, id);
            } else if (fname.EndsWith(".jpg") || fname.EndsWith(".jpeg") || fname.EndsWith(".png") || fname.EndsWith(".gif") || fname.EndsWith(".bmp")) {
                return new FlickImageObject(filename, id);
            }
            return new FlickFileObject(filename, id);
        }

        /// <summary>
        /// Reads back an item saved in the given folder, or gives null when the folder holds no
        /// state file.
        /// </summary>
        public static FlickObject LoadExisting(string folder) {
            string path = Path.Combine(folder, StateFilename);
            if (!File.Exists(path)) {
                return null;
            }
            JsonObject state = (JsonObject)SimpleJson.DeserializeObject(File.ReadAllText(path));
            FlickObject obj = CreateFromFilenameAndID(state.GetString("filename"), Path.GetFileName(folder));
            foreach (KeyValuePair<string, object> pair in (JsonObject)state.GetValue("metadata")) {
                obj.metadata[pair.Key] = (string)pair.Value;
            }
            obj.savedLeft = Convert.ToDouble(state.GetValue("left"), CultureInfo.InvariantCulture);
            obj.savedTop = Convert.ToDouble(state.GetValue("top"), CultureInfo.InvariantCulture);
            obj.Locked = (bool)state.GetValue("locked");
            return obj;
        }

        public string GetDataFolder() {
            return Path.Combine(Path.GetTempPath(), "Flick", Id);
        }

        public string GetDataFile() {
            return Path.Combine(GetDataFolder(), Filename);
        }

        /// <summary>
        /// The short key "cr" is stored under its full name, "flick.creator". Once the item is on
        /// the board, every change is saved.
        /// </summary>
        public virtual void SetMetadata(string key, string value) {
            if (key.Equals("cr")) {
                key = "flick.creator";
            }
            metadata[key] = value;
            if (Flicktop != null) {
                save();
            }
        }

        public string GetMetadata(string key) {
            string value;
            if (metadata.TryGetValue(key, out value)) {
                return value;
            }
            return "";
        }

        public Dictionary<string, string> GetMetadata() {
            return new Dictionary<string, string>(metadata);
        }

        public double GetMetadataAsDouble(string key) {
            double value;
            if (double.TryParse(GetMetadata(key), out value)) {
                return value;
            }
            return 0;
        }

        public virtual double Ratio {
            get {
                return 1;
            }
        }

        public virtual double Rotation {
            get {
                return 0;
            }
        }

        /// <summary>
        /// Writes the metadata, with the width as "flick.width", the place on the board and the lock
        /// to the state file. The place is the one set, which a running animation does not change
        /// until it ends. A deleted item is not saved again.
        /// </summary>
        protected void save() {
            if (deleted) {
                return;
            }
            metadata["flick.width"] = View.Width.ToString();

            JsonObject meta = new JsonObject();
            foreach (KeyValuePair<string, string> pair in metadata) {
                meta.Add(pair.Key, pair.Value);
            }
            JsonObject state = new JsonObject();
            state.Add("filename", Filename);
            state.Add("left", View.ReadLocalValue(Canvas.LeftProperty));
            state.Add("top", View.ReadLocalValue(Canvas.TopProperty));
            state.Add("locked", Locked);
            state.Add("metadata", meta);

            try {
                Directory.CreateDirectory(GetDataFolder());
                File.WriteAllText(Path.Combine(GetDataFolder(), StateFilename), state.ToString());
            } catch (Exception e) {
                Debug.WriteLine("State could not be saved: " + Id + " " + Filename + ", " + e.ToString());
            }
        }

        /// <summary>
        /// Copies the file into the data folder on a background thread, reporting to the loading
        /// bar on the UI thread.
        /// </summary>
        public void copyFromFile(string path) {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_copyFromFile), path);
        }

        private void _copyFromFile(object state) {
            Application.Current.Dispatcher.Invoke(new LoadStart(onLoadStart));
            try {
                Directory.CreateDirectory(GetDataFolder());
                using (FileStream inStream = File.OpenRead((string)state))
                using (FileStream outStream = File.Create(GetDataFile())) {
                    long total = inStream.Length;
                    long progress = 0;
                    byte[] buffer = new byte[0x020000];
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    int bytesRead;
                    while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0) {
                        outStream.Write(buffer, 0, bytesRead);
                        progress += bytesRead;
                        if (stopwatch.ElapsedMilliseconds > 200) {
                            stopwatch.Restart();
                            Application.Current.Dispatcher.BeginInvoke(new LoadProgress(onLoadProgress), progress, total);
                        }
                    }
                }
            } catch (Exception e) {
                Debug.WriteLine("File could not be copied: " + Id + " " + Filename + ", " + e.ToString());
            }
            Application.Current.Dispatcher.Invoke(new LoadComplete(onLoadComplete));
        }

        public void onLoadStart() {
            loadingProgress.Value = 0;
            loadingProgress.Visibility = Visibility.Visible;
        }

        public void onLoadProgress(long progress, long total) {
            loadingProgress.Maximum = total;
            loadingProgress.Value = progress;
        }

        public virtual void onLoadComplete() {
            loadingProgress.Visibility = Visibility.Hidden;
            save();
        }

        public void setupViews() {
            setupView();
            setupMenu();
        }

        /// <summary>
        /// The base view is a 256 by 256 canvas whose transparent background catches clicks
        /// anywhere on it, with a hidden loading bar across its middle.
        /// </summary>
        protected virtual void setupView() {
            View = new Canvas();
            View.Width = 256;
            View.Height = 256;
            View.Background = Brushes.Transparent;

            loadingProgress = new ProgressBar();
            loadingProgress.Width = View.Width - 40;
            loadingProgress.Height = 12;
            loadingProgress.Visibility = Visibility.Hidden;
            Canvas.SetLeft(loadingProgress, 20);
            Canvas.SetTop(loadingProgress, View.Height / 2 - loadingProgress.Height / 2);
            Panel.SetZIndex(loadingProgress, 1);
            View.Children.Add(loadingProgress);

            View.MouseLeftButtonDown += new MouseButtonEventHandler(onMouseLeftDown);
            View.MouseMove += new MouseEventHandler(onMouseMove);
            View.MouseLeftButtonUp += new MouseButtonEventHandler(onMouseLeftUp);
        }

        protected virtual void setupMenu() {
            unlockedMenu = new ContextMenu();
            unlockedMenu.Items.Add(createMenuItem("Copy", onCopyClick));
            unlockedMenu.Items.Add(createMenuItem("Lock", onLockClick));
            unlockedMenu.Items.Add(createMenuItem("Delete", onDeleteClick));

            lockedMenu = new ContextMenu();
            lockedMenu.Items.Add(createMenuItem("Copy", onCopyClick));
            lockedMenu.Items.Add(createMenuItem("Unlock", onUnlockClick));

            foreach (ContextMenu menu in new ContextMenu[] { unlockedMenu, lockedMenu }) {
                menu.Opened += new RoutedEventHandler(onMenuOpened);
                menu.Closed += new RoutedEventHandler(onMenuClosed);
            }
            View.ContextMenu = Locked ? lockedMenu : unlockedMenu;
        }

        private MenuItem createMenuItem(string header, RoutedEventHandler onClick) {
            MenuItem item = new MenuItem();
            item.Header = header;
            item.Click += onClick;
            return item;
        }

        private void onMenuOpened(object sender, RoutedEventArgs args) {
            isMenuOpen = true;
        }

        private void onMenuClosed(object sender, RoutedEventArgs args) {
            isMenuOpen = false;
        }

        /// <summary>
        /// Copy places the data file on the clipboard as a file.
        /// </summary>
        protected virtual void onCopyClick(object sender, EventArgs args) {
            try {
                StringCollection files = new StringCollection();
                files.Add(GetDataFile());
                System.Windows.Forms.Clipboard.SetFileDropList(files);
            } catch (Exception) {}
        }

        private void onLockClick(object sender, RoutedEventArgs args) {
            setLocked(true);
        }

        private void onUnlockClick(object sender, RoutedEventArgs args) {
            setLocked(false);
        }

        private void setLocked(bool locked) {
            Locked = locked;
            View.ContextMenu = Locked ? lockedMenu : unlockedMenu;
            save();
        }

        private void onDeleteClick(object sender, RoutedEventArgs args) {
            Delete(0, true);
        }

        /// <summary>
        /// An item restored at start goes back to its saved place, and its data, already on disk,
        /// is loaded.
        /// </summary>
        public void onAddToFlicktop(Flicktop flicktop) {
            Flicktop = flicktop;
            Canvas.SetLeft(View, savedLeft);
            Canvas.SetTop(View, savedTop);
            Panel.SetZIndex(View, flicktop.nextZIndex++);
            onLoadComplete();
        }

        /// <summary>
        /// A new item appears near the middle of the board after the delay, in milliseconds. One
        /// from another device comes in from the top edge, any other fades in.
        /// </summary>
        public void onAddToFlicktop(Flicktop flicktop, bool fromExternalSource, long delay) {
            Flicktop = flicktop;
            double left = (flicktop.mainCanvas.Width - View.Width) / 2 + random.Next(-100, 100);
            double top = (flicktop.mainCanvas.Height - View.Height) / 2 + random.Next(-100, 100);
            Canvas.SetLeft(View, left);
            if (fromExternalSource) {
                animateView(Canvas.TopProperty, -View.Height, top, delay, 400, null);
            } else {
                Canvas.SetTop(View, top);
                animateView(UIElement.OpacityProperty, 0, 1, delay, 200, null);
            }
        }

        /// <summary>
        /// Moves the item back onto the board when it lies outside it.
        /// </summary>
        public void checkPosition() {
            double left = Canvas.GetLeft(View);
            double top = Canvas.GetTop(View);
            double newLeft = Math.Max(0, Math.Min(left, Flicktop.mainCanvas.Width - View.Width));
            double newTop = Math.Max(0, Math.Min(top, Flicktop.mainCanvas.Height - View.Height));
            if (newLeft != left || newTop != top) {
                Canvas.SetLeft(View, newLeft);
                Canvas.SetTop(View, newTop);
                save();
            }
        }

        /// <summary>
        /// Sets the property to its final value, then animates it there: it holds the start value
        /// for the delay and moves to the final value during the duration, both in milliseconds.
        /// </summary>
        private void animateView(DependencyProperty property, double from, double to, long delay, long duration, EventHandler onCompleted) {
            View.SetValue(property, to);
            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + Math.Max(duration, 1))), new QuadraticEase()));
            animation.FillBehavior = FillBehavior.Stop;
            if (onCompleted != null) {
                animation.Completed += onCompleted;
            }
            View.BeginAnimation(property, animation);
        }

        /// <summary>
        /// The press is handled, so the board's own click does not hide the board, and brings the
        /// item to the front.
        /// </summary>
        protected virtual void onMouseLeftDown(object sender, MouseButtonEventArgs args) {
            args.Handled = true;
            Panel.SetZIndex(View, Flicktop.nextZIndex++);
            isMouseDown = true;
            isDragging = false;
            mouseDownPoint = args.GetPosition(Flicktop.mainCanvas);
            lastMovePoint = mouseDownPoint;
            lastMoveTime = Environment.TickCount;
            speedY = 0;
            dragStartLeft = Canvas.GetLeft(View);
            dragStartTop = Canvas.GetTop(View);
            View.CaptureMouse();
        }

        /// <summary>
        /// Moving further than DragDistance starts a drag. The vertical speed is measured between
        /// timer ticks for the flick; a locked item does not move.
        /// </summary>
        protected virtual void onMouseMove(object sender, MouseEventArgs args) {
            if (!isMouseDown) {
                return;
            }
            Point pt = args.GetPosition(Flicktop.mainCanvas);
            if (!isDragging) {
                if (Math.Abs(pt.X - mouseDownPoint.X) < DragDistance && Math.Abs(pt.Y - mouseDownPoint.Y) < DragDistance) {
                    return;
                }
                isDragging = true;
            }
            args.Handled = true;

            int now = Environment.TickCount;
            if (now != lastMoveTime) {
                speedY = (pt.Y - lastMovePoint.Y) / (now - lastMoveTime);
                lastMovePoint = pt;
                lastMoveTime = now;
            }

            if (!Locked) {
                Canvas.SetLeft(View, dragStartLeft + pt.X - mouseDownPoint.X);
                Canvas.SetTop(View, dragStartTop + pt.Y - mouseDownPoint.Y);
            }
        }

        /// <summary>
        /// Ends the press. A drag released while still moving quickly upwards is a flick; any other
        /// release keeps the new place.
        /// </summary>
        protected virtual void onMouseLeftUp(object sender, MouseButtonEventArgs args) {
            if (!isMouseDown) {
                return;
            }
            args.Handled = true;
            View.ReleaseMouseCapture();
            bool flicked = isDragging && !Locked && speedY < -FlickSpeed && Environment.TickCount - lastMoveTime < 100;
            isMouseDown = false;
            isDragging = false;
            if (flicked) {
                flick();
            } else {
                save();
            }
        }

        /// <summary>
        /// Sends the item to the selected device: it flies up off the board and comes back to the
        /// place where the drag began, which is still the saved one, when the send ends. With no
        /// device selected it just comes back.
        /// </summary>
        private void flick() {
            sendingPeer = Flicktop.targetPanel.SelectedPeer;
            if (sendingPeer == null) {
                comeBack();
                return;
            }
            animateView(Canvas.TopProperty, Canvas.GetTop(View), -View.Height - View.Width, 0, 300, null);
            sendingPeer.sendObject(this, new FlickSocket.SendComplete(onSendComplete), new FlickSocket.SendFailed(onSendFailed));
        }

        private void comeBack() {
            animateView(Canvas.LeftProperty, Canvas.GetLeft(View), dragStartLeft, 0, 300, null);
            animateView(Canvas.TopProperty, Canvas.GetTop(View), dragStartTop, 0, 300, null);
        }

        private void onSendComplete(FlickObject obj, FlickSocket connection) {
            comeBack();
        }

        private void onSendFailed(FlickObject obj, FlickSocket connection) {
            comeBack();
            MessageBox.Show(Window.GetWindow(View), "\"" + Filename + "\" could not be sent to " + sendingPeer.Name + ". Please try again.", "Sending failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Removes the item from the board after the delay, in milliseconds, fading it out when
        /// animated, and deletes its data folder. The removal always runs later, so the board's
        /// list of items may be iterated while deleting.
        /// </summary>
        public void Delete(long delay, bool animate) {
            deleted = true;
            animateView(UIElement.OpacityProperty, View.Opacity, 0, delay, animate ? 200 : 0, new EventHandler(onDeleteComplete));
        }

        private void onDeleteComplete(object sender, EventArgs args) {
            Flicktop.onRemoveFlickObject(this);
            try {
                Directory.Delete(GetDataFolder(), true);
            } catch (Exception e) {
                Debug.WriteLine("Data could not be deleted: " + Id + " " + Filename + ", " + e.ToString());
            }
        }
    }
}
