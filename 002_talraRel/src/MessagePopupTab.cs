/*
 * Shows a user note's trimmed text as HTML in a web view and sets the note as the binding context
 * for the generic base tab.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class MessagePopupTab : BindablePopupTab<UserNoteAction, UserNoteModel>
    {
        public MessagePopupTab(CustomPage page, UserNoteModel note) : base(page)
        {
            // A HeightRequest of 1 is only a minimal request, and the vertical FillAndExpand
            // option lets the web view take the remaining height.
            var note_body = new ContentView
            {
                Padding = 10,
                Content = new ExtendedWebView
                {
                    Source = new HtmlWebViewSource { Html = UI.FormatAsHtml(note?.text_trimmed, false) },
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    ShouldOpenExternal = true,
                    HeightRequest = 1
                }
            };

            this.Children.Add(note_body);
            this.BindingContext = note;
        }
    }
}
