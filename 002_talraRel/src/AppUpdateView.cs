/*
 * Builds an update banner: a spinner while the version check runs, then either a pulsing "Update
 * Available" header with a button that opens the store, or a "latest version" label. After
 * constructing it, the caller must await GetLatestVersion. That method fetches the version record,
 * picks the iOS or Android string, and compares it with the running App.Version.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
	public class AppUpdateView : StackLayout
	{
		/// <summary>
		/// Set only by GetLatestVersion, from App.Version.
		/// </summary>
		Version currentVersion;
		Version latestVersion;

		public Version LatestVersion
		{
			get { return latestVersion; }
			set { latestVersion = value; }
		}

		StackLayout contentStack;
		CustomLabel updateDescriptionLabel;
		StackLayout indicatorStack;

		public AppUpdateView()
		{
			this.Padding = new Thickness(0, 0, 0, 10);

			contentStack = new StackLayout();

			indicatorStack = new StackLayout
			{
				Children =
				{
					new ActivityIndicator
					{
						IsRunning = true,
						Color = UI.Green,
						HorizontalOptions = LayoutOptions.Center
					},
					new CustomLabel(NamedSize.Micro)
					{
						Text = "Checking latest version.",
						HorizontalOptions = LayoutOptions.Center
					}
				}
			};

			var header = new CustomLabel(UI.Styles.LabelBoldLarge)
			{
				TextColor = UI.Highlight,
				Text = "Update Available"
			};

			updateDescriptionLabel = new CustomLabel(UI.Styles.LabelMedium);
			var updateButton = new CustomButton
			{
				Text = "Update App",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				FontSize = 18,
				IsBanner = true
			};

			updateButton.Clicked += (sender, e) =>
			{
				TrackingHelper.TrackEvent("AppUpdateView", "Update", "Tapped");
				Utilities.OpenAppStoreUrl(false);
			};

			contentStack.Children.Add(header);
			contentStack.Children.Add(updateDescriptionLabel);
			contentStack.Children.Add(updateButton);
			// Stays hidden until GetLatestVersion finds a newer version, so at first only the
			// spinner stack shows.
			contentStack.IsVisible = false;

			Children.Add(indicatorStack);
			Children.Add(contentStack);

			AddUpdateLabelAnimation(header);
		}

		public async Task GetLatestVersion()
		{
			AppVersionModel appVersion = null;

			try
			{
				indicatorStack.IsVisible = true;

				appVersion = await App.Api.GetAppVersion();
			}
			finally
			{
				// Runs even when GetAppVersion throws, so the spinner is hidden in every case; the
				// exception still reaches the caller.
				indicatorStack.IsVisible = false;
			}

			// A missing record or a missing version string for either platform hides the whole
			// view, even though only one platform's string is used below.
			if(appVersion == null || String.IsNullOrEmpty(appVersion.current_ios_version) || String.IsNullOrEmpty(appVersion.current_android_version))
			{
				this.IsVisible = false;
				return;
			}

			if (App.IsIos)
			{
				LatestVersion = AppVersionModel.GetVersion(appVersion.current_ios_version);
			}
			else
			{
				LatestVersion = AppVersionModel.GetVersion(appVersion.current_android_version);
			}

			currentVersion = AppVersionModel.GetVersion(App.Version);

			// Version.CompareTo returns zero or more when the running version is equal or newer.
			// For current 2.1.0 and latest 2.2.0 it is negative, so the else branch shows "A new
			// version (2.2.0) is available."
			if (currentVersion.CompareTo(LatestVersion) >= 0)
			{
				Children.Clear();
				Children.Add(new CustomLabel(UI.Styles.LabelBoldLarge)
				{
					TextColor = UI.Highlight,
					Text = "You have the latest version."
				});
			}
			else
			{
				updateDescriptionLabel.Text = String.Format("A new version ({0}) is available.", LatestVersion.ToString());
				contentStack.IsVisible = true;
			}
		}

		private static void AddUpdateLabelAnimation(CustomLabel updateHeaderLabel)
		{
			// Any exception while setting up the pulse is swallowed, so the view still builds
			// without it.
			try
            {
                Animation animation = new Animation();
                updateHeaderLabel.AnchorX = 0;

                Animation growAnimation = new Animation((d) =>
                {
                    updateHeaderLabel.Scale = d;
                }, 1, 1.3, Easing.SinIn);

                Animation shrinkAnimation = new Animation((d) =>
                {
                    updateHeaderLabel.Scale = d;
                }, 1.3, 1, Easing.SinOut);

                animation.Add(0, 0.5, growAnimation);
                animation.Add(0.5, 1, shrinkAnimation);

                // Ticks every 16 ms over a 1000 ms cycle, and loops for as long as the repeat
                // callback returns true. With AnchorX at 0, the header grows and shrinks from its
                // left edge.
                animation.Commit(updateHeaderLabel, "updateLoop", 16, 1000, null, null, () => true);
            }
            catch { }
		}
	}
}
