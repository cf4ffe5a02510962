/*
 * Turns true into full opacity and false into none; converting back, any nonzero value counts as
 * true.
 */
using System;
using System.Windows.Data;

namespace PelriVik
{
    [ValueConversion(typeof(bool), typeof(float))]
    class BoolToOpacity : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? 1.0f : 0.0f;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (float)value != 0f;
        }

    }
}
