/*
 * Shows one survey section as a scrolling stack: attachment groups come first, then one
 * QuestionView per question, with DONE and NEXT buttons below that check required visible
 * questions before leaving. When any question has a transition pointing to its own key, each
 * answer change recomputes question visibility, refreshes every view and shows a banner counting
 * newly visible questions, while the scroll position is saved and restored around the refresh.
 * Leaving the page or sending the app to the background archives the response and saves the
 * response list. The static RestorePage rebuilds the navigation stack from saved PageData, pushing
 * ResponsePage first and then either this page or the inventory pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using PCLStorage;
using Newtonsoft.Json;
using Survey.Helper;
using System.Text.RegularExpressions;


namespace talraRel
{
    /// <summary>
    /// Page for a single section of a response; the constructor builds the whole view tree and
    /// wires its events, and the private helpers below only run from those events.
    /// </summary>
    public class SectionPage : CustomPage
    {
        private SurveyModel response;
        private SectionModel section;
        private ScrollView scrollView;
        private CustomLabel newQuestionLabel;

        /// <summary>
        /// Replaced with a fresh list in the constructor; UpdateDisplay walks it to refresh every
        /// question after visibility changes.
        /// </summary>
        private List<QuestionView> questionViews = new List<QuestionView>();
        /// <summary>
        /// Holds the attachment groups first and then the question views, in section order; this is
        /// the scroll view's content.
        /// </summary>
        private StackLayout questionLayout = new StackLayout();

        /// <summary>
        /// Scroll offset captured in UpdateDisplay and consumed, then cleared, by OnDisplayUpdated
        /// on iOS.
        /// </summary>
        private double? scrollPosition;
        /// <summary>
        /// Set by the Appearing handler so the first OnDisplayUpdated after the page shows waits
        /// briefly before scrolling.
        /// </summary>
        private bool appearing;
        /// <summary>
        /// Offset saved when the page disappears and reapplied on iOS when it appears again.
        /// </summary>
        private double? disappearingScrollPosition;

        public SectionPage (SectionModel section, SurveyModel response, IResponseInterface responseInterface = null, PageData restoreBundle = null)
        {
            this.Title = section.name;
            this.response = response;
            this.section = section;

            // The activated action passed here is empty; the Command set in the initializer below
            // is what runs on tap.
            ToolbarItem helpButton = new ToolbarItem(
                "Help",
                App.IsIos ?
                    "ic_help_outline_white_25dp.png" :
                    "ic_help_outline_white_36dp.png",
                () =>
                {
                    // Nothing
                },
                ToolbarItemOrder.Primary,
                0)
            {
                // Re-checks example_results at tap time and opens only the first result, so
                // further results are never shown from here.
                Command = new CustomCommand(async () =>
                {
                    if (response?.example_results != null && response.example_results.HasItems())
                    {
                        var result = response.example_results.FirstOrDefault();
                        if (result != null)
                        {
                            TrackingHelper.TrackEvent(
                                "ExampleResponse",
                                "View",
                                "SectionPage",
                                new Dictionary<string, string>
                                {
                                    { "survey_id", result.survey_id },
                                    { "response_id", result.result_id },
                                });

                            // Pushed modally on the root detail navigation rather than this page's
                            // own stack, with the section id passed so the result URL can point at
                            // this section.
                            await App.RootPage.Detail.Navigation.PushModalAsync(
                                new NavigationPage(
                                    new WebPage(result.GetUrl(section?._id), result.title, true, result.description)
                                    {
                                        BackgroundColor = UI.White
                                    })
                                { 
                                    BarTextColor = UI.White,
                                    BarBackgroundColor = UI.Highlight,
                                    BackgroundColor = UI.White
                                },
                                App.ShouldAnimate);
                        }
                    }
                })
            };

            // The help button is only added when there is at least one example result; otherwise
            // the toolbar stays empty.
            if (response?.example_results != null && response.example_results.HasItems())
            {
                this.ToolbarItems.Add(helpButton);
            }

            // True when some question has a transition whose destination equals that question's
            // own key; only then do value changes trigger visibility updates. Example: a question
            // keyed "q3" with a transition to "q3" turns updates on for the whole section.
            var shouldUpdate = section.questions.AsNotNull().Any(x => x.transitions.HasItems() && x.transitions.Any(t => t.destination == x.key));

            // Last visible question view seen so far, used to chain "focus next" from one visible
            // question to the following one.
            IQuestionView lastView = null;
            questionViews = new List<QuestionView>();
            // Running number shown on questions; only non-readonly, supported questions increment
            // it, so a readonly question carries the number of the one before it.
            int count = 0;

            // Attachments are added before the loop so they sit above the questions in
            // questionLayout.
            AddFeaturedAttachments();
            AddSectionAttachments();

            foreach (var question in section.questions)
            {
                if (question.response_type != "readonly" && question.IsSupported)
                {
                    count++;
                }

                // Only show the Back button for questions that are not the first visible question
                var showBackButton = section.visible_questions.HasItems() && question._id != section.visible_questions.FirstOrDefault()?._id;

                // restoreBundle is handed to every question view so a restored page can bring back
                // pending state.
                var questionView = new QuestionView(question, response, count, this, showBackButton, restoreBundle);
                if (questionView == null) { continue; }

                questionLayout.Children.Add(questionView);
                questionViews.Add(questionView);

                // Setup the requestFocusNext event for the last question view and the current question view
                if (questionView.is_visible)
                {
                    // Each visible question's focus-next event focuses the next visible one;
                    // hidden questions are left out, and the chain reflects visibility at
                    // construction time only.
                    if (lastView != null)
                    {
                        lastView.OnRequestFocusNext += (sender, e) =>
                        {
                            questionView.questionView.RequestFocus();
                        };
                    }
                    lastView = questionView.questionView;
                }

                if (shouldUpdate)
                {
                    // Every question view's value change schedules UpdateVisibleQuestions when
                    // shouldUpdate is set.
                    if (questionView?.questionView != null) { questionView.questionView.OnValueChanged += (new App.EmptyHandler(() => UpdateVisibleQuestions())); }
                }
            }

            // "New questions added" text
            newQuestionLabel = new CustomLabel(NamedSize.Medium, default(Color)) { 
                BackgroundColor = UI.DarkGreen,
                TextColor = UI.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.End,
                Text = "{New Question Text}",
                IsVisible = false,
                HeightRequest = 40
            };

            // Page Content
            this.scrollView = new ScrollView { Padding = 0, Content = questionLayout };

            // Zero padding for the button row.
            var padding = 0;

            // Order matters: the scroll view, then a transparent one-pixel BoxView with
            // EndAndExpand that pushes the banner and buttons to the bottom, then the banner, then
            // the button row.
            Content = new StackLayout()
            {
                Padding = 0,
                Spacing = 0,
                Children =
                {
                    scrollView,
                    new BoxView(){
                        Color = Color.Transparent,
                        HeightRequest = 1,
                        VerticalOptions = LayoutOptions.EndAndExpand },
                    newQuestionLabel,
                        new StackLayout(){
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.End,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = padding,
                            BackgroundColor = App.IsAndroid ? Color.Transparent : UI.DarkGreen,
                            Spacing = 1,
                            Children =
                            {
                                new CustomButton()
                                {
                                    // DONE only validates and pops; unlike NEXT it never asks for
                                    // another section.
                                    Text = "DONE",
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    IsBanner = true,
                                    Command = new Command(async () =>
                                    {
                                        // Inventory sections skip the check entirely; otherwise it
                                        // counts visible, non-readonly questions that are required
                                        // and unanswered.
                                        var incomplete_questions = section.is_inventory ?
                                                                   0 :
                                                                   section.visible_questions.Count(q => q.response_type != "readonly" && !q.isAnswered && q.is_required);

                                        if (incomplete_questions > 0)
                                        {
                                            string message = "";
                                            if (string.IsNullOrEmpty(response.missing_questions_message)) {
                                                // With 1 missing the text reads "1 unanswered
                                                // question that is required... This question must";
                                                // with 3 it reads "3 unanswered questions that are
                                                // required... These questions must".
                                                message = string.Format(
                                                          "You still have {0} unanswered question{1} that {2} required. \n\n{3} question{1} must be answered before you complete this assignment.",
                                                          incomplete_questions,
                                                          incomplete_questions == 1 ? "" : "s",
                                                          incomplete_questions == 1 ? "is" : "are",
                                                          incomplete_questions == 1 ? "This" : "These");
                                            } else {
                                                // A non-empty message on the response replaces the
                                                // built-in text, whatever the count.
                                                message = response.missing_questions_message;
                                            }

                                            // DisplayAlert returns true for the accept button, so
                                            // "Answer Now" keeps the user on the page and "Later"
                                            // falls through to leaving.
                                            var answerNow = await DisplayAlert("Unanswered Questions", message, "Answer Now", "Later");
                                            if (answerNow) { return; }
                                        }

                                        // Pops only while the page is still attached; a failed pop
                                        // is reported as a warning instead of crashing the
                                        // command.
                                        if (Parent != null) {
                                            try {
                                                await Navigation.PopAsync(App.ShouldAnimate);
                                            } catch (Exception ex) {
                                                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                                            }
                                        }
                                    })
                                },
                                new CustomButton()
                                {
                                    Text = "NEXT",
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    IsBanner = true,
                                    Command = new Command(async () =>
                                    {
                                        // Same required-question check as DONE, repeated here.
                                        var incomplete_questions = section.is_inventory ?
                                                                   0 :
                                                                   section.visible_questions.Count(q => q.response_type != "readonly" && !q.isAnswered && q.is_required);

                                        if (incomplete_questions > 0)
                                        {
                                            string message = "";
                                            if (string.IsNullOrEmpty(response.missing_questions_message)) {
                                                message = string.Format(
                                                          "You still have {0} unanswered question{1} that {2} required. \n\n{3} question{1} must be answered before you complete this assignment.",
                                                          incomplete_questions,
                                                          incomplete_questions == 1 ? "" : "s",
                                                          incomplete_questions == 1 ? "is" : "are",
                                                          incomplete_questions == 1 ? "This" : "These");
                                            } else {
                                                message = response.missing_questions_message;
                                            }

                                            var answerNow = await DisplayAlert("Unanswered Questions", message, "Answer Now", "Later");
                                            if (answerNow) { return; }
                                        }

                                        // The auto-open section is set before the pop, and the
                                        // next section is requested only after the pop has been
                                        // awaited, so the request happens once this page has left
                                        // the stack.
                                        if (responseInterface != null) {
                                            responseInterface.SetAutoOpenSection(section);
                                        }
                                        if (Parent != null) {
                                            try {
                                                await Navigation.PopAsync(App.ShouldAnimate);
                                            } catch (Exception ex) {
                                                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                                            }
                                        }
                                        if (responseInterface != null)
                                        {
                                            responseInterface.RequestNextSection(section);
                                        }
                                    })
                                },
                            }
                        },
                    }
                };

            // Runs on every appearance; the flag it sets makes OnDisplayUpdated wait before
            // scrolling. On iOS the offset saved on disappearing is reapplied on the main thread.
            this.Appearing += (sender, e) =>
            {
                appearing = true;
                if (App.IsIos && disappearingScrollPosition != null) {
                    Device.BeginInvokeOnMainThread(async () => {
                        await scrollView?.ScrollToAsync(0, disappearingScrollPosition.Value, false);
                    });
                }
            };

            // Runs each time the page leaves view: it saves the scroll offset, stamps
            // last_answered_at, archives the response, saves the list and sends progress, in that
            // order.
            this.Disappearing += async (sender, e) =>
            {
                disappearingScrollPosition = scrollView?.ScrollY;

                response.last_answered_at = DateTime.UtcNow;

                var responseModel = response.CreateResponse();
                // The created model takes the response's response_id before archiving so the
                // archive matches the stored response.
                responseModel._id = response.response_id;
                await responseModel.Archive(true, true, responseModel.local_archive_file_name);

                await App.Responses.Save(true, true, null, "section_disappear");

                // Creates the API client lazily if none exists yet.
                App.Api = App.Api ?? new API();
                App.Api.SendResponsesProgress(new List<SurveyModel>{ response });
            };
        }

        /// <summary>
        /// Featured attachments are taken from the whole response rather than from this section.
        /// </summary>
        private void AddFeaturedAttachments()
        {
            var featured = response.FilteredAttachments(null).Where(x => x.is_featured).ToList();
            // An empty result adds nothing, not even a header.
            if (featured == null || featured.Count == 0) return;

            AddAttachmentsToView(featured, "Featured Attachments");
        }

        /// <summary>
        /// Adds nothing when the section lists no attachment ids.
        /// </summary>
        private void AddSectionAttachments()
        {
            if (!section.attachments_ids.HasItems()) return;

            // Featured attachments are excluded because AddFeaturedAttachments already shows them,
            // so none appears twice.
            var attachments = response.FilteredAttachments(null).Where(x => section.attachments_ids.Contains(x._id) && !x.is_featured).ToList();
            if (attachments == null || attachments.Count == 0) return;

            AddAttachmentsToView(attachments, "Section Attachments");
        }

        /// <summary>
        /// Builds a collapsible header as a readonly title numbered 0, plus one tappable cell per
        /// attachment, and appends both to questionLayout.
        /// </summary>
        private void AddAttachmentsToView(List<AttachmentModel> attachments, string sectionTitle)
        {
            var questionView = new QuestionTitleView(new QuestionModel() { text = sectionTitle, response_type = "readonly" }, 0, false);
            // Both the featured and the section groups write the same FeaturedAttachmentsCollapsed
            // setting, so collapsing either one sets the saved state for both.
            questionView.collapseToggled += (bool collapsed) => 
            {
                Helpers.Settings.FeaturedAttachmentsCollapsed = collapsed;
            };

            var attachmentsView = new StackLayout()
            {
                Padding = 0
            };

            foreach (var attachment in attachments)
            {
                var cell = new AttachmentCell();
                // The tap handler reads the model back from the sender's BindingContext, so this
                // assignment is what links each cell to its attachment.
                cell.View.BindingContext = attachment;

                var tapped = new TapGestureRecognizer();
                tapped.Tapped += async (object sender, EventArgs e) => {
                    var attachmentModel = (AttachmentModel)((View)sender).BindingContext;
                    if (attachmentModel != null) {
                        await Navigation.PushAsync(new AttachmentDetailPage(attachmentModel, response._id) { BackgroundColor = UI.White }, App.ShouldAnimate);
                    }
                };
                cell.View.GestureRecognizers.Add(tapped);

                attachmentsView.Children.Add(cell.View);
            }

            // The attachment layout is handed to the title view before the saved collapse state is
            // applied by ToggleCollapse.
            questionView.question_view = attachmentsView;
            if (Helpers.Settings.FeaturedAttachmentsCollapsed) questionView.ToggleCollapse();

            // The header goes in before the attachment list so the list sits directly under its
            // title.
            questionLayout.Children.Add(questionView);
            questionLayout.Children.Add(attachmentsView);
        }

        /// <summary>
        /// Marshals to the main thread and records the visible count before recomputing, so the
        /// callback can tell how many questions became visible.
        /// </summary>
        private void UpdateVisibleQuestions()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var previous_visible_count = section.visible_questions.Count;
                response.SetQuestionVisibilityForSections(new List<SectionModel>{ section }, () => {
                    UpdateDisplay(previous_visible_count);

                    // We need to update the scroll position again
                    if (App.IsIos) OnDisplayUpdated();
                });
            });
        }

        /// <summary>
        /// Saves the scroll offset before the views change, refreshes every question view, then
        /// shows or hides the banner. Example: 4 visible before and 6 after shows "2 Question(s)
        /// Added"; zero or a drop hides it.
        /// </summary>
        private void UpdateDisplay(int previous_visible)
        {
            scrollPosition = scrollView?.ScrollY;

            var difference = section.visible_questions.Count - previous_visible;

            foreach (var questionView in questionViews.AsNotNull()) {
                questionView.UpdateDisplay();
            }

            if (difference > 0) {
                newQuestionLabel.Text = string.Format("{0} Question(s) Added", difference);
                newQuestionLabel.IsVisible = true;
            } else {
                newQuestionLabel.IsVisible = false;
            }
        }

        /// <summary>
        /// Called only on iOS after a visibility update. If the page has just appeared it waits 10
        /// ms once and clears the flag, then restores the saved offset and clears it so it is not
        /// reused.
        /// </summary>
        private async void OnDisplayUpdated()
        {
            if (appearing)
            {
                // This delay gives the page time to render
                appearing = false;
                await Task.Delay(10);
            }

            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                if (scrollPosition != null)
                {
                    await scrollView?.ScrollToAsync(0, scrollPosition.Value, false);
                    scrollPosition = null;
                }
            });
        }

        /// <summary>
        /// Produces the keys RestorePage uses to find this response and section again.
        /// </summary>
        protected override PageData GetPageData()
        {
            return new PageData() {
                survey_id = response._id,
                place_id = response.place?._id,
                assignment_id = response.place?.assignment_non_null._id,
                section_key = section.key
            };
        }

        /// <summary>
        /// Fixed priority handed to the base page's restore logic.
        /// </summary>
        protected override int GetRestorePriority() {
            return 3;
        }
        /// <summary>
        /// Rebuilds the stack for a saved page: it finds the response, waits for its visible
        /// sections, pushes ResponsePage, then pushes either the inventory pages or a new
        /// SectionPage. It returns early, with a log line, when the response or section cannot be
        /// found.
        /// </summary>
        public async static Task RestorePage(PageData pageData) {
            var response = App.Responses?.GetResponse(
                pageData.survey_id,
                pageData.place_id,
                pageData.assignment_id);
            if (response == null) {
                Log.Write("SectionPage.RestorePage()-> Couldn't find response");
                return;
            }
            // Turns the WithVisibleSections callback into an awaitable; the restore does not
            // continue until that callback fires.
            var tcs = new TaskCompletionSource<bool>();
            response.WithVisibleSections(sections => 
            {
                tcs.TrySetResult(true);
            });
            var gotVisibleSections = await tcs.Task;

            SectionModel section = null;
            // Legacy inventory pages have no section to look up, so section stays null on that
            // path.
            if (!pageData.is_legacy_inventory) {
                section = response.sections?.FirstOrDefault(x => x.key == pageData.section_key);
                if (section == null) {
                    Log.Write("SectionPage.RestorePage()-> Couldn't find section");
                    return;
                }
            }
            // ResponsePage goes on first so that going back from the restored page lands on it.
            var responsePage = new ResponsePage(response);
            await App.RootPage.Detail.Navigation.PushAsync(responsePage, App.ShouldAnimate);
            
            if (pageData.is_inventory) 
            {
                var selected_section = response.sections.FirstOrDefault(x => x.key == pageData.section_key);
                var inventoryPage = new InventoryPage(response, selected_section, responsePage);
                await App.RootPage.Detail.Navigation.PushAsync(inventoryPage, App.ShouldAnimate);

                if (!string.IsNullOrEmpty(pageData.item_product) || !string.IsNullOrEmpty(pageData.item_product_id)) {
                    // First looks for an item matching id, brand and store, then falls back to
                    // product name, brand and store; store numbers are compared as strings.
                    var item = response.inventory_template?.items.AsNotNull().FirstOrDefault(x => 
                        x._id == pageData.item_product_id && x.brand == pageData.item_brand && x.store_number.ToString() == pageData.item_store) ??
                    response.inventory_template?.items.AsNotNull().FirstOrDefault(x => 
                        x.product == pageData.item_product && x.brand == pageData.item_brand && x.store_number.ToString() == pageData.item_store);
                    if (item != null) {
                        // Marks the page as legacy inventory when no section matched the saved
                        // key.
                        var newPageData = new PageData {
                            survey_id = response._id,
                            place_id = response.place?._id,
                            assignment_id = response.place?.assignment_non_null._id,
                            section_key = selected_section?.key,
                            question_id = pageData.question_id,
                            pending_images = pageData.pending_images,
                            is_inventory = true,
                            is_legacy_inventory = selected_section == null,
                            item_product = item.product,
                            item_product_id = item._id,
                            item_brand = item.brand,
                            item_store = item.store_number.ToString()
                        };

                        await App.RootPage.Detail.Navigation.PushAsync(
                            new InventoryDetailPage(response, item, selected_section, inventoryPage, newPageData),
                            App.ShouldAnimate);
                    }
                }
            }
            else 
            {
                // ResponsePage is passed as the response interface so NEXT can ask it for the
                // following section, and pageData is passed as the restore bundle.
                var sectionPage = new SectionPage(section, response, responsePage, pageData);
                await App.RootPage.Detail.Navigation.PushAsync(sectionPage, App.ShouldAnimate);
            }
        }

        /// <summary>
        /// If the response is not uploaded but missing from the global list, it is added back
        /// unless deleted, and the event is reported either way. The response is then archived and
        /// the list saved.
        /// </summary>
        protected override async void OnEnterBackground(talraRel.App sender)
        {
            if (response != null && !response.is_uploaded)
            {
                if (App.Responses?.responses != null && !App.Responses.responses.Contains(response))
                {
                    var addedToList = false;
                    if (!response.is_uploaded && !response.is_deleted)
                    {
                        App.Responses.responses.Add(response);
                        addedToList = true;
                    }

                    TrackingHelper.TrackHandledException(
                        new Exception("Response was not included in responselist"),
                        new Dictionary<string, string>{
                            { "source", "section_page_bg" },
                            { "survey_id", response._id},
                            { "place_id", response.place?._id},
                            { "user_id", App.User?._id},
                            { "is_deleted", response.is_deleted.ToString()},
                            { "is_uploaded", (response.media_uploaded && response.data_uploaded).ToString()},
                            { "added_to_list", addedToList.ToString()},
                        },
                        TrackingHelper.ExceptionSeverity.WARNING
                    );
                }
            }

            var responseModel = response.CreateResponse();
            responseModel._id = response.response_id;
            await responseModel.Archive(true, true, responseModel.local_archive_file_name);

            // The first argument is false here, whereas the disappearing handler passes true.
            await App.Responses.Save(false, true, null, "section_bg");
        }

        #region Helpers

        /// <summary>
        /// Removes the first barcode question, if any, and inserts a new barcode question at the
        /// top of the section.
        /// </summary>
        void AddBarcodeTest() {
            var barcode = section.questions.FirstOrDefault(x => x.response_type == "barcode");
            if (barcode != null) {
                section.questions.Remove(barcode);
            }
            section.questions.Insert(0,new QuestionModel(){
                response_type = "barcode",
                text = "Capture as many unique barcodes on the end-cap as possible.",
            });
        }

        #endregion
    }
}
