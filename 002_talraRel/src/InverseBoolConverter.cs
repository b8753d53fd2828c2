/*
 * Negates a bound boolean in both directions; any value that is not true, including null or a
 * non-bool, becomes true.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace talraRel
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool flag && flag);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool flag && flag);
        }
    }
}
