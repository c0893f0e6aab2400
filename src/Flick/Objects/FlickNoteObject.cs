/*
 * Shows a text note whose text is read from its data file after loading and written back on every
 * change. The text box stays inert until a click that is not a drag turns on editing and shows a
 * Done bar; clicking Done turns editing off. Saves are queued on the dispatcher, and a pending
 * save is dropped when a newer one arrives. Each save checks again whether the whole text parses
 * as an absolute URI, which enables or disables Open URL in both context menus.
 */
namespace Flick.Objects {
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Input;
    using System.Windows.Threading;
    using System.Diagnostics;

    public class FlickNoteObject : FlickObject {
        private TextBox textBox;
        private Label stopEditingLabel;
        
        protected MenuItem unlockedOpenUrlMenuItem;
        protected MenuItem lockedOpenUrlMenuItem;

        /// <summary>
        /// Keeps the most recently queued save so that a newer save can abort it while it is still
        /// pending.
        /// </summary>
        private DispatcherOperation saveTextOperation;

        protected EventArgs lastWheelEvent;

        public FlickNoteObject(string name, string id) : base(name, id) {}

        protected override void setupView() {
            base.setupView();

            View.Width = 320;
            View.Height = 320;
            View.Background = Brushes.Beige;
            loadingProgress.Width = View.Width - 40;
            Canvas.SetTop(loadingProgress, View.Height - 40);

            DropShadowEffect effect = new DropShadowEffect();
            effect.BlurRadius = 10;
            effect.RenderingBias = RenderingBias.Performance;
            effect.Color = Color.FromArgb(100, 0, 0, 0);
            effect.ShadowDepth = 0;
            View.Effect = effect;

            textBox = new TextBox();
            textBox.Width = View.Width;
            textBox.Height = View.Height;
            textBox.Foreground = Brushes.Black;
            textBox.FontSize = 17;
            textBox.Padding = new Thickness(10);
            textBox.IsEnabled = true;
            textBox.TextChanged += new TextChangedEventHandler(onTextChanged);
            textBox.TextWrapping = TextWrapping.Wrap;
            // While not editing, the text box ignores hit tests and focus, so clicks reach View
            // for dragging and for the menus.
            textBox.IsHitTestVisible = false;
            textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            textBox.AcceptsReturn = true;
            textBox.AcceptsTab = true;
            textBox.Focusable = false;
            View.Children.Add(textBox);

            stopEditingLabel = new Label();
            stopEditingLabel.Content = "Done";
            stopEditingLabel.HorizontalContentAlignment = HorizontalAlignment.Center;
            stopEditingLabel.VerticalContentAlignment = VerticalAlignment.Center;
            stopEditingLabel.Foreground = Brushes.Black;
            stopEditingLabel.Background = Brushes.Khaki;
            stopEditingLabel.FontFamily = new FontFamily("Arial");
            stopEditingLabel.FontSize = 15;
            Canvas.SetTop(stopEditingLabel, View.Height - 30);
            stopEditingLabel.Width = View.Width;
            stopEditingLabel.Height = 30;
            stopEditingLabel.Visibility = Visibility.Collapsed;
            stopEditingLabel.MouseLeftButtonDown += new MouseButtonEventHandler(onStopEditing);
            View.Children.Add(stopEditingLabel);

            View.MouseWheel += new MouseWheelEventHandler(onMouseWheel);
        }

        /// <summary>
        /// Open URL is added to both the unlocked and the locked menu, and both items share one
        /// click handler and are enabled together by checkURL.
        /// </summary>
        protected override void setupMenu() {
            base.setupMenu();

            unlockedMenu.Items.Add(new Separator());
            unlockedOpenUrlMenuItem = new MenuItem();
            unlockedOpenUrlMenuItem.Header = "Open URL";
            unlockedOpenUrlMenuItem.Click += new RoutedEventHandler(onOpenURLClick);
            unlockedOpenUrlMenuItem.IsEnabled = false;
            unlockedMenu.Items.Add(unlockedOpenUrlMenuItem);

            lockedMenu.Items.Add(new Separator());
            lockedOpenUrlMenuItem = new MenuItem();
            lockedOpenUrlMenuItem.Header = "Open URL";
            lockedOpenUrlMenuItem.Click += new RoutedEventHandler(onOpenURLClick);
            lockedOpenUrlMenuItem.IsEnabled = false;
            lockedMenu.Items.Add(lockedOpenUrlMenuItem);
        }

