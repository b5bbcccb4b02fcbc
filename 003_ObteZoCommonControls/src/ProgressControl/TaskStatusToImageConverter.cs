/*
 * Turns a task status into a resource path for a PNG named after the status text: status X gives
 * .../ProgressControl/Images/X.png.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObteZo.CommonControls.ProgressControl
{
    public class TaskStatusToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // The value must not be null, and for an enum ToString gives the member name.
            string status = value.ToString();
            string imageSource = string.Format("/ObteZo.CommonControls;component/ProgressControl/Images/{0}.png", status);
            return imageSource;
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            // The converter works one way only, from status to image path.
            throw new NotImplementedException();
        }
    }
}
