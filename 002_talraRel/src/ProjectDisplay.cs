/*
 * Builds a vertical card for one project: a top row of stacked text lines with a switch at its
 * right end, and below it a centred row pairing an Info checkmark and a Media checkmark with their
 * captions. Callers fill the public labels and use the public switch and checkmarks. Each
 * checkmark's change event recolours its own caption, green when checked and placeholder grey when
 * not. SetSimpleDisplay can be called after construction to hide the switch and both checkmark
 * pairs.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class ProjectDisplay : StackLayout
    {
        /// <summary>
        /// The switch, checkmarks and text labels are public so the owning view can set text and
        /// respond to them; the two captions stay private and are only recoloured from inside.
        /// </summary>
        public CustomSwitch toggle;
        public Label label;
        Label mediaLabel;
        public Checkmark mediaCheck;
        Label dataLabel;
        public Checkmark dataCheck;
        /// <summary>
        /// Second child of this layout, placed under the row of text and switch.
        /// </summary>
        StackLayout checkLayout;
        public Label addressLabel;
        public Label startDateLabel;
        public Label revisionMessageLabel;
        public Label uploadSizeLabel;
        
        public ProjectDisplay() {
            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.CenterAndExpand;
            Padding = new Thickness(8,8,8,8);

            toggle = new CustomSwitch {HorizontalOptions = LayoutOptions.End };
            addressLabel = new CustomLabel(UI.Styles.LabelPlaceTime) {HorizontalOptions= LayoutOptions.FillAndExpand, VerticalTextAlignment= TextAlignment.Center,TextColor=UI.PlaceholderGrey};
            startDateLabel = new CustomLabel(UI.Styles.LabelPlaceTime) { HorizontalOptions = LayoutOptions.FillAndExpand,VerticalTextAlignment = TextAlignment.Center, TextColor = UI.PlaceholderGrey };
            uploadSizeLabel = new CustomLabel(UI.Styles.LabelPlaceTime) { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalTextAlignment = TextAlignment.Center, TextColor = UI.PlaceholderGrey };
            // The revision message is the only detail line shown in red; the other detail lines
            // start in placeholder grey.
            revisionMessageLabel = new CustomLabel(UI.Styles.LabelPlaceTime) { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalTextAlignment= TextAlignment.Center, TextColor = UI.Red };
            // Middle truncation keeps both the start and the end of a long project name visible;
            // the text set next stays until a caller replaces it.
            label = new CustomLabel(UI.Styles.LabelSurveyTitle) { VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand,LineBreakMode = LineBreakMode.MiddleTruncation};
            label.Text = "Project Name";

            mediaLabel = new CustomLabel(UI.Styles.LabelProjectSubTitleA) { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalTextAlignment= TextAlignment.Center, TextColor = UI.PlaceholderGrey };
            mediaLabel.Text = "Media";
            mediaCheck = new Checkmark();
            dataLabel = new CustomLabel(UI.Styles.LabelProjectSubTitleA) { VerticalTextAlignment = TextAlignment.Center };
            dataLabel.Text = "Info";
            dataCheck = new Checkmark();


            this.Orientation = StackOrientation.Vertical;
            // First child: a horizontal row whose expanding text stack pushes the switch to the
            // right edge, with the five labels 1 unit apart in the order name, address, start
            // date, revision message, upload size.
            this.Children.Add(new StackLayout { Children = {
                    new StackLayout
                    {
                        Spacing=1,
                        HorizontalOptions=LayoutOptions.FillAndExpand,
                        Children = { label, addressLabel, startDateLabel, revisionMessageLabel,uploadSizeLabel }
                    }, 
                    toggle
                },
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal
            });

            // Stack of submission log items
            checkLayout = new StackLayout {
                Padding = new Thickness(0,4,0,6),
                Children = {
                    new StackLayout {
                        Padding = new Thickness(6,0,0,0),
                        Children = {
                            dataCheck,
                            dataLabel
                        },
                        Orientation = StackOrientation.Horizontal
                    },
                    new ContentView {
                        WidthRequest = 50
                    },
                    new StackLayout {
                        Padding = new Thickness(6,0,0,0),
                        Children = {
                            mediaCheck,
                            mediaLabel
                        },
                        Orientation = StackOrientation.Horizontal
                    }
                },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal
            };
            this.Children.Add(checkLayout);

            // Each change reported by a checkmark is passed to setInfo or setMedia to recolour the
            // caption beside it.
            dataCheck.OnCheckmarkChanged += (isChecked) =>
            {
                setInfo(isChecked);
            };
            mediaCheck.OnCheckmarkChanged += (isChecked) =>
            {
                setMedia(isChecked);
            };
        }


        /// <summary>
        /// Hides the switch, both checkmarks and both captions, but checkLayout itself stays in the
        /// layout with its padding and 50-wide spacer, and the change handlers stay attached.
        /// </summary>
        public void SetSimpleDisplay() {
            toggle.IsVisible = false;
            mediaLabel.IsVisible = false;
            mediaCheck.IsVisible = false;
            dataLabel.IsVisible = false;
            dataCheck.IsVisible = false;
        }

        
        /// <summary>
        /// A checked media item turns its caption green; unchecking returns it to the grey it
        /// started with.
        /// </summary>
        void setMedia(bool isChecked) {
            if (isChecked)
                mediaLabel.TextColor = UI.Green;
            else
                mediaLabel.TextColor = UI.PlaceholderGrey;
        }

        /// <summary>
        /// Uses the same rule as setMedia, applied to the Info caption.
        /// </summary>
        void setInfo(bool isChecked)
        {
            if (isChecked)
                dataLabel.TextColor = UI.Green;
            else
                dataLabel.TextColor = UI.PlaceholderGrey;
        }
    }
}
