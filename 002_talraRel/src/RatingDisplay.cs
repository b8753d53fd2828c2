/*
 * Shows a five-star rating derived from a 0–100 percentage, with an optional numeric label above
 * the stars. Percentage is a bindable property whose setter and change callback both lead to
 * SetPercentage. SetPercentage asks GetSourcesFromPercentage for one image per star and copies the
 * images onto the stars and the value onto the label. StarSize resizes the existing star images in
 * place.
 */
using System;
using System.Collections.Generic;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel {
	public class RatingDisplay : StackLayout {
		public int Percentage {
			set {
				// Equal values are skipped; a real change stores the value, which also raises
				// OnPercentageChanged, and redraws the stars.
				if(Percentage != value) {
					SetValue(PercentageProperty, value);
					SetPercentage(value);
				}
			}
			get {
				return (int)GetValue(PercentageProperty);
			}
		}

		/// <summary>
		/// Setting this after construction resizes all current stars; the constructor uses the
		/// 15-pixel default.
		/// </summary>
		public int StarSize {
			set {
				starSize = value;
				if(starImages.HasItems()) {
					foreach (Image image in starImages) {
						image.HeightRequest = value;
						image.WidthRequest = value;
					}
				}
			}
			get {
				return starSize;
			}
		}

		CustomLabel label;
		/// <summary>
		/// Created lazily, so the label exists only if showLabel was set or a caller read this
		/// property; SetPercentage updates its text only once it exists.
		/// </summary>
		public CustomLabel Label {
			get {
				if(label == null)
					label = new CustomLabel(NamedSize.Medium) {
						Style = UI.Styles.PaymentEarningsValueLabel,
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						HorizontalTextAlignment = TextAlignment.Center,
						FontSize = 26
					};
				return label;
			}
		}

		public static readonly BindableProperty PercentageProperty =
			BindableProperty.Create("Percentage", typeof(int), typeof(RatingDisplay), 0, propertyChanged: OnPercentageChanged);

		private const int starCount = 5;
		private int starSize = 15;
		private const string imageEmptyStar = "ic_star_border_black_36dp.png";
		private const string imageHalfStar = "ic_star_half_black_36dp.png";
		private const string imageFullStar = "ic_star_black_36dp.png";

		private List<Image> starImages = new List<Image>();
		private StackLayout starDisplay;

		/// <summary>
		/// Stars start as full images and are corrected immediately by SetPercentage with the
		/// initial percentage.
		/// </summary>
		public RatingDisplay (int percentage = 0, bool showLabel = false) {
			Spacing = 0;

			starDisplay = new StackLayout { 
				VerticalOptions = LayoutOptions.Fill,
				HorizontalOptions = LayoutOptions.CenterAndExpand, 
				Orientation = StackOrientation.Horizontal 
			};


			for (int i = 0; i < starCount; i++) {
				Image star_image = new Image {
					WidthRequest = starSize,
					HeightRequest = starSize,
					Source = ImageSource.FromFile(imageFullStar)
				};
				starImages.Add(star_image);
				starDisplay.Children.Add(star_image);
			}

			if(showLabel) {
				Children.Add(new ContentView {
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					Content = Label
				});
			}
			Children.Add(starDisplay);

			SetPercentage(percentage);
		}

		/// <summary>
		/// The star value starts at 0 and is accumulated by GetSourcesFromPercentage, then shown
		/// with one decimal, e.g. 2.5.
		/// </summary>
		public void SetPercentage(int percentage) {
			float starValue = 0;
			List<ImageSource> sources = GetSourcesFromPercentage(percentage, ref starValue);

			for (int i = 0; i < starImages.Count && i < sources.Count; i++) {
				starImages[i].Source = sources[i];
			}

			if(label != null) {
				label.Text = String.Format("{0:F1}", starValue);
			}
		}

		/// <summary>
		/// Each star covers 20 points: it is full when the percentage reaches its upper edge and
		/// half when the percentage is anywhere inside it. For 50, stars one and two are full, star
		/// three is half (40 &lt; 50 &lt; 60), and the rest are empty, giving 2.5. Values at or
		/// below 0 give all empty stars, and values of 100 or more give five full stars.
		/// </summary>
		List<ImageSource> GetSourcesFromPercentage(int percentage, ref float starValueOut) {
			List<ImageSource> sources = new List<ImageSource>();


			for (int i = 0; i < starCount; i++) {
				string fileName = imageEmptyStar;
				if ((i + 1) * 20 <= percentage) {
					starValueOut++;
					fileName = imageFullStar;
				} else if (i * 20 < percentage) {
					starValueOut += 0.5f;
					fileName = imageHalfStar;
				}
				// The file name converts implicitly to an ImageSource.
				sources.Add(fileName);
			}

			return sources;
		}

		/// <summary>
		/// Handles changes made through SetValue or bindings, which bypass the property setter.
		/// </summary>
		static void OnPercentageChanged(BindableObject bindable, object oldValue, object newValue) {
			RatingDisplay display = (RatingDisplay)bindable;

			int oldIntValue = (int)oldValue;
			int newIntValue = (int)newValue;

			if(display != null && oldIntValue != newIntValue) {
				display.SetPercentage(newIntValue);
			}
		}

	}
}
