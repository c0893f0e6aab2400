/*
 * Shows a picture item that can be resized with the mouse wheel and rotated by dragging with Alt
 * held. The view starts as a gray placeholder sized from stored width and aspect-ratio metadata.
 * Once the base class reports that the data has loaded, the bitmap is decoded, its real ratio is
 * stored and the view is resized through layout. Rotation is applied by a RotateTransform around
 * the view's centre and persisted in radians, while the short keys w, rt and ra are mapped to
 * their full flick.* names before storage.
 */
namespace Flick.Objects {
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System.Windows.Input;
    using System.Diagnostics;
    using System;
    using System.Reflection;

    public class FlickImageObject : FlickObject {
        private Image imgView;
        private RotateTransform rotateTransform;
        /// <summary>
        /// These fields hold the state of one Alt-drag rotation, from button press to release.
        /// </summary>
        protected bool isRotating;
        protected double rotateCenterX;
        protected double rotateCenterY;
        /// <summary>
        /// Pointer angle minus the current transform angle at press time, in degrees, so that the
        /// rotation continues from the current angle without a jump.
        /// </summary>
        protected double rotationStartValue;

        public FlickImageObject(string filename, string id) : base(filename, id) {}

        protected override void setupView() {
            base.setupView();

            // Only a positive stored width replaces the base size. The height then follows from
            // Ratio, for example width 400 with ratio 0.75 gives height 300.
            int width = (int)GetMetadataAsDouble("flick.width");
            if (width > 0) {
                View.Width = width;
                View.Height = View.Width * Ratio;
            }

            // Rotation is stored in radians but RotateTransform takes degrees, so 1.5708 becomes
            // about 90.
            rotateTransform = new RotateTransform(Rotation * (180.0 / Math.PI));
            rotateTransform.CenterX = View.Width / 2;
            rotateTransform.CenterY = View.Height / 2;
            View.RenderTransform = rotateTransform;

            DropShadowEffect effect = new DropShadowEffect();
            effect.BlurRadius = 10;
            effect.RenderingBias = RenderingBias.Performance;
            effect.Color = Color.FromArgb(100, 0, 0, 0);
            effect.ShadowDepth = 0;
            View.Effect = effect;

            imgView = new Image();
            imgView.Source = getBitmap("ImagePlaceholder.png");
            imgView.Stretch = Stretch.None;
            View.Children.Add(imgView);

            View.Background = Brushes.LightGray;

            // layout must run only after imgView and rotateTransform exist, because it sizes both.
            layout();

            View.MouseWheel += new MouseWheelEventHandler(onMouseWheel);
        }

        /// <summary>
        /// Keeps the image, the rotation centre and the loading bar matched to the view size. It
        /// must be called after every change to View.Width or View.Height.
        /// </summary>
        private void layout() {
            imgView.Width = View.Width;
            imgView.Height = View.Height;
            rotateTransform.CenterX = View.Width / 2;
            rotateTransform.CenterY = View.Height / 2;
            loadingProgress.Width = View.Width - 40;
            Canvas.SetTop(loadingProgress, View.Height - 40);
        }

