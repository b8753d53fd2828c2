using Xamarin.Forms;

namespace talraRel
{
    public static class BindingExtensions
    {
        /// <summary>
        /// Binds like the Xamarin.Forms extension of the same form, and returns the object so that
        /// bindings can be chained in an initializer.
        /// </summary>
        public static T SetBinding<T>(this T self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null) where T : BindableObject
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, null, stringFormat));
            return self;
        }
    }
}
