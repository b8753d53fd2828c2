/*
 * Draws a translucent overlay with a horizontal upload progress bar and a "transferred/total KB"
 * caption, fed by AWS SDK stream transfer progress events. setStartUpload resets the overlay and
 * shows it. setProgress is then called for each progress event to resize the green fill and update
 * the caption. animateToCompleted shrinks the bar away and makes the background opaque. The bar
 * width is kept in progressWidth and recomputed from the control's current width on each update.
 */
using System;
using Amazon.Runtime;
using Xamarin.Forms;

namespace talraRel {
	public class UploadDisplay : StackLayout {

		BoxView progressView;
		BoxView progressBackground;
		ContentView progressBar;
		Label progressSize;

		/// <summary>
		/// Starting bar width, used until setStartUpload or setProgress measures the control.
		/// </summary>
		int progressWidth = 150;

		public UploadDisplay () {
			

			HorizontalOptions = LayoutOptions.FillAndExpand;
			VerticalOptions = LayoutOptions.FillAndExpand;
			BackgroundColor = Color.FromRgba(255, 255, 255, 220);


			progressBackground = new BoxView {
				HeightRequest = 30,
				WidthRequest = progressWidth,
				Color = Color.White
			};
			progressView = new BoxView {
				HeightRequest = 30,
				WidthRequest = progressWidth,
				Color = UI.Green
			};

			progressSize = new CustomLabel(UI.Styles.LabelProjectTitle) {
				Text = "0KB/0KB",
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				AnchorX = .5,
				AnchorY = .5
			};

			// The grid gives the bar a one-pixel grey frame; inside the absolute layout the green
			// fill is added after the white background so it draws on top, and the "Uploading"
			// label is centred at full size over both.
			progressBar = new ContentView { 
	            HorizontalOptions = LayoutOptions.FillAndExpand,
				Content = new Grid {
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center,
					BackgroundColor = UI.LightGrey,
					Padding = 1,
					Children = {
						new AbsoluteLayout {
							Children = {
								progressBackground,
								progressView,
								{
									new CustomLabel(UI.Styles.LabelProjectSubTitleB) {
										Text = "Uploading",
										HorizontalTextAlignment = TextAlignment.Center,
										VerticalTextAlignment = TextAlignment.Center,
										AnchorX = .5,
										AnchorY = .5,
										TextColor = Color.FromRgb(220, 220, 220)
									},
									new Rectangle(.5, .5, 1, 1),
									AbsoluteLayoutFlags.All
								}
							}
						}
					}
				}
			};

			Children.Add(new ContentView {
				Content = new StackLayout {
					Children = {
						progressBar,
						progressSize
					}
				},
				VerticalOptions = LayoutOptions.CenterAndExpand
			});
		}

		/// <summary>
		/// The bar width is 80% of this control's width, e.g. 400 gives 320; at 40% done the fill
		/// is 0.4 × 320 = 128.
		/// </summary>
		public void setProgress(StreamTransferProgressArgs progress) {
			short progressWidth = Convert.ToInt16(Width * .8);


			if(progressWidth != this.progressWidth) {
				this.progressWidth = progressWidth;
				progressBackground.WidthRequest = progressWidth;
			}
			progressView.WidthRequest = (float)progress.PercentDone * .01 * this.progressWidth;

			// Sizes are shown in thousands of bytes with integer division, so 1,500,000 bytes
			// reads as "1,500KB".
			long bytesTotal = progress.TotalBytes / 1000;
			long bytesTransfered = progress.TransferredBytes / 1000;
			progressSize.Text = string.Format("{0:n0}KB/{1:n0}KB", bytesTransfered, bytesTotal);
		}

		/// <summary>
		/// Restores the scale and translucency that animateToCompleted removed, so the overlay can
		/// be reused for the next upload.
		/// </summary>
		public void setStartUpload(long sizeBytes = 0) {
			BackgroundColor = Color.FromRgba(255, 255, 255, 220);
			progressBar.Scale = 1;
			progressSize.Scale = 1;

			progressWidth = Convert.ToInt16(Width * .8);
			progressBackground.WidthRequest = progressWidth;
			progressView.WidthRequest = 0;
			// Shows 1 byte transferred of the expected size, clamped to at least 1 byte so the
			// total is never zero; 2,000,000 bytes shows "0KB/2,000KB".
			setProgress(new StreamTransferProgressArgs(1, 1, Math.Max(sizeBytes, 1)));

			IsVisible = true;
		}

		public void animateToCompleted() {
			// On Android the end state is applied at once without animating.
			if(App.IsAndroid) {
				progressBar.Scale = 0;
				progressSize.Scale = 0;
				BackgroundColor = Color.FromRgba(255, 255, 255, 255);
				return;
			}
			// Over 300 ms at 16 ms steps with cubic-in easing, the bar and caption scale from 1 to
			// 0 while the alpha value a climbs from 220 to 255.
			new Animation(
				(progress) => {
					progressBar.Scale = 1 - progress;
					progressSize.Scale = 1 - progress;
					double a = 220 + (35 * progress);
					BackgroundColor = Color.FromRgba(255d, 255d, 255d, a);
				}, 0, 1, Easing.CubicIn
			).Commit(this, "out", 16, 300);
		}
	}
}
