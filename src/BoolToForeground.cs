/*
 * Picks a text brush from two flags: a checked item gets a fixed opaque colour, an unchecked item
 * under the mouse gets white at alpha 150, and otherwise the colour passed as the parameter.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace PelriVik
{
    [ValueConversion(typeof(bool), typeof(SolidColorBrush))]
    class BoolToForeground : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isChecked = (bool)values[0];
            bool isMouseOver = (bool)values[1];
            if (isChecked)
                return new SolidColorBrush(Color.FromArgb(255, 64, 96, 128));
            else
            {
                if (!isMouseOver)
                {
                    // The parameter must be a Color; any other type makes this cast throw.
                    return new SolidColorBrush((Color)parameter);
                }
                else
                {
                    return new SolidColorBrush(Color.FromArgb(150, 255, 255, 255));
                }

            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
