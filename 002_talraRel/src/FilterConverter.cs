using System;
using System.Globalization;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Passes the bound value through the given filter, keeping its type; a value that is not a T
    /// (such as null) is passed as default(T).
    /// </summary>
    public class FilterConverter<T> : IValueConverter
    {
        private readonly Func<T, T> filter;

        public FilterConverter(Func<T, T> filter)
        {
            this.filter = filter;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return filter(value is T input ? input : default(T));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