        private BitmapImage getBitmap(string name) {
            return new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().GetName().Name + ";component/Resources/" + name, UriKind.Absolute));
        }

        public override void onLoadComplete() {
            base.onLoadComplete();

            try {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(GetDataFile());
                // OnLoad reads the whole image while EndInit runs, so the data file is not kept
                // open afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.DownloadCompleted += new EventHandler(onDownloadComplete);

                imgView.Source = bitmap;
                imgView.Stretch = Stretch.UniformToFill;

                // A bitmap that has already been decoded reports a width, so the ratio update runs
                // at once instead of waiting for DownloadCompleted.
                if (bitmap.Width >= 1) {
                    onDownloadComplete(bitmap, null);
                }

            } catch (Exception e) {
                Debug.WriteLine("File could not be loaded: " + Id + " " + Filename + ", " + e.ToString());
            }
        }

        protected void onDownloadComplete(object sender, EventArgs e) {
            BitmapImage img = (BitmapImage)sender;
            // The ratio is height over width, for example 0.75 for an 800 by 600 picture. Storing
            // it lets the next setupView size the view correctly before the image loads.
            double ratio = img.Height / img.Width;
            SetMetadata("flick.ratio", ratio.ToString());

            View.Height = View.Width * ratio;
            layout();

            // Removes the gray placeholder background now that the real image fills the view.
            View.Background = Brushes.Transparent;
        }

        /// <summary>
        /// The short keys and the full names end up under the same stored key, for example "w"
        /// becomes "flick.width".
        /// </summary>
        public override void SetMetadata(string key, string value) {
            if (key.Equals("w")) {
                key = "flick.width";
            } else if (key.Equals("rt")) {
                key = "flick.rotation";
            } else if (key.Equals("ra")) {
                key = "flick.ratio";
            }

            base.SetMetadata(key, value);
        }

        public override double Ratio {
            get {
                double r = GetMetadataAsDouble("flick.ratio");
                if (r > 0) {
                    return r;
                }
                // With no positive stored ratio the view is treated as square.
                return 1;
            }
        }

        public override double Rotation {
            get {
                return GetMetadataAsDouble("flick.rotation");
            }
        }

        protected void onMouseWheel(object sender, MouseWheelEventArgs args) {
            if (Locked) {
                return;
            }

            // The wheel delta is added straight to the width in pixels, so one notch of 120 widens
            // the view by 120. The result is clamped to between 128 and 1280.
            double w = (int) (View.Width + args.Delta);
            if (w < 128) {
                w = 128;
            } else if (w > 1280) {
                w = 1280;
            }
            double h = w * Ratio;

            // The resize keeps the centre fixed. For example, left 100 and width 200 give centre
            // 200, so a new width of 320 moves the left edge to 40.
            int centerX = (int) (Canvas.GetLeft(View) + View.Width / 2);
            int centerY = (int) (Canvas.GetTop(View) + View.Height / 2);
            View.Width = w;
            View.Height = h;
            Canvas.SetLeft(View, centerX - w / 2);
            Canvas.SetTop(View, centerY - h / 2);
            layout();

            save();
        }

        /// <summary>
        /// Mouse capture keeps move events coming while the pointer leaves the view. A locked item
        /// still swallows Alt-clicks, so they never start a drag.
        /// </summary>
        protected override void onMouseLeftDown(object sender, MouseButtonEventArgs args) {
            if (Keyboard.IsKeyDown(Key.LeftAlt)) {
                args.Handled = true;

                if (Locked) {
                    return;
                }

                View.CaptureMouse();
                Point pt = args.GetPosition(Flicktop.mainCanvas);
                rotateCenterX = Canvas.GetLeft(View) + View.Width / 2;
                rotateCenterY = Canvas.GetTop(View) + View.Height / 2;
                isRotating = true;
                double xDiff = pt.X - rotateCenterX;
                double yDiff = pt.Y - rotateCenterY;
                double ang = Math.Atan2(yDiff, xDiff) * 180.0 / Math.PI;
                rotationStartValue = ang - rotateTransform.Angle;
            } else {
                base.onMouseLeftDown(sender, args);
            }
        }

        /// <summary>
        /// The angle is measured around the centre recorded on press. Results within 5 degrees of a
        /// multiple of 90 between -360 and 360 snap to it, for example 87 becomes 90 while 80 stays
        /// 80.
        /// </summary>
        protected override void onMouseMove(object sender, MouseEventArgs args) {
            if (!isRotating) {
                base.onMouseMove(sender, args);
                return;
            }
            args.Handled = true;

            Point pt = args.GetPosition(Flicktop.mainCanvas);
            double xDiff = pt.X - rotateCenterX;
            double yDiff = pt.Y - rotateCenterY;
            double ang = Math.Atan2(yDiff, xDiff) * 180.0 / Math.PI;
            double newAng = ang - rotationStartValue;

            if (newAng >= -5 && newAng <= 5) {
                newAng = 0;
            } else if (newAng >= 85 && newAng <= 95) {
                newAng = 90;
            } else if (newAng >= -95 && newAng <= -85) {
                newAng = -90;
            } else if (newAng >= 175 && newAng <= 185) {
                newAng = 180;
            } else if (newAng >= -185 && newAng <= -175) {
                newAng = -180;
            } else if (newAng >= 265 && newAng <= 275) {
                newAng = 270;
            } else if (newAng >= -275 && newAng <= -265) {
                newAng = -270;
            } else if (newAng >= 355 && newAng <= 365) {
                newAng = 360;
            } else if (newAng >= -365 && newAng <= -355) {
                newAng = -360;
            }

            rotateTransform.Angle = newAng;
        }

        protected override void onMouseLeftUp(object sender, MouseButtonEventArgs args) {
            if (!isRotating) {
                base.onMouseLeftUp(sender, args);
                return;
            }
            args.Handled = true;

            View.ReleaseMouseCapture();
            isRotating = false;

            // The angle is saved in radians, for example 90 degrees is saved as about 1.5708.
            SetMetadata("flick.rotation", (rotateTransform.Angle * Math.PI / 180.0).ToString());
        }
    }
}
