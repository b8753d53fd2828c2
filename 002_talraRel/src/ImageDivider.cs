/*
 * Builds a section divider: a grey strip between two horizontal borders that holds a padded row
 * with a label. The Text setter writes straight to that label.
 */
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace talraRel
{
    [Preserve(AllMembers = true)]
    public class ImageDivider : StackLayout
	{
		Image image;
		public CustomLabel label;

		/// <summary>
		/// This property is write-only, with no getter, so the current text can be read only from
		/// the label.
		/// </summary>
		public string Text
		{
			set
			{
				if (label != null)
				{
					label.Text = value;
				}
			}
		}

		public ImageDivider(string imagePath = null, string text = null)
        {
            Spacing = 0;
            BackgroundColor = UI.BackgroundGrey;
			Children.Add(new BoxView { Style = UI.Styles.BorderH });

			label = new CustomLabel(UI.Styles.TableSection)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Text = text
			};

			// Padding sets the left, top, right and bottom insets to 20, 8, 20 and 6.
			var innerLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(20, 8, 20, 6)
			};

			if (image != null)
			{
				innerLayout.Children.Add(image);
			}
			innerLayout.Children.Add(label);
			Children.Add(innerLayout);
			Children.Add(new BoxView { Style = UI.Styles.BorderH });
		}
    }
}
