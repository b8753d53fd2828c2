/*
 * Defines two static Label styles for empty-page screens, a title and its body text, on a class
 * that inherits UI.Styles; colors and fonts come from UI's Highlight, Black, FontCondensedBold and
 * FontRegular values.
 */
using Xamarin.Forms;
namespace talraRel
{
    /// <summary>
    /// Styles.
    /// </summary>
    public class Styles : UI.Styles
    {
         /// <summary>
         /// Title style: size 16, bold condensed font in the Highlight color, wrapping at word
         /// boundaries so a long title runs onto more lines instead of being cut.
         /// </summary>
         public static readonly Style LabelEmptyPageTitle = new Style(typeof(Label))
        {
            Setters = {
                new Setter { Property = Label.TextColorProperty, Value = UI.Highlight }, 
                new Setter { Property = Label.FontFamilyProperty, Value = UI.FontCondensedBold }, 
                new Setter { Property = Label.FontSizeProperty, Value = 16 }, 
                new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.WordWrap },
                new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                }
        };

        /// <summary>
        /// Body style: size 14 regular font in black; no line-break mode is set, so the Label
        /// default applies.
        /// </summary>
        public static readonly Style LabelEmptyPageText = new Style(typeof(Label))
{
    Setters = {
                new Setter { Property = Label.TextColorProperty, Value = UI.Black }, 
                new Setter { Property = Label.FontFamilyProperty, Value = UI.FontRegular }, 
                new Setter { Property = Label.FontSizeProperty, Value = 14 }, 
                }
};
}

}
