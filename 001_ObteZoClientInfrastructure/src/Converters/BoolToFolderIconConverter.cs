/*
 * Turns a nullable boolean into a small list-item icon: true picks the folder image from this
 * assembly's packed resources, and false, null or any non-bool value picks the blank one. The
 * result is built as a bitmap decoded at a fixed height.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ObteZo.ClientInfrastructure.Converters
{
    public class BoolToFolderIconConverter : IValueConverter
    {
        /// <summary>
        /// Pack URI base; file names are appended directly, so it must keep its trailing slash.
        /// </summary>
        private const string kPath = "pack://application:,,,/ObteZo.ClientInfrastructure;component/Images/ListItemIcons/";
        private const string kDefaultIcon = "blank.png";
        private const string kFolderIcon = "folder.png";
        private const int kImageHeight = 16;

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool? isFolder = value as bool?;
            Uri imageUri =
                isFolder.GetValueOrDefault() == true
                    ? new Uri(kPath + kFolderIcon)
                    : new Uri(kPath + kDefaultIcon);

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = imageUri;
            // OnLoad reads the whole image during EndInit, so the source stream is not held
            // afterwards.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            // Only the height is set, so the width scales to keep the aspect ratio.
            bitmapImage.DecodePixelHeight = kImageHeight;
            bitmapImage.EndInit();

            return bitmapImage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