        public override void onLoadComplete() {
            base.onLoadComplete();

            try {
                textBox.Text = File.ReadAllText(GetDataFile());
                checkURL();
            } catch (Exception e) {
                Debug.WriteLine("File could not be loaded: " + Id + " " + Filename + ", " + e.ToString());
            }
        }

        protected void onOpenURLClick(Object sender, EventArgs args) {
            try {
                Flicktop.Hide();
                // The entire note text is handed to Process.Start, so the link opens only when the
                // note holds just the address. The board is hidden first.
                Process.Start(textBox.Text);
            } catch (Exception e) {
                MessageBox.Show("There was a problem opening the link. " + e.Message, "Link Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected void onTextChanged(Object sender, TextChangedEventArgs args) {
            saveText();
        }

        public void saveText() {
            if (deleted) {
                return;
            }
            // When text changes quickly, only one save stays pending, so several keystrokes before
            // the dispatcher runs lead to a single write.
            if (saveTextOperation != null && saveTextOperation.Status == DispatcherOperationStatus.Pending) {
                saveTextOperation.Abort();
            }
            saveTextOperation = Application.Current.Dispatcher.BeginInvoke(new EventHandler(_saveText), new object[] { this, null });
        }

        /// <summary>
        /// Rewrites the whole data file with the current text, then refreshes the Open URL items. A
        /// failed write is shown to the user.
        /// </summary>
        private void _saveText(object sender, EventArgs e) {
            try {
                File.WriteAllText(GetDataFile(), textBox.Text);
            } catch (Exception exc) {
                MessageBox.Show(Window.GetWindow(View), "\"" + Filename + "\" could not be saved. " + exc.Message, "Saving failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            checkURL();
        }

        protected void checkURL() {
            Uri uri;
            bool valid = Uri.TryCreate(textBox.Text, UriKind.Absolute, out uri);
            unlockedOpenUrlMenuItem.IsEnabled = valid;
            lockedOpenUrlMenuItem.IsEnabled = valid;
        }

        /// <summary>
        /// The release is ignored unless the press began on this view and no menu is open. A drag
        /// ends normally, while a plain click falls through to enter editing mode.
        /// </summary>
        protected override void onMouseLeftUp(object sender, MouseButtonEventArgs args) {
            if (!isMouseDown || isMenuOpen) {
                return;
            }
            if (isDragging) {
                base.onMouseLeftUp(sender, args);
                return;
            }
            base.onMouseLeftUp(sender, args);

            textBox.IsHitTestVisible = true;
            textBox.Focusable = true;
            // The text box shrinks by 30 px to leave room for the Done bar, for example from 320
            // to 290.
            textBox.Height = View.Height - 30;
            textBox.Focus();
            stopEditingLabel.Visibility = Visibility.Visible;
        }

        protected void onStopEditing(object sender, RoutedEventArgs args) {
            // Marking the press handled keeps the View's own mouse handling from also seeing this
            // click.
            args.Handled = true;

            textBox.IsHitTestVisible = false;
            textBox.Focusable = false;
            textBox.Height = View.Height;
            stopEditingLabel.Visibility = Visibility.Collapsed;
            Keyboard.ClearFocus();
        }

        protected void onMouseWheel(object sender, MouseWheelEventArgs args) {
            // The event sometimes gets called twice, so filter out the second call
            if (lastWheelEvent == args) {
                return;
            }
            lastWheelEvent = args;

            // Raising the same args on the child text box lets it scroll even though it ignores
            // hit tests. The event may then bubble back up to View, where the reference check
            // above stops it.
            textBox.RaiseEvent(args);
        }

        /// <summary>
        /// Copy places the note's text on the clipboard through Windows Forms, and any clipboard
        /// failure is ignored.
        /// </summary>
        protected override void onCopyClick(object sender, EventArgs args) {
            try {
                System.Windows.Forms.Clipboard.SetText(textBox.Text);
            } catch (Exception e) {}
        }
    }
}
