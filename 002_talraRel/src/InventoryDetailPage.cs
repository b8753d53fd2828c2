/*
 * Shows and edits one inventory item of a survey response. The page has a header with the product
 * name, optional example images and one view per question of the inventory section, followed by a
 * DONE banner button. Each shared question model is reset and then reloaded from the item's stored
 * answer before its view is built. Later answer changes flow back through OnValueChanged handlers
 * into item fields, into UpdateVisibleQuestions and, for presence questions, into
 * OnPresenceChange, which enables or disables the entries kept in SemanticQuestions. Answers are
 * compiled into Item.answers and the response is saved when the page disappears or the app goes to
 * background. RestorePage rebuilds this page, with the pages beneath it, from saved PageData.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

using Xamarin.Forms;
using Survey.Helper;
using Survey.TransitionLogic;
using Plugin.Toasts;
using talraRel.Controls;

namespace talraRel
{
	/// <summary>
	/// Detail page for a single InventoryItemModel. Its state lives in the question models it
	/// mutates and in two lookup tables filled while the constructor builds the views.
	/// </summary>
	public class InventoryDetailPage : CustomPage
	{
		InventoryModel Inventory;
		InventoryItemModel Item;
		/// <summary>
		/// Taken by reference from the section, so the same QuestionModel objects serve every item
		/// opened from that section. The constructor resets and reloads them for this item.
		/// </summary>
		List<QuestionModel> Questions;
		SectionModel section;
		string Inv_Fields;
		private readonly InventoryPage InventoryPage;
		private readonly SurveyModel response;

		/// <summary>
		/// Keyed by semantic_meaning. Holds the first free_text, integer or decimal question met
		/// for each meaning that passes IsValid; later questions with the same meaning are not
		/// registered. OnPresenceChange and the OCR list_price prefill read it.
		/// </summary>
		Dictionary<string, Tuple<QuestionModel, _Question_free_text>> SemanticQuestions = new Dictionary<string, Tuple<QuestionModel, _Question_free_text>>();
		/// <summary>
		/// Keyed by question.key and filled with Dictionary.Add, so keys must be unique among
		/// displayed questions; a repeated key throws. Questions skipped by the product filter get
		/// no entry, so visibility updates never touch them.
		/// </summary>
		Dictionary<string, StackLayout> QuestionViews = new Dictionary<string, StackLayout>();
		private IToastNotificator notificator = DependencyService.Get<IToastNotificator>();

		/// <summary>
		/// Returned by GetPageData and handed to photo question views. It is null unless the page
		/// was built by RestorePage or given a bundle.
		/// </summary>
		private readonly PageData restoreBundle = null;
		/// <summary>
		/// Set while OnPresenceChange runs, so a nested call made during that loop returns at once
		/// instead of walking SemanticQuestions again.
		/// </summary>
		private bool updatingSemantic = false;

        /// <summary>
        /// Finds the response by survey, place and assignment id and waits until
        /// WithVisibleSections has called back. Only then does it read sections. It pushes
        /// ResponsePage, then InventoryPage, then a new detail page for the matching item. With no
        /// response it logs and pushes nothing.
        /// </summary>
        public static async Task RestorePage(PageData pageData)
        {
            SurveyModel response = App.Responses?.GetResponse(pageData.survey_id, pageData.place_id, pageData.assignment_id);
            if (response == null)
            {
                Log.Write("InventoryDetailPage.RestorePage()-> Couldn't find response");
                return;
            }
            // Turns the callback into something awaitable. TrySetResult ignores any later call, so
            // a callback raised more than once does no harm; a callback never raised leaves the
            // await pending.
            var tcs = new TaskCompletionSource<bool>();
			response.WithVisibleSections((sections) => {
                tcs.TrySetResult(true);
            });
            await tcs.Task;
            // May be null when no inventory section has the saved key; InventoryPage is then built
            // with a null section.
            SectionModel inventorySection = response.sections.AsNotNull().FirstOrDefault(x => x != null && x.type == "inventory" && x.key == pageData.section_key);
            ResponsePage responsePage = new ResponsePage(response);
            InventoryPage inventoryPage = new InventoryPage(response, inventorySection, null);
			await App.RootPage.Detail.Navigation.PushAsync(responsePage, App.ShouldAnimate);
			await App.RootPage.Detail.Navigation.PushAsync(inventoryPage, App.ShouldAnimate);
            // The two lower pages are already pushed here, so an unresolved item leaves the user
            // on the inventory list.
            if (response.inventory_template != null && response.inventory_template.items.HasItems())
            {
                int store_number = 0;
                // TryParse writes 0 on failure, so "12" gives 12 and "abc" or null gives 0; 0 then
                // takes part in the item match.
                int.TryParse(pageData.item_store, out store_number);
                // The product id is tried first; the product name at the fallback below is used
                // only if no item matches id, brand and store.
                InventoryItemModel item = response.inventory_template.items.FirstOrDefault(x => x._id == pageData.item_product_id && x.brand == pageData.item_brand && x.store_number == store_number);
                if(item != null)
                {
                    // Legacy inventories pass a null section, so the constructor falls back to the
                    // first section whose type is "inventory".
                    await App.RootPage.Detail.Navigation.PushAsync(new InventoryDetailPage(response, item, (pageData.is_legacy_inventory) ? null : inventorySection, inventoryPage, pageData), App.ShouldAnimate);
                }
                else
                {
                    item = response.inventory_template.items.FirstOrDefault(x => x.product == pageData.item_product && x.brand == pageData.item_brand && x.store_number == store_number);
                    if(item != null)
                    {
                        await App.RootPage.Detail.Navigation.PushAsync(new InventoryDetailPage(response, item, (pageData.is_legacy_inventory) ? null : inventorySection, inventoryPage, pageData), App.ShouldAnimate);
                    }
                    else
                    {
                        Log.Write("InventoryDetailPage.RestorePage()-> Couldn't resolve item (product: {0}, brand: {1}, store_number: {2}, product_id: {3})", pageData.item_product, pageData.item_brand, pageData.item_store, pageData.item_product_id);
                        return;
                    }
                }
            }
        }

		/// <summary>
		/// Builds the whole page up front. from_barcode only controls the not-carried warning
		/// toast. recognizedPriceBarcode supplies OCR price candidates, which are stored on an
		/// answer here and offered as a choice on first appearance.
		/// </summary>
		public InventoryDetailPage (SurveyModel response, InventoryItemModel item, SectionModel section = null, InventoryPage inventoryPage = null, PageData restoreBundle = null, bool from_barcode = false, SurveyBarcode recognizedPriceBarcode = null)
		{
		    if (section != null && !string.IsNullOrEmpty(section.name))
            {
                Title = section.name;
            }
            else
            {
                Title = "Inventory Item Detail";
            }
			Item = item;
			Inventory = response.inventory_template;
			this.InventoryPage = inventoryPage;
			this.restoreBundle = restoreBundle;
            InventoryTracking.Track(item);
		    this.section = section;
		    this.response = response;
		    // The explicit section wins. Otherwise the first "inventory" section's questions are
		    // used, which stays null when no such section exists and leads to the tracked warning
		    // after the question loop.
		    if (section != null)
		    {
		        Questions = section.questions;
		    }
		    else
		    {
		        Questions = response.sections?.FirstOrDefault(x => x.type == "inventory")?.questions;
		    }
			Inv_Fields = response.inv_fields;
			// Stamped in UTC each time the detail page is opened, before any answer is changed.
			item.last_answered_at = DateTime.UtcNow;
			BindingContext = item;
			StackLayout view = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
			view.Children.Add(new StackLayout() { Padding = 0, Spacing = 0, Children = {
                    new StackLayout(){ Padding = 10, Children = {
                            new CustomLabel(UI.Styles.LabelQuestionText){ Text = item.product, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.CenterAndExpand, HorizontalTextAlignment = TextAlignment.Center },
                            new CustomLabel(){ HorizontalOptions = LayoutOptions.CenterAndExpand, HorizontalTextAlignment = TextAlignment.Center, FontSize = 12, Text = item.barcode_label_text, IsVisible = !string.IsNullOrEmpty(item.barcode_label_text) }
                        }
                    }
				},
				BackgroundColor = UI.White
			});
			ScrollView scroller = new ScrollView() { Content = view, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            // More than one URL gives a swipeable carousel. Blank entries are skipped, and a URL
            // that Uri rejects throws before images.Add, so it is tracked as a warning and left
            // out of the carousel.
            if (item.example_image_urls != null && item.example_image_urls.Count > 1)
            {
                var images = new List<Image>();
                foreach (var image_url in item.example_image_urls)
                {
                    if(!string.IsNullOrEmpty(image_url?.Trim()))
                    {
                        try
                        {
                            Image itemImage = new Image() { Source = ImageSource.FromUri(new Uri(image_url?.Trim())) };
                            images.Add(itemImage);
                            // Each image opens its own trimmed URL full screen; pushing animates
                            // only when App.IsIos is true.
                            itemImage.GestureRecognizers.Add(new TapGestureRecognizer
                            {
                                Command = new Command(async (object obj) =>
                                {
                                    AttachmentModel attachment = new AttachmentModel { url = image_url?.Trim(), title = "Example Product Image" };
                                    await this.Navigation?.PushAsync(new AttachmentDetailPage(attachment), App.IsIos);
                                })
                            });
                        }
                        catch (Exception)
                        {
                            TrackingHelper.TrackHandledException(new ArgumentException("Invalid Inventory item URL."), new Dictionary<string, string> { { "survey_id", response?._id }, { "product", item.product } }, TrackingHelper.ExceptionSeverity.WARNING);
                        }
                    }
                }
                // Starts on the first image; ItemsSource is the list of Image views built above,
                // not the URLs.
                var carousel = new CarouselView.FormsPlugin.Abstractions.CarouselViewControl() { VerticalOptions = LayoutOptions.FillAndExpand, IsSwipeEnabled = true, HeightRequest = 200, ShowArrows = true };
                carousel.Position = 0;
                carousel.ItemsSource = images;
                view.Children.Add(new StackLayout() { Padding = 0, Spacing = 0, Children = {
                        new StackLayout(){ Padding = 10, Children = {
                                new CustomLabel(UI.Styles.LabelQuestionText){ Text = "Example Product Images", VerticalOptions = LayoutOptions.Start },
                            }
                        },
                        new BoxView(){ Color = UI.Highlight, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand }
                    },
                    BackgroundColor = UI.BackgroundGrey
                });
                view.Children.Add(new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0),
                    Children = {
                        carousel
                    },
                    VerticalOptions = LayoutOptions.FillAndExpand
                });
            }
            else if (item.example_image_urls != null && item.example_image_urls.Count > 0 && !string.IsNullOrEmpty(item.example_image_urls[0]?.Trim()) || !string.IsNullOrEmpty(item.cleaned_example_image_url))
            {
                string image_url = String.Empty;
                // The first listed URL, trimmed, is preferred; the cleaned URL is used only when
                // the list has no usable first entry.
                if
                (
                    item.example_image_urls != null
                    && item.example_image_urls.Count > 0
                    && !string.IsNullOrEmpty(item.example_image_urls[0]?.Trim())
                )
                {
                    image_url = item.example_image_urls[0]?.Trim();
                }
                else
                {
                    image_url = item.cleaned_example_image_url;
                }
                Image itemImage = new Image() { HeightRequest = 200, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.CenterAndExpand };
                // A malformed URL leaves the image without a source. The warning is tracked, but
                // the empty image and its header are still added.
                try
                {
                    itemImage.Source = ImageSource.FromUri(new Uri(image_url));
                }
                catch(Exception)
                {
                    TrackingHelper.TrackHandledException(new ArgumentException("Invalid Inventory item URL."), new Dictionary<string, string> { { "survey_id", response?._id }, { "product", item.product } }, TrackingHelper.ExceptionSeverity.WARNING);
                }
                itemImage.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async (object obj) =>
                    {
                        // The tap target is cleaned_example_image_url, not the image_url chosen
                        // above.
                        AttachmentModel attachment = new AttachmentModel { url = item.cleaned_example_image_url, title = "Example Product Image" };
                        await this.Navigation?.PushAsync(new AttachmentDetailPage(attachment), App.IsIos);
                    })
                });
                view.Children.Add(new StackLayout() { Padding = 0, Spacing = 0, Children = {
                        new StackLayout(){ Padding = 10, Children = {
                                new CustomLabel(UI.Styles.LabelQuestionText){ Text = "Example Product Image", VerticalOptions = LayoutOptions.Start },
                            }
                        },
                        new BoxView(){ Color = UI.Highlight, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand }
                    },
                    BackgroundColor = UI.BackgroundGrey
                });
                view.Children.Add(new StackLayout()
                {
                    Padding = new Thickness(10, 0),
                    Children = {
                        itemImage
                    }
                });
            }
			CustomEntry lastEntry = null;
			if (Questions != null)
			{
				IQuestionView lastView = null; //if theres a next view to focus on in SetFocusOnNextQuestion, set the value here
				lastEntry = null;
                
                // True only when some question has a transition whose destination equals its own
                // key. Only then do the answer views get an extra handler that calls
                // UpdateVisibleQuestions.
                var areTransitionsPresent = Questions.AsNotNull().Any(x => x.transitions.HasItems() && x.transitions.Any(t => t.destination == x.key));
				// Indexed in list order, so views appear in question order; null entries produce
				// nothing.
				for (var x = 0; x < Questions.Count; x++)
				{
					var question = Questions[x];
					if (question != null)
					{
						if (question.semantic_meaning != "product" || item.is_user_added_item) // Don't add unnecessary product column question if one exists
						{
							IQuestionView newQuestion = null;
							// Header block: a grey band with the question text. " (Required)" and
							// the attention icon appear only for required, non-readonly questions.
							StackLayout label = new StackLayout()
							{
								Orientation = StackOrientation.Vertical,
								Children =
								{
									new StackLayout()
									{
										Padding = 0,
										Spacing = 0,
										Children = {
											new BoxView(){ Color = UI.BorderGrey, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand },
											new StackLayout(){ Orientation = StackOrientation.Horizontal, Padding = 10, Children = {
													new CustomLabel(UI.Styles.LabelQuestionText){ Text = question.is_required && question.response_type != "readonly" ? question.text + " (Required)" : question.text, VerticalOptions = LayoutOptions.Start },
													new Image
													{
														Aspect = Aspect.AspectFit,
														Source = ImageSource.FromFile("attention.png"),
														HeightRequest = 20,
														WidthRequest = 20,
														VerticalOptions = LayoutOptions.Center,
														IsVisible = (question.is_required && question.response_type != "readonly")
													}
													}
											},
											new BoxView(){ Color = UI.Highlight, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand }
										},
										BackgroundColor = UI.BackgroundGrey
									}
								}
							};
                            
							//// Reset Values for new view
							question.choices.All(x => { x.optional_value = string.Empty; return true; });
                            // The reset steps run before this item's answer is loaded because the
                            // question objects are shared across items. Without them, choices,
                            // text and photos from the last item opened would show on this one.
                            question.ClearChoices();
                            question.barcode_list = new List<BarcodeAnswer>(); // Need to re-query barcode picture from file system
                            question.recognized_text = new List<RecognizedTextAnswer>(); // Need to re-query any recognized text from files
                            question.answer = ""; // Clear
                            question.is_disabled_not_carried = false;
							question.is_disabled_out_of_stock = false;
                            // Only a non-empty list is replaced; a null images_list stays null.
                            if (question.images_list != null && question.images_list.HasItems())
                            {
                                question.images_list = new string[] { };
                            }
							// Matched on question_id equal to the question's _id. It is null when
							// the item has no answers or none for this question, and the view then
							// starts blank.
							AnswerModel itemAnswer = item.answers?.FirstOrDefault(a => a.question_id == question._id);
                            // Non-readonly questions with a non-blank description show it above
                            // the input, with shims replaced from the response. Readonly questions
                            // render their own view in the switch below.
                            if (question.response_type != "readonly")
                            {
                                if (!string.IsNullOrEmpty(question?.description?.Trim()))
                                {
                                    label.Children.Add(new _Question_readonly(question.GetShimReplacedDescription(response), question.should_scale_description_images));
                                }

                            }


							// A response type not listed here gets only its header block and no
							// input.
							switch (question.response_type)
							{
								case "single_select":
									// Optional texts are placed on the choices before Choose marks
									// the stored selection, so allow_text choices show their saved
									// text.
									if (itemAnswer != null)
									{
										SetOptionalValues(question, itemAnswer);
										question.Choose(itemAnswer);
									}
									var singleSelectView = new _Question_single_select(question, false);
									// A presence answer sets Item.presence and re-applies
									// enable/disable rules to the semantic entries. Choosing
									// not_carried on a page opened from a barcode scan also shows
									// a six-second warning toast.
									if (question.is_presence_question) 
									{
										singleSelectView.OnValueChanged += () =>
										{
											if(question.selected_presence_type == "not_carried" && from_barcode)
											{
												notificator.Notify(ToastNotificationType.Error, "Warning", "You opened this item from a barcode scan but indicated that it is not carried / void. Please double check your selected answer.", TimeSpan.FromSeconds(6));
											}
											Item.presence = question.presence_answer;
											OnPresenceChange(question.selected_presence_type);
										};
									}
									// Subscribed after the presence handler, so presence rules are
									// applied before visibility is recomputed.
									if (areTransitionsPresent) {
										singleSelectView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { singleSelectView } });
									break;
								case "multiple_select":
									if (itemAnswer != null)
									{
										SetOptionalValues(question, itemAnswer);
										question.Choose(itemAnswer);
									}
									var multipleSelectView = new _Question_multiple_select(question);
									if (areTransitionsPresent) {
										multipleSelectView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { multipleSelectView } });
									break;
								case "time":
								case "duration":
									// The stored value is cast directly to string and becomes the
									// answer text.
									if (itemAnswer != null)
									{
										question.answer = (string)itemAnswer.value;
									}
									var timeView = new _Question_time(question);
									if (areTransitionsPresent) {
										timeView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { timeView } });
									break;
								case "free_text":
								case "integer":
								case "decimal":
									if (itemAnswer != null)
									{
										question.answer = (string)itemAnswer.value;
									}
									// Unlike most other types, this view is also kept as
									// newQuestion so the focus chain below can reach it.
									_Question_free_text freeTextView = new _Question_free_text(question);
									if (areTransitionsPresent) {
										freeTextView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									newQuestion = freeTextView;
                                    
									// Add special calculations + transfers to fields that are covered
							        switch (question.semantic_meaning)
							        {
								        case "facings":
									        if (question.response_type == "integer")
									        {
										        freeTextView.OnValueChanged += () =>
										        {
											        if (int.TryParse(question.answer, out var value))
											        {
												        Item.facings = value;
											        }
											        else
											        {
												        Item.facings = null;
											        }
										        };
									        }
									        break;
								        case "filled":
									        if (question.response_type == "integer")
									        {
										        freeTextView.OnValueChanged += () =>
										        {
											        if (int.TryParse(question.answer, out var value))
											        {
												        Item.filled = value;
											        }
											        else
											        {
												        Item.filled = null;
											        }
										        };
									        }
									        break;
								        case "inv_count":
                                            if (question.response_type == "integer")
                                            {
                                                freeTextView.OnValueChanged += () =>
                                                {
                                                    if (int.TryParse(question.answer, out var value))
                                                    {
                                                        Item.inv_count = value;
                                                    }
                                                    else
                                                    {
                                                        Item.inv_count = null;
                                                    }
                                                };
                                            }
									        break;
								        case "list_price":
									        if (question.response_type == "decimal")
									        {
										        freeTextView.OnValueChanged += () =>
										        {
											        // Parsed with double.TryParse under the current
											        // culture; for example, "3.99" gives 3.99 where "."
											        // is the decimal separator.
											        if (double.TryParse(question.answer, out var value))
											        {
												        Item.list_price = value;
											        }
											        else
											        {
												        Item.list_price = null;
											        }

										        };
									        }
									        break;
								        case "needed":
									        if (question.response_type == "integer")
									        {
										        freeTextView.OnValueChanged += () =>
										        {
											        if (int.TryParse(question.answer, out var value))
											        {
												        Item.needed = value;
											        }
											        else
											        {
												        Item.needed = null;
											        }

										        };
									        }
									        break;
                                        case "product":
									        if (question.response_type == "free_text")
									        {
										        // Product names are copied as typed, with no
										        // parsing, so an empty answer leaves Item.product as
										        // "".
										        freeTextView.OnValueChanged += () => { Item.product = question.answer; };

									        }
									        break;
							        }
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { freeTextView } });

									// Only the first question with a given meaning is registered,
									// so presence rules and the OCR prefill act on that one entry.
									if (!question.semantic_meaning.IsValid() || SemanticQuestions.ContainsKey(question.semantic_meaning))
									{
										break;
									}


									SemanticQuestions[question.semantic_meaning] = Tuple.Create(question, freeTextView);


									break;
								case "open_ended_text":
									if (itemAnswer != null)
									{
										question.answer = (string)itemAnswer.value;
									}
									var openEndedView = new _Question_open_ended_text(question);
									if (areTransitionsPresent) {
										openEndedView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									// Open-ended text joins the focus chain like free text.
									newQuestion = openEndedView;
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { openEndedView } });
									break;
								case "readonly":
									if (itemAnswer != null)
									{
										question.answer = (string)itemAnswer.value;
									}
									// The readonly view gets the response, so its content can draw
									// on response data; it has no change handler.
									_Question_readonly readonlyView = new _Question_readonly(question, response);
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { readonlyView } });
									break;
								case "photo":
									// Each part is restored separately. A missing string array or
									// an empty barcode or text list keeps the fresh value set by
									// the reset above.
									if (itemAnswer != null)
									{
										if(itemAnswer.value != null && itemAnswer.valueToStringArray != null)
                                        {
                                            question.images_list = itemAnswer.valueToStringArray;
                                        }
                                        if (itemAnswer.barcode_list.HasItems())
                                        {
                                            question.barcode_list = itemAnswer.barcode_list;
                                        }
                                        if (itemAnswer.recognized_text.HasItems())
                                        {
                                            question.recognized_text = itemAnswer.recognized_text;
                                        }
									}
									// Receives this page and restoreBundle, so photo capture can
									// work from this page and its state.
									var photoView = new _Question_photo(question, this, response, restoreBundle);
									if (areTransitionsPresent) {
										photoView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { photoView } });
									break;
								case "video":
									if (itemAnswer != null)
									{
										question.answer = (string)itemAnswer.value;
									}
									var videoView = new _Question_video(question, this);
									if (areTransitionsPresent) {
										videoView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { videoView } });
									break;
								case "date":
									if (itemAnswer != null)
									{
										question.answer = (string)itemAnswer.value;
									}
									var dateView = new _Question_date(question);
									if (areTransitionsPresent) {
										dateView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { dateView } });
									break;
								case "rating_scale":
									if (itemAnswer != null)
									{
										question.answer = (string)itemAnswer.value;
									}
									var ratingScaleView = new _Question_rating_scale(question);
									if (areTransitionsPresent) {
										ratingScaleView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { ratingScaleView } });
									break;
								case "barcode":
									// The barcode list comes from the answer, or is a new empty
									// list; question.answer stays "" from the reset.
									question.barcode_list = itemAnswer?.barcode_list ?? new List<BarcodeAnswer>(); // Need to re-query barcode picture from file system
									var barcodeView = new _Question_barcode(question, this, response, item);
									if (areTransitionsPresent) {
										barcodeView.OnValueChanged += () => { UpdateVisibleQuestions(); };
									}
									label.Children.Add(new StackLayout { Padding = new Thickness(10, 0), Children = { barcodeView } });
									break;
							}
							// Only text-like views set newQuestion, and lastView is overwritten
							// even with null. With free_text A, photo B and free_text C, A's
							// focus-next is never wired to C, because lastView is null after B.
							if (newQuestion != null && lastView != null) {
								lastView.OnRequestFocusNext += ((object sender, EventArgs e) => {
									newQuestion.RequestFocus();
								});
							}
							lastView = newQuestion;
							// Shown only when the question is not hidden by a transition and
							// IsSupported is true. UpdateVisibleQuestions applies the same rule
							// later.
							label.IsVisible = question?.is_transition_hidden == false && question.IsSupported;
                            QuestionViews.Add(question.key, label);
							view.Children.Add(label);
						}
					}
				}
			}
            else
            {
                // With no questions the page still shows the header, any images and DONE.
                TrackingHelper.TrackHandledException(new ArgumentException("Questions was null on inventary detail"), new Dictionary<string, string> { { "survey_id", response?._id }, { "section_id", section?.key } }, TrackingHelper.ExceptionSeverity.WARNING);
            }
			var doneButton = new CustomButton { Text = "DONE", VerticalOptions = LayoutOptions.EndAndExpand, IsBanner = true };
			doneButton.Command = new Command(async () =>
			{
				// Disabled for the whole handler, so a second tap cannot start another check or
				// pop. Each exit path re-enables it.
				doneButton.IsEnabled = false;
				// Required questions greyed out by presence don't count as unanswered. Without a
				// section, the first "inventory" section is used, as for the questions.
				var unanswered = (section ?? response.sections?.FirstOrDefault(x => x != null && x.type == "inventory"))?.visible_questions.Count(q => q.response_type != "readonly" && !q.isAnswered && q.is_required && !q.is_disabled_not_carried && !q.is_disabled_out_of_stock) ?? 0;
				// The count comes from the section's visible_questions, not from QuestionViews.
				// Questions hidden by transitions do not count.
				if (unanswered > 0)
				{
					string unansweredMessage = "";
					// A response-level message replaces the generated text. With one question
					// left, the generated text reads "You still have 1 unanswered question that is
					// required" followed by "This question must be answered…".
					if (string.IsNullOrEmpty(response.missing_questions_message))
					{
						unansweredMessage = $"You still have {unanswered} unanswered question{(unanswered == 1 ? "" : "s")} that {(unanswered == 1 ? "is" : "are")} required. \n\n{(unanswered == 1 ? "This" : "These")} question{(unanswered == 1 ? "" : "s")} must be answered before you complete this assignment.";
					}
					else
					{
						unansweredMessage = response.missing_questions_message;
					}
					// "Answer Now" returns true and keeps the page open; "Later" falls through and
					// leaves the page.
					if (await this.DisplayAlert("Unanswered Questions", unansweredMessage, "Answer Now", "Later"))
					{
						doneButton.IsEnabled = true;
						return;
					}
				}
                try{
                    // Pops only while the page is still attached to navigation. Any failure from
                    // PopAsync is tracked as a warning, not thrown.
                    if (this.Parent != null)
                        await this.Navigation.PopAsync(App.ShouldAnimate);
                }
                catch(Exception ex)
                {
                    TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                }
				doneButton.IsEnabled = true;
			});

			if (item != null && item.is_user_added_item)
			{
				// Delete exists only for user-added items. It marks the item deleted and then runs
				// the DONE command, which can still stop at the unanswered prompt.
				ToolbarItems.Add(new ToolbarItem { Text = "Delete", Command = new Command(async () =>
				{
					var result = await Compare.DisplayAlert(this, "Warning", $"Are you sure you want to delete \"{item.product}\"?", "Yes", "No", true);
					if(result)
					{
						item.is_deleted = true;
						doneButton?.Command?.Execute(null);
					}
				})
				});
			}
			if (lastEntry != null)
			{
				lastEntry.Completed += (sender, e) =>
				{
					doneButton.Command.Execute(null);
				};
			}
            int padding = 0;
			Content = new StackLayout { Padding = padding, Spacing = 0, Children = { scroller, doneButton } };
			// Disappearing also fires when another page is pushed on top, such as the attachment
			// viewer. Answers are then compiled, reported and saved each time as well.
			Disappearing += async (object sender, EventArgs e) =>
			{
                // Only an exact "" counts as blank; a null product name is left unchanged.
                bool productInfoBlank = item.is_user_added_item && item.product == "";
                if (productInfoBlank)
                {
                    if (Questions != null && Questions.Any(x => x?.semantic_meaning == "product"))
                    {
                        item.product = "Product (Please Rename)"; // Notify user to rename the product
                    }
                    else
                    {
                        item.product = item.barcode;
                    }
                }
                if (Questions != null && Questions.HasItems())
				{
					// Built only from questions not hidden by transitions; the existing answers,
					// item id, product and barcode are passed along with them.
					Item.answers = TransitionUtilities.CompileAnswers(Questions.Where(x => !x.is_transition_hidden).ToList(), Item._id, Item.product, item.answers, item.barcode).ToArray();
				}
                if(this.InventoryPage != null)
                {
                    // Lets the list page refresh this item's row. A page opened without an
                    // InventoryPage skips this.
                    this.InventoryPage.InventoryItemAnswerChanged(item);
                }
			    await App.Responses.Save(runAsync: true, task_identifier: "detail_disappeaer");
            };

		    // Local flag captured by the handler, so the price sheet is offered only on the first
		    // Appearing of this page instance.
		    bool first_appearance = true;
		    
			Appearing += async (object sender, EventArgs e) =>
		    {
		        if (first_appearance && recognizedPriceBarcode != null && recognizedPriceBarcode.RecognizedPriceStrings.HasItems())
		        {
                        // Offers the distinct detected prices plus "None of the Above". Cancel and
                        // "None of the Above" are not detected prices, so the Contains check below
                        // ignores them.
                        var actionSheetResult = await DisplayActionSheet("The following potential prices were detected for this product. Tap the one that matches the list / regular retail price for the item, or tap cancel to continue.", "Cancel", null, recognizedPriceBarcode.RecognizedPriceStrings.Distinct().Concat(new List<string> {"None of the Above"}).ToArray());
                        if (recognizedPriceBarcode.RecognizedPriceStrings.Contains(actionSheetResult))
                        {
                            if (SemanticQuestions.ContainsKey("list_price"))
                            {
                                var question = SemanticQuestions["list_price"];
                                // A list_price the user already answered is not overwritten.
                                // Otherwise the model and the entry are both set, so the field
                                // shows the picked price.
                                if (!question.Item1.isAnswered)
                                {
                                    question.Item1.answer = actionSheetResult;
                                    question.Item2.SetAnswer(actionSheetResult);
                                }
                            }
                            // The pick is also recorded on the OCR answer that the constructor
                            // created or updated.
                            var priceItemAnswer = item.answers.AsNotNull().FirstOrDefault(x => x.is_ocr_evaluated_price);
                            if (priceItemAnswer != null) {
                                priceItemAnswer.user_selected_list_price = actionSheetResult;
                            }
                        }
		        }
		        first_appearance = false;
		    };
			// Runs after the question loop because SemanticQuestions is filled there. It passes
			// false for clearDefaultValues, unlike changes made by the user.
			var preSelectedPresenceQuestion = Questions.AsNotNull().FirstOrDefault(x => x != null && x.is_presence_question);
			if (preSelectedPresenceQuestion != null)
			{
				OnPresenceChange(preSelectedPresenceQuestion.selected_presence_type, false);
			}
			// OCR candidates are kept on one answer flagged is_ocr_evaluated_price. An existing
			// one is merged; otherwise a new one is appended to the item's answers.
			if (recognizedPriceBarcode != null && recognizedPriceBarcode.RecognizedPriceStrings.HasItems())
			{
				var ocrPriceAnswer = item.answers.AsNotNull().FirstOrDefault(x => x.is_ocr_evaluated_price);
				if (ocrPriceAnswer != null)
				{
					ocrPriceAnswer.last_answered_at = DateTime.UtcNow;
					// Previous prices ["1.99","2.49"] merged with new ["2.49","3.00"] give
					// ["1.99","2.49","3.00"]. A value that is not a string array is replaced, not
					// merged.
					if (ocrPriceAnswer.value is string[] previousPrices)
					{
						ocrPriceAnswer.value = previousPrices.Concat(recognizedPriceBarcode.RecognizedPriceStrings.AsNotNull()).Distinct().ToArray();
					}
					else
					{
						ocrPriceAnswer.value = recognizedPriceBarcode.RecognizedPriceStrings.AsNotNull().Distinct().ToArray();
					}
					var recognizedText = recognizedPriceBarcode.RecognizedText.AsNotNull().Where(x => x != null).Select(x => x.AsRecognizedTextAnswer);
					// HasItems is false for a null or empty list, so that case gets a new list;
					// otherwise the text is appended.
					if (ocrPriceAnswer.recognized_text.HasItems())
					{
						ocrPriceAnswer.recognized_text.AddRange(recognizedText);
					}
					else
					{
						ocrPriceAnswer.recognized_text = recognizedText.ToList();
					}
				}
				else
				{
					var ocrAnswers = new AnswerModel[]
					{
						new AnswerModel
						{
							// Position, product id and name are stamped at creation, so this
							// answer carries its own context.
							is_ocr_evaluated_price = true,
							last_answered_at = DateTime.UtcNow,
							latitude = App.Position.Latitude,
							longitude = App.Position.Longitude,
							product_id = item._id,
							product = item.product,
							value = recognizedPriceBarcode.RecognizedPriceStrings.AsNotNull().Distinct().ToArray(),
							recognized_text = recognizedPriceBarcode.RecognizedText.AsNotNull().Where(x => x != null).Select(x => x.AsRecognizedTextAnswer).ToList()
						}
					};
					if (item.answers == null)
					{
						item.answers = ocrAnswers;
					}
					else
					{
						item.answers = item.answers.AsNotNull().Concat(ocrAnswers).ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Expects data as a KeyValuePair&lt;string,string&gt; array; with any other type, `as`
		/// yields null and nothing happens. Each pair fills the first choice whose value matches,
		/// allows text and still has an empty optional_value. Any exception is swallowed.
		/// </summary>
		private static void SetOptionalValues(QuestionModel question, AnswerModel itemAnswer)
		{
			if (itemAnswer.data != null && question.choices.HasItems())
			{
				try
				{
					var answers = itemAnswer.data as KeyValuePair<string, string>[];
					if (answers.HasItems())
					{
						foreach (var answer in answers)
						{
							// Because optional values were cleared earlier, two pairs with the
							// same key fill two separate matching choices in order, not the same
							// choice twice.
							var choice = question.choices.FirstOrDefault(x => x.value == answer.Key && x.allow_text && string.IsNullOrEmpty(x.optional_value));
							if (choice != null) {
								choice.optional_value = answer.Value;
							}
						}
					}
				}
				catch { }
			}
		}

        /// <summary>
        /// Compiles answers into Item first so the visibility logic sees the current answers. Then,
        /// on the main thread, it recomputes visibility for the section and applies it to the
        /// stored views.
        /// </summary>
        private void UpdateVisibleQuestions() {
	        if (Questions != null && Questions.HasItems()) {
		        Item.answers = TransitionUtilities.CompileAnswers(Questions.Where(x => !x.is_transition_hidden).ToList(), Item._id, Item.product, Item.answers, Item.barcode).ToArray();
	        }
            Device.BeginInvokeOnMainThread(() => {
                // Without a section, the first "inventory" section is used, as for the questions;
                // questionCount is unused.
                var currentSection = section ?? response.sections?.FirstOrDefault(x => x != null && x.type == "inventory");
                if (currentSection == null)
                {
                    return;
                }
                var questionCount = currentSection.visible_questions.Count;
                // The callback runs after visibility is set and reapplies the show rule to every
                // view in QuestionViews whose key is still among the section's questions.
                response.SetQuestionVisibilityForSections(new List<SectionModel>{currentSection}, () => {
                    foreach(var item in QuestionViews) {
                        var question = currentSection.questions.FirstOrDefault(x => x.key == item.Key);
                        if (question != null) {
                            item.Value.IsVisible = question?.is_transition_hidden == false && question.IsSupported;
                        }
                    }
                }, Item?._id);
	        });
        }

		/// <summary>
		/// For each registered semantic question, rules are checked in order: not carried, then out
		/// of stock, then missing presence. For example, out_of_stock with no valid
		/// default_out_of_stock_answer falls through to Enable. The disabled flags it sets are what
		/// DONE excludes from the unanswered count.
		/// </summary>
		private void OnPresenceChange(string presenceType, bool clearDefaultValues = true)
		{
			if (updatingSemantic)
			{
				return;
			}

			updatingSemantic = true;

			foreach (var item in SemanticQuestions)
			{
				var question = item.Value.Item1;
				var entry = item.Value.Item2;
				if (presenceType == "not_carried" && question.disabled_on_not_carried)
				{
					question.is_disabled_not_carried = true;
					entry.Disable("Disabled since you indicated this item isn't carried.", question.default_not_carried_answer, Color.Red);
				}
				else if (presenceType == "out_of_stock" && question.default_out_of_stock_answer.IsValid())
				{
					question.is_disabled_out_of_stock = true;
					entry.Disable("Disabled since you indicated this item is out of stock.", question.default_out_of_stock_answer, Color.Red);
				}
				else
				{
					// An empty or "none" presence disables entries flagged
					// disabled_on_unanswered_presence. The continue skips the flag reset, so those
					// flags keep their previous values.
					if (!presenceType.IsValid() || presenceType == "none")
					{
						if (question.disabled_on_unanswered_presence)
						{
							entry.Disable("Disabled since you've yet to indicate if this item is present.", "", Color.Black);
							continue;
						}
					}
					question.is_disabled_not_carried = false;
					question.is_disabled_out_of_stock = false;
					entry.Enable(clearDefaultValues);
				}
			}

			updatingSemantic = false;
		}

        /// <summary>
        /// Hands CustomPage the bundle given at construction, which is null unless one was passed
        /// in.
        /// </summary>
        protected override PageData GetPageData()
        {
            return restoreBundle;
        }

        protected override int GetRestorePriority()
        {
            return 5;
        }

        /// <summary>
        /// Repeats the disappear steps when the app is backgrounded: placeholder product name, then
        /// answer compilation, but only when an item and questions exist. It does not notify
        /// InventoryPage, and it saves under its own task identifier.
        /// </summary>
        protected override async void OnEnterBackground(App sender)
        {
            if (Questions != null && Questions.HasItems() && Item != null)
            {
                bool productInfoBlank = Item.is_user_added_item && Item.product == "";
                if (productInfoBlank)
                {
                    Item.product = (Questions.Any(x => x?.semantic_meaning == "product"))
                                ? "Product (Please Rename)" // Notify user to rename the product
                                : Item.barcode;
                }
                Item.answers = TransitionUtilities.CompileAnswers(Questions.Where(x => !x.is_transition_hidden).ToList(), Item._id, Item.product, Item.answers, Item.barcode).ToArray();
            }

            // The same save as the disappear save: runAsync by default and no backup copy.
            await App.Responses.Save(task_identifier: "detail_bg");
        }
	}
}
