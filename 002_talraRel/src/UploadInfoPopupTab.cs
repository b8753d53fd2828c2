/*
 * Builds the body of an upload-status popup for one survey response and binds the tab to that
 * response. Content is added from top to bottom: the place address and deadline when the place has
 * an expiration, an Info/Media checkmark row, an upload size line, and two media counts when the
 * response has any current media files. Colours follow the response state: green for uploaded
 * parts, red for an expired deadline, and the size line uses upload_size_color.
 */
using System;
using Xamarin.Forms;
using System.Linq;

namespace talraRel
{
    public class UploadInfoPopupTab : BindablePopupTab<ResponseAction, SurveyModel>
    {
        public UploadInfoPopupTab(CustomPage page, SurveyModel response) : base(page, null, true)
        {
            // The address and deadline lines appear only for places with an expiration; otherwise
            // the tab starts with the checkmark row.
            if (response.place != null && response.place.has_expiration)
            {
                CustomLabel address = new CustomLabel(UI.Styles.LabelPlaceTime)
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    TextColor = UI.PlaceholderGrey,
                    Text = string.Empty
                };

                // The address stays an empty string when the place has none, so the label still
                // takes its slot above the deadline.
                if (response != null && response.place != null && !string.IsNullOrEmpty(response.place.address))
                {
                    address.Text = response.place.address;
                }

                // Red when the place is expired, grey otherwise; the text is the place's own
                // expiration_string.
                CustomLabel deadline = new CustomLabel(UI.Styles.LabelPlaceTime)
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    TextColor = response.place.is_expired ? UI.Red : UI.PlaceholderGrey,
                    Text = $"Assignment Deadline: {response.place.expiration_string}"
                };

                Children.Add(address);
                Children.Add(deadline);
            }

            CustomLabel mediaTitle = null;
            Checkmark mediaCheck = null;
            CustomLabel infoTitle = null;
            Checkmark infoCheck = null;
            StackLayout checkStack = null;

            // FillAndExpand lets the media label take the rest of its row; the info label has no
            // such option.
            mediaTitle = new CustomLabel(UI.Styles.LabelProjectSubTitleA)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "Media",
                TextColor = response.media_uploaded ? UI.Green : UI.PlaceholderGrey
            };

            mediaCheck = new Checkmark()
            {
                isChecked = response.media_uploaded
            };

            infoTitle = new CustomLabel(UI.Styles.LabelProjectSubTitleA)
            {
                VerticalTextAlignment = TextAlignment.Center,
                Text = "Info",
                TextColor = response.data_uploaded ? UI.Green : UI.PlaceholderGrey
            };

            infoCheck = new Checkmark()
            {
                isChecked = response.data_uploaded
            };

            // A horizontal row centred in the tab: the Info check and label, a 50-wide empty
            // spacer, then the Media check and label.
            checkStack = new StackLayout()
            {
                Padding = new Thickness(0, 4, 0, 6),
                Children =
                {
                    new StackLayout()
                    {
                        Padding = new Thickness(6, 0, 0, 0),
                        Children =
                        {
                            infoCheck,
                            infoTitle,
                        },
                        Orientation = StackOrientation.Horizontal
                    },
                    new ContentView()
                    {
                        WidthRequest = 50, 
                    },
                    new StackLayout()
                    {
                        Padding = new Thickness(6, 0, 0, 0),
                        Children =
                        {
                            mediaCheck,
                            mediaTitle,
                        },
                        Orientation = StackOrientation.Horizontal
                    },
                },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal
            };

            Children.Add(checkStack);

            var sizeText = new CustomLabel(UI.Styles.LabelPlaceTime)
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = response.upload_size_color,
                Text = response.upload_size_text
            };

            Children.Add(sizeText);

            // The counts are shown only when at least one current media file exists.
            if (response.current_media_files.Count > 0)
            {
                // Counts the files with is_uploaded set. For example, three files with two
                // uploaded show "Media Files Uploaded: 2" here and "Total # of Media Files: 3"
                // below.
                var mediaFiles = new CustomLabel(UI.Styles.LabelPlaceTime)
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = UI.PlaceholderGrey,
                    Text = $"Media Files Uploaded: {response.current_media_files.Count(x => x.is_uploaded)}"
                };

                Children.Add(mediaFiles);

                var totalMedia = new CustomLabel(UI.Styles.LabelPlaceTime)
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = UI.PlaceholderGrey,
                    Text = $"Total # of Media Files: {response.current_media_files.Count}"
                };

                Children.Add(totalMedia);
            }

            // Assigned after all children are added. Child views without their own BindingContext
            // inherit the response through Xamarin.Forms binding context propagation.
            BindingContext = response;
        }
    }
}
