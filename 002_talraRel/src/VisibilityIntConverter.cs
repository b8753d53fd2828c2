/*
 * Maps a bound number to a visibility flag, true only for a non-null value above zero; converting
 * back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Visible when the bound number is above zero.
    /// </summary>
    public class VisibilityIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToInt64 rounds fractions first, so 0.4 becomes 0 and gives false.
            return value != null && System.Convert.ToInt64(value) > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
