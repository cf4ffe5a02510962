/*
 * Maps a progress value and a maximum to a point on a circle of radius 10 centred at (10,10),
 * starting at the top and moving clockwise on screen. For example, values 25 of 100 give 90°,
 * minus 90 gives 0 rad, so the point is (20,10).
 */
using System.Windows.Data;
using System.Windows;
using System;

namespace PelriVik
{
    class ArcPointConverter : IMultiValueConverter
    {        
        public static Point GetEndPoint(object[] values, double x, double y)
        {
            double currentNumber = (double)values[0];
            double maxNumber = (double)values[1];
            double radius = (double)values[2];


            // A fraction of a full turn in degrees: 0 of 100 gives 0°, 50 of 100 gives 180°.
            double ratio = currentNumber / maxNumber * 360;

            // Shifting by -90° moves the start from the right side to the top; with 0 progress the
            // point is (10,0).
            ratio -= 90;
            ratio = ratio * (Math.PI / 180);

            double endpointX = x + x * Math.Cos(ratio);
            double endpointY = y + y * Math.Sin(ratio);

            return new Point(endpointX, endpointY);
        }
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return GetEndPoint(values, 10, 10);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
