/*
 * Shows read-only HTML text inside a web view, either for a survey question or for a free
 * description. The question constructor fills in the description from the response and writes a
 * fixed answer into the model. The description constructor can instead show a tappable title that
 * reveals and hides the text. HasValidAnswer always returns true, so these views never block
 * progress.
 */
using System;
using System.Linq;
using Xamarin.Forms;
namespace talraRel
{
    public class _Question_readonly : StackLayout, IQuestionView
    {

        public bool collapsed = false;
        private CustomLabel titleLabel;

        private string collapsedTitle;
        private string openedTitle;
        private StackLayout stackWebView;
        public ExtendedWebView webView;

        public event EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;

        /// <summary>
        /// The HTML comes from the question's description after GetShimReplacedDescription has
        /// applied the survey response to it.
        /// </summary>
        public _Question_readonly(QuestionModel question, SurveyModel response)
        {

            Padding = new Thickness(10, 0);

            this.Children.Add(new ExtendedWebView()
            {
                Source = new HtmlWebViewSource()
                {
                    Html = UI.FormatAsHtml(question.GetShimReplacedDescription(response), question.should_scale_description_images)
                },
                VerticalOptions = LayoutOptions.FillAndExpand,
                ShouldOpenExternal = true,
                HeightRequest = 1
            });

            // A fixed answer text is stored so the model holds an answer even though the user
            // gives no input.
            question.answer = "readonly";
        }

        /// <summary>
        /// The collapsible mode is used only when both titles are non-empty; otherwise the text is
        /// shown at once.
        /// </summary>
        public _Question_readonly(string description, bool should_scale_description_images = false, string collapsedTitle = null, string openedTitle = null)
        {
            this.collapsedTitle = collapsedTitle;
            this.openedTitle = openedTitle;

            Padding = new Thickness(10, 0);

            webView = new ExtendedWebView()
            {
                Source = new HtmlWebViewSource()
                {
                    Html = UI.FormatAsHtml(description, should_scale_description_images)
                },
                VerticalOptions = LayoutOptions.FillAndExpand,
                ShouldOpenExternal = true,
                HeightRequest = 1,
                IsVisible = !String.IsNullOrEmpty(description?.Trim()?.Replace("<br>", "")?.Replace("<br/>", ""))
            };

            stackWebView = new StackLayout
            {
                Children =
                {
                    webView
                }
            };

            // In the collapsible mode only the title is added, and the web view joins the layout
            // on the first tap.
            if (!string.IsNullOrEmpty(collapsedTitle) && !string.IsNullOrEmpty(openedTitle))
            {
                titleLabel = new CustomLabel(UI.Styles.LabelSmallHighlight)
                {
                    Text = collapsedTitle
                };

                TapGestureRecognizer tapToExpend = new TapGestureRecognizer();
                tapToExpend.Tapped += CollapseLabelTapped;
                titleLabel.GestureRecognizers.Add(tapToExpend);

                this.Children.Add(titleLabel);
            }
            else
            {
                this.Children.Add(stackWebView);
            }
        }

        private void CollapseLabelTapped(object sender, EventArgs e)
        {
            ToggleCollapse();
        }

        public void DisposeQuestion()
        {
        }

        public void RequestFocus()
        {
        }

        public bool HasValidAnswer()
        {
            return true;
        }

        public string GetLinearInvalidMessage()
        {
            return "";
        }

        /// <summary>
        /// Trace from the start, with collapsed false: the first call adds the text, flips
        /// collapsed to true, makes the text visible, flips collapsed back to false and shows
        /// openedTitle. The second call hides the text, sets collapsed to true and shows
        /// collapsedTitle, and later calls keep alternating. Views built without both titles have
        /// no titleLabel, so the method does nothing for them.
        /// </summary>
        public void ToggleCollapse()
        {
            if (stackWebView != null && titleLabel != null)
            {
                if (!this.Children.Contains(stackWebView))
                {
                    this.Children.Add(stackWebView);
                    collapsed = !collapsed;
                }

                stackWebView.IsVisible = collapsed;
                collapsed = !collapsed;

                titleLabel.Text = collapsed ? collapsedTitle : openedTitle;
            }
        }
    }
}
