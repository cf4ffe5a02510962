using System;
using System.Text;
using System.Windows.Data;

namespace PelriVik
{
    /// <summary>
    /// This is a wrapper converter which takes in two other converters so that
    /// you can apply a second conversion after going through another converter.
    /// This converter string multiple converters together either in the Value path
    /// or through a parameter value.
    /// </summary>
    /// <example>
    /// <converters:CombiningConverter x:Key="multi" Converter1="{StaticResource strConv}" Converter2="{StaticResource trimConv}" />
    /// 
    /// <TextBlock Text="{Binding Source={StaticResource src}, Path=Value,
    ///                           Converter={StaticResource multi}}" />
    /// </example>   
    public class CombiningConverter : IValueConverter
    {
        public IValueConverter Converter1 { get; set; }
        public IValueConverter Converter2 { get; set; }

        /// <summary>
        /// Converter1's output feeds Converter2. Both receive the same targetType and parameter, so
        /// Converter1 sees the final target type, not an intermediate one. Both properties must be
        /// set before binding; the conversion is one-way only.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object temp = Converter1.Convert(value, targetType, parameter, culture);
            return Converter2.Convert(temp, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
