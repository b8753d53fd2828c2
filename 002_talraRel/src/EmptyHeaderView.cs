/*
 * Fills its parent with a placeholder for empty pages: a centred title near the top and a
 * description below it. Title, Description and DescriptionHorizontalAlignment are write-only and
 * pass straight through to the two labels. The null checks in the setters matter only if a setter
 * runs while a label is still unassigned.
 */
using Xamarin.Forms;
using talraRel;

namespace talraRel
{
    public class EmptyHeaderView : StackLayout
    {
        CustomLabel titleLabel;
        public string Title
        {
            set
            {
                if(titleLabel != null)
                    titleLabel.Text = value;
            }
        }

        CustomLabel descriptionLabel;
        public string Description
        {
            set
            {
                if(descriptionLabel != null)
                    descriptionLabel.Text = value;
            }
        }

        public LayoutOptions DescriptionHorizontalAlignment
        {
            set
            {
                if(descriptionLabel != null)
                    descriptionLabel.HorizontalOptions = value;
            }
        }

        public EmptyHeaderView()
        {
            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;

            // The text "Title" here and "Description" below remain on screen until the setters
            // replace them.
            titleLabel = new CustomLabel(NamedSize.Medium)
            {
                Text = "Title",
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Fill,
                Style = Styles.LabelEmptyPageTitle
            };
            // Its text lines align to the start. DescriptionHorizontalAlignment moves where the
            // label sits in its parent, not how its lines align.
            descriptionLabel = new CustomLabel(NamedSize.Medium)
            {
                Text = "Description",
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.Fill,
                Style = Styles.LabelEmptyPageText
            };

            // Side padding of 10 and top padding of 70 push the title down the page. The inner
            // ContentView adds another 35 above the description.
            Children.Add(
                new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(10, 70, 10, 0),
                    Children = 
                    {
                        titleLabel,
                        new ContentView
                        {
                            Padding = new Thickness(0, 35, 0, 0),
                            Content = descriptionLabel
                        }
                    }
                }
            );
        }

    }
}
