using System;
using System.Globalization;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Converts with the given function; a value that is not a TIn (such as null) is passed as
    /// default(TIn).
    /// </summary>
    public class TemplateConverter<TIn, TOut> : IValueConverter
    {
        private readonly Func<TIn, TOut> convert;

        public TemplateConverter(Func<TIn, TOut> convert)
        {
            this.convert = convert;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return convert(value is TIn input ? input : default(TIn));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
