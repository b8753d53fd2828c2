/*
 * Lays out a row with a top border, a title and subtitle stacked on the left, and a disclosure
 * arrow on the right. Each label starts hidden and becomes visible only when its setter gets a
 * value that Utilities.IsValid accepts, so unset or rejected text takes no space.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class DisclosureView : StackLayout
	{
		/// <summary>
		/// A public field, so callers can change its source or hide the arrow.
		/// </summary>
		public Image disclosureView;

		CustomLabel titleLabel;
		CustomLabel subtitleLabel;

		public string Title
		{
			set
			{
				titleLabel.Text = value;
				titleLabel.IsVisible = Utilities.IsValid(value);
			}
		}
		public string Subtitle
		{
			set
			{
				subtitleLabel.Text = value;
				subtitleLabel.IsVisible = Utilities.IsValid(value);
			}
		}

		public DisclosureView()
		{
			titleLabel = new CustomLabel(UI.Styles.LabelSurveyTitle)
			{
				IsVisible = false
			};

			subtitleLabel = new CustomLabel(NamedSize.Medium)
			{
				IsVisible = false
			};

			disclosureView = new Image
			{
				Source = ImageSource.FromFile("disclosure.png"),
				HeightRequest = 20,
				WidthRequest = 20,
				Aspect = Aspect.AspectFit,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};

			Padding = 0;
			Spacing = 0;

			this.Children.Add(new BoxView
			{
				Style = UI.Styles.BorderH
			});
			this.Children.Add(new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(10),
				Spacing = 0,
				Children =
				{
					new StackLayout
					{
						Spacing = 0,
						Children =
						{
							titleLabel,
							subtitleLabel
						}
					},
					disclosureView
				}
			});
		}
	}
}
