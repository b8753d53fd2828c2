/*
 * Shows an order sheet, supplied as HTML, in a read-only scrolling view with a Close toolbar item
 * and a share button pinned below it. On iOS, sharing goes through IShareHelper with a fixed file
 * name and title, so the fileName and subject arguments are not used there. On other platforms,
 * the web view inside the read-only view shares the sheet using fileName and subject. Errors from
 * closing or sharing are logged as warnings instead of being thrown.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    public class OrderSheetPage : CustomPage
    {

        /// <summary>
        /// This is resolved once per page and is used only on the iOS branch.
        /// </summary>
        private IShareHelper shareHelper = DependencyService.Get<IShareHelper>();

        public OrderSheetPage(string html, string fileName, string subject)
        {
            Title = subject;
            ToolbarItems.Add(new ToolbarItem { Text = "Close", Command = new Command(async () => {
                try
                {
                    // Without a parent there is no modal to pop, so the command does nothing.
                    if (Parent != null)
                    {
                        await Navigation.PopModalAsync(App.ShouldAnimate);
                    }
                }
                catch (Exception e)
                {
                    TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
                }
            })
            });
            // The webView of this view is the share source on platforms other than iOS.
            var notes = new _Question_readonly(html, true, null);

            // The transparent BoxView, which uses EndAndExpand, pushes this button to the bottom
            // of the page.
            var btn = new CustomButton { VerticalOptions = LayoutOptions.End, Text = "SHARE ORDER SHEET", IsBanner = true, Command = new Command(async () => {
                try
                {
                    if (App.IsIos) 
                    {
                        await shareHelper.ShareHtmlPdf(html, "suggested_order_sheet", "Brightfield Suggested Order Sheet");
                    }
                    else
                    {
                        await notes.webView.Share(fileName, subject);
                    }
                }
                catch (Exception e)
                {
                    TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
                }
            })
            };

            Content = new StackLayout()
            {
                Spacing=0,
                Children =
                {
                    new ScrollView()
                    {
                        Content = new StackLayout()
                        {
                            Padding = new Thickness(0,0,0,0),
                            Children =
                            {
                                notes
                            }
                        }
                    },
                    new BoxView() {Color = Color.Transparent, HeightRequest=0, VerticalOptions = LayoutOptions.EndAndExpand},
                    btn
                }
            };
        }
    }
}
