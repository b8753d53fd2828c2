/*
 * Builds the on-screen block for one survey question: a title bar, an optional description and the
 * answer control that the question model itself supplies. QuestionView takes its visibility from
 * the model's transition-hidden and support flags, and UpdateDisplay re-reads them after the model
 * changes. QuestionTitleView draws the numbered heading with a required marker. For readonly,
 * photo and video types it also adds a tap-to-collapse toggle. That toggle acts on the answer
 * view, which QuestionView passes to the title after building it.
 */
using System;

using Xamarin.Forms;
using PCLStorage;
using Plugin.Connectivity;
using Survey.Helper;
using talraRel.Controls;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;

namespace talraRel
{
    public class QuestionView : StackLayout
    {
        public QuestionModel question;
        public IQuestionView questionView;
        public _Question_readonly descriptionView;
        public SurveyModel response;

        public bool is_visible
        {
            get 
            {
                // A null question makes the first comparison false, so the block is hidden and
                // IsSupported is never read.
                return question?.is_transition_hidden == false && question.IsSupported;
            }
        }

        public QuestionView(QuestionModel question, SurveyModel response, int questionNumber, Page page, bool showTopBorder = true, PageData restoreBundle = null) : base()
        {
            this.question = question;
            this.response = response;
            var topBorder = new QuestionTitleView(question, questionNumber, showTopBorder);
            Children.Add(topBorder);

            // Only supported, non-readonly questions get a description view, and a description
            // that is empty or only whitespace is skipped.
            if (question.IsSupported && question.response_type != "readonly")
            {
                if ((!string.IsNullOrEmpty(question.description?.Trim())))
                {
                    descriptionView = new _Question_readonly(question.GetShimReplacedDescription(this.response), question.should_scale_description_images, null, null);
                    Children.Add(descriptionView);
                }
            }

            // The model may return no view; the cast below requires any returned IQuestionView to
            // also be a View.
            questionView = question.GetQuestionView(response, page, restoreBundle);
            if (question.response_type == "readonly" || question.response_type == "photo" || question.response_type == "video" || question.response_type == "audio")
            {
                // Collapsing does nothing until the title holds this reference. Audio is assigned
                // here too, but the title only adds its tap gesture for readonly, photo and video.
                topBorder.question_view = (View)questionView;
            }
            if (questionView != null)
            {
                this.Children.Add((View)questionView);
            }
            // The initial visibility is set once here; later changes need a call to UpdateDisplay.
            this.IsVisible = is_visible;
        }

        public void UpdateDisplay()
        {
            IsVisible = is_visible;
        }
    }
    public class QuestionTitleView : StackLayout
    {
        public View question_view;
        /// <summary>
        /// Starts false, meaning the answer view is shown.
        /// </summary>
        public bool collapsed;
        private Image expandCollapseIcon;
        /// <summary>
        /// Receives the new collapsed state after each toggle.
        /// </summary>
        public Action<bool> collapseToggled;
        public QuestionTitleView(QuestionModel question, int questionNumber, bool showTopBorder = true) : base()
        {
            var warningImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = ImageSource.FromFile("attention.png"),
                HeightRequest = 20,
                WidthRequest = 20,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = question.is_required && question.response_type != "readonly",
            };

            // Readonly questions are not numbered. For example, number 3 with text "Name" gives
            // "3. Name", and if required the label reads "3. Name (Required)".
            var text = question.response_type == "readonly" ? question.text : $"{questionNumber}. " + question.text;

            var label = new CustomLabel(UI.Styles.LabelQuestionText)
            {
                Text = question.is_required && question.response_type != "readonly" ? text + " (Required)" : text,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Only these response types get the expand icon and the tap gesture below.
            var layoutTypesThatCanCollapse = new[] { "readonly", "photo", "video" };

            var expandIconLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = layoutTypesThatCanCollapse.Contains(question.response_type),
                Children = {
                    (this.expandCollapseIcon = new Image(){ Source = ImageSource.FromFile("expand.png"), HeightRequest = 25, WidthRequest = 25, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.EndAndExpand, Aspect = Aspect.AspectFit }),
                }
            };

            Padding = 0;
            Spacing = 0;
            // The thin top line is hidden when showTopBorder is false, but the layout keeps its
            // slot.
            this.Children.Add(new BoxView() { Color = UI.BorderGrey, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = showTopBorder });
            this.Children.Add(new StackLayout
            {
                Padding = new Thickness(10, 10, 15, 8),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    label,
                    warningImage,
                    expandIconLayout
                }
            });
            this.Children.Add(new BoxView() { Color = UI.Highlight, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand });
            BackgroundColor = UI.BackgroundGrey;

            // The whole title area is the tap target, not just the icon.
            if (layoutTypesThatCanCollapse.Contains(question.response_type))
            {
                this.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() => ToggleCollapse()),
                });
            }
        }

        public void ToggleCollapse()
        {
            if (question_view != null)
            {
                // Visibility is read from the old state before flipping it. From expanded,
                // collapsed is false, so the view is hidden, collapsed becomes true and the icon
                // switches to collapse.png.
                this.question_view.IsVisible = collapsed;
                collapsed = !collapsed;
                string imagePath = collapsed ? "collapse.png" : "expand.png";
                this.expandCollapseIcon.Source = ImageSource.FromFile(imagePath);
                collapseToggled?.Invoke(collapsed);
            }
        }
    }
}
