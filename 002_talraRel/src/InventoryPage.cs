/*
 * Shows the inventory items of one survey section as a grouped, searchable list, and lets the user
 * scan barcodes to jump to an item or, for dynamic inventories, add new ones. The constructor
 * narrows the template's items to those shown in the section. Each search, filter-menu choice,
 * scan-added item or answer change rebuilds activeList through inventory_template.filtered_items
 * and rebinds the list. Selecting an item, by tap or scan, opens InventoryDetailPage through
 * NavigateToDetail when auto detail is on. The DONE and NEXT buttons count missing required
 * answers before popping the page, and scanning is paused and resumed around Appearing,
 * Disappearing and detail navigation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static talraRel.Model;
using NControl.Abstractions;
using Plugin.Connectivity;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel {

	public class InventoryPage : CustomPage, Controls.IBarcodeScanCallback {

        /// <summary>
        /// Rebuilds the navigation stack for a saved PageData. It waits for WithVisibleSections to
        /// call back, then picks the inventory section whose key matches. It pushes a ResponsePage
        /// first and this page on top, so going back lands on the response. If no section matches,
        /// the page is still built with a null section, which the constructor logs and shows as
        /// "Inventory".
        /// </summary>
        public static async System.Threading.Tasks.Task RestorePage(PageData pageData) {
            SurveyModel response = App.Responses?.GetResponse(pageData.survey_id, pageData.place_id, pageData.assignment_id);
            if (response == null) {
                Log.Write("InventoryPage.RestorePage()-> Couldn't find response");
                return;
            }
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            response.WithVisibleSections((List<SectionModel> sections) => { tcs.TrySetResult(true); });
            await tcs.Task;
            SectionModel section = response.sections.AsNotNull().FirstOrDefault(x => x != null && x.type == "inventory" && x.key == pageData.section_key);

            ResponsePage responsePage = new ResponsePage(response);
            InventoryPage page = new InventoryPage(response, section);
            await App.RootPage.Detail.Navigation.PushAsync(responsePage, App.ShouldAnimate);
            await App.RootPage.Detail.Navigation.PushAsync(page, App.ShouldAnimate);
        }

        private CustomListView listView;
        /// <summary>
        /// Hidden until the Search toolbar item toggles it. Its text is passed to filtered_items on
        /// every rebuild, so search and the filter menu combine.
        /// </summary>
        private SearchBar searchBar = new SearchBar {
            Placeholder = "Search (Magic Keyword: Needed)",
            CancelButtonColor = UI.Highlight,
            TextColor = UI.Black,
            IsVisible = false
        };

        /// <summary>
        /// Shared by the preview view, list selection and scan handling. last_interaction records
        /// whether the current item came from a tap or a scan, and NavigateToDetail passes that on
        /// to the detail page.
        /// </summary>
        private ItemPreviewContext lastItemContext = new ItemPreviewContext();
        private talraRel.Controls.BarcodeControl barcodeControl;

        private ObservableCollection<Grouping<string, InventoryItemModel>> defaultList;
        /// <summary>
        /// What the list currently shows. It is replaced as a whole rather than edited, and
        /// ScrollTo looks up an item's group in it.
        /// </summary>
        private ObservableCollection<Grouping<string, InventoryItemModel>> activeList;
        private SurveyModel response;
        private SectionModel section;
        /// <summary>
        /// Template items whose shown_in_sections contains this section's key. Scan-added items are
        /// appended here and deleted items removed, alongside the template's own list.
        /// </summary>
        private List<InventoryItemModel> section_filtered_items;
		private IShareHelper shareHelper = DependencyService.Get<IShareHelper>();
        private IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
		/// <summary>
		/// Set when scanning is stopped because the page disappeared on iOS, or because a detail
		/// page opened on Android. Appearing restarts the scanner while it is set.
		/// </summary>
		private bool wasScanning = false;
		private Action barcodeAction;
		/// <summary>
		/// True between Appearing and Disappearing, and cleared by DONE and NEXT. Outside Android,
		/// OnBarcodeScan ignores scans while it is false.
		/// </summary>
		private bool isPresented = false;
		/// <summary>
		/// The barcode of the last matching scan. NavigateToDetail hands it to the detail page and
		/// then clears it, so a later tap does not carry a stale scan.
		/// </summary>
		private Controls.SurveyBarcode LastScannedBarcodeWithPrices;

        #region Empty States
        /// <summary>
        /// Shown only for dynamic inventories, when the current list has no items.
        /// </summary>
        private StackLayout empty = new StackLayout {
            Spacing = 0,
            Children = {
                new ContentView {
                    Padding = new Thickness(15, 20, 15, 20),
                    Content = new CustomLabel(NamedSize.Medium) {
                        TextColor = UI.PlaceholderGrey,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                        Text = "No items have been added yet.\nUse the 'Add Items' below to scan new items."
                    }
                },
                new BoxView { Style = UI.Styles.BorderH },
            },
            IsVisible = false
        };

        /// <summary>
        /// Shown when a filter-menu choice other than "All" matches no items.
        /// </summary>
        private StackLayout emptySegmented = new StackLayout {
            Spacing = 0,
            Children = {
                new ContentView {
                    Padding = new Thickness(15, 20, 15, 20),
                    Content = new CustomLabel(NamedSize.Medium) {
                        TextColor = UI.PlaceholderGrey,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                        Text = "No items."
                    }
                },
                new BoxView { Style = UI.Styles.BorderH },
            },
            IsVisible = false
        };
        #endregion

        StackLayout contentLayout;
        AbsoluteLayout layoutMain;
        FloatingMenu floating;
        Button floatingButton;
        private ObservableCollection<MenuListModel> floatingMenuItems;
        /// <summary>
        /// The floating button shows filterIcon while the menu is closed and closeIcon while it is
        /// open.
        /// </summary>
        private const string filterIcon = "filter.png";
        private const string closeIcon = "close.png";
        private ItemPreview lastItemView;

		/// <summary>
		/// Builds the whole page up front. The list, buttons and toolbar items all close over the
		/// same response, section and section_filtered_items, so later rebuilds see additions and
		/// removals made elsewhere in the page. responseInterface is used only by NEXT.
		/// </summary>
		public InventoryPage(SurveyModel response, SectionModel section, IResponseInterface responseInterface = null) {
			this.response = response;
			this.section = section;

            barcodeControl = new Controls.BarcodeControl(this) {
                HeightRequest = 130,
                IsVisible = false
            };

            if (App.IsAndroid) {
                searchBar.HeightRequest = 40;
            }

			lastItemView = new ItemPreview {
				BindingContext = lastItemContext,
				onViewCallback = ItemPreviewSelected
			};

			if (section == null) {
				TrackingHelper.TrackHandledException(new ArgumentException("Sections was null inventory page"), new Dictionary<string, string> { { "survey_id", this.response?._id }, { "response_id", this.response?.response_id }}, TrackingHelper.ExceptionSeverity.WARNING);
			}
			if (section != null && !string.IsNullOrEmpty(section.name)){
				Title = section.name;
			} else {
				Title = "Inventory";
			}
			// A null section that was only logged above is looked up here with a null key.
			section_filtered_items = response?.inventory_template?.items.AsNotNull().Where(x => x.shown_in_sections.AsNotNull().Contains(section?.key)).ToList();
			// Each item in the section gets this page's section, so the item itself knows which
			// section it is being answered in.
			section_filtered_items.AsNotNull().ForEach(item => {
				item.section = this.section;
			});
			
			InventoryTracking.Start(this.response);
			// The unfiltered starting list, built with empty search text.
			defaultList = response.inventory_template?.filtered_items(section, "", section_filtered_items);
			listView = new CustomListView(typeof(CustomTextCell), true) {
				HasUnevenRows = true,
				ItemTemplate = new DataTemplate(() => {
					CustomTextCell cell = new CustomTextCell();
					// Cells are reused across items, so context actions are cleared on every
					// rebind and rebuilt for the new item.
					cell.BindingContextChanged += (sender2, e2) => {
						InventoryItemModel item = (InventoryItemModel)cell.BindingContext;
						cell.ContextActions.Clear();
						// Only items added by scanning in a dynamic inventory can be deleted.
						if (item != null && item.is_user_added_item){
							MenuItem deleteOption = new MenuItem { Text = "Delete", IsDestructive = true };
							// Binding "." makes the command parameter the cell's item itself,
							// which the click handler reads back.
							deleteOption.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
							deleteOption.Clicked += async (sender2_, e2_) => {
								MenuItem menuitem = (MenuItem)sender2_;
								InventoryItemModel item_ = (InventoryItemModel)menuitem?.CommandParameter;
								if (item_ != null){
									bool confirm = await Compare.DisplayAlert(this, "Warning", $"Are you sure you want to delete \"{item_.product}\"?", "Yes", "No");
									if (confirm){
										// Marking the item as deleted is not enough on its own.
										// InventoryItemAnswerChanged removes it from both item
										// lists and rebuilds the view.
										item_.is_deleted = true;
										InventoryItemAnswerChanged(item_);
									}
								}
							};
							cell.ContextActions.Add(deleteOption);
						}
					};
					return cell;
				}),
				ItemsSource = null
			};
			activeList = defaultList;
			listView.ItemsSource = activeList;
			// Dynamic inventories show the empty-state text and the auto toggle on the preview.
			if (this.response != null && this.response.is_dynamic_inventory) {
				if (empty != null) {
					empty.IsVisible = !activeList.HasItems();
				}
				if (lastItemContext != null) {
					lastItemContext.should_show_auto_toggle = true;
				}
			}

			// ItemTapped runs before ItemSelected, so a tap overrides a scanned interaction before
			// the selection handler reads it.
			listView.ItemTapped += (sender, e) => {
				lastItemContext.last_interaction = ItemPreviewContext.InteractionType.tapped;
			};
			listView.ItemSelected += async (sender, e) => {
                // The list is disabled while a selection is handled, so selections arriving during
                // the await are ignored.
                if (listView.IsEnabled) {
                    listView.IsEnabled = false;
                    InventoryItemModel item = e.SelectedItem as InventoryItemModel;
                    lastItemContext.item = item;
                    if (item != null) {
                        // A short vibration confirms that a scan selected an item.
                        if (lastItemContext.last_interaction == ItemPreviewContext.InteractionType.scanned) {
                            App.DeviceInfo?.Vibrate(50);
                        }
                        if (lastItemContext.is_auto_detail) {
                            await NavigateToDetail(item);
                        }
                        // Clearing the selection lets the same item be selected again, because
                        // ItemSelected only fires when the selection changes.
                        listView.SelectedItem = null;
                        listView.IsEnabled = true;
                    } else {
                        listView.IsEnabled = true;
                        listView.SelectedItem = null;
                    }
                }
            };

			// Each keystroke rebuilds activeList from the section items with the new text.
			// ItemsSource is nulled first, so the list drops its old groups before rebinding.
			searchBar.TextChanged += (sender, e) => {
                listView.ItemsSource = null;
                activeList = response.inventory_template?.filtered_items(section, e.NewTextValue, section_filtered_items);
                listView.ItemsSource = activeList;
                if (this.response != null && this.response.is_dynamic_inventory && empty != null) {
                    empty.IsVisible = !activeList.HasItems();
                }
			};
            var marginSpacing = 0;

            var order_sheet_button = new CustomButton {
                Padding = marginSpacing,
                Text = "VIEW ORDER SHEET",
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                Command = new Command(async () => {
                    // Asks the API for an order sheet built from the section's items and
                    // questions. A non-empty html opens it modally; otherwise an error toast is
                    // shown for 8 seconds.
                    OrderSheetModel model = await App.Api.GetOrderSheet(section_filtered_items, section?.questions);
                    if (!string.IsNullOrEmpty(model?.html)) {
                        await Navigation.PushModalAsync(new NavigationPage(
                            new OrderSheetPage(
                                model.html,
                                "suggested_order_sheet",
                                "Zendanor Suggested Order Sheet"
                            )) {
                            BarTextColor = UI.White,
                            BarBackgroundColor = UI.Highlight,
                            BackgroundColor = UI.White
                        }, App.ShouldAnimate);
                    } else {
                        notificator.Notify(ToastNotificationType.Error, "Error", "There was an issue retrieving the order sheet for this project, please check your connection and try again.", TimeSpan.FromSeconds(8));
                    }
                }),
                IsVisible = section != null && section.order_sheet_supported
            };
            var add_button = new CustomButton {
                Padding = marginSpacing,
                Text = "ADD ITEMS",
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                Command = new Command(() => {
                    // ADD ITEMS reuses the Scan toolbar action, so it toggles the scanner.
                    if (barcodeAction != null) {
                        barcodeAction();
                    }
                }),
                IsVisible = this.response != null && this.response.is_dynamic_inventory
            };

			var done_button = new CustomButton {
				Padding = marginSpacing,
				Text = "DONE",
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true,
				Command = new Command(async () => {
					isPresented = false;
                    // Counts missing required answers across the section. Items with no answers at
                    // all count once per required, non-readonly visible question. Each existing
                    // answer to such a question that has no string value and no array value also
                    // counts, unless it is disabled as not carried or out of stock.
                    var section_answers = section_filtered_items.AsNotNull().SelectMany(x => x.answers.AsNotNull());
                    int unanswered_items = section_filtered_items.AsNotNull().Count(x => !x.answers.HasItems());
                    var required_questions = section.visible_questions.Where(q => q.response_type != "readonly" && q.is_required);
                    // Example: with 3 items, 2 of them without answers, and 2 required questions,
                    // this starts at 2 × 2 = 4. One further blank answer to a required question
                    // brings it to 5.
                    int missing_required_answers = unanswered_items * required_questions.Count();
                    foreach (var section_question in required_questions.AsNotNull()) {
                        missing_required_answers += section_answers.Count(x => x.question_id == section_question._id
                                                                               && string.IsNullOrEmpty(x.value as String)
                                                                               && x.valueToStringArray == null
                                                                               && !x.disabled_not_carried && !x.disabled_out_of_stock);
                    }

                    if (missing_required_answers > 0) {
                        string msg = "";
                        if (string.IsNullOrEmpty(response.missing_questions_message)) {
                            // Example: a count of 1 gives "You still have 1 unanswered question
                            // that is required. This question must be answered before you complete
                            // this assignment." A count of 5 gives the plural forms. A non-empty
                            // missing_questions_message on the response replaces this text.
                            msg = "You still have " + missing_required_answers + " unanswered question" + (missing_required_answers == 1 ? "" : "s") + " that " + (missing_required_answers == 1 ? "is" : "are") + " required. \n\n" + (missing_required_answers == 1 ? "This" : "These") + " question" + (missing_required_answers == 1 ? "" : "s") + " must be answered before you complete this assignment.";
                        } else {
                            msg = response.missing_questions_message;
                        }

                        // "Answer Now" returns true and keeps the user on the page; "Later" falls
                        // through and leaves anyway.
                        bool answer = await DisplayAlert("Unanswered Questions", msg, "Answer Now", "Later");
                        if(answer){
                            return;
                        }
                    }
                    try {
                        // The pop is only tried while the page is still attached, and any
                        // navigation exception is logged rather than thrown.
                        if(Parent != null){
                            await Navigation.PopAsync(App.ShouldAnimate);
                        }
                    } catch (Exception ex) {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }
				})
			};

			var next_button = new CustomButton {
				Padding = marginSpacing,
				Text = "NEXT",
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true,
				Command = new Command(async ()=>{
                    isPresented = false;
                    var section_answers = section_filtered_items.AsNotNull().SelectMany(x => x.answers.AsNotNull());
                    int unanswered_items = section_filtered_items.AsNotNull().Count(x => !x.answers.HasItems());
                    // Same count as DONE, except that answers flagged disabled_not_carried or
                    // disabled_out_of_stock are not excluded here.
                    var required_questions = section.visible_questions.Where(q => q.response_type != "readonly" && q.is_required);
                    int missing_required_answers = unanswered_items * required_questions.Count();
                    foreach (var section_question in required_questions.AsNotNull()) {
                        missing_required_answers += section_answers.Count(x => x.question_id == section_question._id
                                                                               && string.IsNullOrEmpty(x.value as String)
                                                                               && x.valueToStringArray == null);
                    }

                    if (missing_required_answers > 0) {
                        string msg = "";
                        if (string.IsNullOrEmpty(response.missing_questions_message)) {
                            msg = "You still have " + missing_required_answers + " unanswered question" + (missing_required_answers == 1 ? "" : "s") + " that " + (missing_required_answers == 1 ? "is" : "are") + " required. \n\n" + (missing_required_answers == 1 ? "This" : "These") + " question" + (missing_required_answers == 1 ? "" : "s") + " must be answered before you complete this assignment.";
                        } else {
                            msg = response.missing_questions_message;
                        }

                        bool answer = await DisplayAlert("Unanswered Questions", msg, "Answer Now", "Later");
                        if (answer) {
                            return;
                        }
                    }
                    // The section is marked to auto-open before popping, and the next section is
                    // requested only after the pop, so it is shown on top of the response page.
                    if (responseInterface != null){
                        responseInterface.SetAutoOpenSection(section);
                    }
                    try {
                        if (Parent != null){
                            await Navigation.PopAsync(App.ShouldAnimate);
                        }
                    } catch (Exception ex) {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }

                    if (responseInterface != null){
                        responseInterface.RequestNextSection(section);
                    }
                })
			};

            // The button bar is hidden when there is no section, and the DONE and NEXT handlers
            // read section.visible_questions.
            var layout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.End,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = UI.DarkGreen,
				Spacing = 1,
				IsVisible = this.section != null,
				Children = {
					done_button,
                    order_sheet_button,
                    add_button,
					next_button
                }
			};

            // Top to bottom: search bar, camera, empty-state texts, the list, the last-item
            // preview, and the button bar.
            contentLayout = new StackLayout {
                Spacing = 0,
				Children = {
					searchBar,
                    barcodeControl,
                    empty,
                    emptySegmented,
					listView,
                    lastItemView,
                    new BoxView {
                        Color = Color.Transparent,
                        HeightRequest = 1,
                        VerticalOptions = LayoutOptions.End,
                        IsVisible = this.section != null
                    },
					layout
				}
			};

            // The content fills an AbsoluteLayout, so SetFloatingMenu can lay the menu and its
            // button over it.
            layoutMain = new AbsoluteLayout{ VerticalOptions= LayoutOptions.FillAndExpand};
            AbsoluteLayout.SetLayoutFlags(contentLayout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(contentLayout, new Rectangle(0, 0, 1, 1));
            layoutMain.Children.Add(contentLayout);
            SetFloatingMenu();
            Content = layoutMain;

            // Opening the search bar stops any running scan and hides the camera, so the two never
            // show together.
            ToolbarItems.Add(new ToolbarItem("Search", "", () => {
				if (searchBar != null){
					searchBar.IsVisible = !searchBar.IsVisible;
					if (searchBar.IsVisible){
						if (barcodeControl?.barcodeView != null && barcodeControl.barcodeView.IsScanning()){
							barcodeControl.barcodeView.RequestStopScan();
							wasScanning = false;
							barcodeControl.IsVisible = false;
						}
					}
				}
			}));

			// Toggles scanning. If the camera is running it stops and hides; otherwise it shows
			// and starts, asking for text capture when the section enables barcode OCR. A null
			// section gives false.
			barcodeAction = () => {
                if (barcodeControl.barcodeView.IsScanning()) {
                    barcodeControl.barcodeView.RequestStopScan();
                    barcodeControl.IsVisible = false;
                } else {
                    barcodeControl.IsVisible = true;
                    barcodeControl.barcodeView.RequestStartScan(new Controls.BarcodeScanSettings { capture_text = section?.enable_barcode_ocr ?? false });
                }

                if (searchBar != null){
                    // The search bar stays visible only if it already was and the camera is now
                    // hidden.
                    searchBar.IsVisible = searchBar.IsVisible && !barcodeControl.IsVisible;
                }
			};
            // The Scan item is offered only when some section item has a barcode, or when the
            // inventory is dynamic and scans can add items.
            if ((section_filtered_items != null && section_filtered_items.Any(x => !string.IsNullOrEmpty(x.barcode))) || response.is_dynamic_inventory) {
				ToolbarItems.Add(new ToolbarItem("Scan", "", barcodeAction));
			}

			// Resumes a scan paused by Disappearing or NavigateToDetail, then reapplies the
			// selected filter. The list then reflects answers changed on the detail page.
			Appearing += (object sender, EventArgs args) => {
				isPresented = true;
                if (wasScanning) {
					if (barcodeControl?.barcodeView != null && !barcodeControl.barcodeView.IsScanning()) {
						barcodeAction();
					}
				}

                // The flagged menu item is reapplied; if none is flagged, the first one, "All", is
                // used.
                if (floatingMenuItems != null && floatingMenuItems.Count > 0) {
                    if(floatingMenuItems.FirstOrDefault(x => x.IsSelected) != null) {
                        OnMenuItemSelected(floatingMenuItems.FirstOrDefault(x => x.IsSelected));
                    } else {
                        OnMenuItemSelected(floatingMenuItems.FirstOrDefault());
                    }

					if (floatingButton != null && floating != null) {
						// When the last-item preview is visible, the button and its menu are moved
						// further up so they sit above the preview.
						if (lastItemView.IsVisible) {
							floatingButton.TranslationY = -140;
							floating.MenuBottomTranslation = -200;
						} else {
							floatingButton.TranslationY = -56;
							floating.MenuBottomTranslation = -120;
						}
					}
				}
			};
			// On iOS a running scan is stopped on leaving the page and flagged for restart on
			// return.
			Disappearing += (object sender, EventArgs args) => {
				isPresented = false;
                if (App.IsIos) {
					if (barcodeControl?.barcodeView != null && barcodeControl.barcodeView.IsScanning()) {
						wasScanning = true;
						barcodeControl.barcodeView.RequestStopScan();
					}
				}
			};
		}

        /// <summary>
        /// Callback from the preview view. It opens the previewed item's detail page when there is
        /// one.
        /// </summary>
        private async System.Threading.Tasks.Task ItemPreviewSelected(ItemPreviewContext context) {
            InventoryItemModel item = context?.item;
            if (item != null) {
                await NavigateToDetail(item);
            }
        }

        void SetFloatingMenu() {
            // The filter menu exists only for sections with a visible presence question. Otherwise
            // floating, floatingButton and floatingMenuItems stay null, and Appearing skips the
            // filter.
            if (section != null && section.visible_questions.Any(x => x.is_presence_question)) {
                floatingButton = new Button() { Padding = new Thickness(10, 0, 10, 0) };
                floatingButton.BackgroundColor = UI.Highlight;
                floatingButton.TranslationX = -16;
                floatingButton.TranslationY = -56;
                floatingButton.CornerRadius = 25;
                floatingButton.Image = filterIcon;
                if (App.IsAndroid) {
                    var osVersion = DependencyService.Get<IDeviceOSVersion>();
                    // Android versions below Lollipop get a different button color.
                    if (osVersion != null && osVersion.BelowLollipop()) {
                        floatingButton.BackgroundColor = UI.DarkGreen;
                    }
                }
                floatingButton.SetHasShadow();
                floatingButton.SetShadowSize(2);
                floatingButton.SetShadowOpacity(0.5);
                floatingButton.SetShadowColor(Color.Black);

                floating = new FloatingMenu() {
                    IsVisible = false,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    MenuBottomTranslation = -120
                };
                floating.OnMenuItemSelected += OnMenuItemSelected;
                floating.OnCancelled += () => {
                    this.HideFloatingMenu();
                };

                // One tap opens both the overlay and the menu and swaps in the close icon; the
                // next tap reverses all three.
                floatingButton.Command = new Command(() => {
                    floating.IsVisible = !floating.IsVisible;
                    floating.Menu.IsOpened = !floating.Menu.IsOpened;
                    floatingButton.Image = floating.IsVisible ? closeIcon : filterIcon;
                });

                AbsoluteLayout.SetLayoutFlags(floating, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(floating, new Rectangle(0, 0, 1, 1));

                AbsoluteLayout.SetLayoutFlags(floatingButton, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional);
                // Proportional X and Y of 1 anchor the 50 by 50 button at the bottom-right. The
                // translations set above pull it inward from that corner.
                AbsoluteLayout.SetLayoutBounds(floatingButton, new Rectangle(1, 1, 50, 50));
                // Each ClassId is compared with the presence answer's value as a string. "0" means
                // all items, and "Not Completed" is matched by name.
                floatingMenuItems = new ObservableCollection<MenuListModel> {
                    new MenuListModel() { Name = "All", ClassId = "0" },
                    new MenuListModel() { Name = "In Stock", ClassId = "1" },
                    new MenuListModel() { Name = "Out of Stock", ClassId = "2" },
                    new MenuListModel() { Name = "Not Carried", ClassId = "3" },
                    new MenuListModel() { Name = "Not Completed", ClassId = "4" }
                };
                floating.Menu.ItemsSource = floatingMenuItems;
                layoutMain.Children.Add(floating);
                layoutMain.Children.Add(floatingButton);
            }
        }

        /// <summary>
        /// Closes the menu and restores the filter icon. hideButton also hides the button itself.
        /// </summary>
        void HideFloatingMenu(bool hideButton = false) {
            floatingButton.Image = filterIcon;
            floating.Menu.IsOpened = false;
            floating.IsVisible = false;

            if (hideButton) {
                floatingButton.IsVisible = false;
            }
        }

        /// <summary>
        /// The button is shown only when menu items exist, and always gets the filter icon.
        /// </summary>
        void ShowFloatingButton() {
            if (floatingMenuItems != null && floatingMenuItems.Count > 0) {
                floatingButton.IsVisible = true;
            }
            floatingButton.Image = filterIcon;
        }

        /// <summary>
        /// Applies one filter choice to the list. The list is rebuilt through filtered_items with
        /// the current search text, so search and filter combine. Any exception is logged, and the
        /// list is left as it was before the failure.
        /// </summary>
        private void OnMenuItemSelected(MenuListModel menuItem) {
            HideFloatingMenu();

            if (menuItem != null) {
                // Earlier selections are cleared, so only one item is flagged and Appearing
                // reapplies it.
                if (floatingMenuItems != null) {
                    foreach (var other in floatingMenuItems) {
                        other.IsSelected = false;
                    }
                }
                menuItem.IsSelected = true;

                try {
                    List<InventoryItemModel> items = new List<InventoryItemModel>();
                    emptySegmented.IsVisible = false;

                    var presenceQuestion = section.visible_questions.FirstOrDefault(x => x.is_presence_question);
                    // "All", or a section that has lost its presence question, shows every section
                    // item that matches the search text.
                    if (menuItem.ClassId == "0" || presenceQuestion == null) {
                        activeList = response?.inventory_template?.filtered_items(section, searchBar.Text, section_filtered_items);
                        listView.ItemsSource = activeList;
                        return;
                    } else {
                        if (menuItem.Name.ToLower() == "not completed") {
							// "Not Completed" looks for items whose color is black and takes them
							// from this section's list only.
							items = section_filtered_items?.Where(x => x.color == Color.Black).ToList();
						} else {
                            // For each template item, this picks its single presence answer whose
                            // value text equals the chosen ClassId, then adds the section items
                            // that hold that answer. Example: "Out of Stock" keeps items answered
                            // "2".
                            foreach (var answer in response.inventory_template?.items.Select(x => x.answers.SingleOrDefault(y => y.question_id == presenceQuestion._id && y.value?.ToString() == menuItem.ClassId))) {
                                if (answer != null) {
                                    items = items.Concat(section_filtered_items.Where(x => x.answers.Contains(answer))).ToList();
                                }
                            }
                        }
                    }

                    // Only a non-empty result is filtered. Otherwise an empty list is bound and
                    // the "No items." text is shown.
                    if (items != null && items.Count > 0) {
                        activeList = response?.inventory_template?.filtered_items(section, searchBar.Text, items.ToList());
                        listView.ItemsSource = activeList;
                    } else {
                        activeList = new ObservableCollection<Grouping<string, InventoryItemModel>>();
                        listView.ItemsSource = activeList;
                        emptySegmented.IsVisible = true;
                    }
                } catch (Exception ex) {
                    TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.ERROR);
                }
            }
        }

		/// <summary>
		/// Handles only the first newly recognized code of a scan. It first tries to match a
		/// section item; otherwise, for dynamic inventories, it finds or adds an item by exact
		/// barcode. Non-dynamic inventories instead record the barcode as missing.
		/// </summary>
		public void OnBarcodeScan(Controls.SurveyScanSession scan) {
            TrackingHelper.TrackEvent("InventoryPage", "Barcode", "Scan");
            var newResults = scan?.NewlyRecognizedCodes;
            var barcode = newResults?.FirstOrDefault();
            var barcodeSymbology = barcode?.Symbology;
            var barcodeString = barcode?.Data;

            bool match_detected = false;

			// On Android scans are handled whether or not the page is presented; elsewhere only
			// while it is on screen.
			if (App.IsAndroid || isPresented) {
                if (section_filtered_items.HasItems() && Utilities.IsValid(barcodeString)) {
                    // A match needs the scanned text to contain the item's barcode. Example: a
                    // scan of "00123" matches an item with barcode "123". The first such item in
                    // section order wins.
                    var match = section_filtered_items.FirstOrDefault(x => Utilities.IsValid(x.barcode) && barcodeString.Contains(x.barcode));
                    // For Upce codes with no direct match, the scan is passed through
                    // InventoryModel.UPCE2A, and items whose barcode contains the result are
                    // tried.
                    if (match == null && barcodeSymbology == Controls.SurveySymbology.Upce) {
                        match = section_filtered_items.FirstOrDefault(x => Utilities.IsValid(x.barcode) && x.barcode.Contains(InventoryModel.UPCE2A(barcodeString)));
                    }
                    if (match != null && lastItemContext != null) {
                        match_detected = true;
                        if (listView != null) {
                            // ScrollTo needs the group that holds the item, so only items visible
                            // in the current, possibly filtered, list are scrolled to.
                            var group = activeList?.FirstOrDefault(x => x.HasItems() && x.Contains(match));
                            if (group != null) {
                                listView.ScrollTo(match, group, App.IsAndroid ? ScrollToPosition.Center : ScrollToPosition.MakeVisible, false);
                            }
                            lastItemContext.last_interaction = ItemPreviewContext.InteractionType.scanned;
                            // If the match is already selected, the selection is cleared first, so
                            // setting it again fires ItemSelected and opens the detail.
                            if (listView.IsEnabled && listView.SelectedItem == match && lastItemContext.is_auto_detail) {
                                listView.SelectedItem = null;
                            }
                            LastScannedBarcodeWithPrices = barcode;
                            listView.SelectedItem = match;
                        }
                    }
                }
                // No section match. Lookup falls back to the full template, by exact barcode
                // equality.
                if (!match_detected && !string.IsNullOrEmpty(barcodeString) && response != null){
                    InventoryItemModel item = response.inventory_template?.items?.FirstOrDefault(x => x?.barcode == barcodeString);
                    if (response.is_dynamic_inventory) {
                        if (item == null) {
                            // A dynamic inventory adds an unknown barcode as a user-added item,
                            // with an empty product, capacity -1 and the place's store number (0
                            // without a place).
                            item = new InventoryItemModel {
                                store_number = response.place == null ? 0 : response.place.store_number,
                                brand = response.place?.brand,
                                product = "",
                                capacity = -1,
                                barcode = barcodeString,
                                is_user_added_item = true
                            };
                            // The template and its item list are created on demand, so the first
                            // scan into an empty inventory still has somewhere to go.
                            if (response.inventory_template == null) {
                                response.inventory_template = new InventoryModel();
                            }
                            if (response.inventory_template.items == null) {
                                response.inventory_template.items = new ObservableCollectionEx<InventoryItemModel>();
                            }
                            response.inventory_template.items.Add(item);
                            section_filtered_items?.Add(item);
                            lastItemContext.last_interaction = ItemPreviewContext.InteractionType.scanned;
                            InventoryItemAnswerChanged(item);
                        }
                        // Whether the item is new or an existing template item outside this
                        // section, it is selected and the handler stops here.
                        listView.SelectedItem = item;
                        return;
                    } else if (item == null && lastItemContext != null && lastItemContext.missing_barcode != barcodeString) {
                        lastItemContext.item = null;
                        lastItemContext.last_interaction = ItemPreviewContext.InteractionType.scanned;
                        lastItemContext.missing_barcode = barcodeString;
                        App.DeviceInfo?.Vibrate(50);
                    }
				}
            }
		}

        /// <summary>
        /// Identifies this page for restore, with is_legacy_inventory marking a page without a
        /// section. RestorePage reads these ids back.
        /// </summary>
        protected override PageData GetPageData() {
            return new PageData {
                survey_id = this.response._id,
                place_id = this.response.place?._id,
                assignment_id = this.response.place?.assignment_non_null._id,
                section_key = this.section?.key,
                is_legacy_inventory = section == null,
                is_inventory = true
            };
        }

        /// <summary>
        /// Fixed restore priority for inventory pages.
        /// </summary>
        protected override int GetRestorePriority() {
            return 4;
        }

        /// <summary>
        /// Opens the detail page for one item, passing a restore bundle and whether it came from a
        /// scan. Failures are logged rather than thrown, and the stored scanned barcode is cleared
        /// either way.
        /// </summary>
        public async System.Threading.Tasks.Task NavigateToDetail(InventoryItemModel item){
            // On Android the scanner is stopped before leaving and flagged so Appearing restarts
            // it.
            if (App.IsAndroid) {
                if (barcodeControl?.barcodeView != null && barcodeControl.barcodeView.IsScanning()) {
                    wasScanning = true;
                    barcodeControl.barcodeView.RequestStopScan();
                }
            }
            try {
                PageData restoreBundle = new PageData{
                    survey_id = this.response._id,
                    place_id = this.response.place?._id,
                    assignment_id = this.response.place?.assignment_non_null._id,
                    section_key = this.section?.key,
                    is_inventory = true,
                    is_legacy_inventory = section == null,
                    item_product = item.product,
                    item_product_id = item._id,
                    item_brand = item.brand,
                    item_store = item.store_number.ToString()
                };
                // If any section question has a transition to its own key, question visibility and
                // shims are recomputed for this item first. The detail page is pushed from inside
                // the final callback, and the method waits for that push through the completion
                // source.
                if (section?.questions.AsNotNull().Any(x => x.transitions.HasItems() && x.transitions.Any(t => t.destination == x.key)) == true) {
                    var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                    response.SetQuestionVisibilityForSections(new List<SectionModel> { section }, () => {
                        response.ComputeShimsForSections(response.sections.Where(x => x.is_currently_shown).ToList(), async () => {
                            await Navigation.PushAsync(new InventoryDetailPage(this.response, item, this.section, this, restoreBundle, lastItemContext?.last_interaction == ItemPreviewContext.InteractionType.scanned, LastScannedBarcodeWithPrices), App.ShouldAnimate);
							tcs.TrySetResult(true);
						}, item?._id);
                    }, item?._id);
                    await tcs.Task;
                } else {
					await Navigation.PushAsync(new InventoryDetailPage(this.response, item, this.section, this, restoreBundle, lastItemContext?.last_interaction == ItemPreviewContext.InteractionType.scanned, LastScannedBarcodeWithPrices), App.ShouldAnimate);
                }
            } catch (Exception ex) {
                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
            }
			LastScannedBarcodeWithPrices = null;
        }

		/// <summary>
		/// Refreshes the list after an item's answers change or it is marked deleted. Deleted items
		/// leave both the template and the section list. activeList is then rebuilt from the
		/// section items and the current search text.
		/// </summary>
		public void InventoryItemAnswerChanged(InventoryItemModel item) {
			if (App.IsAndroid) {
				// On Android the list is unbound first, so it does not keep groups that are about
				// to be replaced.
				listView.ItemsSource = null;
			}
			if (item.is_deleted) {
				response?.inventory_template?.items.Remove(item);
				section_filtered_items?.Remove(item); 
			}
			activeList = response.inventory_template?.filtered_items(section, searchBar.Text, section_filtered_items);
			listView.ItemsSource = activeList;
            if(response != null && response.is_dynamic_inventory && empty != null){
                empty.IsVisible = !activeList.HasItems();
            }
			// In a dynamic inventory, the preview drops an item that was just deleted.
			if(response.is_dynamic_inventory && lastItemContext != null) {
                if (item.is_deleted && lastItemContext.item == item) {
                    lastItemContext.item = null;
                } else {
                    lastItemContext.item = lastItemContext.item;
                }
			}
		}

		/// <summary>
		/// A cancelled scan sets App.IgnoreBackgroundTask back to false.
		/// </summary>
		public void OnBarcodeScanCanceled() {
			App.IgnoreBackgroundTask = false;
		}

		/// <summary>
		/// On going to the background, a response created from the current one is archived under
		/// the response_id. All responses are then saved with the "inventory_bg" task identifier.
		/// </summary>
		protected override async void OnEnterBackground(App sender) {
			var response = this.response.CreateResponse();
			response._id = this.response.response_id;
			await response.Archive(true, true, response.local_archive_file_name);
			await App.Responses.Save(false, true, task_identifier: "inventory_bg");
		}

		public void OnBarcodePhoto(string file_name, string barcode) {
		}
	}
}
