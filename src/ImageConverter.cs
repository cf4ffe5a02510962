/*
 * Maps a task status to a 24-pixel status icon loaded from the application's resources. Running,
 * any unlisted status and a value that is not a TaskStatus, whose cast fails, all give null, so no
 * image is shown.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace PelriVik
{
    [ValueConversion(typeof(TaskStatus), typeof(object))]
    public class ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if ((TaskStatus)value == TaskStatus.Running)
                    return null;

                if ((TaskStatus)value == TaskStatus.Failed)
                    return new BitmapImage(new Uri("pack://application:,,,/img/error-24.png"));

                if ((TaskStatus)value == TaskStatus.Success)
                    return new BitmapImage(new Uri("pack://application:,,,/img/check-24.png"));

                if ((TaskStatus)value == TaskStatus.Warning)
                    return new BitmapImage(new Uri("pack://application:,,,/img/sign_warning-24.png"));

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
