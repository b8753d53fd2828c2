/*
 * Shows a caller-supplied message as a single label in the default style at size 15, inside a tab
 * padded by 10 on every side.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class GenericMessagePopupTab : SimplePopupTab
    {
        public GenericMessagePopupTab(CustomPage page, string message) : base(page)
        {
            this.Padding = 10;

            var label = new CustomLabel
            {
                Text = message,
                Style = UI.Styles.LabelDefault,
                FontSize = 15
            };

            this.Children.Add(label);
            this.UpdateLayout();
        }
    }
}
