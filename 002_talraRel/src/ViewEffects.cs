/*
 * Attached bindable properties for view shadows. Setting HasShadow to true adds one ShadowEffect,
 * and setting it to false removes one. Size, opacity and colour are only stored on the view;
 * nothing here reads them. The Set extension methods are shortcuts for SetValue.
 */
using System.Linq;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Attached shadow settings; HasShadow adds or removes the ShadowEffect on the view.
    /// </summary>
    public static class ViewEffects
    {
        public static readonly BindableProperty HasShadowProperty = BindableProperty.CreateAttached(
            "HasShadow", typeof(bool), typeof(ViewEffects), false,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                // Attached to anything but a View, the value is stored, but no effect is added or
                // removed.
                if (!(bindable is View view))
                {
                    return;
                }

                // Looking for an existing effect first avoids adding a second ShadowEffect when
                // one is already present.
                var effect = view.Effects.FirstOrDefault(x => x is ShadowEffect);
                if ((bool)newValue && effect == null)
                {
                    view.Effects.Add(new ShadowEffect());
                }
                else if (!(bool)newValue && effect != null)
                {
                    // Only the first ShadowEffect found is removed.
                    view.Effects.Remove(effect);
                }
            });

        /// <summary>
        /// Defaults are zero size, zero opacity and Color.Default.
        /// </summary>
        public static readonly BindableProperty ShadowSizeProperty = BindableProperty.CreateAttached(
            "ShadowSize", typeof(double), typeof(ViewEffects), 0.0);

        public static readonly BindableProperty ShadowOpacityProperty = BindableProperty.CreateAttached(
            "ShadowOpacity", typeof(double), typeof(ViewEffects), 0.0);

        public static readonly BindableProperty ShadowColorProperty = BindableProperty.CreateAttached(
            "ShadowColor", typeof(Color), typeof(ViewEffects), Color.Default);

        /// <summary>
        /// Called without a value, it turns the shadow on.
        /// </summary>
        public static void SetHasShadow(this View view, bool value = true)
        {
            view.SetValue(HasShadowProperty, value);
        }

        public static void SetShadowSize(this View view, double value)
        {
            view.SetValue(ShadowSizeProperty, value);
        }

        public static void SetShadowOpacity(this View view, double value)
        {
            view.SetValue(ShadowOpacityProperty, value);
        }

        public static void SetShadowColor(this View view, Color value)
        {
            view.SetValue(ShadowColorProperty, value);
        }
    }
}
