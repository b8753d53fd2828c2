/*
 * Loads update notes from an HTML resource embedded in the assembly and shows them under a logo in
 * a scroll view, with a Close toolbar item. If the resource is missing or empty, or reading it
 * fails, the page shows an apology label and logs a warning instead of the web view.
 */
using System;
using System.IO;
using System.Reflection;
using Xamarin.Forms;

namespace talraRel
{
    public class PreviousUpdateNotesPage : CustomPage
    {

        public PreviousUpdateNotesPage()
        {
            Title = "Previous Update Notes";
            string sHtml = string.Empty;
            // The empty catch swallows any read failure and leaves sHtml empty, which sends the
            // page down the fallback path below.
            try
            {
                // The name must exactly match the embedded resource path. A mismatch returns null,
                // which also leaves sHtml empty.
                var stream = typeof(PreviousUpdateNotesPage).GetTypeInfo().Assembly.GetManifestResourceStream("talraRel.Standard.Resources.Html.UpdateNotes.html");
                if (stream != null)
                {
                    using (var sr = new StreamReader(stream))
                    {
                        sHtml = sr.ReadToEnd();
                    }
                }
            }
            catch { }

            var layout = new StackLayout { Padding = new Thickness(10, 0, 10, 0), Children = { new ContentView {Padding = new Thickness(0,10), Content = new Image { Source = "logo.png", Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.CenterAndExpand}}}};
            // This check covers a missing resource, an empty resource, and a failed read, all in
            // one branch.
            if (string.IsNullOrEmpty(sHtml))
            {
                layout.Children.Add(new CustomLabel(){Text = "Sorry, couldn't find any update notes.", HorizontalOptions = LayoutOptions.Center});
                TrackingHelper.TrackHandledException(new Exception("Could not load previous notes html."), TrackingHelper.ExceptionSeverity.WARNING);
            }
            else
            {
                // The raw file content is passed through UI.FormatAsHtml before the web view
                // displays it.
                layout.Children.Add(new ExtendedWebView
                {
                    Source = new HtmlWebViewSource { Html = UI.FormatAsHtml(sHtml) },
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    ShouldOpenExternal = true,
                    HeightRequest = 1
                });
            }

            Content = new ScrollView
            {
                Content = layout
            };

            ToolbarItems.Add(new ToolbarItem
            {
                Text = "Close",
                Command = new Command(async () => {
                    try
                    {
                        // Parent is null when the page is not attached to a navigation hierarchy,
                        // so there is nothing to pop.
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
        }
    }
}
