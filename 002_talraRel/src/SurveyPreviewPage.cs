/*
 * Builds a read-only preview screen for a survey, adjusted for one place. The constructor copies
 * the survey and applies the place's attributes, then groups the visible sections' questions into
 * a list view. Inventory sections get item counts, found through a cascade of brand, store
 * identifier and store number matches. A scrolling header holds the title, payment, time and
 * version rows, plus tappable boxes for more info, attachments, the authorization badge and store
 * info. Only the badge tap uses shared page state: the badgeShowing flag, which stops overlapping
 * badge requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Survey.Helper;
using PCLStorage;

namespace talraRel
{
    /// <summary>
    /// Page that lays out every previewable question of a survey for a given place; all of its work
    /// happens in the constructor.
    /// </summary>
    public class SurveyPreviewPage : CustomPage
    {
        /// <summary>
        /// Shared by the constructor and the item-tap handler, which swaps its ItemsSource to
        /// redraw cells after a description toggle.
        /// </summary>
        CustomListView listView = new CustomListView(null, true) { VerticalOptions = LayoutOptions.FillAndExpand, BackgroundColor = UI.White };

        /// <summary>
        /// Set while a badge request and its alert are in progress, so further taps on the
        /// authorization box do nothing until it is cleared.
        /// </summary>
        bool badgeShowing = false;

        public SurveyPreviewPage(SurveyModel surveyOriginal, PlaceModel place)
        {
            // Place attributes and the place itself are applied to the object returned by Clone,
            // not to surveyOriginal. When place is null, null attributes are passed and
            // survey.place ends up null.
            var survey = surveyOriginal.Clone();
            survey.ApplyPlaceAttributes(place?.project_place_attributes);
            survey.place = place;
            #region Title

            Title = survey.title;

            #endregion

            #region List

            listView.ItemTemplate = new DataTemplate(typeof(QuestionPreviewCell));
            listView.GroupHeaderTemplate = new DataTemplate(typeof(GroupHeaderCell));

            // Tapping a question toggles its preview description, but only when pretty_description
            // has non-whitespace text; other taps just clear the selection highlight.
            listView.ItemTapped += (sender, e) =>
            {
                var item = e.Item as QuestionModel;

                listView.SelectedItem = null;
                if (item != null && !string.IsNullOrEmpty(item.pretty_description?.Trim()))
                {
                    item.should_show_preview_description = !item.should_show_preview_description;
                    // The flag change alone is not relied on to redraw; a new ObservableCollection
                    // over the same groups is assigned so the list rebuilds its cells and shows or
                    // hides the description.
                    var items = listView.ItemsSource as IEnumerable<Model.Grouping<string, QuestionModel>>;
                    listView.ItemsSource = new ObservableCollection<Model.Grouping<string, QuestionModel>>(items);
                }
            };

            // Only sections of type "normal" or "inventory" that are not hidden in preview are
            // shown; a null sections list yields no groups.
            var sections = survey.sections.AsNotNull().Where(s => (s.type == "normal" || s.type == "inventory") && !s.hide_in_preview).ToList();
            var inventoryItems = new List<InventoryItemModel>();
            // Inventory items are chosen only when the template has items and a place is given.
            // Each branch below is tried in order, and the first that matches at least one item
            // wins. Brand and store identifier are compared after ToLower, so case is ignored.
            if (survey.inventory_template != null && survey.inventory_template.items.HasItems() && place != null)
            {
                // First choice: items matching both the place's brand and its store identifier.
                // This and the next branch are skipped when the place has no store identifier.
                if (!string.IsNullOrEmpty(place.store_identifier) && survey.inventory_template.items.Count(x => x.brand.OnNull().ToLower() == place.brand.OnNull().ToLower() && x.store_identifier.OnNull().ToLower() == place.store_identifier.OnNull().ToLower()) > 0)
                {
                    inventoryItems = survey.inventory_template.items.Where(x => x.brand.OnNull().ToLower() == place.brand.OnNull().ToLower() && x.store_identifier.OnNull().ToLower() == place.store_identifier.OnNull().ToLower()).ToList();
                }
                else if (!string.IsNullOrEmpty(place.store_identifier) && survey.inventory_template.items.Count(x => x.store_identifier.OnNull().ToLower() == place.store_identifier.OnNull().ToLower()) > 0)
                {
                    inventoryItems = survey.inventory_template.items.Where(x => x.store_identifier.OnNull().ToLower() == place.store_identifier.OnNull().ToLower()).ToList();
                }
                else if (survey.inventory_template.items.Count(x => x.brand.OnNull().ToLower() == place.brand.OnNull().ToLower() && x.store_number == place.store_number) > 0)
                {
                    inventoryItems = survey.inventory_template.items.Where(x => x.brand.OnNull().ToLower() == place.brand.OnNull().ToLower() && x.store_number == place.store_number).ToList();
                }
                else if (survey.inventory_template.items.Any(x => x.store_number == 0 && x.brand.IsValid() && x.brand.OnNull().ToLower() == place.brand.OnNull().ToLower()))
                {
                    inventoryItems = survey.inventory_template.items.Where(x => x.store_number == 0 && x.brand.IsValid() && x.brand.OnNull().ToLower() == place.brand.OnNull().ToLower()).ToList();
                }
                else if (survey.inventory_template.items.Count(x => x.store_number == place.store_number) > 0)
                {
                    inventoryItems = survey.inventory_template.items.Where(x => x.store_number == place.store_number).ToList();
                }
                else
                {
                    inventoryItems = survey.inventory_template.items.Where(x => x.store_number == 0).ToList();
                }
            }

            // The chosen items are copied into an ObservableCollectionEx because
            // InventoryModel.items takes that type.
            var observableInventoryItems = new ObservableCollectionEx<InventoryItemModel>();
            foreach (var item in inventoryItems.AsNotNull())
            {
                observableInventoryItems.Add(item);
            }

            // This model is used only to count items per section for the group headers below. It
            // never reaches the list itself.
            var temp_template = new InventoryModel()
            {
                survey_id = survey._id,
                place_id = place?._id,
                questions = survey.inventory_template?.questions,
                items = observableInventoryItems,
            };

            // Each section becomes one group of its questions. For an inventory section, when any
            // inventory items were chosen, the header adds a count of items whose
            // shown_in_sections contains the section key. For example, 3 of 5 items listing key
            // "shelf" give "Shelf (3 items)".
            var day = sections.Select(s => new Model.Grouping<string, QuestionModel>((s.is_inventory && inventoryItems.Count > 0) ? s.pretty_name + " (" + temp_template.items.AsNotNull().Where(x => x.shown_in_sections.AsNotNull().Contains(s.key)).ToList().Count + " items)" : s.pretty_name, s.questions.AsNotNull()));
            
            // Marks the last question of each non-empty group with is_last_item; empty groups are
            // skipped by the null check.
            day.ForEach(x =>
            {
                var question = x?.LastOrDefault();
                if (question != null)
                {
                    question.is_last_item = true;
                }
            });
            var dayGroup = new ObservableCollection<Model.Grouping<string, QuestionModel>>(day);
            listView.ItemsSource = dayGroup;

            // The header column is laid out top to bottom: full title, optional short description,
            // the info rows, then the More Info disclosure. The attachment, badge and store boxes
            // and the help text are appended later.
            var headerInternal = new StackLayout()
                    {
                        Padding = new Thickness(0, 10, 0, 0),
                        Spacing = 0,
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            new CustomLabel(UI.Styles.LabelPlaceName)
                            {
                                // Both the title and the info labels come from the cloned survey,
                                // so any place attributes applied above are reflected here.
                                Text = survey.response_title_full,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = UI.Green,
                                FontSize = 17
                            },
                            new CustomLabel(NamedSize.Medium)
                            {
                                Text = survey.pretty_short_description,
                                HorizontalTextAlignment = TextAlignment.Center,
                                IsVisible = !string.IsNullOrEmpty(survey.pretty_short_description?.Trim()),
                                Margin = new Thickness(10, 0, 10, 0),
                            },
                            new StackLayout()
                            {
                                Padding = new Thickness(0, 10, 0, 10),
                                Spacing = 0,
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new StackLayout()
                                    {
                                        // Payment row, hidden when reward_string is empty. Its
                                        // trailing label appears only for hourly surveys with
                                        // hourly_reward_cents of 0. It shows
                                        // reward_message_override, or "per store" when the
                                        // override is empty.
                                        Padding = new Thickness(10, 0, 10, 0),
                                        Spacing = 5,
                                        Orientation = StackOrientation.Horizontal,
                                        Children =
                                        {
                                            new CustomLabel(UI.Styles.LabelSurveyBlockA){Text = "Payment:", FontSize = 16},
                                            new CustomLabel(UI.Styles.LabelSurveyBlockB){Text = survey.reward_string, FontSize = 16},
                                            new CustomLabel(UI.Styles.LabelSurveyBlockC){Text = string.IsNullOrEmpty(survey.reward_message_override) ? "per store" : survey.reward_message_override, FontSize = 16, IsVisible = (survey.hourly_reward_cents == 0 && survey.is_hourly)}
                                        },
                                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                                        IsVisible = !string.IsNullOrEmpty(survey.reward_string)
                                    },
                                    new StackLayout()
                                    {
                                        Padding = new Thickness(10, 0, 10, 0),
                                        Spacing = 5,
                                        Orientation = StackOrientation.Horizontal,
                                        Children =
                                        {
                                            new CustomLabel(UI.Styles.LabelSurveyBlockA){Text = "Est. Time:", FontSize = 16},
                                            new CustomLabel(UI.Styles.LabelSurveyBlockB){Text = survey.survey_time_string, FontSize = 16},
                                            new CustomLabel(UI.Styles.LabelSurveyBlockC){Text = "per store", FontSize = 16}
                                        },
                                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                                        IsVisible = survey.survey_time > 0
                                    },
                                    new StackLayout()
                                    {
                                        Padding = new Thickness(10, 0, 10, 0),
                                        Spacing = 5,
                                        Orientation = StackOrientation.Horizontal,
                                        Children =
                                        {
                                            new CustomLabel(UI.Styles.LabelSurveyBlockA){Text = "Min. App Version:", FontSize = 16},
                                            new CustomLabel(UI.Styles.LabelSurveyBlockB){Text = "v" + survey.minimum_supported_version?.ToString(), FontSize = 16}
                                        },
                                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                                        IsVisible = survey.minimum_supported_version != null
                                    }
                                },
                                IsVisible = !string.IsNullOrEmpty(survey.reward_string) || survey.survey_time > 0 || survey.minimum_supported_version != null
                            },
					        new DisclosureView()
                            {
                                Title = "More Info",
                                Subtitle = "More information about this project and its payments.",
                                GestureRecognizers = { new TapGestureRecognizer() { Command = new CustomCommand(async () => { await Navigation.PushModalAsync(new NavigationPage(new DescriptionPage(survey)) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate); }) } } }
    			}
            };

            // Attachments box, visible only when FilteredAttachments(place) returns a non-null
            // list with items; a null result counts as none.
            var attachBox = new StackLayout()
            {
                Padding = 10,
                Spacing = 0,
                Children =
                {
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Padding = 0,
                        Children =
                        {
                            new StackLayout()
                            {
                                Spacing = 0,
                                Children =
                                {
                                    new CustomLabel(UI.Styles.LabelSurveyTitle){Text = "Attachments"},
                                    new CustomLabel(NamedSize.Medium){Text = "Tap here to view project attachments."},
                                }
                            },
                            new Image(){Source = ImageSource.FromFile("disclosure.png"), HeightRequest = 20, WidthRequest = 20, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.EndAndExpand}
                        }
                    }
                },
                IsVisible = (survey.FilteredAttachments(place)?.HasItems() ?? false)
            };
            // The attachment list is filtered again at tap time rather than reused from the
            // visibility check above.
            attachBox.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new AttachmentsPage(survey.FilteredAttachments(place), survey._id) { BackgroundColor = UI.White }, App.ShouldAnimate);
                })
            });

            // The alert handler is resolved once here and captured by the badge tap command.
            var alertHelper = DependencyService.Get<IDeviceAlertHandler>();
            // Authorization box, shown only when the survey's show_badge is set. Its subtitle
            // falls back to a default prompt when badge_prompt_text is empty.
            var badgeBox = new StackLayout()
            {
                Padding = 10,
                Spacing = 0,
                Children =
                {
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Padding = 0,
                        Children =
                        {
                            new StackLayout()
                            {
                                Spacing = 0,
                                Children =
                                {
                                    new CustomLabel(UI.Styles.LabelSurveyTitle){Text = "Authorization"},
                                    new CustomLabel(NamedSize.Medium){Text = string.IsNullOrEmpty(survey?.badge_prompt_text) ? "Tap here to show authorization badge." : survey.badge_prompt_text},
                                }
                            }
                        }
                    }
                },
                IsVisible = survey.show_badge
            };
            // Fetches the badge for this survey, place and assignment, and presents its HTML
            // through the device alert handler.
            badgeBox.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    // The flag is checked and set before the first await, so a second tap while
                    // the request is pending is ignored instead of starting another request.
                    if (!badgeShowing)
                    {
                        badgeShowing = true;
                        var badge = await App.Api.GetBadge(survey._id, place?._id, place?.assignment_non_null._id);
                        // Nothing is shown when no badge comes back or its html is empty; the flag
                        // is still reset so the box can be tapped again.
                        if (badge != null && !string.IsNullOrEmpty(badge.html))
                        {
                            await alertHelper.PresentAlert(new BadgeRequestPayload()
                            {
                                html = badge.html,
                            });
                        }
                        badgeShowing = false;
                    }
                })
            });

            // Store info box, visible only if the place has notes, a valid phone number or
            // business hours. With a null place all three tests are false, so it stays hidden.
            var descBox = new StackLayout()
            {
                Padding = 10,
                Spacing = 0,
                Children =
                {
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Padding = 0,
                        Children =
                        {
                            new StackLayout()
                            {
                                Spacing = 0,
                                Children =
                                {
                                    new CustomLabel(UI.Styles.LabelSurveyTitle){Text = "Store Info"},
                                    new CustomLabel(NamedSize.Medium){Text = "Tap here to view store info."},
                                }
                            },
                            new Image(){Source=ImageSource.FromFile("disclosure.png"), HeightRequest = 20, WidthRequest = 20, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.EndAndExpand}
                        }
                    }
                },
                IsVisible = (!string.IsNullOrEmpty(place?.notes) || (place?.phone_number_valid ?? false) || place?.business_hours != null)
            };
            // Opens the DescriptionPage overload that takes the place; the More Info disclosure
            // uses the overload that takes the survey instead.
            descBox.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new DescriptionPage(place, false) { BackgroundColor = UI.White }, App.ShouldAnimate);
                })
            });

            // Each divider copies the visibility of the box that follows it, so a hidden box
            // leaves no stray border. The last divider, before the help text, is always shown.
            headerInternal.Children.Add(new BoxView() { Style = UI.Styles.BorderH, IsVisible = attachBox.IsVisible });
            headerInternal.Children.Add(attachBox);
            headerInternal.Children.Add(new BoxView() { Style = UI.Styles.BorderH, IsVisible = badgeBox.IsVisible });
            headerInternal.Children.Add(badgeBox);
            headerInternal.Children.Add(new BoxView() { Style = UI.Styles.BorderH, IsVisible = descBox.IsVisible });
            headerInternal.Children.Add(descBox);
            headerInternal.Children.Add(new BoxView() { Style = UI.Styles.BorderH });

            // Default help text, replaced by the survey's preview_message_text whenever that has
            // non-whitespace content.
            var helpText = "This is a preview of all of the questions for this project. This represents the maximum number of questions you may have to answer for this project. Some sections/questions may not need to be answered every time.";

            if (!string.IsNullOrEmpty(survey?.preview_message_text?.Trim()))
            {
                // The trimmed text is only used for the emptiness check; the untrimmed message is
                // what gets displayed.
                helpText = survey.preview_message_text;
            }

            headerInternal.Children.Add(new ContentView()
            {
                Padding = 10,
                Content = new CustomLabel(UI.Styles.LabelBoldMedium)
                {
                    Text = helpText,
                    LineBreakMode = LineBreakMode.WordWrap,
                    HorizontalTextAlignment = TextAlignment.Center,
                },
            });

            var header = headerInternal;

            // Setting the layout as the list's header makes it scroll together with the questions,
            // not sit fixed above them.
            listView.Header = header;

            header.MinimumHeightRequest = 1;

            #endregion

            #region Content

            // The page content is a single stack holding the list view, which carries both the
            // header and the question groups.
            var mainStack = new StackLayout()
            {
                Padding = 0,
                Spacing = 0,
                Children =
                {
                    listView
                }
            };
            Content = mainStack;

            #endregion

            // The open event is tracked only in beta builds; the place id is null when the preview
            // has no place.
            if (App.IS_BETA)
            {
                TrackingHelper.TrackEvent("PreviewPage", "Open", null, new Dictionary<string, string>() { { "survey_id", survey?._id }, { "place_id", place?._id } });
            }
        }
    }
}
