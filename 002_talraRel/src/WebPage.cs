/*
 * Shows a page containing a padded web view, with a CLOSE banner button below it that is visible
 * only when is_modal is true. The web view loads url when it is given; otherwise it renders the
 * text argument as HTML.
 */
using System;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class WebPage : CustomPage
    {
        public WebPage(string url, string title, bool is_modal = false, string text = null)
        {
            Title = title;

            WebViewSource source;
            // url takes precedence over text. If both are null or empty, an HtmlWebViewSource with
            // null Html is used.
            if (!string.IsNullOrEmpty(url))
            {
                source = new UrlWebViewSource { Url = url };
            }
            else
            {
                source = new HtmlWebViewSource { Html = text };
            }

            var webView = new StandardWebView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Source = source
            };

            var close = new CustomButton
            {
                Text = "CLOSE",
                VerticalOptions = LayoutOptions.End,
                BorderColor = UI.Highlight,
                IsVisible = is_modal,
                IsBanner = true
            };

            close.Command = new Command(async (obj) =>
            {
                // The button is disabled while the pop runs so repeated taps cannot start a second
                // pop. It is enabled again after the pop finishes or fails, since the exception is
                // caught and recorded as a WARNING rather than rethrown.
                close.IsEnabled = false;
                try
                {
                    if (Parent != null)
                    {
                        await Navigation.PopModalAsync(App.ShouldAnimate);
                    }
                }
                catch (Exception ex)
                {
                    TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                }
                if (close != null)
                {
                    close.IsEnabled = true;
                }
            });

            var stack = new StackLayout
            {
                Padding = 0,
                Children =
                {
                    new StackLayout
                    {
                        Padding = 10,
                        Children={webView},
                        VerticalOptions=LayoutOptions.FillAndExpand
                    },
                    close
                }
            };

            Content = stack;
        }
    }
}
