/*
 * A Xamarin.Forms value converter for one-way bindings: Convert yields a bool, and ConvertBack
 * always throws NotSupportedException.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// True when the bound int? has a value.
    /// </summary>
    public class NullableIntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An int? with a value boxes to a plain int, while an empty one boxes to null and
            // fails this test, so both read correctly.
            return value is int;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
