/*
 * Builds the About screen: a logo, a version label, two banner buttons that each open a web page
 * in a modal, and a web view showing a licenses HTML file from the app bundle. All of it sits in
 * one scroll view.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ModernHttpClient;
using System.Net.Http;

namespace talraRel
{
	public class AboutPage : CustomPage
	{
		public AboutPage ()
		{
			Title = "About";
            var logo = new ContentView
            {
                Padding = new Thickness(0, 10),
                Content = new Image() { Source = "logo.png", Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.CenterAndExpand },
            };
            // The label is the app version with a "v" in front, so an App.Version of "3.4" shows
            // as "v3.4".
            var version = new CustomLabel(NamedSize.Small) { Text = "v" + App.Version, HorizontalOptions = LayoutOptions.CenterAndExpand };
            var termsAndConditions = new CustomButton() {
				Text = "TERMS & CONDITIONS",
                IsBanner = true,
				Command = new CustomCommand (async () => {
					// The web page is wrapped in a NavigationPage so the modal gets a bar in the
					// app's colours. App.ShouldAnimate decides whether the push is animated.
					await Navigation.PushModalAsync (new NavigationPage (new WebPage ("https://vendor.example/Home/MobileTandC", "Terms And Conditions")) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
				}),
			};
			var privacyPolicy = new CustomButton() {
				Text = "PRIVACY POLICY",
                IsBanner = true,
				Command = new CustomCommand (async () => {
					await Navigation.PushModalAsync (new NavigationPage (new WebPage ("https://vendor.example/About/Privacy", "Privacy Policy")) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
				}),
			};
			var licenses = new ExtendedWebView () {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Source = new UrlWebViewSource { Url = $"file://{App.DeviceInfo.GetBundlePath()}/Licenses.html" },
			};
			var Content2 = new StackLayout {
				Children = {
					new StackLayout {
						Padding = new Thickness(10, 10, 10, 0),
						Children = { logo, version, termsAndConditions, privacyPolicy }
					},
                    new StackLayout{
                        Padding = new Thickness(15, 10),
                        Children = { licenses }
                    }
				}
			};
            // The page itself has no padding; each inner stack sets its own (10 around the header,
            // 15 by 10 around the licenses).
            Padding = 0;
			// The scroll view lets the header and the licenses scroll together when they are
			// taller than the screen.
			Content = new ScrollView { Content = Content2, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
		}
	}
}
