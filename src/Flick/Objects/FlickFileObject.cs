/*
 * Shows a file item on the board as a fixed 256 by 256 card with a type icon and the file name.
 * setupView builds on the base view, re-centres the inherited loading bar, and stacks two labels
 * over the icon: the name, and an initially empty gray line above it. The icon is chosen only from
 * the lowercased file name's ending and loaded from the entry assembly's packed resources.
 */
namespace Flick.Objects {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System;
    using System.Reflection;

    public class FlickFileObject : FlickObject {
        private Image icon;
        private Label fileLbl;
        private Label fromLbl;

        public FlickFileObject(string filename, string id) : base(filename, id) {}

        protected override void setupView() {
            base.setupView();

            View.Width = 256;
            View.Height = 256;
            // The bar becomes 156 px wide and its left edge sits at 128 - 78 = 50, centring it
            // horizontally.
            loadingProgress.Width = View.Width - 100;
            Canvas.SetLeft(loadingProgress, View.Width / 2 - loadingProgress.Width / 2);

            icon = new Image();
            icon.Stretch = Stretch.None;
            icon.Width = 256;
            icon.Height = 256;
            View.Children.Add(icon);

            fileLbl = new Label();
            fileLbl.Content = Filename;
            fileLbl.HorizontalContentAlignment = HorizontalAlignment.Center;
            fileLbl.VerticalContentAlignment = VerticalAlignment.Center;
            fileLbl.Foreground = Brushes.Black;
            fileLbl.FontFamily = new FontFamily("Arial");
            fileLbl.FontSize = 13;
            // The name label sits 44 px above the card's bottom, at 212, and spans 176 px from x =
            // 40, leaving a 40 px margin on each side.
            Canvas.SetTop(fileLbl, icon.Height - 44);
            Canvas.SetLeft(fileLbl, 40);
            fileLbl.Width = icon.Width - 80;
            fileLbl.Height = 30;
            View.Children.Add(fileLbl);

            fromLbl = new Label();
            fromLbl.Content = "";
            fromLbl.HorizontalContentAlignment = HorizontalAlignment.Center;
            fromLbl.VerticalContentAlignment = VerticalAlignment.Center;
            fromLbl.Foreground = Brushes.Gray;
            fromLbl.FontFamily = new FontFamily("Arial");
            fromLbl.FontSize = 11;
            // This second label sits 20 px above the name label, at 192, with the same width and
            // margins, and starts out with no text.
            Canvas.SetTop(fromLbl, icon.Height - 44 - 20);
            Canvas.SetLeft(fromLbl, 40);
            fromLbl.Width = icon.Width - 80;
            fromLbl.Height = 30;
            View.Children.Add(fromLbl);

            // The name is lowercased so that endings match regardless of case, for example
            // "Report.PDF" becomes "report.pdf" and gets the text icon. The groups are tested in
            // order and the first matching ending wins, so archives come after the zipped documents.
            string fname = Filename.ToLower();
            if (fname.EndsWith(".jpg") || fname.EndsWith(".gif") || fname.EndsWith(".png") ||
                fname.EndsWith(".jpeg") || fname.EndsWith(".tiff") || fname.EndsWith(".bmp")) {
                icon.Source = getBitmap("DocumentImage.png");
            } else if (fname.EndsWith(".mp3") || fname.EndsWith(".mpa") || fname.EndsWith(".m4a") || fname.EndsWith(".flac") || fname.EndsWith(".wav") || fname.EndsWith(".ogg")) {
                icon.Source = getBitmap("DocumentAudio.png");
            } else if (fname.EndsWith(".keynote") || fname.EndsWith(".keynote.zip") || fname.EndsWith(".ppt") ||
                fname.EndsWith(".pptx") || fname.EndsWith(".pot") || fname.EndsWith(".pps") || fname.EndsWith(".pptm")) {
                icon.Source = getBitmap("DocumentPresentation.png");
            } else if (fname.EndsWith(".mp4") || fname.EndsWith(".m4v") || fname.EndsWith(".mkv") || fname.EndsWith(".avi") ||
                fname.EndsWith(".flv") || fname.EndsWith(".3gp") || fname.EndsWith(".mpg") || fname.EndsWith(".mpeg")) {
                icon.Source = getBitmap("DocumentMovie.png");
            } else if (fname.EndsWith(".numbers") || fname.EndsWith(".numbers.zip") || fname.EndsWith(".xls") ||
                fname.EndsWith(".xlsx") || fname.EndsWith(".xlsm") || fname.EndsWith(".xlt")) {
                icon.Source = getBitmap("DocumentSpreadsheet.png");
            } else if (fname.EndsWith(".pdf") || fname.EndsWith(".txt") || fname.EndsWith(".rtf") || fname.EndsWith(".rtfd") ||
                fname.EndsWith(".pages") || fname.EndsWith(".pages.zip") || fname.EndsWith(".doc") || fname.EndsWith(".docx") || fname.EndsWith(".docm") || fname.EndsWith(".dot")) {
                icon.Source = getBitmap("DocumentText.png");
            } else if (fname.EndsWith(".zip") || fname.EndsWith(".7z") || fname.EndsWith(".rar") || fname.EndsWith(".gz") || fname.EndsWith(".tar")) {
                icon.Source = getBitmap("DocumentArchive.png");
            } else {
                icon.Source = getBitmap("DocumentGeneric.png");
            }
        }

        private BitmapImage getBitmap(string name) {
            // Builds a pack URI into the Resources folder of the running executable's assembly, so
            // the icons must be compiled into that assembly. For example, "DocumentText.png"
            // resolves under ";component/Resources/DocumentText.png".
            return new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetEntryAssembly().GetName().Name + ";component/Resources/" + name, UriKind.Absolute));
        }
    }
}
