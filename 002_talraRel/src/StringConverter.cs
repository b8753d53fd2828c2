/*
 * One-way binding converter that turns any value into its text, leaving null as null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Shows any bound value as its text.
    /// </summary>
    public class StringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so use it only on one-way bindings.
            throw new NotSupportedException();
        }
    }
}
