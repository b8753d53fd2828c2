/*
 * One-way converter giving a value's text in upper case under the current culture, or null for
 * null; converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace talraRel
{
    public class UppercaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString().ToUpper();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
